/*
 * Holds the closed catalogue of head ids and the pure rules around them: which ids are known or
 * renderable, how the picker groups them, how a player's head or look is resolved from a
 * HeadStyleSet, and how head state travels as text. The wire form separates pairs with ';' and key
 * from value with '=', the config form uses ',' and ':', and both are read through ParseEntries,
 * which trims keys and normalizes values. Wire readers are lenient: malformed pairs are skipped,
 * and an unknown id becomes the default head instead of failing the payload. Writers sort their
 * entries and cap them, so equal state gives equal text. Signature Steam ids win in both
 * resolvers.
 */
using System.Collections.Generic;
using System.Text;

namespace SharePermissions.Players
{
    internal static class HeadStylesCore
    {
        /// <summary>The wire name for "take the stock hat back"; also what an unknown received id maps to.</summary>
        internal const string Default = "default";

        /// <summary>The out-of-the-box authority heads.</summary>
        internal const string DefaultHostHead = "halo";

        internal const string DefaultModeratorHead = "horns";

        /// <summary>
        /// Shared cap: per-player overrides in HeadStyleSet, own picks on the wire, and built looks
        /// in HeadStyles.SetBuilt all stop taking new entries at 64.
        /// </summary>
        internal const int MaxOverrides = 64;

        /// <summary>
        /// Reserved wire keys for the two role heads; any other key in the head payload is read as
        /// a Steam id override.
        /// </summary>
        private const string KeyHost = "host";

        private const string KeyModerator = "mod";

        /// <summary>
        /// Nine digits tops out at 999,999,999, below int.MaxValue, so TryParseActorKey's digit
        /// loop cannot overflow.
        /// </summary>
        private const int MaxActorDigits = 9;

        private const char WirePairSeparator = ';';

        private const char WireKeySeparator = '=';

        /// <summary>
        /// The config form uses different separators from the wire form, so the two strings are not
        /// interchangeable.
        /// </summary>
        private const char ConfigPairSeparator = ',';

        private const char ConfigKeySeparator = ':';

        /// <summary>
        /// Display order comes from PickerGroupTable, not from this declaration; Other is appended
        /// last by PickerSections even though it sits before Mouths here.
        /// </summary>
        internal enum HeadGroup { Hats, FaceItems, Faces, Eyes, OverHead, Other, Mouths }

        /// <summary>Picker headings in display order, with the ids actually shipped in each. Derived from
        /// <see cref="PickerGroupTable"/>; an id with no group sorts into Other.</summary>
        internal static IReadOnlyList<(HeadGroup Group, IReadOnlyList<string> Ids)> PickerSections()
        {
            // The sections are computed once and cached in pickerSections for every later call.
            if (pickerSections != null)
            {
                return pickerSections;
            }

            // Seeding with Default keeps "default" out of every heading, and Add returning false
            // also stops an id listed under two groups from showing twice; the first group wins.
            HashSet<string> placed = new HashSet<string>(System.StringComparer.Ordinal) { Default };
            List<(HeadGroup Group, IReadOnlyList<string> Ids)> sections =
                new List<(HeadGroup Group, IReadOnlyList<string> Ids)>();
            foreach ((HeadGroup group, string[] ids) in PickerGroupTable)
            {
                List<string> present = new List<string>();
                foreach (string id in ids)
                {
                    // A table id that is not in Ids is skipped, so the picker only offers ids
                    // IsKnown accepts.
                    if (IsKnown(id) && placed.Add(id))
                    {
                        present.Add(id);
                    }
                }

                // A group whose ids were all skipped or already placed gets no heading at all.
                if (present.Count > 0)
                {
                    sections.Add((group, present));
                }
            }

            // Defends against an id added to Ids without assigning it a group.
            List<string> unordered = new List<string>();
            // Walking Ids in order after the table means a shipped id missing from every group
            // still appears, in Ids order, under Other.
            foreach (string id in Ids)
            {
                if (placed.Add(id))
                {
                    unordered.Add(id);
                }
            }

            if (unordered.Count > 0)
            {
                sections.Add((HeadGroup.Other, unordered));
            }

            pickerSections = sections;
            return sections;
        }

        /// <summary>The shipped head ids, "default" included. A closed list rather than free text.</summary>
        internal static readonly IReadOnlyList<string> Ids = new[]
        {
            "default",
            "halo", "horns", "captain",
            "headset", "tophat", "propeller", "mohawk", "antenna",
            "cat",
            "cyclops", "visor", "sleepy", "angry", "boxy", "chomper",
            "partyhat", "hardhat", "chef", "cowboy", "viking", "witch",
            "bow", "sprout", "bunny", "shades", "glasses", "bandana", "mustache", "pirate", "hearts",
            "stars", "xeyes", "happy", "cracked", "skull", "beanie", "santa",
            "gradcap", "fez", "beret", "ushanka", "astronaut", "mushroom",
            "unicorn", "antlers", "bear", "flowercrown", "raincloud", "sharkfin",
            "blush", "clown", "bandit", "wink", "spiral", "dollar", "triclops", "googly", "pumpkin",
            "tears", "bandage", "jester", "sombrero", "wizard", "knight", "pharaoh", "cone", "earmuffs",
            "panda", "owl", "pig", "alien", "zombie", "vampire", "mummy", "monster",
            "sparkle", "target", "pixel", "unibrow", "goggles", "hockey", "threed",
            "idea", "question", "alert", "music", "flames", "arrow", "nest", "dizzy",
            "beard", "goatee", "fangs", "bucktooth", "grill", "tongue", "braces", "stitches", "zipper",
            "underbite", "kitty", "catbeanie", "cap", "bucket", "tiara", "froghat", "chick",
            "kittyeyes", "anime", "button", "tiny", "snake", "flowereyes", "crescent", "kittynose",
            "buttonnose", "potato", "beak", "dognose", "snout", "handlebar", "walrus", "pencil",
            "curly", "dali", "whiskers", "kittymouth", "gaptooth", "shark", "goldtooth",
            "axolotl", "buns", "strawberry", "snail", "foxears", "beeband",
            "paw", "joy", "squint", "puppy", "clover", "gem", "heartnose", "bunnynose", "bearnose",
            "bandaid",
            "bubble", "milk", "chevron", "pinkstache", "heartstache",
            "bubblegum", "lollipop", "pacifier", "blep", "scarf", "bowtie", "rose",
            "emofringe", "spikes", "rockerhair", "studband", "clawclip", "pigtails", "heartclips",
            "batclip", "starclips", "emoliner", "lashes", "droopy",
            "corpsepaint", "septum", "undereye", "glitter", "muttonchops", "rocker", "snakebites",
            "lipstick", "pout", "choker", "spikecollar", "chain", "chompfangs",
            "nosehole", "crack", "angrybrows", "worrybrows",
            "scar", "shiner", "sweatdrop", "angermark", "eyeblack", "freckles",
            "elfhat", "treehat", "lightantlers", "giftbow", "snowpile", "icecrown",
            "coaleyes", "carrotnose", "icicles", "candycane", "bellcollar", "holly", "frostbrow",
        };

        /// <summary>Group heading per shipped id, in Ids order within each group. The closed mapping that
        /// keeps the picker total; a shipped id with no group sorts into Other rather than vanishing.</summary>
        private static readonly (HeadGroup Group, string[] Ids)[] PickerGroupTable =
        {
            (HeadGroup.Hats, new[]
            {
                "halo", "horns", "captain", "headset", "tophat", "propeller", "mohawk", "antenna",
                "cat", "partyhat", "hardhat", "chef", "cowboy", "viking", "witch", "bow", "sprout",
                "bunny", "bandana", "beanie", "santa", "gradcap", "fez", "beret", "ushanka",
                "astronaut", "mushroom", "unicorn", "antlers", "bear", "flowercrown", "sharkfin",
                "jester", "sombrero", "wizard", "knight", "pharaoh", "cone", "earmuffs", "kitty",
                "catbeanie", "cap", "bucket", "tiara", "froghat", "chick", "axolotl", "buns",
                "strawberry", "snail", "foxears", "beeband", "emofringe", "spikes", "rockerhair",
                "studband", "clawclip", "pigtails", "heartclips", "batclip", "starclips",
                "elfhat", "treehat", "lightantlers", "giftbow", "snowpile", "icecrown",
            }),
            (HeadGroup.FaceItems, new[]
            {
                "shades", "glasses", "threed", "goggles", "mustache", "unibrow", "pirate", "bandit",
                "hockey", "blush", "clown", "tears", "bandage", "kittynose", "buttonnose", "potato",
                "beak", "dognose", "snout", "heartnose", "bunnynose", "bearnose", "bandaid", "bubble",
                "handlebar", "walrus", "pencil", "curly", "dali", "whiskers", "milk", "chevron",
                "pinkstache", "heartstache", "emoliner", "lashes", "corpsepaint", "septum",
                "undereye", "glitter", "muttonchops", "rocker", "chompfangs", "nosehole", "crack",
                "angrybrows", "worrybrows", "scar", "shiner", "sweatdrop", "angermark", "eyeblack",
                "freckles", "coaleyes", "carrotnose", "icicles", "holly", "frostbrow",
            }),
            (HeadGroup.Faces, new[]
            {
                "cyclops", "visor", "sleepy", "angry", "boxy", "chomper", "happy", "cracked", "skull",
                "wink", "triclops", "pumpkin", "panda", "owl", "pig", "alien", "zombie", "vampire",
                "mummy", "monster",
            }),
            (HeadGroup.Eyes, new[]
            {
                "hearts", "stars", "xeyes", "spiral", "dollar", "googly", "sparkle", "target", "pixel",
                "kittyeyes", "anime", "button", "tiny", "snake", "flowereyes", "crescent", "paw", "joy",
                "squint", "puppy", "clover", "gem", "droopy",
            }),
            (HeadGroup.OverHead, new[]
            {
                "raincloud", "idea", "question", "alert", "music", "flames", "arrow", "nest", "dizzy",
            }),
            (HeadGroup.Mouths, new[]
            {
                "beard", "goatee", "fangs", "bucktooth", "grill", "tongue", "braces", "stitches",
                "zipper", "underbite", "kittymouth", "gaptooth", "shark", "goldtooth", "bubblegum",
                "lollipop", "pacifier", "blep", "scarf", "bowtie", "rose", "snakebites", "lipstick",
                "pout", "choker", "spikecollar", "chain", "candycane", "bellcollar",
            }),
        };

        /// <summary>
        /// Static field initializers run in declaration order, so this set must stay below Ids;
        /// built from Ids, it makes IsKnown an exact, case-sensitive lookup.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Known =
            new System.Collections.Generic.HashSet<string>(Ids, System.StringComparer.Ordinal);

        /// <summary>Steam ids that always wear a head, no host picking required. These take precedence
        /// over the host's own entries.</summary>
        private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string>
            Signatures = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                { "76561190000000001", "gentleman" },
                { "76561190000000002", "imp" },
                { "76561190000000003", "capybara" },
            };

        /// <summary>Every signature value: acceptable even though it is not a shipped id, see
        /// <see cref="IsRenderable"/>.</summary>
        private static readonly System.Collections.Generic.HashSet<string>
            SignatureIds = new System.Collections.Generic.HashSet<string>(Signatures.Values, System.StringComparer.Ordinal);

        /// <summary>
        /// NotNullWhen(true) tells the compiler that id is non-null whenever this returns true,
        /// which lets callers use it without a further null check.
        /// </summary>
        internal static bool IsKnown([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string id)
        {
            return id != null && Known.Contains(id);
        }

        /// <summary>The id this Steam id always wears, or null when it is not a signature holder.</summary>
        internal static string SignatureFor(string steamId)
        {
            return !string.IsNullOrEmpty(steamId) && Signatures.TryGetValue(steamId, out string id)
                ? id
                : null;
        }

        /// <summary>True for a shipped id or a signature value. Only exact matching is used.</summary>
        internal static bool IsRenderable([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string id)
        {
            // HeadStyleCache.GetLook uses this to turn a whole look that names nothing renderable
            // back into the stock head; a signature value passes here even though IsKnown rejects
            // it.
            return IsKnown(id) || (id != null && SignatureIds.Contains(id));
        }

        internal static string Normalize(string id)
        {
            // Null becomes the empty string, so " Halo " and "halo" compare equal afterwards while
            // null reads as empty.
            return (id ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>The head a player wears: a signature head, else (once the state is advertised, or on the
        /// master) the set's resolution; otherwise null.</summary>
        internal static string Resolve(HeadStyleSet set, bool advertised, bool isMaster,
            string steamId, HeadRole role, string ownPick = null)
        {
            // The signature check comes before the advertised gate, so a signature head shows even
            // before any head state has landed.
            string signature = SignatureFor(steamId);
            if (signature != null)
            {
                return signature;
            }

            // A non-master client with no announced state yet returns null, which
            // HeadStyles.Resolve documents as leaving the current head alone.
            if (!advertised && !isMaster)
            {
                return null;
            }

            return set.Resolve(steamId, role, ownPick);
        }

        /// <summary>The look one player wears: a signature head; else stock until advertised (unless master);
        /// else a per-player override; else a built look minus the pieces that mirror the role's heads;
        /// else the set's resolution as a whole look.</summary>
        internal static HeadLook ResolveLook(HeadStyleSet set, bool advertised, bool isMaster,
            string steamId, HeadRole role, string ownPick, HeadLook built)
        {
            // Same precedence as Resolve, but expressed as a look: the signature id wrapped as a
            // whole look.
            string signature = SignatureFor(steamId);
            if (signature != null)
            {
                return HeadLook.Whole(signature);
            }

            if (!advertised && !isMaster)
            {
                return HeadLook.Stock;
            }

            // A host-set override beats the player's own built look.
            string whole = set.GetOverride(steamId);
            if (whole != null)
            {
                return HeadLook.Whole(whole);
            }

            // A whole look passed in as built is ignored here and falls through to the role
            // resolution below.
            if (!built.IsWhole)
            {
                // A built look keeps its pieces, minus any that mirror the role's keyed heads; if nothing
                // is left, the role's head applies.
                HeadLook kept = AvatarSlotsCore.WithoutRoleLookAlikes(built, role, set.HostHead, set.ModeratorHead);
                // If every piece mirrored a role head, the stripped look is stock and the role's
                // keyed head is used instead.
                if (!kept.IsStock)
                {
                    return kept;
                }
            }

            // For a player with no override, no role and no usable built look, set.Resolve yields
            // null, and that null is wrapped as is.
            return HeadLook.Whole(set.Resolve(steamId, role, ownPick));
        }

        /// <summary>Parses a self-pick: empty clears the actor's pick, a known id holds it, anything else
        /// is refused as not a head.</summary>
        internal static bool TryParseOwnPick(string raw, out string id)
        {
            id = null;
            string value = Normalize(raw);
            // Empty or whitespace input succeeds with id left null, which callers read as clearing
            // the pick; " CAT " normalizes to "cat" and is held.
            if (value.Length == 0)
            {
                return true;
            }

            if (!IsKnown(value))
            {
                return false;
            }

            id = value;
            return true;
        }

        internal static string OwnPicksToWire(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, string>> picks)
        {
            var ordered = new System.Collections.Generic.List<string>();
            // Actor numbers of zero or below and ids outside the catalogue are dropped before
            // ordering.
            System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, string>> known =
                System.Linq.Enumerable.Where(picks, kv => kv.Key > 0 && IsKnown(kv.Value));
            // Sorted by actor and capped at 64, so {7: "halo", 3: "cat"} always writes as
            // "3=cat;7=halo".
            foreach (var pair in System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderBy(known, kv => kv.Key), MaxOverrides))
            {
                ordered.Add(pair.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + WireKeySeparator + pair.Value);
            }

            return string.Join(WirePairSeparator.ToString(), ordered);
        }

        internal static System.Collections.Generic.Dictionary<int, string> OwnPicksFromWire(string payload)
        {
            var picks = new System.Collections.Generic.Dictionary<int, string>();
            foreach ((string keyText, string id) in ParseEntries(payload, WirePairSeparator, WireKeySeparator))
            {
                // An actor already in the map may be overwritten even at the cap, so a later
                // duplicate wins; a new actor past 64 entries is ignored.
                if (TryParseActorKey(keyText, out int actor)
                    && (picks.ContainsKey(actor) || picks.Count < MaxOverrides))
                {
                    // An unknown id still records the pick, as "default", instead of dropping the
                    // actor's entry.
                    picks[actor] = IsKnown(id) ? id : Default;
                }
            }

            return picks;
        }

        internal static HeadStyleSet FromConfig(string hostHead, string moderatorHead, string overridesCsv)
        {
            HeadStyleSet set = new HeadStyleSet();
            // SetHostHead refuses unknown ids, so a bad config value leaves the built-in "halo" in
            // place; the moderator head likewise keeps "horns".
            set.SetHostHead(Normalize(hostHead));
            set.SetModeratorHead(Normalize(moderatorHead));

            // An unknown id is dropped by SetOverride, so a bad entry does not wipe the rest.
            foreach ((string steamId, string id) in ParseEntries(overridesCsv, ConfigPairSeparator, ConfigKeySeparator))
            {
                // SetOverride also refuses keys SteamIdText.IsWellFormed rejects and new keys past
                // the cap, and its return value is not needed here.
                set.SetOverride(steamId, id);
            }

            return set;
        }

        internal static string OverridesToConfig(HeadStyleSet set)
        {
            var entries = new System.Collections.Generic.List<string>();
            // Ordinal sorting by Steam id makes the written config stable regardless of dictionary
            // order; each pair is "steamid:id".
            foreach (var pair in System.Linq.Enumerable.OrderBy(set.Overrides, kv => kv.Key, System.StringComparer.Ordinal))
            {
                entries.Add(pair.Key + ConfigKeySeparator + pair.Value);
            }

            return string.Join(ConfigPairSeparator.ToString(), entries);
        }

        /// <summary>The wire form of the current head state: host head, moderator head, and per-player overrides.</summary>
        internal static string ToWire(HeadStyleSet set)
        {
            var sb = new StringBuilder();
            // The role heads always lead, so even an empty override list gives
            // "host=halo;mod=horns" for a fresh set.
            sb.Append(KeyHost).Append(WireKeySeparator).Append(set.HostHead);
            sb.Append(WirePairSeparator).Append(KeyModerator).Append(WireKeySeparator).Append(set.ModeratorHead);
            int written = 0;
            foreach (var pair in System.Linq.Enumerable.OrderBy(set.Overrides, kv => kv.Key, System.StringComparer.Ordinal))
            {
                // written counts from 0, so entries 0 through 63 are appended and the 65th breaks
                // the loop.
                if (written++ >= MaxOverrides)
                {
                    break;
                }

                sb.Append(WirePairSeparator).Append(pair.Key).Append(WireKeySeparator).Append(pair.Value);
            }

            return sb.ToString();
        }

        internal static HeadStyleSet FromWire(string payload)
        {
            var set = new HeadStyleSet();
            foreach ((string key, string value) in ParseEntries(payload, WirePairSeparator, WireKeySeparator))
            {
                // A value with no known id still lands as the default head.
                string id = IsKnown(value) ? value : Default;
                if (key == KeyHost)
                {
                    set.SetHostHead(id);
                }
                else if (key == KeyModerator)
                {
                    set.SetModeratorHead(id);
                }
                else
                {
                    // Steam id keys go through SetOverride, which drops malformed keys and
                    // anything past the cap.
                    set.SetOverride(key, id);
                }
            }

            return set;
        }

        private static System.Collections.Generic.IEnumerable<(string Key, string Value)> ParseEntries(string text, char pairSeparator, char keySeparator)
        {
            // Null, empty or whitespace text yields nothing, so every reader returns an empty or
            // default result for it.
            if (string.IsNullOrWhiteSpace(text))
            {
                yield break;
            }

            foreach (string raw in text.Split(pairSeparator))
            {
                int split = raw.IndexOf(keySeparator);
                // A pair with no separator, or one at index 0 such as "=halo", has no key and is
                // skipped.
                if (split <= 0)
                {
                    continue;
                }

                string key = raw.Substring(0, split).Trim();
                // Only the first separator splits, so "a=b=c" yields key "a" and value "b=c"; keys
                // keep their case while values are trimmed and lowercased.
                string value = Normalize(raw.Substring(split + 1));
                if (key.Length == 0 || value.Length == 0)
                {
                    continue;
                }

                yield return (key, value);
            }
        }

        internal static bool TryParseActorKey(string key, out int actor)
        {
            actor = 0;
            // Empty keys and keys longer than nine digits are refused before parsing, so
            // "1234567890" fails here.
            if (key.Length == 0 || key.Length > MaxActorDigits)
            {
                return false;
            }

            foreach (char c in key)
            {
                // Any non-digit, including a sign or a space, rejects the whole key.
                if (c < '0' || c > '9')
                {
                    return false;
                }

                actor = (actor * 10) + (c - '0');
            }

            // A key of all zeros parses to 0 and is refused, matching the positive-actor rule used
            // elsewhere.
            return actor > 0;
        }

        /// <summary>True for the winter ids.</summary>
        internal static bool IsWinterPiece(string id)
        {
            // An exact, case-sensitive match against a fixed list of thirteen ids, each of which
            // is also in Ids.
            return id is "elfhat" or "treehat" or "giftbow" or "icicles" or "lightantlers" or "snowpile"
                or "icecrown" or "coaleyes" or "carrotnose" or "bellcollar" or "candycane" or "frostbrow" or "holly";
        }

        /// <summary>
        /// Null until the first PickerSections call fills it.
        /// </summary>
        private static System.Collections.Generic.IReadOnlyList<(HeadGroup Group, System.Collections.Generic.IReadOnlyList<string> Ids)> pickerSections;
    }
}
