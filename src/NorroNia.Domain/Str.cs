namespace NorroNia.Domain;

/// <summary>Tabla de textos del programa.</summary>
public static class Str
{
    // Clasificación de la huella por el índice del arco (mismos textos que la base de datos).
    public const string ArchNoData = "Sin datos";
    /// <summary>
    /// Ordered from high to low arch, as DescribeArch checks them; changing a text changes what
    /// gets stored, while older rows keep the old wording.
    /// </summary>
    public const string ArchHigh = "Huella de arco alto";
    public const string ArchMidHigh = "Huella de arco medio-alto (en el límite)";
    public const string ArchMid = "Huella de arco medio";
    public const string ArchMidLow = "Huella de arco medio-bajo (en el límite)";
    public const string ArchLow = "Huella de arco bajo";

    // Generador de plantillas.
    public const string ScanTooSmall = "El escaneo no tiene geometría suficiente para generar la plantilla.";
}
