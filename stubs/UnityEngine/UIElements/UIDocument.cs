// Stand-in for the Unity engine (UI Toolkit): documents built from UXML views and their USS.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public sealed class PanelSettings : ScriptableObject
    {
        public float scale { get; set; } = 1f;
    }

    sealed class Panel : IPanel
    {
        internal readonly PanelSettings settings;
        internal readonly HashSet<string> hiddenClasses;

        internal Panel(PanelSettings settings, HashSet<string> hiddenClasses)
        {
            this.settings = settings;
            this.hiddenClasses = hiddenClasses;
        }
    }

    public static class RuntimePanelUtils
    {
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            float scale = (panel as Panel)?.settings?.scale ?? 1f;
            return screenPosition / (scale > 0f ? scale : 1f);
        }
    }

    /// <summary>A UXML view, with the classes that its style sheets hide (display: none).</summary>
    public sealed class VisualTreeAsset : Object
    {
        readonly XElement document;
        readonly HashSet<string> hiddenClasses = new HashSet<string>();

        VisualTreeAsset(XElement document) { this.document = document; }

        internal static VisualTreeAsset Load(string file)
        {
            var asset = new VisualTreeAsset(XDocument.Load(file).Root) { name = Path.GetFileNameWithoutExtension(file) };
            foreach (XElement style in asset.document.Descendants().Where(e => e.Name.LocalName == "Style"))
            {
                string sheet = File.ReadAllText(Path.Combine(Path.GetDirectoryName(file), (string)style.Attribute("src")));
                sheet = Regex.Replace(sheet, @"/\*.*?\*/", "", RegexOptions.Singleline);
                // Of the USS, only rules that set display: none on a lone class selector are kept,
                // whereas Unity applies the whole style sheet.
                foreach (Match rule in Regex.Matches(sheet, @"([^{}]+)\{([^}]*)\}"))
                    if (Regex.IsMatch(rule.Groups[2].Value, @"display\s*:\s*none"))
                        foreach (string selector in rule.Groups[1].Value.Split(','))
                            if (Regex.IsMatch(selector.Trim(), @"^\.[\w-]+$"))
                                asset.hiddenClasses.Add(selector.Trim().Substring(1));
            }
            return asset;
        }

        internal VisualElement Build(PanelSettings settings)
        {
            var root = new VisualElement { ownPanel = new Panel(settings, hiddenClasses) };
            AddChildren(root, document);
            return root;
        }

        static void AddChildren(VisualElement parent, XElement node)
        {
            foreach (XElement child in node.Elements())
            {
                if (child.Name.LocalName == "Style")
                    continue;
                VisualElement element = Create(child);
                element.name = (string)child.Attribute("name") ?? "";
                foreach (string cls in ((string)child.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    element.AddToClassList(cls);
                parent.Add(element);
                AddChildren(element, child);
            }
        }

        static VisualElement Create(XElement node)
        {
            string text = (string)node.Attribute("text") ?? "", value = (string)node.Attribute("value");
            string label = (string)node.Attribute("label");
            // Only these element types are built and any other tag throws, whereas Unity's UXML
            // accepts many more.
            switch (node.Name.LocalName)
            {
                case "VisualElement": return new VisualElement();
                case "ScrollView": return new ScrollView();
                case "Label": return new Label(text);
                case "Button": return new Button { text = text };
                case "TextField": return new TextField { label = label, value = value ?? "" };
                case "Toggle": return new Toggle { label = label, value = value == "true" };
                case "Slider":
                    var slider = new Slider
                    {
                        label = label,
                        lowValue = Number(node, "low-value", 0f),
                        highValue = Number(node, "high-value", 10f)
                    };
                    slider.value = Number(node, "value", slider.lowValue);
                    return slider;
                default: throw new FormatException("Unknown UXML element: " + node.Name.LocalName + ".");
            }
        }

        static float Number(XElement node, string attribute, float fallback)
        {
            string text = (string)node.Attribute(attribute);
            return text == null ? fallback : float.Parse(text, CultureInfo.InvariantCulture);
        }
    }

    public sealed class UIDocument : MonoBehaviour
    {
        public VisualTreeAsset visualTreeAsset { get; set; }
        public PanelSettings panelSettings { get; set; }
        public VisualElement rootVisualElement { get; private set; }

        void OnEnable()
        {
            if (rootVisualElement == null && visualTreeAsset != null)
                rootVisualElement = visualTreeAsset.Build(panelSettings);
        }
    }
}
