namespace SharePermissions.UI
{
    /// <summary>
    /// The tabs of a member page. A value is also its bit number in MemberPageLayout.TabBits,
    /// so the values stay 0 to 4; the band's order is MemberPageRules.TabOrder.
    /// </summary>
    internal enum MemberTab
    {
        Overview = 0,
        History = 1,
        Access = 2,
        Looks = 3,
        Notes = 4,
    }
}
