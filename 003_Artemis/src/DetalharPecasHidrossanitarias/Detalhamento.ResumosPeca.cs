/*
 * Builds the single-line log texts for piece tags: the per-connector PONTA-CONN line, and the
 * MENU-PECA and CARDAPIO-PECA summaries from the running counters, with invariant culture in the
 * String.Format calls. A few expression-bodied helpers pass straight through to the clash checks
 * and head score that the negotiation between tags relies on.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        // Linha do log [PONTA-CONN] de um conector (D050): dono, sistema, vizinho, via, distancia e veredito.
        private string LinhaPontaConn(long nid, int ci, int connCount, string owner, string pType, string sLin,
            string via, double alvoFt, bool jForaCaixa, SaidaConnD050 s, AlvoEntry alvo, string vered)
        {
            // A negative alvoFt prints as "-". Otherwise it prints with one decimal place, with
            // the J-outside-the-box note appended when jForaCaixa is set. No connection data is
            // passed on.
            return LinhaPontaConnComT(nid, ci, connCount, owner, pType, sLin, via,
                alvoFt < 0 ? "-" : alvoFt.ToString("F1") + (jForaCaixa ? " (J fora da caixa)" : ""), vered, null, s, alvo);
        }

        private string LinhaPontaConnComT(long nid, int ci, int connCount, string owner, string pType, string sLin,
            string via, string alvoFt, string vered, ConnVizIn cData, SaidaConnD050 s, AlvoEntry alvo)
        {
            // A null s reads "sem T". With temT set, the T point, offset, ring and band print to
            // two decimals, with "costura" appended when set. Otherwise it is "sem T", plus "(sem
            // desenho)" when semDesenho is set.
            string t = s == null ? "sem T" : s.temT
                ? string.Format(CultureInfo.InvariantCulture, "T em ({0:0.00},{1:0.00}) afast {2:0.00} ft anel {3} faixa {4}{5}",
                    s.uT, s.vT, s.afastFt, s.anel, s.faixa, s.costura ? " costura" : "")
                : "sem T" + (s.semDesenho ? " (sem desenho)" : "");
            // ci is zero-based, so the third of four connectors prints as conn 3/4.
            return string.Format(CultureInfo.InvariantCulture,
                "  [PONTA-CONN] vista={0} peca={1} conn {2}/{3} dono={4} sistema={5} vizinho={6} via={7} dist={8} veredito={9} | {10}",
                VistaIdLogPeca(), nid, ci + 1, connCount, owner, pType, sLin, via, alvoFt, vered, t);
        }

        private string ResumoMenuPeca()
        {
            // Both averages guard a zero divisor with 0.0. Distinct points are averaged over
            // pieces with a menu, and the fraction over heads. For example, 4 pieces with 10
            // distinct points give 2.5.
            return string.Format(CultureInfo.InvariantCulture,
                "  [MENU-PECA] {0} peca(s) com menu | media {1:0.0} ponto(s) distinto(s)/peca (maior {2}) | {3} cabeca(s), {4} com um so ponto | {5} ponto(s) | fracao media {6:0.00}",
                _menuPecaComMenu, _menuPecaComMenu > 0 ? (double)_menuPecaDistintosTotal / _menuPecaComMenu : 0.0,
                _menuPecaDistintosMax, _menuPecaCabecas, _menuPecaCabecasComUm, _menuPecaPontosTotal,
                _menuPecaCabecas > 0 ? _menuPecaFracaoSoma / _menuPecaCabecas : 0.0);
        }

        private string ResumoCardapioPeca()
        {
            // The count of measured pieces is the divisor for both the points per piece and the
            // mean final step; zero pieces print 0.0 for both.
            int n = _cardapioPecaMedidas;
            // The last field is the pieces with a real XYZ out of those with and without one.
            return string.Format(CultureInfo.InvariantCulture,
                "  [CARDAPIO-PECA] {0} peca(s) | media {1:0.0} ponto(s)/peca = {2} da borda + {3} do interior | grade: {4} celula(s), {5} fora, {6} clone(s), {7} engrossada(s) | {8} refinado(s) (passo final medio {9:0.00} mm), {10} abaixo do piso, {11} so com a semente, {12} erro(s) | XYZ real {13} de {14}",
                n, n > 0 ? (double)_cardapioPecaPontosTotal / n : 0.0, _cardapioPecaBordaTotal, _cardapioPecaGradeTotal,
                _cardapioPecaCelulas, _cardapioPecaFora, _cardapioPecaClones, _cardapioPecaEngrossados, _cardapioPecaRefinados,
                n > 0 ? _cardapioPecaPassoFinalSoma / n : 0.0, _cardapioPecaAbaixoDoPiso, _cardapioPecaSoSemente, _cardapioPecaErros,
                _cardapioPecaComXyz, _cardapioPecaComXyz + _cardapioPecaSemXyz);
        }

        // Marca, no componente, as pecas com ordem da IA aplicada (iaOrdem 2); null se nenhuma.
        private static bool[] IAPosSemMonoPeca(List<EscolhaPecaNego> cols, List<int> comp)
        {
            // The array is allocated only on the first piece with iaOrdem 2, so null means none.
            // Its indices follow positions in comp, not in cols: comp [5, 9] with only cols[9]
            // marked gives [false, true].
            bool[] sem = null;
            for (int t = 0; t < comp.Count; t++)
                if (cols[comp[t]].iaOrdem == 2) { if (sem == null) sem = new bool[comp.Count]; sem[t] = true; }
            return sem;
        }
        // Nota da cabeca na posicao (a de ScorePosCabecaComHoje); notaHoje e a nota plana, a do funil.
        private int NotaDaCabecaPecaComHoje(double u, double v, double mu, double mv,
            List<(double u, double v, AlvoEntry dono)> tagsPos, HashSet<long> ign, out int notaHoje)
            => ScorePosCabecaComHoje(u, v, mu, mv, tagsPos, ign, out notaHoje);
        // Par do cluster livre quando as duas possibilidades nao chocam (D-088).
        private bool resolverParAcoplado(PossibilidadeTagPeca a, PossibilidadeTagPeca b, AlvoEntry ea, AlvoEntry eb)
            => !NegoChoquePeca(a, ea, b, eb);

        // A semente herdada so entra se a possibilidade da tag clu nao choca com as tags fixas.
        private bool SementeRespeitaFixoPeca(int clu, int valv, List<int> comp, List<EscolhaPecaNego> cols,
            List<PossibilidadeTagPeca>[] possByI, AlvoEntry[] entriesC)
            => !ChocaComFixoNegoPeca(possByI[clu][valv], entriesC[clu]);
    }
}
