/*
 * Draws a placed view's title on the sheet as a clickable, draggable frame, adds a type label
 * above the view's card, and builds the popup where the title is edited. A drag runs in three
 * steps. Mouse down on the frame calls _IniciarArrasteTitulo, moves go to _MoverArrasteTitulo, and
 * release goes to _SoltarArrasteTitulo, which either opens the popup or saves the move through
 * _edicao.MoverTitulo. The _arrTit* fields hold the drag state, and _tituloSel holds the selected
 * title, with 0 meaning none. The popup fields (_popupTitulo, _botaoFamilia, _avisoPopupTitulo,
 * _escalaDoCartao) are always cleared together when the popup closes or is rebuilt. Edits in the
 * popup are saved through _edicao and followed by _DepoisDeEditar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE;

public partial class MainWindowCP
{
    /// <summary>Todas as caixas de combinação abaixo de <paramref name="raiz"/> na árvore visual (sem descer dentro delas).</summary>
    private static IEnumerable<ComboBox> _Combos(DependencyObject raiz)
    {
        // Depth-first over the visual children in order: a ComboBox is yielded and not searched
        // inside, and any other child is searched recursively.
        int n = VisualTreeHelper.GetChildrenCount(raiz);
        for (int i = 0; i < n; i++)
        {
            var filho = VisualTreeHelper.GetChild(raiz, i);
            if (filho is ComboBox c) yield return c;
            else foreach (var d in _Combos(filho)) yield return d;
        }
    }

    /// <summary>
    /// False when the popup has no scale row (_escalaDoCartao is null); true only while that row's
    /// scale box exists and is Visible.
    /// </summary>
    private bool _caixaEscalaAberta => _escalaDoCartao?.CaixaEscala != null && _escalaDoCartao.CaixaEscala.Visibility == Visibility.Visible;

    /// <summary>O cartão de título na folha: o conteúdo, com o cadeado no canto de cima quando o título está travado,
    /// numa moldura transparente (com Tag), clicável e arrastável. A borda marca o título selecionado.
    /// Um clique abre o popup de edição; um arraste move o título.</summary>
    private FrameworkElement _MolduraDoTitulo(VistaNaFolha v, FrameworkElement conteudo)
    {
        long id = v.VistaId;
        // _tituloSel of 0 means nothing is selected, so the extra check stops a view whose id is 0
        // from showing as selected.
        bool selecionado = _tituloSel == id && _tituloSel != 0;
        var grade = new Grid();
        grade.Children.Add(conteudo);
        if (v.TituloTravado)
        {
            // The lock sits over the top-right corner of the content, and its negative margin
            // pulls it 2 px outside that corner.
            var cad = _IconePath(ICONE_CADEADO, ArtemisTheme.MarcaAssociadaBrush, 16, 1.4);
            cad.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            cad.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            cad.Margin = new Thickness(0, -2, -2, 0);
            grade.Children.Add(cad);
        }
        // The Transparent background, unlike a null one, lets the whole frame take mouse hits. The
        // border is always 1.5 thick and only changes colour, so selecting a title does not change
        // its size.
        var moldura = new Border
        {
            Background = Brushes.Transparent,
            BorderBrush = selecionado ? ArtemisTheme.MarcaAssociadaBrush : Brushes.Transparent,
            BorderThickness = new Thickness(1.5),
            Cursor = v.TituloTravado ? Cursors.Arrow : Cursors.SizeAll,
            Tag = "titulo:" + id, Child = grade, ToolTip = v.TituloTravado ? "Título travado: clique para editar" : "Clique para editar; arraste para mover o título",
        };
        // Handled keeps the click from reaching the sheet underneath. Capturing the mouse keeps
        // move and up events coming even when the pointer leaves the frame. Points are measured
        // relative to _canvasFolha.
        moldura.MouseLeftButtonDown += (s, e) => { e.Handled = true; moldura.CaptureMouse(); _IniciarArrasteTitulo(moldura, id, _PosMouse(e, _canvasFolha)); };
        // Only the frame that started the current drag, and still holds the capture, follows the
        // mouse.
        moldura.MouseMove += (s, e) => { if (ReferenceEquals(_arrTitEl, moldura) && moldura.IsMouseCaptured) _MoverArrasteTitulo(_PosMouse(e, _canvasFolha)); };
        // _SoltarArrasteTitulo clears _arrTitEl before the capture is released. The
        // LostMouseCapture raised by that release then returns early, so the normal path does not
        // redraw twice.
        moldura.MouseLeftButtonUp += (s, e) => { if (!ReferenceEquals(_arrTitEl, moldura)) return; e.Handled = true; _SoltarArrasteTitulo(); moldura.ReleaseMouseCapture(); };
        // Capture lost any other way in the middle of a drag drops the drag without saving and
        // redraws the sheet.
        moldura.LostMouseCapture += (s, e) => { if (!ReferenceEquals(_arrTitEl, moldura)) return; _arrTitEl = null; _arrTitAtivo = false; _RenderFolha(); };
        return moldura;
    }

    /// <summary>Começa o arraste: lembra se o título não pode ser movido (travado, ou sem largura conhecida)
    /// e a posição de partida.</summary>
    private void _IniciarArrasteTitulo(FrameworkElement el, long id, Point p)
    {
        _arrTitEl = el;
        _arrTitId = id;
        _arrTitPega = p;
        _arrTitAtivo = false;
        // The frame's own Canvas.Left/Top is the base that the mouse offset is added to while
        // dragging.
        _arrTitPos0 = new Point(Canvas.GetLeft(el), Canvas.GetTop(el));
        var v = _edicao!.Prancha(_chaveSel!)?.Vista(id);
        // The title counts as immovable when the view is missing, is locked, or has TituloWMm of
        // 0.1 or less.
        _arrTitTravado = v == null || v.TituloTravado || v.TituloWMm <= 0.1;
    }

    /// <summary>O título segue o mouse, sem gravar nada até soltar. Movimento de menos de 4px não vira arraste,
    /// para que o clique abra o popup. Título que não pode ser movido só deixa o aviso no rodapé.</summary>
    private void _MoverArrasteTitulo(Point p)
    {
        // Nothing happens until the pointer is 4 px from the grab point. Grabbing at (100,100) and
        // moving to (102,103) is 3.6 px and ignored, while (103,103) is 4.24 px and starts the
        // drag. Once active, the drag stays active even if the pointer comes back within 4 px.
        if (_arrTitEl == null || ((p - _arrTitPega).Length < 4 && !_arrTitAtivo)) return;
        // For an immovable title only the footer message changes, and _arrTitAtivo stays false.
        // Releasing the mouse therefore still counts as a click and opens the popup.
        if (_arrTitTravado)
        {
            var tet = _edicao!.Prancha(_chaveSel!)?.Vista(_arrTitId);
            // The view is read again to choose the message: locked titles get the unlock hint, and
            // any other immovable title gets the save-first hint.
            _avisoTela = tet != null && tet.TituloTravado ? "Título travado: destrave para mover" : "O título desta vista só pode ser movido depois de gravar";
            _AtualizarRodapeTelaNova();
            return;
        }
        _arrTitAtivo = true;
        // New position = start + pointer offset: a start Left of 200, a grab X of 150 and a
        // pointer X of 180 give Left 230.
        Canvas.SetLeft(_arrTitEl, _arrTitPos0.X + p.X - _arrTitPega.X);
        Canvas.SetTop(_arrTitEl, _arrTitPos0.Y + p.Y - _arrTitPega.Y);
    }

    /// <summary>Soltar o título grava o deslocamento (em unidades da folha) na edição. Um toque sem mover é o
    /// clique: abre o popup de edição do título.</summary>
    private void _SoltarArrasteTitulo()
    {
        // Drag fields are copied and cleared first, so the LostMouseCapture raised afterwards sees
        // no active drag.
        var el = _arrTitEl;
        long id = _arrTitId;
        bool moveu = _arrTitAtivo;
        _arrTitEl = null;
        _arrTitAtivo = false;
        if (el == null) return;
        // A press with no real movement is treated as a click.
        if (!moveu) { _AbrirPopupTitulo(id); return; }
        // k converts canvas pixels to sheet units. With a zero or negative scale the move is not
        // saved.
        double k = _geoFolha.Escala;
        if (k <= 0) return;
        double dx = (Canvas.GetLeft(el) - _arrTitPos0.X) / k;
        // Y is negated because canvas Y grows downward. With k = 2, a frame moved 30 px right and
        // 10 px down gives dx = 15 and dy = -5.
        double dy = -(Canvas.GetTop(el) - _arrTitPos0.Y) / k;
        _edicao!.MoverTitulo(_chaveSel!, id, dx, dy);
        // The moved title stays selected for the redraw that follows.
        _tituloSel = id;
        _DepoisDeEditar(false, true);
    }

    /// <summary>Abre o popup de edição do título da vista (tabelas não têm), marcando a vista na folha.</summary>
    private void _AbrirPopupTitulo(long id)
    {
        var p = _edicao!.Prancha(_chaveSel!);
        var v = p?.Vista(id);
        // Tables and views no longer on the sheet get no popup.
        if (v == null || v.EhTabela) return;
        // Closing resets _tituloSel to 0, so it must run before the new id is set.
        _FecharPopupTitulo();
        _tituloSel = id;
        _vistaSelFolha = id;
        _RenderFolha();
        _MontarPopupTitulo(p!, v);
    }

    /// <summary>Remonta por inteiro o popup do título aberto; se a vista sumiu da prancha, ele fecha.</summary>
    private void _RemontarPopupTitulo()
    {
        // Only acts while a popup is open. If the view has left the sheet or turned into a table,
        // the popup just closes.
        if (_popupTitulo == null || _tituloSel == 0) return;
        var p = _edicao!.Prancha(_chaveSel!);
        var v = p?.Vista(_tituloSel);
        if (v == null || v.EhTabela)
        {
            _FecharPopupTitulo();
            return;
        }
        // The family list and all popup references are dropped before rebuilding. _tituloSel is
        // kept, so the same view stays selected.
        _FecharListaFamilias();
        _camadaPopupTitulo?.Children.Remove(_popupTitulo);
        _popupTitulo = null;
        _botaoFamilia = null;
        _avisoPopupTitulo = null;
        _escalaDoCartao = null;
        _MontarPopupTitulo(p!, v);
    }

    private void _FecharPopupTitulo()
    {
        _FecharListaFamilias();
        // era records whether a popup or a selection existed, so the sheet is redrawn only when
        // closing actually changed something.
        bool era = _popupTitulo != null || _tituloSel != 0;
        if (_popupTitulo != null) _camadaPopupTitulo?.Children.Remove(_popupTitulo);
        _popupTitulo = null;
        _botaoFamilia = null;
        _avisoPopupTitulo = null;
        _escalaDoCartao = null;
        _tituloSel = 0;
        // No redraw happens while a sheet element or a title is being dragged (_arrFolhaEl or
        // _arrTitEl set).
        if (era && _arrFolhaEl == null && _arrTitEl == null) _RenderFolha();
    }

    private static TextBlock _RotuloPopup(string t) => new()
    {
        Text = t, FontSize = 11, FontFamily = M_FONTE,
        Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center,
    };

    /// <summary>Linha "Rótulo [campo]" alinhada com a dos campos de sigla/título.</summary>
    private Grid _LinhaPopup(string rotulo, UIElement campo)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // The label column has width CABE_MEIO_PX, the same width given to the scale row's first
        // column, so every label in the popup lines up.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CABE_MEIO_PX) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(_RotuloPopup(rotulo));
        Grid.SetColumn(campo, 1);
        g.Children.Add(campo);
        return g;
    }

    /// <summary>
    /// A label plus a closed or open lock icon, chosen by travado when the button is built. The tag
    /// identifies the button, and a click is marked handled and runs acao.
    /// </summary>
    private FrameworkElement _BotaoCadeado(string rotulo, bool travado, Action acao, string tag)
    {
        var botao = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Background = Brushes.Transparent, Cursor = Cursors.Hand, Tag = tag,
            Margin = new Thickness(8, 0, 0, 0), ToolTip = rotulo + (travado ? ": travado" : ": solto"),
        };
        botao.Children.Add(new TextBlock
        {
            Text = rotulo, FontSize = 11, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 3, 0),
        });
        botao.Children.Add(_IconePath(travado ? ICONE_CADEADO : ICONE_CADEADO_ABERTO, ArtemisTheme.BotaoPrimarioBrush, 16, 1.4));
        botao.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao(); };
        return botao;
    }

    private void _MontarPopupTitulo(PranchaTela p, VistaNaFolha v)
    {
        var item = _ItemDaVista(v.VistaId);
        var painel = new StackPanel();

        // O cabeçalho — as duas travas juntas: a do título e a da vista.
        var cabecalho = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cabecalho.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cabecalho.Children.Add(new TextBlock
        {
            Text = "Título da vista", FontSize = 12.5, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        var cad = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The lambdas capture only VistaId and look the view up again when they run.
        cad.Children.Add(_BotaoCadeado("Título", v.TituloTravado, () => _AlternarTravaTitulo(v.VistaId), "trava-titulo"));
        cad.Children.Add(_BotaoCadeado("Vista", v.VistaTravada, () => _AlternarTravaVista(v.VistaId), "trava-vista"));
        Grid.SetColumn(cad, 1);
        cabecalho.Children.Add(cad);
        painel.Children.Add(cabecalho);

        var tSig = _CaixaDialogo(v.NumeroDetalhe, 26, false);
        tSig.FontSize = 11.5;
        tSig.Tag = "sigla";
        // DefinirNumeroDetalhe returns a warning or null. A warning is shown, and the box goes
        // back to the view's stored number without further work. Success clears the warning text
        // and runs _DepoisDeEditar.
        Action gravaSig = () =>
        {
            var aviso = _edicao!.DefinirNumeroDetalhe(p.Chave, v.VistaId, tSig.Text);
            // Checked against null because the warning line is created further down and is cleared
            // when the popup closes.
            if (_avisoPopupTitulo != null) _avisoPopupTitulo.Text = aviso ?? "";
            if (aviso != null) { tSig.Text = v.NumeroDetalhe; return; }
            _DepoisDeEditar(false, true);
        };
        // Leaving the box saves only when the text differs from the stored number, with null
        // treated as empty. Enter always saves, even when nothing changed.
        tSig.LostFocus += (s, e) => { if ((tSig.Text ?? "") != (v.NumeroDetalhe ?? "")) gravaSig(); };
        tSig.KeyDown += (s, e) => { if (e.Key == Key.Enter) { e.Handled = true; gravaSig(); } };
        painel.Children.Add(_LinhaPopup("Sigla", _CaixaComPadroes(tSig, false, v.VistaId, p.Chave, gravaSig)));

        if (item != null)
        {
            var tTit = _CaixaDialogo(_ValorDaVistaNaTela(item, "titulo"), 26, false);
            tTit.FontSize = 11.5;
            tTit.Tag = "titulo";
            Action gravaTit = () =>
            {
                // The trimmed text is compared with the value currently shown, and unchanged text
                // saves nothing. Otherwise the new text is sent together with the project's value
                // and the item's name.
                string texto = (tTit.Text ?? "").Trim();
                if (texto == _ValorDaVistaNaTela(item, "titulo")) return;
                _edicao!.EditarCampoDaVista(v.VistaId, "titulo", texto, _ValorDaVistaNoProjeto(v.VistaId, "titulo"), item.Name);
                _DepoisDeEditar(false, true);
            };
            // Leaving the box always calls gravaTit, which does its own unchanged-text check.
            tTit.LostFocus += (s, e) => gravaTit();
            tTit.KeyDown += (s, e) => { if (e.Key == Key.Enter) { e.Handled = true; gravaTit(); } };
            painel.Children.Add(_LinhaPopup("Título", _CaixaComPadroes(tTit, true, v.VistaId, p.Chave, gravaTit)));

            // A escala desta colocação, com o campo de escala do cartão ajustado à altura das linhas do popup.
            if (!string.IsNullOrWhiteSpace(item.Scale) && item.Scale != "—")
            {
                // A PreviaAberta is built so that _CampoEscala can be reused. Keeping it in
                // _escalaDoCartao is what lets _caixaEscalaAberta see this popup's scale box.
                var pv = new PreviaAberta { Item = item, Id = v.VistaId };
                _escalaDoCartao = pv;
                // The cast expects _CampoEscala to return a Grid, and the lines below expect it to
                // have filled pv.ComboEscala. Heights, font sizes and the label column are then
                // brought to the popup's 26 px lines.
                var escala = (Grid)_CampoEscala(pv, true);
                escala.Height = 26;
                escala.ColumnDefinitions[0].Width = new GridLength(CABE_MEIO_PX);
                pv.ComboEscala.Height = 26;
                pv.ComboEscala.FontSize = 11.5;
                var rot = escala.Children.OfType<TextBlock>().FirstOrDefault();
                if (rot != null) rot.FontSize = 11;
                escala.Margin = new Thickness(0, 0, 0, 6);
                painel.Children.Add(escala);
            }
        }

        // A dropdown-like box showing the view's type name with a chevron. A click toggles the
        // family list, and the box is kept in _botaoFamilia.
        var caixaF = new Border
        {
            Background = ArtemisTheme.InputFundoBrush, BorderBrush = ArtemisTheme.InputBordaBrush,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Height = 26, Padding = new Thickness(8, 0, 6, 0), Cursor = Cursors.Hand, Tag = "familia",
        };
        var linhaF = new Grid();
        linhaF.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        linhaF.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        linhaF.Children.Add(new TextBlock
        {
            Text = _NomeDoTipoDaVista(v), FontSize = 11.5, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.InputTextoBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var seta = _IconePath(ICONE_CHEVRON, ArtemisTheme.TextoDicaBrush, 16, 1.6);
        seta.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Grid.SetColumn(seta, 1);
        linhaF.Children.Add(seta);
        caixaF.Child = linhaF;
        caixaF.MouseLeftButtonDown += (s, e) => { e.Handled = true; _AlternarListaFamilias(); };
        _botaoFamilia = caixaF;
        painel.Children.Add(_LinhaPopup("Família", caixaF));

        var masterF = _BotaoGhost("Usar como padrão", null, () => _UsarComoPadrao(v), false);
        masterF.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        masterF.Tag = "usar-padrao";
        masterF.ToolTip = "Guarda este tipo para as vistas deste tipo que entrarem";
        painel.Children.Add(masterF);

        // The warning line starts empty. gravaSig fills it or clears it.
        _avisoPopupTitulo = new TextBlock
        {
            FontSize = 10.5, FontFamily = M_FONTE, Foreground = ArtemisTheme.StatusErroTextoBrush, TextWrapping = TextWrapping.Wrap,
        };
        painel.Children.Add(_avisoPopupTitulo);

        var popup = new Border
        {
            Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BotaoPrimarioBrush,
            BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 6), Width = PREVIA_IMG_H, Child = painel, Tag = "popup-titulo",
        };
        // Any earlier popup is removed first, so the layer holds only one title popup at a time
        // before this one is positioned.
        if (_popupTitulo != null) _camadaPopupTitulo!.Children.Remove(_popupTitulo);
        _popupTitulo = popup;
        _camadaPopupTitulo!.Children.Add(popup);
        _PosicionarPopupTitulo();
    }

    /// <summary>Se a vista está sem título na folha: o tipo de viewport (novo ou do projeto) não mostra título,
    /// ou, sem o tipo conhecido, o nome do tipo é "No Title".</summary>
    private bool _VistaSemTitulo(VistaNaFolha v)
    {
        // Sources are checked in order: the new type, then the project type with the same id from
        // _retrato, then a case-insensitive match of the stored name against "No Title".
        if (v.NovoTipo != null) return v.NovoTipo.MostrarTitulo == 0;
        var tipo = _retrato?.TiposViewport?.FirstOrDefault(t => t.Id == v.TipoViewportId);
        if (tipo != null) return tipo.MostrarTitulo == 0;
        return string.Equals(v.TipoViewportNome, "No Title", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A etiqueta do tipo de título da vista, que abre o popup. "Sem título" quando o tipo não mostra título.
    /// Sai no canto da caixa do card, acima de sua borda; se a caixa for pequena, vai à esquerda da linha de botões.</summary>
    private Border _DesenharEtiquetaDoTitulo(VistaNaFolha v, Rect rc)
    {
        long id = v.VistaId;
        var et = new Border
        {
            Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BotaoPrimarioBrush,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 1, 6, 1),
            Cursor = Cursors.Hand, ToolTip = "Trocar o título da vista", Tag = "etiqueta-titulo:" + id,
        };
        var balao = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        balao.Children.Add(new TextBlock
        {
            Text = _VistaSemTitulo(v) ? "Sem título" : _NomeDoTipoDaVista(v), MaxWidth = 170, FontSize = 10, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.BotaoPrimarioBrush, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        balao.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M0 0 H7 L3.5 4.5 Z"), Fill = ArtemisTheme.BotaoPrimarioBrush,
            Margin = new Thickness(5, 1, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, Tag = "etiqueta-seta",
        });
        et.Child = balao;
        et.MouseEnter += (s, e) => et.Background = ArtemisTheme.NavAtivoFundoBrush;
        et.MouseLeave += (s, e) => et.Background = ArtemisTheme.FundoCardBrush;
        et.MouseLeftButtonDown += (s, e) => { e.Handled = true; _LimparTab(); _AbrirPopupTitulo(id); };
        // Measuring with unlimited size sets DesiredSize.Width, which the cramped placement below
        // needs before layout has run.
        et.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // A card narrower than 150 or shorter than 60 is cramped. The label then sits 30 px above
        // the card instead of 18 px and ends 4 px before a point 44 px left of the button row.
        bool apertada = rc.Width < 150 || rc.Height < 60;
        double x = rc.X, y = rc.Top - (apertada ? 30 : 18);
        // Example: a card 120 wide at X = 300, a button row at 400 and a label 80 wide give x =
        // min(300, 400 − 44 − 80 − 4) = 272.
        if (apertada) x = Math.Min(x, _XDaLinhaDeBotoes(rc) - 44 - et.DesiredSize.Width - 4);
        // Clamped so the label is never left of the sheet origin plus 2, nor above the sheet
        // origin minus 4.
        Canvas.SetLeft(et, Math.Max(_geoFolha.OX + 2, x));
        Canvas.SetTop(et, Math.Max(y, _geoFolha.OY - 4));
        Panel.SetZIndex(et, 43);
        _canvasFolha!.Children.Add(et);
        return et;
    }

    /// <summary>Se o origem pertence a um cartão de etiqueta de título (o popup não fecha por clique lá dentro).</summary>
    private static bool _EhEtiquetaDoTitulo(object? origem)
    {
        // Walks up the visual parents from the clicked element. The walk stops at any object that
        // is not a Visual, because VisualTreeHelper.GetParent only takes Visuals.
        for (DependencyObject? d = origem as DependencyObject; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : null)
            if (d is FrameworkElement fe && fe.Tag is string s && s.StartsWith("etiqueta-titulo:", System.StringComparison.Ordinal)) return true;
        return false;
    }

    private string _NomeDoTipoDaVista(VistaNaFolha v)
    {
        if (v.NovoTipo != null) return v.NovoTipo.Nome;
        if (!string.IsNullOrEmpty(v.TipoViewportNome)) return v.TipoViewportNome;
        // Fallbacks in order: the new type's name, the stored type name, the project type with the
        // same id, and finally a placeholder text.
        return _retrato?.TiposViewport?.FirstOrDefault(t => t.Id == v.TipoViewportId)?.Nome ?? "(o tipo que o Revit usar)";
    }
}
