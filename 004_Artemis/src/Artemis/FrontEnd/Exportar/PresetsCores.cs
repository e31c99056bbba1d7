/*
 * Stores named color presets as JSON files in a per-user folder, and lists, reads, saves, renames
 * and deletes them. Every preset name passes through Sanitizar before it becomes a file name.
 * Serializar writes the same name into the "_raltatix_preset" key, and Renomear rewrites that key
 * so the stored name follows the file name. The folder also holds a text file that remembers the
 * last color source used; its .txt extension keeps it out of Listar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Exportar
{
    public class PresetCoresItem
    {
        public string Nome;
        public string Caminho;
        public override string ToString() { return Nome; }
    }

    /// <summary>
    /// <para>Presets de cores do exportador.</para>
    /// <para>Sao arquivos .json no perfil do usuario (<c>%ApplicationData%\Artemis\PresetsCores</c>). O nome do
    /// preset fica gravado na chave interna <c>_raltatix_preset</c>.</para>
    /// </summary>
    public static class PresetsCores
    {
        public const string EXTENSAO = ".json";

        public static string Pasta
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "PresetsCores"); }
        }

        /// <summary>
        /// Returns the presets sorted by path, ignoring case. A missing folder gives an empty list,
        /// and an error while reading the folder is swallowed, so the list holds whatever was
        /// gathered before it.
        /// </summary>
        public static List<PresetCoresItem> Listar()
        {
            var lista = new List<PresetCoresItem>();
            try
            {
                if (!Directory.Exists(Pasta))
                    return lista;

                var arquivos = Directory.GetFiles(Pasta, "*" + EXTENSAO).OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
                foreach (var arq in arquivos)
                {
                    lista.Add(new PresetCoresItem
                    {
                        Nome = Path.GetFileNameWithoutExtension(arq),
                        Caminho = arq
                    });
                }
            }
            catch { }
            return lista;
        }

        public static bool Existe(string nome)
        {
            try { return File.Exists(CaminhoDe(nome)); } catch { return false; }
        }

        public static string CaminhoDe(string nome)
        {
            return Path.Combine(Pasta, Sanitizar(nome) + EXTENSAO);
        }

        /// <summary>
        /// Trims the name, replaces each character that is not allowed in file names with '-', then
        /// strips trailing dots and spaces; for example "Meu: preset. " becomes "Meu- preset". Null
        /// or blank input gives an empty string, which Salvar and Renomear reject.
        /// </summary>
        public static string Sanitizar(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "";
            var sb = new StringBuilder();
            var invalidos = Path.GetInvalidFileNameChars();
            foreach (char c in nome.Trim())
            {
                sb.Append(Array.IndexOf(invalidos, c) >= 0 ? '-' : c);
            }
            return sb.ToString().TrimEnd('.', ' ');
        }

        public static string Salvar(string nome, Dictionary<string, Color> mapa)
        {
            string nomeLimpo = Sanitizar(nome);
            if (string.IsNullOrEmpty(nomeLimpo))
                throw new ArgumentException("Nome de preset vazio.");

            // The folder is created before writing, so the first save works on a fresh profile.
            // The file is written as UTF-8 without a byte order mark, and an existing preset with
            // the same name is overwritten.
            Directory.CreateDirectory(Pasta);
            string caminho = CaminhoDe(nomeLimpo);
            File.WriteAllText(caminho, Serializar(nomeLimpo, mapa), new UTF8Encoding(false));
            return caminho;
        }

        public static string Ler(string caminho)
        {
            return File.ReadAllText(caminho);
        }

        public static void Excluir(string caminho)
        {
            if (File.Exists(caminho))
                File.Delete(caminho);
        }

        // ---------- ultima fonte usada (lembrada entre as aberturas da janela) ----------

        private const string ARQ_ULTIMA_FONTE = "_ultima_fonte.txt";

        private static string CaminhoUltimaFonte
        {
            get { return Path.Combine(Pasta, ARQ_ULTIMA_FONTE); }
        }

        public static void SalvarUltimaFonte(string label)
        {
            try
            {
                Directory.CreateDirectory(Pasta);
                // A null label is written as an empty file, which LerUltimaFonte reads back as
                // null.
                File.WriteAllText(CaminhoUltimaFonte, label ?? "", new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the file is missing, holds only whitespace or cannot be read.
        /// </summary>
        public static string LerUltimaFonte()
        {
            try
            {
                if (!File.Exists(CaminhoUltimaFonte)) return null;
                string texto = File.ReadAllText(CaminhoUltimaFonte).Trim();
                return string.IsNullOrEmpty(texto) ? null : texto;
            }
            catch { return null; }
        }

        /// <summary>Renomeia o preset mantendo o conteudo. Retorna o novo caminho.</summary>
        public static string Renomear(string caminhoAtual, string nomeNovo)
        {
            string nomeLimpo = Sanitizar(nomeNovo);
            if (string.IsNullOrEmpty(nomeLimpo))
                throw new ArgumentException("Nome de preset vazio.");
            if (!File.Exists(caminhoAtual))
                throw new FileNotFoundException("Preset nao encontrado.", caminhoAtual);

            string novoCaminho = CaminhoDe(nomeLimpo);
            // When the new name maps to the current path, ignoring case, the file is rewritten in
            // place, and both the conflict check and the delete are skipped.
            bool mesmoArquivo = novoCaminho.Equals(caminhoAtual, StringComparison.OrdinalIgnoreCase);
            if (!mesmoArquivo && File.Exists(novoCaminho))
                throw new IOException("Ja existe um preset chamado \"" + nomeLimpo + "\".");

            string json = File.ReadAllText(caminhoAtual);
            string jsonNovo = Regex.Replace(json, "\"_raltatix_preset\"\\s*:\\s*\"[^\"]*\"", "\"_raltatix_preset\": \"" + Escapar(nomeLimpo) + "\"");
            // The new file is written before the old one is deleted, so a failed write leaves the
            // original preset intact.
            File.WriteAllText(novoCaminho, jsonNovo, new UTF8Encoding(false));
            if (!mesmoArquivo)
                File.Delete(caminhoAtual);
            return novoCaminho;
        }

        public static string Serializar(string nome, Dictionary<string, Color> mapa)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"_raltatix_preset\": \"" + Escapar(nome) + "\",");
            sb.Append("  \"_criado_em\": \"").Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm")).AppendLine("\",");
            int idx = 0;
            int total = mapa == null ? 0 : mapa.Count;
            if (mapa != null)
            {
                // Keys are sorted ordinally, so the same map always gives the same file. Comparing
                // idx with total puts a comma after every entry but the last; with two entries,
                // only the first line ends in ','.
                foreach (var kv in mapa.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    idx++;
                    sb.Append("  \"").Append(Escapar(kv.Key)).Append("\": \"").Append(Hex(kv.Value)).Append('"').AppendLine(idx < total ? "," : "");
                }
            }
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// Writes only red, green and blue, as two hex digits each; for example 255, 0, 16 gives
        /// "#FF0010". A null color gives grey "#808080".
        /// </summary>
        public static string Hex(Color c)
        {
            if (c == null) return "#808080";
            return string.Format("#{0:X2}{1:X2}{2:X2}", c.Red, c.Green, c.Blue);
        }

        /// <summary>
        /// Backslashes are escaped before quotes so that the added backslashes are not doubled
        /// again. Line breaks become spaces so each entry stays on one line.
        /// </summary>
        private static string Escapar(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
