namespace SharePermissions.Players
{
    /// <summary>What to do with one timed-ban entry (BanExpiryCore.Judge).</summary>
    internal enum BanExpiryVerdict
    {
        Keep,
        Drop,
        Lift,
    }
}
