// Stand-in for the runtime library Belterel.MicroService that the generated code calls.
namespace Belterel.MicroService;

/// <summary>
/// Options of AddMicroService; the generator reads Controller.ValueFrom from the call's lambda.
/// </summary>
public class MicroServiceOptions
{
    public ControllerOptions Controller { get; set; } = new();
}

public class ControllerOptions
{
    /// <summary>
    /// Where parameters without a binding attribute are read from.
    /// </summary>
    public ValueFrom ValueFrom { get; set; } = ValueFrom.FromForm;
}

public enum ValueFrom
{
    FromForm,
    FromQuery,
    FromBody,
    FromHeader,
    FromRoute,
    FromServices
}
