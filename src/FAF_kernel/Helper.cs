/*
 * Checks an input list's length against a reference count, then picks each element's value by
 * index, so that one value can be shared by all elements or one can be given per element. The
 * Check methods post an error on the component and return false; indexing by ind stays in range
 * only when the count matched the target count.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;

namespace FAF_kernel;

public static class Helper
{
    /// <summary>
    /// Optional lists may be empty, shared or per element: with targetCount 5, counts 0, 1 and 5
    /// pass.
    /// </summary>
    public static bool IsOptionalCountValid(int count, int targetCount)
    {
        return count is 0 or 1 || count == targetCount;
    }

    public static bool IsRequiredCountValid(int count, int targetCount)
    {
        return count == 1 || count == targetCount;
    }

    public static string OptionalCountError(string name, int count, string targetName, int targetCount)
    {
        return $"{name} count must be 0, 1, or match {targetName} count. {name}: {count}, {targetName}: {targetCount}.";
    }

    public static string RequiredCountError(string name, int count, string targetName, int targetCount)
    {
        return $"{name} count must be 1 or match {targetName} count. {name}: {count}, {targetName}: {targetCount}.";
    }

    public static bool CheckOptionalCount(GH_Component component, string name, int count, string targetName, int targetCount)
    {
        if (IsOptionalCountValid(count, targetCount)) return true;
        component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, OptionalCountError(name, count, targetName, targetCount));
        return false;
    }

    public static bool CheckRequiredCount(GH_Component component, string name, int count, string targetName, int targetCount)
    {
        if (IsRequiredCountValid(count, targetCount)) return true;
        component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, RequiredCountError(name, count, targetName, targetCount));
        return false;
    }

    public static string GetId(IList<string> ids, int ind)
    {
        if (ids.Count == 0) return string.Empty;
        // A single id serves as a numbered prefix: ids {"bar"} with ind 3 gives "bar3". A blank
        // one gives empty.
        if (ids.Count == 1) return string.IsNullOrWhiteSpace(ids[0] ?? string.Empty) ? string.Empty : $"{ids[0]}{ind}";
        return ids[ind];
    }

    public static T GetValue<T>(IList<T> values, int ind, T fallback)
    {
        if (values.Count == 0) return fallback;
        if (values.Count == 1) return values[0];
        return values[ind];
    }

    public static double GetForce(IList<double> forces, int ind, Rhino.Geometry.Vector3d direction)
    {
        // With no forces given, the direction vector's length is the magnitude; an invalid vector
        // gives 0.
        if (forces.Count == 0) return direction.IsValid ? direction.Length : 0;
        if (forces.Count == 1) return forces[0];
        return forces[ind];
    }
}
