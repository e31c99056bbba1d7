namespace Artemis.Acesso
{
    /// <summary>
    /// Trecho de uso medido, na fila local (uso_fila.json) até ser aceito por /api/uso. Os nomes
    /// em minúsculas são os do JSON; os campos *_local ficam só no disco.
    /// </summary>
    public class RegistroUso
    {
        public string id { get; set; }
        public string slug { get; set; }
        public string inicio { get; set; }
        public string fim { get; set; }
        public int duracao_segundos { get; set; }
        public string device_id { get; set; }
        public int cobrado_local { get; set; }
        public int gratis_local { get; set; }
        /// <summary>Dia de Brasília (yyyy-MM-dd) em que o trecho começou.</summary>
        public string dia_local { get; set; }
        /// <summary>E-mail do usuário, em minúsculas.</summary>
        public string usuario_local { get; set; }
    }
}
