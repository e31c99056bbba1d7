using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Memoria de desfechos da negociacao: um cluster de tags com a mesma forma (tipo e posicoes dos
    /// membros em mm de papel, relativas ao primeiro) ja resolvido guarda o custo a que a busca
    /// chegou e onde cada tag ficou (em relacao ao seu membro). Na proxima vez, a busca reconstroi
    /// essa solucao no leque atual e, se ela nao for pior, termina sem buscar. Gravada em
    /// %AppData%\Artemis\Memoria\desfechos_usuario.txt (Salvar, no fim da vista).
    /// </summary>
    public static class DesfechoDeCluster
    {
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        private static readonly object _lk = new object();
        private static Dictionary<string, Registro> _mem;
        private static bool _sujo;

        public static string Caminho => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Memoria", "desfechos_usuario.txt");

        public sealed class Registro
        {
            public int[] Chave;
            public double Dist;
            public long Ms;
            public int Usos;
            /// <summary>Onde a tag de cada membro ficou, em mm de papel a partir do membro.</summary>
            public double[] DU, DV;
        }

        /// <summary>A forma do cluster: tipo, k e as posicoes dos membros em mm de papel (arredondadas a 1 mm) a partir do primeiro.</summary>
        public static string Assinatura(string tipo, IList<double> mediasU, IList<double> mediasV, double mmPorPe)
        {
            var sb = new StringBuilder(tipo ?? "").Append('|').Append(mediasU.Count);
            for (int t = 0; t < mediasU.Count; t++)
                sb.Append('|').Append(Math.Round((mediasU[t] - mediasU[0]) * mmPorPe).ToString(CI))
                  .Append(',').Append(Math.Round((mediasV[t] - mediasV[0]) * mmPorPe).ToString(CI));
            return sb.ToString();
        }

        public static Registro Buscar(string assinatura)
        {
            lock (_lk)
            {
                _Carregar();
                if (!_mem.TryGetValue(assinatura, out Registro r)) return null;
                r.Usos++;
                _sujo = true;
                return r;
            }
        }

        /// <summary>A chave de custo (lexicografica) e a distancia nao sao piores que as do registro.</summary>
        public static bool NaoPior(int[] chave, double dist, Registro r)
        {
            if (r == null || chave == null) return false;
            for (int i = 0; i < Math.Min(chave.Length, r.Chave.Length); i++)
                if (chave[i] != r.Chave[i]) return chave[i] < r.Chave[i];
            return dist <= r.Dist + 1e-6;
        }

        public static int[] Reconstruir(Registro r, IList<double> mediasU, IList<double> mediasV, double escalaPes, double alturaTag,
            Func<int, int> contagem, Func<int, int, double> u, Func<int, int, double> v, Func<int, int, int, int, bool> compativel, out string relato)
        {
            int choques;
            return Reconstruir(r, mediasU, mediasV, escalaPes, alturaTag, contagem, u, v, compativel, 0, out choques, out relato);
        }

        /// <summary>
        /// Em cada membro, o candidato do leque mais perto de onde a tag ficou (ate meia altura de
        /// tag); null se algum nao tem candidato ali ou se os pares incompativeis passam de maxChoques.
        /// </summary>
        public static int[] Reconstruir(Registro r, IList<double> mediasU, IList<double> mediasV, double escalaPes, double alturaTag,
            Func<int, int> contagem, Func<int, int, double> u, Func<int, int, double> v, Func<int, int, int, int, bool> compativel,
            int maxChoques, out int choques, out string relato)
        {
            choques = 0;
            int k = mediasU.Count;
            if (r == null || r.DU == null || r.DU.Length != k) { relato = "registro de outra forma"; return null; }
            var res = new int[k];
            for (int t = 0; t < k; t++)
            {
                double au = mediasU[t] + r.DU[t] * escalaPes, av = mediasV[t] + r.DV[t] * escalaPes, melhor = double.MaxValue;
                res[t] = -1;
                for (int i = 0; i < contagem(t); i++)
                {
                    double d = Math.Abs(u(t, i) - au) + Math.Abs(v(t, i) - av);
                    if (d < melhor) { melhor = d; res[t] = i; }
                }
                if (res[t] < 0 || melhor > alturaTag * 0.5) { relato = "membro " + t + " sem candidato onde a tag ficou"; return null; }
            }
            for (int a = 0; a < k; a++)
                for (int b = a + 1; b < k; b++)
                    if (compativel != null && !compativel(a, res[a], b, res[b])) choques++;
            if (choques > maxChoques) { relato = choques + " par(es) incompativel(is) no leque atual"; return null; }
            relato = "reconstruido";
            return res;
        }

        /// <summary>Guarda o desfecho do cluster se for o primeiro desta forma ou melhor que o guardado.</summary>
        public static void Gravar(string tipo, IList<double> mediasU, IList<double> mediasV, double escalaPes, int[] resultado,
            Func<int, int, double> u, Func<int, int, double> v, int[] chave, double dist, long ms)
        {
            if (resultado == null || resultado.Length != mediasU.Count || escalaPes <= 0) return;
            string sig = Assinatura(tipo, mediasU, mediasV, 1 / escalaPes);
            var reg = new Registro { Chave = chave, Dist = dist, Ms = ms, DU = new double[resultado.Length], DV = new double[resultado.Length] };
            for (int t = 0; t < resultado.Length; t++)
            {
                reg.DU[t] = (u(t, resultado[t]) - mediasU[t]) / escalaPes;
                reg.DV[t] = (v(t, resultado[t]) - mediasV[t]) / escalaPes;
            }
            lock (_lk)
            {
                _Carregar();
                if (_mem.TryGetValue(sig, out Registro antes) && NaoPior(antes.Chave, antes.Dist, reg)) return;
                if (antes != null) reg.Usos = antes.Usos;
                _mem[sig] = reg;
                _sujo = true;
            }
        }

        public static void Salvar()
        {
            lock (_lk)
            {
                if (_mem == null || !_sujo) return;
                var sb = new StringBuilder();
                foreach (var kv in _mem)
                {
                    Registro r = kv.Value;
                    sb.Append(kv.Key).Append('\t').Append(string.Join("/", r.Chave)).Append('\t').Append(r.Dist.ToString("R", CI))
                      .Append('\t').Append(r.Ms.ToString(CI)).Append('\t').Append(r.Usos.ToString(CI)).Append('\t');
                    for (int t = 0; t < r.DU.Length; t++)
                        sb.Append(t > 0 ? ";" : "").Append(r.DU[t].ToString("R", CI)).Append(',').Append(r.DV[t].ToString("R", CI));
                    sb.Append('\n');
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Caminho));
                    File.WriteAllText(Caminho, sb.ToString());
                    _sujo = false;
                }
                catch (Exception ex) { BatchLog.LogErro("DesfechoDeCluster.Salvar", ex); }
            }
        }

        private static void _Carregar()
        {
            if (_mem != null) return;
            _mem = new Dictionary<string, Registro>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(Caminho)) return;
                foreach (string linha in File.ReadAllLines(Caminho))
                {
                    string[] c = linha.Split('\t');
                    if (c.Length < 6) continue;
                    string[] pos = c[5].Split(';');
                    var r = new Registro
                    {
                        Chave = Array.ConvertAll(c[1].Split('/'), s => int.Parse(s, CI)),
                        Dist = double.Parse(c[2], CI), Ms = long.Parse(c[3], CI), Usos = int.Parse(c[4], CI),
                        DU = new double[pos.Length], DV = new double[pos.Length]
                    };
                    for (int t = 0; t < pos.Length; t++)
                    {
                        string[] p = pos[t].Split(',');
                        r.DU[t] = double.Parse(p[0], CI); r.DV[t] = double.Parse(p[1], CI);
                    }
                    _mem[c[0]] = r;
                }
            }
            catch (Exception ex) { BatchLog.LogErro("DesfechoDeCluster (memoria ilegivel)", ex); }
        }
    }
}
