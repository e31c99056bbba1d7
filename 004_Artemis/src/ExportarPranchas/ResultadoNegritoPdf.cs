/*
 * Holds the counters and outcome of one bold-thickening pass over a PDF, which outside code fills
 * through public fields. Resumo reads them and builds a single line of key=value pairs: page and
 * segment counts, the largest copy deviation, the accent stats, the written flag, the reasons and
 * any error. The accent section appears only when AcentosLigado is set. Otherwise it is replaced
 * by a single "off" marker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Artemis;
using Artemis.Acesso;
using Artemis.Produtividade;
using WinForms = System.Windows.Forms;
using Numerica = System.Numerics;

namespace ExportarPranchas
{
    // resultado do engrossador de negrito pós-impressão.
    public sealed class ResultadoNegritoPdf
    {
        public string Arquivo;
        public int Paginas, PaginasAlteradas, TrechosDuplicados, TrechosEngrossados, TrechosPulados, PaginasPuladas;
        /// <summary>
        /// Resumo labels this value in thousandths of an em.
        /// </summary>
        public double DesvioMaxCopiaEm;
        public string Erro;
        public bool Gravado;
        public readonly List<string> Motivos = new List<string>();
        public bool AcentosLigado;
        public int AcentosPalavras, AcentosLetras, AcentosSemGlifo, AcentosVoltasAjustadas;
        /// <summary>
        /// Ordinal sorting lists accent keys in code-point order, so the summary is the same on
        /// every machine regardless of culture.
        /// </summary>
        public readonly SortedDictionary<string, int> AcentosDistintas = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public string Resumo()
        {
            var sb = new StringBuilder();
            // The invariant "0.###" format turns 1.23456 into "1.235", with a dot even under a
            // comma-decimal culture.
            sb.Append("paginas=").Append(Paginas)
            .Append(" alteradas=").Append(PaginasAlteradas)
            .Append(" trechos_duplicados=").Append(TrechosDuplicados)
            .Append(" engrossados=").Append(TrechosEngrossados)
            .Append(" pulados=").Append(TrechosPulados)
            .Append(" paginas_puladas=").Append(PaginasPuladas)
            .Append(" desvio_max_copia=").Append(DesvioMaxCopiaEm.ToString("0.###", CultureInfo.InvariantCulture)).Append("/1000em");
            if (AcentosLigado)
            {
                sb.Append(" acentos: palavras=").Append(AcentosPalavras).Append(" letras=").Append(AcentosLetras)
                .Append(" sem_glifo=").Append(AcentosSemGlifo).Append(" voltas_negrito=").Append(AcentosVoltasAjustadas);
                if (AcentosDistintas.Count > 0)
                {
                    // resumo curto: no máximo 30 acentos distintos, em ordem
                    var partes = new List<string>();
                    foreach (var kv in AcentosDistintas)
                    {
                        // The check runs before adding, so 31 entries give 30 items plus "...",
                        // while exactly 30 show no ellipsis.
                        if (partes.Count >= 30) { partes.Add("..."); break; }
                        partes.Add(kv.Key + " x" + kv.Value);
                    }
                    sb.Append(" [").Append(string.Join(", ", partes.ToArray())).Append(']');
                }
            }
            else sb.Append(" acentos=desligado");
            sb.Append(" gravado=").Append(Gravado ? "sim" : "nao");
            if (Motivos.Count > 0) sb.Append(" motivos=[").Append(string.Join("; ", Motivos.ToArray())).Append(']');
            // The error goes last and only when non-empty, so a null or "" Erro adds nothing.
            if (!string.IsNullOrEmpty(Erro)) sb.Append(" ERRO=").Append(Erro);
            return sb.ToString();
        }
    }
}
