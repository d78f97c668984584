/*
 * Holds init-only Newton solver settings with defaults, and Validate throws
 * ArgumentOutOfRangeException on the first out-of-range value.
 */
using ADNewtonR.Solvers;

namespace ADNewtonR_API
{
    public sealed class NewtonSolverOptions
    {
        public int Iterations { get; init; } = 1;
        public int StepSize { get; init; } = 1;
        public double Gamma { get; init; } = 100.0;
        public double Activate_Tol { get; init; }
        public bool AllowForceChange { get; init; }
        public double Tolerance { get; init; }
        public bool Normalize { get; init; }
        public NewtonPenaltyOptions Penalties { get; init; }

        /// <summary>
        /// Checks run in the order Iterations, StepSize, Activate_Tol, Tolerance, so only the first
        /// failure is reported. Zero iterations passes, but StepSize must be at least one.
        /// </summary>
        internal void Validate()
        {
            if (Iterations < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(Iterations), "Iteration count must be non-negative.");
            }

            if (StepSize < 1)
            {
                throw new System.ArgumentOutOfRangeException(nameof(StepSize), "StepSize must be positive.");
            }

            // IsFinite rejects NaN and infinities, which a plain less-than test would let through;
            // for example, NaN < 0.0 is false.
            if (!double.IsFinite(Activate_Tol) || Activate_Tol < 0.0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(Activate_Tol), "Activate_Tol must be finite and non-negative.");
            }

            if (Tolerance < 0.0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(Tolerance), "Tolerance must be non-negative.");
            }
        }
    }
}
