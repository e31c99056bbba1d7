/*
 * Deletes the views the user unchecked ("riscadas") when the page is concluded, and builds the
 * page's themed WPF pieces. ApagarRiscadasAoConcluir filters the unchecked ids against
 * _vistasDisponiveis, _hierarquia, the active view and the cascade rule in
 * SessaoCV.IdsParaCancelar. It reveals the chosen rows through _MostrarRiscadas, asks for
 * confirmation, then hands them to _ApagarVistasNoModelo. That method deletes everything inside
 * one Revit transaction and then prunes _vistasDisponiveis, _vistaAtual and _checkStates before
 * repopulating the list. If the commit does not land, _ReporHierarquia puts back hierarchy entries
 * saved before the parent plans were cleaned. The remaining helpers build cards, headers, check
 * boxes, radio buttons and toolbar buttons, whose templates are parsed from XAML strings with
 * colors picked from ArtemisTheme.IsEscuro at creation time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using CriarVistas;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    public partial class DetalhamentoConfigPage
    {
        /// <summary>
        /// Deletes the given views in one transaction and reports how many were requested, how many
        /// really left the model, which names failed, and whether the commit was confirmed. With
        /// limparMaes, the primary views of deleted dependents are passed to _ApagarMaeSeVazia in
        /// the same transaction.
        /// </summary>
        private ResultadoApagar _ApagarVistasNoModelo(IList<View> alvos, string nomeTransacao, bool limparMaes)
        {
            var res = new ResultadoApagar();
            // Id and name are captured before Delete so a view can still be reported by name after
            // its element is gone.
            var pedidas = new List<KeyValuePair<ElementId, string>>();
            // Every id Revit reports as deleted, including cascaded dependents, stored as long so
            // it can be matched against list views and check states afterwards.
            var idsRemovidos = new HashSet<long>();
            var maesCandidatas = new List<ElementId>();
            var salvasHier = new Dictionary<long, HierarquiaVista>();
            var marcadoresCand = new List<ElementId>();
            try
            {
                // Elevation markers are looked up before the transaction, while the elevation
                // views still exist to be resolved to their markers.
                var idsElev = new List<ElementId>();
                foreach (var vv in alvos)
                {
                    // A view that throws here is simply not treated as an elevation; the deletion
                    // loop still handles it.
                    try { if (global::CriarVistas.ElevacaoRevitCV.EhElevacao(vv)) idsElev.Add(vv.Id); } catch { }
                }
                if (idsElev.Count > 0)
                    marcadoresCand.AddRange(global::CriarVistas.ElevacaoRevitCV.MarcadoresDe(_doc, idsElev).Values.Select(m => m.Id));
            }
            catch (Exception ex) { DiagVistas.Erro("Apagar/marcadores das elevacoes", ex); }

            // Deletions, empty-marker cleanup and parent cleanup share this one transaction, so a
            // rollback undoes all of them together.
            using (var tx = new Transaction(_doc, nomeTransacao))
            {
                tx.Start();
                foreach (var Ax in alvos)
                {
                    ElementId idDele; string nomeDele;
                    ElementId idPai = ElementId.InvalidElementId;
                    // A view whose Id or Name can no longer be read is skipped and never enters
                    // pedidas, so it is not counted as requested.
                    try { idDele = Ax.Id; nomeDele = Ax.Name; }
                    catch { continue; }                              // já some — conta na visão final
                    // Stays InvalidElementId for views that are not dependents, so only dependents
                    // contribute parent candidates.
                    try { idPai = Ax.GetPrimaryViewId(); } catch { }
                    pedidas.Add(new KeyValuePair<ElementId, string>(idDele, nomeDele));
                    try
                    {
                        // Delete returns the ids of all elements it removed, which includes
                        // dependent views taken along with the target.
                        var subir = _doc.Delete(idDele);
                        if (subir != null) foreach (var x in subir) idsRemovidos.Add(x.ValorId());
                        idsRemovidos.Add(idDele.ValorId());
                        // A parent is queued only when its child's delete succeeded, and only once
                        // even if several of its dependents were deleted.
                        if (idPai != ElementId.InvalidElementId && !maesCandidatas.Contains(idPai))
                            maesCandidatas.Add(idPai);
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is recorded by name, and the loop moves on while the
                        // transaction stays open for the remaining views.
                        res.Falhas.Add(nomeDele);
                        DiagVistas.Erro("Apagar \"" + nomeDele + "\"", ex);
                    }
                }

                // Marcadores de elevação que ficaram SEM vista: apagados ainda dentro da transação,
                // antes do Commit.
                if (marcadoresCand.Count > 0)
                {
                    try
                    {
                        var apag = global::CriarVistas.ElevacaoRevitCV.ApagarMarcadoresVazios(_doc, marcadoresCand, DiagVistas.Log);
                        // Candidates can repeat when several elevations share one marker, so the
                        // log counts distinct ids.
                        DiagVistas.Log("Apagar: " + apag + " de " + marcadoresCand.Distinct().Count()
                            + " marcador(es) de elevacao apagado(s) por ficarem sem vista");
                    }
                    catch (Exception ex) { DiagVistas.Erro("Apagar/marcadores vazios", ex); }
                }

                if (limparMaes)
                {
                    foreach (var maeId in maesCandidatas)
                    {
                        // Only plan views are considered as parents; ids that no longer resolve,
                        // or that resolve to another view type, are skipped.
                        var mae = _doc.GetElement(maeId) as ViewPlan;
                        if (mae == null) continue;
                        // Guarda o ORIGINAL ANTES de `_ApagarMaeSeVazia`: se o Commit falhar,
                        // `_ReporHierarquia` restaura. Por ID — e nunca sobrescreve o que já havia.
                        HierarquiaVista origem;
                        if (_hierarquia != null && _hierarquia.TryGetValue(maeId.ValorId(), out origem))
                            salvasHier[maeId.ValorId()] = origem;
                        _ApagarMaeSeVazia(mae, _doc, _hierarquia);
                    }
                }

                // Commit devolve o status de VERDADE: só Committed conta como confirmada.
                try { res.Confirmada = tx.Commit() == TransactionStatus.Committed; }
                catch { _ReporHierarquia(salvasHier); throw; }
            }
            if (!res.Confirmada)
                _ReporHierarquia(salvasHier);

            // Pedidas counts only views whose Id and Name could be read before deletion.
            res.Pedidas = pedidas.Count;
            // Só vistas que de fato sumiram do modelo contam como apagadas.
            foreach (var kv in pedidas)
            {
                // Each requested view is checked against the model after the commit. For example,
                // 3 requested, one delete threw and the commit rolled back: all 3 still exist,
                // Apagadas stays 0 and the other two names join Falhas. Deduplication is by name.
                bool ainda;
                // A lookup that throws is treated as the view still being present.
                try { ainda = _doc.GetElement(kv.Key) != null; }
                catch { ainda = true; }
                if (!ainda) res.Apagadas++;
                else if (!res.Falhas.Contains(kv.Value)) res.Falhas.Add(kv.Value);
            }
            if (!res.Confirmada)
                // Commit revertido: o modelo NÃO mudou, então NADA sai dos registros de vistas.
                idsRemovidos.Clear();

            // A view stays available only if it was not reported deleted and still resolves; any
            // exception drops it.
            _vistasDisponiveis = _vistasDisponiveis
                .Where(v =>
                {
                    try
                    {
                        return !idsRemovidos.Contains(v.Id.ValorId()) &&
                               _doc.GetElement(v.Id) != null;
                    }
                    catch
                    {
                        return false;
                    }
                })
                .ToList();

            if (_vistaAtual != null)
            {
                // The current view is cleared when it no longer resolves, including when the
                // lookup throws.
                try { if (_doc.GetElement(_vistaAtual.Id) == null) _vistaAtual = null; }
                catch { _vistaAtual = null; }
            }
            // Check states are dropped for every removed id, cascaded dependents included; after a
            // rollback the set is empty and nothing is dropped.
            foreach (var idR in idsRemovidos) _checkStates.Remove(idR);
            // The list is rebuilt last, after the available views, current view and check states
            // reflect the model.
            _PopularListaVistas();
            return res;
        }

        /// <summary>
        /// Walks the list items in display order, remembering the last group header seen. Any
        /// collapsed group containing a target row is expanded, and the list scrolls to the first
        /// target row.
        /// </summary>
        private void _MostrarRiscadas(IEnumerable<long> ids)
        {
            if (_lstVistas == null || ids == null) return;
            var alvo = new HashSet<long>(ids);
            if (alvo.Count == 0) return;

            ListBoxItem primeiraFolha = null;
            ListBoxItem grupoDela = null;
            bool expandiu = false;
            foreach (var o in _lstVistas.Items)
            {
                var lbi = o as ListBoxItem;
                if (lbi == null) continue;

                // Group header rows carry a MarcaGrupo tag and become the group for the leaves
                // that follow them.
                if (lbi.Tag is MarcaGrupo)
                {
                    grupoDela = lbi;
                    continue;
                }
                var v = lbi.Tag as View;
                // Rows that _SemGrupo reports as ungrouped reset the tracked group, so no header
                // is expanded for them.
                if (_SemGrupo(lbi)) grupoDela = null;
                long vid;
                // A row whose view id cannot be read is skipped.
                try { vid = v != null ? v.Id.ValorId() : -1; } catch { continue; }
                if (!alvo.Contains(vid)) continue;

                if (primeiraFolha == null) primeiraFolha = lbi;
                // O grupo recolhido tirava a riscada da lista — Concluir parecia não apagar nada.
                var g = grupoDela != null ? grupoDela.Tag as MarcaGrupo : null;
                // Remove returns true only when the key was actually collapsed, so expandiu flags
                // a real change.
                if (g != null && g.Chave != null && _gruposRecolhidos.Remove(g.Chave))
                    expandiu = true;
            }
            // Reabrir um grupo pede recompor o recolhimento só das folhas.
            if (expandiu) _RecolherSoAsFolhas();
            if (primeiraFolha != null)
            {
                // Layout is refreshed first so the rows just expanded are arranged before
                // scrolling to them.
                _lstVistas.UpdateLayout();
                _lstVistas.ScrollIntoView(primeiraFolha);
            }
        }

        /// <summary>
        /// Adds back only keys missing from _hierarquia and never overwrites an entry that is
        /// present, so entries removed during parent cleanup return without clobbering others. An
        /// empty dictionary does nothing.
        /// </summary>
        private void _ReporHierarquia(Dictionary<long, HierarquiaVista> salvas)
        {
            if (_hierarquia == null) return;
            foreach (var kv in salvas)
                if (!_hierarquia.ContainsKey(kv.Key)) _hierarquia[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Returns true when the window may close and false when it must stay open: the user went
        /// back, everything was protected, or the deletion was incomplete.
        /// </summary>
        public bool ApagarRiscadasAoConcluir()
        {
            // Viewer vazio – janela aberta no meio do carregamento não pode ser julgada
            if (_largStatus <= 0 || _lstVistas == null) return true;

            // Ids of the rows currently unchecked.
            var riscadas = _RiscadasAgora();
            if (riscadas.Count == 0) return true;

            // Stays -1 when there is no active view, which matches no view id.
            var ativaId = -1L;
            try { ativaId = _doc.ActiveView.Id.ValorId(); } catch { }

            var apagaveis = new List<View>();
            var dependentesPorMae = new Dictionary<long, List<long>>();
            int ativaSkip = 0;
            foreach (var v in _vistasDisponiveis)
            {
                long id;
                try { id = v.Id.ValorId(); } catch { continue; }
                if (!riscadas.Contains(id)) continue;
                HierarquiaVista h;
                // Views that the hierarchy marks as parents of dependents are skipped here and are
                // not counted in protegidas.
                if (_hierarquia != null && _hierarquia.TryGetValue(id, out h) && h != null && h.EhMaeDeDependentes)
                    continue;
                if (id == ativaId)
                {
                    // Revit proíbe apagar a vista ativa.
                    ativaSkip++;
                    continue;
                }
                apagaveis.Add(v);
                try
                {
                    // Each deletable view's dependents are passed to the cascade rule that decides
                    // what is finally deleted.
                    var deps = v.GetDependentViewIds();
                    if (deps != null && deps.Count > 0)
                        dependentesPorMae[id] = deps.Select(d => d.ValorId()).ToList();
                }
                catch { }
            }

            // IdsParaCancelar picks which deletable ids actually go. For example, with 5 deletable
            // views of which it keeps 4, selecionadas has 4 and protegidas is ativaSkip plus 1.
            var apagar = new HashSet<long>(global::CriarVistas.SessaoCV.IdsParaCancelar(apagaveis.Select(x => x.Id.ValorId()), dependentesPorMae, null));
            var selecionadas = apagaveis.Where(x => apagar.Contains(x.Id.ValorId())).ToList();
            // O que a cascata poupou fica no modelo — então o aviso tem que dizer quantas ficam.
            int protegidas = ativaSkip + (apagaveis.Count - selecionadas.Count);

            var owner = Window.GetWindow(_lstVistas);

            // Nothing to delete and nothing protected, for instance when every unchecked row was a
            // parent or missing from _vistasDisponiveis: the window closes without asking.
            if (selecionadas.Count == 0 && protegidas == 0)
            {
                DiagVistas.Log("Concluir: " + riscadas.Count + " riscada(s), nenhuma viva e apagavel - fecha sem perguntar");
                return true;
            }
            // Everything unchecked is protected, so the user is warned and the window stays open.
            if (selecionadas.Count == 0)
            {
                DiagVistas.Log("Concluir: nada apagavel entre as riscadas; ficam " + protegidas);
                DialogHelper.Aviso("Concluir",
                    "A vista desmarcada não pode ser apagada: ela está aberta no Revit ou hospeda um ambiente que você manteve. "
                    + "Marque-a de novo para concluir, ou feche no X para sair sem apagar.",
                    false, owner);
                return false;
            }

            // Mostra as riscadas na lista antes do diálogo de confirmação.
            try { _MostrarRiscadas(selecionadas.Select(x => x.Id.ValorId())); }
            catch (Exception ex) { DiagVistas.Erro("Concluir: mostrar riscadas", ex); }

            // The message grows in steps: the base count, then the protected count, then the
            // filtered-out count.
            string msgConfirma = string.Format("Apagar {0} vista(s) desmarcada(s)? Esta ação não pode ser desfeita.", selecionadas.Count);
            if (protegidas > 0)
                msgConfirma += string.Format(" {0} vista(s) desmarcada(s) ficam no modelo (aberta no Revit ou com ambiente mantido).", protegidas);
            // Avisa quantas das que serão apagadas não aparecem na lista por causa do filtro.
            try
            {
                // Ids of the views that have a row in the list right now; selected views with no
                // row are the ones hidden by the filter.
                var naLista = new HashSet<long>();
                foreach (var o in _lstVistas.Items)
                {
                    var lbi = o as ListBoxItem;
                    var v = lbi != null ? lbi.Tag as View : null;
                    if (v != null) try { naLista.Add(v.Id.ValorId()); } catch { }
                }
                // A view whose id cannot be read is counted as visible rather than hidden.
                int escondidas = selecionadas.Count(x => { try { return !naLista.Contains(x.Id.ValorId()); } catch { return false; } });
                if (escondidas > 0)
                    msgConfirma += string.Format(" {0} delas estão escondidas pelo filtro da lista.", escondidas);
            }
            catch { }

            // Choosing "Voltar" keeps the window open and deletes nothing.
            if (!DialogHelper.Confirmar("Concluir", msgConfirma, "Apagar e concluir", "Voltar", true, owner))
                return false;

            // limparMaes is true here, so parent plans of deleted dependents are offered to
            // _ApagarMaeSeVazia.
            var r = _ApagarVistasNoModelo(selecionadas, "RaltaTix — Concluir (apagar desmarcadas)", limparMaes: true);
            DiagVistas.Log("Concluir: " + r.Apagadas + " de " + r.Pedidas + " riscada(s) apagada(s)" + (r.Confirmada ? "" : " (transacao NAO confirmada)") + "; ficaram " + protegidas);
            // Any failed name or a commit that was not confirmed keeps the window open. The
            // warning counts Pedidas minus Apagadas and lists at most 5 names, followed by an
            // ellipsis.
            if (r.Falhas.Count > 0 || !r.Confirmada)
            {
                DialogHelper.Aviso("Concluir",
                    "Não consegui apagar " + (r.Pedidas - r.Apagadas) + " vista(s): " + string.Join(", ", r.Falhas.Take(5)) + (r.Falhas.Count > 5 ? "…" : "")
                    + ". A janela continua aberta.", true, owner);
                return false;
            }
            return true;
        }



        // --- Card: container branco com borda sutil ---
        private static Border _MakeCard()
        {
            // Background and border brushes are read from ArtemisTheme once, when the card is
            // created.
            var card = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new CornerRadius(10)
            };
            // Corta o conteúdo na borda e mantém o texto nítido.
            card.ClipToBounds = true;
            // Layout rounding and device-pixel snapping keep the 1-pixel border and the text
            // aligned to whole pixels.
            card.UseLayoutRounding = true;
            card.SnapsToDevicePixels = true;
            return card;
        }

        private static StackPanel _MakeCardHeader(string icone, string titulo)
        {
            // The icon uses the accent brush in the dark theme and a fixed RGB color otherwise;
            // the title uses the theme's title brush in both.
            var escuro = ArtemisTheme.IsEscuro;
            var header = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(18, 14, 18, 10)
            };
            header.Children.Add(new TextBlock
            {
                Text = icone,
                FontSize = 16,
                Foreground = escuro ? ArtemisTheme.AccentBrush : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 79, 160)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
            });
            header.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            return header;
        }

        internal static CheckBox _MakeCheckBox(bool initial)
        {
            // Colors are baked into the template string when the box is created, so a later theme
            // change does not recolor existing check boxes. The check path stays collapsed until
            // IsChecked is true, which fills the box with the accent color.
            var escuro = ArtemisTheme.IsEscuro;
            var fundo = escuro ? "#1E2540" : "#FFFFFF";
            var borda = escuro ? "#3A4466" : "#B8C2D4";
            var accent = escuro ? "#8F65FF" : "#1E50A0";
            var hover = escuro ? "#8F65FF" : "#1E50A0";
            var cb = new CheckBox { IsChecked = initial, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(4, 0, 6, 0) };

            var xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'>" +
                "<StackPanel Orientation='Horizontal'>" +
                "<Border x:Name='bd' Width='17' Height='17' CornerRadius='4' BorderThickness='1.5' " +
                "       Background='" + fundo + "' BorderBrush='" + borda + "' VerticalAlignment='Center'>" +
                "<Path x:Name='chk' Stroke='White' StrokeThickness='2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' " +
                "      Data='M1.5,5 L4.5,8.5 L10,2' Visibility='Collapsed' " +
                "      HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "</Border>" +
                "<ContentPresenter Margin='6,0,0,0' VerticalAlignment='Center'/>" +
                "</StackPanel>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsChecked' Value='True'>" +
                "<Setter TargetName='bd' Property='Background' Value='" + accent + "'/>" +
                "<Setter TargetName='bd' Property='BorderBrush' Value='" + accent + "'/>" +
                "<Setter TargetName='chk' Property='Visibility' Value='Visible'/>" +
                "</Trigger>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='bd' Property='BorderBrush' Value='" + hover + "'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>";

            // Parse returns object, so the result is cast; malformed markup throws here.
            cb.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            return cb;
        }

        private static RadioButton _MakeRadioButton(string group, string label, bool initial)
        {
            // Same approach as the check box with different accent colors; the inner dot uses the
            // hover color, which equals the accent in both themes.
            var escuro = ArtemisTheme.IsEscuro;
            var fundo = escuro ? "#1E2540" : "#FFFFFF";
            var borda = escuro ? "#3A4466" : "#B8C2D4";
            var accent = escuro ? "#4BE5FF" : "#1E50A0";
            var hover = escuro ? "#4BE5FF" : "#1E50A0";
            // The label becomes the button's Content and is shown by the template's
            // ContentPresenter.
            var rb = new RadioButton { GroupName = group, Content = label, IsChecked = initial, VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 13, Foreground = ArtemisTheme.TextoCorpoBrush };

            var xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='RadioButton'>" +
                "<StackPanel Orientation='Horizontal'>" +
                "<Grid Width='18' Height='18' VerticalAlignment='Center'>" +
                "<Ellipse x:Name='bd' Width='18' Height='18' StrokeThickness='1.5' " +
                "         Fill='" + fundo + "' Stroke='" + borda + "'/>" +
                "<Ellipse x:Name='dot' Width='8' Height='8' Fill='" + hover + "' Visibility='Collapsed'/>" +
                "</Grid>" +
                "<ContentPresenter Margin='8,0,0,0' VerticalAlignment='Center'/>" +
                "</StackPanel>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsChecked' Value='True'>" +
                "<Setter TargetName='bd' Property='Stroke' Value='" + accent + "'/>" +
                "<Setter TargetName='dot' Property='Visibility' Value='Visible'/>" +
                "</Trigger>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='bd' Property='Stroke' Value='" + accent + "'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>";

            rb.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            return rb;
        }

        // texto = null => só ícone; icone = data do path (16x16, stroke na cor do texto)
        private static Button _BotaoBarra(string texto, string icone, ModoBarra modo)
        {
            System.Windows.Media.Color fg, bg, hover;
            // Preenchido uses its background as its hover color; the default branch covers
            // Contorno and any other mode.
            switch (modo)
            {
                case ModoBarra.Preenchido:
                    fg = System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF);
                    bg = System.Windows.Media.Color.FromRgb(0x14, 0x64, 0xBE);
                    hover = bg;
                    break;
                case ModoBarra.Perigo:
                    fg = System.Windows.Media.Color.FromRgb(0xE0, 0x3A, 0x3A);
                    bg = System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF);
                    hover = System.Windows.Media.Color.FromRgb(0xF3, 0xB8, 0xB8);
                    break;
                default:
                    fg = System.Windows.Media.Color.FromRgb(0x0D, 0x2B, 0x57);
                    bg = System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF);
                    hover = System.Windows.Media.Color.FromRgb(0xDD, 0xE3, 0xEE);
                    break;
            }

            var btn = new Button
            {
                FontSize = 11.5,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(fg),
                Background = new System.Windows.Media.SolidColorBrush(bg),
                Padding = new System.Windows.Thickness(13, 8, 15, 9),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The icon path is always child 0 of the panel, which the icon-only branch relies on
            // when it clears the margin.
            sp.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(icone),
                Stroke = new System.Windows.Media.SolidColorBrush(fg),
                StrokeThickness = 1.4,
                Fill = System.Windows.Media.Brushes.Transparent,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                Stretch = System.Windows.Media.Stretch.None,
                Width = 16,
                Height = 16,
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            // The text block is added only for non-empty text.
            if (!string.IsNullOrEmpty(texto))
            {
                sp.Children.Add(new TextBlock { Text = texto, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            }
            else
            {
                // só ícone: remove a margem direita sobrando
                ((System.Windows.Shapes.Path)sp.Children[0]).Margin = new System.Windows.Thickness(0);
            }
            btn.Content = sp;

            // These fixed colors replace the bound Background on mouse over and while pressed.
            var hoverPrefix = modo == ModoBarra.Preenchido ? "#1055A4" : modo == ModoBarra.Perigo ? "#FDF3F3" : "#F2F6FC";
            var pressPrefix = modo == ModoBarra.Preenchido ? "#0C4688" : modo == ModoBarra.Perigo ? "#F8E4E4" : "#E6EEF9";
            // The resting border is the mode's hover color as hex; the default hover (0xDD, 0xE3,
            // 0xEE) yields "#DDE3EE". For Preenchido it equals the fill, so the border blends into
            // it.
            var bordaNormalRgb = "#" + hover.R.ToString("X2") + hover.G.ToString("X2") + hover.B.ToString("X2");
            // On mouse over the border switches to red for Perigo and to a fixed light color for
            // Contorno; the other modes keep the resting border.
            var bordaNormal = modo == ModoBarra.Perigo ? "#E03A3A" : modo == ModoBarra.Contorno ? "#9CC2E8" : bordaNormalRgb;
            var xaml = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='10' BorderThickness='1' BorderBrush='" + bordaNormalRgb + "' Padding='{TemplateBinding Padding}'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='" + hoverPrefix + "'/><Setter TargetName='bd' Property='BorderBrush' Value='" + bordaNormal + "'/></Trigger>" +
                "<Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Background' Value='" + pressPrefix + "'/></Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>";
            // The template binds Background and Padding, so the values set on the button above
            // still apply at rest.
            btn.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            return btn;
        }
    }
}
