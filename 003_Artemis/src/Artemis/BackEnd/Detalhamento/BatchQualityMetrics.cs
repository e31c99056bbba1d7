/*
 * Accumulates per-view quality measurements into static running totals and maxima, and appends
 * each measured view as one semicolon-separated row to a CSV file under the user's application
 * data folder. RegistrarVista is the entry point. It folds a QualidadeVista into the totals under
 * a shared lock, then writes its row, logging and swallowing any write error. A separate counter
 * of divergences per view type is fed by RegistrarDivergencia and read back as a copy. Reset
 * zeroes the totals and the divergence counts; without it they carry over from earlier calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    // Métricas de qualidade agregadas por Batch e exportadas em CSV —
    // responde "estamos melhorando ou piorando".
    public static class BatchQualityMetrics
    {
        /// <summary>
        /// One view's measurements. Text fields default to "?" and numbers to zero, so a field
        /// nobody filled still yields a valid CSV cell.
        /// </summary>
        public sealed class QualidadeVista
        {
            public string Documento = "?";
            public string Vista = "?";
            public string TipoVista = "?";
            public double Escala;
            public string FaseMedicao = "?";
            public int TagsPlanejadas;
            public int TagsMedidas;
            public double DriftMaxMm;
            public int CruzLeaderLeader;
            public int CruzLeaderHead;
            public int CruzLeaderTexto;
            public int SobrepTagTag;
            public int TagSobreFisico;
            public int TagSobreTexto;
            public int TagSobreHead;
            public int TagSobreLeader;
            public int ForaCrop;
            public int GruposAplicados;
            // Deslocamento do leader (médio e máximo, em mm).
            public double DeslocFormMedioMm;
            public double DeslocFormMaxMm;
            public long ScoreAplicadoTotal;
            // Comprimento do leader em mm de papel: máximo, média e soma.
            public double LeaderMaxMm;
            public double LeaderMedioMm;
            public double LeaderSomaMm;
        }

        /// <summary>
        /// Running totals over every view passed to RegistrarVista since the last Reset; the two
        /// Max properties keep the largest value seen instead of a sum.
        /// </summary>
        public static int VistasMedidas { get; private set; }
        public static int TotalCruzLeaderLeader { get; private set; }
        public static int TotalCruzLeaderHead { get; private set; }
        public static int TotalCruzLeaderTexto { get; private set; }
        public static int TotalSobrepTagTag { get; private set; }
        public static int TotalTagSobreObstaculo { get; private set; }
        public static int TotalForaCrop { get; private set; }
        public static double DriftMaxMm { get; private set; }
        public static double DeslocFormMaxMm { get; private set; }

        // Agrega em memória as divergências por tipo de vista durante uma
        // rodada; SnapshotDivergencias devolve uma cópia da contagem.
        static readonly object _lock = new object();
        /// <summary>
        /// Guarded by _lock, which also serializes the updates to the totals and the CSV appends.
        /// </summary>
        static readonly Dictionary<string, int> _divergenciasPorTipo = new Dictionary<string, int>();

        public static void RegistrarDivergencia(string tipoVista)
        {
            // Null and empty view types share the "?" bucket, so they are counted rather than
            // dropped.
            if (string.IsNullOrEmpty(tipoVista)) tipoVista = "?";
            lock (_lock)
            {
                int n;
                if (_divergenciasPorTipo.TryGetValue(tipoVista, out n))
                    _divergenciasPorTipo[tipoVista] = n + 1;
                else
                    _divergenciasPorTipo[tipoVista] = 1;
            }
        }

        public static Dictionary<string, int> SnapshotDivergencias()
        {
            // Returns a copy, so callers can read it while other threads keep registering.
            lock (_lock)
                return new Dictionary<string, int>(_divergenciasPorTipo);
        }

        public static void Reset()
        {
            lock (_lock)
            {
                VistasMedidas = 0;
                TotalCruzLeaderLeader = 0;
                TotalCruzLeaderHead = 0;
                TotalCruzLeaderTexto = 0;
                TotalSobrepTagTag = 0;
                TotalTagSobreObstaculo = 0;
                TotalForaCrop = 0;
                DriftMaxMm = 0;
                DeslocFormMaxMm = 0;
                _divergenciasPorTipo.Clear();
            }
        }

        public static void RegistrarVista(QualidadeVista q)
        {
            // A null measurement is ignored entirely: no view is counted and no row is written.
            if (q == null) return;
            lock (_lock)
            {
                VistasMedidas++;
                TotalCruzLeaderLeader += q.CruzLeaderLeader;
                TotalCruzLeaderHead += q.CruzLeaderHead;
                TotalCruzLeaderTexto += q.CruzLeaderTexto;
                TotalSobrepTagTag += q.SobrepTagTag;
                // The four tag-over-something counts collapse into one obstacle total; for
                // example, 2 physical, 1 text, 0 head and 3 leader add 6.
                TotalTagSobreObstaculo += q.TagSobreFisico + q.TagSobreTexto + q.TagSobreHead + q.TagSobreLeader;
                TotalForaCrop += q.ForaCrop;
                // Maxima start at zero after Reset. A view with drift 1.2 followed by one with 0.8
                // leaves DriftMaxMm at 1.2, and negative values never raise it.
                if (q.DriftMaxMm > DriftMaxMm) DriftMaxMm = q.DriftMaxMm;
                if (q.DeslocFormMaxMm > DeslocFormMaxMm) DeslocFormMaxMm = q.DeslocFormMaxMm;
            }
            // The row is written after the totals are updated and outside their lock. The outer
            // catch keeps a CSV failure from failing the measurement, and the inner empty catch
            // stops a failing logger from propagating too.
            try { EscreverCsv(q); } catch (Exception exCsv) { try { BatchLog.LogErro("MetricasQualidade.EscreverCsv", exCsv); } catch { } }
        }

        static readonly string _csvPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "metricas_qualidade_05.1.csv");

        /// <summary>
        /// The header has 25 columns, and their order must match the array built in MontarLinhaCsv,
        /// since rows line up with headers by position only.
        /// </summary>
        public const string CSV_HEADER =
            "timestamp;documento;vista;tipoVista;escala;" +
            "tags_planejadas;tags_medidas;drift_max_mm;" +
            "cruz_leader_leader;cruz_leader_head;cruz_leader_texto;" +
            "sobrep_tag_tag;tag_sobre_fisico;tag_sobre_texto;tag_sobre_head;tag_sobre_leader;" +
            "fora_crop;grupos_aplicados;" +
            "desloc_form_med_mm;desloc_form_max_mm;score_aplicado_total;" +
            "leader_max_mm;leader_medio_mm;leader_soma_mm;" +
            "fase_medicao";

        static void EscreverCsv(QualidadeVista q)
        {
            // Does nothing unless SaidaDeDados.Ligada is set; the totals above are still kept when
            // file output is off.
            if (!SaidaDeDados.Ligada) return;
            string dir = Path.GetDirectoryName(_csvPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            lock (_lock)
            {
                // The header is written only when the file does not exist yet, so later rows
                // append under the existing header. The check and the append share one lock, so
                // two threads cannot both write it.
                if (!File.Exists(_csvPath))
                    File.AppendAllText(_csvPath, CSV_HEADER + "\n");
                File.AppendAllText(_csvPath, MontarLinhaCsv(q, DateTime.Now) + "\n");
            }
        }

        // Helper de consolidação: média simples de N pontos (u, v).
        // Centroide simples. Inputs vazios retornam (0,0).
        public static (double u, double v) CentroideUv(IReadOnlyList<(double, double)> pontos)
        {
            // Divides by the count only after checking that it is nonzero; for example, (0,0) and
            // (2,4) give (1,2).
            if (pontos == null || pontos.Count == 0) return (0, 0);
            double su = 0, sv = 0;
            for (int i = 0; i < pontos.Count; i++) { su += pontos[i].Item1; sv += pontos[i].Item2; }
            return (su / pontos.Count, sv / pontos.Count);
        }

        public static string CampoCsv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Semicolons become commas and line breaks become spaces, so a text value can never
            // add a column or a row; for example, "A;B\n" becomes "A,B".
            return s.Replace(';', ',').Replace('\n', ' ').Replace('\r', ' ').Trim();
        }

        public static string MontarLinhaCsv(QualidadeVista q, DateTime timestamp)
        {
            // Invariant culture keeps the decimal point as "." whatever the machine's locale, so
            // the output does not depend on regional settings.
            var inv = CultureInfo.InvariantCulture;
            string[] campos = new string[]
            {
                timestamp.ToString("yyyy-MM-dd HH:mm:ss", inv),
                CampoCsv(q.Documento),
                CampoCsv(q.Vista),
                CampoCsv(q.TipoVista),
                q.Escala.ToString("0.###", inv),
                q.TagsPlanejadas.ToString(inv),
                q.TagsMedidas.ToString(inv),
                q.DriftMaxMm.ToString("0.00", inv),
                q.CruzLeaderLeader.ToString(inv),
                q.CruzLeaderHead.ToString(inv),
                q.CruzLeaderTexto.ToString(inv),
                q.SobrepTagTag.ToString(inv),
                q.TagSobreFisico.ToString(inv),
                q.TagSobreTexto.ToString(inv),
                q.TagSobreHead.ToString(inv),
                q.TagSobreLeader.ToString(inv),
                q.ForaCrop.ToString(inv),
                q.GruposAplicados.ToString(inv),
                q.DeslocFormMedioMm.ToString("0.00", inv),
                q.DeslocFormMaxMm.ToString("0.00", inv),
                q.ScoreAplicadoTotal.ToString(inv),
                q.LeaderMaxMm.ToString("0.00", inv),
                q.LeaderMedioMm.ToString("0.00", inv),
                q.LeaderSomaMm.ToString("0.00", inv),
                CampoCsv(q.FaseMedicao),
            };
            return string.Join(";", campos);
        }
    }
}
