using Photon.Pun;
using SharePermissions.Core;
using SharePermissions.Players;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    // Queues moderation notices and feeds them to NotificationOverlay one at a time.
    internal static class NotificationCenter
    {
        private const int QueueCap = 8;

        // Moderator-change toasts are dropped for this long after joining, so the state that
        // settles right after the join doesn't announce itself.
        private const float GraceSeconds = 10f;

        private static bool initialized;

        // Last moderator state we noticed (null until the first sample of the session).
        private static bool? localWasModerator;

        // FIFO of rows NotificationOverlay hasn't shown yet: sentence, optional meta, optional
        // kind, colour, reply flag, and watch actor. Audit rows are composed when they are taken.
        private static readonly Queue<(string line, string meta, string kind, Color color,
            bool reply, int watch)> queue
            = new Queue<(string line, string meta, string kind, Color color, bool reply, int watch)>();

        // When this session was joined: start of the grace window. Negative infinity means
        // "not in a room this session".
        private static float joinedAt = float.NegativeInfinity;

        // Subscribes to the audit log and to moderator changes, once.
        internal static void Init()
        {
            // Subscribes only once, however often Init is called.
            if (initialized) return;
            initialized = true;
            AuditLog.EntryWritten += OnEntryWritten;
            Moderators.Instance.Changed += OnModeratorsChanged;
        }

        private static void OnEntryWritten(string entry, string kind) => OnAuditEntry(entry, kind);

        // Audit entries become toasts coloured by their kind; "none" rows stay log-only.
        internal static void OnAuditEntry(string entry, string kind)
        {
            // Checked before the try, so log-only rows never reach composition.
            if (kind == "none") return;
            try
            {
                var (sentence, meta) = SplitEntry(entry);
                Enqueue(sentence, meta, kind, ModStyle.KindColor(ToastText.ColorKind(sentence, meta, kind)));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"[SharePermissions] Notification handling failed: {e}");
            }
        }

        // Moderator access changed (promoted or revoked). The first sample of a session only
        // records the state, and changes inside the grace window are recorded without a toast.
        private static void OnModeratorsChanged()
        {
            try
            {
                // Leaving the room forgets the state, so the first sample in the next room is
                // recorded only.
                if (!PhotonNetwork.InRoom) { localWasModerator = null; return; }
                bool isMod = ModerationActions.LocalIsModerator;
                if (localWasModerator is null) { localWasModerator = isMod; return; }
                if (isMod == localWasModerator.Value) return;
                localWasModerator = isMod;

                // Before ArmSession, joinedAt is negative infinity, so this difference is
                // +infinity and the grace window never suppresses. The state above is still
                // recorded inside the window, so later changes compare against the settled value.
                if (Time.unscaledTime - joinedAt < GraceSeconds) return;
                if (isMod)
                    Enqueue(Loc.T("You are now a moderator"), null, null, ModStyle.RoleModerator);
                else
                    Enqueue(Loc.T("Your moderator access was revoked"), null, null, ModStyle.SevRevoke);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"[SharePermissions] Notification handling failed: {e}");
            }
        }

        // Starts the grace window when the local player joins a room.
        internal static void ArmSession()
        {
            joinedAt = Time.unscaledTime;
            // Set to false rather than null: after arming, a first sample that reads "moderator"
            // counts as a change. Inside the grace window it is recorded silently; after the
            // window it toasts.
            localWasModerator = false;
        }

        // Restarts the grace window without touching the recorded moderator state.
        internal static void RestampGrace() => joinedAt = Time.unscaledTime;

        internal static void ResetSession()
        {
            queue.Clear();
            localWasModerator = null;
            joinedAt = float.NegativeInfinity;
        }

        // Replies go behind replies already waiting but ahead of every ordinary toast.
        private static void EnqueueReplyFirst((string line, string meta, string kind, Color color,
            bool reply, int watch) item)
        {
            var pending = queue.ToArray();
            queue.Clear();
            int i = 0;
            // Replies always form a prefix of the queue: ordinary rows are only appended and
            // replies are only inserted after the leading replies. For example, [R1, O1, O2] plus
            // R2 becomes [R1, R2, O1, O2].
            for (; i < pending.Length && pending[i].reply; i++) queue.Enqueue(pending[i]);
            queue.Enqueue(item);
            for (; i < pending.Length; i++) queue.Enqueue(pending[i]);
        }

        // Over the cap, the oldest ordinary toasts go first; replies are dropped only as a last resort.
        private static void TrimQueue()
        {
            if (queue.Count <= QueueCap) return;
            var pending = queue.ToArray();
            queue.Clear();
            int excess = pending.Length - QueueCap;
            foreach (var item in pending)
            {
                // Skips the first `excess` ordinary rows, which are the oldest. With 9 rows of
                // which 2 are replies, excess is 1, so the first ordinary row after the replies is
                // removed.
                if (excess > 0 && !item.reply) excess--;
                else queue.Enqueue(item);
            }
            while (queue.Count > QueueCap) queue.Dequeue();
        }

        // Queues a toast and plays the notification sound. Ordinary toasts respect
        // ShowNotifications; blank text is never queued.
        private static void Enqueue(string text, string meta, string kind, Color color,
            bool reply = false, int watch = 0)
        {
            // Replies bypass the ShowNotifications setting.
            if (!reply && !ModConfig.ShowNotifications.Value) return;

            if (string.IsNullOrWhiteSpace(text)) return;

            if (reply) EnqueueReplyFirst((text, meta, kind, color, reply, watch));
            else queue.Enqueue((text, meta, kind, color, reply, watch));
            TrimQueue();
            // The toast is already queued, so a failing sound does not lose it.
            try { ModSfx.Notify(); } catch { }
        }

        internal static void EnqueueDirect(string text, Color color)
            => Enqueue(text, null, null, color);

        // A direct reply to the user's own action: never dropped by ShowNotifications, and
        // placed ahead of ordinary toasts.
        internal static void EnqueueReply(string text, Color color)
            => Enqueue(text, null, null, color, true);

        // A toast that offers the watch key for the given actor.
        internal static void EnqueueWatch(string text, Color color, int actor)
            => Enqueue(text, null, null, color, false, actor);

        /// <summary>
        /// Relies on the reply-prefix rule: the head is a reply exactly when any reply is waiting.
        /// </summary>
        internal static bool ReplyWaiting => queue.Count > 0 && queue.Peek().reply;

        // Hands the next toast to the overlay, composing audit rows in the current language.
        internal static bool TryTake(out (string text, Color color, bool reply, int watch) toast)
        {
            toast = default;
            if (queue.Count == 0) return false;

            var (text, meta, kind, color, reply, watch) = queue.Dequeue();
            // Only audit rows carry a kind. Composing them at take time uses the language current
            // when shown, not when queued.
            toast = (kind is null ? text : Compose(text, meta, kind), color, reply, watch);
            return true;
        }

        // Reply toasts survive in order; everything else waiting is dropped.
        internal static void DropPending()
        {
            var keep = new Queue<(string line, string meta, string kind, Color color,
                bool reply, int watch)>();
            // Cycles exactly the current count once, so every row is examined once.
            for (int n = queue.Count; n > 0; n--)
            {
                var item = queue.Dequeue();
                if (item.reply) keep.Enqueue(item);
            }
            foreach (var item in keep) queue.Enqueue(item);
        }

        // The same sentence the text log would show for this notice at the current language.
        private static string Compose(string sentence, string meta, string kind)
        {
            try { return ToastText.Compose(sentence, meta, kind, Loc.Current); }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"[SharePermissions] Toast composition failed: {e}");
                // A composition failure falls back to the plain sentence rather than losing the
                // toast.
                return sentence;
            }
        }

        // Strips the time prefix and splits off the meta tail, both without rich text.
        private static readonly Regex TimePrefix = new(@"^\[\d{2}:\d{2}:\d{2}\]\s*",
            RegexOptions.Compiled);
        private static (string sentence, string meta) SplitEntry(string entry)
        {
            // A null entry becomes empty and is then discarded as blank by Enqueue.
            var line = TimePrefix.Replace(entry ?? "", "");
            string meta = null;
            var m = HistoryPatterns.MetaTailPattern.Match(line);
            if (m.Success)
            {
                meta = MenuUiHelpers.StripRichText(m.Groups["meta"].Value).Trim();
                // The meta tail is cut from the sentence before stripping, and stripped on its
                // own.
                line = line.Substring(0, m.Index);
            }
            return (MenuUiHelpers.StripRichText(line).Trim(), meta);
        }
    }

    // Screen-space overlay showing up to three toasts, stacked from the bottom-left.
    internal sealed class NotificationOverlay : MonoBehaviour
    {
        private const float AppearSeconds = 0.35f;
        private const float DepartSeconds = 0.3f;
        private const float SettleLerp = 10f;
        private const float SlideInPx = 32f;

        private static NotificationOverlay instance;
        private readonly ToastRow[] rows = new ToastRow[3];
        private float nextTakeAt;
        private long orderCounter;
        private int fontGeneration = -1;
        private ToastRow diagRow;
        private int diagFrame;

        internal static void Init()
        {
            if (instance != null) return;
            // The overlay survives scene loads and is hidden from the hierarchy and not saved.
            var go = new GameObject("SharePermissionsToasts") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            OverlayFont.RegisterOwnRoot(go.transform);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Scales by screen height only: at 2160 px tall, the UI is drawn at twice its
            // reference size.
            scaler.matchWidthOrHeight = 1f;
            instance = go.AddComponent<NotificationOverlay>();
            for (int i = 0; i < instance.rows.Length; i++) instance.rows[i] = ToastRow.Build(go.transform, i);
        }

        private void Update()
        {
            OverlayFont.Pump();
            // ShowNotifications guards Enqueue, but rows keep showing after they are handed
            // over: turning it off must clear what is on screen, not just what is coming.
            if (!ModConfig.ShowNotifications.Value)
            {
                // Runs every frame while notifications are off. Waiting replies are kept and
                // shown.
                NotificationCenter.DropPending();
                // Only ordinary rows on screen are hidden; live replies finish normally.
                foreach (var row in rows) if (row.Live && !row.Reply) row.HideImmediate();
            }
            if (diagRow != null && Time.frameCount >= diagFrame)
            {
                // Cleared before the call, so a throwing diagnostic does not run again every
                // frame.
                var checkRow = diagRow;
                diagRow = null;
                checkRow.LogGlyphDiagnostic();
            }

            // When the overlay font changes, apply it to every row.
            if (OverlayFont.Generation != fontGeneration)
            {
                fontGeneration = OverlayFont.Generation;
                var font = OverlayFont.Font;
                if (font != null) foreach (var row in rows) row.ApplyFont(font);
            }
            if (Time.unscaledTime >= nextTakeAt)
            {
                var free = FreeRow();
                // Full but a reply is waiting: depart an overstaying ordinary toast now.
                if (free == null && NotificationCenter.ReplyWaiting) CutShortForReply();
                if (free != null && NotificationCenter.TryTake(out var toast))
                {
                    // The count of live rows before showing is the new row's spawn slot. Its order
                    // is the highest, so this is the top position that Tick will also compute.
                    int active = 0;
                    foreach (var r in rows) if (r.Live) active++;
                    free.Show(toast.text, toast.color,
                        ModConfig.NotificationSeconds.Value, ++orderCounter, active,
                        toast.reply, toast.watch);
                    // Logged once: a toast appeared before the native font was resolved.
                    if (OverlayFont.WarnDefaultOnce())
                    {
                        bool hasNonAscii = false;
                        foreach (char c in toast.text) if (c > 127) { hasNonAscii = true; break; }
                        Plugin.Logger.LogInfo("[SharePermissions] Toast shown before the native font resolved - using the TMP default until it does"
                            + $" (hasNonAscii={hasNonAscii} defaultFont={free.FontName})");
                    }
                    if (diagRow == null && OverlayFont.WantsGlyphDiagnostic(toast.text, "toast"))
                    {
                        diagRow = free;
                        // The diagnostic runs two frames after the row was shown, not in the same
                        // frame.
                        diagFrame = Time.frameCount + 2;
                    }
                    // Consecutive takes are spaced at least 0.15 s apart.
                    nextTakeAt = Time.unscaledTime + 0.15f;
                }
            }

            // Stays at long.MinValue when no row is live.
            long newest = long.MinValue;
            foreach (var r in rows) if (r.Live && r.Order > newest) newest = r.Order;
            foreach (var row in rows)
            {
                // Tick returns at once for a free row; the call has no effect.
                if (!row.Live) { row.Tick(0, false); continue; }
                int slot = 0;
                // Slot is the number of live rows older than this one. For orders 5, 7 and 9 the
                // slots are 0, 1 and 2, so the oldest sits at the bottom.
                foreach (var other in rows) if (other.Live && other.Order < row.Order) slot++;
                row.Tick(slot, row.Order == newest);
            }
        }

        private ToastRow FreeRow()
        {
            foreach (var r in rows) if (!r.Live) return r;
            return null;
        }

        // Departs the oldest non-reply toast that has already had its ordinary time on screen.
        // Does nothing while a row is already leaving.
        private void CutShortForReply()
        {
            ToastRow oldest = null;
            foreach (var r in rows)
            {
                // A leaving row frees a slot shortly, so nothing else is cut meanwhile.
                if (r.Departing) return;
                // Replies, and rows that have not yet had their ordinary time, are never cut
                // short.
                if (r.Reply || r.ShownFor < r.OrdinarySeconds) continue;
                if (oldest == null || r.Order < oldest.Order) oldest = r;
            }
            oldest?.DepartNow();
        }

        // Watch actor of the newest live toast that offers one; 0 when none does.
        internal static int NewestWatchActor
        {
            get
            {
                if (instance == null) return 0;
                int actor = 0;
                long bestOrder = long.MinValue;
                foreach (var r in instance.rows)
                {
                    // Returns 0 when no live row offers a watch.
                    if (r.Live && r.WatchActor > 0 && r.Order > bestOrder)
                    {
                        bestOrder = r.Order;
                        actor = r.WatchActor;
                    }
                }
                return actor;
            }
        }

        // Drops the cue from a toast - called the moment the watched target is gone, so the
        // key stops offering a watch that can no longer start.
        internal static void ClearWatch(int actor)
        {
            // 0 means "no watch", so nonpositive actors never match.
            if (instance == null || actor <= 0) return;
            foreach (var r in instance.rows)
                if (r.Live && r.WatchActor == actor) r.HideWatch();
        }

        private sealed class ToastRow
        {
            private const float CapHeight = 24f;
            private const float CapFontSize = 15f;
            private const float CapGap = 7f;
            private const float CapLead = 12f;
            private const float LabelRight = 10f;

            private readonly RectTransform rect;
            private readonly CanvasGroup group;
            private readonly Image bar;
            private readonly TextMeshProUGUI label;
            private readonly OverlayKeyCap cap;
            private readonly TextMeshProUGUI capCaption;
            private float holdSeconds;
            private float ordinarySeconds;
            private float elapsed = -1f;
            private string watchKeyName = string.Empty;
            private string watchCaption = string.Empty;

            private ToastRow(RectTransform rect, CanvasGroup group, Image bar, TextMeshProUGUI label,
                OverlayKeyCap cap, TextMeshProUGUI capCaption)
            {
                this.rect = rect;
                this.group = group;
                this.bar = bar;
                this.label = label;
                this.cap = cap;
                this.capCaption = capCaption;
            }

            internal long Order { get; private set; }
            internal bool Reply { get; private set; }
            internal int WatchActor { get; private set; }
            /// <summary>
            /// Elapsed is -1 while the row is free.
            /// </summary>
            internal bool Live => elapsed >= 0f;
            internal bool Departing => Live && elapsed >= holdSeconds;

            internal static ToastRow Build(Transform parent, int index)
            {
                var go = new GameObject($"Toast{index}", typeof(RectTransform), typeof(CanvasGroup));
                var rect = (RectTransform)go.transform;
                rect.SetParent(parent, false);
                // Anchored bottom-left; rows stack upward.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                rect.pivot = Vector2.zero;
                rect.sizeDelta = new Vector2(560, 38);
                // 46 px spacing is the 38 px row height plus an 8 px gap.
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
                Stretch(labelRect, new Vector2(18, 3f), new Vector2(-LabelRight, -3f));
                var label = labelGo.AddComponent<TextMeshProUGUI>();
                // One line, cut with an ellipsis when too long.
                label.fontSize = 20f;
                label.color = ModStyle.ToastText;
                label.alignment = TextAlignmentOptions.Left;
                ModStyle.ConfigureSingleLineEllipsis(label);
                label.raycastTarget = false;

                var cap = OverlayKeyCap.Build(rect, CapHeight, CapFontSize, CapGap, 5f);
                cap.SetActive(false);

                var capLabelGo = new GameObject("WatchCaption", typeof(RectTransform));
                var capRect = (RectTransform)capLabelGo.transform;
                capRect.SetParent(rect, false);
                capRect.anchorMin = new Vector2(0f, 0.5f);
                capRect.anchorMax = new Vector2(0f, 0.5f);
                capRect.pivot = new Vector2(0f, 0.5f);
                var capLabel = capLabelGo.AddComponent<TextMeshProUGUI>();
                capLabel.fontSize = 20f;
                capLabel.color = ModStyle.ToastText;
                capLabel.alignment = TextAlignmentOptions.Left;
                ModStyle.ConfigureSingleLineEllipsis(capLabel);
                capLabel.raycastTarget = false;
                capLabelGo.SetActive(false);

                var row = new ToastRow(rect, go.GetComponent<CanvasGroup>(), bar, label, cap, capLabel);
                go.SetActive(false);
                return row;
            }

            private static Image NewChildImage(RectTransform parent, string name)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var image = go.AddComponent<Image>();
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

            internal void ApplyFont(TMP_FontAsset font)
            {
                label.font = font;
                // Re-meshes at once so the widths LayoutWatch measures reflect the new font.
                label.ForceMeshUpdate(true, true);
                cap.ApplyFont(font);
                capCaption.font = font;
                capCaption.ForceMeshUpdate(true, true);
                // Caption and cap widths change with the font, so the watch layout is redone.
                if (Live && WatchActor > 0) LayoutWatch();
            }

            internal void Show(string text, Color color, float seconds, long order, int spawnSlot,
                bool reply, int watchActor)
            {
                label.text = text;
                bar.color = color;
                ordinarySeconds = seconds;
                Order = order;
                Reply = reply;
                elapsed = 0f;
                // Reset the shown values as well as the targets: the very first frame draws
                // before any settle code has run.
                group.alpha = 0f;
                rect.localScale = Vector3.one;
                rect.gameObject.SetActive(true);
                rect.anchoredPosition = new Vector2(ModStyle.ToastPos.x - SlideInPx,
                    ModStyle.ToastPos.y + spawnSlot * 46f);
                var key = ModConfig.GriefWatchKey.Value;
                // A cue needs a positive actor, a bound watch key and a watchable target.
                // Otherwise the row is reset to no cue.
                if (watchActor > 0 && key != KeyCode.None && MayWatch(watchActor))
                {
                    WatchActor = watchActor;
                    watchKeyName = InvitePrompt.KeyName(key);
                    watchCaption = Loc.T("Watch");
                    cap.SetActive(true);
                    if (!capCaption.gameObject.activeSelf) capCaption.gameObject.SetActive(true);
                    LayoutWatch();
                    // A watch toast stays at least eight seconds so the key can still be pressed.
                    holdSeconds = Mathf.Max(seconds, 8f);
                }
                else
                {
                    ClearWatchState();
                    holdSeconds = seconds;
                }
            }

            // A watch is offered only for an actor not already being watched whose avatar can be
            // spectated.
            private static bool MayWatch(int actor)
            {
                try
                {
                    if (ModSpectate.Active && ModSpectate.TargetActor == actor) return false;
                    // A failing check yields no cue instead of breaking Show.
                    return ModSpectate.Offers(PlayerRegistry.Instance.AvatarForActor(actor));
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogWarning($"[SharePermissions] Toast watch check failed: {e}");
                    return false;
                }
            }

            // Caption at the row's right edge, the key cap left of it, and the label clamped to
            // what remains.
            private void LayoutWatch()
            {
                const float Margin = 7f;
                float capWidth = cap.Write(watchKeyName);
                capCaption.text = watchCaption;
                float captionWidth = capCaption.GetPreferredValues(watchCaption).x + 2f;
                // The row is 560 wide, so the caption ends 10 px from its right edge, matching
                // LabelRight.
                float captionX = 550f - captionWidth;
                capCaption.rectTransform.sizeDelta = new Vector2(captionWidth, 28f);
                capCaption.rectTransform.anchoredPosition = new Vector2(captionX, 0f);
                cap.Place(captionX - Margin - capWidth, 0f);
                // Label shrinks to clear the caption and cap. For a 50 px caption and a 30 px cap
                // the right offset is -(10 + 50 + 7 + 30 + 12) = -109.
                label.rectTransform.offsetMax = new Vector2(-(LabelRight + captionWidth + Margin + capWidth + CapLead),
                    -3f);
            }

            // Row back to no cue, with the label at full width.
            private void ClearWatchState()
            {
                WatchActor = 0;
                cap.SetActive(false);
                if (capCaption.gameObject.activeSelf) capCaption.gameObject.SetActive(false);
                label.rectTransform.offsetMax = new Vector2(-LabelRight, -3f);
            }

            // Drops only the cue, and cuts the extra watch hold back to the ordinary time (or
            // to now, if that has already passed).
            internal void HideWatch()
            {
                ClearWatchState();
                // Example with ordinary 4 s and hold 8 s: at elapsed 2 the hold becomes 4; at
                // elapsed 6 it becomes 6, so the row departs now. If the row is already departing
                // (elapsed 9), min(8, 9) leaves the hold unchanged.
                if (Live) holdSeconds = Mathf.Min(holdSeconds, Mathf.Max(ordinarySeconds, elapsed));
            }

            // Ends the hold now; the row then fades out over DepartSeconds.
            internal void DepartNow()
            {
                // Only shortens the hold. A row already past its hold keeps its departure timing.
                if (Live && elapsed < holdSeconds) holdSeconds = elapsed;
            }

            internal void HideImmediate()
            {
                elapsed = -1f;
                ClearWatchState();
                rect.gameObject.SetActive(false);
            }

            internal void LogGlyphDiagnostic()
            {
                OverlayFont.LogGlyphDiagnostic(label, "toast");
            }

            internal float ShownFor => elapsed;
            internal float OrdinarySeconds => ordinarySeconds;
            // Read by the overlay's font-resolve diagnostic.
            internal string FontName => label.font != null ? label.font.name : "<null>";

            internal void Tick(int slot, bool newest)
            {
                if (!Live) return;
                elapsed += Time.unscaledDeltaTime;
                // The row stays live through the hold plus the departure, then frees its slot.
                if (elapsed >= holdSeconds + DepartSeconds) { HideImmediate(); return; }

                float slideX, settle;
                if (elapsed < AppearSeconds)
                {
                    // Ease in with a slight overshoot, growing vertically from 0.4 to full height.
                    float x = Mathf.Clamp01(elapsed / AppearSeconds) - 1f;
                    // The standard back ease-out: with x running from -1 to 0, p goes from 0 to 1
                    // but overshoots on the way. At x = -0.2 (elapsed 0.28 s), p ≈ 1.047, so the
                    // row sits about 1.5 px right of rest and is about 1.03 tall.
                    float p = 1f + 2.70158f * x * x * x + 1.70158f * x * x;
                    slideX = -SlideInPx * (1f - p);
                    rect.localScale = new Vector3(1f, Mathf.LerpUnclamped(0.4f, 1f, p), 1f);
                    settle = 1f;
                    // Alpha reaches full at half the appear time (0.175 of 0.35 s).
                    group.alpha = Mathf.Clamp01(elapsed / 0.175f);
                }
                else if (elapsed >= holdSeconds)
                {
                    float d = (elapsed - holdSeconds) / DepartSeconds;
                    slideX = -10f * d;
                    rect.localScale = Vector3.one;
                    settle = 0f;
                    // The factor d rises from 0 to 1 over the departure, and each frame pulls the
                    // current alpha toward 0 by it. The fade starts from whatever the settle alpha
                    // was (1 or 0.65) and is not linear in time.
                    group.alpha = Mathf.Lerp(group.alpha, 0f, d);
                }
                else
                {
                    slideX = 0f;
                    rect.localScale = Vector3.one;
                    settle = newest ? 1f : 0.65f;
                    // The newest row settles at full alpha and older rows at 0.65. At 60 fps each
                    // frame closes about a sixth of the gap.
                    group.alpha = Mathf.Lerp(group.alpha, settle, Time.unscaledDeltaTime * SettleLerp);
                }
                float targetY = ModStyle.ToastPos.y + slot * 46f;
                // Rows glide to their slot height, so when an older row leaves, the rest move
                // down.
                float y = Mathf.Lerp(rect.anchoredPosition.y, targetY, Time.unscaledDeltaTime * SettleLerp);
                rect.anchoredPosition = new Vector2(ModStyle.ToastPos.x + slideX, y);
            }
        }
    }
}
