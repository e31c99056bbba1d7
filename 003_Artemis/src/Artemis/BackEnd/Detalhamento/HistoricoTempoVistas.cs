using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Histórico de gravação reaproveitado como estimador de tempo de rodada.
    ///
    /// O log registra, por vista, a posição k/n na rodada, o tipo, o tempo total
    /// e opcionalmente o nível; o `[BATCH-TOTAL]` separa as rodadas. Daí sai
    /// tempo por fatia (diferença entre os inícios de vistas consecutivas), que
    /// por sua vez vira tempo por tipo de vista.
    ///
    /// `Extrair` é função pura sobre strings, e o `Resultado` guarda as fatias
    /// por tipo.
    /// </summary>
    public static class HistoricoTempoVistas
    {
        /// <summary>Varre no máximo estes bytes finais de cada arquivo de log.</summary>
        public const int BYTES_MAX = 4 * 1024 * 1024;

        /// <summary>Amostras guardadas por chave: ficam só as mais recentes.</summary>
        public const int AMOSTRAS_POR_TIPO = 20;

        /// <summary>Mínimo de amostras por tipo principal; abaixo disso o
        /// arquivo anterior (.1) também é lido.</summary>
        public const int AMOSTRAS_MINIMAS = 3;

        /// <summary>Teto de sanidade de uma fatia (6 h).</summary>
        private const double FATIA_MAX_SEG = 6.0 * 3600;

        private const string MARCA_FASE = "[FASE-VISTA] ";
        private const string MARCA_FIM_LOTE = "[BATCH-TOTAL]";

        public sealed class Resultado
        {
            /// <summary>tipo -> tempos de fatia, do mais antigo pro mais recente,
            /// cada um a diferença em segundos entre os inícios de vistas consecutivas.</summary>
            public Dictionary<string, List<double>> FatiasPorTipo
                = new Dictionary<string, List<double>>(StringComparer.Ordinal);
            public long BytesLidos;
            public int LinhasFaseVista;
            public int ArquivosLidos;
            public double Ms;
            public string Erro;
        }

        /// <summary>Lê o log e, se faltar amostra de algum tipo principal, também
        /// o .1. Nunca lança.</summary>
        public static Resultado Ler(string caminho)
        {
            Resultado r = new Resultado();
            Stopwatch w = Stopwatch.StartNew();
            try
            {
                // Ms is still filled in by the finally block on this early return.
                if (string.IsNullOrEmpty(caminho)) { r.Erro = "sem caminho"; return r; }

                // log.txt primeiro: é o recente. O .1, mais antigo, entra na frente.
                Dictionary<string, List<double>> acc = new Dictionary<string, List<double>>(StringComparer.Ordinal);
                _LerArquivo(caminho, acc, r);
                // O .1 só é lido quando algum tipo principal tem poucas amostras.
                bool preciso = false;
                foreach (string t in _TiposPrincipais())
                {
                    List<double> v;
                    // A missing main type counts the same as one with too few samples.
                    if (!acc.TryGetValue(t, out v) || v.Count < AMOSTRAS_MINIMAS) { preciso = true; break; }
                }
                string anterior = caminho + ".1";
                if (preciso && File.Exists(anterior))
                {
                    Dictionary<string, List<double>> ant = new Dictionary<string, List<double>>(StringComparer.Ordinal);
                    _LerArquivo(anterior, ant, r);
                    foreach (KeyValuePair<string, List<double>> kv in ant)
                    {
                        List<double> dest;
                        if (!acc.TryGetValue(kv.Key, out dest)) { dest = new List<double>(); acc[kv.Key] = dest; }
                        // The older file's samples go in front so each list stays ordered from
                        // oldest to newest, and the trim below keeps the newest.
                        dest.InsertRange(0, kv.Value);
                    }
                }
                foreach (KeyValuePair<string, List<double>> kv in acc)
                {
                    List<double> v = kv.Value;
                    // Only the last AMOSTRAS_POR_TIPO entries are kept, e.g. 27 samples leave
                    // indices 7 to 26.
                    if (v.Count > AMOSTRAS_POR_TIPO) v = v.GetRange(v.Count - AMOSTRAS_POR_TIPO, AMOSTRAS_POR_TIPO);
                    r.FatiasPorTipo[kv.Key] = v;
                }
            }
            catch (Exception e)
            {
                // On any failure only the exception type name is recorded and all partial slices
                // are cleared, so a caller never sees a half-read result.
                r.Erro = e.GetType().Name;
                r.FatiasPorTipo.Clear();
            }
            finally
            {
                w.Stop();
                r.Ms = w.Elapsed.TotalMilliseconds;
            }
            return r;
        }

        private static IEnumerable<string> _TiposPrincipais()
        {
            yield return "PlantaBaixa";
            yield return "Corte";
            yield return "Vista3D";
        }

        private static void _LerArquivo(string caminho, Dictionary<string, List<double>> destino, Resultado r)
        {
            if (!File.Exists(caminho)) return;
            string texto;
            using (FileStream fs = new FileStream(caminho, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan))
            {
                long tam = fs.Length;
                long ini = Math.Max(0L, tam - BYTES_MAX);
                fs.Seek(ini, SeekOrigin.Begin);
                // The cast is within range because the length read is capped at BYTES_MAX.
                int n = (int)(tam - ini);
                byte[] buf = new byte[n];
                int leu = 0;
                while (leu < n)
                {
                    int k = fs.Read(buf, leu, n - leu);
                    // The file is opened with ReadWrite and Delete sharing, so it may shrink while
                    // being read; the loop stops at whatever was actually read.
                    if (k <= 0) break;
                    leu += k;
                }
                r.BytesLidos += leu;
                r.ArquivosLidos++;
                texto = Encoding.UTF8.GetString(buf, 0, leu);
                // When the read starts mid-file, the first partial line is dropped; if no newline
                // is present the whole text is discarded.
                if (ini > 0)
                {
                    int nl = texto.IndexOf('\n');
                    texto = nl >= 0 ? texto.Substring(nl + 1) : "";
                }
            }
            r.LinhasFaseVista += Extrair(texto, destino);
        }

        /// <summary>
        /// Extrai tempos de fatia do texto de log e acumula em <paramref name="destino"/>.
        /// Fatia = diferença entre os inícios (hora menos total) de duas `[FASE-VISTA]`
        /// consecutivas k e k+1 do mesmo n; `[BATCH-TOTAL]` quebra a sequência entre rodadas.
        /// </summary>
        public static int Extrair(string texto, Dictionary<string, List<double>> destino)
        {
            if (string.IsNullOrEmpty(texto) || destino == null) return 0;
            int admitidas = 0;
            int ultimaK = -1;
            int intervalo = -1;
            int ultimaNivel = -1;
            double ultimoInicio = 0;
            string ultimoTipo = null;
            int inicio = 0;
            while (inicio < texto.Length)
            {
                int nl = texto.IndexOf('\n', inicio);
                if (nl < 0) nl = texto.Length;
                string l = texto.Substring(inicio, nl - inicio);
                inicio = nl + 1;
                // The end-of-run line resets the sequence, so the last view of one run is never
                // paired with the first view of the next.
                if (l.IndexOf(MARCA_FIM_LOTE, StringComparison.Ordinal) >= 0) { ultimaK = -1; continue; }
                int at = l.IndexOf(MARCA_FASE, StringComparison.Ordinal);
                if (at < 0) continue;
                double hora; int k, n; string tipo; double totalSeg; int nv;
                if (!_Linha(l, at + MARCA_FASE.Length, out hora, out k, out n, out tipo, out totalSeg, out nv))
                {
                    // A line that has the marker but fails to parse breaks the sequence, so the
                    // next good line cannot pair across it.
                    ultimaK = -1;
                    continue;
                }
                admitidas++;
                // The start is the log timestamp minus the view's total time; e.g. 10:00:05.000
                // with total=3000ms gives a start of 36002 s.
                double comeco = hora - totalSeg;
                // Rollover da meia-noite: corrige em vez de descartar, ou a
                // fatia do cruzamento some logo quando o lote vira o dia.
                if (comeco < 0) comeco += 86400.0;
                // A slice is the time from this view's start back to the previous view's start, so
                // it is charged to the previous view's type and level; it only counts when both
                // lines belong to the same run of n and k follows the previous k directly.
                if (ultimaK >= 1 && n == intervalo && k == ultimaK + 1 && ultimoTipo != null)
                {
                    double d = comeco - ultimoInicio;
                    // A negative difference is taken as a midnight crossing between the two
                    // starts, so one day is added; e.g. previous start 86390 s and current start 5
                    // s give 15 s.
                    if (d < 0) d += 86400.0;
                    // Slices of 0.05 s or less, or of six hours or more, are dropped without
                    // resetting the sequence.
                    if (d > 0.05 && d < FATIA_MAX_SEG)
                    {
                        List<double> v;
                        if (!destino.TryGetValue(ultimoTipo, out v)) { v = new List<double>(); destino[ultimoTipo] = v; }
                        v.Add(d);
                        if (ultimaNivel >= 0)
                        {
                            string chave = ChaveTipoNivel(ultimoTipo, ultimaNivel);
                            List<double> vn;
                            if (!destino.TryGetValue(chave, out vn)) { vn = new List<double>(); destino[chave] = vn; }
                            vn.Add(d);
                        }
                    }
                }
                // This line becomes the reference for the next one even when its own slice was
                // rejected above.
                ultimaK = k; intervalo = n; ultimoInicio = comeco; ultimoTipo = tipo; ultimaNivel = nv;
            }
            return admitidas;
        }

        public static string ChaveTipoNivel(string tipo, int nivel)
        {
            // The level is mapped to a step before it forms the key, so different levels that
            // share a step share one sample list.
            return tipo + "@" + NivelProcessamento.ParaDegrau(nivel).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>[hh:mm:ss.mmm] [FASE-VISTA] k/n tipo=X total=Tms ok=...</summary>
        private static bool _Linha(string l, int depois, out double hora, out int k, out int n,
            out string tipo, out double totalSeg, out int nivel)
        {
            hora = 0; k = 0; n = 0; tipo = null; totalSeg = 0; nivel = -1;
            // The line must start with a fixed-width timestamp "[hh:mm:ss.mmm]", where the
            // bracket, colons and dot sit at fixed positions.
            if (l.Length < 14 || l[0] != '[' || l[3] != ':' || l[6] != ':' || l[9] != '.' || l[13] != ']') return false;
            int hh, mm, ss, ms;
            if (!int.TryParse(l.Substring(1, 2), NumberStyles.None, CultureInfo.InvariantCulture, out hh)) return false;
            if (!int.TryParse(l.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out mm)) return false;
            if (!int.TryParse(l.Substring(7, 2), NumberStyles.None, CultureInfo.InvariantCulture, out ss)) return false;
            if (!int.TryParse(l.Substring(10, 3), NumberStyles.None, CultureInfo.InvariantCulture, out ms)) return false;
            // Hours are not range-checked, so the value is seconds since midnight only for
            // well-formed timestamps.
            hora = hh * 3600.0 + mm * 60 + ss + ms / 1000.0;
            int barra = l.IndexOf('/', depois);
            int espaco = barra > 0 ? l.IndexOf(' ', barra) : -1;
            if (barra < 0 || espaco < 0) return false;
            if (!int.TryParse(l.Substring(depois, barra - depois), NumberStyles.None, CultureInfo.InvariantCulture, out k)) return false;
            if (!int.TryParse(l.Substring(barra + 1, espaco - barra - 1), NumberStyles.None, CultureInfo.InvariantCulture, out n)) return false;
            int t = l.IndexOf("tipo=", espaco, StringComparison.Ordinal);
            if (t < 0) return false;
            int fim = l.IndexOf(' ', t);
            // With no space after it, the type runs to the end of the line.
            tipo = fim > t ? l.Substring(t + 5, fim - t - 5) : l.Substring(t + 5);
            if (tipo.Length == 0) return false;
            int a = l.IndexOf(" total=", t, StringComparison.Ordinal);
            if (a < 0) return false;
            int emsZ = l.IndexOf("ms", a + 7, StringComparison.Ordinal);
            if (emsZ < 0) return false;
            long tm;
            if (!long.TryParse(l.Substring(a + 7, emsZ - a - 7), NumberStyles.None, CultureInfo.InvariantCulture, out tm)) return false;
            totalSeg = tm / 1000.0;
            // The level is searched only after the total, and only values from 0 to 100 are
            // accepted; otherwise it stays -1 and no per-level key is written.
            int na = l.IndexOf(" nivel=", emsZ, StringComparison.Ordinal);
            if (na >= 0)
            {
                int ns = na + 7, ne = ns;
                while (ne < l.Length && char.IsDigit(l[ne])) ne++;
                int v;
                if (ne > ns && int.TryParse(l.Substring(ns, ne - ns), NumberStyles.None, CultureInfo.InvariantCulture, out v) && v >= 0 && v <= 100)
                    nivel = v;
            }
            // A line is admitted only when 1 <= k <= n.
            return k >= 1 && n >= k;
        }

        /// <summary>Média aritmética de um conjunto de fatias.</summary>
        public static double Media(IList<double> v)
        {
            // NaN marks an empty input, so callers must test for it instead of reading it as zero.
            if (v == null || v.Count == 0) return double.NaN;
            double s = 0;
            foreach (double x in v) s += x;
            return s / v.Count;
        }

        /// <summary>Mediana — mais robusta a valores extremos.</summary>
        public static double Mediana(IList<double> v)
        {
            if (v == null || v.Count == 0) return double.NaN;
            // The copy leaves the caller's list in its original oldest-to-newest order.
            double[] a = new double[v.Count];
            v.CopyTo(a, 0);
            Array.Sort(a);
            int n = a.Length;
            // With an even count this is the mean of the two middle values, e.g. {2, 4, 6, 8}
            // gives 5.
            return n % 2 == 1 ? a[n / 2] : 0.5 * (a[n / 2 - 1] + a[n / 2]);
        }
    }
}
