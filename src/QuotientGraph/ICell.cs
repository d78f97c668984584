/*
 * A cell can solve, reflect, and report its loss as a double.
 */
namespace QuotientGraph
{
    public interface ICell
    {
        void Solve();
        void Reflect();
        double Loss();
    }
}
