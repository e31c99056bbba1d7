/*
 * Inserts one tag for each accessory entry and collects telemetry on how each tag was placed. It
 * also holds helpers that read configuration flags, match name keywords, climb the family
 * hierarchy, look up the acronym table and write one-line stage summaries to the batch log.
 * InserirTagsCorpo creates every tag inside a single transaction and regenerates the document
 * once. It then measures each tag's text box and uses that box to set the head, the elbow and the
 * leader end. The leader network is applied before the commit. After the commit the method extends
 * the leader ends, measures the leader angles and writes its reports.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Artemis.Acesso;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Media = System.Windows.Media;
using WpfColor = System.Windows.Media.Color;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.UI.Events;
using Artemis.BackEnd.Detalhamento;
using Artemis.Shared;
using Artemis.FrontEnd.Shared;

namespace DetalharAcessorios
{
    public partial class Detalhamento : IExternalCommand
    {
        // ===================================================================== /
        //  InserirTagsCorpo — ETAPA 07 (desenho das tags). Devolve (inseridas,erros).
        // ===================================================================== /
        (int inseridas, int erros) InserirTagsCorpo(List<AlvoEntry> entries)
        {
            // comprimMin is the minimum elbow length for CotoveloClassicoAcessorio. The same value
            // is used when the elbow is drafted and again when it is rechecked for telemetry.
            int inseridas = 0, erros = 0;
            double comprimMin = MmP(MIN_ELBOW_MM);
            // Flags de nomeação, lidas da aba na etapa real de saída.
            CarregarFlagsDaSaidaRealT07Acessorio();
            // The output telemetry is reset before anything is recorded. RegistrarMedida,
            // DecidirCabeca, RegistrarDesvio and the later summaries all write into this one
            // object during the call.
            _telSaidaAcessorio.Reset();
            // Pendencias do motor comum para a ETAPA 07.5 (rede de leaders).
            List<TagInseridaT07> tagsInseridasT07 = new List<TagInseridaT07>();
            // This list runs parallel to tagsInseridasT07. Both lists are appended together for
            // each tag that succeeds, so index k in one matches index k in the other when they are
            // passed on after the commit.
            List<AlvoEntry> tagsEntriesT07 = new List<AlvoEntry>();
            // Every model write happens inside this transaction. If anything escapes the per-tag
            // catches, the outer catch rolls the whole batch back and rethrows.
            using (Transaction t = new Transaction(_doc, "RaltaTix - Tags Acessorios"))
            {
                t.Start();
                try
                {
                    // Holds the entry and tag pairs created in the first pass. The caixas array
                    // below is filled by the same index, so lote[k] and caixas[k] always describe
                    // the same tag.
                    List<(AlvoEntry entry, IndependentTag tag)> lote = new List<(AlvoEntry, IndependentTag)>();
                    foreach (var entry in entries)
                    {
                        try
                        {
                            // An element with no tag symbol is counted as an error and gets no
                            // tag.
                            FamilySymbol sym = GetSymForEl(entry.el);
                            if (sym == null) { erros++; continue; }
                            Reference r = new Reference(entry.el);
                            XYZ pH = entry.connPt;
                            // The first head point comes from the entry's own uTag and vTag,
                            // converted by PtDeUv around the connector point pH.
                            XYZ pAtual = PtDeUv(entry.uTag, entry.vTag, pH);
                            IndependentTag tag = IndependentTag.Create(_doc, sym.Id, _view.Id, r, false, TagOrientation.Horizontal, pAtual);
                            // A failure to record metrics is swallowed, so it never stops the tag
                            // from being created.
                            try { BatchMetrics.RegistrarTag("Acessórios", tag); } catch { }
                            // The head is set here before the batch regenerate. The second pass
                            // below moves it to its final point.
                            tag.TagHeadPosition = pAtual;   // re-assenta na passada única que vem a seguir
                            lote.Add((entry, tag));
                        }
                        catch { erros++; }
                    }
                    // Regen UNICO do lote, e depois UMA caixa por tag.
                    try { _doc.Regenerate(); }
                    catch { _telSaidaAcessorio.RegenerateFalhou = true; }

                    // Measurement waits until after the single regenerate. If regeneration failed,
                    // Medir is skipped, the box keeps its default value and aspMilli stays 0, but
                    // RegistrarMedida still records one measurement per tag.
                    CaixaTextoTag[] caixas = new CaixaTextoTag[lote.Count];
                    for (int i = 0; i < lote.Count; i++)
                    {
                        int aspMilli = 0;
                        if (!_telSaidaAcessorio.RegenerateFalhou)
                            caixas[i] = MedidorCaixaTexto.Medir(lote[i].tag, _view, _right, _up, out aspMilli);
                        _telSaidaAcessorio.RegistrarMedida(caixas[i], aspMilli);
                    }
                    for (int k = 0; k < lote.Count; k++)
                    {
                        AlvoEntry entry = lote[k].entry;
                        IndependentTag tag = lote[k].tag;
                        CaixaTextoTag cx = caixas[k];

                        // The measured offsets are used only when the box is Ok; otherwise the
                        // head centre is treated as lying exactly on the launched point.
                        double offU = cx.Ok ? cx.OffU : 0.0, offV = cx.Ok ? cx.OffV : 0.0;
                        try
                        {
                            XYZ pH = entry.connPt;
                            double uTagAv = entry.uTag, vTagAv = entry.vTag; // para telemetria T07 (versão avaliada estática)
                            // DecidirCabeca starts from the entry's uTag and vTag and may replace
                            // them with the head it chooses. Every later placement uses uTagAv and
                            // vTagAv.
                            _telSaidaAcessorio.DecidirCabeca(entry.uTag, entry.vTag, cx, out uTagAv, out vTagAv);
                            // Negociação global do projeto, quando ligada.
                            if (NegociacaoGlobal.Ligada)
                            {
                                // Global negotiation is told where the head was launched only when
                                // it is switched on.
                                AnotarCabecaLancadaAcessorioNG(entry, uTagAv, vTagAv);
                            }
                            _telSaidaAcessorio.CompararComAvaliada(cx, entry.meiaU, entry.meiaV);
                            XYZ pLancada = PtDeUv(uTagAv, vTagAv, pH);
                            // The leader end condition is set to Free so that SetLeaderEnd and
                            // SetLeaderElbow below can place the end and the elbow explicitly.
                            tag.TagHeadPosition = pLancada;
                            tag.HasLeader = true;
                            tag.LeaderEndCondition = LeaderEndCondition.Free;

                            // A MESMA cabeça efetiva que o motor comum avaliou. A direção de
                            // saída parte do centro efetivo da tag. pH permanece como referência rígida.
                            double uTag = uTagAv + offU, vTag = vTagAv + offV;

                            // Mesmo rascunho ortogonal de cotovelo do BB. Continua CLASSICO.
                            double uCot, vCot;
                            // The classic elbow is drafted from the effective tag centre, which is
                            // the launched head plus the measured offset, towards the connector's
                            // u and v.
                            CotoveloClassicoAcessorio(uTag, vTag, entry.uConn, entry.vConn, comprimMin, out uCot, out vCot);

                            Reference acRef = new Reference(entry.el);
                            // OFFSET VISUAL DA TAG: o quanto a cabeça caiu do centro ancorado no conector.
                            {
                                // These running totals feed the OFFSET-TAG line logged after the
                                // commit. An offset counts as "estourou" when either axis goes
                                // past the half-size of the tag. For example, with meiaU 0.5 an
                                // offU of -0.6 gives au 0.6, which is counted.
                                double au = Math.Abs(offU), av = Math.Abs(offV);
                                if (au > _acessorioOffUMax) _acessorioOffUMax = au;
                                if (av > _acessorioOffVMax) _acessorioOffVMax = av;
                                _acessorioOffSomaU += au; _acessorioOffSomaV += av; _acessorioOffN++;
                                if (au > entry.meiaU || av > entry.meiaV) _acessorioOffEstourou++;
                            }

                            // --- PERNA 2 do acessorio, espelho do BB: leader "livre" no L olhado ---
                            bool livreOk = LEADER_LIVRE_ACESSORIO
                                           && !double.IsNaN(entry.UToque) && !double.IsNaN(entry.VToque)
                                           && !double.IsNaN(entry.UCot) && !double.IsNaN(entry.VCot);

                            // Ponta CLASSICA (pH + as duas metas do motor): o default e o fallback.
                            XYZ classEnd = entry.connPt;
                            // The classic elbow is built around pH. The classic end is the
                            // connector point itself.
                            XYZ classElb = PtDeUv(uCot, vCot, pH);

                            // Stays false unless the free leader was applied in full. That makes
                            // the classic path below the only fallback.
                            bool aplicarLeaderDeSaidaRealT07 = false;
                            if (livreOk)
                            {
                                try
                                {
                                    // The free end is built around PtToqueRef when the entry has
                                    // one, and around the connector point otherwise.
                                    XYZ pEnd = PtDeUv(entry.UToque, entry.VToque, entry.PtToqueRef ?? pH);
                                    XYZ pElb = PtDeUv(entry.UCot, entry.VCot, pH);
                                    tag.SetLeaderEnd(acRef, pEnd);
                                    tag.SetLeaderElbow(acRef, pElb);
                                    aplicarLeaderDeSaidaRealT07 = true;
                                    // Free ends are counted here. Those anchored on PtToqueRef are
                                    // counted again separately, so the log can split
                                    // surface-vertex ends from rebuilt ones.
                                    _acessorioPontasLivres++;
                                    if (entry.PtToqueRef != null) _acessorioPontasNaSuperficie++;
                                }
                                catch
                                {
                                    // Algo recusou o leader livre: a tag NAO pode ficar sem nenhum leader —
                                    // cai no classico.
                                    aplicarLeaderDeSaidaRealT07 = false;
                                }
                            }
                            // A failure on the classic path counts as a mixed state and is
                            // rethrown. The per-tag catch then counts an error and leaves this tag
                            // out of the T07 lists and out of inseridas.
                            if (!aplicarLeaderDeSaidaRealT07)
                            {
                                try { tag.SetLeaderEnd(acRef, classEnd); tag.SetLeaderElbow(acRef, classElb); _acessorioPontasClassicas++; }
                                catch { _acessorioPontasMistas++; throw; }
                            }
                            // The launched head is applied again after the leader end and elbow
                            // have been set.
                            tag.TagHeadPosition = pLancada;

                            // The tag is counted as inserted before the telemetry runs, so a
                            // telemetry failure just below cannot change the count.
                            inseridas++;
                            try
                            {
                                // On the free path, the engine's elbow and touch values are passed
                                // twice, as both the decided and the drawn values. On the classic
                                // path the elbow is recomputed from the entry's original head plus
                                // the real offset and compared with the drafted elbow.
                                if (aplicarLeaderDeSaidaRealT07)
                                    _telSaidaAcessorio.RegistrarDesvio(cx,
                                        entry.uTag, entry.vTag, uTagAv, vTagAv,
                                        entry.UCot, entry.VCot, entry.UToque, entry.VToque,
                                        entry.UCot, entry.VCot, entry.UToque, entry.VToque, true);
                                else
                                {
                                    // Revalida o cotovelo classico com o offset real.
                                    double uCotC, vCotC;
                                    CotoveloClassicoAcessorio(entry.uTag + offU, entry.vTag + offV,
                                                              entry.uConn, entry.vConn, comprimMin, out uCotC, out vCotC);
                                    _telSaidaAcessorio.RegistrarDesvio(cx,
                                        entry.uTag, entry.vTag, uTagAv, vTagAv, uCotC, vCotC,
                                        entry.uConn, entry.vConn, uCot, vCot,
                                        entry.uConn, entry.vConn, false);
                                }
                            }
                            catch { /* telemetria nao falha o comando */ }
                            // The element id defaults to 0 if reading ElId throws.
                            long acElId = 0;
                            try { acElId = entry.ElId; } catch { }
                            // Only tags that reached this point go into the lists used by the
                            // leader network, the post-commit steps and the user-tag check.
                            tagsInseridasT07.Add(new TagInseridaT07 { Tag = tag, Ref = acRef, Cx = cx, Id = acElId, RefPt = pH });
                            tagsEntriesT07.Add(entry);
                        }
                        catch { erros++; }
                    }
                    try {
                        // The leader network is applied while the transaction is still open. If it
                        // fails, RedeErro is counted and the commit still goes ahead.
                        LeitorLeaderT07.AplicarRede(tagsInseridasT07, _telSaidaAcessorio, _right, _up);
                    }
                    catch { _telSaidaAcessorio.RedeErro++; }
                    // The commit is reached even when some tags failed; those tags were counted in
                    // erros.
                    t.Commit();
                }
                catch { t.RollBack(); throw; }
            }
            // Depois do commit.
            try
            {
                // Leader ends are extended after the commit. A failure is only noted in the D2.10
                // telemetry.
                ProlongarPontasSemBolinhaAcessorio(tagsInseridasT07, tagsEntriesT07);
            }
            catch (Exception ep)
            {
                _d210TelAcessorio.AnotarErro(ep);
            }
            try
            {
                // Each inserted tag raises exactly one of the free or classic counters, so the log
                // adds a warning only when the sum of the two differs from inseridas.
                int soma = _acessorioPontasLivres + _acessorioPontasClassicas;
                BatchLog.Log(string.Format(
                    "  [PONTA-ACESSORIO] leader livre {0} | {1} no L ESCOLHIDO pelo motor (destes, {2} com a ponta num VERTICE REAL da silhueta = profundidade da superficie; {3} reconstruidos no plano do refPt), {4} no classico (conector/centro do BB) | {5} tag(s) inserida(s), {6} erro(s){7}{8} — cfg acessorio_leader_livre",
                    LEADER_LIVRE_ACESSORIO ? "LIGADO" : "DESLIGADO",
                    _acessorioPontasLivres,
                    _acessorioPontasNaSuperficie,
                    Math.Max(0, _acessorioPontasLivres - _acessorioPontasNaSuperficie),
                    _acessorioPontasClassicas,
                    inseridas, erros,
                    soma == inseridas ? "" : string.Format(" ⚠️ SOMA {0} != ok {1}", soma, inseridas),
                    _acessorioPontasMistas == 0 ? "" : string.Format(
                        " 🔴 {0} tag(s) em ESTADO MISTO (ponta classica + cotovelo do motor = DIAGONAL); esperado zero",
                        _acessorioPontasMistas)));
                // The offset line is written only when at least one offset was recorded, which
                // also keeps the averages from dividing by zero.
                if (_acessorioOffN > 0)
                {
                    // A scale that is not positive is replaced by 1. fm applies Ft2Mm and divides
                    // by the scale, so with scale 50 a value that Ft2Mm gives as 100 is logged as
                    // 2 mm of sheet.
                    double esc = _escala > 0 ? _escala : 1.0;
                    Func<double, double> fm = x => Ft2Mm(x) / esc;
                    BatchLog.Log(string.Format(
                        "  [OFFSET-TAG] offset visual da tag em {0} tag(s): |offU| max {1:F2} mm de folha (med {2:F2}), |offV| max {3:F2} mm de folha (med {4:F2}) | {5} caso(s) com offset MAIOR que a meia-medida da tag{6}",
                        _acessorioOffN,
                        fm(_acessorioOffUMax), fm(_acessorioOffSomaU / _acessorioOffN),
                        fm(_acessorioOffVMax), fm(_acessorioOffSomaV / _acessorioOffN),
                        _acessorioOffEstourou,
                        _acessorioOffEstourou == 0
                            ? " — cotovelo do motor dentro da caixa em todas"
                            : " ⚠️ nestes o cotovelo do motor cai FORA da caixa da tag"));
                }
            }
            catch { }
            // Telemetria da saida real.
            try { BatchLog.Log(_telSaidaAcessorio.ResumoSaida()); } catch { }

            // ETAPA 07.5: leitura dos angulos dos leaders ja existentes (nada recriado).
            try
            {
                // Runs after the commit and only reads the angles of the leaders that already
                // exist.
                LeitorLeaderT07.MedirAngulos(tagsInseridasT07, _telSaidaAcessorio, _right, _up);
            }
            catch { }

            // Agregado final da 07.5.
            try { BatchLog.Log(_telSaidaAcessorio.ResumoRede()); } catch { }

            try { BatchLog.Log(_telSaidaAcessorio.ResumoAngulo()); } catch { }

            // Regua de conflito existente - AJUSTE ACESSORIOS
            try
            {
                // Every report from here on is wrapped in its own try, so one report that fails
                // does not stop the ones after it.
                BatchLog.Log(ReguaConflitoExistenteAcessorio(tagsInseridasT07));
            }
            catch { }

            // Agregado da ponta desenhada D2.10.
            try
            {
                // The drawn-end ruler and the D2.10 suffix are joined into one log line. Both
                // receive the same two aligned lists.
                BatchLog.Log(ReguaPontaDesenhadaAcessorio(tagsInseridasT07, tagsEntriesT07)
                    + SufixoD210Acessorio(tagsInseridasT07, tagsEntriesT07));
            }
            catch { }

            // Resumo conferencia de posicao da ponta.
            try
            {
                BatchLog.Log(ResumoD210Acessorio());
            }
            catch { }

            // Conferencia das tags do usuario (diagnostica).
            try
            {
                // The tags and their elements are projected from the parallel lists in the same
                // order. The null-conditional access passes null for a missing item instead of
                // throwing.
                GravacaoTagPecaAcessorio.ConferirTagsDoUsuario(_doc,
                    tagsInseridasT07.Select(x => x?.Tag).ToList(),
                    tagsEntriesT07.Select(x => x?.el).ToList(),
                    CategoriaTagRaltaTix.Acessorios, "Detalhar Acessorios");
            }
            catch { }

            // Returns the number of tags fully placed and the number of entries that failed at any
            // step.
            return (inseridas, erros);
        }

        // === ETAPA 00H — esqueleto das flags do motor (acessorio) ===
        void CarregarFlagsDoMotorAcessorio()
        {
            // The current value is passed as the default, so a missing key keeps the value already
            // set on the field.
            MOTOR_NOVO_ACESSORIO = LerBoolCfg("acessorio_motor_novo", MOTOR_NOVO_ACESSORIO);
        }

        // Aviso unico no log — nunca grava modelo, nunca dispara regenerate.
        static void AvisarMotorAcessorioAusente()
        {
            // The static flag is set before the log is written. The notice is therefore tried only
            // once, even if that log write fails.
            if (_avisouMotorAcessorioAusente) return;
            _avisouMotorAcessorioAusente = true;
            try
            {
                BatchLog.Log(
                    "  [MOTOR-ACESSORIO] acessorio_motor_novo=true, mas o motor ainda NAO foi portado " +
                    "nesta versao — o caminho guloso (ET.06-ET.08b) roda normalmente. Ver 05.5 - LEIA-ME.md, secao 6.");
            }
            catch { }
        }

        // Publica o RELATORIO de uma etapa. Log de batch (BatchLog) sempre; na tela so fora do lote
        // (PoliticaEscrita.EmLote desligado).
        static void EmitirRelatorio(string titulo, string corpo, bool naTela)
        {
            // The report always goes to the batch log. The dialog appears only when it is asked
            // for and batch mode is off.
            try { BatchLog.Log("  [RELATORIO] " + titulo + "\n" + corpo); } catch { }
            if (naTela && !PoliticaEscrita.EmLote)
            {
                try
                {
                    DialogoAviso.Info(null,
                        "O relatório completo está abaixo e também foi gravado no log do detalhamento.",
                        RegrasComunsPecaAcessorio.TituloRelatorioEtapa(titulo),
                        new OpcoesAviso { Detalhes = corpo, RotuloDetalhes = "Mostrar relatório" });
                }
                catch { }
            }
        }

        // Log do motivo da saida silenciosa — vai pro log do batch (BatchLog), exceto numa medida unica.
        static void LogarSaidaSilenciosa(string motivo)
        {
            // Logging is skipped entirely when _semLogMedidaUnica is set.
            if (_semLogMedidaUnica) return;
            try { BatchLog.Log("  [05.5] " + motivo); } catch { }
        }

        // Agregado 07 — uma linha por etapa.
        void LogarResumoLayouts(List<GrupoLayout> grupos, int pendentes)
        {
            try
            {
                // With no groups, a single line is logged with only the pending count.
                if (grupos == null || grupos.Count == 0)
                {
                    BatchLog.Log(string.Format("  [ET.07] {0} pendente(s) de conflito, 0 grupo(s) formado(s) — nenhum layout de grupo aplicado.", pendentes));
                    return;
                }
                Dictionary<string, int> escolhas = new Dictionary<string, int>();
                int semEscolha = 0;
                foreach (GrupoLayout g in grupos)
                {
                    // Counts groups by the name of their best layout. Groups with a null or empty
                    // name go to semEscolha. For example, groups named A, A, B and one unnamed
                    // produce "A=2, B=1" followed by " | 1 sem escolha".
                    string nLayout = g?.melhor?.nome;
                    if (string.IsNullOrEmpty(nLayout)) { semEscolha++; continue; }
                    int atual;
                    escolhas[nLayout] = escolhas.TryGetValue(nLayout, out atual) ? atual + 1 : 1;
                }
                // The layouts are listed from the most chosen to the least chosen.
                string resumo = string.Join(", ", escolhas.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + "=" + kv.Value).ToArray());
                BatchLog.Log(string.Format(
                    "  [ET.07] {0} pendente(s) -> {1} grupo(s) | layout escolhido: {2}{3}",
                    pendentes, grupos.Count, string.IsNullOrEmpty(resumo) ? "(nenhum)" : resumo,
                    semEscolha > 0 ? " | " + semEscolha + " sem escolha" : ""));
            }
            catch { }
        }

        // Agregado 08 — uma linha por etapa.
        void LogarResumoBump(int ruinsInicial, int iterGastas, int maxIter, int trocasDir, int trocasBump, int movimentos)
        {
            try
            {
                // DIST_RUIM_MM is printed with no decimals, since it is the threshold used to
                // define a bad case.
                BatchLog.Log(string.Format(
                    "  [ET.08] ruins iniciais {0} (dist > {1:F0}mm) | iteracoes {2}/{3} | trocas de lado {4} | bumps {5} | movimentos registrados {6}",
                    ruinsInicial, DIST_RUIM_MM, iterGastas, maxIter, trocasDir, trocasBump, movimentos));
            }
            catch { }
        }

        // Agregado 08b — uma linha por etapa.
        void LogarResumoSobreposicao(int sobrepostas, int movidas)
        {
            try
            {
                // The count without an alternative is clamped at zero in case movidas is greater
                // than sobrepostas.
                int sem = sobrepostas - movidas; if (sem < 0) sem = 0;
                BatchLog.Log(string.Format("  [ET.08b] {0} par(es)/tag(s) sobreposta(s) | {1} reposicionada(s) | {2} sem alternativa (ficam sobrepostas)", sobrepostas, movidas, sem));
            }
            catch { }
        }

        // === FRONTEIRA ACESSÓRIOS — flags e helpers ===

        // Flags da fronteira de acessórios: lidas da configuração (LerBoolCfg / ArtemisConfig).
        void CarregarFlagsDaFronteiraAcessorio()
        {
            // Each flag reads its own config key and keeps its current value as the default.
            ACC_PULAR_INTERNO_DE_LOUCA = LerBoolCfg("acessorio_pular_interno_de_louca", ACC_PULAR_INTERNO_DE_LOUCA);
            ACC_PULAR_INTERNO_DE_CONEXAO = LerBoolCfg("acessorio_pular_interno_de_conexao", ACC_PULAR_INTERNO_DE_CONEXAO);
            ACC_EXCLUIR_TRANSICAO = LerBoolCfg("acessorio_excluir_transicao", ACC_EXCLUIR_TRANSICAO);
            ACC_PULAR_MARCADOR_NOME = LerBoolCfg("acessorio_pular_marcador_nome", ACC_PULAR_MARCADOR_NOME);
            // The keyword list is replaced only when the raw config value is not blank. A read
            // failure keeps the current list.
            try { string raw = ArtemisConfig.GetRaw("acessorio_marcador_nome_palavras", ""); if (!string.IsNullOrWhiteSpace(raw)) ACC_MARCADOR_PALAVRAS = raw; } catch { }
            // PALAVRAS-CHAVE PARAMETRIZÁVEIS
            List<string> marcadores = new List<string>();
            // Keywords are separated by semicolons and normalised, and any part that is empty
            // after normalising is dropped.
            foreach (string part in ACC_MARCADOR_PALAVRAS.Split(';'))
            {
                string norm = NormalizarAcessorio(part);
                if (norm.Length > 0) marcadores.Add(norm);
            }
            _accMarcadorPalavras = marcadores.ToArray();
            // If no usable keyword remains, the name-marker skip is switched off for this run,
            // because there is nothing to match against.
            if (_accMarcadorPalavras.Length == 0) ACC_PULAR_MARCADOR_NOME = false; // chave vazia neutraliza, sem trocar o default declarado
            ACC_CONEXAO_INCLUI = LerBoolCfg("conexao_incluir_acessorios", ACC_CONEXAO_INCLUI);
            ACC_CONEXAO_SO_TRANSICAO = LerBoolCfg("conexao_acessorio_so_transicao", ACC_CONEXAO_SO_TRANSICAO);
            // palavras-chave de transição
            try { string raw = ArtemisConfig.GetRaw("conexao_acessorio_palavras", ""); if (!string.IsNullOrWhiteSpace(raw)) ACC_PALAVRAS_TRANSICAO = raw; } catch { }
            List<string> palavras = new List<string>();
            foreach (string part in ACC_PALAVRAS_TRANSICAO.Split(';'))
            {
                string norm = NormalizarAcessorio(part);
                if (norm.Length > 0) palavras.Add(norm);
            }
            // If every configured transition word is empty, the built-in list is used instead, so
            // the list is never empty here.
            if (palavras.Count == 0)
            {
                foreach (string d in "bucha;transicao;transic;reducao;reduc;adaptador;adapt;uniao;luva;nipel;niple;flange".Split(';'))
                    palavras.Add(NormalizarAcessorio(d));
            }
            _accPalavrasTransicao = palavras.ToArray();
            // The overlap warning is raised when connections include accessories without being
            // limited to transitions.
            _accAvisoSobreposicao = ACC_CONEXAO_INCLUI && !ACC_CONEXAO_SO_TRANSICAO;
        }

        // Minúsculas e sem acentos — critério de bucket textual estável
        static string NormalizarAcessorio(string s)
        {
            // Returns an empty string for null or blank input, so callers can compare and call
            // Contains without checking for null.
            if (string.IsNullOrWhiteSpace(s)) return "";
            string low = s.Trim().ToLowerInvariant();
            StringBuilder sb = new StringBuilder(low.Length);
            // Form D splits accented letters into a base letter and a combining mark, and the loop
            // drops those marks. For example, " Redução" is trimmed and lowered to "redução" and
            // then becomes "reducao".
            foreach (char c in low.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }
            return sb.ToString();
        }

        // O acessorio pertence ao conexoes se o nome da familia ou do tipo contem uma palavra de transicao.
        bool AcessorioEhDominioDoConexoes(Element el)
        {
            // Gives false unless transition exclusion is on, connections include accessories and
            // at least one transition word is loaded.
            if (!ACC_EXCLUIR_TRANSICAO) return false;
            if (!ACC_CONEXAO_INCLUI) return false;
            if (_accPalavrasTransicao == null || _accPalavrasTransicao.Length == 0) return false;
            // When the family name cannot be read, it becomes "?", which only a "?" keyword would
            // match.
            string fam = NormalizarAcessorio(NomeFamiliaDeAcessorio(el));
            string tipo = "";
            try
            {
                // The type name is read separately and stays empty if the lookup fails.
                Element t = _doc.GetElement(el.GetTypeId());
                if (t != null) tipo = NormalizarAcessorio(t.Name);
            }
            catch { }
            foreach (string p in _accPalavrasTransicao)
            {
                // Matching is by substring on the normalised names. The keyword "reduc" therefore
                // matches a family named "Redução excêntrica".
                if (fam.Contains(p) || tipo.Contains(p)) return true;
            }
            return false;
        }

        // Sobe a cadeia SuperComponent ate a RAIZ.
        static Element RaizDaHierarquiaAcessorio(Element el, out int profundidade)
        {
            // Anything that is not a FamilyInstance is its own root, at depth 0.
            profundidade = 0;
            FamilyInstance fi = el as FamilyInstance;
            if (fi == null) return el;
            Element atual = el;
            // The climb stops at 16 levels, when there is no parent, or when reading the parent
            // throws. profundidade counts the levels actually climbed.
            for (int i = 0; i < 16; i++)
            {
                FamilyInstance pai;
                try { pai = fi.SuperComponent as FamilyInstance; }
                catch { break; }
                if (pai == null) break;
                atual = pai; fi = pai; profundidade++;
            }
            return atual;
        }

        // Sigla do acessorio pela tabela de siglas do projeto (lida uma vez). Leitor de dados, nunca escritor.
        string SiglaDoAcessorio(Element el)
        {
            try
            {
                // The table is loaded only once. The flag is set before the load, so a failed load
                // leaves the table null and this method then returns null on every later call.
                if (!_accTabelaSiglasLida)
                {
                    _accTabelaSiglasLida = true;
                    try { _accTabelaSiglas = RegrasSigla.Carregar(CategoriaSigla.Acessorios); }
                    catch { _accTabelaSiglas = null; }
                }
                if (_accTabelaSiglas == null || el == null) return null;
                ResultadoSigla r = RegrasSigla.Resolver(_accTabelaSiglas,
                    GravacaoTagPecaAcessorio.ContextoDaPeca(_doc, el));
                // A blank or missing acronym is returned as null, never as an empty string.
                string s = r != null ? (r.Sigla ?? "").Trim() : "";
                return s.Length > 0 ? s : null;
            }
            catch { return null; }
        }

        // Leitura de dados: categoria do acessorio.
        static long CategoriaDeAcessorio(Element el)
        {
            // Returns 0 when the element or its category is missing, or when reading the id
            // throws.
            try { Category c = el?.Category; return c != null ? ElementIdCompat.ValorId(c.Id) : 0L; } catch { return 0L; }
        }
        // Nome da familia; cai no nome do elemento se preciso.
        static string NomeFamiliaDeAcessorio(Element el)
        {
            try
            {
                // Uses the family name from the shared helper when the instance has a symbol with
                // a family. Otherwise it falls back to the element name, and to "?" when that is
                // missing or an exception occurs.
                if (el is FamilyInstance fi && fi.Symbol?.Family != null) return Artemis.Shared.EscolhasDoLote.FamiliaDe(fi.Symbol);
                return el?.Name ?? "?";
            }
            catch { return "?"; }
        }
    }
}
