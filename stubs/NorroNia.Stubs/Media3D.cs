// Sustituto de los tipos 3D de WPF (System.Windows.Media.Media3D y Int32Collection):
// WPF no funciona en estas máquinas. Sólo los miembros que usa el código, con la misma
// convención de WPF (vector fila: p' = p · M, traslación en OffsetX/Y/Z).
namespace System.Windows.Media.Media3D
{
    public struct Point3D
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Point3D operator +(Point3D p, Vector3D v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3D operator -(Point3D p, Vector3D v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3D operator -(Point3D a, Point3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3D a, Point3D b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3D a, Point3D b) => !(a == b);
        public static explicit operator Vector3D(Point3D p) => new(p.X, p.Y, p.Z);

        public override bool Equals(object? obj) => obj is Point3D p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        /// <summary>
        /// Always uses invariant culture and commas here, whereas WPF formats with the current
        /// culture and switches the separator when the decimal separator is a comma.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    /// <summary>
    /// Unlike WPF's Vector3D, this stub defines no == or != operators and no Equals or GetHashCode
    /// overrides.
    /// </summary>
    public struct Vector3D
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double LengthSquared => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(LengthSquared);

        public void Normalize()
        {
            var length = Length;
            X /= length; Y /= length; Z /= length;
        }

        public static double DotProduct(Vector3D a, Vector3D b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vector3D CrossProduct(Vector3D a, Vector3D b) =>
            new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3D operator +(Vector3D a, Vector3D b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3D operator -(Vector3D a, Vector3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3D operator -(Vector3D v) => new(-v.X, -v.Y, -v.Z);
        public static Vector3D operator *(Vector3D v, double s) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3D operator *(double s, Vector3D v) => v * s;
        public static Vector3D operator /(Vector3D v, double s) => new(v.X / s, v.Y / s, v.Z / s);
        public static explicit operator Point3D(Vector3D v) => new(v.X, v.Y, v.Z);

        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Quaternion
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double W { get; set; }

        public Quaternion(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }

        /// <summary>Giro de <paramref name="angleInDegrees"/> alrededor de <paramref name="axisOfRotation"/>.</summary>
        public Quaternion(Vector3D axisOfRotation, double angleInDegrees)
        {
            var length = axisOfRotation.Length;
            var half = angleInDegrees * Math.PI / 360.0;
            // A zero-length axis yields the identity quaternion in this stub, whereas WPF's
            // constructor throws InvalidOperationException.
            var s = length > 0 ? Math.Sin(half) / length : 0;
            X = axisOfRotation.X * s; Y = axisOfRotation.Y * s; Z = axisOfRotation.Z * s;
            W = length > 0 ? Math.Cos(half) : 1;
        }
    }

    /// <summary>
    /// default(Matrix3D) is all zeros here, so it maps every point to the origin; in WPF a default
    /// Matrix3D behaves as the identity.
    /// </summary>
    public struct Matrix3D
    {
        public double M11, M12, M13, M14;
        public double M21, M22, M23, M24;
        public double M31, M32, M33, M34;
        public double OffsetX, OffsetY, OffsetZ, M44;

        public Matrix3D(double m11, double m12, double m13, double m14,
                        double m21, double m22, double m23, double m24,
                        double m31, double m32, double m33, double m34,
                        double offsetX, double offsetY, double offsetZ, double m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            OffsetX = offsetX; OffsetY = offsetY; OffsetZ = offsetZ; M44 = m44;
        }

        public static Matrix3D Identity => new(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        public static Matrix3D operator *(Matrix3D a, Matrix3D b)
        {
            var x = a.ToArray();
            var y = b.ToArray();
            var r = new double[16];
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                    for (var k = 0; k < 4; k++)
                        r[i * 4 + j] += x[i * 4 + k] * y[k * 4 + j];
            return new Matrix3D(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7],
                                r[8], r[9], r[10], r[11], r[12], r[13], r[14], r[15]);
        }

        public Point3D Transform(Point3D p)
        {
            var x = p.X * M11 + p.Y * M21 + p.Z * M31 + OffsetX;
            var y = p.X * M12 + p.Y * M22 + p.Z * M32 + OffsetY;
            var z = p.X * M13 + p.Y * M23 + p.Z * M33 + OffsetZ;
            var w = p.X * M14 + p.Y * M24 + p.Z * M34 + M44;
            // When w is 0 this stub returns the undivided point, whereas WPF divides by w for any
            // non-affine matrix.
            return w != 1 && w != 0 ? new Point3D(x / w, y / w, z / w) : new Point3D(x, y, z);
        }

        /// <summary>Añade una escala detrás de la transformación actual.</summary>
        public void Scale(Vector3D scale) =>
            this *= new Matrix3D(scale.X, 0, 0, 0, 0, scale.Y, 0, 0, 0, 0, scale.Z, 0, 0, 0, 0, 1);

        /// <summary>Añade un giro detrás de la transformación actual.</summary>
        public void Rotate(Quaternion q) => this *= RotationMatrix(q);

        /// <summary>Añade una traslación detrás de la transformación actual.</summary>
        public void Translate(Vector3D offset) =>
            this *= new Matrix3D(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, offset.X, offset.Y, offset.Z, 1);

        internal static Matrix3D RotationMatrix(Quaternion q)
        {
            var n = Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            if (n < 1e-300) return Identity;
            double x = q.X / n, y = q.Y / n, z = q.Z / n, w = q.W / n;
            return new Matrix3D(
                1 - 2 * (y * y + z * z), 2 * (x * y + z * w), 2 * (x * z - y * w), 0,
                2 * (x * y - z * w), 1 - 2 * (x * x + z * z), 2 * (y * z + x * w), 0,
                2 * (x * z + y * w), 2 * (y * z - x * w), 1 - 2 * (x * x + y * y), 0,
                0, 0, 0, 1);
        }

        private double[] ToArray() => new[]
        {
            M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, OffsetX, OffsetY, OffsetZ, M44
        };
    }

    public sealed class AxisAngleRotation3D
    {
        public Vector3D Axis { get; set; } = new(0, 1, 0);
        public double Angle { get; set; }

        public AxisAngleRotation3D() { }
        public AxisAngleRotation3D(Vector3D axis, double angle) { Axis = axis; Angle = angle; }
    }

    public sealed class RotateTransform3D
    {
        public AxisAngleRotation3D Rotation { get; set; } = new();

        public RotateTransform3D() { }
        public RotateTransform3D(AxisAngleRotation3D rotation) { Rotation = rotation; }

        public Point3D Transform(Point3D p) =>
            Matrix3D.RotationMatrix(new Quaternion(Rotation.Axis, Rotation.Angle)).Transform(p);
    }

    public sealed class Point3DCollection : List<Point3D>
    {
        public Point3DCollection() { }
        public Point3DCollection(int capacity) : base(capacity) { }
    }

    public sealed class Vector3DCollection : List<Vector3D>
    {
        public Vector3DCollection() { }
        public Vector3DCollection(int capacity) : base(capacity) { }
    }

    public sealed class MeshGeometry3D
    {
        public Point3DCollection Positions { get; set; } = new();
        public Int32Collection TriangleIndices { get; set; } = new();
        public Vector3DCollection Normals { get; set; } = new();
    }
}

namespace System.Windows.Media
{
    public sealed class Int32Collection : List<int>
    {
        public Int32Collection() { }
        public Int32Collection(int capacity) : base(capacity) { }
    }
}
