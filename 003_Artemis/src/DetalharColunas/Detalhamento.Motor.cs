using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // Caixa orientada do tubo na vista (ObbDeTubo), como obstaculo fisico.
        private ObstaculoRect? ExtrairObbTubo(Element el)
        {
            var obb = Artemis.BackEnd.Detalhamento.ObbDeTubo.Extrair(el, _view);
            if (obb == null) return null;
            var (cU, cV, hLen, hWid, ang) = obb.Value;
            return ObstaculoRect.FromOBB(cU, cV, hLen, hWid, ang, ElementIdCompat.ValorId(el.Id));
        }

        // Ordem de custo de duas combinacoes: violacoes, fora do recorte, nota, maior faixa de
        // leader, soma das faixas e distancia, nessa ordem. Negativo: a primeira e melhor.
        private static int CmpCusto(double aViol, double aForaCrop, double aNota, double aFaixa, double aSomaFaixa, double aDist,
            double bViol, double bForaCrop, double bNota, double bFaixa, double bSomaFaixa, double bDist)
        {
            int c = aViol.CompareTo(bViol);
            if (c == 0) c = aForaCrop.CompareTo(bForaCrop);
            if (c == 0) c = aNota.CompareTo(bNota);
            if (c == 0) c = aFaixa.CompareTo(bFaixa);
            if (c == 0) c = aSomaFaixa.CompareTo(bSomaFaixa);
            if (c == 0 && Math.Abs(aDist - bDist) > LEADER_SEG_MIN_FT) c = aDist.CompareTo(bDist);
            return c;
        }

        // Celulas preenchidas da memoria de pares do cluster.
        private static int CelulasMemo(Dictionary<int, byte>[,] memo, int n)
        {
            int total = 0;
            for (int a = 0; a < n; a++)
                for (int b = 0; b < n; b++)
                    if (memo[a, b] != null) total += memo[a, b].Count;
            return total;
        }

        // Espaca o rascunho do motor de planta: tags na mesma altura ficam lado a lado a passoH,
        // tags no mesmo lado (esquerda/direita) empilham a _vStep centradas no rascunho. A nota
        // soma os conflitos de cada tag; a distancia soma o deslocamento desde o rascunho.
        private (int score, double dist, List<(double u, double v)> pos) BuscaCotasPlanta(List<(double u, double v)> draft,
            double vTopo, double vBase, double uEsqBase, double uDirBase, Func<List<(double u, double v)>, int> scoreRapido, double passoH)
        {
            var pos = new List<(double u, double v)>(draft);
            double vCentro = (vTopo + vBase) / 2;
            bool NoLado(int i) => draft[i].v == vCentro && (draft[i].u == uEsqBase || draft[i].u == uDirBase);
            foreach (var fila in Enumerable.Range(0, draft.Count).GroupBy(i => NoLado(i) ? "L" + draft[i].u : "F" + draft[i].v))
            {
                var idx = fila.ToList();
                if (NoLado(idx[0]))
                {
                    double vPrimeiro = vCentro + (idx.Count - 1) * _vStep / 2;
                    for (int k = 0; k < idx.Count; k++) pos[idx[k]] = (draft[idx[k]].u, vPrimeiro - k * _vStep);
                    continue;
                }
                double uAnterior = double.MinValue;
                foreach (int i in idx.OrderBy(i => draft[i].u).ThenBy(i => i))
                {
                    double u = uAnterior == double.MinValue ? draft[i].u : Math.Max(draft[i].u, uAnterior + passoH);
                    pos[i] = (u, draft[i].v);
                    uAnterior = u;
                }
            }
            int score = 0;
            double dist = 0;
            for (int i = 0; i < pos.Count; i++)
            {
                score += scoreRapido(new List<(double u, double v)> { pos[i] });
                dist += Math.Sqrt(Math.Pow(pos[i].u - draft[i].u, 2) + Math.Pow(pos[i].v - draft[i].v, 2));
            }
            return (score, dist, pos);
        }
    }
}
