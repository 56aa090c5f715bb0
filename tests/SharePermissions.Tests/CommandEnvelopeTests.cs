/*
 * Checks that CommandEnvelope.TryParse refuses a bare string, frames under three slots, an empty
 * command or a null second slot, and that a valid frame keeps the first slot as Command and the
 * slots after the third as Args.
 */
using SharePermissions.Net;
using Xunit;

namespace SharePermissions.Tests;

public class CommandEnvelopeTests
{
    [Fact]
    public void RefusesMalformedFramesAndKeepsArgsAfterTheFraming()
    {
        Assert.False(CommandEnvelope.TryParse("KickPlayer", out _));
        Assert.False(CommandEnvelope.TryParse(new object[] { "KickPlayer", "hash" }, out _));
        Assert.False(CommandEnvelope.TryParse(new object[] { "", "hash", "76561" }, out _));
        Assert.False(CommandEnvelope.TryParse(new object[] { "KickPlayer", null, "76561" }, out _));
        Assert.False(CommandEnvelope.TryParse(new object[CommandEnvelope.MaxPayloadLength + 1], out _));

        // An empty string in the second slot still parses; only null there is refused.
        Assert.True(CommandEnvelope.TryParse(new object[] { "KickPlayer", "", "76561", 7, "spam" }, out var envelope));
        Assert.Equal("KickPlayer", envelope.Command);
        Assert.Equal(new object[] { 7, "spam" }, envelope.Args);
    }
}
