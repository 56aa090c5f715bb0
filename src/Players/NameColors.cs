using System.Collections.Generic;
using BepInEx.Configuration;
using SharePermissions.Core;
using SharePermissions.Net;
using UnityEngine;

namespace SharePermissions.Players
{
    /// <summary>
    /// Client-side name-colour state for one lobby: the host's role colours, per-player overrides and
    /// moderators' own colours, resolved per player. The host's picture comes from its config (or the
    /// lobby copy while standing in) and reaches everyone through <see cref="NameColorSync"/>.
    /// </summary>
    internal static class NameColors
    {
        private static string hostHex = NameColorsCore.DefaultHostHex;

        private static string moderatorHex = NameColorsCore.DefaultModeratorHex;

        /// <summary>Per-player overrides by Steam id.</summary>
        private static Dictionary<string, string> overrides = new Dictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>Own colours by actor number.</summary>
        private static readonly Dictionary<int, string> ownColors = new Dictionary<int, string>();

        /// <summary>
        /// How close (per RGB channel, 0..255, as a straight-line distance) an own colour may come
        /// to the host colour before it counts as a look-alike and the moderator colour shows.
        /// </summary>
        private const float LookAlikeDistance = 60f;

        /// <summary>Bumped on any state change, so per-player caches drop their resolution lazily.</summary>
        internal static int Version { get; private set; }

        /// <summary>True only while the plugin itself writes the config.</summary>
        internal static bool IsApplyingConfig { get; private set; }

        /// <summary>True once an announced state has landed for the current room.</summary>
        internal static bool Advertised { get; private set; }

        internal static Color DefaultHostColor => FromHex(NameColorsCore.DefaultHostHex);

        internal static Color DefaultModeratorColor => FromHex(NameColorsCore.DefaultModeratorHex);

        internal static Color HostColor => FromHex(hostHex);

        internal static Color ModeratorColor => FromHex(moderatorHex);

        /// <summary>One player's name colour for this lobby; null means "leave the game's colour alone".
        /// A signature colour first; then, once the state is advertised (or on the master), an
        /// override, the host colour, or for a moderator their own colour unless it looks like the
        /// host's, else the moderator colour.</summary>
        internal static Color? Resolve(string steamId, ModRole role, int actor = -1)
        {
            string signature = NameColorsCore.SignatureHexFor(steamId);
            if (signature != null) return FromHex(signature);
            if (!Advertised && !SemiFunc.IsMasterClient()) return null;
            if (!string.IsNullOrEmpty(steamId) && overrides.TryGetValue(steamId, out string pinned)) return FromHex(pinned);
            switch (role)
            {
                case ModRole.Host:
                    return HostColor;
                case ModRole.Moderator:
                    if (actor > 0 && ownColors.TryGetValue(actor, out string own) && !IsOwnLookAlike(FromHex(own)))
                        return FromHex(own);
                    return ModeratorColor;
                default:
                    return null;
            }
        }

        /// <summary>Resolves an avatar's colour; null for a missing avatar.</summary>
        internal static Color? ResolveForAvatar(PlayerAvatar avatar)
        {
            return avatar == null
                ? null
                : Resolve(SemiFunc.PlayerGetSteamID(avatar), RoleResolver.ResolveByAvatar(avatar), RoleResolver.OwnerActor(avatar));
        }

        /// <summary>The colour this Steam id always wears, or null.</summary>
        internal static Color? SignatureColor(string steamId)
        {
            string hex = NameColorsCore.SignatureHexFor(steamId);
            return hex != null ? FromHex(hex) : (Color?)null;
        }

        /// <summary>The override set for one Steam id, or null. Not role-gated.</summary>
        internal static Color? GetOverride(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && overrides.TryGetValue(steamId, out string hex)
                ? FromHex(hex)
                : (Color?)null;
        }

        /// <summary>True when a new override for this Steam id would exceed the cap.</summary>
        internal static bool OverrideListFull(string steamId)
        {
            return (string.IsNullOrEmpty(steamId) || !overrides.ContainsKey(steamId))
                && overrides.Count >= NameColorsCore.MaxOverrides;
        }

        /// <summary>True when an own colour is too close to the host colour to tell apart.</summary>
        internal static bool IsOwnLookAlike(Color color)
        {
            Color host = HostColor;
            float dr = (color.r - host.r) * 255f, dg = (color.g - host.g) * 255f, db = (color.b - host.b) * 255f;
            return dr * dr + dg * dg + db * db < LookAlikeDistance * LookAlikeDistance;
        }

        /// <summary>Rebuilds the picture from the lobby copy if there is one, else from the local config.</summary>
        internal static void ApplyLocalConfig()
        {
            // Advertised drops here, so a non-master shows stock colours until the next SetFromWire.
            Advertised = false;
            LobbyCopy copy = LobbyScope.Copy;
            if (copy != null)
            {
                // Empty means the mod's own default.
                hostHex = NameColorsCore.NormalizeHex(copy.HostColor) ?? NameColorsCore.DefaultHostHex;
                moderatorHex = NameColorsCore.NormalizeHex(copy.ModeratorColor) ?? NameColorsCore.DefaultModeratorHex;
                overrides = NameColorsCore.OverridesFromConfig(copy.ColorOverridesCsv());
            }
            else
            {
                hostHex = NameColorsCore.NormalizeHex(ModConfig.NameColorHost.Value) ?? NameColorsCore.DefaultHostHex;
                moderatorHex = NameColorsCore.NormalizeHex(ModConfig.NameColorModerator.Value) ?? NameColorsCore.DefaultModeratorHex;
                overrides = NameColorsCore.OverridesFromConfig(ModConfig.NameColorOverrides.Value);
            }
            Version++;
        }

        /// <summary>Drops all adjudicated state and rebuilds from the config.</summary>
        internal static void Clear()
        {
            ownColors.Clear();
            ApplyLocalConfig();
        }

        /// <summary>Host-side: the host colour. Writes back through ModConfig.</summary>
        internal static void SetHostColor(Color color)
        {
            if (RefuseWhileStandingIn("host name color")) return;
            string hex = ToHex(color);
            if (hex == hostHex) return;
            hostHex = hex;
            WriteConfig(ModConfig.NameColorHost, hex);
            Version++;
        }

        /// <summary>Host-side: the moderator colour.</summary>
        internal static void SetModeratorColor(Color color)
        {
            if (RefuseWhileStandingIn("moderator name color")) return;
            string hex = ToHex(color);
            if (hex == moderatorHex) return;
            moderatorHex = hex;
            WriteConfig(ModConfig.NameColorModerator, hex);
            Version++;
        }

        /// <summary>
        /// Host-side: one player's colour; null clears it. A stand-in writes it to the lobby copy;
        /// otherwise it is persisted to the config. True on a change.
        /// </summary>
        internal static bool SetOverride(string steamId, Color? color)
        {
            if (!SteamIdText.IsWellFormed(steamId)) return false;
            if (color.HasValue && OverrideListFull(steamId))
            {
                Plugin.Logger.LogWarning($"Name color override ignored: already at the {NameColorsCore.MaxOverrides} cap");
                return false;
            }

            if (color.HasValue)
            {
                string hex = ToHex(color.Value);
                if (overrides.TryGetValue(steamId, out string existing) && existing == hex) return false;
                overrides[steamId] = hex;
            }
            else if (!overrides.Remove(steamId))
            {
                return false;
            }

            string csv = NameColorsCore.OverridesToConfig(overrides);
            if (LobbyScope.IsStandIn)
                LobbyScope.SetColorOverridesCsv(csv);
            else
                WriteConfig(ModConfig.NameColorOverrides, csv);
            Version++;
            return true;
        }

        /// <summary>Host-side: one actor's own colour; null forgets it. True on a change.</summary>
        internal static bool SetOwnColor(int actor, Color? color)
        {
            if (actor <= 0) return false;
            if (!color.HasValue) return ForgetOwnColor(actor);
            string hex = ToHex(color.Value);
            if (ownColors.TryGetValue(actor, out string existing))
            {
                if (existing == hex) return false;
            }
            else if (ownColors.Count >= NameColorsCore.MaxOverrides)
            {
                return false;
            }
            ownColors[actor] = hex;
            Version++;
            return true;
        }

        internal static bool ForgetOwnColor(int actor)
        {
            if (!ownColors.Remove(actor)) return false;
            Version++;
            return true;
        }

        /// <summary>The full colour state, for the sync.</summary>
        internal static string ToWire()
        {
            return NameColorsCore.ToWire(hostHex, moderatorHex, overrides);
        }

        /// <summary>Moderator actors' own colours only: resolution reads an own colour for moderators alone.</summary>
        internal static string OwnColorsToWire()
        {
            return NameColorsCore.OwnColorsToWire(
                System.Linq.Enumerable.Where(ownColors, kv => AuthorizedActors.IsModeratorActor(kv.Key)));
        }

        /// <summary>The host's announced state; the own colours are optional and replaced wholesale.</summary>
        internal static void SetFromWire(string payload, string ownPayload)
        {
            NameColorsCore.FromWire(payload, out hostHex, out moderatorHex, out overrides);
            ownColors.Clear();
            foreach (KeyValuePair<int, string> own in NameColorsCore.OwnColorsFromWire(ownPayload))
                ownColors[own.Key] = own.Value;
            Advertised = true;
            Version++;
        }

        /// <summary>A colour lifted toward white until it reads on the dark rows and plates; light
        /// colours pass unchanged. Alpha is kept.</summary>
        internal static Color Legible(Color color)
        {
            int lifted = LobbyAdvertCore.LiftForDarkRow(ToRgb(color));
            return new Color(((lifted >> 16) & 0xFF) / 255f, ((lifted >> 8) & 0xFF) / 255f, (lifted & 0xFF) / 255f, color.a);
        }

        /// <summary>The colour at <paramref name="factor"/> of its brightness; alpha is kept.</summary>
        internal static Color Dimmed(Color color, float factor)
        {
            return new Color(color.r * factor, color.g * factor, color.b * factor, color.a);
        }

        /// <summary>"rrggbb", lower-case, no '#'.</summary>
        internal static string ToHex(Color color)
        {
            return LobbyAdvertCore.ToColorHex(ToRgb(color));
        }

        /// <summary>Parses six hex digits (a leading '#' allowed) into an opaque colour.</summary>
        internal static bool TryParseHex(string hex, out Color color)
        {
            string clean = NameColorsCore.NormalizeHex(hex);
            if (clean == null)
            {
                color = default(Color);
                return false;
            }
            color = FromHex(clean);
            return true;
        }

        private static Color FromHex(string clean)
        {
            int rgb = int.Parse(clean, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
        }

        private static int ToRgb(Color color)
        {
            return (Channel(color.r) << 16) | (Channel(color.g) << 8) | Channel(color.b);
        }

        private static int Channel(float value)
        {
            float clamped = value < 0f ? 0f : value > 1f ? 1f : value;
            return (int)System.Math.Round(clamped * 255f, System.MidpointRounding.AwayFromZero);
        }

        private static void WriteConfig(ConfigEntry<string> entry, string value)
        {
            // A stand-in never writes the config, and an identical value is not written.
            if (LobbyScope.IsStandIn || entry.Value == value) return;
            // The flag lets the config change handler tell the plugin's own writes from user edits.
            IsApplyingConfig = true;
            try
            {
                entry.Value = value;
            }
            finally
            {
                IsApplyingConfig = false;
            }
        }

        /// <summary>Set once a stand-in refusal is logged, so repeated refusals log once.</summary>
        private static bool refusalLogged;

        private static bool RefuseWhileStandingIn(string what)
        {
            if (!LobbyScope.IsStandIn)
            {
                refusalLogged = false;
                return false;
            }
            if (!refusalLogged)
            {
                refusalLogged = true;
                Plugin.Logger.LogInfo($"The {what} is the lobby owner's while standing in; not changed");
            }
            return true;
        }
    }

    /// <summary>
    /// One player's name-colour cache, refreshed on a short interval or on a state change rather than
    /// every frame. A mutable struct: hold it in a writable field and call it there.
    /// </summary>
    internal struct NameColorCache
    {
        private const float RefreshInterval = 0.2f;

        private float nextResolve;
        private int version;
        private bool primed;
        private Color? resolved;

        internal Color? Get(PlayerAvatar avatar)
        {
            if (!primed || version != NameColors.Version || Time.time >= nextResolve)
            {
                primed = true;
                version = NameColors.Version;
                nextResolve = Time.time + RefreshInterval;
                resolved = NameColors.ResolveForAvatar(avatar);
            }
            return resolved;
        }
    }
}
