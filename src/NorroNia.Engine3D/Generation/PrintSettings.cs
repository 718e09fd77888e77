namespace NorroNia.Engine3D.Generation;

/// <summary>Materiales de impresión, con los nombres de <see cref="NorroNia.Domain.ValueObjects.InsoleDesignSettings.Material"/>.</summary>
public static class FilamentKind
{
    /// <summary>
    /// Keep this text identical to the design-settings material name, space included.
    /// </summary>
    public const string Tpu = "TPU 95A";
}

/// <summary>Patrones de relleno, con los nombres de <see cref="NorroNia.Domain.ValueObjects.InsoleDesignSettings.Pattern"/>.</summary>
public static class PrintPattern
{
    /// <summary>
    /// Lowercase, matching the design-settings pattern name.
    /// </summary>
    public const string Gyroid = "gyroid";
}
