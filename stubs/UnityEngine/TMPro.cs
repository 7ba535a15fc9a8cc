// Stand-in for TextMesh Pro (namespace TMPro): text components, an input field, and a dropdown that
// opens and closes. No font is here, so text is measured by a plain, deterministic rule (see
// TMP_Text.GetPreferredValues).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro {
    public enum TextAlignmentOptions {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight
    }

    public class TMP_Text : Graphic {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;

        /// <summary>The size without wrapping. The rule: rich-text tags (anything in &lt;...&gt;) are
        /// stripped; every character is 0.5 × fontSize wide and a line 1.2 × fontSize high; lines split
        /// at '\n'; x is the widest line, y the lines × line height. Empty text is (0, 0).</summary>
        public Vector2 GetPreferredValues() => Measure(0);

        /// <summary>As GetPreferredValues(), with each line wrapped greedily at spaces so that none is wider
        /// than width; a word longer than width stays whole on its own line. A width of 0 or less does not
        /// wrap; height is not used.</summary>
        public Vector2 GetPreferredValues(float width, float height) => Measure(width);

        Vector2 Measure(float width) {
            var plain = Regex.Replace(text ?? "", "<[^>]*>", "");
            if (plain.Length == 0) {
                return Vector2.zero;
            }
            float charWidth = 0.5f * fontSize;
            int lines = 0;
            int widest = 0;
            foreach (var line in plain.Split('\n')) {
                foreach (var wrapped in Wrap(line, width <= 0 ? float.PositiveInfinity : width, charWidth)) {
                    lines++;
                    widest = Math.Max(widest, wrapped.Length);
                }
            }
            return new Vector2(widest * charWidth, lines * 1.2f * fontSize);
        }

        static IEnumerable<string> Wrap(string line, float width, float charWidth) {
            string current = null;
            foreach (var word in line.Split(' ')) {
                var longer = current == null ? word : current + " " + word;
                if (current != null && longer.Length * charWidth > width) {
                    yield return current;
                    current = word;
                }
                else {
                    current = longer;
                }
            }
            yield return current;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable {
        public string text { get; set; } = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        /// <summary>Does nothing: the text has no separate label to refresh.</summary>
        public void ForceLabelUpdate() { }

        public class OnChangeEvent : UnityEvent<string> { }
    }

    public class TMP_Dropdown : Selectable {
        public bool IsExpanded { get; private set; }

        public void Show() => IsExpanded = true;

        public void Hide() => IsExpanded = false;
    }
}
