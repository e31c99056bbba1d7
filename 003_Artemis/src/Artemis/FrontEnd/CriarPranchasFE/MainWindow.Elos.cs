/*
 * Draws a sheet's association links (elos) on the folha canvas and keeps the association-mode
 * state in the shared _elo* fields. _DesenharElos gets the object boxes from _CaixasDaFolha, turns
 * mm coordinates into pixels with _PxDe, and adds selection borders and one chip per linked child.
 * For a child in focus it also adds lines, endpoint dots, wide hit lines and clickable gap labels.
 * Clicking a chip, line or label stores the child key in _eloCartaoFilho and calls _RenderFolha;
 * on the next pass _DesenharCartaoElo builds the edit card. Every card edit runs through
 * _EditarElo, and _EntrarEloModo and _SairEloModo set and clear the mode fields before calling
 * _RenderFolha.
 */
namespace Artemis.FrontEnd.CriarPranchasFE;
using Artemis.FrontEnd.Shared;
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Globalization;
using System.Collections.Generic;
using CriarPranchasEngine;
using Point = System.Windows.Point;
/// <summary>
/// Janela do Criar/Editar Pranchas.
/// </summary>
public partial class MainWindowCP
{
    /// <summary>
    /// Adds the link visuals for sheet p in a fixed order: selection borders and the group button,
    /// then chips, lines and labels, then the card and the list, and the mode layer last.
    /// </summary>
    private void _DesenharElos(PranchaTela p)
    {
        // Nothing is drawn without a sheet or while the sheet geometry is not valid, because every
        // position below comes from _PxDe.
        if (p == null || !_geoFolha.Valida)
        {
            return;
        }

        if (_eloSelecao != null && _eloSelecao.Count > 0)
        {
            // Boxes are keyed by object key, so a selected key that has no box on this sheet gets
            // no border.
            Dictionary<string, CaixaDeElo> caixas = _CaixasDaFolha(p);
            foreach (string filho in _eloSelecao)
            {
                if (caixas.TryGetValue(filho, out CaixaDeElo cs))
                {
                    // X0 with Y1 is used as the pixel top-left and X1 with Y0 as the bottom-right,
                    // so Y1 maps to the smaller pixel Y; Math.Max(1, …) keeps a flat or inverted
                    // box at least 1 px wide and tall.
                    Point ps0 = _PxDe(cs.X0, cs.Y1);
                    Point ps1 = _PxDe(cs.X1, cs.Y0);
                    System.Windows.Shapes.Rectangle borda = new()
                    {
                        Width = Math.Max(1, ps1.X - ps0.X),
                        Height = Math.Max(1, ps1.Y - ps0.Y),
                        Stroke = ArtemisTheme.MarcaAssociadaBrush,
                        StrokeThickness = 1.5,
                        StrokeDashArray = new DoubleCollection(new double[] { 3, 2 }),
                        IsHitTestVisible = false,
                        Tag = "elo-selecao:" + filho
                    };
                    System.Windows.Controls.Canvas.SetLeft(borda, ps0.X);
                    System.Windows.Controls.Canvas.SetTop(borda, ps0.Y);
                    Panel.SetZIndex(borda, 23);
                    _canvasFolha.Children.Add(borda);
                }
            }
            _DesenharBotaoGrupoNaFolha(caixas);
        }

        // Chip roxo em cada objeto associado; linhas e rótulos quando o objeto está em foco
        if (p.Elos.Count > 0)
        {
            // The boxes are fetched again here because this branch runs even when there is no
            // multi-selection.
            Dictionary<string, CaixaDeElo> cx = _CaixasDaFolha(p);
            string sel = _ChaveSelecionada();
            // Grouping by Filho gives a child only one chip, even when it has several links.
            foreach (System.Linq.IGrouping<string, EloDeFolha> gf in p.Elos.GroupBy(e => e.Filho))
            {
                string filho = gf.Key;
                if (!cx.TryGetValue(filho, out CaixaDeElo cf))
                {
                    continue;
                }
                // The 16 px chip is centered on the box's top-left corner by the −8 offsets below.
                Point cpf = _PxDe(cf.X0, cf.Y1);
                System.Windows.Controls.Border chip = new()
                {
                    Width = 16, Height = 16,
                    CornerRadius = new CornerRadius(8),
                    Background = ArtemisTheme.MarcaAssociadaBrush,
                    Cursor = Cursors.Hand,
                    ToolTip = "Associado: clique para editar a folga ou soltar",
                    Tag = "elo-roxo:" + filho
                };
                System.Windows.Shapes.Path ico = _IconePath(ICONE_ELO,
                    ArtemisTheme.TextoSobreAcentoBrush, 16, 1.2);
                ico.Margin = new Thickness(-.1);
                chip.Child = ico;
                string fc = filho;
                // Handled stops the click from routing further, so it only opens this child's
                // card.
                chip.MouseLeftButtonDown += (s, e) => { e.Handled = true; _eloCartaoFilho = fc; _RenderFolha(); };
                System.Windows.Controls.Canvas.SetLeft(chip, cpf.X - 8);
                System.Windows.Controls.Canvas.SetTop(chip, cpf.Y - 8);
                Panel.SetZIndex(chip, 29);
                _canvasFolha.Children.Add(chip);

                // Lines and labels appear only in association mode, for the selected object, for
                // the child whose card is open, or when one of its targets is the selected object.
                if (_eloModo || filho == sel || filho == _eloCartaoFilho
                  || gf.Any(x => x.Alvo == sel))
                {
                    foreach (EloDeFolha e in gf)
                    {
                        // A link whose target point cannot be resolved gets no line or label.
                        if (!_PontoDoAlvoMm(p, cx, e, out double tx, out double ty))
                        {
                            continue;
                        }
                        // Em cima de objeto: linha na diagonal reta entre os pontos
                        bool diag = e.Eixos != "XY" && (e.PontoFilho == 4 || e.PontoAlvo == 4)
                            && e.AlvoTipo != "l";
                        Point alvoP = _PxDe(tx, ty);
                        // Without the diagonal case, the child end takes only the linked axes from
                        // the child point and the rest from the target. Example: with X only,
                        // target (50, 30) mm and child point X 60, the line runs from (50, 30) to
                        // (60, 30), which is horizontal.
                        Point filhoP = diag
                            ? _PxDe(cf.PX(e.PontoFilho), cf.PY(e.PontoFilho))
                            : _PxDe(e.TemX ? cf.PX(e.PontoFilho) : tx,
                                e.TemY ? cf.PY(e.PontoFilho) : ty);
                        System.Windows.Shapes.Line ln = new()
                        {
                            X1 = alvoP.X, Y1 = alvoP.Y, X2 = filhoP.X, Y2 = filhoP.Y,
                            Stroke = ArtemisTheme.MarcaAssociadaBrush, StrokeThickness = 1.6,
                            IsHitTestVisible = false, Tag = "elo-linha:" + filho
                        };
                        Panel.SetZIndex(ln, 27);
                        _canvasFolha.Children.Add(ln);
                        // One 8 px dot is centered on each end of the line.
                        foreach (Point pp in new[] { alvoP, filhoP })
                        {
                            System.Windows.Shapes.Ellipse bolinha = new()
                            { Width = 8, Height = 8,
                              Fill = ArtemisTheme.MarcaAssociadaBrush, IsHitTestVisible = false };
                            System.Windows.Controls.Canvas.SetLeft(bolinha, pp.X - 4);
                            System.Windows.Controls.Canvas.SetTop(bolinha, pp.Y - 4);
                            Panel.SetZIndex(bolinha, 28);
                            _canvasFolha.Children.Add(bolinha);
                        }
                        // Rótulo do espaço, clicável (abre o cartão do objeto)
                        System.Windows.Controls.Border etq = new()
                        {
                            Background = ArtemisTheme.FundoCardBrush,
                            BorderBrush = ArtemisTheme.MarcaAssociadaBrush,
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(7),
                            Padding = new Thickness(6, 0, 6, 0),
                            Cursor = Cursors.Hand,
                            Tag = "elo-etiqueta:" + filho,
                            ToolTip = "Clique para editar o espaço"
                        };
                        etq.Child = _RotuloDoElo(p, e);
                        etq.MouseLeftButtonDown += (s, ev) =>
                            { ev.Handled = true; _eloCartaoFilho = fc; _RenderFolha(); };
                        // The link is copied so that each hover handler highlights its own link.
                        EloDeFolha e1 = e;
                        etq.MouseEnter += (s, ev) => _RealcarElo(p, e1, true);
                        etq.MouseLeave += (s, ev) => _RealcarElo(p, e1, false);
                        // The visible line ignores hit tests, so this transparent 7 px line on top
                        // is what takes hover and clicks along the link.
                        System.Windows.Shapes.Line hit = new()
                        {
                            X1 = alvoP.X, Y1 = alvoP.Y, X2 = filhoP.X, Y2 = filhoP.Y,
                            Stroke = Brushes.Transparent, StrokeThickness = 7,
                            Cursor = Cursors.Hand, ToolTip = "Clique para editar a folga. O X no rótulo solta",
                            Tag = "elo-linha-hit:" + filho
                        };
                        hit.MouseEnter += (s, ev) => _RealcarElo(p, e1, true);
                        hit.MouseLeave += (s, ev) => _RealcarElo(p, e1, false);
                        hit.MouseLeftButtonDown += (s, ev) =>
                            { ev.Handled = true; _eloCartaoFilho = fc; _RenderFolha(); };
                        Panel.SetZIndex(hit, 27);
                        _canvasFolha.Children.Add(hit);
                        // The label sits at the line midpoint, 5 px to the right and 8 px up.
                        System.Windows.Controls.Canvas.SetLeft(etq, (alvoP.X + filhoP.X) / 2 + 5);
                        System.Windows.Controls.Canvas.SetTop(etq, (alvoP.Y + filhoP.Y) / 2 - 8);
                        Panel.SetZIndex(etq, 29);
                        _canvasFolha.Children.Add(etq);
                    }
                }
            }

            // The card is drawn only while its child still has a box and at least one link.
            // Otherwise the key is cleared, so a released or missing child does not reopen it
            // later.
            if (_eloCartaoFilho != null && cx.ContainsKey(_eloCartaoFilho)
                && p.Elos.Any(e => e.Filho == _eloCartaoFilho))
            {
                _DesenharCartaoElo(p, cx, _eloCartaoFilho);
            }
            else
            {
                _eloCartaoFilho = null;
            }

            // The link list follows the same rule as the card, using its own key.
            if (_eloListaFilho != null && cx.ContainsKey(_eloListaFilho)
                && p.Elos.Any(e => e.Filho == _eloListaFilho))
            {
                _DesenharListaDeElos(p, cx, _eloListaFilho);
            }
            else
            {
                _eloListaFilho = null;
            }
        }

        if (_eloModo)
        {
            _DesenharCamadaElo(p);
        }
    }

    /// <summary>Texto do espaço do rótulo: um número, ou “X x Y” com os dois eixos.</summary>
    private static string _TextoDoEspaco(EloDeFolha e)
    {
        // Gaps are taken as absolute values, and an axis the link does not use counts as 0.
        double dx = e.TemX ? Math.Abs(e.EspacoX) : 0,
               dy = e.TemY ? Math.Abs(e.EspacoY) : 0;
        Func<double, string> fmt = v =>
          v.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR"));
        // Both gaps above 0.05 give "X x Y"; otherwise only the larger one is shown. Example: X
        // −12.5 and Y 4 give "12,5 x 4 mm"; with Y at 0 the result is "12,5 mm".
        return dx > .05 && dy > .05
          ? fmt(dx) + " x " + fmt(dy) + " mm"
          : fmt(Math.Max(dx, dy)) + " mm";
    }

    /// <summary>
    ///   Cartão do associar, ao lado do objeto: cada elo do objeto com o ponto, a folga
    /// em X/Y e o botão de soltar.
    /// </summary>
    private void _DesenharCartaoElo(PranchaTela p, Dictionary<string, CaixaDeElo> cx, string filho)
    {
        System.Windows.Controls.Border cart = new()
        {
            Width = 214,
            Background = ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.BotaoPrimarioBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10),
            Tag = "elo-cartao"
        };
        // Clicks inside the card are marked handled so they do not reach the elements under it.
        cart.MouseLeftButtonDown += (s, e) => e.Handled = true;
        System.Windows.Controls.StackPanel pilha = new();
        foreach (EloDeFolha el in p.Elos.Where(x => x.Filho == filho).ToList())
        {
            CaixaDeElo caAlvo;
            // The target is named "Linha do carimbo" for the stamp-line type, by its box name when
            // it has a box, or by its raw key otherwise.
            string rAlvo = el.AlvoTipo == "l" ? "Linha do carimbo"
              : cx.TryGetValue(el.Alvo, out caAlvo) ? caAlvo.Nome : el.Alvo;
            pilha.Children.Add(new TextBlock
            {
                Text = "Preso a " + rAlvo, FontSize = 11, FontWeight = FontWeights.SemiBold,
                FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoTituloBrush,
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = rAlvo
            });
            System.Windows.Controls.Grid pt = new() { Margin = new Thickness(0, 4, 0, 4) };
            pt.ColumnDefinitions.Add(new() { Width = new GridLength(58) });
            pt.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            UniformGridDeElo grade = new(3, 3);
            // The nine dots form a 3×3 grid whose index is the child point index, so index 4 is
            // the center. The filled dot is the current PontoFilho.
            for (int i = 0; i < 9; i++)
            {
                int ic = i;
                System.Windows.Shapes.Ellipse eli = new()
                {
                    Width = 10, Height = 10, Margin = new Thickness(3),
                    Stroke = ArtemisTheme.BotaoPrimarioBrush, StrokeThickness = 1.2,
                    Fill = el.PontoFilho == i ? ArtemisTheme.MarcaAssociadaBrush : Brushes.Transparent,
                    Cursor = Cursors.Hand, Tag = "elo-grade:" + i
                };
                eli.MouseLeftButtonDown += (s, ev) =>
                    { ev.Handled = true; _EditarElo(p, el, () => _TrocarPontoFilho(p, cx, el, ic)); };
                grade.Children.Add(eli);
            }

            pt.Children.Add(grade);
            System.Windows.Controls.StackPanel num = new();
            // Gap boxes appear only for the axes the link uses, and each writes its own axis.
            if (el.TemX)
            {
                num.Children.Add(_CaixaEspaco("X", el.EspacoX, "elo-espaco-x",
                  v => _EditarElo(p, el, () => el.EspacoX = v)));
            }

            if (el.TemY)
            {
                num.Children.Add(_CaixaEspaco("Y", el.EspacoY, "elo-espaco-y",
                  v => _EditarElo(p, el, () => el.EspacoY = v)));
            }

            System.Windows.Controls.Grid.SetColumn(num, 1);
            pt.Children.Add(num);
            pilha.Children.Add(pt);
            System.Windows.Controls.Button sol = _BotaoPill("Soltar", false, null, 11);
            sol.Padding = new Thickness(10, 2, 10, 2);
            sol.Tag = "elo-soltar";
            sol.Margin = new Thickness(0, 0, 0, 6);
            // Soltar releases only this link, leaving the child's other links in place.
            sol.Click += (s, ev) => _SoltarElos(p, new List<EloDeFolha> { el });
            pilha.Children.Add(sol);
        }

        System.Windows.Controls.Button fecha = _BotaoPill("Fechar", false, null, 11);
        fecha.Padding = new Thickness(10, 2, 10, 2);
        fecha.Tag = "elo-cartao-fechar";
        fecha.Click += (s, ev) =>
            { _eloCartaoFilho = null; _RenderFolha(); };
        pilha.Children.Add(fecha);
        cart.Child = pilha;

        // The indexer throws on a missing key, so callers must first check that the child has a
        // box, as _DesenharElos does.
        CaixaDeElo c = cx[filho];
        Point pFilho = _PxDe(c.X1, c.Y1);
        // The card goes 8 px right of the box. If its 214 px width would pass the sheet's right
        // edge, it moves 222 px (214 + 8) left of the box's left edge, but no further left than
        // OX.
        double px = pFilho.X + 8;
        if (px + 214 > _geoFolha.OX + _geoFolha.FolhaW)
        {
            px = Math.Max(_geoFolha.OX, _PxDe(c.X0, 0).X - 222);
        }
        System.Windows.Controls.Canvas.SetLeft(cart, px);
        // Top is clamped between the sheet top and 170 px above the sheet bottom.
        System.Windows.Controls.Canvas.SetTop(cart, Math.Max(_geoFolha.OY,
          Math.Min(pFilho.Y, _geoFolha.OY + _geoFolha.FolhaH - 170)));
        Panel.SetZIndex(cart, 45);
        _canvasFolha.Children.Add(cart);
    }

    /// <summary>Caixa do espaço: a letra do eixo e “mm” juntos à caixa.</summary>
    private FrameworkElement _CaixaEspaco(string eixo, double valor, string tag, Action<double> mudou)
    {
        System.Windows.Controls.Grid lin = new() { Margin = new Thickness(0, 0, 0, 3) };
        // Three columns hold the axis letter, a stretching text box and the "mm" unit.
        lin.ColumnDefinitions.Add(new() { Width = new GridLength(M_RAIO_CHIP) });
        lin.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        lin.ColumnDefinitions.Add(new() { Width = new GridLength(M_S6) });
        lin.Children.Add(new TextBlock
        {
            Text = eixo, FontSize = 10.5, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center
        });
        System.Windows.Controls.TextBox caixa = _CaixaDialogo(
            valor.ToString("0.#", CultureInfo.GetCultureInfo("pt-BR")), 22, false);
        caixa.FontSize = 10.5;
        caixa.Height = 22;
        caixa.Padding = new Thickness(3, 0, 3, 0);
        caixa.Tag = tag;
        Action gravar = () =>
        {
            // A comma is turned into a dot and the text is parsed as invariant, so "7,5" gives
            // 7.5. Text that fails to parse, or differs by 0.001 or less from the shown value,
            // changes nothing.
            if (double.TryParse((caixa.Text ?? "").Replace(',', '.'),
                  NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
              && Math.Abs(v - valor) > 1e-3)
            {
                mudou(v);
            }
        };
        // Leaving the box saves and then calls _RenderAdiadoSeHouver; Enter only saves and keeps
        // focus in the box.
        caixa.LostFocus += (s, e) => { gravar(); _RenderAdiadoSeHouver(); };
        caixa.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Return) { e.Handled = true; gravar(); }
        };
        System.Windows.Controls.Grid.SetColumn(caixa, 1);
        lin.Children.Add(caixa);
        System.Windows.Controls.TextBlock unid = new()
        {
            Text = "mm", FontSize = ESCALA_MAX, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(3, 0, 0, 0)
        };
        System.Windows.Controls.Grid.SetColumn(unid, 2);
        lin.Children.Add(unid);
        return lin;
    }

    private void _EditarElo(PranchaTela p, EloDeFolha e, Action acao)
    {
        // The change is applied first, so _DepoisDeEditar(false, true) sees the link already
        // updated.
        acao();
        _DepoisDeEditar(false, true);
    }

    private void _TrocarPontoFilho(PranchaTela p, Dictionary<string, CaixaDeElo> cx,
      EloDeFolha e, int ponto)
    {
        // With no box for the child, no compensation is possible, so only the point index changes.
        if (!cx.TryGetValue(e.Filho, out CaixaDeElo c))
        {
            e.PontoFilho = ponto;
            return;
        }
        // Mudar o ponto compensa a folga para o objeto não sair do lugar
        e.EspacoX += c.PX(ponto) - c.PX(e.PontoFilho);
        e.EspacoY += c.PY(ponto) - c.PY(e.PontoFilho);
        e.PontoFilho = ponto;
    }

    /// <summary>Associar elos: parte do objeto escolhido no detalhamento.</summary>
    private void _EntrarEloModo(string chave, int pontoFilho = -1, bool arraste = false)
    {
        // The sheet comes from _chaveSel, not from chave; nothing happens when there is no sheet.
        PranchaTela p = _edicao.Prancha(_chaveSel);
        if (p == null)
        {
            return;
        }
        // A new sheet is refused while not in align mode, and the reason is shown in the footer.
        if (p.Nova && !_alinharModo)
        {
            _avisoTela = "Aplique a prancha nova antes de associar";
            _AtualizarRodapeTelaNova();
            return;
        }
        _eloFilhos = new List<string>();
        // Seleção de vários objetos: todos os marcados vão ao mesmo alvo
        if (_eloSelecao != null && _eloSelecao.Count > 1)
        {
            _eloFilhos.AddRange(_eloSelecao);
        }
        else
        {
            _eloFilhos.Add(chave);
        }
        _eloModo = true;
        _eloArraste = arraste;
        _eloPontoFilho = pontoFilho;
        // Elo nos dois eixos por padrão
        _eloEixos = "XY";
        // Each entry resets the defaults (linked in line, 5 mm gap) and clears the leftover
        // transient state from any earlier session.
        _eloEmLinha = true;
        _eloEspaco = 5;
        _eloAlvoPerto = null;
        _eloCartaoFilho = null;
        _eloPontos = null;
        _eloMeioFilho = null;
        _eloUltimoPt = null;
        _eloZoomou = false;
        _RenderFolha();
    }

    private void _SairEloModo()
    {
        // Leaving also turns off align mode and clears the transient link fields, so the next
        // entry starts clean.
        _alinharModo = false;
        _eloModo = false;
        _eloArraste = false;
        _eloFilhos = null;
        _eloCamada = null;
        _eloPontos = null;
        _eloAlvoPerto = null;
        _eloLinhaRoxa = null;
        _eloRecusadoPerto = null;
        _eloUltimoPt = null;
        _RenderFolha();
    }
}
