/*
 * Keeps the stored position and anchor points of each tag element, grouped by view key and tag
 * type, in a tab-separated text file. Caminho picks the file, and Carregar parses it into a static
 * map only when nothing is loaded yet or the path has changed. Buscar returns a copy of one entry.
 * Gravar merges new positions into an entry, drops the oldest entries beyond MAX_VISTAS and
 * rewrites the whole file through a temporary file. Both public methods run under one lock, and
 * with Ligada off they skip the file entirely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Memória por posição: cada irmã, em cada vista, ganha o seu lugar em toda reaplicação.</summary>
    public sealed class PosicaoGuardada
    {
        public long ElemId;
        public double UTag, VTag;                 // o lugar no céu
        public double UToque = double.NaN, VToque = double.NaN;   // cabeça da folha
        public double UCot = double.NaN, VCot = double.NaN;       // outra ponta
        /// <summary>
        /// Written as comma-joined values, or "-" when null.
        /// </summary>
        public double[] PtToque = null;           // ponto de toque da folha (u,v)
        public string Sig = "";                   // a que folha está ligada (confirmação)
        /// <summary>
        /// On write, tabs and newlines become spaces; on read it is filled only when a line has a
        /// 13th column.
        /// </summary>
        public string Extra = "";                 // colunas futuras
    }

    /// <summary>
    /// MEMÓRIA POR POSIÇÃO.
    /// A cada reaplicação, as tags daquele levante gravam "cada um onde estava" (vista+tipo →
    /// posição u,v + onde tocava a folha + onde a cota ancora).
    /// Arquivo: %APPDATA%\Artemis\Memoria\reaplica_usuario.txt (inspecionável).
    /// </summary>
    public static class ReaplicacaoDeTags
    {
        /// <summary>
        /// When the map holds more view+type entries than this, Gravar removes those with the
        /// oldest timestamps.
        /// </summary>
        public const int MAX_VISTAS = 400;
        /// <summary>
        /// A non-empty value replaces the computed location entirely.
        /// </summary>
        public static string CaminhoForcado;
        public static string Caminho
        {
            get
            {
                if (!string.IsNullOrEmpty(CaminhoForcado)) return CaminhoForcado;
                // Places the file beside MemoriaDePadroesRevit's file; if that lookup throws or
                // gives no folder, the APPDATA folder is used.
                string pasta = null; try { pasta = Path.GetDirectoryName(MemoriaDePadroesRevit.Caminho); } catch { }
                if (string.IsNullOrEmpty(pasta)) pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Memoria");
                return Path.Combine(pasta, "reaplica_usuario.txt");
            }
        }
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        // linha: VistaId|Tipo \t Tipo \t Id \t Sig \t UTag \t VTag \t UToque \t VToque \t UCot \t VCot \t PtToque \t DataUso \t Extra
        // texto invariável: NaN explícito, determinístico (byte a byte igual pros mesmos valores)
        public static string F(double x) { return double.IsNaN(x) ? "NaN" : x.ToString("R", Inv); }
        /// <summary>
        /// Inverse of F: the "R" format round-trips, so the parsed double equals the written one.
        /// Bad text throws and is caught per line in Carregar.
        /// </summary>
        private static double P(string s) { return s == "NaN" ? double.NaN : double.Parse(s, Inv); }
        /// <summary>
        /// Rounds to 4 decimals and drops trailing zeros: 1.23456 gives "1.2346", and 2.5 gives
        /// "2.5".
        /// </summary>
        public static string A(double x) { return double.IsNaN(x) ? "NaN" : Math.Round(x, 4).ToString("0.####", Inv); }

        /// <summary>
        /// The key is "chaveVista|tipo". Item1 holds the last-write timestamp text, and Item2 maps
        /// element id to position.
        /// </summary>
        private static Dictionary<string, Tuple<string, Dictionary<long, PosicaoGuardada>>> _mem;
        private static string _carregadoDe;
        private static readonly object _trava = new object();
        public static bool Ligada = true;

        private static void Carregar()
        {
            string p = Caminho;
            // Changing CaminhoForcado makes the next call re-read from the new path.
            if (_mem != null && _carregadoDe == p) return;
            var linhas = File.Exists(p) ? File.ReadAllLines(p, Encoding.UTF8) : new string[0];
            _mem = new Dictionary<string, Tuple<string, Dictionary<long, PosicaoGuardada>>>(StringComparer.Ordinal);
            _carregadoDe = p;
            foreach (var ln in linhas)
            {
                // Lines with fewer than 12 columns are skipped; a value that fails to parse drops
                // only that line.
                var c = ln.Split('\t'); if (c.Length < 12) continue;
                try
                {
                    var pg = new PosicaoGuardada { ElemId = long.Parse(c[2], Inv), Sig = c[3],
                        UTag = P(c[4]), VTag = P(c[5]), UToque = P(c[6]), VToque = P(c[7]), UCot = P(c[8]), VCot = P(c[9]),
                        PtToque = c[10] == "-" ? null : c[10].Split(',').Select(P).ToArray() };
                    if (c.Length > 12) pg.Extra = c[12];
                    Tuple<string, Dictionary<long, PosicaoGuardada>> d;
                    // The first line read for a key supplies its timestamp. When an id repeats,
                    // the last line for it wins.
                    if (!_mem.TryGetValue(c[0], out d)) _mem[c[0]] = d = Tuple.Create(c[11], new Dictionary<long, PosicaoGuardada>());
                    d.Item2[pg.ElemId] = pg;
                }
                catch { }
            }
        }

        /// <summary>Posições gravadas daquela vista+tipo (Id da tag → posição + âncora). Vazio = nada/desligado.</summary>
        public static Dictionary<long, PosicaoGuardada> Buscar(string chaveVista, string tipo)
        {
            if (!Ligada) return new Dictionary<long, PosicaoGuardada>();
            lock (_trava)
            {
                // A failed load returns an empty result instead of throwing.
                try { Carregar(); } catch { return new Dictionary<long, PosicaoGuardada>(); }
                Tuple<string, Dictionary<long, PosicaoGuardada>> d;
                // Copies only the dictionary, so the caller's changes to it do not reach the
                // cache, but the PosicaoGuardada objects are shared.
                return _mem.TryGetValue(chaveVista + "|" + tipo, out d) ? new Dictionary<long, PosicaoGuardada>(d.Item2) : new Dictionary<long, PosicaoGuardada>();
            }
        }

        public static string Gravar(string chaveVista, string tipo, IEnumerable<PosicaoGuardada> pos)
        {
            if (!Ligada) return "desligada";
            lock (_trava)
            {
                try
                {
                    Carregar();
                    // Ids already stored but absent from pos are kept; ids present in pos replace
                    // the stored ones.
                    var cur = _mem.TryGetValue(chaveVista + "|" + tipo, out Tuple<string, Dictionary<long, PosicaoGuardada>> ex)
                        ? new Dictionary<long, PosicaoGuardada>(ex.Item2) : new Dictionary<long, PosicaoGuardada>();
                    foreach (var p in pos) cur[p.ElemId] = p;
                    // This timestamp format sorts ordinally in time order, which the pruning below
                    // relies on.
                    _mem[chaveVista + "|" + tipo] = Tuple.Create(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv), cur);
                    int podados = 0;
                    // The current entry was just stamped, so it is normally the newest and
                    // survives. With 401 entries, the one with the smallest timestamp goes.
                    if (_mem.Count > MAX_VISTAS)       // teto de vistas: sai a mais velha
                        foreach (var k in _mem.OrderBy(kv => kv.Value.Item1, StringComparer.Ordinal).Take(_mem.Count - MAX_VISTAS).Select(kv => kv.Key).ToList()) { _mem.Remove(k); podados++; }
                    var sb = new StringBuilder();
                    // Sorting keys and ids makes identical content produce identical file text.
                    // Column 2 repeats the type found after the last '|' of the key.
                    foreach (var kv in _mem.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                        foreach (var p in kv.Value.Item2.Values.OrderBy(x => x.ElemId))
                            sb.Append(kv.Key).Append('\t').Append(kv.Key.Substring(kv.Key.LastIndexOf('|') + 1)).Append('\t')
                              .Append(p.ElemId.ToString(Inv)).Append('\t').Append(p.Sig.Replace('\t', ' ')).Append('\t').Append(F(p.UTag)).Append('\t').Append(F(p.VTag)).Append('\t')
                              .Append(F(p.UToque)).Append('\t').Append(F(p.VToque)).Append('\t').Append(F(p.UCot)).Append('\t').Append(F(p.VCot)).Append('\t')
                              .Append(p.PtToque == null ? "-" : string.Join(",", p.PtToque.Select(F))).Append('\t').Append(kv.Value.Item1).Append('\t').Append((p.Extra ?? "").Replace('\t', ' ').Replace('\n', ' ')).Append('\n');
                    string path = Caminho; Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Only a completely written .tmp file replaces the target. If any step throws,
                    // the error text is returned, while _mem keeps the merged entry.
                    string tmp = path + ".tmp"; File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                    return string.Format(Inv, "{0} posicao(oes) gravada(s), {1} vista(s) na memoria{2}", cur.Count, _mem.Count, podados > 0 ? string.Format(Inv, ", {0} antiga(s) saiu(ram) pelo teto", podados) : "");
                }
                catch (Exception e) { return "erro ao gravar: " + e.Message; }
            }
        }
    }
}
