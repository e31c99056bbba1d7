/*
 * Lets a new pipe tag sit against its pipe by sliding leaderless tags from earlier passes along
 * the same pipe, then moves those tags' heads in the document. It also supplies ring weights for
 * ordering candidates, reads config switches lazily, and builds log summaries.
 * RenegociarNoTuboD386 gets the earlier tags per pipe from PrepararAnterioresD386 or
 * RegistrarAnteriorDoRigD386. It tries slides with DeslizeNaOrdemD386, CobreOEixoD386 and
 * RetanguloChocaNoMapaD386, then writes the chosen moves into _obstaculos and _movidasD386.
 * AplicarMovidasD386 must run afterwards to carry those recorded deltas into the model. The shared
 * state is _obstaculos, the counters and _modeloMeioD372, which is switched temporarily and always
 * restored.
 */
using System;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.Linq;
using System.Globalization;

namespace DetalharTubos
{
public partial class Detalhamento : IExternalCommand
{
    // Linha de chamada de uma tag existente (fora de planta), como segmento u0,v0 -> u1,v1.
    private bool LinhaFixaDaTagTubo(ElementId id, out double u0, out double v0, out double u1, out double v1)
    {
        // The out values are zeroed first so that every return path, including the catch, leaves
        // them defined.
        u0 = v0 = u1 = v1 = 0;
        try
        {
            // Only views other than plans have a fixed leader line here, so plans or a missing
            // document give false.
            if (_view is ViewPlan || _doc == null) return false;
            IndependentTag it = _doc.GetElement(id) as IndependentTag;
            ObstaculoRect? linha = LinhaDaTagExistenteTubo(it);
            if (!linha.HasValue) return false;
            ObstaculoRect r = linha.Value;
            // The endpoints are the centre plus or minus the half-length hU along the rectangle's
            // direction (cosA, sinA), and hV is not used. For example, cU=10, hU=2 and cosA=1 give
            // u0=8 and u1=12.
            u0 = r.cU - r.hU * r.cosA;
            v0 = r.cV - r.hU * r.sinA;
            u1 = r.cU + r.hU * r.cosA;
            v1 = r.cV + r.hU * r.sinA;
            return true;
        }
        catch { return false; }
    }

    // Divide o segmento em pedacos de ate 'passo' e devolve a caixa (minU, minV, maxU, maxV) de cada um, dilatada por 'meia'.
    internal static List<double[]> PedacosDaLinhaTubo(double aU, double aV, double bU, double bV, double passo, double meia)
    {
        List<double[]> pedacos = new List<double[]>();
        double dU = bU - aU, dV = bV - aV;
        double len = Math.Sqrt(dU * dU + dV * dV);
        // n is ceil(len/passo) with a minimum of 1, and passo is clamped so it never divides by
        // zero. For example, len 10 and passo 3 give n=4 pieces of 2.5 each, and a zero-length
        // segment gives one box of 2*meia around the point.
        int n = Math.Max(1, (int)Math.Ceiling(len / Math.Max(passo, 1e-12)));
        for (int i = 0; i < n; i++)
        {
            double t0 = (double)i / n, t1 = (double)(i + 1) / n;
            double u0 = aU + dU * t0, v0 = aV + dV * t0;
            double u1 = aU + dU * t1, v1 = aV + dV * t1;
            // Min and Max keep each box well formed when the segment runs toward negative u or v.
            pedacos.Add(new double[] { Math.Min(u0, u1) - meia, Math.Min(v0, v1) - meia, Math.Max(u0, u1) + meia, Math.Max(v0, v1) + meia });
        }
        return pedacos;
    }

    private string ResumoCaixaRealTubo()
    {
        // 304.8 mm per foot is squared and divided by the squared scale, clamped to at least 1. At
        // scale 50 this gives 92903.04/2500, about 37.16 mm² of sheet per ft² of model.
        double mm2 = 304.8 * 304.8 / Math.Max(1, _escala * _escala);   // pe2 do modelo -> mm2 de folha
        // The placeholders are positional, but the text uses them out of order: {7} and {8} are
        // the areas, and {17} is empty unless the transaction failed to open.
        return string.Format(CultureInfo.InvariantCulture,
            "  [TUBO-CAIXA-REAL] (18/10, BWC-SUITE 0,68) fora de planta: caixa de corte {0} (cfg tubo_geom_visivel_caixa_corte={1}; {2} ponto(s) tesselado(s) FORA dela - a polilinha RECORTADA na face, rev20) | tag existente pela caixa REAL (D-096, cfg tubo_tag_existente_desinflar={3}): {4} girada(s) pelo tubo, {5} desinflada(s), {6} sem conta (a BB), {9} com linha pelo retangulo PLANEJADO da passada anterior (na cabeca ATUAL) + {10} linha(s) de chamada no mapa, {11} com linha sem o retangulo (a BB, {12:0.0} mm2 de folha) | (D-388) tags COM linha de outro motor: {13} tentada(s), {14} cabeca(s) medida(s) sem a linha ({18} com 2+ referencias) + {15} trecho(s) de linha real, {16} falha(s) ({19} com a linha nao lida -> a BB){17} | area das tags: {7:0.0} -> {8:0.0} mm2 de folha (o 'depois' sem as que ficaram pela BB)",
            _sbInvTubo != null ? "FILTRADA" : CaixaDeCorteImpedeMedir() ? "SEM filtro (a BB)" : "nenhuma",
            _sbFiltroTubo,
            _caixaRealPontosFora,
            _desinflarTagTubo,
            _caixaRealTagsGiradas,
            _caixaRealTagsDesinfladas,
            _caixaRealTagsSemConta,
            _caixaRealAreaAntes * mm2,
            _caixaRealAreaDepois * mm2,
            _caixaRealTagsPlanejadas,
            _caixaRealLinhas,
            _caixaRealTagsComLinhaBb,
            _caixaRealAreaBbD388 * mm2,
            _semLinhaTentadasD388,
            _caixaRealCabecaMedidaD388,
            _caixaRealLinhasMedidasD388,
            _semLinhaFalhasD388,
            _semLinhaTransacaoFalhouD388 ? ", a TRANSACAO NAO ABRIU (a BB)" : "",
            _semLinhaMultiRefD388,
            _semLinhaIncompletaD388);
    }

    internal static bool NegociaTuboNaVistaD382(bool negociacao, bool motorNovo, bool planta, bool foraDePlanta)
    {
        // This is a pure predicate: both the negotiation and new-engine switches must be on, and
        // the view must be a plan or outside plan with that allowed.
        return negociacao && motorNovo && (planta || foraDePlanta);
    }
    private bool NegociaForaDePlantaD382()
    {
        // The config key is read once and cached, defaulting to true, and the Lido flag stops
        // later calls from reading it again.
        if (!_negoForaPlantaLidoD382) { _negoForaPlantaD382 = LerBoolCfgTubo("tubo_negociacao_fora_planta", true); _negoForaPlantaLidoD382 = true; }
        return _negoForaPlantaD382;
    }
    private bool LequeForaDePlantaD382()
    {
        // planta is passed as false, so outside a plan the result depends only on the out-of-plan
        // switch and the two constants.
        return !(_view is ViewPlan) && NegociaTuboNaVistaD382(NEGOCIACAO_TUBO, MOTOR_NOVO_TUBO, false, NegociaForaDePlantaD382());
    }

    // D-386 (rev20): tirar dos leques dos tubos ja planejados as candidatas que BATEM na anterior deslizada
    // (a ativa e a de partida ficam). Devolve quantas tirou.
    private int TirarCandidatasQueBatemD386(ObstaculoRect r)
    {
        int tiradas = 0;
        foreach (EscolhaTuboNego t in _escolhasNegoTubo)
        {
            if (t == null || t.leque == null) continue;
            // The active and starting candidates are captured as objects before removal, because
            // removal shifts indices. An out-of-range index means there is no candidate to keep.
            PossibilidadeTagTubo ativaOriginal = (t.idx >= 0 && t.idx < t.leque.Count) ? t.leque[t.idx] : null;
            PossibilidadeTagTubo partidaOriginal = (t.idxPartida >= 0 && t.idxPartida < t.leque.Count) ? t.leque[t.idxPartida] : null;
            int antes = t.leque.Count;
            // Candidates are compared by reference, so the active and starting ones stay even when
            // they collide with r.
            t.leque.RemoveAll(p => !ReferenceEquals(p, ativaOriginal) && !ReferenceEquals(p, partidaOriginal) &&
                ObbColideObstaculoTubo(p.u, p.v, p.cosT, p.sinT, p.meiaLen, p.meiaAlt, r));
            if (t.leque.Count != antes)
            {
                tiradas += antes - t.leque.Count;
                // idNego is renumbered to the new positions only when something was removed.
                for (int i = 0; i < t.leque.Count; i++) t.leque[i].idNego = i;
                // Both indices are found again by reference and stay -1 when there was no
                // original.
                t.idx = ativaOriginal == null ? -1 : t.leque.IndexOf(ativaOriginal);
                t.idxPartida = partidaOriginal == null ? -1 : t.leque.IndexOf(partidaOriginal);
            }
        }
        return tiradas;
    }

    // D-386: a nova so cabia afastada — renegociar no tubo deslizando as anteriores ao longo dele.
    // Na planta (ou na planta do rig, ou fora de planta pelo cfg).
    private bool RenegociarLigadoD386()
    {
        if (!_renegociarLidoD386) { _renegociarD386 = LerBoolCfgTubo("tubo_renegociar_no_tubo", true); _renegociarLidoD386 = true; }
        if (!_renegociarForaLidoD386) { _renegociarForaD386 = LerBoolCfgTubo("tubo_renegociar_no_tubo_fora_planta", false); _renegociarForaLidoD386 = true; }
        // Sliding is on by default in plans and off outside plans. The rig's plan flag, or the
        // separate out-of-plan switch, also enables it.
        return _renegociarD386 && (_view is ViewPlan || _plantaDoRigD386 || _renegociarForaD386);
    }
    private void PrepararAnterioresD386()
    {
        if (_anterioresProntosD386) return;
        // The flag is set before the scan, so a scan that throws partway is not repeated.
        _anterioresProntosD386 = true;
        if (_anterioresNoTuboD386 == null) _anterioresNoTuboD386 = new Dictionary<long, List<long>>();
        try
        {
            foreach (ElementId tagId in TagsFixasDaPassadaTubo())
            {
                IndependentTag it = _doc != null ? _doc.GetElement(tagId) as IndependentTag : null;
                if (it == null) continue;
                // Tags with a leader are left alone, and a tag whose property read throws is
                // skipped.
                try { if (it.HasLeader) continue; } catch { continue; }
                // Only tags in the pipe tag category are considered.
                try { if (it.Category == null || it.Category.Id.ValorId() != (long)BuiltInCategory.OST_PipeTags) continue; } catch { continue; }
                foreach (ElementId tid in it.GetTaggedLocalElementIds())
                {
                    if (!(_doc.GetElement(tid) is Pipe)) continue;
                    long tubo = tid.ValorId();
                    List<long> v;
                    // Each pipe's list is created the first time that pipe is seen.
                    if (!_anterioresNoTuboD386.TryGetValue(tubo, out v)) _anterioresNoTuboD386[tubo] = v = new List<long>();
                    v.Add(tagId.ValorId());
                    // The ElementId is kept so that AplicarMovidasD386 can find the tag again from
                    // its long id.
                    _idAnteriorD386[tagId.ValorId()] = tagId;
                }
            }
        }
        catch { }
    }
    // A tag que o rig acaba de por vira 'anterior' das seguintes do mesmo tubo.
    private void RegistrarAnteriorDoRigD386(long tubo, long tag)
    {
        // Marking the map as prepared means PrepararAnterioresD386 will no longer add the
        // document's fixed tags.
        _anterioresProntosD386 = true;   // as tags fixas do doc NAO sao lidas depois
        if (_anterioresNoTuboD386 == null) _anterioresNoTuboD386 = new Dictionary<long, List<long>>();
        List<long> v;
        if (!_anterioresNoTuboD386.TryGetValue(tubo, out v)) _anterioresNoTuboD386[tubo] = v = new List<long>();
        v.Add(tag);
    }

    // O retangulo (girado) atravessa a linha do eixo do tubo: a distancia do centro ao eixo
    // e menor que a sua meia-extensao na normal do eixo.
    internal static bool CobreOEixoD386(double cU, double cV,
        double cosA, double sinA, double hU, double hV, double uMid, double vMid,
        double du, double dv, double tol)
    {
        // (du, dv) is expected to be unit length, and its 90° rotation gives the axis normal.
        double nU = -dv, nV = du; // normal do eixo, unitario
        double dist = (cU - uMid) * nU + (cV - vMid) * nV;
        // This is the rectangle's half-extent projected onto the normal. For an axis along u with
        // an unrotated rectangle where hU=3 and hV=1, proj=1, so a centre 0.5 away with tol 0.1
        // covers the axis because 0.6<1.
        double proj = hU * Math.Abs(cosA * nU + sinA * nV) + hV * Math.Abs(-sinA * nU + cosA * nV);
        // The tolerance makes the test stricter, so a rectangle that barely grazes the axis does
        // not count.
        return Math.Abs(dist) + tol < proj;
    }

    // Ordem de tentativas dos deslizes daquela anterior na fila: pelo tamanho do passo
    // (curto primeiro). 0, +1, -1, +2, -2...
    internal static int DeslizeNaOrdemD386(int i)
    {
        if (i == 0) return 0;
        // Odd i slides forward and even i slides backward: i=1→+1, 2→-1, 3→+2, 4→-2.
        return (i % 2 == 1) ? ((i + 1) / 2) : -(i / 2);
    }

    // Custo do arranjo: cada afastada pesa mais que qualquer soma de passos de deslize.
    internal static long CustoDoArranjoD386(int afastadas, int deslizeTotalPassos)
        => (long)afastadas * 1000000L + deslizeTotalPassos;

    // D-386: procura, no primeiro degrau do leque que tenha arranjo, a candidata colada ao tubo que cabe
    // deslizando as anteriores (em passos de 1 mm, dentro do tubo) com o menor deslize total.
    private PossibilidadeTagTubo RenegociarNoTuboD386(List<PossibilidadeTagTubo> f1, HashSet<long> ignorar, double uMid, double vMid, double duPipe, double dvPipe, double lenUv, long idTubo)
    {
        // Without candidates, an ignore set or the switch, there is nothing to renegotiate.
        if (f1 == null || f1.Count == 0 || ignorar == null || !RenegociarLigadoD386()) return null;
        PrepararAnterioresD386();
        if (_anterioresNoTuboD386 == null || _anterioresNoTuboD386.Count == 0) return null;

        List<long> anteriores = new List<long>();
        // Each entry of ignorar is used as a pipe key, and the earlier tags of all those pipes are
        // gathered without duplicates.
        foreach (long tubo in ignorar)
        {
            List<long> doTubo;
            if (!_anterioresNoTuboD386.TryGetValue(tubo, out doTubo)) continue;
            foreach (long tag in doTubo)
                if (!anteriores.Contains(tag)) anteriores.Add(tag);
        }
        if (anteriores.Count == 0) return null;

        List<int> indices = new List<int>();
        foreach (long tag in anteriores)
        {
            // Earlier tags that are missing from the obstacle map cannot be slid and are dropped.
            int k = _obstaculos.FindIndex(o => o.id == tag);
            if (k >= 0) indices.Add(k);
        }
        if (indices.Count == 0) return null;
        _d386Tentados++;

        // The copy leaves the caller's set untouched and adds the earlier tags, so the candidate
        // ignores the positions those tags will leave.
        HashSet<long> ign = new HashSet<long>(ignorar);
        foreach (int k in indices) ign.Add(_obstaculos[k].id);
        double passo = MmP(1.0);
        // passo is 1 mm in view units, and the slide range runs from -passos to +passos steps. For
        // example, a pipe 5.3 mm long gives passos=6 and t from 0 to 12.
        int passos = Math.Max(1, (int)Math.Ceiling(lenUv / Math.Max(passo, 1e-9)));

        PossibilidadeTagTubo melhor = null;
        long melhorCusto = long.MaxValue;
        int[] melhorDeslizes = null;
        // The conflict count depends on this flag, so it is set for each candidate and restored in
        // finally, even if an exception is thrown.
        bool meioAntes = _modeloMeioD372;
        try
        {
            foreach (PossibilidadeTagTubo p in f1)
            {
                // Once a best candidate exists, the loop stops at the first candidate of a
                // different degrau, so only one degrau is compared.
                if (melhor != null && p.degrau != melhor.degrau) break;
                _modeloMeioD372 = p.modeloMeio;
                // The candidate itself must hit nothing outside the ignored set.
                if (ContarConflitosTagTubo(p.u, p.v, p.cosT, p.sinT, p.meiaLen, p.meiaAlt, p.aabbHU, p.aabbHV, ign) != 0) continue;

                int[] deslizes = new int[indices.Count];
                List<ObstaculoRect> postas = new List<ObstaculoRect>();
                bool todas = true;
                int total = 0;
                // The search is greedy with no backtracking. Each earlier tag takes its first
                // fitting slide, given the ones already placed, and one failure rejects the whole
                // candidate.
                for (int a = 0; a < indices.Count && todas; a++)
                {
                    ObstaculoRect ant = _obstaculos[indices[a]];
                    // This is the earlier rectangle's half-extent along the pipe axis.
                    double meiaNoEixo = ant.hU * Math.Abs(ant.cosA * duPipe + ant.sinA * dvPipe) + ant.hV * Math.Abs(-ant.sinA * duPipe + ant.cosA * dvPipe);
                    bool achou = false;
                    for (int t = 0; t <= 2 * passos && !achou; t++)
                    {
                        int s = DeslizeNaOrdemD386(t);
                        ObstaculoRect mov = ant;
                        mov.cU += duPipe * passo * s;
                        mov.cV += dvPipe * passo * s;
                        // A slid tag must stay within the pipe length, so its centre offset from
                        // the midpoint is at most lenUv/2 minus meiaNoEixo. For example, with a 20
                        // mm pipe and meiaNoEixo 4 the limit is ±6, while s=0 is always allowed.
                        if (s != 0 && Math.Abs((mov.cU - uMid) * duPipe + (mov.cV - vMid) * dvPipe) > lenUv / 2 - meiaNoEixo + 1e-9) continue;
                        // The slid tag must not overlap the new candidate.
                        if (ObbColideObstaculoTubo(p.u, p.v, p.cosT, p.sinT, p.meiaLen, p.meiaAlt, mov)) continue;
                        bool batePosta = false;
                        foreach (ObstaculoRect q in postas)
                        {
                            if (ObbColideObstaculoTubo(q.cU, q.cV, q.cosA, q.sinA, q.hU, q.hV, mov)) { batePosta = true; break; }
                        }
                        // Only real slides are checked against the cutting box and counted when
                        // refused.
                        if (s != 0 && !CaixaNoRecorteTubo(mov.cU, mov.cV, mov.cosA, mov.sinA, mov.hU, mov.hV)) { _d386RecusaRecorte++; continue; }
                        bool noEixo = CobreOEixoD386(mov.cU, mov.cV, mov.cosA, mov.sinA, mov.hU, mov.hV, uMid, vMid, duPipe, dvPipe, MmP(0.1));
                        // The clash with already placed tags is checked only after the cutting-box
                        // test, so refusals there are counted first.
                        if (batePosta || RetanguloChocaNoMapaD386(mov, ign, noEixo)) continue;
                        deslizes[a] = s;
                        postas.Add(mov);
                        total += Math.Abs(s);
                        achou = true;
                    }
                    if (!achou) todas = false;
                }
                if (!todas) continue;
                // With zero moved-away tags the cost is just the total step count. The strict <
                // keeps the earlier candidate on a tie.
                long custo = CustoDoArranjoD386(0, total);
                if (custo < melhorCusto)
                {
                    melhorCusto = custo;
                    melhor = p;
                    melhorDeslizes = deslizes;
                }
            }
        }
        finally { _modeloMeioD372 = meioAntes; }

        if (melhor == null) { _d386SemArranjo++; return null; }

        List<string> descricao = new List<string>();
        for (int a = 0; a < indices.Count; a++)
        {
            if (melhorDeslizes[a] == 0) continue;
            ObstaculoRect ant = _obstaculos[indices[a]];
            double dU = duPipe * passo * melhorDeslizes[a];
            double dV = dvPipe * passo * melhorDeslizes[a];
            // ObstaculoRect is a value type, so the moved copy has to be written back into the
            // list.
            ant.cU += dU;
            ant.cV += dV;
            _obstaculos[indices[a]] = ant;
            // The delta is in view u,v units, and AplicarMovidasD386 later turns it into model
            // space.
            _movidasD386.Add((ant.id, dU, dV, idTubo));
            _d386Movidas++;
            // Each step is 1 mm, so the step count printed is the slide in mm.
            descricao.Add(string.Format(CultureInfo.InvariantCulture, "tag {0} desliza {1:+0.0;-0.0} mm", ant.id, melhorDeslizes[a] * 1.0));
        }
        // The spatial index is rebuilt so that later ObstaculosNoRetanguloTubo queries see the
        // moved rectangles.
        ConstruirIndiceObstaculosTubo();
        for (int a = 0; a < indices.Count; a++)
        {
            // Candidates of other planned pipes that now hit a moved tag are removed.
            if (melhorDeslizes[a] != 0) _d386CandidatasTiradas += TirarCandidatasQueBatemD386(_obstaculos[indices[a]]);
        }
        _d386Renegociados++;
        // Detail lines are capped at 15, while the counters keep counting.
        if (_linhasD386.Count < 15)
        {
            _linhasD386.Add(string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-RENEGOCIA] tubo {0}: ANTES a nova so cabia AFASTADA (linha de chamada) | DEPOIS colada '{1}' s {2:+0.0;-0.0} n {3:+0.00;-0.00} mm, {4}",
                idTubo, melhor.altura, melhor.s, melhor.n,
                descricao.Count == 0 ? "nenhuma anterior movida" : string.Join(", ", descricao)));
        }
        return melhor;
    }

    // A anterior deslizada bate em algo do mapa (fora os ignorados) ou numa tag ja posta?
    // Se cobre o eixo, tambem nao pode bater no corpo do acessorio (D-372).
    private bool RetanguloChocaNoMapaD386(ObstaculoRect r2, HashSet<long> ign, bool noEixo = false)
    {
        // These are the axis-aligned half-extents of the rotated rectangle. At 90° (cosA=0,
        // sinA=1), meiaU=hV and meiaV=hU.
        double meiaU = r2.hU * Math.Abs(r2.cosA) + r2.hV * Math.Abs(r2.sinA);
        double meiaV = r2.hU * Math.Abs(r2.sinA) + r2.hV * Math.Abs(r2.cosA);
        // Fitting bodies are checked only when the rectangle covers the pipe axis, with
        // _modeloMeioD372 forced on and restored afterwards.
        if (noEixo)
        {
            bool meioAntes = _modeloMeioD372;
            _modeloMeioD372 = true;
            try
            {
                if (ConflitosComCorposD372(r2.cU, r2.cV, r2.cosA, r2.sinA, r2.hU, r2.hV, meiaU, meiaV, ign) > 0)
                {
                    _d386RecusaCorpo++;
                    return true;
                }
            }
            finally { _modeloMeioD372 = meioAntes; }
        }
        List<int> candidatas = ObstaculosNoRetanguloTubo(r2.cU - meiaU, r2.cV - meiaV, r2.cU + meiaU, r2.cV + meiaV);
        // A null candidate list from the index means every obstacle is scanned.
        int n = candidatas == null ? _obstaculos.Count : candidatas.Count;
        for (int i = 0; i < n; i++)
        {
            ObstaculoRect o = _obstaculos[candidatas == null ? i : candidatas[i]];
            if (ign != null && ign.Contains(o.id)) continue;
            // A cheap axis-aligned test comes first, then the exact oriented test.
            if (TestaColisao(r2.cU, r2.cV, meiaU, meiaV, o) && ObbColideObstaculoTubo(r2.cU, r2.cV, r2.cosA, r2.sinA, r2.hU, r2.hV, o)) return true;
        }
        for (int i = 0; i < _tagsColocadas.Count; i++)
        {
            var t = _tagsColocadas[i];
            // The tuple is read as a (minU, minV, maxU, maxV) box, and placed tags with disjoint
            // boxes are skipped before the oriented test.
            if (t.Item3 < r2.cU - meiaU || t.Item1 > r2.cU + meiaU || t.Item4 < r2.cV - meiaV || t.Item2 > r2.cV + meiaV) continue;
            ObbTagColocadaTubo obb = ObbDaTagColocadaTubo(i);
            if (ObbColideTagColocadaTubo(r2.cU, r2.cV, r2.cosA, r2.sinA, r2.hU, r2.hV, obb)) return true;
        }
        return false;
    }

    // Move a cabeca das anteriores deslizadas no documento, numa transacao so.
    private void AplicarMovidasD386()
    {
        if (_movidasD386.Count == 0 || _doc == null) return;
        // If the transaction itself throws, every move not yet applied is counted as a failure.
        try
        {
            // All moves share one transaction, and a move that fails is counted and skipped
            // without aborting the others.
            using (Transaction t = new Transaction(_doc, "RaltaTix - Renegociar tags do tubo (D-386)"))
            {
                t.Start();
                foreach (var m in _movidasD386)
                {
                    try
                    {
                        ElementId id;
                        if (!_idAnteriorD386.TryGetValue(m.Item1, out id)) { _d386Falhas++; continue; }
                        IndependentTag it = _doc.GetElement(id) as IndependentTag;
                        if (it == null) { _d386Falhas++; continue; }
                        // The view's right and up vectors turn the u,v delta into a model-space
                        // offset.
                        XYZ delta = _right * m.Item2 + _up * m.Item3;
                        it.TagHeadPosition = it.TagHeadPosition + delta;
                        _d386Aplicadas++;
                    }
                    catch { _d386Falhas++; }
                }
                t.Commit();
            }
        }
        catch { _d386Falhas += _movidasD386.Count - _d386Aplicadas; }
    }

    private void LogRenegociarD386()
    {
        // The buffered detail lines come first, then one summary line.
        foreach (string linha in _linhasD386) LogTubo(linha);
        LogTubo(string.Format(CultureInfo.InvariantCulture,
            "  [TUBO-RENEGOCIA] (18/10, D-386) a nova so cabia AFASTADA num tubo que ja tinha tags de passadas anteriores: {0} tubo(s) tentado(s), {1} renegociado(s) (a nova COLADA), {2} sem arranjo (fica afastada) | {3} tag(s) anterior(es) deslizada(s) ao longo, {4} aplicada(s) pela cabeca, {5} falha(s) | cfg tubo_renegociar_no_tubo={6} | (rev20) deslizes recusados: {7} pelo recorte, {8} pelo corpo do acessorio (D-372); {9} candidata(s) de tubos ja planejados tirada(s) do universo (batiam na anterior deslizada)",
            _d386Tentados, _d386Renegociados, _d386SemArranjo, _d386Movidas, _d386Aplicadas, _d386Falhas,
            _renegociarD386, _d386RecusaRecorte, _d386RecusaCorpo, _d386CandidatasTiradas));
    }

    // D-388: peso do anel no leque; cabeca com nota vai para o fim.
    internal static int PesoAnelD388(bool anelPrimeiro, int anel, int notaCabeca)
    {
        // With ring-first off every weight is 0. Any note on the heading gives a fixed 9900000,
        // otherwise the ring is clamped to 0..98 and scaled by PESO_ANEL_D388.
        if (!anelPrimeiro) return 0;
        if (notaCabeca > 0) return 9900000;
        return Math.Min(Math.Max(anel, 0), 98) * PESO_ANEL_D388;
    }

    // Quantos aneis cabem no alcance: o passo dobra a cada 10 aneis.
    internal static int AnelMaxD388(double passoMm, double alcanceMm)
    {
        // A non-positive step or reach gives no rings.
        if (passoMm <= 1e-9 || alcanceMm <= 1e-9) return 0;
        int aneis = 0, noPasso = 0;
        double passo = passoMm;
        double dist = passo;
        // The loop is also capped at PESO_ANEL_D388 rings. For example, step 1 and reach 15 give
        // rings at 1..10, then the step doubles for rings at 12 and 14, and 16 ends the loop,
        // giving 12.
        while (dist <= alcanceMm + 1e-9 && aneis < PESO_ANEL_D388)
        {
            if (++noPasso >= 10) { noPasso = 0; passo *= 2; }
            aneis++;
            dist += passo;
        }
        return aneis;
    }

    internal static bool AnelPrimeiroNaVistaD388(bool temVista, bool planta, bool cfg)
    {
        // Ring-first applies only with a view, outside the blocking plan case, and with the config
        // on.
        return cfg && temVista && !planta;
    }
    private bool AnelPrimeiroD388()
    {
        if (!_anelLidoD388) { _anelD388 = LerBoolCfgTubo("tubo_leque_anel_primeiro", true); _anelLidoD388 = true; }
        if (!_anelPlantaLidoD454) { _anelPlantaD454 = LerBoolCfgTubo("tubo_leque_anel_primeiro_planta", false); _anelPlantaLidoD454 = true; }
        // When the rig sets an override it decides, but only together with the config switch.
        if (_anelDoRigD388.HasValue) return _anelDoRigD388.Value && _anelD388;
        // A plan counts as blocking only while the plan-specific switch is off.
        return AnelPrimeiroNaVistaD388(_view != null, _view is ViewPlan && !_anelPlantaD454, _anelD388);
    }

    // Ate 4 obstaculos que batem na cabeca da candidata (id + rotulo), para o log.
    private string DecomporCabecaTubo(PossibilidadeTagTubo p)
    {
        List<string> partes = new List<string>();
        try
        {
            // The query uses the candidate's axis-aligned box.
            List<int> candidatas = ObstaculosNoRetanguloTubo(p.u - p.aabbHU, p.v - p.aabbHV, p.u + p.aabbHU, p.v + p.aabbHV);
            int n = candidatas == null ? _obstaculos.Count : candidatas.Count;
            for (int i = 0; i < n && partes.Count < 4; i++)
            {
                ObstaculoRect o = _obstaculos[candidatas == null ? i : candidatas[i]];
                if (!TestaColisao(p.u, p.v, p.aabbHU, p.aabbHV, o)) continue;
                // When oriented checking is on, an obstacle must also overlap the rotated head.
                if (TUBO_CONFLITO_OBB && !ObbColideObstaculoTubo(p.u, p.v, p.cosT, p.sinT, p.meiaLen, p.meiaAlt, o)) continue;
                string rotulo;
                // Obstacles with no stored label show as "?".
                if (!_rotuloObst.TryGetValue(o.id, out rotulo)) rotulo = "?";
                partes.Add(o.id.ToString(CultureInfo.InvariantCulture) + " " + rotulo);
            }
            // The clash with a placed tag is added only if fewer than four entries were collected.
            if (partes.Count < 4 && ChocaComTagJaPostaTubo(p)) partes.Add("tag ja posta de outro tubo");
        }
        catch { }
        return partes.Count != 0 ? string.Join(", ", partes) : "livre (cabeca nota 0)";
    }
}
}
