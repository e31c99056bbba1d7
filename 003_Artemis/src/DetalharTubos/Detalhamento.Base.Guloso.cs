/*
 * Two greedy placements live here. PlanejarTagMotor hands a pipe straight to the classic D-293
 * planner, using the configured step along the pipe. When no glued spot works, the D-359 fallback
 * walks the variants in order and picks the symbol for the model's side. It measures that tag and
 * tries up to three positions, each one tag height further from the pipe. The first position found
 * is returned with a forced leader and counted for the summary line.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // O guloso de sempre (05.2.19) e o recuo D-359: quando nenhuma posicao colada serve, a tag
    // se afasta do tubo do lado do modelo, degrau a degrau, e vai com leader.
    public partial class Detalhamento
    {
        // ate tres alturas de tag alem da colada
        private const int DEGRAUS_AFASTA_D359 = 3;
        /// <summary>
        /// Tentados rises once per call with variants, not once per variant; achados rises once per
        /// plan returned.
        /// </summary>
        private int _afastaD359Tentados, _afastaD359Achados;

        // o guloso percorre as variantes na ordem do modelo e desliza ao longo do tubo
        private Plano PlanejarTagMotor(Element pipe, List<SymClass>[] variantes, string[] posicoes, int sentido,
            double uMid, double vMid, XYZ mid, double duPipe, double dvPipe, double duPerp, double dvPerp,
            double lenUv, double raioTubo, double margem, HashSet<long> ignorar)
        {
            return PlanejarClassicoTuboD293(pipe, variantes, sentido, uMid, vMid, mid, duPipe, dvPipe, duPerp, dvPerp,
                lenUv, raioTubo, margem, MmP(TUBO_PASSO_ALONG_MM_F1), ignorar);
        }

        private void ZerarAfastaD359Tubo() { _afastaD359Tentados = _afastaD359Achados = 0; }

        private string ResumoAfastaD359Tubo()
        {
            return "  [TUBO-AFASTA] (D-359) " + _afastaD359Tentados + " tubo(s) sem vaga colada tentaram afastar do lado do modelo, "
                   + _afastaD359Achados + " acharam vaga com leader";
        }

        private Plano AfastarNoLadoDoModeloD359Tubo(Element pipe, List<SymClass>[] variantes, int sentido,
            double uMid, double vMid, XYZ mid, double duPipe, double dvPipe, double duPerp, double dvPerp,
            double lenUv, double raioTubo, double margem, HashSet<long> ignorar, double fit)
        {
            if (variantes == null) return null;
            // The call counts as tried before any variant is checked, even if none yields a plan.
            _afastaD359Tentados++;
            double passo = MmP(TUBO_PASSO_ALONG_MM_F1);
            foreach (List<SymClass> variante in variantes)
            {
                if (variante == null || variante.Count == 0) continue;
                int sinalModelo = SinalDoModeloClassicoTubo(PosicaoDaVarianteClassicoTubo(variante));
                // A middle model (sign 0) is moved to the +1 side, because stepping away needs a
                // direction.
                int sinal = sinalModelo == 0 ? 1 : sinalModelo;
                SymClass symSel = SelecionarSymbol(variante, sentido, sinal);
                if (!TemSimboloTubo(symSel)) continue;
                var dim = MedidaDaTagTubo(symSel, pipe);
                // Variants with no measurement, or whose width doesn't fit the pipe length under
                // the fit factor, are skipped.
                if (!dim.HasValue || NaoCabeNoTubo(dim.Value.w, lenUv, fit)) continue;
                double w = dim.Value.w, h = dim.Value.h;
                // off0 is the glued offset on the chosen side; the extra steps are added on top of
                // it.
                double off0 = OffsetDoMeioOuLadoClassicoTubo(OffsetFtTubo(symSel), sinalModelo, sinal, raioTubo, h, dim.Value.pitchFt, margem);
                // For k = 1..3, the offset is off0 + sinal·k·h; with off0 = 0.5, h = 0.1 and sinal
                // = −1, this gives 0.4, 0.3 and 0.2 ft.
                for (int k = 1; k <= DEGRAUS_AFASTA_D359; k++)
                {
                    Plano p = TentarBuscaUmLado(pipe, symSel.Sym, w, h, dim.Value.rotMm, dim.Value.pitchFt, uMid, vMid, mid,
                        duPipe, dvPipe, duPerp, dvPerp, sinal, lenUv, raioTubo, margem, passo, ignorar, off0 + sinal * k * h);
                    if (p == null) continue;
                    // The tag no longer touches the pipe, so a leader is required.
                    p.ForcarLeader = true;
                    MarcarOffsetNoPlanoTubo(p, symSel);
                    // The first hit wins, so earlier variants and smaller steps take priority.
                    _afastaD359Achados++;
                    return p;
                }
            }
            // Null means no variant found a free spot at any of the three steps.
            return null;
        }
    }
}
