/*
 * Groups a fitting's silhouette points into islands by proximity and checks which connector each
 * island lies nearest, so that an endpoint drawn near a bad region can be penalized.
 * AvaliarConectoresDaPeca runs once per target entry. It clears the entry's connector fields,
 * classifies the connectors and builds islands with IlhasDaSilhuetaPeca. It then stores on the
 * entry either hidden and good connector UV points or bad and good island boxes. PenalConectorPeca
 * and PenalIlhaPeca later read those fields to score an endpoint. Shared counters fill up during a
 * view, are reported by ResumoConnDiagPeca and are zeroed by ResetClassificadorConectorPeca.
 */
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using CultureInfo = System.Globalization.CultureInfo;
using Line = Autodesk.Revit.DB.Line;
using XYZ = Autodesk.Revit.DB.XYZ;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Agrupa os pontos da silhueta da peça em ilhas: dois pontos a no
        /// máximo limFt (pés) um do outro ficam na mesma ilha. Devolve as
        /// ilhas ordenadas da maior (mais pontos) para a menor.
        /// </summary>
        private List<IlhaPeca> IlhasDaSilhuetaPeca(SilhuetaPeca sil, double limFt)
        {
            // A null, not-Ok or empty silhouette gives an empty list, and so does a limit that is
            // not positive. Writing the test as !(limFt > 0d) also rejects NaN.
            List<IlhaPeca> ilhas = new List<IlhaPeca>(4);
            if (sil == null || !sil.Ok || sil.Pontos == null || sil.Pontos.Count == 0)
                return ilhas;
            if (!(limFt > 0d))
                return ilhas;

            int total = sil.Pontos.Count;
            // Union-find parent array: each point starts as its own root, and points within limFt
            // of each other are merged into one set.
            int[] pai = new int[total];
            for (int i = 0; i < total; i++)
                pai[i] = i;

            // Find with path halving: each step points a node at its grandparent, which keeps
            // later lookups short.
            Func<int, int> raiz = x =>
            {
                while (pai[x] != x)
                {
                    pai[x] = pai[pai[x]];
                    x = pai[x];
                }
                return x;
            };

            // grade de células do tamanho do limite: só as 9 células vizinhas
            // podem ter pontos dentro dele
            Dictionary<long, List<int>> grade = new Dictionary<long, List<int>>(total);
            (long, long)[] celula = new (long, long)[total];
            for (int i = 0; i < total; i++)
            {
                // Cell index is floor(coordinate / limFt). For example, with limFt 0.1 the point
                // (0.25, -0.05) lands in cell (2, -1). Floor, unlike truncation, puts small
                // negative values in cell -1 rather than 0.
                celula[i] = ((long)Math.Floor(sil.Pontos[i].Item1 / limFt), (long)Math.Floor(sil.Pontos[i].Item2 / limFt));
                // Two different cells can hash to the same key. That only adds extra candidates,
                // because the exact distance test below still decides every merge.
                long chave = celula[i].Item1 * 1000003L ^ celula[i].Item2 * 31L;
                if (!grade.TryGetValue(chave, out List<int> lista))
                {
                    lista = new List<int>(4);
                    grade[chave] = lista;
                }
                lista.Add(i);
            }

            // Squared distances are compared so no square root is needed. A pair exactly limFt
            // apart is still merged, because only strictly greater distances are skipped.
            double lim2 = limFt * limFt;
            for (int i = 0; i < total; i++)
            {
                for (long du = -1L; du <= 1L; du++)
                {
                    for (long dv = -1L; dv <= 1L; dv++)
                    {
                        long chave = (celula[i].Item1 + du) * 1000003L ^ (celula[i].Item2 + dv) * 31L;
                        if (!grade.TryGetValue(chave, out List<int> lista))
                            continue;
                        for (int t = 0; t < lista.Count; t++)
                        {
                            int j = lista[t];
                            // Skipping j <= i tests each pair once and never a point against
                            // itself.
                            if (j <= i)
                                continue;
                            double difU = sil.Pontos[i].Item1 - sil.Pontos[j].Item1;
                            double difV = sil.Pontos[i].Item2 - sil.Pontos[j].Item2;
                            if (difU * difU + difV * difV > lim2)
                                continue;
                            // The two roots are joined by hanging i's root under j's. Joining
                            // already-joined roots is skipped, so a list visited twice through a
                            // key collision does no harm.
                            int ri = raiz(i);
                            int rj = raiz(j);
                            if (ri != rj)
                                pai[ri] = rj;
                        }
                    }
                }
            }

            // One island per union-find root. The bounds start at the opposite extremes so the
            // first point sets them.
            Dictionary<int, IlhaPeca> porRaiz = new Dictionary<int, IlhaPeca>();
            for (int i = 0; i < total; i++)
            {
                int r = raiz(i);
                if (!porRaiz.TryGetValue(r, out IlhaPeca ilha))
                {
                    ilha = new IlhaPeca { uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue };
                    porRaiz[r] = ilha;
                }
                double u = sil.Pontos[i].Item1;
                double v = sil.Pontos[i].Item2;
                // The count and the coordinate sums are accumulated here and turned into the
                // centroid after the loop.
                ilha.n++;
                ilha.uC += u;
                ilha.vC += v;
                if (u < ilha.uMin) ilha.uMin = u;
                if (u > ilha.uMax) ilha.uMax = u;
                if (v < ilha.vMin) ilha.vMin = v;
                if (v > ilha.vMax) ilha.vMax = v;
            }

            foreach (KeyValuePair<int, IlhaPeca> kv in porRaiz)
            {
                // Every island has n of at least 1, because it was created by a point, so this
                // division never divides by zero.
                kv.Value.uC /= kv.Value.n;
                kv.Value.vC /= kv.Value.n;
                ilhas.Add(kv.Value);
            }
            // Largest island first. List.Sort is not stable, so islands with equal counts have no
            // fixed order.
            ilhas.Sort((a, b) => b.n.CompareTo(a.n));
            return ilhas;
        }

        /// <summary>
        /// Classifica os conectores da peça, cruza com as ilhas da silhueta e,
        /// quando as ilhas apontam para conectores de validade diferente, guarda
        /// as ilhas boas e ruins para a penalização das possibilidades.
        /// </summary>
        private void AvaliarConectoresDaPeca(AlvoEntry e)
        {
            if (e == null)
                return;
            // Results of an earlier evaluation are cleared first, so an early return below leaves
            // no stale penalty data on the entry.
            e.connIlhasRuins = null;
            e.connDiag = null;
            e.connUvOcultos = null;
            e.connUvBons = null;
            // With diagnostics off the fields stay null, and PenalIlhaPeca then returns 0 for this
            // entry.
            if (!CONN_DIAG_PECA)
                return;

            FamilyInstance fi = e.el as FamilyInstance;
            if (fi == null)
                return;

            long elId = e.ElId;
            // The piece is counted as evaluated before it is known to have any connectors. Pieces
            // without connectors are counted again in _connDiagSemConector.
            _connDiagPecas++;
            List<ConectorClassificado> cls = ConectoresClassificadosDaPeca(fi, elId);
            if (cls.Count == 0)
            {
                _connDiagSemConector++;
                return;
            }

            // A connector with a hidden neighbour goes only to ocultos, even if its verdict is not
            // Invalido, because the else-if skips it. Invalid connectors without a hidden
            // neighbour go to neither list.
            List<(double, double)> ocultos = new List<(double, double)>();
            List<(double, double)> bons = new List<(double, double)>();
            foreach (ConectorClassificado cc in cls)
            {
                if (cc.vizinhoOculto)
                    ocultos.Add((cc.u, cc.v));
                else if (cc.veredito != VereditoConn.Invalido)
                    bons.Add((cc.u, cc.v));
            }
            // The UV lists are stored only when both are non-empty. PenalIlhaPeca checks these
            // lists before the island boxes.
            if (ocultos.Count > 0 && bons.Count > 0)
            {
                e.connUvOcultos = ocultos;
                e.connUvBons = bons;
                _connOcultoPecas++;
            }

            // temValido changes the rule for good islands below: a Utilizavel connector only
            // counts as good when no connector is Valido.
            bool temValido = false;
            for (int i = 0; i < cls.Count; i++)
            {
                if (cls[i].veredito == VereditoConn.Valido)
                    temValido = true;
            }

            SilhuetaPeca sil = SilhuetaDaPeca(e);
            List<IlhaPeca> todas = IlhasDaSilhuetaPeca(sil, MmP(CONN_ILHA_SEP_MM_PECA));
            int totalPontos = 0;
            for (int i = 0; i < todas.Count; i++)
                totalPontos += todas[i].n;

            // corte de migalha: ilhas com menos que o percentual mínimo dos pontos
            List<IlhaPeca> uteis = new List<IlhaPeca>(todas.Count);
            // Crumb cut example: with 200 points and a 5% minimum, minPontos is 10. An island of 9
            // points is dropped and one of exactly 10 is kept.
            double minPontos = totalPontos * CONN_ILHA_MIN_PCT_PECA / 100d;
            for (int i = 0; i < todas.Count; i++)
            {
                if (todas[i].n >= minPontos)
                    uteis.Add(todas[i]);
            }

            _connDiagIlhasTot += todas.Count;
            _connDiagIlhasUteis += uteis.Count;
            // The one-island and many-islands counters use all islands, not just the useful ones
            // that survive the cut.
            if (todas.Count == 1)
                _connDiagPecas1Ilha++;
            else if (todas.Count > 1)
                _connDiagPecasNIlhas++;

            // For each useful island, find the connector whose UV point is closest to the island's
            // bounding box. The distance is 0 when the point is inside the box, and on a tie the
            // first connector is kept.
            for (int i = 0; i < uteis.Count; i++)
            {
                IlhaPeca ilha = uteis[i];
                int maisProx = -1;
                double melhor2 = double.MaxValue;
                for (int k = 0; k < cls.Count; k++)
                {
                    double du = DistEixoAABB(cls[k].u, ilha.uMin, ilha.uMax);
                    double dv = DistEixoAABB(cls[k].v, ilha.vMin, ilha.vMax);
                    double d2 = du * du + dv * dv;
                    if (d2 < melhor2)
                    {
                        melhor2 = d2;
                        maisProx = k;
                    }
                }
                ilha.connMaisProx = maisProx;
                // The distance is converted to millimetres and divided by _escala. It is -1 when
                // no connector was chosen.
                ilha.connDistMm = maisProx >= 0 ? Ft2Mm(Math.Sqrt(melhor2)) / _escala : -1d;
                // Example: with connectors [Utilizavel, Valido], an island nearest connector 0 is
                // bad because a valid connector exists. With [Utilizavel, Invalido], it is good
                // unless connector 0 has a hidden neighbour.
                ilha.bom = maisProx >= 0
                    && (cls[maisProx].veredito == VereditoConn.Valido
                        || !temValido && cls[maisProx].veredito == VereditoConn.Utilizavel && !cls[maisProx].vizinhoOculto);
            }

            // The trigger needs at least two useful islands whose nearest connectors are
            // different.
            bool duasFontes = false;
            for (int a = 0; a < uteis.Count && !duasFontes; a++)
            {
                for (int b = a + 1; b < uteis.Count && !duasFontes; b++)
                {
                    if (uteis[a].connMaisProx >= 0 && uteis[b].connMaisProx >= 0 && uteis[a].connMaisProx != uteis[b].connMaisProx)
                        duasFontes = true;
                }
            }

            bool temBoa = false;
            bool temRuim = false;
            for (int i = 0; i < uteis.Count; i++)
            {
                if (uteis[i].connMaisProx < 0)
                    continue;
                if (uteis[i].bom)
                    temBoa = true;
                else
                    temRuim = true;
            }

            // The rule acts only when the islands reach different connectors and at least one is
            // good and one is bad. Non-short-circuit & is used, but all three values are already
            // computed.
            bool age = duasFontes & temBoa & temRuim;
            if (duasFontes)
                _connDiagDuasFontes++;
            if (age)
                _connDiagAge++;
            else if (duasFontes)
                _connDiagNaoDiscrimina++;

            // The diagnostic block is built whether or not the rule acts. With CONN_REGRA_PECA
            // off, nothing beyond it is stored.
            e.connDiag = MontarLinhaConnDiag(elId, cls, todas, uteis, age);
            if (!age || !CONN_REGRA_PECA)
                return;

            // Each box is (uMin, uMax, vMin, vMax). PenalIlhaPeca reads Item1 and Item2 as the u
            // range and Item3 and Item4 as the v range, so the order must match.
            List<(double, double, double, double)> ruins = new List<(double, double, double, double)>(2);
            List<(double, double, double, double)> boas = new List<(double, double, double, double)>(2);
            for (int i = 0; i < uteis.Count; i++)
            {
                IlhaPeca ilha = uteis[i];
                if (ilha.connMaisProx < 0)
                    continue;
                if (ilha.bom)
                    boas.Add((ilha.uMin, ilha.uMax, ilha.vMin, ilha.vMax));
                else
                    ruins.Add((ilha.uMin, ilha.uMax, ilha.vMin, ilha.vMax));
            }
            if (ruins.Count == 0 || boas.Count == 0)
                return;

            e.connIlhasRuins = ruins;
            e.connIlhasBoas = boas;
            _connRegraPecasAtivas++;
        }

        /// <summary>Distância de x ao intervalo [lo, hi] num eixo (0 dentro dele).</summary>
        private static double DistEixoAABB(double x, double lo, double hi)
        {
            // Together with the v axis this gives the Euclidean distance to a box. For example, x
            // = 5 against [2, 3] gives 2, and x = 2.5 gives 0.
            if (x < lo)
                return lo - x;
            if (x > hi)
                return x - hi;
            return 0d;
        }

        /// <summary>
        /// Penalização da ponta (uFim, vFim) pelo conector: o nível D050 da
        /// ponta quando houver; senão o da ilha.
        /// </summary>
        private int PenalConectorPeca(AlvoEntry e, double uFim, double vFim)
        {
            // When the entry has D050 touches, a non-negative D050 level for the endpoint wins.
            // Otherwise the island penalty is shifted by 3, giving 3 or 4. Without D050 touches
            // the result is 0 or 1.
            if (e != null && e.ToquesD050 != null)
            {
                int nivel = NivelD050DaPonta(e, uFim, vFim);
                if (nivel >= 0)
                    return nivel;
                return 3 + PenalIlhaPeca(e, uFim, vFim);
            }
            return PenalIlhaPeca(e, uFim, vFim);
        }

        /// <summary>
        /// 1 quando a ponta fica mais perto de um conector oculto (ou de uma
        /// ilha ruim) do que de um bom; 0 caso contrário.
        /// </summary>
        private int PenalIlhaPeca(AlvoEntry e, double uFim, double vFim)
        {
            // Hidden-connector points take priority over the island boxes. Ties give 0 because the
            // comparison is strict.
            if (e != null && e.connUvOcultos != null && e.connUvBons != null)
            {
                double oculto2 = double.MaxValue;
                double bom2 = double.MaxValue;
                foreach ((double, double) p in e.connUvOcultos)
                {
                    double du = uFim - p.Item1;
                    double dv = vFim - p.Item2;
                    double d2 = du * du + dv * dv;
                    if (d2 < oculto2)
                        oculto2 = d2;
                }
                foreach ((double, double) p in e.connUvBons)
                {
                    double du = uFim - p.Item1;
                    double dv = vFim - p.Item2;
                    double d2 = du * du + dv * dv;
                    if (d2 < bom2)
                        bom2 = d2;
                }
                if (oculto2 < bom2)
                {
                    // Interlocked keeps the shared counter correct if endpoints are scored on
                    // several threads at once.
                    Interlocked.Increment(ref _connPenalAplicado);
                    return 1;
                }
                return 0;
            }

            // Without stored boxes the rule is not active for this piece, so there is no penalty.
            if (e == null || e.connIlhasRuins == null || e.connIlhasBoas == null)
                return 0;

            double ruim2 = double.MaxValue;
            double boa2 = double.MaxValue;
            for (int i = 0; i < e.connIlhasRuins.Count; i++)
            {
                (double, double, double, double) r = e.connIlhasRuins[i];
                // Box distance: an endpoint inside a bad box (distance 0) that lies outside every
                // good box is penalized.
                double du = DistEixoAABB(uFim, r.Item1, r.Item2);
                double dv = DistEixoAABB(vFim, r.Item3, r.Item4);
                double d2 = du * du + dv * dv;
                if (d2 < ruim2)
                    ruim2 = d2;
            }
            for (int i = 0; i < e.connIlhasBoas.Count; i++)
            {
                (double, double, double, double) b = e.connIlhasBoas[i];
                double du = DistEixoAABB(uFim, b.Item1, b.Item2);
                double dv = DistEixoAABB(vFim, b.Item3, b.Item4);
                double d2 = du * du + dv * dv;
                if (d2 < boa2)
                    boa2 = d2;
            }
            if (ruim2 < boa2)
            {
                Interlocked.Increment(ref _connPenalAplicado);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Zeroes the classifier's counters and empties the diagnostic line list and the
        /// classification cache. The summary produced after this call reflects only the work done
        /// since.
        /// </summary>
        private void ResetClassificadorConectorPeca()
        {
            _connDiagPecas = _connDiagSemConector = 0;
            _connDiagPecas1Ilha = _connDiagPecasNIlhas = 0;
            _connDiagIlhasTot = _connDiagIlhasUteis = 0L;
            _connDiagDuasFontes = _connDiagAge = _connDiagNaoDiscrimina = 0;
            _connVeredValido = _connVeredUtilizavel = _connVeredInvalido = 0;
            _connVirtuaisAchados = 0;
            _connRegraPecasAtivas = 0;
            _connPenalAplicado = 0L;
            _connDiagLinhas.Clear();
            _connClsCache.Clear();
        }

        /// <summary>Monta o bloco de diagnóstico de conectores de uma peça.</summary>
        private string MontarLinhaConnDiag(long fId, List<ConectorClassificado> cls, List<IlhaPeca> todas, List<IlhaPeca> uteis, bool age)
        {
            // The header also lists the sizes in millimetres of at most the first six islands,
            // which are the largest because the list is sorted.
            StringBuilder sb = new StringBuilder(256);
            sb.AppendFormat("  [CONN-DIAG] peca {0} | {1} conector(es) | {2} ilha(s) ({3} util(eis) apos migalha < {4:F0}%)",
                fId, cls.Count, todas.Count, uteis.Count, CONN_ILHA_MIN_PCT_PECA);
            for (int i = 0; i < todas.Count && i < 6; i++)
            {
                sb.AppendFormat(" [{0}pt {1:F1}x{2:F1}mm]",
                    todas[i].n,
                    Ft2Mm(todas[i].uMax - todas[i].uMin) / _escala,
                    Ft2Mm(todas[i].vMax - todas[i].vMin) / _escala);
            }
            sb.AppendLine();

            for (int i = 0; i < cls.Count; i++)
            {
                ConectorClassificado cc = cls[i];
                string conexao;
                // Connection status is chosen in this order: a visible connected neighbour, then a
                // visible virtual neighbour, otherwise the nearest visible neighbour together with
                // the tolerance and the API connection flag.
                if (cc.vizinhoVisivel)
                {
                    conexao = string.Format("conectado: SIM ({0}, visivel a {1:F1}mm)", cc.vizinhoId, cc.vizinhoDistMm);
                }
                else if (cc.virtualVisivel)
                {
                    conexao = string.Format("conectado: NAO | virtual: SIM ({0} a {1:F1}mm, visivel)", cc.virtualId, cc.virtualDistMm);
                }
                else
                {
                    conexao = string.Format("conectado: NAO | virtual: NAO | vizinho visivel mais proximo: {0} a {1:F1}mm (tol {2:F0}mm) | IsConnected={3}",
                        cc.vizinhoId, cc.vizinhoDistMm, ALVO_CONECTOR_TOL_MM_PECA, cc.conectadoApi);
                }
                // A negative distance to the other connectors marks a piece with a single
                // connector.
                string outros = cc.distOutrosMm < 0d
                    ? "unico conector (o passo 2 nao se aplica)"
                    : string.Format("dist aos outros: {0:F1}mm", cc.distOutrosMm);
                string veredito = cc.veredito == VereditoConn.Valido
                    ? "valido"
                    : cc.veredito == VereditoConn.Invalido ? "INVALIDO" : "utilizavel";
                sb.AppendFormat("     {0,-20} {1} | {2} | VEREDITO: {3}", cc.sistema ?? "?", conexao, outros, veredito);
                sb.AppendLine();
            }

            // Island indices here count useful islands only, so they may differ from positions in
            // the full list printed in the header.
            for (int i = 0; i < uteis.Count; i++)
            {
                IlhaPeca ilha = uteis[i];
                sb.AppendFormat("     ilha {0}: {1} pt -> conector {2} ({3}) a {4:F1}mm",
                    i,
                    ilha.n,
                    ilha.connMaisProx >= 0 ? ilha.connMaisProx.ToString() : "-",
                    ilha.connMaisProx >= 0 && ilha.bom ? "valido" : "NAO valido",
                    ilha.connDistMm);
                sb.AppendLine();
            }

            // The three verdict counts cover every connector of this piece. AGE mirrors the age
            // flag computed by the caller.
            sb.AppendFormat("     -> {0} valido(s), {1} invalido(s), {2} utilizavel(is) | REGRA {3}",
                ContaVer(cls, VereditoConn.Valido),
                ContaVer(cls, VereditoConn.Invalido),
                ContaVer(cls, VereditoConn.Utilizavel),
                age ? "AGE (ilhas apontam para conectores de validade DIFERENTE)" : "NAO AGE (sem descontinuidade que a validade desempate)");
            return sb.ToString();
        }

        private static int ContaVer(List<ConectorClassificado> cls, VereditoConn v)
        {
            int n = 0;
            for (int i = 0; i < cls.Count; i++)
            {
                if (cls[i].veredito == v)
                    n++;
            }
            return n;
        }

        /// <summary>Linha de resumo do classificador de conectores da vista.</summary>
        private string ResumoConnDiagPeca()
        {
            // Three forms: rule disabled, enabled with no pieces evaluated, or the full per-view
            // summary.
            if (!CONN_DIAG_PECA)
                return "  [CONN-DIAG] DESLIGADO (cfg peca_conn_diag=false) — os conectores nao sao classificados e a regra nao existe nesta rodada.";
            if (_connDiagPecas == 0)
                return "  [CONN-DIAG] LIGADO, 0 peca(s) avaliada(s) nesta vista.";

            int totalConectores = _connVeredValido + _connVeredUtilizavel + _connVeredInvalido;
            // The auto-qualification suffix is formatted first and appended to the format string,
            // so its values are already filled in before the outer Format call fills indices 0 to
            // 16.
            string formato = "  [CONN-DIAG] {0} peca(s) classificada(s) ({1} sem conector) | conectores: {2} valido(s), {3} utilizavel(is), {4} INVALIDO(s) de {5} ({6} qualificado(s) pela via VIRTUAL) | ilhas: {7} peca(s) com 1 ilha, {8} com 2+; {9} ilha(s) no total, {10} util(eis) apos o corte de migalha ({11:F0}%) | gatilho: {12} peca(s) com ilhas em conectores DIFERENTES, dessas {13} a validade NAO discrimina | REGRA ATIVA em {14} peca(s), {15:N0} possibilidade(s) penalizada(s) | modo: {16} — cfg peca_conn_diag / peca_conn_regra / peca_conn_ilha_sep_mm / peca_conn_ilha_min_pct / peca_conn_dist_outros_mm"
                + string.Format(" | AUTO-QUALIFICACAO barrada: {0:N0} vizinhanca(s) eram a PROPRIA familia (aninhados), em {1} peca(s) que tem sub-componente", _connAutoQualif, _connFamComSub);
            return string.Format(formato,
                _connDiagPecas,
                _connDiagSemConector,
                _connVeredValido,
                _connVeredUtilizavel,
                _connVeredInvalido,
                totalConectores,
                _connVirtuaisAchados,
                _connDiagPecas1Ilha,
                _connDiagPecasNIlhas,
                _connDiagIlhasTot,
                _connDiagIlhasUteis,
                CONN_ILHA_MIN_PCT_PECA,
                _connDiagDuasFontes,
                _connDiagNaoDiscrimina,
                _connRegraPecasAtivas,
                _connPenalAplicado,
                CONN_REGRA_PECA ? "REGRA LIGADA (a classificacao manda no desenho)" : "SO DIAGNOSTICO (cfg peca_conn_regra=false — nenhuma tag muda)");
        }

        private void LogConnDiagPorPeca()
        {
            // Writes each stored diagnostic block. TrimEnd drops the trailing newline left by
            // AppendLine.
            if (!CONN_DIAG_PECA || _connDiagLinhas.Count == 0)
                return;
            for (int i = 0; i < _connDiagLinhas.Count; i++)
                BatchLog.Log(_connDiagLinhas[i].TrimEnd());
        }

        /// <summary>
        /// Lê da configuração a reaproximação pós-montagem de peça. A janela
        /// fica em no mínimo 10 e as passadas entre 1 e 5.
        /// </summary>
        private void CarregarFlagsDaReaproxPeca()
        {
            // The distance setting is read as-is and not clamped.
            REAPROX_ALEM_MM_PECA = LerDoubleCfg("peca_reaproximar_alem_mm", REAPROX_ALEM_MM_PECA);
            // Values are read as doubles and cast, which truncates. For example, 3.9 passes
            // becomes 3, 0 becomes 1 and 8 becomes 5, while a window of 4 is raised to 10.
            REAPROX_JANELA_PECA = (int)LerDoubleCfg("peca_reaproximar_janela", REAPROX_JANELA_PECA);
            REAPROX_PASSADAS_PECA = (int)LerDoubleCfg("peca_reaproximar_passadas", REAPROX_PASSADAS_PECA);
            if (REAPROX_JANELA_PECA < 10)
                REAPROX_JANELA_PECA = 10;
            if (REAPROX_PASSADAS_PECA < 1)
                REAPROX_PASSADAS_PECA = 1;
            if (REAPROX_PASSADAS_PECA > 5)
                REAPROX_PASSADAS_PECA = 5;
        }
    }
}
