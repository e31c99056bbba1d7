/*
 * Works out where pipe tags sit against the view's limits. IgnorarNoMeioClassicoTubo widens a
 * pipe's ignore set with parallel pipes and ducts that overlap its middle placement. It caches the
 * result per set and tag width and feeds the counters that ResumoMeioParaleloD343 reports. The
 * side helpers turn a model position into the sides to try and mirror offsets for the opposite
 * side. LerCaixaDeCorteTuboD294 stores the 3D section box in the form ClipSegmentoNaCaixaTubo
 * takes, and the crop outline helpers give the screen polygons that FolgaDaCaixaNoRecorteTubo and
 * the slide searches measure tag boxes against. RegistrarCabecasD296 must run before
 * CaixaFinalDaTagD296 for a tag's final box to come from its plan and from how far its head moved.
 */
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.Acesso;
using DetalharTubos;

namespace DetalharTubos
{
    public partial class Detalhamento
    {

        // Meio clássico: tubos/dutos paralelos sobrepostos na tela entram no conjunto ignorado.
        private HashSet<long> IgnorarNoMeioClassicoTubo(HashSet<long> ignorar, double uMid, double vMid, double duPipe, double dvPipe, double lenUv, double raio, double larguraTag = 0d)
        {
            // Returns the ignore set widened with each other pipe or duct obstacle that
            // ParaleloSobrepostoNaTelaTubo reports as parallel and overlapping. The caller's set
            // is never modified, and any exception returns it unchanged.
            try
            {
                HashSet<long> emCache;
                // The cache key is the set instance plus larguraTag. HashSet compares by
                // reference, so only a repeated call with the same set object and tag width hits
                // it, and the other geometric arguments are not part of the key. A null set is
                // never cached.
                Tuple<HashSet<long>, double> chave = ignorar != null ? Tuple.Create(ignorar, larguraTag) : null;
                if (chave != null && _ignorarMeioCacheD343 != null && _ignorarMeioCacheD343.TryGetValue(chave, out emCache))
                {
                    // A stored null means no parallel neighbour was found, so the original set is
                    // returned.
                    return emCache ?? ignorar;
                }
                HashSet<long> ampliado = null;
                foreach (ObstaculoRect obst in _obstaculos)
                {
                    // Obstacles already ignored, without a label, or labelled other than "tubo" or
                    // "duto" are not candidates.
                    if (ignorar != null && ignorar.Contains(obst.id))
                        continue;
                    string rotulo;
                    if (_rotuloObst == null || !_rotuloObst.TryGetValue(obst.id, out rotulo))
                        continue;
                    if (rotulo != "tubo" && rotulo != "duto")
                        continue;
                    // Only obstacles listed in _obbComEixoD343 take part; the others are passed
                    // with _meioIdsSemEixoD343 to ContarIdD343 so the summary can report them.
                    if (_obbComEixoD343 == null || !_obbComEixoD343.Contains(obst.id))
                    {
                        ContarIdD343(ref _meioIdsSemEixoD343, obst.id);
                        continue;
                    }
                    // Pipes use the obstacle's own half-height. Ducts replace it with
                    // MeiaLarguraVisivelDutoD343 for the pipe direction (duPipe, dvPipe), and a
                    // NaN there skips the duct and records it in _meioIdsDutoSemLadoD343.
                    double meiaAltura = obst.hV;
                    if (rotulo == "duto")
                    {
                        meiaAltura = MeiaLarguraVisivelDutoD343(obst.id, duPipe, dvPipe);
                        if (double.IsNaN(meiaAltura))
                        {
                            ContarIdD343(ref _meioIdsDutoSemLadoD343, obst.id);
                            continue;
                        }
                    }
                    // The tag's middle is given by its centre (uMid, vMid), direction, half the
                    // screen length lenUv and the radius. The obstacle is given by its centre,
                    // rotation, half-length hU and the half-height chosen above.
                    if (ParaleloSobrepostoNaTelaTubo(uMid, vMid, duPipe, dvPipe, lenUv / 2d, raio, obst.cU, obst.cV, obst.cosA, obst.sinA, obst.hU, meiaAltura, 2d, larguraTag))
                    {
                        // The copy is made on the first hit, so a call with no match allocates
                        // nothing and returns the input instance.
                        if (ampliado == null)
                        {
                            ampliado = ignorar != null ? new HashSet<long>(ignorar) : new HashSet<long>();
                        }
                        // Add returns false for a repeated id, so each newly added obstacle is
                        // recorded once per call.
                        if (ampliado.Add(obst.id))
                        {
                            ContarIdD343(ref _meioIdsParalelosD343, obst.id);
                        }
                    }
                }
                // Only the first id enumerated from ignorar is recorded in _meioTubosD343, and
                // only when at least one parallel obstacle was added.
                if (ampliado != null && ignorar != null)
                {
                    foreach (long idTubo in ignorar)
                    {
                        ContarIdD343(ref _meioTubosD343, idTubo);
                        break;
                    }
                }
                if (chave != null)
                {
                    if (_ignorarMeioCacheD343 == null)
                    {
                        _ignorarMeioCacheD343 = new Dictionary<Tuple<HashSet<long>, double>, HashSet<long>>();
                    }
                    // Null is stored too, so a miss is remembered as well as a hit.
                    _ignorarMeioCacheD343[chave] = ampliado;
                }
                return ampliado ?? ignorar;
            }
            catch
            {
                return ignorar;
            }
        }

        /// <summary>
        /// Null-tolerant size used by the summary, so sets never created count as zero.
        /// </summary>
        private static int Contagem(HashSet<long> conjunto)
        {
            if (conjunto != null)
            {
                return conjunto.Count;
            }
            return 0;
        }

        private string ResumoMeioParaleloD343()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Placeholders 0 to 4 take, in order: parallel obstacles, pipes that had some,
            // obstacles without a screen axis, ducts without a visible width, and the
            // _meioSegundoTempoD343 counter.
            string formato = "  [TUBO-MEIO-PARALELO] (16/10, D-343 itens K/M/N) Meio: {0} tubo(s)/duto(s) paralelo(s) sobreposto(s) na tela fora do obstaculo, em {1} tubo(s) | {2} obstaculo(s) 'tubo'/'duto' sem eixo na tela (AABB de reserva, toco ou bolha) ficaram | {3} duto(s) sem a largura visivel ficaram (ids distintos) | (P.1) {4} Meio(s) aceito(s) no 2o tempo (os paralelos com trecho livre fechavam o eixo)";
            return string.Format(inv, formato,
                Contagem(_meioIdsParalelosD343),
                Contagem(_meioTubosD343),
                Contagem(_meioIdsSemEixoD343),
                Contagem(_meioIdsDutoSemLadoD343),
                _meioSegundoTempoD343);
        }

        /// <summary>
        /// Tests the flip rule with a unit offset: OffsetDoLadoClassicoTubo gives -1 only when the
        /// model side is non-zero and differs from sinal, and then the plan's millimetre offset is
        /// negated. Each call toggles the sign, so a second call with the same sides restores it.
        /// </summary>
        private static void EspelharOffsetDoPlanoClassicoTubo(Plano plano, int sinalModelo, int sinal)
        {
            if (plano != null && OffsetDoLadoClassicoTubo(1d, sinalModelo, sinal) < 0d)
            {
                plano.OffsetMm = -plano.OffsetMm;
            }
        }

        /// <summary>
        /// Maps each variant list to the position text at the same index, stopping at the shorter
        /// array and skipping null lists and empty texts. Keys are list instances, and List
        /// compares by reference, so lookups only find the very same objects. Errors are swallowed
        /// and leave earlier entries in place.
        /// </summary>
        private void RegistrarPosicoesDasVariantesTubo(List<SymClass>[] variantes, string[] posicoes)
        {
            try
            {
                if (variantes == null || posicoes == null)
                {
                    return;
                }
                if (_posicaoDaVarianteTubo == null)
                {
                    _posicaoDaVarianteTubo = new Dictionary<object, string>();
                }
                for (int i = 0; i < variantes.Length && i < posicoes.Length; i++)
                {
                    if (variantes[i] != null && !string.IsNullOrEmpty(posicoes[i]))
                    {
                        _posicaoDaVarianteTubo[variantes[i]] = posicoes[i];
                    }
                }
            }
            catch
            {
            }
        }

        private string PosicaoDaVarianteClassicoTubo(List<SymClass> variantList)
        {
            // Returns null when the list, the map or the entry is missing; a null position gives
            // side 0 in SinalDoModeloClassicoTubo.
            string posicao;
            if (variantList == null || _posicaoDaVarianteTubo == null || !_posicaoDaVarianteTubo.TryGetValue(variantList, out posicao))
            {
                return null;
            }
            return posicao;
        }

        /// <summary>
        /// Model side as a sign: null or empty gives 0, a position normalised to "abaixo" gives -1,
        /// "meio" gives 0, and every other text gives +1.
        /// </summary>
        internal static int SinalDoModeloClassicoTubo(string posicao)
        {
            if (string.IsNullOrEmpty(posicao))
            {
                return 0;
            }
            string normalizada = NormalizarPosTubo(posicao);
            if (normalizada == "abaixo")
            {
                return -1;
            }
            return normalizada == "meio" ? 0 : 1;
        }

        /// <summary>
        /// Lists the sides to try, model side first. "meio" gives {0}, or {0, 1, -1} with fallback.
        /// A null or empty position (sign 0) gives {1, -1} either way. Otherwise the result is {s}
        /// or {s, -s}; for example, "abaixo" with fallback gives {-1, 1}.
        /// </summary>
        internal static int[] LadosDoModeloClassicoTubo(string posicao, bool fallback)
        {
            if (!string.IsNullOrEmpty(posicao) && NormalizarPosTubo(posicao) == "meio")
            {
                if (!fallback)
                {
                    return new int[] { 0 };
                }
                return new int[] { 0, 1, -1 };
            }
            int sinal = SinalDoModeloClassicoTubo(posicao);
            if (sinal == 0)
            {
                return new int[] { 1, -1 };
            }
            if (!fallback)
            {
                return new int[] { sinal };
            }
            return new int[] { sinal, -sinal };
        }

        /// <summary>
        /// Side 0 centres the tag on the pipe through PosicaoTagTubo.CentroDaCaixaComOffset with
        /// the "meio" position; other sides keep or mirror offFt as OffsetDoLadoClassicoTubo
        /// decides.
        /// </summary>
        internal static double OffsetDoMeioOuLadoClassicoTubo(double offFt, int sinalModelo, int sinal, double raio, double h, double offV, double margem)
        {
            if (sinal == 0)
            {
                return PosicaoTagTubo.CentroDaCaixaComOffset("meio", raio, h, offV, margem, offFt);
            }
            return OffsetDoLadoClassicoTubo(offFt, sinalModelo, sinal);
        }

        /// <summary>
        /// Mirrors the offset when the tried side differs from a non-zero model side. With offFt
        /// 0.5, model -1 and side 1 the result is -0.5; model 0, or a side equal to the model,
        /// keeps 0.5.
        /// </summary>
        internal static double OffsetDoLadoClassicoTubo(double offFt, int sinalModelo, int sinal)
        {
            if (sinalModelo != 0 && sinal != sinalModelo)
            {
                return -offFt;
            }
            return offFt;
        }

        // Recorte do segmento pela caixa (coordenadas locais da caixa: min xyz, max xyz).
        internal static bool ClipSegmentoNaCaixaTubo(double ax, double ay, double az, double bx, double by, double bz, double[] caixa, out double s0, out double s1)
        {
            // Parametric clip of the segment A→B against the box in its local frame
            // (Liang–Barsky): s0 and s1 are the fractions of A→B kept inside. A null array or one
            // shorter than 6 keeps the whole segment.
            s0 = 0d;
            s1 = 1d;
            if (caixa == null || caixa.Length < 6)
            {
                return true;
            }
            double[] origem = new double[] { ax, ay, az };
            double[] delta = new double[] { bx - ax, by - ay, bz - az };
            for (int eixo = 0; eixo < 3; eixo++)
            {
                double minimo = caixa[eixo];
                double maximo = caixa[3 + eixo];
                // For each axis both faces are tested as p·s ≤ q: the min face with p = -d, q = a
                // - min, and the max face with p = d, q = max - a. Example on x with a = -1, b = 3
                // and box [0, 2]: the min face gives s ≥ 0.25 and the max face gives s ≤ 0.75.
                double[] ps = new double[] { -delta[eixo], delta[eixo] };
                double[] qs = new double[] { origem[eixo] - minimo, maximo - origem[eixo] };
                for (int lado = 0; lado < 2; lado++)
                {
                    double p = ps[lado];
                    double q = qs[lado];
                    // A segment parallel to the slab survives only if its origin lies inside it,
                    // within 1e-12.
                    if (Math.Abs(p) < 1e-15)
                    {
                        if (q < -1e-12)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        double r = q / p;
                        // A negative p is an entry face and can only raise s0; a positive p is an
                        // exit face and can only lower s1.
                        if (p < 0d)
                        {
                            if (r > s0)
                            {
                                s0 = r;
                            }
                        }
                        else if (r < s1)
                        {
                            s1 = r;
                        }
                        // Entering after leaving means the segment misses the box.
                        if (s0 > s1)
                        {
                            return false;
                        }
                    }
                }
            }
            // A kept piece no longer than 1e-12 of the segment, such as one touching only a
            // corner, counts as missed.
            return s1 - s0 > 1e-12;
        }

        /// <summary>
        /// Visible part of a pipe as fractions t0..t1 of its screen segment (u0,v0)→(u1,v1). First
        /// the model endpoints aL, bL, in box-local coordinates, are clipped to the section box;
        /// then the surviving screen piece is clipped to the crop polygons by
        /// TrechoVisivelNoRecorteTubo. In corte, bit 1 means the box trimmed it and bit 2 means the
        /// crop did.
        /// </summary>
        internal static bool TrechoVisivelComCaixaTubo(double u0, double v0, double u1, double v1, double[] aL, double[] bL, double[] caixa, IList<double[]> polis, out double t0, out double t1, out int corte)
        {
            t0 = 0d;
            t1 = 1d;
            corte = 0;
            double s0 = 0d;
            double s1 = 1d;
            if (caixa != null && aL != null && bL != null && aL.Length >= 3 && bL.Length >= 3)
            {
                if (!ClipSegmentoNaCaixaTubo(aL[0], aL[1], aL[2], bL[0], bL[1], bL[2], caixa, out s0, out s1))
                {
                    corte = 1;
                    return false;
                }
                if (s0 > 1e-09 || s1 < 0.999999999)
                {
                    corte |= 1;
                }
            }
            double du = u1 - u0;
            double dv = v1 - v0;
            double r0, r1;
            // The box fractions s0 and s1 are reused on the screen segment, so the crop only sees
            // the piece the box left.
            if (!TrechoVisivelNoRecorteTubo(u0 + du * s0, v0 + dv * s0, u0 + du * s1, v0 + dv * s1, polis, out r0, out r1))
            {
                corte |= 2;
                return false;
            }
            if (r0 > 1e-09 || r1 < 0.999999999)
            {
                corte |= 2;
            }
            // Crop fractions r0..r1 are relative to the box piece and are composed back onto the
            // whole segment: s 0.25..0.75 with r 0.2..1 gives t 0.35..0.75.
            t0 = s0 + (s1 - s0) * r0;
            t1 = s0 + (s1 - s0) * r1;
            return t1 - t0 > 1e-12;
        }

        /// <summary>
        /// Screen rectangle enclosing the crop box. Each of the 8 local corners (bit 0 picks x, bit
        /// 1 y, bit 2 z from min or max) is moved to model space by origem and the basis bx, by,
        /// bz, then projected on right and up. The result is four u,v pairs in the order
        /// (uMin,vMin), (uMax,vMin), (uMax,vMax), (uMin,vMax).
        /// </summary>
        internal static double[] PoligonoDoCropBoxTubo(double[] min, double[] max, double[] origem, double[] bx, double[] by, double[] bz, double[] right, double[] up)
        {
            double uMin = double.MaxValue;
            double vMin = double.MaxValue;
            double uMax = double.MinValue;
            double vMax = double.MinValue;
            for (int vertice = 0; vertice < 8; vertice++)
            {
                double lx = (vertice & 1) == 0 ? min[0] : max[0];
                double ly = (vertice & 2) == 0 ? min[1] : max[1];
                double lz = (vertice & 4) == 0 ? min[2] : max[2];
                double x = origem[0] + bx[0] * lx + by[0] * ly + bz[0] * lz;
                double y = origem[1] + bx[1] * lx + by[1] * ly + bz[1] * lz;
                double z = origem[2] + bx[2] * lx + by[2] * ly + bz[2] * lz;
                double u = x * right[0] + y * right[1] + z * right[2];
                double v = x * up[0] + y * up[1] + z * up[2];
                if (u < uMin)
                {
                    uMin = u;
                }
                if (u > uMax)
                {
                    uMax = u;
                }
                if (v < vMin)
                {
                    vMin = v;
                }
                if (v > vMax)
                {
                    vMax = v;
                }
            }
            return new double[] { uMin, vMin, uMax, vMin, uMax, vMax, uMin, vMax };
        }

        // Contorno convexo (na tela) dos 8 vértices da caixa de corte.
        internal static double[] ContornoDaCaixaDeCorteTubo(double[] min, double[] max, double[] origem, double[] bx, double[] by, double[] bz, double[] right, double[] up)
        {
            // The same corners as in PoligonoDoCropBoxTubo are projected, but the exact convex
            // outline is kept, so a rotated box gives its true screen shape rather than the
            // enclosing rectangle.
            List<double[]> pontos = new List<double[]>(8);
            for (int vertice = 0; vertice < 8; vertice++)
            {
                double lx = (vertice & 1) == 0 ? min[0] : max[0];
                double ly = (vertice & 2) == 0 ? min[1] : max[1];
                double lz = (vertice & 4) == 0 ? min[2] : max[2];
                double x = origem[0] + bx[0] * lx + by[0] * ly + bz[0] * lz;
                double y = origem[1] + bx[1] * lx + by[1] * ly + bz[1] * lz;
                double z = origem[2] + bx[2] * lx + by[2] * ly + bz[2] * lz;
                pontos.Add(new double[] { x * right[0] + y * right[1] + z * right[2], x * up[0] + y * up[1] + z * up[2] });
            }
            // Monotone chain: points are sorted by u then v, the lower hull is built left to right
            // and the upper hull right to left.
            pontos.Sort((a, b) => a[0] != b[0] ? a[0].CompareTo(b[0]) : a[1].CompareTo(b[1]));
            Func<double[], double[], double[], double> cruz = (o, a, b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
            List<double[]> casco = new List<double[]>(16);
            for (int i = 0; i < pontos.Count; i++)
            {
                // A turn that is not strictly left (cross product ≤ 1e-12) drops the last hull
                // point. This removes collinear and repeated corners, such as the pairs that
                // coincide when a box edge points at the viewer.
                while (casco.Count >= 2 && cruz(casco[casco.Count - 2], casco[casco.Count - 1], pontos[i]) <= 1e-12)
                {
                    casco.RemoveAt(casco.Count - 1);
                }
                casco.Add(pontos[i]);
            }
            // The upper pass may not pop into the lower hull it starts from.
            int limiteSuperior = casco.Count + 1;
            for (int i = pontos.Count - 2; i >= 0; i--)
            {
                while (casco.Count >= limiteSuperior && cruz(casco[casco.Count - 2], casco[casco.Count - 1], pontos[i]) <= 1e-12)
                {
                    casco.RemoveAt(casco.Count - 1);
                }
                casco.Add(pontos[i]);
            }
            // The last point added is the first sorted point again; dropping it leaves each vertex
            // once, in counter-clockwise order.
            casco.RemoveAt(casco.Count - 1);
            // A box seen edge-on collapses to a segment and yields no polygon.
            if (casco.Count < 3)
            {
                return null;
            }
            double[] contorno = new double[casco.Count * 2];
            for (int i = 0; i < casco.Count; i++)
            {
                contorno[2 * i] = casco[i][0];
                contorno[2 * i + 1] = casco[i][1];
            }
            return contorno;
        }

        /// <summary>
        /// Reads the active 3D view's section box into _caixaCorteTubo as local min xyz then max
        /// xyz, and its inverse transform into _caixaCorteTuboInv. Returns a status fragment for
        /// the log text.
        /// </summary>
        private string LerCaixaDeCorteTuboD294(View3D v3)
        {
            // Cleared first, so a box from an earlier view never survives a view without one or a
            // failed read.
            _caixaCorteTubo = null;
            _caixaCorteTuboInv = null;
            try
            {
                if (v3 == null || !v3.IsSectionBoxActive)
                {
                    return " | 3D sem caixa de corte";
                }
                BoundingBoxXYZ caixa = v3.GetSectionBox();
                if (caixa == null)
                {
                    return " | caixa de corte sem leitura";
                }
                // A missing transform is treated as identity, so min and max are taken as model
                // coordinates.
                _caixaCorteTuboInv = caixa.Transform != null ? caixa.Transform.Inverse : Transform.Identity;
                _caixaCorteTubo = new double[] { caixa.Min.X, caixa.Min.Y, caixa.Min.Z, caixa.Max.X, caixa.Max.Y, caixa.Max.Z };
                return " | + CAIXA DE CORTE do 3D (o trecho do tubo)";
            }
            catch (Exception ex)
            {
                _caixaCorteTubo = null;
                _caixaCorteTuboInv = null;
                return " | caixa de corte FALHOU (" + ex.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Label for log text. ViewPlan is checked before View3D and ViewSection, and any other
        /// view is "vista".
        /// </summary>
        private string TipoDaVistaRecorteD294()
        {
            if (_view is ViewPlan)
            {
                return "planta";
            }
            if (_view is View3D)
            {
                return "3D";
            }
            if (_view is ViewSection)
            {
                return "corte/elevacao";
            }
            return "vista";
        }

        // Folga em mm lida da configuração, limitada a [0, 5]; padrão 1 mm.
        internal static double FolgaRecorteTuboDoCfg(string bruto)
        {
            // Accepts a comma or a point as decimal mark: "2,5" gives 2.5, "7" is capped to 5 and
            // "-1" is raised to 0. Null, blank, non-numeric, NaN or infinite text gives the 1 mm
            // default.
            double valor;
            if (double.TryParse((bruto ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out valor) && !double.IsNaN(valor) && !double.IsInfinity(valor))
            {
                return Math.Max(0d, Math.Min(5d, valor));
            }
            return 1d;
        }

        /// <summary>
        /// Loads "tubo_recorte_folga_mm" into _folgaRecorteTuboMm and its MmP conversion into
        /// _folgaRecorteTuboFt. A failed read falls back to the 1 mm default; a failed conversion
        /// leaves the feet value NaN while the millimetre value stays set.
        /// </summary>
        private void CarregarFolgaRecorteTubo()
        {
            string bruto = null;
            try
            {
                bruto = LerStrCfgTubo("tubo_recorte_folga_mm", "");
            }
            catch
            {
                bruto = null;
            }
            _folgaRecorteTuboMm = FolgaRecorteTuboDoCfg(bruto);
            try
            {
                _folgaRecorteTuboFt = MmP(_folgaRecorteTuboMm);
            }
            catch
            {
                _folgaRecorteTuboFt = double.NaN;
            }
        }

        // Positiva: distância da caixa girada à borda do recorte (caixa dentro).
        // Negativa: quanto a caixa passa para fora do recorte.
        internal static double FolgaDaCaixaNoRecorteTubo(double cU, double cV, double cT, double sT, double hL, double hA, IList<double[]> polis)
        {
            // With no crop polygons nothing can be outside, so the margin is unbounded.
            if (polis == null || polis.Count == 0)
            {
                return double.PositiveInfinity;
            }
            // The direction (cT, sT) is normalised; a zero vector means an unrotated box along u.
            double norma = Math.Sqrt(cT * cT + sT * sT);
            if (norma < 1e-12)
            {
                cT = 1d;
                sT = 0d;
            }
            else
            {
                cT /= norma;
                sT /= norma;
            }
            // When CaixaDentroDoRecorteTubo accepts the box, the margin is the smallest distance
            // from the rotated box to any edge of any polygon, as measured by
            // GeometriaTagGirada.DistanciaObbSegmento. Polygons with fewer than three vertices are
            // skipped, and if none is usable the result is infinite.
            if (CaixaDentroDoRecorteTubo(cU, cV, cT, sT, hL, hA, polis))
            {
                double menor = double.MaxValue;
                foreach (double[] poli in polis)
                {
                    if (poli == null || poli.Length < 6)
                        continue;
                    int n = poli.Length / 2;
                    for (int i = 0; i < n; i++)
                    {
                        int prox = (i + 1) % n;
                        double dist = GeometriaTagGirada.DistanciaObbSegmento(cU, cV, cT, sT, hL, hA, poli[2 * i], poli[2 * i + 1], poli[2 * prox], poli[2 * prox + 1]);
                        if (dist < menor)
                        {
                            menor = dist;
                        }
                    }
                }
                if (menor != double.MaxValue)
                {
                    return menor;
                }
                return double.PositiveInfinity;
            }
            // Outside case: the corners of the rotated box come from half-length hL along (cT, sT)
            // and half-height hA along the perpendicular (-sT, cT).
            double lu = cT * hL;
            double lv = sT * hL;
            double au = -sT * hA;
            double av = cT * hA;
            double[] cantos = new double[] { cU - lu - au, cV - lv - av, cU + lu - au, cV + lv - av, cU + lu + au, cV + lv + av, cU - lu + au, cV - lv + av };
            double melhorExcesso = double.MaxValue;
            foreach (double[] poli in polis)
            {
                if (poli == null || poli.Length < 6)
                    continue;
                int n = poli.Length / 2;
                double excesso = 0d;
                // For one polygon, the excess is the largest distance from a corner outside it to
                // that polygon's nearest edge; corners inside or on the border add nothing.
                for (int c = 0; c < 4; c++)
                {
                    double pu = cantos[2 * c];
                    double pv = cantos[2 * c + 1];
                    if (PontoNoPoligonoOuBordaTubo(pu, pv, poli))
                        continue;
                    double menorDist = double.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        int prox = (i + 1) % n;
                        double x0 = poli[2 * i];
                        double y0 = poli[2 * i + 1];
                        double ex = poli[2 * prox] - x0;
                        double ey = poli[2 * prox + 1] - y0;
                        double comp2 = ex * ex + ey * ey;
                        // The closest point on edge i comes from projecting the corner and
                        // clamping t to [0, 1]; a zero-length edge uses its start point.
                        double t = comp2 > 0d ? Math.Max(0d, Math.Min(1d, ((pu - x0) * ex + (pv - y0) * ey) / comp2)) : 0d;
                        double dx = x0 + ex * t - pu;
                        double dy = y0 + ey * t - pv;
                        double dist = Math.Sqrt(dx * dx + dy * dy);
                        if (dist < menorDist)
                        {
                            menorDist = dist;
                        }
                    }
                    if (menorDist > excesso)
                    {
                        excesso = menorDist;
                    }
                }
                // The polygon needing the smallest shift wins: excess 0.3 in one polygon and 1.2
                // in another returns -0.3.
                if (excesso < melhorExcesso)
                {
                    melhorExcesso = excesso;
                }
            }
            // An outside box never returns zero or more. A tiny or unmeasurable excess becomes
            // -1e-09, so a caller comparing against a non-negative folga still sees it as outside.
            if (melhorExcesso == double.MaxValue || melhorExcesso < 1e-09)
            {
                return -1e-09;
            }
            return -melhorExcesso;
        }

        /// <summary>
        /// Looks for a shift s along (dU, dV) that gives the box at least folga of margin in the
        /// crop. A box already within the margin returns s = 0 without calling aceita.
        /// </summary>
        internal static bool DeslizeParaDentroDoRecorteTubo(double cU, double cV, double cT, double sT, double hL, double hA, double dU, double dV, IList<double[]> polis, double folga, double passo, double alcance, Func<double, bool> aceita, out double s)
        {
            s = 0d;
            if (FolgaDaCaixaNoRecorteTubo(cU, cV, cT, sT, hL, hA, polis) >= folga - 1e-09)
            {
                return true;
            }
            double norma = Math.Sqrt(dU * dU + dV * dV);
            // A zero direction or step leaves nothing to try.
            if (norma < 1e-12 || passo <= 1e-12)
            {
                return false;
            }
            dU /= norma;
            dV /= norma;
            // Tries offsets +passo, -passo, +2·passo, -2·passo and so on, up to alcance, so the
            // smallest shift wins and the positive side wins ties. With alcance 1 and passo 0.25,
            // 8 tests reach ±1.
            int passos = (int)Math.Floor(alcance / passo + 1e-09);
            for (int k = 1; k <= passos; k++)
            {
                for (int lado = 0; lado < 2; lado++)
                {
                    double desloc = (lado == 0 ? 1d : -1d) * k * passo;
                    if (FolgaDaCaixaNoRecorteTubo(cU + dU * desloc, cV + dV * desloc, cT, sT, hL, hA, polis) < folga - 1e-09)
                        continue;
                    // aceita can veto a position that fits the crop; the search then goes on to
                    // the next offset.
                    if (aceita == null || aceita(desloc))
                    {
                        s = desloc;
                        return true;
                    }
                }
            }
            // Nothing fitted, so the result is false with s = 0.
            return false;
        }

        // Quanto a caixa girada passa das pontas do trecho (a0 → a1), medido ao longo do trecho.
        internal static double ExcessoAlemDoTrechoTubo(double cU, double cV, double cT, double sT, double hL, double hA, double a0U, double a0V, double a1U, double a1V)
        {
            // The trecho axis is the unit vector e; proj is the centre's distance along it from
            // a0, and meiaExtensao is the rotated box's half-extent along it. Example: a trecho 10
            // long along u, proj 9, hL 2, unrotated. The overshoot past a1 is 9+2-10 = 1 and
            // before a0 is 2-9 = -7, so the result is 1.
            double eu = a1U - a0U;
            double ev = a1V - a0V;
            double comp = Math.Sqrt(eu * eu + ev * ev);
            // A point-like trecho has no ends to pass.
            if (comp < 1e-12)
            {
                return 0d;
            }
            eu /= comp;
            ev /= comp;
            double norma = Math.Sqrt(cT * cT + sT * sT);
            if (norma < 1e-12)
            {
                cT = 1d;
                sT = 0d;
            }
            else
            {
                cT /= norma;
                sT /= norma;
            }
            double proj = (cU - a0U) * eu + (cV - a0V) * ev;
            double meiaExtensao = hL * Math.Abs(cT * eu + sT * ev) + hA * Math.Abs(-sT * eu + cT * ev);
            return Math.Max(0d, Math.Max(proj + meiaExtensao - comp, meiaExtensao - proj));
        }

        /// <summary>
        /// Same search as DeslizeParaDentroDoRecorteTubo, with one extra rule when a trecho (u0,
        /// v0, u1, v1) and a non-zero direction are given. Each shift must then not push the box
        /// further past the trecho ends than it already was, so the tag stays beside its pipe while
        /// it moves into the crop.
        /// </summary>
        internal static bool DeslizeDentroDoRecorteNoTrechoTubo(double cU, double cV, double cT, double sT, double hL, double hA, double dU, double dV, IList<double[]> polis, double folga, double passo, double alcance, double[] trecho, Func<double, bool> aceita, out double s)
        {
            Func<double, bool> filtro = aceita;
            double norma = Math.Sqrt(dU * dU + dV * dV);
            if (trecho != null && trecho.Length >= 4 && norma > 1e-12)
            {
                double ux = dU / norma;
                double uy = dV / norma;
                double ex0 = ExcessoAlemDoTrechoTubo(cU, cV, cT, sT, hL, hA, trecho[0], trecho[1], trecho[2], trecho[3]);
                // ex0 is taken once, at the starting position. ss is the signed shift the search
                // proposes, and the caller's aceita still applies after this test.
                filtro = ss => ExcessoAlemDoTrechoTubo(cU + ux * ss, cV + uy * ss, cT, sT, hL, hA, trecho[0], trecho[1], trecho[2], trecho[3]) <= ex0 + 1e-09
                    && (aceita == null || aceita(ss));
            }
            return DeslizeParaDentroDoRecorteTubo(cU, cV, cT, sT, hL, hA, dU, dV, polis, folga, passo, alcance, filtro, out s);
        }

        // Meias-dimensões da tag girada a partir da envolvente (eU, eV) na tela.
        internal static bool DeitadaDaEnvolventeTubo(double eU, double eV, double[] right, double[] up, double cT, double sT, out double hL, out double hA)
        {
            // Inverts the screen envelope of a rotated tag. The envelope half-extents are modelled
            // as eU = m11·hL + m12·hA and eV = m21·hL + m22·hA, and this system is solved for the
            // tag's own half-length hL and half-height hA.
            hL = hA = 0d;
            if (right == null || up == null || right.Length < 3 || up.Length < 3)
            {
                return false;
            }
            double norma = Math.Sqrt(cT * cT + sT * sT);
            if (norma < 1e-12)
            {
                return false;
            }
            cT /= norma;
            sT /= norma;
            double m11 = 0d;
            double m12 = 0d;
            double m21 = 0d;
            double m22 = 0d;
            // The tag's length axis in model space is cT·right + sT·up, and its height axis is
            // -sT·right + cT·up. Each coefficient sums, over the three model axes, the absolute
            // component of a tag axis times that of right or up.
            for (int i = 0; i < 3; i++)
            {
                double eixoL = Math.Abs(cT * right[i] + sT * up[i]);
                double eixoA = Math.Abs(-sT * right[i] + cT * up[i]);
                double r = Math.Abs(right[i]);
                double u = Math.Abs(up[i]);
                m11 += eixoL * r;
                m12 += eixoA * r;
                m21 += eixoL * u;
                m22 += eixoA * u;
            }
            double det = m11 * m22 - m12 * m21;
            double escala = Math.Abs(m11 * m22) + Math.Abs(m12 * m21);
            // Nearly singular systems are refused. An aligned view with right (1,0,0), up (0,1,0),
            // cT 1 and sT 0 gives the identity, so hL = eU and hA = eV. At 45° every coefficient
            // is about 0.707, det is 0 and no answer is given.
            if (escala < 1e-12 || Math.Abs(det) < 0.3 * escala)
            {
                return false;
            }
            hL = (eU * m22 - eV * m12) / det;
            hA = (m11 * eV - m21 * eU) / det;
            // A size that is not positive means the envelope does not fit this rotation, so the
            // outputs are zeroed.
            if (hL <= 1e-09 || hA <= 1e-09)
            {
                hL = hA = 0d;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rebuilds, per inserted tag id, the plan that placed it and the head position in screen
        /// u,v right after insertion; CaixaFinalDaTagD296 compares the current head with this one.
        /// Both maps are replaced on each call, dropping earlier entries, and a failing item is
        /// skipped without stopping the rest.
        /// </summary>
        private void RegistrarCabecasD296(List<(Plano, ElementId)> inseridas)
        {
            _planoDaTagD296 = new Dictionary<long, Plano>();
            _cabecaInicialD296 = new Dictionary<long, double[]>();
            if (inseridas == null)
            {
                return;
            }
            foreach ((Plano, ElementId) item in inseridas)
            {
                try
                {
                    if (item.Item1 == null || item.Item2 == null || item.Item2 == ElementId.InvalidElementId)
                    {
                        continue;
                    }
                    long idTag = ElementIdCompat.ValorId(item.Item2);
                    // The plan is recorded even when the element is not an IndependentTag; in that
                    // case no head is stored.
                    _planoDaTagD296[idTag] = item.Item1;
                    IndependentTag tag = _doc.GetElement(item.Item2) as IndependentTag;
                    if (tag == null)
                    {
                        continue;
                    }
                    double u, v;
                    UvDePt(tag.TagHeadPosition, out u, out v);
                    _cabecaInicialD296[idTag] = new double[] { u, v };
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// True only when right and up each point along a model axis, with some component above
        /// 0.999999 in absolute value.
        /// </summary>
        private bool VistaAlinhadaD296()
        {
            Func<XYZ, bool> alinhado = d => d != null && Math.Max(Math.Abs(d.X), Math.Max(Math.Abs(d.Y), Math.Abs(d.Z))) > 0.999999;
            return alinhado(_right) && alinhado(_up);
        }

        /// <summary>
        /// Gives a tag's final screen box as centre, direction, half-length and half-height. origem
        /// 0: the real axis-aligned rectangle, taken as exact because the plan or pipe runs along u
        /// or v. origem 1: a rotated box recovered from that rectangle. origem 2: the plan's box
        /// moved by however far the head was dragged. origem 3: the real rectangle as a fallback.
        /// </summary>
        private bool CaixaFinalDaTagD296(ElementId id, out double cU, out double cV, out double cT, out double sT, out double hL, out double hA, out int origem)
        {
            cU = cV = 0d;
            cT = 1d;
            sT = 0d;
            hL = hA = 0d;
            origem = 3;
            try
            {
                if (id == null || id == ElementId.InvalidElementId)
                {
                    return false;
                }
                Plano plano = null;
                bool temPlano = _planoDaTagD296 != null && _planoDaTagD296.TryGetValue(ElementIdCompat.ValorId(id), out plano) && plano != null;
                // Aligned means a plan direction component is under EPS_CONSULTA_FT, so the
                // rotated box coincides with its screen envelope.
                bool planoAlinhado = temPlano && (Math.Abs(plano.DuDir) < EPS_CONSULTA_FT || Math.Abs(plano.DvDir) < EPS_CONSULTA_FT);
                double[] cabecaInicial;
                bool temCabeca = temPlano && _cabecaInicialD296 != null && _cabecaInicialD296.TryGetValue(ElementIdCompat.ValorId(id), out cabecaInicial) && cabecaInicial != null;
                bool vistaAlinhada = VistaAlinhadaD296();
                IndependentTag tag = _doc.GetElement(id) as IndependentTag;
                if (vistaAlinhada)
                {
                    double uMin, vMin, uMax, vMax;
                    if (!RetanguloRealDaTag(id, out uMin, out vMin, out uMax, out vMax))
                    {
                        return false;
                    }
                    double meiaL = (uMax - uMin) * 0.5;
                    double meiaA = (vMax - vMin) * 0.5;
                    cU = (uMin + uMax) * 0.5;
                    cV = (vMin + vMax) * 0.5;
                    hL = meiaL;
                    hA = meiaA;
                    if (temPlano)
                    {
                        if (planoAlinhado)
                        {
                            origem = 0;
                            return true;
                        }
                        bool temChamada = false;
                        try
                        {
                            temChamada = tag != null && tag.HasLeader;
                        }
                        catch
                        {
                            temChamada = false;
                        }
                        // The plan is not aligned here, so both components are at least
                        // EPS_CONSULTA_FT and comp is never zero.
                        double comp = Math.Sqrt(plano.DuDir * plano.DuDir + plano.DvDir * plano.DvDir);
                        double dirU = plano.DuDir / comp;
                        double dirV = plano.DvDir / comp;
                        double deitadaL, deitadaA;
                        // With no leader and a solvable envelope, the box takes the plan direction
                        // and the recovered sizes. Otherwise, when an initial head exists, control
                        // falls through to the plan-moved box below.
                        if (!temChamada && DeitadaDaEnvolventeTubo(meiaL, meiaA, new double[] { _right.X, _right.Y, _right.Z }, new double[] { _up.X, _up.Y, _up.Z }, dirU, dirV, out deitadaL, out deitadaA))
                        {
                            cT = dirU;
                            sT = dirV;
                            hL = deitadaL;
                            hA = deitadaA;
                            origem = 1;
                            return true;
                        }
                        if (!temCabeca)
                        {
                            origem = 3;
                            return true;
                        }
                    }
                    else
                    {
                        double du, dv;
                        long idTubo;
                        // Without a plan, the pipe direction from DirecaoDoTuboDaTagD296 only
                        // decides whether the real rectangle counts as exact (0) or as fallback
                        // (3).
                        bool tuboAlinhado = DirecaoDoTuboDaTagD296(id, out du, out dv, out idTubo) && (Math.Abs(du) < EPS_CONSULTA_FT || Math.Abs(dv) < EPS_CONSULTA_FT);
                        origem = tuboAlinhado ? 0 : 3;
                        return true;
                    }
                }
                else if (!temCabeca)
                {
                    // In a rotated view with no stored head, the real rectangle is the only
                    // source.
                    double uMin, vMin, uMax, vMax;
                    if (!RetanguloRealDaTag(id, out uMin, out vMin, out uMax, out vMax))
                    {
                        return false;
                    }
                    cU = (uMin + uMax) * 0.5;
                    cV = (vMin + vMax) * 0.5;
                    hL = (uMax - uMin) * 0.5;
                    hA = (vMax - vMin) * 0.5;
                    origem = 3;
                    return true;
                }
                if (tag == null)
                {
                    return false;
                }
                double uCabeca, vCabeca;
                UvDePt(tag.TagHeadPosition, out uCabeca, out vCabeca);
                // Reached only with temCabeca true, so plano and the stored head exist. Example:
                // plan tag centre (4, 2) with the head dragged from (5, 3) to (5.5, 3) gives
                // centre (4.5, 2) with the plan's width and height.
                double[] inicial = _cabecaInicialD296[ElementIdCompat.ValorId(id)];
                double norma = Math.Sqrt(plano.DuDir * plano.DuDir + plano.DvDir * plano.DvDir);
                cT = norma > 1e-12 ? plano.DuDir / norma : 1d;
                sT = norma > 1e-12 ? plano.DvDir / norma : 0d;
                cU = plano.UTag + (uCabeca - inicial[0]);
                cV = plano.VTag + (vCabeca - inicial[1]);
                hL = plano.TagW * 0.5;
                hA = plano.TagH * 0.5;
                origem = 2;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a pipe's screen segment u0, v0, u1, v1: the cached visible piece from
        /// _trechoVisivelTubo when present, otherwise the projected end points of its location
        /// curve. Negative ids have no element to read and give null, as do elements without a
        /// curve and any exception.
        /// </summary>
        private double[] TrechoDoTuboD296(long idTubo)
        {
            try
            {
                double[] trecho;
                if (_trechoVisivelTubo != null && _trechoVisivelTubo.TryGetValue(idTubo, out trecho) && trecho != null && trecho.Length >= 4)
                {
                    return trecho;
                }
                if (idTubo < 0L)
                {
                    return null;
                }
                LocationCurve local = _doc.GetElement(ElementIdCompat.DeId(idTubo))?.Location as LocationCurve;
                if (local == null || local.Curve == null)
                {
                    return null;
                }
                double u0, v0;
                UvDePt(local.Curve.GetEndPoint(0), out u0, out v0);
                double u1, v1;
                UvDePt(local.Curve.GetEndPoint(1), out u1, out v1);
                return new double[] { u0, v0, u1, v1 };
            }
            catch
            {
                return null;
            }
        }
    }
}
