using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Tamanho real da folha (titleblock) em mm.
    /// </summary>
    public class FolhaMedida
    {
        public double LarguraMm;
        public double AlturaMm;
        public bool Estimada;            // true: tamanho padrao pelo nome, nao medido
        public string Fonte;             // "Familia : Tipo", "carimbo na prancha", ...

        // L-36: canto de origem da folha na prancha, medido pela caixa do carimbo
        // ou pelo contorno da prancha.
        public double OrigemXMm;
        public double OrigemYMm;
        public bool OrigemMedida;
        public string FonteOrigem;
    }

    /// <summary>
    /// Mede o papel efetivo do sheet a partir do carimbo (familia de titleblock).
    /// </summary>
    public static class MedidorDeFolha
    {
        private const double FT_MM = 304.8;
        private static readonly Dictionary<long, FolhaMedida> _cache = new Dictionary<long, FolhaMedida>();

        /// <summary>Limpa o cache; chamar quando o documento mudar.</summary>
        public static void LimparCache() { _cache.Clear(); }

        /// <summary>Mede a folha a partir do tipo (FamilySymbol) do carimbo.</summary>
        public static FolhaMedida Medir(Document doc, ElementId titleBlockId)
        {
            if (doc == null || titleBlockId == null) return null;
            long key;
            // Results are cached per type id, and a null result is cached as well, so a type that
            // fails to measure is not retried until LimparCache.
            try { key = ElementIdCompat.ValorId(titleBlockId); } catch { return null; }
            if (key < 0) return null;

            FolhaMedida cached;
            if (_cache.TryGetValue(key, out cached)) return cached;

            FolhaMedida result = null;
            try
            {
                var symbol = doc.GetElement(titleBlockId) as FamilySymbol;
                if (symbol != null)
                {
                    string desc = symbol.FamilyName + " : " + symbol.Name;
                    // Width and height parameters are tried first. Only when they are absent is
                    // the size inferred from the family and type names.
                    result = _PorParametros(symbol, desc)
                          ?? PorNome(symbol.FamilyName + " " + symbol.Name, desc);
                }
            }
            catch { result = null; }

            _cache[key] = result;
            return result;
        }

        /// <summary>
        /// Mede a folha a partir da INSTANCIA do carimbo na prancha: tamanho pelos
        /// parametros do carimbo ou pela caixa do carimbo na prancha, que tambem
        /// da a ORIGEM; sem caixa, a origem vem do contorno da prancha.
        /// </summary>
        public static FolhaMedida MedirInstancia(Document doc, ElementId sheetId)
        {
            if (doc == null || sheetId == null) return null;
            try
            {
                Element carimbo = new FilteredElementCollector(doc, sheetId)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .WhereElementIsNotElementType()
                    .FirstOrDefault();
                if (carimbo == null) return null;
                // r can be null here when the instance has no usable width and height parameters.
                // The box then supplies both the size and the origin.
                FolhaMedida r = _PorParametros(carimbo, "carimbo na prancha");

                Autodesk.Revit.DB.View vSheet = doc.GetElement(sheetId) as Autodesk.Revit.DB.View;
                BoundingBoxXYZ bb = null;
                try { bb = vSheet != null ? carimbo.get_BoundingBox(vSheet) : null; }
                catch { bb = null; }
                if (bb != null)
                {
                    double ox = bb.Min.X * FT_MM, oy = bb.Min.Y * FT_MM;
                    double bw = (bb.Max.X - bb.Min.X) * FT_MM;
                    double bh = (bb.Max.Y - bb.Min.Y) * FT_MM;
                    // Boxes of 50 mm or less on a side are treated as unusable for either size or
                    // origin.
                    if (bw > 50 && bh > 50)
                    {
                        if (r == null)
                        {
                            r = new FolhaMedida
                            {
                                LarguraMm = bw, AlturaMm = bh, Estimada = false,
                                Fonte = "caixa do carimbo na prancha"
                            };
                            r.OrigemXMm = ox; r.OrigemYMm = oy;
                            r.FonteOrigem = "caixa do carimbo";
                        }
                        else if (System.Math.Abs(bw - r.LarguraMm) <= 2
                              && System.Math.Abs(bh - r.AlturaMm) <= 2)
                        {
                            r.OrigemXMm = ox; r.OrigemYMm = oy;
                            r.FonteOrigem = "caixa do carimbo";
                        }
                        else
                        {
                            // Caixa diferente do papel: origem centralizada na caixa.
                            r.OrigemXMm = ox + (bw - r.LarguraMm) / 2.0;
                            r.OrigemYMm = oy + (bh - r.AlturaMm) / 2.0;
                            r.FonteOrigem = "centro da caixa do carimbo ("
                                + bw.ToString("0") + "x" + bh.ToString("0") + " mm)";
                        }
                        r.OrigemMedida = true;
                        return r;
                    }
                }

                // Sem caixa utilizavel: origem pelo contorno da prancha.
                if (r != null && vSheet != null)
                {
                    try
                    {
                        BoundingBoxUV o = vSheet.Outline;
                        // The prancha outline is used only to locate the origin, and only when
                        // size came from parameters, so a sheet without parameters or a box
                        // returns null.
                        if (o != null && (o.Max.U - o.Min.U) * FT_MM > 50)
                        {
                            r.OrigemXMm = o.Min.U * FT_MM;
                            r.OrigemYMm = o.Min.V * FT_MM;
                            r.OrigemMedida = true;
                            r.FonteOrigem = "contorno da prancha";
                        }
                    }
                    catch { }
                }
                return r;
            }
            catch { return null; }
        }

        /// <summary>
        /// Mede a folha pela INSTANCIA do carimbo sem entrar na prancha: parametros
        /// da instancia ou, na falta deles, o tipo do carimbo.
        /// </summary>
        public static FolhaMedida MedirSemEntrar(Document doc, Element carimbo)
        {
            if (carimbo == null) return null;
            // The type is only measured when the instance has no width and height parameters. A
            // failure returns null instead of throwing.
            try { return _PorParametros(carimbo, "carimbo na prancha") ?? Medir(doc, carimbo.GetTypeId()); }
            catch { return null; }
        }

        /// <summary>Parametros de largura/altura da folha do carimbo, em mm.</summary>
        private static FolhaMedida _PorParametros(Element el, string rotulo)
        {
            Parameter pw = el.get_Parameter(BuiltInParameter.SHEET_WIDTH);
            Parameter ph = el.get_Parameter(BuiltInParameter.SHEET_HEIGHT);
            if (pw == null || ph == null || !pw.HasValue || !ph.HasValue) return null;
            double w = pw.AsDouble() * FT_MM;   // parametros internos dos carimbos sao em feet
            double h = ph.AsDouble() * FT_MM;
            // Values of 50 mm or less are rejected as not being a real sheet size.
            if (w <= 50 || h <= 50) return null;  // numeros absurdos nao sao largura/altura
            return new FolhaMedida { LarguraMm = w, AlturaMm = h, Estimada = false, Fonte = rotulo };
        }

        /// <summary>
        /// Folha padrao pelo nome do carimbo (A0..A4, retrato se o nome indicar),
        /// com as dimensoes dos tamanhos padrao. Resultado marcado como estimado.
        /// </summary>
        public static FolhaMedida PorNome(string texto, string rotulo)
        {
            if (string.IsNullOrEmpty(texto)) return null;
            // This matches A0 to A4 only when "A" is not preceded by a letter or digit and the
            // digit is not followed by one. For example "A1 Carimbo" matches, but "A10" and "FA1"
            // do not.
            Match m = Regex.Match(texto, @"(?<![A-Za-z0-9])A([0-4])(?![0-9])", RegexOptions.IgnoreCase);
            if (!m.Success) return null;

            SheetSize size = SheetSize.GetStandardSizes()
                 .FirstOrDefault(s => s.Name == ("A" + m.Groups[1].Value));
            if (size == null) return null;

            bool retrato = Regex.IsMatch(texto, @"retrato|portrait|vertical", RegexOptions.IgnoreCase);
            // Landscape is the default. Width and height are swapped so the long side is
            // horizontal unless the name says portrait.
            double w = retrato ? Math.Min(size.WidthMm, size.HeightMm) : Math.Max(size.WidthMm, size.HeightMm);
            double h = retrato ? Math.Max(size.WidthMm, size.HeightMm) : Math.Min(size.WidthMm, size.HeightMm);

            return new FolhaMedida { LarguraMm = w, AlturaMm = h, Estimada = true, Fonte = rotulo };
        }
    }
}
