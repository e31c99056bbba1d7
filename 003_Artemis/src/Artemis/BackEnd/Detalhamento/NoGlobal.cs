using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Uma tag na negociacao global (P6): quem e, onde esta (IdxFinal) e para onde pode ir (Cands).</summary>
    public sealed class NoGlobal
    {
        public string Grupo;
        public string Motor;
        public long Hospedeiro, Simbolo, TagIdAoExportar;
        public int Seq;
        public CandGlobal[] Cands;
        /// <summary>O candidato em que o motor da tag terminou (Cands[IdxFinal]).</summary>
        public CandGlobal Final;
        public int IdxFinal;
        public double MargemFt;
        public bool Movel;
        /// <summary>Leader em L com cotovelo livre (o cotovelo anda com a cabeca); Tubo: tag de tubo.</summary>
        public bool LeaderLivre, Tubo;
        public double CabecaPlanU, CabecaPlanV;
        public string MotivoImovel;
    }

    /// <summary>Uma posicao possivel de um NoGlobal: a forma no plano e o que ela custa.</summary>
    public sealed class CandGlobal
    {
        public FormaTag Forma;
        public double LeaderMm, DistMm;
        public bool Piorou;
        /// <summary>Candidato de liberacao: so vale se os nos de Depende (por Seq) tambem saem do lugar.</summary>
        public bool Liberada;
        public int Rank;
        public int[] Depende;
    }
}
