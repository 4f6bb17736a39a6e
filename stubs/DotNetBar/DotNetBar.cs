/*
 * Stand-in for the DevComponents.DotNetBar control library, which no registry serves: just the
 * controls and members that Form1 uses. Style, ColorTable, CornerType and the like are kept as
 * set and change nothing drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    /// <summary>
    /// Each of these enums has only the one value that Form1 sets; the library's enums have more
    /// values.
    /// </summary>
    public enum eDotNetBarStyle { Office2007 }

    public enum eButtonColor { Flat }

    public enum eCornerType { Square }

    public enum eProgressItemType { Marquee }

    /// <summary>The settings of a control's background.</summary>
    public class BackgroundStyle
    {
        public string Class { get; set; }
        public eCornerType CornerType { get; set; }
    }

    public class ButtonX : Button
    {
        public bool CallBasePaintBackground { get; set; }
        public eButtonColor ColorTable { get; set; }
        public eDotNetBarStyle Style { get; set; }
    }

    /// <summary>
    /// A label that draws its text as markup: &lt;b&gt;, &lt;font Size="..." Color="..."&gt;,
    /// &lt;br/&gt;, and &lt;span width="..."&gt; as a gap that wide. Words wrap at the right edge.
    /// </summary>
    public class LabelX : Label
    {
        /// <summary>
        /// Only b, br, font Size and Color, and span width are read here. Any other tag pushes the
        /// current style unchanged, and any other attribute, such as span align, is ignored.
        /// </summary>
        private static readonly Regex Token = new Regex("<(/?)(\\w+)([^>]*)>|[^<\\s]+|\\s+");
        private static readonly Regex Attribute = new Regex("(\\w+)\\s*=\\s*\"([^\"]*)\"");

        public BackgroundStyle BackgroundStyle { get; } = new BackgroundStyle();
        public StringAlignment TextAlignment { get; set; }

        private struct Piece
        {
            public string Text;
            public Font Font;
            public Color Color;
            public int X;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            const TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
            var fonts = new List<Font>();
            var styles = new Stack<KeyValuePair<Font, Color>>();
            styles.Push(new KeyValuePair<Font, Color>(Font, ForeColor));
            var lines = new List<List<Piece>> { new List<Piece>() };
            var widths = new List<int> { 0 };
            foreach (Match token in Token.Matches(Text))
            {
                Font font = styles.Peek().Key;
                Color color = styles.Peek().Value;
                string tag = token.Groups[2].Value.ToLowerInvariant();
                int x = widths[widths.Count - 1];
                if (token.Groups[1].Value == "/")
                {
                    if (styles.Count > 1)
                        styles.Pop();
                }
                else if (tag == "br")
                {
                    lines.Add(new List<Piece>());
                    widths.Add(0);
                }
                else if (tag.Length > 0)
                {
                    foreach (Match attribute in Attribute.Matches(token.Groups[3].Value))
                    {
                        string name = attribute.Groups[1].Value.ToLowerInvariant(), value = attribute.Groups[2].Value;
                        if (name == "size")
                            fonts.Add(font = new Font(font.FontFamily, float.Parse(value), font.Style));
                        else if (name == "color")
                            color = Color.FromName(value);
                        else if (name == "width" && tag == "span")
                            widths[widths.Count - 1] += int.Parse(value);
                    }
                    if (tag == "b")
                        fonts.Add(font = new Font(font, font.Style | FontStyle.Bold));
                    styles.Push(new KeyValuePair<Font, Color>(font, color));
                }
                else
                {
                    bool space = char.IsWhiteSpace(token.Value[0]);
                    int width = space ? TextRenderer.MeasureText(e.Graphics, "a a", font, Size.Empty, flags).Width -
                                        TextRenderer.MeasureText(e.Graphics, "aa", font, Size.Empty, flags).Width
                                      : TextRenderer.MeasureText(e.Graphics, token.Value, font, Size.Empty, flags).Width;
                    if (!space && x > 0 && x + width > Width)
                    {
                        lines.Add(new List<Piece>());
                        widths.Add(x = 0);
                    }
                    lines[lines.Count - 1].Add(new Piece { Text = token.Value, Font = font, Color = color, X = x });
                    widths[widths.Count - 1] = x + width;
                }
            }

            int y = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                int height = Font.Height;
                foreach (Piece piece in lines[i])
                    height = Math.Max(height, piece.Font.Height);
                int left = TextAlignment == StringAlignment.Far ? Width - widths[i]
                         : TextAlignment == StringAlignment.Center ? (Width - widths[i]) / 2 : 0;
                foreach (Piece piece in lines[i])
                    if (!char.IsWhiteSpace(piece.Text[0]))
                        TextRenderer.DrawText(e.Graphics, piece.Text, piece.Font,
                            new Point(left + piece.X, y + height - piece.Font.Height), piece.Color, flags);
                y += height;
            }
            foreach (Font font in fonts)
                font.Dispose();
        }
    }
}

namespace DevComponents.DotNetBar.Controls
{
    /// <summary>A combo box that draws its items' text itself, as Form1 sets OwnerDrawFixed.</summary>
    public class ComboBoxEx : ComboBox
    {
        /// <summary>
        /// Style is only stored here; the items are drawn the same whatever its value.
        /// </summary>
        public eDotNetBarStyle Style { get; set; }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0)
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), e.Font, e.Bounds, e.ForeColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }
    }

    /// <summary>A bar that, while visible, moves a marquee block and shows its Text over it.</summary>
    public class ProgressBarX : Control
    {
        private const int BlockWidth = 80;
        private readonly Timer timer = new Timer { Interval = 50 };
        private int blockOffset;

        public ProgressBarX()
        {
            DoubleBuffered = true;
            timer.Tick += delegate
            {
                blockOffset = (blockOffset + 6) % (Width + BlockWidth);
                Invalidate();
            };
        }

        public BackgroundStyle BackgroundStyle { get; } = new BackgroundStyle();
        /// <summary>
        /// ProgressType is only stored here. The bar moves a marquee block whenever it is visible,
        /// whatever this value, and it has no Value to fill.
        /// </summary>
        public eProgressItemType ProgressType { get; set; }
        public bool TextVisible { get; set; }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            timer.Enabled = Visible;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.FillRectangle(Brushes.LightSteelBlue, blockOffset - BlockWidth, 0, BlockWidth, Height);
            e.Graphics.DrawRectangle(SystemPens.ControlDark, 0, 0, Width - 1, Height - 1);
            if (TextVisible)
                TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                timer.Dispose();
            base.Dispose(disposing);
        }
    }
}

namespace DevComponents.DotNetBar.Keyboard
{
    /// <summary>Form1 has a using of this namespace and calls nothing in it.</summary>
    public static class KeyboardNamespace
    {
    }
}
