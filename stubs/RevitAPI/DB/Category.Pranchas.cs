// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    /// <summary>O estilo de linha da categoria (cor, peso e padrão por tipo de estilo) e as subcategorias.</summary>
    public partial class Category
    {
        private static long _proximaSub = 800000;
        private readonly Dictionary<GraphicsStyleType, int?> _pesos = new Dictionary<GraphicsStyleType, int?>();
        private readonly Dictionary<GraphicsStyleType, ElementId> _padroes = new Dictionary<GraphicsStyleType, ElementId>();
        private readonly Dictionary<GraphicsStyleType, GraphicsStyle> _estilos = new Dictionary<GraphicsStyleType, GraphicsStyle>();
        internal Document DocumentoDaSub;
        public Category Parent { get; private set; }
        public Color LineColor { get; set; } = new Color(0, 0, 0);
        public CategoryType CategoryType => BuiltInCategory == BuiltInCategory.OST_Lines || BuiltInCategory == BuiltInCategory.OST_TextNotes
            || BuiltInCategory == BuiltInCategory.OST_TitleBlocks || BuiltInCategory == BuiltInCategory.OST_GenericAnnotation
            || BuiltInCategory == BuiltInCategory.OST_Viewports || BuiltInCategory == BuiltInCategory.OST_DetailComponents
            || Parent?.CategoryType == CategoryType.Annotation ? CategoryType.Annotation : CategoryType.Model;

        internal Category(Category pai, string nome, Document doc)
        {
            Parent = pai; Name = nome; BuiltInCategory = BuiltInCategory.INVALID; Id = new ElementId(_proximaSub++); DocumentoDaSub = doc;
        }

        public int? GetLineWeight(GraphicsStyleType t) => _pesos.TryGetValue(t, out var p) ? p : 1;
        public void SetLineWeight(int peso, GraphicsStyleType t) { _pesos[t] = peso; }
        public ElementId GetLinePatternId(GraphicsStyleType t) => _padroes.TryGetValue(t, out var p) ? p : LinePatternElement.GetSolidPatternId();
        public void SetLinePatternId(ElementId id, GraphicsStyleType t) { _padroes[t] = id; }

        /// <summary>O estilo gráfico da categoria; o de uma subcategoria criada no documento fica nele.</summary>
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType t)
        {
            if (!_estilos.TryGetValue(t, out var gs))
            {
                _estilos[t] = gs = new GraphicsStyle { Name = Name, GraphicsStyleCategory = this, GraphicsStyleType = t };
                DocumentoDaSub?.Adicionar(gs);
            }
            return gs;
        }
    }
}
