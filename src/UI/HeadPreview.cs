using System;
using System.Collections.Generic;
using SharePermissions.Patches;
using SharePermissions.Players;
using UnityEngine;
using UnityEngine.UI;

namespace SharePermissions.UI
{
    /// <summary>
    /// A flat picture of a head, built from the embedded head art: the pickers' thumbnails, the
    /// settings row, the escape list and the loading widget. The head is drawn in a 100-unit
    /// square (scale 0.5 gives a 50-unit head), centred where the caller says in its parent's
    /// rect, counted from the parent's lower-left corner.
    ///
    /// The jaw stays put; the dome, the eyes and the toppers sit on a lid ("SP Head Preview Lid")
    /// hinged at the back of the jaw, which the talking views tilt. A colourable piece is drawn
    /// from its two layers, the tint layer in the look's colour ("SP Head Preview Tint &lt;slot&gt;")
    /// under the trim, so TryRetint can repaint it in place.
    ///
    /// Art that is still decoding (HeadArt's per-frame budget) is filled in on a later frame; the
    /// callback runs once everything is drawn, inline when nothing had to wait.
    /// </summary>
    internal static class HeadPreview
    {
        internal const string LidName = "SP Head Preview Lid";
        private const string TintPrefix = "SP Head Preview Tint ";
        private const float Size = 100f;

        // The lid's hinge, as a fraction of the square: the back of the head, at the jaw line.
        private static readonly Vector2 Hinge = new Vector2(0.12f, 0.42f);

        /// <summary>An empty rect under <paramref name="parent"/>, local values untouched.</summary>
        internal static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        internal static RectTransform Build(RectTransform parent, HeadLook look, float scale, Vector2 centre)
            => Build(parent, look, scale, centre, EscRowHeads.Neutral, EscRowHeads.NeutralJaw, null);

        internal static RectTransform Build(RectTransform parent, HeadLook look, float scale, Vector2 centre, Action onFilled)
            => Build(parent, look, scale, centre, EscRowHeads.Neutral, EscRowHeads.NeutralJaw, onFilled);

        /// <summary>The head in the player's own colours: <paramref name="top"/> on the dome, <paramref name="bottom"/> on the jaw.</summary>
        internal static RectTransform Build(RectTransform parent, HeadLook look, float scale, Vector2 centre, Color top, Color bottom)
            => Build(parent, look, scale, centre, top, bottom, null);

        private static RectTransform Build(RectTransform parent, HeadLook look, float scale, Vector2 centre,
            Color top, Color bottom, Action onFilled)
        {
            var root = NewRect("SP Head Preview", parent);
            root.anchorMin = root.anchorMax = Vector2.zero;
            root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(Size, Size);
            root.anchoredPosition = centre;
            root.localScale = new Vector3(scale, scale, 1f);

            var lid = NewRect(LidName, root);
            lid.anchorMin = lid.anchorMax = Vector2.zero;
            lid.pivot = Hinge;
            lid.sizeDelta = new Vector2(Size, Size);
            lid.anchoredPosition = Hinge * Size;

            var fill = new List<Pending>();
            foreach (var layer in Layers(look))
            {
                var image = Image(layer.OnLid ? lid : root, layer.Name);
                if (layer.Tint is Color tint)
                    image.color = tint;
                else
                    image.color = layer.Part == HeadArt.Part.Dome ? top
                        : layer.Part == HeadArt.Part.Jaw ? bottom
                        : Color.white;
                var pending = new Pending(image, layer.Id, layer.Part, layer.Layer);
                if (!pending.TryFill())
                    fill.Add(pending);
            }

            if (fill.Count == 0)
            {
                onFilled?.Invoke();
                return root;
            }

            var filler = root.gameObject.AddComponent<HeadPreviewFill>();
            filler.Init(fill, onFilled);
            return root;
        }

        /// <summary>
        /// Repaints the tint layer of <paramref name="slot"/> in a head this class built. False when
        /// the head draws no tint layer for that slot, so the caller builds it again.
        /// </summary>
        internal static bool TryRetint(RectTransform root, AvatarSlot slot, Color colour)
        {
            if (root == null)
                return false;
            bool any = false;
            foreach (var image in root.GetComponentsInChildren<RawImage>(true))
            {
                if (image.name != TintPrefix + slot)
                    continue;
                image.color = colour;
                any = true;
            }
            return any;
        }

        private static RawImage Image(RectTransform parent, string name)
        {
            var rect = NewRect(name, parent);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            var image = rect.gameObject.AddComponent<RawImage>();
            image.raycastTarget = false;
            // Hidden until its art is known, so nothing draws as a white square meanwhile.
            image.enabled = false;
            return image;
        }

        // One image of the head: which art, on the lid or not, and a colour of its own for a tint layer.
        private readonly struct Sheet
        {
            internal readonly string Name;
            internal readonly string Id;
            internal readonly HeadArt.Part Part;
            internal readonly HeadArt.Layer? Layer;
            internal readonly bool OnLid;
            internal readonly Color? Tint;

            internal Sheet(string name, string id, HeadArt.Part part, HeadArt.Layer? layer, bool onLid, Color? tint)
            {
                Name = name;
                Id = id;
                Part = part;
                Layer = layer;
                OnLid = onLid;
                Tint = tint;
            }
        }

        // The images of a look, back to front: the jaw and its overlay, then on the lid the dome,
        // the eyes and the toppers (the face's own, then nose, moustache, upper, and the hat last).
        private static IEnumerable<Sheet> Layers(HeadLook look)
        {
            if (look.IsStock || look.IsWhole)
            {
                string id = look.IsStock ? "default" : look.Key;
                yield return new Sheet("Jaw", id, HeadArt.Part.Jaw, null, false, null);
                yield return new Sheet("Jaw Overlay", id, HeadArt.Part.JawOverlay, null, false, null);
                yield return new Sheet("Dome", id, HeadArt.Part.Dome, null, true, null);
                yield return new Sheet("Eyes", id, HeadArt.Part.Eyes, null, true, null);
                if (id != "default")
                    yield return new Sheet("Topper", id, HeadArt.Part.Topper, null, true, null);
                yield break;
            }

            string face = look.Face ?? "default";
            string bottom = look.Bottom ?? "default";
            yield return new Sheet("Jaw", bottom, HeadArt.Part.Jaw, null, false, null);
            foreach (var layer in Piece(look, AvatarSlot.Bottom, HeadArt.Part.JawOverlay, false))
                yield return layer;
            yield return new Sheet("Dome", face, HeadArt.Part.Dome, null, true, null);
            yield return new Sheet("Eyes", face, HeadArt.Part.Eyes, null, true, null);
            if (look.Face != null && HeadArt.Has(look.Face, HeadArt.Part.Topper) && MenuPlayerHeadPatch.IsFaceLevel(look.Face))
                foreach (var layer in Piece(look, AvatarSlot.Face, HeadArt.Part.Topper, true))
                    yield return layer;
            foreach (var slot in new[] { AvatarSlot.Nose, AvatarSlot.Moustache, AvatarSlot.Upper, AvatarSlot.Hat })
                foreach (var layer in Piece(look, slot, HeadArt.Part.Topper, true))
                    yield return layer;
        }

        // One slot's piece: its two layers when it takes a colour and carries one, else its plain art.
        private static IEnumerable<Sheet> Piece(HeadLook look, AvatarSlot slot, HeadArt.Part part, bool onLid)
        {
            string id = look.PieceOf(slot);
            if (id == null)
                yield break;
            string hex = look.ColorOf(slot);
            if (hex != null && AvatarSlotsCore.IsColorable(slot, id) && HeadArt.HasLayers(id, part)
                && ColorUtility.TryParseHtmlString("#" + hex.TrimStart('#'), out Color colour))
            {
                yield return new Sheet(TintPrefix + slot, id, part, HeadArt.Layer.Tint, onLid, colour);
                yield return new Sheet(slot + " Trim", id, part, HeadArt.Layer.Trim, onLid, null);
                yield break;
            }
            yield return new Sheet(slot.ToString(), id, part, null, onLid, null);
        }

        // An image waiting for its art.
        internal sealed class Pending
        {
            private readonly RawImage image;
            private readonly string id;
            private readonly HeadArt.Part part;
            private readonly HeadArt.Layer? layer;

            internal Pending(RawImage image, string id, HeadArt.Part part, HeadArt.Layer? layer)
            {
                this.image = image;
                this.id = id;
                this.part = part;
                this.layer = layer;
            }

            /// <summary>False while the art is still decoding; true once the image is settled (drawn, or left hidden for want of art).</summary>
            internal bool TryFill()
            {
                // A destroyed head has nothing left to fill.
                if (image == null)
                    return true;
                Texture texture;
                if (layer is HeadArt.Layer l)
                {
                    if (!HeadArt.TryPreviewLayer(id, part, l, out Texture2D art))
                        return false;
                    texture = art;
                }
                else
                {
                    if (!HeadArt.TryPreviewPart(id, part, out Texture2D art))
                        return false;
                    // With no art of the head's own and none of the default head, the game's part
                    // stands in where it has been seen.
                    texture = art != null ? art : HeadArt.StockTexture(part);
                }
                image.texture = texture;
                image.enabled = texture != null;
                return true;
            }
        }
    }

    /// <summary>Fills a preview's images whose art was still decoding, one try per frame, then reports.</summary>
    internal sealed class HeadPreviewFill : MonoBehaviour
    {
        private List<HeadPreview.Pending> pending;
        private Action onFilled;

        internal void Init(List<HeadPreview.Pending> waiting, Action filled)
        {
            pending = waiting;
            onFilled = filled;
        }

        private void Update()
        {
            if (pending == null)
                return;
            pending.RemoveAll(p => p.TryFill());
            if (pending.Count > 0)
                return;
            pending = null;
            var done = onFilled;
            onFilled = null;
            Destroy(this);
            done?.Invoke();
        }
    }
}
