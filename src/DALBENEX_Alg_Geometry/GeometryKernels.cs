/*
 * Builds the linear algebra of nodal equilibrium in an edge network. It provides signed
 * edge–vertex incidence split into free and fixed vertex columns, edge vectors, the Jacobian of
 * per-vertex force sums with respect to edge forces (JacF), and the Jacobian with respect to free
 * vertex positions (JacV). Each Jacobian has two overloads: one works from the C/CFixed matrices
 * of BuildIncidence, and one reads a SolverState directly. Rows and columns are stacked by axis,
 * so vertex i on axis a sits at a·n + i. Lengths are clamped to eps before inversion, so a
 * zero-length edge yields a zero unit vector instead of NaN.
 */
using System;
using System.Collections.Generic;
using DALBENEX_Alg_Math;
using VelvoTor;

namespace DALBENEX_Alg_Geometry;

internal static class GeometryKernels
{
    /// <summary>
    /// Vertices with index below freeCount fill C at column vertex and the rest fill CFixed at
    /// column vertex − freeCount, so free vertices must come first in the list. Each edge row gets
    /// −1 at Start and +1 at End. For example, freeCount 2 and edge (1,3) give c[e,1] = −1 and
    /// cf[e,1] = +1.
    /// </summary>
    public static (double[,] C, double[,] CFixed) BuildIncidence(IReadOnlyList<Vector3d> vertices, IReadOnlyList<(int Start, int End)> edges, int freeCount)
    {
        double[,] c = new double[edges.Count, freeCount];
        double[,] cf = new double[edges.Count, vertices.Count - freeCount];
        for (int e = 0; e < edges.Count; e++)
        {
            addVertex(edges[e].Start, -1.0);
            addVertex(edges[e].End, 1.0);

            void addVertex(int vertex, double sign)
            {
                if (vertex < freeCount) c[e, vertex] = sign;
                else cf[e, vertex - freeCount] = sign;
            }
        }

        return (c, cf);
    }

    /// <summary>
    /// Each vector runs from Start to End. Its length is clamped below by eps so callers can divide
    /// by it.
    /// </summary>
    public static (Vector3d[] Vectors, double[] Lengths) EdgeVectorsAndLengths(IReadOnlyList<Vector3d> vertices, IReadOnlyList<(int Start, int End)> edges, double eps = 1e-12)
    {
        Vector3d[] vectors = new Vector3d[edges.Count];
        double[] lengths = new double[edges.Count];
        for (int e = 0; e < edges.Count; e++)
        {
            var edge = edges[e];
            vectors[e] = vertices[edge.End] - vertices[edge.Start];
            lengths[e] = Math.Max(vectors[e].Norm(), eps);
        }

        return (vectors, lengths);
    }

    /// <summary>
    /// Rebuilds each edge vector row by row as C·free + CFixed·fixed, which is End − Start for
    /// incidence from BuildIncidence, and returns 1/max(length, eps). For example, an edge from
    /// (0,0,0) to (3,4,0) gives dx 3, dy 4, length 5 and Inverse 0.2.
    /// </summary>
    public static (double[] Dx, double[] Dy, double[] Dz, double[] Inverse) EdgeComponentVectors(
        double[,] c,
        IReadOnlyList<Vector3d> verticesFree,
        double[,] cf,
        IReadOnlyList<Vector3d> fixedVertices,
        double eps = 1e-12)
    {
        int equilibrium = c.GetLength(0);
        int free = c.GetLength(1);
        int fixedCount = cf.GetLength(1);
        double[] dx = new double[equilibrium];
        double[] dy = new double[equilibrium];
        double[] dz = new double[equilibrium];
        double[] inverse = new double[equilibrium];
        for (int row = 0; row < equilibrium; row++)
        {
            for (int col = 0; col < free; col++)
            {
                double value = c[row, col];
                if (value == 0.0) continue;
                dx[row] += value * verticesFree[col].X;
                dy[row] += value * verticesFree[col].Y;
                dz[row] += value * verticesFree[col].Z;
            }

            for (int col = 0; col < fixedCount; col++)
            {
                double value = cf[row, col];
                if (value == 0.0) continue;
                dx[row] += value * fixedVertices[col].X;
                dy[row] += value * fixedVertices[col].Y;
                dz[row] += value * fixedVertices[col].Z;
            }

            double length = Math.Sqrt(dx[row] * dx[row] + dy[row] * dy[row] + dz[row] * dz[row]);
            inverse[row] = 1.0 / Math.Max(length, eps);
        }

        return (dx, dy, dz, inverse);
    }

    /// <summary>
    /// Rows of c are edges here, so `equilibrium` counts edges and `edges` counts free vertices.
    /// The result is 3·free by edge count, with entry (axis·free + vertex, edge) = c[edge, vertex]
    /// times that edge's unit component, so multiplying by edge forces sums the force vectors at
    /// each free vertex.
    /// </summary>
    public static double[,] JacF(
        double[,] c,
        IReadOnlyList<Vector3d> verticesFree,
        double[,] cf,
        IReadOnlyList<Vector3d> fixedVertices,
        double eps = 1e-12)
    {
        var components = EdgeComponentVectors(c, verticesFree, cf, fixedVertices, eps);
        int equilibrium = c.GetLength(0);
        int edges = c.GetLength(1);
        double[,] result = new double[3 * edges, equilibrium];
        for (int row = 0; row < equilibrium; row++)
        {
            double unitX = components.Dx[row] * components.Inverse[row];
            double unitY = components.Dy[row] * components.Inverse[row];
            double unitZ = components.Dz[row] * components.Inverse[row];
            for (int edge = 0; edge < edges; edge++)
            {
                double value = c[row, edge];
                if (value == 0.0) continue;
                result[edge, row] = value * unitX;
                result[edge + edges, row] = value * unitY;
                result[edge + 2 * edges, row] = value * unitZ;
            }
        }

        return result;
    }

    /// <summary>
    /// For each edge, adds (force/length)·(I − u uᵀ), scaled by c[edge,left]·c[edge,right], into
    /// the 3×3 block of the vertex pair. With ±1 incidence, an edge's own endpoints get + blocks on
    /// the diagonal and − blocks between them, and fixed vertices only shape u.
    /// </summary>
    public static double[,] JacV(
        double[,] c,
        IReadOnlyList<Vector3d> verticesFree,
        IReadOnlyList<double> forces,
        double[,] cf,
        IReadOnlyList<Vector3d> fixedVertices,
        double eps = 1e-12)
    {
        var components = EdgeComponentVectors(c, verticesFree, cf, fixedVertices, eps);
        int equilibrium = c.GetLength(0);
        int free = c.GetLength(1);
        double[,] result = new double[3 * free, 3 * free];
        for (int edge = 0; edge < equilibrium; edge++)
        {
            double inverse = components.Inverse[edge];
            double ux = components.Dx[edge] * inverse;
            double uy = components.Dy[edge] * inverse;
            double uz = components.Dz[edge] * inverse;
            double scaledForce = forces[edge] * inverse;
            double[] u = { ux, uy, uz };
            for (int left = 0; left < free; left++)
            {
                double cLeft = c[edge, left];
                if (cLeft == 0.0) continue;
                for (int right = 0; right < free; right++)
                {
                    double cRight = c[edge, right];
                    if (cRight == 0.0) continue;
                    double outer = cLeft * cRight * scaledForce;
                    for (int axisRow = 0; axisRow < 3; axisRow++)
                    {
                        int row = axisRow * free + left;
                        for (int axisCol = 0; axisCol < 3; axisCol++)
                        {
                            double identity = axisRow == axisCol ? 1.0 : 0.0;
                            // I − u uᵀ removes the part along the edge; for example, u = (1,0,0)
                            // makes the xx entry 0 and leaves outer on yy and zz.
                            result[row, axisCol * free + right] += outer * (identity - u[axisRow] * u[axisCol]);
                        }
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Sums edge forces into per-vertex vectors through JacF(state) and subtracts the axis-stacked
    /// loads. The result has length 3·EquilibriumCount and is zero where forces balance loads.
    /// </summary>
    public static double[] Residual(SolverState state)
    {
        double[,] jacF = JacF(state);
        double[] xyz = DenseLinearAlgebra.Multiply(jacF, state.Forces);
        return ArrayMath.Subtract(xyz, ArrayMath.StackXyz(state.Loads));
    }

    /// <summary>
    /// Only endpoints with index below EquilibriumCount get rows; others contribute nothing.
    /// Columns follow edge order to match state.Forces.
    /// </summary>
    public static double[,] JacF(SolverState state)
    {
        double[,] result = new double[3 * state.EquilibriumCount, state.Edges.Length];
        var edgeVectors = EdgeVectorsAndLengths(state.Vertices, state.Edges);
        for (int edge = 0; edge < state.Edges.Length; edge++)
        {
            double inverse = 1.0 / edgeVectors.Lengths[edge];
            var unit = edgeVectors.Vectors[edge].Scale(inverse);
            addVertex(state.Edges[edge].Start, -1.0);
            addVertex(state.Edges[edge].End, 1.0);

            void addVertex(int vertex, double sign)
            {
                if (vertex >= state.EquilibriumCount) return;
                result[vertex, edge] = sign * unit.X;
                result[state.EquilibriumCount + vertex, edge] = sign * unit.Y;
                result[2 * state.EquilibriumCount + vertex, edge] = sign * unit.Z;
            }
        }

        return result;
    }

    /// <summary>
    /// Rectangular counterpart of the matrix JacV. Rows cover vertices below EquilibriumCount and
    /// columns cover vertices below FreeCount, and each edge touches only its two endpoints instead
    /// of scanning a dense C.
    /// </summary>
    public static double[,] JacV(SolverState state)
    {
        double[,] result = new double[3 * state.EquilibriumCount, 3 * state.FreeCount];
        var edgeVectors = EdgeVectorsAndLengths(state.Vertices, state.Edges);
        for (int edge = 0; edge < state.Edges.Length; edge++)
        {
            double inverse = 1.0 / edgeVectors.Lengths[edge];
            Vector3d unit = edgeVectors.Vectors[edge].Scale(inverse);
            int[] vertices = { state.Edges[edge].Start, state.Edges[edge].End };
            double[] signs = { -1.0, 1.0 };
            for (int left = 0; left < 2; left++)
            {
                int row = vertices[left];
                if (row >= state.EquilibriumCount) continue;
                for (int right = 0; right < 2; right++)
                {
                    int col = vertices[right];
                    if (col >= state.FreeCount) continue;
                    // The sign product is +1 for the same endpoint and −1 across the edge; for
                    // example, force 10 and length 2 give ±5·(I − u uᵀ).
                    double outer = signs[left] * signs[right] * state.Forces[edge] * inverse;
                    for (int axisRow = 0; axisRow < 3; axisRow++)
                        for (int axisCol = 0; axisCol < 3; axisCol++)
                            result[axisRow * state.EquilibriumCount + row, axisCol * state.FreeCount + col] +=
                                outer * ((axisRow == axisCol ? 1.0 : 0.0) - unit[axisRow] * unit[axisCol]);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Collapses the residual to one scalar through DenseLinearAlgebra.Norm, rebuilding JacF and
    /// the edge vectors on every call.
    /// </summary>
    public static double ResidualNorm(SolverState state)
    {
        double[] residual = Residual(state);
        return DenseLinearAlgebra.Norm(residual);
    }

    /// <summary>
    /// Forms Cᵀ·diag(weights)·C as a cols-by-cols matrix, skipping zero weights and entries. For
    /// example, row c = [−1, 1] with weight 2 gives [[2, −2], [−2, 2]]. weights needs an entry for
    /// every row of c.
    /// </summary>
    public static double[,] AxisMatrix(double[,] c, IReadOnlyList<double> weights)
    {
        int rows = c.GetLength(0);
        int cols = c.GetLength(1);
        double[,] result = new double[cols, cols];
        for (int row = 0; row < rows; row++)
        {
            double weight = weights[row];
            if (weight == 0.0) continue;
            for (int left = 0; left < cols; left++)
            {
                double cLeft = c[row, left];
                if (cLeft == 0.0) continue;

                for (int right = 0; right < cols; right++)
                {
                    double cRight = c[row, right];
                    if (cRight != 0.0) result[left, right] += cLeft * weight * cRight;
                }
            }
        }

        return result;
    }
}
