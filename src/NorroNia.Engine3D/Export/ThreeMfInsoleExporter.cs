/*
 * Settings objects with init-only properties. They describe an insole mesh together with its
 * infill, its comfort and engraving meshes, and its layer options. Defaults are set in the
 * initializers.
 */
using System.Collections.Generic;
using System.IO.Compression;
using NorroNia.Domain.Entities;
using NorroNia.Domain.ValueObjects;

namespace NorroNia.Engine3D.Export;

public sealed class InfillZone
{
    public string Name { get; init; } = "Zona";
    /// <summary>
    /// A zone covers the X range FromX to ToX; nothing here checks that FromX ≤ ToX or that the
    /// percentage is within 0–100.
    /// </summary>
    public double FromX { get; init; }
    public double ToX { get; init; }
    public int DensityPercent { get; init; }
}

public sealed class ThreeMfInsole
{
    public string Name { get; init; } = "Plantilla_ortopedica";
    public Mesh3D Mesh { get; init; } = new();
    public int BaseDensityPercent { get; init; } = 20;
    public string InfillPattern { get; init; } = "gyroid";
    public List<InfillZone> Zones { get; init; } = [];
    /// <summary>
    /// Null leaves this setting unspecified here.
    /// </summary>
    public int? WallLoops { get; init; }
    public Mesh3D? ComfortMesh { get; init; }
    public Mesh3D? ComfortBaseMesh { get; init; }
    public int ComfortDensityPercent { get; init; } = 10;
    public bool OpenBottom { get; init; }
    public int? TopLayers { get; init; }
    public int? BottomLayers { get; init; }
    public Mesh3D? EngravingMesh { get; init; }
    public Mesh3D? EngravingPatch { get; init; }
}
