/*
 * Persists and restores the connection-tag page's settings in a line-based preferencias.cfg file,
 * and drives the tag preview and orientation tabs. Save methods read the existing lines, drop only
 * the keys they own, append fresh values and rewrite the file. Load methods fill fields such as
 * _metodosSelecionados, _famSalvaCfg and _discSalvasCfg. Separate _Aplicar methods then copy those
 * fields into the list and combo boxes, so loading must come before applying. The preview either
 * uses an image embedded in the assembly, cached per resource name, or asks PreviaMotor for a
 * Revit render of the chosen family symbol.
 */
#pragma warning disable CS0169, CS0414
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;
using TextBox = System.Windows.Controls.TextBox;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.Familias.TagConexao
{
    /// <summary>TagPage de tag (família configurável) para conexão de tubo, com métodos e disciplinas.</summary>
    public partial class TagConexaoPage : ITagPage, IPaginaReaproveitavel, Preferencias.IParteRestauravel
    {
        /// <summary>
        /// Troca a orientação visível: limpa os botões, esconde todos os painéis e destaca
        /// o botão e o painel da orientação escolhida ("PlantaBaixa"/"Corte"/"Elevacao"/"Vista3D").
        /// </summary>
        private void _TrocarMetodo(string? metodo)
        {
            // First every orientation button is reset to the neutral look, so that only the one
            // highlighted below ends up marked active.
            foreach (var b in new[] { _btnPlantaBaixa, _btnCorte, _btnElevacao, _btnVista3D })
            {
                if (b == null) continue;
                b.Background = Brushes.Transparent;
                b.BorderBrush = Brushes.Transparent;
                if (b.Child is TextBlock tb) tb.Foreground = ArtemisTheme.NavTextoBrush;
            }
            // All four panels are collapsed before one is shown. A null or unknown metodo
            // therefore leaves every panel hidden and no button highlighted.
            if (_stackPlantaBaixa != null) _stackPlantaBaixa.Visibility = Visibility.Collapsed;
            if (_stackCorte != null) _stackCorte.Visibility = Visibility.Collapsed;
            if (_stackElevacao != null) _stackElevacao.Visibility = Visibility.Collapsed;
            if (_stackVista3D != null) _stackVista3D.Visibility = Visibility.Collapsed;

            System.Windows.Controls.Border? btnAtivo = null;
            System.Windows.Controls.StackPanel? stackAtivo = null;
            // Only these four exact, case-sensitive strings select a button and panel pair.
            switch (metodo)
            {
                case "PlantaBaixa":
                    btnAtivo = _btnPlantaBaixa;
                    stackAtivo = _stackPlantaBaixa;
                    break;
                case "Corte":
                    btnAtivo = _btnCorte;
                    stackAtivo = _stackCorte;
                    break;
                case "Elevacao":
                    btnAtivo = _btnElevacao;
                    stackAtivo = _stackElevacao;
                    break;
                case "Vista3D":
                    btnAtivo = _btnVista3D;
                    stackAtivo = _stackVista3D;
                    break;
            }

            if (btnAtivo != null)
            {
                btnAtivo.Background = ArtemisTheme.TabAtivoFundoBrush;
                btnAtivo.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                if (btnAtivo.Child is TextBlock tbAtivo) tbAtivo.Foreground = ArtemisTheme.TextoTituloBrush;
            }
            if (stackAtivo != null) stackAtivo.Visibility = Visibility.Visible;
        }

        private void _OnPreviewTipoChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing happens until a family is selected, the combo has a selection and the
            // preview image exists.
            if (_famSelecionada == null || _cmbPreviewTipo?.SelectedItem == null) return;
            if (_imgPreview == null) return;
            // Clicou numa tag EMBUTIDA na janela: mostra a arte fixa dela e abandona a
            // prévia do Revit que estiver indo.
            if (_MostrarPreviaEmbutidaDaFamilia())
            {
                // The embedded check ignores the chosen type, so a default tag family always shows
                // its fixed art whatever type is picked. Any Revit preview still pending for this
                // image is cancelled.
                PreviaMotor.CancelarNaJanela(_imgPreview, "TagConexao: previa embutida");
                return;
            }
            string tipoNome = _cmbPreviewTipo.SelectedItem.ToString()!;
            if (tipoNome == "-- Nenhum --")
            {
                // The "-- Nenhum --" placeholder asks Revit for the family's first symbol, which
                // is the same symbol used below as the seed for finding its family.
                _PedirPreviaDoRevit(_famSelecionada.PrimeiroSimboloId);  // pede a padrão do Revit
                return;
            }

            // Encontra o simbolo correspondente ao tipo selecionado
            try
            {
                // The combo holds only type names, so the symbol is found by walking every symbol
                // of the seed symbol's family and comparing its name parameter with the chosen
                // text. The first exact match wins.
                var seedSym = _doc.GetElement(_famSelecionada.PrimeiroSimboloId) as FamilySymbol;
                if (seedSym?.Family != null)
                {
                    foreach (ElementId sid in seedSym.Family.GetFamilySymbolIds())
                    {
                        var sym = _doc.GetElement(sid) as FamilySymbol;
                        if (sym == null) continue;
                        if (sym.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() == tipoNome)
                        {
                            _PedirPreviaDoRevit(sid);
                            return;
                        }
                    }
                }
            }
            catch { }

            // Tipo nao encontrado: cancela a prévia da arte anterior, nenhuma é pedida
            PreviaMotor.CancelarNaJanela(_imgPreview, "TagConexao: tipo nao encontrado");
        }

        private void _PedirPreviaDoRevit(ElementId simboloId)
        {
            // Any family document and preview view left open by an earlier request are closed
            // first. They are passed by ref so the action can change the page's fields.
            EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
            // The callback shows the result without the embedded flag, so the Revit image may be
            // scaled both up and down to fit.
            PreviaMotor.PedirDoRevit("TagConexao", _imgPreview, _doc, simboloId, true,
                img => AplicarPreviaNoImage(_imgPreview, img as System.Windows.Media.Imaging.BitmapSource, embutida: false));
        }

        // ------------------------------------------------------------------
        // Funções privadas auxiliares

        private void _RefreshMapeamento()
        {
            // The presence of a selected family decides each pair of placeholder label and panel:
            // one is visible and the other collapsed.
            bool temFam = _famSelecionada != null;

            if (_lblPreviewVazio != null)
                _lblPreviewVazio.Visibility = temFam ? Visibility.Collapsed : Visibility.Visible;
            if (_panelPreviewTag != null)
                _panelPreviewTag.Visibility = temFam ? Visibility.Visible : Visibility.Collapsed;
            if (_lblMapeamentoVazio != null)
                _lblMapeamentoVazio.Visibility = temFam ? Visibility.Collapsed : Visibility.Visible;
            if (_panelMapeamento != null)
                _panelMapeamento.Visibility = temFam ? Visibility.Visible : Visibility.Collapsed;

            if (!temFam)
            {
                if (_lblInfo != null) _lblInfo.Text = "Nenhuma família selecionada.";
                if (_lblMapeamentoHeader != null) _lblMapeamentoHeader.Text = "Mapeamento de Disciplinas";
                // A tag vai sumir: cancela na janela, sem dar imagem nenhuma.
                PreviaMotor.CancelarNaJanela(_imgPreview, "TagConexao: nenhuma familia selecionada");
                return;
            }

            if (_imgPreview != null && _lblTagNome != null && _lblTagTipo != null)
            {
                // Prévia: sempre abre vazia, com "-- Nenhum --" selecionado.
                _imgPreview.Source = null;
                _lblTagNome.Text = _famSelecionada!.Nome;
                _lblTagTipo.Text = $"Tipos disponíveis: {_famSelecionada.Tipos.Count}";

                if (_cmbPreviewTipo != null)
                {
                    _cmbPreviewTipo.Items.Clear();
                    _cmbPreviewTipo.Items.Add("-- Nenhum --");
                    foreach (var tipo in _famSelecionada!.Tipos)
                        _cmbPreviewTipo.Items.Add(tipo);
                    _cmbPreviewTipo.SelectedIndex = 0;
                }
            }

            if (_lblMapeamentoHeader != null)
                _lblMapeamentoHeader.Text = "Mapeamento: " + _famSelecionada!.Nome;

            if (_lblInfo != null)
            {
                string info = $"{_famSelecionada!.Nome}\n{_famSelecionada.Tipos.Count} tipo(s) disponível(is).";
                _lblInfo.Text = info;
            }

            // Reset + popula o tipo das disciplinas a partir da família escolhida (via helper)
            foreach (var kv in _cmbDisc)
                _RepopularTipo(kv.Key, autoFill: true);

            _RenderRegras();
        }

        /// <summary>Monta o mapeamento direto dos ComboBoxes visíveis (sem confirmar).</summary>
        private void _RefreshPrevia()
        {
            if (_famSelecionada != null)
            {
                // The keys of all discipline combos are passed, not only the visible ones. The
                // mapping is built from their current selections and is not written to the cfg.
                string[] active = _cmbDisc.Keys.ToArray();
                TiposPorDisciplina = ColetarMapeamentoAction.Execute(active, _cmbDisc);
            }
        }

        private static T? _FindName<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            // Delegates to the recursive search below.
            return _FindInTree<T>(parent, name);
        }

        private static T? _FindInTree<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            // Depth-first, pre-order search of the logical tree only. It returns the first element
            // of type T whose Name matches, and null when nothing matches or parent is null.
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is T fe && fe.Name == name) return fe;
                if (child is DependencyObject depChild)
                {
                    var found = _FindInTree<T>(depChild, name);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>Persiste os métodos selecionados no arquivo preferencias.cfg.</summary>
        public void SalvarMetodos()
        {
            // _cfgSalvarTeste, when set, replaces the default %AppData%\Artemis\preferencias.cfg
            // path.
            string cfgPath = _cfgSalvarTeste ?? System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");

            string poluicaoKey = "poluicao_conexao";
            // Escreve também as condições dos métodos e as exceções da busca.
            var condsLinhas = LinhasCondicoesConexaoParaSalvar();
            var excecoesLinhas = LinhasExcecoesConexaoParaSalvar();
            var linhas = new List<string>();
            if (File.Exists(cfgPath))
            {
                // Keeps every line whose key this method does not own. Exception keys are tested
                // on the text before the first '=', using the filter helper's prefix rule.
                foreach (var l in CfgTexto.LerLinhas(cfgPath))
                    if (!l.StartsWith("metodo_conexao_")
                        && !l.StartsWith(poluicaoKey + "=")
                        && !l.StartsWith("regra_conexao_")
                        && !l.StartsWith("resto_conexao_")
                        && !(condsLinhas != null && l.StartsWith(CFG_KEY_CONDICAO_CONEXAO))
                        && !(excecoesLinhas != null && FiltrosIgnorar.EhChave(l.Split('=')[0], "filtro_ignorar_conexao_")))
                        linhas.Add(l);
            }

            // The rest of the file comes first, then the rule lines, then the methods, the
            // pollution level, the conditions and the exceptions. Lines from other pages stay at
            // the top.
            linhas.AddRange(LinhasRegrasParaSalvar());

            foreach (var kv in _metodosSelecionados)
            {
                string metKey = "metodo_conexao_" + kv.Key;
                // Each orientation's set is written as comma-separated names, for example
                // metodo_conexao_Corte=Coluna,Split. An empty set gives an empty value.
                string val = string.Join(",", kv.Value);
                linhas.Add($"{metKey}={val}");
            }
            linhas.Add($"{poluicaoKey}={_poluicaoVisual}");
            if (condsLinhas != null) linhas.AddRange(condsLinhas);
            if (excecoesLinhas != null) linhas.AddRange(excecoesLinhas);

            // The Artemis folder is created if it is missing, so the first save on a new machine
            // does not fail when writing.
            Directory.CreateDirectory(Path.GetDirectoryName(cfgPath));
            CfgTexto.GravarLinhas(cfgPath, linhas);
        }

        // ----- Poluição visual (0-100) -----

        private void _CarregarPoluicao()
        {
            // Reads from the fixed AppData path only. A missing file leaves _poluicaoVisual
            // unchanged.
            string cfgPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");
            if (!File.Exists(cfgPath)) return;
            string key = "poluicao_conexao=";
            foreach (var l in CfgTexto.LerLinhas(cfgPath))
            {
                // Only the first poluicao_conexao line is used. Its value is clamped to 0..100, so
                // 150 becomes 100 and -5 becomes 0. A value that does not parse leaves the current
                // level and still ends the search.
                if (!l.StartsWith(key)) continue;
                if (int.TryParse(l.Substring(key.Length).Trim(), out int v))
                    _poluicaoVisual = Math.Max(0, Math.Min(100, v));
                break;
            }
        }

        /// <summary>Reflete o valor no número e na cor do badge: verde (0) → âmbar (50) → vermelho (100).</summary>
        private void _AtualizarBadgePoluicao()
        {
            if (_lblPoluicaoValor != null) _lblPoluicaoValor.Text = _poluicaoVisual + "%";
            if (_badgePoluicao == null) return;
            Color cor;
            // Two linear ramps meet at 50. For example, 25 gives u = 0.5 between green (56,142,60)
            // and amber (245,127,23), which produces (150,134,41) after truncation. 75 gives the
            // midpoint between amber and red.
            if (_poluicaoVisual <= 50)
            {
                double u = _poluicaoVisual / 50.0;
                cor = _LerpColor(Color.FromRgb(56, 142, 60), Color.FromRgb(245, 127, 23), u);
            }
            else
            {
                double u = (_poluicaoVisual - 50) / 50.0;
                cor = _LerpColor(Color.FromRgb(245, 127, 23), Color.FromRgb(198, 40, 40), u);
            }
            _badgePoluicao.Background = new SolidColorBrush(cor);
        }

        private static Color _LerpColor(Color a, Color b, double t)
        {
            // t is clamped to 0..1 so each channel stays between the two endpoint values. The byte
            // cast truncates rather than rounds, so 150.5 becomes 150.
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromRgb(
                (byte)(a.R + (b.R - a.R) * t),
                (byte)(a.G + (b.G - a.G) * t),
                (byte)(a.B + (b.B - a.B) * t));
        }

        /// <summary>Carrega os métodos salvos no cfg para o estado da aba. Orientação sem seleção
        /// recebe o conjunto padrão (Coluna, Linha, Split, Cascata, Escalonado).</summary>
        public void CarregarMetodos()
        {
            string cfgPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");

            if (System.IO.File.Exists(cfgPath))
            {
                foreach (var linha in CfgTexto.LerLinhas(cfgPath))
                {
                    // A line such as metodo_conexao_Planta=Coluna, Linha gives the key "Planta"
                    // and the set {Coluna, Linha}. Items are trimmed and blank items are skipped.
                    if (linha.StartsWith("metodo_conexao_") && linha.Contains("="))
                    {
                        var idx = linha.IndexOf('=');
                        string chave = linha.Substring(0, idx);
                        string val = linha.Substring(idx + 1);
                        string disc = chave.Substring("metodo_conexao_".Length);

                        // An existing set is cleared rather than merged, so a repeated key keeps
                        // only the last line's values.
                        if (!_metodosSelecionados.ContainsKey(disc))
                            _metodosSelecionados[disc] = new HashSet<string>();
                        else
                            _metodosSelecionados[disc].Clear();

                        if (!string.IsNullOrEmpty(val))
                        {
                            foreach (var item in val.Split(','))
                            {
                                if (!string.IsNullOrEmpty(item.Trim()))
                                    _metodosSelecionados[disc].Add(item.Trim());
                            }
                        }
                    }
                }
            }

            // After loading, each of the four orientations that is missing or has an empty set
            // receives a fresh copy of the default five methods. Other keys read from the file are
            // kept as they are.
            var padrao = new[] { "Coluna", "Linha", "Split", "Cascata", "Escalonado" };
            foreach (var planoMap in new[] { "Planta", "Corte", "Elevacao", "Vista3D" })
                if (!_metodosSelecionados.ContainsKey(planoMap) || _metodosSelecionados[planoMap].Count == 0)
                    _metodosSelecionados[planoMap] = new HashSet<string>(padrao);
        }

        // ------------------------------------------------------------------
        // Helpers internos do Disciplinas

        private static string _CfgPath =>
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");

        /// <summary>Chave base para salvar/carregar disciplina de conexão no cfg (derivada do prefixo de métodos).</summary>
        private string _famKey => _cfgPrefix!.Replace("metodo_", "selfam_");
        /// <summary>
        /// Every discipline-related line shares this prefix plus "_", as in "&lt;discKey&gt;_modo",
        /// "&lt;discKey&gt;_&lt;discipline&gt;", "&lt;discKey&gt;_famov_&lt;key&gt;" and
        /// "&lt;discKey&gt;_nom_&lt;key&gt;". This lets the filter below remove all of them at
        /// once.
        /// </summary>
        private string _discKey => _cfgPrefix!.Replace("metodo_", "seldisc_");

        /// <summary>Salva seleção da família e disciplinas na seção do módulo no cfg.</summary>
        public void SalvarDisciplinas()
        {
            string cfgPath = _cfgSalvarTeste ?? _CfgPath;
            var linhas = new List<string>();
            if (System.IO.File.Exists(cfgPath))
            {
                foreach (var l in CfgTexto.LerLinhas(cfgPath))
                {
                    // The family is matched on its key plus "=", and disciplines on the prefix
                    // plus "_". Old values for both are dropped before the new ones are appended.
                    if (!l.StartsWith(_famKey + "=") && !l.StartsWith(_discKey + "_"))
                        linhas.Add(l);
                }
            }

            // Família: sem lista carregada, mantém a seleção que já estava no cfg.
            string? famEfetiva = Artemis.Shared.TagConexaoPadrao.FamiliaAoSalvar(_famSelecionada?.Nome, _famSalvaCfg);
            if (famEfetiva != null)
                linhas.Add(_famKey + "=" + famEfetiva);
            // The organisation mode is written as "sistema" or "familia". The load side treats any
            // value other than "familia" as sistema.
            linhas.Add(_discKey + "_modo=" + (_orgModoSistema ? "sistema" : "familia"));
            bool daFamilia = _famSelecionada != null;

            var novasSalvasDisc = new Dictionary<string, string>();
            foreach (var kv in _cmbDisc)
            {
                // The placeholder is saved as an empty value. The shared helper then merges the
                // combo's choice with whether a family is loaded and any previously stored
                // family-specific type.
                string val = kv.Value.SelectedItem?.ToString() ?? "";
                if (val == "-- Nenhum --") val = "";
                string famEspecifica = _discSalvasCfg.TryGetValue(kv.Key, out var especifica) ? especifica : null;
                string efetivaDisc = Artemis.Shared.TagConexaoPadrao.TipoAoSalvar(daFamilia, val, famEspecifica);
                linhas.Add(_discKey + "_" + kv.Key + "=" + efetivaDisc);
                novasSalvasDisc[kv.Key] = efetivaDisc;
            }

            // Override de família (acompanha a orientação ativa)
            foreach (var kv in _cmbFamOverride)
            {
                string val = kv.Value.SelectedItem?.ToString() ?? "";
                // The "no override" entry is stored as an empty string, and applying maps an empty
                // value back to it.
                if (val == _SEM_OVERRIDE) val = "";
                linhas.Add(_discKey + "_famov_" + kv.Key + "=" + val);
            }

            // Nomenclatura por família (acompanha a orientação ativa)
            foreach (var kv in _txtNomenclatura)
            {
                // Text boxes are saved trimmed. A null Text is written as empty.
                string val = (kv.Value.Text ?? "").Trim();
                linhas.Add(_discKey + "_nom_" + kv.Key + "=" + val);
            }

            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(cfgPath));
            CfgTexto.GravarLinhas(cfgPath, linhas);

            // A seção agora casa com a lista.
            _famSalvaCfg = famEfetiva;
            foreach (var kv in novasSalvasDisc) _discSalvasCfg[kv.Key] = kv.Value;
        }

        /// <summary>Carrega seleção da família e disciplinas da seção do módulo no cfg e guarda em pendentes.</summary>
        public void CarregarDisciplinas()
        {
            string cfgPath = _cfgSalvarTeste ?? _CfgPath;
            // The cached state is cleared before reading, so a missing file or missing keys leave
            // nothing from an earlier load.
            _famSalvaCfg = null;
            _discSalvasCfg.Clear();
            _famOverrideSalva.Clear();
            _nomenclaturaSalva.Clear();
            if (!System.IO.File.Exists(cfgPath)) return;
            foreach (var l in CfgTexto.LerLinhas(cfgPath))
            {
                if (l.StartsWith(_famKey + "="))
                {
                    _famSalvaCfg = l.Substring((_famKey + "=").Length);
                }
                else if (l.StartsWith(_discKey + "_") && l.Contains("="))
                {
                    int idx = l.IndexOf('=');
                    // The key is the text between the prefix plus "_" and the first '='. For
                    // example, "<discKey>_famov_Planta=X" gives "famov_Planta", which is stored as
                    // override "Planta" with value X.
                    string chave = l.Substring((_discKey + "_").Length, idx - (_discKey + "_").Length);
                    string val = l.Substring(idx + 1);
                    // The mode shares the discipline dictionary under the reserved key "__modo__".
                    // Apply skips that key when it walks the disciplines.
                    if (chave == "modo") _discSalvasCfg["__modo__"] = val;
                    else if (chave.StartsWith("famov_")) _famOverrideSalva[chave.Substring("famov_".Length)] = val;
                    else if (chave.StartsWith("nom_")) _nomenclaturaSalva[chave.Substring("nom_".Length)] = val;
                    else _discSalvasCfg[chave] = val;
                }
            }
        }

        /// <summary>
        /// Aplica família salva na lista de famílias da conexão. Índice via
        /// <c>TagConexaoPadrao.IndiceDaFamiliaEfetiva</c>; índice negativo não altera a seleção.
        /// </summary>
        private void _AplicarFamiliaSalva()
        {
            if (_lstFamilias == null) return;
            var nomes = new List<string?>();
            for (int i = 0; i < _lstFamilias.Items.Count; i++)
                nomes.Add(_lstFamilias.Items[i]?.ToString());
            // The shared helper picks the index from the list names and the saved name. A negative
            // index leaves the current selection untouched.
            int idx = Artemis.Shared.TagConexaoPadrao.IndiceDaFamiliaEfetiva(nomes, _famSalvaCfg);
            if (idx >= 0) _lstFamilias.SelectedIndex = idx;
        }

        /// <summary>
        /// Volta a família ao estado de fábrica: índice calculado sem a família do cfg, que
        /// também é descartada. Troca a seleção só quando muda.
        /// </summary>
        internal void _RestaurarFamiliaPadrao()
        {
            // The saved family is forgotten, and the index is computed as if the cfg had none.
            _famSalvaCfg = null;
            if (_lstFamilias == null) return;
            var nomes = new List<string?>();
            for (int i = 0; i < _lstFamilias.Items.Count; i++) nomes.Add(_lstFamilias.Items[i]?.ToString());
            int idx = Artemis.Shared.TagConexaoPadrao.IndiceDaFamiliaEfetiva(nomes, null);
            // SelectedIndex is set only when it differs, so a matching list does not trigger
            // another selection change.
            if (_lstFamilias.SelectedIndex != idx) _lstFamilias.SelectedIndex = idx;
            string? alvo = idx >= 0 ? nomes[idx] : null;
            // The selected family and FamiliaSelecionada are set directly to the target name's
            // entry in _familias, or to null when there is no target or no list. They then match
            // even when the list selection was already correct.
            if ((_famSelecionada?.Nome) != alvo)
            {
                _famSelecionada = alvo != null && _familias != null
                    ? _familias.FirstOrDefault(f => f.Nome == alvo) : null;
                FamiliaSelecionada = _famSelecionada?.Nome;
            }
        }

        /// <summary>Aplica disciplinas salvas nos ComboBoxes.</summary>
        private void _AplicarDisciplinasSalvas()
        {
            // Skips all work when nothing was loaded, so a fresh cfg leaves the controls at their
            // defaults.
            if (_discSalvasCfg.Count == 0 && _famOverrideSalva.Count == 0 && _nomenclaturaSalva.Count == 0) return;

            // Modo da organização (Família / Nomenclatura)
            if (_discSalvasCfg.TryGetValue("__modo__", out string modoSalvo))
            {
                // Any stored value other than "familia" selects sistema mode.
                bool modoSistema = modoSalvo != "familia";
                _orgModoSistema = modoSistema;
                _SetOrganizacao(modoSistema);
            }

            // Override de família por orientação (aplica antes da disciplina)
            foreach (var kv in _famOverrideSalva)
            {
                if (!_cmbFamOverride.TryGetValue(kv.Key, out var cmbOv)) continue;
                string ovVal = string.IsNullOrEmpty(kv.Value) ? _SEM_OVERRIDE : kv.Value;
                // The combo item is matched by its exact text. A stored value that no item matches
                // leaves the combo's selection unchanged.
                for (int i = 0; i < cmbOv.Items.Count; i++)
                {
                    if (cmbOv.Items[i]?.ToString() == ovVal) { cmbOv.SelectedIndex = i; break; }
                }
            }

            // Nomenclatura: preenche as caixas
            foreach (var kv in _nomenclaturaSalva)
            {
                // Only keys that have a text box on this page are filled. Other keys are ignored.
                if (_txtNomenclatura.TryGetValue(kv.Key, out var txt))
                    txt.Text = kv.Value ?? "";
            }

            // Disciplinas
            foreach (var kv in _discSalvasCfg)
            {
                if (kv.Key == "__modo__") continue;
                if (!_cmbDisc.TryGetValue(kv.Key, out var cmb)) continue;
                // An empty stored type selects index 0. A value matching no item leaves the
                // current selection unchanged.
                if (string.IsNullOrEmpty(kv.Value)) { cmb.SelectedIndex = 0; continue; }
                for (int i = 0; i < cmb.Items.Count; i++)
                {
                    if (cmb.Items[i]?.ToString() == kv.Value) { cmb.SelectedIndex = i; break; }
                }
            }
        }

        // ------------------------------------------------------------------
        // Painel de exceções de conexão (aba "Mapeamento").
        // Lê a lista nova (filtro_ignorar_conexao_) e aceita o valor legado.
        // ------------------------------------------------------------------

        /// <summary>Monta o painel de exceções e o embute, colapsado, na coluna do mapeamento.</summary>
        private void _MontarExcecoesConexao()
        {
            // The panel is built only when the rules view sits directly in a Grid column.
            // Otherwise this method returns before loading or creating anything.
            if (_vistaRegrasConexao?.Parent is not System.Windows.Controls.Grid colunaMapeamento) return;
            _CarregarExcecoesConexao();
            _painelExcecoes = new PainelExcecoes(
                "filtro_ignorar_conexao_", BuiltInCategory.OST_PipeFitting, _doc, () => _window, "A conexão");
            // The factory set built without the legacy value is registered as the panel's default.
            // The initial content is the list read from the cfg or, when none was read, the
            // factory set built from the legacy value.
            _painelExcecoes.DefinirFabrica(FiltrosIgnorar.FabricaConexao(null));
            _painelExcecoes.Definir(_excecoesLidas ?? FiltrosIgnorar.FabricaConexao(_excecoesLegado));
            // When the legacy-based factory set is empty, no custom empty text is given to the
            // panel. Otherwise the empty list shows the explanatory sentence.
            bool fresca = FiltrosIgnorar.FabricaConexao(_excecoesLegado).Count == 0;
            _painelExcecoes.DefinirTextoVazio(fresca ? null
                : "Toda conexão recebe tag, menos o anel de vedação dentro dela.");

            // The view starts collapsed and carries a Tag string that marks it, and it is added
            // beside the rules view in the same Grid.
            _vistaExcecoesConexao = new System.Windows.Controls.Grid { Visibility = Visibility.Collapsed, Tag = "vista-excecoes-conexao" };
            _vistaExcecoesConexao.Children.Add(_painelExcecoes.Raiz);
            colunaMapeamento.Children.Add(_vistaExcecoesConexao);
        }

        /// <summary>Le do cfg: lista nova (filtro_ignorar_conexao_) e o valor legado.</summary>
        private void _CarregarExcecoesConexao()
        {
            // Both results are reset, so a missing file leaves the list and the legacy value null.
            _excecoesLidas = null;
            _excecoesLegado = null;
            string cfgPath = _cfgSalvarTeste ?? System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Artemis", "preferencias.cfg");
            if (!System.IO.File.Exists(cfgPath)) return;
            var linhas = CfgTexto.LerLinhas(cfgPath);
            _excecoesLidas = FiltrosIgnorar.CarregarDeLinhas("filtro_ignorar_conexao_", linhas);
            string keyAnt = "conexao_pular_interno_de_conexao=";
            // There is no break here, so when the legacy key repeats, the last line wins. This
            // differs from the pollution key, where the first line wins.
            foreach (var l in linhas)
                if (l != null && l.StartsWith(keyAnt)) _excecoesLegado = l.Substring(keyAnt.Length);
        }

        /// <summary>Restaura as exceções ao padrão de fábrica.</summary>
        internal void _RestaurarExcecoesFabrica()
        {
            // The reset uses the legacy value, so the factory state still reflects an old stored
            // setting. Nothing happens when no panel was built.
            _painelExcecoes?.Definir(FiltrosIgnorar.FabricaConexao(_excecoesLegado));
        }

        /// <summary>
        /// Returns null when the panel was never built. SalvarMetodos relies on that null to keep
        /// the stored exception lines.
        /// </summary>
        internal System.Collections.Generic.List<string> LinhasExcecoesConexaoParaSalvar() => _painelExcecoes?.LinhasParaSalvar();

        // ------------------------------------------------------------------
        // Prévia EMBUTIDA: quando a família selecionada é uma das tags padrão (pelo nome),
        // a imagem vem de um recurso embutido em vez de ser pedida ao Revit.
        internal static string? RecursoDaPreviaParaFamilia(string? nomeFamilia)
        {
            // The current default name is checked before the old one. Any other name returns null,
            // which sends the preview to Revit.
            if (Artemis.Shared.TagConexaoPadrao.EhNomeDaPadraoAtual(nomeFamilia)) return RECURSO_PREVIA_TAG_NOVA;
            if (Artemis.Shared.TagConexaoPadrao.EhNomeDaPadraoAntiga(nomeFamilia)) return RECURSO_PREVIA_TAG_ANTIGA;
            return null;
        }

        internal static System.Windows.Media.Imaging.BitmapSource? CarregarPreviaTagEmbutida(string? recurso)
        {
            if (string.IsNullOrEmpty(recurso)) return null;
            // A cached null is also returned here, because TryGetValue succeeds for it.
            if (_previasTagCache.TryGetValue(recurso, out var cacheado)) return cacheado;
            System.Windows.Media.Imaging.BitmapSource? bmp = null;
            try
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(recurso))
                {
                    if (s != null)
                    {
                        // The resource is copied into a MemoryStream with OnLoad caching, so the
                        // bitmap is fully decoded before the resource stream is disposed. Freezing
                        // then makes it shareable across threads.
                        var ms = new System.IO.MemoryStream();
                        s.CopyTo(ms);
                        ms.Position = 0;
                        var bi = new System.Windows.Media.Imaging.BitmapImage();
                        bi.BeginInit();
                        bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bi.StreamSource = ms;
                        bi.EndInit();
                        bi.Freeze();
                        bmp = _A96Dpi(bi);
                    }
                }
            }
            catch (Exception)
            {
                bmp = null;
            }
            // Cacheia ATÉ O NULL (recurso ausente/corrompido): não vira nova leitura a cada troca de combo.
            _previasTagCache[recurso] = bmp;
            return bmp;
        }

        /// <summary>Re-inscreve uma imagem em 96 DPI (pixels intocados). Idempotente.</summary>
        private static System.Windows.Media.Imaging.BitmapSource? _A96Dpi(System.Windows.Media.Imaging.BitmapSource? src)
        {
            if (src == null) return null;
            // Images already at 96 DPI within 0.01 are returned as they are.
            if (Math.Abs(src.DpiX - 96.0) < 0.01 && Math.Abs(src.DpiY - 96.0) < 0.01) return src;
            // Pixels are converted to Pbgra32 (4 bytes each) and copied into a new 96 DPI bitmap.
            // For example, a 300×200 image at 144 DPI uses stride 1200 and 240000 bytes, and lays
            // out at 300×200 units instead of 200×133.
            var conv = new System.Windows.Media.Imaging.FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            int w = conv.PixelWidth, h = conv.PixelHeight, stride = w * 4;
            var px = new byte[stride * h];
            conv.CopyPixels(px, stride, 0);
            var bmp = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32, null, px, stride);
            bmp.Freeze();
            return bmp;
        }

        /// <summary>Se a tag da família selecionada é embutida, mostra a imagem. Retorna true quando serviu.</summary>
        private bool _MostrarPreviaEmbutidaDaFamilia()
        {
            if (_imgPreview == null || _famSelecionada == null) return false;
            var bmp = CarregarPreviaTagEmbutida(RecursoDaPreviaParaFamilia(_famSelecionada.Nome));
            // Returns false when the family has no embedded resource or the resource failed to
            // load, so the caller falls back to a Revit preview.
            if (bmp == null) return false;
            AplicarPreviaNoImage(_imgPreview, bmp, embutida: true);
            return true;
        }

        internal static void AplicarPreviaNoImage(System.Windows.Controls.Image img,
            System.Windows.Media.Imaging.BitmapSource bmp, bool embutida)
        {
            if (img == null) return;
            // An embedded image may shrink to fit but is never enlarged past its natural size. A
            // Revit image may scale either way.
            img.StretchDirection = embutida
                ? System.Windows.Controls.StretchDirection.DownOnly
                : System.Windows.Controls.StretchDirection.Both;
            img.Source = bmp;
        }

        /// <summary>Moldura do card de prévia seguindo o tema.</summary>
        internal static void AplicarMolduraDaPrevia(System.Windows.Controls.Border borda)
        {
            if (borda == null) return;
            borda.BorderThickness = new System.Windows.Thickness(1);
            // Dark theme uses the hint brush and light theme uses the border brush, always with a
            // 1-unit border.
            borda.BorderBrush = Shared.ArtemisTheme.IsEscuro ? Shared.ArtemisTheme.TextoDicaBrush : Shared.ArtemisTheme.BordaBrush;
        }

        /// <summary>Arredonda o percentual para o primeiro degrau da prévia que o alcança; abaixo do
        /// primeiro degrau fica no primeiro, acima do último fica no último.</summary>
        internal static int DegrauDaPrevia(int pct)
        {
            // Any value at or below the first step returns that step. Otherwise the first step in
            // array order that is at least pct is returned, and the last step when none reaches
            // it. If the steps were 25, 50 and 100, then 37 would give 50 and 130 would give 100.
            if (pct <= DEGRAUS_PREVIA[0]) return DEGRAUS_PREVIA[0];
            foreach (var deg in DEGRAUS_PREVIA) if (deg >= pct) return deg;
            return DEGRAUS_PREVIA[DEGRAUS_PREVIA.Length - 1];
        }
    }
}
