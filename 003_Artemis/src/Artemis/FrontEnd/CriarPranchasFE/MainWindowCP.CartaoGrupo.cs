/*
 * Builds the right-panel card for one group of sheet items and handles everything the card drives:
 * renaming, ungrouping, deleting, dragging the group onto the sheet, reordering or removing
 * members, and a small context menu. Most buttons only set one of the pending-state fields
 * (_grupoRenomeando, _grupoDesagrupando, _grupoApagando, _grupoAberto) and ask for the list to be
 * refreshed, so the next card build shows the matching controls. Group changes are persisted
 * through _SalvarGrupos. A drag keeps its state in _arrGrupo, _arrGrupoInicio, _arrGrupoAtivo and
 * a ghost element on _overlayTela. Ungrouping records the undo-stack signature before and after,
 * so Ctrl+Z/Ctrl+Y can bring the group back or drop it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE;

public partial class MainWindowCP
{
    private Border _CartaoGrupo(GrupoDeDetalhes g)
    {
        // A member counts as missing when its Id is not found in the view and its name does not
        // match exactly one item in _allItems. For example, a member missing by Id whose name
        // matches two items still counts as missing. A null _allItems gives zero matches.
        int faltam = g.Membros.Count(m => _ItemDaVista(m.Id) == null && (_allItems ?? new List<PlaceableItem>()).Count(x => x.Name == m.Nome) != 1);
        var cartao = new Border
        {
            Background = _grupoAberto == g.Id ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.MarcaAssociadaBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 5, 5, 5),
            Margin = new Thickness(0, 0, 4, 4),
            Cursor = Cursors.Hand,
            Tag = "grupo:" + g.Id,
            ToolTip = g.Nome + ": " + string.Join(", ", g.Membros.Select(m => m.Nome)) + "\n"
                + "Arraste para a folha ou dê dois cliques · um clique abre",
        };
        // Three columns: the thumbnail at its natural size, the texts taking the remaining width,
        // and the action buttons at their natural size.
        var linha = new Grid();
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        linha.Children.Add(_MiniaturaDoGrupo(g));

        var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // While this group is being renamed, an edit box replaces the name label.
        if (_grupoRenomeando == g.Id)
        {
            var caixa = _CaixaDialogo(g.Nome, 22, false);
            caixa.FontSize = 11;
            caixa.Height = 22;
            caixa.Padding = new Thickness(3, 0, 3, 0);
            caixa.Tag = "grupo-nome";
            // Commits the rename at most once. Enter and LostFocus can both fire, and clearing
            // _grupoRenomeando first makes the second call return early. A blank or unchanged name
            // is not saved, but the list is still refreshed so edit mode ends.
            Action grava = () =>
            {
                if (_grupoRenomeando != g.Id) return;
                _grupoRenomeando = null;
                string novo = (caixa.Text ?? "").Trim();
                if (novo.Length > 0 && novo != g.Nome)
                {
                    g.Nome = novo;
                    _SalvarGrupos();
                }
                _RefreshListaDireita();
            };
            caixa.LostFocus += (_, _) => grava();
            caixa.KeyDown += (s, e) =>
            {
                // Enter commits. Escape leaves edit mode and keeps the old name.
                if (e.Key == Key.Enter) { e.Handled = true; grava(); }
                else if (e.Key == Key.Escape) { e.Handled = true; _grupoRenomeando = null; _RefreshListaDireita(); }
            };
            // Focus is set on Loaded because the box is not yet in the visual tree when it is
            // built.
            caixa.Loaded += (_, _) => { caixa.Focus(); caixa.SelectAll(); };
            // Marks the click as handled so clicking inside the box does not start the card's drag
            // or open/close logic.
            caixa.MouseLeftButtonDown += (_, e) => e.Handled = true;
            textos.Children.Add(caixa);
        }
        else
        {
            textos.Children.Add(new TextBlock
            {
                Text = g.Nome,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoTituloBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        // Shows a summary such as "5 itens · 2 não existe mais", switching to the error colour
        // when any member is missing.
        textos.Children.Add(new TextBlock
        {
            Text = g.Membros.Count + " itens" + (faltam > 0 ? " · " + faltam + " não existe mais" : ""),
            FontSize = 10,
            FontFamily = M_FONTE,
            Foreground = faltam > 0 ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.TextoDicaBrush,
            Tag = "grupo-qtd",
        });
        Grid.SetColumn(textos, 1);
        linha.Children.Add(textos);

        var acoes = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Clears the other two pending confirmations so only one action is awaiting an answer at a
        // time.
        acoes.Children.Add(_BotaoDeIcone(ICONE_GRUPO_LAPIS, "Renomear", "grupo-renomear", () =>
        {
            _grupoApagando = null; _grupoDesagrupando = null;
            _grupoRenomeando = g.Id;
            _RefreshListaDireita();
        }));
        // Ungrouping takes two steps: the icon goes through _PedirDesagrupar, and this chip
        // confirms, showing how many links will be released.
        if (_grupoDesagrupando == g.Id)
        {
            int soltar = _ElosDoGrupo(g).Count;
            var sim = _Chip("Soltar " + soltar + (soltar == 1 ? " associação?" : " associações?"), true,
                () => _Desagrupar(g), null);
            sim.Padding = new Thickness(7, 1, 7, 1);
            sim.Tag = "grupo-desagrupar-sim";
            acoes.Children.Add(sim);
        }
        else
        {
            acoes.Children.Add(_BotaoDeIcone(ICONE_GRUPO_SOLTA, _DicaDesagrupar(g), "grupo-desagrupar",
                () => _PedirDesagrupar(g)));
        }
        // Confirming delete removes only the group from the list and closes it if it was open. The
        // sheet links are left untouched.
        if (_grupoApagando == g.Id)
        {
            var sim = _Chip("Apagar?", true, () =>
            {
                _Grupos().Remove(g);
                _grupoApagando = null;
                if (_grupoAberto == g.Id) _grupoAberto = null;
                _SalvarGrupos();
                _RefreshListaDireita();
            }, null);
            sim.Padding = new Thickness(7, 1, 7, 1);
            sim.Tag = "grupo-apagar-sim";
            acoes.Children.Add(sim);
        }
        else
        {
            acoes.Children.Add(_BotaoDeIcone(ICONE_GRUPO_LIXO,
                "Apagar: só tira o grupo da lista. O que já foi lançado continua associado", "grupo-apagar", () =>
                {
                    _grupoDesagrupando = null;
                    _grupoApagando = g.Id;
                    _RefreshListaDireita();
                }));
        }
        Grid.SetColumn(acoes, 2);
        linha.Children.Add(acoes);
        cartao.Child = linha;

        ToolTipService.SetPlacement(cartao, System.Windows.Controls.Primitives.PlacementMode.Left);
        ToolTipService.SetInitialShowDelay(cartao, IMG_AMPLIAR);
        // Right-click opens the card menu at the pointer position, measured relative to
        // _pageTelaNova.
        cartao.MouseRightButtonDown += (s, e) =>
        {
            e.Handled = true;
            _AbrirMenuDoCartao(g, _PosMouse(e, _pageTelaNova!));
        };
        // A double-click places the group straight away with no drop point. A single press
        // captures the mouse and records the start point, but the drag only becomes active after
        // enough movement.
        cartao.MouseLeftButtonDown += (s, e) =>
        {
            e.Handled = true;
            if (e.ClickCount >= 2)
            {
                _arrGrupo = null;
                _LancarGrupo(g, null);
            }
            else
            {
                cartao.CaptureMouse();
                _arrGrupo = g;
                _arrGrupoInicio = _PosMouse(e, _pageTelaNova!);
                _arrGrupoAtivo = false;
            }
        };
        cartao.MouseMove += (s, e) =>
        {
            // Moves are tracked only while this card owns the pending drag and holds the capture.
            if (ReferenceEquals(_arrGrupo, g) && cartao.IsMouseCaptured)
                _MoverArrasteGrupo(_PosMouse(e, _pageTelaNova!));
        };
        cartao.MouseLeftButtonUp += (s, e) =>
        {
            if (!ReferenceEquals(_arrGrupo, g)) return;
            e.Handled = true;
            Point solto = _PosMouse(e, _pageTelaNova!);
            // _arrGrupoAtivo is read before _FimArrasteGrupo resets it. When the drag was real,
            // the group is placed at the drop point translated into canvas coordinates, and any
            // exception from that is ignored. When it was not, the press counts as a click and
            // toggles the group open or closed.
            bool real = _arrGrupoAtivo;
            _FimArrasteGrupo();
            // The capture is released after _arrGrupo is cleared, so the LostMouseCapture handler
            // sees no drag of its own and does nothing.
            cartao.ReleaseMouseCapture();
            if (real)
            {
                try { _LancarGrupo(g, _pageTelaNova!.TranslatePoint(solto, _canvasFolha!)); }
                catch { }
            }
            else
            {
                _grupoAberto = _grupoAberto == g.Id ? null : g.Id;
                _RefreshListaDireita();
            }
        };
        cartao.LostMouseCapture += (s, e) =>
        {
            // If capture is lost some other way, the drag ends without placing anything.
            if (ReferenceEquals(_arrGrupo, g)) _FimArrasteGrupo();
        };
        return cartao;
    }
    /// <summary>
    /// The drag only starts after the pointer travels at least 5 units. For example, going from
    /// (10,10) to (13,13) is about 4.24 and still counts as a click, while going to (14,14) is
    /// about 5.66 and starts the drag. The ghost is created once and then follows the pointer at an
    /// offset of 8.
    /// </summary>
    private void _MoverArrasteGrupo(Point p)
    {
        if (_arrGrupo == null) return;
        if (!_arrGrupoAtivo)
        {
            if ((p - _arrGrupoInicio).Length < 5) return;
            _arrGrupoAtivo = true;
            _arrGrupoGhost = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.MarcaAssociadaBrush,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 4, 8, 4),
                Opacity = 0.92,
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = _arrGrupo.Nome + " · " + _arrGrupo.Membros.Count + " itens",
                    FontSize = 11,
                    FontFamily = M_FONTE,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    MaxWidth = 240,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            };
            _overlayTela!.Children.Add(_arrGrupoGhost);
        }
        Canvas.SetLeft(_arrGrupoGhost!, p.X + 8);
        Canvas.SetTop(_arrGrupoGhost!, p.Y + 8);
    }
    /// <summary>
    /// Clears all drag state and removes the ghost if one exists. Calling it again does nothing
    /// further.
    /// </summary>
    private void _FimArrasteGrupo()
    {
        _arrGrupo = null;
        _arrGrupoAtivo = false;
        if (_arrGrupoGhost != null)
        {
            _overlayTela!.Children.Remove(_arrGrupoGhost);
            _arrGrupoGhost = null;
        }
    }
    /// <summary>
    /// Builds the row for member i. The index goes into the tags and the button actions. The up
    /// arrow appears only when i &gt; 0 and the down arrow only when the member is not last.
    /// Members not found in the view are marked in the error colour.
    /// </summary>
    private FrameworkElement _LinhaMembro(GrupoDeDetalhes g, int i)
    {
        var membro = g.Membros[i];
        bool existe = _ItemDaVista(membro.Id) != null;
        var linha = new Grid { Margin = new Thickness(14, 0, 4, 2), Tag = "grupo-membro:" + i };
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var nome = new TextBlock
        {
            Text = (i + 1) + ". " + membro.Nome + (existe ? "" : " (não existe mais)"),
            FontSize = 10.5, FontFamily = M_FONTE,
            Foreground = existe ? ArtemisTheme.TextoTituloBrush : ArtemisTheme.StatusErroTextoBrush,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = membro.Nome,
        };
        linha.Children.Add(nome);
        var setas = new StackPanel { Orientation = Orientation.Horizontal };
        if (i > 0)
            setas.Children.Add(_BotaoDeIcone(ICONE_GRUPO_SOBE, "Sobe na corrente", "grupo-sobe:" + i,
                () => _MudarOrdem(g, i, i - 1)));
        if (i < g.Membros.Count - 1)
            setas.Children.Add(_BotaoDeIcone(ICONE_GRUPO_DESCE, "Desce na corrente", "grupo-desce:" + i,
                () => _MudarOrdem(g, i, i + 1)));
        setas.Children.Add(_BotaoDeIcone(ICONE_GRUPO_TIRA, "Tirar do grupo", "grupo-tira:" + i, () => _TirarDoGrupo(g, i)));
        Grid.SetColumn(setas, 1);
        linha.Children.Add(setas);
        return linha;
    }
    /// <summary>
    /// Moves one member and rebuilds the chain of links from the new order, passing no previous
    /// links. For example, [A,B,C] with de=2 and para=1 becomes [A,C,B].
    /// </summary>
    private void _MudarOrdem(GrupoDeDetalhes g, int de, int para)
    {
        var x = g.Membros[de];
        g.Membros.RemoveAt(de);
        g.Membros.Insert(para, x);
        g.Elos = GrupoDeDetalhes.ComCorrente(g.Membros.Select(m => m.Id).ToList(), null);
        _SalvarGrupos();
        _RefreshListaDireita();
    }
    /// <summary>
    /// Removing the last member deletes the whole group. Otherwise the chain is rebuilt from the
    /// remaining Ids, with the previous links passed in.
    /// </summary>
    private void _TirarDoGrupo(GrupoDeDetalhes g, int i)
    {
        g.Membros.RemoveAt(i);
        if (g.Membros.Count == 0)
        {
            _Grupos().Remove(g);
            _grupoAberto = null;
        }
        else
        {
            g.Elos = GrupoDeDetalhes.ComCorrente(g.Membros.Select(m => m.Id).ToList(), g.Elos);
        }
        _SalvarGrupos();
        _RefreshListaDireita();
    }
    /// <summary>
    /// Collects every link on a non-deleted sheet whose two ends both belong to the group. Ends are
    /// compared through GrupoDeDetalhes.Chave using ordinal string comparison. Each result pairs
    /// the sheet with the link so the link can later be removed from that sheet.
    /// </summary>
    private List<KeyValuePair<PranchaTela, EloDeFolha>> _ElosDoGrupo(GrupoDeDetalhes g)
    {
        var quais = new HashSet<string>(g.Membros.Select(m => GrupoDeDetalhes.Chave(m.Id)), StringComparer.Ordinal);
        var lista = new List<KeyValuePair<PranchaTela, EloDeFolha>>();
        foreach (var prancha in _edicao!.Pranchas.Where(x => !x.Apagada))
            foreach (var elo in prancha.Elos)
                if (quais.Contains(elo.Filho) && quais.Contains(elo.Alvo))
                    lista.Add(new KeyValuePair<PranchaTela, EloDeFolha>(prancha, elo));
        return lista;
    }
    private string _DicaDesagrupar(GrupoDeDetalhes g)
    {
        var elos = _ElosDoGrupo(g);
        // Sheets are counted by distinct Chave, so several links on one sheet count as one sheet.
        int pranchas = elos.Select(x => x.Key.Chave).Distinct().Count();
        return "Desagrupar: tira da lista e solta " + elos.Count
            + (elos.Count == 1 ? " associação" : " associações") + " entre os itens"
            + (pranchas > 0 ? ", em " + pranchas + (pranchas == 1 ? " prancha" : " pranchas") : "")
            + ". As peças ficam onde estão, nada é apagado do projeto";
    }
    private void _PedirDesagrupar(GrupoDeDetalhes g)
    {
        // Clears any pending delete so only one confirmation shows.
        _grupoApagando = null;
        // Grupo sem nenhuma intertravagem desfaz de um tiro só: não há associação para soltar, não faz sentido pedir confirmação
        if (_ElosDoGrupo(g).Count == 0) { _Desagrupar(g); return; }
        _grupoDesagrupando = g.Id;
        _RefreshListaDireita();
    }
    /// <summary>
    /// Reads the undo signature and the group's list position before changing anything, so the
    /// recorded entry can restore the group in place. Links are removed from their own sheets.
    /// </summary>
    private void _Desagrupar(GrupoDeDetalhes g)
    {
        var elos = _ElosDoGrupo(g);
        string antes = _pilhaAssinatura;
        int posicao = _Grupos().IndexOf(g);
        foreach (var par in elos) par.Key.Elos.Remove(par.Value);
        _Grupos().Remove(g);
        _grupoDesagrupando = null;
        if (_grupoAberto == g.Id) _grupoAberto = null;
        _SalvarGrupos();
        // With no links released, there is nothing to undo, so the group is dropped and no
        // Desagrupado entry is recorded.
        if (elos.Count == 0)
        {
            _RefreshListaDireita();
            _avisoTela = "Grupo desfeito: não havia associações a soltar";
            _AtualizarRodapeTelaNova();
            return;
        }
        // The edit is registered first so that _pilhaAssinatura already holds the after-state when
        // the record is stored.
        _DepoisDeEditar(false, true);
        (_desagrupados ??= new List<Desagrupado>()).Add(new Desagrupado
        {
            Grupo = g, Posicao = posicao, Antes = antes, Depois = _pilhaAssinatura,
        });
        _avisoTela = "Grupo desfeito: " + elos.Count + (elos.Count == 1 ? " associação solta" : " associações soltas")
            + ". Ctrl+Z traz de volta";
        _AtualizarRodapeTelaNova();
    }
    private void _DesagrupadosVoltar()
    {
        // Puts back every recorded group that is not already in the list, at its saved position
        // clamped to the list length, and then forgets the records.
        if (_desagrupados == null || _desagrupados.Count == 0) return;
        // De trás para a frente: se o grupo 1 estava na posição 3 e o 2 na posição 1, inserir em ordem azarava o encaixe
        foreach (var d in _desagrupados.AsEnumerable().Reverse())
            if (!_Grupos().Contains(d.Grupo)) _Grupos().Insert(Math.Min(d.Posicao, _Grupos().Count), d.Grupo);
        _desagrupados.Clear();
        _SalvarGrupos();
        _RefreshListaDireita();
    }
    // Ctrl+Z/Ctrl+Y trocam o espelho sem passar pelo "desfazer a desfazer": os desfeitos que o acompanham voltam ou saem junto
    private void _DesagrupadosAcompanhar()
    {
        // Compares the current undo signature with each record. At the before-state a missing
        // group is reinserted, and at the after-state a present group is removed. Records are
        // kept, so later undo and redo steps keep syncing.
        if (_desagrupados == null || _desagrupados.Count == 0) return;
        bool mudou = false;
        foreach (var d in _desagrupados)
        {
            bool aberto = _Grupos().Contains(d.Grupo);
            if (_pilhaAssinatura == d.Antes && !aberto)
            {
                _Grupos().Insert(Math.Min(d.Posicao, _Grupos().Count), d.Grupo);
                mudou = true;
            }
            else if (_pilhaAssinatura == d.Depois && aberto)
            {
                _Grupos().Remove(d.Grupo);
                mudou = true;
            }
        }
        if (!mudou) return;
        _SalvarGrupos();
        _RefreshListaDireita();
    }
    /// <summary>
    /// Any open menu is closed first, so at most one exists.
    /// </summary>
    private void _AbrirMenu(Point pos, IEnumerable<KeyValuePair<string, Action>> itens)
    {
        _FecharMenuContexto();
        var painel = new StackPanel();
        foreach (var it in itens)
        {
            var acao = it.Value;
            var b = new Border
            {
                Padding = new Thickness(10, 4, 16, 4),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                CornerRadius = new CornerRadius(4),
                Child = new TextBlock { Text = it.Key, FontSize = 11, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoTituloBrush },
                Tag = "menu:" + it.Key,
            };
            b.MouseEnter += (s, e) => b.Background = ArtemisTheme.FundoSecaoSutilBrush;
            b.MouseLeave += (s, e) => b.Background = Brushes.Transparent;
            // The menu is closed before the action runs, which leaves the action free to open
            // another menu.
            b.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                _FecharMenuContexto();
                acao();
            };
            painel.Children.Add(b);
        }
        _menuContexto = new Border
        {
            Background = ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.BordaSutilBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(3),
            Child = painel,
            Tag = "menu-contexto",
        };
        // Right-clicks on the menu itself are swallowed so they do not reach the handlers
        // underneath.
        _menuContexto.MouseRightButtonDown += (s, e) => e.Handled = true;
        // Measuring first makes DesiredSize available for clamping. The menu is kept 2 units
        // inside the page. For example, with a page width of 500 and a menu width of 120, X = 450
        // is pulled back to min(450, 378) = 378.
        _menuContexto.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double maximo = _pageTelaNova!.ActualWidth;
        double alto = _pageTelaNova.ActualHeight;
        Canvas.SetLeft(_menuContexto, Math.Max(2, Math.Min(pos.X, maximo - _menuContexto.DesiredSize.Width - 2)));
        Canvas.SetTop(_menuContexto, Math.Max(2, Math.Min(pos.Y, alto - _menuContexto.DesiredSize.Height - 2)));
        _overlayTela!.Children.Add(_menuContexto);
    }
    /// <summary>
    /// Returns whether a menu was actually open and removed.
    /// </summary>
    private bool _FecharMenuContexto()
    {
        if (_menuContexto == null) return false;
        _overlayTela!.Children.Remove(_menuContexto);
        _menuContexto = null;
        return true;
    }
}
