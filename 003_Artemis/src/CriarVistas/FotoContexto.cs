using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using RevitColor = Autodesk.Revit.DB.Color;

namespace CriarVistas
{
    // ============================================================================
    //  FotoContexto  --  a foto que o editor de limites pinta
    // ============================================================================
    //
    //   planta/corte: o recorte abre até o contexto, um retângulo VERMELHO marca os limites de
    //   hoje, a vista é exportada em PNG e tudo é desfeito; o MontadorFoto acha o retângulo na
    //   imagem e mede a posição. Caminho A: na própria vista; caminho B: numa cópia temporária.
    //   3D: a caixa abre até o contexto, a vista é exportada e o mapa sai pela premissa da
    //   câmera; a foto fica no CacheFoto3D até a caixa ou a câmera mudarem.
    public static class FotoContexto
    {
        private const int PX = 1400;
        private static readonly OpcoesDeteccao _opcoes = new OpcoesDeteccao();
        // o caminho A não deu imagem e o B deu: fica no B até fechar o Revit
        private static bool _soB;

        public static FotoEditor Tirar(Document doc, View v, ModoEditor modo, int versao, out string motivo)
        {
            RetanguloModelo refe;
            List<LimiteEditavel> limites = AplicadorLimites.LimitesAtuais(v, modo, out refe, out motivo);
            XYZ eU, eV;
            if (limites == null || !AplicadorLimites.Eixos(v, modo, out eU, out eV)) return null;
            RetanguloModelo ctx = modo == ModoEditor.Corte ? GeometriaEditor.ContextoCorte(refe) : GeometriaEditor.ContextoPlanta(refe);
            bool travarB;
            TiroFoto tiro = PlanoFoto.Escolher(_soB,
                () => _Tiro(doc, v, eU, eV, refe, ctx, false),
                () => _Tiro(doc, v, eU, eV, refe, ctx, true),
                s => DiagVistas.Log("[editor] foto: " + s), out travarB);
            if (travarB) _soB = true;
            FotoEditor f = MontadorFoto.Montar(tiro.Ok ? tiro.Px : null, tiro.W, tiro.H, tiro.Stride, modo, versao, limites, refe, ctx, _opcoes);
            if (!tiro.Ok && tiro.Motivo != null) f.Motivo = tiro.Motivo;
            f.Detalhe = (f.Detalhe ?? "") + " | " + tiro.Resumo;
            motivo = f.Motivo;
            return f;
        }

        public static FotoEditor Tirar3D(Document doc, View3D v, int versao, Caixa3D eixos, CacheFoto3D cache, out string motivo)
        {
            motivo = null;
            Caixa3D caixa = v != null && eixos != null ? AplicadorLimites.CaixaAtual(v, eixos) : null;
            Camera3D cam = v != null ? AplicadorLimites.Camera(v) : null;
            if (doc == null || caixa == null || cam == null) { motivo = "caixa de corte ilegivel"; return null; }
            bool ambigua;
            List<LimiteEditavel> limites = GeometriaCaixa3D.Limites(caixa, GeometriaCaixa3D.NomesFaces(caixa, cam, out ambigua));
            Caixa3D ctx = GeometriaCaixa3D.Contexto(caixa);
            GeometriaCaixa3D.MarcarContexto(limites, ctx);
            GeometriaCaixa3D.DirecaoNaTela(limites, eixos, cam);
            long id = v.Id.ValorId();
            CacheFoto3D.Entrada e = cache?.Ler(id);
            if (e == null || e.Camera == null || !e.Camera.Igual(cam) || GeometriaCaixa3D.TextoCaixa(e.Contexto) != GeometriaCaixa3D.TextoCaixa(ctx))
            {
                TiroFoto t = _Exportar(doc, v, () => v.SetSectionBox(AplicadorLimites.CaixaParaRevit(v, ctx)), false);
                e = new CacheFoto3D.Entrada { Contexto = ctx, Camera = cam, Eixos = eixos, Motivo = t.Ok ? null : t.Motivo };
                if (t.Ok)
                {
                    e.Imagem = MontadorFoto.Bitmap(t.Px, t.W, t.H, t.Stride);
                    e.Mapa = GeometriaCaixa3D.MapaPelaPremissa(ctx, cam, t.W, t.H);
                    e.AlcasPelaPremissa = true;
                    cache?.Guardar(id, e);
                }
                else e.Chip = MontadorFoto.CHIP_SEM_FOTO;
            }
            var f = new FotoEditor
            {
                Modo = ModoEditor.Caixa3D, Versao = versao, Limites = limites, Eixos3D = eixos, Contexto3D = ctx, Camera = cam,
                Imagem = e.Imagem, Mapa = e.Mapa, AlcasPelaPremissa = e.AlcasPelaPremissa, Chip = e.Chip, Motivo = e.Motivo
            };
            motivo = f.Motivo;
            return f;
        }

        // Um tiro de planta/corte: recorte no contexto + retângulo vermelho nos limites, na vista
        // (A) ou numa cópia temporária (B).
        private static TiroFoto _Tiro(Document doc, View v, XYZ eU, XYZ eV, RetanguloModelo refe, RetanguloModelo ctx, bool copia)
        {
            return _Exportar(doc, v, () => { }, copia, alvo =>
            {
                alvo.CropBox = AplicadorLimites.RecorteNovo(alvo, eU, eV, ctx);
                XYZ origem = alvo is ViewSection ? alvo.Origin : null;
                XYZ normal = alvo is ViewSection ? alvo.ViewDirection : null;
                XYZ[] p =
                {
                    AplicadorLimites.PontoNoPlano(eU, eV, refe.UEsq, refe.VBase, origem, normal),
                    AplicadorLimites.PontoNoPlano(eU, eV, refe.UDir, refe.VBase, origem, normal),
                    AplicadorLimites.PontoNoPlano(eU, eV, refe.UDir, refe.VTopo, origem, normal),
                    AplicadorLimites.PontoNoPlano(eU, eV, refe.UEsq, refe.VTopo, origem, normal),
                };
                var vermelho = new OverrideGraphicSettings().SetProjectionLineColor(new RevitColor(255, 0, 0));
                for (int i = 0; i < 4; i++)
                {
                    DetailCurve linha = doc.Create.NewDetailCurve(alvo, Line.CreateBound(p[i], p[(i + 1) % 4]));
                    alvo.SetElementOverrides(linha.Id, vermelho);
                }
            });
        }

        // Exporta a vista (ou a cópia) depois do preparo, numa transação que é desfeita.
        private static TiroFoto _Exportar(Document doc, View v, Action preparar3D, bool copia, Action<View> preparar = null)
        {
            var t = new TiroFoto { Caminho = copia ? "B" : "A" };
            string pasta = Path.Combine(Path.GetTempPath(), "ArtemisPreview");
            string nome = "editor_" + v.Id.ValorId() + "_" + Guid.NewGuid().ToString("N");
            using (var tx = new Transaction(doc, "RaltaTix - foto do editor"))
            {
                tx.Start();
                try
                {
                    View alvo = copia ? doc.GetElement(v.Duplicate(ViewDuplicateOption.Duplicate)) as View : v;
                    if (copia) alvo.Name = PlanoFoto.NovoNomeDeTemporaria();
                    preparar3D();
                    preparar?.Invoke(alvo);
                    doc.Regenerate();
                    Directory.CreateDirectory(pasta);
                    var opts = new ImageExportOptions
                    {
                        FilePath = Path.Combine(pasta, nome), ExportRange = ExportRange.SetOfViews,
                        HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG,
                        ImageResolution = ImageResolution.DPI_150, ZoomType = ZoomFitType.FitToPage, PixelSize = PX
                    };
                    opts.SetViewsAndSheets(new List<ElementId> { alvo.Id });
                    doc.ExportImage(opts);
                }
                catch (Exception ex) { t.FalhaNoExport = true; t.Motivo = "o export falhou (" + ex.Message + ")"; }
                finally { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); }
            }
            if (t.FalhaNoExport) return t;
            // O Revit pode sufixar o nome: busca pelo prefixo.
            string png = Directory.Exists(pasta)
                ? Directory.GetFiles(pasta, nome + "*").FirstOrDefault(a => a.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) : null;
            if (png == null) { t.FalhaNoExport = true; t.Motivo = "o Revit nao devolveu imagem"; return t; }
            try
            {
                BitmapSource bmp;
                using (var fs = File.OpenRead(png))
                    bmp = new FormatConvertedBitmap(new PngBitmapDecoder(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Bgra32, null, 0);
                t.W = bmp.PixelWidth; t.H = bmp.PixelHeight; t.Stride = t.W * 4;
                t.Px = new byte[t.Stride * t.H];
                bmp.CopyPixels(t.Px, t.Stride, 0);
                t.Ok = true;
            }
            catch (Exception ex) { t.Motivo = "PNG ilegivel (" + ex.Message + ")"; }
            finally { try { File.Delete(png); } catch { } }
            return t;
        }
    }
}
