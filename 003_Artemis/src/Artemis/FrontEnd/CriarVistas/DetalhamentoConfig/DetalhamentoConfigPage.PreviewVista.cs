/*
 * Builds the preview card for the view selected in the list and manages what happens around it.
 * _MostrarPreviewVista puts together either the embedded compact 3D limits editor, the 2D handles
 * overlay or a plain thumbnail, followed by type, scale, template and a badge for the active view.
 * When the full or compact limits editor applies changes, the affected thumbnail caches in memory
 * and on disk are cleared and the card and the view range are refreshed. The name/title block is
 * kept enabled only while no live group, live mode or limits edit is running, and
 * _GravarNomeTitulo checks the same three conditions. Renaming and deleting views start from the
 * list selection and confirm through DialogHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using CriarVistas;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    public partial class DetalhamentoConfigPage
    {
        /// <summary>
        /// Called when the full limits editor closes; alterou says whether limits were applied, and
        /// afetadas lists the ids of views whose cached thumbnails are now out of date.
        /// </summary>
        private void _SairEditorLimites(bool alterou, IList<long> afetadas)
        {
            // Guarda ANTES de zerar: o ajuste posterior ainda precisa da vista editada.
            var vista3D = _vistaEditor;
            // Both flags must be cleared before _AposAjusteNaVista runs. Otherwise the guard in
            // _MostrarPreviewVista would still see an active edit on vista3D and could ignore the
            // refresh.
            _editando = false;
            _vistaEditor = null;
            // Runs after _editando is cleared, so the name block reads the new state and can be
            // enabled again.
            _SincronizarBlocoNome();   // revisão volta ao normal (editor de limites saiu)
            try
            {
                // Hides the editor and shows the enlarged image again; the preview column becomes
                // usable once more.
                if (_editor != null) _editor.Raiz.Visibility = Visibility.Collapsed;
                _imgAmpliada.Visibility = Visibility.Visible;
                if (_colPreview != null) _colPreview.IsEnabled = true;
                _LogEditor("saiu do editor alterou=" + alterou + " afetadas=" + (afetadas != null ? afetadas.Count : 0));
                // With no change, only the enlarged tile is refreshed. With a change, the card is
                // rebuilt for the edited view when there is one, and otherwise only the enlarged
                // tile is refreshed.
                if (alterou)
                {
                    // As miniaturas dos CARDS estão em cache — sem isto o card segue mostrando
                    // a planta com o corte/escopo antigo.
                    if (afetadas != null)
                        foreach (var vid in afetadas) _InvalidarCacheThumbnailId(vid);
                    // _AposAjusteNaVista also clears the memory caches for vista3D, rebuilds the
                    // card and rereads the view range.
                    if (vista3D != null) _AposAjusteNaVista(vista3D);
                    else _AtualizarAmpliado();
                }
                else _AtualizarAmpliado();
            }
            catch (Exception ex) { _LogEditorErro("_SairEditorLimites", ex); }
        }
        // Diagnóstico do editor embutido — repassa ao log do EditorLimitesVista.
        private static void _LogEditor(string msg)
        {
            // The log delegate may be null; any exception it throws is swallowed so that logging
            // never breaks the UI flow.
            try { var l = EditorLimitesVista.Log; if (l != null) l("[editor] " + msg); } catch { }
        }
        private static void _LogEditorErro(string ctx, Exception ex)
        {
            // Same pattern as _LogEditor, but through the error delegate, which also receives the
            // exception.
            try { var l = EditorLimitesVista.LogErro; if (l != null) l("[editor] " + ctx, ex); } catch { }
        }
        // Invalida a cache de miniatura de UMA vista — memória (_thumbnailCache,
        // _thumbnailCacheHD) e os arquivos "preview_{id}..." da pasta temporária.
        private void _InvalidarCacheThumbnailId(long vid)
        {
            // Both in-memory dictionaries are keyed by the numeric view id; removing a key that is
            // not present is harmless.
            _thumbnailCache.Remove(vid);
            _thumbnailCacheHD.Remove(vid);
            try
            {
                // Thumbnail files are kept in an "ArtemisPreview" folder under the user temp path.
                // If the folder is missing, there is nothing to delete.
                string pasta = Path.Combine(Path.GetTempPath(), "ArtemisPreview");
                if (Directory.Exists(pasta))
                {
                    // Deletes every file whose name starts with "preview_" followed by the id. A
                    // file that is locked or fails to delete is skipped without stopping the loop.
                    foreach (var arq in Directory.GetFiles(pasta, "preview_" + vid + "*"))
                        try { File.Delete(arq); } catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Maps a Revit ViewType to a Portuguese label; any type not listed falls back to the enum
        /// name, so ViewType.Legend gives "Legend".
        /// </summary>
        private static string _RotuloTipoVista(ViewType t)
        {
            if (t == ViewType.FloorPlan) return "Planta Baixa";
            if (t == ViewType.CeilingPlan) return "Planta de Forro";
            if (t == ViewType.Section) return "Corte";
            if (t == ViewType.ThreeD) return "Vista 3D";
            if (t == ViewType.Elevation) return "Elevacao";
            if (t == ViewType.AreaPlan) return "Planta de Area";
            if (t == ViewType.Detail) return "Detalhe";
            if (t == ViewType.EngineeringPlan) return "Planta de Engenharia";
            return t.ToString();
        }
        // Preview é só EXIBIÇÃO — nunca abre a vista no navegador.
        // A vista ativa só muda no double-click / botão / editor.
        private void _MostrarPreviewVista(Autodesk.Revit.DB.View view)
        {
            // A null view leaves the current card unchanged.
            if (view == null) return;
            // Editor de limites 3D aceso: a seleção na planilha NÃO pode trocar a
            // miniatura em edição. Clique numa vista diferente enquanto edita → ignora.
            if (_editando && _vistaEditor != null
                && view.Id != _vistaEditor.Id)
            {
                // Returns before _vistaPreview or the card is touched, so the view being edited
                // stays the one on display.
                _LogEditor("troca de vista ignorada durante a edicao: \"" + view.Name + "\"");
                return;
            }
            // Publica a vista exibida ANTES de montar o card.
            _vistaPreview = view;
            // Fills the name/title block for this view before the card body is built.
            _MostrarNomeTitulo(view);   // nome/título acima do preview
            // Any exception in this block replaces the whole card with the error text in the
            // catch, so a half-built card is never shown.
            try
            {
                // Items are first stacked in sp; at the end the first one is moved into its own
                // grid row.
                var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
                                           VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6) };

                // Miniatura ou ícone de fallback.
                var thumbnail = _ExportarThumbnail(view, false);
                // The exported thumbnail, or null, is kept in _ultimoThumb before
                // _AtualizarAmpliado is called.
                _ultimoThumb = thumbnail;
                _AtualizarAmpliado();        // o tile ampliado acompanha
                // A null thumbnail means the export failed or was not possible, so a large icon
                // text is shown in its place.
                if (thumbnail != null)
                {
                    // MaxWidth/MaxHeight (NÃO Width/Height): preserva proporção da imagem exportada.
                    var img = new System.Windows.Controls.Image
                    {
                        Source = thumbnail,
                        MaxWidth = 270, MaxHeight = 300, Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 4, 0, 8)
                    };
                    // 3D: o editor de limites VIRA o preview.
                    UIElement editor3D = _EditorCompacto3D(view, thumbnail);
                    // For a 3D view with box support, the compact editor takes the place of the
                    // image; the thumbnail goes to it only as a fallback.
                    if (editor3D != null)
                        sp.Children.Add(editor3D);
                    else
                    {
                        // Alças de limite 2D sobre o preview da planta/corte/elevação.
                        UIElement previaElem = img;
                        // For 2D views that accept handles, the image is wrapped in
                        // AjusteVistaOverlay. Each adjustment through the handles then rebuilds
                        // this card through _AposAjusteNaVista.
                        if (_AlcasNoCard(view))
                        {
                            var ov = new AjusteVistaOverlay(img);
                            var vistaDasAlcas = view;
                            ov.Definir(_doc, view, () => _AposAjusteNaVista(vistaDasAlcas));
                            previaElem = ov.Raiz;
                        }
                        var previewBorder = new Border
                        {
                            BorderBrush = new SolidColorBrush(Color.FromRgb(192, 200, 220)),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(3),
                            Background = Brushes.White,
                            Padding = new Thickness(2),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Child = previaElem
                        };
                        sp.Children.Add(previewBorder);
                    }
                }
                else
                {
                    // The fallback glyph comes from _GetIcone for the view type.
                    var iconeTxt = _GetIcone(view.ViewType);
                    sp.Children.Add(new TextBlock
                    {
                        Text = iconeTxt,
                        FontSize = 64,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 10, 0, 8)
                    });
                }

                // Tipo + escala
                var tipoTexto = view.ViewType.ToString();
                // Same mapping as _RotuloTipoVista; types not listed keep the enum name.
                if (view.ViewType == Autodesk.Revit.DB.ViewType.FloorPlan)    tipoTexto = "Planta Baixa";
                else if (view.ViewType == Autodesk.Revit.DB.ViewType.CeilingPlan) tipoTexto = "Planta de Forro";
                else if (view.ViewType == Autodesk.Revit.DB.ViewType.Section) tipoTexto = "Corte";
                else if (view.ViewType == Autodesk.Revit.DB.ViewType.ThreeD) tipoTexto = "Vista 3D";
                else if (view.ViewType == Autodesk.Revit.DB.ViewType.Elevation) tipoTexto = "Elevacao";
                else if (view.ViewType == Autodesk.Revit.DB.ViewType.AreaPlan) tipoTexto = "Planta de Area";
                else if (view.ViewType == Autodesk.Revit.DB.ViewType.Detail) tipoTexto = "Detalhe";
                else if (view.ViewType == Autodesk.Revit.DB.ViewType.EngineeringPlan) tipoTexto = "Planta de Engenharia";
                sp.Children.Add(new TextBlock
                {
                    Text = tipoTexto, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 58, 106)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 2)
                });

                // Scale 100 gives "1:100". If reading Scale throws, the text stays "N/A".
                string escalaTexto = "N/A";
                try { escalaTexto = "1:" + view.Scale.ToString(); } catch { }
                sp.Children.Add(new TextBlock
                {
                    Text = "Escala: " + escalaTexto, FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(107, 120, 136)),
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                // The default label stays when the view has no template (InvalidElementId), when
                // the element is not a View, or when the lookup throws.
                string templateNome = "(sem template)";
                try
                {
                    var tid = view.ViewTemplateId;
                    if (tid != null && tid != ElementId.InvalidElementId)
                    {
                        var tpl = _doc.GetElement(tid) as Autodesk.Revit.DB.View;
                        if (tpl != null) templateNome = tpl.Name;
                    }
                }
                catch { }
                sp.Children.Add(new TextBlock
                {
                    Text = "Template: " + templateNome, FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(107, 120, 136)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });

                // Destaque se é a vista ativa
                if (_vistaAtual != null && view.Id == _vistaAtual.Id)
                {
                    // The badge appears only when this view has the same id as _vistaAtual, the
                    // view active in the model.
                    sp.Children.Add(new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(30, 80, 160)),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(8, 3, 8, 3),
                        Margin = new Thickness(0, 6, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new TextBlock { Text = "⭐ Vista Atual", FontSize = 10,
                            Foreground = Brushes.White, FontWeight = FontWeights.SemiBold }
                    });
                }

                // Grid: o conteúdo ganha o espaço restante e os textos ficam no rodapé.
                var grid = new Grid { Margin = sp.Margin };
                sp.Margin = new Thickness(0);
                // Row 0 (star) takes the leftover height for the thumbnail or editor; row 1 (auto)
                // holds the text footer.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The first child is the image, editor or icon, because it was added before any
                // text. It is taken out of sp and centred in row 0.
                if (sp.Children.Count > 0)
                {
                    var conteudo = sp.Children[0];
                    sp.Children.RemoveAt(0);
                    if (conteudo is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
                    Grid.SetRow(conteudo, 0);
                    grid.Children.Add(conteudo);
                }
                Grid.SetRow(sp, 1);
                grid.Children.Add(sp);
                // The finished grid replaces whatever the card showed before, and then the
                // overrides for this view are refreshed.
                _previewConteudo.Child = grid;
                _AtualizarOverrides(view);
            }
            catch
            {
                // Fallback card shown in red when anything above throws.
                _previewConteudo.Child = new TextBlock
                {
                    Text = "Não foi possivel gerar preview.",
                    FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(200, 60, 60)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
        }
        // Editor de limites COMPACTO (EditorLimitesVista + MotorEditorRevit) dentro do
        // card da miniatura. A miniatura fica como reserva; null quando a vista não suporta.
        private System.Windows.UIElement _EditorCompacto3D(Autodesk.Revit.DB.View view, BitmapImage reserva)
        {
            // Cleared first, so any early return or failure leaves no stale compact editor
            // referenced.
            _editorCompacto = null;
            try
            {
                global::CriarVistas.IMotorEditor motor;
                // With a document, only a View3D whose limits AplicadorLimites supports in Caixa3D
                // mode gets the editor. Any other case returns null, and the caller falls back to
                // the image.
                if (_doc != null)
                {
                    var view3d = view as Autodesk.Revit.DB.View3D;
                    global::CriarVistas.ModoEditor modo;
                    string msg;
                    if (view3d == null || !global::CriarVistas.AplicadorLimites.Suporta(view3d, out modo, out msg)
                        || modo != global::CriarVistas.ModoEditor.Caixa3D) return null;
                    // The engine gets the thumbnail through a lambda as its fallback image, plus
                    // the shared _Cache3D.
                    motor = new global::CriarVistas.MotorEditorRevit(_doc, view3d, () => reserva, _Cache3D);
                }
                else
                {
                    // Without a document, the engine comes from the MotorParaRig factory. It is
                    // used only if the factory exists, returns an engine, and lists Caixa3D among
                    // its modes.
                    if (EditorLimitesVista.MotorParaRig == null) return null;
                    motor = EditorLimitesVista.MotorParaRig();
                    if (motor == null || motor.Modos == null || !motor.Modos.Contains(global::CriarVistas.ModoEditor.Caixa3D)) return null;
                }
                var ed = new EditorLimitesVista(true); // compacto
                // On apply, the thumbnail caches of the affected views are cleared, and then the
                // range is reread if the view is still the one on the card.
                ed.Aplicou += (afetadas) =>
                {
                    if (afetadas != null)
                        foreach (var vid in afetadas) _InvalidarCacheThumbnailId(vid);
                    _AposAplicarCompacto(view);
                };
                // The editor enters the engine before being stored and returned, so a failure
                // while entering leaves _editorCompacto null through the catch.
                ed.Entrar(motor);
                _editorCompacto = ed;
                return ed.Raiz;
            }
            catch (Exception ex)
            {
                _LogEditorErro("_EditorCompacto3D", ex);
                _editorCompacto = null;
                return null;
            }
        }
        // O editor compacto aplicou: relê a faixa da vista só quando ela é a exibida no card.
        private void _AposAplicarCompacto(Autodesk.Revit.DB.View view)
        {
            bool deste = false;
            // Compares numeric id values with _vistaPreviewAtual; a null view (rig path) or any
            // exception leaves deste false.
            try { deste = view != null && _vistaPreviewAtual != null
                     && Autodesk.Revit.DB.ElementIdCompat.ValorId(view.Id) == Autodesk.Revit.DB.ElementIdCompat.ValorId(_vistaPreviewAtual.Id); } catch { }
            if (deste)
            {
                // A failure while rereading the range is only logged, so the log line below is
                // still written.
                try { _AtualizarFaixaVista(view); }
                catch (Exception erro) { global::CriarVistas.DiagVistas.Erro("_AposAplicarCompacto.faixa", erro); }
            }
            // The log states which case happened: range reread, no view (rig), or a different
            // view.
            _LogEditor("compacto aplicou -> faixa " + (deste ? "relida" : (view == null ? "sem vista (rig)" : "de outra vista")));
        }
        // Editor de limites aplicou numa vista: o card antigo está em cache —
        // invalida e refaz o preview para refletir os limites novos na miniatura.
        private void _AposAjusteNaVista(Autodesk.Revit.DB.View view)
        {
            // Nothing to refresh without a view.
            if (view == null) return;
            // The memory entries are cleared before the card is rebuilt, so the rebuild does not
            // find the old thumbnail under this id. Each step has its own try so that one failure
            // does not block the others.
            try { _thumbnailCache.Remove(Autodesk.Revit.DB.ElementIdCompat.ValorId(view.Id)); } catch { }
            try { _thumbnailCacheHD.Remove(Autodesk.Revit.DB.ElementIdCompat.ValorId(view.Id)); } catch { }
            // The card is rebuilt first and the range is reread after it; both errors are logged
            // separately.
            try { _MostrarPreviewVista(view); }
            catch (Exception erro) { global::CriarVistas.DiagVistas.Erro("_AposAjusteNaVista.preview", erro); }
            try { _AtualizarFaixaVista(view); }
            catch (Exception erro) { global::CriarVistas.DiagVistas.Erro("_AposAjusteNaVista.faixa", erro); }
        }
        // Renomeia a vista selecionada na planilha: mostra a vista no card e
        // leva o foco ao nome no _blocoNomeTitulo.
        private void _RenomearVista()
        {
            // Works on the single selected row; a row with no selection produces a warning, while
            // a row whose Tag is not a View is ignored.
            var item = _lstVistas.SelectedItem as ListBoxItem;
            if (item == null)
            {
                Artemis.FrontEnd.Shared.DialogHelper.Aviso("Renomear Vista",
                    "Selecione uma vista na lista para renomear.");
                return;
            }
            var viewEscolhida = item.Tag as Autodesk.Revit.DB.View;
            if (viewEscolhida == null) return;
            // Garante que o bloco revise a vista da linha.
            if (_vistaPreview == null || !_vistaPreview.IsValidObject
                || _vistaPreview.Id != viewEscolhida.Id)
                _MostrarPreviewVista(viewEscolhida);
            // Focus moves to the name field only after the card shows the right view.
            if (_blocoNomeTitulo != null) _blocoNomeTitulo.FocarNome();
        }
        // Lê Nome/Título da vista (com a disciplina da hierarquia) e mostra no bloco.
        private void _MostrarNomeTitulo(Autodesk.Revit.DB.View view)
        {
            // Without the block, there is nothing to fill.
            if (_blocoNomeTitulo == null) return;
            try
            {
                string disciplina = null;
                HierarquiaVista h;
                // The discipline is read from _hierarquia, keyed by the numeric view id. It stays
                // null when the view, the dictionary or the entry is missing.
                if (view != null && _hierarquia != null
                    && _hierarquia.TryGetValue(ElementIdCompat.ValorId(view.Id), out h)
                    && h != null) disciplina = h.Disciplina;
                EstadoNomeTitulo estado = NomeTituloVistaRevit.Ler(_doc, view, disciplina);
                // The enabled state is synced before the state is shown, so the block reflects
                // live mode or an ongoing edit right away.
                _SincronizarBlocoNome();
                _blocoNomeTitulo.Mostrar(estado);
            }
            catch (Exception erro) { try { global::CriarVistas.DiagVistas.Erro("_MostrarNomeTitulo", erro); } catch { } }
        }
        // O bloco só fica habilitado fora do modo ao vivo e do editor de limites.
        private void _SincronizarBlocoNome()
        {
            if (_blocoNomeTitulo == null) return;
            // Enabled only when all three are idle: no live group, live mode off, and no limits
            // edit running.
            _blocoNomeTitulo.Habilitado = (_grupoAoVivo == null && !_aoVivo && !_editando);
        }
        // Grava a revisão do bloco nome/título na vista do Revit. Recusa durante um
        // ajuste em curso ou se a vista não existe mais.
        private ResultadoNomeTitulo _GravarNomeTitulo(PlanoNomeTitulo plano)
        {
            // Same three conditions that disable the block, checked again here because a save
            // could still arrive while an adjustment is running.
            if (_grupoAoVivo != null || _aoVivo || _editando)
                return new ResultadoNomeTitulo { Erro = "Termine o ajuste em curso antes de alterar." };
            Autodesk.Revit.DB.View view = null;
            // The view is looked up again by the id in the plan. The stored reference is not
            // trusted because the element may have been deleted since.
            try { view = (_doc != null) ? _doc.GetElement(ElementIdCompat.DeId(plano.Id)) as Autodesk.Revit.DB.View : null; } catch { }
            if (view == null) return new ResultadoNomeTitulo { Erro = "Esta vista não existe mais." };
            // The old name is captured before Gravar so that the log can show both before and
            // after.
            string nomeAntes = "";
            try { nomeAntes = view.Name; } catch { }
            ResultadoNomeTitulo r = NomeTituloVistaRevit.Gravar(_doc, view, plano);
            // Only the fields that change appear in the log line; a refusal also logs the error
            // and, if present, the detail. A failure while logging never affects the returned
            // result.
            try { global::CriarVistas.DiagVistas.Log("Revisar: " + plano.Transacao + " \"" + nomeAntes + "\""
                + (plano.NomeNovo != null ? " -> nome \"" + plano.NomeNovo + "\"" : "")
                + (plano.TituloNovo != null ? " -> titulo \"" + plano.TituloNovo + "\"" : "")
                + (plano.ExtraNovo != null ? " (marcador Extra)" : "")
                + (r.Erro != null ? " RECUSADO: " + r.Erro + (r.Detalhe != null ? " | " + r.Detalhe : "") : " ok")); } catch { }
            return r;
        }
        // Depois de gravar: refaz os leitores do nome (bloco do card, título ampliado,
        // linha da lista) quando a janela ainda está viva.
        private void _AposNomeTituloGravado(long id)
        {
            // The refresh is queued at Background priority on the block's dispatcher, so pending
            // higher-priority UI work runs first.
            FrameworkElement raiz;
            try
            {
                raiz = _blocoNomeTitulo != null ? _blocoNomeTitulo.Raiz : null;
                // When the queued call runs, it refreshes only if the window is still alive;
                // otherwise it just logs that nothing was refreshed.
                if (raiz != null) raiz.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => { if (_JanelaViva(raiz)) _AtualizarLeitoresDoNome(id);
                        else { try { global::CriarVistas.DiagVistas.Log("Revisar: leitores do nome NAO refeitos (janela fechada/escondida), id " + id); } catch { } } }));
                else _AtualizarLeitoresDoNome(id);
            }
            catch (Exception erro) { try { global::CriarVistas.DiagVistas.Erro("_AposNomeTituloGravado", erro); } catch { } }
        }
        // A janela está viva? Fechada/escondida = ninguém consome a atualização.
        internal static bool _JanelaViva(FrameworkElement el)
        {
            // A window counts as alive only when it exists, is visible, and still has a
            // PresentationSource; any exception is treated as not alive.
            if (el == null) return false;
            try
            {
                var janela = Window.GetWindow(el);
                if (janela == null || !janela.IsVisible) return false;
                return PresentationSource.FromVisual(janela) != null;
            }
            catch { return false; }
        }
        // PURA (testável sem Revit): acha as linhas do id na lista e troca o texto
        // do nome se difere. Devolve quantos trocou.
        internal static int _TrocarNomeDaLinha(System.Collections.IEnumerable itens, long id, string nome)
        {
            // Walks rows whose content is a Grid with a PartesLinha in its Tag. Example: two rows
            // for id 5 showing "A" and "B", with nome "B", give one change and return 1.
            int n = 0;
            // A null list or a null name changes nothing and returns 0.
            if (itens == null || nome == null) return 0;
            foreach (var o in itens)
            {
                var li = o as ListBoxItem;
                var grid = li != null ? li.Content as Grid : null;
                var P = grid != null ? grid.Tag as PartesLinha : null;
                if (P == null || P.Id != id) continue;
                // Ordinal comparison, so a change in letter case still counts as a difference and
                // is written.
                if (P.Nome != null && !string.Equals(P.Nome.Text, nome, StringComparison.Ordinal)) { P.Nome.Text = nome; n++; }
            }
            return n;
        }
        // Vista exibida no card + linha na lista. Cada parte em try próprio: falha numa
        // não impede a outra nem a revalidação da divergência.
        internal void _AtualizarLeitoresDoNome(long id)
        {
            try
            {
                // The card is refreshed only when it shows a valid view with the same id as the
                // one saved.
                if (_vistaPreview != null && _vistaPreview.IsValidObject
                    && ElementIdCompat.ValorId(_vistaPreview.Id) == id)
                {
                    _MostrarNomeTitulo(_vistaPreview);   // bloco do card
                    if (_lblAmpTitulo != null) _lblAmpTitulo.Text = _vistaPreview.Name;
                }
            }
            catch (Exception erro) { try { global::CriarVistas.DiagVistas.Erro("_AtualizarLeitoresDoNome.previa", erro); } catch { } }
            try
            {
                Autodesk.Revit.DB.View v = null;
                // The name is reread from the model so that the list row shows the saved value.
                try { v = _doc != null ? (_doc.GetElement(ElementIdCompat.DeId(id)) as Autodesk.Revit.DB.View) : null; } catch { }
                if (v != null && _lstVistas != null) _TrocarNomeDaLinha(_lstVistas.Items, id, v.Name);
            }
            catch (Exception erro) { try { global::CriarVistas.DiagVistas.Erro("_AtualizarLeitoresDoNome.lista", erro); } catch { } }
            // Runs outside the two try blocks, so it still runs after a failure in either part,
            // and its own exceptions reach the caller.
            _RevalidarDivergencia();
        }
        private void _EliminarVistas()
        {
            // Rows whose Tag is not a View are skipped; the count of ids is shown in the
            // confirmation.
            var ids = new List<ElementId>();
            var views = new List<Autodesk.Revit.DB.View>();
            foreach (var sel in _lstVistas.SelectedItems)
            {
                if (sel is ListBoxItem item)
                {
                    var v = item.Tag as Autodesk.Revit.DB.View;
                    if (v != null) { ids.Add(v.Id); views.Add(v); }
                }
            }

            // An empty selection produces a warning, and nothing is deleted.
            if (ids.Count == 0)
            {
                Artemis.FrontEnd.Shared.DialogHelper.Aviso("Eliminar Vistas",
                    "Nenhuma vista marcada para eliminar.");
                return;
            }

            // DialogHelper.Confirmar — nunca MessageBox direto (centraliza estilo/posição).
            if (!Artemis.FrontEnd.Shared.DialogHelper.Confirmar(
                    "Eliminar vistas",
                    $"Tem certeza que deseja eliminar {ids.Count} vista(s)?\n\nEsta ação não pode ser desfeita.",
                    "Eliminar", "Cancelar", destrutivo: true,
                    dono: System.Windows.Window.GetWindow(_lstVistas)))
                return;

            // A failure while deleting is shown to the user and skips the divergence recheck.
            try
            {
                // The confirmation above is the destructive prompt; eliminating leaves the parent plans.
                _ApagarVistasNoModelo(views, "RaltaTix — Eliminar Vistas", limparMaes: false);
                _RevalidarDivergencia();
            }
            catch (Exception ex)
            {
                Artemis.FrontEnd.Shared.DialogHelper.Aviso("Erro",
                    "Erro ao eliminar vistas: " + ex.Message, true);
            }
        }
    }
}
