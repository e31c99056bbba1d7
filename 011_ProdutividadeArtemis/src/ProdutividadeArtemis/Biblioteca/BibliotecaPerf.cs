using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Artemis;

namespace ProdutividadeArtemis.Biblioteca
{
    /// <summary>Cronômetro de etapas da inserção/salvar da Biblioteca (diagnóstico de performance).</summary>
    public static class BibliotecaPerf
    {
        /// <summary>
        /// Both the log and the trigger file live under the roaming AppData folder, so the report
        /// is switched on per user.
        /// </summary>
        private static readonly string _dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
        private static readonly string _path = Path.Combine(_dir, "biblioteca_perf.log");
        // O relatório detalhado exige SaidaDeDados.Ligada E este gatilho criado à mão:
        //   %APPDATA%\Artemis\perf_biblioteca.on
        // Assim o log não cresce a toa no uso normal.
        private static readonly string _gatilho = Path.Combine(_dir, "perf_biblioteca.on");
        private static readonly object _lock = new object();
        /// <summary>
        /// Only one session is timed at a time: starting a new Sessao or SessaoSalvar restarts this
        /// stopwatch and resets the nesting depth.
        /// </summary>
        private static Stopwatch _swTotal;
        /// <summary>
        /// Nesting depth of open Medir blocks; it sets the indent of each line, two spaces plus two
        /// per level.
        /// </summary>
        private static int _nivel;

        /// <summary>O relatório roda? Exige Artemis.SaidaDeDados ligada e o gatilho perf_biblioteca.on.
        ///  Desligado, todas as chamadas viram no-op.</summary>
        public static bool Ligado { get { try { return SaidaDeDados.Ligada && File.Exists(_gatilho); } catch { return false; } } }

        /// <summary>Início de uma inserção.</summary>
        public static void Sessao(string item, double mbArquivo, string versaoItem, string versaoHost, bool reusado)
        {
            if (!Ligado) return;
            try
            {
                // Resetting the depth here means a block left open by an earlier session cannot
                // skew this session's indentation.
                _swTotal = Stopwatch.StartNew(); _nivel = 0;
                var b = new StringBuilder();
                b.AppendLine(); b.AppendLine(new string('=', 72));
                b.AppendLine($"INSERCAO {DateTime.Now:dd/MM HH:mm:ss} | item={item}");
                b.AppendLine($"  arquivo={mbArquivo:0.0} MB | versao item={versaoItem} | host={versaoHost} | GroupType reusado={(reusado ? "SIM" : "NAO")}");
                Escrever(b.ToString());
            }
            catch { }
        }

        /// <summary>Início de uma gravação (ver <see cref="Sessao"/>).</summary>
        public static void SessaoSalvar(string item, int nElementos, string versaoHost)
        {
            if (!Ligado) return;
            try
            {
                _swTotal = Stopwatch.StartNew(); _nivel = 0;
                var b = new StringBuilder();
                b.AppendLine(); b.AppendLine(new string('=', 72));
                b.AppendLine($"SALVAR {DateTime.Now:dd/MM HH:mm:ss} | item={item}");
                b.AppendLine($"  elementos={nElementos} | host=Revit {versaoHost}");
                Escrever(b.ToString());
            }
            catch { }
        }

        /// <summary>Mede a duração do bloco (using). Desligado devolve um no-op
        ///  (nenhum Stopwatch sequer criado).</summary>
        public static IDisposable Medir(string marco)
        {
            // Returning a shared no-op object keeps using blocks unchanged when the report is off.
            if (!Ligado) return new Nulo();
            return new Cronometro(marco);
        }

        public static void Marcar(string texto) { if (!Ligado) return; try { Escrever(new string(' ', 2 + _nivel * 2) + "· " + texto); } catch { } }

        public static void Fim()
        {
            if (!Ligado) return; // desligado: não escreve rodapé sozinho
            // With no session started the total prints as -1 ms. Clearing the stopwatch makes a
            // second Fim also print -1.
            try { var total = _swTotal?.ElapsedMilliseconds ?? -1; Escrever($"  TOTAL ................ {total} ms"); _swTotal = null; }
            catch { }
        }

        private static void Escrever(string linha)
        {
            try
            {
                // Checked again here because the flag can be switched off between Ligado and the
                // write.
                if (!SaidaDeDados.Ligada) return;
                if (!Directory.Exists(_dir)) Directory.CreateDirectory(_dir);
                // The lock serialises appends from concurrent callers. The nesting counter itself
                // is not guarded.
                lock (_lock) File.AppendAllText(_path, linha + Environment.NewLine, Encoding.UTF8);
            }
            catch { /* diagnóstico nunca derruba a inserção */ }
        }

        private sealed class Cronometro : IDisposable
        {
            private readonly string _marco;
            private readonly Stopwatch _sw;
            /// <summary>
            /// The depth goes up only after the stopwatch starts, so inner blocks are indented one
            /// level deeper than the block that holds them.
            /// </summary>
            public Cronometro(string marco) { _marco = marco; _sw = Stopwatch.StartNew(); _nivel++; }
            public void Dispose()
            {
                try
                {
                    // The depth drops before the line is written, so a block's own line sits at
                    // the indent of its parent. Example: a top-level block at depth 0 gets 2
                    // spaces.
                    _sw.Stop(); _nivel--;
                    string ind = new string(' ', 2 + _nivel * 2);
                    Escrever($"{ind}{_marco,-22} {_sw.ElapsedMilliseconds,7} ms");
                }
                catch { }
            }
        }

        private sealed class Nulo : IDisposable { public void Dispose() { } }
    }
}
