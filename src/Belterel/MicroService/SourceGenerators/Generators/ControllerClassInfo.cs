/*
 * Positional record holding a controller class's name, namespace, generic arguments, properties to
 * inject, HttpContext flag and methods.
 */
using System.Collections.Generic;

namespace Belterel.MicroService.SourceGenerators.Generators;

internal record ControllerClassInfo(
    string ClassName,
    string Namespace,
    List<string> GenericArguments,
    List<PropertyInjectionInfo> PropertiesToInject,
    bool HasHttpContextProperty,
    List<ControllerMethodInfo> Methods);
