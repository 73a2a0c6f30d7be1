// Stand-in for the runtime library Belterel.MicroService that the generated code calls.
namespace Belterel.MicroService;

/// <summary>
/// Marks a controller over an entity and its DbContext; the generator derives it from BaseController&lt;TEntity, TDbContext&gt;.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ControllerAttribute<TEntity, TDbContext> : Attribute
    where TEntity : class
    where TDbContext : Microsoft.EntityFrameworkCore.DbContext
{
}

/// <summary>
/// The controller or action needs a signed request.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class SignatureAttribute : Attribute
{
}

/// <summary>
/// The controller or action answers without a signature.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class AllowUnSignatureAttribute : Attribute
{
}
