using System.Collections.Generic;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    /// <summary>O que a busca achou, os termos que não casaram nada e os termos a destacar.</summary>
    public class ResultadoBusca
    {
        public List<ItemBusca> Achados = new List<ItemBusca>();
        public List<string> Ausentes = new List<string>();
        public bool Parcial;
        public List<string> Termos = new List<string>();

        /// <summary>Nada achado e nenhum termo a apontar: a busca não tem o que mostrar.</summary>
        public bool Vazia { get { return Achados.Count == 0 && Ausentes.Count == 0; } }
    }
}
