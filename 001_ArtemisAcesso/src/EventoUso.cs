using System.Net.Http;
using System.Text.Json;

namespace Artemis.Acesso
{
    /// <summary>Evento de uso enfileirado e serializado ao endpoint.</summary>
    public class EventoUso
    {
        /// <summary>
        /// The lowercase names are the JSON field names sent to the server.
        /// </summary>
        public string id { get; set; }
        public string slug { get; set; }
        /// <summary>ISO-8601 com offset local.</summary>
        public string inicio { get; set; }
        public string fim { get; set; }
        /// <summary>
        /// Nullable, but EscopoUso always fills it.
        /// </summary>
        public int? duracao_segundos { get; set; }
    }

}
