/*
 * Builds the list of configurable three-character discipline codes for views and derives each
 * one's name, colour, description, title prefixes and seed scale from ArtemisConfig values. Todas
 * is the central path: it merges the ordered code list with codes found in per-discipline keys,
 * makes sure HID and ESG are present, and builds each definition through _Montar. Por, the colour
 * and name helpers, and EscalaSemente all call Todas, so every lookup rereads configuration. Codes
 * always pass through Normalizar first, and EscalaSemente records scale conflicts in the shared
 * static UltimaDivergenciaEscala.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Disciplinas configuraveis de vistas/cecos (0.9.0.67).</summary>
    public static class DisciplinasVista
    {
        /// <summary>
        /// Config key holding a comma-separated list of codes whose order becomes the order
        /// returned by Todas.
        /// </summary>
        public const string CHAVE_ORDEM = "disc_ordem";

        public const string COR_NEUTRA = "#5A6B8C";

        public static readonly string[] TIPOS_MODELO = { "prancha", "depend", "corte", "elevacao", "3d" };

        public static readonly string[] TIPOS_NOME = { "planta", "depend", "corte", "elevacao", "3d" };

        public static readonly string[] TIPOS_TITULO = { "titulo", "detalhe", "corte", "elevacao", "3d" };

        public static readonly string[] FAIXAS = { "topo", "base", "corte" };

        public static readonly string[] FAIXAS_REF = { "topo_ref", "base_ref" };

        /// <summary>
        /// Constants are compile-time values, so this array can use TOPO_REF_* even though they are
        /// declared further down.
        /// </summary>
        public static readonly string[] REFS = { TOPO_REF_ACIMA, TOPO_REF_VISTA, TOPO_REF_ABAIXO };

        public static readonly string[] PALETA =
        {
            "#1E78C8", "#28A050", "#E0A020", "#D04040", "#7B4FA0", "#00A8B8",
            "#E86A2C", "#3C9C60", "#B8407E", "#5A6B8C", "#8C6A3C", "#2E5AAC",
        };

        /// <summary>
        /// Written by EscalaSemente only when active disciplines disagree and never cleared there,
        /// so it keeps the most recent divergence message.
        /// </summary>
        public static string UltimaDivergenciaEscala;

        /// <summary>
        /// A known discipline answers from its own definition. For an unknown code, the elevation
        /// title is derived from the corte title, and other titles come from a raw config key and
        /// then a fixed default. For example, qual "3d" reads "prefix_3d" and qual "titulo" reads
        /// "param_titulo".
        /// </summary>
        public static string TituloDe(string sigla, string qual)
        {
            var def = Por(sigla);
            if (def != null) return def.Titulo(qual);
            // The recursive call uses the same unknown code, so Por fails again and the corte
            // title comes from "prefix_corte" or its default.
            if (qual == "elevacao") return DisciplinaVistaDef.TituloElevacaoDoCorte(TituloDe(sigla, "corte"));
            string raw = ArtemisConfig.GetRaw(
                qual == "titulo" ? "param_titulo" : "prefix_" + (qual == "3d" ? "3d" : qual),
                null);
            // A blank page title is rejected and falls to the default, but an empty prefix is
            // accepted as a deliberate empty value.
            if (raw != null && (qual != "titulo" || !string.IsNullOrWhiteSpace(raw))) return raw;
            switch (qual)
            {
                case "titulo": return "Título da página";
                case "detalhe": return "Det. - ";
                case "corte": return "Det. Corte - ";
                case "elevacao": return "Det. Elevação - ";
                case "3d": return "Det. 3D - ";
                default: return "";
            }
        }

        /// <summary>0.9.39: onde entra a disciplina em relacao a vista de planta: acima dela (padrao), junto da vista ou abaixo dela.</summary>
        public const string TOPO_REF_ACIMA = "acima";
        public const string TOPO_REF_VISTA = "vista";
        public const string TOPO_REF_ABAIXO = "abaixo";
        public const string BASE_REF_ACIMA = "acima";
        public const string BASE_REF_VISTA = "vista";
        public const string BASE_REF_ABAIXO = "abaixo";

        public static string NormalizarTopoRef(string v)
        {
            v = (v ?? "").Trim().ToLowerInvariant();
            // Anything other than "vista" or "abaixo", including null or blank, becomes "acima".
            return v == "vista" || v == "abaixo" ? v : TOPO_REF_ACIMA;
        }

        public static string NormalizarBaseRef(string v)
        {
            v = (v ?? "").Trim().ToLowerInvariant();
            // The base reference defaults to "vista", unlike the top reference, which defaults to
            // "acima".
            return v == "abaixo" || v == "acima" ? v : BASE_REF_VISTA;
        }

        public const string COR_HID = "#1E78C8";
        public const string COR_ESG = "#28A050";

        public static string Normalizar(string sigla)
        {
            if (string.IsNullOrWhiteSpace(sigla)) return "";
            string v = sigla.Trim().ToUpperInvariant();
            // SAN is treated as the same code as ESG, so both resolve to one definition.
            if (v == "SAN") return "ESG";
            return v;
        }

        public static bool SiglaValida(string sigla)
        {
            string v = Normalizar(sigla);
            // A valid code is exactly three ASCII uppercase letters or digits after normalising: "
            // hid " becomes "HID" and is valid, while "H-1" is not.
            if (v.Length != 3) return false;
            foreach (char c in v) if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))) return false;
            return true;
        }

        public static IReadOnlyList<DisciplinaVistaDef> Todas()
        {
            var lista = new List<string>();
            // Entries from the order key come first, with invalid entries and duplicates dropped.
            foreach (string p in (ArtemisConfig.GetRaw(CHAVE_ORDEM, "") ?? "").Split(','))
            {
                string v = Normalizar(p);
                if (SiglaValida(v) && !lista.Contains(v)) lista.Add(v);
            }

            foreach (var kv in ArtemisConfig.GetPrefixEntries("disc_"))
            {
                // The code expects keys shaped like "HID_cor", with the underscore at index 3. A
                // key without that shape, such as "ordem", is skipped.
                if (kv.Key.IndexOf('_') != 3) continue;
                string sfx = kv.Key.Substring(4);
                if (sfx != "nome" && sfx != "cor" && sfx != "desc") continue;
                string s = Normalizar(kv.Key.Substring(0, 3));
                if (SiglaValida(s) && !lista.Contains(s)) lista.Add(s);
            }

            // HID is prepended and ESG is inserted at index 1 when missing. For example, the order
            // "ELE,HID" becomes ELE, ESG, HID.
            if (!lista.Contains("HID")) lista.Insert(0, "HID");
            if (!lista.Contains("ESG")) lista.Insert(Math.Min(1, lista.Count), "ESG");

            var resultado = new List<DisciplinaVistaDef>(lista.Count);
            foreach (string s in lista) resultado.Add(_Montar(s));
            return resultado;
        }

        public static DisciplinaVistaDef Por(string sigla)
        {
            string v = Normalizar(sigla);
            if (v.Length == 0) return null;
            // Each call rebuilds the full list from configuration before searching.
            foreach (var d in Todas()) if (d.Sigla == v) return d;
            return null;
        }

        public static bool Existe(string sigla) => Por(sigla) != null;

        public static string[] Siglas()
        {
            return Todas().Select(d => d.Sigla).ToArray();
        }

        /// <summary>
        /// Escala-semente de um tipo para TODAS as disciplinas (numero tipografico, 100/200/500). Antes, com ESG/HID juntas
        /// valia so a primeira da ordem (HID) e a escala do ESG era descartada em silencio. Agora anuncia o descarte e vira
        /// assunto de guarda: a area compartilha todas as disciplinas ligadas, entao uma escala por disciplina nao faz sentido.
        /// </summary>
        public static int EscalaSemente(string tipo)
        {
            // Any exception while reading definitions makes the method return 100.
            try
            {
                var todas = Todas().ToList();
                if (todas.Count == 0) return new DisciplinaVistaDef("HID", null, null, null, true).EscalaPadrao(tipo);
                var ativas = todas.Where(d => d.Ativa).ToList();
                // When no discipline is active, all of them are compared instead.
                if (ativas.Count == 0) ativas = todas;
                // The first active discipline in order wins. With HID=100 and ESG=200, the method
                // returns 100 and the message records "ESG=200" as discarded.
                int logo = ativas[0].Escala(tipo);
                var desiguais = ativas.Skip(1).Where(d => d.Escala(tipo) != logo)
                    .Select(d => d.Sigla + "=" + d.Escala(tipo)).ToList();
                if (desiguais.Count > 0)
                    UltimaDivergenciaEscala = "escala " + tipo + ": vale " + ativas[0].Sigla + "=" + logo
                        + "; descartado(s) " + string.Join(", ", desiguais) + " (a area e compartilhada entre as disciplinas ligadas)";
                return logo;
            }
            catch { return 100; }
        }

        private static DisciplinaVistaDef _Montar(string sigla)
        {
            // Only HID and ESG are passed as built-in, with their own names, colours and
            // descriptions as defaults.
            bool padrao = sigla == "HID" || sigla == "ESG";
            string nomePadrao = sigla == "HID" ? "Hidráulico" : sigla == "ESG" ? "Esgoto" : sigla;
            string corPadrao = sigla == "HID" ? COR_HID : sigla == "ESG" ? COR_ESG : COR_NEUTRA;
            string descPadrao = sigla == "HID"
                ? "Água fria, água quente e recirculação."
                : sigla == "ESG" ? "Esgoto sanitário, ventilação e águas servidas." : "";
            // Each field comes from disc_<code>_nome, disc_<code>_cor or disc_<code>_desc, falling
            // back to the defaults above.
            return new DisciplinaVistaDef(
                sigla,
                ArtemisConfig.GetRaw("disc_" + sigla + "_nome", nomePadrao),
                ArtemisConfig.GetRaw("disc_" + sigla + "_cor", corPadrao),
                ArtemisConfig.GetRaw("disc_" + sigla + "_desc", descPadrao),
                padrao);
        }

        public static Color ParseCor(string hex)
        {
            try
            {
                // A blank value uses the neutral colour. Text that cannot be parsed throws, and
                // the catch also returns the neutral colour.
                var c = ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? COR_NEUTRA : hex.Trim());
                return c is Color ? (Color)c : (Color)ColorConverter.ConvertFromString(COR_NEUTRA);
            }
            catch
            {
                return (Color)ColorConverter.ConvertFromString(COR_NEUTRA);
            }
        }

        public static Color CorDe(string sigla)
        {
            var d = Por(sigla);
            // An unknown code gets the neutral colour.
            return ParseCor(d != null ? d.CorHex : COR_NEUTRA);
        }

        public static System.Windows.Media.SolidColorBrush PincelDe(string sigla)
        {
            // A new brush is created on every call.
            return new System.Windows.Media.SolidColorBrush(CorDe(sigla));
        }

        public static string NomeDe(string sigla)
        {
            var d = Por(sigla);
            // An unknown code falls back to its normalised code as the display name.
            return d != null ? d.Nome : Normalizar(sigla);
        }

        /// <summary>Cor da paleta que ainda nao esta na lista.</summary>
        public static string ProximaCorLivre(IEnumerable<string> emUso = null)
        {
            // The comparison ignores case, so "#1e78c8" counts as the palette's "#1E78C8".
            var usadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in Todas()) usadas.Add(d.CorHex);
            if (emUso != null) foreach (var c in emUso) if (!string.IsNullOrWhiteSpace(c)) usadas.Add(c.Trim());
            // The first palette colour not yet taken is returned. With only the default HID and
            // ESG colours in use, the result is "#E0A020".
            foreach (var cor in PALETA) if (!usadas.Contains(cor)) return cor;
            return COR_NEUTRA;
        }

        public static bool CorEmUso(string corHex, string siglaExcluida)
        {
            if (string.IsNullOrWhiteSpace(corHex)) return false;
            // The excluded code is skipped so a discipline being edited does not clash with its
            // own current colour.
            string skip = Normalizar(siglaExcluida);
            foreach (var d in Todas())
                if (d.Sigla != skip
                    && string.Equals(d.CorHex, corHex.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
