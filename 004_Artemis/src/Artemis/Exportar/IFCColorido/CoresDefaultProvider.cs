using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.Exportar.IFCColorido
{
    /* Define as cores default dos tipos de tubo no IFC exportado.
       Cadeia de resolução (em ordem):
         1. Vista ativa: override do elemento ou dos filtros da vista (amostra do tubo).
         2. LineColor do MEPSystemType (só em ResolverCorDoTubo).
         3. Palavras-chave das Preferencias (ArtemisConfig.Sis*) -> cor da sigla.
         4. Sigla detectada no nome (AF, AQ, EG, PL, CV, RC, ES, DR) + hardcode.
         5. Palavras-chave em PT-BR (água fria, esgoto, gordura/gordur, condensado, etc.).
         6. Cinza 50% (128,128,128).
       ResolverCor, ResolverCorDoTubo, ResolverCorPorTipo e ResolverCorPorSegmento nunca retornam null. */
    public static class CoresDefaultProvider
    {
        /// <summary>
        /// Keys are matched case-insensitively, so "af" or "Af" in a name finds the same entry. The
        /// keyword table and the Preferencias step both reuse these colours.
        /// </summary>
        private static readonly Dictionary<string, Autodesk.Revit.DB.Color> HARDCODED =
            new Dictionary<string, Autodesk.Revit.DB.Color>(StringComparer.OrdinalIgnoreCase)
            {
                { "AF", new Autodesk.Revit.DB.Color(0x20, 0x80, 0xC8) },
                { "AQ", new Autodesk.Revit.DB.Color(0xC8, 0x40, 0x20) },
                { "EG", new Autodesk.Revit.DB.Color(0xB0, 0x60, 0x18) },
                { "PL", new Autodesk.Revit.DB.Color(0x30, 0x90, 0xA0) },
                { "CV", new Autodesk.Revit.DB.Color(0x80, 0x80, 0x80) },
                { "RC", new Autodesk.Revit.DB.Color(0xC8, 0x90, 0x20) },
                { "ES", new Autodesk.Revit.DB.Color(0x80, 0x60, 0x40) },
                { "DR", new Autodesk.Revit.DB.Color(0x40, 0x80, 0x40) }
            };

        /// <summary>
        /// This is the final fallback. It has the same RGB as "CV", so the colour alone does not
        /// show whether a CV system matched or nothing matched.
        /// </summary>
        private static readonly Autodesk.Revit.DB.Color DEFAULT_COLOR = new Autodesk.Revit.DB.Color(0x80, 0x80, 0x80);

        /* Keywords em PT-BR detectadas via Contains no nome do sistema (case-insensitive).
           A ordem importa: entradas mais específicas (ex.: "agua fria") antes das genéricas. */
        private static readonly (string keyword, Autodesk.Revit.DB.Color cor)[] NOMES_PT =
        {
            ("agua fria",           new Autodesk.Revit.DB.Color(0x20, 0x80, 0xC8)),
            ("agua gelada",         new Autodesk.Revit.DB.Color(0x00, 0xB0, 0xE0)),
            ("agua quente",         new Autodesk.Revit.DB.Color(0xC8, 0x40, 0x20)),
            ("recircul",            new Autodesk.Revit.DB.Color(0xC8, 0x90, 0x20)),
            ("pluvial",             new Autodesk.Revit.DB.Color(0x30, 0x90, 0xA0)),
            ("esgoto",              new Autodesk.Revit.DB.Color(0x80, 0x60, 0x40)),
            ("gordur",              new Autodesk.Revit.DB.Color(0xA0, 0x70, 0x30)),
            ("ventil",              new Autodesk.Revit.DB.Color(0xA0, 0xA0, 0xA0)),
            ("condens",             new Autodesk.Revit.DB.Color(0x60, 0x80, 0xC0)),
            ("dren",                new Autodesk.Revit.DB.Color(0x40, 0x80, 0x40)),
            ("irrig",               new Autodesk.Revit.DB.Color(0x60, 0xC0, 0x40)),
            ("reuso",               new Autodesk.Revit.DB.Color(0x20, 0xA0, 0x80)),
            ("combate",             new Autodesk.Revit.DB.Color(0xE0, 0x20, 0x20)),
            ("incendio",            new Autodesk.Revit.DB.Color(0xE0, 0x20, 0x20)),
            ("gas",                 new Autodesk.Revit.DB.Color(0xF0, 0xB0, 0x00)),
            ("valvula",             new Autodesk.Revit.DB.Color(0x80, 0x80, 0xA0))
        };

        /* Resolve cor nomeando sistema. Consulta vista + chaves + hardcodes + fallback.
           amostraTuboId: elemento que pertence ao sistema (opcional, melhora lookup na vista). */
        public static Autodesk.Revit.DB.Color ResolverCor(
            Document doc,
            View vistaAtiva,
            string nomeSistema,
            string classificacao,
            ElementId systemTypeId,
            ElementId amostraTuboId)
        {
            /* 1. Vista ativa (override por elemento ou categoria/filtro) */
            Autodesk.Revit.DB.Color cVista = _TentarCorDaVista(doc, vistaAtiva, amostraTuboId);
            // A view override beats every name-based rule, so the export looks like the drawing.
            // It only applies when a sample element id is given.
            if(cVista != null) return cVista;

            /* 2. Palavras-chave das Preferencias (classificacao + nome) */
            Autodesk.Revit.DB.Color cPref = _TentarCorPorPreferencias(classificacao, nomeSistema);
            // The Preferencias keywords run before the built-in abbreviations, so a user keyword
            // can pull a name into a different abbreviation's colour.
            if(cPref != null) return cPref;

            /* 3. Sigla + hardcode */
            string sigla = _ExtrairSigla(nomeSistema, classificacao);
            // The abbreviation must stand apart from other letters in the name. When it does, it
            // runs before the Portuguese keywords and shadows them.
            if(sigla != null && HARDCODED.ContainsKey(sigla)) return HARDCODED[sigla];

            /* 4. Palavras-chave PT-BR */
            Autodesk.Revit.DB.Color cKw = _TentarPorKeywordPT(nomeSistema, classificacao);
            if(cKw != null) return cKw;

            /* 5. fallback */
            return DEFAULT_COLOR;
        }

        /* Tubo - cadeia completa de cor (vista -> LineColor do tipo de sistema -> Preferencias -> sigla -> palavra-chave -> cinza).
           `fonte` descreve de onde veio a cor. */
        public static Autodesk.Revit.DB.Color ResolverCorDoTubo(
            Document doc,
            View vistaAtiva,
            Element tubo,
            out string fonte)
        {
            // This is set before any early return, so a null doc or pipe still reports "cinza". If
            // no rule matches, the final return also leaves it as "cinza".
            fonte = "cinza";
            if(doc == null || tubo == null) return DEFAULT_COLOR;

            /* Extrai nomes do tubo */
            string nomeSis = null;
            string classif = null;
            MEPSystemType st = null;
            // Parameter reads that fail are swallowed. The chain then carries on with whatever
            // names were read so far, possibly all null.
            try
            {
                Parameter pST = tubo.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                ElementId stId = pST != null ? pST.AsElementId() : null;
                if(stId != null && stId != ElementId.InvalidElementId) st = doc.GetElement(stId) as MEPSystemType;
                if(st != null) nomeSis = st.Name;
                Parameter pC = tubo.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                if(pC != null) classif = pC.AsString();
                // The pipe's own system name is used only when the system type gave no name.
                if(string.IsNullOrEmpty(nomeSis))
                {
                    Parameter pN = tubo.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
                    if(pN != null) nomeSis = pN.AsString();
                }
            }
            catch{}

            // The pipe itself is the sample, so its element override and the view filters it
            // passes win over the type's LineColor.
            var cVista = _TentarCorDaVista(doc, vistaAtiva, tubo.Id);
            if(cVista != null) { fonte = "vista ativa"; return cVista; }

            /* 1. LineColor do tipo de sistema (fidelidade ao desenho) */
            try
            {
                if(st != null)
                {
                    var lc = st.LineColor;
                    // Black (0,0,0) is treated as "not set", so a black LineColor falls through to
                    // the name rules instead of colouring the pipe black.
                    if(lc != null && lc.IsValid && !_EhPretoOuZero(lc))
                    {
                        fonte = "tipo de sistema '" + nomeSis + "'";
                        return lc;
                    }
                }
            }
            catch{}

            /* 2. Palavras-chave das Preferencias */
            var cPref = _TentarCorPorPreferencias(classif, nomeSis);
            if(cPref != null) { fonte = "Preferencias"; return cPref; }

            /* 3+4. Sigla + hardcode + palavra-chave */
            string sigla = _ExtrairSigla(nomeSis, classif);
            if(sigla != null && HARDCODED.ContainsKey(sigla)) { fonte = "sigla " + sigla; return HARDCODED[sigla]; }
            var cKw = _TentarPorKeywordPT(nomeSis, classif);
            if(cKw != null) { fonte = "palavra-chave"; return cKw; }
            return DEFAULT_COLOR;
        }

        /* Palavra-chave PT-BR: busca por substring (sem acentos, minúsculas) em cada texto. */
        private static Autodesk.Revit.DB.Color _TentarPorKeywordPT(params string[] textos)
        {
            foreach(var t in textos)
            {
                if(string.IsNullOrEmpty(t)) continue;
                // Accents are stripped and the text lowercased so "Água Fria" matches the
                // accent-free keyword "agua fria". Each text is tried in full against the table
                // before the next text; the first keyword hit in table order wins.
                var tLower = _RemoverAcentos(t).ToLowerInvariant();
                foreach(var kw in NOMES_PT)
                {
                    if(tLower.Contains(kw.keyword)) return kw.cor;
                }
            }
            return null;
        }

        private static string _RemoverAcentos(string s)
        {
            // Null and empty strings are returned unchanged, so callers may pass either.
            if(string.IsNullOrEmpty(s)) return s;
            // FormD splits accented letters into a base letter plus combining marks. Dropping the
            // NonSpacingMark characters removes the accents, and FormC recomposes what is left.
            string n = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(n.Length);
            foreach(char c in n)
            {
                if(CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /* Tipo: vista -> sigla -> palavra-chave -> cinza, a partir de `nomeTipo`. */
        public static Autodesk.Revit.DB.Color ResolverCorPorTipo(Document doc, View vistaAtiva, string nomeTipo, ElementId amostraTuboId)
        {
            var cVista = _TentarCorDaVista(doc, vistaAtiva, amostraTuboId);
            if(cVista != null) return cVista;
            // The same name is passed twice only to fill both slots of _ExtrairSigla; only one
            // text is actually checked.
            string sigla = _ExtrairSigla(nomeTipo, nomeTipo);
            if(sigla != null && HARDCODED.ContainsKey(sigla)) return HARDCODED[sigla];
            var cKw = _TentarPorKeywordPT(nomeTipo);
            if(cKw != null) return cKw;
            return DEFAULT_COLOR;
        }

        /* Segmento: vista -> sigla -> palavra-chave; quando nada dá match usa a cor do material
           do segmento (cópia) e, sem ela, o cinza. */
        public static Autodesk.Revit.DB.Color ResolverCorPorSegmento(Document doc, View vistaAtiva, string nomeSegmento, Autodesk.Revit.DB.Color corMaterialSegmento, ElementId amostraTuboId)
        {
            var cVista = _TentarCorDaVista(doc, vistaAtiva, amostraTuboId);
            if(cVista != null) return cVista;
            string sigla = _ExtrairSigla(nomeSegmento, nomeSegmento);
            if(sigla != null && HARDCODED.ContainsKey(sigla)) return HARDCODED[sigla];
            var cKw = _TentarPorKeywordPT(nomeSegmento);
            if(cKw != null) return cKw;
            // A new Color is built from the material's RGB rather than returning the caller's
            // instance.
            if(corMaterialSegmento != null) return new Autodesk.Revit.DB.Color(corMaterialSegmento.Red, corMaterialSegmento.Green, corMaterialSegmento.Blue);
            return DEFAULT_COLOR;
        }

        /* Cor da amostra na vista: override do elemento; senão o último filtro visível da vista
           que se aplica à categoria e aos critérios da amostra. */
        private static Autodesk.Revit.DB.Color _TentarCorDaVista(Document doc, View vista, ElementId amostraId)
        {
            // With no view or no valid sample there is nothing to look up, so null sends the
            // caller on to the next rule.
            if(vista == null || amostraId == null || amostraId == ElementId.InvalidElementId) return null;
            try
            {
                // An element-level override is checked first and wins over any view filter.
                var ovr = vista.GetElementOverrides(amostraId);
                if(ovr != null)
                {
                    var c = _CorDoOverride(ovr);
                    if(c != null) return c;
                }
                /* Cascata: categoria do elemento e filtros da vista */
                Element el = doc.GetElement(amostraId);
                // If the sample can't be fetched, filters can't be matched by category or
                // criteria, so there is no view colour.
                if(el == null) return null;
                ElementId catId = el.Category != null ? el.Category.Id : null;
                Autodesk.Revit.DB.Color pick = null;
                foreach(ElementId fid in vista.GetFilters())
                {
                    ParameterFilterElement pfe = doc.GetElement(fid) as ParameterFilterElement;
                    if(pfe == null) continue;
                    try
                    {
                        var cats = pfe.GetCategories();
                        // An element without a category never matches a filter, so the element
                        // override above is the only view source for it.
                        if(cats == null || catId == null) continue;
                        bool match = false;
                        foreach(ElementId c in cats) { if(c == catId) { match = true; break; } }
                        if(!match) continue;
                    }
                    catch { continue; }
                    /* Filtro por critério de filtro - se o elemento não passar, não usa */
                    try
                    {
                        var flt = pfe.GetElementFilter();
                        // If a filter has no element filter (null), it applies to every element in
                        // its categories.
                        if(flt != null && !flt.PassesFilter(doc, amostraId)) continue;
                    }
                    catch { continue; }
                    var fo = vista.GetFilterOverrides(fid);
                    if(fo == null) continue;
                    try
                    {
                        // If reading visibility throws, the error is ignored and the filter is
                        // treated as visible.
                        if(!vista.GetFilterVisibility(fid)) continue;
                    }
                    catch {}
                    var cc = _CorDoOverride(fo);
                    // The pick is overwritten on every applicable filter, so the last one in
                    // GetFilters order wins, not the first.
                    if(cc != null) pick = cc;
                }
                // Returns null when no filter applied or none had a non-black colour. Any
                // exception also yields null.
                return pick;
            }
            catch { return null; }
        }

        /* Cor que mais aparece nos filtros visíveis da vista entre as amostras do subtipo
           (até 30 amostras), ignorando a cor do sistema pai.
           Retorna null se não deu match (quem chama usa herança/hardcode). */
        public static Autodesk.Revit.DB.Color ResolverCorEspecificaSubtipo(Document doc, View vista, System.Collections.Generic.IEnumerable<ElementId> amostras, Autodesk.Revit.DB.Color corPaiSistema)
        {
            // A null doc is not checked here. GetElement would throw, and the outer catch turns
            // that into null.
            if(vista == null || amostras == null) return null;
            try
            {
                /* Conta cada cor encontrada entre os filtros aplicáveis para todas as amostras. */
                var hits = new System.Collections.Generic.Dictionary<int, _AccCor>();
                int processadas = 0;
                foreach(ElementId amostraId in amostras)
                {
                    if(amostraId == null || amostraId == ElementId.InvalidElementId) continue;
                    Element el = doc.GetElement(amostraId);
                    if(el == null) continue;
                    ElementId catId = el.Category != null ? el.Category.Id : null;
                    if(catId == null) continue;
                    foreach(ElementId fid in vista.GetFilters())
                    {
                        ParameterFilterElement pfe = doc.GetElement(fid) as ParameterFilterElement;
                        if(pfe == null) continue;
                        try
                        {
                            // Here visibility is checked before the category, unlike
                            // _TentarCorDaVista. The net result is the same: hidden filters are
                            // skipped.
                            if(!vista.GetFilterVisibility(fid)) continue;
                        }
                        catch {}
                        try
                        {
                            var cats = pfe.GetCategories();
                            if(cats == null) continue;
                            bool match = false;
                            foreach(ElementId c in cats) { if(c == catId) { match = true; break; } }
                            if(!match) continue;
                        }
                        catch { continue; }
                        try
                        {
                            var flt = pfe.GetElementFilter();
                            if(flt != null && !flt.PassesFilter(doc, amostraId)) continue;
                        }
                        catch { continue; }
                        var fo = vista.GetFilterOverrides(fid);
                        if(fo == null) continue;
                        var cori = _CorDoOverride(fo);
                        if(cori == null) continue;
                        /* Ignora se for a cor do sistema pai (não é particular do subtipo) */
                        if(corPaiSistema != null && cori.Red == corPaiSistema.Red && cori.Green == corPaiSistema.Green && cori.Blue == corPaiSistema.Blue) continue;
                        // Packs RGB into one int so equal colours share a counter. For example,
                        // (0x20,0x80,0xC8) becomes 0x2080C8 = 2130120.
                        int chave = (cori.Red << 16) | (cori.Green << 8) | cori.Blue;
                        _AccCor ac;
                        if(!hits.TryGetValue(chave, out ac))
                        {
                            ac = new _AccCor { Cor = cori, N = 0 };
                            hits[chave] = ac;
                        }
                        // One sample can add to several colours, one count per applicable filter.
                        ac.N++;
                    }
                    processadas++;
                    // The 30-sample limit counts every sample that reached the filter loop, even
                    // those that gave no colour.
                    if(processadas >= 30) break;
                }
                if(hits.Count == 0) return null;
                _AccCor melhor = null;
                // The strict ">" keeps the first colour seen with the highest count when there is
                // a tie, in dictionary enumeration order.
                foreach(var kv in hits.Values) if(melhor == null || kv.N > melhor.N) melhor = kv;
                return melhor != null ? melhor.Cor : null;
            }
            catch { return null; }
        }

        /* Cor mais frequente na vista entre as amostras (até 50 com cor); null se nenhuma tiver. */
        public static Autodesk.Revit.DB.Color ResolverCorPorVistaMultiAmostra(Document doc, View vista, System.Collections.Generic.IEnumerable<ElementId> amostras)
        {
            if(vista == null || amostras == null) return null;
            try
            {
                var hits = new System.Collections.Generic.Dictionary<int, _AccCor>();
                int processadas = 0;
                foreach(ElementId amostraId in amostras)
                {
                    if(amostraId == null || amostraId == ElementId.InvalidElementId) continue;
                    var c = _TentarCorDaVista(doc, vista, amostraId);
                    if(c == null) continue;
                    int key = (c.Red << 16) | (c.Green << 8) | c.Blue;
                    _AccCor ac;
                    if(!hits.TryGetValue(key, out ac)) { ac = new _AccCor { Cor = c, N = 0 }; hits[key] = ac; }
                    ac.N++;
                    processadas++;
                    // Unlike the subtype method, only samples that produced a view colour count
                    // toward the 50 limit.
                    if(processadas >= 50) break;
                }
                if(hits.Count == 0) return null;
                _AccCor melhor = null;
                foreach(var kv in hits.Values) if(melhor == null || kv.N > melhor.N) melhor = kv;
                return melhor != null ? melhor.Cor : null;
            }
            catch { return null; }
        }

        /* Extrai a 1a cor válida e não-preta do override (superfície, corte, linhas). */
        private static Autodesk.Revit.DB.Color _CorDoOverride(OverrideGraphicSettings ovr)
        {
            try
            {
                // Order of preference is surface pattern colours first, then cut pattern, then
                // line colours. The first valid colour that isn't black is returned.
                var c = ovr.SurfaceForegroundPatternColor;
                if(c != null && c.IsValid && !_EhPretoOuZero(c)) return c;
                c = ovr.SurfaceBackgroundPatternColor;
                if(c != null && c.IsValid && !_EhPretoOuZero(c)) return c;
                c = ovr.CutForegroundPatternColor;
                if(c != null && c.IsValid && !_EhPretoOuZero(c)) return c;
                c = ovr.CutBackgroundPatternColor;
                if(c != null && c.IsValid && !_EhPretoOuZero(c)) return c;
                c = ovr.ProjectionLineColor;
                if(c != null && c.IsValid && !_EhPretoOuZero(c)) return c;
                c = ovr.CutLineColor;
                if(c != null && c.IsValid && !_EhPretoOuZero(c)) return c;
            }
            catch {}
            return null;
        }

        private static bool _EhPretoOuZero(Autodesk.Revit.DB.Color c)
        {
            // Only pure black counts. Near-black values such as (1,0,0) are accepted as real
            // colours.
            return c.Red == 0 && c.Green == 0 && c.Blue == 0;
        }

        /* Preferencias: cada ArtemisConfig.Sis* traz palavras-chave separadas por vírgula.
           A primeira sigla cuja palavra aparece em "classificacao nome" (minúsculas)
           devolve a cor hardcoded dessa sigla. */
        private static Autodesk.Revit.DB.Color _TentarCorPorPreferencias(string classif, string nome)
        {
            // Null parts become empty strings, so two nulls give " ". The whitespace check below
            // then returns null. The target is lowercased but keeps its accents.
            string alvo = (classif + " " + nome).ToLowerInvariant();
            if(string.IsNullOrWhiteSpace(alvo)) return null;
            // The order matters because the first abbreviation whose keyword matches wins; for
            // example, AQ is tested before AF.
            var pares = new (string palavras, string chave)[]
            {
                (ArtemisConfig.SisAQ,   "AQ"),
                (ArtemisConfig.SisRC,   "RC"),
                (ArtemisConfig.SisAF,   "AF"),
                (ArtemisConfig.SisES,   "ES"),
                (ArtemisConfig.SisEG,   "EG"),
                (ArtemisConfig.SisPL,   "PL"),
                (ArtemisConfig.SisCV,   "CV"),
                (ArtemisConfig.SisDR,   "DR")
            };
            foreach(var par in pares)
            {
                var (palavras, chave) = par;
                if(string.IsNullOrWhiteSpace(palavras)) continue;
                // Empty entries, such as from ",," or a trailing comma, are dropped; otherwise an
                // empty keyword would match any target.
                var chaves = palavras.Split(',')
                    .Select(s => s.Trim().ToLowerInvariant())
                    .Where(s => s.Length > 0);
                if(!chaves.Any(k => alvo.Contains(k))) continue;
                if(HARDCODED.ContainsKey(chave))
                    return HARDCODED[chave];
            }
            return null;
        }

        private static string _ExtrairSigla(params string[] textos)
        {
            foreach(var t in textos)
            {
                if(string.IsNullOrEmpty(t)) continue;
                foreach(var s in HARDCODED.Keys)
                {
                    // The abbreviation only matches when no letter touches it on either side, so
                    // "ES" inside "Residencial" does not count. The texts are tried in argument
                    // order.
                    if(_ContemSiglaIsolada(t, s)) return s;
                }
            }
            return null;
        }

        private static bool _ContemSiglaIsolada(string t, string s)
        {
            int i = t.IndexOf(s, StringComparison.OrdinalIgnoreCase);
            while(i >= 0)
            {
                int fim = i + s.Length;
                bool antesOk = i == 0 || !char.IsLetter(t[i - 1]);
                bool depoisOk = fim >= t.Length || !char.IsLetter(t[fim]);
                if(antesOk && depoisOk) return true;
                i = t.IndexOf(s, i + 1, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        private class _AccCor
        {
            public Autodesk.Revit.DB.Color Cor;
            public int N;
        }
    }
}
