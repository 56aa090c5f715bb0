using System;
namespace SharePermissions.UI
{
  /// <summary>Which part of the year the winter look covers, and whether the look's setting has it show on a given day.</summary>
  internal static class WinterSeason
  {
    /// <summary>The first day the look shows: 15 December.</summary>
    internal const int FirstMonth = 12;
    internal const int FirstDay = 15;
    /// <summary>The last day the look shows: 7 January.</summary>
    internal const int LastMonth = 1;
    internal const int LastDay = 7;

    /// <summary>Whether the season covers the day of the year it is given.</summary>
    internal static bool InWindow(int month, int day)
    {
      // A day outside 1–31 is never in the window, whatever the month.
      if (day < 1 || day > 31)
        return false;
      // The window crosses the year end, so it is two tests joined by "or": 15–31 December, or 1–7
      // January.
      return month == FirstMonth && day >= FirstDay || month == LastMonth && day <= LastDay;
    }

    /// <summary>Whether a setting says the look should be on on that day of the year, so it can be reasoned about without a clock.</summary>
    internal static bool IsActive(WinterLook mode, int month, int day)
    {
      switch (mode)
      {
        case WinterLook.Always:
          return true;
        case WinterLook.Off:
          return false;
        // InSeason and any unknown value both follow the calendar.
        default:
          return InWindow(month, day);
      }
    }

    /// <summary>Whether a setting says the look should be on at a local date.</summary>
    internal static bool IsActive(WinterLook mode, DateTime localDate)
    {
      return IsActive(mode, localDate.Month, localDate.Day);
    }

    /// <summary>The setting after the given one, cycling so one button covers every choice.</summary>
    internal static WinterLook Next(WinterLook mode)
    {
      switch (mode)
      {
        case WinterLook.InSeason:
          return WinterLook.Always;
        case WinterLook.Always:
          return WinterLook.Off;
        // Off and any unknown value both cycle back to InSeason.
        default:
          return WinterLook.InSeason;
      }
    }
  }
}
