/*
 * Plans where column tags go using an obstacle map, without writing anything to the Revit model. A
 * probe scores candidate positions for one column. Planned tags from earlier stages enter the map
 * as boxes with negative ids. This view's final positions are handed on as planned tags and, where
 * there are alternatives, as negotiation options. A grid index narrows collision tests to nearby
 * obstacles. The shared state includes _obstaculos, _indiceObst and _posicionadasNegoPlanoColuna.
 * RegistrarPlanejadasColuna calls RegistrarNegoPlanoColuna, whose Aplicar callback calls
 * RegistrarPlanejadasColuna again, guarded by _negoPlanoAplicandoColuna.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Artemis.BackEnd.Detalhamento;
namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
// =====================================================================
//  J0 — SONDA AUXILIAR DAS COLUNAS
// =====================================================================

// Sonda de uma coluna SEM gravar: candidatos da varredura calibrada mais
// os extremos, e o mesmo juizo de obstaculo do laco real.
private SondaJ0 SondaJ0Coluna(TuboEntry e, double uS, double vS, double lim,
    HashSet<long> rodada, Dictionary<long, VetorJ0> cache,
    List<TuboEntry> paraTagear, bool semPosicao)
{
    // The probe object is returned in every path. It carries the motor name and the margin, so the
    // caller can match it to this engine.
    SondaJ0 s = new SondaJ0 { Motor = "coluna", MargemFt = _margem };
    RelogioMotor relogio = RelogioMotor.StartNew();
    // When the gate refuses, the probe comes back at once. No elapsed time is recorded and
    // DepoisDaSondaJ0 is not called.
    if (!NegociacaoGlobal.AntesDaSondaJ0(s))
    {
        return s;
    }
    try
    {
        // The column's own element id is ignored so its own body never vetoes its tag. With no
        // element, id 0 is used instead.
        long ign = e.el != null ? e.ElId : 0L;
        HashSet<long> ignoraveis = new HashSet<long> { ign };
        // Body judgement ignores both the column itself and every id from the current round.
        // Vector gathering below ignores only the column and uses the round set just to mark
        // vectors.
        HashSet<long> buscaRodada = new HashSet<long>(ignoraveis);
        if (rodada != null) buscaRodada.UnionWith(rodada);

        // A posicao que a coluna JA tem entra como referencia (nota e distancia).
        if (!semPosicao)
        {
            int notaSondaC; bool bateuSondaC;
            // The current position's score and distance become the baseline for DominaStart. The
            // search limit grows to reach that position: with lim 300 and DistStart 450, lim
            // becomes 450.
            CorpoAceitavel(uS, vS, buscaRodada, out notaSondaC, out bateuSondaC);
            s.NotaStart = notaSondaC;
            s.DistStart = DistAoCorpoMm(uS, vS, e);
            lim = Math.Max(lim, s.DistStart);
        }
        else
        {
            s.TemStart = false; // sem posicao lida: nada a proteger
        }

        // Sweep candidates plus the extremes are clamped into the view's uv range. The text label
        // of each candidate is dropped.
        List<ValueTuple<double, double, string>> busca = GerarCandidatosVarredura(e);
        busca.AddRange(CandidatosExtremos(e));
        List<double[]> candBrutos = new List<double[]>(busca.Count);
        foreach (ValueTuple<double, double, string> c in busca)
        {
            ValueTuple<double, double> cab = ClampUv(c.Item1, c.Item2);
            candBrutos.Add(new double[] { cab.Item1, cab.Item2 });
        }
        // The selected positions come back as arrays whose third slot holds the distance to the
        // body, used below as DistMm. The limit and the count of 2000 bound the selection.
        List<double[]> selecionadas = NegociacaoGlobal.SelecionarPosicoesJ0(
            candBrutos,
            (u, v) => DistAoCorpoMm(u, v, e),
            lim,
            2000);

        NegociacaoGlobal.MarcarCoberturaJ0(s, selecionadas);
        foreach (double[] pos in selecionadas)
        {
            double u = pos[0];
            double v = pos[1];
            // Testadas counts every selected position, including those rejected for their shape.
            s.Testadas++;

            // VETO_TAG_SOBRE_COLUNA: recusa TAMBEM a posicao sobre o corpo de
            // outra coluna a etiquetar.
            if (ForaDaVista(u, v)
                || (VETO_TAG_SOBRE_COLUNA
                    && TagCobreOutraColunaAlvo(u, v, e, paraTagear))
                || TagSobreProprioCorpo(u, v, e))
            {
                // Shape rejections do not record a vetoed entry. The causes are: outside the view,
                // over the column's own body, or over another target column when the veto switch
                // is on.
                s.MortasForma++;
                continue;
            }
            // An empty vector list means no annotation is hit. The position is counted as accepted
            // and nothing is stored for it.
            List<VetorJ0> vetores = VetoresJ0Coluna(u, v, ignoraveis, rodada, cache);
            if (vetores.Count == 0)
            {
                s.AceitasCabeca++;
                continue;
            }

            // dominaStart stays true only when every vector comes from the current round. The list
            // is known to be non-empty at this point.
            bool dominaStart = true;
            foreach (VetorJ0 vt in vetores)
            {
                if (!vt.DaRodada) { dominaStart = false; break; }
            }
            int notaC; bool bateuC;
            bool corpoAceit = CorpoAceitavel(u, v, buscaRodada, out notaC, out bateuC);
            // SoRodada needs both round-only vectors and an acceptable body. DominaStart then also
            // requires a real starting position and a win in score and distance over it.
            VetadaJ0 guarda = new VetadaJ0
            {
                Cabeca = NegociacaoGlobal.CabecaJ0(u, v, _meiaU, _meiaV),
                DistMm = pos[2],
                Nota = notaC,
                SoRodada = dominaStart && corpoAceit,
                Vetores = vetores
            };
            // So conta domina-start se sobrou posicao a preservar (TemStart)
            guarda.DominaStart =
                !semPosicao && guarda.SoRodada
                && NegociacaoGlobal.DominaStart(notaC, pos[2],
                    s.NotaStart, s.DistStart);
            // Each vetoed position falls into exactly one of the two counters.
            if (guarda.SoRodada) s.VetadasRodada++; else s.VetadasOutras++;
            NegociacaoGlobal.GuardarVetadaJ0(s, guarda);
        }
    }
    catch (CancelamentoDoLote)
    {
        // Batch cancellation is rethrown so the whole lot stops. Any other exception is recorded
        // in Pulada, and the probe is still timed and closed.
        throw;
    }
    catch (Exception ex)
    {
        s.Pulada = "falhou (" + ex.GetType().Name + ")";
    }
    s.Ms = relogio.ElapsedMilliseconds;
    NegociacaoGlobal.DepoisDaSondaJ0(s);
    return s;
}

// Vetores das anotacoes (nao fisicas) que a tag em (u,v) atinge, um por
// obstaculo, sem gravar nada.
private List<VetorJ0> VetoresJ0Coluna(double u, double v, HashSet<long> ign,
    HashSet<long> rodada, Dictionary<long, VetorJ0> cache)
{
    List<VetorJ0> devolver = new List<VetorJ0>();
    // The dedicated annotation list is used when present, otherwise the general obstacle map. With
    // neither, the result is an empty list.
    List<ObstaculoRect> lst = _j0AnotColuna ?? _obstaculos;
    if (lst == null) return devolver;
    // The tag's half extents are grown by the margin before testing collisions.
    double tHU = _meiaU + _margem;
    double tHV = _meiaV + _margem;
    HashSet<long> feitos = new HashSet<long>();
    foreach (ObstaculoRect o in lst)
    {
        if (ign != null && ign.Contains(o.id)) continue;
        // Physical obstacles never produce vectors; only annotations do.
        if (EhFisico(o.tipo)) continue;
        if (!ColideTagComObstaculo(u, v, tHU, tHV, o)) continue;
        // One id can own several boxes, such as a planned head and its leader segments. The set
        // keeps one vector per obstacle id.
        if (!feitos.Add(o.id)) continue;

        // Category 0 is a tag head, 1 is a leader line, and 2 is any other annotation type.
        int category = o.tipo == TipoObstaculo.HeadTag ? 0
            : (o.tipo == TipoObstaculo.LinhaChamada ? 1 : 2);
        // When _j0SemDocColuna is set, the vector is built without the document.
        devolver.Add(NegociacaoGlobal.VetorJ0De(
            _j0SemDocColuna ? null : _doc, o.id, category, rodada, cache));
    }
    return devolver;
}

// Obstaculos planejados das etapas anteriores do continuo: o cabecote e
// a chamada da tag planejada ganham uma caixa cada no mapa de obstaculos.
// As planejadas nao existem no Revit.
private void ObstaculosPlanejadosColuna(
    Nullable<ValueTuple<double, double, double, double>> cropFiltro)
{
    // The counter is reset on every call, even when the feature is off.
    _planejadasRecebidasColuna = 0;
    if (!TagsPlanejadas.Ligado || _view == null) return;
    try
    {
        // Leader boxes get a half thickness of MmP(0.05).
        double espLeader = MmP(0.05);
        List<double[]> pts = new List<double[]>();
        foreach (TagsPlanejadas.Planejada p in
            TagsPlanejadas.DaVista(((Element)_view).Id.ValorId(), "coluna"))
        {
            FormaTag f = p.Forma;
            pts.Clear();
            double ax, aa, bx, ba;
            TagsPlanejadas.Obstaculos(f, out ax, out aa, out bx, out ba, pts);

            // Planned boxes get negative ids so they never collide with real element ids. Alvo 123
            // gives -123, Alvo -5 gives -5, and Alvo 0 gives -1.
            long idAlvo = -Math.Abs(p.Alvo == 0 ? -1L : p.Alvo);
            // The head box is oriented at atan2(Sin, Cos) of the planned shape.
            ObstaculoRect caixa = ObstaculoRect.FromOBB(
                f.U, f.V, f.MeiaLen, f.MeiaAlt,
                Math.Atan2(f.Sin, f.Cos), idAlvo, TipoObstaculo.HeadTag);
            // Boxes outside the crop filter are dropped. The planned tag is still counted.
            if (ObbDentroDoCrop(caixa, cropFiltro)) _obstaculos.Add(caixa);

            foreach (double[] sg in pts)
            {
                double ddx = sg[2] - sg[0];
                double ddy = sg[3] - sg[1];
                double len = Math.Sqrt(ddx * ddx + ddy * ddy);
                if (len < LEADER_SEG_MIN_FT) continue; // curva degenerada, nao e tracinho
                // Each leader segment becomes a thin box centred on its midpoint. For example,
                // segment (0,0)-(3,4) gives centre (1.5,2), half length 2.5 and angle atan2(4,3).
                ObstaculoRect lin = ObstaculoRect.FromOBB(
                    (sg[0] + sg[2]) * 0.5, (sg[1] + sg[3]) * 0.5,
                    len * 0.5, espLeader, Math.Atan2(ddy, ddx),
                    idAlvo, TipoObstaculo.LinhaChamada);
                if (ObbDentroDoCrop(lin, cropFiltro)) _obstaculos.Add(lin);
            }
            _planejadasRecebidasColuna++;
        }
        if (_planejadasRecebidasColuna > 0)
        {
            BatchLog.Log("  [CONTINUO] (coluna) " + _planejadasRecebidasColuna
                + " tag(s) PLANEJADA(s) de etapas anteriores no mapa de obstaculos"
                + " (sem existir no Revit)");
        }
    }
    catch (CancelamentoDoLote)
    {
        throw;
    }
    catch (Exception ex)
    {
        // A failure while logging the error is swallowed too, so nothing escapes this method.
        try { BatchLog.Log("  [CONTINUO] (coluna) ERRO lendo as planejadas: "
            + ex.Message); }
        catch { }
    }
}

// Negociacao no plano (coluna): para cada coluna posicionada monta as
// OPCOES — a posicao atual (#0), as de nota igual ou melhor e, com
// NotaExtra > 0, algumas de nota um pouco pior — e entrega ao provedor.
// Ao aplicar, a opcao escolhida substitui a posicao e as planejadas
// sao registradas de novo.
private void RegistrarNegoPlanoColuna(List<TuboEntry> paraTagear)
{
    // Runs only when negotiation is on and positioned columns were recorded.
    if (!NegociacaoNoPlano.Ligado
        || _posicionadasNegoPlanoColuna == null
        || _posicionadasNegoPlanoColuna.Count == 0) return;
    try
    {
        NegociacaoNoPlano.Provedor provedor = new NegociacaoNoPlano.Provedor
        {
            Motor = "coluna", SoConflito = true,
        };
        List<TuboEntry> colunas = new List<TuboEntry>();
        List<List<PossibilidadeTag>> cands = new List<List<PossibilidadeTag>>();
        foreach (ColunaPosicionada pc in _posicionadasNegoPlanoColuna)
        {
            TuboEntry e = pc != null ? pc.entry : null;
            if (e == null || e.el == null) continue;

            // leque guardado na posicao; sem leque, o gerador padrao.
            List<PossibilidadeTag> universo = pc.leque != null && pc.leque.Count > 0
                ? pc.leque : Universo(pc);
            // negociar exige ao menos duas opcoes
            if (universo == null || universo.Count < 2) continue;

            // The current option must match the tag's uv exactly. A column whose current position
            // is not in its universe is skipped.
            PossibilidadeTag atual = null;
            foreach (PossibilidadeTag p in universo)
            {
                if (p != null && p.u == e.uTag && p.v == e.vTag) { atual = p; break; }
            }
            if (atual == null) continue;

            NegociacaoNoPlano.Alternativas alt = new NegociacaoNoPlano.Alternativas
            {
                Alvo = e.ElId,
                Atual = 0,                        // sempre o #0 do proprio kit
            };
            List<PossibilidadeTag> opcoes = new List<PossibilidadeTag> { atual };
            // Option 0 takes its shape from the entry's own state, not from the matched option.
            alt.Formas.Add(FormaNegoPlanoColuna(e, e.uTag, e.vTag,
                e.vToque, e.leaderVertical));
            // Rank keeps each option's index in the universe.
            alt.Rank.Add(universo.IndexOf(atual));

            // Options whose score is not above the current one's are added in universe order. The
            // list is capped at MaxFormas, counting the current option.
            foreach (PossibilidadeTag q in universo)
            {
                if (opcoes.Count >= NegociacaoNoPlano.MaxFormas) break;
                if (q == null || q == atual || q.nota > atual.nota) continue;
                opcoes.Add(q);
                alt.Rank.Add(universo.IndexOf(q));
                FormaTag fq = FormaNegoPlanoColuna(e, q.u, q.v,
                    q.rot.vToque, q.rot.leaderVertical);
                alt.Formas.Add(fq);
            }
            int mais = 0;
            // With NotaExtra set, slightly worse options are added, capped at MaxFormas2. With
            // atual.nota 10 and NotaExtra 3, scores 11 to 13 qualify. Their rank is offset by
            // 100000 to set them apart.
            if (NegociacaoNoPlano.NotaExtra > 0)
            {
                foreach (PossibilidadeTag q in universo)
                {
                    if (mais >= NegociacaoNoPlano.MaxFormas2) break;
                    if (q == null || q == atual || q.nota <= atual.nota
                        || q.nota > atual.nota + NegociacaoNoPlano.NotaExtra) continue;
                    opcoes.Add(q);
                    alt.Rank.Add(100000 + universo.IndexOf(q));
                    mais++;
                    FormaTag fq = FormaNegoPlanoColuna(e, q.u, q.v,
                        q.rot.vToque, q.rot.leaderVertical);
                    alt.Formas.Add(fq);
                }
            }
            // A column joins the provider only with two or more options. Columns, option lists and
            // provider entries stay aligned by index.
            if (opcoes.Count >= 2)
            {
                provedor.Tags.Add(alt);
                colunas.Add(e);
                cands.Add(opcoes);
            }
        }
        // The recorded positions are consumed here, so a later call finds nothing to negotiate.
        _posicionadasNegoPlanoColuna = null;
        if (provedor.Tags.Count == 0) return;
        // Aplicar receives one chosen index per registered column, in registration order. An index
        // of 0 or one out of range leaves that column unchanged.
        provedor.Aplicar = (ix) =>
        {
            for (int k = 0; k < ix.Count && k < colunas.Count; k++)
            {
                if (ix[k] <= 0 || ix[k] >= cands[k].Count) continue; // #0: nada muda
                PossibilidadeTag p = cands[k][ix[k]];
                TuboEntry e = colunas[k];
                e.uTag = p.u;
                e.vTag = p.v;
                // The side is derived from the tag's u relative to the pipe.
                e.lado = p.u < e.uPipe ? "ESQ" : "DIR";
                e.leaderVertical = p.rot.leaderVertical;
                e.vToque = p.rot.vToque;
            }
            // Registra as planejadas com a opcao final, sem reentrar aqui.
            _negoPlanoAplicandoColuna = true;
            try { RegistrarPlanejadasColuna(paraTagear); }
            finally { _negoPlanoAplicandoColuna = false; }
        };
        // The provider is registered under this view's id.
        NegociacaoNoPlano.Registrar(_viewIdColuna, provedor);
    }
    catch (CancelamentoDoLote) { throw; }
    catch { }
}

// A posicao de um candidato como geometria para a Negociacao: caixa da tag
// e, quando afastada, a chamada em L ate o ponto de toque.
private FormaTag FormaNegoPlanoColuna(TuboEntry e, double uTag, double vTag,
    double vToque, bool leaderVertical)
{
    double uPipe = e.uPipe;
    // A NaN touch point means the leader ends at the pipe's own v.
    double vPipe = double.IsNaN(vToque) ? e.vPipe : vToque;
    // An L leader is drawn only when the tag centre lies beyond a half extent from the touch point
    // on either axis. With _meiaU 1.0, an offset in u of 1.5 draws the L.
    bool comL = Math.Abs(uTag - uPipe) > _meiaU
        || Math.Abs(vTag - vPipe) > _meiaV;
    ValueTuple<double, double> cot = CotoveloLeaderUv(
        uTag, vTag, uPipe, vPipe, leaderVertical);
    double xx = cot.Item1, yy = cot.Item2;
    return NegociacaoGlobal.FormaAabbComL(
        uTag, vTag, _meiaU, _meiaV, comL, xx, yy, uPipe, vPipe);
}

// Entrega as tags desta vista como planejadas para as etapas seguintes:
// Alvo = elemento da coluna; Forma = caixa do texto + chamada.
private void RegistrarPlanejadasColuna(List<TuboEntry> paraTagear)
{
    // Does nothing when the feature is off, there is no list, or there is no view.
    if (!TagsPlanejadas.Ligado || paraTagear == null || _view == null) return;
    try
    {
        List<TagsPlanejadas.Planejada> lista =
            new List<TagsPlanejadas.Planejada>();
        // Each tag's shape is built the same way as in FormaNegoPlanoColuna, from its final uv,
        // touch point and leader direction.
        foreach (TuboEntry t in paraTagear)
        {
            if (t == null || t.el == null) continue;
            double uPipe = t.uPipe;
            double vPipe = double.IsNaN(t.vToque) ? t.vPipe : t.vToque;
            bool comLarga = Math.Abs(t.uTag - uPipe) > _meiaU
                || Math.Abs(t.vTag - vPipe) > _meiaV;
            ValueTuple<double, double> cot = CotoveloLeaderUv(
                t.uTag, t.vTag, uPipe, vPipe, t.leaderVertical);
            double curvaU = cot.Item1;
            double curvaV = cot.Item2;
            FormaTag forma = NegociacaoGlobal.FormaAabbComL(
                t.uTag, t.vTag, _meiaU, _meiaV, comLarga,
                curvaU, curvaV, uPipe, vPipe);
            lista.Add(new TagsPlanejadas.Planejada
            {
                Alvo = t.ElId,
                Forma = forma
            });
        }
        // Replaces this engine's planned list for the view as a whole.
        TagsPlanejadas.TrocarDoMotor(_viewIdColuna, "coluna", lista);
        // Negociacao no Plano: depois das planejadas.
        if (!_negoPlanoAplicandoColuna) RegistrarNegoPlanoColuna(paraTagear);
        BatchLog.Log("  [CONTINUO] (coluna) " + lista.Count
            + " tag(s) planejada(s) entregue(s) as etapas seguintes"
            + " sem lancar (D-449)");
    }
    catch (CancelamentoDoLote) { throw; }
    catch (Exception ex)
    {
        try { BatchLog.Log("  [CONTINUO] (coluna) ERRO registrando as planejadas: "
            + ex.Message); }
        catch { }
    }
}

// --- LER UMA VEZ: injecao tardia -------------------------------------------
// Le as planejadas das etapas em voo (tardios) para o mapa de obstaculos,
// sem repetir as que ja estao no mapa, e tira das listas de execucao as
// colunas (ou grupos co-linkados) que ja tem tag planejada.
private void InjetarPlanejadasTardiasColuna(long vid, HashSet<string> tardios,
    List<TuboEntry> paraTagear)
{
    if (tardios == null || tardios.Count == 0 || !TagsPlanejadas.Ligado) return;
    try
    {
        // Negative ids in the map mark planned tags already injected, so they are not added twice.
        HashSet<long> jaNoMapa = new HashSet<long>();
        foreach (ObstaculoRect o in _obstaculos)
        {
            if (o.id < 0L) jaNoMapa.Add(o.id);
        }
        double espLeader = MmP(0.05);
        List<double[]> pts = new List<double[]>();
        int injetadas = 0;
        HashSet<long> alvos = new HashSet<long>();
        foreach (TagsPlanejadas.Planejada p in
            TagsPlanejadas.DaVistaSempre(vid, "coluna"))
        {
            // Only planned tags from the late stages in the chain are read.
            if (p == null || p.Motor == null
                || !EtapasEmVoo.NaCadeia(tardios, p.Motor)) continue;
            // Every matching target is collected before the duplicate check, so columns already in
            // the map are still removed below.
            alvos.Add(p.Alvo);
            // Uses the same negative-id scheme as the planned boxes above.
            long idAlvo = -Math.Abs(p.Alvo == 0L ? 1L : p.Alvo);
            if (jaNoMapa.Contains(idAlvo)) continue;

            FormaTag f = p.Forma;
            pts.Clear();
            double ax, aa, bx, ba;
            TagsPlanejadas.Obstaculos(f, out ax, out aa, out bx, out ba, pts);
            _obstaculos.Add(ObstaculoRect.FromOBB(
                f.U, f.V, f.MeiaLen, f.MeiaAlt,
                Math.Atan2(f.Sin, f.Cos), idAlvo, TipoObstaculo.HeadTag));
            foreach (double[] sg in pts)
            {
                double ddx = sg[2] - sg[0];
                double ddy = sg[3] - sg[1];
                double len = Math.Sqrt(ddx * ddx + ddy * ddy);
                if (len < LEADER_SEG_MIN_FT) continue; // curva degenerada, nao e tracinho
                _obstaculos.Add(ObstaculoRect.FromOBB(
                    (sg[0] + sg[2]) * 0.5, (sg[1] + sg[3]) * 0.5,
                    len * 0.5, espLeader, Math.Atan2(ddy, ddx),
                    idAlvo, TipoObstaculo.LinhaChamada));
            }
            injetadas++;
        }
        int removidas = 0;
        if (paraTagear != null && alvos.Count > 0)
        {
            // An entry is removed when its element, or any co-linked member listed under it as
            // representative, already has a planned tag.
            removidas = paraTagear.RemoveAll(t =>
            {
                if (t == null || t.el == null) return false;
                if (alvos.Contains(t.ElId)) return true;
                List<TuboEntry> membros;
                return _membrosPorRepr.TryGetValue(t.ElId, out membros)
                    && membros != null
                    && membros.Exists(x => x != null && x.el != null
                        && alvos.Contains(x.ElId));
            });
        }
        BatchLog.Log("  [CONTINUO] (coluna) LER UMA VEZ: " + injetadas
            + " planejada(s) de " + string.Join(",", tardios)
            + " entraram no mapa na vaga; " + removidas
            + " coluna(s) ja com tag planejada sairam");
    }
    catch (CancelamentoDoLote) { throw; }
    catch (Exception ex)
    {
        try { BatchLog.Log("  [CONTINUO] (coluna) LER UMA VEZ: ERRO injetando as planejadas: "
            + ex.Message); }
        catch { }
    }
}

// Alvos que ja tem tag planejada nesta vista.
private HashSet<long> AlvosPlanejadosColuna()
{
    // Returns an empty set when the feature is off or there is no view.
    if (!TagsPlanejadas.Ligado || _view == null) return new HashSet<long>();
    return TagsPlanejadas.AlvosDaVista(((Element)_view).Id.ValorId(), "coluna");
}

// =====================================================================
//  Indice espacial dos obstaculos — coluna
// =====================================================================

// Agrupa os obstaculos da vista por celula de (4 x maior meia-caixa da tag).
// Obstaculo que ocupa mais de 256 celulas vai para a lista GRANDES — passa
// sempre. Com menos de 64 obstaculos (ou desligado) nao ha indice.
private static long ChaveCelulaObst(long ix, long iy)
{
    // Packs ix into the high 32 bits and iy's low 32 bits into the rest. Cell (1,2) gives
    // 0x100000002, and a negative iy is masked to 32 bits first.
    return (ix << 32) ^ (iy & 0xFFFFFFFFL);
}

private IndiceObstaculosColuna IndiceObstaculos(double tHU, double tHV)
{
    List<ObstaculoRect> lst = _obstaculos;
    // There is no index when the switch is off or the map holds fewer than 64 obstacles. Callers
    // then fall back to a full scan.
    if (!INDICE_OBST_COLUNA || lst == null || lst.Count < 64) return null;
    IndiceObstaculosColuna atual = _indiceObst;
    // The cached index stays valid while the list object and its count are unchanged. The check is
    // repeated under the lock so only one thread builds it.
    if (atual != null && atual.Fonte == (object)lst && atual.N == lst.Count)
        return atual;

    lock (_lkIndiceObst)
    {
        atual = _indiceObst;
        if (atual != null && atual.Fonte == (object)lst && atual.N == lst.Count)
            return atual;
        Interlocked.Increment(ref MontagensIndiceObstColuna);
        IndiceObstaculosColuna idx = new IndiceObstaculosColuna
        {
            Fonte = lst,
            N = lst.Count,
            TagU = tHU,
            TagV = tHV
        };
        // Cell size is four times the larger tag half extent, with a floor of 1e-6. For example,
        // tHU 0.5 and tHV 0.3 give cells of 2.0.
        idx.Cel = Math.Max(1e-6, 4.0 * Math.Max(tHU, tHV));
        for (int i = 0; i < lst.Count; i++)
        {
            ObstaculoRect o = lst[i];
            // These are the axis-aligned half extents of the rotated box. A box with half sizes 2
            // and 1 turned 90 degrees gives hU 1 and hV 2.
            double hU = o.hU * Math.Abs(o.cosA) + o.hV * Math.Abs(o.sinA);
            double hV = o.hU * Math.Abs(o.sinA) + o.hV * Math.Abs(o.cosA);
            long iix0 = (long)Math.Floor((o.cU - hU) / idx.Cel);
            long iix1 = (long)Math.Floor((o.cU + hU) / idx.Cel);
            long iiy0 = (long)Math.Floor((o.cV - hV) / idx.Cel);
            long iiy1 = (long)Math.Floor((o.cV + hV) / idx.Cel);
            // Boxes spanning more than 256 cells go to Grandes instead of the grid. With cells of
            // 2, a 40 by 40 box spans 20 by 20, or 400 cells.
            if ((iix1 - iix0 + 1L) * (iiy1 - iiy0 + 1L) > 256L)
            {
                idx.Grandes.Add(i);
                continue;
            }
            for (long a = iix0; a <= iix1; a++)
            {
                for (long b = iiy0; b <= iiy1; b++)
                {
                    long chave = ChaveCelulaObst(a, b);
                    List<int> bucket;
                    if (!idx.Grade.TryGetValue(chave, out bucket))
                        idx.Grade[chave] = bucket = new List<int>(4);
                    bucket.Add(i);
                }
            }
        }
        // The index is published only after it is fully built.
        _indiceObst = idx;

        return idx;
    }
}

// Candidatos da caixa sondada, sem repetir: as celulas que a caixa toca
// mais a lista GRANDES.
private static void CandidatosDoIndice(
    IndiceObstaculosColuna idx, double u, double v, double tHU, double tHV,
    List<int> saida, HashSet<int> vistos)
{
    saida.Clear();
    vistos.Clear();
    // These are the cells touched by the tag box. The seen set removes duplicates, because one
    // obstacle can sit in several cells.
    long ix0 = (long)Math.Floor((u - tHU) / idx.Cel);
    long ix1 = (long)Math.Floor((u + tHU) / idx.Cel);
    long iy0 = (long)Math.Floor((v - tHV) / idx.Cel);
    long iy1 = (long)Math.Floor((v + tHV) / idx.Cel);
    for (long ix = ix0; ix <= ix1; ix++)
    {
        for (long iy = iy0; iy <= iy1; iy++)
        {
            List<int> bucket;
            if (!idx.Grade.TryGetValue(ChaveCelulaObst(ix, iy), out bucket)) continue;
            for (int k = 0; k < bucket.Count; k++)
                if (vistos.Add(bucket[k])) saida.Add(bucket[k]);
        }
    }
    // Large obstacles are always returned as candidates.
    for (int k = 0; k < idx.Grandes.Count; k++)
        if (vistos.Add(idx.Grandes[k])) saida.Add(idx.Grandes[k]);
}

// Candidatos do retangulo [uMin,uMax] x [vMin,vMax]: todas as celulas que ele
// cobre mais a lista GRANDES, ordenados pelo indice no array. Devolve null
// sem indice valido para esta lista ou com mais de 4096 celulas.
private List<int> CandidatosDoSegmentoObst(
    List<ObstaculoRect> fonte, double uMin, double vMin, double uMax, double vMax)
{
    IndiceObstaculosColuna idx = _indiceObst;
    // Returns null when the index was built for another list or a different count.
    if (idx == null || idx.Fonte != (object)fonte || idx.N != fonte.Count)
        return null;
    // The buffers are reused between calls, so the returned list is overwritten by the next call.
    List<int> cand = _tlCandSeg ?? (_tlCandSeg = new List<int>(64));
    HashSet<int> vistos = _tlVistosSeg ?? (_tlVistosSeg = new HashSet<int>());
    cand.Clear();
    vistos.Clear();
    long ix0 = (long)Math.Floor(uMin / idx.Cel);
    long ix1 = (long)Math.Floor(uMax / idx.Cel);
    long iy0 = (long)Math.Floor(vMin / idx.Cel);
    long iy1 = (long)Math.Floor(vMax / idx.Cel);
    // Rectangles covering more than 4096 cells return null, and the caller scans instead.
    if ((ix1 - ix0 + 1L) * (iy1 - iy0 + 1L) > 4096L)
        return null;
    for (long ix = ix0; ix <= ix1; ix++)
    {
        for (long iy = iy0; iy <= iy1; iy++)
        {
            List<int> bucket;
            if (!idx.Grade.TryGetValue(ChaveCelulaObst(ix, iy), out bucket)) continue;
            for (int k = 0; k < bucket.Count; k++)
                if (vistos.Add(bucket[k])) cand.Add(bucket[k]);
        }
    }
    for (int k = 0; k < idx.Grandes.Count; k++)
        if (vistos.Add(idx.Grandes[k])) cand.Add(idx.Grandes[k]);
    // Sorting puts candidates in list order, the same order a full scan of the list would visit
    // them.
    cand.Sort();
    return cand;
}

// O juizo do corpo de uma posicao lendo o mapa de obstaculos pelo indice.
// Sem indice devolve false e a chamada original decide.
private bool CorpoAceitavelPeloIndice(
    double u, double v, HashSet<long> ign, double tHU, double tHV,
    out int nota, out bool bateuEmAnotacao, out bool aceitavel)
{
    // The return value tells whether the index was used. The out values are only meaningful when
    // it is true.
    nota = 0;
    bateuEmAnotacao = false;
    aceitavel = true;
    IndiceObstaculosColuna idx = IndiceObstaculos(tHU, tHV);
    if (idx == null) return false;
    List<ObstaculoRect> lst = _obstaculos;
    List<int> cand = _tlCandObst ?? (_tlCandObst = new List<int>(64));
    HashSet<int> vistos = _tlVistosObst ?? (_tlVistosObst = new HashSet<int>());
    CandidatosDoIndice(idx, u, v, tHU, tHV, cand, vistos);
    for (int k = 0; k < cand.Count; k++)
    {
        ObstaculoRect o = lst[cand[k]];
        if (ign != null && ign.Contains(o.id)) continue;
        if (!ColideTagComObstaculo(u, v, tHU, tHV, o)) continue;
        // Physical obstacles add their weight to the score but never reject the position.
        if (EhFisico(o.tipo))
        {
            nota += PesoDoObstaculo(o.tipo, false);
            continue;
        }
        // The first annotation hit rejects the position at once. Any score summed up to that point
        // is left as it is.
        bateuEmAnotacao = true;
        aceitavel = false;
        return true;
    }
    return true;
}
}
}
