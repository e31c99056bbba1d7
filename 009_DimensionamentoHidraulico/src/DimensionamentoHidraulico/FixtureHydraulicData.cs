/*
 * Holds one fixture type's design values (flow in L/s, hydraulic weight, minimum pressure in kPa)
 * plus labels; the properties are independent and nothing checks them.
 */
namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Dados hidraulicos de um aparelho/equipamento
    /// </summary>
    public class FixtureHydraulicData
    {
        public string FixtureType { get; set; }
        public string FixtureTypePT { get; set; }
        public double FlowRate { get; set; }         // L/s
        public double HydraulicWeight { get; set; }  // Peso hidraulico
        public double MinPressure { get; set; }      // kPa
        public string System { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            // Shows the Portuguese label when it is set and the type otherwise, with flow to two
            // decimals and weight to one.
            return $"{FixtureTypePT ?? FixtureType} | Q={FlowRate:F2} L/s | P={HydraulicWeight:F1} | Pmin={MinPressure} kPa | {System ?? ""}";
        }
    }
}
