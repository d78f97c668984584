/*
 * Connects two cells whose graphs have the same dimension, gets the edges they share from
 * Helper.CheckLink, and stores each shared edge's two endpoints in parallel lists. Harmonize hands
 * the link to an optional harmonizer.
 */
using System;
using System.Collections.Generic;
namespace QuotientGraph
{
    /// <summary>
    /// Interface link between two cells built on the same base graph.
    /// </summary>
    public class Link<FullData> : ILink where FullData : Graph
    {
        public Cell<FullData> cellA;
        public Cell<FullData> cellB;
        public List<int> E_link_glo;
        public List<int> E_link_Vf_glo; // Linked Edges Vertices From
        public List<int> E_link_Vt_glo; // Linked Edges Vertices To

        public ILinkHarmonizer<Link<FullData>>? Harmonizer { get; set; }

        public Link(Cell<FullData> A, Cell<FullData> B)
        {
            if (!A.Graph.SameGraphDimension(B.Graph))
            {
                throw new Exception($"The two Cells {A.Id} & {B.Id} are not from the same Graph");
            }

            cellA = A;
            cellB = B;
            E_link_glo = Helper.CheckLink(A, B);
            E_link_Vf_glo = new List<int>();
            E_link_Vt_glo = new List<int>();

            // Position i in all three lists describes the same edge. Endpoints keep the edge's
            // stored A/B order, not an orientation from cellA to cellB, and they are read from
            // cellA's graph.
            foreach (int e in E_link_glo)
            {
                var edge = A.Graph.Edges[e];
                E_link_Vf_glo.Add(edge.A);
                E_link_Vt_glo.Add(edge.B);
            }
        }

        public virtual void Harmonize()
        {
            // Does nothing when no harmonizer is set.
            Harmonizer?.Harmonize(this);
        }
    }
}
