using System.Collections.Generic;

namespace ComprasDoMeuJeito
{
    /// <summary>Uma peça lida do modelo, no pavimento em que está ("m", "m³" ou "un").</summary>
    public class _Item
    {
        public string Pavimento { get; set; }
        public string Descricao { get; set; }
        public string Unidade { get; set; }
        public double Quantidade { get; set; }
        public string Categoria { get; set; }
        /// <summary>"45", "90" ou "" (conexões que não pedem ângulo).</summary>
        public string Angulo { get; set; }
    }

    /// <summary>Linha do carrinho antigo: quantidade do projeto e a de compra (com margem e barras).</summary>
    public class ResumoItem
    {
        public string Descricao { get; set; }
        public string Unidade { get; set; }
        public double QtdOriginal { get; set; }
        public double QtdCompra { get; set; }
        public int Barras { get; set; }
    }

    /// <summary>Uma chave de peça sem nome no dicionário, com as opções de nome para o usuário conferir.</summary>
    public class SugestaoNome
    {
        public string ChaveOriginal { get; set; }
        public string FamiliaOriginal { get; set; }
        public string TipoOriginal { get; set; }
        public string Diametro { get; set; }
        public string Angulo { get; set; }
        public List<string> Sugestoes { get; set; } = new List<string>();
        public string NomeEscolhido { get; set; }
        /// <summary>O usuário mexeu no nome.</summary>
        public bool Tocada { get; set; }
        public bool NaoListar { get; set; }
        /// <summary>O nome veio de uma fonte rica (descrição do fabricante), vale gravar mesmo sem toque.</summary>
        public bool FonteRica { get; set; }
    }
}
