using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Cadastro de SESSÕES (jogos de CATEGORIAS da tag do tubo) da aba Tag de tubo
    /// do Config Familias.
    ///
    /// ### Chaves
    ///  - tag_tubo_sessao_total                Quantas sessoes existem (inteiro >= 0).
    ///  - tag_tubo_sessao_NN_id                Grupo (s + numero com 2 digitos), estavel.
    ///  - tag_tubo_sessao_NN_nome              Nome (rotulo) da sessao.
    ///  - tag_tubo_sessao_NN_usar              "com" / "sem" / "ambos" (inclinacao do tubo).
    ///  - tag_tubo_sessao_ultimoid             Maior numero de sessao ja usado.
    ///  Os MODELOS e a DENSIDADE das sessoes usam o grupo na chave:
    ///   tag_tubo_modelo_s01_..., det_<aba>_tubos_s01, poluicao_tubo_s01.
    /// </summary>
    public static class SessoesTagTubo
    {
        public const string PREFIXO = "tag_tubo_sessao_";
        public const string SUFIXO_TOTAL = "total";
        public const string SUFIXO_ULTIMO_ID = "ultimoid";
        public const string CAMPO_ID = "id";
        public const string CAMPO_NOME = "nome";
        public const string CAMPO_USAR = "usar";
        // Opcao da sessao: [com inclinacao] / [sem inclinacao] / [ambos casam].
        // Vazio e qualquer coisa que nao seja "com"/"cominc"/"sem"/"seminc" → "ambos".
        public const string USAR_COM = "com";
        public const string USAR_SEM = "sem";
        public const string USAR_AMBOS = "ambos";
        // Prefixo das sessoes: s + numero com 2 digitos (s01, s02…).
        public const string PREFIXO_ID = "s";
        public const string CHAVE_DENSIDADE_LEGADA = "poluicao_tubo";
        // Densidade (%) padrao das sessoes: 100 = tag cheia.
        public const int DENSIDADE_PADRAO = 100;
        // Nome da sessao semente (se nao houver cadastro nenhum).
        public const string NOME_SEMENTE = "Materiais";
        public const int NOME_MAX = 40;
        public static string ChaveDensidade(string grupo) { return "poluicao_tubo_" + ModelosTagTubo.NormalizarGrupo(grupo); }
        // A densidade de uma aba: o valor proprio primeiro, depois o legado, limitados a 0..100;
        // sem nenhum inteiro valido, o padrao (tag cheia).
        public static int DensidadeDaAba(string brutoProprio, string brutoLegado)
        {
            int n;
            // The own value wins whenever it parses as an integer, and the legacy value is read
            // only when it doesn't. Either result is clamped to 0..100, so "-5" gives 0 and "250"
            // gives 100. When neither value parses (empty, null or text), the result is 100.
            if (int.TryParse((brutoProprio ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return Math.Max(0, Math.Min(DENSIDADE_PADRAO, n));
            if (int.TryParse((brutoLegado ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return Math.Max(0, Math.Min(DENSIDADE_PADRAO, n));
            return DENSIDADE_PADRAO;
        }
        public static string ChaveTotal() { return PREFIXO + SUFIXO_TOTAL; }
        public static string ChaveUltimoId() { return PREFIXO + SUFIXO_ULTIMO_ID; }
        // Indice com dois digitos (00..99) na chave. Nao e a identidade da sessao — essa e o GRUPO (`_id`).
        public static string Chave(int indice, string campo)
        {
            // The "00" format pads to at least two digits, so index 100 is written as "100".
            // EhChaveDeSessao accepts any digit count.
            return PREFIXO + indice.ToString("00", CultureInfo.InvariantCulture) + "_" + campo;
        }
        // Reconhece se a chave pertence ao cadastro de sessoes.
        public static bool EhChaveDeSessao(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return false;
            string k = chave.Trim();
            if (!k.StartsWith(PREFIXO, StringComparison.OrdinalIgnoreCase)) return false;
            string resto = k.Substring(PREFIXO.Length);
            if (string.Equals(resto, SUFIXO_TOTAL, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(resto, SUFIXO_ULTIMO_ID, StringComparison.OrdinalIgnoreCase)) return true;
            int us = resto.IndexOf('_');
            // This rejects keys with no underscore or with an empty index, such as "_id".
            if (us < 1) return false;
            if (!_SoDigitos(resto.Substring(0, us))) return false;
            string campo = resto.Substring(us + 1);
            return string.Equals(campo, CAMPO_ID, StringComparison.OrdinalIgnoreCase)
                || string.Equals(campo, CAMPO_NOME, StringComparison.OrdinalIgnoreCase)
                || string.Equals(campo, CAMPO_USAR, StringComparison.OrdinalIgnoreCase);
        }

        // O grupo e de sessao quando tem a forma "s" + >= 1 digitos (numero > 0).
        public static bool EhIdDeSessao(string grupo)
        {
            return NumeroDoId(grupo) > 0;
        }

        // ---- Numeros das sessoes ----

        // Numero inteiro de um grupo de sessao: "s1" ou "s01" → 1. -1 se nao for grupo de sessao valido.
        public static int NumeroDoId(string id)
        {
            string s = (id ?? "").Trim().ToLowerInvariant();
            // A bare "s" or anything not starting with "s" (after lowercasing) is not a session
            // group.
            if (s.Length < 2 || !s.StartsWith(PREFIXO_ID, StringComparison.Ordinal)) return -1;
            string num = s.Substring(PREFIXO_ID.Length);
            if (!_SoDigitos(num)) return -1;
            int n;
            // NumberStyles.None rejects signs and spaces, and overflowing digits fail the parse.
            // "s00" yields 0, which is rejected below.
            if (!int.TryParse(num, NumberStyles.None, CultureInfo.InvariantCulture, out n)) return -1;
            if (n <= 0) return -1;
            return n;
        }

        // Grupo de um numero: 1 → "s01".
        public static string IdDoNumero(int n)
        {
            return PREFIXO_ID + n.ToString("00", CultureInfo.InvariantCulture);
        }

        // Proximo id livre: maior numero ja usado (nas sessoes e no ultimo id gravado) + 1.
        // O numero sai do contador, nunca da posicao.
        public static string NovoId(IEnumerable<SessaoTagTubo> lista, ref int ultimoNumero)
        {
            // A negative counter counts as 0. The result is one above both the counter and the
            // highest session number, so numbers of deleted sessions are not reused. Example:
            // sessions s01 and s03 with counter 5 give "s06", and the counter becomes 6.
            int max = Math.Max(0, ultimoNumero);
            if (lista != null)
                foreach (SessaoTagTubo x in lista)
                    if (x != null) max = Math.Max(max, NumeroDoId(x.Id));
            max++;
            ultimoNumero = max;
            return IdDoNumero(max);
        }

        // [com]/[sem]/[ambos]: em branco ou qualquer outra coisa vira ambos.
        public static string NormalizarUsar(string usar)
        {
            string u = (usar ?? "").Trim().ToLowerInvariant();
            if (u == USAR_COM || u == "cominc") return USAR_COM;
            if (u == USAR_SEM || u == "seminc") return USAR_SEM;
            return USAR_AMBOS;
        }

        // A sessao vale para o tubo?
        // - Sem sessao → nao vale.
        // - Sessao [com] so vale em tubo com inclinacao; [sem] so em reto;
        //   [ambos] vale nos dois.
        public static bool ValeParaTubo(SessaoTagTubo sessao, bool tuboComInclinacao)
        {
            if (sessao == null) return false;
            string usar = NormalizarUsar(sessao.Usar);
            if (usar == USAR_COM) return tuboComInclinacao;
            if (usar == USAR_SEM) return !tuboComInclinacao;
            return true;
        }

        public static string NormalizarNome(string nome)
        {
            return (nome ?? "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        }

        // ---- Carga ------------------------------------------------------

        // Sessao semente (se nao ha cadastro de sessoes nenhum).
        public static List<SessaoTagTubo> Semente()
        {
            return new List<SessaoTagTubo>
            {
                new SessaoTagTubo
                {
                    Id = IdDoNumero(1),
                    Nome = NOME_SEMENTE,
                    Usar = USAR_AMBOS
                }
            };
        }

        // Carrega o cadastro do Artemis.cfg. Sem cadastro valido → semente.
        // Cadastro com 0 sessoes = lista vazia.
        public static List<SessaoTagTubo> Carregar()
        {
            Dictionary<string, string> entradas = null;
            // Any failure reading the config falls back to the seed, just as a missing registry
            // does.
            try { entradas = ArtemisConfig.GetPrefixEntries(PREFIXO); }
            catch { entradas = null; }
            return MontarDeEntradas(entradas) ?? Semente();
        }

        // Montagem pura a partir das entradas ja sem o prefixo.
        // Retorna null se nao ha total valido ou se nenhuma sessao valida foi lida.
        public static List<SessaoTagTubo> MontarDeEntradas(IDictionary<string, string> entradas)
        {
            if (entradas == null) return null;
            string totalRaw = null;
            foreach (KeyValuePair<string, string> kv in entradas)
            {
                // If several keys trim to "total", the last one enumerated wins.
                if (string.Equals((kv.Key ?? "").Trim(), SUFIXO_TOTAL, StringComparison.OrdinalIgnoreCase))
                    totalRaw = kv.Value;
            }
            if (totalRaw == null) return null;
            int total;
            if (!int.TryParse(totalRaw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out total) || total < 0)
                return null;

            var lista = new List<SessaoTagTubo>();
            // A total of 0 returns an empty list instead of null, so Carregar keeps an empty
            // registry rather than seeding one.
            if (total == 0) return lista; // ha cadastro, so esta vazio

            // Recolhe os campos pelo indice da linha.
            var cru = new Dictionary<int, Dictionary<string, string>>();
            foreach (KeyValuePair<string, string> kv in entradas)
            {
                string chave = (kv.Key ?? "").Trim();
                int us = chave.IndexOf('_');
                if (us < 1) continue;
                string numStr = chave.Substring(0, us);
                if (!_SoDigitos(numStr)) continue;
                int indice;
                if (!int.TryParse(numStr, NumberStyles.None, CultureInfo.InvariantCulture, out indice)) continue;
                // Only indices below the declared total are read. With total=2 and rows 00, 01 and
                // 05, row 05 is dropped.
                if (indice < 0 || indice >= total) continue; // indice fora da faixa declarada ignora
                Dictionary<string, string> campos;
                if (!cru.TryGetValue(indice, out campos))
                {
                    campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    cru[indice] = campos;
                }
                // The field name is everything after the first underscore. A repeated field for
                // the same index overwrites the earlier one.
                campos[chave.Substring(us + 1)] = kv.Value ?? "";
            }

            // Remonta na ordem do indice; so as validas, grupo unico.
            var indices = new List<int>(cru.Keys);
            indices.Sort();
            var idVistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (int indice in indices)
            {
                Dictionary<string, string> campos = cru[indice];
                string id = null;
                campos.TryGetValue(CAMPO_ID, out id);
                int idNum = NumeroDoId(id);
                if (idNum <= 0) continue; // grupo ausente/invalido: linha descartada
                string idFixo = id.Trim().ToLowerInvariant();
                // Duplicate groups are detected by their trimmed, lowercased text, and the row
                // with the lowest index wins.
                if (!idVistos.Add(idFixo)) continue; // grupo repetido: mantem a primeira

                string nome = null; campos.TryGetValue(CAMPO_NOME, out nome);
                nome = NormalizarNome(nome);
                if (nome.Length == 0) nome = "Sessão " + idNum.ToString(CultureInfo.InvariantCulture);

                string usar = null; campos.TryGetValue(CAMPO_USAR, out usar);

                lista.Add(new SessaoTagTubo
                {
                    Id = idFixo,
                    Nome = nome,
                    Usar = NormalizarUsar(usar)
                });
            }

            // total>0 mas nenhuma sessao valida → null.
            if (lista.Count == 0) return null;

            return lista;
        }

        // O ultimo id gravado nas entradas (sem o prefixo); 0 se ausente ou invalido.
        public static int UltimoIdDeEntradas(IDictionary<string, string> entradas)
        {
            if (entradas == null) return 0;
            foreach (KeyValuePair<string, string> kv in entradas)
            {
                if (!string.Equals((kv.Key ?? "").Trim(), SUFIXO_ULTIMO_ID, StringComparison.OrdinalIgnoreCase)) continue;
                int n;
                // The first ultimoid key with a positive integer wins. Zero, negatives and text
                // are ignored.
                if (int.TryParse((kv.Value ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0) return n;
            }
            return 0;
        }

        // O ultimo id gravado no Artemis.cfg.
        public static int UltimoIdGravado()
        {
            try { return UltimoIdDeEntradas(ArtemisConfig.GetPrefixEntries(PREFIXO)); }
            catch { return 0; }
        }

        // Maior numero de sessao nas chaves de modelo (tag_tubo_modelo_sNN_*) e de
        // subitem (det_<aba>_tubos_sNN).
        public static int MaiorNumeroNasChaves(IEnumerable<string> chaves)
        {
            int max = 0;
            if (chaves == null) return max;
            foreach (string chaveCrua in chaves)
            {
                string chave = (chaveCrua ?? "").Trim();
                var m = _reModeloDeSessao.Match(chave);
                if (!m.Success) m = _reSubitemDeSessao.Match(chave);
                int n;
                // A digit run too long for an int fails TryParse, and that key is skipped.
                if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out n))
                    max = Math.Max(max, n);
            }
            return max;
        }

        // Maior numero de sessao ja usado no Artemis.cfg: chaves de modelo, de subitem,
        // o ultimo id gravado e os grupos das sessoes.
        public static int MaiorNumeroUsadoNoCfg()
        {
            int max = 0;
            List<string> chaves = new List<string>();
            try
            {
                // The config returns keys with the prefix removed, so the prefix is put back
                // before the full-key regexes are matched.
                string prefixoModelos = "tag_tubo_modelo_s";
                foreach (string chaveCrua in ArtemisConfig.GetPrefixEntries(prefixoModelos).Keys)
                    chaves.Add(prefixoModelos + chaveCrua); // reconstitui com prefixo tag_tubo_modelo_s
            }
            catch { }
            try
            {
                foreach (string chaveCrua in ArtemisConfig.GetPrefixEntries("det_").Keys)
                    chaves.Add("det_" + chaveCrua); // reconstitui o prefixo completo
            }
            catch { }
            max = Math.Max(max, MaiorNumeroNasChaves(chaves));

            // O proprio cadastro de sessoes: `_ultimoid` + grupos `tag_tubo_sessao_NN_id`.
            try
            {
                var entSessao = ArtemisConfig.GetPrefixEntries(PREFIXO);
                max = Math.Max(max, UltimoIdDeEntradas(entSessao));
                foreach (KeyValuePair<string, string> kv in entSessao)
                {
                    string chave = (kv.Key ?? "").Trim();
                    // Every session key ending in "_id" contributes the group stored in its value.
                    if (chave.EndsWith("_" + CAMPO_ID, StringComparison.OrdinalIgnoreCase))
                        max = Math.Max(max, NumeroDoId(kv.Value)); // NN_id = o grupo
                }
            }
            catch { }
            return max;
        }

        // As entradas de `cfg` que comecam com `prefixo`, com o prefixo retirado.
        private static Dictionary<string, string> _SemPrefixo(IDictionary<string, string> cfg, string prefixo)
        {
            var saida = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (cfg == null) return saida;
            foreach (KeyValuePair<string, string> kv in cfg)
            {
                string chave = (kv.Key ?? "").Trim();
                if (chave.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                    saida[chave.Substring(prefixo.Length)] = kv.Value;
            }
            return saida;
        }

        // Numero de sessao de uma chave (modelo, subitem, densidade ou NN_id pelo valor); -1 se nenhuma.
        private static int _NumeroDaChave(string chave, string valor)
        {
            string kc = (chave ?? "").Trim();
            Match m = _reChaveModeloDeSessao.Match(kc);
            if (m.Success) return NumeroDoId(m.Groups[1].Value);
            m = _reChaveSubitemDeSessao.Match(kc);
            if (m.Success) return NumeroDoId(m.Groups[2].Value);
            m = _reChaveDensidadeDeSessao.Match(kc);
            if (m.Success) return NumeroDoId(m.Groups[1].Value);
            // Only an NN_id key of the session registry is read by its value. Its key index is a
            // position, not a group.
            if (EhChaveDeSessao(kc) && kc.EndsWith("_" + CAMPO_ID, StringComparison.OrdinalIgnoreCase))
                return NumeroDoId(valor);
            return -1;
        }

        // Maior numero de sessao usado num conjunto de chaves completas.
        public static int MaiorNumeroUsadoEm(IDictionary<string, string> cfg)
        {
            int max = 0;
            if (cfg == null) return max;
            Dictionary<string, string> sessoes = _SemPrefixo(cfg, PREFIXO);
            max = Math.Max(max, UltimoIdDeEntradas(sessoes));
            foreach (KeyValuePair<string, string> kv in cfg)
                max = Math.Max(max, _NumeroDaChave(kv.Key, kv.Value));
            // When the session entries don't build a valid list, the seed is counted, so the
            // result is at least 1.
            foreach (SessaoTagTubo s in MontarDeEntradas(sessoes) ?? Semente())
                max = Math.Max(max, NumeroDoId(s.Id));
            return max;
        }

        // ---- Sessoes reidentificadas na importacao ----
        // Uma sessao do arquivo cujo numero ja existe no local com OUTRO nome (ou sem
        // sessao viva num dos lados) e renumerada para acima do maior numero usado; as
        // trocas sao registradas em `trocas`. Chaves selecionadas e linhas multiplas
        // seguem o novo grupo; o ultimo id e acertado.
        public static Dictionary<string, string> ReidentificarAoImportar(
            IDictionary<string, string> arquivo,
            IDictionary<string, string> selecionadas,
            IDictionary<string, string> local,
            IList<string> linhasMulti,
            IList<string> trocas)
        {
            var saida = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // With no selected entries nothing is returned, and linhasMulti and trocas are left
            // untouched.
            if (selecionadas == null) return saida;

            // ids com que o arquivo chegou (s01/s02/…).
            var idsDoArquivo = new SortedSet<int>();
            foreach (KeyValuePair<string, string> kv in selecionadas)
            {
                int n = _NumeroDaChave(kv.Key, kv.Value);
                if (n > 0) idsDoArquivo.Add(n);
            }
            if (linhasMulti != null)
                foreach (string l in linhasMulti)
                {
                    int eq = (l ?? "").IndexOf('=');
                    if (eq < 1) continue;
                    int n = _NumeroDaChave(l.Substring(0, eq), l.Substring(eq + 1));
                    if (n > 0) idsDoArquivo.Add(n);
                }
            int maiorLocal    = MaiorNumeroUsadoEm(local);
            int maiorETail    = Math.Max(MaiorNumeroUsadoEm(arquivo), MaiorNumeroUsadoEm(selecionadas));

            List<SessaoTagTubo> cruArquivo = MontarDeEntradas(_SemPrefixo(arquivo, PREFIXO))
                                             ?? Semente();
            List<SessaoTagTubo> livroLocal = MontarDeEntradas(_SemPrefixo(local, PREFIXO))
                                             ?? Semente();

            // nome por id nos dois lados.
            var nomeArquivo = new Dictionary<int, string>();
            foreach (SessaoTagTubo s in cruArquivo) nomeArquivo[NumeroDoId(s.Id)] = NormalizarNome(s.Nome);
            var nomeLocal = new Dictionary<int, string>();
            foreach (SessaoTagTubo s in livroLocal) nomeLocal[NumeroDoId(s.Id)] = NormalizarNome(s.Nome);

            var mapa = new Dictionary<int, string>();
            // Numbering starts above the highest number used on either side. New groups can
            // therefore never clash with a local key or with another key from the file.
            int hoje = Math.Max(maiorLocal, maiorETail);
            foreach (int id in idsDoArquivo)
            {
                string na, nl;
                bool mesmoNome = nomeArquivo.TryGetValue(id, out na) && nomeLocal.TryGetValue(id, out nl) &&
                                 string.Equals(na, nl, StringComparison.OrdinalIgnoreCase);
                // An id keeps its number when both sides hold a live session with the same name
                // (case-insensitive), or when the number is above everything used locally.
                // Example: local has s01 "Materiais" and s02 "Agua", and the file brings s02
                // "Esgoto" and s03. With maiorLocal 2 and the file's maximum 3, s02 becomes s04
                // and s03 stays.
                if (mesmoNome || id > maiorLocal) continue;
                hoje++;
                mapa[id] = IdDoNumero(hoje);
                if (trocas != null)
                    trocas.Add(IdDoNumero(id) + (na != null ? " “" + na + "”"
                                                           : " (sem sessao viva no arquivo)") + " -> " + mapa[id]);
            }

            // 1) as escolhidas vao para a saida, com o grupo trocado se houver.
            foreach (KeyValuePair<string, string> kv in selecionadas)
            {
                string c = kv.Key, v = kv.Value;
                _Reidentificar(ref c, ref v, mapa);
                saida[c] = v;
            }
            // 2) as linhas multiplas seguem a mesma troca.
            if (linhasMulti != null && mapa.Count > 0)
            {
                for (int i = 0; i < linhasMulti.Count; i++)
                {
                    string l = linhasMulti[i] ?? "";
                    int eq = l.IndexOf('=');
                    if (eq < 1) continue;
                    string c = l.Substring(0, eq), v = l.Substring(eq + 1);
                    _Reidentificar(ref c, ref v, mapa);
                    linhasMulti[i] = c + "=" + v;
                }
            }
            // 3) o ultimo id passa a ser o maior numero usado.
            int ultimoNovo = Math.Max(hoje, Math.Max(maiorLocal, maiorETail));
            // Only an ultimoid key already among the selected entries is rewritten. If none was
            // selected, no key is added here.
            foreach (string c in new List<string>(saida.Keys))
                if (string.Equals(c.Trim(), ChaveUltimoId(), StringComparison.OrdinalIgnoreCase))
                    saida[c] = ultimoNovo.ToString(CultureInfo.InvariantCulture);
            return saida;
        }

        // Troca o grupo de UMA chave/valor segundo o `mapa` (numero antigo → grupo novo):
        // chave de modelo, de subitem, de densidade, ou o valor de NN_id.
        private static void _Reidentificar(ref string chave, ref string valor, IDictionary<int, string> mapa)
        {
            if (mapa == null || mapa.Count == 0) return;
            string kc = (chave ?? "").Trim();
            string novo;
            Match m = _reChaveModeloDeSessao.Match(kc);
            if (m.Success)
            {
                if (mapa.TryGetValue(NumeroDoId(m.Groups[1].Value), out novo))
                    chave = "tag_tubo_modelo_" + novo + "_" + m.Groups[2].Value;
                // The first pattern that matches decides the outcome. A matched key is never tried
                // against the later patterns, even when its number isn't in the map.
                return;
            }
            m = _reChaveSubitemDeSessao.Match(kc);
            if (m.Success)
            {
                if (mapa.TryGetValue(NumeroDoId(m.Groups[2].Value), out novo))
                    chave = "det_" + m.Groups[1].Value + "_tubos_" + novo;
                return;
            }
            m = _reChaveDensidadeDeSessao.Match(kc);
            if (m.Success)
            {
                if (mapa.TryGetValue(NumeroDoId(m.Groups[1].Value), out novo))
                    chave = "poluicao_tubo_" + novo;
                return;
            }
            if (EhChaveDeSessao(kc) && kc.EndsWith("_" + CAMPO_ID, StringComparison.OrdinalIgnoreCase))
                if (mapa.TryGetValue(NumeroDoId(valor), out novo)) valor = novo;
        }

        // Linhas (chave=valor) para gravar o cadastro: total, as sessoes validas e o ultimo id.
        // O total gravado sempre bate com as linhas geradas.
        public static List<string> LinhasParaSalvar(IEnumerable<SessaoTagTubo> lista, int ultimoNumero)
        {
            var blocos = new List<string>();
            int total = 0;
            // The counter saved is never lower than the highest session number written.
            int ultimo = Math.Max(0, ultimoNumero);
            if (lista != null)
                foreach (SessaoTagTubo x in lista)
                {
                    if (x == null) continue;
                    int n = NumeroDoId(x.Id);
                    // Sessions without a valid id are skipped, and the index only advances for
                    // written rows, so indices stay contiguous. Three sessions with an invalid
                    // middle one are written as 00 and 01 with total=2.
                    if (n <= 0) continue; // sem id valido nao ha como montar linha
                    string nome = NormalizarNome(x.Nome);
                    if (nome.Length == 0) nome = "Sessão " + n.ToString(CultureInfo.InvariantCulture);
                    blocos.Add(Chave(total, CAMPO_ID) + "=" + x.Id.Trim().ToLowerInvariant());
                    blocos.Add(Chave(total, CAMPO_NOME) + "=" + nome);
                    blocos.Add(Chave(total, CAMPO_USAR) + "=" + NormalizarUsar(x.Usar));
                    if (n > ultimo) ultimo = n;
                    total++;
                }
            // The total is written first, from the count of rows actually emitted, so it always
            // matches the blocks that follow.
            var saida = new List<string>(blocos.Count + 2) { ChaveTotal() + "=" + total.ToString(CultureInfo.InvariantCulture) };
            saida.AddRange(blocos);
            saida.Add(ChaveUltimoId() + "=" + ultimo.ToString(CultureInfo.InvariantCulture));
            return saida;
        }

        // ---- Grupos de tubo ------------------------

        // Os grupos de tubo da aba: os embutidos + os das sessoes validas.
        public static List<string> Grupos(IEnumerable<SessaoTagTubo> lista)
        {
            var g = new List<string>(ModelosTagTubo.GRUPOS);
            if (lista != null)
                foreach (SessaoTagTubo x in lista)
                    if (x != null && EhIdDeSessao(x.Id) && !g.Contains(x.Id.Trim().ToLowerInvariant()))
                        g.Add(x.Id.Trim().ToLowerInvariant());
            return g;
        }

        // Pares familia|tipo de UM modelo: a familia com cada tipo (TipoPositivo/TipoNegativo;
        // sem eles, os TiposLegados; sem nenhum, tipo vazio).
        public static List<string> ParesFamiliaTipo(ModeloTagTubo m)
        {
            var res = new List<string>();
            if (m == null) return res;
            string fam = (m.Familia ?? "").Trim();
            if (fam.Length == 0) return res;
            var tipos = new List<string>();
            if (!string.IsNullOrWhiteSpace(m.TipoPositivo)) tipos.Add(m.TipoPositivo.Trim());
            if (!string.IsNullOrWhiteSpace(m.TipoNegativo)) tipos.Add(m.TipoNegativo.Trim());
            if (tipos.Count == 0 && m.TiposLegados != null)
                foreach (string t in m.TiposLegados)
                    if (!string.IsNullOrWhiteSpace(t)) tipos.Add(t.Trim());
            // An empty type lets the family alone form the pair, as "Familia|".
            if (tipos.Count == 0) tipos.Add(""); // so a familia qualifica
            foreach (string t in tipos)
            {
                string par = fam + "|" + t;
                bool dup = false;
                // Pairs are deduplicated case-insensitively, so the same type given as positive
                // and negative counts once.
                foreach (string x in res) if (string.Equals(x, par, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                if (!dup) res.Add(par);
            }
            return res;
        }

        // Varredura de repetidos: pares familia|tipo que apareceram em 2+ JOGOS da aba. Cada item e
        // [chave, jogo1, jogo2…]. `listas` = grupo → lista de ModeloTagTubo.
        public static List<string[]> Repetidos(IDictionary<string, List<ModeloTagTubo>> listas, IList<string> grupos)
        {
            var saida = new List<string[]>();
            if (listas == null || grupos == null) return saida;
            var ordem = new List<string>();
            var porChave = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string g in grupos)
            {
                List<ModeloTagTubo> ms;
                // Output order follows `grupos`. Groups missing from `listas` or with a null list
                // are skipped.
                if (g == null || !listas.TryGetValue(g, out ms) || ms == null) continue;
                foreach (ModeloTagTubo m in ms)
                {
                    foreach (string k in ParesFamiliaTipo(m))
                    {
                        List<string> ls;
                        // `ordem` keeps the first-seen order of the pairs, so the report order is
                        // stable.
                        if (!porChave.TryGetValue(k, out ls)) { ls = new List<string>(); porChave[k] = ls; ordem.Add(k); }
                        if (!ls.Contains(g)) ls.Add(g); // conta o jogo uma vez
                    }
                }
            }
            foreach (string k in ordem)
            {
                List<string> ls = porChave[k];
                if (ls.Count < 2) continue;
                // So avisa se envolve uma SESSÃO.
                bool envolveSessao = false;
                // A pair shared only by built-in groups is not reported.
                foreach (string g in ls) if (EhIdDeSessao(g)) { envolveSessao = true; break; }
                if (!envolveSessao) continue;
                var par = new List<string> { k };
                par.AddRange(ls);
                saida.Add(par.ToArray());
            }
            return saida;
        }

        // ---- utilitario ------------------------------------------------
        private static bool _SoDigitos(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// This matches only the prefix up to the group, so any suffix after "sNN_" is accepted.
        /// </summary>
        private static readonly Regex _reModeloDeSessao = new Regex("^tag_tubo_modelo_s(\\d+)_", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// The tab part accepts only letters and digits.
        /// </summary>
        private static readonly Regex _reSubitemDeSessao = new Regex("^det_[a-z0-9]+_tubos_s(\\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex _reChaveModeloDeSessao = new Regex("^tag_tubo_modelo_(s\\d+)_(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex _reChaveSubitemDeSessao = new Regex("^det_([a-z0-9]+)_tubos_(s\\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex _reChaveDensidadeDeSessao = new Regex("^poluicao_tubo_(s\\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
