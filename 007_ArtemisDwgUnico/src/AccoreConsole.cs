/*
 * Finds AutoCAD installations in the 64-bit registry view that have accoreconsole.exe, and runs
 * that console on a script while watching its output. Detectar walks the release and product
 * subkeys under HKLM. It keeps only the entries whose AcadLocation folder holds the exe, derives a
 * culture name from the hex code after the key's last colon, and sorts the newest release first.
 * Rodar starts the chosen exe with /i, /s and /l and gathers stdout lines into one text. Lines
 * tagged T14| go to the caller's callback and to the end and error patterns. A 500 ms poll then
 * decides whether to wait, stop or kill the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Artemis.DwgUnico
{
    /// <summary>
    /// One detected installation. Chave is the product subkey name, and Idioma is the culture name
    /// derived from it and passed to the console as /l.
    /// </summary>
    public sealed class AutoCadInstalado
    {
        public string Release;          // R24.2
        public string Chave;            // 24.2:401
        public string Produto;
        public string Exe;
        public string Idioma;           // derivado do LCID
        public override string ToString() { return Release + " " + Chave + " " + Produto + " [" + Idioma + "] " + Exe; }
    }

    /// <summary>
    /// Outcome of one console run. ExitCode stays null when the process had to be killed, and
    /// Motivo is one of "saiu", "timeout", "erro" or "fim+kill".
    /// </summary>
    public sealed class ResultadoAccore
    {
        public int? ExitCode;
        public string Motivo;
        public TimeSpan Duracao;
        public string Texto;
    }

    public static class AccoreConsole
    {
        /// <summary>
        /// Computed once when the type loads; when true, Rodar also writes the captured console
        /// text to the log path.
        /// </summary>
        internal static readonly bool SaidaDeDadosLigada = _SaidaDeDados();
        static bool _SaidaDeDados()
        {
            // True on one specific machine name or when the environment variable is exactly "1";
            // any exception while reading them turns the switch off.
            try { return string.Equals(Environment.MachineName, "workstation.example", StringComparison.OrdinalIgnoreCase) || Environment.GetEnvironmentVariable("RALTATIX_SAIDA_DADOS") == "1"; }
            catch { return false; }
        }

        /// <summary>Instalacoes do AutoCAD (Autodesk\AutoCAD\Rxx.x\&lt;chave&gt;) que tem accoreconsole.exe,
        /// da release mais nova para a mais antiga.</summary>
        public static List<AutoCadInstalado> Detectar()
        {
            var lista = new List<AutoCadInstalado>();
            try
            {
                // Opens the 64-bit view explicitly so that the AutoCAD keys are read from that
                // view whatever the bitness of the process.
                using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var autodesk = root.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD"))
                {
                    // With no AutoCAD key at all, an empty list is returned rather than an error.
                    if (autodesk == null) return lista;
                    foreach (var release in autodesk.GetSubKeyNames())
                    {
                        using (var rel = autodesk.OpenSubKey(release))
                        {
                            if (rel == null) continue;
                            foreach (var ch in rel.GetSubKeyNames())
                            {
                                using (var k = rel.OpenSubKey(ch))
                                {
                                    var loc = k != null ? k.GetValue("AcadLocation") as string : null;
                                    // Subkeys without an install location, or whose folder lacks
                                    // the console exe, are skipped.
                                    if (string.IsNullOrEmpty(loc)) continue;
                                    var exe = Path.Combine(loc, "accoreconsole.exe");
                                    if (!File.Exists(exe)) continue;
                                    lista.Add(new AutoCadInstalado
                                    {
                                        Release = release, Chave = ch, Exe = exe,
                                        Produto = k.GetValue("ProductName") as string ?? "",
                                        Idioma = IdiomaDaChave(ch)
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            // Any registry error is swallowed and whatever was collected so far is kept. Sorting
            // uses the numeric release, so "R24.2" becomes 24.2 and comes before "R23.1".
            return lista.OrderByDescending(a => VersaoNum(a.Release)).ToList();
        }
        static double VersaoNum(string rel)
        {
            double v;
            // Strips a leading R or r and parses with the invariant culture; an unparseable
            // release counts as 0 and sorts last.
            return double.TryParse((rel ?? "").TrimStart('R', 'r'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        static string IdiomaDaChave(string chave)
        {
            var i = chave.LastIndexOf(':');
            if (i < 0) return "en-US";
            // The text after the last colon is read as hexadecimal, so "24.2:401" gives 0x401.
            // Keys without a colon, or with a code that is not a valid culture, fall back to
            // en-US.
            try { return CultureInfo.GetCultureInfo(Convert.ToInt32(chave.Substring(i + 1), 16)).Name; }
            catch { return "en-US"; }
        }

        /// <summary>Roda o accoreconsole com um .scr e monitora a saida. Encerra o processo em timeout,
        /// ao ver uma linha de erro ou 15 s depois de ver a linha de fim.</summary>
        public static ResultadoAccore Rodar(AutoCadInstalado acad, string dwg, string scr, string log, TimeSpan timeout, Regex fim, Regex erro, Action<string> marca)
        {
            var psi = new ProcessStartInfo();
            psi.FileName = acad.Exe;
            // Without a drawing the /i switch is left out and the console runs on the script
            // alone.
            psi.Arguments = (dwg != null ? "/i \"" + dwg + "\" " : "") + "/s \"" + scr + "\" /l " + acad.Idioma;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;          // fechado logo; nunca digitado
            psi.StandardOutputEncoding = Encoding.Unicode;
            // The working directory is the script's folder, which is also where the pid file is
            // written.
            psi.WorkingDirectory = Path.GetDirectoryName(scr);

            var res = new ResultadoAccore();
            var sb = new StringBuilder();
            var sw = Stopwatch.StartNew();
            bool viuErro = false; DateTime? viuFim = null;

            using (var p = new Process())
            {
                p.StartInfo = psi;
                // Runs on a background thread, so appends to sb are locked. Only lines tagged T14|
                // are passed on to the callback and tested against the end and error patterns.
                p.OutputDataReceived += (s, e) =>
                {
                    if (e.Data == null) return;
                    lock (sb) { sb.AppendLine(e.Data); }
                    if (e.Data.StartsWith("T14|", StringComparison.Ordinal))
                    {
                        // Exceptions from the caller's callback are ignored so that they cannot
                        // stop the output reading.
                        if (marca != null) { try { marca(e.Data); } catch { } }
                        if (erro != null && erro.IsMatch(e.Data)) viuErro = true;
                        // Only the first end match is recorded, so the 15 s grace period counts
                        // from that match.
                        if (fim != null && fim.IsMatch(e.Data) && viuFim == null) viuFim = DateTime.UtcNow;
                    }
                };
                // Standard error is read and discarded so that the redirected pipe keeps draining.
                p.ErrorDataReceived += (s, e) => { };
                p.Start();
                // The process id goes to accore.pid beside the script; a failure to write it is
                // ignored.
                try { File.WriteAllText(Path.Combine(Path.GetDirectoryName(scr), "accore.pid"), p.Id.ToString(CultureInfo.InvariantCulture)); } catch { }
                // Input is closed at once, so the console reaches end of input instead of waiting
                // for typing.
                p.StandardInput.Close();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                var deadline = DateTime.UtcNow + timeout;
                res.Motivo = "saiu";
                // Polls every 500 ms and checks, in order, the deadline, an error tag, and an end
                // tag seen more than 15 s ago. With a 300 s timeout the loop ends between about
                // 300 and 300.5 s with "timeout".
                while (!p.WaitForExit(500))
                {
                    if (DateTime.UtcNow > deadline) { res.Motivo = "timeout"; break; }
                    if (viuErro) { res.Motivo = "erro"; break; }
                    // Fim visto ha mais de 15 s: encerra o processo.
                    if (viuFim != null && (DateTime.UtcNow - viuFim.Value) > TimeSpan.FromSeconds(15)) { res.Motivo = "fim+kill"; break; }
                }
                // A process still running means the loop broke early: it is killed and given up to
                // 5 s, and ExitCode stays null. After a normal exit, the wait without a timeout
                // lets the async output handlers finish before the text is read.
                if (!p.HasExited)
                {
                    try { p.Kill(); } catch { }
                    p.WaitForExit(5000);
                }
                else { p.WaitForExit(); res.ExitCode = p.ExitCode; }
                sw.Stop();
                res.Duracao = sw.Elapsed;
            }
            // Read under the same lock that the output handler uses.
            lock (sb) { res.Texto = sb.ToString(); }
            // The log is written only when SaidaDeDadosLigada is set, as UTF-8 without a BOM, and
            // a write failure is ignored.
            if (SaidaDeDadosLigada)
                try { File.WriteAllText(log, res.Texto, new UTF8Encoding(false)); } catch { }
            return res;
        }
    }
}
