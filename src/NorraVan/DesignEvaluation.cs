/*
 * Adds hard or soft design constraints that linearize per stage, plus a curve-projection interface
 * that returns a closest point and tangent.
 */
namespace NorraVan
{
    using DALBENEX_Alg_Geometry;

    public enum ConstraintStrength
    {
        Soft,
        Hard,
    }

    public interface IDesignConstraint : IDesignTerm
    {
        ConstraintStrength Strength { get; }
        DesignConstraintLinearization Linearize(DesignEvaluationContext context, DesignStage stage);
    }

    public interface ICurveProjection3d
    {
        /// <summary>
        /// Callers should read the out values only when this returns true.
        /// </summary>
        bool TryClosestPoint(Vector3d point, out Vector3d closestPoint, out Vector3d tangent);
    }
}
