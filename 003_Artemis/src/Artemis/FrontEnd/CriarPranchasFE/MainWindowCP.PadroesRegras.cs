/*
 * Builds the rule panel for the naming patterns, which has a list of ordered rules beside an
 * editor for the selected one, and handles adding, removing, selecting and drag-reordering those
 * rules. A rule's position in _PadRegras is its precedence. _PadRecalcular runs MotorDeRegras over
 * _padVistas and stores _padResultados, which supplies the list's hit counts. _PadPainelDeRegras
 * must run first because it creates _padLista, _padEditor and _padMarcaArraste. Drag state lives
 * in the _padArr* fields: a grip press sets them, pointer moves update them while _padLista holds
 * mouse capture, and the release consumes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;
using Brushes = System.Windows.Media.Brushes;

namespace Artemis.FrontEnd.CriarPranchasFE;
public partial class MainWindowCP
{
    // -------------------------------------------------------------------------
    // ÁREA ESQUERDA -- padrões / regras (Siglas e Títulos)
    // -------------------------------------------------------------------------

    // ---- Componentes reutilizáveis dos padrões (secções, linhas, chips) --
    private Border _PadSecao()
    {
        // A new Border is built on each call because a WPF element can have only one parent, so
        // each block needs its own instance.
        return new Border()
        {
            Background = ArtemisTheme.FundoSecaoSutilBrush,
            BorderBrush = ArtemisTheme.BordaBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(M_RAIO_CHIP),
            Padding = new Thickness(10.0),
        };
    }

    private static TextBlock _PadTituloSecao(string t)
    {
        return new TextBlock()
        {
            Text = t,
            FontSize = 12.0,
            FontWeight = FontWeights.SemiBold,
            FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoTituloBrush,
        };
    }

    // O painel de regras dos padrões: a lista de regras (ordem = prioridade,
    // arrastável) ao lado do editor da regra seleccionada. A única diferença entre
    // as abas (Siglas/Títulos) é a largura da lista e o preenchimento do editor.
    private FrameworkElement _PadPainelDeRegras()
    {
        // The list column is 400 wide on the title tab and 330 on the sigla tab, followed by a
        // fixed 12-unit gap, and the editor takes the rest.
        var luz = new Grid()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition() { Width = new GridLength(_padAbaTitulo ? 400 : 330) },
                new ColumnDefinition() { Width = new GridLength(12) },
                new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
            },
        };

        // ---- Bloco esquerdo: lista de regras ----
        var esquerda = _PadSecao();
        {
            var grelha = new Grid();
            grelha.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            grelha.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });

            var cabeca = new Grid() { Margin = new Thickness(0, 0, 0, 6) };
            cabeca.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            cabeca.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            var tituloCab = _PadTituloSecao("Regras: a primeira que casa vale");
            tituloCab.VerticalAlignment = VerticalAlignment.Center;
            cabeca.Children.Add(tituloCab);

            var novaRegra = _BotaoPill("Nova regra", false, null, 11);
            novaRegra.Padding = new Thickness(10, 2, 10, 2);
            novaRegra.Tag = "pad-nova";
            novaRegra.Click += (s, e) => _PadNovaRegra();
            Grid.SetColumn(novaRegra, 1);
            cabeca.Children.Add(novaRegra);
            grelha.Children.Add(cabeca);

            var rolar = new ScrollViewer()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            var meio = new Grid();
            // _PadDesenharRegras rebuilds this panel's rows, so child index i is rule i, and one
            // summary line always follows the last rule row.
            _padLista = new StackPanel() { Margin = new Thickness(0, 0, 4, 0), Tag = "pad-lista" };
            meio.Children.Add(_padLista);
            // The canvas shares the grid cell with the list and draws over it to show the
            // insertion marker; it is not hit-testable, so clicks pass through to the rows.
            _padMarcaArraste = new Canvas() { IsHitTestVisible = false };
            meio.Children.Add(_padMarcaArraste);
            rolar.Content = meio;
            Grid.SetRow(rolar, 1);
            grelha.Children.Add(rolar);
            esquerda.Child = grelha;
        }
        luz.Children.Add(esquerda);

        // ---- Bloco direito: editor da regra seleccionada ----
        var direita = _PadSecao();
        {
            var rolar = new ScrollViewer()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            // The selected rule's editor content goes into this panel, which _PadDesenharEditor
            // fills.
            _padEditor = new StackPanel() { Margin = new Thickness(0, 0, 4, 0), Tag = "pad-editor" };
            rolar.Content = _padEditor;
            direita.Child = rolar;
            Grid.SetColumn(direita, 2);
        }
        luz.Children.Add(direita);

        return luz;
    }

    private void _PadNovaRegra()
    {
        var regra = new CriarPranchasEngine.RegraDePadrao();
        // início natural: "V" + número nas Siglas; o nome da vista nos Títulos.
        if (_padAbaTitulo) regra.Blocos.Add(new CriarPranchasEngine.BlocoDePadrao() { Texto = "{nome}" });
        else
        {
            regra.Blocos.Add(new CriarPranchasEngine.BlocoDePadrao() { Texto = "V" });
            regra.Blocos.Add(new CriarPranchasEngine.BlocoDePadrao() { Numero = true });
        }
        // Inserting at index 0 shifts every existing rule down by one, so the selection is reset
        // to the new rule rather than kept by index.
        _PadRegras.Insert(0, regra);                                         // a regra começa no topo (maior precedência)
        _padSel = 0;
        _PadRecalcular();
        _PadDesenharEditor();
    }

    // Recalcula o resultado de todas as regras (primeira que casa ganha) e a prévia
    private void _PadRecalcular()
    {
        var regras = _PadRegras;
        // Clamps the selection after removals, so 3 rules with _padSel 5 gives 2; with no rules,
        // Count-1 is -1 and the next line lifts it to 0.
        if (_padSel >= regras.Count) _padSel = regras.Count - 1;
        if (_padSel < 0) _padSel = 0;
        _padResultados = _padAbaTitulo
            ? CriarPranchasEngine.MotorDeRegras.Titulos(regras, _padVistas)
            : CriarPranchasEngine.MotorDeRegras.Siglas(regras, _padVistas);
        _PadDesenharRegras();
        // The title tab refreshes its rename view and the sigla tab its preview, and both depend
        // on the fresh _padResultados.
        if (_padAbaTitulo) _PadDesenharRenomear();
        else _PadDesenharPrevia();
    }

    private void _PadDesenharRegras()
    {
        if (_padLista == null) return;
        _padLista.Children.Clear();
        var regras = _PadRegras;

        for (int r = 0; r < regras.Count; r++)
        {
            // The loop variable is copied because the lambdas below would otherwise all share the
            // single for-loop variable and see its final value.
            int ic = r;
            var regra = regras[r];
            // Counts the views won by this rule across the whole project, and then only those
            // whose Vista.Chave equals _chaveSel.
            int acertos = _padResultados.Count(x => x.IndiceRegra == ic);
            int meus = _padResultados.Count(x => x.IndiceRegra == ic && x.Vista.Chave == _chaveSel);
            bool sel = r == _padSel;

            // The drag code maps pointer Y to a rule index by dividing by PAD_ALTURA_REGRA, so
            // this row height plus its bottom margin has to stay in step with that constant.
            var linha = new Border()
            {
                Height = 44,
                Margin = new Thickness(0, 0, 0, 4),
                Background = sel ? ArtemisTheme.FundoCardBrush : Brushes.Transparent,
                BorderBrush = sel ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(M_RAIO_CHIP),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = "pad-regra:" + r,
            };
            var cc = new Grid();
            cc.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(20) });
            cc.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            cc.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            cc.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(20) });

            // grip: arrastar por aqui reordena (prioridade)
            var grip = new Border()
            {
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.SizeNS,
                ToolTip = "Arraste para ordenar",
                Tag = "pad-grip:" + r,
            };
            var iconeGrip = _IconePath(ICONE_GRIP, ArtemisTheme.TextoDicaBrush, 16, 1.6);
            iconeGrip.HorizontalAlignment = HorizontalAlignment.Center;
            iconeGrip.VerticalAlignment = VerticalAlignment.Center;
            grip.Child = iconeGrip;
            // Marking the event handled keeps the row's own click from also selecting the rule,
            // and capturing on _padLista routes later move and up events to the list handlers even
            // when the pointer leaves the row.
            grip.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                _padLista.CaptureMouse();
                _PadIniciarArrasteRegra(ic, _PosMouse(e, _padLista).Y);
            };
            cc.Children.Add(grip);

            var txt = new StackPanel() { VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(new TextBlock()
            {
                Text = (r + 1) + ".  " + (regra.ResumoDoResultado().Length == 0 ? "Sem resultado" : regra.ResumoDoResultado()),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoTituloBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            txt.Children.Add(new TextBlock()
            {
                Text = regra.ResumoDaCondicao(),
                FontSize = 10.5,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(txt, 1);
            cc.Children.Add(txt);

            var conta = new TextBlock()
            {
                Text = meus + " aqui · " + acertos + " no projeto",
                FontSize = 10,
                FontFamily = M_FONTE,
                Foreground = acertos == 0 ? ArtemisTheme.TextoDicaBrush : ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0),
                Tag = "pad-conta:" + r,
            };
            Grid.SetColumn(conta, 2);
            cc.Children.Add(conta);

            var tirar = new Border()
            {
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Tirar esta regra",
                Tag = "pad-tirar:" + r,
            };
            var iconeTirar = _IconePath("M2 2 L10 10 M10 2 L2 10", ArtemisTheme.TextoDicaBrush, 12, 1.3);
            iconeTirar.HorizontalAlignment = HorizontalAlignment.Center;
            iconeTirar.VerticalAlignment = VerticalAlignment.Center;
            tirar.Child = iconeTirar;
            tirar.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                // Removal is by index; the following _PadRecalcular clamps _padSel, for example
                // when the selected last rule is removed.
                regras.RemoveAt(ic);
                _PadRecalcular();
                _PadDesenharEditor();
            };
            Grid.SetColumn(tirar, 3);
            cc.Children.Add(tirar);

            linha.Child = cc;
            linha.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                _PadClicarRegra(ic);
            };
            _padLista.Children.Add(linha);
        }

        // Views for which no rule matched (Casou false) are counted; the message switches between
        // singular and plural forms and uses the warning colour when any exist.
        int semRegra = _padResultados.Count(x => !x.Casou);
        _padLista.Children.Add(new TextBlock()
        {
            Text = semRegra == 0
                ? "Todas as vistas casam com alguma regra."
                : "Sem regra que case: " + semRegra + (semRegra == 1 ? " vista fica como está." : " vistas ficam como estão."),
            FontSize = 10.5,
            FontFamily = M_FONTE,
            Foreground = semRegra == 0 ? ArtemisTheme.TextoDicaBrush : ArtemisTheme.AvisoTextoBrush,
            Margin = new Thickness(2, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Tag = "pad-sem-regra",
        });

        // Each handler is removed before it is added so that repeated redraws attach only one
        // copy; removing a handler that is not attached does nothing.
        _padLista.MouseMove -= _PadListaMove;
        _padLista.MouseMove += _PadListaMove;
        _padLista.MouseLeftButtonUp -= _PadListaUp;
        _padLista.MouseLeftButtonUp += _PadListaUp;
    }

    private void _PadListaMove(object s, System.Windows.Input.MouseEventArgs e)
    {
        if (_padLista.IsMouseCaptured) _PadMoverArrasteRegra(_PosMouse(e, _padLista).Y);
    }

    private void _PadListaUp(object s, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A release without capture belongs to an ordinary click and is ignored, which leaves
        // normal row selection untouched.
        if (!_padLista.IsMouseCaptured) return;
        e.Handled = true;
        _padLista.ReleaseMouseCapture();
        _PadSoltarArrasteRegra();
    }

    private void _PadClicarRegra(int i)
    {
        _padSel = i;
        _PadDesenharRegras();
        _PadDesenharEditor();
        if (!_padAbaTitulo) _PadDesenharPrevia();
        // Na aba em que a caixa pode receber o resultado, o clique na regra equivale a "Usar"
        if (_padPreencher == null || _padAbaTitulo != _padAbaDaCaixa) return;
        var regra = _PadRegras[i];
        string resultado;
        if (_padAbaTitulo)
        {
            var item = _ItemDaVista(_padVistaCaixa);
            if (item == null) return;
            // Builds the title from this one rule applied to the box's view, so it does not depend
            // on the first-match results.
            resultado = CriarPranchasEngine.MotorDeRegras.TextoDoTitulo(regra, _VistaDaRegra(item, _padChaveCaixa, string.Empty, string.Empty));
        }
        else
        {
            // Collects the trimmed numbers of the other non-table views on the same sheet,
            // compared case-insensitively, so SiglaLivre can avoid them; the box's own view is
            // excluded so its current value does not count as taken, and a missing sheet gives an
            // empty set.
            var ocupados = new HashSet<string>(
                (_edicao.Prancha(_padChaveCaixa)?.Vistas ?? new List<VistaNaFolha>()).Where(v => v.VistaId != _padVistaCaixa && !v.EhTabela).Select(v => (v.NumeroDetalhe ?? "").Trim()),
                StringComparer.OrdinalIgnoreCase);
            resultado = CriarPranchasEngine.MotorDeRegras.SiglaLivre(regra, ocupados);
        }
        // An empty or null result leaves the box, the change flag and the notice untouched.
        if (string.IsNullOrEmpty(resultado)) return;
        _padPreencher(resultado);
        _padCaixaMudou = true;
        if (_padAviso != null) _padAviso.Text = "Na caixa: " + resultado;
    }

    private void _PadIniciarArrasteRegra(int i, double y)
    {
        _padArrDe = i;
        _padArrPara = i;
        _padArrY0 = y;
        _padArrAtivo = false;
        // Row i in _padLista is rule i, because the rule rows are added before the trailing
        // summary line.
        _padArrLinha = i < _padLista.Children.Count ? _padLista.Children[i] as FrameworkElement : null;
    }

    private void _PadMoverArrasteRegra(double y)
    {
        if (_padArrLinha == null) return;
        // Dragging starts only after the pointer moves 4 units: with a start of 100, y 102 is
        // ignored and y 105 activates it; once active, it stays active until release.
        if (!_padArrAtivo && Math.Abs(y - _padArrY0) < 4) return;
        _padArrAtivo = true;
        _padArrLinha.RenderTransform = new TranslateTransform(0, y - _padArrY0);
        // A raised z-index draws the moved row over its siblings while it is offset.
        WpfPanel_SetZ(_padArrLinha, 5);
        // The target index is floor(y / PAD_ALTURA_REGRA), clamped to the valid rule indices; for
        // a row height H, y = 2.5H gives 2, and a pointer above the list gives 0.
        _padArrPara = Math.Max(0, Math.Min(_PadRegras.Count - 1, (int)Math.Floor(y / PAD_ALTURA_REGRA)));
        _padMarcaArraste.Children.Clear();
        // When moving down, the marker goes below the target row because the rule will land after
        // it, and when moving up it goes above; the -3 places the 2-unit line in the gap, so de 0
        // and para 2 put it at 3H-3.
        double alvo = (_padArrPara > _padArrDe ? _padArrPara + 1 : _padArrPara) * PAD_ALTURA_REGRA - 3;
        var marca = new Border() { Width = _padLista.ActualWidth, Height = 2, Background = ArtemisTheme.BotaoPrimarioBrush, Tag = "pad-marca-insercao" };
        Canvas.SetTop(marca, Math.Max(0, alvo));
        _padMarcaArraste.Children.Add(marca);
    }

    private static void WpfPanel_SetZ(UIElement e, int z)
    {
        Panel.SetZIndex(e, z);
    }

    private void _PadSoltarArrasteRegra()
    {
        // The active flag is read before it is reset; a press without real movement only redraws
        // the list, which restores its normal state.
        bool mexeu = _padArrAtivo;
        _padArrAtivo = false;
        _padArrLinha = null;
        _padMarcaArraste?.Children.Clear();
        if (mexeu) _PadMoverRegra(_padArrDe, _padArrPara);
        else _PadDesenharRegras();                                           // sem arraste: repõe a lista
    }

    private void _PadMoverRegra(int de, int para)
    {
        var regras = _PadRegras;
        // Out-of-range indices leave the rules unchanged.
        if (de < 0 || de >= regras.Count || para < 0 || para >= regras.Count) return;
        var regra = regras[de];
        // Removing first and then inserting lands the rule at final index para, so [A,B,C] with de
        // 0 and para 2 becomes [B,C,A].
        regras.RemoveAt(de);
        regras.Insert(para, regra);
        // The selection follows the moved rule to its new position.
        _padSel = para;
        _PadRecalcular();
        _PadDesenharEditor();
    }
}
