using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Dump cru OPT-IN de um cluster do nego.
    /// Interruptor partido pelo VALOR da chave: 0 = desligado, >0 = limiar em ms do motor a partir
    /// do qual o cluster e gravado.
    /// </summary>
    internal static class DumpClusterNego
    {
        public const string CHAVE = "nego_dump_cluster_ms";

        /// <summary>
        /// When set, this folder replaces the ApplicationData path in Pasta.
        /// </summary>
        internal static string _rigPasta;
        /// <summary>
        /// This counter is shared across calls and is bumped with Interlocked. Concurrent dumps in
        /// the same millisecond still get distinct file names.
        /// </summary>
        internal static int Gravados;

        // Lido uma vez por nego em Recarregar, nao a cada rodada.
        private static volatile int _limiarMs;

        /// <summary>
        /// Fixo do cluster no cache de fixos: "0" sem fixos, "?" quando nao esta no cache,
        /// senao "1" ou "0".
        /// </summary>
        public static string FixoDoCache<T>(Dictionary<T, bool> cache, bool fixos, T p)
        {
            if (!fixos) return "0";
            bool v;
            // A null item or cache gives "?", just like a miss, instead of throwing.
            if (cache == null || p == null || !cache.TryGetValue(p, out v)) return "?";
            return v ? "1" : "0";
        }

        /// <summary>Limiar atual do dump em ms (0 = desligado).</summary>
        public static int LimiarMs { get { return _limiarMs; } }

        public static void Recarregar()
        {
            int lido = CfgLeitura.LerIntCfg(CHAVE, 0);
            // A negative value read from the key is treated as 0, meaning the dump is off.
            _limiarMs = lido < 0 ? 0 : lido;
        }

        /// <summary>Resultado do motor que bate o limiar.</summary>
        public static bool Deve(long msMotor)
        {
            // The volatile field is copied once so that the test and the comparison use the same
            // value even if Recarregar runs in between.
            int limiar = _limiarMs;
            return limiar > 0 && msMotor >= limiar;
        }

        /// <summary>A pasta do dump: a fixada, se houver; senao a pasta padrao em ApplicationData.</summary>
        public static string Pasta()
            => !string.IsNullOrEmpty(_rigPasta)
                ? _rigPasta
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "dump_nego");

        /// <summary>Grava o arquivo. O nome leva motor, data-hora, k, ms e o contador do lote.
        /// Devolve o caminho, ou null se a saida de dados estiver desligada ou a gravacao falhar.</summary>
        public static string Gravar(string motor, int k, long msMotor, IEnumerable<string> linhas)
        {
            if (!SaidaDeDados.Ligada) return null;
            try
            {
                string pasta = Pasta();
                Directory.CreateDirectory(pasta);
                // The invariant culture keeps the timestamp and numbers stable in file names
                // whatever the user's locale.
                string nome = string.Format(CultureInfo.InvariantCulture, "{0}_{1:yyyyMMdd_HHmmss_fff}_k{2}_{3}ms_{4}.txt",
                    motor, DateTime.Now, k, msMotor, Interlocked.Increment(ref Gravados));
                string caminho = Path.Combine(pasta, nome);
                // The file is UTF-8 without a BOM and overwrites any file with the same name.
                using (var w = new StreamWriter(caminho, false, new UTF8Encoding(false)))
                {
                    foreach (var l in linhas) w.WriteLine(l);
                }
                return caminho;
            }
            catch
            {
                // The lines are enumerated lazily inside the try, so exceptions thrown by the
                // callbacks also end here.
                return null;
            }
        }

        /// <summary>Monta o texto das linhas: o cabecalho, cada membro com sua ordem de entrada e
        /// suas posicoes, e as celulas de cada par.</summary>
        public static IEnumerable<string> Linhas(string motor, int k, long msMotor, string cabecalhoExtra,
            string[] ids, int[] idxCorrente, int[] tamanhos,
            Func<int, int, string> posicao,
            Func<int, int, IEnumerable<KeyValuePair<long, byte>>> celulasDoPar)
        {
            var ci = CultureInfo.InvariantCulture;
            yield return string.Format(ci, "# dump_nego v1 motor={0} k={1} ms={2} {3}",
                motor, k, msMotor, cabecalhoExtra ?? "");
            // escalonamento: quem e cada membro e a ordem em que entrou
            for (int src = 0; src < k; src++)
            {
                yield return string.Format(ci, "membro {0} id={1} idx_entrada={2} n={3}",
                    src, ids[src], idxCorrente[src], tamanhos[src]);
                for (int o = 0; o < tamanhos[src]; o++)
                    yield return posicao(src, o);
            }
            // Each unordered pair is visited once with src < j. For k members that is k*(k-1)/2
            // pairs.
            for (int src = 0; src < k; src++)
                for (int j = src + 1; j < k; j++)
                {
                    var cel = celulasDoPar(src, j);
                    // A null from the callback skips the pair entirely, including its header line.
                    if (cel == null) continue;
                    yield return string.Format(ci, "par {0} {1}", src, j);
                    foreach (var c in cel)
                        yield return string.Format(ci, "{0} {1}", c.Key, c.Value);
                }
        }
    }
}
