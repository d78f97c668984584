/*
 * Pairs two cells, keeping them typed as BJF_Cell in A and B as well as passing them to the base
 * Link.
 */
using QuotientGraph;
using FAF.DataStructure;

namespace QGraph_Instance
{
    public class BJF_Link : Link<BarJointFrame>
    {
        public BJF_Cell A;
        public BJF_Cell B;
        public BJF_Link(BJF_Cell A, BJF_Cell B) : base(A, B)
        {
            this.A = A;
            this.B = B;
        }
    }
}
