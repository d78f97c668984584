/*
 * Generic harmonizer that acts on one link type, restricted to ILink implementations.
 */
namespace QuotientGraph
{
    public interface ILinkHarmonizer<LinkType> where LinkType : ILink
    {
        void Harmonize(LinkType link);
    }
}
