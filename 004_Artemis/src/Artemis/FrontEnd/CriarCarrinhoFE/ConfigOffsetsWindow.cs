using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
using ComprasDoMeuJeito;

namespace Artemis.FrontEnd.CriarCarrinhoFE
{
    /// <summary>
    /// Faixa de captura. Duas colunas: esquerda = bandeiras hidráulico/sanitário no topo + lista de
    /// pavimentos; direita = o painel compartilhado <see cref="FaixaCapturaPainel"/>.
    /// </summary>
    public class ConfigOffsetsWindow : Window
    {
        /// <summary>
        /// Converts the node bounds to metres by multiplying by 0.3048. For example, a ZMin of 10
        /// gives 3.048 m. Every ZMinM and ZMaxM below is in metres.
        /// </summary>
        private const double PES_M = 0.3048;

        private readonly List<Linha> _linhas = new List<Linha>();
        private readonly List<bool>    _marcado = new List<bool>();
        private readonly bool      _resgate;
        private readonly FaixaCapturaPainel _painel;   // o painel compartilhado
        private readonly TextBlock _titulo;
        private readonly Border    _segHid, _segSan;
        private int _sel = -1;

        public ConfigOffsetsWindow(List<NivelNode> nodes) : this(nodes, null, false) { }

        public ConfigOffsetsWindow(List<NivelNode> nodes,
                                   ICollection<NivelNode> marcados, bool resgateNasPontas)
        {
            nodes = nodes ?? new List<NivelNode>();
            _resgate = resgateNasPontas;
            // A null or empty marked set means every floor counts as marked, so the default treats
            // all floors alike.
            bool ninguemMarcou = marcados == null || marcados.Count == 0;   // sem marca = todos
            foreach (NivelNode n in nodes)
            {
                // Floors without bounds are dropped, so a _linhas index need not match the index
                // in nodes. _marcado is filled in the same loop so it stays parallel to _linhas,
                // not to nodes.
                if (n == null || n.Bounds == null || n.Bounds.Count == 0) continue;
                _linhas.Add(new Linha
                {
                    Node = n, Topo = n.OffsetTopo, Base = n.OffsetBase,
                    TopoGravado = n.OffsetTopo, BaseGravado = n.OffsetBase,
                    ZMinM = n.Bounds.First().ZMin * PES_M,
                    ZMaxM = n.Bounds.Last().ZMax  * PES_M,
                });
                // This keeps _marcado the same length and order as _linhas, which FaixasEfetivas
                // receives together with the entries built from _linhas.
                _marcado.Add(ninguemMarcou || marcados.Contains(n));
            }

            Grid raiz = DlgUI.MontarChrome(this, 800, 708);
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // header
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // corpo
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });              // rodapé

            // ---- header ----
            Border header = DlgUI.MontarHeader(this, 0xE81E, "Faixa de captura", null, false);
            Grid.SetRow(header, 0);
            raiz.Children.Add(header);

            // ---- corpo: duas colunas ----
            var corpo = new Grid { Margin = new Thickness(16, 14, 16, 12) };
            corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
            corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // esquerda: bandeiras no topo + lista de pavimentos
            var esq = new Grid();
            esq.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            esq.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Bandeiras hidráulico/sanitário numa cápsula segmentada (um controle só, não dois botões
            // soltos): posicionada no topo da coluna da esquerda.
            var segWrap = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(2),
                Background = ArtemisTheme.FundoCardBrush,
                Margin = new Thickness(0, 0, 0, 10),
            };
            var segGrid = new Grid();
            segGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            segGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _segHid = _Segmento("Hidráulico", () => _AplicarEmTodos(0, 0));
            _segSan = _Segmento("Sanitário", () => _AplicarEmTodos(-1, -1));
            Grid.SetColumn(_segSan, 1);
            segGrid.Children.Add(_segHid);
            segGrid.Children.Add(_segSan);
            segWrap.Child = segGrid;
            Grid.SetRow(segWrap, 0);
            esq.Children.Add(segWrap);

            // lista de pavimentos (clique seleciona e abre o editor à direita)
            var lista = new StackPanel();
            for (int i = 0; i < _linhas.Count; i++)
            {
                int ci = i;
                Linha ln = _linhas[i];
                ln.TxtNome = new TextBlock { Text = ln.Node.Name ?? "", FontSize = 12.5,
                                             FontWeight = FontWeights.SemiBold,
                                             TextTrimming = TextTrimming.CharacterEllipsis };
                ln.TxtResumo = new TextBlock { FontSize = 11, Margin = new Thickness(0, 2, 0, 0),
                                               Foreground = ArtemisTheme.TextoDicaBrush };
                var stack = new StackPanel();
                stack.Children.Add(ln.TxtNome);
                stack.Children.Add(ln.TxtResumo);
                ln.Item = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 10, 7),
                    Margin = new Thickness(0, 0, 0, 2),
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    Child = stack,
                    Focusable = true,
                    FocusVisualStyle = null,
                };
                var it = ln.Item;
                // The click is marked handled and focus moves to the item. A Focus failure is
                // ignored so the selection still happens.
                it.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { it.Focus(); } catch { } _Selecionar(ci); };
                // Hover tinting skips the selected item so its active background is not
                // overwritten.
                it.MouseEnter += (s, e) => { if (_sel != ci) it.Background = ArtemisTheme.FundoSecaoSutilBrush; };
                it.MouseLeave += (s, e) => { if (_sel != ci) it.Background = Brushes.Transparent; };
                lista.Children.Add(it);
            }
            var scrollEsq = new ScrollViewer { Content = lista, Focusable = false,
                                               VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                               HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            var cardEsq = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(6),
                Child = scrollEsq,
            };
            Grid.SetRow(cardEsq, 1);
            esq.Children.Add(cardEsq);
            Grid.SetColumn(esq, 0);
            corpo.Children.Add(esq);

            // direita: o painel compartilhado + cabeçalho no topo
            var dir = new StackPanel();
            // topo da coluna: nome do pavimento selecionado à esquerda + "Igual em todos
            // os pavimentos" à direita.
            var topoDir = new Grid { Margin = new Thickness(2, 0, 2, 0) };
            topoDir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topoDir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _titulo = new TextBlock { FontSize = 14.5, FontWeight = FontWeights.Bold,
                                      Foreground = ArtemisTheme.TextoTituloBrush,
                                      TextTrimming = TextTrimming.CharacterEllipsis,
                                      VerticalAlignment = VerticalAlignment.Center };
            topoDir.Children.Add(_titulo);
            var usar = new TextBlock
            {
                Text = "Igual em todos os pavimentos",
                FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.AcaoLinkBrush,
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 3, 6, 3),   // hit area
            };
            usar.MouseEnter += (s, e) => usar.TextDecorations = TextDecorations.Underline;
            usar.MouseLeave += (s, e) => usar.TextDecorations = null;
            usar.MouseLeftButtonDown += (s, e) => { e.Handled = true; _UsarEmTodos(); };
            Grid.SetColumn(usar, 1);
            topoDir.Children.Add(usar);
            dir.Children.Add(topoDir);
            // With no floors, the panel gets an empty Pavimento, because index -1 returns a blank
            // one.
            _painel = new FaixaCapturaPainel(_Pavimento(_linhas.Count > 0 ? 0 : -1));
            _painel.Corpo.Margin = new Thickness(0, 10, 0, 0);
            _painel.ValorMudou += _AoMudar;
            dir.Children.Add(_painel.Corpo);

            // With no floors, the presets, the copy link and the editor are hidden, because there
            // is nothing for them to act on.
            bool semPavimentos = _linhas.Count == 0;
            if (semPavimentos)
            {
                segWrap.Visibility = Visibility.Collapsed;   // sem pavimentos, as bandeiras não têm o que fazer
                usar.Visibility = Visibility.Collapsed;
                _painel.Corpo.Visibility = Visibility.Collapsed;
                _titulo.Text = "Nenhum pavimento";
            }
            // coluna contida do topo ao rodapé; o scroll atende no que couber.
            var scrollDir = new ScrollViewer { Content = dir, Focusable = false,
                                               VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                               HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            Grid.SetColumn(scrollDir, 2);
            corpo.Children.Add(scrollDir);
            // The left column is hidden and the right column spans all three columns, so the
            // notice uses the full width.
            if (semPavimentos)   // aviso ocupa a largura das três colunas
            {
                esq.Visibility = Visibility.Collapsed;
                Grid.SetColumn(scrollDir, 0);
                Grid.SetColumnSpan(scrollDir, 3);
            }

            Grid.SetRow(corpo, 1);
            raiz.Children.Add(corpo);

            // ---- rodapé: Cancelar + Salvar ----
            Border rodape = DlgUI.Rodape();
            rodape.MinHeight = 60;
            var rp = new StackPanel { Orientation = Orientation.Horizontal,
                                      HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            Border bdCancela = DlgUI.BotaoAcao("Cancelar", DlgUI.TipoBotao.Outline, out Button botaoCancela, 0, 84);
            bdCancela.Margin = new Thickness(0, 0, 8, 0);
            rp.Children.Add(bdCancela);
            // "Salvar limites": largura natural, azul sólido, hover escurecendo.
            Border bdSalvar = DlgUI.BotaoAcao("Salvar limites", DlgUI.TipoBotao.Primario,
                                              out Button botaoSalvar, 0, 0);
            // Save is disabled without floors and dimmed to show it.
            if (semPavimentos) { botaoSalvar.IsEnabled = false; bdSalvar.Opacity = .45; }
            var azulP = ((SolidColorBrush)ArtemisTheme.BotaoPrimarioBrush).Color;
            // The hover colour scales each channel by 0.87, and the byte cast truncates. For
            // example, a channel of 200 becomes 174.
            var primH = new SolidColorBrush(System.Windows.Media.Color.FromRgb(   // mais escuro (×0,87)
                (byte)(azulP.R * 0.87), (byte)(azulP.G * 0.87), (byte)(azulP.B * 0.87)));
            bdSalvar.Background = ArtemisTheme.BotaoPrimarioBrush;
            botaoSalvar.MouseEnter += (s, e) => bdSalvar.Background = primH;
            botaoSalvar.MouseLeave += (s, e) => bdSalvar.Background = ArtemisTheme.BotaoPrimarioBrush;
            rp.Children.Add(bdSalvar);
            rodape.Child = rp;
            Grid.SetRow(rodape, 2);
            raiz.Children.Add(rodape);

            botaoCancela.Click += (s, e) => _Fechar(false);
            botaoSalvar.Click  += (s, e) => _Salvar();
            // Esc fecha sem salvar.
            PreviewKeyDown += (s, e) =>
            {
                // This is handled in the preview phase so Esc closes the window even when a child
                // control has focus.
                if (e.Key == Key.Escape) { e.Handled = true; _Fechar(false); }
            };

            // Altura limitada à área útil do monitor: o Owner ainda é null no construtor;
            // SourceInitialized já tem a janela no monitor certo.
            SourceInitialized += (s, e) =>
            {
                // With no Owner, the window itself gives the monitor to measure.
                double u = FaixaCapturaPainel.AlturaUtilDip(Owner ?? this);
                // The window only shrinks. The usable height must be finite, above 300 and below
                // the requested height (708). Otherwise the original height stays.
                if (!double.IsInfinity(u) && u > 300 && u < Height) { MaxHeight = u; Height = u; }
            };

            // estado inicial da pílula + resumos
            for (int i = 0; i < _linhas.Count; i++) _Resumo(i);
            _PintarPilula();
            // The first floor starts selected, which fills the title and highlights its item.
            if (_linhas.Count > 0) _Selecionar(0);
        }

        // ============================================================================
        // pavimento da linha → formato do painel (cotas relativas ao piso, ZMin = 0)
        // ============================================================================
        private FaixaCapturaPainel.Pavimento _Pavimento(int i)
        {
            var p = new FaixaCapturaPainel.Pavimento();
            // Out-of-range indices give an empty Pavimento instead of throwing.
            if (i < 0 || i >= _linhas.Count) return p;
            Linha ln = _linhas[i];
            p.Nome = ln.Node.Name;
            // The ceiling height is the whole span of the set. For example, ZMinM 3.048 and ZMaxM
            // 6.096 give 3.048.
            p.PeDireito = ln.ZMaxM - ln.ZMinM;
            p.Topo = ln.Topo;
            p.Base = ln.Base;
            for (int k = 0; k < ln.Node.Bounds.Count; k++)
                p.Niveis.Add(new KeyValuePair<double, string>(
                    ln.Node.Bounds[k].ZMin * PES_M - ln.ZMinM,
                    _NomeDoNivel(ln.Node, k)));
            // The floor above is found by elevation, not by list position. It is the row whose
            // ZMinM equals this row's ZMaxM within 1e-4 m (0.1 mm). With no match, SemNivelAcima
            // is set and the top mark gets an empty name.
            Linha acima = _linhas.FirstOrDefault(o => o != ln && Math.Abs(o.ZMinM - ln.ZMaxM) < 1e-4);
            p.SemNivelAcima = acima == null;
            // The closing mark sits at the ceiling height and takes the name of the lowest level
            // of the floor above, when one exists.
            p.Niveis.Add(new KeyValuePair<double, string>(p.PeDireito,
                acima != null ? _NomeDoNivel(acima.Node, 0) : ""));
            p.Faixas = _FaixasRel(i);
            return p;
        }

        /// <summary>Valor do eixo a usar: se o editado não mudou em relação ao gravado, MANTÉM o
        /// gravado; editado diferente → fica como editado.</summary>
        private static double _Lido(double gravado, double editado)
        {
            // Mudou decides whether the edit counts. An unchanged axis keeps the exact saved
            // value.
            return FaixaCapturaPainel.Mudou(gravado, editado) ? editado : gravado;
        }

        /// <summary>Faixas efetivas do pavimento <paramref name="i"/>, em cotas relativas ao seu piso
        /// (0 = piso). Usa as marcas dos pavimentos e o modo de resgate nas pontas.</summary>
        private List<KeyValuePair<double, double>> _FaixasRel(int i)
        {
            // Returns null for an index outside the list.
            if (i < 0 || i >= _linhas.Count) return null;
            // The entries cover every floor in absolute metres. An axis whose value did not change
            // counts at its saved value, so the bands match what saving would write.
            List<KeyValuePair<double, double>> ents = _linhas.Select(o => new KeyValuePair<double, double>(
                o.ZMinM + _Lido(o.BaseGravado, o.Base),
                o.ZMaxM + _Lido(o.TopoGravado, o.Topo))).ToList();
            // Bands are shifted to be relative to this floor. For example, with a floor at 3.0, an
            // absolute band of 2.9..6.2 becomes -0.1..3.2.
            double z0 = _linhas[i].ZMinM;   // relativo ao piso
            return FaixaCapturaPainel.FaixasEfetivas(ents, _marcado, i, _resgate)
                                     .Select(f => new KeyValuePair<double, double>(f.Key - z0, f.Value - z0)).ToList();
        }

        /// <summary>Nome do nível na fatia <paramref name="k"/> (0=base … n=cobertura): o nome
        /// composto "A + B" é repartido quando o número de partes bate com o de fatias; senão, o nome
        /// inteiro fica no de baixo e os outros ficam em branco.</summary>
        private static string _NomeDoNivel(NivelNode n, int k)
        {
            string nome = n.Name ?? "";
            string[] partes = nome.Split(new[] { " + " }, StringSplitOptions.None);
            if (n.Bounds != null && partes.Length == n.Bounds.Count && k >= 0 && k < partes.Length)
                return partes[partes.Length - 1 - k];   // partes vão do topo ao base
            // When the part count differs from the bound count, only slice 0 gets the name and
            // every other slice gets "".
            return k == 0 ? nome : "";   // sem par: texto inteiro embaixo
        }

        private void _Selecionar(int i)
        {
            // Out-of-range indices are ignored and the current selection stays.
            if (i < 0 || i >= _linhas.Count) return;
            // This must run before _sel changes. Any value event it raises then lands on the floor
            // being left, not on the one being opened.
            _painel.ConfirmarCampos();   // normaliza a edição do pavimento que está saindo
            _sel = i;
            _painel.Mostrar(_Pavimento(i));
            _titulo.Text = _linhas[i].Node.Name ?? "";
            for (int k = 0; k < _linhas.Count; k++) _PintarItem(k);
        }

        // Evento do painel: o eixo mudou na calibragem do pavimento selecionado.
        // O vizinho acompanha: topo mexe na base do de cima, base mexe no topo do de baixo.
        private void _AoMudar(string qual, double v)
        {
            // Value events that arrive with nothing selected are ignored.
            if (_sel < 0 || _sel >= _linhas.Count) return;
            Linha ln = _linhas[_sel];
            if (qual == "topo")
            {
                ln.Topo = v;
                // Index _sel - 1 is treated as the floor above. Moving this floor's top
                // recalculates that floor's base through SnapBaseDoDeCima. The first row has no
                // floor above.
                if (_sel > 0)
                {
                    Linha de = _linhas[_sel - 1];
                    de.Base = FaixaCapturaPainel.SnapBaseDoDeCima(ln.ZMaxM, v, de.ZMinM);
                    _Resumo(_sel - 1);
                }
            }
            else if (qual == "base")
            {
                ln.Base = v;
                // Index _sel + 1 is treated as the floor below. Moving the base recalculates that
                // floor's top. The last row has no floor below.
                if (_sel < _linhas.Count - 1)
                {
                    Linha de = _linhas[_sel + 1];
                    de.Topo = FaixaCapturaPainel.SnapTopoDoDeBaixo(ln.ZMinM, v, de.ZMaxM);
                    _Resumo(_sel + 1);
                }
            }
            // The summary and the pill are repainted after every edit. A single edit can switch a
            // lit preset off, or make all floors match one.
            _Resumo(_sel);
            _PintarPilula();
            // as faixas do painel acompanham a edição ao vivo
            _painel.MostrarFaixas(_FaixasRel(_sel));
        }

        private void _Resumo(int i)
        {
            Linha ln = _linhas[i];
            ln.TxtResumo.Text = "Topo " + FaixaCapturaPainel.Formatar(ln.Topo)
                              + "  ·  Base " + FaixaCapturaPainel.Formatar(ln.Base);
        }

        private void _PintarItem(int i)
        {
            Linha ln = _linhas[i];
            bool ativo = i == _sel;
            ln.Item.Background = ativo ? ArtemisTheme.NavAtivoFundoBrush : Brushes.Transparent;
            ln.TxtNome.Foreground = ativo ? ArtemisTheme.AcaoLinkBrush : ArtemisTheme.TextoTituloBrush;
        }

        // ============================================================================
        // bandeiras hidráulico/sanitário (atalho: aplica nos dois eixos de TODOS os pavimentos)
        // ============================================================================
        /// <summary>Segmento da cápsula das bandeiras: clique executa a ação.</summary>
        private Border _Segmento(string texto, Action acao)
        {
            var b = new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = texto, FontSize = 12, FontWeight = FontWeights.SemiBold,
                                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center },
            };
            // Exceptions from the action are swallowed so a click cannot bring down the dialog.
            b.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { acao(); } catch { } };
            return b;
        }

        private void _PintarPilula()
        {
            // EstadoDaPilula returns "hid", "san" or "" for the full set of top and base pairs.
            string eixo = FaixaCapturaPainel.EstadoDaPilula(
                _linhas.Select(o => new KeyValuePair<double, double>(o.Topo, o.Base)));
            _PintarSegmento(_segHid, eixo == "hid");
            _PintarSegmento(_segSan, eixo == "san");
            // com uma bandeira acesa, os resumos da lista ficam ocultos
            foreach (Linha ln in _linhas)
                ln.TxtResumo.Visibility = eixo == "" ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void _PintarSegmento(Border b, bool on)
        {
            if (b == null) return;
            b.Background = on ? ArtemisTheme.BotaoPrimarioBrush : Brushes.Transparent;
            if (b.Child is TextBlock t)
                t.Foreground = on ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.TextoDicaBrush;
        }

        // ============================================================================
        // aplicar / usar em todos / salvar
        // ============================================================================
        private void _AplicarEmTodos(double topo, double bas)
        {
            _painel.ConfirmarCampos();   // normaliza a edição aberta antes do clique na bandeira
            // Presets apply both axes to every floor: hydraulic sets 0/0 and sanitary sets -1/-1.
            // The saved values are untouched until Salvar.
            foreach (Linha ln in _linhas) { ln.Topo = topo; ln.Base = bas; }
            for (int i = 0; i < _linhas.Count; i++) _Resumo(i);
            // The panel is rebuilt because the values under it were replaced.
            if (_sel >= 0) _painel.Mostrar(_Pavimento(_sel));   // painel reflete o valor novo
            _PintarPilula();
        }

        /// <summary>"Igual em todos os pavimentos": copia os DOIS eixos do pavimento selecionado.
        /// Campos normalizados antes (edição em curso vale).</summary>
        private void _UsarEmTodos()
        {
            // With nothing selected there is no source floor, so nothing is copied.
            if (_sel < 0) return;
            // The fields are confirmed before the selected row is read, so a value still being
            // typed is the one copied. _AplicarEmTodos confirms again, with no effect.
            _painel.ConfirmarCampos();
            Linha ln = _linhas[_sel];
            _AplicarEmTodos(ln.Topo, ln.Base);
        }

        private void _Salvar()
        {
            // This runs first so a number still being typed in the focused field counts for the
            // save.
            _painel.ConfirmarCampos();   // campo com foco não perde o número digitado
            // por eixo: o que ninguém mexeu fica no valor gravado antigo
            foreach (Linha ln in _linhas)
            {
                // Only axes whose value differs from the saved one (as judged by Mudou) are
                // written. The others keep the value they had when the window opened.
                ln.Node.OffsetTopo = FaixaCapturaPainel.Mudou(ln.TopoGravado, ln.Topo) ? ln.Topo : ln.TopoGravado;
                ln.Node.OffsetBase = FaixaCapturaPainel.Mudou(ln.BaseGravado, ln.Base) ? ln.Base : ln.BaseGravado;
            }
            _Fechar(true);
        }

        /// <summary>Encerra a janela: DialogResult quando aberta em modal (ShowDialog), Close() caso
        /// contrário (aberta com Show → DialogResult lança InvalidOperationException).</summary>
        private void _Fechar(bool ok)
        {
            // DialogResult throws when the window was not opened with ShowDialog. In that case it
            // falls back to Close, and any failure there is swallowed.
            try { DialogResult = ok; } catch { try { Close(); } catch { } }
        }

        // ============================================================================
        // ganchos de teste: acionam os mesmos caminhos do clique.
        // ============================================================================
        internal FaixaCapturaPainel RigPainel { get { return _painel; } }
        internal void RigSelecionar(int i) { _Selecionar(i); }
        /// <summary>
        /// Same values as the segment clicks: sanitary is -1 on both axes, hydraulic is 0.
        /// </summary>
        internal void RigPilula(bool sanitario) { double v = sanitario ? -1 : 0; _AplicarEmTodos(v, v); }
        internal void RigUsarEmTodos() { _UsarEmTodos(); }
        internal void RigSalvar() { _Salvar(); }
        internal int RigSelecionado { get { return _sel; } }
        internal string RigResumo(int i) { return _linhas[i].TxtResumo.Text; }
        /// <summary>
        /// Reads the pill state by comparing each segment's background to Brushes.Transparent, the
        /// brush _PintarSegmento sets when off.
        /// </summary>
        internal string RigPilulaAcesa { get { return _segHid.Background == Brushes.Transparent ? (_segSan.Background == Brushes.Transparent ? "" : "san") : "hid"; } }

        private sealed class Linha
        {
            public NivelNode Node;
            /// <summary>
            /// The values on screen. Edits, neighbour snapping and presets change these only.
            /// </summary>
            public double Topo, Base;        // em tela: o que está sendo visto/editado
            /// <summary>
            /// The values as read when the window opened. Salvar compares against them.
            /// </summary>
            public double TopoGravado, BaseGravado;   // valores gravados ao abrir
            /// <summary>
            /// Taken from the first bound's ZMin and the last bound's ZMax, so bounds are read as
            /// ordered from bottom to top.
            /// </summary>
            public double ZMinM, ZMaxM;      // faixa vertical do conjunto, em metros
            public Border Item;              // cartão clicável na lista
            public TextBlock TxtNome, TxtResumo;
        }
    }
}
