/*
 * Declares service contracts for key-value settings, STL export in binary or ASCII, loading a mesh
 * from a file, and generating an insole mesh from a foot scan with optional progress reporting.
 */
using NorroNia.Domain.Entities;
using NorroNia.Domain.ValueObjects;

namespace NorroNia.Application.Interfaces;

/// <summary>Ajustes de la aplicación, clave y valor.</summary>
public interface ISettingsService
{
    Task<string> GetAsync(string key, string defaultValue = "");
    Task SetAsync(string key, string value);
}

public interface IStlExporter
{
    void ExportBinary(Mesh3D mesh, string filePath);
    void ExportAscii(Mesh3D mesh, string filePath);
}

public interface IMeshImportService
{
    Mesh3D Load(string filePath);
}

public interface IInsoleGenerator
{
    Mesh3D Generate(Mesh3D footScan, InsoleParameters parameters, IProgress<double>? progress = null);
}
