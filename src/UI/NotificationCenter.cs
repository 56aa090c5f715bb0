/*
 * NotificationCenter turns audit-log entries and changes in the local player's moderator status
 * into a bounded queue of toast records. NotificationOverlay is a persistent screen-space canvas
 * with three reusable rows, and its Update pulls at most one record at a time into a free row and
 * animates every live row. Audit entries flow from EntryWritten through SplitEntry and Enqueue,
 * and are composed into display text only in TryTake. Session fields are shared between
 * ArmSession, RestampGrace, ResetSession and the moderator handler. Both Init methods return early
 * on repeat calls.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using SharePermissions.Core;
using SharePermissions.Players;
using UnityEngine;

namespace SharePermissions.UI
{
    internal static class NotificationCenter
    {
        /// <summary>
        /// At most this many records wait at once; overflow discards the oldest first.
        /// </summary>
        private const int QueueCap = 8;
        /// <summary>
        /// A role flip within this many seconds of ArmSession or RestampGrace updates the baseline
        /// but shows no toast.
        /// </summary>
        private const float GraceSeconds = 10f;
        /// <summary>
        /// Strips a leading "[hh:mm:ss]" stamp and any following whitespace, so "[12:04:55] A did
        /// B" becomes "A did B".
        /// </summary>
        private static readonly Regex TimePrefix = new Regex(@"^\[\d{2}:\d{2}:\d{2}\]\s*", RegexOptions.Compiled);

        /// <summary>
        /// A null Kind marks direct text that TryTake shows unchanged. Reply entries bypass the
        /// ShowNotifications setting and survive DropPending.
        /// </summary>
        private static readonly Queue<(string Text, string Meta, string Kind, Color Color, bool Reply)> queue = new();
        private static bool initialized;
        /// <summary>
        /// Negative infinity keeps the grace window shut until armed, because unscaledTime minus
        /// negative infinity is never below GraceSeconds.
        /// </summary>
        private static float joinedAt = float.NegativeInfinity;
        /// <summary>
        /// Null means there is no baseline yet; the next moderator event records one without
        /// showing a toast.
        /// </summary>
        private static bool? localWasModerator;

        internal static void Init()
        {
            // Repeat calls would subscribe the handlers again and queue every entry twice.
            if (initialized) return;
            initialized = true;

            AuditLog.EntryWritten += OnEntryWritten;
            Moderators.Instance.Changed += OnModeratorsChanged;
        }

        private static void OnEntryWritten(string entry, string kind) => OnAuditEntry(entry, kind);

        internal static void OnAuditEntry(string entry, string kind)
        {
            // Entries of kind "none" are never turned into toasts.
            if (kind == "none") return;
            // Parsing or colouring errors are logged here rather than thrown back to the code that
            // raised EntryWritten.
            try
            {
                var (sentence, meta) = SplitEntry(entry);
                // Only the cleaned sentence and meta are stored; turning them into localized text
                // is deferred to TryTake.
                Enqueue(sentence, meta, kind, ModStyle.KindColor(ToastText.ColorKind(sentence, meta, kind)));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"[SharePermissions] Notification handling failed: {ex}");
            }
        }

        private static void OnModeratorsChanged()
        {
            try
            {
                // Leaving the room clears the baseline, so the next room's first event only
                // records the status.
                if (!Photon.Pun.PhotonNetwork.InRoom)
                {
                    localWasModerator = null;
                    return;
                }

                bool now = ModerationActions.LocalIsModerator;
                // Matches when no baseline is stored (null).
                if (localWasModerator is not bool before)
                {
                    localWasModerator = now;
                    return;
                }

                // Only a flip of the local status matters; events that leave it unchanged are
                // ignored.
                if (now == before) return;
                localWasModerator = now;

                // The baseline is already updated above, so a flip inside the window is absorbed
                // silently. After ArmSession at t=100, a flip at 105 is silent (5 < 10), while one
                // at 112 shows a toast.
                if (Time.unscaledTime - joinedAt < GraceSeconds) return;
                if (now)
                    Enqueue(Loc.T("You are now a moderator"), null, null, ModStyle.RoleModerator);
                else
                    Enqueue(Loc.T("Your moderator access was revoked"), null, null, ModStyle.SevRevoke);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"[SharePermissions] Notification handling failed: {ex}");
            }
        }

        /// <summary>
        /// Setting the baseline to false means a promotion after the grace window is announced, and
        /// one inside it is recorded silently.
        /// </summary>
        internal static void ArmSession()
        {
            joinedAt = Time.unscaledTime;
            localWasModerator = false;
        }

        /// <summary>
        /// Restarts the grace window without touching the baseline.
        /// </summary>
        internal static void RestampGrace() => joinedAt = Time.unscaledTime;

        /// <summary>
        /// Returns to the unarmed state and discards every pending toast, replies included.
        /// </summary>
        internal static void ResetSession()
        {
            queue.Clear();
            localWasModerator = null;
            joinedAt = float.NegativeInfinity;
        }

        private static void Enqueue(string text, string meta, string kind, Color color, bool reply = false)
        {
            // When notifications are off, non-reply records are dropped here; replies always get
            // through.
            if (!reply && !ModConfig.ShowNotifications.Value) return;
            if (string.IsNullOrWhiteSpace(text)) return;

            queue.Enqueue((text, meta, kind, color, reply));
            // The ninth record pushes out the oldest, so a burst keeps only the newest eight.
            while (queue.Count > QueueCap)
                queue.Dequeue();
            // The sound plays once for each accepted record, even if trimming just discarded older
            // ones.
            try { ModSfx.Notify(); } catch { /* cosmetic cue, never fail an enqueue */ }
        }

        internal static void EnqueueDirect(string text, Color color) => Enqueue(text, null, null, color);

        internal static void EnqueueReply(string text, Color color) => Enqueue(text, null, null, color, reply: true);

        internal static bool TryTake(out (string Text, Color Color, bool Reply) toast)
        {
            toast = default;
            if (queue.Count == 0) return false;

            var (sentence, meta, kind, color, reply) = queue.Dequeue();
            // Audit records are composed with the language current at display time; direct and
            // reply text is used verbatim.
            string text = kind is null ? sentence : Compose(sentence, meta, kind);
            toast = (text, color, reply);
            return true;
        }

        internal static void DropPending()
        {
            // The count is captured first so re-queued replies are not visited again. One full
            // rotation keeps replies in their original order and drops everything else.
            for (int count = queue.Count, i = 0; i < count; i++)
            {
                var entry = queue.Dequeue();
                if (entry.Reply) queue.Enqueue(entry);
            }
        }

        /// <summary>
        /// On failure the bare sentence is returned, so the toast still appears.
        /// </summary>
        private static string Compose(string sentence, string meta, string kind)
        {
            try
            {
                return ToastText.Compose(sentence, meta, kind, Loc.Current);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"[SharePermissions] Toast composition failed: {ex}");
                return sentence;
            }
        }

        private static (string Sentence, string Meta) SplitEntry(string entry)
        {
            // A null entry is treated as empty.
            string clean = TimePrefix.Replace(entry ?? "", "");
            string meta = null;

            // When the tail pattern matches, everything from its start is cut from the sentence
            // and kept, tag-stripped, as meta.
            Match match = HistoryPatterns.MetaTailPattern.Match(clean);
            if (match.Success)
            {
                meta = MenuUiHelpers.StripRichText(match.Groups["meta"].Value).Trim();
                clean = clean.Substring(0, match.Index);
            }

            return (MenuUiHelpers.StripRichText(clean).Trim(), meta);
        }
    }

    internal sealed class NotificationOverlay : MonoBehaviour
    {
        /// <summary>
        /// Seconds for the slide-in and scale-up. DepartSeconds is the fade that runs after the
        /// hold time. SettleLerp is the per-second rate used for easing. SlideInPx is how far left
        /// a row starts.
        /// </summary>
        private const float AppearSeconds = 0.35f;
        private const float DepartSeconds = 0.3f;
        private const float SettleLerp = 10f;
        private const float SlideInPx = 32f;

        /// <summary>
        /// Only three toasts can be on screen; the rest wait in the queue.
        /// </summary>
        private readonly ToastRow[] rows = new ToastRow[3];
        private static NotificationOverlay instance;
        private float nextTakeAt;
        /// <summary>
        /// Strictly increasing, so a larger Order always means a more recently shown row.
        /// </summary>
        private long orderCounter;
        /// <summary>
        /// Starts at -1 so the first Update applies the font, unless Generation happens to equal
        /// -1.
        /// </summary>
        private int fontGeneration = -1;

        internal static void Init()
        {
            if (instance != null) return;

            // HideAndDontSave together with DontDestroyOnLoad keeps the canvas alive across scene
            // loads.
            var go = new GameObject("SharePermissionsToasts") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            OverlayFont.RegisterOwnRoot(go.transform);

            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;

            var scaler = go.AddComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 1 scales by height against 1080, so the 46-unit row spacing tracks screen
            // height.
            scaler.matchWidthOrHeight = 1f;

            instance = go.AddComponent<NotificationOverlay>();
            for (int i = 0; i < instance.rows.Length; i++)
                instance.rows[i] = ToastRow.Build(go.transform, i);
        }

        /// <summary>
        /// The glyph diagnostic is logged at least two frames after its row was shown, and for only
        /// one row at a time.
        /// </summary>
        private ToastRow diagRow;
        private int diagFrame;

        private void Update()
        {
            OverlayFont.Pump();

            // Turning notifications off discards pending non-reply records and hides non-reply
            // rows at once; replies keep running.
            if (!ModConfig.ShowNotifications.Value)
            {
                NotificationCenter.DropPending();
                foreach (var r in rows)
                    if (r.Live && !r.Reply) r.HideImmediate();
            }

            if (diagRow != null && Time.frameCount >= diagFrame)
            {
                var row = diagRow;
                diagRow = null;
                row.LogGlyphDiagnostic();
            }

            // The new font is applied to all rows, hidden ones included, when the font generation
            // changes.
            if (OverlayFont.Generation != fontGeneration)
            {
                fontGeneration = OverlayFont.Generation;
                var font = OverlayFont.Font;
                if (font != null)
                    foreach (var r in rows)
                        r.ApplyFont(font);
            }

            // At most one toast is taken every 0.15 seconds.
            if (Time.unscaledTime >= nextTakeAt)
            {
                var free = FreeRow();
                // A free row is required before dequeuing, so records wait in the queue rather
                // than being lost.
                if (free != null && NotificationCenter.TryTake(out var toast))
                {
                    // The free row is not yet live, so the new toast spawns at the slot after the
                    // live rows. With two live rows it appears 92 units up, at the top of the
                    // stack.
                    int liveAbove = 0;
                    foreach (var r in rows) if (r.Live) liveAbove++;
                    free.Show(toast.Text, toast.Color, ModConfig.NotificationSeconds.Value, ++orderCounter, liveAbove, toast.Reply);
                    if (OverlayFont.WarnDefaultOnce())
                    {
                        bool hasNonAscii = false;
                        foreach (char c in toast.Text) if (c > 127) { hasNonAscii = true; break; }
                        Plugin.Logger.LogInfo($"[SharePermissions] Toast shown before the native font resolved - using the TMP default until it does (hasNonAscii={hasNonAscii} defaultFont={free.FontName})");
                    }
                    if (diagRow == null && OverlayFont.WantsGlyphDiagnostic(toast.Text, "toast"))
                    {
                        diagRow = free;
                        diagFrame = Time.frameCount + 2;
                    }
                    nextTakeAt = Time.unscaledTime + 0.15f;
                }
            }

            // The live row with the largest Order is the newest; it holds full alpha while the
            // others dim.
            long maxOrder = long.MinValue;
            foreach (var r in rows)
                if (r.Live && r.Order > maxOrder) maxOrder = r.Order;

            foreach (var r in rows)
            {
                if (!r.Live)
                {
                    r.Tick(0, newest: false);
                    continue;
                }

                // A row's slot is the number of older live rows, so the oldest sits at slot 0.
                // When the oldest expires, the rows above slide down one slot.
                int slot = 0;
                foreach (var o in rows)
                    if (o.Live && o.Order < r.Order) slot++;

                r.Tick(slot, r.Order == maxOrder);
            }
        }

        /// <summary>
        /// Returns the first non-live row in array order, or null when all three are live.
        /// </summary>
        private ToastRow FreeRow()
        {
            foreach (var r in rows)
                if (!r.Live) return r;
            return null;
        }

        private sealed class ToastRow
        {
            private readonly RectTransform rect;
            private readonly CanvasGroup group;
            private readonly TMPro.TextMeshProUGUI label;
            private readonly UnityEngine.UI.Image bar;
            /// <summary>
            /// -1 marks the row as hidden; Live is true once elapsed is zero or more.
            /// </summary>
            private float elapsed = -1f;
            private float holdSeconds;

            internal long Order { get; private set; }
            internal bool Reply { get; private set; }
            internal bool Live => elapsed >= 0f;
            internal string FontName => label.font != null ? label.font.name : "<null>";

            private ToastRow(RectTransform rect, CanvasGroup group, UnityEngine.UI.Image bar, TMPro.TextMeshProUGUI label)
            {
                this.rect = rect;
                this.group = group;
                this.bar = bar;
                this.label = label;
            }

            internal static ToastRow Build(Transform parent, int index)
            {
                var root = new GameObject($"Toast{index}", typeof(RectTransform), typeof(CanvasGroup));
                var rect = (RectTransform)root.transform;
                rect.SetParent(parent, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                rect.pivot = Vector2.zero;
                rect.sizeDelta = new Vector2(560f, 38f);
                // Resting positions are 46 units apart; with a 38-unit height this leaves an
                // 8-unit gap.
                rect.anchoredPosition = new Vector2(ModStyle.ToastPos.x, ModStyle.ToastPos.y + index * 46f);

                var backing = NewChildImage(rect, "Backing");
                Stretch(backing.rectTransform, Vector2.zero, Vector2.zero);
                backing.color = new Color(0f, 0f, 0f, 0.6f);

                var bar = NewChildImage(rect, "Bar");
                bar.rectTransform.anchorMin = new Vector2(0f, 0f);
                bar.rectTransform.anchorMax = new Vector2(0f, 1f);
                bar.rectTransform.pivot = new Vector2(0f, 0.5f);
                bar.rectTransform.sizeDelta = new Vector2(6f, 0f);
                bar.rectTransform.anchoredPosition = Vector2.zero;

                var labelGo = new GameObject("Label", typeof(RectTransform));
                var labelRect = (RectTransform)labelGo.transform;
                labelRect.SetParent(rect, false);
                // The label is inset 18 units on the left to clear the 6-unit bar, 10 on the right
                // and 3 top and bottom.
                Stretch(labelRect, new Vector2(18f, 3f), new Vector2(-10f, -3f));

                var label = labelGo.AddComponent<TMPro.TextMeshProUGUI>();
                label.fontSize = 20f;
                label.color = ModStyle.ToastText;
                label.alignment = TMPro.TextAlignmentOptions.Left;
                ModStyle.ConfigureSingleLineEllipsis(label);
                label.raycastTarget = false;

                var row = new ToastRow(rect, root.GetComponent<CanvasGroup>(), bar, label);
                // The row starts inactive, and Show activates it.
                root.SetActive(false);
                return row;
            }

            private static UnityEngine.UI.Image NewChildImage(RectTransform parent, string name)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var image = go.AddComponent<UnityEngine.UI.Image>();
                image.raycastTarget = false;
                return image;
            }

            private static void Stretch(RectTransform rect, Vector2 offsetMin, Vector2 offsetMax)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = offsetMin;
                rect.offsetMax = offsetMax;
            }

            internal void ApplyFont(TMPro.TMP_FontAsset font)
            {
                label.font = font;
                // ignoreActiveState lets inactive rows rebuild their text with the new font as
                // well.
                label.ForceMeshUpdate(ignoreActiveState: true, forceTextReparsing: true);
            }

            /// <summary>
            /// Each show resets scale, sets alpha to zero and places the row SlideInPx left of its
            /// resting x at spawnSlot.
            /// </summary>
            internal void Show(string text, Color color, float seconds, long order, int spawnSlot, bool reply)
            {
                label.text = text;
                bar.color = color;
                holdSeconds = seconds;
                Order = order;
                Reply = reply;
                elapsed = 0f;
                group.alpha = 0f;
                rect.localScale = Vector3.one;
                rect.gameObject.SetActive(true);
                rect.anchoredPosition = new Vector2(ModStyle.ToastPos.x - SlideInPx, ModStyle.ToastPos.y + spawnSlot * 46f);
            }

            internal void HideImmediate()
            {
                elapsed = -1f;
                rect.gameObject.SetActive(false);
            }

            internal void LogGlyphDiagnostic() => OverlayFont.LogGlyphDiagnostic(label, "toast");

            internal void Tick(int slot, bool newest)
            {
                if (!Live) return;

                elapsed += Time.unscaledDeltaTime;
                // Lifetime is the hold time plus DepartSeconds; a 5-second setting hides the row
                // at 5.3 s.
                if (elapsed >= holdSeconds + DepartSeconds)
                {
                    HideImmediate();
                    return;
                }

                float dx;
                float targetAlpha;
                if (elapsed < AppearSeconds)
                {
                    // t runs from -1 to 0, giving a back-out ease that goes from 0 at t=-1 to 1 at
                    // t=0. It overshoots in between (about 1.08 at t=-0.3), so slide and height
                    // pop slightly.
                    float t = Mathf.Clamp01(elapsed / AppearSeconds) - 1f;
                    float ease = 1f + 2.70158f * t * t * t + 1.70158f * t * t;
                    dx = -SlideInPx * (1f - ease);
                    rect.localScale = new Vector3(1f, Mathf.LerpUnclamped(0.4f, 1f, ease), 1f);
                    targetAlpha = 1f;
                    // Alpha reaches 1 at half the appear time, 0.175 s.
                    group.alpha = Mathf.Clamp01(elapsed / (AppearSeconds * 0.5f));
                }
                else if (elapsed >= holdSeconds)
                {
                    // fade runs from 0 to 1 over DepartSeconds. The row drifts up to 10 units
                    // left, and alpha approaches 0 with a growing lerp factor.
                    float fade = (elapsed - holdSeconds) / DepartSeconds;
                    dx = -10f * fade;
                    rect.localScale = Vector3.one;
                    targetAlpha = 0f;
                    group.alpha = Mathf.Lerp(group.alpha, 0f, fade);
                }
                else
                {
                    dx = 0f;
                    rect.localScale = Vector3.one;
                    // While holding, the newest row eases toward full alpha and older rows toward
                    // 0.65.
                    targetAlpha = newest ? 1f : 0.65f;
                    group.alpha = Mathf.Lerp(group.alpha, targetAlpha, Time.unscaledDeltaTime * SettleLerp);
                }

                // y eases toward the slot position in every phase, while x is set directly from
                // dx.
                float targetY = ModStyle.ToastPos.y + slot * 46f;
                float y = Mathf.Lerp(rect.anchoredPosition.y, targetY, Time.unscaledDeltaTime * SettleLerp);
                rect.anchoredPosition = new Vector2(ModStyle.ToastPos.x + dx, y);
            }
        }
    }
}
