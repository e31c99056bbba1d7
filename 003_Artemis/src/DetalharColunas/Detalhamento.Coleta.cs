using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // ====================================================================
        // ET.04 Coleta: criterios auxiliares, continuacao e logs
        // ====================================================================

        // D-525: o tubo vertical que cumpre 3 dos 7 criterios e coluna mesmo quando a regra de
        // tocar o limite o descarta: (1) ao menos D525_MIN_M, (2) ao menos D525_LONGO_M, (3) uma
        // ponta num nivel, (4) uma ponta num acessorio, (5) uma ponta numa peca, (6) visivel na
        // vista, (7) passa da faixa lida da vista. Os criterios cumpridos ficam em _col3De7.
        private bool Coluna3De7(Element tubo)
        {
            long id = ElementIdCompat.ValorId(tubo.Id);
            if (_col3De7.TryGetValue(id, out var ja)) return ja != null;
            Curve c = (tubo.Location as LocationCurve)?.Curve;
            if (c == null) return false;
            _PrepararD525();
            XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
            double comp = c.Length;
            bool NaCaixa(XYZ p, BoundingBoxXYZ b) => p.X >= b.Min.X - D525_TOL_PONTA_FT && p.X <= b.Max.X + D525_TOL_PONTA_FT
                && p.Y >= b.Min.Y - D525_TOL_PONTA_FT && p.Y <= b.Max.Y + D525_TOL_PONTA_FT
                && p.Z >= b.Min.Z - D525_TOL_PONTA_FT && p.Z <= b.Max.Z + D525_TOL_PONTA_FT;
            var cumpridos = new List<string>();
            if (comp >= M2Ft(D525_MIN_M * 1000)) cumpridos.Add("comp>=" + D525_MIN_M + "m");
            if (comp >= M2Ft(D525_LONGO_M * 1000)) cumpridos.Add("comp>=" + D525_LONGO_M + "m");
            if (_d525Niveis.Any(z => Math.Abs(p0.Z - z) <= D525_TOL_NIVEL_FT || Math.Abs(p1.Z - z) <= D525_TOL_NIVEL_FT)) cumpridos.Add("nivel");
            if (_d525Acess.Any(b => NaCaixa(p0, b) || NaCaixa(p1, b))) cumpridos.Add("acessorio");
            if (_d525Term.Any(b => NaCaixa(p0, b) || NaCaixa(p1, b))) cumpridos.Add("peca");
            if (_d525Visiveis.Contains(id)) cumpridos.Add("visivel");
            if (_d525FaixaLida && (Math.Max(p0.Z, p1.Z) > _d525Alto || Math.Min(p0.Z, p1.Z) < _d525Baixo)) cumpridos.Add("passa da faixa");
            _col3De7[id] = cumpridos.Count >= 3 ? string.Join(", ", cumpridos) : null;
            return cumpridos.Count >= 3;
        }

        // Le uma vez por vista os niveis, as caixas de acessorios e pecas, os tubos visiveis e a faixa.
        private void _PrepararD525()
        {
            if (_d525Niveis != null) return;
            _d525Niveis = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().Select(l => l.Elevation).ToList();
            List<BoundingBoxXYZ> Caixas(BuiltInCategory bic) => new FilteredElementCollector(_doc).OfCategory(bic)
                .WhereElementIsNotElementType().ToElements().Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
            _d525Acess = Caixas(BuiltInCategory.OST_PipeAccessory);
            _d525Term = Caixas(BuiltInCategory.OST_PlumbingFixtures);
            _d525Visiveis = new HashSet<long>(new FilteredElementCollector(_doc, _view.Id).OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType().ToElements().Select(e => ElementIdCompat.ValorId(e.Id)));
            _d525FaixaLida = _planZMin.HasValue && _planZMax.HasValue;
            if (_d525FaixaLida) { _d525Baixo = _planZMin.Value; _d525Alto = _planZMax.Value; }
        }

        private void LogColunas3De7(List<TuboEntry> entries)
        {
            foreach (var t in entries)
                if (_col3De7.TryGetValue(t.ElId, out var crit) && crit != null)
                    BatchLog.Log("  [D-525] coluna " + t.ElId + " por 3 de 7 criterios: " + crit);
        }

        // O simbolo que o tubo levaria, sem registrar nem avisar nada (sonda).
        private FamilySymbol _SimboloSemEfeito(TuboEntry entrada)
        {
            bool antes = _symSemEfeito;
            _symSemEfeito = true;
            try { return GetSymParaTubo(entrada); }
            finally { _symSemEfeito = antes; }
        }

        // Tags de coluna do tubo em OUTRAS vistas; na primeira chamada mapeia todas de uma vez.
        private bool TagueadaEmOutraVista(Element el)
        {
            if (_tagsForaPorTubo == null)
            {
                _tagsForaPorTubo = new Dictionary<long, List<ElementId>>();
                foreach (IndependentTag tag in new FilteredElementCollector(_doc).OfClass(typeof(IndependentTag)).ToElements().OfType<IndependentTag>())
                {
                    if (tag.OwnerViewId == _view.Id) continue;
                    foreach (ElementId alvo in tag.GetTaggedLocalElementIds())
                    {
                        long a = ElementIdCompat.ValorId(alvo);
                        if (!_tagsForaPorTubo.TryGetValue(a, out var lista)) _tagsForaPorTubo[a] = lista = new List<ElementId>();
                        lista.Add(tag.Id);
                    }
                }
            }
            return _tagsForaPorTubo.ContainsKey(ElementIdCompat.ValorId(el.Id));
        }

        // Alem da ponta (conector) do tubo: "LIVRE" sem nada ligado, "SAI" quando a rede que segue
        // dali (ate 3 elementos) passa do limite da vista nesse sentido, "FICA" quando nao passa.
        private string EstadoDaContinuacao(Element el, Connector ponta, bool paraCima, double zTopVista, double zBotVista)
        {
            var fila = new Queue<(Element e, int prof)>();
            var vis = new HashSet<long> { ElementIdCompat.ValorId(el.Id) };
            foreach (Connector c2 in ponta.AllRefs)
                if (c2.Owner != null && !(c2.Owner is MEPSystem) && vis.Add(ElementIdCompat.ValorId(c2.Owner.Id))) fila.Enqueue((c2.Owner, 1));
            if (fila.Count == 0) return "LIVRE";
            while (fila.Count > 0)
            {
                var (e, prof) = fila.Dequeue();
                var cm = GetConnMgr(e);
                if (cm == null) continue;
                foreach (Connector c in cm.Connectors)
                {
                    if (paraCima ? c.Origin.Z > zTopVista : c.Origin.Z < zBotVista) return "SAI";
                    if (prof >= 3) continue;
                    foreach (Connector c2 in c.AllRefs)
                        if (c2.Owner != null && !(c2.Owner is MEPSystem) && vis.Add(ElementIdCompat.ValorId(c2.Owner.Id))) fila.Enqueue((c2.Owner, prof + 1));
                }
            }
            return "FICA";
        }

        // Segmento (nas coordenadas da caixa de corte) que atravessa a caixa: recorte por placas.
        private bool SegmentoCruzaBoxLocal(XYZ a, XYZ b)
        {
            double t0 = 0, t1 = 1;
            XYZ d = b - a;
            for (int i = 0; i < 3; i++)
            {
                double min = _sectionBox.Min[i], max = _sectionBox.Max[i];
                if (Math.Abs(d[i]) < 1e-12) { if (a[i] < min || a[i] > max) return false; continue; }
                double ta = (min - a[i]) / d[i], tb = (max - a[i]) / d[i];
                t0 = Math.Max(t0, Math.Min(ta, tb));
                t1 = Math.Min(t1, Math.Max(ta, tb));
                if (t0 > t1) return false;
            }
            return true;
        }

        // O tipo PlanRegion procurado nos assemblies carregados (a API nao o expoe por nome).
        private static Type TipoPlanRegionPorVarredura(Action<string> dbg)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] tipos;
                try { tipos = asm.GetTypes(); } catch { continue; }
                var t = tipos.FirstOrDefault(x => x.Name == "PlanRegion");
                if (t != null) { dbg?.Invoke("      PlanRegion por varredura: " + t.FullName + "\n"); return t; }
            }
            dbg?.Invoke("      PlanRegion por varredura: nao encontrado\n");
            return null;
        }

        // Familias das tags de coluna carregadas.
        private IEnumerable<long> _FamiliasDeTagDeColuna()
        {
            return _cacheSyms.Values.Where(s => s?.Family != null).Select(s => ElementIdCompat.ValorId(s.Family.Id)).Distinct();
        }

        // Meia largura e meia altura da cabeca de chamada no papel desta vista, pelo simbolo da
        // cabeca carregado no projeto; null quando nao ha.
        private (double, double)? ObterDimsCalloutHeadDoView()
        {
            var cabeca = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).ToElements()
                .FirstOrDefault(s => s.Category?.Name != null && s.Category.Name.IndexOf("Callout", StringComparison.OrdinalIgnoreCase) >= 0);
            var bb = cabeca?.get_BoundingBox(null);
            if (bb == null) return null;
            double escala = _view.Scale > 0 ? _view.Scale : 1;
            return ((bb.Max.X - bb.Min.X) / 2 * escala, (bb.Max.Y - bb.Min.Y) / 2 * escala);
        }

        // O nivel de processamento do lote encolhe a negociacao (janela, passo, orcamento e tempo).
        private void AplicarNivelDeProcessamentoColuna()
        {
            double t = NivelProcessamento.T(NivelProcessamento.Atual);
            NEGO_JANELA = NivelProcessamento.EscalarGeo(NEGO_JANELA, 4, t);
            NEGO_PASSO_POS_LIVRE = NivelProcessamento.EscalarGeo(NEGO_PASSO_POS_LIVRE, 10, t);
            NEGO_ORCAMENTO = NivelProcessamento.EscalarGeo(NEGO_ORCAMENTO, 10000, t);
            NEGO_MS_CLUSTER = NivelProcessamento.EscalarGeo(NEGO_MS_CLUSTER, 1000, t);
        }

        // ---- Dump bruto do motor individual (DUMP_BRUTO) e logs do funil ----
        private void DumpAbrir()
        {
            if (!DUMP_BRUTO) return;
            _dumpPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "dump_colunas.csv");
            Directory.CreateDirectory(Path.GetDirectoryName(_dumpPath));
            File.WriteAllText(_dumpPath, "id;fase;u;v;nota;distMm;leaderMm;rot\n");
        }

        private void DumpLinha(long id, string fase, double u, double v, double nota, double distMm, double leaderMm, object rot)
        {
            if (_dumpPath == null) return;
            File.AppendAllText(_dumpPath, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0};{1};{2:F4};{3:F4};{4};{5:F1};{6:F1};{7}\n", id, fase, u, v, nota, distMm, leaderMm, rot));
        }

        private void LogVarredura(TuboEntry tubo, int nVar, int nCands, int porVistaP, int porVistaF, int porDens, int porCabeca, int comPos)
        {
            BatchLog.Log(string.Format("  [MOTOR] tag {0}: {1} candidato(s) ({2} da varredura) | fora da vista {3}/{4}, densidade {5}, cabeca {6} | {7} com posicao",
                tubo.ElId, nCands, nVar, porVistaP, porVistaF, porDens, porCabeca, comPos));
        }

        private void LogFunil(TuboEntry tubo, int nPos, int porVistaP, int porVistaF, int porDens, int porCabeca, int comPos, int semRam,
            int nExtremos, int nArestas, int nDens, int nRots, int nFora, int nSobre, int nConfl, int nFis, int nEnv, int antNota, CorteQuartil corte)
        {
            BatchLog.Log(string.Format("  [FUNIL] tag {0}: {1} pos -> {2} com posicao ({3} sem ramificacao, {4} extremos) | ramificacoes: dens {5}, rot {6}, fora {7}, sobre {8}, conflito {9}, fisico {10}, envelope {11} | {12} aresta(s) | corte {13}: {14} -> {15}",
                tubo.ElId, nPos, comPos, semRam, nExtremos, nDens, nRots, nFora, nSobre, nConfl, nFis, nEnv, nArestas,
                corte.rotulo ?? "-", antNota, corte.depois));
        }

        private void LogLeque(TuboEntry tubo, int n, List<PossibilidadeTag> leque)
        {
            BatchLog.Log(string.Format("  [LEQUE] tag {0}: {1} possibilidade(s); 1a nota {2} dist {3:F1}mm",
                tubo.ElId, n, leque.Count > 0 ? leque[0].nota : -1, leque.Count > 0 ? leque[0].distMm : 0));
        }
    }
}
