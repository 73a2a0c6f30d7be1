// Stand-in for the runtime library Belterel.MicroService that the generated code calls.
// The signature gate is a plain stand-in for the signature service: it asks only that a Signature header be there.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Belterel.MicroService;

/// <summary>
/// Registers options, the HTTP context accessor and antiforgery. The middleware then lets the
/// endpoint's last signature marker decide whether to answer 401.
/// </summary>
public static class MicroServiceExtensions
{
    public static IServiceCollection AddMicroServiceConfigure(this IServiceCollection services, Action<MicroServiceOptions>? configure)
    {
        var options = services.AddOptions<MicroServiceOptions>();
        if (configure is not null) options.Configure(configure);
        services.AddHttpContextAccessor();
        services.AddAntiforgery();
        return services;
    }

    public static WebApplication UseMicroServiceMiddleware(this WebApplication app)
    {
        app.UseAntiforgery();
        app.Use(async (context, next) =>
        {
            var last = context.GetEndpoint()?.Metadata.LastOrDefault(m => m is SignatureAttribute or AllowUnSignatureAttribute);
            if (last is SignatureAttribute && !context.Request.Headers.ContainsKey("Signature"))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next(context);
        });
        return app;
    }

    public static TBuilder RequireSignature<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
        => builder.WithMetadata(new SignatureAttribute());

    public static TBuilder AllowUnSignature<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
        => builder.WithMetadata(new AllowUnSignatureAttribute());
}
