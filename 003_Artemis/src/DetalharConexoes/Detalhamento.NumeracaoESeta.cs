/*
 * Numbers the connection fittings of the whole Revit document and keeps a per-document memory of
 * failures in the tag arrowhead step. NumerarUniverso reads every instance into a snapshot and
 * passes it to _DecidirNumeracao. It then filters the resulting writes through mirror-preservation
 * and worksharing checks and applies them in one transaction, logging every count. The arrowhead
 * helpers share _setaFalhouNoLote under _setaLock, keyed by document path or title.
 * LimparMemoriaDaSeta clears that map, and GarantirPontaDeSetaDaTag wraps the real work so that an
 * exception is only logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.Shared;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Numera as conexoes de todo o documento: le o codigo atual de cada instancia (parametro da peca ou espelho em
        /// Comentarios), decide a numeracao por chave de agrupamento e grava tudo numa UNICA transacao.
        /// Nada faz raise: se algo falhar, registra no log e segue sem numeracao.
        /// </summary>
        private void NumerarUniverso(List<ElementEntry> daVista)
        {
            // Returns before the stopwatch starts, so a disabled or document-less call leaves no
            // log line at all.
            if (!_numerar || _doc == null)
                return;

            var cronometro = RelogioMotor.StartNew();
            // When the tag parameter state is OK, the piece's own parameter is the target;
            // otherwise every read and write goes to the mirror parameter.
            bool comParametro = ConexaoTagParametro.EstaOk(_estadoX);
            // True only when the piece parameter is the target and either the family is not the
            // standard one with X or the no-X condition holds; then a second pass also copies each
            // decided code into the mirror.
            var gravacaoCaindoFora = comParametro && (!_familiaPadraoComX || _condicaoConexaoSemX);
            // Used only as a label in the summary log.
            string nomeCampoEfetivo = comParametro
                ? "RaltaTix - Conexão - Tag"
                : "espelho (sem o parametro da peca)";

            try
            {
                // The universe comes from the whole document, not just the view, so numbering
                // stays consistent across views.
                var universo = ColetarUniversoDoDocumento();

                // Mapeia id -> entry da vista.
                var daVistaPorId = new Dictionary<long, ElementEntry>();
                // Null entries and ids that throw are skipped; with duplicate ids, the last view
                // entry wins.
                if (daVista != null)
                    foreach (var entry in daVista)
                        try { if (entry?.El != null) daVistaPorId[Autodesk.Revit.DB.ElementIdCompat.ValorId(entry.El.Id)] = entry; } catch { }
                var prefixosConhecidos = _PrefixosConhecidos();
                // Shared predicate that tells a code of a known prefix from free user text;
                // preservation and the write policy both rely on it.
                Func<string, bool> codigoSeguro = s => NumeracaoPorPeca.EhCodigoDeAlgumPrefixo(s, prefixosConhecidos);

                var snapshot = new List<PecaSnapshot>(universo.Count);
                var porId = new Dictionary<long, Element>(universo.Count);
                var posicaoPorId = new Dictionary<long, int>();
                int somenteLeitura = 0;                  // campo read-only ou que nao guarda texto
                int semParam = 0;

                foreach (var el in universo)
                {
                    long id;
                    // An element whose id cannot be read is left out of the snapshot entirely.
                    try { id = Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id); } catch { continue; }
                    // The first occurrence of an id is kept and later repeats are ignored, so each
                    // id is written at most once in the first pass.
                    if (porId.ContainsKey(id)) continue;                  // dedup defensivo
                    porId[id] = el;

                    // Entry da vista, se houver; sem entry, monta uma agora com o sistema conectado.
                    daVistaPorId.TryGetValue(id, out var entrada);
                    // Elements outside the view get a fresh entry that carries the connected
                    // system, so prefix resolution still has its input.
                    if (entrada == null)
                    {
                        string sisPorId = "";
                        try { sisPorId = ObterSistemaConectado(el); } catch { }
                        entrada = new ElementEntry { El = el, SistemaConectado = sisPorId };
                    }

                    int indiceRegra = -1;
                    string prefixoDaRegra = _PrefixoResto;
                    // If resolution throws, the index falls back to -1, and the snapshot then
                    // stores a null PrefixoRegra for that piece.
                    try { prefixoDaRegra = ResolverPrefixoEIndice(entrada, out indiceRegra); }
                    catch { indiceRegra = -1; prefixoDaRegra = _PrefixoResto; }

                    Parameter param = null;
                    int posicaoDaLeitura = -1;
                    try { param = comParametro ? ParametroDaPeca(el)
                                               : ParametroEspelho(el, out posicaoDaLeitura); } catch { }
                    // In mirror mode the read position is kept per id, because it later decides
                    // whether the mirror may be overwritten; it stays -1 if the lookup threw.
                    if (!comParametro) posicaoPorId[id] = posicaoDaLeitura;

                    string valorAtual = null;
                    bool gravavel = false;
                    if (param == null)
                    {
                        semParam++;
                    }
                    else
                    {
                        try { valorAtual = param.AsString(); } catch { }
                        bool soLeitura = true;
                        // Defaults to read-only, so a parameter whose flags cannot be read is
                        // never marked writable; a non-string storage, such as an integer
                        // parameter, also counts into somenteLeitura.
                        try { soLeitura = param.IsReadOnly || param.StorageType != StorageType.String; } catch { }
                        if (soLeitura) somenteLeitura++;
                        gravavel = !soLeitura;
                    }

                    // Parametro da peca vazio: um codigo valido no espelho serve de semente.
                    string semente = null;
                    // The seed is taken only when the piece parameter is the target and is blank,
                    // and only if the mirror text is already a known-prefix code; it is stored
                    // trimmed.
                    if (comParametro && string.IsNullOrWhiteSpace(valorAtual))
                    {
                        try
                        {
                            int posEsp;
                            var pEsp = ParametroEspelho(el, out posEsp);
                            var rawEsp = pEsp?.AsString();
                            if (NumeracaoPorPeca.EhCodigoDeAlgumPrefixo(rawEsp, prefixosConhecidos))
                                semente = rawEsp.Trim();
                        }
                        catch { }
                    }

                    // Pieces outside the view get NaVista false and 0 for V and U.
                    snapshot.Add(new PecaSnapshot
                    {
                        Id = id,
                        Chave = _ChaveAgrupamento(el),
                        IndiceRegra = indiceRegra,
                        PrefixoRegra = indiceRegra >= 0 ? prefixoDaRegra : null,
                        ValorAtual = valorAtual,
                        ValorSemente = semente,
                        Gravavel = gravavel,
                        NaVista = daVistaPorId.TryGetValue(id, out _),
                        V = daVistaPorId.TryGetValue(id, out var e2) ? e2.VEl : 0,
                        U = daVistaPorId.TryGetValue(id, out var e3) ? e3.UEl : 0,
                    });
                }

                // The tag scan runs only when the mirror can be written; otherwise &&
                // short-circuits and alvoProvado stays false.
                bool alvoProvado = (gravacaoCaindoFora || !comParametro)
                                   && _ComentariosProvadoPelaTag(universo);
                // Captures the reading time before the decision, so the timing log can separate
                // scanning from the rest.
                long msVarredura = cronometro.ElapsedMilliseconds;
                var res = _DecidirNumeracao(snapshot, prefixosConhecidos, MmP(0.5));

                bool workshared = false;
                try { workshared = _doc.IsWorkshared; } catch { }
                var bloqueadosServidor = new HashSet<long>();      // tomado por outro usuario
                var bloqueadosLocal = new HashSet<long>();         // desatualizado no central
                // Each pending write records the element, whether the target is the mirror, the
                // value, and whether it may overwrite unconditionally.
                var comCampo = new List<(Element el, bool noEspelho, string valor, bool espelhoPorCima)>();
                // Counts of preserved user texts, filled by _EspelhoPreserva and reported per key
                // in the log.
                var preservados = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int textosPreservados = 0;

                foreach (var ce in res.Escrever)
                {
                    // Writes for ids absent from porId are skipped.
                    if (!porId.TryGetValue(ce.Key, out var elA)) continue;
                    bool noEspelho = !comParametro;
                    bool espelhoPorCima = true;

                    if (!comParametro)
                    {
                        int posEspelho;
                        if (!posicaoPorId.TryGetValue(ce.Key, out posEspelho)) posEspelho = -1;
                        // In mirror-only mode, the read position combined with the proof from the
                        // Alvo tag decides whether the existing text may simply be replaced.
                        espelhoPorCima = NumeracaoPorPeca.EspelhoPorCima(posEspelho, alvoProvado);
                        if (!espelhoPorCima)
                        {
                            Parameter espelhoVal = null;
                            try { int p; espelhoVal = ParametroEspelho(elA, out p); } catch { }
                            // When overwriting is not allowed and _EspelhoPreserva keeps the
                            // user's text, the write is dropped and counted as preserved.
                            if (_EspelhoPreserva(espelhoVal, ce.Value, codigoSeguro, preservados)) { textosPreservados++; continue; }
                        }
                    }

                    // The worksharing check also fills the two blocked-id sets reported in the
                    // log.
                    if (workshared && !_EditavelNoWorksharing(elA, bloqueadosServidor, bloqueadosLocal))
                        continue;
                    comCampo.Add((elA, noEspelho, ce.Value, espelhoPorCima));
                }

                int jaCertoNoEspelho = 0, semParamEspelho = 0;
                // The second pass mirrors the decided code of every snapshot whose key has one,
                // not only the ids in res.Escrever.
                if (gravacaoCaindoFora)
                {
                    foreach (var s in snapshot)
                    {
                        // A null key is looked up as "".
                        if (!res.CodigoPorChave.TryGetValue(s.Chave ?? "", out var tagAtual)) continue;
                        if (!porId.TryGetValue(s.Id, out var elA)) continue;
                        Parameter espelhoVal = null;
                        int posEspelho = -1;
                        try { espelhoVal = ParametroEspelho(elA, out posEspelho); } catch { }
                        if (espelhoVal == null) { semParamEspelho++; continue; }
                        string txt = null;
                        try { txt = espelhoVal.AsString(); } catch { }
                        // The comparison ignores surrounding spaces but is case-sensitive; an
                        // equal text is counted as already correct and not rewritten.
                        if (string.Equals((txt ?? "").Trim(), tagAtual, StringComparison.Ordinal))
                        {
                            jaCertoNoEspelho++;
                            continue;
                        }
                        bool espelhoPorCima = NumeracaoPorPeca.EspelhoPorCima(posEspelho, alvoProvado);
                        if (!espelhoPorCima && _EspelhoPreserva(espelhoVal, tagAtual, codigoSeguro, preservados))
                        {
                            textosPreservados++;                // texto do usuario preservado: pula a escrita
                            continue;
                        }
                        if (!workshared || _EditavelNoWorksharing(elA, bloqueadosServidor, bloqueadosLocal))
                            comCampo.Add((elA, true, tagAtual, espelhoPorCima));
                    }
                }

                int gravadasAlvo = 0, gravadasEspelho = 0, falhas = 0;
                var sobrescritosPorTexto = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                TransactionStatus status = TransactionStatus.Uninitialized;
                Exception excGravacao = null;
                // With nothing to write, no transaction opens and status stays Uninitialized; the
                // check below then falls through to the summary log.
                if (comCampo.Count > 0)
                {
                    using (var t = new Transaction(_doc, "RaltaTix - Numerar Conexoes (projeto)"))
                    {
                        try
                        {
                            // Per-element errors are caught inside the loop, so one bad element
                            // does not abort the batch; only Start or Commit failures reach the
                            // outer catch.
                            t.Start();
                            foreach (var cc in comCampo)
                            {
                                try
                                {
                                    // Parameters are fetched again inside the transaction instead
                                    // of reusing the snapshot reads.
                                    var alvoParam = cc.noEspelho ? ParametroEspelho(cc.el) : ParametroDaPeca(cc.el);
                                    // Writing also requires GrupoDoRevit.PodeGravar, beyond the
                                    // read-only flag.
                                    bool gravavel = alvoParam != null && !alvoParam.IsReadOnly && GrupoDoRevit.PodeGravar(alvoParam);
                                    if (!gravavel) { falhas++; continue; }
                                    // The previous text is captured so that replaced user text can
                                    // be counted afterwards.
                                    string antesEscrita = null;
                                    try { antesEscrita = alvoParam.AsString(); } catch { }
                                    // Espelho por cima: grava direto; senao decide a politica de escrita.
                                    if (cc.espelhoPorCima)
                                    {
                                        if (!alvoParam.Set(cc.valor)) { falhas++; continue; }
                                    }
                                    else if (!PoliticaEscrita.Aplicar(alvoParam, cc.valor, codigoSeguro, ETAPA_POLITICA)) { falhas++; continue; }
                                    if (cc.noEspelho) gravadasEspelho++; else gravadasAlvo++;
                                    // Tallies, per parameter definition name (or "?" if
                                    // unavailable), non-empty texts that were not codes and have
                                    // been replaced by a number.
                                    if (!string.IsNullOrWhiteSpace(antesEscrita) && !NumeracaoPorPeca.EhCodigoDeAlgumPrefixo(antesEscrita, prefixosConhecidos))
                                    {
                                        var fam = "?"; try { fam = alvoParam.Definition?.Name ?? "?"; } catch { }
                                        sobrescritosPorTexto[fam] = sobrescritosPorTexto.TryGetValue(fam, out var n) ? n + 1 : 1;
                                    }
                                }
                                catch { falhas++; }
                            }
                            status = t.Commit();
                        }
                        catch (Exception exGrav)
                        {
                            excGravacao = exGrav;
                            // Rolls back only a transaction that started and has not ended, then
                            // reads the final status for the log.
                            try { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
                            try { status = t.GetStatus(); } catch { }
                        }
                    }
                }
                // A commit that did not succeed means every write of this pass is lost; the log
                // reports them as pending for the next pass.
                if (comCampo.Count > 0 && status != TransactionStatus.Committed)
                {
                    _LogNumera($"  [NUMERA] transacao NAO confirmada (status {status}" +
                        (excGravacao != null ? ", excecao " + excGravacao.GetType().Name + ": " + excGravacao.Message : "") +
                        $") - nada gravado nesta passada; {comCampo.Count} escrita(s) ficam para a proxima");
                }
                else
                {
                    _LogNumera($"  [NUMERA] documento: {snapshot.Count} conexao(oes) em {res.Chaves} peca(s) | fonte '{nomeCampoEfetivo}' | gravadas {gravadasAlvo} no parametro da peca + {gravadasEspelho} no espelho | falhas no Set {falhas} | pecas com numero novo {res.ChavesNovas} | colisoes {res.Colisoes} | trocas {res.ConexoesTrocadas} conexao(oes) em {res.PecasTrocadas} peca(s) | semente do espelho {res.Semeadas}");
                    _LogNumera($"  [NUMERA] puladas: precisavam mudar e nao sao gravaveis {res.PuladasNaoGravaveis.Count}" +
                        $"{_Ids(res.PuladasNaoGravaveis)} | dono outro usuario {bloqueadosServidor.Count}{_Ids(bloqueadosServidor)} | desatualizadas no central {bloqueadosLocal.Count}{_Ids(bloqueadosLocal)} | no universo: read-only {somenteLeitura}, sem parametro {semParam}" +
                        (gravacaoCaindoFora ? $" | espelho ja certo {jaCertoNoEspelho}, sem espelho {semParamEspelho}" : ""));
                    // Warns that the highest number per prefix comes only from the local file in a
                    // workshared document.
                    if (workshared)
                        _LogNumera("  [NUMERA] documento workshared: o maior numero por prefixo so enxerga este arquivo LOCAL - conexao numerada por outro usuario depois do ultimo sincronizar nao entra, e o mesmo numero novo pode sair para duas pecas (a passada seguinte desfaz: fica com o numero a peca da instancia mais antiga e a outra muda). Rode 'Recarregar mais recente' antes do lote.");
                    if (gravacaoCaindoFora || !comParametro)
                        _LogNumera("  [NUMERA] espelho em Comentarios: " + (alvoProvado
                            ? "o 00 - Alvo PROVOU que a tag de conexao le esse campo - grava por cima"
                            : "nenhuma tag de conexao provou que le esse campo - so preenche vazio ou troca codigo nosso (textos do usuario preservados nesta passada: " + textosPreservados + ")"));
                    foreach (var t in res.TransicoesConexoes)
                    {
                        res.TransicoesPecas.TryGetValue(t.Key, out var tp);
                        _LogNumera($"  [NUMERA] transicao de prefixo {t.Key}: {t.Value} conexao(oes) em {tp} peca(s) (regra reordenada/alterada ou peca com instancia numa regra mais acima)");
                    }
                    int exibidos = 0;
                    foreach (var linha in res.Trocas)
                    {
                        // Caps the conflict lines: with a cap of 20 and 25 lines, the first 20 are
                        // printed, and on the 21st iteration the counter equals 20, so the log
                        // shows "+5" and stops.
                        if (exibidos++ >= MAX_LINHAS_TROCA_NO_LOG)
                        {
                            _LogNumera($"  [NUMERA-CONFLITO] (+{res.Trocas.Count - MAX_LINHAS_TROCA_NO_LOG} linha(s) de troca omitida(s) do log)");
                            break;
                        }
                        _LogNumera("  [NUMERA-CONFLITO] " + linha);
                    }
                    foreach (var sp in sobrescritosPorTexto)
                        _LogNumera($"  [NUMERA-SOBRESCRITO] \"{sp.Key}\": {sp.Value} texto(s) que nao eram codigo substituido(s) pelo numero (regra ativa = renomeia por cima)");
                    foreach (var kv in preservados)
                        _LogNumera($"  [NUMERA-PRESERVADO] \"{kv.Key}\": {kv.Value} texto(s) do usuario preservado(s) - sem prova de que a tag de conexao le esse campo (00 - Alvo); a tag dessas pecas mostra o texto");
                }

                // The timing line is written even after a failed commit; it notes when the call
                // came without a view.
                _LogNumera($"  [NUMERA-TEMPO] {cronometro.ElapsedMilliseconds} ms (leitura {msVarredura} ms) / {snapshot.Count} instancias / {res.Chaves} chaves" + (daVista == null ? " / chamada sem vista (retorno antecipado)" : ""));
            }
            catch (Exception ex)
            {
                // Any unexpected exception ends numbering with a log line and is not rethrown, so
                // the command continues.
                _LogNumera("  [NUMERA] falhou (ignorado): " + ex.GetType().Name + ": " + ex.Message + " | " + cronometro.ElapsedMilliseconds + " ms");
            }
        }

        /// <summary>
        /// Limpa a memoria das falhas da seta registradas por documento.
        /// </summary>
        public static void LimparMemoriaDaSeta()
        {
            // Clears under the same lock used by _MarcarFalhaDaSeta.
            lock (_setaLock) _setaFalhouNoLote.Clear();
        }

        /// <summary>
        /// Chave do documento: caminho do arquivo ou, sem arquivo salvo, o titulo.
        /// </summary>
        private string _ChaveDocSeta()
        {
            string pasta = null;
            try { pasta = _doc.PathName; } catch { }
            // A saved document is keyed by its path; an unsaved one falls back to its title with a
            // prefix, so that key cannot match a path.
            if (!string.IsNullOrEmpty(pasta)) return pasta;
            string titulo = null;
            try { titulo = _doc.Title; } catch { }
            return "(sem arquivo) " + (titulo ?? "?");
        }

        private void _MarcarFalhaDaSeta(string motivo)
        {
            try
            {
                // Stores the time of day in the invariant culture followed by the reason; a later
                // failure for the same document replaces the earlier entry.
                string agora = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                lock (_setaLock) _setaFalhouNoLote[_ChaveDocSeta()] = agora + " " + motivo;
            }
            catch { }
        }

        private static void _LogSeta(string s)
        {
            // Logging errors are swallowed so that the arrowhead step never throws because of the
            // log.
            try { BatchLog.Log("  [SETA] " + s); } catch { }
        }

        private void GarantirPontaDeSetaDaTag()
        {
            // Any exception from the real work is logged and swallowed, so the tags are still
            // placed.
            try { _GarantirPontaDeSetaDaTag(); }
            catch (Exception ex) { _LogSeta("falhou (ignorado - as tags sao lancadas assim mesmo): " + ex.GetType().Name + ": " + ex.Message); }
        }
    }
}
