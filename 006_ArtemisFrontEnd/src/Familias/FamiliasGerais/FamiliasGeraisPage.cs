/*
 * Builds a WPF settings page, exposed through ITagPage, where each of seven sections picks a
 * project family and type, and stores the choice as key=value lines in a shared preferences file
 * under the user's application data folder. The constructor collects the project families, loads
 * the viewer criteria and then builds one card per section. While cards are being filled,
 * _carregando is true, so combo handlers only refresh buttons and never write the file; previews
 * render after loading ends. Section 0 picks several types through a checkbox popup, the viewer
 * section also hosts IF/THEN criteria edited in a modal dialog, and every preview shares one
 * cached open family document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;

namespace Artemis.FrontEnd.Familias.FamiliasGerais
{
    // ─── Página: Criar Familias Gerais ───────────────────────────────────────
    // Gerencia o cfg compartilhado (mesma raiz dos campos das outras paginas):
    //   fluxo_familia  / fluxo_tipos        -> seta de fluxo no eixo do tubo
    //   comprimento_familia / comprimento_tipos -> tag do comprimento
    //   anot_corte_familia / anot_corte_tipos    -> familia usada como simbolo de corte
    //   anot_viewer_familia / anot_viewer_tipos  -> anotacao do viewer
    // Usa os mesmos ColetarFamiliasAction / ImportarFamiliaAction / GerarPreviewAction
    // do TagPeca (familias sao do projeto, disponiveis em qualquer pagina).


    public class FamiliasGeraisPage : ITagPage
    {
        /// <summary>
        /// Project document used by every element lookup, collector and family action on this page.
        /// It is fixed for the page's lifetime.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Host window passed as owner to the import and rename actions and to the criterion
        /// dialog, so those windows open over the page.
        /// </summary>
        private readonly Window   _window;

        /// <summary>
        /// Root element built once by _Build and handed out by GetContent. It is the outer
        /// ScrollViewer that holds every section card.
        /// </summary>
        private UIElement                     _root;
        /// <summary>
        /// Project families shared by every section. Import, rename and delete actions, and the
        /// import inside the criterion dialog, receive it by ref and may replace the list. Combo
        /// items, previews and button states all resolve names against it by exact Nome.
        /// </summary>
        private List<FamiliaInfo>             _familias;
        /// <summary>
        /// Re-entrancy guard. While true, combo and checkbox handlers skip saving and previewing,
        /// so selections made by code during load or repopulation do not rewrite the cfg file.
        /// </summary>
        private bool                          _carregando;

        /// <summary>
        /// One family combo per section, indexed in the same order as SECOES. Item 0 is always
        /// "(nenhuma)", added by _PopularCboFamilias.
        /// </summary>
        private ComboBox[]  _cboFam;
        // Marca de isolamento: guarda o nome da familia salva no cfg quando
        // ela nao esta carregada no projeto.  Enquanto a flag != null o
        // _SalvarSecao fica bypassado para que trocar de tipo nao sobrescreva
        // o nome salvo com o fallback posicional "(nenhuma)" que o popular
        // de tipos gera quando a familia nao esta no combo.  Resetada quando
        // o usuario troca explicitamente a familia na UI.
        private string[]    _famGravadaAusente;   // null = ok; != null = preservar nome salvo
        /// <summary>
        /// Only index 0 holds null, because _IsMultiSelect is true only there. Every reader checks
        /// _IsMultiSelect or tests for null before using an entry.
        /// </summary>
        private ComboBox[]  _cboTip;          // null para secoes multi (fluxo)
        /// <summary>
        /// Preview image of each section, filled by _AtualizarPreview. It is set to null whenever
        /// nothing can be rendered.
        /// </summary>
        private Image[]     _imgPreview;
        /// <summary>
        /// Kept per section so _AtualizarBotoesGerencia can enable these buttons only while a known
        /// family is selected.
        /// </summary>
        private Button[]    _btnRenomear;
        private Button[]    _btnExcluir;

        // ─── Fluxo: estado do multi-select de tipos (custom popup) ──────
        private Button        _btnTipoFluxo;
        /// <summary>
        /// These four fields are single instances filled by _BuildBotaoMultiFluxo, which runs only
        /// for section 0. _OnCheckTipoFluxo therefore works on section 0 by a hard-coded index.
        /// </summary>
        private TextBlock     _tbResumoFluxo;
        private Popup         _popTipoFluxo;
        private StackPanel    _stkCheckBoxesFluxo;

        // Caches de preview compartilhados entre todas as secoes (igual
        // ao padrao do TagPeca). O dialog de condicao reutiliza essas
        // referencias para nao reabrir a familia.
        private Document _familyDocAberto;
        /// <summary>
        /// Passed by ref, together with _familyDocAberto, to GerarPreviewAction.Execute and
        /// EditarFamiliaAction.FecharFamiliaAberta. Both the page and the criterion dialog read and
        /// write the same pair.
        /// </summary>
        private View     _viewPreviewAberta;
        /// <summary>
        /// Name of the family whose document is held in the cache. It is set only when a preview
        /// leaves a document open and cleared after closing. A null value never equals a requested
        /// family name, so the next preview closes the cache first.
        /// </summary>
        private string   _familyDocNomeFamilia;

        // ResourceDictionary estilo TagPeca usado pelos botoes pill
        // (Importar/Renomear/Excluir).
        private ResourceDictionary _rd;

        // ─── Condicoes por viewer (IF/THEN) ───────────────────────────
        private List<CondicaoViewer> _condicoesViewer = new List<CondicaoViewer>();
        /// <summary>
        /// Container of the criterion cards. It stays null until the viewer card is built, and
        /// _RefreshCondicoesViewer returns early while it is null.
        /// </summary>
        private StackPanel _stackCondicoesViewer;
        
        /// <summary>
        /// Position of "Anotacao de Viewer" in SECOES. The criteria panel is attached to the card
        /// at this index, so reordering SECOES requires changing this value as well.
        /// </summary>
        private const int IDX_VIEWER = 4;

        /// <summary>
        /// The order of steps matters. Families must be collected before _Build fills the combos
        /// from them. Criteria must be loaded before _Build, because the viewer card's panel draws
        /// _condicoesViewer as soon as it is created.
        /// </summary>
        public FamiliasGeraisPage(Document doc, Window window)
        {
            _doc    = doc;
            _window = window;
            _familias = ColetarFamiliasAction.Execute(doc);
            _CarregarCondicoesViewer();
            _Build();
        }

        /// <summary>
        /// Returns the single tree built in the constructor. Repeated calls return the same
        /// instance.
        /// </summary>
        public UIElement GetContent() => _root;

        // ─── Construcao da UI ────────────────────────────────────────────────
        // Cada secao vira um card estilo TagPeca:
        //   ┌─────────────────────────────────────────────────────────────────┐
        //   │ Titulo (bold)                     │         [preview]           │
        //   │ descricao em cinza                │       160x120 branco        │
        //   │ Familia: [cbo......]  Tipo: [cbo........]                         │
        //   │                       [⬆ Importar] [✎ Renomear] [🗑 Excluir]     │
        //   └─────────────────────────────────────────────────────────────────┘
        private void _Build()
        {
            // Set before any card exists, so the selection changes made by _CarregarSecao below
            // never call _SalvarSecao.
            _carregando = true;

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0),
                Background = ArtemisTheme.FundoConteudoBrush,
            };

            // Carrega o ResourceDictionary do TagPeca para reutilizar os
            // botoes pill.
            using (var sr = new System.IO.StringReader(
                    ArtemisStyles.AplicarTema(@"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
" + ArtemisStyles.ResourcesXaml + @"
</ResourceDictionary>")))
            using (var rdr = XmlReader.Create(sr))
            {
                // Parses the themed XAML into a dictionary. _BuildCard reads the pill button
                // styles from _rd, so this must run before any card is built.
                _rd = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(rdr);
            }

            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin      = new Thickness(14, 12, 14, 12),
            };
            // Merging the dictionary into the panel lets the controls inside every card resolve
            // the shared style keys.
            panel.Resources.MergedDictionaries.Add(_rd);

            // Each per-section array is sized to SECOES.Length and created before the card loop,
            // because _BuildCard writes into slot idx of each one.
            _cboFam               = new ComboBox[SECOES.Length];
            // Starts with all entries null. _CarregarSecao fills an entry only when the family
            // saved in the cfg is absent from the project.
            _famGravadaAusente    = new string[SECOES.Length];
            _cboTip               = new ComboBox[SECOES.Length];
            _imgPreview           = new Image  [SECOES.Length];
            _btnRenomear          = new Button [SECOES.Length];
            _btnExcluir           = new Button [SECOES.Length];

            // Cards are appended in SECOES order, so the position of a card on the page equals its
            // section index.
            for (int i = 0; i < SECOES.Length; i++)
            {
                var card = _BuildCard(i, SECOES[i]);
                // Titles are looked up case-insensitively in SECOES_LIBERADAS. Cards whose titles
                // are not listed are wrapped by EmDesenvolvimento.Envolver and appear through its
                // Raiz.
                bool liberada = SECOES_LIBERADAS.Contains(SECOES[i].Titulo);
                // The wrapped element replaces the card in the panel. The combos and buttons
                // inside it are still stored in the per-section arrays.
                panel.Children.Add(liberada
                    ? card
                    : EmDesenvolvimento.Envolver(card, null).Raiz);
            }

            scroll.Content = panel;
            // The page root is the scroll viewer, so long lists of cards scroll vertically while
            // horizontal scrolling stays disabled.
            _root = scroll;

            // Loads saved values while _carregando is still true. The selection changes made here
            // fire handlers that only refresh the Rename and Delete buttons.
            for (int i = 0; i < SECOES.Length; i++) _CarregarSecao(i);
            // From here on, every user selection saves the cfg file and redraws the section's
            // preview.
            _carregando = false;

            // Previews run only after every section has loaded. Each call may open a family
            // document through the shared cache, so drawing them in order reuses a document
            // whenever consecutive sections pick the same family.
            for (int i = 0; i < SECOES.Length; i++) _AtualizarPreview(i);
        }

        // Card estilo TagPeca: mesmo Border branco + sombra + grid 2 colunas
        // (texto + preview). Cada combo vira Height=30 alinhado VerticalAlignment.Center.
        private UIElement _BuildCard(int idx, SecaoDef def)
        {
            // Outer card frame. Everything else in the section is built inside its child grid.
            var border = new Border
            {
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Margin          = new Thickness(0, 0, 0, 12),
                Padding         = new Thickness(16, 14, 16, 14),
                Effect          = new DropShadowEffect
                {
                    Color = Color.FromArgb(40, 0, 0, 0),
                    BlurRadius  = 8,
                    ShadowDepth = 1,
                    Opacity     = .25,
                },
            };

            // Three columns: a star column for the text and controls, a 12px gap, and a fixed
            // 160px column that matches the width of the preview frame.
            var outerGrid = new Grid();
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });

            // Rows, in order: title, description, 8px spacer, combos, 8px spacer, buttons, and a
            // last row used only by the viewer criteria panel.
            var leftGrid = new Grid();
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // titulo
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // descricao
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // combos
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // botoes
            leftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // painel condicoes (so viewer)
            Grid.SetColumn(leftGrid, 0);
            outerGrid.Children.Add(leftGrid);

            // Titulo (SemiBold, 14px) — mesmo padrao do TagPeca
            var titulo = new TextBlock
            {
                Text       = def.Titulo,
                FontSize   = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin     = new Thickness(0, 0, 0, 2),
            };
            Grid.SetRow(titulo, 0);
            leftGrid.Children.Add(titulo);

            // Descricao (cinza, 11px)
            var sub = new TextBlock
            {
                Text       = def.SubTitulo,
                FontSize   = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin     = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetRow(sub, 1);
            leftGrid.Children.Add(sub);

            // Combos Familia + Tipo
            var combos = new Grid();
            // Five columns: an 80px family label, the family combo, a 12px gap, a 60px type label
            // and the type control. Both selectors share the free width equally.
            combos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            combos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            combos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            combos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            combos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            combos.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var lblFam = new TextBlock
            {
                Text        = "Família:",
                FontSize    = 12,
                Foreground  = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(lblFam, 0);
            combos.Children.Add(lblFam);

            // Family combo of this section. Its items are filled by _PopularCboFamilias after the
            // rest of the card is built.
            var cboFam = new ComboBox
            {
                Height          = 30,
                VerticalAlignment = VerticalAlignment.Center,
                Margin          = new Thickness(0),
            };
            Grid.SetColumn(cboFam, 1);
            combos.Children.Add(cboFam);
            // Stored before the handlers are wired, because the handlers and the other methods
            // reach the combo through _cboFam[idx] and not through this local.
            _cboFam[idx] = cboFam;

            var lblTip = new TextBlock
            {
                Text        = "Tipo:",
                FontSize    = 12,
                Foreground  = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(lblTip, 3);
            combos.Children.Add(lblTip);

            // Fluxo (idx==0) usa multi-select custom com popup CheckBox em vez de ComboBox simples
            if (_IsMultiSelect(idx))
            {
                // Section 0 gets a combo-like button that opens a checkbox popup. That button also
                // sets the shared _btnTipoFluxo, _tbResumoFluxo, _popTipoFluxo and
                // _stkCheckBoxesFluxo fields.
                var btnTipoFluxo = _BuildBotaoMultiFluxo();
                Grid.SetColumn(btnTipoFluxo, 4);
                combos.Children.Add(btnTipoFluxo);
                // Assigned null explicitly so that checks such as "cboTip == null" in
                // _CarregarSecao and _SalvarSecao can tell this section apart.
                _cboTip[idx] = null;
            }
            else
            {
                // Single-type combo, filled from the Tipos of the selected family by
                // _PopularCboTipos.
                var cboTip = new ComboBox
                {
                    Height          = 30,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin          = new Thickness(0),
                };
                Grid.SetColumn(cboTip, 4);
                combos.Children.Add(cboTip);
                _cboTip[idx] = cboTip;
            }

            Grid.SetRow(combos, 3);
            leftGrid.Children.Add(combos);

            // Botoes pill no rodape do card: Importar (primary),
            // Renomear + Excluir (outline).
            Style stylePrimary = _rd["BtnPillPrimary"] as Style;
            // The "as Style" casts yield null when a key resolves to something other than a Style,
            // in which case the buttons keep their default look.
            Style styleOutline = _rd["BtnPillOutline"] as Style;

            var pillRow = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin              = new Thickness(0),
            };
            // Each lambda captures its own idx and def, so a click always acts on the card it
            // belongs to.
            var btnImp = _MakePillButton(stylePrimary, "⬆", "Importar",
                "Importar nova familia (.rfa)");
            btnImp.Click += (s, e) => _OnBtnImportar(idx, def);
            pillRow.Children.Add(btnImp);

            var btnRe = _MakePillButton(styleOutline, "✎", "Renomear",
                "Renomear familia selecionada");
            btnRe.Margin = new Thickness(6, 0, 0, 0);
            btnRe.Click += (s, e) => _OnBtnRenomear(idx, def);
            pillRow.Children.Add(btnRe);
            // Kept so that _AtualizarBotoesGerencia can later switch it on or off, depending on
            // the selected family.
            _btnRenomear[idx] = btnRe;

            var btnEx = _MakePillButton(styleOutline, "🗑", "Excluir",
                "Excluir familia selecionada");
            btnEx.Margin = new Thickness(6, 0, 0, 0);
            btnEx.Click += (s, e) => _OnBtnExcluir(idx, def);
            pillRow.Children.Add(btnEx);
            _btnExcluir[idx] = btnEx;

            // Row 5 of leftGrid, below the combos and the spacer row.
            Grid.SetRow(pillRow, 5);
            leftGrid.Children.Add(pillRow);

            // ─── Painel de Condicoes por Criterio (apenas para Anotacao de Viewer) ──
            if (idx == IDX_VIEWER)
            {
                // Only the viewer card gets the criteria panel. It goes into row 6, which stays
                // empty and auto-sized on every other card.
                var painelCond = _BuildPainelCondicoesViewer();
                Grid.SetRow(painelCond, 6);
                leftGrid.Children.Add(painelCond);
            }

            // Popular e wire up
            _PopularCboFamilias(cboFam, def.Categoria);

            // The combo is filled before this handler is attached, so adding its items fires
            // nothing. After that, each selection change runs the handler, including changes made
            // by code while _carregando is true.
            cboFam.SelectionChanged += (s, e) =>
            {
                // Habilita/desabilita Renomear e Excluir conforme a familia
                // selecionada.
                _AtualizarBotoesGerencia(idx);
                // Button state is refreshed on every change, during load as well, so the buttons
                // match the family that was loaded. Everything below runs only for user-driven
                // changes.
                if (_carregando) return;
                // Usuario trocou a familia explicitamente -> destranca o
                // "famGravadaAusente" para que o popular abaixo (e o
                // _SalvarSecao que vem em seguida) tratem a escolha como
                // intencional.
                if (_famGravadaAusente != null && idx >= 0 && idx < _famGravadaAusente.Length)
                    _famGravadaAusente[idx] = null;
                // Section 0 rebuilds its checkbox list. Checking the first box fires Checked,
                // which goes through _OnCheckTipoFluxo and so already saves and redraws once
                // before the calls at the end of this handler.
                if (_IsMultiSelect(idx))
                {
                    var nomeSel = cboFam.SelectedItem?.ToString();
                    _PopularStkFluxo(nomeSel, null);
                    // Primeiro tipo marcado por padrao
                    var primeiroCb = _PrimeiroCheckBoxFluxo();
                    // With a family that has no types, no checkbox exists, and the selection is
                    // saved with an empty type list.
                    if (primeiroCb != null) primeiroCb.IsChecked = true;
                    _AtualizarResumoFluxo();
                }
                else
                {
                    // _PopularCboTipos clears the type combo, which drops its selection, so index
                    // 0 is chosen next. Setting it fires the type handler, which saves and
                    // previews on its own.
                    var cboTipLocal = _cboTip[idx];
                    _PopularCboTipos(cboTipLocal, cboFam.SelectedItem?.ToString());
                    if (cboTipLocal.Items.Count > 0 && cboTipLocal.SelectedIndex < 0)
                        cboTipLocal.SelectedIndex = 0;
                }
                // Saves first, so the cfg file matches the new family even if the preview fails.
                // _AtualizarPreview catches its own exceptions.
                _SalvarSecao(idx);
                _AtualizarPreview(idx);
            };

            // Only single-type sections have a type combo to listen to. Section 0 reacts to its
            // checkboxes through _OnCheckTipoFluxo.
            if (!_IsMultiSelect(idx))
            {
                _cboTip[idx].SelectionChanged += (s, e) =>
                {
                    // Loading and the repopulation done by the management buttons set _carregando,
                    // so code-driven type changes do not save.
                    if (_carregando) return;
                    _SalvarSecao(idx);
                    _AtualizarPreview(idx);
                };
            }

            // Preview no canto direito (branco, 160x120)
            var prevBorder = new Border
            {
                Background      = Brushes.White,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Width           = 160,
                Height          = 120,
                Padding         = new Thickness(4),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Stretch.Uniform fits the bitmap inside the 160x120 frame, minus its padding, without
            // distorting its aspect ratio.
            var img = new Image
            {
                Stretch             = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            // High-quality scaling gives a smoother result when the preview bitmap is scaled down
            // into the small frame.
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            prevBorder.Child = img;
            _imgPreview[idx] = img;

            Grid.SetColumn(prevBorder, 2);
            outerGrid.Children.Add(prevBorder);
            // The card returned here is either added directly to the panel or wrapped as an
            // in-development card by _Build.
            border.Child = outerGrid;
            return border;
        }

        // MakePillButton: monta um botao com icone + texto, usando
        // o estilo BtnPillPrimary / BtnPillOutline copiado do TagPeca.
        private static Button _MakePillButton(Style estilo, string icone,
            string texto, string tooltip)
        {
            // The style may be null when the resource lookup failed. The button then keeps its
            // default template but still shows the icon and the text.
            var btn = new Button
            {
                FontSize   = 11,
                Padding    = new Thickness(8, 3, 8, 3),
                MinHeight  = 24,
                Style      = estilo,
                ToolTip    = tooltip,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text              = icone,
                FontSize          = 13,
                Margin            = new Thickness(0, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            sp.Children.Add(new TextBlock
            {
                Text              = texto,
                FontSize          = 11,
                VerticalAlignment = VerticalAlignment.Center,
            });
            btn.Content = sp;
            return btn;
        }

        // ─── Resolve FamiliaInfo para o selecionado atual da secao ───────────
        private FamiliaInfo _ResolverFamiliaSelecionada(int idx)
        {
            // Guards against a call made before _Build has created the arrays, and against an
            // out-of-range section index.
            if (_cboFam == null || idx < 0 || idx >= _cboFam.Length) return null;
            var nome = _cboFam[idx]?.SelectedItem?.ToString();
            // Both "(nenhuma)" and an empty selection mean that no family is selected.
            if (string.IsNullOrEmpty(nome) || nome == "(nenhuma)") return null;
            // Exact name match. A name that is no longer in _familias, for example after a delete,
            // yields null.
            return _familias?.FirstOrDefault(f => f.Nome == nome);
        }

        // Habilita/desabilita os botoes Renomear e Excluir da secao com base
        // na selecao do combo de familia.
        private void _AtualizarBotoesGerencia(int idx)
        {
            // Guards against negative indexes only. The array bounds are checked for each button
            // just below.
            if (idx < 0) return;
            var fam = _ResolverFamiliaSelecionada(idx);
            // True only when the selected combo item resolves to an entry of _familias.
            // "(nenhuma)" or an unknown name disables both buttons.
            bool eleMesmo = fam != null;
            if (_btnRenomear != null && idx < _btnRenomear.Length && _btnRenomear[idx] != null)
                _btnRenomear[idx].IsEnabled = eleMesmo;
            if (_btnExcluir != null && idx < _btnExcluir.Length && _btnExcluir[idx] != null)
                _btnExcluir[idx].IsEnabled = eleMesmo;
        }

        // ─── Botoes de gestao das familias (⬆ / ✎ / 🗑) ──────────────────
        // Usam ImportarFamiliaAction / RenomearFamiliaAction / ExcluirFamiliaAction,
        // recarregam o combo de familias da secao e refazem o preview.
        private void _OnBtnImportar(int idx, SecaoDef def)
        {
            // The current selection and list size are recorded before the action, which may
            // replace _familias through ref.
            var nomeAntes = _cboFam[idx]?.SelectedItem?.ToString();
            var countAntes = _familias?.Count ?? 0;

            // The dialog and the loading are handled by ImportarFamiliaAction. The section's
            // category is passed on so that the action can take it into account.
            ImportarFamiliaAction.Execute(
                _doc, _window, ref _familias, null, def.Categoria);

            // Descobre a familia importada: a ultima da lista cujo simbolo
            // pertence a categoria da secao.
            string nomeNovo = null;
            // The search runs only when the list grew, so a cancelled or failed import leaves
            // nomeNovo null and the previous selection is restored.
            if (_familias != null && _familias.Count > countAntes)
            {
                foreach (var f in _familias)
                {
                    if (f.PrimeiroSimboloId == null) continue;
                    if (!(_doc.GetElement(f.PrimeiroSimboloId) is FamilySymbol sym)) continue;
                    // The test is an exact category id comparison, also for annotation sections.
                    // If no family qualifies, the previous selection name is used.
                    if (sym.Category?.Id?.ValorId() != (long)def.Categoria) continue;
                    nomeNovo = f.Nome;
                }
            }

            // Suppresses the combo handler while the combo is refilled and reselected. The single
            // save and preview happen afterwards in _DispararRefreshSecao.
            _carregando = true;
            try
            {
                _PopularCboFamilias(_cboFam[idx], def.Categoria);
                // If the target name is not found after the refill, the combo is left without a
                // selection, because clearing its items dropped the old one.
                var alvo = string.IsNullOrEmpty(nomeNovo) ? nomeAntes : nomeNovo;
                _SelecionarNoCombo(_cboFam[idx], alvo);
            }
            finally { _carregando = false; }

            // The handler returned early because of _carregando, so the section's
            // _famGravadaAusente entry is not cleared by an import.
            _DispararRefreshSecao(idx);
        }

        private void _OnBtnRenomear(int idx, SecaoDef def)
        {
            // Renaming requires a family that resolves in _familias. "(nenhuma)" and unknown names
            // do nothing.
            var fam = _ResolverFamiliaSelecionada(idx);
            if (fam == null) return;
            var nomeAntigo = fam.Nome;

            // The rename dialog and the document change are handled by RenomearFamiliaAction,
            // which may replace _familias.
            RenomearFamiliaAction.Execute(
                _doc, _window, fam, ref _familias, null, def.Categoria);

            // Localiza o novo nome da familia pelo primeiro simbolo.
            string nomeNovo = nomeAntigo;
            // The new name is read back from the family of the first symbol, because the
            // FamiliaInfo captured before the action may still hold the old name. If the symbol
            // cannot be read, the old name is kept.
            if (_familias != null && fam.PrimeiroSimboloId != null)
            {
                var sym = _doc.GetElement(fam.PrimeiroSimboloId) as FamilySymbol;
                if (sym?.Family != null) nomeNovo = sym.Family.Name;
            }

            // Refilled under the guard, then a single refresh saves the renamed family to the cfg
            // and redraws the preview.
            _carregando = true;
            try
            {
                _PopularCboFamilias(_cboFam[idx], def.Categoria);
                _SelecionarNoCombo(_cboFam[idx], nomeNovo);
            }
            finally { _carregando = false; }

            _DispararRefreshSecao(idx);
        }

        private void _OnBtnExcluir(int idx, SecaoDef def)
        {
            // As with rename, only a family that resolves can be deleted.
            var fam = _ResolverFamiliaSelecionada(idx);
            if (fam == null) return;

            // No window is passed to ExcluirFamiliaAction, unlike the import and rename actions.
            ExcluirFamiliaAction.Execute(
                _doc, fam, ref _familias, null, def.Categoria);

            _carregando = true;
            try
            {
                // The list returned by the action should no longer contain the deleted family, so
                // the refill leaves it out of the combo.
                _PopularCboFamilias(_cboFam[idx], def.Categoria);
                // Familia excluida nao existe mais -> volta para "(nenhuma)"
                // (que fica sempre no topo do combo).
                _cboFam[idx].SelectedIndex = 0;
                // The type controls are emptied at once. _DispararRefreshSecao then rebuilds them
                // for "(nenhuma)", which leaves them empty.
                if (_IsMultiSelect(idx))
                    _stkCheckBoxesFluxo?.Children.Clear();
                else
                    _cboTip[idx]?.Items.Clear();
            }
            finally { _carregando = false; }

            // Saves "(nenhuma)" as an empty family name, unless the section's _famGravadaAusente
            // entry is still set, in which case _SalvarSecao keeps the old cfg line.
            _DispararRefreshSecao(idx);
        }

        // Apos gerenciar uma familia, repopula o(s) combo(s) de tipo da
        // secao com base na selecao atual, salva no cfg e refaz o preview.
        // Multi-tipo (fluxo) reconstroi o painel de checkboxes.
        private void _DispararRefreshSecao(int idx)
        {
            // Shared tail of the import, rename and delete buttons. It runs with _carregando
            // false, so the selection made below fires the normal handlers as well.
            var cboFam = _cboFam[idx];
            if (cboFam == null) return;
            // Runs again after the refill, because the handler invocations made under the guard
            // saw the combo before the final selection.
            _AtualizarBotoesGerencia(idx);
            var nomeSel = cboFam.SelectedItem?.ToString();

            // Same steps as the family handler: rebuild the checkboxes and check the first type,
            // which saves and previews through _OnCheckTipoFluxo.
            if (_IsMultiSelect(idx))
            {
                _PopularStkFluxo(nomeSel, null);
                // Primeiro tipo marcado por padrao
                var primeiroCb = _PrimeiroCheckBoxFluxo();
                if (primeiroCb != null) primeiroCb.IsChecked = true;
                _AtualizarResumoFluxo();
            }
            else
            {
                var cboTip = _cboTip[idx];
                // Defensive guard: a single-type section always has a combo after _BuildCard.
                if (cboTip == null) return;
                _PopularCboTipos(cboTip, nomeSel);
                if (cboTip.Items.Count > 0 && cboTip.SelectedIndex < 0)
                    cboTip.SelectedIndex = 0;
            }
            // The explicit save and preview cover cases where no handler fired, for example a
            // family without types.
            _SalvarSecao(idx);
            _AtualizarPreview(idx);
        }

        // Seleciona um item no combo pelo nome; usado apos importar/renomear
        // para preservar a escolha do usuario.
        private static void _SelecionarNoCombo(ComboBox cbo, string nome)
        {
            // A null or empty name leaves the combo as it is. The caller then relies on whatever
            // selection the refill left.
            if (cbo == null || string.IsNullOrEmpty(nome)) return;
            for (int k = 0; k < cbo.Items.Count; k++)
            {
                // Ordinal, case-sensitive match. Family names that differ only in case count as
                // different items.
                if (string.Equals(cbo.Items[k]?.ToString(), nome, StringComparison.Ordinal))
                {
                    cbo.SelectedIndex = k;
                    return;
                }
            }
            // se nao achou, deixa a selecao como esta
        }

        /// <summary>
        /// Renders the preview of one section from its current family and type. Any exception
        /// clears the image instead of spreading to the UI event that triggered it.
        /// </summary>
        private void _AtualizarPreview(int idx)
        {
            // Also protects calls made before _Build has created the image array.
            if (_imgPreview == null || idx < 0 || idx >= _imgPreview.Length) return;
            var img = _imgPreview[idx];
            if (img == null) return;

            try
            {
                var cboFam = _cboFam[idx];
                var cboTip = _cboTip[idx];
                // A missing family combo, an empty selection, "(nenhuma)" or a family without a
                // first symbol each produce an empty preview.
                if (cboFam == null) { img.Source = null; return; }

                var nomeFam = cboFam.SelectedItem?.ToString() ?? "";
                if (string.IsNullOrEmpty(nomeFam) || nomeFam == "(nenhuma)")
                { img.Source = null; return; }

                // Resolved by exact name in _familias. A stale name, for example after an outside
                // rename, gives no preview.
                var info = _familias?.FirstOrDefault(f => f.Nome == nomeFam);
                if (info == null || info.PrimeiroSimboloId == null)
                { img.Source = null; return; }

                // Fluxo (idx==0) eh multi-select; usa o primeiro tipo marcado.
                var tipoSel = "";
                // Section 0 previews the first checked type in checkbox order, which follows the
                // family's Tipos order. With nothing checked, tipoSel stays empty and the first
                // symbol is used.
                if (_IsMultiSelect(idx))
                {
                    var lstMarcados = _TiposSelecionadosFluxo();
                    tipoSel = lstMarcados.Count > 0 ? lstMarcados[0] : "";
                }
                else
                {
                    // Other sections use the type combo. An empty selection falls back to the
                    // first symbol.
                    tipoSel = cboTip?.SelectedItem?.ToString() ?? "";
                }

                // Resolve o simbolo correspondente ao tipo selecionado pelo
                // usuario; se nao achar, cai no primeiro simbolo.
                var simboloId = info.PrimeiroSimboloId;
                // Walks every symbol of the family and compares its SYMBOL_NAME_PARAM value to the
                // selected type. For example, a selected type "B" in a family with types A and B
                // switches simboloId to B's id; no match keeps the first symbol.
                if (!string.IsNullOrEmpty(tipoSel))
                {
                    // The Family object is reached through the first symbol, because FamiliaInfo
                    // here provides a symbol id and not a family id.
                    var fs = _doc.GetElement(info.PrimeiroSimboloId) as FamilySymbol;
                    if (fs?.Family != null)
                    {
                        foreach (var sid in fs.Family.GetFamilySymbolIds())
                        {
                            var sym = _doc.GetElement(sid) as FamilySymbol;
                            var nomeT = sym?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
                            if (nomeT == tipoSel) { simboloId = sid; break; }
                        }
                    }
                }

                // Reaproveita os caches compartilhados da pagina; se a
                // familia mudou desde o cache, fecha o cache antigo.
                if (_familyDocAberto != null &&
                    !string.Equals(_familyDocNomeFamilia, info.Nome,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // The cached document belongs to another family, name compared
                    // case-insensitively, so it is closed before rendering. The same check also
                    // runs in the criterion dialog, which shares this cache.
                    EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
                    // Cleared so that the cache holds no stale family name if GerarPreviewAction
                    // opens nothing.
                    _familyDocNomeFamilia = null;
                }
                // GerarPreviewAction may reuse or replace the cached document and view through
                // ref. It renders the chosen symbol and returns the image that is shown.
                var bmp = GerarPreviewAction.Execute(
                    _doc, info, ref _familyDocAberto, ref _viewPreviewAberta,
                    simboloId, false);
                // The name is recorded only when a document stayed open, so the next call can
                // decide between reusing and closing it.
                if (_familyDocAberto != null) _familyDocNomeFamilia = info.Nome;
                img.Source = bmp;
            }
            catch
            {
                // Even clearing the image is guarded, so a failure inside this catch cannot escape
                // either.
                try { img.Source = null; } catch { }
            }
        }

        // Popula os combos da coluna 1 com familias da categoria indicada.
        // Inclui um item "(nenhuma)" no topo.
        private void _PopularCboFamilias(ComboBox cbo, BuiltInCategory cat)
        {
            // Rebuilds the list from scratch. Clearing the items also drops the current selection,
            // so callers reselect afterwards.
            cbo.Items.Clear();
            // Always at index 0. _OnBtnExcluir and _CarregarSecao rely on index 0 being "no
            // family".
            cbo.Items.Add("(nenhuma)");
            // With no family list, the combo offers only "(nenhuma)".
            if (_familias == null) return;

            // Sections whose category is OST_GenericAnnotation accept any family whose category
            // type is Annotation. Other sections require the exact category id.
            var catAnot = cat == BuiltInCategory.OST_GenericAnnotation;
            foreach (var fam in _familias)
            {
                // Families without a readable first symbol or category are skipped, because they
                // cannot be classified.
                if (fam.PrimeiroSimboloId == null) continue;
                if (!(_doc.GetElement(fam.PrimeiroSimboloId) is FamilySymbol sym)) continue;
                if (sym.Category == null) continue;

                bool match;
                // Example: a section with OST_PipeTags lists only pipe tag families. An annotation
                // section lists every annotation-type family, tag families included.
                if (catAnot) match = sym.Category.CategoryType == CategoryType.Annotation;
                else         match = sym.Category.Id.ValorId() == (long)cat;

                // Items are added in _familias order, with no sorting and no de-duplication.
                if (match) cbo.Items.Add(fam.Nome);
            }
        }

        // Popula o combo de tipos com os tipos da familia selecionada.
        private void _PopularCboTipos(ComboBox cbo, string nomeFamilia)
        {
            // Clearing also drops the selection. Callers choose index 0 or the saved type
            // afterwards.
            cbo.Items.Clear();
            // "(nenhuma)" or an empty name leaves the type combo empty.
            if (string.IsNullOrEmpty(nomeFamilia) || nomeFamilia == "(nenhuma)") return;

            // Types come from the cached FamiliaInfo.Tipos, not from a fresh read of the document.
            var fam = _familias?.FirstOrDefault(f => f.Nome == nomeFamilia);
            if (fam?.Tipos == null) return;

            // Types are added in the stored order, so index 0 is the first type of the family.
            foreach (var t in fam.Tipos)
                cbo.Items.Add(t);
        }

        // ─── Fluxo: multi-select de tipos via popup CheckBox ────────────

        // Fluxo e o unico secao que usa multi-select de tipos
        private static bool _IsMultiSelect(int idx)
            => idx == 0;

        // Botao retangular estilo combo
        private Button _BuildBotaoMultiFluxo()
        {
            // Transparent button whose content border draws the combo-like frame, so the hover
            // handlers below can recolour the border directly.
            var btn = new Button
            {
                Height               = 36,
                Background           = Brushes.Transparent,
                BorderThickness      = new Thickness(0),
                Padding              = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment   = VerticalAlignment.Stretch,
                VerticalAlignment    = VerticalAlignment.Center,
                Cursor               = Cursors.Hand,
            };

            // Rounded input frame that holds the summary text and the drop-down arrow.
            var bd = new Border
            {
                Background      = ArtemisTheme.InputFundoBrush,
                BorderBrush     = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(12,0,10,0),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Summary text. It shows "(nenhum)" until _AtualizarResumoFluxo writes the selection,
            // and is trimmed with an ellipsis when too long.
            var tb = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground        = ArtemisTheme.TextoCorpoBrush,
                FontSize          = 12,
                Text              = "(nenhum)",
                TextTrimming      = TextTrimming.CharacterEllipsis,
            };

            // Small filled triangle drawn as path geometry, placed in an auto-width column to the
            // right of the text.
            var arrow = new System.Windows.Shapes.Path
            {
                Data              = Geometry.Parse("M 0 0 L 4 4 L 8 0 Z"),
                Fill              = ArtemisTheme.TextoDicaBrush,
                Width             = 8,
                Height            = 4,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin            = new Thickness(8,0,0,0),
            };

            Grid.SetColumn(tb,    0);
            Grid.SetColumn(arrow, 1);
            grid.Children.Add(tb);
            grid.Children.Add(arrow);
            bd.Child = grid;
            btn.Content = bd;

            // Hover only changes the frame colour. Leaving restores the input border brush.
            btn.MouseEnter += (s, e) => bd.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
            btn.MouseLeave += (s, e) => bd.BorderBrush = ArtemisTheme.InputBordaBrush;

            // Popup com CheckBoxes
            var pop = new Popup
            {
                PlacementTarget      = btn,
                Placement            = PlacementMode.Bottom,
                StaysOpen            = false,
                AllowsTransparency   = true,
                PopupAnimation       = PopupAnimation.Fade,
                HorizontalOffset     = 0,
                VerticalOffset       = 4,
            };

            // The transparent outer border with padding leaves room inside the transparent popup
            // for the inner card's drop shadow.
            var popBorder = new Border
            {
                Background      = Brushes.Transparent,
                Padding         = new Thickness(8),
            };
            // Visible popup card. MinWidth keeps short type lists from producing a narrow popup.
            var popInner = new Border
            {
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(6),
                MinWidth        = 220,
                Effect          = new DropShadowEffect
                {
                    Color       = System.Windows.Media.Color.FromArgb(80,0,0,0),
                    BlurRadius  = 16,
                    ShadowDepth = 3,
                    Opacity     = .35,
                },
            };
            popBorder.Child = popInner;

            var popStk = new StackPanel { Orientation = Orientation.Vertical };
            popInner.Child = popStk;

            // CheckBox style inline
            try
            {
                // Custom checkbox template: a 17px box with a tick path shown only while IsChecked
                // is true. Theme colours are built into the XAML string.
                var cbStyleXaml = @"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Style TargetType='{x:Type CheckBox}'>
    <Setter Property='Foreground' Value='" + ArtemisTheme.TextoCorpoHex + @"'/>
    <Setter Property='FontSize' Value='12'/>
    <Setter Property='VerticalContentAlignment' Value='Center'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='{x:Type CheckBox}'>
          <StackPanel Orientation='Horizontal' Background='Transparent'>
            <Border x:Name='box' Width='17' Height='17' CornerRadius='3'
                    Background='Transparent'
                    BorderBrush='" + ArtemisTheme.TextoDicaHex + @"'
                    BorderThickness='1.5'
                    VerticalAlignment='Center'>
              <Path x:Name='check'
                    Data='M 2 6 L 6.5 10.5 L 13 3.5'
                    Stroke='White' StrokeThickness='2'
                    StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                    StrokeLineJoin='Round'
                    Visibility='Collapsed'
                    HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Border>
            <ContentPresenter Margin='10,0,0,0' VerticalAlignment='Center'
                              RecognizesAccessKey='True'/>
          </StackPanel>
          <ControlTemplate.Triggers>
            <Trigger Property='IsChecked' Value='True'>
              <Setter TargetName='box' Property='Background' Value='#1464BE'/>
              <Setter TargetName='box' Property='BorderBrush' Value='#1464BE'/>
              <Setter TargetName='check' Property='Visibility' Value='Visible'/>
            </Trigger>
            <Trigger Property='IsMouseOver' Value='True'>
              <Setter TargetName='box' Property='BorderBrush' Value='#1464BE'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>";
                // Parsed at run time. Any failure falls into the empty catch below, and the
                // checkboxes then keep their default template.
                using (var sr = new StringReader(cbStyleXaml))
                using (var rdr = XmlReader.Create(sr))
                {
                    var rdCb = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(rdr);
                    // Merged into the popup card's own resources, so only the checkboxes inside
                    // this popup pick up the implicit style.
                    popInner.Resources.MergedDictionaries.Add(rdCb);
                }
            }
            catch { /* sem style: pega o padrao do Window */ }

            // StaysOpen false closes the popup when the user clicks outside it, and the button
            // click below toggles it.
            pop.Child = popBorder;

            // Toggles instead of only opening, so a second click on the button closes the popup.
            btn.Click += (s, e) => { pop.IsOpen = !pop.IsOpen; };

            // The shared fields point at the controls of this one section. _PopularStkFluxo,
            // _TiposSelecionadosFluxo and _AtualizarResumoFluxo depend on them.
            _btnTipoFluxo       = btn;
            _tbResumoFluxo      = tb;
            _popTipoFluxo       = pop;
            _stkCheckBoxesFluxo = popStk;

            return btn;
        }

        // Constroi CheckBoxes visuais para a familia selecionada
        private void _PopularStkFluxo(string nomeFamilia, List<string> tiposMarcadosIniciais)
        {
            // Called with tiposMarcadosIniciais when loading the cfg, and with null when the user
            // changes the family, in which case every box starts unchecked.
            if (_stkCheckBoxesFluxo == null) return;
            _stkCheckBoxesFluxo.Children.Clear();
            // No family leaves the popup empty, and the summary then shows "(nenhum)".
            if (string.IsNullOrEmpty(nomeFamilia) || nomeFamilia == "(nenhuma)")
            {
                _AtualizarResumoFluxo();
                return;
            }

            // Exact name match, as in the other type lookups.
            var fam = _familias?.FirstOrDefault(f => f.Nome == nomeFamilia);
            if (fam?.Tipos == null) { _AtualizarResumoFluxo(); return; }

            // A null list is treated as empty, so no type starts checked.
            var marcadosSet = tiposMarcadosIniciais ?? new List<string>();

            // One row per type, in the family's Tipos order. _PrimeiroCheckBoxFluxo and the
            // preview rely on that order.
            foreach (var tipoNome in fam.Tipos)
            {
                // Linha inteira clicavel.
                var rowBorder = new Border
                {
                    Background      = Brushes.Transparent,
                    CornerRadius    = new CornerRadius(5),
                    Padding         = new Thickness(8, 6, 8, 6),
                    Cursor          = Cursors.Hand,
                    Margin          = new Thickness(0, 1, 0, 1),
                };
                // IsChecked is set in the initializer, before the Checked and Unchecked handlers
                // are attached, so restoring saved marks does not trigger a save. Saved names
                // match case-insensitively.
                var cb = new CheckBox
                {
                    Content           = tipoNome,
                    Tag               = tipoNome,
                    IsChecked         = marcadosSet.Any(m => string.Equals(m, tipoNome, StringComparison.OrdinalIgnoreCase)),
                    Foreground        = ArtemisTheme.TextoCorpoBrush,
                    FontSize          = 12,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                // Both events go to the same method, which saves and previews on every change made
                // outside loading.
                cb.Checked   += (s, e) => _OnCheckTipoFluxo();
                cb.Unchecked += (s, e) => _OnCheckTipoFluxo();
                rowBorder.Child = cb;

                rowBorder.MouseEnter += (s, e) => rowBorder.Background = ArtemisTheme.InputFundoBrush;
                rowBorder.MouseLeave += (s, e) => rowBorder.Background = Brushes.Transparent;
                // Clicks on the row's padding toggle the checkbox. Clicks that land on the
                // checkbox itself are left to the checkbox.
                rowBorder.PreviewMouseLeftButtonDown += (s, e) =>
                {
                    // Evita double-toggle quando o click ja caiu na caixinha.
                    if (e.OriginalSource is CheckBox) return;
                    // A null IsChecked counts as false, so the row click always produces a
                    // definite checked or unchecked state.
                    cb.IsChecked = !cb.IsChecked.GetValueOrDefault();
                    // Marks the event handled, so the click is not processed a second time.
                    e.Handled = true;
                };

                // Each row is a Border around a CheckBox. The readers below unwrap that layout.
                _stkCheckBoxesFluxo.Children.Add(rowBorder);
            }

            // Also reached after all rows are built, so the summary matches the restored marks.
            _AtualizarResumoFluxo();
        }

        // Disparada ao marcar/desmarcar qualquer checkbox de fluxo.
        // Atualiza resumo, salva cfg, redesenha preview.
        private void _OnCheckTipoFluxo()
        {
            // Loading and the management refreshes leave the work to their own code paths, to
            // avoid saving in the middle of a rebuild.
            if (_carregando) return;
            _AtualizarResumoFluxo();
            // Section 0 is hard-coded because it is the only multi-select section.
            _SalvarSecao(0);
            _AtualizarPreview(0);
        }

        // Coleta tipos marcados (CheckBox.IsChecked == true do Border de
        // cada linha do stkCheckBoxesFluxo).
        private List<string> _TiposSelecionadosFluxo()
        {
            // An empty list is returned when the popup was never built or holds no rows.
            var sel = new List<string>();
            if (_stkCheckBoxesFluxo == null) return sel;
            foreach (var child in _stkCheckBoxesFluxo.Children)
            {
                // Accepts a row wrapped in a Border and also a bare CheckBox child.
                var cb = (child as Border)?.Child as CheckBox ?? child as CheckBox;
                // The type name comes from Tag, not from Content. Boxes whose Tag is an empty or
                // non-string value are skipped.
                if (cb != null && cb.IsChecked == true && cb.Tag is string t && !string.IsNullOrEmpty(t))
                    sel.Add(t);
            }
            return sel;
        }

        /// <summary>
        /// Returns the first checkbox in row order, which is the family's first type, or null when
        /// the list is empty.
        /// </summary>
        private CheckBox _PrimeiroCheckBoxFluxo()
        {
            if (_stkCheckBoxesFluxo == null) return null;
            foreach (var child in _stkCheckBoxesFluxo.Children)
            {
                var cb = (child as Border)?.Child as CheckBox ?? child as CheckBox;
                if (cb != null) return cb;
            }
            return null;
        }

        // Atualiza texto do botao quadrado (resumo compacto da selecao)
        private void _AtualizarResumoFluxo()
        {
            // Nothing to update if the multi-select button was never built.
            if (_tbResumoFluxo == null) return;
            var sel = _TiposSelecionadosFluxo();
            // Examples: no marks show "(nenhum)", a single mark shows its type name, and three
            // marks show "3 tipos selecionados".
            _tbResumoFluxo.Text = sel.Count == 0     ? "(nenhum)"
                                : sel.Count == 1     ? sel[0]
                                : $"{sel.Count} tipos selecionados";
        }

        // ═════════════════════════════════════════════════════════════════
        // Construcao do painel de condicoes por criterio
        // (apenas para a seccao de Anotacao de Viewer, idx == IDX_VIEWER).
        // ═════════════════════════════════════════════════════════════════

        private UIElement _BuildPainelCondicoesViewer()
        {
            // Panel placed under the viewer card's buttons. It holds a separator, a header with
            // the add button and the criterion card list.
            var painel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 12, 0, 0),
            };

            // Separador
            painel.Children.Add(new Border
            {
                Height = 1,
                Background = ArtemisTheme.BordaBrush,
                Margin = new Thickness(0, 0, 0, 10),
            });

            // Cabecalho: titulo + botao Adicionar Criterio
            var hdr = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Header columns: a star column for the title and hint, and an auto column for the add
            // button.
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var txtTit = new StackPanel();
            txtTit.Children.Add(new TextBlock
            {
                Text = "Condicoes por criterio",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            txtTit.Children.Add(new TextBlock
            {
                Text = "Selecione tag diferente conforme disciplina, tipo de vista, etc.",
                FontSize = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(txtTit, 0);
            hdr.Children.Add(txtTit);

            // Botao Adicionar Criterio
            var btnAdd = new Button
            {
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Outlined inner border. The hover handlers below fill and clear its background.
            var btnAddInner = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderBrush = ArtemisTheme.BotaoPrimarioBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6),
                Background = Brushes.Transparent,
            };
            var btnAddSp = new StackPanel { Orientation = Orientation.Horizontal };
            btnAddSp.Children.Add(new TextBlock
            {
                Text = "+", FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.BotaoPrimarioBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
            });
            btnAddSp.Children.Add(new TextBlock
            {
                Text = "Adicionar criterio", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.BotaoPrimarioBrush,
                VerticalAlignment = VerticalAlignment.Center,
            });
            btnAddInner.Child = btnAddSp;
            btnAdd.Content = btnAddInner;
            btnAdd.MouseEnter += (s, e) => btnAddInner.Background = ArtemisTheme.InputFundoBrush;
            btnAdd.MouseLeave += (s, e) => btnAddInner.Background = Brushes.Transparent;
            // A criterion is added only when the dialog returns one, that is, when the user saved
            // it.
            btnAdd.Click += (s, e) =>
            {
                // A null argument opens the dialog in create mode with an empty CondicaoViewer.
                var novaCond = _AbrirDialogCondicaoViewer(null);
                if (novaCond != null)
                {
                    // Order of steps: append to the in-memory list, rewrite the viewer_condicao
                    // lines in the cfg file, then rebuild the cards from the list.
                    _condicoesViewer.Add(novaCond);
                    _SalvarCondicoesViewer();
                    _RefreshCondicoesViewer();
                }
            };

            Grid.SetColumn(btnAdd, 1);
            hdr.Children.Add(btnAdd);
            painel.Children.Add(hdr);

            // Container de cards de criterios
            _stackCondicoesViewer = new StackPanel { Orientation = Orientation.Vertical };
            // The container field is set before the first refresh, because _RefreshCondicoesViewer
            // returns early while it is null.
            painel.Children.Add(_stackCondicoesViewer);

            // The first draw uses the criteria loaded in the constructor.
            _RefreshCondicoesViewer();

            return painel;
        }

        private void _RefreshCondicoesViewer()
        {
            // Rebuilds every card from _condicoesViewer. It runs after each add, edit or delete.
            if (_stackCondicoesViewer == null) return;
            _stackCondicoesViewer.Children.Clear();

            // An empty list shows a hint text instead of cards.
            if (_condicoesViewer.Count == 0)
            {
                _stackCondicoesViewer.Children.Add(new TextBlock
                {
                    Text = "Nenhum criterio cadastrado. Clique em \"Adicionar criterio\" para criar regras de selecao automatica de tag por vista.",
                    FontSize = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 4, 4, 4),
                });
                return;
            }

            // Iterates over a snapshot copy of the list, while the buttons of each card capture
            // their own CondicaoViewer for later edits or removal.
            foreach (var cond in _condicoesViewer.ToList())
                _stackCondicoesViewer.Children.Add(_CriarCardCondicaoViewer(cond));
        }

        private UIElement _CriarCardCondicaoViewer(CondicaoViewer cond)
        {
            // The highlight brush and several pill colours below depend on whether the dark theme
            // is active.
            bool esc = ArtemisTheme.IsEscuro;
            var brAzul         = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(esc ? "#6FB3FF" : "#1E50A0"));
            // Background shared by every pill at rest. The mouse-leave handlers restore it.
            var pillBgRest     = ArtemisTheme.InputFundoBrush;
            var card = new Border
            {
                Margin = new Thickness(0, 3, 0, 3),
                Padding = new Thickness(10, 8, 10, 8),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            };

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Info
            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(cond.Nome) ? "(sem nome)" : cond.Nome,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
            });
            // Example: family "X" with type "Y" displays "Tag: X — Y". An empty family displays
            // "(nao definida)", and an empty type adds nothing.
            string tagInfo = "Tag: " + (string.IsNullOrEmpty(cond.TagFamiliaNome) ? "(nao definida)" : cond.TagFamiliaNome);
            if (!string.IsNullOrEmpty(cond.TagTipoNome)) tagInfo += " — " + cond.TagTipoNome;
            info.Children.Add(new TextBlock
            {
                Text = tagInfo,
                FontSize = 10,
                Foreground = brAzul,
                Margin = new Thickness(0, 2, 0, 0),
            });
            // Example: two rules with OperadorLogico "E" show "2 regra(s) — E". The dialog always
            // saves "E", because the real logic lives in each rule's connector.
            string qRegras = cond.Regras.Count == 0 ? "Sem regras"
                : cond.Regras.Count + " regra(s) — " + cond.OperadorLogico;
            info.Children.Add(new TextBlock
            {
                Text = qRegras,
                FontSize = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(info, 0);
            g.Children.Add(info);

            // Action buttons (Icone MDL2 + pilula)
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };

            // Local factory for the outlined pill buttons. It takes the icon glyph, the label and
            // four brushes (rest border, text, hover fill, hover border), and returns the button
            // and its inner border.
            Func<string, string, SolidColorBrush, SolidColorBrush, SolidColorBrush, SolidColorBrush, (Button, Border)> crPillAction =
            (glyph, label, border, fg, hovBg, hovBd) =>
            {
                var pbtn = new Button
                {
                    Padding         = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background      = Brushes.Transparent,
                    Cursor          = Cursors.Hand,
                    Margin          = new Thickness(0, 0, 6, 0),
                };
                var pill = new Border
                {
                    CornerRadius    = new CornerRadius(6),
                    BorderBrush     = border,
                    BorderThickness = new Thickness(1),
                    Background      = pillBgRest,
                    Padding         = new Thickness(10, 5, 10, 5),
                };
                var pillSp = new StackPanel { Orientation = Orientation.Horizontal };
                pillSp.Children.Add(new TextBlock
                {
                    Text              = glyph,
                    FontFamily        = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize          = 11,
                    Foreground        = fg,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin            = new Thickness(0, 0, 5, 0),
                });
                pillSp.Children.Add(new TextBlock
                {
                    Text              = label,
                    FontSize          = 10,
                    FontWeight        = FontWeights.SemiBold,
                    Foreground        = fg,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                pill.Child  = pillSp;
                pbtn.Content = pill;
                // Hover swaps the fill and the border. Leaving restores the shared rest fill and
                // the rest border passed in.
                pbtn.MouseEnter += (s, e) =>
                {
                    pill.Background  = hovBg;
                    pill.BorderBrush = hovBd;
                };
                pbtn.MouseLeave += (s, e) =>
                {
                    pill.Background  = pillBgRest;
                    pill.BorderBrush = border;
                };
                return (pbtn, pill);
            };

            // Theme-dependent border and hover brushes for the edit pill.
            var brBorderSub = esc
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 85, 142))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219));
            var brBlueHover = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 100, 190));
            var brSubHover  = esc
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 46, 85))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 244, 255));

            // Theme-dependent brushes for the delete pill. Its text and hover text use the same
            // colour.
            var brRedBorder  = esc
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 42, 42))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));
            var brRedText    = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));
            var brRedHoverBg = esc
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 31, 31))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 226, 226));
            var brRedHoverFg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));

            // The inner borders returned by the factory are discarded, because the hover handlers
            // already hold them.
            var (btnEdit, _) = crPillAction("\uE70F", "Editar", brBorderSub, brBlueHover, brSubHover, brBlueHover);
            var (btnDel,  _) = crPillAction("\uE74D", "Excluir", brRedBorder,  brRedText,   brRedHoverBg, brRedHoverFg);
            // The last pill drops the factory's right margin, so the row ends flush.
            btnDel.Margin = new Thickness(0);

            actions.Children.Add(btnEdit);
            actions.Children.Add(btnDel);

            Grid.SetColumn(actions, 1);
            g.Children.Add(actions);

            card.Child = g;

            // Edits work on a copy returned by the dialog. Cancelling yields null and leaves the
            // stored criterion untouched.
            btnEdit.Click += (s, e) =>
            {
                var editada = _AbrirDialogCondicaoViewer(cond);
                if (editada != null)
                {
                    // Looks the criterion up by reference. If it is no longer in the list, the
                    // edited copy is dropped while the list is still saved and redrawn.
                    int idx = _condicoesViewer.IndexOf(cond);
                    if (idx >= 0) _condicoesViewer[idx] = editada;
                    _SalvarCondicoesViewer();
                    _RefreshCondicoesViewer();
                }
            };
            // Removes the criterion by reference, with no confirmation, and persists the change
            // immediately.
            btnDel.Click += (s, e) =>
            {
                _condicoesViewer.Remove(cond);
                _SalvarCondicoesViewer();
                _RefreshCondicoesViewer();
            };

            return card;
        }

        // ─── Parametros e Operadores disponiveis para o builder ──────
        private static readonly string[] DISCIPLINAS_VIEWER = new[] { "Esgoto", "Pluvial", "Hidraulica", "Ventilacao", "Gas", "Drenagem" };
        /// <summary>
        /// Fixed values offered in the value combo for the "Tipo de Vista" pseudo-parameter; the
        /// list above plays the same role for "Disciplina".
        /// </summary>
        private static readonly string[] TIPOS_VISTA_VIEWER = new[] { "Planta Baixa", "Corte", "Elevacao", "Vista 3D", "Detalhe", "Legenda" };

        /// <summary>
        /// Builds the parameter names offered in the rule builder: the two pseudo-parameters first,
        /// then the distinct parameter names found on project views.
        /// </summary>
        private List<string> _ListarParametrosViewer()
        {
            // These two entries are always present and always come first, even when the view scan
            // fails.
            var listaFixa = new List<string> { "Disciplina", "Tipo de Vista" };
            try
            {
                // Samples at most 30 non-template views, so parameters that appear only on other
                // views are not listed.
                var vistas = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .Take(30)
                    .ToList();

                // The case-insensitive set starts with the two pseudo-names, so a view parameter
                // with the same name is not added twice.
                var chavesRevit = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Disciplina", "Tipo de Vista" };
                foreach (var v in vistas)
                {
                    foreach (Parameter p in v.Parameters)
                    {
                        if (p?.Definition == null) continue;
                        string nome = p.Definition.Name;
                        if (string.IsNullOrWhiteSpace(nome)) continue;
                        // HashSet.Add returns true only for a new name, so the list keeps the
                        // order of first appearance without duplicates.
                        if (chavesRevit.Add(nome)) listaFixa.Add(nome);
                    }
                }
            }
            catch { }
            // If reading a view throws, the names gathered until then are still returned.
            return listaFixa;
        }

        /// <summary>
        /// Supplies the suggestions of a rule's value combo. The pseudo-parameters use the fixed
        /// lists; any other name is looked up on project views.
        /// </summary>
        private List<string> _ObterValoresParametroViewer(string nomeParametro)
        {
            if (nomeParametro == "Disciplina")
                return DISCIPLINAS_VIEWER.ToList();
            if (nomeParametro == "Tipo de Vista")
                return TIPOS_VISTA_VIEWER.ToList();

            // Case-insensitive set: values that differ only in case appear once.
            var valoresUnicos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Scans at most 300 non-template views, a larger sample than the parameter list
                // uses.
                var vistas = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .Take(300)
                    .ToList();

                foreach (var v in vistas)
                {
                    foreach (Parameter p in v.Parameters)
                    {
                        // Matches the parameter name exactly, so a name offered by
                        // _ListarParametrosViewer must be spelled the same here.
                        if (p?.Definition?.Name != nomeParametro) continue;
                        // String values are read as they are, integers as their number text and
                        // doubles through AsValueString. Any other storage type gives null and is
                        // skipped.
                        string val = p.StorageType == StorageType.String  ? p.AsString()
                                   : p.StorageType == StorageType.Integer ? p.AsInteger().ToString()
                                   : p.StorageType == StorageType.Double  ? p.AsValueString()
                                   : null;
                        if (!string.IsNullOrEmpty(val)) valoresUnicos.Add(val);
                    }
                }
            }
            catch { }
            // Sorted with the default string comparer. Errors inside the scan return the values
            // gathered before them.
            return valoresUnicos.OrderBy(v => v).ToList();
        }

        /// <summary>
        /// Used by the family combo inside the criterion dialog. It restricts imports to symbols
        /// whose category type is Annotation.
        /// </summary>
        private string _ImportarFamiliaDaCondicao(Window dono)
        {
            // Uses the dialog as owner when given, otherwise the page window. _familias may be
            // replaced through ref.
            return BotaoImportarFamilia.Importar(
                _doc, dono ?? _window, ref _familias,
                sym => sym != null
                    && sym.Category != null
                    && sym.Category.CategoryType == CategoryType.Annotation,
                "uma família de anotação");
        }

        /// <summary>
        /// Opens the modal criterion editor. It returns the edited or new CondicaoViewer when the
        /// user saves, and null on cancel or close.
        /// </summary>
        private CondicaoViewer _AbrirDialogCondicaoViewer(CondicaoViewer existente)
        {
            // Edit mode works on a deep copy, including a fresh RegraViewer for each rule, so
            // edits never touch the stored criterion until the caller replaces it.
            bool isEdit = existente != null;
            var cond = isEdit ? new CondicaoViewer
            {
                Nome = existente.Nome,
                TagFamiliaNome = existente.TagFamiliaNome,
                TagTipoNome = existente.TagTipoNome,
                OperadorLogico = existente.OperadorLogico,
                Regras = existente.Regras.Select(r => new RegraViewer { Parametro = r.Parametro, Operador = r.Operador, Valor = r.Valor, Conector = r.Conector }).ToList()
            } : new CondicaoViewer();

            // Apenas familias da categoria Annotation podem ser TAG.
            // Cada item eh o nome da familia.
            var tags = (_familias ?? new List<FamiliaInfo>())
                .Where(f => f.PrimeiroSimboloId != null)
                .Where(f =>
                {
                    // A symbol that fails to load is excluded instead of aborting the whole list.
                    try
                    {
                        var sym = _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol;
                        return sym?.Category != null && sym.Category.CategoryType == CategoryType.Annotation;
                    }
                    catch { return false; }
                })
                .Select(f => f.Nome)
                .OrderBy(n => n)
                .ToList();

            // Borderless, transparent, fixed-size window owned by the page window, so it centres
            // on it and stays above it.
            var win = new Window
            {
                Title = isEdit ? "Editar Criterio" : "Criar Criterio",
                Width = 900, Height = 684,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.Transparent, AllowsTransparency = true, WindowStyle = WindowStyle.None,
                FontFamily = new FontFamily("Segoe UI"),
                Owner = _window
            };

            // Brushes are converted from the theme hex strings once and reused by every control in
            // the dialog.
            var brCard   = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.FundoCardHex);
            var brTitulo = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoTituloHex);
            var brTexto  = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoCorpoHex);
            var brDim    = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoDicaHex);
            var brBorder = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.BordaHex);
            var brInput  = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.InputFundoHex);
            var brBlue   = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.BotaoPrimarioHex);
            var brAccent = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.AccentSecundarioHex);
            // WindowChrome makes the top 42px act as a caption, so the borderless window can be
            // dragged. Failures are ignored and the window simply has no drag area.
            try
            {
                var chrome = new System.Windows.Shell.WindowChrome
                {
                    CaptionHeight = 42, CornerRadius = new CornerRadius(0),
                    GlassFrameThickness = new Thickness(0), ResizeBorderThickness = new Thickness(0),
                    UseAeroCaptionButtons = false
                };
                System.Windows.Shell.WindowChrome.SetWindowChrome(win, chrome);
            }
            catch { }

            // Styles used by the dialog's text boxes, combos and buttons. A parse failure is
            // swallowed and the controls keep the inline settings given below.
            try
            {
                var stylesXaml = @"<ResourceDictionary
    xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">

  <Style TargetType=""{x:Type Button}"">
    <Setter Property=""OverridesDefaultStyle"" Value=""True""/>
    <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
    <Setter Property=""Background"" Value=""Transparent""/>
    <Setter Property=""BorderThickness"" Value=""0""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type Button}"">
          <ContentPresenter HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}""
                            VerticalAlignment=""{TemplateBinding VerticalContentAlignment}""/>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <Style x:Key=""RTextBox"" TargetType=""{x:Type TextBox}"">
    <Setter Property=""BorderBrush"" Value=""#D1D5DB""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""Background"" Value=""White""/>
    <Setter Property=""Foreground"" Value=""#1F2937""/>
    <Setter Property=""FontSize"" Value=""12""/>
    <Setter Property=""Padding"" Value=""12,0,12,0""/>
    <Setter Property=""Height"" Value=""36""/>
    <Setter Property=""VerticalContentAlignment"" Value=""Center""/>
    <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type TextBox}"">
          <Border x:Name=""Bd"" CornerRadius=""8""
                  Background=""{TemplateBinding Background}""
                  BorderBrush=""{TemplateBinding BorderBrush}""
                  BorderThickness=""{TemplateBinding BorderThickness}"">
            <ScrollViewer x:Name=""PART_ContentHost"" Focusable=""False""
                          HorizontalScrollBarVisibility=""Hidden""
                          VerticalScrollBarVisibility=""Hidden""
                          Padding=""{TemplateBinding Padding}""
                          VerticalAlignment=""Center""/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#9CA3AF""/>
            </Trigger>
            <Trigger Property=""IsFocused"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#1464BE""/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <ControlTemplate x:Key=""RcbToggle"" TargetType=""{x:Type ToggleButton}"">
    <Border x:Name=""Bd""
            Background=""{TemplateBinding Background}""
            BorderBrush=""{TemplateBinding BorderBrush}""
            BorderThickness=""{TemplateBinding BorderThickness}""
            CornerRadius=""8"">
      <Grid>
        <Grid.ColumnDefinitions>
          <ColumnDefinition Width=""*""/>
          <ColumnDefinition Width=""28""/>
        </Grid.ColumnDefinitions>
        <Path Grid.Column=""1"" Fill=""#6B7280""
              HorizontalAlignment=""Center"" VerticalAlignment=""Center""
              Data=""M 0 0 L 4 4 L 8 0 Z""/>
      </Grid>
    </Border>
    <ControlTemplate.Triggers>
      <Trigger Property=""IsMouseOver"" Value=""True"">
        <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#9CA3AF""/>
      </Trigger>
    </ControlTemplate.Triggers>
  </ControlTemplate>

  <Style x:Key=""RcbItem"" TargetType=""{x:Type ComboBoxItem}"">
    <Setter Property=""FontSize"" Value=""12""/>
    <Setter Property=""Foreground"" Value=""#1F2937""/>
    <Setter Property=""Padding"" Value=""12,8,12,8""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBoxItem}"">
          <Border x:Name=""Bd"" Background=""{TemplateBinding Background}""
                  Padding=""{TemplateBinding Padding}""
                  CornerRadius=""5"" Margin=""2,1,2,1"">
            <ContentPresenter VerticalAlignment=""Center""/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsHighlighted"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""Background"" Value=""#EEF4FF""/>
            </Trigger>
            <Trigger Property=""IsSelected"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""Background"" Value=""#DBEAFE""/>
              <Setter Property=""Foreground"" Value=""#1464BE""/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <Style x:Key=""RComboBox"" TargetType=""{x:Type ComboBox}"">
    <Setter Property=""BorderBrush"" Value=""#D1D5DB""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""Background"" Value=""White""/>
    <Setter Property=""Foreground"" Value=""#1F2937""/>
    <Setter Property=""FontSize"" Value=""12""/>
    <Setter Property=""Padding"" Value=""12,0,12,0""/>
    <Setter Property=""Height"" Value=""36""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""ItemContainerStyle"" Value=""{StaticResource RcbItem}""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBox}"">
          <Grid>
            <ToggleButton Focusable=""False""
                          IsChecked=""{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}""
                          ClickMode=""Press""
                          Background=""{TemplateBinding Background}""
                          BorderBrush=""{TemplateBinding BorderBrush}""
                          BorderThickness=""{TemplateBinding BorderThickness}""
                          Template=""{StaticResource RcbToggle}""/>
            <ContentPresenter IsHitTestVisible=""False""
                              Content=""{TemplateBinding SelectionBoxItem}""
                              ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                              Margin=""{TemplateBinding Padding}""
                              VerticalAlignment=""Center""
                              HorizontalAlignment=""Left""
                              TextBlock.Foreground=""{TemplateBinding Foreground}""
                              TextBlock.FontSize=""{TemplateBinding FontSize}""/>
            <Popup Placement=""Bottom"" IsOpen=""{TemplateBinding IsDropDownOpen}""
                   AllowsTransparency=""True"" Focusable=""False"" PopupAnimation=""Fade"">
              <Grid SnapsToDevicePixels=""True""
                    MinWidth=""{TemplateBinding ActualWidth}""
                    MaxHeight=""{TemplateBinding MaxDropDownHeight}""
                    Margin=""0,4,0,0"">
                <Border Background=""White"" BorderThickness=""1""
                        BorderBrush=""#D1D5DB"" CornerRadius=""8""/>
                <ScrollViewer Margin=""4"" SnapsToDevicePixels=""True"">
                  <StackPanel IsItemsHost=""True"" KeyboardNavigation.DirectionalNavigation=""Contained""/>
                </ScrollViewer>
              </Grid>
            </Popup>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>";
                // AplicarTema receives the XAML string before parsing, the same treatment the
                // page's own pill styles get.
                using (var sr = new StringReader(ArtemisStyles.AplicarTema(stylesXaml)))
                using (var rdr = XmlReader.Create(sr))
                {
                    var rd = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(rdr);
                    win.Resources.MergedDictionaries.Add(rd);
                }
            }
            catch { }

            // Both lookups yield null when the dictionary failed to load. Every use checks for
            // null before assigning a style.
            var styleTB = win.Resources["RTextBox"]  as Style;
            var styleCB = win.Resources["RComboBox"] as Style;

            // Row 4, the rule list, is the only star row. The other rows size to their content.
            var outerGrid = new Grid();
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // 0: Header
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // 1: Separator
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // 2: Campos
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // 3: Header regras
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 4: Regras list
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // 5: Dica do conector
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // 6: Preview
            outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });      // 7: Botoes

            // The margin around the card leaves room for the drop shadow inside the transparent
            // window.
            var pageShadow = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = brCard,
                Margin = new Thickness(12),
                Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 0, Opacity = .28, Color = Colors.Black },
                SnapsToDevicePixels = true,
                Child = outerGrid
            };
            win.Content = pageShadow;

            // ═══════════════════════════════════════════════════════════════
            //  [0] HEADER — titulo + minimizar/fechar
            // ═══════════════════════════════════════════════════════════════
            var hdrRow = new Grid();
            hdrRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hdrRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The left margin of 24 matches the horizontal margin of the sections below, so their
            // text lines up.
            var hdrGrid = new Grid { Margin = new Thickness(24, 20, 0, 16) };
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hdrGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Icone (fundo)
            var hIconBorder = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
                Background = brInput,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = "\uE71C", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 18, Foreground = brBlue,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(hIconBorder, 0);
            hdrGrid.Children.Add(hIconBorder);

            // Textos (titulo + subtitulo)
            var hTxtSp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            hTxtSp.Children.Add(new TextBlock
            {
                Text = isEdit ? "Editar Criterio" : "Criar Criterio",
                FontSize = 18, FontWeight = FontWeights.Bold,
                Foreground = brTitulo
            });
            hTxtSp.Children.Add(new TextBlock
            {
                Text = "Defina regras (disciplina + tipo de vista) para aplicar uma anotação automaticamente no viewer.",
                FontSize = 12, Foreground = brDim, Margin = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(hTxtSp, 1);
            hdrGrid.Children.Add(hTxtSp);

            Grid.SetColumn(hdrGrid, 0);
            hdrRow.Children.Add(hdrGrid);
            // Botões de janela (Minimizar / Fechar) — última coluna
            var hWinBtns = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // Local factory for the caption buttons. Each button gets a template whose border
            // changes background on hover; the glyph changes colour on hover.
            Func<string, SolidColorBrush, SolidColorBrush, CornerRadius, Button> crearBtnJanela = (glyph, hovBg, hovFg, cr) =>
            {
                var b = new Button
                {
                    Width = 44, Height = 36, Padding = new Thickness(0),
                    BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment   = VerticalAlignment.Stretch
                };
                // Without this, clicks inside the caption area would be taken as drags and the
                // button would never receive them.
                System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(b, true);
                // The template is built in code with a named border, so the IsMouseOver trigger
                // can target "Bd" by name.
                var tplB = new ControlTemplate(typeof(Button));
                var bdF = new FrameworkElementFactory(typeof(Border), "Bd");
                bdF.SetValue(Border.CornerRadiusProperty, cr);
                bdF.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                var cpBtn = new FrameworkElementFactory(typeof(ContentPresenter));
                cpBtn.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                cpBtn.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
                bdF.AppendChild(cpBtn);
                tplB.VisualTree = bdF;
                var trg = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
                trg.Setters.Add(new Setter(Border.BackgroundProperty, hovBg, "Bd"));
                tplB.Triggers.Add(trg);
                b.Template = tplB;
                var tb = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Foreground = brDim, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                b.Content = tb;
                b.MouseEnter += (s, e) => tb.Foreground = hovFg;
                b.MouseLeave += (s, e) => tb.Foreground = brDim;
                return b;
            };
            var hbMin   = crearBtnJanela("\uE921", brInput, brTitulo, new CornerRadius(0));
            // The close button rounds only its top-right corner, which matches the dialog card's
            // 12px radius.
            var hbClose = crearBtnJanela("\uE8BB", new SolidColorBrush(System.Windows.Media.Color.FromRgb(232,17,35)), Brushes.White, new CornerRadius(0,12,0,0));
            hbMin.Click   += (s, e) => { win.WindowState = WindowState.Minimized; };
            // Closing through the caption counts as a cancel, so ShowDialog does not return true
            // and the method returns null.
            hbClose.Click += (s, e) => { win.DialogResult = false; win.Close(); };
            hWinBtns.Children.Add(hbMin);
            hWinBtns.Children.Add(hbClose);
            Grid.SetColumn(hWinBtns, 1);
            hdrRow.Children.Add(hWinBtns);

            Grid.SetRow(hdrRow, 0);
            outerGrid.Children.Add(hdrRow);

            // ═══════════════════════════════════════════════════════════════
            //  [1] SEPARATOR
            // ═══════════════════════════════════════════════════════════════
            var sepBorder = new Border { Height = 1, Background = brBorder };
            Grid.SetRow(sepBorder, 1);
            outerGrid.Children.Add(sepBorder);

            // ═══════════════════════════════════════════════════════════════
            //  [2] CAMPOS — Nome critério + Anotacao (TAG) + Imagem preview
            // ═══════════════════════════════════════════════════════════════
            var camposGrid = new Grid { Margin = new Thickness(24, 16, 24, 12) };
            // Columns: name, 16px gap, annotation family and type, 16px gap, and a fixed 140px
            // preview that matches the preview frame width.
            camposGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            camposGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            camposGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            camposGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            camposGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });

            // Coluna 0 — Nome do critério
            var lblNome = new StackPanel();
            lblNome.Children.Add(new TextBlock { Text = "Nome do criterio",
                FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brTitulo,
                Margin = new Thickness(0, 0, 0, 6) });
            // Pre-filled with the criterion's name. An empty name is rejected when saving.
            var txtNome = new TextBox {
                FontSize = 12, Padding = new Thickness(12, 0, 12, 0), Text = cond.Nome,
                BorderBrush = brBorder, BorderThickness = new Thickness(1),
                Height = 36, VerticalContentAlignment = VerticalAlignment.Center
            };
            if (styleTB != null) txtNome.Style = styleTB;
            lblNome.Children.Add(txtNome);
            Grid.SetColumn(lblNome, 0);
            camposGrid.Children.Add(lblNome);

            // Coluna 2 — Anotacao (TAG)
            var lblTag = new StackPanel();
            lblTag.Children.Add(new TextBlock { Text = "Família da anotação",
                FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brTitulo,
                Margin = new Thickness(0, 0, 0, 6) });
            // Family combo of the criterion, limited to the annotation families gathered in tags.
            var cmbTag = new ComboBox { FontSize = 12, Height = 36 };
            if (styleCB != null) cmbTag.Style = styleCB;
            foreach (var t in tags) cmbTag.Items.Add(t);
            // IndexOf is case-sensitive. A saved family that is no longer loaded gives -1 and
            // leaves the combo without a selection.
            int idxTagInit = tags.IndexOf(cond.TagFamiliaNome ?? "");
            // Set before the SelectionChanged handler is attached, so restoring the family does
            // not reset the saved type.
            if (idxTagInit >= 0) cmbTag.SelectedIndex = idxTagInit;
            // Combo com opcao de importar uma familia de anotacao.
            lblTag.Children.Add(BotaoImportarFamilia.ComboComImportar(
                cmbTag, _doc, () => _ImportarFamiliaDaCondicao(win)));

            // segundo combo: tipo especifico da TAG selecionada (opcional)
            lblTag.Children.Add(new TextBlock { Text = "Tipo a ser aplicado",
                FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brTitulo,
                Margin = new Thickness(0, 10, 0, 6) });
            // Type combo of the criterion. Index 0 always means "any type".
            var cmbTagTipo = new ComboBox { FontSize = 12, Height = 36 };
            if (styleCB != null) cmbTagTipo.Style = styleCB;
            lblTag.Children.Add(cmbTagTipo);
            // Apos reimportar a familia do dialog, mantem o tipo atual.
            BotaoImportarFamilia.ManterTipoAoReimportar(cmbTag, cmbTagTipo);

            // Refills the type combo from the project's Family element with the selected name. It
            // selects tipoInicial when it matches exactly, otherwise "-- Qualquer --".
            Action<string> popularTipos = (tipoInicial) =>
            {
                cmbTagTipo.Items.Clear();
                // Stored as an empty TagTipoNome when saving, so "-- Qualquer --" never reaches
                // the cfg file.
                cmbTagTipo.Items.Add("-- Qualquer --");
                string famNome = cmbTag.SelectedItem?.ToString() ?? "";
                if (!string.IsNullOrEmpty(famNome))
                {
                    try
                    {
                        // Looks the family up in the document by exact name, not through
                        // _familias, so it reflects families imported from inside the dialog as
                        // well.
                        var fam = new FilteredElementCollector(_doc).OfClass(typeof(Family))
                            .Cast<Family>().FirstOrDefault(f => f.Name == famNome);
                        if (fam != null)
                        {
                            foreach (var symId in fam.GetFamilySymbolIds())
                            {
                                var sym = _doc.GetElement(symId) as FamilySymbol;
                                // Items use the symbol's Name, while the dialog preview matches
                                // types through SYMBOL_NAME_PARAM.
                                if (sym != null) cmbTagTipo.Items.Add(sym.Name);
                            }
                        }
                    }
                    catch { }
                }
                int idxTipo = -1;
                if (!string.IsNullOrEmpty(tipoInicial))
                {
                    for (int i = 0; i < cmbTagTipo.Items.Count; i++)
                    {
                        if (string.Equals(cmbTagTipo.Items[i]?.ToString(), tipoInicial, StringComparison.Ordinal))
                        {
                            idxTipo = i;
                            break;
                        }
                    }
                }
                // Example: saved type "B" in a family with A and B gives items [-- Qualquer --, A,
                // B] and selects index 2; an unknown type selects index 0.
                cmbTagTipo.SelectedIndex = idxTipo >= 0 ? idxTipo : 0;
            };
            // Restores the saved type once, before any handler is attached.
            popularTipos(cond.TagTipoNome);

            Grid.SetColumn(lblTag, 2);
            camposGrid.Children.Add(lblTag);

            // Coluna 4 — Preview da anotacao
            var imgPreviewDialog = new Image {
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            };
            var brWhiteImg = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.IsEscuro ? "#FFFFFF" : "#FFFFFF");
            var imgPreviewBorder = new Border {
                Width = 140, Height = 120,
                CornerRadius = new CornerRadius(6),
                Background = brWhiteImg,
                BorderBrush = brBorder,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                VerticalAlignment = VerticalAlignment.Bottom,
                SnapsToDevicePixels = true,
                Child = imgPreviewDialog
            };
            Grid.SetColumn(imgPreviewBorder, 4);
            camposGrid.Children.Add(imgPreviewBorder);

            // Funcao que atualiza o preview da anotacao do dialog
            Action atualizarPreviewDialog = () =>
            {
                // Renders the annotation preview of the dialog with the same cache fields as the
                // page. Every failure just clears the image.
                try
                {
                    // No family or "(nenhuma)" clears the image.
                    string nomeFamSel = cmbTag.SelectedItem?.ToString() ?? "";
                    if (string.IsNullOrEmpty(nomeFamSel) || nomeFamSel == "(nenhuma)")
                    { imgPreviewDialog.Source = null; return; }
                    var info = _familias?.FirstOrDefault(f => f.Nome == nomeFamSel);
                    if (info == null || info.PrimeiroSimboloId == null)
                    { imgPreviewDialog.Source = null; return; }

                    var tipoSel   = cmbTagTipo.SelectedItem?.ToString() ?? "";
                    var simboloId = info.PrimeiroSimboloId;
                    // "-- Qualquer --" and an empty type keep the family's first symbol.
                    if (!string.IsNullOrEmpty(tipoSel) && tipoSel != "-- Qualquer --")
                    {
                        var fs = _doc.GetElement(info.PrimeiroSimboloId) as FamilySymbol;
                        if (fs?.Family != null)
                            foreach (var sid in fs.Family.GetFamilySymbolIds())
                            {
                                var nomeT = (_doc.GetElement(sid) as FamilySymbol)?
                                    .get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
                                if (nomeT == tipoSel) { simboloId = sid; break; }
                            }
                    }
                    // Troca de familia no dialog: fecha o doc antigo antes de
                    // reaproveitar os mesmos caches para a nova familia.
                    if (_familyDocAberto != null &&
                        !string.Equals(_familyDocNomeFamilia, info.Nome,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Closing is guarded here, unlike on the page, so a failure to close
                            // still lets the new preview be attempted.
                            EditarFamiliaAction.FecharFamiliaAberta(
                                ref _familyDocAberto, ref _viewPreviewAberta);
                        }
                        catch { }
                        _familyDocNomeFamilia = null;
                    }

                    // After the dialog closes, the cache may hold the dialog's family. The page's
                    // next preview compares names and closes it if needed.
                    var bmp = GerarPreviewAction.Execute(
                        _doc, info, ref _familyDocAberto, ref _viewPreviewAberta,
                        simboloId, false);
                    // Records the family now held open, so the next preview can reuse the
                    // document.
                    if (_familyDocAberto != null) _familyDocNomeFamilia = info.Nome;
                    imgPreviewDialog.Source = bmp;
                }
                catch { imgPreviewDialog.Source = null; }
            };

            // Changing the family resets the type to "-- Qualquer --" before the preview is
            // redrawn.
            cmbTag.SelectionChanged     += (s, ev) => { popularTipos(""); atualizarPreviewDialog(); };
            cmbTagTipo.SelectionChanged += (s, ev) => atualizarPreviewDialog();
            // Draws the initial preview for the restored family and type.
            atualizarPreviewDialog();

            Grid.SetRow(camposGrid, 2);
            outerGrid.Children.Add(camposGrid);

            // ═══════════════════════════════════════════════════════════════
            //  [3] HEADER DAS REGRAS — titulo + [+ Adicionar regra]
            // ═══════════════════════════════════════════════════════════════
            var regrasHdr = new Grid { Margin = new Thickness(24, 4, 24, 8) };
            regrasHdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            regrasHdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var regrasTxtSp = new StackPanel();
            regrasTxtSp.Children.Add(new TextBlock { Text = "Regras",
                FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = brTitulo });
            regrasTxtSp.Children.Add(new TextBlock { Text = "Condicoes da view que devem ser atendidas para aplicar esta anotação.",
                FontSize = 11, Foreground = brDim, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(regrasTxtSp, 0);
            regrasHdr.Children.Add(regrasTxtSp);

            // Botao Adicionar regra (outline azul)
            var btnAdd = new Button { VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0), BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, Cursor = Cursors.Hand };
            var btnAddInner = new Border { CornerRadius = new CornerRadius(6),
                BorderBrush = brBlue, BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6), Background = Brushes.Transparent };
            var btnAddSp = new StackPanel { Orientation = Orientation.Horizontal };
            btnAddSp.Children.Add(new TextBlock {
                Text = "+", FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = brBlue, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0) });
            btnAddSp.Children.Add(new TextBlock {
                Text = "Adicionar regra", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = brBlue, VerticalAlignment = VerticalAlignment.Center });
            btnAddInner.Child = btnAddSp;
            btnAdd.Content = btnAddInner;
            btnAdd.MouseEnter += (s, e) => btnAddInner.Background = brInput;
            btnAdd.MouseLeave += (s, e) => btnAddInner.Background = Brushes.Transparent;
            Grid.SetColumn(btnAdd, 1);
            regrasHdr.Children.Add(btnAdd);
            Grid.SetRow(regrasHdr, 3);
            outerGrid.Children.Add(regrasHdr);

            // ═══════════════════════════════════════════════════════════════
            //  [4] LISTA DE REGRAS — cards (IF condicao) com
            //      CONECTOR (E / OU) clicavel a esquerda de cada card
            // ═══════════════════════════════════════════════════════════════
            var stackRegras = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
            // The rule list scrolls after 240px, so the dialog keeps its fixed height however many
            // rules there are.
            var regrasScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 240,
                Margin = new Thickness(24, 0, 24, 0),
                Content = stackRegras
            };
            Grid.SetRow(regrasScroll, 4);
            outerGrid.Children.Add(regrasScroll);

            // ── [5] Dica do conector ────────────────────────────────────
            var dicaConector = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(24, 8, 24, 8) };
            dicaConector.Children.Add(new TextBlock {
                Text = "\uE946", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12, Foreground = brBlue, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0) });
            dicaConector.Children.Add(new TextBlock {
                Text = "Clique no conector E / OU entre as regras para alternar o operador logico.",
                FontSize = 11, Foreground = brDim, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetRow(dicaConector, 5);
            outerGrid.Children.Add(dicaConector);

            // ── [6] Preview da logica resultante ────────────────────────
            var lblLogica = new TextBlock {
                FontSize   = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 22
            };
            // Read-only box that shows the resulting logic. Its text is rebuilt by the atualizar
            // action on every rule change.
            var lblBox = new Border {
                Margin          = new Thickness(24, 0, 24, 16),
                Padding         = new Thickness(16, 12, 16, 12),
                Background      = brInput,
                CornerRadius    = new CornerRadius(8),
                BorderBrush     = brBorder,
                BorderThickness = new Thickness(1),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Preview da logica",
                            FontSize = 11, FontWeight = FontWeights.SemiBold,
                            Foreground = brTitulo,
                            Margin = new Thickness(0, 0, 0, 2)
                        },
                        new TextBlock
                        {
                            Text = "Sera aplicada quando a view atender:",
                            FontSize = 10, Foreground = brDim,
                            Margin = new Thickness(0, 0, 0, 6)
                        },
                        (UIElement)new ScrollViewer
                        {
                            // Long logic texts wrap and scroll vertically past 66px instead of
                            // growing the dialog.
                            Content = lblLogica,
                            MaxHeight = 66,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                        }
                    }
                }
            };
            Grid.SetRow(lblBox, 6);
            outerGrid.Children.Add(lblBox);

            // ═══════════════════════════════════════════════════════════════
            //  [7] BOTOES (Cancelar / Salvar)
            // ═══════════════════════════════════════════════════════════════
            var actGrid = new Grid();
            actGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            actGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var actSep = new Border { Height = 1, Background = brBorder };
            Grid.SetRow(actSep, 0);
            actGrid.Children.Add(actSep);

            var actBtns = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(24, 12, 24, 18) };

            // Botao de cancelar (outline)
            var brCancelHover = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.IsEscuro ? "#2A3458" : "#EEF2F8");
            var btnCancel = new Button { Padding = new Thickness(0), BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand };
            var btnCancelInner = new Border { CornerRadius = new CornerRadius(6),
                BorderBrush = brBorder, BorderThickness = new Thickness(1),
                Padding = new Thickness(20, 9, 20, 9), Background = Brushes.Transparent };
            btnCancelInner.Child = new TextBlock {
                Text = "Cancelar", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = brTitulo };
            btnCancel.Content = btnCancelInner;
            btnCancel.MouseEnter += (s, e) => btnCancelInner.Background = brCancelHover;
            btnCancel.MouseLeave += (s, e) => btnCancelInner.Background = Brushes.Transparent;

            // Botao salvar (filled azul)
            var brBlueHover = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.IsEscuro ? "#0E4D99" : "#163E80");
            var btnSave = new Button { Padding = new Thickness(0), BorderThickness = new Thickness(0),
                Background = Brushes.Transparent, Cursor = Cursors.Hand };
            var btnSaveInner = new Border { CornerRadius = new CornerRadius(6),
                Background = brBlue, Padding = new Thickness(20, 9, 20, 9) };
            btnSaveInner.Child = new TextBlock {
                Text = "Salvar criterio", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White };
            btnSave.Content = btnSaveInner;
            btnSave.MouseEnter += (s, e) => btnSaveInner.Background = brBlueHover;
            btnSave.MouseLeave += (s, e) => btnSaveInner.Background = brBlue;

            actBtns.Children.Add(btnCancel);
            actBtns.Children.Add(btnSave);
            Grid.SetRow(actBtns, 1);
            actGrid.Children.Add(actBtns);

            Grid.SetRow(actGrid, 7);
            outerGrid.Children.Add(actGrid);

            // ═══════════════════════════════════════════════════════════════
            //  LOGIC — construir regras, atualizar preview da logica
            // ═══════════════════════════════════════════════════════════════

            // ── (A) Parametros disponiveis (inclui os ja usados nas regras)
            var listaParametros = _ListarParametrosViewer();
            // Adds the parameters used by the saved rules, so a rule whose parameter no view
            // exposes still shows it selected. Names are trimmed and compared case-insensitively.
            foreach (var r in (cond.Regras ?? new List<RegraViewer>()))
            {
                string pv = (r?.Parametro ?? "").Trim();
                if (pv.Length > 0 && !listaParametros.Contains(pv, StringComparer.OrdinalIgnoreCase))
                    listaParametros.Add(pv);
            }
            // Snapshot taken once. Every rule row built afterwards offers the same parameter list.
            var parametros = listaParametros.ToArray();

            // Stable operator values. Combos show OperadoresCondicao.Rotulo of each value, and
            // OperadoresCondicao.Valor turns a displayed item back into it.
            var operadores = new[] { "e igual a", "diferente de", "contem" };
            // Operators that test only whether the parameter exists. They are offered only for
            // real view parameters.
            var operadoresParam = new[] { "existe", "nao existe" };
            // Example: "Disciplina" offers three operators, while any other parameter offers those
            // three plus "existe" and "nao existe".
            Func<string, string[]> opsDoParam = (pv) =>
                (pv == "Disciplina" || pv == "Tipo de Vista")
                    ? operadores
                    : operadores.Concat(operadoresParam).ToArray();

            // Colour of the OU connector, both in the badge and in the logic preview. E uses the
            // accent and blue brushes.
            var brGreen    = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 82));
            var brConnLine = brBorder;

            // One entry per visible rule row, in display order. The save handler reads the rules
            // from here, not from cond.Regras.
            var regraWidgets = new List<(ComboBox cP, ComboBox cO, ComboBox cV, string[] conector, Grid connGrid)>();
            // Declared null first so the lambdas below can capture the variable before it is
            // assigned. They call it with ?. to stay null-safe.
            Action atualizar = null;
            Action<RegraViewer> adicionarRegra = null;

            // ── (B) Funcao interna: atualiza lblLogica
            atualizar = () =>
            {
                // Rebuilds the inline runs from scratch: the connector of every rule except the
                // first, then the parameter, the operator label and the quoted value.
                lblLogica.Inlines.Clear();
                bool first = true;
                foreach (var rw in regraWidgets)
                {
                    // The first rule's connector is skipped, because it has no rule before it to
                    // join.
                    if (!first)
                    {
                        // Reads the shared one-element array, so toggling a badge shows here on
                        // the next refresh.
                        string conn = rw.conector[0];
                        bool isOu = conn == "OU";
                        var connRun = new Run($" {conn} ")
                        {
                            FontWeight = FontWeights.Bold,
                            Foreground = isOu ? brGreen : brBlue
                        };
                        lblLogica.Inlines.Add(connRun);
                    }
                    string paramSel = rw.cP.SelectedItem?.ToString() ?? "";
                    string opSel    = rw.cO.SelectedItem?.ToString() ?? "";
                    string valSel   = rw.cV.SelectedItem?.ToString() ?? "";
                    // Example: a rule "Disciplina" with a valueless operator such as "existe"
                    // shows only the parameter and the operator label, with no quoted value.
                    bool semValor = TagPeca.OperadoresCondicao.SemValor(
                        TagPeca.OperadoresCondicao.Valor(rw.cO.SelectedItem));
                    // Param
                    lblLogica.Inlines.Add(new Run($"{paramSel} ") { Foreground = brTexto });
                    // Operador
                    lblLogica.Inlines.Add(new Run($"{opSel} ") { FontWeight = FontWeights.SemiBold, Foreground = brBlue });
                    // Valor (omite para "existe"/"nao existe")
                    if (!semValor)
                        lblLogica.Inlines.Add(new Run($"\"{valSel}\"") { FontWeight = FontWeights.Bold, Foreground = brBlue });
                    // Example: two rules joined by OU read as: Disciplina, its operator, "Esgoto"
                    // OU Tipo de Vista, its operator, "Corte".
                    first = false;
                }
                // With no rows, the preview shows "(sem regras)".
                if (!regraWidgets.Any())
                    lblLogica.Inlines.Add(new Run("(sem regras)") { Foreground = brDim });
            };

            // ── (C) Adicionar nova regra (Grid com coluna de conector
            //         (E/OU + linha vertical) a esquerda + card IF a direita)
            adicionarRegra = (regra) =>
            {
                // Checked before this row is added. The first row's connector badge is hidden.
                bool primeira = regraWidgets.Count == 0;
                // One-element array so the badge handler and atualizar share the same mutable
                // connector value. A null rule or connector defaults to "E".
                string[] conectorState = new[] { regra?.Conector ?? "E" };

                // Grid de 2 colunas para a regra inteira: [badge] [card IF]
                var itemGrid = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                // A fixed 48px connector column to the left of the rule card.
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Badge + linhas (coluna 0)
                var badgeGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch };
                // The star rows above and below the badge stretch the vertical lines, so the lines
                // join the neighbouring rows.
                badgeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                badgeGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                badgeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var lineTop = new Border { Width = 2, Background = brConnLine,
                    HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(lineTop, 0);
                badgeGrid.Children.Add(lineTop);

                // The badge colour reflects the connector value loaded for this row: green for OU,
                // accent for E.
                bool isOu = conectorState[0] == "OU";
                var badgeBorder = new Border {
                    CornerRadius = new CornerRadius(11),
                    Background = isOu ? brGreen : brAccent,
                    Padding = new Thickness(12, 4, 12, 4),
                    Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Center
                };
                var badgeTxt = new TextBlock {
                    Text = conectorState[0], FontSize = 11,
                    FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                badgeBorder.Child = badgeTxt;
                Grid.SetRow(badgeBorder, 1);
                badgeGrid.Children.Add(badgeBorder);

                var lineBot = new Border { Width = 2, Background = brConnLine,
                    HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(lineBot, 2);
                badgeGrid.Children.Add(lineBot);

                // Each click flips E and OU, recolours the badge and refreshes the logic preview.
                badgeBorder.MouseLeftButtonUp += (s, e) =>
                {
                    conectorState[0] = conectorState[0] == "OU" ? "E" : "OU";
                    bool ou = conectorState[0] == "OU";
                    badgeBorder.Background = ou ? brGreen : brAccent;
                    badgeTxt.Text       = conectorState[0];
                    atualizar?.Invoke();
                };

                // Hidden only for the row that starts the list. _btnDel's handler hides the new
                // first row's badge when the first row is removed.
                if (primeira) badgeGrid.Visibility = Visibility.Collapsed;

                Grid.SetColumn(badgeGrid, 0);
                itemGrid.Children.Add(badgeGrid);

                // Card branco delineado
                var innerGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
                // Columns: parameter, 10px gap, a fixed 140px operator combo, 10px gap, value,
                // 10px gap, and the 30px delete button.
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                innerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

                // The height is set again after the style is applied, so the style's own height
                // setter does not win.
                var cP = new ComboBox { FontSize = 12, Height = 34 };
                if (styleCB != null) { cP.Style = styleCB; cP.Height = 34; }
                foreach (var p in parametros) cP.Items.Add(p);
                // Defaults to the first parameter, "Disciplina", unless the saved parameter
                // matches exactly.
                cP.SelectedIndex = 0;
                // Exact, case-sensitive match against the parameter array.
                if (regra?.Parametro != null)
                    for (int k = 0; k < parametros.Length; k++)
                        if (parametros[k] == regra.Parametro) { cP.SelectedIndex = k; break; }
                Grid.SetColumn(cP, 0);
                innerGrid.Children.Add(cP);

                var cO = new ComboBox { FontSize = 12, Height = 34 };
                if (styleCB != null) { cO.Style = styleCB; cO.Height = 34; }
                // Refills the operators for the current parameter and keeps valorAtual when it is
                // still offered, otherwise the first operator is chosen.
                Action<string> popularOps = (valorAtual) =>
                {
                    var ops = opsDoParam((cP.SelectedItem?.ToString() ?? ""));
                    cO.Items.Clear();
                    // O combo mostra o rotulo; Valor() devolve o operador estavel.
                    foreach (var stable in ops)
                        cO.Items.Add(TagPeca.OperadoresCondicao.Rotulo(stable));
                    // Set before the saved value is searched, so an unknown operator leaves the
                    // first one selected.
                    cO.SelectedIndex = 0;
                    if (valorAtual != null)
                        for (int k = 0; k < cO.Items.Count; k++)
                            if (TagPeca.OperadoresCondicao.Valor(cO.Items[k]) == valorAtual)
                            { cO.SelectedIndex = k; break; }
                };
                // Restores the saved operator. The SelectionChanged handlers are attached later,
                // so this fires nothing.
                popularOps(regra?.Operador);
                Grid.SetColumn(cO, 2);
                innerGrid.Children.Add(cO);

                // Editable combo: the user may pick a suggestion or type any value.
                var cV = new ComboBox { FontSize = 12, Height = 34, IsEditable = true };
                if (styleCB != null) { cV.Style = styleCB; cV.Height = 34; }
                Grid.SetColumn(cV, 4);
                innerGrid.Children.Add(cV);

                // Botao delete estilizado MDL2
                var btnDel = new Button { Width = 32, Height = 32, Padding = new Thickness(0),
                    BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                    Cursor = Cursors.Hand };
                var btnDelBg = new Border { CornerRadius = new CornerRadius(6),
                    Background = Brushes.Transparent,
                    Child = new TextBlock { Text = "\uE74D", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 14, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)),
                        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center } };
                btnDel.Content = btnDelBg;
                btnDel.MouseEnter += (s, e) => btnDelBg.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 226, 226));
                btnDel.MouseLeave += (s, e) => btnDelBg.Background = Brushes.Transparent;
                Grid.SetColumn(btnDel, 6);
                innerGrid.Children.Add(btnDel);

                var cardBorder = new Border
                {
                    Background = brCard,
                    BorderBrush = brBorder, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 0),
                    Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = .06,
                        Color = Colors.Black }
                };
                cardBorder.Child = innerGrid;

                Grid.SetColumn(cardBorder, 1);
                itemGrid.Children.Add(cardBorder);

                // Added to the visible list before its handlers are wired; deletion removes this
                // same item grid.
                stackRegras.Children.Add(itemGrid);

                // Refills the value suggestions for the selected parameter and keeps what the user
                // typed, either by selecting a matching item, case-insensitively, or by restoring
                // the text.
                Action _atualizarValores = () =>
                {
                    string paramSel = cP.SelectedItem?.ToString() ?? "";
                    var valores    = _ObterValoresParametroViewer(paramSel);
                    string textoAtual = cV.Text;
                    // Clearing the items may reset the text, which is why it was captured first.
                    cV.Items.Clear();
                    foreach (var v in valores) cV.Items.Add(v);
                    // Example: text "esgoto" with the Disciplina values selects "Esgoto"; a text
                    // matching nothing stays as free text.
                    if (!string.IsNullOrEmpty(textoAtual))
                    {
                        bool achou = false;
                        for (int k = 0; k < cV.Items.Count; k++)
                        {
                            if (string.Equals(cV.Items[k]?.ToString(), textoAtual, StringComparison.OrdinalIgnoreCase))
                            { cV.SelectedIndex = k; achou = true; break; }
                        }
                        // A value not among the suggestions is written back as free text.
                        if (!achou) cV.Text = textoAtual;
                    }
                    else if (cV.Items.Count > 0) cV.SelectedIndex = 0;
                };
                // First fill. A new rule with suggestions preselects the first one, for example
                // "Esgoto" for Disciplina.
                _atualizarValores();
                // The saved value overrides the default choice, as a case-insensitive match or as
                // free text.
                if (!string.IsNullOrEmpty(regra?.Valor))
                {
                    bool selecionado = false;
                    for (int k = 0; k < cV.Items.Count; k++)
                        if (string.Equals(cV.Items[k]?.ToString(), regra.Valor, StringComparison.OrdinalIgnoreCase))
                        { cV.SelectedIndex = k; selecionado = true; break; }
                    if (!selecionado) cV.Text = regra.Valor;
                }
                // Operadores sem valor escondem o campo de valor.
                Action _atualizarSemValor = () =>
                {
                    // Decides from the stable operator value, not from the displayed label.
                    string opSel = TagPeca.OperadoresCondicao.Valor(cO.SelectedItem);
                    cV.Visibility = TagPeca.OperadoresCondicao.SemValor(opSel)
                        ? Visibility.Collapsed : Visibility.Visible;
                };
                // Applied once at build time, so a saved "existe" rule opens with the value field
                // hidden.
                _atualizarSemValor();
                // Changing the parameter refills the operators, keeping the current one when
                // possible, then the values and the value field's visibility, and redraws the
                // preview.
                cP.SelectionChanged += (s, e) =>
                {
                    popularOps(TagPeca.OperadoresCondicao.Valor(cO.SelectedItem));
                    _atualizarValores();
                    _atualizarSemValor();
                    atualizar?.Invoke();
                };
                // Switching between valued and valueless operators shows or hides the value field.
                cO.SelectionChanged += (s, e) => { _atualizarSemValor(); atualizar?.Invoke(); };
                cV.SelectionChanged += (s, e) => atualizar?.Invoke();
                // Listens to the TextChanged event that bubbles from the editable combo's inner
                // text box, so typed values update the preview as the user types.
                cV.AddHandler(TextBox.TextChangedEvent,
                              new TextChangedEventHandler((s, e) => atualizar?.Invoke()));

                // The same tuple instance is captured for removal, so Remove deletes exactly this
                // row.
                var regraTuple = (cP, cO, cV, conectorState, badgeGrid);
                regraWidgets.Add(regraTuple);

                // Deleting the last remaining row is allowed, in which case the criterion is saved
                // with no rules.
                btnDel.Click += (s, e) =>
                {
                    regraWidgets.Remove(regraTuple);
                    stackRegras.Children.Remove(itemGrid);
                    // Hides the badge of the row that became first. Its stored connector is still
                    // saved, but the preview does not display it.
                    if (regraWidgets.Count > 0) regraWidgets[0].connGrid.Visibility = Visibility.Collapsed;
                    atualizar?.Invoke();
                };

                // Refreshes the logic preview after each row is added.
                atualizar?.Invoke();
            };

            // ── (D) Adiciona as regras existentes ou uma primeira vazia
            if (cond.Regras.Count > 0)
                foreach (var r in cond.Regras) adicionarRegra(r);
            else
                adicionarRegra(null);

            // ── (E) Wire-up dos eventos
            btnAdd.Click += (s, e) => adicionarRegra(null);
            // Draws the logic preview once all initial rows exist.
            atualizar();

            // The fields are copied into cond before validation. A rejected save leaves the dialog
            // open, and the next attempt reads the controls again.
            btnSave.Click += (s, e) =>
            {
                // The name is trimmed, so a name of only spaces fails the check below.
                cond.Nome = txtNome.Text.Trim();
                cond.TagFamiliaNome = cmbTag.SelectedItem?.ToString() ?? "";
                var sTipo = cmbTagTipo.SelectedItem?.ToString() ?? "";
                cond.TagTipoNome = (sTipo == "-- Qualquer --") ? "" : sTipo;
                cond.OperadorLogico = "E"; // a logica real vem dos conectores de cada regra

                // Salva as regras da UI (estado atual), respeitando o conector de cada uma
                cond.Regras = regraWidgets.Select(w => new RegraViewer
                {
                    Parametro = w.cP.SelectedItem?.ToString() ?? "",
                    Operador  = TagPeca.OperadoresCondicao.Valor(w.cO.SelectedItem),
                    // Operadores "existe"/"nao existe" nao tem valor.
                    Valor     = TagPeca.OperadoresCondicao.SemValor(
                                    TagPeca.OperadoresCondicao.Valor(w.cO.SelectedItem))
                                ? ""
                                : (w.cV.SelectedItem?.ToString() ?? w.cV.Text ?? ""),
                    Conector  = w.conector[0]
                }).ToList();

                // Validacoes
                if (string.IsNullOrWhiteSpace(cond.Nome))
                {
                    // An empty name keeps the dialog open. DialogResult is not set.
                    DialogoAviso.Alerta(win,
                        "Digite um nome para o critério antes de salvar.",
                        "Critério sem nome");
                    return;
                }
                if (string.IsNullOrEmpty(cond.TagFamiliaNome))
                {
                    DialogoAviso.Alerta(win,
                        "Escolha a família da anotação antes de salvar.",
                        "Nenhuma família de anotação escolhida");
                    return;
                }
                // Setting DialogResult true makes ShowDialog return true, so the caller receives
                // cond.
                win.DialogResult = true;
                win.Close();
            };
            // Cancel behaves like the caption close button.
            btnCancel.Click += (s, e) =>
            {
                win.DialogResult = false;
                win.Close();
            };

            // Define o dono do dialog somente se o owner ainda nao esta atribuido.
            try
            {
                // Owner was already set to _window in the initializer. The process main window
                // handle is used only when both the WPF owner and the native owner are still
                // empty.
                var helper = new System.Windows.Interop.WindowInteropHelper(win);
                if (win.Owner == null && helper.Owner == IntPtr.Zero)
                    helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { /* sem owner seguro: a janela fica sem parent, sem crash */ }

            // Blocks until the dialog closes. Only a successful save returns the criterion.
            return win.ShowDialog() == true ? cond : null;
        }

        /// <summary>
        /// Reads every viewer_condicao line from the cfg file into a fresh list. Missing files and
        /// read errors leave the list empty or partial.
        /// </summary>
        private void _CarregarCondicoesViewer()
        {
            // A new list is created even when the file is missing, so the page always starts with
            // a list object.
            _condicoesViewer = new List<CondicaoViewer>();
            string path = _CfgPath;
            if (!File.Exists(path)) return;

            try
            {
                foreach (var linha in CfgTexto.LerLinhas(path))
                {
                    // The prefix match is exact and case-sensitive. Every other key in the file is
                    // ignored here.
                    if (linha.StartsWith("viewer_condicao="))
                    {
                        string conteudo = linha.Substring("viewer_condicao=".Length);
                        // Lines that CondicaoViewer.Desserializar cannot turn into a criterion
                        // yield null and are skipped.
                        if (CondicaoViewer.Desserializar(conteudo) is CondicaoViewer cond)
                            _condicoesViewer.Add(cond);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites the cfg file: every line except the viewer_condicao ones is kept, and the
        /// current criteria are appended at the end.
        /// </summary>
        private void _SalvarCondicoesViewer()
        {
            string path = _CfgPath;
            var linhas = new List<string>();

            // Reads the current file first, so the section keys written by _SalvarSecao survive.
            if (File.Exists(path))
            {
                foreach (var linha in CfgTexto.LerLinhas(path))
                {
                    if (!linha.StartsWith("viewer_condicao="))
                        linhas.Add(linha);
                }
            }

            // Criteria are written in list order, and the loader reads them back in the same
            // order.
            foreach (var cond in _condicoesViewer)
                linhas.Add("viewer_condicao=" + cond.Serializar());

            try
            {
                // Creates the folder when it is missing. Write errors are swallowed, so a failed
                // save shows no message.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                CfgTexto.GravarLinhas(path, linhas);
            }
            catch { }
        }

        // ─── Carrega valores do cfg e popula cboFam/cboTip ───────────────
        private void _CarregarSecao(int idx)
        {
            // Restores one section from the cfg file. It must run with _carregando true, so the
            // selections it makes do not save.
            var def = SECOES[idx];

            // Le cfg
            string nomeFam   = "";
            // Stays empty when the key is missing. The type combo then falls back to its first
            // item.
            string nomeTipo  = "";
            // Para fluxo (multi-tipo) guarda todos os nomes salvos
            List<string> tiposFluxo = new List<string>();

            string path = _CfgPath;
            // A missing file leaves every name empty, so the combo selects "(nenhuma)".
            if (File.Exists(path))
            {
                foreach (var linha in CfgTexto.LerLinhas(path))
                {
                    // Splits at the first '=', so values may contain '='.
                    int eq = linha.IndexOf('=');
                    // Skips lines without '=' and lines that start with '=', which would have an
                    // empty key.
                    if (eq < 1) continue;
                    string k = linha.Substring(0, eq);
                    string v = linha.Substring(eq + 1);
                    // Keys compare exactly. With duplicate keys, the last line wins.
                    if (k == def.KeyFamilia)  nomeFam  = v.Trim();
                    else if (k == def.KeyTipos)
                    {
                        // Example: "fluxo_tipos=A|B" gives nomeTipo "A" for single sections and
                        // tiposFluxo [A, B] for section 0. Empty parts are dropped.
                        var partes = v.Split('|');
                        // Split always returns at least one part, so this takes the first,
                        // possibly empty, name.
                        if (partes.Length > 0) nomeTipo = partes[0].Trim();
                        foreach (var p in partes)
                        {
                            var t = p.Trim();
                            if (!string.IsNullOrEmpty(t)) tiposFluxo.Add(t);
                        }
                    }
                }
            }

            // Returns early when the controls are missing for this section.
            var cboFam = _cboFam[idx];
            var cboTip = _cboTip[idx];
            if (cboFam == null) return;
            // A single-type section without a type combo has nothing to restore.
            if (!_IsMultiSelect(idx) && cboTip == null) return;

            // _carregando ja eh true (setado por _Build antes do loop); os
            // SelectedIndex/PopularCboTipos disparam os handlers OnSelectionChanged
            // que checam esse flag para nao re-salvar o cfg durante load inicial.

            // Seleciona familia salva
            int idxFam = -1;
            // Exact, case-sensitive search. A family renamed outside the page only in case is
            // treated as absent.
            for (int i = 0; i < cboFam.Items.Count; i++)
            {
                if (cboFam.Items[i]?.ToString() == nomeFam) { idxFam = i; break; }
            }
            // An absent family falls back to index 0, "(nenhuma)".
            cboFam.SelectedIndex = idxFam >= 0 ? idxFam : 0;

            // Marca de isolamento: guarda o nome gravado SO quando ele NAO esta
            // carregado (idxFam < 0 -> cai no fallback posicional "(nenhuma)").
            // Enquanto a flag != null, o _SalvarSecao eh bypassado e nao
            // sobrescreve o nome salvo com o valor posicional do combo.
            if (_famGravadaAusente != null && idx >= 0 && idx < _famGravadaAusente.Length)
                _famGravadaAusente[idx] = (idxFam < 0 && !string.IsNullOrWhiteSpace(nomeFam))
                                              ? nomeFam : null;

            // Fluxo: marca CheckBoxes salvos e atualiza resumo
            if (_IsMultiSelect(idx))
            {
                // Section 0 restores its checked types by name from the popup rows and stops here,
                // since it has no type combo.
                var nomeSel = cboFam.SelectedItem?.ToString();
                // The saved types match case-insensitively. Saved names that are not in the family
                // are dropped silently.
                _PopularStkFluxo(nomeSel, tiposFluxo);
                return;
            }

            // Fills the type combo from the family that was just selected.
            _PopularCboTipos(cboTip, cboFam.SelectedItem?.ToString());

            // Seleciona tipo salvo
            int idxTip = -1;
            // Exact, case-sensitive search for the saved type.
            for (int i = 0; i < cboTip.Items.Count; i++)
            {
                if (cboTip.Items[i]?.ToString() == nomeTipo) { idxTip = i; break; }
            }
            // An unknown or empty saved type falls back to the first type when there is one.
            if (idxTip >= 0) cboTip.SelectedIndex = idxTip;
            else if (cboTip.Items.Count > 0) cboTip.SelectedIndex = 0;
        }

        // Grava a familia + tipo da secao indicada no cfg (preservando outros).
        private void _SalvarSecao(int idx)
        {
            // Writes the two keys of one section to the cfg file and keeps every other line.
            var def    = SECOES[idx];
            var cboFam = _cboFam[idx];
            var cboTip = _cboTip[idx];
            // Same control checks as in _CarregarSecao.
            if (cboFam == null) return;
            if (!_IsMultiSelect(idx) && cboTip == null) return;

            var nomeFam = cboFam.SelectedItem?.ToString() ?? "";
            // "(nenhuma)" is stored as an empty value, not as the literal label.
            if (nomeFam == "(nenhuma)") nomeFam = "";

            // Secao com familia salva ausente do projeto nao grava o
            // "(nenhuma)" posicional: preserva o nome antigo do cfg. Se o
            // usuario escolher explicitamente "(nenhuma)" pelo combo, a
            // flag ja foi limpa e gravar vazio eh escolha explicita.
            if (nomeFam.Length == 0
                && _famGravadaAusente != null
                && idx < _famGravadaAusente.Length
                && _famGravadaAusente[idx] != null)
            {
                // Keeps the saved name of a family that is not loaded. No line of this section is
                // written while the flag holds a name.
                return;
            }

            string nomeTip;
            // Section 0 joins the checked types with '|', in row order, which _CarregarSecao
            // splits again.
            if (_IsMultiSelect(idx))
            {
                var marcados = _TiposSelecionadosFluxo();
                // Example: checked A and C give "A|C". Nothing checked gives an empty value.
                nomeTip = string.Join("|", marcados);
            }
            else
            {
                // An empty type selection is stored as an empty value.
                nomeTip = cboTip.SelectedItem?.ToString() ?? "";
            }

            // Le cfg, substitui chaves desta secao, grava
            string path = _CfgPath;
            // The file is read again on every save. The two keys of this section are dropped and
            // then appended at the end of the file.
            var linhas = new List<string>();
            if (File.Exists(path))
            {
                foreach (var linha in CfgTexto.LerLinhas(path))
                {
                    // Prefix match with '=' appended, so a key such as "fluxo_familia_x" is not
                    // taken for "fluxo_familia".
                    if (!linha.StartsWith(def.KeyFamilia + "=") &&
                        !linha.StartsWith(def.KeyTipos  + "="))
                        linhas.Add(linha);
                }
            }
            // Example: family "Seta" with type "A" writes fluxo_familia=Seta and fluxo_tipos=A.
            linhas.Add(def.KeyFamilia + "=" + nomeFam);
            linhas.Add(def.KeyTipos  + "=" + nomeTip);

            try
            {
                // Creates the folder when it is missing. Write errors are swallowed.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                CfgTexto.GravarLinhas(path, linhas);
            }
            catch { }
        }

        /// <summary>
        /// A single file under the roaming application data folder, in an "Artemis" subfolder. It
        /// holds both the section keys and the viewer_condicao lines.
        /// </summary>
        private static string _CfgPath
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Artemis", "preferencias.cfg");

        // Mantido por compatibilidade com ITagPage
        public string FamiliaSelecionada => null;
        /// <summary>
        /// Both properties return null, so this page exposes no selection through them.
        /// </summary>
        public Dictionary<string, string> TiposPorDisciplina => null;

        /// <summary>
        /// No-ops. Only SalvarDisciplinas does work on this page.
        /// </summary>
        public void SalvarMetodos()     { }
        public void CarregarMetodos()   { }
        /// <summary>
        /// Saves every section in SECOES order. Each section keeps its own _famGravadaAusente
        /// entry.
        /// </summary>
        public void SalvarDisciplinas() { for (int i = 0; i < SECOES.Length; i++) _SalvarSecao(i); }
        /// <summary>
        /// Nothing to reload: the sections are loaded once during construction.
        /// </summary>
        public void CarregarDisciplinas() { }

        // Secoes em desenvolvimento: card aparece mas e desabilitado.
        private static readonly HashSet<string> SECOES_LIBERADAS
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Chamada de Detalhe",
        };

        // Definicao das 7 secoes em ordem.
        private class SecaoDef
        {
            /// <summary>
            /// Card title. SECOES_LIBERADAS is also looked up by this value.
            /// </summary>
            public string          Titulo;
            /// <summary>
            /// Grey description shown under the title.
            /// </summary>
            public string          SubTitulo;
            /// <summary>
            /// Key written by _SalvarSecao for the family name, without the "=" suffix.
            /// </summary>
            public string          KeyFamilia;   // chave no cfg para a familia
            /// <summary>
            /// Key of the type value. Section 0 stores several names in it, joined by '|'.
            /// </summary>
            public string          KeyTipos;     // chave no cfg para o tipo (single)
            /// <summary>
            /// Category used by _PopularCboFamilias to filter the combo and by _OnBtnImportar to
            /// find the imported family. OST_GenericAnnotation widens the filter to any
            /// annotation-type category.
            /// </summary>
            public BuiltInCategory Categoria;    // categoria que o filtro de "Familias" usa
        }

        /// <summary>
        /// Order matters: index 0 is the multi-select section and index 4 must match IDX_VIEWER.
        /// The arrays built in _Build follow this order.
        /// </summary>
        private static readonly SecaoDef[] SECOES = new SecaoDef[]
        {
            new SecaoDef
            {
                // Section 0: the only one that uses the multi-select type popup. It shares the
                // OST_PipeTags category with the next section.
                Titulo     = "Sentido de Fluxo",
                SubTitulo  = "Seta de direcao inserida no eixo do tubo",
                KeyFamilia = "fluxo_familia",
                KeyTipos   = "fluxo_tipos",
                Categoria  = BuiltInCategory.OST_PipeTags,
            },
            new SecaoDef
            {
                Titulo     = "Comprimento de Tubo",
                SubTitulo  = "Tag afastada do tubo com o comprimento",
                KeyFamilia = "comprimento_familia",
                KeyTipos   = "comprimento_tipos",
                Categoria  = BuiltInCategory.OST_PipeTags,
            },
            new SecaoDef
            {
                Titulo     = "Anotacao de Corte",
                SubTitulo  = "Familia generica usada como simbolo de corte",
                KeyFamilia = "anot_corte_familia",
                KeyTipos   = "anot_corte_tipos",
                Categoria  = BuiltInCategory.OST_GenericAnnotation, // Anotacao
            },
            new SecaoDef
            {
                Titulo     = "Anotacao de Tipo de Vista",
                SubTitulo  = "Familia que rotula o tipo de vista",
                KeyFamilia = "anot_tipo_vista_familia",
                KeyTipos   = "anot_tipo_vista_tipos",
                Categoria  = BuiltInCategory.OST_GenericAnnotation,
            },
            new SecaoDef
            {
                Titulo     = "Anotacao de Viewer",
                SubTitulo  = "Familia generica usada no viewer",
                KeyFamilia = "anot_viewer_familia",
                KeyTipos   = "anot_viewer_tipos",
                Categoria  = BuiltInCategory.OST_GenericAnnotation,
            },
            new SecaoDef
            {
                Titulo     = "Anotacao de Elevacao",
                SubTitulo  = "Familia generica usada como simbolo de elevacao",
                KeyFamilia = "anot_elevacao_familia",
                KeyTipos   = "anot_elevacao_tipos",
                Categoria  = BuiltInCategory.OST_GenericAnnotation,
            },
            new SecaoDef
            {
                Titulo     = "Chamada de Detalhe",
                SubTitulo  = "Identificador usado nas chamadas (callouts) em areas principais",
                KeyFamilia = "anot_chamada_familia",
                KeyTipos   = "anot_chamada_tipos",
                Categoria  = BuiltInCategory.OST_GenericAnnotation,
            },
        };
    }
}
