namespace Artemis.Shared
{
    /// <summary>Um no da PREVIA da arvore do navegador (pura: nivel de recuo, texto e tipo).</summary>
    public sealed class NoPreviaNavegador
    {
        /// <summary>
        /// Nivel is the indent depth of the node in the preview tree.
        /// </summary>
        public int Nivel;
        public string Texto;
        public string Tipo;

        /// <summary>No com filhos.</summary>
        public bool Expansivel;
    }

    /// <summary>Um EXEMPLO para a previa do navegador: pavimento, area, subarea, detalhe, disciplina e os padroes de nome.</summary>
    public sealed class ExemploPreviaNavegador
    {
        public string Pavimento;
        public string Area;
        public string Sub;
        public string Detalhe;
        public string DisciplinaNome;
        public string PadraoPlanta;
        public string PadraoDepend;
        public string PadraoCorte;
        public string PadraoElevacao;
        public string Padrao3D;
        /// <summary>
        /// EscalaSub is the scale used for subarea views in the example.
        /// </summary>
        public int EscalaSub;
    }

    /// <summary>Resultado puro da execucao automatica do navegador (o resumo e a previa da arvore vem daqui).</summary>
    public sealed class ResumoNavegador
    {
        /// <summary>"ok", "todo", "ja_feito", "sem_pavimento", "a_mao" ou "vazia".</summary>
        public string Resultado;
        public int Marcadas;
        public int Gravadas;
        public int JaCertas;
        public int OutroDono;
        public int ControladasPeloModelo;
        public int ReleituraDiverge;
        public int SemParametro;
        public int Falhas;
        public int SemArea;

        /// <summary>Parametros escolhidos ("identificacao=Marca; area=Texto3"), para a devolutiva.</summary>
        public string Parametros = "";
    }
}
