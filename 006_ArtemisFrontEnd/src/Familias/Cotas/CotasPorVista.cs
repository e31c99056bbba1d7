/*
 * Maps a view prefix to a dimension mode ("pb" or "corte") and to its general config key, and
 * reads per-category dimension preferences from ArtemisConfig. Raw values are turned into
 * "key=value" lines by _Linhas, which CotasPage then parses, so both the general switch and the
 * category settings use the same parsers as CotasPage. Note that "det_pbl_" has a mode but no
 * general key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Cotas
{
    public static class CotasPorVista
    {
        public static string[] Categorias { get { return CotasPage.CATEGORIAS.ToArray(); } }
        public static string[] Rotulos { get { return CotasPage.ROTULOS_CATEGORIA.ToArray(); } }
        /// <summary>
        /// Returns null for any prefix not listed, and callers treat that as "no dimensions for
        /// this view".
        /// </summary>
        public static string Modo(string prefixoVista)
        {
            if (prefixoVista == "det_pb_" || prefixoVista == "det_pbl_") { return "pb"; }
            if (prefixoVista == "det_corte_" || prefixoVista == "det_elev_") { return "corte"; }
            return null;
        }
        public static string ChaveGeral(string prefixoVista)
        {
            if (prefixoVista == "det_pb_") { return "det_pb_cotas"; }
            if (prefixoVista == "det_corte_") { return "det_corte_cotas"; }
            if (prefixoVista == "det_elev_") { return "det_elev_cotas"; }
            return null;
        }
        public static string NomeGeral(string prefixoVista)
        {
            // Anything that is not "pb" gets the vertical label, including an unknown prefix whose
            // mode is null.
            return Modo(prefixoVista) == "pb" ? "Cotas Lineares" : "Cotas Verticais";
        }
        public static string ChaveAtivo(string modo, string cat) { return CotasPage.ChaveAtivo(modo, cat); }
        public static string ChaveDensidade(string modo, string cat) { return CotasPage.ChaveDensidade(modo, cat); }
        public static bool GeralNasPrefs(string chaveGeral)
        {
            if (string.IsNullOrEmpty(chaveGeral)) { return false; }
            // Only this one key is read, so the line list holds at most a single "key=value"
            // entry.
            return CotasPage.DetalhamentoLigado(_Linhas(new[] { chaveGeral }), chaveGeral);
        }
        public static bool GeralTravado(string chaveGeral)
        {
            // A missing key counts as locked. If the lock check throws, the key counts as
            // unlocked.
            if (string.IsNullOrEmpty(chaveGeral)) { return true; }
            try { return !Artemis.Shared.TravaDetalhamento.Executa(chaveGeral, true); } catch { return false; }
        }
        public static void LerPrefs(string modo, out Dictionary<string, bool> ligado, out Dictionary<string, int> densidade)
        {
            ligado = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            densidade = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // With no mode, both dictionaries are returned empty rather than null.
            if (string.IsNullOrEmpty(modo)) { return; }
            // Collects the mode-wide density key plus an active key and a density key for each
            // category, and reads them all in one pass.
            var chaves = new List<string> { CotasPage.ChaveDensidade(modo) };
            foreach (var c in CotasPage.CATEGORIAS) { chaves.Add(CotasPage.ChaveAtivo(modo, c)); chaves.Add(CotasPage.ChaveDensidade(modo, c)); }
            var cotas = CotasPage.LerDeLinhas(modo, _Linhas(chaves));
            foreach (var c in CotasPage.CATEGORIAS)
            {
                var ct = cotas.Cats[c];
                // Density is clamped to 0..100, so 150 becomes 100 and -5 becomes 0.
                ligado[c] = ct.Ativo; densidade[c] = Math.Max(0, Math.Min(100, ct.Densidade));
            }
        }
        /// <summary>
        /// Keys with no stored value, or whose read throws, are skipped. The parser then falls back
        /// to its own defaults for those keys.
        /// </summary>
        static List<string> _Linhas(IEnumerable<string> chaves)
        {
            var linhas = new List<string>();
            foreach (var c in chaves)
            {
                string v = null;
                try { v = ArtemisConfig.GetRaw(c, null); } catch { v = null; }
                if (v != null) { linhas.Add(c + "=" + v); }
            }
            return linhas;
        } // fim do método _Linhas
    }
}
