/*
 * Loads a tree-ensemble model from a text file and scores an input vector with it. Carregar reads
 * the file line by line: keyed lines set the names, base score, cut-offs and categorical lists,
 * and every other line becomes one tree. Chance first turns each categorical feature into its
 * index in its list. It then walks every tree from node 0 to a leaf, sums the leaf values onto
 * Base and maps the total through a sigmoid. Chance depends on the trees and categories that
 * Carregar filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.IO;

using Artemis.Acesso;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

/// <summary>Modelo da IA de paredes, lido de um arquivo texto.</summary>
public sealed class ModeloIAParedes {
    /// <summary>
    /// Carregar throws unless this ends up with exactly 28 entries.
    /// </summary>
    public string[]? Nomes;
    public double Base;
    public readonly List<double[][]> Arvores = [];
    /// <summary>
    /// Maps a feature index to its list of known values; Chance replaces the raw value with its
    /// position in that list.
    /// </summary>
    public readonly Dictionary<int, double[]> Categorias = [];
    /// <summary>
    /// These defaults stay in place when the file has no corte_firme or corte_morta line.
    /// </summary>
    public double CorteFirme = -1;
    public double CorteMorta = 0.5;
    public string? Origem;
    public DateTime Data;

    // "inf"/"nan" escrito por extenso.
    static double Num(string s) => s.Trim() switch {
        "inf" => double.PositiveInfinity,
        "-inf" => double.NegativeInfinity,
        "nan" => double.NaN,
        _ => double.Parse(s, CultureInfo.InvariantCulture),
    };

    public static ModeloIAParedes Carregar(string caminho) {
        CultureInfo invariant = CultureInfo.InvariantCulture;
        ModeloIAParedes b = new() {
            Origem = caminho
        };

        // Reading the write time is best-effort; on failure Data keeps its default value.
        try {
            b.Data = File.GetLastWriteTimeUtc(caminho);
        } catch {
        }
        foreach (string raw in File.ReadAllLines(caminho)) {
            string l = raw.Trim();

            if (l.Length == 0 || l.StartsWith('#'))
                continue;
            if (l.StartsWith("nomes|")) {
                b.Nomes = l[6..].Split('|');
            } else if (l.StartsWith("base|")) {
                b.Base = Num(l[5..]);
            } else if (l.StartsWith("corte_firme|")) {
                b.CorteFirme = Num(l[12..]);
            } else if (l.StartsWith("corte_morta|")) {
                b.CorteMorta = Num(l[12..]);
            } else if (l.StartsWith("limiar|")) {
                // Threshold lines are read past and not stored.
                continue;
            } else if (l.StartsWith("cat|")) {
                string[] f = l.Split('|');
                // For example, "cat|3|1|2|5" sets Categorias[3] to [1, 2, 5].
                b.Categorias[int.Parse(f[1], invariant)] = [.. f.Skip(2).Select(Num)];
            } else {
                // Nodes are separated by ';' and their fields by ','; a node's position in the
                // line is the index that the child fields point to.
                string[] arv = l.Split(';');
                double[][] nos = new double[arv.Length][];

                for (int i = 0; i < arv.Length; i++)
                    nos[i] = [.. arv[i].Split(',').Select(Num)];
                b.Arvores.Add(nos);
            }
        }

        if (b.Nomes is null || b.Arvores.Count == 0)
            throw new InvalidDataException("modelo da IA de paredes vazio: " + caminho);
        return b.Nomes.Length != 28
            ? throw new InvalidDataException("modelo da IA de paredes com " + b.Nomes.Length + " pistas (o plugin calcula " + 28 + ")")
            : b;
    }

    /// <summary>Segue os nós, soma os valores das folhas alcançadas e aplica sigmoide.
    /// A categórica passa pelo codificador primeiro — valor fora da lista vira NaN e
    /// segue o "faltou" da árvore.</summary>
    public double Chance(double[] xCru) {
        // Works on a copy so that the categorical encoding does not alter the caller's array.
        double[] x = (double[])xCru.Clone();

        foreach (KeyValuePair<int, double[]> c in Categorias) {
            double e = x[c.Key];
            int ix = Array.IndexOf(c.Value, e);

            // With the list [1, 2, 5], a value of 5 becomes 2 and a value of 7 becomes NaN.
            x[c.Key] = ix >= 0 ? ix : double.NaN;
        }

        double t = Base;

        foreach (double[][] av in Arvores) {
            int i = 0;

            // Node fields: 0 feature, 1 threshold, 2 missing-goes-first flag, 3 and 4 children, 5
            // leaf flag, 6 leaf value, 7 and 8 bit sets.
            while (av[i][5] == 0) {
                double[] n = av[i];
                double v = x[(int)n[0]];

                if (double.IsNaN(v)) {
                    // A missing value follows n[3] when the flag in n[2] is non-zero, and n[4]
                    // otherwise.
                    i = (int)(n[2] != 0 ? n[3] : n[4]);
                } else if (n.Length > 7 && n[7] >= 0) {
                    // conjunto pequeno em bits: valor fora dos dois conjuntos
                    // segue o "faltou" do nó.
                    if (v < 0) {
                        i = (int)(n[2] != 0 ? n[3] : n[4]);
                    } else {
                        // Only the low 8 bits are kept, and only values 0 to 63 can hit a bit in
                        // the masks.
                        int b = (int)v & 0xFF;
                        ulong sim = (ulong)n[7], nao = (ulong)n[8];

                        if (b < 64 && (sim >> b & 1) != 0) {
                            i = (int)n[3];
                        } else if (b < 64 && (nao >> b & 1) != 0) {
                            i = (int)n[4];
                        } else {
                            i = (int)(n[2] != 0 ? n[3] : n[4]);
                        }
                    }
                } else {
                    // The split is inclusive: with a threshold of 2.5, a value of 2.5 goes to
                    // n[3].
                    i = (int)(v <= n[1] ? n[3] : n[4]);
                }
            }

            t += av[i][6];
        }

        // A total of 0 gives 0.5, and large positive totals approach 1.
        return 1.0 / (1.0 + Math.Exp(-t));
    }
}
