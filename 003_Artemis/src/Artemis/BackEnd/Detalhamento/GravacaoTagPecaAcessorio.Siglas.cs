using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    public static partial class GravacaoTagPecaAcessorio
    {
        /// <summary>A tabela de siglas da categoria da tag: os acessórios têm a sua; as demais, a das peças.</summary>
        public static CategoriaSigla CategoriaDaSigla(CategoriaTagRaltaTix cat)
        {
            return cat == CategoriaTagRaltaTix.Acessorio ? CategoriaSigla.Acessorio : CategoriaSigla.Peca;
        }
    }
}
