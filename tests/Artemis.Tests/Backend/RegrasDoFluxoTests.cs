/*
 * Tests four scoring rules on direct inputs. NotaDaFonte adds up points for a candidate source.
 * FluxoGravidade checks names and slopes and decides whether a small network drains by gravity.
 * ClasseDaAguaPorNota fixes a water class only from hints that agree.
 */
using Artemis.BackEnd.Detalhamento;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class RegrasDoFluxoTests
    {
        [Fact]
        public void Nota_da_fonte_soma_prumada_corte_e_andar()
        {
            // A vertical riser of 1.6 m, cut at the top, walked, with one source, scores 8 with
            // Estado 2. The doubtful record gives Estado 1 and the ring gives -1.
            var fonte = NotaDaFonte.Calcular(new NotaDaFonte.Registro { Vertical = true, ExtensaoEixoM = 1.6, Corte = NotaDaFonte.CORTE_TOPO, Andou = true, ContFontes = 1 });
            Assert.Equal(8, fonte.Total);
            Assert.Equal(2, fonte.Estado);
            var duvida = NotaDaFonte.Calcular(new NotaDaFonte.Registro { Corte = NotaDaFonte.CORTE_TOPO, SegueEmLinha = true, TabelaDiz = 1 });
            Assert.Equal(1, duvida.Estado);
            var anel = NotaDaFonte.Calcular(new NotaDaFonte.Registro { Vertical = true, ExtensaoEixoM = 2, Corte = NotaDaFonte.CORTE_BASE, TerminaEmAnel = true });
            Assert.Equal(-1, anel.Estado);
            var consumo = NotaDaFonte.Calcular(new NotaDaFonte.Registro { Vertical = true, ExtensaoEixoM = 1.5, Corte = NotaDaFonte.CORTE_TOPO, Andou = true, ContConsumos = 2 });
            // A 1.5 m riser with no source count and two consumptions drops the total from 8 to 2.
            Assert.Equal(2, consumo.Total);
        }

        [Fact]
        public void Gravidade_reconhece_nome_de_esgoto_e_inclinacao_de_projeto()
        {
            Assert.True(FluxoGravidade.NomeDeEsgoto("Água de Sabão"));
            Assert.True(FluxoGravidade.NomeDeEsgoto("ESGOTO primário"));
            Assert.False(FluxoGravidade.NomeDeEsgoto("Água Fria"));
            // Read as ratios, 10 over 1000 (1%) and -20.4 over 1000 (about 2%, sign aside) pass.
            // 15 over 1000 (1.5%) fails. 1.5 over 150 is also 1% and still fails, so the first
            // argument counts on its own.
            Assert.True(FluxoGravidade.InclinacaoDeProjeto(1000, 10));
            Assert.True(FluxoGravidade.InclinacaoDeProjeto(1000, -20.4));
            Assert.False(FluxoGravidade.InclinacaoDeProjeto(1000, 15));
            Assert.False(FluxoGravidade.InclinacaoDeProjeto(150, 1.5));
        }

        [Fact]
        public void Gravidade_decide_rede_de_esgoto_inclinada_e_entra_pela_ponta_alta()
        {
            // Pia (saida de esgoto) -> tubo a 1% -> tubo a 1%; medidas em mm.
            var pia = new FluxoGravidade.Elem { Id = 1, Tipo = FluxoGravidade.PECA, Bb = new double[] { -100, -100, 400, 100, 100, 900 } };
            // Only the sink connector has Dir "Out". All connectors share the class Sanitary.
            pia.Cons.Add(new FluxoGravidade.Con { X = 0, Y = 0, Z = 500, R = 20, Dir = "Out", Cl = "Sanitary", Refs = new long[] { 2 } });
            // t1 drops 10 mm over 1000 and t2 drops 20 mm over 2000, both 1%. t2's far connector
            // has no Refs, so it is an open end.
            var t1 = new FluxoGravidade.Elem { Id = 2, Tipo = FluxoGravidade.TUBO, P0 = new double[] { 0, 0, 500 }, P1 = new double[] { 1000, 0, 490 } };
            t1.Cons.Add(new FluxoGravidade.Con { X = 0, Y = 0, Z = 500, R = 20, Cl = "Sanitary", Refs = new long[] { 1 } });
            t1.Cons.Add(new FluxoGravidade.Con { X = 1000, Y = 0, Z = 490, R = 20, Cl = "Sanitary", Refs = new long[] { 3 } });
            var t2 = new FluxoGravidade.Elem { Id = 3, Tipo = FluxoGravidade.TUBO, P0 = new double[] { 1000, 0, 490 }, P1 = new double[] { 3000, 0, 470 } };
            t2.Cons.Add(new FluxoGravidade.Con { X = 1000, Y = 0, Z = 490, R = 20, Cl = "Sanitary", Refs = new long[] { 2 } });
            t2.Cons.Add(new FluxoGravidade.Con { X = 3000, Y = 0, Z = 470, R = 20, Cl = "Sanitary" });
            var s = FluxoGravidade.Calcular(new System.Collections.Generic.List<FluxoGravidade.Elem> { pia, t1, t2 });
            Assert.Null(s.Erro);
            Assert.Equal(1, s.RedesGravidade + s.RedesIncerto + s.RedesNao);
            Assert.Equal(1, s.RedesGravidade);
            Assert.Equal(2, s.TubosNaGravidade);
            // Entra[3] = 0: t2 is entered at connector 0, its high end at z 490.
            Assert.Equal(0, s.Entra[3]);
        }

        [Fact]
        public void Classe_da_agua_so_fixa_com_nota_minima_e_margem()
        {
            string det;
            // Hot water in both the name and the system type agree, giving 2. The name "AF"
            // against a hot-water type gives 0, no class. A recirculation name with connector
            // class 2 gives 3.
            Assert.Equal(2, ClasseDaAguaPorNota.Classificar(new ClasseDaAguaPorNota.Indicios { Sistema = "Água Quente", TipoSistema = "DomesticHotWater" }, out det));
            Assert.Equal(0, ClasseDaAguaPorNota.Classificar(new ClasseDaAguaPorNota.Indicios { Sistema = "AF", TipoSistema = "DomesticHotWater" }, out det));
            Assert.Equal(3, ClasseDaAguaPorNota.Classificar(new ClasseDaAguaPorNota.Indicios { Sistema = "agua quente recirculacao", ClasseConector = 2 }, out det));
        }
    }
}
