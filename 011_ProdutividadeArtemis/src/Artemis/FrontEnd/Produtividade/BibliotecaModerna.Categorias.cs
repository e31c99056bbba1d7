/*
 * Builds the library window's category sidebar from the loaded items and handles creating,
 * deleting and hiding categories. The sidebar is always rebuilt from scratch in a fixed order:
 * "Todas", an optional favorites entry, a RaltaTix section and a local "MINHA BIBLIOTECA" section.
 * RaltaTix categories come from items whose source is "ax" plus subfolders of the overlay folder.
 * Local categories come from the configured folder's category list. The RaltaTix header's pencil
 * opens a popup whose actions show a modal dialog, change folders or the hidden list, and then
 * call _RecarregarTudo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>Sidebar de categorias + menu do lápis ('+ Criar categoria nova', 'Apagar / ocultar categoria').</summary>
    public partial class BibliotecaModerna : Window
    {
        /// <summary>
        /// Clears the panel before adding anything, so every call fully replaces the previous
        /// sidebar rather than appending to it.
        /// </summary>
        private void _MontarSidebarCategorias()
        {
            _stkCategorias.Children.Clear();
            _stkCategorias.Children.Add(_ItemCategoria(null, "Todas", _itens.Count, null));
            // The favorites count covers every loaded item regardless of scope. The entry also
            // stays visible while the favorites filter is active with zero matches, so the
            // selected state remains shown.
            int nFav = _itens.Count(i => ProdutividadeArtemis.Biblioteca.BibliotecaFavoritos.EhFavorito(i));
            if (nFav > 0 || _soFavoritos) _stkCategorias.Children.Add(_ItemFavoritosSidebar(nFav));
            List<ProdutividadeArtemis.Biblioteca.ItemBiblioteca> oficiais = _itens.Where(i => _FonteDoItem(i) == "local").ToList();
            List<ProdutividadeArtemis.Biblioteca.ItemBiblioteca> axItens = _itens.Where(i => _FonteDoItem(i) == "ax").ToList();
            // The RaltaTix section also appears when it is the active scope with no items, so the
            // user can still reach its pencil menu to create the first category.
            if (axItens.Count > 0 || _escopoBiblioteca == "ax")
            {
                _stkCategorias.Children.Add(_TituloSecaoSidebar("BIBLIOTECA RALTATIX", alvo => _AbrirMenuEditarAx(alvo)));
                // Counts are grouped case-insensitively, so items in "Vendas" and "vendas" share
                // one entry whose label is the spelling of the first item grouped.
                var contAx = axItens.GroupBy(i => i.Categoria, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
                // Overlay subfolders with no items are added with a count of 0, so a category just
                // created there shows up before it holds anything. Folders starting with "." are
                // skipped, and any I/O error leaves only the item-derived categories.
                try { if (Directory.Exists(ProdutividadeArtemis.Biblioteca.BibliotecaRemota.PastaOverlay)) foreach (string pax in Directory.GetDirectories(ProdutividadeArtemis.Biblioteca.BibliotecaRemota.PastaOverlay)) { string cax = Path.GetFileName(pax); if (!cax.StartsWith(".") && !contAx.ContainsKey(cax)) contAx[cax] = 0; } } catch { }
                // OrderByDescending on a bool puts favorite categories first; the rest are ordered
                // alphabetically ignoring case.
                foreach (var kv in contAx.OrderByDescending(kv => ProdutividadeArtemis.Biblioteca.BibliotecaFavoritos.EhFavoritaCategoria(kv.Key, "ax")).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                    _stkCategorias.Children.Add(_ItemCategoria(kv.Key, kv.Key, kv.Value, "ax"));
            }
            // The local section is hidden in the "ax" scope and when no library folder is
            // configured.
            if (_escopoBiblioteca != "ax" && ProdutividadeArtemis.Biblioteca.BibliotecaAction.TemPastaConfigurada)
            {
            _stkCategorias.Children.Add(_TituloSecaoSidebar("MINHA BIBLIOTECA"));
            var contOf = oficiais.GroupBy(i => i.Categoria, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            // The local list is driven by ListarCategorias rather than by the items, so empty
            // category folders still get an entry.
            List<string> pastas = ProdutividadeArtemis.Biblioteca.BibliotecaAction.ListarCategorias().OrderByDescending(c => ProdutividadeArtemis.Biblioteca.BibliotecaFavoritos.EhFavoritaCategoria(c, "local")).ThenBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            // When a folder has no items, TryGetValue leaves item at 0, so the entry shows a count
            // of zero.
            foreach (string cat in pastas) { int item; contOf.TryGetValue(cat, out item); _stkCategorias.Children.Add(_ItemCategoria(cat, cat, item, "local")); }
            // Items counted under "Sem categoria" with no folder of that name still get an entry,
            // appended after the sorted list.
            if (!pastas.Any(c => c.Equals("Sem categoria", StringComparison.OrdinalIgnoreCase)) && contOf.ContainsKey("Sem categoria"))
                _stkCategorias.Children.Add(_ItemCategoria("Sem categoria", "Sem categoria", contOf["Sem categoria"], "local"));
            }
        }
        /// <summary>
        /// Creates the favorites entry: highlighted background, yellow text and a yellow count pill
        /// when the favorites filter is on.
        /// </summary>
        private Border _ItemFavoritosSidebar(int n)
        {
            bool ativo = _soFavoritos;
            var bd = new Border
            {
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7, 8, 7),
                Margin = new Thickness(8, 0, 8, 3), Cursor = Cursors.Hand,
                Background = ativo ? BibUI.BrancoAlpha(34) : Brushes.Transparent
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bd.Child = grid;
            var nome = new TextBlock { Text = "★ Favoritos", FontSize = 11.5, FontWeight = ativo ? FontWeights.SemiBold : FontWeights.Normal, Foreground = ativo ? BibUI.Br("#FFB800") : BibUI.BrancoAlpha(215), VerticalAlignment = VerticalAlignment.Center };
            grid.Children.Add(nome);
            var pill = new Border
            {
                Background = ativo ? BibUI.Br("#FFB800") : BibUI.BrancoAlpha(40),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = n.ToString(), FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = ativo ? BibUI.Br("#0D1B3E") : Brushes.White }
            };
            Grid.SetColumn(pill, 1);
            grid.Children.Add(pill);
            // Hover feedback is attached only when inactive, so leaving the mouse cannot wipe the
            // active highlight.
            if (!ativo)
            {
                bd.MouseEnter += (s, e) => bd.Background = BibUI.BrancoAlpha(20);
                bd.MouseLeave += (s, e) => bd.Background = Brushes.Transparent;
            }
            // Marking the button-down as handled keeps it from bubbling to parent elements; the
            // selection itself happens on button-up.
            bd.MouseLeftButtonDown += (s, e) => e.Handled = true;
            // Choosing favorites clears both the active category and its source. It then rebuilds
            // the sidebar, so this entry is replaced by a highlighted one, and refreshes the tag
            // chips and the filter.
            bd.MouseLeftButtonUp += (s, e) => { _soFavoritos = true; _categoriaAtiva = null; _fonteCategoriaAtiva = null; _MontarSidebarCategorias(); _MontarChipsEtiquetas(); _AplicarFiltro(); e.Handled = true; };
            return bd;
        }
        /// <summary>
        /// Section header with an optional pencil button on the right; only the RaltaTix section
        /// passes onEditar.
        /// </summary>
        private Border _TituloSecaoSidebar(string titulo, Action<FrameworkElement> onEditar = null)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new TextBlock { Text = titulo, FontSize = 9, FontWeight = FontWeights.Bold, Foreground = BibUI.Br("#00D9FF"), Opacity = 0.85, VerticalAlignment = VerticalAlignment.Center });
            var wrap = new Border { Margin = new Thickness(16, 12, 8, 4), Child = grid };
            if (onEditar != null)
            {
                var lapis = new Border { Padding = new Thickness(5, 2, 5, 2), CornerRadius = new CornerRadius(5), Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Gerenciar categorias (criar nova, apagar/ocultar)", Child = BibUI.Icon(BibUI.GeoLapis(), BibUI.BrancoAlpha(170), 11, 1.5) };
                lapis.MouseEnter += (s, e) => lapis.Background = BibUI.BrancoAlpha(26);
                lapis.MouseLeave += (s, e) => lapis.Background = Brushes.Transparent;
                lapis.MouseLeftButtonDown += (s, e) => e.Handled = true;
                // The pencil element itself is passed to the callback so the popup can anchor to
                // it.
                lapis.MouseLeftButtonUp += (s, e) => { e.Handled = true; onEditar(lapis); };
                Grid.SetColumn(lapis, 1);
                grid.Children.Add(lapis);
            }
            return wrap;
        }
        /// <summary>
        /// Shows a two-option popup anchored to the pencil: create a RaltaTix category or
        /// delete/hide one.
        /// </summary>
        private void _AbrirMenuEditarAx(FrameworkElement alvo)
        {
            _AbrirPopupNavy(new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>("＋ Criar categoria nova…", _CriarCategoriaAx),
                new KeyValuePair<string, Action>("✕ Apagar / ocultar categoria…", _ApagarCategoriaAx)
            }, alvo);
        }
        /// <summary>
        /// Creates a RaltaTix category as a new subfolder of the overlay folder; the dialog starts
        /// with an empty suggestion list.
        /// </summary>
        private void _CriarCategoriaAx()
        {
            try
            {
                var dlg = new EscolherCategoriaDialog("Nome da categoria nova na Biblioteca RaltaTix:", new List<string>(), "", false) { Owner = this };
                // Owner is already set to this window, so the fallback to the process main window
                // handle only applies if no owner exists at all. Failures here are ignored and the
                // dialog still opens.
                try { var h0 = new System.Windows.Interop.WindowInteropHelper(dlg); if (dlg.Owner == null && h0.Owner == IntPtr.Zero) h0.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Categoria)) return;
                string cat = dlg.Categoria.Trim();
                // Characters illegal in file names are replaced with '-', so a name like "A:B"
                // becomes the folder "A-B".
                foreach (char ilegal in Path.GetInvalidFileNameChars()) cat = cat.Replace(ilegal, '-');
                string pastaAx = Path.Combine(ProdutividadeArtemis.Biblioteca.BibliotecaRemota.PastaOverlay, cat);
                // CreateDirectory succeeds without error if the folder already exists, so
                // re-creating a name just reloads.
                Directory.CreateDirectory(pastaAx);
                _lblResumoRodape.Text = "✔ Categoria \"" + cat + "\" criada na Biblioteca RaltaTix.";
                _RecarregarTudo();
            }
            catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
        }
        /// <summary>
        /// Lets the user pick a RaltaTix category to delete or hide, then hands the choice to
        /// _ApagarOcultarCategoriaAx.
        /// </summary>
        private void _ApagarCategoriaAx()
        {
            try
            {
                // Candidates are the distinct non-empty categories of "ax" items; a null item list
                // is treated as empty.
                var cats = (_itens ?? new List<ProdutividadeArtemis.Biblioteca.ItemBiblioteca>())
                    .Where(i => _FonteDoItem(i) == "ax").Select(i => i.Categoria).Where(c => !string.IsNullOrEmpty(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
                // Overlay subfolders not already listed are added to the end, outside the sorted
                // order, so empty personal categories can also be removed.
                try { if (Directory.Exists(ProdutividadeArtemis.Biblioteca.BibliotecaRemota.PastaOverlay)) foreach (string pax in Directory.GetDirectories(ProdutividadeArtemis.Biblioteca.BibliotecaRemota.PastaOverlay)) { string nax = Path.GetFileName(pax); if (!nax.StartsWith(".") && !cats.Any(c => c.Equals(nax, StringComparison.OrdinalIgnoreCase))) cats.Add(nax); } } catch { }
                // With no candidates the menu action does nothing and shows no message.
                if (cats.Count == 0) return;
                var dlg = new EscolherCategoriaDialog("Apagar / ocultar qual categoria da Biblioteca RaltaTix?", cats, "", false) { Owner = this };
                try { var h0 = new System.Windows.Interop.WindowInteropHelper(dlg); if (dlg.Owner == null && h0.Owner == IntPtr.Zero) h0.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Categoria)) return;
                _ApagarOcultarCategoriaAx(dlg.Categoria.Trim());
            }
            catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
        }
        /// <summary>
        /// A category can have an official part, taken from the remote item list, and a personal
        /// part, its overlay folder; each part is handled separately.
        /// </summary>
        private void _ApagarOcultarCategoriaAx(string cat)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(cat)) return;
                bool temOficial = false;
                // If reading the remote items fails, the category is treated as having no official
                // part.
                try { temOficial = ProdutividadeArtemis.Biblioteca.BibliotecaRemota.Itens.Any(r => cat.Equals(r.Categoria, StringComparison.OrdinalIgnoreCase)); } catch { }
                string pasta = Path.Combine(ProdutividadeArtemis.Biblioteca.BibliotecaRemota.PastaOverlay, cat);
                bool temPessoal = Directory.Exists(pasta);
                // When the name matches neither part, there is nothing to confirm, so the method
                // returns quietly.
                if (!temOficial && !temPessoal) return;
                string txt = "";
                if (temPessoal) txt += "• Os itens PESSOAIS desta categoria serão apagados de vez.\n";
                if (temOficial) txt += "• A parte OFICIAL será apenas OCULTADA — o reset restaura.\n";
                // The confirmation lists only the parts that apply: deletion for personal items
                // and hiding for official ones.
                if (!Artemis.FrontEnd.Shared.DialogHelper.Confirmar("Apagar / ocultar categoria", "Categoria \"" + cat + "\":\n\n" + txt, "Continuar", "Cancelar", true, this)) return;
                // The personal folder is deleted recursively. A failed delete is swallowed and the
                // official part is still hidden and the view reloaded.
                if (temPessoal) { try { Directory.Delete(pasta, true); } catch { } }
                if (temOficial) ProdutividadeArtemis.Biblioteca.BibliotecaAxOcultas.Ocultar(cat);
                // Clears the active category when it is the one removed, so the filter does not
                // keep pointing at it.
                if (cat.Equals(_categoriaAtiva, StringComparison.OrdinalIgnoreCase)) _categoriaAtiva = null;
                // When both parts existed, the footer shows the "ocultada" text, because
                // temOficial takes precedence.
                _lblResumoRodape.Text = temOficial ? "✔ \"" + cat + "\" ocultada — use o reset para restaurar." : "✔ Categoria pessoal \"" + cat + "\" apagada.";
                _RecarregarTudo();
            }
            catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
        }
        /// <summary>
        /// Creates a category in the local library as a subfolder through
        /// BibliotecaAction.CriarCategoria.
        /// </summary>
        private void _CriarCategoriaNova()
        {
            // Does nothing while an API operation is in progress.
            if (OcupadoComApi) return;
            try
            {
                // Without a configured folder, it first asks for one and stops if the user still
                // leaves it unset.
                if (!ProdutividadeArtemis.Biblioteca.BibliotecaAction.TemPastaConfigurada) { _EscolherPasta(); if (!ProdutividadeArtemis.Biblioteca.BibliotecaAction.TemPastaConfigurada) return; }
                // Existing local categories are passed to the dialog as its list of choices.
                var dlg = new EscolherCategoriaDialog("Nome da categoria nova (vira subpasta):", ProdutividadeArtemis.Biblioteca.BibliotecaAction.ListarCategorias(), "", false) { Owner = this };
                try { var h0 = new System.Windows.Interop.WindowInteropHelper(dlg); if (dlg.Owner == null && h0.Owner == IntPtr.Zero) h0.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
                if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Categoria)) return;
                ProdutividadeArtemis.Biblioteca.BibliotecaAction.CriarCategoria(dlg.Categoria);
                _RecarregarTudo();
            }
            catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
        }
    }
}
