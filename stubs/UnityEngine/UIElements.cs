// Stand-in for Unity's UI Toolkit: a tree of elements with classes, inline styles, text and callbacks; nothing is laid out or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements {
    /// <summary>
    /// Imitates UI Toolkit as a plain object tree: elements keep their children, class names, style
    /// sheets, change callbacks and inline style values in lists and fields. A document's root
    /// element carries a panel that holds the document's settings. A text field trims values to its
    /// limit and calls its registered callbacks in order. Panel coordinates are the screen position
    /// divided by a scale taken from those settings.
    /// </summary>
    public interface IPanel { }

    internal sealed class Panel : IPanel {
        public PanelSettings settings;
    }

    public enum DisplayStyle { Flex, None }
    public enum PickingMode { Position, Ignore }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum FillRule { NonZero, OddEven }
    public enum ArcDirection { Clockwise, CounterClockwise }

    public struct Length {
        internal float value;
        public static Length Percent(float value) => new Length { value = value };
    }

    public struct StyleFloat { internal float value; public static implicit operator StyleFloat(float v) => new StyleFloat { value = v }; }
    public struct StyleLength {
        internal float value;
        internal bool percent;
        public static implicit operator StyleLength(float v) => new StyleLength { value = v };
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v.value, percent = true };
    }
    public struct StyleColor { internal Color value; public static implicit operator StyleColor(Color v) => new StyleColor { value = v }; }
    public struct StyleEnum<T> where T : struct, IConvertible { internal T value; public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v }; }
    public struct StyleBackground { internal Texture2D value; public static implicit operator StyleBackground(Texture2D v) => new StyleBackground { value = v }; }
    public struct FontDefinition { internal Font font; public static FontDefinition FromFont(Font f) => new FontDefinition { font = f }; }
    public struct StyleFontDefinition { internal FontDefinition value; public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition { value = v }; }

    public interface IStyle {
        StyleFloat flexGrow { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor color { get; set; }
        StyleLength width { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
    }

    internal sealed class InlineStyle : IStyle {
        public StyleFloat flexGrow { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor color { get; set; }
        public StyleLength width { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
    }

    public class StyleSheet : ScriptableObject { }
    public class ThemeStyleSheet : StyleSheet { }

    public struct VisualElementStyleSheetSet {
        readonly VisualElement owner;
        internal VisualElementStyleSheetSet(VisualElement owner) { this.owner = owner; }
        public void Add(StyleSheet styleSheet) {
            if (styleSheet == null) throw new ArgumentNullException(nameof(styleSheet));
            owner.sheets.Add(styleSheet);
        }
    }

    public class VisualElement {
        internal readonly List<VisualElement> children = new List<VisualElement>();
        internal readonly List<string> classes = new List<string>();
        internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
        internal readonly List<Delegate> changed = new List<Delegate>();
        internal VisualElement parent;
        internal Panel home;
        readonly InlineStyle inline = new InlineStyle();

        public IStyle style => inline;
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        public PickingMode pickingMode { get; set; }
        /// <summary>
        /// Only stored: no code here calls it, while Unity invokes it when the element's content is
        /// regenerated for a repaint.
        /// </summary>
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        /// <summary>Empty: there is no layout.</summary>
        public Rect contentRect => default;

        /// <summary>The document's panel while the element is attached under its root, else null.</summary>
        public IPanel panel {
            get {
                var top = this;
                while (top.parent != null) top = top.parent;
                return top.home;
            }
        }

        internal bool Hidden => inline.display.value == DisplayStyle.None;

        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }

        public void Add(VisualElement child) {
            child.parent?.children.Remove(child);
            child.parent = this;
            children.Add(child);
        }

        public void Clear() {
            foreach (var child in children) child.parent = null;
            children.Clear();
        }

        /// <summary>
        /// Empty body in this stub, while in Unity it marks the element for repaint, which makes
        /// generateVisualContent run again.
        /// </summary>
        public void MarkDirtyRepaint() { }
    }

    public class TextElement : VisualElement {
        public string text { get; set; } = "";
    }

    public class Label : TextElement {
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement {
        public event Action clicked;
        public Button(Action clickEvent) { clicked += clickEvent; }
        internal void Click() => clicked?.Invoke();
    }

    public interface ITextEdition { string placeholder { set; } }

    public interface INotifyValueChanged<T> { T value { get; set; } }

    public class ChangeEvent<T> {
        internal ChangeEvent(T newValue) { this.newValue = newValue; }
        public T newValue { get; }
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public static class INotifyValueChangedExtensions {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback) {
            if (!(control is VisualElement element)) return false;
            element.changed.Add(callback);
            return true;
        }
    }

    public class TextField : VisualElement, INotifyValueChanged<string>, ITextEdition {
        string text = "";
        int limit = -1;
        internal string hint = "";

        public ITextEdition textEdition => this;
        string ITextEdition.placeholder { set => hint = value ?? ""; }
        public int maxLength { get => limit; set { limit = value; this.value = text; } }

        public string value {
            get => text;
            set {
                var next = value ?? "";
                if (limit >= 0 && next.Length > limit) next = next.Substring(0, limit);
                if (next == text) return;
                text = next;
                foreach (EventCallback<ChangeEvent<string>> callback in changed.ToArray()) callback(new ChangeEvent<string>(next));
            }
        }
    }

    public sealed class PanelSettings : ScriptableObject {
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public PanelScaleMode scaleMode { get; set; }
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public float match { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; }
    }

    public sealed class UIDocument : MonoBehaviour {
        VisualElement root;
        public PanelSettings panelSettings { get; set; }
        public VisualElement rootVisualElement => root ??= new VisualElement { home = new Panel { settings = panelSettings } };
    }

    public static class RuntimePanelUtils {
        /// <summary>Takes a top-left-origin screen position and applies the panel's scale.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) {
            var settings = (panel as Panel)?.settings;
            float scale = 1;
            if (settings != null && settings.scaleMode == PanelScaleMode.ScaleWithScreenSize) {
                double wide = Math.Log(Screen.width / (double)settings.referenceResolution.x, 2);
                double tall = Math.Log(Screen.height / (double)settings.referenceResolution.y, 2);
                scale = (float)Math.Pow(2, wide + (tall - wide) * settings.match);
            }
            return new Vector2(screenPosition.x / scale, screenPosition.y / scale);
        }
    }

    public struct Angle {
        internal float degrees;
        public static implicit operator Angle(float value) => new Angle { degrees = value };
    }

    public class MeshGenerationContext {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    /// <summary>
    /// Every drawing method of this stub has an empty body and the colours and width are only
    /// stored, while Unity's Painter2D records the path and tessellates it into the element's mesh.
    /// </summary>
    public class Painter2D {
        public Color strokeColor { get; set; }
        public Color fillColor { get; set; }
        public float lineWidth { get; set; }
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ClosePath() { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
    }
}
