/*
 * Solves dense linear systems. It tries the EigenCore dense solver first and, if that path throws
 * for any reason, falls back to managed code. The fallback uses Gaussian elimination with partial
 * pivoting for square matrices. For non-square matrices, or when elimination hits a near-zero
 * pivot, it uses a regularized normal-equations least-squares solve. The managed steps work on
 * copies or newly built arrays; only AddDiagonal changes the array passed to it.
 */
namespace ADNewtonR.LinearAlgebra;

using System;

internal static class DenseLinearSolver
{
    public static double[] Solve(double[,] matrix, double[] rhs)
    {
        // The bare catch turns any failure on the EigenCore path, whether building the matrix or
        // solving, into the managed fallback, so the caller sees an exception only if the fallback
        // throws.
        try
        {
            var eigenMatrix = ToMatrix(matrix);
            var solution = eigenMatrix.Solve(
                new EigenCore.Core.Dense.VectorXD(rhs),
                default(EigenCore.Core.Dense.LinearAlgebra.DenseSolverType));
            // The solution is read back with one entry per matrix column, the length of x in A·x =
            // b.
            return FromVector(solution, matrix.GetLength(1));
        }
        catch
        {
            return ManagedSolveOrLeastSquares(matrix, rhs);
        }
    }

    /// <summary>
    /// Adds value to each diagonal entry in place. Non-square input throws, and a zero value
    /// returns before touching the array.
    /// </summary>
    public static void AddDiagonal(double[,] matrix, double value)
    {
        int n = matrix.GetLength(0);
        int m = matrix.GetLength(1);
        if (n != m)
            throw new ArgumentException("Matrix must be square.");
        if (value == 0.0)
            return;
        for (int i = 0; i < n; i++)
            matrix[i, i] += value;
    }

    public static double L2Norm(double[] vector)
    {
        double sum = 0.0;
        foreach (double value in vector)
            sum += value * value;
        return Math.Sqrt(sum);
    }

    /// <summary>
    /// Median of the absolute diagonal entries. Example: diagonal [-3, 1, 2, 5] sorts to [1, 2, 3,
    /// 5], giving 0.5·(2 + 3) = 2.5. An empty matrix gives 0.
    /// </summary>
    private static double MedianAbsDiagonal(double[,] matrix)
    {
        int n = Math.Min(matrix.GetLength(0), matrix.GetLength(1));
        if (n == 0)
            return 0.0;
        double[] values = new double[n];
        for (int i = 0; i < n; i++)
            values[i] = Math.Abs(matrix[i, i]);
        Array.Sort(values);
        return n % 2 == 1 ? values[n / 2] : 0.5 * (values[n / 2 - 1] + values[n / 2]);
    }

    private static EigenCore.Core.Dense.MatrixXD ToMatrix(double[,] matrix)
    {
        return new EigenCore.Core.Dense.MatrixXD(matrix);
    }

    private static double[] ManagedSolveOrLeastSquares(double[,] matrix, double[] rhs)
    {
        // Square systems get exact elimination first. If that throws, from a pivot below 1e-14 or
        // a right-hand side of the wrong length, the same system goes to least squares instead.
        if (matrix.GetLength(0) == matrix.GetLength(1))
        {
            try
            {
                return ManagedSolveSquare(matrix, rhs);
            }
            catch
            {
                return ManagedLeastSquares(matrix, rhs);
            }
        }

        return ManagedLeastSquares(matrix, rhs);
    }

    private static double[] ManagedLeastSquares(double[,] matrix, double[] rhs)
    {
        var normal = MultiplyTranspose(matrix, matrix);
        var normalRhs = MultiplyTransposeVector(matrix, rhs);
        // Solves AᵀA·x = Aᵀb. The shift 1e-10·max(1, median |diag|) keeps the normal matrix from
        // being exactly singular and scales with its entries: a median of 4e6 adds 4e-4, and a
        // median of 0.5 adds 1e-10.
        AddDiagonal(normal, 1e-10 * Math.Max(1.0, MedianAbsDiagonal(normal)));
        return ManagedSolveSquare(normal, normalRhs);
    }

    private static double[] ManagedSolveSquare(double[,] matrix, double[] rhs)
    {
        int n = matrix.GetLength(0);
        if (n != matrix.GetLength(1) || rhs.Length != n)
            throw new ArgumentException("ManagedSolveSquare requires a square matrix and matching RHS.");

        // Elimination overwrites both the matrix and the right-hand side, so it works on clones.
        double[,] a = (double[,])matrix.Clone();
        double[] b = (double[])rhs.Clone();

        for (int k = 0; k < n; k++)
        {
            // Partial pivoting: the row at or below k with the largest magnitude in column k
            // becomes the pivot, which limits the growth of rounding error.
            int pivot = k;
            double pivotAbs = Math.Abs(a[k, k]);
            for (int i = k + 1; i < n; i++)
            {
                double abs = Math.Abs(a[i, k]);
                if (abs > pivotAbs)
                {
                    pivot = i;
                    pivotAbs = abs;
                }
            }

            if (pivotAbs < 1e-14)
                throw new InvalidOperationException("Matrix is singular.");

            if (pivot != k)
            {
                // Entries left of column k are already zero in both rows, so the swap starts at
                // column k.
                for (int j = k; j < n; j++)
                    (a[k, j], a[pivot, j]) = (a[pivot, j], a[k, j]);
                (b[k], b[pivot]) = (b[pivot], b[k]);
            }

            for (int i = k + 1; i < n; i++)
            {
                double factor = a[i, k] / a[k, k];
                if (factor == 0.0)
                    continue;

                // Stored as exact zero rather than computed, so the matrix below the diagonal
                // holds exact zeros.
                a[i, k] = 0.0;
                for (int j = k + 1; j < n; j++)
                    a[i, j] -= factor * a[k, j];
                b[i] -= factor * b[k];
            }
        }

        double[] x = new double[n];
        // Back substitution on the upper-triangular result, from the last row upward, using the x
        // values already solved for later columns.
        for (int i = n - 1; i >= 0; i--)
        {
            double sum = b[i];
            for (int j = i + 1; j < n; j++)
                sum -= a[i, j] * x[j];
            x[i] = sum / a[i, i];
        }

        return x;
    }

    /// <summary>
    /// Computes leftᵀ·right without forming the transpose. Row k of both matrices adds left[k,
    /// i]·right[k, j] to result[i, j], and zero entries of left are skipped. An m×n left and an m×p
    /// right give an n×p result.
    /// </summary>
    private static double[,] MultiplyTranspose(double[,] left, double[,] right)
    {
        int m = left.GetLength(0);
        int n = left.GetLength(1);
        if (m != right.GetLength(0))
            throw new ArgumentException("Matrix dimensions do not match.");
        int p = right.GetLength(1);
        var result = new double[n, p];
        for (int k = 0; k < m; k++)
        {
            for (int i = 0; i < n; i++)
            {
                double value = left[k, i];
                if (value == 0.0)
                    continue;
                for (int j = 0; j < p; j++)
                    result[i, j] += value * right[k, j];
            }
        }

        return result;
    }

    /// <summary>
    /// Computes matrixᵀ·vector by adding each row of the matrix, scaled by its vector entry, into
    /// the result.
    /// </summary>
    private static double[] MultiplyTransposeVector(double[,] matrix, double[] vector)
    {
        int m = matrix.GetLength(0);
        int n = matrix.GetLength(1);
        if (m != vector.Length)
            throw new ArgumentException("Matrix/vector dimensions do not match.");

        var result = new double[n];
        for (int i = 0; i < m; i++)
        {
            double value = vector[i];
            for (int j = 0; j < n; j++)
                result[j] += matrix[i, j] * value;
        }

        return result;
    }

    private static double[] FromVector(EigenCore.Core.Dense.VectorXD vector, int expectedLength)
    {
        var values = new double[expectedLength];
        for (int i = 0; i < values.Length; i++)
            values[i] = vector.Get(i);
        return values;
    }
}
