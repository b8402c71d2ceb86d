// Replacement for ScintillaNET, which no registry here serves: the members SolnoDex calls, as a read-only
// style multi-line text view over System.Windows.Forms.TextBox. Text is shown in the Default style's font
// and colours; the per-lexer styles are kept but a TextBox cannot colour them.
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ScintillaNET
{
    public enum Lexer { Null, Cpp, Xml, Html, Sql, Json }

    public class Style
    {
        public const int Default = 32;

        public static class Cpp
        {
            public const int Default = 0, Comment = 1, CommentLine = 2, CommentDoc = 3, Number = 4, Word = 5, String = 6,
                Character = 7, Preprocessor = 9, Operator = 10, Identifier = 11, Regex = 14, CommentLineDoc = 15, Word2 = 16,
                CommentDocKeyword = 17, CommentDocKeywordError = 18, GlobalClass = 19;
        }

        internal Style(int index)
        {
            Index = index;
            Reset();
        }

        public int Index { get; }
        public string Font { get; set; }
        public int Size { get; set; }
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }

        internal void Reset()
        {
            Font = "Verdana";
            Size = 8;
            BackColor = Color.White;
            ForeColor = Color.Black;
        }

        internal void CopyFrom(Style other)
        {
            Font = other.Font;
            Size = other.Size;
            BackColor = other.BackColor;
            ForeColor = other.ForeColor;
        }
    }

    public class StyleCollection
    {
        private readonly Style[] styles = new Style[256];

        internal StyleCollection()
        {
            for (int i = 0; i < styles.Length; i++) styles[i] = new Style(i);
        }

        public int Count => styles.Length;

        public Style this[int index] => styles[index];
    }

    public class Scintilla : TextBox
    {
        public Scintilla()
        {
            Multiline = true;
            ScrollBars = ScrollBars.Both;
            WordWrap = false;
            MaxLength = 0; // no limit: whole log files are loaded
            Styles = new StyleCollection();
            ApplyDefaultStyle();
        }

        public StyleCollection Styles { get; }

        public Lexer Lexer { get; set; }

        /// <summary>The text; lone LF line ends become CRLF, which a Windows TextBox needs to break lines.</summary>
        public override string Text
        {
            get => base.Text;
            set => base.Text = value == null ? "" : Regex.Replace(value, "(?<!\\r)\\n", "\r\n");
        }

        /// <summary>Resets the Default style to its initial font and colours.</summary>
        public void StyleResetDefault()
        {
            Styles[Style.Default].Reset();
        }

        /// <summary>Copies the Default style to every style and shows the text in it.</summary>
        public void StyleClearAll()
        {
            Style def = Styles[Style.Default];
            for (int i = 0; i < Styles.Count; i++)
                if (i != Style.Default) Styles[i].CopyFrom(def);
            ApplyDefaultStyle();
        }

        private void ApplyDefaultStyle()
        {
            Style def = Styles[Style.Default];
            // An unknown font name falls back to a substitute font inside System.Drawing.
            Font = new Font(def.Font, def.Size > 0 ? def.Size : 8f);
            BackColor = def.BackColor;
            ForeColor = def.ForeColor;
        }
    }
}
