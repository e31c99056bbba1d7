/*
 * Stores, loads and orders per-group tube tag models as key/value lines. Each model is saved as
 * one-line JSON under a key made of a prefix, the group and a two-digit index, and a separate
 * total key holds the count. Carregar reads the group's entries through ArtemisConfig and builds
 * the list with MontarDeEntradas. If no valid saved list exists, it falls back to MigrarDoLegado,
 * which builds one model per legacy variant. LinhasParaSalvar produces the reverse form. Ordering
 * helpers keep non-arrow models ahead of arrow models, and name helpers read direction from arrows
 * and side from "Acima"/"Abaixo" to pick positive and negative types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using ListaMateriaisCore;
using ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Stateless helper class; the only shared data are the two readonly lists and the key
    /// constants.
    /// </summary>
    public static class ModelosTagTubo
    {
        /// <summary>
        /// These are the only groups MigrarDoLegado accepts; other group names still get keys but
        /// never migrate.
        /// </summary>
        public static readonly IReadOnlyList<string> GRUPOS = new[] { "cominc", "seminc" };
        /// <summary>
        /// This order is the order of the models that migration produces.
        /// </summary>
        public static readonly IReadOnlyList<string> VARIANTES_LEGADAS = new[] { "comprida", "media", "compacta" };

        /// <summary>
        /// Key layout example: Chave("seminc", 3) gives "tag_tubo_modelo_seminc_03", and
        /// ChaveTotal("seminc") gives "tag_tubo_modelo_seminc_total".
        /// </summary>
        public const string PREFIXO = "tag_tubo_modelo_";
        public const string SUFIXO_TOTAL = "total";

        public static string NormalizarGrupo(string grupo)
        {
            // Null or blank input falls back to "cominc"; any other text is only trimmed and
            // lowercased, not checked against GRUPOS.
            string g = (grupo ?? "").Trim().ToLowerInvariant();
            return g.Length == 0 ? "cominc" : g;
        }

        public static string PrefixoGrupo(string grupo)
        {
            return PREFIXO + NormalizarGrupo(grupo) + "_";
        }

        public static string Chave(string grupo, int indice)
        {
            // "00" pads to at least two digits, so 7 becomes "07" while 123 stays "123", which
            // _SoDigitos still accepts.
            return PrefixoGrupo(grupo) + indice.ToString("00", CultureInfo.InvariantCulture);
        }

        public static string ChaveTotal(string grupo)
        {
            return PrefixoGrupo(grupo) + SUFIXO_TOTAL;
        }

        public static bool EhChaveDeModelo(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return false;
            // This overload matches any group and also matches total keys.
            return chave.Trim().StartsWith(PREFIXO, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EhChaveDeModelo(string chave, string grupo)
        {
            if (string.IsNullOrEmpty(chave)) return false;
            string k = chave.Trim();
            string pre = PrefixoGrupo(grupo);
            // The comparison ignores case, so a stored key in upper case still matches the
            // lowercased group prefix.
            if (!k.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) return false;
            string sufixo = k.Substring(pre.Length);
            if (string.Equals(sufixo, SUFIXO_TOTAL, StringComparison.OrdinalIgnoreCase))
                return true;
            // Example: "..._cominc_07" is accepted, "..._cominc_7a" is rejected, and a bare prefix
            // with an empty suffix is rejected.
            return _SoDigitos(sufixo);
        }

        private static bool _SoDigitos(string s)
        {
            // An empty suffix returns false so the prefix alone never counts as an index; only
            // ASCII 0-9 count as digits.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }

        public static string NormalizarPosicao(string s)
        {
            return ArtemisConfig.NormalizarPosicaoTubo(s);
        }

        public static string NomeDaVariante(string variante)
        {
            switch ((variante ?? "").Trim().ToLowerInvariant())
            {
                case "comprida":
                    return "Comprida";
                case "media":
                    return "Média";
                case "compacta":
                    return "Compacta";
                default:
                    // Unknown variants are returned trimmed with their original casing.
                    return (variante ?? "").Trim();
            }
        }

        // === (de)serializacao por chave ===================================

        public static string Serializar(ModeloTagTubo m)
        {
            // A null model serializes to an empty string, which Desserializar later turns back
            // into null.
            if (m == null) return "";
            // A normalized copy is written, so the caller's object is not changed by serializing.
            ModeloTagTubo n = _Normalizado(m);
            using (var ms = new MemoryStream())
            {
                var ser = new DataContractJsonSerializer(typeof(ModeloTagTubo));
                ser.WriteObject(ms, n);
                string json = Encoding.UTF8.GetString(ms.ToArray());
                // CR and LF become spaces so the value always fits on a single key=value line.
                return json.Replace("\r", " ").Replace("\n", " ");
            }
        }

        public static ModeloTagTubo Desserializar(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            string j = json.Trim();
            // This quick shape check rejects anything that is not a JSON object before the
            // serializer runs.
            if (!j.StartsWith("{", StringComparison.Ordinal)
                || !j.EndsWith("}", StringComparison.Ordinal))
                return null;
            try
            {
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(j)))
                {
                    var ser = new DataContractJsonSerializer(typeof(ModeloTagTubo));
                    object obj = ser.ReadObject(ms);
                    var m = obj as ModeloTagTubo;
                    return m == null ? null : _Normalizado(m);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a new instance, but Condicoes and TiposLegados are the same references as in the
        /// input. OffsetMm is always reset to 0, and the per-direction offsets are filled from
        /// OffsetDoSentidoMm(+1) and (-1).
        /// </summary>
        private static ModeloTagTubo _Normalizado(ModeloTagTubo m)
        {
            return new ModeloTagTubo
            {
                Ativo = m.Ativo,
                Nome = (m.Nome ?? "").Trim(),
                Familia = (m.Familia ?? "").Trim(),
                TipoPositivo = (m.TipoPositivo ?? "").Trim(),
                TipoNegativo = (m.TipoNegativo ?? "").Trim(),
                Posicao = NormalizarPosicao(m.Posicao),
                Condicoes = m.Condicoes,
                TiposLegados = m.TiposLegados,
                Origem = string.IsNullOrWhiteSpace(m.Origem)
                    ? null
                    : m.Origem.Trim().ToLowerInvariant(),
                Flecha = m.Flecha,
                OffsetMm = 0.0,
                OffsetPositivoMm = m.OffsetDoSentidoMm(+1),
                OffsetNegativoMm = m.OffsetDoSentidoMm(-1)
            };
        }

        /// Reescreve uma linha bruta garantindo offset 0 nos offsets por sentido.
        public static string LinhaComOffsetZerado(string linha)
        {
            if (string.IsNullOrEmpty(linha)) return linha;
            int i = linha.IndexOf('=');
            // i < 1 covers both a line with no '=' (-1) and a line whose key would be empty ('='
            // at position 0).
            if (i < 1) return linha;

            string k = linha.Substring(0, i).Trim();
            if (!EhChaveDeModelo(k)) return linha;
            // Total lines hold a count rather than JSON, so they pass through untouched.
            if (k.EndsWith("_total", StringComparison.OrdinalIgnoreCase)) return linha;

            ModeloTagTubo m = Desserializar(linha.Substring(i + 1));
            if (m == null) return linha;
            // When both offsets are already zero, the original text is returned as is rather than
            // re-serialized.
            if (m.OffsetPositivoMm == 0.0 && m.OffsetNegativoMm == 0.0) return linha;

            m.OffsetMm = 0.0;
            m.OffsetPositivoMm = 0.0;
            m.OffsetNegativoMm = 0.0;
            // The key part and the '=' are kept verbatim, including any spaces around the key.
            return linha.Substring(0, i + 1) + Serializar(m);
        }

        /// A ordem de prioridade se define por posição: tudo que é texto (flecha
        /// desligada) sobe e as flechas descem, preservando a ordem
        /// relativa dentro de cada bloco. Já salvos nessa ordem, não mudam.
        public static List<ModeloTagTubo> TextoAntesDaFlecha(
            IEnumerable<ModeloTagTubo> lista)
        {
            var sem = new List<ModeloTagTubo>();
            var com = new List<ModeloTagTubo>();
            if (lista != null)
                foreach (ModeloTagTubo m in lista)
                {
                    // Null entries fail the check and land in the text block, matching how
                    // InicioDasFlechas counts them. Example: [T1, F1, T2, F2] becomes [T1, T2, F1,
                    // F2].
                    if (m != null && m.Flecha) com.Add(m);
                    else sem.Add(m);
                }
            sem.AddRange(com);
            return sem;
        }

        /// Ordena a lista pelo critério de prioridade (texto antes de flecha).
        /// Retorna true só quando a ordem mudou.
        public static bool NormalizarOrdem(List<ModeloTagTubo> lista)
        {
            // A list with fewer than two items cannot change order.
            if (lista == null || lista.Count < 2) return false;
            List<ModeloTagTubo> ordenada = TextoAntesDaFlecha(lista);
            bool mudou = false;
            // TextoAntesDaFlecha returns the same elements, so counts match; identity is compared
            // by reference, not by content.
            for (int i = 0; i < ordenada.Count; i++)
                if (!object.ReferenceEquals(ordenada[i], lista[i])) { mudou = true; break; }
            if (!mudou) return false;
            // The list is rewritten in place so callers that hold the reference see the new order.
            lista.Clear();
            lista.AddRange(ordenada);
            return true;
        }

        /// Índice onde começam as flechas (ou o fim, se não houver nenhuma) — limite
        /// que separa a zona "texto" da zona "flecha" no arrastar.
        public static int InicioDasFlechas(IList<ModeloTagTubo> lista)
        {
            // Counts the non-arrow items, which equals the index of the first arrow only when the
            // list is already in the order NormalizarOrdem produces. Example: [T, T, F] gives 2.
            int n = 0;
            if (lista != null)
                foreach (ModeloTagTubo m in lista)
                    if (m == null || !m.Flecha) n++;
            return n;
        }

        /// Mantém o arraste dentro de uma zona só (texto ou flecha).
        public static int LimitarDestinoArraste(IList<ModeloTagTubo> lista,
                                                 int de, int para)
        {
            // With a source index out of range, the requested target is returned unchanged.
            if (lista == null || de < 0 || de >= lista.Count) return para;
            int inicioFlechas = InicioDasFlechas(lista);
            bool eFlecha = lista[de] != null && lista[de].Flecha;
            // Example with [T, T, F, F]: dragging index 3 (an arrow) gives lo=2 and hi=4, so
            // para=0 becomes 2. Dragging index 0 (text) gives lo=0 and hi=2, so para=3 becomes 2.
            int lo = eFlecha ? inicioFlechas : 0;
            int hi = eFlecha ? lista.Count : inicioFlechas;
            if (para < lo) return lo;
            if (para > hi) return hi;
            return para;
        }

        // === carregar / salvar de um grupo =================================

        public static List<ModeloTagTubo> Carregar(string grupo)
        {
            string g = NormalizarGrupo(grupo);

            IDictionary<string, string> entradas = null;
            // Any failure while reading the configuration is treated as having no entries, which
            // leads to legacy migration.
            try { entradas = ArtemisConfig.GetPrefixEntries(PrefixoGrupo(g)); }
            catch { entradas = null; }

            List<ModeloTagTubo> lista = MontarDeEntradas(entradas);
            // Only null triggers migration; a saved total of 0 returns an empty list and is not
            // migrated.
            if (lista != null) return lista;

            return MigrarDoLegado(g);
        }

        /// Monta a lista a partir de um mapa chave/valor já existente em memória.
        /// Retorna null se o mapa não contém o total ou nenhum modelo válido.
        public static List<ModeloTagTubo> MontarDeEntradas(
            IDictionary<string, string> entradas)
        {
            // Keys here are expected to be suffixes already stripped of the group prefix: "total"
            // and digit indices.
            if (entradas == null) return null;

            string textoTotal = null;
            foreach (var kv in entradas)
            {
                string k = (kv.Key ?? "").Trim();
                // Keys are compared after trimming and ignoring case, and if several match, the
                // last one enumerated wins.
                if (string.Equals(k, SUFIXO_TOTAL, StringComparison.OrdinalIgnoreCase))
                    textoTotal = kv.Value;
            }
            if (textoTotal == null) return null;

            int total;
            // NumberStyles.None rejects signs and separators; the Trim before it removes outer
            // spaces.
            if (!int.TryParse(textoTotal.Trim(),
                    NumberStyles.None, CultureInfo.InvariantCulture, out total) || total < 0)
                return null;

            var lista = new List<ModeloTagTubo>();
            // Total 0 is a deliberately empty list, distinct from the null that means "nothing
            // saved".
            if (total == 0) return lista;

            var ordenado = new List<KeyValuePair<int, string>>();
            foreach (var kv in entradas)
            {
                string sufixo = (kv.Key ?? "").Trim();
                int idx;
                if (!_SoDigitos(sufixo)) continue;
                if (!int.TryParse(sufixo, NumberStyles.None,
                        CultureInfo.InvariantCulture, out idx)) continue;
                // Indices at or above total are ignored. For example, with total 2, a leftover
                // "02" entry from a longer earlier save is dropped.
                if (idx < 0 || idx >= total) continue;
                ordenado.Add(new KeyValuePair<int, string>(idx, kv.Value));
            }
            // "1" and "01" both parse to 1 and both stay; List.Sort is unstable, so their relative
            // order is not fixed.
            ordenado.Sort((a, b) => a.Key.CompareTo(b.Key));

            foreach (var kv in ordenado)
            {
                ModeloTagTubo m = Desserializar(kv.Value);
                if (m != null) lista.Add(m);
            }
            // If total is above zero but no entry parses, null is returned and Carregar falls back
            // to migration.
            if (lista.Count > 0) return lista;

            return null;
        }

        public static List<ModeloTagTubo> MigrarDoLegado(string grupo)
        {
            string g = NormalizarGrupo(grupo);
            var lista = new List<ModeloTagTubo>();

            bool gruboValido = false;
            foreach (string gv in GRUPOS)
                if (string.Equals(gv, g, StringComparison.OrdinalIgnoreCase))
                {
                    gruboValido = true;
                    break;
                }
            // An unknown group returns an empty list, not null.
            if (!gruboValido) return lista;

            foreach (string variante in VARIANTES_LEGADAS)
            {
                string familia = "";
                string posicao = "acima";
                List<string> tipos = null;
                // A failure in any lookup skips only that variant, and the others still migrate.
                try
                {
                    familia = ArtemisConfig.TagTuboFamilia(variante, g);
                    tipos = ArtemisConfig.TagTuboTipos(variante, g);
                    posicao = ArtemisConfig.TagTuboPosicao(variante, g);
                }
                catch { continue; }

                ModeloTagTubo m = ModeloDaVariante(variante, familia, tipos, posicao);
                if (m != null) lista.Add(m);
            }
            return lista;
        }

        public static ModeloTagTubo ModeloDaVariante(string variante,
                                                      string familia,
                                                      IEnumerable<string> tipos,
                                                      string posicao)
        {
            // Either a family or at least one type name is enough to build a model.
            string tipo = (familia ?? "").Trim();
            var limpos = _Limpos(tipos);
            if (tipo.Length == 0 && limpos.Count == 0) return null;

            string posn = NormalizarPosicao(posicao);
            // Se os nomes já carregam sentido e lado, eles decidem os tipos positivo e negativo.
            bool pelaNota = NomesDecidemOTipo(limpos);
            // When the names do not decide, both typed fields are left empty and only TiposLegados
            // carries the names. Origem records the lowercased variant.
            var m = new ModeloTagTubo
            {
                Ativo = true,
                Nome = NomeDaVariante(variante),
                Familia = tipo,
                TipoPositivo = pelaNota ? EscolherTipoPorNome(limpos, +1, posn) : "",
                TipoNegativo = pelaNota ? EscolherTipoPorNome(limpos, -1, posn) : "",
                Posicao = posn,
                Condicoes = null,
                TiposLegados = limpos,
                Origem = (variante ?? "").Trim().ToLowerInvariant()
            };
            return m;
        }

        /// Regra dura: todo nome de tipo tem que carregar o sentido do motor e o
        /// lado. Basta um nome ambíguo (sem seta, ou as duas, ou sem lado) para os
        /// nomes não decidirem.
        public static bool NomesDecidemOTipo(IEnumerable<string> tipos)
        {
            // Every name must have exactly one motor direction and one side, and both directions
            // must appear. Example: ["Acima →", "Abaixo ←"] gives true, ["Acima →", "Abaixo →"]
            // gives false because no name is negative, and ["Acima →", "←"] gives false because
            // one name has no side.
            List<string> limpos = _Limpos(tipos);
            if (limpos.Count == 0) return false;

            bool peloMenosUmMais = false;
            bool peloMenosUmMenos = false;
            foreach (string nome in limpos)
            {
                int sentido = _SentidoComoOMotor(nome);
                if (sentido == 0 || LadoPeloNome(nome) == 0) return false;
                if (sentido > 0) peloMenosUmMais = true; else peloMenosUmMenos = true;
            }
            // Preenche os dois sentidos (para a flecha do positivo e a do negativo).
            return peloMenosUmMais && peloMenosUmMenos;
        }

        /// Sentido que o motor atribui a um nome: só as setas unicode
        /// (→ ↑ positivo, ← ↓ negativo).
        private static int _SentidoComoOMotor(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return 0;
            // Unlike SentidoPeloNome, ASCII "->" and "<-" are not read here, so a name using only
            // those makes NomesDecidemOTipo false.
            bool mais = nome.IndexOf('→') >= 0 || nome.IndexOf('↑') >= 0;
            bool menos = nome.IndexOf('←') >= 0 || nome.IndexOf('↓') >= 0;
            if (mais && !menos) return 1;
            if (menos && !mais) return -1;
            return 0;
        }

        /// <summary>
        /// Keeps the order and any duplicates; only null and blank names are dropped.
        /// </summary>
        private static List<string> _Limpos(IEnumerable<string> tipos)
        {
            var ordem = new List<string>();
            if (tipos == null) return ordem;
            foreach (string t in tipos)
            {
                string v = (t ?? "").Trim();
                if (v.Length > 0) ordem.Add(v);
            }
            return ordem;
        }

        public static int SentidoPeloNome(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return 0;
            // A name containing both a positive and a negative marker, such as "→" and "<-",
            // returns 0.
            bool mais  = nome.IndexOf('→') >= 0 || nome.IndexOf('↑') >= 0
                         || nome.IndexOf("->", StringComparison.Ordinal) >= 0;
            bool menos = nome.IndexOf('←') >= 0 || nome.IndexOf('↓') >= 0
                         || nome.IndexOf("<-", StringComparison.Ordinal) >= 0;
            if (mais && !menos) return 1;
            if (menos && !mais) return -1;
            return 0;
        }

        public static int LadoPeloNome(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return 0;
            // A case-insensitive substring match; a name containing both words returns 0.
            bool acima  = nome.IndexOf("Acima",  StringComparison.OrdinalIgnoreCase) >= 0;
            bool abaixo = nome.IndexOf("Abaixo", StringComparison.OrdinalIgnoreCase) >= 0;
            if (acima && !abaixo) return 1;
            if (abaixo && !acima) return -1;
            return 0;
        }

        public static int LadoDaPosicao(string posicao)
        {
            // Normalized "abaixo" gives -1 and "meio" gives 0; anything else, including "acima" or
            // an unrecognized value, gives +1.
            switch (NormalizarPosicao(posicao))
            {
                case "abaixo": return -1;
                case "meio":   return  0;
                default:       return +1;
            }
        }

        /// <summary>
        /// Tries the following in order: matching direction and side; matching direction with no
        /// side; direction alone; side alone; then the first name. Example: for ["Acima ←", "Abaixo
        /// →", "Acima →"] with sentido +1 and "abaixo" (side -1), the first pass returns "Abaixo
        /// →". With "meio" (side 0), the first two passes find nothing and the third returns
        /// "Abaixo →".
        /// </summary>
        public static string EscolherTipoPorNome(IEnumerable<string> tipos,
                                                  int sentido,
                                                  string posicao)
        {
            List<string> limpos = _Limpos(tipos);
            if (limpos.Count == 0) return "";

            int ladoPos = LadoDaPosicao(posicao);

            foreach (string nome in limpos)
                if (SentidoPeloNome(nome) == sentido && LadoPeloNome(nome) == ladoPos)
                    return nome;

            foreach (string nome in limpos)
                if (SentidoPeloNome(nome) == sentido && LadoPeloNome(nome) == 0)
                    return nome;

            foreach (string nome in limpos)
                if (SentidoPeloNome(nome) == sentido)
                    return nome;

            foreach (string nome in limpos)
                if (LadoPeloNome(nome) == ladoPos)
                    return nome;

            // With a non-empty list, the result is never an empty string.
            return limpos[0];
        }

        /// Linhas-base prontas para gravar o grupo.
        public static List<string> LinhasParaSalvar(string grupo,
                                                     IEnumerable<ModeloTagTubo> lista)
        {
            string g = NormalizarGrupo(grupo);
            var linhas = new List<string>();
            int indice = 0;
            if (lista != null)
                foreach (ModeloTagTubo m in lista)
                {
                    // Null models are skipped without using up an index, so the written indices
                    // stay contiguous from 00 and the total equals the number of lines written.
                    if (m == null) continue;
                    linhas.Add(Chave(g, indice) + "=" + Serializar(m));
                    indice++;
                }

            var bruto = new List<string>(linhas.Count + 1);
            // The total line comes first. Stale higher-index keys are not cleared here, but
            // MontarDeEntradas ignores them by comparing against total.
            bruto.Add(ChaveTotal(g) + "=" + indice.ToString(CultureInfo.InvariantCulture));
            bruto.AddRange(linhas);
            return bruto;
        }

        public static bool SemCondicao(No no)
        {
            // A null node counts as having no condition, and so does a "Grupo" node with no
            // children; any other node type counts as a condition.
            if (no == null) return true;
            if (!string.Equals(no.Tipo, "Grupo", StringComparison.OrdinalIgnoreCase))
                return false;
            return no.Filhos == null || no.Filhos.Count == 0;
        }
    }

    /// <summary>
    /// A plain holder of three strings.
    /// </summary>
    public sealed class SessaoTagTubo
    {
        public string Id     { get; set; }
        public string Nome   { get; set; }
        public string Usar   { get; set; }

        public SessaoTagTubo Clonar()
        {
            // A field-by-field copy; since strings are immutable, the clone can be changed without
            // affecting the source.
            return new SessaoTagTubo { Id = Id, Nome = Nome, Usar = Usar };
        }
    }
}
