/*
 * Packages one ADMM subsystem for the Consensus ADMM component. It reads a shared FAF model, the
 * global vertex indices this cell owns and a local solver, and emits a ConsensusCellInput built
 * from them. Construction failures reported as ArgumentException become a runtime error, and the
 * output stays empty. Several such outputs are meant to be gathered as one list on the solve
 * component.
 */
using System.Drawing;
using FAF.DataStructure;
using Grasshopper.Kernel;
using QuotientGraph;

namespace FormAndForce_GH;

public sealed class ConsensusCell : GH_Component
{
    public ConsensusCell()
      : base(
          "ADMM Cell",
          "Cell",
          "Define one ADMM subsystem from a source Model, owned vertices and local solver.",
          "FAF",
          FAF_kernel.Sys.CategoryName(FAF_kernel.Sys.Category.Solver))
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGenericParameter("Model", "M", "Shared source FAF Model.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Cell Vertices", "C", "Global vertex indices owned by this Cell.", GH_ParamAccess.list);
        pManager.AddGenericParameter("Cell Solver", "S", "Local solver dedicated to this Cell.", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("ADMM Cell", "C", "Cell configuration for Consensus ADMM.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        FAF_kernel.Model? model = null;
        List<int> vertices = [];
        IProblemSolver<BarJointFrame>? solver = null;
        // If any input is missing, the method returns without setting the output, so nothing
        // reaches downstream.
        if (!DA.GetData(0, ref model) || !DA.GetDataList(1, vertices) || !DA.GetData(2, ref solver))
            return;

        try
        {
            // The null-forgiving operators rely on GetData having returned true for both items
            // just above.
            DA.SetData(0, new ConsensusCellInput(model!, vertices, solver!));
        }
        catch (ArgumentException error)
        {
            // Only ArgumentException is caught here; the message is shown on the component and no
            // cell is emitted.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error.Message);
        }
    }

    public override Guid ComponentGuid => new("E4559D51-683E-4A9B-BD08-EFD3704AF649");
    protected override Bitmap Icon => FAFIcons.Get(7);
    public override GH_Exposure Exposure => GH_Exposure.secondary;
}
