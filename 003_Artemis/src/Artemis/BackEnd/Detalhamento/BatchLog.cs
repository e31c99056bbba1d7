using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Log do lote de detalhamento: as linhas vao para %AppData%\Artemis\log.txt (o anterior fica
    /// em log.txt.1, que o HistoricoTempoVistas tambem le). Nunca lanca.
    /// </summary>
    public static class BatchLog
    {
        private static readonly object _lk = new object();
        private static readonly StringBuilder _buf = new StringBuilder();
        private static readonly HashSet<string> _pular = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private const long TETO_ARQUIVO = 8L * 1024 * 1024;

        /// <summary>Numero do lote corrente; muda a cada Iniciar.</summary>
        public static int Lote { get; private set; }

        /// <summary>A pasta pode ser trocada (testes); o padrao e %AppData%\Artemis.</summary>
        public static string Pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
        public static string Caminho { get { return Path.Combine(Pasta, "log.txt"); } }

        /// <summary>Abre um lote novo: o numero muda e o titulo entra no log.</summary>
        public static void Iniciar(string titulo, bool perguntarReplica)
        {
            lock (_lk) { Lote++; _pular.Clear(); }
            Log("==== " + titulo + " ====");
        }

        public static void Log(string s)
        {
            lock (_lk)
            {
                _buf.Append('[').Append(DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)).Append("] ").AppendLine(s);
                if (_buf.Length > 64 * 1024) _Gravar();
            }
        }

        public static void LogErro(string ctx, Exception ex)
        {
            Log("[ERRO] " + ctx + ": " + (ex == null ? "(sem excecao)" : ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace));
        }

        public static void Flush() { lock (_lk) _Gravar(); }

        /// <summary>As esperas nomeadas nao rodam na proxima abertura de vista (ja se sabe que a vista esta pronta).</summary>
        public static void PularEsperasDeAbrir(params string[] esperas)
        {
            lock (_lk) foreach (string e in esperas) _pular.Add(e);
            Log("  [ESPERA] puladas: " + string.Join(",", esperas));
        }

        /// <summary>Espera a vista ficar ativa no UIDocument, ate ms.</summary>
        public static void AguardarEstabilizarVista(UIDocument uidoc, View view, int ms)
        {
            if (_Pulou("sync_vista")) return;
            DateTime fim = DateTime.UtcNow.AddMilliseconds(ms);
            while (uidoc != null && view != null && DateTime.UtcNow < fim)
            {
                View ativa = uidoc.ActiveView;
                if (ativa != null && ativa.Id == view.Id) return;
                Thread.Sleep(20);
            }
        }

        /// <summary>Espera o Revit ficar ocioso (no stand-in nao ha fila do Revit: so registra).</summary>
        public static void EsperarRevitTotalmenteOcioso(string s)
        {
            if (_Pulou("ativada") && s == "ATIVADA") return;
            Log("  [OCIOSO] " + s);
        }

        /// <summary>Pausa curta entre etapas, para a interface respirar.</summary>
        public static void RespiroEntreEtapas(int ms)
        {
            if (ms > 0) Thread.Sleep(ms);
        }

        private static bool _Pulou(string espera)
        {
            lock (_lk) return _pular.Remove(espera);
        }

        private static void _Gravar()
        {
            if (_buf.Length == 0) return;
            try
            {
                Directory.CreateDirectory(Pasta);
                string c = Caminho;
                if (File.Exists(c) && new FileInfo(c).Length > TETO_ARQUIVO) File.Copy(c, c + ".1", true);
                if (File.Exists(c + ".1") && File.Exists(c) && new FileInfo(c).Length > TETO_ARQUIVO) File.Delete(c);
                File.AppendAllText(c, _buf.ToString(), new UTF8Encoding(false));
            }
            catch { }
            _buf.Clear();
        }
    }
}
