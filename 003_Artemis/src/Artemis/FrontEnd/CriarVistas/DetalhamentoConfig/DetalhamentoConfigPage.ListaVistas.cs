/*
 * Fills and maintains the view index of the detailing configuration page. _PopularListaVistas
 * rebuilds the ListBox on every call: the current view goes on top, the other views are filtered
 * by type, discipline and search text, and they are sorted by hierarchy so that header rows for
 * area, sub and detail can be inserted whenever a value changes. Header rows carry a MarcaGrupo
 * tag and view rows carry the Revit View. Collapse state is kept by key in _gruposRecolhidos and
 * applied again after each rebuild. _SelecionarPrimeiraVista then runs once to restore
 * EstadoInicial or to select the first visible view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CriarVistas;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    public partial class DetalhamentoConfigPage
    {
        #region Métodos existentes

        /// <summary>
        /// Every call rebuilds the whole list, so row state that must survive a rebuild has to live
        /// outside the items. Checked rows come back from _checkStates, collapsed groups from
        /// _gruposRecolhidos, and struck-out rows from _RiscadasAgora.
        /// </summary>
        private void _PopularListaVistas()
        {
            // The page can call this before the ListBox exists; in that case there is nothing to
            // fill.
            if (_lstVistas == null) return;

            // Itens de mae transicionais (so carregaram os dependentes, por exemplo): saem agora para o indice
            // antigo nao assombrar a lista.
            _LimparMaesVaziasAuto();
            // Clearing drops every row, together with its handlers and selection, so
            // _FiltrarVistas saves the check states before it calls this method.
            _lstVistas.Items.Clear();

            // Read once per rebuild and only checked for rows that have a status column
            // (_largStatus > 0).
            var selecionadasRiscadas = _RiscadasAgora();
            // A missing search box or whitespace-only text both count as no search.
            string busca = _txtBusca != null ? _txtBusca.Text.Trim() : "";
            bool temBusca = !string.IsNullOrEmpty(busca);

            // Coleta ViewTypes marcados
            var tiposSelecionados = new HashSet<Autodesk.Revit.DB.ViewType>();
            foreach (var kvp in _filtrosTipo)
                if (kvp.Value.IsChecked == true)
                    tiposSelecionados.Add(kvp.Key);

            // The type filter is active whenever type checkboxes exist. If none of them is
            // checked, tiposSelecionados is empty and every view, including the current one, is
            // filtered out.
            bool temFiltroTipo = _filtrosTipo.Count > 0;
            bool temFiltroDisc = _filtrosDisciplina.Count > 0;

            // Vista atual no topo — NÃO está em _vistasDisponiveis.
            if (_vistaAtual != null)
            {
                bool passaTipo = !temFiltroTipo || tiposSelecionados.Contains(_vistaAtual.ViewType);
                bool passaDisc = !temFiltroDisc || _PassaFiltroDisciplina(_vistaAtual);
                // The current view also passes the search when the text matches its label, so
                // typing "atual" keeps it on top even if its name has no such text.
                bool passaBusca = !temBusca
                    || _vistaAtual.Name.IndexOf(busca, StringComparison.OrdinalIgnoreCase) >= 0
                    || "Vista atual".IndexOf(busca, StringComparison.OrdinalIgnoreCase) >= 0;
                if (passaTipo && passaDisc && passaBusca)
                {
                    bool escuro = ArtemisTheme.IsEscuro;
                    var linhaAtual = _LinhaVista(_vistaAtual, "Vista atual: " + _vistaAtual.Name, destaque: true);
                    // Copied to a local so the Selected handler keeps this view even if
                    // _vistaAtual is later reassigned.
                    var capturedAtual = _vistaAtual;
                    var itemAtual = new ListBoxItem
                    {
                        Content = linhaAtual,
                        Padding = new Thickness(6, 7, 6, 7),
                        Tag = capturedAtual,
                        Background = escuro
                            ? new SolidColorBrush(Color.FromRgb(26, 34, 72))
                            : new SolidColorBrush(Color.FromRgb(232, 240, 255))
                    };
                    itemAtual.Selected += (s2, e2) => { _MostrarPreviewVista(capturedAtual); };
                    // This row has a View tag but sits above every header, so the collapse passes
                    // never treat it as a child of any group.
                    _lstVistas.Items.Add(itemAtual);
                    // Separador depois da vista atual (um gap visual entre ela e a lista de baixo)
                    _lstVistas.Items.Add(new ListBoxItem
                    {
                        Content = new Border
                        {
                            Height = 1,
                            Background = ArtemisTheme.BordaBrush,
                            Margin = new Thickness(4, 2, 4, 2)
                        },
                        IsEnabled = false,
                        Padding = new Thickness(0),
                    });
                }
            }

            // Ordena por nome com agrupamento: subs no fim de cada grupo.
            var ordenadas = _vistasDisponiveis;
            // Without hierarchy data the list keeps the order of _vistasDisponiveis. With it,
            // views that have no hierarchy entry sort after all grouped views (key 1 against 0),
            // and grouped views sort by Area, Sub, Detalhe and then name.
            if (_hierarquia != null && _hierarquia.Count > 0)
            {
                // Looks up the hierarchy entry by the numeric element id; null means the view
                // belongs to no group.
                Func<Autodesk.Revit.DB.View,HierarquiaVista> H = v =>
                    _hierarquia.TryGetValue(ElementIdCompat.ValorId(v.Id), out var h) ? h : null;
                ordenadas = _vistasDisponiveis.OrderBy(v => H(v) == null ? 1 : 0)
                    .ThenBy(v => H(v)?.Area ?? "")
                    .ThenBy(v => H(v)?.Sub ?? "")
                    .ThenBy(v => H(v)?.Detalhe ?? "")
                    .ThenBy(v => v.Name).ToList();
            }

            // These hold the last header written at each level. A header is emitted only when the
            // value changes from one listed row to the next, which is why the sort above must
            // group equal values together.
            string grupoOuvido = null;
            string subOuvida = null;
            string detOuvido = null;
            // Views are filtered before any header is written, so a group whose views all fail the
            // filters gets no header at all.
            foreach (var v in ordenadas)
            {
                // Pula a vista atual — já foi adicionada no topo.
                if (_vistaAtual != null && v.Id == _vistaAtual.Id) continue;

                if (temFiltroTipo && !tiposSelecionados.Contains(v.ViewType)) continue;
                if (temFiltroDisc && !_PassaFiltroDisciplina(v)) continue;
                if (temBusca && v.Name.IndexOf(busca, StringComparison.OrdinalIgnoreCase) < 0) continue;

                // A mae de dependentes NAO entra na lista: vivia de placeholder e entulho. Quem quiser mexer nela
                // abre pelo Gerenciar > "Editar no Revit...".
                if (_hierarquia != null && _hierarquia.TryGetValue(ElementIdCompat.ValorId(v.Id), out var maeSkip) && maeSkip != null && maeSkip.EhMaeDeDependentes) continue;

                bool isChecked = false;
                var idV = ElementIdCompat.ValorId(v.Id);
                // A view with no saved state starts unchecked.
                if (_checkStates.ContainsKey(idV)) isChecked = _checkStates[idV];

                var capturedView = v;
                int recuo = 0;
                if (_hierarquia != null && _hierarquia.TryGetValue(ElementIdCompat.ValorId(v.Id), out var hOuv) && hOuv != null)
                {
                    // A new area resets sub and detail, so a sub with the same name under the next
                    // area still gets its own header.
                    if (hOuv.Area != grupoOuvido)
                    {
                        grupoOuvido = hOuv.Area;
                        subOuvida = null;
                        detOuvido = null;
                        _lstVistas.Items.Add(_CabecalhoGrupoLista(hOuv.Area, 0, hOuv.Area));
                    }
                    // Null and empty are compared as equal, so consecutive views with no sub do
                    // not emit an empty header.
                    if ((hOuv.Sub ?? "") != (subOuvida ?? ""))
                    {
                        subOuvida = hOuv.Sub;
                        detOuvido = null;
                        // cabeçalho recuado para o subgrupo aparecer DENTRO do grupo (não como se mandasse nele)
                        if (!string.IsNullOrEmpty(hOuv.Sub))
                            _lstVistas.Items.Add(_CabecalhoGrupoLista(hOuv.Sub, 1, hOuv.Area + "|" + hOuv.Sub));
                    }
                    if ((hOuv.Detalhe ?? "") != (detOuvido ?? ""))
                    {
                        detOuvido = hOuv.Detalhe;
                        if (!string.IsNullOrEmpty(hOuv.Detalhe))
                            _lstVistas.Items.Add(_CabecalhoGrupoLista(hOuv.Detalhe, 2, hOuv.Area + "|" + hOuv.Sub + "|" + hOuv.Detalhe));
                    }
                    // recua 16px para cada nivel (grupo>sub>detalhe) a que a vista pertence
                    recuo = string.IsNullOrEmpty(hOuv.Sub) ? 1 : string.IsNullOrEmpty(hOuv.Detalhe) ? 2 : 3;
                }
                // Strike-out only applies when the status column exists, because the checkbox in
                // that column is what un-strikes a row.
                var linha = _LinhaVista(v, v.Name, destaque: false, recuo: recuo, riscada: _largStatus > 0 && selecionadasRiscadas.Contains(idV));
                var item = new ListBoxItem { Content = linha, Padding = new Thickness(6, 5, 6, 5), Tag = capturedView };
                item.Selected += (s2, e2) => { _MostrarPreviewVista(capturedView); };
                if (isChecked) item.IsSelected = true;
                _lstVistas.Items.Add(item);
            }

            // deixa aberto so o necessario: o resto chega recolhido (folhas — cada separador, grupo ou
            // subgrupo, fecha e abre outro)
            _RecolherSoAsFolhas();
        }

        /// <summary>Seleciona a primeira vista da lista pra entregar preview + Gerenciar já populados.
        /// Idempotente — só executa uma vez (flag _primeiraSelecionada).</summary>
        private void _SelecionarPrimeiraVista()
        {
            // The flag is set only once a target row is found, so a call made while the list is
            // still empty can be retried later.
            if (_primeiraSelecionada) return;
            if (_lstVistas == null) return;

            ListBoxItem alvo = null;
            var est = EstadoInicial;
            // Expanding here only changes the MarcaGrupo flag and row visibility. The keys stay in
            // _gruposRecolhidos, so the next rebuild collapses those groups again.
            if (est != null)
            {
                // A tela de config e recriada ao voltar: os grupos voltam TODOS recolhidos, e a vista que o
                // usuario estava editando fica sem aparecer no indice (risco de perda). Abre os recolhidos,
                // refiltra, e seleciona a vista de volta.
                foreach (var o in _lstVistas.Items)
                {
                    var item = o as ListBoxItem;
                    var mg = item?.Tag as MarcaGrupo;
                    if (mg != null && mg.Recolhido) { mg.Recolhido = false; _AplicarRecolhimento(item, mg); }
                }
                alvo = _ItemDaVista(est.VistaId);
                // A missing view is only logged; selection then falls back to the first visible
                // row.
                if (alvo == null) DiagVistas.Log("retomada da Revisar: a vista " + est.VistaId + " nao esta na lista");
            }
            if (alvo == null) alvo = _PrimeiraVistaVisivel();

            // Only the first header is considered. If it is already open the loop stops, otherwise
            // it opens that one header and stops, and the search is run once more.
            if (alvo == null)
            {
                // ainda sem item: abre o primeiro cabecalho pra achar uma vista
                foreach (var o in _lstVistas.Items)
                {
                    var item = o as ListBoxItem;
                    var mg = item?.Tag as MarcaGrupo;
                    if (mg != null)
                    {
                        if (!mg.Recolhido) break;
                        mg.Recolhido = false; _AplicarRecolhimento(item, mg); break;
                    }
                }
                alvo = _PrimeiraVistaVisivel();
            }
            if (alvo == null) return;
            _primeiraSelecionada = true;
            if (est != null)
            {
                // Cleared before the selection is restored, so a later call can never apply the
                // same saved state twice.
                EstadoInicial = null;   // uso unico
                try
                {
                    // as outras vistas estavam marcadas: a lista continua sendo o conjunto a atualizar
                    if (est.SelecionadasIds != null)
                        foreach (var id in est.SelecionadasIds)
                        {
                            if (id == est.VistaId) continue;
                            var it = _ItemDaVista(id);
                            if (it != null) it.IsSelected = true;
                        }
                }
                catch (Exception ex) { DiagVistas.Erro("retomada da Revisar: selecao", ex); }
            }
            // Selecting fires the row's Selected handler, so the preview shows this view. Doing
            // this after the other selections makes it the last preview shown.
            alvo.IsSelected = true;
            // A scroll failure is ignored because the selection has already been applied.
            try { alvo.BringIntoView(); } catch { }
            if (est != null)
            {
                // reproduz o estado de exibicao: os itens so existem apos a varredura/filtro, logo e aqui
                try
                {
                    // Toggles only when the saved state differs from the current one; when both
                    // are already enlarged, it just refreshes the enlarged view.
                    if (est.Ampliado && !_ampliado) _AlternarAmpliado();
                    else if (est.Ampliado) _AtualizarAmpliado();
                }
                catch (Exception ex) { DiagVistas.Erro("retomada da Revisar: ampliado", ex); }
            }
        }

        /// <summary>O item da lista de uma vista (pelo id do Revit), ou null se nao esta na lista atual.</summary>
        private ListBoxItem _ItemDaVista(long id)
        {
            // A linear scan that returns the first row whose View has the id. Header and separator
            // rows are skipped because their Tag is not a View. The current-view row is at the
            // top, so it is found first.
            if (_lstVistas == null) return null;
            foreach (var o in _lstVistas.Items)
            {
                var item = o as ListBoxItem;
                var v = item?.Tag as Autodesk.Revit.DB.View;
                if (v != null && ElementIdCompat.ValorId(v.Id) == id) return item;
            }
            return null;
        }

        /// <summary>
        /// Header rows, the separator and collapsed rows are skipped. Callers check _lstVistas for
        /// null before calling this.
        /// </summary>
        private ListBoxItem _PrimeiraVistaVisivel()
        {
            foreach (var o in _lstVistas.Items)
            {
                var item = o as ListBoxItem;
                if (item == null || item.Tag is MarcaGrupo) continue;
                if (!(item.Tag is Autodesk.Revit.DB.View)) continue;
                if (item.Visibility != System.Windows.Visibility.Visible) continue;
                return item;
            }
            return null;
        }

        // Dobradicas entre todas as maes: grupo, subgrupo e detalhe — no fim do indice fica so as
        // folhas (as vistas propriamente ditas) abertas
        private void _RecolherSoAsFolhas()
        {
            // Works on ListBoxItems only; any other kind of entry in Items is ignored by both
            // passes.
            if (_lstVistas == null) return;
            var itens = new List<ListBoxItem>();
            foreach (var o in _lstVistas.Items) { var it = o as ListBoxItem; if (it != null) itens.Add(it); }
            if (itens.Count == 0) return;
            var temFilhos = new HashSet<ListBoxItem>();
            ListBoxItem ultimoCab = null;
            // A header counts as having children only when grouped view rows follow it directly.
            // For the sequence area header, sub header, view, only the sub header is added,
            // because the area header is followed by another header.
            foreach (var it in itens)
            {
                if (it.Tag is MarcaGrupo) ultimoCab = it;
                else if (_SemGrupo(it)) ultimoCab = null;
                else if (ultimoCab != null) temFilhos.Add(ultimoCab);
            }
            // semeia com o ultimo estado so na primeira vez (depois trocar escala etc. repopula
            // tudo e nao pode reabrir o que esta fechado): grupo grande e pra ficar fechado mesmo
            if (!_estadoGruposSemeado)
            {
                foreach (var it in temFilhos)
                {
                    var m = it.Tag as MarcaGrupo;
                    if (m != null && m.Chave != null) _gruposRecolhidos.Add(m.Chave);
                }
                _estadoGruposSemeado = true;
            }
            // Starts from all rows visible, so a row hidden by an earlier rebuild never stays
            // hidden by mistake.
            foreach (var it in itens) it.Visibility = System.Windows.Visibility.Visible;   // zera so dobradicas de execucoes anteriores
            foreach (var it in itens)
            {
                var m = it.Tag as MarcaGrupo;
                if (m == null) continue;
                // A header with a null key is never collapsed.
                m.Recolhido = m.Chave != null && _gruposRecolhidos.Contains(m.Chave);
                _GirarChevron(it, m.Recolhido ? -90 : 0);
            }
            // Each grouped view row belongs to the nearest header above it, whatever its level, so
            // only that header's state decides its visibility; ungrouped rows belong to none.
            ListBoxItem dono = null;
            foreach (var it in itens)
            {
                // Collapsing a header hides only the rows directly under it. Sub and detail
                // headers below it stay visible, because each of them becomes the owner of the
                // rows that follow it.
                if (it.Tag is MarcaGrupo) dono = it;
                else if (_SemGrupo(it)) dono = null;
                else
                {
                    var mgr = dono?.Tag as MarcaGrupo;
                    if (mgr != null && mgr.Recolhido) it.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// True only for view rows that have no hierarchy entry. Headers and the separator give
        /// false. These rows end a header's range in both collapse passes.
        /// </summary>
        private bool _SemGrupo(ListBoxItem item)
        {
            var v = item.Tag as Autodesk.Revit.DB.View;
            return v != null && !(_hierarquia != null && _hierarquia.TryGetValue(ElementIdCompat.ValorId(v.Id), out var h) && h != null);
        }

        /// <summary>
        /// Relies on the layout built by _CabecalhoGrupoLista, where the chevron Path is the first
        /// child and carries a RotateTransform. -90 shows collapsed and 0 shows open.
        /// </summary>
        private static void _GirarChevron(ListBoxItem cabecalho, double angulo)
        {
            var sp = cabecalho.Content as StackPanel;
            if (sp == null || sp.Children.Count == 0) return;
            var chv = sp.Children[0] as System.Windows.Shapes.Path;
            var rt = chv?.RenderTransform as RotateTransform;
            if (rt != null) rt.Angle = angulo;   // aceso na troca de estado, sem animacao
        }

        /// <summary>
        /// The check states are saved first because the rebuild clears every row and its selection.
        /// </summary>
        private void _FiltrarVistas()
        {
            _SalvarCheckStates();
            _PopularListaVistas();
        }

        /// <summary>
        /// Maps Revit view types to icons; the plan types share one icon, and any type not listed
        /// here gets the generic one.
        /// </summary>
        private string _GetIcone(Autodesk.Revit.DB.ViewType vt)
        {
            if (vt == Autodesk.Revit.DB.ViewType.FloorPlan) return "📋";
            if (vt == Autodesk.Revit.DB.ViewType.CeilingPlan) return "📋";
            if (vt == Autodesk.Revit.DB.ViewType.Section) return "✂";
            if (vt == Autodesk.Revit.DB.ViewType.ThreeD) return "📦";
            if (vt == Autodesk.Revit.DB.ViewType.Elevation) return "📐";
            if (vt == Autodesk.Revit.DB.ViewType.AreaPlan) return "📊";
            if (vt == Autodesk.Revit.DB.ViewType.Detail) return "🔍";
            if (vt == Autodesk.Revit.DB.ViewType.EngineeringPlan) return "📋";
            return "📄";
        }

        /// <summary>
        /// chave is the key under which the header's state is stored in _gruposRecolhidos. The
        /// Recolhido value read here is set again by _RecolherSoAsFolhas after the list is built.
        /// </summary>
        private ListBoxItem _CabecalhoGrupoLista(string texto, int nivel, string chave)
        {
            // nivel 0 = grupo, 1 = subgrupo (recuado), 2 = detalhe (mais recuado ainda)
            var marca = new MarcaGrupo { Nivel = nivel, Chave = chave, Recolhido = _gruposRecolhidos.Contains(chave) };
            // chevron (baliza fechada, aponta para baixo) + balizinha de pasta
            var chevron = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 4,6 L 7,9.5 L 10,6"),
                Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 116, 140)),
                StrokeThickness = 1.4, Fill = System.Windows.Media.Brushes.Transparent,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,   // pico do V arredondado
                Stretch = System.Windows.Media.Stretch.None,
                Width = 14, Height = 14, Margin = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(0)
            };
            // The left margin clears the status column and indents 16 per level. For example, with
            // _largStatus 24 and nivel 2 it is 24 + 32 = 56. Top-level headers get extra space
            // above them.
            var sp = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(_largStatus + nivel * 16, nivel == 0 ? 8 : 4, 0, 2)
            };
            sp.Children.Add(chevron);
            sp.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 2,12.5 L 2,4 L 6,4 L 7.5,5.8 L 13,5.8 L 13,12.5 Z"),
                Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 116, 140)),
                StrokeThickness = 1.2, Fill = System.Windows.Media.Brushes.Transparent,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Stretch = System.Windows.Media.Stretch.None,
                Width = 15, Height = 15, Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            sp.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = nivel == 0 ? 11.5 : 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 43, 87)),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Not focusable, and tagged with the MarcaGrupo so that every scan can tell headers
            // apart from view rows.
            var item = new ListBoxItem
            {
                Content = sp, Focusable = false, Cursor = Cursors.Hand,
                Padding = new Thickness(6, 2, 6, 2),
                Tag = marca
            };
            // The click is marked handled in the preview phase so the ListBox never selects the
            // header. The toggle is also written to _gruposRecolhidos so it survives the next
            // rebuild.
            item.PreviewMouseLeftButtonDown += (s2, e2) =>
            {
                // sem bolinha: todo o cabeçalho é o botão
                e2.Handled = true;
                marca.Recolhido = !marca.Recolhido;
                if (marca.Recolhido) _gruposRecolhidos.Add(marca.Chave); else _gruposRecolhidos.Remove(marca.Chave);
                // chevron aceso de imediato (sem animar); filhos recolhem/abrem na hora
                ((RotateTransform)chevron.RenderTransform).Angle = marca.Recolhido ? -90 : 0;
                _AplicarRecolhimento(item, marca);
            };
            return item;
        }

        /// <summary>Mostra/oculta os filhos do cabeçalho: as linhas seguintes até o próximo cabeçalho ou vista sem grupo.</summary>
        private void _AplicarRecolhimento(ListBoxItem cabecalho, MarcaGrupo marca)
        {
            // Walks forward from the header and stops at the next header of any level or at an
            // ungrouped view. Nested headers and their rows are therefore left untouched, and the
            // range relies on the order produced by _PopularListaVistas.
            int idx = _lstVistas.Items.IndexOf(cabecalho);
            if (idx < 0) return;
            for (int i = idx + 1; i < _lstVistas.Items.Count; i++)
            {
                if (!(_lstVistas.Items[i] is ListBoxItem irmao)) continue;
                if (irmao.Tag is MarcaGrupo) break;   // chegou no próximo cabeçalho
                if (_SemGrupo(irmao)) break;
                irmao.Visibility = marca.Recolhido ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds one view row: type badge, name, discipline seal, scale picker and, when the
        /// status column exists, a keep/delete checkbox.
        /// </summary>
        private Grid _LinhaVista(Autodesk.Revit.DB.View v, string texto, bool destaque, int recuo = 0, bool riscada = false)
        {
            var badge = _MakeTipoBadge(v.ViewType);
            var nome = new TextBlock
            {
                Text = texto,
                FontSize = 12.5,
                FontWeight = destaque ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = destaque
                    ? (ArtemisTheme.IsEscuro
                        ? ArtemisTheme.AccentBrush
                        : new SolidColorBrush(Color.FromRgb(30, 80, 160)))
                    : ArtemisTheme.TextoCorpoBrush
            };
            var disciplina = _MakeSeloDisciplina(v);
            int escFixa = 0;
            // Reading the scale can throw for some views; 0 then means no scale.
            try { escFixa = v.Scale; } catch { }

            var cmbEsc = new ComboBox
            {
                FontSize = 11,
                Height = 24, Width = 88,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = "Escala da vista",
            };
            foreach (var esc in EscalasDisponiveis)
                cmbEsc.Items.Add("1 : " + esc);
            // A positive scale that is not offered is put first in the list. For example, 75 not
            // in EscalasDisponiveis adds "1 : 75" at index 0. A scale of 0 leaves index -1, so
            // nothing is selected.
            int idxEsc = Array.IndexOf(EscalasDisponiveis, escFixa);
            if (idxEsc < 0 && escFixa > 0)
            {
                cmbEsc.Items.Insert(0, "1 : " + escFixa);
                idxEsc = 0;
            }
            cmbEsc.SelectedIndex = idxEsc;
            var vistaDaLinha = v;
            int escInicial = escFixa;
            // The value is parsed after stripping "1 : ". Picking the scale the row was built with
            // does nothing, and changes made while _trocandoEscala is set are ignored.
            cmbEsc.SelectionChanged += (s2, e2) =>
            {
                if (_trocandoEscala) return;
                string val = cmbEsc.SelectedItem as string;
                if (val == null) return;
                int novaEsc;
                if (!int.TryParse(val.Replace("1 : ", "").Trim(), out novaEsc)) return;
                if (novaEsc == escInicial) return;   // repopulação/eco — nada mudou
                _TrocarEscalaDaVista(vistaDaLinha, novaEsc, false);
            };

            // Stays -1 if the id cannot be read, so the status and name badge lookups get -1 for
            // this row.
            long idVistaLinha = -1;
            try { idVistaLinha = ElementIdCompat.ValorId(v.Id); } catch { }
            System.Windows.Controls.CheckBox cb = null;
            // The box starts checked for rows that are kept and unchecked for struck-out rows,
            // matching the tooltip's rule that unchecked views are deleted on completion.
            if (_largStatus > 0)   // coluna de status na largura histórica da coluna da lista
            {
                cb = Artemis.FrontEnd.CriarVistas.Configuracao.ConfiguracaoPage._MakeCheckBox(!riscada);
                cb.Focusable = false;
                cb.ToolTip = "Desmarcada = apagada ao concluir";
                _LigarStatus(cb, idVistaLinha, _MarcarStatus);
            }
            var grid = _MontarLinha(badge, nome, disciplina, cmbEsc, cb, recuo, _largStatus, idVistaLinha);

            // Inserts the name-adjustment badge just before the name inside whichever StackPanel
            // of the grid holds it. If _MontarLinha places the name anywhere else, no badge is
            // added.
            var ajNomeDet = NomeAjustadoCV.DaVista(idVistaLinha);
            if (ajNomeDet != null)
            {
                foreach (var child2 in grid.Children)
                {
                    if (!(child2 is StackPanel sp)) continue;
                    if (nome == null || !sp.Children.Contains(nome)) continue;
                    sp.Children.Insert(sp.Children.IndexOf(nome), NomeAjustadoCV.Selo(ajNomeDet));
                    break;
                }
            }

            // riscado por ultimo
            if (riscada) _AplicarRiscado(grid, true);
            return grid;
        }

        #endregion
    }
}
