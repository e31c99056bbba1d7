/*
 * Colours the network elements in a dedicated 3D view by bands of the value stored in one analysis
 * parameter. PrepararVista finds or creates the view, and CalcularFaixas splits the value range
 * into coloured bands and counts the values in each. Aplicar reads each element's stored value,
 * converts it to legend units and gives the element the colour of its band. Band limits are
 * therefore compared in L/s, m/s or mca, so the values passed to CalcularFaixas must be in those
 * units. Limpar resets the overrides in the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Análise 3D: pinta os elementos da rede na vista "RaltaTix_Analise_Hidraulica" por faixas do
    /// valor gravado pelo <see cref="EscritorDeParametros"/> (azul = menor, vermelho = maior).
    /// </summary>
    public static class ColorizadorDeAnalise
    {
        public const string NOME_VISTA = "RaltaTix_Analise_Hidraulica";
        private const double MCA_PARA_KPA = 9.80665;

        /// <summary>A vista 3D de análise; criada (isométrica) quando ainda não existe.</summary>
        public static View3D PrepararVista(Document doc)
        {
            // Reuses the first non-template 3D view whose name matches exactly, so repeated runs
            // share one view.
            View3D vista = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == NOME_VISTA);
            if (vista != null) return vista;
            ViewFamilyType tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            // With no 3D view family type nothing is created and the caller gets null.
            if (tipo == null) return null;
            using (Transaction t = new Transaction(doc, "RaltaTix - Vista de analise"))
            {
                t.Start();
                vista = View3D.CreateIsometric(doc, tipo.Id);
                vista.Name = NOME_VISTA;
                t.Commit();
            }
            return vista;
        }

        /// <summary>Divide [mín, máx] em n faixas iguais, com cor em degradê e a contagem de valores.</summary>
        public static List<FaixaCor> CalcularFaixas(List<double> valores, GrandezaAnalise g, int n)
        {
            var faixas = new List<FaixaCor>();
            // Empty input or a non-positive count gives no bands, and Aplicar then returns without
            // opening a transaction.
            if (valores == null || valores.Count == 0 || n <= 0) return faixas;
            double min = valores.Min(), max = valores.Max();
            // When all values are equal the range is zero, so a single band covering that value is
            // made instead of n zero-width ones.
            if (max - min < 1e-12) n = 1;
            double passo = (max - min) / n;
            for (int i = 0; i < n; i++)
            {
                // t runs evenly from 0 to 1 over the bands: with n = 5 it is 0, 0.25, 0.5, 0.75
                // and 1, and with a single band it is 0 (pure blue).
                double t = n == 1 ? 0 : (double)i / (n - 1);
                var f = new FaixaCor
                {
                    Min = min + passo * i,
                    Max = i == n - 1 ? max : min + passo * (i + 1),
                    Cor = new Color((byte)(255 * t), (byte)(80 + 100 * (1 - Math.Abs(2 * t - 1))), (byte)(255 * (1 - t)))
                };
                f.Rotulo = f.Min.ToString("0.###") + " – " + f.Max.ToString("0.###") + " " + UnidadeRotulo(g);
                faixas.Add(f);
            }
            // Each value is counted in the first band whose Max reaches it, so a value on a
            // boundary goes to the lower band. For min 0, max 1 and n = 4, the value 0.25 counts
            // in band 0.
            foreach (double v in valores) faixas[_Faixa(faixas, v)].Quantidade++;
            return faixas;
        }

        /// <summary>Sobrepõe a cor da faixa a cada elemento que tem o parâmetro da grandeza.</summary>
        public static void Aplicar(Document doc, View3D vista, GrandezaAnalise g, List<FaixaCor> faixas)
        {
            if (faixas == null || faixas.Count == 0) return;
            string nome = NomeParametro(g);
            using (Transaction t = new Transaction(doc, "RaltaTix - Analise 3D"))
            {
                t.Start();
                // Every non-type element in the document is visited, not only those visible in the
                // view; elements without the parameter, or without a value in it, keep their
                // current look.
                foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                {
                    Parameter p = el.LookupParameter(nome);
                    if (p == null || !p.HasValue) continue;
                    Color cor = faixas[_Faixa(faixas, _ValorExibido(g, p.AsDouble()))].Cor;
                    // The same colour goes to projection lines and surface foreground pattern, and
                    // it replaces any override the element already had in this view.
                    var ogs = new OverrideGraphicSettings();
                    ogs.SetProjectionLineColor(cor);
                    ogs.SetSurfaceForegroundPatternColor(cor);
                    vista.SetElementOverrides(el.Id, ogs);
                }
                t.Commit();
            }
        }

        /// <summary>Tira as cores da análise de todos os elementos da vista.</summary>
        public static void Limpar(Document doc, View3D vista)
        {
            using (Transaction t = new Transaction(doc, "RaltaTix - Limpar analise 3D"))
            {
                t.Start();
                // Every element's overrides in this view go back to defaults, including overrides
                // that Aplicar did not set.
                foreach (Element el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                    vista.SetElementOverrides(el.Id, new OverrideGraphicSettings());
                t.Commit();
            }
        }

        /// <summary>
        /// Any quantity not listed, Vazao included, maps to the flow parameter.
        /// </summary>
        public static string NomeParametro(GrandezaAnalise g)
        {
            switch (g)
            {
                case GrandezaAnalise.PerdaDistribuida: return EscritorDeParametros.P_PERDA_DIST;
                case GrandezaAnalise.PerdaTotal: return EscritorDeParametros.P_PERDA_TOTAL;
                case GrandezaAnalise.Pressao: return EscritorDeParametros.P_PRESSAO;
                case GrandezaAnalise.Velocidade: return EscritorDeParametros.P_VELOCIDADE;
                default: return EscritorDeParametros.P_VAZAO;
            }
        }

        public static string UnidadeRotulo(GrandezaAnalise g)
        {
            switch (g)
            {
                case GrandezaAnalise.Vazao: return "L/s";
                case GrandezaAnalise.Velocidade: return "m/s";
                default: return "mca";
            }
        }

        // Valor interno do Revit (como o EscritorDeParametros gravou) → unidade da legenda.
        private static double _ValorExibido(GrandezaAnalise g, double interno)
        {
            switch (g)
            {
                case GrandezaAnalise.Vazao: return UnitUtils.ConvertFromInternalUnits(interno, UnitTypeId.LitersPerSecond);
                case GrandezaAnalise.Velocidade: return UnitUtils.ConvertFromInternalUnits(interno, UnitTypeId.MetersPerSecond);
                // Pressure and losses are converted to kPa, then divided by 9.80665 to get metres
                // of water column. For example, 98.0665 kPa gives 10 mca.
                default: return UnitUtils.ConvertFromInternalUnits(interno, UnitTypeId.Kilopascals) / MCA_PARA_KPA;
            }
        }

        private static int _Faixa(List<FaixaCor> faixas, double v)
        {
            for (int i = 0; i < faixas.Count; i++)
                if (v <= faixas[i].Max + 1e-9) return i;
            return faixas.Count - 1;
        }
    }
}
