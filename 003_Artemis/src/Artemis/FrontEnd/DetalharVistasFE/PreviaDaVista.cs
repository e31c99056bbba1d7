/*
 * Renders one Revit view to a PNG preview and places residual conflict points on that image as
 * top-left fractions. Exportar runs Revit's image export into a temp folder, decodes the first
 * matching PNG into memory and deletes the file. FracoesDosConflitos maps each conflict point
 * through the inverse crop transform and normalizes it against the view's frame.
 * ExportarComCirculos combines both: for an uncropped, non-perspective view with conflicts, it
 * builds a covering box with RecorteQueCobreTudo, applies it inside a transaction group that is
 * rolled back in the end, exports, and rejects a near-blank image. The static timing counters
 * accumulate across calls until ZerarMedida resets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Point = System.Windows.Point;
using Transform = Autodesk.Revit.DB.Transform;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Prévia da revisão: a imagem de UMA vista do modelo, para exibir no quadro
    /// de revisão.
    /// </summary>
    internal static class PreviaDaVista
    {
        /// <summary>
        /// Incremented by every Exportar call, so repeated exports of the same view get distinct
        /// base file names.
        /// </summary>
        private static int _seq;

        // MEDIDA DE TEMPO: soma do ExportImage e da leitura/decodificação do PNG.
        internal static long MedidaExportMs;
        /// <summary>
        /// ExportarComCirculos also adds the time FracaoDeTinta takes, so this counts more than PNG
        /// decoding.
        /// </summary>
        internal static long MedidaDecodeMs;
        /// <summary>A prévia saiu com o recorte temporário aplicado (desfeito depois).</summary>
        internal static bool MedidaRecorte;

        /// <summary>
        /// Both the transaction group and its inner transaction take their names from this prefix.
        /// </summary>
        internal const string PREFIXO_TRANSACAO = "RaltaTix - prévia da revisão";

        /// <summary>
        /// Without this call the counters only grow, since every export adds to them.
        /// </summary>
        internal static void ZerarMedida() { MedidaExportMs = 0; MedidaDecodeMs = 0; MedidaRecorte = false; }

        /// <summary>
        /// Os conflitos no quadro (topo-esquerda, 0..1) do recorte da vista e o motivo
        /// em texto. Sem conflito, sem vista, sem recorte ativo ou com falha devolve null.
        /// </summary>
        public static List<Point> FracoesDosConflitos(Document doc, long viewId,
            IList<ConflitoResidualVista> conflitos, out string motivo)
        {
            // motivo is set on every return path, including the early null ones, so a caller can
            // always show why fractions are missing.
            motivo = "";
            if (doc == null || conflitos == null || conflitos.Count == 0)
            {
                motivo = "sem conflito";
                return null;
            }
            try
            {
                View v = doc.GetElement(ElementIdCompat.DeId(viewId)) as View;
                if (v == null) { motivo = "vista nao existe"; return null; }
                // Without an active crop there is no fixed frame to normalize against;
                // ExportarComCirculos covers that case by adding a temporary crop first.
                if (!v.CropBoxActive) { motivo = "sem recorte ativo"; return null; }
                BoundingBoxXYZ crop = v.CropBox;
                if (crop == null) { motivo = "sem CropBox"; return null; }

                // O quadro vem do Outline da vista; sem ele, do CropBox ampliado pelo
                // recorte de anotação quando este está ligado.
                double escala = v.Scale > 0 ? v.Scale : 1;
                // Outline is in sheet units, so QuadroPeloOutline multiplies it by the view scale;
                // a scale of 0 or less falls back to 1.
                double qx0, qy0, qx1, qy1;
                bool comOutline = QuadroPeloOutline(v, escala, out qx0, out qy0, out qx1, out qy1);
                bool comAnotacao = false;
                // Fallback frame from the crop box, widened by the annotation offsets times the
                // scale; e.g. crop X from -10 to 10 with a left offset of 0.05 at scale 100 gives
                // qx0 = -10 - 5 = -15.
                if (!comOutline)
                {
                    qx0 = crop.Min.X; qx1 = crop.Max.X;
                    qy0 = crop.Min.Y; qy1 = crop.Max.Y;
                    // If reading the annotation offsets throws, the plain crop extents stay as the
                    // frame.
                    try
                    {
                        Parameter pAnot = v.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                        comAnotacao = pAnot != null && pAnot.AsInteger() == 1;
                        if (comAnotacao)
                        {
                            ViewCropRegionShapeManager sm = v.GetCropRegionShapeManager();
                             qx0 -= sm.LeftAnnotationCropOffset * escala;
                             qx1 += sm.RightAnnotationCropOffset * escala;
                             qy0 -= sm.BottomAnnotationCropOffset * escala;
                             qy1 += sm.TopAnnotationCropOffset * escala;
                        }
                    }
                    catch { }
                }
                // A frame thinner than 1e-6 on either axis would make the fractions divide by
                // almost zero.
                if (qx1 - qx0 < 1e-6 || qy1 - qy0 < 1e-6) { motivo = "recorte degenerado"; return null; }

                // Transform inverso aplicado às coordenadas do conflito.
                Transform inv = crop.Transform.Inverse;
                // Conflitos cujo ponto cai fora do quadro vão só para a contagem do motivo.
                var fracoes = new List<Point>();
                // Points that resolve to null are skipped without counting, so they appear in
                // neither fracoes nor fora but still in conflitos.Count.
                int fora = 0;
                foreach (ConflitoResidualVista c in conflitos)
                {
                    XYZ ponto = IndicacaoConflitosDV.PontoDoConflito(v, c);
                    if (ponto == null) continue;
                    // The inverse crop transform puts the model point into the crop box's local
                    // system, whose X and Y match the frame axes.
                    XYZ r = inv.OfPoint(ponto);
                    Point? f = FracaoNoQuadro(r.X, r.Y, qx0, qy0, qx1, qy1);
                    if (f == null) { fora++; continue; }
                    fracoes.Add(f.Value);
                }
                // Example: three conflicts, two inside, one outside, with an Outline frame gives
                // "2 de 3 no quadro, 1 fora".
                motivo = fracoes.Count + " de " + conflitos.Count + " no quadro"
                    + (comOutline ? "" : " (quadro pelo recorte"
                        + (comAnotacao ? " + recorte de anotacao" : "")
                        + ": sem Outline)")
                    + (fora > 0 ? ", " + fora + " fora" : "");
                return fracoes;
            }
            catch (Exception ex)
            {
                // Any API exception becomes a null result, with its message in motivo.
                motivo = "erro: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Quadro da vista pelo <see cref="View.Outline"/>, no sistema de coordenadas
        /// do modelo (Outline × escala).
        /// </summary>
        internal static bool QuadroPeloOutline(View v, double escala,
            out double x0, out double y0, out double x1, out double y1)
        {
            // The outs are zeroed first so a false return still leaves defined values.
            x0 = y0 = x1 = y1 = 0;
            try
            {
                BoundingBoxUV o = v.Outline;
                if (o == null || o.Min == null || o.Max == null) return false;
                // The negated comparisons also reject NaN widths, not only tiny or inverted ones.
                if (!(o.Max.U - o.Min.U > 1e-9) || !(o.Max.V - o.Min.V > 1e-9)) return false;
                // Example: Outline U from -0.1 to 0.1 at scale 50 gives x0 = -5 and x1 = 5.
                x0 = o.Min.U * escala;
                x1 = o.Max.U * escala;
                y0 = o.Min.V * escala;
                y1 = o.Max.V * escala;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Fração no PNG (topo-esquerda) de um ponto do quadro, com folga de 2% além
        /// de 0..1; null fora disso ou com quadro degenerado.
        /// </summary>
        internal static Point? FracaoNoQuadro(double qx, double qy,
            double x0, double y0, double x1, double y1)
        {
            // Written as negated comparisons so that NaN extents also return null.
            if (!(x1 - x0 > 1e-12) || !(y1 - y0 > 1e-12)) return null;
            // Example: frame X 0..10 and qx 2.5 give fx 0.25; frame Y 0..20 and qy 15 give fy
            // 0.75, returned as 0.25 because image Y grows downward.
            double fx = (qx - x0) / (x1 - x0);
            double fy = (qy - y0) / (y1 - y0);
            // The 2% margin keeps points just past the border: fx -0.01 is kept, 1.03 is dropped.
            if (double.IsNaN(fx) || double.IsNaN(fy)
                || fx < -0.02 || fx > 1.02 || fy < -0.02 || fy > 1.02)
                return null;
            return new Point(fx, 1.0 - fy);
        }

        /// <summary>
        /// A imagem da vista e as frações dos conflitos. Vista sem recorte (e não em
        /// perspectiva) ganha um recorte temporário que cobre o que está visível; o
        /// grupo de transações é sempre desfeito no fim.
        /// </summary>
        public static BitmapSource ExportarComCirculos(Document doc, long viewId,
            IList<ConflitoResidualVista> conflitos, out List<Point> fracoes, out string motivo)
        {
            fracoes = null;
            motivo = "";
            if (doc == null) return null;
            View v = null;
            // A failed lookup is treated like a missing view.
            try { v = doc.GetElement(ElementIdCompat.DeId(viewId)) as View; } catch { }
            if (v == null) return null;

            bool temConflitos = conflitos != null && conflitos.Count > 0;
            bool perspectiva = false;
            try
            {
                View3D v3 = v as View3D;
                perspectiva = v3 != null && v3.IsPerspective;
            }
            catch { }
            // Defaults to true, so if reading CropBoxActive throws, the simple path is taken and
            // the view is never modified.
            bool recorteAtivo = true;
            try { recorteAtivo = v.CropBoxActive; } catch { }

            // Simple path: nothing to place, the existing crop already gives a frame, or the view
            // is perspective. Fractions are computed only when the export produced an image.
            if (!temConflitos || recorteAtivo || perspectiva)
            {
                BitmapSource simples = Exportar(doc, viewId);
                if (simples != null && temConflitos)
                    fracoes = FracoesDosConflitos(doc, viewId, conflitos, out motivo);
                return simples;
            }

            try
            {
                // In a workshared model, changing the crop would need the view checked out; a view
                // not owned by the current user gets a plain export. If the check throws, the
                // temporary crop is still tried.
                if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, v.Id) != CheckoutStatus.OwnedByCurrentUser)
                {
                    motivo = "sem recorte ativo (modelo compartilhado: a vista nao esta emprestada a voce - o recorte temporario a emprestaria)";
                    return Exportar(doc, viewId);
                }
            }
            catch { }

            BoundingBoxXYZ caixa;
            string porque;
            if (!RecorteQueCobreTudo(doc, v, out caixa, out porque))
            {
                motivo = "sem recorte ativo (" + porque + ")";
                return Exportar(doc, viewId);
            }

            BitmapSource img = null;
            bool falhou = false;
            // The group wraps the inner transaction, so its rollback in finally also undoes the
            // committed crop change.
            TransactionGroup grupo = new TransactionGroup(doc, PREFIXO_TRANSACAO + " (desfeita)");
            try
            {
                grupo.Start();
                using (Transaction t = new Transaction(doc, PREFIXO_TRANSACAO + ": recorte temporário (desfeito)"))
                {
                    try
                    {
                        // Warnings are silenced and errors roll the transaction back. If
                        // configuring this throws, the transaction runs with default failure
                        // handling.
                        FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                        fho.SetFailuresPreprocessor(new _CalarFalhas());
                        fho.SetClearAfterRollback(true);
                        t.SetFailureHandlingOptions(fho);
                    }
                    catch { }
                    t.Start();
                    try
                    {
                        // The box is assigned before activation so the view crops to the computed
                        // extent. The border is hidden so it is not drawn into the image.
                        v.CropBox = caixa;
                        v.CropBoxActive = true;
                        try { v.CropBoxVisible = false; } catch { }
                        try
                        {
                            // Annotation crop is switched off for the export, only when the
                            // parameter is writable and currently nonzero.
                            Parameter pAnot = v.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                            if (pAnot != null && !pAnot.IsReadOnly && pAnot.AsInteger() != 0)
                                pAnot.Set(0);
                        }
                        catch { }
                    }
                    catch
                    {
                        // The inner transaction is rolled back before rethrowing, so the outer
                        // catch and finally see no open transaction.
                        if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                        throw;
                    }
                    // The export must see a committed crop; any other status, such as a rollback
                    // forced by _CalarFalhas, becomes an exception and leads to the fallback.
                    TransactionStatus st = t.Commit();
                    if (st != TransactionStatus.Committed)
                        throw new InvalidOperationException("o recorte temporario nao confirmou (" + st + ")");
                }
                // Set before exporting, so it records that a temporary crop was applied even if
                // later steps fail.
                MedidaRecorte = true;
                img = Exportar(doc, viewId);
                Stopwatch sw = Stopwatch.StartNew();
                // Example: a 720×480 image with 500 inked pixels gives about 0.00145, under 0.002,
                // so it is treated as blank and the plain export is used.
                double tinta = img != null ? FracaoDeTinta(img) : 0;
                MedidaDecodeMs += sw.ElapsedMilliseconds;
                if (img != null && tinta < 0.002)
                    throw new InvalidOperationException("o recorte temporario deu imagem em branco (tinta " + tinta.ToString("0.0000") + ")");
                string motivoFracoes = "";
                if (img != null)
                    fracoes = FracoesDosConflitos(doc, viewId, conflitos, out motivoFracoes);
                motivo = (img != null ? motivoFracoes : "sem imagem") + " (recorte temporario, desfeito; " + porque + ")";
            }
            catch (Exception ex)
            {
                falhou = true;
                fracoes = null;
                img = null;
                motivo = "sem recorte ativo; o recorte temporario falhou: " + ex.Message;
            }
            finally
            {
                try
                {
                    // Runs on success and failure alike, returning the view to its previous crop
                    // state.
                    if (grupo.HasStarted() && !grupo.HasEnded()) grupo.RollBack();
                }
                catch { }
                try { grupo.Dispose(); } catch { }
            }
            // After the rollback the view is uncropped again, so this fallback export shows the
            // original view and carries no fractions.
            if (falhou || img == null) return Exportar(doc, viewId);
            return img;
        }

        /// <summary>
        /// Caixa de recorte (no sistema do CropBox) que cobre os elementos da vista e
        /// os do modelo visíveis nela, com folga de 3%. Com caixa de corte 3D, os
        /// elementos do modelo são limitados a ela.
        /// </summary>
        internal static bool RecorteQueCobreTudo(Document doc, View v, out BoundingBoxXYZ caixa, out string porque)
        {
            caixa = null;
            porque = "";
            try
            {
                BoundingBoxXYZ crop = v.CropBox;
                if (crop == null) { porque = "sem CropBox"; return false; }
                // tf maps crop-local points to the model; its inverse expresses every corner in
                // crop coordinates, so the result can reuse tf directly.
                Transform tf = crop.Transform ?? Transform.Identity;
                Transform inv = tf.Inverse;
                View3D v3 = v as View3D;
                BoundingBoxXYZ secao = null;
                Transform invSecao = null;
                try
                {
                    // A section box and its inverse are read only for a 3D view with one active; a
                    // read failure is treated as no section box.
                    if (v3 != null && v3.IsSectionBoxActive)
                    {
                        secao = v3.GetSectionBox();
                        invSecao = (secao.Transform ?? Transform.Identity).Inverse;
                    }
                }
                catch { secao = null; }

                // Acumuladores: min X/Y/Z, max X/Y/Z e quantidade de cantos somados.
                double[] daVista = { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue, 0 };
                // The two accumulators stay separate so porque can report each source's count;
                // index 6 counts corners, so boxes equal that count divided by 8.
                double[] doModelo = { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue, 0 };

                // Each point is converted into crop coordinates before it widens the extents.
                Action<double[], XYZ> soma = (acc, p) =>
                {
                    XYZ q = inv.OfPoint(p);
                    if (q.X < acc[0]) acc[0] = q.X;
                    if (q.X > acc[3]) acc[3] = q.X;
                    if (q.Y < acc[1]) acc[1] = q.Y;
                    if (q.Y > acc[4]) acc[4] = q.Y;
                    if (q.Z < acc[2]) acc[2] = q.Z;
                    if (q.Z > acc[5]) acc[5] = q.Z;
                    acc[6]++;
                };
                // The three low bits of canto pick min or max for X, Y and Z; e.g. canto 5 (binary
                // 101) gives (mx.X, mn.Y, mx.Z). Corners pass through the box's own transform
                // first, so rotated boxes are bounded correctly.
                Action<double[], XYZ, XYZ, Transform> somaCaixa = (acc, mn, mx, t) =>
                {
                    for (int canto = 0; canto < 8; canto++)
                        soma(acc, t.OfPoint(new XYZ((canto & 1) == 0 ? mn.X : mx.X,
                            (canto & 2) == 0 ? mn.Y : mx.Y, (canto & 4) == 0 ? mn.Z : mx.Z)));
                };
                // Elements with no category are skipped, as are those in four fixed category ids.
                Func<Element, bool> ignorar = e =>
                {
                    Category cat = e.Category;
                    if (cat == null) return true;
                    long idCat = ElementIdCompat.ValorId(cat.Id);
                    return idCat == -2000301L || idCat == -2000500L || idCat == -2000536L || idCat == -2000278L;
                };

                // One stopwatch covers both passes, so time spent on view-owned elements also
                // counts against teto.
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    foreach (Element el in new FilteredElementCollector(doc).OwnedByView(v.Id))
                    {
                        try
                        {
                            if (ignorar(el)) continue;
                            BoundingBoxXYZ bb = el.get_BoundingBox(v);
                            if (bb != null)
                                somaCaixa(daVista, bb.Min, bb.Max, bb.Transform ?? Transform.Identity);
                        }
                        catch { }
                    }
                }
                catch { }

                // Time budget in milliseconds for the model pass: 350 with a section box, where
                // overrunning falls back to the whole section box, and 1500 without, where
                // overrunning fails.
                double teto = secao != null ? 350 : 1500;
                bool estourou = false;
                int cont = 0;
                foreach (Element el in new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType())
                {
                    // The clock is read only every 128 elements: (++cont & 127) == 0 holds at 128,
                    // 256 and so on.
                    if ((++cont & 127) == 0 && sw.ElapsedMilliseconds > teto)
                    {
                        estourou = true;
                        break;
                    }
                    try
                    {
                        // ignorar runs first and rejects null categories, so Category is non-null
                        // on the next line.
                        if (el.ViewSpecific || ignorar(el)) continue;
                        if (el.Category.CategoryType != CategoryType.Model) continue;
                        BoundingBoxXYZ bb = el.get_BoundingBox(v);
                        if (bb == null) continue;
                        Transform tEl = bb.Transform ?? Transform.Identity;
                        if (secao == null)
                        {
                            somaCaixa(doModelo, bb.Min, bb.Max, tEl);
                            continue;
                        }
                        // With a section box, corners go into section-local coordinates and are
                        // clipped to its extent; e.g. element X 0..20 against section X 5..10
                        // keeps 5..10, and an empty intersection is dropped.
                        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                        for (int canto = 0; canto < 8; canto++)
                        {
                            XYZ p = invSecao.OfPoint(tEl.OfPoint(new XYZ((canto & 1) == 0 ? bb.Min.X : bb.Max.X,
                                (canto & 2) == 0 ? bb.Min.Y : bb.Max.Y, (canto & 4) == 0 ? bb.Min.Z : bb.Max.Z)));
                            if (p.X < minX) minX = p.X;
                            if (p.X > maxX) maxX = p.X;
                            if (p.Y < minY) minY = p.Y;
                            if (p.Y > maxY) maxY = p.Y;
                            if (p.Z < minZ) minZ = p.Z;
                            if (p.Z > maxZ) maxZ = p.Z;
                        }
                        minX = Math.Max(minX, secao.Min.X);
                        maxX = Math.Min(maxX, secao.Max.X);
                        minY = Math.Max(minY, secao.Min.Y);
                        maxY = Math.Min(maxY, secao.Max.Y);
                        minZ = Math.Max(minZ, secao.Min.Z);
                        maxZ = Math.Min(maxZ, secao.Max.Z);
                        if (minX > maxX || minY > maxY || minZ > maxZ) continue;
                        // The clipped box carries the section's transform, so its corners return
                        // to the model and then into crop coordinates.
                        somaCaixa(doModelo, new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ),
                            secao.Transform ?? Transform.Identity);
                    }
                    catch { }
                }

                // Example: 24 accumulated corners give 3 boxes.
                string origem = "modelo: " + (int)(doModelo[6] / 8) + " caixa(s)";
                // On overrun without a section box the extent would be partial, so the method
                // fails; with one, the model extent becomes the whole section box.
                if (estourou)
                {
                    if (secao == null)
                    {
                        porque = "vista grande demais: " + sw.ElapsedMilliseconds + " ms sem caixa de corte";
                        return false;
                    }
                    doModelo = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue, 0 };
                    somaCaixa(doModelo, secao.Min, secao.Max, secao.Transform ?? Transform.Identity);
                    origem = "caixa de corte inteira (teto de " + teto + " ms)";
                }

                double[] tudo = new double[7];
                // Union of both sources; an empty accumulator's MaxValue and MinValue sentinels
                // lose to the other's values.
                for (int k = 0; k < 3; k++) tudo[k] = Math.Min(daVista[k], doModelo[k]);
                for (int k = 3; k < 6; k++) tudo[k] = Math.Max(daVista[k], doModelo[k]);
                tudo[6] = daVista[6] + doModelo[6];
                if (tudo[6] == 0)
                {
                    porque = "nada visivel na vista";
                    return false;
                }

                double x0 = tudo[0], y0 = tudo[1], z0 = tudo[2];
                double x1 = tudo[3], y1 = tudo[4], z1 = tudo[5];
                double largura = x1 - x0;
                double altura = y1 - y0;
                // Only X and Y are checked because they form the image frame.
                if (largura < 1e-6 || altura < 1e-6)
                {
                    porque = "extensao degenerada";
                    return false;
                }
                // Example: width 40 and height 25 give a margin of 1.2 on every side in both X and
                // Y.
                double folga = 0.03 * Math.Max(largura, altura);
                // Non-3D views keep their current crop depth. 3D views get the measured Z range
                // with at least 1 of margin, e.g. Z 0..10 gives folgaZ = max(1, 0.3) = 1 and a
                // range of -1..11.
                double zMin = crop.Min.Z;
                double zMax = crop.Max.Z;
                if (v3 != null)
                {
                    double folgaZ = Math.Max(1, 0.03 * Math.Max(1e-6, z1 - z0));
                    zMin = z0 - folgaZ;
                    zMax = z1 + folgaZ;
                }
                // The box keeps the original crop transform, so Min and Max are in the same system
                // as the accumulated coordinates.
                caixa = new BoundingBoxXYZ
                {
                    Transform = tf,
                    Min = new XYZ(x0 - folga, y0 - folga, zMin),
                    Max = new XYZ(x1 + folga, y1 + folga, zMax)
                };
                porque = origem + ", da vista: " + (int)(daVista[6] / 8) + ", em " + sw.ElapsedMilliseconds + " ms";
                return true;
            }
            catch (Exception ex)
            {
                porque = "erro: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Fração dos pixels não transparentes e não quase brancos. 1 em caso de falha.
        /// </summary>
        internal static double FracaoDeTinta(BitmapSource bmp)
        {
            try
            {
                // Conversion to Bgra32 gives four bytes per pixel in blue, green, red, alpha
                // order.
                FormatConvertedBitmap conv = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
                int largura = conv.PixelWidth;
                int altura = conv.PixelHeight;
                // An empty image counts as blank, so ExportarComCirculos rejects it.
                if (largura <= 0 || altura <= 0) return 0;
                byte[] px = new byte[largura * altura * 4];
                conv.CopyPixels(px, largura * 4, 0);
                long tinta = 0;
                for (int i = 0; i < px.Length; i += 4)
                {
                    // A pixel counts when it is not fully transparent and any channel is below
                    // 235: (240,240,240) is white, (240,240,200) is ink.
                    if (px[i + 3] > 0 && (px[i] < 235 || px[i + 1] < 235 || px[i + 2] < 235))
                        tinta++;
                }
                // The count is divided by the total number of pixels, including transparent ones.
                return tinta / ((double)largura * altura);
            }
            catch { return 1; }
        }

        /// <summary>
        /// A imagem da vista como o Revit a renderiza. null quando a vista não existe
        /// ou a exportação falha: a revisão segue sem imagem.
        /// </summary>
        public static BitmapSource Exportar(Document doc, long viewId)
        {
            if (doc == null) return null;
            try
            {
                View v = doc.GetElement(ElementIdCompat.DeId(viewId)) as View;
                if (v == null) return null;

                // The folder is created when missing; CreateDirectory does nothing if it already
                // exists.
                string pasta = Path.Combine(Path.GetTempPath(), "ArtemisPreview");
                Directory.CreateDirectory(pasta);
                _seq++;
                // Nome único por exportação.
                string baseNome = "revisao_" + viewId + "_" + _seq;

                // Fit to page with a 720 pixel size bounds the larger side of the image.
                ImageExportOptions opt = new ImageExportOptions
                {
                    FilePath = Path.Combine(pasta, baseNome),
                    ExportRange = ExportRange.SetOfViews,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_72,
                    ZoomType = ZoomFitType.FitToPage,
                    // 720 px do lado maior.
                    PixelSize = 720
                };
                opt.SetViewsAndSheets(new List<ElementId> { v.Id });

                Stopwatch sw = Stopwatch.StartNew();
                // ExportImage derives the output name from FilePath and may append a suffix, so
                // files are found below by prefix.
                doc.ExportImage(opt);
                MedidaExportMs += sw.ElapsedMilliseconds;
                sw.Restart();

                // Only the first matching .png is decoded and returned.
                foreach (string f in Directory.GetFiles(pasta, baseNome + "*"))
                {
                    if (!f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) continue;
                    // BitmapCacheOption.OnLoad + Freeze: o PNG é lido inteiro já na
                    // decodificação, sem stream retido, e o arquivo pode ser apagado.
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bi.UriSource = new Uri(f, UriKind.Absolute);
                    bi.EndInit();
                    bi.Freeze();
                    // A failed delete is ignored; the image is already fully in memory.
                    try { File.Delete(f); } catch { }
                    MedidaDecodeMs += sw.ElapsedMilliseconds;
                    return bi;
                }
                // When no PNG is found, the time is still recorded and null is returned.
                MedidaDecodeMs += sw.ElapsedMilliseconds;
            }
            catch (Exception ex)
            {
                // Errors are logged with the view id, and the caller gets null.
                SessaoRevisaoDV.Log("previa " + viewId + ": " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Apaga os avisos; havendo erro, desfaz a transação.
        /// </summary>
        private sealed class _CalarFalhas : IFailuresPreprocessor
        {
            /// <summary>
            /// Warnings are deleted so they don't stop the commit. Any other severity makes the
            /// whole transaction roll back, so Commit returns a status other than Committed. If
            /// reading the messages throws, processing continues.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                try
                {
                    bool temErro = false;
                    foreach (FailureMessageAccessor m in fa.GetFailureMessages())
                    {
                        if (m.GetSeverity() == FailureSeverity.Warning)
                            fa.DeleteWarning(m);
                        else
                            temErro = true;
                    }
                    if (temErro) return FailureProcessingResult.ProceedWithRollBack;
                }
                catch { }
                return FailureProcessingResult.Continue;
            }
        }
    }
    /// <summary>
    /// Groups the command data, temporary configuration and per-view plan carried together through
    /// a review batch; NivelGlobal starts at 100 unless set.
    /// </summary>
    public sealed class ContextoLoteRevisao
    {
        public ExternalCommandData CommandData;
        public ConfigTemporaria Config;
        public PlanoPorVista Plano;
        public int NivelGlobal = 100;
    }

}
