using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Uma tag observada na vista, no plano (U, V): a ancora (Au, Av), a cabeca (Hu, Hv) e o tamanho do texto (W x H).</summary>
    public sealed class EtiquetaObs
    {
        public long Id;
        public string Tipo;
        public double Au, Av, Hu, Hv, W, H;
        public bool TemLeader, TemCotovelo;
    }

    /// <summary>Um grupo de etiquetas do mesmo tipo que formam um padrao: o nucleo e os satelites separados do eixo.</summary>
    public sealed class Motivo
    {
        public string Tipo;
        public List<EtiquetaObs> Nucleo = new List<EtiquetaObs>();
        public List<EtiquetaObs> Satelites = new List<EtiquetaObs>();
    }

    /// <summary>Descricao de um motivo (ExtratorDePadroes.Descrever): tamanho, eixo e distancias em fracoes da altura media.</summary>
    public sealed class Descritor
    {
        public int K, S, NSub;
        public string Eixo;
        public double Angulo, HMed, WRel, RhoMin, RhoMed, Cv, VizMax;
    }
}
