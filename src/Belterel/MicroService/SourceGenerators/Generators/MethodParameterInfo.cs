/*
 * Record describing one method parameter, with its binding source, optional key and default value.
 */
namespace Belterel.MicroService.SourceGenerators.Generators;

internal record MethodParameterInfo(
    string Name,
    string Type,
    ParameterBindingSource BindingSource,
    string? Key,
    bool HasExplicitBinding,
    string? DefaultValue);
