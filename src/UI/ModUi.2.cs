/*
 * Adds a "Mod" button to the lobby and pause menus. On the lobby page it also adds a host-only
 * join-policy switch, a permission-gated Start button and a start countdown. Init registers one
 * builder per menu with MenuKit, and each builder hands its buttons to a single ModButtonGate on
 * the page. Every frame the gate re-checks visibility predicates, re-aligns the Mod button when
 * the header text changes, and rebuilds its caption when the menu key or language changes. Engine
 * lookups run inside catch-all wrappers, so a failure leaves a button where MenuKit put it or
 * switches to a fallback button.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SharePermissions.Core;
using SharePermissions.Net;
using SharePermissions.Players;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SharePermissions.UI
{
    internal static class ModUi
    {
        internal static void Init()
        {
            MenuKit.AddElementToLobbyMenu(delegate(Transform parent)
            {
                // Reuses an existing gate on the page, so every element added to one page shares
                // one per-frame observer.
                ModButtonGate modButtonGate = parent.gameObject.GetComponent<ModButtonGate>() ?? parent.gameObject.AddComponent<ModButtonGate>();
                // The "Mod" text is only a placeholder; Caption replaces it with the coloured
                // caption on the next line.
                KitButton modMenuButton = MenuKit.CreateREPOButton("Mod", ModPanel.Open, parent, ModStyle.LobbyModFallback);
                // The caption must be set before aligning, because alignment reads the label size
                // and the key hint changes that size.
                modButtonGate.Caption(parent, modMenuButton);
                AlignModButtonToTitle(parent, modMenuButton);
                modButtonGate.Add(modMenuButton.gameObject, () => ShowModButton);
                // Stores the header text as it is now, so the gate re-aligns only after the title
                // actually changes.
                modButtonGate.ReAnchor(parent, modMenuButton);
                // Built after the Mod button because it is positioned beneath it. It shows only to
                // the host of a multiplayer game.
                modButtonGate.Add(BuildJoinPolicySwitch(parent, modMenuButton).gameObject, () => ShowJoinPolicySwitch);
                GameObject nativeStartGo = NativeStartGo(parent);
                if (nativeStartGo != null)
                {
                    // The native Start stays visible in single player, for the host, and for a
                    // client holding the RunControl capability.
                    modButtonGate.Add(nativeStartGo, () => !SemiFunc.IsMultiplayer() || SemiFunc.IsMasterClient() || ModerationActions.LocalMay(ModeratorCaps.RunControl));
                }
                else
                {
                    // Used when no native Start button was found. It is shown only to a non-host
                    // with RunControl, and hidden while a countdown runs.
                    KitButton kitButton = MenuKit.CreateREPOButton(Loc.T("Start game"), ModerationActions.StartGame, parent, ModStyle.LobbyStartFallback);
                    modButtonGate.Add(kitButton.gameObject, () => !SemiFunc.IsMasterClient() && ModerationActions.LocalMay(ModeratorCaps.RunControl) && !StartCountdown.Active);
                }
                // The countdown is built whether or not a native Start exists; a null native Start
                // makes it use its own fallback button.
                BuildCountdown(parent, nativeStartGo);
            });
            MenuKit.AddElementToEscapeMenu(delegate(Transform parent)
            {
                // The pause menu gets only the Mod button, with the same caption, alignment and
                // visibility handling as the lobby.
                ModButtonGate modButtonGate = parent.gameObject.GetComponent<ModButtonGate>() ?? parent.gameObject.AddComponent<ModButtonGate>();
                KitButton modMenuButton = MenuKit.CreateREPOButton("Mod", ModPanel.Open, parent, ModStyle.EscapeModFallback);
                modButtonGate.Caption(parent, modMenuButton);
                AlignModButtonToTitle(parent, modMenuButton);
                modButtonGate.Add(modMenuButton.gameObject, () => ShowModButton);
                modButtonGate.ReAnchor(parent, modMenuButton);
            });
            Plugin.Logger.LogInfo("Native moderation UI initialized");
        }

        /// <summary>
        /// Swallows any failure, so the button keeps the position MenuKit gave it.
        /// </summary>
        private static void AlignModButtonToTitle(Transform page, KitButton button)
        {
            try
            {
                AlignToTitleRaw(page, button);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Centres the lower label on the upper one by half the difference in their widths. For
        /// example, a Mod label 40 wide and a switch 100 wide shift the switch (40 − 100) / 2 = 30
        /// to the left. The switch then drops by its own label height, and the style offset is
        /// added last.
        /// </summary>
        private static void PlaceBelow(KitButton button, KitButton below)
        {
            Vector3 localPosition = button.rectTransform.localPosition;
            Vector2 labelSize = below.GetLabelSize();
            below.rectTransform.localPosition = new Vector3(localPosition.x + (button.GetLabelSize().x - labelSize.x) / 2f + ModStyle.JoinPolicySwitchOffset.x, localPosition.y - labelSize.y + ModStyle.JoinPolicySwitchOffset.y);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AlignToTitleRaw(Transform page, KitButton button)
        {
            // Without a header there is nothing to align to, so the button stays put.
            MenuPage menuPage = page.GetComponent<MenuPage>();
            if (menuPage == null || menuPage.menuHeader == null)
            {
                return;
            }
            TextMeshProUGUI header = menuPage.menuHeader;
            // Rebuilds the mesh so textBounds matches the current header text rather than the last
            // rendered one.
            header.ForceMeshUpdate();
            Vector3 titleRight;
            // Zero extents mean no visible glyphs, so the right edge of the header's rect stands
            // in for the right edge of the text.
            if (header.textBounds.extents.x > 0f)
            {
                titleRight = header.transform.TransformPoint(new Vector3(header.textBounds.max.x, header.textBounds.center.y));
            }
            else
            {
                Rect rect = header.rectTransform.rect;
                titleRight = header.rectTransform.TransformPoint(new Vector3(rect.xMax, rect.center.y));
            }
            // Converts the world-space point into the page's local space, where the button's
            // localPosition is then set.
            Vector3 title = page.InverseTransformPoint(titleRight);
            Vector2 labelSize = button.GetLabelSize();
            // Centres the label vertically on the title. For example, a title point at y = 200
            // with a 30-high label gives 200 − 15 = 185, before the style offset is applied.
            button.rectTransform.localPosition = new Vector3(title.x + ModStyle.ModTitleOffset.x, title.y - labelSize.y / 2f + ModStyle.ModTitleOffset.y);
        }

        private static KitButton BuildJoinPolicySwitch(Transform page, KitButton mod)
        {
            // Declared before creation so the click delegate can capture it. The null check covers
            // a click arriving before the assignment finishes.
            KitButton made = null;
            made = MenuKit.CreateREPOButton(JoinPolicySwitchText(ModConfig.WhoCanJoin.Value), delegate
            {
                // Only the master client may change the policy; clicks from anyone else do
                // nothing.
                if (made == null || !SemiFunc.IsMasterClient())
                {
                    return;
                }
                ConfigEntry<JoinPolicy> whoCanJoin = ModConfig.WhoCanJoin;
                // Cycles Everyone → FriendsOnly → InvitesOnly → Nobody → Everyone. The default
                // branch catches Nobody and any other value. The label itself is updated by
                // JoinPolicySwitch.Refresh on a later frame, once it sees the new value.
                switch (ModConfig.WhoCanJoin.Value)
                {
                case JoinPolicy.Everyone:
                    whoCanJoin.Value = JoinPolicy.FriendsOnly;
                    break;
                default:
                    whoCanJoin.Value = JoinPolicy.Everyone;
                    break;
                case JoinPolicy.FriendsOnly:
                    whoCanJoin.Value = JoinPolicy.InvitesOnly;
                    break;
                case JoinPolicy.InvitesOnly:
                    whoCanJoin.Value = JoinPolicy.Nobody;
                    break;
                }
            }, page, ModStyle.LobbyModFallback);
            // Rich text is required for the colour span that JoinPolicySwitchText may add.
            made.labelTMP.richText = true;
            made.labelTMP.fontSize = 12f;
            // Wire runs the first Refresh, which sets the text and places the switch under the Mod
            // button.
            made.gameObject.AddComponent<JoinPolicySwitch>().Wire(made, mod);
            return made;
        }

        private static bool ShowJoinPolicySwitch
        {
            get
            {
                if (SemiFunc.IsMultiplayer())
                {
                    return SemiFunc.IsMasterClient();
                }
                return false;
            }
        }

        private static string JoinPolicySwitchText(JoinPolicy policy)
        {
            // the policy name is localized; the colour span stays outside the key
            string text = Loc.T("Who can join: {0}", JoinPolicyName(policy));
            // Any policy with a non-zero underlying value is wrapped in a red colour span; value
            // zero stays uncoloured.
            return (policy != 0) ? ("<color=#ef5350>" + text + "</color>") : text;
        }

        // JoinPolicy names for the switch text
        private static string JoinPolicyName(JoinPolicy policy)
        {
            // Everyone and any unmatched value fall through to the "Everyone" name.
            return policy switch
            {
                JoinPolicy.FriendsOnly => Loc.T("Friends only"),
                JoinPolicy.InvitesOnly => Loc.T("Invites only"),
                JoinPolicy.Nobody => Loc.T("Nobody"),
                _ => Loc.T("Everyone"),
            };
        }

        /// <summary>
        /// First tries to copy the native Start button's slot. If that is not possible, it makes a
        /// standalone button whose click cancels or starts the countdown.
        /// </summary>
        private static void BuildCountdown(Transform page, GameObject nativeStart)
        {
            GameObject go = null;
            CanvasGroup cg = null;
            TMP_Text tmp = null;
            if (nativeStart != null)
            {
                // On any exception all three results are reset together, so a partly built slot is
                // never handed on.
                try
                {
                    (go, cg, tmp) = BuildCountdownSlotRaw(nativeStart);
                }
                catch
                {
                    go = null;
                    cg = null;
                    tmp = null;
                }
            }

            // Records that the standalone fallback button, not a copied slot, is used; the flag is
            // passed to StartCountdownDisplay.
            bool ourActivate = false;
            if (go == null || tmp == null)
            {
                // fallback: an independent button
                KitButton kitButton = MenuKit.CreateREPOButton(Loc.T("Starts in {0}", 5), CancelCountdownIfAllowed, page, ModStyle.LobbyStartFallback);
                // Centres the pivot on the fallback button.
                kitButton.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                kitButton.labelTMP.richText = true;
                go = kitButton.gameObject;
                tmp = kitButton.labelTMP;
                ourActivate = true;
            }

            // Starts hidden. In the fallback case cg stays null, because no CanvasGroup was
            // created.
            go.SetActive(value: false);
            page.gameObject.AddComponent<StartCountdownDisplay>().Wire(go, cg, tmp, ourActivate, nativeStart);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static (GameObject go, CanvasGroup cg, TMP_Text tmp) BuildCountdownSlotRaw(GameObject nativeStart)
        {
            // The cast throws if the Start button has no RectTransform, and BuildCountdown then
            // uses the fallback.
            RectTransform native = (RectTransform)nativeStart.transform;
            GameObject slot = new GameObject("SharePermissions Countdown", typeof(RectTransform), typeof(CanvasGroup));
            RectTransform rect = (RectTransform)slot.transform;
            // With worldPositionStays false, the anchors, position, size, scale and rotation
            // copied next apply exactly as they do on the native button.
            rect.SetParent(native.parent, worldPositionStays: false);
            rect.anchorMin = native.anchorMin;
            rect.anchorMax = native.anchorMax;
            rect.pivot = native.pivot;
            rect.anchoredPosition = native.anchoredPosition;
            rect.sizeDelta = native.sizeDelta;
            rect.localScale = native.localScale;
            rect.localRotation = native.localRotation;
            // Searches inactive children too, so a hidden label is still found.
            TextMeshProUGUI source = nativeStart.GetComponentInChildren<TextMeshProUGUI>(includeInactive: true);
            if (source == null)
            {
                throw new InvalidOperationException("native Start button has no label");
            }
            GameObject label = UnityEngine.Object.Instantiate(source.gameObject, rect);
            label.name = "Countdown Label";
            // Clears the localized asset on each localization listener in the copy, so the copy no
            // longer carries the native label's localized text.
            foreach (LocalizationChangedEvent changed in label.GetComponentsInChildren<LocalizationChangedEvent>(includeInactive: true))
            {
                changed.localizedAsset = null;
            }
            // Keeps only the rect, the renderer and the text component, so the copy draws a label
            // and does nothing else.
            foreach (Component component in label.GetComponents<Component>())
            {
                if (!(component is RectTransform) && !(component is CanvasRenderer) && !(component is TMP_Text))
                {
                    UnityEngine.Object.Destroy(component);
                }
            }
            // Unity's Destroy is deferred to the end of the frame, so iterating the transform
            // while destroying its children is fine.
            foreach (Transform child in label.transform)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
            TextMeshProUGUI text = label.GetComponent<TextMeshProUGUI>();
            text.text = Loc.T("Starts in {0}", 5);
            text.color = ModStyle.NativeAccent;
            return (go: slot, cg: slot.GetComponent<CanvasGroup>(), tmp: text);
        }

        /// <summary>
        /// Any exception counts as "no native Start", which selects the fallback Start button and
        /// the fallback countdown.
        /// </summary>
        private static GameObject NativeStartGo(Transform page)
        {
            try
            {
                return NativeStartGoRaw(page);
            }
            catch
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static GameObject NativeStartGoRaw(Transform page)
        {
            MenuPageLobby component = page.GetComponent<MenuPageLobby>();
            // Returns null when the page is not a lobby page or its start button is unset.
            if (!(component != null) || !(component.startButton != null))
            {
                return null;
            }
            return component.startButton.gameObject;
        }

        private static void CancelCountdownIfAllowed()
        {
            // When HostStartsNow is set and the host start succeeds, nothing more happens.
            // Otherwise a holder of RunControl asks for the countdown to be cancelled. If
            // HostStartsNow is false, StartNowFromHost is never called.
            if (!ModerationActions.HostStartsNow || !StartCountdown.StartNowFromHost())
            {
                if (ModerationActions.LocalMay(ModeratorCaps.RunControl))
                {
                    StartCountdown.RequestCancelFromUi();
                }
            }
        }

        // the mod button caption, coloured. Shared by the one-time build
        // and ModButtonGate's live refresh, which rewrites the text when
        // ModMenuKey is rebound or the language changes while the lobby or
        // pause menu is already on screen.
        private static void StyleModButton(KitButton button, KeyCode key)
        {
            // the key folded into the caption, named by KeyName rather
            // than KeyCode.ToString
            string text = ((int)key == 0) ? "" : ("<size=60%><color=#6f7d88> [" + InvitePrompt.KeyName(key) + "]</color></size>");
            // Rich text is required for the colour and size tags. KeyCode.None (0) leaves no key
            // hint, so the caption is just "Mod".
            button.labelTMP.richText = true;
            button.labelTMP.text = "<color=#66b2ff>Mod</color>" + text;
        }

        private static bool ShowModButton
        {
            get
            {
                // In single player the Mod button is hidden on both menus.
                return SemiFunc.IsMultiplayer();
            }
        }

        // the host's join-policy switch, placed beneath the mod button.
        // Caches the last-shown policy, language and placement so Update
        // only rewrites or moves it when one of them changed.
        private sealed class JoinPolicySwitch : MonoBehaviour
        {
            private KitButton button;

            // the mod button, beneath which the switch is placed
            private KitButton mod;

            /// <summary>
            /// Starts as null, so the first Refresh always writes the text.
            /// </summary>
            private JoinPolicy? shown;

            // Loc tag the chip was built in, so a language switch
            // rewrites the text like every other cached text here
            private Language shownIn;

            // the mod button's localPosition when the switch was last
            // placed, to re-place it only when it changed
            private Vector3? placedUnder;

            // the mod button's caption when the switch was last placed;
            // a caption change alters its label size, so it re-places too
            private string placedUnderCaption;

            /// <summary>
            /// Refreshes right away, so the switch is correct before its first Update.
            /// </summary>
            internal void Wire(KitButton target, KitButton under)
            {
                button = target;
                mod = under;
                Refresh();
            }

            /// <summary>
            /// Refreshes when the page reopens, covering changes made while it was hidden.
            /// </summary>
            private void OnEnable()
            {
                Refresh();
            }

            private void Update()
            {
                Refresh();
            }

            private void Refresh()
            {
                // Does nothing until Wire has set both buttons.
                if (button != null && mod != null)
                {
                    JoinPolicy value = ModConfig.WhoCanJoin.Value;
                    Language current = Loc.Current;
                    bool textChanged = shown != value || shownIn != current;
                    if (textChanged)
                    {
                        shown = value;
                        shownIn = current;
                        button.labelTMP.text = JoinPolicySwitchText(value);
                    }
                    Vector3 localPosition = mod.rectTransform.localPosition;
                    string text = mod.labelTMP.text;
                    // Skips placement only when the text is unchanged and the Mod button has
                    // neither moved nor changed caption. Either change alters the label sizes that
                    // PlaceBelow uses.
                    if (!textChanged && placedUnder == localPosition && placedUnderCaption == text)
                    {
                        return;
                    }
                    placedUnder = localPosition;
                    placedUnderCaption = text;
                    ModUi.PlaceBelow(mod, button);
                }
            }
        }

        // one per-frame observer for all of a page's added buttons: their
        // visibility, the mod button's title alignment and its caption
        private sealed class ModButtonGate : MonoBehaviour
        {
            /// <summary>
            /// Each entry pairs a button with the predicate that decides, every frame, whether it
            /// is shown.
            /// </summary>
            private readonly List<(GameObject go, Func<bool> show)> buttons = new List<(GameObject, Func<bool>)>();

            // the mod button, re-aligned when the page's title text changes,
            // not just on the page's first open
            private readonly List<(Transform page, KitButton button, MenuPage menuPage, string title)> anchors = new List<(Transform, KitButton, MenuPage, string)>();

            // caption and its anchor tied to the title — the
            // key and the language both live in the text, so a last-seen
            // (KeyCode, Language) pair says when to rebuild it
            private readonly List<(Transform page, KitButton button, KeyCode key, Language lang)> captions = new List<(Transform, KitButton, KeyCode, Language)>();

            internal void Add(GameObject go, Func<bool> show)
            {
                buttons.Add((go, show));
                // Applies visibility at once, so a button never appears for a frame before the
                // first Update hides it.
                go.SetActive(show());
            }

            internal void ReAnchor(Transform page, KitButton button)
            {
                MenuPage menuPage = MenuPageOf(page);
                // The header text snapshot is compared against the live header in Update.
                anchors.Add((page, button, menuPage, HeaderText(menuPage)));
            }

            internal void Caption(Transform page, KitButton button)
            {
                KeyCode key = ModConfig.ModMenuKey.Value;
                ModUi.StyleModButton(button, key);
                // Stores the key and language used, so Update rebuilds the caption only after one
                // of them changes.
                captions.Add((page, button, key, Loc.Current));
            }

            private static MenuPage MenuPageOf(Transform page)
            {
                if (!(page != null))
                {
                    return null;
                }
                return page.GetComponent<MenuPage>();
            }

            private static string HeaderText(MenuPage menuPage)
            {
                // A page without a header yields "", which never differs later, so such a page is
                // never re-aligned.
                if (menuPage == null || menuPage.menuHeader == null)
                {
                    return "";
                }
                return menuPage.menuHeader.text;
            }

            private void Update()
            {
                for (int i = 0; i < buttons.Count; i++)
                {
                    var (go, shows) = buttons[i];
                    // Entries whose objects were destroyed are skipped but stay in the list.
                    if (go != null)
                    {
                        bool show = shows();
                        // Toggles only on a real change, so SetActive is not called every frame.
                        if (go.activeSelf != show)
                        {
                            go.SetActive(show);
                        }
                    }
                }
                for (int i = 0; i < anchors.Count; i++)
                {
                    var (page, button, menuPage, title) = anchors[i];
                    if (page != null && button != null)
                    {
                        string text = HeaderText(menuPage);
                        // A changed title moves its right edge, so the snapshot is updated and the
                        // button re-aligned.
                        if (text != title)
                        {
                            anchors[i] = (page, button, menuPage, text);
                            ModUi.AlignModButtonToTitle(page, button);
                        }
                    }
                }
                if (captions.Count == 0)
                {
                    return;
                }
                // the page survives both a rebind and a language switch,
                // and its caption is text, so settings-changed cannot
                // reach it — compare per frame, rebuild on a real change
                KeyCode key = ModConfig.ModMenuKey.Value;
                Language current = Loc.Current;
                for (int i = 0; i < captions.Count; i++)
                {
                    var (page, button, modKey, lang) = captions[i];
                    // A new key or language changes the caption's width and height, so the caption
                    // is rebuilt and the button re-aligned. The join-policy switch then sees the
                    // changed caption and re-places itself.
                    if (page != null && button != null && (modKey != key || lang != current))
                    {
                        captions[i] = (page, button, key, current);
                        ModUi.StyleModButton(button, key);
                        ModUi.AlignModButtonToTitle(page, button);
                    }
                }
            }
        }
    }
}
