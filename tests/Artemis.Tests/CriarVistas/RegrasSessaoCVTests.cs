using System.Collections.Generic;
using CriarVistas;
using Xunit;

namespace Artemis.Tests.CriarVistas
{
    // As regras em que o Criar Vistas se apoia: identidade das vistas (não recriar) e o Cancelar.
    public class RegrasSessaoCVTests
    {
        private static AlvoVistaCV _Alvo(string nome) => new AlvoVistaCV
        { Nome = nome, Papel = "depend", NivelUniqueId = "n1", Area = "Bloco A", Sub = "BWC", Disciplina = "HID" };

        private static VistaExistenteCV _Marcada(long id, string nome, string sub) => new VistaExistenteCV
        { Id = id, Nome = nome, Papel = "depend", NivelUniqueId = "n1", Area = "Bloco A", Sub = sub, Disciplina = "HID", TemMarca = true };

        [Fact]
        public void Casa_pelo_marcador_antes_do_nome_e_acusa_nome_de_outra_vista()
        {
            var indice = new IndiceVistasCV(new[]
            {
                _Marcada(10, "BWC renomeado", "BWC"),
                _Marcada(11, "Bloco A - Cozinha - Hidráulico", "Cozinha"),
                new VistaExistenteCV { Id = 12, Nome = "Planta antiga" },
            });

            CasamentoVistaCV porMarca = indice.Casar(_Alvo("Bloco A - BWC - Hidráulico"));
            Assert.Equal(ComoCasouCV.PeloMarcador, porMarca.Como);
            Assert.Equal(10, porMarca.Id);
            Assert.True(porMarca.NomeDifere);

            // Sem marcador que case: o nome é de outra vista marcada (ocupado) ou de uma sem marcador (legado).
            var alvoSala = _Alvo("Bloco A - Cozinha - Hidráulico"); alvoSala.Sub = "Sala";
            Assert.Equal(ComoCasouCV.NomeOcupado, indice.Casar(alvoSala).Como);
            var alvoAntigo = _Alvo("planta antiga"); alvoAntigo.Sub = "Sala";
            Assert.Equal(ComoCasouCV.PeloNomeLegado, indice.Casar(alvoAntigo).Como);
            var alvoNovo = _Alvo("Nova"); alvoNovo.Sub = "Sala";
            Assert.False(indice.Casar(alvoNovo).Existe);
            Assert.True(indice.NomeEmUsoPorOutra("BWC renomeado", 11));
            Assert.False(indice.NomeEmUsoPorOutra("BWC renomeado", 10));
        }

        [Fact]
        public void Cancelar_poupa_a_mae_com_dependente_de_fora_e_so_desfaz_o_nome_que_o_lote_escreveu()
        {
            var poupadas = new List<long>();
            var dependentes = new Dictionary<long, List<long>> { [1] = new List<long> { 2 }, [3] = new List<long> { 99 } };
            Assert.Equal(new List<long> { 1, 2 }, SessaoCV.IdsParaCancelar(new long[] { 1, 2, 3, 2 }, dependentes, poupadas));
            Assert.Equal(new List<long> { 3 }, poupadas);

            Assert.Equal("Antigo", DesfazerPadraoNomeCV.DesfazerCampo("Antigo", "Novo", "Novo"));
            Assert.Null(DesfazerPadraoNomeCV.DesfazerCampo("Antigo", "Novo", "Mudado à mão"));
            Assert.Null(DesfazerPadraoNomeCV.DesfazerCampo("Antigo", "Novo", "Antigo"));
        }
            [Fact]
        public void Escala_da_vista_contra_o_item_marcado_da_Criacao_e_o_Nao_manter()
        {
            var det = new DetalheItem { Nome = "Corte 01", Escala = 25 };
            var sub = new SubArea { Nome = "BWC", Escala = 50, Detalhes = new List<DetalheItem> { det } };
            var area = new AreaPrincipal { Nome = "Bloco A", Escala = 100, LevelId = 7, Subs = new List<SubArea> { sub } };
            var areas = new List<AreaPrincipal> { area };
            var foto = RegraCheckVista.FotoEscalas(areas);
            var checksDet = new Dictionary<string, Dictionary<string, bool>>();
            HierarquiaVista h = HierarquiaVista.DoMarcador("corte", "Térreo", "Bloco A", "BWC", "Corte 01", "HID");

            DivergenciaEscala d = RegraCheckVista.CompararEscala(h, areas, 7, null, null, checksDet, 20);
            Assert.Same(det, d.Alvo);
            Assert.True(d.Diverge);
            Assert.Equal(25, d.Pretendida);
            // Aviso antigo (o item não mudou desde a entrada) fica de fora; mudou, aparece.
            Assert.Empty(RegraCheckVista.SoMudadas(new List<DivergenciaEscala> { d }, foto));
            det.Escala = 30;
            Assert.Single(RegraCheckVista.SoMudadas(new List<DivergenciaEscala> { RegraCheckVista.CompararEscala(h, areas, 7, null, null, checksDet, 20) }, foto));
            // "Não, manter": o item volta à escala da vista.
            Assert.Equal(1, RegraCheckVista.ManterEscalas(new List<DivergenciaEscala> { d }));
            Assert.Equal(20, det.Escala);

            // Desmarcado na Criação: sem divergência e riscada na Revisão; marcar de novo escreve o check.
            checksDet["HID"] = new Dictionary<string, bool> { [RegraCheckVista.ChaveDet(area, sub, det)] = false };
            Assert.Null(RegraCheckVista.CompararEscala(h, areas, 7, null, null, checksDet, 20));
            var hier = new Dictionary<long, HierarquiaVista> { [5] = h };
            Assert.Equal(new List<long> { 5 }, RegraCheckVista.IdsDesmarcados(new long[] { 5 }, hier, "Térreo", 7, areas, null, null, checksDet));
            Assert.False(RegraCheckVista.MarcarVistaNoNivel(5, true, hier, "Cobertura", 8, areas, null, null, checksDet, true));
            Assert.True(RegraCheckVista.MarcarVistaNoNivel(5, true, hier, "Térreo", 7, areas, null, null, checksDet, true));
            Assert.Empty(RegraCheckVista.IdsDesmarcados(new long[] { 5 }, hier, "Térreo", 7, areas, null, null, checksDet));
        }
            [Fact]
        public void Mae_da_escala_reusa_a_marcada_da_mesma_identidade_ou_cria_com_o_sufixo_da_escala()
        {
            VistaExistenteCV Mae(long id, string nome, int escala) => new VistaExistenteCV
            { Id = id, Nome = nome, Papel = IdentidadeVistaCV.PAPEL_MAE, NivelUniqueId = "n1", Area = "Bloco A", Disciplina = "HID",
              TemMarca = true, Escala = escala, Extra = IdentidadeVistaCV.ExtraComEscala("", escala) };
            var existentes = new List<VistaExistenteCV> { Mae(1, "Bloco A", 50), Mae(2, "Bloco A (outra)", 100) };

            // A escala gravada no Extra vale antes da do nome e da vista; imposta pelo modelo, não vale.
            Assert.Equal(100, IdentidadeVistaCV.EscalaDaIdentidade(existentes[1].Extra, "Bloco A" + IdentidadeVistaCV.SUFIXO_ESCALA + "20", 50));
            Assert.Equal(20, IdentidadeVistaCV.EscalaDaIdentidade("", "Bloco A" + IdentidadeVistaCV.SUFIXO_ESCALA + "20", 50));
            Assert.Equal(0, IdentidadeVistaCV.EscalaDaIdentidade("", "Bloco A", 50, true));

            PlanoMaeEscalaCV p = IdentidadeVistaCV.PlanejarMaeDaEscala(existentes, 1, 100);
            Assert.Equal(ComoCasouCV.PeloMarcador, p.Como);
            Assert.Equal(2, p.UsarId);
            p = IdentidadeVistaCV.PlanejarMaeDaEscala(existentes, 1, 25);
            Assert.Equal(ComoCasouCV.NaoExiste, p.Como);
            Assert.Equal("Bloco A" + IdentidadeVistaCV.SUFIXO_ESCALA + "25", p.CriarComNome);
            Assert.Equal(1, IdentidadeVistaCV.PlanejarMaeDaEscala(existentes, 1, 50).UsarId);
        }
    }
}
