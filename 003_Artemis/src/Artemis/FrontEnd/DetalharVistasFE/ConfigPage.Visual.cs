using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>Camada VISUAL do DetalharVistasConfigPage: menus de filtro e de fonte da config, fábricas de controles estilizados
    /// com os tokens ArtemisTheme (<see cref="FONTE_TITULO"/> e <see cref="FONTE_UI"/>), o limite de vistas por vez e o nível de processamento.</summary>
    public partial class DetalharVistasConfigPage
    {
        /// <summary>Menu dos filtros da lista: um item marcável por tipo de vista (espelha o ToggleButton do tipo),
        /// "Mostrar todos os tipos" e os filtros "só RaltaTix" e "só alteradas" (desabilitados quando não há o que filtrar).</summary>
        private ContextMenu _MontarMenuFiltros(UIElement ancora, List<KeyValuePair<string, ToggleButton>> itens)
        {
            ContextMenu menu = _NovoMenu(ancora);
            foreach (KeyValuePair<string, ToggleButton> par in itens)
            {
                ToggleButton alvo = par.Value;
                // Each item starts from the current state of its ToggleButton; the menu is rebuilt
                // on each opening, so no reverse sync from button to item is needed.
                var mi = new MenuItem { Header = par.Key, IsCheckable = true, IsChecked = alvo.IsChecked.GetValueOrDefault(), StaysOpenOnClick = true };
                // StaysOpenOnClick keeps the menu open, so several types can be toggled in one
                // opening.
                mi.Click += (a, b) => alvo.IsChecked = mi.IsChecked;
                menu.Items.Add(mi);
            }
            menu.Items.Add(new Separator());
            var miTodos = new MenuItem { Header = "Mostrar todos os tipos" };
            miTodos.Click += (a, b) =>
            {
                // Only checks buttons; it never unchecks, and the open menu items are not updated
                // to match.
                foreach (KeyValuePair<string, ToggleButton> par in itens)
                    par.Value.IsChecked = true;
            };
            menu.Items.Add(miTodos);

            // A null id set counts as zero, which disables the item unless the filter is already
            // on.
            int qtdRaltaTix = _idsRaltaTix != null ? _idsRaltaTix.Count : 0;
            menu.Items.Add(new Separator());
            var miRaltaTix = new MenuItem
            {
                Header = FiltroVistasDV.RotuloItem(qtdRaltaTix),
                IsCheckable = true,
                IsChecked = _soRaltaTix,
                StaysOpenOnClick = true,
                IsEnabled = qtdRaltaTix > 0 || _soRaltaTix,
                ToolTip = FiltroVistasDV.DicaItem(qtdRaltaTix)
            };
            // Without this the tooltip explaining why the item is disabled would never show.
            ToolTipService.SetShowOnDisabled(miRaltaTix, true);
            miRaltaTix.Click += (a, b) =>
            {
                _soRaltaTix = miRaltaTix.IsChecked;
                _FiltrarVistas();
                _atualizarRotuloFiltros?.Invoke();
            };
            menu.Items.Add(miRaltaTix);

            // The count is taken over the list universe at the moment the menu opens; it is not
            // refreshed while the menu stays open.
            int qtdAlteradas = _Plano.IdsAlterados(_UniversoDaLista()).Count;
            var miAlteradas = new MenuItem
            {
                Header = FiltroVistasDV.RotuloItemAlteradas(qtdAlteradas),
                IsCheckable = true,
                IsChecked = _soAlteradas,
                StaysOpenOnClick = true,
                IsEnabled = qtdAlteradas > 0 || _soAlteradas,
                ToolTip = FiltroVistasDV.DicaItemAlteradas(qtdAlteradas)
            };
            ToolTipService.SetShowOnDisabled(miAlteradas, true);
            miAlteradas.Click += (a, b) => _AlternarFiltroAlteradas(miAlteradas.IsChecked);
            menu.Items.Add(miAlteradas);
            return menu;
        }

        /// <summary>Liga/desliga o filtro "só alteradas", refiltra a lista e atualiza o rótulo dos filtros.</summary>
        internal void _AlternarFiltroAlteradas(bool ligado)
        {
            // The flag is set before refiltering, since _FiltrarVistas reads it.
            _soAlteradas = ligado;
            _FiltrarVistas();
            _atualizarRotuloFiltros?.Invoke();
        }

        /// <summary>Abre o menu da FONTE da config: configuração salva, a última importada (se houver) e "Importar outra...".</summary>
        private void _OnAbrirListaFonte(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = _NovoMenu(_btnFonteConfig);
            var miSalva = new MenuItem
            {
                Header = "Usar configuração salva",
                IsCheckable = true,
                IsChecked = _rbUsarSalva != null && _rbUsarSalva.IsChecked.GetValueOrDefault()
            };
            miSalva.Click += (a, b) =>
            {
                if (_rbUsarSalva != null) _rbUsarSalva.IsChecked = true;
            };
            menu.Items.Add(miSalva);
            // The imported-file item appears only after some file path is known; the tooltip shows
            // the full path, the header only the file name.
            if (!string.IsNullOrEmpty(_cfgImportadaPath))
            {
                var miImportada = new MenuItem
                {
                    Header = System.IO.Path.GetFileName(_cfgImportadaPath),
                    IsCheckable = true,
                    IsChecked = _rbImportar != null && _rbImportar.IsChecked.GetValueOrDefault(),
                    ToolTip = _cfgImportadaPath
                };
                miImportada.Click += (a, b) =>
                {
                    if (_rbImportar != null) _rbImportar.IsChecked = true;
                };
                menu.Items.Add(miImportada);
            }
            menu.Items.Add(new Separator());
            var miImportar = new MenuItem { Header = "Importar outra..." };
            // Geometry.Parse throws on malformed data; the item is then shown without an icon
            // instead of failing the menu.
            try
            {
                miImportar.Icon = new Path { Data = Geometry.Parse("M12 3l5 5h-3v6h-4V8H7l5-5zM5 18h14v2H5z"), Fill = ArtemisTheme.AccentBrush, Stretch = Stretch.Uniform, Width = 12, Height = 12 };
            }
            catch { /* geometria inválida: item sem ícone */ }
            miImportar.Click += (a, b) => _OnImportarConfig(a, b);
            menu.Items.Add(miImportar);
            // Opened by code, anchored to the config source button through _NovoMenu.
            menu.IsOpen = true;
        }

        /// <summary>Token DERIVADO do tema: o accent com 30/255 de alfa.
        /// Cai no FundoSecaoSutilBrush se o hex do accent não for parseável.</summary>
        private static Brush _FundoSuaveDoAccent()
        {
            try
            {
                // ConvertFromString throws on an unparseable hex; the catch then returns the
                // subtle section brush. Example: accent #1E50A0 becomes ARGB (30, 0x1E, 0x50,
                // 0xA0).
                Color acento = (Color)ColorConverter.ConvertFromString(ArtemisTheme.AccentHex);
                return new SolidColorBrush(Color.FromArgb(30, acento.R, acento.G, acento.B));
            }
            catch { return ArtemisTheme.FundoSecaoSutilBrush; }
        }

        /// <summary>Ícone do CARD: quadro 32×32 arredondado em NavAtivoFundoBrush com o glifo vetorial (Path.Data) em BotaoPrimarioBrush.
        /// Geometria mal-formada deixa o quadro vazio.</summary>
        private static Border _MakeIconeCard(string geometria)
        {
            var cartao = new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(8),
                Background = ArtemisTheme.NavAtivoFundoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                UseLayoutRounding = true
            };
            cartao.SnapsToDevicePixels = true;
            try
            {
                var glifo = new Path { Data = Geometry.Parse(geometria), Fill = ArtemisTheme.BotaoPrimarioBrush, Stretch = Stretch.Uniform, Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                cartao.Child = glifo;
            }
            catch { }
            return cartao;
        }

        /// <summary>Trilho-acento: barra vertical de 3px em BotaoPrimarioBrush, à esquerda dos cabeçalhos de bloco.</summary>
        private static Border _MakeTrilho() => new Border
        {
            Width = 3,
            Height = RAIO_CHIP,
            CornerRadius = new CornerRadius(1.5),
            Background = ArtemisTheme.BotaoPrimarioBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, S4 * 0.5, 0),
            SnapsToDevicePixels = true
        };

        /// <summary>Subtítulo de CONTEXTO (12px, TextoDicaBrush, com reticências) abaixo do título de um cabeçalho.</summary>
        private static TextBlock _MakeSubtitulo(string texto) => new TextBlock
        {
            Text = texto,
            FontSize = 12.0,
            Foreground = ArtemisTheme.TextoDicaBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 1, 0, 0)
        };

        /// <summary>Cabeçalho de card: trilho-acento (ou ícone, se passado) + título + subtítulo opcional + elemento de trailing opcional.
        /// O CHAMADOR já passa os textos resolvidos.</summary>
        private static FrameworkElement _MakeCardHeader(string titulo, UIElement trailing = null, string subtitulo = null, string icone = null)
        {
            var raiz = new Grid { Margin = new Thickness(16, 12, 16, 4) };
            raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The icon, when given, replaces the accent bar; both take the left Auto column and
            // get a 12px gap to the title.
            FrameworkElement ressala = icone != null ? _MakeIconeCard(icone) : (FrameworkElement)_MakeTrilho();
            ressala.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(ressala, 0);
            raiz.Children.Add(ressala);
            var coluna = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var tituloTb = new TextBlock { Text = titulo, FontSize = 15.0, FontFamily = FONTE_TITULO, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, TextTrimming = TextTrimming.CharacterEllipsis };
            coluna.Children.Add(tituloTb);
            // The subtitle TextBlock is added only for non-empty text, so a header without one
            // keeps only the title height.
            if (!string.IsNullOrEmpty(subtitulo))
                coluna.Children.Add(new TextBlock { Text = subtitulo, FontSize = 12.0, Margin = new Thickness(0, 1, 0, 0), Foreground = ArtemisTheme.TextoDicaBrush, TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(coluna, 1);
            raiz.Children.Add(coluna);
            // Column 2 is Auto, so the trailing element keeps its own width and the title column
            // (Star) absorbs trimming.
            if (trailing != null)
            {
                Grid.SetColumn(trailing, 2);
                raiz.Children.Add(trailing);
            }
            return raiz;
        }

        /// <summary>Teto vigente do Detalhar: o menor entre o teto do pacote beta e a cota de vistas.</summary>
        internal static int LimiteVistas
        {
            get
            {
                int beta = _LimiteBeta;
                int? cota = Artemis.FrontEnd.Cotas.CotaVistas.LimiteSelecaoDetalhar();
                // The quota wins only when it is strictly below the beta cap; a missing quota or
                // one equal to or above it leaves the beta cap in force. Example: beta 50, quota
                // 30 gives 30; beta 50, quota 80 gives 50.
                return !cota.HasValue || cota.Value >= beta ? beta : cota.Value;
            }
        }

        /// <summary>Teto do pacote beta: quantas vistas o Detalhar processa por vez (chave dv_limite_vistas).
        /// MaxValue = sem teto (valor ausente/ilegível/não-positivo).</summary>
        private static int _LimiteBeta
        {
            get
            {
                try
                {
                    string raw = (ArtemisConfig.GetRaw("dv_limite_vistas", "") ?? "").Trim();
                    int n;
                    // Empty, non-numeric, zero or negative values all mean no cap (int.MaxValue),
                    // so a bad setting never blocks the user; any exception from reading the
                    // config also falls back to no cap.
                    return raw.Length == 0 || !int.TryParse(raw, out n) ? int.MaxValue : (n <= 0 ? int.MaxValue : n);
                }
                catch { return int.MaxValue; }
            }
        }

        /// <summary>A COTA (e não o pacote) é hoje o teto que vale? Neste caso o aviso é o da cota (CotaVistas).</summary>
        private static bool _CotaLimita()
        {
            int? cota = Artemis.FrontEnd.Cotas.CotaVistas.LimiteSelecaoDetalhar();
            // Uses the same strict comparison as LimiteVistas, so when quota and beta cap are
            // equal the beta notice is shown, not the quota one.
            return cota.HasValue && cota.Value < _LimiteBeta;
        }

        /// <summary>Quantas vistas estão MARCADAS hoje (contagem delegada a FiltroVistasDV.ContarMarcadas).</summary>
        private int _ContarVistasMarcadas() => FiltroVistasDV.ContarMarcadas(_checkStates, _EstadosVisiveis(), _IdsRecolhidos());

        /// <summary>GATE do limite: se a contagem de vistas marcadas passa do teto (<see cref="LimiteVistas"/>), avisa e devolve false
        /// (o chamador aborta o Detalhar).</summary>
        public bool ConfirmarTetoBeta(int selecionadas)
        {
            // The limit is read once per call, so the check and the notice text use the same
            // value.
            int limite = LimiteVistas;
            // Returns false after notifying; the caller must stop the run.
            if (FiltroVistasDV.CabeNoTeto(selecionadas, limite))
                return true;
            // Which notice appears depends on which limit is actually in force: the quota notice
            // when the quota is the lower one, otherwise the per-run text with both numbers.
            if (_CotaLimita()) _AvisarCota();
            else _AvisarBeta(FiltroVistasDV.TextoTetoNoDetalhar(selecionadas, limite));
            return false;
        }

        /// <summary>Aviso do LIMITE DE COTA (CotaVistas), um por vez via _avisoLimiteAberto.</summary>
        private void _AvisarCota()
        {
            // Reentrancy guard shared with _AvisarBeta: while one notice is open, any further
            // limit notice is dropped instead of stacking dialogs.
            if (_avisoLimiteAberto) return;
            _avisoLimiteAberto = true;
            // A null window is passed when the list does not exist yet, so the notice has no owner
            // window.
            try { Artemis.FrontEnd.Cotas.CotaVistas.AvisoLimiteDetalhar(_lstVistas != null ? Window.GetWindow(_lstVistas) : null); }
            catch { /* falha do aviso não derruba o Detalhar */ }
            finally { _avisoLimiteAberto = false; }
        }

        /// <summary>Avisa que a seleção passou do que este computador processa por vez (teto, ver <see cref="LimiteVistas"/>).</summary>
        private void _AvisarLimiteBeta()
        {
            // Same choice as in ConfirmarTetoBeta, so the per-row gate and the final gate show the
            // same kind of notice.
            if (_CotaLimita()) { _AvisarCota(); return; }
            int limite = LimiteVistas;
            _AvisarBeta("O detalhamento está limitado a " + limite + " vistas por vez neste computador.\n\nDesmarque alguma vista para escolher outra, ou detalhe estas " + limite + " e repita para as demais.");
        }

        private void _AvisarBeta(string texto)
        {
            if (_avisoLimiteAberto) return;
            _avisoLimiteAberto = true;
            try { DialogHelper.Aviso("Limite de vistas", texto); }
            catch { /* falha do aviso não derruba o Detalhar */ }
            finally { _avisoLimiteAberto = false; }
        }

        /// <summary>CheckBox de LINHA com o GATE do limite: um clique que MARCA uma vista além do teto (<see cref="LimiteVistas"/>)
        /// desmarca de volta e avisa; desmarcar é sempre livre. Atualiza o contador a cada clique.</summary>
        private CheckBox _MakeCheckBoxLinha(bool initial)
        {
            CheckBox cb = _MakeCheckBox(initial);
            cb.Click += (s, e) =>
            {
                // The count is taken after the click has already checked this box, so it includes
                // the current row; exceeding the cap by one reverts only this box. Unchecking
                // never enters this branch.
                if (cb.IsChecked == true && _ContarVistasMarcadas() > LimiteVistas)
                {
                    cb.IsChecked = false;
                    _AvisarLimiteBeta();
                }
                // Runs on every click, including a reverted one, so the counter always reflects
                // the final state of the box.
                _AtualizarContadorVistas();
            };
            return cb;
        }

        /// <summary>Checkbox CUSTOM: caixa arredondada 15px com marca-check branca geométrica; linha toda clicável via template.</summary>
        internal static CheckBox _MakeCheckBox(bool initial)
        {
            // Colors are chosen at creation time; controls made before a theme change keep the old
            // theme's colors.
            bool escuro = ArtemisTheme.IsEscuro;
            string caixa = escuro ? "#1E2540" : "#FFFFFF";
            string borda = escuro ? "#3A4466" : "#B8C2D4";
            string fill = escuro ? "#8F65FF" : "#1E50A0";
            string hover = escuro ? "#8F65FF" : "#1E50A0";

            var cb = new CheckBox { IsChecked = initial, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) };
            string xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'>" +
                "<StackPanel Orientation='Horizontal'>" +
                "<Border x:Name='bd' Width='15' Height='15' CornerRadius='4' BorderThickness='1.4' " +
                "        Background='" + caixa + "' BorderBrush='" + borda + "' VerticalAlignment='Center'>" +
                "<Path x:Name='chk' Stroke='White' StrokeThickness='2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' " +
                "      Data='M1.5,4.4 L4,7.4 L8.8,1.6' Visibility='Collapsed' " +
                "      HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "</Border>" +
                "<ContentPresenter Margin='6,0,0,0' VerticalAlignment='Center'/>" +
                "</StackPanel>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsChecked' Value='True'>" +
                "<Setter TargetName='bd' Property='Background' Value='" + fill + "'/>" +
                "<Setter TargetName='bd' Property='BorderBrush' Value='" + fill + "'/>" +
                "<Setter TargetName='chk' Property='Visibility' Value='Visible'/>" +
                "</Trigger>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='bd' Property='BorderBrush' Value='" + hover + "'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>";
            // The template is parsed from a string on every call; the colors are spliced in as
            // literal values, so they must be valid XAML color strings.
            cb.Template = (ControlTemplate)XamlReader.Parse(xaml);
            return cb;
        }

        /// <summary>RadioButton CUSTOM: anel com ponto de accent quando escolhido, sem bolinha-padrão do sistema; linha clicável.</summary>
        private static RadioButton _MakeRadioButton(string group, string label, bool initial)
        {
            bool escuro = ArtemisTheme.IsEscuro;
            string caixa = escuro ? "#1E2540" : "#FFFFFF";
            string borda = escuro ? "#3A4466" : "#B8C2D4";
            string accent = escuro ? "#4BE5FF" : "#1E50A0";
            string hover = escuro ? "#4BE5FF" : "#1E50A0";

            var rb = new RadioButton { GroupName = group, IsChecked = initial, VerticalAlignment = VerticalAlignment.Center, Content = label, FontSize = 13, Foreground = ArtemisTheme.TextoCorpoBrush };
            string xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RadioButton'>" +
                "<StackPanel Orientation='Horizontal'>" +
                "<Grid Width='18' Height='18' VerticalAlignment='Center'>" +
                "<Ellipse x:Name='bd' Width='18' Height='18' StrokeThickness='1.5' " +
                "         Fill='" + caixa + "' Stroke='" + borda + "'/>" +
                "<Ellipse x:Name='dot' Width='8' Height='8' Fill='" + accent + "' Visibility='Collapsed'/>" +
                "</Grid>" +
                "<ContentPresenter Margin='8,0,0,0' VerticalAlignment='Center'/>" +
                "</StackPanel>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsChecked' Value='True'>" +
                "<Setter TargetName='bd' Property='Stroke' Value='" + accent + "'/>" +
                "<Setter TargetName='dot' Property='Visibility' Value='Visible'/>" +
                "</Trigger>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='bd' Property='Stroke' Value='" + hover + "'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>";
            rb.Template = (ControlTemplate)XamlReader.Parse(xaml);
            return rb;
        }

        /// <summary>Nível dos botões de ação: Primario = ação principal; Secundario = padrão; Ghost = sem chrome; Perigo = ação destrutiva.</summary>
        private enum _Btn { Primario, Secundario, Ghost, Perigo }

        /// <summary>Cria o botão de ação com estilo Artemis (hover + pressionado + desabilitado via ControlTemplate), conteúdo texto.
        /// Secundario = FundoSecaoSutil + borda 1px; Ghost = sem fundo nem borda; Primario = BotaoPrimario; Perigo = tokens de erro.</summary>
        private static Button _MakeBotao(_Btn nivel, string label)
        {
            string fundo, texto, borda;
            // Primary and danger buttons already have a strong fill, so their hover only dims
            // opacity instead of swapping to the nav background.
            bool ignoraDesabled = nivel == _Btn.Primario || nivel == _Btn.Perigo;
            switch (nivel)
            {
                case _Btn.Primario:   // borda do MESMO tom do fundo
                    fundo = ArtemisTheme.BotaoPrimarioHex;
                    texto = ArtemisTheme.TextoSobreAcentoHex;
                    borda = ArtemisTheme.BotaoPrimarioHex;
                    break;
                case _Btn.Perigo:     // tokens de status de erro
                    fundo = ArtemisTheme.StatusErroFundoHex;
                    texto = ArtemisTheme.StatusErroTextoHex;
                    borda = ArtemisTheme.StatusErroTextoHex;
                    break;
                case _Btn.Ghost:      // sem chrome; texto em accent no tema escuro
                    fundo = "Transparent";
                    texto = ArtemisTheme.IsEscuro ? ArtemisTheme.AccentHex : ArtemisTheme.BotaoPrimarioHex;
                    borda = "Transparent";
                    break;
                default:              // Secundario: superfície sutil + borda
                    fundo = ArtemisTheme.FundoSecaoSutilHex;
                    texto = ArtemisTheme.TextoCorpoHex;
                    borda = ArtemisTheme.BordaHex;
                    break;
            }

            var btn = new Button
            {
                Content = label,
                FontSize = 12,
                FontFamily = FONTE_UI,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(12, 5, 12, 5),
                BorderThickness = new Thickness(nivel == _Btn.Ghost ? 0 : 1), // Ghost sem borda; demais 1px
                Cursor = Cursors.Hand
            };

            string hoverTrigger = ignoraDesabled
                ? "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.86'/></Trigger>"
                : "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='" + ArtemisTheme.NavAtivoFundoHex + "'/>" +
                  "                    <Setter TargetName='bd' Property='BorderBrush' Value='" + ArtemisTheme.BotaoPrimarioHex + "'/></Trigger>";

            // Primario/Perigo: hover só reduz a opacidade; os demais trocam fundo e borda no hover.
            string xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Border x:Name='bd' Background='" + fundo + "' BorderBrush='" + borda + "' " +
                "        BorderThickness='{TemplateBinding BorderThickness}' " +
                "        CornerRadius='" + _Inv(8) + "' Padding='{TemplateBinding Padding}' " +
                "        TextElement.Foreground='" + texto + "' SnapsToDevicePixels='True'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
                "<ControlTemplate.Triggers>" +
                hoverTrigger +
                "<Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.76'/></Trigger>" +
                "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='0.42'/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>";
            btn.Template = (ControlTemplate)XamlReader.Parse(xaml);
            return btn;
        }

        /// <summary>Botão de lista com ÍCONE VETORIAL (Path) à esquerda do label; geometria inválida deixa só o label.</summary>
        private static Button _MakeBotaoIcone(_Btn nivel, string geometria, string label)
        {
            Button btn = _MakeBotaoLista(nivel, label);
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            try
            {
                // The icon copies the button's Foreground at creation; it is not bound, so later
                // changes to Foreground do not recolor it.
                var icone = new Path { Data = Geometry.Parse(geometria), Fill = btn.Foreground, Stretch = Stretch.Uniform, Width = 10, Height = 10, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(icone);
            }
            catch { /* geometria inválida: rotula sem ícone */ }
            // Content is replaced with a StackPanel, so the label text is set again here.
            stack.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            btn.Content = stack;
            return btn;
        }

        /// <summary>Botão de lista, compacto: mesma base de <see cref="_MakeBotao"/> com padding menor.</summary>
        private static Button _MakeBotaoLista(_Btn nivel, string label)
        {
            Button btn = _MakeBotao(nivel, label);
            // Overrides the base button's padding and font after creation; the template binds
            // Padding, so the change takes effect.
            btn.FontSize = 12.0;
            btn.Padding = new Thickness(10, 4, 10, 4);
            return btn;
        }

        /// <summary>Abre/fecha o painel recolhível da config da FONTE (<see cref="_painelFonteConfig"/>) e troca o ▾/▴ do botão que expande.</summary>
        private void _AlternarPainelFonte()
        {
            if (_painelFonteConfig == null) return;
            // Any state other than Visible counts as closed, so the first toggle from Collapsed or
            // Hidden opens the panel.
            bool aberto = _painelFonteConfig.Visibility != Visibility.Visible;
            _painelFonteConfig.Visibility = aberto ? Visibility.Visible : Visibility.Collapsed;
            if (_btnExpandirFonte != null) _btnExpandirFonte.Content = aberto ? "▴" : "▾";
        }

        /// <summary>Lê uma única vez o nível de processamento salvo e o aplica.</summary>
        internal void _InicializarNivelProcessamento()
        {
            // Guards against a second read overwriting a level the user or RelerNivelProcessamento
            // has already set.
            if (_nivelInicializado) return;
            _nivelInicializado = true;
            NivelProcessamento = _LerNivelSalvo();
        }

        /// <summary>Lê o nível de PROCESSAMENTO salvo (<see cref="UI_NIVEL_PROCESSAMENTO"/>), convertido em degrau e limitado.
        /// Ausente = 100.</summary>
        internal static int _LerNivelSalvo()
        {
            // The stored value is converted to a step and then clamped, so out-of-range saved
            // values still yield a valid step; a missing value uses 100.
            return Artemis.BackEnd.Detalhamento.NivelProcessamento.Clamp(Artemis.BackEnd.Detalhamento.NivelProcessamento.ParaDegrau(
                PreferenciasUI.LerInt(UI_NIVEL_PROCESSAMENTO, 100)));
        }

        /// <summary>Releitura ao VIVO do nível salvo. Antes de o slider existir: aplica o nível e espelha no painel;
        /// depois: põe o degrau no slider sem gravar (re-leitura não é escolha do usuário) e aplica via _AtualizarDesempenho.</summary>
        internal void RelerNivelProcessamento()
        {
            int degrau = _LerNivelSalvo();
            // Marks the initial read as done so a later _InicializarNivelProcessamento does not
            // overwrite the reread value.
            _nivelInicializado = true;          // releitura supre a leitura inicial
            if (_sliderDesempenho == null)
            {
                NivelProcessamento = degrau;
                _EspelharGlobalNoPainel();
                return;
            }
            // _relendoNivel tells the slider handler this change is not a user choice, so it is
            // not saved back; finally clears it even if setting the value throws.
            _relendoNivel = true;
            try { _sliderDesempenho.Value = degrau; }
            finally { _relendoNivel = false; }
            // Applied explicitly with saving off, since the slider handler skips the work while
            // _relendoNivel is set.
            _AtualizarDesempenho(degrau, false);
        }
    }
}
