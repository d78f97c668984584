/*
 * Keeps panel settings that persist in Grasshopper documents through GH_IO readers and writers,
 * and builds every stored item's name from one prefix. Derived classes call the protected Write
 * and Read helpers for their own values, and WriteSliderRanges and ReadSliderRanges for per-slider
 * minimum and maximum pairs. A read falls back to a supplied default when its key is missing.
 * Slider ranges live in one dictionary that the setters, the getters and the serialization pair
 * all share, and ReadSliderRanges clears it before refilling it.
 */
using System;
using System.Collections.Generic;

using GH_IO.Serialization;

namespace FAF_display;

/// <summary>
/// Base class for display panel settings. It stores values and slider ranges
/// through Grasshopper serialization under a common key prefix.
/// </summary>
public abstract class PersistentPanelSettings
{
    /// <summary>
    /// Upper cap applied by ClampInteger, whatever minimum is passed.
    /// </summary>
    private const int MaximumSafeInteger = 1_000_000;

    private readonly string _prefix;
    private readonly string[] _sliderControlIds;
    /// <summary>
    /// Ranges keyed by slider id with ordinal comparison; an id missing here makes the getters
    /// return their fallback.
    /// </summary>
    private readonly Dictionary<string, SliderRange> _sliderRanges = new(StringComparer.Ordinal);

    protected PersistentPanelSettings(string prefix, IEnumerable<string> sliderControlIds)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            throw new ArgumentException("Persistence prefix cannot be empty.", nameof(prefix));
        }

        _prefix = prefix;
        // The ids are copied into an array, and null becomes an empty list; blank or repeated ids
        // throw, compared ordinally, so "a" and "A" are distinct ids.
        _sliderControlIds = sliderControlIds is null ? [] : [.. sliderControlIds];
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (string id in _sliderControlIds)
        {
            if (string.IsNullOrWhiteSpace(id) || !ids.Add(id))
            {
                throw new ArgumentException("Slider ids must be non-empty and unique.", nameof(sliderControlIds));
            }
        }
    }

    /// <summary>
    /// Stored minimum for a slider id, or <paramref name="fallback"/> when no
    /// range has been set.
    /// </summary>
    public double GetSliderMinimum(string id, double fallback)
    {
        return _sliderRanges.TryGetValue(id, out SliderRange range) ? range.Minimum : fallback;
    }

    /// <summary>
    /// Stored maximum for a slider id, or <paramref name="fallback"/> when no
    /// range has been set.
    /// </summary>
    public double GetSliderMaximum(string id, double fallback)
    {
        return _sliderRanges.TryGetValue(id, out SliderRange range) ? range.Maximum : fallback;
    }

    public void SetSliderRange(string id, double minimum, double maximum)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Slider id cannot be empty.", nameof(id));
        }

        // Rejects NaN, infinities and empty or inverted ranges, so every stored range has Maximum
        // strictly above Minimum; for example (0, 0) throws while (0, 0.5) is kept.
        if (!IsFinite(minimum) || !IsFinite(maximum) || maximum <= minimum)
        {
            throw new ArgumentException("Slider maximum must be greater than its minimum.");
        }

        // Any non-empty id is accepted here, even one not given to the constructor; such a range
        // is written by WriteSliderRanges but not restored by ReadSliderRanges, which only looks
        // up constructor ids.
        _sliderRanges[id] = new SliderRange(minimum, maximum);
    }

    protected void WriteBoolean(GH_IWriter writer, string name, bool value)
    {
        writer.SetBoolean(Key(name), value);
    }

    protected void WriteInteger(GH_IWriter writer, string name, int value)
    {
        writer.SetInt32(Key(name), value);
    }

    protected void WriteDouble(GH_IWriter writer, string name, double value)
    {
        writer.SetDouble(Key(name), value);
    }

    protected bool ReadBoolean(GH_IReader reader, string name, bool fallback)
    {
        string key = Key(name);
        // ItemExists is checked first, so data lacking this key yields the fallback instead of a
        // read of a missing item.
        return reader.ItemExists(key) ? reader.GetBoolean(key) : fallback;
    }

    protected int ReadInteger(GH_IReader reader, string name, int fallback)
    {
        string key = Key(name);
        return reader.ItemExists(key) ? reader.GetInt32(key) : fallback;
    }

    protected double ReadDouble(GH_IReader reader, string name, double fallback)
    {
        string key = Key(name);
        return reader.ItemExists(key) ? reader.GetDouble(key) : fallback;
    }

    protected void WriteSliderRanges(GH_IWriter writer)
    {
        // Writes two doubles per stored range under keys from SliderRangeKey; ids with no range
        // write nothing.
        foreach (KeyValuePair<string, SliderRange> pair in _sliderRanges)
        {
            writer.SetDouble(SliderRangeKey(pair.Key, "Minimum"), pair.Value.Minimum);
            writer.SetDouble(SliderRangeKey(pair.Key, "Maximum"), pair.Value.Maximum);
        }
    }

    protected void ReadSliderRanges(GH_IReader reader)
    {
        // Clearing first means a range set before reading is dropped unless the data holds it too.
        _sliderRanges.Clear();
        foreach (string id in _sliderControlIds)
        {
            string minKey = SliderRangeKey(id, "Minimum");
            string maxKey = SliderRangeKey(id, "Maximum");
            // A range is restored only when both bounds are present and pass the same finite,
            // strictly increasing test as SetSliderRange; otherwise the id keeps no range and the
            // getters use their fallback.
            if (!reader.ItemExists(minKey) || !reader.ItemExists(maxKey))
            {
                continue;
            }

            double minimum = reader.GetDouble(minKey);
            double maximum = reader.GetDouble(maxKey);
            if (IsFinite(minimum) && IsFinite(maximum) && maximum > minimum)
            {
                _sliderRanges[id] = new SliderRange(minimum, maximum);
            }
        }
    }

    /// <summary>
    /// Caps at MaximumSafeInteger, then raises to minimum: ClampInteger(5000000, 1) is 1000000 and
    /// ClampInteger(-3, 1) is 1. A minimum above the cap wins.
    /// </summary>
    protected static int ClampInteger(int value, int minimum)
    {
        return Math.Max(minimum, Math.Min(MaximumSafeInteger, value));
    }

    protected static double NonNegativeFinite(double value, double fallback)
    {
        // NaN, infinities and negatives all yield the fallback; zero is kept.
        return IsFinite(value) && value >= 0.0 ? value : fallback;
    }

    protected static double Clamp(double value, double minimum, double maximum)
    {
        // Non-finite input, positive infinity included, returns minimum rather than maximum.
        return IsFinite(value) ? Math.Max(minimum, Math.Min(maximum, value)) : minimum;
    }

    private string Key(string name)
    {
        // Plain concatenation, so the prefix must carry its own separator: prefix "P." with name
        // "Size" gives "P.Size".
        return _prefix + name;
    }

    private string SliderRangeKey(string id, string bound)
    {
        // Prefix "P.", id "w" and bound "Minimum" give "P.Slider.w.Minimum", which cannot collide
        // with a Key name unless that name starts with "Slider.".
        return _prefix + "Slider." + id + "." + bound;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private readonly struct SliderRange
    {
        public SliderRange(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public double Minimum { get; }

        public double Maximum { get; }
    }
}
