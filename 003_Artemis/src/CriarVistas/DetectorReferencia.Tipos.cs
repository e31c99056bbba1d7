using System;

namespace CriarVistas
{
    /// <summary>Limites do detector do retângulo de referência (pixels e frações).</summary>
    public sealed class OpcoesDeteccao
    {
        // Pixel vermelho: alfa e vermelho mínimos, verde/azul máximos e a margem do vermelho
        // sobre o maior dos dois (os mesmos de ApagarReferencia).
        public byte AMin = 128;
        public byte RMin = 150;
        public byte GBMax = 160;
        public int Dominancia = 40;
        // Bandas: comprimento mínimo, lacuna tolerada, núcleo, espessura máxima e quantas entram no casamento.
        public int CompMinPx = 20;
        public int GapMax = 2;
        public double FracaoNucleo = 0.5;
        public int EspessuraMax = 8;
        public int MaxBandas = 8;
        // Casamento: desvio máximo da razão H/V e a faixa de empate entre os candidatos.
        public double RazaoEscalaMax = 0.05;
        public double FracaoEmpate = 0.1;
    }

    /// <summary>Uma banda fina (traço) da máscara vermelha, em pixels.</summary>
    public sealed class BandaPx
    {
        public bool Vertical;
        public double Centro;
        public double Ini;
        public double Fim;
        public int Espessura;
        public int Comprimento;
    }

    /// <summary>Onde a premissa de posição põe as quatro bordas da referência, em pixels.</summary>
    public sealed class PrevisaoReferencia
    {
        public double XEsq, XDir, YTopo, YBase;
    }

    /// <summary>O que o detector mediu (ou o motivo de não medir).</summary>
    public sealed class ResultadoDeteccao
    {
        public bool Achou;
        public double XEsq, XDir, YTopo, YBase;
        public double EscalaH, EscalaV, Razao, Espessura, ResiduoPx;
        public int PixelsVermelhos, BandasVerticais, BandasHorizontais, Combinacoes;
        public string Detalhe;
        public string Motivo;
        public MapaFoto Mapa;
    }
}
