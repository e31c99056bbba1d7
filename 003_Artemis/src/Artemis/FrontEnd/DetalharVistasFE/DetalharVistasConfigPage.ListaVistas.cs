/*
 * Builds the list of Revit views on this wizard page, either flat or grouped under sheet headers,
 * and handles where the run's configuration comes from: saved preferences, one-time values from
 * the preferences window, or an imported file or package. Every rebuild discards the row controls,
 * so checkbox states live in `_checkStates`, keyed by element id, and `_FiltrarVistas` saves them
 * before calling `_PopularListaVistas`. Rows pass through the same type, text, `_PassaRaltaTix`
 * and `_PassaAlteradas` filters in both modes. In grouped mode, views under collapsed sheets are
 * gathered in `_vistasRecolhidas`, so the counter and "clear all" still reach them. For imports,
 * `ResolverConfigImportada` unpacks `.artemis`/`.zip` packages to a temp folder, splits the `.cfg`
 * lines into single values and multi-value lines, and hands the temp folder to the caller for
 * cleanup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.DB;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;
using Microsoft.Win32;
using WinFormsApp = System.Windows.Forms.Application;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    public partial class DetalharVistasConfigPage
    {
        /// <summary>
        /// Rebuilds the list from scratch on every call. `_vistasRecolhidas` is reset here before
        /// the grouped branch because grouped mode only appends to it.
        /// </summary>
        private void _PopularListaVistas()
        {
            // The list control may not exist yet, and nothing is rebuilt until it does.
            if (_lstVistas == null) return;
            _lstVistas.Items.Clear();
            _vistasRecolhidas = new List<View>();
            _LimparCabecalhosPrancha();

            // The search text is trimmed, so input made only of spaces counts as no text filter.
            var filtroTexto = _txtBusca != null ? _txtBusca.Text.Trim() : "";
            bool temFiltroTexto = !string.IsNullOrEmpty(filtroTexto);
            // Collects the view types whose filter checkbox is ticked.
            var tiposAtivos = new HashSet<ViewType>();
            foreach (var f in _filtrosTipo)
            {
                if (f.Value.IsChecked == true)
                    tiposAtivos.Add(f.Key);
            }
            // The type filter is on whenever any type checkbox exists, even if none is ticked; in
            // that case `tiposAtivos` is empty and no view passes, so the empty-list hint appears.
            bool filtrarTipo = _filtrosTipo.Count > 0;

            // Grouped mode builds its own rows and returns early, but the counter and the preview
            // reselection still run as in flat mode.
            if (_agruparPorPrancha)
            {
                _PopularAgrupadoPorPrancha(filtroTexto, temFiltroTexto, tiposAtivos, filtrarTipo);
                _AtualizarContadorVistas();
                _ReselecionarPranchaDoPreview();
                return;
            }

            int contador = 0;

            // Vista atual primeiro (se match)
            if (_vistaAtual != null)
            {
                // The current view passes the text filter if either its name or the label "Vista
                // atual" contains the search text; typing "atual" keeps it visible even when its
                // name lacks that word.
                bool passaTipo = !filtrarTipo || tiposAtivos.Contains(_vistaAtual.ViewType);
                bool passaTexto = !temFiltroTexto ||
                    _vistaAtual.Name.IndexOf(filtroTexto, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    "Vista atual".IndexOf(filtroTexto, StringComparison.OrdinalIgnoreCase) >= 0;

                if (passaTipo && passaTexto && _PassaRaltaTix(_vistaAtual) && _PassaAlteradas(_vistaAtual))
                {
                    // The current view starts checked when it has no stored state, while the other
                    // rows start unchecked.
                    bool isChecked = true;
                    var idAtual = (int)_vistaAtual.Id.ValorId();
                    if (_checkStates.ContainsKey(idAtual))
                        isChecked = _checkStates[idAtual];

                    var sp = new StackPanel { Orientation = Orientation.Horizontal };
                    sp.Children.Add(_MakeCheckBoxLinha(isChecked));
                    sp.Children.Add(_CriarBadgeTipoVista(_vistaAtual.ViewType));
                    sp.Children.Add(new TextBlock
                    {
                        Text = "★ Vista atual: " + _vistaAtual.Name,
                        FontSize = 13,
                        FontWeight = System.Windows.FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush
                    });
                    _AdicionarMarcaAlterada(sp, idAtual);

                    // The lambda captures a local copy, so the preview shows this view even if
                    // `_vistaAtual` changes later.
                    var capturedAtual = _vistaAtual;
                    var itemAtual = new ListBoxItem { Content = sp, Padding = new Thickness(8, 2, 8, 2), Tag = capturedAtual, Background = Artemis.FrontEnd.Shared.ArtemisTheme.NavAtivoFundoBrush };
                    itemAtual.Selected += (s, e) => _MostrarPreviewVista(capturedAtual);
                    _lstVistas.Items.Add(itemAtual);
                    contador++;
                    // Only the first build before the initial preview records the item that
                    // preview should select.
                    if (!_previewInicialFeito) _itemPreviewInicial = itemAtual;

                    // Separador entre vista atual e outras vistas
                    _lstVistas.Items.Add(new ListBoxItem
                    {
                        Content = new Border { Height = 1, Background = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, Margin = new Thickness(8, 1, 8, 1) },
                        IsEnabled = false, Padding = new Thickness(0)
                    });
                }
            }

            foreach (var view in _vistasDisponiveis)
            {
                // The current view is skipped here even when the filters hid it above, so it never
                // appears twice and never appears as a plain row.
                if (_vistaAtual != null && view.Id == _vistaAtual.Id) continue;
                if (filtrarTipo && !tiposAtivos.Contains(view.ViewType)) continue;
                if (temFiltroTexto && view.Name.IndexOf(filtroTexto, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!_PassaRaltaTix(view)) continue;
                if (!_PassaAlteradas(view)) continue;

                bool isChecked = false;
                long viewIdLongU = view.Id.ValorId();
                if (_checkStates.ContainsKey(viewIdLongU))
                    isChecked = _checkStates[viewIdLongU];

                var capturedView = view;
                var sp2 = new StackPanel { Orientation = Orientation.Horizontal };
                sp2.Children.Add(_MakeCheckBoxLinha(isChecked));
                sp2.Children.Add(_CriarBadgeTipoVista(view.ViewType));
                sp2.Children.Add(new TextBlock
                {
                    Text = view.Name,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush
                });
                _AdicionarMarcaAlterada(sp2, viewIdLongU);

                var item = new ListBoxItem { Content = sp2, Padding = new Thickness(8, 2, 8, 2), Tag = capturedView };
                item.Selected += (s, e) => _MostrarPreviewVista(capturedView);
                _lstVistas.Items.Add(item);
                contador++;
            }

            // `contador` counts only view rows, so the hint appears only when no view passed the
            // filters.
            if (contador == 0)
                _lstVistas.Items.Add(_ItemListaVazia());

            _AtualizarContadorVistas();
            _ReselecionarPranchaDoPreview();
        }

        /// <summary>Linha de vista no modo simples, com recuo opcional (sob cabeçalho de prancha).</summary>
        private ListBoxItem _CriarItemVista(View view, double recuo)
        {
            bool isChecked = false;
            long viewIdLongSimples = view.Id.ValorId();
            if (_checkStates.ContainsKey(viewIdLongSimples))
                isChecked = _checkStates[viewIdLongSimples];

            var capturedView = view;
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(recuo, 0, 0, 0) };
            sp.Children.Add(_MakeCheckBoxLinha(isChecked));
            sp.Children.Add(_CriarBadgeTipoVista(view.ViewType));
            sp.Children.Add(new TextBlock
            {
                Text = view.Name,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });
            _AdicionarMarcaAlterada(sp, viewIdLongSimples);

            var item = new ListBoxItem { Content = sp, Padding = new Thickness(8, 2, 8, 2), Tag = capturedView };
            item.Selected += (s, e) => _MostrarPreviewVista(capturedView);
            return item;
        }

        /// <summary>Modo agrupado: lista as pranchas como cabeçalhos e, sob cada uma, as vistas que ela contém;
        /// as vistas sem prancha ficam sob "Fora de prancha".</summary>
        private void _PopularAgrupadoPorPrancha(string filtroTexto, bool temFiltroTexto, HashSet<ViewType> tiposAtivos, bool filtrarTipo)
        {
            // Lista de vistas candidatas: a vista atual (se houver) vai primeiro
            var todas = new List<View>();
            // The current view goes first in `todas`, so within any group it is listed before the
            // other views.
            if (_vistaAtual != null) todas.Add(_vistaAtual);
            foreach (var v in _vistasDisponiveis)
                if (_vistaAtual == null || v.Id != _vistaAtual.Id) todas.Add(v);

            // Same tests as the flat list, except that the "Vista atual" label does not help the
            // current view pass the text filter here.
            Func<View, bool> passaFiltro = v =>
            {
                if (v == null) return false;
                if (filtrarTipo && !tiposAtivos.Contains(v.ViewType)) return false;
                if (temFiltroTexto && v.Name.IndexOf(filtroTexto, StringComparison.OrdinalIgnoreCase) < 0) return false;
                if (!_PassaRaltaTix(v)) return false;
                if (!_PassaAlteradas(v)) return false;
                return true;
            };

            // Counts headers added, including the "Fora de prancha" one; zero means the empty-list
            // hint is shown.
            int pranchasEmpilhadas = 0;
            foreach (var p in _pranchas)
            {
                var doGrupo = new List<View>();
                foreach (var v in todas)
                {
                    long vid;
                    // A view whose id cannot be read is left out of every group.
                    try { vid = v.Id.ValorId(); } catch { continue; }
                    // A view listed on several sheets appears under each of those sheets.
                    if (!p.VistaIds.Contains(vid)) continue;
                    if (!passaFiltro(v)) continue;
                    doGrupo.Add(v);
                }
                // Sheets with no view left after filtering get no header.
                if (doGrupo.Count == 0) continue;

                pranchasEmpilhadas++;
                _lstVistas.Items.Add(_CriarCabecalhoPrancha(p.Id, p.Rotulo, doGrupo));
                // Open sheets show their views indented by 22; collapsed ones put them in
                // `_vistasRecolhidas` instead, so a view on two collapsed sheets is added there
                // twice.
                if (_pranchasAbertas.Contains(p.Id))
                {
                    foreach (var v in doGrupo)
                        _lstVistas.Items.Add(_CriarItemVista(v, 22));
                }
                else
                {
                    _vistasRecolhidas.AddRange(doGrupo);
                }
            }

            // Vistas que não caem em nenhuma prancha
            var foraPrancha = new List<View>();
            foreach (var v in todas)
            {
                long vid;
                try { vid = v.Id.ValorId(); } catch { continue; }
                // Membership in any sheet is decided by `_vistasEmAlgumaPrancha`, not by the loop
                // over `_pranchas` above.
                if (_vistasEmAlgumaPrancha.Contains(vid)) continue;
                if (!passaFiltro(v)) continue;
                foraPrancha.Add(v);
            }

            if (foraPrancha.Count > 0)
            {
                pranchasEmpilhadas++;
                // -1 is the id under which this "Fora de prancha" group is looked up in
                // `_pranchasAbertas` for its open/closed state.
                _lstVistas.Items.Add(_CriarCabecalhoPrancha(-1, "Fora de prancha", foraPrancha));
                if (_pranchasAbertas.Contains(-1))
                {
                    foreach (var v in foraPrancha)
                        _lstVistas.Items.Add(_CriarItemVista(v, 22));
                }
                else
                {
                    _vistasRecolhidas.AddRange(foraPrancha);
                }
            }

            if (pranchasEmpilhadas == 0)
                _lstVistas.Items.Add(_ItemListaVazia());
        }

        /// <summary>
        /// Disabled row with a hint whose text depends on the `_soRaltaTix` and `_soAlteradas`
        /// filters.
        /// </summary>
        private ListBoxItem _ItemListaVazia()
        {
            // Dica explica o estado "vazio"/parcial quando algum filtro restrito (ex.: RaltaTix apenas) está ativo.
            return new ListBoxItem
            {
                Content = new TextBlock
                {
                    Text = FiltroVistasDV.TextoListaVaziaComAlteradas(_soRaltaTix, _soAlteradas),
                    FontSize = 12,
                    Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(8, 6, 8, 6)
                },
                IsEnabled = false
            };
        }

        /// <summary>
        /// Saving comes first because the rebuild replaces every checkbox; checks toggled since the
        /// last save would otherwise be lost.
        /// </summary>
        private void _FiltrarVistas()
        {
            _SalvarCheckStates();
            _PopularListaVistas();
        }

        /// <summary>Quando "RaltaTix apenas" está ativo, esconde vistas que o plugin não gerou.</summary>
        private bool _PassaRaltaTix(View v)
        {
            // With the flag off every view passes; with it on, a view whose id cannot be read is
            // excluded.
            bool filtroRaltaTix = _soRaltaTix;
            if (!filtroRaltaTix) return true;
            long vid;
            try { vid = v.Id.ValorId(); } catch { return false; }
            return FiltroVistasDV.PassaRaltaTix(true, _idsRaltaTix, vid);
        }

        /// <summary>Atualiza o contador com o total de vistas, marcadas e se a vista atual está na lista.</summary>
        private void _AtualizarContadorVistas()
        {
            if (_lblContadorVistas == null) return;
            // The total is the count of available views, plus one when the current view is not
            // among them. Example: 10 available views and a current view outside that list with 3
            // marked gives "3 selecionadas de 11"; with 1 marked it gives "1 selecionada de 11".
            // The suffix reports marked views that are not in the list.
            int total = _vistasDisponiveis.Count + (_AtualForaDaLista() ? 1 : 0);
            var visiveis = _EstadosVisiveis();
            var recolhidos = _IdsRecolhidos();
            int marcadas = FiltroVistasDV.ContarMarcadas(_checkStates, visiveis, recolhidos);
            _lblContadorVistas.Text = marcadas + " selecionada" + (marcadas == 1 ? "" : "s") + " de " + total + FiltroVistasDV.SufixoContador(FiltroVistasDV.ContarMarcadasForaDaLista(_checkStates, visiveis, recolhidos));
            _AtualizarMarcasDasPranchas();
        }

        /// <summary>Indica se a vista atual está fora da lista de disponíveis; nesse caso o contador a soma ao total.</summary>
        private bool _AtualForaDaLista()
        {
            // With no current view, or when reading ids throws, the view counts as inside the list
            // and adds nothing to the total.
            if (_vistaAtual == null) return false;
            try
            {
                long vid = _vistaAtual.Id.ValorId();
                return FiltroVistasDV.AtualForaDaLista(
                    _vistasDisponiveis == null ? null : _vistasDisponiveis.Select(v => v.Id.ValorId()),
                    vid);
            }
            catch { return false; }
        }

        /// <summary>
        /// Plan-like types share one glyph; any type not matched here gets the generic fallback.
        /// </summary>
        private string _GetIcone(ViewType vt)
        {
            if (vt == ViewType.FloorPlan) return "📋";
            if (vt == ViewType.CeilingPlan) return "📋";
            if (vt == ViewType.Section) return "✂";
            if (vt == ViewType.ThreeD) return "📦";
            if (vt == ViewType.Elevation) return "📐";
            if (vt == ViewType.AreaPlan) return "📊";
            if (vt == ViewType.Detail) return "🔍";
            if (vt == ViewType.EngineeringPlan) return "📋";
            return "📄";
        }

        /// <summary>Selecionar/Desselecionar todas: respeita o limite de vistas na seleção ao vivo e, ao
        /// desmarcar, limpa também os marcados sob pranchas recolhidas (realmente todas).</summary>
        private void _ToggleAllVistas(bool check)
        {
            if (_lstVistas == null) return;

            // When checking, the count starts from the views already marked, so the limit applies
            // to the whole selection. Example: if `LimiteVistas` were 20 with 18 marked and 5
            // unmarked rows visible, 2 rows get checked, 3 are skipped, and the warning is shown.
            int marcadas = check ? _ContarVistasMarcadas() : 0;
            bool estourou = false;

            foreach (var item in _lstVistas.Items)
            {
                // Skips disabled rows (separators, the empty hint), rows not built on a
                // `StackPanel`, and sheet headers.
                if (!(item is ListBoxItem lbi) || !lbi.IsEnabled) continue;
                if (!(lbi.Content is StackPanel panel)) continue;
                if (_EhCabecalhoPrancha(lbi)) continue;

                var cb = panel.Children.OfType<CheckBox>().FirstOrDefault();
                if (cb == null) continue;

                if (check)
                {
                    // Rows already checked are already in the starting count and are not counted
                    // again.
                    if (cb.IsChecked == true) continue; // já contava na linha de base
                    if (marcadas >= LimiteVistas) { estourou = true; continue; }
                    marcadas++;
                }
                cb.IsChecked = check;
            }

            // Only visible rows are unchecked through their checkboxes, so views under collapsed
            // sheets are cleared separately.
            if (!check) _DesmarcarRecolhidas();

            _AtualizarContadorVistas();
            if (estourou) _AvisarLimiteBeta();
        }

        /// <summary>Desmarca (e descarta do estado) vistas sob pranchas recolhidas.</summary>
        private void _DesmarcarRecolhidas()
        {
            // The state is saved and the list rebuilt only when at least one collapsed view was
            // actually unmarked.
            if (FiltroVistasDV.DesmarcarRecolhidas(_checkStates, _IdsRecolhidos()) > 0)
            {
                _SalvarCheckStates();
                _PopularListaVistas();
            }
        }

        private void _AtualizarModoConfig()
        {
            // The two radio buttons decide the mode; anything other than "use saved" is treated as
            // import mode.
            bool usarSalva = _rbUsarSalva.IsChecked == true;

            // Mostra/esconde o resumo das preferências salvas
            _painelResumo.Visibility = usarSalva ? Visibility.Visible : Visibility.Hidden;

            // Importing a file is only possible in import mode, and viewing saved preferences only
            // in saved mode.
            _btnImportar.IsEnabled = !usarSalva;
            _btnVerPrefSalva.IsEnabled = usarSalva;
            if (_lblConfigModo != null)
            {
                // The label has three cases: saved mode, import mode with a file chosen (showing
                // only its file name), and import mode with no file yet.
                if (usarSalva)
                    _lblConfigModo.Text = "Usar configuração salva";
                else if (!string.IsNullOrEmpty(_caminhoConfigImportada))
                    _lblConfigModo.Text = "Arquivo externo: " + System.IO.Path.GetFileName(_caminhoConfigImportada);
                else
                    _lblConfigModo.Text = "Importar de arquivo externo — nenhum arquivo escolhido";
            }
            // Botão "Ver preferências" do arquivo: so aparece se arquivo foi importado
            if (!usarSalva && _caminhoConfigImportada != null)
            {
                _btnVerPrefImportada.Visibility = Visibility.Visible;
                _btnVerPrefImportada.IsEnabled = true;
            }
            else
            {
                _btnVerPrefImportada.Visibility = Visibility.Collapsed;
            }

            // Errors while repainting the layout button are ignored so a mode change always
            // completes.
            try { _PintarBotaoLayout(); } catch { }
        }

        private void _OnImportarConfig(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Selecionar Arquivo de Configuração",
                Filter = FILTRO_ARQUIVO_LAYOUT,
                DefaultExt = ".artemis",
            };

            // Nothing changes if the dialog is cancelled.
            if (dialog.ShowDialog() == true)
            {
                // Choosing a file switches the page to import mode.
                if (_rbImportar != null) _rbImportar.IsChecked = true;
                // Descarta ajustes ainda não aplicados vindos da janela Gerenciar (evita mistura com o .cfg importado).
                _valoresTemporarios = null;
                _linhasMultiTemporarias = null;
                _chavesRemovidasTemporarias = null;
                // Only the path is stored; the file is read later, in
                // `_OnVerPreferenciasImportada` or `ResolverConfigImportada`.
                _caminhoConfigImportada = dialog.FileName;
                _lblImportStatus.Text = "Importado: " + System.IO.Path.GetFileName(_caminhoConfigImportada);
                _lblImportStatus.Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.AccentBrush;
                _btnVerPrefImportada.Visibility = Visibility.Visible;
                _btnVerPrefImportada.IsEnabled = true;
                _AtualizarModoConfig();
            }
        }

        /// <summary>Abre o Gerenciar/PreferênciasViewer para editar SALVAS. Se "Usar uma vez" for clicado
        /// na janela, captura-se os valores temporários e aplicam-se no wizard corrente sem persistir
        /// como padrão.</summary>
        private void _OnVerPreferenciasSalva(object sender, RoutedEventArgs e)
        {
            // The page window is hidden while the modal preferences window is open.
            OnHideWindow?.Invoke();
            try
            {
                _AbrirGerenciarEAplicar();
            }
            catch (Exception ex)
            {
                // An error is reported instead of thrown, so the window restore below still runs.
                Artemis.FrontEnd.Shared.DialogoAviso.Erro(null,
                    "A janela do Detalhar Vistas volta em seguida. Tente o Gerenciar de novo; se repetir, reinicie o Revit.",
                    "Não foi possível abrir as Preferências",
                    new Artemis.FrontEnd.Shared.OpcoesAviso { Detalhes = ex.Message });
            }
            // Sempre restaura a janela, mesmo com a exception
            OnShowWindow?.Invoke();
        }

        /// <summary>
        /// Núcleo do botão Gerenciar. Quando o teste injetou <see cref="_viewerTeste"/> o delegado informa
        /// o resultado no lugar da janela modal.
        /// </summary>
        private void _AbrirGerenciarEAplicar()
        {
            bool pediuUsoUmaVez;
            bool salvouComoModelo;
            Dictionary<string, string> valoresTemp;
            List<string> linhasTemp, removidasTemp;
            // When the test hook is set, a non-null dictionary from it counts as "use once" with
            // those values, and there are no multi-value lines or removed keys.
            if (_viewerTeste != null)
            {
                var teste = _viewerTeste();
                pediuUsoUmaVez = teste != null;
                valoresTemp = teste;
                linhasTemp = null;
                removidasTemp = null;
                salvouComoModelo = false;
            }
            else
            {
                // The viewer runs modally; its result properties are read only after it closes.
                var viewer = new Artemis.FrontEnd.Shared.PreferenciasViewer(_doc);
                viewer.ShowDialog();
                pediuUsoUmaVez = viewer.UsarUmaVez;
                valoresTemp = viewer.ValoresEditados;
                linhasTemp = viewer.LinhasMultiValorEditadas;
                removidasTemp = viewer.ChavesRemovidas;
                salvouComoModelo = viewer.SalvouComoModelo;
            }

            // The status text colors below depend on the dark/light theme.
            bool escuro = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro;

            // One-time values replace any imported file, switch the page to saved mode, and are
            // kept in the `_...Temporarias` fields for this run only.
            if (pediuUsoUmaVez && valoresTemp != null)
            {
                _valoresTemporarios = valoresTemp;
                _linhasMultiTemporarias = linhasTemp;
                _chavesRemovidasTemporarias = removidasTemp;
                _caminhoConfigImportada = null;
                if (_rbUsarSalva != null) _rbUsarSalva.IsChecked = true;
                _AtualizarModoConfig();
                _lblConfigStatus.Text = "Configuração temporaria definida (Utilizar uma vez).";
                _lblConfigStatus.Foreground = escuro
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF0, 0xC0, 0x70))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC8, 0x8A, 0x1E));
            }
            else
            {
                // Viewer fechou sem "Utilizar uma vez". Se gravou o modelo, avisa que a configuração mudou.
                if (salvouComoModelo)
                {
                    _lblConfigStatus.Text = "Modelo salvo. Configuração atualizada.";
                    _lblConfigStatus.Foreground = escuro
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0xD9, 0x8C))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x28, 0xA0, 0x50));
                }
            }
        }

        /// <summary>Abre a janela de preferências DO ARQUIVO IMPORTADO PELO USUÁRIO (pode ser qualquer
        /// arquivo — backup antigo, de outro colega, de terceiros) e mostra essas preferência ao usuário.
        /// O arquivo NÃO É ALTERADO em hipótese nenhuma.</summary>
        private void _OnVerPreferenciasImportada(object sender, RoutedEventArgs e)
        {
            // Does nothing until a file has been chosen.
            if (string.IsNullOrEmpty(_caminhoConfigImportada)) return;
            string cfgParaAbrir = _caminhoConfigImportada;
            string tmpDirImport = null;
            bool escondeu = false;
            try
            {
                // .artemis ou .zip = pacote RaltaTix: extrai o .cfg para a view (não altera o pacote original)
                string outRvt;
                // The extension check is case-insensitive; for a package, `cfgParaAbrir` is
                // replaced with the `.cfg` extracted to a temp folder.
                string extOrigem = System.IO.Path.GetExtension(_caminhoConfigImportada).ToLowerInvariant();
                if (extOrigem == ".artemis" || extOrigem == ".zip")
                {
                    tmpDirImport = _DesempacotarImportLocal(_caminhoConfigImportada, out cfgParaAbrir, out outRvt);
                }

                // For a plain file this checks that the chosen path still exists. A package
                // without a `.cfg` throws in `_DesempacotarImportLocal` and ends in the catch
                // below.
                if (!System.IO.File.Exists(cfgParaAbrir))
                {
                    Artemis.FrontEnd.Shared.DialogoAviso.Alerta(_DonoAviso(),
                        "Escolha um arquivo de configuração exportado pelo RaltaTix e tente de novo.",
                        "O arquivo não traz uma configuração do RaltaTix");
                    return;
                }

                // The window is hidden only right before the viewer opens. `escondeu` makes sure
                // it is shown again only if it was hidden here.
                OnHideWindow?.Invoke();
                escondeu = true;
                // Opened read-only on the extracted or chosen `.cfg`, so the imported file is only
                // displayed.
                var viewer = new Artemis.FrontEnd.Shared.PreferenciasViewer(
                    _doc,
                    configPath: cfgParaAbrir,
                    somenteLeitura: true);
                viewer.ShowDialog();
            }
            catch (Exception ex)
            {
                Artemis.FrontEnd.Shared.DialogoAviso.Erro(_DonoAviso(),
                    "Confira se o arquivo não está corrompido ou aberto em outro programa e importe de novo.",
                    "Não foi possível abrir a configuração importada",
                    new Artemis.FrontEnd.Shared.OpcoesAviso { Detalhes = ex.Message });
            }
            finally
            {
                // The temp folder is deleted even after errors; failures to delete are ignored.
                if (tmpDirImport != null)
                {
                    try { System.IO.Directory.Delete(tmpDirImport, recursive: true); } catch { }
                }
            }
            if (escondeu) OnShowWindow?.Invoke();
        }

        /// <summary>Chamado no botão Executar: se usuario escolheu "Importar" e o arquivo existe, lê os valores +
        /// linhas multi-valor do .cfg para usar nesta execução. Devolve null no modo salvo ou em falha.</summary>
        public ImportResolved ResolverConfigImportada()
        {
            // Returns null in saved mode, when no file was chosen, or when the file no longer
            // exists.
            if (_rbImportar == null || _rbImportar.IsChecked != true)
                return null;
            if (string.IsNullOrEmpty(_caminhoConfigImportada))
                return null;
            if (!System.IO.File.Exists(_caminhoConfigImportada))
                return null;

            // Se for pacote .artemis/.zip, extrai a config e o .rvt para pasta temp.
            string cfgPath = _caminhoConfigImportada;
            string rvtSidecar = null;
            string pastaTemp = null;
            try
            {
                string extOrigem = System.IO.Path.GetExtension(_caminhoConfigImportada).ToLowerInvariant();
                if (extOrigem == ".artemis" || extOrigem == ".zip")
                {
                    // `pastaTemp` is assigned only after extraction succeeds, so the catch below
                    // removes it only when it exists.
                    pastaTemp = _DesempacotarImportLocal(_caminhoConfigImportada, out cfgPath, out rvtSidecar);
                }

                if (string.IsNullOrEmpty(cfgPath) || !System.IO.File.Exists(cfgPath))
                    return null;

                // Le linhas. Linhas com chaves duplicadas (tabelas multi-valor, múltiplas linhas no .cfg)
                // nao vao pro Dictionary — ficam como lista.
                var rawValores = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Two passes: the first counts how often each key appears, the second sends
                // repeated keys to `linhasMulti` and single keys to `rawValores`. Example:
                // "tmpl_a=X", "col=1" and "col=2" give `Valores["tmpl_a"]` = "X" and the
                // multi-value lines "col=1" and "col=2".
                string[] rawLinhas = Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(cfgPath);
                var contagemChaves = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var raw in rawLinhas)
                {
                    // A comment is recognized only when "#" is the line's first character; an
                    // indented "#" line is parsed like any other line.
                    if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("#")) continue;
                    int p = raw.IndexOf('=');
                    // Lines with no "=" or starting with "=" are ignored. Keys are trimmed and
                    // compared case-insensitively, so "Col" and "col" count as repeats.
                    if (p < 1) continue;
                    string k = raw.Substring(0, p).Trim();
                    contagemChaves[k] = contagemChaves.ContainsKey(k) ? contagemChaves[k] + 1 : 1;
                }
                var linhasMulti = new System.Collections.Generic.List<string>();
                foreach (var raw in rawLinhas)
                {
                    if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("#")) continue;
                    int p = raw.IndexOf('=');
                    if (p < 1) continue;
                    string k = raw.Substring(0, p).Trim();
                    // Repeated keys keep the whole trimmed line; single keys keep only the trimmed
                    // text after the first "=".
                    if (contagemChaves[k] > 1)
                        linhasMulti.Add(raw.Trim());
                    else
                        rawValores[k] = raw.Substring(p + 1).Trim();
                }
                // Valores não vazios das chaves "tmpl_" viram os nomes de templates
                var selecionados = new System.Collections.Generic.List<string>();
                foreach (var kv in rawValores)
                {
                    // Only non-blank values of "tmpl_" keys become template names; a repeated
                    // "tmpl_" key is in the multi-value lines and is not included.
                    if (kv.Key.StartsWith("tmpl_", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(kv.Value))
                        selecionados.Add(kv.Value);
                }

                // From here the caller owns `TmpDirCleanup` and must delete it after the run.
                return new ImportResolved
                {
                    Valores = rawValores,
                    RvtSidecar = rvtSidecar,
                    NomesTemplates = selecionados,
                    TmpDirCleanup = pastaTemp,
                    LinhasMultiValor = linhasMulti,
                };
            }
            catch (Exception)
            {
                // On any failure the temp folder is removed here and null is returned, the same
                // result as saved mode.
                if (pastaTemp != null)
                {
                    try { System.IO.Directory.Delete(pastaTemp, recursive: true); } catch { }
                }
                return null;
            }
        }

        /// <summary>Desempacota um .artemis/.zip de importação para uma pasta temp. Devolve o dir criado,
        /// o primeiro .cfg encontrado e o primeiro .rvt (ou null).</summary>
        private static string _DesempacotarImportLocal(string pacotePath, out string cfgPath, out string rvtSidecar)
        {
            cfgPath = null;
            rvtSidecar = null;
            // A GUID in "N" format makes each extraction folder name unique, so repeated imports
            // do not collide.
            string pastaTemp = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "Artemis_dvimport_" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(pastaTemp);

            // An unreadable or invalid archive throws here, and the callers' catch blocks handle
            // it.
            ZipFile.ExtractToDirectory(pacotePath, pastaTemp);

            // Searches subfolders too, and keeps the first `.cfg` and the first `.rvt` in
            // enumeration order; later matches are ignored.
            foreach (var arquivo in System.IO.Directory.GetFiles(pastaTemp, "*.*", System.IO.SearchOption.AllDirectories))
            {
                string ext  = System.IO.Path.GetExtension(arquivo).ToLowerInvariant();
                if (ext == ".cfg" && cfgPath == null)
                    cfgPath = arquivo;
                else if (ext == ".rvt" && rvtSidecar == null)
                    rvtSidecar = arquivo;
            }
            // A package without a `.cfg` fails here, so callers never get a null `cfgPath` from a
            // successful return.
            if (cfgPath == null)
                throw new System.IO.FileNotFoundException("Pacote nao contem preferencias.cfg.");
            return pastaTemp;
        }


        /// <summary>Overload: exporta miniatura no tamanho padrão (512px).</summary>
        private System.Windows.Media.Imaging.BitmapImage _ExportarThumbnail(View view)
        {
            // Forwards to `_ExportarMiniatura` with 512 as the size.
            return _ExportarMiniatura(view, 512);
        }
    }
}
