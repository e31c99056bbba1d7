/*
 * Holds the colour and font settings for PDF output, with hex colour defaults and heading sizes
 * derived from the line font size.
 */
using System;

namespace ListaMateriaisCore
{
    public class PdfEstilo
    {
        public string CorHeader { get; set; } = "#1E50A0";
        public string CorTotal { get; set; } = "#E8F5E8";
        public string CorTitulo { get; set; } = "#0D1B3E";
        public string CorCategoria { get; set; } = "#6B4FA0";
        public string CorTexto { get; set; } = "#2A2A2A";
        public string CorHachura { get; set; } = "#F4F6F9";
        public string HeaderTexto { get; set; } = "#FFFFFF";
        public string CategoriaTexto { get; set; } = "#FFFFFF";
        public string TotalTexto { get; set; } = "#0F2A1A";
        public string FonteFamilia { get; set; } = "Segoe UI";
        public double FonteTamanhoLinhas { get; set; } = 9;

        /// <summary>
        /// Each size scales with FonteTamanhoLinhas but never drops below its floor: at 9 the title
        /// is 18 and the footer 8.01, and at 6 they are 14 and 7.
        /// </summary>
        public double TamanhoTitulo => Math.Max(14, FonteTamanhoLinhas * 2);
        public double TamanhoSecao => Math.Max(11, FonteTamanhoLinhas * 1.44);
        public double TamanhoHeader => Math.Max(9, FonteTamanhoLinhas * 1.11);
        public double TamanhoRodape => Math.Max(7, FonteTamanhoLinhas * 0.89);
    }
}
