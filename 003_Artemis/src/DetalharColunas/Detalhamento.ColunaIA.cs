using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Forms = System.Windows.Forms;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // ==================== IA DE SENTIDO (coluna) ====================
        // Flag coluna_ia_sombra (default OFF) liga o LOG DE SOMBRA.
        // Flag coluna_ia_aplica (default ON) faz a IA decidir no lugar da D-477.

        // Le a flag UMA vez por sessao e carrega o modelo so se ela estiver ligada.
        private bool ColunaIALigada()
        {
            // _colIaLido is set before loading, so a failed load is not retried in the same
            // session; the method then keeps returning false.
            if (!_colIaLido)
            {
                _colIaLido = true;
                _colIaSombra = LerFlagCfg("coluna_ia_sombra", false);
                _colIaAplica = LerFlagCfg("coluna_ia_aplica", true);
                if (_colIaSombra || _colIaAplica)
                {
                    string caminho = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Artemis", "IA", "modelo_colunas_v1.txt");
                    try
                    {
                        _colIaModelo = IASentido.Carregar(caminho);
                        // The configured threshold overrides the one stored in the model file,
                        // which is only the default.
                        _colIaLimiar = CfgLeitura.LerDoubleCfg("coluna_ia_limiar", _colIaModelo.Limiar);
                        BatchLog.Log(string.Format(
                            CultureInfo.InvariantCulture,
                            "  [COLUNA-IA] modelo {0}: {1} arvores, {2} pistas, limiar {3:0.00}, {4}",
                            caminho, _colIaModelo.Arvores.Count, _colIaModelo.Nomes.Length, _colIaLimiar,
                            _colIaAplica ? "APLICA (decide no lugar da D-477)" : "so SOMBRA (log)"));
                    }
                    catch (Exception e)
                    {
                        _colIaModelo = null;
                        BatchLog.Log("  [COLUNA-IA] modelo NAO carregado (segue a regra D-477): " + e.Message);
                    }
                }
            }
            // Both flags off returns false even if a model was loaded earlier.
            return _colIaModelo != null && (_colIaSombra || _colIaAplica);
        }

        // Chance da IA para um tubo vertical, lendo a rede do projeto ATIVO. Devolve false se a IA esta desligada,
        // se o modelo nao carregou ou se a leitura falhou: quem chama segue a regra do D-477.
        //
        // D-655: o mapa tubo->chance se calcula UMA vez por documento.
        // O mapa e ESCOPADO por documento (doc.PathName + GetHashCode): dois documentos nao compartilham chance.
        private bool ChanceColunaIA(Element tubo, out double chance)
        {
            chance = double.NaN;
            if (tubo == null || !ColunaIALigada()) return false;

            Dictionary<long, double> chances;
            // PathName alone is empty for unsaved documents and can repeat, so the hash code is
            // added to keep two open documents from sharing one map.
            string chave = _doc.PathName + "|" + _doc.GetHashCode();
            // The lock covers both the lookup and the one-time computation, so concurrent callers
            // never read the same network twice.
            lock (_colIaTrava)
            {
                if (!_colIaChancesPorDoc.TryGetValue(chave, out chances))
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    try
                    {
                        List<IAColuna.El> els = RedeParaIAColuna(_doc);
                        var pistas = IAColuna.Pistas(els);
                        chances = IAColuna.Chances(_colIaModelo, pistas);
                        BatchLog.Log(string.Format("  [COLUNA-IA] rede do projeto lida: {0} elementos, {1} tubos verticais, {2} ms",
                            els.Count, chances.Count, sw.ElapsedMilliseconds));
                    }
                    catch (Exception e)
                    {
                        // A failed read stores an empty map, so the failure is logged once per
                        // document and every pipe then falls back to the D-477 rule instead of
                        // retrying.
                        chances = new Dictionary<long, double>();
                        BatchLog.Log("  [COLUNA-IA] falhou ao ler a rede (segue a regra D-477): " + e.Message);
                    }
                    _colIaChancesPorDoc[chave] = chances;
                }
            }
            // Pipes that are missing from the map, such as non-vertical ones, return false and
            // leave chance as NaN.
            return chances.TryGetValue(tubo.Id.ValorId(), out chance);
        }

        // Converte pes -> milimetros, arredondado a 0,1 mm.
        private static double R1(double v) { return Math.Round(v * FT_MM, 1); }

        // Le a rede hidraulica do documento e a entrega ao leitor da IA (IAColuna).
        // CONECTORES incluidos: carregam posicao, raio e o que esta conectado em cada ponta. Ver IAColuna.Pistas.
        private static List<IAColuna.El> RedeParaIAColuna(Document doc)
        {
            // Mapa de niveis ANTES de varrer os elementos.
            var niveis = new Dictionary<long, Tuple<string, double>>();
            foreach (Level lv in new FilteredElementCollector(doc).OfClass(typeof(Level)))
                niveis[lv.Id.ValorId()] = Tuple.Create(lv.Name, R1(lv.Elevation));

            var bics = new List<BuiltInCategory>
            {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_MechanicalEquipment,
                BuiltInCategory.OST_GenericModel
            };
            BuiltInCategory bicEquip;
            // Parsed by name because this enum value does not exist in every API version; when it
            // is missing, the category is simply left out.
            if (Enum.TryParse("OST_PlumbingEquipment", out bicEquip))
                bics.Add(bicEquip);

            var els = new List<IAColuna.El>();
            foreach (BuiltInCategory bic in bics)
            {
                foreach (Element el in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType())
                {
                    var e = new IAColuna.El { Id = el.Id.ValorId(), Bic = bic.ToString() };
                    try
                    {
                        ElementType et = doc.GetElement(el.GetTypeId()) as ElementType;
                        if (et != null) { e.Fam = et.FamilyName ?? ""; e.Tipo = et.Name ?? ""; }
                    }
                    catch { }
                    long lvlId = -1;
                    // An invalid or absent level id leaves -1, and the family level parameter is
                    // tried next; -1 never matches the level map.
                    try { if (el.LevelId != null && el.LevelId.ValorId() > 0) lvlId = el.LevelId.ValorId(); } catch { }
                    if (lvlId < 0)
                    {
                        try
                        {
                            Parameter par = el.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                            if (par != null && par.HasValue) lvlId = par.AsElementId().ValorId();
                        }
                        catch { }
                    }
                    Tuple<string, double> lv2;
                    // Elements without a known level keep NivelNome and NivelZ unset.
                    if (niveis.TryGetValue(lvlId, out lv2)) { e.NivelNome = lv2.Item1; e.NivelZ = lv2.Item2; }
                    try
                    {
                        BoundingBoxXYZ bb = el.get_BoundingBox(null);
                        if (bb != null)
                            e.Bb = new double[] { R1(bb.Min.X), R1(bb.Min.Y), R1(bb.Min.Z), R1(bb.Max.X), R1(bb.Max.Y), R1(bb.Max.Z) };
                    }
                    catch { }
                    // Sistema MEP a que o elemento pertence.
                    e.SisTipo = PTxt(el, BuiltInParameter.RBS_SYSTEM_TYPE_PARAM);
                    e.SisClasse = PTxt(el, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                    e.SisNome = PTxt(el, BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
                    ConnectorManager cm = null;
                    MEPCurve mc = el as MEPCurve;
                    if (mc != null)
                    {
                        // Tubo: ponta a ponta em coordenadas do MODELO, arredondadas em mm.
                        try
                        {
                            Curve cv = (mc.Location as LocationCurve).Curve;
                            XYZ c0 = cv.GetEndPoint(0), c1 = cv.GetEndPoint(1);
                            e.P0 = new double[] { R1(c0.X), R1(c0.Y), R1(c0.Z) };
                            e.P1 = new double[] { R1(c1.X), R1(c1.Y), R1(c1.Z) };
                        }
                        catch { }
                        double? rm = PNum(el, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER); // diametro do tubo em pes; -> mm
                        // A zero diameter is treated as missing, the same as an absent parameter.
                        e.Diam = (rm == null || rm.Value == 0) ? (double?)null : R1(rm.Value);
                        double? vz = PNum(el, BuiltInParameter.RBS_PIPE_FLOW_PARAM);
                        // 1 cubic foot is 28.316846592 L, so 0.01 ft³/s becomes 0.2832 L/s.
                        e.Vazao = vz == null ? (double?)null : Math.Round(vz.Value * CFS_LS, 4); // pes3/s -> L/s
                        e.Uhc = PNum(el, BuiltInParameter.PLUMBING_FIXTURE_UNIT_PARAM);
                        try { MEPSystem ms = mc.MEPSystem; if (ms != null) e.SistemaId = ms.Id.ValorId(); } catch { }
                        try { cm = mc.ConnectorManager; } catch { }
                    }
                    else
                    {
                        // Equipamento/conexao/acessorio: conectores pelo MEPModel.
                        e.Uhc = PNum(el, BuiltInParameter.PLUMBING_FIXTURE_UNIT_PARAM);
                        try
                        {
                            FamilyInstance fi = el as FamilyInstance;
                            if (fi != null && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager;
                        }
                        catch { }
                    }
                    if (cm != null)
                    {
                        try
                        {
                            foreach (Connector c in cm.Connectors)
                            {
                                try
                                {
                                    // So hidraulica.
                                    if (c.Domain != Domain.DomainPiping) continue;
                                    XYZ po = c.Origin;
                                    // A connector that throws while being read is dropped alone
                                    // and does not discard the rest of the element.
                                    var cn = new IAColuna.Con { X = R1(po.X), Y = R1(po.Y), Z = R1(po.Z) };
                                    try { cn.R = R1(c.Radius); } catch { }
                                    // AllRefs also returns the connector's own element and system
                                    // connectors; only the neighbouring elements' ids are kept.
                                    foreach (Connector cr in c.AllRefs)
                                    {
                                        // So o OUTRO elemento; sistemas nao contam.
                                        if (cr.Owner == null || cr.Owner.Id == el.Id) continue;
                                        if (cr.Owner is MEPSystem) continue;
                                        cn.Refs.Add(cr.Owner.Id.ValorId());
                                    }
                                    e.Cons.Add(cn);
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }
                    els.Add(e);
                }
            }
            return els;
        }

        private static double? PNum(Element e, BuiltInParameter bip)
        {
            try { Parameter p = e.get_Parameter(bip); return (p == null || !p.HasValue) ? (double?)null : p.AsDouble(); }
            catch { return null; }
        }

        private static string PTxt(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e.get_Parameter(bip);
                // AsString is tried first and AsValueString only when it yields null; a missing
                // value becomes an empty string, never null.
                return (p == null || !p.HasValue) ? "" : (p.AsString() ?? p.AsValueString() ?? "");
            }
            catch { return ""; }
        }

        // Decide passaRegra x IA para um tubo de coluna ainda sem nome. Devolve o que o chamador deve usar.
        // Sempre registra quem foi avaliado, para LogColunaIA comparar a nomeada pela D-477 x pela IA nessa mesma prancha.
        private bool D477ComIA(Element el, bool passaRegra, ref string porQueNao)
        {
            double chance;
            if (!ChanceColunaIA(el, out chance)) return passaRegra;
            // Recorded before the aplica check, so shadow mode still feeds the comparison in
            // LogColunaIA. The same id evaluated again overwrites its earlier entry.
            _colIaComparacao[el.Id.ValorId()] = Tuple.Create(passaRegra, chance);
            if (!_colIaAplica) return passaRegra;
            // A chance exactly equal to the threshold passes.
            bool ok = chance >= _colIaLimiar;
            if (!ok) porQueNao = string.Format(CultureInfo.InvariantCulture, "IA {0:0.00} < {1:0.00}", chance, _colIaLimiar);
            return ok;
        }

        // Compara, por prancha de coluna, quem a D-477 nomeou x quem a IA escolheria.
        private void LogColunaIA()
        {
            if (_colIaComparacao.Count == 0) return;
            try
            {
                var soRegra = _colIaComparacao.Where(kv => kv.Value.Item1 && kv.Value.Item2 < _colIaLimiar).Select(kv => kv.Key).OrderBy(x => x).ToList();
                var soIa = _colIaComparacao.Where(kv => !kv.Value.Item1 && kv.Value.Item2 >= _colIaLimiar).Select(kv => kv.Key).OrderBy(x => x).ToList();
                // Agreement counts both outcomes: the rule and the model both approve, or both
                // reject.
                int concordam = _colIaComparacao.Count - soRegra.Count - soIa.Count;
                // At most 15 ids are listed per group to keep the log line bounded.
                Func<List<long>, string> fmt = l => string.Join(", ", l.Take(15)) + (l.Count > 15 ? ", ..." : "");
                BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
                    "  [COLUNA-IA] {0} coluna(s) com nome no teste da D-477 ({1}): regra e IA concordam em {2} | so a REGRA aprova {3} [{4}] | so a IA aprova {5} [{6}]",
                    _colIaComparacao.Count, _colIaAplica ? "a IA DECIDIU" : "sombra, decidiu a regra",
                    concordam, soRegra.Count, fmt(soRegra), soIa.Count, fmt(soIa)));
            }
            catch { }
            // Cleared even when logging throws, so the next sheet's comparison starts empty.
            _colIaComparacao.Clear();
        }

        // ==================== IA DE POSICOES, MOTOR COLUNA ====================
        // Na vista de colunas: grava as candidatas de cada coluna, calcula a ORDEM das possibilidades das colunas
        // do documento (D-818) e o negociador passa a percorrer as candidatas nessa ordem.
        private void IAPosIniciarVistaColuna()
        {
            _iaPosColuna = IAPosicoesMotorRevit.NovaVista("coluna", "coluna", NegLog, _doc, _view, _escala,
                IAPOS_ZERADOS_COLUNA, IAPOS_SIGNIFICADO_COLUNA);
            // Cleared so that universe copies from a previous view can never be matched against
            // this view's columns.
            _iaPosHojeColuna = null;
        }

        private Artemis.BackEnd.Detalhamento.IAPosicao.Cand IAPosCandColuna(Detalhamento.PossibilidadeTag p, TuboEntry e,
                                                             int i, double mmFt)
        {
            // Offset of the candidate from the pipe head in sheet mm; without an entry or a usable
            // scale it is 0 rather than a division by zero.
            double s = e != null && mmFt > 0 ? (p.u - e.uPipe) / mmFt : 0d;
            double n = e != null && mmFt > 0 ? (p.v - e.vPipe) / mmFt : 0d;
            return IAPosicoesMotor.NovaCand(i, i, i == 0, p.u, p.v, _meiaU, _meiaV, new[]
            {
                // s/n: cabeca-coluna em mm de folha; w/h: 2 x meia-medida (pes).
                0d, 0d, 0d, 0d, 0d, 0d, s, n, 2d * _meiaU, 2d * _meiaV,
                p.leaderMm > LEADER_SEG_MIN_FT ? 1 : 0, // ta
                p.leaderMm, p.distMm,                   // l, d
                p.nota,                                 // o
                0d, 0d, 0d, 0d, 0d, 0d, 0d, 0d
            });
        }

        // Inicio da negociacao das colunas da VISTA: calcula a ordem das candidatas (D-818).
        private void IAPosInicioNegoColuna(ResultadoFase1 resultado)
        {
            // Reset before the early returns, so a later IAPosEscolhasColuna finds nothing if this
            // start is aborted.
            _iaPosHojeColuna = null;
            IAPosicoesMotor m = _iaPosColuna;
            List<ColunaPosicionada> cols = resultado != null ? resultado.posicionadas : null;
            if (m == null || cols == null || cols.Count == 0) return;
            try
            {
                Stopwatch swCalc = Stopwatch.StartNew();
                // Sheet millimetres per model foot: a 1:50 scale gives 50 / 304.8 ≈ 0.164 ft per
                // sheet mm, so dividing a foot offset by it yields sheet mm. A scale below 1 is
                // clamped to 1 so the divisor is never zero or negative.
                double mmFt = Math.Max(1, _escala) / FT_MM;
                bool guarda = m.Gravar || m.Sombra;
                if (guarda) _iaPosHojeColuna = new List<Detalhamento.PossibilidadeTag>[cols.Count];

                var ordem = new Dictionary<long, List<IAPosicao.Cand>>();
                for (int i = 0; i < cols.Count; i++)
                {
                    ColunaPosicionada c = cols[i];
                    // Sem universo ou ja ordenada: fica fora da ordem calculada.
                    List<Detalhamento.PossibilidadeTag> uni = c != null ? Universo(c) : null;
                    // Columns with iaOrdem other than 0 were already handled in an earlier call
                    // and are not scored twice.
                    if (uni == null || uni.Count == 0 || c.iaOrdem != 0) continue;
                    var cands = new List<IAPosicao.Cand>(uni.Count);
                    for (int k = 0; k < uni.Count; k++) cands.Add(IAPosCandColuna(uni[k], c.entry, k, mmFt));
                    if (guarda)
                    {
                        // Copia do universo, para achar depois o objeto escolhido pelo negociador.
                        _iaPosHojeColuna[i] = new List<Detalhamento.PossibilidadeTag>(uni);
                        m.GravarTag(c.Id, cands, null, 0, uni.Count, 2 * _meiaU, 2 * _meiaV);
                        m.GuardarSombra(c.Id, cands);
                    }
                    ordem[i] = cands;
                }
                // Sem ordem pronta ou sem coluna, nada a aplicar.
                if (!m.OrdemPronta() || ordem.Count == 0) return;

                Dictionary<long, int> nHoje;
                Dictionary<long, int[]> ord = m.CalcularOrdem(ordem, _escala, out nHoje);
                int ne = 0, nh = 0;
                foreach (KeyValuePair<long, List<IAPosicao.Cand>> kv in ordem)
                {
                    // The dictionary key is the index into cols, not an element id, so it is cast
                    // back to int to reach the column.
                    ColunaPosicionada c = cols[(int)kv.Key];
                    // Marked 1 even when no order comes back for this column, so the next pass
                    // skips it at the c.iaOrdem check; 2 means the reordering was actually
                    // applied.
                    c.iaOrdem = 1;
                    int[] sel;
                    bool so = ord.TryGetValue(kv.Key, out sel);
                    if (so)
                    {
                        // Reordena os objetos do universo pela ordem calculada.
                        IAPosicoesMotor.Aplicar(Universo(c), sel);
                        c.iaOrdem = 2;
                        ne++;
                    }
                    int pe;
                    // Only a start position other than 0 whose candidate has note 0 is kept. The
                    // index pe refers to the candidate list before reordering, so it must be
                    // mapped through sel before use.
                    if (m.Partida && nHoje.TryGetValue(kv.Key, out pe) && pe != 0 && kv.Value[pe].Nota == 0d) // nota 0 (D-820)
                    {
                        // Depois da reordenacao, a posicao da mesma candidata dentro da nova ordem.
                        int np = so ? IAPosicoesMotor.NovaPosicao(sel, pe) : pe;
                        // A mapped position of 0 means the candidate already comes first, so no
                        // start override is recorded.
                        if (np > 0) { c.iaPartida = np; nh++; }
                    }
                }
                m.LogOrdem(ordem.Count, ne, nh, swCalc.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                // Columns not yet reached when the error happened keep their current order.
                NegLog("  [IA-POSICOES] (coluna) ERRO no inicio da negociacao (o que faltou ficou na ordem de hoje): " + e.Message);
            }
        }

        // idx[i] = possibilidade escolhida pelo negociador para a coluna posicionada i (negativo = sem escolha).
        // Grava a escolha final pela posicao do objeto escolhido no universo guardado.
        private void IAPosEscolhasColuna(List<ColunaPosicionada> cols, int[] idx)
        {
            IAPosicoesMotor m = _iaPosColuna;
            List<Detalhamento.PossibilidadeTag>[] tags = _iaPosHojeColuna;
            if (m == null || tags == null || cols == null || idx == null) return;
            try
            {
                // The three arrays can differ in length when the view changed between start and
                // end; only indices present in all three are read.
                for (int i = 0; i < cols.Count && i < tags.Length && i < idx.Length; i++)
                {
                    ColunaPosicionada c = cols[i];
                    List<Detalhamento.PossibilidadeTag> ui = c != null ? Universo(c) : null;
                    // A negative index means the negotiator made no choice; out-of-range indices
                    // are skipped rather than thrown.
                    if (tags[i] == null || ui == null || idx[i] < 0 || idx[i] >= ui.Count) continue;
                    // A escolha e o OBJETO: procura-o no universo guardado.
                    PossibilidadeTag esc = ui[idx[i]];
                    int r = -1;
                    // Reference equality is used because the universe was reordered in place; an
                    // equal but different object must not match. If the chosen object is not in
                    // the copy, nothing is recorded.
                    for (int k = 0; k < tags[i].Count; k++) if (ReferenceEquals(tags[i][k], esc)) { r = k; break; }
                    if (r >= 0) m.GravarFinal(c.Id, r, 0);
                }
            }
            catch { }
        }

        // Fim da negociacao: solta o mapa de hoje e fecha a sombra.
        private void IAPosFimNegoColuna()
        {
            IAPosicoesMotor m = _iaPosColuna;
            _iaPosHojeColuna = null;
            if (m != null) m.SombraFim(_escala);
        }

        // Marca, no componente, as colunas com ordem da IA aplicada (iaOrdem 2); null se nenhuma.
        private static bool[] IAPosSemMonoColuna(List<ColunaPosicionada> cols, List<int> comp)
        {
            bool[] sem = null;
            for (int t = 0; t < comp.Count; t++)
                if (cols[comp[t]].iaOrdem == 2) { if (sem == null) sem = new bool[comp.Count]; sem[t] = true; }
            return sem;
        }
    }
}
