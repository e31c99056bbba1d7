/*
 * Turns a whole sheet layout into pipe-separated text lines and rebuilds it from them, and saves
 * and loads that text as one file in a folder. The layout covers items with their embedded images
 * and parameters, tables with columns, filters, sort orders and shared parameters, area stamps and
 * links. Escrever writes a version line, one PACOTE header, each owner followed by its child
 * lines, and a closing END. Ler walks the lines in order and attaches each child line to an owner
 * that has already been read, by key. Gravar and LerDaPasta wrap these with disk access: a
 * temp-file swap on write, and null on any read failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CriarPranchasEngine
{
    // =======================================================================
    //  Pacote de layout
    //
    //  Uma prancha inteira — o que foi posto em cada item, onde está cada
    //  coisa, quais parâmetros de cada item são arquitetura, as tabelas que
    //  acompanham — num único arquivo de texto UTF-8 na pasta do pacote.
    //
    //  Não é XML: o projeto só usa texto, um por linha, e este acompanha o
    //  mesmo estilo. É texto porque revisão é o que importa de verdade
    //  aqui: o pacote entra em `.git`, o arquiteto lê o `git diff` antes
    //  de mandar mudar uma janela, e um diff de linhas vira uma pergunta
    //  legível. Um XML desfigura no `diff` justamente do jeito que mais
    //  confunde.
    //
    //  Layout do arquivo
    //  -----------------
    //      V|<versão>
    //      PACOTE|<id>|<nome>|<projeto de origem>|<ano do Revit>|<criado em>
    //            |<largura da folha mm>|<altura da folha mm>|<folha de origem>
    //      ITEM|<chave>|<tipo>|<nome>|<x mm>|<y mm>|<w mm>|<h mm>|<arquivo da imagem>
    //          |<destino>|<família>|<tipo da família>|<texto>|<tipo de área>
    //          |<x título relativo>|<y>|<título fixo 0/1>|<tipo de título>
    //          |<id no pacote>|<mostra título 0/1>
    //      DENTRO|<chave do item>|<arquivo da imagem>
    //      PARAM|<chave do item>|<parâmetro>|<valor>|<leva 0/1>
    //      TAB|<item>|<nome>|<categoria>|<itemizada 0/1>
    //      COL|<item>|<campo>|<cabeçalho>|<parâmetro id>|<largura mm>|<oculta 0/1>
    //      FILTRO|<item>|<filtro>
    //      ORDEM|<item>|<ordem>
    //      PTAB|<item>|<nome>|<guid>|<tipoDeDado>|<grupo>|<porInstancia 0/1>
    //         |<categorias sep.por ;>
    //      AREA|<item>|<x mm>|<y mm>|<w mm>|<h mm>|<texto>|<graus>
    //      ELO|<filho>|<alvo>|<ponto filho>|<ponto alvo>|<eixos>|<espaço x mm>|<espaço y mm>
    //      END
    //
    //  Campos de texto passam por `E`/`U` (barra invertida, `|`,
    //  quebra de linha): um nome com `|` não pode partir a linha.
    // =======================================================================
    public sealed class PacoteDeLayout
    {
        /// <summary>
        /// Ler accepts only versions from 1 up to this value, so a file stamped with a higher
        /// number loads as null.
        /// </summary>
        public const int VERSAO = 1;
        public const string ARQUIVO = "layout.txt";

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and the first 12 are kept. Ler
        /// replaces this value with the one stored in the PACOTE line.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N").Substring(0, 12);
        public string Nome = "";
        public string ProjetoDeOrigem = "";
        public int AnoRevit;
        public string FolhaDeOrigem = "";
        public string CriadoEm = "";
        /// <summary>
        /// Ler falls back to these same two sizes when the header's width or height field is
        /// missing or won't parse.
        /// </summary>
        public double FolhaWMm = 841;
        public double FolhaHMm = 594;

        public List<ItemDoLayout> Itens = new List<ItemDoLayout>();
        public List<DefinicaoDeTabela> Tabelas = new List<DefinicaoDeTabela>();
        public List<CarimboDeArea> Areas = new List<CarimboDeArea>();
        public List<AssociacaoDoLayout> Associacoes = new List<AssociacaoDoLayout>();

        /// <summary>
        /// Every number is written and parsed with this culture, so the decimal separator is always
        /// '.' whatever the machine's locale, and a file written on one machine reads the same on
        /// another.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ----------------------------------------------------------------
        //  Escrita
        // ----------------------------------------------------------------
        private static string D(double v) { return v.ToString("0.###", Inv); }
        /// <summary>
        /// Readers don't all treat these flags alike. Levar, Itemizada and PorInstancia count
        /// anything but "0" as true, while TituloFixo and Oculta need exactly "1", so a missing
        /// field gives true for the first group and false for the second.
        /// </summary>
        private static string B(bool v) { return v ? "1" : "0"; }

        // `\`, `|` e quebra de linha escapados — campos de texto livre
        // (nome, título, filtro) podem trazer qualquer um dos três.
        private static string E(string s)
        {
            // Backslash is escaped first; otherwise the backslashes added for `|` and line breaks
            // would be doubled again. For example, "a|b" becomes "a\pb" and "a\b" becomes "a\\b".
            // Null is written as an empty field.
            return (s ?? "").Replace("\\", "\\\\").Replace("|", "\\p").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Reverses E in one left-to-right pass. A backslash followed by p, r or n yields `|`, CR
        /// or LF, and any other character after a backslash is kept as itself, so "\\" yields one
        /// backslash. Text without a backslash is returned untouched.
        /// </summary>
        private static string U(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('\\') < 0) return s ?? "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone backslash at the very end has nothing to pair with, so it is kept
                // literally; this also keeps s[++i] in range.
                if (c != '\\' || i == s.Length - 1) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'p' ? '|' : n == 'r' ? '\r' : n == 'n' ? '\n' : n);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns field i as a double, or padrao when the field is absent or won't parse. For
        /// example, "12.5" gives 12.5, while "" or "abc" gives padrao.
        /// </summary>
        private static double N(string[] c, int i, double padrao = 0)
        {
            double v;
            return c.Length > i && double.TryParse(c[i], NumberStyles.Float, Inv, out v) ? v : padrao;
        }

        /// <summary>
        /// A missing field yields "" instead of throwing, so a line with fewer fields than expected
        /// still loads with empty texts.
        /// </summary>
        private static string T(string[] c, int i) { return c.Length > i ? U(c[i]) : ""; }

        /// <summary>
        /// Ler looks children up only among owners it has already read, so the order here is
        /// required: each ITEM comes before its DENTRO and PARAM lines, and each TAB before its
        /// COL, FILTRO, ORDEM and PTAB lines.
        /// </summary>
        public List<string> Escrever()
        {
            var L = new List<string>();
            L.Add("V|" + VERSAO);

            // Field positions 1 to 8 here must match the indexes Ler reads in its PACOTE case.
            L.Add(string.Join("|", "PACOTE",
                E(Id), E(Nome), E(ProjetoDeOrigem), AnoRevit.ToString(Inv),
                E(CriadoEm), D(FolhaWMm), D(FolhaHMm), E(FolhaDeOrigem)));

            foreach (var it in Itens)
            {
                // Enums are written by name and parsed back by name. Positions 1 to 19 must stay
                // aligned with the indexes in Ler's ITEM case, and any new field goes at the end
                // so shorter lines keep their meaning.
                L.Add(string.Join("|", "ITEM",
                    E(it.Chave), it.Tipo.ToString(), E(it.Nome),
                    D(it.XMm), D(it.YMm), D(it.WMm), D(it.HMm), E(it.Imagem),
                    it.Destino.ToString(), E(it.Familia), E(it.TipoFamilia), E(it.Texto),
                    E(it.TipoDeArea),
                    D(it.TituloRelXMm), D(it.TituloRelYMm), B(it.TituloFixo), E(it.TipoDeTitulo),
                    it.IdNoPacote.ToString(Inv), it.MostrarTitulo.ToString(Inv)));
                // Child lines carry only the item's Chave. On reading they attach to the first
                // item with that key, so items sharing a key send all their children to the first
                // of them.
                foreach (var dentro in it.ImagensDentro)
                    L.Add(string.Join("|", "DENTRO", E(it.Chave), E(dentro)));
                foreach (var p in it.Parametros)
                    L.Add(string.Join("|", "PARAM", E(it.Chave), E(p.Nome), E(p.Valor), B(p.Levar)));
            }
            foreach (var t in Tabelas)
            {
                L.Add(string.Join("|", "TAB",
                    E(t.Item), E(t.Nome), E(t.Categoria), B(t.Itemizada)));
                foreach (var c in t.Colunas)
                    L.Add(string.Join("|", "COL",
                        E(t.Item), E(c.Campo), E(c.Cabecalho), E(c.ParametroId),
                        D(c.LarguraMm), B(c.Oculta)));
                foreach (var f in t.Filtros) L.Add(string.Join("|", "FILTRO", E(t.Item), E(f)));
                foreach (var o in t.Ordens) L.Add(string.Join("|", "ORDEM", E(t.Item), E(o)));
                // Categories are joined with ';' and then escaped as a single field. Ler splits
                // them on ';' and drops empty entries, so an empty list comes back empty.
                foreach (var pt in t.Parametros)
                    L.Add(string.Join("|", "PTAB", E(t.Item), E(pt.Nome), E(pt.Guid), E(pt.TipoDeDado),
                        E(pt.Grupo), B(pt.PorInstancia), E(string.Join(";", pt.Categorias))));
            }
            foreach (var a in Areas)
                L.Add(string.Join("|", "AREA",
                    E(a.Item), D(a.XMm), D(a.YMm), D(a.WMm), D(a.HMm), E(a.Texto), D(a.Graus)));
            foreach (var e in Associacoes)
                L.Add(string.Join("|", "ELO",
                    E(e.Filho), E(e.Alvo), e.PontoFilho.ToString(Inv), e.PontoAlvo.ToString(Inv),
                    E(e.Eixos), D(e.EspacoX), D(e.EspacoY)));

            // Ler requires this as the last line and rejects the file without it, which is how a
            // cut-off write is detected.
            L.Add("END");
            return L;
        }

        /// <summary>
        /// Returns null for null input, fewer than two lines, a bad or out-of-range version, a
        /// missing END, no PACOTE line at all, or an ITEM that appears before PACOTE. Line kinds it
        /// doesn't know are ignored.
        /// </summary>
        public static PacoteDeLayout Ler(IEnumerable<string> linhas)
        {
            if (linhas == null) return null;
            var L = new List<string>(linhas);
            if (L.Count < 2 || !L[0].StartsWith("V|", StringComparison.Ordinal)) return null;
            int versao;
            // For the line "V|1", Substring(2) leaves "1".
            if (!int.TryParse(L[0].Substring(2), NumberStyles.Integer, Inv, out versao)
                || versao < 1 || versao > VERSAO) return null;
            // Sem `END` o arquivo veio truncado — não é um pacote inteiro.
            if (L[L.Count - 1] != "END") return null;

            PacoteDeLayout P = null;
            foreach (var linha in L)
            {
                // Splitting on raw `|` is sound because E escaped every literal pipe; T then
                // unescapes each field on its own.
                var c = linha.Split('|');
                // The V and END lines match no case and pass through unchanged. A second PACOTE
                // line would start a new package and drop everything read before it.
                switch (c[0])
                {
                    case "PACOTE":
                        // AnoRevit goes through the double parser and is cast to int, so a stored
                        // "2024.7" would become 2024.
                        P = new PacoteDeLayout
                        {
                            Id = T(c, 1), Nome = T(c, 2), ProjetoDeOrigem = T(c, 3),
                            AnoRevit = (int)N(c, 4), CriadoEm = T(c, 5),
                            FolhaWMm = N(c, 6, 841),
                            FolhaHMm = N(c, 7, 594),
                            FolhaDeOrigem = T(c, 8)
                        };
                        break;

                    case "ITEM":
                        // An ITEM before the header aborts the whole read, while the other child
                        // kinds are just skipped when no header has been seen.
                        if (P == null) return null;
                        TipoDeItemDoLayout tipo;
                        // An unknown item type skips the line. Its DENTRO and PARAM lines then
                        // find no owner and are dropped as well.
                        if (!Enum.TryParse(T(c, 2), out tipo)) break;
                        DestinoDoItem dest;
                        if (!Enum.TryParse(T(c, 9), out dest)) dest = DestinoDoItem.Levar;
                        // When their fields are absent, IdNoPacote defaults to -1 and
                        // MostrarTitulo to 1.
                        P.Itens.Add(new ItemDoLayout
                        {
                            Chave = T(c, 1), Tipo = tipo, Nome = T(c, 3),
                            XMm = N(c, 4), YMm = N(c, 5), WMm = N(c, 6), HMm = N(c, 7),
                            Imagem = T(c, 8), Destino = dest,
                            Familia = T(c, 10), TipoFamilia = T(c, 11), Texto = T(c, 12),
                            TipoDeArea = T(c, 13),
                            TituloRelXMm = N(c, 14), TituloRelYMm = N(c, 15),
                            TituloFixo = T(c, 16) == "1", TipoDeTitulo = T(c, 17),
                            IdNoPacote = (long)N(c, 18, -1),
                            MostrarTitulo = (int)N(c, 19, 1)
                        });
                        break;

                    case "DENTRO":
                        if (P == null) break;
                        {
                            // A linear search for each child line, matching on Chave; a line whose
                            // owner isn't found is silently discarded.
                            var dono = P.Itens.Find(i => i.Chave == T(c, 1));
                            if (dono != null) dono.ImagensDentro.Add(T(c, 2));
                        }
                        break;

                    case "PARAM":
                        if (P == null) break;
                        {
                            var dono = P.Itens.Find(i => i.Chave == T(c, 1));
                            // Levar is true for any value other than "0", including an empty or
                            // missing field.
                            if (dono != null)
                                dono.Parametros.Add(new ParametroDoLayout
                                {
                                    Nome = T(c, 2), Valor = T(c, 3), Levar = T(c, 4) != "0"
                                });
                        }
                        break;

                    case "TAB":
                        if (P == null) break;
                        P.Tabelas.Add(new DefinicaoDeTabela
                        {
                            Item = T(c, 1), Nome = T(c, 2), Categoria = T(c, 3), Itemizada = T(c, 4) != "0"
                        });
                        break;

                    case "COL":
                        if (P == null) break;
                        {
                            // Tables are matched by their Item field, and the first table with
                            // that value receives every COL, FILTRO, ORDEM and PTAB line for it.
                            var dono = P.Tabelas.Find(t => t.Item == T(c, 1));
                            if (dono != null)
                                dono.Colunas.Add(new ColunaDaTabela
                                {
                                    Campo = T(c, 2), Cabecalho = T(c, 3), ParametroId = T(c, 4),
                                    LarguraMm = N(c, 5), Oculta = T(c, 6) == "1"
                                });
                        }
                        break;

                    case "FILTRO":
                        if (P == null) break;
                        {
                            var dono = P.Tabelas.Find(t => t.Item == T(c, 1));
                            if (dono != null) dono.Filtros.Add(T(c, 2));
                        }
                        break;

                    case "ORDEM":
                        if (P == null) break;
                        {
                            var dono = P.Tabelas.Find(t => t.Item == T(c, 1));
                            if (dono != null) dono.Ordens.Add(T(c, 2));
                        }
                        break;

                    case "PTAB":
                        if (P == null) break;
                        {
                            var dono = P.Tabelas.Find(t => t.Item == T(c, 1));
                            // The categories field is unescaped before being split on ';', which
                            // reverses what Escrever does.
                            if (dono != null)
                                dono.Parametros.Add(new ParametroDaTabela
                                {
                                    Nome = T(c, 2), Guid = T(c, 3), TipoDeDado = T(c, 4),
                                    Grupo = T(c, 5), PorInstancia = T(c, 6) != "0",
                                    Categorias = new List<string>(
                                        T(c, 7).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                                });
                        }
                        break;

                    case "AREA":
                        if (P == null) break;
                        // A missing or unparsable angle defaults to 35.
                        P.Areas.Add(new CarimboDeArea
                        {
                            Item = T(c, 1), XMm = N(c, 2), YMm = N(c, 3), WMm = N(c, 4), HMm = N(c, 5),
                            Texto = T(c, 6), Graus = N(c, 7, 35)
                        });
                        break;

                    case "ELO":
                        // Links are stored exactly as read; the item names they reference are not
                        // checked against Itens here.
                        if (P != null)
                            P.Associacoes.Add(new AssociacaoDoLayout
                            {
                                Filho = T(c, 1), Alvo = T(c, 2),
                                PontoFilho = (int)N(c, 3), PontoAlvo = (int)N(c, 4),
                                Eixos = T(c, 5), EspacoX = N(c, 6), EspacoY = N(c, 7)
                            });
                        break;
                }
            }
            return P;
        }

        // ----------------------------------------------------------------
        //  Disco — gravada por `.tmp` e promovida: uma queda não deixa o
        //  pacote pela metade.
        // ----------------------------------------------------------------
        public void Gravar(string pasta)
        {
            // Creates the folder if it is missing, and does nothing if it already exists.
            Directory.CreateDirectory(pasta);
            var caminho = Path.Combine(pasta, ARQUIVO);
            var tmp = caminho + ".tmp";
            // Written as UTF-8 without a BOM. Any .tmp file left from an interrupted write is
            // overwritten here.
            File.WriteAllLines(tmp, Escrever(), new UTF8Encoding(false));
            // File.Replace needs the destination to exist, hence the Move when this is the first
            // save. The null backup name means the previous file is not kept.
            if (File.Exists(caminho)) File.Replace(tmp, caminho, null);
            else File.Move(tmp, caminho);
        }

        /// <summary>
        /// Any exception, such as a bad path, denied access or a read error, becomes null, just
        /// like a missing file or invalid content, so a caller cannot tell these cases apart.
        /// </summary>
        public static PacoteDeLayout LerDaPasta(string pasta)
        {
            try
            {
                var caminho = Path.Combine(pasta, ARQUIVO);
                return File.Exists(caminho) ? Ler(File.ReadAllLines(caminho, Encoding.UTF8)) : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// A warning about one item, or about one of its parameters, with a severity, a message and a
    /// suggested destination for the item.
    /// </summary>
    public sealed class AvisoDoLayout
    {
        public GravidadeDoAviso Gravidade;
        public string Item = "";
        // Que parâmetro quebrou o aceite — vazio quando o aviso é do item em si.
        public string Parametro = "";
        public string Texto = "";
        // O que se faz por padrão com o problema; o arquiteto pode
        // decidir diferente.
        public DestinoDoItem Sugestao;
    }
}
