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
        private static List<(double uMin, double vMin, double uMax, double vMax)> _retangulos;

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

        // Retangulos (XY) dos callouts da planta: as vistas de chamada filhas e as chamadas de referencia.
        public static List<(double uMin, double vMin, double uMax, double vMax)> RetangulosDosCallouts(Document doc, ViewPlan vista)
        {
            var r = new List<(double, double, double, double)>();
            foreach (var v in doc.Elementos.OfType<View>().Where(v => v.IsCallout && v.CalloutParentId == vista.Id && v.CropBox != null))
                r.Add((v.CropBox.Min.X, v.CropBox.Min.Y, v.CropBox.Max.X, v.CropBox.Max.Y));
            foreach (var id in vista.GetReferenceCallouts())
            {
                var forma = View.GetCropRegionShapeManagerForReferenceCallout(doc, id)?.GetCropShape();
                var pts = forma?.SelectMany(l => l).Select(c => c.GetEndPoint(0)).ToList();
                if (pts != null && pts.Count > 0) r.Add((pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y)));
            }
            return r;
        }

        // A tag sai no fim da rodada: lancada nesta rodada, com a cabeca dentro de um callout.
        public static bool TagSeraFiltrada(IndependentTag tag, View vista)
        {
            if (!RodadaAtiva(vista) || !(vista is ViewPlan vp) || _tagsAntes.Contains(ElementIdCompat.ValorId(tag.Id))) return false;
            if (_retangulos == null) _retangulos = RetangulosDosCallouts(vista.Document, vp);
            XYZ p = tag.TagHeadPosition;
            return _retangulos.Any(q => p.X >= q.uMin && p.X <= q.uMax && p.Y >= q.vMin && p.Y <= q.vMax);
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
            return _retangulos.Any(q => a.X >= q.uMin && a.X <= q.uMax && a.Y >= q.vMin && a.Y <= q.vMax
                && b.X >= q.uMin && b.X <= q.uMax && b.Y >= q.vMin && b.Y <= q.vMax);
        }

        // A tag foi lancada por esta rodada da vista (nao estava na captura do inicio).
        public static bool CriadaNestaRodada(IndependentTag tag, View vista)
        {
            return RodadaAtiva(vista) && !_tagsAntes.Contains(ElementIdCompat.ValorId(tag.Id));
        }
    }
}
