using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    public static partial class GravacaoTagPecaAcessorio
    {
        /// <summary>A tabela de siglas da categoria da tag (a regra está em RegrasSigla.CategoriaDe).</summary>
        public static CategoriaSigla CategoriaDaSigla(CategoriaTagRaltaTix cat) { return RegrasSigla.CategoriaDe(cat); }

        /// <summary>A peca e uma caixa d'agua (reservatorio) pela regra de sigla que a pega: o rotulo da regra
        /// (ou a familia e o tipo) dao a regra de campo CaixaDagua. Sem regra (so a excecao): nao e.</summary>
        public static bool EhCaixaDaguaPelaSigla(TabelaSiglas tabela, ContextoConexao ctx)
        {
            if (tabela == null || ctx == null) return false;
            var r = RegrasSigla.Resolver(tabela, ctx);
            if (r.SiglaDaExcecao || r.IndiceRegraSigla < 0) return false;
            return CaixaTag.RegraDe(new EntradaCaixa { Sigla = r.Sigla, RotuloRegra = tabela.Regras[r.IndiceRegraSigla].Rotulo, Familia = ctx.Familia, Tipo = ctx.Tipo })
                == CampoPorRegra.CaixaDagua;
        }
    }
}
