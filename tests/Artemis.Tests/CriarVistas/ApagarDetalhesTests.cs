/*
 * Checks that the delete-details action removes the independent tags and dimensions owned by the
 * given views and keeps those owned by other views. It also checks the count the action returns
 * and the progress callback it runs.
 */
using System.Linq;
using Artemis.FrontEnd.DetalharVistasFE;
using Autodesk.Revit.DB;
using Xunit;

namespace Artemis.Tests.CriarVistas
{
    // "Apagar detalhes antes": as tags e cotas das vistas escolhidas saem; as de outras vistas ficam.
    public class ApagarDetalhesTests
    {
        [Fact]
        public void Apaga_tags_e_cotas_so_das_vistas_dadas_numa_transacao()
        {
            var doc = new Document();
            var vista = doc.Adicionar(new ViewPlan { Name = "Bloco A" });
            var outra = doc.Adicionar(new ViewPlan { Name = "Bloco B" });
            doc.Adicionar(new IndependentTag { OwnerViewId = vista.Id });
            doc.Adicionar(new Dimension { OwnerViewId = vista.Id });
            var fica = doc.Adicionar(new IndependentTag { OwnerViewId = outra.Id });
            var passos = 0;

            // The ids are Bloco A and a template view. The call returns 2, matching the one tag
            // and one dimension owned by Bloco A, and the callback runs twice here.
            Assert.Equal(2, ApagarDetalhesAction.Execute(doc, new[] { vista.Id, doc.Adicionar(new ViewPlan { IsTemplate = true }).Id }, (i, n) => passos++));
            Assert.Equal(2, passos);
            // The tag owned by Bloco B is the only tag left, and no dimension remains.
            Assert.Same(fica, new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Single());
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Dimension)));
            // An empty id array deletes nothing and returns 0, and the progress callback may be
            // left out.
            Assert.Equal(0, ApagarDetalhesAction.Execute(doc, new ElementId[0]));
        }
    }
}
