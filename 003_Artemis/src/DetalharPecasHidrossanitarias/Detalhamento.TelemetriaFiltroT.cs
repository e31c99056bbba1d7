/*
 * Formats the FILTRO-T summary line of the view's T-tip filter from the counters held in
 * TelemetriaFiltroT.
 */
using System.Globalization;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        internal sealed partial class TelemetriaFiltroT
        {
            /// <summary>Linha do log do filtro de ponta em T da vista.</summary>
            public string Resumo()
            {
                // The state is off, on and only reordering when Prioritaria is set, or on and
                // removing possibilities.
                string estado = !Ligado ? "DESLIGADO" : Prioritaria ? "LIGADO (so ordena)" : "LIGADO (tira)";
                // Mean fan size per target; 0.0 when there are no targets, avoiding a zero
                // division.
                double media = Alvos > 0 ? (double)SomaLeque / Alvos : 0.0;
                return string.Format(CultureInfo.InvariantCulture,
                    "  [FILTRO-T] {0}: {1} | {2:N0} possibilidade(s) testada(s), {3:N0} tirada(s), {4:N0} mantida(s) | {5} {6}(s): {7} com ponta em T, {8} sem | leque medio {9:0.0} | volta atras {10} ({11}) | leque vazio {12}, pequeno {13} - cfg {14}",
                    Motor, estado, Testadas, Tiradas, Mantidas, Alvos, Unidade, AlvosComT, AlvosSemT,
                    media, VoltaAtras, Ids(), LequeVazio, LequePequeno, ChaveCfg);
            }
        }
    }
}
