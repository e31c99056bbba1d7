/*
 * Supplies the "Condições" view of the pipe-fitting tag page, where each condition pairs a tag
 * family with rules on the fitting, together with the switcher between the Condições, Enumeração
 * and Exceções views. _MontarCondicoesConexao looks up the named controls, builds the switcher,
 * loads the conditions from the cfg file into _condicoesConexao, draws one card per condition and
 * wires the button that creates a new one. That list is the shared state: the new, edit and delete
 * handlers change it and then redraw, and LinhasCondicoesConexaoParaSalvar turns it back into cfg
 * lines. The file also samples distinct parameter values from pipe fittings in the model and
 * imports a tag family from a .rfa file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Clipboard = System.Windows.Clipboard;
using Orientation = System.Windows.Controls.Orientation;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;
using ComboBox = System.Windows.Controls.ComboBox;

namespace Artemis.FrontEnd.Familias.TagConexao
{
    // Tag de Conexões: insere uma tag de família carregada em conexões de tubo.
    public partial class TagConexaoPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
    {
        // --- Vista "Condições" (pareamento fitting -> tag) ---
        // Chave prefixada no Artemis.cfg; um valor por linha, reaproveitando o mesmo
        // registro (CondicaoPeca) da tag de peça.
        internal const string CFG_KEY_CONDICAO_CONEXAO = "conexao_condicao=";
        /// <summary>Condições da tag de conexões em vigor: tag de família + regras do fitting.</summary>
        private List<CondicaoPeca> _condicoesConexao;
        /// <summary>
        /// Controls of the Condições view, filled by name lookup in _MontarCondicoesConexao. Each
        /// later use checks for null, so a control missing from the layout only skips its own part.
        /// </summary>
        private StackPanel _stackCondicoesConexao;
        private TextBlock _lblCondicoesConexao;
        private Border _vazioCondicoesConexao;
        private ScrollViewer _rolagemCondicoesConexao;
        private Grid _vistaRegrasConexao;
        private Grid _vistaCondicoesConexao;
        /// <summary>
        /// Segment borders returned through the out parameter of CriarSeletorVistas and repainted
        /// by PintarSeletorVistas whenever the view changes.
        /// </summary>
        internal Border[] _segVistaConexao;
        /// <summary>
        /// Set only through _MostrarVistaConexao, which keeps it in 0..2. The switcher reads it
        /// back through the getter lambda given to it.
        /// </summary>
        internal int _vistaConexao; // 0 Condições, 1 Enumeração, 2 Exceções

        /// <summary>
        /// Model document, used here to sample fittings and as the target when a tag family is
        /// imported.
        /// </summary>
        private readonly Document _doc;
        private Window _window;
        private UIElement _root;
        /// <summary>
        /// Passed by ref to BotaoImportarFamilia.Importar, so an import can change this list.
        /// </summary>
        private List<FamiliaInfo> _familias;
        private FamiliaInfo _famSelecionada;
        private Document _familyDocAberto;
        private View _viewPreviewAberta;
        private string _famSalvaCfg;

        // Filtro de categoria da família da tag: tags de conexões de tubo.
        private const BuiltInCategory CATEGORIA_FILTRO = BuiltInCategory.OST_PipeFittingTags;

        private ListBox _lstFamilias;
        private TextBlock _lblInfo;

        private TextBlock _lblPreviewVazio;
        private Border _panelPreviewTag;
        private Image _imgPreview;
        private TextBlock _lblTagNome;
        private TextBlock _lblTagTipo;

        // Mapeamento tag -> fitting (parametros do fitting -> textos da tag)
        private ComboBox _cmbPreviewTipo;
        private TextBlock _lblMapeamentoVazio;
        private TextBlock _lblMapeamentoHeader;
        private ScrollViewer _panelMapeamento;
        private const string _SEM_OVERRIDE = "-- Padrão --";
        private Border _btnOrgSistema;
        private Border _btnOrgFamilia;
        private StackPanel _stackMapeamento;

        // Poluicao de vistas (multiplicador dos deslocamentos dos textos da tag)
        private Slider _sliderPoluicao;
        private TextBlock _lblPoluicaoValor;
        private Border _badgePoluicao;

        // Aba "Preview na vista"
        private Image _imgPreviewVista;
        private StackPanel _avisoPreviewVista;
        private StackPanel _stackPlantaBaixa;
        private StackPanel _stackCorte;
        private StackPanel _stackElevacao;
        private StackPanel _stackVista3D;
        private Border _btnPlantaBaixa;
        private Border _btnCorte;
        private Border _btnElevacao;
        private Border _btnVista3D;

        private const string _cfgPrefix = "metodo_conexao";
        private string _tituloConstrutor;
        private string _explicacaoConstrutor;
        /// <summary>
        /// When not null, _CarregarCondicoesConexao reads conditions from this path instead of
        /// _CfgPath.
        /// </summary>
        private string _cfgSalvarTeste; // arquivo de teste: nao toca no Artemis.cfg

        // Painel de exceções: filtros que pulam uma conexão do cálculo.
        internal PainelExcecoes _painelExcecoes;
        private List<FiltroIgnorar> _excecoesLidas; // chaves ignorar_peca_* lidas do cfg
        private string _excecoesLegado;             // IgnorarFiltro cru de cfg antigo, sem chave
        private System.Windows.Controls.Grid _vistaExcecoesConexao;

        // Prévias da tag por nome de recurso embutido.
        internal const string PREFIXO_PREVIA_TAG = "Artemis.PreviewTag.";
        // Recurso padrão atual e o anterior.
        internal const string RECURSO_PREVIA_TAG_NOVA = "Artemis.PreviewTag.tag_conexao_raltatix.png";
        internal const string RECURSO_PREVIA_TAG_ANTIGA = "Artemis.PreviewTag.tag_conexao_raltatix_antiga.png";

        // Regras de enumeração e o resto G.
        private StackPanel _stackRegras;
        private Border _btnNovaRegra;
        private Border _btnRestaurarRegras;
        private TextBlock _lblRegraResto;
        private List<RegraEnumeracao> _regras;
        private RestoEnumeracao _resto;
        private TextBlock _lblRestoConflito;
        private bool _restoEditavel;   // fixo nesta versão
        private const string TOOLTIP_RESTO_FIXO = "Fixo nesta versão: peça sem nenhuma instância numa regra ativa sai como G1, G2...";
        public Action AoRestaurarTudo;

        // Arraste das regras para reordenar: a primeira que casa vence, a
        // ordem define a prioridade. Só inicia fora dos campos de digitação.
        private Point _arrastePartida;
        private const string FORMATO_REGRA = "ArtemisRegraEnumeracao";
        private const string SETA_CIMA = "M 5,4 L 5,14 M 1,8 L 5,4 L 9,8";
        private const string SETA_BAIXO = "M 5,14 L 5,4 M 1,10 L 5,14 L 9,10";
        private const string CRUZ = "M 1,1 L 9,9 M 9,1 L 1,9";
        private const string CHEVRON = "M 1,1 L 5,5 L 1,9";
        private const string FILTRO = "M 0,1 L 12,1 L 7.5,6.5 L 7.5,12 L 4.5,10 L 4.5,6.5 Z";

        // --- Construtor de regras (espelho da tag de peça) ---
        internal const double LARGURA_MIN_CONSTRUTOR = 700;
        private List<CampoOpcao> _campoCache;
        private BuiltInCategory? _categoriaAmostra;
        private bool _camposDoModeloTagTubo; // campos do modelo na memoria
        internal const double LARGURA_CAMPO_MIN = 156;        // parametro ("Sistema" + ícone + chevron)
        internal const double VALOR_MIN_LINHA = 147;          // piso do combo de valor (~16 chars)
        internal const double RESERVA_LINHA = 323;
        internal const double FONTE_COMBO_TAM = 12;
        internal const double CROMO_COMBO = 43;
        private List<CampoOpcao> _larguraCampoDe;
        private static DataTemplate _modeloReticencias;
        internal int _restauracoesSecao;

        /// <summary>Monta a vista Condições: carrega os cards do cfg e liga o trocador.</summary>
        private void _MontarCondicoesConexao(Grid rootGrid)
        {
            // Each lookup yields the named element of the given type from the root grid. The
            // checks below treat a null result as absent.
            _vistaRegrasConexao = _FindName<Grid>(rootGrid, "vistaRegrasConexao");
            _vistaCondicoesConexao = _FindName<Grid>(rootGrid, "vistaCondicoesConexao");
            _stackCondicoesConexao = _FindName<StackPanel>(rootGrid, "stackCondicoesConexao");
            _lblCondicoesConexao = _FindName<TextBlock>(rootGrid, "lblCondicoesConexao");
            _vazioCondicoesConexao = _FindName<Border>(rootGrid, "vazioCondicoesConexao");
            _rolagemCondicoesConexao = _FindName<ScrollViewer>(rootGrid, "rolagemCondicoesConexao");
            // Without the card view or its stack nothing else is built: no switcher, no loading
            // and no new button. The conditions are then not loaded by this method.
            if (_vistaCondicoesConexao == null || _stackCondicoesConexao == null) return;

            // Trocador de vistas: Condições x Enumeração x Exceções
            _MontarExcecoesConexao();
            Border host = _FindName<Border>(rootGrid, "hostSeletorConexao");
            if (host != null)
                host.Child = PainelSiglas.CriarSeletorVistas(
                    new string[] { "Condições", "Enumeração", "Exceções" },
                    new string[] { "vista-condicoes-conexao-btn", "vista-regras-conexao-btn", "vista-excecoes-conexao-btn" },
                    i => _MostrarVistaConexao(i),
                    () => _vistaConexao,
                    out _segVistaConexao);

            // Loading must come before the refresh. _RefreshCondicoesConexao returns early while
            // _condicoesConexao is null.
            _CarregarCondicoesConexao();
            _RefreshCondicoesConexao();
            Border criar = _FindName<Border>(rootGrid, "btnNovaCondicaoConexao");
            if (criar != null)
            {
                // Hover colours for the new-condition button.
                _Hover(criar, "#EEF3FB", "#C9D8EE", "#DCE7F7", "#1464BE");
                criar.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true; // nao borbulhar
                    // Null means there is no existing condition to edit. A null result is treated
                    // as cancelled, so nothing is added or redrawn.
                    var nova = _AbrirDialogCondicaoConexao(null);
                    if (nova != null) { _condicoesConexao.Add(nova); _RefreshCondicoesConexao(); }
                };
            }
            // The page always opens on Condições, whatever view was showing before.
            _MostrarVistaConexao(0);
        }

        /// <summary>Mostra a vista pedida (0 Condições, 1 Enumeração, 2 Exceções) e pinta o trocador.</summary>
        internal void _MostrarVistaConexao(int vista)
        {
            // Any index outside 0..2 falls back to Condições, for example 3 or -1 both become 0.
            if (vista < 0 || vista > 2) vista = 0;
            // Sem o painel de Exceções montado, volta para Condições
            // para evitar painel vazio com o segmento de Exceções destacado.
            if (vista == 2 && _vistaExcecoesConexao == null) vista = 0;
            // Stored before the panels change, so the switcher's getter and the painting below
            // agree on the current view.
            _vistaConexao = vista;
            if (_vistaCondicoesConexao != null)
                _vistaCondicoesConexao.Visibility = vista == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_vistaRegrasConexao != null)
                _vistaRegrasConexao.Visibility = vista == 1 ? Visibility.Visible : Visibility.Collapsed;
            if (_vistaExcecoesConexao != null)
                _vistaExcecoesConexao.Visibility = vista == 2 ? Visibility.Visible : Visibility.Collapsed;
            // Repaints the segments so the highlighted one matches the panel now shown.
            PainelSiglas.PintarSeletorVistas(_segVistaConexao, vista);
        }

        /// <summary>Lê as linhas chave=valor das condições do cfg para a lista viva.</summary>
        private void _CarregarCondicoesConexao()
        {
            // A fresh list on every call, so reloading replaces the conditions instead of
            // appending to them.
            _condicoesConexao = new List<CondicaoPeca>();
            string path = _cfgSalvarTeste ?? _CfgPath;
            // A missing cfg file leaves an empty list rather than null, so the view shows its
            // empty notice.
            if (!File.Exists(path)) return;
            foreach (var linha in CfgTexto.LerLinhas(path))
            {
                // Only lines with the condition prefix count. For "conexao_condicao=..." the
                // 17-character prefix is cut off and the rest is handed to
                // CondicaoPeca.Desserializar.
                if (!linha.StartsWith(CFG_KEY_CONDICAO_CONEXAO)) continue;
                var cond = CondicaoPeca.Desserializar(linha.Substring(CFG_KEY_CONDICAO_CONEXAO.Length));
                // Lines that fail to parse (a null result) are dropped without any message.
                if (cond != null) _condicoesConexao.Add(cond);
            }
        }

        /// <summary>Lista de linhas chave=valor das condições de conexão, para o _EscreverCfg.</summary>
        internal List<string> LinhasCondicoesConexaoParaSalvar()
        {
            // Returns null when the conditions were never loaded, which differs from an empty list
            // (loaded, with zero conditions).
            if (_condicoesConexao == null) return null;
            // One prefixed line per condition, in list order. This is the same format
            // _CarregarCondicoesConexao reads, so the order survives a save and reload.
            return _condicoesConexao
                .Select(c => CFG_KEY_CONDICAO_CONEXAO + c.Serializar())
                .ToList();
        }

        /// <summary>Redesenha os cards da vista Condições e o contador/aviso vazio.</summary>
        private void _RefreshCondicoesConexao()
        {
            if (_stackCondicoesConexao == null || _condicoesConexao == null) return;
            // Every card is rebuilt from scratch, so edits and deletions show only after this
            // redraw.
            _stackCondicoesConexao.Children.Clear();
            foreach (var cond in _condicoesConexao.ToList())
                _stackCondicoesConexao.Children.Add(_CriarCardCondicaoConexao(cond));
            // The count feeds the header text and decides which element is visible. With n = 0 the
            // empty notice shows and the scroll area is hidden; with n = 2 the header reads
            // "Condições de tag (2)" and the scroll area is shown.
            int n = _condicoesConexao.Count;
            if (_lblCondicoesConexao != null)
                _lblCondicoesConexao.Text = "Condições de tag (" + n + ")";
            if (_vazioCondicoesConexao != null)
                _vazioCondicoesConexao.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_rolagemCondicoesConexao != null)
                _rolagemCondicoesConexao.Visibility = n == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Card de leitura de uma condição: nome, tag da biblioteca, editar/excluir.</summary>
        private UIElement _CriarCardCondicaoConexao(CondicaoPeca cond)
        {
            // The tag-name colour and the button brushes below depend on whether the dark theme is
            // active.
            bool escuro = ArtemisTheme.IsEscuro;
            var corTag = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(escuro ? "#6FB3FF" : "#1E50A0"));
            var pillBgRest = ArtemisTheme.InputFundoBrush;
            var card = new Border
            {
                Margin = new Thickness(0, 3, 0, 3),
                Padding = new Thickness(10, 8, 10, 8),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var textos = new StackPanel();
            textos.Children.Add(new TextBlock
            {
                Text = cond.Nome, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            textos.Children.Add(new TextBlock
            {
                Text = "Tag: " + cond.TagFamiliaNome, FontSize = 10, Foreground = corTag,
                Margin = new Thickness(0, 2, 0, 0)
            });
            // Summary line: zero rules gives "Sem regras", three rules give "3 regra(s) — "
            // followed by the condition's OperadorLogico.
            string resumo = cond.Regras.Count == 0
                ? "Sem regras"
                : cond.Regras.Count + " regra(s) — " + cond.OperadorLogico;
            textos.Children.Add(new TextBlock
            {
                Text = resumo, FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(textos, 0);
            grid.Children.Add(textos);

            var btns = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };

            // Builds one action button, a transparent Button wrapping a rounded pill that holds an
            // icon-font glyph and a label. It returns both, and the pill's background and border
            // are swapped on hover.
            Func<string, string, SolidColorBrush, SolidColorBrush, SolidColorBrush, SolidColorBrush, (Button Root, Border Pill)> acao =
                (glyph, label, border, fg, hoverBg, hoverBd) =>
                {
                    var wrap = new Button
                    {
                        Padding = new Thickness(0),
                        BorderThickness = new Thickness(0),
                        Background = Brushes.Transparent,
                        Cursor = Cursors.Hand,
                        Margin = new Thickness(0, 0, 6, 0)
                    };
                    var pill = new Border
                    {
                        CornerRadius = new CornerRadius(6),
                        BorderBrush = border,
                        BorderThickness = new Thickness(1),
                        Background = pillBgRest,
                        Padding = new Thickness(10, 5, 10, 5)
                    };
                    var txt = new StackPanel { Orientation = Orientation.Horizontal };
                    txt.Children.Add(new TextBlock
                    {
                        Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        FontSize = 11, Foreground = fg, VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 5, 0)
                    });
                    txt.Children.Add(new TextBlock
                    {
                        Text = label, FontSize = 10, FontWeight = FontWeights.SemiBold,
                        Foreground = fg, VerticalAlignment = VerticalAlignment.Center
                    });
                    pill.Child = txt;
                    wrap.Content = pill;
                    // Mouse leave restores the resting background and the original border brush,
                    // undoing the hover colours set on enter.
                    wrap.MouseEnter += (s, e) => { pill.Background = hoverBg; pill.BorderBrush = hoverBd; };
                    wrap.MouseLeave += (s, e) => { pill.Background = pillBgRest; pill.BorderBrush = border; };
                    return (wrap, pill);
                };

            var editBorder = escuro
                ? new SolidColorBrush(Color.FromRgb(46, 85, 142))
                : new SolidColorBrush(Color.FromRgb(209, 213, 219));
            var editFg = escuro ? (SolidColorBrush)ArtemisTheme.AccentBrush : new SolidColorBrush(Color.FromRgb(20, 100, 190));
            var editHoverBg = escuro ? new SolidColorBrush(Color.FromRgb(30, 46, 85)) : new SolidColorBrush(Color.FromRgb(238, 244, 255));
            var editHoverBd = new SolidColorBrush(Color.FromRgb(20, 100, 190));

            var delBorder = escuro
                ? new SolidColorBrush(Color.FromRgb(110, 42, 42))
                : new SolidColorBrush(Color.FromRgb(252, 165, 165));
            var delFg = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            var delHoverBg = escuro ? new SolidColorBrush(Color.FromRgb(74, 31, 31)) : new SolidColorBrush(Color.FromRgb(254, 226, 226));
            var delHoverBd = new SolidColorBrush(Color.FromRgb(220, 38, 38));

            // The glyphs come from the Segoe MDL2 Assets font set in the factory. The returned
            // pill is not needed here, so it is discarded.
            var (editRoot, _) = acao("\uE70F", "Editar", editBorder, editFg, editHoverBg, editHoverBd);
            var (delRoot, _) = acao("\uE74D", "Excluir", delBorder, delFg, delHoverBg, delHoverBd);
            // The last button drops the right margin that the factory gives every button.
            delRoot.Margin = new Thickness(0);

            btns.Children.Add(editRoot);
            btns.Children.Add(delRoot);
            Grid.SetColumn(btns, 1);
            grid.Children.Add(btns);
            card.Child = grid;

            // Editing opens the dialog on this card's condition and puts the result in that
            // condition's slot, so its priority position in the list is kept.
            editRoot.Click += (s, e) =>
            {
                var editada = _AbrirDialogCondicaoConexao(cond);
                if (editada != null)
                {
                    int idx = _condicoesConexao.IndexOf(cond);
                    // If the condition is no longer found in the list (index -1), nothing is
                    // replaced, but the view is still redrawn.
                    if (idx >= 0) _condicoesConexao[idx] = editada;
                    _RefreshCondicoesConexao();
                }
            };
            // Deletes at once, with no confirmation. Removing an item that is already gone leaves
            // the list unchanged.
            delRoot.Click += (s, e) =>
            {
                _condicoesConexao.Remove(cond);
                _RefreshCondicoesConexao();
            };
            return card;
        }

        /// <summary>Valores distintos de um parametro amostrado dos fittings de tubo do modelo.</summary>
        private List<string> _ObterValoresParametroConexao(string nomeParametro)
        {
            // Case-insensitive set: "Agua" and "AGUA" count once, and the spelling met first is
            // kept.
            var vistos = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                // Amostra até 500 fittings de tubo do modelo.
                var tags = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PipeFitting)
                    .WhereElementIsNotElementType()
                    .Take(500)
                    .ToList();
                foreach (var elem in tags)
                {
                    // Three names are handled specially. "Nome da familia" and "Tipo da familia"
                    // read the family and type names of a FamilyInstance; any other element gives
                    // an empty string and is skipped.
                    if (nomeParametro == "Nome da familia")
                    {
                        string nf = (elem as FamilyInstance)?.Symbol?.Family?.Name ?? "";
                        if (!string.IsNullOrEmpty(nf)) vistos.Add(nf);
                    }
                    else if (nomeParametro == "Tipo da familia")
                    {
                        string nt = (elem as FamilyInstance)?.Symbol?.Name ?? "";
                        if (!string.IsNullOrEmpty(nt)) vistos.Add(nt);
                    }
                    else if (nomeParametro == "Sistema")
                    {
                        // For "Sistema", only parameters with that exact name and string storage
                        // are read.
                        foreach (Parameter sis in elem.Parameters)
                        {
                            if (sis?.Definition?.Name == "Sistema"
                                && sis.StorageType == StorageType.String)
                            {
                                string s = sis.AsString();
                                if (!string.IsNullOrEmpty(s)) vistos.Add(s);
                            }
                        }
                    }
                    else
                    {
                        // Any other name matches parameters by exact name. Integers become their
                        // decimal text, doubles use AsValueString (the formatted value with
                        // units), and any other storage type is ignored.
                        foreach (Parameter p in elem.Parameters)
                        {
                            if (p?.Definition?.Name != nomeParametro) continue;
                            string v = p.StorageType == StorageType.String ? p.AsString()
                                     : p.StorageType == StorageType.Integer ? p.AsInteger().ToString()
                                     : p.StorageType == StorageType.Double ? p.AsValueString()
                                     : null;
                            if (!string.IsNullOrEmpty(v)) vistos.Add(v);
                        }
                    }
                }
            }
            catch { }
            // Returns the distinct values sorted with the default string ordering, or an empty
            // list if none were found.
            return vistos.OrderBy(v => v).ToList();
        }

        /// <summary>Importa família do .rfa, acrescenta na lista e devolve o nome dela (ou null).</summary>
        private string _ImportarFamiliaDaCondicao(Window dono)
        {
            // The owner window falls back to the page window. The import is limited to the
            // pipe-fitting tag category, and _familias is passed by ref so it can be updated.
            string colocada = BotaoImportarFamilia.Importar(_doc, dono ?? _window, ref _familias,
                BotaoImportarFamilia.DaCategoria(CATEGORIA_FILTRO), "uma tag de conexões");
            // Only a placed family is added to the visible list. A null result leaves the list
            // alone and is returned as is.
            if (colocada != null)
                BotaoImportarFamilia.AcrescentarNaLista(_lstFamilias, colocada);
            return colocada;
        }
    }
}
