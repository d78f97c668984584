/*
 * Builds vertex constraint objects that tie free vertices, addressed by their index in the Points
 * output, to target points, planes, lines, curves, or a shared best-fit plane. The first four
 * components follow the same sequence: read indices and geometry, resolve the shared settings,
 * validate and pair with TryMatch, then convert the Rhino geometry to kernel types and emit one
 * constraint per index. The coplanar component differs in two ways. It takes the whole index list
 * as a single constraint, and it has no Hard input, so it always produces a soft term.
 */
using NorraVan;
using Grasshopper.Kernel;
using Rhino.Geometry;

using System;
using System.Collections.Generic;
using System.Linq;

namespace FormAndForce_GH;

public sealed class Constraint_ifdt_vertex_target : IfdtConstraintComponent {
    public Constraint_ifdt_vertex_target() : base("IFDT Vertex Target", "IFDT V Target", "Constrain free vertices to target points using the Points order from Deconstruct Model."){ }
    protected override System.Drawing.Bitmap Icon => FAFIcons.Get(15);
    protected override void RegisterInputParams(GH_InputParamManager p) {
        p.AddIntegerParameter("Vertex Indices", "Vi", "Zero-based indices in the Points output from Deconstruct Model.", GH_ParamAccess.list);
        p.AddPointParameter("Target Points", "P", "One point for all indices, or one point per index.", GH_ParamAccess.list);
        AddCommonInputs(p);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("IFDT Constraints", "C", "Vertex target constraint terms.", GH_ParamAccess.list);
    protected override void SolveInstance(IGH_DataAccess data) {
        var ids = new List<int>(); var points = new List<Point3d>();
        data.GetDataList(0, ids); data.GetDataList(1, points);
        // The point overload of IsFinite only rejects NaN or infinite coordinates. Unlike
        // directions, the origin point (0,0,0) is a valid target.
        if(!TryGetSettings(data, 2, out var s, out var w, out var m) || !TryMatch(ids, points, "Vertex target", IsFinite, out var pairs)) return;
        // Each target point is converted with the Point3d overload of ToCore. The kernel receives
        // it as a position vector.
        data.SetDataList(0, pairs.Select(q => new VertexTargetConstraint(q.Id, ToCore(q.Value), s, w, m)));
    }
    public override Guid ComponentGuid => new("F8428EC6-1091-45CB-95D8-3984298DE031");
}

public sealed class Constraint_ifdt_vertex_plane : IfdtConstraintComponent {
    public Constraint_ifdt_vertex_plane() : base("IFDT Vertex On Plane", "IFDT V Plane", "Constrain free vertices to planes without locking in-plane motion."){ }
    protected override System.Drawing.Bitmap Icon => FAFIcons.Get(16);
    protected override void RegisterInputParams(GH_InputParamManager p) {
        p.AddIntegerParameter("Vertex Indices", "Vi", "Zero-based indices in the Points output from Deconstruct Model.", GH_ParamAccess.list);
        p.AddPlaneParameter("Planes", "P", "One plane for all indices, or one plane per index.", GH_ParamAccess.list);
        AddCommonInputs(p);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("IFDT Constraints", "C", "Point-on-plane constraint terms.", GH_ParamAccess.list);
    protected override void SolveInstance(IGH_DataAccess data) {
        var ids = new List<int>(); var planes = new List<Plane>();
        data.GetDataList(0, ids); data.GetDataList(1, planes);
        // A plane passes only if Rhino reports it valid and both its origin and its normal pass
        // the finite checks. A normal with a squared length of 1e-20 or less is therefore
        // rejected.
        if(!TryGetSettings(data, 2, out var s, out var w, out var m) || !TryMatch(ids, planes, "Vertex-on-plane", IsFinite, out var pairs)) return;
        // Only the origin and normal reach Plane3d, and the plane's X and Y axes are dropped. Two
        // planes that differ only by rotation about the normal therefore produce the same
        // constraint.
        data.SetDataList(0, pairs.Select(q => new VertexOnPlaneConstraint(q.Id, new Plane3d(ToCore(q.Value.Origin), ToCore(q.Value.Normal)), s, w, m)));
    }
    public override Guid ComponentGuid => new("95DCD291-1BA9-4300-B471-5C2367719802");
}

public sealed class Constraint_ifdt_vertex_line : IfdtConstraintComponent {
    public Constraint_ifdt_vertex_line() : base("IFDT Vertex On Line", "IFDT V Line", "Constrain free vertices to lines without locking motion along each line."){ }
    protected override System.Drawing.Bitmap Icon => FAFIcons.Get(17);
    protected override void RegisterInputParams(GH_InputParamManager p) {
        p.AddIntegerParameter("Vertex Indices", "Vi", "Zero-based indices in the Points output from Deconstruct Model.", GH_ParamAccess.list);
        p.AddLineParameter("Lines", "L", "One line for all indices, or one line per index.", GH_ParamAccess.list);
        AddCommonInputs(p);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("IFDT Constraints", "C", "Point-on-line constraint terms.", GH_ParamAccess.list);
    protected override void SolveInstance(IGH_DataAccess data) {
        var ids = new List<int>(); var lines = new List<Line>();
        data.GetDataList(0, ids); data.GetDataList(1, lines);
        // The line check includes IsFinite(Direction), which needs a squared length above 1e-20. A
        // line whose From and To coincide is therefore rejected here.
        if(!TryGetSettings(data, 2, out var s, out var w, out var m) || !TryMatch(ids, lines, "Vertex-on-line", IsFinite, out var pairs)) return;
        // The line is rebuilt as a start point plus Direction, which is To minus From. For
        // example, From (0,0,0) and To (2,0,0) give direction (2,0,0), and the kernel sees no
        // endpoint at To.
        data.SetDataList(0, pairs.Select(q => new VertexOnLineConstraint(q.Id, new Line3d(ToCore(q.Value.From), ToCore(q.Value.Direction)), s, w, m)));
    }
    public override Guid ComponentGuid => new("2A49B10C-2D40-41EE-9F1B-909F11805BF0");
}

public sealed class Constraint_ifdt_vertex_curve : IfdtConstraintComponent {
    public Constraint_ifdt_vertex_curve() : base("IFDT Vertex On Curve", "IFDT V Curve", "Constrain free vertices to the closest locations on input curves."){ }
    protected override System.Drawing.Bitmap Icon => FAFIcons.Get(18);
    protected override void RegisterInputParams(GH_InputParamManager p) {
        p.AddIntegerParameter("Vertex Indices", "Vi", "Zero-based indices in the Points output from Deconstruct Model.", GH_ParamAccess.list);
        p.AddCurveParameter("Curves", "C", "One curve for all indices, or one curve per index.", GH_ParamAccess.list);
        AddCommonInputs(p);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("IFDT Constraints", "C", "Point-on-curve constraint terms.", GH_ParamAccess.list);
    protected override void SolveInstance(IGH_DataAccess data) {
        var ids = new List<int>(); var curves = new List<Curve>();
        data.GetDataList(0, ids); data.GetDataList(1, curves);
        // Curves are only checked for being non-null and valid in Rhino's terms. No finiteness
        // test is applied to their control points here.
        if(!TryGetSettings(data, 2, out var s, out var w, out var m) || !TryMatch(ids, curves, "Vertex-on-curve", IsFinite, out var pairs)) return;
        // Each constraint receives its own RhinoCurveProjection wrapper around the input curve.
        // When one curve is broadcast, all of those wrappers refer to that same curve object.
        data.SetDataList(0, pairs.Select(q => new VertexOnCurveConstraint(q.Id, new RhinoCurveProjection(q.Value), s, w, m)));
    }
    public override Guid ComponentGuid => new("C66FD94E-6CB3-4760-918F-8EE7F70BD45C");
}

public sealed class Constraint_ifdt_coplanar : IfdtConstraintComponent {
    public Constraint_ifdt_coplanar() : base("IFDT Coplanar Points", "IFDT Coplanar", "Softly constrain at least three vertices to their current best-fit plane."){ }
    protected override System.Drawing.Bitmap Icon => FAFIcons.Get(19);
    protected override void RegisterInputParams(GH_InputParamManager p) {
        p.AddIntegerParameter("Vertex Indices", "Vi", "At least three distinct zero-based indices in the Points output from Deconstruct Model.", GH_ParamAccess.list);
        p.AddNumberParameter("Weight", "W", "Finite non-negative constraint weight.", GH_ParamAccess.item, 1.0);
        p.AddBooleanParameter("Relative Weight", "R", "Use relative rather than raw physical weighting.", GH_ParamAccess.item, true);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("IFDT Constraints", "C", "One soft coplanarity constraint term.", GH_ParamAccess.list);
    /// <summary>
    /// This component does not use TryGetSettings or TryMatch. There is no Hard input and no
    /// per-index value, so the shared layout would not line up with inputs 1 and 2.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess data) {
        var ids = new List<int>(); double weight = 1.0; bool relative = true;
        data.GetDataList(0, ids); data.GetData(1, ref weight); data.GetData(2, ref relative);
        // The checks run in order, and only the first failure is reported, so a bad index list
        // hides a bad weight. For example, [4, 4, 9] fails because it has only two distinct
        // values.
        if(ids.Count < 3 || ids.Any(id => id < 0) || ids.Distinct().Count() != ids.Count) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Vertex indices must contain at least three distinct non-negative values.");
        else if(!IsFinite(weight) || weight < 0.0) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Weight must be finite and non-negative.");
        else data.SetDataList(0, new[]{ new CoplanarPointsConstraint(ids.ToArray(), ConstraintStrength.Soft, weight, relative ? WeightMode.Relative : WeightMode.Raw) });
    }
    public override Guid ComponentGuid => new("0F5410E7-7E3D-466E-AC05-F7C8B8612CC1");
}
