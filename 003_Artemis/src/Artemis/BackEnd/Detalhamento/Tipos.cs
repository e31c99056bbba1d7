using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Veredito da checagem da vista.
    /// </summary>
    public sealed class ResultadoRevisaoVista
    {
        public long ViewId;
        public string Nome = "";
        public string Tipo = "Outra";

        public StatusRevisaoVista Status;
        public string Motivo = "";

        public int TagsLancadas;
        public double AreaTagsMm2;
        public double AreaVistaMm2;
        public int Escala;              // denominador: VISTA 1:50 -> 50
        public bool TemRetrato;

        public List<ConflitoResidualVista> Conflitos = new List<ConflitoResidualVista>();

        /// <summary>Tempo que esta vista consumiu no lote, em segundos.</summary>
        public double SegundosNoLote;
        public double CalcMs;

        /// <summary>Vista aprovada: não conta como errada mesmo com status diferente de Ok.</summary>
        public bool Aprovada;

        /// <summary>Versão do conjunto de conflitos usado nesta revisão.</summary>
        public int VersaoConflitos;

        /// <summary>Resultado vindo de um recálculo da vista.</summary>
        public bool Recalculada;

        /// <summary>Contadores derivados da lista de conflitos: conflitos normais e setas inconsistentes.</summary>
        public int TagsComConflito => (Conflitos?.Count(c => c != null && !c.Aviso)) ?? 0;
        /// <summary>
        /// Neutral warnings are left out of this count, while TagsComConflito counts every
        /// non-warning entry.
        /// </summary>
        public int SetasInconsistentes => (Conflitos?.Count(c => c != null && c.Aviso && !c.Neutro)) ?? 0;

        /// <summary>Texto dos erros a partir dos contadores derivados da lista, unidos por 'separador'.</summary>
        public string TextoDosErros(string separador)
        {
            // Both counts are read from the live list, so the text follows any later change to
            // Conflitos.
            int erros = TagsComConflito, setas = SetasInconsistentes;
            var partes = new System.Collections.Generic.List<string>();
            if (erros > 0) partes.Add(erros == 1 ? "1 conflito" : erros + " conflitos");
            if (setas > 0) partes.Add(setas == 1 ? "1 seta inconsistente" : setas + " setas inconsistentes");
            // With no errors and no arrows the result is an empty string, not a zero count.
            return string.Join(separador, partes);
        }
        /// <summary>Densidade de tags: fração da área da vista ocupada pelas tags.</summary>
        public double DensidadeTags => AreaVistaMm2 > 0 ? AreaTagsMm2 / AreaVistaMm2 : 0;

        /// <summary>Tem algum erro real a corrigir.</summary>
        public bool ComErro => Status != StatusRevisaoVista.Ok && !Aprovada;

        /// <summary>Cópia: escalares por valor e 'Conflitos' como nova lista com itens clonados,
        /// para que alterar a cópia não mexa na lista original compartilhada.
        /// </summary>
        public ResultadoRevisaoVista Copia()
        {
            // MemberwiseClone also copies the Conflitos reference, so it must be replaced next or
            // both objects share one list.
            ResultadoRevisaoVista c = (ResultadoRevisaoVista)MemberwiseClone();
            // A null list becomes an empty one, so callers of the copy never see null; each item
            // is copied, so null items would fail here.
            c.Conflitos = Conflitos == null ? new List<ConflitoResidualVista>() : Conflitos.Select(x => x.Copia()).ToList();
            return c;
        }
    }

    /// <summary>
    /// Resultado do recálculo da vista. 'ConflitosAntes'/'ConflitosDepois' = -1 quando não foram contados.
    /// </summary>
    public sealed class ResultadoRecalculoVista
    {
        public bool Ok;
        public bool Cancelado;
        public double Ms;
        public string Caminho = "";
        public string Motivo = "";
        /// <summary>
        /// Zero means counted and none found; only -1 means not counted.
        /// </summary>
        public int ConflitosAntes = -1;
        public int ConflitosDepois = -1;
    }
}
