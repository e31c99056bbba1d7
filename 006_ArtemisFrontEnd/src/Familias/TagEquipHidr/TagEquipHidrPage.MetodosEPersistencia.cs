/*
 * Builds the Tag Equip. Hidraulico tab's selectable layout-method cards and switches its
 * organisation and view panels, and drives the tag preview for the chosen family type. It also
 * saves and reloads the tab's choices in a key=value preferences file. The in-memory state is
 * shared across these steps: _metodosSelecionados, _famSelecionada, the discipline combos in
 * _cmbDisc, and the cached _famSalvaCfg, _tipoSalvoCfg and _discSalvasCfg values. Loading fills
 * the cached values first, and the _Aplicar methods then push them into the controls once those
 * exist. Every save reads the whole file, drops the lines it owns, appends fresh ones and rewrites
 * the file, so lines owned by other keys survive.
 */
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Artemis.FrontEnd.Familias.TagEquipHidr
{
    /// <summary>Conteudo da aba Tag Equip. Hidraulico.</summary>
    public partial class TagEquipHidrPage : ITagPage
    {
        // Constroi os cards de selecao de metodo no stack da aba Tag Equip. Hidraulico.
        private void _PreencherCardsMetodo(StackPanel stack, string prefixo)
        {
            // A null stack is ignored; otherwise the prefix gets an empty set so the click handler
            // below can index it without a key check.
            if (stack == null) return;
            if (!_metodosSelecionados.ContainsKey(prefixo))
                _metodosSelecionados[prefixo] = new HashSet<string>();

            var metodos = new[]
            {
                ("Coluna",    "⇓", "Tags uma abaixo da outra em ordem vertical.", "#3A6FCC"),
                ("Linha",     "⇒", "Tags uma ao lado da outra, alinhadas acima.", "#2A8A50"),
                ("Split",     "⇌", "Duas colunas, uma em cada lado do grupo.",    "#C07010"),
                ("Cascata",   "⇣⇣","Compacta, alternando altura e distancia.",    "#8040A0"),
                ("Escalonado","↗", "Escada diagonal compacta.",                  "#5A8A50"),
            };

            // Cards are rebuilt from scratch on every call, which is how a click repaints the
            // whole group after a toggle.
            stack.Children.Clear();
            foreach (var (nome, icone, desc, corAcento) in metodos)
            {
                // This card's look depends only on whether its name is in the set for this prefix.
                bool ativo = _metodosSelecionados[prefixo].Contains(nome);

                var borda = new Border
                {
                    Margin          = new Thickness(0, 0, 0, 8),
                    Padding         = new Thickness(12, 10, 12, 10),
                    Background      = ativo ? ArtemisTheme.IsEscuro ? ArtemisTheme.NavAtivoFundoBrush : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF3FF")) : ArtemisTheme.FundoCardBrush,
                    BorderBrush     = ativo ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(corAcento)) : ArtemisTheme.BordaBrush,
                    BorderThickness = ativo ? new Thickness(2) : new Thickness(1),
                    CornerRadius    = new CornerRadius(6),
                    Cursor          = System.Windows.Input.Cursors.Hand
                };

                // The grid has three columns: a 52px icon column, a text column taking the rest,
                // and a 28px checkbox column.
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

                var icBorder = new Border
                {
                    Width = 40, Height = 40, CornerRadius = new CornerRadius(8),
                    Background = ativo
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(corAcento))
                        : ArtemisTheme.IsEscuro ? ArtemisTheme.BordaBrush : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EAF4")),
                    VerticalAlignment = VerticalAlignment.Center
                };
                icBorder.Child = new TextBlock
                {
                    Text = icone, FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = ativo ? Brushes.White : ArtemisTheme.TextoCorpoBrush
                };
                Grid.SetColumn(icBorder, 0);
                grid.Children.Add(icBorder);

                var texto = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) };
                texto.Children.Add(new TextBlock { Text = nome, FontWeight = FontWeights.SemiBold, FontSize = 12,
                    Foreground = ativo
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(corAcento))
                        : ArtemisTheme.TextoTituloBrush });
                texto.Children.Add(new TextBlock { Text = desc, FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
                Grid.SetColumn(texto, 1);
                grid.Children.Add(texto);

                var check = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(4),
                    Background      = ativo ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(corAcento)) : Brushes.Transparent,
                    BorderBrush     = ativo ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(corAcento)) : ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(2),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                // The tick uses Hidden rather than Collapsed, so the checkbox keeps its size
                // whether or not the card is active.
                check.Child = new TextBlock { Text = "✓", FontSize = 13, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center, Visibility = ativo ? Visibility.Visible : Visibility.Hidden };
                Grid.SetColumn(check, 2);
                grid.Children.Add(check);

                borda.Child = grid;

                // Local copies give the lambda its own name, prefix and stack for this card.
                var captNome = nome;
                var captPrefixo = prefixo;
                var captStack = stack;
                // A click toggles membership, so a name present is removed and a name absent is
                // added. The group is then rebuilt so every card shows the new state.
                borda.MouseLeftButtonDown += (ss, ee) =>
                {
                    var sel = _metodosSelecionados[captPrefixo];
                    if (sel.Contains(captNome)) sel.Remove(captNome);
                    else sel.Add(captNome);
                    _PreencherCardsMetodo(captStack, captPrefixo);
                };
                stack.Children.Add(borda);
            }
        }

        // Retorna os metodos selecionados para um prefixo de disciplina.
        public HashSet<string> GetMetodosSelecionados(string prefixo)
        {
            // This returns the live set, so callers that change it change the page state. An
            // unknown prefix gets a new empty set that is not stored.
            return _metodosSelecionados.ContainsKey(prefixo) ? _metodosSelecionados[prefixo] : new HashSet<string>();
        }

        private void _SetOrganizacao(bool porSistema)
        {
            // If either toggle button is missing, nothing changes, not even _orgModoSistema.
            if (_btnOrgSistema == null || _btnOrgFamilia == null) return;

            _orgModoSistema = porSistema;

            var azul  = ArtemisTheme.BotaoPrimarioBrush;
            var texto = (SolidColorBrush)ArtemisTheme.NavTextoBrush;

            if (porSistema)
            {
                // The chosen button gets the primary brush and white text; the other gets a
                // transparent background and the nav text colour. Both Child values are cast to
                // TextBlock.
                _btnOrgSistema.Background = azul;
                ((TextBlock)_btnOrgSistema.Child).Foreground = Brushes.White;
                _btnOrgFamilia.Background = Brushes.Transparent;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = texto;
            }
            else
            {
                _btnOrgFamilia.Background = azul;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = Brushes.White;
                _btnOrgSistema.Background = Brushes.Transparent;
                ((TextBlock)_btnOrgSistema.Child).Foreground = texto;
            }

            // Switching mode rebuilds the mapping combos and then refreshes them. The refresh
            // resets every combo to the placeholder.
            _ConstruirCombosMapeamento();
            _RefreshMapeamento();
        }

        private void _TrocarMetodo(string metodo)
        {
            // Every tab button is first cleared to transparent with nav-coloured text, and every
            // panel below is collapsed. The match is then highlighted.
            foreach (var btn in new[] { _btnPlantaBaixa, _btnCorte, _btnElevacao, _btnVista3D })
            {
                if (btn == null) continue;
                btn.Background = Brushes.Transparent;
                btn.BorderBrush = Brushes.Transparent;
                if (btn.Child is TextBlock tb) tb.Foreground = ArtemisTheme.NavTextoBrush;
            }
            if (_stackPlantaBaixa != null) _stackPlantaBaixa.Visibility = Visibility.Collapsed;
            if (_stackCorte       != null) _stackCorte.Visibility       = Visibility.Collapsed;
            if (_stackElevacao    != null) _stackElevacao.Visibility    = Visibility.Collapsed;
            if (_stackVista3D     != null) _stackVista3D.Visibility     = Visibility.Collapsed;

            Border btnAtivo = null;
            StackPanel stackAtivo = null;
            // An unrecognised name leaves every button plain and every panel collapsed.
            switch (metodo)
            {
                case "PlantaBaixa": btnAtivo = _btnPlantaBaixa; stackAtivo = _stackPlantaBaixa; break;
                case "Corte":       btnAtivo = _btnCorte;       stackAtivo = _stackCorte;       break;
                case "Elevacao":    btnAtivo = _btnElevacao;    stackAtivo = _stackElevacao;    break;
                case "Vista3D":     btnAtivo = _btnVista3D;     stackAtivo = _stackVista3D;     break;
            }
            if (btnAtivo != null)
            {
                btnAtivo.Background = ArtemisTheme.TabAtivoFundoBrush;
                btnAtivo.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                if (btnAtivo.Child is TextBlock tb) tb.Foreground = ArtemisTheme.TextoTituloBrush;
            }
            if (stackAtivo != null) stackAtivo.Visibility = Visibility.Visible;
        }

        private void _OnPreviewTipoChanged(object sender, SelectionChangedEventArgs e)
        {
            // Without a selected family or a selected item there is nothing to persist or preview.
            if (_famSelecionada == null) return;
            if (_cmbPreviewTipo?.SelectedItem == null) return;
            var nomeTipo = _cmbPreviewTipo.SelectedItem.ToString();

            // _suppressTipoPersist is set while _RefreshMapeamento fills the combo, so filling it
            // does not overwrite the saved type.
            if (!_suppressTipoPersist)
            {
                // The placeholder is stored as an empty string, meaning no preferred type.
                string tipoSalvar = nomeTipo == "-- Nenhum --" ? "" : nomeTipo;
                _tipoSalvoCfg = tipoSalvar;
                _SalvarTipoPadrao(tipoSalvar);
            }

            // Saving happens even when there is no preview image. Only the preview part needs
            // _imgPreview.
            if (_imgPreview == null) return;

            if (nomeTipo == "-- Nenhum --")
            {
                // With no type chosen, the preview falls back to the family's first symbol.
                _PedirPreviaDoRevit(_famSelecionada.PrimeiroSimboloId);
                return;
            }

            try
            {
                // The selected type is found by comparing each sibling symbol's type-name
                // parameter with the combo text. The first match is previewed.
                var sym = _doc.GetElement(_famSelecionada.PrimeiroSimboloId) as Autodesk.Revit.DB.FamilySymbol;
                if (sym?.Family != null)
                {
                    foreach (Autodesk.Revit.DB.ElementId sid in sym.Family.GetFamilySymbolIds())
                    {
                        var s = _doc.GetElement(sid) as Autodesk.Revit.DB.FamilySymbol;
                        if (s == null) continue;
                        var p = s.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_TYPE_NAME);
                        if (p?.AsString() == nomeTipo)
                        {
                            _PedirPreviaDoRevit(sid);
                            return;
                        }
                    }
                }
            }
            catch { }

            // This is reached when no sibling matches or when the lookup throws, and it cancels
            // the pending preview in this window.
            PreviaMotor.CancelarNaJanela(_imgPreview, "TagEquipHidr: tipo nao encontrado");
        }

        // Prévia reutilizável: documento da tag + imagem desta janela + tipo escolhido.
        private void _PedirPreviaDoRevit(Autodesk.Revit.DB.ElementId simboloId)
        {
            // While EditarFamiliaAction.EmCurso is true, the request is only logged and skipped,
            // leaving that action's family document open.
            if (EditarFamiliaAction.EmCurso)
            {
                DiagAba.Linha("   previa TagEquipHidr: pedido PULADO - dentro do botao Editar (o documento dele fica aberto)");
                return;
            }
            // Any family document and preview view this page opened earlier are closed through the
            // ref fields before a new preview is requested.
            EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);

            // The image arrives through a callback. It is applied only if the preview control
            // still exists then.
            PreviaMotor.PedirDoRevit("TagEquipHidr", _imgPreview, _doc, simboloId, false, img =>
            {
                if (_imgPreview == null) return;
                _imgPreview.Source = img;
            });
        }

        private void _RefreshMapeamento()
        {
            // The empty-state labels and the preview and mapping panels are toggled as opposite
            // pairs by whether a family is selected.
            bool temFam = _famSelecionada != null;

            if (_lblPreviewVazio != null) _lblPreviewVazio.Visibility = temFam ? Visibility.Collapsed : Visibility.Visible;
            if (_panelPreviewTag != null) _panelPreviewTag.Visibility = temFam ? Visibility.Visible   : Visibility.Collapsed;

            if (_lblMapeamentoVazio != null) _lblMapeamentoVazio.Visibility = temFam ? Visibility.Collapsed : Visibility.Visible;
            if (_panelMapeamento != null)    _panelMapeamento.Visibility     = temFam ? Visibility.Visible   : Visibility.Collapsed;

            if (!temFam)
            {
                if (_lblInfo != null) _lblInfo.Text = "Nenhuma família selecionada.";
                if (_lblMapeamentoHeader != null) _lblMapeamentoHeader.Text = "Mapeamento de Disciplinas";
                // Cancela a previa em curso na janela: nao ha familia para mostrar.
                PreviaMotor.CancelarNaJanela(_imgPreview, "TagEquipHidr: nenhuma familia selecionada");
                return;
            }

            if (_imgPreview != null && _lblTagNome != null && _lblTagTipo != null)
            {
                // The old image is cleared so a stale preview is not shown while the new one is
                // requested.
                _imgPreview.Source = null;
                _lblTagNome.Text = _famSelecionada.Nome;
                _lblTagTipo.Text = $"Tipos disponiveis: {_famSelecionada.Tipos.Count}";

                if (_cmbPreviewTipo != null)
                {
                    // Persistence is suppressed for the whole refill. The finally block restores
                    // it even if filling the combo throws.
                    _suppressTipoPersist = true;
                    try
                    {
                        _cmbPreviewTipo.Items.Clear();
                        // Index 0 is always the placeholder, with the family's types after it.
                        _cmbPreviewTipo.Items.Add("-- Nenhum --");
                        foreach (var t in _famSelecionada.Tipos)
                            _cmbPreviewTipo.Items.Add(t);
                        int pre = 0;
                        if (!string.IsNullOrEmpty(_tipoSalvoCfg))
                        {
                            // The search starts at 1 to skip the placeholder. For example, with
                            // saved type "T2" and items [-- Nenhum --, T1, T2], pre becomes 2.
                            // With no match, it stays 0.
                            for (int ti = 1; ti < _cmbPreviewTipo.Items.Count; ti++)
                                if (_cmbPreviewTipo.Items[ti]?.ToString() == _tipoSalvoCfg) { pre = ti; break; }
                        }
                        _cmbPreviewTipo.SelectedIndex = pre;
                    }
                    finally { _suppressTipoPersist = false; }
                }
            }

            if (_lblMapeamentoHeader != null) _lblMapeamentoHeader.Text = $"Mapeamento: {_famSelecionada.Nome}";
            if (_lblInfo != null)
                _lblInfo.Text = $"{_famSelecionada.Nome}\n{_famSelecionada.Tipos.Count} tipo(s) disponivel(is).";

            // Popula combos
            var tipos = _famSelecionada.Tipos;
            // Every discipline combo is refilled and reset to the placeholder. Saved choices are
            // put back later by _AplicarDisciplinasSalvas.
            foreach (var kv in _cmbDisc)
            {
                var cmb = kv.Value;
                cmb.Items.Clear();
                cmb.Items.Add("-- Nenhum --");
                foreach (var t in tipos) cmb.Items.Add(t);
                cmb.SelectedIndex = 0;
                cmb.IsEnabled = true;
            }
        }

        private void _RefreshPrevia()
        {
            // The mapping is gathered into TiposPorDisciplina only when a family is selected;
            // otherwise the previous value is kept.
            if (_famSelecionada != null)
            {
                var discs = _cmbDisc.Keys.ToArray();
                TiposPorDisciplina = ColetarMapeamentoAction.Execute(discs, _cmbDisc);
            }
        }

        private static T _FindName<T>(DependencyObject parent, string name) where T : FrameworkElement
            => _FindInTree<T>(parent, name);

        /// <summary>
        /// This is a depth-first walk of the logical tree that returns the first element of type T
        /// with the given Name, or null when parent is null or nothing matches.
        /// </summary>
        private static T _FindInTree<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is T el && el.Name == name) return el;
                if (child is DependencyObject dep) { var r = _FindInTree<T>(dep, name); if (r != null) return r; }
            }
            return null;
        }

        #region Persistencia

        /// <summary>
        /// The default file is Artemis\preferencias.cfg under the user's roaming application-data
        /// folder.
        /// </summary>
        private static string _CfgPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "preferencias.cfg");

        // Arquivo de preferencias atual.
        private string _CfgArquivo => _cfgTeste ?? _CfgPath;

        /// <summary>
        /// These keys derive from _cfgPrefix by swapping every "metodo_" occurrence. For example,
        /// "metodo_abc" gives "selfam_abc", "seldisc_abc" and "seltipo_abc".
        /// </summary>
        private string _famKey  => _cfgPrefix.Replace("metodo_", "selfam_");
        private string _discKey => _cfgPrefix.Replace("metodo_", "seldisc_");
        private string _tipoKey => _cfgPrefix.Replace("metodo_", "seltipo_");

        /// <summary>
        /// Any earlier type line is dropped and the new one appended at the end. The folder is
        /// created first so writing to a fresh profile works.
        /// </summary>
        private void _SalvarTipoPadrao(string nomeTipo)
        {
            var cfg = _CfgArquivo;
            var outras = new System.Collections.Generic.List<string>();
            if (File.Exists(cfg))
                foreach (var ln in CfgTexto.LerLinhas(cfg))
                    if (!ln.StartsWith(_tipoKey + "=")) outras.Add(ln);
            outras.Add(_tipoKey + "=" + nomeTipo);
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            CfgTexto.GravarLinhas(cfg, outras);
        }

        /// <summary>
        /// Discipline choices, the family, the type and the organisation mode are saved together
        /// under the keys derived above.
        /// </summary>
        public void SalvarDisciplinas()
        {
            var cfg = _CfgArquivo;
            var outras = new System.Collections.Generic.List<string>();
            // semFamAtual means no family is selected now but one was saved before. In that case,
            // the saved per-discipline lines are kept as they are instead of being overwritten
            // from empty combos.
            bool semFamAtual = _famSelecionada == null && !string.IsNullOrEmpty(_famSalvaCfg);
            if (File.Exists(cfg))
                foreach (var ln in CfgTexto.LerLinhas(cfg))
                {
                    // The mode line is dropped in both branches because it is always rewritten
                    // below. The family and type lines are dropped in both because they are always
                    // re-added.
                    if (semFamAtual && ln.StartsWith(_discKey + "_") && !ln.StartsWith(_discKey + "_modo="))
                        outras.Add(ln);
                    else if (!ln.StartsWith(_famKey + "=") && !ln.StartsWith(_discKey + "_") && !ln.StartsWith(_tipoKey + "="))
                        outras.Add(ln);
                }

            var famAoSalvar = Artemis.Shared.TagConexaoPadrao.FamiliaAoSalvar(_famSelecionada?.Nome, _famSalvaCfg);
            // A null result from FamiliaAoSalvar writes no family line.
            if (famAoSalvar != null) outras.Add(_famKey + "=" + famAoSalvar);

            // The cached type is the fallback. A selected combo item overrides it, with the
            // placeholder stored as an empty string.
            string tipoAoSalvar = _tipoSalvoCfg;
            if (_cmbPreviewTipo?.SelectedItem != null)
            {
                var nomeTipo = _cmbPreviewTipo.SelectedItem.ToString();
                tipoAoSalvar = nomeTipo == "-- Nenhum --" ? "" : nomeTipo;
            }
            outras.Add(_tipoKey + "=" + tipoAoSalvar);
            // The mode is written as "sistema" or "familia". CarregarDisciplinas stores it under
            // the "__modo__" key.
            outras.Add(_discKey + "_modo=" + (_orgModoSistema ? "sistema" : "familia"));

            if (!semFamAtual)
            {
                foreach (var kv in _cmbDisc)
                {
                    // A combo with no selection or the placeholder is saved as an empty value. For
                    // example, this gives "seldisc_abc_Esgoto=".
                    var val = kv.Value.SelectedItem?.ToString() ?? "";
                    if (val == "-- Nenhum --") val = "";
                    outras.Add(_discKey + "_" + kv.Key + "=" + val);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            CfgTexto.GravarLinhas(cfg, outras);
            // The cache follows what was written, so the next save compares against it.
            _famSalvaCfg = famAoSalvar;
        }

        public void SalvarMetodos()
        {
            var cfg = _CfgArquivo;
            var outras = new List<string>();
            // Lines owned by this tab are dropped: the method lines, filter and condition lines,
            // and exception lines. Exception lines are dropped only when _painelExcecoes exists to
            // write them back; otherwise they are kept.
            if (File.Exists(cfg))
                foreach (var ln in CfgTexto.LerLinhas(cfg))
                    if (!ln.StartsWith("metodo_equip_hidr_") && !ln.StartsWith("filtros_equiphidr=") &&
                        !ln.StartsWith("poluicao_equiphidr=") && !ln.StartsWith("equiphidr_condicao=") &&
                        (_painelExcecoes == null || !FiltrosIgnorar.EhChave(_ChaveLinhaEqH(ln), "filtro_ignorar_equiphidr_")))
                        outras.Add(ln);

            foreach (var kv in _metodosSelecionados)
            {
                string chave = "metodo_equip_hidr_" + kv.Key;
                // Each prefix becomes one comma-separated line in the set's enumeration order. An
                // empty set writes "metodo_equip_hidr_X=".
                string val = string.Join(",", kv.Value);
                outras.Add(chave + "=" + val);
            }

            // The text box wins over the cached filter string when the box exists.
            outras.Add("filtros_equiphidr=" + (_txtFiltros?.Text ?? _filtrosEquipHidr));
            if (_painelExcecoes != null) outras.AddRange(_painelExcecoes.LinhasParaSalvar());
            if (_condicoes != null)
                foreach (var c in _condicoes) outras.Add("equiphidr_condicao=" + c.Serializar());

            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            CfgTexto.GravarLinhas(cfg, outras);
        }

        /// <summary>
        /// This returns the trimmed text before the first '=', or null when the line is empty or
        /// has no key. For example, " a = 1" gives "a", while "=1" gives null.
        /// </summary>
        private static string _ChaveLinhaEqH(string linha)
        {
            if (string.IsNullOrEmpty(linha)) return null;
            int i = linha.IndexOf('=');
            if (i <= 0) return null;
            return linha.Substring(0, i).Trim();
        }

        public void CarregarMetodos()
        {
            var cfg = _CfgArquivo;
            // Conditions and exceptions are reset on every load, so a missing file leaves them
            // empty or null rather than stale.
            _condicoes = new List<CondicaoPeca>();
            _excecoesLidas = null;
            if (File.Exists(cfg))
            {
                // The file is read once, and those lines feed both the exception loader and the
                // loop below.
                var _cfgLinhas = CfgTexto.LerLinhas(cfg);
                _excecoesLidas = FiltrosIgnorar.CarregarDeLinhas("filtro_ignorar_equiphidr_", _cfgLinhas);
                foreach (var ln in _cfgLinhas)
                {
                    if (ln.StartsWith("filtros_equiphidr="))
                    { _filtrosEquipHidr = ln.Substring("filtros_equiphidr=".Length).Trim(); continue; }
                    if (ln.StartsWith("equiphidr_condicao="))
                    {
                        var c = CondicaoPeca.Desserializar(ln.Substring("equiphidr_condicao=".Length));
                        if (c != null) _condicoes.Add(c);
                        continue;
                    }
                    if (!ln.StartsWith("metodo_equip_hidr_") || !ln.Contains("=")) continue;
                    int eq = ln.IndexOf('=');
                    string chave = ln.Substring(0, eq);
                    string val = ln.Substring(eq + 1);
                    // For example, "metodo_equip_hidr_Planta=Coluna, Linha" gives prefix "Planta"
                    // and the set {Coluna, Linha}. A repeated key clears the set first, so the
                    // last line wins.
                    string prefixo = chave.Substring("metodo_equip_hidr_".Length);
                    if (!_metodosSelecionados.ContainsKey(prefixo))
                        _metodosSelecionados[prefixo] = new HashSet<string>();
                    else
                        _metodosSelecionados[prefixo].Clear();
                    // Entries are trimmed and blanks skipped, so "Coluna,,Linha" yields two
                    // methods.
                    if (!string.IsNullOrEmpty(val))
                        foreach (var m in val.Split(','))
                            if (!string.IsNullOrEmpty(m.Trim()))
                                _metodosSelecionados[prefixo].Add(m.Trim());
                }
            }
            // Any of the four prefixes that is missing or empty gets all five methods. An
            // all-unchecked group saved as empty therefore comes back fully selected.
            string[] todos = { "Coluna", "Linha", "Split", "Cascata", "Escalonado" };
            foreach (var s in new[] { "Planta", "Corte", "Elevacao", "Vista3D" })
                if (!_metodosSelecionados.ContainsKey(s) || _metodosSelecionados[s].Count == 0)
                    _metodosSelecionados[s] = new HashSet<string>(todos);
        }

        public void CarregarDisciplinas()
        {
            var cfg = _CfgArquivo;
            // If the file is missing, the caches are left as they were, not cleared.
            if (!File.Exists(cfg)) return;

            _famSalvaCfg = null;
            _tipoSalvoCfg = null;
            _discSalvasCfg.Clear();
            foreach (var ln in CfgTexto.LerLinhas(cfg))
            {
                if (ln.StartsWith(_famKey + "="))
                    _famSalvaCfg = ln.Substring((_famKey + "=").Length);
                else if (ln.StartsWith(_tipoKey + "="))
                    _tipoSalvoCfg = ln.Substring((_tipoKey + "=").Length);
                else if (ln.StartsWith(_discKey + "_") && ln.Contains("="))
                {
                    int eq2 = ln.IndexOf('=');
                    // The key is the text between "<discKey>_" and '='. For example,
                    // "seldisc_abc_Esgoto=T1" stores "Esgoto" → "T1".
                    string chave = ln.Substring((_discKey + "_").Length, eq2 - (_discKey + "_").Length);
                    string val   = ln.Substring(eq2 + 1);
                    // The mode line uses the reserved key "__modo__" so it is not mistaken for a
                    // discipline named "modo".
                    if (chave == "modo") _discSalvasCfg["__modo__"] = val;
                    else _discSalvasCfg[chave] = val;
                }
            }
        }

        private void _AplicarFamiliaSalva()
        {
            // The first list item whose text equals the saved family name is selected. With no
            // match, the selection stays as it is.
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

            bool modoSistema;
            // Any saved mode other than "familia", including an empty one, selects organisation by
            // system.
            if (_discSalvasCfg.TryGetValue("__modo__", out string modo))
            {
                modoSistema = modo != "familia";
                _orgModoSistema = modoSistema;
                // _SetOrganizacao rebuilds and resets the combos, so it must run before the saved
                // values below are applied.
                _SetOrganizacao(modoSistema);
            }

            foreach (var kv in _discSalvasCfg)
            {
                if (kv.Key == "__modo__") continue;
                // Keys that have no combo are skipped.
                if (!_cmbDisc.TryGetValue(kv.Key, out var cmb)) continue;
                // An empty value selects the placeholder. A value not among the items leaves the
                // combo as the refresh left it.
                if (string.IsNullOrEmpty(kv.Value)) { cmb.SelectedIndex = 0; continue; }
                for (int i = 0; i < cmb.Items.Count; i++)
                {
                    if (cmb.Items[i]?.ToString() == kv.Value) { cmb.SelectedIndex = i; break; }
                }
            }
        }

        #endregion

        /// <summary>
        /// These are fixed lists: four discipline names and three labels.
        /// </summary>
        private static readonly string[] DISCIPLINAS = { "Agua Fria", "Agua Quente", "Esgoto", "Pluvial" };
        private static readonly string[] SENTIDOS = { "Sobe", "Passa", "Desce" };
    }
}
