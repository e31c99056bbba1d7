/*
 * Filters the tubes before detailing, reports the tube-model counters, and runs speculative
 * parallel negotiation of conflicting tag clusters. PularTubosQueAPblTiraria removes tubes the
 * local floor-plan filter would strip and logs how many and why, while ResumoModelosTubo formats
 * the model-loading counts for the log. CarregarFlagsParaleloTubo loads the settings that
 * EspecularRodadaTubo later reads to decide whether to run in parallel and how wide. While a task
 * runs, _tsCtxNegoTubo holds that task's context: log lines go into its buffer, and the frozen-tag
 * suffixes become \x01 markers that ResolverMarcasCongeladasTubo expands later against
 * _fixosNegoTubo. The judge constants must be warmed on the calling thread before the tasks start,
 * because AquecerJuizTubo throws inside a task.
 */
using Autodesk.Revit.Attributes;
using Artemis.FrontEnd.Shared;
using Artemis.BackEnd.Detalhamento;
using Artemis.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.Creation;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;
using Int64 = System.Int64;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>Resumo da carga de modelos para os logs. As contas ficam no EstadoModelosTubo.</summary>
        private string ResumoModelosTubo()
        {
            // When no state has been loaded, a new EstadoModelosTubo is used so the summary still
            // prints with that instance's counts.
            EstadoModelosTubo norma = _modTubo ?? new EstadoModelosTubo();
            // Cap on model lines; only the surplus over it is reported at the end.
            const int CAP = 60;
            StringBuilder sb = new StringBuilder();
            sb.Append("  [TUBO-MODELOS] lista (D-123, a ordem e a prioridade): ");
            // With a session there is one column, labelled by the session; without one there are
            // two, where slot 0 is with inclination and slot 1 without, matching the per-slot
            // arrays of the state.
            int nSess = _sessaoTubo != null ? 1 : 2;
            for (int i = 0; i < nSess; i++)
            {
                if (i > 0) sb.Append(" | ");
                sb.AppendFormat(CultureInfo.InvariantCulture,
                    "{0}: {1} na lista, {2} inativo(s), {3} sem simbolo, {4} em uso ({5} tipo por sentido + {6} irmao(s), {7} tipo(s) nao achado(s); {8} pelos tipos legados; {9} com condicao; {10} marcado(s) Flecha no cfg = variante comum, D-175)"
                    , _sessaoTubo != null ? "sessao '" + _sessaoTubo.Nome + "' (" + _sessaoTubo.Id + ", usar " + _sessaoTubo.Usar + ")" : (i == 0 ? "com inclinacao" : "sem inclinacao")
                    , norma.NaLista[i], norma.Inativos[i], norma.SemSimbolo[i], norma.Resolvidos[i], norma.Explicitos[i], norma.Irmaos[i], norma.TiposNaoAchados[i], norma.Legados[i], norma.ComCondicao[i], norma.Flechas[i]);
            }
            // The three penalPref values are PenalPrefTubo sampled at fixed arguments against the
            // view's largest N, so the log shows the scale of the preference penalty.
            sb.AppendFormat(CultureInfo.InvariantCulture,
                " | N da vista {0} (penalPref {1}/{2}/{3}) | {4} tubo(s) filtrado(s): SEM tag de texto (a flecha: [TUBO-FLECHA]) por grupo sem modelo {5}, por nenhuma condicao casar {6}, por faltar o tipo do sentido {7} | pares tubo x modelo fora: condicao {8}, sentido {9} | {10} condicao(oes) avaliada(s), {11} contexto(s) montado(s) ({12} falho(s))"
                , norma.MaiorN, PenalPrefTubo(2, true, 0, norma.MaiorN), PenalPrefTubo(1, false, 0, norma.MaiorN), PenalPrefTubo(1, true, 1, norma.MaiorN)
                , norma.Tubos, norma.TubosGrupoVazio, norma.TubosNenhumCasa, norma.TubosSemTipoDoSentido, norma.ParesFiltradosCondicao, norma.ParesSemTipoDoSentido, norma.Avaliacoes, norma.Contextos, norma.ContextosFalhos);
            // Example: 75 model lines against CAP 60 logs 15 lines left out.
            if (norma.LinhasDeModelo > CAP)
                sb.AppendFormat(CultureInfo.InvariantCulture, " | ({0} linha(s) de modelo fora do log - teto {1})", norma.LinhasDeModelo - CAP, CAP);
            return sb.ToString();
        }

        /// <summary>D-145 - o filtro da rodada: tira os tubos inteiros dentro de callout da planta-mae. Reset do cache do filtro na entrada; na falha o tubo FICA.</summary>
        private List<Element> PularTubosQueAPblTiraria(List<Element> tubos)
        {
            // The counter is reset before the null check, so a null list still leaves zero from
            // any earlier pass.
            _pblTubosPulados = 0;
            if (tubos == null) return tubos;
            bool rodada = false;
            // Used only for the log text; a failure reading it leaves it false.
            try { rodada = FiltroPlantaBaixaLocal.RodadaAtiva(_view); }
            catch { /* nao travar a rodada na leitura do callout */ }

            // Reset on entry so decisions are not served from an earlier run; a failure here does
            // not stop the filtering.
            try { FiltroPlantaBaixaLocal.ResetarCache(); }
            catch { /* idem */ }
            List<Element> eleg = new List<Element>(tubos.Count);
            List<string> ids = new List<string>();
            int falhas = 0;
            // Com sessao, ou sem sessao mas com o subitem principal gravado, o filtro e pelo grupo da passada (D-140); senao vale o filtro padrao.
            SortedDictionary<string, int> contagemTiradosPorGrupo = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Group mode applies with a session, or without one when the main subitem was saved;
            // otherwise each tube goes through the default filter.
            bool semSessaoComGrupoPrincipal = _sessaoTubo == null && SubitemPrincipalPblGravado0Tubo();
            bool filtrarPorGrupo = _sessaoTubo != null || semSessaoComGrupoPrincipal;
            foreach (Element el in tubos)
            {
                // Any exception while testing keeps the tube (se stays false) and is counted in
                // falhas for the log.
                bool se = false;
                try
                {
                    if (!filtrarPorGrupo)
                        se = FiltroPlantaBaixaLocal.TuboSeraFiltradoNaRodada(el, _view);
                    else
                    {
                        // The group depends on whether the tube is inclined in the view; the
                        // second argument lets the no-session case use the main subitem.
                        string grupoPbl = GrupoPblDaPassadaTubo(TuboComInclinacaoNaVista(el), semSessaoComGrupoPrincipal);
                        se = FiltroPlantaBaixaLocal.TuboSeraFiltradoNaRodada(el, _view, grupoPbl);   // null => identidade padrao det_pbl_tubos
                        // The log key is the subitem key for the group, '?' if the config returns
                        // none, or det_pbl_tubos when the group is null.
                        string chave = grupoPbl != null ? (ArtemisConfig.ChaveDetTuboSubitem("pbl", grupoPbl) ?? "?") : "det_pbl_tubos";
                        int n;
                        // Counts every tube tested under the key, removed or not; a tube that
                        // throws before this point is not counted. TryGetValue leaves n at 0 for a
                        // new key.
                        contagemTiradosPorGrupo.TryGetValue(chave, out n);
                        contagemTiradosPorGrupo[chave] = n + 1;
                    }
                }
                catch { se = false; falhas++; }
                if (se)
                {
                    _pblTubosPulados++;
                    // Only the first 12 ids are kept; the log adds ",..." when more were skipped.
                    if (ids.Count < 12) ids.Add(ElementIdCompat.ValorId(el.Id).ToString(CultureInfo.InvariantCulture));
                }
                else
                    eleg.Add(el);
            }

            string flag;
            // A failed config read shows '?' instead of stopping the log.
            try { flag = ArtemisConfig.DetPBL_Tubos ? "1" : "0"; } catch { flag = "?"; }
            LogTubo(string.Format(CultureInfo.InvariantCulture,
                "  [PBL-TUBO] (D-145) Planta Baixa (Local): {0} tubo(s) inteiro(s) dentro de callout da planta-mae NAO planejado(s) - o filtro do ET.07 tiraria a tag | {1} ficam | rodada do 04.1 {2} | det_pbl_tubos={3} (liberada {4}){5}{6}",
                _pblTubosPulados, eleg.Count, rodada ? "aberta" : "NAO aberta (fora do lote: nada e pulado)", flag, SafeLiberadaPblTubos() ? "sim" : "nao",
                ids.Count > 0 ? " | ids: " + string.Join(",", ids.ToArray()) + (_pblTubosPulados > ids.Count ? ",..." : "") : "", falhas > 0 ? " | " + falhas + " falha(s) ao testar (esses FICAM)" : ""
            ) + ((filtrarPorGrupo) ? (" | (D-140) chave da passada " + (_sessaoTubo != null ? "sessao " + _sessaoTubo.Id : "principal") + ": " + string.Join(", ", contagemTiradosPorGrupo.Select(kv => kv.Key + "=" + SafeValorPblSubitemTubo(kv.Key) + " (" + kv.Value + " tubo(s))"))) : "")
            );
            // The session records this pass's skipped and eligible counts.
            if (_sessaoTubo != null) { _sessaoTubo.PuladosPbl = _pblTubosPulados; _sessaoTubo.Elegiveis = eleg.Count; }
            return eleg;
        }
        /// <summary>
        /// Keys with the det_pbl_tubos_ prefix read the subitem flag named by the rest of the key;
        /// any other key, '?' included, reads the global det_pbl_tubos flag. Any exception gives
        /// '?'.
        /// </summary>
        private static string SafeValorPblSubitemTubo(string chave)
        {
            try
            {
                if (chave != null && chave.StartsWith("det_pbl_tubos_", StringComparison.Ordinal))
                    return ArtemisConfig.DetTuboSubitem("pbl", chave.Substring("det_pbl_tubos_".Length)) ? "1" : "0";
                return ArtemisConfig.DetPBL_Tubos ? "1" : "0";
            }
            catch { return "?"; }
        }
        private static bool SafeLiberadaPblTubos()
        {
            // A failure in the lock check reads as not released.
            try { return TravaDetalhamento.ChaveLiberada("det_pbl_tubos"); }
            catch { return false; }
        }

        // #endregion PBL

        // #region T5 / paralelo

        /// <summary>Le as chaves tubo_negociacao* (valor padrao na ausencia) e recarrega as opcoes da negociacao.</summary>
        private void CarregarFlagsParaleloTubo()
        {
            NEGO_PARALELO_TUBO = LerBoolCfgTubo("tubo_negociacao_paralela", true);
            // Missing keys take the defaults, and values are clamped: threads 1 to 16, L1 cap 1 to
            // PESO_ANEL_D388, L1 megabytes 0 to 4096, where 0 turns off the per-task split in
            // EspecularRodadaTubo.
            NEGO_THREADS_TUBO = ClampITubo(LerIntCfgTubo("tubo_negociacao_threads", 4), 1, 16);
            NEGO_L1_CAP_TUBO = ClampITubo(LerIntCfgTubo("tubo_negociacao_l1_cap", 512), 1, PESO_ANEL_D388);
            NEGO_L1_MB_TUBO = ClampITubo(LerIntCfgTubo("tubo_negociacao_l1_mb", 96), 0, 4096);
            NEGO_K_UNICO_TUBO = NegoT5.LerKUnico();
            // The dependent modules reload their own settings after the local ones are read.
            DumpClusterNego.Recarregar();
            NegoT4.Recarregar();
            NegoParadaIA.Recarregar();
        }

        /// <summary>Guarda no contexto da tarefa a maior posicao exposta do membro m.</summary>
        private static void ExporNegoTubo(CtxTarefaNegoTubo ctx, int m, int p)
        {
            int[] e = ctx != null ? ctx.Exposto : null;
            // Keeps only the maximum per member; a null context, a missing array or an
            // out-of-range m is ignored. Example: with Exposto[2]=5, p=3 leaves 5 and p=7 sets 7.
            if (e != null && m >= 0 && m < e.Length && p > e[m]) e[m] = p;
        }

        /// <summary>Numa tarefa paralela, guarda a linha no log do contexto (com relogio e thread); fora dela, retorna false.</summary>
        private static bool LogTuboBufferizado(string msg)
        {
            CtxTarefaNegoTubo c = _tsCtxNegoTubo;
            // The context is set only around a task in EspecularRodadaTubo, so null means the
            // caller is outside a speculation task and the line goes straight to LogTubo.
            if (c == null) return false;
            RelogioMotor rm = c.Secao != null ? c.Secao.Sw : null;
            string pre = rm != null ? string.Format(CultureInfo.InvariantCulture, "[t+{0}ms T{1}] ", rm.ElapsedMilliseconds, Thread.CurrentThread.ManagedThreadId) : "";
            // The prefix goes after the leading spaces so indentation survives: "  [X] a" at 12 ms
            // on thread 7 becomes "  [t+12ms T7] [X] a".
            int i = 0; while (i < msg.Length && msg[i] == ' ') i++;
            c.Log.Add(msg.Substring(0, i) + pre + msg.Substring(i));
            return true;
        }
        private static void LogNegoTubo(string msg)
        {
            if (LogTuboBufferizado(msg)) return;
            LogTubo(msg);
        }
        private string SufixoCongeladasHerancaTubo(int mortosFixo)
        {
            // Inside a task the fixed list is not read; a \x01H<n>\x01 marker is emitted and
            // ResolverMarcasCongeladasTubo fills in the text later. Outside a task, no list means
            // no suffix.
            if (_tsCtxNegoTubo != null) return "\x01" + "H" + mortosFixo.ToString(CultureInfo.InvariantCulture) + "\x01";
            if (_fixosNegoTubo == null) return "";
            // {0:N0} uses the current culture's group separator; tasks copy the caller's culture,
            // so deferred and direct text format alike.
            return string.Format(", {0:N0} por {1} tag(s) congelada(s) (D-089)", mortosFixo, _fixosNegoTubo.Count);
        }
        private string SufixoCongeladasReparoTubo()
        {
            // Same deferral with the R marker, which carries no number.
            if (_tsCtxNegoTubo != null) return "\x01" + "R" + "\x01";
            if (_fixosNegoTubo == null) return "";
            return " | contra " + _fixosNegoTubo.Count.ToString() + " tag(s) congelada(s)";
        }
        private string ResolverMarcasCongeladasTubo(string linha)
        {
            // Lines without any marker are returned unchanged.
            if (linha.IndexOf('\x01') < 0) return linha;
            List<PossibilidadeTagTubo> fixos = _fixosNegoTubo;
            StringBuilder sb = new StringBuilder(linha.Length + 32);
            int i = 0;
            while (i < linha.Length)
            {
                char c = linha[i];
                // A \x01 with no closing partner is copied as a plain character.
                int f = c == '\x01' ? linha.IndexOf('\x01', i + 1) : -1;
                if (f < 0) { sb.Append(c); i++; continue; }
                string m = linha.Substring(i + 1, f - i - 1);
                // H markers become the count text and R markers the contra text; both vanish when
                // _fixosNegoTubo is null, as does any other marker. Example: "x\x01H5\x01" with 2
                // fixed tags gives "x, 5 por 2 tag(s) congelada(s) (D-089)".
                if (m.Length > 0 && m[0] == 'H') { int mf = int.Parse(m.Substring(1), CultureInfo.InvariantCulture); if (fixos != null) sb.Append(string.Format(", {0:N0} por {1} tag(s) congelada(s) (D-089)", mf, fixos.Count)); }
                else if (m == "R" && fixos != null) sb.Append(" | contra " + fixos.Count.ToString() + " tag(s) congelada(s)");
                i = f + 1;
            }
            return sb.ToString();
        }
        private void AquecerJuizTubo()
        {
            // Values are cached against the scale and the margin in millimetres and recomputed
            // only when either one changes.
            if (_jzEscalaTubo == _escala && _jzMargemMmTubo == NEGO_MARGEM_MM_TUBO) return;
            // Recomputing needs MmP, which is kept off the parallel tasks, so a cold cache inside
            // a task is raised as an error.
            if (_tsCtxNegoTubo != null) throw new InvalidOperationException("D-143: as constantes do juiz do tubo estavam frias numa tarefa paralela (MmP e API do Revit)");
            double margem = MmP(NEGO_MARGEM_MM_TUBO);
            double minimo = MmP(1.0);
            // The inflation never falls below 1 mm in model units, even when the margin is
            // smaller.
            _jzMargemTubo = margem; _jzInflTubo = Math.Max(margem, minimo); _jzParFolgaTubo = MmP(1.0); _jzParMinTubo = MmP(2.0);
            _jzMargemMmTubo = NEGO_MARGEM_MM_TUBO; _jzEscalaTubo = _escala;
        }

        private void ZerarTelemetriaParaleloTubo()
        {
            // Clears every counter that EspecularRodadaTubo accumulates for the parallel and T5
            // telemetry.
            _parRodadasTubo = _parClustersTubo = _parUsadosTubo = _parThreadsTubo = _parCongeladaLongeTubo = 0;
            _parRefeitoCongeladaTubo = _parRefeitoReparoTubo = _parRefeitoMemoTubo = _parPuladasMemoTubo = 0;
            _parMsTubo = 0; _t5RodadasTubo = _t5SolturasTubo = _t5SerialMemoTubo = _t5SerialSozinhaTubo = _t5SerialSemEfeitoTubo = 0;
        }
        /// <summary>Quantos clusters de um so membro, conflitantes e nao congelados, vem antes do cluster alvo (so quando congelar).</summary>
        private static int SozinhasAntesDoClusterTubo(Dictionary<int, List<int>> porRaiz, HashSet<int> raizConflita, bool congelar, bool[] congelado, int raizAlvo)
        {
            // Returns 0 when not freezing. Otherwise it counts in porRaiz enumeration order up to
            // the target root; if the target is absent, every qualifying entry is counted.
            if (!congelar) return 0;
            int n = 0;
            foreach (KeyValuePair<int, List<int>> kv in porRaiz)
            {
                if (kv.Key == raizAlvo) break;
                List<int> pp = kv.Value;
                if (pp.Count == 1 && raizConflita.Contains(kv.Key) && !congelado[pp[0]]) n++;
            }
            return n;
        }
        /// <summary>Especula em paralelo os clusters conflitantes da rodada e devolve o resultado por raiz.
        /// Retorna null (e nao grava nada) quando nao pode ou nao deve rodar:
        /// incremental ou paralelo desligado, vista com tempo limite, memo cheio,
        /// nenhum cluster, ou um so cluster que nao passa no T5.</summary>
        private Dictionary<int, EspeculadoNegoTubo> EspecularRodadaTubo(List<EscolhaTuboNego> cols, int[] idx, Dictionary<int, List<int>> porRaiz, HashSet<int> raizConflita, bool congelar, bool[] congelado, List<HashSet<int>> terminais, List<HashSet<int>> esgotadosTempo, Func<HashSet<int>, List<PossibilidadeTagTubo>> fixosFora, out FotoRodadaTubo foto)
        {
            // foto is cleared first so every early null return leaves it null.
            foto = null;
            HerancaNegociacaoTubo h = _herancaNegoTubo;
            // Requires incremental negotiation and a persistent inheritance, whose memo cells are
            // read below.
            if (!NEGO_INCREMENTAL_TUBO || h == null || !h.Persistente) return null;

            // Clusters conflitantes com 2+ membros, fora os congelados e os ja terminais ou esgotados.
            List<KeyValuePair<int, List<int>>> alvo = new List<KeyValuePair<int, List<int>>>();
            foreach (KeyValuePair<int, List<int>> kv in porRaiz)
            {
                List<int> pp = kv.Value;
                // Skips single-member and non-conflicting clusters, frozen ones (judged by the
                // first member), subsets of a terminal set, and exact matches of a time-exhausted
                // set.
                if (pp.Count < 2 || !raizConflita.Contains(kv.Key)) continue;
                if (congelar && congelado[pp[0]]) continue;
                if (EhSubconjuntoDeTubo(terminais, pp)) continue;          // T4 geometrico
                if (EhIgualAAlgumTubo(esgotadosTempo, pp)) continue;
                alvo.Add(kv);
            }
            bool t5Pronto = false;
            NegoT5.Memo soltura = NegoT5.Memo.CabeSemSoltura;
            // The T5 gate is evaluated only for a lone target cluster; its dry-run line is logged
            // even when the parallel path turns out to be off.
            if (alvo.Count == 1)
            {
                List<int> cl = alvo[0].Value;
                long cels = CelulasDoClusterTubo(h, cl);
                int sozinhas = SozinhasAntesDoClusterTubo(porRaiz, raizConflita, congelar, congelado, alvo[0].Key);
                // Classifies the cluster's cells against the memo: fits as is, fits after a
                // release, or does not fit.
                soltura = NegoT5.AvaliarMemo(h.Celulas, cels, h.CelulasMax);
                string perfil = NegoT5.Portao(NEGO_MS_VISTA_TUBO, NEGO_THREADS_TUBO);
                bool comEfeito = _efeitoConcTubo != null || _rigEfeitoT5Tubo;
                LogTubo(NegoT5.LinhaSeco("tubo", cl.Count, NEGO_K_UNICO_TUBO, comEfeito, sozinhas, h.Celulas, cels, h.CelulasMax, perfil));
                t5Pronto = NegoT5.Passaria(cl.Count, NEGO_K_UNICO_TUBO, comEfeito, sozinhas, soltura, perfil);
                // When a lone cluster at or above K misses T5 with parallel on, one reason is
                // counted, in this priority: no effect, single clusters ahead of it, then the memo
                // not fitting.
                if (!t5Pronto && NEGO_K_UNICO_TUBO > 0 && cl.Count >= NEGO_K_UNICO_TUBO && NEGO_PARALELO_TUBO)
                {
                    if (!comEfeito) _t5SerialSemEfeitoTubo++;
                    else if (sozinhas > 0) _t5SerialSozinhaTubo++;
                    else if (soltura == NegoT5.Memo.NaoCabe) _t5SerialMemoTubo++;
                }
            }
            // A view time limit or fewer than 2 threads also forces the serial path.
            if (!NEGO_PARALELO_TUBO || NEGO_MS_VISTA_TUBO > 0 || NEGO_THREADS_TUBO < 2) return null;
            // Several targets run without the T5 gate; a lone target runs only if it passed.
            if (alvo.Count == 0 || (alvo.Count == 1 && !t5Pronto)) return null;

            string linhaSoltura = null;
            // A lone cluster that fits after a release frees the memo outside it, unless the rig
            // flag blocks the release; the release counter rises in both cases.
            if (alvo.Count == 1 && soltura == NegoT5.Memo.CabeComSoltura)
            {
                if (!_rigT5SemSolturaTubo) linhaSoltura = SoltarMemoForaDoClusterTuboT5(h, alvo[0].Value);
                _t5SolturasTubo++;
            }
            else if (h.Celulas > h.CelulasMax / 2)
            {
                // Otherwise, with the memo over half full, speculation is skipped. Example:
                // CelulasMax 1000 with Celulas 600 skips, while 500 does not. This also covers a
                // lone cluster that fits without release.
                _parPuladasMemoTubo++;
                return null;
            }
            if (alvo.Count == 1) _t5RodadasTubo++;
            // As constantes do juiz ficam quentes antes das tarefas paralelas.
            if (_choqueDoRigTubo == null) AquecerJuizTubo();

            // Cada cluster tem suas proprias lista e regua: a especulacao nao mexe no idx real.
            EspeculadoNegoTubo[] res = new EspeculadoNegoTubo[alvo.Count];
            for (int i = 0; i < alvo.Count; i++)
            {
                // comp is the same list object stored in porRaiz, so the sort below reorders
                // porRaiz as well.
                List<int> comp = alvo[i].Value;
                comp.Sort();   // membros do cluster em ordem
                ReguaGuardadaTubo regua = new ReguaGuardadaTubo();
                // The ruler is applied over the shared cols into a per-cluster ReguaGuardadaTubo,
                // which each result keeps.
                AplicarReguaNoClusterTuboNucleo(cols, comp, idx, regua);
                res[i] = new EspeculadoNegoTubo { Comp = comp.ToArray(), Regua = regua };
            }
            // Only a lone cluster can have a release line, so it goes on res[0].
            if (linhaSoltura != null) res[0].LinhaSolturaT5 = linhaSoltura;
            // Frozen tags outside all clusters are fetched once with a null set; an empty list is
            // treated as none.
            List<PossibilidadeTagTubo> fixos0 = congelar ? fixosFora(null) : null;
            if (fixos0 != null && fixos0.Count == 0) fixos0 = null;
            // congelado is cloned so later changes to the array do not alter the snapshot.
            foto = new FotoRodadaTubo { Congelado = (bool[])congelado.Clone(), Solturas = h.Solturas };
            // Example: 4 threads on 8 cores gives min(4, 6, 4)=4, then 3 with three clusters; on 2
            // cores, max(2, 1)=2 caps it at 2.
            int dop = Math.Min(Math.Min(NEGO_THREADS_TUBO, 6), Math.Max(2, Environment.ProcessorCount / 2));
            dop = Math.Max(1, Math.Min(dop, alvo.Count));
            // L1 megabytes are split across the tasks with at least 1 each (96 over 4 gives 24; 0
            // stays 0). The caller's cultures are captured so the tasks format the same way.
            SecaoNegoTubo secao = new SecaoNegoTubo { CelulasFoto = h.Celulas, CelulasMax = h.CelulasMax, Unico = alvo.Count == 1,
                Sw = RelogioMotor.StartNew(),
                L1MbPorTarefa = NEGO_L1_MB_TUBO > 0 ? Math.Max(1, NEGO_L1_MB_TUBO / dop) : 0,
                Cultura = Thread.CurrentThread.CurrentCulture, CulturaUi = Thread.CurrentThread.CurrentUICulture };
            // Fica a primeira excecao; um CancelamentoDoLote tem prioridade sobre as demais.
            Exception primeira = null; object lk = new object();
            Action especular = delegate() {
                Parallel.For(0, alvo.Count, new ParallelOptions { MaxDegreeOfParallelism = dop, TaskScheduler = TaskScheduler.Default },
                    delegate(int i) {
                        // Once a task fails, tasks not yet started return at once, leaving their
                        // Erro and Ctx null.
                        if (secao.Aborto) return;
                        EspeculadoNegoTubo e = res[i]; List<int> comp = alvo[i].Value;
                        CtxTarefaNegoTubo ctx = new CtxTarefaNegoTubo { Secao = secao, Fixos = fixos0 };
                        // o contexto da tarefa, o relogio e a cultura sao restaurados no finally
                        Thread me = Thread.CurrentThread; CtxTarefaNegoTubo csSubTuboAnterior = _tsCtxNegoTubo;
                        // The previous task context, clock context and cultures are saved so the
                        // pool thread is left as it was found.
                        double csSubTuboRelogio = RelogioMotor.LimparContextoNego(); CultureInfo cultAnt = me.CurrentCulture, cultAntUi = me.CurrentUICulture;
                        try {
                            _tsCtxNegoTubo = ctx; me.CurrentCulture = secao.Cultura; me.CurrentUICulture = secao.CulturaUi;
                            // Each task works on its own copy of idx; only the members' final
                            // indices are copied out into IdxMembros.
                            int[] ix = (int[])idx.Clone();
                            long pares = 0;
                            bool term, esg;
                            // Runs with no pair limit (long.MaxValue).
                            e.Movimentos = ResolverClusterIncrementalTuboNucleo(cols, comp, ix, ref pares, long.MaxValue, out term, out esg, true);
                            e.Terminal = term; e.Esgotado = esg; e.Pares = pares;
                            e.IdxMembros = new int[comp.Count];
                            for (int k = 0; k < comp.Count; k++) e.IdxMembros[k] = ix[comp[k]];
                        } catch (Exception ex) {
                            e.Erro = ex;
                            lock (lk) {
                                // The first error wins, except that a CancelamentoDoLote replaces
                                // a stored error that is not one.
                                if (primeira == null || (ex is CancelamentoDoLote && !(primeira is CancelamentoDoLote))) primeira = ex;
                            }
                            secao.Aborto = true;
                        } finally { e.Ctx = ctx; _tsCtxNegoTubo = csSubTuboAnterior;
                            RelogioMotor.RestaurarContextoNego(csSubTuboRelogio);
                            me.CurrentCulture = cultAnt; me.CurrentUICulture = cultAntUi; }
                    });
            };
            // The parallel section is entered and left around the run even if the run throws.
            EfeitoTentativas.EntrarSecaoParalela();
            try
            {
                // When a concurrency effect is installed, the run goes through it with the
                // clusters' concurrent items; otherwise it is called directly.
                if (_efeitoConcTubo != null) _efeitoConcTubo.Rodar(especular, ItensConcorrentesTubo(cols, alvo));
                else { especular(); }
            }
            finally { EfeitoTentativas.SairSecaoParalela(); }
            secao.Sw.Stop();
            // Erro de uma especulacao quebra a rodada INTEIRA (resultado parcial nao e verdade)
            if (primeira != null)
            {
                // The buffered lines of each task that ran are printed with markers resolved;
                // errors from other tasks are logged unless they are cancellations.
                for (int i = 0; i < res.Length; i++)
                    if (res[i] != null && res[i].Ctx != null)
                    {
                        foreach (string l in res[i].Ctx.Log) LogTubo("  [paralelo abortado] " + ResolverMarcasCongeladasTubo(l.TrimStart()));
                        Exception outro = res[i].Erro;
                        if (outro != null && outro != primeira && !(outro is OperationCanceledException) && !(outro is CancelamentoDoLote))
                            LogTubo("  [NEGOCIA-TUBO] paralelo (D-143): erro em outra tarefa: " + outro.GetType().Name + ": " + outro.Message);
                    }
                // Rethrows the chosen exception with its original stack trace, so no partial
                // results are returned.
                ExceptionDispatchInfo.Capture(primeira).Throw();
            }
            // Telemetry adds rounds, clusters and elapsed ms, and keeps the widest degree used.
            _parRodadasTubo++; _parClustersTubo += alvo.Count; _parMsTubo += secao.Sw.ElapsedMilliseconds;
            if (dop > _parThreadsTubo) _parThreadsTubo = dop;
            Dictionary<int, EspeculadoNegoTubo> mapa = new Dictionary<int, EspeculadoNegoTubo>();
            for (int i = 0; i < alvo.Count; i++) mapa[alvo[i].Key] = res[i];
            // Only under this rig flag are results joined here, last to first; otherwise the map
            // is returned unjoined, with each task's log still in its Ctx.
            if (_rigJuncaoForaDeOrdemTubo)    // junta na ordem inversa
                for (int i = alvo.Count - 1; i >= 0; i--) JuntarEspeculadoTubo(res[i]);
            return mapa;
        }

        // #endregion T5 / paralelo
    }
}
