using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;

namespace CriarVistas
{
    /// <summary>
    /// Log de diagnostico das criar-vistas. Grava por padrao em
    /// <c>%APPDATA%\Artemis\criar_vistas_diag.log</c>.
    ///
    /// Resolve o caminho no carregamento da classe e cria a pasta antes da
    /// primeira gravacao; nenhum erro de E/S sai daqui.
    /// </summary>
    public static class DiagVistas
    {
        /// <summary>
        /// Variavel de ambiente que fixa o caminho do log. Sem ela, fora do Revit
        /// (test runner) o log vai para %TEMP%\artemis-rig\ local.
        /// </summary>
        public const string VAR_AMBIENTE = "ARTEMIS_CV_DIAG";
        // Teto de tamanho do log. Acima disto o arquivo atual vira .1.
        private const long MAX_BYTES = 8L * 1024 * 1024;
        /// <summary>
        /// Reads the field without taking the lock; Desviar swaps the whole string reference, so a
        /// reader sees either the old path or the new one.
        /// </summary>
        public static string Caminho => _path;

        private static string _CaminhoPadrao()
        {
            try
            {
                // The environment variable wins over everything; surrounding whitespace is
                // trimmed, and an all-blank value counts as unset.
                string fixo = Environment.GetEnvironmentVariable(VAR_AMBIENTE);
                if (!string.IsNullOrWhiteSpace(fixo))
                    return fixo.Trim();
            }
            catch { }
            try
            {
                // Outside Revit, for example a test runner, the log goes to the temp folder so
                // that AppData is left alone.
                if (!_NoRevit())
                    return Path.Combine(Path.GetTempPath(), "artemis-rig", "criar_vistas_diag.log");
            }
            catch { }
            // This is reached inside Revit, or when any earlier step threw.
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "Artemis",
                "criar_vistas_diag.log");
        }

        private static bool _NoRevit()
        {
            try
            {
                using (Process p = Process.GetCurrentProcess())
                    return string.Equals(p.ProcessName, "Revit",
                        StringComparison.OrdinalIgnoreCase);
            }
            catch { return true; /* inconclusivo: preserva comportamento antigo */ }
        }

        /// <summary>Redireciona o log para um caminho explicito (tests/runner).</summary>
        public static void Desviar(string caminho)
        {
            // Null or blank input keeps the current path rather than clearing it.
            if (string.IsNullOrWhiteSpace(caminho))
                return;
            lock (_lock)
                _path = caminho.Trim();
        }

        private static readonly object _lock = new object();
        /// <summary>
        /// Must stay after _lock: static fields start in textual order, and _CaminhoPadrao takes no
        /// lock, so the order only matters if that changes.
        /// </summary>
        private static string _path = _CaminhoPadrao();

        /// <summary>
        /// Se o log atual passou do teto, move-o para .1 (apagando o .1 anterior).
        /// Chama-se dentro do lock antes da escrita.
        /// </summary>
        private static void _Rotacionar()
        {
            try
            {
                if (!File.Exists(_path))
                    return;
                // The limit is 8 MiB (8 × 1024 × 1024 = 8,388,608 bytes). The check happens before
                // each write, so the file can pass the limit by one entry.
                if (new FileInfo(_path).Length < MAX_BYTES)
                    return;
                string mais = _path + ".1";
                // A failed delete is ignored; File.Move then throws because the target exists, and
                // the outer catch leaves the log growing past the limit.
                try
                {
                    if (File.Exists(mais))
                        File.Delete(mais);
                }
                catch { }
                // Only one backup is kept, so older history is lost at each rotation.
                File.Move(_path, mais);
            }
            catch { }
        }

        // ------------------------------------------------------------------ API

        /// <summary>Marca o inicio de uma sessao do plugin e registra
        /// qual DLL esta carregada e quando ela foi gravada.</summary>
        public static void Sessao(string contexto)
        {
            try
            {
                var asm = typeof(DiagVistas).Assembly;
                string arq = "?", gravado = "?";
                try { arq = asm.Location; } catch { }
                // If Location failed, arq is still "?", this call throws, and gravado stays "?".
                try { gravado = File.GetLastWriteTime(arq)
                        .ToString("dd/MM/yyyy HH:mm:ss"); } catch { }
                var sb = new StringBuilder();
                // The blank line and the rule lines mark each session apart in the appended file.
                sb.AppendLine();
                sb.AppendLine("==================================================================");
                sb.AppendLine("  " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "  |  " + contexto);
                sb.AppendLine("  DLL....: " + arq);
                sb.AppendLine("  gravada: " + gravado);
                sb.AppendLine("==================================================================");
                _Escrever(sb.ToString());
            }
            catch { }
        }

        public static void Log(string msg)
        {
            try { _Escrever("  " + DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine); }
            catch { }
        }

        /// <summary>Entrada de metodo relevante; marca onde o fluxo passou.</summary>
        public static void Passo(string nome)
        {
            try { _Escrever("  " + DateTime.Now.ToString("HH:mm:ss.fff") + "  -> " + nome + Environment.NewLine); }
            catch { }
        }
        public static void Fim(string nome, string resultado)
        {
            try { _Escrever("  " + DateTime.Now.ToString("HH:mm:ss.fff") + "  <- " + nome + "  ::  " + resultado + Environment.NewLine); }
            catch { }
        }

        /// <summary>Grava a cadeia inteira de excecoes: mensagem e stack de cada
        /// uma, mais as LoaderExceptions (onde mora o motivo de um
        /// ReflectionTypeLoadException).</summary>
        public static void Erro(string contexto, Exception ex)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("  " + DateTime.Now.ToString("HH:mm:ss.fff") + "  *** ERRO em " + contexto);
                int profundo = 0;
                // Walks the InnerException chain; profundo indents each level by two more spaces
                // (level 0 at 6 spaces, level 1 at 8).
                for (Exception e = ex; e != null; e = e.InnerException)
                {
                    string ind = new string(' ', 6 + profundo * 2);
                    sb.AppendLine(ind + "[" + profundo + "] " + e.GetType().FullName + ": " + e.Message);
                    // Split on '\n' with TrimEnd drops the trailing '\r' of CRLF stack traces.
                    if (!string.IsNullOrEmpty(e.StackTrace))
                        foreach (string ln in e.StackTrace.Split('\n'))
                            sb.AppendLine(ind + "    " + ln.TrimEnd());
                    // The loader messages are where the real cause of a type-load failure is
                    // found; null entries in the array are skipped.
                    if (e is ReflectionTypeLoadException rtle && rtle.LoaderExceptions != null)
                        foreach (Exception loader in rtle.LoaderExceptions)
                            if (loader != null)
                                sb.AppendLine(ind + "    loader: " + loader.Message);
                    profundo++;
                }
                _Escrever(sb.ToString());
            }
            catch { }
        }
        /// <summary>BoundingBoxXYZ em METROS para o log.</summary>
        public static string BB(BoundingBoxXYZ bb)
        {
            try
            {
                if (bb == null) return "(null)";
                // Revit internal units are feet; 1 ft = 0.3048 m, so a Max.X of 10 ft logs as 3.05
                // m.
                const double FT = 0.3048;
                // The width and depth in parentheses cover X and Y only; Z is reported just as a
                // range.
                return string.Format(
                    "X {0:0.00}..{1:0.00} m | Y {2:0.00}..{3:0.00} m | Z {4:0.00}..{5:0.00} m  ({6:0.00} x {7:0.00} m)",
                    bb.Min.X * FT, bb.Max.X * FT, bb.Min.Y * FT, bb.Max.Y * FT,
                    bb.Min.Z * FT, bb.Max.Z * FT,
                    (bb.Max.X - bb.Min.X) * FT, (bb.Max.Y - bb.Min.Y) * FT);
            }
            catch { return "(erro ao ler BB)"; }
        }

        /// <summary>Tamanho do arquivo (PNG); abaixo de 3000 bytes e marcado
        /// como suspeito de imagem em branco.</summary>
        public static string Arquivo(string caminho)
        {
            try
            {
                if (string.IsNullOrEmpty(caminho)) return "(vazio)";
                if (!File.Exists(caminho)) return "NAO EXISTE: " + caminho;
                long n = new FileInfo(caminho).Length;
                // The 3000-byte threshold marks probable blank images; for example, a 2,048 B file
                // gets the SUSPEITO tag.
                return string.Format("{0:N0} B{1}  {2}", n,
                    n < 3000 ? "  <<< SUSPEITO (imagem em branco?)" : "",
                    Path.GetFileName(caminho));
            }
            catch { return "(erro ao medir)"; }
        }

        private static void _Escrever(string texto)
        {
            // When output is turned off nothing is written, rotated, or created.
            if (!Artemis.SaidaDeDados.Ligada)
                return;
            lock (_lock)
            {
                // Rotation, folder creation and the append share one lock, so two threads cannot
                // rotate the same file twice or interleave text.
                _Rotacionar();
                string pasta = Path.GetDirectoryName(_path);
                // The folder is created here on demand rather than at load, so a bad path only
                // fails the write, and the callers' catch swallows it.
                if (!Directory.Exists(pasta))
                    Directory.CreateDirectory(pasta);
                File.AppendAllText(_path, texto, Encoding.UTF8);
            }
        }
    }
}
