namespace Belterel.MicroService.SourceGenerators
{
    /// <summary>
    /// Method parametre bilgisi
    /// </summary>
    /// <param name="Name">Parametre adı</param>
    /// <param name="Type">Parametre tipi</param>
    /// <param name="BindingSource">Binding kaynağı</param>
    /// <param name="Key">Parametre anahtarı</param>
    /// <param name="HasExplicitBinding">Explicit binding var mı?</param>
    /// <param name="DefaultValue">Varsayılan değer</param>
    internal record MethodParameterInfo(
        string Name,
        string Type,
        ParameterBindingSource BindingSource,
        string Key,
        bool HasExplicitBinding,
        string DefaultValue
    );
}
