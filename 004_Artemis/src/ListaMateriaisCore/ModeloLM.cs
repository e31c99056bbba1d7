using System.Collections.Generic;

namespace ListaMateriaisCore
{
    /// <summary>Uma linha já agrupada da Lista de Materiais (descrição + unidade somadas no pavimento).</summary>
    public class ResumoLM
    {
        public string Descricao { get; set; }
        public string Unidade { get; set; }
        public double Quantidade { get; set; }
        public string Categoria { get; set; }
        public string Angulo { get; set; }
        /// <summary>Comprimento da barra comercial (m) dos tubos; 0 nas peças.</summary>
        public double TamanhoBarra { get; set; }
    }

    public enum ModoTubos { Metros, Barras, Ambos }

    public enum ModoSecoes { ApenasPavimento, PavimentoComTotal, ApenasTotal }

    public enum ModoLayoutPavimentos { Separado, Continuo }

    /// <summary>Um formato de arquivo da lista de compra (CSV, JSON, XLS).</summary>
    public interface IEscritorCarrinho
    {
        string Extensao { get; }
        void Escrever(ResultadoCompra r, string caminho, string nomeProjeto);
    }
}
