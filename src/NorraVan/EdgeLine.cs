using DALBENEX_Alg_Geometry;

namespace NorraVan;

/// <summary>
///     Плоский DTO для отрезка, вместо Rhino.Geometry.Line
/// </summary>
public sealed record EdgeLine(Vector3d Start, Vector3d End);
