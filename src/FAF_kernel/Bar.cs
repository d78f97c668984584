using Rhino.Geometry;

namespace FAF_kernel;

/// <summary>
/// One bar between two end points. Force is axial, positive in tension. An empty Id is filled in
/// by the Model that holds the bar.
/// </summary>
public class Bar
{
    public Bar(string id, string barClass, Point3d startPoint, Point3d endPoint, double force)
    {
        Id = id;
        BarClass = barClass;
        StartPoint = startPoint;
        EndPoint = endPoint;
        Force = force;
    }

    public string Id { get; set; }
    public string BarClass { get; }
    public Point3d StartPoint { get; }
    public Point3d EndPoint { get; }
    public double Force { get; }

    public Bar Copy() => new(Id, BarClass, StartPoint, EndPoint, Force);
}
