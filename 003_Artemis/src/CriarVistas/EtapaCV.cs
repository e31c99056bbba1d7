/*
 * Times the steps of a view-creation batch and writes a line per step plus a closing summary to
 * two logs. IniciarLote resets the shared static counters and opens a batch; Fase adds time to api
 * or preparo, Espera to user wait, Janela to window time, and ContarNivel to level and view
 * counts. FecharLote builds the summary from those totals and closes the batch, while
 * DescartarLote closes it and logs only the elapsed total. Fase opens a batch itself when none is
 * open, whereas Espera and Janela still log a line but skip the totals. Output is gated by Ligado,
 * which is read lazily from configuration, and each public entry swallows its own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;

namespace CriarVistas
{
    public static class EtapaCV
    {
        /// <summary>
        /// Every line this class writes starts with this prefix, both from Formatar and from
        /// Resumo.
        /// </summary>
        public const string PFX = "[CV-ETAPA] ";

        /// <summary>
        /// Serialises the log writes and the updates to the counters and phase lists.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Until _lido is set, reading Ligado calls Recarregar; logging starts switched on.
        /// </summary>
        private static bool _lido;
        private static bool _ligado = true;

        private static bool _loteAberto;
        /// <summary>
        /// Holds a Stopwatch timestamp, not milliseconds; Ms converts the elapsed time from it.
        /// </summary>
        private static long _t0Lote;

        /// <summary>
        /// Set by MarcarVeu; zero means unset, which MsDesdeVeu reports as -1.
        /// </summary>
        private static long _tVeu;

        /// <summary>
        /// Millisecond totals per category for the open batch; whatever the batch total has left
        /// after these are subtracted is reported as resto.
        /// </summary>
        private static long _api;
        private static long _preparo;
        private static long _espera;
        private static long _janela;

        /// <summary>
        /// Per-name sums kept in first-seen order, so the summary prints phases in the order they
        /// first ran.
        /// </summary>
        private static readonly List<KeyValuePair<string, long>> _fases = new List<KeyValuePair<string, long>>();
        private static readonly List<KeyValuePair<string, long>> _esperas = new List<KeyValuePair<string, long>>();

        private static int _niveis;
        private static int _vistas;

        public static bool Ligado
        {
            get
            {
                if (!_lido) Recarregar();
                return _ligado;
            }
        }

        public static void Recarregar()
        {
            // Any failure while reading configuration leaves logging on.
            try { _ligado = CopiaVistaCV.LerCfg().Etapa; }
            catch { _ligado = true; }
            _lido = true;
        }

        public static long Agora()
        {
            return Stopwatch.GetTimestamp();
        }

        public static long Ms(long t0)
        {
            // Negative elapsed ticks are clamped to zero; with Frequency 10,000,000, a delta of
            // 25,000,000 ticks gives 2500 ms.
            long delta = Stopwatch.GetTimestamp() - t0;
            if (delta < 0) delta = 0;
            return (long)(delta * 1000.0 / Stopwatch.Frequency);
        }

        public static string Formatar(string etapa, long ms, int n, string vista, string id, string ctx)
        {
            var sb = new StringBuilder(160);
            // A null etapa prints as ? and a negative n prints as 1; the invariant culture keeps
            // numbers free of locale separators.
            sb.Append(PFX)
              .Append(etapa ?? "?")
              .Append(' ').Append(ms.ToString(CultureInfo.InvariantCulture))
              .Append(" ms | n=").Append((n < 0 ? 1 : n).ToString(CultureInfo.InvariantCulture));
            // The view part appears only when a view name is given, and a missing id prints as ?.
            if (vista != null) sb.Append(" | vista=\"").Append(vista).Append("\" id=").Append(id ?? "?");
            if (!string.IsNullOrEmpty(ctx)) sb.Append(" | ").Append(ctx);
            return sb.ToString();
        }

        public static void Linha(string etapa, long ms, int n = 1, View v = null, string ctx = null)
        {
            try
            {
                if (!Ligado) return;

                string vNome = null, vId = null;
                if (v != null)
                {
                    // Name and id are read separately, so if one fails the other still prints;
                    // each failure shows ?.
                    try { vNome = ((Element)v).Name; } catch { vNome = "?"; }
                    try { vId = ((Element)v).Id.ValorId().ToString(CultureInfo.InvariantCulture); } catch { vId = "?"; }
                }

                _Escrever(Formatar(etapa, ms, n, vNome, vId, ctx));
            }
            catch { }
        }

        private static void _Escrever(string linha)
        {
            lock (_lock)
            {
                // Each sink is tried on its own under the lock, so calls from different threads
                // are serialised and a failure in one sink does not stop the other.
                try { BatchLog.Log("  " + linha); } catch { }
                try { DiagVistas.Log(linha); } catch { }
            }
        }

        public static bool LoteAberto { get { return _loteAberto; } }

        public static void IniciarLote(string rotulo)
        {
            try
            {
                // Reloads configuration so each batch picks up the current Etapa setting.
                Recarregar();
                lock (_lock)
                {
                    _loteAberto = true;
                    _t0Lote = Agora();
                    _tVeu = 0;
                    _api = _preparo = _espera = _janela = 0;
                    _niveis = _vistas = 0;
                    _fases.Clear();
                    _esperas.Clear();
                }
                Linha("lote.inicio", 0, 1, null, rotulo);
            }
            catch { }
        }

        public static void DescartarLote(string motivo)
        {
            try
            {
                // Leaves the accumulated counters as they are; the next IniciarLote clears them.
                if (!_loteAberto) return;
                long tot = Ms(_t0Lote);
                _loteAberto = false;
                Linha("lote.descartado", tot, 1, null, motivo);
            }
            catch { }
        }

        public static void MarcarVeu()
        {
            try { _tVeu = Agora(); }
            catch { }
        }

        public static long MsDesdeVeu()
        {
            return _tVeu == 0 ? -1 : Ms(_tVeu);
        }

        public static void Fase(string fase, long ms, int n = 1, View v = null, string ctx = null, bool preparo = false)
        {
            try
            {
                // A phase that arrives with no open batch starts one, so the batch time is counted
                // from here.
                if (!_loteAberto) IniciarLote("implicito (sem Prosseguir)");
                Linha(fase, ms, n, v, ctx);
                lock (_lock)
                {
                    // The preparo flag picks the bucket; any phase without it counts as API time.
                    if (preparo) _preparo += ms; else _api += ms;
                    _Somar(_fases, fase, ms);
                }
            }
            catch { }
        }

        public static void Espera(string etapa, long ms, string ctx = null)
        {
            try
            {
                // The wait line is logged even when no batch is open, but it is added to the
                // totals only while one is open.
                Linha(etapa, ms, 1, null, "ESPERA DO USUARIO" + (string.IsNullOrEmpty(ctx) ? "" : " | " + ctx));
                if (!_loteAberto) return;
                lock (_lock)
                {
                    _espera += ms;
                    _Somar(_esperas, etapa, ms);
                }
            }
            catch { }
        }

        public static void Janela(string etapa, long ms, string ctx = null)
        {
            try
            {
                Linha(etapa, ms, 1, null, ctx);
                if (!_loteAberto) return;
                lock (_lock) { _janela += ms; }
            }
            catch { }
        }

        public static void ContarNivel(int vistasCriadas)
        {
            try
            {
                // A negative view count is treated as zero, and each call counts one level.
                lock (_lock) { _niveis++; _vistas += Math.Max(0, vistasCriadas); }
            }
            catch { }
        }

        public static void FecharLote(string motivo)
        {
            try
            {
                if (!_loteAberto) return;
                // The total is measured before taking the lock; the summary is built inside it so
                // the counters are read together.
                long total = Ms(_t0Lote);
                string resumo;
                lock (_lock)
                {
                    _loteAberto = false;
                    resumo = Resumo(total, _api, _preparo, _espera, _janela, _niveis, _vistas, _fases, _esperas, motivo);
                }
                // The batch closes even when logging is off; only the summary write is skipped.
                if (!Ligado) return;
                _Escrever(resumo);
            }
            catch { }
        }

        public static string Resumo(long total, long api, long preparo, long espera, long janela, int niveis, int vistas, IList<KeyValuePair<string, long>> fases, IList<KeyValuePair<string, long>> esperas, string motivo)
        {
            // Time not covered by any bucket; total 1000, api 600, preparo 100, espera 200 and
            // janela 50 give resto 50, shown as 5.0%. It goes negative when the buckets add up to
            // more than the total.
            long resto = total - api - preparo - espera - janela;

            // Percentages print as - when the total is zero or less, which avoids dividing by
            // zero.
            Func<long, string> pct = x => total <= 0
                ? "-"
                : (x * 100.0 / total).ToString("0.0", CultureInfo.InvariantCulture) + "%";

            var sb = new StringBuilder(400);
            // Here n is the number of views counted by ContarNivel, not a per-step count.
            sb.Append(PFX).Append("RESUMO ").Append(total.ToString(CultureInfo.InvariantCulture))
              .Append(" ms | n=").Append(vistas.ToString(CultureInfo.InvariantCulture))
              .Append(" | api=").Append(api).Append(" ms (").Append(pct(api)).Append(")")
              .Append(" preparo=").Append(preparo).Append(" ms (").Append(pct(preparo)).Append(")")
              .Append(" espera_usuario=").Append(espera).Append(" ms (").Append(pct(espera)).Append(")")
              .Append(" janela=").Append(janela).Append(" ms (").Append(pct(janela)).Append(")")
              .Append(" resto=").Append(resto).Append(" ms (").Append(pct(resto)).Append(")");

            sb.Append(" | fases:");
            if (fases != null)
                foreach (var f in fases) sb.Append(' ').Append(f.Key).Append('=').Append(f.Value);

            // The fases label prints even when the list is empty, while esperas appears only when
            // it has at least one entry.
            if (esperas != null && esperas.Count > 0)
            {
                sb.Append(" | esperas:");
                foreach (var e in esperas) sb.Append(' ').Append(e.Key).Append('=').Append(e.Value);
            }

            sb.Append(" | niveis=").Append(niveis);
            if (!string.IsNullOrEmpty(motivo)) sb.Append(" | ").Append(motivo);

            return sb.ToString();
        }

        private static void _Somar(List<KeyValuePair<string, long>> lista, string chave, long ms)
        {
            // Linear search by exact key; a KeyValuePair cannot be changed, so the entry is
            // replaced with the new sum, e.g. adding ("a", 30) to [("a", 20)] gives [("a", 50)].
            for (int i = 0; i < lista.Count; i++)
                if (lista[i].Key == chave)
                {
                    lista[i] = new KeyValuePair<string, long>(chave, lista[i].Value + ms);
                    return;
                }
            lista.Add(new KeyValuePair<string, long>(chave, ms));
        }
    }
}
