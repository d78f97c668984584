// Plain stand-in for RhinoCommon's Rhino.Geometry (the Rhino CAD host's geometry types).
// Only the members FormAndForce calls, written from its callers.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }

        public static Point3d Origin => new(0, 0, 0);
        public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        public double DistanceTo(Point3d other) => (this - other).Length;
        public double DistanceToSquared(Point3d other) => (this - other).SquareLength;

        public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Point3d a, double t) => new(a.X * t, a.Y * t, a.Z * t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object? obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        /// <summary>
        /// Each coordinate is rounded to at most three decimals, while RhinoCommon's
        /// Point3d.ToString prints the coordinates at full precision, so text built from this
        /// differs from the real type's.
        /// </summary>
        public override string ToString() => $"{X:0.###},{Y:0.###},{Z:0.###}";
    }

    public struct Vector3d
    {
        public double X, Y, Z;

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d point) : this(point.X, point.Y, point.Z) { }
        public Vector3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }

        public static Vector3d Zero => new(0, 0, 0);
        public static Vector3d XAxis => new(1, 0, 0);
        public static Vector3d YAxis => new(0, 1, 0);
        public static Vector3d ZAxis => new(0, 0, 1);
        public static Vector3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

        public double SquareLength => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(SquareLength);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;

        /// <summary>Scales to unit length; false (and unchanged) for a zero or invalid vector.</summary>
        public bool Unitize()
        {
            double length = Length;
            if (!(length > 0) || !IsValid) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, a * b)));
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double t) => new(a.X * t, a.Y * t, a.Z * t);
        public static Vector3d operator *(double t, Vector3d a) => a * t;
        public static Vector3d operator /(Vector3d a, double t) => new(a.X / t, a.Y / t, a.Z / t);
        /// <summary>
        /// This is rounded to three decimals like Point3d here, unlike RhinoCommon's Vector3d,
        /// which prints at full precision.
        /// </summary>
        public override string ToString() => $"{X:0.###},{Y:0.###},{Z:0.###}";
    }

    public struct Line
    {
        public Point3d From, To;

        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Vector3d Direction => To - From;
        public double Length => From.DistanceTo(To);
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public Point3d PointAt(double t) => From + Direction * t;
        public override string ToString() => $"{From} -> {To}";
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        /// <summary>Orthonormal frame at origin; yDirection is made perpendicular to xDirection.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            XAxis = xDirection;
            ZAxis = Vector3d.CrossProduct(xDirection, yDirection);
            YAxis = Vector3d.CrossProduct(ZAxis, xDirection);
            if (!XAxis.Unitize() || !ZAxis.Unitize() || !YAxis.Unitize())
                XAxis = YAxis = ZAxis = Vector3d.Unset;
        }

        public static Plane Unset => new() { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public double OriginX => Origin.X;
        public double OriginY => Origin.Y;
        public double OriginZ => Origin.Z;
        public Vector3d Normal => ZAxis;
        public bool IsValid => Origin.IsValid && XAxis.IsValid && YAxis.IsValid && ZAxis.IsValid && !ZAxis.IsZero;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
    }

    public abstract class Curve
    {
        public abstract bool IsValid { get; }
        public abstract Curve DuplicateCurve();
        public abstract bool ClosestPoint(Point3d testPoint, out double t);
        public abstract Point3d PointAt(double t);
        public abstract Vector3d TangentAt(double t);
    }

    /// <summary>A straight curve over the parameter range 0 to 1.</summary>
    public sealed class LineCurve : Curve
    {
        private readonly Line _line;

        public LineCurve(Line line) { _line = line; }

        public override bool IsValid => _line.IsValid;
        public override Curve DuplicateCurve() => new LineCurve(_line);
        /// <summary>
        /// The parameter t runs from 0 to 1 over the line. A RhinoCommon LineCurve built from a
        /// Line runs from 0 to the line's length, so t values from PointAt and ClosestPoint match
        /// the real ones only for a line of length 1.
        /// </summary>
        public override Point3d PointAt(double t) => _line.PointAt(t);
        public override Vector3d TangentAt(double t)
        {
            var tangent = _line.Direction;
            tangent.Unitize();
            return tangent;
        }

        public override bool ClosestPoint(Point3d testPoint, out double t)
        {
            var d = _line.Direction;
            t = d.SquareLength > 0 ? Math.Max(0, Math.Min(1, (testPoint - _line.From) * d / d.SquareLength)) : 0;
            return IsValid;
        }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;

        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }

        public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z && Min.IsValid && Max.IsValid;
        public Point3d Center => (Min + Max) * 0.5;
        public Vector3d Diagonal => Max - Min;

        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { Min = Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }

        public void Union(BoundingBox box)
        {
            if (!box.IsValid) return;
            Union(box.Min);
            Union(box.Max);
        }
    }
}

namespace Rhino
{
    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
    }
}
