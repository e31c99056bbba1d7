/*
 * Loads the library window's item list and moves, copies or deletes items on disk for two scopes:
 * the user's own folder ("local") and the RaltaTix view ("ax"), which merges the remote catalog
 * with a local overlay folder. _RecarregarTudo is the hub: it points BibliotecaAction.BaseOverride
 * at the right folder, merges local and remote items into _itensCrus, filters them into _itens,
 * prunes the selection and rebuilds the sidebar, tag chips, filter and footer; the move and copy
 * methods call it when they finish. Network work runs with ConfigureAwait(false) and returns to
 * the UI thread through Dispatcher.BeginInvoke. The flags _catalogoRemotoVerificado and
 * _baixandoRemotas limit the catalog fetch to one per window and batch downloads to one at a time.
 * BaseOverride is a static setting on BibliotecaAction, so the copy path saves and restores it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ProdutividadeArtemis.Biblioteca;

namespace Artemis.FrontEnd.Produtividade
{
    public partial class BibliotecaModerna : Window
    {
        // ======================================================================
        //  CARREGAMENTO
        // ======================================================================

        private void _RecarregarTudo()
        {
            // Any exception in the reload is reported in a message box instead of propagating, so
            // the window stays open with whatever UI state was built before the failure.
            try
            {
                // This must come first: the later BibliotecaAction calls here
                // (TemPastaConfigurada, Listar, ListarCategorias, PastaBase) run with this
                // override in place, so in the "ax" scope they work against the overlay folder,
                // and null returns them to the user's folder.
                BibliotecaAction.BaseOverride = _escopoBiblioteca == "ax" ? BibliotecaRemota.PastaOverlay : null;
                // Read once so that every branch below sees the same answer for the current
                // override.
                bool temBiblioteca = BibliotecaAction.TemPastaConfigurada;

                // Aba Arquivos: esconde "Abrir pasta" e "Arquivos desta biblioteca" na Biblioteca RaltaTix
                // (overlay é gerenciada pelo RaltaTix; alterações locais seriam revertidas no reset).
                if (_btnAbrirPasta != null)
                {
                    // Despite its name, this flag is true outside the RaltaTix scope; the folder
                    // button is enabled only there, because the overlay is managed by RaltaTix and
                    // local edits would be reverted on reset.
                    bool ehAx = _escopoBiblioteca != "ax";
                    _btnAbrirPasta.IsEnabled = ehAx;
                    _btnAbrirPasta.Opacity = ehAx ? 1 : 0.35;
                    _btnAbrirPasta.ToolTip = ehAx
                        ? "Abrir a pasta da biblioteca no Explorer"
                        : "Indisponível na Biblioteca RaltaTix oficial";
                }
                // In the "ax" scope the chip shows a fixed label and puts the overlay path in the
                // tooltip; otherwise it shows the base folder path, or a placeholder with no
                // tooltip.
                if (_escopoBiblioteca == "ax")
                {
                    _lblPastaChip.Text = "Biblioteca RaltaTix · personalizações locais";
                    _chipPasta.ToolTip = "Itens pessoais/editados ficam em: " + BibliotecaRemota.PastaOverlay;
                }
                else
                {
                    _lblPastaChip.Text = temBiblioteca ? BibliotecaAction.PastaBase : "Pasta ainda não configurada";
                    _chipPasta.ToolTip = temBiblioteca ? BibliotecaAction.PastaBase : null;
                }
                if (_lblBiblioteca != null)
                {
                    if (_escopoBiblioteca == "ax")
                    {
                        _lblBiblioteca.Text = "Biblioteca RaltaTix";
                    }
                    else
                    {
                        string pasta = temBiblioteca ? BibliotecaAction.PastaBase : "";
                        // Worked example: PastaBase "C:\Libs\Familias\" is trimmed to
                        // "C:\Libs\Familias", and GetFileName returns "Familias". Without TrimEnd,
                        // GetFileName would return an empty string for the trailing separator.
                        _lblBiblioteca.Text = string.IsNullOrEmpty(pasta) ? "Escolher biblioteca…" : Path.GetFileName(pasta.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    }
                }
                // Catálogo remoto em segundo plano (recarrega ao terminar, se mudou)
                _ = _AtualizarCatalogoRemotoAsync();

                // Sem biblioteca configurada (e no escopo "minha"): começo do zero.
                if (_escopoBiblioteca == "local" && !temBiblioteca)
                {
                    // This is the empty state for the local scope with no folder: the list,
                    // sidebar and selection are cleared and the welcome panel is shown. The method
                    // returns before the catalog merge, the search index and the category check.
                    _itens = new List<ItemBiblioteca>();
                    _stkCategorias.Children.Clear();
                    _selecao.Clear();
                    _MontarBoasVindas();
                    _AtualizarRodape();
                    return;
                }
                // Itens remotos do catálogo (só no escopo RaltaTix)
                var itensRemotos = new List<ItemBiblioteca>();
                if (_escopoBiblioteca == "ax")
                {
                    // If reading the catalog fails, itensRemotos stays empty and the view shows
                    // only overlay items.
                    try
                    {
                        itensRemotos = BibliotecaRemota.Itens;
                    }
                    catch
                    {
                    }
                    // Mapa ID → item do catálogo
                    try
                    {
                        // Builds the ID lookup case-insensitively and skips empty IDs; duplicate
                        // IDs keep their first item, so "abc" and "ABC" collapse into one entry.
                        // On any failure the map is set to null, so readers of _porIdRemoto must
                        // accept null.
                        _porIdRemoto = itensRemotos
                            .Where(r => !string.IsNullOrEmpty(r.IdRemoto))
                            .GroupBy(r => r.IdRemoto, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        _porIdRemoto = null;
                    }
                }
                // Itens locais: na aba RaltaTix vêm da overlay e são todos marcados como pessoais;
                // na aba Minha Biblioteca, tudo da pasta do usuário.
                var locais = (temBiblioteca || _escopoBiblioteca == "ax")
                    ? BibliotecaAction.DeduplicarPorVersao(BibliotecaAction.Listar(), VERSAO_HOST)
                    : new List<ItemBiblioteca>();
                if (_escopoBiblioteca == "ax")
                {
                    // Todos os itens locais oficiais na aba RaltaTix, marcados como pessoais (para remover/reset).
                    var locaisAx = locais;
                    // Every local item in the RaltaTix scope comes from the overlay and is flagged
                    // as personal so the UI can offer remove and reset.
                    foreach (var o in locaisAx) o.PessoalAx = true;
                    // Overlay items that carry SubstituiIdRemoto replace catalog entries. For
                    // example, an overlay item with SubstituiIdRemoto "x1" removes the catalog
                    // item whose IdRemoto is "x1", so only the edited copy is listed. The match is
                    // case-insensitive.
                    var substituidos = new HashSet<string>(locaisAx.Where(o => !string.IsNullOrEmpty(o.SubstituiIdRemoto)).Select(o => o.SubstituiIdRemoto), StringComparer.OrdinalIgnoreCase);
                    if (substituidos.Count > 0)
                        itensRemotos = itensRemotos.Where(r => !substituidos.Contains(r.IdRemoto)).ToList();
                    // Respeita execeções: "somente na aba Minha Biblioteca".
                    itensRemotos = itensRemotos.Where(r => !BibliotecaAxOcultas.EstaOculta(r.Categoria) && !BibliotecaAxOcultas.EstaOcultoItem(r.IdRemoto)).ToList();
                    locais = locaisAx;  // mantém os marcados como PessoalAx para a UI
                }
                // Local items come first, then remote ones. _itensCrus is the unfiltered master
                // list behind the search index and category moves, while _itens is what remains
                // after the compatibility filter.
                _itensCrus = locais.Concat(itensRemotos).ToList();
                _ReconstruirIndiceBusca();
                _itens = _FiltrarPorModoCompat(_itensCrus);
                // Drops selected paths that no longer match any visible item, comparing
                // CaminhoArquivo case-insensitively, so the selection never points at removed or
                // filtered-out items.
                _selecao.RemoveWhere(c => !_itens.Any(i => string.Equals(i.CaminhoArquivo, c, StringComparison.OrdinalIgnoreCase)));
                // Se a categoria ativa sumiu, volta pra "todas"
                if (_categoriaAtiva != null)
                {
                    // The active category survives if it is still a folder category under the
                    // current base (the override applies) or if any visible item still uses it.
                    bool ok = BibliotecaAction.ListarCategorias().Any(c => c.Equals(_categoriaAtiva, StringComparison.OrdinalIgnoreCase))
                              || _itens.Any(i => i.Categoria.Equals(_categoriaAtiva, StringComparison.OrdinalIgnoreCase));
                    if (!ok) _categoriaAtiva = null;
                }
                // These rebuild from the refreshed _itens and _categoriaAtiva, so they must run
                // after the lists and the category check above.
                _MontarSidebarCategorias();
                _MontarChipsEtiquetas();
                _AplicarFiltro();
                _AtualizarRodape();
            }
            catch (Exception ex)
            {
                BibMsg.Show($"Erro: {ex.Message}", "RaltaTix — Biblioteca");
            }
        }

        private async Task _AtualizarCatalogoRemotoAsync()
        {
            if (_catalogoRemotoVerificado) return; // ASY-01: não refetch a cada _RecarregarTudo
            // The flag is set before the await, so a reload that runs while the fetch is still
            // pending returns at the check above instead of starting a second fetch; nothing in
            // this method resets it.
            _catalogoRemotoVerificado = true;
            try
            {
                // A true result triggers a full reload. Because of ConfigureAwait(false) the
                // continuation may be on a worker thread, so the reload is marshalled to the UI
                // thread; a failed fetch is swallowed and the current catalog stays.
                if (await BibliotecaRemota.AtualizarCatalogoAsync().ConfigureAwait(false))
                    Dispatcher.BeginInvoke(new Action(_RecarregarTudo));
            }
            catch
            {
            }
        }

        // Resolve o preview de um item remoto e atualiza a borda assim que terminar:
        // substitui o placeholder pela imagem.
        private async Task _CarregarPreviewRemotoAsync(ItemBiblioteca it)
        {
            try
            {
                // The callback tells BaixarPreviewAsync whether the item is still registered in
                // _previewsPendentes, that is, whether a placeholder border is still waiting for
                // this preview.
                var pronto = await BibliotecaRemota.BaixarPreviewAsync(it, () => _previewsPendentes.ContainsKey(it.IdRemoto)).ConfigureAwait(false);
                if (!pronto) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        Border bd;
                        // TryRemove both gets the border and unregisters it, so only one
                        // completion replaces a given placeholder; if the entry is already gone,
                        // nothing is drawn.
                        if (!_previewsPendentes.TryRemove(it.IdRemoto, out bd)) return;
                        var imgP = new Image { Source = _BitmapSemLock(it.CaminhoPreview), Stretch = Stretch.Uniform, Margin = new Thickness(3) };
                        // High-quality scaling keeps the preview readable when Stretch.Uniform
                        // shrinks it to the border.
                        RenderOptions.SetBitmapScalingMode(imgP, BitmapScalingMode.HighQuality);
                        bd.Child = imgP;
                    }
                    catch
                    {
                    }
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// itens is everything the caller wants loaded, and pendentes is the subset that must be
        /// downloaded first. Downloads run one after another, then loading is requested on the UI
        /// thread.
        /// </summary>
        private async Task _BaixarEEntaoCarregar(List<ItemBiblioteca> itens, List<ItemBiblioteca> pendentes)
        {
            // Guards against re-entry: a second request during a batch is logged and dropped, not
            // queued.
            if (_baixandoRemotas)
            {
                VeuCargaBiblioteca.Diario("   download ja em andamento: pedido ignorado (" + pendentes.Count + " item(ns))");
                return;
            }
            _baixandoRemotas = true;
            var swDl = Stopwatch.StartNew();
            VeuCargaBiblioteca.Diario("-> download: " + pendentes.Count + " item(ns)");
            try
            {
                var falharam = new List<ItemBiblioteca>();
                int n = 0;
                foreach (var p in pendentes)
                {
                    n++;
                    // idx holds this iteration's count; the queued lambda could run later, when n
                    // has already advanced, and would then show a wrong position such as "3/3" for
                    // every item.
                    int idx = n;
                    Dispatcher.BeginInvoke(new Action(() =>
                        _lblResumoRodape.Text = "☁ Baixando " + idx + "/" + pendentes.Count + ": \"" + p.Nome + "\" (" + p.TamanhoFormatado() + ")…"));
                    // A null path marks the item as failed, and the loop moves on to the next item
                    // instead of aborting the batch.
                    var path = await BibliotecaRemota.BaixarArquivoAsync(p).ConfigureAwait(false);
                    if (path == null) falharam.Add(p);
                }
                VeuCargaBiblioteca.Diario("<- download: " + (pendentes.Count - falharam.Count) + " de " + pendentes.Count + " baixado(s) em " + swDl.ElapsedMilliseconds + " ms");
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The flag is cleared on the UI thread only after every download has been
                    // attempted, so no new batch can start mid-loop.
                    _baixandoRemotas = false;
                    if (falharam.Count > 0)
                    {
                        var nomes = string.Join(", ", falharam.Take(3).Select(f => "\"" + f.Nome + "\""));
                        // Example: with 5 failures the message names the first three and appends "
                        // (+2)".
                        _lblResumoRodape.Text = "⚠ Falha ao baixar " + nomes + (falharam.Count > 3 ? " (+" + (falharam.Count - 3) + ")" : "") + " — verifique a conexão.";
                    }
                    // Only local items and remote items whose file now exists are loaded, so a
                    // partial failure still loads the rest; if none qualify, the loading veil is
                    // closed with a reason.
                    var carregaveis = itens.Where(x => !x.EhRemoto || BibliotecaRemota.ArquivoBaixado(x)).ToList();
                    if (carregaveis.Count > 0) _PedirCarregar(carregaveis, true);
                    else FecharVeuCarga("download falhou: nada para carregar");
                }));
            }
            catch (Exception ex)
            {
                // The error path clears the flag directly, because the success path's reset
                // happens only inside the dispatched action.
                _baixandoRemotas = false;
                FecharVeuCarga("erro no download: " + ex.Message);
            }
        }

        // Baixa um item do catálogo remoto e copia para a biblioteca do usuário.
        private async void _CopiarRemotaParaMinha(ItemBiblioteca it)
        {
            // Copiar vai para a aba "Minha Biblioteca", usando a pasta do usuário — não a overlay
            // em escopo de aba (escopo "ax" apontava a cópia para a pasta da RaltaTix).
            var overrideAnterior = BibliotecaAction.BaseOverride;
            // The previous override is restored in finally, and finally also reloads, so every
            // early return below still leaves the window consistent.
            BibliotecaAction.BaseOverride = null;
            try
            {
                if (it == null || !it.EhRemoto) return;
                if (!BibliotecaAction.TemPastaConfigurada)
                {
                    // Asks the user to pick a folder; if they still have none configured, the copy
                    // is abandoned.
                    _EscolherPasta();
                    if (!BibliotecaAction.TemPastaConfigurada) return;
                }
                var sel = new EscolherCategoriaDialog(
                    "Categoria de destino na sua biblioteca:",
                    BibliotecaAction.ListarCategorias(),
                    it.Categoria,
                    false);
                sel.Owner = this;
                try {
                    var h = new System.Windows.Interop.WindowInteropHelper(sel);
                    if (sel.Owner == null && h.Owner == System.IntPtr.Zero) h.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                } catch { }
                // A cancelled dialog or a blank category aborts before anything is downloaded.
                if (sel.ShowDialog() != true || string.IsNullOrWhiteSpace(sel.Categoria)) return;
                var categoria = sel.Categoria.Trim();
                _lblResumoRodape.Text = "☁ Baixando \"" + it.Nome + "\" (" + it.TamanhoFormatado() + ")…";
                // This await keeps the UI context (no ConfigureAwait), so the footer updates below
                // run on the UI thread.
                var temp = await BibliotecaRemota.BaixarArquivoAsync(it);
                if (temp == null)
                {
                    _lblResumoRodape.Text = "⚠ Falha ao baixar \"" + it.Nome + "\" — verifique a conexão.";
                    return;
                }
                // The category folder is created before the copy; File.Copy would fail on a
                // missing directory. The user's folder is selected again here because a reload
                // during the download may have changed the base folder.
                BibliotecaAction.BaseOverride = null;
                BibliotecaAction.CriarCategoria(categoria);
                var destDir = Path.Combine(BibliotecaAction.PastaBase, categoria);
                var invalidos = Path.GetInvalidFileNameChars();
                // Characters that are invalid in file names become '_'; for example "Porta:
                // 90/210" becomes "Porta_ 90_210".
                var nomeSeguro = new string(it.Nome.Select(c => Array.IndexOf(invalidos, c) >= 0 ? '_' : c).ToArray());
                // The extension comes from the downloaded file, not from the item name.
                var destino = Path.Combine(destDir, nomeSeguro + Path.GetExtension(temp));
                // Overwrite is on, so an existing file with the same name in that category is
                // replaced.
                File.Copy(temp, destino, true);
                // Fetches the preview if it is missing and copies it next to the file as a .png
                // with the same base name, the thumbnail layout that _MoverConjuntoDoItem expects.
                // Failures here are ignored, so the copy is kept without a thumbnail.
                try { if (!BibliotecaRemota.PreviewBaixado(it)) await BibliotecaRemota.BaixarPreviewAsync(it); if (BibliotecaRemota.PreviewBaixado(it)) File.Copy(it.CaminhoPreview, Path.ChangeExtension(destino, ".png"), true); } catch { }
                // Writes the item's metadata beside the copy, with null lists and texts replaced
                // by empty values; a failure leaves the file without metadata.
                try { MetaBiblioteca.Gravar(destino, new InfoFamilia { Etiquetas = it.Etiquetas ?? new List<string>(), Tipos = it.Tipos ?? new List<string>(), Conteudo = it.Conteudo ?? "", VersaoRevit = it.VersaoRevit, Descricao = it.Descricao ?? "", Comentarios = it.Comentarios ?? "" }); } catch { }
                _lblResumoRodape.Text = "✔ \"" + it.Nome + "\" copiada para a sua biblioteca (" + categoria + ").";
            }
            catch (Exception ex)
            {
                BibMsg.Show("Erro ao copiar: " + ex.Message, "RaltaTix — Biblioteca");
            }
            finally
            {
                // Restores the caller's override before reloading; _RecarregarTudo then sets the
                // override again from the current scope.
                BibliotecaAction.BaseOverride = overrideAnterior;
                _RecarregarTudo();
            }
        }

        // Mover conjunto em disco (arquivo + miniatura + .info + subcomponentes do .spin),
        // usado para mover um item / uma categoria entre a aba Minha Biblioteca e "Biblioteca RaltaTix".
        private static void _MoverConjuntoDoItem(ItemBiblioteca it, string destDir)
        {
            // The destination is created first. Each existing target is deleted before its move,
            // because the two-argument File.Move and Directory.Move throw when the target already
            // exists.
            Directory.CreateDirectory(destDir);
            var baseName = Path.GetFileNameWithoutExtension(it.CaminhoArquivo);
            var srcDir = Path.GetDirectoryName(it.CaminhoArquivo);
            var destArquivo = Path.Combine(destDir, Path.GetFileName(it.CaminhoArquivo));
            if (File.Exists(destArquivo)) File.Delete(destArquivo);
            File.Move(it.CaminhoArquivo, destArquivo);
            // Moves the favorites key from the old path to the new one, so the item's favorite
            // status follows it.
            ProdutividadeArtemis.Biblioteca.BibliotecaFavoritos.MoverChave(ProdutividadeArtemis.Biblioteca.BibliotecaFavoritos.ChaveLocal(it.CaminhoArquivo), ProdutividadeArtemis.Biblioteca.BibliotecaFavoritos.ChaveLocal(destArquivo));
            // Image items skip the thumbnail step: for an image such as "foto.png", the thumbnail
            // path is the item's own path, which has just been moved.
            if (it.Tipo != TipoItem.Imagem)
            {
                var thumb = Path.Combine(srcDir, baseName + ".png");
                if (File.Exists(thumb))
                {
                    var destThumb = Path.Combine(destDir, baseName + ".png");
                    if (File.Exists(destThumb)) File.Delete(destThumb);
                    File.Move(thumb, destThumb);
                }
            }
            var info = Path.Combine(srcDir, baseName + ".info");
            if (File.Exists(info))
            {
                var destInfo = Path.Combine(destDir, baseName + ".info");
                if (File.Exists(destInfo)) File.Delete(destInfo);
                File.Move(info, destInfo);
            }
            // Subcomponents live in a hidden .spin folder under the category, keyed by base name.
            // A failure here is swallowed after the main file has already moved.
            try
            {
                var spinSrc = Path.Combine(srcDir, ".spin", baseName);
                if (Directory.Exists(spinSrc))
                {
                    var spinDest = Path.Combine(destDir, ".spin", baseName);
                    Directory.CreateDirectory(Path.GetDirectoryName(spinDest));
                    if (Directory.Exists(spinDest)) Directory.Delete(spinDest, true);
                    Directory.Move(spinSrc, spinDest);
                }
            }
            catch
            {
            }
        }

        // Remove definitivamente um item da overlay ATUAL (arquivo, miniatura, .info, subcomponentes).
        private static void _ApagarConjuntoDoItem(ItemBiblioteca it)
        {
            // Each part is removed in its own try, so a failure on one part does not stop removal
            // of the others.
            var baseName = Path.GetFileNameWithoutExtension(it.CaminhoArquivo);
            var srcDir = Path.GetDirectoryName(it.CaminhoArquivo);
            try { if (File.Exists(it.CaminhoArquivo)) File.Delete(it.CaminhoArquivo); } catch { }
            try {
                var thumb = Path.Combine(srcDir, baseName + ".png");
                // The same image guard as in the move: for an image, the .png path is the item
                // itself, which was deleted above.
                if (it.Tipo != TipoItem.Imagem && File.Exists(thumb)) File.Delete(thumb);
            } catch { }
            try {
                var info = Path.Combine(srcDir, baseName + ".info");
                if (File.Exists(info)) File.Delete(info);
            } catch { }
            try {
                var spinSrc = Path.Combine(srcDir, ".spin", baseName);
                if (Directory.Exists(spinSrc)) Directory.Delete(spinSrc, true);
            } catch { }
            // Remove a pasta da categoria se ficou vazia.
            try
            {
                // The folder is deleted only if it is not the overlay root (compared
                // case-insensitively, ignoring trailing slashes) and is completely empty. A
                // leftover .spin folder or any other entry keeps the category folder.
                if (!srcDir.TrimEnd('\\', '/').Equals(BibliotecaRemota.PastaOverlay.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                    && Directory.GetFileSystemEntries(srcDir).Length == 0)
                    Directory.Delete(srcDir);
            }
            catch { }
        }

        // Union of categories in the RaltaTix view: catalog items + overlay folders
        // that the catalog doesn't know about yet.
        private List<string> _CategoriasDaVisaoAx()
        {
            var cats = new List<string>();
            try
            {
                // The catalog's distinct categories come first (case-insensitive, empty names
                // dropped); a failure leaves the list empty so that overlay folders can still fill
                // it.
                cats = BibliotecaRemota.Itens.Select(r => r.Categoria).Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch
            {
            }
            try
            {
                if (Directory.Exists(BibliotecaRemota.PastaOverlay))
                    foreach (var d in Directory.GetDirectories(BibliotecaRemota.PastaOverlay))
                    {
                        var n = Path.GetFileName(d);
                        // Dot-prefixed folders are skipped, so hidden folders never show up as
                        // categories.
                        if (n.StartsWith(".")) continue;
                        // Only overlay folders not already listed are added, compared
                        // case-insensitively.
                        if (!cats.Any(c => c.Equals(n, StringComparison.OrdinalIgnoreCase))) cats.Add(n);
                    }
            }
            catch
            {
            }
            // Sorted case-insensitively for the dialog, whatever order the two sources produced.
            return cats.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Move um item (ainda só na sua biblioteca) para a Biblioteca RaltaTix, marcado como pessoal.
        private void _MoverParaAx(ItemBiblioteca it)
        {
            try
            {
                // Only plain local items qualify: catalog items and items already in the overlay
                // are ignored.
                if (it == null || it.EhRemoto || it.PessoalAx) return;
                var categorias = _CategoriasDaVisaoAx();
                // The extra button label lets the user type a new category; _MoverConjuntoDoItem
                // creates the folder, so a new name needs no separate step.
                var sel = new EscolherCategoriaDialog(
                    "Mover \"" + it.Nome + "\" para qual categoria da Biblioteca RaltaTix?",
                    categorias,
                    it.Categoria,
                    false,
                    "＋ Criar categoria e mover");
                sel.Owner = this;
                try {
                    var h = new System.Windows.Interop.WindowInteropHelper(sel);
                    if (sel.Owner == null && h.Owner == System.IntPtr.Zero) h.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                } catch { }
                if (sel.ShowDialog() != true || string.IsNullOrWhiteSpace(sel.Categoria)) return;
                var categoria = sel.Categoria.Trim();
                // The path is built straight from the overlay, without touching BaseOverride, so
                // the move works the same in either scope.
                var destDir = Path.Combine(BibliotecaRemota.PastaOverlay, categoria);
                _MoverConjuntoDoItem(it, destDir);
                _lblResumoRodape.Text = "✔ \"" + it.Nome + "\" movida para a Biblioteca RaltaTix em \"" + categoria + "\" (marcada como pessoal).";
                // Reloads so that the moved item leaves the current view and the footer message
                // stays.
                _RecarregarTudo();
            }
            catch (Exception ex)
            {
                BibMsg.Show("Erro ao mover: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        // Move toda a categoria da sua biblioteca para a Biblioteca RaltaTix, todos como pessoais.
        private void _MoverCategoriaParaAx(string categoria)
        {
            try
            {
                // Uses the unfiltered _itensCrus, so items hidden by the compatibility filter are
                // moved with the rest; remote and overlay items are excluded.
                var ids = (_itensCrus ?? new List<ItemBiblioteca>()).Where(i => !i.EhRemoto && !i.PessoalAx && i.Categoria.Equals(categoria, StringComparison.OrdinalIgnoreCase)).ToList();
                // An empty category returns silently, without showing the confirmation.
                if (ids.Count == 0) return;
                if (!Artemis.FrontEnd.Shared.DialogHelper.Confirmar(
                        "Mover categoria",
                        ids.Count + " item(ns) da categoria \"" + categoria + "\" serão movidos para a Biblioteca RaltaTix, marcados como pessoais.\n\nEles SAEM da sua biblioteca atual (o reset da RaltaTix pode removê-los de vez — use com atenção).",
                        "Mover agora", "Cancelar", false, this)) return;
                var destDir = Path.Combine(BibliotecaRemota.PastaOverlay, categoria);
                int movidos = 0;
                foreach (var it in ids)
                {
                    // Failures are swallowed per item and only successes are counted; for example,
                    // with 10 items and 2 failures the footer reports 8.
                    try { _MoverConjuntoDoItem(it, destDir); movidos++; } catch { }
                }
                _lblResumoRodape.Text = "✔ " + movidos + " item(ns) movidos para a Biblioteca RaltaTix (categoria \"" + categoria + "\").";
                _RecarregarTudo();
            }
            catch (Exception ex)
            {
                BibMsg.Show("Erro ao mover categoria: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }
    }
}
