using System;
using System.IO;

namespace Artemis.DwgUnico {
    /// <summary>Grava o documento unificado num DWG no disco e o publica no destino final.</summary>
    public static class Publicacao {
        /// <summary>Grava o DWG unico num arquivo de trabalho novo, na pasta informada.</summary>
        public static string Gravar(ACadSharp.CadDocument doc, ACadSharp.ACadVersion versao, string pastaTrabalho) {
            Directory.CreateDirectory(pastaTrabalho);
            // The random eight-hex-digit suffix keeps concurrent runs in the same working folder
            // from writing to one file.
            string arquivo = Path.Combine(pastaTrabalho, "unico_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dwg");
            try {
                // The version is set on the header before writing, so the writer emits the
                // requested format and not the one read from the source.
                doc.Header.Version = versao;
                ACadSharp.IO.DwgWriter.Write(arquivo, doc);
                return arquivo;
            }
            catch (OutOfMemoryException) {
                // gravacao de um arquivo grande pode estourar a memoria do .NET Framework: deixa a falha intacta e limpa
                TentarApagar(arquivo);
                // A bare rethrow keeps OutOfMemoryException as it is, so callers can map it apart
                // from ordinary write failures.
                throw;
            }
            catch (Exception ex) {
                // A half-written working file is removed before the error is turned into a
                // Gravacao failure.
                TentarApagar(arquivo);
                throw new FalhaJuncao(CodigoSaida.Gravacao,
                    "O gravador de DWG falhou (" + versao + "): " + ex.Message, ex);
            }
        }

        /// <summary>Copia o resultado validado para o nome final, por troca atomica no mesmo diretorio.</summary>
        public static long Publicar(string arquivoPronto, string saidaFinal) {
            FileInfo origem = new FileInfo(arquivoPronto);
            // A missing or zero-byte file is rejected before anything touches the destination, so
            // an empty result never replaces a good one.
            if (!origem.Exists || origem.Length == 0) {
                throw new FalhaJuncao(CodigoSaida.Gravacao, "O arquivo unico nao foi gerado (vazio ou ausente).");
            }
            string dirDestino = Path.GetDirectoryName(Path.GetFullPath(saidaFinal));
            // The partial copy lives in the destination folder itself, so the later Replace or
            // Move stays on one volume.
            string parcial = Path.Combine(
                dirDestino,
                Path.GetFileName(saidaFinal) + ".part-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try {
                Directory.CreateDirectory(dirDestino);
                File.Copy(arquivoPronto, parcial, false);
                // A size mismatch is treated as a failed copy and the final name is left
                // untouched.
                if (new FileInfo(parcial).Length != origem.Length) {
                    throw new IOException("copia para o destino ficou com tamanho diferente");
                }
                if (File.Exists(saidaFinal)) {
                    // File.Replace swaps an existing target in one step, and with a null backup
                    // name no backup copy is kept.
                    File.Replace(parcial, saidaFinal, null);
                }
                else {
                    File.Move(parcial, saidaFinal);
                }
                // The size is read again from the final name after the swap and returned to the
                // caller.
                return new FileInfo(saidaFinal).Length;
            }
            catch (FalhaJuncao) {
                // A FalhaJuncao is rethrown as it is, so it is not wrapped a second time by the
                // general handler below.
                throw;
            }
            catch (Exception ex) {
                // Access and IO errors often mean the target is held open, so only those get the
                // hint to close it.
                string dica = (ex is UnauthorizedAccessException || ex is IOException)
                    ? " Se o arquivo '" + Path.GetFileName(saidaFinal) + "' estiver aberto no AutoCAD (ou em outro programa), feche-o e exporte de novo."
                    : "";
                throw new FalhaJuncao(CodigoSaida.Gravacao,
                    "Nao consegui gravar o DWG unico em '" + dirDestino + "': " + (ex.Message ?? "").TrimEnd('.', ' ') + "." + dica, ex);
            }
            finally {
                // The partial file is removed on every path; after a successful Replace or Move it
                // no longer exists and this does nothing.
                TentarApagar(parcial);
            }
        }

        /// <summary>Apaga um arquivo temporario, ignorando falha (Windows pode segurar o arquivo um instante).</summary>
        public static void TentarApagar(string f) {
            try {
                if (!string.IsNullOrEmpty(f) && File.Exists(f)) File.Delete(f);
            }
            catch {
                // limpeza nao derruba o resultado: um lixo residual e aceitavel
            }
        }
    }
}
