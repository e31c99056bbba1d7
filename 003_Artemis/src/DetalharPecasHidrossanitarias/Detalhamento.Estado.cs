/*
 * Holds the instance state of the Revit external command Detalhamento, a partial class run with
 * manual transaction and regeneration modes: caches keyed by element ids, obstacle lists, numeric
 * and boolean tuning settings, telemetry collectors and the nested data types they use. All of
 * these are instance fields, so each command object starts with empty caches and the default
 * values written here. A few settings are read from configuration through CfgLeitura when the
 * object is constructed. Geometry in the nested types is expressed in two view coordinates named u
 * and v. Obstacles are stored as rectangles that may be rotated. GradeEspacialPeca buckets indexed
 * items by grid cell and answers box queries without repeating an item, optionally with separate
 * bookkeeping per thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using Artemis.BackEnd.Detalhamento;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DetalharPecasHidrossanitarias
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public partial class Detalhamento : IExternalCommand
    {
        // ---------------- cache das dimensões reais da TAG ----------------
        private readonly Dictionary<(long elId, long symbolId), (double w, double h)> _tagSizes
            = new();

        /// <summary>
        /// Maps an element id to a pair of longs named catId and famId. It sits next to _tagSizes,
        /// which caches a width and height per (element id, symbol id) pair.
        /// </summary>
        private readonly Dictionary<long, (long catId, long famId)> _chaveMedidaPorEl = new();


        // ---------------- obstáculos ----------------
        private List<ObstaculoRect> _obstPhys             = new();   // coluna / mecânico / terminal-aparelho
        /// <summary>
        /// Annotation obstacles are kept in a separate list from _obstPhys, so the two kinds can be
        /// queried and weighted apart.
        /// </summary>
        private List<ObstaculoRect> _obstAnnot            = new();   // outro dimensionamento / tag / head tag
        /// <summary>
        /// Caches connector points, each paired with the id of the element that owns it.
        /// </summary>
        private List<(XYZ Pt, long ElId)> _connCache = new();
        /// <summary>
        /// Extended connector cache: each entry holds an origin, a second point J, a terminal flag
        /// and the owner id.
        /// </summary>
        private List<(XYZ origem, XYZ J, bool terminal, long idDono)> _connCacheEx = new();

        /// <summary>
        /// Boolean switches that enable skipping pieces; the second one is paired with the marker
        /// word list below.
        /// </summary>
        private bool PECA_PULAR_INTERNO_DE_LOUCA = true;
        /// <summary>
        /// The marker list is a single semicolon-separated string whose entries are written in
        /// lower case without accents, in both spaced and unspaced forms.
        /// </summary>
        private bool PECA_PULAR_MARCADOR_NOME = true;
        // Palavras que marcam, no NOME do tipo, uma peca como DESCARTADA do desenho.
        private string PECA_MARCADOR_PALAVRAS =
            "naoutilizar;nao utilizar;znaousar;znao usar";
        /// <summary>
        /// Three sample lists of names. They are readonly, so the same instances live as long as
        /// the command object, and any reuse across runs depends on clearing them.
        /// </summary>
        private readonly List<string> _pecaAmostras         = new List<string>();
        private readonly List<string> _pecaAmostrasMarcador = new List<string>();
        private readonly List<string> _pecaAmostrasAceitas  = new List<string>();




        // ---------------- pesos de sobreposição ----------------
        private int PESO_OBST_FISICO          = 2;
        /// <summary>
        /// Overlap weights climb from 2 for physical obstacles (line above) through 6, 10 and 12,
        /// up to 200 for a leader over text. The piece-leader weights below are larger still, at
        /// 600 and 300.
        /// </summary>
        private int PESO_OBST_OUTRO           = 6;
        private int PESO_OBST_TEXTO           = 10;
        private int PESO_OBST_HEADTAG         = 12;
        private int PESO_OBST_INDIC           = 12;
        private int PESO_LEADER_TEXTO         = 200;
        /// <summary>
        /// Boolean switches that choose how the weights above and the leader-versus-piece costs are
        /// applied.
        /// </summary>
        private bool PESOS_UNIFICADOS         = true;
        private bool CUSTO_LEADER_PECA        = true;
        private bool CRUZA_LEADER_PECA        = true;
        private int PESO_CRUZA_LEADER_PECA    = 600;
        private int PESO_LEADER_HEAD_PECA     = 300;


        // ---------------- SONDA DE VIZINHANÇA ----------------
        private readonly List<int> _vizPhys  = new List<int>(128);
        /// <summary>
        /// Neighbour index lists are preallocated with capacities of 128 and 64, giving buffers
        /// that persist for the life of the object.
        /// </summary>
        private readonly List<int> _vizAnnot = new List<int>(64);
        private bool DESEMPATE_DENSIDADE_PECA = true;
        private bool MOTOR_VARREDURA_PECA      = true;
        /// <summary>
        /// Sweep settings: steps and radii carry an MM suffix, so they are in millimetres. A 200 mm
        /// radius at a 1 mm step spans 401 steps per axis, so a full square grid would far exceed
        /// the 20000-position cap on the next lines.
        /// </summary>
        private int MOTOR_MS_VISTA_PECA        = 60000;
        private double VARREDURA_PASSO_MM_PECA = 1;
        private double VARREDURA_RAIO_MM_PECA  = 200;
        private int VARREDURA_MAX_POS_PECA     = 20000;
        private double VARREDURA_FAIXA_FINA_PECA = 1;
        /// <summary>
        /// Percentile cut written as a fraction, so 0.75 is the 75th percentile.
        /// </summary>
        private double CORTE_PERCENTIL_PECA    = 0.75;
        private int LEQUE_MAX_PECA             = 6000;
        private int POS_RAMIFICAM_MAX_PECA     = 20000;
        /// <summary>
        /// Scratch list of (u, v, point) touches, preallocated for 16 entries.
        /// </summary>
        private readonly List<(double u, double v, XYZ p)> _toquesPeca =
            new List<(double u, double v, XYZ p)>(16);
        private readonly HashSet<long> _menuPecaSet       = new HashSet<long>();
        private readonly HashSet<long> _menuCabecaSet     = new HashSet<long>();
        /// <summary>
        /// Fixed array of four counters. The field is readonly, so its length cannot change after
        /// construction.
        /// </summary>
        private readonly int[] _vetoPontaPorOrigemPeca    = new int[4];
        private long _dumpEscolhaPeca                     = -2L;
        private readonly List<RoteamentoTag> _rotsPeca    = new List<RoteamentoTag>(24);
        private bool NEGOCIACAO_PECA              = true;
        private int NEGO_JANELA_PECA            = 50;
        private int NEGO_PASSO_POS_LIVRE_PECA   = 150;
        /// <summary>
        /// Negotiation budgets of 20,000,000 and 80,000,000, plus the memo cap of 8,000,000 further
        /// down, all fit well below int.MaxValue (about 2.1 billion).
        /// </summary>
        private int NEGO_ORCAMENTO_PECA         = 20000000;
        private int NEGO_ORC_PARES_PECA         = 80000000;
        private int NEGO_MS_CLUSTER_PECA        = 180000;
        private int NEGO_MS_POR_TAG_PECA        = 30000;
        private int NEGO_MS_TETO_ABS_PECA       = 60000;
        private int NEGO_UNIVERSO_MAX_PECA      = 800;
        private int NEGO_TETO_RODADAS_PECA      = 10;
        private readonly List<EscolhaPecaNego> _escolhasNegoPeca = new List<EscolhaPecaNego>();
        private bool TOQUE_GEOM_REAL_PECA     = true;
        private bool VETO_PONTA_FORA_PECA     = true;
        private bool DESEMPATE_LEADER_REAL_PECA = true;
        /// <summary>
        /// Cache of silhouettes keyed by a long id, so a silhouette is computed once per key for
        /// the life of the object.
        /// </summary>
        private readonly Dictionary<long, SilhuetaPeca> _silhCachePeca =
            new Dictionary<long, SilhuetaPeca>();
        private bool ALVO_CONECTOR_PECA            = true;
        private double ALVO_CONECTOR_RAIO_MM_PECA  = 200;
        private double ALVO_CONECTOR_PASSO_MM_PECA = 1;
        private double ALVO_CONECTOR_TOL_MM_PECA   = 50;
        private bool CONN_DIAG_PECA              = true;
        private bool CONN_REGRA_PECA             = true;
        private double CONN_ILHA_SEP_MM_PECA     = 5;
        private double CONN_ILHA_MIN_PCT_PECA    = 15;
        private double CONN_DIST_OUTROS_MM_PECA  = 10;
        private double CONN_VIRTUAL_RAIO_MM_PECA = 300;
        private double CONN_VIRTUAL_COS_PECA     = 0.5;
        private readonly Dictionary<long, List<ConectorClassificado>> _connClsCache = new();
        /// <summary>
        /// Read from configuration in the field initializer, which runs during construction. Each
        /// new command object therefore re-reads the key, falling back to true.
        /// </summary>
        private bool LIGADO_VISIVEL_VALIDO_PECA  = CfgLeitura.LerBoolCfg("peca_conn_ligado_visivel_valido", true);
        private readonly List<string> _connDiagLinhas = new List<string>();
        private double REAPROX_ALEM_MM_PECA      = 50;
        private int REAPROX_JANELA_PECA          = 400;
        private int REAPROX_PASSADAS_PECA        = 2;
        private readonly List<string> _sondaLinhasPeca = new List<string>();

        /// <summary>
        /// PossibilidadeTagPeca does not override Equals or GetHashCode, so this dictionary is
        /// keyed by object reference. Two possibilities with identical fields are still separate
        /// keys.
        /// </summary>
        private readonly Dictionary<PossibilidadeTagPeca, int[]> _sondaNotaPeca =
            new Dictionary<PossibilidadeTagPeca, int[]>();
        private readonly Dictionary<long, FamilySymbol> _symPorRegraCache = new Dictionary<long, FamilySymbol>();
        /// <summary>
        /// Telemetry collector built with fixed label strings for this stage.
        /// </summary>
        private readonly TelemetriaSaidaReal _telSaidaPeca =
            new TelemetriaSaidaReal("05.3 pecas", "SAIDA-PECA", "peca");
        private bool SAIDA_REAL_MODO_CABECA_PECA = true;
        private bool OBST_CABECA_REAL_PECA       = true;
        private bool OBST_LEADER_ALHEIO_PECA     = true;
        private bool OBST_COTAS_PECA             = true;
        private readonly List<FormaExistente> _retratoAnnotPeca = new List<FormaExistente>();
        // ---------------- PONTA POR CONECTOR ----------------
        private bool PONTA_POR_CONECTOR_PECA     = true;
        private double PONTA_CONN_AFAST_MM_PECA  = 1.5;
        private double PONTA_CONN_FAIXA_MM_PECA  = 2;
        private int PONTA_CONN_TETO_PECA         = 12;
        private bool PONTA_NO_VIZINHO_PECA       = true;
        private int PONTA_CONN_RESERVA_PECA      = 32;

        /// <summary>
        /// Sets of visible element ids. The per-category dictionary holds one set for each category
        /// key.
        /// </summary>
        private readonly HashSet<long> _idsFisicosVisiveis = new HashSet<long>();
        private readonly HashSet<long> _idsFlexVisiveis    = new HashSet<long>();
        private readonly Dictionary<long, HashSet<long>> _idsVisiveisPorCatD050 = new Dictionary<long, HashSet<long>>();
        /// <summary>
        /// AlvoEntry uses reference equality, so this set records specific entry objects, not
        /// elements. Two entries for the same element id count separately.
        /// </summary>
        private readonly HashSet<AlvoEntry> _d050CruzouAssimMesmo = new HashSet<AlvoEntry>();
        /// <summary>
        /// Readonly and loaded from configuration at construction, so unlike most switches here it
        /// cannot be reassigned afterwards.
        /// </summary>
        private readonly bool PONTA_REGRA_DURA_PECA = CfgLeitura.LerBoolCfg("peca_ponta_regra_dura", true);
        private bool OBST_TAG_VETO_PECA          = true;
        private readonly List<int> _classeAnnotPeca = new List<int>();
        private readonly TelemetriaVetoAnot _telObstTagPeca =
            new TelemetriaVetoAnot("05.3 pecas", "OBST-TAG-PECA", "peca_obst_tag_veto", "peca");
        private readonly List<PosicaoCandidataPeca> _posVetadasAnotPeca = new List<PosicaoCandidataPeca>();
        private bool OBST_TAG_VETO_LEADER_PECA   = true;
        private bool RAMIFICA_DENTRO_PRIMEIRO_PECA = true;
        private readonly TelemetriaRamificaDentro _telRamificaPeca =
            new TelemetriaRamificaDentro("05.3 pecas", "RAMIFICA-PECA", "peca_ramifica_dentro_primeiro", "peca");
        private readonly MedicaoTagNaVista.TelemetriaMedicao _telMedirPeca = new MedicaoTagNaVista.TelemetriaMedicao();
        private bool PONTA_CONN_FILTRO_PECA      = true;
        private bool PONTA_CONN_PRIORITARIA_PECA = true;
        private readonly List<PossibilidadeTagPeca> _semTPeca = new List<PossibilidadeTagPeca>();
        private readonly TelemetriaFiltroT _telFiltroTPeca =
            new TelemetriaFiltroT("05.3 pecas", "peca_ponta_conector_filtro", "peca");
        /// <summary>
        /// Starts as an empty string, not null, so it can be appended to or compared without a null
        /// check.
        /// </summary>
        private string _tetoFaixasPeca           = "";
        // ---------------- régua de distância ----------------
        private bool REGUA_DIST_PECA             = true;
        private int REGUA_MIN_TAGS_PECA          = 5;
        private int REGUA_PASSO_PECA             = 1;
        private double REGUA_X_LIM_ABS_PECA      = 4;
        private double REGUA_X_DEGRAU_ABS_PECA   = 1;
        private readonly ReguaDistancia.TelemetriaRegua _telReguaPeca =
            new ReguaDistancia.TelemetriaRegua("05.3 pecas", "peca_regua_distancia", "peca");
        private bool NIVEL_NO_MOTOR_PECA         = true;
        /// <summary>
        /// Score ceilings and grade settings: a hard ceiling of 1000, a rescue limit of 24 and an
        /// applied level starting at 100.
        /// </summary>
        private int TETO_NOTA_DURO_PECA          = 1000;
        private int TETO_NOTA_RESGATE_MAX_PECA   = 24;
        private int _nivelAplicadoPeca           = 100;
        private double _nivelGradeMmPeca         = 1;
        private readonly List<long> _idsAlarmeNotaPeca = new List<long>();
        private bool NEGO_INCREMENTAL_PECA       = true;
        private bool NEGO_HERANCA_PECA           = true;
        private bool NEGO_SEMENTE_HERDADA_PECA   = true;
        private int NEGO_EXTENSAO_POS_LIVRE_PECA = 100;
        private int NEGO_MEMO_MAX_PECA           = 8000000;
        private bool CONECTOR_PECA_LIGADO        = true;
        private int PESO_OBST_CONECTOR_PECA      = 8;
        private double CONECTOR_PECA_ZONA_MM     = 3;
        /// <summary>
        /// Connector zones per piece, stored as obstacle rectangles keyed by a long id.
        /// </summary>
        private readonly Dictionary<long, List<ObstaculoRect>> _zonasConectorDaPeca =
            new Dictionary<long, List<ObstaculoRect>>();
        private bool VETO_PECA_SO_CONECTOR       = true;
        private bool NEGO_CONGELAR_TERMINAL_PECA = true;
        private bool NEGO_REPARO_LOCAL_PECA      = true;
        private int NEGO_REPARO_PESO_CABECA_PECA = 100;
        private int NEGO_REPARO_PESO_LEADER_CABECA_PECA = 10;
        private bool NEGO_RELAXAR_PECA           = true;
        private int NEGO_RELAX_MAX_PECA          = 5;
        private int NEGO_RELAX_RANK_CONTAGEM_PECA = 200;
        /// <summary>
        /// Integer state that starts at 100, the same starting value as _nivelAplicadoPeca.
        /// </summary>
        private int _densidadePoluicaoPeca       = 100;
        private readonly CachePontaPorTipo _d210CachePeca = new CachePontaPorTipo();
        private readonly TelemetriaPontaD210 _d210TelPeca = new TelemetriaPontaD210();
        private bool NEGO_PARALELO_PECA          = true;
        private int NEGO_K_UNICO_PECA            = 7;
        private int NEGO_THREADS_PECA            = 4;
        /// <summary>
        /// Starts at int.MinValue, a value that ordinary scores are unlikely to reach.
        /// </summary>
        private int _juizEscalaPeca              = int.MinValue;
        /// <summary>
        /// Both dictionaries are keyed by AlvoEntry reference, mapping each entry object to its
        /// list of possibilities. Presumably one holds the list before a stage and the other after
        /// it.
        /// </summary>
        private readonly Dictionary<AlvoEntry, List<PossibilidadeTagPeca>> _d466PrePeca =
            new Dictionary<AlvoEntry, List<PossibilidadeTagPeca>>();
        private readonly Dictionary<AlvoEntry, List<PossibilidadeTagPeca>> _d466FinalPeca =
            new Dictionary<AlvoEntry, List<PossibilidadeTagPeca>>();

        // ---------------- silhueta e cardápio ----------------
        private double SILHUETA_POBRE_PCT_PECA         = 10;
        /// <summary>
        /// Silhouette and menu settings, expressed in millimetres, percentages and point counts.
        /// </summary>
        private double CONECTOR_PREF_RAIO_MM_PECA      = 3;
        private bool SILHUETA_SUBCOMP_PECA             = true;   // silhueta pelos subcomponentes, não pelo bbox
        private int SILHUETA_SUBCOMP_PROF_PECA         = 4;
        private double SILHUETA_DENSIFICAR_MM_PECA     = 0.5;
        private double VETO_PONTA_TOL_MM_PECA          = 1;
        private double TOQUE_MEIO_TETO_MM_PECA         = 3;
        private bool TOQUE_MEIO_NA_RETA_PECA           = true;
        private int TOQUE_MAX_PONTOS_PECA              = 400;
        private int TOQUES_POR_POSICAO_PECA            = 8;
        private double CARDAPIO_PASSO_MM_PECA          = 1;
        private int CARDAPIO_MAX_PONTOS_PECA           = 400;
        private int CARDAPIO_PISO_PECA                 = 8;
        private int CARDAPIO_REFINO_MAX_PECA           = 4;
        private bool CARDAPIO_BORDA_PECA               = true;
        private bool LEADER_LIVRE_PECA                 = true;
        private bool LEADER_SAIDA_REAL_PECA            = true;

        /// <summary>
        /// Returns whatever UvDePt returns for the point, as an unnamed (double, double) tuple.
        /// </summary>
        private (double, double) ctn(XYZ p)
        {
            return UvDePt(p);
        }

        // ---------------- tipos internos ----------------

        private struct ObstaculoRect
        {
            /// <summary>
            /// Rectangle centre (cU, cV), half-extents along the rectangle's own axes (hU, hV), and
            /// the cached cosine and sine of its rotation.
            /// </summary>
            public double cU;
            public double cV;
            public double hU;
            public double hV;
            public double cosA;
            public double sinA;
            public long id;
            /// <summary>
            /// Left at the enum's default value when the overloads without a tipo argument are
            /// used.
            /// </summary>
            public TipoObstaculo tipo;

            /// <summary>
            /// Axis-aligned case. The centre is the midpoint and the half-extent is half the span,
            /// so uMin 0 and uMax 4 give cU 2 and hU 2, with cosA 1 and sinA 0 meaning no rotation.
            /// Min and max are not reordered, so callers must pass them in order.
            /// </summary>
            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id)
            {
                return new ObstaculoRect
                {
                    cU   = (uMin + uMax) * 0.5,
                    cV   = (vMin + vMax) * 0.5,
                    hU   = (uMax - uMin) * 0.5,
                    hV   = (vMax - vMin) * 0.5,
                    cosA = 1,
                    sinA = 0,
                    id   = id
                };
            }

            /// <summary>
            /// Rotated case. The angle is in radians, hLen is measured along the rotated u axis and
            /// hWid along the rotated v axis. Cosine and sine are computed once here so that the
            /// bound properties need no trigonometry.
            /// </summary>
            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid, double angRad, long id)
            {
                return new ObstaculoRect
                {
                    cU   = cU,
                    cV   = cV,
                    hU   = hLen,
                    hV   = hWid,
                    cosA = Math.Cos(angRad),
                    sinA = Math.Sin(angRad),
                    id   = id
                };
            }

            /// <summary>
            /// Same as the plain FromAABB, then stamps the obstacle kind onto the copy.
            /// </summary>
            public static ObstaculoRect FromAABB(double uMin, double vMin, double uMax, double vMax, long id, TipoObstaculo tipo)
            {
                ObstaculoRect r = FromAABB(uMin, vMin, uMax, vMax, id);
                r.tipo = tipo;
                return r;
            }

            /// <summary>
            /// Same as the plain FromOBB, then stamps the obstacle kind onto the copy.
            /// </summary>
            public static ObstaculoRect FromOBB(double cU, double cV, double hLen, double hWid, double angRad, long id, TipoObstaculo tipo)
            {
                ObstaculoRect r = FromOBB(cU, cV, hLen, hWid, angRad, id);
                r.tipo = tipo;
                return r;
            }

            /// <summary>
            /// These give the axis-aligned box enclosing the rotated rectangle. The U half-size is
            /// |hU·cos| + |hV·sin|, and the absolute values keep it correct in every quadrant. For
            /// example, hU 2 and hV 1 at 90° give a U half-size of 1 and a V half-size of 2; at 45°
            /// both are about 2.12.
            /// </summary>
            public double UMin => cU - Math.Abs(hU * cosA) - Math.Abs(hV * sinA);
            public double UMax => cU + Math.Abs(hU * cosA) + Math.Abs(hV * sinA);
            public double VMin => cV - Math.Abs(hU * sinA) - Math.Abs(hV * cosA);
            public double VMax => cV + Math.Abs(hU * sinA) + Math.Abs(hV * cosA);
        }

        /// <summary>
        /// A named layout option with a score, a priority and a list of (u, v) positions.
        /// </summary>
        private class OpcaoLayout
        {
            public string nome;
            public int score;
            public int prioridade;
            public List<(double u, double v)> posicoes;
        }

        /// <summary>
        /// A group of targets, its candidate layout options, the ids in the group and the option
        /// chosen as best.
        /// </summary>
        private class GrupoLayout
        {
            public List<AlvoEntry> grupo;
            public List<OpcaoLayout> opcoes;
            public HashSet<long> idsGrupo;
            public OpcaoLayout melhor;
        }

        /// <summary>
        /// Per-target record that mixes world points (XYZ) with u/v view coordinates, connector
        /// island data, tag half-sizes and touch data.
        /// </summary>
        private class AlvoEntry
        {
            private Element _el;
            private long _elId;
            public XYZ centro;
            public XYZ connPt;
            public double cx;
            public double cy;
            public XYZ PtConn;
            public double uEl;
            public double vEl;
            public double uConn;
            public double vConn;
            public List<(double, double, double, double)> connIlhasRuins;
            public List<(double, double, double, double)> connIlhasBoas;
            public List<(double u, double v)> connUvOcultos;
            public List<(double u, double v)> connUvBons;
            public string connDiag;
            public double raioU;
            public double raioV;
            public double meiaU;
            public double meiaV;
            public double uTag;
            public double vTag;
            public int conflitos;
            public XYZ PtToqueRef;
            public SilhuetaPeca SilhuetaDoRig;
            public List<ToqueD050> ToquesD050;
            /// <summary>
            /// The NaN defaults mark values that have not been assigned. Since NaN never equals
            /// anything, tests must use double.IsNaN.
            /// </summary>
            public double UToque = double.NaN;
            public double VToque = double.NaN;
            public double UCot   = double.NaN;
            public double VCot   = double.NaN;

            /// <summary>
            /// Setting the element also caches its numeric id. A null element gives 0, and so does
            /// an exception from ElementIdCompat.ValorId, so ElId 0 means either no element or an
            /// unreadable id.
            /// </summary>
            public Element el
            {
                get { return _el; }
                set
                {
                    _el = value;
                    try
                    {
                        _elId = value != null ? ElementIdCompat.ValorId(value.Id) : 0L;
                    }
                    catch
                    {
                        _elId = 0L;
                    }
                }
            }

            /// <summary>
            /// Read-only; it changes only through the el setter, so it always matches the element
            /// last assigned.
            /// </summary>
            public long ElId => _elId;
        }

        /// <summary>
        /// Uniform grid over u/v that indexes items by integer index. An item is inserted into
        /// every cell its box covers, or into Grandes if the box is too large. A query returns
        /// candidate indices without duplicates, using a stamp array instead of a set.
        /// </summary>
        private sealed class GradeEspacialPeca
        {
            private readonly double _lado;
            private int[] _carimbo;
            private int _marca;
            private ThreadLocal<CarimboDaThread> _tl;
            public volatile bool PorThread;
            private readonly Dictionary<long, List<int>> _cel = new Dictionary<long, List<int>>();
            public readonly List<int> Grandes = new List<int>();

            public GradeEspacialPeca(double ladoFt, int nItens)
            {
                // The cell side falls back to 1.0 when it is not greater than LEADER_SEG_MIN_FT,
                // which also covers zero and negative input. The stamp array has at least one
                // slot, and item indices must stay below nItens.
                _lado = ladoFt > LEADER_SEG_MIN_FT ? ladoFt : 1.0;
                _carimbo = new int[nItens > 0 ? nItens : 1];
            }

            private int Idx(double v)
            {
                // Floor, not truncation, so negative coordinates map to the correct cell: -0.5
                // with side 1 gives cell -1, not 0.
                return (int)Math.Floor(v / _lado);
            }

            private static long Chave(int cx, int cy)
            {
                // Packs cx into the high 32 bits and cy into the low 32 bits. Casting cy to uint
                // stops a negative cy from sign-extending across the high half: cx 1 and cy -1
                // give 0x1_FFFFFFFF.
                return ((long)cx << 32) ^ (uint)cy;
            }

            public void Lancar(int i, double uMin, double vMin, double uMax, double vMax)
            {
                int iu0 = Idx(uMin);
                int iu1 = Idx(uMax);
                int iv0 = Idx(vMin);
                int iv1 = Idx(vMax);
                // The count is computed in long so that wide boxes cannot overflow int. A 2×3 box
                // goes into 6 cells, while a 9×8 box (72 cells), or reversed bounds that give zero
                // or fewer cells, go into Grandes.
                long celulas = (iu1 - iu0 + 1L) * (iv1 - iv0 + 1L);
                if (celulas > 64L || celulas <= 0L)
                {
                    Grandes.Add(i);
                    return;
                }
                for (int cx = iu0; cx <= iu1; cx++)
                {
                    for (int cy = iv0; cy <= iv1; cy++)
                    {
                        long chave = Chave(cx, cy);
                        if (!_cel.TryGetValue(chave, out List<int> lista))
                        {
                            lista = new List<int>(4);
                            _cel[chave] = lista;
                        }
                        lista.Add(i);
                    }
                }
            }

            /// <summary>
            /// Lazily creates, once, a ThreadLocal stamp array of the same length for each thread,
            /// then switches queries to it. Lancar writes a plain Dictionary, so all insertions
            /// must finish before queries run concurrently.
            /// </summary>
            public void PrepararPorThread()
            {
                if (_tl == null)
                {
                    int n = _carimbo.Length;
                    _tl = new ThreadLocal<CarimboDaThread>(() => new CarimboDaThread { C = new int[n] });
                }
                PorThread = true;
            }

            /// <summary>
            /// Clears the output and advances the current mark. It then visits every cell
            /// overlapping the query box and the Grandes list, adding an item only when its stamp
            /// differs from the mark. An item stored in several cells is therefore returned once.
            /// Results are cell-level candidates in no particular order, not exact overlap tests.
            /// </summary>
            public void Consultar(double uMin, double vMin, double uMax, double vMax, List<int> saida)
            {
                saida.Clear();
                int[] carimbo;
                int marca;
                ThreadLocal<CarimboDaThread> tl = PorThread ? _tl : null;
                if (tl != null)
                {
                    CarimboDaThread local = tl.Value;
                    local.M++;
                    // In default unchecked arithmetic the counter wraps from int.MaxValue to
                    // int.MinValue and reaches 0 only after passing through every negative value.
                    // At that point the array is cleared and the mark restarts at 1, because 0 is
                    // the default stamp and would match every slot.
                    if (local.M == 0)
                    {
                        Array.Clear(local.C, 0, local.C.Length);
                        local.M = 1;
                    }
                    carimbo = local.C;
                    marca = local.M;
                }
                else
                {
                    // The same wrap handling as above, applied to the shared stamp array used when
                    // per-thread stamps are off.
                    _marca++;
                    if (_marca == 0)
                    {
                        Array.Clear(_carimbo, 0, _carimbo.Length);
                        _marca = 1;
                    }
                    carimbo = _carimbo;
                    marca = _marca;
                }

                int iu0 = Idx(uMin);
                int iu1 = Idx(uMax);
                int iv0 = Idx(vMin);
                int iv1 = Idx(vMax);
                for (int cx = iu0; cx <= iu1; cx++)
                {
                    for (int cy = iv0; cy <= iv1; cy++)
                    {
                        if (!_cel.TryGetValue(Chave(cx, cy), out List<int> lista)) continue;
                        for (int k = 0; k < lista.Count; k++)
                        {
                            int item = lista[k];
                            if (carimbo[item] != marca)
                            {
                                carimbo[item] = marca;
                                saida.Add(item);
                            }
                        }
                    }
                }
                for (int k = 0; k < Grandes.Count; k++)
                {
                    int item = Grandes[k];
                    if (carimbo[item] != marca)
                    {
                        carimbo[item] = marca;
                        saida.Add(item);
                    }
                }
            }

            /// <summary>
            /// A thread's own stamp array C and its current mark M, used so that concurrent queries
            /// do not share stamps.
            /// </summary>
            private sealed class CarimboDaThread
            {
                public int[] C;
                public int M;
            }
        }

        /// <summary>
        /// One candidate position in u/v with its score and distance. notaFunil starts at
        /// int.MinValue.
        /// </summary>
        private sealed class PosicaoCandidataPeca
        {
            public double u;
            public double v;
            public string rot;
            public int nota;
            public double distMm;
            public bool direta;
            public int ilha;
            public int notaFunil = int.MinValue;
        }

        /// <summary>
        /// One tag possibility, with start and end coordinates, routing, scores, density and an
        /// envelope given by its min/max u and v bounds.
        /// </summary>
        private sealed class PossibilidadeTagPeca
        {
            public double u;
            public double v;
            public double uFim;
            public double vFim;
            public RoteamentoTag rot;
            public int nota;
            public double leaderMm;
            public double distMm;
            public string rotulo;
            public int ilha;
            public int penalConn;
            public int notaRegua;
            public double densidade;
            public int idNego;
            public double envUMin;
            public double envUMax;
            public double envVMin;
            public double envVMax;
        }

        /// <summary>
        /// Links a target entry to its list of possibilities, an index, an id and ordering fields.
        /// iaPartida starts at -1.
        /// </summary>
        private sealed class EscolhaPecaNego
        {
            public AlvoEntry entry;
            public List<PossibilidadeTagPeca> leque;
            public int idx;
            public long id;
            public int iaOrdem;
            public int iaPartida = -1;
        }

        /// <summary>
        /// Silhouette data: a flag, sample points, a seed point, bin size and origin, four boundary
        /// arrays and a second point list.
        /// </summary>
        private sealed class SilhuetaPeca
        {
            public bool Ok;
            public List<(double u, double v, XYZ p)> Pontos;
            public double USemente;
            public double VSemente;
            public XYZ PSemente;
            public double BinTam;
            public double UMin;
            public double VMin;
            public double[] FxUMin;
            public double[] FxUMax;
            public double[] FxVMin;
            public double[] FxVMax;
            public List<(double u, double v, XYZ p)> Cardapio;
        }

        /// <summary>
        /// Per-connector classification: origin and u/v position, system, connection flags,
        /// neighbour and virtual-neighbour ids with distances, and a verdict.
        /// </summary>
        internal sealed class ConectorClassificado
        {
            public int idx;
            public XYZ origem;
            public double u;
            public double v;
            public string sistema;
            public bool conectadoApi;
            public bool vizinhoVisivel;
            public long vizinhoId;
            public double vizinhoDistMm;
            public bool virtualVisivel;
            public long virtualId;
            public double virtualDistMm;
            public double distOutrosMm;
            public VereditoConn veredito;
            public bool vizinhoOculto;
            public bool ligadoVisivel;
        }

        internal sealed class IlhaPeca
        {
            public int n;
            public double uMin;
            public double uMax;
            public double vMin;
            public double vMax;
            public double uC;
            public double vC;
            public double connDistMm;
            public bool bom;
            /// <summary>
            /// Starts at -1, which lies outside any valid list index.
            /// </summary>
            public int connMaisProx = -1;
        }

        internal sealed class ConnVizIn
        {
            public double uConn;
            public double vConn;
            public double uJ;
            public double vJ;
            public double[] vizU;
            public double[] vizV;
            public double meiaLarg;
            public int nivel;
            public int connIdx;
            public long vizId;
            public byte via;
            public XYZ J;
        }

        internal sealed class ToqueD050
        {
            public double u;
            public double v;
            public XYZ p;
            public int nivel;
            public int connIdx;
            public long vizId;
            public byte via;
            public bool ehT;
        }

        internal sealed class SaidaConnD050
        {
            public bool temT;
            public bool semDesenho;
            public bool costura;
            public double uT;
            public double vT;
            public double afastFt;
            public int anel;
            public int faixa;
        }

        private sealed class VizinhoD050
        {
            public Element el;
            public byte via;
            public XYZ origemViz;
            public double raioConnViz;
            /// <summary>
            /// The id defaults to -1 rather than 0.
            /// </summary>
            public long id = -1L;
        }

        internal sealed partial class TelemetriaFiltroT
        {
            /// <summary>
            /// Identity strings are readonly and set only by the constructor. The counters below
            /// are reset by Zerar.
            /// </summary>
            public readonly string Motor;
            public readonly string ChaveCfg;
            public readonly string Unidade;
            public bool Ligado;
            public bool Prioritaria;
            public long Testadas;
            public long Tiradas;
            public long Mantidas;
            public long SomaLeque;
            public int Alvos;
            public int AlvosComT;
            public int AlvosSemT;
            public int VoltaAtras;
            public int LequeVazio;
            public int LequePequeno;
            public readonly List<long> IdsVoltaAtras = new List<long>();

            public TelemetriaFiltroT(string motor, string chaveCfg, string unidade)
            {
                Motor = motor;
                ChaveCfg = chaveCfg;
                Unidade = unidade;
            }

            /// <summary>
            /// Resets every counter and the id list but leaves the identity strings and the Ligado
            /// and Prioritaria flags unchanged.
            /// </summary>
            public void Zerar()
            {
                Testadas = Tiradas = Mantidas = SomaLeque = 0L;
                Alvos = AlvosComT = AlvosSemT = VoltaAtras = LequeVazio = LequePequeno = 0;
                IdsVoltaAtras.Clear();
            }

            /// <summary>
            /// Joins at most the first 12 ids with commas and appends ",..." when there are more,
            /// so 14 ids print 12 followed by ",...". An empty list yields "nenhum".
            /// </summary>
            private string Ids()
            {
                if (IdsVoltaAtras.Count == 0)
                    return "nenhum";
                var sb = new StringBuilder();
                for (int i = 0; i < IdsVoltaAtras.Count && i < 12; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(IdsVoltaAtras[i]);
                }
                if (IdsVoltaAtras.Count > 12)
                    sb.Append(",...");
                return sb.ToString();
            }
        }
    }
}
