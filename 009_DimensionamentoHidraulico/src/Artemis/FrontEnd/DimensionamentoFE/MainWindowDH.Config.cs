/*
 * Builds the calculation-settings page of the sizing window as a scrollable two-column grid of
 * cards, each bound to one shared ConfigDH instance held in _cfg. Radio buttons and check boxes
 * write the chosen value into that instance and then try to save it through ConfigDHManager, while
 * each numeric field is given a getter, a range check and a setter. The helpers below supply the
 * card frame, the styled radio and check boxes, and an outline button drawn with the bare template
 * from _TplBotaoLimpo. The reset button restores the defaults, reloads _cfg and switches to the
 * "Config" section again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DimensionamentoHidraulico;

namespace Artemis.FrontEnd.DimensionamentoFE
{
    public partial class MainWindowDH
    {
        // ── Página: Configurações do cálculo ────────────────────────────────
        private UIElement _BuildPaginaConfig()
        {
            // If no configuration is loaded yet, a default ConfigDH is created so the page always
            // has an object to bind to. The local cfg is the exact instance that every lambda
            // below captures.
            if (_cfg == null) _cfg = new ConfigDH();
            var cfg = _cfg;

            // The outer grid has a single star row that holds the ScrollViewer added at the end.
            // The real layout is the content grid: two equal star columns and five auto rows,
            // filled as rows 0, 1 and 3 with two cards each, row 2 with the material table
            // spanning both columns, and row 4 with the reset button.
            var grid = new Grid { Margin = new Thickness(22, 12, 22, 14) };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < 5; i++) content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Places an element in the content grid. ColumnSpan is only set when the span is above
            // 1, so the default span of 1 is left untouched.
            Action<UIElement, int, int, int> put = (el, row, col, span) =>
            {
                Grid.SetRow(el, row); Grid.SetColumn(el, col);
                if (span > 1) Grid.SetColumnSpan(el, span);
                content.Children.Add(el);
            };

            // Any exception from saving is swallowed, so a failed save leaves the change only in
            // the in-memory cfg.
            Action salvar = () => { try { ConfigDHManager.Salvar(cfg); } catch { } };

            // 1) Metodo de calculo de perda
            {
                var s = new StackPanel();
                // Each radio starts checked only if it matches the current enum value. The shared
                // group name makes checking one button uncheck the other two.
                var r1 = _Radio("Darcy-Weisbach (Colebrook-White)", cfg.MetodoPerda == HydraulicMethod.DarcyWeisbach, "CfgMetodoPerda");
                var r2 = _Radio("Hazen-Williams", cfg.MetodoPerda == HydraulicMethod.HazenWilliams, "CfgMetodoPerda");
                var r3 = _Radio("Fair-Whipple-Hsiao", cfg.MetodoPerda == HydraulicMethod.FairWhippleHsiao, "CfgMetodoPerda");
                s.Children.Add(r1); s.Children.Add(r2); s.Children.Add(r3);
                s.Children.Add(_NotaConfig("Fair-Whipple-Hsiao vale apenas para PVC/CPVC; nos demais materiais o motor troca para Darcy e avisa."));
                // The handlers are attached after IsChecked was set in the initializer, so
                // building the page fires no Checked event and saves nothing. Only a user change
                // writes cfg and saves.
                r1.Checked += (s1, e1) => { cfg.MetodoPerda = HydraulicMethod.DarcyWeisbach; salvar(); };
                r2.Checked += (s1, e1) => { cfg.MetodoPerda = HydraulicMethod.HazenWilliams; salvar(); };
                r3.Checked += (s1, e1) => { cfg.MetodoPerda = HydraulicMethod.FairWhippleHsiao; salvar(); };
                put(_CardConfig(0xE8EF, "Metodo de calculo", s), 0, 0, 1);
            }

            // 2) Metodo de vazao + coeficiente C
            {
                var s = new StackPanel();
                var r1 = _Radio("Pesos relativos (NBR 5626): Q = C x raiz(soma dos pesos)", cfg.MetodoVazao == MetodoVazao.Pesos, "CfgMetodoVazao");
                var r2 = _Radio("Soma direta das vazoes dos aparelhos", cfg.MetodoVazao == MetodoVazao.SomaVazoes, "CfgMetodoVazao");
                s.Children.Add(r1); s.Children.Add(r2);
                r1.Checked += (s1, e1) => { cfg.MetodoVazao = MetodoVazao.Pesos; salvar(); };
                r2.Checked += (s1, e1) => { cfg.MetodoVazao = MetodoVazao.SomaVazoes; salvar(); };
                // The range check passed for the coefficient is 0 < v ≤ 1, and the value is shown
                // with two decimals, for example 0.30.
                s.Children.Add(_LinhaCampoConfig("Coeficiente C:",
                    _CampoNumConfig(() => cfg.CoeficientePesos, v => v > 0 && v <= 1, v => cfg.CoeficientePesos = v, "0.00"),
                    "NBR 5626: 0,30"));
                put(_CardConfig(0xE9D9, "Metodo de vazao", s), 0, 1, 1);
            }

            // 3) Rede detectada
            {
                var s = new StackPanel();
                // The search radius accepts 0 < v ≤ 1000 mm and is formatted with up to two
                // optional decimals, so 20 shows as "20" and 12.5 as "12.5".
                s.Children.Add(_LinhaCampoConfig("Raio de busca (mm):",
                    _CampoNumConfig(() => cfg.RaioBuscaMm, v => v > 0 && v <= 1000, v => cfg.RaioBuscaMm = v, "0.##"),
                    "padrao 20 mm"));
                // This box reads and writes the window field _usarConexoesVirtuais, not cfg, and
                // it does not call salvar.
                var chkEtab = _Check("Considerar ligacoes virtuais (pontas soltas proximas)", _usarConexoesVirtuais);
                chkEtab.Checked += (s1, e1) => { _usarConexoesVirtuais = true; };
                chkEtab.Unchecked += (s1, e1) => { _usarConexoesVirtuais = false; };
                s.Children.Add(chkEtab);
                s.Children.Add(_NotaConfig("O raio tambem e o valor inicial do campo da secao Analise."));
                put(_CardConfig(0xE721, "Deteccao de rede", s), 1, 0, 1);
            }

            // 4) Pressoes e limites
            {
                var s = new StackPanel();
                // The ranges passed are: initial pressure 0 < v ≤ 200 mca, minimum pressure 0 ≤ v
                // ≤ 50, maximum velocity 0 < v ≤ 10 m/s, and temperature 0 ≤ v ≤ 100 °C.
                s.Children.Add(_LinhaCampoConfig("Pressao inicial (mca):",
                    _CampoNumConfig(() => cfg.PressaoInicialMca, v => v > 0 && v <= 200, v => cfg.PressaoInicialMca = v, "0.##"), null));
                s.Children.Add(_LinhaCampoConfig("Pressao minima (mca):",
                    _CampoNumConfig(() => cfg.PressaoMinimaMca, v => v >= 0 && v <= 50, v => cfg.PressaoMinimaMca = v, "0.##"),
                    "NBR 5626: 1 mca"));
                s.Children.Add(_LinhaCampoConfig("Velocidade maxima (m/s):",
                    _CampoNumConfig(() => cfg.VelocidadeMaxMs, v => v > 0 && v <= 10, v => cfg.VelocidadeMaxMs = v, "0.##"),
                    "NBR 5626: 3 m/s"));
                s.Children.Add(_LinhaCampoConfig("Temperatura da agua (C):",
                    _CampoNumConfig(() => cfg.TemperaturaC, v => v >= 0 && v <= 100, v => cfg.TemperaturaC = v, "0.#"),
                    "afeta Darcy e FWH"));
                var chk14 = _Check("Aplicar tambem o limite v <= 14 x raiz(D)", cfg.UsarLimite14RaizD);
                chk14.Checked += (s1, e1) => { cfg.UsarLimite14RaizD = true; salvar(); };
                chk14.Unchecked += (s1, e1) => { cfg.UsarLimite14RaizD = false; salvar(); };
                s.Children.Add(chk14);
                put(_CardConfig(0xE7BA, "Pressoes e limites", s), 1, 1, 1);
            }

            // 5) Rugosidade e coeficiente C por material (tabela editavel)
            {
                var s = new StackPanel();
                s.Children.Add(_NotaConfig("Valores padrao das tabelas Ferreto. Editar cria um override persistente por material."));
                // The table has fixed column widths of 170, 130 and 130. Row 0 holds the headers,
                // and material m goes in row m + 1, so the five materials take rows 1 to 5.
                var g = new Grid { Margin = new Thickness(0, 6, 0, 0) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                var mats = new[] { PipeMaterial.PVC_Soldavel, PipeMaterial.CPVC, PipeMaterial.PPR, PipeMaterial.Cobre, PipeMaterial.AcoGalvanizado };
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var cab = new[] { "Material", "Rugosidade (mm)", "C (Hazen-Williams)" };
                for (int c = 0; c < cab.Length; c++)
                {
                    var t = new TextBlock { Text = cab[c], FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A6090")), Margin = new Thickness(0, 0, 0, 4) };
                    Grid.SetRow(t, 0); Grid.SetColumn(t, c); g.Children.Add(t);
                }
                for (int m = 0; m < mats.Length; m++)
                {
                    // The array item is copied into a local declared inside the loop body, so each
                    // iteration's lambdas capture their own material. The for variable m is a
                    // single variable shared by all iterations, so a lambda capturing it would
                    // read its final value of 5.
                    var mat = mats[m];
                    g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    int row = m + 1;
                    // Underscores become spaces only in the label, so PVC_Soldavel is shown as
                    // "PVC Soldavel".
                    var lbl = new TextBlock { Text = mat.ToString().Replace('_', ' '), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333")) };
                    Grid.SetRow(lbl, row); Grid.SetColumn(lbl, 0); g.Children.Add(lbl);
                    // The displayed value comes from ConfigDHManager.RugosidadeMm for the
                    // material. An accepted edit (0 < v ≤ 10 mm) is written into
                    // RugosidadeMmPorMaterial under the raw enum name, such as "PVC_Soldavel", not
                    // under the spaced label.
                    var tbRug = _CampoNumConfig(() => ConfigDHManager.RugosidadeMm(cfg, mat), v => v > 0 && v <= 10,
                        v => cfg.RugosidadeMmPorMaterial[mat.ToString()] = v, "0.####");
                    tbRug.Margin = new Thickness(0, 2, 0, 2); tbRug.HorizontalAlignment = HorizontalAlignment.Left;
                    Grid.SetRow(tbRug, row); Grid.SetColumn(tbRug, 1); g.Children.Add(tbRug);
                    // The Hazen-Williams C column works the same way: it reads from
                    // ConfigDHManager.CoefC, the range passed is 0 < v ≤ 200, and an accepted
                    // value is stored in CoefCPorMaterial under the raw enum name.
                    var tbC = _CampoNumConfig(() => ConfigDHManager.CoefC(cfg, mat), v => v > 0 && v <= 200,
                        v => cfg.CoefCPorMaterial[mat.ToString()] = v, "0.#");
                    tbC.Margin = new Thickness(0, 2, 0, 2); tbC.HorizontalAlignment = HorizontalAlignment.Left;
                    Grid.SetRow(tbC, row); Grid.SetColumn(tbC, 2); g.Children.Add(tbC);
                }
                s.Children.Add(g);
                // The card is placed in row 2, spanning both columns, because the three-column
                // table is wider than one column.
                put(_CardConfig(0xE790, "Rugosidade e C por material", s), 2, 0, 2);
            }

            // 6) Perda localizada
            {
                var s = new StackPanel();
                var r1 = _Radio("Comprimento equivalente (catalogo Ferreto)", cfg.PerdaLocalizada == ModoPerdaLocalizada.ComprimentoEquivalente, "CfgPerdaLoc");
                var r2 = _Radio("Coeficiente K (K x v^2 / 2g)", cfg.PerdaLocalizada == ModoPerdaLocalizada.CoeficienteK, "CfgPerdaLoc");
                s.Children.Add(r1); s.Children.Add(r2);
                r1.Checked += (s1, e1) => { cfg.PerdaLocalizada = ModoPerdaLocalizada.ComprimentoEquivalente; salvar(); };
                r2.Checked += (s1, e1) => { cfg.PerdaLocalizada = ModoPerdaLocalizada.CoeficienteK; salvar(); };
                put(_CardConfig(0xE8AB, "Perda localizada", s), 3, 0, 1);
            }

            // 7) Gravacao
            {
                var s = new StackPanel();
                // Checking the box sets cfg.GravarParametros to true, and unchecking it sets it to
                // false. Each change is saved at once through salvar.
                var chk = _Check("Gravar parametros RaltaTix_* nos elementos apos o calculo", cfg.GravarParametros);
                chk.Checked += (s1, e1) => { cfg.GravarParametros = true; salvar(); };
                chk.Unchecked += (s1, e1) => { cfg.GravarParametros = false; salvar(); };
                s.Children.Add(chk);
                s.Children.Add(_NotaConfig("Vazao, perda distribuida, Leq, perda total, pressao e velocidade — a analise 3D filtra por eles."));
                put(_CardConfig(0xE74E, "Gravacao", s), 3, 1, 1);
            }

            // 8) Restaurar padroes
            {
                var btnReset = _BotaoOutline("Restaurar padroes", "#D63A2F");
                btnReset.HorizontalAlignment = HorizontalAlignment.Left;
                btnReset.Margin = new Thickness(7, 4, 0, 0);
                // _BotaoOutline returns a Border whose Child is the Button, so this pattern finds
                // the button to attach the click handler to.
                if (btnReset.Child is Button b)
                    b.Click += (s1, e1) =>
                    {
                        var conf = MessageBox.Show(_window,
                            "Restaurar todas as configurações do Dimensionamento para o padrão?\n\nOs overrides de rugosidade e C por material também serão apagados.",
                            "RaltaTix - Dimensionamento", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        // Any answer other than Yes leaves the settings unchanged.
                        if (conf != MessageBoxResult.Yes) return;
                        // Errors from resetting are ignored. If loading then fails, _cfg falls
                        // back to a fresh default ConfigDH, so _cfg is never null afterwards.
                        try { ConfigDHManager.ResetarParaPadrao(); } catch { }
                        try { _cfg = ConfigDHManager.Carregar(); } catch { _cfg = new ConfigDH(); }
                        // The controls already on screen capture the previous cfg object through
                        // their lambdas, so after _cfg is replaced they would keep editing the old
                        // instance. The section is requested again so the page can be built
                        // against the reloaded object.
                        _TrocarSecao("Config");
                    };
                put(btnReset, 4, 0, 2);
            }

            // Only vertical scrolling is automatic. The content grid's star columns therefore
            // share the visible width, and the extra rows scroll.
            var scroller = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 4, 4, 0) };
            Grid.SetRow(scroller, 0);
            grid.Children.Add(scroller);
            return grid;
        }

        /// <summary>
        /// Wraps a titled icon header and the given content in a white card with rounded corners of
        /// radius 12. The 7-unit margin on every side leaves 14 units between neighbouring cards.
        /// </summary>
        private Border _CardConfig(int glyphCode, string titulo, UIElement conteudo)
        {
            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0C8DC")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 15, 18, 16),
                Margin = new Thickness(7)
            };
            var panel = new StackPanel();
            var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 13) };
            var iconWrap = new Border
            {
                Width = 30, Height = 30,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromArgb(26, 0x73, 0x55, 0xC8)),
                Margin = new Thickness(0, 0, 11, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = char.ConvertFromUtf32(glyphCode),
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 15,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7355C8")),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            header.Children.Add(iconWrap);
            header.Children.Add(new TextBlock
            {
                Text = titulo, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(header);
            panel.Children.Add(conteudo);
            card.Child = panel;
            return card;
        }

        private RadioButton _Radio(string texto, bool chk, string grupo)
        {
            var rb = new RadioButton
            {
                Content = texto,
                IsChecked = chk,
                GroupName = grupo,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333")),
                FontSize = 12,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 5),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // If the "ModernRadio" style is not found, the default style stays. Because
            // Foreground, FontSize and Margin were set as local values, they take precedence over
            // the same setters in the style.
            if (_window.TryFindResource("ModernRadio") is Style st) rb.Style = st;
            return rb;
        }

        private CheckBox _Check(string texto, bool chk)
        {
            var cb = new CheckBox
            {
                Content = texto,
                IsChecked = chk,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333")),
                FontSize = 12,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 4),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // The same lookup is done for the check box: local values set above still win over
            // "ModernCheckBox" setters, and a missing resource leaves WPF's default look.
            if (_window.TryFindResource("ModernCheckBox") is Style st) cb.Style = st;
            return cb;
        }

        // Botao com contorno (outline).
        private Border _BotaoOutline(string texto, string hexCor)
        {
            var cor = (Color)ColorConverter.ConvertFromString(hexCor);
            var bdWrap = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(cor),
                BorderThickness = new Thickness(1),
                SnapsToDevicePixels = true
            };
            var btn = new Button
            {
                Content = new TextBlock { Text = texto, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(cor) },
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(13, 7, 13, 7), Cursor = Cursors.Hand
            };
            // The default Button chrome is replaced, so the visible outline and rounded corners
            // come only from the wrapping Border.
            btn.Template = _TplBotaoLimpo();
            bdWrap.Child = btn;
            // The resting white brush is kept so MouseLeave can restore it. On hover the
            // background becomes the outline color at alpha 18, roughly 7% opacity, for example a
            // faint red for #D63A2F.
            var fundoRepouso = bdWrap.Background;
            btn.MouseEnter += (s, e) => bdWrap.Background = new SolidColorBrush(Color.FromArgb(18, cor.R, cor.G, cor.B));
            btn.MouseLeave += (s, e) => bdWrap.Background = fundoRepouso;
            return bdWrap;
        }

        /// <summary>
        /// Builds a new template on each call. It has a Border that takes the button's Padding
        /// through a TemplateBinding, with a centered ContentPresenter inside.
        /// </summary>
        private static ControlTemplate _TplBotaoLimpo()
        {
            var tpl = new ControlTemplate(typeof(Button));
            var borda = new FrameworkElementFactory(typeof(Border));
            // The Transparent background, unlike a null one, makes the whole padded area respond
            // to the mouse, so clicks and hover work outside the text as well.
            borda.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            borda.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var apresentador = new FrameworkElementFactory(typeof(ContentPresenter));
            apresentador.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            apresentador.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borda.AppendChild(apresentador);
            tpl.VisualTree = borda;
            return tpl;
        }
    }
}
