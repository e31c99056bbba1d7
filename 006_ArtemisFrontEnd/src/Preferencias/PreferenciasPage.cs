/*
 * Builds the preferences page in WPF code: a root grid with a fixed side navigation column and a
 * scrolling content column, where the controls of one section at a time are rebuilt from scratch
 * on every switch. The constructor loads persisted values into `_valoresSalvos` before `_Build`,
 * so section builders can read them while they create their fields. While a section is built, its
 * keys are filed under `_secaoAtiva` in `_chavesPorSecao`, and the field controls are kept in
 * per-type dictionaries keyed by preference name. `GetPreferencia` and `GetTodasPreferencias` read
 * values back from those dictionaries, and `Salvar` persists them and reloads `ArtemisConfig`.
 * `RestaurarPadroes` uses the per-section key sets to rewrite only the active section, or hands
 * off to `AoRestaurarTudo`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Preferencias
{
    /// <summary>Página de preferências. Layout e navegação definidos aqui em código —
    /// sem depender do carregamento do XAML pelo Revit.</summary>
    public partial class PreferenciasPage : IParteRestauravel
    {
        // Botões de tema — ficam no painel de conteúdo (rolável junto da página), não na navegação fixa
        private Border _btnTemaClaro;
        private Border _btnTemaEscuro;

        // Layout raiz
        private readonly Grid _root;
        /// <summary>
        /// Created in `_Build`, then cleared and refilled on every `_TrocarSecao`; it is null until
        /// `_Build` runs, which the `SomenteLeitura` setter checks.
        /// </summary>
        private StackPanel _conteudoArea;
        // Quando definido (dentro de um bloco), os _Add* montam o conteúdo neste painel temporário em vez de
        // inserir direto no _conteudoArea.
        private Panel _alvoAtual;
        /// <summary>
        /// Falls back to the page's content panel whenever no block target is open, so the `_Add*`
        /// helpers always have somewhere to place controls.
        /// </summary>
        private Panel _Alvo { get { return _alvoAtual ?? _conteudoArea; } }

        // Documento da sessão (pode ser nulo)
        internal readonly Autodesk.Revit.DB.Document _doc;

        /// <summary>Chamado depois de restaurar os padrões da seção Familias.</summary>
        public System.Action AoRestaurarPadroes;

        /// <summary>Restaura TODAS as seções de uma só vez. Quando
        /// definido, o prompt de restauração oferece também essa opção.</summary>
        public System.Action AoRestaurarTudo;

        // Modo somente-leitura
        private bool _somenteLeitura;

        // ================================================================== EXPORTAR
        // chave reservada da seção de Exportar (não é uma string de UI — vale só como identificador interno)
        internal const string SECAO_EXPORTAR = "Exportar";
        /// <summary>
        /// Three states: null means no pending value, and `EsquecerChavesRestauradas` resets it to
        /// null.
        /// </summary>
        private System.Nullable<bool> _dwgUnicoPendente;
        private Button _btnRestaurarPendente;

        // bloco auto-numerado aberto
        private bool _blocoAutoAberto;

        // Ícone das etiquetas das tags. Geometria de 24×24.
        internal const string ICONE_ETIQUETA = "M 3,11.5 L 11.5,3 L 19,3 L 19,10.5 L 10.5,19 Z "
            + "M 14.5,7.5 m -1.3,0 a 1.3,1.3 0 1,0 2.6,0 a 1.3,1.3 0 1,0 -2.6,0";
        // «T» centrado na caixa do ícone
        internal const string ICONE_TITULO = "M 4,5 L 18,5 M 11,5 L 11,18 M 7,18 L 15,18";

        // Grid da linha do bloco
        private Grid _linhaBlocos;
        private int _colBloco;

        // ícone do «Restaurar»: seta de 3/4 de arco (24×24)
        internal const string ICONE_RESTAURAR = "M17,11 A6,6 0 1 1 15.1,6.6  M17.4,3.2 V7.4 H13.2";

        // ícone do navegador da seção Vistas
        internal const string ICONE_NAVEGADOR = "M4,4 H11 M6,4 V18 M6,11 H10 M6,18 H10 "
            + "M12,11 H18 M12,18 H18";
        private const string ICONE_ABRIR_NAVEGADOR = "M4,5 H10 M6,5 V17 M6,11 H11 M6,17 H11 "
            + "M14,11 H18 M14,17 H18";

        private const string GEO_SETA = "M3,4.5 L6,7.5 L9,4.5";      // chevron ▾
        private const string GEO_MAIS = "M2,2 H10 V10 H2 Z M6,4 V8 M4,6 H8";  // chip «+»
        private const string GEO_VISTA = "M3.5,3.5 H8.5 V8.5 H3.5 Z";    // moldura da vista
        // Nomes de exemplo usados quando a pasta ainda não existe no documento
        private const string EX_PAVIMENTO = "Térreo";
        private const string EX_AREA = "AP-01";
        private const string EX_SUBAREA = "Cozinha";
        private const string EX_DETALHE = "Corte 01";

        // ----------------------------------------------------------- seção Vistas
        private Artemis.FrontEnd.Shared.DisciplinaVistaDef _navDisc;
        private StackPanel _navArvore;
        private TextBlock _navCabPrevia;
        private Border _navValidacaoCaixa;   // caixa do ALERTA
        private TextBlock _navValidacao;
        private TextBlock _navEstado;
        private TextBlock _navPedido;
        private Button _navBtnAbrir;
        private Button _navBtnRestaurar;

        internal const string ROTULO_GRUPO = "rotuloCampo";
        // disparado a cada troca de seção
        public System.Action AoMudarSecao;
        internal int _restauracoesSecao;
        internal const string CHAVE_SUB_DEPENDENTE = "sub_dependente";
        private string _previewNomeDisc; // disciplina do último bloco injetado
        // disciplina do bloco corrente na página de Organiz
        private Artemis.FrontEnd.Shared.DisciplinaVistaDef _previewDisc;
        // disciplinas da página corrente (zeradas ao salvar)
        private List<Artemis.FrontEnd.Shared.DisciplinaVistaDef> _discsPagina;
        private string _discSel; // último template selecionado pelo usuário no grid

        // Colunas fixas da grid de templates (px) — Tipo e Escala no tamanho da
        // maior opção do catálogo.
        private const double COL_TIPO = 247d;
        private const double COL_ESCALA = 64d;

        // glifos dos botões Faixa / Vínculos
        private const string ICONE_BOTAO_FAIXA =
            "M2,2.5 H10 M2,9.5 H10 M6,4 V8 M4.6,5.4 L6,4 L7.4,5.4 M4.6,6.6 L6,8 L7.4,6.6";
        private const string ICONE_BOTAO_VINCULOS =
            "M5.2,6.8 A2,2 0 0 0 8,6.8 L9.8,5 A2,2 0 0 0 7,2.2 L6.4,2.8 M6.8,5.2 A2,2 0 0 0 4,5.2 L2.2,7 A2,2 0 0 0 5,9.8 L5.6,9.2";
        private Button _btnVincDepend;   // toggle do dependente

        // ================================================================== SEÇÃO: APARÊNCIA
        private void _BuildSecaoAparencia()
        {
            // Ações do diálogo: restaurar e salvar
            _AddBarraAcoes(RestaurarPadroes, Salvar);
            _AddTitulo("Aparência", "Configurações visuais do plugin.");

            // --- TEMA ---
            _AddSubtitulo("Tema");
            _AddDica("O tema é aplicado em tempo real ao clicar.");

            // Two fixed 160 px columns hold the buttons, and the trailing star column takes the
            // leftover width so the buttons do not stretch.
            Grid temaGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            temaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            temaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            temaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The initial state comes from comparing `TemaAtivo`; if it holds neither "Claro" nor
            // "Escuro", both buttons start inactive.
            _btnTemaClaro  = _MakeThemeBtn("☀  Claro",  TemaAtivo == "Claro");
            _btnTemaEscuro = _MakeThemeBtn("🌙  Escuro", TemaAtivo == "Escuro");

            Grid.SetColumn(_btnTemaClaro, 0);
            Grid.SetColumn(_btnTemaEscuro, 1);
            temaGrid.Children.Add(_btnTemaClaro);
            temaGrid.Children.Add(_btnTemaEscuro);

            // `TemaAtivo` is updated before `_AtualizarVisualTema` because that method restyles by
            // comparing against it; the global theme is applied last.
            _btnTemaClaro.MouseLeftButtonDown += (s, e) =>
            {
                TemaAtivo = "Claro";
                _AtualizarVisualTema();
                ArtemisTheme.SetTema("Claro");
            };
            _btnTemaEscuro.MouseLeftButtonDown += (s, e) =>
            {
                TemaAtivo = "Escuro";
                _AtualizarVisualTema();
                ArtemisTheme.SetTema("Escuro");
            };

            // Added straight to `_conteudoArea` rather than `_Alvo`, so this grid ignores any
            // block target that happens to be open.
            _conteudoArea.Children.Add(temaGrid);
            _AddSeparador();

            // --- IDIOMA ---
            _AddSubtitulo("Idioma");

            var combo = new ComboBox
            {
                FontSize = 12, Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 4, 0, 0), MaxWidth = 300, HorizontalAlignment = HorizontalAlignment.Left,
                Background = ArtemisTheme.InputFundoBrush, Foreground = ArtemisTheme.InputTextoBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush,
            };
            combo.Items.Add("Português (PT-BR)");
            combo.Items.Add("English (EN)");
            // `_valoresSalvos` is case-insensitive, so the stored key matches regardless of case;
            // with no saved value, the first item is selected.
            if (_valoresSalvos.ContainsKey("idioma")) _SetComboByText(combo, _valoresSalvos["idioma"]);
            else combo.SelectedIndex = 0;
            _conteudoArea.Children.Add(combo);
            // Storing the combo here makes `GetPreferencia` and `GetTodasPreferencias` return its
            // selected item text, and `_RegistrarChave` files the key under "Aparencia" because
            // `_secaoAtiva` was set before this builder ran.
            _comboFields["idioma"] = combo;
            _RegistrarChave("idioma");

            _AddSeparador();
            _AddSubtitulo("Informações de Diagnóstico");
            // The last argument is each toggle's default: the two debug toggles start off, and the
            // batch log starts on.
            _AddToggle("diag_log",    "Exibir log de operações ao finalizar",  "Mostra janela com resumo das operações executadas", false);
            _AddToggle("diag_erros",  "Parar ao encontrar erros (modo debug)", "Interrompe a execução e exibe o erro detalhado", false);
            _AddToggle("diag_batchlog", "Gravar log de batch em disco", "Registra cada etapa em %APPDATA%\\Artemis\\batch_detalhamento.log — útil para diagnosticar batches grandes", true);
        }

        private void _AtualizarVisualTema()
        {
            // Guards against a call made before the Aparência section has created the buttons.
            if (_btnTemaClaro == null || _btnTemaEscuro == null) return;
            _AplicarEstiloBtnTema(_btnTemaClaro,  TemaAtivo == "Claro");
            _AplicarEstiloBtnTema(_btnTemaEscuro, TemaAtivo == "Escuro");
        }

        /// <summary>
        /// Active buttons get the accent background, no border and 4 px corners; inactive ones get
        /// the card background, a 1 px border and square corners. The label colour follows the same
        /// state.
        /// </summary>
        private static void _AplicarEstiloBtnTema(Border btn, bool ativo)
        {
            btn.Background = ativo ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.FundoCardBrush;
            btn.BorderBrush = ArtemisTheme.BordaBrush;
            btn.BorderThickness = new Thickness(ativo ? 0 : 1);
            btn.CornerRadius = new CornerRadius(ativo ? 4 : 0);
            if (btn.Child is TextBlock tb)
                tb.Foreground = ativo ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.TextoCorpoBrush;
        }

        private static Border _MakeThemeBtn(string texto, bool ativo)
        {
            // Background, border and final corner radius are all set by `_AplicarEstiloBtnTema`
            // right after construction, so the styling lives in one place.
            var btn = new Border
            {
                CornerRadius = new CornerRadius(ativo ? 4 : 0),
                Padding = new Thickness(0, 10, 0, 10),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = texto, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
            };
            _AplicarEstiloBtnTema(btn, ativo);
            return btn;
        }

        /// <summary>Registra uma chave em preferências criada dinamicamente por uma seção.</summary>
        private void _RegistrarExtra(string chave, string valor)
        {
            if (string.IsNullOrEmpty(chave)) return;
            // The key is added to the extras and taken off `_chavesARemover`, so a key that was
            // marked for removal and then created again is kept. A null value is stored as an
            // empty string.
            _chavesExtras.Add(chave);
            _chavesARemover.Remove(chave);
            _valoresSalvos[chave] = valor ?? "";
            _RegistrarChave(chave);
        }

        /// <summary>Marca chaves pra serem removidas do XLSX no próximo salvar (depois de _RegistrarExtra — que desmarcaria).</summary>
        private void _MarcarParaRemover(IEnumerable<string> chaves)
        {
            // A null collection is ignored, and null or empty keys inside it are skipped.
            if (chaves == null) return;
            foreach (var ch in chaves)
            {
                if (string.IsNullOrEmpty(ch)) continue;
                // The key is dropped from every store, so neither saved values nor field
                // dictionaries still report it once it has been queued for removal. A later
                // `_RegistrarExtra` for the same key would undo this.
                _chavesARemover.Add(ch);
                _chavesExtras.Remove(ch);
                _valoresSalvos.Remove(ch);
                _textFields.Remove(ch);
                _toggleFields.Remove(ch);
                _comboFields.Remove(ch);
            }
        }
        /// <summary>Bloqueia a troca de seção pela navegação lateral.</summary>
        public bool NavBloqueada { get; set; }
        /// <summary>Expõe qual item da Navegação está ativo.</summary>
        public string SecaoAtiva { get { return _secaoAtiva; } }
        /// <summary>Muda de seção por chave interna (Aparencia/Exportar).</summary>
        public void IrParaSecao(string secao) { _TrocarSecao(secao); }
        /// <summary>Registra uma chave como pertencendo à seção que está sendo montada agora.</summary>
        private void _RegistrarChave(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return;
            HashSet<string> s;
            // A null `_secaoAtiva` is filed under the empty-string section. Each set is
            // case-insensitive, so keys that differ only in case count as one.
            if (!_chavesPorSecao.TryGetValue(_secaoAtiva ?? "", out s))
            {
                s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _chavesPorSecao[_secaoAtiva ?? ""] = s;
            }
            s.Add(chave);
        }

        /// <summary>
        /// Chains to the document constructor with no document, so `_doc` stays null.
        /// </summary>
        public PreferenciasPage() : this(null)
        {
        }

        private readonly Dictionary<string, Border> _navItems = new Dictionary<string, Border>();
        /// <summary>
        /// Starts as "Vistas", which is also the section `_Build` opens first.
        /// </summary>
        private string _secaoAtiva = "Vistas";

        // Controles de entrada
        private readonly Dictionary<string, TextBox> _textFields = new Dictionary<string, TextBox>();
        private readonly Dictionary<string, CheckBox> _toggleFields = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, ComboBox> _comboFields = new Dictionary<string, ComboBox>();
        // Valores lidos da planilha na carga — fonte da verdade para os campos que a UI não reconstrói.
        private readonly Dictionary<string, string> _valoresSalvos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Chaves de cada seção — REGISTRADO quando as linhas são construídas, em vez de supor pela ordem das `if
        // (secao==...)`. `Familias` e `Organiz` montam várias seções ao mesmo tempo no painel combinado, então
        // uma fatia `[a, b)` de `_comboFields.Keys` misturaria as duas.
        private readonly Dictionary<string, HashSet<string>> _chavesPorSecao = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Chaves CRIADAS dinamicamente por uma seção (não tem campo estático em _textFields/_toggleFields/_comboFields).
        private readonly HashSet<string> _chavesExtras = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Chaves que sumiram de uma seção que antes as incluía — vão pro XLSX como
        // vazio no próximo salvar, em vez de só ficarem ausentes da lista.
        private readonly HashSet<string> _chavesARemover = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Tema
        internal string TemaAtivo = Artemis.FrontEnd.Shared.ArtemisTheme.Tema;

        // Empilhamento de blocos auto-numerados.
        private readonly Stack<Panel> _pilhaBlocos = new Stack<Panel>();

        // Campos multi-chip — um por slot.
        private readonly Dictionary<string, NomeChipsCtrl> _chipFields = new Dictionary<string, NomeChipsCtrl>();

        // Painel de prévia do nome (Organiz)
        private readonly Dictionary<string, TextBlock> _previewLabels = new Dictionary<string, TextBlock>();
        private readonly Dictionary<string, TextBlock> _previewTitulos = new Dictionary<string, TextBlock>();
        private readonly Dictionary<string, string> _previewChaveTitulo = new Dictionary<string, string>();
        private readonly Dictionary<string, int> _previewBlocosTitulo = new Dictionary<string, int>();
        private readonly Dictionary<string, string> _previewTipoDetalhe = new Dictionary<string, string>();
        private readonly Dictionary<string, KeyValuePair<object, string>> _herdadasElevacao =
            new Dictionary<string, KeyValuePair<object, string>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<object> _espelhosElevacao = new HashSet<object>();

        /// <summary>
        /// Order matters: saved values must be loaded before `_Build`, because the first section is
        /// built inside `_Build`.
        /// </summary>
        public PreferenciasPage(Autodesk.Revit.DB.Document doc)
        {
            _doc = doc;
            _root = new Grid { Background = ArtemisTheme.FundoConteudoBrush };
            // Setting the font as an inherited property on the root makes every text element on
            // the page use it unless it sets its own font.
            _root.SetValue(System.Windows.Documents.TextElement.FontFamilyProperty,
                new FontFamily("Segoe UI Variable Display, Segoe UI, Arial"));
            TextOptions.SetTextFormattingMode(_root, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(_root, TextRenderingMode.ClearType);
            _root.UseLayoutRounding = true;
            _CarregarPersistencia();
            _Build();
        }

        public UIElement GetContent()
        {
            return _root;
        }

        private void _Build()
        {
            // The navigation column is fixed at 180 px, and the content column takes the rest of
            // the width.
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            UIElement nav = _BuildNav();
            Grid.SetColumn(nav, 0);
            _root.Children.Add(nav);

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            // The content panel has to exist before `_TrocarSecao`, which clears it and builds the
            // first section into it.
            _conteudoArea = new StackPanel { Margin = new Thickness(28, 20, 28, 20) };
            scroll.Content = _conteudoArea;
            Grid.SetColumn(scroll, 1);
            _root.Children.Add(scroll);

            _TrocarSecao("Vistas");
        }

        private UIElement _BuildNav()
        {
            var borda = new Border
            {
                Background = ArtemisTheme.NavFundoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 1, 0)
            };
            var pilha = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            pilha.Children.Add(new TextBlock
            {
                Text = "PREFERÊNCIAS", FontSize = 9, FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.NavTextoBrush, Margin = new Thickness(16, 0, 0, 10)
            });

            // Each `SECOES` entry is read as key then label; the key indexes `_navItems` and is
            // what `_CarregarConteudo` switches on.
            foreach (string[] secao in SECOES)
            {
                string chave = secao[0];
                string rotulo = secao[1];
                var item = new Border
                {
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    BorderBrush = Brushes.Transparent,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(14, 9, 8, 9)
                };
                item.Child = new TextBlock
                {
                    Text = rotulo, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.NavTextoBrush
                };
                pilha.Children.Add(item);
                _navItems[chave] = item;

                // The lambda captures this key, so each item opens its own section.
                string captId = chave;
                item.MouseLeftButtonDown += (s, e) =>
                {
                    // The lock is checked at click time; `IrParaSecao` calls `_TrocarSecao`
                    // directly and so is not blocked by it.
                    if (NavBloqueada) return;
                    _TrocarSecao(captId);
                };
            }

            borda.Child = pilha;
            return borda;
        }

        private void _TrocarSecao(string secao)
        {
            // Every item is reset first. While navigation is locked, the other items are dimmed to
            // 0.35 opacity and show an arrow cursor. This styling is only recomputed here, so
            // changing `NavBloqueada` alone does not restyle the list until the next switch.
            foreach (var par in _navItems)
            {
                par.Value.Background = Brushes.Transparent;
                par.Value.BorderBrush = Brushes.Transparent;
                if (par.Value.Child is TextBlock tb)
                    tb.Foreground = ArtemisTheme.NavTextoBrush;
                bool outra = !string.Equals(par.Key, secao, StringComparison.OrdinalIgnoreCase);
                par.Value.Opacity = NavBloqueada && outra ? 0.35 : 1;
                par.Value.Cursor = NavBloqueada && outra ? Cursors.Arrow : Cursors.Hand;
            }

            Border ativo;
            // For a key with no navigation item, nothing is highlighted, but the content is still
            // cleared and rebuilt.
            if (_navItems.TryGetValue(secao, out ativo))
            {
                ativo.Background = ArtemisTheme.NavAtivoFundoBrush;
                ativo.BorderBrush = new SolidColorBrush(Color.FromRgb(74, 56, 128));
                if (ativo.Child is TextBlock tbAtivo)
                    tbAtivo.Foreground = ArtemisTheme.TextoTituloBrush;
            }

            // `_secaoAtiva` is assigned before building so that `_RegistrarChave` files the new
            // section's keys under it.
            _secaoAtiva = secao;
            _conteudoArea.Children.Clear();
            _CarregarConteudo(secao);

            // Seções em desenvolvimento: o conteúdo é envolvido com o aviso
            if (SECOES_EM_DESENVOLVIMENTO.Contains(secao) && _conteudoArea.Children.Count > 0)
            {
                var filhos = new List<UIElement>();
                foreach (UIElement el in _conteudoArea.Children)
                    filhos.Add(el);
                _conteudoArea.Children.Clear();
                var interno = new StackPanel();
                foreach (UIElement el in filhos)
                    interno.Children.Add(el);
                _conteudoArea.Children.Add(EmDesenvolvimento.Envolver(interno, (string)null).Raiz);
            }

            // Exceptions thrown by a listener are swallowed, so a failing subscriber cannot break
            // the section switch.
            try { AoMudarSecao?.Invoke(); } catch { }
        }

        private void _CarregarConteudo(string secao)
        {
            switch (secao)
            {
                case "Vistas": _BuildSecaoVistas(); break;
                case "Sistemas": _BuildSecaoSistemas(); break;
                case "Familias": _BuildSecaoFamilias(); break;
                case "Organiz": _BuildSecaoOrganiz(); break;
                case "Aparencia": _BuildSecaoAparencia(); break;
                case SECAO_EXPORTAR: _BuildSecaoExportar(); break;
            }
            // Runs after every builder, so an auto-numbered block left open by a section is closed
            // before the next one starts. An unknown key builds nothing and only reaches this
            // call.
            _FecharBlocoAuto();
        }

        /// <summary>
        /// Looks in text fields, then toggles, then combos, and the first match wins. Toggles
        /// return "1" or "0"; a combo with no selection returns an empty string; an unknown key
        /// returns null.
        /// </summary>
        public string GetPreferencia(string chave)
        {
            TextBox tb;
            if (_textFields.TryGetValue(chave, out tb)) return tb.Text;
            CheckBox cb;
            if (_toggleFields.TryGetValue(chave, out cb))
                return cb.IsChecked.GetValueOrDefault() ? "1" : "0";
            ComboBox co;
            if (_comboFields.TryGetValue(chave, out co))
                return co.SelectedItem?.ToString() ?? "";
            return null;
        }

        /// <summary>
        /// Uses the default case-sensitive comparer, unlike `_valoresSalvos`. "tema" is written
        /// last, so it overrides any field with that same key.
        /// </summary>
        public Dictionary<string, string> GetTodasPreferencias()
        {
            var prefs = new Dictionary<string, string>();
            foreach (var par in _textFields)
                prefs[par.Key] = par.Value.Text;
            foreach (var par in _toggleFields)
                prefs[par.Key] = par.Value.IsChecked.GetValueOrDefault() ? "1" : "0";
            foreach (var par in _comboFields)
                prefs[par.Key] = par.Value.SelectedItem?.ToString() ?? "";
            prefs["tema"] = TemaAtivo;
            return prefs;
        }

        /// <summary>
        /// Saving runs in order: persistence, export settings, then a config reload, with template
        /// capture last. Any failure in the capture is swallowed, so the save still counts as done.
        /// </summary>
        public void Salvar()
        {
            _SalvarPersistencia();
            _SalvarExportar();
            ArtemisConfig.Recarregar();
            try
            {
                // Gathers the trimmed, non-blank template name of every discipline for each model
                // type; duplicates are not removed here.
                var templates = new List<string>();
                foreach (var disc in DisciplinasVista.Todas())
                {
                    foreach (string tipo in DisciplinasVista.TIPOS_MODELO)
                    {
                        string nome = disc.Template(tipo);
                        if (!string.IsNullOrWhiteSpace(nome))
                            templates.Add(nome.Trim());
                    }
                }
                Artemis.FrontEnd.Familias.Actions.PersistirSidecarTemplates.CapturarDoDocumento(_doc, templates);
            }
            catch { }
            // Cleared after the save, so the next read of the page's disciplines starts fresh.
            _discsPagina = null;
        }

        /// <summary>
        /// Setting the same value does nothing. A change rebuilds the current section so its
        /// builders see the new mode, but before `_Build` it only stores the flag.
        /// </summary>
        public bool SomenteLeitura
        {
            get { return _somenteLeitura; }
            set
            {
                if (_somenteLeitura == value) return;
                _somenteLeitura = value;
                if (_conteudoArea != null)
                    _TrocarSecao(_secaoAtiva);
            }
        }

        public void RestaurarPadroes()
        {
            // Read-only mode makes restoring a no-op.
            if (SomenteLeitura) return;

            HashSet<string> chaves;
            _chavesPorSecao.TryGetValue(_secaoAtiva ?? "", out chaves);
            bool ehExportar = string.Equals(_secaoAtiva, SECAO_EXPORTAR, StringComparison.OrdinalIgnoreCase);
            // Exportar counts as restorable even with no registered keys, because it restores
            // through its own routine.
            bool temSecao = (chaves != null && chaves.Count > 0) || ehExportar;
            bool temTudo = AoRestaurarTudo != null;
            // Example: Aparência with registered keys and `AoRestaurarTudo` null gives `temSecao`
            // true and `temTudo` false, so the dialog offers only the section. With no keys and no
            // callback, it returns without asking.
            if (!temSecao && !temTudo) return;

            string aviso = _AvisoDisciplinasDoUsuario();
            bool ehVistas = string.Equals(_secaoAtiva, "Vistas", StringComparison.OrdinalIgnoreCase);
            string nomeSecao = _NomeDaSecao(_secaoAtiva);
            // The warning about user-created disciplines is appended only for the Vistas section,
            // and only when it is not empty.
            string texto = "Volta os campos de " + nomeSecao + " ao padrão de fábrica. Grava na hora."
                + (ehVistas && aviso.Length > 0 ? " " + aviso : "");

            Window dono = null;
            // If the owner window cannot be found, the dialog is opened with a null owner.
            try { dono = Window.GetWindow(_root); }
            catch { dono = null; }

            EscolhaRestaurar escolha = RestaurarPadroesDialog.Perguntar(
                nomeSecao, texto, RestaurarPadroesCfg.TextoTudo(aviso), temSecao, temTudo, dono);
            // "Tudo" is honoured only when a restore-all callback exists, and "SoEstaSecao" only
            // when the section has something to restore. Any other answer, such as cancelling,
            // returns without changes.
            if (escolha == EscolhaRestaurar.Tudo && temTudo)
            {
                AoRestaurarTudo();
                return;
            }
            if (escolha != EscolhaRestaurar.SoEstaSecao || !temSecao) return;
            _RestaurarSecaoAtiva(chaves);
        }

        private string _AvisoDisciplinasDoUsuario()
        {
            // Any failure while reading the disciplines yields an empty warning, so the dialog
            // still opens.
            try { return _TextoAvisoDisciplinas(_Discs()); }
            catch { }
            return "";
        }

        private static string _TextoAvisoDisciplinas(IEnumerable<Artemis.FrontEnd.Shared.DisciplinaVistaDef> discs)
        {
            // A null list is treated as empty, and protected disciplines are left out. For
            // example, unprotected disciplines with siglas "A1" and "B2" give "(A1, B2)" in the
            // text.
            var siglas = (discs ?? Enumerable.Empty<Artemis.FrontEnd.Shared.DisciplinaVistaDef>())
                .Where(d => d != null && !d.Protegida)
                .Select(d => d.Sigla)
                .ToList();
            if (siglas.Count == 0) return "";
            return "Remove as disciplinas criadas por você (" + string.Join(", ", siglas)
                + ") e devolve Hidráulico e Esgoto aos modelos RALTATIX; as vistas já criadas no projeto não são afetadas.";
        }

        /// <summary>
        /// Static form that reads disciplines from `DisciplinasVista.Todas` instead of this page;
        /// errors give an empty string.
        /// </summary>
        public static string AvisoDisciplinasDoCfg()
        {
            try { return _TextoAvisoDisciplinas(DisciplinasVista.Todas()); }
            catch { return ""; }
        }

        private void _RestaurarSecaoAtiva(HashSet<string> chaves)
        {
            // Exportar has its own restore routine and skips the generic config rewrite.
            if (string.Equals(_secaoAtiva, SECAO_EXPORTAR, StringComparison.OrdinalIgnoreCase))
            {
                _RestaurarSecaoExportar();
                return;
            }

            // Works on a copy so that adding "tema" does not change the set stored in
            // `_chavesPorSecao`. The theme is added by hand because its buttons are not registered
            // as fields.
            var alvo = new HashSet<string>(chaves, StringComparer.OrdinalIgnoreCase);
            if (string.Equals(_secaoAtiva, "Aparencia", StringComparison.OrdinalIgnoreCase))
                alvo.Add("tema");

            try
            {
                // If the write fails, a warning is shown and the method returns before the config
                // reload or key forgetting, so the page keeps its current state.
                RestaurarPadroesCfg.Aplicar(RestaurarPadroesCfg.CaminhoCfg, EscolhaRestaurar.SoEstaSecao, alvo, null);
            }
            catch (Exception ex)
            {
                DialogHelper.Aviso("Restaurar padrões", "Não foi possível gravar as preferências:\n" + ex.Message, true, (Window)null);
                return;
            }

            // After a successful write: reload the config, run the Familias callback only for that
            // section (swallowing its errors), then drop the restored keys from the page's stores.
            ArtemisConfig.Recarregar();
            if (string.Equals(_secaoAtiva, "Familias", StringComparison.OrdinalIgnoreCase))
            {
                try { AoRestaurarPadroes?.Invoke(); }
                catch { }
            }
            _EsquecerChaves(alvo);
        }

        /// <summary>
        /// Also clears the pending value before forgetting the keys.
        /// </summary>
        public void EsquecerChavesRestauradas(ICollection<string> chaves)
        {
            _dwgUnicoPendente = null;
            _EsquecerChaves(chaves);
        }
    }
}
