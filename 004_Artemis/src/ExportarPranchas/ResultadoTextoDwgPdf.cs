/*
 * Collects the counts, timings, factor range, error and reasons gathered while stamping DWG text
 * into one PDF, and Resumo turns these public fields into a single line of key=value pairs.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ExportarPranchas
{
    /// <summary>
    /// Resultado do carimbo de texto-DWG em UM PDF.
    /// </summary>
    public sealed class ResultadoTextoDwgPdf
    {
        public string Arquivo;
        public int Paginas;
        public int PaginasAlteradas;
        public int PaginasPuladas;
        public int TrechosDwg;
        public int TrechosCorrigidos;
        public int TrechosPulados;
        public int TrechosNativos;
        /// <summary>
        /// NaN means no factor was recorded; Resumo then leaves out both fator and largura_x.
        /// </summary>
        public double FatorMin = double.NaN;
        public double FatorMax = double.NaN;
        public double FatorLargura = double.NaN;
        public long SondaMs;
        public long CorrecaoMs;
        /// <summary>
        /// -1 means not measured; Resumo prints 0 in its place, as it does for
        /// PaginasSondaCompleta.
        /// </summary>
        public long SondaFolhaMs = -1;
        public int PaginasSemTextoDwg;
        public int PaginasSondaCompleta = -1;
        public int FolhasSemSonda;
        public string Erro;
        public bool Gravado;
        public readonly List<string> Motivos = new List<string>();

        public string Resumo()
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.Append("paginas=").Append(Paginas)
              .Append(" alteradas=").Append(PaginasAlteradas)
              .Append(" puladas=").Append(PaginasPuladas)
              .Append(" trechos_dwg=").Append(TrechosDwg)
              .Append(" corrigidos=").Append(TrechosCorrigidos)
              .Append(" pulados=").Append(TrechosPulados)
              .Append(" nativos_intactos=").Append(TrechosNativos);
            // The upper bound is shown only when FatorMax exceeds FatorMin by more than 1e-9: min
            // 0.5 and max 0.75 give "fator=0.5..0.75", while equal values give "fator=0.5".
            if (!double.IsNaN(FatorMin))
                sb.Append(" fator=").Append(FatorMin.ToString("0.#####", ci))
                  .Append(FatorMax > FatorMin + 1e-9 ? ".." + FatorMax.ToString("0.#####", ci) : "")
                  .Append(" largura_x=").Append(FatorLargura.ToString("0.#####", ci));
            sb.Append(" sonda_ms=").Append(SondaMs).Append(" correcao_ms=").Append(CorrecaoMs);
            // This block appears only if the sheet probe was timed or some page had no DWG text.
            if (SondaFolhaMs >= 0 || PaginasSemTextoDwg > 0)
            {
                sb.Append(" sonda_folha_ms=").Append(SondaFolhaMs < 0 ? 0 : SondaFolhaMs)
                  .Append(" sem_texto_dwg=").Append(PaginasSemTextoDwg)
                  .Append(" sonda_completa_pag=")
                  .Append(PaginasSondaCompleta < 0 ? 0 : PaginasSondaCompleta);
            }
            if (FolhasSemSonda > 0) sb.Append(" folhas_sem_sonda=").Append(FolhasSemSonda);
            sb.Append(" gravado=").Append(Gravado ? "sim" : "nao");
            // At most 12 reasons are listed. With 15 reasons, the first 12 are printed, followed
            // by "; ...".
            if (Motivos.Count > 0)
                sb.Append(" motivos=[")
                  .Append(string.Join("; ", Motivos.Count > 12 ? Motivos.GetRange(0, 12).ToArray() : Motivos.ToArray()))
                  .Append(Motivos.Count > 12 ? "; ..." : "").Append(']');
            if (!string.IsNullOrEmpty(Erro)) sb.Append(" ERRO=").Append(Erro);
            return sb.ToString();
        }
    }
}
