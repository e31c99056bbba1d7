/*
 * Saves and restores the accessory tag page's preferences in one shared line-based config file,
 * and refreshes the page's controls from them. Each save method reads every existing line, drops
 * only the keys it owns, appends fresh values and rewrites the file, so the methods' sections live
 * side by side in the same file. Load methods fill private fields (_famSalvaCfg, _tipoSalvoCfg,
 * _discSalvasCfg, _condicoes, _metodosSelecionados), which the _Aplicar* and _Refresh* methods
 * later push into the list, combos and cards. _RefreshMapeamento refills every discipline combo
 * and resets it to "-- Nenhum --", so _AplicarDisciplinasSalvas has to run after it for saved
 * choices to show. Flags such as _suppressTipoPersist and _restaurandoFamilia are set only while
 * selections are changed from code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Preferencias;

namespace Artemis.FrontEnd.Familias.TagAcessorio
{
    public partial class TagAcessorioPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
    {
        // Atualiza preview e mapeamento de disciplinas conforme a família selecionada.
        void _RefreshMapeamento()
        {
            // Each of the four panels is null-checked on its own, so an absent element is skipped
            // and the others still toggle.
            bool temFamilia = _famSelecionada != null;
            if (_lblPreviewVazio != null) _lblPreviewVazio.Visibility = temFamilia ? Visibility.Collapsed : Visibility.Visible;
            if (_panelPreviewTag != null) _panelPreviewTag.Visibility = temFamilia ? Visibility.Visible : Visibility.Collapsed;
            if (_lblMapeamentoVazio != null) _lblMapeamentoVazio.Visibility = temFamilia ? Visibility.Collapsed : Visibility.Visible;
            if (_panelMapeamento != null) _panelMapeamento.Visibility = temFamilia ? Visibility.Visible : Visibility.Collapsed;
            // With no family the method resets the texts, cancels the window preview and returns
            // before the discipline combos, so they keep their previous items.
            if (!temFamilia)
            {
                if (_lblInfo != null) _lblInfo.Text = "Nenhuma família selecionada.";
                if (_lblMapeamentoHeader != null) _lblMapeamentoHeader.Text = "Mapeamento de Disciplinas";
                PreviaMotor.CancelarNaJanela(_imgPreview, "TagAcessorio: nenhuma familia selecionada");
                return;
            }
            // The preview block runs only when all three controls exist; the type combo inside it
            // is checked separately.
            if (_imgPreview != null && _lblTagNome != null && _lblTagTipo != null)
            {
                // Clearing Source drops the image left over from the previously selected family.
                _imgPreview.Source = null;
                _lblTagNome.Text = _famSelecionada.Nome;
                _lblTagTipo.Text = $"Tipos disponíveis: {_famSelecionada.Tipos.Count}";
                // Seleciona o tipo salvo (ou -- Nenhum --) sem disparar a gravação do tipo padrão.
                if (_cmbPreviewTipo != null)
                {
                    _suppressTipoPersist = true;
                    // The try/finally resets the suppress flag even if filling the combo throws.
                    try
                    {
                        _cmbPreviewTipo.Items.Clear();
                        _cmbPreviewTipo.Items.Add("-- Nenhum --");
                        foreach (string t in _famSelecionada.Tipos) _cmbPreviewTipo.Items.Add(t);
                        // Index 0 is the "-- Nenhum --" placeholder, so dia stays 0 when no type
                        // is saved or the saved type is not in this family. Example: types [A, B]
                        // and saved "B" give items ["-- Nenhum --", "A", "B"], and the loop stops
                        // at i = 2. Starting at 1 means the placeholder can never match a saved
                        // value.
                        int dia = 0;
                        if (!string.IsNullOrEmpty(_tipoSalvoCfg))
                        {
                            for (int i = 1; i < _cmbPreviewTipo.Items.Count; i++)
                            {
                                if (_cmbPreviewTipo.Items[i]?.ToString() == _tipoSalvoCfg) { dia = i; break; }
                            }
                        }
                        _cmbPreviewTipo.SelectedIndex = dia;
                    }
                    finally { _suppressTipoPersist = false; }
                }
            }
            // Cabeçalho com nome da família
            if (_lblMapeamentoHeader != null) _lblMapeamentoHeader.Text = "Mapeamento: " + _famSelecionada.Nome;
            if (_lblInfo != null) _lblInfo.Text = $"{_famSelecionada.Nome}\n{_famSelecionada.Tipos.Count} tipo(s) disponível(is).";
            // Aplica a TODOS os combos de disciplina: -- Nenhum -- + tipos, reset
            var tipos = _famSelecionada.Tipos;
            // Every discipline combo gets the same type list and is reset to index 0, so earlier
            // choices are discarded here.
            foreach (var kv in _cmbDisc)
            {
                var combo = kv.Value;
                combo.Items.Clear();
                combo.Items.Add("-- Nenhum --");
                foreach (string t in tipos) combo.Items.Add(t);
                combo.SelectedIndex = 0;
                combo.IsEnabled = true;
            }
            // When the embedded preview is shown, the pending window preview is cancelled. The
            // return is the end of the method either way.
            if (_MostrarPreviaEmbutida()) { PreviaMotor.CancelarNaJanela(_imgPreview, "TagAcessorio: previa vetorial"); return; }
        }
        // Coleta o tipo escolhido em cada disciplina para a família selecionada.
        void _RefreshPrevia()
        {
            if (_famSelecionada != null)
            {
                // The keys are copied to an array, and the collected result replaces
                // TiposPorDisciplina as a whole. With no family selected, TiposPorDisciplina keeps
                // its previous value.
                var disciplinas = _cmbDisc.Keys.ToArray();
                TiposPorDisciplina = ColetarMapeamentoAction.Execute(disciplinas, _cmbDisc);
            }
        }
        // Percorre a árvore lógica até encontrar o elemento com Name = name (null se não).
        static T _FindName<T>(DependencyObject parent, string name) where T : FrameworkElement
            => _FindInTree<T>(parent, name);
        /// <summary>
        /// Depth-first search over LogicalTreeHelper children. Each child is tested before the
        /// search descends into it, so the first match in tree order wins. Children that are not
        /// DependencyObjects are only tested, never searched. A null parent yields null.
        /// </summary>
        static T _FindInTree<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            foreach (object c in LogicalTreeHelper.GetChildren(parent))
            {
                if (c is T fe && fe.Name == name) return fe;
                if (c is DependencyObject dep)
                {
                    var found = _FindInTree<T>(dep, name);
                    if (found != null) return found;
                }
            }
            return null;
        }
        public void SalvarMetodos()
        {
            string cfgPath = _CfgArquivo;
            string vKey = "poluicao_acessorio";
            // Preserva as linhas alheias; reescreve só os métodos e a poluição do acessório.
            var linhas = new List<string>();
            // Drops every "metodo_acessorio_*" line and the exact "poluicao_acessorio=" key. All
            // other lines are kept in their original order.
            if (System.IO.File.Exists(cfgPath))
            {
                foreach (var linha in CfgTexto.LerLinhas(cfgPath))
                    if (!linha.StartsWith("metodo_acessorio_") && !linha.StartsWith(vKey + "="))
                        linhas.Add(linha);
            }
            foreach (var kv in _metodosSelecionados)
            {
                string chave = "metodo_acessorio_" + kv.Key;
                // Example: Planta with {Coluna, Linha} writes
                // "metodo_acessorio_Planta=Coluna,Linha", in the set's enumeration order. An empty
                // set writes an empty value.
                string valor = string.Join(",", kv.Value);
                linhas.Add(chave + "=" + valor);
            }
            linhas.Add(vKey + "=" + _poluicaoVisual.ToString());
            // Both PadraoFabrica calls use the "densidade" group: the first gets the file path
            // before writing, and the second maps the line list that is then written.
            PadraoFabrica.CopiarAntesDeMarcar(cfgPath, new[] { "densidade" });
            linhas = new List<string>(PadraoFabrica.LinhasComMarca(linhas, new[] { "densidade" }));
            // Creates the AppData folder on first save; does nothing if it already exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cfgPath));
            CfgTexto.GravarLinhas(cfgPath, linhas);
            // SalvarCondicoes re-reads the file just written and keeps these method lines, because
            // its filter does not match them.
            SalvarCondicoes();
        }
        // Carrega a poluição `poluicao_acessorio` (clamp [0,100]); sem valor válido, mantém a atual.
        void _CarregarPoluicao()
        {
            string cfgPath = _CfgArquivo;
            // Keys compare case-insensitively, and the first occurrence of a duplicated key wins.
            // Blank lines, "#" comments and lines without a key before "=" (eq < 1) are skipped.
            var trio = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(cfgPath))
                foreach (var l in CfgTexto.LerLinhas(cfgPath))
                {
                    string linha = (l ?? "").Trim();
                    if (linha.Length == 0 || linha.StartsWith("#")) continue;
                    int eq = linha.IndexOf('=');
                    if (eq < 1) continue;
                    string chave = linha.Substring(0, eq).Trim();
                    if (!trio.ContainsKey(chave)) trio[chave] = linha.Substring(eq + 1).Trim();
                }
            // Runs over the collected pairs before the pollution key is read.
            PadraoFabrica.Aplicar(trio, new[] { "densidade" }, null);
            // Example: "poluicao_acessorio=150" gives 100 and "-5" gives 0. A non-numeric or
            // absent value leaves _poluicaoVisual unchanged.
            if (trio.TryGetValue("poluicao_acessorio", out var pStr))
                if (int.TryParse((pStr ?? "").Trim(), out int p)) _poluicaoVisual = Math.Max(0, Math.Min(100, p));
        }
        // Cor do badge acompanha a %: VERDE(#388E3C @ 0) → LARANJA(#F57F17 @ 50) → VERMELHO(#C62828 @ 100).
        void _AtualizarBadgePoluicao()
        {
            // The percentage label is updated even when the badge is absent.
            if (_lblPoluicaoValor != null) _lblPoluicaoValor.Text = _poluicaoVisual.ToString() + "%";
            if (_badgePoluicao == null) return;
            Color verde = Color.FromRgb(0x38, 0x8E, 0x3C);
            Color laranja = Color.FromRgb(0xF5, 0x7F, 0x17);
            Color vermelho = Color.FromRgb(0xC6, 0x28, 0x28);
            Color corBadge;
            // Two segments: 0–50 blends green to orange and 51–100 blends orange to red. 50 takes
            // the first branch with t = 1, which is exactly orange. 75 gives t = 0.5 between
            // orange and red.
            if (_poluicaoVisual <= 50)
            {
                double t = _poluicaoVisual / 50.0;
                corBadge = _LerpColor(verde, laranja, t);
            }
            else
            {
                double t = (_poluicaoVisual - 50) / 50.0;
                corBadge = _LerpColor(laranja, vermelho, t);
            }
            _badgePoluicao.Background = new SolidColorBrush(corBadge);
        }
        // Interpolação linear RGB; `t` limitado a [0,1].
        static Color _LerpColor(Color a, Color b, double t)
        {
            // The clamp keeps every channel between its two endpoints. The byte cast truncates,
            // e.g. R from 0x38 (56) to 0xF5 (245) at t = 0.5 gives 56 + 94.5 = 150.5, which
            // becomes 150.
            t = Math.Max(0.0, Math.Min(1.0, t));
            return Color.FromRgb(
                (byte)(a.R + (b.R - a.R) * t),
                (byte)(a.G + (b.G - a.G) * t),
                (byte)(a.B + (b.B - a.B) * t));
        }
        public void CarregarMetodos()
        {
            string cfgPath = _CfgArquivo;
            if (File.Exists(cfgPath))
            {
                foreach (var linha in CfgTexto.LerLinhas(cfgPath))
                {
                    // The key is everything before the first '=', so a value may itself contain
                    // '='.
                    if (linha.StartsWith("metodo_acessorio_") && linha.Contains("="))
                    {
                        int ind = linha.IndexOf('=');
                        string chave = linha.Substring(0, ind);
                        string valor = linha.Substring(ind + 1);
                        
                        // The discipline is the suffix after the prefix. An existing set is
                        // cleared, so a later duplicate line replaces an earlier one instead of
                        // merging. Disciplines absent from the file keep whatever the dictionary
                        // already held.
                        string disciplina = chave.Substring("metodo_acessorio_".Length);
                        if (!_metodosSelecionados.ContainsKey(disciplina))
                            _metodosSelecionados[disciplina] = new HashSet<string>();
                        else
                            _metodosSelecionados[disciplina].Clear();
                        
                        if (!string.IsNullOrEmpty(valor))
                        {
                            // Blank entries and surrounding spaces are dropped: " Coluna, ,Linha"
                            // gives {Coluna, Linha}.
                            foreach (var m in valor.Split(','))
                            {
                                if (!string.IsNullOrEmpty(m.Trim()))
                                    _metodosSelecionados[disciplina].Add(m.Trim());
                            }
                        }
                    }
                }
            }
            // Padrões para as 4 disciplinas 2D sem método salvo.
            var skip = new[] { "Coluna", "Linha", "Split", "Cascata", "Escalonado" };
            // Only these four disciplines get defaults, and only when missing or empty. Because
            // SalvarMetodos writes an empty set as an empty value, an emptied 2D discipline comes
            // back with the five defaults after reload.
            foreach (var disc in new[] { "Planta","Corte","Elevacao","Vista3D" })
            {
                if (!_metodosSelecionados.ContainsKey(disc) || _metodosSelecionados[disc].Count == 0)
                    _metodosSelecionados[disc] = new HashSet<string>(skip);
            }
        }
        /// <summary>
        /// Per-user roaming AppData path, under an "Artemis" folder.
        /// </summary>
        static string _CfgPath =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");
        // Teste: usa o .cfg do caso em vez do real (gravar/ler). Fora do teste = _CfgPath.
        string _CfgArquivo => _cfgTeste ?? _CfgPath;
        /// <summary>
        /// The keys come from _cfgPrefix by replacing "metodo_" (every occurrence). A prefix such
        /// as "metodo_x" gives "selfam_x", "seldisc_x" and "seltipo_x".
        /// </summary>
        string _famKey => _cfgPrefix.Replace("metodo_", "selfam_");
        string _discKey => _cfgPrefix.Replace("metodo_", "seldisc_");
        // Chave do tipo padrão do preview.
        string _tipoKey => _cfgPrefix.Replace("metodo_", "seltipo_");
        // Grava só `seltipo_` preservando as outras linhas.
        void _SalvarTipoPadrao(string nomeTipo)
        {
            // Removes any line with this exact key and appends the new one at the end. An empty
            // nomeTipo writes "key=".
            string path = _CfgArquivo;
            var linhas = new List<string>();
            if (File.Exists(path))
                foreach (var l in CfgTexto.LerLinhas(path))
                    if (!l.StartsWith(_tipoKey + "=")) linhas.Add(l);
            linhas.Add(_tipoKey + "=" + nomeTipo);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            CfgTexto.GravarLinhas(path, linhas);
        }
        // Salva família, tipo, modo e o mapeamento de tipos por disciplina, preservando as outras linhas.
        public void SalvarDisciplinas()
        {
            string path = _CfgArquivo;
            var linhasNovas = new List<string>();
            if (File.Exists(path))
            {
                // The legacy family line is stripped only when _descartarLegadaAoSalvar is set,
                // which _RestaurarFamiliaPadrao does. Otherwise that line is kept.
                string prefLegado = _descartarLegadaAoSalvar
                    ? Artemis.Shared.TagConexaoPadrao.ChaveFamiliaLegada(Artemis.Shared.CategoriaTagRaltaTix.Acessorio) + "="
                    : null;
                foreach (var l in CfgTexto.LerLinhas(path))
                {
                    // Removes the family line, every discipline line (including "_modo") and the
                    // type line, so each is written exactly once below.
                    if (l.StartsWith(_famKey + "=") || l.StartsWith(_discKey + "_") || l.StartsWith(_tipoKey + "="))
                        continue;
                    if (prefLegado != null && l.StartsWith(prefLegado)) continue;
                    linhasNovas.Add(l);
                }
            }
            // The stored preference passed on is ValorDaPreferencia of the saved and legacy
            // values. A null result writes no family line.
            string famPersist = Artemis.Shared.TagConexaoPadrao.FamiliaAoSalvar(
                _famSelecionada?.Nome,
                Artemis.Shared.TagConexaoPadrao.ValorDaPreferencia(_famSalvaCfg, _famLegadaCfg));
            if (famPersist != null) linhasNovas.Add(_famKey + "=" + famPersist);
            // Tipo padrão do preview.
            string tipoSel = null;
            // "-- Nenhum --" becomes "", which keeps an explicit "none" apart from null (no combo
            // or no selection) before TipoAoSalvar decides.
            if (_cmbPreviewTipo?.SelectedItem != null)
            {
                var s = _cmbPreviewTipo.SelectedItem.ToString();
                tipoSel = s == "-- Nenhum --" ? "" : s;
            }
            string tipoPersist = Artemis.Shared.TagConexaoPadrao.TipoAoSalvar(
                _famSelecionada != null, tipoSel, _tipoSalvoCfg);
            // The type line is always written, even when tipoPersist is empty.
            linhasNovas.Add(_tipoKey + "=" + tipoPersist);
            // Modo de organização das disciplinas.
            linhasNovas.Add(_discKey + "_modo=" + (_orgModoSistema ? "sistema" : "familia"));
            // One line per discipline combo. A placeholder or missing selection is stored as an
            // empty value, e.g. "<discKey>_Planta=".
            foreach (var kv in _cmbDisc)
            {
                string val = kv.Value.SelectedItem?.ToString() ?? "";
                if (val == "-- Nenhum --") val = "";
                linhasNovas.Add(_discKey + "_" + kv.Key + "=" + val);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            CfgTexto.GravarLinhas(path, linhasNovas);
            // The cached fields now match what was written, so later saves and refreshes use it.
            // Clearing the flag limits the legacy discard to this one save.
            _famSalvaCfg = famPersist;
            _tipoSalvoCfg = tipoPersist;
            _descartarLegadaAoSalvar = false;
        }
        // Carrega família, tipo e disciplinas salvas (inclusive a chave legada da família).
        public void CarregarDisciplinas()
        {
            string path = _CfgArquivo;
            // Fields are reset first, so a missing file leaves no stale values.
            _famSalvaCfg = null;
            _famLegadaCfg = null;
            _tipoSalvoCfg = null;
            _discSalvasCfg.Clear();
            if (!System.IO.File.Exists(path)) return;
            string prefLegado = Artemis.Shared.TagConexaoPadrao.ChaveFamiliaLegada(
                Artemis.Shared.CategoriaTagRaltaTix.Acessorio) + "=";
            foreach (var l in CfgTexto.LerLinhas(path))
            {
                // The else-if chain matches each line once. For duplicated keys the last line
                // wins, and the family key is checked before the legacy prefix.
                if (l.StartsWith(_famKey + "="))
                {
                    _famSalvaCfg = l.Substring((_famKey + "=").Length);
                }
                else if (l.StartsWith(prefLegado))
                {
                    _famLegadaCfg = l.Substring(prefLegado.Length);
                }
                else if (l.StartsWith(_tipoKey + "="))
                {
                    _tipoSalvoCfg = l.Substring((_tipoKey + "=").Length);
                }
                else if (l.StartsWith(_discKey + "_") && l.Contains("="))
                {
                    int p = l.IndexOf('=');
                    // dk is the text between "<discKey>_" and the first '='. Example:
                    // "<discKey>_Corte=TipoX" stores _discSalvasCfg["Corte"] = "TipoX". "modo"
                    // goes under "__modo__" so _AplicarDisciplinasSalvas can skip it when walking
                    // disciplines.
                    string dk = l.Substring((_discKey + "_").Length, p - (_discKey + "_").Length);
                    string val = l.Substring(p + 1);
                    if (dk == "modo") _discSalvasCfg["__modo__"] = val;
                    else _discSalvasCfg[dk] = val;
                }
            }
        }
        // Seleciona na lista a família efetiva (salva ou legada).
        void _AplicarFamiliaSalva()
        {
            // Item names are collected with ToString, and null items give null entries. A negative
            // index leaves the current selection unchanged.
            if (_lstFamilias == null) return;
            var nomes = new List<string>();
            for (int i = 0; i < _lstFamilias.Items.Count; i++)
                nomes.Add(_lstFamilias.Items[i]?.ToString());
            int idx = Artemis.Shared.TagConexaoPadrao.IndiceDaFamiliaEfetiva(
                Artemis.Shared.CategoriaTagRaltaTix.Acessorio, nomes,
                Artemis.Shared.TagConexaoPadrao.ValorDaPreferencia(_famSalvaCfg, _famLegadaCfg));
            if (idx >= 0) _lstFamilias.SelectedIndex = idx;
        }
        // Restaura a família padrão de fábrica, descartando as preferências salvas de família e tipo.
        internal void _RestaurarFamiliaPadrao()
        {
            // Clears the cached preferences and flags the next SalvarDisciplinas to drop the
            // legacy family line.
            _famSalvaCfg = null;
            _famLegadaCfg = null;
            _tipoSalvoCfg = null;
            _descartarLegadaAoSalvar = true;
            if (_lstFamilias == null) return;
            // The search text is cleared before the list names are read.
            if (_txtBuscaFamilia != null && !string.IsNullOrEmpty(_txtBuscaFamilia.Text))
                _txtBuscaFamilia.Text = "";
            var nomes = new List<string>();
            for (int i = 0; i < _lstFamilias.Items.Count; i++)
                nomes.Add(_lstFamilias.Items[i]?.ToString());
            // A null preference asks for the factory default index.
            int idx = Artemis.Shared.TagConexaoPadrao.IndiceDaFamiliaEfetiva(
                Artemis.Shared.CategoriaTagRaltaTix.Acessorio, nomes, null);
            // The flag is set around the selection change, and the index is assigned only when it
            // differs.
            _restaurandoFamilia = true;
            try
            {
                if (_lstFamilias.SelectedIndex != idx) _lstFamilias.SelectedIndex = idx;
            }
            finally { _restaurandoFamilia = false; }
            string alvo = idx >= 0 ? nomes[idx] : null;
            // _famSelecionada is set here whenever it does not match the target. An index below 0
            // or a null _familias leaves it null, and FamiliaSelecionada mirrors its name.
            if (_famSelecionada?.Nome != alvo)
            {
                _famSelecionada = alvo != null && _familias != null
                    ? _familias.FirstOrDefault(f => f.Nome == alvo) : null;
                FamiliaSelecionada = _famSelecionada?.Nome;
            }
            if (_cmbPreviewTipo != null)
            {
                _suppressTipoPersist = true;
                try
                {
                    // With no family the preview combo is emptied. Otherwise it returns to index
                    // 0, the "-- Nenhum --" entry placed there by _RefreshMapeamento.
                    if (_famSelecionada == null) _cmbPreviewTipo.Items.Clear();
                    else if (_cmbPreviewTipo.Items.Count > 0) _cmbPreviewTipo.SelectedIndex = 0;
                }
                finally { _suppressTipoPersist = false; }
            }
        }
        // Aplica o modo e os tipos salvos por disciplina aos combos.
        void _AplicarDisciplinasSalvas()
        {
            // Nothing loaded means the combos and mode are left untouched.
            if (_discSalvasCfg.Count == 0) return;
            if (_discSalvasCfg.TryGetValue("__modo__", out var modoSalvo))
            {
                // Any saved value other than "familia", including empty, selects system mode.
                bool sistema = modoSalvo != "familia";
                _orgModoSistema = sistema;
                _SetOrganizacao(sistema);
            }
            foreach (var kv in _discSalvasCfg)
            {
                if (kv.Key == "__modo__") continue;
                // Saved disciplines without a combo are ignored. A saved type not found in the
                // combo leaves its current selection, index 0 right after _RefreshMapeamento.
                if (_cmbDisc.TryGetValue(kv.Key, out var combo))
                {
                    if (string.IsNullOrEmpty(kv.Value))
                    {
                        combo.SelectedIndex = 0; // -- Nenhum --
                    }
                    else
                    {
                        for (int i = 0; i < combo.Items.Count; i++)
                        {
                            if (combo.Items[i]?.ToString() == kv.Value)
                            {
                                combo.SelectedIndex = i;
                                break;
                            }
                        }
                    }
                }
            }
        }
        // Grava as condições, as siglas e as exceções, preservando as demais linhas.
        public void SalvarCondicoes()
        {
            string cfgPath = _CfgArquivo;
            // Condition lines and the migration marker are always removed. Sigla and exception
            // lines are removed only when their panel exists to write them back, so otherwise they
            // survive as read.
            string chavePainel = RegrasSigla.ChaveMarcadorMigracao(CategoriaSigla.Acessorio);
            bool temPainel = _painelSiglas != null;
            var linhas = new List<string>();
            if (File.Exists(cfgPath))
                foreach (var l in CfgTexto.LerLinhas(cfgPath))
                    if (!l.StartsWith(CFG_KEY_CONDICAO) && !l.StartsWith(chavePainel + "=")
                        && !(temPainel
                             && RegrasSigla.EhChaveDeSigla(_ChaveDaLinha(l), CategoriaSigla.Acessorio))
                        && !(_painelExcecoes != null
                             && Artemis.FrontEnd.Shared.FiltrosIgnorar.EhChave(_ChaveDaLinha(l),
                                 "filtro_ignorar_acessorio_")))
                        linhas.Add(l);
            // One line per condition, in list order. An empty list leaves no condition lines in
            // the file.
            foreach (var c in _condicoes) linhas.Add(CFG_KEY_CONDICAO + c.Serializar());
            if (temPainel) linhas.AddRange(_painelSiglas.LinhasParaSalvar());
            if (_painelExcecoes != null) linhas.AddRange(_painelExcecoes.LinhasParaSalvar());
            Directory.CreateDirectory(Path.GetDirectoryName(cfgPath));
            CfgTexto.GravarLinhas(cfgPath, linhas);
        }
        // Carrega as condições (`acessorio_condicao=`), as exceções e o valor legado `acc_skip_keywords=`.
        public void CarregarCondicoes()
        {
            string cfgPath = _CfgArquivo;
            // Reset first: a missing file gives an empty condition list and null exceptions.
            _condicoes = new List<CondicaoPeca>();
            _excecoesLidas = null;
            _excecoesLegado = null;
            if (!File.Exists(cfgPath)) return;
            var linhas = CfgTexto.LerLinhas(cfgPath);
            _excecoesLidas = Artemis.FrontEnd.Shared.FiltrosIgnorar.CarregarDeLinhas(
                "filtro_ignorar_acessorio_", linhas);
            foreach (var l in linhas)
            {
                // Both checks run on every line. The legacy value is all text after
                // "acc_skip_keywords=", and the last occurrence wins.
                if (l.StartsWith("acc_skip_keywords="))
                    _excecoesLegado = l.Substring("acc_skip_keywords".Length + 1);
                if (l.StartsWith(CFG_KEY_CONDICAO))
                {
                    // Lines Desserializar rejects (null) are skipped. The next SalvarCondicoes
                    // drops them, since it strips every condition line.
                    var c = CondicaoPeca.Desserializar(l.Substring(CFG_KEY_CONDICAO.Length));
                    if (c != null) _condicoes.Add(c);
                }
            }
        }
        // Recria os cards das condições, na ordem da lista.
        void _RefreshCondicoes()
        {
            if (_stackCondicoes == null) return;
            _stackCondicoes.Children.Clear();
            // The loop walks a copy, so changes to _condicoes while cards are built do not disturb
            // the iteration.
            foreach (var c in _condicoes.ToList()) _stackCondicoes.Children.Add(_CriarCardCondicao(c));
            // The siglas panel receives the stack and the condition count after all cards are
            // added.
            if (_painelSiglas != null) _painelSiglas.MostrarCondicoesAnteriores(_stackCondicoes, _condicoes.Count);
        }
    }
}
