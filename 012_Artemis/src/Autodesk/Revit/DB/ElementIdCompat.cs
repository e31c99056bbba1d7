namespace Autodesk.Revit.DB
{
    // Reposiciona o tipo de valor da identificação interna. Antes
    // int, hoje long: só o comprimento muda.
    public static class ElementIdCompat
    {
        public static long ValorId(this ElementId id)
        {
            // Returns the full 64-bit value, so a caller narrowing it to int can overflow on large
            // identifiers.
            return id.Value;
        }

        public static ElementId DeId(this long valor)
        {
            // Any long is accepted here, with no range check.
            return new ElementId(valor);
        }

        // Sem categoria, responde INVALID.
        public static BuiltInCategory BicOf(this Category categoria)
        {
            if (categoria == null) return BuiltInCategory.INVALID;
            return categoria.BuiltInCategory;
        }
    }
}
