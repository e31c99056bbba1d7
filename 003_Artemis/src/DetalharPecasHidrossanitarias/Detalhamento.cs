/*
 * Declares a Revit external command and the state that the rest of the partial class works on.
 * Execute opens a write-policy scope and delegates to _ExecuteComEscopo, which passes the active
 * UI document to ExecutarNaVista. The scope is then closed in a finally block, so exit runs
 * however the work ends. The remaining members are configuration constants and instance fields:
 * cost weights, distances in sheet millimetres, layout toggles, the document and view, tag
 * symbols, spatial grids and a large set of counters. Static fields carry values across instances,
 * and ThreadStatic fields keep separate scratch state for each thread during parallel phases.
 */
using System;
using System.Collections.Generic;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.Acesso;

using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

using Artemis.BackEnd.Detalhamento;
using Artemis.Core;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// These switches are const, so they change only by editing and rebuilding, and all three
        /// are off. MOTOR_NOVO_PECA further down is an ordinary field instead, so it can be set at
        /// run time.
        /// </summary>
        private const bool DEBUG_OBSTACULOS = false;
        private const bool MOSTRAR_RELATORIO_LAYOUTS = false;

        private const bool MOSTRAR_RELATORIO_BUMP = false;

        /// <summary>
        /// Revit entry point for the command. The work runs inside a scope that is opened before
        /// try and closed in finally. SairEscopo therefore runs on a normal return and also when
        /// _ExecuteComEscopo throws; in that case the exception still propagates after the scope is
        /// left.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Entry happens before try on purpose. If EntrarEscopo itself throws, SairEscopo is
            // not called, so each exit pairs only with an entry that succeeded.
            Artemis.Shared.PoliticaEscrita.EntrarEscopo();
            try
            {
                return _ExecuteComEscopo(commandData, ref message, elements);
            }
            finally
            {
                // SairEscopo receives the command's display label along with the exit.
                Artemis.Shared.PoliticaEscrita.SairEscopo("RaltaTix — Detalhar Peças Hidrossanitárias");
            }
        }

        /// <summary>
        /// Because of the null-conditional chain, ExecutarNaVista receives null instead of a
        /// NullReferenceException being thrown when commandData or its Application is null.
        /// ActiveUIDocument is also null when no document is active, so that method sees every
        /// case.
        /// </summary>
        private Result _ExecuteComEscopo(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            //  Detalhar e etiquetar os acessorios e as peças na vista, classificando-os segundo o conjunto de regras.
            return ExecutarNaVista(commandData?.Application?.ActiveUIDocument);
        }

        // ---- Estado base (preenchido antes do passe) ----
        private Document _doc;
        private UIDocument _uidoc;
        private string _cfgFamiliaPeca = null;     // familia de tag de peça
        private string _tipoTagDefault = null;     // tipo default
        /// <summary>
        /// Both start null. _symPorCondicao maps a string key to the tag FamilySymbol chosen for
        /// it, next to the list of conditions.
        /// </summary>
        private List<CondicaoPeca> _condicoes;
        private Dictionary<string, FamilySymbol> _symPorCondicao;

        private View _view;
        private int _escala;
        private XYZ _right, _up;
        /// <summary>
        /// Null means the box has not been computed yet; a value holds the left, right, bottom and
        /// top edges. _viewUvModelo has the same tuple shape and is kept separately.
        /// </summary>
        private (double L, double R, double B, double T)? _viewUv = null;        // bbox folha da vista
        private (double L, double R, double B, double T)? _viewUvModelo = null;

        // Pool de familias de tag: fallback + preferida.
        private static readonly string[] FAMILIAS_TAG_FALLBACK = new[]
        {
            "Armazenador - Pecas HIDROSSANITARIAS",
            "Beltano_Anotacao",
        };
        /// <summary>
        /// Type name searched for within the tag families. The matching symbols below stay null
        /// until they are resolved.
        /// </summary>
        private const string TIPO_TAG_PREFERIDO = "BeltanoBIM_Descrição";

        private FamilySymbol _symTag;             // tipo preferido
        private FamilySymbol _symTagAcc;          // tipo preferido da familia acc

        // ---- Parametros-alvo (por nome, nas familias de pool) ----
        private const string PARAM_ARTEMIS_1 = "Descricao 1 - Artemis";
        /// <summary>
        /// Each of the three target parameters is given twice, once by name and once by GUID
        /// string. A shared parameter keeps its GUID when its display name is edited, so the GUID
        /// form survives renames that would break a lookup by name.
        /// </summary>
        private const string PARAM_ARTEMIS_2 = "Descricao 2 - Artemis";
        private const string PARAM_ARTEMIS_3 = "Descricao 3 - Artemis";
        private const string GUID_ARTEMIS_1 = "a1b2c3d4-e5f6-7890-abcd-ef1234567801";  // Descrição 1
        private const string GUID_ARTEMIS_2 = "a1b2c3d4-e5f6-7890-abcd-ef1234567802";  // Descrição 2
        private const string GUID_ARTEMIS_3 = "a1b2c3d4-e5f6-7890-abcd-ef1234567803";  // Descrição 3

        // ---- Pecas com rotulo ----
        private static readonly string[] INCLUDE_PIPE_ACCESSORY_KEYWORDS = new[]
        {
            "hidro - tag com valor",
            "artemis - valor da peça",
            "artemis - valor da peça reduzida",
            "observação beltano",
            "observação sem dono",
        };

        // ---- Motor de profundidades ----
        private ProfundidadeDaVista.FiltroDoMotor _profMotor;

        // ---- Fallback de dimensoes de tag quando a bbox nao esta disponivel ----
        private const double TAG_LARGURA_MM_FALLBACK = 40.0;
        /// <summary>
        /// Fallback tag size is 40 × 18 mm of sheet. At a 1:100 view that covers 4 m × 1.8 m of
        /// model extent.
        /// </summary>
        private const double TAG_ALTURA_MM_FALLBACK = 18.0;
        private double _fbW, _fbH, _maxW, _maxH;
        private double _tagLargG, _tagAlturaG, _meiaUG, _meiaVG, _vStepG, _espacoG;

        // ---- Categorias de interesse de colisao ----
        static readonly BuiltInCategory[] CATS_FISICO = new[] {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_FabricationServiceFitting,
            BuiltInCategory.OST_PipeAccessory,
        };
        /// <summary>
        /// CATS_FISICO lists five model categories: pipes, pipe fittings, fabrication hangers,
        /// fabrication service fittings and pipe accessories. CATS_ANOTACAO holds only
        /// OST_GenericTags.
        /// </summary>
        static readonly BuiltInCategory[] CATS_ANOTACAO = new[] { BuiltInCategory.OST_GenericTags };

        // ---- Parametros de candidato / conflito ----
        private const double OFFSET_LATERAL_MM = 6.0;
        /// <summary>
        /// Both values are sheet millimetres. The 1.5 mm conflict margin equals 75 mm of model at
        /// 1:50, and the 6 mm lateral offset equals 300 mm.
        /// </summary>
        private const double MARGEM_CONFLITO_MM = 1.5;
        private const int PENALIDADE_ANNOT = 10000;
        /// <summary>
        /// By value, PESO_FORA_VISTA is five times PENALIDADE_ANNOT and ten times
        /// PESO_CONFLITO_ANOTACAO.
        /// </summary>
        private const int PESO_FORA_VISTA = 50000;
        private const int MAX_ANEIS_RADIAL = 6;
        private const double PASSO_ANEL_MM = 15.0;
        private double _offset;
        private double _margem;

        // ----- Pesos de custo -----
        private const int PESO_CONFLITO_ANOTACAO = 5_000;
        /// <summary>
        /// The weights descend: annotation 5000, group 3000, tag 1000, tag proximity 50, physical
        /// 10. By value, one annotation conflict equals 500 physical ones, and one tag conflict
        /// equals 20 proximity units.
        /// </summary>
        private const int PESO_CONFLITO_GRUPO = 3_000;
        private const int PESO_CONFLITO_TAG = 1_000;
        private const int PESO_PROXIMIDADE_TAG = 50;
        private const int PESO_CONFLITO_FISICO = 10;

        // ---- Tabela de proximidade ----
        private static readonly (double DistMm, int PesoBase)[] TABELA_DISTANCIA = new[]
        {
            (15.0,  1000),
            (30.0,   300),
            (60.0,    80),
        };

        /// <summary>
        /// Grouping tolerance in sheet millimetres. 120 mm on the sheet is 6 m of model at 1:50 and
        /// 12 m at 1:100.
        /// </summary>
        private const double TOL_GRUPO_MM_FOLHA = 120;
        /// <summary>
        /// At 1:50 this 2 mm gap is 100 mm of model, about 0.33 ft in Revit's internal units.
        /// </summary>
        private const double V_STEP_GAP_MM = 2.0;   // gap entre linhas de item do grupo (mm de folha)

        // ---- Guardrails: anti-empurrao em cascata ----
        private const double FOLGA_CASCATA_MM = 0.5;
        /// <summary>
        /// Both clearances are half a sheet millimetre. MAX_PUSH_ITER sets an iteration limit of
        /// 200 for the push steps.
        /// </summary>
        private const double FOLGA_ESCALONADO_MM = 0.5;
        private const int MAX_PUSH_ITER = 200;

        // ---- Guardrails: anti-zigue-zague do leader ----
        private const double MIN_ELBOW_MM = 0.01;

        // ---- Toggles do designer de layout (permite desligar variantes) ----
        private const bool LAY_COLUNA = true;
        /// <summary>
        /// Every layout variant is a const set to true, so all five are enabled. Turning one off
        /// requires a rebuild.
        /// </summary>
        private const bool LAY_LINHA = true;
        private const bool LAY_SPLIT = true;
        private const bool LAY_CASCATA = true;
        private const bool LAY_ESCALONADO = true;
        /// <summary>
        /// 50 sheet millimetres corresponds to 2.5 m of model at 1:50.
        /// </summary>
        private const double DIST_RUIM_MM = 50.0;

        private const int FATOR_MAX_ITERACOES = 2;

        // ---- Motor novo para peças ----
        private bool MOTOR_NOVO_PECA = false;
        /// <summary>
        /// Static, so the flag is shared by every instance of the command. It keeps its value for
        /// as long as the add-in stays loaded, not only for one execution.
        /// </summary>
        private static bool _avisouMotorPecaAusente = false;

        private string[] _pecaMarcadorPalavras;
        private int _pecaRecusadasInternas;
        private int _pecaRecusadasMarcador;
        private int _pecaAceitas;
        private const int PECA_MAX_AMOSTRAS = 12;
        private int PESO_OBST_ACESSORIO;
        private int PESO_OBST_PECA_HIDRO;
        /// <summary>
        /// Unlike the sheet-mm constants, this one is in feet, Revit's internal length unit. 1e-09
        /// ft is far below any drawable length.
        /// </summary>
        private const double LEADER_SEG_MIN_FT = 1e-09;
        private const double LEADER_PARALELO_TOL_MM = 1.0;
        private const double LEADER_PARALELO_MIN_MM = 2.0;
        private long _telCabecaFisico;
        private long _telLeaderFisico;
        private long _telLeaderAnot;
        private long _telCruzaLeader;
        private long _telLeaderSobreCabeca;
        private long _telSegTestes;
        private long _telPontaIgnorada;
        private long _telCandAval;
        private long _telCandZero;
        /// <summary>
        /// A grid cell of 25 sheet mm spans 2.5 m of model at 1:100. The cell count is capped at
        /// 64.
        /// </summary>
        private const double GRADE_CEL_MM_PECA = 25.0;
        private const int GRADE_MAX_CELULAS_PECA = 64;
        private GradeEspacialPeca _idxPhys;
        /// <summary>
        /// volatile makes a write from one thread visible to reads on others without stale caching.
        /// This matters when a parallel phase sets or checks this flag.
        /// </summary>
        private volatile bool _faseParalelaPeca;
        /// <summary>
        /// [ThreadStatic] gives each thread its own list. These fields have no initializer, so they
        /// start null on every thread and must be created there before first use.
        /// </summary>
        [ThreadStatic]
        private static List<int> _tsVizPhys;
        [ThreadStatic]
        private static List<int> _tsVizAnnot;
        private GradeEspacialPeca _idxAnnot;
        /// <summary>
        /// These two are areas in square sheet millimetres, not lengths. 25 mm² is a 5 × 5 mm
        /// square and 400 mm² a 20 × 20 mm square.
        /// </summary>
        private const double DENS_EPS_MM2_PECA = 25.0;
        private const double DENS_PESO_MAX_MM2_PECA = 400.0;
        private const double DENS_K_PECA = 20.0;
        private List<PontoDensidadePeca> _pontosDensidadePeca;
        private int _densPecasAvaliadas;
        private int _densPecasTrocou;
        private double _densDistExtraMm;
        private double _densDistExtraMaxMm;
        private RelogioMotor _swMotorPeca;
        private bool _motorDegradado;
        private long _instrumentoTicksPeca;
        private long _instrumentoT0Peca;
        private int _instrumentoNivelPeca;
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
        private long _telVarreTetoPecas;
        private long _telVarrePecas;
        private long _telVarrePecasGulosas;
        private long _telVarreAnuladasCruz;
        private long _telVarreSemPosicao;
        private long _telVarrePosStride;
        private const double QUARTIL_FAIXA_MM_PECA = 1.0;
        private const int DENSIDADE_MAX_AMOSTRA_PECA = 1200;
        private int _amostrasPercentilPeca;
        private bool CONFERIR_NOTA_PECA;
        private int _divergenciasNotaPeca;
        /// <summary>
        /// Per-thread scratch list with the same rule as above: it is null on each thread until
        /// that thread creates it.
        /// </summary>
        [ThreadStatic]
        private static List<(double, double, XYZ)> _tsToquesPeca;
        private int _menuPecaComMenu;
        private long _menuPecaDistintosTotal;
        private int _menuPecaDistintosMax;
        private long _menuPecaCabecas;
        private long _menuPecaCabecasComUm;
        private long _menuPecaPontosTotal;
        private double _menuPecaFracaoSoma;
        private int _menuPecaCabecasDaPeca;
        private long _menuPecaPontosDaPeca;
        private bool _menuPecaAberta;
        /// <summary>
        /// Four distinct integer codes, 0 through 3, share the ORIG_ prefix. Any new code must not
        /// reuse one of these values.
        /// </summary>
        private const int ORIG_L_LATERAL = 0;
        private const int ORIG_L_VERTICAL = 1;
        private const int ORIG_RETA_H = 2;
        private const int ORIG_RETA_V = 3;
        private long _vetoPontaTestadasPeca;
        private long _vetoPontaForaPeca;
        private long _vetoPontaPeloBbPeca;
        private long _vetoPontaForaPeloBbPeca;
        /// <summary>
        /// Static readonly with no initializer on this line, so it stays null unless a static
        /// constructor assigns it.
        /// </summary>
        private static readonly string[] _nomeOrigemPeca;
        /// <summary>
        /// A 5 mm band divided by 0.1 mm gives 50 steps of this width across the band.
        /// </summary>
        private const double LEADER_FAIXA_MM_PECA = 5.0;
        private const double LEADER_BIN_MM_PECA = 0.1;
        private int _connPrefPecas;
        private int _connPrefPobres;
        private int _connPrefSemSilhueta;
        private int _connPrefComPonto;
        private int _connPrefSemPonto;
        private int _connPrefFracaoN;
        private long _connPrefPontos;
        private double _connPrefFracaoSoma;
        private int _empatePecas;
        private int _empateComGrupo;
        private long _empateTamTotal;
        private double _empateGanhoMm;
        private double _empateMaiorMm;
        private System.Threading.Tasks.Task _vooTarefaPeca;
        private long _pfFaseAPeca;
        private long _pfIlhasPeca;
        private long _pfRamPeca;
        private int _pfNPeca;
        private int _fase3ParalelasPeca;
        private int NEGO_MS_VISTA_PECA;
        private long _chqTestesPeca;
        private long _chqConflitosPeca;
        private long _chqSoCabecaPeca;
        private long _chqComLeaderPeca;
        private long _negoAnuladasCruzPeca;
        private const bool TOQUE_GEOM_REAL_PADRAO_PECA = true;
        private bool PREFERIR_CONECTOR_POBRE_PECA;
        private const int SILH_DENS_MAX_POR_ARESTA_PECA = 256;
        private bool CARDAPIO_POR_PECA_HIDRO;
        private int _pecaPontasLivres;
        private int _pecaPontasClassicas;
        private int _pecaPontasNaSuperficie;
        /// <summary>
        /// 0.002 sheet mm is a tolerance far smaller than any printed line width.
        /// </summary>
        private const double SAIDA_REAL_EPS_MM_PECA = 0.002;
        private int _saidaCandidatas;
        private int _saidaCorrigidasV;
        private int _saidaCorrigidasU;
        private int _saidaSemOffset;
        private int _saidaDegenerada;
        private int _saidaAcima1Antes;
        private int _saidaAcima1Depois;
        private double _saidaGrausAntes;
        private double _saidaGrausDepois;
        private double _saidaPiorAntes;
        private double _saidaPiorDepois;
        private BoundingBoxXYZ _sbPeca;
        private Transform _sbInvPeca;
        private bool _sbPecaCalculado;
        private bool _sbAtivaSemInversaPeca;
        private const double SILH_BIN_MM_PECA = 0.5;
        private const int SILH_MIN_PONTOS_PECA = 3;
        private const int SILH_POBRE_ABAIXO_DE_PECA = 12;
        /// <summary>
        /// 4096 bins of 0.5 mm together span 2048 mm of sheet.
        /// </summary>
        private const int SILH_MAX_BINS_PECA = 4096;
        private const int SILH_RETO_TOL_BINS_PECA = 2;
        private double[] _cobertDistPeca;
        /// <summary>
        /// Per-thread buffer, separate from the shared _cobertDistPeca above. It is null on each
        /// thread until allocated there.
        /// </summary>
        [ThreadStatic]
        private static double[] _tsCobertDistPeca;
        private int _cardapioPecaMedidas;
        private int _cardapioPecaRefinados;
        private int _cardapioPecaAbaixoDoPiso;
        private int _cardapioPecaSoSemente;
        private int _cardapioPecaErros;
        private int _cardapioPecaEngrossados;
        private long _cardapioPecaPontosTotal;
        private long _cardapioPecaBordaTotal;
        private long _cardapioPecaGradeTotal;
        private long _cardapioPecaCelulas;
        private long _cardapioPecaFora;
        private long _cardapioPecaClones;
        private long _cardapioPecaComXyz;
        private long _cardapioPecaSemXyz;
        private double _cardapioPecaPassoFinalSoma;
        private int _silhMedidasPeca;
        private long _silhPontosRetidosPeca;
        private long _silhTessTicksPeca;
        private long _silhPontosCortadosPeca;
        private long _silhPontosForaCropPeca;
        private long _silhBandaConsultasPeca;
        private long _silhBandaPassosPeca;
        private int _silhSubPecas;
        private int _silhSubComponentes;
        private long _silhSubPontos;
        private int _silhSubInvisiveis;
        private long _silhDensArestasPeca;
        private long _silhDensPontosPeca;
        private int _silhDensTetoPeca;
        private int _silhFbSemGeomPeca;
        private int _silhFbPoucosPontosPeca;
        private int _silhFbErroPeca;
        private int _silhFbSemInversaPeca;
        private int _silhMedidasPobresPeca;
        private long _silhCoberturaDescartadosPeca;
        private long _silhMeioSemCorpoPeca;
        private long _silhRetaAplicadaPeca;
        private long _silhRetaRejeitadaTolPeca;
        private long _silhRetaSnapPeca;
        private long _silhRetaSemPontoRealPeca;
        private int _alvoConnOcultoPulado;
        private int _alvoConnSemMep;
        private int _alvoConnSemConector;
        private int _alvoConnQual0;
        private int _alvoConnQual1;
        private int _alvoConnQual2mais;
        private int _alvoConnSemSilhueta;
        private int _alvoConnSemSuperficie;
        private int _alvoConnRefinados;
        private int _alvoConnComXyz;
        private long _alvoConnAnelSoma;
        private int _alvoConnAnelMax;
        private long _connAutoQualif;
        private int _connFamComSub;
        private int _connOcultoPecas;
        private int _connDiagPecas;
        private int _connDiagSemConector;
        private int _connDiagPecas1Ilha;
        private int _connDiagPecasNIlhas;
        private long _connDiagIlhasTot;
        private long _connDiagIlhasUteis;
        private int _connDiagDuasFontes;
        private int _connDiagAge;
        private int _connDiagNaoDiscrimina;
        private int _connVeredValido;
        private int _connVeredUtilizavel;
        private int _connVeredInvalido;
        private int _connVirtuaisAchados;
        private int _connRegraPecasAtivas;
        private long _connPenalAplicado;
        private long AUDITORIA_ID_PECA;
        private long _sondaPecaAtualId;
        private bool _sondaPecaAtiva;
        private int _sondaLinhasDeCabecalhoPeca;
        private int _sondaRotToques;
        private int _sondaRotSaida;
        private bool PODA_DIAG_PECA;
        private MelhorPosPodada _pdIlhas;
        private MelhorPosPodada _pdStride;
        private MelhorPossPodada _pdCorte;
        private MelhorPossPodada _pdTrunc;
        private int _pdPecas;
        private int _pdIlhasMelhor;
        private int _pdStrideMelhor;
        private int _pdCorteMelhor;
        private int _pdTruncMelhor;
        private int _pdOrdemDistCustou;
        private double _pdOrdemDistMm;
        private double _pdOrdemDistPior;
        private double _pdPisoGanhoMm;
        private int _pdPisoPecas;
        private double _pdPisoPior;
        private int _pdEmpateNaFaixa;
        private long _pdVarridas;
        private long _pdMsDiag;
        private ResultadoGravacaoTag _gravacaoTag;
        private TagsPorRegra _tagsPorRegraPeca;
        private ResultadoMapaExistente _mapaExistPeca;
        private int _d460Movidos;
        private const double SETA_RAIO_MM_PECA = 0.5;
        private int _d050Pecas;
        private int _d050ComToques;
        private int _d050F0;
        private int _d050F1;
        private int _d050F1b;
        private int _d050F6;
        private int _d050Link;
        private int _d050OcultoImediato;
        private int _d050JForaCaixa;
        private int _d050Costura;
        private int _d050TetoExcedente;
        private int _d050DivergeClassif;
        private int _d050ComparadosClassif;
        private int _d050PontasDuplicadas;
        private int _d050ForaCatVisivel;
        private int _d050ForaCatOculto;
        private int _d050ReservaLequePecas;
        private int _d050ReservaLequeRotas;
        private int _d050ReservaUnivPecas;
        private int _d050ReservaUnivRotas;
        /// <summary>
        /// Static, so the set is shared by all instances and persists across runs. It stays null
        /// until something assigns it.
        /// </summary>
        private static HashSet<long> _catsFisicoD050;
        private long _d050Ms;
        private bool _d050Rodou;
        private Dictionary<long, double[]> _caixaDonoD050;
        /// <summary>
        /// Static bool, false until set. Any value assigned carries into later executions in the
        /// same session.
        /// </summary>
        private static bool PONTA_SO_VIZINHO_VISIVEL_PECA;
        private int _d453Pecas;
        private int _d453Promovidas;
        private ProgressoMotorTags _progCampo;
        private bool[] _vetaAnnotPeca;
        private long[][] _donosAnnotPeca;
        /// <summary>
        /// Internal, so other types in the same assembly can read this map and replace it.
        /// </summary>
        internal Dictionary<long, long[]> DonosDoRigPeca;
        private bool _vetoAnotVoltouPeca;
        private List<PossibilidadeTagPeca> _rotasHojeLeaderPeca;
        private bool _vetoLeaderPosTevePeca;
        private bool _vetoLeaderAlvoTevePeca;
        private bool _filtroTAlvoTevePeca;
        private const double VARREDURA_PASSO_PADRAO_MM_PECA = 1.0;
        private int _nivelTetoPosPeca;
        private double _nivelPercentilPeca;
        private int _nivelResgatesFinoPeca;
        private int _nivelResgatesFalhosPeca;
        private long _tetoNotaBarradasPeca;
        private int _tetoNotaAlarmesPeca;
        private int _tetoNotaElementosPeca;
        private long _corteTukeyNotaPeca;
        private long _corteQuartilNotaPeca;
        private Func<object, object, bool> _choqueDoRigPeca;
        private HerancaNegociacaoPeca _herancaNegoPeca;
        /// <summary>
        /// Internal static, so a single value is visible across the assembly and shared by every
        /// instance.
        /// </summary>
        internal static int _rigMemoPisoPeca;
        private BoundingBoxXYZ _sbZonaConector;
        private Transform _sbZonaConectorInv;
        private int _zonasConectorCriadas;
        private int _zonasConectorForaDaCaixa;
        private int _pecasComConector;
        private int NEGO_REPARO_MS_PECA;
        private int NEGO_RELAX_MS_PECA;
        private Func<object, object, int> _gravidadeDoRigPeca;
        private int _nCongeladosPeca;
        private int _nConjCongeladosPeca;
        private int _nSozinhasPeca;
        private int _nReparosPeca;
        private int _nReparoMovsPeca;
        private int _nRelaxPeca;
        private int _nRelaxLivrePeca;
        private int _nTiradasPeca;
        private int _nTiradasLivresPeca;
        private int _nRelaxRejeitadoPeca;
        private const int DENSIDADE_PECA_PADRAO = 100;
        private List<Element> _elegiveisVistaPeca;
        private HashSet<long> _idsJaTagueadosVistaPeca;
        private ExcecoesDoMotor _excecoesPeca;
        private int _pblPecasPuladas;
        private EfeitoConcorrente _efeitoConcPeca;
        private Dictionary<AlvoEntry, FamilySymbol> _efeitoSymPeca;
        private PulsoEfeito _pulsoPeca;
        private Dictionary<AlvoEntry, FamilySymbol> _pulsoSymPeca;
        private const int NEGO_THREADS_TETO_PECA = 6;
        /// <summary>
        /// These static flags default to false and outlive a single execution. A value set during
        /// one run is still present in the next while the add-in remains loaded.
        /// </summary>
        private static bool _rigJuncaoForaDeOrdemPeca;
        private static bool _rigSemConferenciaPeca;
        private static bool _rigSemReparoSoSerialPeca;
        private static bool _rigConferenciaUniversoPeca;
        private static bool _rigExpostoSemJanelaPeca;
        private static bool _rigEfeitoT5Peca;
        private static bool _rigT5SemParVazioPeca;
        private static bool _rigT5SemSolturaPeca;
        /// <summary>
        /// The three ThreadStatic fields give each worker thread its own list, cache and context.
        /// All start null per thread, so each thread must build its own before reading them.
        /// </summary>
        [ThreadStatic]
        private static List<(PossibilidadeTagPeca pt, AlvoEntry ea)> _tsFixosNegoPeca;
        [ThreadStatic]
        private static Dictionary<PossibilidadeTagPeca, bool> _tsCacheFixoNegoPeca;
        [ThreadStatic]
        private static CtxTarefaNegoPeca _tsCtxNegoPeca;
        /// <summary>
        /// One dictionary is shared by every instance and every thread. readonly fixes only the
        /// reference, so entries can still be added and removed.
        /// </summary>
        private static readonly Dictionary<long, byte> MemoVazioNegoPeca = new Dictionary<long, byte>();
        private const char MARCA_CONGELADAS_PECA = '\u0001';
        private double _juizMm1Peca;
        private double _juizTolLatPeca;
        private double _juizMinOvlPeca;
        private int _parRodadasPeca;
        private int _parClustersPeca;
        private int _parUsadosPeca;
        private int _parThreadsUsadasPeca;
        private int _parCongeladaLongePeca;
        private int _parRefeitoCongeladaPeca;
        private int _parRefeitoReparoPeca;
        private int _parRefeitoMemoPeca;
        private int _parPuladasMemoPeca;
        private long _parMsParaleloPeca;
        private int _t5RodadasPeca;
        private int _t5SolturasPeca;
        private int _t5SerialMemoPeca;
        private int _t5SerialSozinhaPeca;
        private int _t5SerialSemEfeitoPeca;
        private Dictionary<AlvoEntry, double[]> _cabecaLancadaNG;
        private bool _negoPlanoAplicandoPeca;
        private bool _d466Peca;
        private Action _parte2Peca;
        private long _d466VidPeca;
        private HashSet<string> _d466TardiosPeca;
        /// <summary>
        /// These instance fields carry initializers: GRADUADO_PECA off, PISO_GRAD_PECA 1,
        /// _tolGradPeca 180.0 and _largLinhaGradPeca 1.0. Each new instance starts from these
        /// values.
        /// </summary>
        private bool GRADUADO_PECA = false;
        private int PISO_GRAD_PECA = 1;
        private double _tolGradPeca = 180.0;
        private double _largLinhaGradPeca = 1.0;
        private long _gCabLote;
        private long _gCabLoteZero;
        private long _gCabLoteMil;
        private long _gCabAnot;
        private long _gCabAnotZero;
        private long _gLinLote;
        private long _gLinLoteZero;
        private long _gLinAnot;
        private long _gLinAnotBin;
        private long _gGrav;
        /// <summary>
        /// Comma-separated list of twelve names with no spaces. Splitting on commas yields them in
        /// this order.
        /// </summary>
        private const string IAPOS_ZERADOS_PECA = "fase,variante,degrau,sinal,alt_pref,meio,nota_leader,cab_anot,anel,peso_anel,peso_aperto,alem_ponta";
        /// <summary>
        /// Semicolon-separated notes, each pairing short column names with what they hold, kept
        /// together as a single string.
        /// </summary>
        private const string IAPOS_SIGNIFICADO_PECA = "s_mm/n_mm=cabeca-elemento em mm de folha; nota=cabeca+leader; penal_pref=penalConn; w/h=2x meia-medida (pes)";
        private IAPosicoesMotor _iaPosPeca;
        private List<PossibilidadeTagPeca>[] _iaPosHojePeca;
        private int[] _iaPosStartHojePeca;
    }
}
