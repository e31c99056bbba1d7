/*
 * Draws a grouped board tree into a WPF Panel: a header per group, with an expand arrow, a
 * checkbox and counts, then a row per visible board. Whether a board is marked lives outside this
 * class and is read and written by Id through the marcada and marcar delegates. Collapsed groups
 * are remembered by Chave in Recolhidos, so they survive redraws, but a true result from
 * PesquisaAtiva draws every group open. Each Desenhar rebuilds the panel and the list of group
 * checkboxes. AtualizarCaixas refreshes those checkboxes without a redraw.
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

using Cursors = System.Windows.Input.Cursors;

namespace Artemis.FrontEnd.ExportarPranchasFE
{
    /// <summary>Desenhador da lista de pranchas agrupada por «grupo».</summary>
    public sealed class ListaPranchasAgrupada
    {
        public const double RECUO_NIVEL = 18.0;

        private readonly NoGrupoPranchas _raiz;
        private readonly Func<long, bool> _marcada;
        private readonly Action<long, bool> _marcar;
        private readonly Func<PranchaEntrada, bool> _visivel;

        public NoGrupoPranchas Raiz => _raiz;
        private readonly List<CaixaDesenhada> _caixas = new List<CaixaDesenhada>();
        /// <summary>
        /// Holds Chave values with ordinal comparison. Whether a group is expanded or collapsed is
        /// kept here across calls to Desenhar.
        /// </summary>
        public readonly HashSet<string> Recolhidos = new HashSet<string>(StringComparer.Ordinal);
        public Func<bool> PesquisaAtiva;
        public ListaPranchasAgrupada(NoGrupoPranchas raiz, Func<long, bool> marcada,
                                     Action<long, bool> marcar, Func<PranchaEntrada, bool> visivel)
        {
            _raiz = raiz;
            // A missing delegate is replaced by a default, so the drawing code never has to check
            // for null. The defaults are never marked, marking does nothing, and every board is
            // visible.
            _marcada = marcada ?? (id => false);
            _marcar = marcar ?? ((id, v) => { });
            _visivel = visivel ?? (e => true);
        }
        public Action AoMarcarGrupo;
        public Action AoMarcarPrancha;
        /// <summary>
        /// Returns the number of visible boards. A collapsed group still adds all its visible
        /// boards, so the result can exceed the number of rows drawn.
        /// </summary>
        public int Desenhar(Panel destino)
        {
            destino.Children.Clear();
            _caixas.Clear();
            int linhas = 0;
            foreach (NoGrupoPranchas f in _raiz.Filhos)
                linhas += _DesenharGrupo(destino, f);
            foreach (PranchaEntrada e in _raiz.Pranchas)
            {
                if (!_visivel(e)) continue;
                destino.Children.Add(_Linha(e, 0));
                linhas++;
            }
            return linhas;
        }
        private int _DesenharGrupo(Panel destino, NoGrupoPranchas g)
        {
            var visiveis = GruposPranchasRegra.Pranchas(g, _visivel).ToList();
            // A group with no visible board anywhere below it draws nothing, not even its header.
            if (visiveis.Count == 0) return 0;
            bool pesq = false;
            // If PesquisaAtiva throws, it is treated as no active search.
            try { pesq = PesquisaAtiva != null && PesquisaAtiva(); } catch { }
            bool aberto = pesq || !Recolhidos.Contains(g.Chave);

            var cabec = CabecalhoGrupo(g.Nome, visiveis.Count, g.Total, g.Nivel, aberto, _Estado(visiveis),
                                       () => _Alternar(g, destino), () => _ClicarCaixa(visiveis, destino), out CheckBox caixa);
            destino.Children.Add(cabec);
            // The checkbox is stored with the visible list from this draw so AtualizarCaixas can
            // recompute its state later.
            _caixas.Add(new CaixaDesenhada { Caixa = caixa, Visiveis = visiveis });

            if (!aberto) return visiveis.Count;

            foreach (NoGrupoPranchas f in g.Filhos)
                _DesenharGrupo(destino, f);
            double recuo = RECUO_NIVEL * (g.Nivel + 1);
            foreach (PranchaEntrada e in g.Pranchas)
            {
                if (!_visivel(e)) continue;
                destino.Children.Add(_Linha(e, recuo));
            }
            return visiveis.Count;
        }
        private FrameworkElement _Linha(PranchaEntrada e, double recuo)
        {
            long id = e.Id;
            return ExportarPranchasModerna.LinhaPrancha(e.Rotulo, _marcada(id), recuo,
                                                        v => { _marcar(id, v); AtualizarCaixas(); AoMarcarPrancha?.Invoke(); });
        }
        private bool? _Estado(IList<PranchaEntrada> visiveis)
        {
            int n = visiveis.Count(e => _marcada(e.Id));
            // No marked boards gives false, all marked gives true, and anything in between gives
            // null. For example, 2 of 5 marked shows the indeterminate state. IsChecked is set in
            // code, so null shows even though IsThreeState is false.
            return n == 0 ? (bool?)false : n == visiveis.Count ? (bool?)true : null;
        }
        public void AtualizarCaixas()
        {
            foreach (CaixaDesenhada cd in _caixas)
                cd.Caixa.IsChecked = _Estado(cd.Visiveis);
        }
        private void _ClicarCaixa(IList<PranchaEntrada> visiveis, Panel destino)
        {
            // If every visible board is already marked, the click clears them all. Otherwise it
            // marks them all.
            bool v = !visiveis.All(e => _marcada(e.Id));
            foreach (PranchaEntrada e in visiveis) _marcar(e.Id, v);
            // When no AoMarcarGrupo handler is set, the list is redrawn so the rows and checkboxes
            // show the new marks.
            if (AoMarcarGrupo != null) AoMarcarGrupo();
            else Desenhar(destino);
        }
        private void _Alternar(NoGrupoPranchas g, Panel destino)
        {
            // Remove returns false when the key is absent, so one call toggles the group. While a
            // search is active the set still changes, but every group draws open.
            if (!Recolhidos.Remove(g.Chave)) Recolhidos.Add(g.Chave);
            Desenhar(destino);
        }
        public static FrameworkElement CabecalhoGrupo(string nome, int visiveis, int total, int nivel,
                                                      bool aberto, bool? estado, Action aoAlternar,
                                                      Action aoClicarCaixa, out CheckBox caixa)
        {
            Border bd = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4, 6, 8, 6),
                Margin = new Thickness(RECUO_NIVEL * Math.Max(0, nivel), 2, 0, 4),
                Cursor = Cursors.Hand,
                Tag = "grupo:" + nome
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Path seta = new Path
            {
                Data = Geometry.Parse(aberto ? "M 1.5,3.5 L 5,7 L 8.5,3.5" : "M 3.5,1.5 L 7,5 L 3.5,8.5"),
                Stroke = ArtemisTheme.TextoDicaBrush,
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 10, Height = 10, Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = aberto ? "seta:aberto" : "seta:recolhido"
            };
            g.Children.Add(seta);

            caixa = new CheckBox
            {
                IsChecked = estado,
                IsThreeState = false,
                Style = ExportarPranchasModerna._StyleCheckBoxModerno(),
                Focusable = false,
                Margin = new Thickness(2, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "caixa-grupo:" + nome
            };
            // Exceptions from the callback are swallowed, so a failing handler does not break the
            // click.
            caixa.Click += (s, e) => { try { aoClicarCaixa?.Invoke(); } catch { } };
            Grid.SetColumn(caixa, 1);
            g.Children.Add(caixa);

            StackPanel conteudo = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            TextBlock nomeTb = new TextBlock
            {
                Text = nome ?? "",
                Foreground = ArtemisTheme.TextoTituloBrush,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 340,
                VerticalAlignment = VerticalAlignment.Center
            };
            conteudo.Children.Add(nomeTb);
            TextBlock contagemTb = new TextBlock
            {
                Text = "(" + (visiveis == total ? total.ToString() : visiveis + "/" + total) + ")",
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontSize = 11,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "contagem"
            };
            conteudo.Children.Add(contagemTb);
            Grid.SetColumn(conteudo, 2);
            g.Children.Add(conteudo);

            // An out parameter cannot be used inside a lambda, so the checkbox is copied to a
            // local for the SizeChanged handler.
            CheckBox caixaLocal = caixa;
            g.SizeChanged += (s, e) =>
            {
                // The name gets whatever width the arrow column, checkbox and count leave, kept
                // between 40 and 340. For example, with a width of 300 and fixed parts of
                // 16+30+40, the name gets 214.
                double largFixo = g.ColumnDefinitions[0].Width.Value + caixaLocal.DesiredSize.Width +
                                  contagemTb.DesiredSize.Width;
                double max = Math.Max(40, Math.Min(340, e.NewSize.Width - largFixo));
                // Changes under half a pixel are ignored, which keeps MaxWidth from being reset on
                // every tiny resize.
                if (Math.Abs(nomeTb.MaxWidth - max) > 0.5) nomeTb.MaxWidth = max;
            };

            bd.Child = g;
            bd.MouseEnter += (s, e) => { bd.Background = ArtemisTheme.NavAtivoFundoBrush; };
            bd.MouseLeave += (s, e) => { bd.Background = Brushes.Transparent; };
            // Marking the event handled stops the press from reaching the enclosing elements
            // before the group toggles.
            bd.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { aoAlternar?.Invoke(); } catch { } };
            return bd;
        }
        private sealed class CaixaDesenhada
        {
            public CheckBox Caixa;
            public List<PranchaEntrada> Visiveis;
        }
    }
}
