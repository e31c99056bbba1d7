using Autodesk.Revit.DB;

namespace DetalharEqHidr
{
    /// <summary>
    /// Categorias de equipamento hidraulico pelo valor numerico, para compilar
    /// contra versoes da API que nao as nomeiam.
    /// </summary>
    internal static class CompatCat
    {
        /// <summary>
        /// The negative numbers are the BuiltInCategory values for plumbing equipment and its tags,
        /// so they must match the enum in the Revit API being targeted.
        /// </summary>
        public const BuiltInCategory OST_PlumbingEquipment = (BuiltInCategory)(-2008234);
        public const BuiltInCategory OST_PlumbingEquipmentTags = (BuiltInCategory)(-2008235);
    }
}
