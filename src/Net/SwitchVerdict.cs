namespace SharePermissions.Net;

/// <summary>How the master switch of a hand-over stands (HandoverSwitch.Decide).</summary>
internal enum SwitchVerdict
{
    Confirmed,
    Refused,
    TimedOut,
    Wait,
}
