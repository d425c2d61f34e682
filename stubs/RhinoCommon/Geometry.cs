// Stand-in for RhinoCommon's geometry (Rhino.Geometry, Rhino.Geometry.Intersect, RhinoMath):
// the points, vectors, planes and meshes that CameraTools calls, with real arithmetic.
// Written from the plug-in's calls; the stand-in document only ever holds meshes.
using System.Globalization;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double SqrtEpsilon = 1.490116119384766e-8;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        internal const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        internal static string Format(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public enum UnitSystem
    {
        Millimeters,
        Centimeters,
        Meters,
        Kilometers,
        Inches,
        Feet,
        Yards,
        Miles
    }
}

namespace Rhino.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; set; }
        public double Y { get; set; }

        public override string ToString() => RhinoMath.Format(X) + "," + RhinoMath.Format(Y);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double DistanceTo(Point3d other) => (this - other).Length;

        public bool EpsilonEquals(Point3d other, double epsilon) =>
            Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;

        public static Point3d operator +(Point3d point, Vector3d vector) => new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
        public static Point3d operator -(Point3d point, Vector3d vector) => new Point3d(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);
        public static Vector3d operator -(Point3d point1, Point3d point2) => new Vector3d(point1.X - point2.X, point1.Y - point2.Y, point1.Z - point2.Z);

        public override string ToString() => RhinoMath.Format(X) + "," + RhinoMath.Format(Y) + "," + RhinoMath.Format(Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        /// <summary>
        /// The components are internal in this stub; RhinoCommon's Vector3d exposes X, Y and Z as
        /// public properties.
        /// </summary>
        internal double X { get; set; }
        internal double Y { get; set; }
        internal double Z { get; set; }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            double length = Length;
            if (!(length > RhinoMath.ZeroTolerance))
                return false;
            X /= length;
            Y /= length;
            Z /= length;
            return true;
        }

        public bool IsTiny(double tolerance) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;

        // 1 when parallel, -1 when anti-parallel, 0 when neither or when either vector is zero.
        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double lengths = Length * other.Length;
            if (!(lengths > 0))
                return 0;
            double cos = this * other / lengths;
            double limit = Math.Cos(angleTolerance);
            return cos >= limit ? 1 : cos <= -limit ? -1 : 0;
        }

        public bool EpsilonEquals(Vector3d other, double epsilon) =>
            Math.Abs(X - other.X) <= epsilon && Math.Abs(Y - other.Y) <= epsilon && Math.Abs(Z - other.Z) <= epsilon;

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator *(Vector3d vector, double t) => new Vector3d(vector.X * t, vector.Y * t, vector.Z * t);
        public static Vector3d operator -(Vector3d vector) => new Vector3d(-vector.X, -vector.Y, -vector.Z);
        public static Vector3d operator -(Vector3d vector1, Vector3d vector2) => new Vector3d(vector1.X - vector2.X, vector1.Y - vector2.Y, vector1.Z - vector2.Z);
        public static double operator *(Vector3d point1, Vector3d point2) => point1.X * point2.X + point1.Y * point2.Y + point1.Z * point2.Z;

        public override string ToString() => RhinoMath.Format(X) + "," + RhinoMath.Format(Y) + "," + RhinoMath.Format(Z);
    }

    public struct Plane
    {
        // X is the unitized x direction, Z is X cross y, and Y completes the right-handed frame.
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Vector3d x = xDirection;
            x.Unitize();
            Vector3d z = Vector3d.CrossProduct(x, yDirection);
            z.Unitize();
            Origin = origin;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
            ZAxis = z;
        }

        public Point3d Origin { get; }
        /// <summary>
        /// XAxis, YAxis and WorldXY are internal here, while RhinoCommon's Plane makes them public.
        /// </summary>
        internal Vector3d XAxis { get; }
        internal Vector3d YAxis { get; }
        public Vector3d ZAxis { get; }

        public static Plane Unset => new Plane(Point3d.Unset, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
        internal static Plane WorldXY => new Plane(new Point3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;

        public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            Vector3d offset = ptSample - Origin;
            ptPlane = new Point3d(offset * XAxis, offset * YAxis, offset * ZAxis);
            return true;
        }

        // Signed: positive on the side the normal points to.
        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;
    }

    public struct BoundingBox
    {
        public BoundingBox(IEnumerable<Point3d> points)
        {
            Min = new Point3d(1, 0, 0);
            Max = new Point3d(-1, 0, 0);
            bool any = false;
            foreach (Point3d p in points)
            {
                Min = any ? new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z)) : p;
                Max = any ? new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z)) : p;
                any = true;
            }
        }

        public Point3d Min { get; }
        public Point3d Max { get; }

        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z && Min.X > RhinoMath.UnsetValue;
        public Vector3d Diagonal => Max - Min;

        internal static BoundingBox Union(BoundingBox a, BoundingBox b) =>
            !a.IsValid ? b : !b.IsValid ? a : new BoundingBox(new[] { a.Min, a.Max, b.Min, b.Max });
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }

        internal Point3d Position { get; }
        internal Vector3d Direction { get; }
    }

    // An affine transformation: a 3x3 matrix and a translation.
    public struct Transform
    {
        /// <summary>
        /// This stub holds a 3x3 matrix plus a translation and has no projective row, unlike
        /// RhinoCommon's 4x4 Transform with public M00 to M33 fields.
        /// </summary>
        internal double[] Matrix;
        internal Vector3d Translation;

        internal Point3d Apply(Point3d p)
        {
            // A default Transform, with a null Matrix and zero Translation, acts as the identity
            // here; a default RhinoCommon Transform is the all-zero matrix.
            double[] m = Matrix ?? new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z, m[3] * p.X + m[4] * p.Y + m[5] * p.Z, m[6] * p.X + m[7] * p.Y + m[8] * p.Z) + Translation;
        }
    }

    public abstract class GeometryBase
    {
        public abstract BoundingBox GetBoundingBox(Plane plane);
        public abstract GeometryBase Duplicate();
        public abstract bool Transform(Transform xform);
    }

    public class Mesh : GeometryBase
    {
        /// <summary>
        /// Vertices and faces are plain internal lists here, where RhinoCommon gives a Mesh public
        /// vertex and face collections.
        /// </summary>
        internal readonly List<Point3d> Vertices = new List<Point3d>();
        // Each face is three or four vertex indices.
        internal readonly List<int[]> Faces = new List<int[]>();

        // A box between two opposite corners, its six sides as quads facing out.
        internal static Mesh CreateFromBox(Point3d a, Point3d b)
        {
            var mesh = new Mesh();
            double[] xs = { Math.Min(a.X, b.X), Math.Max(a.X, b.X) };
            double[] ys = { Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y) };
            double[] zs = { Math.Min(a.Z, b.Z), Math.Max(a.Z, b.Z) };
            for (int k = 0; k < 2; k++)
                for (int j = 0; j < 2; j++)
                    for (int i = 0; i < 2; i++)
                        mesh.Vertices.Add(new Point3d(xs[i], ys[j], zs[k]));
            mesh.Faces.AddRange(new[]
            {
                new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
                new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }
            });
            return mesh;
        }

        /// <summary>
        /// This stub always returns null, unlike RhinoCommon, which builds a mesh from the SubD.
        /// </summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => null;

        public override BoundingBox GetBoundingBox(Plane plane) =>
            new BoundingBox(Vertices.Select(v => { plane.RemapToPlaneSpace(v, out Point3d local); return local; }));

        public override GeometryBase Duplicate()
        {
            var copy = new Mesh();
            copy.Vertices.AddRange(Vertices);
            copy.Faces.AddRange(Faces.Select(f => (int[])f.Clone()));
            return copy;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++)
                Vertices[i] = xform.Apply(Vertices[i]);
            return true;
        }
    }

    // The kinds of geometry the plug-in names; the stand-in document never holds them.
    public abstract class Brep : GeometryBase { }
    public abstract class Surface : GeometryBase { }
    public abstract class SubD : GeometryBase { }
    public abstract class Extrusion : GeometryBase
    {
        /// <summary>
        /// This stub throws, unlike RhinoCommon, which converts the extrusion to a Brep.
        /// </summary>
        public Brep ToBrep() => throw new NotSupportedException("The stand-in document holds meshes only.");
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        // The points where the ray meets mesh faces, bouncing off each face hit, up to
        // maxReflections points.
        public static Point3d[] RayShoot(Ray3d ray, IEnumerable<GeometryBase> geometry, int maxReflections)
        {
            var meshes = geometry.OfType<Mesh>().ToList();
            var hits = new List<Point3d>();
            Point3d from = ray.Position;
            Vector3d direction = ray.Direction;
            while (hits.Count < maxReflections && direction.Unitize())
            {
                double nearest = double.MaxValue;
                Vector3d normal = default;
                foreach (Mesh mesh in meshes)
                    foreach (int[] face in mesh.Faces)
                        for (int k = 1; k + 1 < face.Length; k++)
                        {
                            Point3d a = mesh.Vertices[face[0]], b = mesh.Vertices[face[k]], c = mesh.Vertices[face[k + 1]];
                            double t = HitTriangle(from, direction, a, b, c);
                            if (t < nearest)
                            {
                                nearest = t;
                                normal = Vector3d.CrossProduct(b - a, c - a);
                            }
                        }
                if (nearest == double.MaxValue)
                    break;
                from = from + direction * nearest;
                hits.Add(from);
                normal.Unitize();
                direction = direction - normal * (2 * (direction * normal));
            }
            return hits.ToArray();
        }

        // Möller–Trumbore: the distance along the ray to the triangle, or MaxValue for a miss.
        private static double HitTriangle(Point3d from, Vector3d direction, Point3d a, Point3d b, Point3d c)
        {
            Vector3d e1 = b - a, e2 = c - a;
            Vector3d p = Vector3d.CrossProduct(direction, e2);
            double det = e1 * p;
            if (Math.Abs(det) < 1e-12)
                return double.MaxValue;
            Vector3d s = from - a;
            double u = s * p / det;
            Vector3d q = Vector3d.CrossProduct(s, e1);
            double v = direction * q / det;
            double t = e2 * q / det;
            return u < 0 || v < 0 || u + v > 1 || t <= 1e-9 ? double.MaxValue : t;
        }
    }
}
