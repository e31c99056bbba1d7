/*
 * Covers versioning of a saved project file, the rename action for views, and column renumbering.
 * The versioning tests save into a fresh temp folder, commit and branch, then read back the
 * manifest kept in the versions folder. The rename test fills name templates that contain
 * placeholders, and the theory checks three renumbering orders against the same three vertical
 * pipes.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ProdutividadeArtemis.Renomear;
using ProdutividadeArtemis.RenumerarColunas;
using ProdutividadeArtemis.Versoes;
using Xunit;

namespace Artemis.Tests.Produtividade
{
    public class VersoesRenomearTestes
    {
        [Fact]
        public void Versoes_CheckoutRestauraOArquivoAnteriorEMantemAsBranches()
        {
            // Each test gets a new temp folder, so versions folders and manifests are never shared
            // between tests.
            string pasta = Directory.CreateTempSubdirectory("versoes").FullName;
            var doc = new Document { PathName = Path.Combine(pasta, "Projeto.rvt") };
            doc.Adicionar(new Element { Name = "Parede A" });
            doc.Save();
            // The file is saved before the first commit because the commit is compared against the
            // file's contents on disk.
            var v1 = VersoesAction.Commit(doc, "primeira");
            string conteudoV1 = File.ReadAllText(doc.PathName);
            VersoesAction.CriarBranch(doc, "estudo");
            doc.Adicionar(new Element { Name = "Parede B" });
            // Made after CriarBranch, this commit goes to "estudo", as the next test confirms for
            // a new branch.
            VersoesAction.Commit(doc, "segunda");
            Assert.NotEqual(conteudoV1, File.ReadAllText(doc.PathName));

            // Checking out v1 must rewrite the project file with v1's contents, and per the
            // asserts it moves head to v1 and the current branch to main.
            VersoesAction.CheckoutCommit(doc, v1.Id);

            Assert.Equal(conteudoV1, File.ReadAllText(doc.PathName));
            var m = VersoesAction.LerManifest(VersoesAction.PastaVersoes(doc));
            // Checkout changes no branches: both branches are still listed.
            Assert.Equal(new[] { "estudo", "main" }, m.Branches.Keys.OrderBy(k => k));
            Assert.Equal((v1.Id, "main"), (m.Head, m.BranchAtual));
        }

        [Fact]
        public void Versoes_DescricaoEBranchComVirgulaEAspasVoltamIguaisDoManifest()
        {
            string pasta = Directory.CreateTempSubdirectory("versoes").FullName;
            var doc = new Document { PathName = Path.Combine(pasta, "Projeto.rvt") };
            doc.Save();
            // Commas, double quotes and a backslash must survive the trip through the manifest
            // unchanged.
            const string descricao = "Ajustes, cotas \"AF\" e C:\\obra";
            VersoesAction.Commit(doc, descricao);
            VersoesAction.CriarBranch(doc, "estudo, fase 2");
            VersoesAction.Commit(doc, "segunda");

            var m = VersoesAction.LerManifest(VersoesAction.PastaVersoes(doc));
            Assert.Equal(new[] { descricao, "segunda" }, m.Commits.Select(c => c.Descricao));
            Assert.Equal(new[] { "estudo, fase 2", "main" }, m.Branches.Keys.OrderBy(k => k));
            Assert.Equal("estudo, fase 2", m.BranchAtual);
            // The commit made after creating the branch is recorded on that branch.
            Assert.Equal("estudo, fase 2", m.Commits[1].Branch);
        }

        [Fact]
        public void Renomear_AplicaTemplateComPlaceholdersEmDuasVistas()
        {
            var doc = new Document();
            var terreo = doc.Adicionar(new Level { Name = "Terreo" });
            // Two plan views on level Terreo at scale 50.
            var vistas = new[] { "Esgoto", "Agua Fria" }.Select(n => (View)doc.Adicionar(new ViewPlan { Name = n, GenLevel = terreo, Scale = 50 })).ToList();
            // Only the first view gets a description, so the second has none when the title
            // template is applied.
            vistas[0].get_Parameter(BuiltInParameter.VIEW_DESCRIPTION).Set("esgoto");

            // The numbering starts at 3, so the views become 3 and 4. {escala} is written as 1:50.
            Assert.Equal(2, RenomearAction.Renomear(vistas, AlvoRenomeacao.NomeVista, "{n}. {nivel} - {nome} {escala}", 3));
            // For the title block, {nome} takes the view's description: "esgoto" for the first
            // view and empty for the second, which gives " - PROJETO".
            Assert.Equal(2, RenomearAction.Renomear(vistas, AlvoRenomeacao.TituloNoCarimbo, "{nome} - PROJETO"));

            Assert.Equal(new[] { "3. Terreo - Esgoto 1:50", "4. Terreo - Agua Fria 1:50" }, vistas.Select(v => v.Name));
            Assert.Equal(new[] { "esgoto - PROJETO", " - PROJETO" }, vistas.Select(v => v.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION).AsString()));
        }

        [Theory]
        [InlineData(OrdemRenumeracao.XY, "AF01", "AF02", "AF03")]
        [InlineData(OrdemRenumeracao.YX, "AF02", "AF03", "AF01")]
        [InlineData(OrdemRenumeracao.PorNivel, "AF03", "AF02", "AF01")]
        public void RenumerarColunas_OrdenaAsTresColunasComoAOrdemPede(OrdemRenumeracao ordem, string a, string b, string c)
        {
            var doc = new Document();
            var cat = Category.GetCategory(doc, BuiltInCategory.OST_PipeCurves);
            // Three columns rise 3 from the base points (0,5,6), (1,9,3) and (2,1,0), and start
            // with tags AF09, AF08 and AF07.
            var colunas = new[] { new XYZ(0, 5, 6), new XYZ(1, 9, 3), new XYZ(2, 1, 0) }.Select((p, i) =>
            {
                var t = doc.Adicionar(new Pipe { Category = cat, Location = new LocationCurve { Curve = Line.CreateBound(p, p + new XYZ(0, 0, 3)) } });
                t.DefinirParametro("RaltaTix - Coluna - Tag", StorageType.String).Set("AF0" + (9 - i));
                return t;
            }).ToList();

            // Sorted by X the order is 0, 1, 2, giving AF01, AF02, AF03. By Y it is 1, 5, 9, so
            // the third pipe is AF01. By base Z it is 0, 3, 6, so the first pipe ends last as
            // AF03.
            RenumerarColunasAction.Renumerar(doc, ordem);

            Assert.Equal(new[] { a, b, c }, colunas.Select(t => t.LookupParameter("RaltaTix - Coluna - Tag").AsString()));
        }
    }
}
