using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.Shared
{
    /// <summary>
    /// RaltaTix - regras da tag multicategoria: em que aba ela aparece, quando entra no motor de
    /// tags e qual categoria de tag ela faz as vezes (a do elemento anotado).
    /// </summary>
    public static class TagMulticategoria
    {
        /// <summary>Categoria das tags multicategoria (OST_MultiCategoryTags).</summary>
        public const long CATEGORIA = -2005022L;

        // Categoria de tag -> categoria do elemento que ela anota.
        private static readonly Dictionary<long, long> _elementoPorTag = new Dictionary<long, long>
        {
            { (long)BuiltInCategory.OST_PipeTags, (long)BuiltInCategory.OST_PipeCurves },
            { (long)BuiltInCategory.OST_PipeFittingTags, (long)BuiltInCategory.OST_PipeFitting },
            { (long)BuiltInCategory.OST_PipeAccessoryTags, (long)BuiltInCategory.OST_PipeAccessory },
            { (long)BuiltInCategory.OST_PlumbingFixtureTags, (long)BuiltInCategory.OST_PlumbingFixtures },
            { (long)BuiltInCategory.OST_MechanicalEquipmentTags, (long)BuiltInCategory.OST_MechanicalEquipment },
            { (long)BuiltInCategory.OST_ElectricalEquipmentTags, (long)BuiltInCategory.OST_ElectricalEquipment },
            { (long)BuiltInCategory.OST_DuctTags, (long)BuiltInCategory.OST_DuctCurves },
            { (long)BuiltInCategory.OST_DuctAccessoryTags, (long)BuiltInCategory.OST_DuctAccessory },
            { (long)BuiltInCategory.OST_ConduitTags, (long)BuiltInCategory.OST_Conduit },
        };

        /// <summary>O id e o da tag multicategoria (o do Revit ou o do documento).</summary>
        public static bool EhMulticategoria(long catId)
        {
            return catId == CATEGORIA || catId == (long)BuiltInCategory.OST_MultiCategoryTags;
        }

        /// <summary>Categoria do elemento anotado pelas tags da aba; 0 quando a aba nao tem uma.</summary>
        public static long ElementoDaAba(long catAba)
        {
            return _elementoPorTag.TryGetValue(catAba, out long el) ? el : 0L;
        }

        /// <summary>Regra geral da lista: a tag da propria aba ou uma multicategoria.</summary>
        public static bool ServeNaLista(long catId, long catAba)
        {
            return catId == catAba || EhMulticategoria(catId);
        }

        /// <summary>Multicategoria sem filtro serve em toda aba; com filtro, so onde a categoria tem o parametro.</summary>
        public static bool ServeNaLista(long catId, long catAba, bool comFiltro, bool instala)
        {
            if (!ServeNaLista(catId, catAba)) return false;
            return !EhMulticategoria(catId) || !comFiltro || instala;
        }

        /// <summary>Entra no motor a familia de uma categoria de tag do comando, ou a multicategoria pedida pelo nome.</summary>
        public static bool EntraNoMotor(long catFamilia, IList<long> categoriasDeTag, string nome, IEnumerable<string> pedidas)
        {
            if (categoriasDeTag != null && categoriasDeTag.Contains(catFamilia)) return true;
            if (!EhMulticategoria(catFamilia) || string.IsNullOrWhiteSpace(nome) || pedidas == null) return false;
            foreach (string p in pedidas)
                if (p != null && string.Equals(p.Trim(), nome.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>A multicategoria vale pela tag da categoria do elemento anotado; as outras, pela propria.</summary>
        public static long CategoriaEfetivaDaTag(long catTag, long catElemento)
        {
            if (!EhMulticategoria(catTag) || catElemento == 0) return catTag;
            foreach (KeyValuePair<long, long> kv in _elementoPorTag)
                if (kv.Value == catElemento) return kv.Key;
            return catTag;
        }
    }
}
