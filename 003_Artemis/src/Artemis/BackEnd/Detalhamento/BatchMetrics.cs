/*
 * Accumulates batch counters and warnings in static collections guarded by one lock: tag counts
 * per engine, tested combinations and groups, and the warnings already seen. Log lines go to
 * BatchLog.Log after the lock is released. Type warnings and missing-type tube warnings are
 * written only on their first report, label warnings on every report, and their withdrawal only
 * when one is pending.
 */
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Contagens do lote para o log: tags por motor, combinacoes e grupos que a negociacao testou,
    /// e os avisos (rotulo sem campo, tipo de tag ausente), cada aviso uma vez por lote.
    /// </summary>
    public static class BatchMetrics
    {
        private static readonly object _lk = new object();
        private static readonly SortedDictionary<string, int> _tags = new SortedDictionary<string, int>(System.StringComparer.Ordinal);
        private static readonly HashSet<string> _avisos = new HashSet<string>(System.StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _rotulos = new Dictionary<string, string>(System.StringComparer.Ordinal);
        private static readonly Dictionary<string, int> _semTipo = new Dictionary<string, int>(System.StringComparer.Ordinal);

        public static long Combinacoes { get; private set; }
        public static int Grupos { get; private set; }

        public static void RegistrarTag(string motor, Element tag)
        {
            if (tag != null) AdicionarTags(motor, 1);
        }

        public static void AdicionarTags(string motor, int n)
        {
            // A null engine is counted under "?"; a missing key leaves c at 0, so the first call
            // stores n.
            lock (_lk) { _tags.TryGetValue(motor ?? "?", out int c); _tags[motor ?? "?"] = c + n; }
        }

        public static void IncrementarCombinacoes(long n, string fonte = null)
        {
            lock (_lk) Combinacoes += n;
        }

        public static void IncrementarGrupos(int n)
        {
            lock (_lk) Grupos += n;
        }

        public static void RegistrarAvisoTipo(string aviso)
        {
            if (string.IsNullOrEmpty(aviso)) return;
            // Add returns false for a text already seen, so each distinct text is logged once.
            lock (_lk) { if (!_avisos.Add(aviso)) return; }
            BatchLog.Log("[AVISO] " + aviso);
        }

        /// <summary>O rotulo da familia nao mostra o campo; some se a conferencia o resolver depois.</summary>
        public static void RegistrarAvisoRotulo(string familia, string campo)
        {
            // Overwrites any earlier field for the same family.
            lock (_lk) _rotulos[familia ?? "?"] = campo;
            BatchLog.Log("[AVISO] a familia de tag \"" + familia + "\" nao mostra " + campo + " no rotulo");
        }

        public static void RetirarAvisoRotulo(string familia)
        {
            // Logs "resolvido" only when the family had a pending warning.
            lock (_lk) { if (!_rotulos.Remove(familia ?? "?")) return; }
            BatchLog.Log("[AVISO] rotulo da familia \"" + familia + "\" resolvido");
        }

        public static void SomarTubosSemTagPorTipo(string familia, string tipos, string onde, int n)
        {
            string chave = familia + "\u0001" + tipos;
            int c;
            lock (_lk) { _semTipo.TryGetValue(chave, out c); _semTipo[chave] = c + n; }
            // c is the count before adding, so only the first report logs; a first call with n = 0
            // leaves the count at 0, and the next call logs again.
            if (c == 0)
                BatchLog.Log("[AVISO] tubos sem tag: a familia \"" + familia + "\" nao tem o tipo " + (tipos ?? "").Replace("\u0001", " / ") + " (" + onde + ")");
        }

        public static void SomarSessaoSemTipo(string sessao, string familia, string tipos, long vistaId)
        {
            // Routed through RegistrarAvisoTipo, so an identical session, family, type and view
            // text is logged once.
            RegistrarAvisoTipo(string.Format(CultureInfo.InvariantCulture, "sessao \"{0}\": a familia \"{1}\" nao tem o tipo {2} (vista {3})",
                sessao, familia, (tipos ?? "").Replace("\u0001", " / "), vistaId));
        }
    }
}
