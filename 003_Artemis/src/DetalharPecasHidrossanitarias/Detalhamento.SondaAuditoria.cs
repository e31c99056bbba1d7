/*
 * Records, for the one piece whose element id matches AUDITORIA_ID_PECA, every candidate tag
 * position and possibility together with the stage that discarded it, and writes them as a
 * semicolon CSV. The same code also holds the pass that moves far-away tags closer after
 * negotiation, and the per-view prune diagnostics. SondaIniciarPeca opens a recording, the Sonda*
 * hooks append rows to _sondaLinhasPeca while _sondaPecaAtiva is set, and SondaGravarPeca writes
 * the file and clears the shared buffers. Most hooks bracket their work with
 * PausarOrcamentoParaMedirPeca and RetomarOrcamentoAposMedirPeca. ReaproximarLongesPeca rewrites
 * the chosen-index array in place, and the PodaDiag* methods act only when PODA_DIAG_PECA is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Artemis.BackEnd.Detalhamento;

namespace DetalharPecasHidrossanitarias
{
    /// <summary>
    /// === SONDA DE AUDITORIA — TODAS as possibilidades de uma peça (DIAGNÓSTICO) ===
    ///
    /// O QUE DÁ: liga-se numa PEÇA específica (por `peca_auditoria_id`) e grava um CSV com
    /// cada possibilidade candidata que teve — onde nasceu, para onde apontou, nota, penalidades,
    /// se sobreviveu a cada poda e onde — e o veredito.
    ///
    /// ⚠️ NÃO EXISTE veredito FORA_VISTA: no 05.3, ficar fora da visão PENALIZA a nota, não mata.
    ///
    /// COMO SE LIGA: em preferencias.cfg
    ///   peca_auditoria_id=NNNNN      (ElementId da peça; 0 ou chave ausente = DESLIGADA)
    ///
    /// Aqui tambem ficam a chave que reaproxima as pecas que ficaram longe e o diagnostico
    /// das podas (PODA_DIAG_PECA).
    /// </summary>
    public partial class Detalhamento
    {
        /// <summary>
        /// === CHAVE DO FINAL DA PERNA — reaproximar as pecas que ficaram LONGE ===
        /// Depois da negociacao, pecas cujo leader passou do limiar tentam cada uma trocar
        /// para uma possibilidade MAIS PROXIMA, sobre as posicoes ja escolhidas — nota e
        /// pedagio de conexao nao pioram, e nao pode haver choque com nenhuma outra peca.
        /// Limiar = cfg peca_reaproximar_alem_mm; 0 ou negativo DESLIGA a chave inteira.
        /// Janela/passadas: peca_reaproximar_janela / _passadas.
        /// </summary>
        private int ReaproximarLongesPeca(List<EscolhaPecaNego> cols, int[] idx)
        {
            // When the limit is zero or negative the loop is skipped, but the method still logs
            // the DESLIGADO line and returns 0.
            bool ATIVO = REAPROX_ALEM_MM_PECA > 0;
            int N = cols.Count;
            int corrigidas = 0, longas = 0;
            long testes = 0;
            // cronometro da chave, para o relatorio
            var swChave = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNew();
            // Snapshot of the shared collision counters, which NegoChoquePeca advances. The
            // finally block puts them back so the negotiation report does not include this pass;
            // the local `testes` keeps this pass's own count.
            long chqT0 = _chqTestesPeca, chqC0 = _chqConflitosPeca, chqCabeca0 = _chqSoCabecaPeca, chqLeader0 = _chqComLeaderPeca, cruzAnul0 = _negoAnuladasCruzPeca;
            try
            {
                // With zero or one piece nothing is tested and corrigidas stays 0.
                if (ATIVO && N > 1)
                {
                    // Each pass rescans which pieces are still far, because a move in one pass can
                    // change the situation for the next. The loop stops early at the first pass
                    // that moves nothing.
                    for (int passada = 0; passada < REAPROX_PASSADAS_PECA; passada++)
                    {
                        // quais estao longe, mais longe primeiro
                        List<int> longas2 = new List<int>();
                        // Distance is measured on the currently chosen possibility leque[idx[k]],
                        // and it must be strictly above the limit.
                        for (int k = 0; k < N; k++)
                            if (cols[k].leque[idx[k]].leaderMm > REAPROX_ALEM_MM_PECA) longas2.Add(k);
                        // Sorts by leader length, longest first, with ties broken by piece index
                        // so the order is deterministic. Example: leaders 900, 1200, 900 at k = 0,
                        // 1, 2 give the order 1, 0, 2.
                        longas2.Sort((a2, b2) =>
                        {
                            int c = cols[b2].leque[idx[b2]].leaderMm.CompareTo(
                                    cols[a2].leque[idx[a2]].leaderMm);
                            return c != 0 ? c : a2.CompareTo(b2);
                        });
                        // The report's count of far pieces comes from the first pass only.
                        if (passada == 0) longas = longas2.Count;
                        bool mudou = false;
                        foreach (int k in longas2)
                        {
                            var leque = cols[k].leque;
                            var atual = leque[idx[k]];
                            // Only the first REAPROX_JANELA_PECA entries of the leque are tried; a
                            // shorter leque is tried whole.
                            int janela = Math.Min(leque.Count, REAPROX_JANELA_PECA);
                            for (int i = 0; i < janela; i++)
                            {
                                if (i == idx[k]) continue;
                                var c = leque[i];
                                // A candidate must shorten the leader by more than
                                // LEADER_SEG_MIN_FT. Example: a current leader of 50 with a margin
                                // of 5 accepts only candidates below 45.
                                if (c.leaderMm >= atual.leaderMm - LEADER_SEG_MIN_FT) continue;
                                // Equal nota and equal penalConn are accepted, so the candidate
                                // never worsens the score or the connection toll.
                                if (c.nota > atual.nota) continue;
                                if (c.penalConn > atual.penalConn) continue;
                                bool livre = true;
                                // Tests against each other piece's current choice, including
                                // choices already changed earlier in this same pass, because idx
                                // is updated in place.
                                for (int j = 0; j < N && livre; j++)
                                { if (j == k) continue; testes++; if (NegoChoquePeca(c, cols[k].entry, cols[j].leque[idx[j]], cols[j].entry)) livre = false; }
                                if (!livre) continue;
                                NegLogPeca(string.Format(
                                    "  [REAPROX-PECA] peca {0}: idx {1}->{2}  leader {3:F1}->{4:F1}mm  nota {5}->{6}  dist {7:F1}->{8:F1}mm",
                                    cols[k].id, idx[k], i, atual.leaderMm, c.leaderMm,
                                    atual.nota, c.nota, atual.distMm, c.distMm));
                                // Takes the first acceptable candidate in leque order and stops,
                                // so pieces handled later collide-test against this new position.
                                idx[k] = i;
                                corrigidas++;
                                mudou = true;
                                break;
                            }
                        }
                        // A pass with no move means later passes would find the same state.
                        if (!mudou) break;
                    }
                }
            }
            finally
            {
                // os testes de choque desta chave nao entram nos contadores da negociacao
                _chqTestesPeca = chqT0;
                // Restored even if a collision test throws.
                _chqConflitosPeca = chqC0;
                _chqSoCabecaPeca = chqCabeca0;
                _chqComLeaderPeca = chqLeader0;
                _negoAnuladasCruzPeca = cruzAnul0;
            }
            // The stopwatch is stopped after the counters are restored, so the reported time
            // covers the whole scan.
            swChave.Stop();
            NegLogPeca(!ATIVO
                ? $"  [REAPROX-PECA] DESLIGADO (cfg peca_reaproximar_alem_mm<=0) — pecas ficam onde a negociacao deixou"
                : $"  [REAPROX-PECA] limiar {REAPROX_ALEM_MM_PECA:F0}mm: "
                  + $"{longas} peca(s) alem dele, {corrigidas} reaproximada(s), "
                  + $"{testes:N0} teste(s) de choque, {swChave.ElapsedMilliseconds}ms "
                  + $"— cfg peca_reaproximar_alem_mm / _janela / _passadas");

            // Counts moves summed over all passes; a piece moved in two passes counts twice.
            return corrigidas;
        }

        private static string NP(double x)
        {
            // At most three decimals, trailing zeros dropped, always '.' as the separator.
            // Example: 3.14159 gives "3.142", and 12.5 gives "12.5".
            return x.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string NI(int x)
        {
            // Invariant culture, so no group separators or locale signs end up in the CSV.
            return x.ToString(CultureInfo.InvariantCulture);
        }

        // Texto livre numa coluna do CSV: sem ';' e sem quebra de linha.
        private static string TX(string s)
        {
            // Null and empty both give an empty column.
            if (string.IsNullOrEmpty(s)) return "";
            // Replacing ';' with ',' keeps the column count fixed at the header's 18.
            return s.Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ');
        }

        private void SondaIniciarPeca(long idEl)
        {
            // The previous piece's state is captured first, because SondaGravarPeca clears
            // _sondaPecaAtiva while flushing it.
            bool sondaPecaAnterior = _sondaPecaAtiva;
            SondaGravarPeca();
            if (sondaPecaAnterior)
                Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
            // Zero disables the probe; only the exactly matching element starts recording.
            _sondaPecaAtiva = AUDITORIA_ID_PECA != 0 && idEl == AUDITORIA_ID_PECA;
            if (!_sondaPecaAtiva) return;
            _sondaPecaAtualId = idEl;
            _sondaLinhasPeca.Clear();
            _sondaNotaPeca.Clear();
            // Comment lines come first so the file is self-describing; they count as header rows.
            SondaCabecalhoDoArquivoPeca(idEl);
            // This 18-column order is what every row builder below must match. SondaUvPeca
            // supplies two columns in one string, for example u_mm and v_mm.
            _sondaLinhasPeca.Add("u_mm;v_mm;veredito;culpado;detalhe;nota;nota_cabeca;nota_leader;penal_conn;fx;"
                              + "leader_mm;dist_mm;rank;escolhida;toqueU_mm;toqueV_mm;cotU_mm;cotV_mm");
            // SondaGravarPeca uses this count to tell whether any data row was added after the
            // header.
            _sondaLinhasDeCabecalhoPeca = _sondaLinhasPeca.Count;
        }

        private void SondaCabecalhoDoArquivoPeca(long idEl)
        {
            string vista = "(desconhecida)";
            // A failure while reading the view name is turned into a placeholder instead of
            // aborting the recording.
            try { if (_view != null) vista = _view.Name; } catch { vista = "(nao lida)"; }
            _sondaLinhasPeca.Add("# ARTEMIS 05.3 — AUDITORIA DE POSSIBILIDADES DE TAG (DIAGNOSTICO)");
            // The date format and culture are fixed, so the header does not depend on the
            // machine's locale.
            _sondaLinhasPeca.Add("# peca (ElementId): " + idEl + "   |   vista: " + vista
                               + "   |   escala 1:" + NP(_escala)
                               + "   |   gerado em " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                                                                   CultureInfo.InvariantCulture));
            _sondaLinhasPeca.Add("# ligado por: preferencias.cfg -> peca_auditoria_id=" + idEl
                               + "   (0 ou chave ausente = sonda desligada)");
            _sondaLinhasPeca.Add("#");
            _sondaLinhasPeca.Add("# \u26A0\uFE0F ESTE RECURSO SAI DA VERSAO DE DISTRIBUICAO. Para remove-lo:");
            _sondaLinhasPeca.Add("#   1. apague o arquivo "
                               + "\"05.3 Detalhar Pecas\\05.3.28 - Sonda de Auditoria (DIAGNOSTICO).cs\";");
            _sondaLinhasPeca.Add("#   2. apague as chamadas que comecam com `Sonda` e terminam em `Peca` (grep por \"Sonda\") em 05.3.19c;");
            _sondaLinhasPeca.Add("#   3. apague a leitura de `peca_auditoria_id` em 05.3.00 (CarregarFlagsDoMotorPeca).");
            _sondaLinhasPeca.Add("#   O compilador acha o que sobrar.");
            _sondaLinhasPeca.Add("#");
            _sondaLinhasPeca.Add("# u_mm/v_mm    = deslocamento da CABECA da tag em mm de PAPEL, relativo ao centro da peca");
            _sondaLinhasPeca.Add("# toque/cot    = ponta e cotovelo da linha de chamada, na mesma regua");
            _sondaLinhasPeca.Add("# nota         = nota_cabeca + nota_leader (menor e melhor)");
            _sondaLinhasPeca.Add("# rank         = colocacao no leque ordenado; -1 = nao entrou (morreu antes)");
            _sondaLinhasPeca.Add("# escolhida    = 1 e a escolha do MOTOR GULOSO. A negociacao (05.3.22) roda depois e pode trocar.");
            _sondaLinhasPeca.Add("# vereditos    : NO_LEQUE (viva) | SOBRE_PROPRIO_CORPO | SOBRE_OUTRA_PECA_ALVO |");
            _sondaLinhasPeca.Add("#                PODADA_ILHAS | FORA_DO_STRIDE | SEM_RAMIFICACAO |");
            _sondaLinhasPeca.Add("#                CORTE_COMPRIMENTO | TRUNCADA_LEQUE");
            _sondaLinhasPeca.Add("# NAO existe veredito FORA_VISTA: no 05.3 ficar fora da vista PENALIZA a nota, nao mata.");
            _sondaLinhasPeca.Add("# NAO existe coluna de densidade: o 05.3 nao tem mapa de densidade (ausencia declarada).");
            _sondaLinhasPeca.Add("#");
            _sondaLinhasPeca.Add("# EXCEL PT-BR: separador de coluna = ';' e decimal = '.' (ponto, cultura invariante,");
            _sondaLinhasPeca.Add("#   igual ao CSV do 05.4). Abra por Dados > De Texto/CSV e marque decimal '.',");
            _sondaLinhasPeca.Add("#   senao os numeros entram como TEXTO e a ordenacao por nota fica alfabetica.");
            _sondaLinhasPeca.Add("#");
        }

        private string SondaUvPeca(double u, double v, Detalhamento.AlvoEntry e)
        {
            // f is the model length of 1 mm of paper, so dividing by it turns a model offset into
            // paper mm. Example: with f = 0.5, an offset of 3 becomes 6.
            double f = MmP(1.0);
            // A non-positive factor is replaced so the division below never divides by zero or
            // flips sign.
            if (f <= 0) f = LEADER_SEG_MIN_FT;
            return NP((u - e.uEl) / f) + ";" + NP((v - e.vEl) / f);
        }

        // Possibilidade que MORREU antes de montar o leque (SOBRE_PROPRIO_CORPO /
        // SOBRE_OUTRA_PECA_ALVO). Sem rota, sem nota, sem desenho da linha de chamada.

        private void SondaMorteFaseAPeca(double u, double v, Detalhamento.AlvoEntry e,
            string veredito, long culpado = -1)
        {
            // culpado defaults to -1 when the caller names no culprit element.
            if (!_sondaPecaAtiva) return;
            PausarOrcamentoParaMedirPeca();
            // The row has no route or score: the empty columns keep the 18-column layout, with
            // rank -1 and escolhida 0.
            _sondaLinhasPeca.Add(string.Join(";", new[]
            {
                SondaUvPeca(u, v, e), veredito, culpado.ToString(CultureInfo.InvariantCulture),
                "", "", "", "", "", "", "", "", "-1", "0", "", "", "", ""
            }));
            RetomarOrcamentoAposMedirPeca();
        }

        // Compara as posicoes antes/depois de uma poda e registra o que caiu.

        private void SondaPodaDePosicoesPeca(Detalhamento.AlvoEntry e,
            System.Collections.Generic.List<Detalhamento.PosicaoCandidataPeca> antes,
            System.Collections.Generic.List<Detalhamento.PosicaoCandidataPeca> depois,
            string veredito)
        {
            // Does nothing when the probe is off or either list is missing.
            if (!_sondaPecaAtiva || antes == null || depois == null) return;
            // Quando a poda NAO poda, ela devolve a propria lista.
            if (ReferenceEquals(antes, depois)) return;
            PausarOrcamentoParaMedirPeca();
            // Survivors are found with the element type's equality. A position listed twice in
            // `antes` and absent from `depois` yields two rows.
            var sobraram = new System.Collections.Generic.HashSet<Detalhamento.PosicaoCandidataPeca>(depois);
            for (int i = 0; i < antes.Count; i++)
            {
                var pos = antes[i];
                if (sobraram.Contains(pos)) continue;
                // A position carries a single nota, so it fills both nota and nota_cabeca; the
                // leader columns stay empty.
                _sondaLinhasPeca.Add(string.Join(";", new[]
                {
                    SondaUvPeca(pos.u, pos.v, e), veredito, "0",
                    TX("ilha=" + NI(pos.ilha) + (pos.direta ? " DIRETA" : "") + " rotulo=" + pos.rot),
                    pos.nota.ToString(CultureInfo.InvariantCulture), pos.nota.ToString(CultureInfo.InvariantCulture), "", "", "", "",
                    NP(pos.distMm), "-1", "0", "", "", "", ""
                }));
            }
            RetomarOrcamentoAposMedirPeca();
        }

        // Guarda quantos toques e roteamentos a ultima rota teve, para o motivo do SEM_RAMIFICACAO.

        private void SondaRamificacaoPeca(int nToques, int nSaida)
        {
            if (!_sondaPecaAtiva) return;
            // These values are kept only until the next SondaSemRamificacaoPeca call, which reads
            // them. This call must come first for the same route.
            _sondaRotToques = nToques;
            _sondaRotSaida = nSaida;
        }

        // Possibilidade cuja CABEÇA não achou rota. Não existe colocação no leque.

        private void SondaSemRamificacaoPeca(Detalhamento.PosicaoCandidataPeca pos,
            Detalhamento.AlvoEntry e)
        {
            if (!_sondaPecaAtiva) return;
            PausarOrcamentoParaMedirPeca();
            // The detail text reports the counts stored by SondaRamificacaoPeca; the row has no
            // rank and no leader geometry.
            _sondaLinhasPeca.Add(string.Join(";", new[]
            {
                SondaUvPeca(pos.u, pos.v, e), "SEM_RAMIFICACAO", "0",
                TX(NI(_sondaRotToques) + " toque(s) -> " + NI(_sondaRotSaida)
                   + " roteamento(s): todos os cotovelos caem dentro do retangulo da tag"
                   + " (R3) e as retas nao acharam faixa de corpo"),
                NI(pos.nota), NI(pos.nota), "", "", "", "", NP(pos.distMm), "-1", "0", "", "", "", ""
            }));
            RetomarOrcamentoAposMedirPeca();
        }

        // Copia a lista so quando a sonda esta ligada, para comparar antes/depois de um corte.

        private System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca> SondaCopiaSeLigadaPeca(
            System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca> origem)
        {
            // Returns null when the probe is off. A caller that passes this null to
            // SondaCorteDeComprimentoPeca hits its early return, so no copy is paid for.
            if (!_sondaPecaAtiva || origem == null) return null;
            PausarOrcamentoParaMedirPeca();
            var copia = new System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca>(origem);
            RetomarOrcamentoAposMedirPeca();
            return copia;
        }

        private void SondaNotaDaPossibilidadePeca(Detalhamento.PossibilidadeTagPeca p, int notaCabeca, int notaLeader)
        {
            if (!_sondaPecaAtiva || p == null) return;
            // Keyed by the possibility object; a second call for the same object overwrites the
            // earlier breakdown.
            _sondaNotaPeca[p] = new[] { notaCabeca, notaLeader };
        }

        private string SondaNotaCabecaDe(Detalhamento.PossibilidadeTagPeca p)
        {
            int[] n;
            // An empty column when no breakdown was recorded for this object.
            return _sondaNotaPeca.TryGetValue(p, out n) ? NI(n[0]) : "";
        }

        private string SondaNotaLeaderDe(Detalhamento.PossibilidadeTagPeca p)
        {
            int[] n;
            return _sondaNotaPeca.TryGetValue(p, out n) ? NI(n[1]) : "";
        }

        // Uma linha para CADA possibilidade de um conjunto que caiu.
        // `culpado` e 0 porque este ponto só enxerga a nota e o desenho da linha de chamada.

        private void SondaMortesDePossibilidadesPeca(Detalhamento.AlvoEntry e,
            System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca> mortas,
            string veredito, string detalhe)
        {
            // Does not pause the budget itself; both of its callers in this code pause before
            // calling.
            if (!_sondaPecaAtiva || mortas == null) return;
            for (int i = 0; i < mortas.Count; i++)
            {
                var p = mortas[i];
                // The last four columns are the leader's end point (toque) and its elbow (cot),
                // converted with SondaUvPeca like the head.
                _sondaLinhasPeca.Add(string.Join(";", new[]
                {
                    SondaUvPeca(p.u, p.v, e), veredito, "0", TX(detalhe),
                    NI(p.nota), SondaNotaCabecaDe(p), SondaNotaLeaderDe(p), NI(p.penalConn),
                    NI(FaixaLeaderPeca(p.leaderMm)), NP(p.leaderMm), NP(p.distMm), "-1", "0",
                    SondaUvPeca(p.rot.uFim, p.rot.vFim, e),
                    SondaUvPeca(p.rot.cotU, p.rot.cotV, e)
                }));
            }
        }

        // CORTE DE COMPRIMENTO (CortarComprimentoNaPosicao) — possibilidades que morrem
        // dentro de uma posição que sobreviveu à poda.

        private void SondaCorteDeComprimentoPeca(Detalhamento.AlvoEntry e,
            System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca> antes,
            System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca> depois)
        {
            if (!_sondaPecaAtiva || antes == null || depois == null) return;
            // Only the counts are compared: equal counts log nothing, even if the contents differ.
            if (antes.Count == depois.Count) return;
            PausarOrcamentoParaMedirPeca();
            // Anything in `antes` that is missing from `depois` is reported as cut by length.
            var sobrou = new System.Collections.Generic.HashSet<Detalhamento.PossibilidadeTagPeca>(depois);
            var caiu = new System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca>(antes.Count - depois.Count);
            for (int i = 0; i < antes.Count; i++)
                if (!sobrou.Contains(antes[i])) caiu.Add(antes[i]);
            SondaMortesDePossibilidadesPeca(e, caiu, "CORTE_COMPRIMENTO",
                "quartil do comprimento DENTRO da posicao (CortarComprimentoNaPosicao): "
                + NI(antes.Count) + " -> " + NI(depois.Count));
            RetomarOrcamentoAposMedirPeca();
        }

        // TRUNCADA NO LEQUE: o teto corta a lista JÁ ORDENADA, então o que cai é o pior da ordenação.

        private void SondaTruncadasDoLequePeca(Detalhamento.AlvoEntry e,
            System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca> leque, int corte)
        {
            if (!_sondaPecaAtiva || leque == null) return;
            // An out-of-range cut means nothing was truncated; a cut of 0 reports the whole leque.
            // Example: a leque of 12 with a cut of 8 reports items 8 through 11.
            if (corte < 0 || corte >= leque.Count) return;
            PausarOrcamentoParaMedirPeca();
            var caiu = new System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca>(leque.Count - corte);
            for (int i = corte; i < leque.Count; i++) caiu.Add(leque[i]);
            SondaMortesDePossibilidadesPeca(e, caiu, "TRUNCADA_LEQUE",
                "alem do teto LEQUE_MAX_PECA=" + NI(corte)
                + " (a lista JA estava ordenada, entao estas sao as de pior nota)");
            RetomarOrcamentoAposMedirPeca();
        }

        // Uma linha por possibilidade do leque (depois de ordenar), com a nota DECOMPOSTA
        // e a linha de chamada — cabeça + cotovelo + toque.

        private void SondaLequePeca(System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca> ordenadas, Detalhamento.AlvoEntry e,
            Detalhamento.PossibilidadeTagPeca escolhida)
        {
            if (!_sondaPecaAtiva || ordenadas == null) return;
            PausarOrcamentoParaMedirPeca();
            // Rank is i + 1, so 1 is the first entry after ordering. The chosen entry is matched
            // by reference, not by equal values.
            for (int i = 0; i < ordenadas.Count; i++)
            {
                var p = ordenadas[i];
                _sondaLinhasPeca.Add(string.Join(";", new[]
                {
                    SondaUvPeca(p.u, p.v, e), "NO_LEQUE", "0",
                    TX("rotulo=" + p.rotulo + " ilha=" + NI(p.ilha) + (p.rot.reto?" RETO":" L")),
                    p.nota.ToString(CultureInfo.InvariantCulture), SondaNotaCabecaDe(p), SondaNotaLeaderDe(p), p.penalConn.ToString(CultureInfo.InvariantCulture),
                    FaixaLeaderPeca(p.leaderMm).ToString(CultureInfo.InvariantCulture), NP(p.leaderMm), NP(p.distMm),
                    NI(i + 1), ReferenceEquals(p, escolhida) ? "1" : "0",
                    SondaUvPeca(p.rot.uFim, p.rot.vFim, e), SondaUvPeca(p.rot.cotU, p.rot.cotV, e)
                }));
            }
            RetomarOrcamentoAposMedirPeca();
        }

        // Grava o CSV ao terminar a peça (e ao trocar de peça, para nada acumular junto).

        private void SondaGravarPeca()
        {
            if (!_sondaPecaAtiva) return;
            // Cleared first, so a second call returns at the check above.
            _sondaPecaAtiva = false;
            PausarOrcamentoParaMedirPeca();
            // With no data rows beyond the header, nothing is written and the buffers are just
            // cleared.
            if (_sondaPecaAtualId == 0 || _sondaLinhasPeca.Count <= _sondaLinhasDeCabecalhoPeca)
            {
                _sondaLinhasPeca.Clear();
                _sondaNotaPeca.Clear();
                RetomarOrcamentoAposMedirPeca();
                return;
            }
            // When data output is off, no file is written, but the buffers are still cleared
            // below.
            if (Artemis.SaidaDeDados.Ligada)
                try
                {
                    string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
                    if (!Directory.Exists(pasta)) Directory.CreateDirectory(pasta);
                    // One file per element id, in the user's application-data folder under
                    // Artemis; a later run for the same id overwrites it.
                    string caminho = Path.Combine(pasta, "auditoria_peca_" + _sondaPecaAtualId.ToString(CultureInfo.InvariantCulture) + ".csv");
                    // Rows are joined with the platform newline and written as UTF-8.
                    File.WriteAllText(caminho, string.Join(Environment.NewLine, _sondaLinhasPeca.ToArray()), Encoding.UTF8);
                    BatchLog.Log("  [SONDA-PECA] auditoria da peca " + _sondaPecaAtualId + ": "
                                 + (_sondaLinhasPeca.Count - _sondaLinhasDeCabecalhoPeca) + " possibilidade(s) em " + caminho);
                }
                catch (Exception ex)
                {
                    // A failure while logging the failure is also swallowed, so saving never
                    // throws out of the probe.
                    try { BatchLog.Log("  [SONDA-PECA] FALHOU ao gravar a auditoria: " + ex.Message); } catch { }
                }
            // Resetting the id and buffers here keeps rows of one piece from leaking into the next
            // recording.
            _sondaPecaAtualId = 0;
            _sondaLinhasPeca.Clear();
            _sondaNotaPeca.Clear();
            RetomarOrcamentoAposMedirPeca();
        }

        // ── DIAGNOSTICO DAS PODAS (PODA_DIAG_PECA) ──
        // Por peca: a melhor posicao/possibilidade que cada poda derrubou; por vista: quantas
        // vezes ela seria melhor que a escolhida e quanto de leader isso custou.

        private void PodaDiagResetVista()
        {
            // Per-view totals: resets the counters that PodaDiagVeredito and the prune hooks
            // accumulate across pieces.
            _pdPecas = 0;
            _pdIlhasMelhor = _pdStrideMelhor = _pdCorteMelhor = _pdTruncMelhor = 0;
            _pdOrdemDistCustou = 0;
            _pdOrdemDistMm = _pdOrdemDistPior = 0;
            _pdPisoGanhoMm = _pdPisoPior = 0;
            _pdPisoPecas = 0;
            _pdEmpateNaFaixa = 0;
            _pdVarridas = 0;
            _pdMsDiag = 0;
        }

        private void PodaDiagResetPeca()
        {
            // Per-piece bests are reset to their default before each piece; for this code the
            // default has `tem` false, so the first pruned item always wins.
            if (!PODA_DIAG_PECA) return;
            _pdIlhas = default(Detalhamento.MelhorPosPodada);
            _pdStride = default(Detalhamento.MelhorPosPodada);
            _pdCorte = default(Detalhamento.MelhorPossPodada);
            _pdTrunc = default(Detalhamento.MelhorPossPodada);
        }

        private void PodaDiagPosicoesPodadas(
            System.Collections.Generic.List<Detalhamento.PosicaoCandidataPeca> antes,
            System.Collections.Generic.List<Detalhamento.PosicaoCandidataPeca> depois,
            bool ehIlhas)
        {
            // Same guards as the probe hook: nothing happens unless the flag is on and the prune
            // actually returned a new list.
            if (!PODA_DIAG_PECA || antes == null || depois == null) return;
            if (ReferenceEquals(antes, depois)) return;
            PausarOrcamentoParaMedirPeca();
            DateTime inicio = DateTime.UtcNow;
            var sobraram = new System.Collections.Generic.HashSet<Detalhamento.PosicaoCandidataPeca>(depois);
            // Reads the current best for this prune kind into a local and stores it back at the
            // end.
            Detalhamento.MelhorPosPodada melhor = ehIlhas ? _pdIlhas : _pdStride;
            for (int i = 0; i < antes.Count; i++)
            {
                var pos = antes[i];
                if (sobraram.Contains(pos)) continue;
                melhor.n++;
                // Lower nota wins, and on a tie the smaller distMm wins. Example: (nota 3, 40 mm)
                // beats (3, 55) and loses to (2, 90).
                if (!melhor.tem || pos.nota < melhor.nota
                    || (pos.nota == melhor.nota && pos.distMm < melhor.distMm))
                {
                    melhor.tem = true;
                    melhor.nota = pos.nota;
                    melhor.distMm = pos.distMm;
                }
            }
            // Counts every item scanned, kept or not, as a measure of the diagnostic's work.
            _pdVarridas += antes.Count;
            if (ehIlhas) _pdIlhas = melhor;
            else _pdStride = melhor;
            // Elapsed time is truncated to whole milliseconds, so very short calls add 0.
            _pdMsDiag += (long)(DateTime.UtcNow - inicio).TotalMilliseconds;
            RetomarOrcamentoAposMedirPeca();
        }

        private void PodaDiagPossibilidadePodada(Detalhamento.PossibilidadeTagPeca p, bool ehCorte)
        {
            if (!PODA_DIAG_PECA || p == null) return;
            // Unlike the position prunes, this is called once per dropped possibility rather than
            // with before/after lists.
            Detalhamento.MelhorPossPodada melhor = ehCorte ? _pdCorte : _pdTrunc;
            melhor.n++;
            int faixa = FaixaLeaderPeca(p.leaderMm);
            // Ranking is nota first, then leader band (faixa), then distMm, each lower being
            // better.
            if (!melhor.tem || p.nota < melhor.nota
                || (p.nota == melhor.nota && faixa < melhor.faixa)
                || (p.nota == melhor.nota && faixa == melhor.faixa && p.distMm < melhor.distMm))
            {
                melhor.tem = true;
                melhor.nota = p.nota;
                melhor.faixa = faixa;
                melhor.leaderMm = p.leaderMm;
                melhor.distMm = p.distMm;
            }
            if (ehCorte) _pdCorte = melhor;
            else _pdTrunc = melhor;
        }

        private void PodaDiagVeredito(System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca> leque,
            Detalhamento.PossibilidadeTagPeca esc)
        {
            // Runs once per piece, with the chosen possibility; it turns the per-piece bests into
            // per-view totals.
            if (!PODA_DIAG_PECA || esc == null || leque == null) return;
            PausarOrcamentoParaMedirPeca();
            DateTime inicio = DateTime.UtcNow;
            _pdPecas++;
            int faixaEsc = FaixaLeaderPeca(esc.leaderMm);
            // Counts a piece when a pruned position lay closer than the chosen leader by more than
            // 0.05 mm. Example: a pruned dist of 40 against a chosen leader of 60 counts.
            if (_pdIlhas.tem && _pdIlhas.distMm < esc.leaderMm - 0.05) _pdIlhasMelhor++;
            if (_pdStride.tem && _pdStride.distMm < esc.leaderMm - 0.05) _pdStrideMelhor++;

            // piso: a menor distancia entre as posicoes podadas
            double piso = double.MaxValue;
            if (_pdIlhas.tem && _pdIlhas.distMm < piso) piso = _pdIlhas.distMm;
            if (_pdStride.tem && _pdStride.distMm < piso) piso = _pdStride.distMm;
            if (piso < esc.leaderMm - 0.05)
            {
                // Example: a chosen leader of 60 with a floor of 40 adds 20 to the total gain and
                // updates the worst case if 20 is larger.
                double ganho = esc.leaderMm - piso;
                _pdPisoGanhoMm += ganho;
                _pdPisoPecas++;
                if (ganho > _pdPisoPior) _pdPisoPior = ganho;
            }

            // Pruned possibilities are judged by the full ranking in MelhorQueEscolhidaPeca, not
            // by distance alone.
            if (_pdCorte.tem && MelhorQueEscolhidaPeca(_pdCorte, esc, faixaEsc)) _pdCorteMelhor++;
            if (_pdTrunc.tem && MelhorQueEscolhidaPeca(_pdTrunc, esc, faixaEsc)) _pdTruncMelhor++;

            // empate na faixa: mesma nota, mesmo pedagio e mesma faixa do leader da escolhida
            double menorLeader = esc.leaderMm;
            int empatadas = 0;
            for (int i = 0; i < leque.Count; i++)
            {
                var p = leque[i];
                if (p.nota == esc.nota && p.penalConn == esc.penalConn && FaixaLeaderPeca(p.leaderMm) == faixaEsc)
                {
                    // The chosen option is counted too when it sits in the leque, so more than one
                    // means at least one other tie.
                    empatadas++;
                    if (p.leaderMm < menorLeader) menorLeader = p.leaderMm;
                }
            }
            _pdVarridas += leque.Count;
            if (empatadas > 1) _pdEmpateNaFaixa++;
            // A tie with a leader more than 0.05 mm shorter means the ordering among equals cost
            // extra leader length; that cost is accumulated and the worst is kept.
            if (menorLeader < esc.leaderMm - 0.05)
            {
                double custo = esc.leaderMm - menorLeader;
                _pdOrdemDistCustou++;
                _pdOrdemDistMm += custo;
                if (custo > _pdOrdemDistPior) _pdOrdemDistPior = custo;
            }
            _pdMsDiag += (long)(DateTime.UtcNow - inicio).TotalMilliseconds;
            RetomarOrcamentoAposMedirPeca();
        }

        private bool MelhorQueEscolhidaPeca(Detalhamento.MelhorPossPodada m,
            Detalhamento.PossibilidadeTagPeca esc, int fxEsc)
        {
            // Same ranking as the best-pruned possibility: nota first, then band, then distance,
            // with distance needing a margin of LEADER_SEG_MIN_FT to count as better.
            if (m.nota != esc.nota) return m.nota < esc.nota;
            if (m.faixa != fxEsc) return m.faixa < fxEsc;
            return m.distMm < esc.distMm - LEADER_SEG_MIN_FT;
        }
    }
}
