/*
 * Computes candidate (U, V) positions, one per element of escopoGrupo.grupo, for several tag
 * layouts (two columns, zigzag, single column, horizontal row, diagonal staircase) around the
 * uEsqBase/uDirBase sides and the vTopo top line, using spacing values read from the owning
 * Detalhamento. Each layout returns a list aligned by index with the group. The side-specific
 * wrappers fix the lado argument of the generic layouts. Two small helper classes measure
 * distances from a candidate point to a reference element or to a neighbour, and filter out those
 * two elements from a candidate tuple list.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        private sealed partial class EscopoBases
        {
            // Divide o grupo em duas colunas pela média de U, cada coluna ordenada de cima para baixo.
            internal List<(double, double)> DuasColunas()
            {
                int total = escopoGrupo.grupo.Count;
                // Average throws on an empty group, so at least one element is required.
                double uMedio = escopoGrupo.grupo.Average(e => e.UEl);
                var esquerda = new List<int>();
                var direita = new List<int>();
                for (int i = 0; i < total; i++)
                {
                    // Elements exactly at the mean go to whichever column is currently shorter, or
                    // to the left one on a tie.
                    if (escopoGrupo.grupo[i].UEl < uMedio)
                        esquerda.Add(i);
                    else if (escopoGrupo.grupo[i].UEl > uMedio)
                        direita.Add(i);
                    else
                        (esquerda.Count <= direita.Count ? esquerda : direita).Add(i);
                }

                // With at least two distinct U values both sides of the mean are filled, so this
                // mainly covers a one-element group. Example: total = 1 gives metade = 1, so the
                // element goes left and the right column stays empty.
                if (esquerda.Count == 0 || direita.Count == 0)
                {
                    var ordenados = Enumerable.Range(0, total).OrderBy(i => escopoGrupo.grupo[i].UEl).ToList();
                    int metade = (total + 1) / 2;
                    esquerda = ordenados.Take(metade).ToList();
                    direita = ordenados.Skip(metade).ToList();
                }

                // Descending V, so index 0 of each column is the topmost element and gets vTopo.
                esquerda.Sort((a, b) => escopoGrupo.grupo[b].VEl.CompareTo(escopoGrupo.grupo[a].VEl));
                direita.Sort((a, b) => escopoGrupo.grupo[b].VEl.CompareTo(escopoGrupo.grupo[a].VEl));

                // Indexed by the original position, so the result stays aligned with escopoGrupo.grupo.
                var posicoes = new (double, double)[total];
                for (int k = 0; k < esquerda.Count; k++)
                    posicoes[esquerda[k]] = (uEsqBase, vTopo - k * escopoGrupo.escopoOrganizar.dono._vStep);
                for (int k = 0; k < direita.Count; k++)
                    posicoes[direita[k]] = (uDirBase, vTopo - k * escopoGrupo.escopoOrganizar.dono._vStep);

                return posicoes.ToList();
            }

            // Zigue-zague: elementos ímpares deslocados lateralmente e meio passo abaixo.
            internal List<(double, double)> ZigueZague(string lado)
            {
                // Any lado other than "esq" selects the right side.
                double uBase = lado == "esq" ? uEsqBase : uDirBase;
                double folga = escopoGrupo.escopoOrganizar.dono.MmP(0.5);
                // Odd elements are shifted one tag width (2 * _meiaU) plus four clearances, toward
                // negative U on the left side and positive U on the right.
                double uDesl = lado == "esq"
                    ? -(escopoGrupo.escopoOrganizar.dono._meiaU * 2d + folga * 4d)
                    : escopoGrupo.escopoOrganizar.dono._meiaU * 2d + folga * 4d;
                return escopoGrupo.grupo.Select((e, i) =>
                {
                    // Elements are paired per row. Example: i = 3 gives row 1, odd, so U = uBase +
                    // uDesl and V = vTopo - _vStep - _vStep / 2.
                    int linha = i / 2;
                    bool impar = i % 2 == 1;
                    double u = impar ? uBase + uDesl : uBase;
                    double v = vTopo - linha * escopoGrupo.escopoOrganizar.dono._vStep - (impar ? escopoGrupo.escopoOrganizar.dono._vStep / 2d : 0d);
                    return (u, v);
                }).ToList();
            }

            // Coluna única alinhada ao lado escolhido.
            internal List<(double, double)> Coluna(string lado)
            {
                double uAlvo = lado == "esq" ? uEsqBase : uDirBase;
                // The i-th element lands i steps of _vStep below vTopo, in group order rather than
                // sorted by V.
                return escopoGrupo.grupo.Select((e, i) => (uAlvo, vTopo - i * escopoGrupo.escopoOrganizar.dono._vStep)).ToList();
            }

            // Linha horizontal acima do topo, sem sobreposição entre tags vizinhas.
            internal List<(double, double)> Linha()
            {
                // Spacing is applied in ascending U, but the result is indexed by the original
                // position, so it stays aligned with escopoGrupo.grupo.
                var ordenados = Enumerable.Range(0, escopoGrupo.grupo.Count).OrderBy(i => escopoGrupo.grupo[i].UEl).ToList();
                var posicoes = new (double, double)[escopoGrupo.grupo.Count];
                // double.MinValue marks that no element has been placed yet, so the first one
                // keeps its own U.
                double uAnterior = double.MinValue;
                foreach (int idx in ordenados)
                {
                    double u = escopoGrupo.grupo[idx].UEl;
                    if (uAnterior != double.MinValue)
                        u = System.Math.Max(u, uAnterior + 2d * escopoGrupo.escopoOrganizar.dono._meiaU + escopoGrupo.escopoOrganizar.dono._espaco);
                    uAnterior = u;
                    // Every element of the row shares one V, above vTopo by _offset plus half a
                    // tag height.
                    posicoes[idx] = (u, vTopo + escopoGrupo.escopoOrganizar.dono._offset + escopoGrupo.escopoOrganizar.dono._meiaV);
                }
                return posicoes.ToList();
            }

            // Escada diagonal partindo do lado escolhido.
            internal List<(double, double)> Escada(string lado)
            {
                double uBase = lado == "esq" ? uEsqBase : uDirBase;
                double folga = escopoGrupo.escopoOrganizar.dono.MmP(0.5);
                // Each step moves one tag width plus clearance outward from the chosen side.
                double uStep = lado == "esq" ? -(escopoGrupo.escopoOrganizar.dono._tagLarg + folga) : escopoGrupo.escopoOrganizar.dono._tagLarg + folga;
                double vStepE = escopoGrupo.escopoOrganizar.dono._meiaV + folga;
                // Example: i = 2 gives U = uBase + 2 * uStep and V = vTopo - 2 * (_meiaV + folga).
                return escopoGrupo.grupo.Select((e, i) => (uBase + i * uStep, vTopo - i * vStepE)).ToList();
            }

            internal List<(double, double)> ZigueZagueEsq() => ZigueZague("esq");

            internal List<(double, double)> ZigueZagueDir() => ZigueZague("dir");

            internal List<(double, double)> ColunaEsq() => Coluna("esq");

            internal List<(double, double)> ColunaDir() => Coluna("dir");

            internal List<(double, double)> EscadaEsq() => Escada("esq");

            internal List<(double, double)> EscadaDir() => Escada("dir");
        }

        private sealed class DistanciaReferencia
        {
            public ElementEntry R;
            public Detalhamento Dono;

            internal double DistanciaAte((double, double) c)
            {
                // Distance from point c to the reference element, computed by DistMmFolha.
                return Dono.DistMmFolha(c.Item1, c.Item2, R.UEl, R.VEl);
            }
        }

        private sealed class DistanciaVizinho
        {
            public ElementEntry X;
            public DistanciaReferencia Referencia;

            internal bool NaoEhReferenciaNemVizinho((double, double, ElementEntry) t)
            {
                // True only when the tuple's element id differs from both the reference element
                // and X; ids are compared through ElementIdCompat.ValorId.
                return ElementIdCompat.ValorId(t.Item3.El.Id) != ElementIdCompat.ValorId(Referencia.R.El.Id)
                    && !(ElementIdCompat.ValorId(t.Item3.El.Id) == ElementIdCompat.ValorId(X.El.Id));
            }

            internal double DistanciaAte((double, double) c)
            {
                // Uses the reference's Dono, so Referencia must be set before this is called.
                return Referencia.Dono.DistMmFolha(c.Item1, c.Item2, X.UEl, X.VEl);
            }
        }
    }
}
