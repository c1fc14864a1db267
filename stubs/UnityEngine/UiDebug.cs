// The stand-in's window onto Unity's UI for a person or a test: what the screen shows as text, and a
// mouse click on a button found by its label.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    internal static class UiDebug
    {
        const float Hidden = 0.01f;

        // Every visible text, canvas by canvas (by sorting order), in hierarchy order; "> " marks the texts
        // of the selected element.
        internal static string Screen()
        {
            var sb = new StringBuilder();
            var mark = SelectionMarkRoot();
            foreach (var canvas in RootCanvases())
            {
                var lines = new List<string>();
                Walk(canvas.transform, 1f, true, (t, a, clickable) =>
                {
                    foreach (var text in t.GetComponents<TMP_Text>())
                    {
                        if (!text.enabled || a * text.color.a < Hidden) continue;
                        string shown = OneLine(text.ShownText);
                        if (shown.Length == 0) continue;
                        bool marked = mark != null && text.transform.IsChildOf(mark);
                        lines.Add((marked ? "> " : "  ") + shown);
                    }
                });
                if (lines.Count == 0) continue;
                sb.Append('[').Append(canvas.name).Append(']').Append('\n');
                foreach (var l in lines) sb.Append(l).Append('\n');
            }
            return sb.ToString();
        }

        // Clicks the visible button whose label holds the text (an exact label first, then the
        // front-most canvas), as the mouse would: enter, press (which selects it), release, click.
        internal static bool Click(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string want = OneLine(text);
            var buttons = new List<(Button button, List<string> labels)>();
            var canvases = RootCanvases();
            canvases.Reverse();
            foreach (var canvas in canvases)
            {
                Walk(canvas.transform, 1f, true, (t, a, clickable) =>
                {
                    if (!clickable) return;
                    foreach (var b in t.GetComponents<Button>())
                        if (b.isActiveAndEnabled) buttons.Add((b, Labels(b.transform, a)));
                });
            }
            var pick = Find(buttons, want, CompareOptions.IgnoreCase)
                       ?? Find(buttons, want, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
            if (pick == null) return false;

            var go = pick.gameObject;
            var es = EventSystem.current;
            EventTrigger.Send(go, EventTriggerType.PointerEnter);
            EventTrigger.Send(go, EventTriggerType.PointerDown);
            if (es != null) es.SetSelectedGameObject(go);
            EventTrigger.Send(go, EventTriggerType.PointerUp);
            pick.Press();
            EventTrigger.Send(go, EventTriggerType.PointerClick);
            return true;
        }

        static Button Find(List<(Button button, List<string> labels)> buttons, string want, CompareOptions opt)
        {
            var cmp = CultureInfo.InvariantCulture.CompareInfo;
            foreach (var (b, labels) in buttons)
                foreach (var l in labels)
                    if (cmp.Compare(l, want, opt) == 0) return b;
            foreach (var (b, labels) in buttons)
                foreach (var l in labels)
                    if (cmp.IndexOf(l, want, opt) >= 0) return b;
            return null;
        }

        // The visible texts under a button.
        static List<string> Labels(Transform button, float alpha)
        {
            var list = new List<string>();
            Action<Transform, float, bool> collect = (t, a, clickable) =>
            {
                foreach (var text in t.GetComponents<TMP_Text>())
                {
                    if (!text.enabled || a * text.color.a < Hidden) continue;
                    string shown = OneLine(text.ShownText);
                    if (shown.Length > 0) list.Add(shown);
                }
            };
            collect(button, alpha, true);
            for (int i = 0; i < button.childCount; i++) Walk(button.GetChild(i), alpha, true, collect);
            return list;
        }

        // Active, enabled root canvases by sorting order (creation order among equals).
        static List<Canvas> RootCanvases()
        {
            var list = new List<Canvas>();
            foreach (var c in Object.AllLive<Canvas>())
                if (c.isActiveAndEnabled && c.isRootCanvas) list.Add(c);
            var ordered = new List<Canvas>(list);
            ordered.Sort((a, b) =>
            {
                int s = a.sortingOrder.CompareTo(b.sortingOrder);
                return s != 0 ? s : list.IndexOf(a).CompareTo(list.IndexOf(b));
            });
            return ordered;
        }

        // Depth-first through the active hierarchy; a CanvasGroup multiplies the alpha (and may stop clicks),
        // a disabled nested canvas or a group at alpha ~0 hides its whole branch.
        static void Walk(Transform t, float alpha, bool clickable, Action<Transform, float, bool> visit)
        {
            if (!t.gameObject.activeInHierarchy) return;
            var nested = t.GetComponent<Canvas>();
            if (nested != null && !nested.enabled) return;
            foreach (var g in t.GetComponents<CanvasGroup>())
            {
                if (!g.enabled) continue;
                alpha *= g.alpha;
                if (!g.blocksRaycasts) clickable = false;
            }
            if (alpha < Hidden) return;
            visit(t, alpha, clickable);
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), alpha, clickable, visit);
        }

        // The texts marked as selected: those under the selected object, or, when it has none (a slider),
        // under its nearest ancestor that has some.
        static Transform SelectionMarkRoot()
        {
            var es = EventSystem.current;
            var sel = es != null ? es.currentSelectedGameObject : null;
            if (sel == null || !sel.activeInHierarchy) return null;
            for (var t = sel.transform; t != null; t = t.parent)
            {
                if (t.GetComponent<Canvas>() != null) return null;
                foreach (var text in t.GetComponentsInChildren<TMP_Text>())
                    if (text.enabled && OneLine(text.ShownText).Length > 0) return t;
            }
            return null;
        }

        static string OneLine(string s)
        {
            var parts = s.Replace("\r", "").Split('\n');
            var kept = new List<string>();
            foreach (var p in parts)
            {
                var trimmed = p.Trim();
                if (trimmed.Length > 0) kept.Add(trimmed);
            }
            return string.Join(" / ", kept);
        }
    }
}
