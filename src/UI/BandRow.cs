/*
 * Lays out the buttons and labels of one popup page as a single horizontal band. Slots are kept
 * sorted by their order. Relayout measures each caption at 16 points and shrinks the font when the
 * total width is too wide. It spreads the slots across the page's band span, then moves the
 * captions onto one shared line. Layout runs again on the next two LateUpdate calls. TryRowLine
 * reports where the leftmost active slot starts and the height of its caption's middle.
 */
using System;
using System.Collections.Generic;
using SharePermissions.Core;
using SharePermissions.UI.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace SharePermissions.UI { internal sealed class BandRow:MonoBehaviour { private readonly List<Slot> slots=new List<Slot>(); private int settleFrames;
        /// <summary>
        /// Reuses the page's existing BandRow, so every call for one page adds to the same band.
        /// </summary>
        internal static BandRow For(KitPopupPage page) { BandRow row=page.GetComponent<BandRow>(); return row!=null?row:page.gameObject.AddComponent<BandRow>(); }
        internal void Add(KitButton button,int order,string reserve=null) { Add(button.rectTransform,button.labelTMP,button,order,reserve); }
        internal void Add(KitLabel label,int order,string reserve=null)   { Add(label.rectTransform,label.labelTMP,null,order,reserve); }
        private void Add(RectTransform rect,TextMeshProUGUI label,KitButton button,int order,string reserve) { slots.Add(new Slot{Rect=rect,Label=label,Button=button,Order=order,Reserve=reserve}); slots.Sort((a,b)=>a.Order.CompareTo(b.Order)); }
        /// <summary>
        /// Picks the active slot with the smallest left edge. It returns that edge and the vertical
        /// centre of that slot's caption, or false when no slot is active.
        /// </summary>
        internal bool TryRowLine(out float left,out float middle) { left=float.PositiveInfinity; middle=0f; bool any=false;
            foreach(Slot s in slots) { if(s.Rect==null||s.Label==null||!s.Rect.gameObject.activeInHierarchy)continue; float edge=s.Rect.localPosition.x+s.Rect.rect.xMin; if(edge>=left)continue; left=edge;
                RectTransform text=s.Label.rectTransform; middle=s.Rect.localPosition.y+text.localPosition.y+text.rect.center.y; any=true; }
            return any; }
        /// <summary>
        /// Lays out the band now and again on each of the next two LateUpdate calls.
        /// </summary>
        internal void Relayout() { settleFrames=2; Apply(); }
        private void LateUpdate() { if(settleFrames<=0)return; settleFrames=settleFrames-1; Apply(); }
        /// <summary>
        /// Drops slots whose rect or label has been destroyed, then lays out only the active ones.
        /// </summary>
        private void Apply() { slots.RemoveAll(s=>s.Rect==null||s.Label==null);
            List<Slot> live=new List<Slot>();
            foreach(Slot s in slots)if(s.Rect.gameObject.activeInHierarchy)live.Add(s);
            if(live.Count==0)return;
            Vector2[] wanted=new Vector2[live.Count]; int count=live.Count; float[] labels=new float[count];
            float width=MeasureAll(live,16f,wanted); float gap=6f; KitPopupPage page=GetComponent<KitPopupPage>();
            float spanLeft=page!=null?page.bandLeft:ModStyle.BandLeft, spanRight=page!=null?page.bandRight:ModStyle.BandRight;
            float span=spanRight-spanLeft; if(span<=0f)return;
            // The gaps are taken off the span first. With 4 slots, 18 units go to gaps. A scale
            // below 1 remeasures at the smaller size, for example 0.8 gives 12.8 points.
            float shrunk=TabBandLayout.FitScale(width,span-gap*(count-1)); if(shrunk<1f)MeasureAll(live,16f*shrunk,wanted);
            for(int i=0;i<count;i++)labels[i]=wanted[i].x;
            float tall=0f; for(int i=0;i<count;i++)tall=Mathf.Max(tall,wanted[i].y);
            // Every slot gets the height of the tallest caption. Its left edge comes from
            // TabBandLayout, using the widths, the span and the 6-unit gap.
            float[] lefts=TabBandLayout.SpreadBandLeftEdges(labels,spanLeft,spanRight,gap);
            // Buttons are sized through MenuUiHelpers. Plain labels get the size set on both the
            // slot rect and the text rect.
            for(int i=0;i<count;i++) { Slot s=live[i]; if(s.Button!=null)MenuUiHelpers.PinButtonSize(s.Button,new Vector2(labels[i],tall)); else { s.Rect.sizeDelta=new Vector2(labels[i],tall); s.Label.rectTransform.sizeDelta=new Vector2(labels[i],tall); }
                s.Rect.localPosition=new Vector3(lefts[i],20f,0f); }
            AlignCaptionsToOneLine(live); }
        // Every caption is moved to the band's median caption line, so the whole band's letters sit on one line
        // without changing how high the row is.
        private static void AlignCaptionsToOneLine(List<Slot> live) { if(live.Count<2)return;
            float[] centres=new float[live.Count];
            for(int i=0;i<live.Count;i++)centres[i]=CaptionCentre(live[i]);
            // With an even count, the upper middle value is used. For example, sorted centres 1,
            // 2, 3, 4 give index 2, so the target is 3.
            float[] sorted=(float[])centres.Clone(); Array.Sort(sorted); float target=sorted[sorted.Length/2];
            // Shifts below 0.01 are skipped so that captions already on the line are not moved.
            for(int i=0;i<live.Count;i++) { float push=target-centres[i]; if(Mathf.Abs(push)<0.01f)continue;
                RectTransform rect=live[i].Rect; rect.localPosition=new Vector3(rect.localPosition.x,rect.localPosition.y+push,rect.localPosition.z); } }
        // Where one caption's first line sits, in the popup's own space.
        private static float CaptionCentre(Slot s) { TextMeshProUGUI text=s.Label; RectTransform box=text.rectTransform; text.ForceMeshUpdate(false,false);
            float inRow; TMP_TextInfo info=text.textInfo;
            if(info!=null&&info.lineCount>0)inRow=info.lineInfo[0].baseline;
            else if(text.textBounds.extents.y>0f)inRow=text.textBounds.center.y;
            else inRow=box.rect.center.y;
            return s.Rect.localPosition.y+box.localPosition.y+inRow; }
        private static float MeasureAll(List<Slot> live,float fontSize,Vector2[] sizes) { float total=0f;
            for(int i=0;i<live.Count;i++) { Slot s=live[i]; s.Label.enableAutoSizing=false; s.Label.alignment=TextAlignmentOptions.Left; s.Label.fontSize=fontSize; s.Label.ForceMeshUpdate();
                // When Reserve is set, that string is measured instead of the shown text, so the
                // slot's width does not follow what the caption says.
                sizes[i]=s.Label.GetPreferredValues(s.Reserve??s.Label.text); total+=sizes[i].x; }
            return total; }
        private sealed class Slot { internal RectTransform Rect; internal TextMeshProUGUI Label; internal KitButton Button; internal int Order; internal string Reserve; } } }
