using Photon.Pun;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.Core;

/// <summary>
/// Punish (spectate key 5): the watched player is knocked into a tumble for the host's set seconds,
/// thrown at the host's set strength, and loses no health. Who may be punished, what the key would do
/// now, and - on the host - doing it.
/// </summary>
internal static class SpectatePunish
{
    /// <summary>A player at or below this share of their health is too hurt to knock about: the
    /// tumble's knocks could cost them the rest.</summary>
    private const float TooHurtShare = 0.25f;

    // The standard knock at 100 %: thrown up and back (m/s), spun about the sideways axis (rad/s).
    private const float StandardLift = 4f;
    private const float StandardThrow = 3f;
    private const float StandardSpin = 8f;

    /// <summary>Whether <paramref name="watchedActor"/> may be punished by this punisher: the host
    /// (<paramref name="byHost"/>) may punish anyone; anyone else not the host, a moderator or a
    /// protected player.</summary>
    internal static bool Allowed(PlayerAvatar watched, int watchedActor, bool byHost, bool targetIsModerator, bool targetIsProtected)
    {
        if (watchedActor <= 0) return false;
        if (byHost) return true;
        int master = PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : -1;
        return watchedActor != master && !targetIsModerator && !targetIsProtected;
    }

    /// <summary>What a punish would meet now: Ok, or why not (NotLevel, NotWatching, Dead, TooHurt).</summary>
    internal static PunishOutcome Assess(PlayerAvatar watched)
    {
        if (!SemiFunc.RunIsLevel()) return PunishOutcome.NotLevel;
        if (watched == null) return PunishOutcome.NotWatching;
        if (watched.deadSet || watched.isDisabled) return PunishOutcome.Dead;
        PlayerHealth health = watched.playerHealth;
        if (health != null && health.maxHealth > 0 && health.health <= health.maxHealth * TooHurtShare)
            return PunishOutcome.TooHurt;
        return PunishOutcome.Ok;
    }

    /// <summary>Host: knocks <paramref name="targetActor"/> down. <paramref name="punished"/> and
    /// <paramref name="seconds"/> (the knockdown length) are set only when it lands.</summary>
    internal static PunishOutcome Apply(PlayerAvatar punisher, int targetActor, out PlayerAvatar punished, out int seconds)
    {
        punished = null;
        seconds = 0;
        if (!SemiFunc.RunIsLevel()) return PunishOutcome.NotLevel;
        PlayerAvatar avatar = PlayerRegistry.Instance.AvatarForActor(targetActor);
        if (avatar == null || ReferenceEquals(avatar, punisher) || ReviveHeal.ActorOf(avatar) != targetActor)
            return PunishOutcome.NotWatching;
        PunishOutcome verdict = Assess(avatar);
        if (verdict != PunishOutcome.Ok) return verdict;

        PlayerTumble tumble = avatar.tumble;
        if (tumble == null || !TumbleCalls.Request(tumble, true)) return PunishOutcome.NotWatching;
        int length = LobbyRules.PunishTumbleSeconds;
        tumble.TumbleOverrideTime(length);
        Throw(avatar, tumble, LobbyRules.PunishStrengthPercent / 100f);

        punished = avatar;
        seconds = length;
        return PunishOutcome.Punished;
    }

    // Up and away from where they face, spinning head over heels.
    private static void Throw(PlayerAvatar avatar, PlayerTumble tumble, float strength)
    {
        PhysGrabObject body = tumble.physGrabObject;
        if (body == null || body.rb == null) return;
        Vector3 back = -avatar.transform.forward;
        back.y = 0f;
        back = back.sqrMagnitude > 0.0001f ? back.normalized : -Vector3.forward;
        Vector3 side = new Vector3(back.z, 0f, -back.x);
        body.rb.linearVelocity = (Vector3.up * StandardLift + back * StandardThrow) * strength;
        body.rb.angularVelocity = side * (StandardSpin * strength);
    }
}
