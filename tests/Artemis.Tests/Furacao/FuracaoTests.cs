/*
 * Exercises the hole processor and the detailing engine on a host model that links a structural
 * model moved 5 feet in X. The constructor builds both documents and creates three pipes inside a
 * transaction. It registers the pipes with the identity transform, while the beam and slab get the
 * link's total transform, so their geometry is read in host coordinates. Each test may change the
 * shared configuration and then calls the helper, which runs the processor and returns the created
 * holes sorted by name. The detailing test runs the processor first, so there are holes to
 * dimension and tag.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using DimensionamentoHidraulico;
using FuracaoPlugin;
using Xunit;

namespace Artemis.Tests.Furacao
{
    /// <summary>
    /// Lançamento e cotagem dos furos num modelo com um vínculo estrutural (uma viga e uma laje,
    /// deslocado 5 pés em X) e três tubos: um atravessa a viga, um a laje e um passa longe.
    /// </summary>
    public class FuracaoTests
    {
        private readonly Document _doc = new Document();
        private readonly RevitLinkInstance _link;
        private readonly Element _viga, _laje;
        private readonly Level _terreo, _pav1;
        /// <summary>
        /// xUnit builds a fresh instance for each test, so the shape and offset changes one test
        /// makes here never reach another test.
        /// </summary>
        private readonly HoleConfiguration _config = new HoleConfiguration { Discipline = "SAN" };

        public FuracaoTests()
        {
            var est = new Document { Title = "EST" };
            // Viga 1 pé de largura (Y) e 1,5 de altura; laje de 0,5 pé no topo dela.
            _viga = est.Adicionar(new FamilyInstance { Category = Category.GetCategory(est, BuiltInCategory.OST_StructuralFraming), Caixa = new BoundingBoxXYZ { Min = new XYZ(0, -0.5, 8.5), Max = new XYZ(20, 0.5, 10) } });
            // The slab spans Y 2 to 12, clear of the beam's Y −0.5 to 0.5, so each pipe can hit
            // only one structural element.
            _laje = est.Adicionar(new Element { Category = Category.GetCategory(est, BuiltInCategory.OST_Floors), Caixa = new BoundingBoxXYZ { Min = new XYZ(0, 2, 9.5), Max = new XYZ(20, 12, 10) } });
            _link = _doc.Adicionar(new RevitLinkInstance { Name = "EST.rvt", DocumentoVinculado = est, Transformacao = Transform.CreateTranslation(new XYZ(5, 0, 0)) });

            _terreo = _doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            _pav1 = _doc.Adicionar(new Level { Name = "Pav 1", Elevation = 10 });
            _doc.Adicionar(new DuctType { Name = "Padrão", Shape = ConnectorProfileType.Rectangular });
            _doc.Adicionar(new MechanicalSystemType { Name = "Insuflamento" }).DefinirParametro("Material", StorageType.ElementId, BuiltInParameter.RBS_DUCT_SYSTEM_MATERIAL_PARAM);
            _doc.Adicionar(new PipeType { Name = "PVC" });
            _doc.Adicionar(new PipingSystemType { Name = "Esgoto" }).DefinirParametro("Material", StorageType.ElementId);

            using (var t = new Transaction(_doc, "tubos"))
            {
                t.Start();
                // After the link shift the beam covers host X 5 to 25. The first pipe runs along Y
                // at X 10 and Z 9, inside the beam height of 8.5 to 10. The second rises along Z
                // at (12, 5), inside the slab plan. The third, at (40, 40), is beyond both.
                foreach (var (a, b) in new[] { (new XYZ(10, -3, 9), new XYZ(10, 3, 9)), (new XYZ(12, 5, 8), new XYZ(12, 5, 12)), (new XYZ(40, 40, 9), new XYZ(41, 40, 9)) })
                {
                    var tubo = Pipe.Create(_doc, ElementId.InvalidElementId, ElementId.InvalidElementId, _terreo.Id, a, b);
                    // The tests expect each hole to copy this 0.25-foot size, as width and height
                    // or as diameter.
                    tubo.Diameter = 0.25;
                    _config.Pipes.Add(new LinkedElementData { Element = tubo, Transform = Transform.Identity, Category = BuiltInCategory.OST_PipeCurves });
                }
                t.Commit();
            }
            // Como a janela coleta: a estrutura vem do vínculo, com a transformação dele.
            _config.Structures.Add(new LinkedElementData { Element = _viga, Transform = _link.GetTotalTransform(), Category = BuiltInCategory.OST_StructuralFraming });
            _config.Structures.Add(new LinkedElementData { Element = _laje, Transform = _link.GetTotalTransform(), Category = BuiltInCategory.OST_Floors });
        }

        /// <summary>
        /// Fails the test unless the completion callback fired and at least one progress message
        /// arrived, so a run without any crossing must still report something. Holes are recognised
        /// by the name fragment, and sorting by name puts the slab hole ("Laje") before the beam
        /// hole ("Viga").
        /// </summary>
        private List<MEPCurve> _Processar()
        {
            var handler = new ArtemisRequestHandler();
            bool concluido = false;
            var mensagens = new List<string>();
            // The same handler is passed directly and through ExternalEvent.Create. The progress
            // callback keeps only the message text.
            new HoleProcessor(_doc, _config, (msg, ind, val) => mensagens.Add(msg), handler, ExternalEvent.Create(handler), () => concluido = true).Process();
            Assert.True(concluido);
            Assert.NotEmpty(mensagens);
            return new FilteredElementCollector(_doc).OfClass(typeof(MEPCurve)).Cast<MEPCurve>().Where(f => f.Name.Contains("Artemis_Furo")).OrderBy(f => f.Name).ToList();
        }

        private static (XYZ, XYZ) _Eixo(Element e) => _Pontas(((LocationCurve)e.Location).Curve);
        private static (XYZ, XYZ) _Pontas(Curve c) => (c.GetEndPoint(0), c.GetEndPoint(1));

        [Fact]
        public void Furo_retangular_em_cada_cruzamento_de_face_a_face_no_nivel_da_faixa()
        {
            var furos = _Processar();

            Assert.Equal(new[] { "Artemis_Furo Laje SAN", "Artemis_Furo Viga SAN" }, furos.Select(f => f.Name));
            Assert.All(furos, f => Assert.IsType<Duct>(f));
            // Laje: de 9,5 a 10 pés; viga: de y −0,5 a 0,5. A bitola é a do tubo.
            Assert.Equal((new XYZ(12, 5, 9.5), new XYZ(12, 5, 10)), _Eixo(furos[0]), new XyzPar());
            // The beam hole keeps the pipe's X 10 and Z 9 and is cut at the two beam faces.
            Assert.Equal((new XYZ(10, -0.5, 9), new XYZ(10, 0.5, 9)), _Eixo(furos[1]), new XyzPar());
            Assert.All(furos, f => { Assert.Equal(0.25, f.Width, 9); Assert.Equal(0.25, f.Height, 9); });
            // 0,5 m abaixo do Pav 1 (10 − 1,64 = 8,36 pés) já alcança os dois furos.
            Assert.All(furos, f => Assert.Equal(_pav1.Id, f.LevelId));
            // Sistema da disciplina com o material verde do SAN.
            var sis = (MechanicalSystemType)_doc.GetElement(furos[0].get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).AsElementId());
            // The material is reached through the same built-in material parameter that the
            // constructor declared on the Insuflamento system type.
            var mat = (Material)_doc.GetElement(sis.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_MATERIAL_PARAM).AsElementId());
            Assert.Equal(("Artemis_Sys_SAN", "Artemis_Mat_SAN", (byte)160), (sis.Name, mat.Name, mat.Color.Green));
        }

        [Fact]
        public void Furo_circular_vira_tubo_e_sem_afastamento_fica_no_nivel_de_baixo()
        {
            // With a zero downward offset the band starts at Pav 1's 10 feet, so holes starting at
            // Z 9 and 9.5 fall below it and are expected on Térreo.
            _config.Shape = HoleShape.Circular;
            _config.LevelOffsetDown = 0;
            var furos = _Processar();

            Assert.Equal(2, furos.Count);
            Assert.All(furos, f => { Assert.IsType<Pipe>(f); Assert.Equal(0.25, f.Diameter, 9); Assert.Equal(_terreo.Id, f.LevelId); });
        }

        [Fact]
        public void Sem_cruzamento_nada_e_lancado_e_a_janela_e_avisada()
        {
            // Only the pipe at (40, 40) remains, and the helper still asserts completion and a
            // non-empty message list.
            _config.Pipes.RemoveRange(0, 2);
            Assert.Empty(_Processar());
        }

        [Fact]
        public void Cotas_escalonadas_da_borda_da_peca_e_tags_na_vista()
        {
            _Processar();
            var vista = _doc.Adicionar(new ViewPlan { Name = "Planta Pav 1", GenLevel = _pav1 });

            // With the invalid link id, the whole document is expected to hold no dimension, even
            // though holes exist.
            new MotorDetalhamento(_doc, vista, 35, ElementId.InvalidElementId).Processar(true, true, true, false);
            Assert.Empty(new FilteredElementCollector(_doc).OfClass(typeof(Dimension)));

            // With the link id and all four flags set, the view is expected to hold three
            // dimensions and two tags it owns.
            new MotorDetalhamento(_doc, vista, 35, _link.Id).Processar(true, true, true, true);
            var cotas = new FilteredElementCollector(_doc, vista.Id).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();
            // Viga ao longo de X: uma cota; laje: uma em X e uma em Y. A 1ª referência é a peça, pelo vínculo.
            Assert.Equal(3, cotas.Count);
            Assert.All(cotas, c => Assert.Equal(_link.Id, c.References[0].ElementId));
            var cotaViga = cotas.Single(c => c.References[0].LinkedElementId == _viga.Id);
            // Converts 35 at 30.48 per foot, giving about 1.148 feet past the beam face at Y 0.5.
            double afast = 35 / 30.48;
            // The beam dimension runs from the beam end at host X 5 (link X 0 plus the 5-foot
            // shift) to the hole at X 10, at the hole's Z of 9.
            Assert.Equal((new XYZ(5, 0.5 + afast, 9), new XYZ(10, 0.5 + afast, 9)), _Pontas(cotaViga.Curve), new XyzPar());
            Assert.Equal(2, new FilteredElementCollector(_doc, vista.Id).OfClass(typeof(IndependentTag)).Count(e => e.OwnerViewId == vista.Id));

            // Só vigas: a cota da viga e nenhuma de laje.
            var outra = _doc.Adicionar(new ViewPlan { Name = "Planta 2", GenLevel = _pav1 });
            // Same link and level, but the second flag is false. Counting only dimensions owned by
            // this new view, exactly one is expected, and it references the beam.
            new MotorDetalhamento(_doc, outra, 35, _link.Id).Processar(true, false, true, false);
            Assert.Equal(new[] { _viga.Id }, new FilteredElementCollector(_doc).OfClass(typeof(Dimension)).Cast<Dimension>().Where(c => c.OwnerViewId == outra.Id).Select(c => c.References[0].LinkedElementId));
        }

        /// <summary>
        /// Compares each point of a pair within 1e-6. The constant hash puts every pair in one
        /// bucket, so equality rests on Equals alone.
        /// </summary>
        private class XyzPar : IEqualityComparer<(XYZ, XYZ)>
        {
            public bool Equals((XYZ, XYZ) a, (XYZ, XYZ) b) => a.Item1.IsAlmostEqualTo(b.Item1, 1e-6) && a.Item2.IsAlmostEqualTo(b.Item2, 1e-6);
            public int GetHashCode((XYZ, XYZ) p) => 0;
        }
    }
}
