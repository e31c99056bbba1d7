/*
 * Reads and writes the per-user preferences file under the application data folder as key=value
 * lines: tag criteria, the placement methods chosen for each kind of view, and the chosen family,
 * preview type and discipline combos, all under keys built from _cfgPrefix. Both save methods
 * rewrite the whole file: they read every line, drop the lines they own, append fresh ones and
 * write the list back, so other settings survive. Loading only fills fields (_condicoes,
 * _metodosSelecionados, _famSalvaCfg, _tipoSalvoCfg, _discSalvasCfg). The _Aplicar methods later
 * push those fields into the list and combo boxes, which must already hold their items. The page
 * also builds the criteria cards and gathers the parameter values of mechanical equipment for rule
 * editing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.Familias.TagEquipMec
{
    public partial class TagEquipMecPage : ITagPage
    {
        // ════════════════════════════════════════════════════
        // CARREGAR / SALVAR
        // ════════════════════════════════════════════════════

        public void CarregarMetodos()
        {
            // Same path that _CfgPath returns.
            string cfgPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");
            // _condicoes is replaced on every call, so earlier criteria are dropped even when the
            // file is missing. _metodosSelecionados is not reset: only the keys found in the file
            // are cleared and refilled.
            _condicoes = new List<CondicaoPeca>();
            if (File.Exists(cfgPath))
            {
                foreach (var linha in CfgTexto.LerLinhas(cfgPath))
                {
                    // Criterion lines use a fixed key rather than _cfgPrefix. A line that
                    // Desserializar turns into null is skipped.
                    if (linha.StartsWith("equipmec_condicao="))
                    {
                        var cond = CondicaoPeca.Desserializar(linha.Substring("equipmec_condicao=".Length));
                        if (cond != null) _condicoes.Add(cond);
                    }
                    else if (linha.StartsWith(_cfgPrefix + "_") && linha.Contains("="))
                    {
                        // The line is split at the first '=', so a value may itself contain '='.
                        // Example with prefix P: "P_Planta=Coluna, Linha,,Split" gives key
                        // "Planta" and the set {Coluna, Linha, Split}. Entries are trimmed and
                        // blank ones are dropped.
                        int idxEq = linha.IndexOf('=');
                        string chave = linha.Substring(0, idxEq);
                        string val   = linha.Substring(idxEq + 1);
                        // The key is the text between the prefix plus its underscore and the '='.
                        string key = chave.Substring(_cfgPrefix.Length + 1);  // vista
                        // If the same key appears twice, its set is cleared, so the later line
                        // wins instead of the two being merged.
                        if (!_metodosSelecionados.ContainsKey(key))
                            _metodosSelecionados[key] = new HashSet<string>();
                        else
                            _metodosSelecionados[key].Clear();
                        if (!string.IsNullOrEmpty(val))
                            foreach (var m in val.Split(','))
                                if (!string.IsNullOrEmpty(m.Trim()))
                                    _metodosSelecionados[key].Add(m.Trim());
                    }
                }
            }
            // Each of the four view kinds that is missing or has an empty set gets all five
            // methods. A saved empty value therefore comes back as the full default set.
            string[] metodosPadrao = new string[] { "Coluna", "Linha", "Split", "Cascata", "Escalonado" };
            foreach (string vec in new string[] { "Planta", "Corte", "Elevacao", "Vista3D" })
            {
                if (!_metodosSelecionados.ContainsKey(vec) || _metodosSelecionados[vec].Count == 0)
                    _metodosSelecionados[vec] = new HashSet<string>(metodosPadrao);
            }
        }

        private static string _CfgPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "preferencias.cfg");
            }
        }

        /// <summary>
        /// The three keys come from replacing "metodo_" inside the prefix; for example "metodo_x"
        /// gives "selfam_x", "seldisc_x" and "seltipo_x". If the prefix does not contain "metodo_",
        /// all three keys equal the prefix.
        /// </summary>
        private string _famKey  => _cfgPrefix.Replace("metodo_", "selfam_");
        private string _discKey => _cfgPrefix.Replace("metodo_", "seldisc_");
        private string _tipoKey => _cfgPrefix.Replace("metodo_", "seltipo_");

        /// <summary>
        /// Keeps every other line in its order and replaces only the preview-type line, appending
        /// it at the end.
        /// </summary>
        private void _SalvarTipoPadrao(string nomeTipo)
        {
            string cfgPath = _CfgPath;
            var linhas = new List<string>();
            if (File.Exists(cfgPath))
            {
                foreach (var l in CfgTexto.LerLinhas(cfgPath))
                    if (!l.StartsWith(_tipoKey + "=")) linhas.Add(l);
            }
            linhas.Add(_tipoKey + "=" + nomeTipo);
            // Creates the Artemis folder on first save; if it already exists, this does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(cfgPath));
            CfgTexto.GravarLinhas(cfgPath, linhas);
        }

        public void SalvarDisciplinas()
        {
            string cfgPath = _CfgPath;
            var linhas = new List<string>();
            // True when no family is selected in the list but one was loaded from the file. In
            // that case the saved discipline values are kept and the combos are not written over
            // them.
            bool guardarTagFam = (_famSelecionada == null && !string.IsNullOrEmpty(_famSalvaCfg));

            if (File.Exists(cfgPath))
            {
                foreach (var l in CfgTexto.LerLinhas(cfgPath))
                {
                    // When keeping them, the old "_modo" line is still dropped because a fresh
                    // mode line is appended below. Otherwise the family, type and discipline lines
                    // are all dropped so they can be rewritten.
                    if (guardarTagFam && l.StartsWith(_discKey + "_") && !l.StartsWith(_discKey + "_modo="))
                        linhas.Add(l);
                    else if (!l.StartsWith(_famKey + "=")
                             && !l.StartsWith(_discKey + "_")
                             && !l.StartsWith(_tipoKey + "="))
                        linhas.Add(l);
                }
            }

            // FamiliaAoSalvar gets the selected family name, or null, plus the name loaded from
            // the file. A null result writes no family line, and _famSalvaCfg becomes null at the
            // end.
            string familiaGravada = Artemis.Shared.TagConexaoPadrao.FamiliaAoSalvar(
                _famSelecionada != null ? _famSelecionada.Nome : null, _famSalvaCfg);
            if (familiaGravada != null)
                linhas.Add(_famKey + "=" + familiaGravada);

            // Starts from the type loaded from the file, and the combo selection overrides it. A
            // null loaded value is written as an empty value, because concatenating null gives an
            // empty string.
            string tipoGravado = _tipoSalvoCfg;
            if (_cmbPreviewTipo?.SelectedItem != null)
            {
                string pt = _cmbPreviewTipo.SelectedItem.ToString();
                // The "-- Nenhum --" placeholder is stored as an empty value, not as text.
                tipoGravado = (pt == "-- Nenhum --") ? "" : pt;
            }
            linhas.Add(_tipoKey + "=" + tipoGravado);

            // The mode is stored as the word "sistema" or "familia". _AplicarDisciplinasSalvas
            // reads any value other than "familia" as sistema.
            linhas.Add(_discKey + "_modo=" + (_orgModoSistema ? "sistema" : "familia"));

            if (!guardarTagFam)
            {
                foreach (var kv in _cmbDisc)
                {
                    // Writes one line per discipline combo. No selection, or the placeholder,
                    // becomes an empty value.
                    string val = kv.Value.SelectedItem?.ToString() ?? "";
                    if (val == "-- Nenhum --") val = "";
                    linhas.Add(_discKey + "_" + kv.Key + "=" + val);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(cfgPath));
            CfgTexto.GravarLinhas(cfgPath, linhas);
            // Keeps the in-memory value equal to what was just written, so the next save sees the
            // same saved family.
            _famSalvaCfg = familiaGravada;
        }

        public void CarregarDisciplinas()
        {
            string cfgPath = _CfgPath;
            // If the file is missing, the method returns before resetting, so earlier loaded
            // values stay. Otherwise all three fields are cleared first so stale entries cannot
            // remain.
            if (!File.Exists(cfgPath)) return;
            _famSalvaCfg  = null;
            _tipoSalvoCfg = null;
            _discSalvasCfg.Clear();
            foreach (var linha in CfgTexto.LerLinhas(cfgPath))
            {
                if (linha.StartsWith(_famKey + "="))
                    _famSalvaCfg = linha.Substring((_famKey + "=").Length);
                else if (linha.StartsWith(_tipoKey + "="))
                    _tipoSalvoCfg = linha.Substring((_tipoKey + "=").Length);
                else if (linha.StartsWith(_discKey + "_") && linha.Contains("="))
                {
                    int idx       = linha.IndexOf('=');
                    // Takes the text between "<discKey>_" and the first '='. Example:
                    // "seldisc_x_K=Tag A" gives the key "K" and the value "Tag A".
                    string discKey = linha.Substring((_discKey + "_").Length, idx - (_discKey + "_").Length);
                    string valor   = linha.Substring(idx + 1);
                    // The mode is stored under the reserved key "__modo__", which
                    // _AplicarDisciplinasSalvas handles apart and skips when filling the combos.
                    if (discKey == "modo") _discSalvasCfg["__modo__"] = valor;
                    else _discSalvasCfg[discKey] = valor;
                }
            }
        }

        private void _AplicarFamiliaSalva()
        {
            // Selects the first item whose ToString matches exactly. If nothing matches, the
            // current selection is left as it is.
            if (string.IsNullOrEmpty(_famSalvaCfg) || _lstFamilias == null) return;
            for (int i = 0; i < _lstFamilias.Items.Count; i++)
            {
                if (_lstFamilias.Items[i]?.ToString() == _famSalvaCfg)
                {
                    _lstFamilias.SelectedIndex = i;
                    return;
                }
            }
        }

        private void _AplicarDisciplinasSalvas()
        {
            // With nothing loaded, the organisation mode is left unchanged as well.
            if (_discSalvasCfg.Count == 0) return;
            string modoStr;
            if (_discSalvasCfg.TryGetValue("__modo__", out modoStr))
            {
                // Any stored value other than "familia", including an empty one, selects sistema
                // mode.
                bool sistema = (modoStr != "familia");
                _orgModoSistema = sistema;
                _SetOrganizacao(sistema);
            }
            foreach (var kv in _discSalvasCfg)
            {
                if (kv.Key == "__modo__") continue;
                ComboBox cmb;
                // Saved disciplines that have no matching combo are ignored.
                if (_cmbDisc.TryGetValue(kv.Key, out cmb))
                {
                    if (string.IsNullOrEmpty(kv.Value))
                    {
                        // An empty saved value selects the first item. A non-empty value that
                        // matches no item leaves the combo unchanged.
                        cmb.SelectedIndex = 0;
                    }
                    else
                    {
                        for (int i = 0; i < cmb.Items.Count; i++)
                        {
                            if (cmb.Items[i]?.ToString() == kv.Value)
                            {
                                cmb.SelectedIndex = i;
                                break;
                            }
                        }
                    }
                }
            }
        }

        private void _RefreshCondicoes()
        {
            // Returns when the panel has not been built yet. Otherwise it rebuilds every card from
            // _condicoes, so all edits show up only through this call.
            if (_stackCondicoes == null) return;
            _stackCondicoes.Children.Clear();
            if (_condicoes.Count == 0)
            {
                _stackCondicoes.Children.Add(new TextBlock
                {
                    Text = "Nenhum criterio cadastrado. Clique em \"+ Adicionar criterio\" para criar regras de selecao automatica de tag.",
                    FontSize = 11,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280")),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 4, 4, 4)
                });
                return;
            }
            // Loops over a copy of the list, which the card buttons later edit and then call back
            // into this method.
            foreach (var cond in _condicoes.ToList())
                _stackCondicoes.Children.Add(_CriarCardCondicao(cond));
        }

        /// <summary>
        /// Builds one card: the name, the tag and a rule summary on the left, and the Editar and
        /// Excluir buttons on the right. Each button's handler captures this exact condition
        /// object.
        /// </summary>
        private UIElement _CriarCardCondicao(CondicaoPeca cond)
        {
            bool escuro = ArtemisTheme.IsEscuro;
            SolidColorBrush tagBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(escuro ? "#6FB3FF" : "#1E50A0"));

            Brush pillBgRest = ArtemisTheme.InputFundoBrush;

            Border border = new Border
            {
                Margin = new Thickness(0, 3, 0, 3),
                Padding = new Thickness(10, 8, 10, 8),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            };

            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = cond.Nome,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            info.Children.Add(new TextBlock
            {
                Text = "Tag: " + cond.TagFamiliaNome,
                FontSize = 10,
                Foreground = tagBrush,
                Margin = new Thickness(0, 2, 0, 0)
            });
            // Example: 3 rules with operator "E" show as "3 regra(s) — E".
            string regrasInfo = cond.Regras.Count == 0
                ? "Sem regras"
                : cond.Regras.Count + " regra(s) — " + cond.OperadorLogico;
            info.Children.Add(new TextBlock
            {
                Text = regrasInfo,
                FontSize = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(info, 0);
            grid.Children.Add(info);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };

            // Makes a borderless button holding a rounded pill with an icon glyph and a label. The
            // mouse entering swaps in the hover brushes, and leaving restores the rest background
            // and the given border brush.
            Func<string, string, SolidColorBrush, SolidColorBrush, SolidColorBrush, SolidColorBrush, (Button btn, Border pill)> mkPillRow =
                (glyph, label, border, fg, hoverBg, hoverBd) =>
                {
                    Button btn = new Button
                    {
                        Padding = new Thickness(0),
                        BorderThickness = new Thickness(0),
                        Background = Brushes.Transparent,
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Margin = new Thickness(0, 0, 6, 0)
                    };
                    Border pill = new Border
                    {
                        CornerRadius = new CornerRadius(6),
                        BorderBrush = border,
                        BorderThickness = new Thickness(1),
                        Background = pillBgRest,
                        Padding = new Thickness(10, 5, 10, 5)
                    };
                    var stk = new StackPanel { Orientation = Orientation.Horizontal };
                    var glyphTb = new TextBlock
                    {
                        Text = glyph,
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 11,
                        Foreground = fg,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 5, 0)
                    };
                    var txt = new TextBlock
                    {
                        Text = label,
                        FontSize = 10,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = fg,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    stk.Children.Add(glyphTb);
                    stk.Children.Add(txt);
                    pill.Child = stk;
                    btn.Content = pill;
                    btn.MouseEnter += (s, e) => { pill.Background = hoverBg; pill.BorderBrush = hoverBd; };
                    btn.MouseLeave += (s, e) => { pill.Background = pillBgRest; pill.BorderBrush = border; };
                    return (btn, pill);
                };

            SolidColorBrush editBorder = escuro
                ? new SolidColorBrush(Color.FromRgb(0x2E, 0x55, 0x8E))
                : new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB));
            SolidColorBrush editFg = new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE));
            SolidColorBrush editBgHover = escuro
                ? new SolidColorBrush(Color.FromRgb(0x1E, 0x2E, 0x55))
                : new SolidColorBrush(Color.FromRgb(0xEE, 0xF4, 0xFF));
            SolidColorBrush editBdHover = new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE));

            SolidColorBrush delBorder = escuro
                ? new SolidColorBrush(Color.FromRgb(0x6E, 0x2A, 0x2A))
                : new SolidColorBrush(Color.FromRgb(0xFC, 0xA5, 0xA5));
            SolidColorBrush delFg = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
            SolidColorBrush delBgHover = escuro
                ? new SolidColorBrush(Color.FromRgb(0x4A, 0x1F, 0x1F))
                : new SolidColorBrush(Color.FromRgb(0xFE, 0xE2, 0xE2));
            SolidColorBrush delBdHover = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));

            var editRow = mkPillRow("\uE70F", "Editar",  editBorder, editFg, editBgHover, editBdHover);
            var delRow  = mkPillRow("\uE74D", "Excluir", delBorder,  delFg,  delBgHover,  delBdHover);
            // The last button needs no right spacing.
            delRow.btn.Margin = new Thickness(0);

            actions.Children.Add(editRow.btn);
            actions.Children.Add(delRow.btn);

            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            border.Child = grid;

            // A null result from the dialog leaves the list alone. Otherwise the edited condition
            // replaces the original at the original's index. If the original is no longer in the
            // list, the edited one is dropped, but the cards are still rebuilt.
            editRow.btn.Click += (s, e) =>
            {
                var edited = _AbrirDialogCondicao(cond);
                if (edited != null)
                {
                    int idx = _condicoes.IndexOf(cond);
                    if (idx >= 0) _condicoes[idx] = edited;
                    _RefreshCondicoes();
                }
            };
            delRow.btn.Click += (s, e) =>
            {
                // Only removes the condition from memory; nothing here writes the change to the
                // file.
                _condicoes.Remove(cond);
                _RefreshCondicoes();
            };

            return border;
        }

        // ── Valores dos parametros ───────────────────────────

        private List<string> _ObterValoresParametro(string nomeParametro)
        {
            // Case-insensitive, so "ABC" and "abc" collapse into whichever one is seen first.
            var valores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only the first 500 mechanical equipment instances are scanned, so values found
                // only on later ones are missing.
                var elementos = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_MechanicalEquipment)
                    .WhereElementIsNotElementType()
                    .Take(500)
                    .ToList();

                foreach (Element e in elementos)
                {
                    // "Nome da familia" and "Tipo da familia" read the instance's family and type
                    // names instead of a parameter. Elements that are not family instances add
                    // nothing.
                    if (nomeParametro == "Nome da familia")
                    {
                        string v = (e as FamilyInstance)?.Symbol?.Family?.Name ?? "";
                        if (!string.IsNullOrEmpty(v)) valores.Add(v);
                    }
                    else if (nomeParametro == "Tipo da familia")
                    {
                        string v = (e as FamilyInstance)?.Symbol?.Name ?? "";
                        if (!string.IsNullOrEmpty(v)) valores.Add(v);
                    }
                    else if (nomeParametro == "Sistema")
                    {
                        foreach (Parameter param in e.Parameters)
                        {
                            // Only string parameters named "Sistema" count, and every match on the
                            // element is added.
                            if (param?.Definition?.Name == "Sistema" && param.StorageType == StorageType.String)
                            {
                                string v = param.AsString();
                                if (!string.IsNullOrEmpty(v)) valores.Add(v);
                            }
                        }
                    }
                    else
                    {
                        foreach (Parameter p in e.Parameters)
                        {
                            if (p?.Definition?.Name != nomeParametro) continue;
                            // Integers are added as raw numbers, doubles as Revit's formatted
                            // value string, and other storage types are skipped.
                            string val = p.StorageType == StorageType.String ? p.AsString()
                                       : p.StorageType == StorageType.Integer ? p.AsInteger().ToString()
                                       : p.StorageType == StorageType.Double ? p.AsValueString()
                                       : null;
                            if (!string.IsNullOrEmpty(val)) valores.Add(val);
                        }
                    }
                }
            }
            catch { }

            // Sorted with the default string comparer. If any exception was raised, the values
            // gathered up to that point are still returned.
            return valores.OrderBy(v => v).ToList();
        }

        private string _ImportarFamiliaDaCondicao(Window dono)
        {
            // _familias is passed by ref, so Importar can reassign it. A null owner falls back to
            // _window, and only mechanical equipment tag families are offered.
            var selecionada = Artemis.FrontEnd.Familias.Actions.BotaoImportarFamilia.Importar(
                _doc,
                dono ?? _window,
                ref _familias,
                Artemis.FrontEnd.Familias.Actions.BotaoImportarFamilia.DaCategoria(BuiltInCategory.OST_MechanicalEquipmentTags),
                "uma tag de equipamentos mecânicos");
            // An imported family is also added to the family list so it can be selected right
            // away.
            if (selecionada != null)
                Artemis.FrontEnd.Familias.Actions.BotaoImportarFamilia.AcrescentarNaLista(_lstFamilias, selecionada);
            return selecionada;
        }
    }
}
