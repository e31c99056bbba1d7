namespace Artemis.FrontEnd.Familias.Actions
{
    using System.Collections.Generic;
    using Artemis.Shared;
    using Autodesk.Revit.DB;

    // Regra de quais familias de TAG podem aparecer dentro de cada aba; o multicategoria depende de
    // parametro da familia (ver abaixo).
    public static class TagMulticategoriaRevit
    {
        /// <summary>
        /// Category Id of the multi-category tag, compared against the symbol category's numeric
        /// Id.
        /// </summary>
        private const long CatTagMulti = -2005022L;

        // A familia pode aparecer na aba? Se o symbol e de tag multicategoria, depende do filtro da familia
        // e de a categoria da aba ter o parametro desse filtro (ver TagMulticategoria).
        public static bool ServeNaAba(FamilySymbol sym, BuiltInCategory catDaAba)
        {
            if (sym == null || sym.Category == null)
                return false;

            long catId = ElementIdCompat.ValorId(sym.Category.Id);
            long catAba = (long)catDaAba;
            // The general list rule runs first; a false here always hides the family, even for a
            // multi-category tag.
            if (!TagMulticategoria.ServeNaLista(catId, catAba))
                return false;

            // Fora da tag multicategoria, a regra geral ja basta.
            if (catId != CatTagMulti)
                return true;

            // For multi-category tags, a missing or invalid filter leaves comFiltro false and
            // skips the parameter lookup.
            ElementId filtro = FiltroDaFamilia(sym.Family);
            bool comFiltro = filtro != null && filtro != ElementId.InvalidElementId;
            bool instala = comFiltro && CategoriaTemParametro(sym.Document, TagMulticategoria.ElementoDaAba(catAba), filtro);

            return TagMulticategoria.ServeNaLista(catId, catAba, comFiltro, instala);
        }

        // Id escolhido no "filtro da familia" das tags multicategoria. Pelo Id salvo no .rfa, sem LookupParameter.
        public static ElementId FiltroDaFamilia(Family fam)
        {
            try
            {
                Parameter p = fam != null ? fam.get_Parameter(BuiltInParameter.FAMILY_CATEGORY_PARAM) : null;
                // Only an ElementId-typed value is read; any other storage type, or any exception,
                // means no filter.
                if (p == null || p.StorageType != StorageType.ElementId)
                    return null;
                return p.AsElementId();
            }
            catch { return null; }
        }

        // Existe na categoria-alvo o parametro do filtro dessa tag?
        private static bool CategoriaTemParametro(Document doc, long catElemento, ElementId param)
        {
            // A zero category means the tab has no target element category, so no parameter can
            // match.
            if (doc == null || catElemento == 0 || param == null)
                return false;

            try
            {
                List<ElementId> candidatos = new List<ElementId>();
                candidatos.Add(ElementIdCompat.DeId(catElemento));

                // Checks the filter parameter against the parameters filterable on that single
                // category; API errors count as absent.
                foreach (ElementId id in ParameterFilterUtilities.GetFilterableParametersInCommon(doc, candidatos))
                {
                    if (id == param)
                        return true;
                }
            }
            catch { }
            return false;
        }
    }
}
