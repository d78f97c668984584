/*
 * Holds the tuning settings for an ADMM consensus equilibrium sweep, plus a record of one sweep's
 * residuals. The options record pairs a defaulted constructor with init-only properties and a
 * Deconstruct in the same order, so instances can be built positionally, changed with
 * with-expressions and unpacked into nine values. The constructor does not call Validate, so
 * callers must invoke it before using an instance.
 */
using System;

namespace QuotientGraph;

/// <summary>
/// Options for the ADMM/consensus equilibrium sweep.
/// </summary>
public sealed record ConsensusAdmmOptions
{
    public ConsensusAdmmOptions(double RhoPosition = 1.0, double RhoForce = 1.0,
        double PositionTolerance = 1e-5, double ForceTolerance = 1e-5,
        double DualTolerance = 1e-5, double EquilibriumTolerance = 1e-5,
        int MaxSweeps = 100, double CharacteristicLength = 0.0,
        double CharacteristicForce = 0.0)
    {
        this.RhoPosition = RhoPosition;
        this.RhoForce = RhoForce;
        this.PositionTolerance = PositionTolerance;
        this.ForceTolerance = ForceTolerance;
        this.DualTolerance = DualTolerance;
        this.EquilibriumTolerance = EquilibriumTolerance;
        this.MaxSweeps = MaxSweeps;
        this.CharacteristicLength = CharacteristicLength;
        this.CharacteristicForce = CharacteristicForce;
    }

    public double RhoPosition { get; init; }
    public double RhoForce { get; init; }
    public double PositionTolerance { get; init; }
    public double ForceTolerance { get; init; }
    public double DualTolerance { get; init; }
    public double EquilibriumTolerance { get; init; }
    public int MaxSweeps { get; init; }
    public double CharacteristicLength { get; init; }
    public double CharacteristicForce { get; init; }

    public void Validate()
    {
        // Penalty weights must be finite and strictly positive, so zero, negative or infinite
        // values throw.
        if (!double.IsFinite(RhoPosition) || RhoPosition <= 0) throw new ArgumentOutOfRangeException(nameof(RhoPosition));
        if (!double.IsFinite(RhoForce) || RhoForce <= 0) throw new ArgumentOutOfRangeException(nameof(RhoForce));
        // Tolerances may be zero but not negative or non-finite, and a failure in any of the four
        // is reported under the PositionTolerance name.
        if (!double.IsFinite(PositionTolerance) || !double.IsFinite(ForceTolerance)
            || !double.IsFinite(DualTolerance) || !double.IsFinite(EquilibriumTolerance)
            || PositionTolerance < 0 || ForceTolerance < 0 || DualTolerance < 0 || EquilibriumTolerance < 0)
            throw new ArgumentOutOfRangeException(nameof(PositionTolerance));
        if (MaxSweeps < 1) throw new ArgumentOutOfRangeException(nameof(MaxSweeps));
        // Zero, the default for both scales, passes, and a failure in either is reported under
        // CharacteristicLength.
        if (CharacteristicLength < 0 || CharacteristicForce < 0)
            throw new ArgumentOutOfRangeException(nameof(CharacteristicLength));
    }

    /// <summary>
    /// Out parameters follow the constructor's order, so a positional deconstruction unpacks the
    /// same nine values in sequence.
    /// </summary>
    public void Deconstruct(out double RhoPosition, out double RhoForce,
        out double PositionTolerance, out double ForceTolerance,
        out double DualTolerance, out double EquilibriumTolerance,
        out int MaxSweeps, out double CharacteristicLength,
        out double CharacteristicForce)
    {
        RhoPosition = this.RhoPosition;
        RhoForce = this.RhoForce;
        PositionTolerance = this.PositionTolerance;
        ForceTolerance = this.ForceTolerance;
        DualTolerance = this.DualTolerance;
        EquilibriumTolerance = this.EquilibriumTolerance;
        MaxSweeps = this.MaxSweeps;
        CharacteristicLength = this.CharacteristicLength;
        CharacteristicForce = this.CharacteristicForce;
    }
}

/// <summary>
/// Carries the primal, dual and equilibrium measures for one numbered sweep, together with whether
/// that sweep counted as converged.
/// </summary>
public sealed record ConsensusAdmmResidual(
    int Sweep,
    double PositionPrimal,
    double ForcePrimal,
    double PositionDual,
    double ForceDual,
    double Equilibrium,
    bool Converged);
