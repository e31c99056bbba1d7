namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    /// <summary>Uma resposta da busca: um tutorial, uma receita ou um passo.</summary>
    public class ItemBusca
    {
        public string Tipo;             // "tutorial", "receita" ou "passo"
        public string Titulo, Sub;
        public string TutId, CapId;
        public int PassoIndice;
    }
}
