namespace CriarPranchasEngine
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    // Resultado de ler ou escrever um layout como um arquivo só (interpretar o pacote em si: PacoteDeLayout.LerDaPasta)
    public sealed class ResultadoDoArquivo
    {
        public bool Ok;
        public string Erro = "";
        public string Pasta = "";                 // exportar: onde o .artemislayout foi gravado; importar: a pasta do layout
        public PacoteDeLayout Pacote;
    }


    /// <summary>
    /// O Layout Limpo como um arquivo só, para mandar (e-mail, grupo, pasta compartilhada). É um ZIP simples com os
    /// arquivos da pasta do layout.
    /// </summary>
    public static class ArquivoDeLayout
    {
        public const string EXTENSAO = ".artemislayout";

        /// <summary>Os tipos que cabem num layout. Nenhum .exe nem .dll passa como layout.</summary>
        private static readonly HashSet<string> _Permitidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".txt", ".png", ".jpg", ".jpeg", ".rvt", ".rfa" };

        /// <summary>Passando disso é layout demais para um pacote: a importação avisa em vez de travar.</summary>
        public const long TETO_BYTES = 500L * 1024L * 1024L;
        public const int TETO_ARQUIVOS = 3000;


        /// <summary>Junta a pasta de um layout em um arquivo só, compactado.</summary>
        public static ResultadoDoArquivo Exportar(string pastaDoPacote, string destino)
        {
            var r = new ResultadoDoArquivo();
            // A leftover temporary file from an earlier run is deleted first, because
            // ZipArchiveMode.Create fails on an existing file.
            string temp = destino + ".tmp";

            try
            {
                if (PacoteDeLayout.LerDaPasta(pastaDoPacote) == null)
                {
                    r.Erro = "A pasta não tem um layout válido.";
                    return r;
                }

                // grava num arquivo ao lado e só troca o nome do que pediram NO FIM: se a máquina travar ao meio, o
                // arquivo de verdade não fica pela metade.
                if (File.Exists(temp)) File.Delete(temp);

                using (ZipArchive zip = ZipFile.Open(temp, ZipArchiveMode.Create))
                {
                    foreach (string arq in Directory.GetFiles(pastaDoPacote, "*", SearchOption.AllDirectories))
                    {
                        if (!_Permitidas.Contains(Path.GetExtension(arq))) continue;

                        // Entry names are relative to the folder and use forward slashes whatever
                        // separator the folder path ends with.
                        string dentro = arq.Substring(pastaDoPacote.TrimEnd('\\', '/').Length + 1).Replace('\\', '/');
                        zip.CreateEntryFromFile(arq, dentro, CompressionLevel.Optimal);
                    }
                }

                // File.Replace needs the destination to exist, so a new file is moved instead.
                if (File.Exists(destino)) File.Replace(temp, destino, null);
                else File.Move(temp, destino);

                r.Ok = true;
                r.Pasta = destino;
            }
            catch (Exception ex) { r.Erro = ex.Message; }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }

            return r;
        }


        /// <summary>Lê um .artemislayout e grava a pasta de um projeto, pronta para a restauração.</summary>
        public static ResultadoDoArquivo Importar(string arquivo, string pastaDosLayouts)
        {
            var r = new ResultadoDoArquivo();
            string temp = null;

            try
            {
                // confere antes de extrair: nenhum caminho pode fugir da pasta (Zip Slip), e nada de tipo estranho.
                using (ZipArchive zip = ZipFile.OpenRead(arquivo))
                {
                    // The limits are checked before anything is written, so a refused archive
                    // leaves no folder behind.
                    if (zip.Entries.Count > TETO_ARQUIVOS)
                    {
                        r.Erro = "Arquivo com itens demais para um layout.";
                        return r;
                    }

                    long bytes = 0;
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        // Entries with an empty name are folders and carry no data to check or
                        // extract.
                        if (string.IsNullOrEmpty(e.Name)) continue;                   // é pasta

                        string dentro = e.FullName.Replace('\\', '/');
                        // Rejects absolute paths, drive letters and any ".." segment, before the
                        // full-path check done again at extraction.
                        if (dentro.StartsWith("/", StringComparison.Ordinal) || dentro.Contains(":") ||
                            dentro.Split('/').Any(x => x == ".."))
                        {
                            r.Erro = "Arquivo recusado: caminho fora da pasta do layout (" + e.FullName + ").";
                            return r;
                        }
                        if (!_Permitidas.Contains(Path.GetExtension(dentro)))
                        {
                            r.Erro = "Arquivo recusado: tipo não permitido em um layout (" + e.Name + ").";
                            return r;
                        }

                        // Uses the declared uncompressed length of each entry, summed, so the 500
                        // MB ceiling is for the unpacked total.
                        bytes += e.Length;
                        if (bytes > TETO_BYTES)
                        {
                            r.Erro = "Arquivo grande demais para um layout.";
                            return r;
                        }
                    }

                    if (zip.GetEntry("layout.txt") == null)
                    {
                        r.Erro = "Este arquivo não é um layout do RaltaTix.";
                        return r;
                    }

                    // extrai para uma pasta temporária dentro da pasta dos layouts e lê o pacote DESSA pasta.
                    Directory.CreateDirectory(pastaDosLayouts);
                    // A unique temporary name inside the layouts folder keeps the final
                    // Directory.Move on the same volume.
                    temp = Path.Combine(pastaDosLayouts, "_importando_" + Guid.NewGuid().ToString("N"));

                    // The trailing separator keeps a sibling folder whose name starts with the
                    // same text from passing the prefix test.
                    string raiz = Path.GetFullPath(temp) + Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        if (string.IsNullOrEmpty(e.Name)) continue;

                        string alvo = Path.GetFullPath(Path.Combine(temp, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                        if (!alvo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                        {
                            r.Erro = "Arquivo recusado: caminho fora da pasta do layout.";
                            return r;
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(alvo));
                        // Overwrite is off, so two entries with the same target path make
                        // extraction throw and the import fail.
                        e.ExtractToFile(alvo, false);
                    }
                }

                PacoteDeLayout pac = PacoteDeLayout.LerDaPasta(temp);
                if (pac == null)
                {
                    r.Erro = "O layout está cortado, ou foi salvo por uma versão mais nova do RaltaTix.";
                    return r;
                }

                // id: o do pacote, higienizado; se ficar vazio, um novo. Sem colidir com uma pasta que já existe.
                string id = new string(pac.Id.Where(c => Char.IsLetterOrDigit(c)).ToArray());
                if (id.Length == 0) id = Guid.NewGuid().ToString("N").Substring(0, 12);

                string final = Path.Combine(pastaDosLayouts, id);
                // On a clash a six-character suffix is added once; the new name is not checked
                // again.
                if (Directory.Exists(final)) { id += "_" + Guid.NewGuid().ToString("N").Substring(0, 6); final = Path.Combine(pastaDosLayouts, id); }

                // The package is saved again only when its id changed, so the folder name and the
                // stored id agree.
                if (pac.Id != id) { pac.Id = id; pac.Gravar(temp); }

                Directory.Move(temp, final);
                // Cleared so the finally block does not delete the folder that was just moved into
                // place.
                temp = null;

                r.Ok = true;
                r.Pasta = final;
                r.Pacote = pac;
            }
            catch (Exception ex)
            {
                // InvalidDataException is what the zip reader throws on a file that is not a valid
                // archive.
                r.Erro = ex is InvalidDataException ? "Este arquivo não é um layout do RaltaTix." : ex.Message;
            }
            finally
            {
                try { if (temp != null && Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
            }

            return r;
        }

    }
}
