using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ProdutividadeArtemis.Biblioteca
{
    // ════════════════════════════════════════════════════════════════════
    //   Metadados da Biblioteca — <caminhoRfa>.info
    //   Colado ao lado da família (mesmo nome-base). Chave=valor plano.
    //   Ausente/ilegível => devolve o que dá do fs e segue sem quebrar nada.
    // ════════════════════════════════════════════════════════════════════
    public class InfoFamilia
    {
        // Descrição "útil": o que aquilo faz / quando usar.
        public string Descricao = "";
        public string Comentarios = "";
        public string AdicionadaEm = "";      // texto exibido na tela (o que o .info tinha)
        // Metadados estruturados opcionais por família. Ausentes =>
        // o cliente segue com o que dá do fs / nunca quebra.
        public string Origem = "";            // de onde veio
        public string Conteudo = "";          // id do item vinculado
        public List<string> ItensSalvos = new List<string>();
        public List<string> Etiquetas = new List<string>(); // relações / tags
        public List<string> Tipos = new List<string>();    // lista explícita de tipos
        // Offset no Z (pés)
        public double? OffsetZNivel;
        /// <summary>
        /// Outside 2010 to 2100, or not an integer, the value is ignored and stays null.
        /// </summary>
        public int? VersaoRevit;       // 2010-2100; null = não informado
        public string Substitui = "";       // item que esta família substitui
        public string SubstituiHash = "";   // hash do item referenciado
    }

    public static class MetaBiblioteca
    {
        /// <summary>Caminho do sidecar da família: <c>XX_Fam_NOME.info</c> ao lado da RFA.</summary>
        public static string CaminhoInfo(string caminhoRfa)
            => Path.ChangeExtension(caminhoRfa, ".info");

        /// <summary>Lê o <c>.info</c> da família. Ausente ou ilegível => <see cref="InfoFamilia"/>
        /// vazio (nunca exceção) — quem chama cai no que dá do fs/RFA e tudo segue.</summary>
        public static InfoFamilia Ler(string caminhoRfa)
        {
            var info = new InfoFamilia();
            try
            {
                var arq = CaminhoInfo(caminhoRfa);
                if (File.Exists(arq))
                {
                    foreach (var raw in File.ReadAllLines(arq, Encoding.UTF8))
                    {
                        var linha = raw.Trim();
                        if (linha.Length == 0 || linha.StartsWith("#")) continue;
                        int eq = linha.IndexOf('=');
                        if (eq < 1) continue;
                        string chave = linha.Substring(0, eq).Trim().ToLowerInvariant();
                        // The value is not trimmed here; only some keys trim it, so descricao,
                        // comentarios and origem keep their leading and trailing spaces.
                        string valor = linha.Substring(eq + 1);
                        if (chave == "descricao") info.Descricao = _Unescape(valor);
                        if (chave == "comentarios") info.Comentarios = _Unescape(valor);
                        if (chave == "adicionada_em") info.AdicionadaEm = valor.Trim();
                        if (chave == "origem") info.Origem = _Unescape(valor);
                        if (chave == "conteudo") info.Conteudo = valor.Trim().ToLowerInvariant();
                        if (chave == "itens_salvos")
                            info.ItensSalvos = valor.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                        if (chave == "etiquetas")
                            info.Etiquetas = valor.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                        if (chave == "tipos")
                            info.Tipos = valor.Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                        int vv;
                        // Every key runs through all the checks, and later duplicate keys
                        // overwrite earlier ones.
                        if (chave == "versao_revit" && int.TryParse(valor.Trim(), out vv) && vv >= 2010 && vv <= 2100)
                            info.VersaoRevit = vv;

                        double offZ;
                        if (chave == "offset_z_nivel"
                            && double.TryParse(valor.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out offZ))
                            info.OffsetZNivel = offZ;
                        if (chave == "substitui") info.Substitui = valor.Trim();
                        if (chave == "substitui_hash") info.SubstituiHash = valor.Trim();
                    }
                }
                // Sem AdicionadaEm no .info => data de criação do RFA como fallback
                if (string.IsNullOrEmpty(info.AdicionadaEm) && File.Exists(caminhoRfa))
                    info.AdicionadaEm = new FileInfo(caminhoRfa).CreationTime.ToString("dd/MM/yyyy HH:mm");
            }
            catch { /* .info corrompido/sem permissão => o que deu do fs e segue */ }
            return info;
        }

        /// <summary>Grava todos os metadados da família no seu <c>.info</c>, no formato
        /// chave=valor. Só grava se a RFA existir.</summary>
        public static void Gravar(string caminhoRfa, InfoFamilia info)
        {
            try
            {
                if (!File.Exists(caminhoRfa)) return;
                File.WriteAllLines(CaminhoInfo(caminhoRfa), new[]
                {
                    "# RaltaTix — metadados da familia (editado pela Biblioteca)",
                    "descricao=" + _Escape(info.Descricao),
                    "comentarios=" + _Escape(info.Comentarios),
                    "adicionada_em=" + info.AdicionadaEm,
                    "origem=" + _Escape(info.Origem),
                    "conteudo=" + info.Conteudo,
                    "itens_salvos=" + string.Join("|", (info.ItensSalvos ?? new List<string>()).Select(x => (x ?? "").Replace("|", "/")).ToArray()),
                    "etiquetas=" + string.Join("|", (info.Etiquetas ?? new List<string>()).Select(x => (x ?? "").Replace("|", "/")).ToArray()),
                    "tipos=" + string.Join("|", (info.Tipos ?? new List<string>()).Select(x => (x ?? "").Replace("|", "/")).ToArray()),
                    "offset_z_nivel=" + (info.OffsetZNivel.HasValue
                        ? info.OffsetZNivel.Value.ToString("R", CultureInfo.InvariantCulture) : ""),
                    "versao_revit=" + (info.VersaoRevit.HasValue ? info.VersaoRevit.Value.ToString() : ""),
                    "substitui=" + info.Substitui,
                    "substitui_hash=" + info.SubstituiHash,
                }, Encoding.UTF8);
            }
            catch { /* sem permissão / unidade cheia => não grava, nada quebra */ }
        }

        // O valor vira uma linha chave=valor: troca CR/LF por \n literal
        // e restaura na leitura. Impede corromper o .info com quebra de linha dentro do valor.
        static string _Escape(string s) { return (s ?? "").Replace("\r\n", "\\n").Replace("\n", "\\n"); }
        /// <summary>
        /// Every literal "\n" sequence becomes a line break, including text that contained a
        /// backslash and n originally; \r\n and \n are both escaped to the same form.
        /// </summary>
        static string _Unescape(string s) { return (s ?? "").Replace("\\n", Environment.NewLine); }
    }
}
