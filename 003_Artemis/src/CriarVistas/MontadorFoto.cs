using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CriarVistas
{

    /// <summary>Tudo o que o editor precisa de uma tentativa de foto: a imagem, o mapa (quando a
    /// posição está medida) e as margens do contexto. `Motivo` diz o porquê quando
    /// `Imagem` é null.</summary>
    public sealed class FotoEditor
    {
        public BitmapSource Imagem;
        public MapaFoto Mapa;                 // null = posição não medida / sem foto
        public ModoEditor Modo;
        public int Versao;
        public List<LimiteEditavel> Limites;
        public RetanguloModelo Contexto;      // os limites com a borda do contexto
        /// <summary>O registro dos limites na foto foi MEDIDO pelo detector de referência.</summary>
        public bool PosicaoMedida;
        public string Motivo;                 // quando Imagem == null
        public string Chip;                   // "Posição não medida" | "Foto indisponível" | null
        public long Ms;
        public string Detalhe;
        public Caixa3D Eixos3D;
        public Caixa3D Contexto3D;
        public Camera3D Camera;               // os números da câmera de onde saiu esta foto
        public bool AlcasPelaPremissa;
        /// <summary>Tem como ARRASTAR algo? Só com posição medida OU com a premissa do programa,
        /// e nunca em câmera de perspectiva.</summary>
        public bool TemAlcas { get {
            // Handles need both an image and a map. An estimated map alone is only enough when
            // AlcasPelaPremissa is set.
            if (Imagem == null || Mapa == null) return false;
            if (Camera != null && Camera.Perspectiva) return false;     // as alças só valem em foto ortogonal
            return (Mapa.Medido && PosicaoMedida) || AlcasPelaPremissa;
        } }
    }

    /// <summary>Montador: bytes BGRA da foto (do motor) + mapa + o que o detector de referência
    /// acha ou não acha na própria imagem; quando não acha, a posição fica como não medida.</summary>
    public static class MontadorFoto
    {
        public const string CHIP_NAO_MEDIDA = "Posição não medida";
        public const string CHIP_SEM_FOTO = "Foto indisponível";

        public static FotoEditor Montar(byte[] bgra, int largura, int altura, int stride,
                                 ModoEditor modo, int versao,
                                 List<LimiteEditavel> limites, RetanguloModelo referencia,
                                 RetanguloModelo contexto, OpcoesDeteccao o)
        {
            var sw = Stopwatch.StartNew();
            var f = new FotoEditor { Modo = modo, Versao = versao,
                Limites = limites, Contexto = contexto };
            // Runs before any early return, so the limits get their context window even when no
            // image came back.
            GeometriaEditor.MarcarContexto(limites, contexto);
            if (bgra == null || largura <= 0 || altura <= 0)
            {
                f.Motivo = "o Revit nao devolveu imagem";
                f.Chip = CHIP_SEM_FOTO;
                f.Detalhe = "foto indisponivel: " + f.Motivo;
                return f;
            }
            // A blank export is treated like a missing image, and no measured position is
            // attempted.
            if (DetectorReferencia.PareceBranca(bgra, largura, altura, stride))
            {
                f.Motivo = string.Format(CultureInfo.InvariantCulture, "o Revit exportou uma imagem vazia ({0}x{1})",
                    largura, altura);
                f.Chip = CHIP_SEM_FOTO;
                f.Detalhe = "foto indisponivel: " + f.Motivo;
                return f;
            }
            // The assumed placement predicts where the reference rectangle should fall; the
            // detector takes that prediction as a hint.
            MapaFoto premissa = MapaFoto.PelaPremissa(contexto, largura, altura);
            PrevisaoReferencia pr = null;
            if (premissa != null)
            {
                pr = new PrevisaoReferencia
                {
                    XEsq = premissa.Px(referencia.UEsq), XDir = premissa.Px(referencia.UDir),
                    YTopo = premissa.Py(referencia.VTopo), YBase = premissa.Py(referencia.VBase)
                };
            }
            ResultadoDeteccao d = DetectorReferencia.Detectar(bgra, largura, altura, stride, referencia, pr, o);
            if (d.Achou)
            {
                MapaFoto m = d.Mapa;
                double esq = m.Px(referencia.UEsq), dir = m.Px(referencia.UDir);
                double top = m.Py(referencia.VTopo), bas = m.Py(referencia.VBase);
                var contorno = new List<Point[]>();
                contorno.Add(new Point[] { new Point(esq, top), new Point(dir, top), new Point(dir, bas), new Point(esq, bas), new Point(esq, top) });
                byte vB, vG, vR;
                CorFantasma(out vB, out vG, out vR);
                // Paints over the detected reference outline with the pale fill colour. The radius
                // covers half the line thickness plus 1.5 px, so no edge pixels remain.
                DetectorReferencia.ApagarReferencia(bgra, largura, altura, stride, contorno, d.Espessura / 2.0 + 1.5, vB, vG, vR);
                f.Mapa = m; f.PosicaoMedida = true;
            }
            else
            {
                // No map is set, so TemAlcas stays false unless the assumption flag is set
                // somewhere else.
                f.Chip = CHIP_NAO_MEDIDA;
                f.Motivo = d.Motivo;
            }
            f.Imagem = Bitmap(bgra, largura, altura, stride);
            f.Detalhe = d.Detalhe;
            f.Ms = sw.ElapsedMilliseconds;
            return f;
        }

        /// <summary>A cor com que apagamos a referência: o azul do tema mesclado com branco,
        /// um azul acinzentado bem claro.</summary>
        public static void CorFantasma(out byte b, out byte g, out byte r)
        {
            Color baseM;
            try
            {
                baseM = (Color)ColorConverter.ConvertFromString(Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioHex);
            }
            catch { baseM = Color.FromRgb(30, 80, 160); }   // tema malformado: azul fixo
            const double MIX = 0.22;
            // Mixes 22% of the theme colour into white. A channel at 30 becomes 255 − 0.22·225 =
            // 205.5, which rounds to 206.
            r = (byte)System.Math.Round(255 - MIX * (255 - baseM.R), System.MidpointRounding.AwayFromZero);
            g = (byte)System.Math.Round(255 - MIX * (255 - baseM.G), System.MidpointRounding.AwayFromZero);
            b = (byte)System.Math.Round(255 - MIX * (255 - baseM.B), System.MidpointRounding.AwayFromZero);
        }

        public static BitmapSource Bitmap(byte[] bgra, int largura, int altura, int stride)
        {
            WriteableBitmap wb = new WriteableBitmap(largura, altura, 96, 96, PixelFormats.Bgra32, null);
            wb.WritePixels(new Int32Rect(0, 0, largura, altura), bgra, stride, 0);
            // Frozen, so the bitmap can cross threads to the UI.
            wb.Freeze();
            return wb;
        }
    }

    /// <summary>O resultado de uma tentativa de export da foto por um dos caminhos.</summary>
    public sealed class TiroFoto
    {
        public string Caminho;          // "A" ou "B"
        public bool Ok;                 // o caminho devolveu imagem
        public bool FalhaNoExport;      // ExportImage lançou
        public byte[] Px;               // quando Ok
        public int W, H, Stride;
        public string Motivo;           // quando falhou
        public string Resumo;           // "B (o grupo aberto nao exporta nesta sessao)"
    }
}
