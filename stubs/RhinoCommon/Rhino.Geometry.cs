// Stand-in for the Rhino host's RhinoCommon API (not served as a package): points, boxes, transforms
// and the geometry kinds the plug-in tells apart. A geometry is kept as its corner points, which is
// all the stand-in's display needs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        internal double DistanceTo(Point3d other)
        {
            double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        internal BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points?.ToList() ?? new List<Point3d>();
            if (list.Count == 0) { this = Empty; return; }
            Min = new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
            Max = new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        /// <summary>The box with Min greater than Max, which contains nothing.</summary>
        internal static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        internal bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        internal Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);

        internal Point3d[] GetCorners() => new[]
        {
            new Point3d(Min.X, Min.Y, Min.Z), new Point3d(Max.X, Min.Y, Min.Z), new Point3d(Max.X, Max.Y, Min.Z), new Point3d(Min.X, Max.Y, Min.Z),
            new Point3d(Min.X, Min.Y, Max.Z), new Point3d(Max.X, Min.Y, Max.Z), new Point3d(Max.X, Max.Y, Max.Z), new Point3d(Min.X, Max.Y, Max.Z),
        };

        internal void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }
    }

    /// <summary>A 4x4 transformation matrix (points as columns).</summary>
    public struct Transform
    {
        readonly double[] _m; // row-major; null stands for the identity

        internal Transform(double[] rowMajor4x4) { _m = rowMajor4x4; }
        internal static Transform Identity => new Transform(null);

        internal Point3d Apply(Point3d p)
        {
            if (_m == null) return p;
            double w = _m[12] * p.X + _m[13] * p.Y + _m[14] * p.Z + _m[15];
            if (w == 0) w = 1;
            return new Point3d(
                (_m[0] * p.X + _m[1] * p.Y + _m[2] * p.Z + _m[3]) / w,
                (_m[4] * p.X + _m[5] * p.Y + _m[6] * p.Z + _m[7]) / w,
                (_m[8] * p.X + _m[9] * p.Y + _m[10] * p.Z + _m[11]) / w);
        }
    }

    public abstract class GeometryBase
    {
        /// <summary>Points spanning the geometry (corners of its box).</summary>
        internal Point3d[] Points = Array.Empty<Point3d>();

        /// <summary>
        /// The accurate flag is ignored here: the box always spans the stored corner points,
        /// whereas Rhino computes it from the geometry itself and gives a tighter box when accurate
        /// is true.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points);

        public GeometryBase Duplicate()
        {
            var copy = (GeometryBase)MemberwiseClone();
            copy.Points = (Point3d[])Points.Clone();
            return copy;
        }

        public bool Transform(Transform xform)
        {
            for (int i = 0; i < Points.Length; i++) Points[i] = xform.Apply(Points[i]);
            // In this stub the result is always true and the matrix is never checked, while
            // Rhino's Transform returns false when the geometry could not be transformed.
            return true;
        }
    }

    public class Brep : GeometryBase
    {
        /// <summary>A closed box-shaped solid.</summary>
        public static Brep CreateFromBox(BoundingBox box)
            => box.IsValid ? new Brep { Points = box.GetCorners() } : null;
    }

    public class Mesh : GeometryBase { }

    public class SubD : GeometryBase { }

    public class Extrusion : GeometryBase
    {
        public Brep ToBrep() => new Brep { Points = (Point3d[])Points.Clone() };
    }

    /// <summary>A block instance: the definition's objects placed by <see cref="Xform"/>.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        internal InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }
        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
    }
}
