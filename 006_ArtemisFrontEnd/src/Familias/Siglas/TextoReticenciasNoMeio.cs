using System.Windows;
using System.Windows.Controls;     // Decorator, TextBlock
using System.Windows.Media;        // FormattedText, Typeface, VisualTreeHelper

namespace Artemis.FrontEnd.Familias.Siglas
{
    /// <summary>
    /// Exibe o texto com reticências no meio quando não couber, preservando o
    /// início e o fim — já que os segmentos extremos é que diferenciam os nomes.
    /// </summary>
    public sealed class TextoReticenciasNoMeio : Decorator
    {
        public const string RETICENCIAS = "…";
        public static readonly DependencyProperty TextoInteiroProperty
            = DependencyProperty.Register(
                nameof(TextoInteiro), typeof(string), typeof(TextoReticenciasNoMeio),
                new FrameworkPropertyMetadata(
                    "", FrameworkPropertyMetadataOptions.AffectsMeasure));

        public TextBlock Texto { get; private set; }
        public TextoReticenciasNoMeio()
        {
            Texto = new TextBlock();
            Child = Texto;
        }

        public string TextoInteiro
        {
            get { return (string)GetValue(TextoInteiroProperty); }
            set { SetValue(TextoInteiroProperty, value); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var ajustado = Ajustar(TextoInteiro ?? "", constraint.Width);
            // Só escreve quando muda, para não invalidar a medida em ciclo.
            if (!string.Equals(Texto.Text, ajustado, System.StringComparison.Ordinal))
            {
                Texto.Text = ajustado;
            }
            // The inner block is measured against the same constraint, so its desired size is what
            // gets reported.
            Texto.Measure(constraint);
            return Texto.DesiredSize;
        }

        /// <summary>Mede o avanço horizontal do texto na tipografia do TextBlock interno.</summary>
        private double _Largura(string s)
        {
            var dpi = 1.0;
            try { dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip; }
            catch { /* não conectado à árvore visual — usa a escala 1 */ }
            var ft = new FormattedText(
                s,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection,
                new Typeface(Texto.FontFamily, Texto.FontStyle, Texto.FontWeight, Texto.FontStretch),
                Texto.FontSize,
                Brushes.Black,
                dpi);
            // Trailing spaces count, so a prefix that ends in spaces is measured at its full
            // advance.
            return ft.WidthIncludingTrailingWhitespace;
        }

        public string Ajustar(string s, double largura)
        {
            // An unconstrained width (infinity) or NaN means there is nothing to fit, so the text
            // is returned unchanged.
            if (string.IsNullOrEmpty(s) || double.IsNaN(largura) || double.IsInfinity(largura))
                return s ?? "";
            // Pequena folga: permite que `largura` venha arredondada sem gerar "…".
            double alvo = largura + 1;
            if (_Largura(s) <= alvo)
                return s;

            bool parenteses = string.Equals(Tag as string, "familia-parenteses",
                              System.StringComparison.Ordinal);

            // Corte preferencial: com a marca "familia-parenteses", o último " (" de um
            // texto terminado em ")" (sem ele, o texto fica inteiro); caso contrário, o
            // último " - ". Sem ponto de corte, preservam-se os 2/5 finais do texto.
            int pv = s.EndsWith(")", System.StringComparison.Ordinal)
                     ? s.LastIndexOf(" (", System.StringComparison.Ordinal) : -1;
            // Under the tag, a text without a final bracketed note is returned whole even if it
            // overflows. pv = 0 is rejected too, so the prefix is never empty.
            if (parenteses && pv <= 0)
                return s;
            int meio = parenteses
                       ? pv
                       : s.LastIndexOf(" - ", System.StringComparison.Ordinal);
            // When a cut point exists, the tail keeps its separator (" - ..." or " (...)").
            // Without one, the tail is the last 2/5 of the text, at least one character. For
            // example, 23 characters keep the final 9.
            string posPart = meio > 0 ? s.Substring(meio) : s.Substring(s.Length - System.Math.Max(1, s.Length * 2 / 5));
            string preAlvo = s.Substring(0, s.Length - posPart.Length);

            // Busca binária no comprimento do prefixo que ainda cabe antes das reticências.
            string melhor = null;
            {
                int lo = 0, hi = preAlvo.Length;
                while (lo <= hi)
                {
                    int mid = (lo + hi) / 2;
                    // The search assumes width grows with prefix length. TrimEnd stops a space
                    // from sitting just before the ellipsis. mid = 0 tries the ellipsis plus the
                    // tail alone.
                    var candidato = preAlvo.Substring(0, mid).TrimEnd() + RETICENCIAS + posPart;
                    if (_Largura(candidato) <= alvo)
                    {
                        melhor = candidato;
                        lo = mid + 1;
                    }
                    else hi = mid - 1;
                }
            }
            if (melhor != null)
                return melhor;

            // Nada do prefixo cabe: fica só a parte final, precedida de reticências.
            string ultSigla = posPart.TrimStart(' ', '-');
            string comEspaco = RETICENCIAS + " " + ultSigla;
            if (_Largura(comEspaco) <= alvo)
                return comEspaco;
            // Last resort: this result may still be wider than the target.
            return RETICENCIAS + ultSigla;
        }
    }
}
