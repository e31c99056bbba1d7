/*
 * Computes, in view-plane coordinates (u,v), where a tag leader leaves the tag's box. The box has
 * centre (cu,cv) and half widths a and b, the leader elbow is (eu,ev) and the tip is (tu,tv).
 * MeiaCaixaNoPlanoDaVista turns 3D half extents into a and b. SaidaRealDaCaixa chooses the exit
 * wall, and DesvioLeaderRealGraus measures how far each leg strays from an axis.
 * ClassificarLeaderReal names the leader shape, and RedeOrtogonalUv may propose a new elbow
 * through CotoveloPelaSaidaReal.
 */
using System;

namespace Artemis.BackEnd.Detalhamento
{
    // Núcleo puro (sem API do Revit) do cálculo da saída real da caixa da etiqueta.
    internal static class SaidaRealComum
    {
        // Modos de fronteira
        internal const int MODO_DIREITA = 0;
        internal const int MODO_ESQUERDA = 1;
        internal const int MODO_CIMA = 2;
        internal const int MODO_BAIXO = 3;
        internal const int MODO_DENTRO = 4;   // ponto DENTRO da caixa
        internal const int MODO_DIAGONAL = 5; // fora nos dois eixos: sai pela parede de maior excesso

        // Classes do diagnóstico de rede (REDE-ORTOGONAL)
        internal const int REDE_OK = 0;
        internal const int REDE_FORA_L = 1;        // fora da caixa, em L
        internal const int REDE_FORA_RETA = 2;     // fora da caixa, desalinhada (reta torta)
        internal const int REDE_DENTRO_L = 3;      // dentro da caixa, em L
        internal const int REDE_RETA_SOB_CAIXA = 4;// dentro da caixa, alinhada
        /// <summary>
        /// Action codes returned by RedeOrtogonalUv, a separate scale from the class codes above.
        /// </summary>
        internal const int REDE_ACAO_NADA = 0;
        internal const int REDE_ACAO_CORRIGIU = 1;
        internal const int REDE_ACAO_RECUSOU = 2;

        internal const double MM_POR_PE = 304.8;

        /// <summary>
        /// Least-squares fit of the half extents h as a·|r| + b·|u|, solving the 2×2 normal
        /// equations. For example, r=(1,0,0), u=(0,0,1) and h=(2,3,4) give a=2 and b=4. The method
        /// returns false for a zero direction or near-parallel directions, and negative results are
        /// clamped to 0.
        /// </summary>
        internal static bool MeiaCaixaNoPlanoDaVista(
            double hx, double hy, double hz,
            double rx, double ry, double rz,
            double ux, double uy, double uz,
            out double a, out double b)
        {
            rx = Math.Abs(rx); ry = Math.Abs(ry); rz = Math.Abs(rz);
            ux = Math.Abs(ux); uy = Math.Abs(uy); uz = Math.Abs(uz);
            double R2 = rx*rx + ry*ry + rz*rz;
            double RU = rx*ux + ry*uy + rz*uz;
            double U2 = ux*ux + uy*uy + uz*uz;
            double IR = rx*hx + ry*hy + rz*hz;
            double IU = ux*hx + uy*hy + uz*hz;
            double det = R2 * U2 - RU * RU;
            a = 0; b = 0;
            if (!(R2 > 0) || !(U2 > 0) || det < 1e-6 * R2 * U2) return false;
            a = (IR * U2 - IU * RU) / det;
            b = (R2 * IU - RU * IR) / det;
            if (a < 0) a = 0;
            if (b < 0) b = 0;
            return true;
        }

        /// <summary>
        /// The exit point is a wall midpoint on the centre line, not where the segment crosses the
        /// wall. When the elbow is outside on both axes, the wall with the larger excess wins. For
        /// example, with c=(0,0), a=2, b=1 and e=(5,3), the excesses are 3 and 2, so the exit is
        /// (2,0) with MODO_DIAGONAL. A tie goes to the horizontal wall.
        /// </summary>
        internal static int SaidaRealDaCaixa(
            double cu, double cv, double a, double b, double eu, double ev,
            out double su, out double sv)
        {
            double du = eu - cu, dv = ev - cv;
            bool fd = Math.Abs(du) <= a;
            bool fv = Math.Abs(dv) <= b;
            if (fd && fv) { su = cu; sv = cv; return MODO_DENTRO; }
            if (fv) { su = cu + (du > 0 ? a : -a); sv = cv; return du > 0 ? MODO_DIREITA : MODO_ESQUERDA; }
            if (fd) { su = cu; sv = cv + (dv > 0 ? b : -b); return dv > 0 ? MODO_CIMA : MODO_BAIXO; }
            if (Math.Abs(du) - a >= Math.Abs(dv) - b) { su = cu + (du > 0 ? a : -a); sv = cv; }
            else { su = cu; sv = cv + (dv > 0 ? b : -b); }
            return MODO_DIAGONAL;
        }

        /// <summary>
        /// Angle to the nearest axis, from 0 to 45 degrees. A run of (1,1) gives 45, (2,0) gives 0,
        /// and coincident points give 0.
        /// </summary>
        internal static double DesvioOrtogonalGraus(double sx, double sy, double cx, double cy)
        {
            double dx = Math.Abs(cx - sx), dy = Math.Abs(cy - sy);
            if (dx <= 0 && dy <= 0) return 0;
            double a = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            return Math.Min(a, 90.0 - a);
        }

        internal static double DesvioLeaderRealGraus(
            double cu, double cv, double a, double b, double eu, double ev, double tu, double tv,
            out int modo, out double g1, out double g2)
        {
            double su, sv;
            modo = SaidaRealDaCaixa(cu, cv, a, b, eu, ev, out su, out sv);
            // The first leg runs from exit to elbow and the second from elbow to tip. The first
            // leg counts as 0 inside the box, because the exit is then the centre. The larger
            // deviation is returned.
            g1 = modo == MODO_DENTRO ? 0 : DesvioOrtogonalGraus(su, sv, eu, ev);
            g2 = DesvioOrtogonalGraus(eu, ev, tu, tv);
            return Math.Max(g1, g2);
        }

        internal static bool CabecaCompensadaUv(
            double uTag, double vTag, double offU, double offV, double epsFt,
            out double uH, out double vH)
        {
            uH = uTag;
            vH = vTag;
            bool mudou = false;
            // Each axis is compensated only when its offset reaches epsFt. For example, offU 0.3
            // with eps 0.01 gives uH = uTag − 0.3.
            if (Math.Abs(offU) >= epsFt) { uH = uTag - offU; mudou = true; }
            if (Math.Abs(offV) >= epsFt) { vH = vTag - offV; mudou = true; }
            return mudou;
        }

        internal static bool CotoveloPelaSaidaReal(
            double cu, double cv, double a, double b, double eu, double ev, double tu, double tv,
            double sepMinFt, out double nu, out double nv)
        {
            // Tries the preferred orientation first and the other one second, using the same
            // larger-excess rule as SaidaRealDaCaixa. The horizontal candidate is (tu,cv) and the
            // vertical one is (cu,tv). A candidate must lie outside the box on its axis and leave
            // a final leg of at least sepMinFt. For example, c=(0,0), a=2, b=1, e=(5,3), t=(6,8)
            // and sep 1 give (6,0). With no valid candidate, the elbow is returned unchanged with
            // false.
            double du = eu - cu, dv = ev - cv;
            bool usarHoriz = Math.Abs(du) - a >= Math.Abs(dv) - b;
            for (int t = 0; t < 2; t++)
            {
                bool h1 = t == 0 ? usarHoriz : !usarHoriz;
                double pu = h1 ? tu : cu, pv = h1 ? cv : tv;
                bool valida = h1 ? Math.Abs(pu - cu) > a : Math.Abs(pv - cv) > b;
                double perna = h1 ? Math.Abs(tv - pv) : Math.Abs(tu - pu);
                if (valida && perna >= sepMinFt) { nu = pu; nv = pv; return true; }
            }
            nu = eu; nv = ev;
            return false;
        }

        internal static string NomeClasseRede(int classe)
        {
            switch (classe)
            {
                case REDE_OK: return "ok";
                case REDE_FORA_L: return "L-torto";
                case REDE_FORA_RETA: return "reta-torta";
                case REDE_DENTRO_L: return "L-cotovelo-dentro";
                case REDE_RETA_SOB_CAIXA: return "reta-sob-caixa";
                default: return "?";
            }
        }

        internal static int ClassificarLeaderReal(
            double cu, double cv, double a, double b, double eu, double ev, double tu, double tv,
            double limiarGraus, double tolFt, out double g)
        {
            int modo;
            double g1, g2;
            g = DesvioLeaderRealGraus(cu, cv, a, b, eu, ev, tu, tv, out modo, out g1, out g2);
            // Inside the box, a tip lined up with both the elbow and the centre on one axis is a
            // straight run under the box, and anything else is an L. Outside, a deviation below
            // the threshold is ok. Otherwise an elbow and tip aligned along the exit direction
            // form a tilted straight run, and any other shape is an L.
            bool eVert = Math.Abs(ev - tv) <= tolFt;
            bool eHorz = Math.Abs(eu - tu) <= tolFt;
            if (modo == MODO_DENTRO)
            {
                bool l2 = eVert && Math.Abs(tv - cv) <= tolFt;
                bool l1 = eHorz && Math.Abs(tu - cu) <= tolFt;
                return (l1 || l2) ? REDE_RETA_SOB_CAIXA : REDE_DENTRO_L;
            }
            if (g < limiarGraus) return REDE_OK;
            if ((modo == MODO_DIREITA || modo == MODO_ESQUERDA
                || (modo == MODO_DIAGONAL && Math.Abs(eu - cu) - a >= Math.Abs(ev - cv) - b)) ? eVert : eHorz)
                return REDE_FORA_RETA;
            return REDE_FORA_L;
        }

        internal static int RedeOrtogonalUv(
            double cu, double cv, double a, double b, double eu, double ev, double tu, double tv,
            double limiarGraus, double tolFt, double sepMinFt, bool corrigir,
            out int classe, out double g, out double nu, out double nv)
        {
            // With correction enabled, only the two L classes are corrected. Every other case
            // returns NADA with the elbow unchanged, and RECUSOU means no candidate elbow
            // qualified.
            nu = eu; nv = ev;
            classe = ClassificarLeaderReal(cu, cv, a, b, eu, ev, tu, tv, limiarGraus, tolFt, out g);
            if (!corrigir || (classe != REDE_FORA_L && classe != REDE_DENTRO_L))
                return REDE_ACAO_NADA;
            double pu, pv;
            if (!CotoveloPelaSaidaReal(cu, cv, a, b, eu, ev, tu, tv, sepMinFt, out pu, out pv))
                return REDE_ACAO_RECUSOU;
            nu = pu; nv = pv;
            return REDE_ACAO_CORRIGIU;
        }

        internal static bool RedeCorrigeNestaCaixa(bool corrigirCfg, bool meiaExata)
        {
            // Correction requires both the config flag and exact half widths. RedeBaldeEstimada
            // returns the opposite of the exactness flag.
            return corrigirCfg && meiaExata;
        }

        internal static bool RedeBaldeEstimada(bool meiaExata)
        {
            return !meiaExata;
        }

        // L cuja segunda perna (do cotovelo à ponta) é mais curta que a separação mínima.
        internal static bool LDePernaCurta(
            double cu, double cv, double a, double b, double eu, double ev, double tu, double tv,
            double tolFt, double sepMinFt, out double perna2Ft)
        {
            // Inside boxes never count. A second leg shorter than tolFt, or aligned with the exit
            // direction so the leader is straight, is also excluded. For example, e=(5,0),
            // t=(5,0.5), a right exit, tol 0.01 and sep 1 give a leg of 0.5 and true.
            perna2Ft = 0;
            double su, sv;
            int modo = SaidaRealDaCaixa(cu, cv, a, b, eu, ev, out su, out sv);
            if (modo == MODO_DENTRO) return false;
            bool eH = modo == MODO_DIREITA || modo == MODO_ESQUERDA
                || (modo == MODO_DIAGONAL && Math.Abs(eu - cu) - a >= Math.Abs(ev - cv) - b);
            double dhf = Math.Abs(tu - eu), dvf = Math.Abs(tv - ev);
            perna2Ft = Math.Sqrt(dhf * dhf + dvf * dvf);
            if (perna2Ft <= tolFt) return false;
            if (eH ? dvf <= tolFt : dhf <= tolFt) return false;
            return perna2Ft < sepMinFt;
        }
    }
}
