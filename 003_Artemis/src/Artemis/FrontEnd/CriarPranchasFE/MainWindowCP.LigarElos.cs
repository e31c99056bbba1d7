/*
 * Lets the user link sheet elements (views, images, legends) to reference points on other
 * elements, and shows the hover dots and corner circles that start a link. It also catches
 * unhandled UI exceptions raised by this screen, and finds the usable sheet area from the title
 * block PNG to warn when a view doesn't fit. Hovering a view border shows dots; pressing a dot or
 * corner circle enters link mode. A click or drag release then reaches _EloLigar, which checks
 * conflicts and cycles through MotorDeElos, appends to p.Elos and resets the shared _elo* fields.
 * _EloMover refreshes _eloAlvoPerto and _eloRecusadoPerto before each decision.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;
using CriarVistas;
using Microsoft.Win32;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    /// <summary>Tela Criar Pranchas: escolhe as vistas, organiza em prancha e aplica.</summary>
    public partial class MainWindowCP
    {
        /// <summary>
        /// Handles a click while link mode is on. With exactly one child it first tries to pick
        /// that child's own reference point or its middle axis; if neither is hit, the click links
        /// to the nearby target or shows why it was refused. It does nothing outside link mode or
        /// without a selected sheet.
        /// </summary>
        private void _EloClicar(Point pt)
        {
            PranchaTela p = _edicao.Prancha(_chaveSel);
            if (p == null || !_eloModo)
            {
                return;
            }

            // Only a single child can choose its own point or middle axis; multi-child bundles are
            // placed by MotorDeElos.Paralelo instead.
            if (_eloFilhos.Count == 1)
            {
                Dictionary<string, CaixaDeElo> cx = _CaixasDaFolha(p);
                if (cx.TryGetValue(_eloFilhos[0], out CaixaDeElo cFilho))
                {
                    // Hit-tests the eight edge and corner points within 9 px of the click. Index 4
                    // is the centre, which is reached only through the axis test below.
                    for (int i = 0; i < 9; i++)
                    {
                        if (i == 4)
                        {
                            continue;
                        }

                        if ((_PxDe(cFilho.PX(i), cFilho.PY(i)) - pt).Length <= 9)
                        {
                            // Clicking the already chosen point deselects it (-1), so a second
                            // click undoes the first. A chosen point also cancels any middle-axis
                            // choice.
                            _eloPontoFilho = _eloPontoFilho == i ? -1 : i;
                            _eloMeioFilho = null;
                            _RenderFolha();
                            return;
                        }
                    }
                }

                _EloMover(pt);
                // The middle-axis test runs only when no target or refused target is near, so a
                // nearby target always wins. It also needs the child box to be at least
                // CABE_MEIO_PX wide and tall on screen.
                if (_eloAlvoPerto == null && _eloRecusadoPerto == null && cx.TryGetValue(_eloFilhos[0], out CaixaDeElo cCab)
                    && (cCab.X1 - cCab.X0) * _geoFolha.Escala >= CABE_MEIO_PX
                    && (cCab.Y1 - cCab.Y0) * _geoFolha.Escala >= CABE_MEIO_PX)
                {
                    // pMin pairs X0 with Y1 because sheet y counts from the bottom, so Y1 gives
                    // the smaller screen Y. The two points bound the box on screen.
                    Point cMeio = _PxDe(cCab.PX(4), cCab.PY(4));
                    Point pMin = _PxDe(cCab.X0, cCab.Y1);
                    Point pMax = _PxDe(cCab.X1, cCab.Y0);
                    if (pt.X >= pMin.X && pt.X <= pMax.X && pt.Y >= pMin.Y && pt.Y <= pMax.Y)
                    {
                        // Within 5 px of the centre's screen X picks axis "X", otherwise within 5
                        // px of its Y picks "Y". X is tested first, so a click right on the centre
                        // chooses "X". Picking the same axis again clears it and resets the point
                        // to -1.
                        string eixo = Math.Abs(pt.X - cMeio.X) <= 5 ? "X" : Math.Abs(pt.Y - cMeio.Y) <= 5 ? "Y" : null;
                        if (eixo != null)
                        {
                            _eloMeioFilho = _eloMeioFilho == eixo ? null : eixo;
                            _eloPontoFilho = _eloMeioFilho != null ? 4 : -1;
                            _RenderFolha();
                            return;
                        }
                    }
                }
            }

            // _EloMover runs again so the nearness fields match this click even when the one-child
            // branch was skipped.
            _EloMover(pt);
            if (_eloAlvoPerto != null)
            {
                _EloLigar(p, _eloAlvoPerto, false, pt);
                return;
            }

            if (_eloRecusadoPerto != null)
            {
                // In align mode the refusal means the title moves with its view. Otherwise the
                // link would close a cycle.
                _avisoTela = _alinharModo
                    ? "Não dá: o título anda junto com a vista"
                    : "Não dá: esta associação fecharia um ciclo";
                _AtualizarRodapeTelaNova();
            }
        }

        /// <summary>
        /// Clears the purple drag line from the link layer if both exist. The field is nulled even
        /// when the layer is gone, so no stale reference survives.
        /// </summary>
        private void _TirarLinhaRoxa()
        {
            if (_eloLinhaRoxa != null)
            {
                _eloCamada?.Children.Remove(_eloLinhaRoxa);
            }

            _eloLinhaRoxa = null;
        }

        /// <summary>
        /// Ends a drag that started on a border dot or corner circle. The drop point decides the
        /// target, and Alt during the drop keeps the exact mouse offset. Dropping away from any
        /// target leaves link mode.
        /// </summary>
        private void _EloSoltarArraste(Point pt)
        {
            PranchaTela p = _edicao.Prancha(_chaveSel);
            if (p == null || !_eloModo)
            {
                return;
            }

            _EloMover(pt);
            _eloArraste = false;
            _TirarLinhaRoxa();
            if (_eloAlvoPerto != null)
            {
                _EloLigar(p, _eloAlvoPerto, _EloAlt, pt);
                return;
            }

            // Read before _SairEloModo runs, so the warning reflects the state at the moment of
            // release.
            bool recusou = _eloRecusadoPerto != null;
            _SairEloModo();
            if (recusou)
            {
                _avisoTela = "Não dá: esta associação fecharia um ciclo";
                _AtualizarRodapeTelaNova();
            }
        }

        /// <summary>Liga os elementos escolhidos no alvo que estiver perto, pelo ponto de referência.</summary>
        private string _EloLigar(PranchaTela p, PontoElo alvo, bool comAlt, Point pt)
        {
            // Align mode reuses this entry point but takes its own path.
            if (_alinharModo)
            {
                return _AlinharEm(p, alvo);
            }

            Dictionary<string, CaixaDeElo> cxs = _CaixasDaFolha(p);
            // A child key may be missing when the sheet changed since link mode began; no link is
            // added then.
            if (_eloFilhos.Any(f => !cxs.ContainsKey(f)))
            {
                return "A peça não está nesta prancha: comece a associação de novo";
            }

            // Target key in the same "type:id" form as child keys, so the cycle check can follow
            // child-to-target chains.
            string dono = alvo.Tipo + ":" + alvo.Id;
            string recusado = null;

            if (_eloFilhos.Count > 1)
            {
                // For several children MotorDeElos.Paralelo builds one link per child, using
                // _eloEspaco as spacing and _eloEmLinha for the layout. Each candidate is checked
                // against the existing links before any is added.
                List<EloDeFolha> feixe = MotorDeElos.Paralelo(_eloFilhos, alvo.Tipo, alvo.Id, alvo.Ponto, _eloEspaco, _eloEmLinha, alvo.X, alvo.Y);
                foreach (EloDeFolha f in feixe)
                {
                    if (MotorDeElos.Conflito(p.Elos, f.Filho, f.Eixos) != null)
                    {
                        recusado = "Um dos elementos já está associado neste eixo: solte antes";
                        break;
                    }

                    if (MotorDeElos.CriariaCiclo(p.Elos, f.Filho, f.Alvo, f.Eixos))
                    {
                        recusado = "Não dá: as associações fechariam um ciclo";
                        break;
                    }
                }

                // All-or-nothing: if any link of the bundle conflicts or would close a cycle, none
                // is added. On success the multi-selection is emptied.
                if (recusado == null)
                {
                    p.Elos.AddRange(feixe);
                    _eloSelecao.Clear();
                }
            }
            else
            {
                string filho = _eloFilhos[0];
                // A middle axis from the target takes priority over one chosen on the child. When
                // either exists, it replaces _eloEixos as the axes checked for cycles.
                string meioAlvo = alvo.Meio ?? _eloMeioFilho;
                string eixosReais = meioAlvo ?? _eloEixos;
                // The axis-conflict check applies only to normal links. A middle-axis link instead
                // removes any existing link on that axis (TirarEixo) before adding, so it replaces
                // rather than refuses.
                string preso = meioAlvo == null ? MotorDeElos.Conflito(p.Elos, filho, _eloEixos) : null;
                if (preso != null)
                {
                    recusado = "Este eixo já está preso a outro elemento: solte antes ou escolha Só X ou Só Y";
                }
                else if (MotorDeElos.CriariaCiclo(p.Elos, filho, dono, eixosReais))
                {
                    recusado = "Não dá: esta associação fecharia um ciclo";
                }
                else if (meioAlvo != null)
                {
                    MotorDeElos.TirarEixo(p.Elos, filho, meioAlvo);
                    p.Elos.Add(new EloDeFolha
                    {
                        Filho = filho, PontoFilho = _eloPontoFilho >= 0 ? _eloPontoFilho : 4, Eixos = meioAlvo,
                        AlvoTipo = alvo.Tipo, AlvoId = alvo.Id, PontoAlvo = alvo.Ponto, ReservaX = alvo.X, ReservaY = alvo.Y
                    });
                }
                else
                {
                    CaixaDeElo cf = _CaixasDaFolha(p)[filho];
                    int pf = _eloPontoFilho;
                    // Without a chosen point, picks the non-centre point nearest to the target by
                    // squared distance in sheet mm. Example: target at (100, 50), with a corner at
                    // (98, 49) giving 4 + 1 = 5 and an edge midpoint at (110, 49) giving 101; the
                    // corner wins.
                    if (pf < 0)
                    {
                        double melhor = double.MaxValue;
                        for (int i = 0; i < 9; i++)
                        {
                            if (i == 4)
                            {
                                continue;
                            }

                            double d = Math.Pow(cf.PX(i) - alvo.X, 2) + Math.Pow(cf.PY(i) - alvo.Y, 2);
                            if (d < melhor)
                            {
                                melhor = d;
                                pf = i;
                            }
                        }
                    }

                    var elo = new EloDeFolha
                    {
                        Filho = filho, PontoFilho = pf, Eixos = _eloEixos,
                        AlvoTipo = alvo.Tipo, AlvoId = alvo.Id, PontoAlvo = alvo.Ponto, ReservaX = alvo.X, ReservaY = alvo.Y
                    };
                    double x = cf.PX(pf);
                    double y = cf.PY(pf);
                    // With Alt the offset is measured from the mouse position in mm rather than
                    // from the child's point, so the child keeps its exact place.
                    if (comAlt)
                    {
                        double[] mm = _MmDoPx(pt);
                        x = mm[0];
                        y = mm[1];
                    }

                    // Offsets are stored from the target point, rounded to 0.1 mm. Example: child
                    // point x = 120.34 and target x = 100 give EspacoX = 20.3.
                    elo.EspacoX = Math.Round(x - alvo.X, 1);
                    elo.EspacoY = Math.Round(y - alvo.Y, 1);
                    p.Elos.Add(elo);
                }
            }

            if (recusado != null)
            {
                _avisoTela = recusado;
                _AtualizarRodapeTelaNova();
                return recusado;
            }

            // Leaves link mode by hand instead of through _SairEloModo and clears the drag and
            // layer state. _DepoisDeEditar then refreshes the screen after the change.
            _eloModo = false;
            _eloArraste = false;
            _eloFilhos = null;
            _eloCamada = null;
            _eloLinhaRoxa = null;
            _eloRecusadoPerto = null;
            _eloUltimoPt = null;
            _DepoisDeEditar(false, true);
            return null;
        }

        /// <summary>Ctrl ou Shift+clique soma o elemento à seleção de associar. Com uma seleção por clique comum, a primeira entra junto.</summary>
        private bool _EloCtrlClique(string chave)
        {
            if ((_Teclas & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
            {
                return false;
            }

            if (_eloSelecao == null)
            {
                _eloSelecao = new HashSet<string>();
            }

            string atual = _ChaveSelecionada();
            // When the set is empty and another element is already selected by a plain click, that
            // element joins first. Example: A is selected, then Ctrl+click on B gives {A, B}.
            if (_eloSelecao.Count == 0 && atual != null && atual != chave)
            {
                _eloSelecao.Add(atual);
            }

            // Remove-or-add toggles membership. A second Ctrl+click on B leaves {A}.
            if (!_eloSelecao.Remove(chave))
            {
                _eloSelecao.Add(chave);
            }

            _RenderFolha();
            return true;
        }

        /// <summary>
        /// Wires the sheet's keyboard and mouse-move handlers. Enter closes the open child list
        /// first; only when no list is open does it close the child card, so one press ends one of
        /// them.
        /// </summary>
        private void _LigarEloNaFolha(Grid page)
        {
            page.PreviewKeyDown += (s, e) =>
            {
                // Enter só termina a lista.
                if (e.Key == Key.Enter && _eloListaFilho != null)
                {
                    e.Handled = true;
                    _eloListaFilho = null;
                    _RenderFolha();
                    return;
                }

                if (e.Key == Key.Enter && _eloCartaoFilho != null)
                {
                    e.Handled = true;
                    _eloCartaoFilho = null;
                    _RenderFolha();
                }
            };
            // Every mouse move over the canvas feeds the border hover, which decides on its own
            // whether to show dots.
            _canvasFolha.MouseMove += (s, e) => _EloHoverBorda(_PosMouse(e, _canvasFolha));
        }

        /// <summary>
        /// Removes the hover dots from the canvas and forgets which border they belonged to, so the
        /// next hover rebuilds them.
        /// </summary>
        private void _LimparPontosDeBorda()
        {
            if (_eloPontosBorda == null)
            {
                return;
            }

            foreach (Border ponto in _eloPontosBorda)
            {
                _canvasFolha.Children.Remove(ponto);
            }

            _eloPontosBorda.Clear();
            _eloBordaDe = null;
        }

        /// <summary>Passar sobre um contorno de vista acende os 9 pontos: arraste um até o ponto do alvo e a vista liga.</summary>
        private void _EloHoverBorda(Point pt)
        {
            // No dots while _detId is set, while linking, while a tab is highlighted, or while the
            // left button is held, unless _rigPontoMouse is set. This keeps dots from appearing
            // mid-gesture.
            if (_detId != 0
                || _eloModo
                || _tabDestaque != null
                || (Mouse.LeftButton == MouseButtonState.Pressed && _rigPontoMouse == null))
            {
                return;
            }

            // Any active drag, handle or column edit, or a tool other than "selecionar", also
            // suppresses the dots.
            if (_arrFolhaEl != null || _arrImgEl != null || _arrTitEl != null
                || _alcaAtiva || _colAtiva
                || (_ferramenta != null && _ferramenta != "selecionar"))
            {
                return;
            }

            PranchaTela p = _edicao.Prancha(_chaveSel);
            if (p == null || !_geoFolha.Valida)
            {
                return;
            }

            string dentroDe = null;
            CaixaDeElo caixa = null;
            Dictionary<string, CaixaDeElo> cxs = _CaixasDaFolha(p);
            string viva = _ChaveSelecionada();
            foreach (KeyValuePair<string, CaixaDeElo> kv in cxs)
            {
                // Only view ("v:") and image ("i:") keys can start a border link. The live
                // selection is skipped because it has its own corner circles.
                if (!kv.Key.StartsWith("v:", StringComparison.Ordinal) && !kv.Key.StartsWith("i:", StringComparison.Ordinal))
                {
                    continue;
                }

                if (kv.Key == viva)
                {
                    continue;
                }

                VistaNaFolha vn = kv.Key.StartsWith("v:", StringComparison.Ordinal) ? p.Vista(long.Parse(kv.Key.Substring(2), CultureInfo.InvariantCulture)) : null;
                if (vn != null && vn.VistaTravada)
                {
                    continue;
                }

                Point ph = _PxDe(kv.Value.X0, kv.Value.Y1);
                Point pb = _PxDe(kv.Value.X1, kv.Value.Y0);
                // Outside test with a 6 px margin, then an edge test. Only points within 6 px of
                // an edge, inside or outside, count, so the box interior doesn't light the dots.
                // The first box in dictionary order that matches wins.
                if (pt.X < ph.X - 6 || pt.X > pb.X + 6 || pt.Y < ph.Y - 6 || pt.Y > pb.Y + 6)
                {
                    continue;
                }

                if (Math.Abs(pt.X - ph.X) <= 6 || Math.Abs(pt.X - pb.X) <= 6
                    || Math.Abs(pt.Y - ph.Y) <= 6 || Math.Abs(pt.Y - pb.Y) <= 6)
                {
                    dentroDe = kv.Key;
                    caixa = kv.Value;
                    break;
                }
            }

            // _eloBordaEscondida suppresses the dots for one border until the mouse leaves it.
            // Moving to any other border, or off all of them, clears the suppression.
            if (dentroDe != _eloBordaEscondida)
            {
                _eloBordaEscondida = null;
            }
            else if (dentroDe != null)
            {
                return;
            }

            // Same border as last time means the dots are already drawn, so they aren't rebuilt on
            // every mouse move.
            if (dentroDe == _eloBordaDe)
            {
                return;
            }

            _LimparPontosDeBorda();
            if (dentroDe == null)
            {
                return;
            }

            _eloBordaDe = dentroDe;
            _eloPontosBorda ??= new List<Border>();
            // Box size in screen px lets _PontoCabe drop points that would crowd a small box.
            double cw = (caixa.X1 - caixa.X0) * _geoFolha.Escala;
            double ch = (caixa.Y1 - caixa.Y0) * _geoFolha.Escala;
            for (int i = 0; i < 9; i++)
            {
                {
                    if (!_PontoCabe(i, cw, ch))
                    {
                        continue;
                    }

                    int indice = i;
                    string chaveOrigem = dentroDe;
                    Point centro = _PxDe(caixa.PX(i), caixa.PY(i));
                    var ponto = new Border
                    {
                        Width = 11, Height = 11, CornerRadius = new CornerRadius(5.5),
                        Background = ArtemisTheme.FundoCardBrush,
                        BorderBrush = ArtemisTheme.BotaoPrimarioBrush, BorderThickness = new Thickness(1.3),
                        Cursor = Cursors.Cross, ToolTip = "Arraste até o ponto do alvo", Tag = "elo-borda:" + i
                    };
                    // Pressing a dot marks the event handled so the sheet's own press handler
                    // doesn't also start a selection or drag. It records the press position and
                    // enters link mode from this point with dragging on.
                    ponto.MouseLeftButtonDown += (s, e) =>
                    {
                        e.Handled = true;
                        _eloDownPx = _PosMouse(e, _canvasFolha);
                        _EntrarEloModo(chaveOrigem, indice, true);
                    };
                    // Dots are 11 px, so subtracting 5.5 centres them on the reference point.
                    Canvas.SetLeft(ponto, centro.X - 5.5);
                    Canvas.SetTop(ponto, centro.Y - 5.5);
                    Panel.SetZIndex(ponto, 33);
                    _canvasFolha.Children.Add(ponto);
                    _eloPontosBorda.Add(ponto);
                }
            }
        }

        /// <summary>Quatro círculos azuis, um em cada canto, para ligar a vista a outra pelos dois cantos. Volta a lista de marcas.</summary>
        private List<FrameworkElement> _DesenharCirculosDeAssociar(PranchaTela p, string chave, bool semCantoDosBotoes)
        {
            // Returns the circles it added so the caller can track them. The list is empty for a
            // missing or new sheet or a key without a box.
            var marcas = new List<FrameworkElement>();
            if (p == null || p.Nova || !_CaixasDaFolha(p).TryGetValue(chave, out CaixaDeElo cx))
            {
                return marcas;
            }

            // Corner indices of the 3x3 point grid, row-major with column i % 3 and row i / 3.
            // Index 2 (top right) is left out when that corner holds the buttons.
            int[] cantos = { 0, 2, 6, 8 };
            foreach (int i in cantos)
            {
                if (i == 2 && semCantoDosBotoes)
                {
                    continue;
                }

                int indice = i;
                Point p0 = _PxDe(cx.PX(i), cx.PY(i));
                var ponto = new Border
                {
                    Width = 11, Height = 11, CornerRadius = new CornerRadius(5.5),
                    Background = ArtemisTheme.FundoCardBrush,
                    BorderBrush = ArtemisTheme.BotaoPrimarioBrush, BorderThickness = new Thickness(1.3),
                    Cursor = Cursors.Cross, ToolTip = "Clique ou arraste até o ponto do alvo", Tag = "elo-canto:" + i
                };
                ponto.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    _LimparTab();
                    _eloDownPx = _PosMouse(e, _canvasFolha);
                    _EntrarEloModo(chave, indice, true);
                };
                // Pushes each circle 9 px outward from its corner. Example: i = 2 gives dx = +9
                // (column 2) and dy = -9 (row 0), so it sits up and to the right. ZIndex 42 keeps
                // it above the border dots (33).
                double dx = i % 3 == 0 ? -9 : 9;
                double dy = i / 3 == 0 ? -9 : 9;
                Canvas.SetLeft(ponto, p0.X + dx - 5.5);
                Canvas.SetTop(ponto, p0.Y + dy - 5.5);
                Panel.SetZIndex(ponto, 42);
                _canvasFolha.Children.Add(ponto);
                marcas.Add(ponto);
            }

            return marcas;
        }

        /// <summary>Associar por um canto faz sentido em vista e imagem. Tabela, quadro e imagem fixada não receberiam o elo.</summary>
        private bool _TemCirculoDeAssociar(PranchaTela p, string chave)
        {
            // Keys are "v:", "i:" or "f:" followed by a number. Locked views and images get no
            // circle, and a legend ("f:") qualifies only when it is already the child of some
            // link; any other key returns false.
            if (string.IsNullOrEmpty(chave))
            {
                return false;
            }

            if (chave.StartsWith("v:", StringComparison.Ordinal))
            {
                VistaNaFolha vn = p.Vista(long.Parse(chave.Substring(2), CultureInfo.InvariantCulture));
                return vn != null && !vn.VistaTravada;
            }

            if (chave.StartsWith("i:", StringComparison.Ordinal))
            {
                long id = long.Parse(chave.Substring(2), CultureInfo.InvariantCulture);
                ImagemNaFolha im = p.Imagens.FirstOrDefault(x => x.ElementoId == id);
                return im != null && !im.Travada;
            }

            // A legenda também pode ser origem, quando já está associada.
            return chave.StartsWith("f:", StringComparison.Ordinal) && p.Elos.Any(e => e.Filho == chave);
        }

        /// <summary>
        /// Unlike _LimparPontosDeBorda, this forgets the dots without removing them from the
        /// canvas.
        /// </summary>
        private void _ZerarPontosDeBorda()
        {
            _eloPontosBorda?.Clear();
            _eloBordaDe = null;
        }

        /// <summary>
        /// Subscribes to dispatcher errors when the root loads and unsubscribes when the window
        /// closes. When embedded it also unsubscribes on unload, so no handler outlives the screen.
        /// </summary>
        private void _LigarErrosDaTela()
        {
            if (_rootBorder == null)
            {
                return;
            }

            _rootBorder.Loaded += (s, e) => _AssinarErros();
            if (_window != null)
            {
                _window.Closed += (s, e) => _TirarErros();
            }

            _rootBorder.Unloaded += (s, e) => { if (_embedded) { _TirarErros(); } };
        }

        /// <summary>
        /// Idempotent: a second Loaded doesn't add a second handler. The dispatcher is stored so
        /// unsubscribing hits the same one.
        /// </summary>
        private void _AssinarErros()
        {
            if (_handlerErros != null)
            {
                return;
            }

            _dispatcherErros = _rootBorder.Dispatcher;
            _handlerErros = _AoErroSemCaptura;
            _dispatcherErros.UnhandledException += _handlerErros;
        }

        private void _TirarErros()
        {
            if (_handlerErros == null)
            {
                return;
            }

            _dispatcherErros.UnhandledException -= _handlerErros;
            _handlerErros = null;
            _dispatcherErros = null;
        }

        /// <summary>
        /// Decides whether an error belongs to this screen by the class and namespace names in its
        /// stack trace.
        /// </summary>
        private static bool _PilhaEhDestaTela(string pilha)
        {
            if (string.IsNullOrEmpty(pilha))
            {
                return false;
            }

            // Errors passing through applying the sheets or the Revit request context are left
            // unhandled here, even when they start in this screen's code.
            if (pilha.IndexOf("_ExecutarAplicar", StringComparison.Ordinal) >= 0
                || pilha.IndexOf("AplicadorDePranchas", StringComparison.Ordinal) >= 0
                || pilha.IndexOf("CPRequestHandler", StringComparison.Ordinal) >= 0
                || pilha.IndexOf("_NoContextoRevit", StringComparison.Ordinal) >= 0)
            {
                return false;
            }

            // Otherwise only stacks mentioning this front end's namespace or CriarPranchasEngine
            // are taken as this screen's.
            return pilha.IndexOf("Artemis.FrontEnd.CriarPranchasFE.", StringComparison.Ordinal) >= 0
                   || pilha.IndexOf("CriarPranchasEngine.", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Joins the stack traces of the exception and every inner exception, one per line, so a
        /// frame hidden in an inner exception still counts.
        /// </summary>
        private static string _PilhaDe(Exception ex)
        {
            var sb = new StringBuilder();
            for (Exception atual = ex; atual != null; atual = atual.InnerException)
            {
                sb.AppendLine(atual.StackTrace);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Marks this screen's unhandled UI exceptions as handled so the screen keeps running. It
        /// logs them with repeat counting, saves the draft and warns once per new error, and
        /// overlays a notice when drawing the sheet failed.
        /// </summary>
        private void _AoErroSemCaptura(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string pilha;
            // If even reading the stack fails, the error isn't claimed and other handlers still
            // see it.
            try
            {
                pilha = _PilhaDe(e.Exception);
            }
            catch
            {
                return;
            }

            if (!_PilhaEhDestaTela(pilha))
            {
                return;
            }

            e.Handled = true;
            _errosCapturados++;
            // Fingerprint is the exception type plus the first IMG_MEDIA characters of the stack.
            // An identical fingerprint counts as the same error repeated.
            string impressao = e.Exception.GetType().FullName + "|" + pilha.Substring(0, Math.Min(IMG_MEDIA, pilha.Length));
            bool mesma = string.Equals(impressao, _erroUltimo, StringComparison.Ordinal);
            _erroUltimo = impressao;
            _erroVezes = mesma ? _erroVezes + 1 : 1;

            try
            {
                // A new error is logged in full. Repeats are logged at counts 2 and 3, then at
                // every 50th (50, 100, …), so a render loop can't flood the log. Each step has its
                // own catch so a failure there can't escape the handler.
                if (!mesma)
                {
                    DiagVistas.Erro("Criar Pranchas: excecao sem captura, a tela seguiu", e.Exception);
                }
                else if (_erroVezes <= 3 || _erroVezes % 50 == 0)
                {
                    DiagVistas.Log("Criar Pranchas: o mesmo erro, " + _erroVezes + " vezes seguidas");
                }
            }
            catch
            {
            }

            // Só o primeiro de uma leva gera gravação e aviso; o resto é numerado no log e acabou.
            if (!mesma)
            {
                try
                {
                    // Draft saving and the footer warning run only for the first of a series. A
                    // failed save is logged and the warning still shows.
                    _SalvarRascunhoAgora();
                }
                catch (Exception salvarEx)
                {
                    try
                    {
                        DiagVistas.Erro("Criar Pranchas: salvar o rascunho depois do erro", salvarEx);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    _avisoTela = "Erro nesta tela: nada foi gravado no Revit. As alterações seguem no rascunho";
                    _AtualizarRodapeTelaNova();
                }
                catch
                {
                }
            }

            try
            {
                // A stack through _RenderFolha means the sheet may be left undrawn, so a notice is
                // placed on it.
                if (pilha.IndexOf("._RenderFolha(", StringComparison.Ordinal) >= 0)
                {
                    _AvisoNaFolhaSemDesenho();
                }
            }
            catch
            {
            }
        }

        /// <summary>Quando o erro veio de desenhar a folha, só a aba e o botão sobrariam. Põe um aviso em cima dela.</summary>
        private void _AvisoNaFolhaSemDesenho()
        {
            // The "erro-render" tag is looked for first, so repeated render errors add one notice
            // rather than many. ZIndex 60 keeps it above the link dots and circles.
            if (_canvasFolha == null)
            {
                return;
            }

            foreach (object filho in _canvasFolha.Children)
            {
                if (filho is FrameworkElement fe && "erro-render".Equals(fe.Tag))
                {
                    return;
                }
            }

            var txt = new TextBlock
            {
                Text = "Não deu para desenhar esta prancha. Nada foi gravado no Revit. Tente outra prancha, ou feche e abra de novo",
                FontSize = 12, FontFamily = M_FONTE, Foreground = ArtemisTheme.StatusErroTextoBrush,
                TextWrapping = TextWrapping.Wrap, MaxWidth = 420
            };
            var aviso = new Border
            {
                Tag = "erro-render", Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Child = txt
            };
            Canvas.SetLeft(aviso, 16);
            Canvas.SetTop(aviso, 16);
            Panel.SetZIndex(aviso, 60);
            _canvasFolha.Children.Add(aviso);
        }

        /// <summary>Área útil da prancha: o maior retângulo do PNG do carimbo que não tem tinta, guardado por arquivo e tamanho de folha. Se o PNG não vier ou nada encaixar, segue uma margem fixa e a área fica marcada como estimada.</summary>
        private Rect _AreaUtilDaFolha(PranchaTela p, out bool estimada)
        {
            estimada = true;
            string capa = null;
            string png = null;
            try
            {
                // Any failure while finding the title block path falls back to the fixed margin.
                png = _CaminhoDoCarimboDaPrancha(p, out capa);
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(png))
            {
                // Cache key: PNG path plus sheet width and height, since the same PNG on another
                // sheet size maps to different mm.
                string origem = png + "|" + p.FolhaWMm + "|" + p.FolhaHMm;
                if (_areasUteis == null)
                {
                    _areasUteis = new Dictionary<string, Rect>();
                }

                if (_areasUteis.TryGetValue(origem, out Rect guardada))
                {
                    estimada = false;
                    return guardada;
                }

                BitmapSource bmp = _Imagem(png, IMG_GRANDE);
                if (bmp != null && bmp.PixelWidth > 0)
                {
                    Rect achada = _MaiorRetanguloSemTinta(bmp, p.FolhaWMm, p.FolhaHMm);
                    if (achada.Width > 1 && achada.Height > 1)
                    {
                        // Only successful detections are cached. A PNG with no usable blank area
                        // is read again on each call.
                        _areasUteis[origem] = achada;
                        estimada = false;
                        return achada;
                    }
                }
            }

            // Fallback keeps at least 1 mm of width and height even on very small sheets.
            return new Rect(CARIMBO_MIN_PX, CARIMBO_MIN_PX, Math.Max(1, p.FolhaWMm - 60), Math.Max(1, p.FolhaHMm - 60));
        }

        /// <summary>Maior retângulo, por células de 4 px, onde nenhum pixel do PNG tem tinta.</summary>
        private static Rect _MaiorRetanguloSemTinta(BitmapSource bmp, double folhaW, double folhaH)
        {
            int w = bmp.PixelWidth;
            int h = bmp.PixelHeight;
            const int cel = 4;
            int cw = w / cel;
            int ch = h / cel;
            if (cw < 2 || ch < 2)
            {
                return Rect.Empty;
            }

            // Converting to Bgra32 fixes the byte order as B, G, R, A, four bytes per pixel.
            // Pixels past the last whole cell on the right or bottom are ignored.
            var conv = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
            byte[] pix = new byte[w * h * 4];
            conv.CopyPixels(pix, w * 4, 0);
            int[] altura = new int[cw];
            int melhor = 0;
            int melCol = 0;
            int melLin = 0;
            int melLargura = 0;
            int melAltura = 0;

            for (int linha = 0; linha < ch; linha++)
            {
                for (int c = 0; c < cw; c++)
                {
                    bool tinta = false;
                    for (int y = linha * cel; y < (linha + 1) * cel && !tinta; y++)
                    {
                        for (int x = c * cel; x < (c + 1) * cel; x++)
                        {
                            int i = (y * w + x) * 4;
                            // Nearly transparent pixels (alpha ≤ 32) never count as ink.
                            if (pix[i + 3] <= 32)
                            {
                                continue;
                            }

                            // A visible pixel with any channel below 215 is ink. Near-white
                            // pixels, and any cell made only of them, count as blank.
                            if (pix[i] < 215 || pix[i + 1] < 215 || pix[i + 2] < 215)
                            {
                                tinta = true;
                                break;
                            }
                        }
                    }

                    // Blank column heights grow by one per blank row and reset to zero on ink,
                    // forming the histogram for this row.
                    altura[c] = tinta ? 0 : altura[c] + 1;
                }

                var pilha = new Stack<int>();
                // The extra pass at col == cw with height 0 empties the stack. Example: heights
                // [2, 3, 1] pop at col 2 giving 3×1 = 3 and 2×2 = 4, then at col 3 giving 1×3 = 3,
                // so the best is width 2, height 2.
                for (int col = 0; col <= cw; col++)
                {
                    int atual = col < cw ? altura[col] : 0;
                    while (pilha.Count > 0 && altura[pilha.Peek()] > atual)
                    {
                        int hr = altura[pilha.Pop()];
                        // Left edge is one past the column below the popped one, or 0 when the
                        // stack empties; the right edge is col, excluded.
                        int esq = pilha.Count > 0 ? pilha.Peek() + 1 : 0;
                        int area = hr * (col - esq);
                        if (area > melhor)
                        {
                            melhor = area;
                            melCol = esq;
                            melLargura = col - esq;
                            melAltura = hr;
                            // Top cell row of the rectangle: the current row is its bottom, so
                            // subtract height minus one.
                            melLin = linha - hr + 1;
                        }
                    }

                    pilha.Push(col);
                }
            }

            if (melhor == 0)
            {
                return Rect.Empty;
            }

            // Cell-to-mm scale with y flipped to count from the bottom. Example: a 400×280 px
            // image on a 420×297 mm sheet gives cw 100 and ch 70. Rows 10 to 59 (melLin 10, height
            // 50) map to y = 297 − 60 × 4.243 ≈ 42.4 mm and height ≈ 212.1 mm.
            double escalaX = folhaW / cw;
            double escalaY = folhaH / ch;
            // y do sistema das etiquetas conta de baixo, igual ao PDF.
            return new Rect(melCol * escalaX, folhaH - (melLin + melAltura) * escalaY, melLargura * escalaX, melAltura * escalaY);
        }

        /// <summary>
        /// Returns the first entry of ESCALAS_USUAIS, in list order, whose denominator is larger
        /// than the current one and at which the view fits the area, or 0 if none does.
        /// </summary>
        private static int _EscalaQueCabe(double wMm, double hMm, int atual, double areaW, double areaH)
        {
            foreach (string r in ESCALAS_USUAIS)
            {
                int d = _EscalaInteira(r);
                // Paper size shrinks by atual / d. Example: a 300×200 mm view at 1:50 in a 250×180
                // mm area is tried at 1:75 as 200×133.3 mm, which fits.
                if (d > atual && wMm * atual / d <= areaW + 0.01 && hMm * atual / d <= areaH + 0.01)
                {
                    return d;
                }
            }

            return 0;
        }

        /// <summary>Aviso para vista que extrapolaria a área útil. O botão chama a confirmação e manda escala e recorte junto.</summary>
        private void _DesenharAvisoDeCaber(PranchaTela p, VistaNaFolha v, PlaceableItem it, Rect rc, bool sel)
        {
            // Only for the selected, non-table, non-detail view, and only when _detId is zero.
            if (!sel || it == null || v.EhTabela || _EhTabela(it) || _EhDetalhe(it) || _detId != 0)
            {
                return;
            }

            _TamanhoNaFolha(v, it, out double wVista, out double hVista);
            bool estimada;
            Rect area = _AreaUtilDaFolha(p, out estimada);
            // A 0.01 mm tolerance keeps rounding from raising a warning for a view that exactly
            // fills the area.
            if (wVista <= area.Width + 0.01 && hVista <= area.Height + 0.01)
            {
                return;
            }

            int escalaAtual = _EscalaInteira(_ValorDaVistaNaTela(it, "escala"));
            CultureInfo pt = CultureInfo.GetCultureInfo("pt-BR");
            // The text shows the larger overflow of the two sides. Example: 300 vs 250 mm wide and
            // 200 vs 180 mm tall gives "passa 50 mm".
            double passa = Math.Max(wVista - area.Width, hVista - area.Height);
            string texto = "Não cabe: passa " + passa.ToString("0", pt) + " mm da área útil" + (estimada ? " (folha estimada)" : "") + " · escala " + (escalaAtual > 0 ? "1:" + escalaAtual : "?") + " mantida";
            var linha = new Grid { Tag = "cabe-aviso" };
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock aviso = _TextoDeAviso(texto, "cabe-texto");
            linha.Children.Add(aviso);
            // When the view template controls the scale, the warning names the template and offers
            // no button. The button also needs a known scale, an unlocked view and no pending crop
            // for it.
            if (it.ModeloControlaEscala)
            {
                aviso.Text += " · escala controlada pelo modelo " + it.ModeloDeVistaNome;
            }
            else if (escalaAtual > 0 && !v.VistaTravada && _edicao.Recorte(v.VistaId) == null)
            {
                int sugerida = _EscalaQueCabe(wVista, hVista, escalaAtual, area.Width, area.Height);
                if (sugerida > 0)
                {
                    Border botao = _Chip("Cabe em 1:" + sugerida, true, () => _AplicarEscalaQueCabe(p, v, it, sugerida));
                    botao.Padding = new Thickness(7, 0, 7, 0);
                    botao.Tag = "cabe-botao";
                    // A view with a parent (PaiApiId ≥ 0) may have its scale changed along with
                    // the parent, so the tooltip warns the result is confirmed only by Revit.
                    if (it.PaiApiId >= 0)
                    {
                        botao.ToolTip = "Esta vista depende de outra: a escala pode mudar junto. Só o Revit confirma";
                    }

                    botao.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetColumn(botao, 1);
                    linha.Children.Add(botao);
                }
            }

            // The tooltip repeats the full text so it stays readable if the line is cut short.
            aviso.ToolTip = aviso.Text;
            _AvisoNaLinha(linha);
        }
    }
}
