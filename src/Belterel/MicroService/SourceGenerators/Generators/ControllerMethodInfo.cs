/*
 * Positional record describing one controller method: its name, return type, parameters, HTTP
 * method, route template and async flag.
 */
using System.Collections.Generic;

namespace Belterel.MicroService.SourceGenerators.Generators;

internal record ControllerMethodInfo(
    string MethodName,
    string ReturnType,
    List<MethodParameterInfo> Parameters,
    string HttpMethod,
    string RouteTemplate,
    bool IsAsync);
