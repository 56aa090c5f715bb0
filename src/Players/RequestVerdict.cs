namespace SharePermissions.Players
{
    /// <summary>The host's verdict on a 1-on-1 request (PlayerCallPolicy.CheckRequest).</summary>
    internal enum RequestVerdict
    {
        Proceed,
        Closed,
        NotReady,
        Drop,
    }
}
