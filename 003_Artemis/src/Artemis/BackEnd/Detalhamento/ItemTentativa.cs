using System;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Uma tag cujas posicoes o efeito de tentativas mostra: quantas posicoes (Tamanho), a que o
    /// motor escolheu (IdxFinal, -1 = nenhuma) e como colocar a tag na posicao i (Colocar).
    /// </summary>
    public sealed class ItemTentativa
    {
        public int Tamanho;
        public int IdxFinal = -1;
        public string Tipo;
        /// <summary>Item da previa (antes do motor terminar), nao de um motor que ja rodou.</summary>
        public bool DaPrevia;
        public Func<int, ColocacaoTentativa> Colocar;
    }

    /// <summary>Como a tag fica numa posicao: o hospedeiro, o simbolo, a cabeca, o leader e a orientacao.</summary>
    public sealed class ColocacaoTentativa
    {
        public Element Hospedeiro;
        public ElementId Simbolo;
        public XYZ Cabeca;
        public bool ComLeader;
        public TagOrientation Orientacao = TagOrientation.Horizontal;
        /// <summary>O leader existe mas nao e criado pela previa (so a cabeca e mostrada).</summary>
        public bool LeaderNoCreate;
        /// <summary>Cotovelo do leader (null: o Revit escolhe).</summary>
        public XYZ Cotovelo;
        /// <summary>Fim livre do leader (null: preso ao hospedeiro).</summary>
        public XYZ FimLeader;
    }
}
