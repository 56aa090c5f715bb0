// Stand-in for the MenuLib mod (GUID nickklmao.menulib): the mod declares a hard BepInDependency
// on it, so without it the chainloader does not load the mod; the Admin Menu builds its pages on
// MenuLib's REPOPopupPage (whose full name the mod checks). A page is a GameObject named after it
// holding buttons and int sliders; the host presses them with Click(label) / Slide(label, value).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace MenuLib
{
    [BepInPlugin("nickklmao.menulib", "MenuLib", "2.1.3")]
    public class MenuLibPlugin : BaseUnityPlugin
    {
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOPopupPage : MonoBehaviour
    {
        public sealed class Slider
        {
            public string Label;
            public Action<int> OnChange;
            public int Min, Max, Value;
        }

        public string pageName;
        public readonly List<(string Label, Action OnClick)> Buttons = new List<(string, Action)>();
        public readonly List<Slider> Sliders = new List<Slider>();

        public static REPOPopupPage Create(string name)
        {
            var go = new GameObject("Menu Page - " + name);
            var page = go.AddComponent<REPOPopupPage>();
            page.pageName = name;
            return page;
        }

        public void AddButton(string label, Action onClick) => Buttons.Add((label, onClick));

        public void AddSlider(string label, Action<int> onChange, int min, int max, int value) =>
            Sliders.Add(new Slider { Label = label, OnChange = onChange, Min = min, Max = max, Value = value });

        /// <summary>Host entry: presses the button with this label; false when there is none.</summary>
        public bool Click(string label)
        {
            var button = Buttons.FirstOrDefault(b => b.Label == label);
            if (button.OnClick == null) return false;
            button.OnClick();
            return true;
        }

        /// <summary>Host entry: moves the slider with this label (clamped to its range).</summary>
        public bool Slide(string label, int value)
        {
            var slider = Sliders.FirstOrDefault(s => s.Label == label);
            if (slider == null) return false;
            slider.Value = Math.Clamp(value, slider.Min, slider.Max);
            slider.OnChange?.Invoke(slider.Value);
            return true;
        }

        public void ClosePage() => Destroy(gameObject);
    }
}
