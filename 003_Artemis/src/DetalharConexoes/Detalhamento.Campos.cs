using System;
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharConexoes
{
    public partial class Detalhamento
    {
        // Categorias do comando: a conexao (elemento) e a tag de conexao.
        private const BuiltInCategory CAT_ELEMENTO = BuiltInCategory.OST_PipeFitting;
        private const BuiltInCategory CAT_TAG = BuiltInCategory.OST_PipeFittingTags;
        private const double FT_PARA_MM = 304.8;

        // Etapas do mapeamento de obstaculos; todas ligadas, como no motor de colunas.
        private static readonly bool ET_OBS_TUBOS = true;
        private static readonly bool ET_OBS_PECAS_CONEXOES = true;
        private static readonly bool ET_OBS_HIDRO = true;
        private static readonly bool ET_OBS_TAGS = true;
        private static readonly bool ET_OBS_ANOTACOES = true;
        private static readonly bool ET_OBS_COTAS = true;
        private static readonly bool ET_OBS_MARCADORES = true;

        // Numeracao pelas regras de enumeracao (RegrasEnumeracao) da tela de conexoes.
        private static readonly bool REGRAS_ENUMERACAO_CONEXAO = true;

        // Ajustes lidos do preferencias.cfg (chaves conexao_*) pelos CarregarFlags*; o valor aqui
        // e o de fabrica, o mesmo dos gemeos de pecas/colunas/tubos onde existem.
        private bool VETO_TAG_SOBRE_CONEXAO = true;
        private bool MEDIR_FAMILIA_TAG = true;
        private int LEQUE_TOP_LOG = 5;
        private int LOG_ESCOLHA_ATE = 20;
        private bool CARDAPIO_POR_PECA = true;
        private int CARDAPIO_PONTOS = 8;
        private bool CARDAPIO_FRONTEIRA = true;
        private bool CABECA_EXIST_SEM_LEADER = true;
        private int NEGO_L1_CAP = 512;
        private int NEGO_L1_MB = 96;
        private int NEGO_K_UNICO_CONEXAO = 7;
        private int NEGO_TETO_RODADAS = 10;
        private bool NEGO_RELAXAR = true;
        private int NEGO_RELAX_MAX = 5;
        private int NEGO_RELAX_RANK_CONTAGEM = 200;
        private int REAPROX_JANELA = 400;
        private int REAPROX_PASSADAS = 2;
        private double COTOVELO_SEP_MIN_MM = 2.0;
        private bool RECORTE_NO_PROPRIO_CORPO = true;
        private bool REPESCAGEM = true;
        private int REPESCA_PESO_POR_CONEXAO = 100;
        private int REPESCA_PESO_PONTA = 10;
        private int REPESCA_POS_MAX = 50;
        private bool REPESCA_ANOTACAO = true;
        private int REPESCA_PESO_ANOTACAO = 200;
        private bool MascaraLigada = MASCARA_MEDIR_PADRAO;

        // Fronteira do que entra como conexao: acessorios so de transicao, e o que
        // esta dentro de louca ou de outra conexao fica de fora.
        private bool INCLUIR_ACESSORIOS = true;
        private bool ACESSORIO_SO_TRANSICAO = true;
        private bool PULAR_INTERNO_DE_LOUCA = true;
        private bool PULAR_INTERNO_DE_CONEXAO = true;
        private string ACESSORIO_PALAVRAS = "bucha;transicao;transic;reducao;reduc;adaptador;adapt;uniao;luva;nipel;niple;flange";
        private readonly List<string> _frontAmostrasLouca = new List<string>();
        private readonly List<string> _frontAmostrasAcessorio = new List<string>();
        private readonly List<string> _frontAmostrasExcecao = new List<string>();

        // Estado da execucao.
        private bool _numerar;
        private int _densidadeTag;
        private Artemis.Shared.EstadoParametroConexao _estadoX;
        private int _mmpEscalaCache;
        private long _gradeElemId;
        private int _toquePontosUltimo;
        private List<FamilySymbol> _simbolosDaFamiliaEscolhida = new List<FamilySymbol>();
        private readonly List<(Guid guid, string nome, ForgeTypeId spec, string familia)> _sharedParaVincular
            = new List<(Guid, string, ForgeTypeId, string)>();
        // Familias de tag ja lidas no lote (chave: lote|documento|familia|versao).
        private static readonly Dictionary<string, FamiliaTagLidaConexao> _familiasTagDoLote
            = new Dictionary<string, FamiliaTagLidaConexao>();
        private readonly Dictionary<string, (double, double, double, double)?> _cacheBbFamilia
            = new Dictionary<string, (double, double, double, double)?>();
        private readonly HashSet<(long, long, long, long, bool)> _dedupRot = new HashSet<(long, long, long, long, bool)>();
        private readonly Dictionary<long, SilhuetaAlvo> _silhCache = new Dictionary<long, SilhuetaAlvo>();
        private readonly Dictionary<MascaraUv, int[]> _s0Integral = new Dictionary<MascaraUv, int[]>();
        private readonly Dictionary<long, List<PossibilidadeTag>> _lequePreCorteD466 = new Dictionary<long, List<PossibilidadeTag>>();
        private readonly Dictionary<long, List<long>> _zonasConectorPorElemento = new Dictionary<long, List<long>>();
        private readonly List<string> _sondaLinhas = new List<string>();
        private readonly ReguaDistancia.TelemetriaRegua _telReguaConexao =
            new ReguaDistancia.TelemetriaRegua("05.4 conexoes", "conexao_regua_distancia", "conexao");
        private readonly CachePontaPorTipo _d210Cache = new CachePontaPorTipo();
        private readonly TelemetriaPontaD210 _d210Tel = new TelemetriaPontaD210();

        // Ponta da linha de chamada: amostra das distancias ao desenho, por tag, e a linha crua
        // das chaves lidas.
        private readonly List<double> _pontaDistAmostra = new List<double>();
        private readonly List<(long id, double d)> _pontaTag = new List<(long id, double d)>();
        private string _pontaCfgCru = "";

        // Cabecas de tags existentes: ids medidos, caixas reais, caixas sem leader (D-101), lados
        // limpos aprendidos por tipo (D-097), seta por tipo de tag e as linhas de depuracao.
        private readonly HashSet<long> _cabExistIds = new HashSet<long>();
        private readonly Dictionary<long, ObstaculoRect> _cabecasExistReais = new Dictionary<long, ObstaculoRect>();
        private readonly Dictionary<long, ObstaculoRect> _cabecaSemLeaderD101 = new Dictionary<long, ObstaculoRect>();
        private readonly Dictionary<long, List<double>[]> _ladosLimposPorTipo = new Dictionary<long, List<double>[]>();
        private readonly Dictionary<long, KeyValuePair<int, double>> _setaPorTipoDeTag = new Dictionary<long, KeyValuePair<int, double>>();
        private readonly List<string> _debugBbExist = new List<string>();
        // Altura do texto por tipo de cota (o mapeamento das cotas le uma vez por tipo).
        private readonly Dictionary<long, double> _cacheTextSizeCotaPorTipo = new Dictionary<long, double>();
        // Documentos em que a ponta de seta da tag falhou no lote.
        private static readonly object _setaLock = new object();
        private static readonly Dictionary<string, string> _setaFalhouNoLote = new Dictionary<string, string>();
    }
}
