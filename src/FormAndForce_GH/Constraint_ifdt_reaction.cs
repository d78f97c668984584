/*
 * Turns a list of support-point indices into IFDT ReactionConstraint objects. Each one carries an
 * optional target direction, an optional target magnitude, and the shared strength, weight and
 * mode read through the base class. Inputs are validated in stages (settings, indices, presence of
 * targets, target counts, then values), and the first failure reports an error and leaves the
 * output unset. A single direction or magnitude is applied to every index; otherwise values pair
 * with indices by position.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using AlgGeometry = DALBENEX_Alg_Geometry;
using AlgModel = NorraVan;

namespace FormAndForce_GH;

public sealed class Constraint_ifdt_reaction : IfdtConstraintComponent
{
    public Constraint_ifdt_reaction() : base("IFDT Reaction Constraint", "IFDT Reaction", "Constrain support reactions using supported-point indices from Deconstruct Model.")
    {
    }

    protected override System.Drawing.Bitmap Icon => FAFIcons.Get(23);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Support Vertex Indices", "Vi", "Zero-based supported-point indices in the Points output from Deconstruct Model.", GH_ParamAccess.list);
        p.AddVectorParameter("Target Directions", "D", "Optional: one direction for all indices, or one per index.", GH_ParamAccess.list);
        p.AddNumberParameter("Target Magnitudes", "M", "Optional: one non-negative magnitude for all indices, or one per index.", GH_ParamAccess.list);
        // The shared settings inputs follow the three inputs above, starting at index 3, which is
        // where TryGetSettings reads them.
        AddCommonInputs(p, false);
        p[1].Optional = true;
        p[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("IFDT Constraints", "C", "Reaction constraint terms.", GH_ParamAccess.list);

    protected override void SolveInstance(IGH_DataAccess data)
    {
        var indices = new List<int>(); var directions = new List<Vector3d>(); var magnitudes = new List<double>();
        data.GetDataList(0, indices); data.GetDataList(1, directions); data.GetDataList(2, magnitudes);
        if (!TryGetSettings(data, 3, out var strength, out var weight, out var mode)) return;
        // Rejects an empty list, any negative index and any duplicate; duplicates show up when the
        // distinct count differs from the full count.
        if (indices.Count == 0 || indices.Any(id => id < 0) || indices.Distinct().Count() != indices.Count)
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Support vertex indices must be unique and non-negative."); return; }
        if (directions.Count == 0 && magnitudes.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provide target directions, target magnitudes, or both."); return; }
        // && binds tighter than ||, so each list is tested on its own. A count of 0, 1 or
        // indices.Count passes; e.g. three indices with two directions fails.
        if (directions.Count != 0 && directions.Count != 1 && directions.Count != indices.Count || magnitudes.Count != 0 && magnitudes.Count != 1 && magnitudes.Count != indices.Count)
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Reaction target counts must be 0, 1, or match the index count."); return; }
        if (directions.Any(direction => !IsFinite(direction)) || magnitudes.Any(magnitude => !IsFinite(magnitude) || magnitude < 0))
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Reaction directions must be non-zero and magnitudes non-negative."); return; }
        // Select's index argument pairs each id with its own value. With indices [4, 7] and
        // magnitudes [2.0], both constraints get 2.0, and an empty directions list gives null for
        // every direction.
        var constraints = indices.Select((id, index) => new AlgModel.ReactionConstraint(id, directions.Count == 0 ? null : ToCore(directions.Count == 1 ? directions[0] : directions[index]), magnitudes.Count == 0 ? null : magnitudes.Count == 1 ? magnitudes[0] : magnitudes[index], strength, weight, mode));
        data.SetDataList(0, constraints);
    }

    public override Guid ComponentGuid => new("0331F474-C208-4D42-BB39-6817C4387690");
}
