using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using SharePermissions.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SharePermissions.UI
{
    // The head parts, from the PNG files embedded in this DLL.
    internal static class HeadArt
    {
        internal enum Part
        {
            Dome,
            Eyes,
            Jaw,
            Topper,
            JawOverlay
        }

        // Which layer of a layer-split part a request is about: <id>_<part>_tint or <id>_<part>_trim.
        internal enum Layer
        {
            Tint,
            Trim
        }

        // How IsModTexture tells our textures apart from a stock texture.
        internal const string TextureNamePrefix = "SP Head ";

        private const string ResourcePrefix = "SharePermissions.Heads.";
        // The animation sheets live under their own namespace, apart from the head art.
        private const string AnimResourcePrefix = "SharePermissions.HeadAnim.";
        private const string ResourceSuffix = ".png";

        private const string BodyTopperSuffix = "_topper_body";
        private const string TopperSuffix = "_topper";
        private const string FacingSuffix = "_facing";

        // Decodes run inside a per-frame budget (BudgetLeft), charged with the time each decode
        // takes, so a texture may turn up a frame later instead of stalling the main thread.
        private const double DecodeBudgetMs = 4;
        private static double budgetSpentMs;

        private const string PartFailure = "that part stays stock";
        private const string LayerFailure = "that part draws its plain art";

        // slot -> manifest resource name.
        private static Dictionary<string, string> index;

        // Toppers with "_topper_body" art
        internal static bool TopperIsBody(string id)
        {
            // Index fills BodyToppers, so it must run before the set is read.
            Index();
            return BodyToppers.Contains(id);
        }

        // Toppers with "_topper_facing" art
        internal static bool TopperFacesHead(string id)
        {
            // Index fills FacingToppers, so it must run before the set is read.
            Index();
            return FacingToppers.Contains(id);
        }

        private static readonly HashSet<string> Toppers = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> BodyToppers = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> FacingToppers = new HashSet<string>(StringComparer.Ordinal);

        // Decoded textures, keyed "<id>_<part>", "<id>_<part>_tint"/"_trim" or "anim/<file>".
        private static readonly Dictionary<string, Texture2D> Loaded = new Dictionary<string, Texture2D>(StringComparer.Ordinal);

        // Keys that failed once, logged once - and not re-decoded for the rest of the session.
        private static readonly HashSet<string> Failed = new HashSet<string>(StringComparer.Ordinal);

        // The game's own part textures, remembered the first time one is seen (see RememberStock).
        private static readonly Texture[] Stock = new Texture[Enum.GetValues(typeof(Part)).Length];

        // Envelope top heights per motion, computed once the motion table checks out (InitAnimation).
        private static readonly Dictionary<string, float> Envelopes = new Dictionary<string, float>(StringComparer.Ordinal);

        internal static bool AnimationBroken { get; private set; }

        internal static void Init()
        {
            // This first Index call also fills the topper sets that the ink check below walks.
            int count = Index().Count;
            if (count == 0)
            {
                // The mod was built without the art folder - every head keeps the game's own parts.
                AnimationBroken = true;
                Plugin.Logger.LogWarning("Lobby heads: no art is embedded - every head stays stock");
                return;
            }
            Plugin.Logger.LogInfo($"Lobby heads: {count} art parts embedded");

            // Toppers the ink tables do not know about.
            var missingInk = new List<string>();
            foreach (string id in Toppers)
            {
                if (!HeadArtInk.TopperInkRows.ContainsKey(id))
                {
                    missingInk.Add(id);
                }
            }
            // Ink rows for a topper no longer embedded.
            var danglingInk = new List<string>();
            foreach (string id in HeadArtInk.TopperInkRows.Keys)
            {
                if (!Toppers.Contains(id))
                {
                    danglingInk.Add(id);
                }
            }
            if (missingInk.Count > 0 || danglingInk.Count > 0)
            {
                Plugin.Logger.LogError("Lobby heads: UI/HeadArtInk.cs does not match the embedded toppers - " +
                    "re-run tools/HeadArt/make_heads.py (no ink for: " + string.Join(", ", missingInk) +
                    "; ink for no topper: " + string.Join(", ", danglingInk) + ")");
            }

            // This runs even when the ink tables disagree, because that mismatch is only logged.
            InitAnimation();
        }

        // Cross-checks the embedded animation sheets and the motion table, and computes each
        // motion's top height; when that fails every head holds still.
        private static void InitAnimation()
        {
            string broken;
            try
            {
                broken = RunInitAnimation();
            }
            catch (Exception ex)
            {
                broken = "checking the head animations threw: " + ex;
            }
            if (broken == null)
            {
                return;
            }
            AnimationBroken = true;
            // Envelopes may hold a partial set if the loop below threw part way, so it is emptied
            // and no motion keeps a stale height.
            Envelopes.Clear();
            Plugin.Logger.LogError("Lobby heads: " + broken +
                " - every head holds still, and the crown rule and the spectate title use the rest art");
        }

        /// <summary>
        /// Kept out of line so that a type load failure in the motion tables is raised when this
        /// method is compiled, which happens inside the try in InitAnimation, and does not stop
        /// InitAnimation itself from running.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string RunInitAnimation()
        {
            // The embedded animation sheets against HeadArtAnim's file list.
            var embedded = new HashSet<string>(StringComparer.Ordinal);
            foreach (string name in typeof(HeadArt).Assembly.GetManifestResourceNames())
            {
                if (name.StartsWith(AnimResourcePrefix, StringComparison.Ordinal) &&
                    name.EndsWith(ResourceSuffix, StringComparison.Ordinal))
                {
                    embedded.Add(name.Substring(AnimResourcePrefix.Length,
                        name.Length - AnimResourcePrefix.Length - ResourceSuffix.Length));
                }
            }
            // This is a set copy of the file list, so the unlisted check below is a lookup per
            // file.
            var listed = new HashSet<string>(HeadArtAnim.Files, StringComparer.Ordinal);
            var missing = new List<string>();
            foreach (string file in HeadArtAnim.Files)
            {
                if (!embedded.Contains(file))
                {
                    missing.Add(file);
                }
            }
            var unlisted = new List<string>();
            foreach (string file in embedded)
            {
                if (!listed.Contains(file))
                {
                    unlisted.Add(file);
                }
            }
            unlisted.Sort(StringComparer.Ordinal);
            // A file list mismatch is only logged and does not set AnimationBroken; only a motion
            // table that fails Validate or a throw does that.
            if (missing.Count > 0 || unlisted.Count > 0)
            {
                Plugin.Logger.LogError("Lobby heads: UI/HeadArtAnim.cs does not match the embedded " +
                    "animation files - re-run tools/HeadArt/make_heads.py (not embedded: " +
                    string.Join(", ", missing) + "; embedded but not listed: " +
                    string.Join(", ", unlisted) + ")");
            }

            string table = HeadAnimCore.Validate();
            if (table != null)
            {
                return "the motion table breaks a rule: " + table;
            }
            foreach (string name in HeadAnimCore.Table.Keys)
            {
                Envelopes[name] = HeadAnimCore.EnvelopeTopUnits(name);
            }
            Plugin.Logger.LogInfo($"Lobby heads: {Envelopes.Count} animated heads, " +
                $"{embedded.Count} animation files embedded");
            return null;
        }

        internal static Texture2D Get(string id, Part part)
        {
            // The "default" id never gets mod art here; that head keeps the game's parts.
            return id == "default" ? null : Load(id, part);
        }

        internal static bool Has(string id, Part part)
        {
            return id != "default" && Index().ContainsKey(id + "_" + PartName(part));
        }

        // The part for a preview: false only when it has not decoded yet, in which case the caller
        // tries again next frame. A part without its own art falls back to the default head's where
        // the part has a stock texture.
        internal static bool TryPreviewPart(string id, Part part, out Texture2D texture)
        {
            texture = null;
            if (id != "default")
            {
                if (!TryLoad(id, part, out texture))
                {
                    return false; // still decoding - caller retries
                }
                // A texture still null here means the id has no art of its own or its art failed
                // to decode.
                if (texture != null || !HasStock(part))
                {
                    return true; // art ready, or a slot with nothing to fall back to
                }
            }
            else if (!HasStock(part))
            {
                return true;
            }
            // Reached for a stock-backed part whose id has no usable art, and also for the default
            // id itself. Unlike Get, this loads the "default" key's own art when it is embedded.
            return TryLoad("default", part, out texture);
        }

        internal static Texture2D GetLayer(string id, Part part, Layer layer)
        {
            // This path decodes at once without consulting the frame budget; only the TryPreview
            // methods defer.
            return id != "default" && HasLayerPart(part) ? LoadKey(LayerKey(id, part, layer), LayerFailure) : null;
        }

        // The layer for a preview, with the same budget and retry rule as TryPreviewPart.
        internal static bool TryPreviewLayer(string id, Part part, Layer layer, out Texture2D texture)
        {
            texture = null;
            if (id == "default" || !HasLayerPart(part))
            {
                return true;
            }
            return TryLoadKey(LayerKey(id, part, layer), LayerFailure, out texture);
        }

        // Whether a part ships layer-split: <id>_<part>_tint + <id>_<part>_trim.
        internal static bool HasLayers(string id, Part part)
        {
            if (id == "default" || !HasLayerPart(part))
            {
                return false;
            }
            var slots = Index();
            // Both layers are required. A part with only one of them counts as not layer-split.
            return slots.ContainsKey(LayerKey(id, part, Layer.Tint)) && slots.ContainsKey(LayerKey(id, part, Layer.Trim));
        }

        // The topper's ink top as a fraction of 384 rows; 1 when the ink tables do not know it.
        internal static float TopperInkTop(string id)
        {
            if (!HeadArtInk.TopperInkRows.TryGetValue(id, out int rows))
            {
                return 1f;
            }
            // The value is a fraction of 384 rows, so 192 rows gives 0.5.
            return rows / (float)HeadArtInk.TopperRows;
        }

        internal static bool TryEnvelopeTopUnits(string id, out float top)
        {
            top = 0f;
            // The AnimationBroken check also covers the no-art case, where Envelopes was never
            // filled.
            return !AnimationBroken && Envelopes.TryGetValue(id, out top);
        }

        internal static bool IsModTexture(Texture texture)
        {
            return texture != null && texture.name.StartsWith(TextureNamePrefix, StringComparison.Ordinal);
        }

        internal static void RememberStock(Part part, Texture texture)
        {
            // Only the first non-mod texture seen for a part is kept, and later ones are ignored.
            // A mod texture is refused, so art this class made is never mistaken for stock.
            if (Stock[(int)part] == null && texture != null && !IsModTexture(texture))
            {
                Stock[(int)part] = texture;
            }
        }

        internal static Texture StockTexture(Part part)
        {
            return Stock[(int)part];
        }

        private static Texture2D Load(string id, Part part)
        {
            return LoadKey(id + "_" + PartName(part), PartFailure);
        }

        // The shared cache and failure logging for every head art key.
        private static Texture2D LoadKey(string key, string failure)
        {
            // A destroyed Unity texture compares equal to null, so a cached entry that was
            // destroyed is decoded again instead of being returned.
            if (Loaded.TryGetValue(key, out Texture2D cached) && cached != null)
            {
                return cached;
            }
            // Checking Failed first means a key that failed once never costs another decode or log
            // line.
            if (Failed.Contains(key) || !Index().TryGetValue(key, out string resource))
            {
                return null;
            }
            Texture2D texture = Decode(resource, ResourcePrefix);
            if (texture == null)
            {
                Failed.Add(key);
                Plugin.Logger.LogError("Lobby heads: could not decode " + resource + " - " + failure);
                return null;
            }
            Loaded[key] = texture;
            return texture;
        }

        // Decodes one embedded PNG into the mod's own named texture; the time spent is charged to
        // this frame's budget.
        private static Texture2D Decode(string resource, string prefix)
        {
            long started = Stopwatch.GetTimestamp();
            try
            {
                using (Stream stream = typeof(HeadArt).Assembly.GetManifestResourceStream(resource))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    // Sized from the stream's length. Read may return fewer bytes than asked, so
                    // it loops, and a read of zero before the buffer is full means a short stream
                    // and gives null.
                    byte[] bytes = new byte[stream.Length];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0)
                        {
                            return null;
                        }
                        offset += read;
                    }
                    // The 2x2 size is only a placeholder, because LoadImage resizes the texture to
                    // the PNG. The true here asks for mipmaps, which trilinear filtering below
                    // samples.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    // The last argument marks the texture non-readable, so the CPU copy of the
                    // pixels is released after upload.
                    if (!ImageConversion.LoadImage(texture, bytes, true))
                    {
                        // The texture is destroyed on a failed load so it does not linger;
                        // HideAndDontSave objects are not cleaned up by scene unloads.
                        UnityEngine.Object.Destroy(texture);
                        return null;
                    }
                    // The TextureNamePrefix name is what lets IsModTexture and RememberStock tell
                    // these textures from the game's.
                    texture.name = TextureNamePrefix + resource.Substring(prefix.Length);
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Trilinear;
                    // Survives scene loads, so the cache stays valid across scenes until something
                    // destroys the texture.
                    texture.hideFlags = HideFlags.HideAndDontSave;
                    return texture;
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("Lobby heads: decoding " + resource + " threw: " + ex.Message);
                return null;
            }
            finally
            {
                Charge(started);
            }
        }

        // Decodes one embedded animation sheet through the same decoder and cache as the head art.
        internal static Texture2D AnimTexture(string file)
        {
            // This path ignores the budget. TryWarmAnim is the budgeted way in.
            if (AnimSettled(file, out Texture2D settled))
            {
                return settled;
            }
            string key = AnimKey(file);
            string resource = AnimResourcePrefix + file + ResourceSuffix;
            Texture2D texture = Decode(resource, AnimResourcePrefix);
            if (texture == null)
            {
                Failed.Add(key);
                Plugin.Logger.LogError("Lobby heads: could not decode " + resource +
                    " - the motion that needs it stays still");
                return null;
            }
            Loaded[key] = texture;
            return texture;
        }

        // Warm-up entry and the per-frame read share one cache and one budget; a settled file
        // (decoded or failed) returns true for free either way.
        internal static bool TryWarmAnim(string file)
        {
            if (AnimSettled(file, out _))
            {
                return true;
            }
            // Settled files return before this check, so cached or failed sheets are never delayed
            // by a spent budget.
            if (!BudgetLeft())
            {
                return false; // next frame
            }
            AnimTexture(file);
            return true;
        }

        private static string AnimKey(string file)
        {
            return "anim/" + file;
        }

        private static bool AnimSettled(string file, out Texture2D texture)
        {
            string key = AnimKey(file);
            if (Loaded.TryGetValue(key, out Texture2D cached) && cached != null)
            {
                texture = cached;
                return true;
            }
            texture = null;
            return Failed.Contains(key);
        }

        private static bool TryLoad(string id, Part part, out Texture2D texture)
        {
            return TryLoadKey(id + "_" + PartName(part), PartFailure, out texture);
        }

        // Whether this frame's decode budget has time left; main thread only, like everything else here.
        private static bool BudgetLeft()
        {
            int frame = Time.frameCount;
            if (frame != budgetFrame)
            {
                budgetFrame = frame;
                budgetSpentMs = 0;
            }
            // The budget only gates whether a decode may start, and one decode is never split.
            // With 3 ms spent, one more decode still starts and can carry the frame well past 4
            // ms.
            return budgetSpentMs < DecodeBudgetMs;
        }

        private static void Charge(long startTicks)
        {
            BudgetLeft(); // roll the frame count first, so this frame's spend is recorded in it
            budgetSpentMs += (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
        }

        private static bool TryLoadKey(string key, string failure, out Texture2D texture)
        {
            texture = null;
            if (Loaded.TryGetValue(key, out Texture2D cached) && cached != null)
            {
                texture = cached;
                return true;
            }
            if (Failed.Contains(key) || !Index().ContainsKey(key))
            {
                return true; // nothing to load - LoadKey returns null without decoding or deferring
            }
            if (!BudgetLeft())
            {
                return false;
            }
            texture = LoadKey(key, failure);
            return true;
        }

        /// <summary>
        /// Starts at -1, below any Time.frameCount, so the first BudgetLeft call always resets the
        /// spend.
        /// </summary>
        private static int budgetFrame = -1;

        // The files embedded under Assets/Heads mapped from their slot names to their manifest
        // resource names; the topper forms are folded into "<id>_topper".
        private static Dictionary<string, string> Index()
        {
            if (index != null)
            {
                return index;
            }
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in typeof(HeadArt).Assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal) ||
                    !name.EndsWith(ResourceSuffix, StringComparison.Ordinal))
                {
                    continue;
                }
                // The prefix and ".png" are stripped.
                // "SharePermissions.Heads.abc_topper_body_facing.png" gives
                // "abc_topper_body_facing", which becomes "abc_topper_body" once "_facing" is
                // removed.
                string slot = name.Substring(ResourcePrefix.Length, name.Length - ResourcePrefix.Length - ResourceSuffix.Length);
                // "_facing" is stripped before the topper suffixes are tested, because otherwise
                // "_topper_facing" would match neither of them.
                bool facing = slot.EndsWith(FacingSuffix, StringComparison.Ordinal);
                if (facing)
                {
                    slot = slot.Substring(0, slot.Length - FacingSuffix.Length);
                }
                string topperId = null;
                // "_topper_body" is tested before "_topper" because it is the longer suffix. Both
                // forms end up in the slot "<id>_topper", so an id that has both is reported as a
                // collision below.
                if (slot.EndsWith(BodyTopperSuffix, StringComparison.Ordinal))
                {
                    topperId = slot.Substring(0, slot.Length - BodyTopperSuffix.Length);
                    BodyToppers.Add(topperId);
                    slot = topperId + "_" + PartName(Part.Topper);
                }
                else if (slot.EndsWith(TopperSuffix, StringComparison.Ordinal))
                {
                    topperId = slot.Substring(0, slot.Length - TopperSuffix.Length);
                }
                if (topperId != null)
                {
                    Toppers.Add(topperId);
                }
                if (facing && topperId != null)
                {
                    FacingToppers.Add(topperId);
                }
                // Two embedded files resolving to one slot - the later one wins
                if (map.TryGetValue(slot, out string claimed))
                {
                    Plugin.Logger.LogError("Lobby heads: " + claimed + " and " + name +
                        " are both the " + slot + " art - delete the stale PNG from Assets/Heads");
                }
                map[slot] = name;
            }
            // The index is built once and cached. Its side effect of filling Toppers, BodyToppers
            // and FacingToppers also happens only on this first call.
            index = map;
            return index;
        }

        // Whether a part has a stock texture to fall back to.
        private static bool HasStock(Part part)
        {
            // The topper and jaw overlay have no game texture, so for them a missing part simply
            // draws nothing.
            return part != Part.Topper && part != Part.JawOverlay;
        }

        // The layered parts: the topper and the jaw overlay
        private static bool HasLayerPart(Part part)
        {
            return part == Part.Topper || part == Part.JawOverlay;
        }

        private static string LayerKey(string id, Part part, Layer layer)
        {
            // For example, id "abc", Part.Topper and Layer.Tint give "abc_topper_tint".
            return id + "_" + PartName(part) + (layer == Layer.Tint ? "_tint" : "_trim");
        }

        // The "_<part>" tail of a resource name
        private static string PartName(Part part)
        {
            switch (part)
            {
                case Part.Dome: return "dome";
                case Part.Eyes: return "eyes";
                case Part.Jaw: return "jaw";
                case Part.JawOverlay: return "jaw_overlay";
                // Only Part.Topper reaches this branch, because every other value is listed above.
                default: return "topper";
            }
        }
    }
}
