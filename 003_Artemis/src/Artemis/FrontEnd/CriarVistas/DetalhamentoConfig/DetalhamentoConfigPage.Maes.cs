/*
 * Decides which parent plan views ("mothers" with dependent views) are empty and deletes them,
 * finds or creates the mother for a drawing scale, and builds the view list rows and the
 * configuration-source controls of the page. _LimparMaesVaziasAuto and _MaeVaziaDescartavel gather
 * the same facts per plan (session hierarchy, marker, dependent count, sheet placement, active
 * view) and let MaesVaziasCV judge them; only the bulk sweep deletes, inside one transaction, and
 * then drops the deleted ids from the shared _hierarquia and stale entries from
 * _vistasDisponiveis. _MaeDaEscala reuses a matching view or duplicates the current mother, and
 * _HerdarMarcador copies the marker onto the copy. The struck-through row state is always re-read
 * from the _obterRiscadas provider rather than kept locally. An imported configuration path is
 * only stored when picked; it is unpacked to a temporary folder when viewed (then deleted) or when
 * resolved (cleanup handed to the caller).
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    public partial class DetalhamentoConfigPage
    {
        /// <summary>Veredito com a decisão exposta (D-066) - para o trilho do diagnóstico dizer POR QUE reprovou.</summary>
        internal static bool _MaeVaziaDescartavel(Autodesk.Revit.DB.ViewPlan mae, out string motivo, out global::CriarVistas.VereditoMaeVazia veredito, Autodesk.Revit.DB.Document _doc, Dictionary<long, global::CriarVistas.HierarquiaVista> _hierarquia)
        {
            // Both outputs get defaults first, so every early return below reports the NaoEMae
            // verdict.
            motivo = null;
            veredito = global::CriarVistas.VereditoMaeVazia.NaoEMae;
            // A null view is rejected with its own reason text instead of throwing on mae.Id.
            if (mae == null) { motivo = "vista nula"; return false; }
            bool maeNaSessao = false;
            // The session flag is only taken from hierarchy entries built in this session; an
            // entry rebuilt from the marker (VeioDoMarcador) or a missing one leaves it false.
            long __vid = Autodesk.Revit.DB.ElementIdCompat.ValorId(((Autodesk.Revit.DB.Element)mae).Id);
            { global::CriarVistas.HierarquiaVista __h; if (_hierarquia != null && _hierarquia.TryGetValue(__vid, out __h) && __h != null && !__h.VeioDoMarcador) maeNaSessao = __h.EhMaeDeDependentes; }
            // Facts start from the marker stored on this one view, its numeric id and its name.
            var fatosMae = global::CriarVistas.MaesVaziasCV.FatosDaMarca(Artemis.Shared.MarcadorVistaRaltaTix.Ler(mae), __vid, ((Autodesk.Revit.DB.Element)mae).Name, maeNaSessao);
            // Views that MaesVaziasCV does not treat as candidates stop here, before any dependent
            // or sheet lookup.
            if (!global::CriarVistas.MaesVaziasCV.Interessa(fatosMae.Nome, fatosMae.MaeNaSessao, fatosMae.PapelMarcado)) { motivo = "nao e vista-mae"; return false; }
            var dids = ((Autodesk.Revit.DB.View)mae).GetDependentViewIds();
            // A null id collection counts as zero dependents.
            fatosMae.Dependentes = dids != null ? dids.Count : 0;
            // The viewport scan over the whole document runs only when there are no dependents;
            // with dependents EmPrancha stays false.
            fatosMae.EmPrancha = fatosMae.Dependentes == 0 &&
                new Autodesk.Revit.DB.FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Viewport)).Cast<Autodesk.Revit.DB.Viewport>().Any(vp => vp.ViewId == mae.Id);
            fatosMae.EhAtiva = _doc.ActiveView != null && _doc.ActiveView.Id == mae.Id;
            // Julgar fills motivo with the reason, so callers can log why a view was kept even
            // when this returns false.
            veredito = global::CriarVistas.MaesVaziasCV.Julgar(fatosMae, out motivo);
            // Only the Apagar verdict counts as discardable; every other verdict returns false.
            return veredito == global::CriarVistas.VereditoMaeVazia.Apagar;
        }

        // Varre as plantas UMA vez por sessão de "Vistas Criadas": as vistas-mãe que
        // o plano julgar vazias são apagadas numa transação só.
        private void _LimparMaesVaziasAuto()
        {
            // The flag is set before any work, so a sweep that fails while reading is not retried
            // in the same session.
            if (_maesVarridas) return;
            _maesVarridas = true;
            // fatos receives a fact for every non-template plan; idsPorValor only holds the plans
            // that passed Interessa, mapping the numeric id back to the ElementId needed by
            // Delete.
            var fatos = new List<global::CriarVistas.FatosMaeVazia>();
            var idsPorValor = new Dictionary<long, Autodesk.Revit.DB.ElementId>();
            try
            {
                // All markers are read once for the document instead of once per plan, unlike the
                // single-view check.
                var marcas = Artemis.Shared.MarcadorVistaRaltaTix.LerTodas(_doc);
                // Sheet placement is collected once into a set of view ids, replacing the per-view
                // viewport scan of _MaeVaziaDescartavel.
                var emPrancha = new HashSet<long>();
                foreach (var vp in new Autodesk.Revit.DB.FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Viewport)).Cast<Autodesk.Revit.DB.Viewport>())
                    emPrancha.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(vp.ViewId));
                // long.MinValue stands for "no active view", so no plan id compares equal to it.
                long ativa = _doc.ActiveView != null ? Autodesk.Revit.DB.ElementIdCompat.ValorId(_doc.ActiveView.Id) : long.MinValue;
                // View templates are never candidates.
                foreach (var planta in new Autodesk.Revit.DB.FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.ViewPlan)).Cast<Autodesk.Revit.DB.ViewPlan>().Where(x => !x.IsTemplate))
                {
                    long id = Autodesk.Revit.DB.ElementIdCompat.ValorId(planta.Id);
                    bool maeNaSessao = false;
                    global::CriarVistas.HierarquiaVista h;
                    // Same rule as the single-view check: only a hierarchy entry built in this
                    // session can mark the plan as a mother.
                    if (_hierarquia != null && _hierarquia.TryGetValue(id, out h) && h != null && !h.VeioDoMarcador) maeNaSessao = h.EhMaeDeDependentes;
                    var fato = global::CriarVistas.MaesVaziasCV.Fatos(marcas, id, planta.Name, maeNaSessao);
                    // Dependents, sheet placement and active state are filled only for candidates;
                    // the other facts keep their defaults.
                    if (global::CriarVistas.MaesVaziasCV.Interessa(fato.Nome, fato.MaeNaSessao, fato.PapelMarcado))
                    {
                        var dids = planta.GetDependentViewIds();
                        fato.Dependentes = dids != null ? dids.Count : 0;
                        fato.EmPrancha = emPrancha.Contains(id);
                        fato.EhAtiva = id == ativa;
                        idsPorValor[id] = planta.Id;
                    }
                    // Non-candidate facts are still passed to Planejar along with the candidates.
                    fatos.Add(fato);
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading aborts the sweep before a transaction is opened, so
                // nothing is deleted.
                global::CriarVistas.DiagVistas.Erro("_LimparMaesVaziasAuto/coleta", ex);
                global::CriarVistas.DiagVistas.Log("maes vazias (D-048): leitura falhou - nada apagado");
                return;
            }
            // Planejar chooses which ids to delete from the facts; this method only executes that
            // plan.
            var planoMaes = global::CriarVistas.MaesVaziasCV.Planejar(fatos);
            var apagadas = new List<long>();
            if (planoMaes.Apagar.Count > 0)
            {
                // All deletions share one transaction, so a failure of the transaction itself
                // undoes every one of them.
                using (var t = new Autodesk.Revit.DB.Transaction(_doc, "RaltaTix — Limpar vistas-mae vazias"))
                {
                    try
                    {
                        t.Start();
                        foreach (long id in planoMaes.Apagar)
                        {
                            Autodesk.Revit.DB.ElementId eid;
                            // An id without a recorded ElementId (a plan that did not pass
                            // Interessa) is skipped rather than deleted.
                            if (!idsPorValor.TryGetValue(id, out eid)) continue;
                            try
                            {
                                // A failure on one view is logged and the loop goes on; the
                                // deletions that did succeed are still committed.
                                _doc.Delete(eid);
                                apagadas.Add(id);
                            }
                            catch (Exception ex) { global::CriarVistas.DiagVistas.Erro("_LimparMaesVaziasAuto/" + id, ex); }
                        }
                        t.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Rollback is attempted only while the transaction is still started; any
                        // error from the rollback itself is swallowed.
                        try { if (t.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) t.RollBack(); } catch { }
                        // After a rollback nothing was deleted, so the list is emptied and neither
                        // the hierarchy nor the log reports deletions.
                        apagadas.Clear();
                        global::CriarVistas.DiagVistas.Erro("_LimparMaesVaziasAuto/transacao", ex);
                    }
                }
                if (_hierarquia != null)
                {
                    // Deleted mothers are removed from the shared hierarchy so later lookups do
                    // not find them as session mothers.
                    foreach (long id in apagadas) _hierarquia.Remove(id);
                }
            }
            // The summary line is written even when the plan had nothing to delete.
            global::CriarVistas.DiagVistas.Log(global::CriarVistas.MaesVaziasCV.LinhaLog(planoMaes, apagadas));
            // With no deletion the available-view list is left untouched.
            if (apagadas.Count == 0) return;
            // Reading Name of a view deleted above throws in the Revit API, so this filter drops
            // the wrappers of deleted views and keeps only the live ones.
            _vistasDisponiveis = _vistasDisponiveis.Where(x =>
            {
                try { _ = x.Name; return true; }
                catch { return false; }
            }).ToList();
        }

        /// <summary>
        /// Overload that finds the old mother's hierarchy entry by its id and then delegates to the
        /// entry-based overload.
        /// </summary>
        internal static void _RegistrarMae(Autodesk.Revit.DB.ViewPlan maeNova, Autodesk.Revit.DB.ElementId idMaeAntiga, Dictionary<long, global::CriarVistas.HierarquiaVista> _hierarquia)
        {
            if (maeNova == null || _hierarquia == null) return;
            global::CriarVistas.HierarquiaVista velha = null;
            try
            {
                // A null id becomes -1 and any id not above zero skips the lookup, leaving velha
                // null.
                long __ant = idMaeAntiga != null ? Autodesk.Revit.DB.ElementIdCompat.ValorId(idMaeAntiga) : -1L;
                if (__ant > 0) _hierarquia.TryGetValue(__ant, out velha);
            }
            catch { }
            // When no old entry was found the new mother is still registered, just without
            // inherited fields.
            _RegistrarMae(maeNova, velha, _hierarquia);
        }
        internal static void _RegistrarMae(Autodesk.Revit.DB.ViewPlan maeNova, global::CriarVistas.HierarquiaVista velha, Dictionary<long, global::CriarVistas.HierarquiaVista> _hierarquia)
        {
            // Without a view or a hierarchy there is nothing to register.
            if (maeNova == null || _hierarquia == null) return;
            try
            {
                long __id = Autodesk.Revit.DB.ElementIdCompat.ValorId(maeNova.Id);
                // An existing entry is never overwritten; the first registration of an id wins.
                if (_hierarquia.ContainsKey(__id)) return;
                _hierarquia[__id] = new global::CriarVistas.HierarquiaVista
                {
                    // Floor, area and discipline come from the old mother when known; Sub and
                    // Detalhe are cleared because a mother does not carry them, and
                    // EhMaeDeDependentes is set so later sweeps treat it as a session mother.
                    Pavimento = velha != null ? velha.Pavimento : null,
                    Area = velha != null ? velha.Area : null,
                    Sub = null, Detalhe = null,
                    Disciplina = velha != null ? velha.Disciplina : null,
                    EhMaeDeDependentes = true
                };
            }
            catch { }
        }

        // A mãe de desenho da escala pedida; nome-alvo ocupado por outra vista → null.
        internal static Autodesk.Revit.DB.ViewPlan _MaeDaEscala(Autodesk.Revit.DB.ViewPlan maeAtual, int escala, out bool criada, Autodesk.Revit.DB.Document _doc)
        {
            // criada is true only on the path that duplicates a new view.
            criada = false;
            // The plan is built from the identities of the whole document read now; maeAtual must
            // not be null, since its Id is read here.
            var __plano = global::CriarVistas.IdentidadeVistaCV.PlanejarMaeDaEscala(
                global::CriarVistas.IdentidadeVistaRevitCV.LerDocumento(_doc, true),
                Autodesk.Revit.DB.ElementIdCompat.ValorId(maeAtual.Id), escala);
            // A positive UsarId means an existing view already fits the requested scale.
            if (__plano.UsarId > 0)
            {
                // When the match is the current mother itself it is returned as is, with no
                // lookup.
                if (__plano.UsarId == Autodesk.Revit.DB.ElementIdCompat.ValorId(maeAtual.Id)) return maeAtual;
                // If the id no longer resolves to a plan view, the code falls through to the name
                // and creation checks below.
                var __exist = _doc.GetElement(Autodesk.Revit.DB.ElementIdCompat.DeId(__plano.UsarId)) as Autodesk.Revit.DB.ViewPlan;
                if (__exist != null)
                {
                    // D-057: achada PELO MARCADOR sob OUTRO nome = renomeada à mão.
                    // NÃO cria outra vista: só loga.
                    if (__plano.Como == global::CriarVistas.ComoCasouCV.PeloMarcador && !string.Equals(((Autodesk.Revit.DB.Element)__exist).Name, __plano.NomeAlvo, System.StringComparison.Ordinal))
                        global::CriarVistas.DiagVistas.Log("Escala: mae 1:" + escala + " achada pelo marcador como \"" + __exist.Name + "\" (renomeada a mao) - nenhuma mae nova");
                    // An existing match is reused even when it was found only through its marker
                    // under another name.
                    return __exist; // Casa(id) com dono é ESTE → não cria gêmea (D-056/D-057)
                }
            }
            // The target name belongs to another view, so no mother is prepared; for escala 50 the
            // log reads "mae 1:50 nao preparada".
            if (__plano.Como == global::CriarVistas.ComoCasouCV.NomeOcupado)
            {
                global::CriarVistas.DiagVistas.Log("Escala: mae 1:" + escala + " nao preparada - o nome \"" + __plano.NomeAlvo + "\" e de outra vista do RaltaTix (id " + __plano.OcupadoPor + ")");
                return null;
            }
            // Without a name to create with, null is returned rather than a duplicate with an
            // arbitrary name.
            if (string.IsNullOrEmpty(__plano.CriarComNome)) return null;
            // A plain Duplicate (not as dependent) modifies the document, so the caller must
            // already have a transaction open.
            var nova = _doc.GetElement(maeAtual.Duplicate(ViewDuplicateOption.Duplicate)) as Autodesk.Revit.DB.ViewPlan;
            if (nova == null) return null;
            nova.Name = __plano.CriarComNome;
            nova.Scale = escala;
            // The new mother takes the current mother's marker with the role "mae" and the scale
            // folded into Extra.
            _HerdarMarcador(nova, Artemis.Shared.MarcadorVistaRaltaTix.Ler(maeAtual), "mae", escalaMae: escala);
            criada = true;
            return nova;
        }

        /// <summary>
        /// Dá à vista NOVA a identidade do marcador da original: copia tudo, exceto
        /// Origem/CriadoEm (autoria da vista nova). Se 'papel' vier informado,
        /// substitui o Papel; com escalaMae, o Extra sai com a escala.
        /// Best-effort: nunca trava a duplicação.
        /// </summary>
        private static void _HerdarMarcador(Autodesk.Revit.DB.View nova, Artemis.Shared.MarcaVistaRaltaTix velha, string papel, int escalaMae = 0)
        {
            // A view without a marker, or a missing view, is left as it is.
            if (nova == null || velha == null) return;
            try
            {
                // Origem/CriadoEm são autoria da vista nova
                var copia = velha.Copia();
                copia.Origem = "CriarVistas/Escala";
                copia.CriadoEm = null;
                if (papel != null) copia.Papel = papel;
                // Both Extra rewrites run only when a mother scale is given; the second one works
                // on the result of the first. With the default 0, Extra is copied unchanged.
                if (escalaMae > 0) copia.Extra = global::CriarVistas.IdentidadeVistaCV.ExtraComEscala(copia.Extra, escalaMae);
                if (escalaMae > 0) copia.Extra = global::CriarVistas.PadraoNomeVistaCV.ExtraNaEscala(copia.Extra, escalaMae); // D-115: o sufixo de escala da mãe da ESCALA
                // Writing the marker onto the new view is what lets later marker reads find it
                // under its inherited identity.
                Artemis.Shared.MarcadorVistaRaltaTix.Marcar(nova, copia);
                global::CriarVistas.DiagVistas.Log("Escala: marcador RaltaTix herdado por \"" + nova.Name + "\" (papel " + copia.Papel + ")");
            }
            catch (Exception ex) { global::CriarVistas.DiagVistas.Erro("_HerdarMarcador", ex); }
        }

        /// <summary>Estilo das linhas de vista-pranchável: itens do ListBox com leve destaque.</summary>
        private static Style _EstiloLinhaVista()
        {
            // The row template draws a rounded border with a transparent 3-pixel left edge; hover
            // changes only the background, while selection changes the background and colours that
            // left edge as an accent bar.
            const string XamlLinha = @"<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"" TargetType=""ListBoxItem""><Setter Property=""Padding"" Value=""8,10,10,11""/><Setter Property=""Cursor"" Value=""Hand""/><Setter Property=""Margin"" Value=""0,3,0,3""/><Setter Property=""HorizontalContentAlignment"" Value=""Stretch""/><Setter Property=""Template""><Setter.Value><ControlTemplate TargetType=""ListBoxItem""><Border x:Name=""bd"" CornerRadius=""7"" Background=""Transparent"" BorderThickness=""3,0,0,0"" BorderBrush=""Transparent"" Padding=""{TemplateBinding Padding}""><ContentPresenter VerticalAlignment=""Center""/></Border><ControlTemplate.Triggers><Trigger Property=""IsMouseOver"" Value=""True""><Setter TargetName=""bd"" Property=""Background"" Value=""#F4F8FF""/></Trigger><Trigger Property=""IsSelected"" Value=""True""><Setter TargetName=""bd"" Property=""Background"" Value=""#EAF2FF""/><Setter TargetName=""bd"" Property=""BorderBrush"" Value=""#1464BE""/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";
            // The XAML is parsed on every call, so each call returns a new Style instance.
            return (System.Windows.Style)System.Windows.Markup.XamlReader.Parse(XamlLinha);
        }

        private bool _PassaFiltroDisciplina(Autodesk.Revit.DB.View v)
        {
            // With no discipline filters, or with no view, every row passes.
            if (_filtrosDisciplina.Count == 0 || v == null) return true;
            string sigla;
            // Views whose discipline is null or cannot be read fall into the "Sem disciplina"
            // bucket, so that checkbox can filter them too.
            try { sigla = Artemis.FrontEnd.Shared.DisciplinaVista.SiglaDe(v) ?? "Sem disciplina"; }
            catch { sigla = "Sem disciplina"; }
            System.Windows.Controls.CheckBox cb;
            // A discipline with no checkbox is never filtered out.
            if (!_filtrosDisciplina.TryGetValue(sigla, out cb) || cb == null) return true;
            // An unset (null) checkbox counts as unchecked and hides the view.
            return cb.IsChecked == true;
        }

        /// <summary>Selo da disciplina na cor dela.</summary>
        private System.Windows.Controls.Border _MakeSeloDisciplina(Autodesk.Revit.DB.View v)
        {
            // Null means "no badge"; callers get null for a null view, a read failure or a view
            // without discipline, and unlike the filter there is no "Sem disciplina" badge.
            if (v == null) return null;
            string sigla;
            try { sigla = Artemis.FrontEnd.Shared.DisciplinaVista.SiglaDe(v); }
            catch { return null; }
            if (sigla == null) return null;
            // The badge colour is looked up from the discipline abbreviation.
            System.Windows.Media.Color cor = Artemis.FrontEnd.Shared.DisciplinasVista.CorDe(sigla);
            return new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(cor),
                CornerRadius = new System.Windows.CornerRadius(4),
                Padding = new System.Windows.Thickness(7, 2, 7, 3),
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = sigla, FontSize = 9, FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White
                }
            };
        }

        private System.Windows.Controls.Border _MakeTipoBadge(Autodesk.Revit.DB.ViewType vt)
        {
            string texto; System.Windows.Media.Brush bg;
            // Floor, engineering and ceiling plans share the "PB" label; any view type not listed
            // falls back to "VW".
            switch (vt)
            {
                case Autodesk.Revit.DB.ViewType.FloorPlan:
                case Autodesk.Revit.DB.ViewType.EngineeringPlan:
                case Autodesk.Revit.DB.ViewType.CeilingPlan:
                    texto = "PB"; bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 120, 200)); break;
                case Autodesk.Revit.DB.ViewType.Section:
                    texto = "CT"; bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 120, 32)); break;
                case Autodesk.Revit.DB.ViewType.Elevation:
                    texto = "EL"; bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 160, 80)); break;
                case Autodesk.Revit.DB.ViewType.ThreeD:
                    texto = "3D"; bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 79, 160)); break;
                case Autodesk.Revit.DB.ViewType.Detail:
                    texto = "DT"; bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 136, 112)); break;
                case Autodesk.Revit.DB.ViewType.AreaPlan:
                    texto = "AR"; bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(136, 136, 136)); break;
                default:
                    texto = "VW"; bg = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 120, 144)); break;
            }
            // MinWidth keeps the short labels the same width so the columns after them line up.
            return new System.Windows.Controls.Border
            {
                Background = bg,
                CornerRadius = new System.Windows.CornerRadius(5),
                Padding = new System.Windows.Thickness(7, 2, 7, 3),
                Margin = new System.Windows.Thickness(2, 0, 14, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MinWidth = 26,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = texto, FontSize = 9, FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
        }

        private void _ToggleAllVistas(bool check)
        {
            // Nothing happens before the list box exists.
            if (_lstVistas == null) return;
            foreach (object obj in _lstVistas.Items)
            {
                var item = obj as System.Windows.Controls.ListBoxItem;
                // Disabled rows, items that are not ListBoxItems and rows whose Tag is not a View
                // keep their selection.
                if (item != null && item.IsEnabled)
                {
                    var v = item.Tag as Autodesk.Revit.DB.View;
                    if (v != null) item.IsSelected = check;
                }
            }
        }

        // Reavalia riscado/destaque de TODAS as linhas a partir do estado atual
        // (fonte única: leitor/marcador). O riscado nunca é "acumulado".
        private System.Collections.Generic.HashSet<long> _RiscadasAgora()
        {
            // With no provider, or with the status column at zero width, nothing is struck.
            if (_obterRiscadas == null || _largStatus <= 0) return new System.Collections.Generic.HashSet<long>();
            try
            {
                // A null result from the provider is treated as an empty set.
                return _obterRiscadas() ?? new System.Collections.Generic.HashSet<long>();
            }
            catch (Exception ex)
            {
                // A failing provider is logged and treated as "no row struck", so row rendering
                // never fails on it.
                global::CriarVistas.DiagVistas.Erro("Status/ler", ex);
                return new System.Collections.Generic.HashSet<long>();
            }
        }

        /// <summary>Risca/desrisca uma vista; o stripe persiste no MARCADOR do modelo.</summary>
        private void _MarcarStatus(long id, bool riscar)
        {
            // The callback persists the change; the finally block re-reads the state so the rows
            // show what the provider reports, even when the callback failed.
            try { _aoMarcarStatus?.Invoke(id, riscar); }
            catch (Exception ex) { global::CriarVistas.DiagVistas.Erro("Status/clique " + id, ex); }
            finally { _ReaplicarRiscadoEmTodas(); }
        }

        private void _ReaplicarRiscadoEmTodas()
        {
            // Skipped when the list is missing or the status column is hidden, matching the empty
            // set of _RiscadasAgora.
            if (_lstVistas == null || _largStatus <= 0) return;
            System.Collections.Generic.HashSet<long> set = _RiscadasAgora();
            foreach (object obj in _lstVistas.Items)
            {
                var lbi = obj as System.Windows.Controls.ListBoxItem;
                var grid = lbi != null ? (lbi.Content as System.Windows.Controls.Grid) : null;
                // Only rows whose Grid carries a PartesLinha in its Tag hold a view id and can be
                // struck; other items are skipped.
                var partes = grid != null ? (grid.Tag as PartesLinha) : null;
                if (partes == null) continue;
                // Every row is set from the current set, striking or clearing it, so nothing from
                // an earlier pass remains.
                _AplicarRiscado(grid, set.Contains(partes.Id));
            }
        }

        private void _AtualizarModoConfig()
        {
            bool isDark = ArtemisTheme.IsEscuro;
            // The saved-configuration radio button decides the mode; anything other than checked
            // means import mode.
            bool usarSalva = _rbUsarSalva.IsChecked == true;

            // The summary panel and the saved-preferences button are enabled only in saved mode,
            // the import button only in import mode.
            _painelResumo.Visibility = usarSalva ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _btnImportar.IsEnabled    = !usarSalva;
            _btnVerPrefSalva.IsEnabled = usarSalva;

            // Estilo visual do botão
            if (_btnImportar.IsEnabled)
            {
                // The enabled import button uses a green fill with separate values for the dark
                // and the light theme.
                _btnImportar.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(
                        isDark ? (byte)46  : (byte)26,
                        isDark ? (byte)176 : (byte)136,
                        isDark ? (byte)94  : (byte)112));
                _btnImportar.Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                // The disabled look uses a muted background and the hint text brush of the theme.
                _btnImportar.Background = isDark
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 33, 60))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 238, 244));
                _btnImportar.Foreground = ArtemisTheme.TextoDicaBrush;
            }

            // Visibilidade do botão "Ver Preferências" do importado
            if (!usarSalva && _caminhoConfigImportada != null)
            {
                // The imported-preferences button appears only in import mode after a file was
                // picked.
                _btnVerPrefImportada.Visibility = System.Windows.Visibility.Visible;
                _btnVerPrefImportada.IsEnabled = true;
            }
            else
            {
                // Otherwise it is collapsed; IsEnabled is left as it was.
                _btnVerPrefImportada.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void _OnImportarConfig(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Selecionar Arquivo de Configuração",
                Filter = "RaltaTix (*.artemis;*.zip;*.cfg)|*.artemis;*.zip;*.cfg|Pacote RaltaTix (*.artemis)|*.artemis|Pacote ZIP (*.zip)|*.zip|Configuracao (*.cfg)|*.cfg|Todos os arquivos (*.*)|*.*",
                DefaultExt = ".artemis"
            };
            // Cancelling the dialog keeps any previously imported path.
            if (dlg.ShowDialog() == true)
            {
                // Only the path is stored; the file is not read until it is viewed or resolved.
                _caminhoConfigImportada = dlg.FileName;
                // The import status label is used when present; otherwise the general
                // configuration label shows the file name.
                if (_lblImportStatus != null)
                {
                    _lblImportStatus.Text       = "Importado: " + System.IO.Path.GetFileName(_caminhoConfigImportada);
                    _lblImportStatus.Foreground = ArtemisTheme.AccentBrush;
                }
                else
                {
                    _lblConfigStatus.Text = "Configuração importada: " + System.IO.Path.GetFileName(_caminhoConfigImportada);
                    _lblConfigStatus.Foreground = ArtemisTheme.AccentBrush;
                }
                // The imported-preferences button is shown as soon as a file is picked.
                _btnVerPrefImportada.Visibility = System.Windows.Visibility.Visible;
                _btnVerPrefImportada.IsEnabled = true;
            }
        }

        private void _OnVerPreferenciasSalva(object sender, System.Windows.RoutedEventArgs e)
        {
            // The host window is hidden while the modal preferences window is open.
            OnHideWindow?.Invoke();
            try
            {
                _AbrirGerenciarEAplicar();
            }
            catch (Exception ex)
            {
                // Logging is wrapped on its own, so a logging failure cannot stop the error
                // dialog.
                try { global::CriarVistas.DiagVistas.Erro("_OnVerPreferenciasSalva", ex); } catch { }
                DialogoAviso.Erro(null,
                    "A janela do Criar Vistas volta em seguida. Tente o Gerenciar de novo; se repetir, reinicie o Revit.",
                    "Não foi possível abrir as Preferências", new OpcoesAviso { Detalhes = ex.Message });
            }
            // The window is shown again whether opening succeeded or failed.
            OnShowWindow?.Invoke();
        }

        private void _AbrirGerenciarEAplicar()
        {
            var viewer = new PreferenciasViewer(_doc);
            // ShowDialog blocks until the preferences window closes, so its results are read
            // afterwards.
            viewer.ShowDialog();
            // "Use once" keeps the edited values in _valoresTemporarios; saving as a template only
            // updates the label text and colour.
            if (viewer.UsarUmaVez && viewer.ValoresEditados != null)
            {
                _valoresTemporarios = viewer.ValoresEditados;
                _lblConfigStatus.Text = "Configuração temporaria definida (Utilizar uma vez).";
                _lblConfigStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(ArtemisTheme.IsEscuro ? (byte)255 : (byte)200, ArtemisTheme.IsEscuro ? (byte)176 : (byte)138, ArtemisTheme.IsEscuro ? (byte)76  : (byte)30));
            }
            else if (viewer.SalvouComoModelo)
            {
                _lblConfigStatus.Text = "Modelo salvo. Configuração atualizada.";
                _lblConfigStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(ArtemisTheme.IsEscuro ? (byte)76 : (byte)40, ArtemisTheme.IsEscuro ? (byte)217 : (byte)160, ArtemisTheme.IsEscuro ? (byte)140 : (byte)80));
            }
        }

        private void _OnVerPreferenciasImportada(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without an imported path the click does nothing.
            if (string.IsNullOrEmpty(_caminhoConfigImportada)) return;

            string cfgPath = _caminhoConfigImportada;
            string tmpDir = null;
            bool janelaOculta = false;
            try
            {
                string ext = System.IO.Path.GetExtension(_caminhoConfigImportada).ToLowerInvariant();
                // Package extensions are unpacked to a temporary folder and cfgPath is replaced by
                // the extracted file; a .cfg path is used directly. The extension is lowercased,
                // so ".ZIP" also matches.
                if (ext == ".artemis" || ext == ".zip")
                    tmpDir = _DesempacotarImportLocal(_caminhoConfigImportada, out cfgPath, out _);

                // A missing configuration file returns early; the finally block still deletes the
                // temporary folder and the window was never hidden.
                if (!System.IO.File.Exists(cfgPath))
                {
                    DialogHelper.Aviso("RaltaTix", "O arquivo importado nao contem preferências.cfg valido.");
                    return;
                }

                OnHideWindow?.Invoke();
                // The flag makes sure the window is shown again only if it was hidden here.
                janelaOculta = true;

                // The imported file is opened read-only, so viewing cannot change it.
                var viewer = new PreferenciasViewer(_doc, cfgPath, somenteLeitura: true);
                viewer.ShowDialog();
            }
            catch (Exception ex)
            {
                DialogHelper.Aviso("RaltaTix", "Erro ao abrir pacote importado:\n" + ex.Message, isErro: true);
            }
            finally
            {
                if (tmpDir != null)
                {
                    // The temporary folder is deleted once the viewer closes or an error occurs; a
                    // failed delete is ignored.
                    try { System.IO.Directory.Delete(tmpDir, recursive: true); } catch { }
                }
            }
            if (janelaOculta) OnShowWindow?.Invoke();
        }

        /// <summary>
        /// Resolve a configuração ativa: se importado, desempacota (.artemis/.zip) e retorna
        /// dicionário de prefs. Chamado pelo Action quando "Confirmar e Gerar" é clicado.
        /// </summary>
        public DetalhamentoConfigPage.ImportResolved ResolverConfigImportada()
        {
            // Null means "no imported configuration": import mode not selected, no path, or the
            // file no longer exists.
            if (_rbImportar == null || _rbImportar.IsChecked != true) return null;
            if (string.IsNullOrEmpty(_caminhoConfigImportada)) return null;
            if (!System.IO.File.Exists(_caminhoConfigImportada)) return null;

            string cfgPath = _caminhoConfigImportada;
            string rvtPath = null;
            string tmpDir = null;
            try
            {
                string ext = System.IO.Path.GetExtension(_caminhoConfigImportada).ToLowerInvariant();
                if (ext == ".artemis" || ext == ".zip")
                    tmpDir = _DesempacotarImportLocal(_caminhoConfigImportada, out cfgPath, out rvtPath);

                if (string.IsNullOrEmpty(cfgPath) || !System.IO.File.Exists(cfgPath))
                    return null;

                var dict = new Dictionary<string, string>();
                foreach (string line in Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(cfgPath))
                {
                    // Blank lines and lines starting with "#" in the first column are skipped.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    int eq = line.IndexOf('=');
                    // eq >= 1 skips lines without '=' or with nothing before it; "Escala = 50"
                    // gives key "Escala" and value "50", and a repeated key keeps the last value.
                    if (eq >= 1) dict[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                // The temporary folder is not deleted here; its path goes back in TmpDirCleanup so
                // the caller can delete it after using the extracted files.
                return new DetalhamentoConfigPage.ImportResolved { Valores = dict, RvtSidecar = rvtPath, TmpDirCleanup = tmpDir };
            }
            catch (Exception)
            {
                // On failure the temporary folder is removed here, since no result carries it back
                // to the caller.
                if (tmpDir != null) { try { System.IO.Directory.Delete(tmpDir, recursive: true); } catch { } }
                return null;
            }
        }
    }
}
