using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FuracaoPlugin
{
    /// <summary>
    /// Cota e etiqueta, na vista 2D, os furos "Artemis_Furo" que ela mostra. Cada furo é cotado da
    /// borda da viga ou laje que o recebe, pelas direções da planta; as linhas de cota de furos da
    /// mesma peça ficam escalonadas, uma a cada afastamento.
    /// </summary>
    public class MotorDetalhamento
    {
        private readonly Document _doc;
        private readonly View _view;
        private readonly double _afastamento;
        private readonly ElementId _linkAlvo;

        /// <param name="afastamentoCm">Afastamento entre as linhas de cota, em centímetros.</param>
        /// <param name="linkAlvo">Vínculo da estrutura; InvalidElementId é o modelo local.</param>
        public MotorDetalhamento(Document doc, View view, double afastamentoCm, ElementId linkAlvo)
        {
            _doc = doc;
            _view = view;
            _afastamento = afastamentoCm / 30.48;
            _linkAlvo = linkAlvo;
        }

        public void Processar(bool vigas, bool lajes, bool cotar, bool tags)
        {
            if (_view == null || _view is View3D || _view.IsTemplate)
            {
                TaskDialog.Show("RaltaTix", "Abra uma vista 2D (planta) para cotar os furos.");
                return;
            }

            // Estruturas do alvo, já levadas ao modelo: a caixa de cada uma e a referência para a cota.
            var link = _doc.GetElement(_linkAlvo) as RevitLinkInstance;
            Document docEst = link?.GetLinkDocument() ?? _doc;
            Transform t = link?.GetTotalTransform() ?? Transform.Identity;
            var estruturas = new List<(Reference Ref, XYZ Min, XYZ Max, bool Laje)>();
            foreach (var e in new FilteredElementCollector(docEst).WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Floors })).WhereElementIsNotElementType())
            {
                var bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                XYZ a = t.OfPoint(bb.Min), b = t.OfPoint(bb.Max);
                var r = link != null ? new Reference(e).CreateLinkReference(link) : new Reference(e);
                estruturas.Add((r, new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)), new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)), e.Category.Id.Equals(new ElementId(BuiltInCategory.OST_Floors))));
            }

            // Furo de laje tem "Laje" no nome; sem o prefixo, o eixo em pé decide (como na auditoria).
            var furos = new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(MEPCurve)).Cast<MEPCurve>()
                .Where(f => (f.Name ?? "").Contains("Artemis_Furo") && (f.Location as LocationCurve)?.Curve is Line)
                .Select(f => new { Furo = f, Eixo = (Line)((LocationCurve)f.Location).Curve })
                .Select(f => new { f.Furo, Centro = (f.Eixo.GetEndPoint(0) + f.Eixo.GetEndPoint(1)) / 2.0,
                    Laje = f.Furo.Name.Contains("Laje") || (!f.Furo.Name.Contains("Viga") && Math.Abs(f.Eixo.Direction.Z) > 0.5) })
                .Where(f => f.Laje ? lajes : vigas).ToList();

            int cotas = 0, etiquetas = 0;
            var escalaoPorPeca = new Dictionary<Reference, int>();
            using (Transaction tr = new Transaction(_doc, "Artemis - Cotar Furos"))
            {
                tr.Start();
                foreach (var f in furos)
                {
                    if (cotar)
                    {
                        // A peça que recebe o furo é a do mesmo tipo cuja caixa (em planta) contém o centro.
                        var peca = estruturas.FirstOrDefault(s => s.Laje == f.Laje && f.Centro.X >= s.Min.X && f.Centro.X <= s.Max.X && f.Centro.Y >= s.Min.Y && f.Centro.Y <= s.Max.Y);
                        if (peca.Ref != null)
                        {
                            escalaoPorPeca.TryGetValue(peca.Ref, out int n);
                            escalaoPorPeca[peca.Ref] = ++n;
                            // Viga: só ao longo do seu comprimento. Laje: nas duas direções.
                            bool vigaEmX = peca.Max.X - peca.Min.X >= peca.Max.Y - peca.Min.Y;
                            if (f.Laje || vigaEmX) cotas += _Cotar(peca.Ref, f.Furo, new XYZ(peca.Min.X, peca.Max.Y + _afastamento * n, f.Centro.Z), new XYZ(f.Centro.X, peca.Max.Y + _afastamento * n, f.Centro.Z));
                            if (f.Laje || !vigaEmX) cotas += _Cotar(peca.Ref, f.Furo, new XYZ(peca.Max.X + _afastamento * n, peca.Min.Y, f.Centro.Z), new XYZ(peca.Max.X + _afastamento * n, f.Centro.Y, f.Centro.Z));
                        }
                    }
                    if (tags)
                    {
                        IndependentTag.Create(_doc, _view.Id, new Reference(f.Furo), true, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, f.Centro + new XYZ(_afastamento, _afastamento, 0));
                        etiquetas++;
                    }
                }
                tr.Commit();
            }
            TaskDialog.Show("RaltaTix", $"{furos.Count} furo(s): {cotas} cota(s) e {etiquetas} tag(s) inseridas.");
        }

        /// <summary>Cota da borda da peça até o furo, na linha p0–p1; linha curta demais não cota.</summary>
        private int _Cotar(Reference peca, Element furo, XYZ p0, XYZ p1)
        {
            if (p0.DistanceTo(p1) < 1e-6) return 0;
            var refs = new ReferenceArray();
            refs.Append(peca);
            refs.Append(new Reference(furo));
            _doc.Create.NewDimension(_view, Line.CreateBound(p0, p1), refs);
            return 1;
        }
    }
}
