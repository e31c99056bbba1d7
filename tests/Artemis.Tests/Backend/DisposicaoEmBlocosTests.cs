using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class DisposicaoEmBlocosTests
    {
        // Tres pontas a 1 pe uma da outra, tags de 1 x 0,3 pe; 1 mm de folha = 1/304,8 pe (escala 1).
        private static List<ElemBloco> _Grupo() => new List<ElemBloco>
        {
            new ElemBloco { Id = 1, Au = 0, Av = 0, W = 1, H = 0.3 },
            new ElemBloco { Id = 2, Au = 0, Av = 1, W = 1, H = 0.3 },
            new ElemBloco { Id = 3, Au = 0, Av = 2, W = 1, H = 0.3 },
        };

        private static ParamBlocos _Param() => new ParamBlocos
        {
            FtPorMm = 0.05, RaioGrupoMm = 30, Familias = new List<string> { "coluna" }, AfastamentoMm = 4
        };

        [Fact]
        public void O_grupo_sai_num_bloco_em_coluna_do_lado_livre_e_um_isolado_fica_para_o_motor()
        {
            var elems = _Grupo();
            elems.Add(new ElemBloco { Id = 9, Au = 100, Av = 100, W = 1, H = 0.3 });
            var res = DisposicaoEmBlocos.Resolver(elems, new List<ObstBloco>(), null, _Param());
            var bloco = Assert.Single(res.Blocos);
            Assert.Equal(new[] { 0, 1, 2 }, bloco.Slots.Select(s => s.Elem).OrderBy(i => i));
            Assert.Equal(3, res.Colocadas);
            Assert.Equal(1, res.TamGrupos[1]);
            // em coluna, as cabecas uma sobre a outra, na ordem das pontas
            Assert.True(bloco.Slots.Select(s => s.Hu).Distinct().Count() == 1);
            Assert.Equal(bloco.Slots.OrderByDescending(s => s.Tv).Select(s => s.Elem), bloco.Slots.OrderByDescending(s => s.Hv).Select(s => s.Elem));

            // uma anotacao dura a direita do grupo manda a coluna para a esquerda
            var duro = new ObstBloco { cU = 2.5, cV = 1, hU = 2, hV = 3, Duro = true };
            var res2 = DisposicaoEmBlocos.Resolver(_Grupo(), new List<ObstBloco> { duro }, null, _Param());
            var bloco2 = Assert.Single(res2.Blocos);
            Assert.True(bloco2.Espelho);
            Assert.All(bloco2.Slots, s => Assert.True(s.Hu < 0));

            // fechado dos dois lados: nenhum bloco, todas voltam para o motor
            var esq = new ObstBloco { cU = -2.5, cV = 1, hU = 2, hV = 3, Duro = true };
            var res3 = DisposicaoEmBlocos.Resolver(_Grupo(), new List<ObstBloco> { duro, esq }, null, _Param());
            Assert.Empty(res3.Blocos);
            Assert.True(res3.RejCabeca > 0);
        }
    }
}
