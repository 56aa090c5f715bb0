using System.Collections.Generic;

namespace SharePermissions.UI;

/// <summary>Which group of settings the current tab shows.</summary>
internal enum SettingsGroup
{
    /// <summary>No group: such a row shows whichever group is chosen.</summary>
    None,

    Room,

    Protection,

    Calls,

    Looks,

    Alerts,

    General,
}

/// <summary>The row-sorting rules the settings panel uses.</summary>
internal static class SettingsGroups
{
    /// <summary>The order the group chips are shown in.</summary>
    internal static readonly SettingsGroup[] Order =
    {
        SettingsGroup.Room, SettingsGroup.Protection, SettingsGroup.Calls,
        SettingsGroup.Looks, SettingsGroup.Alerts, SettingsGroup.General,
    };

    /// <summary>
    /// <paramref name="rowGroups"/>' distinct groups, in <see cref="Order"/>.
    /// </summary>
    internal static SettingsGroup[] ChipsFor(IEnumerable<SettingsGroup> rowGroups)
    {
        // The set drops duplicate groups. Since only groups in Order are kept, None never becomes
        // a chip. Empty input yields an empty array.
        HashSet<SettingsGroup> present = new(rowGroups);
        List<SettingsGroup> chips = new();
        foreach (SettingsGroup group in Order)
            if (present.Contains(group))
                chips.Add(group);
        return chips.ToArray();
    }

    /// <summary>
    /// The default group: Room for the host; Looks for a team tab; otherwise Calls where there are calls to show,
    /// and Looks where there are not.
    /// </summary>
    internal static SettingsGroup DefaultFor(bool isHost, bool isTeam, bool hasCalls)
    {
        // The host check comes first, so a host's team tab still opens at Room.
        if (isHost)
            return SettingsGroup.Room;
        if (isTeam)
            return SettingsGroup.Looks;
        return hasCalls ? SettingsGroup.Calls : SettingsGroup.Looks;
    }

    /// <summary>
    /// The group a tab actually opens to: the remembered one where <paramref name="chips"/> still carries it,
    /// otherwise the fallback where it does, otherwise the first chip; <see cref="SettingsGroup.None"/> when there
    /// are no chips.
    /// </summary>
    internal static SettingsGroup Choose(SettingsGroup remembered, SettingsGroup fallback,
        IReadOnlyList<SettingsGroup> chips)
    {
        // With no chips, RowVisible shows only the rows with no group.
        if (chips.Count == 0)
            return SettingsGroup.None;
        // The remembered group beats the fallback. Chips built by ChipsFor never hold None, so a
        // remembered None falls through.
        foreach (SettingsGroup chip in chips)
            if (chip == remembered)
                return remembered;
        foreach (SettingsGroup chip in chips)
            if (chip == fallback)
                return fallback;
        // For example, remembered Room, fallback Calls and chips [Looks, Alerts] give Looks.
        return chips[0];
    }

    /// <summary>
    /// Whether a row shows: only in a visible tab, and only when it has no group or belongs to the chosen one.
    /// </summary>
    internal static bool RowVisible(bool tabVisible, SettingsGroup row, SettingsGroup chosen) =>
        tabVisible && (row == SettingsGroup.None || row == chosen);
}
