using System;
using System.Collections.Generic;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // ====================================================================
        // Leader e corpo da coluna (uma prumada: um circulo na planta, uma faixa vertical no corte)
        // ====================================================================

        // Corpo visivel da coluna em UV.
        private (double uMin, double uMax, double vMin, double vMax) _CorpoColunaUv(TuboEntry e)
        {
            double r = Math.Max(e.raioFt, LEADER_SEG_MIN_FT);
            if (_ehPlanta) return (e.uPipe - r, e.uPipe + r, e.vPipe - r, e.vPipe + r);
            return (e.uPipe - r, e.uPipe + r, Math.Min(e.vBot, e.vTop), Math.Max(e.vBot, e.vTop));
        }

        // Os dois roteamentos de um candidato: horizontal (cotovelo no eixo do tubo, na altura da
        // tag) e vertical (cotovelo sob a tag, na altura do toque). O toque e a altura da tag
        // trazida para o corpo; e reto quando o cotovelo cai sobre a tag ou sobre o toque.
        private List<RoteamentoLeader> RoteamentosValidos(double uTag, double vTag, TuboEntry e)
        {
            var corpo = _CorpoColunaUv(e);
            double vToque = _ehPlanta ? e.vPipe : Math.Max(corpo.vMin, Math.Min(vTag, corpo.vMax));
            double tol = MmP(0.5);
            return new List<RoteamentoLeader>
            {
                new RoteamentoLeader { leaderVertical = false, vToque = vToque, cotU = e.uPipe, cotV = vTag, reto = Math.Abs(vTag - vToque) <= tol },
                new RoteamentoLeader { leaderVertical = true, vToque = vToque, cotU = uTag, cotV = vToque, reto = Math.Abs(uTag - e.uPipe) <= tol },
            };
        }

        // Obstaculos (fora os ignorados) que as duas pernas do leader atravessam.
        private int ConflitoDoRoteamento(RoteamentoLeader r, double uTag, double vTag, TuboEntry e, HashSet<long> ign)
        {
            int n = 0;
            if (_obstaculos == null) return 0;
            foreach (var ob in _obstaculos)
            {
                if (ign != null && ign.Contains(ob.id)) continue;
                if (SegmentoCruzaObstaculoUv(uTag, vTag, r.cotU, r.cotV, ob) || SegmentoCruzaObstaculoUv(r.cotU, r.cotV, e.uPipe, r.vToque, ob)) n++;
            }
            return n;
        }

        private double DistAoCorpoMm(double u, double v, TuboEntry e)
        {
            var corpo = _CorpoColunaUv(e);
            double dx = u < corpo.uMin ? corpo.uMin - u : (u > corpo.uMax ? u - corpo.uMax : 0.0);
            double dy = v < corpo.vMin ? corpo.vMin - v : (v > corpo.vMax ? v - corpo.vMax : 0.0);
            return DistMmFolha(0, 0, dx, dy);
        }

        // A tag (com a margem) sobre o corpo da propria coluna.
        private bool TagSobreProprioCorpo(double u, double v, TuboEntry e)
        {
            var corpo = _CorpoColunaUv(e);
            return u - _meiaU - _margem < corpo.uMax && u + _meiaU + _margem > corpo.uMin
                && v - _meiaV - _margem < corpo.vMax && v + _meiaV + _margem > corpo.vMin;
        }

        // Obstaculos fisicos so somam peso; bater numa anotacao recusa a posicao.
        private bool CorpoAceitavel(double u, double v, HashSet<long> ign, out int nota, out bool bateuEmAnotacao)
        {
            nota = 0;
            bateuEmAnotacao = false;
            if (_obstaculos == null) return true;
            double mU = _meiaU + _margem, mV = _meiaV + _margem;
            foreach (var ob in _obstaculos)
            {
                if (ign != null && ign.Contains(ob.id)) continue;
                if (!ColideTagComObstaculo(u, v, mU, mV, ob)) continue;
                if (!EhFisico(ob.tipo)) { bateuEmAnotacao = true; return false; }
                nota += PesoDoObstaculo(ob.tipo, false);
            }
            return true;
        }

        // As duas pernas do leader de uma possibilidade: tag -> cotovelo -> toque no tubo.
        private static void _PernasDoLeader(PossibilidadeTag p, out (double u, double v) a, out (double u, double v) b, out (double u, double v) c)
        {
            a = (p.u, p.v);
            b = (p.rot.cotU, p.rot.cotV);
            c = (p.uPipe, p.rot.vToque);
        }

        // Duas possibilidades chocam: tags sobrepostas (cc), leaders cruzados ou colados (ll) ou o
        // leader de uma sobre a tag da outra (lc).
        private bool TestarParChoque(PossibilidadeTag a, PossibilidadeTag b, out bool cc, out bool ll, out bool lc)
        {
            cc = b.u - _meiaU - _margem < a.u + _meiaU && b.u + _meiaU + _margem > a.u - _meiaU
              && b.v - _meiaV - _margem < a.v + _meiaV && b.v + _meiaV + _margem > a.v - _meiaV;
            _PernasDoLeader(a, out var a0, out var a1, out var a2);
            _PernasDoLeader(b, out var b0, out var b1, out var b2);
            var pa = new[] { (a0, a1), (a1, a2) };
            var pb = new[] { (b0, b1), (b1, b2) };
            ll = false;
            foreach (var (s0, s1) in pa)
                foreach (var (t0, t1) in pb)
                    ll |= SegmentosSeCruzamUv(s0.u, s0.v, s1.u, s1.v, t0.u, t0.v, t1.u, t1.v)
                       || SegmentosParalelosColados(s0.u, s0.v, s1.u, s1.v, t0.u, t0.v, t1.u, t1.v);
            lc = false;
            if (!ll)
            {
                var caixaB = ObstaculoRect.FromAABB(b.u - _meiaU, b.v - _meiaV, b.u + _meiaU, b.v + _meiaV, 0L, TipoObstaculo.HeadTag);
                var caixaA = ObstaculoRect.FromAABB(a.u - _meiaU, a.v - _meiaV, a.u + _meiaU, a.v + _meiaV, 0L, TipoObstaculo.HeadTag);
                foreach (var (s0, s1) in pa) lc |= SegmentoCruzaObstaculoUv(s0.u, s0.v, s1.u, s1.v, caixaB);
                foreach (var (t0, t1) in pb) lc |= SegmentoCruzaObstaculoUv(t0.u, t0.v, t1.u, t1.v, caixaA);
            }
            return cc || ll || lc;
        }
    }
}
