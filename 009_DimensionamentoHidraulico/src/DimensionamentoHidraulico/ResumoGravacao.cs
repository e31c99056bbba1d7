using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    /// <summary>Resumo do que foi gravado nos elementos (usado na notificação final).</summary>
    public class ResumoGravacao
    {
        /// <summary>
        /// Counts of elements written, skipped and failed, summarised in the final notification.
        /// </summary>
        public int Gravados;
        public int Pulados;
        public int Falhas;
        public List<string> Avisos = new List<string>();
    }
}
