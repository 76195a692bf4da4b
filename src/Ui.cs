/*
 * Builds a shared set of IMGUI styles for a dark window with orange accents, drawing small
 * bordered textures at runtime and keeping the styles in static fields. Build copies styles from
 * GUI.skin, so it has to run inside an OnGUI pass before any style field is read. After that, it
 * returns early while the window texture still exists. Rule and Header draw with these styles, so
 * they also depend on Build having run first.
 */
using UnityEngine;

namespace TransferWarp
{
    // Futuristic black / neon-orange theme for the Transfer Warp window.
    internal static class Ui
    {
        public static readonly Color Orange = new Color(1.00f, 0.55f, 0.08f);
        public static readonly Color OrangeDim = new Color(0.62f, 0.33f, 0.05f);
        public static readonly Color TextCol = new Color(0.93f, 0.88f, 0.80f);
        public static readonly Color DimCol = new Color(0.62f, 0.56f, 0.48f);
        public static readonly Color WarnCol = new Color(1.00f, 0.32f, 0.27f);
        /// <summary>
        /// The alpha of 0.97 makes the window fill slightly see-through; the same colour also
        /// serves as the dark text on pressed and selected buttons.
        /// </summary>
        private static readonly Color Black = new Color(0.04f, 0.04f, 0.04f, 0.97f);

        /// <summary>
        /// All of these stay null until Build assigns them.
        /// </summary>
        public static GUIStyle Window, Title, Label, Value, Note, Section, DimLabel, Warn;
        public static GUIStyle WarnCell;   // small red cell marker
        public static GUIStyle Button, ButtonOn, Tab, TabOn, Field, Panel, RuleBox, Center;

        /// <summary>
        /// Gives an 8x8 texture with a one-pixel border. Styles pair it with a border RectOffset of
        /// 1, so Unity stretches only the inside and the edge stays one pixel wide at any size.
        /// </summary>
        private static Texture2D Box(Color fill, Color border)
        {
            var t = new Texture2D(8, 8, TextureFormat.ARGB32, false);
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                {
                    bool edge = x == 0 || y == 0 || x == 7 || y == 7;
                    t.SetPixel(x, y, edge ? border : fill);
                }
            // Apply sends the SetPixel changes to the GPU; without it the texture would not show
            // the drawn pixels.
            t.Apply();
            t.wrapMode = TextureWrapMode.Clamp;
            // Point filtering keeps the one-pixel edge sharp instead of blurring it into the fill
            // when stretched.
            t.filterMode = FilterMode.Point;
            // HideAndDontSave includes DontUnloadUnusedAsset, so the texture outlives asset
            // unloads while the static styles still point to it.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Sets all eight states, so the text colour stays the same on hover, focus, press and
        /// toggle.
        /// </summary>
        private static void AllText(GUIStyle s, Color c)
        {
            s.normal.textColor = c; s.hover.textColor = c; s.active.textColor = c; s.focused.textColor = c;
            s.onNormal.textColor = c; s.onHover.textColor = c; s.onActive.textColor = c; s.onFocused.textColor = c;
        }

        // Same image in every state, so inputs never go white on a state change.
        private static void AllBg(GUIStyle s, Texture2D t)
        {
            s.normal.background = t; s.hover.background = t; s.active.background = t; s.focused.background = t;
            s.onNormal.background = t; s.onHover.background = t; s.onActive.background = t; s.onFocused.background = t;
        }

        /// <summary>
        /// Copying the skin's label keeps its font and other settings; only colour, size, style and
        /// spacing change.
        /// </summary>
        private static GUIStyle MakeLabel(Color c, int size, FontStyle fs)
        {
            var s = new GUIStyle(GUI.skin.label);
            AllText(s, c);
            s.fontSize = size; s.fontStyle = fs;
            s.alignment = TextAnchor.MiddleLeft;
            s.wordWrap = false;
            s.margin = new RectOffset(2, 2, 1, 1);
            s.padding = new RectOffset(2, 2, 1, 1);
            return s;
        }

        /// <summary>
        /// Focused states reuse the normal look, so a button that has keyboard focus looks the same
        /// as an idle one. Each on-state matches its off-state.
        /// </summary>
        private static GUIStyle MakeButton(Texture2D normal, Texture2D hover, Texture2D active, Color text, Color textHover, Color textActive, FontStyle fs)
        {
            var s = new GUIStyle(GUI.skin.button);
            s.normal.background = normal; s.onNormal.background = normal; s.focused.background = normal; s.onFocused.background = normal;
            s.hover.background = hover; s.onHover.background = hover;
            s.active.background = active; s.onActive.background = active;
            s.normal.textColor = text; s.onNormal.textColor = text; s.focused.textColor = text; s.onFocused.textColor = text;
            s.hover.textColor = textHover; s.onHover.textColor = textHover;
            s.active.textColor = textActive; s.onActive.textColor = textActive;
            s.border = new RectOffset(1, 1, 1, 1);
            s.padding = new RectOffset(8, 8, 4, 4);
            s.margin = new RectOffset(2, 2, 2, 2);
            s.alignment = TextAnchor.MiddleCenter;
            s.fontSize = 14;
            s.fontStyle = fs;
            s.wordWrap = false;
            return s;
        }

        public static void Build()
        {
            // A destroyed Texture2D compares equal to null through Unity's == operator, so the
            // styles are rebuilt if their textures are lost.
            if (Window != null && Window.normal.background != null) return;

            var win = Box(Black, Orange);
            var btnNormal = Box(new Color(0.10f, 0.07f, 0.03f), OrangeDim);
            var btnHover = Box(new Color(0.22f, 0.13f, 0.03f), Orange);
            // Fill and border are both orange, giving a solid block for pressed and selected
            // controls.
            var btnActive = Box(Orange, Orange);
            var panelFill = Box(new Color(0.07f, 0.07f, 0.07f), OrangeDim);
            var fieldN = Box(new Color(0.09f, 0.09f, 0.09f), OrangeDim);
            var fieldF = Box(new Color(0.09f, 0.09f, 0.09f), Orange);
            var rule = Box(OrangeDim, OrangeDim);

            Window = new GUIStyle(GUI.skin.window);
            AllBg(Window, win);
            AllText(Window, TextCol);
            Window.border = new RectOffset(1, 1, 1, 1);
            Window.padding = new RectOffset(12, 12, 10, 10);
            Window.contentOffset = Vector2.zero;

            Title = MakeLabel(Orange, 19, FontStyle.Bold);
            Label = MakeLabel(TextCol, 15, FontStyle.Normal);
            Value = MakeLabel(TextCol, 15, FontStyle.Bold);
            DimLabel = MakeLabel(DimCol, 14, FontStyle.Normal);
            Section = MakeLabel(Orange, 14, FontStyle.Bold);
            Note = MakeLabel(DimCol, 14, FontStyle.Normal); Note.wordWrap = true;
            Warn = MakeLabel(WarnCol, 14, FontStyle.Bold); Warn.wordWrap = true;
            WarnCell = MakeLabel(WarnCol, 15, FontStyle.Bold);
            Center = MakeLabel(TextCol, 14, FontStyle.Bold); Center.alignment = TextAnchor.MiddleCenter;

            Button = MakeButton(btnNormal, btnHover, btnActive, Orange, new Color(1f, 0.78f, 0.45f), Black, FontStyle.Bold);
            // Every state uses the pressed texture with black text, so a selected button or tab
            // stays solid orange even on hover.
            ButtonOn = MakeButton(btnActive, btnActive, btnActive, Black, Black, Black, FontStyle.Bold);
            Tab = MakeButton(btnNormal, btnHover, btnActive, DimCol, Orange, Black, FontStyle.Bold);
            TabOn = MakeButton(btnActive, btnActive, btnActive, Black, Black, Black, FontStyle.Bold);

            // Only the active and focused states use the bright-bordered texture, so the field
            // being edited stands out.
            Field = new GUIStyle(GUI.skin.textField);
            Field.normal.background = fieldN; Field.hover.background = fieldN;
            Field.active.background = fieldF; Field.focused.background = fieldF;
            Field.onNormal.background = fieldN; Field.onHover.background = fieldN;
            Field.onActive.background = fieldF; Field.onFocused.background = fieldF;
            AllText(Field, TextCol);
            Field.border = new RectOffset(1, 1, 1, 1);
            Field.padding = new RectOffset(4, 4, 3, 3);
            Field.margin = new RectOffset(2, 2, 2, 2);
            Field.alignment = TextAnchor.MiddleCenter;
            Field.fontSize = 15;

            Panel = new GUIStyle(GUI.skin.box);
            AllBg(Panel, panelFill);
            AllText(Panel, TextCol);
            Panel.border = new RectOffset(1, 1, 1, 1);
            Panel.padding = new RectOffset(4, 4, 4, 4);
            Panel.margin = new RectOffset(0, 0, 2, 2);

            // Built from an empty style instead of a skin copy, so it carries no padding or text
            // settings; the margins give space above and below the line.
            RuleBox = new GUIStyle();
            AllBg(RuleBox, rule);
            RuleBox.border = new RectOffset(0, 0, 0, 0);
            RuleBox.margin = new RectOffset(0, 0, 3, 5);
            RuleBox.padding = new RectOffset(0, 0, 0, 0);
            RuleBox.fixedHeight = 1f;
        }

        // A thin solid orange rule.
        public static void Rule()
        {
            // An empty box drawn with a one-pixel height fills the layout width with the rule
            // texture.
            GUILayout.Box(GUIContent.none, RuleBox, GUILayout.ExpandWidth(true), GUILayout.Height(1f));
        }

        /// <summary>
        /// Adds 6 pixels of space, an orange section label, then a rule under it.
        /// </summary>
        public static void Header(string text)
        {
            GUILayout.Space(6f);
            GUILayout.Label(text, Section);
            Rule();
        }
    }
}
