using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// DIAGNOSTICO CONTROLADO DE TEMPO POR ETAPA. Ajuda a descobrir onde a parede
    /// anda, sem inventar plano. Duas escolhas deste desenho:
    ///
    ///   1. EXCLUSIVO: cada ponto de medicao so grava TEMPO PROPRIO (medido por um
    ///      cronometro proprio dele ou por uma diferenca de datas ja calculada O'
    ///      ela), NUNCA por diferenca entre 'hoje - filhos'. Esse casamento some
    ///      num ramo novo ou cai de lado quando o codigo evolui e nao mede nada.
    ///   2. O QUE NAO RECEBE CRONOMETRO NUNCA E CHUTADO: aparece como
    ///      'sem_cronometro'. Antes, essa proporcao era dividida entre todos os
    ///      niveis (v03/v04/v05...), e atribuia tempo a etapas que nada mediam.
    ///
    /// Niveis. O que esta dentro de outra medicao nunca entra na mesma soma:
    ///   - 'vista:'  = o que a parede faz POR VISTA (milissegundos / n vistas)
    ///   - 'dentro:' = o que roda dentro de uma volta ja medida (so informativo)
    ///
    /// A diferenca entre 'parede' e o medido sai no log de cada vista e no
    /// resumo final do lote.
    /// </summary>
    public static class TempoPorEtapa
    {
        /// <summary>
        /// One lock for both tables, both stopwatches and the batch counters; FecharVista reads and
        /// resets them as one step under it.
        /// </summary>
        private static readonly object _lock = new object();
        // Duas tabelas: > a ATUAL (zerada a cada vista) e > o LOTE INTEIRO.
        // O log de cada vista le so a atual; o resumo final le o lote inteiro.
        private static readonly Dictionary<string, long[]> _vista =
            new Dictionary<string, long[]>();
        private static readonly Dictionary<string, long[]> _lote =
            new Dictionary<string, long[]>();
        /// <summary>
        /// Runs from IniciarLote and is restarted at each FecharVista, so the wall time of a view
        /// runs from the previous close to this one.
        /// </summary>
        private static readonly Stopwatch _swVista = new Stopwatch();
        private static readonly Stopwatch _swLote = new Stopwatch();
        private static long _semCronometroLote;
        private static int _vistasLote;

        /// <summary>
        /// Only keys with this prefix are summed into "medido"; anything else is logged but never
        /// compared against the wall time.
        /// </summary>
        public const string VISTA = "vista:";   // por vista, soma
        public const string DENTRO = "dentro:"; // JA CONTIDO no "vista:": diagnostico

        public static void IniciarLote()
        {
            lock (_lock)
            {
                _vista.Clear();
                _lote.Clear();
                _semCronometroLote = 0;
                _vistasLote = 0;
                _swLote.Restart();
                _swVista.Restart();
            }
        }

        // ---- APURACAO CONTROLADA DE RUNTIME ----
        //
        // Invariantes:
        //  - EXCLUSIVO: so paga o WALL CLOCK da etapa. Nao multiplica, nao chama o Revit,
        //    nao materializa: nao conta colagem, tag criada nem corte executado.
        //  - O tempo vai para 'dentro:v04:<nome>', que NAO entra na soma do 'medido'
        //    da vista: ninguem recebe 'sem_cronometro' de uma subetapa que nao mediu.

        /// <summary>Marca <paramref name="nome"/> em cima de UMA acao controlada: o codigo
        /// real roda, so o wall clock e somado sob <c>dentro:v04:</c>. Prefira isto a
        /// repetir o cronometro na mao — evita esquecer um ramo de saida.</summary>
        public static void Moldura(string nome, Action a)
        {
            // The finally block records the time even when the action throws, and the exception
            // still reaches the caller.
            var sw = Stopwatch.StartNew();
            try
            {
                a();
            }
            finally
            {
                // Always recorded under "dentro:", so these times never enter the per-view sum and
                // cannot hide "sem_cronometro".
                Somar("dentro:v04:" + nome, sw.ElapsedMilliseconds);
            }
        }

        /// <summary>Variante de <see cref="Moldura(string,Action)"/> que devolve o valor
        /// produzido pelo codigo real.</summary>
        public static T Moldura<T>(string nome, Func<T> f)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                return f();
            }
            finally
            {
                Somar("dentro:v04:" + nome, sw.ElapsedMilliseconds);
            }
        }

        /// <summary>Soma ms reais de uma etapa dentro da vista corrente.</summary>
        public static void Somar(string chave, long ms)
        {
            // A null or empty key, or a negative duration, is ignored. Times go to the current
            // view only and reach the batch table only at FecharVista.
            if (string.IsNullOrEmpty(chave) || ms < 0) return;
            try
            {
                lock (_lock)
                {
                    // Value layout: [0] = total ms, [1] = number of calls; Texto prints both as
                    // "Nms (Kx)".
                    if (!_vista.TryGetValue(chave, out var v)) { v = new long[2]; _vista[chave] = v; }
                    v[0] += ms;
                    v[1]++;
                }
            }
            catch { }
        }

        /// <summary>Fecha a vista: loga o que cada etapa mediu e guarda no total do lote.
        /// O que o cronometro nao mediu FICA de fora (sem atribuicao em v04/v05).</summary>
        public static void FecharVista(int idxVista, int total)
        {
            try
            {
                string msg;
                lock (_lock)
                {
                    // Read and restart happen under the same lock, so no time falls between two
                    // views.
                    long parede = _swVista.ElapsedMilliseconds;
                    _swVista.Restart();

                    long medido = 0;
                    foreach (var kv in _vista)
                        if (kv.Key.StartsWith(VISTA)) medido += kv.Value[0];
                    // Clamped at 0: if overlapping "vista:" entries add up to more than the wall
                    // time, the unmeasured part is 0 rather than negative. Example: wall 1200,
                    // measured 900 gives 300.
                    long semCron = Math.Max(0, parede - medido);

                    msg = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "  [ETAPA] [F3 pid={0}] vista {1}/{2} parede={3}ms medido={4}ms sem_cronometro={5}ms | {6}",
                        Process.GetCurrentProcess().Id, idxVista, total, parede, medido, semCron, Texto(_vista));

                    // All keys, "dentro:" included, are merged into the batch table before the
                    // view table is cleared; the log line was already built from the view table.
                    foreach (var kv in _vista)
                    {
                        if (!_lote.TryGetValue(kv.Key, out var l)) { l = new long[2]; _lote[kv.Key] = l; }
                        l[0] += kv.Value[0];
                        l[1] += kv.Value[1];
                    }
                    _semCronometroLote += semCron;
                    _vistasLote++;
                    _vista.Clear();
                }
                // Logged outside the lock so a slow log write does not hold up Somar on other
                // threads.
                BatchLog.Log(msg);
            }
            catch { }
        }

        /// <summary>Fecha o lote: parede e comparada ao que as vistas declaram.</summary>
        public static void FecharLote()
        {
            try
            {
                string msg;
                lock (_lock)
                {
                    // Batch wall time comes from _swLote, started at IniciarLote; it is not
                    // recomputed from the views.
                    msg = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "  [ETAPA-LOTE] {0} vista(s) parede={1}ms sem_cronometro={2}ms | {3}",
                        _vistasLote, _swLote.ElapsedMilliseconds, _semCronometroLote, Texto(_lote));
                }
                BatchLog.Log(msg);
            }
            catch { }
        }

        private static string Texto(Dictionary<string, long[]> d)
        {
            // Uma tabela por nivel, separadas por " || ": primeiro 'vista', depois
            // 'dentro', cada uma ordenada pelo proprio tempo.
            var sb = new System.Text.StringBuilder();
            var niveis = new[] { VISTA, DENTRO };
            for (int i = 0; i < niveis.Length; i++)
            {
                string nivel = niveis[i];
                if (sb.Length > 0) sb.Append(" || ");
                bool primeiro = true;
                // Within each level, entries are sorted by total ms, largest first; keys with
                // neither prefix never appear in the text.
                foreach (var kv in System.Linq.Enumerable.OrderByDescending(
                    System.Linq.Enumerable.Where(d, x => x.Key.StartsWith(nivel)), x => x.Value[0]))
                {
                    if (!primeiro) sb.Append(" ; ");
                    sb.Append(kv.Key).Append(' ').Append(kv.Value[0])
                      .Append("ms (").Append(kv.Value[1]).Append("x)");
                    primeiro = false;
                }
            }
            return sb.ToString();
        }

        /// <summary>Voltas de UM calculo: cada <see cref="Marca"/> soma o tempo desde a
        /// marca anterior sob <c>dentro:&lt;prefixo&gt;:&lt;nome&gt;</c>.</summary>
        public sealed class Voltas
        {
            private readonly string _pref;
            /// <summary>
            /// Starts at construction, so the first Marca includes everything since the object was
            /// created unless Reiniciar is called first.
            /// </summary>
            private readonly Stopwatch _sw = Stopwatch.StartNew();

            /// <summary>
            /// The key becomes "dentro:&lt;prefix&gt;:&lt;name&gt;", so laps never count as
            /// measured time of the view.
            /// </summary>
            public Voltas(string prefixo) { _pref = DENTRO + prefixo + ":"; }

            public void Marca(string nome)
            {
                try
                {
                    // Records the time since the previous mark and restarts, so each lap is
                    // exclusive; a failure in Somar skips the restart.
                    TempoPorEtapa.Somar(_pref + nome, _sw.ElapsedMilliseconds);
                    _sw.Restart();
                }
                catch { }
            }

            public void Reiniciar() { _sw.Restart(); }
        }
    }
}
