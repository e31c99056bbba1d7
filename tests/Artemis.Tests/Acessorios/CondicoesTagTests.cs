/*
 * Exercises the piece-condition evaluator. PrimeiraQueCasa looks at a pipe accessory's family name
 * and its Diametro parameter, stored in feet, and returns the first condition in list order whose
 * rules match, or null. The helpers build a fresh document holding one piece, and build conditions
 * and rules from plain strings, with "E" as the default connector and no unit.
 */
using System.Collections.Generic;
using Artemis.FrontEnd.Familias.TagPeca;
using Autodesk.Revit.DB;
using DetalharPecasHidrossanitarias;
using Xunit;

namespace Artemis.Tests.Acessorios
{
    public class CondicoesTagTests
    {
        private static FamilyInstance _Peca(string familia, double diametroFt)
        {
            var doc = new Document();
            var fam = doc.Adicionar(new Family { Name = familia });
            var sym = doc.Adicionar(new FamilySymbol { Name = "Padrão", Family = fam });
            var peca = doc.Adicionar(new FamilyInstance { Symbol = sym, Category = Category.GetCategory(doc, BuiltInCategory.OST_PipeAccessory) });
            // Diametro is written as a double in feet, so every rule that carries a unit has to be
            // converted before it is compared against it.
            peca.DefinirParametro("Diametro", StorageType.Double).Set(diametroFt);
            return peca;
        }

        private static CondicaoPeca _Cond(string nome, string tagFamilia, params RegraPeca[] regras)
            => new CondicaoPeca { Nome = nome, TagFamiliaNome = tagFamilia, Regras = new List<RegraPeca>(regras) };

        private static RegraPeca _Regra(string par, string op, string valor, string conector = "E", string unidade = "")
            => new RegraPeca { Parametro = par, Operador = op, Valor = valor, Conector = conector, Unidade = unidade };

        [Fact]
        public void A_primeira_condicao_que_casa_escolhe_a_tag_com_regras_da_esquerda_para_a_direita()
        {
            // 50 / 304.8 ft is 50 mm, because one foot is 304.8 mm.
            var peca = _Peca("Registro Gaveta", 50 / 304.8);
            // This condition matches on the family name but has an empty tag family, and the first
            // assertion expects it to be passed over.
            var semAncora = _Cond("sem ancora", "", _Regra("Nome da familia", "contem", "registro"));
            // (verdadeiro OU falso) E falso = falso: o E nao tem precedencia sobre o OU
            var dobra = _Cond("dobra", "Tag A", _Regra("Nome da familia", "contem", "gaveta"),
                _Regra("Nome da familia", "contem", "valvula", "OU"), _Regra("Diametro", "maior que", "75", "E", "mm"));
            // 50 mm equals 50 mm, so this is the first eligible condition that matches.
            var numerica = _Cond("50 mm", "Tag B", _Regra("Diametro", "e igual a", "50", "E", "mm"));
            // Uppercase REGISTRO against "Registro Gaveta" still matches, as the second assertion
            // shows, so "contem" ignores case.
            var geral = _Cond("geral", "Tag C", _Regra("Nome da familia", "contem", "REGISTRO"));

            var escolhida = AvaliadorCondicoesPeca.PrimeiraQueCasa(peca, new[] { semAncora, dobra, numerica, geral });

            Assert.Same(numerica, escolhida);
            Assert.Same(geral, AvaliadorCondicoesPeca.PrimeiraQueCasa(peca, new[] { geral, numerica }));
            // 1,5 m is 1500 mm, far above 50 mm, so nothing matches and the result is null.
            Assert.Null(AvaliadorCondicoesPeca.PrimeiraQueCasa(peca, new[] { _Cond("1,5 m", "Tag D", _Regra("Diametro", "maior ou igual", "1,5", "E", "m")) }));
        }

        [Fact]
        public void O_valor_com_virgula_decimal_e_lido_como_decimal()
        {
            // 50 mm e maior que 4,5 cm (45 mm), nao que 45 cm.
            var peca = _Peca("Registro Gaveta", 50 / 304.8);
            var cond = _Cond("acima de 4,5 cm", "Tag E", _Regra("Diametro", "maior que", "4,5", "E", "cm"));
            Assert.Same(cond, AvaliadorCondicoesPeca.PrimeiraQueCasa(peca, new[] { cond }));
        }
    }
}
