/*
 * Plans the tags for the pipes of a view in a single pass. Each eligible pipe's preparation is
 * captured from PlanejarTag and handed to a PassadaLequeTubo, which builds and closes the fan.
 * Helpers add tags already planned by other stages or sessions to the obstacle map as rectangles
 * with negative ids. Others move a session's starting choice off an earlier session's START, slide
 * a tag box along a pipe until it fits, and count the final tags inside the crop. The last two
 * static helpers read or trim the negotiation inheritance memo, whose keys encode an index pair as
 * a*N+b.
 */
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace DetalharTubos
{
    // A4-B (D-315): o leque na vaga - a preparacao de cada tubo, a varredura ao longo dele, as
    // planejadas das outras etapas e sessoes no mapa, e o fecho da passada.
    public partial class Detalhamento : IExternalCommand
    {
        internal static readonly Dictionary<long, byte> MemoVazioNegoTubo = new Dictionary<long, byte>();

        /// <summary>
        /// Returns the number of pipes that passed the view filter, not the number of plans made.
        /// The distinct pipe types of paraTagear are recorded before the loop.
        /// </summary>
        private int PlanejarENegociarTubosNaVaga(List<Element> paraTagear, List<Plano> entries)
        {
            var pres = new List<PreparoTagTubo>();
            int passiveis = 0;
            AbrirPulsoTubo();
            RegistrarRepresentantesDaMedidaTubo(paraTagear);
            foreach (Element p in paraTagear)
            {
                // In a plan view only horizontal pipes qualify; in any other view the pipe must
                // enter the view.
                if ((_view is ViewPlan) ? !TuboEhHorizontal(p) : !TuboEntraNaVistaD245(p)) continue;
                passiveis++;
                // Clearing the last capture keeps one pipe's preparation from being reused for the
                // next. The capture flag is lowered in finally, so an exception in PlanejarTag
                // does not leave it raised for later calls.
                _preCapturadoTubo = null;
                _capturarPreparoTubo = true;
                try { PlanejarTag(p); } finally { _capturarPreparoTubo = false; }
                // When nothing was captured, a bare preparation holding only the pipe is still
                // added, so pres has exactly one entry per eligible pipe.
                pres.Add(_preCapturadoTubo ?? new PreparoTagTubo { Pipe = p });
            }
            var passada = new PassadaLequeTubo
            {
                ehSessao = _sessaoTubo != null, d466Sessao = false, dono = this, vid = VidTuboF(), pres = pres,
                fila = new List<ItemFilaTubo>(), ctx = _ctxPassadasTubo, startsProntos = new TaskCompletionSource<bool>(), entries = entries
            };
            passada.MontarEFecharNaVaga();
            passada.ColherResto();
            return passiveis;
        }

        // o mesmo trilho do PlanejarTag, a partir do que a preparacao capturou
        private Plano PlanejarTagDoPreparo(PreparoTagTubo pre)
        {
            // No preparation or no variant list means no plan.
            if (pre == null || pre.Variantes == null) return null;
            // Without a usable variant no plan is returned, but a flow arrow without text may
            // still be marked when negotiation is on in this view.
            if (!pre.OkVar)
            {
                if (NegociacaoTuboLigadaNaVista())
                    MarcarFlechaSemTextoDaListaTubo(pre.SemVariante, pre.ComInc, pre.SentidoAlvo, pre.UMid, pre.VMid, pre.Mid, pre.DuPipe, pre.DvPipe, pre.DuPerp, pre.DvPerp, pre.LenUv, pre.RaioTubo, pre.Margem, pre.Ignorar);
                return null;
            }
            SelecionarPoluicaoDoTubo(pre.ComInc, pre.Regiao);
            bool ehPlanta = _view is ViewPlan;
            // The planner is chosen in order. The fan planner is used when negotiation and the new
            // engine are both on in a plan view, or when D382 allows the fan outside plan. The new
            // engine alone in a plan view uses the motor. Everything else falls to the classic
            // planner with an 8 mm value.
            if ((NEGOCIACAO_TUBO && MOTOR_NOVO_TUBO && ehPlanta) || LequeForaDePlantaD382())
                return PlanejarTagPeloLeque(pre.Pipe, pre.Variantes, pre.Posicoes, pre.SentidoAlvo, pre.UMid, pre.VMid, pre.Mid, pre.DuPipe, pre.DvPipe, pre.DuPerp, pre.DvPerp, pre.LenUv, pre.RaioTubo, pre.Margem, pre.Ignorar);
            if (MOTOR_NOVO_TUBO && ehPlanta)
                return PlanejarTagMotor(pre.Pipe, pre.Variantes, pre.Posicoes, pre.SentidoAlvo, pre.UMid, pre.VMid, pre.Mid, pre.DuPipe, pre.DvPipe, pre.DuPerp, pre.DvPerp, pre.LenUv, pre.RaioTubo, pre.Margem, pre.Ignorar);
            return PlanejarClassicoTuboD293(pre.Pipe, pre.Variantes, pre.SentidoAlvo, pre.UMid, pre.VMid, pre.Mid, pre.DuPipe, pre.DvPipe, pre.DuPerp, pre.DvPerp, pre.LenUv, pre.RaioTubo, pre.Margem, MmP(8d), pre.Ignorar);
        }

        // Desliza a caixa a partir da base ao longo do tubo (+passo, -passo, +2 passos, ...) ate
        // maxAlong; a primeira posicao no recorte e sem conflito vira o plano.
        internal Plano VarrerAoLongo(Element pipe, FamilySymbol sym, double w, double h, double headOffU, double headOffV,
            double uBase, double vBase, double uMid, double vMid, XYZ mid, double duPipe, double dvPipe,
            double aabbHU, double aabbHV, double passo, double maxAlong, HashSet<long> ignorar)
        {
            // Distances run 0, passo, 2*passo, and so on up to maxAlong. For example, passo 0.5
            // and maxAlong 1 try d=0 (+ side only), then 0.5 and 1 on both sides. A step of zero
            // or less jumps past maxAlong, so only the base is tried. The 1e-09 slack lets d reach
            // maxAlong despite rounding.
            for (double d = 0; d <= maxAlong + 1e-09; d += passo > 0 ? passo : maxAlong + 1)
                foreach (int lado in d == 0 ? new[] { 1 } : new[] { 1, -1 })
                {
                    double u = uBase + duPipe * lado * d, v = vBase + dvPipe * lado * d;
                    // The first position that lies inside the crop with zero conflicts wins.
                    // Nearer positions are therefore preferred, and the + side beats the - side at
                    // equal distance.
                    if (CaixaNoRecorteTubo(u, v, duPipe, dvPipe, w / 2d, h / 2d)
                        && ContarConflitosTagTubo(u, v, duPipe, dvPipe, w / 2d, h / 2d, aabbHU, aabbHV, ignorar) == 0)
                        return MontarPlano(pipe, sym, u, v, uMid, vMid, mid, w, h, duPipe, dvPipe, headOffU, headOffV, aabbHU, aabbHV);
                }
            // No position along the pipe fit.
            return null;
        }

        // as planejadas das outras etapas (sempre: tambem durante o leque paralelo) no mapa
        void ObstaculosPlanejadosTubo(long vid, bool sempre)
        {
            // The filter accepts every engine name.
            int n = InjetarPlanejadasTubo(vid, sempre, motor => true);
            if (n > 0) LogTubo("  [CONTINUO] (tubo) " + n + " tag(s) PLANEJADA(s) de outras etapas no mapa de obstaculos (sem existir no Revit)");
        }

        // os STARTs das sessoes anteriores desta vista entram no mapa antes do leque da sessao
        private void InjetarStartsAnterioresTubo(long vid)
        {
            // Only entries whose engine name ends in "~start" pass.
            int n = InjetarPlanejadasTubo(vid, true, motor => motor.EndsWith("~start", StringComparison.Ordinal));
            if (n > 0) LogTubo("  [TUBO-SESSAO] " + n + " START(s) de sessao anterior no mapa de obstaculos");
            // The prepared-obstacles flag is cleared because the map has just changed.
            _obstPreparadosTubo = false;
        }

        private int InjetarPlanejadasTubo(long vid, bool sempre, Func<string, bool> doMotor)
        {
            // Nothing is injected when planned tags are off or there is no obstacle list.
            if (!TagsPlanejadas.Ligado || _obstaculos == null) return 0;
            string meu = MotorPlanejadasTubo();
            // Planned tags live in the map with negative ids. Collecting those already present
            // stops the same target from being added twice.
            var jaNoMapa = new HashSet<long>(_obstaculos.Where(o => o.id < 0).Select(o => o.id));
            int n = 0;
            foreach (TagsPlanejadas.Planejada p in sempre ? TagsPlanejadas.DaVistaSempre(vid, meu) : TagsPlanejadas.DaVista(vid, meu))
            {
                // This engine's own START entries are skipped, as is any entry the engine filter
                // rejects.
                if (p == null || p.Motor == null || p.Motor == meu + "~start" || !doMotor(p.Motor)) continue;
                // The id is -|Alvo|, with 0 mapped to 1. For example, Alvo 42 gives -42, so two
                // planned tags for one target collapse into a single obstacle.
                long idPlan = -Math.Abs(p.Alvo == 0 ? 1L : p.Alvo);
                if (!jaNoMapa.Add(idPlan)) continue;
                TagsPlanejadas.Obstaculos(p.Forma, out double u0, out double v0, out double u1, out double v1, null);
                // The shape enters the map as the axis-aligned rectangle of its bounds, labelled
                // PLANEJADA.
                _obstaculos.Add(ObstaculoRect.FromAABB(u0, v0, u1, v1, idPlan));
                _rotuloObst[idPlan] = "PLANEJADA";
                n++;
            }
            return n;
        }

        // D-466: o leque da sessao foi montado sem os STARTs das sessoes anteriores; a partida que
        // cai sobre um deles passa para a 1a possibilidade livre do leque inteiro guardado.
        private void AdaptarSessaoD466Tubo(List<ItemFilaTubo> fila, long vid)
        {
            // Collects the boxes of START tags from other sessions of this view, excluding this
            // engine's own START.
            var starts = new List<double[]>();
            foreach (TagsPlanejadas.Planejada pl in TagsPlanejadas.DaVistaSempre(vid, MotorPlanejadasTubo()))
            {
                if (pl?.Motor == null || !pl.Motor.EndsWith("~start", StringComparison.Ordinal) || pl.Motor == MotorPlanejadasTubo() + "~start") continue;
                TagsPlanejadas.Obstaculos(pl.Forma, out double u0, out double v0, out double u1, out double v1, null);
                starts.Add(new[] { u0, v0, u1, v1 });
            }
            // Strict overlap between a possibility's box (centre plus or minus its half extents)
            // and a START box; edges that only touch do not count as a clash.
            Func<PossibilidadeTagTubo, bool> choca = x => starts.Any(b => x.u - x.aabbHU < b[2] && x.u + x.aabbHU > b[0] && x.v - x.aabbHV < b[3] && x.v + x.aabbHV > b[1]);
            int trocadas = 0;
            foreach (ItemFilaTubo it in fila)
            {
                // Items are skipped if they have no start, no fan, or an out-of-range index, and
                // also when their current choice already clears every START.
                if (it?.Start == null || it.Esc?.leque == null || it.Esc.idx < 0 || it.Esc.idx >= it.Esc.leque.Count || !choca(it.Esc.leque[it.Esc.idx])) continue;
                // A replacement is possible only when a saved fan exists for this pipe and some
                // entry in it is clear.
                if (!_d466LequeTubo.TryGetValue(IdTuboF(it.Pipe), out LequeD466Tubo guardado) || guardado.Leque == null) continue;
                PossibilidadeTagTubo livre = guardado.Leque.FirstOrDefault(x => x != null && !choca(x));
                if (livre == null) continue;
                // The clear possibility is appended to the item's fan, and both idx and idxPartida
                // point at it. The Start plan is then rewritten with its symbol, position, size,
                // head offset, box and leader flag.
                it.Esc.leque.Add(livre);
                it.Esc.idx = it.Esc.idxPartida = it.Esc.leque.Count - 1;
                Plano st = it.Start;
                st.Sym = livre.sym?.Sym; st.UTag = livre.u; st.VTag = livre.v; st.TagW = livre.w; st.TagH = livre.h;
                st.HeadOffU = livre.offU; st.HeadOffV = livre.offV; st.AabbHalfU = livre.aabbHU; st.AabbHalfV = livre.aabbHV; st.ForcarLeader = livre.comLeader;
                trocadas++;
            }
            LogTubo("  [D-466] (tubo, " + MotorPlanejadasTubo() + ") " + starts.Count + " START(s) de sessao anterior; " + trocadas + " partida(s) trocada(s) pelo leque guardado");
        }

        private void GarantirPontaDeSetaDaTagTubo(List<Plano> entries)
        {
            if (entries == null) return;
            // Only symbols used by plans with a leader are gathered, without repeats, and the
            // arrowhead check runs only if there is at least one.
            var syms = entries.Where(p => p != null && p.Sym != null && TemLeader(p)).Select(p => p.Sym).Distinct().ToList();
            if (syms.Count > 0) PontaDeSetaTagPecaAcessorio.GarantirTubo(_doc, syms, LogTubo);
        }

        private string MedirTagsFinaisNoRecorteTubo(List<ElementId> ids)
        {
            int dentro = 0, fora = 0;
            foreach (ElementId id in ids ?? new List<ElementId>())
            {
                // A tag with no bounding box in this view is counted neither inside nor outside
                // the crop.
                var bb = _doc.GetElement(id) is IndependentTag tag ? BbParaUv(tag.get_BoundingBox(_view)) : null;
                if (!bb.HasValue) continue;
                if (RetanguloNoRecorteTubo(bb.Value.uMin, bb.Value.vMin, bb.Value.uMax, bb.Value.vMax)) dentro++; else fora++;
            }
            return string.Format(CultureInfo.InvariantCulture, "  [TUBO-RECORTE-FINAL] {0} tag(s) medida(s) depois de gravar: {1} dentro do recorte, {2} fora", dentro + fora, dentro, fora);
        }

        // Soltura de heranca (T5): solta do memo os pares fora do cluster corrente.
        private static string SoltarMemoForaDoClusterTuboT5(HerancaNegociacaoTubo h, List<int> comp)
        {
            // A memo key encodes the pair (a, b) as a*N+b; with N=10, key 23 decodes to 2 and 3. A
            // pair is released when either index lies outside the cluster. Its cell count is
            // subtracted from Celulas, and Solturas goes up by one.
            var emComp = new bool[h.N];
            foreach (int g in comp) emComp[g] = true;
            var soltar = h.Memo.Keys.Where(chave => !emComp[(int)(chave / h.N)] || !emComp[(int)(chave % h.N)]).ToList();
            long soltas = 0;
            foreach (long chave in soltar)
            {
                soltas += h.Memo[chave].Count;
                h.Memo.Remove(chave);
            }
            h.Celulas -= soltas;
            h.Solturas++;
            return "  [NEGOCIA] (tubo) heranca: memo passou da metade do teto (" + h.CelulasMax.ToString("N0", CultureInfo.InvariantCulture)
                + " celulas) - soltos " + soltas.ToString("N0", CultureInfo.InvariantCulture) + " de " + soltar.Count + " par(es) fora do cluster";
        }

        // celulas do memo ENTRE os pares do cluster. So leitura.
        private static long CelulasDoClusterTubo(HerancaNegociacaoTubo h, List<int> comp)
        {
            // Keys are built as min*N+max, so the order inside comp does not matter. With comp {7,
            // 2} and N=10 the key read is 27.
            long celulas = 0;
            for (int a = 0; a < comp.Count; a++)
                for (int b = a + 1; b < comp.Count; b++)
                    if (h.Memo.TryGetValue((long)Math.Min(comp[a], comp[b]) * h.N + Math.Max(comp[a], comp[b]), out var matriz))
                        celulas += matriz.Count;
            return celulas;
        }
    }
}
