/*
 * Where a parameter's value is bound from, named after ASP.NET Core's binding attributes.
 */
namespace Belterel.MicroService.SourceGenerators;

/// <summary>
/// 参数的值来源(绑定类型)。
/// </summary>
internal enum ValueFrom
{
    FromForm,
    FromQuery,
    FromBody,
    FromHeader,
    FromRoute,
    FromServices,
    FromKeyedServices
}
