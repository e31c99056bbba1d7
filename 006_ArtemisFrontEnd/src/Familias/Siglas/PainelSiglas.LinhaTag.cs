/*
 * Builds one labelled tag row in which a family combo drives the choices of a type combo, with an
 * optional import button between them. Slot 0 of each combo is a head that stands for no explicit
 * choice: the blank item, or an inherited value when the row runs in discreet-inherited mode. The
 * shared montando flag is set around every programmatic change, so the SelectionChanged handlers
 * skip aoMudar and only user choices are reported. The row registers callbacks in _listasDeFamilia
 * and _herdados so imports made in other rows and late-arriving inherited values can update its
 * combos after it is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Siglas
{
    public sealed partial class PainelSiglas : IParteRestauravel
    {
        /// <summary>
        /// Returns the finished grid; aoMudar receives the trimmed family and type names, with an
        /// empty string whenever the head of that combo is selected.
        /// </summary>
        private Grid _LinhaTagRotulada(string rotulo, string famAtual, string tipoAtual, string itemVazio, Action<string, string> aoMudar, bool ocultarTipo = false, Func<string> herdadoVivo = null, Func<string> tipoHerdado = null, Func<string> dicaHerdada = null, bool herdadoDiscreto = false, Func<string> famGravada = null, Func<string> tipoGravado = null, Func<string> tipoBloqueado = null, Func<bool> herdaDoPassa = null, Func<bool> famAutomatica = null)
        {
            Grid grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };

            // Linha de tag com herdado discreto e tipo visível: a família fica mais estreita
            // e divide o espaço restante com o tipo.
            bool tag = herdadoDiscreto && !ocultarTipo;
            // Column 0 holds the label, column 1 the family, column 2 the auto-sized import button
            // and column 3 the type; with tag the family and type split the stars 1:1, otherwise
            // 3:2.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(tag ? 40 : 46) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(tag ? 1 : 3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A zero-star width with ocultarTipo gives all the star space to the family column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ocultarTipo ? 0 : (tag ? 1 : 2), GridUnitType.Star) });
            grid.Children.Add(_Rotulo(rotulo));

            ComboBox cmbFam = new ComboBox { FontSize = 12, MaxDropDownHeight = 320, Tag = "tag-familia", ToolTip = "Família de tag desta linha (D-020)" };
            ComboBox cmbTipo = new ComboBox { FontSize = 12, MaxDropDownHeight = 320, Margin = new Thickness(6, 0, 0, 0), Tag = "tag-tipo", ToolTip = "Tipo da família de tag" };
            Grid.SetColumn(cmbFam, 1);
            Grid.SetColumn(cmbTipo, 3);

            // A DataTemplateKey for string applies the template only to plain string items;
            // ComboBoxItem heads are their own containers and keep their italic content.
            if (herdadoDiscreto) cmbTipo.Resources[new DataTemplateKey(typeof(string))] = _TemplateTipoNoMeio(); // reticências no MEIO do nome do tipo
            if (!herdadoDiscreto) cmbFam.Resources[new DataTemplateKey(typeof(string))] = _TemplateFamiliaParenteses();
            if (ocultarTipo)
            {
                cmbTipo.Visibility = Visibility.Collapsed;
                cmbTipo.Margin = new Thickness(0);
            }

            grid.Children.Add(cmbFam);
            grid.Children.Add(cmbTipo);

            // _Familias returns null when there is no provider or it throws, so an empty list
            // keeps the loops below working.
            IList<FamiliaDeTagOpcao> fams = _Familias() ?? new List<FamiliaDeTagOpcao>();
            // Captured by every closure below and kept true until the first fill ends, so building
            // the row never reports a change through aoMudar.
            bool montando = true;

            // A cabeça da família é 'herdado' (item leve) só com herdado discreto; nas demais
            // é o itemVazio puro.
            cmbFam.Items.Add(herdadoDiscreto ? _ItemHerdado(itemVazio) : (object)itemVazio);
            // Entries that are null or have blank names are skipped, and duplicate names are not
            // filtered here.
            foreach (FamiliaDeTagOpcao f in fams)
            {
                if (f != null && !string.IsNullOrWhiteSpace(f.Nome)) cmbFam.Items.Add(f.Nome);
            }
            // The search starts at 1 to skip the head and ignores case and outer spaces; a saved
            // name not in the list is appended so it still shows. Example: items [head, "ABC"]
            // with famAtual " abc " selects index 1, while "XYZ" is appended and selected at index
            // 2.
            string famAlvo = (famAtual ?? "").Trim();
            int famIdx = 0;
            if (famAlvo.Length > 0)
            {
                for (int i = 1; i < cmbFam.Items.Count; i++)
                {
                    if (string.Equals(cmbFam.Items[i].ToString().Trim(), famAlvo, StringComparison.OrdinalIgnoreCase)) { famIdx = i; break; }
                }
                if (famIdx == 0) { cmbFam.Items.Add(famAlvo); famIdx = cmbFam.Items.Count - 1; }
            }
            // This is set before any SelectionChanged handler is attached, so nothing fires here.
            cmbFam.SelectedIndex = famIdx;

            // Refreshes tooltips and, in discreet mode only, the colours: a family at the head is
            // drawn in BR_SUAVE, and the type counts as inherited only while the family is
            // inherited and the type is at the head or has no selection.
            Action poeDica = () =>
            {
                string dicaFam = null;
                if (cmbFam.SelectedIndex == 0 && dicaHerdada != null)
                {
                    // Any exception from the provider is swallowed and leaves the tooltip to fall
                    // back on the selected item's text.
                    try { dicaFam = dicaHerdada(); } catch { }
                }
                cmbFam.ToolTip = dicaFam ?? (cmbFam.SelectedItem != null ? _TextoItem(cmbFam.SelectedItem) : null);
                if (!herdadoDiscreto) return;
                bool fHerd = cmbFam.SelectedIndex == 0;
                bool tHerd = fHerd && cmbTipo.SelectedIndex <= 0;
                // Família herdada em cor suave; escolhida volta ao foreground do tema.
                if (fHerd) cmbFam.Foreground = BR_SUAVE;
                else cmbFam.ClearValue(Control.ForegroundProperty);
                // Família gravada automaticamente junto com o tipo é avisada no tooltip.
                bool famAutoT = false;
                if (!fHerd && famAutomatica != null)
                {
                    try { famAutoT = famAutomatica(); } catch { }
                }
                if (famAutoT && cmbFam.SelectedItem != null)
                {
                    cmbFam.ToolTip = _TextoItem(cmbFam.SelectedItem) + "\n\nGravada junto com o tipo escolhido (estava herdada). " + "Para voltar ao herdado: o 1º item do tipo ou da família.";
                }
                if (tHerd)
                {
                    cmbTipo.Foreground = BR_SUAVE;
                    string dT = null;
                    if (tipoBloqueado != null)
                    {
                        try { dT = tipoBloqueado(); } catch { }
                    }
                    // The locked-type text comes first, followed by a blank line and the family
                    // hint when one exists.
                    cmbTipo.ToolTip = dT != null ? dT + (string.IsNullOrEmpty(dicaFam) ? "" : "\n\n" + dicaFam) : dicaFam;
                }
                else
                {
                    cmbTipo.ClearValue(Control.ForegroundProperty);
                    string dTip = cmbTipo.SelectedItem != null ? _TextoItem(cmbTipo.SelectedItem) : "";
                    cmbTipo.ToolTip = "Tipo da família de tag" + (dTip.Length > 0 ? ":\n" + dTip : "");
                }
            };
            // The type combo is still empty here (SelectedIndex -1), which counts as an inherited
            // type when the family is at the head; it is called again after the first fill.
            poeDica();

            // This handler ignores montando, so tooltips and colours follow every family change,
            // including programmatic ones.
            cmbFam.SelectionChanged += (s, e) =>
            {
                poeDica();
            };
            // Família cujos tipos a linha oferece: a escolhida ou, com herdado discreto e sem escolha, a herdada.
            Func<FamiliaDeTagOpcao> familiaDosTipos = () =>
            {
                string r = cmbFam.SelectedIndex > 0 ? cmbFam.SelectedItem.ToString() : "";
                if (r.Length == 0 & herdadoDiscreto && herdadoVivo != null) try { r = herdadoVivo() ?? ""; } catch { r = ""; }
                string alvo = r.Trim();
                if (alvo.Length == 0) return null;
                return fams.FirstOrDefault(x => x != null && string.Equals((x.Nome ?? "").Trim(), alvo, StringComparison.OrdinalIgnoreCase));
            };

            // Refills the type combo for the current family and selects tipoSel; the resulting
            // index counts the head, so list position i becomes combo index i + 1.
            Action<string> encherTipos = tipoSel =>
            {
                string fsel = cmbFam.SelectedIndex > 0 ? cmbFam.SelectedItem.ToString() : "";
                bool famHerdadaGravTipos = false;
                // The selected family is still treated as inherited when it equals the stored
                // family and famAutomatica reports it was stored together with the type; any
                // exception means false.
                if (herdadoDiscreto && fsel.Length > 0 && famAutomatica != null && famGravada != null)
                {
                    try { famHerdadaGravTipos = string.Equals(fsel.Trim(), (famGravada() ?? "").Trim(), StringComparison.OrdinalIgnoreCase) && famAutomatica(); }
                    catch { famHerdadaGravTipos = false; }
                }
                bool famHerdada = fsel.Length == 0 || famHerdadaGravTipos;
                // The head shows the inherited type while the family is inherited, otherwise
                // ITEM_TIPO_PADRAO.
                string tHerdadoAtual = famHerdada && tipoHerdado != null ? tipoHerdado() : ITEM_TIPO_PADRAO;
                object cabecaTipo = herdadoDiscreto && famHerdada ? (object)_ItemHerdado(tHerdadoAtual) : (object)tHerdadoAtual;
                // Outside discreet mode only an explicitly selected family supplies types, so the
                // head family normally leaves the type list empty.
                FamiliaDeTagOpcao fam = herdadoDiscreto ? familiaDosTipos() : fams.FirstOrDefault(x => x != null && string.Equals((x.Nome ?? "").Trim(), fsel.Trim(), StringComparison.OrdinalIgnoreCase));
                var ntipos = new List<string>();
                if (fam != null) foreach (string t in fam.Tipos) ntipos.Add(t);
                string ts = (tipoSel ?? "").Trim();
                // O tipo herdado não se repete na lista (fica só na cabeça), salvo se for o selecionado.
                if (herdadoDiscreto && famHerdada && cabecaTipo is ComboBoxItem && tHerdadoAtual != ITEM_TIPO_PADRAO && tHerdadoAtual != ITEM_TIPO_VARIA && tHerdadoAtual != ITEM_TIPO_AUSENTE)
                {
                    // Drops the inherited type from the list unless it is also the requested
                    // selection, which keeps it selectable.
                    ntipos.RemoveAll(x => string.Equals((x ?? "").Trim(), (tHerdadoAtual ?? "").Trim(), StringComparison.OrdinalIgnoreCase) && !string.Equals((x ?? "").Trim(), ts, StringComparison.OrdinalIgnoreCase));
                }
                // Example: ntipos ["A", "B"] and tipoSel "b" give idx 2; a tipoSel missing from
                // the list is appended and selected as the last item.
                int idx = 0;
                if (ts.Length > 0)
                {
                    for (int i = 0; i < ntipos.Count; i++)
                    {
                        if (string.Equals((ntipos[i] ?? "").Trim(), ts, StringComparison.OrdinalIgnoreCase)) { idx = i + 1; break; }
                    }
                    if (idx == 0) { ntipos.Add(ts); idx = ntipos.Count; }
                }
                // Se a lista tem a mesma forma, atualiza a cabeça e o SelectedIndex no lugar;
                // só reconstrói o combo quando a forma muda.
                bool mesmaForma = herdadoDiscreto && cmbTipo.Items.Count == ntipos.Count + 1;
                for (int k = 0; mesmaForma && k < ntipos.Count; k++)
                {
                    if (!string.Equals(_TextoItem(cmbTipo.Items[k + 1]), ntipos[k], StringComparison.Ordinal)) mesmaForma = false;
                }
                if (mesmaForma)
                {
                    // The head is replaced only when its kind (ComboBoxItem versus string) or its
                    // text differs; the index is set afterwards because replacing the head can
                    // move the selection.
                    if (!(cmbTipo.Items[0] is ComboBoxItem) != !(cabecaTipo is ComboBoxItem) || !string.Equals(_TextoItem(cmbTipo.Items[0]), tHerdadoAtual, StringComparison.Ordinal)) cmbTipo.Items[0] = cabecaTipo;
                    if (cmbTipo.SelectedIndex != idx) cmbTipo.SelectedIndex = idx;
                }
                else
                {
                    // Clearing and refilling raises the type SelectionChanged; callers set
                    // montando first, so only the tooltip refresh runs.
                    cmbTipo.Items.Clear();
                    cmbTipo.Items.Add(cabecaTipo);
                    foreach (string t in ntipos) cmbTipo.Items.Add(t);
                    cmbTipo.SelectedIndex = idx;
                }
                // Com herdado discreto e sem família escolhida, o tipo bloqueado só fica habilitado
                // quando já há um tipo selecionado.
                string tipoBloq = null;
                if (herdadoDiscreto && fsel.Length == 0 && tipoBloqueado != null)
                {
                    try { tipoBloq = tipoBloqueado(); } catch { }
                }
                // Outside discreet mode the type is enabled only when a family is chosen. With
                // discreet mode and no family, example: fam found, tipoBloq non-null and idx 0
                // gives disabled, while idx 1 gives enabled.
                cmbTipo.IsEnabled = fsel.Length > 0 || (herdadoDiscreto && (fam != null || idx > 0) && (tipoBloq == null || idx > 0));
                // Keeps the tooltip visible when the combo is disabled, so the locked-type
                // explanation set by poeDica can still be read.
                ToolTipService.SetShowOnDisabled(cmbTipo, true);
            };
            // Fills types before the final tooltip pass, and only then clears montando so later
            // user changes reach aoMudar.
            encherTipos(tipoAtual);
            poeDica();
            montando = false;

            // Quando uma linha importa uma família, as demais recebem a lista nova.
            _listasDeFamilia.Add(nova =>
            {
                if (nova == null) return;
                bool m = montando;
                montando = true;
                try
                {
                    fams = nova;
                    foreach (FamiliaDeTagOpcao f in nova)
                    {
                        if (f == null || string.IsNullOrWhiteSpace(f.Nome)) continue;
                        bool existe = false;
                        for (int k = 1; k < cmbFam.Items.Count; k++)
                        {
                            if (string.Equals(cmbFam.Items[k].ToString().Trim(), f.Nome.Trim(), StringComparison.OrdinalIgnoreCase)) { existe = true; break; }
                        }
                        if (!existe) cmbFam.Items.Add(f.Nome);
                    }
                }
                finally { montando = m; }
            });

            // Family change by the user: it refills the types and reports the new pair, carrying
            // over a real type when the new family has one with the same name.
            cmbFam.SelectionChanged += (s, e) =>
            {
                if (montando) return;
                // O tipo que o usuário escolheu (real, não o herdado) sobrevive à troca de família
                // quando a nova família também o tem.
                string tipoAntes = herdadoDiscreto && cmbTipo.SelectedItem != null ? _TextoItem(cmbTipo.SelectedItem).Trim() : "";
                // Sentinel heads are not real types and are never carried over.
                if (tipoAntes == ITEM_TIPO_PADRAO || tipoAntes == ITEM_TIPO_VARIA || tipoAntes == ITEM_TIPO_AUSENTE) tipoAntes = "";
                bool fa = false;
                if (herdaDoPassa != null) { try { fa = herdaDoPassa(); } catch { } }
                // When the provider reports inheritance and the type is at the head, no type is
                // carried over.
                if (fa && cmbTipo.SelectedIndex <= 0) tipoAntes = "";
                montando = true;
                // Clears the type first; if the carried-over type is not found, aoMudar receives
                // an empty type.
                encherTipos("");
                montando = false;
                string fe = cmbFam.SelectedIndex > 0 ? cmbFam.SelectedItem.ToString().Trim() : "";
                string tc = "";
                if (herdadoDiscreto && fe.Length > 0 && tipoAntes.Length > 0)
                {
                    FamiliaDeTagOpcao fp = familiaDosTipos();
                    // The match ignores case, but the kept text comes from the new family's list.
                    // Example: "Bomba" selected and new family listing "bomba " gives tc "bomba".
                    string keep = fp == null ? null : fp.Tipos.FirstOrDefault(t => string.Equals((t ?? "").Trim(), tipoAntes, StringComparison.OrdinalIgnoreCase));
                    if (keep != null)
                    {
                        tc = keep.Trim();
                        montando = true;
                        try { encherTipos(tc); } finally { montando = false; }
                    }
                }
                poeDica();
                aoMudar(fe, tc);
            };
            cmbTipo.SelectionChanged += (s, e) =>
            {
                // The tooltip refresh comes before the montando check so colours track
                // programmatic fills too.
                if (herdadoDiscreto) poeDica();
                if (montando) return;
                string fe = cmbFam.SelectedIndex > 0 ? cmbFam.SelectedItem.ToString().Trim() : "";
                // Index 0 is the head and reports as empty, so the head's ComboBoxItem text never
                // reaches aoMudar.
                string tc = cmbTipo.SelectedIndex > 0 ? cmbTipo.SelectedItem.ToString().Trim() : "";
                aoMudar(fe, tc);
            };
            // Botão de importar família ao lado do combo (fora da categoria Coluna).
            if (_cat != CategoriaSigla.Coluna)
            {
                // The callback reloads the families and pushes them to every row; ToArray iterates
                // over a snapshot of the callback list.
                Border bImportar = BotaoImportarFamilia.Criar(0, cmbFam, BotaoImportarFamilia.Habilitado(_doc), () => ImportarFamilia == null ? null : ImportarFamilia(_dono), nomeNovo =>
                {
                    IList<FamiliaDeTagOpcao> novaF = _Familias();
                    foreach (Action<IList<FamiliaDeTagOpcao>> u in _listasDeFamilia.ToArray()) u(novaF);
                    int idxN = -1;
                    for (int i = 1; i < cmbFam.Items.Count; i++)
                    {
                        if (string.Equals(cmbFam.Items[i].ToString().Trim(), nomeNovo, StringComparison.OrdinalIgnoreCase)) { idxN = i; break; }
                    }
                    if (idxN < 0) { cmbFam.Items.Add(nomeNovo); idxN = cmbFam.Items.Count - 1; }
                    // Changing SelectedIndex raises the family handler above, which refills the
                    // types and calls aoMudar.
                    if (cmbFam.SelectedIndex != idxN) cmbFam.SelectedIndex = idxN; // dispara encherTipos por si
                    else
                    {
                        // Já era a selecionada: encher os tipos com a lista NOVA e recompor.
                        string tipoN = cmbTipo.SelectedIndex > 0 ? cmbTipo.SelectedItem.ToString() : "";
                        montando = true;
                        // Here the selection did not change, so no event fires; types are refilled
                        // under montando and aoMudar is not called.
                        try { encherTipos(tipoN); } finally { montando = false; }
                    }
                    _AtualizarAvisos();
                });
                bImportar.Margin = new Thickness(6, 0, 0, 0);
                Grid.SetColumn(bImportar, 2);
                grid.Children.Add(bImportar);
            }
            // O herdado re-sincroniza quando o anterior do salvo chega depois (Shown assíncrono).
            if (herdadoVivo != null || tipoHerdado != null || dicaHerdada != null)
            {
                // Added only when some inherited provider exists; it restores the prior montando
                // value, so calls made during building keep it set.
                _herdados.Add(() =>
                {
                    bool m = montando;
                    montando = true;
                    try
                    {
                        // Família herdada: só a cabeça.
                        if (herdadoVivo != null && cmbFam.Items.Count > 0)
                        {
                            string novaCabeca = herdadoVivo();
                            if (!string.Equals(_TextoItem(cmbFam.Items[0]), novaCabeca, StringComparison.Ordinal))
                            {
                                // Replacing the selected item can clear the selection, so the
                                // index is saved and restored.
                                int si = cmbFam.SelectedIndex;
                                cmbFam.Items[0] = herdadoDiscreto ? (object)_ItemHerdado(novaCabeca) : (object)novaCabeca;
                                cmbFam.SelectedIndex = si;
                            }
                        }
                        if (famGravada != null && tipoGravado != null)
                        {
                            // Gravada própria: seleciona a família gravada e enche os tipos com o tipo gravado.
                            string fg = (famGravada() ?? "").Trim();
                            int fi = 0;
                            if (fg.Length > 0)
                            {
                                for (int i = 1; i < cmbFam.Items.Count; i++)
                                {
                                    if (string.Equals(_TextoItem(cmbFam.Items[i]).Trim(), fg, StringComparison.OrdinalIgnoreCase)) { fi = i; break; }
                                }
                                if (fi == 0) { cmbFam.Items.Add(fg); fi = cmbFam.Items.Count - 1; }
                            }
                            // montando is true here, so the family handler returns early and
                            // encherTipos must be called explicitly.
                            if (cmbFam.SelectedIndex != fi) cmbFam.SelectedIndex = fi;
                            encherTipos(tipoGravado() ?? "");
                        }
                        // Família herdada/em branco: só a cabeça do tipo.
                        else if (tipoHerdado != null && cmbFam.SelectedIndex <= 0 && cmbTipo.Items.Count > 0)
                        {
                            string novaCabeca = tipoHerdado();
                            if (!string.Equals(_TextoItem(cmbTipo.Items[0]), novaCabeca, StringComparison.Ordinal))
                            {
                                int si = cmbTipo.SelectedIndex;
                                cmbTipo.Items[0] = herdadoDiscreto ? (object)_ItemHerdado(novaCabeca) : (object)novaCabeca;
                                cmbTipo.SelectedIndex = si;
                            }
                        }
                        poeDica();
                    }
                    finally { montando = m; }
                });
            }

            return grid;
        }

        /// <summary>
        /// The Tag "herdado" marks inherited heads; _TextoItem reads their text from Content.
        /// </summary>
        private static ComboBoxItem _ItemHerdado(string texto)
        {
            // Item herdado do combo: itálico, marcado como "herdado".
            return new ComboBoxItem { Content = texto ?? "", FontStyle = FontStyles.Italic, Tag = "herdado" };
        }

        // Template da seleção do combo de tipo: o nome do tipo com reticências no meio.
        private static DataTemplate _TemplateTipoNoMeio()
        {
            // An empty Binding binds the element's full text to the item itself, which is the
            // string being shown.
            var el = new FrameworkElementFactory(typeof(TextoReticenciasNoMeio));
            el.SetBinding(TextoReticenciasNoMeio.TextoInteiroProperty, new System.Windows.Data.Binding());
            el.SetValue(FrameworkElement.TagProperty, "tipo-no-meio");
            var dt = new DataTemplate(typeof(string));
            dt.VisualTree = el;
            // Sealing makes the template immutable; each call builds a new one.
            dt.Seal();
            return dt;
        }

        // Template da seleção do combo de família, montado por código e selado.
        private static DataTemplate _TemplateFamiliaParenteses()
        {
            // Same construction as the type template; only the Tag value differs.
            var el = new FrameworkElementFactory(typeof(TextoReticenciasNoMeio));
            el.SetBinding(TextoReticenciasNoMeio.TextoInteiroProperty, new System.Windows.Data.Binding());
            el.SetValue(FrameworkElement.TagProperty, "familia-parenteses");
            var dt = new DataTemplate(typeof(string));
            dt.VisualTree = el;
            dt.Seal();
            return dt;
        }

        /// <summary>
        /// Gives the text used in every ordinal comparison: a ComboBoxItem yields its string
        /// content ("" for non-string content), a string itself, and null "".
        /// </summary>
        internal static string _TextoItem(object item)
        {
            if (item is ComboBoxItem cb) return cb.Content as string ?? "";
            return item as string ?? (item == null ? "" : item.ToString());
        }

        private IList<FamiliaDeTagOpcao> _Familias()
        {
            if (_familias == null) return null;
            try { return _familias(); } catch { return null; }
        }

        private static TextBlock _Rotulo(string texto)
        {
            return new TextBlock { Text = texto, FontSize = 11.5, Foreground = BR_SUAVE, VerticalAlignment = VerticalAlignment.Center };
        }

        // Aviso sob o painel: começa recolhido.
        private static TextBlock _NovoAviso()
        {
            // Starts collapsed with the Tag "aviso"; callers must make it visible.
            TextBlock a = new TextBlock { FontSize = 11, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            a.Visibility = Visibility.Collapsed;
            a.Tag = "aviso";
            return a;
        }

        private static TextBlock _Nota(string texto, Brush cor, double topo = 6)
        {
            // topo sets only the top margin; the bottom margin is always 10.
            return new TextBlock { Text = texto, FontSize = 11.5, Foreground = cor, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, topo, 0, 10), Tag = "nota" };
        }

        private static Path _Icone(string dados, Brush cor, double traco, Thickness margem)
        {
            // Geometry.Parse reads path-markup text and throws on invalid data; Stretch.None keeps
            // the drawn coordinates unscaled.
            Path p = new Path { Data = Geometry.Parse(dados) };
            p.Stroke = cor;
            p.StrokeThickness = traco;
            p.StrokeStartLineCap = PenLineCap.Round;
            p.StrokeEndLineCap = PenLineCap.Round;
            p.StrokeLineJoin = PenLineJoin.Round;
            p.Stretch = Stretch.None;
            p.VerticalAlignment = VerticalAlignment.Center;
            p.Margin = margem;
            return p;
        }

        // Botão-ícone com realce ao passar o mouse (vermelho quando perigoso).
        private Border _BotaoIcone(string desenho, string dica, string marca, Action acao, bool perigo = false, double lado = 28)
        {
            // Corners are 8 for sizes of 28 or more, otherwise 7; the hover handlers below restore
            // exactly these brushes.
            Border Represente = new Border { Cursor = Cursors.Hand, Width = lado, Height = lado, CornerRadius = new CornerRadius(lado >= 28 ? 8 : 7), Background = BR_FUNDO, BorderBrush = BR_BORDA, BorderThickness = new Thickness(1), Margin = new Thickness(6, 0, 0, 0), ToolTip = dica, Tag = marca, VerticalAlignment = VerticalAlignment.Center };
            Path ico = _Icone(desenho, BR_SUAVE, 1.7, new Thickness(0));
            ico.HorizontalAlignment = HorizontalAlignment.Center;
            Represente.Child = ico;
            Represente.MouseEnter += (s, e) =>
            {
                Represente.Background = perigo ? BR_VERM_FUNDO : BR_GRUPO;
                Represente.BorderBrush = perigo ? BR_VERM : BR_ACC;
                ico.Stroke = perigo ? BR_VERM : BR_ACC;
            };
            Represente.MouseLeave += (s, e) =>
            {
                Represente.Background = BR_FUNDO;
                Represente.BorderBrush = BR_BORDA;
                ico.Stroke = BR_SUAVE;
            };
            // Marking the event handled stops it from bubbling to parent elements before the
            // action runs.
            Represente.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao(); };
            return Represente;
        }
    }
}
