/*
 * Gathers the tag nodes that the tag engines export while a view is processed, then plans them
 * together and writes the chosen head moves back to Revit. Engines report the view axes and their
 * margin through InformarEixos and build each node from their candidate fan with the shape
 * builders and MontarNo. The J0 probe helpers record vetoed positions in static collections that
 * share the _nos lock. AntesDaEtapa fixes the view; Aplicar snapshots the nodes, plans them, turns
 * each moved node's chosen candidate into a displacement from its final shape, and applies all
 * displacements in one transaction. Aplicar does nothing until InformarEixos has supplied axes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>Uma posicao do leque de um motor, como o motor a ve, antes de virar CandGlobal.</summary>
    public sealed class CandBruta
    {
        public FormaTag Forma;
        /// <summary>
        /// NaN means the value is unknown.
        /// </summary>
        public double CotU = double.NaN, CotV = double.NaN, PontaU = double.NaN, PontaV = double.NaN;
        public double DistMm, LeaderMm, ChaveNativa, Pref;
        /// <summary>
        /// MontarNo reads MesmaClasse to filter tube candidates, and keeps Piorou only on
        /// candidates other than the final one.
        /// </summary>
        public bool Piorou, MesmaClasse;
        public int Tier, Faixa;
        /// <summary>
        /// Copied to the node only when the tag is immovable.
        /// </summary>
        public string MotivoImovel;
    }

    /// <summary>
    /// Negociacao global (P6), lado dos motores: cada motor exporta as suas tags (MontarNo/Registrar)
    /// com as formas do plano (FormaAabbComL, FormaGiradaComReta); a etapa final (Aplicar) planeja
    /// todas juntas e move as cabecas numa transacao. A sonda J0 anota, por tag, as posicoes que so
    /// as tags da rodada vetaram.
    /// </summary>
    public static partial class NegociacaoGlobal
    {
        /// <summary>
        /// Shared by every engine, so the last InformarEixos call wins; Aplicar returns early while
        /// either axis is null.
        /// </summary>
        private static double[] _right, _up;
        /// <summary>
        /// One margin per engine name, with a null name stored under the empty key.
        /// </summary>
        private static readonly Dictionary<string, double> _margemDoMotor = new Dictionary<string, double>(StringComparer.Ordinal);
        private static readonly Dictionary<NoGlobal, SondaJ0> _sondas = new Dictionary<NoGlobal, SondaJ0>();
        private static readonly List<SemPosicaoJ0> _semPosicao = new List<SemPosicaoJ0>();
        private static readonly HashSet<string> _motoresJ0 = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> _motoresTerminados = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Tag ids already in the view when it started; while this is null, TagsDaRodadaJ0 counts
        /// every tag as added in this round.
        /// </summary>
        private static HashSet<long> _tagsAntes;
        private static View _vistaDaEtapa;
        /// <summary>
        /// _seq numbers nodes in creation order and is not reset by IniciarVista; _exportadores is.
        /// </summary>
        private static int _seq, _exportadores;
        /// <summary>
        /// SelecionarPosicoesJ0 leaves its ceiling and truncation flag here for MarcarCoberturaJ0,
        /// so both calls must run in that order on the same thread.
        /// </summary>
        [ThreadStatic] private static double _ultimoTetoJ0;
        [ThreadStatic] private static bool _ultimaTruncadaJ0;

        /// <summary>
        /// Reread from configuration on every access, defaulting to on.
        /// </summary>
        public static bool Ligada => CfgLeitura.LerBoolCfg("negociacao_global", true);

        /// <summary>
        /// A new config object on each access, or null when the feature is off; Aplicar falls back
        /// to a default config in that case.
        /// </summary>
        public static CfgNegGlobal Cfg => Ligada ? new CfgNegGlobal() : null;

        /// <summary>
        /// NaN never equals itself, so two NaNs are treated as equal explicitly; IgualNaN(NaN, NaN)
        /// is true and IgualNaN(NaN, 0) is false.
        /// </summary>
        public static bool IgualNaN(double a, double b) => a == b || double.IsNaN(a) && double.IsNaN(b);

        /// <summary>Os eixos da vista (direita, cima) e a folga do motor, em pes.</summary>
        public static void InformarEixos(string motor, double[] right, double[] up, double margem)
        {
            // _nos is the single lock guarding all shared registration state.
            lock (_nos) { _right = right; _up = up; _margemDoMotor[motor ?? ""] = margem; }
        }

        public static void ExportadorEntrou()
        {
            lock (_nos) _exportadores++;
        }

        public static void FalhaExportador(string motor, Exception ex)
        {
            // Only logs the failure; it neither rethrows nor changes any count.
            BatchLog.Log("[NEG-GLOBAL] exportador " + motor + " falhou: " + (ex == null ? "?" : ex.GetType().Name + " " + ex.Message));
        }

        /// <summary>Corpo alinhado aos eixos com o L do leader: ponta (toque) - cotovelo - cabeca.</summary>
        public static FormaTag FormaAabbComL(double u, double v, double mu, double mv, bool comL,
            double cotU, double cotV, double uToque, double vToque)
        {
            var f = new FormaTag { U = u, V = v, MeiaLen = mu, MeiaAlt = mv };
            // A leader is drawn only when both touch coordinates are known.
            if (comL && !double.IsNaN(uToque) && !double.IsNaN(vToque))
            {
                // Without an elbow the leader is one straight segment from the touch point to the
                // head centre.
                if (double.IsNaN(cotU) || double.IsNaN(cotV))
                { f.NSeg = 1; f.A0U = uToque; f.A0V = vToque; f.A1U = u; f.A1V = v; }
                else
                {
                    // With an elbow there are two segments, and A1 holds the elbow, which Aplicar
                    // later compares to compute the elbow shift.
                    f.NSeg = 2; f.A0U = uToque; f.A0V = vToque; f.A1U = cotU; f.A1V = cotV;
                    f.B0U = cotU; f.B0V = cotV; f.B1U = u; f.B1V = v;
                }
            }
            // The envelope is computed only after the segments are set, so it covers the leader as
            // well as the body.
            f.CalcularEnvolvente();
            return f;
        }

        /// <summary>Corpo girado por (cos, sin) com um leader reto opcional A0-A1.</summary>
        public static FormaTag FormaGiradaComReta(double u, double v, double cos, double sin, double meiaLen, double meiaAlt,
            bool comReta, double a0u, double a0v, double a1u, double a1v)
        {
            var f = new FormaTag { U = u, V = v, Cos = cos, Sin = sin, MeiaLen = meiaLen, MeiaAlt = meiaAlt };
            // Only a single straight segment is possible here, so NSeg is 0 or 1.
            if (comReta) { f.NSeg = 1; f.A0U = a0u; f.A0V = a0v; f.A1U = a1u; f.A1V = a1v; }
            f.CalcularEnvolvente();
            return f;
        }

        /// <summary>
        /// O no de uma tag: os candidatos do leque (na ordem do motor, que vira o Rank), o final em
        /// Cands[ordem]. De tubo so entram os candidatos da mesma classe do final (mover a cabeca nao
        /// troca variante nem simbolo). Imovel, ou sem alternativa, o no so conta como obstaculo.
        /// </summary>
        public static NoGlobal MontarNo(string grupo, string motor, long host, long simbolo, long tag, double margem,
            List<CandBruta> brutas, int ordem, CfgNegGlobal cfg, bool leaderLivre, bool tubo, bool imovel)
        {
            // Without a valid final candidate no node is built and the caller receives null.
            if (brutas == null || ordem < 0 || ordem >= brutas.Count || brutas[ordem] == null || brutas[ordem].Forma == null) return null;
            var cands = new List<CandGlobal>();
            int idxFinal = 0;
            for (int i = 0; i < brutas.Count; i++)
            {
                CandBruta b = brutas[i];
                if (b == null || b.Forma == null) continue;
                // Non-final candidates are dropped for immovable tags, and for tube tags when
                // their class differs. For example, with five candidates, ordem 2 and a tube tag
                // where candidates 1 and 3 differ in class, the kept list is 0, 2 and 4, and
                // idxFinal is 1.
                if (i != ordem && (imovel || tubo && !b.MesmaClasse)) continue;
                if (i == ordem) idxFinal = cands.Count;
                // Rank is the position in the filtered list, so ranks stay contiguous, and the
                // final candidate is never marked Piorou.
                cands.Add(new CandGlobal { Forma = b.Forma, LeaderMm = b.LeaderMm, DistMm = b.DistMm, Piorou = b.Piorou && i != ordem, Rank = cands.Count });
            }
            int seq;
            // The sequence is incremented under the shared lock so each node receives a distinct
            // number.
            lock (_nos) seq = ++_seq;
            return new NoGlobal
            {
                Grupo = cfg != null && cfg.MesmoGrupo ? "todos" : grupo, Motor = motor,
                Hospedeiro = host, Simbolo = simbolo, TagIdAoExportar = tag, Seq = seq,
                Cands = cands.ToArray(), Final = cands[idxFinal], IdxFinal = idxFinal,
                MargemFt = margem, Movel = !imovel && cands.Count > 1, LeaderLivre = leaderLivre, Tubo = tubo,
                MotivoImovel = imovel ? brutas[ordem].MotivoImovel : null
            };
        }

        /// <summary>A cabeca que o motor de fato lancou, relativa a posicao planejada do no.</summary>
        public static void CabecaLancada(NoGlobal no, double du, double dv)
        {
            if (no == null) return;
            // The offsets add up, so repeated calls accumulate.
            no.CabecaPlanU += du;
            no.CabecaPlanV += dv;
        }

        // ---------------- sonda J0 ----------------

        public static void InformarMotoresJ0(params string[] motores)
        {
            lock (_nos)
            {
                // Each call replaces the list of J0 engines and forgets which ones had finished.
                _motoresJ0.Clear();
                _motoresTerminados.Clear();
                foreach (string m in motores) if (m != null) _motoresJ0.Add(m);
            }
        }

        public static void EtapaTerminouJ0(string motor)
        {
            lock (_nos) _motoresTerminados.Add(motor);
        }

        /// <summary>As tags que esta rodada pos na vista: as que nao estavam la quando a vista comecou.</summary>
        public static HashSet<long> TagsDaRodadaJ0(Document doc, View view)
        {
            var r = new HashSet<long>();
            if (doc == null || view == null) return r;
            foreach (Element e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)))
            {
                long id = ElementIdCompat.ValorId(e.Id);
                // IniciarVista takes its snapshot through this method while _tagsAntes is still
                // null, so the snapshot holds every tag present at that moment.
                if (_tagsAntes == null || !_tagsAntes.Contains(id)) r.Add(id);
            }
            return r;
        }

        public static bool AntesDaSondaJ0(SondaJ0 sd)
        {
            // Gated by both the main switch and the probe switch; the veto list is cleared so that
            // each probe starts empty.
            if (sd == null || !Ligada || !CfgLeitura.LerBoolCfg("negociacao_global_sonda_j0", true)) return false;
            sd.Vetadas.Clear();
            return true;
        }

        public static void DepoisDaSondaJ0(SondaJ0 sd)
        {
            if (sd == null) return;
            foreach (VetadaJ0 v in sd.Vetadas)
                if (v.SoRodada && !v.DominaStart) sd.VetadasNaoDominantes++;
        }

        public static void GuardarVetadaJ0(SondaJ0 sd, VetadaJ0 v)
        {
            if (sd == null || v == null) return;
            // The cap is read from configuration on each call (default 64); entries past it are
            // only counted as discarded.
            if (sd.Vetadas.Count >= CfgLeitura.LerIntCfg("negociacao_global_j0_vetadas", 64)) { sd.VetadasDescartadas++; return; }
            sd.Vetadas.Add(v);
        }

        public static void AnexarSondaJ0(NoGlobal no, SondaJ0 sd)
        {
            if (no == null || sd == null) return;
            // One probe per node; a later call replaces the earlier one.
            lock (_nos) _sondas[no] = sd;
        }

        public static void RegistrarSemPosicaoJ0(SemPosicaoJ0 s)
        {
            if (s == null) return;
            lock (_nos) _semPosicao.Add(s);
        }

        /// <summary>
        /// As cabecas a testar: {u, v, distMm} ate o teto de distancia, da mais perto para a mais longe,
        /// no maximo 'max' (a sonda fica truncada).
        /// </summary>
        public static List<double[]> SelecionarPosicoesJ0(List<double[]> cabecas, Func<double, double, double> distMm, double tetoMm, int max)
        {
            var r = new List<double[]>();
            if (cabecas != null)
                foreach (double[] c in cabecas)
                {
                    double d = distMm(c[0], c[1]);
                    // Written as !(d <= tetoMm) so that a NaN distance is excluded as well.
                    if (!(d <= tetoMm)) continue;
                    r.Add(new[] { c[0], c[1], d });
                }
            var ordem = new List<int>(r.Count);
            for (int i = 0; i < r.Count; i++) ordem.Add(i);
            // Sorting indices with a tie break on the original order keeps equal distances in
            // input order. For example, distances 5, 3, 5 give the order 1, 0, 2.
            ordem.Sort((a, b) => { int c = r[a][2].CompareTo(r[b][2]); return c != 0 ? c : a.CompareTo(b); });
            var sel = new List<double[]>(Math.Min(max, r.Count));
            foreach (int i in ordem) { if (sel.Count >= max) break; sel.Add(r[i]); }
            _ultimoTetoJ0 = tetoMm;
            // Truncated only when more positions fall within the ceiling than max allows.
            _ultimaTruncadaJ0 = r.Count > max;
            return sel;
        }

        public static void MarcarCoberturaJ0(SondaJ0 sd, List<double[]> posicoes)
        {
            if (sd == null) return;
            // Both values come from the last SelecionarPosicoesJ0 call on this thread, not from
            // posicoes.
            sd.RaioMm = _ultimoTetoJ0;
            sd.Truncada = _ultimaTruncadaJ0;
        }

        public static FormaTag CabecaJ0(double u, double v, double mu, double mv)
        {
            // A bare head box with no leader, because comL is false.
            return FormaAabbComL(u, v, mu, mv, false, double.NaN, double.NaN, double.NaN, double.NaN);
        }

        /// <summary>Uma posicao vetada domina o start se nao e pior nos dois criterios e e melhor em um.</summary>
        public static bool DominaStart(double nota, double distMm, double notaStart, double distStart)
        {
            // Pareto test: nota 3 and 10 mm against a start of 3 and 12 mm dominates; a position
            // equal on both criteria does not.
            return nota <= notaStart && distMm <= distStart && (nota < notaStart || distMm < distStart);
        }

        public static VetorJ0 VetorJ0De(Document doc, long id, int classe, HashSet<long> rodada, Dictionary<long, VetorJ0> cache)
        {
            VetorJ0 v;
            // A cached entry is reused only if its class matches; otherwise it is rebuilt and
            // overwritten.
            if (cache != null && cache.TryGetValue(id, out v) && v.Classe == classe) return v;
            v = new VetorJ0 { TagId = id, Classe = classe, DaRodada = rodada != null && rodada.Contains(id) };
            IndependentTag t = doc == null ? null : doc.GetElement(ElementIdCompat.DeId(id)) as IndependentTag;
            if (t != null)
            {
                // Only the first tagged local element is recorded as the host.
                foreach (ElementId h in t.GetTaggedLocalElementIds()) { v.Hospedeiro = ElementIdCompat.ValorId(h); break; }
                v.Simbolo = ElementIdCompat.ValorId(t.GetTypeId());
            }
            if (cache != null) cache[id] = v;
            return v;
        }

        // ---------------- etapa final ----------------

        public static void AntesDaEtapa(UIDocument uidoc, View view)
        {
            // The view stored here is the one Aplicar uses, ahead of the active view.
            _vistaDaEtapa = view;
            int sondas, sem;
            lock (_nos) { sondas = _sondas.Count; sem = _semPosicao.Count; }
            BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
                "[NEG-GLOBAL] vista \"{0}\": {1} nos de {2} exportadores, {3} sondas J0, {4} sem posicao",
                view == null ? "?" : view.Name, _nos.Count, _exportadores, sondas, sem));
        }

        /// <summary>
        /// A etapa "Negociacao Global": planeja os nos da vista juntos e aplica, numa transacao, o
        /// deslocamento de cada tag movida (cabeca e, com leader livre, o cotovelo).
        /// </summary>
        public static Result Aplicar(UIDocument uidoc)
        {
            Document doc = uidoc == null ? null : uidoc.Document;
            // Falls back to the active view when AntesDaEtapa was not called.
            View view = _vistaDaEtapa ?? (doc == null ? null : doc.ActiveView);
            List<NoGlobal> nos;
            // Planning works on a copy, so registrations made during the plan do not affect it.
            lock (_nos) nos = new List<NoGlobal>(_nos);
            if (doc == null || view == null || nos.Count == 0 || _right == null || _up == null) return Result.Succeeded;
            CfgNegGlobal cfg = Cfg ?? new CfgNegGlobal();
            // Feet per paper millimetre, scale / 304.8; at scale 50 this is about 0.164 ft, and
            // the scale is floored at 1.
            double mmFt = Math.Max(1, view.Scale) / 304.8;
            ResultadoPlanoGlobal plano = PlanejadorGlobal.Planejar(nos, cfg, mmFt, CfgLeitura.LerStrCfg("negociacao_global_sv_modo", "grupo"), null);
            var movs = new List<MovimentoGlobal>();
            foreach (int i in plano.Movidos)
            {
                NoGlobal n = nos[i];
                int e = plano.Estado[i];
                // Invalid states, and tags without an exported id, are skipped.
                if (n == null || e < 0 || e >= n.Cands.Length || n.TagIdAoExportar <= 0) continue;
                // The displacement is measured from the node's final shape to its chosen
                // candidate.
                FormaTag de = n.Final.Forma, para = n.Cands[e].Forma;
                var m = new MovimentoGlobal
                {
                    No = i, Grupo = n.Grupo, TagId = n.TagIdAoExportar, Tubo = n.Tubo, LeaderLivre = n.LeaderLivre,
                    Cluster = plano.ClusterDoNo.TryGetValue(i, out int c) ? c : i,
                    DU = para.U - de.U, DV = para.V - de.V
                };
                // An elbow shift is computed only when both shapes have two segments, where A1 is
                // the elbow.
                if (de.NSeg == 2 && para.NSeg == 2) { m.DCU = para.A1U - de.A1U; m.DCV = para.A1V - de.A1V; }
                movs.Add(m);
            }
            if (movs.Count == 0) return Result.Succeeded;
            using (var t = new Transaction(doc, "Negociacao Global"))
            {
                t.Start();
                // mmFt * 0.1 is 0.1 mm of paper expressed in feet.
                ResultadoAplicarGlobal r = AplicadorGlobal.Aplicar(new PortaTagsRevit(doc, view), movs, _right, _up, mmFt * 0.1, 0.5);
                BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
                    "[NEG-GLOBAL] aplicados {0}/{1}, revertidos {2}{3}", r.Aplicados, r.Pedidos, r.Revertidos,
                    r.Recuo ? " - recuo: " + r.MotivoRecuo : ""));
                // A retreat undoes every move of this stage and reports failure.
                if (r.Recuo) { t.RollBack(); return Result.Failed; }
                t.Commit();
            }
            return Result.Succeeded;
        }

        /// <summary>As tags da vista no Revit, para o AplicadorGlobal: cabeca, cotovelo e ponta do primeiro alvo.</summary>
        private sealed class PortaTagsRevit : IPortaTagsGlobal
        {
            private readonly Document _doc;
            private readonly View _view;

            public PortaTagsRevit(Document doc, View view) { _doc = doc; _view = view; }

            /// <summary>
            /// Returns null when the id is missing or is not a tag.
            /// </summary>
            private IndependentTag _Tag(long id) => _doc.GetElement(ElementIdCompat.DeId(id)) as IndependentTag;

            private static double[] _P(XYZ p) => p == null ? null : new[] { p.X, p.Y, p.Z };

            public bool Ler(long tagId, out double[] cabeca, out double[] cotovelo, out double[] ponta)
            {
                cabeca = cotovelo = ponta = null;
                IndependentTag t = _Tag(tagId);
                if (t == null) return false;
                cabeca = _P(t.TagHeadPosition);
                IList<Reference> refs = t.GetTaggedReferences();
                // Only the first tagged reference is used for the elbow and the end.
                if (t.HasLeader && refs.Count > 0)
                {
                    if (t.HasLeaderElbow(refs[0])) cotovelo = _P(t.GetLeaderElbow(refs[0]));
                    // The end point is read only for a free-end leader.
                    if (t.LeaderEndCondition == LeaderEndCondition.Free) ponta = _P(t.GetLeaderEnd(refs[0]));
                }
                return true;
            }

            public bool MoverCabeca(long tagId, double[] nova)
            {
                IndependentTag t = _Tag(tagId);
                if (t == null || nova == null) return false;
                // The full XYZ, Z included, comes from the array.
                t.TagHeadPosition = new XYZ(nova[0], nova[1], nova[2]);
                return true;
            }

            public bool MoverCotovelo(long tagId, double[] novo)
            {
                IndependentTag t = _Tag(tagId);
                IList<Reference> refs = t == null ? null : t.GetTaggedReferences();
                if (refs == null || refs.Count == 0 || novo == null) return false;
                // The elbow is set on the first tagged reference, matching Ler.
                t.SetLeaderElbow(refs[0], new XYZ(novo[0], novo[1], novo[2]));
                return true;
            }

            public void Regenerar() { _doc.Regenerate(); }

            public int ContarTags()
            {
                // Counts every tag in the view, not only the ones that were moved.
                return new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(IndependentTag)).GetElementCount();
            }
        }
    }
}
