namespace SharePermissions.Players;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using SharePermissions.Core;

// Pure core of the head styles: the registry of valid styles and the pick-set state, with no game,
// networking or UI dependency. Normalizing, validating and (de)serializing live here so the rules can be
// reasoned about without the game.
//
// Signature heads are tied to a specific SteamID64 - no one can pick them, and every player with the mod
// sees that account wearing its own.
internal static class HeadStylesCore
{
    /// <summary>
    /// The literal "default" is itself in Ids, so it passes IsKnown and can be stored as a role
    /// head or override like any other style.
    /// </summary>
    internal const string Default = "default";

    // Fallback heads, used for hosts/moderators without their own pick.
    internal const string DefaultHostHead = "halo";
    internal const string DefaultModeratorHead = "horns";

    // The sections the host's head picker offers, in this order:
    //   Hats       - headgear
    //   FaceItems  - items worn on the face
    //   Faces      - whole faces and expressions
    //   Eyes       - eye decorations
    //   OverHead   - props worn above or beside the head
    //   Mouths     - mouth and neck decorations
    // A known style no group claims is filed under Other, at the end.
    internal enum HeadGroup
    {
        /// <summary>
        /// The numeric order here does not set the picker order: PickerSections lays sections out
        /// in PickerGroupTable order and always appends Other last.
        /// </summary>
        Hats,
        FaceItems,
        Faces,
        Eyes,
        OverHead,
        Other,
        Mouths,
    }

    /// <summary>
    /// Ids listed here but missing from Ids are skipped by PickerSections, and an id in two groups
    /// shows only under the first one.
    /// </summary>
    static readonly (HeadGroup Group, string[] Ids)[] PickerGroupTable =
    {
        (
            HeadGroup.Hats,
            new[]
            {
                "halo", "horns", "captain", "headset", "tophat", "propeller", "mohawk", "antenna", "cat",
                "partyhat", "hardhat", "chef", "cowboy", "viking", "witch", "bow", "sprout", "bunny", "bandana",
                "beanie", "santa", "gradcap", "fez", "beret", "ushanka", "astronaut", "mushroom", "unicorn",
                "antlers", "bear", "flowercrown", "sharkfin", "jester", "sombrero", "wizard", "knight",
                "pharaoh", "cone", "earmuffs", "kitty", "catbeanie", "cap", "bucket", "tiara", "froghat",
                "chick", "axolotl", "buns", "strawberry", "snail", "foxears", "beeband",
                "emofringe", "spikes", "rockerhair", "studband", "clawclip", "pigtails", "heartclips", "batclip",
                "starclips",
            }
        ),
        (
            HeadGroup.FaceItems,
            new[]
            {
                "shades", "glasses", "threed", "goggles", "mustache", "unibrow", "pirate", "bandit", "hockey",
                "blush", "clown", "tears", "bandage",
                "kittynose", "buttonnose", "potato", "beak", "dognose", "snout", "heartnose", "bunnynose",
                "bearnose", "bandaid", "bubble", "handlebar", "walrus", "pencil", "curly", "dali", "whiskers",
                "milk", "chevron", "pinkstache", "heartstache",
                "emoliner", "lashes", "corpsepaint", "septum", "undereye", "glitter", "muttonchops", "rocker",
                "chompfangs", "nosehole", "crack",
            }
        ),
        (
            HeadGroup.Faces,
            new[]
            {
                "cyclops", "visor", "sleepy", "angry", "boxy", "chomper", "happy", "cracked", "skull", "wink",
                "triclops", "pumpkin", "panda", "owl", "pig", "alien", "zombie", "vampire", "mummy", "monster",
            }
        ),
        (
            HeadGroup.Eyes,
            new[]
            {
                "hearts", "stars", "xeyes", "spiral", "dollar", "googly", "sparkle", "target", "pixel", "kittyeyes",
                "anime", "button", "tiny", "snake", "flowereyes", "crescent", "paw", "joy", "squint", "puppy",
                "clover", "gem", "droopy",
            }
        ),
        (
            HeadGroup.OverHead,
            new[]
            {
                "raincloud", "idea", "question", "alert", "music", "flames", "arrow", "nest", "dizzy",
            }
        ),
        (
            HeadGroup.Mouths,
            new[]
            {
                "beard", "goatee", "fangs", "bucktooth", "grill", "tongue", "braces", "stitches", "zipper",
                "underbite", "kittymouth", "gaptooth", "shark", "goldtooth", "bubblegum", "lollipop", "pacifier",
                "blep", "scarf", "bowtie", "rose", "snakebites", "lipstick", "pout", "choker", "spikecollar",
                "chain",
            }
        ),
    };

    // Every style this mod knows; the picker files the ones no group claims in this order
    internal static readonly IReadOnlyList<string> Ids =
    [
        "default", "halo", "horns",
        "captain", "headset", "tophat", "propeller", "mohawk", "antenna", "cat",
        "cyclops", "visor", "sleepy", "angry", "boxy", "chomper", "partyhat",
        "hardhat", "chef", "cowboy", "viking", "witch", "bow", "sprout", "bunny",
        "shades", "glasses", "bandana", "mustache", "pirate", "hearts", "stars", "xeyes",
        "happy", "cracked", "skull",
        "beanie", "santa", "gradcap", "fez", "beret", "ushanka", "astronaut", "mushroom", "unicorn",
        "antlers",
        "bear", "flowercrown", "raincloud", "sharkfin", "blush",
        "clown", "bandit", "wink", "spiral", "dollar", "triclops", "googly", "pumpkin", "tears",
        "bandage", "jester", "sombrero",
        "wizard", "knight", "pharaoh", "cone", "earmuffs",
        "panda", "owl", "pig", "alien", "zombie", "vampire", "mummy", "monster",
        "sparkle", "target", "pixel", "unibrow", "goggles", "hockey", "threed",
        "idea", "question", "alert", "music", "flames", "arrow", "nest", "dizzy",
        "beard", "goatee", "fangs", "bucktooth", "grill", "tongue", "braces", "stitches", "zipper", "underbite",
        "kitty", "catbeanie", "cap", "bucket", "tiara", "froghat", "chick", "kittyeyes", "anime", "button", "tiny",
        "snake", "flowereyes", "crescent",
        "kittynose", "buttonnose", "potato", "beak", "dognose", "snout", "handlebar", "walrus",
        "pencil", "curly", "dali", "whiskers", "kittymouth", "gaptooth", "shark", "goldtooth",
        "axolotl", "buns", "strawberry", "snail", "foxears", "beeband", "paw", "joy", "squint", "puppy", "clover",
        "gem",
        "heartnose", "bunnynose", "bearnose", "bandaid", "bubble", "milk", "chevron", "pinkstache", "heartstache",
        "bubblegum", "lollipop", "pacifier", "blep", "scarf", "bowtie", "rose",
        "emofringe", "spikes", "rockerhair", "studband", "clawclip", "pigtails", "heartclips", "batclip",
        "starclips",
        "emoliner", "lashes", "droopy", "corpsepaint", "septum", "undereye", "glitter", "muttonchops", "rocker",
        "snakebites", "lipstick", "pout", "choker", "spikecollar", "chain", "chompfangs", "nosehole", "crack",
    ];

    /// <summary>
    /// Ordinal and case-sensitive, so callers Normalize to lowercase before asking.
    /// </summary>
    static readonly HashSet<string> Known = new HashSet<string>(Ids, StringComparer.Ordinal);

    // grouped once, then kept - the tables above never change, and the picker reads it every time the
    // panel is opened
    private static IReadOnlyList<(HeadGroup Group, IReadOnlyList<string> Ids)>? pickerSections;

    // Heads tied to one account each, by SteamID64: that account always wears its own, and no one else can.
    private static readonly IReadOnlyDictionary<string, string> Signatures = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["76561190000000001"] = "gentleman",
        ["76561190000000002"] = "imp",
        ["76561190000000003"] = "capybara",
    };

    /// <summary>
    /// Signature ids are deliberately kept out of Known, so IsKnown refuses them and no setter or
    /// parser can store one.
    /// </summary>
    static readonly HashSet<string> SignatureIds = new HashSet<string>(Signatures.Values, StringComparer.Ordinal);

    // The ids the host's head menu offers, grouped, each style once, in pick order. Known styles no group
    // claims file under Other, at the end. Built once.
    internal static IReadOnlyList<(HeadGroup Group, IReadOnlyList<string> Styles)> PickerSections()
    {
        // Later calls return the cached list unchanged. A first call racing from two threads would
        // only build it twice, since both builds are equal.
        if (pickerSections != null) return pickerSections;

        // Seeded with Default so "default" never appears in any section, Other included.
        var seen = new HashSet<string>(StringComparer.Ordinal) { Default };
        var sections = new List<(HeadGroup, IReadOnlyList<string>)>();
        foreach (var (group, ids) in PickerGroupTable)
        {
            var styles = new List<string>();
            foreach (string id in ids)
                if (IsKnown(id) && seen.Add(id)) styles.Add(id);
            // A group left with no styles is dropped, so the section list can be shorter than the
            // table.
            if (styles.Count > 0) sections.Add((group, styles));
        }

        var rest = new List<string>();
        // Walks Ids in order, so unclaimed styles keep the registry's order under Other.
        foreach (string id in Ids)
            if (seen.Add(id)) rest.Add(id);
        if (rest.Count > 0) sections.Add((HeadGroup.Other, rest));

        pickerSections = sections;
        return sections;
    }

    // ---- registry ----

    internal static bool IsKnown([NotNullWhen(true)] string? id) => id != null && Known.Contains(id);

    // The signature style a steam64 id owns, or null for anyone else - the one lookup everything goes
    // through, so the UI, the rendering and the resolution all agree on who owns what.
    internal static string? SignatureFor(string? steamId) =>
        string.IsNullOrEmpty(steamId) || !Signatures.TryGetValue(steamId!, out var sig) ? null : sig;

    // Whether this client can show an id at all, as its own choice or somebody else's signature.
    internal static bool IsRenderable([NotNullWhen(true)] string? id) => IsKnown(id) || (id != null && SignatureIds.Contains(id));

    /// <summary>
    /// Null becomes "", so callers can test Length instead of null. Example: "  HALO " gives
    /// "halo".
    /// </summary>
    internal static string Normalize(string? id) => (id ?? "").Trim().ToLowerInvariant();

    // ---- in-game logic ----
    // Pure bridges between the state a player holds about everyone and what one client actually shows,
    // so the rules can be reasoned about - and tested - without a game or the network.

    // The style an account wears: its signature head whenever it has one, else what the set resolves.
    // `advertised`: the remote carries the mod (or is us) - someone without it keeps their own head.
    // `isMaster`: this client is the host.
    // null = not ours to change: leave wornStyle alone.
    internal static string? Resolve(HeadStyleSet set, bool advertised, bool isMaster, string? steamId, HeadRole role, string? ownPick = null)
    {
        // A signature beats everything, even when the account lacks the mod, because every modded
        // client knows the table.
        string? sig = SignatureFor(steamId);
        if (sig != null) return sig;
        // null means the caller leaves the worn style as it is. This is not the same as an empty
        // or stock head.
        if (!advertised && !isMaster) return null;
        return set.Resolve(steamId, role, ownPick);
    }

    // How a player's head is drawn:
    //   - a signature head is the account's, whatever anyone has set;
    //   - a player without the mod, seen by a non-host, keeps the stock look;
    //   - a host override for the account wins;
    //   - a look built per slot is worn as built, minus what only mimics a role head, unless nothing is left;
    //   - else the set's resolution, as a whole head.
    internal static HeadLook ResolveLook(
        HeadStyleSet set, bool advertised, bool isMaster, string? steamId,
        HeadRole role, string? ownPick, HeadLook built)
    {
        // Same order as Resolve: the signature first, then the stock look for unmodded players
        // seen by non-hosts.
        if (SignatureFor(steamId) != null)
            return HeadLook.Whole(SignatureFor(steamId)!);
        if (!advertised && !isMaster) return HeadLook.Stock;
        // A host override beats a per-slot build, so a pinned head is never mixed with slots.
        if (set.GetOverride(steamId) is string over) return HeadLook.Whole(over);
        if (!built.IsWhole)
        {
            // Slots that only copy the current host or moderator head are removed, so a build
            // cannot pass for a role head.
            var crafted = AvatarSlotsCore.WithoutRoleLookAlikes(built, role, set.HostHead, set.ModeratorHead);
            // If stripping leaves nothing, this falls through to the whole-head resolution below
            // instead of showing stock.
            if (!crafted.IsStock) return crafted;
        }
        // Whole may receive null here when a plain player has no override and no role.
        return HeadLook.Whole(set.Resolve(steamId, role, ownPick));
    }

    // Normalizes and validates a client-picked head from its raw transport form: empty keeps it unset,
    // anything unknown refuses.
    internal static bool TryParseOwnPick(string? raw, out string? id)
    {
        // id stays null on both the empty success and the refusal, so callers must check the
        // return value.
        id = null;
        string style = Normalize(raw);
        // An empty or whitespace-only raw value counts as a valid "no pick" and returns true with
        // id null.
        if (style.Length == 0) return true;
        if (!IsKnown(style)) return false;
        id = style;
        return true;
    }

    // Own-pick board wire: "actor=id" pairs joined by ';', smallest actor first, at most MaxOverrides of
    // them; every id from the registry is a plain lowercase token, so no escaping is ever needed.
    // Pairs with no positive actor or an unknown style are left out.
    internal static string OwnPicksToWire(IEnumerable<KeyValuePair<int, string>> picks) =>
        string.Join(WirePairSeparator.ToString(), picks
            .Where(kv => kv.Key > 0 && IsKnown(kv.Value))
            .OrderBy(kv => kv.Key)
            .Take(MaxOverrides)
            .Select(kv => kv.Key.ToString(CultureInfo.InvariantCulture) + WireKeySeparator + kv.Value));

    // Strict parse, twin of FromWire: malformed pairs are dropped, unknown styles fall back to Default
    internal static Dictionary<int, string> OwnPicksFromWire(string? payload)
    {
        // A repeated actor keeps its last value, since each later entry overwrites the earlier
        // one.
        var picks = new Dictionary<int, string>();
        foreach (var (key, id) in ParseEntries(payload, WirePairSeparator, WireKeySeparator))
        {
            if (!TryParseActorKey(key, out int actor)) continue;
            // Once the board holds MaxOverrides actors, later new actors are ignored, but an actor
            // already present can still be overwritten.
            if (!picks.ContainsKey(actor) && picks.Count >= MaxOverrides) continue; // board full: change a present pick only
            // Unknown styles are kept as Default, not dropped, so the actor still takes a slot on
            // the board.
            picks[actor] = IsKnown(id) ? id : Default;
        }
        return picks;
    }

    // A positive actor number, written as at most MaxActorDigits plain ASCII digits
    internal static bool TryParseActorKey(string key, out int actor)
    {
        // Hand-rolled instead of int.Parse, so signs, spaces and non-ASCII digits are all refused.
        actor = 0;
        // The 9-digit cap keeps the value below 1,000,000,000, which is under int.MaxValue, so the
        // loop cannot overflow.
        if (key.Length == 0 || key.Length > MaxActorDigits) return false;
        foreach (char c in key)
        {
            if (c < '0' || c > '9') return false;
            actor = actor * 10 + (c - '0');
        }
        // "0" and "000" parse to zero and are refused. "0042" is accepted as 42.
        return actor > 0;
    }

    // ---- file and wire format ----
    // config: host and moderator heads as their own entries, overrides as <steamId>:<id>[,<steamId>:<id>]...
    // wire:   host=<id>;mod=<id>;<steamId>=<id>[;<steamId>=<id>]...

    internal const int MaxOverrides = 64;
    const string KeyHost = "host";
    const string KeyModerator = "mod";
    /// <summary>
    /// Nine digits is the most that always fits in an int.
    /// </summary>
    const int MaxActorDigits = 9;
    const char WirePairSeparator = ';';
    const char WireKeySeparator = '=';
    const char ConfigPairSeparator = ',';
    const char ConfigKeySeparator = ':';

    /// <summary>
    /// The config format uses ',' and ':' while the wire uses ';' and '=', so the two text forms
    /// cannot be mixed up.
    /// </summary>
    internal static HeadStyleSet FromConfig(string? hostHead, string? moderatorHead, string? overridesCsv)
    {
        var set = new HeadStyleSet();
        // Normalize turns null into "", which IsKnown refuses, so a missing entry leaves
        // DefaultHostHead in place.
        set.SetHostHead(Normalize(hostHead));        // unknown ones refuse themselves, the default stays
        set.SetModeratorHead(Normalize(moderatorHead));
        // Config entries go through the same capped SetOverride, so entries past MaxOverrides new
        // accounts are dropped in file order.
        foreach (var (key, id) in ParseEntries(overridesCsv, ConfigPairSeparator, ConfigKeySeparator))
            set.SetOverride(key, id);                // bad SteamIDs / unknown styles refuse themselves
        return set;
    }

    /// <summary>
    /// Ordinal key order gives stable text, so saving the same set twice writes the same string.
    /// </summary>
    internal static string OverridesToConfig(HeadStyleSet set) =>
        string.Join(ConfigPairSeparator.ToString(), set.Overrides
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + ConfigKeySeparator.ToString() + kv.Value));

    internal static string ToWire(HeadStyleSet set)
    {
        var sb = new System.Text.StringBuilder();
        // host and mod are always written first, even when they are the defaults.
        sb.Append(KeyHost).Append(WireKeySeparator).Append(set.HostHead);
        sb.Append(WirePairSeparator).Append(KeyModerator).Append(WireKeySeparator).Append(set.ModeratorHead);
        // cap mirrors the set's own override cap, so whatever is serialized round-trips
        int written = 0;
        foreach (var kv in set.Overrides.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            // The post-increment stops the loop after exactly MaxOverrides entries. Example: with
            // 64 already written, written is 64 and the loop breaks.
            if (written++ >= MaxOverrides) break;
            sb.Append(WirePairSeparator).Append(kv.Key).Append(WireKeySeparator).Append(kv.Value);
        }
        return sb.ToString();
    }

    // Strict parse: malformed SteamIDs are dropped, unknown styles fall back to Default
    internal static HeadStyleSet FromWire(string? payload)
    {
        var set = new HeadStyleSet();
        foreach (var (key, raw) in ParseEntries(payload, WirePairSeparator, WireKeySeparator))
        {
            // Unlike FromConfig, an unknown style becomes Default here, so the role head or
            // override is set to "default" rather than left as it was.
            string id = IsKnown(raw) ? raw : Default;
            // The keys "host" and "mod" can never be SteamIDs, so they cannot collide with
            // overrides.
            if (key == KeyHost) set.SetHostHead(id);
            else if (key == KeyModerator) set.SetModeratorHead(id);
            else set.SetOverride(key, id);
        }
        return set;
    }

    // Splits text like "host=halo;mod=horns;<steamId>=<id>[;...]" into (key, id) pairs, the key trimmed and
    // the id normalized, skipping blanks. The first separator splits; anything after it belongs to id.
    static IEnumerable<(string Key, string Id)> ParseEntries(string? text, char pairSeparator, char keySeparator)
    {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        foreach (var pair in text!.Split(pairSeparator))
        {
            int sep = pair.IndexOf(keySeparator);
            // sep of 0 means an empty key, and -1 means no separator. Both are skipped.
            if (sep <= 0) continue;
            string key = pair.Substring(0, sep).Trim();
            // Only the first separator splits, so "a=b=c" yields key "a" and id "b=c", which then
            // fails IsKnown.
            string id = Normalize(pair.Substring(sep + 1));
            // A key that is only whitespace is dropped here, after trimming.
            if (key.Length > 0 && id.Length > 0) yield return (key, id);
        }
    }
}
