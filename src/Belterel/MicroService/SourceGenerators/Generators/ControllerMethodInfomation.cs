using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Belterel.MicroService.SourceGenerators;

namespace Belterel.MicroService.SourceGenerators.Generators;

/// <summary>
/// 表示控制器方法的信息。
/// </summary>
/// <param name="Name">方法的名称。</param>
/// <param name="ReturnType">方法的返回类型。</param>
/// <param name="HttpMethod">方法提供的http方法。</param>
/// <param name="RouteTemplate">方法提供的路由模板。</param>
/// <param name="IsAsync">表示方法是否为异步方法。</param>
/// <param name="Parameters">方法的参数列表。</param>
/// <param name="Attributes">方法的特性列表。</param>
/// <param name="Comment">方法的注释。</param>
internal record ControllerMethodInfomation(
    string Name,
    string ReturnType,
    string HttpMethod,
    string RouteTemplate,
    bool IsAsync,
    List<MethodParametorInfomation> Parameters,
    List<AttributeData> Attributes,
    XElement? Comment
);
