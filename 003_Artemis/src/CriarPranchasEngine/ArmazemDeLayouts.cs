/*
 * Keeps user sheet layouts as one UTF-8 text file per layout, in the folder given by the
 * ARTEMIS_CP_LAYOUTS environment variable or under the user's application data. Salvar turns a
 * template into a line-based text with Serializar and writes it through a temporary file.
 * CarregarTodos reads every file back through Desserializar, and Excluir removes one file. File
 * names come from CaminhoDe, so every method that takes an Id resolves it to the same sanitized
 * path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CriarPranchasEngine
{
    /// L-26: armazem de layouts de prancha por arquivo, um arquivo por layout. Cada
    /// Salvar regrava apenas o arquivo daquele layout. Os pacotes da galeria ficam
    /// em subpastas "pacotes\{id}".
    public static class ArmazemDeLayouts
    {
        public const int VERSAO = 2;
        public const string EXTENSAO = ".layout";

        /// <summary>
        /// Read again on each access, so a change to the environment variable takes effect on the
        /// next call without caching.
        /// </summary>
        public static string Pasta
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("ARTEMIS_CP_LAYOUTS");
                if (!string.IsNullOrWhiteSpace(env)) return env;
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "Artemis", "Layouts");
            }
        }

        /// <summary>Carrega todos os layouts da pasta, em ordem alfabetica do arquivo.</summary>
        public static List<LayoutTemplate> CarregarTodos()
        {
            var lista = new List<LayoutTemplate>();
            try
            {
                // A missing folder yields an empty list, and a failure while listing files returns
                // whatever was collected so far.
                if (!Directory.Exists(Pasta)) return lista;
                foreach (string arq in Directory.GetFiles(Pasta, "*" + EXTENSAO)
                                                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        LayoutTemplate l = Desserializar(File.ReadAllText(arq, Encoding.UTF8));
                        if (l != null) lista.Add(l); // IsBuiltIn=false ja vem do parser
                    }
                    catch { /* um layout corrompido nao derruba os demais */ }
                }
            }
            catch { }
            return lista;
        }

        /// <summary>Salva um layout no arquivo do seu Id. Retorna o caminho gravado.</summary>
        public static string Salvar(LayoutTemplate t)
        {
            // Null templates, built-in templates and empty Ids return null without touching the
            // disk, so callers must check the result.
            if (t == null || t.IsBuiltIn || string.IsNullOrEmpty(t.Id)) return null;
            if (!Directory.Exists(Pasta)) Directory.CreateDirectory(Pasta);
            string destino = CaminhoDe(t.Id);
            // The content is written to a sibling ".tmp" file first and then swapped in, so an
            // exception during the write leaves the existing layout file intact.
            string tmp = destino + ".tmp";
            try
            {
                File.WriteAllText(tmp, Serializar(t), new UTF8Encoding(false));
                // File.Replace is used for an existing target with no backup file; File.Move
                // handles the first save.
                if (File.Exists(destino)) File.Replace(tmp, destino, null);
                else File.Move(tmp, destino);
                return destino;
            }
            catch
            {
                // Deletes the leftover temporary file but rethrows the original exception to the
                // caller.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw;
            }
        }

        /// <summary>Exclui o arquivo de um layout. Retorna se o arquivo existia.</summary>
        public static bool Excluir(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            string caminho = CaminhoDe(id);
            if (!File.Exists(caminho)) return false;
            File.Delete(caminho);
            return true;
        }

        /// <summary>Pasta de um pacote da galeria (arquivos do pacote ficam aqui).</summary>
        public static string PastaDoPacote(string id)
        {
            return Path.Combine(Pasta, "pacotes", id ?? "");
        }

        public static string CaminhoDe(string id)
        {
            return Path.Combine(Pasta, _NomeSeguro(id) + EXTENSAO);
        }

        /// <summary>
        /// Keeps letters, digits, '_' and '-' and turns any other character into '_', e.g. "Planta
        /// A1/2" becomes "Planta_A1_2". Different Ids can therefore share a file.
        /// </summary>
        private static string _NomeSeguro(string id)
        {
            var sb = new StringBuilder();
            foreach (char c in id ?? "")
                sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            // A null or empty Id falls back to the name "layout".
            return sb.Length == 0 ? "layout" : sb.ToString();
        }

        // ================= serializacao (UTF-8, | e quebra de linha como separadores) =================

        public static string Serializar(LayoutTemplate t)
        {
            var sb = new StringBuilder();
            // Output is a "V|2" header line, one TEMPLATE line, one REGION line per region and a
            // closing "END".
            sb.Append("V|").Append(VERSAO).Append('\n');
            sb.Append(string.Join("|", new string[]
            {
                "TEMPLATE", _Esc(t.Id), _Esc(t.Name), _Esc(t.SheetSizeName ?? "A1"),
                _Esc(t.Orientacao ?? "Paisagem"),
                _F(t.LarguraMm), _F(t.AlturaMm),
                _F(t.MargemSup), _F(t.MargemInf), _F(t.MargemEsq), _F(t.MargemDir),
                t.TemCarimbo ? "1" : "0", _F(t.CarimboX), _F(t.CarimboY), _F(t.CarimboW), _F(t.CarimboH)
            })).Append('\n');
            // A null Regions list is written as zero REGION lines.
            foreach (var r in t.Regions ?? new List<LayoutRegion>())
            {
                sb.Append(string.Join("|", new string[]
                {
                    "REGION", _Esc(r.Id), _Esc(r.Name), _Esc(r.RegionType ?? "livre"),
                    _F(r.XPercent), _F(r.YPercent), _F(r.WidthPercent), _F(r.HeightPercent),
                    _Esc(r.Papel), r.Ordem.ToString(Inv), r.Opcional ? "1" : "0"
                })).Append('\n');
            }
            sb.Append("END\n");
            return sb.ToString();
        }

        public static LayoutTemplate Desserializar(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            LayoutTemplate t = null;
            // Unknown line tags are ignored.
            foreach (string raw in texto.Split('\n'))
            {
                string ln = raw.TrimEnd('\r');
                if (ln.Length == 0) continue;
                var p = ln.Split('|');
                switch (p[0])
                {
                    case "V": break;
                    case "TEMPLATE":
                        // A TEMPLATE line needs at least Id, Name and sheet size; any further
                        // fields are optional and leave the LayoutTemplate defaults in place when
                        // absent or unparseable.
                        if (p.Length < 4) return null;
                        // A second TEMPLATE line replaces the first, dropping the regions read so
                        // far.
                        t = new LayoutTemplate
                        {
                            Id = _Des(p[1]), Name = _Des(p[2]),
                            SheetSizeName = _Des(p[3]),
                            IsBuiltIn = false, // usuario nunca fica "de fabrica"
                            Regions = new List<LayoutRegion>()
                        };
                        if (p.Length > 4) t.Orientacao = _Des(p[4]);
                        if (p.Length > 5) t.LarguraMm = _D(p[5], t.LarguraMm);
                        if (p.Length > 6) t.AlturaMm = _D(p[6], t.AlturaMm);
                        if (p.Length > 7) t.MargemSup = _D(p[7], t.MargemSup);
                        if (p.Length > 8) t.MargemInf = _D(p[8], t.MargemInf);
                        if (p.Length > 9) t.MargemEsq = _D(p[9], t.MargemEsq);
                        if (p.Length > 10) t.MargemDir = _D(p[10], t.MargemDir);
                        if (p.Length > 11) t.TemCarimbo = p[11] == "1";
                        if (p.Length > 12) t.CarimboX = _D(p[12], t.CarimboX);
                        if (p.Length > 13) t.CarimboY = _D(p[13], t.CarimboY);
                        if (p.Length > 14) t.CarimboW = _D(p[14], t.CarimboW);
                        if (p.Length > 15) t.CarimboH = _D(p[15], t.CarimboH);
                        break;
                    case "REGION":
                        // REGION lines that come before any TEMPLATE or that have fewer than eight
                        // fields are skipped.
                        if (t == null || p.Length < 8) break;
                        var r = new LayoutRegion
                        {
                            Id = _Des(p[1]), Name = _Des(p[2]), RegionType = _Des(p[3]),
                            XPercent = _D(p[4], 0), YPercent = _D(p[5], 0),
                            WidthPercent = _D(p[6], 0), HeightPercent = _D(p[7], 0)
                        };
                        if (p.Length > 8) r.Papel = _Des(p[8]);
                        int ordem;
                        if (p.Length > 9 && int.TryParse(p[9], NumberStyles.Integer, Inv, out ordem))
                            r.Ordem = ordem;
                        if (p.Length > 10) r.Opcional = p[10] == "1";
                        // A region without an Id gets the first 8 hex digits of a new GUID, so the
                        // Id differs on each load until the layout is saved again.
                        if (string.IsNullOrEmpty(r.Id))
                            r.Id = Guid.NewGuid().ToString("N").Substring(0, 8);
                        t.Regions.Add(r);
                        break;
                    case "END":
                        // Lines after END are not read; without END the template built so far is
                        // returned.
                        return t;
                }
            }
            return t;
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // separadores nao podem aparecer no conteudo: | -> ¦ (raro em nomes) e quebra de linha -> espaco
        private static string _Esc(string s) { return (s ?? "").Replace('|', '¦').Replace("\r", " ").Replace("\n", " "); }
        /// <summary>
        /// Only restores '|'. Line breaks that _Esc turned into spaces stay spaces, and a '¦' that
        /// was already in the original text also comes back as '|'.
        /// </summary>
        private static string _Des(string s) { return (s ?? "").Replace('¦', '|'); }
        /// <summary>
        /// Invariant culture with at most three decimals, e.g. 594.12345 gives "594.123" and 420
        /// gives "420".
        /// </summary>
        private static string _F(double v) { return v.ToString("0.###", Inv); }
        private static double _D(string s, double padrao)
        {
            double v;
            // A comma is read as the decimal point, so "12,5" parses as 12.5. Empty or unparseable
            // text returns the given default.
            if (double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, Inv, out v)) return v;
            return padrao;
        }
    }
}
