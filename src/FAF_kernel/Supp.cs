using Rhino.Geometry;

namespace FAF_kernel;

/// <summary>
/// A support at one point. Constraints holds six fix flags: translation X, Y, Z, then rotation.
/// </summary>
public class Supp
{
    public Supp(string id, Point3d actingPoint, bool[] constraints)
    {
        Id = id;
        ActingPoint = actingPoint;
        Constraints = (bool[])constraints.Clone();
    }

    public string Id { get; set; }
    public Point3d ActingPoint { get; }
    public bool[] Constraints { get; }

    /// <summary>Index of the supported point in the assembled frame.</summary>
    public int PointInd { get; set; } = -1;

    public Supp Copy() => new(Id, ActingPoint, Constraints) { PointInd = PointInd };
}
