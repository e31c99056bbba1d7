/*
 * Connection-tag steps of the detailing command: feeds each placed connection into the global
 * negotiation, probes candidate J0 positions for what would veto them, gathers optional S0
 * statistics comparing rectangle and silhouette conflicts, tries pattern memory for a group of
 * connections, and wraps tag insertion and obstacle mapping with timing logs.
 * NoDaConexaoParaNegGlobal fills _noNegGlobalDe, which AnotarCabecaLancadaConexaoNG later reads to
 * report where the head was actually launched. MarcarDegradadaJ0Conexao fills
 * _j0DegradadasConexao, which SondarJ0Conexao checks before probing. The S0 counters and the
 * _s0Integral cache are zeroed by ResetS0PorVista, added to by MedirS0 and printed by ResumoS0.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using System;
using System.Collections.Generic;

using System.Diagnostics;

using System.Globalization;
using System.Linq;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Records an entry whose engine hit the time ceiling, so SondarJ0Conexao skips it with the
        /// reason "motor degradado pelo teto de tempo". Does nothing while the global negotiation
        /// is off or the entry is null. The set is created on first use.
        /// </summary>
        private void MarcarDegradadaJ0Conexao(Detalhamento.ElementEntry e)
        {
            if (!NegociacaoGlobal.Ligada || e == null) return;
            if (_j0DegradadasConexao == null) _j0DegradadasConexao = new HashSet<Detalhamento.ElementEntry>();
            _j0DegradadasConexao.Add(e);
        }

        /// <summary>
        /// Builds the negotiation node for one placed connection. If the chosen placement is found
        /// in the universe, every possibility becomes a candidate judged against it, with its index
        /// as the current choice. If not, the node gets one candidate built from the placement
        /// itself, plus a MotivoImovel text. Returns null when the universe is empty or MontarNo
        /// gives null.
        /// </summary>
        private NoGlobal NoDaConexaoParaNegGlobal(Detalhamento.ConexaoPosicionada cp, long host, CfgNegGlobal cfg)
        {
            var universo = Universo(cp);
            if (universo == null || universo.Count == 0) return null;
            int ind = -1;
            // The first possibility matching the connection's head and L wins; later duplicates
            // are ignored.
            for (int i = 0; i < universo.Count; i++) { if (EhAFinalDaConexaoNG(universo[i], cp)) { ind = i; break; } }
            NoGlobal n;
            if (ind >= 0)
            {
                var final = universo[ind];
                var cands = new List<CandBruta>(universo.Count);
                foreach (var p in universo) cands.Add(CandBrutaConexao(p, final));
                n = NegociacaoGlobal.MontarNo("conexao", "conexao", host, 0L, 0L, _margem, cands, ind, cfg, true, false, false);
            }
            else
            {
                var cb = new CandBruta
                {
                    Forma = NegociacaoGlobal.FormaAabbComL(cp.uTag, cp.vTag, _meiaU, _meiaV, true, cp.rot.cotU, cp.rot.cotV, cp.rot.uToque, cp.rot.vToque),
                    PontaU = cp.rot.uToque, PontaV = cp.rot.vToque, CotU = cp.rot.cotU, CotV = cp.rot.cotV
                };
                n = NegociacaoGlobal.MontarNo("conexao", "conexao", host, 0L, 0L, _margem, new List<CandBruta> { cb }, 0, cfg, true, false, true);
                if (n != null) n.MotivoImovel = "final nao identificada no universo (nenhuma com a cabeca e o L da conexao)";
            }
            if (n == null) return null;
            // The planned head is always the connection's own tag position, even when the node
            // came from the fallback branch.
            n.CabecaPlanU = cp.uTag; n.CabecaPlanV = cp.vTag;
            if (_noNegGlobalDe == null) _noNegGlobalDe = new Dictionary<Detalhamento.ElementEntry, NoGlobal>();
            // A placement without an entry still gets its node returned but is not registered, so
            // AnotarCabecaLancadaConexaoNG cannot find it later.
            if (cp.entry != null) _noNegGlobalDe[cp.entry] = n;
            return n;
        }

        private void AnotarCabecaLancadaConexaoNG(Detalhamento.ElementEntry e, double uH, double vH)
        {
            if (!NegociacaoGlobal.Ligada || e == null || _noNegGlobalDe == null) return;
            // The launched head is passed as an offset from the entry's tag point. For example, uH
            // = 10.5 with UTag = 10 gives 0.5.
            NoGlobal n; if (_noNegGlobalDe.TryGetValue(e, out n)) NegociacaoGlobal.CabecaLancada(n, uH - e.UTag, vH - e.VTag);
        }

        /// <summary>
        /// Position must match with exact double equality. The four rotation values (dimensions and
        /// touch points) are compared through NegociacaoGlobal.IgualNaN.
        /// </summary>
        private static bool EhAFinalDaConexaoNG(PossibilidadeTag p, Detalhamento.ConexaoPosicionada cp)
        {
            return p != null && p.u == cp.uTag && p.v == cp.vTag
                && NegociacaoGlobal.IgualNaN(p.rot.cotU, cp.rot.cotU) && NegociacaoGlobal.IgualNaN(p.rot.cotV, cp.rot.cotV)
                && NegociacaoGlobal.IgualNaN(p.rot.uToque, cp.rot.uToque) && NegociacaoGlobal.IgualNaN(p.rot.vToque, cp.rot.vToque);
        }

        /// <summary>
        /// Compares possibility p with the final f key by key: foraCrop first, then NotaComRegua,
        /// then the leader band. Piorou is true when p is worse at the first key that differs. Tier
        /// is the sign of a coarse class difference, where being out of crop weighs 2 and a
        /// positive note weighs 1. Example: p has foraCrop 0 and nota 3, so ch = 1; f is clean, so
        /// cf = 0; Tier = 1. f is assumed non-null.
        /// </summary>
        private CandBruta CandBrutaConexao(PossibilidadeTag p, PossibilidadeTag f)
        {
            if (p == null) return null;
            int ch = (p.foraCrop > 0 ? 2 : 0) + (p.nota > 0 ? 1 : 0);
            int cf = (f.foraCrop > 0 ? 2 : 0) + (f.nota > 0 ? 1 : 0);
            int c = p.foraCrop.CompareTo(f.foraCrop);
            if (c == 0) c = NotaComRegua(p).CompareTo(NotaComRegua(f));
            if (c == 0) c = FaixaLeader(p.leaderMm).CompareTo(FaixaLeader(f.leaderMm));
            return new CandBruta
            {
                Forma = NegociacaoGlobal.FormaAabbComL(p.u, p.v, _meiaU, _meiaV, true, p.rot.cotU, p.rot.cotV, p.rot.uToque, p.rot.vToque),
                LeaderMm = p.leaderMm, DistMm = p.distMm, Piorou = c > 0, Tier = Math.Sign(ch - cf),
                PontaU = p.rot.uToque, PontaV = p.rot.vToque, CotU = p.rot.cotU, CotV = p.rot.cotV,
                ChaveNativa = NotaComRegua(p), Faixa = FaixaLeader(p.leaderMm)
            };
        }

        /// <summary>
        /// Probes where this connection's tag could go and what blocks each spot. It builds the
        /// sweep and direct candidates and clamps them. It keeps the positions NegociacaoGlobal
        /// selects, passing 2000 and the larger of the start and final body distances. Each
        /// position is then counted as killed by shape, accepted with no vetoes, vetoed only by
        /// this round, or vetoed by others. Cancellation is rethrown; any other exception is
        /// written into Pulada instead of propagating.
        /// </summary>
        private SondaJ0 SondarJ0Conexao(Detalhamento.ConexaoPosicionada cp, HashSet<long> rodada, Dictionary<long, VetorJ0> cache, List<Detalhamento.ElementEntry> todas)
        {
            var sd = new SondaJ0 { Motor = "conexao", MargemFt = _margem };
            var sw = RelogioMotor.StartNew();
            // When AntesDaSondaJ0 refuses, the probe is returned untouched: Ms stays unset and
            // DepoisDaSondaJ0 is not called.
            if (!NegociacaoGlobal.AntesDaSondaJ0(sd)) return sd;
            try
            {
                var entry = cp.entry;
                var univ = Universo(cp);
                if (entry == null || univ == null || univ.Count == 0) { sd.Pulada = "sem universo"; return sd; }
                if (_j0DegradadasConexao != null && _j0DegradadasConexao.Contains(entry)) { sd.Pulada = "motor degradado pelo teto de tempo"; return sd; }

                long hostId = IdDoEntry(entry);
                var meu = new HashSet<long> { hostId };
                IgnorarZonasLigadas(meu, hostId);
                // meu (the host and whatever IgnorarZonasLigadas adds) is the ignore set for veto
                // vectors. propo also excludes the round's ids, but only when judging body
                // acceptability. Tags from the round therefore still yield vectors, which are then
                // flagged by DaRodada.
                var propo = new HashSet<long>(meu);
                if (rodada != null) propo.UnionWith(rodada);

                // The start reference is the first entry of the fan, or the first possibility in
                // the universe when the fan is empty.
                var start = cp.leque != null && cp.leque.Count > 0 ? cp.leque[0] : univ[0];
                int nS; bool emC; CorpoAceitavel(start.u, start.v, propo, out nS, out emC);
                sd.NotaStart = nS;
                sd.DistStart = DistAoCorpoMm(start.u, start.v, entry);
                sd.DistFinal = DistAoCorpoMm(cp.uTag, cp.vTag, entry);

                var brutos = GerarCandidatosVarredura(entry);
                brutos.AddRange(CandidatosDiretos(entry));
                var posBrutas = new List<double[]>(brutos.Count);
                // The label carried by each raw candidate is dropped; only the clamped u,v pair
                // goes forward.
                foreach ((double u, double v, string) c in brutos) { var cl = ClampUvMotor(c.u, c.v); posBrutas.Add(new double[] { cl.u, cl.v }); }
                var posJ0 = NegociacaoGlobal.SelecionarPosicoesJ0(posBrutas, (a, b) => DistAoCorpoMm(a, b, entry), Math.Max(sd.DistStart, sd.DistFinal), 2000);
                NegociacaoGlobal.MarcarCoberturaJ0(sd, posJ0);
                var irmaos = ConexoesAlvoVizinhas(entry, todas);
                foreach (var pos in posJ0)
                {
                    double uC = pos[0], vC = pos[1];
                    sd.Testadas++;
                    // Shape kills: outside the view, over another target connection (only when
                    // VETO_TAG_SOBRE_CONEXAO is set), or over the connection's own body.
                    if (ForaDaVista(uC, vC) || (VETO_TAG_SOBRE_CONEXAO && TagCobreOutraConexaoAlvo(uC, vC, entry, irmaos))
                        || TagSobreProprioCorpo(uC, vC, entry))
                    { sd.MortasForma++; continue; }
                    var vetores = VetoresJ0Conexao(uC, vC, meu, rodada, cache);
                    // A position with no veto vectors counts as an accepted head and is not
                    // stored.
                    if (vetores.Count == 0) { sd.AceitasCabeca++; continue; }
                    // SoRodada needs every vector to come from the current round and the body at
                    // that spot to be acceptable. Only such vetoes are tested for dominating the
                    // start.
                    bool soRod = true; foreach (var vv in vetores) { if (!vv.DaRodada) { soRod = false; break; } }
                    int notaV; bool emV; bool acV = CorpoAceitavel(uC, vC, propo, out notaV, out emV);
                    var v1 = new VetadaJ0 { Cabeca = NegociacaoGlobal.CabecaJ0(uC, vC, _meiaU, _meiaV), DistMm = pos[2], Nota = notaV, SoRodada = soRod && acV, Vetores = vetores };
                    v1.DominaStart = v1.SoRodada && NegociacaoGlobal.DominaStart(notaV, pos[2], sd.NotaStart, sd.DistStart);
                    if (v1.SoRodada) sd.VetadasRodada++; else sd.VetadasOutras++;
                    NegociacaoGlobal.GuardarVetadaJ0(sd, v1);
                }
            }
            catch (CancelamentoDoLote) { throw; }
            catch (Exception ex) { sd.Pulada = "falhou (" + ex.GetType().Name + ")"; }
            // Reached after the loop finishes or after a non-cancellation exception. The early
            // returns inside the try leave Ms at its default and skip DepoisDaSondaJ0.
            sd.Ms = sw.ElapsedMilliseconds;
            NegociacaoGlobal.DepoisDaSondaJ0(sd);
            return sd;
        }

        /// <summary>
        /// Returns one vector per distinct non-physical obstacle that collides with the tag box
        /// grown by the margin on each side. Ids in ign are skipped. Class is 0 for head tags, 1
        /// for leader lines and 2 for anything else.
        /// </summary>
        private List<VetorJ0> VetoresJ0Conexao(double u, double v, HashSet<long> ign, HashSet<long> rodada, Dictionary<long, VetorJ0> cache)
        {
            var v0 = new List<VetorJ0>();
            if (_obstaculos == null) return v0;
            double halfU = _meiaU + _margem, halfV = _meiaV + _margem;
            var sel = ObstaculosPerto(u, v, halfU, halfV);
            // When ObstaculosPerto gives no index list, every obstacle is scanned.
            int n = sel != null ? sel.Count : _obstaculos.Count;
            var vistos = new HashSet<long>();
            for (int k = 0; k < n; k++)
            {
                var o = sel != null ? _obstaculos[sel[k]] : _obstaculos[k];
                if (ign != null && ign.Contains(o.id)) continue;
                if (EhFisico(o.tipo)) continue;
                if (!ColideTagComObstaculo(u, v, halfU, halfV, o)) continue;
                // An obstacle id already seen adds no second vector.
                if (!vistos.Add(o.id)) continue;
                int classe = o.tipo == TipoObstaculo.HeadTag ? 0 : (o.tipo == TipoObstaculo.LinhaChamada ? 1 : 2);
                v0.Add(NegociacaoGlobal.VetorJ0De(_doc, o.id, classe, rodada, cache));
            }
            return v0;
        }
        private void CarregarFlagsS0()
        {
            // S0 measuring is off unless the configuration enables it; both MedirS0 and ResumoS0
            // return early while it is off.
            S0_MEDIR = LerBoolCfg("conexao_conflito_silhueta_medir", false);
        }

        /// <summary>
        /// Builds a summed-area table with a zero first row and column. Cell (j+1, i+1) counts the
        /// full mask cells in rows 0..j and columns 0..i; it is computed as that row's running
        /// count plus the value above. Example: a 2x2 all-full mask gives 4 at index 2*3+2. Returns
        /// null when there is no mask or the table size would pass int.MaxValue.
        /// </summary>
        internal static int[] IntegralDaMascaraS0(MascaraUv m)
        {
            if (m == null || m.Cheia == null) return null;
            int nU = m.NU, nV = m.NV;
            var gcW = nU + 1;
            var i2 = new int[(long)gcW * (nV + 1) > int.MaxValue ? 0 : (gcW * (nV + 1))];
            if (i2.Length == 0) return null;
            for (int jj = 0; jj < nV; jj++)
            {
                int run = 0;
                for (int ii = 0; ii < nU; ii++)
                {
                    if (m.Cheia[jj * nU + ii]) run++;
                    i2[(jj + 1) * gcW + (ii + 1)] = i2[jj * gcW + (ii + 1)] + run;
                }
            }
            return i2;
        }

        /// <summary>
        /// Counts full cells whose centres lie strictly inside the rectangle. Cell c has its centre
        /// at U0 + (c + 0.5)·Cel, so c0 is the first centre above u0. Example: U0 = 0, Cel = 1, u0
        /// = 0.5 gives c0 = 1, since cell 0's centre sits exactly on the edge. Returns 0 for an
        /// empty, inverted or NaN rectangle. Uses the four-corner table lookup when a table is
        /// given, otherwise a direct loop.
        /// </summary>
        internal static int CheiasNoRetanguloS0(MascaraUv m, int[] integral, double u0, double v0, double u1, double v1)
        {
            if (m == null || m.Cheias <= 0 || !(u1 > u0) || !(v1 > v0)) return 0;
            int c0 = (int)Math.Floor((u0 - m.U0) / m.Cel - 0.5) + 1;
            int c1 = (int)Math.Ceiling((u1 - m.U0) / m.Cel - 0.5) - 1;
            int rr0 = (int)Math.Floor((v0 - m.V0) / m.Cel - 0.5) + 1;
            int rr1 = (int)Math.Ceiling((v1 - m.V0) / m.Cel - 0.5) - 1;
            if (c0 < 0) c0 = 0;
            if (rr0 < 0) rr0 = 0;
            if (c1 > m.NU - 1) c1 = m.NU - 1;
            if (rr1 > m.NV - 1) rr1 = m.NV - 1;
            if (c1 < c0 || rr1 < rr0) return 0;
            if (integral != null)
            {
                int W = m.NU + 1;
                return integral[(rr1 + 1) * W + (c1 + 1)] - integral[rr0 * W + (c1 + 1)] - integral[(rr1 + 1) * W + c0] + integral[rr0 * W + c0];
            }
            int q = 0;
            for (int rr = rr0; rr <= rr1; rr++)
                for (int cc = c0; cc <= c1; cc++)
                    if (m.Cheia[rr * m.NU + cc]) q++;
            return q;
        }

        /// <summary>
        /// Pair codes: 1 means rectangle and silhouette both touch, 2 means the rectangle touches
        /// only air, 3 means only the silhouette touches, 4 means the rectangle touches and there
        /// is no mask, and 0 means nothing counts.
        /// </summary>
        internal static int ClassificarParS0(bool retangulo, bool temMascara, bool silhueta)
        {
            if (!temMascara) return retangulo ? 4 : 0;
            if (retangulo) return silhueta ? 1 : 2;
            return silhueta ? 3 : 0;
        }

        private void ResetS0PorVista()
        {
            // Clearing _s0Integral together with _s0BytesIntegral restarts the table memory
            // budget.
            _s0Posicoes = _s0RetPares = _s0Ambos = _s0Ar = _s0SemMascara = _s0SoSil = 0;
            _s0PosVetoRet = _s0PosVoltaria = _s0PosLivreRet = _s0PosSilVetaria = 0;
            _s0ProRet = _s0ProAr = _s0ProSemMascara = _s0ProSoSil = 0;
            _s0Ticks = 0; _s0BytesIntegral = 0; _s0Tabelas = 0; _s0SemTabela = 0;
            _s0Integral.Clear();
        }

        /// <summary>
        /// Only reads _silhCache and never computes a silhouette. Yields null for id 0, a missing
        /// or failed silhouette, or a mask with no full cells.
        /// </summary>
        private MascaraUv MascaraExistenteS0(ElementEntry e)
        {
            long idC = IdDoEntry(e);
            SilhuetaAlvo sC;
            if (idC == 0 || !_silhCache.TryGetValue(idC, out sC) || sC == null || !sC.Ok) return null;
            var mC = sC.Mascara;
            if (mC == null || mC.Cheias <= 0) return null;
            return mC;
        }

        /// <summary>
        /// Caches one table per mask, null results included, under a 64 MiB total budget. A 999x999
        /// mask costs 4·1000·1000 = 4,000,000 bytes. Once the budget would be passed, the mask
        /// caches null and CheiasNoRetanguloS0 falls back to its loop.
        /// </summary>
        private int[] IntegralS0(MascaraUv m)
        {
            int[] it;
            if (_s0Integral.TryGetValue(m, out it)) return it;
            long bytes = 4L * (m.NU + 1) * (m.NV + 1);
            if (_s0BytesIntegral + bytes > 64L * 1024 * 1024) { it = null; _s0SemTabela++; }
            else { it = IntegralDaMascaraS0(m); if (it != null) { _s0BytesIntegral += bytes; _s0Tabelas++; } }
            _s0Integral[m] = it;
            return it;
        }

        /// <summary>
        /// For one candidate position, compares the tag box with every other entry's body rectangle
        /// and silhouette, then with the connection's own body, and tallies the outcomes. Elapsed
        /// ticks go into _s0Ticks and are passed to RelogioMotor.Pausar. Any exception is
        /// swallowed, keeping whatever counts were made up to that point.
        /// </summary>
        private void MedirS0(double u, double v, ElementEntry atual, List<ElementEntry> todas)
        {
            if (!S0_MEDIR || _vistaEhPlanta || atual == null) return;
            long T0 = SondaClusterNego.Agora();
            try
            {
            _s0Posicoes++;
            double l = u - _meiaU - _margem, r = u + _meiaU + _margem, b = v - _meiaV - _margem, t = v + _meiaV + _margem;
            long atualId = IdDoEntry(atual);
            bool algumRetangulo = false, vetaRetOuVoltaria = true, algumaSoSil = false;
            if (todas != null && atualId != 0)
                foreach (var off in todas)
                {
                    if (off == null) continue;
                    long offId = IdDoEntry(off);
                    if (offId == 0 || offId == atualId) continue;
                    var c = CorpoUv(off);
                    bool retangulo = l < c.uMax && r > c.uMin && b < c.vMax && t > c.vMin;
                    var oc = MascaraExistenteS0(off);
                    bool silhueta = false;
                    // The mask's extent is checked against the box before counting cells.
                    if (oc != null && r > oc.U0 && l < oc.U0 + oc.NU * oc.Cel && t > oc.V0 && b < oc.V0 + oc.NV * oc.Cel)
                        silhueta = CheiasNoRetanguloS0(oc, IntegralS0(oc), l, b, r, t) > 0;
                    int cls = ClassificarParS0(retangulo, oc != null, silhueta);
                    if (retangulo) { _s0RetPares++; algumRetangulo = true; }
                    switch (cls)
                    {
                        // A pair where the rectangle hit real silhouette, or hit a body with no
                        // mask, means the silhouette would also keep this position vetoed.
                        case 1: _s0Ambos++; vetaRetOuVoltaria = false; break;
                        case 2: _s0Ar++; break;
                        case 4: _s0SemMascara++; vetaRetOuVoltaria = false; break;
                        case 3: _s0SoSil++; algumaSoSil = true; break;
                    }
                }
            // A rectangle-vetoed position would come back only if every rectangle hit was air and
            // no pair was silhouette-only. A rectangle-free position that some silhouette touches
            // would newly be vetoed.
            if (algumRetangulo) { _s0PosVetoRet++; if (vetaRetOuVoltaria && !algumaSoSil) _s0PosVoltaria++; }
            else { _s0PosLivreRet++; if (algumaSoSil) _s0PosSilVetaria++; }
            var ic = CorpoUv(atual);
            bool abR = l < ic.uMax && r > ic.uMin && b < ic.vMax && t > ic.vMin;
            var oi = MascaraExistenteS0(atual);
            bool abS = oi != null && CheiasNoRetanguloS0(oi, IntegralS0(oi), l, b, r, t) > 0;
            // For the own body, codes 2 and 4 also count as rectangle hits, so _s0ProRet covers
            // codes 1, 2 and 4.
            switch (ClassificarParS0(abR, oi != null, abS))
            {
                case 1: _s0ProRet++; break;
                case 2: _s0ProRet++; _s0ProAr++; break;
                case 4: _s0ProRet++; _s0ProSemMascara++; break;
                case 3: _s0ProSoSil++; break;
            }
            }
            catch { }
            finally
            {
                long dT = SondaClusterNego.Agora() - T0;
                _s0Ticks += dT;
                RelogioMotor.Pausar(dT);
            }
        }

        /// <summary>
        /// Returns null while measuring is off and a fixed note for plan views. Ticks are converted
        /// with Stopwatch.Frequency. The air percentage is AR over pairs where the rectangle hit a
        /// masked body. 1024/16 prints the same 64 MB ceiling used in IntegralS0.
        /// </summary>
        private string ResumoS0()
        {
            if (!S0_MEDIR) return null;
            var inv = CultureInfo.InvariantCulture;
            if (_vistaEhPlanta) return "  [SILH-S0] (so mede, cfg conexao_conflito_silhueta_medir) planta: fora (o S0 mede corte e 3D)";
            double ms = _s0Ticks * 1000.0 / Stopwatch.Frequency;
            return string.Format(inv, "  [SILH-S0] (so mede, cfg conexao_conflito_silhueta_medir) {0} posicao(oes) julgada(s) | outras conexoes-alvo: o retangulo tocou {1} par(es): a silhueta tambem {2}, AR {3} ({4:F0}%), sem mascara {5}; a silhueta tocou e o retangulo NAO: {6} | posicoes: vetadas pelo retangulo {7} (das quais {8} so por ar: voltariam), livres pelo retangulo {9} (das quais {10} a silhueta vetaria) | proprio corpo: retangulo {11} (ar {12}, sem mascara {13}), so silhueta {14} | custo {15:F0} ms ({16} tabela(s) integral(is), {17:F1} MB{18})",
                _s0Posicoes, _s0RetPares, _s0Ambos, _s0Ar, _s0Ambos + _s0Ar > 0 ? 100.0 * _s0Ar / (_s0Ambos + _s0Ar) : 0.0, _s0SemMascara, _s0SoSil,
                _s0PosVetoRet, _s0PosVoltaria, _s0PosLivreRet, _s0PosSilVetaria, _s0ProRet, _s0ProAr, _s0ProSemMascara, _s0ProSoSil,
                ms, _s0Tabelas, _s0BytesIntegral / (1024.0 * 1024.0), _s0SemTabela > 0 ? string.Format(inv, ", {0} mascara(s) sem tabela: teto de {1} MB", _s0SemTabela, 1024 / 16) : "");
        }

        /// <summary>
        /// Tries the pattern memory for a component of at least two connections whose fans are all
        /// non-empty. Element positions and the tag size give the targets, and _escala/304.8
        /// converts millimetres to feet. A combination counts as good when the first two cost
        /// counters are zero. Combinations are ranked with CmpCusto, which recomputes the cost four
        /// times per comparison.
        /// </summary>
        private int[] TentarMemoriaConexao(
            List<Detalhamento.ConexaoPosicionada> cols, List<int> comp,
            List<Detalhamento.PossibilidadeTag>[] U, Func<int, int, int, int, bool> aresta,
            int msOrc, out string como, out int[] quase, out int quaseViol)
        {
            int k = comp.Count;
            como = ""; quase = null; quaseViol = 0;
            if (k < 2) { como = "k<" + 2; return null; }
            double tagTam = 2.0 * _meiaV, tagComp = 2.0 * _meiaU;
            if (tagTam <= 0 || tagComp <= 0) { como = "tamanho da tag desconhecido"; return null; }
            for (int i = 0; i < k; i++) if (U[i] == null || U[i].Count == 0) { como = "membro sem leque"; return null; }
            var x = comp.Select(c => cols[c].entry.UEl).ToList();
            var y = comp.Select(c => cols[c].entry.VEl).ToList();
            var alvos = UsoDaMemoria.Alvos(MemoriaDePadroesRevit.BibliotecaParaUso(), "conexao", x, y, tagTam, tagComp, _escala / 304.8, true);
            Func<int[], int[]> chave = idx => { int a0, a1, a2, a3; double d; CustoDaCombinacaoNego(U, idx, out a0, out a1, out a2, out a3, out d); return new[] { a0, a1, a2, a3 }; };
            Func<int[], double> dist = idx => { int a0, a1, a2, a3; double d; CustoDaCombinacaoNego(U, idx, out a0, out a1, out a2, out a3, out d); return d; };
            return UsoDaMemoria.Escolher(alvos, x, y, tagTam,
                i => U[i].Count,
                (i, o) => U[i][o].u, (i, o) => U[i][o].v,
                (i, o) => NotaComRegua(U[i][o]) == 0 && U[i][o].foraCrop == 0,
                aresta,
                idx => { var kk = chave(idx); return kk[0] == 0 && kk[1] == 0; },
                (pa, pb) =>
                {
                    var ka = chave(pa); var kb = chave(pb);
                    return CmpCusto(0, ka[0], ka[1], ka[2], ka[3], dist(pa), 0, kb[0], kb[1], kb[2], kb[3], dist(pb));
                },
                idx => { int a0, a1, a2, a3; double d; CustoDaCombinacaoNego(U, idx, out a0, out a1, out a2, out a3, out d); return CustoT0Nego(a0, a1, a2, a3, d); },
                msOrc, out como, out quase, out quaseViol);
        }

        private int ContarTagsLancar()
        {
            // Counts the independent tags in the view, or returns -1 if collecting fails.
            try { return new FilteredElementCollector(_doc, _vista.Id).OfClass(typeof(IndependentTag)).GetElementCount(); }
            catch { return -1; }
        }

        /// <summary>
        /// Runs the insertion and, even if it throws, stops the timer and logs how many tags were
        /// created; the exception still propagates. The count shows "?" when either tag count
        /// failed, and logging errors are swallowed.
        /// </summary>
        private void InserirTags(List<ElementEntry> entries)
        {
            int antes = ContarTagsLancar();
            var swL = Stopwatch.StartNew();
            try { InserirTagsCorpo(entries); }
            finally
            {
                swL.Stop();
                int depois = ContarTagsLancar();
                try { TempoPorEtapa.Somar("dentro:lancar:conexao", swL.ElapsedMilliseconds); BatchLog.Log($"[LANCAR-TAGS] (conexao) {(antes >= 0 && depois >= 0 ? (depois - antes).ToString() : "?")} tag(s) criada(s) em {swL.ElapsedMilliseconds} ms"); }
                catch { /* diagnostico opcional */ }
            }
        }

        /// <summary>
        /// Logs obstacle mapping time together with the cache hit and miss deltas. When a counter
        /// went down between reads, its current value is shown instead of a negative difference.
        /// </summary>
        private void MapearObstaculos()
        {
            int accA0 = Artemis.BackEnd.Detalhamento.CacheDaVista.Acertos, erroA0 = Artemis.BackEnd.Detalhamento.CacheDaVista.Erros;
            var swO = Stopwatch.StartNew();
            try { MapearObstaculosCorpo(); }
            finally
            {
                swO.Stop();
                try { int accD = Artemis.BackEnd.Detalhamento.CacheDaVista.Acertos, erroD = Artemis.BackEnd.Detalhamento.CacheDaVista.Erros; TempoPorEtapa.Somar("dentro:obst:conexao", swO.ElapsedMilliseconds); BatchLog.Log($"[OBST-TEMPO] (conexao) {swO.ElapsedMilliseconds} ms | {(accD >= accA0 ? accD - accA0 : accD)} caixa(s) reaproveitada(s), {(erroD >= erroA0 ? erroD - erroA0 : erroD)} calculada(s){(Artemis.BackEnd.Detalhamento.CacheDaVista.Ligado ? "" : " (cache DESLIGADO)")}"); } catch { /* diagnostico opcional */ }
            }
        }

        /// <summary>
        /// Signature built from the element's position and body bounds, each formatted by
        /// ReaplicacaoDeTags.A. Entries with equal formatted values give the same string.
        /// </summary>
        private string SigReaplicaConexao(ElementEntry e)
        {
            return ReaplicacaoDeTags.A(e.UEl) + "," + ReaplicacaoDeTags.A(e.VEl)
                + ";" + ReaplicacaoDeTags.A(e.UCorpoMin) + "," + ReaplicacaoDeTags.A(e.VCorpoMin)
                + "," + ReaplicacaoDeTags.A(e.UCorpoMax) + "," + ReaplicacaoDeTags.A(e.VCorpoMax);
        }
    }

}
