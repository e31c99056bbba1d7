namespace CriarVistas
{
    /// <summary>Uma vista marcada do projeto cuja escala no Revit difere da que o item da Criação
    /// (área, ambiente ou detalhe) pede hoje.</summary>
    public sealed class DivergenciaEscala
    {
        public long VistaId;
        public string Nome;
        public string Disciplina;
        public long LevelId;
        /// <summary>O item da Criação (AreaPrincipal, SubArea ou DetalheItem) que dá a escala.</summary>
        public object Alvo;
        /// <summary>Chave do item na foto das escalas (<see cref="RegraCheckVista.FotoEscalas"/>).</summary>
        public string Chave;
        public HierarquiaVista Origem;
        public int Atual;
        public int Pretendida;
        public bool Diverge;
        public bool EhDependente;
        public bool EmPrancha;
    }
}
