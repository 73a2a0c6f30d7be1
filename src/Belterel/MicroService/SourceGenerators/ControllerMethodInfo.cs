/*
 * Describes one controller action, held in ControllerClassInfo.Methods; HttpMethod is nullable, so
 * an action may carry no verb.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace Belterel.MicroService.SourceGenerators;

internal record ControllerMethodInfo(
    string MethodName,
    string ReturnType,
    List<MethodParameterInfo> Parameters,
    string? HttpMethod,
    string RouteTemplate,
    bool IsAsync,
    IEnumerable<INamedTypeSymbol> Attributes);
