/*
 * Works out which tag families column detailing needs, loads any that are missing from .rfa files,
 * and caches their types and text shared parameters for the tagging that follows.
 * CarregarFamiliaTag resolves the configuration first. It then asks _TentarCarregarFamiliaPorNome
 * to load the effective family and every family mapped in _tiposExternos. Next it builds the set
 * of needed names, fills _cacheSyms with their symbols, and reads each family's shared parameters
 * through FamiliaTagCache. Family load attempts and family reads are both remembered under a token
 * made of the batch marker plus the document path or title, so a new batch or document starts them
 * over. The small helpers at the end delegate discipline lookup, strip accents, or log a missing
 * configured tag type and return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DB = Autodesk.Revit.DB;
using Forms = System.Windows.Forms;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Returns true when the effective family is in the document or a fallback annotation type
        /// was chosen. Returns false when a family picked by the user is missing or no fallback
        /// type exists. Along the way it rewrites _famEfetiva, _familiaPorItem,
        /// _nomenclaturaPorItem, _paramsSharedDaTag and _guidsPorFamiliaTag, adds to _cacheSyms and
        /// may set _tipoUnico.
        /// </summary>
        private bool CarregarFamiliaTag()
        {
            // One stopwatch is sampled at phase boundaries, so the [ET03-TEMPO] log line can
            // report each phase as the difference between two samples.
            var _swCF = System.Diagnostics.Stopwatch.StartNew();
            // Configuration is resolved before _famEfetiva and _tiposExternos are read anywhere
            // below.
            ResolverConfiguracao();
            long _msCfg = _swCF.ElapsedMilliseconds;
            try
            {
                // Preparation and all load attempts share one try block: an exception in any of
                // them skips the remaining loads but does not end the method.
                Artemis.Shared.PreparoFamilias.GarantirPronto(_doc);
                if (!string.IsNullOrEmpty(_famEfetiva))
                {
                    _TentarCarregarFamiliaPorNome(_famEfetiva);
                }
                // mapeamento novo: as famílias dos "Itens a carregar" também precisam estar no projeto (D-340)
                if (_tiposExternos != null)
                {
                    foreach (var kvj in _tiposExternos)
                    {
                        // Only keys ending in "|__familia__" with a non-empty value name a family
                        // to load; for example, key "Esgoto|__familia__" with value "Tag X" loads
                        // "Tag X".
                        if (kvj.Key.EndsWith("|__familia__", StringComparison.Ordinal) && !string.IsNullOrEmpty(kvj.Value))
                        {
                            _TentarCarregarFamiliaPorNome(kvj.Value);
                        }
                    }
                }
            }
            catch { }
            Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
            long _msFam = _swCF.ElapsedMilliseconds;
            // Família geral legada ausente: usa a de fábrica, que tem os mesmos nomes de tipo (D-340).
            try
            {
                // The swap happens only when the effective family is a legacy one, is absent, and
                // the factory family FAM_PADRAO_ARTEMIS is present. Otherwise _famEfetiva is
                // unchanged and may reach the fallback branch further down.
                if (Artemis.Shared.TagConexaoPadrao.EhFamiliaColunaLegada(_famEfetiva)
                    && _PrimeiraFamiliaPresente(new[] { _famEfetiva }) == null)
                {
                    var famNova = _PrimeiraFamiliaPresente(new[] { FAM_PADRAO_ARTEMIS });
                    if (famNova != null)
                    {
                        Artemis.BackEnd.Detalhamento.BatchLog.Log(
                            "  [CFG] a familia geral '" + _famEfetiva + "' (legada, formato 2025) nao esta neste projeto: "
                            + "usando a de fabrica '" + famNova + "' (D-340, mesmos nomes de tipo)");
                        _famEfetiva = famNova;
                    }
                }
            }
            catch { }
            try
            {
                // Count is written as -1 for a null mapping, so the debug log tells a missing
                // mapping apart from an empty one.
                Artemis.BackEnd.Detalhamento.DiarioDepuracao.Anexar(
                    System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Artemis", "debug_detalhar.txt"),
                    $"  _famEfetiva='{_famEfetiva}'  _modoOrganizacao='{_modoOrganizacao}'  _tiposExternos.Count={(_tiposExternos == null ? -1 : _tiposExternos.Count)}\n");
            }
            catch { }

            // Nomes de família necessários: a geral + a de todo item do mapeamento
            var needed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // needed compares case-insensitively, so names differing only in case count once and
            // match Family.Name in the document regardless of case.
            if (!string.IsNullOrEmpty(_famEfetiva)) needed.Add(_famEfetiva);

            foreach (var fam in FamiliasDasCondicoesColuna())
            {
                needed.Add(fam);
            }

            // Both per-item maps are rebuilt on every call and keyed case-insensitively; if two
            // keys reduce to the same item name, the later one overwrites the earlier.
            _familiaPorItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _nomenclaturaPorItem = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_tiposExternos != null)
            {
                foreach (var kvp in _tiposExternos)
                {
                    if (kvp.Key.EndsWith("|__familia__", StringComparison.Ordinal) && !string.IsNullOrEmpty(kvp.Value))
                    {
                        // The item name is cut off by suffix length, not at the first "|", so item
                        // names that contain "|" stay whole; "Esgoto|__familia__" gives item
                        // "Esgoto".
                        string nomeItem = kvp.Key.Substring(0, kvp.Key.Length - "|__familia__".Length);
                        _familiaPorItem[nomeItem] = kvp.Value;
                        needed.Add(kvp.Value);
                    }
                    else if (kvp.Key.EndsWith("|__nomenclatura__", StringComparison.Ordinal)
                             && !string.IsNullOrWhiteSpace(kvp.Value))
                    {
                        // Nomenclature values are trimmed, and whitespace-only values are skipped.
                        // Family values above only need to be non-empty.
                        string nomeItem = kvp.Key.Substring(0, kvp.Key.Length - "|__nomenclatura__".Length);
                        _nomenclaturaPorItem[nomeItem] = kvp.Value.Trim();
                    }
                }
            }

            ResolverSimbolosDasCondicoesColuna();
            Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();

            bool achouPrincipal = false;
            // Scans every family in the document and caches, for each needed family, every symbol
            // whose type name is non-empty.
            foreach (Family f in new FilteredElementCollector(_doc)
                .OfClass(typeof(Family))
                .Cast<Family>())
            {
                if (needed.Contains(f.Name))
                {
                    bool ehPrincipal = string.Equals(f.Name, _famEfetiva, StringComparison.OrdinalIgnoreCase);
                    if (ehPrincipal)
                        achouPrincipal = true;

                    foreach (ElementId sid in f.GetFamilySymbolIds())
                    {
                        FamilySymbol s = _doc.GetElement(sid) as FamilySymbol;
                        if (s == null) continue;
                        string typeName = s.get_Parameter(DB.BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                        if (string.IsNullOrEmpty(typeName)) continue;
                        // The "family||type" key lets equal type names in different families
                        // coexist. The main family is also stored under the bare type name, so a
                        // bare lookup resolves to it: main family "TagCol" with type "A" gives
                        // keys "TagCol||A" and "A". _cacheSyms is not cleared here, so entries
                        // from earlier calls remain unless overwritten.
                        _cacheSyms[f.Name + "||" + typeName] = s;
                        if (ehPrincipal)
                            _cacheSyms[typeName] = s;
                    }
                }
            }

            // Coleta os shared parameters de texto das famílias de tag: pelo cache desta execução em lote
            // ou pela leitura de FamiliaTagCache.
            _paramsSharedDaTag.Clear();
            _guidsPorFamiliaTag.Clear();
            // Keeps _paramsSharedDaTag free of repeated GUIDs across all families; the first name
            // seen for a GUID is the one kept.
            var setParamGuidsJaAdicionados = new HashSet<Guid>();
            // The counters feed the disk log line: _seFam counts families opened with EditFamily,
            // _fabFam those read from disk, and _falFam failures.
            int _seFam = 0;
            int _fabFam = 0;
            int _falFam = 0;
            // When the batch marker or the document changes, the per-family read cache is
            // discarded before any lookup.
            var _tokFam = Artemis.BackEnd.Detalhamento.GravacaoTagPecaAcessorio.CacheLoteTeste + "|"
                + (_doc.PathName ?? _doc.Title);
            if (_cacheEditFamToken != _tokFam)
            {
                _cacheEditFam.Clear();
                _cacheEditFamToken = _tokFam;
            }
            int _reFam = 0;
            // The collector is materialized with ToList before the loop starts.
            foreach (Family famTag in new FilteredElementCollector(_doc)
                .OfClass(typeof(Family)).Cast<Family>().ToList())
            {
                if (!needed.Contains(famTag.Name)) continue;

                // reusa a leitura desta família já feita nesta mesma execução em lote
                string _chaveFam = ElementIdCompat.ValorId(famTag.Id) + "|" + famTag.Name;
                LeituraFamiliaTag _leiFam;
                // A cache hit replays the stored GUIDs and parameters without reading the family.
                // The GUID list is copied, so later changes to _guidsPorFamiliaTag do not touch
                // the cached read.
                if (_cacheEditFam.TryGetValue(_chaveFam, out _leiFam))
                {
                    _reFam++;
                    _guidsPorFamiliaTag[famTag.Name] = new List<Guid>(_leiFam.Guids);
                    foreach (var gn in _leiFam.Params)
                    {
                        if (setParamGuidsJaAdicionados.Add(gn.Item1)) _paramsSharedDaTag.Add(gn);
                    }
                    continue;
                }
                _leiFam = new LeituraFamiliaTag();

                Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();

                try
                {
                    bool deFonte;
                    string foDica;
                    // Obter reports through deFonte whether the data came from disk. A null result
                    // counts as a failure and is not cached, so the next call tries this family
                    // again.
                    var fcID = Artemis.Shared.FamiliaTagCache.Obter(_doc, famTag, out deFonte, out foDica);
                    if (fcID == null) { _falFam++; continue; }
                    if (deFonte) _fabFam++; else _seFam++;
                    // Every shared GUID is recorded for the family. A name is kept only if it has
                    // a definition, is not blank, is not excluded and is of text spec, and only if
                    // no earlier family already claimed that GUID. So this family's cached Params
                    // can leave out GUIDs claimed first by another family in the same call.
                    foreach (var sh in fcID.Shared)
                    {
                        List<Guid> lg;
                        if (!_guidsPorFamiliaTag.TryGetValue(famTag.Name, out lg))
                            _guidsPorFamiliaTag[famTag.Name] = lg = new List<Guid>();
                        lg.Add(sh.Guid);
                        _leiFam.Guids.Add(sh.Guid);
                        if (sh.TemDef && !setParamGuidsJaAdicionados.Contains(sh.Guid))
                        {
                            string nomVal = sh.Nome ?? "";
                            if (!string.IsNullOrWhiteSpace(nomVal)
                                && !_NomeContemExcluido(nomVal.ToLowerInvariant())
                                && sh.SpecTypeId == SpecTypeId.String.Text.TypeId)
                            {
                                _leiFam.Params.Add((sh.Guid, nomVal));
                                setParamGuidsJaAdicionados.Add(sh.Guid);
                                _paramsSharedDaTag.Add((sh.Guid, nomVal));
                            }
                        }
                    }
                    // Only shared, text, writable parameters pass. Unlike the loop above, each one
                    // goes into this family's cached list even when its GUID is already in the
                    // overall list, which still takes a GUID only once.
                    foreach (var pl in fcID.Parametros)
                    {
                        if (!(pl.Shared && pl.Texto && !pl.SomenteLeitura)) continue;
                        string nomVal = pl.Nome ?? "";
                        if (_NomeContemExcluido(nomVal.ToLowerInvariant())) continue;
                        _leiFam.Params.Add((pl.Guid, nomVal));
                        if (!setParamGuidsJaAdicionados.Contains(pl.Guid))
                        {
                            setParamGuidsJaAdicionados.Add(pl.Guid);
                            _paramsSharedDaTag.Add((pl.Guid, nomVal));
                        }
                    }
                    // A read is cached only after both loops finish; an exception counts a failure
                    // and leaves nothing cached for this family.
                    _cacheEditFam[_chaveFam] = _leiFam;
                }
                catch { _falFam++; }
            }
            try
            {
                Artemis.BackEnd.Detalhamento.BatchLog.Log(
                    "  [FAMILIA-TAG-DISCO] 05.1: " + _fabFam.ToString()
                    + " familia(s) lida(s) do disco, " + _seFam.ToString() + " aberta(s) (EditFamily), "
                    + _falFam.ToString() + " falha(s)");
            }
            catch { }
            // The reuse line is logged only when at least one family came from the run's cache.
            if (_reFam > 0)
            {
                try
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(
                        "  [FAMILIA-TAG-CACHE] 05.1: " + _reFam.ToString()
                        + " familia(s) de tag pelo cache da execucao (sem EditFamily), "
                        + _seFam.ToString() + " aberta(s)");
                }
                catch { }
            }
            try
            {
                var debugTxt = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "debug_detalhar.txt");
                Artemis.BackEnd.Detalhamento.DiarioDepuracao.Anexar(debugTxt,
                    $"  EditFamily: abertas={_seFam} falharam={_falFam}  sharedParamsColetados={_paramsSharedDaTag.Count}\n");
            }
            catch { }
            long _msVin = _swCF.ElapsedMilliseconds;
            // Bindings are ensured only after _paramsSharedDaTag has been filled for this call.
            GarantirBindingsNoPipe();
            // Each figure is a difference between stopwatch samples: with samples cfg 10, fam 50,
            // vin 120 and total 130 ms, it logs cfg 10 | preparo+carga 40 | familias 70 | vinculos
            // 10.
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format("  [ET03-TEMPO] cfg {0} ms | preparo+carga {1} ms | familias {2} ms | vinculos {3} ms",
                _msCfg, _msFam - _msCfg, _msVin - _msFam, _swCF.ElapsedMilliseconds - _msVin)); } catch { }
            Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
            try
            {
                var debugTxt = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "debug_detalhar.txt");
                Artemis.BackEnd.Detalhamento.DiarioDepuracao.Anexar(debugTxt,
                 $"  Familias necessarias={string.Join(",", needed)}  " +
                 $"achouPrincipal={achouPrincipal}  _cacheSyms.Count={_cacheSyms.Count}  " +
                 $"_familiaPorItem.Count={_familiaPorItem.Count}  sharedTagParams={_paramsSharedDaTag.Count}\n");
                foreach (var pi in _familiaPorItem)
                    Artemis.BackEnd.Detalhamento.DiarioDepuracao.Anexar(debugTxt, $"    fam[{pi.Key}] = {pi.Value}\n");
                foreach (var (guid, nom) in _paramsSharedDaTag)
                    Artemis.BackEnd.Detalhamento.DiarioDepuracao.Anexar(debugTxt, $"    sharedParam: '{nom}' {{{guid}}}\n");
            }
            catch { }

            // Success as soon as the effective family was found among the document's families; the
            // fallbacks below run only when it was not.
            if (achouPrincipal) return true;

            if (!string.IsNullOrEmpty(_famExterna))
            {
                // Família escolhida pelo usuário: se não estiver carregada, avisa e NÃO troca
                // por nada — trocar silenciosamente esconde o erro de mapeamento.
                if (_Mostrar(true))
                {
                    string msg =
                        "A família \"" + _famEfetiva + "\", escolhida em Preferências, não está carregada "
                        + "neste projeto. Resolva um dos pontos abaixo e tente de novo.";
                    string tit = "Família de tag de coluna não encontrada";

                    _Alerta(msg, tit, new[] {
                        "Carregue a família no projeto pelo botão Importar Família, em Preferências.",
                        "Confira se o nome é exatamente o mesmo, com acentos, espaços e maiúsculas.",
                        "Confira também as famílias mapeadas por sistema no painel de Mapeamento."
                    });
                }
                // Returns false whether or not the dialog was shown, since _Mostrar(true) only
                // decides if the alert appears.
                return false;
            }

            // Família geral não localizada: usa a primeira família de tag do projeto, em ordem alfabética.
            var _catsTipoFallback = new HashSet<long>
            {
                -2008047L,
                -2000150L,
                -2008060L,
                -2008056L,
                -2005010L,
            };

            // Fallback candidates are symbols whose category is of Annotation type and whose
            // category id is in the fixed set above. The display name is "Family : Type", or just
            // the family name when the type name is empty.
            var fallbackTipos = new List<(string nome, FamilySymbol sym)>();
            foreach (FamilySymbol sym in new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>())
            {
                // Each symbol has its own try block, so one symbol whose category or family cannot
                // be read does not end the scan.
                try
                {
                    Category cat = sym.Category;
                    if (cat == null || cat.CategoryType != CategoryType.Annotation)
                        continue;
                    if (!_catsTipoFallback.Contains(cat.Id.ValorId())) continue;

                    string famName = sym.Family.Name;
                    string typeName = sym.get_Parameter(DB.BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString() ?? "";
                    string display = string.IsNullOrEmpty(typeName)
                        ? famName
                        : $"{famName} : {typeName}";
                    fallbackTipos.Add((display, sym));
                }
                catch { }
            }

            if (fallbackTipos.Count == 0)
            {
                if (_Mostrar(true))
                    _Alerta(ERRO_FAMILIA_NAO_ENCONTRADA_MSG, ERRO_FAMILIA_NAO_ENCONTRADA_TITULO);
                return false;
            }

            // The case-insensitive ordinal sort makes the choice repeatable: between "b tag : X"
            // and "A Tag : Y", "A Tag : Y" comes first and wins.
            fallbackTipos.Sort((a, b) => string.Compare(a.nome, b.nome, StringComparison.OrdinalIgnoreCase));
            // The chosen symbol goes into _tipoUnico and the method returns true, even though the
            // effective family itself was not found.
            _tipoUnico = fallbackTipos[0].sym;

            if (_Mostrar(true))
            {
                _Alerta($"A família \"{_famEfetiva}\" não está neste projeto; " +
                    $"as colunas vão usar \"{fallbackTipos[0].nome}\". " +
                    "Para usar outra, carregue-a no projeto ou escolha outra em Preferências.",
                    AVISO_FAMILIA_FALLBACK_TITULO);
            }

            return true;
        }

        // Carrega o .rfa da família de tag pelo nome quando ela ainda não está no projeto.
        // Silencioso em erro.
        private void _TentarCarregarFamiliaPorNome(string nomeFamilia)
        {
            // A null document or blank name returns at once and marks nothing as tried.
            if (_doc == null || string.IsNullOrWhiteSpace(nomeFamilia)) return;

            // Não recarrega a mesma família a cada chamada no mesmo projeto.
            // O token inclui o lote: duas execuções sobre o mesmo projeto são execuções diferentes,
            // cada uma com a sua carga.
            var _tok = Artemis.BackEnd.Detalhamento.GravacaoTagPecaAcessorio.CacheLoteTeste + "|"
                + (_doc.PathName ?? _doc.Title);
            // The token is the batch marker plus the document path, or the title when the path is
            // null; a change of either empties the set of names already tried.
            if (_famTentadasToken != _tok)
            {
                _famTentadas.Clear();
                _famTentadasToken = _tok;
            }
            // fora de lote nunca reaproveita a tentativa
            if (!string.IsNullOrEmpty(Artemis.BackEnd.Detalhamento.GravacaoTagPecaAcessorio.CacheLoteTeste)
                && !_famTentadas.Add(nomeFamilia))
                return;

            // Within a batch the name is already marked as tried at this point, so a load that
            // fails below is not retried for the same batch and document.
            try
            {
                // A family already in the document, matched case-insensitively, needs no load. If
                // the scan throws, the method goes on and tries to load.
                foreach (Family f in new FilteredElementCollector(_doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>())
                {
                    if (string.Equals(f.Name, nomeFamilia, StringComparison.OrdinalIgnoreCase))
                        return;
                }
            }
            catch { }

            // A non-null reason blocks the load and is logged. If the check itself throws, the
            // reason stays null and loading goes ahead.
            string naoCarregarAvulsa = null;
            try { naoCarregarAvulsa = Artemis.Shared.PreparoFamilias.MotivoParaNaoCarregarAvulsa(_doc, nomeFamilia); }
            catch { }
            if (naoCarregarAvulsa != null)
            {
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [FAMILIA] NAO RECARREGADA '" + nomeFamilia + "': " + naoCarregarAvulsa); } catch { }
                return;
            }

            string PLUGIN_FAMILIAS_DIR = null;
            try
            {
                var asmDir = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(asmDir))
                    PLUGIN_FAMILIAS_DIR = System.IO.Path.Combine(asmDir, "Families");
            }
            catch { }
            string pastaConf = null;
            try
            {
                pastaConf = Artemis.FrontEnd.Shared.ArtemisConfig.GetRaw("pasta_familias", "");
            }
            catch { }
            // Folders are searched in this order: a Families folder next to the running assembly,
            // Artemis\Familias under ApplicationData, the configured pasta_familias, then a fixed
            // absolute path. Null or missing folders are skipped.
            string[] pastasBusca = new[]
            {
                PLUGIN_FAMILIAS_DIR,
                System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "Familias"),
                pastaConf,
                @"W:\Meu Drive\Artemis\Artemis\Families",
            };

            string rfaCaminho = null;
            // Primeiro o .rfa do usuário, na versão do Revit deste projeto.
            if (!Artemis.Shared.PreparoFamiliasRegra.EhFamiliaDeFabrica(nomeFamilia))
            {
                try
                {
                    int naoCarreg;
                    string versaoRevit;
                    var daConta = Artemis.Shared.PreparoFamilias.AcharRfaDoUsuario(
                        nomeFamilia, Artemis.FrontEnd.Shared.VersaoArquivoRevit.VersaoHost(_doc), out naoCarreg, out versaoRevit);
                    if (daConta != null && naoCarreg > 0) rfaCaminho = daConta;
                    else if (daConta == null && versaoRevit != null)
                        Artemis.BackEnd.Detalhamento.BatchLog.Log("  [FAMILIA] '" + nomeFamilia + "' guardada so no Revit "
                            + versaoRevit + " (posterior a este): procurando nas outras pastas");
                }
                catch { }
            }
            // The first folder with a match wins. An exact file name is checked before a
            // case-insensitive scan of the folder's top-level .rfa files, so "TagCol" also matches
            // "tagcol.rfa".
            foreach (string pasta in pastasBusca)
            {
                if (rfaCaminho != null) break;
                if (string.IsNullOrEmpty(pasta) || !System.IO.Directory.Exists(pasta)) continue;

                string tentativa = System.IO.Path.Combine(pasta, $"{nomeFamilia}.rfa");
                if (System.IO.File.Exists(tentativa))
                {
                    rfaCaminho = tentativa;
                    break;
                }

                // Aceita o nome do arquivo com maiúsculas/minúsculas diferentes.
                try
                {
                    foreach (string arq in System.IO.Directory.GetFiles(pasta, "*.rfa",
                                 System.IO.SearchOption.TopDirectoryOnly))
                    {
                        if (string.Equals(System.IO.Path.GetFileNameWithoutExtension(arq), nomeFamilia,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            rfaCaminho = arq;
                            break;
                        }
                    }
                }
                catch { }

                if (rfaCaminho != null) break;
            }

            // With no file found, the method returns without a log entry or any change to the
            // document.
            if (rfaCaminho == null) return; // família ausente no projeto e sem .rfa em nenhuma pasta

            // Um .rfa de versão posterior à do documento não é carregado.
            try
            {
                int veq, vdoc;
                // A file saved by a later Revit version is logged and skipped. If the version
                // check throws, loading goes ahead.
                if (Artemis.FrontEnd.Shared.VersaoArquivoRevit.EhDeVersaoPosterior(rfaCaminho, _doc, out veq, out vdoc))
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                        "  [FAMILIA] PULADA '{0}': incompativel com esta versao do Revit (salva no {1}, este e {2}) — {3}",
                        nomeFamilia, veq, vdoc, rfaCaminho));
                    return;
                }
            }
            catch { }

            // The loading screen's priority is started before the load and ended in finally, so it
            // ends even when LoadFamily throws.
            Artemis.FrontEnd.TelaCarregamento.TelaCarregamentoPage telaFam = DetalharVistas.Detalhamento.TelaDoLote;
            try { telaFam?.IniciarPrioridadeCarga(); }
            catch { }
            try
            {
                // The load runs in its own transaction, which is committed only when LoadFamily
                // returns true and rolled back otherwise.
                using (var tx = new Autodesk.Revit.DB.Transaction(_doc, "RaltaTix — Carregar Familia '" + nomeFamilia + "'"))
                {
                    tx.Start();
                    Autodesk.Revit.DB.Family loaded;
                    if (_doc.LoadFamily(rfaCaminho, new Artemis.FrontEnd.Shared.FamilyLoadOptions(), out loaded))
                        tx.Commit();
                    else
                        tx.RollBack();
                }
            }
            catch (Exception) { }
            finally
            {
                if (telaFam != null)
                {
                    try { telaFam.EncerrarPrioridadeCarga(); }
                    catch { }
                    try
                    {
                        Artemis.BackEnd.Detalhamento.BatchLog.Log(
                            "  [PRIORIDADE] 05.1(familia '" + nomeFamilia + "'): " + telaFam.UltimoMotivoPrioridade);
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Delegates directly to MapeamentoColunaLegado.DisciplinaPorTexto.
        /// </summary>
        static string _DisciplinaPorTexto(string texto)
        {
            return Artemis.FrontEnd.Shared.MapeamentoColunaLegado.DisciplinaPorTexto(texto);
        }

        /// <summary>
        /// FormD decomposition splits accented letters into a base letter plus combining marks.
        /// Dropping NonSpacingMark characters keeps the base letters, and the result is lowercased:
        /// "Água Fria" becomes "agua fria". Null or empty input gives "".
        /// </summary>
        static string _SemAcentos(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string normalizado = s.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(normalizado.Length);
            foreach (char c in normalizado)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Delegates directly to MapeamentoColunaLegado.IdentificarDisciplina.
        /// </summary>
        string IdentificarDisciplina(string classif, string sistema)
        {
            return Artemis.FrontEnd.Shared.MapeamentoColunaLegado.IdentificarDisciplina(classif, sistema);
        }

        // Tipo de tag configurado ausente: registra e devolve null, sem substituir por outro tipo.
        FamilySymbol _InterromperPorTipoAusente(TuboEntry entrada, string label, string tipoConfigurado)
        {
            // When _symSemEfeito is set, the method returns null at once, with no log or debug
            // output.
            if (_symSemEfeito) return null;
            // registra a ausência uma vez por tipo configurado
            if (_escolhaJaLogada.Add("ausente|" + tipoConfigurado))
                Artemis.BackEnd.Detalhamento.EscolhaConfigurada.LogarAusencia(tipoConfigurado,
                    "tipo de tag de coluna para o sistema", "entre os tipos carregados neste projeto");
            // Unlike the absence log, which is written once per configured type, this debug line
            // is appended on every call, one per tube.
            try
            {
                string dbg = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "debug_detalhar.txt");
                Artemis.BackEnd.Detalhamento.DiarioDepuracao.Anexar(dbg,
                    $"  INTERROMPIDO tubo {entrada.el.Id.ValorId()} sist='{entrada.sistema}' fam='{entrada.familiaTubo}' " +
                    $"disc='{entrada.disciplina}' {label} — tipo configurado '{tipoConfigurado}' ausente; nada substituido\n");
            }
            catch { }
            // Null tells the caller no tag type is available for this tube; no other type is put
            // in its place.
            return null;
        }
    }
}
