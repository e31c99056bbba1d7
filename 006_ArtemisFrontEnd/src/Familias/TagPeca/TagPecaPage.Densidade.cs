using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.TagAcessorio;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Shared;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.Familias.TagPeca
{
    public partial class TagPecaPage
    {
        /// <summary>Valor vigente do cursor de densidade, ou o lido do cfg.</summary>
        private int _ValorDensidadeParaSalvar()
            => Math.Max(0, Math.Min(DENSIDADE_PECA_PADRAO,
                _sliderDensidadePeca != null ? _densidadePeca : (_densidadePecaLida ?? DENSIDADE_PECA_PADRAO)));

        /// <summary>
        /// Monta o cursor da densidade: liga slider, rótulo, badge, prévia e resumo ao
        /// valor lido da linha <c>poluicao_peca=&lt;n&gt;</c> do cfg (padrão 100).
        /// </summary>
        private void _MontarDensidadePeca(Grid rootGrid)
        {
            _sliderDensidadePeca = _FindName<Slider>(rootGrid, "sliderDensidadePeca");
            _lblDensidadePecaValor = _FindName<TextBlock>(rootGrid, "lblDensidadePecaValor");
            _badgeDensidadePeca = (_lblDensidadePecaValor?.Parent as Border);
            _imgPreviewDensidadePeca = _FindName<Image>(rootGrid, "imgPreviewDensidadePeca");
            _avisoPreviewDensidadePeca = _FindName<StackPanel>(rootGrid, "avisoPreviewDensidadePeca");
            _lblResumoDensidadePeca = _FindName<TextBlock>(rootGrid, "lblResumoDensidadePeca");

            // Clamps to 0..DENSIDADE_PECA_PADRAO, using the default when the cfg had no valid
            // value.
            _densidadePeca = Math.Max(0, Math.Min(DENSIDADE_PECA_PADRAO, _densidadePecaLida ?? DENSIDADE_PECA_PADRAO));

            // O resumo muda de altura conforme o texto: reserva a maior altura sempre
            // que a largura muda, para o card não mudar de tamanho com o cursor.
            if (_lblResumoDensidadePeca != null)
                _lblResumoDensidadePeca.SizeChanged += (s, e) =>
                {
                    // Height is measured only when the width changes, since the wrapped height
                    // depends on width alone.
                    if (e.WidthChanged) _ReservarAlturaResumoPeca();
                };

            // Without the slider, the density stays at the value read and save uses that value.
            if (_sliderDensidadePeca == null) return;

            _sliderDensidadePeca.Value = _densidadePeca;
            _AtualizarDensidadePeca();
            _sliderDensidadePeca.ValueChanged += (s, e) =>
            {
                // The slider may report fractions; the stored density is the whole number nearest
                // to it.
                _densidadePeca = (int)Math.Round(_sliderDensidadePeca.Value);
                _AtualizarDensidadePeca();
            };
        }

        private void _AtualizarDensidadePeca()
        {
            int d = Math.Max(0, Math.Min(DENSIDADE_PECA_PADRAO, _densidadePeca));
            if (_lblDensidadePecaValor != null) _lblDensidadePecaValor.Text = d + "%";
            if (_badgeDensidadePeca != null)
                _badgeDensidadePeca.Background = new SolidColorBrush(CorDaDensidadePeca(d));

            // Prévia da densidade, pela mesma técnica do acessório.
            try
            {
                // Shows a warning instead of the image when no preview can be built or building it
                // throws.
                var img = PreviewDensidadeAcessorio.ImagemReal(d, PREFIXO_PREVIEW_DENSIDADE_PECA);
                if (_imgPreviewDensidadePeca != null)
                {
                    _imgPreviewDensidadePeca.Source = img;
                    _imgPreviewDensidadePeca.Visibility = img != null ? Visibility.Visible : Visibility.Collapsed;
                }
                if (_avisoPreviewDensidadePeca != null)
                    _avisoPreviewDensidadePeca.Visibility = img != null ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception)
            {
                if (_imgPreviewDensidadePeca != null) _imgPreviewDensidadePeca.Visibility = Visibility.Collapsed;
                if (_avisoPreviewDensidadePeca != null) _avisoPreviewDensidadePeca.Visibility = Visibility.Visible;
            }

            if (_lblResumoDensidadePeca != null)
                _lblResumoDensidadePeca.Text = ResumoDensidadePeca(d);
        }

        /// <summary>
        /// Reserva, no resumo da peça, a maior altura entre os textos de 0%, 50%, 99% e 100%,
        /// medidos com a largura atual e a fonte do próprio TextBlock.
        /// </summary>
        private void _ReservarAlturaResumoPeca()
        {
            var lbl = _lblResumoDensidadePeca;
            if (lbl == null || lbl.ActualWidth <= 0) return;
            double pico = 0;
            // Samples the texts for 0, 50, 99 and 100; the middle values share one wording, so
            // this covers all lengths.
            foreach (int d in new[] { 0, 50, 99, DENSIDADE_PECA_PADRAO })
            {
                var t = new TextBlock
                {
                    Text = ResumoDensidadePeca(d),
                    FontFamily = lbl.FontFamily,
                    FontSize = lbl.FontSize,
                    FontWeight = lbl.FontWeight,
                    FontStyle = lbl.FontStyle,
                    TextWrapping = lbl.TextWrapping
                };
                TextOptions.SetTextFormattingMode(t, TextOptions.GetTextFormattingMode(lbl));
                t.Measure(new Size(lbl.ActualWidth, double.PositiveInfinity));
                pico = Math.Max(pico, t.DesiredSize.Height);
            }
            double minAlcanca = Math.Ceiling(pico);
            // Ignores changes of half a pixel or less, so the layout does not keep resizing
            // itself.
            if (Math.Abs(lbl.MinHeight - minAlcanca) > 0.5) lbl.MinHeight = minAlcanca;
        }

        /// <summary>Resumo do que a régua faz com a quantidade — o que entra, o que fica de fora.</summary>
        internal static string ResumoDensidadePeca(int d)
        {
            if (d >= DENSIDADE_PECA_PADRAO)
                return "100%: todas as peças de cada tipo recebem tag.";
            if (d <= 0)
                return "0%: uma peça de cada tipo recebe tag (a de melhor leitura).";
            // The example uses four identical fixtures; the quota comes from the same rule the
            // preview uses.
            int cota = PreviewDensidadeAcessorio.CotaPorDensidade(4, d);
            return d + "%: de cada tipo, só parte das peças recebe tag (as de melhor leitura). "
                 + "Ex.: 4 iguais na vista = " + cota + " com tag.";
        }

        /// <summary>
        /// Cor do badge: verde em 0 - laranja no meio - vermelho em 100.
        /// </summary>
        internal static Color CorDaDensidadePeca(int d)
        {
            Color verde = Color.FromRgb(56, 142, 60);
            Color laranja = Color.FromRgb(245, 127, 23);
            Color vermelho = Color.FromRgb(198, 40, 40);

            Color de, ate;
            double t;
            // Two linear blends: d=25 gives t=0.5 between green and orange, d=75 gives t=0.5
            // between orange and red.
            if (d <= 50)
            {
                de = verde; ate = laranja; t = d / 50.0;
            }
            else
            {
                de = laranja; ate = vermelho; t = (d - 50) / 50.0;
            }
            // Values below 0 or above 100 are held to the end colors.
            t = Math.Max(0.0, Math.Min(1.0, t));
            return Color.FromRgb(
                (byte)(de.R + (ate.R - de.R) * t),
                (byte)(de.G + (ate.G - de.G) * t),
                (byte)(de.B + (ate.B - de.B) * t));
        }

        private void _MontarCardsFiltros(Grid rootGrid)
        {
            var host = _FindName<Border>(rootGrid, "hostExcecoes");
            if (host == null) return;

            // Shares the "filtro_ignorar_peca_" prefix with save and load, so the panel's lines
            // replace the ones dropped there.
            _painelExcecoes = new PainelExcecoes(
                "filtro_ignorar_peca_", BuiltInCategory.OST_PlumbingFixtures, _doc, () => _window, "A peça");
            // Sem filtros lidos do cfg: parte das palavras do skip e dos filtros de fábrica
            _painelExcecoes.Definir(_filtrosIgnorarLidos
                ?? FiltrosIgnorar.ComNovasDeFabrica("filtro_ignorar_peca_",
                    FiltrosIgnorar.DePalavras(_txtSkipKeywords != null ? _txtSkipKeywords.Text : _skipKeywordsSalvas ?? SKIP_KEYWORDS_DEFAULT)));
            // Sets the factory filters the panel offers, apart from the filters it was given to
            // show.
            _painelExcecoes.DefinirFabrica(FiltrosIgnorar.NovasDeFabrica("filtro_ignorar_peca_"));
            host.Child = _painelExcecoes.Raiz;
        }
    }
}
