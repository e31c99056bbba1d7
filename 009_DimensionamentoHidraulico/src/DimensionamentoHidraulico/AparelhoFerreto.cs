/*
 * Plain mutable data holder: one string and two double properties, with no validation or behavior.
 */
namespace DimensionamentoHidraulico
{
    public class AparelhoFerreto
    {
        public string Nome { get; set; }
        public double Peso { get; set; }
        public double VazaoLs { get; set; }
    }
}
