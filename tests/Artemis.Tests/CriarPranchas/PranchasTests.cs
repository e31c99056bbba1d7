/*
 * Tests the sheet tooling against a small in-memory project that _Projeto builds fresh for each
 * test. The tests cover collecting views, staging sheet edits that can be saved as lines and
 * restored, applying those edits to the document, placing a viewport title, and renumbering sheets
 * by discipline prefix.
 */
using System.Linq;
using Autodesk.Revit.DB;
using CriarPranchasEngine;
using Xunit;

namespace Artemis.Tests.CriarPranchas
{
    public class PranchasTests
    {
        /// <summary>Um carimbo, duas plantas com recorte e a folha A1 com a planta "Térreo".</summary>
        private static (Document doc, FamilySymbol carimbo, ViewPlan terreo, ViewPlan cobertura, ViewSheet a1) _Projeto()
        {
            var doc = new Document();
            var carimbo = doc.Adicionar(new FamilySymbol { Name = "A1 Carimbo", Category = Category.GetCategory(doc, BuiltInCategory.OST_TitleBlocks) });
            // Both plans use scale 1:50 and an active 20 x 10 foot crop box, so they differ only
            // by name.
            ViewPlan Planta(string nome)
            {
                return doc.Adicionar(new ViewPlan
                {
                    Name = nome, Scale = 50, CropBoxActive = true,
                    CropBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(20, 10, 3) },
                });
            }
            var terreo = Planta("PAV TERREO - HID");
            var cobertura = Planta("COBERTURA - HID");
            ViewSheet a1;
            // The sheet and its viewport are created inside a committed transaction, so the terreo
            // plan is already on a sheet and cobertura is not.
            using (var t = new Transaction(doc, "folha"))
            {
                t.Start();
                a1 = ViewSheet.Create(doc, carimbo.Id);
                a1.SheetNumber = "HID-01"; a1.Name = "Térreo";
                Viewport.Create(doc, a1.Id, terreo.Id, new XYZ(1, 1, 0));
                t.Commit();
            }
            return (doc, carimbo, terreo, cobertura, a1);
        }

        [Fact]
        public void ViewCollector_ColheAsVistasColocaveisEMarcaAsQueJaEstaoEmFolha()
        {
            var (doc, _, terreo, cobertura, _) = _Projeto();
            // The names are sorted here, so the assertion does not depend on the order the
            // collector returns.
            var itens = new ViewCollector(doc).CollectAll();
            Assert.Equal(new[] { "COBERTURA - HID", "PAV TERREO - HID" }, itens.Select(i => i.Name).OrderBy(n => n).ToArray());
            var t = itens.Single(i => i.Id == terreo.Id);
            Assert.True(t.IsOnSheet);
            Assert.Equal("HID-01", t.SheetNumber);
            Assert.False(itens.Single(i => i.Id == cobertura.Id).IsOnSheet);
            // Scale 50 is reported as the text 1:50.
            Assert.Equal("1:50", t.Scale);
        }

        [Fact]
        public void EdicaoPranchas_ListaAsMudancasEVoltaDasLinhasSalvas()
        {
            var (doc, carimbo, terreo, cobertura, a1) = _Projeto();
            var ed = new EdicaoPranchas(LeitorDePranchas.Ler(doc));
            // Number, name, an empty third text, the title block id and name, then 841 x 594, the
            // A1 size in millimetres.
            var nova = ed.NovaPrancha("HID-02", "Cobertura", "", carimbo.Id.Value, carimbo.Name, 841, 594);
            // Places cobertura at 200, 300 with a 120 x 60 box in sheet millimetres, and a
            // non-null return means the placement was accepted.
            Assert.NotNull(ed.ColocarVista(nova.Chave, cobertura.Id.Value, cobertura.Name, 200, 300, 120, 60, false));
            Assert.True(ed.RenomearPrancha(a1.UniqueId, "Pavimento térreo", out _));
            // Renumbering to 'hid - 01' must fail and hand back an error message, while HID-01
            // already belongs to the existing sheet.
            Assert.False(ed.RenumerarPrancha(nova.Chave, "hid - 01", out var erro));
            Assert.NotNull(erro);

            var tipos = ed.Alteracoes().Select(a => a.Tipo).ToList();
            Assert.Contains(TipoAlteracao.CriarPrancha, tipos);
            Assert.Contains(TipoAlteracao.RenomearPrancha, tipos);

            var outra = new EdicaoPranchas(LeitorDePranchas.Ler(doc));
            // Replays the saved draft lines onto a fresh snapshot. The callback tells the editor
            // which element ids still exist, and Sumiram must stay empty because the title block
            // and cobertura are still in the document.
            var r = outra.Restaurar(ed.LinhasDoRascunho(), id => doc.GetElement(new ElementId(id)) != null);
            Assert.Empty(r.Sumiram);
            // Only the sheet created in the draft is marked Nova.
            var volta = outra.Visiveis().Single(p => p.Nova);
            Assert.Equal("HID-02", volta.Numero);
            Assert.Equal(cobertura.Id.Value, volta.Vistas.Single().VistaId);
            Assert.Equal("Pavimento térreo", outra.Prancha(a1.UniqueId).Nome);
        }

        [Fact]
        public void AplicadorDePranchas_CriaAFolhaComAsVistasERenomeiaNumGrupo()
        {
            var (doc, carimbo, terreo, cobertura, a1) = _Projeto();
            // A legend is placed alongside the plan, so the new sheet receives two different kinds
            // of view.
            var legenda = doc.Adicionar(new View { Name = "LEGENDA", ViewType = ViewType.Legend });
            var ed = new EdicaoPranchas(LeitorDePranchas.Ler(doc));
            var nova = ed.NovaPrancha("HID-02", "Cobertura", "", carimbo.Id.Value, carimbo.Name, 841, 594);
            ed.ColocarVista(nova.Chave, cobertura.Id.Value, cobertura.Name, 200, 300, 120, 60, false);
            ed.ColocarVista(nova.Chave, legenda.Id.Value, legenda.Name, 600, 100, 80, 40, false);
            ed.RenomearPrancha(a1.UniqueId, "Pavimento térreo", out _);

            var r = AplicadorDePranchas.Aplicar(doc, ed, "plano-teste", null);

            Assert.Empty(r.Erros);
            // After Aplicar returns, no transaction may be left open on the document.
            Assert.False(doc.IsModifiable);
            var folhas = doc.Elementos.OfType<ViewSheet>().ToList();
            Assert.Equal(2, folhas.Count);
            var criada = folhas.Single(f => f.SheetNumber == "HID-02");
            Assert.Equal("Cobertura", criada.Name);
            Assert.Equal(new[] { cobertura.Id, legenda.Id }.OrderBy(i => i.Value), criada.GetAllPlacedViews().OrderBy(i => i.Value));
            var vp = doc.Elementos.OfType<Viewport>().Single(v => v.ViewId == cobertura.Id);
            // The viewport centre is in feet, and multiplying by 304.8 must give back the 200 mm
            // requested at placement, to one decimal place.
            Assert.Equal(200, vp.GetBoxCenter().X * 304.8, 1);
            // The rename shows up on the existing sheet object itself.
            Assert.Equal("Pavimento térreo", a1.Name);
        }

        [Fact]
        public void AplicadorDePranchas_PoeOTituloDaVistaRecemColocadaNoLugarPedido()
        {
            var (doc, carimbo, _, cobertura, _) = _Projeto();
            var ed = new EdicaoPranchas(LeitorDePranchas.Ler(doc));
            var nova = ed.NovaPrancha("HID-02", "Cobertura", "", carimbo.Id.Value, carimbo.Name, 841, 594);
            var v = ed.ColocarVista(nova.Chave, cobertura.Id.Value, cobertura.Name, 200, 300, 120, 60, false);
            // O lugar do título vindo do catálogo, a partir do centro da vista; sem pino e sem trava.
            v.TituloRelXMm = -40; v.TituloRelYMm = -45;

            var r = AplicadorDePranchas.Aplicar(doc, ed, "plano-teste", null);

            Assert.Empty(r.Erros);
            var vp = doc.Elementos.OfType<Viewport>().Single(x => x.ViewId == cobertura.Id);
            XYZ c = vp.GetBoxCenter();
            Outline o = vp.GetLabelOutline();
            // The midpoint of the label outline must sit 40 mm left of and 45 mm below the
            // viewport centre, with both converted from feet by 304.8.
            Assert.Equal(c.X * 304.8 - 40, (o.MinimumPoint.X + o.MaximumPoint.X) / 2 * 304.8, 1);
            Assert.Equal(c.Y * 304.8 - 45, (o.MinimumPoint.Y + o.MaximumPoint.Y) / 2 * 304.8, 1);
        }

        [Fact]
        public void NumeradorDePranchas_NumeraPorDisciplinaEAvisaONumeroDeOutraPrancha()
        {
            // An empty project snapshot is enough, because only sheets created in the editor are
            // used.
            var ed = new EdicaoPranchas(new RetratoDoProjeto());
            var a = ed.NovaPrancha("HID-7", "A", "", -1, "", 0, 0);
            var b = ed.NovaPrancha("ESG-3", "B", "", -1, "", 0, 0);
            var c = ed.NovaPrancha("HID-9", "C", "", -1, "", 0, 0);
            // ESG-01 is created but left out of the selection passed to Previa.
            ed.NovaPrancha("ESG-01", "fora", "", -1, "", 0, 0);

            // With pattern {disc}-{n} starting at 1, each sheet keeps its prefix and is counted
            // within it. HID-7 and HID-9 become HID-01 and HID-02, and ESG-3 becomes ESG-01.
            var previa = NumeradorDePranchas.Previa(ed, new[] { a, b, c }, "{disc}-{n}", 1, null);

            Assert.Equal(new[] { "HID-01", "ESG-01", "HID-02" }, previa.Select(l => l.Depois).ToArray());
            Assert.Null(previa[0].Conflito);
            // ESG-01 is held by the unselected sheet, so the preview still proposes it but flags
            // the conflict.
            Assert.Contains("fora da seleção", previa[1].Conflito);
            Assert.Equal("HID", NumeradorDePranchas.PrefixoDe("HID-12"));
        }
    }
}
