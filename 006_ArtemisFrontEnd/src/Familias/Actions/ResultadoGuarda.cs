using System.Collections.Generic;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>O que GuardarFamiliasDoPadraoAction fez: o plano, o que guardou, o que pulou e por quê.</summary>
    public sealed class ResultadoGuarda
    {
        public string Pasta;
        public PlanoGuarda Plano = new PlanoGuarda();
        /// <summary>Motivo de não guardar nada; null quando guardou.</summary>
        public string NaoGuardou;
        public int Ano;
        public List<string> MantidasForaDoProjeto = new List<string>();
        public List<string> SemMudanca = new List<string>();
        public List<string> Guardadas = new List<string>();
        public List<string> Substituidas = new List<string>();
        public List<string> Falhas = new List<string>();
        public long Ms;
        public string Linha;
    }
}
