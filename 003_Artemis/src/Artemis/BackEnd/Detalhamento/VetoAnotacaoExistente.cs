/*
 * Pure static checks on their arguments that decide, by shape class, whether an existing shape
 * vetoes a tag, whether it is a frame or owned, and when to fall back.
 */
using Artemis.BackEnd.Detalhamento;

namespace Artemis.BackEnd.Detalhamento
{
    public static class VetoAnotacaoExistente
    {
        public const double MARGEM_VETO_MM = 0.5;
        public const double FATOR_MOLDURA = 3.0;

        public static bool ClasseVeta( int classe)
        {
            switch ( classe )
            {
                // Classes 0 to 6 veto; any other class number does not.
                case 0: case 1: case 2: case 3: case 4: case 5: case 6: return true;
            default: return false;
            }
        }

        public static bool ClasseTemDono( int classe) => classe == 0 || classe == 1;

        // Moldura: forma da classe 6 bem maior que a caixa da tag nas duas direções.
        public static bool EhMoldura( int classe, double largura, double altura, double meiaU, double meiaV)
            => classe == 6 && largura > FATOR_MOLDURA * meiaU
                           && altura > FATOR_MOLDURA * meiaV;

        // Verdadeiro se algum dos donos da forma está entre os próprios.
        public static bool DonoEhOProprio( long[] donos, System.Collections.Generic.HashSet<long> proprios)
        {
            if ( donos == null || proprios == null || proprios.Count == 0) return false;
            for ( int i = 0; i < donos.Length; i++ )
                if ( proprios.Contains( donos[i])) return true;
            return false;
        }

        /// <summary>
        /// True only when nothing was approved and something was vetoed, e.g. 0 approved and 3
        /// vetoed gives true, while 0 and 0 gives false.
        /// </summary>
        public static bool PrecisaVoltarAsDeHoje( int aprovadas, int vetadas)
            => aprovadas == 0 && vetadas > 0;
    }
}
