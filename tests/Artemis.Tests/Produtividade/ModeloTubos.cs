/*
 * Builds pipes and pipe-fitting types in a test document. Tubo adds a pipe between two points
 * given in feet, with a 50 mm diameter (50 / 304.8 ft), and stores its system and material as
 * element-id parameters. Conexao adds a family and a fitting symbol that share one name.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Artemis.Tests.Produtividade
{
    /// <summary>Monta tubos no documento de teste (coordenadas em pés).</summary>
    static class ModeloTubos
    {
        public static Pipe Tubo(Document doc, XYZ a, XYZ b, Element tipo, Element sistema, Element material)
        {
            // A null tipo gives an invalid type id, but sistema and material are dereferenced
            // below, so they must not be null.
            var t = doc.Adicionar(new Pipe
            {
                Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves), TipoId = tipo?.Id ?? ElementId.InvalidElementId,
                Diameter = 50 / 304.8, Location = new LocationCurve { Curve = Line.CreateBound(a, b) }
            });
            t.DefinirParametro("Sistema", StorageType.ElementId, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).Set(sistema.Id);
            t.DefinirParametro("Material", StorageType.ElementId, BuiltInParameter.RBS_PIPE_MATERIAL_PARAM).Set(material.Id);
            return t;
        }

        public static FamilySymbol Conexao(Document doc, string nome)
        {
            var cat = Category.GetCategory(doc, BuiltInCategory.OST_PipeFitting);
            return doc.Adicionar(new FamilySymbol { Name = nome, Category = cat, Family = doc.Adicionar(new Family { Name = nome }) });
        }
    }
}
