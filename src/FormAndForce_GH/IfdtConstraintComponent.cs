/*
 * Provides the shared plumbing for the IFDT constraint components: a common trio of Hard, Weight
 * and Relative inputs, reading and validating those inputs, pairing index lists with broadcast or
 * per-index values, and converting Rhino points and vectors into kernel vectors. Derived
 * components register their own inputs, then call AddCommonInputs. In SolveInstance they pass the
 * index of the first shared input to TryGetSettings before calling TryMatch. Each helper reports
 * its own runtime error and returns false, so callers only need to stop.
 */
using NorraVan;
using FAF_kernel;
using Grasshopper.Kernel;
using Rhino.Geometry;

using System;
using System.Collections.Generic;
using System.Linq;

namespace FormAndForce_GH;

/// <summary>
/// Base class for IFDT carrier components. It has no relaxation or solving behavior.
/// </summary>
public abstract class IfdtConstraintComponent : GH_Component {
    /// <summary>
    /// Every derived component is placed under the "FAF" tab, in the Algorithms subcategory.
    /// </summary>
    protected IfdtConstraintComponent(string name, string nickname, string description)
        : base(name, nickname, description, "FAF", Sys.CategoryName(Sys.Category.Algorithms)) { }
    /// <summary>
    /// The three inputs are added in the order Hard, Weight, Relative. TryGetSettings reads them at
    /// firstIndex, firstIndex + 1 and firstIndex + 2, so these two methods must keep the same
    /// order.
    /// </summary>
    protected static void AddCommonInputs(GH_InputParamManager parameters, bool hardDefault = false) {
        parameters.AddBooleanParameter("Hard", "H", "True creates a hard constraint; false creates a weighted soft constraint.", GH_ParamAccess.item, hardDefault);
        parameters.AddNumberParameter("Weight", "W", "Finite non-negative constraint weight.", GH_ParamAccess.item, 1.0);
        parameters.AddBooleanParameter("Relative Weight", "R", "True scales this term relative to the initial equilibrium objective; false uses raw physical weighting.", GH_ParamAccess.item, true);
    }
    protected bool TryGetSettings(IGH_DataAccess data, int firstIndex,
        out ConstraintStrength strength, out double weight, out WeightMode weightMode) {
        // These initial values remain in effect if GetData supplies nothing for an input.
        bool hard = false, relative = true;
        weight = 1.0;
        data.GetData(firstIndex, ref hard);
        data.GetData(firstIndex + 1, ref weight);
        data.GetData(firstIndex + 2, ref relative);
        // Strength and weight mode are assigned before the weight check because out parameters
        // must be set on every return path, including the false one.
        strength = hard ? ConstraintStrength.Hard : ConstraintStrength.Soft;
        weightMode = relative ? WeightMode.Relative : WeightMode.Raw;
        if (!IsFinite(weight) || weight < 0.0) {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Weight must be finite and non-negative.");
            return false;
        }
        return true;
    }
    /// <summary>
    /// Succeeds only when both lists are non-empty and the value count is 1 or equal to the index
    /// count. The indices must also be non-negative and unique, and every chosen value must pass
    /// valid. For example, ids [0, 2] with values [v] give (0, v) and (2, v). On failure, pairs may
    /// hold a partial list, so callers must check the result.
    /// </summary>
    protected bool TryMatch<T>(IReadOnlyList<int> ids, IReadOnlyList<T> values, string name,
        Func<T, bool> valid, out List<(int Id, T Value)> pairs) {
        pairs = new();
        if (ids.Count == 0 || values.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{name} requires indices and values."); return false; }
        if (values.Count != 1 && values.Count != ids.Count) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{name} value count must be 1 or match the index count."); return false; }
        if (ids.Any(id => id < 0) || ids.Distinct().Count() != ids.Count) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{name} indices must be unique and non-negative."); return false; }
        for (int i = 0; i < ids.Count; i++) {
            var value = values.Count == 1 ? values[0] : values[i];
            // The reported position is the index position i. When a single value is broadcast, an
            // invalid value fails at position 0.
            if (!valid(value)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{name} value at position {i} is invalid."); return false; }
            pairs.Add((ids[i], value));
        }
        return true;
    }
    protected static DALBENEX_Alg_Geometry.Vector3d ToCore(Point3d value) => new(value.X, value.Y, value.Z);
    protected static DALBENEX_Alg_Geometry.Vector3d ToCore(Vector3d value) => new(value.X, value.Y, value.Z);
    protected static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    protected static bool IsFinite(Point3d value) => IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);
    /// <summary>
    /// A direction must be non-degenerate as well as finite. A vector with a squared length of
    /// 1e-20 or less, such as one of length 1e-11, counts as invalid.
    /// </summary>
    protected static bool IsFinite(Vector3d value) => IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z) && value.SquareLength > 1e-20;
    protected static bool IsFinite(Plane value) => value.IsValid && IsFinite(value.Origin) && IsFinite(value.Normal);
    protected static bool IsFinite(Line value) => value.IsValid && IsFinite(value.From) && IsFinite(value.Direction);
    protected static bool IsFinite(Curve value) => value != null && value.IsValid;
    /// <summary>
    /// Places every derived component in the fourth exposure group of its subcategory.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.quarternary;
}
