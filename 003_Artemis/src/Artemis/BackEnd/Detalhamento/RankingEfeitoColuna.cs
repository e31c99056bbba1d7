using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    // Solucoes de uma tag de coluna para a previa: a posicao final primeiro, depois as
    // alternativas guardadas que nao repetem uma ja listada (dentro da tolerancia).
    public static class RankingEfeitoColuna
    {
        public static List<AlternativaDeTagColuna> Montar(double uTag, double vTag, bool leaderVertical,
            IList<AlternativaDeTagColuna> alternativas, double tol)
        {
            var r = new List<AlternativaDeTagColuna> { new AlternativaDeTagColuna { uTag = uTag, vTag = vTag, leaderVertical = leaderVertical } };
            if (alternativas == null) return r;
            foreach (var a in alternativas)
            {
                if (a == null) continue;
                if (!r.Exists(s => Math.Abs(s.uTag - a.uTag) <= tol && Math.Abs(s.vTag - a.vTag) <= tol && s.leaderVertical == a.leaderVertical))
                    r.Add(a);
            }
            return r;
        }
    }
}
