/*
 * Drives the density controls of the tube tag page and the button for the flow-inversion dialog.
 * It builds a canvas sketch comparing the tag's length with the tube length it needs, an image
 * frame that replaces the sketch when images are enabled, the density slider and the three-label
 * scale shown under it. `_AtualizarPreviaDensidadeTubo` decides which preview shows, stores the
 * clamped factor in `_fatorDesenhadoTubo` and redraws. The canvas also redraws itself on resize,
 * reusing the shape fields created once by `_MontarPreviaDensidadeTubo`. `SalvarMetodos` writes
 * only the tabs marked as changed, replacing their cfg lines. `CarregarMetodos` resets the per-tab
 * records and rereads the stored density. The flow-inversion map is shared by all tabs and is
 * replaced only when the dialog returns a result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Artemis.FrontEnd.Familias.TagAcessorio;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagTubo;

public partial class TagTuboPage : ITagPage, IParteRestauravel
{
    /// <summary>
    /// Creates each shape once and keeps it in a field, so `_DesenharPreviaDensidadeTubo` only
    /// resizes and moves them. The order of `Children.Add` sets the z-order: the dashed outline
    /// goes under the filled tube, and the factor label goes last so it covers the dimension line.
    /// </summary>
    Canvas _MontarPreviaDensidadeTubo()
    {
        Canvas c = new()
        {
            Height = ALTURA_PREVIA_DENSIDADE_TUBO,
            Tag = "densidade-previa",
            Background = Brushes.Transparent
        };
        // Clipping stops the factor label from spilling outside the canvas when it is placed past
        // the end of the tube.
        c.ClipToBounds = true;
        c.VerticalAlignment = VerticalAlignment.Center;
        // The dashed outline always spans the full usable width. That equals the tube drawn at
        // factor 3: with w=300 the tag is 100 and the tube at factor 3 is 300.
        _desTuboMaximo = new Rectangle
        {
            Height = 8,
            RadiusX = 4,
            RadiusY = 4,
            Stroke = ArtemisTheme.BordaBrush,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            Fill = Brushes.Transparent,
            Tag = "densidade-tubo-maximo"
        };
        // This is the solid bar sized to tag × factor. It shares its top with the dashed outline,
        // so it fills that outline from the left.
        _desTuboMinimo = new Rectangle
        {
            Height = 8,
            RadiusX = 4,
            RadiusY = 4,
            Fill = ArtemisTheme.TextoDicaBrush,
            Tag = "densidade-tubo"
        };
        // The badge text is fixed. Only the width changes on redraw, to one third of the usable
        // width.
        _desTagTubo = new Border
        {
            Height = 20,
            Background = ArtemisTheme.BotaoPrimarioBrush,
            CornerRadius = new CornerRadius(5),
            Tag = "densidade-tag",
            Child = new TextBlock
            {
                Text = "Ø25",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoSobreAcentoBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // This is the horizontal dimension line under the tube. The two lines below become its end
        // ticks.
        _desCota = new Line
        {
            Stroke = ArtemisTheme.TextoTituloBrush,
            StrokeThickness = 1
        };
        _desCotaIni = new Line
        {
            Stroke = ArtemisTheme.TextoTituloBrush,
            StrokeThickness = 1
        };
        _desCotaFim = new Line
        {
            Stroke = ArtemisTheme.TextoTituloBrush,
            StrokeThickness = 1
        };
        _lblFatorTubo = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeights.Bold,
            Foreground = ArtemisTheme.TextoTituloBrush,
            Tag = "densidade-fator"
        };
        // The card background hides the part of the dimension line that runs behind the factor
        // text.
        _desFatorFundo = new Border
        {
            Background = ArtemisTheme.FundoCardBrush,
            Padding = new Thickness(4, 0, 4, 0),
            Child = _lblFatorTubo
        };
        c.Children.Add(_desTuboMaximo);
        c.Children.Add(_desTuboMinimo);
        c.Children.Add(_desTagTubo);
        c.Children.Add(_desCota);
        c.Children.Add(_desCotaIni);
        c.Children.Add(_desCotaFim);
        c.Children.Add(_desFatorFundo);
        // At build time `ActualWidth` is still 0, so drawing returns early. This handler gives the
        // first real draw after layout and keeps the widths in step on every later resize.
        c.SizeChanged += (s, e) => _DesenharPreviaDensidadeTubo();
        return c;
    }

    /// <summary>
    /// The image and the fallback text share one Grid cell. `_AtualizarPreviaDensidadeTubo` shows
    /// at most one of them.
    /// </summary>
    Border _MontarMolduraDensidadeTubo()
    {
        _imgDensidadeTubo = new Image
        {
            Stretch = Stretch.Uniform,
            Margin = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
            Tag = "densidade-imagem"
        };
        // `Stretch.Uniform` rescales the bitmap to fit the frame. `HighQuality` scaling keeps it
        // from looking jagged.
        RenderOptions.SetBitmapScalingMode(_imgDensidadeTubo, BitmapScalingMode.HighQuality);
        _avisoDensidadeTubo = new TextBlock
        {
            Text = "Prévia da densidade",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 27, 61)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Tag = "densidade-aviso"
        };
        Grid content = new();
        content.Children.Add(_imgDensidadeTubo);
        content.Children.Add(_avisoDensidadeTubo);
        return new Border
        {
            Height = ALTURA_MOLDURA_IMAGEM_TUBO,
            Background = Brushes.White,
            BorderBrush = ArtemisTheme.IsEscuro ? ArtemisTheme.BordaBrush
                : new SolidColorBrush(Color.FromRgb(229, 232, 240)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = content,
            Tag = "densidade-moldura"
        };
    }

    /// <summary>
    /// Clamps d to 0..DENSIDADE_TUBO_PADRAO, so -5 becomes 0 and values above the maximum become
    /// the maximum. Any exception from the lookup turns into null, which the caller treats as a
    /// missing image and answers by showing the warning text.
    /// </summary>
    internal static ImageSource ImagemDensidadeTubo(int d)
    {
        try
        {
            return PreviewDensidadeAcessorio.ImagemReal(
                Math.Max(0, Math.Min(DENSIDADE_TUBO_PADRAO, d)), PREFIXO_PREVIEW_DENSIDADE_TUBO);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses the same clamp as `ImagemDensidadeTubo`, so both resolve the same density for a given
    /// input. Unlike that method, exceptions here are not caught.
    /// </summary>
    internal static string RecursoDensidadeTubo(int d, IEnumerable<string> nomes)
    {
        return PreviewDensidadeAcessorio.RecursoPara(
            Math.Max(0, Math.Min(DENSIDADE_TUBO_PADRAO, d)),
            nomes,
            PREFIXO_PREVIEW_DENSIDADE_TUBO);
    }

    /// <summary>
    /// The image mode needs both the images flag and a built frame. In that mode the canvas is
    /// collapsed, the summary tooltip moves to the frame, and the warning appears only when no
    /// image was found. Otherwise the canvas is shown and carries the tooltip.
    /// </summary>
    void _AtualizarPreviaDensidadeTubo(int d)
    {
        bool comImagens = _comImagensDensidadeTubo && _molduraDensidadeTubo != null;
        ImageSource img = comImagens ? ImagemDensidadeTubo(d) : null;
        if (_imgDensidadeTubo != null)
        {
            _imgDensidadeTubo.Source = img;
            _imgDensidadeTubo.Visibility = img != null ? Visibility.Visible : Visibility.Collapsed;
        }
        if (_avisoDensidadeTubo != null)
            _avisoDensidadeTubo.Visibility = comImagens && img == null
                ? Visibility.Visible : Visibility.Collapsed;
        if (_molduraDensidadeTubo != null)
            _molduraDensidadeTubo.ToolTip = comImagens ? _lblResumoDensidadeTubo : null;
        if (_previaDensidadeTubo != null)
        {
            _previaDensidadeTubo.ToolTip = comImagens ? null : _lblResumoDensidadeTubo;
            _previaDensidadeTubo.Visibility = comImagens
                ? Visibility.Collapsed : Visibility.Visible;
        }

        // The factor is clamped to 1..3, so the tube (tag × factor, with tag = width/3) never
        // exceeds the usable width. pt-BR formatting uses a decimal comma, so 1.5 shows as "1,5×".
        // The redraw comes after the field is stored because the drawing reads it.
        _fatorDesenhadoTubo = Math.Max(1,
            Math.Min(3, FatorDaDensidadeTubo(d)));
        if (_lblFatorTubo != null)
            _lblFatorTubo.Text = _fatorDesenhadoTubo.ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + "×";
        _DesenharPreviaDensidadeTubo();
    }

    /// <summary>
    /// Negative widths become 0 and the factor is held to 1..3. With largura 300 and f 2 the result
    /// is tag 100 and tube 200; f 5 is clamped to 3, giving tube 300, the full width.
    /// </summary>
    internal static void MedidasDaPreviaDensidadeTubo(
        double largura,
        double f,
        out double tag,
        out double tubo)
    {
        double w = Math.Max(0, largura);
        double fator = Math.Max(1, Math.Min(3, f));
        // 1/3 para a tag; o tubo é a tag vezes o fator (1 a 3), então
        // nunca passa da trilha útil nem precisa esticar o card.
        tag = w / 3.0;
        tubo = tag * fator;
    }

    /// <summary>
    /// Returns early until the canvas has a real width and its shapes exist. Two pixels are
    /// subtracted as a 1 px margin on each side, which is why every shape starts at x=1.
    /// </summary>
    void _DesenharPreviaDensidadeTubo()
    {
        Canvas c = _previaDensidadeTubo;
        if (c == null || _desTagTubo == null) return;
        double w = c.ActualWidth - 2;
        if (w <= 0) return;

        MedidasDaPreviaDensidadeTubo(w, _fatorDesenhadoTubo, out double tag, out double tubo);

        // `Max(1, …)` keeps every width positive even when the measured values come out as 0.
        _desTagTubo.Width = Math.Max(1, tag);
        Canvas.SetLeft(_desTagTubo, 1);
        Canvas.SetTop(_desTagTubo, 4);

        _desTuboMinimo.Width = Math.Max(1, tubo);
        Canvas.SetLeft(_desTuboMinimo, 1);
        Canvas.SetTop(_desTuboMinimo, 28);

        _desTuboMaximo.Width = Math.Max(1, w);
        Canvas.SetLeft(_desTuboMaximo, 1);
        Canvas.SetTop(_desTuboMaximo, 28);

        // The dimension line at y=48 spans the tube's length. Its end ticks run from y 43 to 53 at
        // x=1 and at x=1+tube.
        _desCota.X1 = 1; _desCota.X2 = 1 + tubo;
        _desCota.Y1 = _desCota.Y2 = 48;
        _desCotaIni.X1 = _desCotaIni.X2 = 1; _desCotaIni.Y1 = 43; _desCotaIni.Y2 = 53;
        _desCotaFim.X1 = _desCotaFim.X2 = 1 + tubo; _desCotaFim.Y1 = 43; _desCotaFim.Y2 = 53;

        // The label sits on a Canvas, which doesn't constrain it, so it is measured with unlimited
        // space to get its natural size. This must happen before placement because the text may
        // have just changed.
        _desFatorFundo.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double fw = _desFatorFundo.DesiredSize.Width;
        double fh = _desFatorFundo.DesiredSize.Height;
        // The label is centred on the tube when the tube is at least 12 px wider than the label;
        // otherwise it goes 4 px past the tube's end. With fw=30 and tube=100, fx=36. With
        // tube=40, 40 < 42, so fx=45. Vertically it is centred on the line at y=48.
        double fx = tubo >= fw + 12
            ? 1 + (tubo - fw) / 2
            : 1 + tubo + 4;
        Canvas.SetLeft(_desFatorFundo, fx);
        Canvas.SetTop(_desFatorFundo, 48 - fh / 2);
    }

    /// <summary>
    /// Full density returns a fixed sentence. Below that, the text shows the factor and the extra
    /// length as a percentage: a factor of 1.5 gives aumento 50. The format "0.0#" keeps one or two
    /// decimals. Unlike the drawing, this factor is not clamped to 1..3.
    /// </summary>
    internal static string ResumoDensidadeTubo(int d)
    {
        d = Math.Max(0, Math.Min(DENSIDADE_TUBO_PADRAO, d));
        if (d >= DENSIDADE_TUBO_PADRAO)
            return "100%: tag em todo tubo em que ela cabe.";
        double medio = FatorDaDensidadeTubo(d);
        int aumento = (int)Math.Round((medio - 1) * 100);
        return d + "%: para caber, o tubo precisa ter " +
               medio.ToString("0.0#", CultureInfo.GetCultureInfo("pt-BR")) +
               "× o comprimento da tag (" + aumento + "% maior só nesse teste). Tubo curto fica sem tag.";
    }

    /// <summary>
    /// The slider runs from 0 to 100 in snapped steps of 5 and starts at 100, over a track that
    /// fades from green to red. The template must keep the Track named PART_Track, because Slider
    /// finds the thumb through that part name; without it the thumb would not follow the value.
    /// </summary>
    internal static Slider _SliderDensidade()
    {
        // Thumb com disco + bolinha roxa central — ganha leitura num track gradiente
        Slider slider = (Slider)XamlReader.Parse(
            "<Slider xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' " +
            "Minimum='0' Maximum='100' Value='100' IsSnapToTickEnabled='True' " +
            "TickFrequency='5' SmallChange='5' LargeChange='10' Height='32'>" +
            "<Slider.Resources>" +
            "<Style TargetType='Thumb'>" +
            "<Setter Property='Width' Value='20'/>" +
            "<Setter Property='Height' Value='20'/>" +
            "<Setter Property='Template'>" +
            "<Setter.Value>" +
            "<ControlTemplate TargetType='Thumb'>" +
            "<Grid>" +
            "<Ellipse Width='20' Height='20' Fill='#20000000' Margin='0,1,0,-1'/>" +
            "<Ellipse Width='20' Height='20' " +
            "Fill='White' Stroke='#5B3FA0' StrokeThickness='2.5'/>" +
            "<Ellipse Width='7' Height='7' " +
            "Fill='#5B3FA0' HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
            "</Grid>" +
            "</ControlTemplate>" +
            "</Setter.Value>" +
            "</Setter>" +
            "</Style>" +
            "</Slider.Resources>" +
            "<Slider.Template>" +
            "<ControlTemplate TargetType='Slider'>" +
            "<Grid VerticalAlignment='Center'>" +
            "<Border Height='10' CornerRadius='5' VerticalAlignment='Center'>" +
            "<Border.Background>" +
            "<LinearGradientBrush StartPoint='0,0.5' EndPoint='1,0.5'>" +
            "<GradientStop Color='#4CAF50' Offset='0'/>" +
            "<GradientStop Color='#8BC34A' Offset='0.25'/>" +
            "<GradientStop Color='#FFC107' Offset='0.5'/>" +
            "<GradientStop Color='#FF9800' Offset='0.75'/>" +
            "<GradientStop Color='#E53935' Offset='1'/>" +
            "</LinearGradientBrush>" +
            "</Border.Background>" +
            "<Border CornerRadius='4.5' Background='#30FFFFFF'/>" +
            "</Border>" +
            "<Track x:Name='PART_Track'>" +
            "<Track.Thumb>" +
            "<Thumb/>" +
            "</Track.Thumb>" +
            "</Track>" +
            "</Grid>" +
            "</ControlTemplate>" +
            "</Slider.Template>" +
            "</Slider>");
        // The string Tag marks the slider, just as the other density elements carry "densidade-…"
        // tags.
        slider.Tag = "densidade-slider";
        return slider;
    }

    /// <summary>
    /// The labels are aligned left, centre and right so they line up under the start, middle and
    /// end of the slider's gradient. The four arrays are read by the same index i, so they must all
    /// stay three long.
    /// </summary>
    internal static Grid _SemaforoDensidade()
    {
        Grid sem = new Grid { Margin = new Thickness(2, 6, 2, 0) };
        for (int c = 0; c < 3; c++)
            sem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        string[] txt = { "Limpo", "Equilibrado", "Detalhado" };
        string[] cor = { "#4CAF50", "#FFC107", "#E53935" };
        // The dark and light themes differ only in the middle text colour.
        string[] corTexto = ArtemisTheme.IsEscuro
            ? new[] { "#558B2F", "#F57F17", "#C62828" }
            : new[] { "#558B2F", "#B45309", "#C62828" };
        HorizontalAlignment[] alinh =
        {
            HorizontalAlignment.Left,
            HorizontalAlignment.Center,
            HorizontalAlignment.Right
        };
        for (int i = 0; i < 3; i++)
        {
            StackPanel item = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = alinh[i]
            };
            item.Children.Add(new Ellipse
            {
                Width = 7,
                Height = 7,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
                Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cor[i]))
            });
            item.Children.Add(new TextBlock
            {
                Text = txt[i],
                FontSize = 10.5,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(corTexto[i]))
            });
            Grid.SetColumn(item, i);
            sem.Children.Add(item);
        }
        return sem;
    }

    /// <summary>Persiste a densidade POR ABA no cfg, só nas abas que o user realmente
    /// alterou. As demais linhas do arquivo são mantidas.</summary>
    public void SalvarMetodos()
    {
        // When `_densidadeAbasMexidas` is null, or no tab was changed, no line is written, yet the
        // file is still rewritten with its existing lines.
        string arquivo = _CfgArquivo;
        var abas = _IdsDasAbas();
        var chavesEscritas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var novos = new List<string>();
        foreach (string grupo in abas)
        {
            if (_densidadeAbasMexidas is null ||
                !_densidadeAbasMexidas.Contains(ModelosTagTubo.NormalizarGrupo(grupo))) continue;
            string chave = SessoesTagTubo.ChaveDensidade(grupo);
            // If two tabs map to the same key, only the first one found writes a line.
            if (!chavesEscritas.Add(chave)) continue;
            novos.Add(chave + "=" + _ValorDensidadeTuboParaSalvar(grupo));
        }
        var manter = new List<string>();
        if (File.Exists(arquivo))
            foreach (string ln in CfgTexto.LerLinhas(arquivo))
            {
                // Old lines whose key is being rewritten are dropped. All other lines keep their
                // order, including lines whose key can't be read, and the new lines go at the end.
                if (chavesEscritas.Contains(_ChaveDaLinha(ln) ?? "")) continue;
                manter.Add(ln);
            }
        manter.AddRange(novos);
        // The folder is created first so that writing works on a first save.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(arquivo));
        CfgTexto.GravarLinhas(arquivo, manter);
    }

    /// <summary>Lê o <c>poluicao_tubo=</c> para o <see cref="_densidadeTuboLida"/> e zera o
    /// cadastro por aba; se o slider já está na tela, sincroniza com a aba.</summary>
    public void CarregarMetodos()
    {
        // Everything is reset before the read, so a failed or invalid read leaves no stale value
        // from an earlier load.
        _densidadeTuboLida = null;
        // Zera o cadastro de densidades POR ABA (ferramenta do tubo).
        _densidadePorAba = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        _densidadeAbasMexidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string raw;
        try
        {
            // The test hook, when set, replaces the config read. Any exception while reading
            // counts as "no value".
            raw = _lerCfgDensidadeTeste is null
                ? ArtemisConfig.GetRaw(CHAVE_DENSIDADE_TUBO, null)
                : _lerCfgDensidadeTeste(CHAVE_DENSIDADE_TUBO);
        }
        catch { raw = null; }
        // Text that isn't a number leaves the value null. " 40 " becomes 40 after trimming, and
        // values over the maximum are clamped down to DENSIDADE_TUBO_PADRAO.
        if (raw != null && int.TryParse(raw.Trim(), out int n))
            _densidadeTuboLida = Math.Max(0, Math.Min(DENSIDADE_TUBO_PADRAO, n));
        if (_sliderDensidadeTubo != null)
            _SincronizarDensidadeComAba();
    }

    // =====================================================================================
    // Inversão de fluxo (mapa global, compartilhado entre as abas)
    // =====================================================================================

    /// <summary>Quantas condições estão ativas.</summary>
    internal int _QtdFluxoInvertido
    {
        // Counts the active conditions in the shared map. `_PintarPilulaFluxo` uses this count to
        // decide the pill's colours.
        get { return InversaoFluxoTubo.Ativas(_inversaoFluxo); }
    }

    internal static string _TextoPilulaFluxo(int n)
    {
        // Invariant culture keeps the number free of culture-specific digit grouping.
        return "Fluxo invertido · " + n.ToString(CultureInfo.InvariantCulture);
    }

    internal static string _TextoCondicoes(int n)
    {
        // Only exactly 1 takes the singular form; 0 reads "0 condições".
        return n == 1 ? "1 condição" : n.ToString(CultureInfo.InvariantCulture) + " condições";
    }

    Border _MontarPilulaFluxoInvertido()
    {
        // Pílula seletora no padrão da barra: repouso quase branco, tonal ao selecionar.
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        _icoFluxoInvertido = _Icone(ICO_SENTIDOS, _BrTonalTexto, 1.6, FOLGA_BARRA_SESSAO);
        stack.Children.Add(_icoFluxoInvertido);
        _lblFluxoInvertido = new TextBlock
        {
            Text = _TextoPilulaFluxo(0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = _BrTonalTexto,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            Tag = "fluxo-invertido-texto"
        };
        stack.Children.Add(_lblFluxoInvertido);

        var btn = new Border
        {
            Height = 32,
            Padding = new Thickness(12, 0, 14, 0),
            CornerRadius = new CornerRadius(FOLGA_BARRA_SESSAO),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Condições que invertem o sentido do fluxo (ex.: recalque), em todas as abas",
            Tag = "fluxo-invertido",
            Child = stack
        };
        // Hover forces the tonal colours. Leaving the pill calls `_PintarPilulaFluxo` instead, so
        // the colours return to whatever matches the current count.
        btn.MouseEnter += (s, e) =>
        {
            btn.Background = _BrTonalFundoHover;
            btn.BorderBrush = _BrTonalTexto;
        };
        btn.MouseLeave += (s, e) => _PintarPilulaFluxo();
        // Handled = a pílula é um cartão estático por cima da barra arrastável.
        btn.MouseLeftButtonDown += (s, e) =>
        {
            e.Handled = true;
            _AbrirFluxoInvertido();
        };
        _btnFluxoInvertido = btn;
        // Paints the pill once at build so it matches the map's state before any hover.
        _PintarPilulaFluxo();
        return btn;
    }

    void _PintarPilulaFluxo()
    {
        if (_btnFluxoInvertido == null) return;
        // When any condition is active, the pill keeps the tonal look it would otherwise show only
        // on hover. When none is active, it uses the neutral theme colours.
        bool tem = _QtdFluxoInvertido > 0;
        _btnFluxoInvertido.Background = tem ? _BrTonalFundo : ArtemisTheme.FundoCardBrush;
        _btnFluxoInvertido.BorderBrush = tem ? _BrTonalBorda : ArtemisTheme.InputBordaBrush;
        Brush fg = tem ? _BrTonalTexto : ArtemisTheme.NavTextoBrush;
        if (_lblFluxoInvertido != null) _lblFluxoInvertido.Foreground = fg;
        if (_icoFluxoInvertido != null) _icoFluxoInvertido.Stroke = fg;
    }

    /// <summary>Abre o modal de pares, passando o modelo da aba visível como contexto.
    /// O mapa é GLOBAL: o que o user muda aqui vale pra todas as abas.</summary>
    internal void _AbrirFluxoInvertido()
    {
        // Creates the default map on first use, so the dialog never receives null.
        if (_inversaoFluxo == null)
            _inversaoFluxo = InversaoFluxoTubo.Fabrica();
        List<FiltroIgnorar> resultado;
        if (_abrirFluxoInvertidoTeste != null)
        {
            // The test hook gets a clone, so it can't change the live map. A null return means
            // "cancelled".
            resultado = _abrirFluxoInvertidoTeste(InversaoFluxoTubo.Clonar(_inversaoFluxo));
        }
        else
        {
            var dialogo = new DialogoFluxoInvertido(
                _window,
                _doc,
                _inversaoFluxo,
                _RotuloModeloParaFluxo(),
                _papelPrevPos?.Papel,
                _papelPrevNeg?.Papel);
            _dialogoFluxoAberto = dialogo;
            try
            {
                // `Resultado` is taken only when `Mostrar` returns true. Any other outcome gives
                // null and leaves the map as it was.
                resultado = dialogo.Mostrar() ? dialogo.Resultado : null;
            }
            finally
            {
                // Como quer que o diálogo feche, o fim do ciclo de vida dele
                // precisa limpar esse rastro.
                _dialogoFluxoAberto = null;
            }
        }
        if (resultado == null) return;
        // The whole map is replaced, not merged. Then the screen is refreshed and the root is told
        // that settings changed.
        _inversaoFluxo = resultado;
        _AtualizarFluxoInvertidoNaTela();
        if (_root != null) AjusteTagTuboUi.AvisarAlteracao(_root);
    }

    /// <summary>Texto do modelo sendo configurado, pra contextualizar o modal.</summary>
    internal string _RotuloModeloParaFluxo()
    {
        // Returns null when no model is selected. A blank name is shown as "(sem nome)", giving
        // text like "(sem nome) · <group label>".
        var m = _ModeloSelecionado();
        if (m == null) return null;
        return string.Format(
            "{0} · {1}",
            string.IsNullOrWhiteSpace(m.Nome) ? "(sem nome)" : m.Nome.Trim(),
            _RotuloGrupo(_Grupo));
    }
}
