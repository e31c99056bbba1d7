/*
 * Plain data holders for grouping columns: one vertical pipe run placed in the view plane, the
 * options that control naming and matching, and the collected and full lists of items. They carry
 * no behavior, and their distances are stored in feet.
 */
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    // Uma coluna (trecho vertical de tubo) do projeto, no plano da vista.
    public sealed class ItemColunaProjeto
    {
        public long Id;
        public double X;
        public double Y;
        public double RaioFt;
        public string Sistema;
        public string FamiliaTubo;
        public string Fase;
        public string Sigla;
        public string NomeAtual;
        public bool NomeDoPlugin;
        public string Sufixo;
        /// <summary>
        /// NaN marks an unknown base or top elevation; NaN is unequal to every value, itself
        /// included.
        /// </summary>
        public double ZBase = double.NaN;
        public double ZTopo = double.NaN;
        public bool NaVista = true;
    }

    public sealed class OpcoesPlanoColuna
    {
        public bool UsarFase;
        public bool NaoNumerarNovas;
        public Dictionary<string, HashSet<int>> Reservados;
        public bool NomeNaPrumadaInteira;
        // 50 mm em pés.
        public double TolEixoMinFt = 0.16404199475065617;
        // 1 m em pés.
        public double GapZFt = 3.2808398950131235;
        /// <summary>
        /// The suffixes start with a space, so they can be appended directly to a name.
        /// </summary>
        public string SufExistente = " (E)";
        public string SufDemolido = " (DEM)";
    }

    public sealed class CorrentePrumada
    {
        public List<ItemColunaProjeto> Coletados = new List<ItemColunaProjeto>();
        public List<ItemColunaProjeto> Todos = new List<ItemColunaProjeto>();
    }
}
