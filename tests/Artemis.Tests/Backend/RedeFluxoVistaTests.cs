/*
 * Tests flow direction on hand-built plumbing models. Each element is added with AddElem and then
 * its connectors with AddCon. Each connector lists the element ids and connector indexes it joins,
 * and every link is given from both sides. SentidoDoProjeto.Resolver resolves the whole model,
 * RedeFluxoVista.Resolver works from one element, and ConferenciaSetas.RodarV2 checks arrows
 * against a resolved table.
 */
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class RedeFluxoVistaTests
    {
        // Reservatorio -> P1 -> bomba (entra 1, sai 2) -> P2 (prumada) -> te -> P3 -> pia, te -> P4 -> chuveiro.
        private static RedeFluxoVista.Modelo Rede()
        {
            var m = new RedeFluxoVista.Modelo();
            // Category ids are cast to long and used as AddElem's second argument. The pipes 11 to
            // 14 pass 0 there and true in the fourth argument.
            long fix = (long)BuiltInCategory.OST_PlumbingFixtures, eq = (long)BuiltInCategory.OST_MechanicalEquipment;
            m.AddElem(1, fix, "", false, 0, 0, 0).Reservatorio = true;
            // The three numbers after the connector index are its position. Each pipe's ends line
            // up with the connectors it joins, for example pipe 11 from (0,0,10) to (5,0,10).
            m.AddCon(1, 0, 0, 0, 10, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 11 }, new[] { 0 });
            m.AddElem(11, 0, "", true, 5, 0, 0);
            m.AddCon(11, 0, 0, 0, 10, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 1 }, new[] { 0 });
            m.AddCon(11, 1, 5, 0, 10, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 2 }, new[] { 0 });
            var bomba = m.AddElem(2, eq, "", false, 0, 0, 0); bomba.Bomba = true;
            var cin = m.AddCon(2, 0, 5, 0, 10, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 11 }, new[] { 1 });
            var cout = m.AddCon(2, 1, 6, 0, 0, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 12 }, new[] { 0 });
            // The pump's inlet and outlet flows are set and marked as read, giving in 1 and out 2
            // as in the route above.
            cin.Fluxo = 1; cin.FluxoLido = true; cout.Fluxo = 2; cout.FluxoLido = true;
            m.AddElem(12, 0, "", true, 0, 0, 6);
            m.AddCon(12, 0, 6, 0, 0, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 2 }, new[] { 1 });
            m.AddCon(12, 1, 6, 0, 6, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 3 }, new[] { 0 });
            m.AddElem(3, 0, "Tee", false, 0, 0, 0);
            m.AddCon(3, 0, 6, 0, 6, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 12 }, new[] { 1 });
            m.AddCon(3, 1, 7, 0, 6, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 13 }, new[] { 0 });
            m.AddCon(3, 2, 5, 0, 6, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 14 }, new[] { 0 });
            m.AddElem(13, 0, "", true, 3, 0, 0);
            m.AddCon(13, 0, 7, 0, 6, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 3 }, new[] { 1 });
            m.AddCon(13, 1, 10, 0, 6, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 4 }, new[] { 0 });
            m.AddElem(14, 0, "", true, -3, 0, 0);
            m.AddCon(14, 0, 5, 0, 6, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 3 }, new[] { 2 });
            m.AddCon(14, 1, 2, 0, 6, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 5 }, new[] { 0 });
            m.AddElem(4, fix, "", false, 0, 0, 0);
            m.AddCon(4, 0, 10, 0, 6, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 13 }, new[] { 1 });
            m.AddElem(5, fix, "", false, 0, 0, 0);
            m.AddCon(5, 0, 2, 0, 6, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 14 }, new[] { 1 });
            return m;
        }

        [Fact]
        public void Resolver_leva_a_agua_das_fontes_aos_aparelhos_em_cada_tubo()
        {
            var m = Rede();
            var T = SentidoDoProjeto.Resolver(m, new RedeFluxoVista.Regra());
            Assert.Null(T.Erro);
            // Cada tubo entra pela ponta voltada para a fonte: P1 pelo reservatorio, P2 pela bomba, os ramais pelo te.
            Assert.Equal(0, T.Montante[11].Chave);
            Assert.Equal(0, T.Montante[12].Chave);
            Assert.Equal(0, T.Montante[13].Chave);
            Assert.Equal(0, T.Montante[14].Chave);
            Assert.Equal(0, T.Montante[3].Chave);
            // Four pipes get a direction, all in the one network that has a source.
            Assert.Equal(4, T.TubosComSentido);
            Assert.Equal(1, T.RedesComEntrada);
            Assert.Equal(0, T.RedesSemEntrada);
            // P2 is the only pipe whose run from connector to connector goes along Z, from z 0 to
            // z 6.
            Assert.True(m.Elems[12].Vertical);
            // Classe was never set by the test, so Fria comes from the resolution.
            Assert.Equal((int)RedeFluxoVista.ClasseAgua.Fria, m.Elems[13].Classe);
        }

        [Fact]
        public void Rede_solta_sem_fonte_nem_borda_fica_sem_sentido()
        {
            var m = new RedeFluxoVista.Modelo();
            // Two pipes joined end to end. Their outer connectors link to nothing and no element
            // is a source, so no direction can be set.
            m.AddElem(21, 0, "", true, 3, 0, 0);
            m.AddCon(21, 0, 0, 0, 0, 0, 0, 0, false, "", "", true, null, null);
            m.AddCon(21, 1, 3, 0, 0, 0, 0, 0, false, "", "", true, new long[] { 22 }, new[] { 0 });
            m.AddElem(22, 0, "", true, 3, 0, 0);
            m.AddCon(22, 0, 3, 0, 0, 0, 0, 0, false, "", "", true, new long[] { 21 }, new[] { 1 });
            m.AddCon(22, 1, 6, 0, 0, 0, 0, 0, false, "", "", true, null, null);
            var T = SentidoDoProjeto.Resolver(m, new RedeFluxoVista.Regra());
            Assert.Empty(T.Montante);
            Assert.Equal(1, T.RedesSemEntrada);
            // Desfecho keys the reason by element id.
            Assert.Equal("rede sem entrada", T.Desfecho[21]);
        }

        [Fact]
        public void Duas_bordas_ficam_em_duvida_e_o_desempate_entra_pela_mais_alta()
        {
            var m = new RedeFluxoVista.Modelo();
            // A single pipe with connectors at z 0 and z 5, linked to ids 98 and 99, which are not
            // in the model. This makes both ends borders.
            m.AddElem(31, 0, "", true, 0, 0, 5);
            var baixo = m.AddCon(31, 0, 0, 0, 0, 0, 0, 0, false, "", "", false, new long[] { 99 }, new[] { 0 });
            var alto = m.AddCon(31, 1, 0, 0, 5, 0, 0, 0, false, "", "", false, new long[] { 98 }, new[] { 0 });
            // Preparar runs before RedeFluxoVista.Resolver here. The SentidoDoProjeto tests do not
            // call it.
            m.Preparar(true);
            var R = RedeFluxoVista.Resolver(m, 31, new RedeFluxoVista.Regra());
            Assert.Equal(2, R.BordasEmDuvida.Count);
            // With the default tiebreak, the higher end (z 5) becomes the upstream end, and
            // Passada records 2 for the pipe.
            Assert.Same(alto, R.Montante[31]);
            Assert.Equal(2, R.Passada[31]);
            var semDesempate = RedeFluxoVista.Resolver(m, 31, new RedeFluxoVista.Regra { Desempate = false });
            // Without the tiebreak no end is chosen, and ForaDaBorda maps the low connector to the
            // outside id 99.
            Assert.Empty(semDesempate.Montante);
            Assert.Equal(new long[] { 99 }, semDesempate.ForaDaBorda[baixo]);
        }

        [Fact]
        public void Conferencia_de_setas_cala_a_juncao_com_ponta_solta()
        {
            // Joelho (classe 1) com um conector solto e o outro no tubo P1, que sai dele.
            var m = new RedeFluxoVista.Modelo();
            // Classe 1 is set on the elbow. Its connector 0 links to nothing, and connector 1 is
            // shared with pipe 11's connector 0.
            m.AddElem(3, 0, "Elbow", false, 0, 0, 0).Classe = 1;
            m.AddCon(3, 0, -1, 0, 0, 0, 0, 0, false, "AF", "DomesticColdWater", true, null, null);
            m.AddCon(3, 1, 0, 0, 0, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 11 }, new[] { 0 });
            m.AddElem(11, 0, "", true, 5, 0, 0);
            m.AddCon(11, 0, 0, 0, 0, 0, 0, 0, false, "AF", "DomesticColdWater", true, new long[] { 3 }, new[] { 1 });
            m.AddCon(11, 1, 5, 0, 0, 0, 0, 0, false, "AF", "DomesticColdWater", true, null, null);
            // Both side tables say pipe 11 is entered at end 0, the end on the elbow, and pontas
            // gives that pipe's two end points.
            var lado = new Dictionary<long, int> { { 11, 0 } };
            var ladoFis = new Dictionary<long, int> { { 11, 0 } };
            var pontas = new Dictionary<long, double[][]> { { 11, new[] { new double[] { 0, 0, 0 }, new double[] { 5, 0, 0 } } } };
            var juncoes = new[] { new ConferenciaSetas.Juncao { Id = 3, Conectores = 2 } };

            // The table carries only the model, with no resolved upstream entries.
            var saida = ConferenciaSetas.RodarV2(juncoes, lado, ladoFis, pontas,
                new SentidoDoProjeto.Tabela { Modelo = m }, new RedeFluxoVista.Regra());

            // The elbow with a loose connector raises no accusation, no warning and no review
            // item.
            Assert.Equal(0, saida.Acusados);
            Assert.Equal(0, saida.Avisos);
            Assert.Empty(saida.ParaRevisao);
        }
    }
}
