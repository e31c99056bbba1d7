/*
 * Builds the list of color sources shown in the combo box (the Colorization tab config, saved
 * presets, the export 3D view, the active view and view templates) and recolors the loaded
 * systems, subtypes, pipe types and segments when the selection changes. Presets and imported
 * profile files become name-to-color maps that _AplicarMapaCores applies by name. The default
 * source reads config dictionaries keyed by ElementId and falls back to colors derived from names.
 * View sources sample pipe instances from the document and resolve the color that those pipes get
 * in the chosen view, falling back to gray. The fields _suprimirReaplicacaoInicial and _exportando
 * gate _AoTrocarFonteCores, and every color assignment sets both CorSugerida and CorEscolhida
 * before _RenderizarLista redraws the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Microsoft.Win32;
using Artemis.Exportar.IFCColorido;

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Base compartilhada das janelas de exportacao com cores. Concentra a
    /// troca de fonte de cores e o handler "Importar perfil de cores" para
    /// que o comportamento fique identico nas janelas.
    /// </summary>
    public abstract partial class ExportColoridoWindowBase : Window
    {
        // ====================================================================
        // Fonte de cores
        // ====================================================================

        /// <summary>
        /// Popula o ComboBox de fontes de cores e, opcionalmente, seleciona um
        /// item. selecionarPreset seleciona pelo NomePreset; selecionarLabel
        /// seleciona por label (usado so quando selecionarPreset esta vazio).
        /// ehRestauracaoDeAbertura sinaliza que veio da restauracao de sessao:
        /// se a fonte salva nao for achada, seleciona a primeira fonte sem
        /// reaplicar cores.
        /// </summary>
        private void _PopularFontesCores(string selecionarPreset = null, string selecionarLabel = null, bool ehRestauracaoDeAbertura = false)
        {
            // The list is rebuilt from scratch on every call, so repopulating does not duplicate
            // entries. Order matters: index 0 is the fallback selection here and the default that
            // _FonteAtual returns.
            _fontesCores.Clear();

            // Fonte 1 (sempre primeiro): Padrao Artemis (UsarColorizacaoTab=true).
            _fontesCores.Add(new FonteCoresItem
            {
                Label = "Padrao RaltaTix",
                Vista = null,
                UsarPrefs = false,
                UsarColorizacaoTab = true,
            });

            // Fonte 2..N: presets persistidos.
            try
            {
                // Each preset entry carries CaminhoPreset and NomePreset. A non-empty
                // CaminhoPreset is what sends it to the preset branch of _ReaplicarCoresAgora and
                // shows the preset management row. A failure while listing stops further presets
                // but keeps the entries already added.
                foreach (var preset in PresetsCores.Listar())
                {
                    _fontesCores.Add(new FonteCoresItem
                    {
                        Label = "Preset: " + preset.Nome,
                        Vista = null,
                        UsarPrefs = false,
                        CaminhoPreset = preset.Caminho,
                        NomePreset = preset.Nome,
                    });
                }
            }
            catch { /* falha de I/O nao impede o popular */ }

            // Vistas e templates.
            try
            {
                // IsValidObject is checked first because the stored view may have been deleted
                // since the window captured it, and reading Name on an invalid element throws.
                if (_view3D != null && _view3D.IsValidObject)
                    _fontesCores.Add(new FonteCoresItem
                    {
                        Label = "Vista 3D de exportacao: " + (_view3D.Name ?? "(sem nome)"),
                        Vista = _view3D,
                        UsarPrefs = false
                    });
            }
            catch { }
            try
            {
                var av = _doc.ActiveView;
                // The active view is skipped when it is the same element as the export 3D view, so
                // that view is not listed twice.
                if (av != null && (_view3D == null || av.Id != _view3D.Id))
                    _fontesCores.Add(new FonteCoresItem
                    {
                        Label = "Vista ativa: " + (av.Name ?? "(sem nome)"),
                        Vista = av,
                        UsarPrefs = false
                    });
            }
            catch { }
            try
            {
                // Templates flagged by EhModeloInterno are excluded. Ordering by name keeps
                // template positions stable between repopulations.
                var templates = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.IsTemplate && !Artemis.FrontEnd.Shared.ArtemisConfig.EhModeloInterno(v))
                    .OrderBy(v => v.Name);
                foreach (var t in templates)
                    _fontesCores.Add(new FonteCoresItem
                    {
                        Label = "Template: " + t.Name,
                        Vista = t,
                        UsarPrefs = false
                    });
            }
            catch { }

            // ItemsSource is cleared before it is reassigned because the same List instance is
            // reused and raises no change notifications; assigning the identical reference alone
            // would not refresh the items.
            _cboFonteCores.ItemsSource = null;
            _cboFonteCores.ItemsSource = _fontesCores;

            // Selecao inicial: por NomePreset quando passado, senao por label.
            // Sem match -> fica em Padrao RaltaTix.
            int idxSel = 0;
            // matchOk records whether the requested source was actually found, and only the
            // restore logic below uses it.
            bool matchOk = false;
            // A preset name takes precedence: when selecionarPreset is given, the label is never
            // tried. For example, a missing preset "Hidraulica" leaves index 0 selected even if
            // selecionarLabel would match another entry.
            if (!string.IsNullOrEmpty(selecionarPreset))
            {
                int idx = _fontesCores.FindIndex(f =>
                    string.Equals(f.NomePreset, selecionarPreset, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) { idxSel = idx; matchOk = true; }
            }
            else if (!string.IsNullOrEmpty(selecionarLabel))
            {
                int idx = _fontesCores.FindIndex(f =>
                    string.Equals(f.Label, selecionarLabel, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) { idxSel = idx; matchOk = true; }
            }

            // Modo restauracao: fonte salva nao achada -> seleciona sem
            // reaplicar cores.
            bool silenciarReaplicacao = ehRestauracaoDeAbertura && !matchOk;
            // The previous flag value is saved and restored in finally, so this call cannot clear
            // a suppression set by an outer caller.
            bool suprimirAnterior = _suprimirReaplicacaoInicial;
            // With ehRestauracaoDeAbertura true and no match, the first source is selected while
            // the flag is set. If _AoTrocarFonteCores runs, it then refreshes only the chip and
            // keeps the item colors as they are.
            if (silenciarReaplicacao) _suprimirReaplicacaoInicial = true;
            try
            {
                // Any exception that reaches this assignment from selection handling is shown in
                // the status label instead of propagating out of population.
                _cboFonteCores.SelectedIndex = idxSel;
            }
            catch (Exception ex)
            {
                try
                {
                    if (_lblStatus != null)
                        _lblStatus.Text = "Cores não reaplicadas: " + ex.Message;
                }
                catch { }
            }
            finally
            {
                // This runs even when the assignment throws, so the suppression never stays stuck
                // on.
                _suprimirReaplicacaoInicial = suprimirAnterior;
            }
        }

        /// <summary>
        /// Fonte selecionada no ComboBox; sem selecao, a primeira da lista.
        /// </summary>
        private FonteCoresItem _FonteAtual()
        {
            // Right after the ItemsSource reset nothing may be selected, so the first source
            // stands in for the selection. The result is null only when the list is empty.
            var item = _cboFonteCores.SelectedItem as FonteCoresItem;
            if (item == null && _fontesCores.Count > 0)
                item = _fontesCores[0];
            return item;
        }

        /// <summary>
        /// Troca de fonte: aplica imediatamente e persiste a ultima fonte.
        /// Ignorada durante a exportacao.
        /// </summary>
        private void _AoTrocarFonteCores()
        {
            // Source changes are ignored while exporting, so the colors used by a running export
            // are not changed under it.
            if (_exportando) return;
            if (_suprimirReaplicacaoInicial)
            {
                // Restauracao de sessao: so atualiza o indicador visual, sem
                // reaplicar cores.
                _ReaplicarCoresAgora(aplicarCores: false);
                // The suppressed path returns before saving, so a silent restore selection does
                // not overwrite the stored last source.
                return;
            }
            // Recoloring happens before persisting, so an I/O failure while saving cannot prevent
            // the visible change.
            _ReaplicarCoresAgora();
            // Only the Label is stored, and this is the form that the selecionarLabel lookup in
            // _PopularFontesCores compares against, case-insensitively.
            try { PresetsCores.SalvarUltimaFonte(_FonteAtual()?.Label); }
            catch { }
        }

        private void _ReaplicarCoresAgora(bool aplicarCores = true)
        {
            // With an empty source list there is nothing to apply, and the UI stays untouched.
            var fonte = _FonteAtual();
            if (fonte == null) return;

            // Reflete a fonte selecionada em _lblFonteAtual, com fade-in do chip.
            if (_lblFonteAtual != null && !string.IsNullOrEmpty(fonte.Label))
            {
                _lblFonteAtual.Text = fonte.Label;

                if (_chipFonteAtual != null)
                {
                    // Opacity is reset to 0 so the chip fades in again on every change, even if it
                    // was already visible. BeginAnimation replaces any fade still running on the
                    // property.
                    _chipFonteAtual.Opacity = 0.0;
                    var aparece = new DoubleAnimation
                    {
                        From = 0.0,
                        To = 1.0,
                        Duration = TimeSpan.FromMilliseconds(220),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    _chipFonteAtual.BeginAnimation(OpacityProperty, aparece);
                }
            }

            // Linha de gestao de preset so aparece quando a fonte atual eh preset.
            if (_linhaGerirPreset != null)
            {
                // The management row is tied to CaminhoPreset rather than to the label, so only
                // entries built from persisted presets show it.
                _linhaGerirPreset.Visibility = string.IsNullOrEmpty(fonte.CaminhoPreset)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            // From here on, item colors are modified; the suppressed restore path stops after the
            // UI updates above.
            if (!aplicarCores) return;

            // Preset: le, parseia e aplica o mapa de cores.
            if (!string.IsNullOrEmpty(fonte.CaminhoPreset))
            {
                try
                {
                    // The preset file content goes through the same format-detecting parser used
                    // for non-.cfg imports, so a preset can be in any format that parser accepts.
                    string conteudo = PresetsCores.Ler(fonte.CaminhoPreset);
                    var mapa = _DetectarEParsearMapaCores(conteudo);
                    int aplicados = _AplicarMapaCores(mapa);
                    _RenderizarLista();
                    // The status line is written only when there was no collection error, so an
                    // existing collection error message stays visible.
                    if (!_erroDeColeta)
                        _lblStatus.Text = aplicados > 0
                            ? "Preset \"" + fonte.NomePreset + "\": " + aplicados + " itens coloridos."
                            : "Preset \"" + fonte.NomePreset + "” lido, mas nenhum item deste modelo bateu.";
                }
                catch (Exception ex)
                {
                    _lblStatus.Text = "Erro ao ler o preset: " + ex.Message;
                }
                // The method returns after a preset whether it succeeded or failed; a failed
                // preset does not fall through to the view-based logic.
                return;
            }

            // Fonte padrao (UsarColorizacaoTab=true): cores lidas do cfg
            // "todos" da aba Colorizacao.
            if (fonte.UsarColorizacaoTab)
            {
                Dictionary<ElementId, Color> corPorSistema;
                Dictionary<ElementId, Color> corPorTipo;
                AplicadorColorizacaoVistas.LerCoresDoCfg("todos",
                    out corPorSistema, out corPorTipo);

                // Sistemas + SubTipos via lookup direto.
                foreach (var s in _sistemas)
                {
                    // Sistema pai: lookup por SystemTypeId.
                    if (s.SystemTypeId != null
                        && corPorSistema.TryGetValue(s.SystemTypeId, out var corS))
                    {
                        // Both the suggested and the chosen color are overwritten, so any manual
                        // choice made earlier is replaced by the config color.
                        s.CorSugerida = corS;
                        s.CorEscolhida = corS;
                    }
                    else
                    {
                        // Fallback: PadraoArtemis derivado do nome do sistema.
                        var hex = AplicadorColorizacaoVistas.ResolverPadraoArtemis(s.Nome);
                        // The fallback hex comes from the system name. If HexToRevitColor returns
                        // null, the system keeps whatever colors it had before.
                        var fb = AplicadorColorizacaoVistas.HexToRevitColor(hex);
                        if (fb != null) { s.CorSugerida = fb; s.CorEscolhida = fb; }
                    }

                    // SubTipos: mesmo lookup por TipoId.
                    if (s.SubTipos != null)
                    {
                        // Subtypes look up corPorTipo by their own TipoId, so two subtypes of the
                        // same pipe type under different systems get the same color.
                        foreach (var sub in s.SubTipos)
                        {
                            if (sub.TipoId != null
                                && corPorTipo.TryGetValue(sub.TipoId, out var corST))
                            {
                                sub.CorSugerida = corST;
                                sub.CorEscolhida = corST;
                            }
                            // Sem fallback: subtipo sem cor na Colorizacao
                            // fica como esta.
                        }
                    }
                }

                // Tipos de Tubo via lookup direto.
                foreach (var tp in _tipos)
                {
                    // Pipe types use the same type dictionary as subtypes, with the name-based
                    // fallback applied when the id is null or missing.
                    if (tp.TipoId != null
                        && corPorTipo.TryGetValue(tp.TipoId, out var corT))
                    {
                        tp.CorSugerida = corT;
                        tp.CorEscolhida = corT;
                    }
                    else
                    {
                        var hex = AplicadorColorizacaoVistas.ResolverPadraoArtemis(tp.Nome);
                        var fb = AplicadorColorizacaoVistas.HexToRevitColor(hex);
                        if (fb != null) { tp.CorSugerida = fb; tp.CorEscolhida = fb; }
                    }
                }

                // Segmentos: sem cor por segmento na Colorizacao, usa o
                // PadraoArtemis derivado do nome.
                foreach (var seg in _segmentos)
                {
                    // Segments never read the config dictionaries; only the name-derived default
                    // applies, and a null conversion leaves them unchanged.
                    var hex = AplicadorColorizacaoVistas.ResolverPadraoArtemis(seg.Nome);
                    var c = AplicadorColorizacaoVistas.HexToRevitColor(hex);
                    if (c != null) { seg.CorSugerida = c; seg.CorEscolhida = c; }
                }

                // The list is rendered once after all three collections are updated, not once per
                // item.
                _RenderizarLista();
                if (!_erroDeColeta)
                    _lblStatus.Text = "Cores carregadas da aba Colorizacao (preferências.cfg).";
                return;
            }

            // UsarPrefs forces view-less resolution even when the entry has a Vista. In that case
            // every cor == null check below takes the provider branch.
            var viewSel = fonte.UsarPrefs ? null : fonte.Vista;
            // Cor neutra (cinza) quando a vista selecionada nao resolve cor.
            Color corNeutro = new Color(156, 163, 175);

            // Each system runs in its own try block, so one failing system is skipped without
            // stopping the rest. A skipped system keeps its previous colors.
            foreach (var sis in _sistemas)
            {
                try
                {
                    Color cor = null;
                    if (viewSel != null)
                    {
                        // Up to 30 pipes are sampled, one per distinct pipe type first, so the
                        // view-based resolution sees the different types used by the system.
                        var amostrasSis = _PegarAmostrasDoSistema(sis.SystemTypeId, 30);
                        cor = CoresDefaultProvider.ResolverCorPorVistaMultiAmostra(_doc, viewSel, amostrasSis);
                    }

                    // Sem vista: resolve pelo provedor a partir de um tubo de amostra.
                    if (cor == null && viewSel == null)
                    {
                        var amostraSis = _PegarTuboAmostraDoSistema(sis.SystemTypeId);
                        // Without a view, the provider gets the system name, classification, type
                        // id and one sample pipe, which may be InvalidElementId when the system
                        // has no pipes.
                        cor = CoresDefaultProvider.ResolverCor(_doc, viewSel, sis.Nome, sis.Classificacao, sis.SystemTypeId, amostraSis);
                    }
                    else if (cor == null && viewSel != null)
                    {
                        // Vista sem cor resolvida: cor neutra.
                        cor = corNeutro;
                    }

                    // cor can be null only on the view-less path when the provider returns
                    // nothing. The system then keeps its previous colors.
                    if (cor != null) { sis.CorSugerida = cor; sis.CorEscolhida = cor; }

                    // Subtipos: tenta resolucao especifica antes da resolucao por vista.
                    if (sis.SubTipos != null)
                    {
                        foreach (var sub in sis.SubTipos)
                        {
                            // Subtype colors are cleared for every source on this path. Without a
                            // view they are never resolved again, so they stay null.
                            sub.CorSugerida = null;
                            sub.CorEscolhida = null;

                            if (viewSel != null)
                            {
                                // Each subtype has its own try block, so a failure leaves only
                                // that subtype null.
                                try
                                {
                                    var amostrasSub = _PegarAmostrasDoSistemaETipo(sis.SystemTypeId, sub.TipoId, 20);
                                    // The parent color is passed to the specific resolver first;
                                    // only if that yields nothing is the generic multi-sample
                                    // resolution used on the same up to 20 samples.
                                    Color corSub = CoresDefaultProvider.ResolverCorEspecificaSubtipo(_doc, viewSel, amostrasSub, cor);
                                    if (corSub == null)
                                        corSub = CoresDefaultProvider.ResolverCorPorVistaMultiAmostra(_doc, viewSel, amostrasSub);
                                    // Cor igual a do sistema pai fica null
                                    // para evitar duplicacao.
                                    if (corSub != null && !_CoresIguais(corSub, cor))
                                    {
                                        sub.CorSugerida = corSub;
                                        sub.CorEscolhida = corSub;
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
                catch { }
            }

            foreach (var tp in _tipos)
            {
                try
                {
                    Color cor = null;
                    if (viewSel != null)
                    {
                        // Type samples are diversified by MEP system instead of by type, since all
                        // of them share the same type.
                        var amostrasTipo = _PegarAmostrasDoTipo(tp.TipoId, 30);
                        cor = CoresDefaultProvider.ResolverCorPorVistaMultiAmostra(_doc, viewSel, amostrasTipo);
                    }

                    // Sem vista: resolve pelo provedor a partir de um tubo de amostra.
                    if (cor == null && viewSel == null)
                    {
                        var amostra = _PegarTuboAmostraDoTipo(tp.TipoId);
                        // The view-less path passes the type name and one sample pipe, which is
                        // InvalidElementId when no pipe of that type exists.
                        cor = CoresDefaultProvider.ResolverCorPorTipo(_doc, viewSel, tp.Nome, amostra);
                    }
                    else if (cor == null && viewSel != null)
                    {
                        // Vista sem cor resolvida: cor neutra.
                        cor = corNeutro;
                    }

                    if (cor != null) { tp.CorSugerida = cor; tp.CorEscolhida = cor; }
                }
                catch { }
            }

            foreach (var seg in _segmentos)
            {
                try
                {
                    Color cor = null;
                    if (viewSel != null)
                    {
                        // Segment samples are pipes whose segment, as reported by SegmentoDoTubo,
                        // equals this segment id.
                        var amostrasSeg = _PegarAmostrasDoSegmento(seg.SegmentoId, 30);
                        cor = CoresDefaultProvider.ResolverCorPorVistaMultiAmostra(_doc, viewSel, amostrasSeg);
                    }

                    // Sem vista: resolve pelo provedor a partir de um tubo de amostra.
                    if (cor == null && viewSel == null)
                    {
                        var amostra = _PegarTuboAmostraDoSegmento(seg.SegmentoId);
                        // Besides the name and sample, the segment's CorMaterial is passed to the
                        // provider as an extra input.
                        cor = CoresDefaultProvider.ResolverCorPorSegmento(_doc, viewSel, seg.Nome, seg.CorMaterial, amostra);
                    }
                    else if (cor == null && viewSel != null)
                    {
                        // Vista sem cor resolvida: cor neutra.
                        cor = corNeutro;
                    }

                    if (cor != null) { seg.CorSugerida = cor; seg.CorEscolhida = cor; }
                }
                catch { }
            }

            // One render and one status update close the view-based path, whatever happened to
            // individual items.
            _RenderizarLista();
            if (!_erroDeColeta)
                _lblStatus.Text = "Cores reaplicadas a partir de: " + fonte.Label;
        }

        // ====================================================================
        // Helpers de amostra de tubos por sistema/tipo/segmento (usados na
        // reaplicacao de cor).
        // ====================================================================

        private ElementId _PegarTuboAmostraDoSegmento(ElementId segmentoId)
        {
            // The segment sampler is reused with max 1. InvalidElementId, never null, signals that
            // no pipe was found.
            var amostras = _PegarAmostrasDoSegmento(segmentoId, 1);
            return amostras.Count > 0 ? amostras[0] : ElementId.InvalidElementId;
        }

        /// <summary>Coleta amostras de tubos cujo segmento eh exatamente
        /// <paramref name="segmentoId"/>: primeiro um por tipo distinto,
        /// depois completa ate o maximo.</summary>
        private List<ElementId> _PegarAmostrasDoSegmento(ElementId segmentoId, int max = 30)
        {
            var ids = new List<ElementId>();
            var tiposVistos = new HashSet<long>();
            // A null or invalid segment id returns the empty list without scanning the document.
            if (segmentoId == null || segmentoId == ElementId.InvalidElementId) return ids;

            try
            {
                var pipes = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType();

                // The first pass keeps only the first pipe of each distinct type, where a null
                // type id counts as -1. For example, with max 3 and pipes A and B of type 1 and C
                // of type 2, this pass yields [A, C].
                foreach (var e in pipes)
                {
                    if (ColetarSegmentosAtivosAction.SegmentoDoTubo(e) != segmentoId)
                        continue;
                    var tId = e.GetTypeId();
                    long tVal = tId != null ? tId.ValorId() : -1;
                    if (!tiposVistos.Contains(tVal))
                    {
                        tiposVistos.Add(tVal);
                        ids.Add(e.Id);
                        if (ids.Count >= max) break;
                    }
                }
                if (ids.Count < max)
                {
                    // The second pass fills up to max with the remaining matching pipes, skipping
                    // those already taken, so the example above ends as [A, C, B]. ids.Contains is
                    // a linear scan, which stays small because of max.
                    foreach (var e in pipes)
                    {
                        if (ColetarSegmentosAtivosAction.SegmentoDoTubo(e) != segmentoId) continue;
                        if (ids.Contains(e.Id)) continue;
                        ids.Add(e.Id);
                        if (ids.Count >= max) break;
                    }
                }
            }
            catch { }

            return ids;
        }

        private ElementId _PegarTuboAmostraDoSistema(ElementId sysTypeId)
        {
            try
            {
                var pipes = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType();

                foreach (var e in pipes)
                {
                    if (!(e is Pipe pipe)) continue;
                    // Returns the first pipe whose MEP system type matches; pipes with no system
                    // are never matched. An error or no match yields InvalidElementId.
                    if (pipe.MEPSystem != null && pipe.MEPSystem.GetTypeId() == sysTypeId)
                        return e.Id;
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        private List<ElementId> _PegarAmostrasDoSistema(ElementId sysTypeId, int max = 30)
        {
            var ids = new List<ElementId>();
            var tiposVistos = new HashSet<long>();
            try
            {
                var pipes = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType();

                foreach (var e in pipes)
                {
                    // Pipes without an MEP system are skipped in both passes, so they are never
                    // sampled for a system.
                    if (!(e is Pipe pipe) || pipe.MEPSystem == null) continue;
                    if (pipe.MEPSystem.GetTypeId() != sysTypeId) continue;
                    var tId = e.GetTypeId();
                    long tVal = tId != null ? tId.ValorId() : -1;
                    // As in the segment sampler, the first pass takes one pipe per distinct pipe
                    // type before the second pass fills up to max.
                    if (!tiposVistos.Contains(tVal))
                    {
                        tiposVistos.Add(tVal);
                        ids.Add(e.Id);
                        if (ids.Count >= max) break;
                    }
                }
                if (ids.Count < max)
                {
                    foreach (var e in pipes)
                    {
                        if (!(e is Pipe pipe) || pipe.MEPSystem == null) continue;
                        if (pipe.MEPSystem.GetTypeId() != sysTypeId) continue;
                        if (ids.Contains(e.Id)) continue;
                        ids.Add(e.Id);
                        if (ids.Count >= max) break;
                    }
                }
            }
            catch { }
            return ids;
        }

        private ElementId _PegarTuboAmostraDoTipo(ElementId tipoId)
        {
            try
            {
                var pipes = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType();

                foreach (var e in pipes)
                {
                    // Matches on the pipe type only and returns the first such pipe, whichever
                    // system it belongs to.
                    if (e.GetTypeId() == tipoId)
                        return e.Id;
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        private List<ElementId> _PegarAmostrasDoSistemaETipo(ElementId sysTypeId, ElementId tipoId, int max = 20)
        {
            var ids = new List<ElementId>();
            try
            {
                // A null system or type id yields an empty list. Unlike the other samplers, this
                // one has no diversity pass and takes the first max pipes that match both ids.
                if (sysTypeId == null || tipoId == null) return ids;

                var pipes = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType();

                foreach (var e in pipes)
                {
                    if (e.GetTypeId() != tipoId) continue;
                    if (!(e is Pipe pipe) || pipe.MEPSystem == null) continue;
                    if (pipe.MEPSystem.GetTypeId() != sysTypeId) continue;

                    ids.Add(e.Id);
                    if (ids.Count >= max) break;
                }
            }
            catch { }
            return ids;
        }

        private static bool _CoresIguais(Color a, Color b)
        {
            // A null on either side counts as different, so a null parent color never hides a
            // subtype color. Only the RGB components are compared.
            if (a == null || b == null) return false;
            return a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue;
        }

        private List<ElementId> _PegarAmostrasDoTipo(ElementId tipoId, int max = 30)
        {
            var ids = new List<ElementId>();
            var sistemasVistos = new HashSet<long>();
            try
            {
                var pipes = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType();

                foreach (var e in pipes)
                {
                    // Pipes of the type are grouped by MEP system type id, and pipes with no
                    // system share the key -1, so at most one of them is picked in the first pass.
                    if (e.GetTypeId() != tipoId) continue;
                    var pipe = e as Pipe;
                    var s = pipe?.MEPSystem?.GetTypeId()?.ValorId() ?? -1;
                    if (!sistemasVistos.Contains(s))
                    {
                        sistemasVistos.Add(s);
                        ids.Add(e.Id);
                        if (ids.Count >= max) break;
                    }
                }
                if (ids.Count < max)
                {
                    foreach (var e in pipes)
                    {
                        if (e.GetTypeId() != tipoId) continue;
                        if (ids.Contains(e.Id)) continue;
                        ids.Add(e.Id);
                        if (ids.Count >= max) break;
                    }
                }
            }
            catch { }
            return ids;
        }

        // ====================================================================
        // Importar perfil de cores
        // ====================================================================

        /// <summary>
        /// Importa perfil de cores (mesma logica nas janelas).
        /// Pacote .artemis/.zip: _ParsearPacoteArtemisCores.
        /// .cfg: _ParsearCfgMapaCores; demais: _DetectarEParsearMapaCores.
        /// O mapa resultante eh aplicado via _AplicarMapaCores.
        /// </summary>
        private void _ImportarPerfilCores()
        {
            // Import is blocked during export for the same reason as source changes.
            if (_exportando) return;

            var dlg = new OpenFileDialog
            {
                Filter = "Perfis RaltaTix (*.artemis;*.cfg;*.json)|*.artemis;*.cfg;*.json|"
                       + "Pacote RaltaTix (*.artemis;*.zip)|*.artemis;*.zip|"
                       + "Preferencias (*.cfg)|*.cfg|"
                       + "Perfil JSON (*.json)|*.json|"
                       + "Todos (*.*)|*.*",
                Title = "Importar perfil de cores"
            };
            // ShowDialog returns a nullable bool, and only an explicit true continues; canceling
            // or closing the dialog does nothing.
            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                string path = dlg.FileName;
                // The extension alone picks the parser, lowercased so ".CFG" works. A file without
                // an extension gets an empty string and goes to the detecting parser.
                string ext = Path.GetExtension(path).ToLowerInvariant();

                // Pacote .artemis/.zip.
                if (ext == ".artemis" || ext == ".zip")
                {
                    // The package parser receives the path rather than the text, since it reads
                    // the archive itself.
                    var mapa = _ParsearPacoteArtemisCores(path);
                    int n = _AplicarMapaCores(mapa);
                    _RenderizarLista();
                    // The status reports the matched count, or the map size when nothing matched,
                    // so a valid file for another model is distinguishable from an empty one.
                    _lblStatus.Text = n > 0
                        ? "Perfil importado: " + n + " itens aplicados."
                        : "Perfil lido (" + mapa.Count + " cores), mas nenhum item do modelo bateu.";
                    return;
                }

                // Caminho legado (cfg/json).
                Dictionary<string, Color> legacyMapa;
                if (ext == ".cfg")
                {
                    legacyMapa = _ParsearCfgMapaCores(File.ReadAllText(path));
                }
                else
                {
                    legacyMapa = _DetectarEParsearMapaCores(File.ReadAllText(path));
                }

                // Import neither changes the combo selection nor saves a last source; it only
                // overlays the map on the current colors.
                int aplicados = _AplicarMapaCores(legacyMapa);
                _RenderizarLista();

                _lblStatus.Text = aplicados > 0
                    ? "Perfil importado: " + aplicados + " itens aplicados."
                    : "Perfil lido (" + legacyMapa.Count + " cores), mas nenhum item do modelo bateu.";
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Erro ao importar perfil: " + ex.Message;
            }
        }

        /// <summary>
        /// Aplica um mapa (nome de sistema/subtipo/tipo/segmento &rarr; cor)
        /// sobre as listas carregadas, casando nomes via _TryMatchCor.
        /// Define CorSugerida e CorEscolhida.
        /// Retorna quantos sistemas, tipos e segmentos foram aplicados.
        /// </summary>
        private int _AplicarMapaCores(Dictionary<string, Color> mapa)
        {
            // A null or empty map returns 0 without touching any item.
            if (mapa == null || mapa.Count == 0) return 0;
            int totalAplicados = 0;

            foreach (var sis in _sistemas)
            {
                // Matching is delegated to _TryMatchCor, and unmatched items keep their current
                // colors.
                if (sis.Nome != null && _TryMatchCor(mapa, sis.Nome, out var cor))
                {
                    sis.CorSugerida = cor;
                    sis.CorEscolhida = cor;
                    totalAplicados++;
                }
                if (sis.SubTipos != null)
                {
                    foreach (var sub in sis.SubTipos)
                    {
                        // Subtype matches are applied but not counted. For example, a map matching
                        // 2 systems, 3 of their subtypes and 1 type returns 3.
                        if (sub.Nome != null && _TryMatchCor(mapa, sub.Nome, out var corSub))
                        {
                            sub.CorSugerida = corSub;
                            sub.CorEscolhida = corSub;
                        }
                    }
                }
            }

            foreach (var tp in _tipos)
            {
                if (tp.Nome != null && _TryMatchCor(mapa, tp.Nome, out var cor))
                {
                    tp.CorSugerida = cor;
                    tp.CorEscolhida = cor;
                    totalAplicados++;
                }
            }

            foreach (var seg in _segmentos)
            {
                if (seg.Nome != null && _TryMatchCor(mapa, seg.Nome, out var cor))
                {
                    seg.CorSugerida = cor;
                    seg.CorEscolhida = cor;
                    totalAplicados++;
                }
            }

            return totalAplicados;
        }

        /// <summary>
        /// Snapshot das cores ATUAIS (CorEscolhida ?? CorSugerida) na forma
        /// nome &rarr; cor.
        /// </summary>
        private Dictionary<string, Color> _MapaCoresAtual()
        {
            // Keys are case-insensitive, so names differing only in case collapse into one entry.
            var mapa = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            Action<string, Color, Color> adicionar = (nome, escolhida, sugerida) =>
            {
                if (string.IsNullOrWhiteSpace(nome)) return;
                // The chosen color wins over the suggested one, and items with neither are left
                // out of the snapshot.
                var cor = escolhida ?? sugerida;
                if (cor == null) return;
                // Later additions overwrite earlier ones in the order systems, subtypes, types,
                // segments. For example, a segment with the same name as a system replaces that
                // system's color in the map.
                mapa[nome] = cor;
            };
            foreach (var sis in _sistemas)
            {
                adicionar(sis.Nome, sis.CorEscolhida, sis.CorSugerida);
                if (sis.SubTipos != null)
                    foreach (var sub in sis.SubTipos)
                        adicionar(sub.Nome, sub.CorEscolhida, sub.CorSugerida);
            }
            foreach (var tp in _tipos) adicionar(tp.Nome, tp.CorEscolhida, tp.CorSugerida);
            foreach (var seg in _segmentos) adicionar(seg.Nome, seg.CorEscolhida, seg.CorSugerida);
            return mapa;
        }
    }
}
