/*
 * Compiles small web-project sources in memory, runs ControllerInfomationGenerator over them, and
 * checks the generated files by hint name, or checks that the project builds once they are added.
 * Each source is prefixed with shared usings, and the generator's own diagnostics are discarded.
 * The tests cover verb and path choice, route groups, parameter binding, the default binding read
 * from AddMicroService, signature lists, namespaces, property injection, generic controllers and
 * OpenAPI text.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Belterel.MicroService.SourceGenerators.Tests;

/// <summary>
/// Runs ControllerInfomationGenerator over small web sources and reads what it writes.
/// </summary>
public class GeneratorTests
{
    /// <summary>
    /// Prefixed to every source so snippets can use [Controller], IResult and the Http attributes
    /// without usings. The trailing blank line puts each snippet's first line on its own line.
    /// </summary>
    const string Usings = """
        using System;
        using System.Threading.Tasks;
        using Microsoft.AspNetCore.Http;
        using Microsoft.AspNetCore.Mvc;
        using Belterel.MicroService;

        """;

    /// <summary>The implicit usings of a web project, which the generated code rests on.</summary>
    const string ImplicitUsings = """
        global using System;
        global using System.Collections.Generic;
        global using System.Linq;
        global using Microsoft.Extensions.DependencyInjection;
        """;

    /// <summary>The test host's assemblies, less the example, which holds generated classes of its own.</summary>
    static readonly MetadataReference[] References = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
        .Split(Path.PathSeparator)
        .Where(path => Path.GetFileName(path) != "Shop.dll")
        .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
        .ToArray();

    /// <summary>
    /// Latest allows generic attributes such as [Controller&lt;Order, ShopDb&gt;]. Parse mode makes
    /// the XML doc comments readable by the generator, which the quoting and OpenAPI tests depend
    /// on. The driver gets the same options so generated trees parse alike.
    /// </summary>
    static readonly CSharpParseOptions ParseOptions = new(LanguageVersion.Latest, DocumentationMode.Parse);

    /// <summary>Runs the generator over the sources; output is the web project with the generated sources in it.</summary>
    static GeneratorDriver Run(string[] sources, out Compilation output)
    {
        // Built as a library, because the snippets have no entry point and an executable would
        // fail on the missing Main.
        var compilation = CSharpCompilation.Create(
            "Web",
            sources.Select(source => CSharpSyntaxTree.ParseText(Usings + source, ParseOptions)),
            References,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        // Returns the driver that holds the run results Generate reads; output is the compilation
        // with the generated trees added.
        return CSharpGeneratorDriver.Create([new ControllerInfomationGenerator().AsSourceGenerator()], parseOptions: ParseOptions)
            .RunGeneratorsAndUpdateCompilation(compilation, out output, out _);
    }

    /// <summary>The generated sources by hint name.</summary>
    static Dictionary<string, string> Generate(params string[] sources) => Run(sources, out _).GetRunResult().Results.Single().GeneratedSources
        .ToDictionary(s => s.HintName, s => s.SourceText.ToString());

    /// <summary>The errors of the web project once the generated sources are in it.</summary>
    static string[] Errors(params string[] sources)
    {
        // The implicit usings are added only after generation, so the generator never sees them,
        // yet the generated code can rely on them. Only errors count; warnings are ignored.
        Run(sources, out var output);
        return [.. output.AddSyntaxTrees(CSharpSyntaxTree.ParseText(ImplicitUsings, ParseOptions)).GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.ToString())];
    }

    /// <summary>
    /// The file holding every endpoint mapping.
    /// </summary>
    static string Endpoints(params string[] sources) => Generate(sources)["Application.Extensions.Generators.g.cs"];

    [Fact]
    public void Verb_comes_from_the_attribute_before_the_name_prefix()
    {
        // Each controller becomes a group variable named after the class without "Controller",
        // lowercased, and each action is mapped under the lowercased method name.
        var code = Endpoints("""
            namespace Web;
            [Controller]
            public partial class VerbController
            {
                [HttpGet] public IResult RemoveA() => null!;
                [HttpPost] public IResult GetB() => null!;
                [HttpPut] public IResult DeleteC() => null!;
                [HttpDelete] public IResult AddD() => null!;
                public IResult GetE() => null!;
                public IResult PostF() => null!;
                public IResult CreateG() => null!;
                public IResult AddH() => null!;
                public IResult PutI() => null!;
                public IResult UpdateJ() => null!;
                public IResult DeleteK() => null!;
                public IResult RemoveL() => null!;
                public IResult ListM() => null!;
                [HttpPatch("items/{id}")] public IResult UpdateN(int id) => null!;
            }
            """);

        // An explicit Http attribute wins over the name prefix, so RemoveA maps as GET.
        Assert.Contains("verbGroup.MapGet(\"/removea\"", code);
        Assert.Contains("verbGroup.MapPost(\"/getb\"", code);
        Assert.Contains("verbGroup.MapPut(\"/deletec\"", code);
        Assert.Contains("verbGroup.MapDelete(\"/addd\"", code);
        Assert.Contains("verbGroup.MapGet(\"/gete\"", code);
        Assert.Contains("verbGroup.MapPost(\"/postf\"", code);
        // Create and Add prefixes map to POST, Update to PUT, Remove to DELETE.
        Assert.Contains("verbGroup.MapPost(\"/createg\"", code);
        Assert.Contains("verbGroup.MapPost(\"/addh\"", code);
        Assert.Contains("verbGroup.MapPut(\"/puti\"", code);
        Assert.Contains("verbGroup.MapPut(\"/updatej\"", code);
        Assert.Contains("verbGroup.MapDelete(\"/deletek\"", code);
        Assert.Contains("verbGroup.MapDelete(\"/removel\"", code);
        // A name with no known prefix, such as ListM, falls back to POST.
        Assert.Contains("verbGroup.MapPost(\"/listm\"", code);
        // A template in the attribute replaces the name as the path.
        Assert.Contains("verbGroup.MapPatch(\"/items/{id}\"", code);
    }

    [Fact]
    public void Path_comes_from_the_template_or_the_name_and_the_group_from_the_class_route()
    {
        var code = Endpoints("""
            namespace Web;
            [Controller]
            public partial class CatalogController
            {
                [HttpGet("items/all")] public IResult GetItems() => null!;
                public Task<IResult> GetListAsync() => null!;
            }
            [Controller, Route("api/v1")]
            public partial class StockController
            {
                public IResult GetCount() => null!;
            }
            """);

        // Without a class route, the group path is the lowercased class name less "Controller".
        Assert.Contains("endpoints.MapGroup(\"/catalog\")", code);
        Assert.Contains("catalogGroup.MapGet(\"/items/all\"", code);
        // The Async suffix is dropped from the path, but the handler name keeps the full method
        // name plus the verb.
        Assert.Contains("catalogGroup.MapGet(\"/getlist\"", code);
        Assert.Contains("static  Task<IResult> catalogcontroller_getlistasync_get(CatalogController controller)=>controller.GetListAsync();", code);
        // A class [Route] replaces the name-based group path.
        Assert.Contains("var stockGroup= endpoints.MapGroup(\"/api/v1\");", code);
        Assert.Contains("stockGroup.MapGet(\"/getcount\"", code);
    }

    [Fact]
    public void Parameters_bind_from_the_route_an_explicit_attribute_or_the_default()
    {
        var code = Endpoints("""
            namespace Web;
            [Controller]
            public partial class ItemController
            {
                [HttpGet("item/{id}")]
                public IResult GetItem(int id, [FromHeader] string token, string name, int page = 3) => null!;

                [Route("stock/{id}"), HttpGet]
                public IResult GetStock(int id) => null!;
            }
            """);

        // id appears in the template and so binds from the route, and token keeps its explicit
        // attribute. name falls back to [FromForm] and, being a string without a default, gets "".
        // page keeps its own default of 3.
        Assert.Contains("(ItemController controller, [FromRoute] int id, [FromHeader] string token = \"\", [FromForm] string name = \"\", [FromForm] int page = 3)=>controller.GetItem(id, token, name, page);", code);
        // A [Route] template paired with a bare [HttpGet] gives the path as well.
        Assert.Contains("itemGroup.MapGet(\"/stock/{id}\", itemcontroller_getstock_get)", code);
        Assert.Contains("(ItemController controller, [FromRoute] int id)=>controller.GetStock(id);", code);
    }

    [Fact]
    public void Generated_code_compiles_with_quoted_docs_a_late_service_parameter_and_enum_or_nullable_parameters()
    {
        // Only checks that the output compiles. The quotes, backslashes and multi-line docs must
        // be escaped inside generated string literals, and the service parameter, enums and
        // nullable defaults must be written as valid C#.
        var errors = Errors("""
            namespace Web;
            public enum Level { Low, High }
            public interface IClock { }
            /// <summary>
            /// The "edge" cases \ of
            /// two lines.
            /// </summary>
            [Controller]
            public partial class EdgeController
            {
                /// <summary>Finds a "good" \ by its id.</summary>
                /// <remarks>Over
                /// two lines.</remarks>
                /// <param name="name">The "name".</param>
                [HttpGet("find/{id}")]
                public IResult GetFind(int id, string name, [FromServices] IClock clock, Level sort,
                    Level level = Level.High, Level? nullableLevel = Level.High, bool? active = true) => null!;
            }
            """);

        Assert.Empty(errors);
    }

    [Fact]
    public void Default_binding_is_read_from_the_AddMicroService_call()
    {
        // The second source is never run; the generator reads the lambda from the AddMicroService
        // call's syntax.
        var code = Endpoints("""
            namespace Web;
            [Controller]
            public partial class ItemController
            {
                public IResult GetItem(string name) => null!;
            }
            """, """
            namespace Web;
            static class Setup
            {
                static void Configure(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
                    => services.AddMicroService(o => o.Controller.ValueFrom = ValueFrom.FromQuery);
            }
            """);

        // FromQuery replaces the usual [FromForm] default.
        Assert.Contains("[FromQuery] string name = \"\"", code);
    }

    [Fact]
    public void AllowUnSignature_list_holds_the_mapped_paths_of_unsigned_actions()
    {
        var generated = Generate("""
            namespace Web;
            [Controller]
            public partial class PayController
            {
                [AllowUnSignature] public IResult GetRate() => null!;
                public IResult PostCharge() => null!;
            }
            [Controller, AllowUnSignature]
            public partial class InfoController
            {
                public IResult GetAbout() => null!;
                [Signature] public IResult GetSecret() => null!;
            }
            [Controller, AllowUnSignature, Route("api/open")]
            public partial class OpenController
            {
                public IResult GetPing() => null!;
            }
            """);

        // Picks the single generated line that declares the unsigned path list.
        var list = generated["MicroServiceOptions.Extensions.Generators.g.cs"].Split('\n').Single(l => l.Contains("AllowAnonymous {get;}"));
        // Takes the text between the first '[' and the last ']', splits it into quoted items and
        // strips the quotes. Sorting makes the check independent of the generator's order.
        var paths = list[(list.IndexOf('[') + 1)..list.LastIndexOf(']')].Split(", ").Select(p => p.Trim('"')).Order();
        // GetRate is marked itself, and GetAbout and GetPing inherit their class marker.
        // GetSecret's own [Signature] overrides the class marker, and unmarked PostCharge is left
        // out. Each path is the group path plus the action path, so the class route gives
        // "/api/open/getping".
        Assert.Equal(["/api/open/getping", "/info/getabout", "/pay/getrate"], paths);

        var code = generated["Application.Extensions.Generators.g.cs"];
        // A class marker becomes a call on the group.
        Assert.Contains("infoGroup.AllowUnSignature();", code);
        Assert.Contains("endpoints.MapGroup(\"/api/open\")", code);
        // (?s) lets the match span lines, and (?:(?!Map).)* stops before any later Map call. This
        // way RequireSignature must be chained onto the getsecret mapping itself.
        Assert.Matches(@"(?s)MapGet\(""/getsecret"",(?:(?!Map).)*\.RequireSignature\(\)", code);
        Assert.Matches(@"(?s)MapGet\(""/getrate"",(?:(?!Map).)*\.AllowUnSignature\(\)", code);
    }

    [Fact]
    public void Controllers_in_two_namespaces_are_both_imported_where_endpoints_are_mapped()
    {
        var code = Endpoints(
            "namespace Web.Sales; [Controller] public partial class SaleController { public IResult GetAll() => null!; }",
            "namespace Web.Stock; [Controller] public partial class StoreController { public IResult GetAll() => null!; }");

        // Generated code sits in one file, so each controller namespace needs its own using there.
        Assert.Contains("using Web.Sales;", code);
        Assert.Contains("using Web.Stock;", code);
    }

    [Fact]
    public void Generated_code_compiles_for_a_controller_in_the_global_namespace()
    {
        // A controller with no namespace must still be reachable from the generated code.
        Assert.Empty(Errors("[Controller] public partial class RootController { public IResult GetPing() => null!; }"));
    }

    [Fact]
    public void Marked_properties_are_injected_by_type_or_by_key()
    {
        // FromKeyedServicesAttribute is declared locally. This works because ToProperty matches
        // attributes by class name only.
        var registration = Generate("""
            namespace Web;
            public interface IClock { }
            [AttributeUsage(AttributeTargets.Property)]
            public class FromKeyedServicesAttribute(string key) : Attribute { }
            [Controller]
            public partial class HomeController
            {
                [FromServices] public IClock Clock { get; set; } = null!;
                [FromKeyedServices("utc")] public IClock UtcClock { get; set; } = null!;
                public IClock? Plain { get; set; }
            }
            """)["ServiceCollection.Extensions.Generators.g.cs"];

        Assert.Contains("services.AddTransient<HomeController>(sp =>", registration);
        // A plain mark resolves with GetService, which gives null rather than throwing when
        // unregistered. The type is written fully qualified.
        Assert.Contains("result.Clock = sp.GetService<Web.IClock>();", registration);
        // The key comes from the attribute's first constructor argument.
        Assert.Contains("result.UtcClock = sp.GetKeyedService<Web.IClock>(\"utc\");", registration);
        // A property without either attribute is not injected.
        Assert.DoesNotContain("result.Plain", registration);
        // HttpContext is filled from the accessor, which gives null outside a request.
        Assert.Contains("result.HttpContext = sp.GetService<Microsoft.AspNetCore.Http.IHttpContextAccessor>()?.HttpContext;", registration);
    }

    [Fact]
    public void Generic_controller_gets_its_base_its_DbContext_and_the_four_entity_endpoints()
    {
        var generated = Generate("""
            namespace Web;
            public class Order { public string Id { get; set; } = ""; }
            public class ShopDb : Microsoft.EntityFrameworkCore.DbContext { }
            [Controller<Order, ShopDb>]
            public partial class OrderController { }
            """);

        // The generic attribute turns into the base class, with both type arguments fully
        // qualified.
        Assert.Contains("public partial class OrderController : BaseController<Web.Order, Web.ShopDb>", generated["OrderController.Generators.g.cs"]);
        // The DbContext is resolved with GetRequiredService, so a missing registration throws when
        // the controller is built.
        Assert.Contains("result.DbContext = sp.GetRequiredService<Web.ShopDb>();", generated["ServiceCollection.Extensions.Generators.g.cs"]);
        var code = generated["Application.Extensions.Generators.g.cs"];
        // The four base-class actions are all mapped as POST with form binding, each under its
        // lowercased name without Async.
        Assert.Contains("[FromForm] Web.Order entity)=>controller.CreateAsync(entity);", code);
        Assert.Contains("orderGroup.MapPost(\"/create\",", code);
        Assert.Contains("[FromForm] Web.Order entity)=>controller.UpdateAsync(entity);", code);
        Assert.Contains("orderGroup.MapPost(\"/update\",", code);
        Assert.Contains("[FromForm] string id)=>controller.DeleteAsync(id);", code);
        Assert.Contains("orderGroup.MapPost(\"/delete\",", code);
        Assert.Contains("[FromForm] IEnumerable<string> ids)=>controller.MultipleDeleteAsync(ids);", code);
        Assert.Contains("orderGroup.MapPost(\"/multipledelete\",", code);
    }

    [Fact]
    public void OpenApi_text_comes_from_the_xml_docs()
    {
        var code = Endpoints("""
            namespace Web;
            /// <summary>Catalog</summary>
            [Controller]
            public partial class CatalogController
            {
                /// <summary>Finds goods.</summary>
                /// <param name="term">The search term.</param>
                public IResult GetFind(string term) => null!;
            }
            """);

        // The method summary becomes the operation summary.
        Assert.Contains("options.Summary = \"Finds goods.\";", code);
        // The class summary becomes the tag name.
        Assert.Contains("options.Tags = [new() {Name = \"Catalog\"}];", code);
        // A param doc becomes that parameter's description.
        Assert.Contains("new(){Name=\"term\",Description = \"The search term.\",", code);
    }
}
