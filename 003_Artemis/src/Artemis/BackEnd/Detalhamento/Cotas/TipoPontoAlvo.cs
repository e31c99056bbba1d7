/*
 * Enumerates five target point kinds; Tubo is the zero, default value.
 */
namespace Artemis.BackEnd.Detalhamento.Cotas
{
    public enum TipoPontoAlvo
    {
        Tubo,
        Nivel,
        LinhaDwg,
        ParedeFace,
        Peca,
    }
}
