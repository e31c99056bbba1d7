/*
 * Picks which untagged hydrosanitary parts get tags under a per-subgroup density setting, drops
 * parts whose tags the local floor-plan filter would remove in the open round, relaxes frozen
 * groups of conflicting tag positions, and extends leader ends of tags without a dot to each
 * part's silhouette. The negotiation methods share one fixed-obstacle set, set through
 * DefinirFixosNegoPeca before each gravity, resolve or repair call and cleared with null
 * afterwards. FiltrarPorDensidadePeca reads _elegiveisVistaPeca as its universe, which
 * PularPecasQueAPblTiraria prunes. Counters such as _nRelaxPeca build up across calls and are
 * reported by LogCongelamentoNegoPeca.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using MessageBox = System.Windows.MessageBox;

namespace DetalharPecasHidrossanitarias
{
    // ===========================================================================
    // DensidadePeca.cs  —  controle de DENSIDADE de tags por subgrupo + cobertura
    // do filtro de planta baixa local + silhuetas (envoltoria) das peças.
    //
    // Fragmentos de membros do `Detalhamento` (classe parcial): mesmo namespace,
    // mesma classe, ZERO mudança de comportamento.
    // ===========================================================================
    public partial class Detalhamento
    {
        /// <summary>
        /// D-090 (peças) — relaxamento de um conjunto congelado: tira, uma a uma,
        /// a tag com mais pares em choque até o resto ficar LIVRE (ou acabar o
        /// relógio / o limite de tiradas), recoloca as tiradas contra o resto
        /// fixado, aplica o reparo local (se ligado) e só aceita o novo arranjo
        /// se a gravidade total NÃO piorar. Devolve quantas tags mudaram de lugar.
        /// </summary>
        private int RelaxarTerminalNegoPeca(
            System.Collections.Generic.List<Detalhamento.EscolhaPecaNego> cols,
            System.Collections.Generic.List<int> comp, int[] idx, ref long paresTestados,
            Func<System.Collections.Generic.List<(Detalhamento.PossibilidadeTagPeca, Detalhamento.AlvoEntry)>> fixosDeFora)
        {
            var relogio = RelogioMotor.StartNew();
            int n = comp.Count;
            // A positive NEGO_RELAX_MS_PECA overrides the budget. Otherwise the base cluster time
            // grows by the per-tag time for each tag beyond four, capped by the absolute ceiling:
            // with n = 6 it is base + 2 × per-tag.
            int tetoMs = NEGO_RELAX_MS_PECA > 0 ? NEGO_RELAX_MS_PECA
                : Math.Min(NEGO_MS_TETO_ABS_PECA, NEGO_MS_CLUSTER_PECA + Math.Max(0, n - 4) * NEGO_MS_POR_TAG_PECA);
            var idxOrig = new int[n];
            var leques = new System.Collections.Generic.List<Detalhamento.PossibilidadeTagPeca>[n];
            var entries = new Detalhamento.AlvoEntry[n];
            // The chosen candidate objects are kept, not only their positions, so the original
            // arrangement can be found again by identity if it has to be restored.
            var escolhaOrig = new Detalhamento.PossibilidadeTagPeca[n];
            for (int z = 0; z < n; z++)
            {
                idxOrig[z] = idx[comp[z]];
                leques[z] = cols[comp[z]].leque;
                entries[z] = cols[comp[z]].entry;
                escolhaOrig[z] = leques[z][idxOrig[z]];
            }
            // The baseline gravity is scored against the same outside obstacles that the final
            // score uses, so the two numbers can be compared.
            DefinirFixosNegoPeca(fixosDeFora());
            int gravidadeAntes = GravidadeTotalNegoPeca(leques, entries, idxOrig);
            DefinirFixosNegoPeca(null);

            var resto = new System.Collections.Generic.List<int>(comp);
            var tiradas = new System.Collections.Generic.List<int>();
            var linhas = new System.Collections.Generic.List<string>();
            bool livre = false;
            bool estourou = false;
            _nRelaxPeca++;
            // Each pass removes one tag. The loop stops when fewer than two remain, the removal
            // limit is hit (at least one removal is always allowed), the clock runs out, or the
            // rest resolves.
            while (resto.Count >= 2 && tiradas.Count < Math.Max(1, NEGO_RELAX_MAX_PECA))
            {
                if (relogio.ElapsedMilliseconds >= tetoMs)
                {
                    estourou = true;
                    break;
                }
                // Counts colliding pairs per tag still in the rest. The weight passed in is the
                // larger of the physical-conflict weight and the relax ranking weight.
                long[] conf = ContarConflitosPorTagNegoPeca(cols, resto,
                    Math.Max(PESO_CONFLITO_FISICO, NEGO_RELAX_RANK_CONTAGEM_PECA), out long[] testados);
                // The strict comparison keeps the earliest tag on ties, so the tag removed is the
                // first with the most conflicts.
                int pior = 0;
                for (int m = 1; m < resto.Count; m++)
                {
                    if (conf[m] > conf[pior]) pior = m;
                }
                // The top five, as id=conflicts/pairs tested, are kept only for the log line
                // written at the end.
                var ranking = Enumerable.Range(0, resto.Count)
                    .OrderByDescending(m => conf[m])
                    .Take(5)
                    .Select(m => string.Format("{0}={1:N0}/{2:N0}", cols[resto[m]].id, conf[m], testados[m]));
                linhas.Add(string.Format("tirada {0}: {1} ({2:N0} par(es) em choque) | ranking: {3}",
                    tiradas.Count + 1, cols[resto[pior]].id, conf[pior], string.Join(" · ", ranking)));
                tiradas.Add(resto[pior]);
                resto.RemoveAt(pior);
                // One tag left cannot collide with itself, so the rest counts as free without
                // another resolve.
                if (resto.Count < 2)
                {
                    livre = true;
                    break;
                }
                // The resolver gets at least one second even when the overall budget is nearly
                // spent, so the total time can go past tetoMs.
                long orcamentoMs = Math.Max(1000L, tetoMs - relogio.ElapsedMilliseconds);
                DefinirFixosNegoPeca(fixosDeFora());
                // The group is sorted so the resolver sees the rest in index order, whatever the
                // removal order was.
                var grupo = new System.Collections.Generic.List<int>(resto);
                grupo.Sort();
                bool aindaEmChoque, estourouRelogio;
                try
                {
                    // The finally block clears the shared fixed set even if the resolver throws,
                    // so no later call sees stale obstacles.
                    ResolverClusterIncrementalPeca(cols, grupo, idx, ref paresTestados, orcamentoMs,
                        out aindaEmChoque, out estourouRelogio, false);
                }
                finally
                {
                    DefinirFixosNegoPeca(null);
                }
                // Free and on time means the removed tags are the only ones left to place, so
                // removal stops here.
                if (!aindaEmChoque && !estourouRelogio)
                {
                    livre = true;
                    break;
                }
                // When the resolver ran out of time, removing more tags would have no budget left,
                // so the loop gives up.
                if (estourouRelogio)
                {
                    estourou = true;
                    break;
                }
            }

            // Recoloca as tiradas, uma a uma, contra o resto já fixado.
            int recolocadasLivres = 0;
            // Reinserted tags join this set, so each later tag is placed against the rest plus
            // every tag placed before it, in removal order.
            var colocadas = new HashSet<int>(resto);
            foreach (int tirada in tiradas)
            {
                // A fresh outside list is requested for each tag before the placed tags are added,
                // so additions made for one tag do not carry over to the next.
                var fixos = fixosDeFora();
                foreach (int colocada in colocadas)
                {
                    fixos.Add((cols[colocada].leque[idx[colocada]], cols[colocada].entry));
                }
                DefinirFixosNegoPeca(fixos);
                int escolha = idx[tirada];
                // The tag is solved alone. A non-negative result counts it as placed free, and the
                // chosen index is written back into idx either way.
                int resultado = ResolverSozinhaContraFixosPeca(cols[tirada], ref escolha);
                idx[tirada] = escolha;
                DefinirFixosNegoPeca(null);
                if (resultado >= 0) recolocadasLivres++;
                colocadas.Add(tirada);
            }

            var idxNovo = new int[n];
            for (int z = 0; z < n; z++)
            {
                idxNovo[z] = idx[comp[z]];
            }
            // The optional local repair and the final gravity both run against the outside
            // obstacles, matching the baseline.
            DefinirFixosNegoPeca(fixosDeFora());
            if (NEGO_REPARO_LOCAL_PECA)
            {
                // The repair gets whatever is left of the budget, again at least one second. Its
                // extra outputs are discarded.
                idxNovo = RepararLocalNegoPeca(leques, entries, idxNovo,
                    (int)Math.Max(1000L, tetoMs - relogio.ElapsedMilliseconds),
                    out _, out _, out _, out _);
            }
            int gravidadeDepois = GravidadeTotalNegoPeca(leques, entries, idxNovo);
            DefinirFixosNegoPeca(null);

            // Ties are accepted, so an arrangement of equal gravity replaces the old one.
            bool aceito = gravidadeDepois <= gravidadeAntes;
            for (int z = 0; z < n; z++)
            {
                if (aceito)
                {
                    idx[comp[z]] = idxNovo[z];
                }
                else
                {
                    // Restores by finding the original candidate object in the list, falling back
                    // to the saved index if it is not found.
                    int posOrig = leques[z].IndexOf(escolhaOrig[z]);
                    idx[comp[z]] = posOrig >= 0 ? posOrig : idxOrig[z];
                }
            }
            if (!aceito) _nRelaxRejeitadoPeca++;

            int movimentos = 0;
            // Moves are counted by object identity against the original choice, so after a
            // rejection the count is zero unless restoring by lookup landed on a different object.
            for (int z = 0; z < n; z++)
            {
                if (!ReferenceEquals(leques[z][idx[comp[z]]], escolhaOrig[z])) movimentos++;
            }
            if (livre) _nRelaxLivrePeca++;
            _nTiradasPeca += tiradas.Count;
            _nTiradasLivresPeca += recolocadasLivres;

            NegLogPeca(string.Format(
                "  [NEGOCIA-PECA] relaxamento (D-090) k={0} sem livre: {1} tag(s) tirada(s) -> resto de {2} {3} | recolocadas contra o resto: {4} livre(s), {5} em choque | gravidade {9} -> {10}: {11} | {6} movimento(s) em {7} ms (teto {8} ms)",
                n,
                tiradas.Count,
                resto.Count,
                livre ? "LIVRE" : estourou ? "sem livre (relogio)" : "ainda sem livre",
                recolocadasLivres,
                tiradas.Count - recolocadasLivres,
                movimentos,
                relogio.ElapsedMilliseconds,
                tetoMs,
                gravidadeAntes,
                gravidadeDepois,
                aceito ? "ACEITO" : "REJEITADO (piorava — voltou o arranjo anterior)"));
            foreach (string linha in linhas)
            {
                NegLogPeca("      " + linha);
            }
            return movimentos;
        }

        private void LogCongelamentoNegoPeca()
        {
            // Nothing is logged when incremental negotiation is off. The counters are only summed
            // here, never reset.
            if (!NEGO_INCREMENTAL_PECA) return;
            NegLogPeca(string.Format(
                "  [NEGOCIA-PECA] congelamento (D-089): {0} | {1} conjunto(s) congelado(s), {2} tag(s) | {3} tag(s) sozinha(s) resolvida(s) contra congeladas | reparo local: {4} | {5} cluster(s) reparado(s), {6} movimento(s) | relaxamento (D-090): {7} | {8} cluster(s), {9} com o resto LIVRE, {10} tag(s) tirada(s) ({11} recolocada(s) livre(s)), {12} rejeitado(s) por piorar",
                NEGO_CONGELAR_TERMINAL_PECA ? "LIGADO" : "desligado",
                _nConjCongeladosPeca,
                _nCongeladosPeca,
                _nSozinhasPeca,
                NEGO_REPARO_LOCAL_PECA ? "LIGADO" : "desligado",
                _nReparosPeca,
                _nReparoMovsPeca,
                NEGO_RELAXAR_PECA ? "LIGADO" : "desligado",
                _nRelaxPeca,
                _nRelaxLivrePeca,
                _nTiradasPeca,
                _nTiradasLivresPeca,
                _nRelaxRejeitadoPeca));
        }

        private void CarregarDensidadePeca()
        {
            // A missing, blank or non-integer config value falls back to the default density.
            if (!int.TryParse((ArtemisConfig.GetRaw("poluicao_peca", DENSIDADE_PECA_PADRAO.ToString()) ?? "").Trim(), out int valor))
            {
                valor = DENSIDADE_PECA_PADRAO;
            }
            // Clamps to the range from 0 to the default: a larger value becomes the default, a
            // negative one 0.
            _densidadePoluicaoPeca = Math.Max(0, Math.Min(DENSIDADE_PECA_PADRAO, valor));
        }

        /// <summary>
        /// Escolhe, por subgrupo (família | tipo | sub-área), quantas peças ainda
        /// sem tag precisam ser tagueadas para atingir a densidade configurada;
        /// quando sobra escolha, vão as de menor criticidade (menos vizinhas).
        /// </summary>
        private System.Collections.Generic.List<Element> FiltrarPorDensidadePeca(System.Collections.Generic.List<Element> paraTagear)
        {
            // A null list yields an empty list rather than null.
            if (paraTagear == null) return new System.Collections.Generic.List<Element>();
            // Without the view's eligible list, groups are counted only from the parts passed in,
            // so parts that already have tags are not seen.
            var universo = _elegiveisVistaPeca ?? paraTagear;
            var jaTagueados = _idsJaTagueadosVistaPeca ?? new HashSet<long>();
            // Ids of the parts still waiting for a tag. Only these can be chosen.
            var semTag = new HashSet<long>(paraTagear.Select(el => ElementIdCompat.ValorId(el.Id)));
            var regioes = DensidadePorRegiao.DaVista(_view, "05.3 pecas", null);
            var regiaoDe = new Dictionary<long, int>();
            // The key selector also fills regiaoDe as a side effect. ToList forces it to run fully
            // before the loop reads the map.
            var grupos = universo.GroupBy(el =>
            {
                var tipo = _doc.GetElement(el.GetTypeId()) as ElementType;
                // Elements without a resolvable type all share the "?" group.
                if (tipo == null) return "?";
                string familia = "";
                try { familia = tipo.FamilyName ?? ""; } catch { }
                int regiao = regioes != null ? regioes.Indice(el) : -1;
                regiaoDe[ElementIdCompat.ValorId(el.Id)] = regiao;
                return familia + " | " + tipo.Name + DensidadePorRegiao.Sufixo(regiao);
            }).ToList();

            var escolhidos = new System.Collections.Generic.List<Element>();
            int total = 0;
            int jaComTag = 0;
            int cota = 0;
            int candidatos = 0;
            foreach (var grupo in grupos)
            {
                var membros = grupo.ToList();
                // The region is read from the group's first member only, since the key already
                // carries the region suffix.
                regiaoDe.TryGetValue(ElementIdCompat.ValorId(membros[0].Id), out int regiao);
                int densidade = regioes != null ? regioes.Densidade(regiao, _densidadePoluicaoPeca) : _densidadePoluicaoPeca;
                // Disabled sub-areas add nothing to the totals and get no tags.
                if (regioes != null && regioes.Desligado(regiao)) continue;
                int qtd = membros.Count;
                int comTag = membros.Count(el => jaTagueados.Contains(ElementIdCompat.ValorId(el.Id)));
                var semTagGrupo = membros.Where(el => semTag.Contains(ElementIdCompat.ValorId(el.Id))).ToList();
                // The shared rules turn group size, tags already placed and density into how many
                // tags are still owed. Zero or less means the group is already covered.
                int faltam = RegrasComunsPecaAcessorio.FaltamPorDensidade(qtd, comTag, densidade);
                total += qtd;
                jaComTag += comTag;
                cota += RegrasComunsPecaAcessorio.CotaPorDensidade(qtd, densidade);
                candidatos += semTagGrupo.Count;
                if (faltam <= 0 || semTagGrupo.Count == 0) continue;
                // When the owed count covers all candidates, every candidate is taken with no
                // scoring.
                if (faltam >= semTagGrupo.Count)
                {
                    escolhidos.AddRange(semTagGrupo);
                }
                else
                {
                    // Lowest criticality first, so parts with fewer close neighbours in the view
                    // list are tagged before crowded ones.
                    var ordenados = semTagGrupo
                        .Select(el => new { El = el, Score = CriticidadeDensidadePeca(el, paraTagear) })
                        .OrderBy(x => x.Score)
                        .ToList();
                    escolhidos.AddRange(ordenados.Take(faltam).Select(x => x.El));
                }
            }
            // At full density with no sub-areas, the whole input is returned, replacing the
            // per-group choice.
            if (_densidadePoluicaoPeca >= DENSIDADE_PECA_PADRAO && regioes == null)
            {
                escolhidos = paraTagear;
            }
            // A logging failure is swallowed so it cannot stop tagging.
            try
            {
                BatchLog.Log(RegrasComunsPecaAcessorio.LinhaDensidade("05.3 pecas", _densidadePoluicaoPeca,
                        grupos.Count, total, jaComTag, cota, candidatos, escolhidos.Count)
                    + (regioes != null ? " | sub-areas: " + regioes.Resumo() : ""));
            }
            catch { }
            return escolhidos;
        }

        private double CriticidadeDensidadePeca(Element el, System.Collections.Generic.List<Element> todosNaVista)
        {
            XYZ centro = CentroDensidadePeca(el);
            // A part with no position scores 0, the lowest score, so it is picked first.
            if (centro == null) return 0d;
            var (u0, v0) = UvDePt(centro);
            double raioPerto = MmP(30d);
            double raioRuim = MmP(DIST_RUIM_MM);
            double pontos = 0d;
            int vizinhasRuins = 0;
            foreach (Element outra in todosNaVista)
            {
                if (outra == null || outra.Id == el.Id) continue;
                XYZ centroOutra = CentroDensidadePeca(outra);
                if (centroOutra == null) continue;
                var (u1, v1) = UvDePt(centroOutra);
                double dist = Math.Sqrt((u0 - u1) * (u0 - u1) + (v0 - v1) * (v0 - v1));
                // A neighbour within 30 mm adds up to 10 points, falling off linearly: at 0 it
                // adds 10, at half the radius 5, at the edge 0.
                if (dist < raioPerto) pontos += (raioPerto - dist) / raioPerto * 10d;
                // Each neighbour within the bad-distance radius adds 3 more, so one at half of 30
                // mm and also inside that radius scores 5 + 3 = 8.
                if (dist < raioRuim) vizinhasRuins++;
            }
            // Each call walks the whole list, so scoring a group costs its candidate count times
            // the list size.
            return pontos + vizinhasRuins * 3d;
        }

        private static XYZ CentroDensidadePeca(Element el)
        {
            // Family instances use their placement origin, and on failure fall through to the box.
            if (el is FamilyInstance fi)
            {
                try { return fi.GetTotalTransform().Origin; } catch { }
            }
            try
            {
                // A null view asks for the model bounding box. Its midpoint is used, and null
                // comes back when neither source works.
                BoundingBoxXYZ bb = el.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        private void CarregarFiltrosIgnorarPeca()
        {
            // The filter set is built from config keys with the given prefix, the legacy key and
            // the built-in keywords.
            _excecoesPeca = ExcecoesDoMotor.Carregar(new ExcecoesDoMotor.Cfg
            {
                Prefixo = "filtro_ignorar_peca_",
                ChaveLegado = "peca_skip_keywords",
                PalavrasFabrica = "antiespuma, porta grelha, porta-grelha, prolongamento, grelha quadrada",
                LegadoSoFamilia = false,
                Rotulo = "peca"
            });
        }

        private FiltroIgnorar FiltroQueIgnoraPeca(Element el)
        {
            // Returns null, meaning not ignored, until the filters have been loaded.
            if (_excecoesPeca == null) return null;
            return _excecoesPeca.Qual(_doc, el);
        }

        private void LogarPecasIgnoradasPorFiltro(IEnumerable<Element> alvosVista)
        {
            if (_excecoesPeca != null) _excecoesPeca.LogarVista(_doc, alvosVista);
        }

        /// <summary>
        /// D-146 — tira da lista as peças que o filtro de Planta Baixa (Local)
        /// removeria na rodada aberta (a tag seria apagada de qualquer jeito).
        /// Falha ao testar uma peça: ela FICA.
        /// </summary>
        private System.Collections.Generic.List<Element> PularPecasQueAPblTiraria(System.Collections.Generic.List<Element> pecas)
        {
            // The counter is reset first, so a null input leaves it at zero.
            _pblPecasPuladas = 0;
            if (pecas == null) return pecas;
            bool rodadaAtiva = false;
            // If the round check throws, the round counts as closed and nothing is skipped.
            try { rodadaAtiva = FiltroPlantaBaixaLocal.RodadaAtiva(_view); } catch { }
            // The cache is reset on every call, so results from an earlier view or round are not
            // reused.
            try { FiltroPlantaBaixaLocal.ResetarCache(); } catch { }

            var ficam = new System.Collections.Generic.List<Element>(pecas.Count);
            var puladas = new HashSet<long>();
            var amostraIds = new System.Collections.Generic.List<string>();
            int falhas = 0;
            foreach (Element peca in pecas)
            {
                bool pular = false;
                if (rodadaAtiva)
                {
                    try
                    {
                        FamilySymbol sym = GetSymForEl(peca);
                        // A part with no family symbol is kept.
                        pular = sym != null && FiltroPlantaBaixaLocal.AlvoSeraFiltradoNaRodada(peca, sym.FamilyName, _view);
                    }
                    catch
                    {
                        // A part whose test throws is kept and counted as a failure for the log.
                        pular = false;
                        falhas++;
                    }
                }
                if (pular)
                {
                    _pblPecasPuladas++;
                    long id = ElementIdCompat.ValorId(peca.Id);
                    puladas.Add(id);
                    // Only the first 12 skipped ids are sampled. The log adds ",..." when more
                    // were skipped.
                    if (amostraIds.Count < 12) amostraIds.Add(id.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    ficam.Add(peca);
                }
            }
            // Skipped parts are also removed from the eligible list, so the density pass does not
            // count them as group members that still need tags.
            if (puladas.Count > 0 && _elegiveisVistaPeca != null)
            {
                _elegiveisVistaPeca = _elegiveisVistaPeca.FindAll(e => e == null || !puladas.Contains(ElementIdCompat.ValorId(e.Id)));
            }

            string chavePbl;
            // Config and lock lookups are only for the log. On failure they show "?" and not
            // released.
            try { chavePbl = ArtemisConfig.DetPBL_Pecas ? "1" : "0"; } catch { chavePbl = "?"; }
            bool liberada;
            try { liberada = Artemis.Shared.TravaDetalhamento.ChaveLiberada("det_pbl_pecas"); } catch { liberada = false; }
            try
            {
                BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
                    "  [PBL-PECA] (D-146) Planta Baixa (Local): {0} peca(s) inteira(s) dentro de callout da planta-mae NAO planejada(s) - o filtro do ET.07 tiraria a tag | {1} ficam | rodada do 04.1 {2} | det_pbl_pecas={3} (liberada {4}){5}{6}",
                    _pblPecasPuladas,
                    ficam.Count,
                    rodadaAtiva ? "aberta" : "NAO aberta (fora do lote: nada e pulado)",
                    chavePbl,
                    liberada ? "sim" : "nao",
                    amostraIds.Count > 0
                        ? " | ids: " + string.Join(",", amostraIds.ToArray()) + (_pblPecasPuladas > amostraIds.Count ? ",..." : "")
                        : "",
                    falhas > 0 ? " | " + falhas.ToString() + " falha(s) ao testar (essas FICAM)" : ""));
            }
            catch { }
            return ficam;
        }

        /// <summary>
        /// D-210 — prolonga as pontas das tags sem bolinha até a envoltória
        /// (silhueta) da peça; sem silhueta válida, só a caixa de texto vai.
        /// </summary>
        private void ProlongarPontasSemBolinhaPeca(System.Collections.Generic.List<TagInseridaT07> ins, System.Collections.Generic.List<Detalhamento.AlvoEntry> ents)
        {
            // Telemetry and the silhouette cache are reset per call, so each run reports and
            // caches only its own tags.
            _d210TelPeca.Reset();
            _d210CachePeca.Limpar();
            // A non-positive scale is treated as 1 so the resolution division below stays finite.
            double escala = _escala > 0 ? _escala : 1;
            var itens = new System.Collections.Generic.List<ItemPontaD210>(ins.Count);
            // Tags and targets are paired by position, and processing stops at the shorter list.
            for (int i = 0; i < ins.Count && i < ents.Count; i++)
            {
                var item = new ItemPontaD210 { Tag = ins[i].Tag, Ref = ins[i].Ref, IdAlvo = ins[i].Id };
                Detalhamento.SilhuetaPeca sil = null;
                try { sil = SilhuetaDaPeca(ents[i]); } catch { }
                // The silhouette is used only when it is valid, has a positive bin size and both
                // profile arrays exist. Otherwise the item has no body test.
                if (sil != null && sil.Ok && sil.BinTam > 0d && sil.FxUMin != null && sil.FxVMin != null)
                {
                    Detalhamento.SilhuetaPeca s = sil;
                    item.Dentro = (u, v) => PontaDentroDaSilhuetaPeca(s, u, v);
                    item.Regua = "envoltoria";
                    // Bin size in millimetres divided by the view scale gives the resolution on
                    // the sheet.
                    item.ResolucaoMm = Ft2Mm(s.BinTam) / escala;
                    item.TemCaixaCorpo = true;
                    item.CorpoU0 = s.UMin;
                    item.CorpoV0 = s.VMin;
                    // FxVMin has one entry per U bin, so its length times the bin size gives the U
                    // extent. With UMin 0, bins of 0.01 and 50 entries, U1 is 0.5.
                    item.CorpoU1 = s.UMin + s.FxVMin.Length * s.BinTam;
                    item.CorpoV1 = s.VMin + s.FxUMin.Length * s.BinTam;
                }
                CaixaTextoTag cx = ins[i].Cx;
                // Text box offsets and half sizes are copied only when the box is valid. Items
                // without body or text data are still passed on.
                if (cx.Ok)
                {
                    item.TemCaixaTexto = true;
                    item.TxOffU = cx.OffU;
                    item.TxOffV = cx.OffV;
                    item.TxMeiaU = cx.MeiaU;
                    item.TxMeiaV = cx.MeiaV;
                }
                itens.Add(item);
            }
            // All items are extended in one batch along the view's right and up axes, with a 1 mm
            // step converted through MmP.
            ProlongadorPontaD210.Prolongar(_doc, itens, _d210CachePeca, _right, _up, MmP(1d), _d210TelPeca);
        }
    }
}
