using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using WinFormsApp = System.Windows.Forms.Application;
using Autodesk.Revit.Exceptions;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        private void LogHerancaDaVista()
        {
            var h = _herancaNego;
            if (h == null || h.Clusters == 0) return;
            // Queries answered by the memo are total queries minus new computations; the hit rate
            // is 0 when there were no queries.
            long calc = h.Consultas - h.Novas;
            NegLog(string.Format(
                "  [NEGOCIA] heranca da vista: {0} cluster(s) resolvido(s) | memo {1:N0} celula(s) viva(s) (teto {2:N0}; {3:N0} nao guardada(s); {4:N0} solta(s) em {5} vez(es)) | {6:N0} de {7:N0} consulta(s) respondidas pelo memo ({8:P0}) | mortos do filtro: {9:N0} herdado(s), {10:N0} novo(s) | sementes herdadas: {11} de {12} adotada(s){13}",
                h.Clusters, h.Celulas, h.CelulasMax, h.NaoGuardadas, h.Soltas, h.Solturas,
                calc, h.Consultas, h.Consultas > 0 ? (double)calc / h.Consultas : 0,
                h.MortosHerdados, h.MortosFiltro, h.SementesAdotadas, h.SementesTentadas,
                h.FusoesSemeadas > 0 ? $" ({h.FusoesSemeadas} por FUSAO)" : "") + Artemis.BackEnd.Detalhamento.NegoT5.SufixoPares(h.Memo));
        }

        // === T3: régua de distância da CONEXÃO, ligada no leque global (cada grupo mexe só na própria fila) ===
        private void CarregarFlagsDaReguaConexao()
        {
            REGUA_DIST_CONEXAO = LerBoolCfg("conexao_regua_distancia", REGUA_DIST_CONEXAO);
            // Minimum tags clamped to 2..1000 and step to 0..1000. Distance limits are kept
            // between a small floor and 1000 tag sizes.
            REGUA_MIN_TAGS_CONEXAO = Math.Max(2, Math.Min(1000, LerIntCfg("conexao_regua_min_tags", REGUA_MIN_TAGS_CONEXAO)));
            REGUA_PASSO_CONEXAO = Math.Max(0, Math.Min(1000, LerIntCfg("conexao_regua_passo_nota", REGUA_PASSO_CONEXAO)));
            REGUA_X_LIM_ABS_CONEXAO = Math.Max(0.5, Math.Min(1000.0, LerDoubleCfg("conexao_dist_limite_abs_x_tag", REGUA_X_LIM_ABS_CONEXAO)));
            REGUA_X_DEGRAU_ABS_CONEXAO = Math.Max(0.05, Math.Min(1000.0, LerDoubleCfg("conexao_dist_degrau_abs_x_tag", REGUA_X_DEGRAU_ABS_CONEXAO)));
            // Telemetry is reset and reseeded with the clamped values so each run reports only its
            // own settings.
            _telReguaConexao.Zerar();
            _telReguaConexao.Ligado = REGUA_DIST_CONEXAO;
            _telReguaConexao.MinTags = REGUA_MIN_TAGS_CONEXAO;
            _telReguaConexao.Passo = REGUA_PASSO_CONEXAO;
            _telReguaConexao.XLimite = REGUA_X_LIM_ABS_CONEXAO;
            _telReguaConexao.XDegrau = REGUA_X_DEGRAU_ABS_CONEXAO;
        }

        // Nota somada: a base mais a da régua. Sem régua: igual a só a base.
        private static int NotaComRegua(PossibilidadeTag p) => p == null ? 0 : p.nota + p.notaRegua;

        // ORDEM CANÔNICA: fora do crop, nota com régua, faixa do leader, densidade e, por fim, distância.
        private static List<PossibilidadeTag> OrdenarUniversoConexao(List<PossibilidadeTag> l) => l
            .OrderBy(p => p.foraCrop)
            .ThenBy(p => NotaComRegua(p))
            .ThenBy(p => FaixaLeader(p.leaderMm))
            .ThenBy(p => p.densidade)
            .ThenBy(p => p.distMm)
            .ToList();
        private double MaiorDimTagMmConexao()
        {
            double d = Math.Max(_tagLargMm, _tagAlturaMm);
            return d > 0 ? d : 0d;
        }

        // Leque ÚNICO (varredura / preview): notas da régua por distância.
        private void AplicarReguaNoLequeConexao(List<PossibilidadeTag> leque)
        {
            if (leque == null || leque.Count == 0) return;
            // With the ruler off, ruler scores are reset so stale values from an earlier pass do
            // not leak into NotaComRegua.
            if (!REGUA_DIST_CONEXAO) { for (int k = 0; k < leque.Count; k++) leque[k].notaRegua = 0; return; }
            double dmin = double.MaxValue;
            for (int k = 0; k < leque.Count; k++) if (leque[k].distMm < dmin) dmin = leque[k].distMm;
            // Only reachable if all distances are double.MaxValue; the reference distance then
            // falls back to 0.
            if (dmin == double.MaxValue) dmin = 0;
            double dimMm = MaiorDimTagMmConexao();
            ReguaDistancia.LimiteEDegrau(null, REGUA_MIN_TAGS_CONEXAO, dimMm, dmin, out double Dl, out double deg, out bool useTuk);
            int nA = 0, nM = 0;
            for (int k = 0; k < leque.Count; k++)
            {
                int nota = ReguaDistancia.Nota(leque[k].distMm, Dl, deg, dimMm,
                    REGUA_X_LIM_ABS_CONEXAO, REGUA_X_DEGRAU_ABS_CONEXAO, REGUA_PASSO_CONEXAO);
                leque[k].notaRegua = nota;
                if (nota > 0) nA++;
                if (nota > nM) nM = nota;
            }
            // A single fan is logged as a group of one; "paid" is 0 or 1 depending on whether any
            // candidate got a positive score.
            _telReguaConexao.Grupo(1, Dl, deg, useTuk, nA > 0 ? 1 : 0, nM, dimMm);
            _telReguaConexao.Tag(nM);
        }

        // Cluster da VARREDURA: ordena de novo cada universo depois da régua (continua notado, agora com a nota do grupo).
        private void AplicarReguaNoClusterConexao(List<ConexaoPosicionada> cols, List<int> comp, int[] idx)
            => AplicarReguaNoClusterConexaoNucleo(cols, comp, idx, null);

        // Mesmo trabalho; com 'guardar', limite/degrau/Tukey vão para o guardador em vez da telemetria.
        // A ORDENAÇÃO SEMPRE roda aqui.
        private void AplicarReguaNoClusterConexaoNucleo(List<ConexaoPosicionada> cols, List<int> comp, int[] idx, ReguaGuardadaConexao guardar)
        {
            if (!REGUA_DIST_CONEXAO || cols == null || comp == null || comp.Count == 0) return;
            var minimos = new List<double>(comp.Count);
            for (int t = 0; t < comp.Count; t++)
            {
                List<PossibilidadeTag> l = Universo(cols[comp[t]]);
                if (l == null || l.Count == 0) continue;
                double dmin = double.MaxValue;
                for (int k = 0; k < l.Count; k++) if (l[k].distMm < dmin) dmin = l[k].distMm;
                if (dmin != double.MaxValue) minimos.Add(dmin);
            }
            if (minimos.Count == 0) return;
            // The smallest per-member minimum distance is passed as the reference distance
            // together with the list of minima used to derive the limit and step.
            double dmax=minimos.Min(), dimMm=MaiorDimTagMmConexao();
            ReguaDistancia.LimiteEDegrau(minimos, REGUA_MIN_TAGS_CONEXAO, dimMm, dmax, out double Dl, out double deg, out bool useTuk);
            int nA=0, nMax=0;
            for (int t = 0; t < comp.Count; t++)
            {
                int ci = comp[t]; ConexaoPosicionada col = cols[ci];
                List<PossibilidadeTag> u = Universo(col); if (u == null || u.Count == 0) continue;
                bool alguma = false;
                for (int k = 0; k < u.Count; k++)
                {
                    int nota = ReguaDistancia.Nota(u[k].distMm, Dl, deg, dimMm,
                        REGUA_X_LIM_ABS_CONEXAO, REGUA_X_DEGRAU_ABS_CONEXAO, REGUA_PASSO_CONEXAO);
                    u[k].notaRegua = nota;
                    if (nota > 0) alguma = true;
                    if (nota > nMax) nMax = nota;
                }
                if (alguma) nA++;
                // Current selection comes from idx when it covers this member, otherwise from the
                // member's initial index.
                var atual = idx != null && ci < idx.Length ? idx[ci] : col.idxInicial;
                PossibilidadeTag tagAtual = atual >= 0 && atual < u.Count ? u[atual] : null;
                PossibilidadeTag tagIni   = col.idxInicial >= 0 && col.idxInicial < u.Count ? u[col.idxInicial] : null;

                // [A+B] IDs antes/depois da reordenação.
                int[] ordemAntes = OrdemDeIdsNego(u);
                // Sorted in place by content so the caller's list reference stays the same; the
                // ordering runs even when scores did not change.
                var ordenada=OrdenarUniversoConexao(u); u.Clear(); u.AddRange(ordenada);
                // Selections follow their tag to its new position. A tag that cannot be found
                // falls back to index 0.
                if (tagAtual != null) { int ni = u.IndexOf(tagAtual); if (idx != null && ci < idx.Length) idx[ci] = ni < 0 ? 0 : ni; }
                if (tagIni != null) { int ni2 = u.IndexOf(tagIni); col.idxInicial = ni2 < 0 ? 0 : ni2; }
                MarcarOrdemMudouSeMudou(ci, ordemAntes, u);
            }
            if (guardar != null)
            {
                // Valid is set only after every early-return guard has passed, so the stored
                // values always match this sweep.
                guardar.Valida = true;     // passou pelos guardas acima: g, limite e degrau são o que ESTA varredura usa
                guardar.K = comp.Count;
                guardar.Limite = Dl; guardar.Degrau = deg; guardar.PorTukey = useTuk;
                guardar.Pagaram = nA; guardar.NotaMax = nMax; guardar.Dim = dimMm;
            }
            else _telReguaConexao.Grupo(comp.Count, Dl, deg, useTuk, nA, nMax, dimMm);
        }

        // [A+B] Captura os IDs antes da reordenação.
        private int[] OrdemDeIdsNego(List<PossibilidadeTag> u)
        {
            if (_herancaNego == null || u == null) return null;
            var o = new int[u.Count];
            for (int i = 0; i < o.Length; i++) o[i] = u[i].idNego;
            return o;
        }

        // Se a ordem do universo de um membro mudou, sobe a versão desse membro na herança.
        private void MarcarOrdemMudouSeMudou(int ci, int[] antes, List<PossibilidadeTag> u)
        {
            var herd = _herancaNego;
            if (herd == null || antes == null || ci < 0 || ci >= herd.N) return;
            // A length change counts as a reorder even if the common prefix matches.
            bool mudou = antes.Length != u.Count;
            for (int k = 0; !mudou && k < antes.Length; k++) mudou = antes[k] != u[k].idNego;
            // Bumping this member's version invalidates only its input memo entries; other members
            // keep their cached results.
            if (mudou) herd.Versao[ci]++;      // qualquer troca de ordem derruba o memo de ENTRADA só deste membro
        }

        private string ResumoReguaConexao() => _telReguaConexao.Resumo();

        // ---------- D-088: obstáculo NA CONEXÃO — a zona em volta de cada conector da peça hidráulica -------
        // Id sintético (negativo) da zona do k-ésimo conector de uma peça.
        private static long IdDaZonaConector(long idPeca, int k) => -(idPeca * 64L + (k + 1));

        // Metade da aresta do quadrado vem em mm de FOLHA (CONECTOR_PECA_ZONA_MM) e sai em unidades de MODELO pelo MmP.
        // Tudo no plano da vista (U,V).

        // Ignora as zonas de conector ligadas a esse elemento: ele nunca paga a própria zona,
        // ou a própria tag nem abriria do lugar.
        private void IgnorarZonasLigadas(HashSet<long> ign, long idEl)
        {
            if (ign != null && _zonasConectorPorElemento.TryGetValue(idEl, out var ids))
                foreach (var z in ids) ign.Add(z);
        }
        private void MapearObstaculos_ConectoresPecaHidro((double, double, double, double)? cropFiltro)
        {
            _zonasConectorPorElemento.Clear();
            _zonasConectorCriadas = _zonasConectorForaDaCaixa = _pecasComConector = 0;
            if (!CONECTOR_PECA_LIGADO) return;
            // Half the square's side in model units: with a 4 mm zone this is MmP(2). The side
            // never falls below 0.1 mm of sheet.
            double meiaMm = MmP(Math.Max(0.1, CONECTOR_PECA_ZONA_MM) * 0.5);
            Transform esbi = _sectionBox != null ? SbInverse() : null;

            // Aparelhos sanitários e acessórios de tubulação (senão um vaso sanitário = zero zona = a tag cai em cima dele).
            var cps = new List<Element>();
            try { cps.AddRange(new FilteredElementCollector(_doc, _vista.Id).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType().ToElements()); } catch { }
            try { cps.AddRange(new FilteredElementCollector(_doc, _vista.Id).OfCategory(BuiltInCategory.OST_PipeAccessory).WhereElementIsNotElementType().ToElements()); } catch { }

            try
            {
                foreach (var el in cps)
                {
                    try
                    {
                        try { if (el.IsHidden(_vista)) continue; } catch { }
                        if (!(el is FamilyInstance fi) || fi.MEPModel == null) continue;
                        ConnectorManager cm = fi.MEPModel.ConnectorManager;
                        if (cm == null) continue;
                        long idPeca = ElementIdCompat.ValorId(el.Id);
                        bool ehAcessorio = false;
                        try { ehAcessorio = el.Category != null && ElementIdCompat.ValorId(el.Category.Id) == (long)BuiltInCategory.OST_PipeAccessory; } catch { }
                        int k = 0, mapeados = 0;
                        foreach (Connector c in cm.Connectors)
                        {
                            // Index is taken before any skip, so a connector keeps the same zone
                            // id whatever is filtered out.
                            int ki = k++;
                            try
                            {
                                // Reference connectors carry no physical joint and get no zone.
                                if (c.ConnectorType == ConnectorType.Reference) continue;
                                XYZ o = c.Origin;
                                if (o == null) continue;
                                if (esbi != null && !DentroDaCaixa(esbi.OfPoint(o))) { _zonasConectorForaDaCaixa++; continue; }
                                UvDePt(o, out double u, out double v);
                                if (!ElementoVisivelNaVista(el, u - meiaMm, v - meiaMm, u + meiaMm, v + meiaMm, cropFiltro)) continue;
                                long idZona = IdDaZonaConector(idPeca, ki);
                                _obstaculos.Add(ObstaculoRect.FromAABB(u - meiaMm, v - meiaMm, u + meiaMm, v + meiaMm,
                                    idZona, TipoObstaculo.ConectorPecaHidro));
                                _zonasConectorCriadas++; mapeados++;
                                // Only accessories are recorded as owners exempt from their own
                                // zones; fixtures keep paying theirs.
                                if (ehAcessorio)
                                {
                                    if (!_zonasConectorPorElemento.TryGetValue(idPeca, out var l))
                                        _zonasConectorPorElemento[idPeca] = l = new List<long>();
                                    l.Add(idZona);
                                }
                                // As peças ligadas a este conector (AllRefs) também não pagam a zona dele.
                                try
                                {
                                    foreach (Connector oposto in c.AllRefs)
                                    {
                                        if (oposto == null || oposto.Owner == null) continue;
                                        long idP = ElementIdCompat.ValorId(oposto.Owner.Id);
                                        // The part itself is excluded here, so only the connected
                                        // neighbours are exempt through AllRefs.
                                        if (idP == idPeca) continue;
                                        if (!_zonasConectorPorElemento.TryGetValue(idP, out var l))
                                            _zonasConectorPorElemento[idP] = l = new List<long>();
                                        l.Add(idZona);
                                    }
                                }
                                catch { }
                            }
                            catch { }
                        }
                        if (mapeados > 0) _pecasComConector++;
                    }
                    catch { }
                }
            }
            catch { }

            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(
                $"  [CONECTOR-PECA] (D-088) {_zonasConectorCriadas} zona(s) de " +
                $"conector em {_pecasComConector} peca(s) hidrossanitaria(s) | " +
                $"quadrado {CONECTOR_PECA_ZONA_MM:F1} mm de folha | peso cabeca {PesoDoObstaculo(TipoObstaculo.ConectorPecaHidro)} / leader {PesoDoObstaculoLeader(TipoObstaculo.ConectorPecaHidro)} | " +
                $"corpo da peca: cabeca {PesoDoObstaculo(TipoObstaculo.PecaHidro)} / leader {PesoDoObstaculoLeader(TipoObstaculo.PecaHidro)} | " +
                $"{_zonasConectorPorElemento.Count} elemento(s) ligado(s) a conector (nao pagam a propria zona) | " +
                $"{_zonasConectorForaDaCaixa} fora da caixa de corte — cfg conexao_conector_peca / _peso_obst_conector_peca / _conector_peca_zona_mm / _peso_obst_peca_hidro"); }
            catch { }
        }

        // ---------- D-089: negociação POR TREM, no mesmo passe da conexão (D-083) -----------------

        // Fixos do lote: tags já decididas contra as quais as tags dos trens são testadas.
        private void DefinirFixosNego(List<PossibilidadeTag> fixos)
        {
            // An empty list is stored as null, so every fixed-tag check returns early.
            _fixosNego = fixos != null && fixos.Count > 0 ? fixos : null;
            _cacheFixoNego.Clear();
        }

        // Se p choca com algum fixo do lote (resultado guardado por tag).
        private bool ChocaComFixoNego(PossibilidadeTag p)
        {
            if (_fixosNego == null || p == null) return false;
            if (_cacheFixoNego.TryGetValue(p, out bool cached)) return cached;
            bool r = false;
            // Skips the tag itself when it is also in the fixed list, so a fixed tag never counts
            // as clashing with itself.
            for (int k = 0; k < _fixosNego.Count && !r; k++)
                if (!ReferenceEquals(_fixosNego[k], p) && NegoChoque(p, _fixosNego[k]))
                    r = true;
            // Memo is keyed by the tag object and is valid only for the current fixed set;
            // DefinirFixosNego clears it.
            _cacheFixoNego[p] = r;
            return r;
        }

        // Mata, no bloco, cada célula viva que choca com um fixo do lote; devolve quantas morreram.
        private int AplicarFixosNoBlocoNego(int k, int[] win, bool[][] viva, List<PossibilidadeTag>[] U)
        {
            if (_fixosNego == null) return 0;
            int mortos = 0;
            for (int b = 0; b < k; b++)
                for (int c = 0; c < win[b]; c++)
                    if (viva[b][c] && ChocaComFixoNego(U[b][c])) { viva[b][c] = false; mortos++; }
            return mortos;
        }

        // Máscara de VIVOS de um universo com os fixos do lote na busca: a célula que choca com um fixo morre AQUI.
        // Se a linha morrer inteira, volta a máscara cheia — o reparo do resultado é quem paga esse caso.
        private bool[][] MascaraSemFixosNego(int k, int[] win, List<PossibilidadeTag>[] U)
        {
            var v = new bool[k][];
            for (int b = 0; b < k; b++)
            {
                v[b] = new bool[win[b]];
                int viv = 0;
                for (int c = 0; c < win[b]; c++) { v[b][c] = !ChocaComFixoNego(U[b][c]); if (v[b][c]) viv++; }
                // When every cell in a row clashes with a fixed tag, the row is made fully alive
                // again so the search always has a choice; the clash is left for the repair step.
                if (viv == 0) for (int c = 0; c < win[b]; c++) v[b][c] = true;
            }
            return v;
        }

        // Gravidade de um par de tags: a do rig quando montado, senão o choque do rig (0/1), senão o teste
        // nativo — graduada quando ligada, ou cabeça x cabeça, linha sobre cabeça, e 1 para o resto.
        private int NegoGravidade(PossibilidadeTag a, PossibilidadeTag b)
        {
            // A rig-supplied gravity takes priority over a rig-supplied clash test, which in turn
            // takes priority over the native test.
            if (_gravidadeDoRig != null) return _gravidadeDoRig(a, b);
            if (_choqueDoRig != null) return _choqueDoRig(a, b) ? 1 : 0;
            // The margin is the configured one but never less than 1 mm converted to model units.
            double m = Math.Max(_margem, MmP(1.0));
            // Cheap envelope rejection with a margin of at least 1 mm of sheet before the full
            // clash test.
            if (a.envUMax + m < b.envUMin || a.envUMin - m > b.envUMax || a.envVMax + m < b.envVMin || a.envVMin - m > b.envVMax) return 0;
            if (!TestarParChoque(a, b, out bool rCab, out bool rLeaderX, out bool rLeaderCab)) return 0;
            if (GRADUADO_CONEXAO) return GravidadeGraduadaConexao(a, b, rCab, rLeaderX, rLeaderCab);
            if (rCab) return NEGO_REPARO_PESO_CABECA;
            if (rLeaderCab) return NEGO_REPARO_PESO_LEADER_CABECA;
            return 1;
        }

        // Violações (pares + fixos) de uma assinatura.
        private int ViolacoesComFixosNego(List<PossibilidadeTag>[] U, int[] sel)
        {
            int k = U.Length, v = 0;
            for (int i = 0; i < k; i++)
            {
                var a = U[i][sel[i]];
                for (int j = i + 1; j < k; j++) if (NegoChoque(a, U[j][sel[j]])) v++;
                if (_fixosNego != null)
                    for (int f = 0; f < _fixosNego.Count; f++)
                        if (!ReferenceEquals(_fixosNego[f], a) && NegoChoque(a, _fixosNego[f])) v++;
            }
            return v;
        }

        // Gravidade de UM membro sobre as seleções dos outros + os fixos. Corta ao passar de 'corte': quem só
        // quer saber se o candidato desbancou o ótimo não precisa varrer o cluster inteiro.
        private int GravidadeDoMembroNego(List<PossibilidadeTag>[] U, int[] sel, int m, PossibilidadeTag p, int corte)
        {
            int grav = 0, k = U.Length;
            for (int j = 0; j < k; j++)
                if (j != m) { grav += NegoGravidade(p, U[j][sel[j]]); if (grav >= corte) return grav; }
            if (_fixosNego != null)
                for (int f = 0; f < _fixosNego.Count; f++)
                    if (!ReferenceEquals(_fixosNego[f], p)) { grav += NegoGravidade(p, _fixosNego[f]); if (grav >= corte) return grav; }
            return grav;
        }

        // Reparo LOCAL de vizinhança, por passe em cima do que o solver entregou: a cada passe o membro de maior
        // gravidade troca para a célula que mais a reduz. Para quando todos zeram, nenhum melhora ou o orçamento acaba.
        private int[] RepararLocalNego(List<PossibilidadeTag>[] U, int[] sel,
            int msOrc, out int gravAntes, out int gravDepois, out int movs, out long ms)
        {
            var orc = RelogioMotor.StartNew();
            int k = U.Length;
            // Works on a copy; the caller's selection is left untouched and the repaired one is
            // returned.
            var s = (int[])sel.Clone();
            var gm = new int[k];
            Func<int> soma = () => { int g2 = 0; for (int i = 0; i < k; i++) g2 += gm[i]; return g2; };
            // Initial gravities use int.MaxValue as cut-off so each is the full sum, not a
            // truncated one.
            for (int i = 0; i < k; i++) gm[i] = GravidadeDoMembroNego(U, s, i, U[i][s[i]], int.MaxValue);
            gravAntes = soma(); movs = 0;
            var semMelhora = new bool[k];
            // Pass cap grows with cluster size: k = 5 gives 20*5 + 100 = 200 passes. It bounds the
            // loop even when the time budget is large, since each move resets every member's "no
            // improvement" flag.
            int passes = 20 * k + 100;
            for (int passe = 0; passe < passes; passe++)
            {
                CancelamentoRapido.AbortarSeCancelado();
                EfeitoTentativas.Pulso();
                if (orc.ElapsedMilliseconds > msOrc) break;
                int i = -1;
                // Picks the member with the highest gravity that is still in conflict and not
                // marked stuck; ties keep the lowest index.
                for (int j = 0; j < k; j++) if (!semMelhora[j] && gm[j] > 0 && (i < 0 || gm[j] > gm[i])) i = j;
                if (i < 0) break;   // todos desatados de verdade
                int melhora = s[i], bestG = gm[i];
                var u = U[i];
                for (int m = 0; m < u.Count && bestG > 0; m++)
                {
                    if (m == s[i]) continue;
                    // Clock is read once every 1024 candidates ((m & 0x3FF) == 0), including m =
                    // 0, so long universes still respect the budget without a clock read per cell.
                    if ((m & 0x3FF) == 0 && orc.ElapsedMilliseconds > msOrc) break;
                    // Passing bestG as the cut-off lets the member gravity stop as soon as a
                    // candidate can no longer beat the current best.
                    int g = GravidadeDoMembroNego(U, s, i, u[m], bestG);
                    if (g < bestG) { bestG = g; melhora = m; }
                }
                // Only this member's neighbourhood is exhausted; it is skipped until some other
                // member moves.
                if (melhora == s[i]) { semMelhora[i] = true; continue; }   // só a vizinhança esgota aqui
                s[i] = melhora; movs++;
                // After a move every member's gravity is recomputed in full (no cut-off), because
                // the moved tag changes the pairwise gravity of all others. All "no improvement"
                // flags are cleared, since a neighbour that was stuck may now have a better cell.
                for (int j = 0; j < k; j++) { gm[j] = GravidadeDoMembroNego(U, s, j, U[j][s[j]], int.MaxValue); semMelhora[j] = false; }
            }
            gravDepois = soma();
            orc.Stop();
            ms = orc.ElapsedMilliseconds;
            return s;
        }

        private int[] RepararResultadoNego(List<int> comp, List<PossibilidadeTag>[] U, int[] melhor, int msTeto, ref int violacoes)
        {
            if (!NEGO_REPARO_LOCAL || melhor == null) return melhor;
            var ctx = _tsCtxNego;
            // Exposes each universe up to its last index before repairing, because the local
            // search may pick any cell, not only those the solver looked at.
            if (ctx != null) for (int i = 0; i < U.Length; i++) ExporNego(ctx, i, U[i].Count - 1);
            // Budget comes from configuration when positive, otherwise a tenth of the overall cap,
            // never below 2000 ms.
            int budget = NEGO_REPARO_MS > 0 ? NEGO_REPARO_MS : Math.Max(2000, msTeto / 10);
            // Pair violations are counted before and after only for the log and for the caller's
            // 'violacoes'; the search itself minimises gravity, so the count may not fall
            // monotonically.
            int antes = ViolacoesComFixosNego(U, melhor);
            var r = RepararLocalNego(U, melhor, budget, out int gA, out int gD, out int movs, out long rms);
            int depois = ViolacoesComFixosNego(U, r);
            // Counters go to the parallel context when present, otherwise to the fields of this
            // instance.
            if (ctx != null) { ctx.Reparos++; ctx.ReparoMovs += movs; } else { _nReparos++; _nReparoMovs += movs; }
            NegLog(string.Format(
                "  [NEGOCIA] reparo local (D-089) k={0}: gravidade {1} -> {2} (cabeca x cabeca = {3}, linha sobre cabeca = {4}, linha x linha = 1) | pares em choque {5} -> {6} | {7} movimento(s) em {8} ms (teto {9} ms){10}{11}",
                comp.Count, gA, gD, NEGO_REPARO_PESO_CABECA, NEGO_REPARO_PESO_LEADER_CABECA, antes, depois, movs, rms, budget, SufixoCongeladasReparoNego(),
                GRADUADO_CONEXAO ? " | GRADUADA (cc 100 x area/menor, lc 10 x trecho/maior lado, maior componente, piso 1, nota minima " + PISO_GRAD_CONEXAO + "%)" : ""));
            violacoes = depois;
            return r;
        }
    }
}
