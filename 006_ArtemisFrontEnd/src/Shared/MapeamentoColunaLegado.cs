/*
 * Chooses the column tag type for pipe system and family items from a mapping dictionary. Its keys
 * are "item|label", "item|Passa" as a wildcard, and "item" plus a family or nomenclature suffix.
 * ParaCondicao and ParaExcecao turn sigla rules into per-item match predicates and pass them to
 * _Resolver. _Resolver resolves a family and type for each matched item through TipoDoMapeamento,
 * then reports the most frequent outcome and whether outcomes differ. Disciplines come from
 * keywords matched in lowercase, accent-stripped text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Shared
{
    public static class MapeamentoColunaLegado
    {
        /// <summary>
        /// Suffixes mark per-item entries ("item" plus suffix), not label entries. Any key side
        /// that starts with "__" is excluded from label matching.
        /// </summary>
        public const string SUF_FAMILIA = "|__familia__";
        public const string DISCIPLINA_PADRAO = "Esgoto";
        public const string SUF_NOMENCLATURA = "|__nomenclatura__";

        /// <summary>
        /// SiglaDoItemValeNaExcecao rejects this sigla, so items still carrying it add nothing to
        /// the exception list.
        /// </summary>
        public const string SIGLA_DEFAULT_ANTIGA = "C";

        /// <summary>
        /// Lookup order is system|label, family|label, discipline|label, then the same three with
        /// "|Passa". The first hit sets itemRef to the item that matched. In family mode the system
        /// and family roles swap. Example: sistema "AF", familia "PVC", label "Sobe", disc "Agua
        /// Fria" tries "AF|Sobe", "PVC|Sobe", "Agua Fria|Sobe", "AF|Passa" and so on.
        /// </summary>
        public static string TipoDoMapeamento(IDictionary<string, string> tipos, bool modoFamilia,
            string sistema, string familiaTubo, string disc, string classif, string label, out string itemRef)
        {
            itemRef = null;
            if (tipos == null) return null;
            string itemSis = modoFamilia ? (familiaTubo ?? "") : (sistema ?? "");
            string itemFam = modoFamilia ? (sistema ?? "") : (familiaTubo ?? "");
            string chaveSis = itemSis + "|" + label;
            string chaveDisc = disc + "|" + label;
            string chaveFam = itemFam + "|" + label;
            string chaveSisPassa = itemSis + "|Passa";
            string chaveDiscPassa = disc + "|Passa";
            string chaveFamPassa = itemFam + "|Passa";
            string result;
            string value;
            if (tipos.TryGetValue(chaveSis, out value)) { result = value; itemRef = itemSis; }
            else if (tipos.TryGetValue(chaveFam, out value)) { result = value; itemRef = itemFam; }
            else if (tipos.TryGetValue(chaveDisc, out value)) { result = value; itemRef = disc; }
            else if (tipos.TryGetValue(chaveSisPassa, out value)) { result = value; itemRef = itemSis; }
            else if (tipos.TryGetValue(chaveFamPassa, out value)) { result = value; itemRef = itemFam; }
            else if (tipos.TryGetValue(chaveDiscPassa, out value)) { result = value; itemRef = disc; }
            else result = null;
            // Fallback: scan every entry whose item text falls in the same text discipline. An
            // exact label match stops the scan at once; otherwise the first "Passa" entry seen is
            // kept.
            if (string.IsNullOrEmpty(result))
            {
                string discTexto = DisciplinaPorTexto(sistema + " " + familiaTubo + " " + classif);
                if (!string.IsNullOrEmpty(discTexto))
                {
                    string achouTipo = null, achouRef = null;
                    foreach (KeyValuePair<string, string> kv in tipos)
                    {
                        int p = kv.Key.LastIndexOf('|');
                        if (p < 0) continue;
                        string refExcecao = kv.Key.Substring(0, p);
                        string lado = kv.Key.Substring(p + 1);
                        if (lado.StartsWith("__", StringComparison.Ordinal)) continue;
                        bool bateLabel = string.Equals(lado, label, StringComparison.OrdinalIgnoreCase);
                        bool bateQualquer = string.Equals(lado, "Passa", StringComparison.OrdinalIgnoreCase);
                        if (!bateLabel && !bateQualquer) continue;
                        if (DisciplinaPorTexto(refExcecao) != discTexto) continue;
                        if (bateLabel) { achouTipo = kv.Value; achouRef = refExcecao; break; }
                        if (achouTipo == null) { achouTipo = kv.Value; achouRef = refExcecao; }
                    }
                    if (!string.IsNullOrEmpty(achouTipo)) { result = achouTipo; itemRef = achouRef; }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the discipline of the first keyword found, in array order. Text containing both
        /// "quente" and "fria" therefore gives "Agua Quente". Unlike IdentificarDisciplina, no
        /// match returns "".
        /// </summary>
        public static string DisciplinaPorTexto(string texto)
        {
            string s = SemAcentos(texto);
            foreach (KeyValuePair<string, string[]> d in _kwDisciplinaTexto)
                foreach (string kw in d.Value)
                    if (s.Contains(kw)) return d.Key;
            return "";
        }

        public static string SentidoDoPassaSemTipo(string disciplina)
        {
            // Esgoto, Pluvial and Ventilacao give "Desce"; any other value, empty included, gives
            // "Sobe".
            return (disciplina == DISCIPLINA_PADRAO || disciplina == "Pluvial" || disciplina == "Ventilacao") ? "Desce" : "Sobe";
        }

        /// <summary>
        /// Checks run in order and fall back to Esgoto. The shorter "vent" is tested on the
        /// classification alone. Example: classif "" and sistema "Ventilação" becomes "ventilacao",
        /// which contains "ventila" and returns Ventilacao.
        /// </summary>
        public static string IdentificarDisciplina(string classif, string sistema)
        {
            string c = SemAcentos(classif);
            string s = SemAcentos(sistema);
            string all = c + " " + s;
            if (all.Contains("ventila") || c.Contains("vent")) return "Ventilacao";
            if (all.Contains("pluvial")) return "Pluvial";
            if (all.Contains("irrigac") || all.Contains("drenag")) return "Pluvial";
            if (all.Contains("sanitario") || all.Contains("esgot")) return "Esgoto";
            if (all.Contains("quente") || all.Contains("recircula")) return "Agua Quente";
            if (all.Contains("fria") || all.Contains("frio") || all.Contains("abastecimento") || s.Contains("agua")) return "Agua Fria";
            return "Esgoto";
        }

        /// <summary>
        /// FormD splits accented letters into a base letter plus combining marks; the marks are
        /// dropped and the result is lowercased. "Água" becomes "agua". Null or empty input gives
        /// "".
        /// </summary>
        public static string SemAcentos(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string n = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(n.Length);
            foreach (char c in n)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Copies the mapping but skips null keys, the "modo" key in any case, and empty values.
        /// Later duplicate keys overwrite earlier ones.
        /// </summary>
        public static Dictionary<string, string> TiposComoOMotorLe(IEnumerable<KeyValuePair<string, string>> mapa)
        {
            Dictionary<string, string> r = new Dictionary<string, string>();
            if (mapa == null) return r;
            foreach (KeyValuePair<string, string> kv in mapa)
            {
                if (kv.Key == null) continue;
                if (kv.Key.Equals("modo", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(kv.Value)) continue;
                r[kv.Key] = kv.Value;
            }
            return r;
        }

        /// <summary>
        /// Returns null for a null or empty mapping even when selFam is set. Otherwise the explicit
        /// selection wins, then the first non-empty family-suffix value in enumeration order.
        /// </summary>
        public static string FamiliaPrincipal(string selFam, IDictionary<string, string> tipos)
        {
            if (tipos == null || tipos.Count == 0) return null;
            if (!string.IsNullOrEmpty(selFam)) return selFam;
            foreach (KeyValuePair<string, string> kv in tipos)
                if (kv.Key.EndsWith(MapeamentoColunaLegado.SUF_FAMILIA, StringComparison.Ordinal) && !string.IsNullOrEmpty(kv.Value))
                    return kv.Value;
            return null;
        }

        /// <summary>
        /// Returns the distinct text before the last '|' in first-seen order, so items that have
        /// only suffix entries are listed too. Keys with no '|', or with '|' first, are ignored.
        /// </summary>
        public static List<string> ItensDoMapeamento(IDictionary<string, string> tipos)
        {
            List<string> itens = new List<string>();
            HashSet<string> vistos = new HashSet<string>(StringComparer.Ordinal);
            if (tipos == null) return itens;
            foreach (KeyValuePair<string, string> kv in tipos)
            {
                int p = kv.Key.LastIndexOf('|');
                if (p <= 0) continue;
                string item = kv.Key.Substring(0, p);
                if (vistos.Add(item)) itens.Add(item);
            }
            return itens;
        }

        /// <summary>
        /// pega gives 1 when the rule matches the item as a system, 2 when it matches as a family
        /// or type, and 0 otherwise. Disciplines are tested as systems only.
        /// </summary>
        public static SentidoColunaResolvido ParaCondicao(RegraSigla regra, EstadoMapeamentoColuna estado, string label)
        {
            SentidoColunaResolvido res = new SentidoColunaResolvido();
            _CamposForaDaTela(regra != null ? regra.Raiz : null, res.CamposForaDaTela);
            Func<string, int> pega = item => _Casa(regra, item, true) ? 1 : _Casa(regra, item, false) ? 2 : 0;
            Func<string, bool> pegaDisciplina = nome => _Casa(regra, nome, true);
            return _Resolver(res, estado, label, pega, pegaDisciplina);
        }

        /// <summary>
        /// Only active rules with a sigla or tag count. An item is taken when none of them matches
        /// it either way. It is then treated as a system, or as a family in family mode.
        /// </summary>
        public static SentidoColunaResolvido ParaExcecao(TabelaSiglas tabela, EstadoMapeamentoColuna estado, string label)
        {
            SentidoColunaResolvido res = new SentidoColunaResolvido();
            List<RegraSigla> regras = new List<RegraSigla>();
            if (tabela != null && tabela.Regras != null)
                foreach (RegraSigla r in tabela.Regras)
                    if (r != null && r.Ativa && (r.TemSigla || r.TemTag)) regras.Add(r);
            foreach (RegraSigla r in regras) _CamposForaDaTela(r.Raiz, res.CamposForaDaTela);
            bool modoFamilia = estado != null && estado.ModoFamilia;
            Func<string, bool> nenhuma = nome => !regras.Any(r => _Casa(r, nome, true) || _Casa(r, nome, false));
            Func<string, int> pega = item => nenhuma(item) ? (modoFamilia ? 2 : 1) : 0;
            Func<string, bool> pegaDisciplina = nome => !regras.Any(r => _Casa(r, nome, true));
            return _Resolver(res, estado, label, pega, pegaDisciplina);
        }

        /// <summary>
        /// Counts in semRegra every mapped item that no counted rule matches. Of those items, it
        /// returns the ones whose nomenclature entry is a usable sigla, trimmed.
        /// </summary>
        public static List<KeyValuePair<string, string>> SiglasDoItemNaExcecao(TabelaSiglas tabela, EstadoMapeamentoColuna estado, out int semRegra)
        {
            semRegra = 0;
            List<KeyValuePair<string, string>> achados = new List<KeyValuePair<string, string>>();
            IDictionary<string, string> tipos = (estado != null ? estado.Tipos : null) ?? new Dictionary<string, string>();
            List<RegraSigla> regras = new List<RegraSigla>();
            if (tabela != null && tabela.Regras != null)
                foreach (RegraSigla r in tabela.Regras)
                    if (r != null && r.Ativa && (r.TemSigla || r.TemTag)) regras.Add(r);
            foreach (string item in ItensDoMapeamento(tipos))
            {
                if (regras.Any(rg => _Casa(rg, item, true) || _Casa(rg, item, false))) continue;
                semRegra++;
                string sigla;
                if (tipos.TryGetValue(item + SUF_NOMENCLATURA, out sigla) && SiglaDoItemValeNaExcecao(sigla))
                    achados.Add(new KeyValuePair<string, string>(item, sigla.Trim()));
            }
            return achados;
        }

        /// <summary>
        /// Blank text and the old default "C" (trimmed, any case) do not count.
        /// </summary>
        public static bool SiglaDoItemValeNaExcecao(string sigla)
        {
            if (string.IsNullOrWhiteSpace(sigla)) return false;
            return !string.Equals(sigla.Trim(), SIGLA_DEFAULT_ANTIGA, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With no principal family it uses mode A: a fixed family and one templated type per
        /// matched discipline. Otherwise it resolves each matched item and reports the most
        /// frequent family, type and absent-type combination.
        /// </summary>
        private static SentidoColunaResolvido _Resolver(SentidoColunaResolvido res, EstadoMapeamentoColuna estado,
            string label, Func<string, int> pega, Func<string, bool> pegaDisciplina)
        {
            IDictionary<string, string> tipos = (estado != null ? estado.Tipos : null) ?? new Dictionary<string, string>();
            Func<string, IList<string>> tiposFam = estado != null ? estado.TiposDaFamilia : null;
            string selFam = FamiliaPrincipal(estado != null ? estado.SelFam : null, tipos);
            // A null estado gives an empty mapping, which lands here. So below this point estado
            // is non-null.
            if (selFam == null)
            {
                res.ModoA = true;
                string fam = "RaltaTix - Tag Coluna";
                res.Familia = fam;
                IList<string> tiposDaFam = tiposFam != null ? tiposFam(fam) : null;
                List<string> disciplinas = new List<string>();
                foreach (string nome in NOMES_DISCIPLINA)
                    if (pegaDisciplina(nome))
                    {
                        // Maps the accented display names onto the TiposModoA keys; for example,
                        // "Água Fria" becomes "Agua Fria".
                        string d = IdentificarDisciplina("", nome);
                        if (!disciplinas.Contains(d)) disciplinas.Add(d);
                    }
                res.Casados = disciplinas.Count;
                List<KeyValuePair<string, string>> aSeparar = new List<KeyValuePair<string, string>>();
                foreach (string d in disciplinas)
                {
                    string tipoAchado = _TipoModoA(d, label, TiposModoA, tiposDaFam, tiposFam != null);
                    aSeparar.Add(new KeyValuePair<string, string>(d, tipoAchado));
                    res.Detalhe.Add(d + ": " + fam + " / " + (tipoAchado ?? "?"));
                }
                // A type is set only when exactly one discipline matched and its type resolved;
                // zero or several disciplines mark the result as varying.
                if (aSeparar.Count == 1 && aSeparar[0].Value != null) { res.Tipo = aSeparar[0].Value; return res; }
                res.Tipo = null; res.Varia = true;
                return res;
            }
            List<KeyValuePair<string, int>> contagem = new List<KeyValuePair<string, int>>();
            List<KeyValuePair<string, string>> achados = new List<KeyValuePair<string, string>>();
            foreach (string item in ItensDoMapeamento(tipos))
            {
                int casa = pega(item);
                bool bateSis = casa == 1;
                bool bateFam = casa == 2;
                if (!bateSis && !bateFam) continue;
                res.Casados++;
                string itemSis = bateSis ? item : "";
                string itemFam = bateSis ? "" : item;
                // The discipline comes from the item name alone and falls back to Esgoto.
                string disc = IdentificarDisciplina("", itemSis.Length > 0 ? itemSis : itemFam);
                string itemRef;
                string tipoAchado = TipoDoMapeamento(tipos, estado.ModoFamilia, itemSis, itemFam, disc, "", label, out itemRef);
                string familiaResolvida;
                bool tipoAusente = false;
                if (!string.IsNullOrEmpty(tipoAchado))
                {
                    string famPropria = null;
                    // Family precedence: the item's own family-suffix entry if that family has the
                    // type, then selFam, else an empty family flagged as missing the type. _Tem
                    // accepts any type when there is no type list provider.
                    if (!string.IsNullOrEmpty(itemRef)) tipos.TryGetValue(itemRef + SUF_FAMILIA, out famPropria);
                    if (!string.IsNullOrEmpty(famPropria) && _Tem(tiposFam, famPropria, tipoAchado))
                    { familiaResolvida = famPropria; res.ComFamiliaDoItem++; }
                    else if (_Tem(tiposFam, selFam, tipoAchado)) familiaResolvida = selFam;
                    else { familiaResolvida = ""; tipoAusente = true; }
                }
                else
                {
                    // With no mapped type, the mapping itself is read as discipline templates,
                    // with {sentido} filled from label, inside selFam.
                    familiaResolvida = selFam;
                    tipoAchado = _TipoModoA(disc, label, tipos, tiposFam != null ? tiposFam(selFam) : null, tiposFam != null);
                }
                // Identical outcomes share a key. A null type concatenates as empty and is turned
                // back into null when the key is split.
                string chave = familiaResolvida + "\n" + tipoAchado + "\n" + (tipoAusente ? "1" : "0");
                int idx = contagem.FindIndex(p => p.Key == chave);
                if (idx < 0) contagem.Add(new KeyValuePair<string, int>(chave, 1));
                else { KeyValuePair<string, int> atual = contagem[idx]; contagem[idx] = new KeyValuePair<string, int>(chave, atual.Value + 1); }
                achados.Add(new KeyValuePair<string, string>(chave, item + ": " + (tipoAusente ? "(tipo ausente) " + tipoAchado : familiaResolvida + " / " + (tipoAchado ?? "?"))));
            }
            if (contagem.Count == 0)
            {
                res.Familia = selFam; res.Tipo = null; res.Varia = true;
                return res;
            }
            // Strict ">" keeps the first one seen on a tie; with counts A:2 and B:2, A wins.
            KeyValuePair<string, int> melhor = contagem[0];
            foreach (KeyValuePair<string, int> reg in contagem) if (reg.Value > melhor.Value) melhor = reg;
            // Detail lists the dissenting items first, then those that agree with the winner.
            foreach (KeyValuePair<string, string> a in achados) if (a.Key != melhor.Key) res.Detalhe.Add(a.Value);
            foreach (KeyValuePair<string, string> a in achados) if (a.Key == melhor.Key) res.Detalhe.Add(a.Value);
            string[] partes = melhor.Key.Split('\n');
            res.Familia = partes[0];
            res.Tipo = partes[1].Length > 0 ? partes[1] : null;
            res.TipoAusente = partes[2] == "1";
            // Varies whenever more than one distinct outcome was counted.
            res.Varia = contagem.Count > 1;
            return res;
        }

        /// <summary>
        /// Evaluates the rule tree against a synthetic pipe context. A system name fills Sistema;
        /// any other name fills both Familia and Tipo. Evaluation exceptions count as no match.
        /// </summary>
        private static bool _Casa(RegraSigla regra, string nome, bool comoSistema)
        {
            if (regra == null || regra.Raiz == null || string.IsNullOrEmpty(nome)) return false;
            ContextoConexao ctx = new ContextoConexao
            {
                Sistema = comoSistema ? nome : "",
                Familia = comoSistema ? "" : nome,
                Tipo = comoSistema ? "" : nome,
                Categoria = "Tubos"
            };
            try { return RegrasEnumeracao.Avaliar(regra.Raiz, ctx, 0); }
            catch { return false; }
        }

        /// <summary>
        /// Walks down to leaf nodes. It records rules on material name as "segmento" and on custom
        /// parameters as "parâmetro", each once.
        /// </summary>
        private static void _CamposForaDaTela(No no, List<string> saida)
        {
            if (no == null) return;
            if (no.Filhos != null && no.Filhos.Count > 0)
            {
                foreach (No f in no.Filhos) _CamposForaDaTela(f, saida);
                return;
            }
            string r = null;
            if (no.Campo == CampoRegra.NomeMaterial) r = "segmento";
            else if (no.Campo == CampoRegra.ParametroCustom) r = "parâmetro";
            if (r != null && !saida.Contains(r)) saida.Add(r);
        }

        /// <summary>
        /// With no provider every type counts as present. An empty family or a provider exception
        /// counts as absent.
        /// </summary>
        private static bool _Tem(Func<string, IList<string>> tiposDe, string familia, string tipo)
        {
            if (tiposDe == null) return true;
            if (string.IsNullOrEmpty(familia)) return false;
            IList<string> tps = null;
            try { tps = tiposDe(familia); }
            catch { }
            return tps != null && tps.Contains(tipo);
        }

        /// <summary>
        /// Picks the discipline template, else the Esgoto template, else "". It replaces {sentido}
        /// with label, so "Pluvial" with "Sobe" gives "Coluna - Pluvial - Sobe".
        /// </summary>
        private static string _TipoModoA(string disc, string label,
            IDictionary<string, string> tiposEfetivos, IList<string> tiposDaFamilia, bool sabeTipos)
        {
            string modelo;
            if (tiposEfetivos == null || !tiposEfetivos.TryGetValue(disc ?? "", out modelo))
                if (tiposEfetivos == null || !tiposEfetivos.TryGetValue(DISCIPLINA_PADRAO, out modelo))
                    modelo = "";
            string nome = (modelo ?? "").Replace("{sentido}", label);
            // Without a type list provider the template name is returned unchecked, or null when
            // it is empty.
            if (!sabeTipos) return nome.Length > 0 ? nome : null;
            if (tiposDaFamilia == null) return null;
            if (nome.Length > 0 && tiposDaFamilia.Contains(nome)) return nome;
            string chave;
            // Fallback: the first family type whose lowercase name contains both the discipline
            // keyword and the label, for example "pluvial" and "sobe". Unknown disciplines use
            // their own lowercase name.
            if (!PALAVRA_DISCIPLINA.TryGetValue(disc ?? "", out chave)) chave = (disc ?? "").ToLower();
            string lab = (label ?? "").ToLower();
            foreach (string t in tiposDaFamilia)
            {
                string nt = (t ?? "").ToLower();
                if (nt.Contains(chave) && nt.Contains(lab)) return t;
            }
            return null;
        }
        /// <summary>
        /// Keys are the discipline names IdentificarDisciplina returns.
        /// </summary>
        public static readonly IDictionary<string, string> TiposModoA =
            new Dictionary<string, string>
            {
                { "Ventilacao", "Coluna - Ventilacao - {sentido}" },
                { "Pluvial", "Coluna - Pluvial - {sentido}" },
                { "Esgoto", "Coluna - Esgoto - {sentido}" },
                { "Agua Quente", "Coluna - Agua Quente - {sentido}" },
                { "Agua Fria", "Coluna - Agua Fria - {sentido}" },
            };
        private static readonly string[] NOMES_DISCIPLINA =
            { "Água Fria", "Água Quente", "Esgoto", "Pluvial", "Ventilação" };
        private static readonly Dictionary<string, string> PALAVRA_DISCIPLINA = new Dictionary<string, string>
        {
            { "Ventilacao", "ventila" }, { "Pluvial", "pluvial" }, { "Esgoto", "esgoto" },
            { "Agua Quente", "quente" }, { "Agua Fria", "fria" },
        };
        /// <summary>
        /// Order decides ties in DisciplinaPorTexto. Keywords are matched against lowercase,
        /// accent-stripped text. "agua " and "af " match only when followed by a space.
        /// </summary>
        private static readonly KeyValuePair<string, string[]>[] _kwDisciplinaTexto = new KeyValuePair<string, string[]>[]
        {
            new KeyValuePair<string, string[]>("Agua Quente", new[] { "quente", "recirc", "aq" }),
            new KeyValuePair<string, string[]>("Ventilacao", new[] { "ventila", "ventilac" }),
            new KeyValuePair<string, string[]>("Pluvial", new[] { "pluvial", "chuva", "agp" }),
            new KeyValuePair<string, string[]>("Gordura", new[] { "gordura" }),
            new KeyValuePair<string, string[]>("Espuma", new[] { "espuma" }),
            new KeyValuePair<string, string[]>("Incendio", new[] { "incend", "hidrant", "sprinkler" }),
            new KeyValuePair<string, string[]>("Irrigacao", new[] { "irriga" }),
            new KeyValuePair<string, string[]>("Esgoto", new[] { "esgoto", "sanit" }),
            new KeyValuePair<string, string[]>("Agua Fria", new[] { "fria", "frio", "abastec", "agua ", "af " }),
        };
    }
}
