using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Belterel.MicroService.SourceGenerators;

namespace Belterel.MicroService.SourceGenerators.Generators;

/// <summary>
/// 表示控制器方法的参数信息。
/// </summary>
/// <param name="Name">参数的名称。</param>
/// <param name="Type">参数的类型。</param>
/// <param name="DefaultValue">参数的默认值。</param>
/// <param name="ValueFrom">参数的值来源(绑定类型: FromForm, FromBody, FromQuery, FromHeader, FromRoute, FromServices, FromKeyedServices)。</param>
/// <param name="HasExplicitBinding">是否有显式绑定。</param>
/// <param name="Key">使用FromKeyedServices绑定时的服务Key</param>
/// <param name="Comment">参数的注释。</param>
internal record MethodParametorInfomation(
    string Name,
    string Type,
    string DefaultValue,
    ValueFrom ValueFrom,
    bool HasExplicitBinding,
    string Key,
    XElement? Comment
);
