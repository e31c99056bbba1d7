/*
 * Defines part of a Revit add-in page class that implements ITagPage, holding the Revit document,
 * the owner window, and the controls and state of its interface. The constructor keeps the
 * document and window, collects family info from the document, then runs three loading calls and a
 * build call in a fixed order. GetContent hands out the root element afterwards. Collections are
 * created where they are declared, so they already exist when those calls run.
 */
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Artemis.FrontEnd.Familias.TagEquipHidr
{
    public partial class TagEquipHidrPage : ITagPage
    {
        /// <summary>
        /// Both are readonly, so they are set only in the constructor and keep the same document
        /// and window for the page's lifetime.
        /// </summary>
        private readonly Document _doc;
        private readonly Window   _window;
        private UIElement         _root;

        private List<FamiliaInfo> _familias;
        private FamiliaInfo       _famSelecionada;

        private Document _familyDocAberto;
        private View     _viewPreviewAberta;

        /// <summary>
        /// The setter is private, so only this class can change the selected family; outside code
        /// can only read it.
        /// </summary>
        public string FamiliaSelecionada { get; private set; }

        /// <summary>
        /// A compile-time constant of the Revit category enum, cast from a raw integer rather than
        /// a named member.
        /// </summary>
        private const BuiltInCategory CATEGORIA_FILTRO = (BuiltInCategory)(-2005009);

        private const string _cfgPrefix = "metodo_equip_hidr";
        private const BuiltInCategory CATEGORIA_ELEMENTO = (BuiltInCategory)(-2008234);

        private string _cfgTeste;
        private Dictionary<string, string> _discSalvasCfg = new Dictionary<string, string>();

        /// <summary>
        /// Readable from outside but set only inside the class, like FamiliaSelecionada.
        /// </summary>
        public Dictionary<string, string> TiposPorDisciplina { get; private set; }

        // ComboBox por disciplina
        private readonly Dictionary<string, ComboBox> _cmbDisc = new Dictionary<string, ComboBox>();

        // Controles
        private ListBox    _lstFamilias;
        private TextBox    _txtBusca;
        private TextBox    _txtFiltros;
        private TextBlock  _lblInfo;
        private TextBlock  _lblPreviewVazio;
        private Border     _panelPreviewTag;
        private Image      _imgPreview;
        private TextBlock  _lblTagNome;
        private TextBlock  _lblTagTipo;
        private ComboBox   _cmbPreviewTipo;
        private TextBlock  _lblMapeamentoVazio;
        private TextBlock  _lblMapeamentoHeader;
        private ScrollViewer _panelMapeamento;
        private Border     _btnOrgSistema, _btnOrgFamilia;
        /// <summary>
        /// Starts as true, so the system mode is the initial state before any button is used.
        /// </summary>
        private bool       _orgModoSistema = true;
        private List<string> _sistemasProjeto = new List<string>();
        private List<string> _familiasTuboProjeto = new List<string>();
        private string _filtrosEquipHidr = "";
        private StackPanel _stackMapeamento;
        internal PainelExcecoes _painelExcecoes;
        private List<FiltroIgnorar> _excecoesLidas;
        private StackPanel _stackCondicoes;
        private Border     _tabBtnMapeamento, _tabBtnCondicoes;
        private Grid       _panelMapeamentoSub;
        private Border     _panelCondicoes;

        // Lista de condições
        private List<CondicaoPeca> _condicoes = new List<CondicaoPeca>();

        // Stacks de condições por vista
        private StackPanel _stackPlantaBaixa, _stackCorte, _stackElevacao, _stackVista3D;
        private Border     _btnPlantaBaixa,   _btnCorte,   _btnElevacao,   _btnVista3D;

        /// <summary>
        /// Defaults to false, as bool fields do.
        /// </summary>
        private bool _suppressTipoPersist;
        private string _famSalvaCfg;
        private string _tipoSalvoCfg;

        // Métodos selecionados por disciplina
        private readonly Dictionary<string, HashSet<string>> _metodosSelecionados
            = new Dictionary<string, HashSet<string>>();

        // ---------------------------------------------------------------
        // Construtor
        // ---------------------------------------------------------------
        public TagEquipHidrPage(Document doc, Window window)
        {
            _doc    = doc;
            _window = window;

            // Runs first, so _familias is filled before the loading and build calls below.
            _familias = ColetarFamiliasAction.Execute(doc);
            CarregarMetodos();
            CarregarDisciplinas();
            _ColetarSistemasEFamilias();
            // Called last, after every loading call above has run.
            _Build();
        }

        /// <summary>
        /// Returns the _root field as it currently stands; the constructor never assigns it
        /// directly, so its value depends on the calls above.
        /// </summary>
        public UIElement GetContent() => _root;
    }
}
