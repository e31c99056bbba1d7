/*
 * Builds, resolves, migrates and saves ordered tables of naming rules for three categories (piece,
 * accessory and column); each rule can give a connection context a code (sigla), a tag family and
 * type, or both. Carregar and CarregarDeLinhas read key=value entries under a category prefix,
 * _MontarSemMigrar assembles the table, and _Montar then runs a fixed chain of migrations that
 * rewrite rule trees still equal to a factory shape and log messages into Migracoes and
 * MigracoesTela. Resolver and DecidirColuna walk the active rules in order: the first match wins,
 * and the exception entry fills anything left unset. LinhasParaSalvar turns a table back into
 * numbered JSON lines plus exception, migration-mark and total lines, the same shape the loaders
 * read. Trees are compared by their JSON with Id members removed, so factory rules rebuilt on each
 * call can be recognised inside a saved table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.Core;
using Artemis.Shared;
using ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Keeps no mutable static state: the static arrays are only read, and each factory rule and
    /// tree is built anew on every call, so a migration can edit the trees it inserts without
    /// changing what later factory builds return.
    /// </summary>
    public static class RegrasSigla
    {
        /// <summary>
        /// A category's rule entries use this prefix plus a two-digit position (01, 02, ...); the
        /// same prefix also carries the total, migracoes and empty-marker suffixes. PrefixoCfg
        /// picks one of the three prefixes.
        /// </summary>
        public const string PREFIXO_CFG_PECA = "regra_sigla_peca_";
        public const string PREFIXO_CFG_ACESSORIO = "regra_sigla_acessorio_";
        public const string PREFIXO_CFG_COLUNA = "regra_sigla_coluna_";

        /// <summary>
        /// Keys of the single exception (fallback) entry of each category. None of them starts with
        /// a rule prefix, so FamiliasDaLinha, TiposDaLinha and EhChaveDeSigla test them separately
        /// from the prefixed keys.
        /// </summary>
        public const string CHAVE_EXCECAO_PECA = "sigla_peca_resto";
        public const string CHAVE_EXCECAO_ACESSORIO = "sigla_acessorio_resto";
        public const string CHAVE_EXCECAO_COLUNA = "sigla_coluna_resto";

        /// <summary>
        /// Position key that LinhasParaSalvar writes when a table has no rules. When
        /// _MontarSemMigrar finds it as the only entry it returns an empty table, instead of
        /// falling back to the factory rules as it does when nothing at all is saved.
        /// </summary>
        private const string MARCADOR_VAZIO = "0";

        /// <summary>
        /// The total entry holds either the rule count written at save time or the word in
        /// TOTAL_FABRICA. With that word, loading returns Padrao and TemTabelaGravada reports that
        /// no table is saved, even if numbered entries are still present.
        /// </summary>
        public const string SUFIXO_TOTAL = "total";
        public const string TOTAL_FABRICA = "fabrica";

        /// <summary>
        /// Labels of the three example rows built by _ExemplosD259; _EhRotuloExemploD259 compares a
        /// trimmed label against them exactly, to find example rows that were edited and must stay.
        /// </summary>
        private const string ROTULO_EXEMPLO_LAVATORIO_D259 = "Ex.: lavatório";
        private const string ROTULO_EXEMPLO_BACIA_D259 = "Ex.: bacia sanitária";
        private const string ROTULO_EXEMPLO_GORDURA_D259 = "Ex.: caixa de gordura";
        /// <summary>
        /// System names passed to TagConexaoPadrao.TipoTagColuna to build the Passa/Sobe/Desce tag
        /// types of column rules. VD, REC, AL and AC are the systems that _SistemaD362DaSigla maps
        /// from codes; several of these names also serve as rule labels.
        /// </summary>
        private const string SIS_D340_VD = "Válvula de Descarga";
        private const string SIS_D340_REC = "Recalque";
        private const string SIS_D340_AL = "Alimentação";
        private const string SIS_D340_AC = "Dreno de AC";
        private const string SIS_D340_PL = "Pluvial";
        private const string SIS_D340_AQ = "Água Quente";
        private const string SIS_D340_AF = "Água Fria";
        private const string SIS_D340_CV = "Ventilação";
        private const string SIS_D340_EG = "Esgoto";
        private const string SIS_D340_GENERICA = "Genérica";

        /// <summary>
        /// Substrings that the D-214, D-220, D-342 and D-348 steps add to factory column trees. The
        /// migrations also search saved trees for these exact terms, through _TemFolhaContem, to
        /// tell whether a rule already carries them.
        /// </summary>
        public const string TERMO_D214_EG = "sanit";
        public const string TERMO_D214_PL = "pluvi";
        public const string TERMO_D220_PL = "pluv";
        public const string TERMO_D342_AQ = "quente";
        public const string TERMO_D348_AL = "abastec";

        /// <summary>
        /// Texts of the MLR and MLL migration messages: the plain version goes into Migracoes, and
        /// the _TELA version, with accents and curly quotes, goes into MigracoesTela.
        /// </summary>
        private const string _TXT_MLR273 = "'maquina' e 'lavar' ou 'lava e'/'lava roupa' (a 'Maquina lava e seca') sem 'pratos' nem 'lavatorio'";
        private const string _TXT_MLR273_TELA = "“máquina” e “lavar” ou “lava e”/“lava roupa” (a “Máquina lava e seca”) sem “pratos” nem “lavatório”";
        private const string _TXT_MLL286 = "'lavadora' e 'pratos'/'loucas'";
        private const string _TXT_MLL286_TELA = "“lavadora” e “pratos”/“louças”";
        /// <summary>
        /// Shared by the TQ rule, the ST siphon rule and the water-tank branch of CXA, and handed
        /// out through TermosCxa.
        /// </summary>
        private const string TERMO_TANQUE_CXA = "tanq";

        /// <summary>
        /// Ids of the piece/accessory migration steps. MigracoesDaVersao joins all of them into the
        /// value saved under the migracoes suffix, and _TemMarca checks a loaded list for one id so
        /// that its step is skipped.
        /// </summary>
        public const string SUFIXO_MIGRACOES = "migracoes";
        public const string MIGRACAO_D249 = "D249";
        public const string MIGRACAO_D252 = "D252";
        public const string MIGRACAO_D253 = "D253";
        public const string MIGRACAO_D273 = "D273";
        public const string MIGRACAO_D277 = "D277";
        public const string MIGRACAO_D285 = "D285";
        public const string MIGRACAO_D286 = "D286";
        public const string MIGRACAO_D287 = "D287";
        public const string MIGRACAO_D288 = "D288";
        public const string MIGRACAO_D289 = "D289";
        public const string MIGRACAO_D290 = "D290";
        public const string MIGRACAO_D291 = "D291";
        public const string MIGRACAO_D292 = "D292";
        public const string MIGRACAO_D306 = "D306";
        public const string MIGRACAO_D328 = "D328";
        public const string MIGRACAO_D329 = "D329";
        public const string MIGRACAO_D330 = "D330";
        public const string MIGRACAO_D339 = "D339";
        public const string MIGRACAO_D339C = "D339C";

        /// <summary>
        /// Prefix of the label that DeCondicaoAntiga gives to rules converted from old conditions;
        /// the condition name, or else its tag family, follows it.
        /// </summary>
        public const string ROTULO_MIGRADA = "Tag por condição (versão anterior): ";

        /// <summary>
        /// Words whose presence in the same field (and, from D-228 on, in the system name) stops a
        /// column rule. The array order fixes the bit order in _ArvoresPluvialD220 and the order of
        /// terms in the messages.
        /// </summary>
        private static readonly string[] VETOS_D220_PL = new[] { "fria", "quente", "ventila" };
        private static readonly string[] VETOS_D342_AQ = new[] { "fria" };
        /// <summary>
        /// Fields searched by _R, _EmQualquerCampo and the custom piece trees: family and type
        /// name. The description is added only in the BSVD valve branch.
        /// </summary>
        private static readonly CampoRegra[] CAMPOS_NOME = new[] { CampoRegra.NomeFamilia, CampoRegra.NomeTipo };
        private static readonly CampoRegra[] CAMPOS_NOME_DESCRICAO = new[] { CampoRegra.NomeFamilia, CampoRegra.NomeTipo, CampoRegra.Descricao };
        /// <summary>
        /// Unaccented/accented spelling pairs that FormasParaContemComAcento substitutes, one pair
        /// at a time, to produce every accented variant of a term.
        /// </summary>
        private static readonly string[][] _ACENTOS_DOS_TERMOS_CXA = new[]
        {
            new[] { "agua", "água" },
            new[] { "reservatorio", "reservatório" },
            new[] { "servico", "serviço" },
        };
        /// <summary>
        /// Matches a JSON member "Id":"..." together with an optional trailing comma; _SemIds
        /// removes these, so tree and line comparisons ignore node ids.
        /// </summary>
        private static readonly Regex _reId = new Regex("\"Id\":\"[^\"]*\",?");

        /// <summary>A chave de gravação do total de uma categoria.</summary>
        public static string ChaveTotal(CategoriaSigla c)
        {
            return PrefixoCfg(c) + SUFIXO_TOTAL;
        }

        /// <summary>
        /// The one line that makes _MontarSemMigrar return Padrao(c); for pieces it reads
        /// regra_sigla_peca_total=fabrica.
        /// </summary>
        public static string LinhaDeFabrica(CategoriaSigla c)
        {
            return ChaveTotal(c) + "=" + TOTAL_FABRICA;
        }

        /// <summary>
        /// Acessorio and Coluna get their own prefixes; Peca and any other value map to the piece
        /// prefix.
        /// </summary>
        public static string PrefixoCfg(CategoriaSigla c)
        {
            if (c == CategoriaSigla.Acessorio) return PREFIXO_CFG_ACESSORIO;
            if (c == CategoriaSigla.Coluna) return PREFIXO_CFG_COLUNA;
            return PREFIXO_CFG_PECA;
        }

        /// <summary>
        /// Same mapping as PrefixoCfg: Peca and any unlisted value fall to the piece exception key.
        /// </summary>
        public static string ChaveExcecao(CategoriaSigla c)
        {
            if (c == CategoriaSigla.Acessorio) return CHAVE_EXCECAO_ACESSORIO;
            if (c == CategoriaSigla.Coluna) return CHAVE_EXCECAO_COLUNA;
            return CHAVE_EXCECAO_PECA;
        }

        /// <summary>
        /// Only Peca and Acessorio of the tag category have a code table. Every other value throws
        /// instead of falling back, and the message points to RegrasEnumeracao for the Conexao
        /// case.
        /// </summary>
        public static CategoriaSigla CategoriaDe(CategoriaTagRaltaTix categoria)
        {
            switch (categoria)
            {
                case CategoriaTagRaltaTix.Peca: return CategoriaSigla.Peca;
                case CategoriaTagRaltaTix.Acessorio: return CategoriaSigla.Acessorio;
                default: throw new ArgumentOutOfRangeException(
                    "categoria", categoria, "a Conexao nao tem sigla (prefixo + numero: RegrasEnumeracao)");
            }
        }

        public static TabelaSiglas Carregar(CategoriaTagRaltaTix categoria)
        {
            return Carregar(CategoriaDe(categoria));
        }

        /// <summary>
        /// Coluna also gets the piece key, because only Acessorio is tested.
        /// </summary>
        public static string ChaveMarcadorMigracao(CategoriaSigla c)
        {
            return c == CategoriaSigla.Acessorio
                ? "acessorio_condicao_migrada"
                : "peca_condicao_migrada";
        }

        /// <summary>
        /// Returns false when the total says fabrica, even if rule entries remain. Otherwise it
        /// returns true when any entry exists under the prefix, and failing that, true only if a
        /// non-empty exception entry is saved. Any exception thrown by the configuration store is
        /// read as nothing saved.
        /// </summary>
        public static bool TemTabelaGravada(CategoriaSigla c)
        {
            try
            {
                var entradas = ArtemisConfig.GetPrefixEntries(PrefixoCfg(c));
                if (entradas != null && entradas.TryGetValue(SUFIXO_TOTAL, out string total)
                    && _EhTotalFabrica(total))
                    return false;
                if (entradas != null && entradas.Count > 0)
                    return true;
                return !string.IsNullOrEmpty(ArtemisConfig.GetRaw(ChaveExcecao(c), null));
            }
            catch { return false; }
        }

        /// <summary>
        /// Trims and ignores case, so " Fabrica " also counts; null never counts as the factory
        /// value.
        /// </summary>
        private static bool _EhTotalFabrica(string total)
        {
            return total != null
                && string.Equals(total.Trim(), TOTAL_FABRICA, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Covers only piece and accessory keys; column keys need the overload with
        /// CategoriaSigla.Coluna.
        /// </summary>
        public static bool EhChaveDeSigla(string chave)
        {
            return EhChaveDeSigla(chave, CategoriaSigla.Peca) || EhChaveDeSigla(chave, CategoriaSigla.Acessorio);
        }

        /// <summary>
        /// Collects the distinct tag family names named by one saved line, whether it is a rule
        /// line or an exception line of any category. The total line, blank input, unreadable JSON
        /// and any exception all give an empty list. Unlike TiposDaLinha, rule lines count here
        /// even when inactive.
        /// </summary>
        internal static List<string> FamiliasDaLinha(string chave, string valor)
        {
            var r = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(chave) || string.IsNullOrWhiteSpace(valor))
                    return r;
                var k = chave.Trim();
                // For each category the exception key is tested before the prefix, and the first
                // hit returns, so a key is read as at most one kind of line.
                foreach (var c in new[] { CategoriaSigla.Peca, CategoriaSigla.Acessorio, CategoriaSigla.Coluna })
                {
                    if (string.Equals(k, ChaveExcecao(c), StringComparison.OrdinalIgnoreCase))
                    {
                        var excecao = _DeJson<ExcecaoSiglaDto>(valor);
                        if (excecao == null)
                            return r;
                        _AddFam(r, excecao.TagFamilia);
                        _AddFam(r, excecao.ColunaTagFamilia);
                        _AddFam(r, excecao.ColunaTagFamiliaSobe);
                        _AddFam(r, excecao.ColunaTagFamiliaDesce);
                        return r;
                    }
                    var pref = PrefixoCfg(c);
                    if (k.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
                    {
                        // The total line shares the prefix but holds a count or the factory word,
                        // not rule JSON, so it names no family.
                        if (string.Equals(k.Substring(pref.Length), SUFIXO_TOTAL, StringComparison.OrdinalIgnoreCase))
                            return r;
                        var regra = _DeJson<RegraSiglaDto>(valor);
                        if (regra == null)
                            return r;
                        _AddFam(r, regra.TagFamilia);
                        _AddFam(r, regra.TagFamiliaSobe);
                        _AddFam(r, regra.TagFamiliaDesce);
                        return r;
                    }
                }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Returns the distinct family/type pairs that a line can stamp. For each direction (PASSA,
        /// SOBE, DESCE) it asks RegraSigla which family and type apply; when several directions
        /// give the same pair, _AddPar keeps one. Blank input, unreadable JSON, the total line and
        /// any exception give an empty list.
        /// </summary>
        internal static List<KeyValuePair<string, string>> TiposDaLinha(string chave, string valor)
        {
            var r = new List<KeyValuePair<string, string>>();
            try
            {
                if (string.IsNullOrEmpty(chave) || string.IsNullOrWhiteSpace(valor))
                    return r;
                var k = chave.Trim();
                foreach (var c in new[] { CategoriaSigla.Peca, CategoriaSigla.Acessorio, CategoriaSigla.Coluna })
                {
                    if (string.Equals(k, ChaveExcecao(c), StringComparison.OrdinalIgnoreCase))
                    {
                        var excecao = _DeJson<ExcecaoSiglaDto>(valor);
                        if (excecao == null)
                            return r;
                        _AddPar(r, excecao.TagFamilia, excecao.TagTipo);
                        // The exception's plain tag pair comes first, then its column pairs for
                        // each direction.
                        foreach (var s in new[] { "PASSA", "SOBE", "DESCE" })
                            _AddPar(r,
                                RegraSigla.FamiliaPorSentido(excecao.ColunaTagFamilia, excecao.ColunaTagFamiliaSobe, excecao.ColunaTagFamiliaDesce, s),
                                RegraSigla.TipoPorSentido(excecao.ColunaTagTipo, excecao.ColunaTagTipoSobe, excecao.ColunaTagTipoDesce, excecao.ColunaTagFamiliaSobe, excecao.ColunaTagFamiliaDesce, s));
                        return r;
                    }
                    var pref = PrefixoCfg(c);
                    if (k.StartsWith(pref, StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.Equals(k.Substring(pref.Length), SUFIXO_TOTAL, StringComparison.OrdinalIgnoreCase))
                            return r;
                        var regra = _DeJson<RegraSiglaDto>(valor);
                        // Inactive rules stamp nothing, so they contribute no pairs.
                        if (regra == null
                            || !regra.Ativa)
                            return r;
                        foreach (var s in new[] { "PASSA", "SOBE", "DESCE" })
                            _AddPar(r, RegraSigla.FamiliaPorSentido(regra.TagFamilia, regra.TagFamiliaSobe, regra.TagFamiliaDesce, s),
                                RegraSigla.TipoPorSentido(regra.TagTipo, regra.TagTipoSobe, regra.TagTipoDesce, regra.TagFamiliaSobe, regra.TagFamiliaDesce, s));
                        return r;
                    }
                }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// A blank family or type skips the pair. Duplicates are matched on the trimmed family
        /// ignoring case and on the trimmed type exactly, so "Tag X"/"T1" and "tag x"/"T1" collapse
        /// into one, but "Tag X"/"t1" is kept as a separate pair.
        /// </summary>
        private static void _AddPar(List<KeyValuePair<string, string>> r, string fam, string tipo)
        {
            if (string.IsNullOrWhiteSpace(fam) || string.IsNullOrWhiteSpace(tipo))
                return;
            var f = fam.Trim();
            var t = tipo.Trim();
            foreach (var x in r)
                if (string.Equals(x.Key, f, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Value, t, StringComparison.Ordinal))
                    return;
            r.Add(new KeyValuePair<string, string>(f, t));
        }

        /// <summary>
        /// Keeps the first spelling seen; later names equal to it ignoring case are dropped.
        /// </summary>
        private static void _AddFam(List<string> r, string fam)
        {
            if (string.IsNullOrWhiteSpace(fam))
                return;
            var f = fam.Trim();
            foreach (var x in r)
                if (string.Equals(x, f, StringComparison.OrdinalIgnoreCase))
                    return;
            r.Add(f);
        }

        /// <summary>
        /// Any key that starts with the prefix counts, including the total, migracoes and
        /// empty-marker keys, as does the category's exception key.
        /// </summary>
        public static bool EhChaveDeSigla(string chave, CategoriaSigla c)
        {
            if (string.IsNullOrEmpty(chave)) return false;
            var k = chave.Trim();
            return k.StartsWith(PrefixoCfg(c), StringComparison.OrdinalIgnoreCase)
                || string.Equals(k, ChaveExcecao(c), StringComparison.OrdinalIgnoreCase);
        }

        // ================= Resolução =================

        public static ResultadoSigla Resolver(TabelaSiglas tabela, string nomeFamilia, string nomeTipo, string sistema)
        {
            // Null names become empty strings, so rule evaluation sees text rather than null.
            return Resolver(tabela, new ContextoConexao { Familia = nomeFamilia ?? "", Tipo = nomeTipo ?? "", Sistema = sistema ?? "" });
        }

        /// <summary>
        /// Finds the code and the tag separately: each one comes from the first active rule, in
        /// table order, that has that item and whose tree matches the context under
        /// RegrasEnumeracao.Avaliar. Example: if rule 0 has only a tag, rule 1 only a code, and
        /// both match, the tag comes from 0 and the code from 1. When an index is still negative
        /// after the loop, the exception supplies that value and SiglaDaExcecao or TagDaExcecao is
        /// set.
        /// </summary>
        public static ResultadoSigla Resolver(TabelaSiglas tabela, ContextoConexao ctx)
        {
            var r = new ResultadoSigla();
            // A table without an exception still resolves, using the default one from
            // ExcecaoSigla.Padrao.
            var exc = tabela != null ? tabela.Excecao : null;
            if (exc == null)
                exc = ExcecaoSigla.Padrao();
            var excecao = exc;

            if (tabela != null && tabela.Regras != null && ctx != null)
            {
                for (int i = 0; i < tabela.Regras.Count; i++)
                {
                    var regra = tabela.Regras[i];
                    if (regra == null || !regra.Ativa)
                        continue;
                    // A rule's tree is evaluated only while it can still fill an empty slot, so
                    // rules that could only fill an already taken slot are skipped without
                    // evaluation.
                    bool pegaSigla = r.IndiceRegraSigla < 0 && regra.TemSigla;
                    bool pegaTag = r.IndiceRegraTag < 0 && regra.TemTag;
                    if (!pegaSigla && !pegaTag)
                        continue;
                    if (RegrasEnumeracao.Avaliar(regra.Raiz, ctx, 0))
                    {
                        if (pegaSigla)
                        {
                            r.Sigla = regra.Sigla.Trim();
                            r.IndiceRegraSigla = i;
                        }
                        if (pegaTag)
                        {
                            r.TagFamilia = regra.TagFamilia.Trim();
                            r.TagTipo = (regra.TagTipo ?? "").Trim();
                            r.IndiceRegraTag = i;
                        }
                        // Stops as soon as both slots are filled; later matches could not change
                        // the result.
                        if (r.IndiceRegraSigla >= 0 && r.IndiceRegraTag >= 0)
                            break;
                    }
                }
            }

            if (r.IndiceRegraSigla < 0)
            {
                r.Sigla = excecao.SiglaEfetiva;
                r.SiglaDaExcecao = true;
            }
            if (r.IndiceRegraTag < 0)
            {
                r.TagFamilia = (excecao.TagFamilia ?? "").Trim();
                r.TagTipo = (excecao.TagTipo ?? "").Trim();
                r.TagDaExcecao = true;
            }
            return r;
        }

        /// <summary>
        /// Builds the column decision on top of Resolver for one direction. The exception fills in
        /// only when no rule matched at all: a rule that gave only a tag leaves Prefixo null, and a
        /// rule that gave only a code leaves Familia and Tipo unset. A matched code that is blank
        /// after trimming also becomes a null prefix.
        /// </summary>
        public static DecisaoColuna DecidirColuna(TabelaSiglas tabela, ContextoConexao ctx, string sentido)
        {
            var d = new DecisaoColuna();
            var r = Resolver(tabela, ctx);
            var exc = tabela != null ? tabela.Excecao : null;
            if (exc == null)
                exc = ExcecaoSigla.Padrao();
            var excecao = exc;
            d.IndiceRegraSigla = r.IndiceRegraSigla;
            d.IndiceRegraTag = r.IndiceRegraTag;
            d.NenhumaRegra = r.IndiceRegraSigla < 0 && r.IndiceRegraTag < 0;
            if (r.IndiceRegraSigla >= 0)
                d.Prefixo = (r.Sigla ?? "").Trim() is string s && s.Length > 0 ? s : null;
            else if (d.NenhumaRegra)
            {
                d.Prefixo = excecao.SiglaEfetiva;
                d.PrefixoDaExcecao = true;
            }
            // The tag rule is read back from tabela.Regras by index, so the index is checked
            // against the list length before use.
            if (r.IndiceRegraTag >= 0 && tabela?.Regras is { } regras && r.IndiceRegraTag < regras.Count)
            {
                var rt = regras[r.IndiceRegraTag];
                // FamiliaDoSentido and TipoDoSentido choose the passing, rising or falling tag of
                // that rule for the given direction; null results become empty strings.
                d.Familia = (rt?.FamiliaDoSentido(sentido) ?? "").Trim();
                d.Tipo = (rt?.TipoDoSentido(sentido) ?? "").Trim();
            }
            else if (d.NenhumaRegra)
            {
                // The exception's column tag is used only when its family for this direction is
                // non-blank; otherwise no tag is set and TagDaExcecao stays unset.
                var f = (excecao.ColunaFamiliaDoSentido(sentido) ?? "").Trim();
                if (f.Length > 0)
                {
                    d.Familia = f;
                    d.Tipo = (excecao.ColunaTipoDoSentido(sentido) ?? "").Trim();
                    d.TagDaExcecao = true;
                }
            }
            return d;
        }

        /// <summary>Siglas (iguais, sem distinção de maiúsculas) que aparecem em mais de UMA linha
        /// ATIVA.
        /// <param name="tabela">cópia do quadro.</param>
        /// <returns>cada sigla repetida, em ordem alfabética.</returns></summary>
        public static List<string> SiglasRepetidas(TabelaSiglas tabela)
        {
            // Counts the trimmed codes of active rules that have a code, ignoring case. The
            // dictionary keeps the first spelling seen, so "CS" followed by "cs" is reported once,
            // as "CS". The result is sorted in ordinal order.
            var cont = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (tabela != null && tabela.Regras != null)
            {
                foreach (var r in tabela.Regras)
                {
                    if (r == null || !r.Ativa || !r.TemSigla)
                        continue;
                    var s = r.Sigla.Trim();
                    cont[s] = cont.TryGetValue(s, out var c) ? c + 1 : 1;
                }
            }
            return cont
                .Where(kv => kv.Value > 1)
                .Select(kv => kv.Key)
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Only for column tables. Lists, in table order, the indices of active rules whose trimmed
        /// code equals the exception's effective code ignoring case; an empty exception code gives
        /// no matches.
        /// </summary>
        public static List<int> RegrasComSiglaDaExcecao(TabelaSiglas tabela)
        {
            var achados = new List<int>();
            if (tabela == null || tabela.Regras == null || tabela.Categoria != CategoriaSigla.Coluna)
                return achados;
            var exc = (tabela.Excecao ?? ExcecaoSigla.Padrao()).SiglaEfetiva ?? "";
            var codigo = exc.Trim();
            if (codigo.Length == 0)
                return achados;
            for (var i = 0; i < tabela.Regras.Count; i++)
            {
                var r = tabela.Regras[i];
                if (r != null && r.Ativa
                    && r.TemSigla && string.Equals(r.Sigla.Trim(), codigo, StringComparison.OrdinalIgnoreCase))
                    achados.Add(i);
            }
            return achados;
        }

        // ================= Tabela padrão (de fábrica) =================

        public static TabelaSiglas Padrao(CategoriaSigla c)
        {
            // Table order is match priority, because Resolver takes the first match. Pieces get
            // the sanitary fixtures, then drainage, then rules matched on lists of alternative
            // spellings; accessories get valves and registers, drainage, then another
            // alternative-spelling list. Column tables also replace the exception with one that
            // carries the generic column tag.
            var tabela = new TabelaSiglas { Categoria = c, Excecao = ExcecaoSigla.Padrao() };
            if (c == CategoriaSigla.Coluna)
            {
                tabela.Regras.AddRange(_ColunasPorSistema());
                tabela.Excecao = _ExcecaoColunaD340();
                return tabela;
            }
            if (c == CategoriaSigla.Peca)
            {
                tabela.Regras.AddRange(_AparelhosSanitarios());
                tabela.Regras.AddRange(_Drenagem());
                // Factory pieces use the newest CXA tree (D-339C) and the piece VB rule; the
                // migrations compare saved trees against these same builders.
                tabela.Regras.Add(_RCxaD339C());
                tabela.Regras.Add(_RVbPecaD339());
                tabela.Regras.Add(_R("CRN", "Caixa reguladora de nível", new[] { "reguladora", "nivel" }));
                tabela.Regras.Add(_R("CAV", "Cavalete de hidrômetro", new[] { "cavalete" }));
                tabela.Regras.Add(_R("BV", "Bandeja de vazamento", new[] { "bandeja" }));
                tabela.Regras.Add(_R("CXA", "Caixa d'água", null, new[] { "caixa d_agua", "caixa d’agua", "caixa d´agua", "reservatorio de polietileno" }));
                tabela.Regras.Add(_R("PS", "Placa / coletor solar", null, new[] { "coletor solar", "coletor banho", "placa solar", "solar collector" }));
                tabela.Regras.Add(_R("BI", "Base de inércia de bomba", null, new[] { "base de inercia", "inercia anti", "antivibrat" }));
                tabela.Regras.Add(_R("BSA", "Bacia sanitária", null, new[] { "bacia sanitaria", "vaso sanitario" }));
                tabela.Regras.Add(_R("MLR", "Máquina de lavar roupas", null, new[] { "lava roupas", "lava-roupas", "lavadora" }));
                tabela.Regras.Add(_R("GLP", "Cilindro de gás", null, new[] { "cilindro de gas", "glp" }));
                tabela.Regras.Add(_R("CIS", "Cisterna", null, new[] { "cisterna" }));
                tabela.Regras.Add(_R("PG", "Ponto de gás", null, new[] { "gas - ", "ponto de gas" }));
                tabela.Regras.Add(_R("TRT", "Triturador de pia", null, new[] { "triturador", "insinkerator", "inskinkerator" }));
                tabela.Regras.Add(_R("FIL", "Filtro", null, new[] { "filtro sob bancada", "filtro de agua", "purificador" }));
                tabela.Regras.Add(_R("CDV", "Conector de derivação", null, new[] { "conector_derivacao", "conector de derivacao" }));
                tabela.Regras.Add(_R("BLR", "Boiler / aquecedor de acumulação", null, new[] { "boiler", "aquecedor de acumulacao" }));
                tabela.Regras.Add(_R("EF", "Engate flexível", null, new[] { "flexivel", "engate" }, new[] { "junta" }));
                tabela.Regras.Add(_R("DAC", "Dreno de ar-condicionado", null, new[] { "drenoac", "dreno ac", "dreno de ar", "dreno_ac" }));
                tabela.Regras.Add(_R("VE", "Válvula de escoamento / adaptador", null, new[] { "valvula americana", "adva", "valvula de escoamento" }));
                tabela.Regras.Add(_R("RSC", "Caixa seca / ralo seco", null, new[] { "caixa seca" }));
                tabela.Regras.Add(_R("CHP", "Choppeira", null, new[] { "choppeira", "chopeira" }));
            }
            else
            {
                tabela.Regras.AddRange(_RegistrosEValvulas());
                tabela.Regras.AddRange(_Drenagem());
                tabela.Regras.AddRange(_AcessoriosG0811());
            }
            return tabela;
        }

        /// <summary>
        /// Rebuilds the three example rows, so that _TirarExemplosD259 can recognise unedited
        /// copies in a saved table by their JSON.
        /// </summary>
        private static List<RegraSigla> _ExemplosD259()
        {
            var r = new List<RegraSigla>();
            r.Add(_RExemploD259(ROTULO_EXEMPLO_LAVATORIO_D259, new[] { "lavatorio" }));
            r.Add(_RExemploD259(ROTULO_EXEMPLO_BACIA_D259, new[] { "bacia" }));
            r.Add(_RExemploD259(ROTULO_EXEMPLO_GORDURA_D259, new[] { "caixa", "gordura" }));
            return r;
        }

        /// <summary>
        /// The example rows have an empty code, so they only stamp the larger tag family and type
        /// set here.
        /// </summary>
        private static RegraSigla _RExemploD259(string rotulo, string[] todos)
        {
            var r = _R("", rotulo, todos);
            r.TagFamilia = "RaltaTix - Tag Peça Hidrossanitária (maior)";
            r.TagTipo = "RaltaTix - Peça Hidrossanitária - Tag";
            return r;
        }

        private static bool _EhRotuloExemploD259(string rotulo)
        {
            var r = (rotulo ?? "").Trim();
            return r == ROTULO_EXEMPLO_LAVATORIO_D259
                || r == ROTULO_EXEMPLO_BACIA_D259
                || r == ROTULO_EXEMPLO_GORDURA_D259;
        }

        /// <summary>
        /// Piece tables only. ExemplosD259 is cleared even when D-277 is already marked. Rows
        /// identical to an example (ignoring ids) are removed; rows that keep an example label but
        /// differ stay and are reported. The loop runs backwards so that RemoveAt does not shift
        /// rows not yet visited, and Insert(0) keeps the edited labels in table order.
        /// </summary>
        private static void _TirarExemplosD259(TabelaSiglas t, string marcas)
        {
            if (t == null || t.Categoria != CategoriaSigla.Peca || t.Regras == null)
                return;
            if (t.Excecao != null)
                t.Excecao.ExemplosD259 = false;
            if (_TemMarca(marcas, MIGRACAO_D277))
                return;
            var exemplos = _ExemplosD259().Select(_JsonSemIdsDaRegra).ToList();
            var tiradas = 0;
            var editadas = new List<string>();
            for (var i = t.Regras.Count - 1; i >= 0; i--)
            {
                var r = t.Regras[i];
                if (r == null)
                    continue;
                if (exemplos.Contains(_JsonSemIdsDaRegra(r)))
                {
                    t.Regras.RemoveAt(i);
                    tiradas++;
                }
                else if (_EhRotuloExemploD259(r.Rotulo))
                    editadas.Insert(0, (r.Rotulo ?? "").Trim());
            }
            // With nothing removed or kept, the message lists are not created.
            if (tiradas == 0 && editadas.Count == 0)
                return;
            if (t.Migracoes == null)
                t.Migracoes = new List<string>();
            if (t.MigracoesTela == null)
                t.MigracoesTela = new List<string>();
            if (tiradas > 0)
            {
                t.Migracoes.Add("D-277: " + tiradas.ToString(CultureInfo.InvariantCulture) + " linha(s)-exemplo da tag maior (D-259) sairam de Siglas - agora sao cartoes em Condicoes - grava no proximo Salvar da aba");
                // One removed row gives the singular text; e.g. three gives "3 linhas de exemplo
                // saíram".
                t.MigracoesTela.Add((tiradas == 1
                    ? "1 linha de exemplo saiu"
                    : tiradas.ToString() + " linhas de exemplo saíram")
                    + " daqui: agora são condições na aba Condições (grava no próximo Salvar)");
            }
            foreach (var rotulo in editadas)
            {
                t.Migracoes.Add("D-277: linha '" + RegrasEnumeracao.Normalizar(rotulo) + "' (exemplo da D-259) editada, NAO mexida");
                t.MigracoesTela.Add("a linha “" + rotulo + "” foi editada e ficou; os exemplos agora ficam em Condições");
            }
        }

        /// <summary>
        /// Serializes through the same DTO used for saving, so the tags and flags take part in the
        /// comparison along with the tree.
        /// </summary>
        private static string _JsonSemIdsDaRegra(RegraSigla r)
        {
            return _SemIds(_Json(_DtoDaRegra(r)));
        }

        // ================= Condições de nome =================

        public static List<string[]> ClausulasDeNome(No raiz, bool paraCima)
        {
            var saida = new List<string[]>();
            if (raiz == null)
                return paraCima ? null : saida;
            return _ColetarClausulas(raiz, paraCima, saida, 0) ? saida : null;
        }

        private static bool _ColetarClausulas(No no, bool paraCima, List<string[]> l, int prof)
        {
            // Negated nodes and trees deeper than 12 levels are not read: they are dropped on the
            // implying side and make the implied side fail.
            if (no == null || prof > 12 || no.Negado) // defesa contra árvore suja
                return !paraCima;
            if (string.Equals(no.Tipo, "Grupo", StringComparison.OrdinalIgnoreCase))
            {
                var filhos = no.Filhos ?? new List<No>();
                if (filhos.Count == 0)
                    return !paraCima;
                // AND groups recurse into each child. Any other group must be a flat list of
                // readable terms and becomes a single clause; one unreadable child drops the whole
                // group on the implying side and fails the implied side.
                if (no.Composicao.GetValueOrDefault() == TipoComposicao.E)
                {
                    foreach (var f in filhos)
                        if (!_ColetarClausulas(f, paraCima, l, prof + 1))
                            return false;
                    return true;
                }
                var termos = new List<string>();
                foreach (var f in filhos)
                {
                    var t = _TermoDeNome(f, paraCima);
                    if (t == null)
                        return !paraCima;
                    termos.Add(t);
                }
                l.Add(termos.ToArray());
                return true;
            }
            // A single leaf becomes a one-term clause.
            var basico = _TermoDeNome(no, paraCima);
            if (basico == null)
                return !paraCima;
            l.Add(new[] { basico });
            return true;
        }

        /// <summary>
        /// A term is a non-negated leaf on family or type name with a non-empty normalized value.
        /// Contem is always accepted. Igual and ComecaCom are accepted only when paraCima is false,
        /// because a name that equals a text, or starts with it, also contains it, but the reverse
        /// does not hold.
        /// </summary>
        private static string _TermoDeNome(No no, bool paraCima)
        {
            if (no == null || no.Negado
                || !string.Equals(no.Tipo, "Regra", StringComparison.OrdinalIgnoreCase))
                return null;
            var c = no.Campo.GetValueOrDefault();
            if (c != CampoRegra.NomeFamilia && c != CampoRegra.NomeTipo)
                return null;
            if (!no.Operador.HasValue)
                return null;
            var op = no.Operador.Value;
            if (op != OperadorRegra.Contem
                && !(!paraCima && (op == OperadorRegra.Igual || op == OperadorRegra.ComecaCom)))
                return null;
            var t = RegrasEnumeracao.Normalizar(no.ValorTexto ?? "").Trim();
            if (t.Length > 0)
                return t;
            return null;
        }

        /// <summary>
        /// Reads old condition rows [field, operator, term, connector] into the same clause shape,
        /// but only when every row is a "contem" on family or type name with a non-empty term.
        /// Mixing E and OU gives null. All OU puts every term into one clause; otherwise each term
        /// becomes its own clause. Example: bacia, then sifao with OU → [[bacia, sifao]]; with E →
        /// [[bacia], [sifao]].
        /// </summary>
        public static List<string[]> ClausulasDeCondicaoAnterior(IList<string[]> regras)
        {
            if (regras == null || regras.Count == 0)
                return null;
            bool temE = false, temOu = false;
            var termos = new List<string>();
            for (var i = 0; i < regras.Count; i++)
            {
                var r = regras[i];
                if (r == null || r.Length < 3)
                    return null;
                var campo = RegrasEnumeracao.Normalizar(r[0] ?? "").Trim();
                var op = RegrasEnumeracao.Normalizar(r[1] ?? "").Trim();
                var termo = RegrasEnumeracao.Normalizar(r[2] ?? "").Trim();
                if ((campo != "nome da familia" && campo != "tipo da familia")
                    || op != "contem" || termo.Length == 0)
                    return null;
                if (i > 0)
                {
                    // The connector joins a row to the rows before it, so it is read from the
                    // second row on; a missing fourth element or anything other than OU counts as
                    // E.
                    if (r.Length > 3 && string.Equals((r[3] ?? "").Trim(), "OU",
                        StringComparison.OrdinalIgnoreCase))
                        temOu = true;
                    else
                        temE = true;
                }
                termos.Add(termo);
            }
            if (temE && temOu)
                return null;
            var saida = new List<string[]>();
            if (temOu)
            {
                saida.Add(termos.ToArray());
            }
            else
            {
                foreach (var t in termos)
                    saida.Add(new[] { t });
            }
            return saida;
        }

        /// <summary>
        /// Proves that every name matching baixo also matches cima. Each clause of cima needs some
        /// clause of baixo whose every alternative contains one of cima's terms, because a name
        /// holding "bacia sifonada" also holds "bacia". Example: baixo [[bacia sifonada, bacia de]]
        /// with cima [[bacia]] gives true; cima [[bacia], [ralo]] gives false, since no clause of
        /// baixo covers "ralo". Null or empty lists give false.
        /// </summary>
        public static bool ClausulasImplicam(List<string[]> baixo, List<string[]> cima)
        {
            if (baixo == null || cima == null || baixo.Count == 0 || cima.Count == 0)
                return false;
            foreach (var c in cima)
            {
                var achou = false;
                foreach (var b in baixo)
                {
                    // An empty clause proves nothing, so it is skipped rather than counted as
                    // covering.
                    if (b == null || b.Length == 0)
                        continue;
                    var todos = true;
                    foreach (var t in b)
                    {
                        var acha = false;
                        foreach (var x in c)
                        {
                            if (t.IndexOf(x, StringComparison.Ordinal) >= 0)
                            {
                                acha = true;
                                break;
                            }
                        }
                        if (!acha)
                        {
                            todos = false;
                            break;
                        }
                    }
                    if (todos)
                    {
                        achou = true;
                        break;
                    }
                }
                if (!achou)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first earlier active tag rule j, with a different family|type, whose name
        /// clauses are implied by rule i's clauses. Then every name matching i also matches j, j
        /// takes the tag first, and i's tag is never used. Returns -1 when there is no such rule,
        /// or when i is 0 or out of range, inactive, has no tag, or the table is a column table.
        /// </summary>
        public static int EncobertaPorTag(TabelaSiglas t, int i)
        {
            if (t == null || t.Regras == null || i <= 0 || i >= t.Regras.Count)
                return -1;
            if (t.Categoria == CategoriaSigla.Coluna)
                return -1;
            var cima = t.Regras[i];
            if (cima == null || !cima.Ativa || !cima.TemTag)
                return -1;
            // Rule i is read as the implying side, so its non-name conditions are dropped; an
            // earlier rule has to be fully readable as names to count.
            var clausulasCima = ClausulasDeNome(cima.Raiz, false);
            if (clausulasCima == null || clausulasCima.Count == 0)
                return -1;
            var tipoCima = (cima.TagFamilia ?? "").Trim() + "|" + (cima.TagTipo ?? "").Trim();
            for (var j = 0; j < i; j++)
            {
                var baixo = t.Regras[j];
                if (baixo == null || !baixo.Ativa || !baixo.TemTag)
                    continue;
                // An earlier rule that stamps the same family and type (ignoring case) hides
                // nothing, because the outcome would be identical.
                if (string.Equals((baixo.TagFamilia ?? "").Trim() + "|" + (baixo.TagTipo ?? "").Trim(),
                    tipoCima, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (ClausulasImplicam(clausulasCima, ClausulasDeNome(baixo.Raiz, true)))
                    return j;
            }
            return -1;
        }

        // ================= Tabelas de fábrica =================

        private static List<RegraSigla> _ColunasPorSistema()
        {
            return new List<RegraSigla>
            {
                _ComTagColunaGeralD362(_RColuna("VD", "Válvula de descarga", "válvula de descarga", "VD")),
                _ComTagColunaGeralD362(_RColuna("REC", SIS_D340_REC, "recalque", "REC")),
                _ComTagColunaGeralD362(_RColunaAlimentacaoD348()),
                _ComTagColunaGeralD362(_RColuna("AC", "Dreno de ar condicionado", "dreno", "AC")),
                _ComTagColunaD340(_RColunaPluvialD228(), SIS_D340_PL),
                _ComTagColunaD340(_RColunaAquecidaD342(), SIS_D340_AQ),
                _ComTagColunaD340(_RColuna("AF", "Água fria", "fria", "AF"), SIS_D340_AF),
                _ComTagColunaD340(_RColuna("CV", SIS_D340_CV, "ventila", "CV"), SIS_D340_CV),
                _ComTagColunaD340(_RColunaD214(_RColuna("EG", SIS_D340_EG, "esgoto", "EG"), TERMO_D214_EG), SIS_D340_EG),
            };
        }

        /// <summary>
        /// Changes the given rule and returns it: family plus the Passa, Sobe and Desce tag types
        /// of that system.
        /// </summary>
        private static RegraSigla _ComTagColunaD340(RegraSigla r, string sistema)
        {
            r.TagFamilia = "RaltaTix - Tag Coluna";
            r.TagTipo = TagConexaoPadrao.TipoTagColuna(sistema, "Passa");
            r.TagTipoSobe = TagConexaoPadrao.TipoTagColuna(sistema, "Sobe");
            r.TagTipoDesce = TagConexaoPadrao.TipoTagColuna(sistema, "Desce");
            return r;
        }

        /// <summary>
        /// Applies the generic tag and sets MigracaoD362, so that _MigrarColunaGeralD362 skips
        /// factory-built rules.
        /// </summary>
        private static RegraSigla _ComTagColunaGeralD362(RegraSigla r)
        {
            _ComTagColunaD340(r, SIS_D340_GENERICA);
            r.MigracaoD362 = true;
            return r;
        }

        /// <summary>
        /// Codes other than VD, REC, AL and AC return null, and _MigrarColunaGeralD362 then leaves
        /// that rule's tags alone.
        /// </summary>
        private static string _SistemaD362DaSigla(string sigla)
        {
            switch ((sigla ?? "").Trim())
            {
                case "VD": return SIS_D340_VD;
                case "REC": return SIS_D340_REC;
                case "AL": return SIS_D340_AL;
                case "AC": return SIS_D340_AC;
                default: return null;
            }
        }

        /// <summary>
        /// True only when the rule's family and its three types equal the factory tags for that
        /// system, trimmed and compared exactly, and it has no per-direction family. A rule
        /// carrying any custom tag is not treated as the factory one.
        /// </summary>
        private static bool _TemTagColunaD340(RegraSigla r, string sistema)
        {
            if (r == null)
                return false;
            var fab = _ComTagColunaD340(new RegraSigla(), sistema);
            var mesmaFab = string.Equals((r.TagFamilia ?? "").Trim(), fab.TagFamilia, StringComparison.Ordinal)
                && string.Equals((r.TagTipo ?? "").Trim(), fab.TagTipo, StringComparison.Ordinal)
                && string.Equals((r.TagTipoSobe ?? "").Trim(), fab.TagTipoSobe, StringComparison.Ordinal)
                && string.Equals((r.TagTipoDesce ?? "").Trim(), fab.TagTipoDesce, StringComparison.Ordinal)
                && string.IsNullOrWhiteSpace(r.TagFamiliaSobe)
                && string.IsNullOrWhiteSpace(r.TagFamiliaDesce);
            return mesmaFab;
        }

        /// <summary>
        /// Checks column rules not yet flagged whose code is one of the flagged factory codes. The
        /// flag is set anyway, so each rule is checked once; its tags switch to the generic ones
        /// only if its tree equals the factory tree and its tags are the system-specific factory
        /// set. The AL factory tree includes "abastec", so an AL rule can pass only after the D-348
        /// step, which _Montar runs first.
        /// </summary>
        private static void _MigrarColunaGeralD362(TabelaSiglas t)
        {
            if (t == null || t.Categoria != CategoriaSigla.Coluna || t.Regras == null)
                return;
            if (t.Migracoes == null)
                t.Migracoes = new List<string>();
            if (t.MigracoesTela == null)
                t.MigracoesTela = new List<string>();
            var migra = new Dictionary<string, RegraSigla>(StringComparer.Ordinal);
            foreach (var c in _ColunasPorSistema())
                if (c != null && c.MigracaoD362)
                    migra[(c.Sigla ?? "").Trim()] = c;
            for (var i = 0; i < t.Regras.Count; i++)
            {
                var r = t.Regras[i];
                if (r == null || r.MigracaoD362)
                    continue;
                if (!migra.TryGetValue((r.Sigla ?? "").Trim(), out var fab))
                    continue;
                var sis = _SistemaD362DaSigla(fab.Sigla);
                r.MigracaoD362 = true;
                if (sis != null && _MesmaArvore(r.Raiz, fab.Raiz)
                    && _TemTagColunaD340(r, sis)) {
                    _ComTagColunaD340(r, SIS_D340_GENERICA);
                    var sigla = (r.Sigla ?? "").Trim();
                    // Positions in messages are one-based with two digits: index 0 is shown as
                    // "01".
                    var nn = (i + 1).ToString("00", CultureInfo.InvariantCulture);
                    t.Migracoes.Add($"regra {nn} ({sigla}): a tag '{TagConexaoPadrao.TipoTagColuna(sis, "*")}' -> a geral 'Coluna - Generica - *' (D-362) - grava no proximo Salvar da aba");
                    t.MigracoesTela.Add($"regra {nn} ({sigla}) passa a usar a seta geral da RaltaTix - Tag Coluna (grava no próximo Salvar)");
                }
            }
        }

        /// <summary>
        /// Default exception plus the generic column tag for all three directions, so unmatched
        /// column names still get a tag.
        /// </summary>
        private static ExcecaoSigla _ExcecaoColunaD340()
        {
            var e = ExcecaoSigla.Padrao();
            e.ColunaTagFamilia = "RaltaTix - Tag Coluna";
            e.ColunaTagTipo = TagConexaoPadrao.TipoTagColuna(SIS_D340_GENERICA, "Passa");
            e.ColunaTagTipoSobe = TagConexaoPadrao.TipoTagColuna(SIS_D340_GENERICA, "Sobe");
            e.ColunaTagTipoDesce = TagConexaoPadrao.TipoTagColuna(SIS_D340_GENERICA, "Desce");
            return e;
        }

        /// <summary>
        /// Shape: an AND root with one OR group, holding one AND group per field (system, family,
        /// type, material) that requires "pluv" and none of the vetoes in that same field. A null
        /// vetos falls back to all three words; an empty list leaves only the "pluv" test. The
        /// result carries the D-214 flag as built.
        /// </summary>
        private static RegraSigla _RColunaPluvialD220(IList<string> vetos = null)
        {
            var campos = new[]
            {
                CampoRegra.NomeSistema, CampoRegra.NomeFamilia,
                CampoRegra.NomeTipo, CampoRegra.NomeMaterial,
            };
            var grupos = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
            foreach (var campo in campos)
                grupos.Filhos.Add(_GrupoPluvialD220(campo, vetos ?? VETOS_D220_PL));
            var raiz = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            raiz.Filhos.Add(grupos);
            return new RegraSigla
            {
                Ativa = true,
                Sigla = "PL",
                Rotulo = SIS_D340_PL,
                Raiz = raiz,
                MigracaoD214 = true,
            };
        }

        /// <summary>
        /// One field's branch: "pluv" present and each veto absent, all in that field.
        /// </summary>
        private static No _GrupoPluvialD220(CampoRegra campo, IList<string> vetos)
        {
            var g = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            g.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.Contem, TERMO_D220_PL));
            foreach (var v in vetos)
                g.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.NaoContem, v));
            return g;
        }

        /// <summary>
        /// Adds system-name vetoes directly under the AND root, so they bar every field. The list
        /// used is vetosSistema, else vetos, else the default; an empty vetosSistema therefore adds
        /// none, which the migration uses when no other rule catches those words in the system
        /// name.
        /// </summary>
        private static RegraSigla _RColunaPluvialD228(
            IList<string> vetos = null, IList<string> vetosSistema = null)
        {
            var r = _RColunaPluvialD220(vetos);
            foreach (var v in vetosSistema ?? vetos ?? VETOS_D220_PL)
                r.Raiz.Filhos.Add(RegraEnumeracao.NovaRegra(
                    CampoRegra.NomeSistema, OperadorRegra.NaoContem, v));
            r.MigracaoD228 = true;
            return r;
        }

        /// <summary>
        /// Builds the D-220 tree for every subset of the three vetoes, so a saved tree with any
        /// subset is recognised. Bit i of m selects VETOS_D220_PL[i]: m runs from 7 down to 0, e.g.
        /// m=5 (binary 101) selects "fria" and "ventila", and m=0 selects none, giving eight trees
        /// in all.
        /// </summary>
        private static List<No> _ArvoresPluvialD220()
        {
            var l = new List<No>();
            var n = VETOS_D220_PL.Length;
            for (var m = (1 << n) - 1; m >= 0; m--)
            {
                var sel = new List<string>();
                for (var i = 0; i < n; i++)
                    if ((m & (1 << i)) != 0)
                        sel.Add(VETOS_D220_PL[i]);
                l.Add(_RColunaPluvialD220(sel).Raiz);
            }
            return l;
        }

        /// <summary>
        /// Shape: an AND root holding one OR group, followed by system-name vetoes. The OR has, for
        /// each of four fields, "quente" without the vetoes in that field, plus " AQ -" in family,
        /// type or material with no veto. The fallbacks for vetos and vetosSistema work as in
        /// _RColunaPluvialD228.
        /// </summary>
        private static RegraSigla _RColunaAquecidaD342(IList<string> vetos = null, IList<string> vetosSistema = null)
        {
            var raiz = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
            foreach (var campo in new[]
                {
                    CampoRegra.NomeSistema, CampoRegra.NomeFamilia,
                    CampoRegra.NomeTipo, CampoRegra.NomeMaterial,
                })
            {
                var no = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
                no.Filhos.Add(RegraEnumeracao.NovaRegra(campo,
                    OperadorRegra.Contem, TERMO_D342_AQ));
                foreach (var v in vetos ?? VETOS_D342_AQ)
                    no.Filhos.Add(RegraEnumeracao.NovaRegra(campo,
                        OperadorRegra.NaoContem, v));
                raiz.Filhos.Add(no);
            }
            foreach (var campo in new[]
                {
                    CampoRegra.NomeFamilia, CampoRegra.NomeTipo, CampoRegra.NomeMaterial,
                })
                raiz.Filhos.Add(RegraEnumeracao.NovaRegra(campo,
                    OperadorRegra.Contem, " AQ -"));
            var regra = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            regra.Filhos.Add(raiz);
            foreach (var v in vetosSistema ?? vetos ?? VETOS_D342_AQ)
                regra.Filhos.Add(RegraEnumeracao.NovaRegra(
                    CampoRegra.NomeSistema, OperadorRegra.NaoContem, v));
            return new RegraSigla
            {
                Ativa = true,
                Sigla = "AQ",
                Rotulo = "Água quente",
                Raiz = regra,
                MigracaoD342 = true,
            };
        }

        /// <summary>
        /// Returns the vetoes for which no other active rule (index j different from i) has a
        /// "contains" leaf with exactly that term, on the given field when one is given. The
        /// migrations keep a veto only when such a rule exists, so the names it turns away still
        /// reach another rule instead of the exception.
        /// </summary>
        private static List<string> _VetosSemRegra(TabelaSiglas t, int i, IList<string> vetos,
            CampoRegra? campo)
        {
            var faltam = new List<string>();
            foreach (var v in vetos)
            {
                var tem = false;
                for (var j = 0; j < t.Regras.Count && !tem; j++)
                {
                    var r = t.Regras[j];
                    if (j != i && r != null && r.Ativa)
                        tem = _TemFolhaContem(r.Raiz, v, campo);
                }
                if (!tem)
                    faltam.Add(v);
            }
            return faltam;
        }

        /// <summary>
        /// Searches the whole tree on any field, ignoring negation, and compares the trimmed value
        /// ignoring case.
        /// </summary>
        private static bool _TemFolhaNaoContem(No n, string termo)
        {
            if (n == null)
                return false;
            if (n.Tipo == "Regra" && n.Operador.GetValueOrDefault() == OperadorRegra.NaoContem
                && string.Equals((n.ValorTexto ?? "").Trim(), termo, StringComparison.OrdinalIgnoreCase))
                return true;
            if (n.Filhos != null)
                foreach (var f in n.Filhos)
                    if (_TemFolhaNaoContem(f, termo))
                        return true;
            return false;
        }

        /// <summary>
        /// Handles each unflagged column rule in one of three ways. A rule with the old factory AQ
        /// tree is rebuilt with the vetoes another rule can catch, or only noted when there are
        /// none. A rule already on the new tree is just flagged. Any other rule coded AQ is
        /// flagged, and noted if it has no "fria" veto. All other rules stay unflagged and are
        /// checked again on the next load.
        /// </summary>
        private static void _MigrarAquecidaD342(TabelaSiglas t)
        {
            if (t == null || t.Categoria != CategoriaSigla.Coluna
                || t.Regras == null)
                return;
            if (t.Migracoes == null)
                t.Migracoes = new List<string>();
            if (t.MigracoesTela == null)
                t.MigracoesTela = new List<string>();
            // The AQ tree before this step, built by _RColuna: "quente" in four fields, or the "
            // AQ -" segment.
            var fab = _RColuna("AQ", "Água quente", TERMO_D342_AQ, "AQ");
            var quente = _RColunaAquecidaD342();
            for (var i = 0; i < t.Regras.Count; i++)
            {
                var r = t.Regras[i];
                if (r == null || r.MigracaoD342)
                    continue;
                var sigla = (r.Sigla ?? "").Trim();
                var nn = (i + 1).ToString("00", CultureInfo.InvariantCulture);
                var quais = "regra " + nn + " '" + (string.IsNullOrWhiteSpace(r.Rotulo)
                    ? sigla : r.Rotulo.Trim()) + "' (" + sigla + ")";
                if (_MesmaArvore(r.Raiz, fab.Raiz))
                {
                    // ficam holds the vetoes that some other rule catches in any field, and
                    // ficamSis those also caught in the system name. Example: with an AF rule that
                    // has "fria" on system, family, type and material, both lists are ["fria"].
                    var faltam = _VetosSemRegra(t, i, VETOS_D342_AQ, null);
                    var ficam = VETOS_D342_AQ
                        .Where(v => !faltam.Contains(v)).ToList();
                    var faltamSis = _VetosSemRegra(t, i, VETOS_D342_AQ, CampoRegra.NomeSistema);
                    var ficamSis = ficam
                        .Where(v => !faltamSis.Contains(v)).ToList();
                    r.MigracaoD342 = true;
                    if (ficam.Count == 0)
                    {
                        t.Migracoes.Add(quais + ": SEM o veto 'fria' do D-342 - esta tabela nao tem regra ativa que pegue 'fria' (o nome iria para a excecao); NAO mexida");
                        t.MigracoesTela.Add("regra " + nn + " (" + sigla + ") não ganhou o veto “fria”: esta tabela não tem regra que pegue “fria”");
                    }
                    else
                    {
                        // Only the tree changes; the rule keeps its code, label, tags and
                        // position.
                        r.Raiz = _RColunaAquecidaD342(ficam, ficamSis).Raiz;
                        t.Migracoes.Add(quais + ": 'quente' sem 'fria' no mesmo campo"
                            + (ficamSis.Count > 0 ? " nem no nome do sistema" : "")
                            + " (sistema, familia, tipo, segmento) - grava no proximo Salvar da aba");
                        t.MigracoesTela.Add("regra " + nn + " (" + sigla + ") passa a não pegar “quente” quando o mesmo campo"
                            + (ficamSis.Count > 0 ? " ou o nome do sistema" : "")
                            + " tem “fria” (grava no próximo Salvar)");
                    }
                }
                else if (_MesmaArvore(r.Raiz, quente.Raiz))
                {
                    r.MigracaoD342 = true;
                }
                else if (string.Equals(sigla, "AQ", StringComparison.OrdinalIgnoreCase))
                {
                    r.MigracaoD342 = true;
                    if (!_TemFolhaNaoContem(r.Raiz, "fria"))
                    {
                        t.Migracoes.Add(quais + ": diferente da de fabrica "
                            + "(editada, ou de uma versao anterior), NAO mexida"
                            + " - a de fabrica agora nao pega 'quente' com 'fria'"
                            + " no mesmo campo nem com 'fria' no nome do sistema");
                        t.MigracoesTela.Add("regra " + nn + " (" + sigla + ") é diferente "
                            + "da de fábrica e não foi mexida: a de fábrica agora não pega “quente”"
                            + " com “fria” no mesmo campo nem no nome do sistema");
                    }
                }
            }
        }

        /// <summary>
        /// The AL tree with "abastec" added to the four fields and the D-348 flag set.
        /// </summary>
        private static RegraSigla _RColunaAlimentacaoD348()
        {
            var r = _RColuna("AL", SIS_D340_AL, "alimenta", "AL");
            _AcrescentarTermoD214(r.Raiz, TERMO_D348_AL);
            r.MigracaoD348 = true;
            return r;
        }

        /// <summary>
        /// Same three-way handling as _MigrarAquecidaD342: the old AL tree gains "abastec", the new
        /// tree is only flagged, and any other AL-coded rule is flagged and noted when it lacks
        /// that term.
        /// </summary>
        private static void _MigrarAlimentacaoD348(TabelaSiglas t)
        {
            if (t == null || t.Categoria != CategoriaSigla.Coluna || t.Regras == null)
                return;
            if (t.Migracoes == null)
                t.Migracoes = new List<string>();
            if (t.MigracoesTela == null)
                t.MigracoesTela = new List<string>();
            var fab = _RColuna("AL", SIS_D340_AL, "alimenta", "AL");
            var alimentada = _RColunaAlimentacaoD348();
            for (var i = 0; i < t.Regras.Count; i++)
            {
                var r = t.Regras[i];
                if (r == null || r.MigracaoD348)
                    continue;
                var sigla = (r.Sigla ?? "").Trim();
                var nn = (i + 1).ToString("00", CultureInfo.InvariantCulture);
                var quais = "regra " + nn + " '" + (string.IsNullOrWhiteSpace(r.Rotulo)
                    ? sigla : r.Rotulo.Trim()) + "' (" + sigla + ")";
                if (_MesmaArvore(r.Raiz, fab.Raiz))
                {
                    _AcrescentarTermoD214(r.Raiz, TERMO_D348_AL);
                    r.MigracaoD348 = true;
                    t.Migracoes.Add(quais + ": +'abastec' (sistema, familia, tipo, segmento) "
                        + "- grava no proximo Salvar da aba");
                    t.MigracoesTela.Add("regra " + nn + " (" + sigla + ") passa a pegar também “abastec” no sistema, na família, no tipo e no segmento (grava no próximo Salvar)");
                }
                else if (_MesmaArvore(r.Raiz, alimentada.Raiz))
                {
                    r.MigracaoD348 = true;
                }
                else if (string.Equals(sigla, "AL", StringComparison.OrdinalIgnoreCase))
                {
                    r.MigracaoD348 = true;
                    if (!_TemFolhaContem(r.Raiz, TERMO_D348_AL, null))
                    {
                        t.Migracoes.Add(quais + ": diferente da de fabrica "
                            + "(editada, ou de uma versao anterior), NAO mexida"
                            + " - a de fabrica agora pega tambem 'abastec'");
                        t.MigracoesTela.Add("regra " + nn + " (" + sigla + ") é diferente "
                            + "da de fábrica e não foi mexida: a de fábrica agora pega também “abastec”");
                    }
                }
            }
        }

        /// <summary>
        /// Adds the term to the OR group and sets the D-214 flag; it changes the given rule and
        /// returns it.
        /// </summary>
        private static RegraSigla _RColunaD214(RegraSigla r, string termo)
        {
            _AcrescentarTermoD214(r.Raiz, termo);
            r.MigracaoD214 = true;
            return r;
        }

        /// <summary>
        /// Expects the shape made by _RColuna, where the root's first child is the OR group; the
        /// term is added there for system, family, type and material.
        /// </summary>
        private static void _AcrescentarTermoD214(No raiz, string termo)
        {
            var l = raiz.Filhos[0];
            foreach (var campo in new[]
                { CampoRegra.NomeSistema, CampoRegra.NomeFamilia, CampoRegra.NomeTipo, CampoRegra.NomeMaterial })
                l.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.Contem, termo));
        }

        /// <summary>
        /// Same test as _VetosSemRegra, fixed to the pluvial vetoes, with iPl as the rule being
        /// rebuilt; a null campo accepts any field.
        /// </summary>
        private static List<string> _VetosSemRegraD220(TabelaSiglas t, int iPl, CampoRegra? campo = null)
        {
            var faltam = new List<string>();
            foreach (var v in VETOS_D220_PL)
            {
                var tem = false;
                for (var i = 0; i < t.Regras.Count && !tem; i++)
                {
                    var r = t.Regras[i];
                    if (i != iPl && r != null && r.Ativa)
                        tem = _TemFolhaContem(r.Raiz, v, campo);
                }
                if (!tem)
                    faltam.Add(v);
            }
            return faltam;
        }

        /// <summary>Texto corrido de trecho de termos: "'a'", "'a' e 'b'", "'a', 'b' e 'c'".</summary>
        private static string _ListaD220(IList<string> l, string abre, string fecha, string conj = " ou ")
        {
            if (l == null || l.Count == 0)
                return "";
            if (l.Count == 1)
                return abre + l[0] + fecha;
            return abre + string.Join(fecha + ", " + abre, l.Take(l.Count - 1))
                + fecha + conj + abre + l[l.Count - 1] + fecha;
        }

        /// <summary>
        /// Null on either side is never the same tree, even when both are null.
        /// </summary>
        private static bool _MesmaArvore(No a, No b)
        {
            if (a == null || b == null)
                return false;
            return string.Equals(_SemIds(_Json(a)), _SemIds(_Json(b)), StringComparison.Ordinal);
        }

        /// <summary>
        /// Searches any depth, ignoring negation and grouping; with campo null any field counts.
        /// </summary>
        private static bool _TemFolhaContem(No n, string termo, CampoRegra? campo = null)
        {
            if (n == null)
                return false;
            if (n.Tipo == "Regra" && n.Operador == OperadorRegra.Contem
                && (campo == null || n.Campo == campo)
                && string.Equals((n.ValorTexto ?? "").Trim(), termo, StringComparison.OrdinalIgnoreCase))
                return true;
            if (n.Filhos != null)
                foreach (var f in n.Filhos)
                    if (_TemFolhaContem(f, termo, campo))
                        return true;
            return false;
        }

        /// <summary>
        /// A system-name veto counts only if it is reached from the root through non-negated groups
        /// that are not OR groups. A veto under an OR or a negation does not bar every match, so
        /// the search stops there, and a negated leaf does not count either.
        /// </summary>
        private static bool _TemVetoSistemaD228(No n, string termo)
        {
            if (n == null)
                return false;
            if (n.Tipo == "Regra")
                return !n.Negado
                    && n.Operador.GetValueOrDefault() == OperadorRegra.NaoContem
                    && n.Campo.GetValueOrDefault() == CampoRegra.NomeSistema
                    && string.Equals((n.ValorTexto ?? "").Trim(), termo, StringComparison.OrdinalIgnoreCase);
            if (n.Negado || n.Composicao.GetValueOrDefault() == TipoComposicao.OU)
                return false;
            if (n.Filhos != null)
                foreach (var f in n.Filhos)
                    if (_TemVetoSistemaD228(f, termo))
                        return true;
            return false;
        }

        /// <summary>
        /// Walks every column rule once. The factory EG tree gains "sanit"; PL trees of the older
        /// factory shapes ("pluvial", "pluvial" plus "pluvi", or a D-220 veto subset) are rebuilt
        /// as the D-228 tree with the vetoes other rules can catch; current shapes are only
        /// flagged. Other EG and PL rules are noted when they lack the new terms. Rules flagged
        /// D-228 are skipped, and so are D-214 rules whose tree is not one of the older pluvial
        /// shapes.
        /// </summary>
        private static void _MigrarSanitPluviD214(TabelaSiglas t)
        {
            if (t == null || t.Categoria != CategoriaSigla.Coluna || t.Regras == null)
                return;
            if (t.Migracoes == null)
                t.Migracoes = new List<string>();
            var egFab = _RColuna("EG", SIS_D340_EG, "esgoto", "EG");
            var egSanit = _RColunaD214(_RColuna("EG", SIS_D340_EG, "esgoto", "EG"), TERMO_D214_EG);
            var plFab = _RColuna("PL", SIS_D340_PL, "pluvial", "PLUV");
            var plPluvi = _RColunaD214(_RColuna("PL", SIS_D340_PL, "pluvial", "PLUV"), TERMO_D214_PL);
            var arvoresD220 = _ArvoresPluvialD220();
            var plD228 = _RColunaPluvialD228();
            if (t.MigracoesTela == null)
                t.MigracoesTela = new List<string>();
            // With the current vetoes this gives 'fria', 'quente' ou 'ventila'; vetosTela is the
            // same with curly quotes.
            var vetosTxt = "'" + string.Join("', '", VETOS_D220_PL.Take(VETOS_D220_PL.Length - 1)) + "' ou '" + VETOS_D220_PL.Last() + "'";
            var vetosTela = "“" + string.Join("”, “", VETOS_D220_PL.Take(VETOS_D220_PL.Length - 1)) + "” ou “" + VETOS_D220_PL.Last() + "”";
            for (var j = 0; j < t.Regras.Count; j++)
            {
                var r = t.Regras[j];
                if (r == null)
                    continue;
                var ehPluvi = _MesmaArvore(r.Raiz, plPluvi.Raiz);
                // ehD220 is tested only when the tree is not the pluvi shape.
                var ehD220 = !ehPluvi && arvoresD220.Any(a => _MesmaArvore(r.Raiz, a));
                if (r.MigracaoD228)
                    continue;
                if (r.MigracaoD214 && !ehPluvi && !ehD220)
                    continue;
                var sigla = (r.Sigla ?? "").Trim();
                var nn = (j + 1).ToString("00", CultureInfo.InvariantCulture);
                var quais = "regra " + nn + " '" + (string.IsNullOrWhiteSpace(r.Rotulo)
                    ? sigla : r.Rotulo.Trim()) + "' (" + sigla + ")";
                var tratada = false;
                if (_MesmaArvore(r.Raiz, egFab.Raiz))
                {
                    _AcrescentarTermoD214(r.Raiz, TERMO_D214_EG);
                    t.Migracoes.Add(quais + ": +'sanit' (sistema, familia, tipo, segmento) - grava no proximo Salvar da aba");
                    t.MigracoesTela.Add("regra " + nn + " (" + sigla + ") passa a pegar também “sanit” no sistema, na família, no tipo e no segmento (grava no próximo Salvar)");
                    tratada = true;
                }
                else if (ehPluvi || ehD220 || _MesmaArvore(r.Raiz, plFab.Raiz))
                {
                    var faltam = _VetosSemRegraD220(t, j);
                    var ficam = VETOS_D220_PL.Where(v => !faltam.Contains(v)).ToList();
                    var faltamSis = _VetosSemRegraD220(t, j, CampoRegra.NomeSistema);
                    var ficamSis = ficam.Where(v => !faltamSis.Contains(v)).ToList();
                    // soNoCampo holds vetoes kept inside the fields but not on the system name.
                    // Example: if the only rule catching "quente" has it in family only, "quente"
                    // is in ficam but not in ficamSis, so it lands here.
                    var soNoCampo = ficam.Where(v => !ficamSis.Contains(v)).ToList();
                    var nova = _RColunaPluvialD228(ficam, ficamSis).Raiz;
                    // If the rebuilt tree is already the rule's tree, the rule is only flagged and
                    // no message is written.
                    if (_MesmaArvore(r.Raiz, nova))
                    {
                        r.MigracaoD214 = true;
                        r.MigracaoD228 = true;
                        continue;
                    }
                    r.Raiz = nova;
                    r.MigracaoD228 = true;
                    // antes names the shape being replaced, for the message: D-220 subset, pluvi,
                    // or plain pluvial.
                    var antes = ehD220 ? "'pluv' com o veto so no mesmo campo" : ehPluvi ? "'pluvial'/'pluvi'" : "'pluvial'";
                    var verbo = ehD220 ? "agora pega" : "passa a pegar";
                    // The short message applies when every veto is kept both in the field and on
                    // the system name; otherwise the long one lists what was left out and why.
                    if (faltam.Count == 0 && soNoCampo.Count == 0)
                    {
                        t.Migracoes.Add(quais + ": 'pluv' sem " + vetosTxt + " no mesmo campo nem no nome do sistema (sistema, familia, tipo, segmento), no lugar de " + antes + " - grava no proximo Salvar da aba");
                        t.MigracoesTela.Add("regra " + nn + " (" + sigla + ") " + verbo + " “pluv” no sistema, na família, no tipo ou no segmento, menos quando o mesmo campo ou o nome do sistema tem " + vetosTela + " (grava no próximo Salvar)");
                    }
                    else
                    {
                        var faltamTxt = _ListaD220(faltam, "'", "'", " e ");
                        var faltamTela = _ListaD220(faltam, "“", "”", " e ");
                        var varios = faltam.Count > 1;
                        string semTxt, semTela;
                        if (soNoCampo.Count == 0)
                        {
                            semTxt = ficam.Count == 0 ? "" : " sem " + _ListaD220(ficam, "'", "'", " ou ") + " no mesmo campo nem no nome do sistema";
                            semTela = ficam.Count == 0 ? "" : ", menos quando o mesmo campo ou o nome do sistema tem " + _ListaD220(ficam, "“", "”", " ou ");
                        }
                        else
                        {
                            semTxt = " sem " + _ListaD220(ficam, "'", "'", " ou ") + " no mesmo campo"
                                + (ficamSis.Count == 0 ? "" : " nem " + _ListaD220(ficamSis, "'", "'", " ou ") + " no nome do sistema");
                            semTela = ", menos quando o mesmo campo tem " + _ListaD220(ficam, "“", "”", " ou ")
                                + (ficamSis.Count == 0 ? "" : " ou o nome do sistema tem " + _ListaD220(ficamSis, "“", "”", " ou "));
                        }
                        var semVetoTxt = faltam.Count == 0 ? "" : "; SEM " + (varios ? "os vetos " : "o veto ") + faltamTxt
                            + ": esta tabela nao tem regra ativa com " + (varios ? "esses termos" : "esse termo") + " e o nome iria para a excecao";
                        var semVetoTela = faltam.Count == 0 ? "" : "; sem " + (varios ? "os vetos " : "o veto ") + faltamTela
                            + ", porque esta tabela não tem regra com " + (varios ? "esses termos" : "esse termo");
                        var variosSis = soNoCampo.Count > 1;
                        var soCampoTxt = soNoCampo.Count == 0 ? "" : "; " + _ListaD220(soNoCampo, "'", "'", " e ")
                            + " no nome do sistema NAO barra os outros campos: nenhuma regra ativa desta tabela pega "
                            + (variosSis ? "esses termos" : "esse termo") + " no nome do sistema e o nome iria para a excecao";
                        var soCampoTela = soNoCampo.Count == 0 ? "" : "; " + _ListaD220(soNoCampo, "“", "”", " e ")
                            + " no nome do sistema não barra os outros campos, porque nenhuma regra desta tabela pega "
                            + (variosSis ? "esses termos" : "esse termo") + " no nome do sistema";
                        t.Migracoes.Add(quais + ": 'pluv'" + semTxt + " (sistema, familia, tipo, segmento), no lugar de " + antes + semVetoTxt + soCampoTxt + " - grava no proximo Salvar da aba");
                        t.MigracoesTela.Add("regra " + nn + " (" + sigla + ") " + verbo + " “pluv” no sistema, na família, no tipo ou no segmento" + semTela + semVetoTela + soCampoTela + " (grava no próximo Salvar)");
                    }
                    tratada = true;
                }
                else if (_MesmaArvore(r.Raiz, egSanit.Raiz))
                {
                    tratada = true;
                }
                else if (_MesmaArvore(r.Raiz, plD228.Raiz))
                {
                    tratada = true;
                    r.MigracaoD228 = true;
                }
                // Rules not matched by any known shape are still flagged D-214 when coded EG or
                // PL, and noted only if they lack the new terms.
                if (!tratada && string.Equals(sigla, "EG", StringComparison.OrdinalIgnoreCase))
                {
                    if (!_TemFolhaContem(r.Raiz, TERMO_D214_EG))
                    {
                        t.Migracoes.Add(quais + ": diferente da de fabrica (editada, ou de uma versao anterior), NAO mexida - acrescente 'sanit' a mao se quiser");
                        t.MigracoesTela.Add("regra " + nn + " (" + sigla + ") é diferente da de fábrica e não foi mexida: acrescente “sanit” à mão se quiser");
                    }
                    tratada = true;
                }
                else if (!tratada && string.Equals(sigla, "PL", StringComparison.OrdinalIgnoreCase))
                {
                    // A PL rule counts as up to date only with a "pluv" leaf and all three system
                    // vetoes reachable through AND groups.
                    if (!_TemFolhaContem(r.Raiz, TERMO_D220_PL)
                        || !VETOS_D220_PL.All(v => _TemVetoSistemaD228(r.Raiz, v)))
                    {
                        t.Migracoes.Add(quais + ": diferente da de fabrica (editada, ou de uma versao anterior), NAO mexida - a de fabrica agora pega 'pluv' sem " + vetosTxt + " no mesmo campo nem no nome do sistema");
                        t.MigracoesTela.Add("regra " + nn + " (" + sigla + ") é diferente da de fábrica e não foi mexida: a de fábrica agora pega “pluv” sem " + vetosTela + " no mesmo campo nem no nome do sistema");
                    }
                    tratada = true;
                    r.MigracaoD228 = true;
                }
                // Handled rules get the D-214 flag so the next load skips them; rules with other
                // codes stay unflagged.
                if (tratada)
                    r.MigracaoD214 = true;
            }
        }

        /// <summary>
        /// Shape: an AND root holding one OR group: the term in system, family, type or material,
        /// or, when siglaNoSegmento is given, " CODE -" in family, type or material (e.g. " AF -"
        /// for AF).
        /// </summary>
        private static RegraSigla _RColuna(string sigla, string rotulo, string termo, string siglaNoSegmento)
        {
            var ou = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
            foreach (var campo in new[]
                { CampoRegra.NomeSistema, CampoRegra.NomeFamilia, CampoRegra.NomeTipo, CampoRegra.NomeMaterial })
                ou.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.Contem, termo));
            if (!string.IsNullOrWhiteSpace(siglaNoSegmento))
            {
                var segmento = " " + siglaNoSegmento.Trim() + " -";
                foreach (var campo in new[] { CampoRegra.NomeFamilia, CampoRegra.NomeTipo, CampoRegra.NomeMaterial })
                    ou.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.Contem, segmento));
            }
            var raiz = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            raiz.Filhos.Add(ou);
            return new RegraSigla { Ativa = true, Sigla = sigla, Rotulo = rotulo, Raiz = raiz };
        }

        /// <summary>
        /// First match wins, so order is priority: the toilet variants come first, and BN and CH
        /// veto "base misturador" so such names fall through to MST further down.
        /// </summary>
        private static List<RegraSigla> _AparelhosSanitarios()
        {
            var r = new List<RegraSigla>();
            r.Add(_RBsvdD285());
            r.Add(_R("BSSA", "Bacia sanitária sem caixa acoplada", new[] { "bacia", "sem caixa" }));
            r.Add(_R("BSCA", "Bacia sanitária com caixa acoplada", new[] { "bacia", "caixa acoplada" }));
            r.Add(_RSfD291());
            r.Add(_R("MIC", "Mictório", new[] { "mictorio" }));
            r.Add(_R("HDM", "Hidromassagem", new[] { "hidromassagem" }));
            r.Add(_R("BN", "Banheira", new[] { "banheira" }, null, new[] { "base misturador", "base de misturador" }));
            r.Add(_R("DH", "Ducha higiênica", new[] { "ducha", "higien" }));
            r.Add(_R("CH", "Chuveiro", null, new[] { "chuveiro", "ducha" }, new[] { "base misturador", "base de misturador" }));
            r.Add(_R("PC", "Pia de cozinha", new[] { "pia", "cozinha" }));
            r.Add(_R("LV", "Lavatório", new[] { "lavatorio" }));
            r.Add(_R("CB", "Cuba de banheiro", new[] { "cuba" }));
            r.Add(_RMllD286());
            r.Add(_RMlrD273());
            r.Add(_RTqD306());
            r.Add(_R("BBD", "Bebedouro", new[] { "bebedouro" }));
            r.Add(_R("MST", "Misturador", new[] { "misturador" }, null, new[] { "termostat" }));
            r.Add(_R("TR", "Torneira", new[] { "torneira" }, null, new[] { "boia" }));
            r.Add(_RGeD292());
            r.Add(_R("PA", "Ponto de água", new[] { "ponto de agua" }));
            return r;
        }

        /// <summary>
        /// CSE and CE come before CS, so a "caixa sifonada especial" gets CSE even though the CS
        /// terms also match it; _AncoraAntesDaCs reads this order to place CSE and CE in saved
        /// tables.
        /// </summary>
        private static List<RegraSigla> _Drenagem()
        {
            var r = new List<RegraSigla>();
            r.Add(_RCseD253());
            r.Add(_RCeD253());
            r.Add(_R("CS", "Caixa sifonada", new[] { "caixa", "sifonad" }));
            r.Add(_R("RS", "Ralo sifonado", new[] { "ralo", "sifonad" }));
            r.Add(_R("RSC", "Ralo seco", new[] { "ralo", "seco" }));
            r.Add(_R("RL", "Ralo linear", new[] { "ralo", "linear" }));
            r.Add(_R("CG", "Caixa de gordura", new[] { "gordura" }));
            r.Add(_R("CI", "Caixa de inspeção", new[] { "caixa", "inspec" }));
            r.Add(_R("CP", "Caixa de passagem", new[] { "caixa", "passagem" }));
            r.Add(_R("CA", "Caixa de areia", new[] { "caixa", "areia" }));
            r.Add(_R("RC", "Ralo de cobertura", new[] { "ralo", "cobertura" }));
            r.Add(_R("RH", "Ralo hemisférico", new[] { "ralo", "hemisfer" }));
            r.Add(_R("CL", "Calha", new[] { "calha" }));
            r.Add(_R("CRT", "Caixa de retenção", new[] { "caixa", "retenc" }));
            r.Add(_R("CIF", "Caixa de infiltração", new[] { "caixa", "infiltra" }));
            r.Add(_R("CD", "Canaleta de drenagem", new[] { "canaleta" }));
            r.Add(_R("GD", "Grelha de drenagem", new[] { "grelha" }, null, new[] { "porta" }));
            r.Add(_R("PI", "Poço de infiltração", new[] { "poco", "infiltra" }));
            r.Add(_RSmD252());
            r.Add(_RFaD287());
            r.Add(_RFsD288());
            r.Add(_R("CXD", "Caixa de descarga", new[] { "caixa", "descarga" }, null, new[] { "bacia" }));
            return r;
        }

        /// <summary>
        /// VMT ("misturador", "termostat", "valvula") comes before MTT, which needs only the first
        /// two, so a thermostatic mixing valve name gets VMT; RE vetoes "retenc" so ball check
        /// valves fall to VR.
        /// </summary>
        private static List<RegraSigla> _RegistrosEValvulas()
        {
            var r = new List<RegraSigla>();
            r.Add(_R("VMT", "Válvula misturadora termostática", new[] { "misturador", "termostat", "valvula" }));
            r.Add(_R("MTT", "Misturador termostático", new[] { "misturador", "termostat" }));
            r.Add(_R("VRP", "Válvula redutora de pressão", new[] { "redutora" }));
            r.Add(_R("RG", "Registro de gaveta", new[] { "registro", "gaveta" }));
            r.Add(_R("RP", "Registro de pressão", new[] { "registro", "pressao" }));
            r.Add(_RReD330());
            r.Add(_RRchD289());
            r.Add(_R("VD", "Válvula de descarga", new[] { "valvula", "descarga" }));
            r.Add(_R("VR", "Válvula de retenção", new[] { "retenc", "valvula" }));
            r.Add(_R("VB", "Válvula de boia", new[] { "boia" }));
            r.Add(_R("VSG", "Válvula de segurança", new[] { "valvula", "seguranc" }));
            r.Add(_R("VS", "Válvula de sucção", new[] { "valvula" }, new[] { "succao", "de pe" }));
            r.Add(_R("VC", "Válvula de controle", new[] { "valvula", "controle" }));
            r.Add(_R("HID", "Hidrômetro", new[] { "hidrometro" }));
            r.Add(_R("MV", "Medidor de vazão", new[] { "medidor", "vazao" }));
            r.Add(_R("MAN", "Manômetro", new[] { "manometro" }));
            r.Add(_R("PST", "Pressostato", new[] { "pressostato" }));
            r.Add(_R("SN", "Sensor de nível", new[] { "sensor", "nivel" }));
            r.Add(_R("MP", "Medidor de pressão", new[] { "medidor", "pressao" }));
            r.Add(_R("MT", "Medidor de temperatura", new[] { "medidor", "temperatura" }));
            r.Add(_R("RPR", "Regulador de pressão", new[] { "regulador", "pressao" }));
            r.Add(_R("SL", "Sifão de lavatório", new[] { "sifao", "lavatorio" }));
            r.Add(_R("SC", "Sifão de cozinha", new[] { "sifao" }, new[] { "cozinha", "pia" }));
            r.Add(_R("ST", "Sifão de tanque", new[] { "sifao", TERMO_TANQUE_CXA }));
            r.Add(_R("VE", "Válvula de escoamento", new[] { "escoamento" }));
            r.Add(_R("TV", "Terminal de ventilação", new[] { "terminal", "ventila" }));
            r.Add(_RTtD329());
            r.Add(_RFilD328());
            r.Add(_RAcCaixaPolar2110());
            r.Add(_RBsAnelVedacao2110());
            r.Add(_R("SF", "Sifão", new[] { "sifao" }, null, new[] { "sifonad", "gordura", "com sifao", "c/ sifao" }));
            r.Add(_R("EF", "Engate flexível", new[] { "engate", "flexivel" }));
            r.Add(_R("VAA", "Válvula admissora de ar", new[] { "admissora" }));
            r.Add(_R("PV", "Poço de visita", new[] { "poco", "visita" }));
            return r;
        }

        /// <summary>
        /// Rules matched only on alternative spellings; in the accessory table they come after the
        /// registers and drainage, so they catch names the earlier rules miss.
        /// </summary>
        private static List<RegraSigla> _AcessoriosG0811()
        {
            var r = new List<RegraSigla>();
            r.Add(_R("VMT", "Válvula misturadora termostática", null, new[] { "thermostatic_mixing", "thermostatic mixing", "mixing_valve", "mixing valve", "anti-scald" }));
            r.Add(_R("RT", "Regulador termostático da recirculação", null, new[] { "thermostatic_regulator", "thermostatic regulator", "regulador termostatico", "regulador_termostatico" }));
            r.Add(_R("HID", "Hidrômetro", null, new[] { "water_meter", "water meter", "meter_kit", "meter kit" }));
            r.Add(_R("RE", "Registro de esfera", null, new[] { "ball_valve", "ball valve", "ballstop", "valvula de esfera", "valvula_de_esfera" }));
            r.Add(_R("FIL", "Filtro / filtro Y", null, new[] { "strainer", "filterstop", "y_strainer" }));
            r.Add(_R("VTS", "Ventosa / purgador de ar automático", null, new[] { "air_vent", "air vent", "ventosa", "robocal", "purgador", "eliminadora de ar", "eliminador de ar", "saida de ar" }));
            r.Add(_R("SAT", "Módulo de troca térmica", null, new[] { "satk", "wall interface", "wall_interface", "satelite" }));
            r.Add(_R("TJ", "Torneira de jardim", null, new[] { "torneira de jardim", "torneira jardim", "torneira_jardim" }));
            r.Add(_R("RDH", "Registro monocomando de ducha higiênica", null, new[] { "monocomando de ducha", "ducha higienica" }));
            r.Add(_R("VE", "Válvula de escoamento", null, new[] { "valvula de saida", "saida de agua", "valvula americana", "adva" }, new[] { "de ar" }));
            r.Add(_R("PRL", "Prolongador de caixa/ralo", null, new[] { "prolongador" }));
            r.Add(_R("RVZ", "Regulador / estabilizador de vazão", null, new[] { "autoflow", "estabilizador", "regulador de vazao", "flow regulator" }));
            r.Add(_R("VSG", "Válvula de alívio", null, new[] { "alivio", "relief valve", "safety valve" }));
            r.Add(_R("TEX", "Tanque / vaso de expansão", null, new[] { "tanque de expansao", "vaso de expansao", "vasos de expansao", "expansion vessel", "expansion tank" }));
            r.Add(_R("CAV", "Padrão de entrada / caixa padrão da concessionária", null, new[] { "caixa padrao", "padrao de entrada", "embasa", "sanepar", "sabesp" }));
            r.Add(_R("RM", "Registro monocomando", null, new[] { "registro monocomando" }));
            r.Add(_R("MT", "Termômetro / sensor de temperatura", null, new[] { "termometro", "sensor de temperatura" }));
            r.Add(_R("VAA", "Válvula admissora de ar", null, new[] { "quebra vacuo", "quebra-vacuo", "vacuum breaker", "admissao de ar", "admissora de ar" }));
            r.Add(_R("BPR", "Base do pressurizador", null, new[] { "base pressurizador", "base para pressurizador", "base do pressurizador" }));
            r.Add(_R("NC", "Nicho", null, new[] { "nicho" }));
            r.Add(_R("DHM", "Dispositivo de hidromassagem", null, new[] { "dispositivo de hidromassagem" }));
            r.Add(_R("DRF", "Dreno de fundo", null, new[] { "dreno de fundo", "pool_dreno", "sodramar_dreno" }));
            r.Add(_R("DRT", "Dispositivo de retorno", null, new[] { "dispositivo de retorno" }));
            r.Add(_R("DAS", "Dispositivo de aspiração", null, new[] { "dispositivo de aspiracao" }));
            r.Add(_R("BR", "Bomba de recalque", null, new[] { "bomba de recalque", "bomba_recalque", "motor pump" }));
            r.Add(_R("PRZ", "Pressurizador", null, new[] { "pressurizador", "press 410", "rowa_press", "max press" }));
            r.Add(_R("MST", "Misturador", null, new[] { "base misturador", "misturador monocomando", "base monocomando" }));
            r.Add(_R("BMB", "Bomba", null, new[] { "bmb_", "bomba" }));
            r.Add(_R("EF", "Engate flexível", null, new[] { "mangueira flexivel" }));
            r.Add(_R("MV", "Sensor de fluxo / medidor de vazão", null, new[] { "sensor de fluxo", "sensor de vazao", "flow sensor" }));
            r.Add(_R("FD", "Funil de descarga", null, new[] { "funil de descarga", "funil" }));
            r.Add(_R("BSCE", "Bacia com caixa embutida", null, new[] { "caixa embutida" }));
            r.Add(_R("VSL", "Válvula solenoide", null, new[] { "solenoide", "solenoid" }));
            r.Add(_R("GD", "Grelha de drenagem", null, new[] { "ralo pluvial", "grelha pluvial" }));
            return r;
        }

        /// <summary>
        /// The piece VB rule; the D-339 step inserts it into saved piece tables after the CXA rule.
        /// </summary>
        private static RegraSigla _RVbPecaD339()
        {
            return _R("VB", "Válvula de boia", new[] { "boia" });
        }

        /// <summary>
        /// "esfera" plus "registro" or "valvula", barred by "retenc"; the D-330 step replaces the
        /// plain "registro"+"esfera" tree with this one.
        /// </summary>
        private static RegraSigla _RReD330()
        {
            return _R("RE", "Registro de esfera", new[] { "esfera" }, new[] { "registro", "valvula" }, new[] { "retenc" });
        }

        /// <summary>
        /// "torneira" plus one of three spellings; the D-329 step inserts it into saved accessory
        /// tables.
        /// </summary>
        private static RegraSigla _RTtD329()
        {
            return _R("TT", "Torneira Thompson", new[] { "torneira" }, new[] { "thompson", "thomson", "tompson" });
        }

        /// <summary>
        /// The "anaerob" veto stops this rule from taking names that the FA rule matches.
        /// </summary>
        private static RegraSigla _RFilD328()
        {
            return _R("FIL", "Filtro", new[] { "filtro" }, null, new[] { "anaerob" });
        }

        private static RegraSigla _R(string sigla, string rotulo, string[] todos, string[] algum = null, string[] vetos = null)
        {
            var raiz = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            if (todos != null)
                foreach (var termo in todos)
                    raiz.Filhos.Add(_EmQualquerCampo(termo));
            if (algum != null && algum.Length != 0)
            {
                var ou = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
                foreach (var p in algum)
                {
                    // An entry written "a+b" becomes an AND of both words, so "maquina+louca"
                    // needs "maquina" and "louca"; an entry without "+" is a single term.
                    var partes = p.Split('+');
                    if (partes.Length == 1)
                        ou.Filhos.Add(_EmQualquerCampo(partes[0]));
                    else
                    {
                        var e = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
                        foreach (var parte in partes)
                            e.Filhos.Add(_EmQualquerCampo(parte));
                        ou.Filhos.Add(e);
                    }
                }
                raiz.Filhos.Add(ou);
            }
            if (vetos != null && vetos.Length != 0)
            {
                // Each veto must be absent from both the family name and the type name.
                var nenhum = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
                foreach (var v in vetos)
                    foreach (var campo in CAMPOS_NOME)
                        nenhum.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.NaoContem, v));
                raiz.Filhos.Add(nenhum);
            }
            return new RegraSigla { Ativa = true, Rotulo = rotulo, Sigla = sigla, Raiz = raiz };
        }

        /// <summary>
        /// An OR over family and type name, so the trimmed term may appear in either.
        /// </summary>
        private static No _EmQualquerCampo(string termo)
        {
            var ou = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
            foreach (var campo in CAMPOS_NOME)
                ou.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.Contem, termo.Trim()));
            return ou;
        }

        /// <summary>
        /// A tree that the migrations replace: saved rules equal to it are rewritten to the current
        /// MLR tree. It is not part of Padrao.
        /// </summary>
        private static RegraSigla _RMlrD249()
        {
            return _R("MLR", "Máquina de lavar roupas", new[] { "maquina", "lavar" }, null, new[] { "pratos" });
        }

        /// <summary>
        /// "maquina" plus one of the "lavar"/"lava e"/"lava roupa" spellings, barred by "pratos" or
        /// "lavatorio".
        /// </summary>
        private static RegraSigla _RMlrD273()
        {
            return _R("MLR", "Máquina de lavar roupas", new[] { "maquina" }, new[] { "lavar", "lava e", "lava-e", "lava roupa", "lava-roupa" }, new[] { "pratos", "lavatorio" });
        }

        /// <summary>
        /// A tree that the migrations replace with the current MLL tree; it is not part of Padrao.
        /// </summary>
        private static RegraSigla _RMllD249()
        {
            return _R("MLL", "Máquina de lavar louças", null, new[] { "maquina+louca", "maquina+pratos", "lava-louca", "lava louca", "lavalouca" });
        }

        /// <summary>
        /// A tree that the migrations replace; saved copies become the current MLR tree.
        /// </summary>
        private static RegraSigla _RMlr1809()
        {
            return _R("MLR", "Máquina de lavar roupas", new[] { "maquina", "roupa" });
        }

        /// <summary>
        /// A tree that the migrations replace; saved copies become the current MLL tree.
        /// </summary>
        private static RegraSigla _RMll1809()
        {
            return _R("MLL", "Máquina de lavar louças", null, new[] { "maquina+louca", "lava-louca", "lava louca", "lavalouca" });
        }

        private static RegraSigla _RCseD253()
        {
            return _R("CSE", "Caixa sifonada especial", new[] { "sifonada", "especial" });
        }

        /// <summary>
        /// Vetoes come from CaixaTag.GrafiasAntiespuma, so names with those spellings are turned
        /// away from CE.
        /// </summary>
        private static RegraSigla _RCeD253()
        {
            return _R("CE", "Caixa de espuma", new[] { "caixa", "espuma" }, null, CaixaTag.GrafiasAntiespuma());
        }

        private static RegraSigla _RSmD252()
        {
            return _R("SM", "Sumidouro", new[] { "sumidouro" });
        }

        /// <summary>
        /// A tree that the D-285 step replaces with _RBsvdD285; it is not part of Padrao.
        /// </summary>
        private static RegraSigla _RBsvd1809()
        {
            return _R("BSVD", "Bacia sanitária com válvula de descarga", new[] { "bacia", "valvula de descarga" });
        }

        /// <summary>
        /// "bacia" plus either "valvula de descarga" in a name, or the same text in the description
        /// when no name or description says "caixa acoplada" and no name says "sem caixa".
        /// </summary>
        private static RegraSigla _RBsvdD285()
        {
            var r = _R("BSVD", "Bacia sanitária com válvula de descarga", new[] { "bacia" });
            var algum = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
            foreach (var campo in CAMPOS_NOME)
                algum.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.Contem, "valvula de descarga"));
            var naDescricao = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            naDescricao.Filhos.Add(RegraEnumeracao.NovaRegra(CampoRegra.Descricao, OperadorRegra.Contem, "valvula de descarga"));
            foreach (var campo in CAMPOS_NOME_DESCRICAO)
                naDescricao.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.NaoContem, "caixa acoplada"));
            foreach (var campo in CAMPOS_NOME)
                naDescricao.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.NaoContem, "sem caixa"));
            algum.Filhos.Add(naDescricao);
            r.Raiz.Filhos.Add(algum);
            return r;
        }

        /// <summary>
        /// The MLL tree of Padrao: dishwasher spellings, including "lavadora" with "pratos" or
        /// "louca".
        /// </summary>
        private static RegraSigla _RMllD286()
        {
            return _R("MLL", "Máquina de lavar louças", null, new[] { "maquina+louca", "maquina+pratos", "lava-louca", "lava louca", "lavalouca", "lavadora+pratos", "lavadora+louca" });
        }

        private static RegraSigla _RFaD287()
        {
            return _R("FA", "Filtro anaeróbio", new[] { "filtro", "anaerob" });
        }

        /// <summary>
        /// "fossa", "tanq" together with "septic", or "septic tank".
        /// </summary>
        private static RegraSigla _RFsD288()
        {
            return _R("FS", "Fossa séptica", null, new[] { "fossa", "tanq+septic", "septic tank" });
        }

        private static RegraSigla _RRchD289()
        {
            return _R("RCH", "Registro de chuveiro", new[] { "registro", "chuveiro" });
        }

        /// <summary>
        /// A tree that the D-306 step replaces with _RCxaD306; it is not part of Padrao.
        /// </summary>
        private static RegraSigla _RCxaD290()
        {
            var algum = new List<string>(GRAFIAS_CAIXA_DAGUA);
            algum.Add("reservatorio");
            return _R("CXA", "Caixa d'água", null, algum.ToArray(),
                new[] { "para caixa", "p caixa", "p/ caixa", "para reservatorio", "p/ reservatorio", "adaptador", "filtro", TERMO_D342_AQ });
        }

        /// <summary>
        /// These are properties, not fields, so each read returns a new array that callers may
        /// extend without side effects.
        /// </summary>
        private static string[] GRAFIAS_CAIXA_DAGUA
        {
            get
            {
                return new[] { "caixa d'agua", "caixa d´agua", "caixa d’agua", "caixa d`agua", "caixa dagua", "caixa d agua", "caixa de agua", "caixa-d'agua", "caixa_d'agua", "caixa_dagua", "caixa_de_agua" };
            }
        }

        private static string[] GRAFIAS_FORTPLUS
        {
            get { return new[] { "fortplus", "fort plus", "fort_plus", "fort-plus" }; }
        }

        /// <summary>
        /// A tree that the D-306 step replaces with _RTqD306; it is not part of Padrao.
        /// </summary>
        private static RegraSigla _RTq1809()
        {
            return _R("TQ", "Tanque de lavar roupas", new[] { TERMO_TANQUE_CXA }, null, new[] { "septic", "fossa", "cisterna", "reserv", "agua" });
        }

        /// <summary>
        /// The brand spellings plus one more word; a new array on each read.
        /// </summary>
        private static string[] MARCA_TANQUE_DAGUA
        {
            get { return new List<string>(GRAFIAS_FORTPLUS) { "fortlev" }.ToArray(); }
        }

        /// <summary>
        /// Words that mark a laundry tank even when a brand word is present.
        /// </summary>
        private static string[] NAO_TANQUE_DAGUA
        {
            get { return new[] { "lavar", "roupa", "servico", "lavanderia", "torneira" }; }
        }

        /// <summary>
        /// Matches "tanq" with a brand word and none of the laundry words; it becomes one more
        /// alternative of the CXA rule.
        /// </summary>
        private static No _RamoTanqueDaguaD306()
        {
            var ramo = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            ramo.Filhos.Add(_EmQualquerCampo(TERMO_TANQUE_CXA));
            var marca = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
            foreach (var m in MARCA_TANQUE_DAGUA)
                foreach (var campo in CAMPOS_NOME)
                    marca.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.Contem, m));
            ramo.Filhos.Add(marca);
            foreach (var v in NAO_TANQUE_DAGUA)
                foreach (var campo in CAMPOS_NOME)
                    ramo.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.NaoContem, v));
            return ramo;
        }

        /// <summary>
        /// The older TQ tree plus an OR: no brand word in either name, or some laundry word
        /// present. A brand-name tank without laundry words therefore drops out of TQ, and the CXA
        /// branch takes it.
        /// </summary>
        private static RegraSigla _RTqD306()
        {
            var r = _R("TQ", "Tanque de lavar roupas", new[] { TERMO_TANQUE_CXA }, null, new[] { "septic", "fossa", "cisterna", "reserv", "agua" });
            var ou = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
            var semMarca = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            foreach (var m in MARCA_TANQUE_DAGUA)
                foreach (var campo in CAMPOS_NOME)
                    semMarca.Filhos.Add(RegraEnumeracao.NovaRegra(campo, OperadorRegra.NaoContem, m));
            ou.Filhos.Add(semMarca);
            foreach (var v in NAO_TANQUE_DAGUA)
                ou.Filhos.Add(_EmQualquerCampo(v));
            r.Raiz.Filhos.Add(ou);
            return r;
        }

        private static RegraSigla _RCxaD306()
        {
            var r = _R("CXA", "Caixa d'água", null, ALGUM_CXA_D306, VETOS_CXA_D306);
            r.Raiz.Filhos[0].Filhos.Add(_RamoTanqueDaguaD306());
            return r;
        }

        private static string[] ALGUM_CXA_D306
        {
            get { return new List<string>(GRAFIAS_CAIXA_DAGUA) { "reservatorio" }.ToArray(); }
        }

        private static string[] VETOS_CXA_D306
        {
            get
            {
                return new[] { "para caixa", "p caixa", "p/ caixa", "para reservatorio", "p/ reservatorio", "adaptador", "filtro", TERMO_D342_AQ };
            }
        }

        /// <summary>
        /// The D-306 vetoes plus float-valve spellings.
        /// </summary>
        private static string[] VETOS_CXA_D339C
        {
            get
            {
                var l = new List<string>(VETOS_CXA_D306);
                l.AddRange(new[] { "torneira boia", "torneira de boia", "p/caixa" });
                return l.ToArray();
            }
        }

        private static RegraSigla _RCxaD339C()
        {
            var r = _R("CXA", "Caixa d'água", null, ALGUM_CXA_D306, VETOS_CXA_D339C);
            r.Raiz.Filhos[0].Filhos.Add(_RamoTanqueDaguaD306());
            return r;
        }

        /// <summary>
        /// Piece tables only, skipped once D339C is marked. Saved CXA trees equal to the D-306 one
        /// become the D-339C tree; if none was replaced and no D-339C tree exists, an edited CXA is
        /// noted.
        /// </summary>
        private static void _MigrarCxaTorneiraD339C(TabelaSiglas t, string marcas)
        {
            if (!_PodeMigrarD285(t) || t.Categoria != CategoriaSigla.Peca || _TemMarca(marcas, MIGRACAO_D339C))
                return;
            _TrocarArvoreD285(t, _RCxaD339C, new[] { _RCxaD306().Raiz }, "CXA", "D-339",
                "o veto da torneira de boia ('torneira boia', 'torneira de boia', 'p/caixa')",
                "o veto da torneira de boia (“torneira boia”, “torneira de boia”, “p/caixa”)", true);
        }

        /// <summary>
        /// Hands out the CXA term lists; antesD339C selects the veto list without the float-valve
        /// terms. Each property read gives new arrays.
        /// </summary>
        public static TermosCxa TermosDaCxaDeFabrica(bool antesD339C = false)
        {
            return new TermosCxa
            {
                Algum = ALGUM_CXA_D306,
                Vetos = antesD339C ? VETOS_CXA_D306 : VETOS_CXA_D339C,
                TermoTanque = TERMO_TANQUE_CXA,
                MarcaTanque = MARCA_TANQUE_DAGUA,
                NaoTanque = NAO_TANQUE_DAGUA,
            };
        }

        /// <summary>
        /// Starts from the term and applies each accent pair to every form found so far. Example:
        /// "agua servico" → [agua servico, água servico, agua serviço, água serviço]. The result
        /// keeps only forms that normalize to the same text as the input; an empty or null term
        /// gives an empty list.
        /// </summary>
        public static List<string> FormasParaContemComAcento(string termo)
        {
            var formas = new List<string>();
            if (string.IsNullOrEmpty(termo))
                return formas;
            formas.Add(termo);
            foreach (var par in _ACENTOS_DOS_TERMOS_CXA)
            {
                // n is fixed at the start of each pair's pass, so forms added in that pass are not
                // scanned again for the same pair, while later pairs do see them.
                for (int n = formas.Count, k = 0; k < n; k++)
                {
                    if (formas[k].IndexOf(par[0], StringComparison.Ordinal) >= 0)
                    {
                        var nova = formas[k].Replace(par[0], par[1]);
                        if (!formas.Contains(nova))
                            formas.Add(nova);
                    }
                }
            }
            var alvo = RegrasEnumeracao.Normalizar(termo);
            return formas
                .Where(f => string.Equals(RegrasEnumeracao.Normalizar(f), alvo, StringComparison.Ordinal))
                .ToList();
        }

        private static RegraSigla _RAcCaixaPolar2110()
        {
            return _R("AC", "Caixa Polar", new[] { "caixa", "polar" });
        }

        private static RegraSigla _RBsAnelVedacao2110()
        {
            return _R("BS", "Anel de vedação", new[] { "anel", "vedac" });
        }

        private static RegraSigla _RSfD291()
        {
            return _R("SF", "Sifão", new[] { "sifao" }, null, new[] { "sifonad", "gordura", "com sifao", "c/ sifao" });
        }

        private static RegraSigla _RGeD292()
        {
            return _R("GE", "Geladeira", null, new[] { "geladeira", "refrigerador" });
        }

        // ================= Migrações de fábrica =================

        public static string ChaveMigracoes(CategoriaSigla c)
        {
            return PrefixoCfg(c) + SUFIXO_MIGRACOES;
        }

        /// <summary>
        /// The full list is written on every save of a piece or accessory table, so after a save
        /// every step counts as done and later loads skip it; a new step id has to be added here to
        /// get marked.
        /// </summary>
        public static string MigracoesDaVersao()
        {
            return MIGRACAO_D249 + "," + MIGRACAO_D252 + "," + MIGRACAO_D253 + "," + MIGRACAO_D273 + ","
                + MIGRACAO_D277 + "," + MIGRACAO_D285 + "," + MIGRACAO_D286 + "," + MIGRACAO_D287 + ","
                + MIGRACAO_D288 + "," + MIGRACAO_D289 + "," + MIGRACAO_D290 + "," + MIGRACAO_D291 + ","
                + MIGRACAO_D292 + "," + MIGRACAO_D306 + "," + MIGRACAO_D328 + "," + MIGRACAO_D329 + ","
                + MIGRACAO_D330 + "," + MIGRACAO_D339 + "," + MIGRACAO_D339C;
        }

        /// <summary>
        /// Splits on commas, trims and ignores case: "D249, d273" contains D273. A blank list
        /// contains nothing.
        /// </summary>
        private static bool _TemMarca(string marcas, string id)
        {
            if (string.IsNullOrWhiteSpace(marcas))
                return false;
            foreach (var m in marcas.Split(','))
                if (string.Equals(m.Trim(), id, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// First index whose tree equals the given one ignoring ids, or -1; null rules are skipped.
        /// </summary>
        private static int _IndiceArvore(TabelaSiglas t, No arvore)
        {
            for (var i = 0; i < t.Regras.Count; i++)
                if (t.Regras[i] != null && _MesmaArvore(t.Regras[i].Raiz, arvore))
                    return i;
            return -1;
        }

        /// <summary>
        /// First index whose trimmed code equals sigla ignoring case, or -1; soAtiva skips inactive
        /// rules.
        /// </summary>
        private static int _IndiceSigla(TabelaSiglas t, string sigla, bool soAtiva)
        {
            for (var i = 0; i < t.Regras.Count; i++)
            {
                var r = t.Regras[i];
                if (r == null || (soAtiva && !r.Ativa))
                    continue;
                if (string.Equals((r.Sigla ?? "").Trim(), sigla, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Index 0 → "01", 9 → "10"; from index 99 on it gives three digits.
        /// </summary>
        private static string _Nn(int i)
        {
            return (i + 1).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Walks the factory drainage list from CS onwards and returns the index, in the saved
        /// table, of the first of those rules present there, found by tree and then by code. CSE
        /// and CE are inserted at that index, so they land just before it. Example: CS missing but
        /// RS at index 8 → 8, anchor "RS". With none of them present, it returns the table length
        /// and a null anchor.
        /// </summary>
        private static int _AncoraAntesDaCs(TabelaSiglas t, out string ancora)
        {
            ancora = null;
            var fab = _Drenagem();
            var iCs = -1;
            for (var i = 0; i < fab.Count; i++)
            {
                if (string.Equals(fab[i].Sigla, "CS", StringComparison.Ordinal))
                {
                    iCs = i;
                    break;
                }
            }
            if (iCs < 0)
                return t.Regras.Count;
            for (var i = iCs; i < fab.Count; i++)
            {
                var k = _IndiceArvore(t, fab[i].Raiz);
                if (k < 0)
                    k = _IndiceSigla(t, fab[i].Sigla, false);
                if (k >= 0)
                {
                    ancora = (t.Regras[k].Sigla ?? "").Trim();
                    if (ancora.Length == 0)
                        ancora = fab[i].Sigla;
                    return k;
                }
            }
            return t.Regras.Count;
        }

        /// <summary>
        /// Four steps for piece and accessory tables, each skipped when its id is marked: D-249
        /// (MLR and MLL trees and their relative order), D-273 (MLR tree again, pieces only), D-253
        /// (CSE and CE) and D-252 (SM). An empty table is left untouched.
        /// </summary>
        private static void _MigrarFabricaD249(TabelaSiglas t, string marcas)
        {
            if (t == null || t.Regras == null)
                return;
            if (t.Categoria != CategoriaSigla.Peca && t.Categoria != CategoriaSigla.Acessorio)
                return;
            if (t.Regras.Count == 0)
                return;
            if (t.Migracoes == null)
                t.Migracoes = new List<string>();
            if (t.MigracoesTela == null)
                t.MigracoesTela = new List<string>();

            if (!_TemMarca(marcas, MIGRACAO_D249))
            {
                var mlrNova = _RMlrD273().Raiz;
                var mllNova = _RMllD286().Raiz;
                var mllD249 = _RMllD249().Raiz;
                var mlrD249 = _RMlrD249().Raiz;
                // A saved copy of the older MLR tree is rewritten straight to the current one.
                var iMlr = _IndiceArvore(t, _RMlr1809().Raiz);
                if (iMlr >= 0)
                {
                    t.Regras[iMlr].Raiz = mlrNova;
                    var sigla = (t.Regras[iMlr].Sigla ?? "").Trim();
                    t.Migracoes.Add("regra " + _Nn(iMlr) + " (" + sigla + "): " + _TXT_MLR273 + ", no lugar de 'maquina' e 'roupa' (D-249, D-273) - grava no proximo Salvar da aba");
                    t.MigracoesTela.Add("regra " + _Nn(iMlr) + " (" + sigla + ") passa a pegar " + _TXT_MLR273_TELA + ", no lugar de “máquina” e “roupa” (grava no próximo Salvar)");
                }
                else
                {
                    // If there is no old tree, it looks for the current or D-249 MLR tree; when
                    // neither is present, the first MLR-coded rule is reported as edited and left
                    // alone.
                    iMlr = _IndiceArvore(t, mlrNova);
                    if (iMlr < 0)
                        iMlr = _IndiceArvore(t, mlrD249);
                    var iEditada = iMlr < 0 ? _IndiceSigla(t, "MLR", false) : -1;
                    if (iEditada >= 0)
                    {
                        t.Migracoes.Add("regra " + _Nn(iEditada) + " (MLR): diferente da de fabrica (editada, ou de uma versao anterior), NAO mexida - a de fabrica agora pega " + _TXT_MLR273);
                        t.MigracoesTela.Add("regra " + _Nn(iEditada) + " (MLR) é diferente da de fábrica e não foi mexida: a de fábrica agora pega " + _TXT_MLR273_TELA);
                    }
                }

                var iMll = _IndiceArvore(t, _RMll1809().Raiz);
                if (iMll >= 0)
                {
                    t.Regras[iMll].Raiz = mllNova;
                    var sigla = (t.Regras[iMll].Sigla ?? "").Trim();
                    t.Migracoes.Add("regra " + _Nn(iMll) + " (" + sigla + "): + 'maquina' e 'pratos' (D-249) e " + _TXT_MLL286 + " (D-286) - grava no proximo Salvar da aba");
                    t.MigracoesTela.Add("regra " + _Nn(iMll) + " (" + sigla + ") passa a pegar também “máquina” e “pratos” e " + _TXT_MLL286_TELA + " (grava no próximo Salvar)");
                }
                else if (_IndiceArvore(t, mllNova) < 0 && _IndiceArvore(t, mllD249) < 0)
                {
                    var iEditada = _IndiceSigla(t, "MLL", false);
                    if (iEditada >= 0)
                    {
                        t.Migracoes.Add("regra " + _Nn(iEditada) + " (MLL): diferente da de fabrica (editada, ou de uma versao anterior), NAO mexida - a de fabrica agora pega tambem 'maquina' e 'pratos'");
                        t.MigracoesTela.Add("regra " + _Nn(iEditada) + " (MLL) é diferente da de fábrica e não foi mexida: a de fábrica agora pega também “máquina” e “pratos”");
                    }
                }

                // Pieces only: "Maquina de lavar loucas" contains "maquina" and "lavar" without
                // "pratos", so the MLR tree matches it; with the first match winning, an active
                // MLL must sit above MLR.
                iMlr = _IndiceArvore(t, mlrNova);
                if (iMlr < 0)
                    iMlr = _IndiceArvore(t, mlrD249);
                if (iMlr >= 0 && t.Categoria == CategoriaSigla.Peca)
                {
                    var iMllAtiva = _IndiceSigla(t, "MLL", true);
                    // An edited MLL is not moved; MLR moves below it instead. Example: MLR at 3
                    // and MLL at 7; removing 3 shifts MLL to 6, and inserting at 7 puts MLR right
                    // after it.
                    if (iMllAtiva > iMlr && !_MesmaArvore(t.Regras[iMllAtiva].Raiz, mllNova)
                        && !_MesmaArvore(t.Regras[iMllAtiva].Raiz, mllD249))
                    {
                        var regra = t.Regras[iMlr];
                        t.Regras.RemoveAt(iMlr);
                        t.Regras.Insert(iMllAtiva, regra);
                        var sigla = (regra.Sigla ?? "").Trim();
                        t.Migracoes.Add("regra " + sigla + ": da posicao " + _Nn(iMlr) + " para a " + _Nn(iMllAtiva) + ", depois da MLL editada (que NAO foi mexida; a 1a que casa vence; D-249) - grava no proximo Salvar da aba");
                        t.MigracoesTela.Add("a regra " + sigla + " passa da posição " + _Nn(iMlr) + " para a " + _Nn(iMllAtiva) + ", depois da sua MLL, que não foi mexida (grava no próximo Salvar)");
                    }
                    else if (iMllAtiva > iMlr)
                    {
                        // A factory MLL moves up instead. Example: MLL at 7 and MLR at 3; removing
                        // 7 and inserting at 3 gives MLL at 3 and MLR at 4.
                        var regra = t.Regras[iMllAtiva];
                        t.Regras.RemoveAt(iMllAtiva);
                        t.Regras.Insert(iMlr, regra);
                        t.Migracoes.Add("regra MLL: da posicao " + _Nn(iMllAtiva) + " para a " + _Nn(iMlr) + ", antes da MLR (a 1a que casa vence; D-249) - grava no proximo Salvar da aba");
                        t.MigracoesTela.Add("a regra MLL passa da posição " + _Nn(iMllAtiva) + " para a " + _Nn(iMlr) + ", antes da MLR (grava no próximo Salvar)");
                    }
                    else if (iMllAtiva < 0)
                    {
                        t.Migracoes.Add("regra MLR: a tabela nao tem regra MLL ativa - 'Maquina de lavar loucas' passa a sair MLR");
                        t.MigracoesTela.Add("esta tabela não tem a regra MLL ativa: “Máquina de lavar louças” passa a sair MLR");
                    }
                }
            }

            if (!_TemMarca(marcas, MIGRACAO_D273) && t.Categoria == CategoriaSigla.Peca)
            {
                // Replaces every copy of both older MLR trees; each copy gets its own tree object
                // from a new _RMlrD273 call.
                var mlrNova = _RMlrD273().Raiz;
                var trocadas = 0;
                for (var q = 0; q < 2; q++)
                {
                    var ehD249 = q == 0;
                    var antiga = ehD249 ? _RMlrD249().Raiz : _RMlr1809().Raiz;
                    var txtAntes = ehD249 ? "'maquina' e 'lavar' sem 'pratos'" : "'maquina' e 'roupa'";
                    var telaAntes = ehD249 ? "“máquina” e “lavar” sem “pratos”" : "“máquina” e “roupa”";
                    var w = _IndiceArvore(t, antiga);
                    // The replacement changes the tree, so searching again finds the next copy,
                    // and the loop ends when none is left.
                    while (w >= 0)
                    {
                        t.Regras[w].Raiz = _RMlrD273().Raiz;
                        trocadas++;
                        var sigla = (t.Regras[w].Sigla ?? "").Trim();
                        t.Migracoes.Add("regra " + _Nn(w) + " (" + sigla + "): " + _TXT_MLR273 + ", no lugar de " + txtAntes + " (D-273) - grava no proximo Salvar da aba");
                        t.MigracoesTela.Add("regra " + _Nn(w) + " (" + sigla + ") passa a pegar " + _TXT_MLR273_TELA + ", no lugar de " + telaAntes + " (grava no próximo Salvar)");
                        w = _IndiceArvore(t, antiga);
                    }
                }
                // The note is written only when D-249 was already marked; otherwise the D-249 step
                // in this same load has already reported an edited MLR.
                if (trocadas == 0 && _TemMarca(marcas, MIGRACAO_D249) && _IndiceArvore(t, mlrNova) < 0)
                {
                    var iEditada = _IndiceSigla(t, "MLR", false);
                    if (iEditada >= 0)
                    {
                        t.Migracoes.Add("regra " + _Nn(iEditada) + " (MLR): diferente da de fabrica (editada, ou de uma versao anterior), NAO mexida - a de fabrica agora pega " + _TXT_MLR273 + " (D-273)");
                        t.MigracoesTela.Add("regra " + _Nn(iEditada) + " (MLR) é diferente da de fábrica e não foi mexida: a de fábrica agora pega " + _TXT_MLR273_TELA);
                    }
                }
            }

            if (!_TemMarca(marcas, MIGRACAO_D253))
            {
                string ancora;
                var pos = _AncoraAntesDaCs(t, out ancora);
                var onde = ancora != null ? "antes da " + ancora : "no fim (a tabela nao tem a CS nem as que vem depois dela)";
                foreach (var nova in new[] { _RCseD253(), _RCeD253() })
                {
                    // Skipped when the tree is already present or an active rule uses the code;
                    // pos grows after each insert, so CE lands right after CSE.
                    if (_IndiceArvore(t, nova.Raiz) < 0 && _IndiceSigla(t, nova.Sigla, true) < 0)
                    {
                        t.Regras.Insert(pos, nova);
                        t.Migracoes.Add("regra " + _Nn(pos) + " (" + nova.Sigla + ") " + RegrasEnumeracao.Normalizar(nova.Rotulo) + ": nova de fabrica, " + onde + " (D-253) - grava no proximo Salvar da aba");
                        t.MigracoesTela.Add("regra " + _Nn(pos) + " (" + nova.Sigla + ") " + nova.Rotulo + " entrou, nova de fábrica (grava no próximo Salvar)");
                        pos++;
                    }
                }
            }

            if (!_TemMarca(marcas, MIGRACAO_D252))
            {
                var sm = _RSmD252();
                // SM goes right after PI (found by tree, then by code), else just before CXD, else
                // at the end; it is skipped if present or if its code is in active use.
                if (_IndiceArvore(t, sm.Raiz) < 0 && _IndiceSigla(t, sm.Sigla, true) < 0)
                {
                    var iPi = _IndiceArvore(t, _R("PI", "", new[] { "poco", "infiltra" }).Raiz);
                    if (iPi < 0)
                        iPi = _IndiceSigla(t, "PI", false);
                    int pos;
                    if (iPi >= 0)
                        pos = iPi + 1;
                    else
                    {
                        var iCxd = _IndiceArvore(t, _R("CXD", "", new[] { "caixa", "descarga" }, null, new[] { "bacia" }).Raiz);
                        pos = iCxd >= 0 ? iCxd : t.Regras.Count;
                    }
                    t.Regras.Insert(pos, sm);
                    t.Migracoes.Add("regra " + _Nn(pos) + " (SM) Sumidouro: nova de fabrica (D-252) - grava no proximo Salvar da aba");
                    t.MigracoesTela.Add("regra " + _Nn(pos) + " (SM) Sumidouro entrou, nova de fábrica (grava no próximo Salvar)");
                }
            }
        }

        /// <summary>
        /// Finds an anchor by its factory tree first, then by code among all rules, active or not;
        /// a null tree goes straight to the code search.
        /// </summary>
        private static int _IndiceAncora(TabelaSiglas t, string sigla, No arvore)
        {
            var i = arvore != null ? _IndiceArvore(t, arvore) : -1;
            if (i < 0)
                return _IndiceSigla(t, sigla, false);
            return i;
        }

        /// <summary>
        /// Inserts a new factory rule unless its tree is present. If an active rule already uses
        /// the code, the rule is left out, with a note only when noFimSemAncora is true. Position:
        /// right after the first depoisDe anchor found, else before the first antesDe anchor, else
        /// at the end; with noFimSemAncora false, a rule with no anchor is left out silently. Each
        /// anchor is {code, tree or null}.
        /// </summary>
        private static void _InserirNovaD285(TabelaSiglas t, RegraSigla nova, string dNum, object[][] depoisDe, object[][] antesDe, bool noFimSemAncora = true)
        {
            if (_IndiceArvore(t, nova.Raiz) >= 0)
                return;
            var jaUsa = _IndiceSigla(t, nova.Sigla, true);
            if (jaUsa >= 0)
            {
                if (!noFimSemAncora)
                    return;
                var rotulo = (t.Regras[jaUsa].Rotulo ?? "").Trim();
                t.Migracoes.Add("regra " + _Nn(jaUsa) + " (" + nova.Sigla + ") " + RegrasEnumeracao.Normalizar(rotulo) + ": ja usa a sigla, a nova de fabrica '" + RegrasEnumeracao.Normalizar(nova.Rotulo) + "' NAO entrou (" + dNum + ")");
                t.MigracoesTela.Add("regra " + _Nn(jaUsa) + " (" + nova.Sigla + ") " + rotulo + " já usa a sigla: a nova de fábrica “" + nova.Rotulo + "” não entrou");
                return;
            }
            var pos = -1;
            string onde = null;
            string ondeTela = null;
            if (depoisDe != null)
            {
                foreach (var a in depoisDe)
                {
                    var i = _IndiceAncora(t, (string)a[0], (No)a[1]);
                    if (i >= 0)
                    {
                        pos = i + 1;
                        var sigla = (t.Regras[i].Sigla ?? "").Trim();
                        if (sigla.Length == 0)
                            sigla = (string)a[0];
                        onde = "depois da " + sigla;
                        ondeTela = "depois da " + sigla;
                        break;
                    }
                }
            }
            if (pos < 0 && antesDe != null)
            {
                foreach (var a in antesDe)
                {
                    var i = _IndiceAncora(t, (string)a[0], (No)a[1]);
                    if (i >= 0)
                    {
                        pos = i;
                        var sigla = (t.Regras[i].Sigla ?? "").Trim();
                        if (sigla.Length == 0)
                            sigla = (string)a[0];
                        onde = "antes da " + sigla;
                        ondeTela = "antes da " + sigla;
                        break;
                    }
                }
            }
            if (pos < 0 && !noFimSemAncora)
                return;
            if (pos < 0)
            {
                pos = t.Regras.Count;
                onde = "no fim (a tabela nao tem as vizinhas de fabrica)";
                ondeTela = "no fim";
            }
            t.Regras.Insert(pos, nova);
            t.Migracoes.Add("regra " + _Nn(pos) + " (" + nova.Sigla + ") " + RegrasEnumeracao.Normalizar(nova.Rotulo) + ": nova de fabrica, " + onde + " (" + dNum + ") - grava no proximo Salvar da aba");
            t.MigracoesTela.Add("regra " + _Nn(pos) + " (" + nova.Sigla + ") " + nova.Rotulo + " entrou, nova de fábrica, " + ondeTela + " (grava no próximo Salvar)");
        }

        /// <summary>
        /// Replaces every copy of each old tree with a new tree from para and logs each one. If
        /// nothing was replaced and the new tree is absent, the first rule with that code, active
        /// or not, is noted as edited, unless avisarEditada is false. Returns the number of trees
        /// replaced.
        /// </summary>
        private static int _TrocarArvoreD285(TabelaSiglas t, Func<RegraSigla> para, No[] de, string sigla, string dNum, string txtNovo, string txtNovoTela, bool avisarEditada = true)
        {
            var trocadas = 0;
            foreach (var antiga in de)
            {
                var i = _IndiceArvore(t, antiga);
                while (i >= 0)
                {
                    t.Regras[i].Raiz = para().Raiz;
                    trocadas++;
                    var s = (t.Regras[i].Sigla ?? "").Trim();
                    t.Migracoes.Add("regra " + _Nn(i) + " (" + s + "): passa a pegar " + txtNovo + " (" + dNum + ") - grava no proximo Salvar da aba");
                    t.MigracoesTela.Add("regra " + _Nn(i) + " (" + s + ") passa a pegar " + txtNovoTela + " (grava no próximo Salvar)");
                    i = _IndiceArvore(t, antiga);
                }
            }
            if (avisarEditada && trocadas == 0 && _IndiceArvore(t, para().Raiz) < 0)
            {
                var iEditada = _IndiceSigla(t, sigla, false);
                if (iEditada >= 0)
                {
                    t.Migracoes.Add("regra " + _Nn(iEditada) + " (" + sigla + "): diferente da de fabrica (editada, ou de uma versao anterior), NAO mexida - a de fabrica agora pega " + txtNovo + " (" + dNum + ")");
                    t.MigracoesTela.Add("regra " + _Nn(iEditada) + " (" + sigla + ") é diferente da de fábrica e não foi mexida: a de fábrica agora pega " + txtNovoTela);
                }
            }
            return trocadas;
        }

        /// <summary>
        /// Besides checking that the table is a non-empty piece or accessory table, it creates the
        /// two message lists, so callers may append to them right away.
        /// </summary>
        private static bool _PodeMigrarD285(TabelaSiglas t)
        {
            if (t == null || t.Regras == null)
                return false;
            if (t.Categoria != CategoriaSigla.Peca && t.Categoria != CategoriaSigla.Acessorio)
                return false;
            if (t.Regras.Count == 0)
                return false;
            if (t.Migracoes == null)
                t.Migracoes = new List<string>();
            if (t.MigracoesTela == null)
                t.MigracoesTela = new List<string>();
            return true;
        }

        /// <summary>
        /// Runs twice in _Montar's chain: first with noFim false, before D-249, placing SF, GE or
        /// RCH only where an anchor exists; then again at the end of _MigrarFabricaD285Depois with
        /// noFim true, when rules inserted in between may serve as anchors and the rest go to the
        /// end. Piece tables get SF and GE; accessory tables get RCH.
        /// </summary>
        private static void _MigrarFabricaD285Antes(TabelaSiglas t, string marcas, bool noFim = false)
        {
            if (!_PodeMigrarD285(t))
                return;
            if (t.Categoria == CategoriaSigla.Peca)
            {
                if (!_TemMarca(marcas, MIGRACAO_D291))
                    _InserirNovaD285(t, _RSfD291(), "D-291",
                        new[]
                        {
                            new object[] { "BSCA", _R("BSCA", "", new[] { "bacia", "caixa acoplada" }).Raiz },
                            new object[] { "BSSA", _R("BSSA", "", new[] { "bacia", "sem caixa" }).Raiz },
                            new object[] { "BSVD", null },
                        },
                        new[] { new object[] { "MIC", _R("MIC", "", new[] { "mictorio" }).Raiz } },
                        noFim);
                if (!_TemMarca(marcas, MIGRACAO_D292))
                    _InserirNovaD285(t, _RGeD292(), "D-292", null,
                        new[] { new object[] { "PA", _R("PA", "", new[] { "ponto de agua" }).Raiz } },
                        noFim);
            }
            else if (!_TemMarca(marcas, MIGRACAO_D289))
            {
                _InserirNovaD285(t, _RRchD289(), "D-289",
                    new[]
                    {
                        new object[] { "RE", _R("RE", "", new[] { "registro", "esfera" }).Raiz },
                        new object[] { "RP", _R("RP", "", new[] { "registro", "pressao" }).Raiz },
                        new object[] { "RG", _R("RG", "", new[] { "registro", "gaveta" }).Raiz },
                    },
                    new[] { new object[] { "VD", _R("VD", "", new[] { "valvula", "descarga" }).Raiz } },
                    noFim);
            }
        }

        /// <summary>
        /// For piece and accessory tables it inserts FA and FS after SM or PI, else before CXD.
        /// Piece tables also get the CXA rule and the BSVD and MLL tree updates. It ends with the
        /// second pass of _MigrarFabricaD285Antes.
        /// </summary>
        private static void _MigrarFabricaD285Depois(TabelaSiglas t, string marcas)
        {
            if (!_PodeMigrarD285(t))
                return;
            var sm = _RSmD252().Raiz;
            var pi = _R("PI", "", new[] { "poco", "infiltra" }).Raiz;
            var cxd = _R("CXD", "", new[] { "caixa", "descarga" }, null, new[] { "bacia" }).Raiz;
            if (!_TemMarca(marcas, MIGRACAO_D287))
                _InserirNovaD285(t, _RFaD287(), "D-287",
                    new[] { new object[] { "SM", sm }, new object[] { "PI", pi } },
                    new[] { new object[] { "CXD", cxd } }, true);
            if (!_TemMarca(marcas, MIGRACAO_D288))
            {
                var fa = _RFaD287().Raiz;
                // FA is tried as the first anchor only when present, so FS lands right after it.
                var depois = _IndiceArvore(t, fa) >= 0
                    ? new[] { new object[] { "FA", fa }, new object[] { "SM", sm }, new object[] { "PI", pi } }
                    : new[] { new object[] { "SM", sm }, new object[] { "PI", pi } };
                _InserirNovaD285(t, _RFsD288(), "D-288", depois,
                    new[] { new object[] { "CXD", cxd } }, true);
            }
            if (t.Categoria == CategoriaSigla.Peca)
            {
                // Inserts the current CXA tree (D-339C) after CXD; with no CXD it goes to the end.
                if (!_TemMarca(marcas, MIGRACAO_D290))
                    _InserirNovaD285(t, _RCxaD339C(), "D-290",
                        new[] { new object[] { "CXD", cxd } }, null, true);
                if (!_TemMarca(marcas, MIGRACAO_D285))
                    _TrocarArvoreD285(t, _RBsvdD285, new[] { _RBsvd1809().Raiz }, "BSVD", "D-285",
                        "'valvula de descarga' tambem na Descricao", "“válvula de descarga” também na Descrição", true);
                if (!_TemMarca(marcas, MIGRACAO_D286))
                {
                    // Both older MLL trees are replaced without per-call notes; the single note
                    // below covers an edited MLL.
                    var trocadas = 0;
                    foreach (var antiga in new[] { _RMllD249().Raiz, _RMll1809().Raiz })
                        trocadas += _TrocarArvoreD285(t, _RMllD286, new[] { antiga }, "MLL", "D-286",
                            _TXT_MLL286 + " (alem de 'maquina' e 'loucas'/'pratos')",
                            _TXT_MLL286_TELA + " (além de “máquina” e “louças”/“pratos”)", false);
                    // The note is written only when D-249 was already marked; otherwise the D-249
                    // step in this same load has already reported an edited MLL.
                    if (trocadas == 0 && _TemMarca(marcas, MIGRACAO_D249) && _IndiceArvore(t, _RMllD286().Raiz) < 0)
                    {
                        var iEditada = _IndiceSigla(t, "MLL", false);
                        if (iEditada >= 0)
                        {
                            t.Migracoes.Add("regra " + _Nn(iEditada) + " (MLL): diferente da de fabrica (editada, ou de uma versao anterior), NAO mexida - a de fabrica agora pega tambem " + _TXT_MLL286 + " (D-286)");
                            t.MigracoesTela.Add("regra " + _Nn(iEditada) + " (MLL) é diferente da de fábrica e não foi mexida: a de fábrica agora pega também " + _TXT_MLL286_TELA);
                        }
                    }
                }
            }
            _MigrarFabricaD285Antes(t, marcas, true);
        }

        /// <summary>
        /// Pieces: VB is inserted after a CXA rule with either factory tree, or at the end.
        /// Accessories: the RE tree update, then TT after TV, and FIL after TT or TV; when those
        /// anchors are missing, both go before CSE, CE or CS.
        /// </summary>
        private static void _MigrarFabricaD328(TabelaSiglas t, string marcas)
        {
            if (!_PodeMigrarD285(t))
                return;
            if (t.Categoria == CategoriaSigla.Peca)
            {
                if (!_TemMarca(marcas, MIGRACAO_D339))
                    _InserirNovaD285(t, _RVbPecaD339(), "D-339",
                        new[] { new object[] { "CXA", _RCxaD306().Raiz }, new object[] { "CXA", _RCxaD339C().Raiz } },
                        null, true);
                return;
            }
            if (t.Categoria != CategoriaSigla.Acessorio)
                return;
            if (!_TemMarca(marcas, MIGRACAO_D330))
                _TrocarArvoreD285(t, _RReD330, new[] { _R("RE", "", new[] { "registro", "esfera" }).Raiz }, "RE", "D-330",
                    "'esfera' com 'registro' ou 'valvula' (sem 'retenc')", "“esfera” com “registro” ou “válvula” (sem “retenç”)", true);
            var tv = new object[] { "TV", _R("TV", "", new[] { "terminal", "ventila" }).Raiz };
            var antesCaixas = new[]
            {
                new object[] { "CSE", _RCseD253().Raiz },
                new object[] { "CE", _RCeD253().Raiz },
                new object[] { "CS", _R("CS", "", new[] { "caixa", "sifonad" }).Raiz },
            };
            if (!_TemMarca(marcas, MIGRACAO_D329))
                _InserirNovaD285(t, _RTtD329(), "D-329", new[] { tv }, antesCaixas, true);
            if (!_TemMarca(marcas, MIGRACAO_D328))
            {
                var tt = _RTtD329().Raiz;
                var depois = _IndiceArvore(t, tt) >= 0
                    ? new[] { new object[] { "TT", tt }, tv }
                    : new[] { tv };
                _InserirNovaD285(t, _RFilD328(), "D-328", depois, antesCaixas, true);
            }
        }

        /// <summary>
        /// Pieces only, once per D306 mark: brand-name water tanks move from the TQ tree to the CXA
        /// tree.
        /// </summary>
        private static void _MigrarFabricaD306(TabelaSiglas t, string marcas)
        {
            if (!_PodeMigrarD285(t) || t.Categoria != CategoriaSigla.Peca)
                return;
            if (_TemMarca(marcas, MIGRACAO_D306))
                return;
            _TrocarArvoreD285(t, _RTqD306, new[] { _RTq1809().Raiz }, "TQ", "D-306",
                "o de antes menos o tanque d'agua Fortplus/Fortlev (vai para a CXA)",
                "o de antes menos o tanque d’água Fortplus/Fortlev (vai para a CXA)", true);
            // The edited-rule note for CXA is left out when the D-339C CXA tree exists, since that
            // table already holds a later factory CXA.
            _TrocarArvoreD285(t, _RCxaD306, new[] { _RCxaD290().Raiz }, "CXA", "D-306",
                "tambem o tanque d'agua Fortplus/Fortlev",
                "também o tanque d’água Fortplus/Fortlev",
                _IndiceArvore(t, _RCxaD339C().Raiz) < 0);
        }

        // ================= Condições antigas =================

        public static int MigrarCondicoesAntigas(TabelaSiglas tabela, IEnumerable<CondicaoPeca> antigas, out int desligadas)
        {
            // Converts each old condition, counts the inexact ones (saved inactive) in desligadas,
            // and inserts all of them at the front in input order, so they take priority under
            // first-match resolution. Returns how many were inserted; conditions that convert to
            // null are skipped.
            desligadas = 0;
            if (tabela == null || antigas == null)
                return 0;
            if (tabela.Regras == null)
                tabela.Regras = new List<RegraSigla>();
            var novas = new List<RegraSigla>();
            foreach (var c in antigas)
            {
                bool exata;
                var r = DeCondicaoAntiga(c, out exata);
                if (r == null)
                    continue;
                if (!exata)
                    desligadas++;
                novas.Add(r);
            }
            tabela.Regras.InsertRange(0, novas);
            return novas.Count;
        }

        /// <summary>
        /// Folds the rows left to right: each row's connector joins its leaf to everything before
        /// it. A run of the same connector extends the current group, and a change wraps it.
        /// Example: A, then B with E, then C with OU → OU[E[A,B], C], that is (A and B) or C. The
        /// rule is active only when the conversion is exact; its code is empty, so it only stamps a
        /// tag.
        /// </summary>
        public static RegraSigla DeCondicaoAntiga(CondicaoPeca c, out bool exata)
        {
            exata = true;
            if (c == null || c.Regras == null || c.Regras.Count == 0)
                return null;
            if (string.IsNullOrWhiteSpace(c.TagFamiliaNome))
                return null;
            No atual = null;
            for (var i = 0; i < c.Regras.Count; i++)
            {
                bool folhaExata;
                var folha = _FolhaAntiga(c.Regras[i], out folhaExata);
                if (!folhaExata)
                    exata = false;
                if (atual == null)
                {
                    atual = folha;
                    continue;
                }
                // A missing connector counts as E.
                var comp = string.Equals((c.Regras[i].Conector ?? "E").Trim(), "OU", StringComparison.OrdinalIgnoreCase)
                    ? TipoComposicao.OU
                    : TipoComposicao.E;
                if (_EhGrupo(atual) && atual.Composicao.GetValueOrDefault() == comp && !atual.Negado)
                {
                    atual.Filhos.Add(folha);
                    continue;
                }
                var grupo = RegraEnumeracao.NovoGrupo(comp);
                grupo.Filhos.Add(atual);
                grupo.Filhos.Add(folha);
                atual = grupo;
            }
            var raiz = atual;
            // A single leaf is wrapped in an AND root, so every converted rule has a group at the
            // top.
            if (!_EhGrupo(raiz))
            {
                raiz = RegraEnumeracao.NovoGrupo(TipoComposicao.E);
                raiz.Filhos.Add(atual);
            }
            // A tree 8 or more levels deep is kept but marked inexact, so the rule is saved
            // inactive.
            if (_Profundidade(raiz) >= 8)
                exata = false;
            return new RegraSigla
            {
                Ativa = exata,
                Rotulo = ROTULO_MIGRADA + (string.IsNullOrWhiteSpace(c.Nome) ? c.TagFamiliaNome : c.Nome.Trim()),
                Sigla = "",
                Raiz = raiz,
                TagFamilia = (c.TagFamiliaNome ?? "").Trim(),
                TagTipo = (c.TagTipoNome ?? "").Trim(),
            };
        }

        private static bool _EhGrupo(No n)
        {
            return n != null && string.Equals(n.Tipo, "Grupo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Leaves and empty groups count as 1; e.g. AND[OR[a,b], c] gives 3.
        /// </summary>
        private static int _Profundidade(No n)
        {
            if (!_EhGrupo(n) || n.Filhos == null || n.Filhos.Count == 0)
                return 1;
            var max = 0;
            foreach (var f in n.Filhos)
                max = Math.Max(max, _Profundidade(f));
            return 1 + max;
        }

        /// <summary>
        /// Maps one old row to a leaf. Family and type names map to their own fields; any other
        /// parameter becomes a custom-parameter field with that name, which _PoeParametro sets on
        /// every leaf. exata becomes false when the new operator might not match what the old one
        /// did.
        /// </summary>
        private static No _FolhaAntiga(RegraPeca r, out bool exata)
        {
            exata = true;
            var parametro = (r != null ? r.Parametro : null) ?? "";
            var op = ((r != null ? r.Operador : null) ?? "").Trim().ToLowerInvariant();
            var valor = ((r != null ? r.Valor : null) ?? "").Trim();
            var unidade = ((r != null ? r.Unidade : null) ?? "").Trim();
            CampoRegra campo;
            string nomeParam = null;
            if (string.Equals(parametro.Trim(), "Nome da familia", StringComparison.OrdinalIgnoreCase))
                campo = CampoRegra.NomeFamilia;
            else if (string.Equals(parametro.Trim(), "Tipo da familia", StringComparison.OrdinalIgnoreCase))
                campo = CampoRegra.NomeTipo;
            else
            {
                campo = CampoRegra.ParametroCustom;
                nomeParam = parametro.Trim();
            }
            double num;
            // Decimal commas are accepted, so "2,5" reads as 2.5; a failed parse leaves num at 0.
            var ehNum = double.TryParse(valor.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out num);
            No folha;
            switch (op)
            {
                case "contem":
                    folha = RegraEnumeracao.NovaRegra(campo, OperadorRegra.Contem, valor);
                    break;
                case "nao contem":
                    folha = RegraEnumeracao.NovaRegra(campo, OperadorRegra.NaoContem, valor);
                    break;
                case "e igual a":
                    // A numeric value with a unit becomes a numeric equality, marked inexact;
                    // otherwise it stays a text equality.
                    if (ehNum && unidade.Length > 0)
                    {
                        folha = _Num(campo, OperadorRegra.IgualNum, num);
                        exata = false;
                        break;
                    }
                    folha = RegraEnumeracao.NovaRegra(campo, OperadorRegra.Igual, valor);
                    break;
                case "diferente de":
                    folha = RegraEnumeracao.NovaRegra(campo, OperadorRegra.Diferente, valor);
                    if (ehNum && unidade.Length > 0)
                        exata = false;
                    break;
                case "existe":
                case "nao existe":
                    // An existence test is exact only on a custom parameter not named Sistema.
                    folha = RegraEnumeracao.NovaRegra(campo, op == "existe" ? OperadorRegra.Existe : OperadorRegra.NaoExiste, "");
                    folha.ValorTexto = null;
                    exata = campo == CampoRegra.ParametroCustom
                        && !string.Equals(parametro.Trim(), "Sistema", StringComparison.OrdinalIgnoreCase);
                    break;
                // Exact only for a plain number without a unit; otherwise the leaf compares
                // against 0 or an unconverted value.
                case "maior que":
                    folha = _Num(campo, OperadorRegra.Maior, num);
                    exata = ehNum && unidade.Length == 0;
                    break;
                case "menor que":
                    folha = _Num(campo, OperadorRegra.Menor, num);
                    exata = ehNum && unidade.Length == 0;
                    break;
                case "maior ou igual":
                    // "greater or equal" becomes OR(Maior, IgualNum), and is marked inexact.
                    folha = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
                    folha.Filhos.Add(_Num(campo, OperadorRegra.Maior, num));
                    folha.Filhos.Add(_Num(campo, OperadorRegra.IgualNum, num));
                    exata = false;
                    break;
                case "menor ou igual":
                    folha = RegraEnumeracao.NovoGrupo(TipoComposicao.OU);
                    folha.Filhos.Add(_Num(campo, OperadorRegra.Menor, num));
                    folha.Filhos.Add(_Num(campo, OperadorRegra.IgualNum, num));
                    exata = false;
                    break;
                // An unknown operator falls back to text equality and is marked inexact.
                default:
                    folha = RegraEnumeracao.NovaRegra(campo, OperadorRegra.Igual, valor);
                    exata = false;
                    break;
            }
            _PoeParametro(folha, nomeParam);
            return folha;
        }

        /// <summary>
        /// Numeric leaves carry the value in ValorNum1 and no text.
        /// </summary>
        private static No _Num(CampoRegra campo, OperadorRegra op, double v)
        {
            var n = RegraEnumeracao.NovaRegra(campo, op, "");
            n.ValorTexto = null;
            n.ValorNum1 = v;
            return n;
        }

        /// <summary>
        /// Recurses through groups, so both leaves of a greater-or-equal pair get the parameter
        /// name; a null name leaves nodes as they are.
        /// </summary>
        private static void _PoeParametro(No n, string nomeParam)
        {
            if (n == null || nomeParam == null)
                return;
            if (!_EhGrupo(n))
            {
                n.NomeParametroCustom = nomeParam;
                return;
            }
            foreach (var f in n.Filhos)
                _PoeParametro(f, nomeParam);
        }

        // ================= Gravação =================

        public static bool EhIgualAFabrica(TabelaSiglas t)
        {
            if (t == null)
                return true;
            var atual = LinhasParaSalvar(t);
            var fabrica = LinhasParaSalvar(Padrao(t.Categoria));
            if (atual.Count != fabrica.Count)
                return false;
            for (var i = 0; i < atual.Count; i++)
                if (!string.Equals(_SemIds(atual[i]), _SemIds(fabrica[i]), StringComparison.Ordinal))
                    return false;
            return true;
        }

        /// <summary>
        /// Null becomes an empty string before the Id members are removed.
        /// </summary>
        private static string _SemIds(string linha)
        {
            return _reId.Replace(linha ?? "", "");
        }

        private static string _NuloSeVazio(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        /// <summary>
        /// Line breaks become spaces, so each serialized value fits on one key=value line.
        /// </summary>
        private static string _Json<T>(T dto)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, dto);
                return Encoding.UTF8.GetString(ms.ToArray()).Replace("\r", " ").Replace("\n", " ");
            }
        }

        /// <summary>
        /// Blank text, bad JSON or a result of another type all give null.
        /// </summary>
        private static T _DeJson<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return new DataContractJsonSerializer(typeof(T)).ReadObject(ms) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Missing text fields become empty strings, and a missing tree becomes an empty AND group,
        /// so the rest of the code can read them without null checks.
        /// </summary>
        private static RegraSigla _Regra(string json)
        {
            var dto = _DeJson<RegraSiglaDto>(json);
            if (dto == null)
                return null;
            return new RegraSigla
            {
                Ativa = dto.Ativa,
                Rotulo = dto.Rotulo ?? "",
                Sigla = (dto.Sigla ?? "").Trim(),
                Raiz = dto.Raiz ?? RegraEnumeracao.NovoGrupo(TipoComposicao.E),
                TagFamilia = dto.TagFamilia ?? "",
                TagTipo = dto.TagTipo ?? "",
                TagTipoSobe = dto.TagTipoSobe ?? "",
                TagTipoDesce = dto.TagTipoDesce ?? "",
                TagFamiliaSobe = dto.TagFamiliaSobe ?? "",
                TagFamiliaDesce = dto.TagFamiliaDesce ?? "",
                MigracaoD214 = dto.MigracaoD214,
                MigracaoD228 = dto.MigracaoD228,
                MigracaoD342 = dto.MigracaoD342,
                MigracaoD348 = dto.MigracaoD348,
                MigracaoD362 = dto.MigracaoD362,
            };
        }

        /// <summary>
        /// A missing or unreadable entry gives ExcecaoSigla.Padrao(); blank label and code default
        /// to "Gerais" and "G", and ExemplosD259 is always cleared.
        /// </summary>
        private static ExcecaoSigla _Excecao(string json)
        {
            var dto = _DeJson<ExcecaoSiglaDto>(json);
            if (dto == null)
                return ExcecaoSigla.Padrao();
            return new ExcecaoSigla
            {
                Rotulo = string.IsNullOrWhiteSpace(dto.Rotulo) ? "Gerais" : dto.Rotulo,
                Sigla = string.IsNullOrWhiteSpace(dto.Sigla) ? "G" : dto.Sigla.Trim(),
                TagFamilia = dto.TagFamilia ?? "",
                TagTipo = dto.TagTipo ?? "",
                ColunaTagFamilia = dto.ColunaTagFamilia ?? "",
                ColunaTagTipo = dto.ColunaTagTipo ?? "",
                ColunaTagFamiliaSobe = dto.ColunaTagFamiliaSobe ?? "",
                ColunaTagTipoSobe = dto.ColunaTagTipoSobe ?? "",
                ColunaTagFamiliaDesce = dto.ColunaTagFamiliaDesce ?? "",
                ColunaTagTipoDesce = dto.ColunaTagTipoDesce ?? "",
                ExemplosD259 = false,
            };
        }

        /// <summary>
        /// If the configuration store throws, both values are treated as not saved, which yields
        /// the factory table.
        /// </summary>
        public static TabelaSiglas Carregar(CategoriaSigla c)
        {
            Dictionary<string, string> entradas = null;
            string jsonExc = null;
            try
            {
                entradas = ArtemisConfig.GetPrefixEntries(PrefixoCfg(c));
                jsonExc = ArtemisConfig.GetRaw(ChaveExcecao(c), null);
            }
            catch
            {
                entradas = null;
                jsonExc = null;
            }
            return _Montar(c, entradas, jsonExc);
        }

        /// <summary>
        /// Parses key=value lines, skipping blank lines and lines starting with "#"; a later line
        /// with the same key wins. Example: "regra_sigla_peca_03={...}" is stored under "03", the
        /// shape _Montar expects, where the total is looked up as "total".
        /// </summary>
        public static TabelaSiglas CarregarDeLinhas(CategoriaSigla c, IEnumerable<string> linhas)
        {
            var entradas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string jsonExc = null;
            var prefixo = PrefixoCfg(c);
            var chaveExc = ChaveExcecao(c);
            if (linhas != null)
            {
                foreach (var linha in linhas)
                {
                    if (string.IsNullOrEmpty(linha))
                        continue;
                    var l = linha.Trim();
                    if (l.Length == 0 || l.StartsWith("#"))
                        continue;
                    var eq = l.IndexOf('=');
                    // eq < 1 drops lines with no "=" and lines with an empty key such as "=x".
                    if (eq < 1)
                        continue;
                    var chave = l.Substring(0, eq).Trim();
                    var valor = l.Substring(eq + 1).Trim();
                    if (chave.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                        entradas[chave.Substring(prefixo.Length)] = valor;
                    else if (string.Equals(chave, chaveExc, StringComparison.OrdinalIgnoreCase))
                        jsonExc = valor;
                }
            }
            return _Montar(c, entradas, jsonExc);
        }

        /// <summary>
        /// Splits the migracoes entry off, since it is not a rule, builds the table, then runs the
        /// migrations in a fixed order: column steps first (each does nothing for other
        /// categories), then piece/accessory steps gated by the marks. D-348 upgrades AL before the
        /// D-362 check compares against the upgraded tree, and the first D-285 pass runs before
        /// D-249 and the second after it.
        /// </summary>
        private static TabelaSiglas _Montar(CategoriaSigla c, IDictionary<string, string> entradas, string jsonExc)
        {
            string marcas = null;
            var semMarcas = entradas;
            if (entradas != null)
            {
                var chave = entradas.Keys.FirstOrDefault(k =>
                    string.Equals((k ?? "").Trim(), SUFIXO_MIGRACOES, StringComparison.OrdinalIgnoreCase));
                if (chave != null)
                {
                    marcas = entradas[chave];
                    var resto = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in entradas)
                        if (!ReferenceEquals(kv.Key, chave))
                            resto[kv.Key] = kv.Value;
                    semMarcas = resto;
                }
            }
            var t = _MontarSemMigrar(c, semMarcas, jsonExc);
            _MigrarSanitPluviD214(t);
            _MigrarAquecidaD342(t);
            _MigrarAlimentacaoD348(t);
            _MigrarColunaGeralD362(t);
            _TirarExemplosD259(t, marcas);
            _MigrarFabricaD285Antes(t, marcas, false);
            _MigrarFabricaD249(t, marcas);
            _MigrarFabricaD285Depois(t, marcas);
            _MigrarFabricaD306(t, marcas);
            _MigrarFabricaD328(t, marcas);
            _MigrarCxaTorneiraD339C(t, marcas);
            return t;
        }

        /// <summary>
        /// Decision order: a total of fabrica gives Padrao; a numeric total n reads exactly
        /// positions 1 to n; no entries gives the factory rules (and the factory exception when
        /// none is saved); the empty marker alone gives an empty table; otherwise every entry is
        /// read in numeric order.
        /// </summary>
        private static TabelaSiglas _MontarSemMigrar(CategoriaSigla c, IDictionary<string, string> entradas, string jsonExc)
        {
            string total = null;
            if (entradas != null && entradas.TryGetValue(SUFIXO_TOTAL, out total))
            {
                if (_EhTotalFabrica(total))
                    return Padrao(c);
                int n;
                if (int.TryParse((total ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 0)
                    return _MontarAte(c, entradas, jsonExc, n);
            }
            var t = new TabelaSiglas { Categoria = c, Excecao = _Excecao(jsonExc) };
            if (entradas == null || entradas.Count == 0)
            {
                t.Regras = Padrao(c).Regras;
                if (jsonExc == null)
                    t.Excecao = Padrao(c).Excecao;
                return t;
            }
            if (entradas.Count == 1 && entradas.ContainsKey(MARCADOR_VAZIO))
                return t;
            // Numeric keys sort by value, so "10" comes after "9"; other keys go last, by name.
            // Unreadable rule JSON is skipped, and if no rule could be read the factory rules are
            // used.
            var ordenadas = entradas
                .Where(kv => kv.Key != MARCADOR_VAZIO)
                .OrderBy(kv => int.TryParse(kv.Key, out var i) ? i : int.MaxValue)
                .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase);
            var lidas = 0;
            foreach (var kv in ordenadas)
            {
                var r = _Regra(kv.Value);
                if (r != null)
                {
                    t.Regras.Add(r);
                    lidas++;
                }
            }
            if (lidas == 0)
                t.Regras = Padrao(c).Regras;
            return t;
        }

        /// <summary>
        /// Reads only keys numbered 1 to n. Example: with n=2 and keys 01, 02 and 03, the 03 left
        /// from a longer earlier table is ignored. n=0 gives an empty table; if no listed rule can
        /// be read, the factory rules are used.
        /// </summary>
        private static TabelaSiglas _MontarAte(CategoriaSigla c, IDictionary<string, string> entradas, string jsonExc, int n)
        {
            var t = new TabelaSiglas { Categoria = c, Excecao = _Excecao(jsonExc) };
            if (n == 0)
                return t;
            var numeradas = new List<KeyValuePair<int, string>>();
            foreach (var kv in entradas)
            {
                int i;
                if (int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) && i >= 1 && i <= n)
                    numeradas.Add(new KeyValuePair<int, string>(i, kv.Value));
            }
            numeradas.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var kv in numeradas)
            {
                var r = _Regra(kv.Value);
                if (r != null)
                    t.Regras.Add(r);
            }
            if (t.Regras.Count == 0)
                t.Regras = Padrao(c).Regras;
            return t;
        }

        /// <summary>
        /// Blank direction tags become null, so members marked EmitDefaultValue=false leave them
        /// out of the JSON.
        /// </summary>
        private static RegraSiglaDto _DtoDaRegra(RegraSigla r)
        {
            return new RegraSiglaDto
            {
                Ativa = r.Ativa,
                Rotulo = r.Rotulo ?? "",
                Sigla = (r.Sigla ?? "").Trim(),
                Raiz = r.Raiz,
                TagFamilia = r.TagFamilia ?? "",
                TagTipo = r.TagTipo ?? "",
                TagTipoSobe = string.IsNullOrWhiteSpace(r.TagTipoSobe) ? null : r.TagTipoSobe,
                TagTipoDesce = string.IsNullOrWhiteSpace(r.TagTipoDesce) ? null : r.TagTipoDesce,
                TagFamiliaSobe = string.IsNullOrWhiteSpace(r.TagFamiliaSobe) ? null : r.TagFamiliaSobe,
                TagFamiliaDesce = string.IsNullOrWhiteSpace(r.TagFamiliaDesce) ? null : r.TagFamiliaDesce,
                MigracaoD214 = r.MigracaoD214,
                MigracaoD228 = r.MigracaoD228,
                MigracaoD342 = r.MigracaoD342,
                MigracaoD348 = r.MigracaoD348,
                MigracaoD362 = r.MigracaoD362,
            };
        }

        /// <summary>
        /// Numbers non-null rules from 01 and appends the exception, the migration marks (pieces
        /// and accessories only) and the total. Example: two piece rules give
        /// regra_sigla_peca_01=..., regra_sigla_peca_02=..., sigla_peca_resto=...,
        /// regra_sigla_peca_migracoes=D249,..., and regra_sigla_peca_total=2. A null table is
        /// written as an empty piece table.
        /// </summary>
        public static List<string> LinhasParaSalvar(TabelaSiglas t)
        {
            var categoria = t != null ? t.Categoria : CategoriaSigla.Peca;
            var prefixo = PrefixoCfg(categoria);
            var linhas = new List<string>();
            var n = 1;
            if (t != null && t.Regras != null)
            {
                foreach (var r in t.Regras)
                {
                    if (r == null)
                        continue;
                    linhas.Add(prefixo + n.ToString("00", CultureInfo.InvariantCulture) + "=" + _Json(_DtoDaRegra(r)));
                    n++;
                }
            }
            // An empty table gets the marker line, so loading keeps it empty instead of using the
            // factory rules, and the total is 0.
            if (n == 1)
                linhas.Add(prefixo + MARCADOR_VAZIO + "=vazio");
            var exc = (t != null ? t.Excecao : null) ?? ExcecaoSigla.Padrao();
            linhas.Add(ChaveExcecao(categoria) + "=" + _Json(new ExcecaoSiglaDto
            {
                Rotulo = exc.Rotulo ?? "",
                Sigla = exc.SiglaEfetiva,
                TagFamilia = exc.TagFamilia ?? "",
                TagTipo = exc.TagTipo ?? "",
                ColunaTagFamilia = _NuloSeVazio(exc.ColunaTagFamilia),
                ColunaTagTipo = _NuloSeVazio(exc.ColunaTagTipo),
                ColunaTagFamiliaSobe = _NuloSeVazio(exc.ColunaTagFamiliaSobe),
                ColunaTagTipoSobe = _NuloSeVazio(exc.ColunaTagTipoSobe),
                ColunaTagFamiliaDesce = _NuloSeVazio(exc.ColunaTagFamiliaDesce),
                ColunaTagTipoDesce = _NuloSeVazio(exc.ColunaTagTipoDesce),
            }));
            // Column tables get no mark line, since the column steps rely on per-rule flags
            // instead.
            if (categoria == CategoriaSigla.Peca || categoria == CategoriaSigla.Acessorio)
                linhas.Add(ChaveMigracoes(categoria) + "=" + MigracoesDaVersao());
            linhas.Add(ChaveTotal(categoria) + "=" + (n - 1).ToString(CultureInfo.InvariantCulture));
            return linhas;
        }

        /// <summary>
        /// Public copy of the CXA term lists, filled by TermosDaCxaDeFabrica; each array comes from
        /// a fresh property read.
        /// </summary>
        public sealed class TermosCxa
        {
            public string[] Algum;
            public string[] Vetos;
            public string TermoTanque;
            public string[] MarcaTanque;
            public string[] NaoTanque;
        }

        /// <summary>
        /// Shape of one saved rule line. Members with EmitDefaultValue=false are left out when null
        /// or false, so rules without direction tags or migration flags serialize without those
        /// keys and compare equal to factory lines built the same way.
        /// </summary>
        [DataContract]
        internal class RegraSiglaDto
        {
            [DataMember]
            public bool Ativa { get; set; }

            [DataMember]
            public string Rotulo { get; set; }

            [DataMember]
            public string Sigla { get; set; }

            [DataMember]
            public No Raiz { get; set; }

            [DataMember]
            public string TagFamilia { get; set; }

            [DataMember]
            public string TagTipo { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public string TagTipoSobe { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public string TagTipoDesce { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public string TagFamiliaSobe { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public string TagFamiliaDesce { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public bool MigracaoD214 { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public bool MigracaoD228 { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public bool MigracaoD342 { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public bool MigracaoD348 { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public bool MigracaoD362 { get; set; }
        }

        /// <summary>
        /// Shape of the saved exception line. The column tag members are left out when null, so
        /// piece and accessory exceptions carry only label, code and plain tag.
        /// </summary>
        [DataContract]
        internal class ExcecaoSiglaDto
        {
            [DataMember]
            public string Rotulo { get; set; }

            [DataMember]
            public string Sigla { get; set; }

            [DataMember]
            public string TagFamilia { get; set; }

            [DataMember]
            public string TagTipo { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public string ColunaTagFamilia { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public string ColunaTagTipo { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public string ColunaTagFamiliaSobe { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public string ColunaTagTipoSobe { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public string ColunaTagFamiliaDesce { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public string ColunaTagTipoDesce { get; set; }

            [DataMember(EmitDefaultValue = false)]
            public bool ExemplosD259 { get; set; }
        }
    }
}
