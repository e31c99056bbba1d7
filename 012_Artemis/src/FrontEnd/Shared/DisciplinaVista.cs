using System;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Shared
{
    public static class DisciplinaVista
    {
        public static string SemAcentos(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Decomposing to FormD splits accented letters into base letter plus combining mark,
            // which the loop then drops: "Hidráulico" becomes "hidraulico". Null or empty input
            // gives "".
            var f = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(f.Length);
            foreach (var c in f)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            return sb.ToString();
        }

        // "{area} - {subarea} - {detalhe} Hidraulico" → "hidraulico".
        private static string _SufixoDoPadrao(string padrao)
        {
            return SemAcentos(padrao)
                .Replace("{area}", "")
                .Replace("{subarea}", "")
                .Replace("{ambiente}", "")
                .Replace("{detalhe}", "")
                .Trim(' ', '-', '_');
        }

        // A sigla da disciplina de uma vista: a marcação gravada na vista, se houver;
        // senão, pelo nome da vista.
        public static string SiglaDe(View v)
        {
            if (v == null) return null;

            // A marker that cannot be read is treated as absent, and the view name decides
            // instead.
            try
            {
                var m = Artemis.Shared.MarcadorVistaRaltaTix.Ler(v);
                if (m != null && !string.IsNullOrWhiteSpace(m.Disciplina))
                {
                    var disc = DisciplinasVista.Por(m.Disciplina);
                    if (disc != null) return disc.Sigla;
                }
            }
            catch { }

            return SiglaDe(v.Name);
        }

        // Pelo nome: a disciplina cujo sufixo do nome de planta casa com o nome por substring
        // (sem acento, sem caixa), ficando com o mais longo.
        public static string SiglaDe(string nomeDaVista)
        {
            var nome = SemAcentos(nomeDaVista);
            if (nome.Length == 0) return null;

            string melhor = null;
            int melhorTam = 0;
            foreach (var d in DisciplinasVista.Todas())
            {
                var f = _SufixoDoPadrao(d.NomePlanta);
                // A pattern made only of placeholders leaves no suffix, and an empty suffix would
                // match every name.
                if (f.Length == 0) continue;
                // The longest suffix wins, so a discipline whose suffix contains another's is not
                // shadowed by the shorter one.
                if (nome.Contains(f) && f.Length > melhorTam) { melhor = d.Sigla; melhorTam = f.Length; }
            }
            if (melhor != null) return melhor;

            // termos fixos, quando nenhum nome de disciplina casou
            if (nome.Contains("sanitario") || nome.Contains("esgot")) return "ESG";
            // "hidr" already covers "hidraulic"; sewage is tested first so it takes precedence
            // when both appear.
            if (nome.Contains("hidraulic") || nome.Contains("hidr")) return "HID";
            return null;
        }

        public static bool TemPistaDeDisciplina(View v)
        {
            return SiglaDe(v) != null;
        }
        public static bool EhEsgoto(View v) { return SiglaDe(v) == "ESG"; }

        // O template da disciplina da vista, escolhido pela categoria (ViewType).
        public static string TemplatePreferido(View v)
        {
            if (v == null) return "";
            // A view with no recognised discipline gives "", not null.
            var disc = DisciplinasVista.Por(SiglaDe(v)); if (disc == null) return "";
            var vt = v.ViewType;
            if (vt == ViewType.FloorPlan || vt == ViewType.EngineeringPlan ||
                vt == ViewType.CeilingPlan || vt == ViewType.AreaPlan) return disc.TemplatePrancha;
            if (vt == ViewType.Elevation) return disc.TemplateElevacao;
            if (vt == ViewType.Section || vt == ViewType.Detail) return disc.TemplateCorte;
            if (vt == ViewType.ThreeD) return disc.Template3D;
            return "";
        }
    }
}
