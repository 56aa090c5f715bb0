/*
 * Draws a chevron picture on a button and keeps it the same colour as the button's caption. Attach
 * adds the component and a child RawImage that uses one shared texture, built from ChevronGlyph
 * pixels on first use. Place must be called to give the image a size and position. LateUpdate then
 * copies the caption colour onto it whenever that colour changes.
 */
using SharePermissions.Core;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SharePermissions.UI { internal sealed class BackChevronIcon:MonoBehaviour { private const string TextureName="SP Back Chevron";
        private static Texture2D chevronTexture; private static bool chevronTextureFailed;
        /// <summary>
        /// The starting colour has negative channels, which no real caption colour has, so the
        /// first LateUpdate always copies the tint.
        /// </summary>
        private Color applied=new Color(-1f,-1f,-1f,-1f); private RawImage image; private TextMeshProUGUI caption;
        internal static BackChevronIcon Attach(KitButton button) { BackChevronIcon icon=button.gameObject.AddComponent<BackChevronIcon>(); icon.caption=button.labelTMP; Texture2D tex=ChevronTexture();
            // If the texture could not be built, the icon has no image, and Place and LateUpdate
            // do nothing.
            if(tex==null)return icon;
            // Both anchors sit at the button's bottom-left corner, so the position given to Place
            // is measured from that corner.
            GameObject go=new GameObject("BackChevron",typeof(RectTransform),typeof(RawImage)); RectTransform rt=(RectTransform)go.transform; rt.SetParent(button.rectTransform,false); rt.anchorMin=rt.anchorMax=Vector2.zero; rt.pivot=new Vector2(0.5f,0.5f); rt.localScale=Vector3.one;
            RawImage raw=go.GetComponent<RawImage>(); raw.texture=tex; raw.raycastTarget=false; icon.image=raw; return icon; }
        /// <summary>
        /// The icon is square and 1.2 times the ink height: an inkHeight of 10 gives a 12 by 12
        /// image.
        /// </summary>
        internal void Place(Vector2 centre,float inkHeight) { if(image==null)return; float size=inkHeight*12f/10f; RectTransform rt=image.rectTransform; rt.sizeDelta=new Vector2(size,size); rt.anchoredPosition=centre; }
        /// <summary>
        /// The failure flag means a failed build is tried and logged only once.
        /// </summary>
        private static Texture2D ChevronTexture() { if(chevronTexture!=null)return chevronTexture; if(chevronTextureFailed)return null;
            Texture2D tex=null;
            try { tex=new Texture2D(64,64,TextureFormat.RGBA32,true); tex.SetPixelData(ChevronGlyph.Rgba32(),0); tex.name=TextureName;
                // Apply(true,true) rebuilds the mipmaps from level 0 and makes the texture no
                // longer readable from the CPU.
                tex.filterMode=FilterMode.Trilinear; tex.wrapMode=TextureWrapMode.Clamp; tex.mipMapBias=-0.5f; tex.hideFlags=HideFlags.HideAndDontSave; tex.Apply(true,true); chevronTexture=tex; return tex;
            } catch(System.Exception ex) { chevronTextureFailed=true; if(tex!=null)Destroy(tex);
                Plugin.Logger.LogError("Lobby button: could not build the back chevron, so the button shows none: "+ex.Message); return null; } }
        private void LateUpdate() { if(image==null||caption==null)return; Color tint=caption.color; if(tint==applied)return; applied=tint; image.color=tint; } }
}
