/*
 * Turns lists of edge indices and per-edge values into member constraint objects for the solver:
 * signed force targets, signed force ranges, and member directions. Each component reads its own
 * inputs first and then the three shared Hard, Weight and Relative inputs through TryGetSettings.
 * It then pairs indices with values through TryMatch, where a single value is applied to every
 * index. When any check fails, an error is reported and the output is left unset. On success,
 * every index yields exactly one constraint object.
 */
using NorraVan;
using Grasshopper.Kernel;
using Rhino.Geometry;

using System;
using System.Collections.Generic;
using System.Linq;

namespace FormAndForce_GH;

/// <summary>
/// Emits one MemberForceTargetConstraint per edge index. Forces are signed, so any finite value,
/// negative ones included, passes validation.
/// </summary>
public sealed class Constraint_ifdt_force_target : IfdtConstraintComponent {
    public Constraint_ifdt_force_target() : base("IFDT Member Force Target", "IFDT F Target", "Constrain signed axial forces using the Edges order from Deconstruct Model."){ }
    protected override System.Drawing.Bitmap Icon => FAFIcons.Get(20);
    protected override void RegisterInputParams(GH_InputParamManager p) {
        p.AddIntegerParameter("Edge Indices", "Ei", "Zero-based indices in the Edges output from Deconstruct Model.", GH_ParamAccess.list);
        p.AddNumberParameter("Target Forces", "F", "One signed force for all indices, or one per index.", GH_ParamAccess.list);
        AddCommonInputs(p);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("IFDT Constraints", "C", "Member-force target constraint terms.", GH_ParamAccess.list);
    protected override void SolveInstance(IGH_DataAccess data) {
        var ids = new List<int>(); var values = new List<double>();
        data.GetDataList(0, ids); data.GetDataList(1, values);
        // Because of the short-circuit ||, an invalid weight stops before TryMatch runs. Only one
        // error message appears, and the settings are resolved before any pairs are built. The 2
        // is the index of the first shared input, which follows Edge Indices and Target Forces.
        if(!TryGetSettings(data, 2, out var s, out var w, out var m) || !TryMatch(ids, values, "Member force target", IsFinite, out var pairs)) return;
        // Example: Ei = [3, 7, 9] with F = [-2.5] gives three constraints, each targeting -2.5. F
        // = [1, 2] with three indices is rejected by TryMatch instead.
        data.SetDataList(0, pairs.Select(q => new MemberForceTargetConstraint(q.Id, q.Value, s, w, m)));
    }
    public override Guid ComponentGuid => new("5C2DAF97-2845-403B-A4F7-87681C994016");
}

/// <summary>
/// The range is inclusive and signed. Each edge receives one MemberForceRangeConstraint that
/// carries both bounds.
/// </summary>
public sealed class Constraint_ifdt_force_range : IfdtConstraintComponent {
    public Constraint_ifdt_force_range() : base("IFDT Member Force Range", "IFDT F Range", "Constrain signed axial forces to per-edge ranges."){ }
    protected override System.Drawing.Bitmap Icon => FAFIcons.Get(21);
    protected override void RegisterInputParams(GH_InputParamManager p) {
        p.AddIntegerParameter("Edge Indices", "Ei", "Zero-based indices in the Edges output from Deconstruct Model.", GH_ParamAccess.list);
        p.AddNumberParameter("Minimum", "Min", "One minimum for all indices, or one per index.", GH_ParamAccess.list);
        p.AddNumberParameter("Maximum", "Max", "One maximum for all indices, or one per index.", GH_ParamAccess.list);
        // This component defaults Hard to true, unlike the other components here, which default to
        // a soft constraint.
        AddCommonInputs(p, hardDefault: true);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("IFDT Constraints", "C", "Member-force range constraint terms.", GH_ParamAccess.list);
    protected override void SolveInstance(IGH_DataAccess data) {
        var ids = new List<int>(); var minValues = new List<double>(); var maxValues = new List<double>();
        data.GetDataList(0, ids); data.GetDataList(1, minValues); data.GetDataList(2, maxValues);
        // Minimums and maximums are matched independently, so one bound can be broadcast while the
        // other is given per index. Both lists come back aligned with ids, so position i refers to
        // the same edge in each.
        if(!TryGetSettings(data, 3, out var s, out var w, out var m) || !TryMatch(ids, minValues, "Member force minimum", IsFinite, out var minimums) || !TryMatch(ids, maxValues, "Member force maximum", IsFinite, out var maximums)) return;
        var result = new List<MemberForceRangeConstraint>(ids.Count);
        for(int i=0;i<ids.Count;i++) {
            // Only a strictly larger minimum is rejected, so equal bounds such as min = max = 4
            // pin the force to a single value. The first bad pair aborts the whole solve. For
            // example, min 5 with max -2 on edge 12 outputs nothing, even if earlier edges were
            // valid.
            if(minimums[i].Value>maximums[i].Value) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Minimum exceeds maximum for edge index {ids[i]}."); return; }
            result.Add(new MemberForceRangeConstraint(ids[i], minimums[i].Value, maximums[i].Value, s, w, m));
        }
        data.SetDataList(0, result);
    }
    public override Guid ComponentGuid => new("DC02E983-EE96-4EB9-A62C-4D157C2DB627");
}

/// <summary>
/// Directions are checked by the vector overload of IsFinite. Finiteness alone is not enough: a
/// vector whose squared length is 1e-20 or less is also rejected.
/// </summary>
public sealed class Constraint_ifdt_member_direction : IfdtConstraintComponent {
    public Constraint_ifdt_member_direction() : base("IFDT Member Direction", "IFDT E Direction", "Constrain member geometry parallel to target directions."){ }
    protected override System.Drawing.Bitmap Icon => FAFIcons.Get(22);
    protected override void RegisterInputParams(GH_InputParamManager p) {
        p.AddIntegerParameter("Edge Indices", "Ei", "Zero-based indices in the Edges output from Deconstruct Model.", GH_ParamAccess.list);
        p.AddVectorParameter("Directions", "D", "One non-zero direction for all indices, or one per index.", GH_ParamAccess.list);
        AddCommonInputs(p);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("IFDT Constraints", "C", "Member-direction constraint terms.", GH_ParamAccess.list);
    protected override void SolveInstance(IGH_DataAccess data) {
        var ids = new List<int>(); var values = new List<Vector3d>();
        data.GetDataList(0, ids); data.GetDataList(1, values);
        if(!TryGetSettings(data, 2, out var s, out var w, out var m) || !TryMatch(ids, values, "Member direction", IsFinite, out var pairs)) return;
        // ToCore copies only the X, Y and Z components into the kernel vector type. The direction
        // is passed on at its given length and sign.
        data.SetDataList(0, pairs.Select(q => new MemberDirectionConstraint(q.Id, ToCore(q.Value), s, w, m)));
    }
    public override Guid ComponentGuid => new("225EAB08-256E-446A-90FE-A9C1DB0012E6");
}
