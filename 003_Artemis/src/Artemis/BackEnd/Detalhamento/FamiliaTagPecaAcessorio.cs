/*
 * Works out which Revit tag family symbols to use when tagging elements of a given category. Tag
 * families are first collected from the document and filtered by tag category. A single principal
 * symbol is then chosen through the mode returned by TagConexaoPadrao. ResolverPorRegra builds a
 * TagsPorRegra from the sigla rule table, and SimboloPorRegra then looks up each element in it.
 * FamiliasQueLancam gathers the distinct families that will place tags, and Ativar activates
 * inactive symbols inside one transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Artemis.Shared;
using Artemis.FrontEnd.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Result of ResolverPorRegra: the loaded rule table, the symbols each rule resolved to,
    /// warnings, and the inactive symbols that need activating before tags are placed.
    /// </summary>
    public sealed class TagsPorRegra
    {
        /// <summary>
        /// SimboloPorRegra resolves elements against this same table, so its rules must be the ones
        /// that filled PorChave.
        /// </summary>
        public TabelaSiglas Tabela;

        /// <summary>
        /// Keys come from Chave(family, type) and are compared ignoring case. A rule gets an entry
        /// only if its family was found and yielded a symbol.
        /// </summary>
        public Dictionary<string, FamilySymbol> PorChave = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
        public List<string> Avisos = new List<string>();
        /// <summary>
        /// Inactive symbols met while resolving, each listed once; these can be passed to Ativar.
        /// </summary>
        public List<FamilySymbol> AAtivar = new List<FamilySymbol>();

        /// <summary>
        /// Holds only the first rule or exception family that was missing from the family
        /// dictionary; later missing families are not recorded here.
        /// </summary>
        public string FamiliaAusente;

        /// <summary>
        /// Label ("regra '...'" or "excecao '...'") of the entry that produced FamiliaAusente.
        /// </summary>
        public string RotuloAusente;

        /// <summary>
        /// First factory-extra family found missing; the tag fields of its rule are blanked in
        /// Tabela.
        /// </summary>
        public string ExtraDeFabricaAusente;
        /// <summary>
        /// When false, SimboloPorRegra returns null without consulting the table.
        /// </summary>
        public bool Tem { get { return PorChave.Count > 0; } }
    }

    public static class FamiliaTagPecaAcessorio
    {
        /// <summary>
        /// Maps family name to family for families whose category id is in categoriasDeTag. Names
        /// ignore case, so if two names differ only by case, the later one wins. A family whose
        /// category cannot be read is skipped. A null argument gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, Family> FamiliasDeTag(IEnumerable<Family> todas, IList<long> categoriasDeTag)
        {
            var nome = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
            if (todas == null || categoriasDeTag == null) return nome;
            foreach (Family f in todas)
            {
                try
                {
                    if (categoriasDeTag.Contains(f.FamilyCategoryId.ValorId())) nome[f.Name] = f;
                }
                catch { }
            }
            return nome;
        }

        /// <summary>
        /// Same as the overload above, except inclusion is decided by
        /// TagMulticategoria.EntraNoMotor, which also receives the family name and the requested
        /// multicategory names.
        /// </summary>
        public static Dictionary<string, Family> FamiliasDeTag(
            IEnumerable<Family> todas, IList<long> categoriasDeTag, IEnumerable<string> multicategoriaPedidas)
        {
            var nome = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
            if (todas == null || categoriasDeTag == null) return nome;
            var pedidas = multicategoriaPedidas != null
                ? new List<string>(multicategoriaPedidas) : new List<string>();
            foreach (Family f in todas)
            {
                try
                {
                    if (TagMulticategoria.EntraNoMotor(f.FamilyCategoryId.ValorId(), categoriasDeTag, f.Name, pedidas))
                        nome[f.Name] = f;
                }
                catch { }
            }
            return nome;
        }

        /// <summary>
        /// Returns the names in this order: the configured family, the effective default family,
        /// the tag family of each active rule that has a tag, the exception's tag family, then the
        /// extras. Names are trimmed and blanks dropped; duplicates are kept. If the default lookup
        /// or the table load fails, only those entries are skipped.
        /// </summary>
        public static List<string> NomesPedidos(
            CategoriaTagRaltaTix cat, string cfgFamilia, IEnumerable<string> extras)
        {
            var pedidos = new List<string>();

            System.Action<string> add = s => { if (!string.IsNullOrWhiteSpace(s)) pedidos.Add(s.Trim()); };

            add(cfgFamilia);
            try { add(TagConexaoPadrao.FamiliaEfetiva(cat, cfgFamilia)); } catch { }
            try
            {
                TabelaSiglas tab = RegrasSigla.Carregar(GravacaoTagPecaAcessorio.CategoriaDaSigla(cat));
                if (tab != null && tab.Regras != null)
                    foreach (RegraSigla r in tab.Regras)
                        if (r != null && r.Ativa && r.TemTag) add(r.TagFamilia);
                if (tab != null && tab.Excecao != null) add(tab.Excecao.TagFamilia);
            }
            catch { }
            if (extras != null)
                foreach (string s in extras) add(s);

            return pedidos;
        }

        /// <summary>
        /// Tries the preferences in order and returns the first symbol whose type name matches
        /// exactly (case-sensitive); otherwise returns the family's first symbol. Example: types A
        /// and B with preferences ["", "B"] returns B, while ["C"] returns A. If reading the symbol
        /// ids fails, the symbols gathered so far are still used.
        /// </summary>
        public static FamilySymbol SimboloDaFamilia(Document doc, Family fam, IList<string> tiposPreferidos)
        {
            if (doc == null || fam == null) return null;
            FamilySymbol primeiro = null;
            var tipos = new List<FamilySymbol>();
            try
            {
                foreach (ElementId id in fam.GetFamilySymbolIds())
                {
                    FamilySymbol s = doc.GetElement(id) as FamilySymbol;
                    if (s != null) { if (primeiro == null) primeiro = s; tipos.Add(s); }
                }
            }
            catch { }
            if (tiposPreferidos != null)
                foreach (string pref in tiposPreferidos)
                {
                    if (string.IsNullOrEmpty(pref)) continue;
                    foreach (FamilySymbol s in tipos)
                        if (_NomeDoTipo(s) == pref) return s;
                }
            return primeiro;
        }

        /// <summary>
        /// Uses SYMBOL_NAME_PARAM, falls back to Name, then to ""; any exception also gives "".
        /// </summary>
        private static string _NomeDoTipo(FamilySymbol s)
        {
            try
            {
                Parameter p = s.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                string v = p != null ? p.AsString() : null;
                return v ?? (s.Name ?? "");
            }
            catch { return ""; }
        }

        /// <summary>
        /// EscolherFamiliaDaTag receives the available family names and returns a mode plus an
        /// index into that same list, so nomes[escolhido] maps back to the dictionary. Padrao and
        /// FamiliaArtemis use the family at that index, Customizada uses the legacy search, and any
        /// other mode returns null.
        /// </summary>
        public static FamilySymbol ResolverPrincipal(
            Document doc, CategoriaTagRaltaTix cat,
            Dictionary<string, Family> fams, string cfgFamilia,
            IList<string> tiposPreferidos, IList<string> fallbackLegado,
            out EscolhaFamiliaTagConexao modo)
        {
            List<string> nomes = new List<string>(fams != null ? fams.Keys : new string[0]);
            int escolhido;
            modo = TagConexaoPadrao.EscolherFamiliaDaTag(cat, nomes, cfgFamilia, out escolhido);

            switch (modo)
            {
                case EscolhaFamiliaTagConexao.Padrao:
                case EscolhaFamiliaTagConexao.FamiliaArtemis:
                    // An index outside the list means the chosen family is not available.
                    if (escolhido < 0 || escolhido >= nomes.Count) return null;
                    return SimboloDaFamilia(doc, fams[nomes[escolhido]], tiposPreferidos);
                case EscolhaFamiliaTagConexao.Customizada:
                    return _CaminhoLegado(doc, fams, tiposPreferidos, fallbackLegado);
                default:

                    return null;
            }
        }

        /// <summary>
        /// Search order: each fallbackLegado name present in fams that has a preferred type; then
        /// any family in fams that has a preferred type, in dictionary order; finally the first
        /// symbol of the first legacy family found, or of the first family in fams.
        /// </summary>
        private static FamilySymbol _CaminhoLegado(
            Document doc, Dictionary<string, Family> fams,
            IList<string> tiposPreferidos, IList<string> fallbackLegado)
        {
            if (fams == null || fams.Count == 0) return null;
            Family alvo = null;
            if (fallbackLegado != null)
            {
                foreach (string nome in fallbackLegado)
                {
                    Family f;
                    if (nome == null || !fams.TryGetValue(nome, out f)) continue;
                    if (alvo == null) alvo = f;
                    FamilySymbol s = _SoPreferido(doc, f, tiposPreferidos);
                    if (s != null) return s;
                }
            }

            foreach (Family f in fams.Values)
            {
                FamilySymbol s = _SoPreferido(doc, f, tiposPreferidos);
                if (s != null) return s;
            }
            // fams was checked to be non-empty at the start, so First cannot throw here.
            Family qualquer = alvo ?? System.Linq.Enumerable.First(fams.Values);
            return SimboloDaFamilia(doc, qualquer, null);
        }

        /// <summary>
        /// Unlike SimboloDaFamilia, returns null when no preferred type matches, which lets the
        /// caller move on to the next family. Preference order outranks the family's symbol order.
        /// </summary>
        private static FamilySymbol _SoPreferido(Document doc, Family f, IList<string> tiposPreferidos)
        {
            if (tiposPreferidos == null) return null;
            try
            {
                foreach (string pref in tiposPreferidos)
                {
                    if (string.IsNullOrEmpty(pref)) continue;
                    foreach (ElementId id in f.GetFamilySymbolIds())
                    {
                        FamilySymbol s = doc.GetElement(id) as FamilySymbol;
                        if (s != null && _NomeDoTipo(s) == pref) return s;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds a log line describing the choice. A null symbol leaves the family and type empty.
        /// </summary>
        public static string LinhaEscolha(
            CategoriaTagRaltaTix cat, EscolhaFamiliaTagConexao modo, FamilySymbol s,
            string chaveCfg, string valorCfg)
        {
            string fam = "", tipo = "";
            try
            {
                if (s != null)
                {
                    fam = s.FamilyName ?? "";
                    tipo = s.Name ?? "";
                }
            }
            catch { }
            return "[escolha] tag de " + cat.ToString() + ": modo=" + modo.ToString()
                 + " familia='" + fam + "' tipo='" + tipo + "'"
                 + " (" + chaveCfg + "='" + valorCfg + "', padrao RaltaTix='"
                 + TagConexaoPadrao.NomeFamiliaPadrao(cat) + "')";
        }

        /// <summary>
        /// Example: Chave(" TagX ", null) gives "TagX|". Trimming both parts lets keys built from
        /// rules match keys built from resolution results.
        /// </summary>
        public static string Chave(string familia, string tipo)
        {
            return (familia ?? "").Trim() + "|" + (tipo ?? "").Trim();
        }

        /// <summary>
        /// Loads the category's rule table; if it is unreadable, returns with a warning and no rule
        /// symbols. Otherwise it resolves each distinct family/type named by the active rules and
        /// the exception, recording missing families, symbols without a type and type fallbacks.
        /// </summary>
        public static TagsPorRegra ResolverPorRegra(
            Document doc, CategoriaTagRaltaTix cat,
            Dictionary<string, Family> fams, IList<string> tiposPreferidos)
        {
            var res = new TagsPorRegra();
            try { res.Tabela = RegrasSigla.Carregar(GravacaoTagPecaAcessorio.CategoriaDaSigla(cat)); }
            catch (Exception ex)
            {
                res.Avisos.Add("tabela de siglas ilegivel (" + ex.GetType().Name + "): so a tag principal");
                return res;
            }
            if (res.Tabela == null) return res;

            // Only for PecaAcessorio: for a factory-extra family missing from fams, this warns and
            // blanks the rule's tag fields in the loaded table itself, so later resolution against
            // res.Tabela sees the change.
            if (cat == CategoriaTagRaltaTix.PecaAcessorio && res.Tabela.Regras != null)
                foreach (RegraSigla r in res.Tabela.Regras)
                {
                    if (r == null || !r.Ativa || !r.TemTag) continue;
                    string fam0 = (r.TagFamilia ?? "").Trim();
                    if (!TagConexaoPadrao.EhFamiliaExtraDeFabrica(fam0)) continue;
                    if (fams != null && fams.ContainsKey(fam0)) continue;
                    if (res.ExtraDeFabricaAusente == null) res.ExtraDeFabricaAusente = fam0;
                    res.Avisos.Add("regra '" + r.Rotulo + "': familia de fabrica '" + fam0
                        + "' fora do projeto e o preparo nao a carregou (falta o .rfa em "

                        + "%APPDATA%\\Artemis\\Familias - reinstale o RaltaTix) - linha "
                        + "PULADA: as pecas dela seguem para a proxima regra com tag ou a principal");
                    r.TagFamilia = ""; r.TagTipo = ""; r.TagFamiliaSobe = ""; r.TagFamiliaDesce = "";
                }
            // Label plus (family, type) for each active rule that has a tag, followed by the
            // exception if it names a family.
            var lista = new List<KeyValuePair<string, string[]>>();
            if (res.Tabela.Regras != null)
                foreach (RegraSigla r in res.Tabela.Regras)
                    if (r != null && r.Ativa && r.TemTag)
                        lista.Add(new KeyValuePair<string, string[]>(
                            "regra '" + r.Rotulo + "'", new string[] { r.TagFamilia, r.TagTipo }));
            if (res.Tabela.Excecao != null && !string.IsNullOrWhiteSpace(res.Tabela.Excecao.TagFamilia))
                lista.Add(new KeyValuePair<string, string[]>(
                    "excecao '" + res.Tabela.Excecao.Rotulo + "'",
                    new string[] { res.Tabela.Excecao.TagFamilia, res.Tabela.Excecao.TagTipo }));

            foreach (KeyValuePair<string, string[]> item in lista)
            {
                string fam = (item.Value[0] ?? "").Trim();
                string tipo = (item.Value[1] ?? "").Trim();
                string ch = Chave(fam, tipo);
                // Rules that share a family and type share one symbol; the first resolution is
                // kept.
                if (res.PorChave.ContainsKey(ch)) continue;
                Family f;
                // Only the first missing family is recorded; its rule gets no entry.
                if (fams == null || !fams.TryGetValue(fam, out f))
                {
                    if (res.FamiliaAusente == null) { res.FamiliaAusente = fam; res.RotuloAusente = item.Key; }
                    continue;
                }
                // The rule's own type is tried before the caller's general preferences.
                var pref = new List<string>();
                if (tipo.Length > 0) pref.Add(tipo);
                if (tiposPreferidos != null) pref.AddRange(tiposPreferidos);
                FamilySymbol sym = SimboloDaFamilia(doc, f, pref);
                if (sym == null)
                {
                    res.Avisos.Add(item.Key + ": familia '" + fam + "' sem tipo - elementos dela recebem a principal");
                    continue;
                }
                // SimboloDaFamilia fell back to another type, so the warning reports the name
                // actually used; both the parameter name and Name are checked.
                if (tipo.Length > 0 && _NomeDoTipo(sym) != tipo && sym.Name != tipo)
                    res.Avisos.Add(item.Key + ": tipo '" + tipo + "' nao existe em '" + fam + "' - usado '" + _NomeDoTipo(sym) + "'");
                res.PorChave[ch] = sym;
                // Reading IsActive may throw, in which case the symbol is simply not queued.
                try { if (!sym.IsActive && !res.AAtivar.Contains(sym)) res.AAtivar.Add(sym); } catch { }
            }
            return res;
        }

        /// <summary>
        /// Resolves the element's context against the table and maps the returned family/type
        /// through Chave into PorChave. The result is cached by element id even when null, so a
        /// later call returns the cached null without resolving again. Exceptions give null.
        /// </summary>
        public static FamilySymbol SimboloPorRegra(
            Document doc, TagsPorRegra t, Element el, Dictionary<long, FamilySymbol> cache)
        {
            if (t == null || !t.Tem || el == null) return null;
            long id = el.Id.ValorId();
            FamilySymbol sym;
            if (cache != null && cache.TryGetValue(id, out sym)) return sym;
            sym = null;
            try
            {
                ResultadoSigla res = RegrasSigla.Resolver(t.Tabela,
                    GravacaoTagPecaAcessorio.ContextoDaPeca(doc, el));
                if (res != null && !string.IsNullOrWhiteSpace(res.TagFamilia))
                    t.PorChave.TryGetValue(Chave(res.TagFamilia, res.TagTipo), out sym);
            }
            catch { sym = null; }
            if (cache != null) cache[id] = sym;
            return sym;
        }

        /// <summary>
        /// Returns distinct families by id, in this order: the principal's family, the rule
        /// symbols' families, then the legacy families. Null or unreadable families are skipped.
        /// </summary>
        public static List<Family> FamiliasQueLancam(
            FamilySymbol principal, TagsPorRegra regras, IEnumerable<Family> legadas)
        {
            var ids = new HashSet<long>();
            var res = new List<Family>();
            System.Action<Family> add = f =>
            {
                if (f == null) return;
                try { if (ids.Add(f.Id.ValorId())) res.Add(f); } catch { }
            };
            try { if (principal != null) add(principal.Family); } catch { }
            if (regras != null)
                foreach (FamilySymbol s in regras.PorChave.Values)
                    try { add(s.Family); } catch { }
            if (legadas != null)
                foreach (Family f in legadas) add(f);
            return res;
        }

        /// <summary>
        /// Activates the inactive symbols in one transaction named nomeTransacao and returns how
        /// many were activated. A symbol that fails is skipped and not counted. If Start or Commit
        /// throws, the transaction is rolled back and 0 is returned. No transaction is opened when
        /// nothing is pending or doc is null.
        /// </summary>
        public static int Ativar(Document doc, IEnumerable<FamilySymbol> simbolos, string nomeTransacao)
        {
            var pendentes = new List<FamilySymbol>();
            if (simbolos != null)
                foreach (FamilySymbol s in simbolos)
                {
                    try { if (s != null && !s.IsActive) pendentes.Add(s); }
                    catch { }
                }
            if (pendentes.Count == 0 || doc == null) return 0;

            int feitos = 0;
            using (var tx = new Transaction(doc, nomeTransacao))
            {
                try
                {
                    tx.Start();
                    // IsActive is checked again because the same symbol may appear twice in
                    // pendentes; once the first copy is activated, the second is skipped and not
                    // counted.
                    foreach (FamilySymbol s in pendentes)
                        try { if (!s.IsActive) { s.Activate(); feitos++; } }
                        catch { }
                    tx.Commit();
                }
                catch
                {
                    try { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); }
                    catch { }
                    feitos = 0;
                }
            }
            return feitos;
        }
    }
}
