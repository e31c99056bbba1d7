/*
 * Reads an on/off switch and a size in MB from the preferences and caches them for five seconds. A
 * static override can bypass the switch. The class also holds static counters that other code can
 * update.
 */
using Autodesk.Revit.DB;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Artemis.BackEnd.Detalhamento
{
    public static class DominioBitsCfg
    {
        public const int PADRAO_MB = 64;
        private static int _cfgLigado = -1, _cfgMb = PADRAO_MB;
        private static DateTime _lidoEm = DateTime.MinValue;
        private static void Ler()     // Preferencias raramente mudam: cache de 5 s
        {
            var agora = DateTime.UtcNow;
            // _cfgLigado starts at -1, so the first call always reads; after that, a call within 5
            // s of the last read keeps the cached values.
            if (_cfgLigado >= 0 && (agora - _lidoEm).TotalSeconds <= 5) return;
            // If reading a preference throws, the switch stays on and the size falls back to
            // PADRAO_MB.
            bool on; try { on = CfgLeitura.LerBoolCfg("nego_dominio_bitset", true); } catch { on = true; }
            int mb; try { mb = CfgLeitura.LerIntCfg("nego_dominio_bitset_mb", PADRAO_MB); } catch { mb = PADRAO_MB; }
            _cfgMb = mb < 1 ? PADRAO_MB : Math.Min(mb, 2048);    // <1 = chave ausente; teto 2 GB
            _cfgLigado = on ? 1 : 0; _lidoEm = agora;
        }
        /// <summary>
        /// When Forcado is 0 or 1 it wins without reading the preferences; any negative value uses
        /// the cached setting.
        /// </summary>
        public static bool Ligado() { int f = Forcado; if (f >= 0) return f == 1; Ler(); return _cfgLigado == 1; }
        public static int Mb() { Ler(); return _cfgMb; }
        public static int Forcado = -1;                                     // -1 = usa a config; 0/1 = (des)ligado (smoke)
        public static long TetoBytesForcado = -1;                           // >0 sobrepõe o teto em MB (smoke)
        // Telemetria: contadores.
        public static long Clusters, Verificacoes, TagsEscalares, CandidatasEscalares;
        public static long Palavras, BytesMax, ClustersCheios, Conflitos, ConflitosReais;
    }
}
