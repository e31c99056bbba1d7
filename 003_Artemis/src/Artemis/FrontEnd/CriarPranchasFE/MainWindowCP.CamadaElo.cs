using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE;

public partial class MainWindowCP
{
    // --- camada visual: pontos de encaixe da prancha-filho + barra de opções ---
    private void _DesenharCamadaElo(PranchaTela p)
    {
        // Before layout ActualWidth can be 0. Keeping the size at least 1 leaves a layer that
        // exists and can be hit-tested.
        _eloCamada = new Canvas
        {
            Background = System.Windows.Media.Brushes.Transparent,
            Width = Math.Max(1, _canvasFolha.ActualWidth),
            Height = Math.Max(1, _canvasFolha.ActualHeight),
            Tag = "elo-camada",
            Cursor = System.Windows.Input.Cursors.Cross
        };
        // This sits above the sheet's other drawings so the layer gets the mouse first.
        Panel.SetZIndex(_eloCamada, 40);

        _eloCamada.MouseMove += (s, e) => _EloMover(_PosMouse(e, _canvasFolha));
        _eloCamada.MouseLeftButtonDown += (s, e) =>
        {
            // The click is marked handled so the sheet canvas underneath does not also act on it.
            e.Handled = true;
            if (!_eloArraste) _EloClicar(_PosMouse(e, _canvasFolha));
        };
        _eloCamada.MouseLeftButtonUp += (s, e) =>
        {
            if (!_eloArraste) return;
            e.Handled = true;
            var fim = _PosMouse(e, _canvasFolha);
            // This must stay before ReleaseMouseCapture. Releasing fires LostMouseCapture, and if
            // _eloArraste were still true that handler would leave link mode.
            _eloArraste = false;
            _eloCamada.ReleaseMouseCapture();
            // um toque sem movimento só tira a linha roxa; com movimento, o
            // arraste é solto no ponto em que terminou
            if ((fim - _eloDownPx).Length < 4 && !_eloZoomou) { _TirarLinhaRoxa(); return; }
            _EloSoltarArraste(fim);
        };
        // se a captura se perde sozinha (um diálogo aberto, o foco indo a outra
        // janela) o arraste morria mudo -- aqui ele sai do modo
        var camadaDesta = _eloCamada;
        _eloCamada.LostMouseCapture += (s, e) =>
        {
            // The check runs only while a drag is live, on the layer that is still current and
            // still attached. Line 43 clears _eloArraste before the layer releases capture, so our
            // own release never exits the mode. An old layer dropped by a redraw losing capture
            // doesn't either.
            if (_eloArraste && ReferenceEquals(camadaDesta, _eloCamada) && camadaDesta.Parent != null)
                _SairEloModo();
        };

        _canvasFolha.Children.Add(_eloCamada);

        var caixas = _CaixasDaFolha(p);

        // no arraste, a linha roxa vai do ponto escolhido do filho (ou de
        // onde o arraste começou) até o mouse
        if (_eloArraste)
        {
            var origem = _eloDownPx;
            // With a single child and a chosen point, the line starts at that point instead of
            // where the press happened.
            if (_eloFilhos.Count == 1 && _eloPontoFilho >= 0
                && caixas.TryGetValue(_eloFilhos[0], out var cxf))
                origem = _PxDe(cxf.PX(_eloPontoFilho), cxf.PY(_eloPontoFilho));
            var atual = _eloUltimoPt ?? _eloDownPx;
            _eloLinhaRoxa = new System.Windows.Shapes.Line {
                X1 = origem.X, Y1 = origem.Y, X2 = atual.X, Y2 = atual.Y,
                Stroke = ArtemisTheme.MarcaAssociadaBrush, StrokeThickness = 1.8,
                IsHitTestVisible = false, Tag = "elo-linha-roxa" };
            _eloCamada.Children.Add(_eloLinhaRoxa);
            // a captura é o que garante receber o MouseUp do arraste; se ela
            // falha agora, tenta de novo quando a janela assentar
            if (!_eloCamada.CaptureMouse())
            {
                // This runs at Loaded priority, after layout. The guard skips the retry if the
                // drag ended or the layer was replaced in the meantime.
                _canvasFolha.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_eloArraste && ReferenceEquals(camadaDesta, _eloCamada))
                        camadaDesta.CaptureMouse();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }
        else { _eloLinhaRoxa = null; }

        // os pontos de encaixe de cada filho
        foreach (var f in _eloFilhos)
        {
            if (!caixas.TryGetValue(f, out var cx)) continue;
            double larg = (cx.X1 - cx.X0) * _geoFolha.Escala;
            double alt = (cx.Y1 - cx.Y0) * _geoFolha.Escala;
            for (int k = 0; k < 9; k++)
            {
                // The chosen point is drawn even when the box is too small for it, so the
                // selection never disappears.
                if (!_PontoCabe(k, larg, alt) && k != _eloPontoFilho) continue;
                var ponto = _PxDe(cx.PX(k), cx.PY(k));
                bool ativo = _eloFilhos.Count == 1 && _eloPontoFilho == k;
                var dot = new System.Windows.Shapes.Ellipse { Width = 11, Height = 11,
                    Stroke = ArtemisTheme.MarcaAssociadaBrush, StrokeThickness = 1.4,
                    Fill = ativo ? ArtemisTheme.MarcaAssociadaBrush : ArtemisTheme.FundoCardBrush,
                    IsHitTestVisible = false, Tag = $"elo-ponto-filho:{k}" };
                // Offsetting by 5.5, half of the 11 px diameter, centres the dot on the point.
                Canvas.SetLeft(dot, ponto.X - 5.5);
                Canvas.SetTop(dot, ponto.Y - 5.5);
                _eloCamada.Children.Add(dot);
            }
            // com um só filho entram as linhas do meio, e acende a que está
            // valendo -- só se a caixa tiver lugar para elas
            if (_eloFilhos.Count == 1
                && larg >= CABE_MEIO_PX && alt >= CABE_MEIO_PX)
            {
                _eloCamada.Children.Add(_LinhaDoMeio(cx, "X", _eloMeioFilho == "X", false,
                    "elo-meio-filho:X"));
                _eloCamada.Children.Add(_LinhaDoMeio(cx, "Y", _eloMeioFilho == "Y", false,
                    "elo-meio-filho:Y"));
            }
        }

        // a barra: eixos ou espaço e cancelar -- espaço, conforme o destino
        // for uma coluna ou uma pilha
        var barra = new Border
        {
            Background = ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.MarcaAssociadaBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 4, 8, 4),
            Tag = "elo-barra"
        };
        // The bar lies inside the layer, so clicks and moves over it would bubble up to the
        // layer's handlers. Swallowing them keeps chips from triggering a target pick.
        barra.MouseLeftButtonDown += (s, e) => e.Handled = true;
        barra.MouseMove += (s, e) => e.Handled = true;
        var linha = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        // com o botão de alinhar o que o clique faz é só alinhar -- a barra
        // de encaixar (eixos ou espaço) cede o lugar à de alinhar
        if (_alinharModo) _MontarBarraAlinhar(linha);
        else
        {
            // o aviso vem antes das instruções
            _AvisoJaPresoNaFaixa(p, linha);

            linha.Children.Add(new TextBlock
            {
                Text = _eloFilhos.Count > 1
                    ? $"Clique no ponto do alvo: {_eloFilhos.Count} elementos"
                    : _eloMeioFilho != null
                        ? "Meio escolhido: clique no ponto ou no meio do alvo"
                        : "Clique no ponto ou na linha do meio do alvo",
                FontSize = 11, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            // com vários filhos o destino é uma COLUNA (em linha) ou uma
            // PILHA (em pilha): a escolha aparece no lugar dos eixos, e
            // o espaço vem ao lado dela
            if (_eloFilhos.Count > 1)
            {
                linha.Children.Add(_ChipElo("Em linha", _eloEmLinha, "elo-em-linha",
                    () => { _eloEmLinha = true; _RenderFolha(); }));
                linha.Children.Add(_ChipElo("Em pilha", !_eloEmLinha, "elo-em-pilha",
                    () => { _eloEmLinha = false; _RenderFolha(); }));

                linha.Children.Add(new TextBlock
                {
                    Text = "Espaço", FontSize = 11, FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 3, 0)
                });
                // The value is shown with a pt-BR comma. The parser below accepts either comma or
                // point.
                var txtEspaco = _CaixaDialogo(_eloEspaco.ToString("0.#",
                    CultureInfo.GetCultureInfo("pt-BR")), 22, false);
                txtEspaco.Width = 40; txtEspaco.Height = 22; txtEspaco.FontSize = 10.5;
                txtEspaco.Padding = new Thickness(3, 0, 3, 0);
                txtEspaco.Tag = "elo-espaco";
                txtEspaco.TextChanged += (s, e) =>
                {
                    // Text that fails to parse leaves the previous spacing in place. No redraw is
                    // made, so typing keeps focus in the box.
                    if (double.TryParse((txtEspaco.Text ?? "").Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        _eloEspaco = v;
                };
                linha.Children.Add(txtEspaco);
            }
            else
            {
                linha.Children.Add(_ChipElo("X e Y", _eloEixos == "XY", "elo-eixos-xy",
                    () => { _eloEixos = "XY"; _RenderFolha(); }));
                linha.Children.Add(_ChipElo("Só X", _eloEixos == "X", "elo-eixos-x",
                    () => { _eloEixos = "X"; _RenderFolha(); }));
                linha.Children.Add(_ChipElo("Só Y", _eloEixos == "Y", "elo-eixos-y",
                    () => { _eloEixos = "Y"; _RenderFolha(); }));
            }
        }
        linha.Children.Add(_ChipElo("Cancelar", false, "elo-cancelar", _SairEloModo));
        barra.Child = linha;
        Canvas.SetLeft(barra, _geoFolha.OX + 6);
        Canvas.SetTop(barra, _geoFolha.OY + 4);
        _eloCamada.Children.Add(barra);

        // com o mouse já conhecido, os alvos aparecem sem esperar o movimento
        if (_eloUltimoPt.HasValue) _EloMover(_eloUltimoPt.Value);
    }

    /// <summary>
    /// Linha do meio de uma caixa: na vertical para X, na horizontal para Y.
    /// Tracejada enquanto não está acesa; apagada fica na cor de dica e
    /// translúcida.
    /// </summary>
    private System.Windows.Shapes.Line _LinhaDoMeio(CaixaDeElo c, string eixo, bool acesa,
        bool apagada, string tag)
    {
        var a = eixo == "X" ? _PxDe(c.PX(4), c.Y1) : _PxDe(c.X0, c.PY(4));
        var b = eixo == "X" ? _PxDe(c.PX(4), c.Y0) : _PxDe(c.X1, c.PY(4));
        var l = new System.Windows.Shapes.Line
        {
            X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
            Stroke = apagada ? ArtemisTheme.TextoDicaBrush : ArtemisTheme.MarcaAssociadaBrush,
            StrokeThickness = acesa ? 2 : 1.2,
            Opacity = apagada ? 0.45 : 1,
            IsHitTestVisible = false, Tag = tag
        };
        // A dashed line marks a proposal that has not been chosen yet.
        if (!acesa) l.StrokeDashArray = [5, 3]; // a proposta, ainda não escolhida
        return l;
    }

    // um chip da barra de eixos, com o jeito de toque dos outros chips
    private FrameworkElement _ChipElo(string t, bool ativo, string tag, Action acao)
    {
        var b = _Chip(t, ativo, acao, null);
        b.Padding = new Thickness(8, 1, 8, 1);
        b.Margin = new Thickness(0, 0, 4, 0);
        b.Tag = tag;
        return b;
    }

    /// <summary>
    /// Os pontos onde a peça pode prender ou alinhar perto do mouse: os das
    /// caixas mais próximas (no máximo quatro, as menores primeiro), os dos
    /// carimbos sob o ponto, os da folha e os das linhas de encaixe.
    /// </summary>
    private List<PontoElo> _PontosDeAlvo(PranchaTela p, Point pt)
    {
        var pontos = new List<PontoElo>();
        var caixas = _CaixasDaFolha(p);
        void Add(string tipo, string id, CaixaDeElo c)
        {
            double larg = (c.X1 - c.X0) * _geoFolha.Escala;
            double alt = (c.Y1 - c.Y0) * _geoFolha.Escala;
            // os pontos um a um, só os que cabem na caixa; o do meio só nas
            // vistas, e só se a caixa tiver lugar para ele
            for (int i = 0; i < 9; i++)
            {
                // Order matters: the centre point is dropped outside views first. For views it is
                // then kept only when the box has room for it, and the other eight need
                // _PontoCabe.
                if (i == 4 && tipo != "v") continue; // o ponto do meio, só nas vistas
                if (i != 4 && !_PontoCabe(i, larg, alt)) continue;
                if (i == 4 && (larg < CABE_MEIO_PX || alt < CABE_MEIO_PX)) continue;
                pontos.Add(new PontoElo { Tipo = tipo, Id = id, Nome = c.Nome,
                    Ponto = i, X = c.PX(i), Y = c.PY(i) });
            }
            // nas vistas e imagens com lugar, as duas linhas do meio também
            // são alvo, uma por eixo
            if ((tipo == "v" || tipo == "i") && larg >= CABE_MEIO_PX && alt >= CABE_MEIO_PX)
                foreach (string meio in new[] { "X", "Y" })
                    pontos.Add(new PontoElo { Tipo = tipo, Id = id, Nome = c.Nome,
                        Ponto = 4, Meio = meio, X = c.PX(4), Y = c.PY(4),
                        X0 = c.X0, Y0 = c.Y0, X1 = c.X1, Y1 = c.Y1 });
        }

        // This is the pixel margin ESCALA_MAX turned into sheet units, so the reach around a box
        // stays the same on screen at any zoom.
        double folga = ESCALA_MAX / _geoFolha.Escala;
        double[] mm0 = _MmDoPx(pt);
        int _cont = 0;
        // The sheet box, stamp boxes (taken next from what lies under the point) and the children
        // being moved are left out. The smallest boxes come first, so nested items win over their
        // containers, and at most four are kept.
        foreach (var a in caixas
            .Where(kv => kv.Key != "p:" && !kv.Key.StartsWith("c:", StringComparison.Ordinal) && !_eloFilhos.Contains(kv.Key))
            .Where(kv => mm0[0] >= kv.Value.X0 - folga && mm0[0] <= kv.Value.X1 + folga
                      && mm0[1] >= kv.Value.Y0 - folga && mm0[1] <= kv.Value.Y1 + folga)
            .OrderBy(kv => (kv.Value.X1 - kv.Value.X0) * (kv.Value.Y1 - kv.Value.Y0)))
        {
            var k = a.Key.Split(':', 2);
            Add(k[0], k[1], a.Value);
            if (++_cont >= 4) break;
        }
        foreach (var al in _ElementosSobOPonto(p, pt).Where(q => q.Tipo == "carimbo"))
        {
            var ch = _ChaveDoAlvoTab(p, al);
            if (ch != null && caixas.TryGetValue(ch, out var cz)) Add("c", al.Id.ToString(CultureInfo.InvariantCulture), cz);
        }

        // The indexer throws if there is no "p:" entry. _CaixasDaFolha must always include the
        // sheet box.
        Add("p", "", caixas["p:"]);
        // os pontos das linhas de encaixe perto do mouse
        var enc = _EncaixesDe(p);
        if (enc != null && enc.Linhas.Count > 0)
        {
            double[] pImp = _MmDoPx(pt);
            // a janela do arraste (60 px)
            double folgaLinha = 60d / _geoFolha.Escala;
            var vistos = new HashSet<string>();
            foreach (var linha in enc.Linhas)
                for (int k = 0; k < 3; k++)
                {
                    double lx = linha.PX(k), ly = linha.PY(k);
                    if (Math.Abs(lx - pImp[0]) > folgaLinha || Math.Abs(ly - pImp[1]) > folgaLinha) continue;
                    // The key rounds to a half-unit grid, so line ends that coincide are offered
                    // once. For example, 10.1 and 10.2 both give 20 and merge, while 10.2 and 10.3
                    // give 20 and 21 and stay apart.
                    if (!vistos.Add($"{Math.Round(lx * 2)}|{Math.Round(ly * 2)}")) continue;
                    pontos.Add(new PontoElo { Tipo = "l",
                        Id = $"{enc.TipoCarimboId.ToString(CultureInfo.InvariantCulture)}:{linha.Indice.ToString(CultureInfo.InvariantCulture)}",
                        Ponto = k, X = lx, Y = ly, Interno = true,
                        Nome = "Linha do carimbo" });
                }
        }
        return pontos;
    }

    /// <summary>
    /// A chave do alvo para os ímãs, dado o elemento em que o clique caiu.
    /// Vista, título, forma e carimbo têm chave própria; a anotação vale
    /// pela imagem que a mostra, se houver. Os demais não são alvo.
    /// </summary>
    private string? _ChaveDoAlvoTab(PranchaTela p, AlvoTab a) => a.Tipo switch
    {
        "vista" => _ChaveDaVista(a.Id), "titulo" => "t:" + a.Id.ToString(CultureInfo.InvariantCulture),
        "forma" => _ChaveDaForma(a.FormaId), "carimbo" => "c:" + a.Id.ToString(CultureInfo.InvariantCulture),
        "anotacao" when !p.Imagens.Any(x => x.ElementoId == a.Id) => "e:" + a.Id.ToString(CultureInfo.InvariantCulture),
        "anotacao" => _ChaveDaImagem(a.Id),
        _ => null
    };

    // move a linha roxa e repinta os alvos sob o mouse
    private void _EloMover(Point pt)
    {
        var p = _edicao.Prancha(_chaveSel);
        if (p == null || !_eloModo || _eloCamada == null) return;
        _eloUltimoPt = pt;
        if (_eloLinhaRoxa != null) { _eloLinhaRoxa.X2 = pt.X; _eloLinhaRoxa.Y2 = pt.Y; }
        _eloPontos = _PontosDeAlvo(p, pt);
        var achou = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var alvo in _eloPontos)
        {
            var chave = $"{alvo.Tipo}:{alvo.Id}";
            // Many points share one key (the nine points of a box), so refusal is worked out once
            // per key. In link mode a target is refused if attaching any child to it on both axes
            // would close a cycle.
            if (!achou.TryGetValue(chave, out bool r))
            {
                if (_alinharModo) { r = _AlinharRecusa(chave); }
                else r = _eloFilhos.Any(f =>
                    MotorDeElos.CriariaCiclo(p.Elos, f, chave, "XY"));
                achou[chave] = r;
            }
            alvo.Recusado = r;
        }
        // apaga os pontos de alvo desenhados antes
        for (int i = _eloCamada.Children.Count - 1; i >= 0; i--)
            if (_eloCamada.Children[i] is FrameworkElement fe && fe.Tag is string tg
                && tg.StartsWith("elo-ponto-alvo", StringComparison.Ordinal))
                _eloCamada.Children.RemoveAt(i);
        _eloAlvoPerto = null; _eloRecusadoPerto = null;
        // pontos: mira de 9 px, e o mais próximo de cada classe (aceito ou
        // recusado) fica marcado
        double MIRA_PONTO = 9, dAlvo = MIRA_PONTO, dRec = MIRA_PONTO;
        foreach (var alvo in _eloPontos)
        {
            double d = (_PxDe(alvo.X, alvo.Y) - pt).Length;
            if (alvo.Meio != null) continue; // a linha do meio decide à parte logo abaixo
            // The test is <= rather than <, so on equal distance the later point in _eloPontos
            // wins. Accepted and refused targets keep separate nearest marks.
            if (alvo.Recusado) { if (d <= dRec) { dRec = d; _eloRecusadoPerto = alvo; } }
            else if (d <= dAlvo) { dAlvo = d; _eloAlvoPerto = alvo; }
        }
        // sem ponto por perto, vale a linha do meio mais perto do mouse
        if (_eloAlvoPerto == null && _eloRecusadoPerto == null)
        {
            double MIRA_LINHA = 5, dLinha = MIRA_LINHA;
            foreach (var alvo in _eloPontos)
            {
                if (alvo.Meio == null) continue;
                var q0 = _PxDe(alvo.X0, alvo.Y1);
                var q1 = _PxDe(alvo.X1, alvo.Y0);
                // Sheet Y and screen Y run opposite ways here: X0,Y1 maps to the top-left pixel
                // and X1,Y0 to the bottom-right. The box is widened by the 5 px aim on each side.
                if (pt.X < q0.X - MIRA_LINHA || pt.X > q1.X + MIRA_LINHA
                    || pt.Y < q0.Y - MIRA_LINHA || pt.Y > q1.Y + MIRA_LINHA) continue;
                var m = _PxDe(alvo.X, alvo.Y);
                double d = alvo.Meio == "X" ? Math.Abs(pt.X - m.X) : Math.Abs(pt.Y - m.Y);
                if (d > dLinha) continue;
                dLinha = d;
                // A nearer line replaces the mark of the other class, so at most one of
                // _eloAlvoPerto and _eloRecusadoPerto is set after this loop.
                if (alvo.Recusado) { _eloRecusadoPerto = alvo; _eloAlvoPerto = null; }
                else { _eloAlvoPerto = alvo; _eloRecusadoPerto = null; }
            }
        }
        foreach (var alvo in _eloPontos)
        {

            var a = _PxDe(alvo.X, alvo.Y);
            bool perto = ReferenceEquals(alvo, _eloAlvoPerto);
            if (alvo.Meio != null)
            {
                // Only the box edges matter for drawing the line, so the name is left empty.
                _eloCamada.Children.Add(_LinhaDoMeio(new CaixaDeElo(alvo.X0, alvo.Y0, alvo.X1, alvo.Y1, ""),
                    alvo.Meio, acesa: perto, apagada: alvo.Recusado, tag: $"elo-ponto-alvo-meio:{alvo.Meio}"));
                continue;
            }
            // Points of stamp fitting lines are drawn smaller, at radius 3.5 instead of 5.5.
            double r = alvo.Interno ? 3.5 : 5.5; // os pontos das linhas de encaixe são menores
            var dot = new System.Windows.Shapes.Ellipse { Width = r * 2, Height = r * 2,
                Stroke = alvo.Recusado ? ArtemisTheme.TextoDicaBrush
                    : alvo.Interno ? ArtemisTheme.MarcaAssociadaBrush : ArtemisTheme.BotaoPrimarioBrush,
                StrokeThickness = 1.3,
                Fill = perto ? ArtemisTheme.MarcaAssociadaBrush : ArtemisTheme.FundoCardBrush,
                Opacity = alvo.Recusado ? 0.45 : 1,
                IsHitTestVisible = false,
                Tag = (alvo.Recusado ? "elo-ponto-alvo-apagado:" : "elo-ponto-alvo:") + alvo.Tipo };
            Canvas.SetLeft(dot, a.X - r);
            Canvas.SetTop(dot, a.Y - r);
            _eloCamada.Children.Add(dot);
        }
        // a etiqueta diz o que o clique faz no alvo mais perto
        if (_eloAlvoPerto != null)
        {
            var a = _PxDe(_eloAlvoPerto.X, _eloAlvoPerto.Y);
            string txt = _alinharModo
                ? (_eloAlvoPerto.Meio != null ? "Alinhar pelo meio" : "Alinhar aqui")
                : (_eloAlvoPerto.Meio != null ? "Alinhar pelo meio" : "Prender aqui");
            var etq = new Border { Background = ArtemisTheme.MarcaAssociadaBrush,
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 1, 8, 1),
                IsHitTestVisible = false, Tag = "elo-ponto-alvo-etiqueta",
                Child = new TextBlock { Text = txt, FontSize = 10, FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoSobreAcentoBrush } };
            // The label is not yet in the tree, so it is measured here to know its width before
            // placing it.
            etq.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // a etiqueta abre do outro lado quando não cabe na folha
            double ex = a.X + 8 + etq.DesiredSize.Width > _canvasFolha.ActualWidth - 2
                ? a.X - 8 - etq.DesiredSize.Width : a.X + 8;
            Canvas.SetLeft(etq, ex); Canvas.SetTop(etq, a.Y - 8);
            _eloCamada.Children.Add(etq);
        }
    }
}
