using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Familias.TagEquipMec;

// Campos, construtor e contrato da página de tags de equipamento mecânico (como a de hidráulicos).
public partial class TagEquipMecPage : ITagPage
{
    /// <summary>
    /// Passed to EditarFamiliaAction and PreviaMotor as the source document for every preview and
    /// dialog.
    /// </summary>
    private readonly Document _doc;
    private readonly Window _window;
    private UIElement _root;

    private List<FamiliaInfo> _familias;
    private FamiliaInfo _famSelecionada;

    /// <summary>
    /// Family document and view left open by a preview; FecharFamiliaAberta closes them by ref
    /// before each new preview request.
    /// </summary>
    private Document _familyDocAberto;
    private View _viewPreviewAberta;

    public string FamiliaSelecionada { get; private set; }
    /// <summary>
    /// Filled from the mapping combos by _RefreshPrevia; keys are "&lt;system or pipe
    /// type&gt;|&lt;direction&gt;".
    /// </summary>
    public Dictionary<string, string> TiposPorDisciplina { get; private set; }

    // selfam_equip_mec / seldisc_equip_mec / seltipo_equip_mec, as chaves que o DetalharEqMec lê.
    private const string _cfgPrefix = "metodo_equip_mec";

    private Dictionary<string, string> _discSalvasCfg = new Dictionary<string, string>();
    private readonly Dictionary<string, ComboBox> _cmbDisc = new Dictionary<string, ComboBox>();

    private ListBox _lstFamilias;
    private TextBlock _lblInfo;
    private TextBlock _lblPreviewVazio;
    private Border _panelPreviewTag;
    private Image _imgPreview;
    private TextBlock _lblTagNome;
    private TextBlock _lblTagTipo;
    private ComboBox _cmbPreviewTipo;
    private TextBlock _lblMapeamentoVazio;
    private TextBlock _lblMapeamentoHeader;
    private ScrollViewer _panelMapeamento;
    private Border _btnOrgSistema, _btnOrgFamilia;
    private bool _orgModoSistema = true;
    private List<string> _sistemasProjeto = new List<string>();
    private List<string> _familiasTuboProjeto = new List<string>();
    private StackPanel _stackMapeamento;
    private StackPanel _stackCondicoes;

    private List<CondicaoPeca> _condicoes = new List<CondicaoPeca>();

    private StackPanel _stackPlantaBaixa, _stackCorte, _stackElevacao, _stackVista3D;
    private Border _btnPlantaBaixa, _btnCorte, _btnElevacao, _btnVista3D;

    /// <summary>
    /// While true, _OnPreviewTipoChanged still requests the preview but does not overwrite the
    /// saved default type.
    /// </summary>
    private bool _suppressTipoPersist;
    private string _famSalvaCfg;
    private string _tipoSalvoCfg;

    /// <summary>
    /// Keyed by prefix; each set holds the names of the layout methods ticked for it.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _metodosSelecionados = new Dictionary<string, HashSet<string>>();

    // Densidade (poluição visual) das tags, 0..100.
    private int _poluicaoVisual = 100;
    private Slider _sliderPoluicao;
    private TextBlock _lblPoluicaoValor;
    private Border _badgePoluicao;

    public TagEquipMecPage(Document doc, Window window)
    {
        _doc = doc;
        _window = window;
        // The systems and pipe types are collected here, before _Build, so the mapping combos have
        // their key lists when the page is built.
        _familias = ColetarFamiliasAction.Execute(doc);
        CarregarMetodos();
        CarregarDisciplinas();
        _ColetarSistemasEFamilias();
        _Build();
    }

    public UIElement GetContent() => _root;

    // O diálogo de condição da Tag de Peça, com as tags de equipamento mecânico.
    private CondicaoPeca _AbrirDialogCondicao(CondicaoPeca existente)
        => TagPecaPage.AbrirDialogCondicao(_doc, _window, _familias, CATEGORIA_ALVO, _ObterValoresParametro, _ImportarFamiliaDaCondicao, existente);
}
