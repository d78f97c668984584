/*
 * Forward-mode second-order automatic differentiation: each instance carries a value plus its
 * gradient and Hessian with respect to a fixed number of independent variables. Variable seeds one
 * unit gradient entry and Constant seeds zeros. Every operator and Pow builds a new instance from
 * the chain and product rules, so expressions compose without mutating their operands. Binary
 * operators between two instances require equal Size. Subtraction and division are rewritten as
 * negation, addition, multiplication and Pow(-1).
 */
namespace ADNewtonR.AD;

using System;

internal sealed class AutoDiffScalar
{
    public double Value { get; }
    public double[] Gradient { get; }
    /// <summary>
    /// Gradient[i] is the partial derivative of Value with respect to variable i, and Hessian[i, j]
    /// is the second partial with respect to variables i and j; both are sized by the variable
    /// count given at creation.
    /// </summary>
    public double[,] Hessian { get; }

    public int Size => Gradient.Length;

    private AutoDiffScalar(double value, double[] gradient, double[,] hessian)
    {
        Value = value;
        Gradient = gradient;
        Hessian = hessian;
    }

    public static AutoDiffScalar Constant(double value, int size)
    {
        return new AutoDiffScalar(value, new double[size], new double[size, size]);
    }

    /// <summary>
    /// The seeded variable's derivative with respect to itself is 1 and its Hessian is zero; index
    /// must lie in [0, size) or the array write throws.
    /// </summary>
    public static AutoDiffScalar Variable(double value, int size, int index)
    {
        var gradient = new double[size];
        gradient[index] = 1.0;
        return new AutoDiffScalar(value, gradient, new double[size, size]);
    }

    public AutoDiffScalar Sqrt()
    {
        // Zero and negative inputs are rejected here with a sqrt-specific message; Pow would
        // reject them too.
        if (Value <= 0.0)
            throw new InvalidOperationException("Cannot take AD sqrt at a non-positive value.");
        return Pow(0.5);
    }

    /// <summary>
    /// Chain rule for u^p. Example: a Variable at 4 with p = 0.5 gives value 2, first = 0.5·4^-0.5
    /// = 0.25 and second = 0.5·(-0.5)·4^-1.5 = -0.03125.
    /// </summary>
    public AutoDiffScalar Pow(double exponent)
    {
        if (Value <= 0.0)
            throw new InvalidOperationException("AD power requires a positive base.");

        int n = Size;
        double value = Math.Pow(Value, exponent);
        double first = exponent * Math.Pow(Value, exponent - 1.0);
        double second = exponent * (exponent - 1.0) * Math.Pow(Value, exponent - 2.0);
        var gradient = new double[n];
        var hessian = new double[n, n];

        for (int i = 0; i < n; i++)
            gradient[i] = first * Gradient[i];

        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
                hessian[i, j] = first * Hessian[i, j] + second * Gradient[i] * Gradient[j];
        }

        return new AutoDiffScalar(value, gradient, hessian);
    }

    public static AutoDiffScalar operator +(AutoDiffScalar a, AutoDiffScalar b)
    {
        EnsureSameSize(a, b);
        int n = a.Size;
        var gradient = new double[n];
        var hessian = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            gradient[i] = a.Gradient[i] + b.Gradient[i];
            for (int j = 0; j < n; j++)
                hessian[i, j] = a.Hessian[i, j] + b.Hessian[i, j];
        }
        return new AutoDiffScalar(a.Value + b.Value, gradient, hessian);
    }

    /// <summary>
    /// A scalar shift changes only the value, and the derivatives are copied so the result shares
    /// no arrays with a.
    /// </summary>
    public static AutoDiffScalar operator +(AutoDiffScalar a, double b)
    {
        return new AutoDiffScalar(a.Value + b, Copy(a.Gradient), Copy(a.Hessian));
    }

    public static AutoDiffScalar operator +(double a, AutoDiffScalar b) => b + a;

    public static AutoDiffScalar operator -(AutoDiffScalar a)
    {
        int n = a.Size;
        var gradient = new double[n];
        var hessian = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            gradient[i] = -a.Gradient[i];
            for (int j = 0; j < n; j++)
                hessian[i, j] = -a.Hessian[i, j];
        }
        return new AutoDiffScalar(-a.Value, gradient, hessian);
    }

    public static AutoDiffScalar operator -(AutoDiffScalar a, AutoDiffScalar b) => a + (-b);
    public static AutoDiffScalar operator -(AutoDiffScalar a, double b) => a + (-b);
    /// <summary>
    /// The double is lifted to a constant of matching size so the instance subtraction can be
    /// reused.
    /// </summary>
    public static AutoDiffScalar operator -(double a, AutoDiffScalar b) => Constant(a, b.Size) - b;

    public static AutoDiffScalar operator *(AutoDiffScalar a, AutoDiffScalar b)
    {
        EnsureSameSize(a, b);
        int n = a.Size;
        var gradient = new double[n];
        var hessian = new double[n, n];
        for (int i = 0; i < n; i++)
            gradient[i] = a.Value * b.Gradient[i] + b.Value * a.Gradient[i];
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                // Product rule to second order: a·Hb + b·Ha + ga⊗gb + gb⊗ga. Example: x·y with x
                // as variable 0 and y as variable 1 gives Hessian [[0, 1], [1, 0]].
                hessian[i, j] = a.Value * b.Hessian[i, j] +
                                b.Value * a.Hessian[i, j] +
                                a.Gradient[i] * b.Gradient[j] +
                                b.Gradient[i] * a.Gradient[j];
            }
        }
        return new AutoDiffScalar(a.Value * b.Value, gradient, hessian);
    }

    public static AutoDiffScalar operator *(AutoDiffScalar a, double b)
    {
        int n = a.Size;
        var gradient = new double[n];
        var hessian = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            gradient[i] = a.Gradient[i] * b;
            for (int j = 0; j < n; j++)
                hessian[i, j] = a.Hessian[i, j] * b;
        }
        return new AutoDiffScalar(a.Value * b, gradient, hessian);
    }

    public static AutoDiffScalar operator *(double a, AutoDiffScalar b) => b * a;

    public static AutoDiffScalar operator /(AutoDiffScalar a, AutoDiffScalar b)
    {
        EnsureSameSize(a, b);
        // Pow rejects non-positive bases, so a negative divisor is negated first and the sign
        // restored via a/b = -(a/(-b)). A zero divisor still reaches Pow and throws
        // InvalidOperationException.
        return b.Value < 0.0 ? -(a * (-b).Pow(-1.0)) : a * b.Pow(-1.0);
    }

    public static AutoDiffScalar operator /(AutoDiffScalar a, double b)
    {
        // Only exact zero is rejected; multiplying by the reciprocal then scales the value,
        // gradient and Hessian alike.
        if (b == 0.0)
            throw new DivideByZeroException();
        return a * (1.0 / b);
    }

    public static AutoDiffScalar operator /(double a, AutoDiffScalar b) => Constant(a, b.Size) / b;

    private static void EnsureSameSize(AutoDiffScalar a, AutoDiffScalar b)
    {
        if (a.Size != b.Size)
            throw new ArgumentException("AD dimensions do not match.");
    }

    private static double[] Copy(double[] source)
    {
        var result = new double[source.Length];
        Array.Copy(source, result, source.Length);
        return result;
    }

    private static double[,] Copy(double[,] source)
    {
        int rows = source.GetLength(0);
        int cols = source.GetLength(1);
        var result = new double[rows, cols];
        // Array.Copy walks a rectangular array as its row-major sequence of Length elements, so a
        // single call copies all rows×cols entries.
        Array.Copy(source, result, source.Length);
        return result;
    }
}
