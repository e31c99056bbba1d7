/*
 * Writes diagnostic log lines that describe a Revit view: the world extent and rotation of a 3D
 * view's section box, or the local size, direction and world extent of a section's crop box. It
 * then logs the view template and filter state, and optionally counts the visible elements of the
 * listed MEP categories by system classification. Registrar and RegistrarCorte are the entry
 * points; each logs a header and then calls a box helper, _Modelo and _Conteudo in that order. All
 * output goes through DiagVistas.Log, and each helper catches its own exceptions, so a failure in
 * one still lets the later ones log. Lengths are stored in feet and printed in meters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarVistas
{
    public static class AssinaturaVista
    {
        /// <summary>
        /// Feet to meters, e.g. 10 ft * 0.3048 = 3.048 m.
        /// </summary>
        private const double FT2M = 0.3048;

        /// <summary>
        /// Categories counted by _Conteudo; they are wrapped in an ElementMulticategoryFilter, so
        /// an element of any one of them matches.
        /// </summary>
        private static readonly BuiltInCategory[] CATS_HIDRO =
        {
            BuiltInCategory.OST_FabricationHangers, BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PipeCurveInsulation, BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_FireProtection,
        };

        /// <summary>Registra quem a vista foi e o que ela carrega.</summary>
        public static void Registrar(Document doc, View3D v, string rotulo)
        {
            // A null document or view is logged and ends the call before any helper runs.
            if (doc == null || v == null) { DiagVistas.Log("[assin] " + rotulo + ": vista nula"); return; }
            try
            {
                string nome = "?";
                // A failing Name read leaves "?" so the header line is still written.
                try { nome = v.Name; } catch { }
                DiagVistas.Log("[assin] " + rotulo + "  vista \"" + nome + "\"  id=" + v.Id);
                // Each helper has its own catch, so a box error does not stop the template and
                // content lines; the outer catch covers the header and anything that escapes.
                _Caixa(v, rotulo);
                _Modelo(doc, v, rotulo);
                _Conteudo(doc, v, rotulo);
            }
            catch (Exception ex) { DiagVistas.Log("[assin] " + rotulo + ": FALHOU -> " + ex.Message); }
        }

        /// <summary>O registro do CORTE. Não lê a caixa 3D — o corte não tem: lê o enquadramento
        /// dele (CropBox).</summary>
        public static void RegistrarCorte(Document doc, ViewSection v, string rotulo)
        {
            if (doc == null || v == null) { DiagVistas.Log("[assin] " + rotulo + ": corte nulo"); return; }
            try
            {
                string nome = "?";
                try { nome = v.Name; } catch { }
                DiagVistas.Log("[assin] " + rotulo + "  corte \"" + nome + "\"  id=" + v.Id);
                // A section has no section box, so its CropBox is read instead; the label is not
                // passed because _CaixaCorte does not use it.
                _CaixaCorte(v);
                _Modelo(doc, v, rotulo);
                _Conteudo(doc, v, rotulo);
            }
            catch (Exception ex) { DiagVistas.Log("[assin] " + rotulo + ": FALHOU -> " + ex.Message); }
        }

        /// <summary>O CropBox do corte, em metros: medidas locais e extensão em coordenadas de mundo.</summary>
        private static void _CaixaCorte(ViewSection v)
        {
            try
            {
                BoundingBoxXYZ b = v.CropBox;
                if (b == null) { DiagVistas.Log("[assin]    caixa: CropBox nulo"); return; }

                // Extremes are seeded so that the first transformed corner overwrites them.
                double MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue;
                double MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue;
                // Bits of i choose Min or Max per axis: i=0 gives (Min.X,Min.Y,Min.Z), i=5 (binary
                // 101) gives (Max.X,Min.Y,Max.Z). All 8 corners are visited, so a rotated box
                // yields the axis-aligned world hull of its corners.
                for (int i = 0; i < 8; i++)
                {
                    XYZ p = new XYZ(
                        (i & 1) == 0 ? b.Min.X : b.Max.X,
                        (i & 2) == 0 ? b.Min.Y : b.Max.Y,
                        (i & 4) == 0 ? b.Min.Z : b.Max.Z);
                    XYZ m = b.Transform != null ? b.Transform.OfPoint(p) : p;   // local -> mundo
                    // Two independent ifs share the line; the second one runs whether or not the
                    // first did.
                    if (m.X < MinX) MinX = m.X; if (m.X > MaxX) MaxX = m.X;
                    if (m.Y < MinY) MinY = m.Y; if (m.Y > MaxY) MaxY = m.Y;
                    if (m.Z < MinZ) MinZ = m.Z; if (m.Z > MaxZ) MaxZ = m.Z;
                }
                // Width, height and depth come from the untransformed Min/Max, so they are the
                // box's own sizes in view coordinates; the world spans logged below can be larger
                // when the box is rotated.
                double w = (b.Max.X - b.Min.X) * FT2M;
                double h = (b.Max.Y - b.Min.Y) * FT2M;
                double d = (b.Max.Z - b.Min.Z) * FT2M;
                XYZ dir = v.ViewDirection;
                // CropBoxActive is printed because a crop box can exist while cropping is off.
                DiagVistas.Log(string.Format(
                    "[assin]    corte VISTA: largura {0:F3}  altura {1:F3}  profundidade {2:F3} m" +
                    "  | olha ({3:F2},{4:F2},{5:F2})  | ativo={6}",
                    w, h, d, dir.X, dir.Y, dir.Z, v.CropBoxActive));
                DiagVistas.Log(string.Format(
                    "[assin]    corte MUNDO: X {0:F3}..{1:F3}  Y {2:F3}..{3:F3}  Z {4:F3}..{5:F3} m",
                    MinX * FT2M, MaxX * FT2M, MinY * FT2M, MaxY * FT2M, MinZ * FT2M, MaxZ * FT2M));
            }
            catch (Exception ex) { DiagVistas.Log("[assin]    caixa do corte: erro -> " + ex.Message); }
        }

        private static void _Caixa(View3D v, string rotulo)
        {
            try
            {
                // With the section box off, no box geometry is logged.
                if (!v.IsSectionBoxActive)
                {
                    DiagVistas.Log("[assin]    caixa: DESLIGADA (a vista mostra o modelo inteiro)");
                    return;
                }
                BoundingBoxXYZ b = v.GetSectionBox();
                if (b == null) { DiagVistas.Log("[assin]    caixa: nula"); return; }

                // Em MUNDO: é a medida que decide se a vista enquadra ou atravessa.
                double AngGrau = 0;
                // The angle comes in radians and is converted to degrees; if the call throws, 0 is
                // logged, which looks the same as an unrotated box.
                try { AngGrau = RotacaoVista.AnguloDaCaixa(b) * 180.0 / Math.PI; } catch { }
                double MinX = double.MaxValue, MinY = double.MaxValue, MinZ = double.MaxValue;
                double MaxX = double.MinValue, MaxY = double.MinValue, MaxZ = double.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    XYZ p = new XYZ(
                        (i & 1) == 0 ? b.Min.X : b.Max.X,
                        (i & 2) == 0 ? b.Min.Y : b.Max.Y,
                        (i & 4) == 0 ? b.Min.Z : b.Max.Z);
                    XYZ m = b.Transform != null ? b.Transform.OfPoint(p) : p;   // local -> mundo
                    if (m.X < MinX) MinX = m.X; if (m.X > MaxX) MaxX = m.X;
                    if (m.Y < MinY) MinY = m.Y; if (m.Y > MaxY) MaxY = m.Y;
                    if (m.Z < MinZ) MinZ = m.Z; if (m.Z > MaxZ) MaxZ = m.Z;
                }
                // The height logged is the world Z span of the corners, not the local box height.
                DiagVistas.Log(string.Format(
                    "[assin]    caixa MUNDO: X {0:F3}..{1:F3}  Y {2:F3}..{3:F3}  Z {4:F3}..{5:F3} m" +
                      "  | giro {6:F3} graus  | altura {7:F3} m",
                    MinX * FT2M, MaxX * FT2M, MinY * FT2M, MaxY * FT2M, MinZ * FT2M, MaxZ * FT2M, AngGrau,
                    (MaxZ - MinZ) * FT2M));
            }
            catch (Exception ex) { DiagVistas.Log("[assin]    caixa: erro -> " + ex.Message); }
        }

        private static void _Modelo(Document doc, View v, string rotulo)
        {
            try
            {
                // InvalidElementId means no template is assigned, and the name stays "(nenhum)".
                ElementId tId = v.ViewTemplateId;
                string tplNome = "(nenhum)";
                if (tId != ElementId.InvalidElementId)
                {
                    Element t = doc.GetElement(tId);
                    // A template id whose element is missing, or whose name cannot be read, is
                    // shown as "?".
                    try { tplNome = t != null ? t.Name : "?"; } catch { tplNome = "?"; }
                }
                ICollection<ElementId> filtros = v.GetFilters();
                int visiveis = 0;
                foreach (ElementId fid in filtros)
                {
                    // Counts only filters set visible in this view; a filter that throws is
                    // skipped rather than counted.
                    try { if (v.GetFilterVisibility(fid)) visiveis++; } catch { }
                }
                // The warning is added only when a template is assigned and the view itself has
                // zero filters.
                string controlada = (tId != ElementId.InvalidElementId && filtros.Count == 0)
                    ? "   <<< CONTROLADA por modelo: o que o codigo configurar NAO vale"
                    : "";
                DiagVistas.Log("[assin]    modelo: ViewTemplateId=" + tId + " \"" + tplNome + "\"" +
                    " | filtros na vista " + filtros.Count + " (visiveis " + visiveis + ")" +
                    " | detalhe=" + v.DetailLevel + controlada);
            }
            catch (Exception ex) { DiagVistas.Log("[assin]    modelo: erro -> " + ex.Message); }
        }

        /// <summary>Off por padrão: a contagem filtra e LÊ parâmetro de todos os elementos hidro
        /// visíveis a cada Registrar. Religar: `cv_diag_conteudo=1` no cfg.</summary>
        public static bool ContarConteudo
        {
            get
            {
                // Read on every access, so a config change applies to the next Registrar. Null
                // becomes empty, is trimmed, and only exactly "1" turns counting on; any exception
                // turns it off.
                try { return (Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("cv_diag_conteudo", "") ?? "").Trim() == "1"; }
                catch { return false; }
            }
        }

        private static void _Conteudo(Document doc, View v, string rotulo)
        {
            if (!ContarConteudo)
            {
                DiagVistas.Log("[assin]    conteudo: nao contado (cv_diag_conteudo=1 no cfg liga a contagem)");
                return;
            }
            // Started before the collector so the reported milliseconds cover collection and
            // grouping.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                var multi = new ElementMulticategoryFilter(new List<BuiltInCategory>(CATS_HIDRO));
                // Passing the view id limits the collector to elements visible in that view;
                // element types are excluded.
                var visiveis = new FilteredElementCollector(doc, v.Id)
                    .WherePasses(multi)
                    .WhereElementIsNotElementType()
                    .ToElements();
                // Agrupado pelo sistema.
                var porSistema = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in visiveis)
                {
                    string sist = null;
                    try
                    {
                        // AsValueString gives the display text of the classification; a missing
                        // parameter, an exception or blank text falls to "(sem sistema)".
                        var p = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                        if (p != null) sist = p.AsValueString();
                    }
                    catch { }
                    if (string.IsNullOrWhiteSpace(sist)) sist = "(sem sistema)";
                    // The dictionary ignores case, so names differing only in case share a count;
                    // TryGetValue leaves cnt at 0 for a new key, so the first element stores 1.
                    int cnt;
                    porSistema.TryGetValue(sist, out cnt);
                    porSistema[sist] = cnt + 1;
                }
                DiagVistas.Log("[assin]    conteudo VISIVEL: " + visiveis.Count + " elementos hidro (" + sw.ElapsedMilliseconds + " ms)");
                // Groups are written largest first, with the count right-aligned in five
                // characters.
                foreach (var kv in porSistema.OrderByDescending(k => k.Value))
                    DiagVistas.Log(string.Format("[assin]       {0,5}  {1}", kv.Value, kv.Key));
                // The dictionary is empty only when the collector returned no elements.
                if (porSistema.Count == 0)
                    DiagVistas.Log("[assin]       (nenhum — ou a caixa nao pega nada, ou tudo esta oculto)");
            }
            catch (Exception ex) { DiagVistas.Log("[assin]    conteudo: erro -> " + ex.Message); }
        }
    }
}
