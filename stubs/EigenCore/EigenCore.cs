// Small working replacement for EigenCore (a .NET wrapper over the Eigen C++ library): only the
// dense and sparse members FormAndForce calls, with the numerical work done by MathNet.Numerics.
using System.Collections.Generic;
using System.Linq;
using EigenCore.Core.Dense.LinearAlgebra;
using EigenCore.Core.Sparse;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace EigenCore.Core.Dense.LinearAlgebra
{
    public enum DenseSolverType { Auto }

    public enum SVDType { Auto }
}

namespace EigenCore.Core.Dense
{
    public sealed class VectorXD
    {
        internal readonly Vector<double> Values;

        public VectorXD(double[] values) : this(DenseVector.OfArray((double[])values.Clone())) { }
        internal VectorXD(Vector<double> values) { Values = values; }

        public int Length => Values.Count;
        public double Get(int index) => Values[index];
        public IEnumerable<double> GetValues() => Values.ToArray();
        public static VectorXD Zeros(int length) => new(new DenseVector(length));
        public VectorXD Add(VectorXD other) => new(Values + other.Values);
        public VectorXD Minus(VectorXD other) => new(Values - other.Values);
        public SparseVectorD ToSparse() => new(SparseVector.OfVector(Values));
    }

    public sealed class MatrixXD
    {
        internal readonly Matrix<double> Values;

        public MatrixXD(double[,] values) : this(DenseMatrix.OfArray(values)) { }
        public MatrixXD(double[][] rows) : this(DenseMatrix.OfRowArrays(rows)) { }
        internal MatrixXD(Matrix<double> values) { Values = values; }

        public static MatrixXD Diag(double[] diagonal) => new(DenseMatrix.OfDiagonalArray(diagonal));
        public MatrixXD Inverse() => new(Checked(Values.Inverse()));
        public SparseMatrixD ToSparse() => new(SparseMatrix.OfMatrix(Values));

        /// <summary>LU for a square matrix, QR otherwise; a singular system throws.</summary>
        public VectorXD Solve(VectorXD rhs, DenseSolverType type) =>
            new(Checked(Values.RowCount == Values.ColumnCount ? Values.LU().Solve(rhs.Values) : Values.QR().Solve(rhs.Values)));

        /// <summary>
        /// Minimum-norm least-squares solution through the pseudo-inverse, whose singular value
        /// decomposition drops singular values below max(rows, columns) · σ_max · ε.
        /// </summary>
        public VectorXD LeastSquaresSVD(VectorXD rhs, SVDType type) => new(Checked(Values.PseudoInverse() * rhs.Values));

        private static Matrix<double> Checked(Matrix<double> result) =>
            result.Enumerate().All(IsFinite) ? result : throw new InvalidOperationException("The matrix is singular.");

        private static Vector<double> Checked(Vector<double> result) =>
            result.Enumerate().All(IsFinite) ? result : throw new InvalidOperationException("The matrix is singular.");

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}

namespace EigenCore.Core.Sparse
{
    using EigenCore.Core.Dense;

    public sealed class SparseVectorD
    {
        internal readonly Vector<double> Values;

        internal SparseVectorD(Vector<double> values) { Values = values; }

        public int Length => Values.Count;
        public double Get(int index) => Values[index];
        public VectorXD ToDense() => new(DenseVector.OfVector(Values));
    }

    public sealed class SparseMatrixD
    {
        internal readonly Matrix<double> Values;

        /// <summary>Triplets (row, column, value); repeated positions are summed.</summary>
        public SparseMatrixD((int Row, int Column, double Value)[] elements, int rows, int columns)
        {
            Values = new SparseMatrix(rows, columns);
            foreach (var (row, column, value) in elements)
                Values[row, column] += value;
        }

        internal SparseMatrixD(Matrix<double> values) { Values = values; }

        public SparseMatrixD Transpose() => new(Values.Transpose());
        public SparseMatrixD Mult(SparseMatrixD other) => new(Values * other.Values);
        public VectorXD Mult(VectorXD vector) => new(Values * vector.Values);
        public SparseMatrixD Add(SparseMatrixD other) => new(Values + other.Values);
        public SparseVectorD Col(int column) => new(SparseVector.OfVector(Values.Column(column)));
        public void Scale(double factor) => Values.MapInplace(v => v * factor);
    }

    public static class VectorSparseHelpers
    {
        public static SparseVectorD ToSparse(VectorXD vector) => vector.ToSparse();
    }
}
