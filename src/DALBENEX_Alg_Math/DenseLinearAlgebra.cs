/*
 * Solves dense linear systems with EigenCore matrix types. When any library call throws, it falls
 * back to managed Gaussian elimination with partial pivoting or to regularized normal equations.
 * Solve tries the library solver, then the managed square solve, then least squares. LeastSquares
 * goes from the library SVD to managed normal equations. SolveEqualityKkt builds a bordered system
 * from a stiffness matrix and equality rows and passes it through Solve. The product, norm and
 * diagonal helpers on plain arrays are shared by these paths.
 */
using EigenCore.Core.Dense;
using EigenCore.Core.Dense.LinearAlgebra;

namespace DALBENEX_Alg_Math;

internal static class DenseLinearAlgebra
{
    public static double[] Solve(double[,] matrix, double[] rhs)
    {
        // The catch takes any exception, including one from matrix conversion, and reruns the
        // solve on the managed path.
        try
        {
            var eigenMatrix = ToMatrix(matrix);
            var eigenRhs = new VectorXD(rhs);
            VectorXD solution = eigenMatrix.Solve(eigenRhs, DenseSolverType.Auto);
            // The result has rhs.Length entries, one per row. This suits the square systems Solve
            // expects.
            return FromVector(solution, rhs.Length);
        }
        catch
        {
            return ManagedSolveOrLeastSquares(matrix, rhs);
        }
    }

    public static double[] LeastSquares(double[,] matrix, double[] rhs)
    {
        try
        {
            var eigenMatrix = ToMatrix(matrix);
            var eigenRhs = new VectorXD(rhs);
            VectorXD solution = eigenMatrix.LeastSquaresSVD(eigenRhs, SVDType.Auto);
            // The result length is the column count, which is the number of unknowns.
            return FromVector(solution, matrix.GetLength(1));
        }
        catch
        {
            return ManagedLeastSquares(matrix, rhs);
        }
    }

    /// <summary>
    /// Builds [[K, Aᵀ], [A, 0]] and returns only the first size entries, so the multipliers are
    /// discarded. The clone leaves the caller's matrix unchanged.
    /// </summary>
    public static double[] SolveEqualityKkt(double[,] matrix, double[] rhs, double[,]? aEq, double[]? bEq, double gamma = 0.0)
    {
        int size = matrix.GetLength(0);
        var stiffness = (double[,])matrix.Clone();
        if (gamma > 0.0)
            AddDiagonalInPlace(stiffness, gamma * Math.Max(1.0e-12, MedianAbsDiagonal(stiffness)));

        int rows = aEq?.GetLength(0) ?? 0;
        // With aEq null or having no rows, the shifted matrix is solved directly.
        if (rows == 0)
            return Solve(stiffness, rhs);

        // The lower-right constraint block stays zero from array initialization.
        var kkt = new double[size + rows, size + rows];
        for (int row = 0; row < size; row++)
            for (int column = 0; column < size; column++)
                kkt[row, column] = stiffness[row, column];

        for (int eqIndex = 0; eqIndex < rows; eqIndex++)
        {
            for (int column = 0; column < size; column++)
            {
                double value = aEq![eqIndex, column];
                kkt[size + eqIndex, column] = value;
                kkt[column, size + eqIndex] = value;
            }
        }

        var kktRhs = new double[size + rows];
        // Exactly size entries of rhs are copied. If bEq is null, the constraint right-hand sides
        // stay zero.
        Array.Copy(rhs, kktRhs, size);
        if (bEq is not null)
            Array.Copy(bEq, 0, kktRhs, size, rows);

        double[] combined = Solve(kkt, kktRhs);
        var x = new double[size];
        Array.Copy(combined, x, size);
        return x;
    }

    public static double[] Multiply(double[,] matrix, double[] vector)
    {
        int rows = matrix.GetLength(0);
        int columns = matrix.GetLength(1);
        if (columns != vector.Length)
            throw new ArgumentException("Matrix/vector dimensions do not match.");

        var result = new double[rows];
        for (int row = 0; row < rows; row++)
        {
            double value = 0.0;
            for (int column = 0; column < columns; column++)
                value += matrix[row, column] * vector[column];
            result[row] = value;
        }

        return result;
    }

    /// <summary>
    /// Computes Aᵀv by adding each row scaled by its vector entry, so no transposed copy is built.
    /// </summary>
    public static double[] MultiplyTransposeVector(double[,] matrix, double[] vector)
    {
        int rows = matrix.GetLength(0);
        int columns = matrix.GetLength(1);
        if (rows != vector.Length)
            throw new ArgumentException("Matrix/vector dimensions do not match.");

        var result = new double[columns];
        for (int row = 0; row < rows; row++)
        {
            double value = vector[row];
            for (int column = 0; column < columns; column++)
                result[column] += matrix[row, column] * value;
        }

        return result;
    }

    /// <summary>
    /// Computes leftᵀ·right as a columns × rightColumns matrix. ManagedLeastSquares uses it to form
    /// AᵀA. Zero entries of left are skipped, which saves work on sparse rows.
    /// </summary>
    public static double[,] MultiplyTranspose(double[,] left, double[,] right)
    {
        int rows = left.GetLength(0);
        int columns = left.GetLength(1);
        if (rows != right.GetLength(0))
            throw new ArgumentException("Matrix dimensions do not match.");

        int rightColumns = right.GetLength(1);
        var result = new double[columns, rightColumns];
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                double value = left[row, column];
                if (value == 0.0)
                    continue;

                for (int rightColumn = 0; rightColumn < rightColumns; rightColumn++)
                    result[column, rightColumn] += value * right[row, rightColumn];
            }
        }

        return result;
    }

    /// <summary>
    /// Uses only the leading square diagonal. Example: a diagonal of 3, -1, 4, 1 sorts to 1, 1, 3,
    /// 4, and the even-count median is 0.5 * (1 + 3) = 2. An empty matrix gives 0.
    /// </summary>
    public static double MedianAbsDiagonal(double[,] matrix)
    {
        int size = Math.Min(matrix.GetLength(0), matrix.GetLength(1));
        if (size == 0)
            return 0.0;

        var values = new double[size];
        for (int index = 0; index < size; index++)
            values[index] = Math.Abs(matrix[index, index]);

        Array.Sort(values);
        return size % 2 == 1 ? values[size / 2] : 0.5 * (values[(size / 2) - 1] + values[size / 2]);
    }

    /// <summary>
    /// Mutates the caller's array. For rectangular input only the leading square diagonal is
    /// shifted.
    /// </summary>
    public static void AddDiagonalInPlace(double[,] matrix, double value)
    {
        int size = Math.Min(matrix.GetLength(0), matrix.GetLength(1));
        for (int index = 0; index < size; index++)
            matrix[index, index] += value;
    }

    public static double Norm(double[] vector)
    {
        double sum = 0.0;
        foreach (double value in vector)
            sum += value * value;

        return Math.Sqrt(sum);
    }

    public static double InfinityNorm(double[] vector)
    {
        double result = 0.0;
        foreach (double value in vector)
            result = Math.Max(result, Math.Abs(value));
        return result;
    }

    private static MatrixXD ToMatrix(double[,] matrix) => new(matrix);

    /// <summary>
    /// A square matrix tries elimination first, and a singular pivot sends it to least squares. A
    /// non-square matrix goes straight to least squares.
    /// </summary>
    private static double[] ManagedSolveOrLeastSquares(double[,] matrix, double[] rhs)
    {
        if (matrix.GetLength(0) == matrix.GetLength(1))
        {
            try
            {
                return ManagedSolveSquare(matrix, rhs);
            }
            catch
            {
                // Fall through to least squares with regularization.
            }
        }

        return ManagedLeastSquares(matrix, rhs);
    }

    /// <summary>
    /// Solves the normal equations AᵀA x = Aᵀb with a diagonal shift of 1e-10 · max(1, median
    /// |diag|), so that rank-deficient AᵀA can still be factored. If elimination still throws here,
    /// the exception propagates to the caller.
    /// </summary>
    private static double[] ManagedLeastSquares(double[,] matrix, double[] rhs)
    {
        double[,] normal = MultiplyTranspose(matrix, matrix);
        double[] projected = MultiplyTransposeVector(matrix, rhs);
        AddDiagonalInPlace(normal, 1.0e-10 * Math.Max(1.0, MedianAbsDiagonal(normal)));
        return ManagedSolveSquare(normal, projected);
    }

    /// <summary>
    /// Works on copies. It does forward elimination with partial pivoting, then back substitution.
    /// </summary>
    private static double[] ManagedSolveSquare(double[,] matrix, double[] rhs)
    {
        int size = matrix.GetLength(0);
        if (size != matrix.GetLength(1) || rhs.Length != size)
            throw new ArgumentException("ManagedSolveSquare requires a square matrix and matching RHS.");

        var a = (double[,])matrix.Clone();
        var b = (double[])rhs.Clone();

        for (int pivotIndex = 0; pivotIndex < size; pivotIndex++)
        {
            // Chooses the row at or below the diagonal with the largest magnitude in this column,
            // which limits growth of rounding error.
            int swapRow = pivotIndex;
            double pivotValue = Math.Abs(a[pivotIndex, pivotIndex]);
            for (int row = pivotIndex + 1; row < size; row++)
            {
                double candidate = Math.Abs(a[row, pivotIndex]);
                if (candidate > pivotValue)
                {
                    swapRow = row;
                    pivotValue = candidate;
                }
            }

            // A near-zero pivot means the matrix is singular; the caller then falls back to least
            // squares.
            if (pivotValue < 1.0e-14)
                throw new InvalidOperationException("Matrix is singular.");

            // Only columns from pivotIndex onward are swapped, because earlier columns in both
            // rows are already zero.
            if (swapRow != pivotIndex)
            {
                for (int column = pivotIndex; column < size; column++)
                {
                    (a[pivotIndex, column], a[swapRow, column]) = (a[swapRow, column], a[pivotIndex, column]);
                }
                (b[pivotIndex], b[swapRow]) = (b[swapRow], b[pivotIndex]);
            }

            for (int row = pivotIndex + 1; row < size; row++)
            {
                double factor = a[row, pivotIndex] / a[pivotIndex, pivotIndex];
                if (factor == 0.0)
                    continue;

                // The eliminated entry is set to exactly zero instead of being computed. Later
                // steps never read it.
                a[row, pivotIndex] = 0.0;
                for (int column = pivotIndex + 1; column < size; column++)
                    a[row, column] -= factor * a[pivotIndex, column];

                b[row] -= factor * b[pivotIndex];
            }
        }

        var x = new double[size];
        // Example: for the upper matrix [[2, 1], [0, 4]] with b = [5, 8], x1 = 8 / 4 = 2, then x0
        // = (5 − 1·2) / 2 = 1.5.
        for (int row = size - 1; row >= 0; row--)
        {
            double value = b[row];
            for (int column = row + 1; column < size; column++)
                value -= a[row, column] * x[column];
            x[row] = value / a[row, row];
        }

        return x;
    }

    /// <summary>
    /// Reads exactly expectedLength entries through Get. Any further entries in the vector are
    /// ignored.
    /// </summary>
    private static double[] FromVector(VectorXD vector, int expectedLength)
    {
        var result = new double[expectedLength];
        for (int index = 0; index < result.Length; index++)
            result[index] = vector.Get(index);
        return result;
    }
}
