using System.Collections.Generic;

namespace SharePermissions.UI;

public enum SettingsGroup
{
    /// <summary>
    /// None is not in Order, so it never becomes a chip; it marks rows shown on every tab.
    /// </summary>
    None,
    Room,
    Protection,
    Calls,
    Looks,
    Alerts,
    General
}

// How the settings page arranges rows: rows sit under a group chip, one group at a time, in a fixed
// order.
internal static class SettingsGroups
{
    internal static readonly SettingsGroup[] Order =
    {
        SettingsGroup.Room,
        SettingsGroup.Protection,
        SettingsGroup.Calls,
        SettingsGroup.Looks,
        SettingsGroup.Alerts,
        SettingsGroup.General
    };

    // The group's chips in fixed order; rows whose own group is None sit above the chips and
    // show on every tab.
    internal static SettingsGroup[] ChipsFor(IEnumerable<SettingsGroup> rowGroups)
    {
        // The set drops duplicates, so each group yields at most one chip however many rows it
        // has.
        var present = new HashSet<SettingsGroup>(rowGroups);
        var chips = new List<SettingsGroup>();
        foreach (var g in Order)
            if (present.Contains(g))
                chips.Add(g);
        return chips.ToArray();
    }

    // The tab a viewer opens to: Room for a moderator, Calls for a player whose server has calls, Looks otherwise.
    internal static SettingsGroup DefaultFor(bool isTeam, bool hasCalls) =>
        !isTeam ? (hasCalls ? SettingsGroup.Calls : SettingsGroup.Looks) : SettingsGroup.Room;

    // The chip to show: the remembered one while the pool still offers it, otherwise the given fallback,
    // otherwise the first chip. SettingsGroup.None on an empty set.
    internal static SettingsGroup Choose(SettingsGroup remembered, SettingsGroup fallback,
        IReadOnlyList<SettingsGroup> chips)
    {
        // Without this check, chips[0] would throw on an empty list.
        if (chips.Count == 0)
            return SettingsGroup.None;
        foreach (var g in chips)
            if (g == remembered)
                return remembered;
        // The fallback is used only if it is among the chips.
        foreach (var g in chips)
            if (g == fallback)
                return fallback;
        return chips[0];
    }

    // A row is shown while its page is drawn and its own group is None or the chip on show.
    internal static bool RowVisible(bool tabVisible, SettingsGroup row, SettingsGroup chosen) =>
        tabVisible && (row == SettingsGroup.None || row == chosen);
}
