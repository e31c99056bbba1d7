using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    // Filtro local da planta baixa: durante a rodada de detalhamento de uma planta, as tags
    // lancadas nesta rodada que caem dentro de um callout da planta saem (o callout as mostra).
    public static class FiltroPlantaBaixaLocal
    {
        private static long _rodadaVista = -1;
        private static HashSet<long> _tagsAntes = new HashSet<long>();
        private static List<double[]> _retangulos;

        // Abre a rodada da planta: as tags que ja existem ficam; os retangulos dos callouts sao lidos.
        public static void IniciarRodada(Document doc, ViewPlan vista)
        {
            _rodadaVista = ElementIdCompat.ValorId(vista.Id);
            _tagsAntes = new HashSet<long>(new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag))
                .ToElements().Select(t => ElementIdCompat.ValorId(t.Id)));
            _retangulos = RetangulosDosCallouts(doc, vista);
        }

        public static void EncerrarRodada()
        {
            _rodadaVista = -1;
            _tagsAntes = new HashSet<long>();
            _retangulos = null;
        }

        public static bool RodadaAtiva(View vista)
        {
            return vista != null && _rodadaVista == ElementIdCompat.ValorId(vista.Id);
        }

        // Os retangulos sao relidos na proxima consulta (a vista pode ter mudado).
        public static void ResetarCache()
        {
            _retangulos = null;
        }

        // Retangulos (XY) dos callouts da planta: as vistas de chamada filhas e as chamadas de referencia;
        // cada um {xMin, yMin, xMax, yMax}.
        public static List<double[]> RetangulosDosCallouts(Document doc, ViewPlan vista)
        {
            var r = new List<double[]>();
            foreach (var v in doc.Elementos.OfType<View>().Where(v => v.IsCallout && v.CalloutParentId == vista.Id && v.CropBox != null))
                r.Add(new[] { v.CropBox.Min.X, v.CropBox.Min.Y, v.CropBox.Max.X, v.CropBox.Max.Y });
            foreach (var id in vista.GetReferenceCallouts())
            {
                var forma = View.GetCropRegionShapeManagerForReferenceCallout(doc, id)?.GetCropShape();
                var pts = forma?.SelectMany(l => l).Select(c => c.GetEndPoint(0)).ToList();
                if (pts != null && pts.Count > 0) r.Add(new[] { pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y) });
            }
            return r;
        }

        // A tag sai no fim da rodada: lancada nesta rodada, com a cabeca dentro de um callout.
        public static bool TagSeraFiltrada(IndependentTag tag, View vista)
        {
            if (!RodadaAtiva(vista) || !(vista is ViewPlan vp) || _tagsAntes.Contains(ElementIdCompat.ValorId(tag.Id))) return false;
            if (_retangulos == null) _retangulos = RetangulosDosCallouts(vista.Document, vp);
            XYZ p = tag.TagHeadPosition;
            return _retangulos.Any(q => p.X >= q[0] && p.X <= q[2] && p.Y >= q[1] && p.Y <= q[3]);
        }

        // A chave det_pbl_* da categoria do elemento; null: a categoria nao passa pelo filtro.
        private static string _ChaveDe(Element el)
        {
            long cat = el?.Category == null ? 0 : ElementIdCompat.ValorId(el.Category.Id);
            return cat == (long)BuiltInCategory.OST_PipeCurves ? "det_pbl_tubos"
                : cat == (long)BuiltInCategory.OST_PipeAccessory ? "det_pbl_acessorios"
                : cat == (long)BuiltInCategory.OST_PlumbingFixtures ? "det_pbl_pecas"
                : cat == (long)BuiltInCategory.OST_PipeFitting ? "det_pbl_conexoes" : null;
        }

        private static bool _CaixaNumCallout(BoundingBoxXYZ bb)
        {
            return bb != null && _retangulos.Any(q => bb.Min.X >= q[0] && bb.Max.X <= q[2] && bb.Min.Y >= q[1] && bb.Max.Y <= q[3]);
        }

        // O alvo (acessorio, peca) inteiro cai num callout na rodada, com a chave da categoria travada: a tag sairia no fim.
        public static bool AlvoSeraFiltradoNaRodada(Element alvo, string familia, View vista)
        {
            string chave = _ChaveDe(alvo);
            if (!RodadaAtiva(vista) || !(vista is ViewPlan vp) || chave == null || Artemis.Shared.TravaDetalhamento.ChaveLiberada(chave)) return false;
            if (_retangulos == null) _retangulos = RetangulosDosCallouts(vista.Document, vp);
            return _CaixaNumCallout(alvo.get_BoundingBox(null));
        }

        // ET.07: apaga as tags lancadas nesta rodada com a cabeca num callout, quando a chave da categoria
        // do hospedeiro esta travada. Devolve quantas sairam.
        public static int Aplicar(Document doc, ViewPlan vista)
        {
            var sai = new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
                .Where(t => TagSeraFiltrada(t, vista) && t.GetTaggedLocalElementIds().Select(doc.GetElement).Any(h =>
                    _ChaveDe(h) is string c && !Artemis.Shared.TravaDetalhamento.ChaveLiberada(c)))
                .Select(t => t.Id).ToList();
            if (sai.Count == 0) return 0;
            using (var t = new Transaction(doc, "Filtro Planta Baixa (Local)")) { t.Start(); doc.Delete(sai); t.Commit(); }
            BatchLog.Log("  [FiltroPBL] " + sai.Count + " tag(s) dentro de callouts removida(s)");
            return sai.Count;
        }

        // A vista volta depois (etapa no voo): a captura do inicio fica guardada para a retomada.
        private static readonly Dictionary<long, HashSet<long>> _guardadas = new Dictionary<long, HashSet<long>>();

        public static void GuardarRodadaParaVoo()
        {
            if (_rodadaVista >= 0) _guardadas[_rodadaVista] = _tagsAntes;
            EncerrarRodada();
        }

        public static void RetomarRodadaDoVoo(ViewPlan vista)
        {
            if (!_guardadas.TryGetValue(ElementIdCompat.ValorId(vista.Id), out var antes)) { IniciarRodada(vista.Document, vista); return; }
            _guardadas.Remove(ElementIdCompat.ValorId(vista.Id));
            _rodadaVista = ElementIdCompat.ValorId(vista.Id);
            _tagsAntes = antes;
            _retangulos = null;
        }

        // O tubo inteiro cai num callout da planta na rodada: a tag dele sairia no fim, salvo com a chave
        // do grupo (det_pbl_tubos por padrao) liberada.
        public static bool TuboSeraFiltradoNaRodada(Element tubo, View vista, string grupo = null)
        {
            if (!RodadaAtiva(vista) || !(vista is ViewPlan vp) || !(tubo?.Location is LocationCurve lc)) return false;
            string chave = grupo != null ? (Artemis.FrontEnd.Shared.ArtemisConfig.ChaveDetTuboSubitem("pbl", grupo) ?? "det_pbl_tubos") : "det_pbl_tubos";
            if (Artemis.Shared.TravaDetalhamento.ChaveLiberada(chave)) return false;
            if (_retangulos == null) _retangulos = RetangulosDosCallouts(vista.Document, vp);
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            return _retangulos.Any(q => a.X >= q[0] && a.X <= q[2] && a.Y >= q[1] && a.Y <= q[3]
                && b.X >= q[0] && b.X <= q[2] && b.Y >= q[1] && b.Y <= q[3]);
        }

        // A tag foi lancada por esta rodada da vista (nao estava na captura do inicio).
        public static bool CriadaNestaRodada(IndependentTag tag, View vista)
        {
            return RodadaAtiva(vista) && !_tagsAntes.Contains(ElementIdCompat.ValorId(tag.Id));
        }

        // O elemento inteiro (a caixa dele na vista) cai num dos retangulos [minX, minY, maxX, maxY] dos callouts.
        public static bool DentroDeCallout(Element el, View vista, List<double[]> rets)
        {
            BoundingBoxXYZ bb = el?.get_BoundingBox(vista);
            return bb != null && rets != null && rets.Any(q => bb.Min.X >= q[0] && bb.Max.X <= q[2] && bb.Min.Y >= q[1] && bb.Max.Y <= q[3]);
        }
    }
}
