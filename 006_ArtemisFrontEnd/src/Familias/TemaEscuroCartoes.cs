using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>
    /// Aba Cartoes: repinta em C# os textos de titulo, as bordas dos cartoes, o icone de lupa e os glifos azuis
    /// quando o tema instalado e escuro, usando os pinceis de ArtemisTheme.
    /// </summary>
    internal static class TemaEscuroCartoes
    {
        // Os quatro textos de titulo dos cartoes.
        private static readonly string[] TITULOS =
            { "lblDensidadeTitulo", "lblPreviewDensidadeTitulo", "lblPreviewVistaTitulo", "lblRegrasTitulo" };

        // As bordas dos cartoes Densidade/Preview Vista/Preview Densidade.
        private static readonly string[] BORDAS = { "bordaDensidade", "panelPreviewVista", "panelPreviewDensidade" };

        // Os dois azuis fixos de Foreground dos glifos (#1E50A0 e #1464BE).
        private static readonly Color AZUL_CABECALHO = Color.FromRgb(0x1E, 0x50, 0xA0);
        private static readonly Color AZUL_ACENTO = Color.FromRgb(0x14, 0x64, 0xBE);

        /// <summary>
        /// Pinta a arvore carregada. Fora do tema escuro (ou sem raiz) e no-op. Devolve quantos pinceis trocou.
        /// </summary>
        internal static int Aplicar(FrameworkElement raiz)
        {
            // Outside the dark theme nothing is touched, so the light theme keeps the colors set
            // in the markup, and callers get 0 back.
            if (raiz == null || !ArtemisTheme.IsEscuro) return 0;
            int n = 0;
            foreach (string nome in TITULOS)
            {
                // A name that is missing or points to another element type is skipped silently and
                // is not counted.
                if (!(raiz.FindName(nome) is TextBlock tb)) continue;
                tb.Foreground = ArtemisTheme.TextoTituloBrush;
                n++;
            }
            foreach (string nome in BORDAS)
            {
                if (!(raiz.FindName(nome) is Border bd)) continue;
                bd.BorderBrush = ArtemisTheme.BordaBrush;
                n++;
            }
            if (raiz.FindName("icoBuscaFamilia") is Path lupa) { lupa.Stroke = ArtemisTheme.TextoDicaBrush; n++; }
            // The total adds the glyph repaints to the titles, borders and magnifier counted
            // above.
            return n + _Icones(raiz);
        }

        /// <summary>
        /// Repinta os TextBlocks com fonte MDL2 cujo Foreground e exatamente um dos dois azuis fixos - e so esses -
        /// com o pincel de acento do tema.
        /// </summary>
        private static int _Icones(DependencyObject raiz)
        {
            int n = 0;
            // An explicit stack instead of recursion keeps deep logical trees from growing the
            // call stack. Children come out in reverse order, which does not change the result.
            var pilha = new System.Collections.Generic.Stack<object>();
            pilha.Push(raiz);
            while (pilha.Count > 0)
            {
                object visitado = pilha.Pop();
                // Only an exact match on one of the two fixed blues is repainted. A glyph whose
                // Foreground was already swapped to the accent brush, or one with any other color,
                // is left alone.
                if (visitado is TextBlock tb
                    && tb.FontFamily != null
                    && tb.FontFamily.Source != null
                    && tb.FontFamily.Source.IndexOf("MDL2", StringComparison.OrdinalIgnoreCase) >= 0
                    && tb.Foreground is SolidColorBrush sb
                    && (sb.Color == AZUL_CABECALHO || sb.Color == AZUL_ACENTO))
                {
                    tb.Foreground = ArtemisTheme.AccentBrush;
                    n++;
                }
                // Logical children can include non-visual objects such as strings. They get popped
                // but never expanded, because only DependencyObjects are walked further.
                if (visitado is DependencyObject dep)
                    foreach (object filho in LogicalTreeHelper.GetChildren(dep)) pilha.Push(filho);
            }
            return n;
        }
    }
}
