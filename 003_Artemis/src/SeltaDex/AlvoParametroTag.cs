/*
 * Works out, per document and tag family, which text parameter of the host element an annotation
 * tag's label reads, then fills that parameter with the expected value. Conferir groups the
 * tag/host pairs by tag family and takes a cached AlvoTag for each group. It checks that the
 * cached target still holds against what the tags show, the family's VersionGuid and a 60-second
 * expiry on negative results. Unresolved groups go through discovery: a one-shot marker probe in a
 * SubTransaction, or a one-by-one probe when none opens, retried on up to two more hosts. Writes
 * then go through PoliticaEscrita.Aplicar. The static cache and Regenerate counter are shared
 * across calls, and Conferir needs the document inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Artemis.Shared;
using Autodesk.Revit.DB;

namespace SeltaDex;

/// <summary>
/// Conferencia do que aparece na tag. Toda familia de tag (anotacao
/// independente) le um parametro de texto do hospedeiro; aqui se descobre
/// qual e e se preenche esse campo com o valor esperado.
///
/// A conferencia roda dentro de uma transacao aberta. Por familia de tag:
/// se o TagText nao contem o esperado, descobre o campo na amostra do
/// grupo em uma tacada so: grava um marcador em TODOS os campos de texto
/// gravaveis do hospedeiro num SubTransaction, faz UM Regenerate, le o
/// TagText e desfaz (causa-efeito: o campo cujo marcador apareceu e o que
/// a tag le). Se o SubTransaction nao abre, sonda de 1 em 1.
/// O valor gravado na prova e o PROPRIO esperado.
/// </summary>
public static class AlvoParametroTag
{
    /// <summary>chave (documento|familia-da-tag) -> alvo aprendido</summary>
    private static readonly Dictionary<string, AlvoTag> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Regenerate feitos na conferencia atual.</summary>
    private static int _regenConferencia;

    /// <summary>Campos tipicos que a tag le: a sonda de 1 em 1 tenta estes primeiro.</summary>
    private static readonly BuiltInParameter[] _provaveis =
    {
        BuiltInParameter.ALL_MODEL_MARK,               // "Marca"
        BuiltInParameter.DOOR_NUMBER,                   // "Marca da Porta"
        BuiltInParameter.ALL_MODEL_TYPE_COMMENTS,       // "Comentarios do Tipo"
        BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS,   // "Comentarios"
        BuiltInParameter.ALL_MODEL_MODEL,               // "Numero do modelo"
        BuiltInParameter.ALL_MODEL_MANUFACTURER,
    };

    /// <summary>candidatos que uma unica sondagem pode testar (cada um leva um Regenerate)</summary>
    private const int MAX_CANDIDATOS_SONDA = 6;

    /// <summary>teto de tempo da sonda de 1 em 1</summary>
    private const int MAX_MS_SONDA = 8000;

    /// <summary>
    /// These codes use the same numbers as the Caso values documented on Descoberta (0 nothing, 1
    /// field, 2 plugin field, 3 failed or deferred, 4 ambiguous); the code in this file compares
    /// Caso against the literals.
    /// </summary>
    internal const int DESC_NADA = 0;
    internal const int DESC_CAMPO = 1;
    internal const int DESC_DO_PLUGIN = 2;
    internal const int DESC_ADIADA = 3;

    /// <summary>segundos apos os quais um aprendizado negativo e refeito fora do lote</summary>
    internal const double TTL_NEGATIVO_S = 60d;

    internal const int DESC_AMBIGUO = 4;

    /// <summary>
    /// Shared-parameter GUID that _EhCampoDoPlugin treats as one of the plugin's own fields,
    /// whatever that parameter is named.
    /// </summary>
    private static readonly System.Guid GUID_COLUNA_LEGADA =
        System.Guid.Parse("a36c34d7-b406-4bff-bbb3-b61dc1bb679c");

    /// <summary>
    /// Chave do aprendizado: documento + FAMILIA da tag. O PathName entra
    /// porque o hash do documento sozinho pode repetir entre documentos
    /// diferentes; doc em memoria sem caminho cai no hash.
    /// </summary>
    private static string _Chave(Document doc, long famId)
    {
        // Reading PathName can throw, so any failure falls back to the hash branch instead of
        // aborting the lookup.
        string nome;
        try { nome = doc?.PathName; } catch { nome = null; }
        // Example: a saved document at "Projeto.rvt" with tag family id 123 gives
        // "Projeto.rvt|123"; an unsaved one gives "doc#<hash>|123". The cache compares these keys
        // case-insensitively.
        if (string.IsNullOrEmpty(nome))
            try { nome = "doc#" + (doc == null ? 0 : doc.GetHashCode()); } catch { nome = "doc#0"; }
        // famId may be -1 when the tag's family could not be read, so all such tags in one
        // document share the key "...|-1".
        return nome + "|" + famId;
    }

    /// <summary>Limpeza dos aprendizados.</summary>
    public static void LimparCache() => _cache.Clear();

    /// <summary>Regenerate feitos na ultima conferencia.</summary>
    public static int RegeneratesDaUltimaConferencia => _regenConferencia;

    /// <summary>
    /// Every Regenerate in this class goes through here so the per-run counter can be reported and
    /// per-probe deltas can be taken (see the regenAntes and regenProva snapshots).
    /// </summary>
    private static void _Regen(Document doc)
    {
        // The counter is bumped before the call, so a Regenerate that throws is still counted.
        _regenConferencia++;
        doc.Regenerate();
    }

    /// <summary>Alguma das familias de tag ja tem provado que le este parametro nativo.</summary>
    public static bool NativoProvado(Document doc, IEnumerable<long> famIds, string nomeParametro)
    {
        // Missing input is treated as "not proven" rather than an error.
        if (doc == null || famIds == null || string.IsNullOrEmpty(nomeParametro)) return false;
        // True as soon as any one family has a matching entry; an empty family list gives false.
        foreach (long famId in famIds)
        {
            // The entry must be resolved and proven, and must name the same native parameter
            // (case-insensitive). Entries found only by identification or by the plugin marker
            // have Provado false and never match here.
            if (_cache.TryGetValue(_Chave(doc, famId), out var a) && a.Resolvido && a.Provado
                && string.Equals(a.NomeNativo, nomeParametro, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Confere as tags do lote: por familia de tag aprende (ou reaproveita)
    /// o campo que ela le e preenche esse campo nos hospedeiros. Devolve o
    /// numero de elementos preenchidos.
    /// </summary>
    public static int Conferir(Document doc, IEnumerable<ParTagHospedeiro> pares, string etapa,
        Action<string> log = null, OpcoesConferencia opcoes = null)
    {
        // Null document or pair list does nothing and reports zero filled elements.
        if (doc == null || pares == null) return 0;
        // When EtapasEmVoo reports a call from outside the Revit thread, the run logs and returns
        // before reading or writing the model.
        if (EtapasEmVoo.ForaDoRevit)
        {
            log?.Invoke("conferencia ignorada: chamada fora da linha do Revit (vaga do continuo) - nada feito.");
            return 0;
        }
        // IsModifiable is false when no transaction is open; SubTransaction and Parameter.Set both
        // need one, so the run stops here rather than failing mid-probe.
        bool modificavel = false;
        try { modificavel = doc.IsModifiable; } catch { }
        if (!modificavel)
        {
            log?.Invoke("conferencia ignorada: documento sem transacao aberta (fora da linha do Revit?) - nada feito.");
            return 0;
        }
        // A null options object means default options.
        var op = opcoes ?? new OpcoesConferencia();
        // Counts, per field name, how many user values were overwritten; filled only in
        // SobrescreverTexto mode and logged at the end.
        var substituidos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Reset per run, so RegeneratesDaUltimaConferencia reflects only this call.
        _regenConferencia = 0;
        var sw = Stopwatch.StartNew();
        // Pairs with no tag, no host or a blank expected value are dropped before grouping and are
        // not counted in the final summary.
        var validos = pares.Where(p => p != null && p.Tag != null && p.Hospedeiro != null
            && !string.IsNullOrWhiteSpace(p.ValorEsperado)).ToList();
        // With nothing valid to check, the run returns before any grouping, probe or log.
        if (validos.Count == 0) return 0;

        // Prefixes taken from this call's expected values, used to recognise text the plugin
        // itself wrote.
        var prefixosChamada = NumeracaoPorPeca.PrefixosDosValores(validos.Select(v => v.ValorEsperado));
        // Extra prefixes from the options are trimmed and added only if not already present
        // case-insensitively; blank entries are skipped.
        if (op.PrefixosDoPlugin != null)
        {
            foreach (string pp in op.PrefixosDoPlugin)
            {
                if (string.IsNullOrWhiteSpace(pp)) continue;
                if (prefixosChamada.Any(q => string.Equals(q, pp.Trim(), StringComparison.OrdinalIgnoreCase))) continue;
                prefixosChamada.Add(pp.Trim());
            }
        }
        // Decides whether an existing value may be overwritten by the write policy: in
        // SobrescreverTexto mode every value may; otherwise the caller's predicate or the prefix
        // test decides.
        Func<string, bool> ehValorDaPolitica;
        if (op.SobrescreverTexto)
            ehValorDaPolitica = s => true;
        else
            ehValorDaPolitica = op.EhValorDoPlugin ?? (s => NumeracaoPorPeca.EhValorDoPlugin(s, prefixosChamada, null));
        // Kept separate from ehValorDaPolitica because discovery must tell plugin-written text
        // from user text even when overwrite mode accepts everything.
        Func<string, bool> ehDoPlugin = op.EhValorDoPlugin
            ?? (s => NumeracaoPorPeca.EhValorDoPlugin(s, prefixosChamada, null));

        // One learning per tag family: every pair is bucketed by the family id of its tag type.
        var porFamilia = new Dictionary<long, List<ParTagHospedeiro>>();
        foreach (var par in validos)
        {
            // Tags whose family cannot be read all land in the -1 bucket together.
            long famId = _FamiliaIdDaTag(doc, par.Tag);
            if (!porFamilia.TryGetValue(famId, out var lista))
            {
                lista = new List<ParTagHospedeiro>();
                porFamilia[famId] = lista;
            }
            lista.Add(par);
        }

        // Counts every successful write, including the proof writes on samples that are committed.
        int preenchidos = 0;
        foreach (var kv in porFamilia)
        {
            long famId = kv.Key;
            var doGrupo = kv.Value;
            // The "|cpl" suffix keeps learnings made with ComentariosEhDoPlugin apart, because
            // that option changes which fields count as the plugin's own. The public lookups build
            // the key without the suffix.
            string chave = _Chave(doc, famId) + (op.ComentariosEhDoPlugin ? "|cpl" : "");
            // A fresh AlvoTag starts unresolved and is stored immediately, so state set below
            // persists even when the group is skipped with continue.
            if (!_cache.TryGetValue(chave, out var alvo))
            {
                alvo = new AlvoTag();
                _cache[chave] = alvo;
            }

            // familia editada e salva/sincronizada: VersionGuid novo, aprendizado refeito
            var versao = System.Guid.Empty;
            // Any failure leaves the version as Guid.Empty, which disables the change check below.
            try
            {
                versao = (doc.GetElement(doGrupo[0].Tag.GetTypeId()) as FamilySymbol)?.Family?.VersionGuid
                    ?? System.Guid.Empty;
            }
            catch { }
            // Only a resolved target with both versions known and different is discarded. An
            // unknown version on either side keeps the old learning.
            if (alvo.Resolvido && alvo.VersaoFamilia != System.Guid.Empty && versao != System.Guid.Empty
                && versao != alvo.VersaoFamilia)
            {
                log?.Invoke("tag \"" + _NomeFamilia(doc, doGrupo[0].Tag)
                    + "\": a familia mudou desde o aprendizado (editada e o projeto salvo ou sincronizado: o VersionGuid so muda ai) - refazendo do zero.");
                // Replacing the object, rather than clearing fields, also drops the per-run lists
                // of tried hosts and no-decision hosts.
                alvo = new AlvoTag();
                _cache[chave] = alvo;
            }

            // aprendizado negativo vencido fora do lote: refaz
            if (!PoliticaEscrita.EmLote)
            {
                // Negative means: resolved with no target, given up, or proven as showing only
                // other plugin data; or unresolved but with hosts that gave no decision.
                bool negativo = (alvo.Resolvido && (alvo.SemAlvo || alvo.DesistiuSemDecisao
                        || alvo.ProvadoPorMarcador && alvo.SoOutroDado))
                    || (!alvo.Resolvido && alvo.HospedeirosSemDecisao.Count > 0);
                // NegativoEm left at default means no time was recorded, so no expiry. Example: a
                // negative result stamped 90 s ago is redone (90 > 60); one stamped 30 s ago is
                // kept.
                if (negativo && alvo.NegativoEm != default(DateTime)
                    && (DateTime.UtcNow - alvo.NegativoEm).TotalSeconds > TTL_NEGATIVO_S)
                {
                    log?.Invoke("tag \"" + _NomeFamilia(doc, doGrupo[0].Tag) + "\": aprendizado negativo com mais de "
                        + TTL_NEGATIVO_S + " s, fora do lote - refazendo a descoberta (a familia pode ter sido editada e recarregada).");
                    alvo = new AlvoTag();
                    _cache[chave] = alvo;
                }
            }
            // The version is stored only while unresolved, so the comparison above always measures
            // against the version seen when the learning was made.
            if (!alvo.Resolvido) alvo.VersaoFamilia = versao;

            // Targets flagged UsaShared are only re-validated here: the marker-proven kind or the
            // plain kind. If still valid the group is skipped; if not, it is reset so the
            // discovery below runs.
            if (alvo.Resolvido && alvo.UsaShared)
            {
                if (alvo.ProvadoPorMarcador)
                {
                    // In batch mode, or when the tag showed only other plugin data, a
                    // marker-proven target is trusted without checking.
                    if (PoliticaEscrita.EmLote || alvo.SoOutroDado) continue;
                    // Counts tags missing the expected value (substring test) whose plugin field,
                    // when one is known, already holds exactly that value; such tags should show
                    // it but do not.
                    int semEsperado = 0;
                    foreach (var pg in doGrupo)
                    {
                        if (_TagContem(pg.Tag, pg.ValorEsperado)) continue;
                        // With no plugin field recorded, any tag lacking the expected text counts.
                        if (!string.IsNullOrEmpty(alvo.CampoDoPlugin))
                        {
                            string valor = null;
                            try { valor = _AcharParametro(pg.Hospedeiro, alvo.CampoDoPlugin, alvo.GuidCampoDoPlugin)?.AsString(); }
                            catch { }
                            // An unreadable field, or one holding a different value, is not
                            // counted: the tag may simply not have been numbered yet.
                            if (valor == null) continue;
                            if (!string.Equals(valor.Trim(), (pg.ValorEsperado ?? "").Trim(), StringComparison.Ordinal)) continue;
                        }
                        semEsperado++;
                    }
                    // Nothing contradicts the learning, so the group is left as it is.
                    if (semEsperado == 0) continue;
                    log?.Invoke("tag \"" + _NomeFamilia(doc, doGrupo[0].Tag) + "\": " + semEsperado + " de " + doGrupo.Count
                        + " tag(s) nem contem o esperado numa familia que lia o campo do plugin - refazendo a descoberta (familia editada ou recarregada?).");
                    // Clearing Resolvido sends this group into the discovery block below in the
                    // same run.
                    alvo.ProvadoPorMarcador = false;
                    alvo.SoOutroDado = false;
                    alvo.Resolvido = false;
                    alvo.NomeNativo = null;
                    alvo.GuidShared = null;
                    alvo.Provado = false;
                }
                else
                {
                    // After two rounds without a decision this family is not probed again until
                    // the negative result expires.
                    if (alvo.DesistiuSemDecisao) continue;
                    // Uses the exact test (_TagMostra), stricter than the substring test used for
                    // marker-proven targets.
                    int semMostrar = doGrupo.Count(pg => !_TagMostra(pg.Tag, pg.ValorEsperado));
                    if (alvo.SemAlvo)
                    {
                        // A host is worth retrying only if its tag does not show the value, its
                        // host family has not already produced nothing, and it has a field to
                        // probe.
                        int naoTentados = doGrupo.Count(pg => !_TagMostra(pg.Tag, pg.ValorEsperado)
                            && !alvo.HospedeirosTentados.Contains(_ChaveDoHospedeiro(pg.Hospedeiro))
                            && _TemCampoParaDescobrir(pg, op));
                        if (naoTentados == 0)
                        {
                            // Every tag shows the value, so there is nothing to report.
                            if (semMostrar <= 0) continue;
                            log?.Invoke("tag \"" + _NomeFamilia(doc, doGrupo[0].Tag) + "\": " + semMostrar + " de " + doGrupo.Count
                                + " tag(s) sem o esperado - a descoberta ja falhou nesta sessao para estes hospedeiros (SemAlvo), nada gravado.");
                            // The label-without-field callback fires only when the earlier
                            // discovery flagged it; callback exceptions are swallowed.
                            if (!alvo.RotuloSemCampo) continue;
                            try { op.AoRotuloSemCampo?.Invoke(_NomeFamilia(doc, doGrupo[0].Tag)); } catch { }
                            continue;
                        }
                        log?.Invoke("tag \"" + _NomeFamilia(doc, doGrupo[0].Tag) + "\": " + naoTentados
                            + " tag(s) sem o esperado em hospedeiro de familia AINDA NAO tentada - reabrindo a descoberta.");
                        // A host from a family not yet tried reopens discovery; RotuloSemCampo is
                        // cleared so the warning is re-decided by the new probe.
                        alvo.Resolvido = false;
                        alvo.SemAlvo = false;
                        alvo.RotuloSemCampo = false;
                        alvo.NomeNativo = null;
                        alvo.GuidShared = null;
                        alvo.Provado = false;
                    }
                    else
                    {
                        // A previous "normal path OK" result stays valid only while every tag in
                        // the group shows its value exactly.
                        if (semMostrar == 0) continue;
                        log?.Invoke("tag \"" + _NomeFamilia(doc, doGrupo[0].Tag) + "\": o \"caminho normal OK\" de antes NAO vale aqui - "
                            + semMostrar + " de " + doGrupo.Count + " tag(s) sem o esperado; refazendo a descoberta.");
                        // Any tag that does not show it drops the learning so discovery runs again
                        // below.
                        alvo.Resolvido = false;
                        alvo.NomeNativo = null;
                        alvo.GuidShared = null;
                        alvo.Provado = false;
                    }
                }
            }
            else if (!op.SobrescreverTexto && alvo.Resolvido && !string.IsNullOrEmpty(alvo.NomeNativo))
            {
                // A learned native field without overwrite mode: checked against the tags, and
                // outside batch mode proven once on one sample.
                bool foraDoLote = !PoliticaEscrita.EmLote;
                ParTagHospedeiro aProvar = null;
                foreach (var pg in doGrupo)
                {
                    // Tags already containing the value are neither evidence against the field nor
                    // candidates for proof.
                    if (_TagContem(pg.Tag, pg.ValorEsperado)) continue;
                    Parameter campo = null;
                    string valor = null;
                    try
                    {
                        campo = _AcharParametro(pg.Hospedeiro, alvo.NomeNativo, alvo.GuidShared);
                        valor = campo?.AsString();
                    }
                    catch { }
                    // The learned field already holds the expected value yet the tag does not show
                    // it, which contradicts the learning; it is reset and no proof is tried.
                    if (valor != null && string.Equals(valor.Trim(), (pg.ValorEsperado ?? "").Trim(), StringComparison.Ordinal))
                    {
                        log?.Invoke("tag \"" + _NomeFamilia(doc, pg.Tag) + "\": o campo aprendido \"" + alvo.NomeNativo + "\" ja tem \""
                            + pg.ValorEsperado + "\" e a tag NAO o mostra (TagText \"" + _TextoDaTag(pg.Tag) + "\") - refazendo a descoberta.");
                        alvo.Resolvido = false;
                        alvo.NomeNativo = null;
                        alvo.GuidShared = null;
                        alvo.Provado = false;
                        aProvar = null;
                        break;
                    }
                    // The proof sample is the first host outside a group whose learned field is
                    // writable and either blank or holding a value the policy may overwrite, so
                    // the proof never replaces text the policy would keep.
                    if (foraDoLote && aProvar == null && !_EmGrupo(pg.Hospedeiro) && _CampoGravavel(campo)
                        && (string.IsNullOrWhiteSpace(valor) || ehValorDaPolitica(valor)))
                        aProvar = pg;
                }
                // Resolvido is re-checked because the loop above may have reset the target.
                if (alvo.Resolvido && aProvar != null)
                {
                    // A successful proof leaves the expected value committed on that host, so it
                    // counts as filled.
                    var campo = _AcharParametro(aProvar.Hospedeiro, alvo.NomeNativo, alvo.GuidShared);
                    if (_ProvarNaAmostra(doc, aProvar, campo, out _))
                    {
                        preenchidos++;
                    }
                    else
                    {
                        // A failed proof is rolled back inside _ProvarNaAmostra; the target is
                        // reset and discovery runs below.
                        log?.Invoke("tag \"" + _NomeFamilia(doc, aProvar.Tag) + "\": o campo aprendido \"" + alvo.NomeNativo
                            + "\" NAO faz esta tag mostrar o esperado (prova na amostra) - refazendo a descoberta.");
                        alvo.Resolvido = false;
                        alvo.NomeNativo = null;
                        alvo.GuidShared = null;
                        alvo.Provado = false;
                    }
                }
            }

            // Default sample; the branches below may replace it with a better-suited member of the
            // group.
            var amostra = doGrupo[0];
            if (op.SobrescreverTexto)
            {
                // Snapshot of whether a learned field exists; the eligibility test changes with
                // it.
                bool cacheNativo = alvo.Resolvido;
                var semEsperado = new List<int>();
                // EscolherAmostra gets the group size, an "already shows the value" test and an
                // eligibility test, collects into semEsperado and returns a sample index. With a
                // learned field, eligible means a host outside a group with that field writable.
                // Otherwise it means a host with something to probe that is not in a tried family
                // or the no-decision set.
                int idx = NumeracaoPorPeca.EscolherAmostra(doGrupo.Count,
                    ix => _TagMostra(doGrupo[ix].Tag, doGrupo[ix].ValorEsperado),
                    ix => cacheNativo
                        ? !_EmGrupo(doGrupo[ix].Hospedeiro)
                            && _CampoGravavel(_AcharParametro(doGrupo[ix].Hospedeiro, alvo.NomeNativo, alvo.GuidShared))
                        : _TemCampoParaDescobrir(doGrupo[ix], op)
                            && !alvo.HospedeirosTentados.Contains(_ChaveDoHospedeiro(doGrupo[ix].Hospedeiro))
                            && !alvo.HospedeirosSemDecisao.Contains(_IdDoHospedeiro(doGrupo[ix].Hospedeiro)),
                    semEsperado);
                // The step code decides what happens next: 0 nothing to prove, 1 prove the learned
                // field on the sample, 2 keep the learning without writing, 4 defer discovery. Any
                // other value takes the sample at idx and goes on to discovery and writing below.
                int passo = NumeracaoPorPeca.PassoDaProvaDoAlvo(cacheNativo, semEsperado.Count, idx);
                if (passo == 0)
                {
                    // A target that is already resolved is left untouched; an unresolved one is
                    // marked OK with no native field, so nothing gets written for it.
                    if (alvo.Resolvido) continue;
                    alvo.Resolvido = true;
                    log?.Invoke("tag \"" + _NomeFamilia(doc, amostra.Tag) + "\": parametro do caminho normal OK.");
                    continue;
                }
                if (passo == 2)
                {
                    log?.Invoke("tag \"" + _NomeFamilia(doc, doGrupo[0].Tag) + "\": " + semEsperado.Count
                        + " tag(s) sem o esperado e NENHUMA com o campo \"" + alvo.NomeNativo
                        + "\" gravavel (membro de grupo ou sem o campo) - alvo aprendido mantido, nada gravado.");
                    continue;
                }
                // Deferred without marking the family, so the next run tries again.
                if (passo == 4)
                {
                    log?.Invoke("tag \"" + _NomeFamilia(doc, doGrupo[0].Tag) + "\": " + semEsperado.Count
                        + " tag(s) sem o esperado e NENHUMA com campo de texto gravavel no hospedeiro (ou ja sem decisao nesta execucao) - descoberta adiada (familia nao marcada, nada gravado).");
                    continue;
                }
                // Only reached for steps 1 and other values, where idx names the chosen sample.
                amostra = doGrupo[idx];
                if (passo == 1)
                {
                    var campo = _AcharParametro(amostra.Hospedeiro, alvo.NomeNativo, alvo.GuidShared);
                    // antes receives the field's previous value so an overwritten user text can be
                    // counted.
                    if (_ProvarNaAmostra(doc, amostra, campo, out string antes))
                    {
                        alvo.Provado = true;
                        preenchidos++;
                        _ContarSubstituido(substituidos, alvo.NomeNativo, antes, amostra.ValorEsperado, op.PrefixosDoPlugin);
                    }
                    else
                    {
                        log?.Invoke("tag \"" + _NomeFamilia(doc, amostra.Tag) + "\": o parametro aprendido antes (\"" + alvo.NomeNativo
                            + "\") NAO faz esta tag mostrar o esperado - refazendo a descoberta.");
                        // Clearing the target makes the discovery block below run on this same
                        // sample.
                        alvo.Resolvido = false;
                        alvo.NomeNativo = null;
                        alvo.GuidShared = null;
                        alvo.Provado = false;
                    }
                }
            }
            else if (!alvo.Resolvido)
            {
                // Without overwrite mode an unresolved group chooses its sample only among hosts
                // that can still be probed.
                var semEsperado = new List<int>();
                int idx = NumeracaoPorPeca.EscolherAmostra(doGrupo.Count,
                    ix => _TagMostra(doGrupo[ix].Tag, doGrupo[ix].ValorEsperado),
                    ix => _TemCampoParaDescobrir(doGrupo[ix], op)
                        && !alvo.HospedeirosTentados.Contains(_ChaveDoHospedeiro(doGrupo[ix].Hospedeiro))
                        && !alvo.HospedeirosSemDecisao.Contains(_IdDoHospedeiro(doGrupo[ix].Hospedeiro)),
                    semEsperado);
                // Every tag already shows its value, so the family is marked OK with no native
                // field and the earlier no-decision history is cleared.
                if (semEsperado.Count == 0)
                {
                    alvo.Resolvido = true;
                    _ZerarSemDecisao(alvo);
                    _RotuloResolvido(op, alvo, _NomeFamilia(doc, doGrupo[0].Tag));
                    log?.Invoke("tag \"" + _NomeFamilia(doc, doGrupo[0].Tag) + "\": parametro do caminho normal OK ("
                        + doGrupo.Count + " de " + doGrupo.Count + " tag(s) mostram o esperado).");
                    continue;
                }
                // Tags are missing the value but no host is eligible; the family stays unresolved
                // so a later run can retry.
                if (idx < 0)
                {
                    log?.Invoke("tag \"" + _NomeFamilia(doc, doGrupo[0].Tag) + "\": " + semEsperado.Count
                        + " tag(s) sem o esperado e NENHUMA com campo de texto gravavel no hospedeiro (grupo, vinculo ou somente leitura, ou ja sem decisao nesta execucao) - descoberta adiada (familia nao marcada, nada gravado).");
                    continue;
                }
                amostra = doGrupo[idx];
            }

            if (!alvo.Resolvido)
            {
                // A sample that already shows the value needs no field; the family is marked OK
                // without one.
                if (_TagMostra(amostra.Tag, amostra.ValorEsperado))
                {
                    alvo.Resolvido = true;
                    log?.Invoke("tag \"" + _NomeFamilia(doc, amostra.Tag) + "\": parametro do caminho normal OK.");
                    continue;
                }
                Parameter achado = null;
                // These record how the field was found and whether it was proven, and feed the
                // Provado flag and the log below.
                string comoAchou = "sonda";
                bool comProva = true;
                // First attempt: a filled, writable field whose current text matches what the tag
                // shows.
                if (op.CandidatoPorTexto)
                {
                    var porTexto = _CandidatoPorTexto(amostra);
                    if (porTexto != null)
                    {
                        string nomeCampo = "?";
                        try { nomeCampo = porTexto.Definition?.Name ?? "?"; } catch { }
                        // Without overwrite mode the match is adopted unproven, because writing
                        // into a filled field is left to the policy.
                        if (!op.SobrescreverTexto)
                        {
                            achado = porTexto;
                            comoAchou = "texto que a tag mostra";
                            comProva = false;
                        }
                        else if (_ProvarNaAmostra(doc, amostra, porTexto, out string antes))
                        {
                            achado = porTexto;
                            comoAchou = "texto que a tag mostra, PROVADO na amostra";
                            preenchidos++;
                            _ContarSubstituido(substituidos, nomeCampo, antes, amostra.ValorEsperado, op.PrefixosDoPlugin);
                        }
                        else
                        {
                            log?.Invoke("tag \"" + _NomeFamilia(doc, amostra.Tag) + "\": o campo \"" + nomeCampo
                                + "\" tem o texto que a tag mostra, mas gravar o esperado nele NAO fez a tag mostra-lo - valor anterior restaurado; tentando a sonda.");
                        }
                    }
                }
                string detalhe = null;
                bool avisaRotulo = false;
                bool preenchido = false;
                if (achado == null)
                {
                    // Marker probe on the sample, retried on up to two more hosts when it finds
                    // nothing or is ambiguous.
                    var desc = _DescobrirComRetentativa(doc, doGrupo, amostra, op, alvo, ehDoPlugin, log);
                    preenchido = desc.Preenchido;
                    // Case 2: the tag reads one of the plugin's own fields, so there is no native
                    // field and nothing to write. The plugin field is remembered so later runs can
                    // check it.
                    if (desc.Caso == 2)
                    {
                        alvo.Resolvido = true;
                        alvo.NomeNativo = null;
                        alvo.GuidShared = null;
                        alvo.Provado = false;
                        alvo.SemAlvo = false;
                        alvo.ProvadoPorMarcador = true;
                        _ZerarSemDecisao(alvo);
                        _RotuloResolvido(op, alvo, _NomeFamilia(doc, amostra.Tag));
                        alvo.SoOutroDado = desc.SoOutroDado;
                        alvo.CampoDoPlugin = null;
                        alvo.GuidCampoDoPlugin = null;
                        try
                        {
                            // With SoOutroDado no plugin field is stored, so the later check
                            // counts every tag lacking the value.
                            if (desc.Campo != null && !desc.SoOutroDado)
                            {
                                alvo.CampoDoPlugin = desc.Campo.Definition?.Name;
                                if (desc.Campo.IsShared) alvo.GuidCampoDoPlugin = desc.Campo.GUID;
                            }
                        }
                        catch { }
                        // A result showing only other plugin data is treated as negative, so
                        // outside batch mode it is retried after TTL_NEGATIVO_S.
                        if (alvo.SoOutroDado) alvo.NegativoEm = DateTime.UtcNow;
                        log?.Invoke("tag \"" + _NomeFamilia(doc, amostra.Tag) + "\" le o campo do plugin \"" + desc.Detalhe
                            + "\" (provado pelo marcador) - caminho normal, nada a gravar.");
                        continue;
                    }
                    // Cases 3 and 4 defer. Example: the first round logs "deferred"; the second
                    // reaches RodadasSemDecisao = 2 and gives up until the negative result
                    // expires.
                    if (desc.Caso == 3 || desc.Caso == 4)
                    {
                        alvo.RodadasSemDecisao++;
                        alvo.NegativoEm = DateTime.UtcNow;
                        if (alvo.RodadasSemDecisao >= 2)
                        {
                            alvo.Resolvido = true;
                            alvo.NomeNativo = null;
                            alvo.GuidShared = null;
                            alvo.Provado = false;
                            alvo.DesistiuSemDecisao = true;
                            alvo.NegativoEm = DateTime.UtcNow;
                            log?.Invoke("tag \"" + _NomeFamilia(doc, amostra.Tag) + "\": " + alvo.RodadasSemDecisao
                                + " rodadas sem decisao (" + desc.Detalhe + ") - paro de sondar esta familia nesta execucao, nada gravado.");
                            continue;
                        }
                        log?.Invoke("tag \"" + _NomeFamilia(doc, amostra.Tag) + "\": descoberta adiada (" + desc.Detalhe
                            + ") - familia nao marcada, nada gravado.");
                        continue;
                    }
                    // Case 0 leaves Campo null (no target); case 1 carries the adopted field.
                    achado = desc.Campo;
                    detalhe = desc.Detalhe;
                    // The label warning only applies when nothing was found (case 0).
                    avisaRotulo = desc.Caso == 0 && desc.AvisaRotulo;
                    comoAchou = desc.Detalhe ?? "sonda";
                    comProva = true;
                }
                string nomeNativo = null;
                try { nomeNativo = achado?.Definition?.Name; } catch { }
                // Resolved either way: with a native name the group is written below; without one
                // it is recorded as SemAlvo.
                alvo.Resolvido = true;
                alvo.NomeNativo = nomeNativo;
                if (nomeNativo != null)
                {
                    _ZerarSemDecisao(alvo);
                    _RotuloResolvido(op, alvo, _NomeFamilia(doc, amostra.Tag));
                }
                alvo.GuidShared = null;
                // Proven only when found by a probe and either the field was empty at probe time
                // or overwrite mode is on. Example: a case 1 with Preenchido in normal mode gives
                // Provado false, so the cache lookups that need proof skip it.
                alvo.Provado = nomeNativo != null && comProva && (!preenchido || op.SobrescreverTexto);
                alvo.SemAlvo = nomeNativo == null;
                // The stamp lets the negative result expire after TTL_NEGATIVO_S outside batch
                // mode.
                if (alvo.SemAlvo) alvo.NegativoEm = DateTime.UtcNow;
                alvo.ProvadoPorMarcador = false;
                try
                {
                    // For shared parameters the GUID is stored so later lookups match by GUID
                    // before name.
                    if (achado != null && achado.IsShared) alvo.GuidShared = achado.GUID;
                }
                catch { }
                if (nomeNativo == null)
                {
                    log?.Invoke("tag \"" + _NomeFamilia(doc, amostra.Tag) + "\" (TagText \"" + _TextoDaTag(amostra.Tag)
                        + "\") nao mostra o esperado \"" + amostra.ValorEsperado
                        + "\" e nenhum campo de texto gravavel destes hospedeiros alimenta o rotulo dela ("
                        + (detalhe ?? "sonda sem resultado")
                        + "). O rotulo le um campo que eles nao tem, de TIPO, somente leitura ou calculado - nada gravado; hospedeiro de outra familia reabre a descoberta.");
                    // The flag survives in the cache so the SemAlvo branch above can repeat the
                    // callback on later runs.
                    alvo.RotuloSemCampo = avisaRotulo;
                    if (!avisaRotulo) continue;
                    try { op.AoRotuloSemCampo?.Invoke(_NomeFamilia(doc, amostra.Tag)); } catch { }
                    continue;
                }
                log?.Invoke("tag \"" + _NomeFamilia(doc, amostra.Tag) + "\" le o parametro \"" + nomeNativo + "\""
                    + (alvo.GuidShared.HasValue ? " (GUID " + alvo.GuidShared.Value + ")" : "")
                    + " — achado por: " + comoAchou + "; preenchendo esse campo nos elementos "
                    + (op.SobrescreverTexto
                        ? "(POR CIMA do que houver)."
                        : "(pela PoliticaEscrita: vazio grava; valor do plugin renumera; texto do usuario fica e avisa)."));
            }

            // Writes go to every host in the group, not only the sample; hosts without the field
            // are skipped.
            if (!string.IsNullOrEmpty(alvo.NomeNativo))
            {
                foreach (var pg in doGrupo)
                {
                    var campo = _AcharParametro(pg.Hospedeiro, alvo.NomeNativo, alvo.GuidShared);
                    if (campo == null) continue;
                    string antes = null;
                    // The previous value is read before writing so overwritten user text can be
                    // counted.
                    try { antes = campo.AsString(); } catch { }
                    // PoliticaEscrita.Aplicar decides whether to write, given the old value and
                    // the overwrite predicate; a false result means not written and not counted.
                    if (!PoliticaEscrita.Aplicar(campo, pg.ValorEsperado, ehValorDaPolitica, etapa)) continue;
                    preenchidos++;
                    if (op.SobrescreverTexto)
                        _ContarSubstituido(substituidos, alvo.NomeNativo, antes, pg.ValorEsperado, op.PrefixosDoPlugin);
                }
            }
        }

        // One line per field name with the number of user values replaced.
        foreach (var s in substituidos)
            log?.Invoke("\"" + s.Key + "\": " + s.Value + " valor(es) anterior(es) substituido(s) pelo numero (renomeia por cima).");
        sw.Stop();
        // The summary is logged only if something happened: at least one Regenerate or one filled
        // element.
        if ((_regenConferencia > 0 || preenchidos > 0) && log != null)
            log(string.Format("conferencia: {0} familia(s), {1} tag(s), {2} Regenerate, {3} ms, {4} elemento(s) preenchido(s).",
                porFamilia.Count, validos.Count, _regenConferencia, sw.ElapsedMilliseconds, preenchidos));
        return preenchidos;
    }

    /// <summary>
    /// Descoberta na amostra e, se nada ou ambiguo, em ate 2 outros
    /// hospedeiros do grupo ainda nao tentados.
    /// </summary>
    private static Descoberta _DescobrirComRetentativa(Document doc, List<ParTagHospedeiro> doGrupo,
        ParTagHospedeiro amostra, OpcoesConferencia op, AlvoTag alvo,
        Func<string, bool> ehDoPlugin, Action<string> log)
    {
        // familiasTentadas counts host families for the message; nadaEm collects families that
        // gave nothing in this call; tentados holds the pairs already probed.
        var familiasTentadas = new HashSet<long>();
        var nadaEm = new HashSet<long>();
        var tentados = new HashSet<ParTagHospedeiro> { amostra };
        var r = _Descobrir(doc, amostra, op, ehDoPlugin, log);
        familiasTentadas.Add(_ChaveDoHospedeiro(amostra.Hospedeiro));
        _AnotarTentativa(alvo, amostra, r, nadaEm);
        // novos caps the extra hosts at two beyond the sample.
        int novos = 0;
        var linhas = new List<string>();
        if (r.Detalhe != null) linhas.Add(r.Detalhe);
        foreach (var pg in doGrupo)
        {
            // so nada (0) ou ambiguo (4) tentam outro hospedeiro
            if (r.Caso != 0 && r.Caso != 4) break;
            // The break is checked at the top of each pass, so a success on the last extra host
            // simply ends the loop.
            if (novos >= 2) break;
            if (tentados.Contains(pg)) continue;
            if (alvo != null && alvo.HospedeirosSemDecisao.Contains(_IdDoHospedeiro(pg.Hospedeiro))) continue;
            long fampg = _ChaveDoHospedeiro(pg.Hospedeiro);
            // After a "nothing" result, hosts of families that already gave nothing are skipped;
            // an ambiguous result may retry a host of the same family.
            if (r.Caso == 0 && (nadaEm.Contains(fampg) || (alvo != null
                && alvo.HospedeirosTentados.Contains(fampg)))) continue;
            // Tags already showing the value, or hosts with nothing to probe, are not useful
            // samples.
            if (_TagMostra(pg.Tag, pg.ValorEsperado)) continue;
            if (!_TemCampoParaDescobrir(pg, op)) continue;
            familiasTentadas.Add(fampg);
            tentados.Add(pg);
            novos++;
            r = _Descobrir(doc, pg, op, ehDoPlugin, log);
            _AnotarTentativa(alvo, pg, r, nadaEm);
            if (r.Detalhe != null) linhas.Add(r.Detalhe);
        }
        // Only a final "nothing" gets the combined message listing every attempt; other results
        // keep the detail of the last probe.
        if (r.Caso == 0)
            r.Detalhe = familiasTentadas.Count + " familia(s) de hospedeiro tentada(s): "
                + string.Join(" | ", linhas);
        // familias de hospedeiro sem resultado nao sao tentadas de novo nesta execucao
        if (alvo != null) foreach (var id in nadaEm) alvo.HospedeirosTentados.Add(id);
        // Returns the last result. Example: the sample of family F1 gives 0, a second F1 host is
        // skipped, an F2 host gives 1, and the loop stops with case 1.
        return r;
    }

    /// <summary>Anota o hospedeiro de uma tentativa sem resultado.</summary>
    private static void _AnotarTentativa(AlvoTag alvo, ParTagHospedeiro pg, Descoberta r,
        HashSet<long> nadaEm)
    {
        // Case 0 marks the host's whole family (for this call); cases 3 and 4 mark only this
        // element as no-decision. Cases 1 and 2 record nothing.
        if (r == null || pg == null) return;
        if (r.Caso == 0) { nadaEm.Add(_ChaveDoHospedeiro(pg.Hospedeiro)); return; }
        if ((r.Caso == 4 || r.Caso == 3) && alvo != null)
            alvo.HospedeirosSemDecisao.Add(_IdDoHospedeiro(pg.Hospedeiro));
    }

    /// <summary>id do elemento hospedeiro; -1 se nao conseguir.</summary>
    private static long _IdDoHospedeiro(Element el)
    {
        // Any failure, or a null element, gives -1.
        try
        {
            var id = el?.Id;
            return id is null ? -1 : ElementIdCompat.ValorId(id);
        }
        catch { return -1; }
    }

    /// <summary>O rotulo da familia passou a ter campo: limpa o aviso e notifica.</summary>
    private static void _RotuloResolvido(OpcoesConferencia op, AlvoTag alvo, string familia)
    {
        // Clears the stored warning before notifying, so a later SemAlvo pass does not repeat it.
        if (alvo != null) alvo.RotuloSemCampo = false;
        // Exceptions from the caller's callback are swallowed so they cannot abort the run.
        try { op?.AoRotuloResolvido?.Invoke(familia); } catch { }
    }

    /// <summary>Zera o historico de rodadas sem decisao.</summary>
    private static void _ZerarSemDecisao(AlvoTag a)
    {
        // Called whenever a family gets a definite answer; it resets the two-round count, the
        // no-decision hosts and the give-up flag.
        if (a == null) return;
        a.RodadasSemDecisao = 0;
        a.HospedeirosSemDecisao.Clear();
        a.DesistiuSemDecisao = false;
    }

    /// <summary>o que a descoberta DESTE hospedeiro achou</summary>
    internal sealed class Descoberta
    {
        /// <summary>0 nenhum campo fez a tag mostrar; 1 campo adotado; 2 a tag le campo do plugin (provado pelo marcador); 3 a prova falhou ou sem campo; 4 ambiguo (2+ campos preenchidos com conteudo do usuario)</summary>
        public int Caso;
        /// <summary>
        /// The adopted field in case 1, the plugin field in case 2, null otherwise.
        /// </summary>
        public Parameter Campo;
        /// <summary>
        /// Text used in the log messages and, for case 2, stored as the plugin field description.
        /// </summary>
        public string Detalhe;
        /// <summary>caso 1 SO por identificacao: o campo ja continha algo na amostra</summary>
        public bool Preenchido;
        /// <summary>caso 2: a tag mostra campo(s) do plugin, porem com OUTRO dado — nada a gravar</summary>
        public bool SoOutroDado;
        /// <summary>caso 0: avisar que o rotulo nao tem campo gravavel neste hospedeiro</summary>
        public bool AvisaRotulo;
        /// <summary>
        /// Builds a result with the extra flags left false.
        /// </summary>
        public static Descoberta De(int caso, Parameter campo, string detalhe)
            => new Descoberta { Caso = caso, Campo = campo, Detalhe = detalhe };
    }

    /// <summary>id da familia da tag, em qualquer versao da API; -1 se nao conseguir.</summary>
    private static long _FamiliaIdDaTag(Document doc, IndependentTag tag)
    {
        // Tags whose type is not a FamilySymbol, or whose lookup throws, give -1.
        try
        {
            if (doc.GetElement(tag.GetTypeId()) is FamilySymbol fs && fs.Family != null)
                return ElementIdCompat.ValorId(fs.Family.Id);
        }
        catch { }
        return -1;
    }

    /// <summary>nome da familia da tag para mensagem (so legibilidade; o alvo aprendido vale por id).</summary>
    private static string _NomeFamilia(Document doc, IndependentTag tag)
    {
        try
        {
            // Used only in messages; a missing family name shows as "?".
            return doc.GetElement(tag.GetTypeId()) is FamilySymbol fs ? fs.Family?.Name ?? "?" : "?";
        }
        catch { return "?"; }
    }

    /// <summary>Mostra o VALOR INTEIRO (comparacao exata, nao um Contains ingenuo).</summary>
    private static bool _TagMostra(IndependentTag tag, string valor)
    {
        // Any exception counts as not shown, which sends the tag toward discovery rather than
        // being treated as correct.
        try { return NumeracaoPorPeca.TagMostraExato(tag.TagText ?? "", valor); }
        catch { return false; }
    }

    /// <summary>TagText da tag; vazio se nao der.</summary>
    private static string _TextoDaTag(IndependentTag tag)
    {
        // Used wherever tag text is compared or logged, so a failing TagText never throws out of a
        // probe.
        try { return tag?.TagText ?? ""; } catch { return ""; }
    }

    /// <summary>Campos de texto gravaveis do hospedeiro, sem repetir o mesmo campo; nenhum se o hospedeiro esta em grupo.</summary>
    private static List<Parameter> _CamposGravaveisDeTexto(Element el, OpcoesConferencia op, out bool[] doPlugin)
    {
        // doPlugin is kept parallel to the returned list: doPlugin[i] says whether campos[i] is a
        // plugin field.
        var campos = new List<Parameter>();
        var plugin = new List<bool>();
        doPlugin = Array.Empty<bool>();
        if (el == null) return campos;
        // Group members return nothing, so no probe ever writes into a grouped element.
        if (_EmGrupo(el)) return campos;
        var pelaLista = new HashSet<long>();
        try
        {
            // Only writable string parameters with a definition are kept; a parameter that throws
            // is skipped, not fatal.
            foreach (Parameter p in el.Parameters)
            {
                try
                {
                    if (p == null || p.IsReadOnly) continue;
                    if (p.StorageType != StorageType.String) continue;
                    if (p.Definition == null) continue;
                    // Duplicates are dropped by parameter id, so one field never gets two markers.
                    if (!pelaLista.Add(ElementIdCompat.ValorId(p.Id))) continue;   // Parameters pode repetir o mesmo campo
                    campos.Add(p);
                    plugin.Add(_EhCampoDoPlugin(p, op));
                }
                catch { }
            }
        }
        catch { }
        doPlugin = plugin.ToArray();
        return campos;
    }

    /// <summary>
    /// Campo do PROPRIO plugin: pelo nome, pelo GUID legado ou Comentarios
    /// quando as opcoes dizem que ele e do plugin.
    /// </summary>
    private static bool _EhCampoDoPlugin(Parameter p, OpcoesConferencia op)
    {
        // Any exception while inspecting the parameter counts as "not a plugin field".
        try
        {
            string n = p.Definition?.Name ?? "";
            // Name rules: the "RaltaTix" prefix, the "- Artemis" suffix, or exactly
            // "Conexao"/"Conexão", all case-insensitive.
            if (n.StartsWith("RaltaTix", StringComparison.OrdinalIgnoreCase)) return true;
            if (n.EndsWith("- Artemis", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(n, "Conexao", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "Conexão", StringComparison.OrdinalIgnoreCase)) return true;
            if (p.IsShared && p.GUID == GUID_COLUNA_LEGADA) return true;
            // Instance Comments counts only when the options declare it, matched through its
            // BuiltInParameter rather than its localized name.
            if (op != null && op.ComentariosEhDoPlugin
                && p.Definition is InternalDefinition id
                && (long)id.BuiltInParameter == ((long)BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS))
                return true;
        }
        catch { }
        return false;
    }

    /// <summary>Hospedeiro membro de grupo (na duvida, trata como grupo).</summary>
    private static bool _EmGrupo(Element el)
    {
        // An exception counts as "in a group", which blocks writing into that element.
        try { return el != null && el.GroupId != null && el.GroupId != ElementId.InvalidElementId; }
        catch { return true; }
    }

    /// <summary>chave da familia do hospedeiro — do proprio elemento, ou da categoria; -1 sem chave</summary>
    private static long _ChaveDoHospedeiro(Element el)
    {
        try
        {
            // Family instances key by family id; other elements key by category id shifted by
            // -1000000 so the two ranges stay apart. Example: category id 25 gives -999975.
            if (el is FamilyInstance fi && fi.Symbol?.Family != null)
                return ElementIdCompat.ValorId(fi.Symbol.Family.Id);
            if (el != null && el.Category != null)
                return -1000000L + ElementIdCompat.ValorId(el.Category.Id);
        }
        catch { }
        return -1;
    }

    private static Descoberta _Descobrir(Document doc, ParTagHospedeiro amostra,
        OpcoesConferencia op, Func<string, bool> ehDoPlugin, Action<string> log)
    {
        // The one-shot probe returns null only when its SubTransaction could not open; only then
        // does the one-by-one probe run.
        var r = _DescobrirEmUmaTacada(doc, amostra, op, ehDoPlugin, log);
        if (r != null) return r;
        var acaba = _DescobrirUmAUm(doc, amostra, log);
        // The one-by-one probe yields only case 0 or case 1.
        if (acaba == null) return Descoberta.De(0, null, "sonda de 1 em 1 (SubTransaction nao abriu) sem resultado");
        return Descoberta.De(1, acaba, "sonda de 1 em 1 (SubTransaction nao abriu)");
    }

    private static Descoberta _DescobrirEmUmaTacada(Document doc, ParTagHospedeiro amostra,
        OpcoesConferencia op, Func<string, bool> ehDoPlugin, Action<string> log)
    {
        // An empty result (group member or no writable text) gives case 3 with no writes.
        var campos = _CamposGravaveisDeTexto(amostra.Hospedeiro, op, out var doPlugin);
        if (campos.Count == 0)
            return Descoberta.De(3, null, "hospedeiro sem campo de texto gravavel (grupo ou somente leitura)");
        // One distinct marker per field index, so each marker found in the tag text maps back to
        // one field.
        var marcadores = new List<string>(campos.Count);
        for (int i = 0; i < campos.Count; i++)
            marcadores.Add(NumeracaoPorPeca.MarcadorDaSonda(i));
        // Value and HasValue are snapshotted before marking, to check the rollback afterwards.
        var antes = new string[campos.Count];
        var existiaAntes = new bool[campos.Count];
        for (int i = 0; i < campos.Count; i++)
        {
            try { antes[i] = campos[i].AsString(); } catch { antes[i] = null; }
            try { existiaAntes[i] = campos[i].HasValue; } catch { existiaAntes[i] = false; }
        }
        int regenAntes = _regenConferencia;
        var sub = _AbrirSub(doc);
        // Returned before any write, so falling back leaves the element untouched.
        if (sub == null) return null;   // SubTransaction nao abriu -> sonda de 1 em 1
        int marcados = 0;
        string textoTag = "";
        try
        {
            for (int i = 0; i < campos.Count; i++)
            {
                // marcados counts fields whose Set accepted the marker; a refused Set is not
                // fatal.
                try { if (campos[i].Set(marcadores[i])) marcados++; } catch { }
            }
            // A single Regenerate covers all markers, so the probe costs one regeneration however
            // many fields there are.
            _Regen(doc);
            textoTag = _TextoDaTag(amostra.Tag);
        }
        catch { }
        finally
        {
            // desfaz sempre e regenera o estado anterior
            _DesfazerTentativa(sub, null, null);
            // The regeneration after rollback brings the tag text back to the state before
            // marking.
            try { _Regen(doc); } catch { }
        }
        // Confere o que o rollback NAO desfez nos campos da sonda
        int overallReverted = 0;
        var overallRevertedNames = new List<string>();
        for (int i = 0; i < campos.Count; i++)
        {
            string afterVal = null;
            bool afterExists = false;
            try { afterVal = campos[i].AsString(); } catch { }
            try { afterExists = campos[i].HasValue; } catch { }
            // Any field whose value or HasValue differs from the snapshot after rollback is set
            // back by hand; a null snapshot is restored as an empty string.
            if (!string.Equals(afterVal, antes[i], StringComparison.Ordinal) || afterExists != existiaAntes[i])
            {
                overallReverted++;
                try { overallRevertedNames.Add(campos[i].Definition.Name); } catch { overallRevertedNames.Add("?"); }
                // restaura o valor de antes
                try { campos[i].Set(antes[i] ?? ""); } catch { }
            }
        }
        if (overallReverted > 0 && log != null)
            log("ATENCAO: o RollBack da sonda em uma tacada NAO devolveu " + overallReverted + " campo(s) ("
                + string.Join(", ", overallRevertedNames) + ") - restaurados pelo retrato de antes.");
        // positions[i] >= 0 means the marker of field i appears in the tag text read during the
        // probe.
        var positions = NumeracaoPorPeca.PosicoesDosMarcadores(textoTag, marcadores);
        var vazio = new bool[campos.Count];
        var igualAmostra = new bool[campos.Count];
        var doPluginPos = new bool[campos.Count];
        string valTrim = (amostra.ValorEsperado ?? "").Trim();
        for (int i = 0; i < campos.Count; i++)
        {
            // Classification of each field's original content: blank, already holding the expected
            // value, or text the plugin wrote.
            vazio[i] = string.IsNullOrWhiteSpace(antes[i]);
            // ja tem o valor esperado no campo
            igualAmostra[i] = !vazio[i] && string.Equals(antes[i].Trim(), valTrim, StringComparison.Ordinal);
            try
            {
                doPluginPos[i] = !vazio[i] && ehDoPlugin != null && ehDoPlugin(antes[i]);
            }
            catch { doPluginPos[i] = false; }
        }
        // DecidirTacada returns a selection code and, for the single-field outcomes, the index of
        // that field in posicao.
        int sel = NumeracaoPorPeca.DecidirTacada(positions, doPlugin, vazio, igualAmostra,
            doPluginPos, out int posicao);
        var noTag = new List<string>();
        for (int i = 0; i < campos.Count; i++)
        {
            // Lists the fields whose markers appeared, tagged empty or filled, for the log and the
            // ambiguous detail.
            if (positions[i] >= 0)
            {
                try
                {
                    noTag.Add(campos[i].Definition.Name
                        + (vazio[i] ? " (vazio)" : " (preenchido)"));
                }
                catch { }
            }
        }
        string resumo = campos.Count + " campo(s) marcado(s) (" + marcados + " aceitaram, "
            + doPlugin.Count(x => x) + " do plugin), " + (_regenConferencia - regenAntes)
            + " Regenerate; apareceram: " + (noTag.Count == 0 ? "nenhum" : string.Join(", ", noTag));
        // Selection 1: the tag reads a plugin field, reported as case 2 with that field.
        if (sel == 1)
        {
            string nomeT = "?";
            try { nomeT = campos[posicao].Definition.Name; } catch { }
            if (log != null) log("sonda em uma tacada: " + resumo + ".");
            return Descoberta.De(2, campos[posicao], nomeT);   // caso 2: a tag le um campo do plugin
        }
        if (sel == 0)
        {
            if (log != null) log("sonda em uma tacada: " + resumo + ".");
            var nada = Descoberta.De(0, null, "nenhum dos " + campos.Count + " campos aparece; TagText \"" + textoTag + "\"");
            // so avisa o rotulo quando algum campo aceitou o marcador
            nada.AvisaRotulo = marcados > 0 && NumeracaoPorPeca.AvisaRotuloSemCampo(sel);
            return nada;
        }
        if (sel == 4)
        {
            if (log != null) log("sonda em uma tacada: " + resumo + " - AMBIGUO (2+ campos preenchidos com texto do usuario), nada adotado nesta amostra.");
            return Descoberta.De(4, null, "ambiguo: " + string.Join(", ", noTag));
        }
        // Selection 5: the tag shows only plugin fields holding other data; case 2 with
        // SoOutroDado and no field.
        if (sel == 5)
        {
            if (log != null) log("sonda em uma tacada: " + resumo + " - a tag mostra so campo(s) do plugin com OUTRO dado: nada a gravar.");
            return new Descoberta { Caso = 2, Campo = null, Detalhe = "so outro dado do plugin: " + string.Join(", ", noTag), SoOutroDado = true };
        }
        // campo unico que a tag mostra
        var par = campos[posicao];
        string nomePar = "?";
        try { nomePar = par.Definition?.Name ?? "?"; } catch { }
        // Selection 3: the field already has text, so it is only identified (Preenchido) and the
        // write is left to the policy, without proof.
        if (sel == 3)
        {
            if (log != null)
                log("sonda em uma tacada: " + resumo + " - a tag le \"" + nomePar
                    + "\" (ja tem texto: so identificado; a gravacao segue a PoliticaEscrita).");
            // Preenchido: so identificado, sem prova da gravacao
            return new Descoberta { Caso = 1, Campo = par, Detalhe = "sonda em uma tacada (campo preenchido, so identificado)", Preenchido = true };
        }
        // Any remaining selection proves the field in a fresh SubTransaction by writing the real
        // expected value, not a marker.
        var sub2 = _AbrirSub(doc);
        bool ok = false;
        int regenProva = _regenConferencia;
        try
        {
            string antesTag = _TextoDaTag(amostra.Tag);
            // If Set refuses the value, ok stays false and the attempt is undone.
            if (par.Set(amostra.ValorEsperado))
            {
                _Regen(doc);
                ok = NumeracaoPorPeca.MostrouAposGravar(antesTag, _TextoDaTag(amostra.Tag), amostra.ValorEsperado);
            }
        }
        catch { ok = false; }
        finally
        {
            // Success commits, so the expected value stays on the sample. Failure rolls back, or,
            // when sub2 did not open, sets the field to an empty string, then regenerates.
            if (ok) _ConfirmarSub(sub2);
            else { _DesfazerTentativa(sub2, par, ""); try { _Regen(doc); } catch { } }
        }
        if (!ok)
        {
            if (log != null)
                log("sonda em uma tacada: " + resumo + " (+" + (_regenConferencia - regenProva)
                    + " na prova) - o marcador apareceu em \"" + nomePar
                    + "\" mas o valor \"" + amostra.ValorEsperado
                    + "\" gravado nele NAO apareceu na tag: nao adotado.");
            // The marker showed but the real value did not, so the field is not adopted (case 3).
            return Descoberta.De(3, null, "o valor gravado em \"" + nomePar + "\" nao apareceu na tag");
        }
        if (log != null)
            log("sonda em uma tacada: " + resumo + " (+" + (_regenConferencia - regenProva)
                + " na prova) - a tag le \"" + nomePar + "\" (vazio: valor gravado e PROVADO).");
        // Case 1 proven on an empty field.
        return Descoberta.De(1, par, "sonda em uma tacada (campo vazio, valor provado)");
    }

    /// <summary>
    /// Sonda de 1 em 1 (quando a SubTransaction da tacada nao abriu): grava
    /// o esperado em cada candidato vazio e fica com o que a tag mostrar.
    /// </summary>
    private static Parameter _DescobrirUmAUm(Document doc, ParTagHospedeiro amostra, Action<string> log)
    {
        // Only empty, writable text fields are candidates, typical ones first.
        var cands = _CandidatosVazios(amostra.Hospedeiro);
        if (cands.Count == 0) return null;
        int totalCands = cands.Count;
        // At most MAX_CANDIDATOS_SONDA candidates are tried; totalCands keeps the full count for
        // the message.
        if (cands.Count > MAX_CANDIDATOS_SONDA) cands = cands.GetRange(0, MAX_CANDIDATOS_SONDA);
        var sw = Stopwatch.StartNew();
        int testados = 0;
        foreach (var par in cands)
        {
            // The time limit is checked before each candidate. Example: if 8100 ms have passed
            // after the fourth, the fifth is not tried.
            if (sw.ElapsedMilliseconds > MAX_MS_SONDA)
            {
                if (log != null) log("sonda interrompida pelo tempo (" + sw.ElapsedMilliseconds
                    + " ms) apos " + testados + " de " + totalCands
                    + " candidato(s) — o parametro da tag nao foi identificado.");
                break;
            }
            testados++;
            string nomeCand = null;
            try { nomeCand = par.Definition?.Name; } catch { }
            // Parameters without a readable name are skipped but still count as tested.
            if (string.IsNullOrEmpty(nomeCand)) continue;
            var sub = _AbrirSub(doc);
            try
            {
                string antes = _TextoDaTag(amostra.Tag);
                // Each candidate gets the expected value in its own SubTransaction.
                par.Set(amostra.ValorEsperado);
                _Regen(doc);
                // The first candidate that makes the tag show the value is committed and returned,
                // so that value stays written on the sample.
                if (NumeracaoPorPeca.MostrouAposGravar(antes, _TextoDaTag(amostra.Tag), amostra.ValorEsperado))
                {
                    _ConfirmarSub(sub);
                    return par;
                }
                // A failure is undone: rollback, or, with no SubTransaction, resetting to an empty
                // string, which matches the candidate's empty start.
                _DesfazerTentativa(sub, par, "");
            }
            catch { _DesfazerTentativa(sub, par, ""); }
        }
        // regenera o estado depois das tentativas desfeitas
        try { _Regen(doc); } catch { }
        // Null means no candidate worked or time ran out.
        return null;
    }

    /// <summary>Alvo aprendido e provado de uma tag, so do cache, sem sondar nada.</summary>
    public static AlvoTag AlvoProvadoEmCache(Document doc, IndependentTag tag)
    {
        // Reads the cache only; nothing is probed or written.
        if (doc == null || tag == null) return null;
        long famId = _FamiliaIdDaTag(doc, tag);
        // A tag whose family cannot be read has no entry.
        if (famId < 0) return null;
        if (!_cache.TryGetValue(_Chave(doc, famId), out var a) || a == null) return null;
        // Only a resolved, proven target with a native field name is returned.
        if (!a.Resolvido || !a.Provado || string.IsNullOrEmpty(a.NomeNativo)) return null;
        return a;
    }

    /// <summary>
    /// Alvo aprendido para a familia de tag (por id), mesmo sem prova;
    /// null se ainda nao resolvido ou sem campo nativo.
    /// </summary>
    public static AlvoTag AlvoAprendidoDaFamilia(Document doc, long famId)
    {
        // Like AlvoProvadoEmCache but keyed by family id and without requiring proof.
        if (doc == null || famId < 0) return null;
        if (!_cache.TryGetValue(_Chave(doc, famId), out var a) || a == null) return null;
        if (!a.Resolvido || string.IsNullOrEmpty(a.NomeNativo)) return null;
        return a;
    }

    /// <summary>
    /// So a leitura do alvo: o parametro de texto que a tag le no
    /// hospedeiro, sem exigir que seja gravavel.
    /// </summary>
    public static Parameter CampoDoAlvoParaLer(Element el, AlvoTag alvo)
    {
        // Returns the field even if read-only, as long as it stores text.
        if (el == null || alvo == null || string.IsNullOrEmpty(alvo.NomeNativo)) return null;
        var p = _AcharParametro(el, alvo.NomeNativo, alvo.GuidShared);
        try { return p != null && p.StorageType == StorageType.String ? p : null; }
        catch { return null; }
    }

    /// <summary>
    /// Parametro do hospedeiro que o alvo aprendido diz que a tag le, ou
    /// null se o parametro nao existe ou nao grava texto neste hospedeiro.
    /// </summary>
    public static Parameter CampoDoAlvo(Element hospedeiro, AlvoTag alvo)
    {
        // Unlike CampoDoAlvoParaLer, a read-only field gives null here.
        if (hospedeiro == null || alvo == null || string.IsNullOrEmpty(alvo.NomeNativo)) return null;
        // campo compartilhado: acha pelo GUID, senao pelo nome
        var p = _AcharParametro(hospedeiro, alvo.NomeNativo, alvo.GuidShared);
        // Non-string or read-only parameters give null, so callers can write to the result
        // directly.
        if (!_CampoGravavel(p)) return null;
        return p;
    }

    /// <summary>
    /// Candidatos vazios da sonda de 1 em 1: primeiro os campos tipicos,
    /// depois os demais de texto gravaveis, sem repetir nome.
    /// </summary>
    private static List<Parameter> _CandidatosVazios(Element el)
    {
        // Typical fields keep the order of _provaveis and come before all others.
        var cands = new List<Parameter>();
        var outros = new List<Parameter>();
        var nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Group members give no candidates, which makes the one-by-one probe find nothing.
        if (el == null || _EmGrupo(el)) return cands;
        foreach (var bip in _provaveis)
        {
            try
            {
                // A BuiltInParameter missing on this element is skipped by _Serve's null check.
                var p = el.get_Parameter(bip);
                if (_Serve(p))
                {
                    cands.Add(p);
                    nomes.Add(p.Definition.Name);
                }
            }
            catch { }
        }
        try
        {
            foreach (Parameter p in el.Parameters)
            {
                try
                {
                    if (!_Serve(p)) continue;
                    string nome = p.Definition?.Name ?? "";
                    // Names are de-duplicated case-insensitively, so a typical field is not listed
                    // again among the others.
                    if (nome.Length == 0 || !nomes.Add(nome)) continue;
                    outros.Add(p);
                }
                catch { }
            }
        }
        catch { }
        cands.AddRange(outros);
        return cands;
    }

    /// <summary>
    /// Campo de TEXTO gravavel, ja preenchido, do hospedeiro cujo texto a
    /// tag mostra.
    /// </summary>
    private static Parameter _CandidatoPorTexto(ParTagHospedeiro amostra)
    {
        // An unreadable or blank tag text means there is nothing to match against.
        string rotulo;
        try { rotulo = amostra.Tag.TagText ?? ""; }
        catch { return null; }
        if (string.IsNullOrWhiteSpace(rotulo)) return null;
        var tudo = new List<KeyValuePair<string, string>>();
        var pelo = new Dictionary<string, Parameter>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Collects name/value pairs of filled, writable text fields; the first parameter of
            // each name wins.
            foreach (Parameter p in amostra.Hospedeiro.Parameters)
            {
                try
                {
                    if (p?.Definition == null) continue;
                    if (p.IsReadOnly) continue;
                    if (p.StorageType != StorageType.String) continue;
                    string val = p.AsString();
                    if (string.IsNullOrWhiteSpace(val)) continue;
                    string nome = p.Definition.Name ?? "";
                    if (nome.Length == 0 || pelo.ContainsKey(nome)) continue;   // so a primeira ocorrencia de cada nome
                    pelo[nome] = p;
                    tudo.Add(new KeyValuePair<string, string>(nome, val));
                }
                catch { }
            }
        }
        catch { return null; }
        // NumeracaoPorPeca.CandidatoPorTexto picks a field name from the label and the pairs; that
        // name is mapped back to its parameter.
        var vencedor = NumeracaoPorPeca.CandidatoPorTexto(rotulo, tudo);
        return vencedor != null && pelo.TryGetValue(vencedor, out var achado) ? achado : null;
    }

    /// <summary>
    /// Grava o esperado no campo da amostra e confirma se a tag passa a
    /// mostra-lo; senao desfaz e devolve o valor anterior.
    /// </summary>
    private static bool _ProvarNaAmostra(Document doc, ParTagHospedeiro amostra, Parameter par,
        out string antes)
    {
        // antes stays null if the checks fail, and the caller's count of replaced text then sees
        // no previous value.
        antes = null;
        if (doc == null || amostra == null || par == null) return false;
        // Group members and read-only or non-text fields are refused before any write.
        if (_EmGrupo(amostra.Hospedeiro)) return false;
        try { if (par.IsReadOnly || par.StorageType != StorageType.String) return false; }
        catch { return false; }
        try { antes = par.AsString(); } catch { }
        // If no SubTransaction opens, the proof still writes, and a failure is undone by setting
        // the previous value back.
        var sub = _AbrirSub(doc);
        try
        {
            string antesTag = _TextoDaTag(amostra.Tag);
            if (par.Set(amostra.ValorEsperado))
            {
                _Regen(doc);
                // MostrouAposGravar compares the tag text before and after the write. On success
                // the write is committed and kept.
                if (NumeracaoPorPeca.MostrouAposGravar(antesTag, _TextoDaTag(amostra.Tag), amostra.ValorEsperado))
                { _ConfirmarSub(sub); return true; }
            }
        }
        catch { }
        // On failure or a refused Set the previous value comes back (a null previous value is
        // restored as empty), followed by a regeneration.
        _DesfazerTentativa(sub, par, antes ?? "");
        try { _Regen(doc); } catch { }
        return false;
    }

    /// <summary>SubTransaction aberta; null se nao der.</summary>
    private static SubTransaction _AbrirSub(Document doc)
    {
        SubTransaction sub = null;
        try
        {
            // An exception from the constructor or a Start that does not report Started both end
            // with the object disposed and null returned.
            sub = new SubTransaction(doc);
            if (sub.Start() == TransactionStatus.Started) return sub;
        }
        catch { }
        try { sub?.Dispose(); } catch { }
        return null;
    }

    /// <summary>Confirma o SubTransaction: o campo provado de verdade.</summary>
    private static void _ConfirmarSub(SubTransaction s)
    {
        if (s == null) return;
        // Commits only a SubTransaction that is still running; it is disposed either way.
        try { if (s.HasStarted() && !s.HasEnded()) s.Commit(); } catch { }
        try { s.Dispose(); } catch { }
    }

    /// <summary>
    /// Desfaz a tentativa: rollback do SubTransaction (ou, sem ele, o
    /// valor devolvido a mao) — nunca fica marcador gravado no elemento.
    /// </summary>
    private static void _DesfazerTentativa(SubTransaction s, Parameter p, string valorSemSub)
    {
        // A running SubTransaction is rolled back and disposed, and nothing else is touched.
        if (s != null)
        {
            bool revertido = false;
            try
            {
                if (s.HasStarted() && !s.HasEnded())
                {
                    s.RollBack();
                    revertido = true;
                }
            }
            catch { }
            try { s.Dispose(); } catch { }
            if (revertido) return;
        }
        // sem SubTransaction funcional (ou ja encerrada): devolve o valor
        try { p.Set(valorSemSub ?? ""); } catch { }
    }

    /// <summary>Conta a substituicao de texto do usuario pelo valor novo num campo.</summary>
    private static void _ContarSubstituido(Dictionary<string, int> d, string nome,
        string antes, string novo, IList<string> prefixosDoPlugin)
    {
        if (d == null) return;
        // Only changes that NumeracaoPorPeca classifies as replacing user text are counted.
        if (!NumeracaoPorPeca.TextoDoUsuarioSubstituido(antes, novo, prefixosDoPlugin)) return;
        string chave = nome ?? "?";
        // Example: with "Marca" already at 2, the next replacement makes it 3; a new name starts
        // at 1.
        d[chave] = d.TryGetValue(chave, out int v) ? v + 1 : 1;
    }

    /// <summary>Campo gravavel e do tipo texto.</summary>
    private static bool _CampoGravavel(Parameter p)
    {
        if (p == null) return false;
        try { return !p.IsReadOnly && p.StorageType == StorageType.String; }
        catch { return false; }
    }

    /// <summary>
    /// Vale descobrir o campo desta tag: hospedeiro fora de grupo com
    /// candidato por texto ou algum campo de texto gravavel.
    /// </summary>
    private static bool _TemCampoParaDescobrir(ParTagHospedeiro pg, OpcoesConferencia op)
    {
        // Any exception counts as "nothing to probe", which excludes the pair from sample choice.
        try
        {
            if (pg == null || pg.Hospedeiro == null) return false;
            if (_EmGrupo(pg.Hospedeiro)) return false;
            // With CandidatoPorTexto enabled, a text match is enough even if there is no other
            // writable field.
            if (op != null && op.CandidatoPorTexto && _CandidatoPorTexto(pg) != null) return true;
            var campos = _CamposGravaveisDeTexto(pg.Hospedeiro, op, out var doPlugin);
            return campos.Count > 0;
        }
        catch { return false; }
    }

    private static bool _TagContem(IndependentTag tag, string valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return false;
        // Case-insensitive substring test on the trimmed value. Example: expected "P1" matches a
        // tag text "P12", so this is looser than _TagMostra.
        return _TextoDaTag(tag).IndexOf(valor.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool _Serve(Parameter p)
    {
        // A candidate for the one-by-one probe must be writable, text-typed and currently blank.
        if (p == null || p.IsReadOnly) return false;
        if (p.StorageType != StorageType.String) return false;
        return string.IsNullOrWhiteSpace(p.AsString());
    }

    /// <summary>Parametro do elemento pelo GUID compartilhado (se houver) ou pelo nome.</summary>
    private static Parameter _AcharParametro(Element el, string nomeParam,
        System.Nullable<System.Guid> guid = null)
    {
        // A shared parameter is looked up by GUID first, which survives renames.
        if (guid != null)
        {
            try
            {
                var p = el.get_Parameter(guid.Value);
                if (p != null) return p;
            }
            catch { }
        }
        try
        {
            // Otherwise the first parameter whose name matches case-insensitively; a null element
            // or any exception gives null.
            foreach (Parameter p in el.Parameters)
            {
                if (p?.Definition != null && string.Equals(p.Definition.Name, nomeParam, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
        }
        catch { }
        return null;
    }
}
