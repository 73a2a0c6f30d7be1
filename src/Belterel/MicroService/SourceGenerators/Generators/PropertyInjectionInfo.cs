/*
 * Record naming a property to inject, by type and optionally by key.
 */
namespace Belterel.MicroService.SourceGenerators.Generators;

internal record PropertyInjectionInfo(
    string PropertyName,
    string TypeName,
    bool IsKeyed,
    string? Key);
