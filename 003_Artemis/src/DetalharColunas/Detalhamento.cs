/*
 * Holds the settings and per-run state of a Revit external command whose messages concern placing
 * column tags in plan, section, elevation and locked 3D views. The command runs with manual
 * transaction and regeneration modes, so it must open its own transactions and regenerate when it
 * needs to. CarregarFlagsDeConfig reloads the Artemis configuration and overwrites the tunable
 * fields with configured or default values, clamping several counts into fixed ranges. _Mostrar
 * decides whether a warning may be shown by requiring both the general config switch and a
 * per-warning flag, and _Alerta and _Relatorio open the dialogs. ProfMotor hands out a depth
 * filter that is cached per view. Static fields persist across runs and instances in the session,
 * while ThreadStatic ones are separate on each thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharColunas
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Starts false, and CarregarFlagsDeConfig overwrites it from coluna_diferenciar_fase. If
        /// that method throws before reaching the read, the value from the previous load or this
        /// initializer stays in place.
        /// </summary>
        private bool DIFERENCIAR_FASE = false;
        private ElementId _faseVistaId;
        private bool _faseVistaLida;
        private bool COLETA_CROSS_CHECK = false;
        /// <summary>
        /// Public static, so the value is shared by every instance of the command and keeps
        /// whatever it was last set to for the rest of the session.
        /// </summary>
        public static bool SoNomear = false;
        public static bool SoIdentificar = false;

        /// <summary>
        /// Backing field for ProfMotor. Read it through that property so a filter built for a
        /// different view is never used.
        /// </summary>
        private Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.FiltroDoMotor _profMotor;

        /// <summary>
        /// The per-warning switches are compile-time constants, so changing one needs a rebuild
        /// rather than a configuration edit.
        /// </summary>
        private const bool AVISO_NENHUM_TUBO_ATIVO = true;
        
        private const bool AVISO_TODOS_TAGUEADOS_ATIVO = false;
        
        private const bool ERRO_VISTA_INVALIDA_ATIVO = true;

        private const bool ERRO_VISTA_3D_BLOQUEADA_ATIVO = true;

        private const bool ERRO_FAMILIA_NAO_ENCONTRADA_ATIVO = true;

        private const bool AVISO_FAMILIA_FALLBACK_ATIVO = true;

        private const bool RELATORIO_BUMP_ATIVO = false;

        private const bool RELATORIO_BUMP_GARANTIA_ATIVO = false;
        
        private bool DEBUG_OBSTACULOS = false;
        
        /// <summary>
        /// Master switch loaded from coluna_mostrar_avisos, with a default of false. _Mostrar ANDs
        /// it with the individual flag, so with the default no warning passes that check.
        /// </summary>
        private bool MOSTRAR_AVISOS_GERAL = false;
        
        private bool LAYOUT_FORCADO = false;

        /// <summary>
        /// Public const, so other assemblies that reference it compile the value in and need a
        /// rebuild to see any change.
        /// </summary>
        public const bool ABRIR_VISTAS_APOS_DETALHAR = false;

        /// <summary>
        /// The user-facing dialog texts come in title/message pairs, one pair per warning or error
        /// switch declared above.
        /// </summary>
        private const string AVISO_NENHUM_TUBO_TITULO = "Nenhuma coluna para identificar nesta vista";
        private const string AVISO_NENHUM_TUBO_MSG = "Se a vista deveria ter colunas, confira o recorte da vista e tente de novo.";
        private const string AVISO_TODOS_TAGUEADOS_TITULO = "Todas as colunas já têm tag";
        private const string AVISO_TODOS_TAGUEADOS_MSG = "Nenhuma tag nova foi necessária nesta vista.";
        private const string ERRO_VISTA_INVALIDA_TITULO = "Esta vista não pode ser detalhada";
        private const string ERRO_VISTA_INVALIDA_MSG = "Abra uma planta, corte, elevação ou vista 3D do projeto e tente de novo.";
        private const string ERRO_VISTA_3D_BLOQUEADA_TITULO = "A vista 3D não está bloqueada";
        private const string ERRO_VISTA_3D_BLOQUEADA_MSG = "Tags só podem ser colocadas em vista 3D com a orientação bloqueada. Bloqueie a vista e tente de novo.";
        private const string ERRO_FAMILIA_NAO_ENCONTRADA_TITULO = "Nenhuma família de tag no projeto";
        private const string ERRO_FAMILIA_NAO_ENCONTRADA_MSG = "Carregue no projeto uma família de tag de tubo (ou de anotação genérica) e tente de novo.";
        private const string AVISO_FAMILIA_FALLBACK_TITULO = "Usando outra família de tag";

        private Document _doc;
        private UIDocument _uidoc;
        /// <summary>
        /// These statics are shared by all command instances, so a type found, or the searched
        /// mark, survives from one run to the next in the same session.
        /// </summary>
        private static bool _planRegionBuscado;
        private static Type _planRegionCache;
        private static long _planRegionMsVarredura;
        internal static int VarredurasPlanRegion;
        private View _view;
        private int _escala;
        private XYZ _right;
        private XYZ _up;
        private BoundingBoxXYZ _sectionBox;
        private Transform _sbTransform;
        /// <summary>
        /// Nullable, so a missing lower or upper Z bound is distinguished from a bound of zero.
        /// </summary>
        private double? _planZMin;
        private double? _planZMax;
        private bool _ehPlanta;

        private const string FAM_PREFERIDA = "Anotacao_Coluna_Parelio";
        private const string FAM_PADRAO_ARTEMIS = "RaltaTix - Tag Coluna";
        private const string FAM_COLUNA_LEGADA = "ID.COLUNA - ARTEMIS";
        private string _famExterna;
        private Dictionary<string, string> _tiposExternos;
        private const string NOMENCLATURA_DEFAULT = "C";
        private string _famEfetiva;
        private Dictionary<string, string> _tiposEfetivos;
        private const string DISCIPLINA_PADRAO = "Esgoto";
        /// <summary>
        /// Static token, so it outlives a single command run.
        /// </summary>
        private static string _cacheEditFamToken;
        private FamilySymbol _tipoUnico;
        private static string _famTentadasToken;
        private bool _symSemEfeito;

        private const double COMP_MIN_VERT = 1d;
        private const string KEYWORD_ACESSORIO = "gaveta";
        private const int MAX_STEPS = 100;
        private const int CAT_TUBO = -2008044;
        private const int CAT_FITTING = -2008049;
        private const int CAT_FIXTURE = -2001160;

        private int _condicionaisAbsorvidas;
        internal long _msEt04D369;
        internal long _msEt04Dedup;
        /// <summary>
        /// The tolerance is stored in feet: 0.9842519685039369 × FT_MM (304.8) gives exactly 300
        /// mm.
        /// </summary>
        private const double D477_EIXO_TOL_FT = 0.9842519685039369;
        private const int D477_SALTOS = 3;
        private HashSet<long> _tagueadosEmOutraVista;
        private Dictionary<long, int> _prumadaDoTubo;
        private HashSet<int> _prumadasTagueadasFora;
        private Dictionary<long, List<ElementId>> _tagsForaPorTubo;
        private static string _clsTagsLote;
        private Dictionary<int, List<long>> _tubosForaPorPrumada;
        private List<Element> _candidatosDaVista;
        private List<long> _familiasTagColunaCache;
        private HashSet<long> _idsVisiveisVista;
        private Dictionary<long, Tuple<bool?, bool?, string>> _sondaDaVista;
        private HashSet<long> _colunaVisivelDaVista;
        private Dictionary<long, Artemis.BackEnd.Detalhamento.SentidoColunaPorLimite.FaixaMedidaPR> _faixaMedidaDaVista;
        private List<TuboEntry> _colunasDaVista;
        private Transform _sbInvCache;
        private Transform _sbInvCacheFonte;
        private bool CONDICIONAL_NA_PLANTA_COLUNA;
        private int _colunasPecaEmCimaD468;
        private int _verticaisPeloEixo;
        private int _verticaisPeloEixoCurtos;

        private const bool ET05_DIM_DA_FAMILIA = true;
        private const bool ET05_DIM_PADRAO = true;
        /// <summary>
        /// The _MM values are millimetres, whereas Revit geometry is measured in feet. For example,
        /// OFFSET_LATERAL_MM of 10 mm equals 10 / 304.8 ≈ 0.0328 ft.
        /// </summary>
        private const double OFFSET_LATERAL_MM = 10d;
        private const double V_STEP_MM = 12d;
        private const double PASSO_DESCIDA_MM = 3d;
        private const double MARGEM_CONFLITO_MM = 0.5;
        private const double LIMITE_FAM_MM = 1000d;
        private const int MAX_TENTATIVAS = 50;
        /// <summary>
        /// Besides its own use, this value caps NEGO_EXTENSAO_POS_LIVRE when the configuration is
        /// loaded.
        /// </summary>
        private const int PESO_FORA_VISTA = 50000;
        private const int MAX_ANEIS_RADIAL = 6;
        private const double PASSO_ANEL_MM = 15d;
        private const double DIST_RUIM_MM = 50d;
        private const int FATOR_MAX_ITERACOES = 2;

        /// <summary>
        /// Runtime sizes for the current tag and view, kept as instance fields rather than
        /// constants.
        /// </summary>
        private double _tagLarg;
        private double _tagAltura;
        private double _meiaU;
        private double _meiaV;
        private double _offset;
        private double _vStep;
        private double _passo;
        private double _margem;
        private double _espaco;

        private const bool ET05_OBS_TUBOS = true;
        private const bool ET05_OBS_CONEXOES = true;
        private const bool ET05_OBS_HIDROSSANITARIAS = true;
        private const bool ET05_OBS_TAGS_COLUNAS = true;
        private const bool ET05_OBS_TAGS_TUBOS = true;
        private const bool ET05_OBS_TAGS_PECAS_HIDRO = true;
        private const bool ET05_OBS_ANOTACOES_E_TEXTOS = true;
        private const bool ET05_OBS_COTAS = true;
        private const bool ET05_OBS_SIMBOLOS_ANOTACAO = true;
        private const bool ET05_OBS_USAR_RENDER_MEASURE = true;
        private const bool ET05_OBS_CORTES = true;
        private const bool ET05_OBS_ELEVACOES = true;
        private const bool ET05_OBS_IDS_PLANTA = true;
        private const bool ET05_DEBUG_LOG_ELEMENTOS = true;
        private const bool ET05_OBS_HIDRAULICOS = true;
        private const bool ET05_OBS_ANOTACOES = true;
        /// <summary>
        /// Loaded from coluna_auditar_obstaculos, defaulting to false.
        /// </summary>
        private bool AUDITAR_OBSTACULOS;

        private (double minU, double minV, double maxU, double maxV)? _viewUv;
        private Dictionary<long, View> _mapaViewerParaView;
        /// <summary>
        /// A separate bool beside a nullable value makes it possible to tell a computed null apart
        /// from a value not yet computed.
        /// </summary>
        private (double, double)? _cacheDimsCalloutHead;
        private bool _cacheDimsCalloutHeadComputado;
        /// <summary>
        /// Same pattern as the callout cache: the nullable box plus a calculated flag.
        /// </summary>
        private (double minU, double minV, double maxU, double maxV)? _cropModeloUv;
        private bool _cropModeloUvCalc;

        private const double ZONA_PASSO_MM = 10d;
        private const int ZONA_MAX_AMOSTRAS = 60;
        private const int ZONA_MIN_AMOSTRAS = 3;
        private const double PASSO_ZONA_VANT_MM = 5d;
        private const double PASSO_ZONA_MM = 10d;
        private const double PASSO_FORA_VANT_MM = 15d;
        private const double PASSO_FORA_MM = 20d;
        private const double ZONA_FOCO_MM = 40d;
        private const int VARREDURA_MAX_PTS = 400;
        private const int PESO_SOBREPOR_IRMA = 100;
        private const double TOL_GRUPO_M = 0.5;
        private bool AJUSTE_FINAL;
        private bool BUMP_MOVE_GRUPOS;

        private const double DENS_EPS_MM2 = 25d;
        private const double DENS_PESO_MAX_MM2 = 400d;
        private const double DENS_K = 20d;
        private const int DENS_PONTOS_SCORE = 4;
        private List<PontoDensidade> _pontosDensidade;

        /// <summary>
        /// 1e-9 ft is about 3e-7 mm, so this only rules out segments whose length is effectively
        /// zero.
        /// </summary>
        private const double LEADER_SEG_MIN_FT = 1e-09;
        private List<ObstaculoRect> _obstaculosLeaderRelevantes;
        private const double LEADER_PARALELO_TOL_MM = 1d;
        private const double LEADER_PARALELO_MIN_MM = 2d;
        private const double LEADER_TOQUE_PASSO_MM = 5d;
        private const int LEADER_TOQUE_MAX = 24;
        private bool GRAFO_CHOQUES;
        private bool REFINO_BIFASICO;
        /// <summary>
        /// The grid cell is 25 mm, and the matching tolerance is 1 mm.
        /// </summary>
        private const double GRADE_CEL_MM = 25d;
        private const double GRADE_TOL_MM = 1d;

        private bool DUMP_BRUTO;
        /// <summary>
        /// Static, so every run in the session writes to the same dump path.
        /// </summary>
        private static string _dumpPath;
        private StringBuilder _dumpBuf;
        private ResultadoFase1 _resultadoFase1;
        private const int LEQUE_LOG_TOP_N = 50;

        private object _rectsColFonte;
        private int _rectsColN;
        private RetColunaLeader[] _rectsCol;
        private const double LEADER_BIN_MM = 0.1;
        private const double VARREDURA_PASSO_MM = 1d;
        private const double VARREDURA_RAIO_MM = 200d;
        private const double LEADER_FAIXA_MM = 5d;
        private const double QUARTIL_FAIXA_MM = 1d;

        /// <summary>
        /// Counters and timings kept as long to avoid overflow over large runs.
        /// </summary>
        private long _pfDens;
        private long _pfRots;
        private long _pfFora;
        private long _pfSobre;
        private long _pfConfl;
        private long _pfFis;
        private long _pfEnv;
        private long _pfNRams;

        private const int MOTOR_MAX_PASSES_LOCAL = 4;
        private const int NEGO_TETO_RODADAS_MIN = 10;
        private long _chqTestes;
        private long _chqConflitos;
        private long _chqSoCabeca;
        private long _chqComLeader;
        private const int NOTA_MAX_PARCELAS_LOG = 40;

        private const int OBST_GEOM_MIN_PONTOS = 8;
        private const double OBST_GEOM_PISO_MEIA_MM = 2d;
        /// <summary>
        /// Geometry tallies. The two ratio sums are doubles, so an average can be formed by
        /// dividing by the matching count.
        /// </summary>
        private long _geomTrocados;
        private long _geomEncolheu;
        private long _geomCresceu;
        private long _geomNovoSemBb;
        private long _geomFbSemGeom;
        private long _geomFbSemInversa;
        private long _geomFbPoucosPontos;
        private long _geomFbErro;
        private double _geomRazaoEncolheuSoma;
        private double _geomRazaoCresceuSoma;
        private long _geomTessTicks;

        private Artemis.BackEnd.Detalhamento.ProgressoMotorTags _progCampo;
        private Func<object, object, bool> _choqueDoRig;
        private HerancaNegociacao _herancaNego;
        private Dictionary<long, string> _sigReapColuna;
        private Artemis.FrontEnd.Shared.TabelaSiglas _tabelaRegrasColuna;
        private Dictionary<string, FamilySymbol> _symPorRegraColuna;
        private HashSet<string> _familiasDasRegrasColuna;
        private int _regraColTag;
        private int _regraColSemSimbolo;
        private int _regraColNenhuma;
        private int _regraColPrefixo;

        internal const string CHAVE_NOMES_FECHO = "coluna_nomes_fecho";
        internal const string CHAVE_NOMES_CONFERIR = "coluna_nomes_conferir";
        internal const string CHAVE_NOMES_TETO = "coluna_nomes_fecho_teto_pct";
        internal const string CHAVE_NOMES_INJETAR = "coluna_nomes_fecho_injetar_falha";
        internal const int TETO_FECHO_PCT_PADRAO = 80;

        /// <summary>
        /// Internal static, so the state is shared across the assembly and across command instances
        /// rather than belonging to one run.
        /// </summary>
        internal static Func<Artemis.BackEnd.Detalhamento.EfeitoConcorrente> _rigConcorrenteColuna;
        internal static IList<Artemis.BackEnd.Detalhamento.ItemTentativa> _rigItensConcorrenteColuna;
        internal static int _negociacoesNaTaskColuna;
        private Dictionary<double, double> _mmPMemoNego;
        internal static int _apiNaTarefaColuna;
        internal static bool _rigJuntarForaDeOrdemColuna;
        private bool _parDesligadaNaVista;
        private long _parPicoCelulasRodada;
        /// <summary>
        /// ThreadStatic gives each thread its own copy, and it starts null on every thread,
        /// including worker threads. Each thread therefore has to create the context before using
        /// it.
        /// </summary>
        [ThreadStatic]
        private static CtxTarefaNegoColuna _tsCtxColuna;
        private int _parRodadas;
        private int _parClusters;
        private int _parUsados;
        private int _parDescartadas;
        private long _parMsSecao;

        private Dictionary<TuboEntry, Artemis.BackEnd.Detalhamento.SondaJ0> _j0SondaColuna;
        private bool _sondaJ0NaVagaColuna;
        private HashSet<long> _rodadaJ0PreColuna;
        private Dictionary<long, Artemis.BackEnd.Detalhamento.VetorJ0> _cacheJ0PreColuna;
        private bool _j0SemDocColuna;
        private bool _calculandoNaVagaColuna;
        private ResultadoFase1 _resultadoJ0AdiadoColuna;
        private List<ObstaculoRect> _j0AnotColuna;
        private int _planejadasRecebidasColuna;
        private long _viewIdColuna;
        private string _tipoVistaColuna;
        private List<ColunaPosicionada> _posicionadasNegoPlanoColuna;
        private bool _negoPlanoAplicandoColuna;

        /// <summary>
        /// Internal static counter, shared by all instances for the whole session.
        /// </summary>
        internal static int MontagensIndiceObstColuna;
        private IndiceObstaculosColuna _indiceObst;
        /// <summary>
        /// These per-thread scratch collections have no initializer. They are null on any thread
        /// that has not yet assigned them, and they are never shared between threads.
        /// </summary>
        [ThreadStatic]
        private static List<int> _tlCandSeg;
        [ThreadStatic]
        private static HashSet<int> _tlVistosSeg;
        [ThreadStatic]
        private static List<int> _tlCandObst;
        [ThreadStatic]
        private static HashSet<int> _tlVistosObst;

        private bool _d466Coluna;
        private Action _parte2IndividualColuna;
        private Action _parte2RestoColuna;
        private long _d466VidColuna;

        /// <summary>
        /// The D525 lengths are in metres, while the tolerances are in feet: 0.016404 ft × 304.8 =
        /// 5 mm at the tip and 0.032808 ft × 304.8 = 10 mm for level.
        /// </summary>
        private const double D525_MIN_M = 1d;
        private const double D525_LONGO_M = 2d;
        private const double D525_TOL_PONTA_FT = 0.016404199475065617;
        private const double D525_TOL_NIVEL_FT = 0.03280839895013123;
        private List<double> _d525Niveis;
        private List<BoundingBoxXYZ> _d525Acess;
        private List<BoundingBoxXYZ> _d525Term;
        private HashSet<long> _d525Visiveis;
        private bool _d525FaixaLida;

        internal const string CHAVE_TAG_SEM_NUMERO_D0811 = "coluna_tag_sem_numero";

        /// <summary>
        /// The TEMPO05 indices run from 0 to 13, and TEMPO05_N is 14, which equals that count and
        /// can size an array covering all of them. A new stage needs a new index below N and N
        /// raised by one.
        /// </summary>
        private const int TEMPO05_VISTA = 0;
        private const int TEMPO05_FRIO = 1;
        private const int TEMPO05_ITENS = 2;
        private const int TEMPO05_NOMES = 3;
        private const int TEMPO05_ANTES = 4;
        private const int TEMPO05_PLANO = 5;
        private const int TEMPO05_PREPASSE = 6;
        private const int TEMPO05_GRAVACAO = 7;
        private const int TEMPO05_FIM = 8;
        private const int TEMPO05_FORA = 9;
        private const int TEMPO05_ESTADO = 10;
        private const int TEMPO05_LEVE = 11;
        private const int TEMPO05_FECHO = 12;
        private const int TEMPO05_PESADO = 13;
        private const int TEMPO05_N = 14;

        /// <summary>
        /// Same scheme with six slots: GRAV_N is 6 for indices 0 through 5.
        /// </summary>
        private const int GRAV_ABRIR = 0;
        private const int GRAV_LER = 1;
        private const int GRAV_APLICA = 2;
        private const int GRAV_ESPELHO = 3;
        private const int GRAV_COMMIT = 4;
        private const int GRAV_FORA = 5;
        private const int GRAV_N = 6;

        /// <summary>
        /// Same scheme again: FRIO_N is 6 for indices 0 through 5.
        /// </summary>
        private const int FRIO_COLETOR = 0;
        private const int FRIO_VERTICAL = 1;
        private const int FRIO_ENTRADA = 2;
        private const int FRIO_PARAMS = 3;
        private const int FRIO_SIGLA = 4;
        private const int FRIO_FORA = 5;
        private const int FRIO_N = 6;

        /// <summary>
        /// TEMPO04_N is 14, covering indices 0 through 13.
        /// </summary>
        private const int TEMPO04_COLETOR = 0;
        private const int TEMPO04_PREFILTRO = 1;
        private const int TEMPO04_SONDA = 2;
        private const int TEMPO04_FILTROS = 3;
        private const int TEMPO04_CAIXA = 4;
        private const int TEMPO04_PERCURSO = 5;
        private const int TEMPO04_PARAMS = 6;
        private const int TEMPO04_FILTRO5 = 7;
        private const int TEMPO04_SENTIDO = 8;
        private const int TEMPO04_RECORTE = 9;
        private const int TEMPO04_ENTRADA = 10;
        private const int TEMPO04_DEDUP = 11;
        private const int TEMPO04_FIM = 12;
        private const int TEMPO04_FORA = 13;
        private const int TEMPO04_N = 14;

        private CronoFrioEt05 _cronoFrioEmCurso;
        private bool _frioNovoEt05;
        /// <summary>
        /// Static, so the timing object outlives a single instance.
        /// </summary>
        private static CronoFrioEt05 _cronoFrioDoLote;
        private CronoTrechos _tempoEt04;
        private int _et04Tubos;
        private int _et04Verticais;
        private int _et04Sondados;
        private int _et04Colunas;
        private Dictionary<long, List<long>> _tubosMemoriaD369;

        private bool _colIaLido;
        private bool _colIaSombra;
        private bool _colIaAplica;
        private Artemis.BackEnd.Detalhamento.IASentido.Modelo _colIaModelo;
        /// <summary>
        /// Feet-to-millimetre factor: one foot is exactly 304.8 mm.
        /// </summary>
        private const double FT_MM = 304.8;
        /// <summary>
        /// One cubic foot is 28.316846592 litres, which is the factor between cubic feet per second
        /// and litres per second.
        /// </summary>
        private const double CFS_LS = 28.316846592;
        /// <summary>
        /// A comma-separated list of fourteen field names, kept as one string.
        /// </summary>
        private const string IAPOS_ZERADOS_COLUNA = "fase,variante,degrau,sinal,alt_pref,meio,nota_leader,nota_regua,penal_pref,cab_anot,anel,peso_anel,peso_aperto,alem_ponta";
        /// <summary>
        /// A free-text note describing the units and meaning of the recorded fields.
        /// </summary>
        private const string IAPOS_SIGNIFICADO_COLUNA = "s_mm/n_mm=cabeca-coluna (uPipe,vPipe) em mm de folha; nota=cabeca+leader; w/h=2x meia-medida (pes); fora da ficha: foraCrop,densidade";
        private Artemis.BackEnd.Detalhamento.IAPosicoesMotor _iaPosColuna;
        private List<PossibilidadeTag>[] _iaPosHojeColuna;

        /// <summary>
        /// The filter is created on first access and recreated whenever the cached one does not
        /// belong to the current _view. Callers therefore always get a filter for the view in
        /// _view, which must already be set when this is read.
        /// </summary>
        private Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.FiltroDoMotor ProfMotor
        {
            get
            {
                // Covers both the first call, when the field is null, and a change of view between
                // runs or during one, when EhDaVista returns false.
                if (_profMotor == null || !_profMotor.EhDaVista(_view))
                    _profMotor = new Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.FiltroDoMotor(_view, "COLUNA");
                return _profMotor;
            }
        }

        /// <summary>
        /// Returns true only when both the general switch and the given flag are true. With
        /// MOSTRAR_AVISOS_GERAL false, every call returns false regardless of the argument.
        /// </summary>
        private bool _Mostrar(bool flagIndividual)
        {
            // The & on bools is the non-short-circuit form. Both operands are plain values, so the
            // result matches && here.
            return MOSTRAR_AVISOS_GERAL & flagIndividual;
        }

        // Os avisos (WPF) ficam em metodos a parte: o motor roda sem carregar a tela quando nao avisa.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void _Alerta(string texto, string titulo, string[] itens = null)
        {
            // Null is passed as the owner. The options object is created only when item lines are
            // supplied, and otherwise null goes through.
            Artemis.FrontEnd.Shared.DialogoAviso.Alerta(null, texto, titulo, itens == null ? null : new Artemis.FrontEnd.Shared.OpcoesAviso { Itens = itens });
        }

        /// <summary>
        /// Kept out of line for the same reason as _Alerta.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void _Relatorio(string texto, string titulo, string detalhes)
        {
            // The main text and the details travel separately, with the details carried in
            // OpcoesAviso under their own label.
            Artemis.FrontEnd.Shared.DialogoAviso.Info(null, texto, titulo,
                new Artemis.FrontEnd.Shared.OpcoesAviso { Detalhes = detalhes, RotuloDetalhes = "Mostrar relatório" });
        }

        /// <summary>
        /// Reloads the configuration and reassigns every tunable field from it, using the default
        /// given in each call when a key yields none.
        /// </summary>
        private void CarregarFlagsDeConfig()
        {
            // A single try covers all reads, and the empty catch swallows any exception. If one
            // read throws, the fields assigned before it keep their new values, while every field
            // after it keeps whatever it held before this call.
            try
            {
                // Runs first so that every read below sees the freshly loaded configuration rather
                // than an older cached copy.
                Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar();
                DEBUG_OBSTACULOS = LerFlagCfg("coluna_debug_obstaculos", false);
                LAYOUT_FORCADO = LerFlagCfg("coluna_layout_forcado", false);
                MOSTRAR_AVISOS_GERAL = LerFlagCfg("coluna_mostrar_avisos", false);
                METRICAS_QUALIDADE = LerFlagCfg("coluna_metricas_qualidade", true);
                // Integer scoring weights. The defaults range from 2 for the pipe obstacle to 600
                // for crossing leaders.
                PESO_CRUZA_LEADER = LerIntCfg("coluna_peso_cruza_leader", 600);
                PESO_LEADER_HEAD = LerIntCfg("coluna_peso_leader_head", 300);
                PESO_LEADER_TEXTO = LerIntCfg("coluna_peso_leader_texto", 200);
                PESO_OBST_HEADTAG = LerIntCfg("coluna_peso_obst_headtag", 12);
                PESO_OBST_TEXTO = LerIntCfg("coluna_peso_obst_texto", 10);
                PESO_OBST_INDIC = LerIntCfg("coluna_peso_obst_indicacao", 12);
                PESO_OBST_FISICO = LerIntCfg("coluna_peso_obst_tubo", 2);
                PESO_OBST_ACESSORIO = LerIntCfg("coluna_peso_obst_acessorio", 4);
                PESO_OBST_PECA_HIDRO = LerIntCfg("coluna_peso_obst_peca_hidro", 8);
                PESO_OBST_OUTRO = LerIntCfg("coluna_peso_obst_outro", 6);
                PESO_OBST_FISICO_GRUPO = LerIntCfg("coluna_peso_obst_tubo_grupo", 2);

                // Boolean switches for the final alignment and refinement passes. Their defaults
                // are a mix of true and false.
                ALINHAMENTO_FINAL = LerFlagCfg("coluna_alinhamento_final", true);
                LEADER_LIVRE_CORTE3D = LerFlagCfg("coluna_leader_livre_corte3d", true);
                AJUSTE_FINAL = LerFlagCfg("coluna_ajuste_final", false);
                REFINO_BIFASICO = LerFlagCfg("coluna_refino_bifasico", false);

                // Negotiation settings. The initial layer defaults to 2 and the layer step to 10.
                NEGOCIACAO_LEQUE = LerFlagCfg("coluna_negociacao_leque", true);
                NEGO_BOTTOMUP = LerFlagCfg("coluna_negociacao_bottomup", true);
                NEGO_CAMADA_INICIAL = LerIntCfg("coluna_negociacao_camada_inicial", 2);
                NEGO_CAMADA_PASSO = LerIntCfg("coluna_negociacao_camada_passo", 10);

                NEGO_CAMADA_TRUNC_MAX = LerIntCfg("coluna_negociacao_camada_trunc_max", 2);

                NEGO_JANELA = LerIntCfg("coluna_negociacao_janela", 50);
                NEGO_PASSO_POS_LIVRE = LerIntCfg("coluna_negociacao_passo_pos_livre", 150);

                // These budgets are read as int. The defaults of 20,000,000 and 80,000,000 are
                // both within int range.
                NEGO_ORCAMENTO = LerIntCfg("coluna_negociacao_orcamento", 20000000);
                NEGO_ORC_PARES = LerIntCfg("coluna_negociacao_orcamento_pares", 80000000);
                NEGO_MS_CLUSTER = LerIntCfg("coluna_negociacao_ms_cluster", 180000);
                NEGO_MS_POR_TAG = LerIntCfg("coluna_negociacao_ms_por_tag", 30000);
                NEGO_INCREMENTAL = LerFlagCfg("coluna_negociacao_incremental", true);

                NEGO_HERANCA = LerFlagCfg("coluna_negociacao_heranca", true);

                NEGO_SEMENTE_HERDADA = LerFlagCfg("coluna_negociacao_semente_herdada", true);
                // Clamped to the range from 1 to PESO_FORA_VISTA. A configured 0 becomes 1, 60000
                // becomes 50000, and the default 100 is kept.
                NEGO_EXTENSAO_POS_LIVRE = System.Math.Max(1,
                    System.Math.Min(Detalhamento.PESO_FORA_VISTA, LerIntCfg("coluna_negociacao_extensao_pos_livre", 100)));
                // Clamped between 10,000 and 100,000,000. For example, a configured 500 becomes
                // 10,000.
                NEGO_MEMO_MAX = System.Math.Max(10000, System.Math.Min(100000000, LerIntCfg("coluna_negociacao_memo_max", 8000000)));

                NEGO_PARALELO = LerFlagCfg("coluna_negociacao_paralela", true);
                // The thread count is forced into the range 1 to 64. A value of 0 becomes 1 and
                // 100 becomes 64, and the default is 4.
                NEGO_THREADS = System.Math.Max(1, System.Math.Min(64, LerIntCfg("coluna_negociacao_threads", 4)));

                // These reloads sit inside the same try, so an exception from any of them also
                // skips every read that follows.
                Artemis.BackEnd.Detalhamento.DumpClusterNego.Recarregar();
                Artemis.BackEnd.Detalhamento.NegoT4.Recarregar();
                Artemis.BackEnd.Detalhamento.NegoParadaIA.Recarregar();

                // Called after the negotiation values above are assigned and before the phase,
                // engine and collection settings below.
                AplicarNivelDeProcessamentoColuna();

                DIFERENCIAR_FASE = LerFlagCfg("coluna_diferenciar_fase", false);
                _faseSufixoExistente = LerTextoCfg("coluna_fase_sufixo_existente", " (E)");
                _faseSufixoDemolido = LerTextoCfg("coluna_fase_sufixo_demolido", " (DEM)");
                MOTOR_NOVO = LerFlagCfg("coluna_motor_novo", true);
                MOTOR_NOVO_INDIVIDUAL = LerFlagCfg("coluna_motor_individual", true);
                // Clamped to the range 0 to 16, with a default of 8.
                MOTOR_CORTE_PEQUENO = System.Math.Max(0, System.Math.Min(16, LerIntCfg("coluna_motor_corte", 8)));
                // Negative values are raised to 0, while larger values are left uncapped.
                MARGEM_INDIVIDUAL = System.Math.Max(0, LerIntCfg("coluna_margem_individual", 2));
                OBST_GEOM_VISIVEL = LerFlagCfg("coluna_obstaculo_geometria_visivel", true);
                AUDITAR_OBSTACULOS = LerFlagCfg("coluna_auditar_obstaculos", false);
                COLETA_POR_RECORTE = LerFlagCfg("coluna_coleta_por_recorte", true);
                CROP_LIMITA_TOQUE_COLUNA = LerFlagCfg("coluna_toque_limita_recorte", true);
                CONDICIONAL_SO_PARAMETRO_COLUNA = LerFlagCfg("coluna_condicional_so_parametro", true);
                CONDICIONAL_NA_PLANTA_COLUNA = LerFlagCfg("coluna_condicional_na_planta", false);
                CONDICIONAL_GEOMETRIA_D477 = LerFlagCfg("coluna_d477_geometria", true);
                // Doubles come from CfgLeitura.LerDoubleCfg and are floored at 0, so a configured
                // -2 becomes 0.
                D477_EXTENSAO_MIN_M = System.Math.Max(0d, Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg("coluna_d477_extensao_min_m", 1d));
                NOME_PRUMADA_INTEIRA_COLUNA = LerFlagCfg("coluna_nome_prumada_inteira", true);
                // The default of 1e6 mm is 1000 m. Negative input is clamped to 0.
                GAP_PRUMADA_CORTE_MM = System.Math.Max(0d, Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg("coluna_prumada_corte_vao_mm", 1e+06));
                INDICE_OBST_COLUNA = LerFlagCfg("coluna_indice_obstaculos", true);
                PARALELO_COLUNA = LerFlagCfg("coluna_paralelo", true);
                PILHA_MM_COLUNA = System.Math.Max(0d, Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg("coluna_leader_ignora_pilha_mm", 2d));
                TOQUE_AFAST_RECORTE_MM_COLUNA = System.Math.Max(0d, Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg("coluna_toque_afast_recorte_mm", 3d));
                COLETA_CROSS_CHECK = LerFlagCfg("coluna_coleta_cross_check", false);
                DEDUP_PRUMADA = LerFlagCfg("coluna_dedup_prumada", true);
                ZOOM_FIT_COLETA = LerFlagCfg("coluna_zoom_fit_coleta", true);
                VETO_TAG_SOBRE_COLUNA = LerFlagCfg("coluna_veto_tag_sobre_coluna", true);
                GRAFO_CHOQUES = LerFlagCfg("coluna_grafo_choques", false);
                // Both millimetre thresholds default to DIST_RUIM_MM, which is 50 mm.
                CORTE_DIAM_MIN_MM = LerDoubleCfg("coluna_corte_diam_min_mm", DIST_RUIM_MM);
                PLANTA_TOL_CRUZA_MM = LerDoubleCfg("coluna_planta_tol_cruza_mm", DIST_RUIM_MM);
                COLUNA_POR_CONTINUACAO = LerFlagCfg("coluna_por_continuacao", true);
                CONTINUACAO_ALCANCE_MM = LerDoubleCfg("coluna_continuacao_alcance_mm", 20d);
                CONTINUACAO_COMP_MIN_M = LerDoubleCfg("coluna_continuacao_comp_min_m", 1.5);
                TAG_FOLGA_FATOR = LerDoubleCfg("coluna_tag_folga_fator", 0d);
                COLUNA_POR_CONTINUACAO = LerFlagCfg("coluna_por_continuacao", true);
                MEMORIA_ALTERNATIVAS = LerFlagCfg("coluna_memoria_alternativas", true);
                BUMP_MOVE_GRUPOS = LerFlagCfg("coluna_bump_move_grupos", false);
                GRUPO_POR_ANCORA = LerFlagCfg("coluna_grupo_por_ancora", true);
                // The anchor group limit has a floor of 2 and no upper limit, so a configured 1
                // becomes 2.
                GRUPO_ANCORA_MAX = System.Math.Max(2, LerIntCfg("coluna_grupo_ancora_max", 8));
                // Clamped to the range 1 to 20, with a default of 8. For example, 0 becomes 1 and
                // 50 becomes 20.
                TOPK_N = System.Math.Max(1, System.Math.Min(20, LerIntCfg("coluna_topk", 8)));
            } catch { }
        }
    }
}
