/*
 * Holds the state of a WPF page that works against a Revit document, with the tag category fixed
 * to electrical equipment tags. The constructor stores the document and window, loads the family
 * list, then runs its loading steps and the build step in a fixed order. GetContent hands the
 * built root element to the host. The control fields are nullable, so they start as null until
 * assigned.
 */
#region Namespaces
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
#endregion

namespace Artemis.FrontEnd.Familias.TagEquipEle
{
    public partial class TagEquipElePage : ITagPage
    {
        /// <summary>
        /// Readonly, so the constructor is the only place these are assigned; every later step
        /// reuses the same document and window.
        /// </summary>
        private readonly Document     _doc;
        private readonly Window       _window;
        private          UIElement?   _root;

        /// <summary>
        /// Has no initializer; the constructor fills it from the collected families before any
        /// later step runs.
        /// </summary>
        private List<FamiliaInfo>     _familias;
        private FamiliaInfo?          _famSelecionada;
        private Document?             _familyDocAberto;
        private View?                 _viewPreviewAberta;

        private string? _famSalvaCfg;
        private string? _tipoSalvoCfg;
        private Dictionary<string, string> _discSalvasCfg = new();
        private bool _suppressTipoPersist;

        /// <summary>
        /// The Revit built-in category for electrical equipment tags, fixed at compile time.
        /// </summary>
        private const BuiltInCategory CATEGORIA_FILTRO = BuiltInCategory.OST_ElectricalEquipmentTags;

        public string?                    FamiliaSelecionada { get; private set; }
        public Dictionary<string, string> TiposPorDisciplina { get; private set; }

        private ListBox?      _lstFamilias;
        private TextBlock?     _lblInfo;
        private TextBlock?    _lblPreviewVazio;
        private Border?       _panelPreviewTag;
        private Image?        _imgPreview;
        private TextBlock?    _lblTagNome;
        private TextBlock?    _lblTagTipo;
        private ComboBox?     _cmbPreviewTipo;
        /// <summary>
        /// Keyed by string and starts empty, so lookups before it is filled find nothing.
        /// </summary>
        private readonly Dictionary<string, ComboBox> _cmbDisc = new();

        private TextBlock?     _lblMapeamentoVazio;
        private TextBlock?     _lblMapeamentoHeader;
        private ScrollViewer?  _panelMapeamento;
        private Border?        _btnOrgSistema;
        private Border?        _btnOrgFamilia;
        private StackPanel?    _stackMapeamento;
        /// <summary>
        /// Starts true, so the first state of this flag is the one whose name refers to the system.
        /// </summary>
        private bool           _orgModoSistema = true;
        private List<string>   _sistemasProjeto     = new();
        private List<string>   _familiasTuboProjeto = new();
        private const string   _cfgPrefix = "metodo_equip_ele";

        // == Polui??o visual =============================================
        private Slider?     _sliderPoluicao;
        private TextBlock?  _lblPoluicaoValor;
        private Border?     _badgePoluicao;
        private StackPanel? _stackCondicoes;
        /// <summary>
        /// Starts at 50 until another value is assigned.
        /// </summary>
        private int         _poluicaoVisual = 50;

        // == Metodos de tag - multi-select ===============================
        private readonly Dictionary<string, HashSet<string>> _metodosSelecionados = new();

        // == Condi??es ====================================================
        private List<CondicaoPeca> _condicoes = new();

        private StackPanel? _stackPlantaBaixa;
        private StackPanel? _stackCorte;
        private StackPanel? _stackElevacao;
        private StackPanel? _stackVista3D;

        private Border? _btnPlantaBaixa;
        private Border? _btnCorte;
        private Border? _btnElevacao;
        private Border? _btnVista3D;

        /// <summary>
        /// The family list is collected first, then the loading steps run, and _Build runs last.
        /// </summary>
        public TagEquipElePage(Document doc, Window window)
        {
            _doc     = doc;
            _window  = window;
            _familias = ColetarFamiliasAction.Execute(doc);
            CarregarMetodos();
            CarregarDisciplinas();
            _ColetarSistemasEFamilias();
            _Build();
        }

        /// <summary>
        /// The null-forgiving operator only silences the compiler, so this returns null if _root
        /// was never assigned.
        /// </summary>
        public UIElement GetContent() => _root!;
    }
}
