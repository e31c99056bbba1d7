using System;
using System.Collections.Generic;
using System.Globalization;

namespace Artemis.BackEnd.Detalhamento;

// O que a ponta prolongada nao pode cruzar, tudo DO LOTE e em UV: caixas de texto, linhas das
// leaders (cabeca-cotovelo-ponta) e corpos dos alvos. O que e da propria tag nao conta.
internal sealed class ObstaculosPontaD210
{
    sealed class Ob
    {
        public int Tipo;                      // 1 caixa, 2 linha, 3 corpo
        public int Dono = -1;                 // indice da tag (caixa, linha)
        public long Alvo;                     // alvo do corpo
        public Func<double, double, bool> Dentro;
        public double U0, V0, U1, V1;         // caixa; na linha, os extremos
    }

    readonly double _tol;
    readonly List<Ob> _obs = new List<Ob>();
    public int Caixas, Linhas, Corpos;
    public int UltimoTipo;                    // o que bloqueou por ultimo (1 caixa, 2 linha, 3 corpo)
    public string UltimoMotivo;

    public ObstaculosPontaD210(double tolUv) { _tol = tolUv; }

    public void AddCaixa(int dono, double u0, double v0, double u1, double v1)
    { _obs.Add(new Ob { Tipo = 1, Dono = dono, U0 = u0, V0 = v0, U1 = u1, V1 = v1 }); Caixas++; }

    public void AddLinha(int dono, double u0, double v0, double u1, double v1)
    { _obs.Add(new Ob { Tipo = 2, Dono = dono, U0 = u0, V0 = v0, U1 = u1, V1 = v1 }); Linhas++; }

    public void AddCorpo(long alvo, Func<double, double, bool> dentro, double u0, double v0, double u1, double v1)
    { _obs.Add(new Ob { Tipo = 3, Alvo = alvo, Dentro = dentro, U0 = u0, V0 = v0, U1 = u1, V1 = v1 }); Corpos++; }

    /// <summary>Teste "ponto livre" para a tag de indice 'dono' a partir da ponta (pu, pv): so entram
    /// os obstaculos ao alcance. Corpo de outro alvo nao bloqueia onde o ponto ja esta no proprio corpo.</summary>
    public Func<double, double, bool> Para(int dono, long alvo, Func<double, double, bool> dentro,
                                           double pu, double pv, double alcance)
    {
        var perto = new List<Ob>();
        foreach (var o in _obs)
        {
            if (o.Tipo == 3 ? o.Alvo == alvo : o.Dono == dono) continue;
            double u0 = Math.Min(o.U0, o.U1), u1 = Math.Max(o.U0, o.U1);
            double v0 = Math.Min(o.V0, o.V1), v1 = Math.Max(o.V0, o.V1);
            if (pu < u0 - alcance || pu > u1 + alcance || pv < v0 - alcance || pv > v1 + alcance) continue;
            perto.Add(o);
        }
        return (u, v) =>
        {
            foreach (var o in perto)
            {
                bool bate;
                if (o.Tipo == 2) bate = _DistSeg(u, v, o) <= _tol;
                else
                {
                    bate = u >= Math.Min(o.U0, o.U1) - _tol && u <= Math.Max(o.U0, o.U1) + _tol
                        && v >= Math.Min(o.V0, o.V1) - _tol && v <= Math.Max(o.V0, o.V1) + _tol;
                    if (bate && o.Tipo == 3)
                        bate = (o.Dentro == null || o.Dentro(u, v)) && (dentro == null || !dentro(u, v));
                }
                if (!bate) continue;
                UltimoTipo = o.Tipo;
                UltimoMotivo = o.Tipo == 1 ? "caixa de texto da tag " + o.Dono.ToString(CultureInfo.InvariantCulture)
                             : o.Tipo == 2 ? "leader da tag " + o.Dono.ToString(CultureInfo.InvariantCulture)
                             : "corpo do alvo " + o.Alvo.ToString(CultureInfo.InvariantCulture);
                return false;
            }
            return true;
        };
    }

    static double _DistSeg(double u, double v, Ob o)
    {
        double du = o.U1 - o.U0, dv = o.V1 - o.V0, l2 = du * du + dv * dv;
        double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((u - o.U0) * du + (v - o.V0) * dv) / l2)) : 0;
        double eu = u - (o.U0 + t * du), ev = v - (o.V0 + t * dv);
        return Math.Sqrt(eu * eu + ev * ev);
    }
}
