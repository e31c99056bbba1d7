using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RaltaTix.Instalador
{
    /// <summary>
    /// Os modelos de IA (entradas IA/*.txt do pacote) sao instalados
    /// NAO-destrutivamente na pasta de destino:
    ///  - arquivo AUSENTE -&gt; copia;
    ///  - JA EXISTE, mesmo tamanho E mesmo SHA-256 -&gt; nao mexe ("IGUAL");
    ///  - JA EXISTE, DIFERENTE -&gt; primeiro copia o que esta em disco ao lado como
    ///    backup datado (".antes_instalador_&lt;data&gt;") e so entao instala o do
    ///    pacote, reportando alerta (e se o que esta em disco for MAIS NOVO por
    ///    data de modificacao, diz isso explicito).
    ///
    /// Pura e sem UI: so recebe o ZipArchive aberto e um callback de log.
    /// </summary>
    internal static class ModelosIA
    {
        /// <summary>
        /// Entry names are compared ignoring case, after backslashes are turned into slashes, so
        /// "ia\x.txt" also counts.
        /// </summary>
        internal const string PREFIXO_ZIP = "IA/";

        internal sealed class Resultado
        {
            public int NoPacote;
            public int Novos;
            public int Atualizados;     // substituidos com backup - diferiam do pacote
            public int Iguais;          // ja estavam byte-a-byte iguais - nao tocados
            public int Falhas;          // nao grava / sha depois da gravacao nao bate / excecao
            public List<string> Backups = new List<string>();
            // Para o log do instalador (sem reabrir o zip depois): arquivo -> estado.
            public Dictionary<string, string> PorArquivo =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for a .txt file directly under IA/. On false, nomeArquivo stays null.
        /// </summary>
        internal static bool EhModelo(string nomeEntrada, out string nomeArquivo)
        {
            nomeArquivo = null;
            if (string.IsNullOrEmpty(nomeEntrada)) return false;
            string carapuca = nomeEntrada.Replace('\\', '/');
            if (!carapuca.StartsWith(PREFIXO_ZIP, StringComparison.OrdinalIgnoreCase)) return false;
            string nome = carapuca.Substring(PREFIXO_ZIP.Length);
            // An empty name here is the folder entry "IA/" itself.
            if (nome.Length == 0 || nome.IndexOf('/') >= 0) return false;       // subpasta = invalido
            if (!nome.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) return false;
            // Keeps a packaged backup copy (".antes_") from being installed as a model.
            if (nome.IndexOf(".antes_", StringComparison.OrdinalIgnoreCase) >= 0) return false;  // o nosso backup nao e modelo
            if (nome.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) return false;
            nomeArquivo = nome;
            return true;
        }

        // SHA-256 do conteudo, em hexadecimal sem separadores
        internal static string Sha256(byte[] dados)
        {
            // Yields 64 uppercase hex characters. Every compared hash comes from here, so the case
            // always matches.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(dados)).Replace("-", "");
        }

        internal static Resultado Instalar(ZipArchive zip, string destIA, Action<string> log,
                                           DateTime agora)
        {
            Resultado r = new Resultado();
            // Log errors are swallowed so a faulty callback never aborts the installation.
            Action<string> ag = delegate(string s) { if (log != null) { try { log(s); } catch { } } };

            // Without the folder nothing can be written. This gives one failure and zero entries
            // counted in the package.
            try { Directory.CreateDirectory(destIA); }
            catch (Exception ex)
            {
                r.Falhas++;
                ag("  FALHA: nao criei " + destIA + ": " + ex.Message);
                return r;
            }

            foreach (ZipArchiveEntry e in zip.Entries)
            {
                string nome;
                if (!EhModelo(e.FullName, out nome)) continue;
                r.NoPacote++;

                string caminho = Path.Combine(destIA, nome);

                try
                {
                    byte[] buf;
                    using (Stream s = e.Open())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        buf = ms.ToArray();
                    }

                    string pkSha = Sha256(buf);

                    string novoEstado;
                    if (!File.Exists(caminho))
                    {
                        novoEstado = "NOVO";
                    }
                    else
                    {
                        byte[] atual = File.ReadAllBytes(caminho);
                        // The lengths are checked first, so files of different sizes skip the
                        // hashing.
                        if (atual.Length == buf.Length && Sha256(atual) == pkSha)
                        {
                            // igual byte a byte: nao toca (nao cria backup de identico)
                            r.Iguais++;
                            // If a name repeats in the package, its later state replaces the
                            // earlier one here, ignoring case.
                            r.PorArquivo[nome] = "IGUAL";
                            continue;
                        }
                        // The backup is taken before any overwrite. If it throws, the file on disk
                        // stays untouched and the entry counts as a failure.
                        string backup = _NomeBackup(destIA, nome, agora);
                        // With overwrite false, an existing backup is never replaced; _NomeBackup
                        // has already picked a free name.
                        File.Copy(caminho, backup, false);
                        r.Backups.Add(backup);
                        bool maisNovo = false;
                        // This only changes the log text. Any error leaves it false.
                        try { maisNovo = File.GetLastWriteTimeUtc(caminho) > e.LastWriteTime.UtcDateTime; }
                        catch { }
                        ag("  " + nome + ": o seu era DIFERENTE do pacote" + (maisNovo ? " (e MAIS NOVO)" : "")
                           + " - guardado em " + Path.GetFileName(backup));
                        novoEstado = "ATUALIZADO";
                    }

                    // grava via arquivo temporario + alinha data/hora pela do zip + verifica
                    string tmp = caminho + ".instalando.tmp";
                    // Writing the temporary file first means a failed write leaves the destination
                    // as it was.
                    File.WriteAllBytes(tmp, buf);
                    File.Copy(tmp, caminho, true);
                    File.Delete(tmp);
                    try { File.SetLastWriteTime(caminho, e.LastWriteTime.LocalDateTime); } catch { }
                    // The file is re-read from disk, so the check covers what was actually stored,
                    // not the buffer.
                    if (Sha256(File.ReadAllBytes(caminho)) != pkSha)
                    {
                        // gravado e NAO confere: conta como falha, nunca como sucesso
                        r.Falhas++;
                        r.PorArquivo[nome] = "FALHA sha";
                        ag("  FALHA " + nome + ": o arquivo gravado nao confere com o do pacote");
                        continue;
                    }
                    // Each counted entry lands in exactly one of Novos, Atualizados, Iguais or
                    // Falhas.
                    if (novoEstado == "NOVO") r.Novos++; else r.Atualizados++;
                    r.PorArquivo[nome] = novoEstado;
                }
                catch (Exception ex)
                {
                    r.Falhas++;
                    r.PorArquivo[nome] = "FALHA " + ex.GetType().Name;
                    ag("  FALHA " + nome + ": " + ex.Message);
                }
            }

            ag("  " + r.NoPacote + " modelo(s) no pacote: " + r.Novos + " novo(s), "
               + r.Atualizados + " atualizado(s) (backup ao lado), " + r.Iguais + " ja igual(is), "
               + r.Falhas + " falha(s) - em " + destIA);
            return r;
        }

        // ".instalando.tmp" nunca colide com o backup (".antes_instalador_")
        private static string _NomeBackup(string dir, string nome, DateTime agora)
        {
            string raiz = Path.GetFileNameWithoutExtension(nome);
            string ext = Path.GetExtension(nome);
            // For example, "modelo.txt" becomes "modelo.antes_instalador_<yyyyMMdd_HHmmss>.txt".
            // If that name is taken, "..._2.txt" is tried, then "..._3.txt", and so on.
            string carimbo = agora.ToString("yyyyMMdd_HHmmss");
            string alvo = Path.Combine(dir, raiz + ".antes_instalador_" + carimbo + ext);
            // The count starts at 2 because the name without a suffix is the first choice.
            int seq = 2;
            while (File.Exists(alvo))
            {
                alvo = Path.Combine(dir, raiz + ".antes_instalador_" + carimbo + "_" + seq + ext);
                seq++;
            }
            return alvo;
        }
    }
}
