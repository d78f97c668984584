/*
 * Turns lists of bars, loads and supports into one assembled analysis frame, and records every
 * input and assembly problem as an error string instead of throwing. SetInputs stores the non-null
 * inputs and then runs Assemble. Assemble gives default ids, merges bar end points that lie within
 * Tolerance into shared vertices, and attaches each load and support to the vertex it acts on.
 * Only when no error has been recorded does it build a BarJointFrame, with free vertices ordered
 * before supported ones, and wrap that frame in a whole-model Cell. The public id lists, sets and
 * lookups stay index-aligned with that frame, and ValidateCellMappings checks the alignment
 * whenever the Cell is built, committed or cloned; CloneForSolve hands solvers a separate copy
 * built by the private copy constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FAF.DataStructure;
using Grasshopper.Kernel;
using Rhino.Geometry;


namespace FAF_kernel;

public class Model
{
    /// <summary>
    /// Bars whose end points are this close or closer are rejected as zero length; this fixed bound
    /// is used for that check instead of Tolerance.
    /// </summary>
    private const double MinLen = 1e-9;

    /// <summary>
    /// Distinct vertex positions in the order they first appear among bar end points. Indices into
    /// this list are "raw" indices, which BuildBarJointFrame later reorders into final indices.
    /// </summary>
    private readonly List<Point3d> _rawVs = new();
    /// <summary>
    /// Parallel to _rawVs and holds "V" plus the raw index. These names stay as the public vertex
    /// ids after reordering, so VIds[0] can be "V3".
    /// </summary>
    private readonly List<string> _rawVIds = new();
    /// <summary>
    /// Holds one raw vertex pair per Bar at the same index as Bars. A bar rejected for invalid or
    /// zero-length ends gets (-1, -1) so the alignment holds.
    /// </summary>
    private readonly List<Tuple<int, int>> _barRawVPairs = new();
    private readonly Dictionary<int, int> _rawToFinalVInd = new();
    /// <summary>
    /// Keyed by the load id after id assignment, so loads that share an id overwrite one another
    /// here.
    /// </summary>
    private readonly Dictionary<string, int> _loadRawVIndById = new();
    private readonly Dictionary<string, int> _supportRawVIndById = new();
    /// <summary>
    /// Null-input errors found by SetInputs. They are kept apart from Errors because Assemble
    /// clears Errors and then copies these back, so calling Assemble again without new inputs still
    /// reports them.
    /// </summary>
    private readonly List<string> _inputErrors = new();

    /// <summary>
    /// Distance within which two points count as one vertex, both for merging bar ends and for
    /// matching loads and supports; Assemble rejects non-finite or non-positive values.
    /// </summary>
    public double Tolerance { get; set; } = 0.0001;

    /// <summary>
    /// One vector per Supp, in Supps order, filled at the end of a successful assembly.
    /// </summary>
    public List<Vector3d> SupportReactions { get; } = new();

    // Backend inputs
    public List<Bar> Bars { get; } = new();
    public List<Load> Loads { get; } = new();
    public List<Supp> Supps { get; } = new();

    // InputInd[i] = index of input i in the corresponding input list.
    public List<int> BarInputInds { get; } = new();
    /// <summary>
    /// Index positions count skipped nulls too. For example, inputs [b0, null, b2] give two stored
    /// Bars with BarInputInds [0, 2].
    /// </summary>
    public List<int> LoadInputInds { get; } = new();
    public List<int> SuppInputInds { get; } = new();

    // Ordered string mappings aligned to Cell.Target / CellProblem mechanics indices.
    public List<string> VIds { get; } = new();
    /// <summary>
    /// One id per Bar in Bars order, including bars rejected during vertex building, so EdgeIds[i]
    /// names frame edge i.
    /// </summary>
    public List<string> EdgeIds { get; } = new();
    /// <summary>
    /// One row per final vertex index, listing the ids of the loads acting there in Loads order;
    /// rows are empty for unloaded vertices.
    /// </summary>
    public List<List<string>> LoadIds { get; } = new();
    /// <summary>
    /// Keyed by final vertex index; its key set must equal the frame's S_fixed keys.
    /// </summary>
    public Dictionary<int, string> SupportIds { get; } = new();

    // Fast lookup from public id to final mechanics index.
    public HashSet<string> VIdSet { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// All id sets and id lookups compare case-insensitively, so "b1" and "B1" are the same id.
    /// </summary>
    public HashSet<string> EdgeIdSet { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> LoadIdSet { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> SupportIdSet { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> VIdToInd { get; } = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When ids are duplicated, the input index of the first occurrence is kept.
    /// </summary>
    public Dictionary<string, int> BarIdToInputInd { get; } = new(
        StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, int> LoadIdToInputInd { get; } = new(
        StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, int> SuppIdToInputInd { get; } = new(
        StringComparer.OrdinalIgnoreCase);

    // Input or assembly diagnostics.
    public List<string> Errors { get; } = new();

    /// <summary>
    /// Leaves the model unassembled; IsValid stays false until inputs are set because Cell is null.
    /// </summary>
    public Model()
    {
    }

    public Model(
        IEnumerable<Bar> bars,
        IEnumerable<Load>? loads = null,
        IEnumerable<Supp>? supps = null,
        double tolerance = 0.0001)
    {
        Tolerance = tolerance;
        SetInputs(bars, loads, supps);
    }

    /// <summary>
    /// Copies each collection into new containers owned by the clone, so adding to or removing from
    /// the clone's lists and dictionaries leaves the source unchanged. Bars, loads and supports are
    /// taken through their own Copy methods.
    /// </summary>
    private Model(Model source)
    {
        Tolerance = source.Tolerance;
        // Carrying Revision over lets the clone report the revision of the state it was copied
        // from.
        Revision = source.Revision;
        Bars.AddRange(source.Bars.Select(item => item.Copy()));
        Loads.AddRange(source.Loads.Select(item => item.Copy()));
        Supps.AddRange(source.Supps.Select(item => item.Copy()));
        BarInputInds.AddRange(source.BarInputInds);
        LoadInputInds.AddRange(source.LoadInputInds);
        SuppInputInds.AddRange(source.SuppInputInds);

        _rawVs.AddRange(source._rawVs.Select(point => new Point3d(point)));
        _rawVIds.AddRange(source._rawVIds);
        _barRawVPairs.AddRange(source._barRawVPairs.Select(pair =>
            Tuple.Create(pair.Item1, pair.Item2)));
        CopyDictionary(source._rawToFinalVInd, _rawToFinalVInd);
        CopyDictionary(source._loadRawVIndById, _loadRawVIndById);
        CopyDictionary(source._supportRawVIndById, _supportRawVIndById);
        _inputErrors.AddRange(source._inputErrors);
        VIds.AddRange(source.VIds);
        EdgeIds.AddRange(source.EdgeIds);
        LoadIds.AddRange(source.LoadIds.Select(row => new List<string>(row)));
        CopyDictionary(source.SupportIds, SupportIds);
        VIdSet.UnionWith(source.VIdSet);
        EdgeIdSet.UnionWith(source.EdgeIdSet);
        LoadIdSet.UnionWith(source.LoadIdSet);
        SupportIdSet.UnionWith(source.SupportIdSet);
        CopyDictionary(source.VIdToInd, VIdToInd);
        CopyDictionary(source.BarIdToInputInd, BarIdToInputInd);
        CopyDictionary(source.LoadIdToInputInd, LoadIdToInputInd);
        CopyDictionary(source.SuppIdToInputInd, SuppIdToInputInd);
        Errors.AddRange(source.Errors);
        SupportReactions.AddRange(source.SupportReactions.Select(reaction => new Vector3d(reaction)));
        Cell = source.Cell == null ? null : CloneCell(source.Cell);
    }

    /// <summary>Canonical structure decomposition for the complete backend model.</summary>
    public QuotientGraph.Cell<BarJointFrame>? Cell { get; private set; }

    /// <summary>Alias for the Cell problem frame.</summary>
    public BarJointFrame? Frame => Cell?.CellProblem;

    /// <summary>Monotonic counter incremented after assembly or coherent Cell-problem changes.</summary>
    public long Revision { get; private set; }

    /// <summary>
    /// True only after an assembly that recorded no errors and built a Cell whose CellProblem is
    /// non-null.
    /// </summary>
    public bool IsValid => Errors.Count == 0 && Cell != null && Frame != null;

    // ------------------------------------------------------------------
    // Public workflow
    // ------------------------------------------------------------------

    public void SetInputs(
        IEnumerable<Bar> bars,
        IEnumerable<Load>? loads = null,
        IEnumerable<Supp>? supps = null)
    {
        // Inputs are replaced wholesale, not merged with the previous set.
        ClearInputs();
        AddBars(bars);
        AddLoads(loads);
        AddSupps(supps);
        Assemble();
    }

    /// <summary>
    /// Rebuilds all derived state from the stored Bars, Loads and Supps, so it can be called again
    /// after those lists are edited in place. The steps must run in this order: ids are needed for
    /// error text and lookups, vertices must exist before loads and supports can match them, and
    /// the frame is built last.
    /// </summary>
    public void Assemble()
    {
        ClearAssembly();
        Errors.AddRange(_inputErrors);

        // NaN, infinity, zero and negative tolerances stop assembly before any ids are assigned,
        // so every id list stays empty.
        if (!IsFinite(Tolerance) || Tolerance <= 0.0)
        {
            Errors.Add("Model tolerance must be finite and greater than 0.");
            return;
        }

        // Ids are assigned before the bar-count check, so loads and supports still receive ids and
        // duplicate reports even when there are no bars.
        AssignBarIds();
        AssignLoadIds();
        AssignSupportIds();

        if (Bars.Count == 0)
        {
            Errors.Add("Model requires at least one Bar.");
            return;
        }

        BuildVsAndEdges();
        MatchLoadsToVs();
        MatchSupportsToVs();
        // This step does nothing when any earlier step recorded an error, which leaves Cell null
        // and IsValid false.
        BuildBarJointFrame();
    }

    /// <summary>Returns an isolated, validated copy of the model for solvers running off the UI thread.</summary>
    internal Model CloneForSolve()
    {
        // The exception message is every error joined by newlines; it can be empty when Errors is
        // empty but the Cell or Frame is missing.
        if (!IsValid || Cell == null)
        {
            throw new InvalidOperationException(BuildErrorText());
        }

        Model clone = new(this);
        // Checking the clone confirms that the copied Cell still lines up with the copied id lists
        // before a solver uses it.
        clone.ValidateCellMappings();
        return clone;
    }

    /// <summary>Validates a coherent public Cell update and makes it visible to transforms and solvers.</summary>
    internal void CommitCellProblemChange()
    {
        // Throws before the increment, so Revision advances only for a state whose mappings line
        // up.
        ValidateCellMappings();
        Revision++;
    }

    /// <summary>
    /// Each error becomes a separate Error-level runtime message on the component.
    /// </summary>
    public void ReportErrorsTo(GH_Component component)
    {
        if (component is null)
        {
            throw new ArgumentNullException(nameof(component));
        }

        foreach (string error in Errors)
        {
            component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
        }
    }

    public override string ToString()
    {
        StringBuilder sb = new();

        sb.AppendLine("FAF Model");
        // The scientific format prints the default 0.0001 as "1E-4".
        sb.AppendLine($"Tolerance: {Tolerance:0.###E+0}");
        sb.AppendLine($"Valid: {IsValid}");
        sb.AppendLine();

        sb.AppendLine("Counts");
        sb.AppendLine($"  Vs: {VIds.Count}");
        sb.AppendLine($"  Bars/Edges: {Bars.Count}");
        sb.AppendLine($"  Loads: {Loads.Count}");
        sb.AppendLine($"  Supports: {Supps.Count}");
        sb.AppendLine();

        AppendVs(sb);
        AppendBars(sb);
        AppendLoads(sb);
        AppendSupports(sb);

        if (Errors.Count > 0)
        {
            sb.AppendLine("Errors");
            foreach (string error in Errors)
            {
                sb.AppendLine($"  - {error}");
            }
        }

        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // Input storage and ID assignment
    // ------------------------------------------------------------------

    private void ClearInputs()
    {
        // Only input state is cleared here; Assemble clears the derived state itself through
        // ClearAssembly.
        _inputErrors.Clear();
        Bars.Clear();
        Loads.Clear();
        Supps.Clear();
        BarInputInds.Clear();
        LoadInputInds.Clear();
        SuppInputInds.Clear();
    }

    /// <summary>
    /// Resets everything Assemble derives, including Cell, so a failed re-assembly cannot leave an
    /// earlier Cell in place.
    /// </summary>
    private void ClearAssembly()
    {
        Errors.Clear();
        Cell = null;
        SupportReactions.Clear();
        _rawVs.Clear();
        _rawVIds.Clear();
        _barRawVPairs.Clear();
        _rawToFinalVInd.Clear();
        _loadRawVIndById.Clear();
        _supportRawVIndById.Clear();

        VIds.Clear();
        EdgeIds.Clear();
        LoadIds.Clear();
        SupportIds.Clear();
        VIdSet.Clear();
        EdgeIdSet.Clear();
        LoadIdSet.Clear();
        SupportIdSet.Clear();
        VIdToInd.Clear();
        BarIdToInputInd.Clear();
        LoadIdToInputInd.Clear();
        SuppIdToInputInd.Clear();
    }

    /// <summary>
    /// inputInd advances for null entries too, so error messages and InputInds refer to positions
    /// in the caller's sequence.
    /// </summary>
    private void AddBars(IEnumerable<Bar>? bars)
    {
        if (bars == null)
        {
            return;
        }

        int inputInd = 0;
        foreach (Bar bar in bars)
        {
            if (bar == null)
            {
                _inputErrors.Add($"Bar input ind {inputInd} is null.");
                inputInd++;
                continue;
            }

            // Id assignment and the later PointInd writes act on the object returned by Copy.
            Bars.Add(bar.Copy());
            BarInputInds.Add(inputInd);
            inputInd++;
        }
    }

    private void AddLoads(IEnumerable<Load>? loads)
    {
        if (loads == null)
        {
            return;
        }

        int inputInd = 0;
        foreach (Load load in loads)
        {
            if (load == null)
            {
                _inputErrors.Add($"Load input ind {inputInd} is null.");
                inputInd++;
                continue;
            }

            Loads.Add(load.Copy());
            LoadInputInds.Add(inputInd);
            inputInd++;
        }
    }

    private void AddSupps(IEnumerable<Supp>? supps)
    {
        if (supps == null)
        {
            return;
        }

        int inputInd = 0;
        foreach (Supp supp in supps)
        {
            if (supp == null)
            {
                _inputErrors.Add($"Supp input ind {inputInd} is null.");
                inputInd++;
                continue;
            }

            Supps.Add(supp.Copy());
            SuppInputInds.Add(inputInd);
            inputInd++;
        }
    }

    /// <summary>
    /// Only bars pass orderedIds, so EdgeIds is the one ordered id list filled here; loads and
    /// supports are ordered later by vertex.
    /// </summary>
    private void AssignBarIds()
    {
        AssignIds(
            count: Bars.Count,
            elementName: "Bar",
            prefix: "B",
            getId: ind => Bars[ind].Id,
            setId: (ind, id) => Bars[ind].Id = id,
            inputInds: BarInputInds,
            orderedIds: EdgeIds,
            idSet: EdgeIdSet,
            idToInputInd: BarIdToInputInd);
    }

    private void AssignLoadIds()
    {
        AssignIds(
            count: Loads.Count,
            elementName: "Load",
            prefix: "L",
            getId: ind => Loads[ind].Id,
            setId: (ind, id) => Loads[ind].Id = id,
            inputInds: LoadInputInds,
            orderedIds: null,
            idSet: LoadIdSet,
            idToInputInd: LoadIdToInputInd);
    }

    private void AssignSupportIds()
    {
        AssignIds(
            count: Supps.Count,
            elementName: "Supp",
            prefix: "S",
            getId: ind => Supps[ind].Id,
            setId: (ind, id) => Supps[ind].Id = id,
            inputInds: SuppInputInds,
            orderedIds: null,
            idSet: SupportIdSet,
            idToInputInd: SuppIdToInputInd);
    }

    /// <summary>
    /// Works in two passes: the first collects custom ids to report duplicates and reserve them,
    /// and the second writes the final id back to every element and fills the lookups.
    /// </summary>
    private void AssignIds(
        int count,
        string elementName,
        string prefix,
        Func<int, string> getId,
        Action<int, string> setId,
        List<int> inputInds,
        List<string>? orderedIds,
        HashSet<string> idSet,
        Dictionary<string, int> idToInputInd)
    {
        // Maps each custom id to every input index that uses it.
        Dictionary<string, List<int>> customIdCounts = new(StringComparer.OrdinalIgnoreCase);
        for (int ind = 0; ind < count; ind++)
        {
            // Trimming means " B1 " and "B1" are stored as the same id.
            string id = CleanId(getId(ind));
            // Null, blank or "Default" ids in any letter case are left for generation in the
            // second pass.
            if (IsDefaultId(id))
            {
                continue;
            }

            if (!customIdCounts.ContainsKey(id))
            {
                customIdCounts[id] = new List<int>();
            }

            customIdCounts[id].Add(inputInds[ind]);
        }

        // Duplicates are only reported; the elements keep their shared id, and that error later
        // stops the frame from being built. For example, two bars named "A" at inputs 0 and 3 give
        // "Duplicate Bar id 'A' at input inds 0, 3."
        foreach (var pair in customIdCounts.Where(pair => pair.Value.Count > 1))
        {
            Errors.Add(
                $"Duplicate {elementName} id '{pair.Key}' at input inds " +
                $"{string.Join(", ", pair.Value)}.");
        }

        // One counter is shared by all generated ids of this element type, so generated numbers
        // rise through the list.
        int next = 0;

        for (int ind = 0; ind < count; ind++)
        {
            string id = CleanId(getId(ind));

            if (IsDefaultId(id))
            {
                // Generated ids skip ones already assigned and any custom id used anywhere in the
                // list. For example, bar ids [Default, "B0", Default] become B1, B0, B2, because
                // B0 is reserved before the first default is filled.
                id = NextDefaultId(prefix, idSet, customIdCounts.Keys, ref next);
                setId(ind, id);
            }
            else
            {
                // Writes the trimmed form back so stored ids match the keys in the lookups.
                setId(ind, id);
            }

            orderedIds?.Add(id);
            idSet.Add(id);

            // Keeps the first input index when an id repeats.
            if (!idToInputInd.ContainsKey(id))
            {
                idToInputInd[id] = inputInds[ind];
            }
        }
    }

    private void BuildVsAndEdges()
    {
        // Maps each unordered vertex pair to labels of the bars lying on it; ordinal comparison is
        // enough because the keys are generated.
        Dictionary<string, List<string>> edgeKeys = new(StringComparer.Ordinal);
        Dictionary<int, int> rawDegrees = new();
        for (int ind = 0; ind < Bars.Count; ind++)
        {
            Bar bar = Bars[ind];
            int inputInd = BarInputInds[ind];

            // Point3d.IsValid is false for unset or non-finite coordinates.
            if (!bar.StartPoint.IsValid || !bar.EndPoint.IsValid)
            {
                Errors.Add(
                    $"Bar '{bar.Id}' at input ind {inputInd} has invalid end points.");
                _barRawVPairs.Add(Tuple.Create(-1, -1));
                continue;
            }

            if (bar.StartPoint.DistanceTo(bar.EndPoint) <= MinLen)
            {
                Errors.Add(
                    $"Bar '{bar.Id}' at input ind {inputInd} has zero len.");
                _barRawVPairs.Add(Tuple.Create(-1, -1));
                continue;
            }

            // The start point is matched before the end point, so raw indices follow first
            // appearance. For example, bars (0,0,0)-(1,0,0) and (1,0,0)-(1,1,0) produce V0, V1 and
            // V2, with the second bar reusing V1.
            int startRawInd = GetOrAddRawV(bar.StartPoint);
            int endRawInd = GetOrAddRawV(bar.EndPoint);
            _barRawVPairs.Add(Tuple.Create(startRawInd, endRawInd));
            AddDegree(rawDegrees, startRawInd);
            AddDegree(rawDegrees, endRawInd);

            // EdgeKey sorts the two indices, so a bar and its reverse share a key and are reported
            // as coincident.
            string edgeKey = EdgeKey(startRawInd, endRawInd);
            string barLabel = $"{bar.Id}(input {inputInd})";
            if (!edgeKeys.ContainsKey(edgeKey))
            {
                edgeKeys[edgeKey] = new List<string>();
            }

            edgeKeys[edgeKey].Add(barLabel);
        }

        foreach (var pair in edgeKeys.Where(pair => pair.Value.Count > 1))
        {
            Errors.Add(
                $"Coincident Bar edge {pair.Key}: " +
                $"{string.Join(", ", pair.Value)}.");
        }

        // A single bar is exempt, because its two ends always have degree 1.
        if (Bars.Count > 1)
        {
            for (int barInd = 0; barInd < _barRawVPairs.Count; barInd++)
            {
                Tuple<int, int> pair = _barRawVPairs[barInd];
                if (pair.Item1 < 0 || pair.Item2 < 0)
                {
                    continue;
                }

                // Both ends having degree 1 means neither end is shared with another bar. For
                // example, with bars V0-V1, V1-V2 and V3-V4, only the V3-V4 bar is reported.
                if (rawDegrees[pair.Item1] == 1 && rawDegrees[pair.Item2] == 1)
                {
                    Errors.Add(
                        $"Discrete Bar '{Bars[barInd].Id}' at input ind " +
                        $"{BarInputInds[barInd]} is not connected to any other Bar.");
                }
            }
        }
    }

    private void MatchLoadsToVs()
    {
        for (int ind = 0; ind < Loads.Count; ind++)
        {
            Load load = Loads[ind];
            int inputInd = LoadInputInds[ind];

            if (!load.ActingPoint.IsValid)
            {
                Errors.Add(
                    $"Load '{load.Id}' at input ind {inputInd} has " +
                    "an invalid acting point.");
                continue;
            }

            if (!load.Direction.IsValid)
            {
                Errors.Add(
                    $"Load '{load.Id}' at input ind {inputInd} has " +
                    "an invalid direction.");
                continue;
            }

            // MatchRawV returns the first vertex in raw order within Tolerance, or -1 when none is
            // close enough.
            int rawVInd = MatchRawV(load.ActingPoint);
            if (rawVInd < 0)
            {
                Errors.Add(
                    $"Load '{load.Id}' at input ind {inputInd} " +
                    "does not act on any structure v.");
                continue;
            }

            // Only loads that matched reach this lookup, and BuildBarJointFrame relies on every
            // load being present, which holds because every skip above also adds an error.
            _loadRawVIndById[load.Id] = rawVInd;
        }
    }

    private void MatchSupportsToVs()
    {
        // Collects the support labels per raw vertex so that two supports on one vertex are
        // reported even when their ids differ.
        Dictionary<int, List<string>> supportsByRawV = new();
        for (int ind = 0; ind < Supps.Count; ind++)
        {
            Supp supp = Supps[ind];
            int inputInd = SuppInputInds[ind];

            if (!supp.ActingPoint.IsValid)
            {
                Errors.Add(
                    $"Supp '{supp.Id}' at input ind {inputInd} has " +
                    "an invalid acting point.");
                continue;
            }

            int rawVInd = MatchRawV(supp.ActingPoint);
            if (rawVInd < 0)
            {
                Errors.Add(
                    $"Supp '{supp.Id}' at input ind {inputInd} " +
                    "does not act on any structure v.");
                continue;
            }

            _supportRawVIndById[supp.Id] = rawVInd;
            if (!supportsByRawV.ContainsKey(rawVInd))
            {
                supportsByRawV[rawVInd] = new List<string>();
            }

            supportsByRawV[rawVInd].Add($"{supp.Id}(input {inputInd})");
        }

        foreach (var pair in supportsByRawV.Where(pair => pair.Value.Count > 1))
        {
            Errors.Add(
                $"Duplicate Supp at v '{_rawVIds[pair.Key]}': " +
                $"{string.Join(", ", pair.Value)}.");
        }
    }

    private void BuildBarJointFrame()
    {
        // Every failure in the earlier steps adds to Errors. Past this guard, every bar therefore
        // has a valid vertex pair, every load and support is in its lookup, and ids are unique;
        // the unchecked indexing below depends on that.
        if (Errors.Count > 0)
        {
            return;
        }

        // Vertices with a support go after all free vertices, and each group keeps its raw order.
        // For example, raw V0, V1, V2 with a support at V1 are ordered [0, 2, 1], so V1 gets final
        // index 2 and freeCount is 2.
        HashSet<int> fixedRawInds = new(_supportRawVIndById.Values);
        List<int> freeRawInds = Enumerable
            .Range(0, _rawVs.Count)
            .Where(ind => !fixedRawInds.Contains(ind))
            .ToList();
        List<int> fixedRawIndList = Enumerable
            .Range(0, _rawVs.Count)
            .Where(fixedRawInds.Contains)
            .ToList();
        List<int> orderedRawInds = freeRawInds.Concat(fixedRawIndList).ToList();

        for (int finalInd = 0; finalInd < orderedRawInds.Count; finalInd++)
        {
            int rawInd = orderedRawInds[finalInd];
            // Loads, supports and the frame all use final indices, so this mapping translates
            // every raw index recorded earlier.
            _rawToFinalVInd[rawInd] = finalInd;
            string id = _rawVIds[rawInd];
            VIds.Add(id);
            VIdSet.Add(id);
            VIdToInd[id] = finalInd;
        }

        List<Point3d> V_all = orderedRawInds
            .Select(rawInd => new Point3d(_rawVs[rawInd]))
            .ToList();

        // Edge i is built from Bar i, so frame edge indices match Bars and EdgeIds.
        List<Line> EdgeLns = new();
        List<double> EdgeFs = new();
        for (int barInd = 0; barInd < Bars.Count; barInd++)
        {
            Tuple<int, int> pair = _barRawVPairs[barInd];
            EdgeLns.Add(new Line(
                _rawVs[pair.Item1],
                _rawVs[pair.Item2]));
            EdgeFs.Add(Bars[barInd].Force);
        }

        // One load list per final vertex, empty where no load acts, so LoadVecs has the same
        // length as V_all.
        List<List<Vector3d>> LoadVecs = V_all
            .Select(_ => new List<Vector3d>())
            .ToList();
        List<List<string>> LoadRowIds = V_all
            .Select(_ => new List<string>())
            .ToList();

        foreach (Load load in Loads)
        {
            int rawInd = _loadRawVIndById[load.Id];
            int finalInd = _rawToFinalVInd[rawInd];
            // Stores the final vertex index on the stored load so callers can find its frame row.
            load.PointInd = finalInd;
            LoadVecs[finalInd].Add(load.LoadVector);
            LoadRowIds[finalInd].Add(load.Id);
        }

        Dictionary<int, bool[]> S_fixed = new();
        Dictionary<int, string> SupportRowIds = new();
        foreach (Supp supp in Supps)
        {
            int rawInd = _supportRawVIndById[supp.Id];
            int finalInd = _rawToFinalVInd[rawInd];
            supp.PointInd = finalInd;
            // Keyed by final index; duplicate supports on a vertex can't reach here because they
            // were reported as errors.
            S_fixed[finalInd] = supp.Constraints;
            SupportRowIds[finalInd] = supp.Id;
        }

        BarJointFrame frame = new(
            vAll: V_all,
            freeCount: freeRawInds.Count,
            edgeLns: EdgeLns,
            edgeFs: EdgeFs,
            loadVecs: LoadVecs,
            sFixed: S_fixed,
            tol: Tolerance);

        // Row copies mean later edits to LoadIds do not reach the lists used while building.
        LoadIds.AddRange(LoadRowIds.Select(row => new List<string>(row)));
        foreach (var pair in SupportRowIds)
        {
            SupportIds[pair.Key] = pair.Value;
        }
        // Validation and the revision bump follow creation so a newly built Cell is checked and
        // marked as a new state before reactions are cached.
        Cell = CreateWholeModelCell(frame);
        ValidateCellMappings();
        Revision++;
        CacheSupportReactions();
    }

    /// <summary>
    /// The whole-model Cell has identity mappings: global and local vertex and edge indices are the
    /// same numbers, from 0 up to the counts in the frame.
    /// </summary>
    private static QuotientGraph.Cell<BarJointFrame> CreateWholeModelCell(BarJointFrame frame)
    {
        QuotientGraph.Cell<BarJointFrame> cell = new(
            frame,
            Enumerable.Range(0, frame.V_all.Count),
            id: "FAF-Model");
        cell.V_glo = Enumerable.Range(0, frame.V_all.Count).ToList();
        cell.V_GloToLoc = cell.V_glo
            .Select((global, local) => new { global, local })
            .ToDictionary(pair => pair.global, pair => pair.local);
        cell.E_glo = Enumerable.Range(0, frame.EdgeLns.Count).ToList();
        cell.E_GloToLoc = cell.E_glo
            .Select((global, local) => new { global, local })
            .ToDictionary(pair => pair.global, pair => pair.local);
        return cell;
    }

    private static QuotientGraph.Cell<BarJointFrame> CloneCell(
        QuotientGraph.Cell<BarJointFrame> source)
    {
        // Shared Target and CellProblem objects stay shared in the clone, so changes through one
        // remain visible through the other.
        bool sharedTargetAndProblem = object.ReferenceEquals(
            source.Target,
            source.CellProblem);
        BarJointFrame targetClone = CloneFrame(source.Target);
        BarJointFrame problemClone = sharedTargetAndProblem
            ? targetClone
            : CloneFrame(source.CellProblem);

        QuotientGraph.Cell<BarJointFrame> cell = new(
            targetClone,
            source.V_int_glo,
            source.Id)
        {
            CellProblem = problemClone,
            V_int_glo = new HashSet<int>(source.V_int_glo),
            V_ext_glo = new HashSet<int>(source.V_ext_glo),
            V_glo = new List<int>(source.V_glo),
            E_int_glo = new HashSet<int>(source.E_int_glo),
            E_ext_glo = new HashSet<int>(source.E_ext_glo),
            E_glo = new List<int>(source.E_glo),
            V_GloToLoc = new Dictionary<int, int>(source.V_GloToLoc),
            E_GloToLoc = new Dictionary<int, int>(source.E_GloToLoc),
            Adj_cell_glo = CloneAdjacency(source.Adj_cell_glo)
        };

        return cell;
    }

    /// <summary>
    /// Rebuilds a frame from the source's constructor inputs, using the size of V_free as the
    /// free-vertex count.
    /// </summary>
    private static BarJointFrame CloneFrame(BarJointFrame source)
        => new(
            source.V_all,
            source.V_free.Count,
            source.EdgeLns,
            source.EdgeFs,
            source.LoadVecs,
            source.S_fixed,
            source.Tolerance);

    /// <summary>
    /// New outer and inner dictionaries and new sets are built, so membership edits on the clone
    /// stay out of the source.
    /// </summary>
    private static Dictionary<int, Dictionary<int, HashSet<int>>> CloneAdjacency(
        Dictionary<int, Dictionary<int, HashSet<int>>> source)
        => source.ToDictionary(
            outer => outer.Key,
            outer => outer.Value.ToDictionary(
                inner => inner.Key,
                inner => new HashSet<int>(inner.Value)));

    /// <summary>
    /// Add throws on a key the destination already holds, so callers pass empty destinations; the
    /// destination keeps its own comparer, such as the case-insensitive one on VIdToInd.
    /// </summary>
    private static void CopyDictionary<TKey, TValue>(
        IEnumerable<KeyValuePair<TKey, TValue>> source,
        IDictionary<TKey, TValue> destination)
        where TKey : notnull
    {
        foreach (KeyValuePair<TKey, TValue> pair in source)
        {
            destination.Add(pair.Key, pair.Value);
        }
    }

    /// <summary>
    /// Each check compares counts or key sets and throws InvalidOperationException on the first
    /// mismatch found.
    /// </summary>
    private void ValidateCellMappings()
    {
        // Structural consistency invariant only; geometric staleness cannot be detected.
        if (Cell == null)
        {
            throw new InvalidOperationException("Model has no analysis Cell.");
        }

        BarJointFrame target = Cell.Target;
        BarJointFrame problem = Cell.CellProblem;

        if (target.V_all.Count != VIds.Count)
        {
            throw new InvalidOperationException(
                "Model VIds do not align with Cell.Target vertices.");
        }

        if (target.EdgeLns.Count != EdgeIds.Count)
        {
            throw new InvalidOperationException(
                "Model EdgeIds do not align with Cell.Target edges.");
        }

        if (target.LoadVecs.Count != LoadIds.Count)
        {
            throw new InvalidOperationException(
                "Model LoadIds do not align with Cell.Target load rows.");
        }

        for (int ind = 0; ind < target.LoadVecs.Count; ind++)
        {
            if (target.LoadVecs[ind].Count != LoadIds[ind].Count)
            {
                throw new InvalidOperationException(
                    $"Model LoadIds at global vertex {ind} do not align with Cell.Target loads.");
            }
        }

        // Every supported vertex must have exactly one support id, and no id may be left without a
        // supported vertex.
        if (!target.S_fixed.Keys.ToHashSet().SetEquals(SupportIds.Keys))
        {
            throw new InvalidOperationException(
                "Model SupportIds do not align with Cell.Target supports.");
        }

        // CellProblem is local to the Cell, so its sizes are checked against the Cell's
        // local-to-global lists, not against Target.
        if (problem.V_all.Count != Cell.V_glo.Count ||
            problem.EdgeLns.Count != Cell.E_glo.Count)
        {
            throw new InvalidOperationException(
                "CellProblem local mechanics do not align with the Cell local-to-global mappings.");
        }

        // Every local-to-global entry must point inside Target's vertex and edge ranges.
        if (Cell.V_glo.Any(index => index < 0 || index >= target.V_all.Count) ||
            Cell.E_glo.Any(index => index < 0 || index >= target.EdgeLns.Count))
        {
            throw new InvalidOperationException(
                "Cell contains an out-of-range global index mapping.");
        }
    }

    /// <summary>
    /// Sums forces per raw vertex, then treats each support reaction as the negative of its
    /// vertex's sum. For example, a bar from (0,0,0) to (2,0,0) with Force 3 adds (3,0,0) at the
    /// start and (-3,0,0) at the end; a fully fixed support at the end with no load then gets
    /// (3,0,0).
    /// </summary>
    private void CacheSupportReactions()
    {
        Vector3d[] nodalForce = new Vector3d[_rawVs.Count];

        for (int barInd = 0; barInd < Bars.Count; barInd++)
        {
            Tuple<int, int> pair = _barRawVPairs[barInd];
            double force = Bars[barInd].Force;

            // Rejected bars and non-finite forces contribute nothing to the sums.
            if (pair.Item1 < 0 || pair.Item2 < 0 || !IsFinite(force))
            {
                continue;
            }

            Vector3d axis = _rawVs[pair.Item2] - _rawVs[pair.Item1];
            // Unitize returns false for a zero-length axis, and such a bar is skipped.
            if (!axis.Unitize())
            {
                continue;
            }

            Vector3d internalForce = axis * force;
            nodalForce[pair.Item1] += internalForce;
            nodalForce[pair.Item2] -= internalForce;
        }

        foreach (Load load in Loads)
        {
            int rawInd = _loadRawVIndById[load.Id];
            Vector3d externalForce = load.LoadVector;

            // Invalid load vectors are left out of the sums.
            if (externalForce.IsValid)
            {
                nodalForce[rawInd] += externalForce;
            }
        }

        foreach (Supp supp in Supps)
        {
            int rawInd = _supportRawVIndById[supp.Id];
            bool[] dof = supp.Constraints;
            Vector3d reactionForce = -nodalForce[rawInd];

            // Components that the support does not constrain are reported as 0; this reads the
            // first three Constraints entries as X, Y and Z.
            SupportReactions.Add(new Vector3d(
                dof[0] ? reactionForce.X : 0.0,
                dof[1] ? reactionForce.Y : 0.0,
                dof[2] ? reactionForce.Z : 0.0));
        }
    }

    /// <summary>
    /// Returns the index of an existing vertex within Tolerance when there is one, so nearby bar
    /// ends share a vertex; otherwise the point is added and named "V" plus its raw index.
    /// </summary>
    private int GetOrAddRawV(Point3d point)
    {
        int existingInd = MatchRawV(point);
        if (existingInd >= 0)
        {
            return existingInd;
        }

        int rawInd = _rawVs.Count;
        _rawVs.Add(new Point3d(point));
        _rawVIds.Add($"V{rawInd}");
        return rawInd;
    }

    /// <summary>
    /// Linear scan, so each lookup costs time proportional to the current vertex count.
    /// </summary>
    private int MatchRawV(Point3d point)
    {
        for (int ind = 0; ind < _rawVs.Count; ind++)
        {
            if (point.DistanceTo(_rawVs[ind]) <= Tolerance)
            {
                return ind;
            }
        }

        return -1;
    }

    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    private static void AddDegree(Dictionary<int, int> degrees, int v)
    {
        if (!degrees.ContainsKey(v))
        {
            degrees[v] = 0;
        }

        degrees[v]++;
    }

    private static string EdgeKey(int a, int b)
    {
        int low = Math.Min(a, b);
        int high = Math.Max(a, b);
        return $"V{low}-V{high}";
    }

    private static string CleanId(string? id)
        => id == null ? string.Empty : id.Trim();

    /// <summary>
    /// Shared by both passes of AssignIds to tell generated ids from custom ones.
    /// </summary>
    private static bool IsDefaultId(string? id)
        => string.IsNullOrWhiteSpace(id) || string.Equals(id, "Default", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The reserved set is rebuilt on every call, and the loop ends because next grows while both
    /// sets stay finite.
    /// </summary>
    private static string NextDefaultId(
        string prefix,
        HashSet<string> assignedIds,
        IEnumerable<string> reservedIds,
        ref int next)
    {
        HashSet<string> reservedIdSet = new(reservedIds, StringComparer.OrdinalIgnoreCase);

        while (true)
        {
            string id = $"{prefix}{next}";
            next++;

            if (!assignedIds.Contains(id) && !reservedIdSet.Contains(id))
            {
                return id;
            }
        }
    }

    private string BuildErrorText()
    {
        return string.Join(Environment.NewLine, Errors);
    }

    /// <summary>
    /// VIds is filled only when the frame was built, so the empty case covers every failed
    /// assembly.
    /// </summary>
    private void AppendVs(StringBuilder sb)
    {
        sb.AppendLine("Vs");

        if (VIds.Count == 0)
        {
            sb.AppendLine("  <none>");
            sb.AppendLine();
            return;
        }

        for (int ind = 0; ind < VIds.Count; ind++)
        {
            string id = VIds[ind];
            int structInd = VIdToInd[id];
            Point3d point = Frame == null
                ? Point3d.Unset
                : Frame.V_all[structInd];
            sb.AppendLine(
                $"  {structInd}: {id} " +
                $"({point.X:0.###}, {point.Y:0.###}, {point.Z:0.###})");
        }

        sb.AppendLine();
    }

    private void AppendBars(StringBuilder sb)
    {
        sb.AppendLine("Bars / Edges");

        if (Bars.Count == 0)
        {
            sb.AppendLine("  <none>");
            sb.AppendLine();
            return;
        }

        for (int ind = 0; ind < Bars.Count; ind++)
        {
            string edgeText = "-";
            // Prints "-" for rejected bars, and also when vertex building never ran, such as after
            // a bad tolerance when _barRawVPairs is empty.
            if (ind < _barRawVPairs.Count && _barRawVPairs[ind].Item1 >= 0)
            {
                Tuple<int, int> pair = _barRawVPairs[ind];
                edgeText = $"{_rawVIds[pair.Item1]}-{_rawVIds[pair.Item2]}";
            }

            sb.AppendLine(
                $"  {ind}: {Bars[ind].Id} input={BarInputInds[ind]}, " +
                $"edge={edgeText}, F={Bars[ind].Force:0.###}");
        }

        sb.AppendLine();
    }

    private void AppendLoads(StringBuilder sb)
    {
        sb.AppendLine("Loads");

        if (Loads.Count == 0)
        {
            sb.AppendLine("  <none>");
            sb.AppendLine();
            return;
        }

        for (int ind = 0; ind < Loads.Count; ind++)
        {
            Load load = Loads[ind];
            // Loads that did not match a vertex show "-".
            string vText = _loadRawVIndById.ContainsKey(load.Id)
                ? _rawVIds[_loadRawVIndById[load.Id]]
                : "-";

            sb.AppendLine(
                $"  {ind}: {load.Id} input={LoadInputInds[ind]}, " +
                $"v={vText}, vector={FormatVector(load.LoadVector)}");
        }

        sb.AppendLine();
    }

    private void AppendSupports(StringBuilder sb)
    {
        sb.AppendLine("Supports");

        if (Supps.Count == 0)
        {
            sb.AppendLine("  <none>");
            sb.AppendLine();
            return;
        }

        for (int ind = 0; ind < Supps.Count; ind++)
        {
            Supp supp = Supps[ind];
            string vText = _supportRawVIndById.ContainsKey(supp.Id)
                ? _rawVIds[_supportRawVIndById[supp.Id]]
                : "-";

            sb.AppendLine(
                $"  {ind}: {supp.Id} input={SuppInputInds[ind]}, " +
                $"v={vText}, dof={FormatDof(supp.Constraints)}");
        }

        sb.AppendLine();
    }

    private static string FormatVector(Vector3d vector)
        => $"({vector.X:0.###}, {vector.Y:0.###}, {vector.Z:0.###})";

    /// <summary>
    /// Writes one digit per constraint; for example, [true, false, true] becomes "101".
    /// </summary>
    private static string FormatDof(bool[] dof)
        => string.Join(string.Empty, Array.ConvertAll(dof, item => item ? "1" : "0"));
}
