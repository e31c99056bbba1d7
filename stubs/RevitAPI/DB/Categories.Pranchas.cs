// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Categories
    {
        public Category NewSubcategory(Category parentCategory, string name)
        {
            _doc._ExigirTransacao();
            foreach (var s in parentCategory.SubCategories)
                if (s.Name == name) throw new Autodesk.Revit.Exceptions.ArgumentException("Já existe a subcategoria " + name + ".");
            var nova = new Category(parentCategory, name, _doc);
            parentCategory.SubCategories.Add(nova);
            return nova;
        }
    }
}
