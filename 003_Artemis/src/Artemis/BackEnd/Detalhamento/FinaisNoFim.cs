using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Adia as tags finais de cada etapa ate o fim da vista. Depois de uma etapa, guarda na memoria
    /// o retrato de cada tag nova e a apaga. Antes da etapa seguinte, recria as guardadas para os
    /// motores lerem. A tag recriada tem id novo, e o mapa liga o id original ao atual. Cada tag
    /// recriada e conferida contra o retrato. No fim da vista, tudo o que ficou guardado e lancado
    /// de uma vez.
    ///
    /// Log: [FINAIS].
    /// </summary>
    public static class FinaisNoFim
    {
        /// <summary>Liga e desliga (desligado por padrao).</summary>
        public const string CHAVE = "efeito_tentativas_finais_no_fim";
        /// <summary>Padrao do interruptor.</summary>
        public const bool PADRAO = false;
        /// <summary>Receita de recriacao da tag comum de vista.</summary>
        public const int RECEITA_PADRAO = 0;
        /// <summary>Receita de recriacao das tags de tubos.</summary>
        public const int RECEITA_TUBO = 1;
        /// <summary>Tolerancia de comparacao de ponto, em pes.</summary>
        public const double TOL_FT = 1.0e-9;

        public static bool Ativo => EfeitoTentativas.Ativo && CfgLeitura.LerBoolCfg(CHAVE, PADRAO);

        // Etapas cujas tags novas sao guardadas e apagadas ate o fim da vista. As de Organizar/Filtro
        // nunca adiam; etapa fora da lista cai no jeito anterior.
        public static bool EtapaAdia(string etapa)
        {
            // A null or empty name never defers, so it falls back to creating and deleting at
            // once.
            if (string.IsNullOrEmpty(etapa)) return false;
            string e = etapa.ToLowerInvariant();
            // This exact name defers before the Organizar/Filtro check, even if it would contain
            // those words.
            if (e == "et.03g negociacao global") return true;
            if (e.Contains("organizar") || e.Contains("filtro"))
                return false; // criar e apagar na hora, sempre foi assim
            return e.Contains("tubos") || e.Contains("colunas") || e.Contains("pecas") || e.Contains("peças")
                || e.Contains("conexoes") || e.Contains("conexões") || e.Contains("acessorios") || e.Contains("acessórios")
                || e.Contains("sentido de fluxo") || e.Contains("comprimento") || e.Contains("cotas")
                || e.Contains("eq. mec") || e.Contains("eq. hid") || e.Contains("equipamento");
        }

        /// <summary>
        /// Etapas de Organizar/Filtro: as que precisam das tags finais reais na vista.
        /// </summary>
        public static bool EtapaPedeReais(string etapa)
        {
            if (string.IsNullOrEmpty(etapa)) return false;
            string e = etapa.ToLowerInvariant();
            return e.Contains("organizar") || e.Contains("filtro");
        }

        /// <summary>Receita de recriacao das tags de uma etapa (ver <see cref="RetratoTag"/>).</summary>
        public static int ReceitaDaEtapa(string etapa)
        {
            string e = etapa?.ToLowerInvariant() ?? "";
            // "tubos" together with "comprimento" uses the standard recipe, not the pipe recipe.
            if (e.Contains("tubos") && !e.Contains("comprimento"))
                return RECEITA_TUBO;
            return RECEITA_PADRAO;
        }

        // ============================================================
        // O miolo puro (ids, sem Revit)
        // ============================================================

        /// <summary>As tags da vista que nao estavam entre as pre-existentes, em ordem crescente de id.</summary>
        public static List<long> DaRodada(IEnumerable<long> naVista, ICollection<long> preExistentes)
        {
            var r = new List<long>();
            if (naVista == null) return r;
            if (preExistentes == null)
                foreach (long id in naVista) r.Add(id);
            else
                foreach (long id in naVista) if (!preExistentes.Contains(id)) r.Add(id);
            r.Sort();
            return r;
        }

        /// <summary>Pontos (X, Y, Z em pes) iguais dentro da tolerancia.</summary>
        public static bool MesmoPonto(double[] a, double[] b, double tol = TOL_FT)
        {
            // Two missing points count as equal. Only one missing point is a difference.
            if (a == null || b == null) return a == null && b == null;
            // Any point that does not have exactly three coordinates never matches.
            if (a.Length != 3 || b.Length != 3) return false;
            // The comparison is strict, per axis: a difference exactly equal to tol already fails.
            // With tol 1e-9, 1.0 and 1.0000000005 match.
            return Math.Abs(a[0] - b[0]) < tol && Math.Abs(a[1] - b[1]) < tol && Math.Abs(a[2] - b[2]) < tol;
        }

        /// <summary>A primeira diferenca entre dois retratos, pelo nome da propriedade (null: bateram).</summary>
        public static string Diferenca(RetratoTag a, RetratoTag b)
        {
            // A missing snapshot on either side always counts as a difference, never as a match.
            if (a == null || b == null) return "sem retrato";
            if (a.Simbolo != b.Simbolo) return "simbolo";
            if (a.Orientacao != b.Orientacao) return "orientacao";
            if (a.Leader != b.Leader) return "leader";
            // The condition, end and elbow are only compared when the original has a leader, since
            // a tag without a leader has none of these.
            if (a.Leader && a.Condicao != b.Condicao) return "condicao do leader";
            if (!MesmoPonto(a.Cabeca, b.Cabeca)) return "cabeca";
            if (a.Leader && !MesmoPonto(a.Ponta, b.Ponta)) return "ponta do leader";
            if (a.Leader && !MesmoPonto(a.Cotovelo, b.Cotovelo)) return "cotovelo";
            if (!MesmoPonto(a.CaixaMin, b.CaixaMin) || !MesmoPonto(a.CaixaMax, b.CaixaMax)) return "caixa na vista";
            // A null text compares equal to an empty text.
            if (!string.Equals(a.Texto ?? "", b.Texto ?? "", StringComparison.Ordinal)) return "texto";
            if (Math.Abs(a.Rotacao - b.Rotacao) > TOL_FT) return "rotacao";
            return null;
        }
        // ============================================================
        // O estado da vista
        // ============================================================

        private static UIDocument _uidoc;
        private static Document _doc;
        private static View _vista;
        private static string _vistaNome = "?";
        private static long _vistaId;
        private static bool _ligada;
        private static HashSet<long> _pre = new HashSet<long>();
        private static readonly List<RetratoTag> _guardadas = new List<RetratoTag>();
        // As tags recriadas no comeco da etapa (id atual -> retrato).
        private static readonly Dictionary<long, RetratoTag> _materializadas = new Dictionary<long, RetratoTag>();
        // Id original -> id da tag recriada.
        private static readonly Dictionary<long, long> _mapa = new Dictionary<long, long>();
        // As tags da vista no comeco da etapa: as que ja estavam la nao sao da etapa.
        private static HashSet<long> _antesEtapa;
        private static int _etapasAdiadas;
        private static int _quadrosQueApagaram;
        private static long _msApagarNosQuadros;

        /// <summary>Quantas tags o lancamento do fim recriou. 0 sem lancamento.</summary>
        public static int UltimasLancadas { get; private set; }

        /// <summary>Ligado: as tags finais desta vista ficam para o fim.</summary>
        public static bool NaVista => _ligada;

        /// <summary>O mesmo dito em outro nome (o que o <see cref="OcultacaoAteOFim"/> pergunta).</summary>
        public static bool SemRedesenhoDepoisDoQuadro => _ligada;

        /// <summary>Copia dos retratos guardados agora.</summary>
        internal static List<RetratoTag> Guardadas() { return new List<RetratoTag>(_guardadas); }

        /// <summary>O id atual de uma tag recriada (ou o proprio id, se ela nao foi recriada).</summary>
        public static long IdAtual(long idOriginal) { return _mapa.TryGetValue(idOriginal, out long atual) ? atual : idOriginal; }

        /// <summary>A tag nao era do usuario (com o adiamento ligado).</summary>
        public static bool EDaRodada(long id) { return _ligada && !_pre.Contains(id); }

        /// <summary>
        /// O liga do lote: resolve a vista certa, liga o adiamento se estiver ativo, e marca as tags da
        /// vista (as que ja estavam la, do usuario: essas nunca se tocam).
        /// </summary>
        public static void IniciarVista(UIDocument uidoc)
        {
            // Every call clears the previous view's state first. Stored tags that were never
            // placed back are dropped here.
            Zerar();
            try
            {
                if (uidoc == null || !Ativo) return;
                View vista = VistaDoLote.Resolver(uidoc);
                if (!EfeitoTentativas.PodeMostrar(uidoc, vista, out string porque)) { Log(vista, "DESLIGADO - " + porque); return; }
                _uidoc = uidoc;
                _doc = uidoc.Document;
                _vista = vista;
                _vistaId = vista.Id.ValorId();
                try { _vistaNome = vista.Name; } catch { _vistaNome = "?"; }
                // The tags already in the view belong to the user. They are never deleted, stored
                // or recreated.
                _pre = IdsDaVista();
                _ligada = true;
                // The group is only opened after deferral is switched on, with the document and
                // view already set.
                OcultacaoAteOFim.AbrirGrupoParaFinais(_doc, _vistaNome);
                Log(vista, string.Format(CultureInfo.InvariantCulture,
                    "LIGADO (D-375) - as tags finais sao criadas so no fim da vista: cada etapa guarda o retrato e apaga as dela; a etapa seguinte as recria (conferidas) para os motores lerem e cada quadro do efeito as apaga dentro do grupo desfeito | {0} tag(s) do usuario na vista (ficam)",
                    _pre.Count));
            }
            catch (Exception ex) { _ligada = false; Log(_vista, "nao ligou (" + ex.GetType().Name + ")"); }
        }

        private static void Zerar()
        {
            _uidoc = null;
            _doc = null;
            _vista = null;
            _vistaId = 0;
            _ligada = false;
            _pre = new HashSet<long>();
            _guardadas.Clear();
            _materializadas.Clear();
            _antesEtapa = null;
            _mapa.Clear();
            _etapasAdiadas = 0;
            _quadrosQueApagaram = 0;
            _msApagarNosQuadros = 0;
            UltimasLancadas = 0;
        }

        /// <summary>Antes da etapa: recria as tags guardadas para os motores lerem e marca o que ja esta na vista.</summary>
        public static void AntesDaEtapa(string etapa)
        {
            if (!_ligada) return;
            try
            {
                // If the active view changed, the stored tags are placed back and deferral stops
                // for the rest of the batch.
                if (!VistaCerta()) { RecriarTudo("a vista ativa mudou antes de '" + etapa + "'"); return; }
                // A step outside the deferral list releases everything now and switches deferral
                // off. Every later step then follows the previous behaviour.
                if (!EtapaAdia(etapa))
                {
                    // Etapa que mexe nas tags da vista: lanca todas as finais agora.
                    RecriarTudo("antes de '" + etapa + "' (ela mexe nas tags da vista)");
                    return;
                }
                System.Diagnostics.Stopwatch relogio = System.Diagnostics.Stopwatch.StartNew();
                int anteriores = _guardadas.Count;
                // Recreated tags get new ids. _materializadas links each new id to its snapshot so
                // that DepoisDaEtapa recognises and stores it again. _mapa links the original id
                // to the current one for IdAtual.
                Dictionary<long, RetratoTag> materializadas = Criar(_guardadas, "RaltaTix - tags finais para os motores lerem (apagadas no fim da etapa)", out int xBateram, out string xDif);
                foreach (KeyValuePair<long, RetratoTag> kv in materializadas)
                {
                    _materializadas[kv.Key] = kv.Value;
                    _mapa[kv.Value.IdOriginal] = kv.Key;
                }
                // The list is emptied even if some tags could not be recreated. Tags left out of
                // Criar are lost for the rest of the view.
                _guardadas.Clear();
                // The snapshot is taken after the recreation, so it includes the recreated tags.
                // DepoisDaEtapa therefore only tells them apart through _materializadas.
                _antesEtapa = IdsDaVista();
                if (anteriores > 0)
                    Log(_vista, string.Format(CultureInfo.InvariantCulture,
                        "antes de '{0}': {1} final(is) anterior(es) RECRIADA(S) para os motores lerem - {2} de {1} iguais ao retrato (cabeca, ponta, cotovelo, caixa, texto){3} | {4} ms",
                        etapa, anteriores, xBateram, xDif == null ? "" : " | 1a diferenca: " + xDif, relogio.ElapsedMilliseconds));
            }
            catch (CancelamentoDoLote) { throw; }
            catch (Exception ex)
            {
                Log(_vista, "antes de '" + etapa + "' falhou (" + ex.GetType().Name + ": " + ex.Message + ") - recriando tudo");
                RecriarTudo("falha");
            }
        }

        /// <summary>Depois da etapa: as tags que entraram na vista (novas ou recriadas) sao guardadas e apagadas ate o fim da vista.</summary>
        public static void DepoisDaEtapa(string etapa)
        {
            if (!_ligada) return;
            try
            {
                // A document that is still modifiable means an outer transaction is open. The end
                // of a step is then not a safe point to delete, so everything stored is released
                // instead.
                if (!VistaCerta() || _doc.IsModifiable)
                {
                    RecriarTudo("o fim de '" + etapa + "' nao e ponto seguro");
                    return;
                }
                System.Diagnostics.Stopwatch relogio = System.Diagnostics.Stopwatch.StartNew();
                HashSet<long> agora = IdsDaVista();
                var novos = new List<KeyValuePair<long, RetratoTag>>();
                foreach (long id in agora)
                {
                    if (_pre.Contains(id)) continue; // as do usuario
                    bool materializada = _materializadas.TryGetValue(id, out RetratoTag orig);
                    // A recreated tag must be captured again even though it was already in the
                    // view at the start of the step. Only tags that were not recreated and were
                    // already present are skipped as not belonging to this step.
                    if (!materializada && _antesEtapa != null && _antesEtapa.Contains(id)) continue; // ja estava na vista antes da etapa
                    var tag = _doc.GetElement(id.DeId()) as IndependentTag;
                    if (tag == null) continue;
                    RetratoTag ret = Retratar(tag, _vista);
                    if (ret == null) continue;
                    if (materializada)
                    {
                        // A recriada guarda a origem da tag que ela repete.
                        ret.IdOriginal = orig.IdOriginal;
                        ret.Etapa = orig.Etapa;
                        ret.Receita = orig.Receita;
                    }
                    else
                    {
                        ret.IdOriginal = id;
                        ret.Etapa = etapa;
                        ret.Receita = ReceitaDaEtapa(etapa);
                    }
                    novos.Add(new KeyValuePair<long, RetratoTag>(id, ret));
                }
                // As recriadas no inicio que a etapa apagou.
                int recriadas = 0;
                // Tags recreated at the start that are missing now were deleted by the step's own
                // rules. They are only counted for the log and are not stored again.
                foreach (long id in _materializadas.Keys) if (!agora.Contains(id)) recriadas++;
                if (novos.Count == 0)
                {
                    _materializadas.Clear();
                    return; // nada a guardar
                }
                // If the delete fails, deferral is switched off and the tags stay in the view.
                // _guardadas keeps only what earlier steps stored, and RecriarTudo can no longer
                // run because _ligada is false.
                string err = Apagar(novos.ConvertAll(kv => kv.Key), "RaltaTix - guardar as tags finais ate o fim da vista");
                if (err != null)
                {
                    _materializadas.Clear();
                    Log(_vista, "o fim de '" + etapa + "' nao apagou (" + err + ") - as finais ficam na vista e o adiamento DESLIGA");
                    _ligada = false;
                    return;
                }
                OcultacaoAteOFim.MarcarMexeuNaVista();
                foreach (var kv in novos) _guardadas.Add(kv.Value);
                // Sorting by original id restores creation order, since ids grow as elements are
                // created. The next Criar therefore recreates tags in the order they first
                // appeared.
                _guardadas.Sort((a, b) => a.IdOriginal.CompareTo(b.IdOriginal)); // ordem de criacao
                int netas = 0;
                // netas counts tags that are new in this step. Tags recreated from earlier steps
                // are in _materializadas and are not counted here.
                foreach (var kv in novos) if (!_materializadas.ContainsKey(kv.Key)) netas++;
                _materializadas.Clear();
                _etapasAdiadas++;
                Log(_vista, string.Format(CultureInfo.InvariantCulture,
                    "fim de '{0}': {1} tag(s) nova(s) + {2} anterior(es) guardada(s) e apagada(s) ate o fim da vista ({3} anterior(es) a etapa apagou por regra dela) | {4} guardada(s) | {5} ms",
                    etapa, netas, novos.Count - netas, recriadas, _guardadas.Count, relogio.ElapsedMilliseconds));
            }
            catch (Exception ex) { Log(_vista, "o fim de '" + etapa + "' falhou (" + ex.GetType().Name + ")"); }
        }

        /// <summary>Desliga o adiamento e lanca de uma vez, na vista, todas as tags guardadas.</summary>
        public static void RecriarTudo(string porque)
        {
            if (!_ligada) return;
            // Deferral is switched off before any work, so a repeat call or a failure in the
            // middle never places the same list twice.
            _ligada = false;
            try
            {
                int guardadas = _guardadas.Count;
                // With no stored tags, or no document, the call only logs the summary. _ligada is
                // still false in that case.
                if (guardadas == 0 || _doc == null)
                {
                    Log(_vista, "fim (" + porque + "): nada guardado | " + Resumo());
                    return;
                }
                System.Diagnostics.Stopwatch relogio = System.Diagnostics.Stopwatch.StartNew();
                Dictionary<long, RetratoTag> lancadas = Criar(_guardadas, "RaltaTix - lancar as tags finais da vista", out int bateram, out string dif);
                UltimasLancadas = lancadas.Count;
                // Ids placed at the end also enter _mapa, so IdAtual keeps resolving after the
                // release.
                foreach (KeyValuePair<long, RetratoTag> kv in lancadas) _mapa[kv.Value.IdOriginal] = kv.Key;
                _guardadas.Clear();
                try { if (_uidoc != null) VistaDoLote.Refresh(_uidoc); } catch { }
                Log(_vista, string.Format(CultureInfo.InvariantCulture,
                    "fim ({0}): {1} tag(s) final(is) LANCADA(S) de uma vez - {2} de {1} iguais ao retrato (cabeca, ponta, cotovelo, caixa, texto){3}{4} | {5} ms | {6}",
                    porque, guardadas, bateram, dif == null ? "" : " | 1a diferenca: " + dif,
                    lancadas.Count < guardadas ? string.Format(CultureInfo.InvariantCulture, " | {0} NAO recriada(s)", guardadas - lancadas.Count) : "",
                    relogio.ElapsedMilliseconds, Resumo()));
            }
            catch (Exception ex) { Log(_vista, "fim (" + porque + ") FALHOU (" + ex.GetType().Name + ": " + ex.Message + ") - " + _guardadas.Count + " tag(s) guardada(s) nao voltaram"); }
        }

        /// <summary>Os contadores do adiamento nesta vista, para o log do fim.</summary>
        private static string Resumo()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0} etapa(s) adiada(s), {1} quadro(s) apagaram as finais ({2} ms)",
                _etapasAdiadas, _quadrosQueApagaram, _msApagarNosQuadros);
        }

        /// <summary>No quadro do efeito: apaga as tags da vista que nao eram do usuario. Devolve quantas apagou.</summary>
        public static int EsconderNoQuadro(Document doc, View vista)
        {
            if (!_ligada || doc == null || vista == null || _doc == null) return 0;
            try
            {
                // Only frames of the batch view delete anything. Frames of other views return 0
                // without touching the document.
                if (vista.Id.ValorId() != _vistaId) return 0; // so o quadro da vista certa
                var relogio = System.Diagnostics.Stopwatch.StartNew();
                // This deletes every tag in the view that was not there when the batch began. That
                // includes the ones just recreated for the engines, which is why the frame must
                // run inside the group that gets undone.
                List<long> rodada = DaRodada(IdsDaVista(), _pre);
                if (rodada.Count == 0) return 0;
                if (Apagar(rodada, "RaltaTix - tentativa (efeito): sem as finais") != null) return 0;
                _quadrosQueApagaram++;
                _msApagarNosQuadros += relogio.ElapsedMilliseconds;
                return rodada.Count;
            }
            catch { return 0; } // o quadro nunca pode depender do efeito
        }
        // ============================================================
        // O retrato de uma tag e a recriacao dela
        // ============================================================

        /// <summary>O que esta numa tag: a referencia, o tipo, a orientacao, a rotacao, o leader (condicao, ponta e cotovelo), a cabeca, a caixa na vista e o texto. null: a tag nao tem referencia.</summary>
        public static RetratoTag Retratar(IndependentTag t, View vista)
        {
            if (t == null) return null;
            var r = new RetratoTag();
            Document doc = t.Document;
            Reference refer = null;
            // Only the first referenced element is recorded. A tag with several references is
            // recreated pointing at that one alone.
            try { foreach (Reference q in t.GetTaggedReferences()) { refer = q; break; } } catch { }
            // A tag with no reference cannot be recreated, so it gets no snapshot and the caller
            // skips it.
            if (refer == null) return null;
            try { r.RefEstavel = refer.ConvertToStableRepresentation(doc); } catch { r.RefEstavel = null; }
            try { r.Hospedeiro = refer.ElementId.ValorId(); } catch { }
            try { r.Simbolo = t.GetTypeId().ValorId(); } catch { }
            try { r.Orientacao = (int)t.TagOrientation; } catch { }
            try { r.Rotacao = t.RotationAngle; } catch { }
            try { r.Leader = t.HasLeader; } catch { }
            try { r.Cabeca = P(t.TagHeadPosition); } catch { }
            if (r.Leader)
            {
                try { r.Condicao = (int)t.LeaderEndCondition; } catch { }
                // The end point is only recorded for condition 1, the free end. With an attached
                // end, the position follows the host and is not stored.
                if (r.Condicao == 1) { try { r.Ponta = P(t.GetLeaderEnd(refer)); } catch { } }
                try { if (t.HasLeaderElbow(refer)) r.Cotovelo = P(t.GetLeaderElbow(refer)); } catch { }
            }
            try
            {
                BoundingBoxXYZ bb = t.get_BoundingBox(vista);
                if (bb != null) { r.CaixaMin = P(bb.Min); r.CaixaMax = P(bb.Max); }
            }
            catch { }
            try { r.Texto = t.TagText; } catch { }
            return r;
        }

        /// <summary>Recria as tags numa transacao e devolve (id da tag recriada -> retrato). Na mesma transacao, a tag comum com leader que nao bateu com o retrato tem ponta e cotovelo repostos. Depois do commit, cada tag e conferida: conta as que bateram e guarda a primeira diferenca.</summary>
        private static Dictionary<long, RetratoTag> Criar(List<RetratoTag> lista, string nome, out int bateram, out string dif)
        {
            bateram = 0;
            dif = null;
            var r = new Dictionary<long, RetratoTag>();
            if (lista == null || lista.Count == 0) return r;
            var criadas = new List<KeyValuePair<IndependentTag, RetratoTag>>();
            using (var trans = new Transaction(_doc, nome))
            {
                FailureHandlingOptions fho = trans.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new EfeitoTentativas.EngolirAvisosDoEfeito());
                // SetClearAfterRollback(true) clears the failures when the transaction is rolled
                // back.
                fho.SetClearAfterRollback(true);
                trans.SetFailureHandlingOptions(fho);
                // Failing to open or to commit throws. Callers treat that like any other exception
                // from the step.
                if (trans.Start() != TransactionStatus.Started) throw new InvalidOperationException("a transacao nao abriu");
                var ativados = new HashSet<long>();
                foreach (RetratoTag ret in lista)
                {
                    try
                    {
                        IndependentTag nova = CriarUma(ret, ativados);
                        if (nova != null) criadas.Add(new KeyValuePair<IndependentTag, RetratoTag>(nova, ret));
                    }
                    catch { /* o tipo nao serve, a referencia caiu: fica de fora */ }
                }
                try { _doc.Regenerate(); } catch { }
                // Segunda passada, depois do regenere: a tag comum com leader que saiu diferente do retrato.
                foreach (KeyValuePair<IndependentTag, RetratoTag> kv in criadas)
                {
                    RetratoTag agora = Retratar(kv.Key, _vista);
                    if (kv.Value.Leader && kv.Value.Receita == 0 && Diferenca(kv.Value, agora) != null)
                    {
                        try { Repor(kv.Key, kv.Value); } catch { }
                    }
                }
                try { _doc.Regenerate(); } catch { }
                if (trans.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("o commit nao confirmou");
            }
            foreach (KeyValuePair<IndependentTag, RetratoTag> kv in criadas)
            {
                try
                {
                    // Tags invalidated by the commit, for example deleted by the failure handling,
                    // are left out of the returned map.
                    if (!kv.Key.IsValidObject) continue;
                    string d = Diferenca(kv.Value, Retratar(kv.Key, _vista));
                    if (d == null) bateram++;
                    else if (dif == null) dif = d + " (tag de '" + kv.Value.Etapa + "', id original " + kv.Value.IdOriginal + ")";
                    // The tag enters the map even when it did not match the snapshot. The
                    // difference only affects the count and the log.
                    r[kv.Key.Id.ValorId()] = kv.Value;
                }
                catch { /* conferencia quebrou: a tag fica de fora do mapa */ }
            }
            return r;
        }

        private static IndependentTag CriarUma(RetratoTag ret, HashSet<long> ativados)
        {
            Reference refer = null;
            if (!string.IsNullOrEmpty(ret.RefEstavel))
            {
                try { refer = Reference.ParseFromStableRepresentation(_doc, ret.RefEstavel); }
                catch { refer = null; }
            }
            // If the stable reference cannot be read back, the tag falls back to a reference to
            // the whole host element. If the host is gone too, the tag is not recreated.
            if (refer == null)
            {
                Element hospedeiro = _doc.GetElement(ret.Hospedeiro.DeId());
                if (hospedeiro == null) return null; // a referencia sumiu: nao da para recriar essa tag
                refer = new Reference(hospedeiro);
            }
            var simboloId = ret.Simbolo.DeId();
            // Each type is activated at most once per transaction, since ativados remembers the
            // ids already handled.
            if (ativados.Add(ret.Simbolo))
            {
                var tipo = _doc.GetElement(simboloId) as FamilySymbol;
                if (tipo != null && !tipo.IsActive) tipo.Activate();
            }
            XYZ cabeca = X(ret.Cabeca);
            var orientacao = (TagOrientation)ret.Orientacao;
            IndependentTag nova;
            if (ret.Receita == RECEITA_TUBO)
            {
                // Tag de tubos: nasce ja com o leader da original; com a ponta livre, repoe a ponta.
                nova = IndependentTag.Create(_doc, simboloId, _vista.Id, refer, ret.Leader, orientacao, cabeca);
                if (nova == null) return null;
                if (ret.Leader && ret.Condicao == 1 && ret.Ponta != null)
                {
                    nova.LeaderEndCondition = LeaderEndCondition.Free;
                    nova.SetLeaderEnd(refer, X(ret.Ponta));
                }
            }
            else
            {
                // 1) tag comum de vista: sem leader, no lugar e com a orientacao da original.
                nova = IndependentTag.Create(_doc, simboloId, _vista.Id, refer, false, orientacao, cabeca);
                if (nova == null) return null;
                // 2) leader com a condicao da original, e so agora a ponta e o cotovelo
                if (ret.Leader)
                {
                    nova.HasLeader = true;
                    nova.LeaderEndCondition = (LeaderEndCondition)ret.Condicao;
                    if (ret.Condicao == 1 && ret.Ponta != null) nova.SetLeaderEnd(refer, X(ret.Ponta));
                    if (ret.Cotovelo != null) nova.SetLeaderElbow(refer, X(ret.Cotovelo));
                }
            }
            // The rotation is only written when it differs by more than TOL_FT, which avoids a
            // pointless change.
            try { if (Math.Abs(nova.RotationAngle - ret.Rotacao) > TOL_FT) nova.RotationAngle = ret.Rotacao; } catch { }
            // A cabeca fica exata por ultimo: a rotacao e o leader nao podem move-la.
            nova.TagHeadPosition = cabeca;
            return nova;
        }

        private static void Repor(IndependentTag tag, RetratoTag ret)
        {
            Reference refer = null;
            foreach (Reference q in tag.GetTaggedReferences()) { refer = q; break; }
            if (refer == null) return;
            if (ret.Condicao == 1 && ret.Ponta != null) tag.SetLeaderEnd(refer, X(ret.Ponta));
            if (ret.Cotovelo != null) tag.SetLeaderElbow(refer, X(ret.Cotovelo));
        }

        /// <summary>Apaga os ids listados: dentro da transacao ja aberta, se houver, senao numa propria. null: foi.</summary>
        private static string Apagar(List<long> ids, string nome)
        {
            try
            {
                var lista = new List<ElementId>();
                foreach (long id in ids) lista.Add(id.DeId());
                if (lista.Count == 0) return null;
                // Inside an already open transaction the delete joins it and is undone along with
                // it. Otherwise it opens its own transaction, which is committed.
                if (_doc.IsModifiable) { _doc.Delete(lista); return null; }
                using (var trans = new Transaction(_doc, nome))
                {
                    FailureHandlingOptions fho = trans.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new EfeitoTentativas.EngolirAvisosDoEfeito());
                    fho.SetClearAfterRollback(true);
                    trans.SetFailureHandlingOptions(fho);
                    if (trans.Start() != TransactionStatus.Started) return "a transacao nao abriu";
                    _doc.Delete(lista);
                    return trans.Commit() == TransactionStatus.Committed ? null : "o commit nao confirmou";
                }
            }
            catch (Exception ex) { return ex.GetType().Name + ": " + ex.Message; }
        }

        private static HashSet<long> IdsDaVista()
        {
            var r = new HashSet<long>();
            foreach (Element e in new FilteredElementCollector(_doc, _vista.Id).OfClass(typeof(IndependentTag)))
            {
                // The collector filtered by view can also return elements that are only visible
                // there. Only tags owned by the view are counted.
                try { if (e.OwnerViewId.ValorId() != _vistaId) continue; } catch { continue; }
                r.Add(e.Id.ValorId());
            }
            return r;
        }

        private static bool VistaCerta()
        {
            try
            {
                View ativa = _uidoc?.ActiveView;
                // The view counts as the right one only if it is still valid and its id matches
                // the active view's.
                return ativa != null && _vista != null && _vista.IsValidObject && ativa.Id.ValorId() == _vistaId;
            }
            catch { return false; }
        }

        private static double[] P(XYZ p) { return p == null ? null : new[] { p.X, p.Y, p.Z }; }
        private static XYZ X(double[] p) { return p == null ? null : new XYZ(p[0], p[1], p[2]); }

        private static void Log(View v, string s)
        {
            string nome = "?";
            try { nome = v != null ? v.Name : _vistaNome; } catch { }
            try { BatchLog.Log("  [FINAIS] vista '" + nome + "': " + s); } catch { }
        }
    }
}
