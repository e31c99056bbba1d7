/*
 * Builds the editable card for each enumeration rule and handles reordering those cards. Each
 * card's controls write straight into their RegraEnumeracao; most edits only refresh labels and
 * call _AtualizarRodapeResto. Moving, removing or drag-dropping a rule changes the shared _regras
 * list and then calls _RenderRegras to rebuild every card, so the idx each card captures stays
 * true to its list position. A drag starts in _Alca, which records _arrastandoDe and puts that
 * index in a DataObject. _RegrasDrop reads the index back, _IndiceAlvo turns the drop height into
 * an insertion slot, and _MoverRegra applies the move.
 */
using Artemis.Core;
using ListaMateriaisCore.CondicoesAvancadas;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagConexao
{
    public partial class TagConexaoPage
    {
        /// <summary>
        /// Builds one card in three parts: a header with the drag handle, the active checkbox, the
        /// editable name and the up/down/remove buttons; a condition row that opens the tree
        /// dialog; and a footer with prefix, digit count, example and match count. idx must be r's
        /// current position in _regras, because the buttons swap and remove by it.
        /// </summary>
        Border _CardRegra(RegraEnumeracao r, int idx)
        {
            var card = new Border
            {
                Background = BR_CARD, BorderBrush = BR_BORDA, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 13),
                Margin = new Thickness(0, 0, 0, 10),
            };
            // Styles from _EstilosDialogo apply to every control inside the card; the name box
            // sets Style to null so it keeps its borderless look.
            card.Resources = _EstilosDialogo();
            var pilha = new StackPanel();
            card.Child = pilha;

            var cabeca = new Grid();
            cabeca.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cabeca.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cabeca.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cabeca.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var alca = _Alca(card, idx);
            Grid.SetColumn(alca, 0);
            cabeca.Children.Add(alca);

            var chk = new CheckBox
            {
                IsChecked = r.Ativa, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand, ToolTip = "Regra ativa",
            };
            // Toggling only changes r.Ativa and refreshes the footer summary; the card is not
            // rebuilt.
            chk.Checked += (s, e) => { r.Ativa = true; _AtualizarRodapeResto(); };
            chk.Unchecked += (s, e) => { r.Ativa = false; _AtualizarRodapeResto(); };
            Grid.SetColumn(chk, 1);
            cabeca.Children.Add(chk);

            var txtRotulo = new TextBox
            {
                Style = null, Text = r.Rotulo ?? "",
                FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial"),
                FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = BR_NAVY,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                CaretBrush = BR_ACC, SelectionBrush = BR_ACC, FocusVisualStyle = null,
                VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0),
                ToolTip = "Nome da regra (só para você se achar; não entra na tag)",
            };
            // The name is copied into r on every keystroke, with no rebuild, so typing keeps focus
            // in the box.
            txtRotulo.TextChanged += (s, e) => r.Rotulo = txtRotulo.Text;
            Grid.SetColumn(txtRotulo, 2);
            cabeca.Children.Add(txtRotulo);

            var botoes = new StackPanel { Orientation = Orientation.Horizontal };
            botoes.Children.Add(_BotaoIcone(SETA_CIMA, "Subir  (é avaliada antes)", () =>
            {
                // The first card has nothing above it. For idx 2, rules 1 and 2 swap places, and
                // the rebuild gives every card its new idx.
                if (idx <= 0) return;
                var x = _regras[idx - 1]; _regras[idx - 1] = _regras[idx]; _regras[idx] = x;
                _RenderRegras();
            }));
            botoes.Children.Add(_BotaoIcone(SETA_BAIXO, "Descer", () =>
            {
                // The last card cannot move down; otherwise it swaps with the rule below.
                if (idx >= _regras.Count - 1) return;
                var x = _regras[idx + 1]; _regras[idx + 1] = _regras[idx]; _regras[idx] = x;
                _RenderRegras();
            }));
            botoes.Children.Add(_BotaoIcone(CRUZ, "Remover a regra", () =>
            {
                // Removing by idx is correct only because every change to the list rebuilds the
                // cards, so no stale index remains.
                _regras.RemoveAt(idx);
                _RenderRegras();
            }, true));
            Grid.SetColumn(botoes, 3);
            cabeca.Children.Add(botoes);
            pilha.Children.Add(cabeca);

            var linhaCond = new Border
            {
                Background = BR_FUNDO, BorderBrush = BR_BORDA, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 9, 11, 9),
                Margin = new Thickness(0, 11, 0, 0), Cursor = Cursors.Hand,
                ToolTip = "Abrir o construtor de condições",
            };
            var gCond = new Grid();
            gCond.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gCond.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gCond.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linhaCond.Child = gCond;
            var icoFiltro = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(FILTRO), Stroke = BR_SUAVE, StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            Grid.SetColumn(icoFiltro, 0); gCond.Children.Add(icoFiltro);
            // Counts leaf conditions only: a rule whose root is null, or an empty group, shows
            // "Sem condição" and the "Montar" link.
            int qtdCond = _ContarCondicoes(r.Raiz);
            var txtCond = new TextBlock
            {
                Text = qtdCond == 0 ? "Sem condição" : qtdCond == 1 ? "1 condição" : qtdCond + " condições",
                FontSize = 12.5, Foreground = qtdCond == 0 ? BR_SUAVE : BR_TEXTO,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(txtCond, 1); gCond.Children.Add(txtCond);
            var pilhaAbrir = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            pilhaAbrir.Children.Add(new TextBlock
            {
                Text = qtdCond == 0 ? "Montar" : "Ver", FontSize = 12,
                FontWeight = FontWeights.SemiBold, Foreground = BR_ACC, VerticalAlignment = VerticalAlignment.Center,
            });
            pilhaAbrir.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(CHEVRON), Stroke = BR_ACC, StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(7, 0, 1, 0),
            });
            Grid.SetColumn(pilhaAbrir, 2); gCond.Children.Add(pilhaAbrir);
            linhaCond.MouseEnter += (s, e) => { linhaCond.BorderBrush = BR_ACC; linhaCond.Background = BR_GRUPO; icoFiltro.Stroke = BR_ACC; };
            linhaCond.MouseLeave += (s, e) => { linhaCond.BorderBrush = BR_BORDA; linhaCond.Background = BR_FUNDO; icoFiltro.Stroke = BR_SUAVE; };
            linhaCond.MouseLeftButtonDown += (s, e) =>
            {
                // Marks the click handled so it does not bubble further. The cards are rebuilt
                // only when the dialog reports that a new tree was accepted, which refreshes this
                // count.
                e.Handled = true;
                if (_AbrirDialogArvore(r)) _RenderRegras();
            };
            pilha.Children.Add(linhaCond);

            var rodape = new Grid { Margin = new Thickness(0, 11, 0, 0) };
            // Four auto-width columns hold the label, prefix box, "dígitos" label and combo. The
            // star column gives the example text the remaining width, where it trims with an
            // ellipsis.
            for (int i = 0; i < 4; i++) rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rodape.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var rotulo1 = new TextBlock
            {
                Text = "Enumerar", FontSize = 11.5, Foreground = BR_SUAVE,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
            };
            Grid.SetColumn(rotulo1, 0); rodape.Children.Add(rotulo1);

            var txtPref = new TextBox
            {
                Text = r.Prefixo ?? "", Width = 52, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = BR_ACC, TextAlignment = TextAlignment.Center, Padding = new Thickness(4, 5, 4, 5),
                ToolTip = "Prefixo literal. Para o traço, digite H- em vez de H.",
            };
            Grid.SetColumn(txtPref, 1); rodape.Children.Add(txtPref);

            var rotulo2 = new TextBlock
            {
                Text = "dígitos", FontSize = 11.5, Foreground = BR_SUAVE,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(9, 0, 6, 0),
            };
            Grid.SetColumn(rotulo2, 2); rodape.Children.Add(rotulo2);

            var cmbDig = new ComboBox
            {
                Width = 58, FontSize = 12.5,
                ToolTip = "Mínimo de dígitos: 1 dá H1, H2;  2 dá H01, H02.",
            };
            for (int i = 1; i <= 3; i++) cmbDig.Items.Add(i.ToString());
            // Maps Digitos 1–3 onto items 0–2 and clamps anything else: 0 or less selects "1", and
            // 5 selects "3". Because atualizar then writes SelectedIndex + 1 back, an out-of-range
            // value is stored clamped as soon as the card is built.
            cmbDig.SelectedIndex = System.Math.Max(0, System.Math.Min(2, r.Digitos - 1));
            Grid.SetColumn(cmbDig, 3); rodape.Children.Add(cmbDig);

            var lblEx = new TextBlock
            {
                FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = BR_TEXTO,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(lblEx, 4); rodape.Children.Add(lblEx);
            pilha.Children.Add(rodape);

            var lblConta = new TextBlock
            {
                FontSize = 11.0, Foreground = BR_SUAVE, Margin = new Thickness(0, 9, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            };
            pilha.Children.Add(lblConta);

            // Keeps r and the footer in step: it stores the trimmed prefix and digit count, then
            // shows either a prompt or r.Exemplo(), then the match count. Finally it refreshes the
            // page-wide summary.
            System.Action atualizar = () =>
            {
                r.Prefixo = (txtPref.Text ?? "").Trim();
                r.Digitos = cmbDig.SelectedIndex + 1;
                lblEx.Text = string.IsNullOrWhiteSpace(r.Prefixo)
                    ? "informe o prefixo"
                    : "→  " + r.Exemplo();
                // A negative count means no count is available, and the line is then collapsed
                // instead of showing a number.
                int n = _ContarCasadas(r);
                lblConta.Text = n < 0 ? ""
                    : n == 0 ? "Nenhum sistema deste projeto casa com esta regra."
                    : n + " sistema(s) deste projeto casam com esta regra.";
                lblConta.Visibility = string.IsNullOrEmpty(lblConta.Text) ? Visibility.Collapsed : Visibility.Visible;
                _AtualizarRodapeResto();
            };
            txtPref.TextChanged += (s, e) => atualizar();
            cmbDig.SelectionChanged += (s, e) => atualizar();
            // Runs once at build time so the example and count are filled before any edit, and so
            // r receives the trimmed, clamped values.
            atualizar();

            return card;
        }

        /// <summary>
        /// Builds the drag handle, a 3×2 grid of small dots that turn to the accent colour on
        /// hover. It starts a drag of the whole card, carrying the card's index.
        /// </summary>
        Border _Alca(Border cartao, int idx)
        {
            var pontosWrap = new Grid { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            for (int i = 0; i < 2; i++) pontosWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 3; i++) pontosWrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var pontos = new List<System.Windows.Shapes.Ellipse>();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 2; c++)
                {
                    var p = new System.Windows.Shapes.Ellipse
                    {
                        Width = 3, Height = 3, Fill = _Br("#C3CDDF"), Margin = new Thickness(1.5),
                    };
                    Grid.SetColumn(p, c); Grid.SetRow(p, r);
                    pontosWrap.Children.Add(p); pontos.Add(p);
                }
            var alca = new Border
            {
                Child = pontosWrap, Background = Brushes.Transparent, Padding = new Thickness(3, 2, 7, 2),
                Cursor = Cursors.SizeAll, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Arraste para reordenar (ou use as setas)",
            };
            alca.MouseEnter += (s, e) => { foreach (var p in pontos) p.Fill = BR_ACC; };
            alca.MouseLeave += (s, e) => { foreach (var p in pontos) p.Fill = _Br("#C3CDDF"); };
            alca.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // The start point is taken in _stackRegras coordinates so that later moves compare
                // against the same frame; Handled keeps the press from reaching the card below.
                _arrastandoDe = idx;
                _arrastePartida = e.GetPosition(_stackRegras);
                e.Handled = true;
            };
            alca.PreviewMouseMove += (s, e) =>
            {
                // Nothing happens unless a press on this handle is still held. The drag starts
                // once the pointer passes either the system's horizontal or its vertical minimum
                // drag distance.
                if (_arrastandoDe < 0 || e.LeftButton != MouseButtonState.Pressed) return;
                var p = e.GetPosition(_stackRegras);
                if (System.Math.Abs(p.Y - _arrastePartida.Y) < SystemParameters.MinimumVerticalDragDistance &&
                    System.Math.Abs(p.X - _arrastePartida.X) < SystemParameters.MinimumHorizontalDragDistance) return;
                // DoDragDrop blocks until the drop finishes, so the finally block runs afterwards:
                // it restores opacity and clears _arrastandoDe even if the drop throws.
                try
                {
                    cartao.Opacity = 0.55;
                    // The payload is the rule's index under FORMATO_REGRA, not the rule itself, so
                    // the drop handler resolves it against _regras.
                    DragDrop.DoDragDrop(cartao, new DataObject(FORMATO_REGRA, _arrastandoDe), DragDropEffects.Move);
                }
                finally
                {
                    cartao.Opacity = 1.0;
                    _arrastandoDe = -1;
                }
            };
            // A release without a drag clears the pending origin, so a later mouse move cannot
            // start a stale drag.
            alca.PreviewMouseLeftButtonUp += (s, e) => _arrastandoDe = -1;
            return alca;
        }

        void _RegrasDragOver(object remetente, DragEventArgs e)
        {
            // Allows only a move, and only for data in the rule format; anything else shows the
            // no-drop cursor.
            e.Effects = e.Data.GetDataPresent(FORMATO_REGRA) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        void _RegrasDrop(object remetente, DragEventArgs e)
        {
            e.Handled = true;
            if (!e.Data.GetDataPresent(FORMATO_REGRA)) return;
            int de = (int)e.Data.GetData(FORMATO_REGRA);
            // The target is an insertion slot between cards, from 0 to Count, not the index of a
            // card.
            int para = _IndiceAlvo(e.GetPosition(_stackRegras).Y);
            // Moves that would leave the order unchanged return false, so the cards are not
            // rebuilt.
            if (!_MoverRegra(de, para)) return;
            _RenderRegras();
        }

        /// <summary>
        /// Walks the children top to bottom, adding up their heights, and returns the first child
        /// whose vertical midpoint lies below y. With heights 100 and 120, y = 40 gives 0, y = 130
        /// gives 1 because the second midpoint is 160, and y = 300 gives 2. Height falls back to
        /// DesiredSize before layout has run, and non-FrameworkElement children add no height.
        /// </summary>
        internal int _IndiceAlvo(double y)
        {
            if (_stackRegras == null) return 0;
            double topo = 0;
            for (int i = 0; i < _stackRegras.Children.Count; i++)
            {
                if (!(_stackRegras.Children[i] is FrameworkElement f)) continue;
                double h = f.ActualHeight > 0 ? f.ActualHeight : f.DesiredSize.Height;
                // Each result is clamped to the rule count, so a slot past the last rule maps to
                // the end of the list.
                if (y < topo + h / 2.0) return _LimitarAoFimDasRegras(i);
                topo += h;
            }
            return _LimitarAoFimDasRegras(_stackRegras.Children.Count);
        }

        /// <summary>
        /// Caps only the upper side; with no list the index passes through unchanged.
        /// </summary>
        int _LimitarAoFimDasRegras(int indice)
        {
            if (_regras == null) return indice;
            return indice > _regras.Count ? _regras.Count : indice;
        }

        /// <summary>
        /// para is a slot counted before removal, from 0 to Count. Slots de and de+1 lie on either
        /// side of the item itself, so they count as no move. With four rules, de = 0 and para = 3
        /// removes the item, lowers para to 2 and inserts it there, just before the rule that was
        /// at index 3; de = 3 and para = 1 inserts at 1 directly.
        /// </summary>
        internal bool _MoverRegra(int de, int para)
        {
            if (_regras == null) return false;
            if (de < 0 || de >= _regras.Count) return false;
            if (para < 0 || para > _regras.Count) return false;
            if (para == de || para == de + 1) return false;
            var item = _regras[de];
            _regras.RemoveAt(de);
            if (para > de) para--;
            _regras.Insert(para, item);
            return true;
        }

        /// <summary>
        /// Recursive leaf count. Any node whose Tipo is not "Grupo", compared case-insensitively,
        /// counts as one, and a group adds up its children, with null Filhos giving zero.
        /// Grupo[cond, Grupo[cond, cond]] gives 3.
        /// </summary>
        internal static int _ContarCondicoes(No no)
        {
            if (no == null) return 0;
            if (!string.Equals(no.Tipo, "Grupo", System.StringComparison.OrdinalIgnoreCase)) return 1;
            int soma = 0;
            foreach (var f in no.Filhos ?? new List<No>()) soma += _ContarCondicoes(f);
            return soma;
        }

        /// <summary>
        /// Parses the four colour strings once, then swaps background and border on enter and
        /// leave; a null border is ignored.
        /// </summary>
        static void _Hover(Border b, string fundo, string borda, string fundoHover, string bordaHover)
        {
            if (b == null) return;
            var f0 = _Br(fundo); var b0 = _Br(borda); var f1 = _Br(fundoHover); var b1 = _Br(bordaHover);
            b.Cursor = Cursors.Hand;
            b.MouseEnter += (s, e) => { b.Background = f1; b.BorderBrush = b1; };
            b.MouseLeave += (s, e) => { b.Background = f0; b.BorderBrush = b0; };
        }

        /// <summary>
        /// Makes a 28×28 icon button that runs acao on mouse press, not on release, and marks the
        /// event handled. With perigo it turns red on hover instead of the accent colour.
        /// </summary>
        Border _BotaoIcone(string desenho, string dica, System.Action acao, bool perigo = false)
        {
            var aro = new Border
            {
                Cursor = Cursors.Hand, Width = 28, Height = 28, CornerRadius = new CornerRadius(8),
                Background = BR_FUNDO, BorderBrush = BR_BORDA, BorderThickness = new Thickness(1),
                Margin = new Thickness(6, 0, 0, 0), ToolTip = dica, VerticalAlignment = VerticalAlignment.Center,
            };
            var ico = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(desenho), Stroke = BR_SUAVE, StrokeThickness = 1.7,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            aro.Child = ico;
            aro.MouseEnter += (s, e) =>
            {
                aro.Background = perigo ? _Br("#FDECEA") : BR_GRUPO;
                aro.BorderBrush = perigo ? BR_VERM : BR_ACC;
                ico.Stroke = perigo ? BR_VERM : BR_ACC;
            };
            aro.MouseLeave += (s, e) =>
            {
                aro.Background = BR_FUNDO; aro.BorderBrush = BR_BORDA; ico.Stroke = BR_SUAVE;
            };
            aro.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao(); };
            return aro;
        }

        /// <summary>
        /// regra.Raiz is replaced only when the dialog returns true with a new tree. The return
        /// value tells the caller whether the cards need rebuilding.
        /// </summary>
        bool _AbrirDialogArvore(RegraEnumeracao regra)
        {
            if (!_AbrirDialogArvoreNo(regra.Raiz, regra.Rotulo,
                "Monte a condição que decide o prefixo desta regra.", out var arvore))
                return false;
            regra.Raiz = arvore;
            return true;
        }
    }
}
