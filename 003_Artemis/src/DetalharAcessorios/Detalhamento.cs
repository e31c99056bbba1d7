/*
 * Tags pipe accessories in the active Revit view. When a deferred step is waiting for this view,
 * the command resumes that step. Otherwise it loads settings, shared parameters and tag families,
 * collects the accessories, drops those already tagged or filtered out, and maps obstacles. The
 * remaining targets are offered first to reapplication, then to block placement. Only what is left
 * goes to a placement engine: either the sweep engine, which may hand its later phases to a
 * deferred split job, or a serial chain of position, stack, cascade and overlap passes. Per-view
 * state lives in instance fields that each run fills before the placement methods read them, so
 * the order of calls in the command body matters.
 */
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace DetalharAcessorios
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// These switches are compile-time constants, so turning one on takes a rebuild rather than
        /// a setting change.
        /// </summary>
        private const bool DEBUG_OBSTACULOS = false;
        private const bool MOSTRAR_RELATORIO_LAYOUTS = false; // relatório estatístico dos cenários de tag, só no log
        private const bool MOSTRAR_RELATORIO_BUMP = false;    // relatório estatístico das iterações do push-apart, só no log

        /// <summary>
        /// Both are reassigned from the active UI document at the start of every run, so they
        /// always refer to the document the command was invoked on.
        /// </summary>
        private Document _doc;
        private UIDocument _uidoc;
        /// <summary>
        /// A mutable instance flag, unlike the const switches. When it is true, the command body
        /// only emits a warning, and placement still goes through the sweep or serial engines.
        /// </summary>
        private bool MOTOR_NOVO_ACESSORIO;
        /// <summary>
        /// Static, so its value survives across command runs in the same Revit session rather than
        /// resetting per instance.
        /// </summary>
        private static bool _avisouMotorAcessorioAusente;

        // Famílias de tag de acessórios definidas pelo usuário
        private string _cfgFamiliaAcc = null;
        private string _cfgTipoTagAcc = null;

        private ExcecoesDoMotor _excecoes;

        // Cache dos acessórios elegíveis desta vista.
        private List<Element> _elegiveisVista = null;

        // IDs (long) dos elementos que já têm tag atribuída na vista.
        private HashSet<long> _idsJaTagueadosVista = null;

        // --- Familias de tag ---
        private List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca> _condicoes;
        /// <summary>
        /// Maps a condition name string to its resolved tag symbol, so each condition's symbol
        /// lookup happens once per run.
        /// </summary>
        private Dictionary<string, FamilySymbol> _symPorCondicao;
        private static readonly string[] FAMILIAS_TAG_FALLBACK =
        {
            "DH_Tag_Acessorios",
            "ElleTor_Tag_Acessorios"
        };
        /// <summary>
        /// Name of the tag type preferred inside whichever tag family is resolved.
        /// </summary>
        private const string TIPO_TAG_PREFERIDO = "ElleTor_Descrição";
        private FamilySymbol _symTagAcc = null;

        /// <summary>
        /// The three names pair by index with the three GUIDs below: name 1 with GUID 1, and so on.
        /// Revit identifies shared parameters by GUID, so the GUIDs, not the names, must stay
        /// stable between projects.
        /// </summary>
        private const string PARAM_ARTEMIS_1 = "Descricao 1 - Artemis";
        private const string PARAM_ARTEMIS_2 = "Descricao 2 - Artemis";
        private const string PARAM_ARTEMIS_3 = "Descricao 3 - Artemis";
        private const string GUID_ARTEMIS_1 = "a1b2c3d4-e5f6-7890-abcd-ef1234567801";
        private const string GUID_ARTEMIS_2 = "a1b2c3d4-e5f6-7890-abcd-ef1234567802";
        private const string GUID_ARTEMIS_3 = "a1b2c3d4-e5f6-7890-abcd-ef1234567803";

        // Filtro comum "canos em primeiro plano" — aplicado em todas as etapas do motor de posicionamento
        private ProfundidadeDaVista.FiltroDoMotor _profMotor;

        /// <summary>
        /// The fallback tag box is 40 mm wide and 18 mm tall on paper. The fields beside it start
        /// at zero until a run fills them.
        /// </summary>
        private const double TAG_LARGURA_MM_FALLBACK = 40.0;
        private const double TAG_ALTURA_MM_FALLBACK = 18.0;
        private double _fbW = 0, _fbH = 0;
        private double _maxW, _maxH;

        // --- Estado por vista (preenchido em cada Execute) ---
        private View _view;
        /// <summary>
        /// Holds the view scale. Paper millimetre constants in this class are given on the sheet,
        /// so a scale factor is needed to turn them into model distances.
        /// </summary>
        private int _escala;
        /// <summary>
        /// The view's right and up unit vectors. Dotting a model point with them gives its u and v
        /// coordinates in the view plane.
        /// </summary>
        private XYZ _right, _up;
        /// <summary>
        /// Nullable, so that "no extent computed for this view" stays distinct from a real
        /// zero-sized range. The second field holds the same kind of extent under a separate
        /// model-side name.
        /// </summary>
        private (double uMin, double uMax, double vMin, double vMax)? _viewUv;
        private (double uMin, double uMax, double vMin, double vMax)? _viewUvModelo;

        private double _tagLargG = 0, _tagAlturaG = 0;
        /// <summary>
        /// The global half width, half height, vertical step and spacing of a tag, kept per view
        /// alongside the full width and height above.
        /// </summary>
        private double _meiaUG = 0, _meiaVG = 0, _vStepG = 0, _espacoG = 0;

        private const double OFFSET_LATERAL_MM = 6.0;
        private double _offset, _margem;
        private const double MARGEM_CONFLITO_MM = 1.5;
        /// <summary>
        /// By value, these scores rank as follows: leaving the view (50000), then the annotation
        /// penalty (10000), then annotation, group and tag conflicts (5000, 3000, 1000), then tag
        /// proximity (50), then physical conflict (10). A single off-view case therefore weighs as
        /// much as ten annotation conflicts.
        /// </summary>
        private const int PESO_CONFLITO_ANOTACAO = 5000;
        private const int PESO_CONFLITO_GRUPO = 3000;
        private const int PESO_CONFLITO_TAG = 1000;
        private const int PESO_PROXIMIDADE_TAG = 50;
        private const int PESO_CONFLITO_FISICO = 10;
        private const int PENALIDADE_ANNOT = 10000;
        private const int PESO_FORA_VISTA = 50000;
        /// <summary>
        /// Six rings 15 mm apart bound the radial search at about 6 × 15 = 90 mm on paper.
        /// </summary>
        private const int MAX_ANEIS_RADIAL = 6;
        private const double PASSO_ANEL_MM = 15.0;

        private static readonly (double, int)[] TABELA_DISTANCIA;
        /// <summary>
        /// Tolerance in sheet millimetres, 120 mm, used for grouping.
        /// </summary>
        private const double TOL_GRUPO_MM_FOLHA = 120.0;
        private const double V_STEP_GAP_MM = 2.0;
        private const double FOLGA_CASCATA_MM = 0.5;
        private const double FOLGA_ESCALONADO_MM = 0.5;
        /// <summary>
        /// Caps the push-apart loop at 200 iterations.
        /// </summary>
        private const int MAX_PUSH_ITER = 200;
        private const double MIN_ELBOW_MM = 0.01;
        /// <summary>
        /// Each layout family can be switched off here. All five are currently on.
        /// </summary>
        private const bool LAY_COLUNA = true;
        private const bool LAY_LINHA = true;
        private const bool LAY_SPLIT = true;
        private const bool LAY_CASCATA = true;
        private const bool LAY_ESCALONADO = true;
        private const double DIST_RUIM_MM = 50.0;

        /// <summary>
        /// Model categories treated as physical bodies that a tag or leader may collide with.
        /// </summary>
        private static readonly BuiltInCategory[] CATS_FISICO = new BuiltInCategory[]
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory
        };

        /// <summary>
        /// Besides tag and annotation categories, this list also repeats all eight categories of
        /// the physical list. Any pipe, fitting, accessory, fixture or duct element is therefore
        /// counted here as well.
        /// </summary>
        private static readonly BuiltInCategory[] CATS_ANOTACAO = new BuiltInCategory[]
        {
            BuiltInCategory.OST_GenericAnnotation,
            BuiltInCategory.OST_TextNotes,
            BuiltInCategory.OST_KeynoteTags,
            BuiltInCategory.OST_RoomTags,
            BuiltInCategory.OST_WallTags,
            BuiltInCategory.OST_FabricAreaTags,
            BuiltInCategory.OST_AreaTags,
            BuiltInCategory.OST_StructuralFramingTags,
            BuiltInCategory.OST_FloorTags,
            BuiltInCategory.OST_SpaceTags,
            BuiltInCategory.OST_RebarTags,
            BuiltInCategory.OST_MultiCategoryTags,
            BuiltInCategory.OST_ViewportLabel,
            BuiltInCategory.OST_LegendComponents,
            BuiltInCategory.OST_MaterialTags,
            BuiltInCategory.OST_TitleBlocks,
            BuiltInCategory.OST_PlanRegion,
            BuiltInCategory.OST_DuctTerminalTags,
            BuiltInCategory.OST_DuctAccessoryTags,
            BuiltInCategory.OST_DuctTags,
            BuiltInCategory.OST_PipeTags,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctAccessory
        };

        private string[] _accMarcadorPalavras;
        private string[] _accPalavrasTransicao;
        /// <summary>
        /// Per-run counters of accessories accepted or refused, one counter per refusal reason.
        /// </summary>
        private int _accRecusadosLouca;
        private int _accRecusadosConexao;
        private int _accRecusadosTransicao;
        private int _accRecusadosMarcador;
        private int _accAceitos;
        private int _accRecusadosMesmaSigla;
        private TabelaSiglas _accTabelaSiglas;
        private bool _accTabelaSiglasLida;
        private bool _accAvisoSobreposicao;
        private const int ACC_MAX_AMOSTRAS = 12;

        /// <summary>
        /// Instance fields rather than consts. A hydraulic piece as an obstacle weighs 10000, a
        /// hundred times the 100 given to another accessory.
        /// </summary>
        private int PESO_OBST_ACESSORIO = 100, PESO_OBST_PECA_HIDRO = 10000;

        /// <summary>
        /// Expressed in feet, the internal length unit of the Revit API, unlike the millimetre
        /// constants around it.
        /// </summary>
        private const double LEADER_SEG_MIN_FT = 1e-9;
        private const double LEADER_PARALELO_TOL_MM = 1.0;
        private const double LEADER_PARALELO_MIN_MM = 2.0;
        /// <summary>
        /// Telemetry counters, declared as long so that large per-view counts do not overflow.
        /// </summary>
        private long _telCabecaFisico, _telLeaderFisico, _telLeaderAnot, _telCruzaLeader, _telLeaderSobreCabeca, _telSegTestes, _telPontaIgnorada;
        private long _telCandAval, _telCandZero;

        // ============================================================
        // Indice espacial regular (grade hash por celula) de acessorio
        // ============================================================
        private const double GRADE_CEL_MM_ACESSORIO = 25.0;
        private const int GRADE_MAX_CELULAS_ACESSORIO = 64;

        /// <summary>
        /// One grid indexes physical obstacles and a second one, declared below, indexes
        /// annotations, so each kind of query scans only its own set.
        /// </summary>
        private GradeEspacialAcessorio _idxPhys;

        /// <summary>
        /// Declared volatile so that a change to the parallel-phase flag made on one thread is seen
        /// by the others without cached reads.
        /// </summary>
        private volatile bool _faseParalelaAcessorio = false;
        /// <summary>
        /// ThreadStatic fields have no per-thread initializer, so each thread sees null until it
        /// creates its own list. Parallel workers then reuse their own list without sharing one.
        /// </summary>
        [ThreadStatic] private static List<int> _tsVizPhys;
        [ThreadStatic] private static List<int> _tsVizAnnot;

        private GradeEspacialAcessorio _idxAnnot;

        // === Centro de cluster (densidade) por ponta ===
        private const double DENS_EPS_MM2_ACESSORIO  = 25.0;
        /// <summary>
        /// Density tuning values: the epsilon is 25 mm², the weight is capped at 400 mm², and the
        /// factor is 20.
        /// </summary>
        private const double DENS_PESO_MAX_MM2_ACESSORIO = 400.0;
        private const double DENS_K_ACESSORIO        = 20.0;
        /// <summary>
        /// Fresh for every command instance, so density points from one run never carry into
        /// another.
        /// </summary>
        private List<PontoDensidadeAcessorio> _pontosDensidadeAcessorio = new();
        private int _densAcessAvaliados = 0;
        private int _densAcessTrocou    = 0;
        private double _densAcessDistExtraMm    = 0.0;
        private double _densAcessDistExtraMaxMm = 0.0;

        /// <summary>
        /// A new engine clock comes with each command instance.
        /// </summary>
        private RelogioMotor _swMotorAcessorio = new RelogioMotor();
        private bool _motorDegradado = false;

        // Contadores de telemetria da varredura, so na linha de telemetria do log.
        private long _telVarreGeradas;
        private long _telVarreForaVista;
        private long _telVarreSobreCorpo;
        private long _telVarreSobreAlvo;
        private long _telVarreSobreAnot;
        private long _telVarreAprovadas;
        private long _telVarreCortadas;
        private long _telVarreRamGeradas;
        private long _telVarreRamTruncadas;
        private long _telVarreLeque;
        private long _telVarreTetoAcessorios;
        private long _telVarreAcessorios;
        private long _telVarreAcessoriosGulosas;
        private long _telVarreAnuladasCruz;
        private long _telVarreSemPosicao;
        private long _telVarrePosStride;

        private const double QUARTIL_FAIXA_MM_ACESSORIO = 1.0;
        private const int DENSIDADE_MAX_AMOSTRA_ACESSORIO = 1200;
        private int _amostrasPercentilAcessorio = 0;
        private bool CONFERIR_NOTA_ACESSORIO = false;
        private int _divergenciasNotaAcessorio = 0;
        /// <summary>
        /// A per-thread list of contact pairs with a direction, kept separate so parallel
        /// evaluation does not share one buffer.
        /// </summary>
        [ThreadStatic] private static List<(double c1, double c2, XYZ dir)> _tsToquesAcessorio;

        private int _fase3ParalelasAcessorio = 0;

        /// <summary>
        /// These four codes index the name array below. Code 2 (ORIG_RETA_H), for example, reads
        /// "reta1_seco", so the array order must match the constant values.
        /// </summary>
        private const int ORIG_L_LATERAL = 0;
        private const int ORIG_L_VERTICAL = 1;
        private const int ORIG_RETA_H = 2;
        private const int ORIG_RETA_V = 3;
        private static readonly string[] _nomeOrigemAcessorio = new string[]
        { "lado", "baixo", "reta1_seco", "reta2_seco" };

        private long _vetoPontaTestadasAcessorio, _vetoPontaForaAcessorio, _vetoPontaPeloBbAcessorio, _vetoPontaForaPeloBbAcessorio;

        private const double LEADER_FAIXA_MM_ACESSORIO = 5.0;
        private const double LEADER_BIN_MM_ACESSORIO = 0.1;

        private Task _vooTarefaAcessorio;
        /// <summary>
        /// The per-view budget is 30_000 ms, which is 30 seconds.
        /// </summary>
        private int NEGO_MS_VISTA_ACESSORIO = 30_000;

        private long _chqTestesAcessorio, _chqConflitosAcessorio, _chqSoCabecaAcessorio, _chqComLeaderAcessorio;
        private long _negoAnuladasCruzAcessorio;
        private const bool TOQUE_GEOM_REAL_PADRAO_ACESSORIO = true;
        /// <summary>
        /// Upper bound of 256 silhouette density points per edge.
        /// </summary>
        private const int SILH_DENS_MAX_POR_ARESTA_ACESSORIO = 256;

        private int _acessorioPontasLivres;
        private int _acessorioPontasClassicas;
        private int _acessorioPontasNaSuperficie;
        private int _acessorioPontasMistas;

        private double _acessorioOffUMax, _acessorioOffVMax;
        private double _acessorioOffSomaU, _acessorioOffSomaV;
        private int _acessorioOffN;
        private int _acessorioOffEstourou;

        private BoundingBoxXYZ _sbAcessorio;
        private Transform _sbInvAcessorio;
        private bool _sbAcessorioCalculado;
        private bool _sbAtivaSemInversaAcessorio;

        /// <summary>
        /// Silhouette sampling uses 0.5 mm bins. A silhouette needs at least 3 points, counts as
        /// poor below 12, and uses at most 4096 bins.
        /// </summary>
        private const double SILH_BIN_MM_ACESSORIO = 0.5;
        private const int SILH_MIN_PONTOS_ACESSORIO = 3;
        private const int SILH_POBRE_ABAIXO_DE_ACESSORIO = 12;
        private const int SILH_MAX_BINS_ACESSORIO = 4096;
        private const int SILH_RETO_TOL_BINS_ACESSORIO = 2;

        private double[] _cobertDistAcessorio;
        /// <summary>
        /// A per-thread copy of the coverage distance buffer, so parallel workers each write their
        /// own array.
        /// </summary>
        [ThreadStatic] private static double[] _tsCobertDistAcessorio;

        private long _silhDensArestasAcessorio, _silhDensPontosAcessorio;
        private int _silhDensTetoAcessorio;

        private int _silhMedidasAcessorio;
        private long _silhPontosRetidosAcessorio, _silhTessTicksAcessorio, _silhPontosCortadosAcessorio, _silhPontosForaCropAcessorio;
        private long _silhBandaConsultasAcessorio, _silhBandaPassosAcessorio;
        private int _silhFbSemGeomAcessorio = 0, _silhFbPoucosPontosAcessorio = 0, _silhFbErroAcessorio = 0, _silhFbSemInversaAcessorio = 0;
        private int _silhMedidasPobresAcessorio = 0;
        private long _silhCoberturaDescartadosAcessorio;
        private long _silhMeioSemCorpoAcessorio;
        private long _silhRetaAplicadaAcessorio;
        private long _silhRetaRejeitadaTolAcessorio;
        private long _silhRetaSnapAcessorio;
        private long _silhRetaSemPontoRealAcessorio;

        private ResultadoGravacaoTag _gravacaoTag;
        private TagsPorRegra _tagsPorRegraAcc;
        private ResultadoMapaExistente _mapaExistAcessorio;
        private ProgressoMotorTags _progCampo;
        private bool[] _vetaAnnotAcessorio;
        private long[][] _donosAnnotAcessorio;
        /// <summary>
        /// Internal rather than private, so other code in the assembly can read and replace this
        /// map from an id to an array of owner ids.
        /// </summary>
        internal Dictionary<long, long[]> DonosDoRigAcessorio;
        private bool _vetoAnotVoltouAcessorio;
        private List<PossibilidadeTagAcessorio> _rotasHojeLeaderAcessorio;
        private bool _vetoLeaderPosTeveAcessorio;
        private bool _vetoLeaderAlvoTeveAcessorio;

        private int _cardapioAcessMedidas;
        private int _cardapioAcessRefinados;
        private int _cardapioAcessAbaixoDoPiso;
        private int _cardapioAcessSoSemente;
        private int _cardapioAcessEngrossados;
        private int _cardapioAcessCobertura;
        private long _cardapioAcessPontosTotal;
        private long _cardapioAcessBordaTotal;
        private long _cardapioAcessGradeTotal;
        private long _cardapioAcessCelulas;
        private long _cardapioAcessFora;
        private long _cardapioAcessClones;
        private long _cardapioAcessComXyz;
        private long _cardapioAcessSemXyz;
        private double _cardapioAcessPassoFinalSoma;
        private int _cardapioAcessMaior;
        private int _cardapioAcessLeques;
        private long _cardapioAcessPontasDistintas;
        private long _cardapioAcessPontasNoCardapio;
        private long _cardapioAcessCardapioNoLeque;
        private int _cardapioAcessPontasMax;
        /// <summary>
        /// The default sweep step is 1 mm.
        /// </summary>
        private const double VARREDURA_PASSO_PADRAO_MM_ACESSORIO = 1.0;

        private int _nivelTetoPosAcessorio;
        private double _nivelPercentilAcessorio;
        private int _nivelResgatesFinoAcessorio;
        private int _nivelResgatesFalhosAcessorio;

        private long _tetoNotaBarradasAcessorio;
        private int _tetoNotaAlarmesAcessorio;

        private int _tetoNotaElementosAcessorio;
        private long _corteTukeyNotaAcessorio;
        private long _corteQuartilNotaAcessorio;

        private Func<object, object, bool> _choqueDoRigAcessorio = null;
        private Detalhamento.HerancaNegociacaoAcessorio _herancaNegoAcessorio;
        internal static int _rigMemoPisoAcessorio;
        private BoundingBoxXYZ _sbZonaConector;
        private Transform _sbZonaConectorInv;
        private int _zonasConectorCriadas = 0;
        private int _zonasConectorForaDaCaixa = 0;
        private int _pecasComConector = 0;

        /// <summary>
        /// The repair budget is 500 ms, and the relaxation budget is 120_000 ms, which is 2
        /// minutes.
        /// </summary>
        private int NEGO_REPARO_MS_ACESSORIO = 500;
        private int NEGO_RELAX_MS_ACESSORIO = 120_000;

        private Func<object, object, int> _gravidadeDoRigAcessorio = null;
        private int _nCongeladosAcessorio = 0, _nConjCongeladosAcessorio = 0, _nSozinhasAcessorio = 0;
        private int _nReparosAcessorio = 0, _nReparoMovsAcessorio = 0, _nRelaxAcessorio = 0, _nRelaxLivreAcessorio = 0, _nTiradasAcessorio = 0;
        private int _nTiradasLivresAcessorio = 0;
        private int _nRelaxRejeitadoAcessorio = 0;
        private int _pblAcessPulados = 0;
        private EfeitoConcorrente _efeitoConcAcessorio;
        private Dictionary<AlvoEntry, FamilySymbol> _efeitoSymAcessorio = null;

        private PulsoEfeito _pulsoAcessorio;
        private Dictionary<AlvoEntry, FamilySymbol> _pulsoSymAcessorio = null;

        // --- negociação com THREADS PARALELAS ---
        private const int NEGO_THREADS_TETO_ACESSORIO = 6;
        private const int FATOR_MAX_ITERACOES = 2;

        /// <summary>
        /// Static flags are shared by every command instance and keep their values between runs in
        /// the session.
        /// </summary>
        private static bool _rigJuncaoForaDeOrdemAcessorio;
        private static bool _rigSemConferenciaAcessorio;
        private static bool _rigSemReparoSoSerialAcessorio;
        private static bool _rigConferenciaUniversoAcessorio;
        private static bool _rigExpostoSemJanelaAcessorio;
        private static bool _rigEfeitoT5Acessorio;
        private static bool _rigT5SemParVazioAcessorio;
        private static bool _rigT5SemSolturaAcessorio;
        /// <summary>
        /// Per-thread negotiation scratch state, so each worker keeps its own fixed list, cache and
        /// context.
        /// </summary>
        [ThreadStatic] private static List<(PossibilidadeTagAcessorio, AlvoEntry)> _tsFixosNegoAcessorio;
        [ThreadStatic] private static Dictionary<PossibilidadeTagAcessorio, bool> _tsCacheFixoNegoAcessorio;
        [ThreadStatic] private static CtxTarefaNegoAcessorio _tsCtxNegoAcessorio;
        /// <summary>
        /// A static readonly reference, so a single dictionary is shared by all instances and all
        /// runs. Only the reference is fixed; its contents can still change.
        /// </summary>
        private static readonly Dictionary<long, byte> MemoVazioNegoAcessorio = new Dictionary<long, byte>();

        private const char MARCA_CONGELADAS_ACESSORIO = '\u0001';

        /// <summary>
        /// Mutable tuning values, 1.0, 1.25 and 0.05, held as instance fields.
        /// </summary>
        private double _juizMm1Acessorio = 1.0;
        private double _juizTolLatAcessorio = 1.25;
        private double _juizMinOvlAcessorio = 0.05;

        private int _parRodadasAcessorio = 0, _parClustersAcessorio = 0, _parUsadosAcessorio = 0, _parThreadsUsadasAcessorio = 0;
        private int _parCongeladaLongeAcessorio = 0, _parRefeitoCongeladaAcessorio = 0, _parRefeitoReparoAcessorio = 0, _parRefeitoMemoAcessorio = 0, _parPuladasMemoAcessorio = 0;
        private long _parMsParaleloAcessorio;

        private int _t5RodadasAcessorio = 0, _t5SolturasAcessorio = 0;
        private int _t5SerialMemoAcessorio = 0, _t5SerialSozinhaAcessorio = 0, _t5SerialSemEfeitoAcessorio = 0;

        private Dictionary<AlvoEntry, double[]> _cabecaLancadaNG;

        private bool _negoPlanoAplicandoAcessorio = false;

        private bool _d466Acessorio = false;
        private Action _parte2Acessorio;
        private long _d466VidAcessorio = -1;
        private HashSet<string> _d466TardiosAcessorio = null;
        /// <summary>
        /// A fixed comma-separated list of thirteen names.
        /// </summary>
        private const string IAPOS_ZERADOS_ACESSORIO = "fase,variante,degrau,sinal,alt_pref,meio,nota_leader,penal_pref,cab_anot,anel,peso_anel,peso_aperto,alem_ponta";
        private const string IAPOS_SIGNIFICADO_ACESSORIO = "s_mm/n_mm=cabeca-elemento em mm de folha; nota=cabeca+leader; w/h=2x meia-medida (pes)";
        private IAPosicoesMotor _iaPosAcessorio;
        private List<PossibilidadeTagAcessorio>[] _iaPosHojeAcessorio = null;
        private int[] _iaPosStartHojeAcessorio = null;
        /// <summary>
        /// Per-thread, so suppressing a single-measure log on one worker does not silence the
        /// others.
        /// </summary>
        [ThreadStatic] private static bool _semLogMedidaUnica;

        /// <summary>
        /// Enters the write-policy scope, then runs the real body. The finally block makes the
        /// scope exit even when the body throws or returns early. The label passed on exit names
        /// this command.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Artemis.Shared.PoliticaEscrita.EntrarEscopo();
            try { return _ExecuteComEscopo(commandData, ref message, elements); }
            finally { Artemis.Shared.PoliticaEscrita.SairEscopo("RaltaTix — Detalhar Acessórios"); }
        }

        private Result _ExecuteComEscopo(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;
            // Resume path. If a deferred step was stored for this view under the "acessorio" key,
            // it is taken out and run instead of a full pass.
            if (EtapasEmVoo.Ligado)
            {
                var vistaPend = VistaDoLote.Resolver(commandData.Application.ActiveUIDocument);
                var pend = vistaPend == null ? null : EtapasEmVoo.Retirar(ElementIdCompat.ValorId(vistaPend.Id), "acessorio");
                // The type pattern resumes only a stored Func<Result>. A null or any other value
                // falls through to the full run below.
                if (pend is Func<Result> retomar) return retomar();
            }

            // A failed configuration reload is swallowed, so the run goes on with whatever
            // settings were already loaded.
            try { ArtemisConfig.Recarregar(); } catch { }
            // A lap timer. Each Marca call below records the time of the step that just finished
            // under that label.
            var voltaE8b = new TempoPorEtapa.Voltas("acessorio");
            CarregarPreferencias(); voltaE8b.Marca("prefs");
            _prog.Preparar(0.000);
            // Stops the command as failed before anything is written if the tag family check does
            // not pass.
            if (!FamiliaDaTagAntesDeGravar()) return Result.Failed;

            // When batch measurements are on and already hold an object for this document's key,
            // no snapshot is taken. Otherwise the tag heads of the accessory categories are
            // photographed before the parameter writes below, so they can be compared and restored
            // afterwards.
            var fotoCabecas = (Artemis.BackEnd.Detalhamento.MedidasDoLote.Ligado && Artemis.BackEnd.Detalhamento.MedidasDoLote.TentarObj("et04b|05.5|" + _doc.PathName, out var _))
                ? null
                : Artemis.BackEnd.Detalhamento.CabecaDeTagPreservada.Fotografar(_doc, Artemis.BackEnd.Detalhamento.CabecaDeTagPreservada.CategoriasPecaAcessorio());
            CriarParametrosArtemis(); voltaE8b.Marca("criar_parametros");
            // The snapshot is compared and restored once after the parameters are created, and
            // again after the abbreviation, diameter and height values are written, with a
            // different stage label each time.
            if (fotoCabecas != null) Artemis.BackEnd.Detalhamento.CabecaDeTagPreservada.ConferirEDevolver(_doc, fotoCabecas, "05.5", "ET.04");
            GravarSiglaDiametroAltura();
            voltaE8b.Marca("et04b");
            Artemis.BackEnd.Detalhamento.CabecaDeTagPreservada.ConferirEDevolver(_doc, fotoCabecas, "05.5", "ET.04b");

            // Carrega familias de tag (pode sair com Failed)
            voltaE8b.Marca("familia_antes"); if (!CarregarFamiliasTag()) return Result.Failed;
            // Progress is set to 40%, and the run aborts here if the user has already cancelled.
            _prog.Preparar(0.4); Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();

            if (!VerificarVista()) return Result.Failed;
            voltaE8b.Marca("carregar_familia_e_vista");

            // The collected targets are also recorded outside the batch set before any filtering
            // removes them.
            var alvos = ColetarAlvos();
            GravarAlvosForaDoConjuntoDoLote(alvos);
            voltaE8b.Marca("coletar");
            // This and the next three empty checks end the run as Succeeded with a log line saying
            // which stage left nothing to tag.
            if (alvos.Count == 0)
            {
                LogarSaidaSilenciosa("Nenhum acessorio na vista.");
                return Result.Succeeded;
            }

            // Tag sizes are measured from every collected target, before the already-tagged filter
            // narrows the list.
            CarregarDimensoesTags(alvos);
            voltaE8b.Marca("medir_tags");

            // Returns two lists. The already-tagged elements are kept because they become
            // obstacles in the mapping step.
            var (elegiveis, jaTagueados) = FiltrarJaTagueados(alvos);
            if (elegiveis.Count == 0)
            {
                LogarSaidaSilenciosa("Todos os acessorios ja possuem tag.");
                return Result.Succeeded;
            }

            elegiveis = PularAcessoriosQueAPblTiraria(elegiveis);
            if (elegiveis.Count == 0)
            {
                LogarSaidaSilenciosa("Todos os acessorios sem tag estao dentro de callout com Tag de Acessorios desmarcada na Planta Baixa (Local).");
                return Result.Succeeded;
            }

            elegiveis = FiltrarPorDensidade(elegiveis);
            if (elegiveis.Count == 0)
            {
                LogarSaidaSilenciosa("Nenhum acessorio apos filtro de poluicao.");
                return Result.Succeeded;
            }
            voltaE8b.Marca("filtros");

            // Obstacles must be mapped before the entries are prepared, because the placement
            // steps read the grids that this call fills.
            MapearObstaculos(jaTagueados);
            _prog.Preparar(0.800); Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
            DesenharDebugObstaculos();
            voltaE8b.Marca("obstaculos");
            ConstruirCacheConectores();
            voltaE8b.Marca("cache_conectores");

            PrepararConfigsPosicionamento();
            List<AlvoEntry> entries = PrepararEntries(elegiveis);
            voltaE8b.Marca("entradas");

            // Unlike the earlier exits, this one returns without a log line.
            if (entries.Count == 0)
            {
                return Result.Succeeded;
            }

            // Sorts by vEl in descending order, so entries with vEl 5, 2 and 8 are handled in the
            // order 8, 5, 2.
            entries.Sort((a, b) => b.vEl.CompareTo(a.vEl));

            // Each positioned item carries its s and n coordinates plus the entry it belongs to,
            // and the placement steps append to this list.
            var positioned = new List<(double s, double n, AlvoEntry a)>();

            var swEtapa = System.Diagnostics.Stopwatch.StartNew();

            // A copy keeps the full set for saving, even after the local list is narrowed. Both
            // lists are also stored in fields so that other parts of the class can reach them.
            var todasEntriesReap = new List<AlvoEntry>(entries);
            _posicionadasAcessorio = positioned; _todasEntriesAcessorio = todasEntriesReap;
            var reaplicadas = ReaplicarAcessorio(entries, out var strategy);

            if (reaplicadas.Count > 0)
            {
                // A HashSet gives constant-time membership tests, so removing the reapplied
                // entries stays linear in the number of entries.
                var setReap = new HashSet<AlvoEntry>(reaplicadas);
                entries = entries.Where(e => !setReap.Contains(e)).ToList();

                // The arrowhead is prepared before the reapplied tags are inserted.
                GarantirPontaDeSetaDaTagAcessorio(reaplicadas);
                InserirTags(reaplicadas);

                if (entries.Count > 0)
                {
                    // Re-coleta obstaculos pra incluir as tags acabadas de
                    // inserir como obstaculos pros entries restantes.
                    var (_, jaTagueadosAgora) = FiltrarJaTagueados(alvos);
                    // Obstacles are remapped so that the tags just inserted block the entries that
                    // still need a position.
                    MapearObstaculos(jaTagueadosAgora);
                }
            }
            NegLogAcessorio(string.Format(
                "  [REAPLICA] (acessorio) {0} de {1} reaplicada(s) em {2} ms ({3}) | {4} vao pela varredura",
                reaplicadas.Count, todasEntriesReap.Count, swEtapa.ElapsedMilliseconds, strategy, entries.Count));

            if (entries.Count == 0)
            {
                // Nothing is left for the engines, so the full original list is saved and the run
                // ends.
                NegLogAcessorio("  [REAPLICA] (acessorio) gravar: " + GuardarAcessorio(todasEntriesReap));
                return Result.Succeeded;
            }

            // The lambda captures the variable entries, not its value. While TentarBlocosAcessorio
            // runs, the assignment has not happened yet, so the enrichment it triggers sees the
            // list from before the block step.
            entries = TentarBlocosAcessorio(entries, () => EnriquecerIdentidadeAcessorio(entries));
            if (entries.Count == 0)
            {
                NegLogAcessorio("  [REAPLICA] (acessorio) gravar: " + GuardarAcessorio(todasEntriesReap));
                return Result.Succeeded;
            }

            // The flag only produces a warning here. Placement still falls through to the engines
            // below.
            if (MOTOR_NOVO_ACESSORIO)
            {
                AvisarMotorAcessorioAusente();
            }

            if (MOTOR_VARREDURA_ACESSORIO)
            {
                // The sweep engine fills the positioned list, and it may also leave a pending task
                // that pushes the rest of the work into a deferred job.
                MotorVarreduraAcessorio(entries, positioned);
                if (_vooTarefaAcessorio != null)
                {
                    voltaE8b.Marca("motor_pre_voo");
                    var vidPl = ElementIdCompat.ValorId(_view.Id);
                    // The deferred job is split into two delegates. The first packs the average
                    // allocation. The second runs the incremental phase 3 with the collision,
                    // severity, effect and inheritance hooks stored earlier. Check() is called
                    // only when that delegate runs, so its time limit and iteration count are read
                    // at that moment.
                    EtapasEmVoo.AdiarDividido(vidPl, "acessorio",
                        () => EmpacotarAlocacaoMediaAcessorio(entries, positioned),
                        () => Fase3IncrementalVarreduraAcessorio(
                            entries, positioned,
                            _choqueDoRigAcessorio, _gravidadeDoRigAcessorio,
                            Check().pauseTimeSecondsLimit, () => Check().CountLoopIterations(1),
                            _efeitoConcAcessorio, _efeitoSymAcessorio,
                            _herancaNegoAcessorio));
                    // The deferred job now owns the rest of the work, so the command reports
                    // success without writing anything yet.
                    return Result.Succeeded;
                }
            }
            else
            {
                // Serial path. Each pass refines the positions left by the one before: individual
                // placement, then stacking of conflicts, then cascade shifting, then a final
                // overlap cleanup. Reordering the passes changes the input each one receives.
                LogMotorVarreduraDesligado();
                LogNegociacaoSemMotorAcessorio();
                PosicionarIndividual(entries, positioned);
                EmpilharConflitos(entries, positioned);
                DeslocamentoCascata(entries, positioned);
                ResolverSobreposicaoFinal(entries, positioned);
            }

            // Offers the write as a deferred step with a no-op compute part. If the deferral is
            // accepted, the command returns now and GravarAcessorio runs later; otherwise the
            // write happens immediately below.
            if (EtapasEmVoo.AdiarSemCalculo(ElementIdCompat.ValorId(_view.Id), "acessorio", static () => { }, GravarAcessorio)) return Result.Succeeded;

            return GravarAcessorio();
        }
    }
}
