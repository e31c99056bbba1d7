/*
 * Records one flow assignment: flow, weight, source, fixture name, height and warnings. The name
 * and list start non-null, so callers can read or append without checks.
 */
using System.Collections.Generic;

namespace DimensionamentoHidraulico
{
    /// <summary>Aparelho/ponto que deu origem à vazão calculada.</summary>
    public class VazaoAtribuida
    {
        public double VazaoLs { get; set; }
        public double Peso { get; set; }
        public FonteVazao Fonte { get; set; }
        public string Aparelho { get; set; } = "";
        public double AlturaSobreNivelM { get; set; }
        public List<string> Avisos { get; set; } = new List<string>();
    }
}
