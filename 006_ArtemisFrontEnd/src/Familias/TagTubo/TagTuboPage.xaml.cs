/*
 * Builds the pipe-tag page inside a Revit add-in as a WPF element tree and keeps the tag models of
 * each tab group in memory. The constructor collects the document's families, loads the page's
 * settings and builds the layout, then hooks shutdown so the preview family document closes when
 * the page leaves the screen. The tabs are not stored separately; they are derived from _sessoes
 * every time they are needed. Each group keeps its own model list in _listas and its own selected
 * index in _selecao, and both are keyed by the current group id that _Grupo returns.
 * _MontarSeletor rebuilds the tab selector whenever the set of sessions changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Preferencias;
using ModelosTag = Artemis.FrontEnd.Shared.ModelosTagTubo;
using SessoesTag = Artemis.FrontEnd.Shared.SessoesTagTubo;
using Shapes = System.Windows.Shapes;
using Grid = System.Windows.Controls.Grid;
using Point = System.Windows.Point;
using Visibility = System.Windows.Visibility;

namespace Artemis.FrontEnd.Familias.TagTubo {
    /// <summary>
    /// Aba de etiqueta de tubo: modelos de etiqueta por grupo (abas "Com
    /// inclinação", "Sem inclinação" e as sessões criadas pelo usuário),
    /// cartão de densidade e prévia ao lado da lista.
    /// </summary>
    public partial class TagTuboPage : ITagPage, IParteRestauravel {

        private readonly Document _doc;
        /// <summary>
        /// Host window. Its Closed event closes the preview and also shuts down the preview
        /// scheduler.
        /// </summary>
        private Window _window;
        /// <summary>
        /// Root of the page, returned by GetContent. Its Unloaded event also closes the preview.
        /// </summary>
        private Grid _root;
        private List<Shared.FamiliaInfo> _familias;

        public string FamiliaSelecionada { get; private set; }
        public Dictionary<string, string> TiposPorDisciplina { get; private set; }

        private const BuiltInCategory CATEGORIA_FILTRO =
            BuiltInCategory.OST_PipeTags;

        // Sessões: definições (Id, Nome exibido na aba, Usar). As ABAS são
        // derivadas daqui (SessoesTag.Grupos), não escritas à parte.
        internal List<Shared.SessaoTagTubo> _sessoes;
        internal int _ultimoIdSessao = 0;

        private const string FORMATO_ARRASTE = "ArtemisModeloTagTubo";
        private Point _arrastePartida;
        /// <summary>
        /// Segment borders of the group selector, in the same order as _idsAbas.
        /// </summary>
        internal Border[] _segsGrupo;
        internal StackPanel _lista;
        private ScrollViewer _rolagem;
        private Grid _cabecalhoLista;
        private TextBlock _lblContagem;
        internal Border _btnNovo;
        private Border _hostSeletor;
        private Grid _topo;
        internal ScrollViewer _rolagemAbas;
        private Border _hostBarraLinha1;
        internal Border _btnAbasEsq;
        internal Border _btnAbasDir;
        /// <summary>
        /// Snapshot of the tab ids taken at the last selector rebuild. The click callback indexes
        /// this array, so segment i always maps to the id that was shown at position i.
        /// </summary>
        internal string[] _idsAbas;
        internal Border _btnNovaSessao;
        internal FrameworkElement _barraSessao;
        internal Border[] _segsUsar;
        internal Border _btnSessaoEsq;
        internal Border _btnSessaoDir;
        internal Border _btnRenomearSessao;
        internal Border _btnRemoverSessao;
        internal Border _avisoRepetidos;
        private TextBlock _lblAvisoRepetidos;
        private Border _avisoDetalhe;
        private StackPanel _avisoDetalheLinhas;
        private Shapes.Path _avisoChevron;
        internal PopupAviso _avisoPopup;
        private bool _pilulaApertada;
        internal bool _padraoD284NaCarga;
        internal string _avisoPadraoD284;
        private TextBlock _lblPrevNome;
        internal Image _imgPrevia;
        internal Image _imgPreviaNeg;
        internal PapelNoTubo _papelPrevPos;
        internal PapelNoTubo _papelPrevNeg;
        internal AjusteTagTuboUi _ajPrevPos;
        internal AjusteTagTuboUi _ajPrevNeg;
        internal AgendaPreviaNoTubo _agendaPrevia;
        internal EditorModeloTagTubo _editorAberto;
        internal TextBlock _lblResFamilia;
        internal TextBlock _lblResPositivo;
        internal TextBlock _lblResNegativo;
        internal TextBlock _lblResPosicao;
        private Border _hostResCondicoes;
        internal Border _btnEditarPrevia;
        private Document _famDocAberto;
        private View _viewPrevAberta;
        private string _famDocNome;
        private string _cfgTeste;
        private Dictionary<string, System.Windows.Media.ImageSource> _previasTeste;
        private Func<string, string, string, string, PreviaNoTubo> _previaNoTuboTeste;
        private Func<string, string, string, string, double, PreviaNoTubo> _previaNoTuboOffsetTeste;
        private Action<string> _fecharPreviewTeste;
        /// <summary>
        /// Used twice: as the left margin of the session bar host and as the width of the gap
        /// column between the models and the preview.
        /// </summary>
        private const double FOLGA_BARRA_SESSAO = 16;
        private const double TOL_ABAS = 1.5;
        private Window _janelaEditor;
        private Func<Window, string, IDisposable> _veuEditorTeste;

        internal const string PREFIXO_COPIA_ANTIGAS = ".bak-lista-tubo-";

        // ------------------------------------------------------------ ícones
        internal const string ICO_LISTA = "M 6.5,4 L 13.5,4 M 6.5,8 L 13.5,8 M 6.5,12 L 13.5,12 M 2.8,4 L 2.9,4 M 2.8,8 L 2.9,8 M 2.8,12 L 2.9,12";
        /// <summary>
        /// Path-markup strings for icons. ICO_CHEVRON_ESQ and ICO_CHEVRON are passed to _BotaoAcao
        /// for the tab-scroll arrows.
        /// </summary>
        internal const string ICO_OLHO = "M 1.8,8 C 3.6,4.6 5.6,3.4 8,3.4 C 10.4,3.4 12.4,4.6 14.2,8 C 12.4,11.4 10.4,12.6 8,12.6 C 5.6,12.6 3.6,11.4 1.8,8 Z M 5.9,8 A 2.1,2.1 0 1 1 10.1,8 A 2.1,2.1 0 1 1 5.9,8 Z";
        internal const string ICO_MAIS = "M 6,2 L 6,10 M 2,6 L 10,6";
        internal const string ICO_LAPIS = "M 3,13 L 3,10.5 L 10.5,3 L 13,5.5 L 5.5,13 Z M 9,4.5 L 11.5,7";
        internal const string ICO_LIXEIRA = "M 3,5 L 13,5 M 6.5,5 L 6.5,3.5 L 9.5,3.5 L 9.5,5 M 4.5,5 L 5.2,13.5 L 10.8,13.5 L 11.5,5 M 7,7.5 L 7,11 M 9,7.5 L 9,11";
        internal const string ICO_DUPLICAR = "M 6,6 L 13,6 L 13,13 L 6,13 Z M 10,6 L 10,3 L 3,3 L 3,10 L 6,10";
        internal const string ICO_SETA_DIR = "M 2.5,8 L 13,8 M 9,4 L 13,8 L 9,12";
        internal const string ICO_SETA_ESQ = "M 13.5,8 L 3,8 M 7,4 L 3,8 L 7,12";
        internal const string ICO_ETIQUETA = "M 2.5,8.5 L 2.5,2.5 L 8.5,2.5 L 13.5,7.5 L 7.5,13.5 Z M 5.4,5.4 L 5.45,5.45";
        internal const string ICO_FILTRO = "M 2.5,3.5 L 13.5,3.5 L 9.3,8.5 L 9.3,13 L 6.7,11.7 L 6.7,8.5 Z";
        internal const string ICO_SENTIDOS = "M 2.5,5 L 13,5 M 10,2.5 L 13,5 L 10,7.5 M 13.5,11 L 3,11 M 6,8.5 L 3,11 L 6,13.5";
        internal const string ICO_IMPORTAR = "M 8,11 L 8,2.8 M 4.8,6 L 8,2.8 L 11.2,6 M 3,13.3 L 13,13.3";
        internal const string ICO_ATUALIZAR = "M 13.5,8 A 5.5,5.5 0 1 1 11.9,4.1 M 12.2,1.9 L 12.2,4.4 L 9.7,4.4";
        internal const string ICO_SALVAR = "M 2.8,2.8 L 11,2.8 L 13.2,5 L 13.2,13.2 L 2.8,13.2 Z M 5.2,2.8 L 5.2,6 L 10.4,6 L 10.4,2.8 M 5.2,13.2 L 5.2,9.4 L 10.8,9.4 L 10.8,13.2";
        internal const string ICO_FECHAR = "M 4,4 L 12,12 M 12,4 L 4,12";
        internal const string ICO_CHEVRON = "M 6,3.5 L 10.5,8 L 6,12.5";
        internal const string ICO_CHEVRON_ESQ = "M 10,3.5 L 5.5,8 L 10,12.5";
        internal const string ICO_AVISO = "M 8,2.6 L 14,13 L 2,13 Z M 8,6.4 L 8,9.4 M 8,11.2 L 8,11.25";

        internal const double ALTURA_PAPEL_CARTAO = 66;

        // ------------------------------------------------------------ densidade
        internal const int DENSIDADE_TUBO_PADRAO = 100;
        internal const string CHAVE_DENSIDADE_TUBO = "poluicao_tubo";
        internal const string ICO_DENSIDADE = "M 2.5,4 L 13.5,4 M 2.5,8 L 10.5,8 M 2.5,12 L 7,12";
        internal const string PREFIXO_PREVIEW_DENSIDADE_TUBO = "Artemis.PreviewDensidadeTubo.densidade_";
        private int? _densidadeTuboLida;
        private int _densidadeTubo;
        private Dictionary<string, int> _densidadePorAba;
        private HashSet<string> _densidadeAbasMexidas;
        private string _abaDaDensidadeTubo;
        private bool _sincronizandoDensidade;
        private Slider _sliderDensidadeTubo;
        private TextBlock _lblDensidadeTuboValor;
        private Border _badgeDensidadeTubo;
        private TextBlock _lblResumoDensidadeTubo;
        private TextBlock _lblAbaDensidadeTubo;
        private Func<string, string> _lerCfgDensidadeTeste;
        internal const double ALTURA_CARTAO_DENSIDADE_TUBO = 126;
        internal const double LARGURA_CONTROLE_DENSIDADE_TUBO = 300;
        internal const double ALTURA_MOLDURA_IMAGEM_TUBO = 160;
        internal const double ALTURA_CARTAO_DENSIDADE_TUBO_IMAGEM = 298;
        private bool _comImagensDensidadeTubo;
        internal const double FATOR_MAXIMO_TUBO = 3;
        internal const double ALTURA_PREVIA_DENSIDADE_TUBO = 58;
        private Canvas _previaDensidadeTubo;
        private Border _desTagTubo;
        private Shapes.Rectangle _desTuboMinimo;
        private Shapes.Rectangle _desTuboMaximo;
        private Shapes.Line _desCota;
        private Shapes.Line _desCotaIni;
        private Shapes.Line _desCotaFim;
        private Border _desFatorFundo;
        private TextBlock _lblFatorTubo;
        private Border _molduraDensidadeTubo;
        private Image _imgDensidadeTubo;
        private TextBlock _avisoDensidadeTubo;

        // ------------------------------------------------------------ fluxo invertido
        internal List<Shared.FiltroIgnorar> _inversaoFluxo;
        internal Border _btnFluxoInvertido;
        internal TextBlock _lblFluxoInvertido;
        private Shapes.Path _icoFluxoInvertido;
        internal Border _blocoFluxoInv;
        internal TextBlock _lblBlocoFluxoInv;
        internal TextBlock _lblResFluxo;
        private UIElement _rotResFluxo;
        internal DialogoFluxoInvertido _dialogoFluxoAberto;
        private Func<List<Shared.FiltroIgnorar>, List<Shared.FiltroIgnorar>> _abrirFluxoInvertidoTeste;
        internal const double ALTURA_PAPEL_FLUXO = 44;

        // ------------------------------------------------------------ restauração
        public Action AoRestaurarTudo;
        internal Border _btnRestaurar;
        internal int _restauracoesSecao;

        /// <summary>
        /// Recomputed on every read as the roaming application-data folder plus
        /// Artemis\preferencias.cfg.
        /// </summary>
        private static string _CfgPath {
            get {
                string pasta = Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData);
                return Path.Combine(pasta, "Artemis", "preferencias.cfg");
            }
        }

        /// <summary>
        /// A non-null _cfgTeste overrides the real path, so tests can read and write another file.
        /// </summary>
        private string _CfgArquivo { get { return _cfgTeste ?? _CfgPath; } }

        /// <summary>
        /// Listas de modelos, POR GRUPO (chave = id da aba).
        /// </summary>
        private Dictionary<string, List<Shared.ModeloTagTubo>> _listas =
            new Dictionary<string, List<Shared.ModeloTagTubo>>();

        /// <summary>
        /// Índice selecionado, POR ABA, para que ao trocar de grupo e voltar o
        /// modelo selecionado continue o mesmo.
        /// </summary>
        private Dictionary<string, int> _selecao =
            new Dictionary<string, int>();

        /// <summary>
        /// Raw backing field. Readers should go through _Grupo, which also turns a null or empty
        /// value into "cominc".
        /// </summary>
        private string _grupo = "cominc";

        /// <summary>
        /// Índice atualmente arrastado na lista (drag-reorder nativo).
        /// </summary>
        internal int _arrastandoDe = -1;

        private double _maxFaixaAbas = -1;

        private DateTime _avisoFechadoEm = DateTime.MinValue;

        // ------------------------------------------------------------ ui

        private List<LinhaUi> _linhasUi = new List<LinhaUi>();

        private readonly Dictionary<string, ElementId> _tuboDoGrupo =
            new Dictionary<string, ElementId>();
        private double _fatorDesenhadoTubo = 1.0;

        /// <summary>
        /// The order of these calls matters. _FecharPreviewAoSair must run after _Build, because
        /// only _Build creates _root; called any earlier, its null check would silently skip the
        /// Unloaded subscription.
        /// </summary>
        public TagTuboPage(Document doc, Window window) {
            _doc = doc;
            _window = window;
            // With no document the family list is empty, so the page can still be built outside a
            // Revit session.
            _familias = doc != null
                ? ColetarFamiliasAction.Execute(doc)
                : new List<Shared.FamiliaInfo>();
            CarregarMetodos();
            CarregarDisciplinas();
            _Build();
            _FecharPreviewAoSair();
        }

        /// <summary>
        /// Non-null after construction, because the constructor always calls _Build.
        /// </summary>
        public UIElement GetContent() {
            return _root;
        }

        /// <summary>
        /// Window close and page unload each call _FecharPreview, so it can run twice; it tolerates
        /// that because it only closes through the action and then clears the name. The second
        /// Closed handler runs after the first and ends _agendaPrevia, swallowing any exception so
        /// the window still closes.
        /// </summary>
        private void _FecharPreviewAoSair() {
            if (_window != null) {
                _window.Closed += (s, e) => _FecharPreview("janela fechada");
            }
            if (_root != null) {
                _root.Unloaded += (s, e) => _FecharPreview("pagina fora da tela");
            }
            if (_window != null) {
                _window.Closed += (s, e) => {
                    try {
                        if (_agendaPrevia != null) {
                            _agendaPrevia.Encerrar();
                        }
                    } catch {
                    }
                };
            }
        }

        /// <summary>
        /// The test hook sees the reason first. The fields go by ref so the action can update
        /// _famDocAberto and _viewPrevAberta in place. Exceptions are swallowed so that closing the
        /// preview never interrupts window or page teardown.
        /// </summary>
        private void _FecharPreview(string motivo) {
            if (_fecharPreviewTeste != null) {
                _fecharPreviewTeste(motivo);
            }
            try {
                EditarFamiliaAction.FecharFamiliaAberta(ref _famDocAberto, ref _viewPrevAberta);
            } catch {
            }
            // Cleared even when the close call threw.
            _famDocNome = null;
        }

        /// <summary>
        /// Every per-group lookup goes through this key, so an empty _grupo behaves exactly like
        /// "cominc".
        /// </summary>
        internal string _Grupo {
            get { return string.IsNullOrEmpty(_grupo) ? "cominc" : _grupo; }
        }

        /// <summary>
        /// Linear, case-insensitive search over the current tab ids. For example, ids ["cominc",
        /// "seminc", "s1"] with _grupo "SEMINC" give 1. The result is -1 when the current group is
        /// no longer a tab, such as after its session was removed.
        /// </summary>
        private int _IndiceGrupo {
            get {
                List<string> ids = _IdsDasAbas();
                for (int i = 0; i < ids.Count; i++) {
                    if (string.Equals(ids[i], _Grupo, StringComparison.OrdinalIgnoreCase)) {
                        return i;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Recomputed from _sessoes on each call, so added or renamed sessions appear at once
        /// without any cache to invalidate.
        /// </summary>
        internal List<string> _IdsDasAbas() {
            return SessoesTag.Grupos(_sessoes);
        }

        /// <summary>
        /// Returns null for a null session list or a blank grupo. It skips null entries, treats a
        /// null Id as "", and compares trimmed ids without regard to case; with duplicate ids the
        /// first match wins.
        /// </summary>
        internal Shared.SessaoTagTubo _SessaoDe(string grupo) {
            if (_sessoes == null || string.IsNullOrEmpty(grupo)) {
                return null;
            }
            foreach (Shared.SessaoTagTubo sessao in _sessoes) {
                if (sessao == null) {
                    continue;
                }
                if (string.Equals((sessao.Id ?? "").Trim(), grupo.Trim(), StringComparison.OrdinalIgnoreCase)) {
                    return sessao;
                }
            }
            return null;
        }

        internal Shared.SessaoTagTubo _SessaoAtual() {
            return _SessaoDe(_Grupo);
        }

        /// <summary>
        /// True only when grupo matches an entry in _sessoes after trimming and ignoring case.
        /// </summary>
        internal bool _EhSessao(string grupo) {
            return _SessaoDe(grupo) != null;
        }

        /// <summary>
        /// Never returns null, because the current group's list is created on first access.
        /// </summary>
        internal List<Shared.ModeloTagTubo> _Lista() {
            return _ListaDo(_Grupo, true);
        }

        /// <summary>
        /// Recreates the dictionary if it was nulled, and treats a stored null the same as a
        /// missing key. With criar set, it stores a new empty list under grupo. The dictionary uses
        /// the default string comparer, so keys here are case-sensitive, unlike the trimmed,
        /// case-insensitive matching in _SessaoDe.
        /// </summary>
        private List<Shared.ModeloTagTubo> _ListaDo(string grupo, bool criar) {
            if (_listas == null) {
                _listas = new Dictionary<string, List<Shared.ModeloTagTubo>>();
            }
            List<Shared.ModeloTagTubo> lista;
            if (_listas.TryGetValue(grupo, out lista) && lista != null) {
                return lista;
            }
            if (!criar) {
                return null;
            }
            lista = new List<Shared.ModeloTagTubo>();
            _listas[grupo] = lista;
            return lista;
        }

        /// <summary>
        /// With no stored index, the default is 0 for a non-empty list and -1 for an empty one. An
        /// index past the end is clamped to the last item: stored 5 with 3 models gives 2, and
        /// stored 0 with an empty list gives -1. The clamped value is not written back, and
        /// negative stored values come back unchanged.
        /// </summary>
        internal int _Sel {
            get {
                if (_selecao == null) {
                    _selecao = new Dictionary<string, int>();
                }
                List<Shared.ModeloTagTubo> lista = _Lista();
                int sel;
                if (!_selecao.TryGetValue(_Grupo, out sel)) {
                    sel = lista.Count > 0 ? 0 : -1;
                }
                if (sel >= lista.Count) {
                    sel = lista.Count - 1;
                }
                return sel;
            }
            // Stores the value under the current group without any range check; the getter clamps
            // it on read.
            set {
                if (_selecao == null) {
                    _selecao = new Dictionary<string, int>();
                }
                _selecao[_Grupo] = value;
            }
        }

        /// <summary>
        /// Null whenever the clamped index does not point into the list, for example with an empty
        /// list.
        /// </summary>
        private Shared.ModeloTagTubo _ModeloSelecionado() {
            List<Shared.ModeloTagTubo> lista = _Lista();
            int sel = _Sel;
            if (sel < 0 || sel >= lista.Count) {
                return null;
            }
            return lista[sel];
        }

        /// <summary>
        /// "seminc", "cominc" and a blank id get fixed labels before any session lookup, so a
        /// session using those ids still shows the fixed label. An unknown id is shown as is, and a
        /// session with a blank Nome falls back to its Id.
        /// </summary>
        internal string _RotuloGrupo(string grupo) {
            if (string.Equals(grupo, "seminc", StringComparison.OrdinalIgnoreCase)) {
                return "Sem inclinação";
            }
            if (string.IsNullOrEmpty(grupo) || string.Equals(grupo, "cominc", StringComparison.OrdinalIgnoreCase)) {
                return "Com inclinação";
            }
            Shared.SessaoTagTubo sessao = _SessaoDe(grupo);
            if (sessao == null) {
                return grupo;
            }
            return string.IsNullOrWhiteSpace(sessao.Nome) ? sessao.Id : sessao.Nome.Trim();
        }

        /// <summary>
        /// The position is normalized first; "meio" and "abaixo" get their own labels, and any
        /// other result, including unrecognized input, shows as Acima.
        /// </summary>
        internal static string _RotuloPosicao(string posicao) {
            switch (ModelosTag.NormalizarPosicao(posicao)) {
                case "meio": return "Meio";
                case "abaixo": return "Abaixo";
                default: return "Acima";
            }
        }

        /// <summary>
        /// The root has four rows: the top bar, an auto-sized row, a 10-pixel gap, and the body,
        /// which takes the remaining height.
        /// </summary>
        private void _Build() {
            _root = new Grid {
                Margin = new Thickness(10, 8, 10, 6),
                Tag = "pagina-tag-tubo"
            };
            _root.Resources = TagConexao.TagConexaoPage._EstilosDialogo(true);
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Topo: abas dos grupos, nova sessão, fluxo invertido e barra da sessão.
            Grid topo = new Grid { Tag = "topo-abas" };
            _topo = topo;
            // Columns, left to right: the scrolling tab strip, New session, the inverted-flow
            // pill, a star spacer, and the session bar, which the spacer pushes to the right edge.
            Grid linha1 = new Grid();
            linha1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linha1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linha1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _hostSeletor = new Border {
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "abas-grupo"
            };
            _rolagemAbas = new ScrollViewer {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "rolagem-abas",
                Content = _hostSeletor
            };
            // Turns vertical wheel movement into horizontal scrolling of the tabs. A Delta of 120
            // moves the offset 120 to the left. When there is nothing to scroll, the event is left
            // unhandled so it can still reach outer scroll viewers.
            _rolagemAbas.PreviewMouseWheel += (s, e) => {
                if (_rolagemAbas.ScrollableWidth <= 0) {
                    return;
                }
                _rolagemAbas.ScrollToHorizontalOffset(_rolagemAbas.HorizontalOffset - e.Delta);
                e.Handled = true;
            };

            // Both arrow buttons start collapsed. Every scroll change of the tab strip calls
            // _PintarSetasAbas to repaint them.
            _btnAbasEsq = _BotaoAcao(ICO_CHEVRON_ESQ, "Ver abas anteriores", "abas-rolar-esq", false,
                () => _RolarAbas(-1), 26);
            _btnAbasEsq.Margin = new Thickness(0, 0, 4, 0);
            _btnAbasEsq.Visibility = Visibility.Collapsed;
            _btnAbasDir = _BotaoAcao(ICO_CHEVRON, "Ver abas seguintes", "abas-rolar-dir", false,
                () => _RolarAbas(1), 26);
            _btnAbasDir.Margin = new Thickness(4, 0, 0, 0);
            _btnAbasDir.Visibility = Visibility.Collapsed;
            _rolagemAbas.ScrollChanged += (s, e) => _PintarSetasAbas();

            // The arrows sit on either side of the scroll viewer in one horizontal strip placed in
            // column 0.
            StackPanel faixaAbas = new StackPanel {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "faixa-abas"
            };
            faixaAbas.Children.Add(_btnAbasEsq);
            faixaAbas.Children.Add(_rolagemAbas);
            faixaAbas.Children.Add(_btnAbasDir);
            linha1.Children.Add(faixaAbas);

            _btnNovaSessao = _PilulaTonal("Nova sessão", "nova-sessao", _NovaSessao);
            _btnNovaSessao.Margin = new Thickness(10, 0, 0, 0);
            _btnNovaSessao.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_btnNovaSessao, 1);
            linha1.Children.Add(_btnNovaSessao);

            Border pilulaFluxo = _MontarPilulaFluxoInvertido();
            Grid.SetColumn(pilulaFluxo, 2);
            linha1.Children.Add(pilulaFluxo);

            _barraSessao = _MontarBarraSessao();
            _hostBarraLinha1 = new Border {
                Margin = new Thickness(FOLGA_BARRA_SESSAO, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = _barraSessao
            };
            Grid.SetColumn(_hostBarraLinha1, 4);
            linha1.Children.Add(_hostBarraLinha1);

            topo.Children.Add(linha1);
            // Only width changes relayout the top bar; height-only changes are ignored.
            topo.SizeChanged += (s, e) => {
                if (e.WidthChanged) {
                    _AjustarTopo();
                }
            };
            Grid.SetRow(topo, 0);
            _root.Children.Add(topo);

            _avisoRepetidos = _MontarAvisoRepetidos();
            _avisoDetalhe = _MontarDetalheAviso();

            // Corpo: coluna dos modelos (lista + densidade) e a prévia ao lado.
            Grid corpo = new Grid();
            // Body columns: a star column for the models, a gap as wide as FOLGA_BARRA_SESSAO, and
            // a fixed 360-pixel preview column.
            corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(FOLGA_BARRA_SESSAO) });
            corpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            Grid.SetRow(corpo, 3);
            _root.Children.Add(corpo);

            Grid colunaModelos = new Grid { Tag = "coluna-modelos" };
            // Models column: the model card takes the star row, followed by a 12-pixel gap and the
            // auto-height density card.
            colunaModelos.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            colunaModelos.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            colunaModelos.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumn(colunaModelos, 0);
            corpo.Children.Add(colunaModelos);

            Border cartaoModelos = _MontarCartaoModelos();
            colunaModelos.Children.Add(cartaoModelos);

            Border cartaoDensidade = _MontarCartaoDensidadeTubo();
            Grid.SetRow(cartaoDensidade, 2);
            colunaModelos.Children.Add(cartaoDensidade);

            Border cartaoPrevia = _MontarCartaoPrevia();
            Grid.SetColumn(cartaoPrevia, 2);
            corpo.Children.Add(cartaoPrevia);

            // These run last because they fill controls created above: the selector needs
            // _hostSeletor, and the full render needs the lists and cards.
            _MontarSeletor();
            _AtualizarBarraSessao();
            _RenderTudo();
        }

        /// <summary>
        /// Returns early until _Build has created the host. Each call builds a new selector from
        /// the current tab ids, with labels from _RotuloGrupo and tags "grupo-" plus the id. The
        /// click callback reads _idsAbas at click time, with a bounds check, and the current index
        /// comes from a lambda so the selector always gets the live value.
        /// </summary>
        internal void _MontarSeletor() {
            if (_hostSeletor == null) {
                return;
            }
            List<string> ids = _IdsDasAbas();
            string[] rotulos = new string[ids.Count];
            string[] tags = new string[ids.Count];
            for (int i = 0; i < ids.Count; i++) {
                rotulos[i] = _RotuloGrupo(ids[i]);
                tags[i] = "grupo-" + ids[i];
            }

            Border[] segs;
            Border seletor = PainelSiglas.CriarSeletorVistas(rotulos, tags,
                indice => {
                    string[] abas = _idsAbas;
                    if (abas != null && indice >= 0 && indice < abas.Length) {
                        _TrocarGrupo(abas[indice]);
                    }
                },
                () => _IndiceGrupo,
                out segs);

            // Only tabs backed by a session get the tooltip about their Usar flag. The loop stops
            // at the shorter of the id list and the segment array.
            for (int i = 0; i < ids.Count && i < segs.Length; i++) {
                Shared.SessaoTagTubo sessao = _SessaoDe(ids[i]);
                if (sessao != null) {
                    segs[i].ToolTip = _DicaUsar(sessao.Usar);
                }
            }

            // The segments and the id snapshot are stored together so their indexes match.
            // Painting uses the current index, which may be -1, before the top bar is relaid out
            // and the active tab is scrolled into view.
            _segsGrupo = segs;
            _idsAbas = ids.ToArray();
            seletor.HorizontalAlignment = HorizontalAlignment.Left;
            _hostSeletor.Child = seletor;
            PainelSiglas.PintarSeletorVistas(_segsGrupo, _IndiceGrupo);
            _AjustarTopo();
            _TrazerAbaAtivaAVista();
        }
    }
}
