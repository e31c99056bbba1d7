/*
 * Filters tube tag sessions and tests tag collisions for tube tagging. For filtering, it first
 * marks the sessions whose active models only draw the flow arrow. While one such session runs, it
 * drops every tube whose main-pass tag in the view already shows the direction. For collisions, it
 * scores each candidate tag position against obstacles and already placed tags using oriented
 * boxes, with the axis-aligned envelope as a prefilter. State shared across calls:
 * _ctxPassadasTubo and _sessaoTubo for the sessions, _tagsColocadas and its index-aligned mirror
 * _tagsColocadasObb for placed tags, and the OBB counters that CarregarFlagsDoConflitoObbTubo
 * zeroes. It also formats the session log lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Builds the end-of-session log line with invariant culture. A negative ParesFixasAntes or
        /// ParesFixasDepois prints as "-". An empty Fim prints as "ok".
        /// </summary>
        private static string LinhaFimDaSessaoTubo(SessaoDaPassadaTubo s)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-SESSAO] {0} '{1}' FIM: {2} tubo(s) na vista, {3} ja com a tag da sessao (pulados), {4} fora do usar ({5}), {6} pulado(s) pela PBL, {7} elegivel(eis), {8} planejado(s), {9} lancada(s) | correcao: {10} tag(s) anterior(es) fixa(s), pares nova x fixa {11} -> {12} | medida: {13} herdada(s), {14} nova(s) | {15} ms | {16}",
                s.Id,
                s.Nome,
                s.TubosNaVista,
                s.JaTagueados,
                s.ForaDoUsar,
                s.Usar,
                s.PuladosPbl,
                s.Elegiveis,
                s.Planejados,
                s.Lancadas,
                s.Fixas,
                s.ParesFixasAntes < 0 ? "-" : s.ParesFixasAntes.ToString(CultureInfo.InvariantCulture),
                s.ParesFixasDepois < 0 ? "-" : s.ParesFixasDepois.ToString(CultureInfo.InvariantCulture),
                s.MedidasHerdadas,
                s.MedidasNovas,
                s.Ms,
                string.IsNullOrEmpty(s.Fim) ? "ok" : s.Fim);
        }

        private static string LinhaResumoDasPassadasTubo(ContextoPassadasTubo c)
        {
            // The grand total adds the main pass time to the summed session times. With 120 ms
            // main and sessions of 30 ms and 50 ms, the line ends "= 200 ms".
            long total = c.MsPrincipal + c.Sessoes.Sum(s => s.Ms);
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-SESSAO] vista: principal {0} tag(s) em {1} ms + {2} sessao(oes) {3} tag(s) em {4} ms ({5}) = {6} ms",
                c.LancadasPrincipal,
                c.MsPrincipal,
                c.Sessoes.Count,
                c.Sessoes.Sum(s => s.Lancadas),
                c.Sessoes.Sum(s => s.Ms),
                string.Join(", ", c.Sessoes.Select(s => s.Id + " " + s.Lancadas.ToString() + " tag(s) " + s.Ms.ToString() + " ms")),
                total);
        }

        /// <summary>
        /// Reads a direction from the arrow characters in a type name. Returns 1 when only → or ↑
        /// appear, -1 when only ← or ↓ appear, and 0 when none or both kinds appear. For example,
        /// "Fluxo →" gives 1, "→ ←" gives 0, and a null name gives 0.
        /// </summary>
        private static int SentidoPeloNomeTubo(string nome)
        {
            if (string.IsNullOrEmpty(nome))
                return 0;
            bool positivo = nome.IndexOf('→') >= 0 || nome.IndexOf('↑') >= 0;
            bool negativo = nome.IndexOf('←') >= 0 || nome.IndexOf('↓') >= 0;
            if (positivo && !negativo)
                return 1;
            if (negativo && !positivo)
                return -1;
            return 0;
        }

        /// <summary>
        /// Prefers the Sentido configured for this family and type, matching the trimmed type name
        /// case-insensitively. The family key is trimmed, but its case handling is whatever
        /// porFamilia's comparer does. When the family or type isn't configured, the direction
        /// falls back to the arrows in the type name. The first matching entry in the list wins.
        /// </summary>
        private static int SentidoDoTipoTubo(string familia, string tipo, IDictionary<string, List<TipoDaFamiliaTubo>> porFamilia)
        {
            string t = (tipo ?? "").Trim();
            if (t.Length == 0)
                return 0;
            List<TipoDaFamiliaTubo> tipos;
            if (porFamilia != null && !string.IsNullOrWhiteSpace(familia) && porFamilia.TryGetValue(familia.Trim(), out tipos) && tipos != null)
            {
                foreach (TipoDaFamiliaTubo tf in tipos)
                {
                    if (tf == null)
                        continue;
                    if (string.Equals((tf.Tipo ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase))
                        return tf.Sentido;
                }
            }
            return SentidoPeloNomeTubo(t);
        }

        /// <summary>
        /// True only when the name has at least one character in the four code-point ranges counted
        /// as arrows. Every other character must be whitespace or one of the listed punctuation
        /// marks. For example, "← | →" is true, "→ A" is false, and "( )" is false because it has
        /// no arrow.
        /// </summary>
        private static bool NomeSoDeSetasTubo(string tipo)
        {
            if (string.IsNullOrWhiteSpace(tipo))
                return false;
            int setas = 0;
            foreach (char ch in tipo)
            {
                int cp = ch;
                if ((cp >= 0x2190 && cp <= 0x21FF) || (cp >= 0x27F0 && cp <= 0x27FF) || (cp >= 0x2900 && cp <= 0x297F) || (cp >= 0x2B00 && cp <= 0x2BFF))
                    setas++;
                else if (!char.IsWhiteSpace(ch) && "+-_.,;:|/\\()[]".IndexOf(ch) < 0)
                    return false;
            }
            return setas > 0;
        }

        /// <summary>
        /// A model has a type per direction only when both TipoPositivo and TipoNegativo are
        /// non-blank and differ ignoring case. Two equal names make it an ordinary single-type
        /// model.
        /// </summary>
        private static bool ModeloTemTipoPorSentidoTubo(ModeloTagTubo m)
        {
            if (m == null)
                return false;
            string pos = (m.TipoPositivo ?? "").Trim();
            string neg = (m.TipoNegativo ?? "").Trim();
            return pos.Length > 0 && neg.Length > 0 && !string.Equals(pos, neg, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A model counts as arrow-only when its two types resolve to opposite, non-zero
        /// directions. It also needs either its Flecha flag or both type names made only of arrows.
        /// A model whose types both resolve to 1 is rejected even if Flecha is set.
        /// </summary>
        private static bool ModeloSoSetaDoFluxoTubo(ModeloTagTubo m, IDictionary<string, List<TipoDaFamiliaTubo>> porFamilia)
        {
            if (!ModeloTemTipoPorSentidoTubo(m))
                return false;
            int sPos = SentidoDoTipoTubo(m.Familia, m.TipoPositivo, porFamilia);
            int sNeg = SentidoDoTipoTubo(m.Familia, m.TipoNegativo, porFamilia);
            if (sPos == 0 || sNeg == 0 || sPos == sNeg)
                return false;
            return m.Flecha || (NomeSoDeSetasTubo(m.TipoPositivo) && NomeSoDeSetasTubo(m.TipoNegativo));
        }

        /// <summary>
        /// A session is arrow-only only when it has at least one active model and every active
        /// model is arrow-only. Null and inactive models are ignored. ativosSoSeta still reports
        /// the partial count when the result is false, for example 2 of 3 active.
        /// </summary>
        private static bool SessaoSoSetaDoFluxoTubo(IEnumerable<ModeloTagTubo> modelos, IDictionary<string, List<TipoDaFamiliaTubo>> porFamilia, out int ativosSoSeta)
        {
            ativosSoSeta = 0;
            if (modelos == null)
                return false;
            int ativos = 0;
            foreach (ModeloTagTubo m in modelos)
            {
                if (m == null || !m.Ativo)
                    continue;
                ativos++;
                if (ModeloSoSetaDoFluxoTubo(m, porFamilia))
                    ativosSoSeta++;
            }
            return ativos > 0 && ativosSoSeta == ativos;
        }

        /// <summary>
        /// Collects the normalized family|type keys of both direction types of every main-pass
        /// model that has per-direction types. Models with a blank family add nothing. The set is
        /// ordinal, so NormalizarParTubo alone decides which keys count as equal.
        /// </summary>
        private static HashSet<string> ParesPorSentidoDaPrincipalTubo(IEnumerable<IEnumerable<ModeloTagTubo>> listas)
        {
            HashSet<string> pares = new HashSet<string>(StringComparer.Ordinal);
            if (listas == null)
                return pares;
            foreach (IEnumerable<ModeloTagTubo> lista in listas)
            {
                if (lista == null)
                    continue;
                foreach (ModeloTagTubo m in lista)
                {
                    if (!ModeloTemTipoPorSentidoTubo(m))
                        continue;
                    string familia = (m.Familia ?? "").Trim();
                    if (familia.Length == 0)
                        continue;
                    pares.Add(NormalizarParTubo(familia + "|" + m.TipoPositivo));
                    pares.Add(NormalizarParTubo(familia + "|" + m.TipoNegativo));
                }
            }
            return pares;
        }

        /// <summary>
        /// Must run before any session filtering. It stores the main-pass direction pairs in the
        /// context and sets SoSeta and ModelosSoSeta on each session. FiltrarSetaDaPrincipalTubo
        /// and TagDaPrincipalMostraOSentidoTubo read these later.
        /// </summary>
        private static void MarcarSessoesSoSetaTubo(ContextoPassadasTubo ctx, IEnumerable<IEnumerable<ModeloTagTubo>> listasPrincipal, IDictionary<string, List<TipoDaFamiliaTubo>> porFamilia)
        {
            if (ctx == null)
                return;
            ctx.ParesPorSentidoDaPrincipal = ParesPorSentidoDaPrincipalTubo(listasPrincipal);
            foreach (SessaoDaPassadaTubo s in ctx.Sessoes)
            {
                if (s == null)
                    continue;
                int soSeta;
                s.SoSeta = SessaoSoSetaDoFluxoTubo(s.Modelos, porFamilia, out soSeta);
                s.ModelosSoSeta = soSeta;
            }
        }

        /// <summary>
        /// Decides whether a tag in the view is a main-pass tag that already shows the flow
        /// direction. It answers only while the current session is arrow-only. Keys are the
        /// trimmed, lowercased "family|type", and "family|" stands for the whole family.
        /// </summary>
        private bool TagDaPrincipalMostraOSentidoTubo(string familia, string tipo, int sentidoDoTipo, long tagId)
        {
            ContextoPassadasTubo ctx = _ctxPassadasTubo;
            if (_sessaoTubo == null || !_sessaoTubo.SoSeta || ctx == null)
                return false;
            string fam = (familia ?? "").Trim().ToLowerInvariant();
            string tp = (tipo ?? "").Trim().ToLowerInvariant();
            if (fam.Length == 0)
                return false;
            string par = fam + "|" + tp;
            string parFamilia = fam + "|";
            // A tag whose pair, or whole family, belongs to the current session is this session's
            // own kind of tag, so it never counts as the main pass.
            if (_sessaoTubo.Pares.Contains(par) || _sessaoTubo.Pares.Contains(parFamilia))
                return false;
            // A tag belongs to the main pass if its id was recorded for the main pass or its exact
            // pair is a main pass pair. A family-wide main pass entry counts only when no session
            // claims the exact pair, so a session's tag isn't mistaken for a main pass one.
            bool daPrincipal = (ctx.IdsDaPrincipal != null && ctx.IdsDaPrincipal.Contains(tagId))
                || (ctx.ParesDaPrincipal != null
                    && (ctx.ParesDaPrincipal.Contains(par)
                        || (ctx.ParesDaPrincipal.Contains(parFamilia) && !ctx.Sessoes.Any(s => s != null && s.Pares.Contains(par)))));
            if (!daPrincipal)
                return false;
            // Once the tag is known to be from the main pass, it shows the direction if its type
            // name carries a direction or its pair is one of the main pass per-direction types.
            return sentidoDoTipo != 0 || (ctx.ParesPorSentidoDaPrincipal != null && ctx.ParesPorSentidoDaPrincipal.Contains(par));
        }

        /// <summary>
        /// Each tuple holds the tagged element id, family, type, name-derived direction and tag id.
        /// The result holds the tagged element ids whose tag passes the check. It is empty when the
        /// session isn't arrow-only.
        /// </summary>
        private HashSet<long> TubosComSetaDaPrincipalTubo(IEnumerable<Tuple<long, string, string, int, long>> tags)
        {
            HashSet<long> tubos = new HashSet<long>();
            if (tags == null || _sessaoTubo == null || !_sessaoTubo.SoSeta)
                return tubos;
            foreach (Tuple<long, string, string, int, long> t in tags)
            {
                if (t != null && TagDaPrincipalMostraOSentidoTubo(t.Item2, t.Item3, t.Item4, t.Item5))
                    tubos.Add(t.Item1);
            }
            return tubos;
        }

        /// <summary>
        /// Returns the input list unchanged unless an arrow-only session and a context are set.
        /// Otherwise it reads the view's tags, including hidden ones, plus any recorded main-pass
        /// tags owned by this view that weren't already read. It then removes the tubes those tags
        /// mark.
        /// </summary>
        private List<Element> FiltrarSetaDaPrincipalTubo(List<Element> tubos)
        {
            if (tubos == null || tubos.Count == 0 || _sessaoTubo == null || !_sessaoTubo.SoSeta || _ctxPassadasTubo == null)
                return tubos;
            List<Tuple<long, string, string, int, long>> itens = new List<Tuple<long, string, string, int, long>>();
            Dictionary<long, Tuple<string, string, int>> porSimbolo = new Dictionary<long, Tuple<string, string, int>>();
            HashSet<long> lidas = new HashSet<long>();
            // Each tag is read once, keyed by tag id in lidas. Family, type and direction are
            // cached per type id, so each symbol is fetched from the document only once.
            Action<IndependentTag> ler = tag =>
            {
                if (tag == null)
                    return;
                long tagId = tag.Id.Value;
                if (!lidas.Add(tagId))
                    return;
                ElementId simboloId = tag.GetTypeId();
                long simbolo = simboloId.Value;
                Tuple<string, string, int> info;
                if (!porSimbolo.TryGetValue(simbolo, out info))
                {
                    FamilySymbol fs = _doc.GetElement(simboloId) as FamilySymbol;
                    string familia = fs == null ? "" : fs.FamilyName;
                    string tipo = fs == null ? "" : fs.Name;
                    // Here the direction comes from the type name only; configured family
                    // directions aren't consulted for tags already in the view.
                    info = Tuple.Create(familia, tipo, SentidoPeloNomeTubo(tipo));
                    porSimbolo[simbolo] = info;
                }
                // One tuple is added per element the tag is attached to. A multi-reference tag
                // therefore marks each of its tubes.
                foreach (ElementId id in tag.GetTaggedLocalElementIds())
                    itens.Add(Tuple.Create(id.Value, info.Item1, info.Item2, info.Item3, tagId));
            };
            try
            {
                foreach (IndependentTag tag in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view))
                    ler(tag);
                foreach (long id in _ctxPassadasTubo.IdsDaPrincipal)
                {
                    if (lidas.Contains(id))
                        continue;
                    // A recorded id that fails to resolve is skipped on its own, so one stale id
                    // doesn't stop the rest.
                    try
                    {
                        IndependentTag tag = _doc.GetElement(ElementIdCompat.DeId(id)) as IndependentTag;
                        if (tag != null && tag.OwnerViewId == _view.Id)
                            ler(tag);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // If reading the view's tags fails, it logs the failure and returns the full list.
                // The session then tags as if no main-pass arrows existed.
                LogTubo("  [TUBO-SESSAO] (D-363) " + _sessaoTubo.Id + " '" + _sessaoTubo.Nome + "': leitura das tags da vista FALHOU (" + ex.GetType().Name + ": " + ex.Message + ") - segue sem o pulo da seta da principal (o de antes)");
                return tubos;
            }
            HashSet<long> pular = TubosComSetaDaPrincipalTubo(itens);
            if (pular.Count == 0)
                return tubos;
            // For example, with 10 tubes of which 3 are in pular, 7 are returned and
            // PuladosSetaDaPrincipal grows by 3. The counter accumulates across calls in the same
            // session.
            List<Element> restantes = tubos.Where(t => !pular.Contains(t.Id.Value)).ToList();
            _sessaoTubo.PuladosSetaDaPrincipal += tubos.Count - restantes.Count;
            return restantes;
        }

        /// <summary>
        /// Returns null when there is nothing to report, that is, a null context or no arrow-only
        /// session. A recorded marking failure takes precedence over the summary.
        /// </summary>
        private static string LinhaSoSetaNoInicioTubo(ContextoPassadasTubo c)
        {
            if (c == null)
                return null;
            if (!string.IsNullOrEmpty(c.FalhaD363))
                return "  [TUBO-SESSAO] (D-363) aba " + c.Aba + ": a marcacao das sessoes so-seta FALHOU (" + c.FalhaD363 + ") - nenhuma pula a seta da principal (o de antes)";
            List<SessaoDaPassadaTubo> so = c.Sessoes.Where(s => s != null && s.SoSeta).ToList();
            if (so.Count == 0)
                return null;
            List<string> comTexto = c.Sessoes.Where(s => s != null && !s.SoSeta).Select(s => s.Id + " '" + s.Nome + "'").ToList();
            // Counts the main pass direction pairs that no arrow-only session lists in its own
            // Pares.
            int paresSemSessao = c.ParesPorSentidoDaPrincipal == null ? 0 : c.ParesPorSentidoDaPrincipal.Count(p => !so.Any(s => s.Pares.Contains(p)));
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-SESSAO] (D-363) aba {0}: {1} sessao(oes) so poe(m) a SETA do fluxo ({2}): NAO lanca(m) no tubo cuja tag principal ja mostra o sentido ({3} par(es) de Com/Sem com tipo por sentido) | as sessoes com texto somam como sempre (D-140): {4}",
                c.Aba,
                so.Count,
                string.Join(", ", so.Select(s => s.Id + " '" + s.Nome + "' " + s.ModelosSoSeta.ToString() + " modelo(s) por sentido sem texto")),
                paresSemSessao,
                comTexto.Count == 0 ? "nenhuma" : string.Join(", ", comTexto));
        }

        /// <summary>
        /// Per-session line: how many tubes were skipped because the main-pass tag already shows
        /// the arrow, next to the tags placed.
        /// </summary>
        private static string LinhaSetaUnicaDaSessaoTubo(SessaoDaPassadaTubo s)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-SESSAO] (D-363) {0} '{1}' so poe a seta: {2} seta(s) de sessao PULADA(S) - o tubo ja tem a tag principal com o sentido (seta unica) | {3} lancada(s) onde a principal nao mostra a seta",
                s.Id,
                s.Nome,
                s.PuladosSetaDaPrincipal,
                s.Lancadas);
        }

        /// <summary>
        /// Reads tubo_conflito_obb, which defaults to on, and zeroes every OBB statistic. The
        /// counters then describe only the placement run that follows.
        /// </summary>
        private void CarregarFlagsDoConflitoObbTubo()
        {
            TUBO_CONFLITO_OBB = LerBoolCfgTubo("tubo_conflito_obb", true);
            _obbGulosoPos = _obbGulosoSoEnv = 0L;
            _obbLequeCand = _obbLequeSoEnv = 0L;
            _obbStartTestes = _obbStartSoEnv = 0L;
            _obbTagSemEspelho = 0L;
            _cardGulosoPosTubo = 0L;
            _tuboRefObbOk = false;
            _obbFlechaPos = _obbFlechaSoEnv = _obbFlechaTextoReal = 0L;
            _corrPelaCabecaSemNegoTubo = false;
        }

        /// <summary>
        /// Keeps _tagsColocadasObb index-aligned with _tagsColocadas. The mirror is cut or padded
        /// to n-1 entries, and the last placed tag's rotated box is appended. Padding uses NaN
        /// boxes, which never compare equal, so those slots always fall back to the axis-aligned
        /// box in ObbDaTagColocadaTubo. It has to be called right after the tag is appended to
        /// _tagsColocadas.
        /// </summary>
        private void EspelharTagColocadaTubo(double u, double v, double cos, double sin, double meiaLen, double meiaAlt)
        {
            int n = _tagsColocadas.Count;
            if (n == 0)
                return;
            if (_tagsColocadasObb.Count > n - 1)
                _tagsColocadasObb.RemoveRange(n - 1, _tagsColocadasObb.Count - (n - 1));
            while (_tagsColocadasObb.Count < n - 1)
                _tagsColocadasObb.Add(new ObbTagColocadaTubo { uMin = double.NaN, vMin = double.NaN, uMax = double.NaN, vMax = double.NaN });
            var t = _tagsColocadas[n - 1];
            _tagsColocadasObb.Add(new ObbTagColocadaTubo
            {
                uMin = t.Item1,
                vMin = t.Item2,
                uMax = t.Item3,
                vMax = t.Item4,
                dono = t.Item5,
                u = u,
                v = v,
                cos = cos,
                sin = sin,
                meiaLen = meiaLen,
                meiaAlt = meiaAlt
            });
        }

        /// <summary>
        /// Uses the mirrored rotated box only if its AABB and owner still match the placed entry at
        /// i. Otherwise it builds an unrotated box from the AABB and counts the miss in
        /// _obbTagSemEspelho. For example, the box (0,0)-(4,2) becomes center (2,1) with half-sizes
        /// 2 and 1.
        /// </summary>
        private ObbTagColocadaTubo ObbDaTagColocadaTubo(int i)
        {
            var t = _tagsColocadas[i];
            if (i < _tagsColocadasObb.Count)
            {
                ObbTagColocadaTubo o = _tagsColocadasObb[i];
                if (o.uMin == t.Item1 && o.vMin == t.Item2 && o.uMax == t.Item3 && o.vMax == t.Item4 && o.dono == t.Item5)
                    return o;
            }
            _obbTagSemEspelho++;
            return new ObbTagColocadaTubo
            {
                uMin = t.Item1,
                vMin = t.Item2,
                uMax = t.Item3,
                vMax = t.Item4,
                dono = t.Item5,
                u = (t.Item1 + t.Item3) * 0.5,
                v = (t.Item2 + t.Item4) * 0.5,
                cos = 1d,
                sin = 0d,
                meiaLen = (t.Item3 - t.Item1) * 0.5,
                meiaAlt = (t.Item4 - t.Item2) * 0.5
            };
        }

        /// <summary>
        /// Exact rotated-box test against an obstacle, with zero margin, so shapes that only touch
        /// follow ObbColideObb's own edge rule.
        /// </summary>
        private static bool ObbColideObstaculoTubo(double u, double v, double cos, double sin, double meiaLen, double meiaAlt, ObstaculoRect o)
        {
            return GeometriaTagGirada.ObbColideObb(u, v, cos, sin, meiaLen, meiaAlt, o.cU, o.cV, o.cosA, o.sinA, o.hU, o.hV, 0d);
        }

        private static bool ObbColideTagColocadaTubo(double u, double v, double cos, double sin, double meiaLen, double meiaAlt, ObbTagColocadaTubo t)
        {
            return GeometriaTagGirada.ObbColideObb(u, v, cos, sin, meiaLen, meiaAlt, t.u, t.v, t.cos, t.sin, t.meiaLen, t.meiaAlt, 0d);
        }

        /// <summary>
        /// Counts the conflicts of a candidate for the greedy search and records the position when
        /// a tested-positions list is active. With the OBB flag off, it adds the axis-aligned count
        /// to the body conflicts. With it on, each obstacle and placed tag must first overlap the
        /// candidate's envelope (tHU, tHV) and then the rotated boxes.
        /// </summary>
        private int ContarConflitosTagTubo(double uC, double vC, double cos, double sin, double meiaLen, double meiaAlt, double tHU, double tHV, HashSet<long> ignorar)
        {
            _cardGulosoPosTubo++;
            if (_gulosoTestadosAtualTubo != null)
                GravarTestadoGulosoTubo(uC, vC, cos, sin);
            if (!TUBO_CONFLITO_OBB)
                return ContarConflitosObb(uC, vC, tHU, tHV, ignorar) + ConflitosComCorposD372(uC, vC, cos, sin, meiaLen, meiaAlt, tHU, tHV, ignorar);
            int conflitos = ConflitosComCorposD372(uC, vC, cos, sin, meiaLen, meiaAlt, tHU, tHV, ignorar);
            bool envTocou = false;
            foreach (ObstaculoRect o in _obstaculos)
            {
                if (ignorar != null && ignorar.Contains(o.id))
                    continue;
                if (TestaColisao(uC, vC, tHU, tHV, o))
                {
                    envTocou = true;
                    if (ObbColideObstaculoTubo(uC, vC, cos, sin, meiaLen, meiaAlt, o))
                        conflitos++;
                }
            }
            for (int i = 0; i < _tagsColocadas.Count; i++)
            {
                var t = _tagsColocadas[i];
                if (TestaColisao(uC, vC, tHU, tHV, ObstaculoRect.FromAABB(t.Item1, t.Item2, t.Item3, t.Item4, t.Item5)))
                {
                    envTocou = true;
                    if (ObbColideTagColocadaTubo(uC, vC, cos, sin, meiaLen, meiaAlt, ObbDaTagColocadaTubo(i)))
                        conflitos++;
                }
            }
            _obbGulosoPos++;
            // _obbGulosoSoEnv counts candidates that touched something by envelope but had no real
            // rotated overlap. These are the positions the OBB test freed up.
            if (envTocou && conflitos == 0)
                _obbGulosoSoEnv++;
            return conflitos;
        }

        /// <summary>
        /// Weighted static score against obstacles only; placed tags aren't included. Body
        /// conflicts weigh as physical elements, and each obstacle adds its own type's weight. With
        /// the flag off it delegates to NotaEstaticaTubo, and envTocou stays false.
        /// </summary>
        private int NotaEstaticaTagTubo(double uC, double vC, double cos, double sin, double meiaLen, double meiaAlt, double tHU, double tHV, HashSet<long> ignorar, out bool envTocou)
        {
            envTocou = false;
            if (!TUBO_CONFLITO_OBB)
                return NotaEstaticaTubo(uC, vC, tHU, tHV, ignorar);
            int nota = ConflitosComCorposD372(uC, vC, cos, sin, meiaLen, meiaAlt, tHU, tHV, ignorar) * PesoObstaculoTubo(TipoObstaculoTubo.ElementoFisico);
            // Candidate obstacles come from a rectangle query of the envelope. A null result means
            // scanning all obstacles.
            List<int> indices = ObstaculosNoRetanguloTubo(uC - tHU, vC - tHV, uC + tHU, vC + tHV);
            int n = indices == null ? _obstaculos.Count : indices.Count;
            for (int k = 0; k < n; k++)
            {
                ObstaculoRect o = _obstaculos[indices == null ? k : indices[k]];
                if (ignorar != null && ignorar.Contains(o.id))
                    continue;
                if (TestaColisao(uC, vC, tHU, tHV, o))
                {
                    envTocou = true;
                    if (ObbColideObstaculoTubo(uC, vC, cos, sin, meiaLen, meiaAlt, o))
                        nota += PesoObstaculoTubo(o.tipo);
                }
            }
            return nota;
        }

        /// <summary>
        /// Temporarily sets _modeloMeioD372 to the candidate's value so the body check scores it as
        /// that model. The finally block restores the previous value even if scoring throws.
        /// </summary>
        private int NotaEstaticaDaPossTubo(PossibilidadeTagTubo p, HashSet<long> ignorar)
        {
            bool envTocou;
            bool anterior = _modeloMeioD372;
            _modeloMeioD372 = p.modeloMeio;
            try
            {
                return NotaEstaticaTagTubo(p.u, p.v, p.cosT, p.sinT, p.meiaLen, p.meiaAlt, p.aabbHU, p.aabbHV, ignorar, out envTocou);
            }
            finally
            {
                _modeloMeioD372 = anterior;
            }
        }

        /// <summary>
        /// Checks only the tags already placed and returns at the first real rotated overlap.
        /// _obbStartSoEnv counts the checks where the envelope touched something but no rotated box
        /// did.
        /// </summary>
        private bool ChocaComTagJaPostaTuboObb(PossibilidadeTagTubo p)
        {
            _obbStartTestes++;
            bool envTocou = false;
            for (int i = 0; i < _tagsColocadas.Count; i++)
            {
                var t = _tagsColocadas[i];
                if (TestaColisao(p.u, p.v, p.aabbHU, p.aabbHV, ObstaculoRect.FromAABB(t.Item1, t.Item2, t.Item3, t.Item4, t.Item5)))
                {
                    envTocou = true;
                    if (ObbColideTagColocadaTubo(p.u, p.v, p.cosT, p.sinT, p.meiaLen, p.meiaAlt, ObbDaTagColocadaTubo(i)))
                        return true;
                }
            }
            if (envTocou)
                _obbStartSoEnv++;
            return false;
        }
    }
}
