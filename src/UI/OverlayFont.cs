/*
 * Finds the game's own TextMeshPro font and adds a Cyrillic-capable OS font to TMP's global
 * fallback list so the overlay can draw mixed Latin and Cyrillic text. A per-frame Pump call
 * retries every half second until a non-overlay scene label yields a font asset. On success it
 * registers the fallback once and bumps Generation. The first OS face that loads, converts to a
 * TMP asset, holds the full alphabet and fits into the settings list wins, with its ascent and
 * descent clamped to the native face. A separate one-shot-per-surface glyph diagnostic logs how a
 * label's characters, faces, meshes and truncation came out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;
using SharePermissions.Core;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using Object = UnityEngine.Object;

namespace SharePermissions.UI
{
    /// <summary>
    /// The overlay's one self-sufficient text face.
    ///
    /// The overlay labels use the game's own TMP font, taken from a scene label that is not one of ours.
    /// That face covers Latin only, so once it is found an installed OS font with full Cyrillic coverage
    /// is registered at the head of TMP's global fallback list, clamped to the native face's ascent and
    /// descent so mixed-script labels keep the native line box.
    /// </summary>
    internal static class OverlayFont
    {
        /// <summary>
        /// Public instance "material" property looked up once by reflection; null when TMP_Asset
        /// exposes no such property, which switches AssetMaterial to the field below.
        /// </summary>
        private static readonly PropertyInfo AssetMaterialProperty =
            typeof(TMP_Asset).GetProperty("material", BindingFlags.Public | BindingFlags.Instance);

        // The material is a property on current TMP builds; the field lookup is only a fallback.
        private static readonly FieldInfo AssetMaterialField = AssetMaterialProperty == null
            ? typeof(TMP_Asset).GetField("material", BindingFlags.Public | BindingFlags.Instance)
            : null;

        /// <summary>
        /// Set only by ResolveRaw; once non-null, Pump stops probing and WarnDefaultOnce stops
        /// returning true.
        /// </summary>
        private static TMP_FontAsset nativeFont;
        /// <summary>
        /// The material that matched during resolution; its shader is copied onto the fallback
        /// face's material.
        /// </summary>
        private static Material nativeFontMaterial;
        /// <summary>
        /// Makes WarnDefaultOnce report true at most one time.
        /// </summary>
        private static bool defaultLogged;
        /// <summary>
        /// Set before the registration attempt, so the attempt runs once per session even when
        /// every candidate fails.
        /// </summary>
        private static bool fallbackRegistered;
        /// <summary>
        /// Unscaled time before which Pump skips probing; starts at zero, so the first Pump call
        /// probes at once.
        /// </summary>
        private static float nextProbeAt;

        // The game's native face covers Latin up to U+024F.
        private const int LastGameFontLatin = 591;

        // OS faces tried in order as the Cyrillic fallback.
        private static readonly string[] FallbackOsFonts = { "Segoe UI", "Arial", "Tahoma" };

        // Basic Cyrillic А..я plus Ё/ё.
        private static readonly string CyrillicAlphabet = BuildCyrillicAlphabet();

        /// <summary>
        /// Builds the 66-character test string that a fallback face must fully cover: the 64 code
        /// points U+0410..U+044F plus the two letters appended below.
        /// </summary>
        private static string BuildCyrillicAlphabet()
        {
            var sb = new StringBuilder();
            // Inclusive bounds, so both А and я are included.
            for (int cp = 0x0410; cp <= 0x044F; cp++)
            {
                sb.Append((char)cp);
            }

            // Ё and ё lie outside the contiguous block above, so they are added on their own.
            sb.Append('Ё').Append('ё');
            return sb.ToString();
        }

        /// <summary>
        /// Roots of the overlay's own UI; labels under them are never taken as the source of the
        /// game font.
        /// </summary>
        private static readonly List<Transform> ownRoots = new List<Transform>();

        /// <summary>
        /// Ignores null and repeats, so calling it again for the same root is harmless. A root must
        /// be registered before Pump finds a font, or an overlay label could be chosen as the
        /// native face.
        /// </summary>
        internal static void RegisterOwnRoot(Transform root)
        {
            if (root != null && !ownRoots.Contains(root))
            {
                ownRoots.Add(root);
            }
        }

        /// <summary>
        /// Reads the asset's default material through whichever member was found at type load;
        /// returns null for a null asset, when neither member exists, or when the value is not a
        /// Material.
        /// </summary>
        private static Material AssetMaterial(TMP_Asset asset)
        {
            if (asset == null)
            {
                return null;
            }

            object value = AssetMaterialProperty != null ? AssetMaterialProperty.GetValue(asset) : AssetMaterialField?.GetValue(asset);
            return value as Material;
        }

        // Generation bumps once when a working font appears.
        internal static TMP_FontAsset Font => nativeFont;

        /// <summary>
        /// Starts at zero and is raised once, by Pump, when the native font is first resolved, so a
        /// caller holding an older value can tell the font has become available.
        /// </summary>
        internal static int Generation { get; private set; }

        /// <summary>
        /// Returns true exactly once, on the first call made while no font is resolved; every later
        /// call, and every call after resolution, returns false.
        /// </summary>
        internal static bool WarnDefaultOnce()
        {
            if (nativeFont != null || defaultLogged)
            {
                return false;
            }

            defaultLogged = true;
            return true;
        }

        // Main thread only; probes at most every half second until a font is found.
        internal static void Pump()
        {
            // Resolution is permanent, so nothing here runs again once a font exists.
            if (nativeFont != null)
            {
                return;
            }

            // Unscaled time keeps the throttle running while the game is paused or time-scaled.
            // Example: a probe at 3.2 s sets the next slot to 3.7 s, so a call at 3.5 s returns
            // here.
            if (Time.unscaledTime < nextProbeAt)
            {
                return;
            }

            // The next slot is booked before probing, so a probe that throws still waits half a
            // second before the next try.
            nextProbeAt = Time.unscaledTime + 0.5f;
            try
            {
                // Exceptions are swallowed; a failed probe leaves nativeFont null and the next
                // slot retries.
                ResolveRaw();
            }
            catch
            {
            }

            // Reached only on the call that first set nativeFont, because later calls return at
            // the top.
            if (nativeFont != null)
            {
                try
                {
                    // A failed registration is swallowed too; the native font is still published
                    // and the overlay renders with it alone.
                    RegisterGlobalFallbackRaw();
                }
                catch
                {
                }

                // Raised whether or not the fallback registration succeeded.
                Generation++;
                Plugin.Logger.LogInfo("[SharePermissions] Overlay font resolved: " + nativeFont.name);
            }
        }

        // Prefers a scene label outside our own subtrees whose shared material is its font asset's own material;
        // otherwise takes the font of the first such label.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ResolveRaw()
        {
            // Font of the first eligible label, used only when no label shows its font's own
            // default material.
            TMP_FontAsset fallbackFace = null;
            // Instance-ID ordering gives a stable scan order between probes.
            foreach (TextMeshProUGUI tmp in Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.InstanceID))
            {
                // The null check on the label comes first so AssetMaterial is never handed a
                // destroyed label's font.
                Material sourceMaterial = tmp == null ? null : AssetMaterial(tmp.font);
                // Skips destroyed labels, labels without a font or font material, and any label
                // under a registered overlay root.
                if (tmp == null || tmp.font == null || sourceMaterial == null || IsOwnLabel(tmp.transform))
                {
                    continue;
                }

                if (fallbackFace is null)
                {
                    fallbackFace = tmp.font;
                }

                // Instance IDs are compared so only a label that renders with the asset's exact
                // default material counts as the native look; a label with a derived or swapped
                // material only feeds fallbackFace.
                if (tmp.fontSharedMaterial != null && tmp.fontSharedMaterial.GetInstanceID() == sourceMaterial.GetInstanceID())
                {
                    nativeFont = tmp.font;
                    nativeFontMaterial = sourceMaterial;
                    return;
                }
            }

            // No eligible label at all: nativeFont stays null and Pump probes again later.
            if (fallbackFace == null)
            {
                return;
            }

            nativeFont = fallbackFace;
            // The material comes from the asset here, since the chosen label's own material did
            // not match it.
            nativeFontMaterial = AssetMaterial(fallbackFace);
        }

        /// <summary>
        /// Unity's IsChildOf is also true when the transform is the root itself, so the root label
        /// counts as own too. Roots destroyed since registration are skipped.
        /// </summary>
        private static bool IsOwnLabel(Transform t)
        {
            foreach (Transform root in ownRoots)
            {
                if (root != null && t.IsChildOf(root))
                {
                    return true;
                }
            }

            return false;
        }

        // Names in TMP's global fallback list, or null when there is no list.
        private static List<string> GlobalFallbackNames()
        {
            // The null return lets the rule check tell "no list" apart from an empty list.
            var seq = TMP_Settings.fallbackFontAssets;
            if (seq == null)
            {
                return null;
            }

            // Order and count match the settings list, with null entries kept as null names.
            var names = new List<string>(seq.Count);
            foreach (TMP_FontAsset item in seq)
            {
                names.Add(item == null ? null : item.name);
            }

            return names;
        }

        // Registers one installed OS font with Cyrillic coverage in TMP's global fallback list, once per session.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterGlobalFallbackRaw()
        {
            // Guards a direct call made before resolution; Pump only calls it after a font is
            // found.
            if (nativeFont == null)
            {
                return;
            }

            // The previous flag value is passed on so the rule can decline repeats, and the flag
            // is set before the check so this method does its work at most once.
            bool alreadyRegistered = fallbackRegistered;
            fallbackRegistered = true;
            if (!FallbackFontRules.ShouldRegister(alreadyRegistered, GlobalFallbackNames()))
            {
                // The decline is logged only on the first attempt, so repeated calls stay quiet.
                if (!alreadyRegistered)
                {
                    Plugin.Logger.LogInfo("[SharePermissions] Cyrillic fallback font already in TMP's global list (SP-CyrillicFallback, registered by another mod) - using that one");
                }

                return;
            }

            // Names are fetched only for the count in the log line; candidates are matched against
            // the paths.
            string[] osFonts = UnityEngine.Font.GetOSInstalledFontNames();
            string[] osFontPaths = UnityEngine.Font.GetPathsToOSFonts();
            Plugin.Logger.LogInfo($"[SharePermissions] OS installed font count: {osFonts.Length} names, {osFontPaths.Length} paths");

            // Logs the game font's own fallback chain for diagnostics.
            try
            {
                // The chain is read inside try because a broken entry must not stop the
                // registration below.
                var chain = nativeFont.fallbackFontAssetTable;
                var sb = new StringBuilder();
                if (chain != null)
                {
                    foreach (TMP_FontAsset fa in chain)
                    {
                        if (fa == null)
                        {
                            continue;
                        }

                        if (sb.Length > 0)
                        {
                            sb.Append(", ");
                        }

                        // Each entry shows its population mode and whether it holds й, checked in
                        // that asset alone without searching further or adding the glyph.
                        sb.Append($"{FontAssetLabel(fa)}(mode={fa.atlasPopulationMode} cyr={fa.HasCharacter('й', false, false)})");
                    }
                }

                Plugin.Logger.LogInfo($"[SharePermissions] Game font own fallback chain: [{sb}]");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogInfo("[SharePermissions] Chain dump failed: " + e.Message);
            }

            // Candidates are tried in list order and the loop returns on the first one that passes
            // every step, so at most one OS face is registered.
            foreach (string requested in FallbackOsFonts)
            {
                // A null path means no file name matched; the next candidate is tried.
                string path = ResolveInstalledPath(osFontPaths, requested);
                if (path == null)
                {
                    Plugin.Logger.LogInfo("[SharePermissions] Overlay fallback candidate has no matching OS font file: " + requested);
                    continue;
                }

                UnityEngine.Font os;
                try
                {
                    os = new UnityEngine.Font(path);
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogInfo("[SharePermissions] Loading the font file threw for " + path + ": " + e.Message);
                    continue;
                }

                // A null result frees the loaded OS font before the next candidate, so failed
                // attempts leave no orphan objects.
                TMP_FontAsset fallback = TMP_FontAsset.CreateFontAsset(os);
                if (fallback == null)
                {
                    Plugin.Logger.LogInfo("[SharePermissions] CreateFontAsset returned null: " + path);
                    UnityEngine.Object.Destroy(os);
                    continue;
                }

                // Kept out of the scene and never saved.
                fallback.hideFlags = HideFlags.HideAndDontSave;
                // This name is what GlobalFallbackNames reports for the entry on any later rule
                // check.
                fallback.name = "SP-CyrillicFallback";

                // The shader is copied only when both materials exist; otherwise the fallback
                // keeps the one TMP created.
                Material fallbackMaterial = AssetMaterial(fallback);
                if (nativeFontMaterial != null && fallbackMaterial != null)
                {
                    // A stale or unrelated shader would sample the wrong atlas contract.
                    fallbackMaterial.shader = nativeFontMaterial.shader;
                }

                // A face missing any character of the alphabet is rejected.
                if (!fallback.TryAddCharacters(CyrillicAlphabet, out string missing, false))
                {
                    // The out string lists the characters the face lacked; both the asset and the
                    // OS font are destroyed before moving on.
                    Plugin.Logger.LogInfo($"[SharePermissions] Resolved OS font missing Cyrillic characters [{missing}]: {path}");
                    UnityEngine.Object.Destroy(fallback);
                    UnityEngine.Object.Destroy(os);
                    continue;
                }

                // Clamp the fallback's ascent and descent to the native face's envelope, measured per point of size.
                try
                {
                    // FaceInfo is a struct, so edits apply to a copy and must be assigned back
                    // below.
                    var nativeFace = nativeFont.faceInfo;
                    var fallbackFace = fallback.faceInfo;
                    // Guards the divisions; a zero point size on either face leaves the fallback
                    // unclamped.
                    if (nativeFace.pointSize > 0 && fallbackFace.pointSize > 0)
                    {
                        // Example: native point size 90 with ascent 72 and descent -18 gives 0.8
                        // and -0.2 per point.
                        float nativeAscentUnscaled = nativeFace.ascentLine / nativeFace.pointSize;
                        float nativeDescentUnscaled = nativeFace.descentLine / nativeFace.pointSize;
                        bool changed = false;
                        // With a fallback at point size 100 and ascent 92, 0.92 exceeds 0.8, so
                        // the ascent drops to 80. Clamping only shrinks: a lower ascent is left as
                        // is.
                        if (fallbackFace.ascentLine / fallbackFace.pointSize > nativeAscentUnscaled)
                        {
                            fallbackFace.ascentLine = nativeAscentUnscaled * fallbackFace.pointSize;
                            changed = true;
                        }

                        // Descent is negative, so "lower" means deeper: a fallback descent of -24
                        // (-0.24 per point) is raised to -20, while -15 would be kept.
                        if (fallbackFace.descentLine / fallbackFace.pointSize < nativeDescentUnscaled)
                        {
                            fallbackFace.descentLine = nativeDescentUnscaled * fallbackFace.pointSize;
                            changed = true;
                        }

                        // The struct is written back only when a value changed, and a failed clamp
                        // still lets registration go ahead.
                        if (changed)
                        {
                            fallback.faceInfo = fallbackFace;
                            Plugin.Logger.LogInfo($"[SharePermissions] Fallback face clamped to the native face: asc={fallbackFace.ascentLine:0.##} desc={fallbackFace.descentLine:0.##} @ {fallbackFace.pointSize}pt");
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogInfo("[SharePermissions] Fallback face clamp skipped: " + e.Message);
                }

                // A face that cannot be added is destroyed with its OS font and the next candidate
                // is tried.
                if (!AddToGlobalFallbacks(fallback))
                {
                    Plugin.Logger.LogInfo("[SharePermissions] Could not reach TMP_Settings.fallbackFontAssets - Cyrillic stays unavailable: " + path);
                    UnityEngine.Object.Destroy(fallback);
                    UnityEngine.Object.Destroy(os);
                    continue;
                }

                Plugin.Logger.LogInfo($"[SharePermissions] Cyrillic fallback font registered globally: {path} " +
                                      $"(chars={fallback.characterTable.Count} pointSize={fallback.faceInfo.pointSize} " +
                                      $"globalList=[{DescribeGlobalFallbacks()}] matchMaterialPreset={TMP_Settings.matchMaterialPreset} " +
                                      $"warningsDisabled={TMP_Settings.warningsDisabled})");
                // Stops after the first registered face so later candidates are never loaded.
                return;
            }

            // Reached only when every candidate failed one of the steps above.
            Plugin.Logger.LogInfo("[SharePermissions] No OS fallback font found - overlays render with the game font only");
        }

        /// <summary>
        /// Cached property ID used to read each mesh material's atlas texture in the diagnostic.
        /// </summary>
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        // Inserts the face at the head of TMP's global fallback list, creating the list when the settings have none.
        private static bool AddToGlobalFallbacks(TMP_FontAsset fallback)
        {
            // TMP_Settings.fallbackFontAssets is read again here rather than reusing the names
            // taken earlier.
            var list = TMP_Settings.fallbackFontAssets;
            if (list == null)
            {
                // Without a settings instance there is nowhere to store a new list, so
                // registration fails.
                var inst = TMP_Settings.instance;
                if (inst == null)
                {
                    return false;
                }

                // The list is installed through the non-public backing field because the public
                // accessor here is only read.
                var slot = typeof(TMP_Settings).GetField("m_fallbackFontAssets", BindingFlags.Instance | BindingFlags.NonPublic);
                if (slot == null)
                {
                    return false;
                }

                // The fresh list is written into the settings object so later reads of
                // fallbackFontAssets return it.
                list = new List<TMP_FontAsset>();
                slot.SetValue(inst, list);
            }

            // The contains check keeps a second call with the same asset from adding a duplicate
            // entry.
            if (!list.Contains(fallback))
            {
                // Inserted at index 0 so this face is searched before any fallback already in the
                // list.
                list.Insert(0, fallback);
            }

            return true;
        }

        /// <summary>
        /// Output looks like "n=2: A(id=…, chars=…), &lt;null&gt;"; an empty list yields just
        /// "n=0", a missing one "&lt;null&gt;".
        /// </summary>
        private static string DescribeGlobalFallbacks()
        {
            var list = TMP_Settings.fallbackFontAssets;
            if (list == null)
            {
                return "<null>";
            }

            var sb = new StringBuilder(list.Count * 32);
            sb.Append("n=").Append(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                sb.Append(i == 0 ? ": " : ", ");
                TMP_FontAsset fa = list[i];
                sb.Append(fa == null ? "<null>" : $"{FontAssetLabel(fa)}(id={fa.GetInstanceID()} chars={fa.characterTable.Count})");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Unnamed assets show as "&lt;unnamed&gt;" so log entries stay readable.
        /// </summary>
        private static string FontAssetLabel(TMP_FontAsset fa)
        {
            return string.IsNullOrEmpty(fa.name) ? "<unnamed>" : fa.name;
        }

        // Glyph diagnostics run once per surface.
        private static readonly HashSet<string> diagDoneSurfaces = new HashSet<string>();

        // Cheap gate: true when the surface is not yet diagnosed and the text leaves the game font's Latin range.
        internal static bool WantsGlyphDiagnostic(string text, string surface)
        {
            // A null surface key is allowed by HashSet, so it behaves like any other surface name.
            if (string.IsNullOrEmpty(text) || diagDoneSurfaces.Contains(surface))
            {
                return false;
            }

            // Example: "Hello" stays within the range and returns false, while any Cyrillic letter
            // exceeds 591 and returns true. This check does not mark the surface;
            // LogGlyphDiagnostic does.
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] > LastGameFontLatin)
                {
                    return true;
                }
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void LogGlyphDiagnostic(TextMeshProUGUI label, string surface)
        {
            // The surface is marked before any logging, so a diagnostic that throws is still never
            // repeated for that surface.
            if (!diagDoneSurfaces.Add(surface))
            {
                return;
            }

            try
            {
                TMP_TextInfo ti = label.textInfo;
                TMP_FontAsset labelFont = label.font;
                Material sharedMat = label.fontSharedMaterial;
                Plugin.Logger.LogInfo(
                    $"[SharePermissions] GlyphDiag {surface}: text=\"{label.text}\" font={(labelFont != null ? labelFont.name : "<null>")} " +
                    $"assetMat={(labelFont != null && AssetMaterial(labelFont) != null ? AssetMaterial(labelFont).GetInstanceID().ToString() : "<null>")} sharedMat={(sharedMat != null ? sharedMat.GetInstanceID().ToString() : "<null>")} " +
                    $"chars={ti.characterCount} materialCount={ti.materialCount} overflow={label.overflowMode}");

                // TMP margins are left, top, right, bottom; example: a 200x30 rect with margins
                // (0,4,0,4) gives a height budget of 22.
                Rect r = label.rectTransform.rect;
                Plugin.Logger.LogInfo(
                    $"[SharePermissions] GlyphDiag geometry: rect={r.width:0.#}x{r.height:0.#} " +
                    $"margin=({label.margin.x:0.#},{label.margin.y:0.#},{label.margin.z:0.#},{label.margin.w:0.#}) " +
                    $"budget={r.height - label.margin.y - label.margin.w:0.#}");
                // Line data is logged only when layout produced at least one line.
                if (ti.lineCount > 0 && ti.lineInfo != null && ti.lineInfo.Length != 0)
                {
                    Plugin.Logger.LogInfo(
                        $"[SharePermissions] GlyphDiag line0: lines={ti.lineCount} " +
                        $"asc={ti.lineInfo[0].ascender:0.##} desc={ti.lineInfo[0].descender:0.##} " +
                        $"height={ti.lineInfo[0].lineHeight:0.##}");
                }

                // Union extents start at zero, so the box always includes the baseline: ascent is
                // never below zero and descent never above.
                var sizedSeen = new List<TMP_FontAsset>();
                float unionAsc = 0f, unionDesc = 0f;
                if (labelFont != null)
                {
                    // The label's own font is measured first, then each face that actually drew a
                    // character.
                    DescribeFace(labelFont, label.fontSize, sizedSeen, ref unionAsc, ref unionDesc);
                }

                // Both bounds are checked because characterInfo can be longer than characterCount.
                for (int i = 0; i < ti.characterCount && i < ti.characterInfo.Length; i++)
                {
                    TMP_FontAsset face = ti.characterInfo[i].fontAsset;
                    if (face != null)
                    {
                        DescribeFace(face, label.fontSize, sizedSeen, ref unionAsc, ref unionDesc);
                    }
                }

                Plugin.Logger.LogInfo($"[SharePermissions] GlyphDiag union: box={unionAsc - unionDesc:0.##} (asc={unionAsc:0.##} desc={unionDesc:0.##})");

                // Only the first character beyond the game font's Latin range is logged, then the
                // loop stops.
                for (int i = 0; i < ti.characterCount && i < ti.characterInfo.Length; i++)
                {
                    char c = ti.characterInfo[i].character;
                    if (c > LastGameFontLatin)
                    {
                        TMP_FontAsset face = ti.characterInfo[i].fontAsset;
                        Plugin.Logger.LogInfo(
                            $"[SharePermissions] GlyphDiag char U+{(int)c:X4} -> asset={(face != null ? face.name : "<null>")} " +
                            $"matIdx={ti.characterInfo[i].materialReferenceIndex} visible={ti.characterInfo[i].isVisible} " +
                            $"scale={ti.characterInfo[i].scale:0.####}");
                        break;
                    }
                }

                // The last characters, and whether the text ends in TMP's truncation marker.
                bool truncated = false;
                // The same bound as above keeps indexing inside characterInfo.
                int n = Math.Min(ti.characterCount, ti.characterInfo.Length);
                if (n > 0)
                {
                    var tail = new StringBuilder();
                    // Covers the last two characters, or one when only a single character exists.
                    for (int i = Math.Max(0, n - 2); i < n; i++)
                    {
                        tail.Append($"U+{(int)ti.characterInfo[i].character:X4} ");
                    }

                    // The last character is compared with the truncation marker named in the
                    // comment above.
                    truncated = ti.characterInfo[n - 1].character == '\u0003';
                    Plugin.Logger.LogInfo($"[SharePermissions] GlyphDiag tail: {tail}truncated={truncated}");
                }

                // One mesh entry per material; the texture name shows which atlas each mesh
                // samples.
                for (int m = 0; m < ti.materialCount && m < ti.meshInfo.Length; m++)
                {
                    Material mat = ti.meshInfo[m].material;
                    Texture tex = mat != null && mat.HasProperty(MainTexId) ? mat.GetTexture(MainTexId) : null;
                    Plugin.Logger.LogInfo($"[SharePermissions] GlyphDiag mesh[{m}]: verts={ti.meshInfo[m].vertexCount} " +
                                          $"mat={(mat != null ? mat.name : "<null>")} tex={(tex != null ? tex.name : "<null>")}");
                }

                // Inactive sub-mesh objects are included so a hidden fallback mesh still shows up.
                TMP_SubMeshUI[] subs = label.GetComponentsInChildren<TMP_SubMeshUI>(true);
                foreach (TMP_SubMeshUI sub in subs)
                {
                    CanvasRenderer cr = sub.canvasRenderer;
                    int liveVerts = 0;
                    // A missing mesh gives -1 for the vertex count and zero live vertices.
                    Vector3[] sv = sub.mesh != null ? sub.mesh.vertices : null;
                    if (sv != null)
                    {
                        // Vertices left at the origin are counted as unused, so liveVerts
                        // approximates the vertices actually placed.
                        foreach (Vector3 v in sv)
                        {
                            if (v != Vector3.zero)
                            {
                                liveVerts++;
                            }
                        }
                    }

                    Plugin.Logger.LogInfo(
                        $"[SharePermissions] GlyphDiag subobj \"{sub.name}\": active={sub.gameObject.activeInHierarchy} " +
                        $"enabled={sub.enabled} cull={cr.cull} alpha={cr.GetAlpha():0.##} matCount={cr.materialCount} " +
                        $"meshVerts={(sub.mesh != null ? sub.mesh.vertexCount : -1)} liveVerts={liveVerts}");
                }

                // A cut on text wider than its label is the intended ellipsis; a cut on text that fits is logged as a warning.
                if (truncated)
                {
                    // Only positive margins are taken off the preferred width. Example: preferred
                    // 180 with side margins 5 and 5 gives 170; a 160-wide rect leaves a budget of
                    // 150, so the cut counts as the intended ellipsis.
                    float textWidth = label.preferredWidth - Mathf.Max(0f, label.margin.x) - Mathf.Max(0f, label.margin.z);
                    float available = r.width - label.margin.x - label.margin.z;
                    if (textWidth > available)
                    {
                        Plugin.Logger.LogInfo(
                            $"[SharePermissions] GlyphDiag {surface}: truncated for width (text {textWidth:0.#} > budget {available:0.#}) - the intended ellipsis");
                    }
                    else
                    {
                        Plugin.Logger.LogWarning(
                            $"[SharePermissions] GlyphDiag {surface}: layout TRUNCATED though the text fits its width (text {textWidth:0.#} <= budget {available:0.#}) - an overflow path is live again; read the geometry/union lines above");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure inside the dump is logged once; the surface stays marked as done.
                Plugin.Logger.LogInfo("[SharePermissions] GlyphDiag failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds one face's extents at the label's size to the running union and logs the face the
        /// first time it is seen.
        /// </summary>
        private static void DescribeFace(TMP_FontAsset fa, float fontSize, List<TMP_FontAsset> seen, ref float unionAsc, ref float unionDesc)
        {
            FaceInfo f = fa.faceInfo;
            // A zero or negative point size would make the scale infinite, so such a face is left
            // out of the union.
            if (f.pointSize <= 0f)
            {
                return;
            }
            // Example: font size 24 and point size 90 give 0.2667; ascent 72 and descent -18
            // become 19.2 and -4.8, a 24-pixel box.
            float s = fontSize / f.pointSize;
            unionAsc = Mathf.Max(unionAsc, f.ascentLine * s);
            unionDesc = Mathf.Min(unionDesc, f.descentLine * s);
            // Extents still count for repeated faces, but each face is logged only once per
            // diagnostic.
            if (seen.Contains(fa))
            {
                return;
            }

            seen.Add(fa);
            Plugin.Logger.LogInfo($"[SharePermissions] GlyphDiag face {FontAssetLabel(fa)}: pointSize={f.pointSize} " +
                                  $"asc={f.ascentLine:0.##} desc={f.descentLine:0.##} boxAt{fontSize:0.#}px={(f.ascentLine - f.descentLine) * s:0.##}");
        }
        /// <summary>
        /// Returns null when no file name matches.
        /// </summary>
        private static string ResolveInstalledPath(string[] paths, string wanted)
        {
            // Spaces are ignored; an exact file name wins over the first file whose name contains the wanted one.
            string squashed = wanted.Replace(" ", "");
            // Only the first containing match is kept, so file order decides among partial
            // matches.
            string containingMatch = null;
            foreach (string path in paths)
            {
                // Example: "Segoe UI" squashes to "SegoeUI", which equals a file named "segoeui"
                // ignoring case and is returned at once, while a bold variant only counts as a
                // containing match.
                string file = Path.GetFileNameWithoutExtension(path).Replace(" ", "");
                if (string.Equals(file, squashed, StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }

                if (containingMatch == null && file.IndexOf(squashed, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    containingMatch = path;
                }
            }

            return containingMatch;
        }
    }
}
