/*
 * Holds shared double tolerances and scale floors; since these are public const values,
 * referencing assemblies copy them at compile time and must be rebuilt after a change.
 */
namespace NorraVan
{
    public static class Constants
    {
        public const double Tolerance = 0.0001;
        public const double MinimumForce = 0.0001;
        /// <summary>
        /// The four floors run from 1e-12 to 1e-9, all well below Tolerance.
        /// </summary>
        public const double ResidualScaleFloor = 1e-12;
        public const double LengthScaleFloor = 1e-9;
        public const double ForceScaleFloor = 1e-9;
        public const double HessianDiagonalScaleFloor = 1e-12;
    }
}
