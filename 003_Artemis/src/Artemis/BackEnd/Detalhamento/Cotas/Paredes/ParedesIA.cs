/*
 * Holds the per-wall record and the aggregate result of the wall AI, plus a one-line summary of
 * its counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

public sealed class FichaIAParede {
    public int Regiao, Parede;
    public string? Src;
    public double Nota;
    public double[]? X;
    public bool Aceita;
}

public sealed class DecisaoIAParedes {
    public readonly HashSet<int> Aceitas = [];
    public readonly HashSet<int> Pontuadas = [];
    public readonly Dictionary<int, double> Nota = [];
    /// <summary>
    /// These counters are filled elsewhere and only read by Resumo.
    /// </summary>
    public int Regioes, Firmes, FirmesTiradas, Mortas, MortasAceitas, MortasRepetidas, Brutos, Soltos;
    public double Ms;
    public List<FichaIAParede>? Fichas;

    /// <summary>
    /// Uses invariant culture, and the format string rounds Ms to whole milliseconds.
    /// </summary>
    public string Resumo() {
        CultureInfo invariant = CultureInfo.InvariantCulture;
        return string.Format(invariant,
            "IA de paredes: {0} regiao(oes) de planta; firmes {1} ({2} tiradas); mortas {3} -> {4} aceitas ({5} repetidas); vizinhos crus {6} + linhas {7}; {8:0} ms",
            Regioes, Firmes, FirmesTiradas, Mortas,
            MortasAceitas, MortasRepetidas, Brutos, Soltos, Ms);
    }
}
