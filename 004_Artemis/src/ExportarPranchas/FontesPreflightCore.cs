/*
 * Holds plain data types and Revit-free logic that turn a list of used fonts into user warnings.
 * Avaliar walks the entries and emits one missing-font warning per distinct trimmed name, compared
 * without regard to case. It also emits at most one notice, when PDF is included, for a bold entry
 * whose name contains a fixed family name. VerificadorDeInstaladas turns any family-listing
 * function into the predicate that Avaliar takes. It returns null when no names are available,
 * which Avaliar reads as "assume installed".
 */
using System;
using System.Collections.Generic;

namespace ExportarPranchas
{
    public class FonteUsada
    {
        public string Nome;
        public bool Negrito;
        public string OrigemTipo;
        public string Categoria;
    }

    public class AvisoFonte
    {
        public TipoAvisoFonte Tipo;
        public string Mensagem;
    }

    public static class FontesPreflightCore
    {
        public static List<AvisoFonte> Avaliar(IEnumerable<FonteUsada> usadas, Func<string, bool> fontInstalada, bool incluiPdf = true)
        {
            List<AvisoFonte> avisos = new List<AvisoFonte>();
            // A null input gives an empty list.
            if (usadas == null) return avisos;

            // Case-insensitive comparison means "arial" and "Arial" are reported once. The
            // Categoria and OrigemTipo of the first missing occurrence go into the message.
            HashSet<string> relatadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool avisouBahnschrift = false;

            foreach (FonteUsada u in usadas)
            {
                if (u == null || string.IsNullOrWhiteSpace(u.Nome)) continue;
                string nome = u.Nome.Trim();

                // A missing predicate, or one that throws, counts the font as installed, so
                // uncertainty never produces a missing-font warning.
                bool instalada = true;
                if (fontInstalada != null)
                {
                    try { instalada = fontInstalada(nome); }
                    catch { instalada = true; }
                }
                // Add is evaluated only when the font is missing, so installed names never enter
                // the set. It returns false on repeats, which suppresses duplicates.
                if (!instalada && relatadas.Add(nome))
                {
                    avisos.Add(new AvisoFonte
                    {
                        Tipo = TipoAvisoFonte.FonteAusente,
                        Mensagem = "A fonte \"" + nome + "\" não está instalada neste computador: "
                                   + (u.Categoria ?? "Texto") + " \"" + (u.OrigemTipo ?? "?") + "\" "
                                   + "sairia em Arial nos arquivos exportados."
                    });
                }

                // The flag limits this notice to the first qualifying entry, and only when PDF
                // output is included.
                if (incluiPdf && !avisouBahnschrift && u.Negrito &&
                    nome.IndexOf("Bahnschrift", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    avisouBahnschrift = true;
                    avisos.Add(new AvisoFonte
                    {
                        Tipo = TipoAvisoFonte.BahnschriftNegrito,
                        Mensagem = "Bahnschrift em negrito: no PDF o negrito sai mais fino que na tela. "
                                   + "O RaltaTix engrossa esse texto no PDF depois de exportar; fica "
                                   + "próximo da tela, não idêntico. Posição e tamanho não mudam."
                    });
                }
            }
            return avisos;
        }

        public static Func<string, bool> VerificadorDeInstaladas(Func<IEnumerable<string>> listarFamilias)
        {
            if (listarFamilias == null) return null;
            try
            {
                HashSet<string> familias = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A null result from the lister is treated as an empty sequence, and blank names
                // are skipped.
                foreach (string f in listarFamilias() ?? System.Linq.Enumerable.Empty<string>())
                    if (!string.IsNullOrWhiteSpace(f)) familias.Add(f.Trim());
                // An empty set returns null instead of a predicate that would reject every font
                // and flag all of them as missing.
                if (familias.Count == 0) return null;
                // The returned closure keeps the set and trims the queried name. A null name
                // counts as not installed.
                return nome => nome != null && familias.Contains(nome.Trim());
            }
            catch { return null; }
        }
    }
}
