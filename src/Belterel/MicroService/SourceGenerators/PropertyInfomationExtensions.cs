/*
 * Turns a controller property into the information needed to inject it. Attributes are matched by
 * class name alone, so an attribute with that name from any namespace counts. The first matching
 * attribute in declaration order decides the result, and a property with neither attribute gives
 * null.
 */
using Microsoft.CodeAnalysis;
using Belterel.MicroService.SourceGenerators.Generators;
using System.Linq;

namespace Belterel.MicroService.SourceGenerators;

internal static class PropertyInfomationExtensions
{
    /// <summary>
    /// 从属性符号中提取需要注入的属性信息
    /// </summary>
    /// <param name="property">属性符号</param>
    /// <returns>标记了[FromServices]或[FromKeyedServices]的属性信息,否则为null</returns>
    public static ControllerPropertyInfomation? ToProperty(this IPropertySymbol property)
    {
        foreach (var attr in property.GetAttributes())
        {
            switch (attr.AttributeClass?.Name)
            {
                case "FromServicesAttribute":
                    return new ControllerPropertyInfomation(property.Name, property.Type.ToDisplayString(), false, null);
                case "FromKeyedServicesAttribute":
                    // The key is the text of the first constructor argument, or null when the
                    // attribute has no argument.
                    return new ControllerPropertyInfomation(
                        property.Name,
                        property.Type.ToDisplayString(),
                        true,
                        attr.ConstructorArguments.FirstOrDefault().Value?.ToString());
            }
        }
        return null;
    }
}
