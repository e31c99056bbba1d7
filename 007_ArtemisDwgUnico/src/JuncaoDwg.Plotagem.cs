/*
 * Sets up paper layouts in the merged document: their page and plot settings and the order of
 * their viewports. CopiarPlotagem carries a source layout's page setup to a new layout.
 * AjustarVariaveisDoLayoutCorrente then replaces flags, limits and extents from the source header
 * when that layout was the source's current paper space. ConfigurarPagina gives a layout with an
 * empty page a paper from its extent, through MidiaPdf or NomePapel, and fits the main viewport to
 * it. AcharGeral and NormalizarViewports choose the main viewport and move the other viewports
 * after it in the block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Collections;
using ACadSharp.Tables;
using CSMath;

namespace Artemis.DwgUnico
{
    public sealed partial class JuncaoDwg
    {
        internal static bool PaginaVazia(PlotSettings p)
        {
            // !(x > 0) also treats NaN sizes as empty.
            return string.IsNullOrWhiteSpace(p.PaperSize) || !(p.PaperWidth > 0) || !(p.PaperHeight > 0);
        }

        /// <summary>
        /// Cada folha leva a configuracao de plotagem da propria prancha (pagina,
        /// impressora, papel, margens, rotacao, limites).
        /// </summary>
        static void CopiarPlotagem(Layout de, Layout para, Action<string> aviso)
        {
            // On failure, the fields set before the error stay copied and the rest keep the new
            // layout's values; this only triggers the warning, not an exception.
            try
            {
                para.PageName = de.PageName;
                para.SystemPrinterName = de.SystemPrinterName;
                para.PaperSize = de.PaperSize;
                para.PaperWidth = de.PaperWidth;
                para.PaperHeight = de.PaperHeight;
                para.UnprintableMargin = de.UnprintableMargin;
                para.PlotOriginX = de.PlotOriginX;
                para.PlotOriginY = de.PlotOriginY;
                para.WindowLowerLeftX = de.WindowLowerLeftX;
                para.WindowLowerLeftY = de.WindowLowerLeftY;
                para.WindowUpperLeftX = de.WindowUpperLeftX;
                para.WindowUpperLeftY = de.WindowUpperLeftY;
                para.NumeratorScale = de.NumeratorScale;
                para.DenominatorScale = de.DenominatorScale;
                para.Flags = de.Flags;
                para.PaperUnits = de.PaperUnits;
                para.PaperRotation = de.PaperRotation;
                para.PlotType = de.PlotType;
                para.StyleSheet = de.StyleSheet;
                para.ScaledFit = de.ScaledFit;
                para.StandardScale = de.StandardScale;
                para.ShadePlotMode = de.ShadePlotMode;
                para.ShadePlotResolutionMode = de.ShadePlotResolutionMode;
                para.ShadePlotDPI = de.ShadePlotDPI;
                para.PaperImageOrigin = de.PaperImageOrigin;
                para.PlotViewName = de.PlotViewName;
                para.MinLimits = de.MinLimits;
                para.MaxLimits = de.MaxLimits;
                para.MinExtents = de.MinExtents;
                para.MaxExtents = de.MaxExtents;
                para.InsertionBasePoint = de.InsertionBasePoint;
                para.Elevation = de.Elevation;
                para.Origin = de.Origin;
                para.XAxis = de.XAxis;
                para.YAxis = de.YAxis;
                para.LayoutFlags = de.LayoutFlags;
            }
            catch (Exception e)
            {
                aviso("configuracao de plotagem da folha '" + de.Name + "' copiada pela metade: " + e.Message);
            }
        }

        /// <summary>
        /// Viewport geral da folha: o de menor Id na camada "0"; senao, o de
        /// menor Id.
        /// </summary>
        public static Viewport AcharGeral(BlockRecord blk)
        {
            // Sorted by Id, so the earliest viewport wins when several are on layer "0".
            List<Viewport> vps = blk.Entities.OfType<Viewport>().OrderBy(delegate (Viewport v) { return v.Id; }).ToList();
            return vps.FirstOrDefault(delegate (Viewport v) { return v.Layer != null && v.Layer.Name == "0"; }) ?? vps.FirstOrDefault();
        }

        /// <summary>
        /// Viewports que vem antes do geral no bloco passam para depois dele.
        /// </summary>
        static void NormalizarViewports(BlockRecord blk, Viewport geral)
        {
            // Without a main viewport there is nothing to order against.
            if (geral == null) return;
            List<Viewport> antes = new List<Viewport>();
            // Collects the viewports that come before the main one in block order.
            foreach (Entity e in blk.Entities.ToList())
            {
                if (e == geral) break;
                Viewport vp = e as Viewport;
                if (vp != null) antes.Add(vp);
            }
            foreach (Viewport vp in antes)
            {
                // Cloning, adding at the end and removing the original moves the viewport after
                // the main one. The clone is pointed at the same clip boundary as the original.
                Viewport copia = (Viewport)vp.Clone();
                blk.Entities.Add(copia);
                if (vp.Boundary != null) copia.Boundary = vp.Boundary;
                blk.Entities.Remove(vp);
            }
        }

        /// <summary>
        /// Folha que era o papel corrente da prancha: PSLTSCALE, LIMCHECK,
        /// limites, extensoes e ponto base vem do cabecalho da fonte.
        /// </summary>
        static void AjustarVariaveisDoLayoutCorrente(CadDocument src, Layout lsrc, Layout novo, FolhaRelatorio rel)
        {
            // Only the layout bound to "*Paper_Space" had its settings in the source header.
            if (lsrc.AssociatedBlock == null || !string.Equals(lsrc.AssociatedBlock.Name, "*Paper_Space", StringComparison.OrdinalIgnoreCase))
                return;
            bool psltscale = src.Header.PaperSpaceLineTypeScaling == ACadSharp.Header.SpaceLineTypeScaling.Viewport;
            bool limites = src.Header.LimitCheckingOn;
            // Both flags are cleared and set again from the header, so the layout copy's own
            // values for them are dropped.
            LayoutFlags f = novo.LayoutFlags & ~(LayoutFlags.PaperSpaceLinetypeScaling | LayoutFlags.LimitsChecking);
            if (psltscale) f |= LayoutFlags.PaperSpaceLinetypeScaling;
            if (limites) f |= LayoutFlags.LimitsChecking;
            // Reported only when the flags actually change.
            if (f != novo.LayoutFlags)
                rel.Renomeadas.Add("layout: flags " + (int)novo.LayoutFlags + " -> " + (int)f + " (PSLTSCALE do cabecalho da fonte = " + (psltscale ? 1 : 0) + ")");
            novo.LayoutFlags = f;
            // Limits, extents and base point also come from the header, replacing what
            // CopiarPlotagem copied.
            novo.MinLimits = src.Header.PaperSpaceLimitsMin;
            novo.MaxLimits = src.Header.PaperSpaceLimitsMax;
            novo.MinExtents = src.Header.PaperSpaceExtMin;
            novo.MaxExtents = src.Header.PaperSpaceExtMax;
            novo.InsertionBasePoint = src.Header.PaperSpaceInsertionBase;
        }

        /// <summary>
        /// Pagina vazia na fonte ganha papel do tamanho da extensao: midia ISO do
        /// 'DWG To PDF.pc3' quando houver, senao papel proprio; a vista geral e
        /// ajustada a folha. Devolve a linha do relatorio (null se a pagina ja existia).
        /// </summary>
        internal static string ConfigurarPagina(Layout l, Viewport geral, BoundingBox? ext, double mmPorUnidade, CadDocument docSeCorrente)
        {
            // A page that already has a paper is left as it is and nothing is reported.
            if (!PaginaVazia(l)) return null;
            if (!ext.HasValue) return "pagina: vazia na fonte e sem extensao de papel valida - mantida vazia";
            BoundingBox b = ext.Value;
            double w = b.Max.X - b.Min.X;
            double h = b.Max.Y - b.Min.Y;
            // Zero, negative or NaN size cannot become a paper.
            if (!(w > 0) || !(h > 0)) return "pagina: vazia na fonte e extensao de papel degenerada - mantida vazia";

            // Rounded to 0.001 mm before matching. A centimetre drawing with a 42 x 29.7 extent
            // gives 420 x 297 mm, which is A3 landscape.
            double wMm = Math.Round(w * mmPorUnidade, 3);
            double hMm = Math.Round(h * mmPorUnidade, 3);
            l.PageName = "";
            double wIso, hIso;
            string midia = MidiaPdf(wMm, hMm, out wIso, out hIso);
            if (midia != null)
            {
                l.SystemPrinterName = PlotterPdf;
                l.PaperSize = midia;
                l.PaperWidth = wIso;
                l.PaperHeight = hIso;
            }
            else
            {
                // No ISO media fits: no plotter is set and the custom paper name from NomePapel is
                // used.
                l.SystemPrinterName = "none_device";
                l.PaperSize = NomePapel(wMm, hMm);
                l.PaperWidth = wMm;
                l.PaperHeight = hMm;
            }
            l.PaperRotation = PlotRotation.NoRotation;
            l.PaperUnits = PlotPaperUnits.PlotInMillimeters;
            l.UnprintableMargin = new PaperMargin(0, 0, 0, 0);
            l.PlotType = PlotType.Layout;
            l.PlotOriginX = 0;
            l.PlotOriginY = 0;
            l.NumeratorScale = 1;
            // A scale of 1 to 1/mmPorUnidade: with centimetres, 1 mm of paper is 0.1 drawing unit,
            // so the sheet plots at true size.
            l.DenominatorScale = 1 / mmPorUnidade;
            // The standard 1:1 scale is set only when one drawing unit is one millimetre.
            if (Math.Abs(mmPorUnidade - 1) < 1e-12)
            {
                l.Flags |= PlotFlags.UseStandardScale;
                l.ScaledFit = ScaledType.OneToOne;
                l.StandardScale = 1;
            }
            else
            {
                l.Flags &= ~PlotFlags.UseStandardScale;
            }
            // Shifts the extent's lower-left corner to the paper's origin.
            l.PaperImageOrigin = new XY(-b.Min.X, -b.Min.Y);
            l.MinLimits = new XY(b.Min.X, b.Min.Y);
            l.MaxLimits = new XY(b.Max.X, b.Max.Y);
            // Header limits change only for the destination's current paper space.
            if (docSeCorrente != null && l.AssociatedBlock != null && string.Equals(l.AssociatedBlock.Name, "*Paper_Space", StringComparison.OrdinalIgnoreCase))
            {
                docSeCorrente.Header.PaperSpaceLimitsMin = new XY(b.Min.X, b.Min.Y);
                docSeCorrente.Header.PaperSpaceLimitsMax = new XY(b.Max.X, b.Max.Y);
            }

            double cx = (b.Min.X + b.Max.X) / 2;
            double cy = (b.Min.Y + b.Max.Y) / 2;
            if (geral != null)
            {
                // The main viewport is centred on the sheet and made 10% larger than the extent in
                // each direction: 420 x 297 gives 462 x 326.7.
                geral.Center = new XYZ(cx, cy, 0);
                geral.Width = w * 1.1;
                geral.Height = h * 1.1;
                geral.ViewCenter = new XY(cx, cy);
                geral.ViewHeight = h * 1.1;
            }
            return "pagina: vazia na fonte -> " + l.SystemPrinterName + " " + l.PaperSize +
                (midia == null ? " (sem midia ISO do DWG To PDF.pc3 para este tamanho/orientacao: impressora a escolher)" : "") +
                " " + wMm.ToString("0.###", CI) + "x" + hMm.ToString("0.###", CI) + " mm, escala 1 mm = " +
                (1 / mmPorUnidade).ToString("0.####", CI) + " un, folha " + F(b.Min) + "-" + F(b.Max) + ", limites=folha" +
                (geral != null ? "" : " (sem viewport geral: vista inicial nao ajustada)");
        }
    }
}
