namespace NorroNia.Domain;

/// <summary>Tabla de textos del programa.</summary>
public static class Str
{
    // Clasificación de la huella por el índice del arco (mismos textos que la base de datos).
    public const string str033 = "Sin datos";
    public const string str008 = "Huella de arco alto";
    public const string str019 = "Huella de arco medio-alto (en el límite)";
    public const string str071 = "Huella de arco medio";
    public const string str072 = "Huella de arco medio-bajo (en el límite)";
    public const string str005 = "Huella de arco bajo";

    // Generador de plantillas.
    public const string str1758 = "footScan";
    public const string str1929 = "parameters";
    public const string str1759 = "El escaneo no tiene geometría suficiente para generar la plantilla.";
}
