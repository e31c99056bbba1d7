// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment { Left, Center, Right }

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
    }

    public partial class TextNoteType : ElementType { }


    /// <summary>Os estados de formatação do texto todo.</summary>
    public partial class FormattedText
    {
        public TextRange AsTextRange() => new TextRange(0, GetPlainText().Length);
        public FormatStatus GetBoldStatus() => GetBoldStatus(AsTextRange());
        public FormatStatus GetItalicStatus() => GetItalicStatus(AsTextRange());
        public FormatStatus GetAllCapsStatus() => GetAllCapsStatus(AsTextRange());
        public FormatStatus GetSuperscriptStatus() => GetSuperscriptStatus(AsTextRange());
        public FormatStatus GetSubscriptStatus() => GetSubscriptStatus(AsTextRange());
    }
}
