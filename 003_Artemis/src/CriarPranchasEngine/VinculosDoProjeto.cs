using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// L-35: numero de vinculos do projeto e, para uma vista, se a categoria de
    /// vinculos esta oculta nela.
    /// </summary>
    internal static class VinculosDoProjeto
    {
        /// <summary>
        /// A value of -1 means nothing has been counted yet. The cache holds one document, so
        /// switching documents recounts.
        /// </summary>
        private static int _n = -1;
        private static string _doc;

        public static string Texto(Document doc, View view)
        {
            try
            {
                // a contagem fica em cache por documento, para nao refazer a coleta a cada consulta.
                string chave = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
                if (_n < 0 || _doc != chave)
                {
                    _doc = chave;
                    _n = new FilteredElementCollector(doc)
                        .OfClass(typeof(RevitLinkInstance))
                        .GetElementCount();
                }
                if (view == null) return _n.ToString();
                Category cat = Category.GetCategory(doc, BuiltInCategory.OST_RvtLinks);
                // This only reports whether the Revit links category is hidden in the view.
                // Individual links hidden another way still count as visible.
                bool oculto = cat != null && view.GetCategoryHidden(cat.Id);
                return _n + (oculto ? "/ocultos" : "/visiveis");
            }
            catch { return "?"; }
        }
    }
}
