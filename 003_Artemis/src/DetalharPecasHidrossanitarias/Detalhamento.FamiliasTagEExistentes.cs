/*
 * Resolves, prepares and writes the tag families used for plumbing-fixture tags, then loads the
 * flags and obstacle data that leader placement reads. FamiliaDaTagAntesDeGravar collects the
 * project's tag families through ColetarFamiliasTagPeca and picks the main symbol through
 * ResolverTagPrincipalPeca. It then loads families, brings in a missing factory extra, or resolves
 * per-rule tags into _tagsPorRegraPeca, which SymPorRegraPeca reads through _symPorRegraCache.
 * GravarSiglaDiametroAltura stores its result in _gravacaoTag, which GarantirPontaDeSetaDaTagPeca
 * later passes on. MapearAnotacoesExistentesPeca appends shapes to _obstAnnot, and
 * RetratarAnotacoesExistentesPeca classifies that list by index ranges. Static helpers compute
 * elbows and point-to-drawing distances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Artemis.BackEnd;
using Artemis.BackEnd.Detalhamento;
using Artemis.Shared;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Writes one summary line of the pruning-diagnostic counters, and only when the diagnostic
        /// flag is on and at least one piece was counted; any formatting or logging failure is
        /// swallowed so the diagnostic cannot interrupt the command.
        /// </summary>
        private void PodaDiagLogVista()
        {
            if (!PODA_DIAG_PECA || _pdPecas == 0) return;
            try
            {
                // The fourteen placeholders {0} to {13} match the fourteen arguments below by
                // position, so a new counter needs a placeholder and an argument at the same
                // index, or string.Format throws and the whole line is silently lost.
                string fmt = "  [PODA-DIAG] {0} peca(s) | tags em que existia posicao APROVADA e podada com PISO de leader menor que o leader entregue: quartil-de-nota {1}, stride {2} | possibilidade ELIMINADA melhor que a escolhida (regua completa): corte-de-comprimento {3}, teto-do-leque {4} | ganho de PISO na mesa: {5} tag(s), {6:F0}mm somados, pior caso {7:F1}mm | a ordem 'dist antes de leader' custou: {8} tag(s), {9:F0}mm somados, pior {10:F1}mm | {11} tag(s) com empate DENTRO da faixa de 5mm | custo do diagnostico: {12} ms, {13} possibilidade(s) varrida(s) (FORA do orcamento do motor)";
                BatchLog.Log(string.Format(fmt,
                    _pdPecas, _pdIlhasMelhor, _pdStrideMelhor, _pdCorteMelhor, _pdTruncMelhor,
                    _pdPisoPecas, _pdPisoGanhoMm, _pdPisoPior,
                    _pdOrdemDistCustou, _pdOrdemDistMm, _pdOrdemDistPior,
                    _pdEmpateNaFaixa, _pdMsDiag, _pdVarridas));
            }
            catch { }
        }

        /// <summary>
        /// Category filter handed to FamiliasDeTag; it holds exactly one category id.
        /// </summary>
        private static List<long> CategoriasTagPeca()
        {
            return new List<long> { -2005010 };
        }

        /// <summary>
        /// Preferred tag types in priority order: the user's default first when it is non-empty,
        /// then TIPO_TAG_PREFERIDO, so the list has one or two entries and may repeat a name if
        /// both are equal.
        /// </summary>
        private System.Collections.Generic.IList<string> TiposPreferidosPeca()
        {
            var tipos = new List<string>();
            if (!string.IsNullOrEmpty(_tipoTagDefault)) tipos.Add(_tipoTagDefault); // escolha do usuário
            tipos.Add(TIPO_TAG_PREFERIDO);
            return tipos;
        }

        private System.Collections.Generic.IList<string> FallbackLegadoPeca()
        {
            // A new list is built on each call, so a caller that changes it does not alter
            // FAMILIAS_TAG_FALLBACK.
            return new List<string>(FAMILIAS_TAG_FALLBACK);
        }

        /// <summary>
        /// Builds the name-to-family map of tag families; the requested names come from the tag
        /// category, the family config and every non-null condition's TagFamiliaNome, so families
        /// named only by conditions are found too.
        /// </summary>
        private Dictionary<string, Family> ColetarFamiliasTagPeca(IEnumerable<Family> todasFamilias)
        {
            var nomesExtras = new System.Collections.Generic.List<string>();
            if (_condicoes != null)
                foreach (var cd in _condicoes)
                    if (cd != null) nomesExtras.Add(cd.TagFamiliaNome);
            return FamiliaTagPecaAcessorio.FamiliasDeTag(todasFamilias, CategoriasTagPeca(),
                FamiliaTagPecaAcessorio.NomesPedidos(CategoriaTagRaltaTix.TagPecaHidrossanitaria, _cfgFamiliaPeca, nomesExtras));
        }

        /// <summary>
        /// Pre-write check that returns whether the command may continue. With no usable family it
        /// returns whatever CarregarFamiliasTag returns and skips the other checks. A missing
        /// factory extra is prepared first, refreshing the map, and a missing per-rule family makes
        /// ResolverTagsPorRegraPeca warn and return false. A failure while reading the project
        /// returns true.
        /// </summary>
        private bool FamiliaDaTagAntesDeGravar()
        {
            Dictionary<string, Family> famsPfTag;
            bool semFamilias = false;
            bool familiaRegraAusente = false;
            bool extraDeFabricaAusente = false;
            try
            {
                // All families are read once here and reused by every check below; if this read
                // throws, the catch lets the command go on.
                var famsDoc = new FilteredElementCollector(_doc).OfClass(typeof(Family))
                    .Cast<Family>().ToList();
                famsPfTag = ColetarFamiliasTagPeca(famsDoc);
                if (famsPfTag.Count == 0) semFamilias = true;
                else
                {
                    // a escolha de qual símbolo usar é o ResolverTagPrincipalPeca (ÚNICO ponto).
                    EscolhaFamiliaTagConexao modo;
                    var symTag = ResolverTagPrincipalPeca(famsPfTag, out modo);
                    // The packaging-only missing mode and a null symbol are both handled like
                    // having no family at all.
                    if (modo == EscolhaFamiliaTagConexao.FamiliaFaltandoSomenteEmpacotamento || symTag == null)
                        semFamilias = true; // família faltando
                    else
                    {
                        // This rule result is used only for its two missing-name flags; per-rule
                        // symbols are resolved later by ResolverTagsPorRegraPeca.
                        var porRegra = FamiliaTagPecaAcessorio.ResolverPorRegra(_doc,
                            CategoriaTagRaltaTix.TagPecaHidrossanitaria, famsPfTag, TiposPreferidosPeca());
                        familiaRegraAusente = porRegra.FamiliaAusente != null;
                        extraDeFabricaAusente = porRegra.ExtraDeFabricaAusente != null;
                        // extra de fábrica pedido pelas condições, não pela regra: checa AMBAS.
                        if (!extraDeFabricaAusente)
                            extraDeFabricaAusente = _ExtraDeFabricaAusenteNasCondicoes(famsPfTag) != null;
                    }
                }
            }
            catch
            {
                return true; // falha ao ler o projeto: segue sem o preparo
            }

            if (semFamilias)
                return CarregarFamiliasTag(); // carrega se não há nenhuma

            // Extra de fábrica fora do projeto (D-259): prepara a família antes do detalhamento.
            if (extraDeFabricaAusente)
                _PreparouExtraDeFabricaD259(ref famsPfTag);

            // D-456: tag por regra ausente vira aviso claro — este comando não troca de tag.
            if (familiaRegraAusente)
                return ResolverTagsPorRegraPeca(famsPfTag);
            return true;
        }

        /// <summary>
        /// Tries to bring a missing factory-extra family into the project. The rule is checked
        /// first, then the conditions, and daCondicao records which source reported it. It calls
        /// PreparoFamilias.GarantirPronto, rebuilds the map, checks again and logs the outcome. It
        /// returns true when nothing is missing afterwards and false on any exception.
        /// </summary>
        private bool _PreparouExtraDeFabricaD259(ref Dictionary<string, Family> fams)
        {
            try
            {
                string faltando = FamiliaTagPecaAcessorio.ResolverPorRegra(_doc,
                    CategoriaTagRaltaTix.TagPecaHidrossanitaria, fams, TiposPreferidosPeca()).ExtraDeFabricaAusente;
                bool daCondicao = false;
                if (faltando == null)
                {
                    faltando = _ExtraDeFabricaAusenteNasCondicoes(fams);
                    daCondicao = faltando != null;
                }
                // Nothing is missing, so no preparation runs and the caller's map is left as it
                // is.
                if (faltando == null) return true;

                bool pronto = PreparoFamilias.GarantirPronto(_doc);
                var famsDoc = new FilteredElementCollector(_doc).OfClass(typeof(Family))
                    .Cast<Family>().ToList();
                // The map is rebuilt because preparation may have loaded families; through ref the
                // caller gets the new dictionary.
                fams = ColetarFamiliasTagPeca(famsDoc);
                string depois = FamiliaTagPecaAcessorio.ResolverPorRegra(_doc,
                    CategoriaTagRaltaTix.TagPecaHidrossanitaria, fams, TiposPreferidosPeca()).ExtraDeFabricaAusente;
                // The after-check uses the same order as the before-check, rule first and then
                // conditions.
                if (depois == null)
                    depois = _ExtraDeFabricaAusenteNasCondicoes(fams);

                // The log tag and the outcome text depend on the source: a condition's pieces fall
                // back to the Siglas, while a rule's lines are skipped.
                LogarSaidaSilenciosa((daCondicao ? "[condicao]" : "[regra-tag]")
                    + " (D-259/D-277) familia de fabrica '" + faltando + "' fora do projeto: preparo "
                    + (pronto ? "pronto" : "nao pronto") + "; depois "
                    + (depois == null
                        ? "ela esta no projeto"
                        : daCondicao
                            ? "continua fora: as pecas da(s) condicao(oes) dela seguem pelas Siglas (aviso abaixo)"
                            : "continua fora: a(s) linha(s) dela sao puladas (aviso abaixo)"));
                return depois == null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first condition, in _condicoes order, whose tag family is a factory extra
        /// missing from the map by exact key and by normalized match; it returns null when none is
        /// missing or an input is null.
        /// </summary>
        private string _ExtraDeFabricaAusenteNasCondicoes(Dictionary<string, Family> fams)
        {
            if (_condicoes == null || fams == null) return null;
            foreach (var cd in _condicoes)
            {
                Family fam;
                if (cd != null
                    && TagConexaoPadrao.EhFamiliaExtraDeFabrica(cd.TagFamiliaNome)
                    && !fams.TryGetValue(cd.TagFamiliaNome, out fam)
                    && !_FamiliaExtraPorNfc(fams, cd.TagFamiliaNome, out fam))
                    return cd.TagFamiliaNome;
            }
            return null;
        }

        /// <summary>
        /// Fallback name match for factory-extra names only. Both sides are trimmed, normalized to
        /// Unicode NFC and compared ordinally without case, so a name typed with decomposed accents
        /// or different case still finds its family; the first matching entry in enumeration order
        /// wins.
        /// </summary>
        private static bool _FamiliaExtraPorNfc(Dictionary<string, Family> fams, string nome, out Family fam)
        {
            fam = null;
            if (fams == null || !TagConexaoPadrao.EhFamiliaExtraDeFabrica(nome)) return false;
            string alvo = nome.Trim();
            // If normalization throws, the trimmed name is compared as it is.
            try { alvo = alvo.Normalize(System.Text.NormalizationForm.FormC); } catch { }
            foreach (var kv in fams)
            {
                string chave = kv.Key ?? "";
                // Each key is normalized on every iteration because the dictionary's own keys are
                // matched exactly.
                try { chave = chave.Normalize(System.Text.NormalizationForm.FormC); } catch { }
                if (string.Equals(chave.Trim(), alvo, StringComparison.OrdinalIgnoreCase))
                {
                    fam = kv.Value;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The only place that picks the main tag symbol, from the config, the preferred types and
        /// the legacy fallback; modo reports which path produced it.
        /// </summary>
        private FamilySymbol ResolverTagPrincipalPeca(Dictionary<string, Family> famsPfTag, out EscolhaFamiliaTagConexao modo)
        {
            return FamiliaTagPecaAcessorio.ResolverPrincipal(_doc, CategoriaTagRaltaTix.TagPecaHidrossanitaria,
                famsPfTag, _cfgFamiliaPeca, TiposPreferidosPeca(), FallbackLegadoPeca(), out modo);
        }

        /// <summary>
        /// Resolves the per-rule tag symbols into _tagsPorRegraPeca and logs each warning. A
        /// missing rule family raises a user warning and returns false. Otherwise the rule symbols
        /// are activated when any rule matched, and the method returns true.
        /// </summary>
        private bool ResolverTagsPorRegraPeca(Dictionary<string, Family> famsPfTag)
        {
            // Cleared first so symbols cached for an earlier resolution are not reused with the
            // new result.
            _symPorRegraCache.Clear();
            _tagsPorRegraPeca = FamiliaTagPecaAcessorio.ResolverPorRegra(_doc,
                CategoriaTagRaltaTix.TagPecaHidrossanitaria, famsPfTag, TiposPreferidosPeca());
            foreach (string aviso in _tagsPorRegraPeca.Avisos)
                LogarSaidaSilenciosa("[regra-tag] " + aviso);

            if (_tagsPorRegraPeca.FamiliaAusente != null)
            {
                AvisarPreRequisitoAusente("Família de tag de peça não encontrada",
                    "A família de tag \"" + _tagsPorRegraPeca.FamiliaAusente + "\" da " + _tagsPorRegraPeca.RotuloAusente
                    + " (Preferências > Tag de Peça Hidrossanitária) não está neste projeto.\n\nCarregue a família ou desative a regra e execute o comando novamente. O detalhamento não troca de tag sozinho.");
                return false;
            }

            // Activation and its log run only when the result reports rule entries.
            if (_tagsPorRegraPeca.Tem)
            {
                int ativadas = FamiliaTagPecaAcessorio.Ativar(_doc, _tagsPorRegraPeca.AAtivar, "Ativar tags das regras de sigla");
                LogarSaidaSilenciosa("[regra-tag] " + _tagsPorRegraPeca.PorChave.Count.ToString()
                    + " tag(s) por regra (D-020), " + ativadas.ToString() + " ativada(s) agora");
            }
            return true;
        }

        /// <summary>
        /// Per-element symbol lookup; it depends on _tagsPorRegraPeca being filled by
        /// ResolverTagsPorRegraPeca and shares _symPorRegraCache across calls.
        /// </summary>
        private FamilySymbol SymPorRegraPeca(Element el)
        {
            return FamiliaTagPecaAcessorio.SimboloPorRegra(_doc, _tagsPorRegraPeca, el, _symPorRegraCache);
        }

        /// <summary>
        /// Collects the families whose tags count as placed by this command: the main symbol's, the
        /// per-rule ones and those named by conditions. Each lookup is guarded, so a failure leaves
        /// its part null or empty instead of aborting; with no tag families the result is empty.
        /// </summary>
        private List<Family> FamiliasDeTagQueLancamPeca()
        {
            var todas = new List<Family>();
            try
            {
                // A failing collector leaves whatever families were gathered before the exception.
                foreach (Element o in new FilteredElementCollector(_doc).OfClass(typeof(Family)))
                {
                    var fam = o as Family;
                    if (fam != null) todas.Add(fam);
                }
            }
            catch { }

            var famsPfTag = ColetarFamiliasTagPeca(todas);
            if (famsPfTag.Count == 0) return new List<Family>();

            FamilySymbol principal = null;
            try
            {
                EscolhaFamiliaTagConexao modo;
                principal = ResolverTagPrincipalPeca(famsPfTag, out modo);
            }
            catch { }

            TagsPorRegra porRegra = null;
            try
            {
                porRegra = FamiliaTagPecaAcessorio.ResolverPorRegra(_doc,
                    CategoriaTagRaltaTix.TagPecaHidrossanitaria, famsPfTag, TiposPreferidosPeca());
            }
            catch { }

            var dasCondicoes = new List<Family>();
            if (_condicoes != null)
            {
                foreach (var cd in _condicoes)
                {
                    // Conditions without a family name are skipped, and several conditions naming
                    // one family add it more than once.
                    if (cd == null || cd.TagFamiliaNome == null) continue;
                    Family fam;
                    if (famsPfTag.TryGetValue(cd.TagFamiliaNome, out fam) || _FamiliaExtraPorNfc(famsPfTag, cd.TagFamiliaNome, out fam))
                        dasCondicoes.Add(fam);
                }
            }
            return FamiliaTagPecaAcessorio.FamiliasQueLancam(principal, porRegra, dasCondicoes);
        }

        /// <summary>
        /// Writes tag parameters only on view targets that the batch's own set lacks; with none
        /// missing nothing is written, and a failure is logged instead of thrown.
        /// </summary>
        private void GravarAlvosForaDoConjuntoDoLote(List<Element> alvos)
        {
            try
            {
                var fora = LoteDoModelo.FaltamNoConjunto(BuiltInCategory.OST_PlumbingFixtures, alvos);
                if (fora.Count == 0) return;
                BatchLog.Log("  [ET04B-VISTA] 05.3: " + fora.Count.ToString() + " alvo(s) da vista fora do conjunto do lote: gravados agora");
                GravacaoTagPecaAcessorio.Executar(_doc, CategoriaTagRaltaTix.TagPecaHidrossanitaria, fora,
                    FamiliasDeTagQueLancamPeca(), "05.3", s => BatchLog.Log("  " + s));
            }
            catch (Exception ex)
            {
                LogarSaidaSilenciosa("[ET04B-VISTA] 05.3 falhou gravando os alvos fora do conjunto: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Writes sigla, diameter and height parameters on fixtures once per run and document. The
        /// result is stored in MedidasDoLote under a key with the stage and the document path, so a
        /// second call in continuous mode reuses it. Targets are the batch's fixtures, or every
        /// fixture instance in the document when the batch has none.
        /// </summary>
        private void GravarSiglaDiametroAltura()
        {
            try
            {
                object guardado;
                if (MedidasDoLote.TentarObj("et04b|05.3|" + _doc.PathName, out guardado))
                {
                    var anterior = guardado as ResultadoGravacaoTag;
                    // A stored object of another type falls through and the writing runs again.
                    if (anterior != null)
                    {
                        _gravacaoTag = anterior;
                        BatchLog.Log("  [DIAM-ALT] ET.04b (05.3) ja gravado nesta rodada (modo continuo, D-449): reaproveitado, nada regravado");
                        return;
                    }
                }

                var alvos = new List<Element>();
                IEnumerable<Element> doLote = LoteDoModelo.ElementosDoLote(_doc, BuiltInCategory.OST_PlumbingFixtures, "05.3");
                // A null batch list falls back to every non-type fixture element in the whole
                // document.
                foreach (Element el in doLote ?? new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType())
                {
                    // Only family instances that AlvoDeveSkip does not reject are written.
                    if (el is FamilyInstance && !AlvoDeveSkip(el)) alvos.Add(el);
                }

                _gravacaoTag = GravacaoTagPecaAcessorio.Executar(_doc, CategoriaTagRaltaTix.TagPecaHidrossanitaria, alvos,
                    FamiliasDeTagQueLancamPeca(), "05.3", s => BatchLog.Log("  " + s));
                // Stored only after Executar returns, so if it throws nothing is cached and the
                // next call tries again.
                MedidasDoLote.GuardarObj("et04b|05.3|" + _doc.PathName, _gravacaoTag);
            }
            catch (Exception ex)
            {
                LogarSaidaSilenciosa("[DIAM-ALT] ET.04b nao rodou: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Ensures the arrowhead of the tag symbols used by the entries. Each entry's symbol comes
        /// from GetSymForEl, and entries that fail or have none are skipped. The write step's
        /// Garantir data is passed only when GravarSiglaDiametroAltura has already filled
        /// _gravacaoTag.
        /// </summary>
        private void GarantirPontaDeSetaDaTagPeca(List<AlvoEntry> entries)
        {
            try
            {
                var simbolos = new List<FamilySymbol>();
                if (entries != null)
                {
                    foreach (var en in entries)
                    {
                        try
                        {
                            FamilySymbol sym = en != null ? GetSymForEl(en.el) : null;
                            if (sym != null) simbolos.Add(sym);
                        }
                        catch { }
                    }
                }
                PontaDeSetaTagPecaAcessorio.Garantir(_doc, CategoriaTagRaltaTix.TagPecaHidrossanitaria, simbolos,
                    _gravacaoTag != null ? _gravacaoTag.Garantir : null,
                    s => BatchLog.Log("  [SETA] [05.3] " + s));
            }
            catch (Exception ex)
            {
                LogarSaidaSilenciosa("[SETA] ET.08c nao rodou: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void CarregarFlagsDaSaidaRealT07Peca()
        {
            // Any mode other than "cotovelo", after trimming and ignoring case, selects head mode,
            // including a missing key or a failed read.
            string modo = "cabeca";
            try { modo = CfgLeitura.LerStrCfg("peca_leader_saida_real_modo", "cabeca"); } catch { }
            SAIDA_REAL_MODO_CABECA_PECA = !string.Equals((modo ?? "").Trim(), "cotovelo", StringComparison.OrdinalIgnoreCase);
            _telSaidaPeca.ModoCabeca = SAIDA_REAL_MODO_CABECA_PECA;
            _telSaidaPeca.SaidaRealLigada = LEADER_SAIDA_REAL_PECA;
            _telSaidaPeca.RedeCorrige = CfgLeitura.LerBoolCfg("peca_leader_rede_ortogonal", false);
            double lim = CfgLeitura.LerDoubleCfg("peca_leader_rede_limiar_graus", 0.5);
            // Clamps the threshold to 0.05 to 10 degrees, so 0.01 becomes 0.05 and 15 becomes 10;
            // the negated comparison also maps NaN to 0.05.
            if (!(lim >= 0.05)) lim = 0.05;
            if (lim > 10.0) lim = 10.0;
            _telSaidaPeca.LimiarGraus = lim;
            _telSaidaPeca.Escala = _escala;
        }

        // Checkboxes do Mapa-Exist aplicadas às peças.
        private void CarregarFlagsDoMapaExistentePeca()
        {
            // All three obstacle sources default to on when the key is absent.
            OBST_CABECA_REAL_PECA = CfgLeitura.LerBoolCfg("peca_obst_cabeca_real", true);
            OBST_LEADER_ALHEIO_PECA = CfgLeitura.LerBoolCfg("peca_obst_leader_alheio", true);
            OBST_COTAS_PECA = CfgLeitura.LerBoolCfg("peca_obst_cotas", true);
        }

        private bool MapaExistenteT06LigadoPeca
        {
            // The existing-annotation map counts as on when any of the three obstacle sources is
            // enabled.
            get { return OBST_CABECA_REAL_PECA || OBST_LEADER_ALHEIO_PECA || OBST_COTAS_PECA; }
        }

        // BLINDADA: exceção no coletor NÃO aborta o comando —
        // o mapa fica nulo e os obstáculos seguem no laço antigo (só a cabeça pela
        // heurística existente).
        private bool MapearAnotacoesExistentesPeca(List<IndependentTag> tagsExistentes)
        {
            ResultadoMapaExistente resultado;
            try
            {
                // When dv_peca_primeiro is set, the collector gets a null scope instead of "peca".
                bool dvPri = CfgLeitura.LerBoolCfg("dv_peca_primeiro", false);
                resultado = ColetorMapaExistente.Coletar(_doc, _view, tagsExistentes,
                    _right, _up, _escala,
                    OBST_CABECA_REAL_PECA, OBST_LEADER_ALHEIO_PECA, OBST_COTAS_PECA,
                    dvPri ? null : "peca");
            }
            catch (Exception ex)
            {
                _mapaExistPeca = null;
                try { BatchLog.Log("  [MAPA-EXIST] 05.3 pecas | ERRO no coletor (" + ex.GetType().Name + ": " + ex.Message + ") - caiu no laco antigo (so a cabeca pela heuristica)"); } catch { }
                return false;
            }

            _mapaExistPeca = resultado;
            // The shapes are appended after the obstacles already in _obstAnnot, in collector
            // order; RetratarAnotacoesExistentesPeca relies on them starting at index nNivel.
            foreach (var fx in resultado.Formas) _obstAnnot.Add(ParaObstaculoPeca(fx));
            try { BatchLog.Log(resultado.Resumo("05.3 pecas")); } catch { }
            return true;
        }

        /// <summary>
        /// An axis-aligned shape is built from its min and max corners, and an oriented one from
        /// its center, half-length, half-width and angle.
        /// </summary>
        private static ObstaculoRect ParaObstaculoPeca(FormaExistente fx)
        {
            if (!fx.Obb) return ObstaculoRect.FromAABB(fx.UMin, fx.VMin, fx.UMax, fx.VMax, fx.Id);
            return ObstaculoRect.FromOBB(fx.CU, fx.CV, fx.HLen, fx.HWid, fx.Ang, fx.Id);
        }

        /// <summary>
        /// Reverse conversion. A sine of exactly zero is treated as axis-aligned and rebuilt from
        /// center plus or minus the half extents, so cU 10 with hU 2 gives 8 to 12; otherwise the
        /// angle is recovered with Atan2.
        /// </summary>
        private static FormaExistente DeObstaculoPeca(ObstaculoRect ob, int classe)
        {
            if (ob.sinA == 0)
                return MapaExistenteComum.Aabb(ob.cU - ob.hU, ob.cV - ob.hV, ob.cU + ob.hU, ob.cV + ob.hV, ob.id, classe);
            double ang = Math.Atan2(ob.sinA, ob.cosA);
            return MapaExistenteComum.Obb(ob.cU, ob.cV, ob.hU, ob.hV, ang, ob.id, classe);
        }

        /// <summary>
        /// Rebuilds two lists in step with _obstAnnot. Indexes below nGen get class 6 and those
        /// below nNivel class 7. Those below nTags take the collector shape's class at offset
        /// i-nNivel when the collector ran, else 0, and the rest get 5. With nGen 2, nNivel 5 and
        /// nTags 9, index 6 takes Formas[1].Classe.
        /// </summary>
        private void RetratarAnotacoesExistentesPeca(int nGen, int nNivel, int nTags, bool usouColetor)
        {
            _retratoAnnotPeca.Clear();
            _classeAnnotPeca.Clear();
            try
            {
                for (int i = 0; i < _obstAnnot.Count; i++)
                {
                    int klass;
                    if (i < nGen) klass = 6;
                    else if (i < nNivel) klass = 7;
                    else if (i < nTags) klass = usouColetor && _mapaExistPeca != null && (i - nNivel) < _mapaExistPeca.Formas.Count ? _mapaExistPeca.Formas[i - nNivel].Classe : 0;
                    else klass = 5;
                    _classeAnnotPeca.Add(klass);
                    _retratoAnnotPeca.Add(DeObstaculoPeca(_obstAnnot[i], klass));
                }
            }
            catch { }
        }

        // D-478e: medição da régua real de melhora do módulo de conflito existente.
        // NÃO integra em ResolverPushForaDasExistentes, nunca desloca tag.
        private string ReguaConflitoExistentePeca(List<TagInseridaT07> inseridas)
        {
            // Only measures and builds a summary; it reads _retratoAnnotPeca, so it must run after
            // RetratarAnotacoesExistentesPeca.
            var regua = new ReguaConflitoExistente();
            regua.MedirDoDocumento(inseridas, _retratoAnnotPeca, _right, _up);
            return regua.Resumo("05.3 pecas", _retratoAnnotPeca.Count);
        }

        /// <summary>
        /// Places a single elbow between the tag point and the connector. When the horizontal
        /// offset dominates, or ties, the elbow takes the connector's U and the tag's V; otherwise
        /// the tag's U and the connector's V. A final leg shorter than minElbow is pushed out to
        /// minElbow on the tag's side.
        /// </summary>
        private static void CotoveloClassicoPeca(
            double visU, double visV,
            double uConn, double vConn,
            double minElbow,
            out double elbowU, out double elbowV)
        {
            double du = uConn - visU;
            double dv = vConn - visV;
            if (Math.Abs(du) >= Math.Abs(dv))
            {
                elbowU = uConn; elbowV = visV;
                // Example: tag (0,0), connector (10,1), minElbow 3 gives elbow (10,0), and the leg
                // of 1 is short, so V becomes 1-3 = -2, giving (10,-2).
                if (Math.Abs(elbowV - vConn) < minElbow)
                    elbowV = vConn + (visV >= vConn ? minElbow : -minElbow);
            }
            else
            {
                elbowU = visU; elbowV = vConn;
                if (Math.Abs(elbowU - uConn) < minElbow)
                    elbowU = uConn + (visU >= uConn ? minElbow : -minElbow);
            }
        }

        private string VistaIdLogPeca()
        {
            try
            {
                // The view id as text for logs, or "?" when there is no view or the lookup fails.
                return _view == null ? "?" : Autodesk.Revit.DB.ElementIdCompat.ValorId(_view.Id).ToString();
            }
            catch { return "?"; }
        }

        private void CarregarFlagsDaPontaPorConectorPeca()
        {
            // Some keys default to the current field value and others to true; offset and band are
            // clamped to 0 to 20 mm, the ceiling to 1 to 200 and the reserve to 0 to 2000.
            PONTA_POR_CONECTOR_PECA = LerBoolCfg("peca_ponta_por_conector", PONTA_POR_CONECTOR_PECA);
            PONTA_NO_VIZINHO_PECA = LerBoolCfg("peca_ponta_no_vizinho", true);
            PONTA_SO_VIZINHO_VISIVEL_PECA = LerBoolCfg("peca_ponta_so_vizinho_visivel", true);
            PONTA_CONN_AFAST_MM_PECA = ClampDouble(LerDoubleCfg("peca_ponta_conn_afast_mm", PONTA_CONN_AFAST_MM_PECA), 0.0, 20.0);
            PONTA_CONN_FAIXA_MM_PECA = ClampDouble(LerDoubleCfg("peca_ponta_conn_faixa_mm", PONTA_CONN_FAIXA_MM_PECA), 0.0, 20.0);
            PONTA_CONN_TETO_PECA = ClampInt(LerIntCfg("peca_ponta_conn_teto", PONTA_CONN_TETO_PECA), 1, 200);
            PONTA_CONN_RESERVA_PECA = ClampInt(LerIntCfg("peca_ponta_conn_reserva", PONTA_CONN_RESERVA_PECA), 0, 2000);
            CarregarFlagsDoFiltroTPeca();
        }

        /// <summary>
        /// Adds the ids of flexible pipes in the view that have a view bounding box in
        /// CacheDaVista; the set is not cleared here, and per-element failures are skipped.
        /// </summary>
        private void ColetarFlexVisiveisPeca()
        {
            try
            {
                foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(BuiltInCategory.OST_FlexPipeCurves).WhereElementIsNotElementType().ToElements())
                {
                    try
                    {
                        if (CacheDaVista.Bb(el, _view) == null) continue;
                        _idsFlexVisiveis.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id));
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Distance from a point to a neighbor's drawing minus its half width, clamped at zero. It
        /// uses the point distance for one vertex, the nearest segment for a polyline, and
        /// double.MaxValue when there is no geometry. Example: vertices (0,0),(10,0), meiaLarg 1,
        /// point (5,3) gives 3-1 = 2.
        /// </summary>
        internal static double DistAoDesenhoDoVizinho(ConnVizIn c, double u, double v)
        {
            if (c == null || c.vizU == null || c.vizU.Length == 0) return double.MaxValue;
            double melhor = double.MaxValue;
            if (c.vizU.Length == 1)
            {
                double du = u - c.vizU[0];
                double dv = v - c.vizV[0];
                melhor = Math.Sqrt(du * du + dv * dv);
            }
            else
            {
                for (int i = 0; i + 1 < c.vizU.Length; i++)
                {
                    double d = DistPontoSegmento(u, v, c.vizU[i], c.vizV[i], c.vizU[i + 1], c.vizV[i + 1]);
                    if (d < melhor) melhor = d;
                }
            }
            double dist = melhor - c.meiaLarg;
            return dist < 0.0 ? 0.0 : dist;
        }

        /// <summary>
        /// Projects the point onto the segment with t clamped to [0,1], and a zero-length segment
        /// uses t 0. Example: a(0,0), b(10,0), p(12,5) gives t 1.2, clamped to 1, so the distance
        /// is sqrt(4+25), about 5.39.
        /// </summary>
        internal static double DistPontoSegmento(double px, double py, double ax, double ay, double bx, double by)
        {
            double sx = bx - ax;
            double sy = by - ay;
            double len2 = sx * sx + sy * sy;
            double t = len2 > 0.0 ? ((px - ax) * sx + (py - ay) * sy) / len2 : 0.0;
            if (t < 0.0) t = 0.0;
            else if (t > 1.0) t = 1.0;
            double dx = ax + t * sx - px;
            double dy = ay + t * sy - py;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
