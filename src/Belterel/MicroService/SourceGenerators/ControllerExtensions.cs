/*
 * Turns controller classes into C# source text that registers minimal-API endpoints. IsController
 * is a cheap, purely syntactic filter on class declarations. ToController then uses the semantic
 * model to build a ControllerInfomation from the class symbol's public instance methods, settable
 * properties, attributes, route template and doc comment. GenerateControllerRouteRegistration
 * consumes that record and emits statements that create a route group, declare one static wrapper
 * per action that forwards to the controller, and map each wrapper with its HTTP verb and OpenAPI
 * metadata. Controllers carrying a generic Controller attribute also get four CRUD endpoints from
 * AppendASPAPIBaseClassInterface.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Belterel.MicroService.SourceGenerators.Generators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Belterel.MicroService.SourceGenerators
{
    internal static class ControllerExtensions
    {
        /// <summary>
        /// Returns the action methods and the bindable properties as two lists, each deduplicated
        /// by name. Members whose ToMethod or ToProperty conversion yields null are skipped.
        /// </summary>
        internal static (IEnumerable<ControllerMethodInfomation>, IEnumerable<ControllerPropertyInfomation>) GetMembers(this INamedTypeSymbol symbol, Compilation compilation)
        {
            var list = new List<ControllerMethodInfomation>();
            var plist = new List<ControllerPropertyInfomation>();
            var current = symbol;
            // Walks up the BaseType chain and stops at System.Object or at a null base, so
            // object's own members are never visited as a level.
            while (current != null && !current.Equals(compilation.ObjectType, SymbolEqualityComparer.Default))
            {
                foreach (var member in symbol.GetMembers())
                {
                    if (member is IMethodSymbol method
                       && method.DeclaredAccessibility == Accessibility.Public
                       && method.MethodKind == MethodKind.Ordinary
                       && !method.IsStatic
                       && !IsExcludedMethod(method))
                    {
                        var methodInfo = method.ToMethod();
                        if (methodInfo is not null)
                        {
                            // Only the first entry with a given name is kept, so overloads
                            // collapse into a single action.
                            if (!list.Any(t => t.Name == methodInfo.Name))
                                list.Add(methodInfo);
                        }

                    }
                    if (member is IPropertySymbol property
                    && property.DeclaredAccessibility == Accessibility.Public
                    && !property.IsStatic
                    && property.SetMethod is not null)
                    {
                        var propertyinfo = property.ToProperty();
                        if (propertyinfo is not null)
                        {
                            if (!plist.Any(t => t.Name == propertyinfo.Name))
                                plist.Add(propertyinfo);
                        }

                    }
                }
                current = current.BaseType;
            }

            return (list, plist);
        }

        /// <summary>
        /// Checks three things in order and returns true on the first match: a class name ending in
        /// "Controller", an attribute whose name starts with "Controller", or a base type whose
        /// text starts with "BaseController".
        /// </summary>
        internal static bool IsController(this SyntaxNode node)
        {
            if (node is not ClassDeclarationSyntax classDeclaration) return false;
            // 通过类名或特性判断是否为控制器类
            if (classDeclaration.Identifier.Text.EndsWith("Controller")) return true;
            if (classDeclaration.GetAttributes().Where(t => t.Name.ToString().StartsWith("Controller")).Any()) return true;
            return IsSubclassOfBaseController(classDeclaration); // 通过基类名称前缀判断是否为控制器类
        }

        internal static bool IsSubclassOfBaseController(this ClassDeclarationSyntax classDeclaration)
        {
            if (classDeclaration.BaseList == null) return false;
            // Matches on the written base type text, so "BaseController<User>" qualifies but an
            // alias or a fully qualified name does not.
            return classDeclaration.BaseList.Types.Where(t => t.ToString().StartsWith("BaseController")).Any();
        }
        internal static ControllerInfomation? ToController(this GeneratorSyntaxContext context, CancellationToken cancellationToken)
        {
            // 取消操作时抛出异常
            cancellationToken.ThrowIfCancellationRequested();

            // 获取类型声明语法节点
            if (context.Node is not ClassDeclarationSyntax classDeclaration) return null;


            // 获取语义模型
            var semanticModel = context.SemanticModel;

            // Returns null when the semantic model has no symbol for the declaration, so the
            // caller gets nothing for that class.
            var symbol = semanticModel.GetDeclaredSymbol(classDeclaration, cancellationToken);
            if (symbol is null) return null;

            // 获取方法和属性
            var (methodsymbols, propertysymbols) = GetMembers(symbol, semanticModel.Compilation);


            //解析命名空间
            var namespaceSymbol = symbol.ContainingNamespace;
            // A class in the global namespace gets an empty namespace name instead of "<global
            // namespace>".
            string namespaceName = namespaceSymbol.IsGlobalNamespace ? string.Empty : namespaceSymbol.ToString();
            // 获取类型名称
            string name = symbol.Name;

            //获取自定义特性
            var attributes = symbol.GetAttributes().ToList();


            // 查找泛型控制器特性
            var attrclass = attributes.Where(t => t.AttributeClass is not null && t.AttributeClass.IsGenericType && t.AttributeClass.Name.StartsWith("Controller")).Select(t => t.AttributeClass).FirstOrDefault();
            // For a generic Controller attribute such as Controller<User>, this yields the display
            // strings of its type arguments. Without such an attribute it is null, which the
            // constructor call replaces with an empty list.
            var generics = attrclass?.TypeArguments.Select(t => t.ToDisplayString()).ToList();

            string? routeTemplate = null;
            // 查找路由特性
            foreach (var attribute in attributes)
            {
                string? attributeClassName = attribute.AttributeClass?.Name;
                // Matches on the simple class name only, so any attribute named RouteAttribute
                // counts, whatever its namespace.
                if (attributeClassName is "RouteAttribute")
                {
                    //获取路由模版
                    routeTemplate = attribute.ConstructorArguments.FirstOrDefault().Value?.ToString();
                    // Only the first Route attribute is used.
                    break;
                }
            }
            var comment = symbol.GetDocCommentXml();
            return new ControllerInfomation(
                name,
                namespaceName,
                generics ?? [],
                [.. attributes.Select(t => t.AttributeClass)],
                routeTemplate,//路由模板
                [.. methodsymbols],
               [.. propertysymbols],
                comment);
        }
        static bool IsExcludedMethod(IMethodSymbol method)
        {
            // Object's public members are excluded by name alone, so a controller's own method
            // named Equals or ToString, of any signature, is dropped as well.
            var excluded = new HashSet<string> { "GetType", "ToString", "Equals", "GetHashCode" };
            if (excluded.Contains(method.Name)) return true;
            foreach (var attribute in method.GetAttributes())
            {
                var attributeClassName = attribute.AttributeClass?.Name;
                // An action is also excluded when it carries an attribute whose class is named
                // NonActionAttribute.
                if (attributeClassName is "NonActionAttribute") return true;
            }
            return false;
        }


        /// <summary>
        /// The emitted text refers to a variable named endpoints, so it must be placed where such a
        /// variable is in scope.
        /// </summary>
        internal static StringBuilder GenerateControllerRouteRegistration(this ControllerInfomation controller, string defaultValueFrom)
        {
            // 构建方法
            var sourceBuilder = new StringBuilder();
            var controllerName = controller.Name;
            // For "UserController" this gives group variable "userGroup" and, with no route
            // template, route "/user".
            var group = controllerName.ToLower().Replace("controller", string.Empty) + "Group";
            var route = (controller.RouteTemplate ?? controllerName.ToLower().Replace("controller", string.Empty));
            route = route.StartsWith("/") ? route : "/" + route;
            // 构建AddMap
            sourceBuilder.AppendLine($"#region {controller.Name}");
            sourceBuilder.AppendLine($"var {group}= endpoints.MapGroup(\"{route}\");");
            // controller.Attributes holds attribute class symbols, so matching is on Name. The
            // per-method check further down goes through AttributeClass instead.
            var securityattrs = controller.Attributes.Where(t => t is not null && (t.Name == "SignatureAttribute" || t.Name == "AllowUnSignatureAttribute"));
            if (securityattrs.Any())
            {
                if (securityattrs.Any(t => t.Name == "SignatureAttribute"))
                    sourceBuilder.AppendLine($"{group}.RequireSignature();");
                if (securityattrs.Any(t => t.Name == "AllowUnSignatureAttribute"))
                    sourceBuilder.AppendLine($"{group}.AllowUnSignature();");
            }
            sourceBuilder.AppendLine("#region 客户类");
            foreach (var method in controller.Methods)
            {
               

                // The wrapper name joins controller, method and verb. For "UserController",
                // GetUserAsync and GET, it is "usercontroller_getuserasync_get".
                var methodName = method.Name.ToLower();
                var httpMethod = method.HttpMethod.ToLower();
                var identity = controller.Name.ToLower() + "_" + methodName + "_" + httpMethod;//标记
                var path = string.IsNullOrEmpty(method.RouteTemplate) ? methodName : method.RouteTemplate;
                // Without a route template, the lowercased method name loses "async", so
                // "GetUserAsync" maps to "/getuser".
                path = path.Replace("async", string.Empty);
                //设置请求类型
                string requestMethod = method.HttpMethod.ToUpper();

                var parameters = new List<string>();
                var arguments = new List<string>();
                parameters.Add($"{controller.Name} controller");
                method.Parameters.ForEach(t =>
                {
                    arguments.Add(t.Name);
                    // Each parameter's binding source comes from GenerateParameterDeclaration,
                    // using the configured default, or "FromForm" when it is null.
                    var declaration = t.GenerateParameterDeclaration(method.RouteTemplate, defaultValueFrom ?? "FromForm");
                    parameters.Add(declaration);
                });

                var parameterString = string.Join(", ", parameters);
                var argumentString = string.Join(", ", arguments);
                // Async actions get a Task<IResult> wrapper. Others get IResult, so the controller
                // method is expected to return that type.
                var taskType = method.IsAsync ? $" Task<IResult>" : "IResult";


                // The wrapper takes the controller as its first parameter, then forwards its
                // remaining parameters in their declared order.
                sourceBuilder.AppendLine($"       static {taskType} {identity}({parameterString})=>controller.{method.Name}({argumentString});");
                switch (requestMethod)
                {
                    case "GET":
                        sourceBuilder.AppendLine($"        {group}.MapGet(\"/{path}\", {identity})");
                        break;

                    case "POST":
                        // Verbs other than GET also disable antiforgery on the endpoint.
                        sourceBuilder.AppendLine($"        {group}.MapPost(\"/{path}\",{identity}).DisableAntiforgery()");
                        break;
                    case "PUT":
                        sourceBuilder.AppendLine($"        {group}.MapPut(\"/{path}\", {identity}).DisableAntiforgery()");
                        break;
                    case "DELETE":
                        sourceBuilder.AppendLine($"        {group}.MapDelete(\"/{path}\", {identity}).DisableAntiforgery()");
                        break;
                    case "PATCH":
                        sourceBuilder.AppendLine($"        {group}.MapPatch(\"/{path}\", {identity}).DisableAntiforgery()");
                        break;
                    default:
                        // An unrecognized verb is mapped as POST.
                        sourceBuilder.AppendLine($"        {group}.MapPost(\"/{path}\",{identity}).DisableAntiforgery()");
                        break;
                }
                sourceBuilder.AppendLine("             .WithOpenApi(options =>{");
                // FormatLiteral with quoting turns the doc text into an escaped C# string literal,
                // so quotes or newlines in comments cannot break the generated code.
                sourceBuilder.AppendLine("                options.Summary = " + SymbolDisplay.FormatLiteral(method.Comment?.GetSummary() ?? "", true) + ";");
                sourceBuilder.AppendLine("                options.Description = " + SymbolDisplay.FormatLiteral(method.Comment?.GetRemarks() ?? "", true) + ";");
                // Every endpoint of the controller is tagged with the controller's summary, so
                // they group together in the OpenAPI document.
                sourceBuilder.AppendLine("                options.Tags = [new() {Name = " + SymbolDisplay.FormatLiteral(controller.Comment?.GetSummary() ?? "", true) + "}];");
                sourceBuilder.AppendLine("                options.Parameters = [");
                foreach (var parameter in method.Parameters)
                {
                    sourceBuilder.AppendLine($"                new(){{Name=\"{parameter.Name}\",Description = {SymbolDisplay.FormatLiteral(method.Comment?.GetParamComment(parameter.Name) ?? "", true)},");
                    sourceBuilder.AppendLine("                 Schema=new(){ ");
                    // The parameter's type text is written verbatim as the OpenAPI schema type.
                    sourceBuilder.AppendLine($"                     Type = \"{parameter.Type}\"");
                    sourceBuilder.AppendLine("                     }");
                    sourceBuilder.AppendLine("                 },");
                }
                sourceBuilder.AppendLine("              ];");
                sourceBuilder.AppendLine("              return options;");
                sourceBuilder.AppendLine("              })");
                var attributes = method.Attributes.Where(t => t is not null && (t.AttributeClass.Name == "SignatureAttribute" || t.AttributeClass.Name == "AllowUnSignatureAttribute"));
                if (attributes.Any())
                {
                    if (attributes.Any(t => t.AttributeClass.Name == "SignatureAttribute"))
                        sourceBuilder.AppendLine($"              .RequireSignature()");
                    if (attributes.Any(t => t.AttributeClass.Name == "AllowUnSignatureAttribute"))
                        sourceBuilder.AppendLine($"              .AllowUnSignature()");
                }
                // Closes the chained map statement after the optional signature calls.
                sourceBuilder.Append(";");
            }
            sourceBuilder.AppendLine($"         ");
            sourceBuilder.AppendLine("#endregion");
            // The first generic argument of the Controller attribute is used as the entity type
            // for the built-in CRUD endpoints.
            if (controller.GenericArguments.Count > 0)
            {
                sourceBuilder.AppendLine("#region 基类方法");
                AppendASPAPIBaseClassInterface(sourceBuilder, controller.Name, group, controller.GenericArguments[0], defaultValueFrom);
                sourceBuilder.AppendLine("#endregion");
            }
            sourceBuilder.AppendLine("#endregion");
            sourceBuilder.AppendLine();
            return sourceBuilder;
        }
        /// <summary>
        /// Emits four POST endpoints under the group: create, update, delete and multipledelete.
        /// The entity, the id or the id list is bound with the given attribute name, and each
        /// forwards to the like-named async controller method.
        /// </summary>
        internal static void AppendASPAPIBaseClassInterface(StringBuilder source, string controller, string group, string entity, string defaultValueFrom)
        {
            //CreateAsync
            source.AppendLine("//CreateAsync");
            // The wrapper names follow the same controller_method_verb pattern as ordinary
            // actions, for example "usercontroller_createasync_post".
            var createAsync = $"{controller.ToLower()}_createasync_post";
            source.AppendLine($" static  Task<IResult> {createAsync}({controller} controller, [{defaultValueFrom}] {entity} entity)=>controller.CreateAsync(entity);");
            source.AppendLine($"{group}.MapPost(\"/create\",{createAsync}).DisableAntiforgery();");
            //UpdateAsync
            source.AppendLine("//UpdateAsync");
            var updateAsync = $"{controller.ToLower()}_updateasync_post";
            source.AppendLine($" static  Task<IResult> {updateAsync}({controller} controller, [{defaultValueFrom}] {entity} entity)=>controller.UpdateAsync(entity);");
            source.AppendLine($"{group}.MapPost(\"/update\",{updateAsync}).DisableAntiforgery();");

            //DeleteAsync
            source.AppendLine("//DeleteAsync");
            var deleteAsync = $"{controller.ToLower()}_deletesync_post";
            source.AppendLine($" static  Task<IResult> {deleteAsync}({controller} controller, [{defaultValueFrom}] string id)=>controller.DeleteAsync(id);");
            source.AppendLine($"{group}.MapPost(\"/delete\",{deleteAsync}).DisableAntiforgery();");

            //MultipleDeleteAsync
            source.AppendLine("//MultipleDeleteAsync");
            var multipleDeleteAsync = $"{controller.ToLower()}_multipledeletesync_post";
            source.AppendLine($" static Task<IResult> {multipleDeleteAsync}({controller} controller, [{defaultValueFrom}] IEnumerable<string> ids)=>controller.MultipleDeleteAsync(ids);");
            source.AppendLine($"{group}.MapPost(\"/multipledelete\",{multipleDeleteAsync}).DisableAntiforgery();");
        }
    }
}
