/*
 * Handles the drawing side of the sheet editor: the style bar, selecting and styling shapes,
 * converting between screen pixels and paper millimetres, and the overlay canvas that shows
 * shapes, lock chips and vertex handles. The style bar is rebuilt from scratch by
 * _RefreshEstiloDesenho from the current tool and the selected shape. Its controls call setters
 * that store the new value in the bar's fields and push it to the selected, unlocked shapes
 * through _EstiloNasSelecionadas. That method runs _DepoisDeEditar only when at least one shape
 * changed. A click reaches _ClicarEmForma, which hit-tests in millimetres and hands the id to
 * _SelecionarForma; that method copies the shape's style into the bar fields before rebuilding the
 * bar and re-rendering the sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.CriarPranchasFE;
using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE;

/// <summary>Janela principal do Criar Pranchas.</summary>
public partial class MainWindowCP
{
    /// <summary>
    /// Chooses which groups to show. Stroke controls appear for drawing tools or any non-text
    /// selected shape, the region combo for hatches, and the text controls for text. Example: tool
    /// "selecionar" with a hatch selected gives colour, weight, pattern and region type.
    /// </summary>
    private void _RefreshEstiloDesenho()
    {
        if (_hostEstiloDesenho is null) return;
        bool ehTraco = _ferramenta is "linha" or "arco" or "circulo" or "retangulo"
            or "triangulo" or "poligono" or "hachura";
        var sel = _FormaSelecionada();
        if (sel != null && sel.Tipo != TipoForma.Texto) ehTraco = true;
        bool ehHachura = _ferramenta == "hachura"
            || (sel != null && sel.Tipo == TipoForma.Hachura);
        bool ehTexto = _ferramenta == "texto"
            || (sel != null && sel.Tipo == TipoForma.Texto);
        // Under the select tool the host keeps 26 px and is Hidden rather than Collapsed. This
        // holds its space, so the layout does not jump as the selection comes and goes.
        _hostEstiloDesenho.MinHeight = _ferramenta == "selecionar" ? 26 : 0;
        if (!ehTraco && !ehTexto)
        {
            _hostEstiloDesenho.Visibility = _ferramenta == "selecionar"
                ? Visibility.Hidden : Visibility.Collapsed;
            return;
        }
        StackPanel barra = new StackPanel { Orientation = Orientation.Horizontal };
        // cores, espessura e padrão do traço
        if (ehTraco)
        {
            foreach (var c in PALETA)
            {
                // Only the swatch whose RGB exactly equals the current colour gets the thicker,
                // primary-coloured border.
                bool ativa = c[0] == _corR && c[1] == _corG && c[2] == _corB;
                Border amostra = new Border
                {
                    Width = TITULO_RESERVADO_MM, Height = TITULO_RESERVADO_MM, CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 3, 0), Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(Color.FromRgb((byte)c[0], (byte)c[1], (byte)c[2])),
                    BorderThickness = new Thickness(ativa ? 2 : 1),
                    BorderBrush = ativa ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaSutilBrush,
                    Tag = "cor:" + c[0] + "," + c[1] + "," + c[2]
                };
                // The click is marked handled so it does not bubble further. _DefinirCor rebuilds
                // the whole bar, which replaces this swatch.
                amostra.MouseLeftButtonDown += (ss, ee) => { ee.Handled = true;
                    _DefinirCor(c[0], c[1], c[2]); };
                barra.Children.Add(amostra);
            }
            ComboBox cbPeso = new ComboBox { Width = 112, Height = 26, FontSize = 11,
                FontFamily = M_FONTE, Margin = new Thickness(8, 0, 6, 0),
                ToolTip = "Espessura: peso de linha do Revit. O valor em mm é o do modelo métrico padrão." };
            _AplicarEstiloCombo(cbPeso);
            // There are 16 entries tagged 1..16, so weight p sits at index p-1. For example,
            // weight 5 is index 4.
            for (int p = 1; p <= 16; p++)
                cbPeso.Items.Add(new ComboBoxItem { Content = EstiloDeForma.RotuloDoPeso(p), Tag = p });
            // The initial selection is set before SelectionChanged is attached, so building the
            // bar does not write the weight back to the shapes.
            cbPeso.SelectedIndex = _pesoForma - 1;
            cbPeso.SelectionChanged += (ss, ee) => _DefinirPeso((int)((ComboBoxItem)cbPeso.SelectedItem).Tag);
            barra.Children.Add(cbPeso);
            ComboBox cbPad = new ComboBox { Width = 112, Height = 26, FontSize = 11,
                FontFamily = M_FONTE, Margin = new Thickness(0, 0, 6, 0) };
            _AplicarEstiloCombo(cbPad);
            foreach (string padrao in EstiloDeForma.Padroes)
                cbPad.Items.Add(new ComboBoxItem { Content = EstiloDeForma.RotuloDoPadrao(padrao), Tag = padrao });
            // As with the weight combo, the initial pattern is chosen before the handler is
            // attached.
            _Selecionar(cbPad, _padraoForma);
            cbPad.SelectionChanged += (ss, ee) => _DefinirPadrao((string)((ComboBoxItem)cbPad.SelectedItem).Tag);
            barra.Children.Add(cbPad);
        }
        // região: tipo de hachura do projeto
        if (ehHachura)
        {
            ComboBox cb = new ComboBox { Width = 170, Height = 26, FontSize = 11,
                FontFamily = M_FONTE,
                ToolTip = "Tipo de região do projeto" };
            _AplicarEstiloCombo(cb);
            // Without a loaded project snapshot the combo stays empty.
            foreach (var tr in _retrato?.TiposRegiao ?? new List<TipoDeRegiao>())
                cb.Items.Add(new ComboBoxItem { Content = tr.Nome, Tag = tr.Id });
            // Tags hold long ids. If no id matches _tipoRegiaoSel, nothing is selected. If several
            // match, the last one wins.
            for (int i = 0; i < cb.Items.Count; i++)
                if ((long)((ComboBoxItem)cb.Items[i]).Tag == _tipoRegiaoSel) cb.SelectedIndex = i;
            cb.Tag = "forma-regiao";
            cb.SelectionChanged += (ss, ee) =>
            {
                if (cb.SelectedItem is not ComboBoxItem it) return;
                _tipoRegiaoSel = (long)it.Tag;
                // The predicate only touches hatches whose region type differs, so picking the
                // current type leads to no edit and no redraw.
                _EstiloNasSelecionadas(f => f.TipoRegiaoId = (long)it.Tag,
                    f => f.Tipo == TipoForma.Hachura && f.TipoRegiaoId != (long)it.Tag);
            };
            barra.Children.Add(cb);
        }
        // texto: tipo de texto do projeto + conteúdo da forma selecionada
        if (ehTexto)
        {
            ComboBox cbT = new ComboBox { Width = 220, Height = 26, FontSize = 11,
                FontFamily = M_FONTE,
                ToolTip = "Tipo de texto do projeto: a cor e a altura são do tipo" };
            _AplicarEstiloCombo(cbT);
            foreach (var tt in _retrato?.TiposTexto ?? new List<TipoDeTexto>())
                cbT.Items.Add(new ComboBoxItem { Content = tt.Nome, Tag = tt.Id });
            for (int i = 0; i < cbT.Items.Count; i++)
                if ((long)((ComboBoxItem)cbT.Items[i]).Tag == _tipoTextoSel) cbT.SelectedIndex = i;
            cbT.Tag = "forma-tipo-texto";
            cbT.SelectionChanged += (ss, ee) =>
            {
                if (cbT.SelectedItem is not ComboBoxItem it) return;
                _tipoTextoSel = (long)it.Tag;
                _EstiloNasSelecionadas(f => f.TipoTextoId = (long)it.Tag,
                    f => f.Tipo == TipoForma.Texto && f.TipoTextoId != (long)it.Tag);
            };
            barra.Children.Add(cbT);
            // The content box exists only when the selected shape itself is text, not merely when
            // the text tool is active.
            if (sel is { Tipo: TipoForma.Texto } selTexto)
            {
                TextBox tbT = _CaixaDialogo(selTexto.Texto ?? "", 26, false);
                tbT.Width = 220; tbT.FontSize = 11; tbT.Margin = new Thickness(6, 0, 0, 0);
                tbT.Tag = "forma-texto";
                // Skips writing when the box is tagged "aplicado". Otherwise it stores the text by
                // shape id, and text equal to the translated "Novo texto" placeholder is saved as
                // an empty string. Both LostFocus and Enter call it.
                Action gravaT = () => { if (tbT.Tag as string != "aplicado")
                    _EditarForma(selTexto.Id, f => f.Texto = tbT.Text == MissingTranslationHandler.CurrentInstance.Translate("Novo texto") ? "" : tbT.Text); };
                tbT.LostFocus += (s, ee) => gravaT();
                tbT.KeyDown += (s, ee) => { if (ee.Key == Key.Enter) gravaT(); };
                barra.Children.Add(tbT);
            }
        }
        _hostEstiloDesenho.Child = barra;
        _hostEstiloDesenho.Visibility = Visibility.Visible;
    }
    // aplica a cor nova na seleção (se há) e redesenha a barra
    private void _DefinirCor(int r, int g, int b)
    {
        // Unlike weight and pattern, there is no "differs" test here, so every unlocked non-text
        // selected shape counts as changed. The bar is then rebuilt to move the swatch highlight.
        _corR = r; _corG = g; _corB = b;
        _EstiloNasSelecionadas(f => { f.R = r; f.G = g; f.B = b; },
            f => f.Tipo != TipoForma.Texto);
        _RefreshEstiloDesenho();
    }
    /// <summary>
    /// The bar is not rebuilt here because the combo already shows the new weight.
    /// </summary>
    private void _DefinirPeso(int p)
    {
        _pesoForma = p;
        _EstiloNasSelecionadas(f => f.Peso = p, f => f.Tipo != TipoForma.Texto && f.Peso != p);
    }
    private void _DefinirPadrao(string p)
    {
        _padraoForma = p;
        _EstiloNasSelecionadas(f => f.Padrao = p, f => f.Tipo != TipoForma.Texto && f.Padrao != p);
    }
    /// <summary>
    /// Returns null when there is no edit session, no sheet for _chaveSel, or the sheet is deleted.
    /// Callers treat null as "nothing to draw on".
    /// </summary>
    private PranchaTela _PranchaDesenho()
    {
        var p = _edicao?.Prancha(_chaveSel);
        return p != null && !p.Apagada ? p : null;
    }
    /// <summary>
    /// The selection is the single _formaSelId plus any ids in _formasExtras.
    /// </summary>
    private bool _EhFormaSelecionada(string id)
    {
        return id == _formaSelId || (_formasExtras != null && _formasExtras.Contains(id));
    }
    private List<FormaNaFolha> _FormasSelecionadas()
    {
        var p = _PranchaDesenho();
        if (p == null) return new List<FormaNaFolha>();
        return p.Formas.Where(f => _EhFormaSelecionada(f.Id)).ToList();
    }
    /// <summary>
    /// muda runs only on unlocked shapes that pass vale, and _DepoisDeEditar runs once at most.
    /// Example: with two shapes selected, one locked and one matching, mudou is 1, giving one edit.
    /// </summary>
    private void _EstiloNasSelecionadas(Action<FormaNaFolha> muda, Func<FormaNaFolha, bool> vale)
    {
        int mudou = 0;
        foreach (var f in _FormasSelecionadas())
            if (!f.Travada && vale(f)) { muda(f); mudou++; }
        if (mudou > 0) _DepoisDeEditar(false, true);
    }
    private void _SelecionarForma(string id)
    {
        // Selecting always forces the select tool first, since the bar and handles depend on it.
        if (_ferramenta != "selecionar") _EscolherFerramenta("selecionar");
        _formaSelId = id;
        _formasExtras?.Clear();
        _eloSelecao?.Clear();
        // The style is loaded before _RefreshEstiloDesenho, so the rebuilt bar already shows this
        // shape's colour, weight and types.
        _CarregarEstiloDaForma(); // herda o estilo da forma na barra (sem gravar desenho)
        // When hatch editing is off, a selected hatch only allows type and colour changes. The
        // footer says so.
        if (_FormaSelecionada()?.Tipo == TipoForma.Hachura && !EdicaoPranchas.HachuraLigada)
        { _avisoTela = "Região: tipo e cor mudam aqui; o limite não é editável na folha"; _AtualizarRodapeTelaNova(); }
        _RefreshEstiloDesenho();
        _RenderFolha();
    }
    // copia o estilo da forma selecionada para a barra de estilo
    private void _CarregarEstiloDaForma()
    {
        var f = _FormaSelecionada();
        if (f == null) return;
        // Text shapes leave the stroke colour, weight and pattern untouched. Type ids of zero or
        // below are ignored, so the previous choice survives.
        if (f.Tipo != TipoForma.Texto)
        {
            _corR = f.R; _corG = f.G; _corB = f.B;
            _pesoForma = f.Peso;
            _padraoForma = f.Padrao;
        }
        if (f.TipoRegiaoId > 0) _tipoRegiaoSel = f.TipoRegiaoId;
        if (f.TipoTextoId > 0) _tipoTextoSel = f.TipoTextoId;
    }
    private bool _ClicarEmForma(System.Windows.Point px)
    {
        var p = _PranchaDesenho();
        // Returns false with no drawable sheet or invalid geometry, letting the caller handle the
        // click some other way.
        if (p == null || !_geoFolha.Valida) return false;
        double[] m = _MmDoPx(px);
        var f = _FormaNoPonto(p, m);
        if (f == null) return false;
        _SelecionarForma(f.Id);
        return true;
    }
    private int _VerticeNoPonto(FormaNaFolha f, System.Windows.Point px)
    {
        // Text has no vertex handles, so it never yields an index.
        if (f == null || f.Tipo == TipoForma.Texto) return -1;
        // ponta da forma: alvo de 7 px
        for (int i = 0; i < f.Pontos.Count; i++)
            if ((_PxDoMm(f.Pontos[i]) - px).Length <= 7) return i;
        return -1;
    }
    // desenha as pontas da forma selecionada como alças
    private void _DesenharPontasDaForma(Canvas c, FormaNaFolha f)
    {
        // No handles for text, locked shapes, or hatches while hatch editing is off.
        if (f.Tipo == TipoForma.Texto || f.Travada
            || (f.Tipo == TipoForma.Hachura && !EdicaoPranchas.HachuraLigada)) return;
        for (int i = 0; i < f.Pontos.Count; i++)
        {
            var p = _PxDoMm(f.Pontos[i]);
            var ponta = new Rectangle { Width = 9, Height = 9,
                Fill = ArtemisTheme.FundoCardBrush, Stroke = ArtemisTheme.BotaoPrimarioBrush,
                StrokeThickness = 1.2, IsHitTestVisible = false,
                Tag = "forma-ponta:" + i };
            // Offsetting by half the 9 px size centres the square on the vertex.
            Canvas.SetLeft(ponta, p.X - 4.5);
            Canvas.SetTop(ponta, p.Y - 4.5);
            c.Children.Add(ponta);
        }
    }
    // forma da seleção simples na prancha em desenho
    private FormaNaFolha _FormaSelecionada()
    {
        if (_formaSelId == null) return null;
        var p = _PranchaDesenho();
        return p?.Formas.FirstOrDefault(f => f.Id == _formaSelId);
    }
    // converte o ponto da tela em mm de papel (limitado às bordas da folha)
    private double[] _MmDoPx(System.Windows.Point p)
    {
        // Paper y grows upward from the sheet's bottom edge (OY + FolhaH), and screen y grows
        // downward. Example: Escala 2, OX 10, OY 20, FolhaH 400, point (110, 320) gives x = 50 mm
        // and y = (420-320)/2 = 50 mm. Both values are clamped to the sheet.
        double x = (p.X - _geoFolha.OX) / _geoFolha.Escala;
        double y = (_geoFolha.OY + _geoFolha.FolhaH - p.Y) / _geoFolha.Escala;
        return new[] { Math.Max(0, Math.Min(_geoFolha.LarguraMm, x)),
            Math.Max(0, Math.Min(_geoFolha.AlturaMm, y)) };
    }
    /// <summary>
    /// This is the inverse of _MmDoPx, without clamping. (50, 50) mm maps back to (110, 320) px
    /// with the same geometry.
    /// </summary>
    private System.Windows.Point _PxDoMm(double[] m)
    {
        return new System.Windows.Point(_geoFolha.OX + m[0] * _geoFolha.Escala,
            _geoFolha.OY + _geoFolha.FolhaH - m[1] * _geoFolha.Escala);
    }
    // camada de desenho sobre a folha: formas, cadeados e alças
    private void _DesenharCamadaDeFormas(PranchaTela p)
    {
        // A new layer is built on every render. Only with a tool active does it get a transparent
        // background and hit testing; with no tool, mouse input passes through to the sheet
        // beneath.
        if (!_geoFolha.Valida || _canvasFolha == null) return;
        _camadaDesenho = new Canvas
        {
            Width = _canvasFolha.ActualWidth, Height = _canvasFolha.ActualHeight,
            Background = _ferramenta != null ? Brushes.Transparent : null,
            IsHitTestVisible = _ferramenta != null,
            Cursor = _ferramenta != null
                ? (_ferramenta == "selecionar" ? Cursors.Arrow : Cursors.Cross) : null,
            ClipToBounds = true
        };
        Panel.SetZIndex(_camadaDesenho, 25);
        _canvasFolha.Children.Add(_camadaDesenho);
        // mantém a captura do mouse na camada nova durante um desenho ou arrasto em curso
        if (_formaArrId != null || _arrastoDeForma)
            _camadaDesenho.CaptureMouse();
        _camadaDesenho.MouseLeftButtonDown += (s, e) => { e.Handled = true; _DesenhoDown(_PontoDoMouse(e), e.ClickCount); };
        _camadaDesenho.MouseMove += (s, e) => _DesenhoMove(_PontoDoMouse(e));
        _camadaDesenho.MouseLeftButtonUp += (s, e) => { e.Handled = true; _DesenhoUp(_PontoDoMouse(e)); };
        // Each layer remembers itself. Losing capture cancels the gesture only if that layer is
        // still the current, attached one, so replaced layers losing capture do nothing.
        var camadaDesta = _camadaDesenho;
        _camadaDesenho.LostMouseCapture += (s, e) => { if ((_formaArrId != null || _arrastoDeForma)
            && camadaDesta == _camadaDesenho && camadaDesta.Parent != null) _CancelarFormaEmCurso(); };
        // reposiciona a caixa de texto em edição
        if (_caixaTextoFolha != null && _pontoTextoFolha != null)
        {
            var pt = _PxDoMm(_pontoTextoFolha);
            Canvas.SetLeft(_caixaTextoFolha, pt.X);
            Canvas.SetTop(_caixaTextoFolha, pt.Y);
        }
        // formas da prancha
        foreach (var f in p.Formas) _DesenharForma(_camadaDesenho, f, _EhFormaSelecionada(f.Id));
        // cadeados: formas travadas ou selecionadas
        if (_ferramenta != null)
            foreach (var f in p.Formas)
                if (f.Travada || _EhFormaSelecionada(f.Id))
                    _DesenharCadeadoDaForma(p, f);
        // alças e elástica por cima de tudo
        if (_ferramenta != null)
        {
            var f = _FormaSelecionada();
            // Handles are shown only for a single selection, not when extra shapes are selected.
            if (f != null && (_formasExtras == null || _formasExtras.Count == 0))
                _DesenharPontasDaForma(_camadaDesenho, f);
        }
        _DesenharElastica();
    }
    private void _DesenharCadeadoDaForma(PranchaTela p, FormaNaFolha f)
    {
        // A shape with no points gets no chip, and Max would fail on an empty list.
        if (f.Pontos.Count == 0) return;
        // posiciona no extremo alto-direita da forma (coordenadas em mm)
        double esc = _geoFolha.Escala;
        // Max x and max y give the top-right corner of the bounding box, since paper y points up.
        // cy converts that to screen pixels.
        double maxX = f.Pontos.Max(q => q[0]);
        double maxY = f.Pontos.Max(q => q[1]);
        double cx = _geoFolha.OX + maxX * esc, cy = _geoFolha.OY + _geoFolha.FolhaH - maxY * esc;
        // botão de elo só na forma selecionada, destravada e ligada a um elemento
        if (f.Id == _formaSelId && !f.Travada && f.ElementoId > 0)
            _DesenharBotaoElo(p, _ChaveDaForma(f.Id), cx + M_S6, cy - 22, _camadaDesenho);
        string id = f.Id;
        var chip = new Border { Width = TITULO_RESERVADO_MM, Height = TITULO_RESERVADO_MM,
            CornerRadius = new CornerRadius(9),
            Background = ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.BotaoPrimarioBrush, BorderThickness = new Thickness(1.2),
            Cursor = Cursors.Hand,
            ToolTip = f.Travada ? "Travada: clique para destravar" : "Travar",
            Tag = "cadeado-forma:" + id,
        };
        var icone = _IconePath(f.Travada ? ICONE_CADEADO : ICONE_CADEADO_ABERTO,
            ArtemisTheme.BotaoPrimarioBrush, 16, 1.3);
        icone.Margin = new Thickness(-0.2, -0.6, 0, 0);
        chip.Child = icone;
        chip.MouseLeftButtonDown += (s, ev) =>
        {
            ev.Handled = true;
            // The shape is looked up again by id at click time, and its lock state is toggled from
            // the current value.
            var fo = p.Formas.FirstOrDefault(q => q.Id == id);
            if (fo == null) return;
            _edicao.TravarForma(p.Chave, id, !fo.Travada);
            _DepoisDeEditar(false, true);
        };
        // The chip sits 4 px right of and 22 px above the corner.
        Canvas.SetLeft(chip, cx + 4); Canvas.SetTop(chip, cy - 22);
        _camadaDesenho.Children.Add(chip);
    }
	    // ponto (px) para os handlers de desenho: o ponto fixado, se há, senão o cursor
    private System.Windows.Point _PontoDoMouse(System.Windows.Input.MouseEventArgs e)
    {
        // _rigPontoMouse, when set, replaces the real cursor position for all drawing handlers.
        return _rigPontoMouse ?? e.GetPosition(_camadaDesenho);
    }
}
