/*
 * Builds a pipe-flow network model by breadth-first search from a starting element, then resolves
 * flow direction through the `RedeFluxoVista` back end and accumulates the outcome into this
 * command's counters and per-pipe maps. The search registers the document's reservoirs and any
 * extra elements up front. It follows physical connections, and at free connectors it looks for
 * nearby elements, either through a per-document spatial grid or through a Revit bounding-box
 * collector when the grid is unavailable. The grid is built once per batch and document key and
 * shared through the locked `_gradesFluxo` dictionary. `MontarPelaBordaDaVistaD247` is the entry
 * point that calls the search, the resolution steps and the accounting in order. A static helper
 * caches a one-line identity string for the loaded assembly.
 */
using System;
using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Diagnostics;
using System.Windows;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Elements are registered in the model `m` as they are met, but only those with role 0 are
        /// queued and expanded. `visto` holds the ids already queued, so no element is queued
        /// twice. When the queued count passes `rg.Teto`, `estourou` is set and the partially built
        /// model is returned.
        /// </summary>
        private Artemis.BackEnd.Detalhamento.RedeFluxoVista.Modelo BuscarModeloFluxoD247(Element inicio, Artemis.BackEnd.Detalhamento.RedeFluxoVista.Regra rg, out bool estourou, IEnumerable<Element> extras = null)
        {
            var m = new Artemis.BackEnd.Detalhamento.RedeFluxoVista.Modelo();
            var fila = new Queue<Element>();
            var visto = new HashSet<long>();
            estourou = false;
            RegistrarElemFluxo(m, inicio);

            // RESERVATORIOS DO DOCUMENTO: registrados antes da propagacao.
            foreach (Element rsv in ReservatoriosDoDocD347())
                RegistrarElemFluxo(m, rsv);

            fila.Enqueue(inicio);
            visto.Add(ElementIdCompat.ValorId(inicio.Id));
            if (extras != null)
                foreach (Element x in extras)
                {
                    if (x == null)
                        continue;
                    Artemis.BackEnd.Detalhamento.RedeFluxoVista.Elem e = RegistrarElemFluxo(m, x);
                    if (m.PapelDe(e) == 0 && visto.Add(e.Id))
                        fila.Enqueue(x);
                }

            // Dividing by 304.8 turns millimetres into feet, Revit's internal length unit. For
            // example, `OlharMm` 500 and `VaoMm` 300 give a half-width of 500 / 304.8 ≈ 1.64 ft
            // for the search cube around each free connector.
            double raio = Math.Max(rg.OlharMm, rg.VaoMm) / 304.8; // maior distancia de busca
            while (fila.Count > 0)
            {
                // The cap is checked against elements queued so far, not elements processed. A
                // large network can therefore stop while items are still waiting in the queue.
                if (visto.Count > rg.Teto)
                {
                    estourou = true;
                    break; // teto da rede
                }
                Element tub = fila.Dequeue();
                long idT = ElementIdCompat.ValorId(tub.Id);
                Artemis.BackEnd.Detalhamento.RedeFluxoVista.Elem e = m.Elems[idT];
                // Elements with a nonzero role stay in the model but are not expanded, so the
                // search does not pass through them.
                if (m.PapelDe(e) != 0)
                    continue;

                // The loop runs over a copy of `e.Cons`, so any change to that collection during
                // registration does not disturb this enumeration.
                foreach (Artemis.BackEnd.Detalhamento.RedeFluxoVista.Con c in System.Linq.Enumerable.ToList(e.Cons))
                {
                    if (!c.Dentro)
                        continue; // fora da visao: nunca entra

                    for (int ff0 = 0; ff0 < c.FisElem.Count; ff0++)
                    {
                        Element vr = null;
                        // A lookup that throws is treated like a missing element, and the loop
                        // skips it.
                        try { vr = _doc.GetElement(ElementIdCompat.DeId(c.FisElem[ff0])); } catch { }
                        if (vr == null) continue;
                        Artemis.BackEnd.Detalhamento.RedeFluxoVista.Elem eV = RegistrarElemFluxo(m, vr);
                        if (m.PapelDe(eV) == 0 && visto.Add(eV.Id))
                            fila.Enqueue(vr);
                    }

                    // Only a free connector starts a spatial search; a connected one already
                    // reached its neighbour through `FisElem` above.
                    if (!c.Livre)
                        continue; // conectado a um elemento que ja esta ligado entra pelo outro lado (FisElem)
                    var bf = new BoundingBoxIntersectsFilter(new Outline(
                        new XYZ(c.X - raio, c.Y - raio, c.Z - raio),
                        new XYZ(c.X + raio, c.Y + raio, c.Z + raio)));
                    var cand = new List<Element>();
                    long tLxT = System.Diagnostics.Stopwatch.GetTimestamp();
                    _perfBuscasTubo++;
                    // D-464: consulta por CAIXA em memoria da grade do documento
                    // (GradeDoDocumentoFluxo). Grade indisponivel = conjunto nulo =
                    // caixa no Revit (comportamento antigo).
                    IEnumerable<Element> lcT = ElementosNaCaixaFluxo(c.X - raio, c.Y - raio, c.Z - raio, c.X + raio, c.Y + raio, c.Z + raio);
                    // A null result means the grid is disabled or failed to build. The code then
                    // falls back to a Revit collector using the same cube and the same category
                    // filter.
                    if (lcT == null)
                    {
                        FilteredElementCollector colT = new FilteredElementCollector(_doc).WherePasses(bf).WhereElementIsNotElementType();
                        ElementFilter ftT = FiltroCategoriasFluxo();
                        if (ftT != null) colT = colT.WherePasses(ftT);
                        lcT = colT;
                    }
                    foreach (Element x in lcT)
                    {
                        // The element being expanded always lies inside its own search cube, so it
                        // is excluded.
                        if (ElementIdCompat.ValorId(x.Id) == idT)
                            continue;
                        if (ConectoresDoFluxo(x) == null)
                            continue;
                        // Candidates are registered before they are confirmed, so an unconfirmed
                        // neighbour still appears in `m.Elems` but is never queued.
                        RegistrarElemFluxo(m, x);
                        cand.Add(x);
                    }
                    _d247Lidos += cand.Count;
                    _perfBuscaTicksTubo += System.Diagnostics.Stopwatch.GetTimestamp() - tLxT;
                    foreach (Element x in cand)
                    {
                        Artemis.BackEnd.Detalhamento.RedeFluxoVista.Elem xe = m.Elems[ElementIdCompat.ValorId(x.Id)];
                        if (m.PapelDe(xe) != 0 || visto.Contains(xe.Id))
                            continue;
                        // A candidate joins the queue only if at least one of its connectors is
                        // inside the view and `CandidatoVirtual` accepts it against the free
                        // connector `c`.
                        bool confirmado = xe.Cons.Any(delegate(Artemis.BackEnd.Detalhamento.RedeFluxoVista.Con i)
                        {
                            return i.Dentro
                                && Artemis.BackEnd.Detalhamento.RedeFluxoVista.CandidatoVirtual(m, c, i, rg);
                        });
                        if (confirmado && visto.Add(xe.Id))
                            fila.Enqueue(x);
                    }
                }
            }
            return m;
        }

        /// <summary>
        /// Folds three cell indices into one dictionary key. Different cells can share a key, which
        /// is why `ElementosNaCaixaFluxo` re-tests each bounding box exactly.
        /// </summary>
        private static long ChaveCelFluxo(long x, long y, long z)
        {
            return x * 73856093L ^ y * 19349663L ^ z * 83492791L;
        }

        // D-464: grade por celula do documento, montada 1x por lote e documento.
        private GradeFluxoDoc GradeDoDocumentoFluxo()
        {
            // Once the flag is set, the cached result is returned without retrying, including null
            // from a disabled setting or a failed build.
            if (_gradeFluxoTentada)
                return _gradeFluxo;
            _gradeFluxoTentada = true;
            if (!Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg("tubo_fluxo_grade", true))
                return null;
            // Unsaved documents have an empty `PathName`, so the title stands in as the document
            // part of the key.
            string nomeDoc = string.IsNullOrEmpty(_doc.PathName) ? _doc.Title : _doc.PathName;
            string chave = Artemis.BackEnd.Detalhamento.EtapasEmVoo.LoteId.ToString() + "|" + nomeDoc;
            // The dictionary is shared and locked. Any key whose prefix is not the current batch
            // id is removed first, so only grids of the current batch are kept.
            lock (_gradesFluxo)
            {
                // descarta as grades de lotes anteriores
                string prefixo = Artemis.BackEnd.Detalhamento.EtapasEmVoo.LoteId.ToString() + "|";
                var velhas = new List<string>();
                foreach (string k in _gradesFluxo.Keys)
                    if (!k.StartsWith(prefixo, StringComparison.Ordinal))
                        velhas.Add(k);
                foreach (string k in velhas)
                    _gradesFluxo.Remove(k);
                // On a miss, `TryGetValue` leaves `_gradeFluxo` null and the grid is built below.
                if (_gradesFluxo.TryGetValue(chave, out _gradeFluxo))
                    return _gradeFluxo;
            }

            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            var grade = new GradeFluxoDoc();
            try
            {
                FilteredElementCollector col = new FilteredElementCollector(_doc).WhereElementIsNotElementType();
                ElementFilter ft = FiltroCategoriasFluxo();
                if (ft != null) col = col.WherePasses(ft);
                var caixas = new List<KeyValuePair<long, double[]>>();
                foreach (Element x in col)
                {
                    BoundingBoxXYZ bb = null;
                    // Elements whose bounding box throws or is null are left out of the grid and
                    // can never be returned by a grid query.
                    try { bb = x.get_BoundingBox(null); } catch { }
                    if (bb == null) continue;
                    caixas.Add(new KeyValuePair<long, double[]>(ElementIdCompat.ValorId(x.Id),
                        new double[] { bb.Min.X, bb.Min.Y, bb.Min.Z, bb.Max.X, bb.Max.Y, bb.Max.Z }));
                }
                // Sorting by id fixes each element's index. Because query results are later sorted
                // by index, they come back in element-id order whatever the cell traversal order.
                caixas.Sort((a, b) => a.Key.CompareTo(b.Key)); // ordem por Id
                for (int i = 0; i < caixas.Count; i++)
                {
                    grade.Ids.Add(caixas[i].Key);
                    double[] cx = caixas[i].Value;
                    grade.Bbs.Add(cx);
                    // `Floor` keeps negative coordinates in the correct cell. A coordinate at −0.3
                    // cell widths maps to cell −1, where truncation would give 0.
                    long x0 = (long)Math.Floor(cx[0] / grade.Cel);
                    long x1 = (long)Math.Floor(cx[3] / grade.Cel);
                    long y0 = (long)Math.Floor(cx[1] / grade.Cel);
                    long y1 = (long)Math.Floor(cx[4] / grade.Cel);
                    long z0 = (long)Math.Floor(cx[2] / grade.Cel);
                    long z1 = (long)Math.Floor(cx[5] / grade.Cel);
                    // A box spanning more than 4096 cells goes to `Grandes` instead of being
                    // inserted cell by cell. For example, 16×16×16 = 4096 cells is inserted, while
                    // 17×16×16 = 4352 is not.
                    if ((x1 - x0 + 1L) * (y1 - y0 + 1L) * (z1 - z0 + 1L) > 4096L)
                    {
                        grade.Grandes.Add(i); // caixa grande: entra em toda consulta
                        continue;
                    }
                    for (long gx = x0; gx <= x1; gx++)
                        for (long gy = y0; gy <= y1; gy++)
                            for (long gz = z0; gz <= z1; gz++)
                            {
                                long cel = ChaveCelFluxo(gx, gy, gz);
                                List<int> lista;
                                if (!grade.Grade.TryGetValue(cel, out lista))
                                    grade.Grade[cel] = lista = new List<int>(4);
                                lista.Add(i);
                            }
                }
            }
            catch (Exception ex)
            {
                // The flag is already set, so after a failure every later call in this state
                // returns null and uses the collector path.
                LogTubo("  [TUBO-FLUXO] grade do documento FALHOU (" + ex.Message + ") - a busca usa o coletor de antes");
                return null;
            }
            _perfGradeTicksTubo += System.Diagnostics.Stopwatch.GetTimestamp() - t0;
            _perfGradeElemsTubo = grade.Ids.Count;
            lock (_gradesFluxo)
                _gradesFluxo[chave] = grade;
            _gradeFluxo = grade;
            LogTubo("  [TUBO-FLUXO] grade do documento para as pontas livres: " + grade.Ids.Count + " elemento(s) em "
                + ((System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000L / System.Diagnostics.Stopwatch.Frequency) + " ms (1x por lote; D-464)");
            return grade;
        }

        // Elementos cuja caixa cruza a consulta, lidos da grade; nulo = grade indisponivel.
        private IEnumerable<Element> ElementosNaCaixaFluxo(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            GradeFluxoDoc grade = GradeDoDocumentoFluxo();
            if (grade == null)
                return null;
            // One set is reused across calls and cleared each time. It removes duplicate indices
            // when one element sits in several cells or is also in `Grandes`.
            HashSet<int> vistos = _tlVistosGradeFluxo ?? (_tlVistosGradeFluxo = new HashSet<int>());
            vistos.Clear();
            var indices = new List<int>();
            long cx0 = (long)Math.Floor(x0 / grade.Cel);
            long cx1 = (long)Math.Floor(x1 / grade.Cel);
            long cy0 = (long)Math.Floor(y0 / grade.Cel);
            long cy1 = (long)Math.Floor(y1 / grade.Cel);
            long cz0 = (long)Math.Floor(z0 / grade.Cel);
            long cz1 = (long)Math.Floor(z1 / grade.Cel);
            for (long gx = cx0; gx <= cx1; gx++)
                for (long gy = cy0; gy <= cy1; gy++)
                    for (long gz = cz0; gz <= cz1; gz++)
                    {
                        List<int> lista;
                        if (!grade.Grade.TryGetValue(ChaveCelFluxo(gx, gy, gz), out lista))
                            continue;
                        for (int n = 0; n < lista.Count; n++)
                            if (vistos.Add(lista[n]))
                                indices.Add(lista[n]);
                    }
            // Large boxes are added to every query's candidate list; the exact overlap test below
            // decides whether they are kept.
            for (int n = 0; n < grade.Grandes.Count; n++)
                if (vistos.Add(grade.Grandes[n]))
                    indices.Add(grade.Grandes[n]);
            indices.Sort();
            var res = new List<Element>();
            foreach (int i in indices)
            {
                double[] bb = grade.Bbs[i];
                // Cells are coarser than the query cube and keys can collide, so each candidate
                // box is tested exactly. Comparisons are strict, so boxes that only touch the
                // query edge count as overlapping.
                if (bb[3] < x0 || bb[0] > x1 || bb[4] < y0 || bb[1] > y1 || bb[5] < z0 || bb[2] > z1)
                    continue;
                Element el = null;
                try { el = _doc.GetElement(ElementIdCompat.DeId(grade.Ids[i])); } catch { }
                if (el != null)
                    res.Add(el);
            }
            return res;
        }

        private void MontarPelaBordaDaVistaD247(Element inicio)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The view volume is prepared lazily when `_fluxoDentro` has not been set yet.
            if (_fluxoDentro == null) PrepararVolumeVistaFluxo(); // prepara se ainda nao preparado
            Artemis.BackEnd.Detalhamento.RedeFluxoVista.Regra rg = RegraFluxoD247();
            bool estourou;
            Artemis.BackEnd.Detalhamento.RedeFluxoVista.Modelo m = BuscarModeloFluxoD247(inicio, rg, out estourou);
            long idLote = ElementIdCompat.ValorId(inicio.Id);
            _fluxoRedes++;
            _d247Redes++;
            // Over the cap, the network is not resolved. Each role-0 element is marked seen with
            // the outcome "teto", and the elapsed time is still added.
            if (estourou)
            {
                _fluxoTeto++; // rede acima do teto: nao orienta
                foreach (long idT in m.Elems.Keys)
                    if (m.PapelDe(m.Elems[idT]) == 0)
                    {
                        _fluxoVisto.Add(idT);
                        _fluxoDesfecho[idT] = "teto";
                    }
                _d247Ticks += sw.ElapsedTicks;
                return;
            }
            // Source distances and, when a project flow result exists, plate distances and return
            // roots must be set on the model before `Resolver` reads it.
            m.DistFonte = DistanciasDoProjeto();
            if (_fluxoProjeto != null)
            {
                m.DistPlaca = _fluxoProjeto.DistPlaca;
                m.RaizesRetorno = _fluxoProjeto.RaizesRetorno;
            }
            long tRslv = System.Diagnostics.Stopwatch.GetTimestamp();
            Artemis.BackEnd.Detalhamento.RedeFluxoVista.Resultado rs = Artemis.BackEnd.Detalhamento.RedeFluxoVista.Resolver(m, idLote, rg);
            _perfResolverTicksTubo += System.Diagnostics.Stopwatch.GetTimestamp() - tRslv;
            // Each step receives the previous result and returns a refined one. The edge-in-doubt
            // step may also replace `m` through `ref`, so later steps use the model it leaves.
            rs = ResolverBordaEmDuvida(inicio, ref m, idLote, rg, rs);
            rs = ResolverNotaDaFonteNaVista(m, idLote, rg, rs);
            SomarFluxoProjeto(rs.BordasEntradaProjeto, rs.BordasSaidaProjeto, rs.BordasSemProjeto);
            // Any exception from the table check is discarded, so it cannot stop the accounting
            // below.
            try { ConferirVistaComTabela(m, rs); } catch { }
            _retCortes += rs.CortesRetorno;
            _placaLigacoes += rs.LigacoesPlaca;
            _placaVoltas += rs.VoltasDaPlaca;
            _fluxoElementos += rs.Atravessados.Count;
            _fluxoFinais += rs.Finais;
            _fluxoEntradas += rs.Entradas;
            _fluxoVirtuais += rs.Vaos + rs.Virtuais20;
            _d247Bordas += rs.Bordas;
            _d247BordasFora += rs.BordasFora;
            _d247BordasVao += rs.BordasVao;
            _d247BordasOlha += rs.BordasOlha;
            _d247Dentro += rs.VirtuaisDentro;
            _d247Vaos += rs.Vaos;
            _d247Virtuais += rs.Virtuais20;
            _d247Recusas += rs.RecusaSistema;
            _d247Misturadores += rs.Misturadores;
            _d247Desempates += rs.Desempates;
            _d247SemPreferida += rs.SemPreferida;
            _d247Incompletos += rs.Incompletos;
            _d247Mistos += rs.TrechosMistos;
            _d247PorSistema += rs.PorSistema;
            if (rs.Bordas == 0) _d247SemBorda++;
            // registrar a orientacao e o "ja visto" de cada tubo atravessado
            foreach (long idT in rs.Atravessados)
                _fluxoVisto.Add(idT);
            foreach (KeyValuePair<long, Artemis.BackEnd.Detalhamento.RedeFluxoVista.Con> par in rs.Montante)
            {
                _fluxoMontante[par.Key] = new XYZ(par.Value.X, par.Value.Y, par.Value.Z);
                int regra;
                // A pipe without an entry in `Passada` gets rule 0 and falls through to "poda".
                // The numeric codes below are matched exactly, and any code not listed also yields
                // "poda".
                rs.Passada.TryGetValue(par.Key, out regra);
                _fluxoDesfecho[par.Key] = regra == 7 ? "ponta em conexao livre"
                    : regra == 9 ? "motor (estimado)"
                    : regra == 8 ? "motor (nota da fonte)"
                    : regra == 5 ? "por sistema"
                    : regra == 4 ? "anel (1 entrada -> saida)"
                    : regra == 3 ? "entre reservatorios"
                    : regra == 2 ? "desempate"
                    : "poda";
            }
            // Reasons in `Motivo` run after the rule labels, so they overwrite any label set for
            // the same pipe.
            foreach (KeyValuePair<long, string> par in rs.Motivo)
                _fluxoDesfecho[par.Key] = par.Value;
            if (TUBO_FLUXO_MEDIDA)
                try
                {
                    // grau e regra de cada tubo da rede
                    foreach (KeyValuePair<long, string[]> g in Artemis.BackEnd.Detalhamento.RedeFluxoVista.GrausDaRede(m, rs))
                    {
                        string des;
                        _fluxoDesfecho.TryGetValue(g.Key, out des);
                        _fluxoGrauRegra[g.Key] = new string[] { g.Value[0], g.Value[1], des };
                    }
                    // The entry log is limited to 300 lines overall. Each call passes the
                    // remaining quota, and lines beyond it are counted in `_d247EntradasOmitidas`.
                    _d247EntradasLog.AddRange(Artemis.BackEnd.Detalhamento.RedeFluxoVista.LinhasDeEntrada(m, rs, idLote, 300 - _d247EntradasLog.Count, ref _d247EntradasOmitidas));
                }
                catch (Exception ex) { LogTubo("  [TUBO-FLUXO-D247] ERRO na medida da rede (o sentido nao muda): " + ex.Message); }
            _pontaLivreFinais += rs.PontasConexaoLivre;
            _pontaLivreTubos += rs.TubosPontaLivre;
            foreach (string ln in rs.LogPontaLivre)
                LogTubo("  [TUBO-FLUXO-VOTOS] " + ln);
            _d247EquipConsome += rs.EquipConsome;
            _anelAneis += rs.AneisOrientados;
            _anelArestas += rs.ArestasAnel;
            SomarReservatorioD347(rs.ReservatoriosFonte, rs.LigacoesReservatorio, rs.DesempatesReservatorio);
            SomarRedeD347(rs.ReservatoriosFonte.Count > 0, rs.VirtuaisReservatorio);
            SomarLigacoesSaidasD347(m.LigacoesReservatorio, m.Elems.Values.Where(x => x.DentroDeReservatorio).Select(x => x.Id));
            SomarPontasNaCaixaD347(rs.PontasNaCaixa);
            SomarForaDaVistaD347(rs.ReservatorioForaDaVista);
            SomarEntreReservatoriosD347(rs.OrientadasEntreReservatorios);
            SomarMisturadorRamalD0811(rs.MisturadoresSaidaRamal);
            SomarMisturadorSaidaD347(rs.MisturadoresSaida);
            // Each request is pruned as a whole network. Pipes covered by one pruning are removed
            // from the pending set, so a single pruning can settle several requests.
            if (rs.PedeRedeInteira.Count > 0)
            {
                // cada pedido e uma rede inteira a podar; os tubos de cada poda
                // valem o desfecho "rede inteira".
                HashSet<long> falta = new HashSet<long>(rs.PedeRedeInteira);
                int tents = 0;
                // At most 8 passes run, and passes that find no element also count. Requests still
                // pending after 8 passes are left unlabelled.
                while (falta.Count > 0 && tents++ < 8)
                {
                    long idP = System.Linq.Enumerable.First(falta);
                    Element ePodar = null;
                    try { ePodar = _doc.GetElement(ElementIdCompat.DeId(idP)); } catch { }
                    // A request whose element can no longer be found is dropped without pruning.
                    if (ePodar == null) { falta.Remove(idP); continue; }
                    _d247RedeInteira++;
                    HashSet<long> cobertos;
                    try { cobertos = PodarRedeInteiraD173(ePodar, rs.PedeRedeInteira); }
                    catch (Exception ex) { LogTubo("  [TUBO-FLUXO-D247] ERRO na rede inteira do tubo " + idP + ": " + ex.Message); break; }
                    // Every request still pending that already has an upstream point is relabelled
                    // "rede inteira (D-173)" and counted.
                    foreach (long idJ in rs.PedeRedeInteira)
                        if (falta.Contains(idJ) && _fluxoMontante.ContainsKey(idJ))
                        {
                            _fluxoDesfecho[idJ] = "rede inteira (D-173)";
                            _d247RedeInteiraTubos++;
                        }
                    falta.Remove(idP);
                    falta.ExceptWith(cobertos);
                }
            }
            _d247Ticks += sw.ElapsedTicks;
        }

        // Identificacao da DLL carregada (nome, versao, sha256 do arquivo e mvid), 1x por processo.
        private static string IdentificacaoDaDllFluxo()
        {
            // The string is cached in a static field, so it is computed once per process, and an
            // error string is cached as well.
            if (_idDllFluxo != null)
                return _idDllFluxo;
            string id;
            try
            {
                System.Reflection.Assembly asm = typeof(Detalhamento).Assembly;
                System.Reflection.AssemblyName nome = asm.GetName();
                string local = null;
                try { local = asm.Location; } catch { }
                string hash = "sem arquivo (carregada da memoria)";
                // Without a file on disk, the default text stays in place of the hash.
                if (!string.IsNullOrEmpty(local) && File.Exists(local))
                {
                    using (FileStream fs = File.OpenRead(local))
                    using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                        hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").Substring(0, 12).ToLowerInvariant();
                }
                // The module version id is formatted as 32 hex digits with no dashes, and its
                // first 8 characters are kept.
                id = "dll=" + nome.Name + " v" + nome.Version + " sha256=" + hash
                    + " mvid=" + asm.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8) + " (commit nao embutido no build)";
            }
            catch (Exception ex)
            {
                id = "dll=ERRO " + ex.Message;
            }
            _idDllFluxo = id;
            return id;
        }
    }
}
