using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        // ════════════════════════════════════════════════════════════════
        // UV DA VISTA, UNIDADES E LAYOUTS DE GRUPO (os mesmos dos acessórios)
        // ════════════════════════════════════════════════════════════════

        /// <summary>Retorna true se a caixa centrada em (uC, vC) com meias-medidas mu/mv vaza a viewport em qualquer lado.</summary>
        bool ForaDaVista(double uC, double vC, double mu, double mv)
        {
            if (_viewUv == null) return false;
            var vist = _viewUv.Value;
            return uC - mu < vist.L || uC + mu > vist.R ||
                   vC - mv < vist.B || vC + mv > vist.T;
        }

        (double U, double V) UvDePt(XYZ pt)
        { double u = pt.X*_right.X + pt.Y*_right.Y + pt.Z*_right.Z; double v = pt.X*_up.X + pt.Y*_up.Y + pt.Z*_up.Z; return (u, v); }

        XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        { var (uR, vR) = UvDePt(refPt); double du = uAlvo - uR, dv = vAlvo - vR;
          return new XYZ(refPt.X + _right.X*du + _up.X*dv, refPt.Y + _right.Y*du + _up.Y*dv, refPt.Z + _right.Z*du + _up.Z*dv); }

        (double UMin, double VMin, double UMax, double VMax)? BbParaUv(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            var b = UvBoundsOfBb(bb, null);
            return (b.uMin, b.vMin, b.uMax, b.vMax);
        }

        /// <summary>UV das 8 quinas de uma caixa no sistema local <paramref name="xform"/> (null = mundo).</summary>
        (double uMin, double vMin, double uMax, double vMax) UvBoundsOfBb(BoundingBoxXYZ bbx, Transform xform)
        {
            double umn = double.MaxValue, vmn = double.MaxValue, umx = double.MinValue, vmx = double.MinValue;
            foreach (double x in new[] { bbx.Min.X, bbx.Max.X })
                foreach (double y in new[] { bbx.Min.Y, bbx.Max.Y })
                    foreach (double z in new[] { bbx.Min.Z, bbx.Max.Z })
                    {
                        var p = new XYZ(x, y, z);
                        var (u, v) = UvDePt(xform != null ? xform.OfPoint(p) : p);
                        if (u < umn) umn = u;
                        if (u > umx) umx = u;
                        if (v < vmn) vmn = v;
                        if (v > vmx) vmx = v;
                    }
            return (umn, vmn, umx, vmx);
        }

        /// <summary>Returns the UV point unchanged (viewport clamp disabled).</summary>
        (double uC, double vC) ClampUv(double u, double v, double mu, double mv)
        {
            return (u, v); // viewport clamp disabled
        }

        static double M2Ft(double mm) => mm / 304.8;
        static double Ft2Mm(double ft) => ft * 304.8;
        double MmP(double mmFolha) => M2Ft(mmFolha * _escala);

        /// <summary>
        /// Faixa de 5 mm do comprimento de leader, usada no desempate do leque.
        /// </summary>
        private static int FaixaLeaderPeca(double mm)
        {
            return (int)Math.Floor(mm / 5.0);
        }

        private static void NegLogPeca(string msg)
        {
            // When the buffer accepts the message, it is not written straight to BatchLog.
            if (NegLogBufferizadoPeca(msg)) return;
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(msg); } catch { }
        }

        // Caixa orientada do tubo na vista, como obstáculo; null quando o tubo não tem eixo reto.
        private ObstaculoRect? ExtrairObbTubo(Element el)
        {
            var obb = Artemis.BackEnd.Detalhamento.ObbDeTubo.Extrair(el, _view);
            return obb.HasValue ? ObstaculoRect.FromOBB(obb.Value.cU, obb.Value.cV, obb.Value.hLen, obb.Value.hWid, obb.Value.ang, ElementIdCompat.ValorId(el.Id)) : (ObstaculoRect?)null;
        }

        // Chave de um par (tag, possibilidade) x (tag, possibilidade) da negociação, 16 bits por campo.
        private static long PackPar(int ti, int vi, int tj, int vj)
            => ((long)(ti & 0xFFFF) << 48) | ((long)(vi & 0xFFFF) << 32) | ((long)(tj & 0xFFFF) << 16) | (long)(vj & 0xFFFF);

        private List<(double uC, double vC)> TentarCascata(
            List<AlvoEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase = lado == "esq" ? uEsq : uDir;
            // Inset de 0.5 mm evita encaixe visualmente "colado" na borda do alvo.
            double inset = MmP(0.5);
            double uDesl = lado == "esq" ? -(_meiaUG * 2 + inset * 4) : (_meiaUG * 2 + inset * 4);
            // Aos pares: o par fica em uBase, o ímpar sai uma largura para fora e meio passo abaixo.
            return grupo.Select((e, i) =>
            {
                int nivel = i / 2;
                bool offset = i % 2 == 1;
                double u = offset ? uBase + uDesl : uBase;
                double v = vTopo - nivel * _vStepG - (offset ? _vStepG / 2 : 0);
                return (u, v);
            }).ToList();
        }

        private List<(double uC, double vC)> TentarEscalonado(
            List<AlvoEntry> grupo, string lado,
            double uEsq, double uDir, double vTopo)
        {
            double uBase = lado == "esq" ? uEsq : uDir;
            double inset = MmP(0.5);
            double uStep = lado == "esq" ? -(_tagLargG + inset) : (_tagLargG + inset);
            double vStep = _meiaVG + inset;
            return grupo.Select((e, i) => (uBase + i * uStep, vTopo - i * vStep)).ToList();
        }

        private List<(double uC, double vC)> TentarPush(
            List<AlvoEntry> grupo, string lado,
            List<(double U, double V, AlvoEntry Entry)> tagsSess,
            HashSet<long> idsGrupo)
        {
            double passo = MmP(2.0);
            var posicoes = new List<(double uC, double vC)>();
            foreach (var e in grupo)
            {
                double mu = e.meiaU, mv = e.meiaV;
                var ignorarIds = new HashSet<long>(idsGrupo);
                // Empurra a cabeça em passos de 2 mm até ficar livre (no máximo MAX_PUSH_ITER passos).
                double uC = lado == "dir" ? e.uEl + e.raioU + _offset + mu : e.uEl - e.raioU - _offset - mu;
                double vC = e.vConn;
                for (int i = 0; i < MAX_PUSH_ITER; i++)
                {
                    if (ScorePosCabeca(uC, vC, mu, mv, tagsSess, ignorarIds) == 0) break;
                    uC += (lado == "dir" ? passo : -passo);
                }
                posicoes.Add((uC, vC));
            }
            return posicoes;
        }
    }
}
