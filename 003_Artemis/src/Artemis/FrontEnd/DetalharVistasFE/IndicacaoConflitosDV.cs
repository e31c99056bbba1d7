using System;
using System.Collections.Generic;
using System.IO;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>Indica os pontos de conflito na vista revisada com controles graficos temporarios
    /// (<see cref="TemporaryGraphicsManager.AddControl"/>): um anel em cada ponto. O anel nao e
    /// elemento do modelo.</summary>
    internal static class IndicacaoConflitosDV
    {
        /// <summary>
        /// Ring images are square bitmaps of this many pixels per side; the value is also part of
        /// the cached file name.
        /// </summary>
        private const int LADO = 64; // pixeis

        private static string _arquivo;
        /// <summary>O documento onde os circulos foram colocados, para remove-los depois.</summary>
        private static Document _docDosIndices;
        private static string _arquivoSeta; // anel dos avisos
        /// <summary>BMP do anel (64x64, fundo RGB 0,128,128) gravado na pasta temporaria.</summary>
        public static string ArquivoAnel() { return ArquivoAnel(false); }
        /// <summary><paramref name="seta"/> = true usa o arquivo dos avisos, com a cor do botao primario.</summary>
        public static string ArquivoAnel(bool seta)
        {
            string cache = seta ? _arquivoSeta : _arquivo;
            // The path is cached only while the file still exists; if the temp file was deleted,
            // it is rewritten.
            if (cache != null && File.Exists(cache)) { return cache; }
            string dir = Path.Combine(Path.GetTempPath(), "Artemis");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(
                dir,
                (seta ? "revisao_anel_seta_v1_" : "revisao_anel_v1_") + LADO + ".bmp");
            ResolverCor(seta, out byte r, out byte g, out byte b);
            // An existing file with the same name is overwritten, so a theme colour change takes
            // effect once the cache is empty.
            File.WriteAllBytes(path, _BmpAnel(LADO, r, g, b)); // cor do ArtemisTheme
            if (seta) { _arquivoSeta = path; }
            else { _arquivo = path; }
            return path;
        }

        /// <summary>Cor do anel (ponto de conflito) e da seta (aviso) a partir do ArtemisTheme;
        /// vermelho quando a cor do tema nao e valida.</summary>
        static void ResolverCor(bool seta, out byte r, out byte g, out byte b)
        {
            // Red default, kept when conversion throws or the theme string is not a valid colour.
            r = 0xDC; g = 0x26; b = 0x26;
            try
            {
                var cor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                    seta ? ArtemisTheme.BotaoPrimarioHex : ArtemisTheme.StatusErroTextoHex);
                r = cor.R; g = cor.G; b = cor.B;
            }
            catch { /* tema com cor invalida: fica o vermelho */ }
        }
        internal static byte[] _BmpAnel(int lado, byte r, byte g, byte b)
        {
            // BMP rows are padded to a multiple of 4 bytes. Example: lado 64 gives 192 bytes per
            // row, no padding; lado 10 gives 30, padded to 32.
            int stride = ((lado * 3) + 3) / 4 * 4;
            int dados = stride * lado;
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write((byte)'B'); bw.Write((byte)'M');
                // File size is the 54-byte header (14 file + 40 info) plus pixel data; pixels
                // start at offset 54.
                bw.Write(54 + dados); bw.Write(0); bw.Write(54);
                // A positive height means rows are stored bottom to top.
                bw.Write(40); bw.Write(lado); bw.Write(lado);
                // 24 bits per pixel, no compression (0).
                bw.Write((short)1); bw.Write((short)24); bw.Write(0);
                // 2835 pixels per metre is about 72 DPI.
                bw.Write(dados); bw.Write(2835); bw.Write(2835); bw.Write(0); bw.Write(0);
                // anel: raio externo lado/2 - 2, espessura 5
                var cx = (lado - 1) / 2.0;
                // For lado 64: centre 31.5, outer radius 30, inner 25, so the ring is 5 pixels
                // thick with a 2-pixel margin.
                var outer = lado / 2.0 - 2;
                var inner = outer - 5;
                // BMP e' de baixo para cima: a ordem das linhas nao importa, o anel e simetrico
                for (int y = 0; y < lado; y++)
                {
                    for (int x = 0; x < lado; x++)
                    {
                        var dist = Math.Sqrt((x - cx) * (x - cx) + (y - cx) * (y - cx));
                        if (dist <= outer && dist >= inner)
                        {
                            // BMP pixels are written in B, G, R order.
                            bw.Write(b); bw.Write(g); bw.Write(r);
                        }
                        else
                        {
                            // Background is RGB 0,128,128, written as B=128, G=128, R=0.
                            bw.Write((byte)128); bw.Write((byte)128); bw.Write((byte)0);
                        }
                    }
                    // Pads each row up to the stride; this does nothing when lado*3 is already a
                    // multiple of 4.
                    for (int p = lado * 3; p < stride; p++) { bw.Write((byte)0); }
                }

                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>Ponto do conflito na coordenada do modelo: X/Y/Z quando informados;
        /// com X=Y=Z=0, recompoe o ponto a partir de U/V no plano da vista.</summary>
        internal static XYZ PontoDoConflito(View v, ConflitoResidualVista c)
        {
            if (c == null) { return null; }
            // Only an exact (0,0,0) is treated as "not informed", so a real conflict at the model
            // origin is rebuilt from U/V.
            if (Math.Abs(c.X) > 1e-9 || Math.Abs(c.Y) > 1e-9 || Math.Abs(c.Z) > 1e-9)
            {
                return new XYZ(c.X, c.Y, c.Z);
            }

            try
            {
                var dirX = v.RightDirection;
                var dirY = v.UpDirection;
                var dirZ = v.ViewDirection;
                // Distance from the view plane to the origin along ViewDirection; the rebuilt
                // point lies on that plane.
                var d = dirZ.DotProduct(v.Origin);
                // U and V are taken as coordinates along RightDirection and UpDirection measured
                // from the world origin, not from v.Origin.
                return dirX.Multiply(c.U).Add(dirY.Multiply(c.V)).Add(dirZ.Multiply(d));
            }
            catch { return null; }
        }

        private static readonly List<int> _indices = new List<int>();

        public static void Limpar(Document doc)
        {
            // a camada sem clique tambem e limpa aqui
            try { CamadaCirculosDV.Limpar(); }
            catch { }
            // The click-free layer was already cleared above, so returning here skips only the
            // temporary controls.
            if (_indices.Count == 0) { return; }
            // Controls are removed from the document they were added to, which may differ from the
            // one passed in.
            var d = _docDosIndices ?? doc;
            if (d == null) { _indices.Clear(); return; }
            try
            {
                var tgm = TemporaryGraphicsManager.GetTemporaryGraphicsManager(d);
                foreach (var i in _indices)
                {
                    try { tgm.RemoveControl(i); }
                    catch { }
                }
            }
            catch (Exception ex) { SessaoRevisaoDV.Log("limpar circulos: " + ex.Message); }
            // Indices are dropped even when removal fails, so later calls do not try to remove
            // them again.
            _indices.Clear();
            _docDosIndices = null;
        }

        /// <summary>Desenha um circulo ancorado a cada conflito.</summary>
        public static int Mostrar(
            Document doc,
            View v,
            IList<ConflitoResidualVista> conflitos,
            UIDocument redesenharEm = null,
            UIApplication app = null)
        {
            // Always clears the previous marks first, even when the input is invalid and nothing
            // is drawn.
            Limpar(doc);
            if (doc == null || v == null || conflitos == null || conflitos.Count == 0) { return 0; }

            // camada sem clique, quando ligada
            if (app != null && CamadaCirculosDV.Ligada())
            {
                var nCam = CamadaCirculosDV.Mostrar(app, v, conflitos, SessaoRevisaoDV.HwndDaFrente);
                SessaoRevisaoDV.Log(
                    $"circulos na vista {v.Id.ValorId()}: {nCam} ponto(s) de {conflitos.Count} para a camada sem clique " +
                    "(desenhados: ver 'camada:')");
                // The click-free layer replaces the temporary controls; no rings are added in this
                // case.
                return nCam;
            }

            string img;
            string imgSeta;
            try
            {
                img = ArquivoAnel(false);
                imgSeta = ArquivoAnel(true);
            }
            catch (Exception ex) { SessaoRevisaoDV.Log("anel: " + ex.Message); return 0; }

            int n = 0;
            try
            {
                var tgm = TemporaryGraphicsManager.GetTemporaryGraphicsManager(doc);
                void add()
                {
                    foreach (var c in conflitos)
                    {
                        var xyz = PontoDoConflito(v, c);
                        if (xyz == null) continue;
                        try
                        {
                            // aviso usa o arquivo da seta
                            _indices.Add(tgm.AddControl(new InCanvasControlData(c.Aviso ? imgSeta : img, xyz), v.Id));
                            n++;
                        }
                        catch (ModificationOutsideTransactionException) { throw; }
                        catch (Exception ex) { SessaoRevisaoDV.Log("circulo: " + ex.Message); }
                    }
                }

                // First tries without a transaction. If Revit demands one, it retries inside a
                // transaction; controls added before the throw stay in _indices and n.
                try { add(); }
                catch (ModificationOutsideTransactionException)
                {
                    using (var t = new Transaction(doc, "RaltaTix - indicação de conflitos"))
                    {
                        t.Start();
                        add();
                        t.Commit();
                    }
                }

                // Only set when no exception escaped; otherwise Limpar falls back to the document
                // it is given.
                _docDosIndices = doc;
            }
            catch (Exception ex) { SessaoRevisaoDV.Log("mostrar circulos: " + ex.Message); }

            // o circulo so aparece na tela quando a vista redesenha
            if (n > 0 && redesenharEm != null && Redesenhar(redesenharEm, v))
            {
                SessaoRevisaoDV.Log($"circulos na vista {v.Id.ValorId()}: {n} de {conflitos.Count} (vista redesenhada)");
            }
            else SessaoRevisaoDV.Log($"circulos na vista {v.Id.ValorId()}: {n} de {conflitos.Count}");
            return n;
        }

        private static bool Redesenhar(UIDocument uidoc, View v)
        {
            try
            {
                var ativa = uidoc.ActiveView;
                // RefreshActiveView only redraws the active view, so a different view is not
                // refreshed.
                if (ativa == null || ativa.Id != v.Id) { return false; }

                uidoc.RefreshActiveView();
                return true;
            }
            catch (Exception ex) { SessaoRevisaoDV.Log("redesenhar a vista: " + ex.Message); return false; }
        }
    }
}
