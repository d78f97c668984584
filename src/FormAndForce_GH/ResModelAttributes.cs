using Grasshopper.Kernel.Attributes;

namespace FormAndForce_GH
{
    /// <summary>
    /// Canvas attributes of Deconstruct Model: the standard component box with its fifteen outputs.
    /// </summary>
    internal sealed class ResModelAttributes : GH_ComponentAttributes
    {
        public ResModelAttributes(Res_Model owner) : base(owner) { }
    }
}
