using System;
using System.Collections.Concurrent;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Textura difusa de um material: o bitmap ligado à cor difusa da aparência (generic_diffuse →
    /// unifiedbitmap_Bitmap). Só vale arquivo que existe; o cache vale por exportação.
    /// </summary>
    internal static class TextureExtractor
    {
        private static readonly ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>();

        public static void LimparCache() => _cache.Clear();

        public static string CaminhoTexturaDifusa(Document doc, Material mat)
        {
            if (doc == null || mat == null) return null;
            return _cache.GetOrAdd(doc.GetHashCode() + ":" + mat.Id, _ => CaminhoTexturaSemCache(doc, mat));
        }

        public static string CaminhoTexturaSemCache(Document doc, Material mat)
        {
            try
            {
                Asset asset = (doc?.GetElement(mat.AppearanceAssetId) as AppearanceAssetElement)?.GetRenderingAsset();
                Asset bitmap = asset?.FindByName("generic_diffuse")?.GetSingleConnectedAsset();
                string valor = (bitmap?.FindByName("unifiedbitmap_Bitmap") as AssetPropertyString)?.Value;
                if (string.IsNullOrWhiteSpace(valor)) return null;
                // o Revit pode guardar vários caminhos separados por '|'; vale o primeiro que existe
                foreach (string c in valor.Split('|'))
                    if (c.Length > 0 && Path.IsPathRooted(c) && File.Exists(c)) return c;
            }
            catch { }
            return null;
        }
    }
}
