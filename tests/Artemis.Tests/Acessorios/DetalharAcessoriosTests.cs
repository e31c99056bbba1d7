/*
 * Runs the body of the Detalhar Acessórios command against an in-memory plan. The plan holds three
 * pipe accessories spaced 20 ft apart, a fixture that sits where one tag would go, and one
 * accessory that is already tagged. Settings written through ArtemisConfig pick the fallback tag
 * family, full density and one sigla rule, and the finally block resets them. The assertions check
 * that each untagged accessory gets one tag, that the rule's family beats the fallback, that the
 * existing tag keeps its head, and that the new head avoids the fixture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Artemis.Tests.Acessorios
{
    // O comando Detalhar Acessórios numa planta do documento em memória.
    [Collection("Sessao")]
    public class DetalharAcessoriosTests
    {
        /// <summary>
        /// Each accessory gets a 0.5 ft plan box centred on x and lying between 0.75 and 1.25 ft
        /// high, with a type id that points back to its symbol.
        /// </summary>
        private static FamilyInstance _Acessorio(Document doc, FamilySymbol sym, double x)
            => doc.Adicionar(new FamilyInstance { Name = sym.Family.Name, Symbol = sym, TipoId = sym.Id,
                Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeAccessory),
                Caixa = new BoundingBoxXYZ { Min = new XYZ(x - 0.25, -0.25, 0.75), Max = new XYZ(x + 0.25, 0.25, 1.25) } });

        /// <summary>
        /// Creates a family of the given category with one symbol named Padrao, which is the type
        /// name the sigla rule below asks for.
        /// </summary>
        private static FamilySymbol _Tipo(Document doc, string familia, BuiltInCategory cat)
        {
            var fam = doc.Adicionar(new Family { Name = familia, FamilyCategory = Category.GetCategory(doc, cat) });
            return doc.Adicionar(new FamilySymbol { Name = "Padrao", Family = fam, Category = Category.GetCategory(doc, cat) });
        }

        [Fact]
        public void Tagueia_com_a_familia_da_regra_fora_do_obstaculo_e_pula_o_ja_tagueado()
        {
            string nome = "Acessorios " + Guid.NewGuid().ToString("N");   // a memoria de reaplicacao e por documento
            var doc = new Document { Title = nome, PathName = nome + ".rvt" };
            doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo Hidráulico", Scale = 50 });
            doc.ActiveView = planta;
            var principal = _Tipo(doc, "DH_Tag_Acessorios", BuiltInCategory.OST_PipeAccessoryTags);
            _Tipo(doc, "Tag Registro", BuiltInCategory.OST_PipeAccessoryTags);
            var registro = _Acessorio(doc, _Tipo(doc, "Registro Gaveta", BuiltInCategory.OST_PipeAccessory), 0);
            var valvula = _Acessorio(doc, _Tipo(doc, "Valvula Retencao", BuiltInCategory.OST_PipeAccessory), 20);
            var jaTagueado = _Acessorio(doc, _Tipo(doc, "Valvula Esfera", BuiltInCategory.OST_PipeAccessory), 40);
            // Uma louça logo acima do registro, onde a tag iria sem ela.
            var louca = doc.Adicionar(new FamilyInstance { Name = "Lavatorio", Category = Category.GetCategory(doc, BuiltInCategory.OST_PlumbingFixtures),
                Caixa = new BoundingBoxXYZ { Min = new XYZ(-4, 0.4, 0), Max = new XYZ(4, 4, 2) } });
            using (var t = new Transaction(doc, "tag existente"))
            {
                t.Start();
                // Creates a pre-existing tag with its head at (40, 3, 1). A later assertion
                // requires that head to be unchanged.
                IndependentTag.Create(doc, principal.Id, planta.Id, new Reference(jaTagueado), true, TagOrientation.Horizontal, new XYZ(40, 3, 1));
                t.Commit();
            }
            // Regra de sigla: "Registro" no nome da família leva a Tag Registro.
            var regra = RegrasSigla.DeCondicaoAntiga(new CondicaoPeca { Nome = "Registros", TagFamiliaNome = "Tag Registro", TagTipoNome = "Padrao",
                Regras = new List<RegraPeca> { new RegraPeca { Parametro = "Nome da familia", Operador = "contem", Valor = "Registro" } } }, out _);
            // Turns the rule into key=value lines. Each line is split on its first '=' only, so a
            // value that itself contains '=' stays whole.
            var linhas = RegrasSigla.LinhasParaSalvar(new TabelaSiglas { Categoria = CategoriaSigla.Acessorio, Regras = new List<RegraSigla> { regra } });
            var chaves = linhas.Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            // This is the fallback tag family for accessories that no rule matches, which the
            // valvula assertion relies on.
            chaves["selfam_acessorio"] = "DH_Tag_Acessorios";
            chaves["poluicao_acessorio"] = "100";   // densidade cheia: todos os sem tag recebem a sua
            ArtemisConfig.GravarChaves(chaves);
            try
            {
                var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
                // Execute só envolve este corpo no escopo de escrita, cujo aviso final é uma janela WPF.
                var corpo = typeof(DetalharAcessorios.Detalhamento).GetMethod("_ExecuteComEscopo", BindingFlags.NonPublic | BindingFlags.Instance);
                // Reflection calls the non-public body directly, with an empty message and an
                // empty element set, and it must return Succeeded.
                Assert.Equal(Result.Succeeded, corpo.Invoke(new DetalharAcessorios.Detalhamento(), new object[] { dados, "", new ElementSet() }));

                var tags = doc.Elementos.OfType<IndependentTag>().ToList();
                IndependentTag TagDe(Element el) => tags.Single(tg => tg.GetTaggedLocalElementIds().Contains(el.Id));
                // There are three tags in all: the pre-existing one plus one new tag for each of
                // the two untagged accessories.
                Assert.Equal(3, tags.Count);
                Assert.Equal("Tag Registro", ((FamilySymbol)doc.GetElement(TagDe(registro).GetTypeId())).Family.Name);
                Assert.Equal("DH_Tag_Acessorios", ((FamilySymbol)doc.GetElement(TagDe(valvula).GetTypeId())).Family.Name);
                Assert.True(TagDe(jaTagueado).TagHeadPosition.IsAlmostEqualTo(new XYZ(40, 3, 1)));
                XYZ cabeca = TagDe(registro).TagHeadPosition;
                var caixa = louca.Caixa;
                // The registro's tag head must fall outside the fixture's plan box, which spans x
                // from -4 to 4 and y from 0.4 to 4 and covers the spot just above the registro.
                Assert.False(cabeca.X > caixa.Min.X && cabeca.X < caixa.Max.X && cabeca.Y > caixa.Min.Y && cabeca.Y < caixa.Max.Y, cabeca.ToString());
            }
            finally
            {
                // Writes null for every key set above, so no value from this test is left for the
                // other tests.
                ArtemisConfig.GravarChaves(chaves.ToDictionary(kv => kv.Key, kv => (string)null));
            }
        }
    }
}
