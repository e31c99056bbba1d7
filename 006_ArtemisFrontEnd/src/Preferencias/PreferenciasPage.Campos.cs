using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using RevitDB = Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Preferencias
{
    public partial class PreferenciasPage : IParteRestauravel
    {
        /// <summary>
        /// Aplica o TEMPLATE da paleta ativa (claro ou escuro) a um TextBox da página.
        /// Motivo do template: o Padding do TextBox real corta as letras (overflow) e a borda/foco
        /// não acompanham a paleta, ambos por limitação do WPF; o template resolve pelo mesmo
        /// espelho XAML->objeto que já provamos em InteloManda (numtape) e Precos. Aplica uma vez,
        /// reutilizando a instância do campo entre regerações da página (a troca de template exige
        /// campo desacoplado do pai, daí o reuso em vez de recriar - GARANTIA do valor digitado).
        /// </summary>
        internal static void _EstilizarTexto(TextBox tb)
        {
            // The "estilizado" Tag marks a field whose template is already applied; a reused field
            // is not parsed again, and a field whose Tag holds another string still gets styled.
            if (tb == null || tb.Tag is string tag && tag == "estilizado")
                return;
            tb.Tag = "estilizado";

            var borda = ArtemisTheme.BordaHex;
            // These accent colours match the two Save button colours, so a focused or hovered
            // field uses the same blue as Save in each theme.
            var acento = ArtemisTheme.IsEscuro ? "#3B66E0" : "#164FB7";
            var fundo = ArtemisTheme.InputFundoHex;
            // Theme colours are put into the XAML text at build time, so a field styled under one
            // theme keeps those colours after a theme switch until a new field is built.
            var xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='TextBox'>" +
                "<Border x:Name='bd' Background='" + fundo + "' BorderBrush='" + borda +
                "'        BorderThickness='1' CornerRadius='8'>" +
                "  <ScrollViewer x:Name='PART_ContentHost'                VerticalAlignment='Center' Focusable='False'" +
                "                HorizontalScrollBarVisibility='Hidden'                VerticalScrollBarVisibility='Hidden'/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                "  <Trigger Property='IsMouseOver' Value='True'>" +
                "    <Setter TargetName='bd' Property='BorderBrush' Value='" + acento + "'/>" +
                "</Trigger>" +
                "  <Trigger Property='IsKeyboardFocusWithin' Value='True'>" +
                "    <Setter TargetName='bd' Property='BorderBrush' Value='" + acento + "'/>" +
                "</Trigger>" +
                "  <Trigger Property='IsEnabled' Value='False'>" +
                "    <Setter TargetName='bd' Property='Opacity' Value='0.55'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>";
            try
            {
                // A parse failure is swallowed: the field keeps the default template and the
                // border and background set by the caller.
                tb.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
                // O template carrega MinHeight/borda/fundo: zeram os do XAML do campo para a
                // aparência vir toda do template (mantém o Padding só como reserva mínima).
                tb.MinHeight = 34;
                // The template's own Border draws the frame, so the control's border and
                // background are cleared to avoid a second frame behind it.
                tb.BorderThickness = new Thickness(0);
                tb.Background = System.Windows.Media.Brushes.Transparent;
            }
            catch { }
        }

        private UIElement _Extrair(Action montar, int coluna = 1)
        {
            var tmp = new StackPanel();
            var alvo = _alvoAtual;
            // The field builders write into _Alvo, so the target is swapped to a scratch panel and
            // restored in finally, even if montar throws.
            _alvoAtual = tmp;
            try { montar(); }
            finally { _alvoAtual = alvo; }
            // When montar adds nothing, null is returned and the caller has to handle a missing
            // element.
            if (tmp.Children.Count == 0) return null;
            UIElement ret = null;
            // The first Grid wins because a field row is a Grid; when there is none, the first
            // child stands in for it.
            foreach (UIElement ch in tmp.Children) { if (ch is Grid) { ret = ch; break; } }
            if (ret == null) ret = tmp.Children[0];
            tmp.Children.Remove(ret);
            // Every child besides the one returned is moved to the real target in its original
            // order, so helper rows built by montar (hints, separators) still appear on the page.
            while (tmp.Children.Count > 0) { var c = tmp.Children[0]; tmp.Children.Remove(c); _Alvo.Children.Add(c); }
            // A negative column asks for the whole row rather than a single cell.
            if (coluna < 0) return ret; // um campo é uma linha horizontal inteira
            if (!(ret is Grid g)) return ret;
            foreach (UIElement e in g.Children)
                if (Grid.GetColumn(e) == coluna) { g.Children.Remove(e); return e; }
            return ret;
        }

        /// <summary>
        /// Conteúdo dos botões: ícone em contorno (Path) + texto ao lado.
        /// </summary>
        private static UIElement _ConteudoBotao(string geometria, string texto, Brush cor,
            Brush corTexto = null)
        {
            var linha = new Grid();
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icone = new Path
            {
                Data = Geometry.Parse(geometria),
                // Sem fundo, o ícone é só contorno.
                Stroke = cor, StrokeThickness = 1.8,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = null,
                Stretch = Stretch.None,
                Width = 22,
                Height = 22,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 0),
                SnapsToDevicePixels = true,
            };
            Grid.SetColumn(icone, 0);
            linha.Children.Add(icone);
            var txt = new TextBlock
            {
                Text = texto,
                VerticalAlignment = VerticalAlignment.Center,
                // Texto na cor própria do botão (parâmetro explícito; nulo = a do ícone).
                Foreground = corTexto ?? cor,
            };
            Grid.SetColumn(txt, 1);
            linha.Children.Add(txt);
            return linha;
        }

        private void _AddCampoComboTemplate(string chave, string label, string valorPadrao,
            string[] sugestoes)
        {
            _RegistrarChave(chave);
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
            ComboBox cmb;
            // Combos are cached per key, so text typed into the field survives a rebuild of the
            // page.
            if (!_comboFields.TryGetValue(chave, out cmb))
            {
                var valorSalvo = _valoresSalvos.ContainsKey(chave)
                    ? _valoresSalvos[chave] : valorPadrao;
                cmb = new ComboBox { IsEditable = true };
                cmb.FontSize = 11;
                cmb.Padding = new Thickness(8, 5, 8, 5);
                cmb.BorderBrush = ArtemisTheme.InputBordaBrush;
                cmb.BorderThickness = new Thickness(1);
                cmb.Background = ArtemisTheme.InputFundoBrush;
                cmb.Foreground = ArtemisTheme.InputTextoBrush;
                _PopularComboTemplate(cmb, sugestoes, valorSalvo);
                _comboFields[chave] = cmb;
            }
            else
            {
                // Reuso entre telas: devolve o combo ao pai atual (o pai antigo foi descartado).
                if (VisualTreeHelper.GetParent(cmb) is Panel pai) pai.Children.Remove(cmb);
                // cmb.Text is never null on a WPF ComboBox, so a reused combo always keeps its
                // current text, even empty, and the saved or default value is not reapplied.
                _PopularComboTemplate(cmb, sugestoes,
                    cmb.Text ?? (_valoresSalvos.ContainsKey(chave) ? _valoresSalvos[chave] : valorPadrao));
            }
            Grid.SetColumn(cmb, 1);
            grid.Children.Add(cmb);
            _Alvo.Children.Add(grid);
        }

        /// <summary>
        /// Popula o ComboBox com a lista fixa informada + o nome de todo modelo de
        /// vista (ViewTemplate) que existir no .rvt aberto, a cada montagem da tela:
        /// o usuário cria/apaga modelos entre as aberturas. O valor selecionado é
        /// sempre preservado e, se não estiver na lista, é adicionado a ela.
        /// </summary>
        private void _PopularComboTemplate(ComboBox cmb, string[] sugestoes,
            string valorSelecionado)
        {
            cmb.Items.Clear();
            // Duplicates are removed case-insensitively across the fixed list, the model's
            // templates and the selected value; the first spelling seen is the one kept.
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in sugestoes ?? new string[0])
                if (!string.IsNullOrEmpty(s) && vistos.Add(s)) cmb.Items.Add(s);
            foreach (var n in _ColetarNomesViewTemplates())
                if (vistos.Add(n)) cmb.Items.Add(n);
            if (!string.IsNullOrEmpty(valorSelecionado))
            {
                // A saved value that is neither suggested nor present in the model, such as a
                // template deleted since, is still offered so it is not lost.
                if (vistos.Add(valorSelecionado)) cmb.Items.Add(valorSelecionado);
                cmb.Text = valorSelecionado;
            }
        }

        private List<string> _ColetarNomesViewTemplates()
        {
            var nomes = new List<string>();
            // With no open document only the fixed suggestions are offered; a failure while
            // collecting keeps the names gathered so far.
            if (_doc == null) return nomes;
            try
            {
                foreach (RevitDB.View v in new RevitDB.FilteredElementCollector(_doc).OfClass(typeof(RevitDB.View)))
                {
                    // Templates are View elements flagged IsTemplate; unnamed ones are skipped
                    // because they cannot be chosen by name.
                    if (v != null && v.IsTemplate && !string.IsNullOrEmpty(v.Name))
                        nomes.Add(v.Name);
                }
            }
            catch { }
            // Ordem alfabética (coleta é por ElementId: a ordem seria a de criação no .rvt).
            nomes.Sort(StringComparer.OrdinalIgnoreCase);
            return nomes;
        }

        /// <summary>Ao receber o foco (inclusive o primeiro clique), seleciona o texto todo:
        /// padrão de campo editável - digitar já substitui, não insere no meio.</summary>
        internal static void _SelecionarAoFocar(TextBox tb)
        {
            if (tb == null) return;
            tb.GotKeyboardFocus += (s, e) => tb.SelectAll();
            // Without this, the first click places the caret after GotKeyboardFocus has run and
            // the selection is lost; taking focus and handling the click keeps the whole text
            // selected.
            tb.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // Once the field has focus, clicks pass through normally so the caret can be
                // placed inside the text.
                if (tb.IsKeyboardFocusWithin) return;
                tb.Focus();
                e.Handled = true;
            };
        }

        private void _AddCampoTexto(string chave, string label, string valorPadrao,
            bool rotuloCompartilhado = false)
        {
            _RegistrarChave(chave);
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            if (rotuloCompartilhado)
            {
                // Rótulo em grupo de tamanho compartilhado: todos os campos da página
                // começam na mesma coluna (alinhamento sem largura fixa).
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Auto,
                    SharedSizeGroup = ROTULO_GRUPO,
                    MinWidth = 60
                });
                // The shared-size scope is set on the target panel so every labelled row in that
                // panel aligns its first column; without it SharedSizeGroup has no effect.
                Grid.SetIsSharedSizeScope(_Alvo, true);
            }
            else
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11,
                // Corpo do campo: segue a paleta inteira (ArtemisTheme).
                Foreground = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = rotuloCompartilhado ? TextWrapping.NoWrap : TextWrapping.Wrap,
                Margin = rotuloCompartilhado ? new Thickness(0, 0, 12, 0) : new Thickness(0)
            });
            TextBox tb;
            // Text boxes are cached per key, so typed values survive a rebuild and the template is
            // applied only once.
            if (!_textFields.TryGetValue(chave, out tb))
            {
                var valorSalvo = _valoresSalvos.ContainsKey(chave) ? _valoresSalvos[chave] : valorPadrao;
                tb = new TextBox { Text = valorSalvo };
                tb.FontSize = 11.5;
                tb.Padding = new Thickness(14, 7, 14, 7);
                // Cor do campo = a da paleta inteira (ArtemisTheme).
                tb.BorderBrush = ArtemisTheme.InputBordaBrush;
                tb.BorderThickness = new Thickness(1);
                tb.Background = ArtemisTheme.InputFundoBrush;
                tb.Foreground = ArtemisTheme.InputTextoBrush;
                tb.CaretBrush = ArtemisTheme.InputTextoBrush;
                _EstilizarTexto(tb);
                _textFields[chave] = tb;
            }
            else
            {
                // Reuso entre telas: devolve o campo ao pai atual (o pai antigo foi descartado).
                if (VisualTreeHelper.GetParent(tb) is Panel pai) pai.Children.Remove(tb);
            }
            Grid.SetColumn(tb, 1);
            grid.Children.Add(tb);
            _Alvo.Children.Add(grid);
        }

        private void _AddBarraAcoes(Action onRestaurar, Action onSalvar)
        {
            // Clearing first means a page built with the flag off leaves no stale Restore button
            // from an earlier page.
            _btnRestaurarPendente = null;
            if (!RESTAURAR_NA_PAGINA)
                return;
            var btnRestaurar = _CriarBotaoRestaurar();
            btnRestaurar.Click += (s, e) => { if (onRestaurar != null) onRestaurar(); };
            // In read-only mode the button is still built and kept pending, but collapsed, so
            // defaults cannot be restored.
            if (SomenteLeitura) btnRestaurar.Visibility = Visibility.Collapsed;
            _btnRestaurarPendente = btnRestaurar;
        }

        /// <summary>Botão Salvar em azul destacado.</summary>
        private static Button _CriarBotaoSalvar()
        {
            // Cor fora da paleta do ribbon (identidade do Salvar):
            //   claro #164FB7; escuro #3B66E0.
            var corFundo = new SolidColorBrush(ArtemisTheme.IsEscuro
                ? Color.FromRgb(0x3B, 0x66, 0xE0) : Color.FromRgb(0x16, 0x4F, 0xB7));
            var btn = new Button
            {
                Content = _ConteudoBotao(
                    // Ícone de disquete: corpo + aba + placa interna, em coordenadas 0-24.
                    "M4,4 H14 L18,8 V18 H4 Z " +
                            " M7,4 V9 H14 V4 " +
                            " M7,18 V13 H15 V18",
                    "Salvar Preferências", Brushes.White),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(18, 9, 18, 9),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                Background = corFundo,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Effect = new DropShadowEffect
                {
                    // Sombra no tom #164FB7 do Salvar.
                    Color = Color.FromRgb(0x16, 0x4F, 0xB7),
                    BlurRadius = 8, ShadowDepth = 2, Direction = 270, Opacity = 0.22
                }
            };
            // Template arredondado simples.
            var templateSalvar = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                   xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
    <Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='8'
            Padding='{TemplateBinding Padding}'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border>
    <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'>
            <Setter TargetName='bd' Property='Opacity' Value='0.88'/>
        </Trigger>
        <Trigger Property='IsPressed' Value='True'>
            <Setter TargetName='bd' Property='Opacity' Value='0.72'/>
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>");
            btn.Template = templateSalvar;
            return btn;
        }

        /// <summary>Botão Restaurar Padrões, no estilo de contorno.</summary>
        private static Button _CriarBotaoRestaurar()
        {
            return _CriarBotaoContorno(ICONE_RESTAURAR, "Restaurar Padrões");
        }

        /// <summary>Botão de contorno (borda fina, fundo do card, cores do tema) com ícone e
        /// texto parametrizados.</summary>
        private static Button _CriarBotaoContorno(string icone, string texto)
        {
            // Cores fora da paleta do ribbon:
            // texto claro #1F2A44 / escuro #E8EAF2; ícone claro #164FB7 / escuro #50A0E6;
            // borda clara #DDE3EE / escura #3A4052.
            var corClara = ArtemisTheme.IsEscuro ? Color.FromRgb(0xE8, 0xEA, 0xF2) : Color.FromRgb(0x1F, 0x2A, 0x44);
            var corAzul = ArtemisTheme.IsEscuro ? Color.FromRgb(0x50, 0xA0, 0xE6) : Color.FromRgb(0x16, 0x4F, 0xB7);
            var corBorda = ArtemisTheme.IsEscuro ? Color.FromRgb(0x3A, 0x40, 0x52) : Color.FromRgb(0xDD, 0xE3, 0xEE);
            var btn = new Button
            {
                Content = _ConteudoBotao(icone, texto, new SolidColorBrush(corAzul),
                    new SolidColorBrush(corClara)),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(16, 9, 16, 9),
                Cursor = Cursors.Hand,
                Background = ArtemisTheme.FundoCardBrush,
                Foreground = new SolidColorBrush(corClara),
                BorderBrush = new SolidColorBrush(corBorda),
                BorderThickness = new Thickness(1)
            };
            // The hover colours are ARGB with a low alpha, so the card background shows through as
            // a faint blue tint.
            var hoverBg = ArtemisTheme.IsEscuro ? "#221464BE" : "#206B4FA0";
            var templateContorno = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                   xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>
    <Border x:Name='bd' Background='{TemplateBinding Background}'
            BorderBrush='{TemplateBinding BorderBrush}'
            BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8'
            Padding='{TemplateBinding Padding}'>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Border>
    <ControlTemplate.Triggers>
        <Trigger Property='IsMouseOver' Value='True'>
            <Setter TargetName='bd' Property='Background' Value='" + hoverBg + @"'/>
        </Trigger>
        <Trigger Property='IsPressed' Value='True'>
            <Setter TargetName='bd' Property='Opacity' Value='0.72'/>
        </Trigger>
    </ControlTemplate.Triggers>
</ControlTemplate>");
            btn.Template = templateContorno;
            return btn;
        }

        private void _MostrarToast(string mensagem)
        {
            var toast = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x7A, 0x3A)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = "✔  " + mensagem,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White
                }
            };
            // Inserted at index 0 so the message appears above the page content; several toasts
            // can stack, and each one removes only itself.
            _conteudoArea.Children.Insert(0, toast);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Stopping the timer makes the removal run once; without Stop it would fire every two
            // seconds for the lifetime of the timer.
            timer.Tick += (s, e) => { timer.Stop(); _conteudoArea.Children.Remove(toast); };
            timer.Start();
        }

        private void _AddToggle(string chave, string label, string descricao, bool isChecked)
        {
            _RegistrarChave(chave);
            CheckBox chk;
            if (!_toggleFields.TryGetValue(chave, out chk))
            {
                // Preservar valor salvo
                var valorSalvo = _valoresSalvos.ContainsKey(chave)
                    ? _valoresSalvos[chave] == "1" : isChecked;
                // The CheckBox holds the state and stays hidden; the card and switch are its
                // visible face.
                chk = new CheckBox { IsChecked = valorSalvo, Visibility = Visibility.Collapsed };
                _toggleFields[chave] = chk;
            }
            else
            {
                // Reuso entre telas: devolve o CheckBox ao pai atual (o Border antigo
                // foi descartado) e regenera o card de toggle só com ele.
                var paiChk = VisualTreeHelper.GetParent(chk) as Panel;
                if (paiChk != null) paiChk.Children.Remove(chk);
                // After removal from a Panel the parent is looked up again; a CheckBox that was
                // the child of a Border is freed by clearing that Border.
                var paiBorda = VisualTreeHelper.GetParent(chk) as Border;
                if (paiBorda != null) paiBorda.Child = null;
            }
            // Em vez de CheckBox normal, criar um toggle switch customizado
            _AddCardToggle(label, descricao, chk);
        }

        private void _AddCardToggle(string label, string descricao, CheckBox chk)
        {
            // Card clicável que envolve o texto e o toggle
            var card = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });

            // Panel de texto (esquerda)
            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            info.Children.Add(new TextBlock
            {
                Text = descricao,
                FontSize = 9,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(info, 0);
            grid.Children.Add(info);

            // Toggle switch (direita)
            var toggle = ToggleSwitchHelper.BuildToggleSwitch(chk);
            Grid.SetColumn(toggle, 1);
            grid.Children.Add(toggle);

            card.Child = grid;

            // Sincronizar visual do card com o CheckBox
            var captChk = chk;
            var captCard = card;
            ToggleSwitchHelper.AtualizarVisualCardToggle(captCard, captChk.IsChecked == true);
            // The handlers are attached on every rebuild of a reused CheckBox, so earlier cards
            // keep being updated along with the new one.
            captChk.Checked += (s, e) => ToggleSwitchHelper.AtualizarVisualCardToggle(captCard, true);
            captChk.Unchecked += (s, e) => ToggleSwitchHelper.AtualizarVisualCardToggle(captCard, false);

            // Clique no card alterna o CheckBox
            card.MouseLeftButtonDown += (s, e) =>
            {
                // A null (indeterminate) state counts as off, so the first click turns it on.
                captChk.IsChecked = !(captChk.IsChecked == true);
                // The click is marked handled so that it toggles only once and does not bubble up
                // to containers.
                e.Handled = true;
            };

            _Alvo.Children.Add(card);
            // The hidden CheckBox is added to the panel after its card so it stays in the visual
            // tree and can be detached on reuse.
            _Alvo.Children.Add(chk);
        }
    }
}
