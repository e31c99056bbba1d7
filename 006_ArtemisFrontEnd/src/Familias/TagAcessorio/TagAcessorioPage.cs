/*
 * Sets up a page for choosing and configuring pipe accessory tag families (category
 * OST_PipeAccessoryTags) in a Revit project. The constructor first gathers families, then loads
 * saved settings for methods, disciplines, conditions and siglas, then collects project systems
 * and pipe families, and only then builds the UI, timing each step with DiagAba.Passo. A family
 * document may be kept open to render a preview; it is closed when the window closes or the page
 * unloads. Reaproveitar lets an already built page be attached to a new window, rehooking preview
 * cleanup and asking for the preview again.
 */
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using File = System.IO.File;
using WpfBinding = System.Windows.Data.Binding;
using WpfBrush = System.Windows.Media.Brush;
using WpfBorder = System.Windows.Controls.Border;
using WpfBrushConverter = System.Windows.Media.BrushConverter;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDispatcherPriority = System.Windows.Threading.DispatcherPriority;
using WpfGrid = System.Windows.Controls.Grid;
using WpfGridUnitType = System.Windows.GridUnitType;
using WpfImage = System.Windows.Controls.Image;
using WpfKeyEventHandler = System.Windows.Input.KeyEventHandler;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKey = System.Windows.Input.Key;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfPanel = System.Windows.Controls.Panel;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfSlider = System.Windows.Controls.Slider;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfStretch = System.Windows.Media.Stretch;
using WpfStyle = System.Windows.Style;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfWindow = System.Windows.Window;

namespace Artemis.FrontEnd.Familias.TagAcessorio
{
    public partial class TagAcessorioPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
    {
        /// <summary>
        /// Project document. _FamiliasDeTag resolves family symbols through it and returns null
        /// when it is null.
        /// </summary>
        private readonly Document _doc;
        private WpfWindow _window;
        private System.Windows.UIElement _root;
        private List<FamiliaInfo> _familias;

        /// <summary>
        /// Selected family. When set, it takes priority over saved preferences in
        /// _FamiliaDasPreferencias, and Reaproveitar only asks for the preview again when it is
        /// non-null.
        /// </summary>
        private FamiliaInfo _famSelecionada;
        /// <summary>
        /// Open family document and its view, used for the preview. Both are passed by ref to
        /// EditarFamiliaAction.FecharFamiliaAberta so that call can update them when closing.
        /// </summary>
        private Document _familyDocAberto;
        private View _viewPreviewAberta;
        public string FamiliaSelecionada { get; private set; }
        public Dictionary<string, string> TiposPorDisciplina { get; private set; }
        private Dictionary<string, string> _discSalvasCfg = new Dictionary<string, string>();
        private string _famSalvaCfg;
        private string _tipoSalvoCfg;
        /// <summary>
        /// Reaproveitar sets this to true around its own call to _OnPreviewTipoChanged, then puts
        /// back the previous value.
        /// </summary>
        private bool _suppressTipoPersist;
        /// <summary>
        /// Category that filters which families count as accessory tags, both in _FamiliasDeTag and
        /// when importing a family.
        /// </summary>
        private const BuiltInCategory CATEGORIA_FILTRO = BuiltInCategory.OST_PipeAccessoryTags;

        private WpfListBox _lstFamilias;
        private WpfTextBox _txtBuscaFamilia;
        private WpfTextBlock _lblInfo;
        private WpfTextBlock _lblPreviewVazio;
        private WpfBorder _panelPreviewTag;
        private WpfImage _imgPreview;
        private WpfTextBlock _lblTagNome;
        private WpfTextBlock _lblTagTipo;
        private WpfComboBox _cmbPreviewTipo;
        private WpfTextBlock _lblMapeamentoVazio;
        private WpfTextBlock _lblMapeamentoHeader;
        private System.Windows.Controls.ScrollViewer _panelMapeamento;
        private WpfBorder _btnOrgSistema;
        private WpfBorder _btnOrgFamilia;
        private WpfStackPanel _stackMapeamento;
        private WpfStackPanel _stackCondicoes;

        // Siglas de disciplina (painel partilhado com a tag de peca)
        private PainelSiglas _painelSiglas;
        // excecoes ("NAO marcar")
        internal PainelExcecoes _painelExcecoes;
        private List<FiltroIgnorar> _excecoesLidas;  // o que veio do disco
        private string _excecoesLegado;   // string "IGN|Cat|Nome|desde;"
        private TabelaSiglas _tabelaSiglas;
        private Action _aoRestaurarTudo;
        /// <summary>
        /// The setter stores the callback and also passes it to _painelSiglas if that panel already
        /// exists. The getter returns only the stored field.
        /// </summary>
        public Action AoRestaurarTudo
        {
            get { return _aoRestaurarTudo; }
            set { _aoRestaurarTudo = value; if (_painelSiglas != null) _painelSiglas.AoRestaurarTudo = value; }
        }

        /// <summary>
        /// Resets in a fixed order: the siglas panel back to factory values (skipped when the panel
        /// is null), then the default family, then the density setting.
        /// </summary>
        public void AposRestaurarTudo()
        {
            if (_painelSiglas != null) _painelSiglas.RestaurarFabrica();
            _RestaurarFamiliaPadrao();
            _RestaurarDensidadeDeFabrica();
        }

        private string _famLegadaCfg;   // string antiga (so primeiro valor) vista por versao anterior
        private bool _restaurandoFamilia;
        private bool _descartarLegadaAoSalvar;

        // poluição visual
        private WpfSlider _sliderPoluicao;
        private WpfTextBlock _lblPoluicaoValor;
        private WpfBorder _badgePoluicao;

        // Metodos de implantacao
        private const string _cfgPrefix = "metodo_acessorio";
        /// <summary>
        /// Starts from the factory default stored under "poluicao_acessorio", or 50 when that key
        /// gives nothing.
        /// </summary>
        private int _poluicaoVisual = PadraoFabrica.ValorInt("poluicao_acessorio", 50);
        /// <summary>
        /// Sets of selected methods, grouped by a string key.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _metodosSelecionados = new Dictionary<string, HashSet<string>>();
        private WpfStackPanel _stackPlantaBaixa;
        private WpfStackPanel _stackCorte;
        private WpfStackPanel _stackElevacao;
        private WpfStackPanel _stackVista3D;
        private WpfBorder _btnPlantaBaixa;
        private WpfBorder _btnCorte;
        private WpfBorder _btnElevacao;
        private WpfBorder _btnVista3D;

        // Vinculacao e ordem hierarquica
        private bool _orgModoSistema = true;
        /// <summary>
        /// Optional hook. _FecharPreview calls it with the reason text before closing the family
        /// document.
        /// </summary>
        private Action<string> _fecharPreviewTeste;
        private string _cfgTeste;
        private const string CFG_KEY_CONDICAO = "acessorio_condicao=";
        private List<string> _sistemasProjeto = new List<string>();
        private List<string> _familiasTuboProjeto = new List<string>();
        private List<CondicaoPeca> _condicoes = new List<CondicaoPeca>();
        private readonly Dictionary<string, WpfComboBox> _cmbDisc = new Dictionary<string, WpfComboBox>();
        internal const string AMOSTRA_SIGLA = "VMT";
        internal const string AMOSTRA_DIAMETRO = "ø 2.1/2\"";
        internal const string AMOSTRA_ALTURA = "h=+1.80";
        private static System.Windows.Media.DrawingImage _previaTagCache; // uma RenderizarFamilia por vida do processo
        // aba "Densidade visual": um PNG de apoio (assets/) + uma legenda por contagem de tipos (totais do modelo)
        private WpfImage _imgPreviewDensidade;
        private WpfStackPanel _avisoPreviewDensidade;
        private WpfTextBlock _lblResumoDensidade;
        private WpfGrid _gridLegendaDensidade;
        private WpfTextBlock[] _lblContaTipo;
        private bool _previewDensidadeEhImagem;

        /// <summary>
        /// The order matters: _Build needs the families, settings and systems already loaded.
        /// _FecharPreviewAoSair and _DiagCarregado read _root, which only exists after _Build.
        /// </summary>
        public TagAcessorioPage(Document doc, WpfWindow window)
        {
            _doc = doc;
            _window = window;
            using (DiagAba.Passo("TagAcessorio", "construtor"))
            {
                using (var etapa = DiagAba.Passo("TagAcessorio", "coleta de familias (ColetarFamiliasAction)")) { _familias = ColetarFamiliasAction.Execute(doc); }
                using (var etapa = DiagAba.Passo("TagAcessorio", "cfg: metodos, disciplinas, condicoes, siglas")) { CarregarMetodos(); CarregarDisciplinas(); CarregarCondicoes(); _CarregarSiglas(); }
                using (var etapa = DiagAba.Passo("TagAcessorio", "coleta de sistemas e familias de tubo")) { _ColetarSistemasEFamilias(); }
                using (var etapa = DiagAba.Passo("TagAcessorio", "_Build (XAML, lista, familia salva -> preview, PainelSiglas)")) { _Build(); }
                _FecharPreviewAoSair();
                _DiagCarregado("TagAcessorio");
            }
        }

        // mede quando a aba de fato aparece (Loaded + primeiro ocio da UI)
        void _DiagCarregado(string aba)
        {
            // If no FrameworkElement root has been built, nothing is measured.
            var fe = _root as System.Windows.FrameworkElement;
            if (fe == null) return;
            var rel = Stopwatch.StartNew();
            System.Windows.RoutedEventHandler h = null;
            h = (s, e) =>
            {
                // The handler removes itself so the timing is logged only on the first Loaded.
                fe.Loaded -= h;
                DiagAba.Linha("   " + aba + ": Loaded " + rel.ElapsedMilliseconds + " ms depois do construtor");
                // ContextIdle priority delays this second log until the dispatcher has handled
                // higher-priority work, which gives the time to the first idle moment.
                fe.Dispatcher.BeginInvoke(new Action(() =>
                    DiagAba.Linha("   " + aba + ": 1o ocio da UI depois do Loaded em " + rel.ElapsedMilliseconds + " ms")), WpfDispatcherPriority.ContextIdle);
            };
            fe.Loaded += h;
        }

        // fecha o documento da preview se o usuario navega embora (o motor do Revit nao sai sozinho)
        void _FecharPreviewAoSair()
        {
            // There are two triggers, closing the window and unloading the page. Either one can
            // close the preview.
            if (_window != null) _window.Closed += (s, e) => _FecharPreview("janela fechada");
            var fe = _root as System.Windows.FrameworkElement;
            if (fe != null) fe.Unloaded += (s, e) => _FecharPreview("pagina fora da tela");
        }

        void _FecharPreview(string motivo)
        {
            if (_fecharPreviewTeste != null) _fecharPreviewTeste(motivo);
            EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
        }

        void _CarregarSiglas()
        {
            _tabelaSiglas = RegrasSigla.Carregar(CategoriaSigla.Acessorio);
        }

        // Familias do projeto que servem na tag DE ACESSORIO (familia dos symbols).
        // Sem isso o campo Escopo do gerador de siglas nao consegue isolar a familia.
        IList<Artemis.FrontEnd.Familias.Siglas.FamiliaDeTagOpcao> _FamiliasDeTag()
        {
            // Returns null, not an empty list, when the document or the family list is missing.
            if (_doc == null || _familias == null) return null;
            var lista = new List<Artemis.FrontEnd.Familias.Siglas.FamiliaDeTagOpcao>();
            foreach (var fam in _familias)
            {
                // Families with no first symbol id are skipped.
                if (fam == null || fam.PrimeiroSimboloId == null) continue;
                FamilySymbol sym = null;
                // Any exception from GetElement is swallowed, leaving sym null. ServeNaAba then
                // decides whether the family is kept.
                try { sym = _doc.GetElement(fam.PrimeiroSimboloId) as FamilySymbol; } catch { }
                if (!Artemis.FrontEnd.Familias.Actions.TagMulticategoriaRevit.ServeNaAba(sym, CATEGORIA_FILTRO)) continue;
                // Tipos is copied into a new list, so the option does not share the family's list
                // instance.
                lista.Add(new Artemis.FrontEnd.Familias.Siglas.FamiliaDeTagOpcao { Nome = fam.Nome, Tipos = new List<string>(fam.Tipos) });
            }
            return lista;
        }

        string _ImportarFamiliaDaCondicao(WpfWindow dono)
        {
            // _familias is passed by ref so the import can update the page's family list. If no
            // owner window is given, the page's window is used.
            var importada = BotaoImportarFamilia.Importar(_doc, dono ?? _window, ref _familias, BotaoImportarFamilia.DaCategoria(CATEGORIA_FILTRO), "uma tag de acessórios de tubulação");
            // The list box is only extended when an import actually returned a name.
            if (importada != null) BotaoImportarFamilia.AcrescentarNaLista(_lstFamilias, importada);
            return importada;
        }

        string _FamiliaDasPreferencias()
        {
            // The selected family wins. Otherwise the saved value, with the legacy value passed in
            // as well, is resolved by ValorDaPreferencia and then FamiliaEfetiva.
            if (_famSelecionada != null) return _famSelecionada.Nome;
            return TagConexaoPadrao.FamiliaEfetiva(CategoriaTagRaltaTix.Acessorio, TagConexaoPadrao.ValorDaPreferencia(_famSalvaCfg, _famLegadaCfg));
        }

        /// <summary>
        /// Returns the trimmed text before the first '='. For example, " acessorio_condicao =x"
        /// gives "acessorio_condicao". "=x" gives null because the '=' is at index 0. A line
        /// without '=' also gives null.
        /// </summary>
        static string _ChaveDaLinha(string linha)
        {
            if (string.IsNullOrEmpty(linha)) return null;
            int i = linha.IndexOf('=');
            if (i <= 0) return null;
            return linha.Substring(0, i).Trim();
        }

        public System.Windows.UIElement GetContent() { return _root; }

        /// <summary>
        /// Returns false when no window is given or the page has never built its root. In that case
        /// the caller cannot reuse the page.
        /// </summary>
        public bool Reaproveitar(WpfWindow janela)
        {
            if (janela == null || _root == null) return false;
            _window = janela;
            // Hooks preview cleanup to the new window, because the constructor's hook belongs to
            // the previous window.
            _window.Closed += (s, e) => _FecharPreview("janela fechada");
            // The preview is only asked for again when a family is selected, which is what the
            // lambda checks.
            PreviaMotor.RepedirAoVoltar("TagAcessorio", _imgPreview, () => _famSelecionada != null, () =>
            {
                // The handler is called with null sender and args. The finally block restores the
                // flag even if the handler throws.
                var s = _suppressTipoPersist; _suppressTipoPersist = true;
                try { _OnPreviewTipoChanged(null, null); }
                finally { _suppressTipoPersist = s; }
            });
            return true;
        }
    }
}
