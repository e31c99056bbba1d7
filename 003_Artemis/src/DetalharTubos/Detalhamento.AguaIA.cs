/*
 * Lets a trained classifier review, for water pipes, which end of the pipe the flow rule picked as
 * its entry point, and replace that end when the classifier's decision differs. The first query
 * for a document reads every water-related element once, builds the network model from it, and
 * caches that model per document and per batch key so later pipes and other documents in the same
 * batch reuse it. Each pipe query combines three inputs: the rule's end, the confidence grade of
 * the source that produced it, and the classifier's probability. Counters and timings collected
 * along the way feed the one-line summary built at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Returns the point to use as the pipe's entry: pRegra unchanged when the classifier is
        /// off, the pipe has no curve, or the pipe is not a water pipe in the network; otherwise
        /// the endpoint chosen by Decidir. The result, even when unchanged, is recorded in
        /// _aguaIAResposta under the pipe id.
        /// </summary>
        private XYZ AguaIADepoisDaRegra(Element pipe, long id, XYZ pRegra, string fonte)
        {
            try
            {
                if (!AguaIALigada()) return pRegra;
                if (!(pipe.Location is LocationCurve lc)) return pRegra;
                var rede = AguaIARede(pipe.Document);
                if (rede == null || !rede.E.ContainsKey(id) || !rede.EhAgua(id)) return pRegra;
                if (_aguaIAResposta == null) _aguaIAResposta = new Dictionary<long, XYZ>();

                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                // Converts the rule's point into an endpoint index by taking the nearer end, with
                // ties going to end 0. For example, a point 0.1 from a and 3.0 from b gives 0. A
                // null rule point leaves the side unknown, so any decision counts as giving a
                // direction rather than swapping one.
                int? regraLado = pRegra == null ? (int?)null : (pRegra.DistanceTo(a) <= pRegra.DistanceTo(b) ? 0 : 1);

                string g = GrauDoTuboAgua(id, fonte);
                // Only grades F and P count as a firm rule, which Decidir weighs against the
                // classifier's probability.
                bool firme = (g == "F" || g == "P");

                // O recorte da IA sobre a rede da água já em memória; o tempo mede o cálculo, separado da leitura/poda da rede.
                var swFicha = Stopwatch.StartNew();
                int v;
                // The pruned network's own side for this pipe is passed to the feature builder
                // only when it has one; otherwise null is passed.
                bool consistente = rede.Regra.TryGetValue(id, out v);
                double pIA = Artemis.BackEnd.Detalhamento.IASentidoAgua.ChanceEntraP0(
                    _aguaIAModelo, Artemis.BackEnd.Detalhamento.IASentidoAgua.Ficha(rede, id, consistente ? (int?)v : null));
                _aguaIAMsFicha += swFicha.Elapsed.TotalMilliseconds;
                int lado = Artemis.BackEnd.Detalhamento.IASentidoAgua.Decidir(regraLado, firme, pIA, _aguaIALimiar, out string quem);

                _aguaIAConsultas++;
                // Tallies how many queries each decider name settled, for the breakdown in the
                // summary.
                _aguaIAPorQuem.TryGetValue(quem, out int soma); _aguaIAPorQuem[quem] = soma + 1;
                if (quem.StartsWith("regra-firme (")) _aguaIAFirmeDiscorda++;

                XYZ novo = pRegra;
                // A decision is applied only when it names a real end (lado 0 or above) that
                // differs from the rule's end. Agreeing with the rule changes nothing and is not
                // counted as applied.
                bool aplicado = (lado >= 0 && !(regraLado.HasValue && lado == regraLado.Value));
                if (aplicado)
                {
                    novo = lc.Curve.GetEndPoint(lado);
                    _aguaIAAplicou++;
                    if (!regraLado.HasValue) _aguaIADeuSentido++; else _aguaIATrocou++;
                    if (_fluxoMontante != null) _fluxoMontante[id] = novo;
                    if (_fluxoDesfecho != null)
                        _fluxoDesfecho[id] = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                          "agua-ia[{0} {1:0.00}]", quem, Math.Max(pIA, 1 - pIA));
                }

                LogTubo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "  [TUBO-FLUXO-AGUA-IA] {0} | regra={1} ({2}, grau {3}) | poda={4} | ia_p0={5:0.000} | quem={6} | aplicado={7}",
                    id, regraLado == null ? "-" : (regraLado.Value == 0 ? "p0" : "p1"), fonte, g ?? "-",
                    consistente ? (v == 0 ? "p0" : "p1") : "-", pIA, quem, aplicado ? "sim" : "nao"));
                _aguaIAResposta[id] = novo;
                return novo;
            }
            catch (Exception ex)
            {
                // Only the first three errors are logged so that a systematic failure does not
                // flood the log. Every failure still falls back to the rule's point and is counted
                // in the summary.
                _aguaIAErros++;
                if (_aguaIAErros <= 3) LogTubo("  [TUBO-FLUXO-AGUA-IA] ERRO no tubo " + id + " (fica a regra): "
                                              + ex.GetType().Name + ": " + ex.Message);
                return pRegra;
            }
        }

        // A confiança do tubo da água por esta via de decisão: tabela → o Grau dela; senão, o da regra.
        private string GrauDoTuboAgua(long id, string fonte)
        {
            // Returns null when no grade is known. For the table source, the grade comes from the
            // prepared table. For any other source, it is the first entry of the rule's grade
            // record, and empty records are skipped.
            string grau = null;
            if (fonte == "tabela") { var t = _tabelaPronta; if (t != null) t.Grau.TryGetValue(id, out grau); }
            else if (_fluxoGrauRegra != null && _fluxoGrauRegra.TryGetValue(id, out var gr) && gr != null
                     && gr.Length > 0) grau = gr[0];
            return grau;
        }

        // A rede e a poda que a IA da água consulta, calculadas uma única vez por documento. Antes de
        // LER: o portão do lote — quem chega primeiro lê/poda/guarda e os outros reaproveitam.
        private Artemis.BackEnd.Detalhamento.IASentidoAgua.Rede AguaIARede(Document d)
        {
            string kDoc = ChaveDocFluxo(d);
            // A null network is cached too, so after a failed read the same document is not read
            // again.
            if (_aguaIARedePorDoc.TryGetValue(kDoc, out var ja)) return ja;
            string lote = Artemis.BackEnd.Detalhamento.FluxoDoProjeto.ChaveDoLote();
            if (lote != null)
            {
                lock (_aguaIALock)
                {
                    // Batch entries whose key does not start with the current batch prefix are
                    // discarded before the lookup. This keeps only networks from the running
                    // batch, and the lock guards the shared batch map.
                    var sobra = _aguaIARedeDoLote.Keys.Where(k => !k.StartsWith(lote + "|", StringComparison.Ordinal)).ToList();
                    foreach (var k in sobra) _aguaIARedeDoLote.Remove(k);
                    if (_aguaIARedeDoLote.TryGetValue(lote + "|" + kDoc, out var de))
                    { _aguaIADoLote = true; _aguaIARedePorDoc[kDoc] = de; return de; }
                }
            }
            var sw = Stopwatch.StartNew();
            Artemis.BackEnd.Detalhamento.IASentidoAgua.Rede rede;
            try
            {
                var elems = LerRedeAgua(d);
                rede = new Artemis.BackEnd.Detalhamento.IASentidoAgua.Rede(elems);
                if (rede.Regra.Count < 0) rede = null;
                _aguaIAElementos = elems.Count;
            }
            catch (Exception ex)
            {
                rede = null;
                LogTubo("  [TUBO-FLUXO-AGUA-IA] ERRO lendo o projeto (o motor de agua segue sem IA): " + ex.Message);
            }
            // The read time is added even when reading failed, so the summary reports all time
            // spent.
            _aguaIAMsLeitura += sw.Elapsed.TotalMilliseconds;
            _aguaIARedePorDoc[kDoc] = rede;
            // Only successful reads are shared with the batch. A null result stays local to this
            // run's per-document cache.
            if (rede != null && lote != null) lock (_aguaIALock) { _aguaIARedeDoLote[lote + "|" + kDoc] = rede; }
            return rede;
        }

        // Os elementos da rede de água como o classificador os lê: tubos, conexões, acessórios, aparelhos,
        // equipamentos e modelos genéricos.
        private static System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.IASentidoAgua.Elem>
            LerRedeAgua(Document d)
        {
            var rede = new System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.IASentidoAgua.Elem>();
            // A single type-name memo serves every category, so each element type is looked up
            // once per read.
            var tiposLidos = new System.Collections.Generic.Dictionary<long, string[]>();
            AcrescentarAgua(rede, d, BuiltInCategory.OST_PipeCurves, 1, tiposLidos);
            AcrescentarAgua(rede, d, BuiltInCategory.OST_PipeFitting, 2, tiposLidos);
            AcrescentarAgua(rede, d, BuiltInCategory.OST_PipeAccessory, 3, tiposLidos);
            AcrescentarAgua(rede, d, BuiltInCategory.OST_PlumbingFixtures, 4, tiposLidos);
            AcrescentarAgua(rede, d, BuiltInCategory.OST_MechanicalEquipment, 5, tiposLidos);
            AcrescentarAgua(rede, d, BuiltInCategory.OST_GenericModel, 0, tiposLidos);
            // Any exception for this extra category is ignored, so the read still returns the
            // categories already collected. It uses the same type code, 5, as mechanical
            // equipment.
            try { AcrescentarAgua(rede, d, BuiltInCategory.OST_PlumbingEquipment, 5, tiposLidos); } catch { }
            return rede;
        }

        // O texto do parâmetro, ou o valor formatado quando não houver texto
        private static string TextoDoParam(Element e, BuiltInParameter bip)
        {
            try
            {
                var p = e.get_Parameter(bip);
                if (p == null || !p.HasValue) return null;
                var s = p.AsString();
                // Returns null when the parameter is missing, has no value or throws. An empty
                // string falls through to the formatted value.
                return string.IsNullOrEmpty(s) ? p.AsValueString() : s;
            }
            catch { return null; }
        }

        /// <summary>
        /// Appends one record per instance element of the category, tagged with the given type
        /// code. Every optional read is guarded on its own, so a failing step leaves that field
        /// unset without dropping the element.
        /// </summary>
        private static void AcrescentarAgua(
            System.Collections.Generic.List<Artemis.BackEnd.Detalhamento.IASentidoAgua.Elem> r,
            Document d, BuiltInCategory cat, int tipo, System.Collections.Generic.Dictionary<long, string[]> memoTipo)
        {
            foreach (Element e in new FilteredElementCollector(d).OfCategory(cat).WhereElementIsNotElementType())
            {
                long id = ElementIdCompat.ValorId(e.Id);
                var el = new Artemis.BackEnd.Detalhamento.IASentidoAgua.Elem { Id = id, Tipo = tipo };
                try
                {
                    ElementId tid = e.GetTypeId();
                    string[] ft = null;
                    if (tid != null && tid != ElementId.InvalidElementId)
                    { long tv = ElementIdCompat.ValorId(tid); if (!memoTipo.TryGetValue(tv, out ft))
                      { Element te = d.GetElement(tid); ft = te != null ? new string[]{ (te as ElementType)?.FamilyName ?? "", te.Name ?? "" } : new string[]{ "", "" };
                        memoTipo[tv] = ft; } }
                    if (ft != null) { el.Fam = ft[0]; el.TipoNome = ft[1]; }
                }
                catch { }
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null) el.Bb = new[] { Mm1(bb.Min.X), Mm1(bb.Min.Y), Mm1(bb.Min.Z),
                                                Mm1(bb.Max.X), Mm1(bb.Max.Y), Mm1(bb.Max.Z) };
                el.SisTipo = TextoDoParam(e, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                el.SisClasse = TextoDoParam(e, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                el.SisNome = TextoDoParam(e, BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
                if (e is MEPCurve)
                {
                    Curve cv = (e.Location as LocationCurve)?.Curve;
                    if (cv != null)
                    {
                        XYZ a = cv.GetEndPoint(0), b = cv.GetEndPoint(1);
                        el.P0 = new[] { Mm1(a.X), Mm1(a.Y), Mm1(a.Z) };
                        el.P1 = new[] { Mm1(b.X), Mm1(b.Y), Mm1(b.Z) };
                    }
                    try
                    {
                        var pv = e.get_Parameter(BuiltInParameter.RBS_PIPE_FLOW_PARAM);
                        // Multiplies by litres per cubic foot and rounds to four decimals. For
                        // example, 0.01 in internal units becomes 0.2832.
                        if (pv != null && pv.HasValue) el.Vazao = Math.Round(pv.AsDouble() * 28.316846592, 4); // ft³→L
                    }
                    catch { }
                }
                ConnectorManager cm = null;
                try { cm = ConectoresDoFluxo(e); } catch { }
                if (cm != null)
                {
                    ConnectorSet cs = null;
                    try { cs = cm.Connectors; } catch { }
                    if (cs != null) foreach (Connector c in cs)
                    {
                        try
                        {
                            // Only piping-domain connectors are recorded.
                            if (c.Domain != Domain.DomainPiping) continue;
                            XYZ o = c.Origin;
                            var refsC = new System.Collections.Generic.List<long>();
                            foreach (Connector rr in c.AllRefs)
                            { Element ow = rr.Owner; if (ow != null && ow.Id != e.Id && !(ow is MEPSystem))
                                refsC.Add(ElementIdCompat.ValorId(ow.Id)); }
                            XYZ bz = c.CoordinateSystem.BasisZ;
                            el.Cons.Add(new Artemis.BackEnd.Detalhamento.FluxoGravidade.Con
                            {
                                X = Mm1(o.X), Y = Mm1(o.Y), Z = Mm1(o.Z), R = Mm1(c.Radius),
                                Dz = new[] { Math.Round(bz.X, 4), Math.Round(bz.Y, 4), Math.Round(bz.Z, 4) },
                                Dir = c.Direction.ToString(),
                                Cl = c.PipeSystemType.ToString(),
                                Refs = refsC.ToArray()
                            });
                        }
                        catch { }
                    }
                }
                r.Add(el);
            }
        }

        /// <summary>
        /// Builds the summary line. The checks run in this order: no water pipe queried, classifier
        /// switched off, no model loaded. Only when all three pass are the full counters and
        /// timings reported.
        /// </summary>
        private string ResumoAguaIA()
        {
            if (!_aguaIALido) return "  [TUBO-FLUXO-AGUA-IA] IA da agua (D-824): nenhum tubo de agua perguntou nesta passada";
            if (!_aguaIAAplica) return "  [TUBO-FLUXO-AGUA-IA] IA da agua DESLIGADA (cfg tubo_fluxo_agua_ia_aplica)";
            if (_aguaIAModelo == null) return "  [TUBO-FLUXO-AGUA-IA] IA da agua LIGADA mas SEM modelo (o motor de agua segue sem IA): " + _aguaIAErro;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "  [TUBO-FLUXO-AGUA-IA] IA da agua LIGADA (cfg tubo_fluxo_agua_ia_aplica, D-824), limiar {0:0.00} | projeto {1} ({2} elemento(s), leitura+poda {3:0} ms) | consultas {4}: aplicou {5} (deu sentido {6}, trocou {7}), firme com IA discordando {8}, erros {9} | fichas {10:0} ms | por quem: {11}",
                _aguaIALimiar, _aguaIADoLote ? "do LOTE" : "lido agora", _aguaIAElementos, _aguaIAMsLeitura,
                _aguaIAConsultas, _aguaIAAplicou, _aguaIADeuSentido, _aguaIATrocou, _aguaIAFirmeDiscorda,
                _aguaIAErros, _aguaIAMsFicha,
                _aguaIAPorQuem.Count == 0 ? "-" : string.Join(", ", _aguaIAPorQuem.Select(kv => kv.Key + " " + kv.Value)));
        }
    }
}
