using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // Penalidade de uma posicao no reposicionamento final: fora da vista pesa PESO_FORA_VISTA,
        // sobre outra tag pesa o obstaculo de cabeca, mais os conflitos ponderados e o leader em mm.
        private int ScoreCandidatoReposicionamento(double u, double v, List<(double u, double v, TuboEntry e)> tagsPos,
            HashSet<long> ign, bool conflitaTag, bool foraVista, TuboEntry entry)
        {
            int pen = ContarConflitosPonderado(u, v, ign, entry.groupId >= 0);
            if (foraVista) pen += PESO_FORA_VISTA;
            if (conflitaTag) pen += PESO_OBST_HEADTAG;
            return pen + (int)Math.Round(DistMmFolha(u, v, entry.uPipe, entry.vPipe));
        }

        // Distancia em mm de folha da posicao a tag nova mais proxima (fora a propria).
        private double DistVisualAoVizinhoUv(double u, double v, List<TuboEntry> entries, long proprioId)
        {
            double melhor = double.MaxValue;
            foreach (var o in entries)
                if (o != null && o.ElId != proprioId) melhor = Math.Min(melhor, DistMmFolha(u, v, o.uTag, o.vTag));
            return melhor;
        }

        // D-369 na planta: a coluna que fica na faixa entra como condicional (tag em outra vista e o
        // campo com valor); o motivo guarda as alturas, a faixa, a PR e as sondas.
        private bool CondicionalD369NaPlanta(Element tubo, double zBase, double zTopo, double zTopFaixa, double zBotFaixa,
            long origem, bool? sondaBase, bool? sondaTopo, bool colunaVisivel, string onde)
        {
            return EntraCondicionalD369(tubo, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} (z {1:F0}..{2:F0} mm na faixa {3:F0}..{4:F0} mm, PR {5}, sondas {6}/{7}, visivel {8})",
                onde, Ft2Mm(zBase), Ft2Mm(zTopo), Ft2Mm(zBotFaixa), Ft2Mm(zTopFaixa), origem,
                sondaBase?.ToString() ?? "?", sondaTopo?.ToString() ?? "?", colunaVisivel));
        }

        // D-477: a prumada do tubo (os tubos verticais ligados no mesmo eixo, ate D477_SALTOS
        // saltos) tem de subir ao menos D477_EXTENSAO_MIN_M.
        private bool PassaNoTesteDeColunaD477(Element el, out string motivo)
        {
            Curve c = (el.Location as LocationCurve)?.Curve;
            if (c == null) { motivo = "sem curva"; return false; }
            XYZ eixo = c.GetEndPoint(0);
            double zMin = Math.Min(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z), zMax = Math.Max(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z);
            var vis = new HashSet<long> { ElementIdCompat.ValorId(el.Id) };
            var fila = new Queue<(Element e, int salto)>();
            fila.Enqueue((el, 0));
            while (fila.Count > 0)
            {
                var (e, salto) = fila.Dequeue();
                if (salto >= D477_SALTOS) continue;
                foreach (Element n in GetConectados(e, ElementIdCompat.ValorId(e.Id)))
                {
                    if (n == null || !vis.Add(ElementIdCompat.ValorId(n.Id))) continue;
                    Curve cn = (n.Location as LocationCurve)?.Curve;
                    if (cn != null && TuboEhVertical(n))
                    {
                        XYZ p = cn.GetEndPoint(0);
                        if (Math.Sqrt(Math.Pow(p.X - eixo.X, 2) + Math.Pow(p.Y - eixo.Y, 2)) > D477_EIXO_TOL_FT) continue;
                        zMin = Math.Min(zMin, Math.Min(p.Z, cn.GetEndPoint(1).Z));
                        zMax = Math.Max(zMax, Math.Max(p.Z, cn.GetEndPoint(1).Z));
                    }
                    fila.Enqueue((n, salto + 1));
                }
            }
            double extensaoM = Ft2Mm(zMax - zMin) / 1000.0;
            motivo = string.Format(System.Globalization.CultureInfo.InvariantCulture, "prumada de {0:F2} m (minimo {1:F2} m)", extensaoM, D477_EXTENSAO_MIN_M);
            return extensaoM >= D477_EXTENSAO_MIN_M;
        }
    }
}
