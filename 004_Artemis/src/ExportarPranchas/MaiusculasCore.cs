/*
 * Finds runs of formatted text that carry an all-caps attribute but are stored in lowercase, and
 * plans replacing them with their pt-BR uppercase form while keeping each run's bold, italic,
 * underline, superscript and subscript. AcharTrocas splits the text into paragraphs and
 * control-free runs, queries attributes through a caller callback, bisects runs whose attributes
 * are mixed, and merges adjacent accepted runs. Planejar captures text, paragraphs and
 * replacements from one ITextoFormatado snapshot. Executar applies that plan, checks the text,
 * paragraph formats and attributes, and then saves, retries the clean paragraphs on a reopened
 * copy, or skips the note. The other helpers decide which notes may be changed in a shared
 * project, build deduplicated warnings, and wrap an export in a temporary group that must be
 * confirmed undone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExportarPranchas
{
    public static class MaiusculasCore
    {
        /// <summary>
        /// Reason reported when applying the replacements would change paragraph formatting;
        /// Executar sometimes adds a suffix saying the whole text was left as it was.
        /// </summary>
        public const string MOTIVO_PARAGRAFO = "a troca mexeria na formatação de parágrafo (lista/recuo/número inicial)";

        /// <summary>
        /// MotivoNoCentral returns this value, and DecidirNotas compares against it to count such
        /// notes per sheet instead of warning once per note.
        /// </summary>
        public const string MOTIVO_DO_CENTRAL = "pertence ao arquivo central (projeto compartilhado)";

        /// <summary>
        /// Appended to every message from MensagemGrupoNaoDesfeito.
        /// </summary>
        public const string FECHE_SEM_SALVAR = "Feche o projeto SEM salvar e reabra.";

        /// <summary>
        /// Positions passed to obterAtributos are indices into textoOriginal, so the callback must
        /// use the same indexing. An empty text or a null callback yields an empty list.
        /// </summary>
        public static System.Collections.Generic.List<TrocaTrecho> AcharTrocas(string textoOriginal, System.Func<int, int, AtributosTrecho> obterAtributos)
        {
            System.Collections.Generic.List<TrocaTrecho> aceitos = new System.Collections.Generic.List<TrocaTrecho>();
            if (string.IsNullOrEmpty(textoOriginal) || obterAtributos == null)
            {
                return aceitos;
            }

            // Runs are processed per paragraph so each replacement records its paragraph index,
            // which Executar uses to group checks and skips.
            System.Collections.Generic.List<TrechoParagrafo> paragrafos = Paragrafos(textoOriginal);
            for (int iParagrafo = 0; iParagrafo < paragrafos.Count; iParagrafo++)
            {
                int p = paragrafos[iParagrafo].Inicio;
                int fim = p + paragrafos[iParagrafo].Tamanho;
                // Skips control characters, then takes the longest run without them. For example,
                // "ab\tcd" gives the runs "ab" and "cd", each handled separately. Control
                // characters are never queried or replaced.
                while (p < fim)
                {
                    while (p < fim && char.IsControl(textoOriginal[p]))
                    {
                        p++;
                    }
                    int e = p;
                    while (e < fim && !char.IsControl(textoOriginal[e]))
                    {
                        e++;
                    }
                    if (e > p)
                    {
                        _Processar(textoOriginal, obterAtributos, p, e - p, iParagrafo, aceitos);
                    }
                    p = e;
                }
            }
            // Accepted runs arrive in ascending position order, which the merge below depends on.
            return _JuntarVizinhas(aceitos);
        }

        // mesmo paragrafo, colados, mesmo formato: vira uma faixa so
        private static System.Collections.Generic.List<TrocaTrecho> _JuntarVizinhas(System.Collections.Generic.List<TrocaTrecho> l)
        {
            // Each run merges only with the last output item. Example: runs at 3 with length 2
            // ("ab") and at 5 with length 2 ("cd"), in the same paragraph with the same flags,
            // become one run at 3 with length 4, Original "abcd".
            System.Collections.Generic.List<TrocaTrecho> o = new System.Collections.Generic.List<TrocaTrecho>();
            foreach (TrocaTrecho t in l)
            {
                if (o.Count > 0)
                {
                    TrocaTrecho u = o[o.Count - 1];
                    if (u.Paragrafo == t.Paragrafo && u.Inicio + u.Tamanho == t.Inicio && u.Negrito == t.Negrito && u.Italico == t.Italico && u.Sublinhado == t.Sublinhado && u.Sobrescrito == t.Sobrescrito && u.Subscrito == t.Subscrito)
                    {
                        u.Tamanho += t.Tamanho;
                        u.Original += t.Original;
                        u.Maiusculo += t.Maiusculo;
                        o[o.Count - 1] = u;
                        continue;
                    }
                }
                o.Add(t);
            }
            return o;
        }

        /// <summary>
        /// Splits on '\r' only; a '\n' stays inside its paragraph. Tamanho excludes the '\r' and
        /// TamanhoComFim includes it. Example: "ab\rcd" gives {0,2,3} and {3,2,2}. A trailing '\r'
        /// adds no empty final paragraph, and "\r\r" gives {0,0,1} and {1,0,1}.
        /// </summary>
        public static System.Collections.Generic.List<TrechoParagrafo> Paragrafos(string texto)
        {
            System.Collections.Generic.List<TrechoParagrafo> l = new System.Collections.Generic.List<TrechoParagrafo>();
            if (string.IsNullOrEmpty(texto))
            {
                return l;
            }
            int inicio = 0;
            for (int i = 0; i < texto.Length; i++)
            {
                if (texto[i] == '\r')
                {
                    l.Add(new TrechoParagrafo { Inicio = inicio, Tamanho = i - inicio, TamanhoComFim = i - inicio + 1 });
                    inicio = i + 1;
                }
            }
            if (inicio < texto.Length)
            {
                l.Add(new TrechoParagrafo { Inicio = inicio, Tamanho = texto.Length - inicio, TamanhoComFim = texto.Length - inicio });
            }
            return l;
        }

        /// <summary>
        /// Queries the whole range first. Status Nenhum drops it; a mixed caps or style status
        /// splits it into halves, recursively, until each piece is uniform. Example: a length-5
        /// range with mixed bold is retried as lengths 2 and 3. A single mixed character is
        /// dropped.
        /// </summary>
        private static void _Processar(string texto, System.Func<int, int, AtributosTrecho> obterAtributos, int inicio, int tamanho, int paragrafo, System.Collections.Generic.List<TrocaTrecho> trocas)
        {
            if (tamanho <= 0)
            {
                return;
            }
            AtributosTrecho a = obterAtributos(inicio, tamanho);
            if (a.AllCaps == StatusTrecho.Nenhum)
            {
                return;
            }
            if (a.AllCaps == StatusTrecho.Misto || a.Negrito == StatusTrecho.Misto || a.Italico == StatusTrecho.Misto || a.Sublinhado == StatusTrecho.Misto || a.Sobrescrito == StatusTrecho.Misto || a.Subscrito == StatusTrecho.Misto)
            {
                if (tamanho == 1)
                {
                    return;
                }
                int meio = tamanho / 2;
                _Processar(texto, obterAtributos, inicio, meio, paragrafo, trocas);
                _Processar(texto, obterAtributos, inicio + meio, tamanho - meio, paragrafo, trocas);
                return;
            }
            string original = texto.Substring(inicio, tamanho);
            // Uses the pt-BR culture so the uppercase form follows that culture's casing rules.
            string trocado = original.ToUpper(_PtBr);
            if (trocado == original)
            {
                return;
            }
            // The replacement must keep the length, because later steps overwrite the same range
            // and copy characters at the same offsets; a different length would shift every later
            // position.
            if (trocado.Length != original.Length)
            {
                return;
            }
            trocas.Add(new TrocaTrecho
            {
                Inicio = inicio,
                Tamanho = tamanho,
                Paragrafo = paragrafo,
                Original = original,
                Maiusculo = trocado,
                Negrito = a.Negrito == StatusTrecho.Todos,
                Italico = a.Italico == StatusTrecho.Todos,
                Sublinhado = a.Sublinhado == StatusTrecho.Todos,
                Sobrescrito = a.Sobrescrito == StatusTrecho.Todos,
                Subscrito = a.Subscrito == StatusTrecho.Todos
            });
        }

        /// <summary>
        /// Paragraphs and replacements come from the same text snapshot, so their indices line up;
        /// a null TextoPlano is treated as "".
        /// </summary>
        public static PlanoDaNota Planejar(ITextoFormatado ft)
        {
            PlanoDaNota p = new PlanoDaNota();
            if (ft == null)
            {
                return p;
            }
            p.Texto = ft.TextoPlano() ?? "";
            p.Paragrafos = Paragrafos(p.Texto);
            p.Trocas = AcharTrocas(p.Texto, ft.Atributos);
            return p;
        }

        /// <summary>
        /// Returns an empty result with nothing done when there is no plan, no replacements, no ft
        /// or no gravar. Otherwise it applies the changes to ft. If no paragraph is dirty, it
        /// saves. If a dirty paragraph had no replacement, or reabrir is null, it skips the whole
        /// note. Otherwise it retries only the clean paragraphs on a fresh copy.
        /// </summary>
        public static ResultadoDaNota Executar(PlanoDaNota plano, ITextoFormatado ft, Func<ITextoFormatado> reabrir, Action<ITextoFormatado> gravar)
        {
            ResultadoDaNota r = new ResultadoDaNota();
            if (plano == null || plano.Trocas.Count == 0 || ft == null || gravar == null)
            {
                return r;
            }

            // The snapshot must be taken before _AplicarEConferir changes ft, since it serves both
            // to restore formats and to compare them.
            List<FormatoParagrafo?> antes = _FormatosDosParagrafos(ft, plano.Paragrafos);
            HashSet<int> comTroca = new HashSet<int>(plano.Trocas.Select(t => t.Paragrafo));
            HashSet<int> sujos = _AplicarEConferir(ft, plano, antes, comTroca);

            if (sujos.Count == 0)
            {
                gravar(ft);
                r.Gravou = true;
                r.TrocasAplicadas = plano.Trocas.Count;
                return r;
            }

            // Example: replacements in paragraphs {0,2} but dirty {1}; paragraph 1 was changed
            // without being edited, so nothing is kept.
            if (sujos.Any(p => !comTroca.Contains(p)) || reabrir == null)
            {
                r.NotaPulada = true;
                r.Motivo = MOTIVO_PARAGRAFO + " — texto inteiro deixado como está";
                return r;
            }

            // Example: comTroca {0,2} and sujos {2} give limpos {0}, and paragraph 2 is reported
            // as skipped.
            HashSet<int> limpos = new HashSet<int>(comTroca.Where(p => !sujos.Contains(p)));
            r.ParagrafosPulados.AddRange(sujos.OrderBy(p => p));
            r.Motivo = MOTIVO_PARAGRAFO;
            if (limpos.Count == 0)
            {
                r.NotaPulada = true;
                return r;
            }

            // ft already holds the failed edits, so the retry needs a copy whose text matches
            // plano.Texto; the planned offsets and the antes formats are reused on it.
            ITextoFormatado nova = reabrir();
            if (nova == null)
            {
                r.NotaPulada = true;
                return r;
            }

            if (_AplicarEConferir(nova, plano, antes, limpos).Count > 0)
            {
                r.NotaPulada = true;
                // When the retry also fails, every paragraph with a replacement is listed as
                // skipped.
                r.ParagrafosPulados = comTroca.OrderBy(p => p).ToList();
                r.Motivo = MOTIVO_PARAGRAFO + " — texto inteiro deixado como está";
                return r;
            }
            gravar(nova);
            r.Gravou = true;
            // Counts only the replacements that fall in the retried paragraphs.
            r.TrocasAplicadas = plano.Trocas.Count(t => limpos.Contains(t.Paragrafo));
            return r;
        }

        /// <summary>
        /// Null marks a paragraph with TamanhoComFim 0, which later comparisons skip.
        /// </summary>
        private static List<FormatoParagrafo?> _FormatosDosParagrafos(ITextoFormatado ft, List<TrechoParagrafo> pars)
        {
            List<FormatoParagrafo?> l = new List<FormatoParagrafo?>();
            foreach (TrechoParagrafo tp in pars)
            {
                l.Add(tp.TamanhoComFim > 0 ? ft.Paragrafo(tp.Inicio, tp.TamanhoComFim) : (FormatoParagrafo?)null);
            }
            return l;
        }

        /// <summary>
        /// Applies the replacements of the paragraphs in quais, then checks the result in several
        /// passes. It returns the indices of dirty paragraphs; ft stays modified whatever the
        /// outcome.
        /// </summary>
        private static HashSet<int> _AplicarEConferir(ITextoFormatado ft, PlanoDaNota plano, List<FormatoParagrafo?> antes, HashSet<int> quais)
        {
            HashSet<int> sujos = new HashSet<int>();

            foreach (TrocaTrecho t in plano.Trocas)
            {
                if (quais.Contains(t.Paragrafo))
                {
                    ft.TrocarTexto(t.Inicio, t.Tamanho, t.Maiusculo);
                    // Attributes are applied after the text, over the same range, using the flags
                    // recorded in the plan.
                    ft.AplicarAtributos(t.Inicio, t.Tamanho, t);
                }
            }

            for (int p = 0; p < plano.Paragrafos.Count; p++)
            {
                if (antes[p] == null)
                {
                    continue;
                }
                TrechoParagrafo tp = plano.Paragrafos[p];
                FormatoParagrafo depois = ft.Paragrafo(tp.Inicio, tp.TamanhoComFim);
                if (!depois.Equals(antes[p].Value))
                {
                    // Tries to restore the format recorded before the edit. A throw marks the
                    // paragraph dirty; a restore that returns is still checked again further down.
                    try
                    {
                        ft.AplicarParagrafo(tp.Inicio, tp.TamanhoComFim, antes[p].Value);
                    }
                    catch
                    {
                        sujos.Add(p);
                    }
                }
            }

            string esperado = _TextoEsperado(plano, quais);
            string luzAtual = ft.TextoPlano()?? "";
            // A length mismatch means offsets no longer correspond, so every paragraph is counted
            // dirty and the other checks are skipped.
            if (luzAtual.Length != esperado.Length)
            {
                for (int k = 0; k < plano.Paragrafos.Count; k++)
                {
                    sujos.Add(k);
                }
                return sujos;
            }
            for (int p = 0; p < plano.Paragrafos.Count; p++)
            {
                TrechoParagrafo tp = plano.Paragrafos[p];
                // Compares each paragraph's range, including its '\r', ordinally against the
                // expected text.
                if (string.CompareOrdinal(luzAtual, tp.Inicio, esperado, tp.Inicio, tp.TamanhoComFim) != 0)
                {
                    sujos.Add(p);
                }
            }

            for (int p = 0; p < plano.Paragrafos.Count; p++)
            {
                if (antes[p] == null)
                {
                    continue;
                }
                TrechoParagrafo tp = plano.Paragrafos[p];
                FormatoParagrafo depois = ft.Paragrafo(tp.Inicio, tp.TamanhoComFim);
                if (!depois.Equals(antes[p].Value))
                {
                    sujos.Add(p);
                }
            }

            // Each applied range must read all caps everywhere, and each flag must match exactly.
            // A flag recorded as false requires Nenhum, so a mixed status also counts as dirty.
            foreach (TrocaTrecho t in plano.Trocas)
            {
                if (!quais.Contains(t.Paragrafo))
                {
                    continue;
                }
                AtributosTrecho a = ft.Atributos(t.Inicio, t.Tamanho);
                if (a.AllCaps != StatusTrecho.Todos
                    || a.Negrito != _St(t.Negrito) || a.Italico != _St(t.Italico) || a.Sublinhado != _St(t.Sublinhado)
                    || a.Sobrescrito != _St(t.Sobrescrito) || a.Subscrito != _St(t.Subscrito))
                {
                    sujos.Add(t.Paragrafo);
                }
            }

            return sujos;
        }

        private static StatusTrecho _St(bool bl)
        {
            return bl ? StatusTrecho.Todos : StatusTrecho.Nenhum;
        }

        /// <summary>
        /// Copies the plan text and writes each replacement in quais character by character at its
        /// offset; this relies on the equal-length rule in _Processar.
        /// </summary>
        private static string _TextoEsperado(PlanoDaNota plano, HashSet<int> quais)
        {
            char[] c = plano.Texto.ToCharArray();
            foreach (TrocaTrecho t in plano.Trocas)
            {
                if (!quais.Contains(t.Paragrafo))
                {
                    continue;
                }
                for (int k = 0; k < t.Tamanho; k++)
                {
                    c[t.Inicio + k] = t.Maiusculo[k];
                }
            }
            return new string(c);
        }

        /// <summary>
        /// Drops null or blank entries and ordinal duplicates, keeping first-occurrence order.
        /// Example: ["a", "", "a", "b"] gives ["a", "b"].
        /// </summary>
        public static System.Collections.Generic.List<string> ResumirAvisos(System.Collections.Generic.IEnumerable<string> avisos)
        {
            System.Collections.Generic.List<string> unicos = new System.Collections.Generic.List<string>();
            if (avisos == null)
            {
                return unicos;
            }
            System.Collections.Generic.HashSet<string> vistos = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (string aviso in avisos)
            {
                if (!string.IsNullOrWhiteSpace(aviso) && vistos.Add(aviso))
                {
                    unicos.Add(aviso);
                }
            }
            return unicos;
        }

        public static string AvisoPrancha(string numeroPrancha, string formato, string motivo)
        {
            // A null sheet number or format prints "?"; a blank reason prints "motivo
            // desconhecido"; any other reason is trimmed.
            return "Prancha " + (numeroPrancha ?? "?") + " (" + (formato ?? "?") + "): maiúsculas não aplicadas nesta prancha: " +
                (string.IsNullOrWhiteSpace(motivo) ? "motivo desconhecido" : motivo.Trim());
        }

        public static string AvisoTexto(string idTexto, string numeroPrancha, string motivo)
        {
            return "Texto " + idTexto + " (prancha " + (numeroPrancha ?? "?") + "): " +
                (string.IsNullOrWhiteSpace(motivo) ? "motivo desconhecido" : motivo.Trim());
        }

        /// <summary>
        /// Null means the note may be edited. The order of checks matters: not shared, then
        /// borrowed by another user, then a subproject held by another user (compared
        /// case-insensitively), then outdated, then owned or editable, then undetermined. Example:
        /// owned by the current user but outdated still returns the outdated message, because that
        /// check comes first.
        /// </summary>
        public static string MotivoNoCentral(SituacaoNoCentral s)
        {
            if (!s.Compartilhado)
            {
                return null;
            }
            if (s.Posse == PosseNoCentral.OutroUsuario)
            {
                return "está emprestado para outro usuário (" + (string.IsNullOrEmpty(s.DonoDaNota) ? "?" : s.DonoDaNota) + ")";
            }
            if (!string.IsNullOrEmpty(s.SubprojetoDono) && !string.Equals(s.SubprojetoDono, s.UsuarioAtual, StringComparison.OrdinalIgnoreCase))
            {
                return "o subprojeto \"" + (s.SubprojetoNome ?? "?") + "\" está com outro usuário (" + s.SubprojetoDono + ")";
            }
            if (s.Desatualizada)
            {
                return "está desatualizado em relação ao arquivo central (use Recarregar mais recentes)";
            }
            if (s.Posse == PosseNoCentral.UsuarioAtual || s.SubprojetoEditavel)
            {
                return null;
            }
            if (s.Posse == PosseNoCentral.Indeterminado)
            {
                return "não foi possível confirmar a posse no projeto compartilhado (não tocado)";
            }
            return MOTIVO_DO_CENTRAL;
        }

        public static string AvisoCompartilhado(string numeroPrancha, int quantas)
        {
            return "Prancha " + (numeroPrancha ?? "?") + ": projeto compartilhado: " + quantas +
                " nota(s) não corrigida(s) (pertencem ao central)";
        }

        /// <summary>
        /// Each note's Corrigir is reset to false and set to true only when no reason applies.
        /// Notes with zero replacements and no read error get neither a warning nor a correction.
        /// </summary>
        public static System.Collections.Generic.List<string> DecidirNotas(System.Collections.Generic.IList<NotaCandidata> notas)
        {
            System.Collections.Generic.List<string> avisos = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> pranchasCompartilhadas = new System.Collections.Generic.List<string>();
            System.Collections.Generic.Dictionary<string, int> contagem = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            if (notas == null)
            {
                return avisos;
            }
            foreach (NotaCandidata n in notas)
            {
                if (n == null)
                {
                    continue;
                }
                n.Corrigir = false;
                if (n.ErroDeLeitura != null)
                {
                    avisos.Add(AvisoTexto(n.Id, n.Prancha, "não foi possível ler a formatação (" + n.ErroDeLeitura + ")"));
                }
                else if (n.Trocas > 0)
                {
                    // A group reason takes precedence, so MotivoNoCentral is not called when
                    // MotivoGrupo is set.
                    string motivo = n.MotivoGrupo ?? MotivoNoCentral(n.Central); // o grupo manda na nota
                    if (motivo == null)
                    {
                        n.Corrigir = true;
                    }
                    else if (motivo == MOTIVO_DO_CENTRAL)
                    {
                        // A null sheet is counted under "?". Sheets keep their first-appearance
                        // order, and their summaries come after all per-note warnings. Example:
                        // two notes on one sheet and one on another give summaries with counts 2
                        // and 1.
                        string p = n.Prancha ?? "?";
                        if (!contagem.ContainsKey(p))
                        {
                            contagem[p] = 0;
                            pranchasCompartilhadas.Add(p);
                        }
                        contagem[p]++;
                    }
                    else
                    {
                        avisos.Add(AvisoTexto(n.Id, n.Prancha, motivo));
                    }
                }
            }
            foreach (string p in pranchasCompartilhadas)
            {
                avisos.Add(AvisoCompartilhado(p, contagem[p]));
            }
            return avisos;
        }

        /// <summary>
        /// With no pending notes, it exports directly and returns SemGrupo. Otherwise it opens the
        /// group, materializes and exports, and always undoes the group. If the undo cannot be
        /// confirmed, it throws without exporting again. If confirmed and the first export failed,
        /// it exports again without corrections and returns the failure through erroDaTentativa.
        /// </summary>
        public static DesfechoDoExport ExportarComCorrecao(bool haPendentes, string formato, Action abrirGrupo, Action materializar, Action exportar, Action desfazerGrupo, Func<bool> grupoDesfeito, out Exception erroDaTentativa)
        {
            erroDaTentativa = null;
            if (exportar == null)
            {
                // Checked before anything else, so a null export never opens a group.
                throw new ArgumentNullException("exportar");
            }
            if (!haPendentes)
            {
                exportar();
                return DesfechoDoExport.SemGrupo;
            }

            Exception falha = null;
            try
            {
                if (abrirGrupo != null) abrirGrupo();
                if (materializar != null) materializar();
                exportar();
            }
            catch (Exception ex)
            {
                falha = ex;
            }
            finally
            {
                // Exceptions from the undo are swallowed; the confirmation below decides the
                // outcome.
                try
                {
                    if (desfazerGrupo != null) desfazerGrupo();
                }
                catch
                {
                }
            }

            bool conferiuDesfeito;
            try
            {
                // A null check, a false result or a throw all count as not confirmed.
                conferiuDesfeito = grupoDesfeito != null && grupoDesfeito();
            }
            catch
            {
                conferiuDesfeito = false;
            }
            if (!conferiuDesfeito)
            {
                throw new InvalidOperationException(MensagemGrupoNaoDesfeito(formato, falha), falha);
            }

            if (falha == null)
            {
                return DesfechoDoExport.ComCorrecao;
            }

            erroDaTentativa = falha;
            // The group has been undone, so this second export runs on the model without the
            // uppercase changes; its exceptions propagate to the caller.
            exportar();
            return DesfechoDoExport.RefeitoSemCorrecao;
        }

        /// <summary>
        /// Without an error, the message says the file was exported but the undo failed; with an
        /// error, it says nothing was exported again and appends the error message.
        /// </summary>
        public static string MensagemGrupoNaoDesfeito(string formato, Exception erro)
        {
            return "O RaltaTix nao conseguiu desfazer a troca temporaria de maiusculas (" +
                   (formato ?? "?") + ")" +
                   (erro == null ? " depois do export (o arquivo saiu)." : " e nao exportou de novo.") +
                   " " + FECHE_SEM_SALVAR +
                   (erro != null ? " Erro original: " + erro.Message : "");
        }

        /// <summary>
        /// Created once and shared by every ToUpper call in _Processar.
        /// </summary>
        private static readonly System.Globalization.CultureInfo _PtBr = new System.Globalization.CultureInfo("pt-BR");
    }

    /// <summary>
    /// Holds note/sheet pairs awaiting correction plus collected warnings; the fields are readonly,
    /// so the list objects are fixed but their contents change.
    /// </summary>
    public sealed class PlanoMaiusculas
    {
        public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.TextNote, Autodesk.Revit.DB.ViewSheet>> Pendentes = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.TextNote, Autodesk.Revit.DB.ViewSheet>>();
        public readonly System.Collections.Generic.List<string> Avisos = new System.Collections.Generic.List<string>();

        public bool HaPendentes
        {
            get { return Pendentes.Count > 0; }
        }

        /// <summary>
        /// Returns distinct sheets by Id in first-appearance order and skips pairs with no sheet.
        /// </summary>
        public System.Collections.Generic.List<Autodesk.Revit.DB.ViewSheet> PranchasComPendentes()
        {
            System.Collections.Generic.List<Autodesk.Revit.DB.ViewSheet> lista = new System.Collections.Generic.List<Autodesk.Revit.DB.ViewSheet>();
            System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId> vistas = new System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>();
            foreach (System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.TextNote, Autodesk.Revit.DB.ViewSheet> p in Pendentes)
            {
                if (p.Value != null && vistas.Add(p.Value.Id))
                {
                    lista.Add(p.Value);
                }
            }
            return lista;
        }
    }
}
