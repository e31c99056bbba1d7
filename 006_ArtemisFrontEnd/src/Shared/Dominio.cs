using System;
using System.Collections.Generic;
using Artemis.Core;
using ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Regra de uma sigla: a condição, a sigla gerada e as tags de familia e tipo,
    /// com tags próprias para SOBE e DESCE.
    /// </summary>
    public class RegraSigla
    {
        public bool MigracaoD214;
        public bool MigracaoD228;
        public bool MigracaoD342;
        public bool MigracaoD348;
        public bool MigracaoD362;

        public bool Ativa = true;
        public string Rotulo = "";
        public string Sigla = "";
        /// <summary>
        /// Each rule starts with its own empty E group as the condition root.
        /// </summary>
        public No Raiz = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
        public string TagFamilia = "";
        public string TagTipo = "";

        // SOBE e DESCE tem tags proprias. Se a familia do sentido esta em branco,
        // vale a familia da PASSA.
        public string TagFamiliaSobe = "";
        public string TagTipoSobe = "";
        public string TagFamiliaDesce = "";
        public string TagTipoDesce = "";

        public string FamiliaDoSentido(string sentido)
        {
            return FamiliaPorSentido(TagFamilia, TagFamiliaSobe, TagFamiliaDesce, sentido);
        }

        /// <summary>
        /// Shared with ExcecaoSigla so rules and the exception resolve directions the same way; a
        /// whitespace-only direction family counts as blank.
        /// </summary>
        public static string FamiliaPorSentido(string passa, string sobe, string desce, string sentido)
        {
            var s = (sentido ?? "").Trim().ToUpperInvariant();
            // Unrecognized directions fall to passa, so the blank check below only inherits for
            // SOBE or DESCE.
            var doSentido = s == "SOBE" ? sobe : s == "DESCE" ? desce : passa;
            if (!string.IsNullOrWhiteSpace(doSentido)) return doSentido;
            // Null passa returns empty, so callers never receive null.
            return passa ?? "";
        }

        public string TipoDoSentido(string sentido)
        {
            return TipoPorSentido(TagTipo, TagTipoSobe, TagTipoDesce, TagFamiliaSobe, TagFamiliaDesce, sentido);
        }

        public static string TipoPorSentido(string tipoPassa, string tipoSobe, string tipoDesce, string familiaSobe, string familiaDesce, string sentido)
        {
            // Normalization: null becomes empty, spaces are trimmed and case is ignored, so " sobe
            // " counts as SOBE; any other value, including empty, is treated as PASSA.
            var s = (sentido ?? "").Trim().ToUpperInvariant();
            // O tipo do sentido vale, mesmo vazio, quando a familia do sentido esta preenchida.
            var familiaDoSentido = s == "SOBE" ? familiaSobe : s == "DESCE" ? familiaDesce : "";
            var doSentido = s == "SOBE" ? tipoSobe : s == "DESCE" ? tipoDesce : tipoPassa;
            // Example: familiaSobe "X", tipoSobe "" gives "" rather than tipoPassa, so a direction
            // family is never paired with the PASSA type.
            if (!string.IsNullOrWhiteSpace(familiaDoSentido)) return doSentido ?? "";
            // Sem familia propria: se o tipo do sentido esta em branco, herda o tipo da passa.
            if (!string.IsNullOrWhiteSpace(doSentido)) return doSentido;
            return tipoPassa ?? "";
        }

        public bool TemSigla => !string.IsNullOrWhiteSpace(Sigla);

        /// <summary>
        /// Looks only at family tags; a rule with just type tags reports no tag.
        /// </summary>
        public bool TemTag => !string.IsNullOrWhiteSpace(TagFamilia)
            || !string.IsNullOrWhiteSpace(TagFamiliaSobe) || !string.IsNullOrWhiteSpace(TagFamiliaDesce);
    }

    /// <summary>
    /// Exceção da tabela de siglas: a sigla e as tags usadas quando nenhuma regra se aplica.
    /// </summary>
    public class ExcecaoSigla
    {
        public bool ExemplosD259;

        public string ColunaFamiliaDoSentido(string sentido)
        {
            return RegraSigla.FamiliaPorSentido(ColunaTagFamilia, ColunaTagFamiliaSobe, ColunaTagFamiliaDesce, sentido);
        }

        public string ColunaTipoDoSentido(string sentido)
        {
            return RegraSigla.TipoPorSentido(ColunaTagTipo, ColunaTagTipoSobe, ColunaTagTipoDesce, ColunaTagFamiliaSobe, ColunaTagFamiliaDesce, sentido);
        }

        /// <summary>
        /// Same family-only test as RegraSigla.TemTag, applied to the column fields.
        /// </summary>
        public bool ColunaTemTag => !string.IsNullOrWhiteSpace(ColunaTagFamilia)
            || !string.IsNullOrWhiteSpace(ColunaTagFamiliaSobe) || !string.IsNullOrWhiteSpace(ColunaTagFamiliaDesce);

        public const string ROTULO_FABRICA = "Gerais";
        public const string SIGLA_FABRICA = "G";

        /// <summary>Exceção com os valores de fábrica.</summary>
        public static ExcecaoSigla Padrao()
        {
            return new ExcecaoSigla();
        }

        /// <summary>A sigla da exceção; em branco, vale a sigla de fábrica.</summary>
        public string SiglaEfetiva => string.IsNullOrWhiteSpace(Sigla) ? SIGLA_FABRICA : Sigla.Trim();

        public string Rotulo = ROTULO_FABRICA;
        public string Sigla = SIGLA_FABRICA;
        public string TagFamilia = "";
        public string TagTipo = "";
        public string ColunaTagFamilia = "";
        public string ColunaTagTipo = "";
        public string ColunaTagFamiliaSobe = "";
        public string ColunaTagTipoSobe = "";
        public string ColunaTagFamiliaDesce = "";
        public string ColunaTagTipoDesce = "";
    }

    /// <summary>
    /// Tabela de siglas de UMA disciplina: regras, exceção e migrações.
    /// </summary>
    public class TabelaSiglas
    {
        public CategoriaSigla Categoria;
        public List<RegraSigla> Regras = new List<RegraSigla>();
        /// <summary>
        /// Every table starts with a factory exception, so Excecao is not null unless it is
        /// reassigned.
        /// </summary>
        public ExcecaoSigla Excecao = ExcecaoSigla.Padrao();
        public List<string> Migracoes = new List<string>();
        public List<string> MigracoesTela = new List<string>();
    }

    /// <summary>Resultado de um passe: a sigla e a tag da familia e do tipo.</summary>
    public class ResultadoSigla
    {
        /// <summary>
        /// Reflects only where the sigla came from; the tag source is tracked separately in
        /// TagDaExcecao.
        /// </summary>
        public bool EhExcecao => SiglaDaExcecao;
        public bool SiglaDaExcecao;
        public string Sigla = "";
        /// <summary>
        /// -1 means no rule supplied the value; any other value is a position in
        /// TabelaSiglas.Regras.
        /// </summary>
        public int IndiceRegraSigla = -1;
        public bool TagDaExcecao;
        public string TagFamilia = "";
        public string TagTipo = "";
        public int IndiceRegraTag = -1;
    }

    /// <summary>Decisão para UMA coluna de saída: o prefixo e as duas partes da tag.</summary>
    public class DecisaoColuna
    {
        public bool NenhumaRegra;
        public string Prefixo;
        public bool PrefixoDaExcecao;
        public string Familia;
        public string Tipo;
        public bool TagDaExcecao;
        public int IndiceRegraSigla = -1;
        public int IndiceRegraTag = -1;
    }
}
