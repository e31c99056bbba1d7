using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    public static partial class GravacaoTagPecaAcessorio
    {
        /// <summary>A tabela de siglas da categoria da tag (a regra está em RegrasSigla.CategoriaDe).</summary>
        public static CategoriaSigla CategoriaDaSigla(CategoriaTagRaltaTix cat) { return RegrasSigla.CategoriaDe(cat); }
    }
}
