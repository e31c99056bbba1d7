using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace DetalharSentidoDeFluxo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class Detalhamento : IExternalCommand
    {
        private const double Z_VERTICAL_LIMITE = 0.7;
        private const double MIN_LEN_TELA_MM = 10.0;

        private Autodesk.Revit.DB.Document _doc;
        private UIDocument _uidoc;
        private View _view;
        private int _escala;
        private XYZ _right;
        private XYZ _up;
        private List<Autodesk.Revit.DB.FamilySymbol> _symsFluxo;
        private const string ROTULO_FLUXO = "tipo de tag de sentido de fluxo";
        private string _tipoFluxoAusente;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;
            try { ArtemisConfig.Recarregar(); } catch { }

            View vista = VistaDoLote.Resolver(_uidoc);
            if (vista == null || vista.IsTemplate)
            {
                _Alerta("Abra uma planta, corte, elevação ou vista 3D do projeto e tente de novo.", "Esta vista não pode ser detalhada");
                return Result.Failed;
            }
            _view = vista;
            _escala = vista.Scale;
            _right = vista.RightDirection;
            _up = vista.UpDirection;

            _symsFluxo = ResolverSymbolsFluxo();

            if (!string.IsNullOrEmpty(_tipoFluxoAusente))
            {
                _Alerta(
                    EscolhaConfigurada.MensagemAusente(_tipoFluxoAusente, ROTULO_FLUXO, "neste projeto"),
                    "Tag de sentido de fluxo não encontrada");
                return Result.Failed;
            }

            if (_symsFluxo == null || _symsFluxo.Count == 0) return Result.Succeeded;

            List<Element> candidatos = ColetarTubosHorizontais();
            if (candidatos.Count == 0) return Result.Succeeded;

            List<Element> pendentes = FiltrarJaTagueados(candidatos);
            if (pendentes.Count == 0) return Result.Succeeded;

            AtivarSymbols();
            InserirTagsCentradas(pendentes);
            return Result.Succeeded;
        }

        private List<Autodesk.Revit.DB.FamilySymbol> ResolverSymbolsFluxo()
        {
            string fam = ArtemisConfig.TagFluxoFamilia;
            List<string> tipos = ArtemisConfig.TagFluxoTipos;
            if (string.IsNullOrWhiteSpace(fam) || tipos == null || tipos.Count == 0) return null;

            var candidatos = new List<Autodesk.Revit.DB.FamilySymbol>();
            foreach (Autodesk.Revit.DB.FamilySymbol fs in new FilteredElementCollector(_doc)
                         .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol))
                         .OfCategory(BuiltInCategory.OST_PipeTags).Cast<Autodesk.Revit.DB.FamilySymbol>())
            {
                try
                {
                    if (!string.Equals(fs.Family?.Name, fam, StringComparison.OrdinalIgnoreCase)) continue;
                    candidatos.Add(fs);
                }
                catch { }
            }
            if (candidatos.Count == 0) return null;

            var resultados = new List<Autodesk.Revit.DB.FamilySymbol>();
            var pedidos = new List<string>();
            var faltantes = new List<string>();
            foreach (string tipo in tipos)
            {
                if (string.IsNullOrWhiteSpace(tipo)) continue;
                pedidos.Add(tipo.Trim());

                Autodesk.Revit.DB.FamilySymbol achado = null;
                foreach (Autodesk.Revit.DB.FamilySymbol c in candidatos)
                {
                    try
                    {
                        string typeName = null;
                        try { typeName = c.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString(); } catch { }
                        if (string.IsNullOrEmpty(typeName)) { try { typeName = c.Name; } catch { } }
                        if (string.Equals(typeName, tipo, StringComparison.OrdinalIgnoreCase)) { achado = c; break; }
                    }
                    catch { }
                }

                if (achado != null) resultados.Add(achado);
                else faltantes.Add(tipo.Trim());
            }

            string pedidosLinha = string.Join(", ", pedidos);

            if (faltantes.Count == 0 && resultados.Count > 0) return resultados;

            if (!EscolhaConfigurada.SubstituicaoEhLegitima(pedidosLinha))
            {
                _tipoFluxoAusente = string.Join(", ", faltantes);
                EscolhaConfigurada.LogarAusencia(_tipoFluxoAusente, ROTULO_FLUXO, "neste projeto");
                return null;
            }

            string typeNameFallback = null;
            try { typeNameFallback = candidatos[0].get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString(); } catch { }
            if (string.IsNullOrEmpty(typeNameFallback)) { try { typeNameFallback = candidatos[0].Name; } catch { } }

            resultados.Add(candidatos[0]);
            EscolhaConfigurada.LogarAdocaoSemConfiguracao(ROTULO_FLUXO, typeNameFallback);

            return resultados;
        }

        private void AtivarSymbols()
        {
            if (_symsFluxo == null || _symsFluxo.Count == 0) return;
            using (var tx = new Transaction(_doc, "RaltaTix - ativar tags fluxo"))
            {
                tx.Start();
                foreach (var s in _symsFluxo)
                    try { if (s != null && !s.IsActive) s.Activate(); }
                    catch { }
                tx.Commit();
            }
        }

        private Autodesk.Revit.DB.FamilySymbol EscolherSymbolPorDirecao(XYZ direction)
        {
            if (_symsFluxo == null || _symsFluxo.Count == 0) return null;
            if (_symsFluxo.Count == 1) return _symsFluxo[0];
            int idx = (direction.X + direction.Y) >= 0 ? 0 : Math.Min(1, _symsFluxo.Count - 1);
            return _symsFluxo[idx];
        }

        private List<Element> ColetarTubosHorizontais()
        {
            var resultado = new List<Element>();
            foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                         .OfCategory(BuiltInCategory.OST_PipeCurves)
                         .WhereElementIsNotElementType()
                         .ToElements())
            {
                try
                {
                    var lc = el.Location as LocationCurve;
                    if (lc?.Curve == null) continue;

                    var line = lc.Curve as Line;
                    if (line == null) continue;

                    XYZ dir;
                    try { dir = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize(); }
                    catch { continue; }
                    if (Math.Abs(dir.Z) > Z_VERTICAL_LIMITE) continue;

                    XYZ p1w = line.GetEndPoint(0);
                    XYZ p2w = line.GetEndPoint(1);
                    double uA, vA; UvDePt(p1w, out uA, out vA);
                    double uB, vB; UvDePt(p2w, out uB, out vB);
                    double du = uB - uA, dv = vB - vA;
                    double lenTelaFt = Math.Sqrt(du * du + dv * dv);
                    if (lenTelaFt < MmP(MIN_LEN_TELA_MM)) continue;

                    resultado.Add(el);
                }
                catch { }
            }
            return resultado;
        }

        private List<Element> FiltrarJaTagueados(List<Element> tubos)
        {
            if (_symsFluxo == null || _symsFluxo.Count == 0) return tubos;

            var idsFlechaTags = new HashSet<long>();
            foreach (var sym in _symsFluxo)
                if (sym != null) idsFlechaTags.Add(ElementIdCompat.ValorId(sym.Id));

            foreach (long id in IdsDaFlechaDoTuboNoProjeto())
                idsFlechaTags.Add(id);

            if (idsFlechaTags.Count == 0) return tubos;

            var jaTagueados = new HashSet<long>();
            foreach (IndependentTag tag in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view))
            {
                try
                {
                    if (!idsFlechaTags.Contains(ElementIdCompat.ValorId(tag.GetTypeId()))) continue;
                    foreach (ElementId elId in tag.GetTaggedLocalElementIds())
                        jaTagueados.Add(ElementIdCompat.ValorId(elId));
                }
                catch { }
            }
            return tubos.Where(t => !jaTagueados.Contains(ElementIdCompat.ValorId(t.Id))).ToList();
        }

        private HashSet<long> IdsDaFlechaDoTuboNoProjeto()
        {
            try
            {
                var modelos = new List<ModeloTagTubo>();
                foreach (string grupo in ModelosTagTubo.GRUPOS)
                {
                    try
                    {
                        List<ModeloTagTubo> lista = ModelosTagTubo.Carregar(grupo);
                        if (lista != null) modelos.AddRange(lista);
                    }
                    catch { }
                }

                string famFluxo = null;
                try { famFluxo = ArtemisConfig.TagFluxoFamilia; } catch { }
                bool ehFluxo(ModeloTagTubo m) => m != null && (m.Flecha || MesmaFamiliaFluxo(m.Familia, famFluxo));

                if (!modelos.Any(ehFluxo)) return new HashSet<long>();

                var simbolos = new List<Tuple<string, string, long>>();
                foreach (Autodesk.Revit.DB.FamilySymbol sym in new FilteredElementCollector(_doc)
                             .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol))
                             .OfCategory(BuiltInCategory.OST_PipeTags).Cast<Autodesk.Revit.DB.FamilySymbol>())
                {
                    try
                    {
                        string fam = sym.Family?.Name;
                        string typeName = null;
                        try { typeName = sym.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString(); } catch { }
                        if (string.IsNullOrEmpty(typeName)) { try { typeName = sym.Name; } catch { } }
                        simbolos.Add(Tuple.Create(fam, typeName, ElementIdCompat.ValorId(sym.Id)));
                    }
                    catch { }
                }

                return IdsDosTiposDosModelosDeFluxo(modelos, simbolos, famFluxo);
            }
            catch { return new HashSet<long>(); }
        }

        private static HashSet<long> IdsDosTiposDosModelosDeFluxo(
            IEnumerable<ModeloTagTubo> modelos,
            IEnumerable<Tuple<string, string, long>> simbolos,
            string familiaFluxo)
        {
            var ids = new HashSet<long>();
            if (modelos == null || simbolos == null) return ids;

            var listaS = simbolos as List<Tuple<string, string, long>> ?? simbolos.ToList();
            var listaM = modelos as List<ModeloTagTubo> ?? modelos.ToList();

            ids.UnionWith(IdsDosTiposDasFlechasDosModelos(listaM, listaS));

            foreach (ModeloTagTubo m in listaM)
            {
                if (m == null || m.Flecha) continue;
                if (!MesmaFamiliaFluxo(m.Familia, familiaFluxo)) continue;

                var tiposParaFluxo = new List<string>() { m.TipoPositivo, m.TipoNegativo };
                if (m.TiposLegados != null) tiposParaFluxo.AddRange(m.TiposLegados);
                ids.UnionWith(IdsDosTiposDaFlechaTubo(m.Familia, tiposParaFluxo, listaS));
            }
            return ids;
        }

        private static bool MesmaFamiliaFluxo(string familiaModelo, string familiaFluxo)
        {
            if (string.IsNullOrWhiteSpace(familiaModelo) || string.IsNullOrWhiteSpace(familiaFluxo)) return false;
            return string.Equals(familiaModelo.Trim(), familiaFluxo.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static HashSet<long> IdsDosTiposDasFlechasDosModelos(
            IEnumerable<ModeloTagTubo> modelos,
            IEnumerable<Tuple<string, string, long>> simbolos)
        {
            var ids = new HashSet<long>();
            if (modelos == null || simbolos == null) return ids;

            var listaS = simbolos as List<Tuple<string, string, long>> ?? simbolos.ToList();
            foreach (ModeloTagTubo m in modelos)
            {
                if (m == null || !m.Flecha) continue;
                ids.UnionWith(IdsDosTiposDaFlechaTubo(m.Familia, new List<string>() { m.TipoPositivo, m.TipoNegativo }, listaS));
            }
            return ids;
        }

        private static HashSet<long> IdsDosTiposDaFlechaTubo(string familia, List<string> tipos, IEnumerable<Tuple<string, string, long>> simbolos)
        {
            var ids = new HashSet<long>();
            if (string.IsNullOrWhiteSpace(familia) || tipos == null || simbolos == null) return ids;

            var tipSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string t in tipos) if (!string.IsNullOrWhiteSpace(t)) tipSet.Add(t.Trim());
            if (tipSet.Count == 0) return ids;

            string wantFam = familia.Trim();
            foreach (Tuple<string, string, long> s in simbolos)
            {
                if (s == null) continue;
                if (!string.Equals((s.Item1 ?? "").Trim(), wantFam, StringComparison.OrdinalIgnoreCase)) continue;
                if (!tipSet.Contains((s.Item2 ?? "").Trim())) continue;
                ids.Add(s.Item3);
            }
            return ids;
        }

        private void InserirTagsCentradas(List<Element> tubos)
        {
            if (_symsFluxo == null || _symsFluxo.Count == 0) return;

            using (var tx = new Transaction(_doc, "RaltaTix - Sentido de Fluxo"))
            {
                tx.Start();

                DetalharTubos.Detalhamento avaliador = null;
                try { avaliador = DetalharTubos.Detalhamento.AvaliadorDeInversaoParaSentidoDeFluxo(_doc); }
                catch { avaliador = null; }

                foreach (Element el in tubos)
                {
                    try
                    {
                        var lc = el.Location as LocationCurve;
                        if (lc?.Curve == null) continue;

                        var line = lc.Curve as Line;
                        XYZ centroCurva;
                        try
                        {
                            centroCurva = (line != null)
                                ? (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize()
                                : (lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize();
                        }
                        catch { centroCurva = XYZ.BasisX; }

                        try
                        {
                            if (avaliador != null && avaliador.InverteFluxoNoSentidoDeFluxo(el)) centroCurva = centroCurva.Negate();
                        }
                        catch { }

                        var sym = EscolherSymbolPorDirecao(centroCurva);
                        if (sym == null) continue;

                        XYZ centroMeio = lc.Curve.Evaluate(0.5, true);

                        var reference = new Reference(el);
                        IndependentTag tag = null;
                        try
                        {
                            tag = IndependentTag.Create(_doc,
                                sym.Id,
                                _view.Id,
                                reference,
                                false,
                                TagOrientation.AnyModelDirection,
                                centroMeio);
                        }
                        catch
                        {
                            try
                            {
                                tag = IndependentTag.Create(_doc,
                                    sym.Id,
                                    _view.Id,
                                    reference,
                                    false,
                                    TagOrientation.Horizontal,
                                    centroMeio);
                            }
                            catch { continue; }
                        }
                        if (tag == null) continue;
                        try { BatchMetrics.RegistrarTag("Fluxo", tag); } catch { }

                        try { tag.HasLeader = false; } catch { }
                        try { tag.TagHeadPosition = centroMeio; } catch { }

                        _doc.Regenerate();

                        if (BBEnglobaAlgumConector(tag, el as MEPCurve))
                            try { _doc.Delete(tag.Id); } catch { }
                    }
                    catch { }
                }

                tx.Commit();
                try { if (avaliador != null) BatchLog.Log(avaliador.ResumoParaSentidoDeFluxo() + " [05.9]"); } catch { }
            }
        }

        private bool BBEnglobaAlgumConector(IndependentTag tag, MEPCurve pipe)
        {
            if (tag == null || pipe == null) return false;

            BoundingBoxXYZ bbTag = null;
            try { bbTag = tag.get_BoundingBox(_view); } catch { }
            if (bbTag == null) return false;

            var bbUv = BbParaUv(bbTag);
            if (!bbUv.HasValue) return false;
            double bbMinU = bbUv.Value.Item1, bbMinV = bbUv.Value.Item2, bbMaxU = bbUv.Value.Item3, bbMaxV = bbUv.Value.Item4;

            ConnectorSet conns = null;
            try { conns = pipe.ConnectorManager?.Connectors; } catch { }
            if (conns == null) return false;

            foreach (Connector c in conns)
            {
                try
                {
                    XYZ o = c.Origin;
                    if (o == null) continue;
                    double cu, cv;
                    UvDePt(o, out cu, out cv);
                    if (cu >= bbMinU && cu <= bbMaxU && cv >= bbMinV && cv <= bbMaxV) return true;
                }
                catch { }
            }
            return false;
        }

        private void UvDePt(XYZ pt, out double u, out double v)
        {
            u = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            v = pt.X * _up.X + pt.Y * _up.Y + pt.Z * _up.Z;
        }

        private (double minU, double minV, double maxU, double maxV)? BbParaUv(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            double minU = double.MaxValue, minV = double.MaxValue, maxU = double.MinValue, maxV = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                double x = (i & 1) == 0 ? bb.Min.X : bb.Max.X;
                double y = (i & 2) == 0 ? bb.Min.Y : bb.Max.Y;
                double z = (i & 4) == 0 ? bb.Min.Z : bb.Max.Z;
                double ui, vi; UvDePt(new XYZ(x, y, z), out ui, out vi);
                if (ui < minU) minU = ui;
                if (ui > maxU) maxU = ui;
                if (vi < minV) minV = vi;
                if (vi > maxV) maxV = vi;
            }
            return (minU, minV, maxU, maxV);
        }

        // O aviso (WPF) fica num metodo a parte: a etapa roda sem carregar a tela quando nao avisa.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void _Alerta(string texto, string titulo)
        {
            DialogoAviso.Alerta(null, texto, titulo);
        }

        private double MmP(double mmPapel)
            => UnitUtils.ConvertToInternalUnits(mmPapel * _escala, UnitTypeId.Millimeters);
    }
}
