/*
 * Defines two data types. Vet is a fixed score of ten integer counters followed by two doubles,
 * with summing, copying, rounding and lexicographic comparison. GeoCota collects a line, its
 * attached segments and text boxes, and computes a padded bounding box that is cached after the
 * first call.
 */
using Artemis.BackEnd;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    public sealed class Vet : IComparable<Vet>
    {
        /// <summary>
        /// These are the indexes into Iv; NOMES has twelve names, matching the twelve positions
        /// that Lista and Texto emit: ten counters, then De, then Di.
        /// </summary>
        public const int D = 0, F = 1, I = 2, C = 3, TF = 4, N = 5, DS = 6, DT = 7, L = 8, FX = 9;
        public static readonly string[] NOMES = new[] { "duros", "fora", "inv", "comum", "texto_fora", "nota", "desc_texto", "dentro", "linhas", "faixa", "dens", "dist" };
        public readonly int[] Iv = new int[10];
        public double De, Di;

        public static Vet Z() => new Vet();

        public Vet Copia()
        {
            var v = new Vet { De = De, Di = Di };
            // Iv is a readonly field whose array each instance creates itself, so the copy fills
            // the new instance's array instead of sharing this one.
            Array.Copy(Iv, v.Iv, 10);
            return v;
        }

        public static Vet Soma(Vet a, Vet b)
        {
            var r = new Vet();
            for (int k = 0; k < 10; k++) r.Iv[k] = a.Iv[k] + b.Iv[k];
            r.De = a.De + b.De; r.Di = a.Di + b.Di;
            return r;
        }

        public void Somar(Vet b)
        {
            for (int k = 0; k < 10; k++) Iv[k] += b.Iv[k];
            De += b.De; Di += b.Di;
        }

        /// <summary>
        /// De and Di are rounded to 4 places through Py.Round, so keys whose doubles differ only by
        /// tiny noise compare equal in CompareTo.
        /// </summary>
        public Vet Chave()
        { var v = new Vet { De = Py.Round(De, 4), Di = Py.Round(Di, 4) }; Array.Copy(Iv, v.Iv, 10); return v; }

        /// <summary>
        /// Gives the same result as comparing Soma(a, b).Chave() with o, but allocates nothing. For
        /// example, if a.Iv[0] is 1, b.Iv[0] is 2 and o.Iv[0] is 4, the sum 3 is below 4, so it
        /// returns -1 without looking at any other slot.
        /// </summary>
        public static int CompararChaveDaSoma(Vet a, Vet b, Vet o)
        {
            for (int k = 0; k < 10; k++)
            { int s = a.Iv[k] + b.Iv[k]; if (s != o.Iv[k]) return s < o.Iv[k] ? -1 : 1; }
            int c = Py.Round(a.De + b.De, 4).CompareTo(o.De);
            if (c != 0) return c;
            return Py.Round(a.Di + b.Di, 4).CompareTo(o.Di);
        }

        /// <summary>
        /// Compares lexicographically: the first differing counter decides, and De and then Di
        /// break ties.
        /// </summary>
        public int CompareTo(Vet o)
        {
            for (int k = 0; k < 10; k++) if (Iv[k] != o.Iv[k]) return Iv[k] < o.Iv[k] ? -1 : 1;
            int c = De.CompareTo(o.De);
            if (c != 0) return c;
            return Di.CompareTo(o.Di);
        }

        /// <summary>
        /// Compares only the first n positions of the twelve-slot order. With n = 11, the ten
        /// counters and De are compared and Di is ignored. With n &lt;= 0, it returns 0.
        /// </summary>
        public int CompararAte(Vet o, int n)
        {
            for (int k = 0; k < Math.Min(n, 10); k++) if (Iv[k] != o.Iv[k]) return Iv[k] < o.Iv[k] ? -1 : 1;
            if (n > 10) { int c = De.CompareTo(o.De); if (c != 0) return c; }
            if (n > 11) return Di.CompareTo(o.Di);
            return 0;
        }

        public bool IgualA(Vet o) => CompareTo(o) == 0;

        public object[] Lista(int n = 12)
        {
            var l = new List<object>();
            for (int k = 0; k < Math.Min(n, 10); k++) l.Add(Iv[k]);
            if (n > 10) l.Add(De);
            if (n > 11) l.Add(Di);
            return l.ToArray();
        }

        public string Texto(int n = 12)
        {
            var p = new List<string>();
            for (int k = 0; k < Math.Min(n, 10); k++) p.Add(Iv[k].ToString(CultureInfo.InvariantCulture));
            if (n > 10) p.Add(Py.Repr(De));
            if (n > 11) p.Add(Py.Repr(Di));
            return "[" + string.Join(", ", p) + "]";
        }
        public override string ToString() => Texto();
    }


    public class GeoCota
    {
        private static int _uids;
        /// <summary>
        /// Interlocked gives each instance a distinct id, starting at 1, even when instances are
        /// built on several threads.
        /// </summary>
        public readonly int Uid = Interlocked.Increment(ref _uids);
        public string Eixo;
        public double P;
        public Seg Linha;
        public List<(Seg, string)> Chamadas = new List<(Seg, string)>();
        public List<(double, double)> Trechos = new List<(double, double)>();
        public double DistMedia;
        public List<double> Seq = new List<double>();
        public double Perto;
        public double PElem;
        public List<string> Elems = new List<string>();
        public List<(Caixa, string, int)> Textos = new List<(Caixa, string, int)>();
        public int[] Alts;
        public double RefA;
        public int RefIdx;
        public double[] Centros;
        public int NaoCabe;
        private Caixa? _env;
        public Caixa Envelope()
        {
            // The first result is cached, so later changes to Linha, Chamadas or Textos do not
            // update the box.
            if (_env != null) return _env.Value;
            double e0 = Math.Min(Linha.X0, Linha.X1), f0 = Math.Min(Linha.Y0, Linha.Y1);
            double e1 = Math.Max(Linha.X0, Linha.X1), f1 = Math.Max(Linha.Y0, Linha.Y1);
            foreach (var ch in Chamadas)
            {
                var g = ch.Item1;
                e0 = Math.Min(e0, Math.Min(g.X0, g.X1)); f0 = Math.Min(f0, Math.Min(g.Y0, g.Y1));
                e1 = Math.Max(e1, Math.Max(g.X0, g.X1)); f1 = Math.Max(f1, Math.Max(g.Y0, g.Y1));
            }
            foreach (var t in Textos)
            {
                var cx = t.Item1;
                e0 = Math.Min(e0, cx.X1); f0 = Math.Min(f0, cx.Y1);
                e1 = Math.Max(e1, cx.X2); f1 = Math.Max(f1, cx.Y2);
            }
            // The margin grows with the larger extent. For a 100 by 40 extent, m = 2 + 0.01 * 100
            // = 3.
            double m = 2.0 + 0.01 * Math.Max(e1 - e0, f1 - f0);
            _env = new Caixa(e0 - m, f0 - m, e1 + m, f1 + m);
            return _env.Value;
        }
    }
}
