/*
 * Builds the code-made WPF layout of the sheet-export window: a body grid with a narrow sidebar, a
 * title header, three cards side by side, a hidden advanced-settings card placed over the same
 * cells, and a footer with the cancel and export buttons. _BuildCorpo is the entry point. It calls
 * the header, card and footer builders and places each result by row and column. It also stores
 * the cards in fields so they can be reached after the build. Several builders assign controls
 * (checkboxes, combos, the help and export buttons) to window fields while creating them, so those
 * fields stay null until the build has run. Colors come from palette helpers such as _Texto,
 * _Borda and _AzulPrim, and the logo loader falls back from the shared icon to image files on
 * disk.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Serialization;
using System.Windows.Media.Animation;
using System.Windows.Documents;
using System.Runtime.Serialization.Json;
using Artemis.FrontEnd.Shared;
using Artemis.Core;
using System.Collections.Concurrent;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    public partial class ExportarPranchasModerna : Window
    {
        // ====================================================================
        // Layout shell + helpers (paleta minimalista produtividade)
        // ====================================================================

        private static BitmapImage _CarregarLogo()
        {
            // The shared icon is tried first. If reading it throws, or it is not a BitmapImage,
            // the method falls through to the file candidates instead of failing.
            try
            {
                if (Artemis.FrontEnd.Shared.LogoArtemis.Icone is BitmapImage bmp0) return bmp0;
            }
            catch { }
            // Candidates are tried in array order: a fixed absolute path first, then an image
            // folder next to the running assembly. The ?? "" keeps Path.Combine from receiving
            // null when the assembly directory can't be resolved.
            var candidatos = new[]
            {
                @"W:\Meu Drive\Artemis\Artemis\Imagens\00. Logotipo\Icon1.png",
                System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "",
                    @"Imagens\00. Logotipo\IconLightBlue.png"),
            };
            foreach (var p in candidatos)
            {
                try
                {
                    // Empty or missing paths are skipped silently. Any exception while decoding
                    // one candidate is swallowed by the catch, so a bad file just moves the loop
                    // on to the next candidate.
                    if (string.IsNullOrEmpty(p) || !File.Exists(p)) continue;
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the file is not held open
                    // afterwards. Freeze makes the bitmap immutable, which lets it be shared
                    // across threads and elements.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(p, UriKind.Absolute);
                    bmp.EndInit(); bmp.Freeze();
                    return bmp;
                }
                catch { }
            }
            // Reached only when the shared icon and every candidate file failed, so callers must
            // be ready for a null image.
            return null;
        }

        /// <summary>
        /// Builds a card heading: an 18x18 outlined icon, then a column holding the title and an
        /// optional smaller hint line that wraps.
        /// </summary>
        private FrameworkElement _TituloCardComIcone(string titulo, System.Windows.Media.Geometry icone,
            string subtitulo = null)
        {
            var azul = _AzulPrim();
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Stretch.Uniform scales the geometry's own coordinates to fit the 18x18 box while
            // keeping its aspect ratio. A transparent Fill with a rounded stroke draws the icon as
            // an outline only.
            var iconP = new System.Windows.Shapes.Path
            {
                Data = icone, Stroke = azul, StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, Fill = System.Windows.Media.Brushes.Transparent,
                Width = 18, Height = 18, Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            };
            sp.Children.Add(iconP);
            var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(new TextBlock
            {
                Text = titulo, Foreground = _Texto(), FontSize = 14,
                FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
            });
            // Both null and "" skip the subtitle, leaving the title alone and vertically centered
            // beside the icon.
            if (!string.IsNullOrEmpty(subtitulo))
                col.Children.Add(new TextBlock
                {
                    Text = subtitulo, Foreground = _TextoDica(), FontSize = 11,
                    Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap
                });
            sp.Children.Add(col);
            return sp;
        }

        /// <summary>
        /// Each icon helper parses its path markup on every call and returns a new Geometry each
        /// time, so no instance is shared between headings.
        /// </summary>
        private static System.Windows.Media.Geometry _IcSheets() => System.Windows.Media.Geometry.Parse(
            "M 7,3 L 13,3 M 7,4 L 13,4 M 5,3 L 5,17 L 15,17 L 15,3 Z M 8,8 L 12,8 M 8,11 L 12,11 M 8,14 L 11,14");

        private static System.Windows.Media.Geometry _IcFormato() => System.Windows.Media.Geometry.Parse(
            "M 5,3 L 12,3 L 16,7 L 16,17 L 5,17 Z M 12,3 L 12,7 L 16,7 M 8,11 L 13,11 M 8,14 L 11,14");

        private static System.Windows.Media.Geometry _IcNomenclatura() => System.Windows.Media.Geometry.Parse(
            "M 4,5 L 16,5 M 10,5 L 10,16");

        private static System.Windows.Media.Geometry _IcEye() => System.Windows.Media.Geometry.Parse(
            "M 2,10 C 5,5 15,5 18,10 C 15,15 5,15 2,10 Z M 10,7.5 A 2.5,2.5 0 1 0 10,12.5 A 2.5,2.5 0 1 0 10,7.5 Z");
        /// <summary>
        /// Title header placed by _BuildCorpo. The title and subtitle sit in a star column that
        /// takes the leftover width, and three Auto columns follow for the help, minimize and close
        /// buttons. Because the star column absorbs the extra space, the buttons are pushed to the
        /// right edge.
        /// </summary>
        private Border _BuildHeaderTitulo()
        {
            var header = new Border
            {
                Padding = new Thickness(24, 18, 14, 8)
            };
            // Grid: [titulo+sub (stretch)] [ajuda] [min] [close]
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = "Exportar Pranchas",
                Foreground = _Texto(),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 26,
                FontWeight = FontWeights.Bold
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Selecione as pranchas e configure a exportação",
                Foreground = _TextoDica(),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(stack, 0); g.Children.Add(stack);

            // The help button is created with the "pdf" key and kept in _btnAjudaPdf, so it can
            // still be reached once the layout is built.
            var btnAjuda = Artemis.FrontEnd.Shared.TitleBarButtons.CriarAjuda(this, "pdf");
            // The buttons are top-aligned so they stay at the top edge of the header while the
            // taller two-line title stack is centered.
            btnAjuda.VerticalAlignment = VerticalAlignment.Top;
            _btnAjudaPdf = btnAjuda;
            Grid.SetColumn(btnAjuda, 1); g.Children.Add(btnAjuda);

            // Minimize only changes WindowState; the window and its state stay alive.
            var btnMin = Artemis.FrontEnd.Shared.TitleBarButtons.CriarMinimizar(() =>
                this.WindowState = System.Windows.WindowState.Minimized);
            btnMin.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(btnMin, 2); g.Children.Add(btnMin);

            // Close is passed as a method group, so the button goes through the window's normal
            // Close path.
            var btnClose = Artemis.FrontEnd.Shared.TitleBarButtons.CriarFechar(this.Close);
            btnClose.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(btnClose, 3); g.Children.Add(btnClose);

            header.Child = g;
            return header;
        }
        /// <summary>
        /// Header variant with a 42-high animated logo in the first Auto column, a bottom separator
        /// line and rounded top corners. Unlike _BuildHeaderTitulo, it has no help button and uses
        /// a smaller title.
        /// </summary>
        private Border _BuildHeader()
        {
            var header = new Border
            {
                Padding = new Thickness(24, 20, 18, 16),
                BorderBrush = _Borda(),
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(14, 14, 0, 0),
            };
            // Grid: [logo] [titulo (1fr)] [minimizar] [close]
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The margin is set after creation to give 14 px of spacing between the logo and the
            // title column.
            var logoH = _BuildLogoAnimada(42);
            logoH.Margin = new Thickness(0, 0, 14, 0);
            logoH.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(logoH, 0); g.Children.Add(logoH);

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = "Exportar Pranchas",
                Foreground = _Texto(), FontSize = 18, FontWeight = FontWeights.Bold });
            stack.Children.Add(new TextBlock { Text = "Selecione as pranchas e configure a exportação",
                Foreground = _TextoDica(), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
            Grid.SetColumn(stack, 1); g.Children.Add(stack);

            var btnMin = Artemis.FrontEnd.Shared.TitleBarButtons.CriarMinimizar(() =>
                this.WindowState = System.Windows.WindowState.Minimized);
            btnMin.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(btnMin, 2); g.Children.Add(btnMin);

            var btnClose = Artemis.FrontEnd.Shared.TitleBarButtons.CriarFechar(this.Close);
            btnClose.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(btnClose, 3); g.Children.Add(btnClose);

            header.Child = g;
            return header;
        }
        /// <summary>
        /// In the body grid, column 0 is a fixed 96 px and the other columns split the rest 3:2:2.
        /// For example, a 1096 px wide grid leaves 1000 px, divided into about 429, 286 and 286 px
        /// for the Pranchas, Config and Preview cards.
        /// </summary>
        private FrameworkElement _BuildCorpo()
        {
            // Grid principal: 4 colunas (sidebar / 3 cards) x 3 linhas
            // Row 0: Header (span 3)
            // Row 0-2: Sidebar (span 3) | Row 1: Pranchas | Configuracoes | Preview
            // Row 2: Footer (span 3)
            var grid = new Grid();
            grid.Margin = new Thickness(0);
            // Sidebar estreita
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            // The header and footer rows are Auto, so the middle star row gets whatever height
            // they leave. The cards therefore stretch vertically with the window.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // Header
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Corpo
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // Footer

            // ---------- Sidebar ----------
            var sidebar = _BuildSidebar();
            // The sidebar spans all three rows in column 0, so it runs the full height beside the
            // header, cards and footer.
            Grid.SetColumn(sidebar, 0);
            Grid.SetRow(sidebar, 0);
            Grid.SetRowSpan(sidebar, 3);
            grid.Children.Add(sidebar);

            // ---------- Header ----------
            // Header minimalista: apenas titulo limpo (sem linha roxa, sem logo monograma).
            var header = _BuildHeaderTitulo();
            // The header spans columns 1 to 3 only, leaving the sidebar column untouched.
            Grid.SetColumn(header, 1);
            Grid.SetColumnSpan(header, 3);
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            // ---------- Card Pranchas (col 1) ----------
            var pranchas = _BuildCardPranchas();
            // The outer cards get 20 px on their outer edges and 10 px on their inner edges.
            // Adjacent cards therefore end up with a 20 px gutter, matching the outer margins.
            pranchas.Margin = new Thickness(20, 6, 10, 8);
            Grid.SetColumn(pranchas, 1);
            Grid.SetRow(pranchas, 1);
            grid.Children.Add(pranchas);
            // Each card is stored in a field after placement, so it can be reached after the
            // build, for example to change its visibility.
            _cardPranchasRef = pranchas;

            // ---------- Card Configuracoes de Exportacao (col 2) ----------
            var cardConfig = _BuildCardConfig();
            cardConfig.Margin = new Thickness(10, 6, 10, 8);
            Grid.SetColumn(cardConfig, 2);
            Grid.SetRow(cardConfig, 1);
            grid.Children.Add(cardConfig);
            _cardConfigRef = cardConfig;

            // ---------- Card Preview (col 3) ----------
            var preview = _BuildCardPreview();
            preview.Margin = new Thickness(10, 6, 20, 8);
            Grid.SetColumn(preview, 3);
            Grid.SetRow(preview, 1);
            grid.Children.Add(preview);
            _cardPreviewRef = preview;

            // ---------- Card Configuracoes Avancadas (occupa col 1-3, row 1; escondido por padrao) ----------
            var cardAvancado = _BuildCardAvancado();
            cardAvancado.Margin = new Thickness(20, 6, 20, 8);
            // The advanced card takes the same row and columns 1 to 3 as the three cards and
            // starts Collapsed. Because it is added last, it draws on top of them when visible, so
            // showing it without collapsing the three cards would leave them overlapped
            // underneath.
            Grid.SetColumn(cardAvancado, 1);
            Grid.SetColumnSpan(cardAvancado, 3);
            Grid.SetRow(cardAvancado, 1);
            cardAvancado.Visibility = Visibility.Collapsed;
            grid.Children.Add(cardAvancado);
            _cardConfigAvancadoRef = cardAvancado;

            // ---------- Footer (span 3 colunas) ----------
            var footer = _BuildFooterFlutuante();
            // The footer sits in row 2 below the cards, spanning the same three columns as the
            // header.
            Grid.SetColumn(footer, 1);
            Grid.SetColumnSpan(footer, 3);
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);

            return grid;
        }

        /// <summary>
        /// The footer holds only Cancel and Export, right-aligned with no background. The 16 px
        /// bottom margin keeps them off the window edge.
        /// </summary>
        private FrameworkElement _BuildFooterFlutuante()
        {
            // Apenas Cancelar + Exportar no canto, transparente (sem background).
            var botoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 20, 16),
            };

            var btnCancel = _BtnSec("Cancelar");
            btnCancel.Margin = new Thickness(0, 0, 10, 0);
            // Cancel closes the window directly, with no confirmation step.
            btnCancel.Click += (_, __) => this.Close();
            botoes.Children.Add(btnCancel);

            // _btnExportar is kept in a field so it can be reached after layout. Its click handler
            // starts _ExecutarExportacao.
            _btnExportar = _BtnPrim("Exportar");
            _btnExportar.Click += (_, __) => _ExecutarExportacao();
            botoes.Children.Add(_btnExportar);

            return botoes;
        }
        // ====================================================================
        // CARD CONFIGURACOES AVANCADAS
        // ====================================================================
        private FrameworkElement _BuildCardAvancado()
        {
            // The advanced card is a bordered card around a scrolling stack, built top to bottom:
            // a title row, a description line, then a two-column grid. The left column holds view
            // cleanup and DWG options, and the right column holds PDF options.
            var wrap = new Border
            {
                Background = _BgCard(),
                CornerRadius = new CornerRadius(12),
                BorderBrush = _Borda(),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(24, 22, 24, 22),
            };

            // The scroll wrapper keeps the long option list reachable when the body row is shorter
            // than the content.
            var scroll = _CriarScrollModerno();

            var inner = new StackPanel();

            // Title bar inteira em uma linha: barrinha roxa + titulo
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            // The narrow rounded bar beside the title is a fixed 4x24 block, vertically centered
            // with the title text.
            titleRow.Children.Add(new Border
            {
                Width = 4, Height = 24, CornerRadius = new CornerRadius(2),
                Background = _Roxo(), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            });
            titleRow.Children.Add(new TextBlock
            {
                Text = "Configurações Avançadas",
                Foreground = _Texto(), FontSize = 18, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            inner.Children.Add(titleRow);
            inner.Children.Add(new TextBlock
            {
                Text = "Ajustes de qualidade, processamento e visibilidade dos elementos exportados.",
                Foreground = _TextoDica(), FontSize = 12.5,
                Margin = new Thickness(16, 4, 0, 22),
            });

            // 2 colunas: limpeza de vistas + opcoes DWG | PDF
            var grid2 = new Grid();
            grid2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var colDwg = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            // The checkbox fields are assigned inline inside the argument list, so each field is
            // set at the moment _GrupoConfig receives it. They are created only when this card is
            // built.
            var grpOcultarAvancado = _GrupoConfig("Limpeza de Vistas (PDF e DWG)",
                _chkHideScope = _NovoCheckBox("Ocultar caixas de escopo (Scope Boxes)", true),
                _chkHideRef = _NovoCheckBox("Ocultar planos de referência / trabalho", true),
                _chkHideCrop = _NovoCheckBox("Ocultar limites de recorte (Crop Boundaries)", true),
                _chkHideTags = _NovoCheckBox("Ocultar identificadores de vista não referenciados", false),
                _chkReplaceHalf = _NovoCheckBox("Substituir meio-tom por linhas finas", false),
                _chkMaskLines = _NovoCheckBox("Arestas da regiao mascaram linhas coincidentes", false));
            colDwg.Children.Add(grpOcultarAvancado);

            // The combos are created before the group and kept in fields so their selection can be
            // read later. In the group, each combo follows its label, and the order of the label
            // and combo pairs is the order shown on screen.
            _cmbDwgVersao = _NovoCombo(new[] { "AutoCAD 2018", "AutoCAD 2013", "AutoCAD 2010" }, 0);
            _cmbDwgUnidade = _NovoCombo(new[] { "Milimetros", "Centimetros", "Metros" }, 0);
            _cmbDwgCor = _NovoCombo(new[] { "Cores de Indice (255 Cores)", "True Color (RGB)" }, 1);
            _cmbDwgSolido = _NovoCombo(new[] { "Sólidos ACIS", "Malha Poligonal (Polymesh)" }, 0);
            colDwg.Children.Add(_GrupoConfig("Opcoes DWG",
                _LabelCampo("Versão do AutoCAD:"), _cmbDwgVersao,
                _LabelCampo("Unidade de Exportação:"), _cmbDwgUnidade,
                _LabelCampo("Sistema de Cores:"), _cmbDwgCor,
                _LabelCampo("Exportação de Sólidos (3D):"), _cmbDwgSolido));
            Grid.SetColumn(colDwg, 0);
            grid2.Children.Add(colDwg);

            var colPdf = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            // The PDF combos are created up front so the group can be assembled with the tip box
            // first and the fields after it.
            _cmbPdfProcessamento = _NovoCombo(new[] { "Vetor (pode perder texturas/transparencias)", "Raster (forcado como imagem - recomendado)" }, 1);
            _cmbPdfQualidade = _NovoCombo(new[] { "Baixa (Rascunho)", "Media", "Alta", "Apresentação (Máxima)" }, 3);
            _cmbPdfCor = _NovoCombo(new[] { "Preto e Branco", "Escala de Cinza", "Colorido" }, 2);
            _cmbPdfZoom = _NovoCombo(new[] { "Ajustar à Página (Fit to Page)", "Zoom 100% (evita distorção)" }, 1);

            // The tip colors are picked from ArtemisTheme.IsEscuro once, when the card is built. A
            // theme change afterwards does not recolor this box unless the card is rebuilt.
            var tipPdf = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    _Hex(ArtemisTheme.IsEscuro ? "#2A1F0A" : "#FFFBEB")),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    _Hex(ArtemisTheme.IsEscuro ? "#5A3F11" : "#FDE68A")),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 16)
            };
            // The tip uses three columns: a 4 px accent strip, a 28 px slot for the alert icon,
            // and a star column for the text.
            var tipPdfInner = new Grid();
            tipPdfInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            tipPdfInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            tipPdfInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The strip has no Grid.SetColumn call, so it defaults to column 0 and stretches over
            // the tip's full height.
            var tipDotP = new Border { Background = new System.Windows.Media.SolidColorBrush(
                _Hex(ArtemisTheme.IsEscuro ? "#F59E0B" : "#F59E0B")) };
            tipPdfInner.Children.Add(tipDotP);
            // Icone de alerta ("!" em circulo amarelo) - reforca o sinal visual.
            var tipIconeP = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = new System.Windows.Media.SolidColorBrush(_Hex("#F59E0B")),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6, 12, 0, 0),
            };
            // The icon's CornerRadius of 9 is half its 18 px size, which turns the square Border
            // into a circle around the centered glyph.
            tipIconeP.Child = new TextBlock
            {
                Text = "!", Foreground = System.Windows.Media.Brushes.White,
                FontSize = 12, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(tipIconeP, 1);
            tipPdfInner.Children.Add(tipIconeP);
            // LineHeight with BlockLineHeight forces every wrapped line to exactly 18 px, whatever
            // the font metrics. The spacing stays even when the tip wraps over several lines.
            var tipTxt = new TextBlock
            {
                FontSize = 11.5,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    _Hex(ArtemisTheme.IsEscuro ? "#F0AB52" : "#92400E")),
                TextWrapping = TextWrapping.Wrap, LineHeight = 18,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Margin = new Thickness(8, 10, 14, 10)
            };
            // Two Runs inside one TextBlock let only the prefix be semibold while the whole
            // sentence wraps as a single paragraph.
            tipTxt.Inlines.Add(new Run("Dica: ") { FontWeight = FontWeights.SemiBold });
            tipTxt.Inlines.Add(new Run("para evitar linhas brancas no PDF, mantenha o modo Raster com zoom 100% e desative \"Suavizar Imagens\" no leitor PDF."));
            Grid.SetColumn(tipTxt, 2);
            tipPdfInner.Children.Add(tipTxt);
            tipPdf.Child = tipPdfInner;

            // The tip is the first child of the PDF group, so it appears above the processing,
            // quality, color and zoom fields.
            colPdf.Children.Add(_GrupoConfig("Opcoes PDF",
                tipPdf,
                _LabelCampo("Processamento Gráfico:"), _cmbPdfProcessamento,
                _LabelCampo("Qualidade Raster:"), _cmbPdfQualidade,
                _LabelCampo("Configuração de Cores:"), _cmbPdfCor,
                _LabelCampo("Nível de Zoom:"), _cmbPdfZoom));
            Grid.SetColumn(colPdf, 1);
            grid2.Children.Add(colPdf);

            inner.Children.Add(grid2);

            // The ownership chain is finished here: the border holds the scroll viewer, which
            // holds the stack, and the border is what _BuildCorpo places in the grid.
            scroll.Content = inner;
            wrap.Child = scroll;
            return wrap;
        }
    }
}
