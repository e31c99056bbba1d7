/*
 * Holds one rectangular region with a density percentage, and turns lists of regions into text and
 * back. Serializar writes each region as five comma-separated fields joined by ';', and Ler parses
 * that text back. Ler skips malformed entries, orders the corners and clamps density to 10..100.
 * Serializar does neither, so a write then read can change values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>RG010 — Uma região desenhada na pré-visualização com sua densidade
    /// ("• %" → 10..100). Isolado do Revit.</summary>
    public sealed class RegiaoDensidade
    {
        public double X0;
        public double Y0;
        public double X1;
        public double Y1;
        /// <summary>
        /// Default for regions built directly; only Ler clamps density, and assigning this field
        /// does not.
        /// </summary>
        public int Densidade = 50;

        public RegiaoDensidade Copia()
        {
            return new RegiaoDensidade
            {
                X0 = X0,
                Y0 = Y0,
                X1 = X1,
                Y1 = Y1,
                Densidade = Densidade
            };
        }

        /// <summary>Lista → texto com ';' (0 regiões → vazio).</summary>
        public static string Serializar(IList<RegiaoDensidade> rs)
        {
            CultureInfo cultura = CultureInfo.InvariantCulture;
            List<string> partes = new List<string>();
            if (rs != null)
            {
                foreach (RegiaoDensidade r in rs)
                {
                    // The invariant culture keeps '.' as the decimal mark, so commas only split
                    // fields. "0.####" keeps at most four decimals, e.g. 1.234567 → "1.2346".
                    partes.Add(string.Format(cultura, "{0:0.####},{1:0.####},{2:0.####},{3:0.####},{4}",
                        r.X0, r.Y0, r.X1, r.Y1, r.Densidade));
                }
            }
            // A null or empty list gives an empty string, which Ler reads back as no regions.
            return string.Join(";", partes.ToArray());
        }

        /// <summary>Texto ('.' decimal) → lista; cantos normalizados, % clamp 10..100. O que
        /// não parsear é ignorado.</summary>
        public static List<RegiaoDensidade> Ler(string texto)
        {
            CultureInfo cultura = CultureInfo.InvariantCulture;
            NumberStyles estilo = NumberStyles.Float;
            List<RegiaoDensidade> lista = new List<RegiaoDensidade>();
            if (string.IsNullOrEmpty(texto)) { return lista; }
            string[] partes = texto.Split(';');
            foreach (string parte in partes)
            {
                // An empty part, as from a trailing ';', splits into one field and fails the
                // five-field test.
                string[] campos = parte.Split(',');
                double x0, y0, x1, y1;
                int dens;
                if (campos.Length == 5
                    && double.TryParse(campos[0], estilo, cultura, out x0)
                    && double.TryParse(campos[1], estilo, cultura, out y0)
                    && double.TryParse(campos[2], estilo, cultura, out x1)
                    && double.TryParse(campos[3], estilo, cultura, out y1)
                    && int.TryParse(campos[4], out dens))
                {
                    // Corners are swapped so X0/Y0 are the minimums: "5,8,1,2,150" gives X0=1,
                    // Y0=2, X1=5, Y1=8 and density 100.
                    lista.Add(new RegiaoDensidade
                    {
                        X0 = Math.Min(x0, x1),
                        Y0 = Math.Min(y0, y1),
                        X1 = Math.Max(x0, x1),
                        Y1 = Math.Max(y0, y1),
                        Densidade = Math.Max(10, Math.Min(100, dens))
                    });
                }
            }
            return lista;
        }
    }
}
