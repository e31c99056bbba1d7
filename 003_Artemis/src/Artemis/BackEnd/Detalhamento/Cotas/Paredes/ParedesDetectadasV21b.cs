/*
 * Data types exchanged with the v21b wall detector: hatch outline loops from the DWG, detector
 * options, each detected wall with its two faces and axis, and the overall result with status,
 * score, timing, model decision and log.
 */
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    /// <summary>
    /// HACHURA do DWG: um laco do contorno (anel de pontos), na cor do desenho, que pode
    /// ser uma parede hachurada ou area solida.
    /// </summary>
    public sealed class LacoHachura
    {
        public bool Solido;
        public int Cor;
        public List<double[]> Pontos = new List<double[]>();
        public string Camada = "0";
        public string Padrao = "";
        public int Bloco = -1;
    }

    public sealed class OpcoesV21b
    {
        public int? InsUnits;
        public IList<LacoHachura> Hachuras;
        public ModeloIAParedes IA;
        public bool IAFichas;
        /// <summary>
        /// Nullable, with a default of 1.0.
        /// </summary>
        public double? EscalaParaMetros = 1.0;
        public string[] Tipos = { "parede", "anexo_sem_porta", "solto" };
        public double TolLinhaM = 0.012;
    }

    public sealed class ParedeDetectada
    {
        public string Id;
        public string Tipo;
        public string Subtipo;
        public FaceParede FaceA;
        public FaceParede FaceB;
        public double EixoX0, EixoY0, EixoX1, EixoY1;
        public double Espessura;
        public double Comprimento;
        public double Confianca;
        public bool Firme;
        public int Regiao;
        public bool Curva;
        public double? NotaIA;
    }

    public sealed class ResultadoV21b
    {
        public string Status;
        public double Nota;
        public double EscalaParaMetros;
        public string Unidade;
        public double TempoMs;
        public DecisaoIAParedes IA;
        public string IAErro;
        /// <summary>
        /// Paredes and Todas are separate lists, both filled by the detector.
        /// </summary>
        public List<ParedeDetectada> Paredes = new List<ParedeDetectada>();
        public List<ParedeDetectada> Todas = new List<ParedeDetectada>();
        public List<string> Log = new List<string>();
    }
}
