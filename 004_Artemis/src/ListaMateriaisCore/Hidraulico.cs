/*
 * Plain data holders for a purchase result: ResultadoCompra pairs a rule string with two lists,
 * Carrinho of LinhaCompra rows and Quarentena of LinhaQuarentena rows, both created empty so
 * callers can add rows right away.
 */
using System.Collections.Generic;

namespace ListaMateriaisCore
{
    public class LinhaCompra
    {
        public string Bloco { get; set; }
        public string Descricao { get; set; }
        public string Unidade { get; set; }
        public double Quantidade { get; set; }
        public string Observacao { get; set; }
        public double QuantidadeProjeto { get; set; }
        public string UnidadeProjeto { get; set; }
        public string Categoria { get; set; }
        public double BitolaMm { get; set; }
    }

    public class LinhaQuarentena
    {
        public string Descricao { get; set; }
        public string Unidade { get; set; }
        public double Quantidade { get; set; }
        public string Motivo { get; set; }
        public string Pergunta { get; set; }
    }

    public class ResultadoCompra
    {
        public string RegraDeSobra { get; set; }
        /// <summary>
        /// Both lists start out set when the object is built, so they are non-null unless a caller
        /// assigns null to them.
        /// </summary>
        public List<LinhaCompra> Carrinho = new List<LinhaCompra>();
        public List<LinhaQuarentena> Quarentena = new List<LinhaQuarentena>();
    }
}
