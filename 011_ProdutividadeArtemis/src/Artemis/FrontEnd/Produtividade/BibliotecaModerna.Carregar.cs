/*
 * Partial WPF window code for a library browser inside Revit. It builds themed UI pieces (a text
 * label that scrolls on hover and thumbnail bitmaps), filters the scanned items by compatibility
 * mode and keeps the footer in sync. It also turns user actions into requests to an external-event
 * handler. Every request follows the same order: `_PodePedir` checks that the single slot in
 * `_handler.Op` is free, the handler fields (`Op`, `ItemAlvo`, `ItensParaCarregar` and others) are
 * filled in, and `_RaiseChecado` raises the event and clears the slot again if Revit refuses.
 * Shared state includes `_itensCrus`/`_itens`, `_selecao`, the model queue `_filaModelos` and the
 * footer label `_lblResumoRodape`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using ProdutividadeArtemis.Biblioteca;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using FormattedText = System.Windows.Media.FormattedText;

namespace Artemis.FrontEnd.Produtividade
{
    public partial class BibliotecaModerna : Window
    {
        #region UI helpers (theme)

        /// <summary>
        /// Places `tb` inside a clipped Grid and returns that Grid, which the caller must place in
        /// `tb`'s stead. When the text is too wide, hovering opens a popup with the full text and
        /// scrolls a doubled copy of it sideways. `gatilho` is the element whose mouse enter and
        /// leave events drive the effect; it defaults to the host. Moving onto `supressor` stops
        /// the effect, and leaving it starts the effect again.
        /// </summary>
        private static FrameworkElement _TextoDeslizante(TextBlock tb,
            FrameworkElement gatilho = null,
            Color? corFundo = null,
            FrameworkElement supressor = null)
        {
            // With an ellipsis, the resting state still hints that the text is cut off.
            tb.TextTrimming = TextTrimming.CharacterEllipsis;
            tb.HorizontalAlignment = HorizontalAlignment.Left;
            // ClipToBounds keeps the moving copy inside the host. A Transparent background, unlike
            // a null one, lets the empty area of the Grid receive mouse events.
            Grid host = new Grid { ClipToBounds = true, Background = Brushes.Transparent };
            host.Children.Add(tb);
            // `tick` is the scrolling copy; it stays collapsed until the effect starts.
            TextBlock tick = new TextBlock { Visibility = Visibility.Collapsed,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center };
            TranslateTransform ttTick = new TranslateTransform();
            tick.RenderTransform = ttTick;
            host.Children.Add(tick);

            // The edge gradients blend into this colour, so it should match whatever is drawn
            // behind the text.
            Color fundo = corFundo ?? BibUI.Hex("#0D1B3E");
            // The same RGB at alpha 0 lets the gradient fade to clear without darkening toward
            // black.
            Color transp = Color.FromArgb(0, fundo.R, fundo.G, fundo.B);
            Border veuEsq = new Border { Width = 0, HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false, Visibility = Visibility.Collapsed,
                Background = new LinearGradientBrush(fundo, transp, 0) };
            Border veuDir = new Border { Width = 0, HorizontalAlignment = HorizontalAlignment.Right,
                IsHitTestVisible = false, Visibility = Visibility.Collapsed,
                Background = new LinearGradientBrush(transp, fundo, 0) };
            host.Children.Add(veuEsq);
            host.Children.Add(veuDir);

            TextBlock txtPop = new TextBlock {
                FontSize = 11.5, TextWrapping = TextWrapping.Wrap, MaxWidth = 320,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush };
            // StaysOpen=true keeps the popup from closing on outside clicks; only `sair` closes
            // it. AllowsTransparency lets the rounded corners and shadow show.
            Popup popup = new Popup {
                AllowsTransparency = true, StaysOpen = true,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                PlacementTarget = host, HorizontalOffset = 0, VerticalOffset = 2 };
            // The popup border ignores the mouse. Its right and bottom margin of 8 leaves room
            // inside the popup window for the drop shadow.
            popup.Child = new Border {
                IsHitTestVisible = false,
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(9, 6, 9, 6), Margin = new Thickness(0, 0, 8, 8),
                Effect = new System.Windows.Media.Effects.DropShadowEffect {
                    BlurRadius = 12, ShadowDepth = 2, Opacity = 0.30, Color = Colors.Black },
                Child = txtPop
            };
            host.Children.Add(popup);

            // Measures the untrimmed text width with FormattedText, using the TextBlock's font and
            // DPI, plus 2 DIP of slack. On failure it falls back to ActualWidth, which trimming
            // keeps within the host, so the text is then treated as fitting.
            Func<double> larguraReal = () => {
                try {
                    double pxDip = 1.0;
                    try { pxDip = System.Windows.Media.VisualTreeHelper
                        .GetDpi(tb).PixelsPerDip; } catch { }
                    var ft = new FormattedText(tb.Text ?? "",
                        System.Globalization.CultureInfo.CurrentUICulture,
                        System.Windows.FlowDirection.LeftToRight,
                        new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                        tb.FontSize, tb.Foreground, pxDip);
                    return ft.WidthIncludingTrailingWhitespace + 2;
                } catch { return tb.ActualWidth; }
            };

            // True only once the host has a laid-out width and the text exceeds it by more than 1
            // DIP. For a 200 DIP host, 201.5 counts as overflowing and 200.8 does not.
            Func<bool> naoCabe = () => {
                try { return host.ActualWidth > 0 && larguraReal() > host.ActualWidth + 1.0; }
                catch { return false; }
            };

            // Removes the tooltip when the text overflows, because the hover popup already shows
            // the full text. It runs again on every Loaded and SizeChanged event.
            Action ajustar = () => {
                try { if (naoCabe()) tb.ToolTip = null; } catch { }
            };
            tb.Loaded += (s, e) => ajustar();
            host.SizeChanged += (s, e) => ajustar();

            // `dentro` records whether the pointer is still over the trigger. The deferred start
            // checks it, so a quick enter and leave never starts scrolling after the leave.
            bool dentro = false;
            // Declared as null first so the `entrar` lambda can capture the variable before it is
            // assigned below.
            Action _EntrarLetreiro = null;
            MouseEventHandler entrar = (s, e) => {
                dentro = true;
                // Background priority runs after the layout and render work queued at higher
                // priorities, so ActualWidth is settled when the overflow is measured.
                host.Dispatcher.BeginInvoke((Action)(() => {
                    if (!dentro) return;
                    if (_EntrarLetreiro != null) _EntrarLetreiro();
                }), System.Windows.Threading.DispatcherPriority.Background);
            };
            _EntrarLetreiro = () => {
                if (!naoCabe()) return;
                try { txtPop.Text = tb.Text; popup.IsOpen = true; } catch { }
                try {
                    double w = larguraReal();
                    // The text is repeated after six spaces. Shifting by exactly one text width
                    // plus that gap puts the second copy where the first began, so each loop
                    // restarts without a jump.
                    tick.Text = tb.Text + "      " + tb.Text;
                    tick.FontSize = tb.FontSize;
                    tick.FontWeight = tb.FontWeight;
                    tick.Foreground = tb.Foreground;
                    tick.Visibility = Visibility.Visible;
                    // Hidden, unlike Collapsed, keeps the original text's layout space, so the
                    // host keeps its size while the copy scrolls.
                    tb.Visibility = Visibility.Hidden;
                    veuEsq.Visibility = Visibility.Visible;
                    veuDir.Visibility = Visibility.Visible;
                    double gap;
                    try {
                        double pxDip = 1.0;
                        try { pxDip = System.Windows.Media.VisualTreeHelper
                            .GetDpi(tb).PixelsPerDip; } catch { }
                        // Measures the six-space gap in the same font so the shift distance
                        // matches the rendered spacing.
                        var ftGap = new FormattedText("      ",
                            System.Globalization.CultureInfo.CurrentUICulture,
                            System.Windows.FlowDirection.LeftToRight,
                            new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                            tb.FontSize, tb.Foreground, pxDip);
                        gap = ftGap.WidthIncludingTrailingWhitespace;
                    } catch { gap = tb.FontSize * 2; }
                    double total = w + gap;
                    // Scrolls at about 45 DIP per second, with a 1.6 s minimum. Text of 300 plus a
                    // gap of 20 gives 320/45 ≈ 7.1 s; a total of 60 gives 1.33, raised to 1.6 s.
                    double dur = Math.Max(1.6, total / 45.0);
                    // Each cycle holds at X=0 for 0.9 s, then moves linearly to -total, and the
                    // cycle repeats forever.
                    var anim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames {
                        RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                    };
                    anim.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0,
                        System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    anim.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0,
                        System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.9))));
                    anim.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(-total,
                        System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.9 + dur))));
                    ttTick.BeginAnimation(TranslateTransform.XProperty, anim);
                } catch { }
            };
            // Clearing `dentro` also cancels a start that is still waiting in the dispatcher
            // queue.
            MouseEventHandler sair = (s, e) => {
                dentro = false;
                try { popup.IsOpen = false; } catch { }
                try {
                    // Passing null removes the animation so the base X value applies again; X is
                    // then reset to 0 and the original text shown.
                    ttTick.BeginAnimation(TranslateTransform.XProperty, null);
                    ttTick.X = 0;
                    tick.Visibility = Visibility.Collapsed;
                    veuEsq.Visibility = Visibility.Collapsed;
                    veuDir.Visibility = Visibility.Collapsed;
                    tb.Visibility = Visibility.Visible;
                } catch { }
            };
            // This replaces the earlier PlacementTarget, so the popup sits under the trigger
            // element rather than under the host.
            FrameworkElement gKb = gatilho ?? (FrameworkElement)host;
            popup.PlacementTarget = gKb;
            gKb.MouseEnter += entrar;
            gKb.MouseLeave += sair;
            if (supressor != null) { supressor.MouseEnter += sair; supressor.MouseLeave += entrar; }
            return host;
        }

        /// <summary>
        /// Loads a thumbnail without keeping the file open: OnLoad reads the file fully during
        /// EndInit, and IgnoreImageCache rereads it after it changes. Decoding at 128 px width
        /// keeps the aspect ratio and saves memory, and Freeze makes the image immutable and usable
        /// across threads. `caminho` must be an absolute path or URI, since `new Uri` rejects
        /// relative strings.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage _BitmapSemLock(string caminho)
        {
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(caminho);
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            bi.DecodePixelWidth = 128;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }

        #endregion

        /// <summary>
        /// Takes the next queued pre-modelling and requests its insertion. With 3 queued, one is
        /// dequeued and the footer shows "(2 depois)"; with an empty queue it does nothing.
        /// </summary>
        private void _ProximoDaFila()
        {
            if (_filaModelos.Count == 0) return;
            ItemBiblioteca it = _filaModelos.Dequeue();
            _lblResumoRodape.Text = "Fila: preparando \"" + it.Nome + "\"…"
                + (_filaModelos.Count > 0 ? " (" + _filaModelos.Count + " depois)" : "");

            // If the handler is busy, the whole queue is dropped, including the item just
            // dequeued, rather than retried later.
            if (!_PodePedir()) { _filaModelos.Clear(); return; }
            _handler.Op = BibliotecaApiHandler.TipoOp.InserirModelo;
            _handler.ItemAlvo = it;
            _RaiseChecado();
        }

        #region Atualizar preview / Modo de compatibilidade / versão

        /// <summary>
        /// Filtra prospecção pelo modo de compatibilidade:
        /// Auto (0) mostra tudo; Restrito (1) esconde o que o Revit atual NÃO abre
        /// (versão salva MAIOR que VERSAO_HOST); Futuro (2) mostra só versões acima do host.
        /// Itens sem versão conhecida aparecem em Auto e Restrito.
        /// </summary>
        private List<ItemBiblioteca> _FiltrarPorModoCompat(List<ItemBiblioteca> src)
        {
            if (_modoCompat == 1) // Restrito — só abre agora
                return src.Where(i => !i.VersaoRevit.HasValue || i.VersaoRevit.Value <= VERSAO_HOST).ToList();
            if (_modoCompat == 2) // Futuro — só modelos de versão posterior
                return src.Where(i => i.VersaoRevit.HasValue && i.VersaoRevit.Value > VERSAO_HOST).ToList();
            // Auto returns a new list with the same item references, so later changes to `_itens`
            // never alter `_itensCrus`.
            return new List<ItemBiblioteca>(src); // Auto
        }

        /// <summary>Reaplica o recorte pelo modo de compatibilidade sobre a prospecção crua.</summary>
        private void _AplicarModoCompat()
        {
            // The raw list `_itensCrus` is never changed, so switching modes again always filters
            // from the full scan.
            _itens = _FiltrarPorModoCompat(_itensCrus);
            // remove da seleção os caminhos que sumiram por esse filtro
            _selecao.RemoveWhere(c => !_itens.Any(i =>
                string.Equals(i.CaminhoArquivo, c, StringComparison.OrdinalIgnoreCase)));
            _MontarSidebarCategorias();
            _MontarChipsEtiquetas();
            _AplicarFiltro();
            _AtualizarRodape();
        }

        /// <summary>True (e avisa) se o item é de uma versão maior que o Revit atual — não abre aqui.</summary>
        private bool _BloqueadoPorVersao(ItemBiblioteca it, bool avisar = true)
        {
            // Items that are null, have no known version or match the host version are never
            // blocked; only a strictly greater version is.
            if (it == null || !it.VersaoRevit.HasValue || it.VersaoRevit.Value <= VERSAO_HOST) return false;
            // Batch callers pass `avisar: false` so checking many items does not overwrite the
            // footer item by item.
            if (avisar)
                _lblResumoRodape.Text = "⚠ \"" + it.Nome + "\" foi salvo no Revit " + it.VersaoRevit
                    + " — versão posterior; não abre no Revit " + VERSAO_HOST
                    + ". Re-salve o item a partir do Revit " + it.VersaoRevit + " se precisar dele aqui.";
            return true;
        }

        /// <summary>
        /// Categories are counted case-insensitively. With 120 items in 8 categories, 30 visible
        /// and 2 selected, the text reads "30 de 120 família(s) · 8 cat. · 2 sel.   ·   v16.0". The
        /// "N de" prefix appears only when the visible count differs from the total.
        /// </summary>
        private void _AtualizarRodape(int? visiveis = null)
        {
            int cats = _itens.GroupBy(i => i.Categoria, StringComparer.OrdinalIgnoreCase).Count();
            int sel = _selecao.Count;
            string txt = _itens.Count + " família(s) · " + cats + " cat.";
            if (visiveis != null && visiveis.Value != _itens.Count)
                txt = visiveis.Value + " de " + txt;
            if (sel > 0) txt += " · " + sel + " sel.";
            txt += "   ·   v16.0";
            _lblResumoRodape.Text = txt;
            // Só habilita "Carregar selecionada(s)" com itens de fato marcados
            _btnCarregarSel.IsEnabled = sel > 0;
            _btnCarregarSel.Opacity = sel > 0 ? 1.0 : 0.45;
        }

        /// <summary>Há API em andamento (Op diferente de Nenhuma) ou evento ainda pendente.</summary>
        private bool _PodePedir()
        {
            // Any of three conditions blocks a new request. Callers must check this before writing
            // to `_handler`, because `Op` is one slot shared by every kind of request.
            if (OcupadoComApi || _evt.IsPending || _handler.Op != BibliotecaApiHandler.TipoOp.Nenhuma)
            {
                _lblResumoRodape.Text = "Aguarde: já há uma ação em andamento no Revit…";
                return false;
            }
            return true;
        }

        /// <summary>Raise do External Event com conferência: se o Revit não aceitar o pedido, volta ao Nenhuma em vez de ficar travado em Carregar.</summary>
        private void _RaiseChecado()
        {
            // Accepted and Pending count as success. Any other answer resets the handler fields so
            // the next `_PodePedir` is not blocked, and it closes the loading veil if a load was
            // the pending operation.
            ExternalEventRequest req = _evt.Raise();
            if (req != ExternalEventRequest.Accepted && req != ExternalEventRequest.Pending)
            {
                if (_handler.Op == BibliotecaApiHandler.TipoOp.Carregar) FecharVeuCarga("Revit recusou o pedido (" + req + ")");
                _handler.Op = BibliotecaApiHandler.TipoOp.Nenhuma;
                _handler.ItemAlvoSubstituir = null;
                _handler.ItemAlvo = null;
                _lblResumoRodape.Text = "Revit ocupado — tente de novo.";
            }
        }

        #endregion

        /// <summary>
        /// Activates the family's first usable type if needed and starts interactive placement. It
        /// calls the Revit API, so it must run where Revit allows API calls, such as inside an
        /// external event handler.
        /// </summary>
        public static void ColocarFamilia(UIDocument uidoc, Family fam)
        {
            try
            {
                Document doc = uidoc.Document;
                FamilySymbol sym = null;
                // Uses the first id that resolves to a FamilySymbol. A family with no types
                // returns silently.
                foreach (ElementId sid in fam.GetFamilySymbolIds())
                {
                    sym = doc.GetElement(sid) as FamilySymbol;
                    if (sym != null) break;
                }
                if (sym == null) return;
                // Tipo inativo faz parecer "necessário carregar de novo".
                if (!sym.IsActive)
                {
                    // Activation changes the document, so it needs its own transaction, committed
                    // before placement starts.
                    using (Transaction tx = new Transaction(doc, "Artemis — Ativar tipo"))
                    {
                        tx.Start();
                        sym.Activate();
                        tx.Commit();
                    }
                }
                // Entra direto em modo de inserção
                uidoc.PromptForFamilyInstancePlacement(sym);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancelling placement with Esc raises OperationCanceledException, which is
                // ignored above; only other errors reach this message.
                BibMsg.Show("Família carregada, mas não deu para entrar no modo de inserção nesta vista:\n"
                    + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        #region Carregar (segura) / API externa

        /// <summary>
        /// Casca: abre o veu de progresso, executa a carga (núcleo abaixo) e fecha o veu
        /// quando NADA ficou em andamento (clique ignorado, erro de pré-checagem, Revit recusou).
        /// Itens em andamento mantêm o veu.
        /// </summary>
        private void _PedirCarregar(List<ItemBiblioteca> itens, bool colocarUltima = true)
        {
            // The veil opens only when there is a non-null family not blocked by version, no load
            // is already running and a veil exists. `nItens` counts every item passed in,
            // including ones later removed.
            var swCasca = System.Diagnostics.Stopwatch.StartNew();
            int nItens = itens != null ? itens.Count : 0;
            VeuCargaBiblioteca.Diario("-> PedirCarregar: " + nItens + " item(ns)"
                + (colocarUltima ? "" : " (atualizacao, sem insercao)"));
            bool abriu = false;
            try
            {
                if (itens != null && itens.Any(i => i != null && i.Tipo == TipoItem.Familia
                                                && !_BloqueadoPorVersao(i, avisar: false))
                    && !_CargaEmAndamento() && _veuCarga != null)
                {
                    // The label reads `carregar "Nome"` for one item and `carregar 3 itens` for
                    // three.
                    abriu = _veuCarga.Abrir(nItens == 1 ? "carregar \"" + itens[0].Nome + "\"" : "carregar " + nItens + " itens");
                }
            }
            catch (Exception exv) { abriu = false; VeuCargaBiblioteca.Diario("   veu nao subiu (a carga segue): " + exv.GetType().Name + ": " + exv.Message); }

            try
            {
                _PedirCarregarNucleo(itens, colocarUltima);
                // Closes the veil when the core returned early, or the raise was refused, and
                // nothing is left loading.
                if (abriu && !_CargaEmAndamento()) FecharVeuCarga("pedido nao deixou carga em andamento");
            }
            catch (Exception ex)
            {
                FecharVeuCarga("erro ao pedir a carga: " + ex.Message);
                // Any exception closes the veil, is logged and is shown in the footer, so the
                // window is never left showing progress for a failed request.
                VeuCargaBiblioteca.Diario("   PedirCarregar excecao: " + ex?.ToString());
                try { _lblResumoRodape.Text = "⚠ Erro ao carregar: " + ex.Message; } catch { }
            }
            finally
            {
                VeuCargaBiblioteca.Diario("<- PedirCarregar em " + swCasca.ElapsedMilliseconds + " ms"
                    + (_veuCarga != null && _veuCarga.Aberto ? " (veu segue no ar: carga em andamento)" : ""));
            }
        }

        private void _PedirCarregarNucleo(List<ItemBiblioteca> itens, bool colocarUltima)
        {
            // documento da aba em foco NO MOMENTO DO CLIQUE; o handler só age se ainda for o mesmo
            var docEsperado = _docEsperadoDoDrop;
            _docEsperadoDoDrop = null;

            if (itens == null || itens.Count == 0) return;
            // Stored before filtering; the family-load path copies it into
            // `_handler.ColocarUltima`.
            _colocarUltimaAoCarregar = colocarUltima;

            // Bloqueia itens de versão posterior (não abrem aqui e poderiam migrar).
            itens.RemoveAll(i => _BloqueadoPorVersao(i, avisar: false));
            if (itens.Count == 0)
            {
                _lblResumoRodape.Text = "⚠ Nenhum dos itens abre neste Revit (" + VERSAO_HOST
                    + ") — foram salvos em versão posterior.";
                return;
            }

            // If any remote item has not been downloaded yet, the whole list and the missing
            // subset go to the download routine, and this call stops before the busy check.
            List<ItemBiblioteca> faltando = itens.Where(i => i.EhRemoto && !BibliotecaRemota.ArquivoBaixado(i)).ToList();
            if (faltando.Count > 0)
            {
                _BaixarEEntaoCarregar(itens, faltando);
                return;
            }

            if (!_PodePedir()) return;

            // Sistema de tubagem (família de sistema — INSERE, não carrega)
            if (itens.Count == 1 && itens[0].Tipo == TipoItem.Modelo && itens[0].Conteudo == "sistema")
            {
                // Exactly one item whose Conteudo is "sistema" is inserted as a piping system.
                // This check and the "vistas" check come before the generic Modelo branch, so
                // those items are not treated as pre-modellings.
                _handler.Op = BibliotecaApiHandler.TipoOp.InserirSistema;
                _handler.ItemAlvo = itens[0];
                _lblResumoRodape.Text = "Carregando o sistema de tubulação…";
                _RaiseChecado();
                return;
            }

            // Modelos de vista
            if (itens.Count == 1 && itens[0].Tipo == TipoItem.Modelo && itens[0].Conteudo == "vistas")
            {
                // Exactly one item whose Conteudo is "vistas" goes to view-template insertion.
                _handler.Op = BibliotecaApiHandler.TipoOp.InserirVistas;
                _handler.ItemAlvo = itens[0];
                _lblResumoRodape.Text = "Carregando os modelos de vista…";
                _RaiseChecado();
                return;
            }

            // Pré-modelagens (.rvt) — inserem o grupo modelado
            // Um por vez. Se vierem vários de uma vez, fila: cada um pede ao colocar o anterior.
            if (itens.Count == 1 && itens[0].Tipo == TipoItem.Modelo)
            {
                // Any other single Modelo item, such as a pre-modelling, goes to group insertion.
                _handler.Op = BibliotecaApiHandler.TipoOp.InserirModelo;
                _handler.ItemAlvo = itens[0];
                _lblResumoRodape.Text = "Preparando o grupo da pré-modelagem…";
                _RaiseChecado();
                return;
            }

            // Imagem — insere como imagem importada do Revit
            if (itens.Count == 1 && itens[0].Tipo == TipoItem.Imagem)
            {
                // A single image asks the user to pick a point in the view.
                _handler.Op = BibliotecaApiHandler.TipoOp.InserirImagem;
                _handler.ItemAlvo = itens[0];
                _lblResumoRodape.Text = "Clique o ponto da imagem na vista…";
                _RaiseChecado();
                return;
            }

            // Só famílias passam daqui. Modelos que chegarem aqui (em lote, só avulsos) vão para a fila junto.
            List<ItemBiblioteca> filaMod = itens.Where(i => i.Tipo == TipoItem.Modelo && string.IsNullOrEmpty(i.Conteudo)).ToList();
            // In a batch, only Modelo items with empty Conteudo are queued. System, view and image
            // items in a batch are not requested at all.
            List<ItemBiblioteca> fams = itens.Where(i => i.Tipo == TipoItem.Familia).ToList();
            // With models only, the first is inserted now and the rest are queued. For 3 models, 2
            // go to the queue and the footer shows "2 na fila".
            if (fams.Count == 0 && filaMod.Count > 0)
            {
                for (int k = 1; k < filaMod.Count; k++) _filaModelos.Enqueue(filaMod[k]);
                _handler.Op = BibliotecaApiHandler.TipoOp.InserirModelo;
                _handler.ItemAlvo = filaMod[0];
                _lblResumoRodape.Text = "Fila de pré-modelagens: \"" + filaMod[0].Nome + "\" agora"
                    + (_filaModelos.Count > 0 ? " · " + _filaModelos.Count + " na fila (o próximo entra quando você colocar este)" : "");
                _RaiseChecado();
                return;
            }
            if (fams.Count == 0)
            {
                // sistema/vistas/imagem já trataram acima; o que sobrou não é inserível como lote
                BibMsg.Show("Sistemas, modelos de vista e imagens são inseridos um a um (clique em Carregar no próprio item).", "RaltaTix — Biblioteca");
                return;
            }
            // In a mixed batch, every plain model goes to the queue, the first included, while the
            // families are loaded now.
            foreach (var m in filaMod) _filaModelos.Enqueue(m);

            _ultimoPedidoCarregar = fams;
            _handler.Op = BibliotecaApiHandler.TipoOp.Carregar;
            _handler.ItensParaCarregar = fams;
            // The placement choice is taken from the field set earlier in this method.
            _handler.ColocarUltima = _colocarUltimaAoCarregar;
            _handler.DocEsperado = docEsperado;
            _lblResumoRodape.Text = "Carregando no projeto…";
            _RaiseChecado();
        }

        #endregion

        private void _PedirAtualizarPreview(ItemBiblioteca it)
        {
            // Only families can have their preview re-rendered; any other type only updates the
            // footer.
            if (it == null || it.Tipo != TipoItem.Familia)
            {
                _lblResumoRodape.Text = "Preview realista: só para famílias (.rfa) — pré-modelagens já usam o padrão realista.";
                return;
            }
            if (!_PodePedir()) return;
            _handler.Op = BibliotecaApiHandler.TipoOp.AtualizarPreview;
            _handler.ItemAlvo = it;
            _lblResumoRodape.Text = "Re-renderizando preview de \"" + it.Nome + "\"…";
            _RaiseChecado();
        }

        private void _PedirAtualizarTodasVersao()
        {
            // Works on the raw scan, so the compatibility mode does not hide candidates. Only
            // local families with a known version below the host version qualify.
            List<ItemBiblioteca> candidatos = (_itensCrus ?? new List<ItemBiblioteca>())
                .Where(i => !i.EhRemoto && i.Tipo == TipoItem.Familia && i.VersaoRevit.HasValue && i.VersaoRevit.Value < VERSAO_HOST).ToList();
            if (candidatos.Count == 0) { _lblResumoRodape.Text = "Nenhuma família de versão anterior para atualizar."; return; }
            if (!Artemis.FrontEnd.Shared.DialogHelper.Confirmar("Atualizar famílias para o Revit " + VERSAO_HOST,
                    candidatos.Count + " família(s) de versões anteriores serão abertas e salvas como variantes do Revit "
                    + VERSAO_HOST + ".\n\nAs versões antigas FICAM na biblioteca (cada Revit continua vendo a sua). "
                    + "Pode levar alguns segundos por família.",
                    "Atualizar agora", "Cancelar", false, this)) return;
            // The busy check comes after the dialog, so a request that becomes blocked while the
            // dialog is open only shows the wait message.
            if (!_PodePedir()) return;
            _handler.Op = BibliotecaApiHandler.TipoOp.AtualizarTodasVersao;
            // This operation passes its list in `ItensParaCarregar` and leaves `ItemAlvo` unset.
            _handler.ItensParaCarregar = candidatos;
            _lblResumoRodape.Text = "Atualizando " + candidatos.Count + " família(s)…";
            _RaiseChecado();
        }
    }
}
