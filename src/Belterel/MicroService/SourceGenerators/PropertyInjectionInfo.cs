/*
 * Describes one property that the generated code fills from dependency injection, optionally by
 * key.
 */
namespace Belterel.MicroService.SourceGenerators;

internal record PropertyInjectionInfo(
    string PropertyName,
    string TypeName,
    bool IsKeyed,
    string? Key);
