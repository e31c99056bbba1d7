/*
 * Reads a configuration file of "key=value" lines and works out which families, and which
 * family/type pairs, it refers to, then sorts cited families into a plan of what to save.
 * CitadasNoCfgAtual and TiposPedidosNoCfgAtual read the current config file through CfgTexto and
 * pass its lines to CitadasNasLinhas and TiposPedidosNasLinhas. Both parsers skip blank lines,
 * lines starting with '#', lines with no usable key, and keys listed in CHAVES_SEM_LEITOR.
 * PlanejarGuarda takes a list of cited names and a caller-supplied state lookup and fills a
 * PlanoGuarda. CaminhoGuardado builds the path where a saved family's .rfa goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Artemis.Shared;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Result of PlanejarGuarda. Citadas holds every non-blank input name in order, duplicates
    /// included. Each of those names also lands in exactly one of Guardar, Puladas or
    /// ForaDoProjeto; Puladas entries carry a reason suffix.
    /// </summary>
    public sealed class PlanoGuarda
    {
        public List<string> Citadas = new List<string>();
        public List<string> Guardar = new List<string>();
        public List<string> ForaDoProjeto = new List<string>();
        public List<string> Puladas = new List<string>();
    }

    public static class FamiliasProprias
    {
        /// <summary>
        /// Keys listed here are ignored by both parsers, compared case-insensitively after
        /// trimming. They also block a seltipo_ line whose matching selfam_ key is listed, for
        /// example "seltipo_cotas".
        /// </summary>
        public static readonly string[] CHAVES_SEM_LEITOR = new[] {
            "fam_coluna",
            "anot_corte_familia", "anot_tipo_vista_familia", "anot_viewer_familia", "anot_elevacao_familia",
            "viewer_condicao", "equipele_condicao", "selfam_equip_ele", "selfam_equipele",
            "selfam_cotas", "selfam_tubo", "tag_tubo_fluxo_familia",
        };

        /// <summary>
        /// Returns distinct family names in first-seen order. If chaveDaFamilia is given, it
        /// records the first key that cited each family, and entries the caller already put there
        /// are never overwritten.
        /// </summary>
        public static List<string> CitadasNasLinhas(IList<string> linhas, System.Collections.Generic.IDictionary<string, string> chaveDaFamilia = null)
        {
            var r = new List<string>();
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (linhas == null) return r;
            foreach (var linha in linhas)
            {
                // The try is per line, so a line that throws adds nothing and the remaining lines
                // are still read.
                try
                {
                    if (string.IsNullOrWhiteSpace(linha)) continue;
                    var t = linha.TrimStart();
                    if (t.StartsWith("#")) continue;
                    int i = t.IndexOf('=');
                    // A result below 1 rejects both lines with no '=' and lines starting with '=',
                    // which would give an empty key.
                    if (i < 1) continue;
                    string chave = t.Substring(0, i).Trim();
                    if (EhChaveSemLeitor(chave)) continue;
                    // Only leading whitespace of the whole line was removed, so the value keeps
                    // trailing spaces, while the key is trimmed on both sides.
                    string valor = t.Substring(i + 1);
                    // A tag-tube model line whose model deserializes as inactive cites no family.
                    // If deserialization throws, the line is read as usual.
                    if (_EhModeloDesativado(chave, valor)) continue;
                    foreach (var fam in MesclaLayout.FamiliasDoValor(chave, valor))
                    {
                        string nomeFam = (fam ?? "").Trim();
                        // Empty names and factory families, as judged by PreparoFamiliasRegra, are
                        // never cited.
                        if (nomeFam.Length == 0 || PreparoFamiliasRegra.EhFamiliaDeFabrica(nomeFam)) continue;
                        // Deduplication ignores case, so for "Tag A" followed by "tag a" only "Tag
                        // A" is returned.
                        if (!vistos.Add(nomeFam)) continue;
                        r.Add(nomeFam);
                        if (chaveDaFamilia != null && !chaveDaFamilia.ContainsKey(nomeFam)) chaveDaFamilia[nomeFam] = chave;
                    }
                }
                catch { }
            }
            return r;
        }

        public static bool EhChaveSemLeitor(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return false;
            foreach (var s in CHAVES_SEM_LEITOR)
                if (string.Equals(chave.Trim(), s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static bool _EhModeloDesativado(string chave, string valor)
        {
            try
            {
                if (!ModelosTagTubo.EhChaveDeModelo(chave)) return false;
                var m = ModelosTagTubo.Desserializar(valor);
                return m != null && !m.Ativo;
            }
            catch { return false; }
        }

        public static List<string> CitadasNoCfgAtual()
        {
            try
            {
                // A missing file returns an empty list, and so does any read or parse failure, so
                // callers cannot tell the two apart.
                string cfg = ArtemisConfig.CaminhoArquivo;
                if (!System.IO.File.Exists(cfg)) return new List<string>();
                // le os bytes (compartilhado) e decodifica numa passada via CfgTexto
                return CitadasNasLinhas(CfgTexto.LerLinhas(cfg));
            }
            catch { return new List<string>(); }
        }

        // === tipos por familia: derivados do uso no cfg ===
        // Os tipos vem de: (1) TagTipoPositivo/TagTipoNegativo dos MODELOS ativos de tag de tubo
        // (filtrados pelos ids de sessao, salvo cominc/seminc); (2) o TagTipoNome das CONDICOES;
        // (3) as regras de sigla; (4) seldisc_coluna_* (familia da coluna do prefixo ou fallback);
        // (5) seltipo_NN sob selfam_NN.
        public static List<TipoPedido> TiposPedidosNasLinhas(IList<string> linhas)
        {
            var lista = new List<TipoPedido>();
            if (linhas == null) return lista;
            var vistos = new HashSet<string>(StringComparer.Ordinal);
            // bruto keeps the last value of each key, ignoring case, and is used for lookups.
            // ordem keeps every line in file order, duplicates included, so the second pass
            // handles each repeated key once per occurrence.
            var bruto = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ordem = new List<KeyValuePair<string, string>>();
            // 1a passada: o mapa bruto
            var filtro = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool algumFiltro = false;
            foreach (var linha in linhas)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(linha)) continue;
                    var t = linha.TrimStart();
                    if (t.StartsWith("#")) continue;
                    int i = t.IndexOf('=');
                    if (i < 1) continue;
                    string chave = t.Substring(0, i).Trim();
                    string valor = t.Substring(i + 1);
                    bruto[chave] = valor;
                    ordem.Add(new KeyValuePair<string, string>(chave, valor));
                }
                catch { }
            }
            // ids de sessao das tubos (filtro dos modelos), pelo valor final de cada chave
            foreach (var kvSessao in bruto)
            {
                // The filter is built from the final value of each tag_tubo_sessao_*_id key. If
                // none is set, algumFiltro stays false and every active model passes.
                if (kvSessao.Key.StartsWith("tag_tubo_sessao_", StringComparison.OrdinalIgnoreCase)
                    && kvSessao.Key.EndsWith("_id", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(kvSessao.Value))
                {
                    filtro.Add(kvSessao.Value.Trim()); algumFiltro = true;
                }
            }
            // familia de coluna padrao (fallback)
            string prefPadraoCfg;
            bruto.TryGetValue("coluna_padrao_fabrica", out prefPadraoCfg);
            bool temMarca = TagConexaoPadrao.TemMarcaColunaD340(prefPadraoCfg);
            string padraoTdCfg;
            bruto.TryGetValue("selfam_coluna", out padraoTdCfg);
            // This fallback family comes from selfam_coluna together with the marker test on
            // coluna_padrao_fabrica. It is used for seldisc_coluna_ lines whose prefix has no
            // non-blank __familia__ entry.
            string fallbackColuna = TagConexaoPadrao.FamiliaColunaDoCfg(padraoTdCfg ?? "", temMarca);
            // 2a passada: os tipos
            foreach (var kv in ordem)
            {
                try
                {
                    string chave = kv.Key;
                    string valor = kv.Value;
                    if (EhChaveSemLeitor(chave)) continue;
                    if (ModelosTagTubo.EhChaveDeModelo(chave))
                    {
                        // so os modelos ativos entram
                        string idRaw = chave.Substring("tag_tubo_modelo_".Length);
                        // For "tag_tubo_modelo_cominc_2", idRaw is "cominc_2", ult is 6 and id is
                        // "cominc". With no '_' in idRaw, or one only at index 0, the whole idRaw
                        // is the id.
                        int ult = idRaw.LastIndexOf('_');
                        string id = ult > 0 ? idRaw.Substring(0, ult) : idRaw;
                        // cominc/seminc entram independente do filtro
                        bool inc = string.Equals(id, "cominc", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(id, "seminc", StringComparison.OrdinalIgnoreCase);
                        // The filter applies only when at least one session id exists. cominc and
                        // seminc models bypass it.
                        if (!inc && algumFiltro && !filtro.Contains(id)) continue;
                        var m = ModelosTagTubo.Desserializar(valor);
                        if (m == null || !m.Ativo) continue;
                        // One active model can request two types of the same family. Blank ones
                        // are dropped in _Pedir.
                        _Pedir(lista, vistos, m.Familia, m.TipoPositivo, chave);
                        _Pedir(lista, vistos, m.Familia, m.TipoNegativo, chave);
                    }
                    else if (MesclaLayout.EhChaveDeCondicao(chave))
                    {
                        var cond = Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca.Desserializar(valor ?? "");
                        if (cond != null) _Pedir(lista, vistos, cond.TagFamiliaNome, cond.TagTipoNome, chave);
                    }
                    else if (RegrasSigla.EhChaveDeSigla(chave) || RegrasSigla.EhChaveDeSigla(chave, CategoriaSigla.Coluna))
                    {
                        // regra de sigla: familia e tipo vem da propria regra
                        foreach (var kvReg in RegrasSigla.TiposDaLinha(chave, valor))
                            _Pedir(lista, vistos, kvReg.Key, kvReg.Value, chave);
                    }
                    else if (chave.StartsWith("seldisc_coluna_", StringComparison.OrdinalIgnoreCase))
                    {
                        // seldisc_coluna_...|{Sobe|Desce|Passa}: a familia vem de {prefixo}|__familia__
                        // ou, se faltar, da coluna padrao
                        int p = chave.LastIndexOf('|');
                        if (p < 0) continue;
                        string pref = chave.Substring(0, p);
                        string posCol = chave.Substring(p + 1);
                        // For "seldisc_coluna_A|Sobe", pref is "seldisc_coluna_A" and the family
                        // is looked up under "seldisc_coluna_A|__familia__", while the line value
                        // is the type. The position check is case-sensitive, so "sobe" is skipped.
                        if (posCol != "Sobe" && posCol != "Desce" && posCol != "Passa") continue;
                        string fam;
                        string famCol = (bruto.TryGetValue(pref + "|__familia__", out fam) && !string.IsNullOrWhiteSpace(fam))
                            ? TagConexaoPadrao.FamiliaColunaDoCfg(fam, temMarca)
                            : fallbackColuna;
                        _Pedir(lista, vistos, famCol, valor, chave);
                    }
                    else if (chave.StartsWith("seltipo_", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(valor))
                    {
                        string fam;
                        // "seltipo_03" pairs with "selfam_03". The family is the last value of
                        // that key, and nothing is requested when the key is absent or excluded.
                        string chaveFam = "selfam_" + chave.Substring("seltipo_".Length);
                        if (EhChaveSemLeitor(chaveFam)) continue;
                        if (bruto.TryGetValue(chaveFam, out fam)) _Pedir(lista, vistos, fam, valor, chave);
                    }
                }
                catch { }
            }
            return lista;
        }

        public static List<TipoPedido> TiposPedidosNoCfgAtual()
        {
            try
            {
                string cfg = ArtemisConfig.CaminhoArquivo;
                if (!System.IO.File.Exists(cfg)) return new List<TipoPedido>();
                // le os bytes (compartilhado) e decodifica numa passada via CfgTexto
                return TiposPedidosNasLinhas(CfgTexto.LerLinhas(cfg));
            }
            catch { return new List<TipoPedido>(); }
        }

        static void _Pedir(List<TipoPedido> r, HashSet<string> vistos, string familia, string tipo, string chave)
        {
            // Family and type are trimmed, and a pair with either one empty is dropped.
            string f = (familia ?? "").Trim(), t = (tipo ?? "").Trim();
            if (f.Length == 0 || t.Length == 0) return;
            if (!vistos.Add(f.ToLowerInvariant() + "\u0001" + t)) return;
            r.Add(new TipoPedido(f, t, chave));
        }

        // ===== Guarda: planejamento =====
        public static PlanoGuarda PlanejarGuarda(IList<string> citadas, Func<string, EstadoFamiliaNoProjeto> estadoNoProjeto)
        {
            var plano = new PlanoGuarda();
            if (citadas == null) return plano;
            foreach (var fam in citadas)
            {
                // Blank names are skipped entirely and do not even enter Citadas.
                if (string.IsNullOrWhiteSpace(fam)) continue;
                plano.Citadas.Add(fam);
                EstadoFamiliaNoProjeto estado = EstadoFamiliaNoProjeto.Ausente;
                // A null lookup or one that throws leaves the state as Ausente, which sends the
                // name to ForaDoProjeto. The same happens for any state not matched below.
                try { if (estadoNoProjeto != null) estado = estadoNoProjeto(fam); }
                catch { estado = EstadoFamiliaNoProjeto.Ausente; }
                switch (estado)
                {
                    case EstadoFamiliaNoProjeto.Editavel: plano.Guardar.Add(fam); break;
                    case EstadoFamiliaNoProjeto.NoLocal: plano.Puladas.Add(fam + " (familia no local)"); break;
                    case EstadoFamiliaNoProjeto.NaoEditavel: plano.Puladas.Add(fam + " (nao editavel)"); break;
                    default: plano.ForaDoProjeto.Add(fam); break;
                }
            }
            return plano;
        }

        /// <summary>Caminho do .rfa guardado da familia, na pasta do usuario para o ano dado.</summary>
        public static string CaminhoGuardado(string pastaFamilias, int ano, string familia)
        {
            // The folder for the given user folder and year, and the file name built from the
            // family name, both come from PreparoFamiliasRegra; ".rfa" is appended here.
            return System.IO.Path.Combine(PreparoFamiliasRegra.PastaDoUsuario(pastaFamilias, ano),
                PreparoFamiliasRegra.NomeDeArquivo(familia) + ".rfa");
        }
    }
}
