/*
 * Defines the three placement choices for display arrows.
 */
namespace FAF_display
{
    public enum ArrowPlacementMode
    {
        EndAtActionPoint,
        StartAtActionPoint,
        Adaptive,
    }
}
