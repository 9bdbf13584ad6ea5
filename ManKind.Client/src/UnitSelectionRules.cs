using System;
using System.Collections.Generic;
using System.Linq;

namespace ManKind.Client;

/// <summary>Unit selection helpers.</summary>
public static class UnitSelectionRules
{
    /// <summary>
    /// Box selection: filter to military only when at least one fighter is in the drag; combine with
    /// existing when Shift was held; deduplicate and order ascending by network id.
    /// </summary>
    public static int[] BoxSelection(
        IEnumerable<int> existing,
        IEnumerable<int> incoming,
        bool add,
        Func<int, bool> isMilitary)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(incoming);
        ArgumentNullException.ThrowIfNull(isMilitary);

        // Dedupe first so isMilitary runs once per id.
        int[] dragged = incoming.Distinct().ToArray();
        int[] military = dragged.Where(isMilitary).ToArray();
        // An all-civilian drag keeps every dragged unit; one fighter drops the civilians, e.g. {4
        // civ, 9 mil} gives {9}.
        int[] picked = military.Length > 0 ? military : dragged;

        // Existing units are kept even when civilian, so the filter applies to the drag only.
        IEnumerable<int> kept = add ? existing.Concat(picked) : picked;
        return kept.Distinct().OrderBy(static id => id).ToArray();
    }
}
