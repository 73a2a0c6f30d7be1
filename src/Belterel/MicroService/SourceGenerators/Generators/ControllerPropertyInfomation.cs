namespace Belterel.MicroService.SourceGenerators.Generators;

/// <summary>
/// 表示控制器中需要依赖注入的属性信息。
/// </summary>
/// <param name="Name">属性的名称。</param>
/// <param name="Type">属性的类型。</param>
/// <param name="IsKeyed">是否为带键的服务([FromKeyedServices])。</param>
/// <param name="Key">带键服务的Key。</param>
internal record ControllerPropertyInfomation(
    string Name,
    string Type,
    bool IsKeyed,
    string? Key
);
