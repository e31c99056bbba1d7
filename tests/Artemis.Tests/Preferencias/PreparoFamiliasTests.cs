/*
 * Runs family preparation on an in-memory document, with a user copy of one family in a temp
 * XDG_CONFIG_HOME and none of the factory families. PreparoFamilias.GarantirPronto loads the user
 * family but ends in Erro because a factory family is skipped.
 * CarregarFamiliasPadraoAction.Execute then reloads without duplicating the family already in the
 * document. The variable is restored and the temp folder removed in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.Shared;
using Autodesk.Revit.DB;
using Xunit;

namespace Artemis.Tests.Preferencias
{
    // Carregar as famílias do padrão (CarregarFamiliasPadraoAction → PreparoFamilias) no documento em memória.
    [Collection("Sessao")]
    public class PreparoFamiliasTests
    {
        [Fact]
        public void Carrega_a_copia_do_usuario_e_fica_em_erro_sem_as_de_fabrica()
        {
            string antes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string pasta = Path.Combine(Path.GetTempPath(), "prep_" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", pasta);
            try
            {
                // User copies go in the "Usuario" subfolder for version 2025 under PastaFamilias.
                string usuario = Path.Combine(PreparoFamilias.PastaFamilias, "Usuario", "2025");
                Directory.CreateDirectory(usuario);
                // UTF-16 text with a format line and two type lines; the asserts below expect a
                // family "Minha Tag" with types "Padrao" and "Grande".
                File.WriteAllText(Path.Combine(usuario, "Minha Tag.rfa"), "Format: 2025\nTipo: Padrao\nTipo: Grande\n", Encoding.Unicode);
                var doc = new Document();

                // Returns false even though the user family loads, since the column family is
                // missing and shows up in UltimasPuladas.
                Assert.False(PreparoFamilias.GarantirPronto(doc, new[] { "Minha Tag" }));
                var fam = doc.Elementos.OfType<Family>().Single();
                Assert.Equal("Minha Tag", fam.Name);
                Assert.Equal(new[] { "Grande", "Padrao" }, fam.GetFamilySymbolIds().Select(id => doc.GetElement(id).Name).OrderBy(n => n));
                Assert.Contains(PreparoFamiliasRegra.NOME_FAMILIA_COLUNA, CarregarFamiliasPadraoAction.UltimasPuladas);
                Assert.Equal(EstadoPreparo.Erro, PreparoFamilias.Estado(doc));

                // O erro fica preso na mesma chamada; o recarregar invalida e prepara de novo, sem duplicar.
                Assert.False(PreparoFamilias.GarantirPronto(doc, new[] { "Minha Tag" }));
                // Execute leaves exactly one family and writes a diagnostic line mentioning
                // "presentes".
                CarregarFamiliasPadraoAction.Execute(doc);
                Assert.Single(doc.Elementos.OfType<Family>());
                Assert.Contains("presentes", CarregarFamiliasPadraoAction.UltimaLinhaDiagnostico);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", antes);
                try { Directory.Delete(pasta, true); } catch { }
            }
        }
    }
}
