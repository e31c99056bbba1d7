using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FurosArtemis.ConflitosInternos
{
    /// <summary>Compatibilização interna de furos: grupos de furos ("Artemis_Furo") que se tocam, furos de laje
    /// com furos de laje e de viga com de viga, como a tela de Conflitos do furação faz.</summary>
    public static class ConflitosInternosAction
    {
        public static List<List<ElementId>> Varrer(Document doc, double toleranciaMm = 10)
        {
            double tol = toleranciaMm / 304.8;
            var furos = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => e.Name.Contains("Artemis_Furo") && (e.Location as LocationCurve)?.Curve is Line && e.get_BoundingBox(null) != null)
                .ToList();
            // Cada furo junta-se a todos os grupos que toca, que viram um só
            var grupos = new List<List<Element>>();
            foreach (var f in furos)
            {
                var unido = new List<Element> { f };
                foreach (var g in grupos.Where(g => g.Any(o => _Tocam(f, o, tol))).ToList()) { unido.AddRange(g); grupos.Remove(g); }
                grupos.Add(unido);
            }
            return grupos.Where(g => g.Count > 1).Select(g => g.Select(e => e.Id).ToList()).ToList();
        }

        // Eixo mais inclinado que 30° da horizontal: furo de laje
        static bool _Laje(Element e) => Math.Abs(((Line)((LocationCurve)e.Location).Curve).Direction.Z) > 0.5;

        static bool _Tocam(Element a, Element b, double tol)
        {
            if (_Laje(a) != _Laje(b)) return false;
            BoundingBoxXYZ x = a.get_BoundingBox(null), y = b.get_BoundingBox(null);
            bool sx = x.Min.X - tol <= y.Max.X && x.Max.X + tol >= y.Min.X;
            bool sy = x.Min.Y - tol <= y.Max.Y && x.Max.Y + tol >= y.Min.Y;
            bool sz = x.Min.Z - tol <= y.Max.Z && x.Max.Z + tol >= y.Min.Z;
            // Em laje basta a planta se sobrepor
            return sx && sy && (_Laje(a) || sz);
        }
    }
}
