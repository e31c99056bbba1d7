/*
 * Tests the family library. It covers saving families and pre-modelled groups to a folder, loading
 * them into another project, and renaming, moving and removing items along with their side files
 * and favourites. It also covers the helpers that deduplicate versions, hide entries and rank
 * searches. The constructor points BibliotecaAction.BaseOverride at a fresh temp folder and
 * XDG_CONFIG_HOME at its ".cfg" subfolder, and Dispose resets both. Inside each test, Listar
 * results feed later calls, so the order of steps matters.
 */
using System;
using System.IO;
using System.Linq;
using Artemis.FrontEnd.Produtividade;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.Biblioteca;
using Xunit;

namespace Artemis.Tests.Produtividade
{
    /// <summary>A pasta da biblioteca é temporária (BaseOverride); favoritos e ocultos em XDG_CONFIG_HOME temporário.</summary>
    [Collection("Sessao")]
    public class BibliotecaTestes : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory makes a new uniquely named folder with the "biblioteca" prefix
        /// for each test instance.
        /// </summary>
        readonly string _pasta = Directory.CreateTempSubdirectory("biblioteca").FullName;
        readonly string _cfgAntes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public BibliotecaTestes()
        {
            BibliotecaAction.BaseOverride = _pasta;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_pasta, ".cfg"));
        }

        public void Dispose()
        {
            BibliotecaAction.BaseOverride = null;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _cfgAntes);
        }

        [Fact]
        public void SalvaFamiliaEPreModelagemNaPastaECarregaNumProjetoNovo()
        {
            // The source application reports version "2026", the version the saved .rfa is
            // expected to carry.
            var origem = new Document { Title = "Obra", Application = { VersionNumber = "2026" } };
            var fam = origem.Adicionar(new Family { Name = "Registro", FamilyCategory = Category.GetCategory(origem, BuiltInCategory.OST_PipeAccessory) });
            foreach (var t in new[] { "DN25", "DN32" }) origem.Adicionar(new FamilySymbol { Name = t, Family = fam });
            var nivel = origem.Adicionar(new Level { Name = "Terreo", Elevation = 10 });
            var planta = origem.Adicionar(new ViewPlan { Name = "Planta", GenLevel = nivel });
            // Two instances with boxes starting at z 11 and 12, plus a text note owned by the
            // plan; excluidos must come out as 1.
            var ids = new[] { 11.0, 12.0 }.Select(z => origem.Adicionar(new FamilyInstance { Name = "Caixa", Caixa = new BoundingBoxXYZ { Min = new XYZ(0, 0, z), Max = new XYZ(1, 1, z + 1) } }).Id)
                .Append(origem.Adicionar(new TextNote { Name = "nota", OwnerViewId = planta.Id }).Id).ToList();

            BibliotecaAction.AdicionarDoProjeto(origem, fam, null, "Registro");
            // Saved as "Caixas" in the "Pré-modelagens" category, with the plan passed as the last
            // argument.
            BibliotecaAction.SalvarElementosComoModelo(origem, ids, "Caixas", "Pré-modelagens", out int excluidos, planta);

            Assert.Equal(1, excluidos);
            var itens = BibliotecaAction.Listar();
            var rfa = itens.Single(i => i.Tipo == TipoItem.Familia);
            var rvt = itens.Single(i => i.Tipo == TipoItem.Modelo);
            // The family item reports category "PipeAccessory", name, both types and version 2026.
            Assert.Equal(("PipeAccessory", "Registro", "DN25|DN32", (int?)2026), (rfa.Categoria, rfa.Nome, string.Join("|", rfa.Tipos.OrderBy(t => t)), rfa.VersaoRevit));
            // a versão que a janela mostra é a do .rfa gravado
            Assert.Equal(2026, BibliotecaAction.LerVersaoArquivoRevit(rfa.CaminhoArquivo));
            // Expected offset 1.0, with the boxes starting at z 11 and the level at elevation 10.
            Assert.Equal(1.0, BibliotecaAction.ObterOffsetZNivel(origem, rvt.CaminhoArquivo));

            // The destination shares the application and has its own "Terreo" level, at elevation
            // 20.
            var destino = new Document { Application = origem.Application };
            destino.Adicionar(new Level { Name = "Terreo", Elevation = 20 });
            // Both items are passed but the count is 1 with no failures, and ultima is the
            // "Registro" family with both its types.
            Assert.Equal(1, BibliotecaAction.CarregarVarias(destino, itens, out int falhas, out Family ultima));
            Assert.Equal((0, "Registro"), (falhas, ultima.Name));
            Assert.Equal(new[] { "DN25", "DN32" }, destino.Elementos.OfType<FamilySymbol>().Where(s => s.Family == ultima).Select(s => s.Name).OrderBy(n => n));

            // First call in this project: seed is a new group holding the two instances and fixarQ
            // is true.
            var tipo = BibliotecaAction.PrepararGrupoDoModelo(destino, rvt.CaminhoArquivo, rvt.Nome, out ElementId seed, out bool fixarQ, 21, 1);
            Assert.True(fixarQ);
            Assert.Equal(2, ((Group)destino.GetElement(seed)).GetMemberIds().Count);
            // Placed at z 21, the group's type takes the model name "Caixas", keeps both members,
            // and anatomiaZ comes back 1.0.
            var grupo = BibliotecaAction.ColocarGrupoNoPonto(destino, tipo, new XYZ(5, 5, 21), out double anatomiaZ);
            Assert.Equal(("Caixas", 2, 1.0), (grupo.GroupType.Name, grupo.GetMemberIds().Count, anatomiaZ));
            // segunda vez: o tipo do projeto é reaproveitado, sem semente nova
            Assert.Same(tipo, BibliotecaAction.PrepararGrupoDoModelo(destino, rvt.CaminhoArquivo, rvt.Nome, out seed, out fixarQ, 21, 1));
            Assert.Equal(ElementId.InvalidElementId, seed);

            // uma família de versão anterior, atualizada para a versão em uso, segue com os seus tipos
            var antiga = Path.Combine(_pasta, "Anotações", "Tag Conexão Obra.rfa");
            Directory.CreateDirectory(Path.GetDirectoryName(antiga));
            // UTF-16 text declaring format 2023 with two types; the metadata written next also
            // says 2023.
            File.WriteAllText(antiga, "Format: 2023\nTipo: Nome\nTipo: Nome e DN", System.Text.Encoding.Unicode);
            MetaBiblioteca.Gravar(antiga, new InfoFamilia { VersaoRevit = 2023 });
            // Returns 1 with no failures, and the file then reads as version 2026.
            Assert.Equal(1, BibliotecaAction.AtualizarFamiliasParaVersaoAtual(destino, BibliotecaAction.Listar(), 2026, null, out falhas));
            Assert.Equal((0, (int?)2026), (falhas, BibliotecaAction.LerVersaoArquivoRevit(antiga)));
            Assert.Equal(1, BibliotecaAction.CarregarVarias(destino, BibliotecaAction.Listar().Where(i => i.CaminhoArquivo == antiga).ToList(), out falhas, out ultima));
            // The updated family still loads both of its types.
            Assert.Equal(new[] { "Nome", "Nome e DN" }, destino.Elementos.OfType<FamilySymbol>().Where(s => s.Family == ultima).Select(s => s.Name).OrderBy(n => n));
        }

        [Fact]
        public void RenomeiaMoveERemoveLevandoInfoMiniaturaEFavorito()
        {
            // _Arquivo writes a placeholder file; a sibling .png and metadata with the "esgoto"
            // tag and version 2024 are added next to it.
            var arq = _Arquivo("Hidraulica", "Tee.rfa");
            File.WriteAllText(Path.ChangeExtension(arq, ".png"), "png");
            MetaBiblioteca.Gravar(arq, new InfoFamilia { Etiquetas = { "esgoto" }, VersaoRevit = 2024 });
            var it = BibliotecaAction.Listar().Single();
            // Listar takes the sibling .png as the preview and the version from the metadata.
            Assert.Equal((TipoItem.Familia, (int?)2024, Path.ChangeExtension(arq, ".png")), (it.Tipo, it.VersaoRevit, it.CaminhoPreview));
            // Alternar returns true when it turns the favourite on.
            Assert.True(BibliotecaFavoritos.Alternar(it));

            // como a janela faz: o favorito segue o caminho novo
            var novo = BibliotecaAction.RenomearItem(it, "Tee 90");
            // RenomearItem returns the new path, and the favourite key is moved from the old path
            // to it by hand.
            BibliotecaFavoritos.MoverChave(BibliotecaFavoritos.ChaveLocal(arq), BibliotecaFavoritos.ChaveLocal(novo));
            // Renaming to the name the item already has returns null.
            Assert.Null(BibliotecaAction.RenomearItem(BibliotecaAction.Listar().Single(), "Tee 90"));
            it = BibliotecaAction.Listar().Single();
            Assert.Equal(("Tee 90", "esgoto"), (it.Nome, string.Join("|", it.Etiquetas)));
            Assert.True(BibliotecaFavoritos.EhFavorito(it));
            // Neither the old file nor its preview remains after the rename.
            Assert.False(File.Exists(arq) || File.Exists(Path.ChangeExtension(arq, ".png")));

            // Moving creates "Esgoto", while "Hidraulica" is still listed although now empty.
            var movido = BibliotecaAction.MoverCategoria(it, "Esgoto");
            Assert.Equal(new[] { "Esgoto", "Hidraulica" }, BibliotecaAction.ListarCategorias());
            it = BibliotecaAction.Listar().Single();
            Assert.Equal(("Esgoto", movido), (it.Categoria, it.CaminhoArquivo));
            // Listar().Single() runs before _Arquivo creates "Outro.rfa", so only one item exists
            // then; renaming onto that existing name throws IOException.
            Assert.Throws<IOException>(() => BibliotecaAction.RenomearItem(BibliotecaAction.Listar().Single(),
                Path.GetFileNameWithoutExtension(_Arquivo("Esgoto", "Outro.rfa"))));

            // After removal only "Outro" is left, and no "Tee 90.*" file remains in the category
            // folder.
            Assert.True(BibliotecaAction.Remover(it));
            Assert.Equal(new[] { "Outro" }, BibliotecaAction.Listar().Select(i => i.Nome));
            Assert.Empty(Directory.GetFiles(Path.Combine(_pasta, "Esgoto"), "Tee 90.*"));
        }

        [Fact]
        public void DeduplicaVersoesEscondeOcultosEBuscaPeloTipo()
        {
            // Four items in category "A": three copies of "Registro" with different version
            // suffixes, plus "Joelho 2030".
            var itens = new[] { ("Registro_R2023", 2023), ("Registro_R2025", 2025), ("Registro (2027)", 2027), ("Joelho 2030", 2030) }
                .Select(x => new ItemBiblioteca { Nome = x.Item1, Categoria = "A", VersaoRevit = x.Item2 }).ToList();
            // With 2025 as the current version, "Registro" keeps only its 2025 copy, while "Joelho
            // 2030", alone under its name, stays.
            var ficam = BibliotecaAction.DeduplicarPorVersao(itens, 2025);
            Assert.Equal(new[] { "Registro_R2025", "Joelho 2030" }, ficam.Select(i => i.Nome));
            // The "(2027)" suffix is stripped to give "Registro".
            Assert.Equal("Registro", BibliotecaAction.NomeCanonicoVersao("Registro (2027)"));

            // Hidden with a trailing space, it is still found and listed as "Esgoto".
            BibliotecaAxOcultas.Ocultar("Esgoto ");
            BibliotecaAxOcultas.OcultarItem("ax-7");
            Assert.True(BibliotecaAxOcultas.EstaOculta("Esgoto") && BibliotecaAxOcultas.EstaOcultoItem("ax-7"));
            Assert.Equal(("Esgoto", "ax-7"), (string.Join("|", BibliotecaAxOcultas.Listar()), string.Join("|", BibliotecaAxOcultas.ListarItens())));
            BibliotecaAxOcultas.Restaurar("Esgoto");
            BibliotecaAxOcultas.RestaurarItem("ax-7");

            // An item with an accented name and two type names.
            var valvula = BuscaBib.Indexar(new ItemBiblioteca { Nome = "Válvula de esfera", Tipos = { "DN 25", "Ø32 soldável" } });
            var toks = BuscaBib.Tokenizar("VALVULA soldavel");
            var av = BuscaBib.Avaliar(valvula, toks);
            // "VALVULA" and "soldavel" both match despite case and accents, the score is 7, and
            // EvidenciaTipos is "1", while the second type is the one containing "soldável".
            Assert.Equal((2, 7, "1"), (av.Casados, av.Score, string.Join("|", av.EvidenciaTipos)));
        }

        /// <summary>
        /// Creates the category folder and a placeholder file in it, and returns the file's full
        /// path.
        /// </summary>
        string _Arquivo(string categoria, string nome)
        {
            Directory.CreateDirectory(Path.Combine(_pasta, categoria));
            var c = Path.Combine(_pasta, categoria, nome);
            File.WriteAllText(c, "familia");
            return c;
        }
    }
}
