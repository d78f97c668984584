/*
 * Immutable positional record holding a scalar, a vector, dense matrices and bound arrays
 * together; it stores array references and has no logic of its own.
 */
namespace DALBENEX_Alg_Constraints;

internal sealed record DesignAssembly(
    double Value,
    double[] Gradient,
    double[,] Hessian,
    double[,] HardA,
    double[] HardBDelta,
    double[] LowerBounds,
    double[] UpperBounds,
    double HardViolation);
