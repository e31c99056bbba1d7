using System;

namespace Artemis.Shared
{
    /// <summary>
    /// RaltaTix - regras puras da numeracao por peca: quais parametros compartilhados das familias de tag
    /// entram no vinculo do projeto e em que categorias.
    /// </summary>
    public static partial class NumeracaoPorPeca
    {
        /// <summary>Um shared da tag entra no vinculo quando a familia e do comando (ou o parametro e texto)
        /// e ele nao e parametro da propria familia de tag (esse vive na tag, nao na peca).</summary>
        public static bool SharedEntraNoVinculo(bool ehTexto, bool ehParametroDaFamiliaDeTag, bool familiaDoComando)
        {
            return !ehParametroDaFamiliaDeTag && (familiaDoComando || ehTexto);
        }

        /// <summary>A categoria ja tem o parametro pela familia da peca: ha tipos colocados e todos
        /// trazem o GUID como parametro de instancia.</summary>
        public static bool CategoriaJaTemPelaFamilia(int colocados, int comGuid, int semInstancia)
        {
            return colocados > 0 && comGuid >= colocados && semInstancia == 0;
        }

        /// <summary>O que fazer com o binding de um shared da tag nas categorias-alvo.</summary>
        public static AcaoVinculoShared DecidirVinculoShared(bool pedidoPeloUso, bool temBinding, bool deTipo,
            bool cobreAlvo0, bool cobreAlvo1, bool docTemAlvo0, bool executaAlvo1, bool jaNaFamiliaAlvo0, bool jaNaFamiliaAlvo1)
        {
            // O GUID de um campo nosso fica com a logica dos campos.
            if (pedidoPeloUso) return AcaoVinculoShared.ParametroDaPeca;
            if (!docTemAlvo0 && !executaAlvo1) return AcaoVinculoShared.SemCategoriaAlvo;
            bool falta0 = docTemAlvo0 && !cobreAlvo0;
            bool falta1 = executaAlvo1 && !cobreAlvo1;
            if (temBinding && deTipo)
                return falta0 || falta1 ? AcaoVinculoShared.ConflitoTipoSemCategoria : AcaoVinculoShared.ConflitoTipo;
            if (!falta0 && !falta1) return AcaoVinculoShared.JaVinculado;
            bool vincula = VincularNaCategoria(docTemAlvo0, temBinding, cobreAlvo0, jaNaFamiliaAlvo0)
                        || VincularNaCategoria(executaAlvo1, temBinding, cobreAlvo1, jaNaFamiliaAlvo1);
            if (!vincula) return AcaoVinculoShared.JaNaFamiliaDaPeca;
            return temBinding ? AcaoVinculoShared.CompletarCategorias : AcaoVinculoShared.Criar;
        }

        /// <summary>A categoria entra no binding quando o documento a tem, o binding ainda nao a cobre
        /// e a familia da peca nao traz o parametro.</summary>
        public static bool VincularNaCategoria(bool docTemAlvo, bool temBinding, bool cobreAlvo, bool jaNaFamilia)
        {
            return docTemAlvo && !(temBinding && cobreAlvo) && !jaNaFamilia;
        }

        /// <summary>Outro parametro com o mesmo nome (sem caixa) e outro GUID, ou sem GUID.</summary>
        public static bool HomonimoDeOutroParametro(string nome, Guid guid, string outroNome, Guid? outroGuid)
        {
            if (string.IsNullOrWhiteSpace(nome) || string.IsNullOrWhiteSpace(outroNome)) return false;
            if (!string.Equals(nome.Trim(), outroNome.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            return !outroGuid.HasValue || outroGuid.Value != guid;
        }
    }
}
