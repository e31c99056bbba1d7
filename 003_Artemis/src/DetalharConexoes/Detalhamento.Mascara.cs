using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        // ==================== MASCARA DE PIXELS DA PECA ====================

        /// <summary>
        /// Grade UV da peca desenhada: NU x NV celulas de lado Cel a partir de (U0, V0), linha a
        /// linha (indice j * NU + i). Cheia marca as celulas cobertas pelas faces e curvas; o centro
        /// da celula (i, j) fica em (U0 + (i + 0,5) Cel, V0 + (j + 0,5) Cel).
        /// </summary>
        internal sealed partial class MascaraUv
        {
            public double U0;
            public double V0;
            public double Cel;
            public int NU;
            public int NV;
            public bool[] Cheia;
            public int Cheias;

            public bool Contem(double u, double v)
            {
                int i = (int)Math.Floor((u - U0) / Cel), j = (int)Math.Floor((v - V0) / Cel);
                return i >= 0 && j >= 0 && i < NU && j < NV && Cheia[j * NU + i];
            }

            /// <summary>Distancia (pes) do ponto ate a celula cheia mais perto; 0 dentro; MaxValue sem celula cheia.</summary>
            public double DistUv(double u, double v)
            {
                if (Cheias <= 0) return double.MaxValue;
                if (Contem(u, v)) return 0;
                double melhor = double.MaxValue;
                for (int j = 0; j < NV; j++)
                    for (int i = 0; i < NU; i++)
                    {
                        if (!Cheia[j * NU + i]) continue;
                        // Distancia ate o quadrado da celula, nao ate o centro.
                        double du = Math.Max(0, Math.Max(U0 + i * Cel - u, u - (U0 + (i + 1) * Cel)));
                        double dv = Math.Max(0, Math.Max(V0 + j * Cel - v, v - (V0 + (j + 1) * Cel)));
                        double d = du * du + dv * dv;
                        if (d < melhor) melhor = d;
                    }
                return Math.Sqrt(melhor);
            }

            internal void Marcar(int i, int j)
            {
                if (i < 0 || j < 0 || i >= NU || j >= NV) return;
                int k = j * NU + i;
                if (!Cheia[k]) { Cheia[k] = true; Cheias++; }
            }
        }

        private void ResetMascaraPorVista()
        {
            _mascaraPecas = _mascaraVazias = _mascaraTriangulos = _mascaraTriRecortados = 0;
            _mascaraSubPecas = _mascaraSubComp = _mascaraSubInvisiveis = _mascaraAcimaDoTeto = 0;
            _mascaraTicks = 0;
            _retaMascaraUsada = _retaMascaraSemCorpo = _retaMascaraMantida = 0;
            _pontaRealSemMascara = 0;
        }

        /// <summary>
        /// Rasteriza os triangulos (6 valores UV cada) e os segmentos (4 valores UV cada) numa
        /// mascara de celulas de MASCARA_CEL_MM de folha, com MASCARA_MARGEM_MM de borda; a celula
        /// dobra ate caber em MASCARA_MAX_CELULAS. null sem geometria.
        /// </summary>
        private MascaraUv MontarMascara(List<double> tris, List<double> segs)
        {
            long t0 = Stopwatch.GetTimestamp();
            double uMin = double.MaxValue, vMin = double.MaxValue, uMax = double.MinValue, vMax = double.MinValue;
            void Incluir(List<double> l)
            {
                if (l == null) return;
                for (int k = 0; k + 1 < l.Count; k += 2)
                {
                    uMin = Math.Min(uMin, l[k]); uMax = Math.Max(uMax, l[k]);
                    vMin = Math.Min(vMin, l[k + 1]); vMax = Math.Max(vMax, l[k + 1]);
                }
            }
            Incluir(tris);
            Incluir(segs);
            if (uMin > uMax) return null;
            double cel = MmP(MASCARA_CEL_MM_PADRAO);
            if (!(cel > 0)) return null;
            double margem = MmP(MASCARA_MARGEM_MM);
            uMin -= margem; vMin -= margem; uMax += margem; vMax += margem;
            int nu = (int)Math.Ceiling((uMax - uMin) / cel), nv = (int)Math.Ceiling((vMax - vMin) / cel);
            for (int g = 0; (long)nu * nv > MASCARA_MAX_CELULAS && g < 24; g++)
            {
                cel *= 2;
                nu = (int)Math.Ceiling((uMax - uMin) / cel); nv = (int)Math.Ceiling((vMax - vMin) / cel);
            }
            var m = new MascaraUv { U0 = uMin, V0 = vMin, Cel = cel, NU = Math.Max(1, nu), NV = Math.Max(1, nv) };
            m.Cheia = new bool[m.NU * m.NV];
            if (tris != null)
            {
                for (int k = 0; k + 5 < tris.Count; k += 6)
                    RasterizarTriangulo(m, tris[k], tris[k + 1], tris[k + 2], tris[k + 3], tris[k + 4], tris[k + 5]);
                _mascaraTriangulos += tris.Count / 6;
            }
            if (segs != null)
                for (int k = 0; k + 3 < segs.Count; k += 4)
                    RasterizarSegmento(m, segs[k], segs[k + 1], segs[k + 2], segs[k + 3]);
            _mascaraPecas++;
            if (m.Cheias == 0) _mascaraVazias++;
            _mascaraTicks += Stopwatch.GetTimestamp() - t0;
            return m;
        }

        // Marca as celulas cujo centro cai no triangulo; um triangulo menor que a celula marca a celula do seu centro.
        private static void RasterizarTriangulo(MascaraUv m, double au, double av, double bu, double bv, double cu, double cv)
        {
            int i0 = (int)Math.Floor((Math.Min(au, Math.Min(bu, cu)) - m.U0) / m.Cel), i1 = (int)Math.Floor((Math.Max(au, Math.Max(bu, cu)) - m.U0) / m.Cel);
            int j0 = (int)Math.Floor((Math.Min(av, Math.Min(bv, cv)) - m.V0) / m.Cel), j1 = (int)Math.Floor((Math.Max(av, Math.Max(bv, cv)) - m.V0) / m.Cel);
            double area = (bu - au) * (cv - av) - (bv - av) * (cu - au);
            bool algum = false;
            for (int j = Math.Max(0, j0); j <= Math.Min(m.NV - 1, j1); j++)
                for (int i = Math.Max(0, i0); i <= Math.Min(m.NU - 1, i1); i++)
                {
                    double pu = m.U0 + (i + 0.5) * m.Cel, pv = m.V0 + (j + 0.5) * m.Cel;
                    double w0 = (bu - au) * (pv - av) - (bv - av) * (pu - au);
                    double w1 = (cu - bu) * (pv - bv) - (cv - bv) * (pu - bu);
                    double w2 = (au - cu) * (pv - cv) - (av - cv) * (pu - cu);
                    bool dentro = area >= 0 ? (w0 >= 0 && w1 >= 0 && w2 >= 0) : (w0 <= 0 && w1 <= 0 && w2 <= 0);
                    if (dentro) { m.Marcar(i, j); algum = true; }
                }
            if (!algum)
                m.Marcar((int)Math.Floor(((au + bu + cu) / 3 - m.U0) / m.Cel), (int)Math.Floor(((av + bv + cv) / 3 - m.V0) / m.Cel));
        }

        // Marca as celulas por onde o segmento passa, a passos de meia celula.
        private static void RasterizarSegmento(MascaraUv m, double au, double av, double bu, double bv)
        {
            double len = Math.Sqrt((bu - au) * (bu - au) + (bv - av) * (bv - av));
            int n = Math.Max(1, (int)Math.Ceiling(len / (m.Cel * 0.5)));
            for (int k = 0; k <= n; k++)
            {
                double t = (double)k / n;
                m.Marcar((int)Math.Floor((au + t * (bu - au) - m.U0) / m.Cel), (int)Math.Floor((av + t * (bv - av) - m.V0) / m.Cel));
            }
        }

        /// <summary>
        /// A reta do leader pela mascara da peca: anda pela linha (eixo 0 = horizontal na altura
        /// fixa, 1 = vertical) a partir de origem no sentido dado e devolve em [a, b] o trecho de
        /// corpo que a reta atravessa primeiro. 1 = reta pela mascara; 0 = sem mascara que decida
        /// (o chamador usa a faixa da envoltoria); negativo = a reta nao acha corpo (fica o L).
        /// </summary>
        private int RetaNaMascara(ElementEntry e, int eixo, double fixo, double origem, int sentido, double distAoToque, out double a, out double b)
        {
            a = 0; b = 0;
            SilhuetaAlvo s = null;
            try { s = SilhuetaDoAlvo(e); } catch { }
            MascaraUv m = s != null && s.Ok && s.MascaraDecide ? s.Mascara : null;
            if (m == null || m.Cheias <= 0) return 0;
            int n = eixo == 0 ? m.NU : m.NV;
            int linha = (int)Math.Floor(((eixo == 0 ? fixo : fixo) - (eixo == 0 ? m.V0 : m.U0)) / m.Cel);
            if (linha < 0 || linha >= (eixo == 0 ? m.NV : m.NU))
            {
                // A reta passa fora da grade: so vale manter quando o toque ja esta nela.
                if (distAoToque <= m.Cel) { _retaMascaraMantida++; return RETA_MASC_MANTIDA; }
                _retaMascaraSemCorpo++;
                return RETA_MASC_TROCA_POR_L;
            }
            double base0 = eixo == 0 ? m.U0 : m.V0;
            int inicio = (int)Math.Floor((origem - base0) / m.Cel);
            if (inicio < 0) inicio = sentido > 0 ? 0 : -1;
            if (inicio >= n) inicio = sentido > 0 ? n : n - 1;
            bool Cheia(int k) => eixo == 0 ? m.Cheia[linha * m.NU + k] : m.Cheia[k * m.NU + linha];
            int prim = -1;
            for (int k = inicio; k >= 0 && k < n; k += sentido)
                if (Cheia(k)) { prim = k; break; }
            if (prim < 0)
            {
                if (distAoToque <= m.Cel) { _retaMascaraMantida++; return RETA_MASC_MANTIDA; }
                _retaMascaraSemCorpo++;
                return RETA_MASC_TROCA_POR_L;
            }
            int ult = prim;
            while (ult + sentido >= 0 && ult + sentido < n && Cheia(ult + sentido)) ult += sentido;
            int lo = Math.Min(prim, ult), hi = Math.Max(prim, ult);
            a = base0 + lo * m.Cel;
            b = base0 + (hi + 1) * m.Cel;
            _retaMascaraUsada++;
            return RETA_MASC_CORRIDA;
        }

        // ==================== COLETA DA GEOMETRIA PARA A MASCARA ====================

        /// <summary>Ponto do modelo em UV; com caixa de corte, false quando o ponto fica fora dela.</summary>
        private bool UvNaCaixa(XYZ p, bool temCaixa, Transform inv, out double u, out double v)
        {
            u = v = 0;
            if (temCaixa && inv != null && !DentroDaCaixa(inv.OfPoint(p))) return false;
            UvDePt(p, out u, out v);
            return true;
        }

        private void AcrescentarTriangulo(XYZ a, XYZ b, XYZ c, bool temCaixa, Transform inv, List<double> tris)
        {
            // Teto de triangulos por peca: acima dele a mascara da peca fica de fora.
            if (tris.Count / 6 >= MASCARA_MAX_TRI_PADRAO) { if (!_mascaraTetoPeca) { _mascaraTetoPeca = true; _mascaraAcimaDoTeto++; } return; }
            if (!UvNaCaixa(a, temCaixa, inv, out double au, out double av)
                | !UvNaCaixa(b, temCaixa, inv, out double bu, out double bv)
                | !UvNaCaixa(c, temCaixa, inv, out double cu, out double cv))
            { _mascaraTriRecortados++; return; }
            tris.Add(au); tris.Add(av); tris.Add(bu); tris.Add(bv); tris.Add(cu); tris.Add(cv);
        }

        private void AcrescentarFacesDoSolido(Solid sd, bool temCaixa, Transform inv, Transform sbTransform, List<double> tris)
        {
            foreach (Face f in sd.Faces)
            {
                Mesh ms = null;
                try { ms = f.Triangulate(); } catch { }
                if (ms != null) AcrescentarTriangulosDaMesh(ms, temCaixa, inv, sbTransform, tris);
            }
        }

        private void AcrescentarTriangulosDaMesh(Mesh ms, bool temCaixa, Transform inv, Transform sbTransform, List<double> tris)
        {
            for (int i = 0; i < ms.NumTriangles; i++)
            {
                MeshTriangle t = ms.get_Triangle(i);
                AcrescentarTriangulo(t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2), temCaixa, inv, tris);
            }
        }

        private void AcrescentarSegmentos(IList<XYZ> pts, bool temCaixa, Transform inv, List<double> segs)
        {
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                if (!UvNaCaixa(pts[i], temCaixa, inv, out double au, out double av)
                    | !UvNaCaixa(pts[i + 1], temCaixa, inv, out double bu, out double bv)) continue;
                segs.Add(au); segs.Add(av); segs.Add(bu); segs.Add(bv);
            }
        }

        /// <summary>
        /// Sub-componentes aninhados da conexao (ate 3 niveis): a geometria de cada um entra nos
        /// pontos, faces e segmentos. Devolve quantos sub-componentes entraram.
        /// </summary>
        private int ColetarSubComponentes(Element el, Options opcoes, bool temCaixa, Transform inv,
            List<(double u, double v)> pontos, List<double> tris, List<double> segs, int prof)
        {
            if (!(el is FamilyInstance fi) || prof > 3) return 0;
            int n = 0;
            ICollection<ElementId> ids = null;
            try { ids = fi.GetSubComponentIds(); } catch { }
            if (ids == null) return 0;
            foreach (ElementId id in ids)
            {
                Element sub = _doc.GetElement(id);
                if (sub == null) continue;
                try { if (sub.IsHidden(_vista)) { _mascaraSubInvisiveis++; continue; } } catch { }
                GeometryElement ge = null;
                try { ge = sub.get_Geometry(opcoes); } catch { }
                if (ge != null) { ColetarPontosDeGeometria(ge, temCaixa, inv, pontos, 0, tris, segs); n++; }
                n += ColetarSubComponentes(sub, opcoes, temCaixa, inv, pontos, tris, segs, prof + 1);
            }
            return n;
        }

        /// <summary>
        /// D-107: a mascara do DESENHO (faces e curvas projetadas) entra no resultado logo apos a
        /// coleta, antes do teste de pontos: uma peca com poucas arestas fica com a mascara mesmo sem
        /// silhueta de pontos.
        /// </summary>
        private void EnvolventeDoDesenhoD107(List<double> tris, List<double> segs, SilhuetaAlvo res)
        {
            res.Mascara = MontarMascara(tris, segs);
            res.MascaraDecide = MASCARA_FACES && res.Mascara != null;
        }
    }
}
