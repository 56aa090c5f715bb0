using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HeadGroup = SharePermissions.Players.HeadStylesCore.HeadGroup;

namespace SharePermissions.Players;

/// <summary>
/// The avatar slots of a head and the cosmetic pieces each one offers, the
/// art validation that narrows them to live tables, and the config and wire
/// forms of a look.
/// </summary>
internal static class AvatarSlotsCore
{
    /// <summary>The number of slots one head has.</summary>
    internal static int SlotCount => Slots.Length;
    /// <summary>Whether a key is a real slot, since the enum's int converts to
    /// anything and the live tables are one per slot.</summary>
    private static bool IsSlot(AvatarSlot slot) => (uint)slot < (uint)Slots.Length;

    /*
     * The authored pieces of a slot, in their groups, each group with its
     * pieces in cycle order. Only pieces that pass the checks land in a
     * slot's live table, and an empty group is left out of it.
     */
    private static readonly (HeadGroup Group, string[] Ids)[] HatTable = new[]
    {
        (HeadGroup.Hats, new[] { "halo", "horns", "captain", "headset", "tophat",
            "propeller", "mohawk", "antenna", "cat", "partyhat", "hardhat", "chef",
            "cowboy", "viking", "witch", "bow", "sprout", "bunny", "beanie", "santa",
            "gradcap", "fez", "beret", "ushanka", "mushroom", "unicorn", "antlers",
            "bear", "flowercrown", "sharkfin", "jester", "sombrero", "wizard",
            "cone", "earmuffs", "kitty", "catbeanie", "cap", "bucket", "tiara",
            "froghat", "chick", "axolotl", "buns", "strawberry", "snail", "foxears",
            "beeband", "emofringe", "spikes", "rockerhair", "studband", "clawclip",
            "pigtails", "heartclips", "batclip", "starclips", "bandana", "goggles",
            "bandage", "unibrow" }),
        (HeadGroup.OverHead, new[] { "raincloud", "idea", "question", "alert",
            "music", "flames", "arrow", "nest", "dizzy" }),
    };
    private static readonly (HeadGroup Group, string[] Ids)[] FaceTable = new[]
    {
        (HeadGroup.FaceItems, new[] { "glasses", "threed", "shades", "pirate", "bandit",
            "hockey", "tears", "mummy", "emoliner", "lashes", "corpsepaint" }),
        (HeadGroup.Faces, new[] { "cyclops", "visor", "sleepy", "angry", "boxy",
            "happy", "wink", "alien", "zombie" }),
        (HeadGroup.Eyes, new[] { "cat", "hearts", "stars", "xeyes", "spiral", "dollar",
            "googly", "sparkle", "target", "pixel", "kittyeyes", "anime", "button",
            "tiny", "snake", "flowereyes", "crescent", "paw", "joy", "squint",
            "puppy", "clover", "gem", "droopy" }),
    };
    private static readonly (HeadGroup Group, string[] Ids)[] BottomTable = new[]
    {
        (HeadGroup.Mouths, new[] { "skull", "chomper", "beard", "goatee", "fangs",
            "bucktooth", "grill", "tongue", "braces", "stitches", "zipper", "underbite",
            "kittymouth", "gaptooth", "shark", "goldtooth", "bubblegum", "lollipop",
            "pacifier", "blep", "scarf", "bowtie", "rose", "snakebites", "lipstick",
            "pout", "choker", "spikecollar", "chain" }),
    };
    private static readonly (HeadGroup Group, string[] Ids)[] NoseTable = new[]
    {
        (HeadGroup.FaceItems, new[] { "clown", "blush", "kittynose", "buttonnose",
            "potato", "beak", "dognose", "snout", "heartnose", "bunnynose", "bearnose",
            "bandaid", "bubble", "septum", "undereye", "glitter" }),
    };
    private static readonly (HeadGroup Group, string[] Ids)[] MoustacheTable = new[]
    {
        (HeadGroup.FaceItems, new[] { "mustache", "handlebar", "walrus", "pencil", "curly",
            "dali", "whiskers", "milk", "chevron", "pinkstache", "heartstache",
            "muttonchops", "rocker" }),
    };
    private static readonly (HeadGroup Group, string[] Ids)[] UpperTable = new[]
    {
        (HeadGroup.FaceItems, new[] { "chompfangs", "nosehole", "crack" }),
    };

    /// <summary>
    /// The live tables are indexed by the enum's int, so this relies on the slot values running
    /// from zero without gaps; IsSlot bounds every index against this array's length.
    /// </summary>
    private static readonly AvatarSlot[] Slots = (AvatarSlot[])Enum.GetValues(typeof(AvatarSlot));
    /// <summary>The live tables, one per slot, built on demand or by the
    /// last validation.</summary>
    private static readonly LiveTable[] live = new LiveTable[Slots.Length];
    /// <summary>
    /// The sixteen colour swatches a slot may carry, as hex strings.
    /// </summary>
    internal static readonly IReadOnlyList<string> Swatches = new[]
    {
        "f2f2f2", "a8adb8", "3a3a42", "8a5a3a", "f0d08a", "ff8ac0", "e040c8",
        "8a4ae8", "e8303a", "ff8a2a", "ffd93a", "9ee04a", "2fae5a", "2ac2b0",
        "5ab8ff", "3a62e8",
    };

    /// <summary>
    /// The group sections one slot offers, each with the ids of its live
    /// table, and nothing at all for a value that is not a slot.
    /// </summary>
    internal static IReadOnlyList<(HeadGroup Group, IReadOnlyList<string> Ids)> Sections(AvatarSlot slot)
    {
        if (!IsSlot(slot))
        {
            return Array.Empty<(HeadGroup, IReadOnlyList<string>)>();
        }
        return Live(slot).Sections;
    }

    /// <summary>
    /// Whether the id is a live piece of the slot.
    /// </summary>
    internal static bool InSlot(AvatarSlot slot, string id)
    {
        return id != null && IsSlot(slot) && Live(slot).Members.Contains(id);
    }

    /// <summary>
    /// Whether a piece in this slot takes a colour, per piece and per slot.
    /// </summary>
    internal static bool IsColorable(AvatarSlot slot, string id)
    {
        return id != null && IsSlot(slot) && Live(slot).Colorable.Contains(id);
    }

    /// <summary>
    /// The look with a remembered colour put on the slot, when the slot's
    /// piece takes a colour and carries none yet; otherwise the look as is.
    /// </summary>
    internal static HeadLook WithRememberedColor(HeadLook look, AvatarSlot slot, string remembered)
    {
        if (remembered == null || look.IsWhole || look.IsStock || !IsSlot(slot))
        {
            return look;
        }
        if (!IsColorable(slot, look.PieceOf(slot)) || look.ColorOf(slot) != null)
        {
            return look;
        }
        return look.WithColor(slot, remembered);
    }

    /// <summary>
    /// Whether the only change between two looks is a different colour on
    /// one slot that had a colour before and after.
    /// </summary>
    internal static bool IsRetintOnly(HeadLook from, HeadLook to, AvatarSlot slot)
    {
        if (!IsSlot(slot) || from.IsWhole || to.IsWhole)
        {
            return false;
        }
        string before = from.ColorOf(slot);
        string after = to.ColorOf(slot);
        if (before == null || after == null || string.Equals(before, after, StringComparison.Ordinal))
        {
            return false;
        }
        return from.WithColor(slot, after) == to;
    }

    /// <summary>
    /// One slot's live pieces: the sections the picker walks, the union of
    /// their ids for membership, and the subset that takes a colour.
    /// </summary>
    private sealed class LiveTable
    {
        internal LiveTable(IReadOnlyList<(HeadGroup Group, IReadOnlyList<string> Ids)> sections,
            HashSet<string> colorable)
        {
            Sections = sections;
            Members = new HashSet<string>(sections.SelectMany(s => s.Ids),
                StringComparer.Ordinal);
            Colorable = colorable;
        }
        internal IReadOnlyList<(HeadGroup Group, IReadOnlyList<string> Ids)> Sections { get; }
        internal HashSet<string> Members { get; }
        internal HashSet<string> Colorable { get; }
    }

    /// <summary>The authored table of a slot, null for a value that is not one.</summary>
    private static (HeadGroup Group, string[] Ids)[] TableOf(AvatarSlot slot) => slot switch
    {
        AvatarSlot.Hat => HatTable,
        AvatarSlot.Face => FaceTable,
        AvatarSlot.Bottom => BottomTable,
        AvatarSlot.Nose => NoseTable,
        AvatarSlot.Moustache => MoustacheTable,
        AvatarSlot.Upper => UpperTable,
        _ => null,
    };

    /// <summary>
    /// The live table of one slot. Without a validation it is built once on
    /// demand with no art source, so only the structural checks apply.
    /// </summary>
    private static LiveTable Live(AvatarSlot slot)
    {
        ref var table = ref live[(int)slot];
        // The first lookup builds the table and caches it in place through the ref; a later
        // Validate overwrites it, and ResetValidation clears it so the next lookup builds it
        // again.
        return table ??= Build(slot, facts: null, lines: null);
    }

    /// <summary>
    /// The most digits an actor-number key may have on the wire.
    /// </summary>
    private const int MaxActorDigits = 9;

    /// <summary>
    /// Validates every table against an art source and stores the result in
    /// the live tables, returning a line for every dropped piece and every
    /// slot left empty.
    /// </summary>
    internal static IReadOnlyList<string> Validate(AvatarArtFacts facts)
    {
        var lines = new List<string>();
        foreach (var slot in Slots)
        {
            // Every table is rebuilt before any emptiness is reported, so the empty-slot lines
            // come after all the drop lines.
            live[(int)slot] = Build(slot, facts, lines);
        }
        foreach (var slot in Slots)
        {
            // A slot whose pieces all fail still gets an empty live table, not a null one, so
            // later lookups do not fall back to an unvalidated build.
            if (live[(int)slot].Members.Count == 0)
            {
                lines.Add($"{slot} slot is empty: every piece was dropped");
            }
        }
        return lines;
    }

    /// <summary>Drops the live tables so they are built again.</summary>
    internal static void ResetValidation() => Array.Clear(live, 0, live.Length);

    /// <summary>
    /// The sections of one slot's table with the failing pieces dropped, the
    /// drop reasons appended when lines is given, plus the subset of the
    /// kept pieces that takes a colour.
    /// </summary>
    private static LiveTable Build(AvatarSlot slot, AvatarArtFacts facts, List<string> lines)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var colorable = new HashSet<string>(StringComparer.Ordinal);
        var sections = new List<(HeadGroup Group, IReadOnlyList<string> Ids)>();
        // A value that is not a slot has no authored table, and it builds to an empty live table
        // rather than throwing.
        foreach (var (group, ids) in TableOf(slot) ?? Array.Empty<(HeadGroup, string[])>())
        {
            var kept = new List<string>();
            foreach (var id in ids)
            {
                // The order of the checks decides the reported reason: an unknown id or "default"
                // is refused before the duplicate check, so it never counts as seen. A duplicate
                // is refused before the art check, and with no art source any surviving id is kept
                // as is.
                string reason = !HeadStylesCore.IsKnown(id) || id == "default"
                    ? "not a selectable head"
                    : !seen.Add(id) ? "listed twice"
                    : facts == null ? null
                    : ArtFailure(slot, id, facts);
                if (reason == null)
                {
                    kept.Add(id);
                    // Without an art source nothing counts as colourable, so colour memory and
                    // retints stay off until a validation runs.
                    if (facts != null && TakesColor(slot, id, facts))
                    {
                        colorable.Add(id);
                    }
                }
                else
                {
                    lines?.Add($"{slot} piece '{id}' dropped: {reason}");
                }
            }
            // A group with no surviving piece is left out, so the picker never shows an empty
            // section.
            if (kept.Count > 0)
            {
                sections.Add((group, kept.AsReadOnly()));
            }
        }
        return new LiveTable(sections.AsReadOnly(), colorable);
    }

    /// <summary>
    /// Whether the piece takes a colour in this slot. A check that throws
    /// counts as no.
    /// </summary>
    private static bool TakesColor(AvatarSlot slot, string id, AvatarArtFacts facts)
    {
        // Colourability is checked only for pieces that already passed ArtFailure, so a failure
        // here drops the colour and never the piece.
        try { return facts.Colorable(id, slot); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The reason a piece fails the art checks of its slot, or null when it
    /// passes. A check that throws fails the piece.
    /// </summary>
    private static string ArtFailure(AvatarSlot slot, string id, AvatarArtFacts facts)
    {
        try
        {
            switch (slot)
            {
                case AvatarSlot.Hat:
                    if (!facts.HasTopper(id)) return "no topper";
                    return facts.TracksTopperOnly(id) ? null : "an animation track writes more than the topper";
                case AvatarSlot.Face:
                    // A face piece passes with any one of dome, eyes or a face-level topper. Nose,
                    // moustache and upper pieces need a face-level topper, and their animation
                    // tracks may touch only the topper.
                    return facts.HasDome(id) || facts.HasEyes(id)
                        || (facts.HasTopper(id) && facts.TopperFaceLevel(id))
                        ? null : "no dome, eyes or face-level topper";
                case AvatarSlot.Nose:
                case AvatarSlot.Moustache:
                case AvatarSlot.Upper:
                    if (!facts.HasTopper(id)) return "no topper";
                    if (!facts.TopperFaceLevel(id)) return "its topper is not face level";
                    return facts.TracksTopperOnly(id) ? null : "an animation track writes more than the topper";
                case AvatarSlot.Bottom:
                    return facts.HasJaw(id) || facts.HasJawOverlay(id)
                        ? null : "no jaw or jaw overlay";
                default:
                    return "no art rule for this slot";
            }
        }
        catch (Exception ex)
        {
            // Only the type name goes into the line, so one broken asset costs one dropped piece
            // with a short reason, and the rest of the validation still runs.
            return $"its art check threw {ex.GetType().Name}";
        }
    }

    /// <summary>
    /// One look from its six piece fields and six colour fields; the colours
    /// are dropped altogether when none is given.
    /// </summary>
    internal static HeadLook FromFields(string hat, string face, string bottom,
        string nose, string moustache, string hatColor, string faceColor,
        string bottomColor, string noseColor, string moustacheColor,
        string upper, string upperColor)
    {
        var faceId = HeadStylesCore.Normalize(face);
        var noseId = HeadStylesCore.Normalize(nose);
        var moustacheId = HeadStylesCore.Normalize(moustache);
        // Without a moustache field, a nose or moustache piece sent in the
        // face field moves to its own slot (the nose only when that is free).
        if (moustache == null && !InSlot(AvatarSlot.Face, faceId))
        {
            if (InSlot(AvatarSlot.Nose, faceId))
            {
                if (!InSlot(AvatarSlot.Nose, noseId))
                {
                    noseId = faceId;
                    faceId = "";
                }
            }
            else if (InSlot(AvatarSlot.Moustache, faceId))
            {
                moustacheId = faceId;
                faceId = "";
            }
        }
        // With every colour field null the colours are passed as null rather than six nulls, so
        // JoinFields can write the short five-field form again.
        var colors = hatColor == null && faceColor == null && bottomColor == null
            && noseColor == null && moustacheColor == null && upperColor == null
            ? null
            : (new[] { hatColor, faceColor, bottomColor, noseColor, moustacheColor, upperColor });
        return HeadLook.Built(HeadStylesCore.Normalize(hat), faceId, HeadStylesCore.Normalize(bottom),
            noseId, moustacheId, HeadStylesCore.Normalize(upper), colors);
    }

    /// <summary>A stored pick as a look, empty is the stock look.</summary>
    internal static HeadLook ParseConfig(string raw) => ParseFields(raw);
    /// <summary>A look as its stored pick, the stock look and a whole-head
    /// pick store as empty.</summary>
    internal static string ToConfig(HeadLook look) => look.IsStock || look.IsWhole ? "" : Fields(look);

    /// <summary>
    /// The wire form of a look dictionary: actor-number-keyed entries,
    /// ordered by actor, without stock and whole-head looks, at most 64.
    /// </summary>
    internal static string LooksToWire(IEnumerable<KeyValuePair<int, HeadLook>> looks)
    {
        // Only positive keys are written, so every key written here is also one LooksFromWire will
        // accept.
        return string.Join(WirePairSeparator.ToString(),
            looks.Where(kv => kv.Key > 0 && !kv.Value.IsStock && !kv.Value.IsWhole)
                .OrderBy(kv => kv.Key)
                .Take(HeadStylesCore.MaxOverrides)
                .Select(kv => kv.Key.ToString(CultureInfo.InvariantCulture) + WireKeySeparator
                    + Fields(kv.Value)));
    }

    /// <summary>
    /// The dictionary form of a wire payload, positive actor keys of nine
    /// digits at most only, stock looks skipped, bounded at 64 actors so a
    /// hostile payload cannot grow it.
    /// </summary>
    internal static Dictionary<int, HeadLook> LooksFromWire(string payload)
    {
        var result = new Dictionary<int, HeadLook>();
        if (string.IsNullOrWhiteSpace(payload))
        {
            return result;
        }
        foreach (var entry in payload.Split(WirePairSeparator))
        {
            int sep = entry.IndexOf(WireKeySeparator);
            // A key at position zero or a missing separator skips the entry. The look text is
            // everything after the first '=', so further '=' signs stay in the fields.
            if (sep <= 0 || !TryParseActorKey(entry.Substring(0, sep).Trim(), out int actor))
            {
                continue;
            }
            var look = ParseFields(entry.Substring(sep + 1));
            // A blank look text parses to stock and is skipped. A whole-head look is not filtered
            // on receipt.
            if (look.IsStock)
            {
                continue;
            }
            // A repeated actor still overwrites within the cap, so a later entry replaces an
            // earlier one even when the dictionary is already full.
            if (result.Count >= HeadStylesCore.MaxOverrides && !result.ContainsKey(actor))
            {
                continue;
            }
            result[actor] = look;
        }
        return result;
    }

    /// <summary>
    /// A look with every piece emptied that is a role look-alike for this
    /// role; unchanged when there is none, and for whole-head and stock looks.
    /// </summary>
    internal static HeadLook WithoutRoleLookAlikes(HeadLook look, HeadRole role,
        string hostHead, string moderatorHead)
    {
        if (look.IsWhole || look.IsStock)
        {
            return look;
        }
        // Each piece field is tested on its own, so a host head worn as a hat is dropped while the
        // rest of the look stays.
        bool Alike(string id) => RoleLookAlikeOf(id, role, hostHead, moderatorHead) != RoleLookAlike.None;
        bool DropHat = Alike(look.Hat), DropFace = Alike(look.Face),
            DropBottom = Alike(look.Bottom), DropNose = Alike(look.Nose),
            DropMoustache = Alike(look.Moustache), DropUpper = Alike(look.Upper);
        if (!(DropHat || DropFace || DropBottom || DropNose || DropMoustache || DropUpper))
        {
            return look;
        }
        return HeadLook.Built(DropHat ? null : look.Hat,
            DropFace ? null : look.Face,
            DropBottom ? null : look.Bottom,
            DropNose ? null : look.Nose,
            DropMoustache ? null : look.Moustache,
            DropUpper ? null : look.Upper,
            look.CopyColors());
    }

    /// <summary>
    /// Which role head an id copies for a player of this role: the host head
    /// for anyone but the host, the moderator head for anyone but the
    /// moderator, None otherwise and for a null id.
    /// </summary>
    internal static RoleLookAlike RoleLookAlikeOf(string id, HeadRole role,
        string hostHead, string moderatorHead)
    {
        if (id == null)
        {
            return RoleLookAlike.None;
        }
        // The host head is a look-alike for every role but the host, the moderator head for every
        // role but the moderator. When both ids are equal, the host head is reported first.
        if (id == hostHead && role != HeadRole.Host)
        {
            return RoleLookAlike.HostHead;
        }
        if (id == moderatorHead && role != HeadRole.Moderator)
        {
            return RoleLookAlike.ModeratorHead;
        }
        return RoleLookAlike.None;
    }

    /// <summary>
    /// A stored or sent look back from its comma-separated fields; empty is
    /// the stock look, and fields past the end of the text read as null.
    /// </summary>
    private static HeadLook ParseFields(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return HeadLook.Stock;
        }
        var fields = text.Split(FieldSeparator);
        // Split always yields at least one element, so fields[0] is safe. For example "tophat,cat"
        // gives a hat, a face and ten null fields.
        return FromFields(fields[0], FieldAt(fields, 1), FieldAt(fields, 2),
            FieldAt(fields, 3), FieldAt(fields, 4), FieldAt(fields, 5),
            FieldAt(fields, 6), FieldAt(fields, 7), FieldAt(fields, 8),
            FieldAt(fields, 9), FieldAt(fields, 10), FieldAt(fields, 11));
    }

    /// <summary>One positional field, null past the end of the payload.</summary>
    private static string FieldAt(string[] fields, int index) =>
        index < fields.Length ? fields[index] : null;

    /// <summary>
    /// A look as wire and config fields.
    /// </summary>
    private static string Fields(HeadLook look) =>
        JoinFields(look.Hat, look.Face, look.Bottom, look.Nose, look.Moustache,
            look.Upper, look.CopyColors());

    /// <summary>
    /// The fields from the six ids and the colours: the five core ids, then
    /// the first five colours when there are colours or an upper piece, then
    /// the upper piece and its colour when there is one. The colours may be
    /// null or shorter, a missing one is an empty field.
    /// </summary>
    internal static string JoinFields(string hat, string face, string bottom,
        string nose, string moustache, string upper, string[] colors)
    {
        string TailField(string[] values, int index) =>
            values == null || index >= values.Length ? null : values[index];

        var core = hat + FieldSeparator + face + FieldSeparator + bottom + FieldSeparator + nose
            + FieldSeparator + moustache;
        // Three widths come out of this: 5 fields with no colours and no upper, 10 with colours
        // but no upper, and 12 with an upper. With an upper but no colours, the five colour fields
        // are written empty.
        if (colors == null && upper == null)
        {
            return core;
        }
        core = core + FieldSeparator + TailField(colors, 0) + FieldSeparator
            + TailField(colors, 1) + FieldSeparator + TailField(colors, 2) + FieldSeparator
            + TailField(colors, 3) + FieldSeparator + TailField(colors, 4);
        if (upper == null)
        {
            return core;
        }
        return core + FieldSeparator + upper + FieldSeparator + TailField(colors, 5);
    }

    /// <summary>A stored pick's fields as send arguments, 5, 10 or 12 of
    /// them by the field count, missing ones as empty strings.</summary>
    internal static object[] ToWireArgs(string config)
    {
        var fields = (config ?? "").Split(FieldSeparator);
        // Any count from 6 to 10 is padded to 10 and anything above 10 becomes 12. For example 7
        // fields give 10 arguments, the last three empty, and 13 fields drop the thirteenth.
        int width = fields.Length <= 5 ? 5 : (fields.Length <= 10 ? 10 : 12);
        var args = new object[width];
        for (int i = 0; i < width; i++)
        {
            args[i] = FieldAt(fields, i) ?? "";
        }
        return args;
    }

    /// <summary>
    /// A positive actor key of digits only, nine at most; anything else is a
    /// malformed wire entry.
    /// </summary>
    private static bool TryParseActorKey(string key, out int actor)
    {
        actor = 0;
        // The nine-digit cap keeps the running value under int.MaxValue, so the loop cannot
        // overflow; 999999999 is the largest key accepted.
        if (key.Length == 0 || key.Length > MaxActorDigits)
        {
            return false;
        }
        foreach (char c in key)
        {
            if (c < '0' || c > '9')
            {
                return false;
            }
            actor = actor * 10 + (c - '0');
        }
        // All zeros, such as "000", parse to 0 and are refused.
        return actor > 0;
    }

    private const char FieldSeparator = ',';
    private const char WirePairSeparator = ';';
    private const char WireKeySeparator = '=';
}
