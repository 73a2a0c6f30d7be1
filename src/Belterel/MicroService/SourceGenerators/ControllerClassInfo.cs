/*
 * Describes one controller class for the generator, holding its injected properties and per-action
 * records; record equality compares the lists and attribute sequence by reference, not by
 * contents.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace Belterel.MicroService.SourceGenerators;

internal record ControllerClassInfo(
    string ClassName,
    string Namespace,
    List<string> GenericArguments,
    List<PropertyInjectionInfo> PropertiesToInject,
    bool HasHttpContextProperty,
    List<ControllerMethodInfo> Methods,
    IEnumerable<INamedTypeSymbol> Attributes,
    string RouteTemplate);
