/*
 * Covers the work behind the layout import, the on-disk preview cache and the family list. The
 * constructor points XDG_CONFIG_HOME at a fresh temp folder, and Dispose restores the old value
 * and deletes that folder. Anything the code under test resolves through that variable therefore
 * ends up in the temp folder. The import test zips a folder, unpacks it with
 * MainWindow._DesempacotarImport, reads its cfg and builds a layer from the marked keys with
 * MesclaLayout.MontarCamada. The preview test writes, reads and forgets a PNG by key, and the last
 * test collects tag families from a document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis.FrontEnd;
using Artemis.FrontEnd.Familias.Actions;
using Autodesk.Revit.DB;
using Xunit;

namespace Artemis.Tests.Preferencias
{
    // Pacote de layout, prévias em disco e a lista de famílias: o que o Importar Layout, o motor das prévias e as abas de Famílias fazem atrás da janela.
    [Collection("Sessao")]
    public class LayoutEFamiliasTests : IDisposable
    {
        /// <summary>
        /// Earlier value, put back in Dispose; setting null there removes the variable if it was
        /// unset before.
        /// </summary>
        private readonly string _antes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _pasta = Path.Combine(Path.GetTempPath(), "layout_" + Guid.NewGuid().ToString("N"));

        public LayoutEFamiliasTests()
        {
            Directory.CreateDirectory(_pasta);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _pasta);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _antes);
            // Cleanup errors are swallowed so a leftover file cannot fail the test run.
            try { Directory.Delete(_pasta, true); } catch { }
        }

        [Fact]
        public void Pacote_importado_traz_so_as_chaves_marcadas_com_os_valores_do_pacote()
        {
            string conteudo = Directory.CreateDirectory(Path.Combine(_pasta, "conteudo")).FullName;
            // The cfg has a comment line and three keys, only two of which are marked below.
            File.WriteAllText(Path.Combine(conteudo, "preferencias.cfg"), "# exportado\ntema=escuro\nselfam_tubo=Tag Tubo\npoluicao_peca=40\n");
            string pacote = Path.Combine(_pasta, "meu.artemis");
            System.IO.Compression.ZipFile.CreateFromDirectory(conteudo, pacote);

            // Returns the extraction folder, deleted in finally; rvt is null because the package
            // holds only the cfg.
            string pastaImport = MainWindow._DesempacotarImport(pacote, out string cfg, out string rvt);
            try
            {
                Assert.Null(rvt);
                Dictionary<string, string> doArquivo = MainWindow._LerCfg(cfg);
                Assert.Equal("40", doArquivo["poluicao_peca"]);

                // Marked keys are "tema", "poluicao_peca" and "nao_existe": the two present keep
                // the package's values, the one missing from the file is counted in
                // MarcadasAusentes, and the unmarked "selfam_tubo" is left out.
                CamadaLayout camada = MesclaLayout.MontarCamada(File.ReadAllLines(cfg), new[] { "tema", "poluicao_peca", "nao_existe" }, new string[0]);
                Assert.Equal(new[] { "poluicao_peca", "tema" }, camada.Valores.Keys.OrderBy(k => k));
                Assert.Equal("escuro", camada.Valores["tema"]);
                Assert.Equal(1, camada.MarcadasAusentes);
            }
            finally { Directory.Delete(pastaImport, true); }

            // Um pacote sem preferencias.cfg é recusado e não deixa pasta para trás.
            string vazio = Path.Combine(_pasta, "vazio.artemis");
            System.IO.Compression.ZipFile.CreateFromDirectory(Directory.CreateDirectory(Path.Combine(_pasta, "nada")).FullName, vazio);
            Assert.Throws<FileNotFoundException>(() => MainWindow._DesempacotarImport(vazio, out _, out _));
        }

        [Fact]
        public void Previa_em_disco_volta_pela_chave_e_some_ao_esquecer_a_familia()
        {
            // Gravar accepts these eleven bytes, while the two-byte array below is refused with
            // the reason "nao e PNG".
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
            ChavePreviaDisco c = CachePreviaDisco.Montar("Tag Ação", "Padrão", false, "fp1", "2025");
            Assert.True(CachePreviaDisco.Gravar(c, png, out _));
            Assert.False(CachePreviaDisco.Gravar(c, new byte[] { 1, 2 }, out string motivo));
            Assert.Equal("nao e PNG", motivo);

            // Reading with the same key returns the exact bytes written.
            Assert.Equal(png, CachePreviaDisco.PngDaChave(c, out _));
            // Com planos é outra chave, sem prévia; a mesma família com outro nome também não acha.
            Assert.Null(CachePreviaDisco.PngDaChave(CachePreviaDisco.ComPlanos(c, true), out motivo));
            // ComPlanos(c, true) gives a key with nothing stored, reported as "sem previa no
            // disco".
            Assert.Equal("sem previa no disco", motivo);

            // The lowercase "tag ação" still forgets one entry, so the family match ignores case;
            // afterwards the original key finds nothing.
            Assert.Equal(1, CachePreviaDisco.EsquecerFamilia("tag ação", "teste"));
            Assert.Null(CachePreviaDisco.PngDaChave(c, out _));
        }

        [Fact]
        public void Lista_a_familia_de_tag_de_tubo_com_seus_tipos_e_nao_a_de_modelo()
        {
            var doc = new Document();
            // Local helper that adds a family of the given category plus one symbol per type name.
            Family Familia(string nome, BuiltInCategory bic, params string[] tipos)
            {
                var fam = doc.Adicionar(new Family { Name = nome, FamilyCategory = Category.GetCategory(doc, bic) });
                foreach (string t in tipos)
                    doc.Adicionar(new FamilySymbol { Name = t, Family = fam, Category = fam.FamilyCategory });
                return fam;
            }
            // A pipe-fitting family that the list must leave out.
            Familia("Joelho", BuiltInCategory.OST_PipeFitting, "90");
            var tag = Familia("Tag Tubo", BuiltInCategory.OST_PipeTags, "Diâmetro", "Cota");

            var lista = ColetarFamiliasAction.Execute(doc);
            Assert.Equal("Tag Tubo", Assert.Single(lista).Nome);
            // Type names come back sorted ("Cota" before "Diâmetro"), and PrimeiroSimboloId equals
            // the first id the family reports.
            Assert.Equal(new[] { "Cota", "Diâmetro" }, lista[0].Tipos);
            Assert.Equal(tag.GetFamilySymbolIds().First(), lista[0].PrimeiroSimboloId);
        }
    }
}
