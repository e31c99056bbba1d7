/*
 * Builds modal WPF picker dialogs nested in BibliotecaModerna, each offering a list of checkboxes
 * to choose from. SelecionarTiposDialog builds its whole borderless window in code: a draggable
 * title bar, a search box that collapses rows that don't match, a "mark all" box that acts only on
 * visible rows, a live count chip, and a footer whose OK button turns the checked boxes' ElementId
 * tags into Selecionados. SelecionarFamiliasDialog's filter and counter work over per-group
 * parallel lists held in GrupoUI, and they hide a group header when none of its children match.
 * Filtering only changes Visibility, so checked state survives every search.
 */
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElementId = Autodesk.Revit.DB.ElementId;
using Family = Autodesk.Revit.DB.Family;

namespace Artemis.FrontEnd.Produtividade
{
    public partial class BibliotecaModerna : Window
    {
        #region Diálogos

        private partial class SelecionarFamiliasDialog : Window
        {
            /// <summary>Filtra por texto, mantendo os grupos expandidos visíveis. Filhos filtrados
            /// continuam marcáveis (estado no CheckBox em memória — marcados ocultos permanecem marcados).</summary>
            private void _Filtrar()
            {
                // A null search box text is treated as empty, and surrounding spaces are trimmed.
                // An empty query matches every child.
                string q = (_txtBusca.Text ?? "").Trim();
                foreach (GrupoUI ug in _grupos)
                {
                    // Counts the children in this group that match the query. The count decides
                    // whether the group header stays visible.
                    int vivos = 0;
                    for (int i = 0; i < ug.Filhos.Count; i++)
                    {
                        // A child's name comes from the Family in its Tag when there is one.
                        // Otherwise it falls back to the CheckBox's string Content, or to "" when
                        // the Content is not a string.
                        Family f = ug.Filhos[i].Tag as Family;
                        string nome = f != null ? f.Name : (ug.Filhos[i].Content as string ?? "");
                        // Matching is a case-insensitive substring test. For example, query "tubo"
                        // matches "Tubo PVC 40".
                        bool casa = q.Length == 0
                            || nome.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                        // Assigning through the indexer requires FiltroVis and FilhosHost to
                        // already hold one entry per child in Filhos. Otherwise it throws
                        // ArgumentOutOfRangeException.
                        ug.FiltroVis[i] = casa;
                        // A matching child shows when its group is expanded, or whenever a query
                        // is active. So a search reveals matches even inside collapsed groups.
                        // With an empty query, the expand state alone decides.
                        ug.FilhosHost[i].Visibility = casa && (ug.Expandido || q.Length > 0)
                            ? Visibility.Visible : Visibility.Collapsed;
                        if (casa) vivos++;
                    }
                    // A header is hidden only when none of its children match. With an empty
                    // query, every header that has at least one child stays visible.
                    ug.HeaderHost.Visibility = vivos > 0
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            /// <summary>
            /// Counts over _todos regardless of Visibility, so checked boxes hidden by the filter
            /// still add to the number shown.
            /// </summary>
            private void _AtualizarContador()
            {
                int n = _todos.Count(c => c.IsChecked == true);
                _lblCont.Text = n + " selecionada(s)";
            }

            /// <summary>
            /// View state of one group. Filhos, FilhosHost and FiltroVis are parallel lists: index
            /// i in each refers to the same child. ChevronRot holds the rotation of the group's
            /// expand arrow.
            /// </summary>
            private class GrupoUI
            {
                public CheckBox Header;
                public FrameworkElement HeaderHost;
                public RotateTransform ChevronRot;
                public List<CheckBox> Filhos = new List<CheckBox>();
                public List<FrameworkElement> FilhosHost = new List<FrameworkElement>();
                public List<bool> FiltroVis = new List<bool>();
                /// <summary>
                /// Groups start expanded.
                /// </summary>
                public bool Expandido = true;
            }
        }

        /// <summary>
        /// Modal checkbox picker over a list of label and ElementId pairs. Selecionados is filled
        /// only when OK is pressed with at least one box checked.
        /// </summary>
        private class SelecionarTiposDialog : Window
        {
            /// <summary>
            /// Starts as an empty list and is replaced on a valid OK. After a cancel or close it
            /// stays empty.
            /// </summary>
            public List<ElementId> Selecionados { get; private set; }
            /// <summary>
            /// _chks and _hosts are parallel: _hosts[i] is the row Border that wraps _chks[i], and
            /// the search toggles that Border's Visibility.
            /// </summary>
            private readonly List<CheckBox> _chks = new List<CheckBox>();
            private readonly List<Border> _hosts = new List<Border>();
            private TextBlock _lblSel;
            /// <summary>
            /// Total number of types offered, used as the denominator in the count label.
            /// </summary>
            private int _total;

            /// <summary>
            /// Each pair's Key becomes a checkbox label and its Value the checkbox Tag. textoOk
            /// sets the OK button caption.
            /// </summary>
            public SelecionarTiposDialog(string titulo, List<KeyValuePair<string, ElementId>> tipos,
                                         string textoOk = "Salvar sistema")
            {
                Selecionados = new List<ElementId>();
                Title = "RaltaTix — " + titulo;
                Width = 520; Height = 600; MinWidth = 440; MinHeight = 460;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // WPF requires WindowStyle.None whenever AllowsTransparency is true. The
                // transparent background lets the rounded outer Border define the window shape.
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.CanResizeWithGrip;
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
                TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
                UseLayoutRounding = true;
                FontFamily = new FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");

                try
                {
                    // Wraps the themed resource XAML in a ResourceDictionary root that declares
                    // the WPF and XAML namespaces, so XamlReader.Parse can load it. Any parse
                    // failure is swallowed, and the window then uses default styles.
                    string x = "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'"
                        + " xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" + Artemis.FrontEnd.Shared.ArtemisStyles.AplicarTema(Artemis.FrontEnd.Shared.ArtemisStyles.ResourcesXaml)
                        + "</ResourceDictionary>";
                    Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(x));
                }
                catch { }

                // The outer Border supplies the rounded frame and theme background.
                var borda = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoJanelaBrush,
                    BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    ClipToBounds = true
                };
                // Three rows: a 52-pixel title bar, a list area that takes the remaining height,
                // and a footer sized to its content.
                var root = new Grid();
                root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
                root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                borda.Child = root;
                Content = borda;
                // recorta todos os filhos pelo raio da janela (cantos externos arredondados)
                root.SizeChanged += (s, e) =>
                {
                    // Clips the root to a rectangle with 12-pixel corner radii, matching the outer
                    // Border's CornerRadius. Any exception while building the clip is ignored.
                    try { root.Clip = new RectangleGeometry(new Rect(0, 0, root.ActualWidth, root.ActualHeight),
                        12, 12); } catch { }
                };

                var barra = new Border
                {
                    Background = Artemis.FrontEnd.Shared.ArtemisTheme.CabecalhoBrush, CornerRadius = new CornerRadius(12, 12, 0, 0),
                    BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(16, 0, 0, 0)
                };
                var barraGrid = new Grid();
                barraGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                barraGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var marca = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var selo = new Border
                {
                    Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
                    Background = BibUI.Br("#0D1B3E"), Margin = new Thickness(0, 0, 11, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                selo.Child = BibUI.Icon(BibUI.GeoLayers(), BibUI.Br("#00D9FF"), BibliotecaModerna.RAIO_JANELA, 1.6);
                marca.Children.Add(selo);
                var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textos.Children.Add(new TextBlock
                {
                    Text = titulo, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush
                });
                textos.Children.Add(new TextBlock { Text = "Marque o que entra no conjunto", FontSize = 10, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 1, 0, 0) });
                marca.Children.Add(textos);
                barraGrid.Children.Add(marca);
                var btnFechar = BibUI.TitleBarBtn(BibUI.GeoClose(), true, 51);
                // Setting DialogResult closes a window opened with ShowDialog and reports false to
                // the caller.
                btnFechar.Click += (s, e) => { DialogResult = false; };
                Grid.SetColumn(btnFechar, 1);
                barraGrid.Children.Add(btnFechar);
                barra.Child = barraGrid;
                // The title bar doubles as the drag handle, because the window has no system
                // chrome. DragMove throws if the left button is no longer down, so that case is
                // swallowed.
                barra.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
                root.Children.Add(barra);

                var lista = new Grid { Margin = new Thickness(18, 12, 18, 0) };
                lista.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                lista.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(lista, 1);
                root.Children.Add(lista);

                // busca + contador
                var acoesBusca = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                acoesBusca.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                acoesBusca.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                TextBox txtBuscaT;
                // InputBusca returns the container and hands back the inner TextBox through the
                // out parameter, which the filter handler below uses.
                acoesBusca.Children.Add(BibUI.InputBusca(out txtBuscaT, "Buscar…"));
                // Placeholder text. _AtualizarSel rewrites it in the "n de total" form on the
                // first check change.
                _lblSel = new TextBlock
                {
                    Text = "0 marcado(s)", FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = BibUI.Br("#1464BE"), VerticalAlignment = VerticalAlignment.Center
                };
                var chipSel = new Border
                {
                    Background = Artemis.FrontEnd.Shared.ArtemisTheme.NavAtivoFundoBrush, CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(11, 5, 11, 5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0),
                    Child = _lblSel
                };
                Grid.SetColumn(chipSel, 1);
                acoesBusca.Children.Add(chipSel);
                lista.Children.Add(acoesBusca);

                var recPanel = new Border
                {
                    Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoConteudoBrush,
                    BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8, 8, 10)
                };
                Grid.SetRow(recPanel, 1);
                lista.Children.Add(recPanel);

                // Re-filters on every keystroke by comparing the query to each checkbox's string
                // label with a case-insensitive substring test. It only collapses row hosts, so
                // checked boxes stay checked while hidden and are still returned by OK.
                txtBuscaT.TextChanged += (s, e) =>
                {
                    string q = (txtBuscaT.Text ?? "").Trim();
                    for (int i = 0; i < _chks.Count; i++)
                    {
                        bool casa = q.Length == 0 || (_chks[i].Content as string ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                        _hosts[i].Visibility = casa ? Visibility.Visible : Visibility.Collapsed;
                    }
                };
                // Esc cancels the same way as the close and Cancel buttons.
                KeyDown += (s, e) => { if (e.Key == Key.Escape) DialogResult = false; };

                var listaScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 6, 0) };
                var conteudo = new StackPanel();
                listaScroll.Content = conteudo; recPanel.Child = listaScroll;

                var chkTodos = new CheckBox
                {
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children = { new TextBlock { Text = "Marcar todos", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center },
                            new Border {
                            Background = Artemis.FrontEnd.Shared.ArtemisTheme.NavAtivoFundoBrush, CornerRadius = new CornerRadius(8), Padding = new Thickness(7,1,7,1),
                            Margin = new Thickness(8,0,0,0), VerticalAlignment = VerticalAlignment.Center,
                            Child = new TextBlock { Text = tipos.Count.ToString(), FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = BibUI.Br("#1464BE") } } }
                    },
                    FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center
                };
                BibUI.EstilizarCheck(chkTodos);
                conteudo.Children.Add(new Border { Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoSecaoSutilBrush, CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 2, 4, 4), Child = chkTodos });

                // Rows are added in the order of the tipos list, and each row's checkbox refreshes
                // the count chip whenever it is checked or unchecked.
                foreach (var t in tipos)
                {
                    var ck = new CheckBox { Content = t.Key, Tag = t.Value, FontSize = 12, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, VerticalAlignment = VerticalAlignment.Center };
                    BibUI.EstilizarCheck(ck);
                    ck.Checked += (s, e) => _AtualizarSel();
                    ck.Unchecked += (s, e) => _AtualizarSel();
                    var linha = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(16, 1, 4, 1),
                        Background = Brushes.Transparent, Child = ck };
                    // Hover highlight on the row Border, so the whole padded row reacts, not only
                    // the checkbox.
                    linha.MouseEnter += (s, e) => linha.Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoSecaoSutilBrush;
                    linha.MouseLeave += (s, e) => linha.Background = Brushes.Transparent;
                    _chks.Add(ck);
                    _hosts.Add(linha);
                    conteudo.Children.Add(linha);
                }
                // Set after the loop, but no box is checked during construction, so no count
                // update runs before _total is known.
                _total = tipos.Count;

                // Applies the "mark all" state only to rows visible under the current search. For
                // example, with a query matching 3 of 10 types, only those 3 change. Each change
                // fires that box's Checked or Unchecked handler, which refreshes the count chip.
                chkTodos.Click += (s, e) =>
                {
                    bool v = chkTodos.IsChecked == true;
                    for (int i = 0; i < _chks.Count; i++)
                        if (_hosts[i].Visibility == Visibility.Visible) _chks[i].IsChecked = v;
                };

                var rodape = new Border
                {
                    Background = Artemis.FrontEnd.Shared.ArtemisTheme.CabecalhoBrush, Padding = new Thickness(18, 12, 18, 12),
                    CornerRadius = new CornerRadius(0, 0, 12, 12),
                    BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 1, 0, 0),
                    Margin = new Thickness(0, BibliotecaModerna.RAIO_JANELA, 0, 0)
                };
                var rodapeGrid = new Grid();
                rodapeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rodapeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rodapeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Cancel sits in column 1 and OK in column 2. The star column 0 pushes both
                // buttons to the right edge.
                var btnCancel = BibUI.BotaoRodape("Cancelar", null, false, "#1464BE");
                btnCancel.Click += (s, e) => { DialogResult = false; };
                Grid.SetColumn(btnCancel, 1);
                rodapeGrid.Children.Add(btnCancel);
                var btnOk = BibUI.BotaoRodape(textoOk, BibUI.GeoLayers(), true, "#1464BE");
                btnOk.Margin = new Thickness(10, 0, 0, 0);
                btnOk.Click += (s, e) =>
                {
                    // Collects from every checkbox, visible or not, in list order. The cast holds
                    // because every Tag was set from an ElementId value.
                    Selecionados = _chks.Where(c => c.IsChecked == true)
                                        .Select(c => (ElementId)c.Tag).ToList();
                    // With nothing checked, the dialog shows a message and stays open.
                    // DialogResult is left unset, and Selecionados stays as the empty list just
                    // built.
                    if (Selecionados.Count == 0)
                    {
                        BibMsg.Show("Marque ao menos um tipo de tubo.", "RaltaTix — Biblioteca");
                        return;
                    }
                    DialogResult = true;
                };
                Grid.SetColumn(btnOk, 2);
                rodapeGrid.Children.Add(btnOk);
                rodape.Child = rodapeGrid;
                Grid.SetRow(rodape, 2);
                root.Children.Add(rodape);
            }

            /// <summary>
            /// Refreshes the chip after any check change. For example, 3 boxes checked out of 10
            /// types gives "3 de 10 marcado(s)". The null guard skips the update if the label has
            /// not been created yet.
            /// </summary>
            private void _AtualizarSel()
            {
                if (_lblSel == null) return;
                int n = _chks.Count(c => c.IsChecked == true);
                _lblSel.Text = n + " de " + _total + " marcado(s)";
            }
        }

        private partial class EscolherCategoriaDialog : Window
        {
            /// <summary>
            /// Readable by callers but settable only from inside the dialog class.
            /// </summary>
            public string Categoria { get; private set; }
            /// <summary>
            /// Same access rule as Categoria: public to read, private to set.
            /// </summary>
            public bool ManterCopia { get; private set; }
        }

        #endregion
    }
}
