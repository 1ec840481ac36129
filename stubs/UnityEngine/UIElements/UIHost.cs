// Stand-in for the Unity engine: the host's side of the UI (not part of Unity): clicks and typing
// on shown elements, and what is shown.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        /// <summary>
        /// Clicks the element of that name, or else the first shown button or clickable element
        /// whose text (or a label inside it) reads <paramref name="target"/>. "A/B" clicks B (a
        /// name, a text or a .class) in the nearest part around A that holds one, such as the pin
        /// of a card: "Dom/.ep-pinbtn".
        /// </summary>
        public static void Click(string target)
        {
            Func<VisualElement, bool> clickable = e => e is Button || e.clickable != null;
            int slash = target.IndexOf('/');
            VisualElement element = slash < 0 ? Find(target, clickable) : Around(Find(target.Substring(0, slash), e => e is TextElement), target.Substring(slash + 1));
            if (element == null)
                throw new InvalidOperationException("Nothing to click: " + target + ".");
            if (!element.enabledInHierarchy)
                throw new InvalidOperationException(target + " is disabled.");
            if (element is Button button)
                button.Click();
            else if (element.clickable != null)
                element.clickable.Invoke();
            else
                throw new InvalidOperationException(target + " cannot be clicked.");
        }

        /// <summary>Types into a text field, moves a slider or sets a toggle, as a user would.</summary>
        public static void SetValue(string target, string value)
        {
            switch (Find(target, e => false))
            {
                case TextField field: field.value = value; break;
                case Slider slider: slider.value = float.Parse(value, CultureInfo.InvariantCulture); break;
                case Toggle toggle: toggle.value = bool.Parse(value); break;
                default: throw new InvalidOperationException(target + " is not a field.");
            }
        }

        /// <summary>Each shown label, button and field, in tree order: its name and text (or value).</summary>
        public static List<(string name, string text)> Shown()
        {
            var shown = new List<(string, string)>();
            foreach (VisualElement element in Elements())
                if (element.Shown)
                    switch (element)
                    {
                        case TextElement text: shown.Add((element.name, text.text)); break;
                        case TextField field: shown.Add((element.name, field.value)); break;
                        case Slider slider: shown.Add((element.name, slider.value.ToString("0.##", CultureInfo.InvariantCulture))); break;
                        case Toggle toggle: shown.Add((element.name, toggle.value ? "true" : "false")); break;
                    }
            return shown;
        }

        static VisualElement Find(string target, Func<VisualElement, bool> clickable)
        {
            VisualElement named = null, byText = null;
            foreach (VisualElement element in Elements())
            {
                if (element.name == target && (named == null || (!named.Shown && element.Shown)))
                    named = element;
                if (byText == null && element.Shown && clickable(element) && Reads(element, target))
                    byText = element;
            }
            VisualElement found = named ?? byText;
            if (found != null && !found.Shown)
                throw new InvalidOperationException(target + " is not shown.");
            if (found != null && !found.enabledInHierarchy)
                throw new InvalidOperationException(target + " is disabled.");
            return found;
        }

        static VisualElement Around(VisualElement anchor, string part)
        {
            for (VisualElement scope = anchor; scope != null; scope = scope.parent)
            {
                foreach (VisualElement element in Below(scope))
                    if (element != scope && element.Shown && (element.name == part || element is TextElement text && text.text == part
                        || part.StartsWith(".") && element.ClassListContains(part.Substring(1))))
                        return element;
            }
            return null;
        }

        static bool Reads(VisualElement element, string text)
        {
            if (element is TextElement own && own.text == text)
                return true;
            foreach (VisualElement child in element.Children)
                if (child is Label label && label.text == text || Reads(child, text))
                    return true;
            return false;
        }

        static IEnumerable<VisualElement> Elements()
        {
            foreach (UIDocument document in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
                if (document.rootVisualElement != null && document.enabled)
                    foreach (VisualElement element in Below(document.rootVisualElement))
                        yield return element;
        }

        /// <summary>The element and all below it, in tree order.</summary>
        static IEnumerable<VisualElement> Below(VisualElement top)
        {
            var stack = new Stack<VisualElement>();
            stack.Push(top);
            while (stack.Count > 0)
            {
                VisualElement element = stack.Pop();
                yield return element;
                for (int i = element.Children.Count - 1; i >= 0; i--)
                    stack.Push(element.Children[i]);
            }
        }
    }
}
