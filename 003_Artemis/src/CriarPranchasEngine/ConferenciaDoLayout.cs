/*
 * Checks a layout package against the destination project's terms and returns a list of warnings.
 * Conferir walks the package items in order and, for each one, adds at most one warning based on
 * its type, then scans all of that item's parameters. _Cita, _PareceDocumento and _PareceQr are
 * the text tests it relies on, and _Curto shortens text quoted in the messages. No state is kept
 * between calls.
 */
namespace CriarPranchasEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Confere um Layout Limpo contra o projeto de DESTINO. Puro: recebe os textos do pacote e os termos do projeto, e
    /// devolve os avisos. Não conhece o Revit.
    ///
    /// O que esta conferência pega:
    /// - imagem solta ou dentro de legenda e vista de desenho (QR code é o caso);
    /// - texto, grupo de detalhe e parâmetro que citam termos deste projeto;
    /// - parâmetro com CPF ou CNPJ;
    /// - vista do modelo e tabela, que vão só como lugar e organização.
    /// </summary>
    public static class ConferenciaDoLayout
    {
        /// <summary>Termos do projeto que aparecem num texto (texto, grupo de detalhe e parâmetro de texto).</summary>
        private static bool _Cita(string texto, IEnumerable<string> termos, out string qual)
        {
            // qual stays null whenever the method returns false.
            qual = null;

            if (string.IsNullOrWhiteSpace(texto)) return false;

            // The first term in list order that appears wins. The match is a case-insensitive
            // substring search, so the term "Obra" also matches "Obras".
            foreach (string t in termos)
                if (texto.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) { qual = t; return true; }

            return false;
        }


        /// <summary>Parece CPF ou CNPJ. Valor que vai junto com o pacote, então aviso antes de exportar.</summary>
        private static bool _PareceDocumento(string v)
        {
            // Only punctuated forms match: a CPF as 123.456.789-01 or a CNPJ as
            // 12.345.678/0001-90. Bare digit runs are not flagged.
            return !string.IsNullOrEmpty(v) &&
                Regex.IsMatch(v, @"\b\d{3}\.\d{3}\.\d{3}-\d{2}\b|\b\d{2}\.\d{3}\.\d{3}/\d{4}-\d{2}\b");
        }


        private static bool _PareceQr(string nome)
        {
            // Padding with spaces and turning '-', '_' and '.' into spaces lets QR match only as a
            // whole word. For example, "logo_qr.png" becomes " LOGO QR PNG " and matches, while
            // "SQR.png" does not.
            string up = " " + (nome ?? "").ToUpperInvariant()
                .Replace("-", " ").Replace("_", " ").Replace(".", " ") + " ";

            return up.Contains(" QR ") || up.Contains(" QRCODE ");
        }


        public static List<AvisoDoLayout> Conferir(PacoteDeLayout p, IEnumerable<string> termosDoProjeto)
        {
            var avisos = new List<AvisoDoLayout>();
            // A null package yields an empty list rather than an exception.
            if (p == null) return avisos;

            // Terms are trimmed, and terms shorter than 3 characters are dropped, since they would
            // turn up inside almost any text. Duplicates are removed ignoring case.
            var termos = (termosDoProjeto ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t) && t.Trim().Length >= 3)
                .Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            foreach (ItemDoLayout it in p.Itens)
            {
                string qual;

                // Types without a case here (such as forms, sheet families and the title block)
                // get no type warning, but their parameters are still checked below.
                switch (it.Tipo)
                {
                    // Every image is warned about. The QR test only changes the wording and
                    // whether the suggestion is NaoLevar or Levar.
                    case TipoDeItemDoLayout.Imagem:
                        avisos.Add(new AvisoDoLayout
                        {
                            Item = it.Chave,
                            Gravidade = GravidadeDoAviso.Confirmar,
                            Texto = _PareceQr(it.Nome)
                                ? "\"" + it.Nome + "\" parece QR code: em outro projeto ele abre o modelo deste."
                                : "A imagem \"" + it.Nome + "\" vai como está: pode ser deste projeto.",
                            Sugestao = _PareceQr(it.Nome) ? DestinoDoItem.NaoLevar : DestinoDoItem.Levar
                        });
                        break;

                    case TipoDeItemDoLayout.VistaDeModelo:
                        avisos.Add(new AvisoDoLayout
                        {
                            Item = it.Chave,
                            Gravidade = GravidadeDoAviso.Informa,
                            Sugestao = DestinoDoItem.Levar,
                            Texto = "\"" + it.Nome + "\" é vista do modelo: em outro projeto fica a área pronta para " +
                                "receber outra vista, com o título no lugar."
                        });
                        break;

                    case TipoDeItemDoLayout.Legenda:
                    case TipoDeItemDoLayout.VistaDeDesenho:
                        // A warning appears only if the item has images inside it. The suggestion
                        // becomes NaoLevar when the item's own name or any embedded image name
                        // looks like a QR code.
                        if (it.ImagensDentro.Count > 0)
                            avisos.Add(new AvisoDoLayout
                            {
                                Item = it.Chave,
                                Gravidade = GravidadeDoAviso.Confirmar,
                                Sugestao = (_PareceQr(it.Nome) || it.ImagensDentro.Any(_PareceQr))
                                    ? DestinoDoItem.NaoLevar : DestinoDoItem.Levar,
                                Texto = "\"" + it.Nome + "\" tem imagem dentro (" +
                                    string.Join(", ", it.ImagensDentro.Select(_Curto)) + "): pode ser QR code ou logo " +
                                    "deste projeto."
                            });
                        break;

                    case TipoDeItemDoLayout.Tabela:
                        avisos.Add(new AvisoDoLayout
                        {
                            Item = it.Chave,
                            Gravidade = GravidadeDoAviso.Informa,
                            Sugestao = DestinoDoItem.Levar,
                            Texto = "A tabela \"" + it.Nome + "\" leva a organização: os valores vêm do outro projeto."
                        });
                        break;

                    case TipoDeItemDoLayout.GrupoDeDetalhe:
                        // A group is flagged only when its text cites a project term, and the
                        // suggestion is to take it but review it.
                        if (_Cita(it.Texto, termos, out qual))
                            avisos.Add(new AvisoDoLayout
                            {
                                Item = it.Chave,
                                Gravidade = GravidadeDoAviso.Confirmar,
                                Sugestao = DestinoDoItem.LevarComRevisar,
                                Texto = "O grupo \"" + it.Nome + "\" tem texto que cita \"" + qual + "\", deste projeto."
                            });
                        break;

                    case TipoDeItemDoLayout.Texto:
                        // The quoted text goes through _Curto, so a long note appears as its first
                        // 57 characters followed by "...".
                        if (_Cita(it.Texto, termos, out qual))
                            avisos.Add(new AvisoDoLayout
                            {
                                Item = it.Chave,
                                Gravidade = GravidadeDoAviso.Confirmar,
                                Sugestao = DestinoDoItem.LevarComRevisar,
                                Texto = "O texto cita \"" + qual + "\", deste projeto: \"" + _Curto(it.Texto) + "\"."
                            });
                        break;
                }

                // Parâmetro com documento ou que cita o projeto.
                foreach (ParametroDoLayout q in it.Parametros)
                {
                    // Parameter warnings keep the item's current Destino as the suggestion, so
                    // they do not override a choice already made.
                    string v = q.Valor;

                    if (_PareceDocumento(v))
                    {
                        avisos.Add(new AvisoDoLayout
                        {
                            Item = it.Chave,
                            Parametro = q.Nome,
                            Gravidade = GravidadeDoAviso.Confirmar,
                            Sugestao = it.Destino,
                            Texto = "\"" + q.Nome + "\" tem um documento pessoal ou da empresa: pense antes de " +
                                "exportar este layout."
                        });
                        // A value that looks like a document is reported once. The term check is
                        // skipped so the same parameter is not warned twice.
                        continue;
                    }

                    if (_Cita(v, termos, out qual))
                        avisos.Add(new AvisoDoLayout
                        {
                            Item = it.Chave,
                            Parametro = q.Nome,
                            Gravidade = GravidadeDoAviso.Confirmar,
                            Sugestao = it.Destino,
                            Texto = "\"" + q.Nome + "\" em \"" + it.Nome + "\" está com \"" + _Curto(v) +
                                "\", deste projeto."
                        });
                }
            }

            // Warnings follow item order, and within an item, the type warning comes before any
            // parameter warnings.
            return avisos;
        }


        private static string _Curto(string s)
        {
            // Line breaks become spaces so the quoted text stays on one line inside the message.
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // The result is never longer than 60 characters. A 100-character text becomes its
            // first 57 characters plus "...".
            return s.Length > 60 ? s.Substring(0, 57) + "..." : s;
        }
    }
}
