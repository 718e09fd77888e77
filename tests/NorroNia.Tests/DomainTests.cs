using System.Windows.Media.Media3D;
using NorroNia.Domain.Entities;
using NorroNia.Domain.ValueObjects;

namespace NorroNia.Tests;

public class DomainTests
{
    [Fact]
    public void MeshComputesNormalsBoundsAndProjectsToWpf()
    {
        var mesh = new Mesh3D();
        mesh.AddQuad(new Point3D(0, 0, 1), new Point3D(10, 0, 1), new Point3D(10, 20, 1), new Point3D(0, 20, 1));
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();

        Assert.Equal((2, 6), (mesh.TriangleCount, mesh.VertexCount));
        Assert.Equal((10, 20, 0), (mesh.Bounds.SizeX, mesh.Bounds.SizeY, mesh.Bounds.SizeZ));
        Assert.Equal(new Point3D(5, 10, 1), mesh.Bounds.Center);
        Assert.All(mesh.Normals, n => Assert.Equal(1, n.Z, 9));

        var clone = mesh.Clone();
        clone.Vertices[0] = new Point3D(-5, 0, 0);
        Assert.Equal(new Point3D(0, 0, 1), mesh.Vertices[0]);

        var wpf = mesh.ToWpfMesh();
        Assert.Equal(mesh.Vertices, wpf.Positions);
        Assert.Equal(mesh.TriangleIndices, wpf.TriangleIndices);
        Assert.Equal(6, wpf.Normals.Count);

        // Un triángulo con un índice fuera de la lista no aporta normal.
        var broken = new Mesh3D(new[] { new Point3D(0, 0, 0), new Point3D(1, 0, 0) }, new[] { 0, 1, 5 });
        Assert.All(broken.Normals, n => Assert.Equal(new Vector3D(0, 0, 1), n));
        Assert.Empty(new Mesh3D().ToWpfMesh().Normals);
    }

    [Fact]
    public void PatientNameInitialsAndAge()
    {
        var p = new Patient { FirstName = "ana", LastName = "ruiz", DateOfBirth = DateTime.Today.AddYears(-40).AddDays(1) };
        Assert.Equal(("ana ruiz", "AR", 39), (p.FullName, p.Initials, p.Age));
        p.DateOfBirth = DateTime.Today.AddYears(-40);
        Assert.Equal(40, p.Age);
        Assert.Equal("?", new Patient().Initials);
        Assert.Equal("L", new Patient { LastName = "López" }.Initials);
    }

    [Fact]
    public void InsoleParametersCloneIsDeep()
    {
        var p = new InsoleParameters
        {
            ThicknessMm = 4,
            ShoeTemplateOutline = new() { new PlanarPoint(1, 2) },
            Design = new InsoleDesignSettings { HeelDensity = 40 },
            Elements = { InsoleElement.CreateDefault(InsoleElementType.MetatarsalPad) },
        };
        var copy = p.Clone();
        copy.ShoeTemplateOutline![0].X = 9;
        copy.Design!.HeelDensity = 10;
        copy.Elements[0].HeightMm = 1;
        Assert.Equal((4, 1, 40, 5), (copy.ThicknessMm, p.ShoeTemplateOutline[0].X, p.Design.HeelDensity, p.Elements[0].HeightMm));
    }

    [Fact]
    public void InsoleElementDefaultsSidesAndNames()
    {
        foreach (var type in Enum.GetValues<InsoleElementType>())
        {
            var e = InsoleElement.CreateDefault(type);
            Assert.Equal(type, e.Type);
            Assert.NotEqual(type.ToString(), e.DisplayName);
        }

        var left = new InsoleElement { Side = InsoleElementSide.Left };
        Assert.True(left.AppliesTo(isLeft: true));
        Assert.False(left.AppliesTo(isLeft: false));
        Assert.True(new InsoleElement { Side = InsoleElementSide.Right }.AppliesTo(false));
        Assert.True(new InsoleElement().AppliesTo(false));
        Assert.False(new InsoleElement { Enabled = false }.AppliesTo(false));
    }
}
