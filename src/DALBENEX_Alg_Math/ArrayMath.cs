/*
 * Converts 3D vector lists to and from flat double arrays in a blocked layout (all X values, then
 * all Y, then all Z), and provides element-wise arithmetic on such arrays. PackFreeVertices and
 * UnpackFreeVertices are inverses over the first freeCount vertices.
 */
using DALBENEX_Alg_Geometry;

namespace DALBENEX_Alg_Math;

internal static class ArrayMath
{
    /// <summary>
    /// For two vectors a and b the result is [a.X, b.X, a.Y, b.Y, a.Z, b.Z]. The offsets count and
    /// 2 * count start the Y and Z blocks.
    /// </summary>
    public static double[] StackXyz(IReadOnlyList<Vector3d> vectors)
    {
        int count = vectors.Count;
        double[] values = new double[3 * count];
        for (int index = 0; index < count; index++)
        {
            values[index] = vectors[index].X;
            values[index + count] = vectors[index].Y;
            values[index + (2 * count)] = vectors[index].Z;
        }

        return values;
    }

    /// <summary>
    /// Only the first freeCount vertices are packed, so the list must hold at least that many. It
    /// uses the same layout as StackXyz, so with freeCount equal to the list count the two results
    /// match.
    /// </summary>
    public static double[] PackFreeVertices(IReadOnlyList<Vector3d> vertices, int freeCount)
    {
        var values = new double[3 * freeCount];
        for (int index = 0; index < freeCount; index++)
        {
            values[index] = vertices[index].X;
            values[index + freeCount] = vertices[index].Y;
            values[index + (2 * freeCount)] = vertices[index].Z;
        }

        return values;
    }

    public static Vector3d[] UnpackFreeVertices(IReadOnlyList<double> packed, int freeCount)
    {
        // This length check means, for example, that freeCount 2 accepts exactly 6 values. Without
        // it, the blocks would be misaligned.
        if (packed.Count != 3 * freeCount)
            throw new ArgumentException("Packed vector length must be 3 * freeCount.", nameof(packed));

        var vertices = new Vector3d[freeCount];
        for (int index = 0; index < freeCount; index++)
            vertices[index] = new Vector3d(packed[index], packed[index + freeCount], packed[index + (2 * freeCount)]);

        return vertices;
    }

    /// <summary>
    /// Add and Subtract size the result from left. Right must be at least as long, and any extra
    /// entries in right are ignored.
    /// </summary>
    public static double[] Add(double[] left, double[] right)
    {
        var result = new double[left.Length];
        for (int index = 0; index < result.Length; index++)
            result[index] = left[index] + right[index];

        return result;
    }

    public static double[] Subtract(double[] left, double[] right)
    {
        var result = new double[left.Length];
        for (int index = 0; index < result.Length; index++)
            result[index] = left[index] - right[index];

        return result;
    }

    public static double[] Scale(double[] values, double factor)
    {
        var result = new double[values.Length];
        for (int index = 0; index < values.Length; index++)
            result[index] = values[index] * factor;

        return result;
    }

    public static double[] Negate(double[] values) => Scale(values, -1.0);

    /// <summary>
    /// The loop runs over left.Length, so right must be at least that long.
    /// </summary>
    public static double Dot(double[] left, double[] right)
    {
        double value = 0.0;
        for (int index = 0; index < left.Length; index++)
            value += left[index] * right[index];

        return value;
    }

    public static Vector3d[] Scale(Vector3d[] values, double factor)
    {
        var result = new Vector3d[values.Length];
        for (int index = 0; index < values.Length; index++)
            result[index] = values[index].Scale(factor);

        return result;
    }
}
