/*
 * Three-component double vector with addition, subtraction, scaling, dot product, Euclidean norm,
 * axis indexing and array conversion; GeometryKernels reads components through the indexer in its
 * axis loops.
 */
using System;
using System.Collections.Generic;

namespace DALBENEX_Alg_Geometry;

/// <summary>
/// Immutable three-dimensional vector with value semantics.
/// </summary>
public readonly record struct Vector3d(double X, double Y, double Z)
{
    public static Vector3d Zero => new(0.0, 0.0, 0.0);

    /// <summary>
    /// Maps 0, 1 and 2 to X, Y and Z so loops can address axes by number; any other index throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public double this[int axis] => axis switch
    {
        0 => X,
        1 => Y,
        2 => Z,
        _ => throw new ArgumentOutOfRangeException(nameof(axis)),
    };

    public double Norm() => Math.Sqrt(X * X + Y * Y + Z * Z);

    public double Dot(Vector3d other) => X * other.X + Y * other.Y + Z * other.Z;

    public Vector3d Scale(double factor) => new(X * factor, Y * factor, Z * factor);

    public double[] ToArray() => new[] { X, Y, Z };

    /// <summary>
    /// Accepts any list of exactly three values, so FromArray(v.ToArray()) gives back v; other
    /// lengths throw ArgumentException.
    /// </summary>
    public static Vector3d FromArray(IReadOnlyList<double> values)
    {
        if (values.Count != 3) throw new ArgumentException("A 3D vector must contain exactly three values.", nameof(values));
        return new(values[0], values[1], values[2]);
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vector3d operator *(double factor, Vector3d value) => value.Scale(factor);
}
