/*
 * Holds the dimension style shown in a preview. Defaults are used until Ler fills them from a
 * linear DimensionType in the Revit document. Ler picks the type by the given name, or else by a
 * name containing "Parelio"/"Parélio", or else the document's default linear type. Each parameter
 * is read in its own try block, so one failing read keeps only that field's default. Resumo turns
 * the result into a one-line text summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Cotas
{
    internal sealed class EstiloCotaPrevia
    {
        public bool Negrito;
        /// <summary>
        /// True only when a real dimension type was found. Resumo then starts the summary with the
        /// type's name.
        /// </summary>
        public bool DoProjeto;
        public string Nome = "";
        public string Fonte = "Bahnschrift";
        public double AlturaMm = 2d;
        public byte R = 26;
        public byte G = 136;
        public byte B = 112;
        public string Marca = "diagonal";
        public string NomeMarca = "";
        public double Largura = 1d;

        public EstiloCotaPrevia()
        {
        }

        public string Resumo()
        {
            // Any value other than "ponto" or "seta", including "diagonal", is described as a dash
            // mark.
            string marca = Marca == "ponto" ? "marca em ponto" : Marca == "seta" ? "marca em seta" : "marca em traço";
            string cor = string.Format(CultureInfo.InvariantCulture, "cor {0},{1},{2}", R, G, B);
            // pt-BR uses a decimal comma and shows at least one decimal, so 2 becomes "2,0 mm" and
            // 2.25 becomes "2,25 mm".
            string altura = AlturaMm.ToString("0.0#", CultureInfo.GetCultureInfo("pt-BR")) + " mm";
            // With the defaults this gives "Bahnschrift 2,0 mm · cor 26,136,112 · marca em traço".
            return (DoProjeto ? Nome + " · " : "") + Fonte + (Negrito ? " negrito" : "") + " " + altura + " · " + cor + " · " + marca;
        }

        internal static EstiloCotaPrevia Ler(Document doc, string nomeTipo)
        {
            var estilo = new EstiloCotaPrevia();
            // A null document, or no matching type, returns the defaults with DoProjeto false.
            if (doc == null) { return estilo; }
            DimensionType tipo = null;
            try
            {
                List<DimensionType> lineares = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                    .Where(t => t != null && t.StyleType == DimensionStyleType.Linear).ToList();
                if (!string.IsNullOrWhiteSpace(nomeTipo))
                {
                    // The given name is trimmed and compared without regard to case, and only
                    // linear types are searched.
                    tipo = lineares.FirstOrDefault(t => string.Equals(t.Name, nomeTipo.Trim(), StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    tipo = lineares.FirstOrDefault(t => (t.Name ?? "").IndexOf("Parelio", StringComparison.OrdinalIgnoreCase) >= 0
                        || (t.Name ?? "").IndexOf("Parélio", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (tipo == null)
                    {
                        ElementId padrao = doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType);
                        tipo = padrao != null ? doc.GetElement(padrao) as DimensionType : null;
                    }
                }
            }
            catch { }
            if (tipo == null) { return estilo; }
            estilo.DoProjeto = true;
            estilo.Nome = tipo.Name ?? "";
            try
            {
                Parameter fonte = tipo.get_Parameter(BuiltInParameter.TEXT_FONT);
                if (fonte != null && !string.IsNullOrWhiteSpace(fonte.AsString())) { estilo.Fonte = fonte.AsString(); }
            }
            catch { }
            try
            {
                Parameter altura = tipo.get_Parameter(BuiltInParameter.TEXT_SIZE);
                // Revit stores lengths in feet, and 1 foot is 304.8 mm. For example, 0.00656 ft ×
                // 304.8 = 1.9995, which rounds to 2.
                if (altura != null) { estilo.AlturaMm = Math.Round(altura.AsDouble() * 304.8, 2); }
            }
            catch { }
            try
            {
                Parameter negrito = tipo.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD);
                if (negrito != null) { estilo.Negrito = negrito.AsInteger() == 1; }
            }
            catch { }
            try
            {
                Parameter largura = tipo.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE);
                // Width factors of 0.1 or less are ignored, and the default of 1 is kept.
                if (largura != null && largura.AsDouble() > 0.1) { estilo.Largura = largura.AsDouble(); }
            }
            catch { }
            try
            {
                Parameter cor = tipo.get_Parameter(BuiltInParameter.LINE_COLOR);
                if (cor != null)
                {
                    // The integer holds red in the lowest byte, green in the next and blue in bits
                    // 16–23. For example, 0x70881A gives R 26, G 136, B 112.
                    int valor = cor.AsInteger();
                    estilo.R = (byte)(valor & 255);
                    estilo.G = (byte)(valor >> 8 & 255);
                    estilo.B = (byte)(valor >> 16 & 255);
                }
            }
            catch { }
            try
            {
                Parameter marca = tipo.get_Parameter(BuiltInParameter.DIM_LEADER_ARROWHEAD);
                Element elementoMarca = marca != null ? doc.GetElement(marca.AsElementId()) : null;
                string nomeMarca = elementoMarca == null ? "" : (elementoMarca.Name ?? "");
                estilo.NomeMarca = nomeMarca;
                string minusculo = nomeMarca.ToLowerInvariant();
                // Dot-like words are checked first, so a name containing both "dot" and "arrow"
                // becomes "ponto". A missing arrowhead gives an empty name, which falls through to
                // "diagonal".
                if (minusculo.Contains("ponto") || minusculo.Contains("dot") || minusculo.Contains("bolinha") || minusculo.Contains("circ"))
                {
                    estilo.Marca = "ponto";
                }
                else if (minusculo.Contains("seta") || minusculo.Contains("arrow"))
                {
                    estilo.Marca = "seta";
                }
                else
                {
                    estilo.Marca = "diagonal";
                }
            }
            catch { }
            return estilo;
        }
    }
}
