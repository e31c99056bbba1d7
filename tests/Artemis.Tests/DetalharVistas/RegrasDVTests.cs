/*
 * Exercises the Detalhar Vistas helper rules without a Revit document: reading and writing density
 * regions, the per-view plan of levels and layouts, listing family files inside a zipped layout
 * package, and the preview scheduler driven by an injected clock.
 */
using System.Collections.Generic;
using Artemis.FrontEnd.DetalharVistasFE;
using Xunit;

namespace Artemis.Tests.DetalharVistas
{
    // Regras puras dos ajudantes do Detalhar Vistas.
    public class RegrasDVTests
    {
        [Fact]
        public void Regioes_de_densidade_ida_e_volta_normalizam_cantos_e_limitam_a_densidade()
        {
            // Entries are split on ';'. The first has its corners reversed and a density of 150;
            // "lixo" and the three-field entry are dropped, which leaves 2.
            var lidas = RegiaoDensidade.Ler("5,8,1,2,150;0.5,0.25,1.5,2,30;lixo;1,2,3");
            Assert.Equal(2, lidas.Count);
            // Reading orders the corners so that X0 < X1 and Y0 < Y1, and caps a density of 150 at
            // 100.
            Assert.Equal((1.0, 2.0, 5.0, 8.0, 100), (lidas[0].X0, lidas[0].Y0, lidas[0].X1, lidas[0].Y1, lidas[0].Densidade));
            lidas.Add(new RegiaoDensidade { X0 = 0.123456, Densidade = 5 });
            // Serializar writes four decimals with a '.' separator, so 0.123456 becomes 0.1235;
            // fields left unset come out as 0.
            Assert.Equal("1,2,5,8,100;0.5,0.25,1.5,2,30;0.1235,0,0,0,5", RegiaoDensidade.Serializar(lidas));
            // The density 5 written above reads back as 10, so Ler applies a lower limit that
            // Serializar does not.
            Assert.Equal(10, RegiaoDensidade.Ler(RegiaoDensidade.Serializar(lidas))[2].Densidade);
            Assert.Empty(RegiaoDensidade.Ler(""));
        }

        [Fact]
        public void Plano_por_vista_nivel_clampado_sem_entradas_vazias_e_layouts_por_camada()
        {
            var plano = new PlanoPorVista();
            var a = LayoutDaVista.DeArquivo("/lay/A.artemis");
            // A level of 130 for view 1 is stored and later read back clamped to 100.
            plano.DefinirNivel(1, 130);
            plano.DefinirLayout(2, a);
            // This path differs from layout a only in letter case, and LayoutsDistintos counts the
            // two as one.
            plano.DefinirLayout(3, LayoutDaVista.DeArquivo("/lay/a.ARTEMIS"));
            plano.DefinirNivel(4, 20);
            plano.DefinirNivel(4, null);   // volta ao global: a vista sai do plano

            Assert.Equal(100, plano.NivelEfetivo(1, 40));
            // View 2 has a layout but no level of its own, so the global value -5 is used and
            // clamped to 0.
            Assert.Equal(0, plano.NivelEfetivo(2, -5));
            // View 4 no longer appears because its level was reset to null.
            Assert.Equal(new long[] { 1, 2, 3 }, plano.Ids());
            Assert.Single(plano.LayoutsDistintos());
            // The predicate is true for neither path, so both views that have a layout file are
            // reported.
            Assert.Equal(new long[] { 2, 3 }, plano.VistasComArquivoAusente(f => f.EndsWith("x")));
            // SoDe keeps only the listed ids that are in the plan, and view 4 is not in it.
            Assert.Equal(new long[] { 2 }, plano.SoDe(new long[] { 2, 4 }).Ids());
            Assert.Contains("Velocidade x qualidade desta vista", plano.Dica(1, 50));
            // A view outside the plan gets an empty hint.
            Assert.Equal("", plano.Dica(4, 50));
        }

        [Fact]
        public void Pacote_gravado_com_barra_invertida_lista_as_familias_de_familias()
        {
            string pacote = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pacote_" + System.Guid.NewGuid().ToString("N") + ".artemis");
            try
            {
                using (var zip = System.IO.Compression.ZipFile.Open(pacote, System.IO.Compression.ZipArchiveMode.Create))
                {
                    zip.CreateEntry("preferencias.cfg");
                    // The entry names use backslashes, and only the entry under "familias" is
                    // expected among the values.
                    zip.CreateEntry("familias\\Tag Tubo.rfa");
                    zip.CreateEntry("outra\\Solta.rfa");
                }
                var rfas = PacoteDoLayout.RfasNoPacote(pacote);
                Assert.Equal(new[] { "familias\\Tag Tubo.rfa" }, rfas.Values);   // a de outra pasta fica fora
            }
            finally { System.IO.File.Delete(pacote); }
        }

        [Fact]
        public void Agenda_de_previas_urgente_fura_a_fila_e_o_fundo_espera_o_quieto_e_o_descanso()
        {
            long agora = 1000;
            // The scheduler reads time only through this lambda, so each reassignment of agora
            // moves its clock.
            var agenda = new AgendaPreviasDV(() => agora);
            agenda.DefinirOrdem(new long[] { 10, 20, 30, 40 }, new long[] { 10, 20, 30, 40 });

            // Recém-aberta: o fundo espera a janela ficar quieta.
            var d = agenda.Proxima(true, false, false, true);
            // At time 1000 with nothing urgent, it returns Id -1 together with a wait of 1500 ms
            // and the reason "quieto".
            Assert.Equal((-1L, 1500L, "quieto"), (d.Id, d.EsperarMs, d.Porque));

            // O urgente passa já, mesmo com o palco na tela; nada pinta em transição.
            agenda.PedirUrgente(30);
            // With the second argument true, the result is "transicao" even while 30 is queued as
            // urgent.
            Assert.Equal("transicao", agenda.Proxima(true, true, false, true).Porque);
            // The urgent id 30 comes out even though the third argument is true, which blocks
            // ordinary items in the next call ("palco").
            d = agenda.Proxima(true, false, true, true);
            Assert.Equal((30L, true), (d.Id, d.Urgente));
            Assert.Equal("palco", agenda.Proxima(true, false, true, true).Porque);

            // Quieto: a mais perto do centro (30), a de depois antes da de antes.
            agora = 2600;
            // With 30 already taken, the next pick is 40, just after the centre, and then 20, just
            // before it.
            Assert.Equal(40L, agenda.Proxima(true, false, false, true).Id);
            // When the fourth argument is false, the scheduler only looks at the next item and
            // leaves it queued, so 20 is returned again by the next call.
            Assert.Equal(20L, agenda.Proxima(true, false, false, false).Id);   // só a pergunta: não retira
            Assert.Equal(20L, agenda.Proxima(true, false, false, true).Id);

            // Fatia pesada de fundo: descanso pelo mesmo tempo que levou.
            agenda.Terminou(false, 500);
            // A background slice reported as taking 500 ms gives a rest of exactly 500 ms.
            d = agenda.Proxima(true, false, false, true);
            Assert.Equal((500L, "descanso"), (d.EsperarMs, d.Porque));

            // Lista fechada: só as esperadas pintam.
            agora = 4000;
            // With the first argument false, ordinary items are held back and the reason is "lista
            // fechada".
            Assert.Equal("lista fechada", agenda.Proxima(false, false, false, true).Porque);
            agenda.Devolver(20, true);
            // Devolver(20, true) puts 20 back as an expected item, so it comes out even while the
            // list is closed.
            Assert.Equal(20L, agenda.Proxima(false, false, false, true).Id);
            Assert.Equal(10L, agenda.Proxima(true, false, false, true).Id);
            // After 10 is taken nothing is left, and the reason is "vazia".
            Assert.Equal("vazia", agenda.Proxima(true, false, false, true).Porque);
        }
    }
}
