// The numbered subject sets behind the digit keys: ten keys, each holding a set
// of subject ids.
//
// Reads and writes none of the simulation. What is stored is ids — a member that
// has since been wrecked, finished or left the locale has to be droppable, and a
// type name could not say that.
//
// No Godot here: the gather, the dedup, and the reading can be tested on their own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ManKind.Client;

/// <summary>
/// A register of subjects behind the digit keys.
///
/// Ten keys, 0..9, each holding the ids it was given, in id order and without
/// repeats — so the order does not depend on the order in which they were
/// gathered.
/// </summary>
public sealed class ControlGroups
{
    /// How close two recalls of the same digit must be, in seconds, to count as
    /// a double tap.
    public const double DoubleTapSeconds = 0.4;

    private readonly SortedDictionary<int, List<int>> _groups = new();
    private int _lastDigit = -1;
    private double _lastAt = double.NegativeInfinity;

    /// What is held, by digit.
    public IReadOnlyDictionary<int, List<int>> All => _groups;

    /// Replaces a digit's members with the units, sorted and distinct; no units
    /// clears the digit.
    public void Store(int digit, IEnumerable<int> units)
    {
        var members = units.Distinct().OrderBy(id => id).ToList();
        if (members.Count == 0)
        {
            // The digit is checked here as well, so clearing with a bad digit throws just as
            // storing would.
            _groups.Remove(Check(digit));
            return;
        }
        _groups[Check(digit)] = members;
    }

    /// Adds the units to a digit, keeping what it already held, sorted and
    /// distinct. An empty result leaves the digit as it was.
    public void Add(int digit, IEnumerable<int> units)
    {
        var kept = _groups.TryGetValue(Check(digit), out var held)
            ? held
            : new List<int>();
        var members = kept.Concat(units).Distinct().OrderBy(id => id).ToList();
        // The digit is already checked in the lookup above, so an out-of-range digit throws before
        // anything is stored.
        if (members.Count > 0) _groups[digit] = members;
    }

    /// What a recall resolves to, and whether it is a double tap. Members the
    /// current run does not know are forgotten for the next press too.
    public (IReadOnlyList<int> Units, bool Arrive) Recall(int digit, Func<int, bool> present, double now)
    {
        // The first recall can never count as a double tap, because the last digit starts as -1
        // and the last time as minus infinity.
        var arrive = digit == _lastDigit && now - _lastAt <= DoubleTapSeconds;
        _lastDigit = digit;
        _lastAt = now;
        if (!_groups.TryGetValue(Check(digit), out var members))
        {
            return (Array.Empty<int>(), false);
        }
        // This prunes the stored list in place, so members that are gone also disappear from later
        // saves.
        members.RemoveAll(id => !present(id));
        if (members.Count == 0) _groups.Remove(digit);
        // A double tap only travels when something is left to travel to.
        return (members.ToArray(), arrive && members.Count > 0);
    }

    /// "0:4,7,12;3:1" — one entry per digit held, in digit order, members in id
    /// order.
    public string Save() => string.Join(";", _groups.Select(g =>
        $"{g.Key}:{string.Join(",", g.Value)}"));

    /// Reads what <see cref="Save"/> wrote; anything that is not a digit with ids
    /// is ignored (the line is a preference — a bad one costs the player that
    /// run's groups, not the run).
    public static ControlGroups Load(string line)
    {
        var groups = new ControlGroups();
        foreach (var entry in (line ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = entry.IndexOf(':');
            // A missing or leading colon, a signed or spaced number, or a digit outside 0..9 all
            // skip the whole entry.
            if (colon <= 0
                || !int.TryParse(entry[..colon], NumberStyles.None, CultureInfo.InvariantCulture, out var digit)
                || digit is < 0 or > 9)
            {
                continue;
            }
            // Ids that do not parse, and zero, are dropped, since only positive ids are kept.
            var ids = entry[(colon + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => int.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0)
                .Where(id => id > 0)
                .ToList();
            // The ids are sorted and made distinct again, because a hand-edited line may break
            // what Save guarantees.
            if (ids.Count > 0) groups._groups[digit] = ids.Distinct().OrderBy(id => id).ToList();
        }
        return groups;
    }

    private static int Check(int digit) =>
        digit is >= 0 and <= 9 ? digit : throw new ArgumentOutOfRangeException(nameof(digit));
}
