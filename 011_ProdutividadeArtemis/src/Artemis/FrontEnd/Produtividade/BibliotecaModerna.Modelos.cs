/*
 * Runs the library window's Revit-side work: saving a picked set of elements as a pre-modelling,
 * inserting one back as a group, inserting an image, and saving pipe systems. The save flows
 * collect a name and then a category through EscolherCategoriaDialog. They call BibliotecaAction
 * between _LigarSupressor and _DesligarSupressor, then clear filters and reload the list.
 * FluxoInserirModelo places the group at the plan level plus the item's offset inside one
 * TransactionGroup, then posts Create Similar. It also arms a guard: _DocChangedSeed collects new
 * copies of that group type, _IdlingCotaSeed moves them to the target elevation, and
 * PararGuardiaoSeed disarms it by detaching both handlers and clearing the shared seed fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ProdutividadeArtemis.Biblioteca;
using ProdutividadeArtemis;

namespace Artemis.FrontEnd.Produtividade
{
    public partial class BibliotecaModerna : Window
    {
        /// <summary>
        /// Saves the user's element selection as a library pre-modelling: pick elements, confirm a
        /// name, choose a category, write through BibliotecaAction, then show the saved category.
        /// Any exception outside the picking step ends in a single error message box.
        /// </summary>
        public void FluxoSalvarModelo(Autodesk.Revit.UI.UIDocument uidoc, Autodesk.Revit.UI.UIApplication app)
        {
            try
            {
                // Assigned only inside the inner try; the cancel branch returns, so every later
                // use sees a value.
                System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId> ids;
                try
                {
                    // FiltroSoModelo decides which elements PickObjects lets the user click.
                    Autodesk.Revit.UI.Selection.ISelectionFilter filtro = new FiltroSoModelo();
                    string msgPrompt = "Ajuste a seleção da pré-modelagem: clique ADICIONA, Shift+clique REMOVE — depois CONCLUIR (✓ na barra do Revit)";
                    IList<Autodesk.Revit.DB.Reference> refs;
                    // Variante COM pré-seleção quando houver algo selecionado;
                    // se o Revit recusar alguma referência, cai na variante sem
                    // pré-seleção.
                    List<Autodesk.Revit.DB.Reference> preSel = new List<Autodesk.Revit.DB.Reference>();
                    // Reading the current selection is best effort; a failure here leaves preSel
                    // with whatever was added so far, possibly empty.
                    try
                    {
                        foreach (Autodesk.Revit.DB.ElementId preId in uidoc.Selection.GetElementIds())
                        {
                            Autodesk.Revit.DB.Element pre = uidoc.Document.GetElement(preId);
                            if (pre != null)
                            {
                                // Elements that cannot be wrapped in a Reference are skipped one
                                // by one, so one bad element does not discard the whole
                                // pre-selection.
                                try { preSel.Add(new Autodesk.Revit.DB.Reference(pre)); } catch { }
                            }
                        }
                    }
                    catch { }
                    if (preSel.Count > 0)
                    {
                        // If Revit rejects the pre-selected references with ArgumentException, the
                        // same prompt is shown again with no pre-selection.
                        try { refs = uidoc.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element, filtro, msgPrompt, preSel); }
                        catch (Autodesk.Revit.Exceptions.ArgumentException) { refs = uidoc.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element, filtro, msgPrompt); }
                    }
                    else
                    {
                        refs = uidoc.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element, filtro, msgPrompt);
                    }
                    // Only the element ids are kept; the references are not used again.
                    ids = refs.Select(r => r.ElementId).ToList();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Esc or cancel during picking lands here and is reported in the footer rather
                    // than as an error.
                    _lblResumoRodape.Text = "Pré-modelagem cancelada.";
                    return;
                }
                // Finishing with nothing picked ends silently, before any dialog opens.
                if (ids.Count == 0) return;

                // Sugere o nome a partir do primeiro elemento (ex.: "FV"); o
                // usuário pode editar antes de confirmar.
                string nomeSugerido = "";
                try
                {
                    Autodesk.Revit.DB.Element elPrim = uidoc.Document.GetElement(ids.First());
                    // Falls back to "Pré-modelagem" when the first element is missing or unnamed.
                    nomeSugerido = (elPrim != null && !string.IsNullOrEmpty(elPrim.Name)) ? elPrim.Name : "Pré-modelagem";
                    // With three picked elements and the first named "FV", the suggestion becomes
                    // "FV +2".
                    if (ids.Count > 1) nomeSugerido += " +" + (ids.Count - 1);
                }
                catch { }

                // Passo 1: pergunta o NOME; passo 2: escolhe a CATEGORIA.
                EscolherCategoriaDialog janelaNome = new EscolherCategoriaDialog("Nome da pré-modelagem (" + ids.Count + " elementos):", new List<string>(), nomeSugerido, false);
                janelaNome.Owner = this; // a janela ancora na janela da biblioteca.
                // Only when both the WPF owner and the native owner are unset is the native owner
                // taken from the process main window handle; failures here are ignored.
                try { var hNome = new System.Windows.Interop.WindowInteropHelper(janelaNome); if (janelaNome.Owner == null && hNome.Owner == IntPtr.Zero) hNome.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
                // This dialog is used only for free text, and its Categoria property holds the
                // typed name; cancel or a blank name ends the flow.
                if (janelaNome.ShowDialog() != true || string.IsNullOrWhiteSpace(janelaNome.Categoria)) return;
                string nomeModelo = janelaNome.Categoria;

                // The second dialog lists the existing categories and proposes "Pré-modelagens" as
                // the default.
                EscolherCategoriaDialog janelaCategoria = new EscolherCategoriaDialog("Salvar a pré-modelagem na categoria:", BibliotecaAction.ListarCategorias(), "Pré-modelagens", false);
                janelaCategoria.Owner = this; // a janela ancora na janela da biblioteca.
                try { var hCat = new System.Windows.Interop.WindowInteropHelper(janelaCategoria); if (janelaCategoria.Owner == null && hCat.Owner == IntPtr.Zero) hCat.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
                if (janelaCategoria.ShowDialog() != true) return;

                Cursor = Cursors.Wait;
                // The counter is zeroed before the suppressor is switched on.
                _avisosSuprimidos = 0;
                _LigarSupressor(app);
                int excluidos;
                try
                {
                    // excluidos receives the count of view annotations left out of the save, which
                    // the footer reports.
                    BibliotecaAction.SalvarElementosComoModelo(uidoc.Document, ids, nomeModelo, janelaCategoria.Categoria, out excluidos, uidoc.ActiveView);
                }
                finally
                {
                    // The finally makes sure _DesligarSupressor runs and the cursor is restored
                    // even when saving throws; the exception then reaches the outer catch.
                    _DesligarSupressor(app);
                    Cursor = Cursors.Arrow;
                }
                // Switching to the saved category and clearing the tags and search makes the new
                // item visible after the reload.
                _categoriaAtiva = janelaCategoria.Categoria;
                _etiquetasAtivas.Clear();
                if (_txtBusca != null) _txtBusca.Text = "";
                _RecarregarTudo();
                // With name "FV +2" and 2 excluded annotations, the footer reads that the item was
                // saved and that 2 view annotations were ignored.
                _lblResumoRodape.Text = "Pré-modelagem \"" + nomeModelo + "\" salva  ✓" + (excluidos > 0 ? " · " + excluidos + " anotação(ões) de vista ignorada(s)" : "");
            }
            catch (Exception ex)
            {
                // Covers exceptions that are raised outside the inner finally, such as those from
                // the dialogs.
                Cursor = Cursors.Arrow;
                BibMsg.Show(
                    "Erro: " + ex.Message,
                    "RaltaTix — Biblioteca");
            }
        }

        /// <summary>Insere a pré-modelagem como GRUPO na planta ativa: o
        /// conjunto nasce no centro da vista, na cota do nível da planta
        /// somada ao offset do item. Se a anatomia do grupo colocado divergir
        /// do offset, o tipo é aposentado e a inserção refeita. Com o grupo
        /// selecionado, dispara o comando de colocar cópias (ou Mover).</summary>
        /// <param name="item">ItemBiblioteca da pré-modelagem a inserir.</param>
        public void FluxoInserirModelo(Autodesk.Revit.UI.UIDocument uidoc,
                Autodesk.Revit.UI.UIApplication app, ItemBiblioteca item)
        {
            // A null item does nothing.
            if (item == null) return;
            try
            {
                // PLANTA (com nível) é OBRIGATÓRIA: o nível dela define a cota
                // do conjunto.
                if (!(uidoc.ActiveView is Autodesk.Revit.DB.ViewPlan vplan) || vplan.GenLevel == null)
                {
                    // Only a ViewPlan with a GenLevel passes; other views stop here with this
                    // message.
                    BibMsg.Show("Abra uma PLANTA (com nível associado) para inserir a pré-modelagem — é o nível dela que define a cota do conjunto.",
                        "RaltaTix — Biblioteca");
                    return;
                }
                // COTA-ALVO = nível da vista + offset gravado no item.
                double offsetZ = BibliotecaAction.ObterOffsetZNivel(uidoc.Document, item.CaminhoArquivo);
                // A level at 10.0 ft with an offset of 0.5 ft gives a target elevation of 10.5 ft.
                double cotaAlvo = vplan.GenLevel.Elevation + offsetZ;
                if (BibliotecaPerf.Ligado)
                {
                    try
                    {
                        // Only runs when profiling is on; the file size is converted from bytes to
                        // MB (1048576 bytes each), and any failure is ignored.
                        BibliotecaPerf.Sessao(item.Nome,
                            new FileInfo(item.CaminhoArquivo).Length / 1048576.0,
                            BibliotecaAction.LerVersaoArquivoRevit(item.CaminhoArquivo)?.ToString() ?? "?",
                            uidoc.Document.Application.VersionNumber, false);
                    }
                    catch { }
                }
                Cursor = Cursors.Wait;
                // Undo ÚNICO pro usuário: as transações da inserção viram
                // sub-transações deste TransactionGroup.
                _avisosSuprimidos = 0;
                // The suppressor stays on through the group start and the group preparation, and
                // the finally below turns it off.
                _LigarSupressor(app);
                try
                {
                    // Kept in a field so the outer finally can close it on every exit path; if
                    // Start throws, the field is null and the later transactions are committed one
                    // by one.
                    _grupoUndoAtivo = new Autodesk.Revit.DB.TransactionGroup(uidoc.Document, "RaltaTix — Inserir pré-modelagem");
                    _grupoUndoAtivo.Start();
                }
                catch { _grupoUndoAtivo = null; }

                Autodesk.Revit.DB.ElementId seedId;
                bool fixarQ;
                Autodesk.Revit.DB.GroupType gtRec;
                try
                {
                    // Returns the group type to place, plus seedId (a group created while
                    // preparing, deleted further down) and fixarQ (whether the height check below
                    // applies).
                    gtRec = BibliotecaAction.PrepararGrupoDoModelo(
                        uidoc.Document, item.CaminhoArquivo, item.Nome,
                        out seedId, out fixarQ, cotaAlvo, offsetZ);
                }
                finally
                {
                    _DesligarSupressor(app);
                    Cursor = Cursors.Arrow;
                }
                // A null type means the file had nothing placeable; the outer finally still closes
                // the undo group.
                if (gtRec == null)
                {
                    BibMsg.Show(
                        "A pré-modelagem não tem elementos utilizáveis.",
                        "RaltaTix — Biblioteca");
                    return;
                }

                // Ponto da inserção: centro do que a vista aberta mostra, na
                // cota-alvo; sem a vista aberta, a origem.
                Autodesk.Revit.DB.XYZ pontoSeed = null;
                try
                {
                    // The open UI view that shows this plan provides the visible area; it can be
                    // missing even though the plan is active.
                    Autodesk.Revit.UI.UIView plantaView = uidoc.GetOpenUIViews()
                        .FirstOrDefault(v => v.ViewId == vplan.Id);
                    if (plantaView != null)
                    {
                        IList<Autodesk.Revit.DB.XYZ> cantos = plantaView.GetZoomCorners();
                        // With zoom corners at (0,0) and (10,20), the group is placed at (5,10) at
                        // the target elevation.
                        pontoSeed = new Autodesk.Revit.DB.XYZ(
                            (cantos[0].X + cantos[1].X) / 2,
                            (cantos[0].Y + cantos[1].Y) / 2,
                            cotaAlvo);
                    }
                }
                catch { }
                // Without a matching open view, or if reading the corners failed, the group goes
                // to the origin at the target elevation.
                if (pontoSeed == null)
                    pontoSeed = new Autodesk.Revit.DB.XYZ(0, 0, cotaAlvo);
                // anatomiaZ is the height value ColocarGrupoNoPonto reports for the placed group,
                // and it is compared with the offset below.
                Autodesk.Revit.DB.Group grupo = BibliotecaAction.ColocarGrupoNoPonto(
                    uidoc.Document, gtRec, pontoSeed, out double anatomiaZ);
                // Recuperação: se a anatomia do grupo colocado diverge do
                // offset do item, o grupo é removido, o tipo quebrado é
                // aposentado e a inserção é refeita.
                if (grupo != null && fixarQ && Math.Abs(anatomiaZ - offsetZ) > 0.033)
                {
                    // Recovery runs only when fixarQ is set and the gap exceeds 0.033 ft (about 1
                    // cm); for example, a gap of 0.5 ft against an offset of 0 triggers it, and
                    // the log records the two values.
                    BibliotecaPerf.Marcar($"RECUPERACAO=SIM — anatomia {anatomiaZ:0.000} vs offset {offsetZ:0.000} ft (fluxo roda 2x)");
                    // The placed group is deleted in its own transaction before the type is
                    // retired, so the retire step sees no placed instance of it.
                    using (Autodesk.Revit.DB.Transaction tDel = new Autodesk.Revit.DB.Transaction(uidoc.Document, "Artemis — Remover seed quebrado"))
                    {
                        tDel.Start();
                        try { uidoc.Document.Delete(grupo.Id); } catch { }
                        tDel.Commit();
                    }
                    // After the broken type is retired, preparation and placement run once more at
                    // the same point; the second result is not checked again.
                    BibliotecaAction.AposentarTipoQuebrado(uidoc.Document, gtRec);
                    Cursor = Cursors.Wait;
                    _LigarSupressor(app);
                    try
                    {
                        gtRec = BibliotecaAction.PrepararGrupoDoModelo(
                            uidoc.Document, item.CaminhoArquivo, item.Nome,
                            out seedId, out fixarQ, cotaAlvo, offsetZ);
                    }
                    finally
                    {
                        _DesligarSupressor(app);
                        Cursor = Cursors.Arrow;
                    }
                    if (gtRec == null)
                    {
                        BibMsg.Show("A pré-modelagem não tem elementos utilizáveis.", "RaltaTix — Biblioteca");
                        return;
                    }
                    grupo = BibliotecaAction.ColocarGrupoNoPonto(
                        uidoc.Document, gtRec, pontoSeed, out anatomiaZ);
                }
                else
                {
                    // Records that the first placement was kept.
                    BibliotecaPerf.Marcar("RECUPERACAO=NAO");
                }

                // Limpeza: remove o grupo-seed criado pelo próprio fluxo.
                if (seedId != null && seedId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                {
                    // The seed from the last preparation is deleted in a separate transaction; a
                    // failed Delete is ignored and the transaction still commits.
                    using (BibliotecaPerf.Medir("LIMPAR"))
                    using (Autodesk.Revit.DB.Transaction tCl =
                        new Autodesk.Revit.DB.Transaction(uidoc.Document, "Artemis — Limpeza do grupo"))
                    {
                        tCl.Start();
                        try
                        {
                            uidoc.Document.Delete(seedId);
                        }
                        catch { }
                        tCl.Commit();
                    }
                }

                // Aviso quando o conjunto fica fora da faixa de corte da planta
                // (não apareceria na vista).
                string avisoFaixa = null;
                if (grupo != null && vplan != null)
                {
                    try
                    {
                        // The bounding box is taken without a view, so it covers the whole group
                        // in model coordinates.
                        Autodesk.Revit.DB.BoundingBoxXYZ bbox = grupo.get_BoundingBox(null);
                        Autodesk.Revit.DB.PlanViewRange faixa = vplan.GetViewRange();
                        // A plane's elevation is its level's elevation plus the plane offset; if
                        // the level cannot be found, the fallback takes its place before the
                        // offset is added, and if the lookup throws, the fallback is returned
                        // alone.
                        Func<Autodesk.Revit.DB.PlanViewPlane, double, double> cotaPlano = (plano, padrao) =>
                        {
                            try
                            {
                                Autodesk.Revit.DB.Level nivel = uidoc.Document.GetElement(faixa.GetLevelId(plano)) as Autodesk.Revit.DB.Level;
                                return (nivel != null ? nivel.Elevation : padrao) + faixa.GetOffset(plano);
                            }
                            catch { return padrao; }
                        };
                        double nivelVista = vplan.GenLevel.Elevation;
                        // The bottom of the view range defaults to the view level, and the cut
                        // plane defaults to 100 ft above it.
                        double fundo = cotaPlano(Autodesk.Revit.DB.PlanViewPlane.ViewDepthPlane, nivelVista);
                        double topo = cotaPlano(Autodesk.Revit.DB.PlanViewPlane.CutPlane, nivelVista + 100);
                        // A warning is raised only when the group lies entirely below the bottom
                        // or entirely above the cut plane.
                        if (bbox != null && (bbox.Max.Z < fundo || bbox.Min.Z > topo))
                        {
                            // Feet are converted to metres with 0.3048 for display; for example,
                            // 10.5 ft shows as 3.20 m.
                            avisoFaixa = string.Format(
                                "⚠ conjunto FORA da faixa de corte da vista (Z {0:0.00}m a {1:0.00}m; faixa {2:0.00}m a {3:0.00}m) — ajuste a Faixa de Corte da planta",
                                bbox.Min.Z * 0.3048, bbox.Max.Z * 0.3048, fundo * 0.3048, topo * 0.3048);
                        }
                    }
                    catch { }
                }

                // Closes the profiling session before the commands are posted.
                ProdutividadeArtemis.Biblioteca.BibliotecaPerf.Fim();
                bool segurou = false;
                if (grupo != null)
                {
                    // Any guard left from an earlier insertion is removed before a new one is
                    // armed.
                    PararGuardiaoSeed();
                    try
                    {
                        uidoc.Selection.SetElementIds(new List<Autodesk.Revit.DB.ElementId> { grupo.Id });
                        // PostCommand only queues Create Similar, which runs after this method has
                        // returned, so the seed fields and the DocumentChanged handler are set up
                        // here for the copies it will create.
                        app.PostCommand(Autodesk.Revit.UI.RevitCommandId.LookupPostableCommandId(
                            Autodesk.Revit.UI.PostableCommand.CreateSimilar));
                        _seedGrupoId = grupo.Id;
                        _seedGtId = gtRec.Id;
                        _seedApp = app;
                        _seedZAlvo = cotaAlvo;
                        // Removing the handler before adding it keeps at most one subscription
                        // from this window.
                        app.Application.DocumentChanged -= _DocChangedSeed;
                        app.Application.DocumentChanged += _DocChangedSeed;
                        segurou = true;
                    }
                    catch { }
                    // If anything in the Create Similar setup threw, the user gets Move on the
                    // same group instead.
                    if (!segurou)
                    {
                        try
                        {
                            uidoc.Selection.SetElementIds(new List<Autodesk.Revit.DB.ElementId> { grupo.Id });
                            app.PostCommand(Autodesk.Revit.UI.RevitCommandId.LookupPostableCommandId(
                                Autodesk.Revit.UI.PostableCommand.Move));
                        }
                        catch { }
                    }
                    try
                    {
                        // Brings Revit's main window to the front so the posted command gets the
                        // next clicks.
                        IntPtr hwnd = app.MainWindowHandle;
                        if (hwnd != IntPtr.Zero) _SetForegroundWindow(hwnd);
                    }
                    catch { }
                }
                // The view-range warning replaces the normal message; otherwise an offset of 0.5
                // ft shows as "+15 cm", and offsets up to 0.003 ft are not shown.
                _lblResumoRodape.Text = avisoFaixa ?? ("Grupo \"" + item.Nome + "\" (nível " + (vplan?.GenLevel?.Name ?? "?")
                    + (Math.Abs(offsetZ) > 0.003 ? $", offset {offsetZ * 30.48:+0;-0} cm" : "")
                    + (segurou ? ") — clique p/ COLOCAR cada cópia (tracejado no cursor; ESC encerra; a amostra do centro sai no 1º clique)  ✓"
                               : ") — Mover: clique o ponto base e arraste  ✓")
                    + (_avisosSuprimidos > 0 ? $" · {_avisosSuprimidos} aviso(s)" : ""));
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Arrow;
                BibMsg.Show(
                    "Erro ao inserir a pré-modelagem: " + ex.Message,
                    "RaltaTix — Biblioteca");
            }
            finally
            {
                // Fecha o grupo de undo da inserção (Assimilate junta as
                // transações em UM undo do usuário), por qualquer caminho de
                // saída.
                try
                {
                    // Assimilate is called only while the group is Started, merging its
                    // transactions into one undo; the group is then disposed and the field cleared
                    // on every path.
                    if (_grupoUndoAtivo != null)
                    {
                        if (_grupoUndoAtivo.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started)
                            _grupoUndoAtivo.Assimilate();
                        _grupoUndoAtivo.Dispose();
                    }
                }
                catch { }
                _grupoUndoAtivo = null;
            }
        }

        /// <summary>
        /// Disarms the seed guard: detaches the DocumentChanged and Idling handlers from the stored
        /// application, clears the seed ids and the application, and empties the pending list under
        /// its lock. _seedZAlvo is left as it is.
        /// </summary>
        internal void PararGuardiaoSeed()
        {
            try { if (_seedApp != null) _seedApp.Application.DocumentChanged -= _DocChangedSeed; } catch { }
            try { if (_seedApp != null) _seedApp.Idling -= _IdlingCotaSeed; } catch { }
            _seedGrupoId = null;
            _seedGtId = null;
            _seedApp = null;
            lock (_seedNovos) { _seedNovos.Clear(); }
        }

        /// <summary>
        /// Collects every newly added Group whose type is the seed type, other than the seed
        /// itself, into _seedNovos. It then subscribes _IdlingCotaSeed so that the moves happen
        /// later rather than inside this event. Nothing is collected when the guard is not armed.
        /// </summary>
        private void _DocChangedSeed(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
        {
            try
            {
                if (_seedGtId == null || _seedApp == null) return;
                Autodesk.Revit.DB.Document doc = e.GetDocument();
                bool achou = false;
                foreach (var id in e.GetAddedElementIds())
                {
                    if (_seedGrupoId != null && id == _seedGrupoId) continue;
                    var g = doc.GetElement(id) as Autodesk.Revit.DB.Group;
                    if (g == null) continue;
                    if (g.GetTypeId() != _seedGtId) continue;
                    // The lock guards _seedNovos because the Idling handler drains the same list.
                    lock (_seedNovos) { _seedNovos.Add(id); }
                    achou = true;
                }
                if (achou)
                {
                    try
                    {
                        // Unsubscribing first keeps a single Idling subscription however many
                        // change events arrive before the next idle.
                        _seedApp.Idling -= _IdlingCotaSeed;
                        _seedApp.Idling += _IdlingCotaSeed;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs once per batch of collected copies. It moves each copy vertically so its lowest
        /// point sits at _seedZAlvo, and after the first settled copies it deletes the center seed
        /// group. All work happens in one transaction, and any exception is swallowed.
        /// </summary>
        private void _IdlingCotaSeed(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            Autodesk.Revit.UI.UIApplication uiapp = sender as Autodesk.Revit.UI.UIApplication;
            try
            {
                // The handler removes itself first, so it runs again only after _DocChangedSeed
                // resubscribes it.
                if (uiapp != null) uiapp.Idling -= _IdlingCotaSeed;
                var uidoc = uiapp?.ActiveUIDocument;
                if (uidoc == null) return;
                Autodesk.Revit.DB.Document doc = uidoc.Document;
                List<Autodesk.Revit.DB.ElementId> ids;
                // The list is copied and cleared under the lock, so ids added later wait for the
                // next idle.
                lock (_seedNovos)
                {
                    ids = new List<Autodesk.Revit.DB.ElementId>(_seedNovos);
                    _seedNovos.Clear();
                }
                // There is no work when nothing was collected and the seed is already gone.
                if (ids.Count == 0 && _seedGrupoId == null) return;
                using (var t = new Autodesk.Revit.DB.Transaction(doc, "Artemis — Assentar grupo na cota"))
                {
                    t.Start();
                    foreach (var id in ids)
                    {
                        try
                        {
                            var g = doc.GetElement(id) as Autodesk.Revit.DB.Group;
                            if (g == null) continue;
                            // Regenerating before reading the box makes it reflect the copy's
                            // current placement.
                            doc.Regenerate();
                            var bbox = g.get_BoundingBox(null);
                            if (bbox == null) continue;
                            // With a target of 10.5 ft and a box bottom at 10.0 ft, dz is 0.5 and
                            // the copy moves up; gaps up to 0.003 ft are left alone.
                            double dz = _seedZAlvo - bbox.Min.Z;
                            if (Math.Abs(dz) > 0.003)
                                Autodesk.Revit.DB.ElementTransformUtils.MoveElement(
                                    doc, id, new Autodesk.Revit.DB.XYZ(0, 0, dz));
                        }
                        catch { }
                    }
                    bool desmontou = false;
                    // The center seed is deleted only in a batch that settled at least one copy,
                    // which removes it after the first click; the cleared field prevents a second
                    // delete.
                    if (ids.Count > 0 && _seedGrupoId != null
                        && _seedGrupoId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                    {
                        try { doc.Delete(_seedGrupoId); } catch { }
                        _seedGrupoId = null;
                        desmontou = true;
                    }
                    t.Commit();
                    // Once the seed is gone and models are queued, the next queued item is started
                    // through the window dispatcher, outside this Idling call.
                    if (desmontou && _filaModelos.Count > 0)
                        Dispatcher.BeginInvoke((Action)_ProximoDaFila);
                }
            }
            catch { }
        }

        /// <summary>
        /// Inserts the item's image at a point the user clicks in the active view. Cancelling the
        /// click is reported in the footer, any other picking failure shows a view-type message,
        /// and insertion errors show their own message.
        /// </summary>
        public void FluxoInserirImagem(Autodesk.Revit.UI.UIDocument uidoc,
                Autodesk.Revit.UI.UIApplication app, ItemBiblioteca item)
        {
            if (item == null) return;
            Autodesk.Revit.DB.XYZ centro;
            try
            {
                // Vistas que não aceitam ponto disparam a exceção abaixo e
                // caem no aviso.
                centro = uidoc.Selection.PickPoint("Clique o ponto da imagem \"" + item.Nome + "\"");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                _lblResumoRodape.Text = "Inserção cancelada.";
                return;
            }
            catch (Exception)
            {
                // Any exception other than cancellation from PickPoint is treated as a view that
                // cannot pick points.
                BibMsg.Show(
                    "Esta vista não aceita escolher ponto. Abra uma planta, vista de desenho ou prancha e tente de novo.",
                    "RaltaTix — Biblioteca");
                return;
            }
            try
            {
                // The image is inserted into the active view at the clicked point.
                BibliotecaAction.InserirImagemNoProjeto(uidoc.Document,
                    uidoc.ActiveView, item.CaminhoArquivo, centro);
                _lblResumoRodape.Text = "Imagem \"" + item.Nome + "\" inserida  ✓";
            }
            catch (Exception ex)
            {
                BibMsg.Show("Erro ao inserir a imagem: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        // =================================================================
        // SISTEMAS DE TUBO: salvar/inserir no projeto atual
        // =================================================================
        private void _PedirSalvarSistema()
        {
            // Does nothing unless _PodePedir allows it. If no library folder is set, it asks for
            // one and stops if still unset, then records SalvarSistema as _handler's operation and
            // calls _RaiseChecado.
            if (!_PodePedir()) return;
            if (!BibliotecaAction.TemPastaConfigurada) { _EscolherPasta(); if (!BibliotecaAction.TemPastaConfigurada) return; }
            _handler.Op = BibliotecaApiHandler.TipoOp.SalvarSistema;
            _lblResumoRodape.Text = "Escolha os tipos de tubo do sistema…";
            _RaiseChecado();
        }

        /// <summary>
        /// Saves the chosen pipe types of the document as a library system. The user picks the
        /// types, then a name, then a category, and BibliotecaAction writes the system between the
        /// suppressor calls before the list reloads on the saved category.
        /// </summary>
        public void FluxoSalvarSistema(Autodesk.Revit.UI.UIDocument uidoc,
                Autodesk.Revit.UI.UIApplication app)
        {
            try
            {
                List<Autodesk.Revit.DB.ElementType> tipos = BibliotecaAction.ListarTiposDeTubo(uidoc.Document);
                // A document without pipe types stops before any dialog opens.
                if (tipos.Count == 0) { BibMsg.Show("O projeto não tem tipos de tubo.", "RaltaTix — Biblioteca"); return; }
                // Each type is offered by its name and carries its ElementId, which is what
                // Selecionados returns.
                var dlg = new SelecionarTiposDialog("Sistema de tubulação — escolha os tipos de tubo",
                    tipos.Select(t => new KeyValuePair<string, Autodesk.Revit.DB.ElementId>(t.Name, t.Id)).ToList(),
                    "Salvar sistema");
                dlg.Owner = this; // a janela ancora na janela da biblioteca.
                try { var hDlg = new System.Windows.Interop.WindowInteropHelper(dlg); if (dlg.Owner == null && hDlg.Owner == IntPtr.Zero) hDlg.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
                // Cancel or an empty selection ends the flow.
                if (dlg.ShowDialog() != true || dlg.Selecionados.Count == 0) return;

                string nomePadrao = "";
                try
                {
                    var prim = tipos.FirstOrDefault(t => t.Id == dlg.Selecionados[0]);
                    nomePadrao = prim != null ? prim.Name : "";
                    // Choosing three types with the first named "PPR" proposes "PPR +2".
                    if (dlg.Selecionados.Count > 1) nomePadrao += " +" + (dlg.Selecionados.Count - 1);
                }
                catch { }
                var janelaNome = new EscolherCategoriaDialog("Nome do sistema (ex.: PVC Marrom, PPR, Concreto):", new List<string>(), nomePadrao, false);
                janelaNome.Owner = this; // a janela ancora na janela da biblioteca.
                try { var hNome = new System.Windows.Interop.WindowInteropHelper(janelaNome); if (janelaNome.Owner == null && hNome.Owner == IntPtr.Zero) hNome.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
                // As in the pre-modelling flow, Categoria carries the typed name here; cancel or
                // blank ends the flow.
                if (janelaNome.ShowDialog() != true || string.IsNullOrWhiteSpace(janelaNome.Categoria)) return;
                string nomeSistema = janelaNome.Categoria;

                var janelaCat = new EscolherCategoriaDialog("Salvar o sistema na categoria:",
                    BibliotecaAction.ListarCategorias(), "Sistemas", false);
                janelaCat.Owner = this; // a janela ancora na janela da biblioteca.
                try { var hCat = new System.Windows.Interop.WindowInteropHelper(janelaCat); if (janelaCat.Owner == null && hCat.Owner == IntPtr.Zero) hCat.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }
                if (janelaCat.ShowDialog() != true) return;

                Cursor = Cursors.Wait;
                _avisosSuprimidos = 0;
                _LigarSupressor(app);
                try
                {
                    // Only the selected type ids, the name and the chosen category are passed on.
                    BibliotecaAction.SalvarSistemaTubos(uidoc.Document, dlg.Selecionados, nomeSistema, janelaCat.Categoria);
                }
                finally
                {
                    _DesligarSupressor(app);
                    Cursor = Cursors.Arrow;
                }
                // Shows the saved category with no tags or search text, so the new system is
                // visible after the reload.
                _categoriaAtiva = janelaCat.Categoria;
                _etiquetasAtivas.Clear();
                if (_txtBusca != null) _txtBusca.Text = "";
                _RecarregarTudo();
                _lblResumoRodape.Text = "Sistema \"" + nomeSistema + "\" salvo (" + dlg.Selecionados.Count + " tipo(s) de tubo)  ✓";
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Arrow;
                BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca");
            }
        }

        /// <summary>
        /// Follows the same steps as _PedirSalvarSistema, recording SalvarVistas as the pending
        /// operation and asking the user to choose view templates.
        /// </summary>
        private void _PedirSalvarVistas()
        {
            if (!_PodePedir()) return;
            if (!BibliotecaAction.TemPastaConfigurada) { _EscolherPasta(); if (!BibliotecaAction.TemPastaConfigurada) return; }
            _handler.Op = BibliotecaApiHandler.TipoOp.SalvarVistas;
            _lblResumoRodape.Text = "Escolha os modelos de vista…";
            _RaiseChecado();
        }
    }
}
