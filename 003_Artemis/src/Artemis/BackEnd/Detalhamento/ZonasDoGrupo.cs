using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// ZONAS DO GRUPO.
    /// Cada tag-irmã tem o seu canto: N, NE, L, SE, S, SO, O, NO (dir. em métrica âncora, Y=N).
    /// </summary>
    public static class ZonasDoGrupo
    {
        /// <summary>
        /// The order follows counter-clockwise angle from +u, so index times 45 is the zone's
        /// direction in degrees. Indice, angd and the split projections all depend on this order.
        /// </summary>
        public static readonly string[] ZONAS = { "L","NE","N","NO","O","SO","S","SE" }; // met-âncora: N=+v
        public const int MAX_RADIAIS = 3;
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        public static int Indice(double du, double dv)
        {
            double ang = Math.Atan2(dv, du) * 180.0 / Math.PI;       // mét-âncora (Y=N)
            // Shifting by 22.5 degrees centres each 45-degree sector on its compass point, so
            // angles from -22.5 to 22.5 map to index 0 ("L"). Example: 100 degrees gives (482.5 %
            // 360) / 45 = 2, which is "N".
            int i = (int)(((ang + 360 + 22.5) % 360) / 45.0) % 8;
            return i;
        }
        private static int Z(string nome) { return Array.IndexOf(ZONAS, nome); }   // posição na bússola

        // Lista de regimes (qual arranjo este grupo aceita) como ALVOS: radiais da memória,
        // radial natural, split, alternado e todos no mesmo canto.
        public static List<AlvoArranjo> Alvos(BibliotecaDePadroes bib, string tipo, IList<double> au, IList<double> av)
        {
            int n = au.Count;
            var res = new List<AlvoArranjo>();
            // A single tag has no arrangement to choose, so fewer than two apexes gives an empty
            // list.
            if (n < 2) return res;
            double cu = 0, cv = 0; for (int i = 0; i < n; i++) { cu += au[i]; cv += av[i]; }
            cu /= n; cv /= n;
            var vistos = new HashSet<string>();
            Action<string, int[]> add = (rot, zs) => {
                // Arrangements that end up with the same zone per apex are kept only once, under
                // the first label that produced them. This is why the memory radials are added
                // first.
                string chave = string.Join(",", zs); if (!vistos.Add(chave)) return;
                res.Add(new AlvoArranjo { Rotulo = "zona " + rot, U = au.ToArray(), V = av.ToArray(), Zona = zs.Select(i => ZONAS[i]).ToArray() });
            };
            // direção de cada apex a partir do centro (apex no centro puro aponta pra N)
            var dir = new double[n];
            for (int i = 0; i < n; i++)
            {
                double du = au[i] - cu, dv = av[i] - cv;
                // An apex sitting on the centroid has no direction, so it is given 90 degrees (N)
                // rather than the undefined Atan2(0,0).
                dir[i] = du * du + dv * dv < 1e-12 ? 90.0 : Math.Atan2(dv, du) * 180.0 / Math.PI;
            }
            // Gives the smallest angular distance in degrees (0 to 180) between zone zi and
            // direction ang, handling wrap-around. Example: zone 7 (315) against 10 degrees gives
            // 55.
            Func<int, double, double> angd = (zi, ang) => Math.Abs(((((zi * 45.0) - ang) % 360 + 540) % 360) - 180);
            // a) RADIAIS da memória (aprendidos com reaplicação) – primeiro, mais específicos
            if (bib != null)
            {
                foreach (var pa in bib.Radiais(tipo, n).Take(MAX_RADIAIS))    // aplica o que aprendeu; até MAX_RADIAIS radiais
                {
                    // A learned partition that does not parse is skipped, not treated as an error.
                    var cnt = Contagens(pa.Particao, n); if (cnt == null) continue;
                    var tz = new int[n]; var left = (int[])cnt.Clone();
                    // Apexes farthest from the centroid choose first, because their direction is
                    // the most reliable. Ties are broken by index so the result is deterministic.
                    foreach (int i in Enumerable.Range(0, n).OrderByDescending(m => (au[m] - cu) * (au[m] - cu) + (av[m] - cv) * (av[m] - cv)).ThenBy(m => m))
                    { int bestZ = -1; double best = double.MaxValue;
                      for (int z = 0; z < 8; z++) { if (left[z] <= 0) continue; double d = angd(z, dir[i]); if (d < best) { best = d; bestZ = z; } }
                      tz[i] = bestZ; left[bestZ]--; }
                    add(string.Format(Inv, "radial da memoria {0} {1} ({2}, {3} uso(s))", pa.Id, pa.Particao, pa.Estado, pa.NUsos), tz);
                }
            }
            // radiais naturais a cada apex
            add("radial natural (cada um para fora)",
                Enumerable.Range(0, n).Select(i => Indice(Math.Cos(dir[i] * Math.PI / 180), Math.Sin(dir[i] * Math.PI / 180))).ToArray());
            // split: ordena pela projeção na direção da primeira zona; metade vai pra ela, o resto pra segunda
            foreach (var fr in new[] { new[] { "N", "S" }, new[] { "L", "O" }, new[] { "NE", "SO" }, new[] { "NO", "SE" } })
            {
                int a = Z(fr[0]), b = Z(fr[1]);
                double ex = Math.Cos(a * 45.0 * Math.PI / 180), ey = Math.Sin(a * 45.0 * Math.PI / 180);
                var proj = Enumerable.Range(0, n).Select(i => (au[i] - cu) * ex + (av[i] - cv) * ey).ToArray();
                var ord = Enumerable.Range(0, n).OrderByDescending(i => proj[i]).ThenBy(i => i).ToArray();
                // The first half, rounded up, goes to the first zone. Example: n=5 puts 3 apexes
                // in a and 2 in b.
                var tz = new int[n]; for (int k = 0; k < n; k++) tz[ord[k]] = (k < (n + 1) / 2) ? a : b;
                add("split " + fr[0] + "/" + fr[1], tz);
            }
            // alternado ao longo da cadeia
            var ord2 = ExtratorDePadroes.OrdemCanonica(au, av);
            foreach (var al in new[] { new[] { "N", "S" }, new[] { "S", "N" }, new[] { "L", "O" }, new[] { "O", "L" } })
            { var tz = new int[n]; for (int k = 0; k < n; k++) tz[ord2[k]] = (k % 2 == 0) ? Z(al[0]) : Z(al[1]); add("alterna " + al[0] + "/" + al[1], tz); }
            // todos no mesmo canto
            foreach (string z in new[] { "N", "S", "L", "O", "NE", "NO", "SE", "SO" }) add("todos " + z, Enumerable.Repeat(Z(z), n).ToArray());
            return res;
        }

        /// <summary>Reparte k apexes pelas zonas da partição preservando os pesos (Hamilton) – grupo maior que o aprendido aplica o mesmo regime.</summary>
        public static int[] Contagens(string particao, int k)
        {
            var w = new double[8];
            foreach (string parte in (particao ?? "").Split('+'))
            {
                // A part is zone letters followed by an integer count, for example "N2+S1". Zone
                // names are matched case-sensitively against ZONAS.
                int i = 0; while (i < parte.Length && char.IsLetter(parte[i])) i++;
                int z = Array.IndexOf(ZONAS, parte.Substring(0, i));
                // One bad part rejects the whole partition.
                if (z < 0 || !int.TryParse(parte.Substring(i), System.Globalization.NumberStyles.Integer, Inv, out int c)) return null;
                w[z] += c;
            }
            double tot = w.Sum(); if (tot <= 0) return null;
            var n = new int[8]; var resto = new double[8];
            // Hamilton's method splits the seats into whole shares and remainders. Example:
            // "N2+S1" with k=4 gives 2.67 and 1.33, which floor to 2 and 1. The leftover seat goes
            // to the larger remainder, N, giving N3 S1.
            for (int z = 0; z < 8; z++) { double q = w[z] * k / tot; n[z] = (int)Math.Floor(q); resto[z] = q - n[z]; }
            int falta = k - n.Sum();
            // Ties in the remainder go to the lower zone index, which keeps the result
            // reproducible.
            foreach (int z in Enumerable.Range(0, 8).OrderByDescending(i => resto[i]).ThenBy(i => i).Take(falta)) n[z]++;
            return n;
        }
    }

}
