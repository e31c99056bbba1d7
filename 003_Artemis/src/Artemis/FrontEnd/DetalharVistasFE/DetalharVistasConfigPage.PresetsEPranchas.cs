/*
 * Builds the preset menu for the view shown in the panel and runs its commands: choose the batch
 * default, choose a saved preset or a layout, save, rename, remove, and import. Choosing a preset
 * rebuilds the edit settings from the preset, fills gaps from preferences, and stores only the
 * difference from preferences in the plan. The chosen preset name is recorded per view in
 * _PresetDaVista, and _Personalizadas flags views that have no name. The second half keeps the
 * check box of each registered sheet header in step with the marks of its views. It redraws the
 * sheet preview only when an id:views:marked signature changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Dialogs;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    public partial class DetalharVistasConfigPage
    {
        /// <summary>
        /// Menu order is: batch default, each saved preset, each layout from the source and then
        /// the imported ones, a separator, save/rename/remove, another separator, then import. An
        /// item is checked when its label equals _RotuloPresetAtual().
        /// </summary>
        internal ContextMenu _MontarMenuPresets(UIElement ancora)
        {
            ContextMenu cm = _NovoMenu(ancora);
            // The panel's view id is read once, when the menu is built. Every handler below acts
            // on that copy, even if the panel later shows another view.
            long id = _vistaPainelId;
            string final = _RotuloPresetAtual();
            MenuItem miP = new MenuItem();
            miP.Header = _RotuloPadraoDoLote();
            miP.IsCheckable = true;
            miP.IsChecked = final == _RotuloPadraoDoLote();
            MenuItem miPrn = miP;
            // Errors while choosing the default are swallowed without a warning. Preset items
            // below show one instead.
            miPrn.Click += delegate
            {
                try
                {
                    _EscolherPadrao(id);
                }
                catch
                {
                }
            };
            cm.Items.Add(miPrn);
            foreach (string n in ListarPresets())
            {
                string nn = n;
                MenuItem miN = new MenuItem();
                miN.Header = nn;
                miN.IsCheckable = true;
                miN.IsChecked = final == nn;
                miN.ToolTip = "Preset gravado";
                MenuItem mi = miN;
                mi.Click += delegate
                {
                    try
                    {
                        _EscolherPreset(id, nn);
                    }
                    catch (Exception ex)
                    {
                        _AvisoPreset("Não foi possível ler o preset", ex);
                    }
                };
                cm.Items.Add(mi);
            }
            HashSet<string> jaNoMenu = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With no view in the panel (negative id) there is no current layout to compare
            // against.
            LayoutDaVista layAtual = id >= 0L ? _Plano.De(id).Layout : null;
            IList<LayoutDaVista> doFundo;
            try
            {
                // If listing the source fails, the menu still shows presets and imported layouts.
                doFundo = _Fonte.Listar();
            }
            catch
            {
                doFundo = new List<LayoutDaVista>();
            }
            foreach (LayoutDaVista lay in doFundo.Concat(_Importados))
            {
                if (lay == null) continue;
                // Duplicate ids are skipped, ignoring case. Source layouts come first in the
                // concatenation, so they win over an imported layout with the same id.
                if (!jaNoMenu.Add(lay.Id)) continue;
                MenuItem itemLay = _ItemLayout(id, lay, layAtual);
                // Choosing a layout drops the view's preset name and custom flag, then repaints
                // the selector.
                itemLay.Click += delegate
                {
                    _PresetDaVista.Remove(id);
                    _Personalizadas.Remove(id);
                    _PintarSeletorPreset();
                };
                cm.Items.Add(itemLay);
            }
            cm.Items.Add(new Separator());
            MenuItem miGravar = new MenuItem();
            miGravar.Header = "Gravar como preset…";
            miGravar.ToolTip = "Grava os ligados e as densidades deste painel com um nome.";
            MenuItem itemGravar = miGravar;
            itemGravar.Click += delegate { _OnGravarPreset(); };
            cm.Items.Add(itemGravar);
            // Rename is only enabled when the current label is one of the saved preset names. The
            // default label and the custom label do not qualify.
            string presetAtual = ListarPresets().Contains(final) ? final : null;
            MenuItem miRen = new MenuItem();
            miRen.Header = presetAtual != null ? "Renomear “" + presetAtual + "”…" : "Renomear…";
            miRen.IsEnabled = presetAtual != null;
            MenuItem itemRenomear = miRen;
            itemRenomear.Click += delegate { _OnRenomearPreset(presetAtual); };
            cm.Items.Add(itemRenomear);
            // A layout is offered for removal only when no preset is current and the view's layout
            // appears in the source list. A layout found only in _Importados does not qualify
            // here.
            LayoutDaVista importadoAtual = presetAtual == null && layAtual != null
                && doFundo.Any(delegate(LayoutDaVista x) { return x != null && x.Id == layAtual.Id; })
                ? layAtual : null;
            // The remove target is the preset if one is current, otherwise the layout. The item is
            // disabled when neither exists.
            string quemRemover = presetAtual != null ? presetAtual : (importadoAtual != null ? importadoAtual.Nome : null);
            MenuItem miRm = new MenuItem();
            miRm.Header = quemRemover != null ? "Remover “" + quemRemover + "”" : "Remover";
            miRm.IsEnabled = quemRemover != null;
            MenuItem itemRem = miRm;
            itemRem.Click += delegate
            {
                // presetAtual and importadoAtual are never both set, so exactly one branch
                // applies.
                if (presetAtual != null) _OnRemoverPreset(presetAtual);
                else _OnRemoverImportado(importadoAtual);
            };
            cm.Items.Add(itemRem);
            cm.Items.Add(new Separator());
            MenuItem miImp = new MenuItem();
            miImp.Header = "Importar outro…";
            miImp.ToolTip = "Arquivo .artemis / .zip / .cfg - fica salvo nesta lista.";
            MenuItem itemImp = miImp;
            itemImp.Click += delegate
            {
                _OnImportarOutroParaVista(id);
                _PintarSeletorPreset();
            };
            cm.Items.Add(itemImp);
            return cm;
        }

        /// <summary>
        /// Returns the view to the batch default. It clears the preset name, the custom flag, the
        /// layout and the plan's types for the view, then reloads the panel. A negative id means no
        /// view and does nothing.
        /// </summary>
        private void _EscolherPadrao(long id)
        {
            if (id < 0L) return;
            _PresetDaVista.Remove(id);
            _Personalizadas.Remove(id);
            _DefinirLayoutDaVista(id, null);
            // Whether the view had an override is read before DefinirTipos clears it. This lets
            // _AtualizarMarcaDaLinha compare the old state with the new one.
            bool hadOverride = _Plano.Alterada(id);
            _Plano.DefinirTipos(id, null);
            _AtualizarMarcaDaLinha(id, hadOverride);
            _CarregarAjustesDaVista(id);
        }

        internal void _EscolherPreset(long id, string nome)
        {
            if (id < 0L) return;
            // The preset is read before any state changes, so a read failure leaves the view
            // untouched. The caller's handler then shows the warning.
            TiposDaVista preset = LerPreset(nome);
            _LerPreferencias();
            _ajEdicao = new TiposDaVista();
            // Every known tag type gets a value. Values missing from the preset fall back to
            // preferences, and preset entries for unknown ids are ignored. Example: a preset with
            // only Ligado for a type takes that type's density from _prefDensidade.
            foreach (TipoDeTagDV tt in TiposDeTagDV.Todos)
            {
                bool l; _ajEdicao.Ligado[tt.Id] = preset.Ligado.TryGetValue(tt.Id, out l) ? l : _prefLigado[tt.Id];
                int d; _ajEdicao.Densidade[tt.Id] = preset.Densidade.TryGetValue(tt.Id, out d) ? d : _prefDensidade[tt.Id];
            }
            TiposDaVista pinta = _Plano.De(id).Tipos;
            // Sub-areas and dimension settings come from the view's current plan types, not from
            // the preset. The preset only carries on/off and density.
            if (pinta != null) _ajEdicao.SubAreas = pinta.SubAreas.Copia();
            _ajEdicao.Cotas = _CotasEmEdicao(pinta != null ? pinta.Cotas : null);
            _DefinirLayoutDaVista(id, null);
            bool hadOverride = _Plano.Alterada(id);
            // The plan stores only what differs from preferences, so a preset equal to preferences
            // leaves no override.
            _Plano.DefinirTipos(id, _DiferencaDasPreferencias());
            _AtualizarMarcaDaLinha(id, hadOverride);
            _Personalizadas.Remove(id);
            _PresetDaVista[id] = nome;
            _CarregarAjustesDaVista(id);
        }

        private void _OnGravarPreset()
        {
            // There is nothing to save until edit settings have been loaded.
            if (_ajEdicao == null) return;
            string sugerido = _RotuloPresetAtual();
            // The custom label and the default label are not preset names, so they are not
            // suggested.
            if (sugerido == ROTULO_PERSONALIZADO || sugerido == _RotuloPadraoDoLote()) sugerido = "";
            string nome = _NomeValido(DialogHelper.PedirTexto("Gravar preset", "Nome do preset", sugerido, _DonoAviso()));
            // A null name from _NomeValido ends the command without saving.
            if (nome == null) return;
            try
            {
                // Overwriting an existing preset file needs confirmation. Cancelling leaves both
                // the file and the view unchanged.
                if (File.Exists(_ArqPreset(nome)))
                {
                    if (!DialogoAviso.Confirmar(_DonoAviso(), "Já existe um preset com esse nome. Substituir pelo que está no painel?", "Substituir preset", "Substituir", "Cancelar")) return;
                }
                GravarPreset(nome, _ajEdicao);
                // When a view is in the panel, it becomes tied to the preset just saved. Its plan
                // types are rewritten as the difference from preferences.
                if (_vistaPainelId >= 0L)
                {
                    bool hadOverride = _Plano.Alterada(_vistaPainelId);
                    _Plano.DefinirTipos(_vistaPainelId, _DiferencaDasPreferencias());
                    _AtualizarMarcaDaLinha(_vistaPainelId, hadOverride);
                    _Personalizadas.Remove(_vistaPainelId);
                    _PresetDaVista[_vistaPainelId] = nome;
                }
                _PintarSeletorPreset();
            }
            catch (Exception ex)
            {
                _AvisoPreset("Não foi possível gravar o preset", ex);
            }
        }

        private void _OnRenomearPreset(string atual)
        {
            if (atual == null) return;
            string nome = _NomeValido(DialogHelper.PedirTexto("Renomear preset", "Novo nome", atual, _DonoAviso()));
            // Renaming to the same name is a no-op.
            if (nome == null || nome == atual) return;
            try
            {
                // The target name must be free. The move is not attempted over an existing file.
                if (File.Exists(_ArqPreset(nome)))
                {
                    DialogoAviso.Alerta(_DonoAviso(), "Escolha outro nome.", "Já existe um preset chamado “" + nome + "”");
                    return;
                }
                File.Move(_ArqPreset(atual), _ArqPreset(nome));
                // ToList takes a snapshot of the matching view ids so the loop does not enumerate
                // the dictionary while writing to it. Every view using the old name is pointed at
                // the new one.
                foreach (long id in _PresetDaVista.Where(delegate(KeyValuePair<long, string> kv) { return kv.Value == atual; }).Select(delegate(KeyValuePair<long, string> kv) { return kv.Key; }).ToList())
                    _PresetDaVista[id] = nome;
                _PintarSeletorPreset();
            }
            catch (Exception ex)
            {
                _AvisoPreset("Não foi possível renomear o preset", ex);
            }
        }

        private void _OnRemoverPreset(string nome)
        {
            if (nome == null) return;
            // Views that use the preset keep their settings. They only lose the preset name.
            if (!DialogoAviso.Confirmar(_DonoAviso(), "O preset sai da lista. As vistas que já o usam continuam com os mesmos ajustes.", "Remover “" + nome + "”?", "Remover", "Cancelar")) return;
            try
            {
                // The file is moved, not deleted, into a _removidos subfolder of the presets
                // folder. That subfolder is created on demand.
                string lixo = Path.Combine(PastaPresets, "_removidos");
                Directory.CreateDirectory(lixo);
                // A local-time stamp keeps repeated removals of the same name from colliding: Base
                // becomes Base_yyyyMMdd_HHmmss.preset.
                string destino = Path.Combine(
                    lixo,
                    nome + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".preset");
                File.Move(_ArqPreset(nome), destino);
                foreach (long id in _PresetDaVista.Where(delegate(KeyValuePair<long, string> kv) { return kv.Value == nome; }).Select(delegate(KeyValuePair<long, string> kv) { return kv.Key; }).ToList())
                {
                    _PresetDaVista.Remove(id);
                    // Views that pointed at the removed preset are now flagged as custom.
                    _Personalizadas.Add(id);
                }
                _PintarSeletorPreset();
            }
            catch (Exception ex)
            {
                _AvisoPreset("Não foi possível remover o preset", ex);
            }
        }

        /// <summary>
        /// Removes an imported layout from the library and from the menu list, then returns the
        /// current panel view to the batch default.
        /// </summary>
        private void _OnRemoverImportado(LayoutDaVista l)
        {
            if (l == null) return;
            if (!DialogoAviso.Confirmar(_DonoAviso(), "O arquivo sai da lista (vai para a pasta _removidos, não é apagado).", "Remover “" + l.Nome + "”?", "Remover", "Cancelar")) return;
            try
            {
                foreach (LayoutImportado li in BibliotecaLayouts.Listar())
                {
                    if (li == null) continue;
                    // Library entries are matched by full path, ignoring case. Only the first
                    // match is removed.
                    if (string.Equals(Path.GetFullPath(li.CaminhoArquivo), Path.GetFullPath(l.Arquivo), StringComparison.OrdinalIgnoreCase))
                    {
                        BibliotecaLayouts.Remover(li);
                        break;
                    }
                }
                // _Importados is matched by layout id rather than by path.
                _Importados.RemoveAll(delegate(LayoutDaVista x) { return x != null && x.Id == l.Id; });
                _EscolherPadrao(_vistaPainelId);
            }
            catch (Exception ex)
            {
                _AvisoPreset("Não foi possível remover o arquivo da lista", ex);
            }
        }

        /// <summary>
        /// Shows a retry warning with the exception message as details. Errors from the dialog
        /// itself are swallowed so they cannot escape a click handler.
        /// </summary>
        private void _AvisoPreset(string titulo, Exception ex)
        {
            try
            {
                DialogoAviso.Alerta(_DonoAviso(), "Tente de novo.", titulo, new OpcoesAviso { Detalhes = ex.Message });
            }
            catch
            {
            }
        }

        private void _LimparCabecalhosPrancha()
        {
            if (_cabecalhosPrancha != null) _cabecalhosPrancha.Clear();
        }

        private bool _EhCabecalhoPrancha(ListBoxItem lbi)
        {
            // With no headers registered, no list item is a sheet header.
            if (lbi == null || _cabecalhosPrancha == null || _cabecalhosPrancha.Count == 0) return false;
            foreach (_CabecalhoPrancha c in _cabecalhosPrancha.Values)
                if (c != null && c.Item == lbi) return true;
            return false;
        }

        private void _RegistrarCabecalhoPrancha(long id, ListBoxItem item, CheckBox check, List<View> grupo, string rotulo)
        {
            // The dictionary is created on first registration. Registering the same sheet id again
            // replaces the earlier header.
            if (_cabecalhosPrancha == null) _cabecalhosPrancha = new Dictionary<long, _CabecalhoPrancha>();
            // A null group becomes empty and a null label becomes "", so later code can use Count
            // and the label without checks.
            _cabecalhosPrancha[id] = new _CabecalhoPrancha { Item = item, Check = check, Grupo = grupo ?? new List<View>(), Rotulo = rotulo ?? "" };
        }

        // estado atual das marcações dos itens de lista ainda visíveis
        private Dictionary<long, bool> _MarcasAtuais()
        {
            Dictionary<long, bool> marcas = new Dictionary<long, bool>();
            // Stored states come first, and states read from visible items override them. Example:
            // id 5 stored as false but visible as true ends up true.
            if (_checkStates != null) foreach (KeyValuePair<long, bool> kv in _checkStates) marcas[kv.Key] = kv.Value;
            try
            {
                // If reading visible states fails, the stored states are returned as they are.
                Dictionary<long, bool> visiveis = _EstadosVisiveis();
                if (visiveis != null) foreach (KeyValuePair<long, bool> kv in visiveis) marcas[kv.Key] = kv.Value;
            }
            catch
            {
            }
            return marcas;
        }

        /// <summary>
        /// Counts group views whose id maps to true. Null views, views whose id cannot be read, and
        /// ids with no entry are not counted.
        /// </summary>
        private static int _ContarMarcadasDoGrupo(List<View> grupo, Dictionary<long, bool> marcas)
        {
            if (grupo == null || marcas == null) return 0;
            int n = 0;
            foreach (View v in grupo)
            {
                if (v == null) continue;
                long id;
                try { id = v.Id.ValorId(); } catch { continue; }
                bool m;
                if (marcas.TryGetValue(id, out m) && m) n++;
            }
            return n;
        }

        // mantém o check de cada prancha com cabeçalho registrado marcado/desmarcado conforme as
        // vistas do grupo; e atualiza o painel de preview quando o que ele mostra muda.
        private void _AtualizarMarcasDasPranchas()
        {
            if (_cabecalhosPrancha == null || _cabecalhosPrancha.Count == 0) return;
            Dictionary<long, bool> marcas;
            // If the marks cannot be gathered, no check box is changed.
            try { marcas = _MarcasAtuais(); } catch { return; }
            foreach (KeyValuePair<long, _CabecalhoPrancha> kv in _cabecalhosPrancha)
            {
                _CabecalhoPrancha c = kv.Value;
                if (c == null || c.Check == null) continue;
                int n = c.Grupo != null ? c.Grupo.Count : 0;
                // A header is checked only when every view of its group is marked, and an empty
                // group is never checked. Example: 3 views with 2 marked gives unchecked.
                bool marcado = n > 0 && _ContarMarcadasDoGrupo(c.Grupo, marcas) >= n;
                // The check box is written only when its value differs.
                if (c.Check.IsChecked.GetValueOrDefault() != marcado) c.Check.IsChecked = marcado;
            }
            if (_pranchaPreviewId.HasValue)
            {
                _CabecalhoPrancha pc;
                if (_cabecalhosPrancha.TryGetValue(_pranchaPreviewId.Value, out pc) && pc != null)
                {
                    // The preview is rebuilt only when the view count or the marked count changed,
                    // judged by comparing signatures.
                    int n = pc.Grupo.Count;
                    int nM = _ContarMarcadasDoGrupo(pc.Grupo, marcas);
                    if (_AssinaturaPrancha(_pranchaPreviewId.Value, n, nM) != _assinaturaPreviewPrancha)
                        _MostrarPreviewPrancha(_pranchaPreviewId.Value, pc.Rotulo, pc.Grupo);
                }
            }
        }

        /// <summary>
        /// Example: sheet 42 with 3 views and 1 marked gives "42:3:1".
        /// </summary>
        private static string _AssinaturaPrancha(long id, int nVistas, int nMarcadas)
        {
            return id + ":" + nVistas + ":" + nMarcadas;
        }

        // volta a selecionar o cabeçalho da prancha em preview; se ele sumiu, limpa o preview
        private void _ReselecionarPranchaDoPreview()
        {
            // Nothing is done when there is no sheet in preview or no list.
            if (!_pranchaPreviewId.HasValue || _lstVistas == null) return;
            _CabecalhoPrancha c = null;
            // If the previewed header is no longer registered, or has no item, the preview id and
            // signature are cleared and the preview emptied.
            if (_cabecalhosPrancha == null || !_cabecalhosPrancha.TryGetValue(_pranchaPreviewId.Value, out c) || c == null || c.Item == null)
            {
                _pranchaPreviewId = null;
                _assinaturaPreviewPrancha = null;
                try { _PreviewVazio(); } catch { }
                return;
            }
            ListBoxItem alvo = c.Item;
            try
            {
                // Selection is queued on the dispatcher rather than set now. When it runs, it
                // checks again that a preview is still active and that the item is still in the
                // list.
                alvo.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                {
                    try
                    {
                        if (_pranchaPreviewId.HasValue && _lstVistas != null && _lstVistas.Items.Contains(alvo) && !alvo.IsSelected)
                            alvo.IsSelected = true;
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
        /// Fills the preview for one sheet group, where id -1 stands for views outside any sheet.
        /// The stored preview id and signature are what _AtualizarMarcasDasPranchas compares
        /// against later.
        /// </summary>
        private void _MostrarPreviewPrancha(long id, string rotulo, List<View> grupo)
        {
            if (_lblPreviewNome == null || _previewArea == null) return;
            grupo = grupo ?? new List<View>();
            bool foraDePrancha = id == -1L;
            // The old content is cleared before the new preview is built.
            try { _PreviewVazio(); } catch { }
            _pranchaPreviewId = id;
            _lblPreviewNome.Text = foraDePrancha ? "Fora de prancha" : rotulo ?? "";
            int nVistas = grupo.Count;
            int nMarcadas = 0;
            try { nMarcadas = _ContarMarcadasDoGrupo(grupo, _MarcasAtuais()); } catch { }
            _assinaturaPreviewPrancha = _AssinaturaPrancha(id, nVistas, nMarcadas);
            _PranchaInfo info = null;
            if (!foraDePrancha)
                try { info = _pranchas != null ? _pranchas.FirstOrDefault(delegate(_PranchaInfo p) { return p != null && p.Id == id; }) : null; } catch { }
            // quantas vistas dela os filtros estão escondendo - vira a dica do cabeçalho do painel
            int escondidas = 0;
            try
            {
                // Hidden equals available minus listed, clamped at zero. Example: 8 available on
                // the sheet and 5 listed gives 3 hidden.
                int total = foraDePrancha ? _ContarForaDePrancha() : (info != null ? _ContarDisponiveisNaPrancha(info) : nVistas);
                escondidas = Math.Max(0, total - nVistas);
            }
            catch
            {
            }
            bool multiselecao = false;
            // With more than one item selected, the thumbnail is skipped.
            try { multiselecao = _lstVistas != null && _lstVistas.SelectedItems.Count > 1; } catch { }
            BitmapSource miniatura = null;
            // Thumbnail export shows a wait cursor. The previous cursor is restored in finally
            // even if the export fails, and a failed export leaves no thumbnail.
            if (!foraDePrancha && !multiselecao && info != null && info.Folha != null)
            {
                Cursor cursorAnterior = Mouse.OverrideCursor;
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    miniatura = _ExportarMiniatura(info.Folha, PIXELS_FOLHA);
                }
                catch
                {
                    miniatura = null;
                }
                finally
                {
                    Mouse.OverrideCursor = cursorAnterior;
                }
            }
            // The button's toggle acts on this group.
            List<View> grupoDoBotao = grupo;
            try
            {
                _previewArea.Child = _MontarConteudoPreviewPrancha(
                    miniatura, foraDePrancha, nVistas, nMarcadas, escondidas,
                    delegate { _AlternarMarcacaoDoGrupo(grupoDoBotao); });
            }
            catch
            {
                // If building the preview fails, a centered error text takes its place.
                _previewArea.Child = new TextBlock
                {
                    Text = "Não foi possível mostrar a prancha.",
                    FontSize = 12,
                    Foreground = ArtemisTheme.StatusErroTextoBrush,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
            }
        }

        /// <summary>
        /// Marks every view in the group, or unmarks them all if all are already marked. An empty
        /// group does nothing.
        /// </summary>
        private void _AlternarMarcacaoDoGrupo(List<View> grupo)
        {
            if (grupo == null || grupo.Count == 0) return;
            long agora = DateTime.UtcNow.Ticks;
            // A click within the double-click window of the previous one is ignored. Example: with
            // a 500 ms window, a second click after 300 ms is dropped. The non-negative check
            // stops a clock that moved backwards from blocking clicks.
            if (_ultimoCliquePranchaTicks > 0L
                && agora - _ultimoCliquePranchaTicks >= 0L
                && agora - _ultimoCliquePranchaTicks < _JanelaDuploCliqueMs() * TimeSpan.TicksPerMillisecond)
                return;
            _ultimoCliquePranchaTicks = agora;
            bool todasMarcadas = _ContarMarcadasDoGrupo(grupo, _MarcasAtuais()) >= grupo.Count;
            _AplicarMarcacao(grupo, !todasMarcadas);
        }

        // ─── texto do botão de marcar a prancha + contagem mostrada no preview ───

        // Janela de duplo-clique do Windows (entre 200 e 900), em ms; um novo clique no botão
        // de prancha dentro dela é ignorado.
        internal static int _JanelaDuploCliqueMs()
        {
            // Example: a system value of 1000 becomes 900, and 100 becomes 200. If the system
            // value cannot be read, 500 is used.
            try { return Math.Max(200, Math.Min(900, System.Windows.Forms.SystemInformation.DoubleClickTime)); }
            catch { return 500; }
        }

        /// <summary>
        /// Labels the sheet button. For example, (1,1) gives "Desmarcar a vista", (3,1) gives
        /// "Marcar as 3 vistas para detalhar" and (3,3) gives "Desmarcar as 3 vistas". With zero
        /// views it reads as "Marcar as 0 vistas para detalhar".
        /// </summary>
        internal static string _RotuloBotaoPrancha(int nVistas, int nMarcadas)
        {
            bool todas = nVistas > 0 && nMarcadas >= nVistas;
            if (nVistas == 1) return todas ? "Desmarcar a vista" : "Marcar a vista para detalhar";
            return (todas ? "Desmarcar as " : "Marcar as ") + nVistas + " vistas" + (todas ? "" : " para detalhar");
        }

        // contagem das vistas da prancha na lista + quantas estão marcadas
        internal static string _TextoContagemPrancha(int nVistas, int nMarcadas)
        {
            // Example: (4,2) gives "4 vistas na lista · 2 marcadas", and (4,4) gives "4 vistas na
            // lista · todas marcadas".
            string seg1 = nVistas == 1 ? "1 vista na lista" : nVistas + " vistas na lista";
            string seg2;
            if (nMarcadas <= 0) seg2 = nVistas == 1 ? "não marcada" : "nenhuma marcada";
            else if (nMarcadas >= nVistas) seg2 = nVistas == 1 ? "marcada" : "todas marcadas";
            else seg2 = (nMarcadas == 1 ? "1 marcada" : nMarcadas + " marcadas");
            return seg1 + " · " + seg2;
        }

        // dica do cabeçalho do painel: quantas vistas da prancha os filtros estão escondendo
        internal static string _TextoFiltroPrancha(int escondidas, bool foraDePrancha)
        {
            // With no hidden views the hint is an empty string.
            if (escondidas <= 0) return "";
            string onde = foraDePrancha ? "fora de prancha" : "desta prancha";
            return escondidas == 1
                ? "1 vista " + onde + " está escondida pelos filtros"
                : escondidas + " vistas " + onde + " estão escondidas pelos filtros";
        }

    }
}
