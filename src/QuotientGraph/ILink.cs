/*
 * A link in the quotient graph exposes one harmonize operation.
 */
namespace QuotientGraph
{
    public interface ILink
    {
        void Harmonize();
    }
}
