namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>Constantes de ajuste do motor de cotas (mm de papel, cm de modelo, graus e pesos do vetor de custo).</summary>
    public class ParametrosCotas
    {
        public double ALTURA_TAG_MM = 2.5, FATOR_CHAR_TAG = 0.8, CAIXA_TAG_FOLGA_MM = 0.5;
        public double TOL_ANG_GRAUS = 2.0;
        public double DIAM_TUBO_PADRAO_MM = 50.0;
        public double GAP_CHAMADA_MM = 1.0, OFFSET_TEXTO_MM = 0.8, EXT_LINHA_MM = 1.5, EXT_CHAMADA_MM = 1.5;
        public bool INCLUIR_REPETIDAS = false;
        public double FOLGA_VISIVEL_MM = 4.0, FOLGA_OBST_MM = 0.5, SEP_LINHAS_MM = 7.0, FAIXA_MM = 5.0;
        public double ALVO_AFAST_CM = 50.0, ALVO_AFAST_MIN_MM = 8.0;
        public double DENS_CAP_AREA = 400.0, DENS_EPS = 1.0, DENS_K = 1.0;
        public double AFASTAMENTO_LIVRE_CM = 100.0, PESO_AFASTAMENTO_POR_M = 1.0;
        public int PESO_PROXIMIDADE = 10, PESO_CRUZA_LEADER = 5, PESO_LEADER_CABECA = 5, PESO_LEADER_TEXTO = 3;
        public int PESO_OUTRO_FISICO = 10, PESO_TUBO = 5, TETO_DURO_NOTA = 1;
        public bool CHAMADA_SOBRE_TAG_ELIMINA = true;

        /// <summary>Peso de cruzar uma peca da categoria.</summary>
        public int PesoCat(string cat) => cat == "tubos" || cat == "colunas" ? PESO_TUBO : PESO_OUTRO_FISICO;

        /// <summary>As categorias de fabrica, todas ligadas; os niveis so contam em corte.</summary>
        public OrdDict<string, CategoriaCfg> PadraoCategorias(string tipoVista)
        {
            var d = new OrdDict<string, CategoriaCfg>(System.StringComparer.Ordinal);
            foreach (var cat in new[] { "pecas", "tubos", "colunas", "acessorios", "conexoes", "niveis", "calhas" })
                d[cat] = new CategoriaCfg { Ativo = cat != "niveis" || tipoVista == "corte" };
            return d;
        }
    }
}
