// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FormatStatus { None, All, Mixed }
    public enum ListType { None, Bullet, ArabicNumbers, LowerCaseLetters, UpperCaseLetters }

    public partial class TextRange
    {
        public int Start { get; set; }
        public int Length { get; set; }
        public TextRange(int start, int length) { Start = start; Length = length; }
    }

    /// <summary>Texto com formato por caractere (maiúsculas, negrito, ...) e por parágrafo (lista, recuo, número inicial).</summary>
    public partial class FormattedText : IDisposable
    {
        private string _texto;
        // Formato de caractere: 0 AllCaps, 1 Bold, 2 Italic, 3 Underline, 4 Superscript, 5 Subscript.
        private List<bool[]> _fmt;
        private List<int[]> _par; // por caractere: tipo de lista, recuo, número inicial

        public FormattedText(string texto = "")
        {
            _texto = texto ?? "";
            _fmt = _texto.Select(_ => new bool[6]).ToList();
            _par = _texto.Select(_ => new[] { 0, 0, 1 }).ToList();
        }

        public FormattedText Copiar() => new FormattedText(_texto) { _fmt = _fmt.Select(f => (bool[])f.Clone()).ToList(), _par = _par.Select(p => (int[])p.Clone()).ToList() };
        public string GetPlainText() => _texto;

        public void SetPlainText(TextRange r, string novo)
        {
            bool[] f = r.Length > 0 ? _fmt[r.Start] : new bool[6];
            int[] p = r.Length > 0 ? _par[r.Start] : new[] { 0, 0, 1 };
            _texto = _texto.Substring(0, r.Start) + novo + _texto.Substring(r.Start + r.Length);
            _fmt.RemoveRange(r.Start, r.Length); _fmt.InsertRange(r.Start, novo.Select(_ => (bool[])f.Clone()));
            _par.RemoveRange(r.Start, r.Length); _par.InsertRange(r.Start, novo.Select(_ => (int[])p.Clone()));
        }

        private FormatStatus _Status(TextRange r, int k)
        {
            var v = _fmt.Skip(r.Start).Take(r.Length).Select(f => f[k]).Distinct().ToList();
            return v.Count != 1 ? (v.Count == 0 ? FormatStatus.None : FormatStatus.Mixed) : v[0] ? FormatStatus.All : FormatStatus.None;
        }
        private void _Definir(TextRange r, int k, bool v) { for (int i = r.Start; i < r.Start + r.Length; i++) _fmt[i][k] = v; }
        private int _LerPar(TextRange r, int k) => r.Length > 0 ? _par[r.Start][k] : 0;
        /// <summary>
        /// List type, indent level and start number change only on the characters inside the range
        /// here, while Revit applies these paragraph settings to each whole paragraph the range
        /// touches.
        /// </summary>
        private void _DefinirPar(TextRange r, int k, int v) { for (int i = r.Start; i < r.Start + r.Length; i++) _par[i][k] = v; }

        public FormatStatus GetAllCapsStatus(TextRange r) => _Status(r, 0);
        public FormatStatus GetBoldStatus(TextRange r) => _Status(r, 1);
        public FormatStatus GetItalicStatus(TextRange r) => _Status(r, 2);
        public FormatStatus GetUnderlineStatus(TextRange r) => _Status(r, 3);
        public FormatStatus GetSuperscriptStatus(TextRange r) => _Status(r, 4);
        public FormatStatus GetSubscriptStatus(TextRange r) => _Status(r, 5);
        public void SetAllCapsStatus(TextRange r, bool v) => _Definir(r, 0, v);
        public void SetBoldStatus(TextRange r, bool v) => _Definir(r, 1, v);
        public void SetItalicStatus(TextRange r, bool v) => _Definir(r, 2, v);
        public void SetUnderlineStatus(TextRange r, bool v) => _Definir(r, 3, v);
        public void SetSuperscriptStatus(TextRange r, bool v) => _Definir(r, 4, v);
        public void SetSubscriptStatus(TextRange r, bool v) => _Definir(r, 5, v);
        public void SetAllCapsStatus(bool v) => _Definir(new TextRange(0, _texto.Length), 0, v);

        public ListType GetListType(TextRange r) => (ListType)_LerPar(r, 0);
        public int GetIndentLevel(TextRange r) => _LerPar(r, 1);
        public int GetListStartNumber(TextRange r) => _LerPar(r, 2);
        public void SetListType(TextRange r, ListType t) => _DefinirPar(r, 0, (int)t);
        public void SetIndentLevel(TextRange r, int v) => _DefinirPar(r, 1, v);
        public void SetListStartNumber(TextRange r, int v) => _DefinirPar(r, 2, v);
        public void Dispose() { }
    }
}
