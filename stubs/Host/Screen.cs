// The host's part: an instance's screen as indented text, read off its live UI by reflection. It
// walks the active GameObjects under each root canvas (the game's menu holder, the mod's overlays,
// the HUD) and prints what a player would see there: the open pages ("page <name>"), labels (TMP
// texts, rich text tags removed), buttons ("[caption]", with any other text they show after it),
// input fields ("field: ..."), and MenuLib's pop-up pages. A page that is closing, a subtree that
// is inactive, faded out (CanvasGroup alpha 0) or scaled to nothing, and a disabled text are left
// out. The same walk finds a button by its caption for `click`.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Host
{
    internal sealed class ScreenWalker
    {
        internal sealed class Clickable
        {
            public object Target;     // the component to press (a MenuButton, a Button, ...)
            public string Caption;    // its first text
            public string AllText;    // every text it shows
        }

        readonly GameInstance inst;
        readonly Type componentType;
        readonly HashSet<object> shownPages;
        public readonly List<Clickable> Buttons = new List<Clickable>();

        ScreenWalker(GameInstance inst)
        {
            this.inst = inst;
            componentType = inst.Need("UnityEngine.Component");
            var manager = inst.Type("MenuManager");
            shownPages = new HashSet<object>();
            if (manager != null)
                foreach (var page in (IEnumerable)GameInstance.Invoke(manager, null, "ShownPages", new object[0]))
                    shownPages.Add(page);
        }

        // Call inside the instance (GameInstance.Run).
        internal static ScreenWalker Walk(GameInstance inst, StringBuilder output)
        {
            var walker = new ScreenWalker(inst);
            var roots = (object[])GameInstance.Invoke(inst.Need("UnityEngine.StandInLoop"), null, "Roots", new object[0]);
            foreach (var root in roots)
            {
                if (!Active(root)) continue;
                var canvases = walker.CanvasRoots(root).ToList();
                foreach (var canvas in canvases)
                {
                    var sb = new StringBuilder();
                    walker.Node(canvas, 1, sb);
                    if (sb.Length == 0) continue;
                    output?.Append("canvas ").AppendLine(Name(canvas));
                    output?.Append(sb);
                }
            }
            walker.MenuLibPages(output);
            return walker;
        }

        // The topmost GameObjects holding a Canvas in this tree.
        IEnumerable<object> CanvasRoots(object go)
        {
            if (!Active(go)) yield break;
            if (Has(go, "Canvas")) { yield return go; yield break; }
            foreach (var child in Children(go))
                foreach (var c in CanvasRoots(child)) yield return c;
        }

        void Node(object go, int depth, StringBuilder sb)
        {
            if (!Active(go) || Hidden(go)) return;
            var comps = Components(go);
            var page = comps.FirstOrDefault(c => Is(c, "MenuPage"));
            if (page != null)
            {
                if (!shownPages.Contains(go)) return;
                string state = GameInstance.Member(page, "currentPageState")?.ToString();
                Line(sb, depth, "page " + Name(go) + (state != null && state != "Active" ? " [" + state + "]" : ""));
                depth++;
            }
            var field = comps.FirstOrDefault(c => c.GetType().Name.EndsWith("InputField", StringComparison.Ordinal));
            if (field != null)
            {
                Line(sb, depth, "field: " + string.Join(" | ", Texts(go)));
                return;
            }
            var button = comps.FirstOrDefault(c => Is(c, "MenuButton")) ?? comps.FirstOrDefault(c => Is(c, "Button") && Behaviour(c));
            if (button != null && page == null)
            {
                var texts = Texts(go).ToList();
                string caption = texts.FirstOrDefault() ?? "";
                Buttons.Add(new Clickable { Target = button, Caption = caption, AllText = string.Join(" ", texts) });
                Line(sb, depth, "[" + caption + "]" + (texts.Count > 1 ? " " + string.Join(" | ", texts.Skip(1)) : ""));
                return;
            }
            var text = comps.FirstOrDefault(c => Is(c, "TMP_Text"));
            if (text != null && Behaviour(text))
            {
                string t = Plain(GameInstance.Member(text, "text") as string);
                if (t.Length > 0) Line(sb, depth, t);
            }
            foreach (var child in Children(go)) Node(child, depth, sb);
        }

        // The visible texts of a subtree, in order.
        IEnumerable<string> Texts(object go)
        {
            if (!Active(go) || Hidden(go)) yield break;
            foreach (var c in Components(go))
                if (Is(c, "TMP_Text") && Behaviour(c))
                {
                    string t = Plain(GameInstance.Member(c, "text") as string);
                    if (t.Length > 0) yield return t;
                }
            foreach (var child in Children(go))
                foreach (var t in Texts(child)) yield return t;
        }

        void MenuLibPages(StringBuilder output)
        {
            var pageType = inst.Type("MenuLib.MonoBehaviors.REPOPopupPage");
            if (pageType == null) return;
            var find = inst.Need("UnityEngine.Object").GetMethods()
                .FirstOrDefault(m => m.Name == "FindObjectsOfType" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            if (find == null) return;
            foreach (var page in (IEnumerable)find.MakeGenericMethod(pageType).Invoke(null, new object[0]))
            {
                if (!Active(GameInstance.Member(page, "gameObject"))) continue;
                output?.Append("menulib page ").AppendLine(GameInstance.Member(page, "pageName") as string);
                foreach (var b in (IEnumerable)GameInstance.Member(page, "Buttons"))
                {
                    string label = (string)b.GetType().GetField("Item1").GetValue(b);
                    output?.Append("  [").Append(label).AppendLine("]");
                    Buttons.Add(new Clickable { Target = page, Caption = label, AllText = label });
                }
                foreach (var s in (IEnumerable)GameInstance.Member(page, "Sliders"))
                    output?.Append("  slider ").Append(GameInstance.Member(s, "Label")).Append(": ").Append(GameInstance.Member(s, "Value"))
                        .Append(" (").Append(GameInstance.Member(s, "Min")).Append("..").Append(GameInstance.Member(s, "Max")).AppendLine(")");
            }
        }

        // ---- small readers ----

        static void Line(StringBuilder sb, int depth, string text) => sb.Append(' ', depth * 2).AppendLine(text);

        internal static string Plain(string text) =>
            Regex.Replace(Regex.Replace(text ?? "", "<[^>]*>", ""), @"\s+", " ").Trim();

        static string Name(object go) => GameInstance.Member(go, "name") as string;

        static bool Active(object go) => go != null && (bool)GameInstance.Member(go, "activeInHierarchy");

        static bool Behaviour(object c) =>
            !GameInstance.TryMember(c, "enabled", out object e) || !(e is bool b) || b;

        bool Hidden(object go)
        {
            foreach (var c in Components(go))
                if (Is(c, "CanvasGroup") && Behaviour(c) && GameInstance.Member(c, "alpha") is float a && a <= 0.01f) return true;
            var tr = GameInstance.Member(go, "transform");
            var scale = GameInstance.Member(tr, "localScale");
            float x = (float)GameInstance.Member(scale, "x"), y = (float)GameInstance.Member(scale, "y");
            return Math.Abs(x) < 1e-4f || Math.Abs(y) < 1e-4f;
        }

        object[] Components(object go) =>
            ((Array)GameInstance.Invoke(go.GetType(), go, "GetComponents", new object[] { componentType })).Cast<object>().ToArray();

        bool Has(object go, string typeName) => Components(go).Any(c => Is(c, typeName));

        static IEnumerable<object> Children(object go)
        {
            var tr = GameInstance.Member(go, "transform");
            int n = (int)GameInstance.Member(tr, "childCount");
            var list = new List<object>();
            for (int i = 0; i < n; i++)
                list.Add(GameInstance.Member(GameInstance.Invoke(tr.GetType(), tr, "GetChild", new object[] { i }), "gameObject"));
            return list;
        }

        // The component is of this class or derives from it (by simple name).
        static bool Is(object c, string typeName)
        {
            for (var t = c?.GetType(); t != null; t = t.BaseType)
                if (t.Name == typeName) return true;
            return false;
        }
    }
}
