using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Shared;
using Artemis.FrontEnd.Shared;
namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Insere as tags das peças: cria cada tag sem leader, mede a caixa de texto e depois
        /// liga o leader — livre (ponta e cotovelo escolhidos pelo motor) ou clássico (ponta no
        /// conector, cotovelo calculado a partir da cabeça). Em seguida aplica a rede de leaders.
        /// Retorna (inseridas, erros).
        /// </summary>
        private (int ok, int err) InserirTagsCorpo(System.Collections.Generic.List<AlvoEntry> entries)
        {
            int     ok  = 0, err = 0;
            // Minimum elbow length derived from MIN_ELBOW_MM through MmP; it is passed to every
            // classic elbow computation in this run.
            double  eps = MmP(MIN_ELBOW_MM);

            // Carrega as flags da saída real e limpa a telemetria
            CarregarFlagsDaSaidaRealT07Peca();
            _telSaidaPeca.Reset();

            var inseridas = new System.Collections.Generic.List<TagInseridaT07>();
            var passaram = new System.Collections.Generic.List<AlvoEntry>();

            using (var tx = new Transaction(_doc, "RaltaTix - Tags Pecas"))
            {
                tx.Start();
                try
                {
                    // Fase A: cria as tags sem leader, na posição avaliada
                    var fase = new System.Collections.Generic.List<(AlvoEntry alvo, IndependentTag tag)>();
                    foreach (var e in entries)
                    {
                        try
                        {
                            FamilySymbol sym = GetSymForEl(e.el);
                            // An element with no tag symbol counts as an error and gets no tag at
                            // all.
                            if (sym == null) { err++; continue; }

                            var          r    = new Reference(e.el);
                            var          conn = e.connPt;
                            var          pos  = PtDeUv(e.uTag, e.vTag, conn);
                            IndependentTag it = IndependentTag.Create(_doc, sym.Id, _view.Id,
                                r, false, TagOrientation.Horizontal, pos);
                            // A failure in batch metrics must not stop the tag from being created,
                            // so it is swallowed.
                            try { Artemis.BackEnd.Detalhamento.BatchMetrics.RegistrarTag("Peças", it); } catch { }

                            // The head is set again at the evaluated position right after
                            // creation, so phase B starts from that position.
                            it.TagHeadPosition = pos;
                            fase.Add((e, it));
                        }
                        catch { err++; }
                    }
                    try
                    {
                        // Regeneration must happen before the text boxes are measured. If it
                        // fails, the flag is set and every measurement below is skipped instead of
                        // aborting the transaction.
                        _doc.Regenerate();
                    }
                    catch { _telSaidaPeca.RegenerateFalhou = true; }

                    var caixas = new CaixaTextoTag[fase.Count];
                    // When regeneration failed, Medir is not called, so the slot keeps its default
                    // value and zC stays 0. The slot is still recorded, so the telemetry count
                    // matches the number of tags.
                    for (int k = 0; k < fase.Count; k++)
                    { int zC = 0; if (!_telSaidaPeca.RegenerateFalhou) caixas[k] = MedidorCaixaTexto.Medir(fase[k].tag, _view, _right, _up, out zC); _telSaidaPeca.RegistrarMedida(caixas[k], zC); }

                    // Fase B: desenha leaders usando offset dinâmico
                    for (int k = 0; k < fase.Count; k++)
                    {
                        var (e, it) = fase[k];
                        var cx = caixas[k];
                        // When the box was not measured, all offsets and half sizes fall back to
                        // 0. The classic elbow is then computed from the unshifted head.
                        double offU = cx.Ok ? cx.OffU : 0.0;
                        double offV = cx.Ok ? cx.OffV : 0.0;
                        double halfU = cx.Ok ? cx.MeiaU : 0.0;
                        double halfV = cx.Ok ? cx.MeiaV : 0.0;

                        try
                        {
                            XYZ connPt = e.connPt;
                            // Cabeça: no modo cabeça, decidida pela telemetria da saída real; senão, a avaliada
                            double uHead = e.uTag;
                            double vHead = e.vTag;
                            // In head mode the telemetry may move the head away from the evaluated
                            // uTag/vTag. Otherwise uHead/vHead stay equal to the evaluated values.
                            if (SAIDA_REAL_MODO_CABECA_PECA) _telSaidaPeca.DecidirCabeca(e.uTag, e.vTag, cx, out uHead, out vHead);
                            if (Artemis.BackEnd.Detalhamento.NegociacaoGlobal.Ligada) AnotarCabecaLancadaPecaNG(e, uHead, vHead);
                            // Compara a cabeça lançada com a avaliada
                            _telSaidaPeca.CompararComAvaliada(cx, e.meiaU, e.meiaV);
                            XYZ pontaCabeca = PtDeUv(uHead, vHead, connPt);
                            it.TagHeadPosition = pontaCabeca;
                            it.HasLeader       = true;
                            it.LeaderEndCondition = LeaderEndCondition.Free;
                            double uH = uHead + offU;
                            double vH = vHead + offV;

                            // Cotovelo clássico, a partir da cabeça deslocada pela caixa de texto
                            double uCot, vCot;
                            CotoveloClassicoPeca(uH, vH, e.uConn, e.vConn, eps, out uCot, out vCot);

                            var refIt   = new Reference(e.el);
                            // The free leader is attempted only when the cfg flag is on and all
                            // four engine values (touch U/V, elbow U/V) are numbers. A single NaN
                            // sends the tag to the classic leader.
                            bool livre = LEADER_LIVRE_PECA
                                         && !double.IsNaN(e.UToque) && !double.IsNaN(e.VToque)
                                         && !double.IsNaN(e.UCot)   && !double.IsNaN(e.VCot);
                            // The classic elbow is always computed, even on the free path, so it
                            // is ready if setting the free leader throws.
                            XYZ cotPtGeo = PtDeUv(uCot, vCot, connPt);   // fallback (classico)

                            // LEADER LIVRE (cfg peca_leader_livre): a ponta é o ponto de toque sobre a peça
                            // (ou o toque reconstruído em UV) e o cotovelo é o escolhido pelo motor.
                            // Se falhar, cai no leader clássico.
                            bool okEct = false;
                            long ectId = 0L;
                            // ectId stays 0 when ElId throws; the inserted record is still created
                            // with that id.
                            try { ectId = e.ElId; } catch { }
                            if (livre)
                            {
                                try
                                {
                                    // The cast to object makes this a plain reference null check.
                                    // With a surface point the end goes there; otherwise it is
                                    // rebuilt from the touch UV in the plane of connPt.
                                    XYZ pontaEnd = ((object)e.PtToqueRef != null) ? e.PtToqueRef : PtDeUv(e.UToque, e.VToque, connPt);
                                    double uCotOut = e.UCot, vCotOut = e.VCot;
                                    // Only in elbow mode is the engine elbow adjusted by the real
                                    // output. In head mode the engine elbow is used as is, because
                                    // the head was already moved above.
                                    if (!SAIDA_REAL_MODO_CABECA_PECA) { AplicarSaidaRealPeca(e, offU, offV, halfU, halfV, ref uCotOut, ref vCotOut); _telSaidaPeca.RegistrarModoCotovelo(e.uTag, e.vTag, e.UCot, e.VCot, e.UToque, e.VToque, uCotOut, vCotOut); }
                                    XYZ elbOut = PtDeUv(uCotOut, vCotOut, connPt);
                                    it.SetLeaderEnd(refIt, pontaEnd);
                                    it.SetLeaderElbow(refIt, elbOut);
                                    okEct = true;
                                    // The counters are incremented only after both leader calls
                                    // succeed, so a partial failure is not counted as free.
                                    _pecaPontasLivres++;
                                    if ((object)e.PtToqueRef != null) _pecaPontasNaSuperficie++;
                                }
                                catch { okEct = false; }   // falhou → classico abaixo
                            }
                            // If the free path threw after SetLeaderEnd, the classic path
                            // overwrites both end and elbow, so no tag is left with a mixed
                            // leader.
                            if (!okEct)
                            {
                                it.SetLeaderEnd(refIt, connPt);
                                it.SetLeaderElbow(refIt, cotPtGeo);
                                _pecaPontasClassicas++;
                            }
                            // Reafirma a posição da cabeça depois de ligar o leader
                            it.TagHeadPosition = pontaCabeca;

                            // ok is counted before the deviation telemetry, whose failures are
                            // swallowed, so telemetry can never turn a placed tag into an error.
                            ok++;
                            // Medicao da SAIDA REAL: desvio entre a cabeça lançada e o cotovelo avaliado.
                            if (SAIDA_REAL_MODO_CABECA_PECA)
                            {
                                try
                                {
                                    // On the free path the engine elbow and touch are passed both
                                    // as evaluated and as launched values. The classic path
                                    // recomputes the elbow from the evaluated head to compare it
                                    // with the one actually drawn from the launched head.
                                    if (okEct) _telSaidaPeca.RegistrarDesvio(cx, e.uTag, e.vTag, uHead, vHead, e.UCot, e.VCot, e.UToque, e.VToque, e.UCot, e.VCot, e.UToque, e.VToque, true);
                                    else
                                    { double uCotOld, vCotOld; CotoveloClassicoPeca(e.uTag + offU, e.vTag + offV, e.uConn, e.vConn, eps, out uCotOld, out vCotOld); _telSaidaPeca.RegistrarDesvio(cx, e.uTag, e.vTag, uHead, vHead, uCotOld, vCotOld, e.uConn, e.vConn, uCot, vCot, e.uConn, e.vConn, false); }
                                }
                                catch { }
                            }
                            // Only tags whose leader was attached reach these two lists. Both
                            // lists grow together, so index k of inseridas belongs to index k of
                            // passaram.
                            inseridas.Add(new TagInseridaT07 { Tag = it, Ref = refIt, Cx = cx, Id = ectId, RefPt = connPt });
                            passaram.Add(e);
                        }
                        catch { err++; }
                    }
                    // Aplica a rede de leaders sobre as tags inseridas
                    try
                    {
                        // A failure in the leader network is counted in the telemetry but does not
                        // roll back the tags already placed.
                        Artemis.BackEnd.Detalhamento.LeitorLeaderT07.AplicarRede(inseridas, _telSaidaPeca, _right, _up);
                    }
                    catch { _telSaidaPeca.RedeErro++; }

                    // The commit happens only after both phases and the network; nothing before
                    // this point is saved on its own.
                    tx.Commit();
                }
                catch { tx.RollBack(); throw; }
            }

            // Depois do commit: prolonga as pontas sem bolinha
            try { ProlongarPontasSemBolinhaPeca(inseridas, passaram); }
            catch (System.Exception ePonta) { _d210TelPeca.AnotarErro(ePonta); }

            // Log final da fase
            try
            {
                // Every counted tag should have gone through exactly one of the two leader paths.
                // For example, 5 free and 3 classic against ok = 8 gives no warning. These
                // counters are fields and are not reset in this method, so a mismatch also shows
                // counts carried over from earlier.
                var somaPecaPonta = _pecaPontasLivres + _pecaPontasClassicas;
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(CultureInfo.InvariantCulture, "  [PONTA-PECA] leader livre {0} | {1} no L ESCOLHIDO pelo motor (destes, {2} com a ponta num VERTICE REAL da silhueta = profundidade da superficie; {3} reconstruidos no plano do refPt), {4} no classico (conector/centro do BB) | {5} tag(s) inserida(s), {6} erro(s){7} — cfg peca_leader_livre",
                    LEADER_LIVRE_PECA ? "LIGADO" : "DESLIGADO", _pecaPontasLivres, _pecaPontasNaSuperficie, System.Math.Max(0, _pecaPontasLivres - _pecaPontasNaSuperficie), _pecaPontasClassicas, ok, err, somaPecaPonta == ok ? "" : string.Format(CultureInfo.InvariantCulture, " ⚠️ SOMA {0} != ok {1}", somaPecaPonta, ok)));
            }
            catch { }
            // Medicao da saida real + rede + angulo do leader + regua de conflito existente + pontas.
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(SAIDA_REAL_MODO_CABECA_PECA ? _telSaidaPeca.ResumoSaida() : (ResumoSaidaRealPeca() + _telSaidaPeca.SufixoModoCotovelo())); } catch { }
            // Angles are measured after the commit, on the final leaders, and before their summary
            // is logged on the next lines.
            try { Artemis.BackEnd.Detalhamento.LeitorLeaderT07.MedirAngulos(inseridas, _telSaidaPeca, _right, _up); } catch { }
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(_telSaidaPeca.ResumoRede()); } catch { }
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(_telSaidaPeca.ResumoAngulo()); } catch { }
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(ReguaConflitoExistentePeca(inseridas)); } catch { }
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(ReguaPontaDesenhadaPeca(inseridas, passaram) + SufixoD210Peca(inseridas, passaram)); } catch { }
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoD210Peca()); } catch { }
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(ReguaPontaViewPeca(inseridas, passaram)); } catch { }
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoPontaPorConectorPeca(entries)); } catch { }

            // Conferência das tags do usuário nos itens tagueados
            try
            {
                GravacaoTagPecaAcessorio.ConferirTagsDoUsuario(
                    _doc,
                    inseridas.Select(x => x?.Tag).ToList(),
                    passaram.Select(x => x?.el).ToList(),
                    Artemis.Shared.CategoriaTagRaltaTix.Peca,
                    "Detalhar Pecas");
            }
            catch { }

            return (ok, err);
        }

        // ===================================================================
        // FLAGS DO MOTOR DAS PEÇAS (peca_motor_novo)
        // ===================================================================

        /// <summary>
        /// Lê as flags do motor das peças (peca_motor_novo, peca_auditoria_id, peca_poda_diag).
        /// </summary>
        private void CarregarFlagsDoMotorPeca()
        {
            MOTOR_NOVO_PECA = LerBoolCfg("peca_motor_novo", MOTOR_NOVO_PECA);
            // The cast truncates, so 12.9 becomes 12; 0 means no stamp.
            AUDITORIA_ID_PECA = (long)LerDoubleCfg("peca_auditoria_id", 0.0); // carimbo-guia (cfg peca_auditoria_id; 0 = sem carimbo)
            PODA_DIAG_PECA = LerBoolCfg("peca_poda_diag", PODA_DIAG_PECA);
        }

        /// <summary>
        /// Aviso único, no log, quando peca_motor_novo está ligado mas o motor novo das peças ainda
        /// não foi portado: o caminho guloso roda normalmente.
        /// </summary>
        private static void AvisarMotorPecaAusente()
        {
            // The static flag makes the warning appear once while it stays set, not once per view.
            if (_avisouMotorPecaAusente) return;
            _avisouMotorPecaAusente = true;
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [MOTOR-PECA] peca_motor_novo=true, mas o motor ainda NAO foi portado nesta versao — o caminho guloso (ET.06-ET.08b) roda normalmente. Ver 05.3 - LEIA-ME.md, secao 6."); } catch { }
        }

        private static bool LerBoolCfg(string chave, bool padrao)
        {
            return Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg(chave, padrao);
        }

        private static void EmitirRelatorio(string titulo, string corpo, bool naTela)
        {
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [RELATORIO] " + titulo + "\n" + corpo); } catch { }
            // A dialog is shown only outside batch mode; in batch the report goes to the log
            // alone.
            if (naTela && !PoliticaEscrita.EmLote)
            {
                try
                {
                    DialogoAviso.Info(null,
                        "O relatório completo está abaixo e também foi gravado no log do detalhamento.",
                        Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.TituloRelatorioEtapa(titulo), new OpcoesAviso {
                            Detalhes = corpo,
                            RotuloDetalhes = "Mostrar relatório"
                        });
                }
                catch { }
            }
        }

        private static void LogarSaidaSilenciosa(string motivo)
        {
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [05.3] " + motivo); } catch { }
        }

        // Pré-requisito ausente: no lote não abre caixa, só registra no log o primeiro
        // parágrafo do texto; fora do lote, mostra o alerta.
        private static void AvisarPreRequisitoAusente(string titulo, string texto)
        {
            // In batch mode no dialog is shown; only the first paragraph of the text is logged.
            if (PoliticaEscrita.EmLote)
            {
                LogarSaidaSilenciosa("INTERROMPIDO nesta vista (lote: sem caixa) — " + Artemis.BackEnd.Detalhamento.RegrasComunsPecaAcessorio.PrimeiroParagrafo(texto));
                return;
            }
            DialogoAviso.Alerta(null, texto, titulo);
        }

        // Resumo dos layouts de grupo escolhidos na ET.07 — informativo, só no log.
        private void LogarResumoLayouts(System.Collections.Generic.List<Detalhamento.GrupoLayout> grupos, int pendentes)
        {
            try
            {
                // With no groups, only the pending count is logged and no layout list is built.
                if (grupos == null || grupos.Count == 0) { Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(CultureInfo.InvariantCulture, "  [ET.07] {0} pendente(s) de conflito, 0 grupo(s) formado(s) — nenhum layout de grupo aplicado.", pendentes)); return; }
                var porLayout = new System.Collections.Generic.Dictionary<string, int>();
                int comEscolha = 0;
                // Groups with no chosen layout or an empty name are skipped here and counted later
                // as without choice. For example, 5 groups named A, A, B, null, "" give "A=2, B=1
                // | 2 sem escolha".
                foreach (var g in grupos) { string n = g?.melhor?.nome; if (string.IsNullOrEmpty(n)) continue; else comEscolha++; int c; porLayout[n] = porLayout.TryGetValue(n, out c) ? c + 1 : 1; }
                int semEscolha = grupos.Count - comEscolha;
                // The most frequent layout is listed first.
                string sLay = string.Join(", ", porLayout.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + "=" + kv.Value).ToArray());
                string sSe = semEscolha > 0 ? " | " + semEscolha + " sem escolha" : "";
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(CultureInfo.InvariantCulture, "  [ET.07] {0} pendente(s) -> {1} grupo(s) | layout escolhido: {2}{3}", pendentes, grupos.Count, string.IsNullOrEmpty(sLay) ? "(nenhum)" : sLay, sSe));
            }
            catch { }
        }

        // Resumo da ET.08 (ruins iniciais, iterações, trocas de lado, bumps) — só no log.
        private void LogarResumoBump(int ruinsInicial, int iterGastas, int maxIter, int trocasDir, int trocasBump, int movimentos)
        {
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(CultureInfo.InvariantCulture, "  [ET.08] ruins iniciais {0} (dist > {1:F0}mm) | iteracoes {2}/{3} | trocas de lado {4} | bumps {5} | movimentos registrados {6}", ruinsInicial, DIST_RUIM_MM, iterGastas, maxIter, trocasDir, trocasBump, movimentos)); }
            catch { }
        }

        // Resumo da ET.08b: sobrepostas, reposicionadas e as que ficam sem alternativa (a diferença).
        private void LogarResumoSobreposicao(int sobrepostas, int movidas)
        {
            // The difference is clamped at 0 so the log never shows a negative count when moved
            // exceeds overlapped.
            try { int semAlt = sobrepostas - movidas; if (semAlt < 0) semAlt = 0; Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(CultureInfo.InvariantCulture, "  [ET.08b] {0} par(es)/tag(s) sobreposta(s) | {1} reposicionada(s) | {2} sem alternativa (ficam sobrepostas)", sobrepostas, movidas, semAlt)); }
            catch { }
        }

        // --- FRONTEIRA DO LOTE ---

        /// <summary>
        /// Lê as flags de fronteira (peças aninhadas e marcador de nome) e monta a lista
        /// normalizada de palavras do marcador.
        /// </summary>
        private void CarregarFlagsDaFronteiraPeca()
        {
            PECA_PULAR_INTERNO_DE_LOUCA = LerBoolCfg("peca_pular_interno_de_louca", PECA_PULAR_INTERNO_DE_LOUCA);
            PECA_PULAR_MARCADOR_NOME = LerBoolCfg("peca_pular_marcador_nome", PECA_PULAR_MARCADOR_NOME);
            // Só substitui a lista padrão se a cfg vier preenchida.
            try {
                string cfgNomes = ArtemisConfig.GetRaw("peca_marcador_nome_palavras", "");
                // A blank cfg value keeps the current word list instead of clearing it.
                if (!string.IsNullOrWhiteSpace(cfgNomes)) PECA_MARCADOR_PALAVRAS = cfgNomes;
            } catch { }
            // Lista separada por ';', normalizada palavra a palavra.
            var novasPalavras = new System.Collections.Generic.List<string>();
            // Empty or blank entries are dropped, so "a;;b;" yields two words.
            foreach (var p in PECA_MARCADOR_PALAVRAS.Split(';'))
            {
                string norm = NormalizarPeca(p);
                if (norm.Length > 0) novasPalavras.Add(norm);
            }
            _pecaMarcadorPalavras = novasPalavras.ToArray();
            // Sem palavras, a regra do marcador de nome fica desligada
            if (_pecaMarcadorPalavras.Length == 0) PECA_PULAR_MARCADOR_NOME = false;
        }

        /// <summary>
        /// Normalização estável (minúsculas, sem acento), para comparar nome da
        /// instância com palavra da lista sem depender da cultura atual.
        /// </summary>
        private static string NormalizarPeca(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // FormD splits accented letters into a base letter plus a combining mark, and removing
            // the non-spacing marks leaves the base. For example, "Lavatório" becomes "lavatorio",
            // so the comparison works the same under any culture.
            string norm = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(norm.Length);
            foreach (char c in norm)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Sobe a cadeia SuperComponent até a RAIZ (no máximo 16 níveis) e devolve também
        /// a profundidade (0 = sem SuperComponent).
        /// </summary>
        private static Element RaizDaHierarquiaPeca(Element el, out int profundidade)
        {
            profundidade = 0;
            var fi = el as FamilyInstance;
            // An element that is not a family instance is its own root at depth 0.
            if (fi == null) return el;
            var atual = el;
            // The 16-level guard bounds the climb even on a looping or very deep chain, so the
            // depth is never above 16.
            for (int guard = 0; guard < 16; guard++)
            {
                FamilyInstance pai;
                // If reading the parent throws, the climb stops and the last element reached is
                // returned as the root.
                try { pai = fi.SuperComponent as FamilyInstance; }
                catch { break; }
                if (pai == null) break;
                atual = pai;
                fi = pai;
                profundidade++;
            }
            return atual;
        }

        /// <summary>Id da categoria da instância — 0 se indisponível.</summary>
        private static long CategoriaDePeca(Element el)
        {
            try { return el?.Category?.Id.ValorId() ?? 0L; }
            catch { return 0L; }
        }

        /// <summary>
        /// Nome da FAMÍLIA do símbolo ou, sem símbolo, o do elemento — é o nome que o usuário reconhece.
        /// </summary>
        private static string NomeFamiliaDePeca(Element el)
        {
            try
            {
                if (el is FamilyInstance fi && fi.Symbol?.Family != null)
                    return Artemis.Shared.EscolhasDoLote.FamiliaDe(fi.Symbol);
                return el?.Name ?? "?";
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Peça válida para tag? Os cortes só valem com cfg peca_pular_interno_de_louca ligada:
        /// recusa a peça aninhada (profundidade &gt; 0) numa peça hidrossanitária e a peça com marcador de nome.
        /// </summary>
        private bool AlvoLegitimoDePeca(Element el)
        {
            if (el == null) return false;
            // With the rule off, every element is accepted and counted, but no acceptance sample
            // is recorded.
            if (!PECA_PULAR_INTERNO_DE_LOUCA) { _pecaAceitas++; return true; }
            int prof;
            var raiz = RaizDaHierarquiaPeca(el, out prof);
            // Only a nested element whose root is a plumbing fixture is refused here. One nested
            // under another category continues to the name check.
            if (prof > 0 && CategoriaDePeca(raiz) == (long)BuiltInCategory.OST_PlumbingFixtures)
            {
                _pecaRecusadasInternas++;
                // The samples are capped at 12 so the log line stays short; the counter keeps
                // counting past that.
                if (_pecaAmostras.Count < 12) _pecaAmostras.Add(NomeFamiliaDePeca(el) + " (em " + NomeFamiliaDePeca(raiz) + ")");
                return false;
            }
            if (PecaTemMarcadorDeNome(el)) { _pecaRecusadasMarcador++; if (_pecaAmostrasMarcador.Count < 12) _pecaAmostrasMarcador.Add(NomeFamiliaDePeca(el)); return false; }
            _pecaAceitas++;
            RegistrarAceitePeca(el, prof, raiz);
            return true;
        }

        /// <summary>
        /// O nome da FAMÍLIA ou do TIPO contém uma das palavras da lista
        /// (cfg peca_marcador_nome_palavras) → a peça é recusada.
        /// Só vale com cfg peca_pular_marcador_nome ligada.
        /// </summary>
        private bool PecaTemMarcadorDeNome(Element el)
        {
            if (!PECA_PULAR_MARCADOR_NOME) return false;
            if (_pecaMarcadorPalavras == null || _pecaMarcadorPalavras.Length == 0) return false;
            // The family name and type name are normalized the same way as the list words, so the
            // match ignores case and accents.
            string nomeFamilia = NormalizarPeca(NomeFamiliaDePeca(el));
            string nomeTipo = "";
            try
            {
                var typeEl = _doc.GetElement(el.GetTypeId());
                if (typeEl != null) nomeTipo = NormalizarPeca(typeEl.Name);
            }
            catch { }
            foreach (var palavra in _pecaMarcadorPalavras)
            {
                // This is a substring match, so a short word also matches any longer name that
                // contains it.
                if (nomeFamilia.Contains(palavra) || nomeTipo.Contains(palavra)) return true;
            }
            return false;
        }

        /// <summary>
        /// Amostra das aceitas (só as 12 primeiras), com o motivo do aceite, para o log.
        /// </summary>
        private void RegistrarAceitePeca(Element el, int prof, Element raiz)
        {
            try
            {
                // Only the first 12 accepted elements are sampled; later ones are still counted in
                // _pecaAceitas.
                if (_pecaAmostrasAceitas.Count >= 12) return;
                // Motivo resumido: solta ou aninhada (com a raiz e a categoria dela).
                string motivoAceite = prof == 0
                    ? "solto (prof=0)"
                    : "prof=" + prof.ToString(CultureInfo.InvariantCulture) + " raiz=" + NomeFamiliaDePeca(raiz)
                        + " cat=" + CategoriaDePeca(raiz).ToString(CultureInfo.InvariantCulture);
                _pecaAmostrasAceitas.Add(NomeFamiliaDePeca(el) + " [" + motivoAceite + "]");
            }
            catch { }
        }

        /// <summary>
        /// Resumo da fronteira do lote no log: aceitas, recusadas e amostras.
        /// </summary>
        private void LogarFronteiraPeca()
        {
            try
            {
                if (_pecaAmostrasAceitas.Count > 0)
                    Artemis.BackEnd.Detalhamento.BatchLog.Log("  [FRONTEIRA] ACEITAS (amostra, ate " + 12.ToString(CultureInfo.InvariantCulture) + "): " + string.Join(" | ", _pecaAmostrasAceitas.ToArray()) + "  <- se alguma destas for componente INTERNO, o [prof=] diz por que passou: solto = sem SuperComponent (use o marcador de nome, cfg peca_marcador_nome_palavras); raiz= = a regra do hospedeiro nao recusa essa raiz");
                if (_pecaRecusadasInternas == 0 && _pecaRecusadasMarcador == 0)
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log("  [FRONTEIRA] " + _pecaAceitas.ToString(CultureInfo.InvariantCulture) + " peca(s) aceita(s), 0 recusada(s) — nenhuma peca aninhada em outra peca e nenhum marcador de nome nesta vista.");
                    return;
                }
                Artemis.BackEnd.Detalhamento.BatchLog.Log("  [FRONTEIRA] " + _pecaAceitas.ToString(CultureInfo.InvariantCulture) + " peca(s) aceita(s) | RECUSADAS: " + _pecaRecusadasInternas.ToString(CultureInfo.InvariantCulture) + " aninhada(s) em outra peca hidrossanitaria (cfg peca_pular_interno_de_louca) + " + _pecaRecusadasMarcador.ToString(CultureInfo.InvariantCulture) + " por marcador de nome (cfg peca_pular_marcador_nome)");
                if (_pecaAmostras.Count > 0)
                    Artemis.BackEnd.Detalhamento.BatchLog.Log("  [FRONTEIRA] pecas internas (amostra): " + string.Join(" | ", _pecaAmostras.ToArray()) + "  <- se alguma destas precisa de tag propria, desligue a cfg");
                if (_pecaAmostrasMarcador.Count > 0)
                    Artemis.BackEnd.Detalhamento.BatchLog.Log("  [FRONTEIRA] marcador de nome recusou (amostra): " + string.Join(" | ", _pecaAmostrasMarcador.ToArray()) + "  <- se alguma destas PRECISA de tag propria, tire a palavra de cfg peca_marcador_nome_palavras (ou desligue a regra)");
            }
            catch { }
        }

        // =================================================================
        // PONDERAÇÃO POR CLASSE
        //
        // Com PESOS_UNIFICADOS, cada classe de anotação, de leader e de obstáculo
        // tem peso próprio; sem eles vale a PENALIDADE_ANNOT histórica.
        // =================================================================

        /// <summary>Peso da anotação por classe: unificado ou PENALIDADE_ANNOT histórica.</summary>
        private int PesoDaAnotacaoPorClasse(int classe)
        {
            // Without unified weights every class gets the same PENALIDADE_ANNOT. Any class other
            // than 0 or 1 falls to the text weight.
            if (!PESOS_UNIFICADOS) return PENALIDADE_ANNOT;
            switch (classe)
            {
                case 0: return PESO_OBST_HEADTAG;
                case 1: return PESO_OBST_INDIC;
                default: return PESO_OBST_TEXTO;
            }
        }

        /// <summary>
        /// Peso da classe do LEADER. Sem os pesos unificados: PENALIDADE_ANNOT.
        /// </summary>
        private int PesoDoLeaderPorClasse(int classe)
        {
            if (!PESOS_UNIFICADOS) return PENALIDADE_ANNOT;
            switch (classe)
            {
                case 0: return PESO_LEADER_HEAD_PECA; // cruzar a head tag de outra tag
                case 1: return PESO_CRUZA_LEADER_PECA; // cruzar outro leader ou indicador
                default: return PESO_LEADER_TEXTO;
            }
        }

        /// <summary>
        /// Fator da nota de conflito físico: PESO_CONFLITO_FISICO dividido pelo peso do
        /// obstáculo físico, nunca menor que 1.
        /// </summary>
        private int FatorNotaFisicoEt07()
        {
            // A non-positive physical weight is treated as 1 to avoid dividing by zero.
            int denomEt07 = PESO_OBST_FISICO > 0 ? PESO_OBST_FISICO : 1;
            // This is integer division. For example, 10 / 3 = 3, while 2 / 5 = 0, which is raised
            // to 1 below.
            int f = PESO_CONFLITO_FISICO / denomEt07;
            return f > 0 ? f : 1;
        }

        /// <summary>
        /// Peso do obstáculo por classe, com o peso físico genérico como padrão.
        /// </summary>
        private int PesoDoObstaculo(Detalhamento.TipoObstaculo tipo)
        {
            switch (tipo)
            {
                case Detalhamento.TipoObstaculo.Acessorio: return PESO_OBST_ACESSORIO;
                case Detalhamento.TipoObstaculo.PecaHidro: return PESO_OBST_PECA_HIDRO;
                case Detalhamento.TipoObstaculo.ConectorPecaHidro: return PESO_OBST_CONECTOR_PECA;
                case Detalhamento.TipoObstaculo.OutroFisico: return PESO_OBST_OUTRO;
                default: return PESO_OBST_FISICO;
            }
        }

        /// <summary>
        /// Peso do obstáculo para o leader: metade do peso do obstáculo. Para peça
        /// hidrossanitária com peso positivo, nunca menos que 1.
        /// </summary>
        private int PesoDoObstaculoLeader(Detalhamento.TipoObstaculo tipo)
        {
            if (tipo == Detalhamento.TipoObstaculo.PecaHidro)
            {
                int midPeso = PesoDoObstaculo(tipo);
                // For a plumbing fixture, half is rounded down but kept at least 1: 7 gives 3 and
                // 1 gives 1. A weight of 0 or below gives 0.
                return midPeso > 0 ? System.Math.Max(1, midPeso / 2) : 0;
            }
            // Other types use plain integer halving, so a weight of 1 gives 0 and -3 gives -1,
            // since division truncates toward zero.
            return PesoDoObstaculo(tipo) / 2;
        }
    }
}
