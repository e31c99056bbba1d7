using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Organizar;
using Xunit;

namespace Artemis.Tests.CriarVistas
{
    // ET.06 Organizar (o comando abre aviso WPF; aqui, a regra e a rodada em que ele se apoia):
    // das tags repetidas (mesmo elemento e tipo), só as lançadas pela rodada saem.
    [Collection("Sessao")]
    public class OrganizarTests
    {
        [Fact]
        public void So_as_duplicatas_que_a_rodada_lancou_saem()
        {
            var doc = new Document();
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo", Scale = 50 });
            var simbolo = doc.Adicionar(new FamilySymbol { Name = "Tag", Family = doc.Adicionar(new Family { Name = "Tag Conexão" }) });
            var joelho = doc.Adicionar(new FamilyInstance { Name = "Joelho", Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeFitting) });
            IndependentTag Tag() => IndependentTag.Create(doc, simbolo.Id, planta.Id, new Reference(joelho), false, TagOrientation.Horizontal, XYZ.Zero);
            IndependentTag doProjeto, daRodada;
            using (var t = new Transaction(doc, "tags")) { t.Start(); doProjeto = Tag(); t.Commit(); }
            Assert.False(FiltroPlantaBaixaLocal.CriadaNestaRodada(doProjeto, planta));
            FiltroPlantaBaixaLocal.IniciarRodada(doc, planta);
            try
            {
                using (var t = new Transaction(doc, "rodada")) { t.Start(); daRodada = Tag(); t.Commit(); }
                Assert.False(FiltroPlantaBaixaLocal.CriadaNestaRodada(doProjeto, planta));
                Assert.True(FiltroPlantaBaixaLocal.CriadaNestaRodada(daRodada, planta));
            }
            finally { FiltroPlantaBaixaLocal.EncerrarRodada(); }
            Assert.False(FiltroPlantaBaixaLocal.CriadaNestaRodada(daRodada, planta));

            // Grupo com a do projeto: todas as da rodada saem; sem ela, a primeira da rodada fica.
            Assert.Equal(new[] { 1, 3 }, RegraDuplicatas.IndicesParaApagar(new[] { "a", "a", "b", "a" }, new[] { true, false, false, false }));
            Assert.Equal(new[] { 1, 2 }, RegraDuplicatas.IndicesParaApagar(new[] { "a", "a", "a", "b" }, new[] { false, false, false, false }));
            Assert.Empty(RegraDuplicatas.IndicesParaApagar(new[] { "a", "a" }, new[] { false }));
        }
    }
}
