using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Artemis.Tests.DetalharVistas
{
    // O motor do lote do Detalhar Vistas numa planta e num corte do documento em memória.
    [Collection("Sessao")]
    public class LoteTests
    {
        private static (Document doc, ViewPlan planta, ViewSection corte, ExternalCommandData dados) _Documento()
        {
            var doc = new Document { Title = "Lote " + Guid.NewGuid().ToString("N") };
            var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var planta = doc.Adicionar(new ViewPlan { Name = "Térreo Hidráulico", Scale = 50, GenLevel = terreo });
            var corte = doc.Adicionar(new ViewSection { Name = "Corte A", Scale = 50, ViewType = ViewType.Section });
            doc.ActiveView = planta;
            var dados = new ExternalCommandData { Application = new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) } };
            return (doc, planta, corte, dados);
        }

        [Fact]
        public void Passa_cada_vista_ao_detalhador_do_tipo_e_pula_a_que_nao_tem()
        {
            var (doc, planta, corte, dados) = _Documento();
            var legenda = doc.Adicionar(new View { Name = "Legenda", ViewType = ViewType.Legend });
            global::DetalharVistas.Detalhamento.ModoAutomaticoSemRelatorio = true;
            try
            {
                var lote = new global::DetalharVistas.Detalhamento { VistasParaDetalhar = new List<ElementId> { planta.Id, legenda.Id, corte.Id } };
                lote.ExecutarCom(dados.Application, new ElementSet(), dados);

                // A planta e o corte passaram pelo detalhador do seu tipo e entram na revisão; a legenda
                // não tem detalhador e fica fora. (Aqui os detalhadores por vista não chegam às etapas:
                // os avisos deles são WPF.)
                Assert.Equal(new[] { "Corte A:Corte", "Térreo Hidráulico:Planta" }, RevisaoDoLote.Vistas().Select(v => v.Nome + ":" + v.Tipo).OrderBy(n => n));
                Assert.False(lote.PausouNaVista);
                Assert.Empty(lote.VistasQueFaltam);
            }
            finally { global::DetalharVistas.Detalhamento.ModoAutomaticoSemRelatorio = false; }
        }

        [Fact]
        public void Pausa_entre_vistas_e_diz_as_que_faltam()
        {
            var (doc, planta, corte, dados) = _Documento();
            // A pausa pedida enquanto a primeira vista roda (a tela do lote, que a pede no Revit, é WPF).
            global::DetalharVistas.Detalhamento.PausaExterna = () => true;
            global::DetalharVistas.Detalhamento.ModoAutomaticoSemRelatorio = true;
            try
            {
                var lote = new global::DetalharVistas.Detalhamento { VistasParaDetalhar = new List<ElementId> { planta.Id, corte.Id } };
                lote.ExecutarCom(dados.Application, new ElementSet(), dados);

                Assert.True(lote.PausouNaVista);
                Assert.Equal(1, lote.VistasGravadasAntesDaPausa);
                Assert.Equal(new[] { corte.Id }, lote.VistasQueFaltam);
            }
            finally
            {
                global::DetalharVistas.Detalhamento.PausaExterna = null;
                global::DetalharVistas.Detalhamento.ModoAutomaticoSemRelatorio = false;
            }
        }
    }
}
