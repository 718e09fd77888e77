/*
 * Represents a read-only axis-aligned box given by its Min and Max corners, with sizes and centre
 * computed from them. FromPoints builds a box in one pass over any sequence of points.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace NorroNia.Domain.ValueObjects;

/// <summary>
/// Bounding box alineado con los ejes.
/// </summary>
public sealed class Bounds3D
{
    public Point3D Min { get; }
    public Point3D Max { get; }

    public double SizeX => Max.X - Min.X;
    public double SizeY => Max.Y - Min.Y;
    public double SizeZ => Max.Z - Min.Z;
    public Point3D Center => new((Min.X + Max.X) * 0.5,
                                 (Min.Y + Max.Y) * 0.5,
                                 (Min.Z + Max.Z) * 0.5);

    /// <summary>
    /// The corners are stored as given and not reordered, so a Min above Max yields negative sizes.
    /// </summary>
    public Bounds3D(Point3D min, Point3D max)
    {
        Min = min;
        Max = max;
    }

    public static Bounds3D FromPoints(IEnumerable<Point3D> points)
    {
        // The starting values are the extreme doubles, so the first point sets all six bounds.
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        bool any = false;

        foreach (var p in points)
        {
            any = true;
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Z < minZ) minZ = p.Z;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
            if (p.Z > maxZ) maxZ = p.Z;
        }

        // An empty sequence returns a zero box at the origin instead of the unchanged extreme
        // values.
        if (!any)
            return new Bounds3D(new Point3D(0, 0, 0), new Point3D(0, 0, 0));

        // For the points (1,5,0) and (3,2,4), the box is Min (1,2,0) and Max (3,5,4), with SizeX 2
        // and Center (2,3.5,2).
        return new Bounds3D(new Point3D(minX, minY, minZ), new Point3D(maxX, maxY, maxZ));
    }
}
