/*
 * Handles the library window's remove action, opens and reuses a floating details window, routes
 * dropped library items in Revit to the open library, and restricts picks to model elements. The
 * details window is built entirely in code and keeps a reference to the library that owns it
 * (_dona). Every rename, replace, update and load action in it is passed to that owner along with
 * the item it currently shows. A 250 ms dispatcher timer polls the owner's load-in-progress flag
 * and switches the Load button between idle and busy states. After a successful removal, the
 * details window closes if it is showing the deleted file, and then the list reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using ProdutividadeArtemis.Biblioteca;

namespace Artemis.FrontEnd.Produtividade
{
    public partial class BibliotecaModerna
    {
        // ---------- ações de biblioteca (remover) ----------

        private void _Remover(ItemBiblioteca it)
        {
            // While an API operation is busy, the call returns without showing the confirmation
            // dialog, so the click is simply ignored.
            if (OcupadoComApi) return;
            if (!DialogHelper.Confirmar(
                    "Remover da biblioteca",
                    "Remover \"" + it.Nome + "\" da biblioteca?\n\nO arquivo será apagado do disco.",
                    "Remover", "Cancelar", destrutivo: true, this)) return;
            // Selection, the details window and the list are updated only when the removal reports
            // success; on false the UI is left exactly as it was.
            if (BibliotecaAction.Remover(it))
            {
                // The selection is keyed by file path, so the deleted file's path is dropped here
                // to keep the selection from holding a file that no longer exists.
                _selecao.Remove(it.CaminhoArquivo);
                // A closed window object can still be referenced by _janDetalhes, so IsLoaded
                // filters it out. FecharSeMostrando closes the window only if it shows this same
                // path.
                if (_janDetalhes != null && _janDetalhes.IsLoaded)
                    _janDetalhes.FecharSeMostrando(it.CaminhoArquivo);
                _RecarregarTudo();
            }
        }

        private void _Refresh()
        {
            // Invoking an empty action synchronously at Background priority makes the call wait
            // until the dispatcher has handled higher-priority work queued ahead of it, such as
            // layout and rendering, so the UI can repaint in the middle of long work on the UI
            // thread. Any exception is discarded.
            try { Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Background); }
            catch { }
        }

        private void _AbrirDetalhes(ItemBiblioteca it)
        {
            try
            {
                // Only one details window is kept. A new one is created when none exists or the
                // previous one was closed, because a closed WPF window cannot be shown again.
                if (_janDetalhes == null || !_janDetalhes.IsLoaded)
                {
                    _janDetalhes = new DetalhesFamiliaWindow(this);
                    // Setting an owner keeps the details window above the library window and
                    // minimizes it along with that window.
                    _janDetalhes.Owner = this;
                    _janDetalhes.Show();
                }
                // Both calls run on every open, so clicking another item reuses the existing
                // window, changes its content and moves it back next to the library.
                _janDetalhes.MostrarItem(it);
                _janDetalhes.PosicionarJunto(this);
            }
            catch (Exception ex)
            {
                // Errors are shown in a message box instead of escaping from the click handler.
                BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        /// <summary>
        /// Revit calls Execute with the data object passed when the drag began. The handler finds
        /// the target window through the static InstanciaAberta at drop time instead of holding its
        /// own reference.
        /// </summary>
        private class BibliotecaDropHandler : IDropHandler
        {
            public void Execute(UIDocument document, object data)
            {
                try
                {
                    var item = data as ItemBiblioteca;
                    var win = BibliotecaModerna.InstanciaAberta;
                    // A drop is ignored without any message when the data is not an
                    // ItemBiblioteca, when no library window is open, or when there is no active
                    // document.
                    if (item == null || win == null || document == null || document.Document == null) return;
                    win.ExecutarDrop(item, document);
                }
                catch (Exception ex)
                {
                    // Showing the error is wrapped in its own try, so a failure while reporting it
                    // cannot propagate back into Revit.
                    try { BibMsg.Show("Erro no drop: " + ex.Message, "RaltaTix — Biblioteca"); } catch { }
                }
            }
        }

        /// <summary>Filtro de seleção que aceita só elementos de modelo (sem elementos de vista).</summary>
        private class FiltroSoModelo : Autodesk.Revit.UI.Selection.ISelectionFilter
        {
            /// <summary>
            /// An element passes only when it is not view-specific and has a category of type
            /// Model. View-bound annotations are rejected, and so are elements with a null
            /// category.
            /// </summary>
            public bool AllowElement(Autodesk.Revit.DB.Element e)
            {
                return e != null && !e.ViewSpecific && e.Category != null
                       && e.Category.CategoryType == Autodesk.Revit.DB.CategoryType.Model;
            }

            /// <summary>
            /// Every reference is accepted, so filtering depends only on AllowElement.
            /// </summary>
            public bool AllowReference(Autodesk.Revit.DB.Reference r, Autodesk.Revit.DB.XYZ p)
            {
                return true;
            }
        }

        // ---------- janela flutuante: Detalhes da Família ----------

        /// <summary>Janela flutuante com a descrição/comentários do item, os tipos que ele carrega
        /// e as etiquetas.</summary>
        private partial class DetalhesFamiliaWindow : Window
        {
            /// <summary>
            /// The owning library window. The buttons in this window forward their actions to it
            /// and read its load state.
            /// </summary>
            private readonly BibliotecaModerna _dona;
            /// <summary>
            /// The item currently shown. Each button handler checks it for null and does nothing
            /// when no item is loaded.
            /// </summary>
            private ItemBiblioteca _atual;

            private Border _hostPreview;
            private TextBlock _lblNome, _lblMeta, _lblQuando;
            private TextBox _txtDesc, _txtComent;
            private TextBlock _lblTiposTit;
            private WrapPanel _wrapTipos, _wrapTags;
            private TextBox _txtTag;
            private Border _envTag;
            private System.Windows.Controls.Primitives.Popup _popTags;
            private TextBlock _lblFeedback;
            private Button _btnAtualizar, _btnSubst, _btnSalvar, _btnCarregar;
            /// <summary>
            /// Created and started by _ArmarEstadoCarregar; it keeps running only while the window
            /// is open.
            /// </summary>
            private System.Windows.Threading.DispatcherTimer _timerCarga;
            /// <summary>
            /// Holds the last busy state applied to the Load button. Null means no state has been
            /// applied yet, so the first update always applies, whether the value is true or false.
            /// </summary>
            private bool? _mostrandoCarga;

            /// <summary>Caminho do arquivo do item mostrado na janela (null sem item).</summary>
            public string CaminhoExibido => _atual?.CaminhoArquivo;

            /// <summary>
            /// Returns true only when the window was showing that path and closing was attempted;
            /// any other case leaves the window open and returns false.
            /// </summary>
            public bool FecharSeMostrando(string caminhoRfa)
            {
                if (_atual == null) return false;
                // The comparison ignores case, so the same Windows file written with different
                // casing still matches.
                if (!string.Equals(_atual.CaminhoArquivo, caminhoRfa, StringComparison.OrdinalIgnoreCase))
                    return false;
                // A failure while closing is swallowed, and the method still reports true.
                try { Close(); } catch { }
                return true;
            }

            /// <summary>
            /// Runs once, at the end of the constructor. The timer uses Background priority on this
            /// window's dispatcher, starts when the window loads and stops when it closes, so
            /// polling does not continue after the window is gone.
            /// </summary>
            private void _ArmarEstadoCarregar()
            {
                try
                {
                    _timerCarga = new System.Windows.Threading.DispatcherTimer(
                        System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
                    { Interval = TimeSpan.FromMilliseconds(250) };
                    _timerCarga.Tick += (s, e) => _AtualizarEstadoCarregar();
                    // Updating at Loaded means the button shows the right state at once, instead
                    // of waiting for the first 250 ms tick.
                    Loaded += (s, e) => { _AtualizarEstadoCarregar(); _timerCarga.Start(); };
                    Closed += (s, e) => { try { _timerCarga.Stop(); } catch { } };
                }
                catch { }
            }

            /// <summary>
            /// Polls the owner's busy flag and changes the Load button only when the flag differs
            /// from the last state applied. Example: first tick with busy false gives null versus
            /// false, so the idle look is applied. Later ticks with false return early. When a load
            /// starts, busy becomes true, and the button is disabled at 0.45 opacity with the text
            /// "Carregando…".
            /// </summary>
            internal void _AtualizarEstadoCarregar()
            {
                try
                {
                    // The button is created late in the constructor, so an early call does nothing
                    // until it exists.
                    if (_btnCarregar == null) return;
                    bool busy = _dona._CargaEmAndamento();
                    if (_mostrandoCarga == busy) return;
                    _mostrandoCarga = busy;

                    // Texto + trava de clique enquanto a carga está em andamento.
                    _btnCarregar.IsEnabled = !busy;
                    _btnCarregar.Opacity = busy ? 0.45 : 1.0;
                    _btnCarregar.Cursor = busy ? Cursors.Arrow : Cursors.Hand;
                    _btnCarregar.ToolTip = busy
                        ? "Carregando no projeto… aguarde terminar"
                        : null;

                    // The text is changed through the button's StackPanel content. If the content
                    // is not a StackPanel, only the enabled state, opacity, cursor and tooltip
                    // change. Every TextBlock inside it gets the new text.
                    var sp = _btnCarregar.Content as StackPanel;
                    if (sp != null)
                    {
                        foreach (var tb in sp.Children.OfType<TextBlock>())
                            tb.Text = busy ? "Carregando…" : "Carregar";
                    }
                }
                catch { }
            }

            /// <summary>
            /// Order of construction: window flags, theme resources, rounded root border, three-row
            /// grid, header, scrolling body, footer, and finally the load-state timer, which needs
            /// _btnCarregar to exist.
            /// </summary>
            public DetalhesFamiliaWindow(BibliotecaModerna dona)
            {
                _dona = dona;
                Title = "RaltaTix - Detalhes da Família";
                Width = 344; Height = 656;
                MinWidth = 320; MinHeight = 480;
                WindowStartupLocation = WindowStartupLocation.Manual;
                // WPF allows AllowsTransparency only together with WindowStyle None. With a
                // transparent background, the root Border's rounded corners become the visible
                // shape of the window.
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.CanResizeWithGrip;
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                ShowInTaskbar = false;
                // Mesma nitidez de texto que as janelas principais (ClearType no AllowsTransparency).
                TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
                TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
                UseLayoutRounding = true;
                FontFamily = new FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");
                try
                {
                    // The shared style XAML is themed, wrapped in a ResourceDictionary that
                    // declares the WPF namespaces, and parsed at runtime. If parsing fails, the
                    // window is still built, just without those styles.
                    string rdXaml = "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>"
                                    + ArtemisStyles.AplicarTema(ArtemisStyles.ResourcesXaml) + "</ResourceDictionary>";
                    Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(rdXaml));
                }
                catch { }

                // Cantos arredondados.
                var root = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Background = ArtemisTheme.FundoConteudoBrush,
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    ClipToBounds = true
                };
                Content = root;

                // Grade externa: 3 linhas (cabeçalho fixo / conteúdo expansível / rodapé fixo).
                var chrome = new System.Windows.Controls.Grid();
                // The 40-pixel header row matches the 40-pixel height given to the rename and
                // close buttons.
                chrome.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
                chrome.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                chrome.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.Child = chrome;

                // Arredonda também o conteúdo interno (senão o FundoSecao quadrado vaza nos cantos).
                chrome.SizeChanged += (s, e) =>
                {
                    try
                    {
                        // The clip is rebuilt on every resize, using the same 12-pixel radius as
                        // the root border, so child backgrounds never draw past the rounded
                        // corners.
                        chrome.Clip = new System.Windows.Media.RectangleGeometry(
                            new Rect(0, 0, chrome.ActualWidth, chrome.ActualHeight),
                            12, 12);
                    }
                    catch { }
                };

                // ---------- cabeçalho (mesmo das janelas principais) ----------
                var chromeBar = new Border
                {
                    Background = ArtemisTheme.CabecalhoBrush,
                    CornerRadius = new CornerRadius(12, 12, 0, 0),
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(BibliotecaModerna.RAIO_JANELA, 0, 0, 0)
                };
                var grid = new System.Windows.Controls.Grid();
                // Coluna 0 ocupa o espaço livre (Star), para o lápis e o X encostarem à direita.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.Children.Add(new TextBlock { Text = "Detalhes", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center });
                var btnRenomear = BibUI.IconBtn(BibUI.GeoLapis(), "Renomear (arquivo + família ao carregar)", 12);
                btnRenomear.Height = 40;
                // Rename is passed to the owner with the item shown at the moment of the click;
                // with no item, the click does nothing.
                btnRenomear.Click += (s, e) => { if (_atual != null) _dona._RenomearItemUi(_atual); };
                Grid.SetColumn(btnRenomear, 1);
                grid.Children.Add(btnRenomear);
                var btnFechar = BibUI.TitleBarBtn(BibUI.GeoClose(), fechar: true, altura: 40);
                btnFechar.Click += (s, e) => Close();
                Grid.SetColumn(btnFechar, 3);
                grid.Children.Add(btnFechar);
                chromeBar.Child = grid;
                // Arrastar só pela faixa.
                chromeBar.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
                chrome.Children.Add(chromeBar);

                // ---------- conteúdo scrollável ----------
                var sv = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Margin = new Thickness(BibliotecaModerna.RAIO_JANELA, 10, 10, 0),
                    Padding = new Thickness(0, 0, 4, 0)
                };
                // The body sits in the star row, so only it scrolls, while the header and footer
                // keep their size.
                Grid.SetRow(sv, 1);
                chrome.Children.Add(sv);
                var corpo = new StackPanel();
                sv.Content = corpo;

                // Preview do item em destaque + nome legível + metadados.
                _hostPreview = new Border
                {
                    Height = 172,
                    Background = ArtemisTheme.FundoSecaoSutilBrush,
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9),
                    Margin = new Thickness(0, 0, 0, 10)
                };
                corpo.Children.Add(_hostPreview);
                _lblNome = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, TextWrapping = TextWrapping.Wrap };
                corpo.Children.Add(_lblNome);
                _lblMeta = new TextBlock { FontSize = 10.5, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 3, 0, 0) };
                corpo.Children.Add(_lblMeta);
                _lblQuando = new TextBlock { FontSize = 10.5, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 2, 0, 10), TextWrapping = TextWrapping.Wrap };
                corpo.Children.Add(_lblQuando);
                // Descrição (editável)
                corpo.Children.Add(_Rotulo("DESCRIÇÃO"));
                _txtDesc = _CaixaTexto(multiline: true);
                // The description and comments boxes have fixed heights of 78 and 92. Longer text
                // scrolls inside the multiline box instead of growing the panel.
                corpo.Children.Add(_Envelope(_txtDesc, 78));
                // Comentários (editáveis — alteração livre)
                corpo.Children.Add(_Rotulo("COMENTÁRIOS"));
                _txtComent = _CaixaTexto(multiline: true);
                corpo.Children.Add(_Envelope(_txtComent, 92));
                // Tipos presentes na família
                _lblTiposTit = _Rotulo("TIPOS NESTA FAMÍLIA");
                // The type title and its wrap panel both start collapsed.
                _lblTiposTit.Visibility = Visibility.Collapsed;
                corpo.Children.Add(_lblTiposTit);
                _wrapTipos = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed };
                corpo.Children.Add(_wrapTipos);
                // Etiquetas (editáveis)
                corpo.Children.Add(_Rotulo("ETIQUETAS"));
                _wrapTags = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                corpo.Children.Add(_wrapTags);
                var addRow = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 4) };
                addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var envTag = new Border
                {
                    Background = ArtemisTheme.InputFundoBrush,
                    BorderBrush = ArtemisTheme.InputBordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7),
                    MinHeight = 28
                };
                _txtTag = new TextBox
                {
                    FontSize = 11,
                    Padding = new Thickness(7, 5, 7, 5),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Foreground = ArtemisTheme.InputTextoBrush,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    ToolTip = "Digite uma etiqueta nova e dê Enter"
                };
                // Enter adds the typed tag. Marking the key as handled stops it from being
                // processed any further.
                _txtTag.KeyDown += (s, e) => { if (e.Key == Key.Return) { _AdicionarTag(); e.Handled = true; } };
                envTag.Child = _txtTag;
                _envTag = envTag;
                addRow.Children.Add(envTag);
                var btnListaTags = BibUI.IconBtn(BibUI.GeoChevronBaixo(),
                    "Escolher da lista (o ✕ remove a sugestão da biblioteca)", 11);
                btnListaTags.Width = 26; btnListaTags.Height = 28;
                btnListaTags.Margin = new Thickness(4, 0, 0, 0);
                // The tag list popup is anchored to the tag input border, not to the chevron
                // button.
                btnListaTags.Click += (s, e) => _AbrirPopupTags(envTag);
                Grid.SetColumn(btnListaTags, 1);
                addRow.Children.Add(btnListaTags);
                var btnAddTag = BibUI.IconBtnPrimario(BibUI.GeoPlus(), "Adicionar etiqueta");
                btnAddTag.Margin = new Thickness(4, 0, 0, 0);
                btnAddTag.Height = 28;
                btnAddTag.Click += (s, e) => _AdicionarTag();
                Grid.SetColumn(btnAddTag, 2);
                addRow.Children.Add(btnAddTag);
                corpo.Children.Add(addRow);
                corpo.Children.Add(new TextBlock
                {
                    Text = "Digite um nome NOVO e dê Enter/+ para criar. Na lista ▾, o ✕ remove a sugestão.",
                    FontSize = 9.5,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(0, 0, 0, 4)
                });
                // The feedback line is green and starts collapsed.
                _lblFeedback = new TextBlock { FontSize = 10, Foreground = BibUI.Br("#28A050"), Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
                corpo.Children.Add(_lblFeedback);

                // ---------- rodapé (botões arredondados; visual da Biblioteca) ----------
                var bar = new Border
                {
                    Background = ArtemisTheme.CabecalhoBrush,  // igual ao cabeçalho
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    CornerRadius = new CornerRadius(0, 0, 12, 12),
                    Padding = new Thickness(BibliotecaModerna.RAIO_JANELA, 10, BibliotecaModerna.RAIO_JANELA, 10),
                    Margin = new Thickness(0, 10, 0, 0)
                };
                var bRow = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                var btnSubst = BibUI.Pill("Substituir", BibUI.GeoSwap(), primario: true, hexPrimario: "#1464BE", fontSize: 10.5);
                btnSubst.Padding = new Thickness(10, 7, 10, 7);
                btnSubst.MinWidth = 0;
                btnSubst.Margin = new Thickness(0, 3, 0, 0);
                btnSubst.ToolTip = "Substituir o conteúdo desta família (o nome, a categoria, a descrição e as etiquetas ficam)";
                btnSubst.Click += (s, e) => {
                    if (_atual == null) return;
                    // The item is captured when the button is clicked, so whichever replacement
                    // runs later, by picking an element in the model or by choosing a .rfa file,
                    // acts on that item even if the window has since moved on to another one.
                    var alvoSubst = _atual;
                    _dona._AbrirPopupNavy(new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Action>>()
                    {
                        new System.Collections.Generic.KeyValuePair<string, System.Action>("Selecionando elemento no modelo…", () => _dona._PedirPickSubstituir(alvoSubst)),
                        new System.Collections.Generic.KeyValuePair<string, System.Action>("Escolhendo arquivo .rfa…", () => _dona._SubstituirPorArquivoDisco(alvoSubst))
                    }, btnSubst);
                };
                bRow.Children.Add(btnSubst);
                _btnSubst = btnSubst;
                _btnAtualizar = BibUI.Pill("Atualizar", null, primario: true, hexPrimario: "#D97706", fontSize: 10.5);
                _btnAtualizar.Padding = new Thickness(10, 7, 10, 7);
                _btnAtualizar.MinWidth = 0;
                _btnAtualizar.Margin = new Thickness(6, 0, 0, 0);
                // The Update button starts hidden.
                _btnAtualizar.Visibility = Visibility.Collapsed;
                _btnAtualizar.Click += (s, e) => { if (_atual != null) _dona._PedirAtualizarUma(_atual); };
                bRow.Children.Add(_btnAtualizar);
                var btnSalvar = BibUI.Pill("Salvar", null, primario: true, hexPrimario: "#1464BE", fontSize: 10.5);
                btnSalvar.Padding = new Thickness(10, 7, 10, 7);
                btnSalvar.MinWidth = 0;
                btnSalvar.Margin = new Thickness(6, 0, 0, 0);
                btnSalvar.Click += (s, e) => _Salvar();
                bRow.Children.Add(btnSalvar);
                _btnSalvar = btnSalvar;
                var btnCarregar = BibUI.Pill("Carregar", BibUI.GeoDownload(), primario: false, hexPrimario: "#1464BE", fontSize: 10.5);
                btnCarregar.Padding = new Thickness(10, 7, 12, 7);
                btnCarregar.MinWidth = 0;
                btnCarregar.Margin = new Thickness(6, 0, 0, 0);
                // The busy flag is checked again on click, because the timer refreshes the button
                // only every 250 ms and a click can land before the button is disabled. The item
                // is sent to the owner as a list with one entry.
                btnCarregar.Click += (s, e) => { if (_atual != null && !_dona._CargaEmAndamento()) _dona._PedirCarregar(new System.Collections.Generic.List<ItemBiblioteca> { _atual }, true); };
                bRow.Children.Add(btnCarregar);
                _btnCarregar = btnCarregar;
                // This call has to come after _btnCarregar is assigned; otherwise the first state
                // update would return early.
                _ArmarEstadoCarregar();
                bar.Child = bRow;
                Grid.SetRow(bar, 2); chrome.Children.Add(bar);
            }

            /// <summary>
            /// Builds the small bold caption placed above each section of the body.
            /// </summary>
            private TextBlock _Rotulo(string txt) => new TextBlock
            {
                Text = txt,
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 0, 0, 4)
            };

            // Caixas de texto sem borda própria — o Envelope (InputFundo + InputBordaBrush) é o
            // campo visível.
            private TextBox _CaixaTexto(bool multiline) => new TextBox
            {
                FontSize = 11.5,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = ArtemisTheme.InputTextoBrush,
                Padding = new Thickness(8, 6, 8, 6),
                AcceptsReturn = multiline,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled
            };

            /// <summary>
            /// Wraps a borderless text box in a themed, rounded border of fixed height. That border
            /// is the visible field, and the text box fills it.
            /// </summary>
            private Border _Envelope(TextBox txt, double altura) => new Border
            {
                Background = ArtemisTheme.InputFundoBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Height = altura,
                Margin = new Thickness(0, 0, 0, 10),
                Child = txt
            };

        }
    }
}
