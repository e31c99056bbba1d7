using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Prévia da Tag de Tubo sobre um tubo: as geradas na janela ficam na memória e vão para o
    /// cache em disco no salvar. O "extra" da chave de disco diz a posição, a inclinação e se é a
    /// prévia em camadas ("tubo|t6|pos|inc|camadas|c1|perpX|perpY", o PNG com a base e a tag lado
    /// a lado) ou pronta com o afastamento ("tubo|t6|pos|inc|pronta|offsetMm").
    /// </summary>
    public static class PreviaTagNoTuboAction
    {
        internal const string PREFIXO_EXTRA = "tubo|t6|";
        internal const string VERSAO_CAMADAS = "c1";

        private static int _emVoo;
        private static int _geracao;
        // Prévias geradas nesta sessão, ainda não gravadas: chave de disco e PNG.
        private static readonly List<KeyValuePair<ChavePreviaDisco, byte[]>> _geradas = new List<KeyValuePair<ChavePreviaDisco, byte[]>>();

        /// <summary>Quantas prévias no tubo estão no Revit agora.</summary>
        public static int EmVoo { get { return Volatile.Read(ref _emVoo); } }

        /// <summary>Sobe a cada Limpar: uma prévia pedida numa geração anterior não vale mais.</summary>
        public static int Geracao { get { return Volatile.Read(ref _geracao); } }

        public static void Limpar(Document doc)
        {
            lock (_geradas) _geradas.Clear();
            Interlocked.Increment(ref _geracao);
        }

        private static string _Base(string pos, bool? inclinado)
        {
            return PREFIXO_EXTRA + (pos ?? "") + "|" + (inclinado == true ? "1" : inclinado == false ? "0" : "x") + "|";
        }

        public static bool EhExtraCamadas(string extra)
        {
            return extra != null && extra.StartsWith(PREFIXO_EXTRA, StringComparison.Ordinal) && extra.Contains("|camadas|");
        }

        public static bool EhExtraCamadasAtual(string extra)
        {
            return EhExtraCamadas(extra) && extra.Contains("|camadas|" + VERSAO_CAMADAS + "|");
        }

        /// <summary>O afastamento (mm) de uma prévia pronta, como está no extra; "" nas camadas.</summary>
        public static string OffsetDoExtraTubo(string extra)
        {
            if (extra == null || EhExtraCamadas(extra)) return "";
            int i = extra.LastIndexOf("|pronta|", StringComparison.Ordinal);
            return i < 0 ? "" : extra.Substring(i + "|pronta|".Length);
        }

        internal static void Guardar(ChavePreviaDisco c, byte[] png)
        {
            if (c == null || png == null) return;
            lock (_geradas) _geradas.Add(new KeyValuePair<ChavePreviaDisco, byte[]>(c, png));
        }

        /// <summary>
        /// No salvar: grava no disco as prévias no tubo geradas neste Revit (ano). n = gravadas,
        /// rev = de outro ano (ficam de fora), mot = por que as outras não foram.
        /// </summary>
        public static string PadraoNoDisco(string ano, out int n, out int rev, out List<string> mot)
        {
            n = 0; rev = 0; mot = new List<string>();
            List<KeyValuePair<ChavePreviaDisco, byte[]>> fila;
            lock (_geradas) { fila = new List<KeyValuePair<ChavePreviaDisco, byte[]>>(_geradas); _geradas.Clear(); }
            foreach (KeyValuePair<ChavePreviaDisco, byte[]> g in fila)
            {
                if (!string.Equals(g.Key.Revit, ano ?? "", StringComparison.Ordinal)) { rev++; continue; }
                string motivo;
                if (CachePreviaDisco.Gravar(g.Key, g.Value, out motivo)) n++;
                else mot.Add(g.Key.Rotulo + ": " + motivo);
            }
            return "[PREVIAS] D-307 Tag de Tubo: " + n + " previa(s) no tubo gravada(s)" + (rev > 0 ? ", " + rev + " de outro Revit" : "")
                + (mot.Count > 0 ? ", " + mot.Count + " falha(s): " + string.Join("; ", mot) : "");
        }

        public static string MotivoSemTubo(bool? inclinado)
        {
            return inclinado == true ? "Sem tubo inclinado no projeto para a prévia"
                : inclinado == false ? "Sem tubo sem inclinação no projeto para a prévia" : "Sem tubo no projeto para a prévia";
        }

        /// <summary>O tubo mais comprido do projeto com a inclinação pedida (null = qualquer); os verticais não servem.</summary>
        public static Pipe EscolherTubo(Document doc, bool? inclinado)
        {
            Pipe melhor = null;
            double maior = 0;
            foreach (Pipe p in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>())
            {
                LocationCurve lc = p.Location as LocationCurve;
                if (lc == null || lc.Curve == null) continue;
                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                double horizontal = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (horizontal < 1e-6) continue;
                bool temInclinacao = Math.Abs(b.Z - a.Z) > 1e-6;
                if (inclinado.HasValue && inclinado.Value != temInclinacao) continue;
                if (horizontal > maior) { maior = horizontal; melhor = p; }
            }
            return melhor;
        }

        /// <summary>
        /// Gera as camadas da tag no tubo: numa transação desfeita ao fim, põe a tag no meio do
        /// tubo na vista ativa e exporta a vista sem a tag (base) e só com ela (tag).
        /// </summary>
        public static PreviaNoTubo GerarEmCamadas(Document doc, FamilySymbol simbolo, bool? inclinado, string pos, Pipe tubo,
            double offsetMm, Func<PreviaNoTubo> provisoria)
        {
            if (provisoria != null)
            {
                PreviaNoTubo p = provisoria();
                if (p != null && (p.Imagem != null || p.Camadas != null))
                {
                    p.Provisoria = true;
                    p.Definitiva = () => GerarEmCamadas(doc, simbolo, inclinado, pos, tubo, offsetMm, null);
                    return p;
                }
            }
            if (doc.IsModifiable) return PreviaNoTubo.ComMotivo("O projeto está em edição", true);
            View vista = doc.ActiveView;
            LocationCurve lc = tubo.Location as LocationCurve;
            if (vista == null || lc == null) return PreviaNoTubo.ComMotivo("Sem vista para a prévia no tubo", false);
            Interlocked.Increment(ref _emVoo);
            string pasta = Path.Combine(Path.GetTempPath(), "RaltaTixPrevias");
            string prefixo = "tubo_" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(pasta);
                using (var t = new Transaction(doc, "RaltaTix — Prévia no tubo"))
                {
                    t.Start();
                    try
                    {
                        XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                        XYZ meio = new XYZ((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
                        IndependentTag tag = IndependentTag.Create(doc, simbolo.Id, vista.Id, new Reference(tubo), false, TagOrientation.Horizontal, meio);
                        doc.Regenerate();
                        vista.HideElementsTemporary(new List<ElementId> { tag.Id });
                        _Exportar(doc, vista, Path.Combine(pasta, prefixo + "_base"));
                        vista.IsolateElementsTemporary(new List<ElementId> { tag.Id });
                        _Exportar(doc, vista, Path.Combine(pasta, prefixo + "_tag"));
                    }
                    finally { t.RollBack(); }
                }
                BitmapSource baseImg = _Ler(Directory.GetFiles(pasta, prefixo + "_base*.png"));
                BitmapSource tagImg = _Ler(Directory.GetFiles(pasta, prefixo + "_tag*.png"));
                if (baseImg == null || tagImg == null) return PreviaNoTubo.ComMotivo("A vista não exportou a prévia no tubo", false);
                // A perpendicular ao tubo na folha, em pixels por mm de afastamento: a largura da
                // imagem cobre a extensão horizontal do tubo (pés) na escala da vista.
                XYZ d = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
                double comp = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                double pxPorMm = baseImg.PixelWidth / Math.Max(1e-6, comp * 304.8 / Math.Max(1, vista.Scale));
                var c = new CamadasTubo { Base = baseImg, Tag = tagImg, PerpX = -d.Y / comp * pxPorMm, PerpY = -d.X / comp * pxPorMm };
                string versao = doc.Application != null ? doc.Application.VersionNumber : "";
                Guardar(CachePreviaDisco.MontarComExtra(simbolo.Family.Name, simbolo.Name, false, "", versao,
                    _Base(pos, inclinado) + "camadas|" + VERSAO_CAMADAS + "|" + c.PerpX.ToString("R", CultureInfo.InvariantCulture)
                    + "|" + c.PerpY.ToString("R", CultureInfo.InvariantCulture)), _PngLadoALado(baseImg, tagImg));
                return PreviaNoTubo.DeCamadas(c, offsetMm, tubo.Name);
            }
            catch (Exception ex) { return PreviaNoTubo.ComMotivo("A prévia no tubo falhou: " + ex.Message, false); }
            finally
            {
                Interlocked.Decrement(ref _emVoo);
                foreach (string f in Directory.GetFiles(pasta, prefixo + "*")) { try { File.Delete(f); } catch { } }
            }
        }

        private static void _Exportar(Document doc, View vista, string caminho)
        {
            var op = new ImageExportOptions
            {
                FilePath = caminho, ExportRange = ExportRange.SetOfViews, HLRandWFViewsFileType = ImageFileType.PNG,
                ImageResolution = ImageResolution.DPI_150, ZoomType = ZoomFitType.FitToPage, PixelSize = 512
            };
            op.SetViewsAndSheets(new List<ElementId> { vista.Id });
            doc.ExportImage(op);
        }

        private static BitmapSource _Ler(string[] arquivos)
        {
            foreach (string a in arquivos)
            {
                byte[] png = File.ReadAllBytes(a);
                if (!CachePreviaDisco.EhPng(png)) continue;
                return CachePreviaDisco.Decodificar(png);
            }
            return null;
        }

        // As duas camadas num PNG só: a base à esquerda, a tag à direita.
        private static byte[] _PngLadoALado(BitmapSource baseImg, BitmapSource tagImg)
        {
            int w = baseImg.PixelWidth, h = baseImg.PixelHeight;
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawImage(baseImg, new Rect(0, 0, w, h));
                dc.DrawImage(tagImg, new Rect(w, 0, w, h));
            }
            var rtb = new RenderTargetBitmap(2 * w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using (var ms = new MemoryStream()) { enc.Save(ms); return ms.ToArray(); }
        }

        // O PNG mais novo no disco da família/tipo/Revit cujo extra começa pelo dado; o extra achado volta junto.
        private static byte[] _MaisNovoNoDisco(string familia, string tipo, string versao, string inicioExtra, out string extra)
        {
            extra = null;
            string pasta = CachePreviaDisco.Pasta();
            if (string.IsNullOrEmpty(familia) || !Directory.Exists(pasta)) return null;
            string melhor = null, criadoMelhor = null;
            foreach (FileInfo f in new DirectoryInfo(pasta).GetFiles(CachePreviaDisco.PrefixoDaFamilia(CachePreviaDisco.NormalizarFamilia(familia)) + "*.json"))
            {
                Dictionary<string, string> d;
                try { d = CachePreviaDisco.LerJsonPlano(File.ReadAllText(f.FullName, new UTF8Encoding(false))); } catch { continue; }
                string v, x, criado;
                if (d == null || !d.TryGetValue("familia", out v) || v != familia || !d.TryGetValue("tipo", out v) || v != tipo) continue;
                if (!d.TryGetValue("revit", out v) || v != (versao ?? "")) continue;
                if (!d.TryGetValue("extra", out x) || x == null || !x.StartsWith(inicioExtra, StringComparison.Ordinal)) continue;
                d.TryGetValue("criado", out criado);
                if (melhor != null && string.CompareOrdinal(criado ?? "", criadoMelhor ?? "") <= 0) continue;
                melhor = Path.ChangeExtension(f.FullName, ".png");
                criadoMelhor = criado;
                extra = x;
            }
            if (melhor == null || !File.Exists(melhor)) return null;
            byte[] png = File.ReadAllBytes(melhor);
            return CachePreviaDisco.EhPng(png) ? png : null;
        }

        /// <summary>As camadas guardadas no disco para a família/tipo/posição/inclinação neste Revit; null sem elas.</summary>
        public static CamadasTubo CamadasGuardadasPorNome(string familia, string tipo, string pos, bool? inclinado, string versao)
        {
            string extra;
            byte[] png = _MaisNovoNoDisco(familia, tipo, versao, _Base(pos, inclinado) + "camadas|" + VERSAO_CAMADAS + "|", out extra);
            if (png == null) return null;
            string[] partes = extra.Split('|');
            double px, py;
            if (!double.TryParse(partes[partes.Length - 2], NumberStyles.Float, CultureInfo.InvariantCulture, out px)
                || !double.TryParse(partes[partes.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out py)) return null;
            BitmapSource lados = CachePreviaDisco.Decodificar(png);
            int w = lados.PixelWidth / 2;
            if (w < 1) return null;
            var baseImg = new CroppedBitmap(lados, new Int32Rect(0, 0, w, lados.PixelHeight));
            var tagImg = new CroppedBitmap(lados, new Int32Rect(w, 0, w, lados.PixelHeight));
            baseImg.Freeze();
            tagImg.Freeze();
            return new CamadasTubo { Base = baseImg, Tag = tagImg, PerpX = px, PerpY = py };
        }

        /// <summary>A prévia pronta guardada com o afastamento dado; null sem ela.</summary>
        public static ImageSource GuardadaPorNome(string familia, string tipo, string pos, bool? inclinado, string versao, double offsetMm)
        {
            string extra;
            byte[] png = _MaisNovoNoDisco(familia, tipo, versao,
                _Base(pos, inclinado) + "pronta|" + offsetMm.ToString("0.##", CultureInfo.InvariantCulture), out extra);
            return png == null || OffsetDoExtraTubo(extra) != offsetMm.ToString("0.##", CultureInfo.InvariantCulture) ? null : CachePreviaDisco.Decodificar(png);
        }
    }
}
