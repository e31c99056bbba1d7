using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    /// <summary>
    /// Arvore kd de pontos 2D (o cKDTree do pipeline original): vizinhos num raio, o mais proximo,
    /// pontos perto de um segmento e pares dentro de uma distancia. Um par (i, j) com i &lt; j vem
    /// num long: i nos 32 bits altos, j nos baixos (PA/PB o desfazem).
    /// </summary>
    internal class KdTree
    {
        private readonly double[] _x, _y;
        private readonly int[] _idx;

        public KdTree(double[] x, double[] y)
        {
            _x = x; _y = y;
            _idx = Enumerable.Range(0, x.Length).ToArray();
            _Montar(0, _idx.Length, 0);
        }

        public int N => _idx.Length;

        /// <summary>A ordem interna dos pontos na arvore.</summary>
        public int[] Ind => _idx;

        // Cada faixa [a, b) tem a mediana no meio, separando pelo eixo da profundidade.
        private void _Montar(int a, int b, int prof)
        {
            if (b - a <= 1) return;
            var c = prof % 2 == 0 ? _x : _y;
            Array.Sort(_idx, a, b - a, Comparer<int>.Create((i, j) => c[i] != c[j] ? c[i].CompareTo(c[j]) : i.CompareTo(j)));
            int m = (a + b) / 2;
            _Montar(a, m, prof + 1); _Montar(m + 1, b, prof + 1);
        }

        private void _Visitar(int a, int b, int prof, double x0, double y0, double x1, double y1, Action<int> f)
        {
            if (a >= b) return;
            int m = (a + b) / 2, i = _idx[m];
            if (_x[i] >= x0 && _x[i] <= x1 && _y[i] >= y0 && _y[i] <= y1) f(i);
            double v = prof % 2 == 0 ? _x[i] : _y[i], lo = prof % 2 == 0 ? x0 : y0, hi = prof % 2 == 0 ? x1 : y1;
            if (lo <= v) _Visitar(a, m, prof + 1, x0, y0, x1, y1, f);
            if (hi >= v) _Visitar(m + 1, b, prof + 1, x0, y0, x1, y1, f);
        }

        /// <summary>Os pontos a distancia &lt;= r de (x, y), em ordem crescente de indice (a lista e limpa antes).</summary>
        public void Ball(double x, double y, double r, List<int> saida)
        {
            saida.Clear();
            double r2 = r * r;
            _Visitar(0, _idx.Length, 0, x - r, y - r, x + r, y + r, i =>
            {
                double dx = _x[i] - x, dy = _y[i] - y;
                if (dx * dx + dy * dy <= r2) saida.Add(i);
            });
            saida.Sort();
        }

        /// <summary>O indice do ponto mais proximo dentro de maxDist; -1 e dist infinita quando nenhum.</summary>
        public int Nearest(double x, double y, out double dist, double maxDist = double.PositiveInfinity)
        {
            int melhor = -1; double m2 = maxDist * maxDist;
            _Perto(0, _idx.Length, 0, x, y, ref melhor, ref m2);
            dist = melhor < 0 ? double.PositiveInfinity : Math.Sqrt(m2);
            return melhor;
        }

        private void _Perto(int a, int b, int prof, double x, double y, ref int melhor, ref double m2)
        {
            if (a >= b) return;
            int m = (a + b) / 2, i = _idx[m];
            double dx = _x[i] - x, dy = _y[i] - y, d2 = dx * dx + dy * dy;
            if (d2 < m2 || (d2 == m2 && melhor >= 0 && i < melhor)) { m2 = d2; melhor = i; }
            double delta = prof % 2 == 0 ? x - _x[i] : y - _y[i];
            if (delta < 0) { _Perto(a, m, prof + 1, x, y, ref melhor, ref m2); if (delta * delta <= m2) _Perto(m + 1, b, prof + 1, x, y, ref melhor, ref m2); }
            else { _Perto(m + 1, b, prof + 1, x, y, ref melhor, ref m2); if (delta * delta <= m2) _Perto(a, m, prof + 1, x, y, ref melhor, ref m2); }
        }

        /// <summary>Os pontos a distancia &lt;= r do segmento (px, py)-(qx, qy), em ordem de indice.</summary>
        public int[] Between(double px, double py, double qx, double qy, double r)
        {
            var saida = new List<int>();
            double vx = qx - px, vy = qy - py, l2 = vx * vx + vy * vy;
            _Visitar(0, _idx.Length, 0, Math.Min(px, qx) - r, Math.Min(py, qy) - r, Math.Max(px, qx) + r, Math.Max(py, qy) + r, i =>
            {
                double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((_x[i] - px) * vx + (_y[i] - py) * vy) / l2));
                double dx = px + t * vx - _x[i], dy = py + t * vy - _y[i];
                if (dx * dx + dy * dy <= r * r) saida.Add(i);
            });
            saida.Sort();
            return saida.ToArray();
        }

        /// <summary>Todos os pares i &lt; j a distancia &lt;= r, em ordem.</summary>
        public List<long> Pairs(double r)
        {
            var saida = new List<long>(); var viz = new List<int>();
            for (int i = 0; i < _x.Length; i++)
            {
                Ball(_x[i], _y[i], r, viz);
                foreach (int j in viz) if (j > i) saida.Add(((long)i << 32) | (uint)j);
            }
            return saida;
        }

        public static int PA(long par) => (int)(par >> 32);
        public static int PB(long par) => (int)(par & 0xFFFFFFFFL);
    }

    /// <summary>A mesma arvore com a interface do scipy: Bola devolve a lista, Pares os pares (i, j), Ind a ordem interna.</summary>
    internal class KdScipy
    {
        private readonly KdTree _t;

        public KdScipy(double[] x, double[] y) { _t = new KdTree(x, y); }

        public List<int> Bola(double x, double y, double r) { var l = new List<int>(); _t.Ball(x, y, r, l); return l; }

        public List<(int, int)> Pares(double r) => _t.Pairs(r).Select(p => (KdTree.PA(p), KdTree.PB(p))).ToList();

        public object[] Ind => _t.Ind.Cast<object>().ToArray();
    }
}
