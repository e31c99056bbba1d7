/*
 * Runs the pipe productivity actions on small models: the final sweep, the transition and
 * missing-element fixes, couplings on long pipes, brass bushings at free ends, and parameter
 * search-and-replace. The constructor seeds each test's document with one pipe type, one system,
 * two materials and a "Luva" fitting type. Each test then draws pipes with ModeloTubos.Tubo, calls
 * one action, and checks both the returned counts and the changed model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ProdutividadeArtemis.BuchaLatao;
using ProdutividadeArtemis.BuscarSubstituir;
using ProdutividadeArtemis.CorrigirInclinacao;
using ProdutividadeArtemis.CorrigirInexistentes;
using ProdutividadeArtemis.Luvas;
using ProdutividadeArtemis.Transicoes;
using ProdutividadeArtemis.VarreduraFinal;
using Xunit;
using static Artemis.Tests.Produtividade.ModeloTubos;

namespace Artemis.Tests.Produtividade
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own document with the same
    /// seeded elements.
    /// </summary>
    public class TubosTestes
    {
        readonly Document _doc = new Document();
        readonly PipeType _tipo;
        readonly PipingSystemType _sistema;
        readonly Element _pvc, _cobre;
        readonly FamilySymbol _luva;

        public TubosTestes()
        {
            _tipo = _doc.Adicionar(new PipeType { Name = "PVC Soldavel" });
            _sistema = _doc.Adicionar(new PipingSystemType { Name = "Agua Fria" });
            _pvc = _doc.Adicionar(new Element { Name = "PVC" });
            _cobre = _doc.Adicionar(new Element { Name = "Cobre" });
            _luva = Conexao(_doc, "Luva");
        }

        /// <summary>
        /// Single fails the test if the report has no step with that name, or more than one.
        /// </summary>
        string Resumo(RelatorioVarredura r, string etapa) => r.Etapas.Single(e => e.Nome == etapa).Resumo;

        [Fact]
        public void VarreduraFinal_AchaTransicaoTipoInexistenteEInclinacaoErrada()
        {
            // Pipe a falls 0.1 over a run of 10 (1 %) and b falls 0.2 over 10 (2 %). Their
            // materials differ, PVC against copper, so the union between them is the one
            // transition.
            var a = Tubo(_doc, new XYZ(0, 0, 0), new XYZ(10, 0, -0.1), _tipo, _sistema, _pvc);      // 1 %
            var b = Tubo(_doc, new XYZ(10, 0, -0.1), new XYZ(20, 0, -0.3), _tipo, _sistema, _cobre); // 2 %
            _doc.Create.NewUnionFitting(a.ConnectorManager.Lookup(1), b.ConnectorManager.Lookup(0));
            // This pipe's type is never added to the document, and it is the single
            // missing-element problem the sweep should report.
            Tubo(_doc, new XYZ(0, 5, 0), new XYZ(10, 5, 0), new PipeType { Name = "apagado" }, _sistema, _pvc);

            // With the target slope at 2 %, only a (1 %) is off; b already matches.
            var r = VarreduraFinalAction.Executar(_doc, new ConfigVarredura { RodarCorrigirInclinacoes = true, NovaInclinacaoPercent = 2 });

            Assert.StartsWith("1 transicao(oes) detectada(s) em 1 ", Resumo(r, "Transicoes entre Materiais"));
            Assert.StartsWith("1 problema(s)", Resumo(r, "Elementos Inexistentes"));
            Assert.StartsWith("1 tubo(s) com inclinacao", Resumo(r, "Corrigir Inclinacoes"));
            // The end of a is expected to drop from -0.1 to -0.2, which is 0.2 over the 10 run,
            // i.e. 2 %, checked to 9 decimals.
            Assert.Equal(2.0, CorrigirInclinacaoAction.InclinacaoPercentual(a));
            Assert.Equal(-0.2, ((LocationCurve)a.Location).Curve.GetEndPoint(1).Z, 9);
        }

        [Fact]
        public void Correcoes_TrocamConexaoDaTransicaoESistemaInexistente()
        {
            var a = Tubo(_doc, new XYZ(0, 0, 0), new XYZ(10, 0, 0), _tipo, _sistema, _pvc);
            // This system type is never added to the document, so b's system counts as missing.
            // Its copper material also makes the union a transition.
            var b = Tubo(_doc, new XYZ(10, 0, 0), new XYZ(20, 0, 0), _tipo, new PipingSystemType(), _cobre);
            var luva = _doc.Create.NewUnionFitting(a.ConnectorManager.Lookup(1), b.ConnectorManager.Lookup(0));
            var transicao = Conexao(_doc, "Transicao PVC x Cobre");

            // Corrigir returns how many transitions it changed, and it retypes the existing union
            // to the transition symbol.
            Assert.Equal(1, TransicoesAction.Corrigir(_doc, TransicoesAction.DetectarTransicoes(_doc), transicao.Id));
            Assert.Equal(transicao.Id, luva.GetTypeId());

            // The results are filtered to b because a may raise problems of its own.
            var problemas = CorrigirInexistentesAction.Varrer(_doc).Where(p => p.ElementoId == b.Id).ToList();
            Assert.Equal(TipoProblema.SistemaInexistente, Assert.Single(problemas).Tipo);
            Assert.Equal(1, CorrigirInexistentesAction.Corrigir(_doc, problemas));
            // The fix is expected to assign _sistema, the only system type added to the document.
            Assert.Equal(_sistema.Id, b.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId());
        }

        [Fact]
        public void Luvas_CortaTuboLongoNoMaximoEPoeLuvaEmCadaCorte()
        {
            // The pipe is 14000 mm long, converted to feet.
            Tubo(_doc, XYZ.Zero, new XYZ(14000 / 304.8, 0, 0), _tipo, _sistema, _pvc);

            // A 6000 mm maximum splits 14000 mm into 6000 + 6000 + 2000, with two cuts and
            // therefore two couplings.
            var r = LuvasAction.Executar(_doc, new LuvaConfig { TipoLuvaId = _luva.Id, ComprimentoMaxMm = 6000 });

            var tubos = new FilteredElementCollector(_doc).OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
            // Lengths are converted back to millimetres and rounded before sorting, so
            // floating-point error in the split does not matter.
            Assert.Equal(new[] { 2000.0, 6000, 6000 }, tubos.Select(t => Math.Round(((LocationCurve)t.Location).Curve.Length * 304.8)).OrderBy(x => x));
            Assert.Equal(2, r.LuvasInseridas);
            var luvas = new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();
            Assert.All(luvas, l => Assert.Equal(_luva.Id, l.GetTypeId()));
            // Every piece must have at least one connected connector, which shows the couplings
            // joined the pieces.
            Assert.All(tubos, t => Assert.Contains(t.ConnectorManager.Connectors, c => c.IsConnected));
        }

        [Fact]
        public void Bucha_InsereNasPontasLivresEViraAExistente()
        {
            var bucha = Conexao(_doc, "Bucha de Latao");
            // This lone pipe's start at the origin carries an existing bushing, which leaves only
            // its end at (10, 0, 0) free.
            Tubo(_doc, XYZ.Zero, new XYZ(10, 0, 0), _tipo, _sistema, _pvc);
            var existente = _doc.Create.NewFamilyInstance(XYZ.Zero, bucha, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            existente.FacingOrientation = XYZ.BasisX;   // virada para dentro do tubo
            // Trecho de dois tubos emendados ao longo de X: uma bucha nova em cada ponta, de frente para fora
            var a = Tubo(_doc, new XYZ(0, 5, 0), new XYZ(10, 5, 0), _tipo, _sistema, _pvc);
            var b = Tubo(_doc, new XYZ(10, 5, 0), new XYZ(20, 5, 0), _tipo, _sistema, _pvc);
            // The joint at (10, 5, 0) is connected, so it gets no bushing. Only the run's two
            // outer ends are free.
            _doc.Create.NewUnionFitting(a.ConnectorManager.Lookup(1), b.ConnectorManager.Lookup(0));

            // Expected: three new bushings (one at (10, 0, 0) plus the two run ends) and one
            // existing bushing turned to face out, from +X to -X.
            var r = BuchaLatraoAction.Executar(_doc, new BuchaConfig { TipoBuchaId = bucha.Id });

            Assert.Equal((3, 1), (r.BuchasInseridas, r.BuchasReorientadas));
            Assert.True(existente.FacingOrientation.IsAlmostEqualTo(-XYZ.BasisX));
            // Em finds the single bushing of this type at a point. Single fails the test if there
            // is none or more than one.
            FamilyInstance Em(XYZ p) => new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Single(f => f.GetTypeId() == bucha.Id && ((LocationPoint)f.Location).Point.IsAlmostEqualTo(p));
            // At the run's start the pipe lies toward +X, so facing out means -X. At the end it
            // means +X.
            Assert.True(Em(new XYZ(0, 5, 0)).FacingOrientation.IsAlmostEqualTo(-XYZ.BasisX));
            Assert.True(Em(new XYZ(20, 5, 0)).FacingOrientation.IsAlmostEqualTo(XYZ.BasisX));
        }

        [Fact]
        public void BuscarSubstituir_SubstituiSoNosQueCasamComACondicao()
        {
            var tubos = new[] { "A", "B", "a" }.Select((v, i) =>
            {
                var t = Tubo(_doc, new XYZ(0, i, 0), new XYZ(5, i, 0), _tipo, _sistema, _pvc);
                // The parameter is created on each pipe with the values "A", "B" and "a".
                t.DefinirParametro("Comentarios", StorageType.String).Set(v);
                return t;
            }).ToList();
            // One condition: Comentarios equal to "a".
            var cond = new List<CondicaoFiltro> { new CondicaoFiltro { Parametro = "Comentarios", Operador = OperadorCondicao.Igual, Valor = "a" } };

            var achados = BuscarSubstituirAction.Filtrar(_doc, CategoriaAlvo.Tubos, cond);
            // The test expects two matches, "A" and "a", so the equality check ignores letter
            // case. "B" stays as it is.
            Assert.Equal(2, BuscarSubstituirAction.Substituir(_doc, achados, "Comentarios", "C"));

            Assert.Equal(new[] { "C", "B", "C" }, tubos.Select(t => t.LookupParameter("Comentarios").AsString()));
        }
    }
}
