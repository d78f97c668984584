using Rhino.Geometry;

namespace FAF_kernel;

/// <summary>
/// A point load. The direction is unitized, so LoadVector is the unit direction times Force; a
/// zero or invalid direction is kept as given.
/// </summary>
public class Load
{
    public Load(string id, string loadClass, Point3d actingPoint, Vector3d direction, double force)
    {
        Id = id;
        LoadClass = loadClass;
        ActingPoint = actingPoint;
        direction.Unitize();
        Direction = direction;
        Force = force;
    }

    public string Id { get; set; }
    public string LoadClass { get; }
    public Point3d ActingPoint { get; }
    public Vector3d Direction { get; }
    public double Force { get; }
    public Vector3d LoadVector => Direction * Force;

    /// <summary>Index of the acting point in the assembled frame.</summary>
    public int PointInd { get; set; } = -1;

    public Load Copy() => new(Id, LoadClass, ActingPoint, Direction, Force) { PointInd = PointInd };
}
