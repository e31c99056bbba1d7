/*
 * Holds the settings for creating a new view and can hand out a separate copy of them.
 */
namespace CriarVistas
{
    // Opções de criação de uma nova vista.
    public sealed class OpcoesVeu
    {
        public bool ToleraAvisoConversao;
        public bool NaoAtivar;
        public int AtrasoMs;
        public double RaioCanto;
        public string Motivo;

        /// <summary>
        /// Copies all five fields, so later changes to the copy's fields leave this instance
        /// unchanged.
        /// </summary>
        internal OpcoesVeu Copia()
        {
            return new OpcoesVeu
            {
                ToleraAvisoConversao = ToleraAvisoConversao,
                NaoAtivar = NaoAtivar,
                AtrasoMs = AtrasoMs,
                RaioCanto = RaioCanto,
                Motivo = Motivo
            };
        }
    }
}
