using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Prévia da vista pelo próprio Revit, por ExportImage. A tela só lê o arquivo pronto.
    ///
    /// 1) O VersionGuid da vista entra na chave e no nome do arquivo. Mudar a vista muda o guid,
    ///    o que invalida a prévia anterior.
    /// 2) Uma falha fica guardada na sessão e não é refeita até ser esquecida ou limpa.
    ///
    /// Cada exportação vai para o log de diagnóstico quando a saída de dados está ligada.</summary>
    public static class PreviaDeVista
    {
        public const int PX_PADRAO = 700;

        private static readonly Dictionary<string, string> _arquivos = new Dictionary<string, string>();
        private static readonly HashSet<string> _falhas = new HashSet<string>();
        private static readonly object _trava = new object();
        private static readonly object _travaLog = new object();

        /// <summary>Pasta temporária de todas as prévias. <c>Limpar</c> apaga só a pasta do
        /// documento atual.</summary>
        public static string PastaRaiz
        {
            get { return Path.Combine(Path.GetTempPath(), "Artemis_Preview"); }
        }

        public static string CaminhoDoLog
        {
            get
            {
                // A variável de ambiente vale quando é um caminho absoluto terminado em .log;
                // senão o log fica na pasta de dados do usuário.
                try
                {
                    string caminho = Environment.GetEnvironmentVariable("ARTEMIS_CP_PREVIA_DIAG");
                    if (!string.IsNullOrWhiteSpace(caminho) && Path.IsPathRooted(caminho)
                        && caminho.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                        return caminho;

                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Artemis", "criar_pranchas_diag.log");
                }
                catch { return null; }
            }
        }

        private static void _Log(string linha)
        {
            try
            {
                if (!Artemis.SaidaDeDados.Ligada) return;
                string c = CaminhoDoLog;
                if (c == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(c));
                lock (_travaLog)
                    File.AppendAllText(c, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [previa] " + linha + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>Solta o cache inteiro (arquivos e falhas) e esquece a pasta do documento.
        /// Também apaga essa pasta para não acumular.</summary>
        public static void Limpar()
        {
            string velha;
            lock (_trava) { _arquivos.Clear(); _falhas.Clear(); velha = _pastaDoc; _pastaDoc = null; }
            try { if (!string.IsNullOrEmpty(velha) && Directory.Exists(velha)) Directory.Delete(velha, true); }
            catch { }
        }

        /// <summary>True se já existir uma previa pronta em disco para esta vista, sem chamar
        /// o Revit.</summary>
        public static bool TemNoCache(ElementId viewId, int px = PX_PADRAO)
        {
            if (viewId == null) return false;
            long v;
            // A failing id conversion reports "not cached" rather than throwing, so callers can
            // probe any id.
            try { v = viewId.ValorId(); } catch { return false; }

            // The prefix omits the version guid, so any cached version of the view at this size
            // counts, even one made before the view changed.
            string prefixo = v + "_" + px + "_";
            List<string> existentes;
            lock (_trava)
            {
                existentes = _arquivos.Where(kv => kv.Key.StartsWith(prefixo, System.StringComparison.Ordinal))
                    .Select(kv => kv.Value).ToList();
            }
            // Paths are copied out under the lock and checked on disk outside it, so file I/O
            // never holds the cache lock.
            foreach (var arq in existentes)
                if (File.Exists(arq)) return true;
            return false;
        }

        /// <summary>Esquece os arquivos e as falhas guardados de uma vista.</summary>
        public static void EsquecerVista(long viewId)
        {
            // The trailing underscore keeps id 12 from matching keys of id 123.
            string pre = viewId + "_";
            lock (_trava)
            {
                var arqs = _arquivos.Keys.Where(x => x.StartsWith(pre, System.StringComparison.Ordinal)).ToList();
                foreach (var c in arqs) _arquivos.Remove(c);
            }
            EsquecerFalhas(viewId);
        }

        /// <summary>Esquece só as falhas guardadas de uma vista, para que ela seja exportada de novo.</summary>
        public static void EsquecerFalhas(long viewId)
        {
            string pre = viewId + "_";
            lock (_trava) { _falhas.RemoveWhere(k => k.StartsWith(pre, System.StringComparison.Ordinal)); }
        }

        private static string _pastaDoc;

        /// <summary>Pasta própria do documento, por um hash do caminho (ou do título, quando o
        /// caminho vem vazio) e o id do processo. Fica guardada até <c>Limpar</c>.</summary>
        private static string _PastaDo(Document doc)
        {
            // Two threads can both miss here and compute the folder; both produce the same name
            // for the same document, so the race only repeats work.
            lock (_trava) { if (_pastaDoc != null) return _pastaDoc; }

            string bruto = "";
            try { bruto = doc.PathName ?? ""; } catch { }
            if (string.IsNullOrEmpty(bruto))
            {
                try { bruto = doc.Title ?? "doc"; } catch { bruto = "doc"; }
            }

            // Com o PID no fim, dois Revit abertos nao se cruzam.
            int h = 17;
            // Unchecked wraparound is intended: the hash only has to be stable within this
            // process, not unique.
            foreach (char c in bruto) unchecked { h = h * 31 + c; }
            int pid = 0;
            try { pid = System.Diagnostics.Process.GetCurrentProcess().Id; } catch { }

            // Masking off the sign bit keeps the hex name positive, giving eight hex digits, for
            // example "d0000abcd_4120".
            string sub = "d" + unchecked((int)(h & 0x7FFFFFFF)).ToString("x8") + "_" + pid;
            string pasta = Path.Combine(PastaRaiz, sub);

            lock (_trava) { _pastaDoc = pasta; }
            // The sweep runs once per document folder, because later calls return the stored
            // folder before reaching this point.
            _VarrerPastasVelhas(pasta);
            return pasta;
        }

        /// <summary>Apaga pastas de preview sem escrita ha mais de 6 horas, para nao encher o temp.</summary>
        private static void _VarrerPastasVelhas(string atual)
        {
            try
            {
                if (!Directory.Exists(PastaRaiz)) return;
                DateTime corte = DateTime.Now.AddHours(-6);
                foreach (string p in Directory.GetDirectories(PastaRaiz))
                {
                    // The current folder is skipped even when old, because its files may still be
                    // referenced by the cache.
                    if (string.Equals(p, atual, StringComparison.OrdinalIgnoreCase)) continue;
                    // Each folder is deleted on its own, so one locked folder does not stop the
                    // rest of the sweep.
                    try { if (Directory.GetLastWriteTime(p) < corte) Directory.Delete(p, true); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>Renderiza. <paramref name="motivo"/> sai com o motivo quando volta null.</summary>
        public static string Obter(Document doc, ElementId viewId, out string motivo, int px = PX_PADRAO)
        {
            motivo = null;
            if (doc == null || viewId == null) { motivo = "sem documento"; return null; }

            long vid;
            try { vid = viewId.ValorId(); } catch { motivo = "id invalido"; return null; }

            View view = null;
            try { view = doc.GetElement(viewId) as View; } catch { }
            if (view == null) { motivo = "vista nao encontrada"; return null; }
            if (view is ViewSchedule) { motivo = "tabela nao tem previa de imagem"; return null; }

            // When the guid cannot be read, "0" makes every version share one key, so a changed
            // view may keep showing the old preview.
            string versao = "0";
            try
            {
                Guid g = view.VersionGuid;
                // Eight hex characters of the guid are enough to tell versions apart in the key
                // while keeping file names short.
                versao = g.ToString("N").Substring(0, 8);
            }
            catch { }

            // Id_Px_Guid. O guid entra no nome e troca quando a vista muda, o que invalida
            // a prévia anterior.
            string chave = vid + "_" + px + "_" + versao;

            // A cached path is returned only if the file still exists; a deleted file falls
            // through to a new export.
            lock (_trava)
            {
                string cached;
                if (_arquivos.TryGetValue(chave, out cached) && File.Exists(cached)) return cached;
                // A recorded failure short-circuits before any Revit call until EsquecerFalhas or
                // Limpar clears it.
                if (_falhas.Contains(chave)) { motivo = "sem previa nesta sessao"; return null; }
            }

            // The stopwatch starts before the folder work, so logged totals include cleanup,
            // measurement and export.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                string pasta = _PastaDo(doc);
                Directory.CreateDirectory(pasta);

                // Apaga o que sobrou de exportacoes anteriores com o mesmo prefixo, senao o
                // anterior pode ser entregue por engano caso este export falhe.
                string prefixoArq = "v" + chave;
                foreach (string velho in Directory.GetFiles(pasta, prefixoArq + "*"))
                {
                    try { File.Delete(velho); } catch { }
                }

                string arquivoBase = Path.Combine(pasta, prefixoArq);

                // O enquadramento segue a orientação do papel da vista: papel deitado enche pela
                // largura, papel em pé pela altura.
                Stopwatch tMedirPapel = Stopwatch.StartNew();
                TamanhoEmPapel papel = MedidorDePapel.Medir(view);
                long ms_medirPapel = tMedirPapel.ElapsedMilliseconds;

                // Sem o tamanho conhecido, enquadra pela largura.
                bool papelHorizontal = !papel.Conhecido || papel.LarguraMm >= papel.AlturaMm;

                ImageExportOptions opts = new ImageExportOptions
                {
                    FilePath = arquivoBase,
                    ExportRange = ExportRange.SetOfViews,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_72,
                    ZoomType = ZoomFitType.FitToPage,
                    FitDirection = papelHorizontal ? FitDirectionType.Horizontal : FitDirectionType.Vertical,
                    PixelSize = px
                };
                // Only this one view is exported, matching ExportRange.SetOfViews.
                opts.SetViewsAndSheets(new List<ElementId> { viewId });

                _Log("-> ExportImage id=" + vid + " px=" + px + " dir=" + (papelHorizontal ? "H" : "V")
                    + " \"" + view.Name + "\"");

                Stopwatch tExport = Stopwatch.StartNew();
                doc.ExportImage(opts);
                long ms_exportar = tExport.ElapsedMilliseconds;

                // O Revit pode acrescentar sufixos ao nome do arquivo. Pega o primeiro .png com o
                // prefixo, nunca usa nome fixo.
                string[] criados = Directory.GetFiles(pasta, prefixoArq + "*", SearchOption.TopDirectoryOnly);
                // Any file with the prefix is accepted when no .png exists, so the blank check may
                // receive a non-PNG and then treat it as not blank.
                string p = criados.FirstOrDefault(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                        ?? criados.FirstOrDefault();

                if (p == null)
                {
                    motivo = "o Revit nao gerou o arquivo";
                    // A missing file is cached as a failure so the same view version is not
                    // exported again this session.
                    lock (_trava) { _falhas.Add(chave); }
                    _Log("<- id=" + vid + " SEM ARQUIVO em " + sw.ElapsedMilliseconds + " ms");
                    return null;
                }

                var fi = new FileInfo(p);

                // Exportou mas veio em branco: conta como falha.
                Stopwatch tBranca = Stopwatch.StartNew();
                bool veioVazia = _PareceBranca(p);
                long ms_branca = tBranca.ElapsedMilliseconds;

                if (veioVazia)
                {
                    motivo = "o Revit exportou uma imagem vazia (" + fi.Length + " B)";
                    // A blank image is also cached as a failure, but its file stays on disk until
                    // the next export with the same prefix.
                    lock (_trava) { _falhas.Add(chave); }
                    _Log("<- id=" + vid + " VAZIA (todos os pixels amostrados brancos) " + fi.Length + " B em " + sw.ElapsedMilliseconds + " ms");
                    return null;
                }

                // The path is stored only after the blank check passes, so TemNoCache never
                // reports a blank image.
                lock (_trava) { _arquivos[chave] = p; }
                _Log("<- id=" + vid + " ok " + fi.Length + " B em " + sw.ElapsedMilliseconds
                    + " ms [medir " + ms_medirPapel + " | export " + ms_exportar + " | branca " + ms_branca
                    + "] px=" + px + " vinc=" + VinculosDoProjeto.Texto(doc, view) + "  " + Path.GetFileName(p));
                return p;
            }
            catch (Exception e)
            {
                motivo = e.Message;
                // Any exception, including one from the paper measurement, marks this key as
                // failed for the session.
                lock (_trava) { _falhas.Add(chave); }
                _Log("<- id=" + vid + " ERRO em " + sw.ElapsedMilliseconds + " ms: " + e.GetType().Name + " " + e.Message);
                return null;
            }
        }

        /// <summary>True se todos os pixels opacos da amostra são brancos. Amostra é suficiente
        /// porque o problema é o export inteiro vir vazio.</summary>
        private static bool _PareceBranca(string arquivo)
        {
            try
            {
                using (var fs = File.OpenRead(arquivo))
                {
                    var dec = new System.Windows.Media.Imaging.PngBitmapDecoder(fs,
                        System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    // A decoder with no frames reads as not blank, so the file is still used as a
                    // preview.
                    if (dec.Frames.Count == 0) return false;

                    var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                        dec.Frames[0], System.Windows.Media.PixelFormats.Bgra32, null, 0);
                    int w = conv.PixelWidth, h = conv.PixelHeight;
                    // A zero-size image counts as blank.
                    if (w <= 0 || h <= 0) return true;

                    int stride = w * 4;
                    byte[] px = new byte[stride * h];
                    conv.CopyPixels(px, stride, 0);

                    // The step keeps about 160 samples along the shorter side; a 700 x 500 image
                    // gets step 3, checking about 233 x 167 points.
                    int passo = Math.Max(1, Math.Min(w, h) / 160);
                    for (int y = 0; y < h; y += passo)
                    {
                        for (int x = 0; x < w; x += passo)
                        {
                            int i = y * stride + x * 4;
                            // Fully transparent pixels are ignored, so an image that is entirely
                            // transparent counts as blank.
                            if (px[i + 3] == 0) continue;
                            // Channels of 245 or more count as white, tolerating near-white noise
                            // from anti-aliasing.
                            if (px[i] < 245 || px[i + 1] < 245 || px[i + 2] < 245) return false;
                        }
                    }
                    return true;
                }
            }
            catch { return false; }
        }
    }
}
