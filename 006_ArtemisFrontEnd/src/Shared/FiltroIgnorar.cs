/*
 * Holds one filter's data; a new instance starts active, with an empty label.
 */
namespace Artemis.FrontEnd.Shared
{
    public class FiltroIgnorar
    {
        public string Fabrica;
        public string Marca;
        public bool EntrouAgora;
        public bool Ativa = true;
        public string Rotulo = "";
        /// <summary>
        /// Each instance builds its own root group, of composition type E, via
        /// RegraEnumeracao.NovoGrupo.
        /// </summary>
        public ListaMateriaisCore.CondicoesAvancadas.No Raiz = RegraEnumeracao.NovoGrupo(ListaMateriaisCore.CondicoesAvancadas.TipoComposicao.E);
    }
}
