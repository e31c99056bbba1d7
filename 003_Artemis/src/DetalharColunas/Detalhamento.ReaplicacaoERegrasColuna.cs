/*
 * Handles the column-pipe side of tag detailing: picking tag placements from a pattern memory,
 * timing tag insertion and obstacle mapping, reapplying stored tag positions for a whole view, and
 * choosing each column's tag family, type and prefix from a rule table. ReaplicarColunaTudo fills
 * _sigReapColuna with this round's signatures, and GuardarColuna later reuses them when saving
 * positions. CarregarCondicoesColuna must run before the other rule methods, because it resets the
 * counters and exception sets and loads _tabelaRegrasColuna. ResolverSimbolosDasCondicoesColuna
 * then builds the symbol dictionary that the decision methods use. SimboloPorCondicaoColuna and
 * PrefixoPorCondicaoColuna update the counters, and LogCondicoesColunaDaVista reports them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Artemis.BackEnd;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Tries to pick one combination of tag candidates for the pipes in comp using the stored
        /// pattern library, and returns null with a reason in como when it cannot.
        /// UsoDaMemoria.Escolher does the choosing. The callbacks passed to it expose the
        /// candidates in U, accept only candidates with nota and foraCrop both zero, and accept a
        /// combination only when its first two cost terms are zero. Combinations are ranked through
        /// CmpCusto and scored with CustoT0Nego.
        /// </summary>
        private int[] TentarMemoriaColuna(List<ColunaPosicionada> cols, List<int> comp, List<PossibilidadeTag>[] U,
            Func<int, int, int, int, bool> aresta, int msOrc, out string como)
        {
            // comp holds indices into cols, one per pipe of this group.
            int k = comp.Count;
            como = "";
            // Below two pipes there is no pattern to match, so the memory is not consulted.
            if (k < 2)
            {
                como = "k<" + 2;  // zero ou um tubo: nada a memorizar nem a consultar.
                return null;
            }
            // The tag's height and width are needed to measure overlap against stored patterns, so
            // a non-positive size ends the attempt.
            double hMm = _tagAltura, wMm = _tagLarg;
            if (hMm <= 0 || wMm <= 0)
            {
                como = "tamanho da tag desconhecido";  // sem isso nao da pra medir o sobra
                return null;
            }

            // pontos and alturas follow comp's order, so entry i of each describes pipe comp[i],
            // matching index m in the U[m] callbacks below.
            var pontos = comp.Select(c => cols[c].entry.uPipe).ToList();
            var alturas = comp.Select(c => cols[c].entry.vPipe).ToList();
            var alvos = UsoDaMemoria.Alvos(MemoriaDePadroesRevit.BibliotecaParaUso(), "coluna", pontos, alturas, hMm, wMm, _escala / FT_MM, true);

            // Both wrappers run CustoDaCombinacaoNego on the same combination. chave keeps the
            // four integer outputs in order (cut, overlap, out-of-crop, score), and dist keeps
            // only the double.
            Func<int[], int[]> chave = e => { CustoDaCombinacaoNego(U, e, out int a, out int b, out int c, out int d, out double dd); return new int[] { a, b, c, d }; };
            Func<int[], double> dist = e => { CustoDaCombinacaoNego(U, e, out int a, out int b, out int c, out int d, out double dd); return dd; };

            // The comparator passes a leading 0 on both sides, so CmpCusto ranks by the four
            // integer terms and the distance. The acceptance test requires cut and overlap to
            // equal zero.
            return UsoDaMemoria.Escolher(alvos, pontos, alturas, hMm,
                m => U[m].Count,
                (m, d) => U[m][d].u,
                (m, d) => U[m][d].v,
                (m, d) => U[m][d].nota == 0 && U[m][d].foraCrop == 0,
                aresta,
                e => { var c = chave(e); return c[0] == 0 && c[1] == 0; },   // so vale se batem os testes antigos (corte limpo, sobreposicao 0)
                (a, b) => { var ca = chave(a); var cb = chave(b); return CmpCusto(0, ca[0], ca[1], ca[2], ca[3], dist(a), 0, cb[0], cb[1], cb[2], cb[3], dist(b)); },
                e => { CustoDaCombinacaoNego(U, e, out int corte, out int sobr, out int foraCrop, out int nota, out double dd); return CustoT0Nego(corte, sobr, foraCrop, nota, dd); },
                msOrc, out como);
        }

        /// <summary>Conta as tags no desenho (para o log de medicao).</summary>
        private int ContarTagsLancar()
        {
            // Any failure returns -1, which the callers read as an unknown count.
            try { return new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(IndependentTag)).GetElementCount(); }
            catch { return -1; }
        }

        // Invólucro de tempo do InserirTags de COLUNA.
        private void InserirTags(List<TuboEntry> paraTagear)
        {
            // The before and after counts give the number of tags created. For example, 12 before
            // and 20 after logs "8", and if either count is -1 the log shows "?".
            int tagsAntes = ContarTagsLancar();
            var s = Stopwatch.StartNew();
            // The finally block makes the timing and log line run even when the body throws, and
            // the exception still propagates.
            try { InserirTagsCorpo(paraTagear); }
            finally
            {
                s.Stop();
                int tagsDepois = ContarTagsLancar();
                // Logging errors are swallowed so they cannot replace an exception coming from the
                // body.
                try
                {
                    TempoPorEtapa.Somar("dentro:lancar:coluna", s.ElapsedMilliseconds);
                    BatchLog.Log(string.Format("[LANCAR-TAGS] (coluna) {0} tag(s) criada(s) em {1} ms",
                        tagsAntes >= 0 && tagsDepois >= 0 ? (tagsDepois - tagsAntes).ToString() : "?", s.ElapsedMilliseconds));
                }
                catch { }
            }
        }

        // Conta o que a caixa da vista reaproveitou contra o que teve que calcular, lendo o
        // contador antes e depois de ESTA vista.
        private void MapearObstaculos()
        {
            // The cache counters are read before the body so the log reports only this view's hits
            // and misses.
            int acertosAntes = CacheDaVista.Acertos, errosAntes = CacheDaVista.Erros;
            var s = Stopwatch.StartNew();
            try { MapearObstaculosCorpo(); }
            finally
            {
                s.Stop();
                try
                {
                    int acertos = CacheDaVista.Acertos, erros = CacheDaVista.Erros;
                    TempoPorEtapa.Somar("dentro:obst:coluna", s.ElapsedMilliseconds);
                    // If a counter went down during the body, the current raw value is logged
                    // instead of a negative delta. For example, 5 hits before and 2 after logs 2.
                    BatchLog.Log(string.Format("[OBST-TEMPO] (coluna) {0} ms | {1} caixa(s) reaproveitada(s), {2} calculada(s){3}",
                        s.ElapsedMilliseconds,
                        acertos >= acertosAntes ? acertos - acertosAntes : acertos,
                        erros >= errosAntes ? erros - errosAntes : erros,
                        CacheDaVista.Ligado ? "" : " (cache DESLIGADO)"));
                }
                catch { }
            }
        }

        #region Reaplicação de tags (Camada 4, pilar 3)

        /// <summary>
        /// Builds the string that decides whether a stored position may be reused. It joins the tag
        /// symbol id ("?" when the symbol lookup fails) with the pipe's u/v, top/bottom and zTag
        /// values as formatted by ReaplicacaoDeTags.A. Any change in the symbol or in these five
        /// values changes the signature.
        /// </summary>
        private string SigReaplicaColuna(TuboEntry e)
        {
            FamilySymbol sym = null;
            try { sym = GetSymParaTubo(e); } catch { }
            return (sym == null ? "?" : ReaplicacaoRevit.Id(sym.Id).ToString(System.Globalization.CultureInfo.InvariantCulture))
                + ";" + ReaplicacaoDeTags.A(e.uPipe) + "," + ReaplicacaoDeTags.A(e.vPipe)
                + ";" + ReaplicacaoDeTags.A(e.vTop) + "," + ReaplicacaoDeTags.A(e.vBot)
                + ";" + ReaplicacaoDeTags.A(e.zTag);
        }

        /// <summary>Reaplica as posições guardadas só quando TODA a vista confere (todas as colunas
        /// com registro e a mesma assinatura). A decisão é por VISTA, não por elemento.</summary>
        private bool ReaplicarColunaTudo(List<TuboEntry> l, out string como)
        {
            como = "";
            // Reset on every call, even when reapplication is off, so GuardarColuna only sees
            // signatures from this round and never a stale set.
            _sigReapColuna = new Dictionary<long, string>();
            if (!ReaplicacaoDeTags.Ligada) { como = "desligada"; return false; }
            try
            {
                // A assinatura desta rodada; fica guardada para ser regravada.
                foreach (TuboEntry e in l) { _sigReapColuna[ReaplicacaoRevit.Id(e.el.Id)] = SigReaplicaColuna(e); }

                var mem = ReaplicacaoDeTags.Buscar(ReaplicacaoRevit.ChaveVista(_doc, _view), "coluna");
                if (mem.Count == 0) { como = "nada guardado desta vista"; return false; }

                int reaplicadas = 0, semTagAntes = 0, assinatura = 0;
                foreach (TuboEntry e in l)
                {
                    // A column with no stored record blocks reapplication, and so does one whose
                    // stored signature differs from the current one.
                    if (!mem.TryGetValue(ReaplicacaoRevit.Id(e.el.Id), out PosicaoGuardada p)) { semTagAntes++; continue; }
                    if (p.Sig != _sigReapColuna[ReaplicacaoRevit.Id(e.el.Id)]) { assinatura++; continue; }
                    reaplicadas++;
                }

                // All or nothing. With 10 columns and 9 matching, the message reads "0 de 10" and
                // the whole view is recomputed.
                if (reaplicadas < l.Count)
                {
                    como = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "0 de {0} reaplicada(s): {1} sem registro, {2} por assinatura diferente - a vista roda inteira", l.Count, semTagAntes, assinatura);
                    return false;
                }

                // Records marked "-" were columns left untagged last time. They are removed from l
                // so they stay untagged, and the indexing cannot miss because every column matched
                // above.
                int semTag = l.RemoveAll(e => mem[ReaplicacaoRevit.Id(e.el.Id)].Extra == "-");
                foreach (TuboEntry e in l)
                {
                    PosicaoGuardada p = mem[ReaplicacaoRevit.Id(e.el.Id)];
                    // Copies the stored tag position back onto the entry. leaderVertical is
                    // rebuilt from UCot, which GuardarColuna stores as 1 or 0, so 0.5 splits the
                    // two.
                    e.uTag = p.UTag; e.vTag = p.VTag; e.vToque = p.VToque;
                    e.leaderVertical = p.UCot > 0.5;
                }
                // The total shown is the original column count, meaning the ones kept in l plus
                // the untagged ones removed.
                como = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0} de {0} reaplicada(s) ({1} sem tag como antes): pula dimensoes, obstaculos, varredura e grupos",
                    l.Count + semTag, semTag);
                return true;
            }
            catch (Exception ex) { como = "erro: " + ex.Message; return false; }
        }

        /// <summary>Guarda a posição de cada coluna posicionada, amarrada à vista.</summary>
        private string GuardarColuna(List<TuboEntry> l)
        {
            // Returns a status text rather than throwing, and any exception becomes "erro: " plus
            // its message.
            if (!ReaplicacaoDeTags.Ligada) return "desligada";
            try
            {
                var lista = new List<PosicaoGuardada>();
                foreach (TuboEntry e in l)
                {
                    // Only entries that got a tag and a real position are saved with coordinates.
                    if (e == null || e.el == null || e.tagId == null || double.IsNaN(e.uTag) || double.IsNaN(e.vTag)) continue;
                    string sig;
                    // Reuses this round's signature when there is one, so the stored signature
                    // matches what ReaplicarColunaTudo will compute next time for unchanged
                    // columns.
                    if (_sigReapColuna == null || !_sigReapColuna.TryGetValue(ReaplicacaoRevit.Id(e.el.Id), out sig)) { sig = SigReaplicaColuna(e); }
                    // Any leaderVertical value other than false is stored as UCot 1.
                    lista.Add(new PosicaoGuardada { ElemId = ReaplicacaoRevit.Id(e.el.Id), Sig = sig, UTag = e.uTag, VTag = e.vTag, VToque = e.vToque, UCot = e.leaderVertical != false ? 1 : 0 });
                }
                // Columns that had a signature this round but were not saved above are stored with
                // NaN positions and Extra "-". This lets the next run count them as covered and
                // leave them untagged.
                if (_sigReapColuna != null)
                {
                    var marcados = new HashSet<long>(lista.Select(x => x.ElemId));
                    foreach (KeyValuePair<long, string> k in _sigReapColuna)
                    {
                        if (!marcados.Contains(k.Key)) lista.Add(new PosicaoGuardada { ElemId = k.Key, Sig = k.Value, UTag = double.NaN, VTag = double.NaN, Extra = "-" });
                    }
                }
                return ReaplicacaoDeTags.Gravar(ReaplicacaoRevit.ChaveVista(_doc, _view), "coluna", lista);
            }
            catch (Exception ex) { return "erro: " + ex.Message; }
        }
        #endregion

        #region Regras das tags de COLUNA (tabela nova)

        /// <summary>Chave da família + tipo da tag-alvo da coluna no dicionário de
        /// símbolos (padrão <c>família|tipo</c>).</summary>
        private static string ChaveSimboloRegraColuna(string familia, string tipo)
        {
            // Family and type are trimmed and null becomes empty. For example, (" TagA ", null)
            // gives "TagA|", the key used for a family's first type.
            return (familia ?? "").Trim() + "|" + (tipo ?? "").Trim();
        }

        private void CarregarCondicoesColuna()
        {
            // Counters and exception sets are reset on each load, so the counts logged later cover
            // only the calls made after this load.
            _regraColTag = _regraColSemSimbolo = _regraColNenhuma = _regraColPrefixo = 0;
            _regraColExcPrefixo = new HashSet<TuboEntry>();
            _regraColExcTag = new HashSet<TuboEntry>();
            _regraColExcSemSimbolo = new HashSet<TuboEntry>();
            _regraColExcecao = new HashSet<TuboEntry>();
            _regraColExcSiglaItem = new HashSet<TuboEntry>();
            try
            {
                // Uses the saved table when one exists and the default table otherwise. Any
                // failure leaves the table null, which makes DecisaoDaColuna return null for every
                // column.
                _tabelaRegrasColuna = Artemis.FrontEnd.Shared.RegrasSigla.TemTabelaGravada(Artemis.FrontEnd.Shared.CategoriaSigla.Coluna)
                    ? Artemis.FrontEnd.Shared.RegrasSigla.Carregar(Artemis.FrontEnd.Shared.CategoriaSigla.Coluna)
                    : Artemis.FrontEnd.Shared.RegrasSigla.Padrao(Artemis.FrontEnd.Shared.CategoriaSigla.Coluna);
            }
            catch { _tabelaRegrasColuna = null; }
            LogMigracoesColuna();
        }

        private void LogMigracoesColuna()
        {
            try
            {
                if (_tabelaRegrasColuna != null && _tabelaRegrasColuna.Migracoes != null)
                    foreach (string m in _tabelaRegrasColuna.Migracoes)
                        BatchLog.Log("  [MIGRACAO-D214] Tag de Coluna, " + m);
            }
            catch { }
        }

        /// <summary>
        /// Lazily yields every tag family name that the rules and the exception can select,
        /// trimmed, from the table current at enumeration time. Duplicates are possible, and a null
        /// table yields nothing.
        /// </summary>
        private IEnumerable<string> FamiliasDasCondicoesColuna()
        {
            if (_tabelaRegrasColuna != null)
            {
                if (_tabelaRegrasColuna.Regras == null) yield break;
                foreach (var r in _tabelaRegrasColuna.Regras)
                {
                    if (r == null) continue;
                    if (!string.IsNullOrWhiteSpace(r.TagFamilia)) yield return r.TagFamilia.Trim();
                    if (!string.IsNullOrWhiteSpace(r.TagFamiliaSobe)) yield return r.TagFamiliaSobe.Trim();
                    if (!string.IsNullOrWhiteSpace(r.TagFamiliaDesce)) yield return r.TagFamiliaDesce.Trim();
                }
                var e = _tabelaRegrasColuna.Excecao;
                if (e != null)
                {
                    if (!string.IsNullOrWhiteSpace(e.ColunaTagFamilia)) yield return e.ColunaTagFamilia.Trim();
                    if (!string.IsNullOrWhiteSpace(e.ColunaTagFamiliaSobe)) yield return e.ColunaTagFamiliaSobe.Trim();
                    if (!string.IsNullOrWhiteSpace(e.ColunaTagFamiliaDesce)) yield return e.ColunaTagFamiliaDesce.Trim();
                }
            }
        }

        private void ResolverSimbolosDasCondicoesColuna()
        {
            // Both collections ignore case, so family and type names match the project regardless
            // of capitalisation.
            _symPorRegraColuna = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
            _familiasDasRegrasColuna = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string nome in FamiliasDasCondicoesColuna())
                _familiasDasRegrasColuna.Add(nome);
            // With no families named by the rules, the document is not scanned and the dictionary
            // stays empty.
            if (_familiasDasRegrasColuna.Count == 0) return;

            try
            {
                var fams = new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>();
                foreach (Family f in fams)
                {
                    // Only families whose name appears in the rules are indexed. Each of their
                    // types goes under "family|type".
                    if (!_familiasDasRegrasColuna.Contains(f.Name)) continue;
                    FamilySymbol primeiro = null;
                    foreach (ElementId symId in f.GetFamilySymbolIds())
                    {
                        FamilySymbol sym = _doc.GetElement(symId) as FamilySymbol;
                        if (sym == null) continue;
                        if (primeiro == null) primeiro = sym;
                        _symPorRegraColuna[ChaveSimboloRegraColuna(f.Name, sym.Name)] = sym;
                    }
                    // chave "família|" (tipo em branco = primeiro tipo da família)
                    if (primeiro != null) _symPorRegraColuna[ChaveSimboloRegraColuna(f.Name, "")] = primeiro;
                }
            }
            catch { }
        }

        /// <summary>Nome do SEGMENTO do tubo: o parâmetro de segmento do elemento ou,
        /// sem ele, o primeiro segmento do routing preferences do PipeType.</summary>
        private string SegmentoDoTubo(Element el)
        {
            // Tries the instance segment parameter first and, when that is absent or blank, falls
            // back to the pipe type's routing preferences. It returns "" when neither gives a
            // name.
            if (el == null) return "";
            try
            {
                Parameter ps = el.get_Parameter(BuiltInParameter.RBS_PIPE_SEGMENT_PARAM);
                if (ps != null)
                {
                    // A string parameter is read directly, and any other storage type uses its
                    // display text.
                    string s = ps.StorageType == StorageType.String ? ps.AsString() : ps.AsValueString();
                    if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
                }
            }
            catch { }
            try
            {
                PipeType pt = _doc.GetElement(el.GetTypeId()) as PipeType;
                if (pt == null) return "";
                RoutingPreferenceManager rpm = pt.RoutingPreferenceManager;
                if (rpm == null) return "";
                int n = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);
                // Rules are walked in order and the first one whose part element has a non-blank
                // name wins.
                for (int i = 0; i < n; i++)
                {
                    RoutingPreferenceRule r = rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, i);
                    if (r == null) continue;
                    Element part = _doc.GetElement(r.MEPPartId);
                    if (part == null) continue;
                    string nome = part.Name;
                    if (!string.IsNullOrWhiteSpace(nome)) return nome.Trim();
                }
            }
            catch { }
            return "";
        }

        /// <summary>Decisão de tag pela tabela NOVA (RegrasSigla, categoria Coluna) a partir
        /// do contexto da conexão.</summary>
        private Artemis.FrontEnd.Shared.DecisaoColuna DecisaoDaColuna(TuboEntry entrada)
        {
            // Returns null with no table, no entry, or any exception, and callers treat that as
            // "no rule applies".
            if (_tabelaRegrasColuna == null || entrada == null) return null;
            try
            {
                Element el = entrada.el;
                // Both Familia and Tipo are filled from familiaTubo, and Categoria is fixed to
                // "Tubos".
                var ctx = new Artemis.FrontEnd.Shared.ContextoConexao
                {
                    Familia = entrada.familiaTubo ?? "",
                    Tipo = entrada.familiaTubo ?? "",
                    Sistema = entrada.sistema ?? "",
                    Segmento = SegmentoDoTubo(el),
                    Categoria = "Tubos",
                    LookupParametro = nome =>
                    {
                        // Parameter lookups on the pipe return the raw string for text parameters
                        // and the display value otherwise, with "" on absence or failure.
                        try
                        {
                            Parameter p = el.LookupParameter(nome);
                            return p == null ? "" : (p.StorageType == StorageType.String ? (p.AsString() ?? "") : (p.AsValueString() ?? ""));
                        }
                        catch { return ""; }
                    },
                    ExisteParametro = nome =>
                    {
                        // A parameter counts as present if either the instance or its type has it.
                        try { if (el.LookupParameter(nome) != null) return true;
                            Element t = el.Document != null ? el.Document.GetElement(el.GetTypeId()) : null;
                            return t != null && t.LookupParameter(nome) != null; }
                        catch { return false; }
                    },
                };
                // parâmetros de vínculo (Ifc*) completam o contexto
                Artemis.BackEnd.Detalhamento.TagsDeVinculo.CompletarContextoIfc(el, ctx);
                // First decision, using the connection's own direction.
                Artemis.FrontEnd.Shared.DecisaoColuna dec =
                    Artemis.FrontEnd.Shared.RegrasSigla.DecidirColuna(_tabelaRegrasColuna, ctx, entrada.sentido);
                // PASSA sem família: repete a decisão com o sentido que o mapeamento
                // antigo dá à disciplina e aproveita a tag que ela achar.
                if (dec != null && string.IsNullOrEmpty(dec.Familia)
                    && string.Equals(entrada.sentido, "PASSA",
                        System.StringComparison.OrdinalIgnoreCase))
                {
                    // Only family, type and the exception flag are taken from the second decision,
                    // so the prefix and other fields of the first decision still apply.
                    string s = Artemis.FrontEnd.Shared.MapeamentoColunaLegado
                        .SentidoDoPassaSemTipo(entrada.disciplina).ToUpperInvariant();
                    var d2 = Artemis.FrontEnd.Shared.RegrasSigla.DecidirColuna(
                        _tabelaRegrasColuna, ctx, s);
                    if (d2 != null && !string.IsNullOrEmpty(d2.Familia))
                    {
                        dec.Familia = d2.Familia;
                        dec.Tipo = d2.Tipo;
                        dec.TagDaExcecao = d2.TagDaExcecao;
                    }
                }
                // dec can be null here if DecidirColuna returned null.
                return dec;
            }
            catch { return null; }
        }

        /// <summary>Chave do dicionário de símbolos da tag da COLUNA desta
        /// conexão (ou null = sem tag pela regra) e se ela veio da exceção (daExcecao).</summary>
        private string ChaveTagDaColuna(TuboEntry entrada, out bool daExcecao)
        {
            // Returns null when there is no decision or the decision names no family.
            daExcecao = false;
            Artemis.FrontEnd.Shared.DecisaoColuna dec = DecisaoDaColuna(entrada);
            if (dec == null || dec.Familia == null) return null;
            daExcecao = dec.TagDaExcecao;
            return ChaveSimboloRegraColuna(dec.Familia, dec.Tipo);
        }

        /// <summary>Símbolo da tag da COLUNA pela tabela NOVA.</summary>
        private FamilySymbol SimboloPorCondicaoColuna(TuboEntry entrada)
        {
            bool daExcecao;
            string chave = ChaveTagDaColuna(entrada, out daExcecao);
            // No rule chose a tag, so the caller keeps its usual symbol path.
            if (chave == null) { _regraColNenhuma++; return null; }
            FamilySymbol sym = null;
            if (_symPorRegraColuna != null) _symPorRegraColuna.TryGetValue(chave, out sym);
            // A chosen family or type that is not in the project, or a symbol no longer valid,
            // counts as "rule matched but no symbol".
            if (sym == null || !sym.IsValidObject)
            {
                _regraColSemSimbolo++;
                if (daExcecao && _regraColExcSemSimbolo != null) _regraColExcSemSimbolo.Add(entrada);
                return null;
            }
            _regraColTag++;
            if (daExcecao && _regraColExcTag != null) _regraColExcTag.Add(entrada);
            return sym;
        }

        /// <summary>Prefixo da tag da COLUNA pela tabela NOVA: o prefixo da decisão ou,
        /// quando ele vem da exceção, a sigla do item no mapeamento se houver.</summary>
        private string PrefixoPorCondicaoColuna(TuboEntry entrada)
        {
            // The rule table is evaluated again here, separately from the symbol lookup, so both
            // calls count in the logged totals.
            Artemis.FrontEnd.Shared.DecisaoColuna dec = DecisaoDaColuna(entrada);
            if (dec == null) return null;
            // Coluna sem regra = exceção do bloco 05.1
            if (dec.NenhumaRegra && _regraColExcecao != null) _regraColExcecao.Add(entrada);
            // A blank prefix means no rule prefix, and the caller keeps its own name.
            string pref = (dec.Prefixo ?? "").Trim();
            if (pref.Length == 0) return null;
            // prefixo da exceção: vale a sigla do item no mapeamento; sem linha nele,
            // fica o prefixo da exceção.
            if (dec.PrefixoDaExcecao)
            {
                // A null result means the item has no row in the mapping, so the exception's own
                // prefix is used below.
                string siglaItem = SiglaDoItemNoMapeamento(entrada, true);
                if (siglaItem != null)
                {
                    if (_regraColExcSiglaItem != null) _regraColExcSiglaItem.Add(entrada);
                    return siglaItem;
                }
            }
            // Counts only prefixes taken from the decision, not those replaced by the mapping's
            // item code.
            _regraColPrefixo++;
            if (dec.PrefixoDaExcecao && _regraColExcPrefixo != null) _regraColExcPrefixo.Add(entrada);
            return pref;
        }

        /// <summary>Resumo no log das decisões das regras de COLUNA nesta vista.</summary>
        private void LogCondicoesColunaDaVista()
        {
            // Nothing is logged when no table or rule list was loaded.
            if (_tabelaRegrasColuna == null || _tabelaRegrasColuna.Regras == null) return;
            try
            {
                var semSimbolo = new List<string>();
                foreach (string fam in (_familiasDasRegrasColuna ?? new HashSet<string>()))
                {
                    // A family counts as found if any dictionary key starts with "family|". For
                    // example, "TagA" matches "TagA|Type1" or the first-type key "TagA|".
                    bool achada = _symPorRegraColuna != null
                        && _symPorRegraColuna.Keys.Any(k => k.StartsWith(fam + "|", StringComparison.OrdinalIgnoreCase));
                    if (!achada) semSimbolo.Add(fam);
                }
                // When the table has no exception block, the default exception supplies the code
                // and tag settings shown.
                var ex = _tabelaRegrasColuna.Excecao ?? Artemis.FrontEnd.Shared.ExcecaoSigla.Padrao();
                int exPref = _regraColExcPrefixo != null ? _regraColExcPrefixo.Count : 0;
                int exTag = _regraColExcTag != null ? _regraColExcTag.Count : 0;
                int exSemSimbolo = _regraColExcSemSimbolo != null ? _regraColExcSemSimbolo.Count : 0;
                int exSiglaItem = _regraColExcSiglaItem != null ? _regraColExcSiglaItem.Count : 0;
                // The placeholders are not in argument order, and {11} takes exSiglaItem, the last
                // argument.
                BatchLog.Log(string.Format(
                    "  [REGRA-COLUNA] 05.1: {0} regra(s) (regra_sigla_coluna_*) | simbolo, por chamada (o InserirTags chama 2x por coluna tagueada): {1} tag(s) pela regra ou excecao, {2} sem tag de regra/excecao (caminho de sempre), {3} regra/excecao casou mas a familia/tipo nao esta no projeto | {4} nome(s) com o prefixo da regra ou excecao{5} | EXCECAO: {6} coluna(s) sem regra -> {7} com a sigla '{8}', {11} com a sigla do mapeamento antigo, {9} com a tag da excecao{10}",
                    _tabelaRegrasColuna.Regras.Count,
                    _regraColTag, _regraColNenhuma, _regraColSemSimbolo, _regraColPrefixo,
                    semSimbolo.Count == 0 ? "" : " | familia(s) fora do projeto: " + string.Join(", ", semSimbolo),
                    _regraColExcecao != null ? _regraColExcecao.Count : 0, exPref, ex.SiglaEfetiva, exTag,
                    ex.ColunaTemTag ? (exSemSimbolo > 0 ? " (" + exSemSimbolo + " sem o simbolo no projeto)" : "")
                        : " (tag da excecao em branco = a geral)",
                    exSiglaItem));
            }
            catch { }
        }

        /// <summary>O maior tamanho entre TODOS os símbolos que as condições podem
        /// escolher; devolve se algum superou o tamanho recebido.</summary>
        private bool MaiorTamanhoMmComCondicoesColuna(ref double largMm, ref double altMm)
        {
            // Widens largMm and altMm to the largest bounding box among all rule symbols, so space
            // reserved for a tag fits whichever symbol a rule picks.
            if (_symPorRegraColuna == null || _symPorRegraColuna.Count == 0) return false;
            bool mudou = false;
            var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FamilySymbol s in _symPorRegraColuna.Values)
            {
                Family f = (s == null) ? null : s.Family;
                // Each family is measured once by name, since types of one family share the
                // family's box here.
                if (f == null || !vistas.Add(f.Name)) continue;
                var b = GetBbFamilia(f);
                if (b == null) continue;
                // Width is Item3 - Item1 and height is Item4 - Item2. For example, a box (0, 0,
                // 30, 12) with largMm 25 and altMm 15 sets largMm to 30, keeps altMm at 15, and
                // returns true.
                double l = b.Value.Item3 - b.Value.Item1, a = b.Value.Item4 - b.Value.Item2;
                if (l > largMm) { largMm = l; mudou = true; }
                if (a > altMm) { altMm = a; mudou = true; }
            }
            return mudou;
        }

        #endregion
    }
}
