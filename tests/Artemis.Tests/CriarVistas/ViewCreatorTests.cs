/*
 * Tests that drive the view creator on an in-memory document: a plan with a dependent, a section
 * and 3D views of an area; the batch command that adds callouts; changing a dependent's scale; the
 * Criar Corte command; and view-range editing. Each test builds a fresh document through _Doc, so
 * no state carries over between them. Creation calls run inside an open Transaction, and the first
 * test also shows that they throw outside one. Private members of the front end are reached
 * through reflection, so their parameter order and names must match the arrays and strings used
 * here.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Autodesk.Revit.DB;
using CriarVistas;
using Xunit;

namespace Artemis.Tests.CriarVistas
{
    // O motor do Criar Vistas sobre o documento em memória: planta, dependente, corte e 3D de uma área.
    [Collection("Sessao")]
    public class ViewCreatorTests
    {
        /// <summary>
        /// Builds the common fixture: one level at elevation 0, one ViewFamilyType per family
        /// (plan, section, 3D) named after its enum value, a plan template, and a pipe whose box
        /// runs from y 9 to 9.5. That puts the pipe on the north side of the 10 x 10 area used by
        /// the tests.
        /// </summary>
        private static Document _Doc(out Level nivel)
        {
            var doc = new Document();
            nivel = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            foreach (var f in new[] { ViewFamily.FloorPlan, ViewFamily.Section, ViewFamily.ThreeDimensional })
                doc.Adicionar(new ViewFamilyType { Name = f.ToString(), ViewFamily = f });
            // IsTemplate marks this plan as a view template. The lookup at 254 uses the same name
            // in lower case.
            doc.Adicionar(new ViewPlan { Name = "RALTATIX - HID - Prancha", IsTemplate = true });
            // Um tubo encostado na borda norte da área.
            doc.Adicionar(new Element { Name = "Tubo", Category = new Category(BuiltInCategory.OST_PipeCurves, "Tubos"),
                Caixa = new BoundingBoxXYZ { Min = new XYZ(1, 9, 1), Max = new XYZ(9, 9.5, 1.2) } });
            return doc;
        }

        [Fact]
        public void Cria_planta_dependente_corte_e_3D_da_area_com_os_nomes_do_padrao()
        {
            var doc = _Doc(out Level nivel);
            // The area spans 10 x 10 ft in plan. The sub-area from (2,2) to (5,5) sits inside it
            // and is used for the dependent.
            var bb = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(10, 10, 12) };
            var sub = new BoundingBoxXYZ { Min = new XYZ(2, 2, -1), Max = new XYZ(5, 5, 12) };
            var erros = new List<string>();
            // An empty {subarea} drops out together with its separator: this template with "Bloco
            // A" and "" gives "Bloco A - Hidráulico", as asserted at 269.
            string nomePlanta = NomeVistaPadrao.Aplicar("{area} - {subarea} - Hidráulico", "Bloco A", "", "");
            string nomeCorte = NomeVistaPadrao.Aplicar("{area} - {subarea} - {detalhe}", "Bloco A", "BWC", "Corte 01");
            ElementId tid = ViewCreator.BuscarTemplate(doc, "raltatix - hid - prancha");

            // With no transaction started, the in-memory document rejects creation with the Revit
            // InvalidOperationException.
            Assert.Throws<Autodesk.Revit.Exceptions.InvalidOperationException>(() =>
                ViewCreator.CriarPlanta(doc, nomePlanta, bb, 100, tid, nivel.Id, erros, null, "HID", null, null, false, "planta"));
            using (var t = new Transaction(doc, "criar"))
            {
                t.Start();
                ViewPlan planta = ViewCreator.CriarPlanta(doc, nomePlanta, bb, 100, tid, nivel.Id, erros, null, "HID", null, null, false, "planta");
                // The dependent is asked for 1:50 while its primary is 1:100. The check at 276
                // expects an error mentioning 1:50, because the dependent keeps its primary's
                // scale.
                ViewPlan dep = ViewCreator.CriarDependente(doc, planta, "Bloco A - BWC - Hidráulico", sub, 50, erros, null, "HID", null);
                // Counts elements on each side of the area. The pipe near y = 10 gives exactly one
                // on "N", which the 3D view without a direction then looks towards.
                var cont = ViewCreator.ContarPorLado(doc, null, bb);
                // "S" makes the section look south from the north face. Its crop width must equal
                // the area's X extent, 10 ft, as asserted at 282.
                ViewSection corte = ViewCreator.CriarCorte(doc, nomeCorte, bb, 25, ElementId.InvalidElementId, "S", erros, "HID");
                var (v3, ocultar) = ViewCreator.Criar3D(doc, "Bloco A - 3D", bb, 50, ElementId.InvalidElementId, cont, erros, null, "HID", null, true);
                // Only the ForwardDirection of this second, "SW" view is kept; its own list of
                // elements to hide is discarded.
                XYZ frente = ViewCreator.Criar3D(doc, "Bloco A - 3D SW", bb, 50, ElementId.InvalidElementId, cont, erros, "SW", "HID", null, true).Vista.GetOrientation().ForwardDirection;
                t.Commit();

                Assert.Equal("Bloco A - Hidráulico", planta.Name);
                Assert.Same(nivel, planta.GenLevel);
                Assert.Equal(100, planta.Scale);
                Assert.Equal(tid, planta.ViewTemplateId);
                Assert.True(planta.CropBoxActive);
                Assert.Equal(planta.Id, dep.GetPrimaryViewId());
                Assert.Contains(dep.Id, planta.GetDependentViewIds());
                Assert.Contains(erros, e => e.Contains("1:50"));   // a dependente fica na escala da mãe
                Assert.Equal(1, cont["N"]);
                Assert.Same(corte, ViewCreator.VistaComNome(doc, "Bloco A - BWC - Corte 01"));
                // Olhando para o sul: quem olha fica ao norte e a direita é o oeste.
                Assert.True(corte.ViewDirection.IsAlmostEqualTo(XYZ.BasisY));
                // With ViewDirection +Y and RightDirection −X, the cross product (−1,0,0) ×
                // (0,0,1) = (0,1,0). The frame stays right-handed, which the test at 371 checks
                // for every section.
                Assert.True(corte.RightDirection.IsAlmostEqualTo(-XYZ.BasisX));
                Assert.Equal(10, corte.CropBox.Max.X - corte.CropBox.Min.X, 6);
                Assert.True(v3.IsSectionBoxActive);
                Assert.True(v3.GetOrientation().ForwardDirection.Y > 0);   // sem direção, olha para o lado com mais elementos
                Assert.Empty(ocultar);
                // Do canto sudoeste, o olho olha para nordeste.
                Assert.True(frente.X > 0 && frente.Y > 0);
            }

            // O lote do comando: "Bloco A" a 1:100 com BWC e Cozinha; cada dependente ganha uma chamada na mãe,
            // e a mãe o tipo cujo identificador de chamada é a família das Preferências.
            doc = _Doc(out nivel);
            erros.Clear();
            // Gives the floor-plan type an empty ElementId parameter for the callout tag. After
            // the command runs, 325 expects it to hold the id of the symbol from the family named
            // in the preferences.
            new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.FloorPlan)
                .DefinirParametro("Identificador de chamada de detalhe", StorageType.ElementId).Set(ElementId.InvalidElementId);
            var simbolo = doc.Adicionar(new FamilySymbol { Name = "Padrao", Family = doc.Adicionar(new Family { Name = "Chamada RaltaTix" }),
                Category = Category.GetCategory(doc, BuiltInCategory.OST_GenericAnnotation) });
            var area = new AreaPrincipal { Nome = "Bloco A", Escala = 100, BB = bb };
            foreach (string nome in new[] { "BWC", "Cozinha" })
                area.Subs.Add(new SubArea { Nome = nome, Escala = 50, BB = nome == "BWC" ? sub : new BoundingBoxXYZ { Min = new XYZ(6, 2, -1), Max = new XYZ(9, 6, 12) } });
            // Selections are keyed by discipline and then by "area_sub" name. Both sub-areas are
            // marked, so each should get a dependent and a callout on the primary.
            var marcadas = new Dictionary<string, Dictionary<string, bool>> { ["HID"] = new Dictionary<string, bool> { ["Bloco A_BWC"] = true, ["Bloco A_Cozinha"] = true } };
            // The preference is written before the command runs and cleared to null in the finally
            // block, so later tests do not see it.
            ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["anot_chamada_familia"] = "Chamada RaltaTix" });
            try
            {
                // These positional arguments must follow _CriarVistasNoRevit's signature. The
                // error list is the tenth argument and is joined into the failure message.
                object[] args = { doc, null, nivel, new List<AreaPrincipal> { area }, null, marcadas, null, new List<ElementId>(), new List<string>(), erros,
                    new Dictionary<long, HierarquiaVista>(), null, 0, null, null };
                Assert.True((bool)typeof(CriarVistas_FrontEnd.CriarVistas_FrontEnd).GetMethod("_CriarVistasNoRevit", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(new CriarVistas_FrontEnd.CriarVistas_FrontEnd(), args), string.Join("; ", erros));
            }
            finally { ArtemisConfig.GravarChaves(new Dictionary<string, string> { ["anot_chamada_familia"] = null }); }
            Assert.DoesNotContain(erros, e => e.StartsWith("Chamada:"));
            // Dependents are identified as plans whose primary view id is valid.
            var deps = doc.Elementos.OfType<ViewPlan>().Where(v => v.GetPrimaryViewId() != ElementId.InvalidElementId).ToList();
            Assert.True(deps.Count >= 2, string.Join("; ", erros));
            foreach (ViewPlan dep in deps)
            {
                var mae = (ViewPlan)doc.GetElement(dep.GetPrimaryViewId());
                // Exactly one callout on the primary may point at this dependent.
                ElementId chamada = Assert.Single(mae.GetReferenceCallouts(), id => ((ChamadaReferencia)doc.GetElement(id)).VistaReferenciadaId == dep.Id);
                // A forma relida da chamada tem os quatro lados da sub-área.
                BoundingBoxXYZ caixa = area.Subs.Single(s => dep.Name.Contains(s.Nome)).BB;
                // The callout's crop shape must be a single loop of four sides.
                var lados = View.GetCropRegionShapeManagerForReferenceCallout(doc, chamada).GetCropShape().Single().ToList();
                Assert.Equal(4, lados.Count);
                Assert.All(lados.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }), p => Assert.True(
                    (p.X == caixa.Min.X || p.X == caixa.Max.X) && (p.Y == caixa.Min.Y || p.Y == caixa.Max.Y), p.ToString()));
                // Each callout's length is the perimeter of its sub-area: the 3 x 3 ft BWC gives
                // 12 and the 3 x 4 ft Cozinha gives 14.
                Assert.Equal(2 * (caixa.Max.X - caixa.Min.X + caixa.Max.Y - caixa.Min.Y), lados.Sum(c => c.Length), 6);
                Assert.Equal(simbolo.Id, doc.GetElement(mae.GetTypeId()).LookupParameter("Identificador de chamada de detalhe").AsElementId());
            }
        }

        [Fact]
        public void Trocar_a_escala_da_dependente_a_recria_dependente_da_mae_da_escala_nova()
        {
            var doc = _Doc(out Level nivel);
            var bb = new BoundingBoxXYZ { Min = new XYZ(0, 0, -1), Max = new XYZ(10, 10, 12) };
            var sub = new BoundingBoxXYZ { Min = new XYZ(2, 2, -1), Max = new XYZ(5, 5, 12) };
            var erros = new List<string>();
            ViewPlan planta, dep;
            using (var t = new Transaction(doc, "criar"))
            {
                t.Start();
                planta = ViewCreator.CriarPlanta(doc, "Bloco A", bb, 100, ElementId.InvalidElementId, nivel.Id, erros, null, "HID", null, null, false, "planta");
                // Both views start at 1:100, so the dependent shares its primary's scale before
                // the change.
                dep = ViewCreator.CriarDependente(doc, planta, "Bloco A - BWC", sub, 100, erros, null, "HID", null);
                t.Commit();
            }

            // Changing the scale to 50 is expected to give a view with the same name, now
            // dependent on a different primary at 1:50.
            var res = Artemis.FrontEnd.CriarVistas.DetalhamentoConfig.DetalhamentoConfigPage.TrocarEscalaNucleo(dep, 50, doc, new Dictionary<long, HierarquiaVista>());

            Assert.Null(res.Erro);
            Assert.Equal("Bloco A - BWC", res.Criada.Name);
            var maeNova = (ViewPlan)doc.GetElement(res.Criada.GetPrimaryViewId());   // continua dependente, agora da mãe a 1:50
            Assert.NotEqual(planta.Id, maeNova.Id);
            Assert.Equal(50, maeNova.Scale);
            Assert.Contains(res.Criada.Id, maeNova.GetDependentViewIds());
        }

        [Fact]
        public void Comando_Criar_Corte_monta_a_caixa_com_direita_cima_e_normal_num_triedro_direito()
        {
            var doc = _Doc(out _);
            var sala = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(10, 6, 3) };
            var cortes = new List<ViewSection>();
            using (var t = new Transaction(doc, "corte"))
            {
                t.Start();
                // "N" and "O" are built from the room box by cardinal side. The third section is
                // built from an origin and a direction instead.
                foreach (string lado in new[] { "N", "O" })
                    cortes.Add(new global::CriarCorte.Detalhamento { NomeVista = "Corte " + lado, Escala = 50, BBReferencia = sala, DirecaoCardinal = lado }.CriarCorte(doc));
                cortes.Add(new global::CriarCorte.Detalhamento { NomeVista = "Corte V", Escala = 50, Origem = new XYZ(5, 3, 1), Direcao = XYZ.BasisY }.CriarCorte(doc));
                t.Commit();
            }
            // Na face norte, olhando para o sul, a direita é o oeste; uma caixa de triedro esquerdo o Revit recusa.
            Assert.True(cortes[0].RightDirection.IsAlmostEqualTo(-XYZ.BasisX));
            // RightDirection × UpDirection must equal ViewDirection, since Revit refuses a
            // left-handed section box.
            Assert.All(cortes, c => Assert.True(c.RightDirection.CrossProduct(c.UpDirection).IsAlmostEqualTo(c.ViewDirection), c.Name));
        }

        [Fact]
        public void Faixa_de_vista_mede_o_topo_do_nivel_de_topo_e_a_base_do_nivel_abaixo()
        {
            var doc = _Doc(out Level nivel);
            var topo = doc.Adicionar(new Level { Name = "Cobertura", Elevation = 30 });
            var plan = doc.Adicionar(new ViewPlan { Name = "P", GenLevel = nivel });
            var erros = new List<string>();
            // The values are in metres and the offsets are read back in feet: −0.3048 m becomes a
            // top offset of −1 ft and 1.524 m becomes a cut offset of 5 ft. The top plane is tied
            // to the Cobertura level and the depth plane to the level below.
            ViewCreator.AplicarFaixaVista(plan, -0.3048, 0.3048, 1.524, erros, topo.Id, "acima", "abaixo");
            PlanViewRange r = plan.GetViewRange();
            Assert.Equal(topo.Id, r.GetLevelId(PlanViewPlane.TopClipPlane));
            Assert.Equal(-1, r.GetOffset(PlanViewPlane.TopClipPlane), 9);
            Assert.Equal(5, r.GetOffset(PlanViewPlane.CutPlane), 9);
            Assert.Equal(PlanViewRange.LevelBelow, r.GetLevelId(PlanViewPlane.ViewDepthPlane));
            // With no top level and "vista" for both choices, the top clip falls back to the
            // view's own level. The second argument, −0.3048 m, becomes the bottom offset of −1
            // ft.
            ViewCreator.AplicarFaixaVista(plan, 2, -0.3048, 1.2, erros, null, "vista", "vista");
            Assert.Equal(PlanViewRange.Current, plan.GetViewRange().GetLevelId(PlanViewPlane.TopClipPlane));
            Assert.Equal(-1, plan.GetViewRange().GetOffset(PlanViewPlane.BottomClipPlane), 9);
            // Neither call may report an error.
            Assert.Empty(erros);
        }

        [Fact]
        public void Editar_o_corte_da_faixa_compara_cotas_e_nao_offsets_de_niveis_diferentes()
        {
            var doc = _Doc(out Level nivel);
            // Places the upper level at 3 m, expressed in feet.
            doc.Adicionar(new Level { Name = "Superior", Elevation = 3 / 0.3048 });
            var plan = doc.Adicionar(new ViewPlan { Name = "P", GenLevel = nivel });
            // Como no modelo de vista padrão do Revit: topo no nível acima + 0, corte no nível da vista + 4 pés.
            PlanViewRange r = plan.GetViewRange();
            r.SetLevelId(PlanViewPlane.TopClipPlane, PlanViewRange.LevelAbove);
            r.SetOffset(PlanViewPlane.TopClipPlane, 0);
            r.SetLevelId(PlanViewPlane.CutPlane, PlanViewRange.Current);
            r.SetOffset(PlanViewPlane.CutPlane, 4);
            plan.SetViewRange(r);
            var tipo = typeof(Artemis.FrontEnd.CriarVistas.DetalhamentoConfig.DetalhamentoConfigPage);
            // The page is created without running its constructor, and only _doc is set before the
            // private check is called.
            object pagina = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(tipo);
            tipo.GetField("_doc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(pagina, doc);

            // Corte a 1,20 m: entre o fundo (0) e o topo (3 m), então não há conflito de ordem.
            Assert.Null(tipo.GetMethod("_ConflitoDeOrdem", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(pagina, new object[] { plan, PlanViewPlane.CutPlane, 1.2 / 0.3048 }));
        }
    }
}
