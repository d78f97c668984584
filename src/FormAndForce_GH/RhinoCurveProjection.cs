/*
 * Adapts a Rhino curve to ICurveProjection3d. It converts the solver's vectors to Rhino points and
 * returns the closest curve point with its unit tangent, or false when Rhino cannot give a valid
 * result.
 */
using NorraVan;
using Rhino.Geometry;

namespace FormAndForce_GH;

internal sealed class RhinoCurveProjection : ICurveProjection3d
{
    private readonly Curve _curve;

    /// <summary>
    /// Keeps its own copy, so later edits to the caller's curve do not change the projection.
    /// </summary>
    public RhinoCurveProjection(Curve curve) => _curve = curve.DuplicateCurve();

    public bool TryClosestPoint(DALBENEX_Alg_Geometry.Vector3d point, out DALBENEX_Alg_Geometry.Vector3d closestPoint, out DALBENEX_Alg_Geometry.Vector3d tangent)
    {
        closestPoint = default; tangent = default;
        if (!_curve.ClosestPoint(new Point3d(point.X, point.Y, point.Z), out var param)) return false;
        var closest = _curve.PointAt(param); var rhinoTangent = _curve.TangentAt(param);
        // Unitize fails for a zero-length tangent, so a true result comes with a unit tangent.
        if (!closest.IsValid || !rhinoTangent.IsValid || !rhinoTangent.Unitize()) return false;
        closestPoint = new DALBENEX_Alg_Geometry.Vector3d(closest.X, closest.Y, closest.Z);
        tangent = new DALBENEX_Alg_Geometry.Vector3d(rhinoTangent.X, rhinoTangent.Y, rhinoTangent.Z);
        return true;
    }
}
