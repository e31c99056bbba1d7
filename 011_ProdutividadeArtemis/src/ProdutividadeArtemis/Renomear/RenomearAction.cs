/*
 * Reads and writes one chosen text of a view or sheet and fills a name template from the view's
 * own data. Renomear drives the other methods: for each view, Aplicar builds the new text, Ler
 * gives the current one to compare with, and only values that differ are written, inside a
 * transaction the caller has already started.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ProdutividadeArtemis.Renomear
{
    /// <summary>Renomeia vistas e pranchas por um template com placeholders: {nome} (valor atual do campo),
    /// {n} (sequência), {nivel}, {escala} e {numero} (número da prancha). A transação fica a cargo de quem chama.</summary>
    public static class RenomearAction
    {
        public static bool EhDePrancha(AlvoRenomeacao alvo) => alvo == AlvoRenomeacao.NomePrancha || alvo == AlvoRenomeacao.NumeroPrancha;

        /// <summary>
        /// A missing parameter, or a non-sheet read as NumeroPrancha, gives an empty string; view
        /// names and sheet names both come from Name.
        /// </summary>
        public static string Ler(View v, AlvoRenomeacao alvo)
        {
            switch (alvo)
            {
                case AlvoRenomeacao.TituloNoCarimbo: return v.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.AsString() ?? "";
                case AlvoRenomeacao.DetalheNaPrancha: return v.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.AsString() ?? "";
                case AlvoRenomeacao.NumeroPrancha: return (v as ViewSheet)?.SheetNumber ?? "";
                default: return v.Name;
            }
        }

        public static string Aplicar(string template, View v, AlvoRenomeacao alvo, int n)
        {
            // Replacements run in sequence, so text brought in by an earlier one is also scanned
            // by the later ones. For a sheet A101 at scale 50 with n 3, the template "{numero}-{n}
            // {escala}" gives "A101-3 1:50".
            return template.Replace("{nome}", Ler(v, alvo)).Replace("{n}", n.ToString())
                .Replace("{nivel}", v.GenLevel?.Name ?? "").Replace("{escala}", "1:" + v.Scale)
                .Replace("{numero}", (v as ViewSheet)?.SheetNumber ?? "");
        }

        /// <summary>Devolve quantos mudaram; {n} começa em 'inicio' e segue a ordem da lista.</summary>
        public static int Renomear(List<View> vistas, AlvoRenomeacao alvo, string template, int inicio = 1)
        {
            int mudados = 0, n = inicio;
            foreach (View v in vistas)
            {
                // n advances before any skip, so each view's number is its list position plus
                // inicio, even when earlier views were left untouched.
                string novo = Aplicar(template, v, alvo, n++);
                // An unchanged value is neither written nor counted.
                if (novo == Ler(v, alvo)) continue;
                switch (alvo)
                {
                    case AlvoRenomeacao.TituloNoCarimbo:
                        if (v.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.Set(novo) != true) continue;
                        break;
                    case AlvoRenomeacao.DetalheNaPrancha:
                        if (v.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.Set(novo) != true) continue;
                        break;
                    case AlvoRenomeacao.NumeroPrancha:
                        if (!(v is ViewSheet folha)) continue;
                        folha.SheetNumber = novo;
                        break;
                    default:
                        v.Name = novo;
                        break;
                }
                mudados++;
            }
            return mudados;
        }
    }
}
