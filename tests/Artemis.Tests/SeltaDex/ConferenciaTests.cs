/*
 * Tests the tag check that finds which host parameter a tag's label shows and writes the expected
 * values into it. _Modelo builds pipe fittings tagged with a tag type whose label is "Observação".
 * _Conferir wraps AlvoParametroTag.Conferir in a transaction and returns its write count. The
 * cases cover writing into the found field and skipping writes outside a transaction or when the
 * tag already shows the expected text.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SeltaDex;
using Xunit;

namespace Artemis.Tests.SeltaDex
{
    public class ConferenciaTests
    {
        /// <summary>Conexões marcadas por uma família de tag cujo rótulo mostra "Observação".</summary>
        private static (Document, List<ParTagHospedeiro>) _Modelo(params (string marca, string obs, string esperado)[] pecas)
        {
            var doc = new Document();
            var vista = doc.Adicionar(new ViewPlan { Name = "Térreo" });
            var familia = doc.Adicionar(new Family { Name = "Tag Conexão" });
            var simbolo = doc.Adicionar(new FamilySymbol { Name = "Padrão", Family = familia, Rotulo = "Observação" });
            var pares = new List<ParTagHospedeiro>();
            using (var t = new Transaction(doc, "tags"))
            {
                t.Start();
                // Each tuple becomes one fitting with a Marca value, an Observação value and the
                // text the tag should show.
                foreach (var (marca, obs, esperado) in pecas)
                {
                    var peca = doc.Adicionar(new FamilyInstance { Name = "Joelho", Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeFitting) });
                    peca.DefinirParametro("Marca", StorageType.String).Set(marca);
                    var p = peca.DefinirParametro("Observação", StorageType.String);
                    // A null obs leaves Observação unset, so that tag starts out showing nothing.
                    if (obs != null) p.Set(obs);
                    // The tag references the fitting, so its text comes from the fitting's
                    // parameter named in the label.
                    var tag = IndependentTag.Create(doc, simbolo.Id, vista.Id, new Reference(peca), false, TagOrientation.Horizontal, XYZ.Zero);
                    pares.Add(new ParTagHospedeiro { Tag = tag, Hospedeiro = peca, ValorEsperado = esperado });
                }
                t.Commit();
            }
            return (doc, pares);
        }

        private static int _Conferir(Document doc, List<ParTagHospedeiro> pares, List<string> log)
        {
            using (var t = new Transaction(doc, "conferir"))
            {
                t.Start();
                // Passing log.Add collects the messages, which the first test prints if its assert
                // fails.
                int n = AlvoParametroTag.Conferir(doc, pares, "teste", log.Add);
                t.Commit();
                return n;
            }
        }

        [Fact]
        public void Conferir_descobre_o_campo_que_a_tag_mostra_e_grava_os_valores_nele()
        {
            var (doc, pares) = _Modelo(("abc", null, "G01"), ("def", null, "G02"));
            var log = new List<string>();

            int n = _Conferir(doc, pares, log);

            Assert.True(n == 1, string.Join("\n", log));   // a amostra foi gravada na prova; a outra, no preenchimento
            Assert.Equal(new[] { "G01", "G02" }, pares.Select(p => p.Tag.TagText));
            // Marca keeps its values, so the expected text went only into the field the tag shows.
            Assert.Equal(new[] { "abc", "def" }, pares.Select(p => p.Hospedeiro.LookupParameter("Marca").AsString()));
        }

        [Fact]
        public void Conferir_nao_grava_fora_de_transacao_nem_quando_a_tag_ja_mostra()
        {
            var (doc, pares) = _Modelo(("abc", "G01", "G02"));
            var log = new List<string>();
            // With no transaction started, the expected count is zero and the tag still shows G01,
            // not G02.
            Assert.Equal(0, AlvoParametroTag.Conferir(doc, pares, "teste", log.Add));
            Assert.Equal("G01", pares[0].Tag.TagText);

            // Once the expected value equals what the tag shows, even a run inside a transaction
            // writes nothing.
            pares[0].ValorEsperado = "G01";
            Assert.Equal(0, _Conferir(doc, pares, log));
            Assert.Equal("G01", pares[0].Tag.TagText);
        }
    }
}
