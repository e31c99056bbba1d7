// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Category
    {
        private static readonly Dictionary<BuiltInCategory, Category> _porBic = new Dictionary<BuiltInCategory, Category>();
        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }
        public Category(BuiltInCategory bic, string nome)
        {
            BuiltInCategory = bic; Id = new ElementId(bic); Name = nome ?? bic.ToString();
            // As categorias de tag e a anotação genérica são de anotação, como no Revit.
            if (bic == BuiltInCategory.OST_GenericAnnotation || bic.ToString().EndsWith("Tags")) CategoryType = CategoryType.Annotation;
        }

        /// <summary>A categoria única de cada BuiltInCategory (o documento não muda as categorias).</summary>
        public static Category GetCategory(Document doc, BuiltInCategory bic)
        {
            lock (_porBic)
            {
                if (!_porBic.TryGetValue(bic, out var c)) _porBic[bic] = c = new Category(bic, bic.ToString().Replace("OST_", ""));
                return c;
            }
        }

        public static Category GetCategory(Document doc, ElementId id) => GetCategory(doc, (BuiltInCategory)id.Value);
    }
}
