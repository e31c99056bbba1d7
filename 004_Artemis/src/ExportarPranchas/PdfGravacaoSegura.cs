using System;
using System.IO;
using PdfSharp.Pdf;

namespace ExportarPranchas
{
    /// <summary>
    /// Núcleo seguro de gravação do PDF: grava em .raltatix.tmp e troca de
    /// forma atômica (File.Replace com backup .raltatix.bak), para que o PDF
    /// original nunca fique comprometido por gravação interrompida. Se a troca
    /// falhar, o PDF é religado a partir do .bak ou, na falta dele, do .tmp.
    /// </summary>
    internal static class PdfGravacaoSegura
    {
        private const string SufixoTmp = ".raltatix.tmp";
        private const string SufixoBak = ".raltatix.bak";
        // chave em Exception.Data: carrega ao chamador (MensagemErro) em QUE
        // estado o PDF original ficou — intacto, restaurado, corrigido posto no
        // lugar ou perdido — sem flags nem estado de instância.
        private const string ChaveSituacao = "raltatix.situacao";

        internal static string Temporario(string caminhoPdf) { return caminhoPdf + SufixoTmp; }
        internal static string Backup(string caminhoPdf) { return caminhoPdf + SufixoBak; }

        /// <summary>
        /// Grava o PDF corrigido no arquivo temporário, ao lado do destino,
        /// jamais sobre o destino, com ColorMode Undefined. Se a gravação
        /// falhar, remove o parcial e preserva a exceção original do save.
        /// </summary>
        internal static string SalvarTemporario(PdfDocument doc, string caminhoPdf)
        {
            string tmp = Temporario(caminhoPdf);
            try
            {
                // A leftover .tmp from an earlier interrupted run is cleared first so the size
                // check below only ever sees this save's output.
                if (File.Exists(tmp)) File.Delete(tmp);
                doc.Options.ColorMode = PdfColorMode.Undefined;
                doc.Save(tmp);
                FileInfo info = new FileInfo(tmp);
                // A missing or zero-byte file counts as a failed save, so an empty PDF is never
                // passed on to be swapped over the original.
                if (!info.Exists || info.Length == 0)
                    throw new IOException("gravacao do temporario vazia");
                return tmp;
            }
            catch
            {
                // Any partial file is removed before rethrowing; if the destination PDF is
                // missing, ApagarTemporario keeps the .tmp instead.
                ApagarTemporario(tmp);
                throw;
            }
        }

        /// <summary>
        /// Troca atômica: File.Replace grava a versão corrigida no destino e
        /// guarda o PDF original no .bak. Se a troca falhar, o PDF é religado
        /// (Recuperar), a situação é anotada na exceção e o motivo é relançado.
        /// </summary>
        internal static void Trocar(string tmp, string caminhoPdf)
        {
            string bak = Backup(caminhoPdf);
            try
            {
                // A stale .bak from an earlier run is deleted so File.Replace can write the new
                // backup of the original.
                if (File.Exists(bak)) File.Delete(bak);
                File.Replace(tmp, caminhoPdf, bak, ignoreMetadataErrors: true);
            }
            catch (Exception erroTroca)
            {
                // Recovery runs before the rethrow, and its result travels with the exception, so
                // the caller can report where the PDF ended up.
                try { erroTroca.Data[ChaveSituacao] = Recuperar(tmp, caminhoPdf); }
                catch { /* observabilidade; nunca troca o erro original */ }
                throw;
            }
            // Replace concluído: .bak não é mais necessário.
            if (File.Exists(caminhoPdf))
            {
                try { File.Delete(bak); } catch { }
            }
        }

        /// <summary>
        /// Religa o PDF após uma troca interrompida: primeiro restaura o .bak,
        /// depois usa o .tmp corrigido. Devolve a descrição da situação final.
        /// </summary>
        internal static string Recuperar(string tmp, string caminhoPdf)
        {
            string bak = Backup(caminhoPdf);
            string destino;
            // If the destination still exists, the swap never removed it, so nothing is moved and
            // neither .bak nor .tmp is used.
            if (File.Exists(caminhoPdf))
            {
                destino = " (PDF original intacto)";
            }
            else if (File.Exists(bak))
            {
                try
                {
                    // The .bak is tried before the .tmp, so the unmodified original is preferred
                    // over the corrected copy whenever both exist.
                    File.Move(bak, caminhoPdf);
                    destino = " (PDF original restaurado do .bak)";
                }
                catch { destino = " (PDF AUSENTE - original preservado em " + bak + ")"; }
            }
            else if (!string.IsNullOrEmpty(tmp) && File.Exists(tmp))
            {
                try
                {
                    File.Move(tmp, caminhoPdf);
                    destino = " (original perdido na troca; PDF corrigido posto no lugar a partir do .tmp)";
                }
                catch { destino = " (PDF AUSENTE - corrigido preservado em " + tmp + ")"; }
            }
            else
            {
                destino = " (PDF AUSENTE - nem .bak nem .tmp encontrados)";
            }
            // ApagarTemporario keeps the .tmp when the destination is still missing, so a failed
            // move leaves the corrected copy on disk.
            ApagarTemporario(tmp);
            // Remove o .bak deste PDF só quando o PDF está no lugar; do
            // contrário ele é a última cópia do original.
            if (File.Exists(caminhoPdf))
            {
                try
                {
                    if (File.Exists(bak)) File.Delete(bak);
                }
                catch { }
            }
            return destino;
        }

        internal static string Situacao(Exception ex)
        {
            // Returns null when the exception passed through no recovery, which the next line
            // reports as the original being intact.
            string situacao = ex == null ? null : ex.Data[ChaveSituacao] as string;
            return situacao ?? " (PDF original intacto)";
        }

        internal static void ApagarTemporario(string tmp)
        {
            if (string.IsNullOrEmpty(tmp)) return;
            try
            {
                if (!File.Exists(tmp)) return;
                // Se o PDF de destino não existe, o .tmp é a única cópia
                // corrigida: fica preservado.
                if (tmp.EndsWith(SufixoTmp, StringComparison.OrdinalIgnoreCase)
                    && !File.Exists(tmp.Substring(0, tmp.Length - SufixoTmp.Length)))
                    return;
                File.Delete(tmp);
            }
            catch { }
        }
    }
}
