/*
 * Sets up one arrowhead type in a Revit document and points the leader arrowhead of each
 * qualifying tag family type at it. Garantir, GarantirColuna and GarantirTubo all funnel into
 * _Garantir, with flags choosing peca/acessorio, column or tube handling, and each of them catches
 * and logs any exception. _Garantir gathers the families of the symbols to be placed and filters
 * them through TagConexaoPadrao gates. It then finds or duplicates the arrowhead type, corrects
 * its style, fill and size, sets each symbol inside one transaction, and re-reads the document to
 * log what actually stuck. A static, lock-guarded dictionary remembers failed writes per document
 * and category key, so later calls skip the transaction until LimparMemoria clears it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Ponta de seta do texto das tags de peca, de acessorio, de coluna e de tubo. A ponta de
    /// seta e um tipo do documento ("Ponto Final - RaltaTix"): ajusta esse tipo (estilo,
    /// preenchimento e tamanho) e aponta para ele cada FamilySymbol das familias RaltaTix que
    /// vao ser lancadas. Erro em qualquer passo so e registrado no log: as tags continuam
    /// sendo lancadas.
    /// </summary>
    public static class PontaDeSetaTagPecaAcessorio
    {
        /// <summary>
        /// Undo name used by _Garantir when the column flag is set, instead of NomeTransacao(cat).
        /// </summary>
        public const string NOME_TRANSACAO_COLUNA = "RaltaTix - Ponta de seta da tag de coluna";
        /// <summary>
        /// Batch key for column tags. It is cast to CategoriaTagRaltaTix only to build the failure
        /// key, so it must not equal any real category value. Otherwise a column failure would
        /// block peca or acessorio writes too.
        /// </summary>
        private const int CHAVE_LOTE_COLUNA = 99;
        /// <summary>
        /// Undo name used when the tube flag is set; the tube check comes first, so it wins over
        /// the column name if both flags were true.
        /// </summary>
        public const string NOME_TRANSACAO_TUBO = "RaltaTix - Ponta de seta da tag de tubo";
        /// <summary>
        /// Batch key for tube tags. It follows the same rule as CHAVE_LOTE_COLUNA: it must differ
        /// from 99 and from every real category value, or tube failures would share a key with
        /// other batches.
        /// </summary>
        private const int CHAVE_LOTE_TUBO = 98;

        /// <summary>
        /// Documentos/categorias em que a escrita da ponta de seta ja falhou nesta sessao, com
        /// a hora e o motivo da ultima falha.
        /// </summary>
        private static readonly Dictionary<string, string> _falhouNoLote =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards every read and write of _falhouNoLote, because the dictionary is static and
        /// shared by all calls, and Dictionary is not safe for concurrent use.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Esquece as falhas registradas: a escrita volta a ser tentada na proxima chamada.
        /// </summary>
        public static void LimparMemoria()
        {
            lock (_lock)
            {
                // After this, the next _Garantir call for any document finds no recorded failure,
                // so the PularNoLote check lets it open a transaction again.
                _falhouNoLote.Clear();
            }
        }

        /// <summary>
        /// Nome da transacao (slot de Undo) da ponta de seta para a categoria.
        /// </summary>
        public static string NomeTransacao(CategoriaTagRaltaTix cat)
        {
            // Any value other than Acessorio gets the peca name. Column and tube runs never reach
            // this, because _Garantir picks their own constants first.
            return cat == CategoriaTagRaltaTix.Acessorio ? "RaltaTix - Ponta de seta da tag de acessorio" : "RaltaTix - Ponta de seta da tag de peca";
        }

        /// <summary>
        /// A familia le QUALQUER um dos GUIDs do conjunto de parametros da categoria cat.
        /// </summary>
        public static bool FamiliaLeGuidDaCategoria(IEnumerable<Guid> guidsDaFamilia, CategoriaTagRaltaTix cat)
        {
            // A null sequence means no GUIDs were read for the family, so it cannot match.
            if (guidsDaFamilia == null)
            {
                return false;
            }
            // The category's GUID set is rebuilt on every call from
            // TagParametroRaltaTix.Campos(cat), one GUID per field.
            HashSet<Guid> guidCategoria = new HashSet<Guid>();
            try
            {
                foreach (CampoTagRaltaTix c in TagParametroRaltaTix.Campos(cat))
                {
                    guidCategoria.Add(TagParametroRaltaTix.Guid(cat, c));
                }
            }
            catch
            {
                // If listing the fields or looking up a GUID throws, the family is treated as not
                // reading the category. The caller then falls back on the name-based gate.
                return false;
            }
            // Returns at the first GUID found in the category set. An empty sequence ends up as
            // false.
            foreach (Guid g in guidsDaFamilia)
            {
                if (guidCategoria.Contains(g))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>GUIDs de parametro que um ResultadoGarantirParametrosTag registrou para uma familia pelo nome dela (lista vazia quando nao ha).</summary>
        public static List<Guid> GuidsDaFamilia(ResultadoGarantirParametrosTag garantir, string nomeFamilia)
        {
            List<Guid> guids;
            // Each link in the chain (result, its dictionary, the name, the stored list) may be
            // null. Any null gives a fresh empty list, so callers can always enumerate the result.
            if (garantir != null && garantir.GuidsPorFamilia != null && nomeFamilia != null && garantir.GuidsPorFamilia.TryGetValue(nomeFamilia, out guids) && guids != null)
            {
                return guids;
            }
            return new List<Guid>();
        }

        /// <summary>
        /// Ponta de seta das tags de peca ou de acessorio.
        /// </summary>
        public static void Garantir(Document doc, CategoriaTagRaltaTix cat, IList<FamilySymbol> simbolosQueLancam, ResultadoGarantirParametrosTag garantir, System.Action<string> log)
        {
            try
            {
                // Both flags are false, so cat decides the family name, the transaction name and
                // the failure key.
                _Garantir(doc, cat, false, false, simbolosQueLancam, garantir, null, log);
            }
            catch (System.Exception errGeral)
            {
                // Nothing is rethrown: the caller goes on placing tags whether or not the
                // arrowhead was set.
                _Log(log, "falhou (ignorado - as tags sao lancadas assim mesmo): " + errGeral.GetType().Name + ": " + errGeral.Message);
            }
        }

        /// <summary>
        /// Ponta de seta das tags de coluna. guidsPorFamilia da os GUIDs de parametro lidos de
        /// cada familia pelo nome dela.
        /// </summary>
        public static void GarantirColuna(Document doc, IList<FamilySymbol> simbolosQueLancam, IDictionary<string, List<Guid>> guidsPorFamilia, System.Action<string> log)
        {
            try
            {
                // Peca is passed only to fill the parameter. With coluna true, the failure key
                // uses CHAVE_LOTE_COLUNA and the family name and transaction name are the column
                // ones. GUIDs come from guidsPorFamilia instead of a
                // ResultadoGarantirParametrosTag.
                _Garantir(doc, CategoriaTagRaltaTix.Peca, true, false, simbolosQueLancam, null, guidsPorFamilia, log);
            }
            catch (System.Exception errGeral)
            {
                _Log(log, "falhou (ignorado - as tags sao lancadas assim mesmo): " + errGeral.GetType().Name + ": " + errGeral.Message);
            }
        }

        /// <summary>
        /// Ponta de seta das tags de tubo: a familia so e reconhecida pelo nome.
        /// </summary>
        public static void GarantirTubo(Document doc, IList<FamilySymbol> simbolosQueLancam, System.Action<string> log)
        {
            try
            {
                // Neither GUID source is passed, because tube families are accepted by name alone:
                // _Garantir never reads GUIDs when tubo is true.
                _Garantir(doc, CategoriaTagRaltaTix.Peca, false, true, simbolosQueLancam, null, null, log);
            }
            catch (System.Exception errGeral)
            {
                _Log(log, "falhou (ignorado - as tags sao lancadas assim mesmo): " + errGeral.GetType().Name + ": " + errGeral.Message);
            }
        }

        /// <summary>
        /// A familia le QUALQUER um dos parametros-alvo da coluna (GUID_COLUNA novo, GUID_COLUNA_LEGADA
        /// antigo).
        /// </summary>
        public static bool FamiliaLeGuidDaColuna(IEnumerable<Guid> guidsDaFamilia)
        {
            if (guidsDaFamilia == null)
            {
                return false;
            }
            // Matching either the current or the legacy column GUID is enough. Null or empty input
            // returns false.
            foreach (Guid g in guidsDaFamilia)
            {
                if (g == TagParametroRaltaTix.GUID_COLUNA || g == TagParametroRaltaTix.GUID_COLUNA_LEGADA)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// GUIDs registrados para a familia de coluna pelo nome dela (lista vazia quando nao ha).
        /// </summary>
        private static List<Guid> _GuidsDaFamiliaColuna(IDictionary<string, List<Guid>> guidsPorFamilia, string nome)
        {
            List<Guid> guids;
            // This does the same null-tolerant lookup as GuidsDaFamilia, but over the dictionary
            // passed to GarantirColuna.
            if (guidsPorFamilia != null && nome != null && guidsPorFamilia.TryGetValue(nome, out guids) && guids != null)
            {
                return guids;
            }
            return new List<Guid>();
        }

        /// <summary>
        /// Emissao de texto segura: qualquer falha do log nunca derruba o lote.
        /// </summary>
        private static void _Log(System.Action<string> log, string s)
        {
            try
            {
                // The null check lets callers pass no logger; the catch keeps a throwing logger
                // from ending the run.
                if (log != null) log.Invoke(s);
            }
            catch
            {
                // Ignorado de proposito: falha do log nao interrompe o trabalho.
            }
        }

        /// <summary>Chave do documento+categoria (coluna e tubo com chave propria).</summary>
        private static string _ChaveDoc(Document doc, CategoriaTagRaltaTix cat, bool coluna, bool tubo)
        {
            // The column or tube batch key replaces the category in the key. For example,
            // tubo=true gives 98, coluna=true gives 99, and otherwise it is (int)cat, with tubo
            // checked first.
            return _ChaveDoc(doc, (CategoriaTagRaltaTix)(tubo ? CHAVE_LOTE_TUBO : coluna ? CHAVE_LOTE_COLUNA : (int)cat));
        }

        /// <summary>Chave do documento+categoria: PathName ou, para arquivo sem nome, o titulo.</summary>
        private static string _ChaveDoc(Document doc, CategoriaTagRaltaTix cat)
        {
            string path = null;
            // Reading PathName may throw, for example on an invalid document. That case is treated
            // like an unsaved file.
            try { path = doc.PathName; } catch { }
            if (string.IsNullOrEmpty(path))
            {
                string titulo = null;
                try { titulo = doc.Title; } catch { }
                // Unsaved documents are keyed by title, so two unsaved files with the same title
                // share failure entries. With a title of "Projeto1" and column key 99, the key is
                // "(sem arquivo) Projeto1|99".
                path = "(sem arquivo) " + (titulo ?? "?");
            }
            return path + "|" + ((int)cat);
        }

        /// <summary>Guarda que a escrita da ponta de seta falhou neste documento/categoria.</summary>
        private static void _MarcarFalha(Document doc, CategoriaTagRaltaTix cat, bool coluna, bool tubo, string motivo)
        {
            try
            {
                // Invariant culture keeps the time text the same whatever the user's locale; it
                // only shows up in later log lines.
                string hora = System.DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                lock (_lock)
                {
                    // The indexer overwrites any earlier entry, so only the newest time and reason
                    // are kept per key.
                    _falhouNoLote[_ChaveDoc(doc, cat, coluna, tubo)] = hora + " " + motivo;
                }
            }
            catch
            {
                // Ignorado de proposito: a marca e so uma economia de transacao na chamada seguinte.
            }
        }

        /// <summary>
        /// One instance is created per _Garantir call and attached to its transaction. Its counters
        /// are read after Commit to explain a rejected commit and to report deleted warnings.
        /// </summary>
        private sealed class PreprocessadorDaSeta : IFailuresPreprocessor
        {
            public int Avisos;
            public int Erros;
            public string PrimeiroErro;

            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                bool erroDuro = false;
                try
                {
                    foreach (FailureMessageAccessor fm in fa.GetFailureMessages())
                    {
                        FailureSeverity sev = FailureSeverity.None;
                        // If the severity can't be read it stays None, so the message is neither
                        // deleted nor counted.
                        try { sev = fm.GetSeverity(); } catch { }
                        if (sev == FailureSeverity.Warning)
                        {
                            // Avisos sao apagados e contados.
                            try
                            {
                                fa.DeleteWarning(fm);
                                Avisos++;
                            }
                            catch
                            {
                                // Ignorado de proposito: aviso que nao der para apagar fica na lista.
                            }
                            continue;
                        }
                        // Only the text of the first hard error is kept, so the log stays one line
                        // long. Later errors only increase Erros.
                        if (sev == FailureSeverity.Error || sev == FailureSeverity.DocumentCorruption)
                        {
                            Erros++;
                            erroDuro = true;
                            if (PrimeiroErro == null)
                            {
                                try { PrimeiroErro = fm.GetDescriptionText(); } catch { PrimeiroErro = "?"; }
                            }
                        }
                    }
                }
                catch
                {
                    // Ignorado de proposito: a confirmacao final da transacao diz se ela deu certo.
                }
                // ProceedWithRollBack makes Revit undo the transaction, so Commit returns a status
                // other than Committed and _Garantir logs and records the failure. Continue lets
                // the commit proceed once the warnings are gone.
                return erroDuro ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }

        private static void _Garantir(Document doc, CategoriaTagRaltaTix cat, bool coluna, bool tubo, IList<FamilySymbol> simbolosQueLancam, ResultadoGarantirParametrosTag garantir, IDictionary<string, List<Guid>> guidsColuna, System.Action<string> log)
        {
            // This label is used only in log text. tubo is tested before coluna, so a call with
            // both flags logs as "tubo".
            string nomeCategoria = tubo ? "tubo" : coluna ? "coluna" : cat == CategoriaTagRaltaTix.Acessorio ? "acessorio" : "peca";
            if (doc == null)
            {
                _Log(log, "documento nulo - 0 escritas");
                return;
            }

            // Familias (sem repeticao) dos simbolos que vao ser lancados.
            List<Family> familias = new List<Family>();
            // Despite its name, this set holds family ids, so symbols from the same family add
            // that family only once. If an id can't be read, -1 is used, and only the first such
            // family is kept.
            HashSet<long> simbolosVistos = new HashSet<long>();
            if (simbolosQueLancam != null)
            {
                foreach (FamilySymbol sym in simbolosQueLancam)
                {
                    if (sym == null)
                    {
                        continue;
                    }
                    Family fam = null;
                    try
                    {
                        // Deleted or invalid symbols are skipped quietly, since reading Family
                        // from them could throw.
                        if (sym.IsValidObject) fam = sym.Family;
                    }
                    catch
                    {
                        fam = null;
                    }
                    if (fam != null)
                    {
                        long idFam2 = -1;
                        try { idFam2 = fam.Id.ValorId(); } catch { }
                        if (simbolosVistos.Add(idFam2)) familias.Add(fam);
                    }
                }
            }
            // Exits before any collector or transaction when there is nothing to place.
            if (familias.Count == 0)
            {
                _Log(log, "nenhuma familia de tag de " + nomeCategoria + " a lancar - 0 escritas");
                return;
            }

            // guidLido only decides whether the diagnostic text says the GUIDs were not read. Tube
            // runs count as read because they never use GUIDs.
            bool guidLido = tubo || (coluna ? (guidsColuna != null && guidsColuna.Count > 0) : garantir != null && garantir.GuidsPorFamilia != null && garantir.GuidsPorFamilia.Count > 0);

            // nomeFamilia is used only in the log message for skipped third-party families.
            string nomeFamilia = tubo ? "RaltaTix - Tubo em Planta"
                : (coluna ? "RaltaTix - Tag Coluna" : TagConexaoPadrao.NomeFamiliaPadrao(cat));

            List<FamilySymbol> simbolos = new List<FamilySymbol>();
            // Symbols of the accepted families, deduplicated by symbol id. These are all types of
            // each family, not only the symbols passed in.
            HashSet<long> vistos = new HashSet<long>();

            // Familias aceitas (entraram) e familias de terceiros (pulados), com o diagnostico.
            List<string> entraram = new List<string>();
            List<string> pulados = new List<string>();
            foreach (Family fam in familias)
            {
                string nome = "?";
                try { nome = fam.Name; } catch { }
                bool soNomeDaColuna = tubo;
                // Tube runs never test GUIDs. Column runs look for the column GUIDs, and other
                // runs look for any GUID of the category, all keyed by family name.
                bool guidColuna = soNomeDaColuna ? false : (coluna ? FamiliaLeGuidDaColuna(_GuidsDaFamiliaColuna(guidsColuna, nome)) : FamiliaLeGuidDaCategoria(GuidsDaFamilia(garantir, nome), cat));
                // The gate result combines the family name with the GUID result. SetaSeAplica then
                // decides whether the family gets the arrowhead.
                PortaoSetaDaFamilia portao = tubo ? TagConexaoPadrao.PortaoDaSetaDoTubo(nome) : (coluna ? TagConexaoPadrao.PortaoDaSetaDaColuna(nome, guidColuna) : TagConexaoPadrao.PortaoDaSetaDaCategoria(cat, nome, guidColuna));
                string diagSeta = tubo ? "so pelo nome" : (guidColuna ? "com" : "sem") + " GUID RaltaTix de " + nomeCategoria + (guidLido ? "" : (coluna ? " - GUIDs NAO lidos (o 05.1.03 nao leu as familias)" : " - GUIDs NAO lidos (o Garantir D-012 nao leu as familias)"));
                if (!TagConexaoPadrao.SetaSeAplica(portao))
                {
                    pulados.Add("'" + nome + "' (" + diagSeta + ")");
                    continue;
                }
                // The log label follows the gate: the legacy name, the expected name, or a GUID
                // match under a different name.
                entraram.Add("'" + nome + "' (" + (portao == PortaoSetaDaFamilia.NomeLegado ? "pelo nome (legada), " + diagSeta : portao == PortaoSetaDaFamilia.PeloNome ? "pelo nome, " + diagSeta : "pelo GUID, com outro nome") + ")");
                try
                {
                    foreach (ElementId symId in fam.GetFamilySymbolIds())
                    {
                        FamilySymbol s = doc.GetElement(symId) as FamilySymbol;
                        if (s == null || !s.IsValidObject)
                        {
                            continue;
                        }
                        long idSym = s.Id.ValorId();
                        if (vistos.Add(idSym))
                        {
                            simbolos.Add(s);
                        }
                    }
                }
                catch
                {
                    // Ignorado de proposito: com a familia aceita, seguimos com os simbolos ja obtidos.
                }
            }

            if (pulados.Count > 0)
            {
                // One line lists every skipped family with its GUID diagnosis. No write is done
                // for them.
                _Log(log, "familia(s) de tag de " + nomeCategoria + " de terceiros: " + string.Join(", ", pulados) + "; nome diferente de '" + nomeFamilia + "' (o GUID nao basta) - ponta de seta nao alterada (0 escritas)");
            }
            // If every family was skipped, there is nothing to change, and the skip line above is
            // the only output.
            if (entraram.Count == 0)
            {
                return;
            }
            string nomesEntraram = string.Join(", ", entraram);

            // Tipos de ponta de seta do documento.
            string origemColeta;
            // origemColeta records which collector produced the list and whether it threw, so an
            // empty result can be explained in the log.
            List<ElementType> candidatos = _ColetarTiposDePontaDeSeta(doc, out origemColeta);
            if (candidatos.Count == 0)
            {
                // Without any arrowhead type there is nothing to duplicate the shared type from,
                // so no transaction is opened.
                _Log(log, "familia(s) RaltaTix de " + nomeCategoria + " " + nomesEntraram + ": o documento tem 0 tipos de ponta de seta (" + origemColeta + ") - nao ha de onde duplicar 'Ponto Final - RaltaTix' (0 escritas)");
                return;
            }
            List<string> nomesCandidatos = new List<string>(candidatos.Count);
            // Filled in step with nomesCandidatos, so index i in both lists and in candidatos
            // refers to the same type. Unreadable names or values stay null.
            List<int?> valoresCandidatos = new List<int?>(candidatos.Count);
            foreach (ElementType ct in candidatos)
            {
                string nc = null;
                try { nc = ct.Name; } catch { }
                nomesCandidatos.Add(nc);
                valoresCandidatos.Add(_LerInteiro(ct, BuiltInParameter.ARROW_TYPE));
            }
            // A negative index means the document has no "Ponto Final - RaltaTix" type yet, so it
            // will be duplicated inside the transaction.
            int idx = TagConexaoPadrao.IndiceDoTipoSeta(nomesCandidatos);
            // candidatos is sorted by id, so idx points to the same element on every run over an
            // unchanged document.
            ElementType tipoHostExistente = idx >= 0 ? candidatos[idx] : null;

            bool jaExistia = tipoHostExistente != null;
            // A type that does not exist yet is assumed to need every correction. Once it has been
            // duplicated, the real corrections are read from the copy.
            CorrecaoTipoSeta correcoesFuturas = jaExistia ? _CorrecoesDoTipo(tipoHostExistente) : CorrecaoTipoSeta.Todos;
            // -1 stands for "no type yet". Symbol decisions before the transaction compare against
            // it.
            long idTipoVivo = jaExistia ? tipoHostExistente.Id.ValorId() : -1;

            int aAjustar = 0;
            foreach (FamilySymbol s in simbolos)
            {
                // This count only serves the early exit and the skip log. Symbols are decided
                // again inside the transaction against the real type id.
                if (_AcaoSetaNoSimbolo(s, idTipoVivo) == AcaoSetaNoTipoDeTag.Ajustar)
                {
                    aAjustar++;
                }
            }

            // Tipo ja conforme e nenhum simbolo a ajustar: so relido, sem transacao.
            if (jaExistia && correcoesFuturas == CorrecaoTipoSeta.Nenhum && aAjustar == 0)
            {
                // These recounts only feed the log line. In this branch nothing is written, no
                // transaction is opened and the failure memory is not touched.
                int conformesSemTransacao = 0;
                int semParametroSemTransacao = 0;
                int somenteLeituraSemTransacao = 0;
                foreach (FamilySymbol s in simbolos)
                {
                    AcaoSetaNoTipoDeTag acao = _AcaoSetaNoSimbolo(s, idTipoVivo);
                    if (acao == AcaoSetaNoTipoDeTag.JaConforme)
                    {
                        conformesSemTransacao++;
                    }
                    else if (acao == AcaoSetaNoTipoDeTag.SemParametro)
                    {
                        semParametroSemTransacao++;
                    }
                    else if (acao == AcaoSetaNoTipoDeTag.SomenteLeitura)
                    {
                        somenteLeituraSemTransacao++;
                    }
                }
                _Log(log, "familia(s) RaltaTix de " + nomeCategoria + " " + nomesEntraram + ": tipo 'Ponto Final - RaltaTix' " + TagConexaoPadrao.TextoEstadoDoTipo(true, CorrecaoTipoSeta.Nenhum) + " (id " + idTipoVivo + "); " + simbolos.Count + " tipo(s) das familias: 0 ajustado(s), " + conformesSemTransacao + " ja com a seta, " + semParametroSemTransacao + " sem o parametro, " + somenteLeituraSemTransacao + " somente leitura - sem transacao");
                return;
            }

            // Pula se a escrita ja falhou para este documento/categoria.
            string jaFalhou = null;
            // The lookup is done under the lock, but the decision after it is not. A failure
            // recorded by another thread in between is only seen on a later call.
            lock (_lock)
            {
                _falhouNoLote.TryGetValue(_ChaveDoc(doc, cat, coluna, tubo), out jaFalhou);
            }
            // PularNoLote is asked with the batch policy and whether a failure is recorded. When
            // it says skip, nothing is written and the remaining work is only reported.
            if (TagConexaoPadrao.PularNoLote(PoliticaEscrita.EmLote, jaFalhou != null))
            {
                _Log(log, "familia(s) RaltaTix de " + nomeCategoria + ": a escrita ja falhou neste lote (" + jaFalhou + ") - sem nova transacao nesta vista (" + aAjustar + " tipo(s) das familias ainda a ajustar); as tags sao lancadas assim mesmo");
                return;
            }

            string nomeTransacao = tubo ? NOME_TRANSACAO_TUBO : (coluna ? NOME_TRANSACAO_COLUNA : NomeTransacao(cat));

            string baseDuplicada = null;
            // For an existing type this starts as its current corrections. For a new type it is
            // replaced from the duplicate before anything is written.
            CorrecaoTipoSeta correcoesResiduais = correcoesFuturas;
            int escritasNoTipo = 0;
            int ajustes = 0; int jaConformes = 0; int semParametro = 0; int somenteLeitura = 0; int falhas = 0;
            ElementId idTipoCriado = null;

            // Created outside the using block so its counters can still be read after the
            // transaction ends.
            PreprocessadorDaSeta preproc = new PreprocessadorDaSeta();
            using (Transaction t = new Transaction(doc, nomeTransacao))
            {
                try
                {
                    t.Start();

                    // Avisos apagados no pre-processador; erro duro desfaz a transacao.
                    try
                    {
                        FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                        fho.SetFailuresPreprocessor(preproc);
                        // Clearing failures after a rollback means errors from a rejected commit
                        // are dropped instead of being left for Revit to show.
                        fho.SetClearAfterRollback(true);
                        t.SetFailureHandlingOptions(fho);
                    }
                    catch (System.Exception errFho)
                    {
                        _Log(log, "aviso: opcoes de falha da transacao nao aplicadas (" + errFho.GetType().Name + ": " + errFho.Message + ") - um erro do Revit pode abrir janela");
                    }

                    if (!jaExistia)
                    {
                        // The base is picked from the ARROW_TYPE values read earlier. Because
                        // those values are index-aligned with candidatos, the returned index
                        // addresses the matching type.
                        int baseIdx = TagConexaoPadrao.IndiceDaBaseParaDuplicar(valoresCandidatos);
                        ElementType tipoBase = candidatos[baseIdx];
                        try { baseDuplicada = tipoBase.Name; } catch { baseDuplicada = "?"; }
                        // Duplicate creates the new type inside the open transaction, so a
                        // rollback removes it again.
                        tipoHostExistente = tipoBase.Duplicate("Ponto Final - RaltaTix");
                        if (tipoHostExistente == null)
                        {
                            // An explicit rollback before return; the using block then only
                            // disposes the transaction.
                            t.RollBack();
                            _Log(log, "familia(s) RaltaTix de " + nomeCategoria + ": Duplicate de '" + baseDuplicada + "' devolveu null - nada gravado; as tags sao lancadas assim mesmo");
                            _MarcarFalha(doc, cat, coluna, tubo, "Duplicate devolveu null");
                            return;
                        }
                        correcoesResiduais = _CorrecoesDoTipo(tipoHostExistente);
                    }
                    idTipoCriado = tipoHostExistente.Id;
                    // Only the corrections still needed are written. The return value counts
                    // writes Revit refused and goes into the log and into TentativaDaSetaFalhou.
                    escritasNoTipo = _AplicarCorrecoesNoTipo(doc, tipoHostExistente, correcoesResiduais);
                    long idRecemCriado = idTipoCriado.ValorId();
                    for (int si = 0; si < simbolos.Count; si++)
                    {
                        FamilySymbol s = simbolos[si];
                        // Each symbol is decided again against the id of the type that now exists.
                        // For a duplicated type this differs from the -1 used before the
                        // transaction.
                        AcaoSetaNoTipoDeTag acaoSimb = _AcaoSetaNoSimbolo(s, idRecemCriado);
                        if (acaoSimb == AcaoSetaNoTipoDeTag.JaConforme)
                        {
                            jaConformes++;
                        }
                        else if (acaoSimb == AcaoSetaNoTipoDeTag.SemParametro)
                        {
                            semParametro++;
                        }
                        else if (acaoSimb == AcaoSetaNoTipoDeTag.SomenteLeitura)
                        {
                            somenteLeitura++;
                        }
                        else if (acaoSimb != AcaoSetaNoTipoDeTag.Ajustar)
                        {
                            // Any action other than the four handled ones counts as a failure, as
                            // does a Set that returns false or throws.
                            falhas++;
                        }
                        else
                        {
                            bool aplicouDirecto = false;
                            try
                            {
                                Parameter pTag = s.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD);
                                // The arrowhead parameter is a type-level element id, so setting
                                // it on the symbol changes every tag of that type, including ones
                                // already placed.
                                aplicouDirecto = pTag != null && pTag.Set(idTipoCriado);
                            }
                            catch
                            {
                                aplicouDirecto = false;
                            }
                            if (aplicouDirecto)
                            {
                                ajustes++;
                            }
                            else
                            {
                                falhas++;
                            }
                        }
                    }
                    // A hard error turned into rollback by PreprocessadorDaSeta appears here as a
                    // status other than Committed.
                    TransactionStatus commitStatus = t.Commit();
                    if (commitStatus != TransactionStatus.Committed)
                    {
                        _Log(log, "familia(s) RaltaTix de " + nomeCategoria + ": transacao '" + nomeTransacao + "' nao confirmada (status " + commitStatus + "; " + preproc.Erros + " erro(s) do Revit" + (preproc.PrimeiroErro != null ? " - '" + preproc.PrimeiroErro + "'" : "") + ", " + preproc.Avisos + " aviso(s) apagado(s)) - nada gravado; as tags sao lancadas assim mesmo");
                        // Recording the failure makes later calls with the same key skip the
                        // transaction (see the check at PularNoLote) until LimparMemoria.
                        _MarcarFalha(doc, cat, coluna, tubo, "status " + commitStatus + ", " + preproc.Erros + " erro(s) do Revit");
                        return;
                    }
                }
                catch (System.Exception errGravar)
                {
                    try
                    {
                        // Only a transaction still in Started state can be rolled back. After
                        // Commit or RollBack the status differs, and calling RollBack again could
                        // throw.
                        if (t.GetStatus() == TransactionStatus.Started)
                        {
                            t.RollBack();
                        }
                    }
                    catch
                    {
                        // Ignorado de proposito: a transacao pode ja estar encerrada.
                    }
                    _Log(log, "familia(s) RaltaTix de " + nomeCategoria + ": escrita falhou e voltou (RollBack) - " + errGravar.GetType().Name + ": " + errGravar.Message + "; as tags sao lancadas assim mesmo");
                    // Only the exception type is kept as the reason, so the failure memory stays
                    // short. The full message was already logged.
                    _MarcarFalha(doc, cat, coluna, tubo, "excecao " + errGravar.GetType().Name);
                    return;
                }
            }

            // Conferencia pos-Commit: tipo e simbolos lidos de novo do documento.
            ElementType tipoVerificado = doc.GetElement(idTipoCriado) as ElementType;
            // If the type can't be read back, it is treated as needing every correction, so the
            // check reports values out of standard.
            CorrecaoTipoSeta residualFinal = tipoVerificado != null ? _CorrecoesDoTipo(tipoVerificado) : CorrecaoTipoSeta.Todos;
            int verificados = 0;
            // verificados counts out-of-standard values among the three flags. For example, a
            // re-read type still wrong in style and size gives 2.
            if ((residualFinal & CorrecaoTipoSeta.Estilo) != 0)
            {
                verificados++;
            }
            if ((residualFinal & CorrecaoTipoSeta.Preenchimento) != 0)
            {
                verificados++;
            }
            if ((residualFinal & CorrecaoTipoSeta.Tamanho) != 0)
            {
                verificados++;
            }
            int comEstilo = 0;
            long idAlvo = idTipoCriado.ValorId();
            foreach (FamilySymbol s in simbolos)
            {
                try
                {
                    // Each symbol is fetched again from the document so the comparison uses its
                    // committed parameter value.
                    FamilySymbol vivo = doc.GetElement(s.Id) as FamilySymbol;
                    Parameter pTag = vivo != null ? vivo.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD) : null;
                    ElementId idTag = pTag != null ? pTag.AsElementId() : null;
                    // The symbol counts as done only when its arrowhead id equals the shared
                    // type's id. A missing parameter or id does not count.
                    if (idTag != null && idTag.ValorId() == idAlvo)
                    {
                        comEstilo++;
                    }
                }
                catch
                {
                    // Ignorado de proposito: conferencia e so estatistica.
                }
            }
            // For a created type, the text names the base type that was copied. correcoesResiduais
            // here are the corrections chosen before writing, not the values re-read after the
            // commit.
            string estadoTipo = TagConexaoPadrao.TextoEstadoDoTipo(jaExistia, correcoesResiduais) + (jaExistia ? "" : " a partir de '" + baseDuplicada + "'");
            _Log(log, "familia(s) RaltaTix de " + nomeCategoria + " " + nomesEntraram + ": tipo 'Ponto Final - RaltaTix' " + estadoTipo + " (id " + idAlvo + ", " + escritasNoTipo + " escrita(s) do tipo recusada(s)); " + simbolos.Count + " tipo(s) das familias: " + ajustes + " ajustado(s), " + jaConformes + " ja com a seta, " + semParametro + " sem o parametro, " + somenteLeitura + " somente leitura, " + falhas + " falha(s)");
            // _ContarTagsDasFamilias may return -1 when the collector fails, and that value is
            // logged as it is.
            _Log(log, "conferido depois do Commit: tipo com " + verificados + " valor(es) fora do padrao (" + _TextoValoresDoTipo(tipoVerificado) + "); " + comEstilo + " de " + simbolos.Count + " tipo(s) das familias com a seta; " + _ContarTagsDasFamilias(doc, simbolos) + " tag(s) destas familias ja lancada(s) no documento (a seta e de TIPO: vale para elas tambem)" + (preproc.Avisos > 0 ? "; " + preproc.Avisos + " aviso(s) do Revit apagado(s)" : ""));
            // TentativaDaSetaFalhou weighs refused type writes, symbol failures, out-of-standard
            // values and how many of the expected symbols carry the arrowhead. If it reports
            // failure, the reason is recorded so the next call skips the transaction.
            if (TagConexaoPadrao.TentativaDaSetaFalhou(true, escritasNoTipo, falhas, verificados, comEstilo, jaConformes + ajustes))
            {
                _MarcarFalha(doc, cat, coluna, tubo, escritasNoTipo + " escrita(s) do tipo recusada(s), " + falhas + " falha(s) nos tipos das familias, " + verificados + " valor(es) fora do padrao, " + comEstilo + " de " + (jaConformes + ajustes) + " com a seta");
            }
        }

        /// <summary>
        /// Tipos de ponta de seta do documento (ElementType que nao e FamilySymbol e tem o
        /// parametro de estilo da seta), ordenados por id. Se OfClass nao achar nenhum, tenta
        /// WhereElementIsElementType.
        /// </summary>
        private static List<ElementType> _ColetarTiposDePontaDeSeta(Document doc, out string origem)
        {
            // An ElementType filter keeps arrowhead types together with other document-level
            // types. The ARROW_TYPE check then narrows the list to arrowhead types.
            List<ElementType> lista = new List<ElementType>();
            origem = "OfClass(ElementType)";
            try
            {
                foreach (ElementType ct in new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>())
                {
                    // Family types are skipped, so tag family types are never taken as candidates
                    // or as a base for duplication.
                    if (ct is FamilySymbol)
                    {
                        continue;
                    }
                    try
                    {
                        if (ct.get_Parameter(BuiltInParameter.ARROW_TYPE) != null)
                        {
                            lista.Add(ct);
                        }
                    }
                    catch
                    {
                        // Ignorado de proposito: tipo ilegivel nao entra na lista.
                    }
                }
            }
            catch (System.Exception errX)
            {
                origem = "OfClass(ElementType) falhou: " + errX.GetType().Name;
            }
            // The second scan runs only when the first produced nothing, whether it found no match
            // or threw.
            if (lista.Count == 0)
            {
                origem = origem + "; varredura WhereElementIsElementType";
                try
                {
                    foreach (Element e in new FilteredElementCollector(doc).WhereElementIsElementType())
                    {
                        ElementType ct = e as ElementType;
                        if (ct == null || ct is FamilySymbol)
                        {
                            continue;
                        }
                        try
                        {
                            if (ct.get_Parameter(BuiltInParameter.ARROW_TYPE) != null)
                            {
                                lista.Add(ct);
                            }
                        }
                        catch
                        {
                            // Ignorado de proposito: tipo ilegivel nao entra na lista.
                        }
                    }
                }
                catch (System.Exception errX)
                {
                    origem = origem + " falhou: " + errX.GetType().Name;
                }
            }
            // Sorting by id gives a stable order, for example ids 512 and 300 become 300 then 512.
            // IndiceDoTipoSeta and IndiceDaBaseParaDuplicar rely on this order.
            lista.Sort(delegate(ElementType a, ElementType b)
            {
                return a.Id.ValorId().CompareTo(b.Id.ValorId());
            });
            return lista;
        }

        private static int? _LerInteiro(Element el, BuiltInParameter bip)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                // Returns null for a missing parameter, a storage type that is not integer, or any
                // exception. This lets CorrecoesDoTipoSeta tell unreadable values apart from real
                // ones.
                return p != null && p.StorageType == StorageType.Integer ? p.AsInteger() : default(int?);
            }
            catch
            {
                return default(int?);
            }
        }

        private static double? _LerDouble(Element el, BuiltInParameter bip)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                // Same null rules as _LerInteiro, for parameters stored as double.
                return p != null && p.StorageType == StorageType.Double ? p.AsDouble() : default(double?);
            }
            catch
            {
                return default(double?);
            }
        }

        private static bool _GravarInteiro(Element el, BuiltInParameter bip, int valor)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                // The write is refused without calling Set when the parameter is missing,
                // read-only or of the wrong storage type. Callers only see false.
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Integer)
                {
                    return false;
                }
                return p.Set(valor);
            }
            catch
            {
                return false;
            }
        }

        private static bool _GravarDouble(Element el, BuiltInParameter bip, double valor)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                // Same checks as _GravarInteiro, for double storage; the method never throws.
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double)
                {
                    return false;
                }
                return p.Set(valor);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Le os 3 parametros do TIPO de ponta de seta (estilo, preenchimento, tamanho) e diz
        /// quais precisam de correcao.
        /// </summary>
        private static CorrecaoTipoSeta _CorrecoesDoTipo(ElementType tipo)
        {
            // Only these three parameters are compared. Each may arrive as null when it can't be
            // read.
            return TagConexaoPadrao.CorrecoesDoTipoSeta(
                _LerInteiro(tipo, BuiltInParameter.ARROW_TYPE),
                _LerInteiro(tipo, BuiltInParameter.ARROW_FILLED),
                _LerDouble(tipo, BuiltInParameter.ARROW_SIZE));
        }

        /// <summary>
        /// Grava no tipo de ponta de seta as correcoes pedidas; devolve quantas escritas o
        /// Revit recusou.
        /// </summary>
        private static int _AplicarCorrecoesNoTipo(Document doc, ElementType tipo, CorrecaoTipoSeta corr)
        {
            int falhas = 0;
            // The style value written is 3, the fill value 1, and the size comes from
            // TagConexaoPadrao.TamanhoSetaPes. A flag that is not requested is left untouched.
            if ((corr & CorrecaoTipoSeta.Estilo) != 0
                && !_GravarInteiro(tipo, BuiltInParameter.ARROW_TYPE, 3))
            {
                falhas++;
            }
            if ((corr & CorrecaoTipoSeta.Preenchimento) != 0)
            {
                // If the first fill write fails, the document is regenerated and the write is
                // tried once more. Two failed tries still count as one failure.
                bool gravouFundo = _GravarInteiro(tipo, BuiltInParameter.ARROW_FILLED, 1);
                if (!gravouFundo)
                {
                    try
                    {
                        doc.Regenerate();
                    }
                    catch
                    {
                        // Ignorado de proposito: a segunda tentativa de escrita diz se deu certo.
                    }
                    gravouFundo = _GravarInteiro(tipo, BuiltInParameter.ARROW_FILLED, 1);
                }
                if (!gravouFundo)
                {
                    falhas++;
                }
            }
            if ((corr & CorrecaoTipoSeta.Tamanho) != 0
                && !_GravarDouble(tipo, BuiltInParameter.ARROW_SIZE, TagConexaoPadrao.TamanhoSetaPes()))
            {
                falhas++;
            }
            return falhas;
        }

        /// <summary>
        /// O que fazer com a ponta de seta deste tipo de tag: ajustar, deixar como esta, ou
        /// pular (sem o parametro / somente leitura).
        /// </summary>
        private static AcaoSetaNoTipoDeTag _AcaoSetaNoSimbolo(FamilySymbol s, long idTipoSeta)
        {
            Parameter pAtual = null;
            try
            {
                // Read errors and a missing parameter both leave pAtual null, so the decision
                // treats them the same.
                pAtual = s.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD);
            }
            catch
            {
                // Ignorado de proposito: simbolo ilegivel vai pela mesma decisao do parametro ausente.
            }
            // Unreadable values keep these defaults: not read-only, and id -1.
            bool paramSomenteLeitura = false;
            long idAtual = -1;
            if (pAtual != null)
            {
                try
                {
                    paramSomenteLeitura = pAtual.IsReadOnly;
                }
                catch
                {
                    // Ignorado de proposito: sem ler o status, segue pelo id.
                }
                try
                {
                    ElementId eid = pAtual.AsElementId();
                    if (eid != null) idAtual = eid.ValorId();
                }
                catch
                {
                    // Ignorado de proposito: id ilegivel fica -1.
                }
            }
            // The choice between adjust, already conforming, no parameter and read-only is made
            // entirely by TagConexaoPadrao.DecidirSetaNoTipoDeTag.
            return TagConexaoPadrao.DecidirSetaNoTipoDeTag(
                pAtual != null,
                paramSomenteLeitura,
                idAtual,
                idTipoSeta);
        }

        /// <summary>
        /// Tags ja lancadas que usam simbolos das familias desta categoria. So diagnostico;
        /// -1 em erro de coleta.
        /// </summary>
        private static int _ContarTagsDasFamilias(Document doc, List<FamilySymbol> simbolos)
        {
            try
            {
                // Symbol ids go into a set so each tag's type id is checked by a hash lookup.
                HashSet<long> idsSimb = new HashSet<long>();
                foreach (FamilySymbol s in simbolos)
                {
                    idsSimb.Add(s.Id.ValorId());
                }
                int contagem = 0;
                // Only placed IndependentTag instances are scanned. A tag counts when its type id
                // is one of the symbols. For example, 3 tags with 2 matching give 2.
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).WhereElementIsNotElementType())
                {
                    try
                    {
                        ElementId tidId = e.GetTypeId();
                        if (tidId != null && idsSimb.Contains(tidId.ValorId()))
                        {
                            contagem++;
                        }
                    }
                    catch
                    {
                        // Ignorado de proposito: elemento ilegivel nao e contado.
                    }
                }
                return contagem;
            }
            catch
            {
                // A failure of the collector itself gives -1, which shows up as "-1 tag(s)" in the
                // check log.
                return -1;
            }
        }

        /// <summary>
        /// Leitura de conferencia do tipo: estilo, preenchimento e tamanho em mm.
        /// </summary>
        private static string _TextoValoresDoTipo(ElementType t)
        {
            // Null means the re-read after the commit failed.
            if (t == null)
            {
                return "tipo nao relido";
            }
            int? estilo = _LerInteiro(t, BuiltInParameter.ARROW_TYPE);
            int? preench = _LerInteiro(t, BuiltInParameter.ARROW_FILLED);
            double? tam = _LerDouble(t, BuiltInParameter.ARROW_SIZE);
            return "estilo=" + (estilo.HasValue ? estilo.Value.ToString(CultureInfo.InvariantCulture) : "?")
                + " preenchida=" + (preench.HasValue ? preench.Value.ToString(CultureInfo.InvariantCulture) : "?")
                + " tamanho=" + (tam.HasValue ? (tam.Value * 304.8).ToString("0.000", CultureInfo.InvariantCulture) + " mm" : "?");
        }
    }
}
