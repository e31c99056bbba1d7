/*
 * Holds plain record types for a probing pass and its results, plus DiarioJ0, which watches log
 * lines and adds up counts and elapsed milliseconds by marker. Observar measures the time since
 * the previous observed line, then hands the line and that delta to ObservarComDelta inside a
 * lock. ObservarComDelta sorts the line into one of three groups: [QUADRO] lines by their via=
 * value, selected [FINAIS] lines, or preparation markers listed in PREPARO. Trecho and the total
 * properties read the same counters under the same lock to build a summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Artemis.BackEnd.Detalhamento;

/// <summary>
/// Classe is expected to hold one of the three CLASSE_ constants below.
/// </summary>
public sealed class VetorJ0
{
    public const int CLASSE_CABECA = 0;
    public const int CLASSE_LINHA = 1;
    public const int CLASSE_TEXTO = 2;

    public long TagId;
    public long Hospedeiro;
    public long Simbolo;
    public bool DaRodada;
    public int Classe;
}

/// <summary>
/// Groups the VetorJ0 records gathered under one Cabeca with its distance and score.
/// </summary>
public sealed class VetadaJ0
{
    public FormaTag Cabeca;
    public double DistMm;
    public double Nota;
    public bool SoRodada;
    public bool DominaStart;
    public List<VetorJ0> Vetores;
}

public sealed class SondaJ0
{
    public string Motor;
    public bool Pena;
    public double NotaStart;
    public double DistStart;
    public double DistFinal;
    /// <summary>
    /// NaN marks a radius that was never assigned, which keeps it apart from a real 0.
    /// </summary>
    public double RaioMm = double.NaN;
    public double MargemFt;
    public int Testadas;
    public int MortasForma;
    public int AceitasCabeca;
    public int VetadasRodada;
    public int VetadasOutras;
    public int VetadasNaoDominantes;
    public int VetadasDescartadas;
    public string Pulada;
    public long Ms;
    public bool Truncada;
    /// <summary>
    /// Starts true, so only code that clears it marks a probe as lacking a start.
    /// </summary>
    public bool TemStart = true;
    public List<VetadaJ0> Vetadas = new();
}

public sealed class SemPosicaoJ0
{
    public string Motor;
    public long Hospedeiro;
    public int Testadas;
    public int MortasForma;
    public int AceitasCabeca;
    public int SeqLimite;
    public long Ms;
    public string Pulada;
    public bool Truncada;
    public List<VetadaJ0> Vetadas = new();
    public double RaioMm = double.NaN;
}

public sealed class DiarioJ0
{
    /// <summary>
    /// Each pair is a substring to search for and the key its count and time go under. Pairs are
    /// tried in order, and only the first match counts. "[DIAM-ALT" has no closing bracket, so it
    /// also matches longer text that begins with it.
    /// </summary>
    public static readonly string[][] PREPARO = {
        new[]{"[DIAM-ALT", "DIAM-ALT"}, new[]{"[MAPA-EXIST]", "MAPA-EXIST"}, new[]{"[PARAM-TAG", "PARAM-TAG"}, new[]{"[FRONTEIRA]", "FRONTEIRA"}, new[]{"[D-008]", "D-008"},
        new[]{"[CAIXA-TAG", "CAIXA-TAG"}, new[]{"ET.03 CarregarFamiliaTag", "ET.03"}, new[]{"[TAG]", "TAG"}
    };

    readonly object _lock = new();
    readonly Func<string> _etapa;
    /// <summary>
    /// The stopwatch starts at construction and _tAnt starts at 0, so the first line's delta is the
    /// time since the object was created.
    /// </summary>
    readonly Stopwatch _sw = Stopwatch.StartNew();
    long _tAnt;

    public int QRespiro, QEntre, QOutros;
    public long MsRespiro, MsEntre, MsOutros;
    public int FinaisLinhas;
    public long MsFinais;
    public int Linhas;
    public readonly SortedDictionary<string, int> PrepN = new(StringComparer.Ordinal);
    public readonly SortedDictionary<string, long> PrepMs = new(StringComparer.Ordinal);
    public readonly SortedDictionary<string, long> PrepMsRepetido = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> _primeiraEtapa = new(StringComparer.Ordinal);

    static readonly Regex RX_VIA = new(@"\bvia=(\S+)", RegexOptions.CultureInvariant);
    static readonly Regex RX_MS_TOTAL = new(@"\bms_total=(\d+)", RegexOptions.CultureInvariant);
    static readonly Regex RX_MS_FINAIS = new(@"\|\s*(\d+)\s*ms(\s*\||\s*$)", RegexOptions.CultureInvariant);

    public DiarioJ0(Func<string> etapa) {
        _etapa = etapa;
        _tAnt = 0;
    }

    /// <summary>
    /// Example: lines observed at 120 ms and 150 ms give the second line a delta of 30. Exceptions
    /// are swallowed, so observing can never throw into the logging caller.
    /// </summary>
    public void Observar(string linha) {
        try {
            long t = _sw.ElapsedMilliseconds;
            lock (_lock) {
                // The delta is charged to the current line, so it counts the time that passed
                // before this line arrived.
                long d = t - _tAnt;
                _tAnt = t;
                ObservarComDelta(linha, d);
            }
        } catch { }
    }

    /// <summary>
    /// Takes no lock itself; Observar provides the lock when it calls this method.
    /// </summary>
    public void ObservarComDelta(string linha, long deltaMs) {
        // Null or empty lines are not counted in Linhas.
        if (string.IsNullOrEmpty(linha)) {
            return;
        }
        Linhas++;
        // [QUADRO] is checked first, so a line with both markers counts only as a frame.
        if (linha.IndexOf("[QUADRO]", StringComparison.Ordinal) >= 0) {
            Match m = RX_VIA.Match(linha);
            Match u = RX_MS_TOTAL.Match(linha);
            long ms = 0;
            if (u.Success) {
                // If parsing fails, ms stays 0, so the line still counts but adds no time.
                _ = long.TryParse(u.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out ms);
            }
            // A line with no via= goes to the "outros" counters.
            string via = m.Success ? m.Groups[1].Value : "?";
            if (via == "respiro") {
                QRespiro++;
                MsRespiro += ms;
            } else if (via == "entre") {
                QEntre++;
                MsEntre += ms;
            } else {
                QOutros++;
                MsOutros += ms;
            }
            return;
        }
        if (linha.IndexOf("[FINAIS]", StringComparison.Ordinal) >= 0) {
            // [FINAIS] lines without one of these three phrases are dropped here, but they are
            // already counted in Linhas.
            if (linha.IndexOf("RECRIADA", StringComparison.Ordinal) < 0
                && linha.IndexOf("guardada(s) e apagada(s)", StringComparison.Ordinal) < 0
                && linha.IndexOf("LANCADA", StringComparison.Ordinal) < 0) {
                return;
            }
            // Takes the first number followed by "ms" that sits after a pipe and ends at a pipe or
            // at the end of the line. For example, "| 42 ms |" gives 42.
            Match f = RX_MS_FINAIS.Match(linha);
            long ms = 0;
            if (f.Success) {
                _ = long.TryParse(f.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out ms);
            }
            FinaisLinhas++;
            MsFinais += ms;
            return;
        }
        foreach (string[] par in PREPARO) {
            if (linha.IndexOf(par[0], StringComparison.Ordinal) >= 0) {
                string k = par[1];
                _ = PrepN.TryGetValue(k, out int n);
                PrepN[k] = n + 1;
                // A start line bumps the count but adds no time, so the wait before a step begins
                // is not charged to that step.
                if (linha.IndexOf("-- inicio", StringComparison.Ordinal) >= 0) {
                    return;
                }
                _ = PrepMs.TryGetValue(k, out long ms);
                // Negative deltas are clamped to 0 so the totals never shrink.
                PrepMs[k] = ms + Math.Max(0, deltaMs);
                string etapaAgora = _etapa?.Invoke() ?? "-";
                // The first stage seen for each key is kept. Later time logged under a different
                // stage is added to both PrepMs and PrepMsRepetido. Example: TAG is first seen in
                // stage A, then a line in stage B with delta 40 adds 40 to both totals.
                if (!_primeiraEtapa.TryGetValue(k, out string etapaInicial)) {
                    _primeiraEtapa[k] = etapaAgora;
                } else if (!string.Equals(etapaInicial, etapaAgora, StringComparison.Ordinal)) {
                    _ = PrepMsRepetido.TryGetValue(k, out long msRep);
                    PrepMsRepetido[k] = msRep + Math.Max(0, deltaMs);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Sums are read under the lock so they match a consistent set of counters.
    /// </summary>
    public long PrepMsTotal { get { lock (_lock) { return PrepMs.Values.Sum(); } } }
    public long PrepMsRepetidoTotal { get { lock (_lock) { return PrepMsRepetido.Values.Sum(); } } }
    public int PrepNTotal { get { lock (_lock) { return PrepN.Values.Sum(); } } }

    /// <summary>
    /// Keys come out in ordinal order, and "(rep n)" is shown only when the repeated time is above
    /// 0. The last figure leaves out "outros" and prep time that was not repeated. Example: respiro
    /// 100 + entre 50 + FINAIS 30 + repeated prep 20 = 200.
    /// </summary>
    public string Trecho() {
        lock (_lock) {
            // The query is lazy, but string.Join runs it while the lock is still held.
            IEnumerable<string> pr = PrepN.Keys.Select(k =>
            {
                _ = PrepMs.TryGetValue(k, out long ms);
                _ = PrepMsRepetido.TryGetValue(k, out long rep);
                return string.Format(CultureInfo.InvariantCulture, "{0} {1}x {2} ms{3}", k, PrepN[k], ms, rep > 0 ? " (rep " + rep + ")" : "");
            });
            return string.Format(CultureInfo.InvariantCulture,
                "respiro {0} quadro(s) {1} ms, entre {2} quadro(s) {3} ms (outros {4} quadro(s) {5} ms), FINAIS {6} linha(s) {7} ms, preparo {8} linha(s) {9} ms (repetido em outra etapa {10} ms) [{11}] | economizavel pelo junto (respiro+entre+FINAIS+preparo repetido) {12} ms",
                QRespiro,
                MsRespiro,
                QEntre,
                MsEntre,
                QOutros,
                MsOutros,
                FinaisLinhas,
                MsFinais,
                PrepN.Values.Sum(),
                PrepMs.Values.Sum(),
                PrepMsRepetido.Values.Sum(),
                string.Join(", ", pr),
                MsRespiro + MsEntre + MsFinais + PrepMsRepetido.Values.Sum());
        }
    }
}

/// <summary>
/// Ordinal SortedDictionary tallies give a fixed, culture-free key order when listed.
/// </summary>
public sealed class ResultadoJ0
{
    public int Cv, ComSaida, Sondadas, SemSonda, SondasPuladas, Deslocadas, Liberaveis, Cabem, Estouram, SemSaida, CimaImovel, VetorSemNo, CabemLex, CimaSemTag, Truncadas, SemPosicao;
    public int DeslocadasPorPena;
    public string Diario;
    public long Ms;
    public SortedDictionary<string, int> CvPar = new(StringComparer.Ordinal);
    public SortedDictionary<string, int> ComSaidaPar = new(StringComparer.Ordinal);
    public SortedDictionary<string, int> DeslocadasPar = new(StringComparer.Ordinal);
    public SortedDictionary<string, int> SondadasPorMotor = new(StringComparer.Ordinal);
    public SortedDictionary<string, int> PuladasPorMotivo = new(StringComparer.Ordinal);
    public SortedDictionary<string, long> MsSondaPorMotor = new(StringComparer.Ordinal);
    public string Quotas = "-";
    public List<double> RaioTruncadas = new(), DeslocMm = new(), DeslocCabeMm = new();
    public List<int> RankS = new();
    public SortedDictionary<string, int> SemPosBloq = new(StringComparer.Ordinal);
    public SortedDictionary<string, int> LongasPorMotor = new(StringComparer.Ordinal);
    public SortedDictionary<string, double> P90PorMotor = new(StringComparer.Ordinal);
    public SortedDictionary<string, int> LongasBloq = new(StringComparer.Ordinal);
    public Dictionary<int, string> CategoriaDoNo = new();
    public Dictionary<int, double> DeslocDoNo = new();
}

/// <summary>
/// The arrays are held by reference, so code that shares an instance also shares its coordinate
/// arrays.
/// </summary>
public sealed class TagRealGlobal
{
    public long Id;
    public long IdOriginal;
    public long Hospedeiro;
    public long Simbolo;
    public double[] Cabeca;
    public double[] CaixaMin, CaixaMax;
}
