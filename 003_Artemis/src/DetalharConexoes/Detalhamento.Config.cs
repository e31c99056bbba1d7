/*
 * Holds more of the connection engine's tunables as instance fields of the partial Detalhamento
 * class, next to those declared in Detalhamento.Campos.cs. A new instance starts from these
 * values, so settings reloaded in one run do not carry over to the next instance.
 */
namespace DetalharConexoes
{
    public partial class Detalhamento
    {
        // Ajustes do motor de conexoes com o valor de fabrica; os CarregarFlags* os releem do
        // preferencias.cfg (chaves conexao_*). Os valores seguem os gemeos de Colunas e Pecas.
        private bool CABECA_EXIST_REAL = true;
        private int CARDAPIO_MAX_PONTOS = 400;
        private double CARDAPIO_PASSO_MM = 1.0;
        private int CARDAPIO_PISO = 8;
        private int CARDAPIO_REFINO_MAX = 4;
        private bool CONECTOR_PECA_LIGADO = true;
        private double CONECTOR_PECA_ZONA_MM = 3.0;
        /// <summary>
        /// Static, unlike its neighbours: it is initialised once per process, and any value loaded
        /// into it is shared by every Detalhamento instance rather than reset to the default for a
        /// new run.
        /// </summary>
        private static double CORTE_PERCENTIL = CORTE_PERCENTIL_PADRAO;
        /// <summary>
        /// Read by InserirTagsCorpo: when on and an entry has a touch point (UToque or VToque
        /// non-zero), the leader end is set Free at that point. When off, every leader stays
        /// Attached to the fitting body even if a touch point exists, keeping only the elbow from
        /// UCot/VCot.
        /// </summary>
        private bool LEADER_LIVRE = true;
        private int LEQUE_AMPLO_MAX = LEQUE_AMPLO_PADRAO;
        private int MOTOR_MS_VISTA = 60000;
        private bool MOTOR_NOVO_CONEXAO = true;
        private bool NEGOCIACAO_LEQUE = true;
        private bool NEGO_BOTTOMUP = true;
        private int NEGO_CAMADA_INICIAL = 2;
        private int NEGO_CAMADA_PASSO = 10;
        private int NEGO_CAMADA_TRUNC_MAX = 2;
        private bool NEGO_CONGELAR_TERMINAL = true;
        private int NEGO_EXTENSAO_POS_LIVRE = 100;
        private bool NEGO_HERANCA = true;
        private bool NEGO_INCREMENTAL = true;
        private int NEGO_JANELA = 50;
        private int NEGO_MEMO_MAX = 8000000;
        private int NEGO_MS_CLUSTER = 180000;
        private int NEGO_MS_POR_TAG = 30000;
        private int NEGO_MS_TETO_ABS = 60000;
        private int NEGO_ORCAMENTO = 20000000;
        private int NEGO_ORC_PARES = 80000000;
        private bool NEGO_PARALELO = true;
        private int NEGO_PASSO_POS_LIVRE = 150;
        private bool NEGO_REPARO_LOCAL = true;
        private int NEGO_REPARO_PESO_CABECA = 100;
        private int NEGO_REPARO_PESO_LEADER_CABECA = 10;
        private bool NEGO_SEMENTE_HERDADA = true;
        private int NEGO_THREADS = 4;
        private bool OBST_GEOM_VISIVEL = true;
        private int PESO_OBST_CONECTOR_PECA = 8;
        private int PESO_OBST_FISICO = 2;
        private int PESO_OBST_HEADTAG = 12;
        private int PESO_OBST_INDIC = 12;
        private int PESO_OBST_OUTRO = 6;
        private int PESO_OBST_TEXTO = 10;
        private bool PONTA_VETO = true;
        private int RAMS_POR_POSICAO_MAX = 8;
        private double REAPROX_ALEM_MM = 50.0;
        private bool REGUA_DIST_CONEXAO = true;
        private int REGUA_MIN_TAGS_CONEXAO = 5;
        private int REGUA_PASSO_CONEXAO = 1;
        private double REGUA_X_DEGRAU_ABS_CONEXAO = 1.0;
        private double REGUA_X_LIM_ABS_CONEXAO = 4.0;
        private bool TOQUE_GEOM_REAL = true;
        private int TOQUE_GRADE_MAX_PONTOS = TOQUE_GRADE_MAX_PADRAO;
        private bool TOQUE_MEIO_NA_RETA = true;
        private double TOQUE_MEIO_TETO_MM = 3.0;
        private double TOQUE_PASSO_MM = 1.0;
        private int TOQUE_PONTOS_POR_LADO = 1;
        private double VARREDURA_PASSO_MM = 1.0;
    }
}
