using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    // Leitor da IA das colunas: a rede hidraulica do projeto (elementos em mm, com os conectores e
    // quem esta ligado em cada um) vira as pistas de cada tubo vertical, e o modelo (IASentido)
    // da a chance de ele ser uma coluna.
    public static class IAColuna
    {
        public sealed class Con
        {
            public double X, Y, Z;
            public double R;
            public List<long> Refs = new List<long>();
        }

        public sealed class El
        {
            public long Id;
            public string Bic, Fam, Tipo, NivelNome, SisTipo, SisClasse, SisNome;
            public double NivelZ = double.NaN;
            public double[] Bb, P0, P1;
            public double? Diam, Vazao, Uhc;
            public long SistemaId = -1;
            public List<Con> Cons = new List<Con>();
        }

        // Tubo vertical: a subida entre as pontas e maior que o passeio em planta.
        private static bool _Vertical(El e)
        {
            if (e.P0 == null || e.P1 == null || e.Bic != "OST_PipeCurves") return false;
            double dz = Math.Abs(e.P1[2] - e.P0[2]);
            double dxy = Math.Sqrt(Math.Pow(e.P1[0] - e.P0[0], 2) + Math.Pow(e.P1[1] - e.P0[1], 2));
            return dz > dxy;
        }

        // Pistas por tubo vertical: diametro, comprimento, vazao, UHC, altura da base sobre o nivel,
        // quantos conectores, vizinhos e vizinhos que sao pecas (aparelhos) ou outros tubos verticais.
        public static Dictionary<long, Dictionary<string, double>> Pistas(List<El> els)
        {
            var porId = new Dictionary<long, El>();
            foreach (var e in els) porId[e.Id] = e;
            var r = new Dictionary<long, Dictionary<string, double>>();
            foreach (var e in els.Where(_Vertical))
            {
                var viz = e.Cons.SelectMany(c => c.Refs).Distinct().Select(id => porId.TryGetValue(id, out var v) ? v : null).Where(v => v != null).ToList();
                double zBase = Math.Min(e.P0[2], e.P1[2]);
                r[e.Id] = new Dictionary<string, double>
                {
                    { "diam", e.Diam ?? double.NaN },
                    { "comp", Math.Abs(e.P1[2] - e.P0[2]) },
                    { "vazao", e.Vazao ?? double.NaN },
                    { "uhc", e.Uhc ?? double.NaN },
                    { "dz_nivel", double.IsNaN(e.NivelZ) ? double.NaN : zBase - e.NivelZ },
                    { "n_cons", e.Cons.Count },
                    { "n_viz", viz.Count },
                    { "n_viz_pecas", viz.Count(v => v.Bic == "OST_PlumbingFixtures") },
                    { "n_viz_verticais", viz.Count(_Vertical) },
                };
            }
            return r;
        }

        // Chance de cada tubo: as pistas na ordem dos nomes do modelo; a que falta vale NaN.
        public static Dictionary<long, double> Chances(IASentido.Modelo modelo, Dictionary<long, Dictionary<string, double>> pistas)
        {
            var r = new Dictionary<long, double>();
            foreach (var kv in pistas)
            {
                double[] x = modelo.Nomes.Select(n => kv.Value.TryGetValue(n, out var v) ? v : double.NaN).ToArray();
                r[kv.Key] = IASentido.Chance(modelo, x);
            }
            return r;
        }
    }
}
