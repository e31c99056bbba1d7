/*
 * Builds the hydraulic test model and isolates the per-user files for the materials-list tests.
 * Criar adds the levels, three family types and the elements. Each element gets a category, type,
 * level and bounding box, plus the parameters the list reads. It returns an application whose
 * active document is that model. ComAppDataLimpo points the configuration folder at a new
 * temporary folder while a callback runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.Tests.ListaMateriais
{
    /// <summary>
    /// Documento de teste: níveis "Térreo" (0) e "Superior" (10 pés); no térreo 10+5 pés de tubo
    /// de 25 mm, três joelhos 90° e um joelho 45°; no superior 20 pés de tubo e uma bacia.
    /// </summary>
    internal static class ModeloHidraulico
    {
        public static UIApplication Criar(out Document doc)
        {
            doc = new Document { Title = "Casa Teste" };
            var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var superior = doc.Adicionar(new Level { Name = "Superior", Elevation = 10 });
            var tubo = _Tipo(doc, "Tubo PVC Soldável", "Água Fria");
            var joelho = _Tipo(doc, "Joelho PVC Soldável", "Padrão");
            var bacia = _Tipo(doc, "Bacia Sanitária", "Caixa Acoplada");
            // Pipes sit one foot above their level (Z 1 on Térreo, Z 11 on Superior), and the last
            // argument is the length in feet.
            _Tubo(doc, tubo, terreo, 1, 10);
            _Tubo(doc, tubo, terreo, 1, 5);
            _Tubo(doc, tubo, superior, 11, 20);
            // Angles are in radians: PI/2 gives the three 90° elbows and PI/4 the single 45°
            // elbow.
            for (int i = 0; i < 3; i++) _Peca(doc, joelho, BuiltInCategory.OST_PipeFitting, terreo, 1, Math.PI / 2);
            _Peca(doc, joelho, BuiltInCategory.OST_PipeFitting, terreo, 1, Math.PI / 4);
            // The basin gets no angle, and no size either, because only fittings receive one.
            _Peca(doc, bacia, BuiltInCategory.OST_PlumbingFixtures, superior, 11, null);
            // Setting ActiveUIDocument lets callers reach this model through
            // app.ActiveUIDocument.Document.
            return new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };
        }

        private static ElementType _Tipo(Document doc, string familia, string nome) =>
            doc.Adicionar(new FamilySymbol { FamilyName = familia, Name = nome });

        private static void _Tubo(Document doc, ElementType tipo, Level nivel, double z, double pes)
        {
            var e = doc.Adicionar(new Autodesk.Revit.DB.Plumbing.Pipe { Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves), TipoId = tipo.Id, LevelId = nivel.Id });
            // The box's X extent equals the length, and Comprimento holds the same feet, so both
            // sources give 10, 5 or 20.
            e.Caixa = new BoundingBoxXYZ { Min = new XYZ(0, 0, z), Max = new XYZ(pes, 0.1, z + 0.1) };
            e.DefinirParametro("Comprimento", StorageType.Double, BuiltInParameter.CURVE_ELEM_LENGTH).Set(pes);
            e.DefinirParametro("Tamanho", StorageType.String).Set("25 mm");
            // The start-level parameter repeats the level id already set on LevelId.
            e.DefinirParametro("Nível de referência", StorageType.ElementId, BuiltInParameter.RBS_START_LEVEL_PARAM).Set(nivel.Id);
        }

        private static void _Peca(Document doc, ElementType tipo, BuiltInCategory cat, Level nivel, double z, double? anguloRad)
        {
            // The cast yields null for a type that is not a FamilySymbol, but _Tipo only creates
            // FamilySymbol instances.
            var e = doc.Adicionar(new FamilyInstance { Category = Category.GetCategory(doc, cat), TipoId = tipo.Id, Symbol = tipo as FamilySymbol, LevelId = nivel.Id });
            e.Caixa = new BoundingBoxXYZ { Min = new XYZ(0, 0, z), Max = new XYZ(0.2, 0.2, z + 0.2) };
            if (cat == BuiltInCategory.OST_PipeFitting) e.DefinirParametro("Tamanho", StorageType.String).Set("25 mm");
            if (anguloRad.HasValue) e.DefinirParametro("Ângulo", StorageType.Double).Set(anguloRad.Value);
        }

        /// <summary>Roda f com %AppData% (XDG_CONFIG_HOME) numa pasta nova, e a apaga depois.</summary>
        public static void ComAppDataLimpo(Action<string> f)
        {
            // The earlier value, possibly null, is restored in the finally block, which also runs
            // when f throws. A failed delete is ignored.
            string antes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string pasta = Path.Combine(Path.GetTempPath(), "lista_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", pasta);
            try { f(pasta); }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", antes); try { Directory.Delete(pasta, true); } catch { } }
        }
    }
}
