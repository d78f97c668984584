/*
 * Shared helpers that turn frame geometry into residuals and derivative rows for design
 * constraints. Coordinate derivatives use an axis-major layout: column axis·FreeVertexCount +
 * vertex holds one free vertex's coordinate on that axis, and vertices at or above FreeVertexCount
 * get no columns. Reaction derivatives use one column per entry of context.Forces instead, matched
 * to context.Edges by index.
 */
using System;
using System.Collections.Generic;
using DALBENEX_Alg_Geometry;

namespace NorraVan;

internal static class DesignTermMath
{
    /// <summary>
    /// Both bounds are zero-filled arrays of matching length, so each value is held at exactly
    /// zero.
    /// </summary>
    public static DesignConstraintLinearization Equality(double[] values, double[,] jacobian)
        => new(values, jacobian, new double[values.Length], new double[values.Length]);

    /// <summary>
    /// Lengths are clamped to at least 1e-12, so a collapsed edge yields 1e-12 instead of zero and
    /// never throws.
    /// </summary>
    public static double[] EdgeLengths(DesignEvaluationContext context)
    {
        var lengths = new double[context.Edges.Count];
        for (int edge = 0; edge < lengths.Length; edge++)
        {
            var (start, end) = context.Edges[edge];
            lengths[edge] = Math.Max((context.Vertices[end] - context.Vertices[start]).Norm(), 1.0e-12);
        }
        return lengths;
    }

    /// <summary>
    /// Adds scale times the length derivative: +scale·unit on the end vertex and −scale·unit on the
    /// start, with unit pointing from start to end. A collapsed edge throws through Unit. For a
    /// free edge (0,0,0)→(3,4,0) and scale 2, the end gains (1.2, 1.6, 0).
    /// </summary>
    public static void AddEdgeLengthGradient(double[] gradient, DesignEvaluationContext context, int edgeIndex, double scale)
    {
        (int start, int end) = context.Edges[edgeIndex];
        Vector3d unit = Unit(context.Vertices[end] - context.Vertices[start], "Edge direction");
        AddVertex(start, -scale);
        AddVertex(end, +scale);

        void AddVertex(int vertex, double factor)
        {
            if (vertex >= context.FreeVertexCount)
                return;
            for (int axis = 0; axis < 3; axis++)
                gradient[axis * context.FreeVertexCount + vertex] += factor * unit[axis];
        }
    }

    /// <summary>
    /// Builds one row per direction, with its components in the vertex's three columns; vertex must
    /// be below FreeVertexCount to land in its own slots.
    /// </summary>
    public static double[,] VertexRows(DesignEvaluationContext context, int vertex, params IReadOnlyList<Vector3d> directions)
    {
        var jacobian = new double[directions.Count, 3 * context.FreeVertexCount];
        for (int row = 0; row < directions.Count; row++)
            for (int axis = 0; axis < 3; axis++)
                jacobian[row, axis * context.FreeVertexCount + vertex] = directions[row][axis];
        return jacobian;
    }

    /// <summary>
    /// Accumulates the derivative of direction·(end − start) into an existing row: −direction on
    /// the start's columns and +direction on the end's, with fixed vertices skipped.
    /// </summary>
    public static void AddEdgeVectorRow(double[,] jacobian, int row, DesignEvaluationContext context, (int Start, int End) edge, Vector3d direction)
    {
        void AddVertex(int vertex, double sign)
        {
            if (vertex >= context.FreeVertexCount)
                return;
            for (int axis = 0; axis < 3; axis++)
                jacobian[row, axis * context.FreeVertexCount + vertex] += sign * direction[axis];
        }

        AddVertex(edge.Start, -1.0);
        AddVertex(edge.End, +1.0);
    }

    public static Vector3d Unit(Vector3d vector, string name)
    {
        double norm = vector.Norm();
        if (!double.IsFinite(norm) || norm <= 1.0e-12)
            throw new ArgumentException(name + " must be finite and non-zero.");
        return vector.Scale(1.0 / norm);
    }

    /// <summary>
    /// Returns two orthonormal vectors perpendicular to direction. The helper axis is X unless |x|
    /// ≥ 0.9, in which case Y is used so the cross product stays far from zero. For (1,0,0) this
    /// gives first (0,0,1) and second (0,−1,0).
    /// </summary>
    public static (Vector3d First, Vector3d Second) NormalBasis(Vector3d direction)
    {
        Vector3d unit = Unit(direction, "Direction");
        Vector3d reference = Math.Abs(unit.X) < 0.9
            ? new Vector3d(1.0, 0.0, 0.0)
            : new Vector3d(0.0, 1.0, 0.0);
        Vector3d first = Unit(Cross(unit, reference), "Direction normal");
        return (first, Cross(unit, first));
    }

    /// <summary>
    /// The normal is the eigenvector of the smallest eigenvalue of the scatter matrix about
    /// centroid, found by Jacobi rotations.
    /// </summary>
    public static Vector3d BestFitPlaneNormal(IEnumerable<Vector3d> points, Vector3d centroid)
    {
        var covariance = new double[3, 3];
        foreach (Vector3d point in points)
        {
            Vector3d offset = point - centroid;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    covariance[i, j] += offset[i] * offset[j];
        }

        var basis = new double[3, 3];
        for (int axis = 0; axis < 3; axis++) basis[axis, axis] = 1.0;
        // Each pass zeroes the largest off-diagonal entry with one rotation. It runs for at most
        // 16 passes, or until all off-diagonal entries are below 1e-14. The columns of basis track
        // the eigenvectors.
        for (int sweep = 0; sweep < 16; sweep++)
        {
            var (p, q) = LargestOffDiagonal(covariance);
            if (Math.Abs(covariance[p, q]) < 1.0e-14)
                break;
            double theta = 0.5 * Math.Atan2(2.0 * covariance[p, q], covariance[q, q] - covariance[p, p]);
            double cosine = Math.Cos(theta);
            double sine = Math.Sin(theta);
            RotateSymmetric(covariance, p, q, cosine, sine);
            RotateColumns(basis, p, q, cosine, sine);
        }

        // With no points the matrix stays zero, the loop exits at once and the result is (1,0,0).
        int minimum = 0;
        for (int axis = 1; axis < 3; axis++)
            if (covariance[axis, axis] < covariance[minimum, minimum]) minimum = axis;
        return Unit(new Vector3d(basis[0, minimum], basis[1, minimum], basis[2, minimum]), "Best-fit plane normal");
    }

    /// <summary>
    /// The reaction is the negated load plus each touching edge's force along its start-to-end
    /// direction, signed −1 where the edge starts at the vertex and +1 where it ends there. The
    /// reaction is linear in the forces, so each edge's Jacobian column is that signed direction.
    /// </summary>
    public static (Vector3d Value, double[,] Jacobian) Reaction(DesignEvaluationContext context, int vertex)
    {
        Vector3d reaction = context.FullLoads[vertex].Scale(-1.0);
        var jacobian = new double[3, context.Forces.Count];
        for (int edge = 0; edge < context.Edges.Count; edge++)
        {
            (int start, int end) = context.Edges[edge];
            double sign = start == vertex ? -1.0 : end == vertex ? 1.0 : 0.0;
            if (sign == 0.0)
                continue;
            Vector3d direction = Unit(context.Vertices[end] - context.Vertices[start], "Edge direction");
            reaction += direction.Scale(sign * context.Forces[edge]);
            for (int axis = 0; axis < 3; axis++)
                jacobian[axis, edge] = sign * direction[axis];
        }
        return (reaction, jacobian);
    }

    private static Vector3d Cross(Vector3d left, Vector3d right)
        => new(
            left.Y * right.Z - left.Z * right.Y,
            left.Z * right.X - left.X * right.Z,
            left.X * right.Y - left.Y * right.X);

    private static (int Row, int Column) LargestOffDiagonal(double[,] matrix)
    {
        int row = 0, column = 1;
        if (Math.Abs(matrix[0, 2]) > Math.Abs(matrix[row, column])) { row = 0; column = 2; }
        if (Math.Abs(matrix[1, 2]) > Math.Abs(matrix[row, column])) { row = 1; column = 2; }
        return (row, column);
    }

    /// <summary>
    /// Applies a two-sided rotation to a symmetric 3×3 matrix: it writes new (p,p) and (q,q)
    /// entries, forces (p,q) to zero and updates the one other index symmetrically.
    /// </summary>
    private static void RotateSymmetric(double[,] matrix, int p, int q, double cosine, double sine)
    {
        double app = matrix[p, p], aqq = matrix[q, q], apq = matrix[p, q];
        matrix[p, p] = cosine * cosine * app - 2.0 * sine * cosine * apq + sine * sine * aqq;
        matrix[q, q] = sine * sine * app + 2.0 * sine * cosine * apq + cosine * cosine * aqq;
        matrix[p, q] = matrix[q, p] = 0.0;
        for (int index = 0; index < 3; index++)
        {
            if (index == p || index == q) continue;
            double aip = matrix[index, p], aiq = matrix[index, q];
            matrix[p, index] = matrix[index, p] = cosine * aip - sine * aiq;
            matrix[q, index] = matrix[index, q] = sine * aip + cosine * aiq;
        }
    }

    private static void RotateColumns(double[,] matrix, int p, int q, double cosine, double sine)
    {
        for (int row = 0; row < 3; row++)
        {
            double vp = matrix[row, p], vq = matrix[row, q];
            matrix[row, p] = cosine * vp - sine * vq;
            matrix[row, q] = sine * vp + cosine * vq;
        }
    }
}
