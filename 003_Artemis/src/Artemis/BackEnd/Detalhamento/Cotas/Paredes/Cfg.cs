/*
 * Holds a single compile-time boolean constant, V19A, fixed at true.
 */
namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    internal static class Cfg
    {
        public const bool V19A = true;
    }
}
