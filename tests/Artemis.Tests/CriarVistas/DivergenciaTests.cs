using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using Autodesk.Revit.DB;
using CriarVistas;
using Xunit;

namespace Artemis.Tests.CriarVistas
{
    // Revisar: as vistas marcadas comparadas com as Preferências, o cartão da sessão e a correção da faixa.
    public class DivergenciaTests
    {
        [Fact]
        public void Acusa_modelo_escala_e_faixa_divergentes_filtra_a_sessao_e_corrige_a_faixa()
        {
            var doc = new Document();
            var terreo = doc.Adicionar(new Level { Name = "Térreo", Elevation = 0 });
            var cobertura = doc.Adicionar(new Level { Name = "Cobertura", Elevation = 10 });
            DisciplinaVistaDef hid = DisciplinasVista.Por("HID");
            var planta = doc.Adicionar(new ViewPlan { Name = "Bloco A", GenLevel = terreo, Scale = hid.Escala("areas") });
            var semMarca = doc.Adicionar(new ViewPlan { Name = "Antiga", GenLevel = terreo });
            var topo = new Dictionary<long, long> { [terreo.Id.Value] = cobertura.Id.Value };
            using (var t = new Transaction(doc, "marcar"))
            {
                t.Start();
                MarcadorVistaRaltaTix.Marcar(planta, new MarcaVistaRaltaTix { Origem = "CriarVistas", Papel = "area", Disciplina = "HID" });
                ViewCreator.AplicarFaixaVista(planta, hid.FaixaTopoDe("planta"), hid.FaixaBaseDe("planta"), hid.FaixaCorteDe("planta"),
                    null, cobertura.Id, hid.FaixaTopoRefDe("planta"), hid.FaixaBaseRefDe("planta"));
                t.Commit();
            }
            var ids = new[] { planta.Id, semMarca.Id };

            // Só o modelo diverge: a planta não tem o modelo de vista das Preferências; a vista sem marca não entra.
            ResultadoDivergencia r = DivergenciaPreferenciasRevit.Avaliar(doc, ids, null, topo);
            Assert.Equal(1, r.Comparadas);
            Assert.Equal(1, r.SemDado);
            DivergenciaVista modelo = Assert.Single(r.Itens);
            Assert.Equal("modelo", DivergenciaPreferencias.GrupoDoItem(modelo.Item));
            Assert.Equal(hid.Template("prancha"), modelo.NasPreferencias);

            // Escala trocada e plano de corte 1 m acima do pedido.
            planta.Scale = 20;
            PlanViewRange faixa = planta.GetViewRange();
            faixa.SetOffset(PlanViewPlane.CutPlane, faixa.GetOffset(PlanViewPlane.CutPlane) + 1 / 0.3048);
            r = DivergenciaPreferenciasRevit.Avaliar(doc, ids, null, topo);
            Assert.Equal(new[] { "modelo", "escala", "faixa" }, r.Itens.Select(d => DivergenciaPreferencias.GrupoDoItem(d.Item)));
            DivergenciaVista escala = r.Itens[1];
            Assert.Equal("1:20", escala.NaVista);
            Assert.Equal(hid.Escala("areas"), DivergenciaPreferencias.EscalaDoTexto(escala.NasPreferencias));
            Assert.Equal("Faixa: corte", r.Itens[2].Item);
            Assert.All(r.Itens, d => Assert.True(DivergenciaPreferencias.Corrigivel(d)));

            // A sessão: a escala editada à mão some, e o que foi fechado no X não volta.
            var sessao = new SessaoDivergencia();
            sessao.MarcarEditada(planta.Id.Value, "escala");
            ResultadoDivergencia noCartao = DivergenciaPreferencias.FiltrarSessao(r, sessao, new HashSet<long> { planta.Id.Value });
            Assert.Equal(2, noCartao.Itens.Count);
            sessao.Dispensar(noCartao);
            noCartao = DivergenciaPreferencias.FiltrarSessao(r, sessao, null);
            Assert.Empty(noCartao.Itens);
            Assert.Equal(2, noCartao.Dispensadas);
            Assert.Empty(DivergenciaPreferencias.FiltrarSessao(r, new SessaoDivergencia(), new HashSet<long> { 999 }).Itens);

            // Corrigir a faixa regrava a da Preferência, no nível de topo escolhido.
            var avisos = new List<string>();
            Assert.Null(DivergenciaPreferenciasRevit.CorrigirFaixa(doc, planta, topo, avisos));
            Assert.DoesNotContain(DivergenciaPreferenciasRevit.Avaliar(doc, ids, null, topo).Itens, d => d.Item.StartsWith("Faixa"));
        }
    }
}
