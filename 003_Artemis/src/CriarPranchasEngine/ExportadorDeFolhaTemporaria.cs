using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>Exporta uma vista ou folha como PNG numa pasta temporária.</summary>
    public static class ExportadorDeFolhaTemporaria
    {
        /// <summary>O caminho do PNG exportado, ou nulo quando o Revit não gerou a imagem.</summary>
        public static string Exportar(Document doc, ElementId vistaId, string pasta, string nome, int px)
        {
            Directory.CreateDirectory(pasta);
            string baseArq = Path.Combine(pasta, nome);
            var op = new ImageExportOptions
            {
                FilePath = baseArq, ExportRange = ExportRange.SetOfViews, ZoomType = ZoomFitType.FitToPage,
                PixelSize = px, HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150,
            };
            op.SetViewsAndSheets(new List<ElementId> { vistaId });
            doc.ExportImage(op);
            // O Revit acrescenta o tipo e o nome da vista ao arquivo: vale o PNG mais novo com o nome pedido.
            return Directory.GetFiles(pasta, nome + "*.png").Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName;
        }
    }

    /// <summary>Recortes de PNG: um pedaço por frações da imagem, ou só o conteúdo (sem a borda branca).</summary>
    public static class RecorteDeImagem
    {
        /// <summary>Grava em <paramref name="saida"/> o pedaço entre as frações (x da esquerda, y de cima).</summary>
        public static string Pedaco(string arquivo, double x0, double y0, double x1, double y1, string saida)
        {
            using (var bmp = new System.Drawing.Bitmap(arquivo))
            {
                int l = _Px(Math.Min(x0, x1), bmp.Width), r = _Px(Math.Max(x0, x1), bmp.Width);
                int t = _Px(Math.Min(y0, y1), bmp.Height), b = _Px(Math.Max(y0, y1), bmp.Height);
                if (r - l < 1 || b - t < 1) return null;
                using (var peca = bmp.Clone(new System.Drawing.Rectangle(l, t, r - l, b - t), bmp.PixelFormat))
                    peca.Save(saida, System.Drawing.Imaging.ImageFormat.Png);
            }
            return saida;
        }

        /// <summary>Corta o PNG (no lugar) até o que não é branco, com a margem em pixels.</summary>
        public static void PeloConteudo(string png, int margem)
        {
            System.Drawing.Rectangle caixa;
            System.Drawing.Bitmap peca;
            using (var bmp = new System.Drawing.Bitmap(png))
            {
                int l = bmp.Width, t = bmp.Height, r = -1, b = -1;
                for (int y = 0; y < bmp.Height; y++)
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        var c = bmp.GetPixel(x, y);
                        if (c.A < 16 || (c.R > 245 && c.G > 245 && c.B > 245)) continue;
                        l = Math.Min(l, x); r = Math.Max(r, x); t = Math.Min(t, y); b = Math.Max(b, y);
                    }
                if (r < 0) return;
                l = Math.Max(0, l - margem); t = Math.Max(0, t - margem);
                r = Math.Min(bmp.Width - 1, r + margem); b = Math.Min(bmp.Height - 1, b + margem);
                caixa = new System.Drawing.Rectangle(l, t, r - l + 1, b - t + 1);
                peca = bmp.Clone(caixa, bmp.PixelFormat);
            }
            using (peca) peca.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        }

        static int _Px(double f, int n) => (int)Math.Round(Math.Max(0, Math.Min(1, f)) * n);
    }
}
