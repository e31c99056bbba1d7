using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Preferencias;
using Xunit;

namespace Artemis.Tests.ListaMateriais
{
    /// <summary>As regras da faixa de captura que a janela de offsets da Lista de Materiais aplica.</summary>
    public class FaixaCapturaTests
    {
        private static KeyValuePair<double, double> F(double a, double b) { return new KeyValuePair<double, double>(a, b); }

        [Fact]
        public void Faixas_efetivas_podam_pelo_de_cima_e_o_resgate_cobre_as_pontas()
        {
            // Índice 0 é o pavimento de cima (3..6,2); o de baixo (-0,1..3,2) perde a sobreposição.
            var janelas = new List<KeyValuePair<double, double>> { F(3.0, 6.2), F(-0.1, 3.2) };
            Assert.Equal(new[] { F(-0.1, 3.0) }, FaixaCapturaPainel.FaixasEfetivas(janelas, null, 1, false));
            Assert.Equal(new[] { F(double.NegativeInfinity, 3.0) }, FaixaCapturaPainel.FaixasEfetivas(janelas, null, 1, true));
            Assert.Equal(new[] { F(3.0, double.PositiveInfinity) }, FaixaCapturaPainel.FaixasEfetivas(janelas, null, 0, true));
            // Desmarcado, o de cima não poda ninguém.
            Assert.Equal(new[] { F(-0.1, 3.2) }, FaixaCapturaPainel.FaixasEfetivas(janelas, new List<bool> { false, true }, 1, false));
        }

        [Fact]
        public void Vizinhos_acompanham_e_a_pilula_e_os_campos_seguem_as_regras()
        {
            // Topo do pavimento 3..6 sobe 0,2: a base do de cima (piso em 6) vai a +0,2.
            Assert.Equal(0.2, FaixaCapturaPainel.SnapBaseDoDeCima(6.0, 0.2, 6.0), 9);
            Assert.Equal(-0.1, FaixaCapturaPainel.SnapTopoDoDeBaixo(3.0, -0.1, 3.0), 9);
            Assert.Equal("hid", FaixaCapturaPainel.EstadoDaPilula(new[] { F(0, 0), F(0.001, 0) }));
            Assert.Equal("san", FaixaCapturaPainel.EstadoDaPilula(new[] { F(-1, -1) }));
            Assert.Equal("", FaixaCapturaPainel.EstadoDaPilula(new[] { F(0, 0), F(-1, -1) }));
            Assert.False(FaixaCapturaPainel.Mudou(0.5, 0.504));
            // O editor de vista prende na barra; a captura aceita o que foi digitado.
            Assert.Equal(1.0, FaixaVistaLogica.Confirmar("topo", "2,5 m", 0, out bool colado));
            Assert.True(colado);
            Assert.Equal(2.5, FaixaVistaLogica.ConfirmarLivre("2,5 m", 0));
            Assert.Equal(0.3, FaixaVistaLogica.ConfirmarLivre("abc", 0.3));
        }
    }
}
