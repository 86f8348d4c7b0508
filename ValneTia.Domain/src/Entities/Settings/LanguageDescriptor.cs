namespace ValneTia.Domain.Entities.Settings;

/// <summary>A language the server offers translations for.</summary>
public sealed class LanguageDescriptor
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
