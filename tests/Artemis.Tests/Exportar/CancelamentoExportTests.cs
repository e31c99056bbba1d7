/*
 * Checks that a cancellation request stops the per-system GLB export before it does anything
 * visible. _Modelo builds a small fake Revit model with two pipes, each in its own system. The
 * test switches the static cancellation hook on before one export call and off in a finally block.
 * It then checks the result, the cancellation flag, the absence of the output file and the view
 * overrides left untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis.Exportar.IFCColorido;
using Artemis.Exportar.Sketchfab;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Xunit;

namespace Artemis.Tests.Exportar
{
    public class CancelamentoExportTests
    {
        // Dois tubos, cada um no seu sistema, numa vista 3D.
        static (Document doc, View3D vista, List<SistemaInfo> sistemas) _Modelo()
        {
            var doc = new Document();
            var vista = doc.Adicionar(new View3D { Name = "3D" });
            var tipo = doc.Adicionar(new PipeType { Name = "PVC" });
            var sistemas = new List<SistemaInfo>();
            var cores = new[] { new Color(255, 0, 0), new Color(0, 0, 255) };
            // Pipe 0 is Agua Fria in red at Y 0 and pipe 1 is Esgoto in blue at Y 3, so the two
            // never overlap.
            for (int i = 0; i < 2; i++)
            {
                var sis = doc.Adicionar(new PipingSystemType { Name = i == 0 ? "Agua Fria" : "Esgoto" });
                var t = doc.Adicionar(new Pipe
                {
                    Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves), TipoId = tipo.Id, Diameter = 0.2,
                    Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(0, i * 3, 0), new XYZ(10, i * 3, 0)) }
                });
                // The system type id is stored in the pipe's system-type parameter, and the
                // SistemaInfo entry below carries the same id with its chosen colour.
                t.DefinirParametro("Sistema", StorageType.ElementId, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).Set(sis.Id);
                sistemas.Add(new SistemaInfo { Nome = sis.Name, SystemTypeId = sis.Id, CorEscolhida = cores[i] });
            }
            return (doc, vista, sistemas);
        }

        [Fact]
        public void Cancelamento_pedido_para_o_export_antes_de_colorir_e_nao_grava_o_glb()
        {
            var (doc, vista, sistemas) = _Modelo();
            // A unique temporary path, so only this run could have created the file checked below.
            string glb = Path.Combine(Path.GetTempPath(), "artemis-" + Guid.NewGuid().ToString("N") + ".glb");
            // The predicate always answers true, so the export sees a cancel request at its first
            // check; the hook is static, which is why the finally switches it off even when an
            // assertion fails.
            CancelamentoExport.Ligar(() => true);
            try
            {
                bool ok = PipelineExportGlb.ExecutarPorSistema(doc, vista, sistemas, glb, null);

                Assert.False(ok);
                Assert.True(CancelamentoExport.UltimaFoiCancelada);
                Assert.False(File.Exists(glb));
                // No pipe may have a valid surface foreground colour override in the view, showing
                // the colouring step was never reached.
                Assert.All(new FilteredElementCollector(doc).OfClass(typeof(Pipe)), t => Assert.False(vista.GetElementOverrides(t.Id).SurfaceForegroundPatternColor.IsValid));
            }
            finally { CancelamentoExport.Desligar(); }
        }
    }
}
