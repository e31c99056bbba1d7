using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Aviso de seta de fluxo inconsistente por junção: os tubos da junção que têm seta
    /// apontam para ela. Gera um aviso por tubo (não um erro).
    /// </summary>
    public static class AvisoDeSeta
    {
        public const string TIPO = "seta de fluxo inconsistente";

        /// <summary>
        /// Tipo para junção em que só um dos tubos tem seta nesta vista.
        /// </summary>
        public const string TIPO_SOZINHA = "seta de fluxo inconsistente: o outro lado nao tem seta nesta vista";

        /// <param name="motoresComSeta">
        /// Nomes dos motores cujas setas contam; setas de outros motores são ignoradas.
        /// null = não aplica o filtro.
        /// </param>
        public static List<ConflitoResidualVista> Montar(IList<JuncaoFluxo> juncoes, IList<SetaNaVista> setas,
            ICollection<string> motoresComSeta,
            double[] R, double[] U, double[] D, double[] O,
            out int juncoesSemSeta)
        {
            juncoesSemSeta = 0;
            var res = new List<ConflitoResidualVista>();
            // A null list yields no warnings and leaves the count of junctions without arrows at
            // 0.
            if (juncoes == null || setas == null) return res;

            // Shared across all junctions, so the one-warning-per-target rule holds for the whole
            // call.
            var jaReportado = new HashSet<long>();
            foreach (var j in juncoes)
            {
                if (j == null || j.Tubos == null) continue;

                // Para cada tubo da junção, escolhe a seta que tem esse tubo como alvo
                // (filtrada pelos motores aceitos, quando houver filtro).
                var votosPraFora = new List<SetaNaVista>();
                foreach (long id in j.Tubos)
                {
                    SetaNaVista melhor = null;
                    foreach (var s in setas)
                    {
                        // Only arrows targeting this pipe and carrying a motor name are
                        // candidates, since the ':' test below reads Motor.
                        if (s == null || s.Alvo != id || s.Motor == null) continue;
                        if (motoresComSeta != null && !motoresComSeta.Contains(s.Motor)) continue;
                        // seta cujo motor não tem ':' substitui a escolhida que tem
                        if (melhor == null || (s.Motor.IndexOf(':') < 0 && melhor.Motor.IndexOf(':') >= 0))
                            melhor = s;
                    }
                    if (melhor != null) votosPraFora.Add(melhor);
                }

                // Junção sem nenhuma seta nesta vista não gera aviso; só entra na contagem 'juncoesSemSeta'
                if (votosPraFora.Count == 0) { juncoesSemSeta++; continue; }

                // With a single arrow at the junction the other side has none in this view, so the
                // more specific type is used.
                bool soUmComSeta = votosPraFora.Count == 1;
                foreach (var s in votosPraFora)
                {
                    // um aviso por alvo de seta, para não empilhar avisos no mesmo ponto
                    if (!jaReportado.Add(s.Alvo)) continue;

                    var c = new ConflitoResidualVista
                    {
                        MotorA = "fluxo",
                        MotorB = "fluxo",
                        Tipo = soUmComSeta ? TIPO_SOZINHA : TIPO,
                        AlvoA = s.Alvo,
                        AlvoB = j.Juncao,
                        TagA = s.TagId,
                        U = s.U, V = s.V,
                        RaioPes = Math.Max(s.MeiaLen, s.MeiaAlt),
                        Aviso = true,
                    };

                    // Posição no modelo: (U,V) da vista projetado nos eixos R/U, mais a profundidade em D
                    if (R != null && U != null)
                    {
                        // Depth along the view direction is the dot product D·O; with no D or O
                        // the point stays in the view plane at depth 0.
                        double dd = D != null && O != null ? D[0] * O[0] + D[1] * O[1] + D[2] * O[2] : 0;
                        double dx = D != null ? D[0] : 0, dy = D != null ? D[1] : 0, dz = D != null ? D[2] : 0;
                        // Example: R=(1,0,0), U=(0,0,1), D=(0,-1,0), O=(0,-5,0), (U,V)=(2,3) gives
                        // dd=5 and X=2, Y=-5, Z=3.
                        c.X = R[0] * s.U + U[0] * s.V + dx * dd;
                        c.Y = R[1] * s.U + U[1] * s.V + dy * dd;
                        c.Z = R[2] * s.U + U[2] * s.V + dz * dd;
                    }

                    res.Add(c);
                }
            }
            return res;
        }
    }
}
