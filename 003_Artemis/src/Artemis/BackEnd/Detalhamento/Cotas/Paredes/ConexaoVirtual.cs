using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    /// <summary>Conexao virtual: o que esta perto de uma ponta solta, para ligar por proximidade o que o modelo nao ligou.</summary>
    public static class ConexaoVirtual
    {
        /// <summary>Elementos cuja caixa toca o cubo de meio-lado r em volta de p (com o filtro, so os que passam nele).</summary>
        public static IEnumerable<Element> Vizinhos(Document doc, XYZ p, double r, ElementFilter filtro)
        {
            var col = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(new Outline(new XYZ(p.X - r, p.Y - r, p.Z - r), new XYZ(p.X + r, p.Y + r, p.Z + r))));
            if (filtro != null) col = col.WherePasses(filtro);
            return col.ToElements().ToList();
        }
    }
}
