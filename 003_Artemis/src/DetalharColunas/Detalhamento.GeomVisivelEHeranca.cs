/*
 * Collects 2D points from the visible geometry of Revit elements and tallies how often that
 * geometry replaced a bounding-box area as an obstacle. ColetarPontosDeGeometria walks nested
 * geometry and hands every point list to AcrescentarPontosGeom, which keeps only points inside
 * _sectionBox and converts them with UvDePt into the shared output list. ContarTrocaGeom updates
 * counters that ResumoGeomVisivel later formats into one log line. The remaining members set up
 * negotiation state per column: numbered entries in each column's Universo list, and a
 * HerancaNegociacao with arrays sized to the column count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;
using Artemis.Core;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Appends to saida rather than returning a list, so one list can gather points from
        /// several calls; prof is the nesting depth of instances.
        /// </summary>
        private void ColetarPontosDeGeometria(GeometryElement ge, bool temCaixa, Transform inv, List<(double, double)> saida, int prof)
        {
            // Recursion stops once prof exceeds 3, so starting at 0 at most four levels of nested
            // instances are read.
            if (ge == null || prof > 3)
                return;
            foreach (var go in ge)
            {
                if (go is GeometryInstance gi2)
                {
                    try
                    {
                        // A failure inside one instance is swallowed, so only that instance's
                        // subtree is skipped and its siblings are still read.
                        ColetarPontosDeGeometria(gi2.GetInstanceGeometry(), temCaixa, inv, saida, prof + 1);
                    }
                    catch
                    {
                    }
                }
                else if (go is Solid s)
                {
                    try
                    {
                        foreach (Edge ed in s.Edges)
                        {
                            IList<XYZ> tp = null;
                            try
                            {
                                // A failed tessellation skips only this edge; the outer try covers
                                // errors while enumerating the solid's edges.
                                tp = ed.Tessellate();
                            }
                            catch
                            {
                            }
                            if (tp != null)
                                AcrescentarPontosGeom(tp, temCaixa, inv, saida);
                        }
                    }
                    catch
                    {
                    }
                }
                else if (go is Mesh m2)
                {
                    try
                    {
                        // Mesh vertices are used as they are, without tessellation.
                        AcrescentarPontosGeom(m2.Vertices, temCaixa, inv, saida);
                    }
                    catch
                    {
                    }
                }
                else if (go is Curve cv)
                {
                    try
                    {
                        IList<XYZ> tp = null;
                        try
                        {
                            // Same pattern as solid edges: a curve that cannot be tessellated adds
                            // nothing.
                            tp = cv.Tessellate();
                        }
                        catch
                        {
                        }
                        if (tp != null)
                            AcrescentarPontosGeom(tp, temCaixa, inv, saida);
                    }
                    catch
                    {
                    }
                }
            }
        }

        // so os pontos dentro da caixa visivel (recorta os sweeps que perfuram o lote)
        private void AcrescentarPontosGeom(IList<XYZ> pts, bool temCaixa, Transform inv, List<(double, double)> saida)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                var gp = pts[i];
                if (temCaixa)
                {
                    // The test runs in the box's own frame via inv, and the 1e-6 tolerance keeps
                    // points lying on a face.
                    var q = inv.OfPoint(gp);
                    if (
                        q.X < _sectionBox.Min.X - 1e-6
                        || q.X > _sectionBox.Max.X + 1e-6
                        || q.Y < _sectionBox.Min.Y - 1e-6
                        || q.Y > _sectionBox.Max.Y + 1e-6
                        || q.Z < _sectionBox.Min.Z - 1e-6
                        || q.Z > _sectionBox.Max.Z + 1e-6
                    )
                        continue;
                }
                // The untransformed point gp is converted, not q, so the box only decides which
                // points are kept.
                saida.Add(UvDePt(gp));
            }
        }

        private void ContarTrocaGeom(double areaBb, double areaGeom)
        {
            // A bounding-box area of about zero has no meaningful ratio, so it is only counted as
            // new and the swap counters are left alone.
            if (areaBb <= 1e-12)
            {
                _geomNovoSemBb++;
                return;
            }
            _geomTrocados++;
            // E.g. areaGeom 45 and areaBb 60 give 0.75, counted as shrunk; ratios from 0.9 to 1.1
            // count as swaps but neither shrunk nor grew.
            var razao = areaGeom / areaBb;
            if (razao < 0.9)
            {
                _geomEncolheu++;
                _geomRazaoEncolheuSoma += razao;
            }
            else if (razao > 1.1)
            {
                _geomCresceu++;
                _geomRazaoCresceuSoma += razao;
            }
        }

        private string ResumoGeomVisivel()
        {
            if (!OBST_GEOM_VISIVEL)
                return "  [GEOM] obstaculo pela geometria visivel DESLIGADO (cfg coluna_obstaculo_geometria_visivel=false) — mapa pelo BB/BbVisivel";
            // Mean ratios are 0 when nothing shrank or grew, which avoids dividing by zero.
            var e = _geomEncolheu > 0 ? _geomRazaoEncolheuSoma / _geomEncolheu : 0.0;
            var c = _geomCresceu > 0 ? _geomRazaoCresceuSoma / _geomCresceu : 0.0;
            // Converts Stopwatch ticks to ms; e.g. 25,000,000 ticks at a frequency of 10,000,000
            // gives 2500 ms.
            var ms = _geomTessTicks * 1000.0 / Stopwatch.Frequency;
            // The fallback total is the sum of the four causes listed after it in the message.
            var fb = _geomFbSemGeom + _geomFbSemInversa + _geomFbPoucosPontos + _geomFbErro;
            return string.Format(
                "  [GEOM] obstaculo pela geometria VISIVEL: {0} troca(s) — {1} encolheu(ram) (area media {2:P0} do BB), "
                    + "{3} cresceu(ram) (media {4:P0}), {5} novo(s) sem BB | fallback: {6} (sem-geom {7}, sem-inversa {8}, poucos-pontos {9}, erro {10}) "
                    + "| tesselagem {11:F0} ms — cfg coluna_obstaculo_geometria_visivel",
                _geomTrocados,
                _geomEncolheu,
                e,
                _geomCresceu,
                c,
                _geomNovoSemBb,
                fb,
                _geomFbSemGeom,
                _geomFbSemInversa,
                _geomFbPoucosPontos,
                _geomFbErro,
                ms
            );
        }

        /// <summary>
        /// Created on first read and reused after that.
        /// </summary>
        private ProgressoMotorTags _prog =>
            _progCampo ?? (_progCampo = new ProgressoMotorTags("colunas"));

        private static void AtribuirIdsNego(List<ColunaPosicionada> cols)
        {
            for (int a = 0; a < cols.Count; a++)
            {
                // Ids restart at 0 for each column, so idNego is only unique within that column's
                // Universo list.
                var possD = Universo(cols[a]);
                for (int b = 0; b < possD.Count; b++)
                    possD[b].idNego = b;
            }
        }

        private HerancaNegociacao NovaHerancaNegociacao(List<ColunaPosicionada> cols, bool persistente)
        {
            int n = cols.Count;
            // CelulasMax is never below 10000, even when NEGO_MEMO_MAX is smaller.
            var heranca = new HerancaNegociacao
            {
                Persistente = persistente,
                N = n,
                Tamanho = new int[n],
                Versao = new int[n],
                ConjuntoDe = new int[n],
                CelulasMax = Math.Max(10000, NEGO_MEMO_MAX),
            };
            for (int a = 0; a < n; a++)
            {
                heranca.Tamanho[a] = Universo(cols[a]).Count;
                // -1 marks a column that has not been assigned to any set yet.
                heranca.ConjuntoDe[a] = -1;
            }
            return heranca;
        }
    }
}
