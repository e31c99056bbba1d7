// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment { Left, Center, Right }
    public enum FormatStatus { None, All, Mixed }
    public enum ListType { None, Bullet, ArabicNumbers, LowerCaseLetters, UpperCaseLetters }

    /// <summary>Elemento de texto: o retângulo (largura) e o texto.</summary>
    public partial class TextElement : Element
    {
        public double Width { get; set; }
        public string Text { get; set; } = "";
        public XYZ Coord { get; set; } = XYZ.Zero;
        public XYZ BaseDirection { get; set; } = XYZ.BasisX;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
    }

    /// <summary>Nota de texto: leaders e o texto formatado.</summary>
    public partial class TextNote : TextElement
    {
        public int LeaderCount { get; set; }
        public FormattedText Formatado { get; set; } = new FormattedText();
        public FormattedText GetFormattedText() => Formatado;
    }

    public partial class TextNoteType : ElementType { }

    public partial class TextRange
    {
        public int Start { get; set; }
        public int Length { get; set; }
    }

    /// <summary>Texto com os estados de formatação do conjunto.</summary>
    public partial class FormattedText
    {
        public FormatStatus Negrito, Italico, Maiusculas, Sobrescrito, Subscrito;
        public ListType Lista;
        public string Texto = "";
        public FormatStatus GetBoldStatus() => Negrito;
        public FormatStatus GetItalicStatus() => Italico;
        public FormatStatus GetAllCapsStatus() => Maiusculas;
        public FormatStatus GetSuperscriptStatus() => Sobrescrito;
        public FormatStatus GetSubscriptStatus() => Subscrito;
        public TextRange AsTextRange() => new TextRange { Start = 0, Length = Texto.Length };
        public ListType GetListType(TextRange r) => Lista;
    }
}
