using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>O que o motor de cotas devolve: as cotas a lancar, as que ficaram de fora e o log.</summary>
    public class ResultadoCotas
    {
        public List<CotaLancada> Cotas = new List<CotaLancada>();
        public List<CotaEliminada> Eliminadas = new List<CotaEliminada>();
        public List<string> Log = new List<string>();
        public List<(string, double)> Fases = new List<(string, double)>();
        /// <summary>Pontos cotaveis que o motor viu (todas as cadeias, todos os eixos).</summary>
        public int Pontos;
        /// <summary>mm de papel por cm de modelo (10 / escala); 0 = sem escala, o lancador poe o texto.</summary>
        public double MmPorCm;
    }

    /// <summary>Uma cota escolhida pelo motor: eixo, linha (mm de papel e cm de modelo), base e pontos.</summary>
    public class CotaLancada
    {
        public string Id, Eixo, Forma, Origem;
        public List<string> Categorias = new List<string>();
        public Seg LinhaMm;
        /// <summary>Coordenada da linha de cota (a outra coordenada) em cm de modelo.</summary>
        public double LinhaPCm;
        /// <summary>Referencia de partida (nivel ou face de parede); null quando os elementos se cotam entre si.</summary>
        public ReferenciaCota Base;
        public List<ReferenciaCota> Pontos = new List<ReferenciaCota>();
        /// <summary>Um texto por trecho, na ordem da linha.</summary>
        public List<Texto> Textos = new List<Texto>();

        public class Texto
        {
            public string Valor;
            /// <summary>Centro do texto ao longo do eixo, em cm de modelo.</summary>
            public double CentroCm;
        }
    }

    /// <summary>Um ponto da cota como o lancador o procura no Revit: tipo, elemento, coordenada e a origem da cena.</summary>
    public class ReferenciaCota
    {
        public string Tipo, ElemId;
        public double ACm;
        public Dictionary<string, object> Origem;
        /// <summary>Outras ancoras no mesmo ponto, tentadas em ordem quando esta nao resolve.</summary>
        public List<ReferenciaCota> Alternativas = new List<ReferenciaCota>();
    }

    /// <summary>Elemento ou cota que ficou fora do lancamento, e por que.</summary>
    public class CotaEliminada
    {
        public string Quem, Motivo;
    }
}
