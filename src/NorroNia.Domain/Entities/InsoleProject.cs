/*
 * Holds an insole design in memory: a name, an optional scan path, parameters from
 * InsoleParameters.Default(), and optional foot and insole meshes. Id and CreatedAt are fixed when
 * the object is built.
 */
using System;
using NorroNia.Domain.ValueObjects;

namespace NorroNia.Domain.Entities;

public sealed class InsoleProject
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Name { get; set; } = "Plantilla";
    public string? ScanFilePath { get; set; }
    public InsoleParameters Parameters { get; set; } = InsoleParameters.Default();
    public Mesh3D? FootMesh { get; set; }
    public Mesh3D? InsoleMesh { get; set; }
    public DateTime CreatedAt { get; } = DateTime.Now;
}
