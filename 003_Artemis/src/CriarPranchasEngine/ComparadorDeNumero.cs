using System;
using System.Collections.Generic;

namespace CriarPranchasEngine {
    /// <summary>
    /// Ordena por número, de forma natural: "Planta Baixa 2" antes
    /// de "Planta Baixa 10" (o Revit sai como nasce e espalha no fim).
    /// Compara por pedaços — o que é número vira número.
    /// </summary>
    public sealed class ComparadorDeNumero : IComparer<string> {

        public static readonly ComparadorDeNumero Instancia = new ComparadorDeNumero();

        public int Compare(string a, string b) {
            // Null is treated as empty, so null items sort together with empty names and never
            // throw.
            a = a ?? "";
            b = b ?? "";
            int ia = 0, ib = 0;
            while (ia < a.Length && ib < b.Length) {
                bool da = char.IsDigit(a[ia]);
                bool db = char.IsDigit(b[ib]);
                if (da && db) {
                    // pedaço numérico inteiro: compara como número
                    int fa = ia;
                    int fb = ib;
                    while (ia < a.Length && char.IsDigit(a[ia])) ia++;
                    while (ib < b.Length && char.IsDigit(b[ib])) ib++;
                    string na = a.Substring(fa, ia - fa).TrimStart('0');
                    string nb = b.Substring(fb, ib - fb).TrimStart('0');
                    // Leading zeros are trimmed, so a longer digit run is the larger number with
                    // no parsing and no overflow: "007" and "7" tie here, while "12" beats "9" by
                    // length.
                    if (na.Length != nb.Length) return na.Length - nb.Length;
                    int c = string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                }
                else {
                    // Non-digit characters compare case-insensitively, one at a time, and a digit
                    // against a letter falls here too.
                    int c = char.ToUpperInvariant(a[ia])
                            .CompareTo(char.ToUpperInvariant(b[ib]));
                    if (c != 0) return c;
                    ia++;
                    ib++;
                }
            }
            // When one string runs out, the shorter remainder sorts first, so "Planta" comes
            // before "Planta 2"; equal strings give 0.
            return (a.Length - ia) - (b.Length - ib);
        }
    }
}
