/*
 * Implements a Revit external command. When Revit invokes Execute, it enters a write-policy scope
 * from Artemis.Shared.PoliticaEscrita and passes the command data, message and element set to
 * _ExecuteComEscopo. It then leaves that scope in a finally block on both the normal and the
 * exception path. The class is partial, and its fields are the state that the command's methods
 * read and write during a run: the Document and View, configuration dictionaries and FamilySymbol
 * caches, compile-time tuning constants, and many plain int, long and double fields. The
 * [ThreadStatic] statics hold a separate value on each thread that uses them, instead of being
 * shared through the instance.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Compile-time tuning constants: none can change at run time, and editing one changes
        /// every use of it in the class at the next build.
        /// </summary>
        private const double OFFSET_LATERAL_MM = 10d;
        private const double V_STEP_MM = 12d;
        private const double PASSO_DESCIDA_MM = 3d;
        private const int MAX_TENTATIVAS = 50;
        private const double MARGEM_CONFLITO_MM = 0.5;
        private const double TAG_LARG_MM = 15d;
        private const double TAG_ALTURA_MM = 5d;
        private const double TOL_GRUPO_MM = 500d;
        private const int MAX_ANEIS_RADIAL = 6;
        private const double PASSO_ANEL_MM = 15d;
        private const double DIST_RUIM_MM = 50d;
        private const int FATOR_MAX_ITERACOES = 2;
        private const int PESO_FORA_VISTA = 50000;
        /// <summary>
        /// A const bool, so any branch that tests only this flag is settled when the class is
        /// compiled; turning it on needs a rebuild.
        /// </summary>
        private const bool MOSTRAR_RELATORIO_BUMP = false;

        /// <summary>
        /// None of these fields has an initializer, so each starts as null, 0 or false on a new
        /// instance. Code that reads one must run after whatever assigns it, or it will see the
        /// default.
        /// </summary>
        private Document _doc;
        private View _vista;
        private int _escala;
        private XYZ _right;
        private XYZ _up;
        private bool _exibirLog;
        private FamilySymbol _tagSymbol;
        private string _cfgFamilia;
        private string _cfgModo;
        /// <summary>
        /// These are plain Dictionary&lt;string, string&gt; and HashSet&lt;string&gt; fields, so
        /// key matching is ordinal and case-sensitive unless the instance is created with a
        /// different comparer.
        /// </summary>
        private Dictionary<string, string> _discMappings;
        private Dictionary<string, string> _nomenclaturaPorChave;
        private Dictionary<string, string> _familiaOverridePorChave;
        private HashSet<string> _metodosAtivos;
        private Dictionary<string, FamilySymbol> _cacheSyms;
        private FamilySymbol _tagSymbolPadrao;
        /// <summary>
        /// Value that _PrefixoResto falls back to while _restoEnum is null.
        /// </summary>
        private const string NOMENCLATURA_DEFAULT_CONEXAO = "G";
        private List<Artemis.FrontEnd.Shared.RegraEnumeracao> _regrasEnum;
        private Artemis.FrontEnd.Shared.RestoEnumeracao _restoEnum;
        private double _meiaU;
        private double _meiaV;
        private double _offset;
        private double _vStep;
        private double _passo;
        private double _margem;
        private double _espaco;
        private double _tagLarg;
        /// <summary>
        /// A nullable named tuple: null means no (uMin, vMin, uMax, vMax) rectangle has been stored
        /// yet, so readers must check HasValue before using the bounds.
        /// </summary>
        private (double uMin, double vMin, double uMax, double vMax)? _viewUv;
        private Artemis.BackEnd.Detalhamento.ProfundidadeDaVista.FiltroDoMotor _profMotor;
        private List<Element> _elegiveisVista;
        private HashSet<long> _idsJaTagueadosVista;
        private bool _abortouPorFamiliaConfiguradaAusente;
        private double _mmpFator;
        private string[] _acessorioPalavras;
        private Artemis.BackEnd.Detalhamento.ExcecoesDoMotor _excecoesConexao;
        private int _frontRecusadosLouca;
        private int _frontRecusadosAcessorio;
        private int _frontAceitos;
        private int _frontRecusadosExcecao;
        private const int FRONT_MAX_AMOSTRAS = 12;
        private const double LIMITE_FAM_MM = 1000d;
        private bool _tagMedidaDaFamilia;
        /// <summary>
        /// PESO_OBST_ACESSORIO and PESO_OBST_PECA_HIDRO are mutable instance ints, not const,
        /// despite the constant-style names. They hold 0 until assigned, unlike const weights such
        /// as PESO_FORA_VISTA, which are fixed at 50000.
        /// </summary>
        private int PESO_OBST_ACESSORIO;
        private int PESO_OBST_PECA_HIDRO;
        private const double CORPO_RAIO_MIN_MM = 0.5;
        private (double uMin, double vMin, double uMax, double vMax)? _cropModeloUv;
        private bool _cropModeloUvCalc;
        private bool _vistaEhPlanta;
        private List<ObstaculoRect> _obstaculosLeaderRelevantes;

        private const bool CABECA_EXIST_REAL_PADRAO = true;
        private const double CABECA_EXIST_EXCESSO_MM = 0.1;
        private const double CABECA_EXIST_SETA_DESCONHECIDA_MM = 3d;
        internal const double CABECA_EXIST_TOL_LADO_MM = 0.5;
        /// <summary>
        /// These codes are internal rather than private, so other types in the same assembly can
        /// use them. The SETA_* group and the CAB_LADO_* group both use 0, 1 and 2, so a stored int
        /// means something only alongside the group it was taken from.
        /// </summary>
        internal const int SETA_LIDA = 0;
        internal const int SETA_NENHUMA = 1;
        internal const int SETA_DESCONHECIDA = 2;
        internal const int CAB_LADO_BB = 0;
        internal const int CAB_LADO_FAMILIA = 1;
        internal const int CAB_LADO_SIMETRICO = 2;
        private int _cabExistMedidas;
        private int _cabExistSemBb;
        private int _cabExistMaiores;
        private int _cabExistAttached;
        private int _cabExistLadoBB;
        private int _cabExistLadoFam;
        private int _cabExistLadoSim;
        private int _cabExistOriH;
        private int _cabExistOriV;
        private int _cabExistOriModelo;
        private int _cabExistOriErro;
        private double _cabExistExcCima;
        private double _cabExistExcBaixo;
        private double _cabExistExcEsq;
        private double _cabExistExcDir;
        private int _cabExistSetaLida;
        private int _cabExistSetaNenhuma;
        private int _cabExistSetaDesconhecida;
        private int _cabExistLadosSeta;
        private double _cabExistSetaMaxMm;
        private double _cabExistAlemPontaMaxMm;
        /// <summary>
        /// Like PESO_OBST_ACESSORIO, this constant-style name is a mutable instance bool, so it is
        /// false until something assigns it.
        /// </summary>
        private bool CABECA_EXIST_3D_FAMILIA;
        private int _cabExistDesinfladas;
        private int _cabExistSemLeaderTentadas;
        private int _cabExistSemLeaderUsadas;
        private int _cabExistSemLeaderFalhou;
        private bool _cabExistSemLeaderTransacaoFalhou;
        private int _cabExistLadoSujo;
        private int _cabExistLadoAprendido;
        private int _cabExistLadoFamilia;
        private int _cabExist3dFamilia;

        private const double GRADE_CEL_MM = 25d;
        private const int GRADE_MAX_CELULAS = 64;
        private GradeEspacial _indiceObst;
        private int[] _carimboObst;
        private int _marcaObst;
        /// <summary>
        /// volatile gives reads acquire semantics and writes release semantics, so a value written
        /// on one thread becomes visible to reads on other threads. It does not make a
        /// read-modify-write of the flag atomic.
        /// </summary>
        private volatile bool _faseBParalela;
        /// <summary>
        /// A [ThreadStatic] static has one slot per thread, shared by every Detalhamento instance
        /// running on that thread. With no initializer, each of these starts as null or 0 on every
        /// thread, and each thread has to set its own before use.
        /// </summary>
        [ThreadStatic]
        private static int[] _tsCarimboObst;
        [ThreadStatic]
        private static int _tsMarcaObst;
        [ThreadStatic]
        private static List<int> _tsVizinhosObst;
        [ThreadStatic]
        private static object _tsDonoObst;

        private BoundingBoxXYZ _sectionBox;
        private Transform _sbTransform;
        private Transform _sbInvCache;
        private bool _sbInvCalc;

        private const double DENS_EPS_MM2 = 25d;
        private const double DENS_PESO_MAX_MM2 = 400d;
        private const double DENS_K = 20d;
        private const int DENS_PONTOS_SCORE = 4;
        private List<PontoDensidade> _pontosDensidade;

        /// <summary>
        /// Revit DB geometry such as XYZ is measured internally in feet. The one _FT constant and
        /// the _MM constants around it are therefore in different units and cannot be compared
        /// without conversion.
        /// </summary>
        private const double LEADER_SEG_MIN_FT = 1e-09;
        private const double LEADER_PARALELO_TOL_MM = 1d;
        private const double LEADER_PARALELO_MIN_MM = 2d;
        private const int TOQUE_PONTOS_PADRAO = 1;
        private const int LEQUE_TOP_LOG_PADRAO = 5;
        private const int LOG_ESCOLHA_ATE_PADRAO = 200;
        private const double TOQUE_PASSO_MM_PADRAO = 1d;
        private const int TOQUE_GRADE_MAX_PADRAO = 400;
        private const int RAMS_POR_POSICAO_PADRAO = 8;
        /// <summary>
        /// Another instance field with a constant-style name; as a bool it starts false until
        /// assigned.
        /// </summary>
        private bool COTOVELO_MEIO_DA_RETA;
        private const int LEQUE_AMPLO_PADRAO = 18000;
        private ResultadoFase1 _resultadoFase1;
        private const double VARREDURA_PASSO_PADRAO_MM = 1d;
        private int _nivelResgatesFino;
        private int _nivelResgatesFalhos;
        private const double VARREDURA_RAIO_MM = 200d;
        private const double FAIXA_FINA_FATOR = 2d;
        private const double CORTE_PERCENTIL_PADRAO = 0.75;
        private const double LEADER_FAIXA_MM = 5d;
        private const double QUARTIL_FAIXA_MM = 1d;
        private const double LEADER_BIN_MM = 0.1;
        /// <summary>
        /// The elements are unnamed (double, double) pairs, read as Item1 and Item2, unlike the
        /// named components of _viewUv.
        /// </summary>
        private List<(double, double)> _gradeCache;
        private double _gradePassoEfetivo;
        private double[] _gradeDist;
        /// <summary>
        /// Per-thread double[] reference. It is null on each thread until that thread assigns an
        /// array, so writes made through it on one thread do not reach another thread's array.
        /// </summary>
        [ThreadStatic]
        private static double[] _tsGradeDist;
        private long _toqueGradeDescartados;
        private long _toquePontosNaoConsumidos;
        private long _toquePontosOferecidos;
        /// <summary>
        /// The key is a ValueTuple of four longs and a bool. Its equality compares all five
        /// components, so two keys are duplicates only when every component matches.
        /// </summary>
        [ThreadStatic]
        private static HashSet<(long, long, long, long, bool)> _tsDedupRot;
        private long _rotsTruncadas;
        private long _rotsGeradas;
        private int _faseBParalelasConexao;
        private long _posAvaliadasB;
        private long _posComLeader;
        private long _posResgatadas;
        private long _lequesCortados;
        private long _lequeCortadoTotal;
        private int _amostrasPercentil;
        private int _amostrasMorte;
        private int _amostrasVive;
        private const int MAX_AMOSTRAS_MORTE = 25;
        private const int MAX_AMOSTRAS_VIVE = 15;
        private long _vistaRamForaVista;
        private long _vistaRamSobreConexao;
        private long _vistaRamConflito;
        private long _vistaRotsVazio;
        private long _vistaCorpoFallback;
        private int _vistaSemTag;
        private int _vistaTotalConexoes;
        private int _vistaMortasTotal;
        private int _vistaMortasSobreSiZero;
        private int _vistaVivasTotal;
        private int _vistaVivasSobreSiZero;
        private long _vetoSeg1;
        private long _vetoSeg2;
        private int _vistaComVizinhoCobridor;
        private int _vistaMortasComVizinhoCobridor;
        private int _vistaMortasNaFaseA;
        private int _cotoveloEmLPreservado;
        private long _toqueMeioSemCorpo;
        private long _cotoveloSeparados;
        /// <summary>
        /// Both are null until assigned; awaiting or invoking them before that fails.
        /// </summary>
        private System.Threading.Tasks.Task _vooTarefa;
        private Action _vooPos;
        private int _repescadasAnotacao;
        private int _repescadas;
        private int _repescaTentativas;
        private long _repescaPontaLonge;
        private long _repescaPontaOk;
        private long _repescaPontaSemRegua;
        private long _repescaCruzamentos;
        private const int NEGO_TETO_RODADAS_MIN = 10;
        /// <summary>
        /// Constant-style instance ints such as this one start at 0 until assigned.
        /// </summary>
        private int NEGO_MS_VISTA;
        private long _chqTestes;
        private long _chqConflitos;
        private long _chqSoCabeca;
        private long _chqComLeader;

        private const bool TOQUE_GEOM_REAL_PADRAO = true;
        private int _silhMedidas;
        private int _silhFallbackBb;
        private long _silhPontosRetidos;
        private long _silhTessTicks;
        private long _silhBandaConsultas;
        private long _silhBandaPassos;
        private int _silhFbSemGeom;
        private int _silhFbSemInversa;
        private int _silhFbPoucosPontos;
        private int _silhFbErro;
        private long _silhCoberturaDescartados;
        private const double SILH_BIN_MM = 0.5;
        private const int SILH_MIN_PONTOS = 3;
        private const int SILH_MAX_BINS = 4096;
        private int _cardapioPecas;
        private int _cardapioEngrossados;
        private int _cardapioAmostras;
        private int _cardapioRefinados;
        private int _cardapioAbaixoDoPiso;
        private long _cardapioPontosTotal;
        private long _cardapioCelulas;
        private long _cardapioFora;
        private long _cardapioClones;
        private long _cardapioFronteiraTotal;
        private const int SILH_RETO_TOL_BINS = 2;
        private const int OBST_GEOM_MIN_PONTOS = 8;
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

        private const double PONTA_TOL_MM_PADRAO = 0d;
        /// <summary>
        /// An instance double, not a const. It starts at 0, the same value as the const
        /// PONTA_TOL_MM_PADRAO above, and takes any other value only when code assigns it.
        /// </summary>
        private double PONTA_TOL_MM;
        private const bool PONTA_VETO_PADRAO = true;
        private const double PONTA_EPS_MM = 1e-06;
        private const double PONTA_REGUA_LOG_MM = 1d;
        private bool L_SEMPRE_CONEXAO;
        private int _pontaMedidas;
        private int _pontaDentro;
        private int _pontaAte1mm;
        private int _pontaAlem5mm;
        private int _pontaSemSilhueta;
        private int _pontaVetadas;
        private int _pontaVetariaDryRun;
        private double _pontaDistMax;
        private int _pontaTagInseridas;
        private int _pontaTagAncoradas;
        private int _pontaTagSemRegua;
        private int _pontaTagNaoLidas;
        private int _pontaPosSemRamSeVetasse;
        private int _pontaElemSemLequeSeVetasse;
        private int _pontaPosTodasFora;
        private int _pontaElemTodasFora;
        private int _pontaElemTodasForaResgatadas;
        private int _pontaElemTodasForaSemTag;
        private long AUDITORIA_ID;
        private long _sondaPecaAtual;
        private bool _familiaPadraoComX;
        private const int MAX_LINHAS_TROCA_NO_LOG = 40;
        private const string ETAPA_POLITICA = "Detalhar Conexões";
        private string _nomeFamiliaEscolhida;
        private bool _escolhidaTemGuidDaPeca;
        private const string TRANSACAO_SETA = "RaltaTix - Ponta de seta da tag de conexao";

        private const bool LEADER_SAIDA_REAL_PADRAO = true;
        private const bool LEADER_REDE_ORTOGONAL_PADRAO = false;
        /// <summary>
        /// The const LEADER_REDE_ORTOGONAL_PADRAO is false, and this instance bool also starts
        /// false until assigned.
        /// </summary>
        private bool LEADER_REDE_ORTOGONAL;
        private const double REDE_LIMIAR_GRAUS_PADRAO = 0.5;
        private const double SAIDA_REAL_EPS_MM = 0.002;
        private const double RETA_TOL_MM = 0.01;
        private int _saidaCand;
        private int _saidaSemMedida;
        private int _saidaCompensadas;
        private int _saidaSemOffset;
        private int _saidaMeiaEnvolvente;
        private int _saidaBbNulo;
        private int _saidaErroMedida;
        private bool _saidaRegenerateFalhou;
        private int _saidaAcima1Antes;
        private int _saidaAcima1Depois;
        private int _saidaAcimaLimAntes;
        private int _saidaAcimaLimDepois;
        private double _saidaPiorAntes;
        private double _saidaPiorDepois;
        private double _saidaMaxOffUMm;
        private double _saidaMaxOffVMm;
        private int _saidaSemLeader;
        private int _redeMedidas;
        private int _redeFora;
        private int _redeCorrigidas;
        private int _redeResiduais;
        private int _redeRecusadas;
        private int _redeForaL;
        private int _redeForaReta;
        private int _redeDentroL;
        private int _redeRetaSobCaixa;
        private int _redeErro;
        private int _redeSemCaixa;
        private int _redeNaoLidas;
        private int _redeEstimada;
        /// <summary>
        /// Three internal int code groups follow: MODO_* runs from 0 to 5, REDE_* from 0 to 4, and
        /// REDE_ACAO_* from 0 to 2. Because they reuse the same numbers, a switch written for one
        /// group must not be fed values from another.
        /// </summary>
        internal const int MODO_DIREITA = 0;
        internal const int MODO_ESQUERDA = 1;
        internal const int MODO_CIMA = 2;
        internal const int MODO_BAIXO = 3;
        internal const int MODO_DENTRO = 4;
        internal const int MODO_DIAGONAL = 5;
        internal const int REDE_OK = 0;
        internal const int REDE_FORA_L = 1;
        internal const int REDE_FORA_RETA = 2;
        internal const int REDE_DENTRO_L = 3;
        internal const int REDE_RETA_SOB_CAIXA = 4;
        internal const int REDE_ACAO_NADA = 0;
        internal const int REDE_ACAO_CORRIGIU = 1;
        internal const int REDE_ACAO_RECUSOU = 2;

        private const bool MASCARA_FACES_PADRAO = false;
        /// <summary>
        /// MASCARA_FACES and SUBCOMP_CONEXAO are instance bools next to const *_PADRAO values of
        /// false, so both begin false whether or not they are assigned from those constants.
        /// </summary>
        private bool MASCARA_FACES;
        private const bool MASCARA_MEDIR_PADRAO = true;
        private const double MASCARA_CEL_MM_PADRAO = 0.25;
        private const bool SUBCOMP_CONEXAO_PADRAO = false;
        private bool SUBCOMP_CONEXAO;
        private const double MASCARA_MARGEM_MM = 6d;
        private const int MASCARA_MAX_CELULAS = 250000;
        private const int MASCARA_MAX_TRI_PADRAO = 20000;
        private bool _mascaraTetoPeca;
        private int _mascaraAcimaDoTeto;
        private int _mascaraPecas;
        private int _mascaraVazias;
        private int _mascaraTriangulos;
        private int _mascaraTriRecortados;
        private int _mascaraSubPecas;
        private int _mascaraSubComp;
        private int _mascaraSubInvisiveis;
        private long _mascaraTicks;
        private int _retaMascaraUsada;
        private int _retaMascaraSemCorpo;
        private int _retaMascaraMantida;
        /// <summary>
        /// The RETA_MASC_* codes are 1, -1 and -2, and 0 is not among them.
        /// </summary>
        internal const int RETA_MASC_CORRIDA = 1;
        internal const int RETA_MASC_TROCA_POR_L = -1;
        internal const int RETA_MASC_MANTIDA = -2;
        private int _pontaRealSemMascara;

        private Artemis.BackEnd.Detalhamento.ProgressoMotorTags _progCampo;
        private bool NEGO_L1_PURO;
        /// <summary>
        /// _choqueDoRig takes two objects and returns a bool, and _gravidadeDoRig further down
        /// takes two objects and returns an int. Both are null until set, and invoking a null
        /// delegate throws NullReferenceException.
        /// </summary>
        private Func<object, object, bool> _choqueDoRig;
        private HerancaNegociacao _herancaNego;
        private int _zonasConectorCriadas;
        private int _zonasConectorForaDaCaixa;
        private int _pecasComConector;
        private int NEGO_REPARO_MS;
        private Func<object, object, int> _gravidadeDoRig;
        private int _nCongelados;
        private int _nConjCongelados;
        private int _nSozinhasContraFixo;
        private int _nReparos;
        private int _nReparoMovs;
        private int NEGO_RELAX_MS;
        private int _nRelax;
        private int _nRelaxLivre;
        private int _nSacrificadas;
        private int _nSacrificadasLivres;
        private int _nRelaxRejeitado;
        private bool DEBUG_OBST_CONEXAO;
        private const string DEBUG_OBST_COMENTARIO = "RaltaTix DEBUG obstaculos";
        private const int NEGO_THREADS_TETO = 6;
        /// <summary>
        /// Per-thread generic collections and context, null on every thread until that thread
        /// creates its own, so one thread's entries are never seen by another.
        /// </summary>
        [ThreadStatic]
        private static List<PossibilidadeTag> _tsFixosNego;
        [ThreadStatic]
        private static Dictionary<PossibilidadeTag, bool> _tsCacheFixoNego;
        [ThreadStatic]
        private static int _tsMsTetoOverrideNego;
        [ThreadStatic]
        private static CtxTarefaNego _tsCtxNego;
        private const char MARCA_CONGELADAS_NEGO = '\u0001';
        private int _parRodadas;
        private int _parClusters;
        private int _parUsados;
        private int _parThreadsUsadas;
        private int _parCongeladaLonge;
        private int _parRefeitoCongelada;
        private int _parRefeitoReparo;
        private int _parRefeitoMemo;
        private int _parPuladasMemo;
        private long _parMsParalelo;
        private int _t5RodadasNego;
        private int _t5SolturasNego;
        private int _t5SerialMemoNego;
        private int _t5SerialSozinhaNego;
        private int _t5SerialSemEfeitoNego;

        private const bool CORPO_PELA_SILHUETA_PADRAO = false;
        private bool CORPO_PELA_SILHUETA;
        private List<Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca> _condicoesTagConexao;
        private Dictionary<string, FamilySymbol> _symPorCondicaoConexao;
        private HashSet<string> _familiasDasCondicoesConexao;
        private bool _condicaoConexaoSemX;
        private int _condTagCasou;
        private int _condTagSemSimbolo;
        private int _condTagNenhuma;
        private Dictionary<ElementEntry, EfeitoConexaoGuardado> _efeitoConexao;
        private Artemis.BackEnd.Detalhamento.PulsoEfeito _pulsoConexao;
        private ResultadoFase1 _pulsoResultadoConexao;
        private Artemis.BackEnd.Detalhamento.EfeitoConcorrente _efeitoConcConexao;
        private Dictionary<ElementEntry, FamilySymbol> _efeitoSymConexao;
        private HashSet<ElementEntry> _j0DegradadasConexao;
        private Dictionary<ElementEntry, Artemis.BackEnd.Detalhamento.NoGlobal> _noNegGlobalDe;

        private const bool S0_MEDIR_PADRAO = false;
        private bool S0_MEDIR;
        private const int S0_INTEGRAL_MAX_MB = 64;
        /// <summary>
        /// Internal S0_* codes from 0 to 4, numbered independently of the other code groups.
        /// </summary>
        internal const int S0_NADA = 0;
        internal const int S0_AMBOS = 1;
        internal const int S0_AR = 2;
        internal const int S0_SO_SILHUETA = 3;
        internal const int S0_SEM_MASCARA = 4;
        private long _s0Posicoes;
        private long _s0RetPares;
        private long _s0Ambos;
        private long _s0Ar;
        private long _s0SemMascara;
        private long _s0SoSil;
        private long _s0PosVetoRet;
        private long _s0PosVoltaria;
        private long _s0PosLivreRet;
        private long _s0PosSilVetaria;
        private long _s0ProRet;
        private long _s0ProAr;
        private long _s0ProSemMascara;
        private long _s0ProSoSil;
        private long _s0Ticks;
        private long _s0BytesIntegral;
        private int _s0Tabelas;
        private int _s0SemTabela;

        private Dictionary<long, string> _sigReapConexao;
        /// <summary>
        /// A negative long base: adding any non-negative count below 900,000,000 to it still gives
        /// a negative number.
        /// </summary>
        private const long ID_BLOCO_BASE = -900000000L;
        private int _planejadasRecebidasConexao;
        private (double, double, double, double)? _cropPlanejadasConexao;
        private bool _d466Conexao;
        private Action _parte2Conexao;
        private long _d466VidConexao;
        private HashSet<string> _d466TardiosConexao;
        private bool GRADUADO_CONEXAO;
        private int PISO_GRAD_CONEXAO;
        /// <summary>
        /// Thirteen comma-separated names held in one const string.
        /// </summary>
        private const string IAPOS_ZERADOS_CONEXAO = "fase,variante,degrau,sinal,alt_pref,meio,nota_leader,penal_pref,cab_anot,anel,peso_anel,peso_aperto,alem_ponta";
        private const string IAPOS_SIGNIFICADO_CONEXAO = "s_mm/n_mm=cabeca-ancora em mm de folha; nota=cabeca+leader; w/h=2x meia-medida (pes); fora da ficha: foraCrop,notaExtra,densidade";
        private Artemis.BackEnd.Detalhamento.IAPosicoesMotor _iaPosConexao;
        private List<PossibilidadeTag>[] _iaPosHojeConexao;
        private int[] _iaPosStartHojeConexao;

        /// <summary>
        /// Read-only property. It returns NOMENCLATURA_DEFAULT_CONEXAO while _restoEnum is null,
        /// and otherwise whatever _restoEnum.PrefixoEfetivo returns. Callers therefore get the
        /// default prefix instead of a NullReferenceException before _restoEnum has been assigned.
        /// </summary>
        private string _PrefixoResto
        {
            get
            {
                if (_restoEnum == null)
                    return NOMENCLATURA_DEFAULT_CONEXAO;
                return _restoEnum.PrefixoEfetivo;
            }
        }

        /// <summary>
        /// Revit calls this for the command. message is passed by reference, so text that
        /// _ExecuteComEscopo writes into it reaches Revit. The Result is returned unchanged from
        /// _ExecuteComEscopo.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Entered before the try: if EntrarEscopo itself throws, the finally block never runs
            // and SairEscopo is not called, which keeps entry and exit paired.
            Artemis.Shared.PoliticaEscrita.EntrarEscopo();
            try
            {
                return _ExecuteComEscopo(data, ref message, elements);
            }
            finally
            {
                // Runs both when _ExecuteComEscopo returns and when it throws. After it finishes,
                // an exception from the call keeps propagating to Revit, unless SairEscopo throws
                // one of its own.
                Artemis.Shared.PoliticaEscrita.SairEscopo("RaltaTix — Detalhar Conexões");
            }
        }
    }
}
