using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

namespace Belterel.MicroService.SourceGenerators.Generators;

/// <summary>
/// 表示控制器类的信息。
/// </summary>
/// <param name="Name">控制器的类名。</param>
/// <param name="Namespace">控制器的命名空间。</param>
/// <param name="GenericArguments">泛型控制器特性的类型参数(实体类型, DbContext类型)。</param>
/// <param name="Attributes">控制器类的特性类型列表。</param>
/// <param name="RouteTemplate">控制器[Route]提供的路由模板。</param>
/// <param name="Methods">控制器的方法列表。</param>
/// <param name="Properties">需要注入的属性列表。</param>
/// <param name="Comment">控制器的注释。</param>
internal record ControllerInfomation(
    string Name,
    string Namespace,
    List<string> GenericArguments,
    List<INamedTypeSymbol?> Attributes,
    string? RouteTemplate,
    List<ControllerMethodInfomation> Methods,
    List<ControllerPropertyInfomation> Properties,
    XElement? Comment
);
