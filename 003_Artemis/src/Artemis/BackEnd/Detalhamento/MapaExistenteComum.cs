using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Structure;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// MOTOR COMUM do mapa do que JA EXISTE no modelo: o POOL de obstaculos das etapas.
    /// Cada obstaculo vira uma <see cref="FormaExistente"/> (AABB ou OBB) em coordenadas
    /// (u,v) do plano da vista, com classe e id do elemento de origem. Leitura pura: nada
    /// do que ja existe e movido.
    /// </summary>
    internal static class MapaExistenteComum
    {
        // Classes da FormaExistente.
        internal const int CLASSE_CABECA_TAG = 0;
        internal const int CLASSE_LINHA_CHAMADA = 1;
        internal const int CLASSE_COTA_LINHA = 2;
        internal const int CLASSE_COTA_TEXTO = 3;
        internal const int CLASSE_COTA_BB = 4;
        internal const int CLASSE_TEXTO = 5;
        internal const int CLASSE_ANOTACAO_GENERICA = 6;
        internal const int CLASSE_NIVEL = 7;
        internal const int N_CLASSES = 8;

        // Tolerancia de alinhamento para virar AABB e de segmento degenerado.
        private const double ALINHADO_TOL = 1e-09;

        internal static string NomeClasse(int c)
        {
            switch (c)
            {
                case CLASSE_CABECA_TAG: return "cabeca de tag";
                case CLASSE_LINHA_CHAMADA: return "linha de chamada";
                case CLASSE_COTA_LINHA: return "linha de cota";
                case CLASSE_COTA_TEXTO: return "texto de cota";
                case CLASSE_COTA_BB: return "cota (BB)";
                case CLASSE_TEXTO: return "texto";
                case CLASSE_ANOTACAO_GENERICA: return "anotacao generica";
                case CLASSE_NIVEL: return "nivel";
                default: return "?";
            }
        }

        /// <summary>AABB (eixos da vista) a partir de dois cantos quaisquer.</summary>
        internal static FormaExistente Aabb(double uMin, double vMin, double uMax, double vMax,
            long id, int classe)
        {
            FormaExistente f = new FormaExistente();
            f.Obb = false;
            f.UMin = Math.Min(uMin, uMax);
            f.UMax = Math.Max(uMin, uMax);
            f.VMin = Math.Min(vMin, vMax);
            f.VMax = Math.Max(vMin, vMax);
            f.CU = (f.UMin + f.UMax) * 0.5;
            f.CV = (f.VMin + f.VMax) * 0.5;
            f.HLen = (f.UMax - f.UMin) * 0.5;
            f.HWid = (f.VMax - f.VMin) * 0.5;
            f.Ang = 0.0;
            f.Id = id;
            f.Classe = classe;
            return f;
        }

        /// <summary>OBB pelo centro, meias-dimensoes e angulo; alinhada aos eixos vira AABB.
        /// Guarda tambem o envelope AABB da caixa rodada.</summary>
        internal static FormaExistente Obb(double cU, double cV, double hLen, double hWid,
            double ang, long id, int classe)
        {
            double ca = Math.Cos(ang), sa = Math.Sin(ang);
            // A sine near zero means the box lies along u (0 or 180 degrees), so it is stored as a
            // plain AABB with hLen along u.
            if (Math.Abs(sa) < 1e-12)
                return Aabb(cU - hLen, cV - hWid, cU + hLen, cV + hWid, id, classe);
            // At 90 or 270 degrees the length runs along v, so the half sizes swap: hWid goes on u
            // and hLen on v.
            if (Math.Abs(ca) < 1e-12)
                return Aabb(cU - hWid, cV - hLen, cU + hWid, cV + hLen, id, classe);
            FormaExistente f = new FormaExistente();
            f.Obb = true;
            f.CU = cU;
            f.CV = cV;
            f.HLen = hLen;
            f.HWid = hWid;
            f.Ang = ang;
            // Half extents of the rotated box's envelope. Example: hLen 2, hWid 1 at 45 degrees
            // gives eU = eV = 1.414 + 0.707 = 2.12.
            double eU = Math.Abs(hLen * ca) + Math.Abs(hWid * sa);
            double eV = Math.Abs(hLen * sa) + Math.Abs(hWid * ca);
            f.UMin = cU - eU;
            f.UMax = cU + eU;
            f.VMin = cV - eV;
            f.VMax = cV + eV;
            f.Id = id;
            f.Classe = classe;
            return f;
        }

        // Forma de um segmento A-B com meia-largura hWid: AABB se horizontal/vertical, OBB
        // caso contrario. Segmento degenerado nao gera forma.
        internal static bool Segmento(double uA, double vA, double uB, double vB,
            double hWid, long id, int classe, out FormaExistente f)
        {
            f = new FormaExistente();
            double du = uB - uA;
            double dv = vB - vA;
            double len = Math.Sqrt(du * du + dv * dv);
            // Shorter than the tolerance counts as a point: f stays a default FormaExistente and
            // the caller must check the false return.
            if (len < ALINHADO_TOL) return false;
            // The tolerance is relative to length, so long, nearly horizontal segments still
            // become AABBs; the band is placed at vA, not at the mean v.
            if (Math.Abs(dv) <= ALINHADO_TOL * len)
            {
                f = Aabb(Math.Min(uA, uB), vA - hWid, Math.Max(uA, uB), vA + hWid, id, classe);
                return true;
            }
            if (Math.Abs(du) <= ALINHADO_TOL * len)
            {
                f = Aabb(uA - hWid, Math.Min(vA, vB), uA + hWid, Math.Max(vA, vB), id, classe);
                return true;
            }
            f = Obb((uA + uB) * 0.5, (vA + vB) * 0.5, len * 0.5, hWid, Math.Atan2(dv, du), id, classe);
            return true;
        }

        /// <summary>Angulo do segmento normalizado em [-90,90] graus (em radianos).</summary>
        internal static double AnguloNormalizado(double du, double dv)
        {
            double a = Math.Atan2(dv, du);
            while (a > Math.PI / 2.0) a -= Math.PI;
            while (a < -Math.PI / 2.0) a += Math.PI;
            return a;
        }

        /// <summary>Ponto do segmento MAIS PROXIMO de Q, em (u,v) da vista.</summary>
        internal static void PontoMaisProximoNoSegmento(double qu, double qv,
            double au, double av, double bu, double bv, out double pu, out double pv)
        {
            double du = bu - au;
            double dv = bv - av;
            double d2 = du * du + dv * dv;
            // Below 1e-18 the segment is treated as a point, and A is returned.
            double t = d2 > 1e-18 ? ((qu - au) * du + (qv - av) * dv) / d2 : 0.0;
            if (t < 0.0) t = 0.0;
            else if (t > 1.0) t = 1.0;
            pu = au + du * t;
            pv = av + dv * t;
        }

        /// <summary>Ponto mais proximo no retangulo [uMin,uMax]×[vMin,vMax] (o proprio Q se contido).</summary>
        internal static void PontoMaisProximoNoRetangulo(double qu, double qv,
            double uMin, double vMin, double uMax, double vMax, out double pu, out double pv)
        {
            pu = qu < uMin ? uMin : (qu > uMax ? uMax : qu);
            pv = qv < vMin ? vMin : (qv > vMax ? vMax : qv);
        }

        // --- TEXTO DE COTA: meias-dimensoes da caixa do texto, proporcional a altura do texto.
        internal static void TextoCotaMeias(int chars, double tsFt, double largFator,
            out double hLen, out double hWid)
        {
            // Zero or negative counts fall back to 4 characters; the negated test also sends a NaN
            // width factor to 1.0.
            if (chars <= 0) chars = 4;
            if (!(largFator > 0.0)) largFator = 1.0;
            // Example: 10 chars, text 0.01 ft, factor 1 gives hLen = 10*0.01*0.3 + 0.002 = 0.032,
            // hWid = 0.006.
            hLen = chars * tsFt * 0.6 * 0.5 * largFator + tsFt * 0.2;
            hWid = tsFt * 0.6;
        }

        // Cabeca com leader por ESPELHO: corta a caixa do lado do cotovelo, espelhando-a em
        // torno do head; se a caixa degenerar, volta a original.
        internal static void CabecaPorEspelho(ref double uMin, ref double vMin,
            ref double uMax, ref double vMax, bool temHead, double hU, double hV,
            bool temEl, double eU, double eV)
        {
            if (!temHead) return;
            // Original box kept so it can be put back if the cut collapses it.
            double t0U = uMin, t0V = vMin, t0X = uMax, t0Y = vMax;
            if (temEl)
            {
                // Each axis is cut only when the elbow is more than 0.001 away on it; the side
                // toward the elbow is limited to the mirror of the far side around the head, so
                // the head ends up at or beyond the box's centre on that axis.
                if (Math.Abs(eU - hU) > 0.001)
                {
                    if (eU < hU) uMin = Math.Max(uMin, hU - (uMax - hU));
                    else uMax = Math.Min(uMax, hU + (hU - uMin));
                }
                if (Math.Abs(eV - hV) > 0.001)
                {
                    if (eV < hV) vMin = Math.Max(vMin, hV - (vMax - hV));
                    else vMax = Math.Min(vMax, hV + (hV - vMin));
                }
            }
            // If either side ends under 0.001, the cut is undone on both axes, not only the one
            // that collapsed.
            if (uMax - uMin < 0.001 || vMax - vMin < 0.001)
            { uMin = t0U; vMin = t0V; uMax = t0X; vMax = t0Y; }
        }

        // INTERSECAO CAIXA×FORMA (OBB via SAT nos 4 eixos; AABB direto). CONSERVADORA de
        // proposito.
        internal static bool CaixaTocaForma(double cu, double cv, double hu, double hv,
            FormaExistente f)
        {
            if (!f.Obb)
                return cu - hu < f.UMax && cu + hu > f.UMin && cv - hv < f.VMax && cv + hv > f.VMin;
            double ca = Math.Cos(f.Ang), sa = Math.Sin(f.Ang);
            double dU = cu - f.CU, dV = cv - f.CV;
            // First two tests use the world axes (the query box's own axes) against the OBB's
            // projected half-extent; the last two project onto the OBB's length and width axes.
            // Box and OBB are disjoint when any test separates them.
            if (Math.Abs(dU) > hu + f.HLen * Math.Abs(ca) + f.HWid * Math.Abs(sa)) return false;
            if (Math.Abs(dV) > hv + f.HLen * Math.Abs(sa) + f.HWid * Math.Abs(ca)) return false;
            if (Math.Abs(dU * ca + dV * sa) > hu * Math.Abs(ca) + hv * Math.Abs(sa) + f.HLen)
                return false;
            if (Math.Abs(-dU * sa + dV * ca) > hu * Math.Abs(sa) + hv * Math.Abs(ca) + f.HWid)
                return false;
            return true;
        }

        // PONTO NA FORMA: fronteira INCLUSIVA, ponto exatamente na aresta conta como dentro.
        internal static bool FormaContemPonto(
            FormaExistente f, double u, double v)
        {
            if (!f.Obb)
                return u >= f.UMin && u <= f.UMax && v >= f.VMin && v <= f.VMax;
            double ca = Math.Cos(f.Ang), sa = Math.Sin(f.Ang);
            double dU = u - f.CU, dV = v - f.CV;
            // Point is rotated by -Ang into the OBB's local frame, where the check becomes a plain
            // bound on each half size.
            return Math.Abs(dU * ca + dV * sa) <= f.HLen
                && Math.Abs(-dU * sa + dV * ca) <= f.HWid;
        }

        // SEGMENTO×FORMA: no sistema da OBB o segmento vai para coordenadas locais e cruza
        // por Liang-Barsky contra a AABB local.
        internal static bool SegmentoCruzaForma(double aU, double aV, double bU, double bV,
            FormaExistente f)
        {
            if (!f.Obb)
                return SegmentoCruzaAabb(aU, aV, bU, bV, f.UMin, f.VMin, f.UMax, f.VMax);
            double ca = Math.Cos(f.Ang), sa = Math.Sin(f.Ang);
            // Both ends go into the OBB's local (length, width) frame, so the clip runs against
            // the centred box ±HLen by ±HWid.
            double aL = (aU - f.CU) * ca + (aV - f.CV) * sa, aW = -(aU - f.CU) * sa + (aV - f.CV) * ca;
            double bL = (bU - f.CU) * ca + (bV - f.CV) * sa, bW = -(bU - f.CU) * sa + (bV - f.CV) * ca;
            return SegmentoCruzaAabb(aL, aW, bL, bW, -f.HLen, -f.HWid, f.HLen, f.HWid);
        }

        // Liang-Barsky local: t subindo na entrada (maior) e descendo na saida (menor).
        internal static bool SegmentoCruzaAabb(double aU, double aV, double bU, double bV,
            double uMin, double vMin, double uMax, double vMax)
        {
            double t0 = 0.0, t1 = 1.0, du = bU - aU, dv = bV - aV;
            // Pairs p[i] with q[i] for the u-min, u-max, v-min and v-max edges; entering edges
            // have p < 0 and leaving edges have p > 0.
            double[] p = { -du, du, -dv, dv };
            double[] q = { aU - uMin, uMax - aU, aV - vMin, vMax - aV };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to an edge and outside it never crosses. A zero-length
                // segment ends up as a point-inside test.
                if (Math.Abs(p[i]) < 1e-15) { if (q[i] < 0.0) return false; }
                else
                {
                    double t = q[i] / p[i];
                    if (p[i] < 0.0) { if (t > t1) return false; if (t > t0) t0 = t; }
                    else { if (t < t0) return false; if (t < t1) t1 = t; }
                }
            }
            // Equal t0 and t1 counts as a crossing, so a segment that only grazes a corner or edge
            // is reported as touching.
            return t0 <= t1;
        }
    }

    /// <summary>Resultado e telemetria do mapa de obstaculos existentes: as formas e as
    /// contagens de tags, leaders alheios e cotas lidas.</summary>
    internal sealed class ResultadoMapaExistente
    {
        /// <summary>
        /// Formas.Count is printed in the summary as the total of shapes mapped.
        /// </summary>
        public readonly List<FormaExistente> Formas = new List<FormaExistente>();
        public bool CabecaReal, LeaderAlheio, Cotas;
        public int Tags, Ocultas, SemBb, CabecaSemLeader, CabecaGemeo, CabecaHeuristica, TagFalhou;
        public int GemeoTentados, GemeoFalhou;
        public bool GemeoTransacaoFalhou, GemeoErroGeral;
        public int LeaderTags, LeaderSegmentos, LeaderAttachedAprox, LeaderSemPonta, LeaderFalhou;
        public int CotaN, CotaOcultas, CotaLinhas, CotaTextos, CotaLeaders, CotaExtensoes, CotaBb, CotaFalhou;
        public long Ms;
        public int Planejadas;
        public string Resumo(string motor)
        {
            return string.Format(
                "  [MAPA-EXIST] {0} | {1} tag(s) existente(s) no mapa ({2} oculta(s), continuam como antes; {3} sem BB): cabeca sem leader {4}, pelo GEMEO sem leader {5} de {6} (falhou {7}{8}{9}), pela heuristica do espelho {10} - cfg obst_cabeca_real={11} | leader alheio {12}: {13} segmento(s) de {14} tag(s), {15} Attached com a ponta no ponto do elemento mais proximo do cotovelo, {16} sem ponta, {17} falha(s) - cfg obst_leader_alheio={18} | cotas {19}: {20} cota(s) ({21} oculta(s)): {22} linha(s) de cota, {23} texto(s), {24} leader(s) de texto, {25} linha(s) de extensao, {26} pelo BB inteiro, {27} falha(s) - cfg obst_cotas={28} | {29} forma(s), {30} ms | nada existente e tocado (D-008): o gemeo e revertido",
                motor, Tags, Ocultas, SemBb, CabecaSemLeader, CabecaGemeo, GemeoTentados, GemeoFalhou,
                GemeoTransacaoFalhou ? ", TRANSACAO NAO ABRIU" : "", GemeoErroGeral ? ", ERRO GERAL" : "",
                CabecaHeuristica, CabecaReal ? "true" : "false",
                LeaderAlheio ? "LIGADO" : "DESLIGADO", LeaderSegmentos, LeaderTags,
                LeaderAttachedAprox, LeaderSemPonta, LeaderFalhou, LeaderAlheio ? "true" : "false",
                Cotas ? "LIGADAS" : "DESLIGADAS", CotaN, CotaOcultas, CotaLinhas, CotaTextos, CotaLeaders,
                CotaExtensoes, CotaBb, CotaFalhou, Cotas ? "true" : "false", Formas.Count, Ms) +
                (Planejadas > 0
                    ? " | (D-448) " + Planejadas + " tag(s) PLANEJADA(s) de etapas anteriores (sem existir no Revit) como cabeca + linha"
                    : "");
        }
    }
}
