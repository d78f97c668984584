/*
 * Describes design terms: each one names itself, picks stages through flags, sets a weight and
 * weighting mode, and names a physical quantity. Losses add a per-stage linearization, and a
 * second namespace holds a form-diagram update method enum.
 */
namespace NorraVan
{
    using System;

    /// <summary>
    /// The values are distinct bits, so Harmonization | Transformation equals 3 and marks a term
    /// for both stages, while None (0) marks no stage.
    /// </summary>
    [Flags]
    public enum DesignStage
    {
        None = 0,
        Harmonization = 1 << 0,
        Transformation = 1 << 1,
    }

    public enum WeightMode
    {
        Relative,
        Raw,
    }

    public enum DesignQuantity
    {
        Length,
        Force,
        LengthSquared,
        ForceLength,
    }

    public interface IDesignTerm
    {
        string Name { get; }
        DesignStage Stages { get; }
        double Weight { get; }
        WeightMode WeightMode { get; }
        DesignQuantity Quantity { get; }
    }

    public interface IDesignLoss : IDesignTerm
    {
        DesignLossLinearization Linearize(DesignEvaluationContext context, DesignStage stage);
    }
}

namespace DALBENEX_Geo
{
    /// <summary>
    /// Lives in DALBENEX_Geo, not NorraVan, so callers use that namespace.
    /// </summary>
    public enum FormDiagramUpdateMethod { Ising, Geo }
}
