using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.IO;
using Artemis.FrontEnd.Shared;
using ExportarPranchas;
using Artemis.Acesso;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    /// <summary>
    /// Janela moderna do Exportar Pranchas (tema claro ou escuro).
    /// </summary>
    public partial class ExportarPranchasModerna : Window
    {
        // Linha-tipo individual (uma por prancha): borda do card, fundo, hachura
        // diagonal sutil de fundo (ativa no hover), checkbox à esquerda e rótulo
        // logo depois. Cartão INTEIRO clicável: alterna o checkbox em qualquer ponto,
        // exceto em cima do próprio checkbox (que já faz o toggle e não pula pro pai,
        // pra não duplicar). `recuo` desloca a linha da esquerda (0 = lista plana;
        // >0 = linhas aninhadas dentro do grupo).
        internal static FrameworkElement LinhaPrancha(string rotulo, bool marcada, double recuo, Action<bool> aoMudar)
        {
            var row = new Border
            {
                Background = _BgCard(),
                BorderBrush = _Borda(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(recuo, 0, 0, 4),
                Cursor = Cursors.Hand
            };

            var grid = new Grid();

            // Hatch layer sits under the content and has hit testing off, so clicks go through it
            // to the row handlers. It starts hidden and only shows on hover.
            var hachura = new Border
            {
                Background = _HatchSutil(),
                CornerRadius = new CornerRadius(6),
                Opacity = 0,
                IsHitTestVisible = false
            };
            grid.Children.Add(hachura);

            var stk = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(10, 8, 10, 8)
            };

            var chk = new CheckBox
            {
                IsChecked = marcada,
                Style = _StyleCheckBoxModerno(),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // aoMudar runs on every state change, whether it comes from the checkbox itself or
            // from the card click handler below. A null callback is ignored.
            chk.Checked += (s, e) => aoMudar?.Invoke(true);
            chk.Unchecked += (s, e) => aoMudar?.Invoke(false);
            stk.Children.Add(chk);

            var tbRotulo = new TextBlock
            {
                Text = rotulo ?? "",
                Foreground = _Texto(),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 380
            };
            stk.Children.Add(tbRotulo);

            grid.Children.Add(stk);

            // MaxWidth recalculado a cada resize externo: o rótulo reserva o
            // espaço do checkbox e das margens internas. Só roda quando
            // recuo > 0 (lista aninhada em grupo). Desconta 3px da largura
            // disponível para que o rótulo não vaze pra fora do card. (18/05/2026)
            if (recuo > 0)
            {
                row.SizeChanged += (s, e) =>
                {
                    // Clamp entre 40 e 380 preserva o limite histórico em telas amplas
                    // (quando o card é bem mais largo, o MaxWidth fica em 380 — mesmo comportamento
                    // de antes); em telas estreitas, recalcula em vez de travar o MaxWidth em 380
                    // e empurrar o rótulo pra fora do card. (20/05/2026)
                    double disponivel = e.NewSize.Width - 1.5 - 1.5 - stk.Margin.Left - stk.Margin.Right - chk.DesiredSize.Width;
                    // Clamp to 40..380 so wide cards keep the 380 cap and narrow cards shrink the
                    // label instead of pushing it past the card edge. The label never goes under
                    // 40, even when the card is narrower than that.
                    double recalc = Math.Max(40.0, Math.Min(380.0, disponivel));
                    // Only writes MaxWidth when it moves by more than half a pixel, so small size
                    // jitter does not force another layout pass for each row.
                    if (Math.Abs(tbRotulo.MaxWidth - recalc) > 0.5)
                        tbRotulo.MaxWidth = recalc;
                };
            }

            row.Child = grid;

            // Holds the resting brush so MouseLeave can put it back after the hover colour
            // replaces it.
            var bordaOriginal = row.BorderBrush;
            row.MouseEnter += (s, e) =>
            {
                hachura.Opacity = 1;
                row.BorderBrush = _AzulPrim();
                // The 1.5 border in hover is the same 1.5 per side that the SizeChanged width sum
                // takes off, so the label still fits while hovered.
                row.BorderThickness = new Thickness(1.5);
            };
            row.MouseLeave += (s, e) =>
            {
                hachura.Opacity = 0;
                row.BorderBrush = bordaOriginal;
                row.BorderThickness = new Thickness(1);
            };

            // Clique em qualquer parte do cartão alterna o checkbox, exceto quando o
            // clique nasceu em cima do próprio checkbox (que já faz o toggle e não pode
            // deixar o evento pular pro pai, senão alternaria em dobro). Assim o rótulo
           // também conta como clique no item, não só o quadradinho. (22/05/2026)
            row.MouseLeftButtonUp += (s, e) =>
            {
                // A click that lands on the checkbox has already toggled it. Toggling again here
                // would cancel it out, so only clicks on the rest of the card reach the next line.
                if (e.OriginalSource is CheckBox) return;
                // A null (indeterminate) state counts as not ticked, so the first click on the
                // card sets it to true. Setting IsChecked raises Checked/Unchecked, which is how
                // aoMudar hears about card clicks.
                chk.IsChecked = chk.IsChecked != true;
            };

            return row;
        }

        // Textura de hachura diagonal sutil: traço de 45 graus em viewport de 6px,
        // repetido. Fica leve e semitransparente no fundo de cada linha-tipo. Em
        // hover a opacidade da hachura passa de 0 para 1. Cacheada por tema.
        private static DrawingBrush _HatchSutil()
        {
            // The cache is only reused while the theme matches the one it was built for. A theme
            // switch rebuilds the brush on the next call.
            if (_HatchSutilCache != null && _HatchSutilTema == ArtemisTheme.IsEscuro)
                return _HatchSutilCache;

            byte alpha = ArtemisTheme.IsEscuro ? (byte)24 : (byte)20;
            Color hc = ArtemisTheme.IsEscuro
                ? Color.FromArgb(alpha, 255, 255, 255)
                : Color.FromArgb(alpha, 59, 130, 246);

            var dg = new DrawingGroup();
            var pen = new Pen(new SolidColorBrush(hc), 0.6)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            // A single diagonal from the bottom-left to the top-right corner of a 6x6 tile. With
            // Absolute units, Tile mode and no stretch, it repeats as continuous 45-degree stripes
            // 6 px apart.
            var geom = Geometry.Parse("M 0,6 L 6,0");
            var gd = new GeometryDrawing { Pen = pen, Geometry = geom };
            dg.Children.Add(gd);

            var brush = new DrawingBrush
            {
                Drawing = dg,
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 6, 6),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None
            };
            // Frozen so one cached instance can be shared by every row without being changed
            // through any of them.
            brush.Freeze();
            _HatchSutilCache = brush;
            _HatchSutilTema = ArtemisTheme.IsEscuro;
            return brush;
        }

        #region Headers de card

        // Lê a contagem real de pranchas marcadas; segue pintando o contador
        // do header chip e o caption "N de X selecionada(s)" do rodapé.
        private void _AtualizarContadores()
        {
            // Counts from _items every time instead of keeping a running total, so both labels
            // always match the real selection.
            int n = _items.Count(i => i.IsSelected);
            _lblContadorChip.Text = n + " selecionadas";
            _lblContadorBaixo.Text = n + " de " + _items.Count + " selecionada(s)";
        }

        #endregion

        #region Card 2: Configuração

        private FrameworkElement _BuildCardConfig()
        {
            var root = new Grid();
            // Star row for the settings card, so it takes the space left and scrolls inside. The
            // naming card below keeps its own height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // === Card superior: Formato + pasta + opções ===
            var topCard = new Border
            {
                Background = _BgCard(),
                CornerRadius = new CornerRadius(12),
                BorderBrush = _Borda(),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 16, 18, 16),
                // Margin inferior 12 separa o card de configurações do card de
                // nomenclatura abaixo. (19/05/2026)
                Margin = new Thickness(0, 0, 0, 12)
            };
            Grid.SetRow(topCard, 0);
            root.Children.Add(topCard);

            var topStk = new StackPanel();

            // Linha 1: Formato de Exportação (PDF + DWG juntos)
            var rowFormato = new StackPanel { Orientation = Orientation.Horizontal };
            // Card compacto: Formato de Exportação comeca colado em cima, sem gap no topo.
            // (29/04/2026)
            var tituloFormato = _TituloCardComIcone("Formato de Exportação", _IcFormato());
            tituloFormato.Margin = new Thickness(0, 0, 0, 10);
            topStk.Children.Add(tituloFormato);
            _chkPdf = new CheckBox { Content = "Exportar PDF", IsChecked = true, Style = _StyleCheckBoxModerno(), FontSize = 12, Margin = new Thickness(0, 0, 24, 0), VerticalAlignment = VerticalAlignment.Center };
            _chkDwg = new CheckBox { Content = "Exportar DWG", IsChecked = false, Style = _StyleCheckBoxModerno(), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            rowFormato.Children.Add(_chkPdf);
            rowFormato.Children.Add(_chkDwg);
            topStk.Children.Add(rowFormato);

            // === Bloco de opções de pasta dedicadas ===
            _bdOpcoesPastas = _BuildBlocoOpcoesPastas();
            // Starts collapsed. Showing and hiding it follows the PDF/DWG ticks through
            // _AtualizarSecaoPastasPorModo.
            _bdOpcoesPastas.Visibility = Visibility.Collapsed;
            topStk.Children.Add(_bdOpcoesPastas);

            _lblPastaPrincipal = new TextBlock { Text = "Pasta de Destino (PDF):", Foreground = _Texto(), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 8) };
            topStk.Children.Add(_lblPastaPrincipal);
            // One shared handler for all four PDF/DWG tick events, so the folder section is
            // rebuilt from both formats' state whatever changed.
            Action atualizarSecaoPastas = _AtualizarSecaoPastasPorModo;

           _chkPdf.Checked += (s, e) => atualizarSecaoPastas();
            _chkPdf.Unchecked += (s, e) => atualizarSecaoPastas();
            _chkDwg.Checked += (s, e) => atualizarSecaoPastas();
            _chkDwg.Unchecked += (s, e) => atualizarSecaoPastas();

            // Caixa de pasta (fica grande e clicável; ao clicar abre o seletor de pasta)
            var wrapPasta = new Border
            {
                Background = _BgCard(),
                BorderBrush = _BordaForte(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Cursor = Cursors.Hand
            };
            var pastaGrid = new Grid();
            pastaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pastaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var icFolder = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 1,3 L 7,3 L 9,5 L 15,5 L 15,12 L 1,12 Z"),
                Stroke = _TextoDica(),
                StrokeThickness = 1.4,
                Fill = Brushes.Transparent,
                Width = 16, Height = 13,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icFolder, 0);
            pastaGrid.Children.Add(icFolder);

            // Read-only and not hit-testable, so clicks go to wrapPasta, which opens the folder
            // picker. The path can only be set through that picker.
            _txtPasta = new TextBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = _Texto(),
                FontSize = 11.5,
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = "",
                IsReadOnly = true,
                IsHitTestVisible = false,
                Focusable = false,
                Cursor = Cursors.Hand
            };
            var pastaPh = new TextBlock { Text = "Selecione a pasta de destino...", Foreground = _TextoDica(), FontSize = 11.5, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center };
            var pastaField = new Grid();
            pastaField.Children.Add(_txtPasta);
            pastaField.Children.Add(pastaPh);
            // The whole field ignores hits so a click anywhere in the box reaches the wrapPasta
            // handler.
            pastaField.IsHitTestVisible = false;
            // The placeholder shows only while the path is empty. It does not run until the text
            // first changes, which is why the placeholder starts visible.
            _txtPasta.TextChanged += (s, e) => pastaPh.Visibility = string.IsNullOrEmpty(_txtPasta.Text) ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetColumn(pastaField, 1);
            pastaGrid.Children.Add(pastaField);
            wrapPasta.Child = pastaGrid;
            wrapPasta.MouseLeftButtonUp += (s, e) => _EscolherPasta();
            topStk.Children.Add(wrapPasta);

            _bdLinhaDwg = _BuildLinhaPastaDwg();
            _bdLinhaDwg.Visibility = Visibility.Collapsed;
            topStk.Children.Add(_bdLinhaDwg);

            // Botao interno (invisivel, fora da arvore visual) ligado ao seletor da pasta do DWG.
            var btnPastaDwg = new Button
            {
                Visibility = Visibility.Collapsed,
                Width = 0, Height = 0,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                    "<Border Background='{TemplateBinding Background}' " +
                    "BorderBrush='{TemplateBinding BorderBrush}' " +
                    "BorderThickness='{TemplateBinding BorderThickness}' " +
                    "CornerRadius='8'>" +
                    "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                    "</Border></ControlTemplate>")
            };
            // The button is collapsed and is never added to a panel, so this handler only runs if
            // Click is raised on it from code.
            btnPastaDwg.Click += (s, e) => _EscolherPastaDwg();

          // Checkbox "Gerar PDFs Separados" + icone de ajuda: StackPanel horizontal
            // com CheckBox + BuildInfoIcon. Margin Top 14 pra respirar dentro do
            // topCard. (14/05/2026)
            var rowSeparacaoPdf = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
            _chkSeparados = new CheckBox { Content = "Gerar PDFs separados (um arquivo por prancha)", IsChecked = true, Style = _StyleCheckBoxModerno(), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            rowSeparacaoPdf.Children.Add(_chkSeparados);
            rowSeparacaoPdf.Children.Add(_BuildInfoIcon("Quando marcado, gera um PDF para cada prancha em vez de um unico PDF combinado."));
            topStk.Children.Add(rowSeparacaoPdf);
            // Each change writes straight to the saved settings. When _cfgEP is null the checkbox
            // still changes, but nothing is saved.
            _chkSeparados.Checked += (s, e) => { if (_cfgEP != null) { _cfgEP.PdfSeparado = true; _cfgEP.Salvar(); } };
            _chkSeparados.Unchecked += (s, e) => { if (_cfgEP != null) { _cfgEP.PdfSeparado = false; _cfgEP.Salvar(); } };

            // DWG único: toggle + ícone de ajuda em linha. "Marcado" = junta tudo num
            // arquivo só (uma folha por prancha); "desmarcado" = um .dwg por prancha.
            _rowDwgUnico = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            // Desmarcado é o padrão; o valor inicial vem da configuração salva e uma
            // falha na leitura mantém desmarcado.
            bool dwgUnicoInicial = false;
            // Any failure reading the saved value is ignored and leaves the box unticked. A null
            // _cfgEP also ends up here, because the call throws.
            try { dwgUnicoInicial = _cfgEP.DwgArquivoUnicoInicial(); }
            catch { }
            _chkDwgUnico = new CheckBox { Content = "Gerar DWG único (uma folha por prancha)", IsChecked = dwgUnicoInicial, Style = _StyleCheckBoxModerno(), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            _rowDwgUnico.Children.Add(_chkDwgUnico);
            _rowDwgUnico.Children.Add(_BuildInfoIcon("Junta TODAS as pranchas selecionadas num só arquivo .dwg, com uma folha (layout) por prancha, na ordem da lista. Só o arquivo único fica na pasta de destino (as imagens continuam em Imagens). O nome vem da Nomenclatura, como o PDF combinado. Não precisa do AutoCAD; se ele estiver instalado, é usado quando a junção sem ele não dá conta. Se o arquivo único não puder ser gerado, saem os DWGs por prancha, como com a opção desmarcada, e o motivo aparece no fim."));
            // Visível só com DWG marcado.
            _rowDwgUnico.Visibility = (_chkDwg.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed;
            topStk.Children.Add(_rowDwgUnico);
            // Like the PDF option: each change is saved at once, and nothing is saved when _cfgEP
            // is null.
            _chkDwgUnico.Checked += (s, e) => { if (_cfgEP != null) { _cfgEP.DwgArquivoUnico = true; _cfgEP.Salvar(); } };
            _chkDwgUnico.Unchecked += (s, e) => { if (_cfgEP != null) { _cfgEP.DwgArquivoUnico = false; _cfgEP.Salvar(); } };

            // The settings stack sits in a scroll viewer because showing the DWG rows can make it
            // taller than the star row.
            var scrollTop = _CriarScrollModerno();
            scrollTop.Content = topStk;
            topCard.Child = scrollTop;

            // === Card inferior: Nomenclatura dos Arquivos ===
            var bottomCard = new Border
            {
                Background = _BgCard(),
                CornerRadius = new CornerRadius(12),
                BorderBrush = _Borda(),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 22, 18, 22),
                MinHeight = 140
            };
            // Conteudo vertical no MEIO: titulo + linha do padrao ficam visualmente
            // centralizados no card alto, em vez de empilhados do topo. (19/05/2026)
            var stkNomenclatura = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            // Título Nomenclatura
            var tituloNomenclatura = _TituloCardComIcone("Nomenclatura dos Arquivos", _IcNomenclatura(), "Clique em \"Construir Padrão\" para editar.");
            tituloNomenclatura.Margin = new Thickness(0, 0, 0, 10);
            stkNomenclatura.Children.Add(tituloNomenclatura);

            // Linha fixa: Padrão (TextBox read-only) + botão "Construir Padrão" (não-gradiente)
            var rowPadrao = new Grid();
            rowPadrao.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowPadrao.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var patternWrap = new Border
            {
                Background = _BgCard(),
                BorderBrush = _BordaForte(),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 4, 10, 4),
                ClipToBounds = true  // Containment: card da nomenclatura nunca vaza (a caixa era mais larga que ele)
            };

            // Padrão personalizado: caixa transparente de 1 linha. Sem quebra; o
            // ScrollViewer recebe scroll horizontal via ScrollWheelHelper.HabilitarScrollHorizontal
            // (mouse wheel + trackpad H-wheel), em vez de crescer verticalmente e empurrar o
            // botão "Construir Padrão" pra baixo. (19/05/2026)
            var scrollPattern = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 2, 0, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            // Read-only and not hit-testable, so the pattern can only change through the editor.
            // Clicks fall through to patternWrap, which opens it.
            _txtPattern = new TextBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = _Texto(),
                FontSize = 11.5,
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = "{numero} - {nome_folha}",
                IsReadOnly = true,
                IsHitTestVisible = false,
                Focusable = false,
                Cursor = Cursors.Hand,
                TextWrapping = TextWrapping.NoWrap,
                FontFamily = new FontFamily("Consolas, Courier New, Segoe UI"),
                Padding = new Thickness(0, 0, 0, 0)
            };
            // The tooltip keeps the full pattern readable when horizontal scroll hides part of it.
            _txtPattern.TextChanged += (s, e) =>
            {
                // Tooltip do wrap mostra o valor INTEIRO (mesmo da caixa). O scroll
                // horizontal deixa parte do texto fora de vista; o tooltip
                // garante sempre a leitura completa, com ou sem scroll.
                System.Windows.Controls.ToolTipService.SetToolTip(
                    patternWrap, _txtPattern.Text);
            };
            // Sets the tooltip for the starting text, because TextChanged has not fired for it
            // yet.
            System.Windows.Controls.ToolTipService.SetToolTip(patternWrap, _txtPattern.Text);

            // ScrollViewer hospeda a TextBox para permitir scroll horizontal quando o
            // conteudo passa da largura disponivel. (19/05/2026)
            scrollPattern.Content = _txtPattern;
            // With vertical scroll disabled and no wrapping, a long pattern scrolls sideways
            // instead of growing the row and pushing the button down.
            Artemis.FrontEnd.Shared.ScrollWheelHelper.HabilitarScrollHorizontal(scrollPattern);

            patternWrap.Cursor = Cursors.Hand;
            patternWrap.Child = scrollPattern;

            Grid.SetColumn(patternWrap, 0);
            rowPadrao.Children.Add(patternWrap);

            var btnAbrirConstr = new Button
            {
                Content = "Construir Padrão",
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(8, 0, 0, 0),
                Background = _BgCard(),
                BorderBrush = _BordaForte(),
                BorderThickness = new Thickness(1),
                Foreground = _Texto(),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            // Template proprio com Border.Background = TemplateBinding pra ficar com o fundo do
            // card, CornerRadius 8 arredondado casando com a caixa; hover troca o stroke via
            // Trigger MouseOver. (19/05/2026)
            btnAbrirConstr.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Border x:Name='b' Background='{TemplateBinding Background}' " +
                "BorderBrush='{TemplateBinding BorderBrush}' " +
                "BorderThickness='{TemplateBinding BorderThickness}' " +
                "CornerRadius='8' Padding='{TemplateBinding Padding}'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#7355C8'/></Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>");

            Action abrirConstrutor = _AbrirConstrutor;

       btnAbrirConstr.Click += (s, e) => abrirConstrutor();
            // Clique na caixa: mesma acao do botao "Construir Padrao" (abre o editor).
            // (29/04/2026)
            patternWrap.MouseLeftButtonUp += (s, e) => abrirConstrutor();
            Grid.SetColumn(btnAbrirConstr, 1);
            rowPadrao.Children.Add(btnAbrirConstr);

            stkNomenclatura.Children.Add(rowPadrao);
            bottomCard.Child = stkNomenclatura;

            Grid.SetRow(bottomCard, 1);
            root.Children.Add(bottomCard);

            return root;
        }

        #endregion
    }
}
