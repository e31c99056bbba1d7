/*
 * Builds the diameter and height texts for part tags from measured connections. Diameters become
 * tokens: a rounded millimetre integer, or an inch spelling from a static gauge table that the
 * static constructor fills once. Tokens are deduplicated, sorted and joined as "ø a/b". Heights
 * above a level become "h=N" or "+a/bcm". The pipe unit comes from user rules parsed from id-keyed
 * entries, then factory rules, and the first match wins. MontarTextos is the main path: it filters
 * connections by the no-pipe policy, may narrow them to one main connection, and fills counters in
 * TextosTagPeca. SemPontasDuplicadas and EhPassagem prepare its inputs, and DecidirEscrita
 * compares its output with the current text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Artemis.Shared
{
    // Monta os textos de diâmetro e altura das tags das peças a partir das ligações medidas.
    public static class DiametroAlturaTag
    {
        /// <summary>
        /// _JuntarDiametros puts this symbol at the start of every joined diameter text, with a
        /// space after it only when the first sorted token is an inch spelling.
        /// </summary>
        public const string PHI = "ø";

        // Tolerância para casar um diâmetro com uma bitola da tabela.
        public const double TOL_BITOLA_MM = 0.05;

        // Diferença máxima entre diâmetro externo e nominal para a convenção comercial.
        public const double TOL_CONVENCAO_COMERCIAL_MM = 1.0;

        /// <summary>
        /// Feet-to-centimetre factor used by AlturaCm; CaixaTag.Medir also uses it to turn length
        /// parameter values into cm.
        /// </summary>
        public const double PES_PARA_CM = 30.48;
        public const double PES_PARA_MM = 304.8;

        // Tolerância para considerar dois conectores na mesma ponta.
        public const double TOL_MESMA_PONTA_FT = 0.0032808398950131233;

        // Limite do cosseno entre as direções das ligações para uma passagem.
        public const double DOT_PASSAGEM = -0.99;

        // Prefixo.
        public const string PREFIXO_CFG_UNIDADE = "diam_unidade_tubo_";

        /// <summary>
        /// One diameter piece: Ordem is the rounded nominal in mm and drives sorting, Txt is the
        /// printed text, and Pol marks Txt as an inch spelling.
        /// </summary>
        private sealed class _Token
        {
            public long Ordem;
            public string Txt;
            public bool Pol;
        }

        // Tabela de bitolas: mm e grafias em polegada.
        private static readonly List<int> _bitolaMm = new List<int>();
        /// <summary>
        /// Parallel to _bitolaMm: index i in both lists is the same gauge, and the first spelling
        /// of each row is the one PolegadaDeMm returns.
        /// </summary>
        private static readonly List<string[]> _bitolaGrafias = new List<string[]>();

        /// <summary>
        /// Runs once before any static member is read, so the table is always populated when
        /// PolegadaDeMm or BitolaMm use it.
        /// </summary>
        static DiametroAlturaTag()
        {
            _Bitola(20, "1/2");
            _Bitola(25, "3/4");
            _Bitola(32, "1");
            // Several spellings are separated by '|'; only the first, "1.1/4", is printed, and the
            // others are only reachable through BitolaGrafias.
            _Bitola(40, "1.1/4|1 1/4|11/4|1.1/4''");
            _Bitola(50, "1.1/2|1 1/2|11/2");
            _Bitola(60, "2");
            _Bitola(75, "2.1/2|2 1/2");
            _Bitola(85, "3");
            _Bitola(110, "4");
        }

        /// <summary>
        /// Adds to both lists together, which keeps their indexes aligned.
        /// </summary>
        private static void _Bitola(int mm, string grafiasSeparadasPorBarra)
        {
            _bitolaMm.Add(mm);
            _bitolaGrafias.Add(grafiasSeparadasPorBarra.Split('|'));
        }

        // Leitura da tabela de bitolas.
        public static int QuantidadeBitolas { get { return _bitolaMm.Count; } }
        /// <summary>
        /// There is no bounds check: i outside 0..QuantidadeBitolas-1 throws from the list indexer.
        /// </summary>
        public static int BitolaMm(int i) { return _bitolaMm[i]; }
        // Devolve uma cópia das grafias.
        public static string[] BitolaGrafias(int i)
        {
            // Returns a copy, so a caller that edits the returned array cannot change the shared
            // static table.
            string[] origem = _bitolaGrafias[i];
            string[] copia = new string[origem.Length];
            Array.Copy(origem, copia, origem.Length);
            return copia;
        }

        // Polegada da tabela para o diâmetro em mm, ou null se não houver.
        public static string PolegadaDeMm(double mm)
        {
            // NaN and infinities match no row.
            if (double.IsNaN(mm) || double.IsInfinity(mm)) return null;
            // Linear scan where a row matches when the value lies strictly within TOL_BITOLA_MM of
            // its mm, e.g. 50.03 gives "1.1/2" and 50.1 gives null.
            for (int i = 0; i < _bitolaMm.Count; i++)
                if (Math.Abs(mm - _bitolaMm[i]) < TOL_BITOLA_MM)
                    return _bitolaGrafias[i][0];
            return null;   // fora da tabela
        }

        // Remove acentos, passa para minúsculas e apara.
        public static string Normalizar(string s)
        {
            // Null becomes "", so callers can call Contains or Length on the result without a null
            // check.
            if (s == null) return "";
            // FormD splits an accented letter into its base letter plus a combining mark; dropping
            // NonSpacingMark characters turns "ã" into "a" before lowercasing and trimming.
            string baseStr = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(baseStr.Length);
            foreach (char c in baseStr)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            return sb.ToString().ToLowerInvariant().Trim();
        }

        // Regras de fábrica: tipos de tubo medidos em polegada.
        public static List<RegraUnidadeTubo> RegrasDeFabrica()
        {
            // Builds a new list on each call, so a caller can append to it without affecting later
            // calls; every factory rule sets inches and DaFabrica = true.
            return new List<RegraUnidadeTubo>
            {
                _Regra("galvaniz", UnidadeDiametro.Polegada, true),
                _Regra("bsp", UnidadeDiametro.Polegada, true),
                _Regra("rosca", UnidadeDiametro.Polegada, true),
                _Regra("tabela 40", UnidadeDiametro.Polegada, true),
                _Regra("schedule 40", UnidadeDiametro.Polegada, true),
            };
        }

        private static RegraUnidadeTubo _Regra(string contem, UnidadeDiametro u, bool fabrica)
        {
            RegraUnidadeTubo r = new RegraUnidadeTubo();
            r.Contem = contem;
            r.Unidade = u;
            r.DaFabrica = fabrica;
            return r;
        }

        // Regras do usuário (em ordem de id) seguidas das regras de fábrica.
        public static List<RegraUnidadeTubo> RegrasCom(IDictionary<string, string> entradasSemPrefixo)
        {
            // User rules go first so that their terms win over factory terms, because
            // IndiceRegraUnidade takes the first match.
            List<RegraUnidadeTubo> r = new List<RegraUnidadeTubo>();
            foreach (KeyValuePair<long, RegraUnidadeTubo> par in _RegrasDoUsuario(entradasSemPrefixo))
                r.Add(par.Value);
            r.AddRange(RegrasDeFabrica());
            return r;
        }

        // Quantidade de entradas que não viraram regra.
        public static int ContarIlegiveis(IDictionary<string, string> entradasSemPrefixo)
        {
            if (entradasSemPrefixo == null) return 0;
            // Parses the entries again; e.g. 5 entries of which 2 have no '|' gives 2.
            return entradasSemPrefixo.Count - _RegrasDoUsuario(entradasSemPrefixo).Count;
        }

        // Lê entradas "<id> = <contém>|<pol ou mm>" como regras do usuário, ordenadas por id.
        //   . unidade "pol" ou "polegada" -> Polegada; "mm" ou "milimetro" -> Milimetro.
        //   . entradas sem id numérico, sem '|', sem termo ou com unidade desconhecida são ignoradas.
        private static List<KeyValuePair<long, RegraUnidadeTubo>> _RegrasDoUsuario(IDictionary<string, string> entradas)
        {
            List<KeyValuePair<long, RegraUnidadeTubo>> tmp = new List<KeyValuePair<long, RegraUnidadeTubo>>();
            if (entradas == null) return tmp;
            foreach (KeyValuePair<string, string> kv in entradas)
            {
                long id;
                // NumberStyles.None accepts only plain digits after trimming, so "-1", "+3" or
                // "1,000" are skipped, as is any id beyond the long range.
                if (kv.Key == null || !long.TryParse(kv.Key.Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out id)) continue;
                string val = kv.Value;
                if (val == null) continue;
                // Splits on the last '|', so the term may itself contain '|': "aco|rosca|pol"
                // gives the term "aco|rosca". bar <= 0 rejects values with no '|' and values with
                // nothing before it.
                int bar = val.LastIndexOf('|');
                if (bar <= 0) continue;
                string termo = Normalizar(val.Substring(0, bar));
                // Both sides are normalized, so "Milímetro" or " MM " are accepted.
                string un = Normalizar(val.Substring(bar + 1));
                if (termo.Length == 0) continue;
                UnidadeDiametro u;
                if (un == "pol" || un == "polegada") u = UnidadeDiametro.Polegada;
                else if (un == "mm" || un == "milimetro") u = UnidadeDiametro.Milimetro;
                else continue;
                tmp.Add(new KeyValuePair<long, RegraUnidadeTubo>(id, _Regra(termo, u, false)));
            }
            // Ordenação estável por id.
            List<KeyValuePair<long, RegraUnidadeTubo>> r = new List<KeyValuePair<long, RegraUnidadeTubo>>();
            // Insertion sort that moves left only past strictly greater ids, so equal ids keep
            // their enumeration order; e.g. ids 3,1,3 come out as 1,3,3 with the two 3s in input
            // order.
            foreach (KeyValuePair<long, RegraUnidadeTubo> par in tmp)
            {
                int i = r.Count;
                while (i > 0 && r[i - 1].Key > par.Key) i--;
                r.Insert(i, par);
            }
            return r;
        }

        // Índice da primeira regra cujo termo está em "segmento | tipo", ou -1.
        public static int IndiceRegraUnidade(IList<RegraUnidadeTubo> regras, string nomeTipo, string nomeSegmento)
        {
            if (regras == null) return -1;
            // Both names are normalized into "segment | type"; a term can only match across both
            // names if it contains " | ".
            string alvo = Normalizar(nomeSegmento) + " | " + Normalizar(nomeTipo);
            for (int i = 0; i < regras.Count; i++)
            {
                RegraUnidadeTubo r = regras[i];
                if (r == null) continue;
                // Terms are normalized here too, so factory and user terms compare alike. Empty
                // terms are skipped because IndexOf("") would match every target.
                string cont = Normalizar(r.Contem);
                if (cont.Length == 0) continue;
                if (alvo.IndexOf(cont, StringComparison.Ordinal) >= 0) return i;
            }
            return -1;
        }

        // Unidade da regra que casar; milímetro se nenhuma casar.
        public static UnidadeDiametro UnidadePorTipoDeTubo(IList<RegraUnidadeTubo> regras, string nomeTipo, string nomeSegmento)
        {
            int i = IndiceRegraUnidade(regras, nomeTipo, nomeSegmento);
            // Falls back to millimetre when regras is null or no term matches.
            return i >= 0 ? regras[i].Unidade : UnidadeDiametro.Milimetro;
        }

        // Token de um diâmetro; null para nominal ausente ou não positivo.
        private static _Token _TokenDe(double nominalMm, double externoMm, UnidadeDiametro u, TextosTagPeca cont)
        {
            // A non-finite or non-positive nominal gives no token, and the callers skip nulls.
            if (double.IsNaN(nominalMm) || double.IsInfinity(nominalMm) || nominalMm <= 0.0) return null;
            _Token t = new _Token();
            // Rounds half away from zero, e.g. 32.5 gives Ordem 33 and Txt "33".
            t.Ordem = ArredondarInteiro(nominalMm);
            t.Txt = t.Ordem.ToString(CultureInfo.InvariantCulture);
            // In millimetres the bare integer is the whole text, with no unit.
            if (u != UnidadeDiametro.Polegada) return t;     // milimetro: o inteiro
            // Inch text needs three things: a finite positive external diameter, an external
            // within 1 mm of the nominal, and a table row for the nominal. Each failure keeps the
            // mm text and adds to its own counter on cont when cont is given.
            if (double.IsNaN(externoMm) || double.IsInfinity(externoMm) || externoMm <= 0.0)
            {
                if (cont != null) cont.SemDiametroExterno++;
                return t;
            }
            if (Math.Abs(externoMm - nominalMm) > TOL_CONVENCAO_COMERCIAL_MM)
            {
                if (cont != null) cont.ConvencaoNaoComercial++;
                return t;
            }
            // The lookup uses the unrounded nominal; e.g. nominal 25 with external 25.6 gives
            // "3/4\"" and Pol = true.
            string pol = PolegadaDeMm(nominalMm);
            if (pol == null)
            {
                if (cont != null) cont.SemLinhaNaTabela++;
                return t;
            }
            t.Pol = true;
            t.Txt = pol + "\"";
            return t;
        }

        // Junta os tokens sem repetição, ordenados, como "ø a/b/c"; null se não houver token.
        private static string _JuntarDiametros(List<_Token> tokens, TextosTagPeca cont)
        {
            // Duplicates are found by Pol and Txt together, so a 20 mm token and a 1/2" token of
            // the same size both stay.
            List<_Token> norm = new List<_Token>();
            foreach (_Token d in tokens)
            {
                if (d == null) continue;
                bool dup = false;
                foreach (_Token x in norm)
                    if (x.Pol == d.Pol && string.Equals(x.Txt, d.Txt, StringComparison.Ordinal)) { dup = true; break; }
                if (dup) continue;
                int i = norm.Count;
                while (i > 0 && _Compara(norm[i - 1], d) > 0) i--;
                norm.Insert(i, d);
            }
            if (norm.Count == 0) return null;
            StringBuilder sb = new StringBuilder();
            sb.Append(PHI);
            // E.g. tokens 20 mm and 1/2" give "ø20/1/2\"", while a single 3/4" gives "ø 3/4\"".
            // Counters only count tokens that survive deduplication.
            if (norm[0].Pol) sb.Append(' ');
            for (int i = 0; i < norm.Count; i++)
            {
                if (i > 0) sb.Append('/');
                sb.Append(norm[i].Txt);
                if (cont != null) { if (norm[i].Pol) cont.TokensPol++; else cont.TokensMm++; }
            }
            return sb.ToString();
        }

        // Ordem: tamanho, depois mm antes de polegada, depois texto.
        private static int _Compara(_Token a, _Token b)
        {
            // Numeric Ordem first, so 110 sorts after 85; on equal size a mm token comes before an
            // inch token.
            if (a.Ordem != b.Ordem) return a.Ordem < b.Ordem ? -1 : 1;
            if (a.Pol != b.Pol) return a.Pol ? 1 : -1;
            return string.CompareOrdinal(a.Txt, b.Txt);
        }

        /// <summary>Texto do diâmetro de uma ligação. <c>null</c> → sem diâmetro.</summary>
        public static string FormatarDiametro(double nominalMm, double externoMm, UnidadeDiametro u)
        {
            // When _TokenDe returns null, the one-item list holds only a null that gets skipped,
            // so the result is null.
            return _JuntarDiametros(new List<_Token> { _TokenDe(nominalMm, externoMm, u, null) }, null);
        }

        // Arredonda para o inteiro mais próximo, com meio afastando de zero.
        public static long ArredondarInteiro(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                throw new ArgumentException("valor nao finito", "v");
            }
            // A 1e-7 nudge before flooring the absolute value lets binary values just below .5,
            // such as 2.4999999999, round up to 3; negatives mirror this, so -2.5 gives -3.
            long a = (long)Math.Floor(Math.Abs(v) + 0.5 + (1.0 / 1e7));
            return v < 0 ? -a : a;
        }

        // Altura em cm: (altura do conector - nível) × 30,48, arredondada.
        public static long AlturaCm(double zConectorFt, double elevNivelFt)
        {
            // E.g. a connector at 1.5 ft over a level at 0.0 gives 45.72, rounded to 46.
            return ArredondarInteiro((zConectorFt - elevNivelFt) * PES_PARA_CM);
        }

        /// <summary>Texto de uma altura isolada acima do nível.</summary>
        public static string FormatarAltura(double zConectorFt, double elevNivelFt)
        {
            // A single value always gives "h=N".
            return FormatarAlturasCm(new List<long> { AlturaCm(zConectorFt, elevNivelFt) });
        }

        // Alturas sem repetição em ordem decrescente: "h=N" para uma, "+a/b/ccm" para várias.
        public static string FormatarAlturasCm(IList<long> alturasCm)
        {
            if (alturasCm == null || alturasCm.Count == 0) return null;
            List<long> norm = new List<long>();
            // Removes repeats, then sorts in descending order.
            foreach (long a in alturasCm) if (!norm.Contains(a)) norm.Add(a);
            norm.Sort();
            norm.Reverse();
            // One distinct height gives "h=" with no unit.
            if (norm.Count == 1) return "h=" + norm[0].ToString(CultureInfo.InvariantCulture);
            StringBuilder sb = new StringBuilder();
            // '+' only when the highest height is positive: {30, -10, 30} gives "+30/-10cm" and
            // {-5, -20} gives "-5/-20cm".
            if (norm[0] > 0) sb.Append('+');
            for (int i = 0; i < norm.Count; i++)
            {
                if (i > 0) sb.Append('/');
                sb.Append(norm[i].ToString(CultureInfo.InvariantCulture));
            }
            sb.Append("cm");
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Montagem dos textos de diâmetro e altura de uma peça.
        // ------------------------------------------------------------------
        public static TextosTagPeca MontarTextos(IList<LigacaoMedida> ligacoes, bool temNivel,
            double elevNivelFt, bool ehPassagem, PoliticaSemTubo semTubo, PoliticaPassagem passagem,
            PoliticaLigacoes politicaLigacoes)
        {
            TextosTagPeca r = new TextosTagPeca();
            // Null or empty input returns a result with every field at its default.
            if (ligacoes == null || ligacoes.Count == 0) return r;

            List<LigacaoMedida> comTubo = new List<LigacaoMedida>();
            List<LigacaoMedida> comAltura = new List<LigacaoMedida>();
            int total = 0;
            foreach (LigacaoMedida L in ligacoes)
            {
                if (L == null) continue;
                total++;
                if (!L.TemTubo) r.LigacoesSemTubo++;
                // Pipe connections always enter both lists. IncluirConector also lets no-pipe
                // connections give a diameter, and any policy other than Ignorar lets them give a
                // height.
                bool entraDiam = L.TemTubo || semTubo == PoliticaSemTubo.IncluirConector;
                bool entraAlt = L.TemTubo || semTubo != PoliticaSemTubo.Ignorar;
                if (entraDiam) comTubo.Add(L);
                if (entraAlt) comAltura.Add(L);
            }
            // Reached when every entry was null.
            if (total == 0) return r;

            if (politicaLigacoes == PoliticaLigacoes.SoPrincipal)
            {
                // The main connection comes from the diameter candidates if there are any, else
                // from the height candidates; each list then keeps only that connection, or
                // nothing if it is not in that list.
                LigacaoMedida p = _Principal(comTubo.Count > 0 ? comTubo : comAltura);
                comTubo = _SoEla(comTubo, p);
                comAltura = _SoEla(comAltura, p);
            }

            List<LigacaoMedida> usadas = new List<LigacaoMedida>();
            List<_Token> toks = new List<_Token>();
            foreach (LigacaoMedida L in comTubo)
            {
                // A no-pipe connector is always formatted in millimetres from its own diameter,
                // with no external diameter.
                _Token t = L.TemTubo ? _TokenDe(L.NominalMm, L.ExternoMm, L.Unidade, r)
                                     : _TokenDe(L.DiametroConectorMm, double.NaN, UnidadeDiametro.Milimetro, r);
                if (t == null) continue;
                toks.Add(t);
                // A connection is counted once even if it appears in both lists.
                if (!usadas.Contains(L)) usadas.Add(L);
            }
            // "" when there are no candidates; null when there are candidates but none gave a
            // token, which DecidirEscrita turns into NaoCalculavel.
            r.Diametro = comTubo.Count == 0 ? "" : _JuntarDiametros(toks, r);

            if (comAltura.Count == 0)
            {
                r.Altura = "";
            }
            else if (temNivel)
            {
                List<long> alts = new List<long>();
                // For an end-to-end passage both raw connections are averaged into one height,
                // e.g. Z 1.0 and 1.2 ft over level 0 give 1.1 ft, 33.528 cm, "h=34".
                if (ehPassagem && passagem == PoliticaPassagem.PontaAPonta && ligacoes.Count == 2
                    && ligacoes[0] != null && ligacoes[1] != null)
                {
                    alts.Add(AlturaCm((ligacoes[0].ZConectorFt + ligacoes[1].ZConectorFt) / 2.0, elevNivelFt));
                }
                else
                {
                    foreach (LigacaoMedida L in comAltura)
                        alts.Add(AlturaCm(L.ZConectorFt, elevNivelFt));
                }
                r.Altura = FormatarAlturasCm(alts);
                // Without a level, Altura is not set and the height-only connections are not
                // counted as used.
                foreach (LigacaoMedida L in comAltura) if (!usadas.Contains(L)) usadas.Add(L);
            }
            r.LigacoesUsadas = usadas.Count;
            return r;
        }

        /// <summary>Decide a ação de escrita comparando o texto novo com o atual.</summary>
        public static AcaoEscrita DecidirEscrita(string novo, string atual)
        {
            // Only the current text is trimmed, so a new text with outer spaces never counts as
            // Igual.
            if (novo == null) return AcaoEscrita.NaoCalculavel;
            string a = atual == null ? "" : atual.Trim();
            if (string.Equals(a, novo, StringComparison.Ordinal)) return AcaoEscrita.Igual;
            if (a.Length == 0) return AcaoEscrita.VazioParaTexto;
            if (novo.Length == 0) return AcaoEscrita.TextoParaVazio;
            return AcaoEscrita.TextoParaTexto;
        }

        // __ CONECTORES __

        /// <summary>Dois conectores na mesma ponta (distância dentro da tolerância).</summary>
        public static bool MesmaPonta(LigacaoMedida a, LigacaoMedida b)
        {
            // Straight-line distance in feet between the two connector points.
            if (a == null || b == null) return false;
            double dx = a.XConectorFt - b.XConectorFt, dy = a.YConectorFt - b.YConectorFt, dz = a.ZConectorFt - b.ZConectorFt;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) <= TOL_MESMA_PONTA_FT;
        }

        /// <summary>
        /// Remove ligações sem tubo que estão na mesma ponta de uma ligação com tubo ou de uma
        /// ligação sem tubo anterior. Ligações com tubo são sempre mantidas.
        /// </summary>
        public static List<LigacaoMedida> SemPontasDuplicadas(IList<LigacaoMedida> ligacoes, out int removidas)
        {
            removidas = 0;
            List<LigacaoMedida> saida = new List<LigacaoMedida>();
            if (ligacoes == null) return saida;
            for (int i = 0; i < ligacoes.Count; i++)
            {
                LigacaoMedida cand = ligacoes[i];
                if (cand == null) continue;
                // Pipe connections are always kept.
                if (cand.TemTubo) { saida.Add(cand); continue; }
                bool dupSemTubo = false;
                for (int j = 0; j < ligacoes.Count && !dupSemTubo; j++)
                {
                    LigacaoMedida o = ligacoes[j];
                    if (j == i || o == null) continue;
                    // Any pipe connection at the same point removes the candidate, but among
                    // no-pipe ones only an earlier index counts, so of several at one point only
                    // the first stays.
                    if (!o.TemTubo && j > i) continue;                 // entre sem tubo, só conta a de menor índice
                    if (MesmaPonta(cand, o)) dupSemTubo = true;
                }
                if (dupSemTubo) { removidas++; continue; }
                saida.Add(cand);
            }
            return saida;
        }

        /// <summary>Acessório com duas ligações em direções opostas (cosseno &lt; -0,99).</summary>
        public static bool EhPassagem(IList<LigacaoMedida> ligacoes, bool ehAcessorio)
        {
            // Only an accessory with exactly two connections can be a passage.
            if (!ehAcessorio || ligacoes == null || ligacoes.Count != 2) return false;
            LigacaoMedida a = ligacoes[0], b = ligacoes[1];
            if (a == null || b == null) return false;
            double ma = Math.Sqrt(a.DirX * a.DirX + a.DirY * a.DirY + a.DirZ * a.DirZ);
            double mb = Math.Sqrt(b.DirX * b.DirX + b.DirY * b.DirY + b.DirZ * b.DirZ);
            // The negated comparisons also reject NaN magnitudes, which would otherwise give a NaN
            // cosine.
            if (!(ma > 1e-9) || !(mb > 1e-9)) return false;
            // The normalized dot product is the cosine, and it must fall below DOT_PASSAGEM,
            // meaning nearly opposite directions.
            double cos = (a.DirX * b.DirX + a.DirY * b.DirY + a.DirZ * b.DirZ) / (ma * mb);
            return cos < DOT_PASSAGEM;
        }

        /// <summary>
        /// Largest diameter wins, using the nominal for pipe connections and the connector diameter
        /// otherwise, with NaN read as 0. Ties go to the lower Z, and exact ties to the earlier
        /// item. An empty list gives null.
        /// </summary>
        private static LigacaoMedida _Principal(List<LigacaoMedida> l)
        {
            LigacaoMedida m = null;
            double mb = 0;
            foreach (LigacaoMedida L in l)
            {
                double b = L.TemTubo ? L.NominalMm : L.DiametroConectorMm;
                if (double.IsNaN(b)) b = 0;
                if (m == null || b > mb || (b == mb && L.ZConectorFt < m.ZConectorFt))
                { m = L; mb = b; }
            }
            return m;
        }

        /// <summary>
        /// One-item list when p is in l, otherwise empty.
        /// </summary>
        private static List<LigacaoMedida> _SoEla(List<LigacaoMedida> l, LigacaoMedida p)
        {
            List<LigacaoMedida> r = new List<LigacaoMedida>();
            if (p != null && l.Contains(p)) r.Add(p);
            return r;
        }
    }
}
