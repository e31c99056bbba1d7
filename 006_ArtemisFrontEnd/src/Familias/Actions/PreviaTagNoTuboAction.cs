using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Prévia da Tag de Tubo sobre um tubo: as geradas na janela ficam na memória e vão para o
    /// cache em disco no salvar. O "extra" da chave de disco diz a posição, a inclinação e se é a
    /// prévia em camadas ("tubo|t6|pos|inc|camadas|c1") ou pronta com o afastamento
    /// ("tubo|t6|pos|inc|pronta|offsetMm").
    /// </summary>
    public static class PreviaTagNoTuboAction
    {
        internal const string PREFIXO_EXTRA = "tubo|t6|";
        internal const string VERSAO_CAMADAS = "c1";

        private static int _emVoo;
        private static int _geracao;
        // Prévias geradas nesta sessão, ainda não gravadas: chave de disco e PNG.
        private static readonly List<KeyValuePair<ChavePreviaDisco, byte[]>> _geradas = new List<KeyValuePair<ChavePreviaDisco, byte[]>>();

        /// <summary>Quantas prévias no tubo estão no Revit agora.</summary>
        public static int EmVoo { get { return Volatile.Read(ref _emVoo); } }

        /// <summary>Sobe a cada Limpar: uma prévia pedida numa geração anterior não vale mais.</summary>
        public static int Geracao { get { return Volatile.Read(ref _geracao); } }

        public static void Limpar(Document doc)
        {
            lock (_geradas) _geradas.Clear();
            Interlocked.Increment(ref _geracao);
        }

        internal static string Extra(string pos, bool inclinado, bool camadas, double offsetMm)
        {
            return PREFIXO_EXTRA + (pos ?? "") + "|" + (inclinado ? "1" : "0") + "|"
                + (camadas ? "camadas|" + VERSAO_CAMADAS : "pronta|" + offsetMm.ToString("0.##", CultureInfo.InvariantCulture));
        }

        public static bool EhExtraCamadas(string extra)
        {
            return extra != null && extra.StartsWith(PREFIXO_EXTRA, StringComparison.Ordinal) && extra.Contains("|camadas|");
        }

        public static bool EhExtraCamadasAtual(string extra)
        {
            return EhExtraCamadas(extra) && extra.EndsWith("|camadas|" + VERSAO_CAMADAS, StringComparison.Ordinal);
        }

        /// <summary>O afastamento (mm) de uma prévia pronta, como está no extra; "" nas camadas.</summary>
        public static string OffsetDoExtraTubo(string extra)
        {
            if (extra == null || EhExtraCamadas(extra)) return "";
            int i = extra.LastIndexOf("|pronta|", StringComparison.Ordinal);
            return i < 0 ? "" : extra.Substring(i + "|pronta|".Length);
        }

        internal static void Guardar(ChavePreviaDisco c, byte[] png)
        {
            if (c == null || png == null) return;
            lock (_geradas) _geradas.Add(new KeyValuePair<ChavePreviaDisco, byte[]>(c, png));
        }

        /// <summary>
        /// No salvar: grava no disco as prévias no tubo geradas neste Revit (ano). n = gravadas,
        /// rev = de outro ano (ficam de fora), mot = por que as outras não foram.
        /// </summary>
        public static string PadraoNoDisco(string ano, out int n, out int rev, out List<string> mot)
        {
            n = 0; rev = 0; mot = new List<string>();
            List<KeyValuePair<ChavePreviaDisco, byte[]>> fila;
            lock (_geradas) { fila = new List<KeyValuePair<ChavePreviaDisco, byte[]>>(_geradas); _geradas.Clear(); }
            foreach (KeyValuePair<ChavePreviaDisco, byte[]> g in fila)
            {
                if (!string.Equals(g.Key.Revit, ano ?? "", StringComparison.Ordinal)) { rev++; continue; }
                string motivo;
                if (CachePreviaDisco.Gravar(g.Key, g.Value, out motivo)) n++;
                else mot.Add(g.Key.Rotulo + ": " + motivo);
            }
            return "[PREVIAS] D-307 Tag de Tubo: " + n + " previa(s) no tubo gravada(s)" + (rev > 0 ? ", " + rev + " de outro Revit" : "")
                + (mot.Count > 0 ? ", " + mot.Count + " falha(s): " + string.Join("; ", mot) : "");
        }
    }
}
