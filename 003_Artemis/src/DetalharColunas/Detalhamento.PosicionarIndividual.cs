/*
 * Picks a tag head position for each pipe entry in the view's u–v plane, then creates the Revit
 * tags with their leaders. PosicionarIndividual walks the entries in list order; for each one it
 * builds lateral and vertical candidates, scores them with MedirConflitoDetalhado plus overlaps
 * against tags already placed, and writes the winner back into the entry. The candidate fans and
 * clash edges it gathers persist in _lequeIndividual and _arestasChoque for later use.
 * InserirTagsCorpo reads the uTag, vTag, leaderVertical and vToque fields set here, so it has to
 * run after positioning. It activates the needed symbols in one transaction and creates the tags
 * in a second.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
namespace DetalharColunas
{
    // ============================ COMANDO PRINCIPAL ============================
    public partial class Detalhamento : global::Autodesk.Revit.UI.IExternalCommand
    {
        //  GERAÇÃO DE CANDIDATOS por método
        // ------------------------------------------------------------------
        /// <summary>
        /// INDIVIDUAL: cada tubo gera candidatos laterais (ESQ/DIR) e verticais
        /// (CIMA/BAIXO), mede o conflito de cada um e a sobreposição com as tags
        /// já posicionadas das irmãs e fica com o de menor nota; empate por:
        ///   1) menor distância média,
        ///   2) maior carga do rumo,
        ///   3) menor distância à âncora da zona escolhida,
        ///   4) ordem cardinal fixa.
        /// </summary>
        private void PosicionarIndividual(
            List<TuboEntry> paraTagear,
            List<(double u, double v, TuboEntry tubo)> tagsPosicionadas)
        {
            // Both shared collections are reset on every call. ColetarChoquesContraAnteriores
            // compares against every fan stored in _lequeIndividual, so entries left from an
            // earlier run would produce clash edges against pipes that are not in this batch.
            _lequeIndividual.Clear();
            _arestasChoque.Clear();

            // The order of paraTagear matters: each pipe only sees the tags and fans of pipes
            // handled before it, so earlier entries get first pick of free space.
            foreach (var e in paraTagear)
            {
                double uPipe = e.uPipe, vPipe = e.vPipe;
                double raioAlvo = e.raioFt;

                // Excluído: o próprio tubo.
                var ignorar = new HashSet<long> { e.ElId };

                // The head centre sits half a tag width plus _offset beyond the pipe edge. With
                // uPipe=10, raio=0.5, _offset=0.2 and _meiaU=0.3, uEsq=9.0 and uDir=11.0. These
                // two values are reused below as the flip targets.
                double uEsq = uPipe - raioAlvo - _offset - _meiaU;
                double uDir = uPipe + raioAlvo + _offset + _meiaU;
                var (corpoTopo, corpoBase) = CorpoVisivelV(e);
                // vTopo and vBase are computed the same way from the visible body ends. Here they
                // serve only the vertical flip after clamping; the CIMA and BAIXO candidates
                // repeat the same expressions.
                double vTopo = corpoTopo + _offset + _meiaV;
                double vBase = corpoBase - _offset - _meiaV;

                // Zona livre ao longo do próprio tubo e cargas direcionais nela.
                var (vAncora, cargas) = LocalizarZonaLivre(e, corpoTopo, corpoBase, ignorar);

                var emCruz = new List<(double u, double v, bool leaderVertical, string dir)>();
                // Fora da planta, os laterais são varridos conforme a carga de cada lado.
                if (_ehPlanta)
                {
                    // Planta: um único lateral de cada lado, na âncora.
                    emCruz.Add((uPipe - raioAlvo - _offset - _meiaU, vAncora, false, "ESQ"));
                    emCruz.Add((uPipe + raioAlvo + _offset + _meiaU, vAncora, false, "DIR"));
                }
                else
                {
                    // Outside plan views, both sides are sampled along the body length rather than
                    // at one point. The anchor is still passed in to centre the dense sampling
                    // zone.
                    GerarLateraisAdaptativos(emCruz, e, cargas, vAncora, uPipe - raioAlvo - _offset - _meiaU, uPipe + raioAlvo + _offset + _meiaU);
                }
                // Exactly one CIMA and one BAIXO candidate are always added, so emCruz is never
                // empty and the First() call below cannot fail.
                emCruz.Add((uPipe, corpoTopo + _offset + _meiaV, true, "CIMA"));
                emCruz.Add((uPipe, corpoBase - _offset - _meiaV, true, "BAIXO"));

                var boletim = new List<CandidatoIndividual>(emCruz.Count);
                foreach (var c in emCruz)
                {
                    // The pipe's own id is in ignorar, so its own geometry is not counted as a
                    // conflict. NotaConflitoProprio runs on the bulletin before NotaFixa is read
                    // into notaTotal.
                    var bol = MedirConflitoDetalhado(e, c.u, c.v, c.leaderVertical, ignorar);
                    NotaConflitoProprio(bol, false);
                    int sobrepos = ContarSobreposicaoComIrmas(c.u, c.v, tagsPosicionadas);
                    // Each overlapping sibling tag adds a flat 100 points. For example, NotaFixa
                    // 30 with 2 sibling overlaps gives notaTotal 230, which loses to a candidate
                    // with NotaFixa 150 and no overlaps.
                    var cand = new CandidatoIndividual
                    {
                        u = c.u, v = c.v, leaderVertical = c.leaderVertical,
                        dir = c.dir, boletim = bol, sobreposIrmas = sobrepos,
                        notaTotal = bol.NotaFixa + sobrepos * 100L
                    };
                    // Envelope do headtag + joelho do leader engloba o tubo alvo.
                    var (cuU, cuV) = CotoveloLeaderUv(c.u, c.v, uPipe, vPipe, c.leaderVertical);
                    // The envelope spans the head box, the leader elbow and the pipe centre,
                    // padded by _margem. With c.u=11, _meiaU=0.3, cuU=10.5, uPipe=10 and
                    // _margem=0.1, the u range is 9.9 to 11.4. It is only a cheap pre-filter for
                    // the pairwise clash test.
                    cand.envUMin = Math.Min(Math.Min(c.u - _meiaU, cuU), uPipe) - _margem;
                    cand.envUMax = Math.Max(Math.Max(c.u + _meiaU, cuU), uPipe) + _margem;
                    cand.envVMin = Math.Min(Math.Min(c.v - _meiaV, cuV), vPipe) - _margem;
                    cand.envVMax = Math.Max(Math.Max(c.v + _meiaV, cuV), vPipe) + _margem;
                    boletim.Add(cand);
                }

                // Choques deste leque contra os leques dos tubos anteriores do loop.
                ColetarChoquesContraAnteriores(e, boletim);

                // The fan is keyed by element id; a repeated ElId replaces the earlier fan, and
                // clash edges already recorded keep referring to that earlier fan's indices.
                _lequeIndividual[e.ElId] = (e, boletim);

                var best = boletim
                    .OrderBy(c => c.notaTotal)
                    .ThenBy(c => c.boletim.distMediaMm)
                    .ThenByDescending(c => CargaDoRumo(cargas, c.dir))
                    .ThenBy(c => Math.Abs(c.v - vAncora))
                    .ThenBy(c => OrdemCardinal(c.dir))
                    .First();

                double uTag  = best.u, vTag  = best.v;
                bool leaderVertical = best.leaderVertical;
                string lado = best.dir;

                // The conflict count comes from the scored position, before ClampUv and the flip
                // below. If the final position moves, the reported count still describes the
                // candidate that won.
                int conflitosVencedor = best.boletim.TotalCorpo + best.sobreposIrmas;

                // The clamped position replaces the winner, and the overlap checks below test the
                // clamped coordinates.
                var (winU, winV) = ClampUv(uTag, vTag);
                uTag = winU; vTag = winV;

                // Se a tag caiu sobre o próprio tubo, tenta o lado oposto (lateral)
                // ou o extremo oposto (vertical); só aceita se sair do corpo.
                if (!leaderVertical && Math.Abs(uTag - uPipe) < raioAlvo + _meiaU)
                {
                    // A head at or left of the centre tries uDir, otherwise uEsq. The flip is kept
                    // only if its clamped u is at least raio+_meiaU from the centre. With raio=0.5
                    // and _meiaU=0.3, uTag=9.5 against uPipe=10 is 0.5 < 0.8, so uDir=11.0 is
                    // tried; it is accepted if the clamp leaves it at least 0.8 away.
                    double uAlt = uTag <= uPipe ? uDir : uEsq;
                    var (altU, altV) = ClampUv(uAlt, vTag);
                    if (Math.Abs(altU - uPipe) >= raioAlvo + _meiaU)
                    { uTag = altU; vTag = altV; }
                }
                else if (leaderVertical && vTag > corpoBase - _meiaV && vTag < corpoTopo + _meiaV)
                {
                    // This is the vertical counterpart: a head at or below the pipe centre tries
                    // vTopo, otherwise vBase. It is accepted only if the clamped v lies outside
                    // the body band widened by _meiaV.
                    double vAlt = vTag <= vPipe ? vTopo : vBase;
                    var (altU, altV) = ClampUv(uTag, vAlt);
                    if (altV <= corpoBase - _meiaV || altV >= corpoTopo + _meiaV)
                    { uTag = altU; vTag = altV; }
                }

                // These fields are the output that InserirTagsCorpo consumes. uTag and vTag hold
                // the clamped, and possibly flipped, position.
                e.uTag          = uTag;
                e.vTag          = vTag;
                e.conflitos     = conflitosVencedor;
                e.lado          = lado;
                e.leaderVertical = leaderVertical;
                // The final position is appended so that later pipes count overlap against it in
                // ContarSobreposicaoComIrmas.
                tagsPosicionadas.Add((uTag, vTag, e));
            }
        }

        (double correVisivelTopo, double correVisivelBase) CorpoVisivelV(TuboEntry e)
        {
            // Outside plan views the extent comes from vBot and vTop in either order, so vBot=3
            // and vTop=1 yields (3, 1). In plan views the section is treated as a circle of raioFt
            // around vPipe.
            if (!_ehPlanta) return (Math.Max(e.vBot, e.vTop), Math.Min(e.vBot, e.vTop));
            // Planta: a seção é circular; usa o raio em torno do centro.
            return (e.vPipe + e.raioFt, e.vPipe - e.raioFt);
        }

        (double vAncora, (double esq, double dir, double cim, double baixo) cargas) LocalizarZonaLivre(
            TuboEntry e,
            double corpoTopo,
            double corpoBase,
            HashSet<long> ignorarIds)
        {
            // The anchor is found first, and the directional loads are then measured around
            // (uPipe, vAncora), not around the pipe centre.
            double vAncora = MelhorZonaAoLongoDoTubo(e, corpoTopo, corpoBase, ignorarIds);
            var cargas = CargasDirecionais(e.uPipe, vAncora, ignorarIds);
            return (vAncora, cargas);
        }

        double MelhorZonaAoLongoDoTubo(
            TuboEntry e,
            double corpoTopo,
            double corpoBase,
            HashSet<long> ignorarIds)
        {
            // In plan views the anchor stays at vPipe.
            if (_ehPlanta) // planta: sem V útil, preserva a âncora no centro.
                return e.vPipe;

            // The sampled range is shrunk by half a tag height plus _margem at each end, so a head
            // centred there fits inside the body. If under MmP(5.0) remains, the centre is used.
            double margemV = _meiaV + _margem;
            double vMin = corpoBase + margemV;
            double vMax = corpoTopo - margemV;
            if (vMax - vMin < MmP(5.0)) return e.vPipe;

            // The count is floor(span/step)+1, clamped to the ZONA_MIN_AMOSTRAS..ZONA_MAX_AMOSTRAS
            // range, and dv spreads the samples evenly from vMin to vMax inclusive. For example, a
            // span of exactly three steps gives n=4 before clamping.
            int n = (int)Math.Floor((vMax - vMin) / MmP(ZONA_PASSO_MM)) + 1;
            if (n < ZONA_MIN_AMOSTRAS) n = ZONA_MIN_AMOSTRAS;
            if (n > ZONA_MAX_AMOSTRAS) n = ZONA_MAX_AMOSTRAS;
            double dv = (vMax - vMin) / (n - 1);

            var dens = new double[n];
            for (int i = 0; i < n; i++)
                dens[i] = DensidadeNormalizada(e.uPipe, vMin + i * dv, ignorarIds);

            // Each sample is scored by the mean of itself and its neighbours; the ends use two
            // values. Densities [0.2, 0.1, 0.4] give means 0.15, 0.233 and 0.25, so the first
            // sample wins.
            double melhorMedia = double.MaxValue;
            double melhorV = e.vPipe;
            for (int i = 0; i < n; i++)
            {
                double soma = dens[i];
                int cont = 1;
                if (i > 0) { soma += dens[i - 1]; cont++; }
                if (i < n - 1) { soma += dens[i + 1]; cont++; }
                double media = soma / cont;
                double vet = vMin + i * dv;
                // LEADER_SEG_MIN_FT acts as the tolerance for both density and distance. A later
                // sample replaces the best only if its mean is lower by more than that tolerance,
                // or if it ties within the tolerance and is closer to vPipe by more than it.
                // Otherwise the lower sample wins the tie.
                bool melhorMediaNotavel = media < melhorMedia - LEADER_SEG_MIN_FT;
                bool empateMaisProximo = Math.Abs(media - melhorMedia) <= LEADER_SEG_MIN_FT
                    && Math.Abs(vet - e.vPipe) < Math.Abs(melhorV - e.vPipe) - LEADER_SEG_MIN_FT;
                if (melhorMediaNotavel || empateMaisProximo)
                {
                    melhorMedia = media;
                    melhorV = vet;
                }
            }
            return melhorV;
        }

        (double esq, double dir, double cim, double baixo) CargasDirecionais(
            double uRef, double vRef, HashSet<long> ignorarIds)
        {
            double esq = 0, dir = 0, cim = 0, baixo = 0;
            if (_pontosDensidade == null || _pontosDensidade.Count == 0)
                return (0, 0, 0, 0);

            // Offsets are divided by MmP(1.0), so du, dv and the constant 25 in the weight are all
            // in those units. A near-zero unit returns zero loads instead of dividing by it.
            double refMm = MmP(1.0);
            if (refMm < 1e-12) return (0, 0, 0, 0);

            foreach (var p in _pontosDensidade)
            {
                // Ignored ids, here the pipe itself, add no load.
                if (ignorarIds != null && ignorarIds.Contains(p.id)) continue;
                double du = (p.u - uRef) / refMm;
                double dv = (p.v - vRef) / refMm;
                double r2 = du * du + dv * dv;
                double r = Math.Sqrt(r2);
                // Points closer than LEADER_SEG_MIN_FT are skipped, which also avoids dividing by
                // r when r is zero.
                if (r < LEADER_SEG_MIN_FT) continue;
                // Each point's weight is split between the horizontal and vertical buckets by its
                // direction cosines. A point at du=3, dv=4 has r=5 and peso=1/50, so it adds 0.012
                // to dir and 0.016 to cim. A point with du=0 falls into esq but adds nothing.
                double peso = 1.0 / (r2 + 25.0); // mais pesado no foco, decai com a distância
                if (du > 0) dir += (du / r) * peso; else esq += (-du / r) * peso;
                if (dv > 0) cim += (dv / r) * peso; else baixo += (-dv / r) * peso;
            }
            return (esq, dir, cim, baixo);
        }

        /// <summary>
        /// The default branch returns the lower load for BAIXO and for any other string, including
        /// "ANEL".
        /// </summary>
        static double CargaDoRumo(
            (double esq, double dir, double cim, double baixo) c, string rumo)
        {
            switch (rumo)
            {
                case "ESQ":   return c.esq;
                case "DIR":   return c.dir;
                case "CIMA":  return c.cim;
                default:      return c.baixo;
            }
        }

        void GerarLateraisAdaptativos(
            List<(double u, double v, bool leaderVertical, string dir)> cands,
            TuboEntry e,
            (double esq, double dir, double cim, double baixo) cargas,
            double vAncora,
            double uEsq,
            double uDir)
        {
            // The range here comes straight from vBot and vTop, not from CorpoVisivelV. If a head
            // cannot fit inside it, each side gets a single candidate at the anchor.
            double margemV = _meiaV + _margem;
            double vMin = Math.Min(e.vBot, e.vTop) + margemV;
            double vMax = Math.Max(e.vBot, e.vTop) - margemV;
            if (vMax <= vMin)
            {
                cands.Add((uEsq, vAncora, false, "ESQ"));
                cands.Add((uDir, vAncora, false, "DIR"));
                return;
            }

            // The focus zone is ZONA_FOCO_MM wide around the anchor. The side with the lower load
            // is sampled more densely, and a tie favours ESQ.
            double raioFoco = MmP(ZONA_FOCO_MM) / 2.0;
            double zonaLo = vAncora - raioFoco;
            double zonaHi = vAncora + raioFoco;
            bool esqVantajoso = cargas.esq <= cargas.dir;

            // Varredura fina na zona crítica do lado mais limpo; espaçada no resto.
            // O outro lado também é varrido, com passos maiores.
            VarrerLado(cands, uEsq, "ESQ", esqVantajoso, vMin, vMax, zonaLo, zonaHi);
            VarrerLado(cands, uDir, "DIR", !esqVantajoso, vMin, vMax, zonaLo, zonaHi);
        }

        void VarrerLado(
            List<(double u, double v, bool leaderVertical, string dir)> cands,
            double uLado,
            string dir,
            bool vantajoso,
            double vMin,
            double vMax,
            double zonaLo,
            double zonaHi)
        {
            // Sampling starts at vMin and steps upward until vMax plus the tolerance, with at most
            // VARREDURA_MAX_PTS points per side. vMax itself is not forced in, so the last sample
            // can stop short of it.
            double v = vMin;
            int guarda = 0;
            while (v <= vMax + LEADER_SEG_MIN_FT && guarda++ < VARREDURA_MAX_PTS)
            {
                cands.Add((uLado, v, false, dir));
                // Inside the focus zone the favoured side steps by MmP(5.0) and the other side by
                // MmP(10.0); outside the zone the steps are MmP(15.0) and MmP(20.0).
                double passoMm = v >= zonaLo && v <= zonaHi
                    ? (vantajoso ? 5.0 : 10.0)
                    : (vantajoso ? 15.0 : 20.0);
                v += MmP(passoMm);
            }
        }

        // Candidatos: 4 cardinais primeiro, depois anéis em torno do centro.
        // Cada anel = 8 vetores fixos (0°,45°,90°,135°,180°,225°,270°,315°) na camada
        // R(k) = base + k × MmP(15), k=1..6. Total: 4 cardinais + 48 de anel = 52.
        List<(double u, double v, bool leaderVertical, bool ehVertical, string dir)>
            GerarCandidatosIndividual(TuboEntry e, double vAncoraLateral)
        {
            // The cardinals are added in the order DIR, CIMA, ESQ, BAIXO and carry
            // ehVertical=true, while ring points carry false. Lateral cardinals sit at
            // vAncoraLateral, and vertical ones sit beyond the visible body ends.
            var lista = new List<(double u, double v, bool leaderVertical, bool ehVertical, string dir)>();
            double r = e.raioFt;
            double vRef = vAncoraLateral;
            var corpoVisivel = CorpoVisivelV(e);
            double corpoTopo = corpoVisivel.correVisivelTopo;
            double corpoBase = corpoVisivel.correVisivelBase;

            // Cardinais
            lista.Add((e.uPipe + r + _offset + _meiaU, vRef,       false, true,  "DIR"));
            lista.Add((e.uPipe, corpoTopo + _offset + _meiaV,      true,  true,  "CIMA"));
            lista.Add((e.uPipe - r - _offset - _meiaU, vRef,       false, true,  "ESQ"));
            lista.Add((e.uPipe, corpoBase - _offset - _meiaV,      true,  true,  "BAIXO"));

            // The ring base uses the larger half-size so the head clears the pipe on both axes.
            // With r=0.5, _offset=0.2, _meiaU=0.3 and _meiaV=0.1, baseR=1.0, and ring k has radius
            // 1.0+k·MmP(15).
            double baseR = r + _offset + Math.Max(_meiaU, _meiaV);
            double passoMm = MmP(15.0);
            for (int k = 1; k <= 6; k++)
            {
                double raioK = baseR + k * passoMm;
                for (int a = 0; a < 8; a++)
                {
                    double ang = a * Math.PI / 4.0; // 0°,45°,90°,...,315°
                    double cu = Math.Cos(ang), cv = Math.Sin(ang);
                    double u  = e.uPipe + raioK * cu;
                    double v  = vRef + raioK * cv;
                    // The ring is centred on (uPipe, vRef). The 90° and 270° points get a vertical
                    // leader, and the 0° and 180° points a horizontal one.
                    bool vert = Math.Abs(cv) > Math.Abs(cu); // leader vertical se o seno dominar
                    lista.Add((u, v, vert, false, "ANEL"));
                }
            }
            return lista;
        }

        /// <summary>
        /// Coleta choques entre cada candidato deste tubo e cada candidato
        /// de cada tubo anterior do loop:
        ///   corpoCorpo    : headtag atual ↔ headtag anterior
        ///   leaderLeader  : leader atual ↔ leader anterior
        ///   leaderCorpo   : leader atual ↔ headtag anterior, ou vice-versa
        /// Cada candidato tem seu ENVELOPE (headtag, joelho do leader e tubo alvo).
        /// Par com envelopes disjuntos é pulado; com envelopes sobrepostos,
        /// LeadersSeCruzamUv + SegmentoCruzaObstaculoUv.
        /// </summary>
        void ColetarChoquesContraAnteriores(
            TuboEntry atual,
            List<CandidatoIndividual> lequeAtual)
        {
            // Every stored fan is paired with every candidate of the current fan, so the work
            // grows with the product of the fan sizes. The indices saved in each edge point into
            // the stored boletim lists.
            long idAtual = atual.ElId;
            foreach (var kv in _lequeIndividual)
            {
                long idOutro = kv.Key;
                TuboEntry  outro       = kv.Value.Item1;
                var        lequeOutro  = kv.Value.Item2;

                for (int i = 0; i < lequeOutro.Count; i++)
                {
                    var A = lequeOutro[i];
                    for (int k = 0; k < lequeAtual.Count; k++)
                    {
                        var B = lequeAtual[k];

                        // Pré-filtro de envelope: disjunto no U ou no V pula de uma vez.
                        if (A.envUMax < B.envUMin || A.envUMin > B.envUMax) continue;
                        if (A.envVMax < B.envVMin || A.envVMin > B.envVMax) continue;

                        // headtag vs headtag (AABB)
                        bool corpoCorpo = !(A.u - _meiaU - _margem >= B.u + _meiaU) &&
                                          !(B.u - _meiaU - _margem >= A.u + _meiaU) &&
                                          !(A.v - _meiaV - _margem >= B.v + _meiaV) &&
                                          !(B.v - _meiaV - _margem >= A.v + _meiaV);

                        // leader vs leader
                        bool leaderLeader = LeadersSeCruzamUv(
                            A.u, A.v, outro.uPipe, outro.vPipe, A.leaderVertical,
                            B.u, B.v, atual.uPipe, atual.vPipe, B.leaderVertical);

                        // Leader-to-head crossing is tested only when the leaders do not cross. An
                        // edge with leaderLeader true therefore always has leaderCorpo false.
                        bool leaderCorpo = false;

                        if (!leaderLeader)
                        {
                            // leader(outro) ∩ AABB(head atual)
                            var headAtual = ObstaculoRect.FromAABB(
                                B.u - _meiaU, B.v - _meiaV,
                                B.u + _meiaU, B.v + _meiaV, 0L, TipoObstaculo.HeadTag);

                            // Each leader is tested as two segments, head to elbow and elbow to
                            // pipe centre.
                            var (cuA, cvA) = CotoveloLeaderUv(
                                A.u, A.v, outro.uPipe, outro.vPipe, A.leaderVertical);
                            if (SegmentoCruzaObstaculoUv(A.u, A.v, cuA, cvA, headAtual) ||
                                SegmentoCruzaObstaculoUv(cuA, cvA, outro.uPipe, outro.vPipe, headAtual))
                                leaderCorpo = true;

                            if (!leaderCorpo)
                            {
                                // leader(atual) ∩ AABB(head outro)
                                var headOutro = ObstaculoRect.FromAABB(
                                    A.u - _meiaU, A.v - _meiaV,
                                    A.u + _meiaU, A.v + _meiaV, 0L, TipoObstaculo.HeadTag);

                                var (cuB, cvB) = CotoveloLeaderUv(
                                    B.u, B.v, atual.uPipe, atual.vPipe, B.leaderVertical);
                                if (SegmentoCruzaObstaculoUv(B.u, B.v, cuB, cvB, headOutro) ||
                                    SegmentoCruzaObstaculoUv(cuB, cvB, atual.uPipe, atual.vPipe, headOutro))
                                    leaderCorpo = true;
                            }
                        }

                        if (corpoCorpo || leaderLeader || leaderCorpo)
                        {
                            // Side A is always the pipe handled earlier and side B the current
                            // one, with i and k indexing their fans.
                            _arestasChoque.Add(new ArestaChoque
                            {
                                elemA = idOutro, idxA = i,  // lado A = outro tubo (já posicionado)
                                elemB = idAtual, idxB = k,  // lado B = tubo atual (deste loop)
                                corpoCorpo = corpoCorpo,
                                leaderLeader = leaderLeader,
                                leaderCorpo  = leaderCorpo
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is the final tie-break, so fully tied candidates prefer ESQ, then DIR, then CIMA,
        /// then the rest.
        /// </summary>
        static int OrdemCardinal(string dir)
        {
            switch (dir)
            {
                case "ESQ": return 0;
                case "DIR": return 1;
                case "CIMA": return 2;
                default: return 3;
            }
        }

        /// <summary>
        /// Conta tags JÁ POSICIONADAS de outros tubos sobrepostas a este candidato.
        /// Compara o envelope estendido (bbox + margem) deste candidato contra o bbox
        /// de cada tag posicionada.
        /// </summary>
        int ContarSobreposicaoComIrmas(
            double uCentro, double vCentro,
            List<(double u, double v, TuboEntry tubo)> tagsPosicionadas)
        {
            // Only this candidate's box is widened by _margem, and the comparisons are strict.
            // With _meiaU=0.3 and _margem=0.1, centres exactly 0.7 apart in u do not count, while
            // 0.69 does.
            double minU = uCentro - _meiaU - _margem;
            double minV = vCentro - _meiaV - _margem;
            double maxU = uCentro + _meiaU + _margem;
            double maxV = vCentro + _meiaV + _margem;

            int sobreposicoes = 0;
            // Each placed tag is counted separately, so two tags stacked at one spot add 2.
            foreach (var (g, m, _) in tagsPosicionadas)
            {
                double oMinU = g - _meiaU;
                double oMinV = m - _meiaV;
                double oMaxU = g + _meiaU;
                double oMaxV = m + _meiaV;

                // Sobreposição de bboxes
                if (minU < oMaxU && maxU > oMinU && minV < oMaxV && maxV > oMinV)
                    sobreposicoes++;
            }
            return sobreposicoes;
        }

        void InserirTagsCorpo(List<TuboEntry> paraTagear)
        {
            // The distinct symbol ids are gathered first, and inactive symbols are activated and
            // committed in their own transaction before any tag is created with them.
            var symToAtivar = new HashSet<ElementId>();
            foreach (var e in paraTagear)
            {
                var s = GetSymParaTubo(e);
                if (s != null) symToAtivar.Add(s.Id);
            }
            using (var t0 = new Transaction(_doc, "Ativar simbolos"))
            {
                t0.Start();
                foreach (var sid in symToAtivar)
                {
                    var s = _doc.GetElement(sid) as FamilySymbol;
                    if (s != null && !s.IsActive) s.Activate();
                }
                t0.Commit();
            }

            int inseridas = 0, falhadas = 0, leaderHead = 0;
            // A pipe with no symbol, or whose creation throws, is counted in falhadas and skipped
            // without stopping the batch. Only an exception outside the per-pipe handler rolls
            // everything back and is rethrown.
            using (var t = new Transaction(_doc, "Tags Colunas 3D v9"))
            {
                t.Start();
                try
                {
                    foreach (var e in paraTagear)
                    {
                        var sym = GetSymParaTubo(e);
                        if (sym == null) { falhadas++; continue; }

                        try
                        {
                            var linkRef = new Reference(e.el);

                            // Head da tag em (uTag, vTag) no plano da secção
                            var xyzRef = new XYZ(e.cx, e.cy, e.zTag);
                            // PtDeUv maps the stored (uTag, vTag) into model space, using the pipe
                            // point at zTag as the reference.
                            XYZ headTarget = PtDeUv(e.uTag, e.vTag, xyzRef);

                            var tag = IndependentTag.Create(
                                _doc, sym.Id, _view.Id, linkRef,
                                false, TagOrientation.Horizontal, headTarget);

                            tag.HasLeader = true;
                            tag.LeaderEndCondition = LeaderEndCondition.Attached;
                            // The head position is set again after the leader is enabled, using
                            // the same target that was passed to Create.
                            tag.TagHeadPosition = headTarget;
                            try
                            {
                                // The leader tip uses vToque unless it is NaN; in plan views vPipe
                                // is always used. A vertical leader bends at (uTag, vT), and a
                                // lateral one at (uPipe, vTag).
                                double vT = double.IsNaN(e.vToque) ? e.vPipe : e.vToque;
                                if (_ehPlanta) vT = e.vPipe;
                                XYZ end = e.leaderVertical
                                    ? PtDeUv(e.uTag, vT, xyzRef)
                                    : PtDeUv(e.uPipe, e.vTag, xyzRef);
                                // Leader livre (fora da planta): ponta no corpo visível.
                                if (!_ehPlanta && LEADER_LIVRE_CORTE3D)
                                {
                                    XYZ endLivre = PtDeUv(e.uPipe, vT, xyzRef);
                                    // Hook: 2·_escala mm. Se o cotovelo colapsaria perto
                                    // da ponta livre, afasta-o em direção ao headtag.
                                    double comprimentoHookFt = 2.0 * _escala / FT_MM;
                                    // If the elbow would land within 75% of the hook length from
                                    // the free tip, it is pushed sideways toward the head by the
                                    // smaller of the hook length and half the horizontal gap. With
                                    // a hook of 0.3 and uTag−uPipe=−0.4, folga=0.2 and the elbow
                                    // moves to uPipe−0.2. With no horizontal gap, it stays.
                                    if (end.DistanceTo(endLivre) < comprimentoHookFt * 0.75)
                                    {
                                        double sobraU = e.uTag - e.uPipe;
                                        double folga = Math.Min(comprimentoHookFt, Math.Abs(sobraU) * 0.5);
                                        if (folga > 1e-6)
                                            end = PtDeUv(e.uPipe + Math.Sign(sobraU) * folga, vT, xyzRef);
                                    }
                                    // The end condition is switched to Free before SetLeaderEnd,
                                    // since the Revit API accepts an explicit leader end only on
                                    // free leaders.
                                    tag.LeaderEndCondition = LeaderEndCondition.Free;
                                    tag.SetLeaderEnd(linkRef, endLivre);
                                    tag.SetLeaderElbow(linkRef, end);
                                    leaderHead++;
                                }
                                else
                                {
                                    // An attached leader keeps Revit's own end on the element, and
                                    // only the elbow is moved.
                                    tag.SetLeaderElbow(linkRef, end);
                                }
                            }
                            catch
                            {
                                // se o cotovelo falhar, fica o leader padrão do corpo ao head
                            }

                            try { e.tagId = tag.Id; } catch { }

                            inseridas++;
                        }
                        catch { falhadas++; }
                    }
                    t.Commit();
                }
                catch { t.RollBack(); throw; }
            }

            // The counters are published after the transaction. leaderHead counts only tags whose
            // leader was detached.
            this.TagsInseridas = inseridas;
            this.TagsFalhadas = falhadas;
            if (leaderHead > 0)
            {
                try
                {
                    // A failure while logging is swallowed, so logging never fails the command
                    // after the tags are committed.
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(
                        $"  [LEADER] {leaderHead} de {inseridas} tag(s) com leader DESANEXADO (LeaderEndCondition.Free) — ponta cravada no corpo visivel em (uPipe, vToque); regra de corte/3D");
                }
                catch { }
            }
        }

        /// <summary>
        /// Retorna true quando EXATAMENTE um dos cinco métodos está marcado na UI;
        /// false quando nenhum ou vários estão marcados.
        /// </summary>
        private bool MetodoIsoladoNaUi()
        {
            // The five method flags are counted, and the result is true only when exactly one of
            // them is set.
            int n = 0;
            if (_et06Coluna)     n++;
            if (_et06Linha)      n++;
            if (_et06Split)      n++;
            if (_et06Cascata)    n++;
            if (_et06Escalonado) n++;
            return n == 1;
        }
    }
}
