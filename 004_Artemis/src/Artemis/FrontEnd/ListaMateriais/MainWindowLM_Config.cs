/*
 * Builds the scrollable settings panel of the materials-list window. It covers capture mode and
 * offsets, naming dialogs, the PDF background and table style, and how sections, floor layout,
 * categories and pipes are generated. The PDF style and the list config are each loaded once here
 * and set the starting state of the style and generation controls. Event handlers are attached
 * only after those starting values are set, so building the panel does not fire any of the setter
 * methods. Every button, radio, checkbox and text box forwards to instance methods of the partial
 * window class, and the color swatches read and write the one loaded style object through
 * closures.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ListaMateriaisCore;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        #region ┌─ Painel: Configuracoes e regras
        /// <summary>
        /// Returns a ScrollViewer wrapping one vertical StackPanel; sections are appended in
        /// display order, so the order of the panel.Children.Add calls is the order seen on screen.
        /// </summary>
        private UIElement _BuildConfig()
        {
            var panel = new StackPanel { Margin = new Thickness(24, 16, 24, 16) };

            panel.Children.Add(new TextBlock { Text = "Captura e Offsets:", FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });
            // A star column holds the capture radios and an Auto column keeps the offsets button
            // at its natural width on the right edge.
            var rowCap = new Grid();
            rowCap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowCap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowCap.Margin = new Thickness(0, 0, 0, 16);

            var capStack = new StackPanel();
            // These two have no GroupName, so WPF groups them by their shared parent capStack,
            // keeping them exclusive with each other but independent of the named groups further
            // down. Hidraulico always starts checked here, whatever was chosen before.
            _rbHidraulico = new RadioButton { Content = "Hidraulico (0m)", IsChecked = true, Margin = new Thickness(0, 0, 0, 6), Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush };
            _rbSanitario = new RadioButton { Content = "Sanitario (-1m)", Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush };
            capStack.Children.Add(_rbHidraulico);
            capStack.Children.Add(_rbSanitario);
            Grid.SetColumn(capStack, 0);
            rowCap.Children.Add(capStack);

            var btnCfgOffsets = _MakeButton("Config Offsets", "#3A5A80");
            // _MakeButton returns a wrapper whose Child is cast with "as"; if that child is not a
            // Button the result is null and the guard below leaves the button without a click
            // handler. The same wrapper-and-inner pattern is used for every button in this panel.
            var btnCfgOffsetsInner = btnCfgOffsets.Child as Button;
            Grid.SetColumn(btnCfgOffsets, 1);
            rowCap.Children.Add(btnCfgOffsets);
            panel.Children.Add(rowCap);

            // Only Checked is handled: the pair is mutually exclusive, so any switch checks
            // exactly one of them and raises its handler. Clicking the radio that is already
            // checked raises nothing.
            _rbHidraulico.Checked += (s, e) => SetCaptura(CapturaDiametro.Padrao);
            _rbSanitario.Checked += (s, e) => SetCaptura(CapturaDiametro.Sanitario);
            if (btnCfgOffsetsInner != null)
                btnCfgOffsetsInner.Click += (s, e) => AbrirConfigCaptura();

            panel.Children.Add(new TextBlock { Text = "Nomenclatura:", FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });
            var nomenStack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };

            var btnDic = _MakeButton("Dicionario", "#1E50A0");
            var btnPar = _MakeButton("Parametros Nomes", "#6B4FA0");
            var btnReg = _MakeButton("Regras (auto-preencher)", "#7355C8");
            var btnDicInner = btnDic.Child as Button;
            var btnParInner = btnPar.Child as Button;
            var btnRegInner = btnReg.Child as Button;
            // The chained assignment gives the first two buttons the same 8-unit right gap; the
            // last button in the row gets none.
            btnDic.Margin = btnPar.Margin = new Thickness(0, 0, 8, 0);
            nomenStack.Children.Add(btnDic);
            nomenStack.Children.Add(btnPar);
            // ↓ botão de regras oculto — lógica mantida
            nomenStack.Children.Add(btnReg);
            // The rules button is still added and its click is still wired below, but disabled and
            // collapsed it takes no layout space and cannot be clicked.
            btnReg.IsEnabled = false;
            btnReg.Visibility = System.Windows.Visibility.Collapsed;
            panel.Children.Add(nomenStack);

            if (btnDicInner != null)
                btnDicInner.Click += (s, e) => AbrirModalParametroPara();
            if (btnParInner != null)
                btnParInner.Click += (s, e) => AbrirModalNomenclatura();
            if (btnRegInner != null)
                btnRegInner.Click += (s, e) => AbrirModalRegrasPara();

            // ── Fundo personalizado do PDF (papel timbrado) ──
            panel.Children.Add(new TextBlock { Text = "Fundo PDF (papel timbrado):", FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });

            // The description is read once from FundoPdfManager when the panel is built.
            var lblFundoAtual = new TextBlock
            {
                Text = ListaMateriaisCore.FundoPdfManager.DescricaoFundoAtual(),
                FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5A6A82")),
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(lblFundoAtual);

            var fundoRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
            var btnEscolherPdf = _MakeButton("Escolher PDF...", "#1E50A0");
            var btnEscolherInner = btnEscolherPdf.Child as Button;
            var btnRestaurar = _MakeButton("Restaurar Padrao", "#8B99A8");
            var btnRestaurarInner = btnRestaurar.Child as Button;
            btnEscolherPdf.Margin = new Thickness(0, 0, 8, 0);
            fundoRow.Children.Add(btnEscolherPdf);
            fundoRow.Children.Add(btnRestaurar);
            panel.Children.Add(fundoRow);

            if (btnEscolherInner != null)
                btnEscolherInner.Click += (s, e) => EscolherFundoPdf();
            if (btnRestaurarInner != null)
                btnRestaurarInner.Click += (s, e) => RestaurarFundoPdf();

            // ── Estilo do PDF (cor + fonte) ──
            panel.Children.Add(new TextBlock { Text = "Estilo do PDF (cores e fonte da tabela):", FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });

            // Loaded once. All four swatch closures capture this same instance, so a color picked
            // on any swatch is written straight into the matching property of this object.
            var estiloPdf = ListaMateriaisCore.PdfEstiloManager.Carregar();

            var gridCores = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // Four equal star columns and two Auto rows; the indices 0 to 3 passed to
            // AdicionarCorItem below line up with these four columns.
            for (int i = 0; i < 4; i++) gridCores.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridCores.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            gridCores.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Each swatch gets a getter used to paint its current color and a setter used when a
            // new color is chosen, both bound to one hex property of estiloPdf.
            AdicionarCorItem(0, "Header tabela",    CriarSwatch(() => estiloPdf.CorHeaderHex,   v => estiloPdf.CorHeaderHex = v));
            AdicionarCorItem(1, "Linha de total",   CriarSwatch(() => estiloPdf.CorLinhaHex,    v => estiloPdf.CorLinhaHex = v));
            AdicionarCorItem(2, "Titulo grande",    CriarSwatch(() => estiloPdf.CorTituloHex,   v => estiloPdf.CorTituloHex = v));
            AdicionarCorItem(3, "Faixa categoria",  CriarSwatch(() => estiloPdf.CorAcentoHex,   v => estiloPdf.CorAcentoHex = v));

            panel.Children.Add(gridCores);

            var fonteRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            fonteRow.Children.Add(new TextBlock { Text = "Fonte:", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 6, 0) });

            var cmbFonte = new ComboBox
            {
                Width = 150,
                FontSize = 11,
                IsEditable = true,
                Padding = new Thickness(4, 2, 4, 2)
            };
            // The suggestions are filled before Text is set. Because the box is editable, Text can
            // hold a family that is not in the suggestion list.
            foreach (var f in ListaMateriaisCore.PdfEstiloManager.FontesSugeridas())
                cmbFonte.Items.Add(f);
            // Set before SelectionChanged is attached, so any selection this causes does not call
            // AplicarFonteEstilo during construction.
            cmbFonte.Text = estiloPdf.FonteFamilia;
            fonteRow.Children.Add(cmbFonte);

            fonteRow.Children.Add(new TextBlock { Text = "   Tamanho:", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(8, 0, 6, 0) });

            // "0.#" with InvariantCulture shows at most one decimal and always a dot, whatever the
            // user's locale: 10 shows as "10" and 9.5 as "9.5".
            var txtTamanho = new TextBox
            {
                Width = 50,
                FontSize = 11,
                Padding = new Thickness(4, 2, 4, 2),
                TextAlignment = TextAlignment.Center,
                Text = estiloPdf.FonteTamanhoLinhas.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
            };
            fonteRow.Children.Add(txtTamanho);

            // The 6 to 24 range appears here only as hint text; this method does not check the
            // value.
            fonteRow.Children.Add(new TextBlock { Text = "pt (entre 6 e 24)", FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7A8DA3")), Margin = new Thickness(6, 0, 0, 0) });

            panel.Children.Add(fonteRow);

            // Eventos
            cmbFonte.LostFocus    += (s, e) => AplicarFonteEstilo();
            // Both a picked item and a typed name are applied: selection changes and focus loss
            // each call AplicarFonteEstilo.
            cmbFonte.SelectionChanged += (s, e) => AplicarFonteEstilo();
            txtTamanho.LostFocus  += (s, e) => AplicarTamanhoFonte();
            // Enter applies the size at once; when the box later loses focus AplicarTamanhoFonte
            // runs again on the same text.
            txtTamanho.KeyDown    += (s, e) => { if (e.Key == Key.Enter) AplicarTamanhoFonte(); };

            var btnRestaurarEstilo = _MakeButton("Restaurar Padrao (PDF)", "#8B99A8");
            var btnRestaurarEstiloInner = btnRestaurarEstilo.Child as Button;
            // Left alignment stops the vertical StackPanel from stretching this button across the
            // full panel width.
            btnRestaurarEstilo.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            btnRestaurarEstilo.Margin = new Thickness(0, 0, 0, 20);
            panel.Children.Add(btnRestaurarEstilo);
            if (btnRestaurarEstiloInner != null)
                btnRestaurarEstiloInner.Click += (s, e) => RestaurarEstiloPdf();
            // ─────────────────────────────────

            panel.Children.Add(new TextBlock { Text = "Como gerar:", FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });

            // Read once; its values are only used to choose the starting state of the controls
            // below.
            var cfgLM = ListaMateriaisConfigManager.Carregar();
            // IsChecked comes from comparing the saved mode; if the saved value matches none of
            // the three, no radio in the group starts checked. The distinct GroupName values
            // matter because these radios share one parent panel with the Layout and ModoTubos
            // groups; without them all eight would form a single exclusive group.
            var rbPorPav = new RadioButton { Content = "Apenas por pavimento (detalhado, sem total)", GroupName = "ModoSecoes", IsChecked = cfgLM.ModoSecoes == ListaMateriaisCore.ModoSecoes.ApenasPavimento, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 4) };
            var rbPavTotal = new RadioButton { Content = "Por pavimento + Total geral consolidado", GroupName = "ModoSecoes", IsChecked = cfgLM.ModoSecoes == ListaMateriaisCore.ModoSecoes.PavimentoComTotal, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 4) };
            var rbApTotal = new RadioButton { Content = "Apenas Total geral (sem detalhar por pavimento)", GroupName = "ModoSecoes", IsChecked = cfgLM.ModoSecoes == ListaMateriaisCore.ModoSecoes.ApenasTotal, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 16) };
            panel.Children.Add(rbPorPav);
            panel.Children.Add(rbPavTotal);
            panel.Children.Add(rbApTotal);

            panel.Children.Add(new TextBlock { Text = "Layout do documento:", FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });
            // Same pattern as the section radios: checked state comes from the saved layout mode,
            // and the "Layout" group name keeps this pair apart from the other radios in the
            // panel.
            var rbLaySeparado = new RadioButton { Content = "Separado por pavimento (PDF: nova pagina  /  Excel: aba)", GroupName = "Layout", IsChecked = cfgLM.ModoLayoutPavimentos == ListaMateriaisCore.ModoLayoutPavimentos.Separado, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 4) };
            var rbLayContinuo = new RadioButton { Content = "Tudo inteiro com faixa colorida separando os pavimentos", GroupName = "Layout", IsChecked = cfgLM.ModoLayoutPavimentos == ListaMateriaisCore.ModoLayoutPavimentos.Continuo, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(rbLaySeparado);
            panel.Children.Add(rbLayContinuo);

            // Both Checked and Unchecked are wired below, so each toggle passes the new value to
            // SetMostrarCategoria.
            var chkMostrarCat = new CheckBox { Content = "Mostrar categorias dos elementos com faixa (Tubos, Conexões, Acessórios, ...)", IsChecked = cfgLM.MostrarCategoria, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 16), FontWeight = FontWeights.SemiBold };
            panel.Children.Add(chkMostrarCat);

            panel.Children.Add(new TextBlock { Text = "Tubos — como mostrar:", FontWeight = FontWeights.SemiBold,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 8) });
            var rbTuboM = new RadioButton { Content = "Em metros (ex: 6,10m)",        GroupName = "ModoTubos", IsChecked = cfgLM.ModoTubos == ListaMateriaisCore.ModoTubos.Metros,  Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 4) };
            var rbTuboB = new RadioButton { Content = "Em barras (ex: 1 Barra)",      GroupName = "ModoTubos", IsChecked = cfgLM.ModoTubos == ListaMateriaisCore.ModoTubos.Barras,  Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 4) };
            var rbTuboA = new RadioButton { Content = "Ambos (ex: 6,10m / 1 Barra)",  GroupName = "ModoTubos", IsChecked = cfgLM.ModoTubos == ListaMateriaisCore.ModoTubos.Ambos,   Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(rbTuboM);
            panel.Children.Add(rbTuboB);
            panel.Children.Add(rbTuboA);

            // The 20-unit left margin indents the bar-length row under the pipe options it applies
            // to.
            var barraRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 0, 0, 14) };
            barraRow.Children.Add(new TextBlock { Text = "Tamanho da barra:", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 6, 0) });
            // Same "0.#" invariant formatting as the font size, so a 6 m bar shows as "6".
            var txtBarra = new TextBox { Width = 50, FontSize = 11, Padding = new Thickness(4, 2, 4, 2), TextAlignment = TextAlignment.Center, Text = cfgLM.TamanhoBarra.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) };
            barraRow.Children.Add(txtBarra);
            barraRow.Children.Add(new TextBlock { Text = "metros  (padrao 6m)", FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7A8DA3")), Margin = new Thickness(6, 0, 0, 0) });
            panel.Children.Add(barraRow);

            // Each radio passes its own enum member; Unchecked is not handled because the newly
            // checked radio in the same group raises its own Checked.
            rbPorPav.Checked += (s, e) => SetModoSecoes(ListaMateriaisCore.ModoSecoes.ApenasPavimento);
            rbPavTotal.Checked += (s, e) => SetModoSecoes(ListaMateriaisCore.ModoSecoes.PavimentoComTotal);
            rbApTotal.Checked += (s, e) => SetModoSecoes(ListaMateriaisCore.ModoSecoes.ApenasTotal);
            rbTuboM.Checked += (s, e) => SetModoTubos(ListaMateriaisCore.ModoTubos.Metros);
            rbTuboB.Checked += (s, e) => SetModoTubos(ListaMateriaisCore.ModoTubos.Barras);
            rbTuboA.Checked += (s, e) => SetModoTubos(ListaMateriaisCore.ModoTubos.Ambos);
            rbLaySeparado.Checked += (s, e) => SetModoLayout(ListaMateriaisCore.ModoLayoutPavimentos.Separado);
            rbLayContinuo.Checked += (s, e) => SetModoLayout(ListaMateriaisCore.ModoLayoutPavimentos.Continuo);
            chkMostrarCat.Checked += (s, e) => SetMostrarCategoria(true);
            chkMostrarCat.Unchecked += (s, e) => SetMostrarCategoria(false);
            txtBarra.LostFocus += (s, e) => SetTamanhoBarra();
            // Same Enter-or-focus-loss commit as the font size box, so SetTamanhoBarra can run
            // twice for one edit.
            txtBarra.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) SetTamanhoBarra(); };

            panel.Children.Add(new TextBlock
            {
                Text = "Os arquivos sao gerados quando voce clica em Gerar Lista e escolhe PDF ou Excel. Voce define a pasta e o nome base.",
                FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7A8DA3")),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });

            // With Auto, the vertical scroll bar appears only when the stacked sections are taller
            // than the space available.
            var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            return scroll;

            // Local function, callable from the lines above the return. It makes a 90 by 30
            // clickable border, paints it with the current color via AtualizarSwatch, and on a
            // left click passes the border, the getter and the setter to EscolherCorSwatch.
            Border CriarSwatch(Func<string> getCor, Action<string> onMudou)
            {
                var bd = new Border
                {
                    Width = 90,
                    Height = 30,
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0C8DC")),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Cursor = Cursors.Hand
                };
                // Painted before the border is returned, so each swatch shows its stored color as
                // soon as the panel appears, without waiting for a click.
                AtualizarSwatch(bd, getCor);
                bd.MouseLeftButtonDown += (s, e) => EscolherCorSwatch(bd, getCor, onMudou);
                return bd;
            }
        }
        #endregion
    }
}
