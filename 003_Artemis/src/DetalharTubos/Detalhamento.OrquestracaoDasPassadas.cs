using Artemis.BackEnd;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;



namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Lazily created per instance, so each session instance (created fresh in RodarSessaoTubo)
        /// counts only the tags it placed itself; the count feeds Lancadas and TagsAnteriores.
        /// </summary>
        private List<Autodesk.Revit.DB.ElementId> _idsDaPassadaTubo => _idsDaPassadaTuboCampo ?? (_idsDaPassadaTuboCampo = new List<Autodesk.Revit.DB.ElementId>()); // tags desta execucao (nova instancia = nova lista)






        /// <summary>
        /// Three exits: replay what the batch already stored for this view, defer planning and
        /// recording to the view's turn, or run the sessions right after the main pass.
        /// _orquestrandoTubo is true for the whole call and reset in the finally, and each deferred
        /// callback sets it again because it runs after that reset.
        /// </summary>
        private Autodesk.Revit.UI.Result OrquestrarPassadasTubo(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Vista com etapa ja guardada no lote: so devolve o que ficou guardado para ela.
            if (Artemis.BackEnd.Detalhamento.EtapasEmVoo.Ligado)
            {
                // Only when the view resolves and the batch returns a stored continuation is the
                // rest skipped; otherwise this visit runs the full flow.
                var v = Artemis.BackEnd.Detalhamento.VistaDoLote.Resolver(commandData.Application.ActiveUIDocument);
                var saida = v == null ? null : Artemis.BackEnd.Detalhamento.EtapasEmVoo.Retirar(ElementIdCompat.ValorId(v.Id), "tubo");
                if (saida != null)
                    return saida();
            }

            // Failures while opening the review flow are swallowed so a problem there never stops
            // the labelling.
            if (LerBoolCfgTubo("tubo_fluxo_aviso_da_sessao", true))
            {
                try
                {
                    var v = Artemis.BackEnd.Detalhamento.VistaDoLote.Resolver(commandData.Application.ActiveUIDocument);
                    if (v != null) Artemis.BackEnd.Detalhamento.RevisaoDoLote.IniciarFluxoDaVista(ElementIdCompat.ValorId(v.Id));
                }
                catch { }
            }
            _orquestrandoTubo = true;
            try
            {
                var swP = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNew();
                var rP = Execute(commandData, ref message, elements);
                // Must run before the deferred fields are read below, since Execute may have
                // filled _vooConcluirTubo, _vooPlanejarTubo and _vooGravarTubo.
                InicioTuboFechar();
                if (_vooConcluirTubo != null)
                {
                    // Copied to locals and the fields cleared first, so the deferred lambdas keep
                    // their own delegates and a later run on this instance starts with no pending
                    // deferral.
                    var planejarT = _vooPlanejarTubo;
                    var gravarT = _vooGravarTubo;
                    _vooConcluirTubo = null;
                    _vooPlanejarTubo = null;
                    _vooGravarTubo = null;
                    var operacaoVooT = Artemis.BackEnd.Detalhamento.VistaDoLote.Resolver(commandData.Application.ActiveUIDocument);
                    // operacaoVooT is used without a null check on both paths below, so this
                    // branch relies on the view resolving whenever Execute left a deferral
                    // pending.
                    if (Artemis.BackEnd.Detalhamento.EtapasEmVoo.LerUmaVezTubo && Artemis.BackEnd.Detalhamento.EtapasEmVoo.Continuo)
                    {
                        // continuo: adia o planejamento e a gravacao da principal; as sessoes da mesma visita rodam ja.
                        long vooId = ElementIdCompat.ValorId(operacaoVooT.Id);
                        // Only the main planning is deferred here; the sessions of this visit are
                        // read right away by LerSessoesNaMesmaVisitaTubo, so they are not planned
                        // again inside the deferred step.
                        Artemis.BackEnd.Detalhamento.EtapasEmVoo.AdiarDividido(vooId, "tubo", () => planejarT(), () =>
                        {
                            _orquestrandoTubo = true;
                            // gravarT() runs first and its result becomes r, the value returned
                            // after the sessions finish.
                            try { return SessoesDepoisDaPrincipalTubo(commandData, elements, gravarT(), swP); } finally { _orquestrandoTubo = false; }
                        });
                        LerSessoesNaMesmaVisitaTubo(commandData, elements, vooId);
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }                    // divisor Tudo: adia planejamento (principal + sessoes) e gravacao para a vez da etapa
                    // In this mode the sessions are planned together with the main pass when the
                    // step's turn comes, so planning order stays main first, then sessions.
                    Artemis.BackEnd.Detalhamento.EtapasEmVoo.AdiarDividido(ElementIdCompat.ValorId(operacaoVooT.Id), "tubo", () => { planejarT(); PlanejarSessoesTubo(commandData, elements); }, () =>
                    {
                        _orquestrandoTubo = true;
                        try { return SessoesDepoisDaPrincipalTubo(commandData, elements, gravarT(), swP); } finally { _orquestrandoTubo = false; }
                    });
                    return Autodesk.Revit.UI.Result.Succeeded;    // a pausa sai na gravacao, ja na vez delas
                }
                if (_ctxPassadasTubo != null && _ctxPassadasTubo.Sessoes.Count > 0)
                {
                    // (orquestracao continua) Tubos: na visita da PRINCIPAL, em vez de rodar as sessoes
                    // agora, guarda a continuacao no lote e devolve.
                    var operacaoVooC = Artemis.BackEnd.Detalhamento.VistaDoLote.Resolver(commandData.Application.ActiveUIDocument);
                    // Captures rP and swP so the deferred recording reports the main pass result
                    // and its elapsed time measured from the start of this call.
                    System.Func<Autodesk.Revit.UI.Result> gravarVooC = () =>
                    {
                        _orquestrandoTubo = true;
                        try { return SessoesDepoisDaPrincipalTubo(commandData, elements, rP, swP); } finally { _orquestrandoTubo = false; }
                    };
                    // Every condition must hold before storing: continuous mode, deferral allowed
                    // now, and this view not already recording. If GuardarParaGravar refuses, the
                    // code drops to the non-continuous fallback.
                    if (operacaoVooC != null && Artemis.BackEnd.Detalhamento.EtapasEmVoo.LerUmaVezTubo && Artemis.BackEnd.Detalhamento.EtapasEmVoo.Continuo
                        && Artemis.BackEnd.Detalhamento.EtapasEmVoo.PodeAdiarAgora("tubo") && !Artemis.BackEnd.Detalhamento.EtapasEmVoo.GravandoAgora(ElementIdCompat.ValorId(operacaoVooC.Id))
                        && Artemis.BackEnd.Detalhamento.EtapasEmVoo.GuardarParaGravar(ElementIdCompat.ValorId(operacaoVooC.Id), "tubo", gravarVooC))
                    {
                        LerSessoesNaMesmaVisitaTubo(commandData, elements, ElementIdCompat.ValorId(operacaoVooC.Id));   // as sessoes da mesma visita rodam JA
                        return Autodesk.Revit.UI.Result.Succeeded;
                    }
                    // Fallback (modo nao-continuo): adia o planejamento das sessoes e a gravacao.
                    if (operacaoVooC != null && Artemis.BackEnd.Detalhamento.EtapasEmVoo.AdiarSemCalculo(ElementIdCompat.ValorId(operacaoVooC.Id), "tubo",
                            () => PlanejarSessoesTubo(commandData, elements), gravarVooC))
                        return Autodesk.Revit.UI.Result.Succeeded;
                }
                // Reached when there are no sessions or neither deferral was accepted: the
                // sessions run immediately in this call.
                return SessoesDepoisDaPrincipalTubo(commandData, elements, rP, swP);
            }
            finally { _orquestrandoTubo = false; }
        }

        /// <summary>
        /// (orquestracao continua) O que vem DEPOIS da passada principal (telemetria + as sessoes).
        /// Pode rodar na hora ou na vez da etapa (callback do adiamento) - entao nao pode depender
        /// do ActiveView nem de _view do escopo do comando.
        /// </summary>
        private Autodesk.Revit.UI.Result SessoesDepoisDaPrincipalTubo(ExternalCommandData commandData, ElementSet elements, Autodesk.Revit.UI.Result r, Artemis.BackEnd.Detalhamento.RelogioMotor swP)
        {
                // Passadas intermediarias do tubo: depois da passada principal, roda cada sessao
                // ligada com modelo ativo e registra no log o resumo do que cada uma lancou.
                var ctx = _ctxPassadasTubo;
                // No context or no sessions: the main result passes through unchanged and nothing
                // is logged.
                if (ctx == null || ctx.Sessoes.Count == 0) return r;
                ctx.MsPrincipal = swP.ElapsedMilliseconds;
                ctx.LancadasPrincipal = _idsDaPassadaTubo.Count;
                ctx.IsentosPrincipal = _isentosDaPrincipalTubo;
                // The main pass tags go into TagsAnteriores before any session runs, so each
                // session sees them as existing obstacles.
                ctx.TagsAnteriores.AddRange(_idsDaPassadaTubo);
                foreach (var kv in _retPlanejadosDaPassadaTubo)   // acumula o retangulo de cada tag do tubo (chave=tubo) pro contexto
                    ctx.RetangulosPlanejados[kv.Key] = kv.Value;
                // guarda o ID de cada tag da PRINCIPAL no contexto das passadas
                foreach (var idT in _idsDaPassadaTubo)
                    if (idT != null) ctx.IdsDaPrincipal.Add(ElementIdCompat.ValorId(idT));
                LogTubo(LinhaFimDaPrincipalTubo(ctx));
                // Runs after every pass so tags from the pass just finished are hidden before the
                // next one starts.
                Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.EsconderNovasAgora("ET.01 Tubos - passada principal");
                var bannerSoSetas = LinhaSoSetaNoInicioTubo(ctx);
                if (bannerSoSetas != null) LogTubo(bannerSoSetas);

                foreach (var s in ctx.Sessoes)
                {
                    // Checked before each session, so cancelling stops the loop between sessions;
                    // a cancel inside a session propagates from RodarSessaoTubo.
                    Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();   // cancelou -> a corrida para AGORA
                    LogTubo(LinhaInicioDaSessaoTubo(s, ctx));
                    string msg = null;
                    // sessao ja planejada -> replay: grava as tags planejadas.
                    Detalhamento existente = null;
                    // Replay only applies when the planned instance still holds its recording
                    // delegate; otherwise the session runs a fresh Execute.
                    if (_sessoesPlanejadasTubo != null && _sessoesPlanejadasTubo.TryGetValue(s, out existente) && existente._gravarSessaoTubo != null)
                    {
                        var gravarS = existente._gravarSessaoTubo;
                        // Cleared before calling it, so a second pass over this session cannot
                        // record the same tags twice, even if the recording throws.
                        existente._gravarSessaoTubo = null;    // replay UMA vez
                        try
                        {
                            RodarSessaoTubo(s, ctx, m => gravarS(), existente);
                        }
                        finally
                        {
                            // as tags REALMENTE inseridas desta sessao (replay) viram o plano da proxima execucao.
                            try { if (existente._view != null) Artemis.BackEnd.Detalhamento.TagsPlanejadas.Lancou(ElementIdCompat.ValorId(existente._view.Id), existente.MotorPlanejadasTubo()); } catch { }
                        }
                    }
                    else
                    {
                        // msg is local to each session, so one session's message never reaches
                        // message from the command.
                        RodarSessaoTubo(s, ctx, m => m.Execute(commandData, ref msg, elements));
                    }
                    LogTubo(LinhaFimDaSessaoTubo(s));
                    if (s.SoSeta) LogTubo(LinhaSetaUnicaDaSessaoTubo(s));
                    Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.EsconderNovasAgora("ET.01 Tubos - sessao");
                }
                LogTubo(LinhaResumoDasPassadasTubo(ctx));
                return r;
            }

        /// <summary>
        /// Roda a passada de UMA sessao. O delegado decide a passada: em producao, uma chamada
        /// <c>Execute</c> numa instancia nova. Uma sessao com falha NAO derruba as outras (as tags
        /// ja lancadas ficam no desenho e entram no obstaculo das seguintes); a falha e registrada
        /// na sessao.
        /// </summary>
        private static void RodarSessaoTubo(SessaoDaPassadaTubo s, ContextoPassadasTubo ctx, Func<Detalhamento, Autodesk.Revit.UI.Result> executar, Detalhamento existente = null)
        {
            var swS = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNew();
            // replay: a instancia ja esta pronta (planejada na visita) - nao cria outra nem reinicializa.
            var inst = existente ?? new Detalhamento { _sessaoTubo = s, _ctxPassadasTubo = ctx, _orquestrandoTubo = true };
            if (existente != null) existente._soPlanejarSessaoTubo = false;   // o replay NAO planeja de novo
            try
            {
                var rS = executar(inst);
                // Fim already set, by the callback or the pass itself, is kept; otherwise
                // Succeeded becomes "ok" and any other result its enum name.
                if (string.IsNullOrEmpty(s.Fim))                             // callback injetado nao preenche - preenche pelo resultado
                    s.Fim = (rS == Autodesk.Revit.UI.Result.Succeeded) ? "ok" : rS.ToString();
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote)
            {
                throw;   // cancelamento propaga pra parar o lote e nao virar "FALHOU" no log.
            }
            catch (Exception ex)
            {
                // Tags placed before the failure stay in the drawing; they are still counted and
                // added to TagsAnteriores below, so later sessions avoid them.
                int lancadasNaSessao = inst._idsDaPassadaTubo.Count;
                s.Fim = "FALHOU (" + ex.GetType().Name + ": " + ex.Message + ") - as passadas anteriores ja estavam no desenho" + (lancadasNaSessao > 0 ? "; as " + lancadasNaSessao.ToString(CultureInfo.InvariantCulture) + " tag(s) desta sessao inseridas antes da falha ficam (obstaculo FIXO das seguintes)" : "");
            }
            // Runs on both success and ordinary failure, but not on cancellation, which has
            // already been rethrown.
            s.Ms = swS.ElapsedMilliseconds;
            s.Lancadas = inst._idsDaPassadaTubo.Count;
            ctx.TagsAnteriores.AddRange(inst._idsDaPassadaTubo);
            // Keyed by pipe: a later session's rectangle for the same pipe replaces the earlier
            // one.
            foreach (var kv in inst._retPlanejadosDaPassadaTubo)              // retangulos das tags desta sessao pro contexto
                ctx.RetangulosPlanejados[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Aba de uma vista pra chave do subitem: pb (planta), 3d (3D), corte/elev (secoes), null = sem mapeamento.
        /// </summary>
        private static string AbaDaVistaTubo(View v)
        {
            // Plans are checked before sections; any view type not listed, such as sheets, returns
            // null and leaves the pipe flow unchanged.
            if (v == null) return null;
            if (v is ViewPlan) return "pb";
            if (v is View3D) return "3d";
            if (v is ViewSection)
            {
                if (v.ViewType == ViewType.Section || v.ViewType == ViewType.Detail) return "corte";
            }
            if (v is ViewSection && v.ViewType == ViewType.Elevation) return "elev";
            return null;
        }

        /// <summary>
        /// Decisao da passada principal (PURO). Grupo desligado: a principal roda sem filtro.
        /// Grupo ligado: subitem desligado vira filtro (Com inclinacao / Sem inclinacao), e a
        /// principal so roda se ao menos um dos dois subitens estiver ligado.
        /// </summary>
        private static bool DecisaoSubitensPrincipalTubo(bool grupoLigado, bool comLigado, bool semLigado, out bool filtraCom, out bool filtraSem)
        {
            // Example: group on, Com on, Sem off gives filtraSem = true and returns true. Both off
            // returns false, so the main pass does not run.
            filtraCom = filtraSem = false;
            if (!grupoLigado) return true;     // grupo desligado: principal roda sem filtro
            filtraCom = !comLigado;
            filtraSem = !semLigado;
            // retorno true = principal roda = comLigado OU semLigado ligado.
            return comLigado || semLigado;
        }

        /// <summary>
        /// De todas as sessoes cadastradas, so roda a que tem o SUBITEM PROPRIO ligado nessa aba
        /// e ao menos um modelo ativo. Sessao = id reconhecido por EhIdDeSessao; o modelo e o
        /// proprio da sessao, nunca herdado. Ids duplicados/normalizados contam 1x.
        /// </summary>
        /// <param name="sessoes">Lista de sessoes do produto (null = sem sessoes).</param>
        /// <param name="aba">Aba da vista ocupada: pb/3d/corte/elev.</param>
        /// <param name="subitemLigado">Subitem proprio da SESSAO ligado nessa aba.</param>
        /// <param name="carregar">Modelos da sessao. Pode devolver null = "sem modelos".</param>
        /// <param name="desligadas">Contador: sessao cadastrada cujo subitem PROPRIO esta desligado (info).</param>
        /// <param name="semModeloAtivo">Contador: subitem ligado mas sessao sem modelo ativo (info).</param>
        /// <returns>As sessoes ligadas com modelo ativo, sem ids duplicados.</returns>
        private static List<SessaoDaPassadaTubo> SessoesQueRodamTubo(IList<Artemis.FrontEnd.Shared.SessaoTagTubo> sessoes, string aba, Func<string, bool> subitemLigado, Func<string, List<Artemis.FrontEnd.Shared.ModeloTagTubo>> carregar, out int desligadas, out int semModeloAtivo)
        {
            desligadas = semModeloAtivo = 0;
            var rodam = new List<SessaoDaPassadaTubo>();
            if (sessoes == null || aba == null) return rodam;
            var dispensa = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var it in sessoes)
            {
                if (it == null || !Artemis.FrontEnd.Shared.SessoesTagTubo.EhIdDeSessao(it.Id)) continue;
                // Trimmed and lowercased before the duplicate check, so " A " and "a" count once
                // and only the first entry is kept.
                var id = it.Id.Trim().ToLowerInvariant();   // normalizar ANTES do dedup (so a 1a conta)
                if (!dispensa.Add(id)) continue;
                // qualquer falha de leitura do subitem DESLIGA a sessao; as demais rodam.
                bool ativaPropria = false;
                // A null subitemLigado counts as switched off.
                try { ativaPropria = subitemLigado != null && subitemLigado(id); }
                catch { ativaPropria = false; }
                if (!ativaPropria) { desligadas++; continue; }
                // Modelo proprio da sessao - NUNCA herdado. Falha de leitura
                // do modelo conta como "sem modelos".
                List<Artemis.FrontEnd.Shared.ModeloTagTubo> modelos = null;
                try { modelos = carregar != null ? carregar(id) : null; }
                catch { modelos = null; }
                // Null or failed loading becomes an empty list, which counts as zero active
                // models.
                modelos = modelos ?? new List<Artemis.FrontEnd.Shared.ModeloTagTubo>();
                // O "Ativo" de cada modelo decide o que sera tagueado. Com zero ativos,
                // a sessao e pulada.
                int ativos = modelos.Count(m => m != null && m.Ativo);
                if (ativos == 0)
                {
                    semModeloAtivo++;
                    continue;
                }
                var sessao = new SessaoDaPassadaTubo
                {
                    Sessao = new Artemis.FrontEnd.Shared.SessaoTagTubo { Id = id, Nome = it.Nome, Usar = Artemis.FrontEnd.Shared.SessoesTagTubo.NormalizarUsar(it.Usar) },
                    Modelos = modelos,
                    Ativos = ativos,
                    Chave = Artemis.FrontEnd.Shared.ArtemisConfig.ChaveDetTuboSubitem(aba, id) ?? ""
                };
                // Siblings are not resolved here because the type inventory is still null;
                // PrepararPassadasTubo adds them later once sessions are known to run.
                foreach (var p in ParesDaListaTubo(modelos, null, out _)) sessao.Pares.Add(p);   // so (Familia,Tipo) nos pares
                rodam.Add(sessao);
            }
            return rodam;
        }

        /// <summary>
        /// Chaves "Familia|Tipo" de uma lista de modelos (normalizadas, sem repeticao). Alem dos
        /// tipos nomeados no modelo, entram os IRMAOS que o motor lanca de verdade (mesma familia,
        /// outro tipo), resolvidos por <c>porFamilia</c>; <c>irmaos</c> conta os irmaos acrescentados.
        /// </summary>
        private static List<string> ParesDaListaTubo(IEnumerable<Artemis.FrontEnd.Shared.ModeloTagTubo> lista, IDictionary<string, List<TipoDaFamiliaTubo>> porFamilia, out int irmaos)
        {
            irmaos = 0;
            var pares = new List<string>();
            if (lista == null) return pares;
            var vistos = new HashSet<string>(StringComparer.Ordinal);
            foreach (var m in lista)
            {
                foreach (var p in Artemis.FrontEnd.Shared.SessoesTagTubo.ParesFamiliaTipo(m))
                {
                    var np = NormalizarParTubo(p);
                    // Empty keys are skipped, and "vistos" keeps each key once across all models
                    // in the list.
                    if (np.Length > 0 && vistos.Add(np)) pares.Add(np);
                }
                // IRMAOS que o motor lanca de verdade.
                foreach (var irmao in IrmaosQueOMotorLancaTubo(m, porFamilia))
                {
                    // The sibling key uses this model's own family. Example: family "Tag A" with
                    // sibling "T2" gives "tag a|t2".
                    var chave = NormalizarParTubo((m.Familia ?? "").Trim() + "|" + irmao);
                    if (chave.Length > 0 && vistos.Add(chave)) { pares.Add(chave); irmaos++; }
                }
            }
            return pares;
        }

        /// <summary>
        /// Os IRMAOS do modelo que o motor LANCA: resolvidos pelo mesmo planejamento de simbolos
        /// do caminho de tags. Modelo sem tipos, familia vazia ou fora do inventario = lista vazia.
        /// </summary>
        private static List<string> IrmaosQueOMotorLancaTubo(Artemis.FrontEnd.Shared.ModeloTagTubo m, IDictionary<string, List<TipoDaFamiliaTubo>> porFamilia)
        {
            var irmaos = new List<string>();
            if (m == null || porFamilia == null) return irmaos;
            // Returns empty only when both types are blank; one type is enough to plan.
            if (string.IsNullOrWhiteSpace(m.TipoPositivo) && string.IsNullOrWhiteSpace(m.TipoNegativo)) return irmaos;   // modelo sem tipos: nada a registrar
            var familia = (m.Familia ?? "").Trim();
            if (familia.Length == 0 || !porFamilia.TryGetValue(familia, out var tipos) || tipos == null) return irmaos;
            foreach (var s in PlanejarSimbolosDoModeloTubo(familia, m.TipoPositivo, m.TipoNegativo, NormalizarPosTubo(m.Posicao), porFamilia, out _))
            {
                if (s == null || !s.Irmao) continue;   // so os IRMAOS que o motor lanca
                foreach (var t in tipos)
                {
                    // Matching is by Ref, not by name, so two families that share a type name
                    // cannot swap types.
                    if (t != null && Equals(t.Ref, s.Ref))   // POR IDENTIDADE: nome repetido em outra familia nao rouba o tipo
                    {
                        // A matching type with no name adds nothing but still stops the search.
                        if (string.IsNullOrEmpty(t.Tipo)) break;
                        irmaos.Add(t.Tipo);
                        break;
                    }
                }
            }
            return irmaos;
        }

        private static string NormalizarParTubo(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            int cut = p.IndexOf('|');
            // "Fam" becomes "fam|": a family with an empty type, which other code reads as a
            // wildcard for the whole family.
            if (cut < 0) return p.Trim().ToLowerInvariant() + "|";   // nome de familia puro = curinga: todos os tipos da familia
            // Only the first '|' splits; any later '|' stays part of the type.
            return p.Substring(0, cut).Trim().ToLowerInvariant() + "|" + p.Substring(cut + 1).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Pares das sessoes que a PRINCIPAL deve pular (isentos): os que a principal nao lanca.
        /// Pares que a principal ja lanca (mesmo par, ou a familia inteira como curinga) e
        /// curingas de familia que a principal ja tagueia sao contados em <c>repetidos</c>.
        /// </summary>
        private static HashSet<string> ParesIsentosTubo(IEnumerable<SessaoDaPassadaTubo> sessoes, IEnumerable<string> paresPrincipal, out int repetidos)
        {
            repetidos = 0;
            var noPrincipal = new HashSet<string>(StringComparer.Ordinal);   // pares que a PRINCIPAL JA lanca (ja normalizados)
            if (paresPrincipal != null) foreach (var p in paresPrincipal) noPrincipal.Add(NormalizarParTubo(p));
            var famPrincipal = new HashSet<string>(noPrincipal.Select(FamiliaDoParTubo), StringComparer.Ordinal);
            var isentos = new HashSet<string>(StringComparer.Ordinal);
            var contados = new HashSet<string>(StringComparer.Ordinal);   // distintos REPETIDOS
            if (sessoes != null)
            {
            foreach (var s in sessoes)
                foreach (var par in s.Pares)
                {
                    var fam = FamiliaDoParTubo(par);
                    // Example: the main pass has "fam|" and a session has "fam|t1"; the main pass
                    // already places it, so it is counted and not exempted.
                    if (noPrincipal.Contains(par) || noPrincipal.Contains(fam + "|"))   // exata com o PROPRIO tipo, OU com a FAMILIA INTEIRA (curinga): a principal JA lanca
                    { contados.Add(par); continue; }
                    // A session wildcard whose family the main pass tags only by specific types is
                    // counted as repeated and also made exempt, since no continue follows.
                    if (par == fam + "|" && famPrincipal.Contains(fam)) contados.Add(par);   // sessao curinga de familia que a principal ja tagueia: conta como repetido
                    isentos.Add(par);
                }
            }
            // Counts distinct pairs, so the same pair in two sessions counts once.
            repetidos = contados.Count;
            return isentos;
        }

        /// <summary>A familia de um par normalizado: "familia|tipo" -> familia.</summary>
        private static string FamiliaDoParTubo(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            int cut = p.IndexOf('|');
            // A string with no '|' is returned whole as the family.
            return cut < 0 ? p : p.Substring(0, cut);
        }

        /// <summary>
        /// A passada principal roda se o grupo esta ligado E algum subitem (com/sem) ligado, OU
        /// se o grupo esta desligado. Os flags alimentam <c>_filtraComTubo</c>/<c>_filtraSemTubo</c>.
        /// Inicializa o contexto das passadas (nulo quando nao ha sessao que rode).
        /// </summary>
        private bool PrepararPassadasTubo()
        {
            // Both are reset first so an early return never leaves state from an earlier view.
            _ctxPassadasTubo = null;                                                        // sem sessao que rode, o ctx fica nulo -> sem orquestrador
            _filtraComTubo = _filtraSemTubo = false;                                          // sem grupo ligado, nao filtra
            var kAba = AbaDaVistaTubo(_view);
            if (kAba == null) return true;                                                    // outro tipo de vista: nao mexe no fluxo atual
            // Leitura SEGURA da config: qualquer falha vira default-ligado.
            bool grupoLigado = false, comLigado = true, semLigado = true;
            try
            {
                grupoLigado = Artemis.FrontEnd.Shared.ArtemisConfig.DetTuboGrupo(kAba);
                if (grupoLigado)
                {
                    comLigado = Artemis.FrontEnd.Shared.ArtemisConfig.DetTuboSubitem(kAba, "cominc");
                    semLigado = Artemis.FrontEnd.Shared.ArtemisConfig.DetTuboSubitem(kAba, "seminc");
                }
            }
            catch { grupoLigado = false; comLigado = semLigado = true; }  // qualquer falha = default-ligado
            // PONTO UNICO: decide a passada principal UMA vez e passa o resultado pro Execute.
            bool runMainTubo = DecisaoSubitensPrincipalTubo(grupoLigado, comLigado, semLigado, out _filtraComTubo, out _filtraSemTubo);
            var ctxT = new ContextoPassadasTubo { Aba = kAba, PrincipalLigada = runMainTubo, FiltraCom = _filtraComTubo, FiltraSem = _filtraSemTubo };
            if (grupoLigado)
            {
                List<Artemis.FrontEnd.Shared.SessaoTagTubo> cfgSessoes = null;
                try { cfgSessoes = Artemis.FrontEnd.Shared.SessoesTagTubo.Carregar(); }
                catch { cfgSessoes = null; }
                ctxT.SessoesNoCfg = cfgSessoes != null ? cfgSessoes.Count : 0;
                int nDesl, nSemM;
                // Sessions are read only when the group is on; with the group off, Sessoes keeps
                // its default and no session runs.
                ctxT.Sessoes = SessoesQueRodamTubo(cfgSessoes, kAba, idS => Artemis.FrontEnd.Shared.ArtemisConfig.DetTuboSubitem(kAba, idS), idS => Artemis.FrontEnd.Shared.ModelosTagTubo.Carregar(idS), out nDesl, out nSemM);
                ctxT.Desligadas = nDesl;
                ctxT.SemModeloAtivo = nSemM;
            }
            if (ctxT.Sessoes.Count > 0)   // so monta pares/obstaculo se alguma sessao vai rodar
            {
                IDictionary<string, List<TipoDaFamiliaTubo>> porFamiliaTubo = null;
                // Without the inventory, pairs are still built but no siblings are added.
                try { porFamiliaTubo = TiposDeTagPorFamiliaTubo(ConstruirCacheTagSymbols()); }
                catch { porFamiliaTubo = null; }
                int irmaosTubo = 0;
                foreach (var s in ctxT.Sessoes)
                {
                    int ir;
                    foreach (var p in ParesDaListaTubo(s.Modelos, porFamiliaTubo, out ir)) s.Pares.Add(p);
                    irmaosTubo += ir;
                }
                // Os dois modelos principais opcionais - Com/Sem inclinacao:
                // entram no registro de pares da principal.
                var paresCS = new List<string>();
                var modelosCS = new List<List<Artemis.FrontEnd.Shared.ModeloTagTubo>>();
                int irmaosCS;
                // A failure on one id loses only that id's pairs; the other id is still read.
                foreach (var id in new[] { "cominc", "seminc" })
                {
                    try
                    {
                        var m = Artemis.FrontEnd.Shared.ModelosTagTubo.Carregar(id);
                        if (m != null) modelosCS.Add(m);
                        paresCS.AddRange(ParesDaListaTubo(m, porFamiliaTubo, out irmaosCS));
                        irmaosTubo += irmaosCS;
                    }
                    catch { /* falha de leitura = sem modelos da colecao aqui */ }
                }
                // Must run after every session's Pares is filled above, including siblings.
                ctxT.ParesIsentosDaPrincipal = ParesIsentosTubo(ctxT.Sessoes, paresCS, out int repetidos);
                ctxT.ParesRepetidosComPrincipal = repetidos;
                ctxT.ParesDaPrincipal = new HashSet<string>(paresCS.Select(NormalizarParTubo), StringComparer.Ordinal);
                ctxT.ParesIrmaos = irmaosTubo;
                // Marca as sessoes SO SETA; uma falha aqui nao derruba as sessoes.
                try
                {
                    // On failure every session has SoSeta cleared and the error is kept in
                    // FalhaD363, so the sessions still run as normal passes.
                    MarcarSessoesSoSetaTubo(ctxT, modelosCS, porFamiliaTubo);
                }
                catch (Exception exD363)
                {
                    // As sessoes proprias continuam elegiveis.
                    foreach (var s in ctxT.Sessoes) if (s != null) s.SoSeta = false;
                    ctxT.FalhaD363 = exD363.GetType().Name + ": " + exD363.Message;
                }
                // The context is set only when at least one session will run; otherwise it stays
                // null and the orchestrator takes the direct path.
                _ctxPassadasTubo = ctxT;
                LogTubo(LinhaInicioDaPrincipalTubo(ctxT));
            }
            else if (!runMainTubo)
            {
                LogTubo(string.Format(CultureInfo.InvariantCulture, "  [TUBO-SESSAO] (D-151) aba {0}: subitens Com inclinacao e Sem inclinacao DESLIGADOS e nenhuma sessao ligada com modelo ativo ({1} sessao(oes) no cfg: {2} desligada(s), {3} sem modelo ativo) - nada a taguear nesta vista", kAba, ctxT.SessoesNoCfg, ctxT.Desligadas, ctxT.SemModeloAtivo));
            }
            // Returns only the main-pass decision; sessions can still run when this is false.
            return runMainTubo;
        }

        /// <summary>
        /// Indices dos ids que estao no universo da vista, e a contagem dos de fora.
        /// Universo null = sem filtro (todos entram); ids null = lista vazia.
        /// </summary>
        internal static List<int> IndicesNoUniversoTubo(IList<long> ids, ICollection<long> universo, out int fora)
        {
            var entram = new List<int>();
            fora = 0;
            if (ids == null) return entram;
            for (int i = 0; i < ids.Count; i++)
            {
                // Returns positions, not ids, so the caller keeps the original order and
                // duplicates of the pipe list.
                if (universo == null || universo.Contains(ids[i])) entram.Add(i);
                else fora++;
            }
            return entram;
        }

        /// <summary>
        /// Restringe os tubos da passada ao universo da vista (congelado na primeira passada).
        /// Passadas seguintes: so passa o que estava no primeiro universo, pra nao re-taguear
        /// nem duplicar; o log registra o resultado. Falha: passada intacta, nunca quebra o fluxo.
        /// </summary>
        private List<Autodesk.Revit.DB.Element> UniversoDaVistaTubo(List<Autodesk.Revit.DB.Element> tubos)
        {
            try
            {
                var ctx = _ctxPassadasTubo;
                if (ctx == null || tubos == null) return tubos;
                var idsTubos = tubos.Select(t => ElementIdCompat.ValorId(t.Id)).ToList();
                long vistaKey = _view != null ? ElementIdCompat.ValorId(_view.Id) : -1L;
                string quem = _sessaoTubo == null ? "principal" : "sessao " + _sessaoTubo.Id;
                // The first pass to get here, main or session, sets the universe and passes its
                // own pipes through unchanged.
                if (ctx.UniversoDaVista == null)
                {
                    ctx.UniversoDaVista = new HashSet<long>(idsTubos);   // universo guardado: os tubos desta primeira passada
                    ctx.VistaDoUniverso = vistaKey;
                    ctx.QuemGravouUniverso = quem;
                    return tubos;
                }
                int fora;
                var dentro = IndicesNoUniversoTubo(idsTubos, ctx.UniversoDaVista, out fora);
                var entram = dentro.Select(i => tubos[i]).ToList();
                // Only the first 12 outside ids go into the log, so the line stays short; the full
                // count is in "fora".
                var foraIds = idsTubos.Where(id => !ctx.UniversoDaVista.Contains(id)).Take(12).ToList();
                LogTubo(LinhaUniversoDaVistaTubo(quem, idsTubos.Count, entram.Count, fora, ctx.UniversoDaVista.Count, ctx.QuemGravouUniverso, ctx.VistaDoUniverso, vistaKey, foraIds));
                return entram;
            }
            catch { return tubos; }
        }
    }
}
