/*
 * Stores and restores this page's settings in a per-user key=value file, preferencias.cfg, in an
 * Artemis folder under the ApplicationData folder. It also reads parameter values from the
 * electrical equipment instances in the open Revit document, rebuilds the preview and
 * discipline-mapping controls for the selected family, and holds the helper object behind the
 * condition editor window. Every save method reads all the lines, drops the keys it owns, appends
 * fresh values and writes the whole file back, so keys owned by other code survive. When loading,
 * CarregarDisciplinas fills _famSalvaCfg, _tipoSalvoCfg and _discSalvasCfg first.
 * _AplicarDisciplinasSalvas has to run after _RefreshMapeamento, because that refresh resets every
 * discipline combo to index 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Familias.TagEquipEle
{
    public partial class TagEquipElePage : ITagPage
    {
        private static readonly string[] DISCIPLINAS = { "Eletrica Baixa", "Eletrica Alta", "Iluminacao" };

        private static readonly string[] SENTIDOS = new string[] { "Sobe", "Passa", "Desce" };

        /// <summary>
        /// Collects the distinct values a parameter takes across the electrical equipment instances
        /// and returns them sorted. If anything throws during the scan, the values gathered up to
        /// that point are still returned.
        /// </summary>
        private List<string> _ObterValoresParametro(string nomeParametro)
        {
            // Duplicates are compared ordinally and ignoring case, so "QD1" and "qd1" count once,
            // and the spelling met first is the one kept.
            var valores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var instancias = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType()
                    .ToList();
                // The collector materializes every instance, but only the first 500 of them are
                // scanned.
                foreach (var elemex in instancias.Take(500))
                {
                    var e = (Autodesk.Revit.DB.Element)elemex;
                    // "Nome da familia" and "Tipo da familia" are not read as parameters: they
                    // take the family name and the symbol name of the instance. An element that is
                    // not a FamilyInstance yields null and is skipped.
                    if (nomeParametro == "Nome da familia")
                    {
                        var fam = (e as Autodesk.Revit.DB.FamilyInstance)?.Symbol?.Family?.Name;
                        if (!string.IsNullOrEmpty(fam)) valores.Add(fam);
                        continue;
                    }
                    if (nomeParametro == "Tipo da familia")
                    {
                        var tipo = (e as Autodesk.Revit.DB.FamilyInstance)?.Symbol?.Name;
                        if (!string.IsNullOrEmpty(tipo)) valores.Add(tipo);
                        continue;
                    }
                    // "Sistema" accepts only string-stored parameters named exactly "Sistema".
                    // Integer or double parameters with that name are ignored here, while the
                    // general branch below would include them.
                    if (nomeParametro == "Sistema")
                    {
                        foreach (Autodesk.Revit.DB.Parameter p in e.Parameters)
                        {
                            if (p?.Definition?.Name == "Sistema" && p.StorageType == Autodesk.Revit.DB.StorageType.String)
                            {
                                string s = p.AsString();
                                if (!string.IsNullOrEmpty(s)) valores.Add(s);
                            }
                        }
                        continue;
                    }
                    // Every parameter whose definition name matches contributes a value, so one
                    // element can add several values if it carries more than one parameter with
                    // that name.
                    foreach (Autodesk.Revit.DB.Parameter p in e.Parameters)
                    {
                        if (p?.Definition?.Name != nomeParametro) continue;
                        string val = null;
                        // Strings are taken raw and integers as decimal text, so a Yes/No
                        // parameter gives "0" or "1". Doubles come from AsValueString, which
                        // formats them in the document's units. ElementId storage produces no
                        // value.
                        if (p.StorageType == Autodesk.Revit.DB.StorageType.String) val = p.AsString();
                        else if (p.StorageType == Autodesk.Revit.DB.StorageType.Integer) val = p.AsInteger().ToString();
                        else if (p.StorageType == Autodesk.Revit.DB.StorageType.Double) val = p.AsValueString();
                        if (!string.IsNullOrEmpty(val)) valores.Add(val);
                    }
                }
            }
            catch { }
            // Sorting uses the default culture-aware string comparer, not the ordinal ignore-case
            // comparer of the set.
            return valores.OrderBy(v => v).ToList();
        }

        /// <summary>
        /// Switches the preview and mapping panels between their placeholder state and their
        /// content state from whether a family is selected, then refills the combos from the
        /// family's type list. Each control is null-checked, so the method tolerates any of them
        /// being absent.
        /// </summary>
        private void _RefreshMapeamento()
        {
            bool hasFam = _famSelecionada != null;
            if (_lblPreviewVazio != null)
                _lblPreviewVazio.Visibility     = hasFam ? Visibility.Collapsed : Visibility.Visible;
            if (_panelPreviewTag != null)
                _panelPreviewTag.Visibility     = hasFam ? Visibility.Visible   : Visibility.Collapsed;
            if (_lblMapeamentoVazio != null)
                _lblMapeamentoVazio.Visibility  = hasFam ? Visibility.Collapsed : Visibility.Visible;
            if (_panelMapeamento != null)
                _panelMapeamento.Visibility     = hasFam ? Visibility.Visible   : Visibility.Collapsed;

            // With no family, the header and info text are reset and the preview is cancelled with
            // a reason string. The method returns before the discipline combos are touched, so
            // they keep whatever items they had.
            if (!hasFam)
            {
                if (_lblInfo != null) _lblInfo.Text = "Nenhuma fam\u00edlia selecionada.";
                if (_lblMapeamentoHeader != null)
                    _lblMapeamentoHeader.Text = "Mapeamento de Disciplinas";
                Artemis.FrontEnd.Familias.PreviaMotor.CancelarNaJanela(_imgPreview, "TagEquipEle: nenhuma familia selecionada");
                return;
            }

            // The type combo is refilled only when the image and both labels exist as well,
            // because it sits inside this block.
            if (_imgPreview != null && _lblTagNome != null && _lblTagTipo != null)
            {
                _imgPreview.Source = null;
                _lblTagNome.Text = _famSelecionada.Nome;
                _lblTagTipo.Text = $"Tipos disponiveis: {_famSelecionada.Tipos.Count}";
                if (_cmbPreviewTipo != null)
                {
                    // The flag stays raised while the combo is cleared, filled and reselected, so
                    // the selection changes made here are marked as not coming from the user. The
                    // finally block lowers it again even if filling throws.
                    _suppressTipoPersist = true;
                    try
                    {
                        _cmbPreviewTipo.Items.Clear();
                        _cmbPreviewTipo.Items.Add("-- Nenhum --");
                        foreach (var t in _famSelecionada.Tipos)
                            _cmbPreviewTipo.Items.Add(t);
                        // Index 0 is the "-- Nenhum --" entry, so the search starts at 1 and needs
                        // an exact match. For example, a saved "T2" with items [Nenhum, T1, T2]
                        // selects 2, while no saved type or no match selects 0.
                        int selTipo = 0;
                        if (!string.IsNullOrEmpty(_tipoSalvoCfg))
                            for (int i = 1; i < _cmbPreviewTipo.Items.Count; i++)
                                if (_cmbPreviewTipo.Items[i]?.ToString() == _tipoSalvoCfg) { selTipo = i; break; }
                        _cmbPreviewTipo.SelectedIndex = selTipo;
                    }
                    finally { _suppressTipoPersist = false; }
                }
            }

            if (_lblMapeamentoHeader != null)
                _lblMapeamentoHeader.Text = "Mapeamento: " + _famSelecionada.Nome;

            if (_lblInfo != null)
                _lblInfo.Text = $"{_famSelecionada.Nome}\n{_famSelecionada.Tipos.Count} tipo(s) disponivel(is).";

            // Every discipline combo gets the same type list, is reset to "-- Nenhum --" and is
            // enabled. Saved choices are lost here until _AplicarDisciplinasSalvas runs again.
            var typeOptions = _famSelecionada.Tipos;
            foreach (var disc in _cmbDisc)
            {
                var cb = disc.Value;
                cb.Items.Clear();
                cb.Items.Add("-- Nenhum --");
                foreach (var t in typeOptions) cb.Items.Add(t);
                cb.SelectedIndex = 0;
                cb.IsEnabled     = true;
            }
        }

        /// <summary>
        /// Only with a family selected, this passes the discipline keys and their combos to
        /// ColetarMapeamentoAction and stores the result in TiposPorDisciplina. Without a family
        /// the previous mapping is left as it was.
        /// </summary>
        private void _RefreshPrevia()
        {
            if (_famSelecionada != null)
            {
                var discKeys = _cmbDisc.Keys.ToArray();
                TiposPorDisciplina = Artemis.FrontEnd.Familias.Actions.ColetarMapeamentoAction.Execute(discKeys, _cmbDisc);
            }
        }

        private static T _FindName<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            return _FindInTree<T>(parent, name);
        }

        /// <summary>
        /// Searches the logical tree depth-first and returns the first element of type T with the
        /// given name. A child is checked before the search descends into it. Children that are not
        /// DependencyObjects, such as plain string content, are skipped, and a null parent gives
        /// null.
        /// </summary>
        private static T _FindInTree<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(parent))
            {
                if (child is T t && t.Name == name) return t;
                if (child is DependencyObject d)
                {
                    var found = _FindInTree<T>(d, name);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Rewrites the method, pollution and condition keys. Every existing metodo_equip_ele_*
        /// line, the poluicao_equipele line and all equipele_condicao lines are dropped and then
        /// written again from memory. For example, {"Planta": {Coluna, Linha}} becomes
        /// "metodo_equip_ele_Planta=Coluna,Linha", in the HashSet's enumeration order.
        /// </summary>
        public void SalvarMetodos()
        {
            var cfgPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");
            const string pKeyPoluicao = "poluicao_equipele";
            var lines = new List<string>();
            if (System.IO.File.Exists(cfgPath))
            {
                // Only lines starting with these prefixes are removed, so the other pages' keys
                // are carried through unchanged.
                foreach (var l in Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(cfgPath))
                    if (!l.StartsWith("metodo_equip_ele_") && !l.StartsWith(pKeyPoluicao + "=") && !l.StartsWith("equipele_condicao=")) lines.Add(l);
            }
            foreach (var item in _metodosSelecionados)
            {
                var k = "metodo_equip_ele_" + item.Key;
                var v = string.Join(",", item.Value);
                lines.Add($"{k}={v}");
            }
            lines.Add(pKeyPoluicao + "=" + _poluicaoVisual.ToString());
            foreach (var c in _condicoes)
                lines.Add("equipele_condicao=" + c.Serializar());
            // Creates the Artemis folder on the first save; the call does nothing if the folder
            // already exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cfgPath));
            Artemis.FrontEnd.Shared.CfgTexto.GravarLinhas(cfgPath, lines);
        }

        /// <summary>
        /// The first poluicao_equipele line wins. Its value is clamped to 0..100, so 140 becomes
        /// 100 and -5 becomes 0. An unparsable value leaves _poluicaoVisual unchanged but still
        /// ends the scan.
        /// </summary>
        private void _CarregarPoluicao()
        {
            var cfgPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");
            if (!System.IO.File.Exists(cfgPath)) return;
            const string prefix = "poluicao_equipele=";
            foreach (var line in Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(cfgPath))
            {
                if (!line.StartsWith(prefix)) continue;
                if (int.TryParse(line.Substring(prefix.Length).Trim(), out int val))
                    _poluicaoVisual = Math.Max(0, Math.Min(100, val));
                return;
            }
        }

        /// <summary>
        /// The percentage text is set whenever its label exists. The badge colour is blended over
        /// two segments split at 50: a value of 25 gives t=0.5 between the first and middle
        /// colours, and 75 gives t=0.5 between the middle and last. The values 0, 50 and 100 land
        /// exactly on the three stop colours.
        /// </summary>
        private void _AtualizarBadgePoluicao()
        {
            if (_lblPoluicaoValor != null) _lblPoluicaoValor.Text = _poluicaoVisual.ToString() + "%";
            if (_badgePoluicao == null) return;
            Color cor;
            if (_poluicaoVisual <= 50)
            {
                double t = _poluicaoVisual / 50.0;
                cor = _LerpColor(Color.FromRgb(0x38, 0x8E, 0x3C), Color.FromRgb(0xF5, 0x7F, 0x17), t);
            }
            else
            {
                double t = (_poluicaoVisual - 50) / 50.0;
                cor = _LerpColor(Color.FromRgb(0xF5, 0x7F, 0x17), Color.FromRgb(0xC6, 0x28, 0x28), t);
            }
            _badgePoluicao.Background = new SolidColorBrush(cor);
        }

        /// <summary>
        /// Clamps t to 0..1 and interpolates each channel linearly, and the byte cast truncates the
        /// result. For example, channels 10 and 21 at t=0.5 give 15.5, which becomes 15. FromRgb
        /// produces an opaque colour whatever the alpha of the inputs.
        /// </summary>
        private static Color _LerpColor(Color a, Color b, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromRgb(
                (byte)(a.R + (b.R - a.R) * t),
                (byte)(a.G + (b.G - a.G) * t),
                (byte)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Rebuilds _condicoes from scratch on every call and skips conditions that deserialize to
        /// null. _metodosSelecionados is not cleared as a whole, so a discipline missing from the
        /// file keeps its in-memory methods. Afterwards the four views fall back to the five
        /// default methods.
        /// </summary>
        public void CarregarMetodos()
        {
            var cfgPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");
            _condicoes = new List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca>();
            if (System.IO.File.Exists(cfgPath))
            {
                foreach (var line in Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(cfgPath))
                {
                    if (line.StartsWith("equipele_condicao="))
                    {
                        var c = Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca.Desserializar(line.Substring("equipele_condicao=".Length));
                        if (c != null) _condicoes.Add(c);
                        continue;
                    }
                    if (!line.StartsWith("metodo_equip_ele_")) continue;
                    if (!line.Contains("=")) continue;
                    // The line is split at its first '='. For example,
                    // "metodo_equip_ele_Corte=Linha, Split" gives the discipline "Corte" and the
                    // methods {Linha, Split} after trimming, and empty entries between commas are
                    // dropped.
                    int idx = line.IndexOf('=');
                    string nomeMetodo = line.Substring(0, idx);
                    string valores = line.Substring(idx + 1);
                    string disciplina = nomeMetodo.Substring("metodo_equip_ele_".Length);
                    // If the file repeats a discipline, the later line replaces the earlier one,
                    // because an existing set is cleared before it is filled.
                    if (!_metodosSelecionados.ContainsKey(disciplina))
                        _metodosSelecionados[disciplina] = new HashSet<string>();
                    else
                        _metodosSelecionados[disciplina].Clear();
                    if (!string.IsNullOrEmpty(valores))
                    {
                        foreach (var metodo in valores.Split(','))
                        {
                            if (!string.IsNullOrEmpty(metodo.Trim()))
                                _metodosSelecionados[disciplina].Add(metodo.Trim());
                        }
                    }
                }
            }

            // A view saved with no methods, such as "metodo_equip_ele_Planta=", loads as an empty
            // set that is then replaced by the defaults, so no view ends up empty.
            var defaultMetodos = new[] { "Coluna", "Linha", "Split", "Cascata", "Escalonado" };
            foreach (var disc in new[] { "Planta", "Corte", "Elevacao", "Vista3D" })
            {
                if (!_metodosSelecionados.ContainsKey(disc) || _metodosSelecionados[disc].Count == 0)
                    _metodosSelecionados[disc] = new HashSet<string>(defaultMetodos);
            }
        }

        private static string _CfgPath => System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "Artemis", "preferencias.cfg");
        /// <summary>
        /// The three keys are derived from _cfgPrefix by replacing every "metodo_" in it. For
        /// example, a prefix of "metodo_abc" gives "selfam_abc", "seldisc_abc" and "seltipo_abc".
        /// </summary>
        private string _famKey  => _cfgPrefix.Replace("metodo_", "selfam_");
        private string _discKey => _cfgPrefix.Replace("metodo_", "seldisc_");
        private string _tipoKey => _cfgPrefix.Replace("metodo_", "seltipo_");

        /// <summary>
        /// Replaces only the default-type line and keeps every other line in the file.
        /// </summary>
        private void _SalvarTipoPadrao(string nomeTipo)
        {
            var cfgPath = _CfgPath;
            var lines = new List<string>();
            if (System.IO.File.Exists(cfgPath))
                foreach (var l in Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(cfgPath))
                    if (!l.StartsWith(_tipoKey + "=")) lines.Add(l);
            lines.Add(_tipoKey + "=" + nomeTipo);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cfgPath));
            Artemis.FrontEnd.Shared.CfgTexto.GravarLinhas(cfgPath, lines);
        }

        /// <summary>
        /// Rewrites the family key, the default-type key and every discipline key; all other lines
        /// are kept.
        /// </summary>
        public void SalvarDisciplinas()
        {
            var cfgPath = _CfgPath;
            var lines   = new List<string>();
            // Edição sem família: preserva o seldisc_* do TXT (não vazar "Nenhum" pro sistema).
            bool discSemFamilia = _famSelecionada == null && !string.IsNullOrEmpty(_famSalvaCfg);
            if (System.IO.File.Exists(cfgPath))
                foreach (var l in Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(cfgPath))
                {
                    // In that case the saved per-discipline lines are copied through as they are.
                    // The _modo line is excluded here because it is always written again below.
                    if (discSemFamilia && l.StartsWith(_discKey + "_") && !l.StartsWith(_discKey + "_modo="))
                    { lines.Add(l); continue; }
                    if (!l.StartsWith(_famKey + "=") && !l.StartsWith(_discKey + "_") && !l.StartsWith(_tipoKey + "="))
                        lines.Add(l);
                }

            // The family name comes from TagConexaoPadrao.FamiliaAoSalvar, using the current
            // selection and the saved value. A null result writes no family line at all.
            var famNome = Artemis.Shared.TagConexaoPadrao.FamiliaAoSalvar(_famSelecionada?.Nome, _famSalvaCfg);
            if (famNome != null)
                lines.Add(_famKey + "=" + famNome);

            // Tipo-padrão: do combo Preview; ao limpar, grava vazio pro fallback assumir.
            string tipoSalvar = _tipoSalvoCfg;
            // With nothing selected in the combo, the previously loaded type is written back. A
            // null _tipoSalvoCfg is written as an empty value.
            if (_cmbPreviewTipo?.SelectedItem != null)
            {
                var tSel = _cmbPreviewTipo.SelectedItem.ToString();
                tipoSalvar = tSel == "-- Nenhum --" ? "" : tSel;
            }
            lines.Add(_tipoKey + "=" + tipoSalvar);
            // The organization mode is written on every save, including when the discipline lines
            // are preserved.
            lines.Add(_discKey + "_modo=" + (_orgModoSistema ? "sistema" : "familia"));

            if (!discSemFamilia)
                foreach (var disc in _cmbDisc)
                {
                    // Both "-- Nenhum --" and no selection are saved as an empty value, which
                    // _AplicarDisciplinasSalvas turns back into index 0.
                    var sel = disc.Value.SelectedItem?.ToString() ?? "";
                    if (sel == "-- Nenhum --") sel = "";
                    lines.Add(_discKey + "_" + disc.Key + "=" + sel);
                }

            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cfgPath));
            Artemis.FrontEnd.Shared.CfgTexto.GravarLinhas(cfgPath, lines);
            // Updating the cached family keeps the next save and the next apply consistent with
            // what was just written.
            _famSalvaCfg = famNome;
        }

        /// <summary>
        /// If the file is missing, the method returns without clearing the cached values. Otherwise
        /// it resets them and parses the file, and a key that appears twice keeps its last value.
        /// </summary>
        public void CarregarDisciplinas()
        {
            var cfgPath = _CfgPath;
            if (!System.IO.File.Exists(cfgPath)) return;
            _famSalvaCfg       = null;
            _tipoSalvoCfg      = null;
            _discSalvasCfg.Clear();
            foreach (var line in Artemis.FrontEnd.Shared.CfgTexto.LerLinhas(cfgPath))
            {
                if (line.StartsWith(_famKey + "="))
                    _famSalvaCfg = line.Substring((_famKey + "=").Length);
                else if (line.StartsWith(_tipoKey + "="))
                    _tipoSalvoCfg = line.Substring((_tipoKey + "=").Length);
                else if (line.StartsWith(_discKey + "_") && line.Contains("="))
                {
                    int eq         = line.IndexOf('=');
                    // The discipline name is the text between the seldisc prefix plus "_" and the
                    // first '='. For example, "seldisc_abc_Iluminacao=T3" stores "T3" under
                    // "Iluminacao", while the "modo" entry is stored under "__modo__".
                    var discKey3a  = line.Substring((_discKey + "_").Length, eq - (_discKey + "_").Length);
                    var val        = line.Substring(eq + 1);
                    if (discKey3a == "modo")
                        _discSalvasCfg["__modo__"] = val;
                    else
                        _discSalvasCfg[discKey3a] = val;
                }
            }
        }

        /// <summary>
        /// Selects the first list item whose text equals the saved family. No saved family or no
        /// match leaves the current selection alone.
        /// </summary>
        private void _AplicarFamiliaSalva()
        {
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
            if (_discSalvasCfg.Count == 0) return;

            // Restaura o modo de Organização salvo (família / sistema)
            string modo;
            if (_discSalvasCfg.TryGetValue("__modo__", out modo))
            {
                // Any saved value other than "familia", including unexpected text, selects system
                // mode.
                bool sistema = modo != "familia";
                _orgModoSistema = sistema;
                _SetOrganizacao(sistema);
            }

            // Disciplines that have no combo are ignored. An empty value selects "-- Nenhum --". A
            // value not found among the items leaves the combo's current selection unchanged.
            foreach (var kv in _discSalvasCfg)
            {
                if (kv.Key == "__modo__") continue;
                ComboBox cb;
                if (!_cmbDisc.TryGetValue(kv.Key, out cb)) continue;
                if (string.IsNullOrEmpty(kv.Value)) { cb.SelectedIndex = 0; continue; }
                for (int i = 0; i < cb.Items.Count; i++)
                {
                    if (cb.Items[i]?.ToString() == kv.Value) { cb.SelectedIndex = i; break; }
                }
            }
        }

        private sealed partial class EditorCondicao
        {
            /// <summary>
            /// State shared by the condition editor window's helpers: the owning page, the window,
            /// its combos and text boxes, the condition being edited, delegates, brushes, styles
            /// and the widgets of each rule row.
            /// </summary>
            public TagEquipElePage pagina;
            public Window win;
            public ComboBox cmbTagTipo;
            public Action<Artemis.FrontEnd.Familias.TagPeca.RegraPeca> adicionarRegra;
            public Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca cond;
            public TextBox txtNome;
            public ComboBox cmbTag;
            public Action<string> popularTipos;
            public SolidColorBrush brBlue;
            public SolidColorBrush brGreen;
            public SolidColorBrush brBorder;
            public SolidColorBrush brInput;
            public SolidColorBrush brTexto;
            public SolidColorBrush brDim;
            public SolidColorBrush brAccent;
            public SolidColorBrush brConnLine;
            public SolidColorBrush brCard;
            public Style styleCB;
            public Style styleTB;
            public Border btnAddInner;
            public SolidColorBrush brBlueHover;
            public Border btnCancelInner;
            public SolidColorBrush brCancelHover;
            public Border btnSaveInner;
            public string[] parametros;
            public Dictionary<string, StorageType> paramMap;
            public TextBlock lblLogica;
            public List<(ComboBox, ComboBox, TextBox, ComboBox, ComboBox, string[], Grid)> regraWidgets;
            public TextChangedEventHandler textoAlteradoHandler;
            public SelectionChangedEventHandler selecaoAlteradaHandlerA;
            public StackPanel stackRegras;
            public Action atualizar;
            public SelectionChangedEventHandler selecaoAlteradaHandlerB;
            /// <summary>
            /// Reads the family's first symbol and compares the raw value of its category id with a
            /// fixed built-in category id. A missing symbol or category, or any exception, gives
            /// false.
            /// </summary>
            internal bool EhCategoriaTag(Artemis.FrontEnd.Shared.FamiliaInfo f) { try { var s = pagina._doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol; return s?.Category?.Id != null && Autodesk.Revit.DB.ElementIdCompat.ValorId(s.Category.Id) == -2005003L; } catch { return false; } }
            /// <summary>
            /// Builds a borderless 44×36 window button. Its template is a Border named "Bd" with
            /// the given corner radius around a centred ContentPresenter.
            /// SetIsHitTestVisibleInChrome lets the button take clicks inside the WindowChrome
            /// caption area.
            /// </summary>
            internal Button CriarBotaoJanela(string glyph, SolidColorBrush hoverBg, SolidColorBrush hoverFg, CornerRadius cr)
            {
                var btn = new Button { Width = 44, Height = 36, Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
                WindowChrome.SetIsHitTestVisibleInChrome(btn, true);
                var tpl = new ControlTemplate(typeof(Button));
                var bd = new FrameworkElementFactory(typeof(Border), "Bd");
                bd.SetValue(Border.CornerRadiusProperty, cr);
                bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                var cp = new FrameworkElementFactory(typeof(ContentPresenter));
                cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
                bd.AppendChild(cp);
                tpl.VisualTree = bd;
                var trg = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                // The setter targets the template's border by the name "Bd", which must match the
                // name given to its factory.
                trg.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "Bd"));
                tpl.Triggers.Add(trg);
                btn.Template = tpl;
                var tb = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Foreground = brDim, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                btn.Content = tb;
                // The glyph colour is swapped in code because the template trigger only changes
                // the border's background.
                btn.MouseEnter += (s, e) => { tb.Foreground = hoverFg; };
                btn.MouseLeave += (s, e) => { tb.Foreground = brDim; };
                return btn;
            }
            internal void Minimizar_Click(object s, RoutedEventArgs e)
            {
                win.WindowState = WindowState.Minimized;
            }
            internal void Fechar_Click(object s, RoutedEventArgs e)
            {
                // Setting DialogResult needs a window opened with ShowDialog, and it makes
                // ShowDialog return false.
                win.DialogResult = false;
                win.Close();
            }
            internal string ImportarFamilia()
            {
                return pagina._ImportarFamiliaDaCondicao(win);
            }
            /// <summary>
            /// Rebuilds the target-type combo: "-- Qualquer --" goes at index 0, followed by the
            /// symbols of the first family whose name equals the selected tag family. An exception
            /// keeps only the entries added before it.
            /// </summary>
            internal void PopularTipos(string tipoInicial)
            {
                cmbTagTipo.Items.Clear();
                cmbTagTipo.Items.Add("-- Qualquer --");
                string famNome = cmbTag.SelectedItem?.ToString() ?? "";
                if (!string.IsNullOrEmpty(famNome))
                {
                    try
                    {
                        var fam = new Autodesk.Revit.DB.FilteredElementCollector(pagina._doc)
                            .OfClass(typeof(Autodesk.Revit.DB.Family))
                            .Cast<Autodesk.Revit.DB.Family>()
                            .FirstOrDefault(f => f.Name == famNome);
                        if (fam != null)
                        {
                            foreach (var id in fam.GetFamilySymbolIds())
                            {
                                var symbol = pagina._doc.GetElement(id) as Autodesk.Revit.DB.FamilySymbol;
                                if (symbol != null)
                                    cmbTagTipo.Items.Add(symbol.Name);
                            }
                        }
                    }
                    catch { }
                }
                // Tipo-alvo: preserva o tipo da condição ao reabrir; senão o primeiro da lista.
                int sel = -1;
                // The match is ordinal and exact. With no initial type, or no match, index 0 ("--
                // Qualquer --") is selected.
                if (!string.IsNullOrEmpty(tipoInicial))
                    for (int i = 0; i < cmbTagTipo.Items.Count; i++)
                        if (string.Equals(cmbTagTipo.Items[i]?.ToString(), tipoInicial, StringComparison.Ordinal)) { sel = i; break; }
                cmbTagTipo.SelectedIndex = sel >= 0 ? sel : 0;
            }
            internal void CmbTag_SelectionChanged(object s, SelectionChangedEventArgs e)
            {
                // Asks for no initial type, so a type chosen for the previous tag family is not
                // carried over.
                popularTipos("");
            }
            /// <summary>
            /// The hover handlers colour only the inner border of each button, and leaving the add
            /// button sets its inner border back to transparent.
            /// </summary>
            internal void BtnAdd_MouseEnter(object s, System.Windows.Input.MouseEventArgs e)
            {
                btnAddInner.Background = brInput;
            }
            internal void BtnAdd_MouseLeave(object s, System.Windows.Input.MouseEventArgs e)
            {
                btnAddInner.Background = Brushes.Transparent;
            }
            internal void BtnCancel_MouseEnter(object s, System.Windows.Input.MouseEventArgs e)
            {
                btnCancelInner.Background = brCancelHover;
            }
        }
    }
}
