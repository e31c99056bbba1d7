/*
 * Plans and inserts flow-arrow tags along pipes, and builds the list of pipe tag models those
 * arrows and the text tags draw from. LancarFlechasDeFluxoTubo turns the already inserted text
 * tags into obstacle rectangles and calls PlanejarFlechasTubo. That method plans each candidate,
 * counts failures by a cause string, and hands the finished plans to InserirTags.
 * PlanejarFlechaTuboNucleo picks the arrow type by direction, measures its box and walks along the
 * pipe until a spot is free. ResolverModelosTubo fills the with/without-inclination model groups,
 * or one shared slot in a single-tag session, and the log counters the summary prints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Tells whether a model's conditions accept this pipe. The pipe context is built lazily
        /// and cached on the geometry object, so later questions about other models reuse it.
        /// </summary>
        private bool CasaFlechaTubo(Element pipe, GeoFlechaTubo g, ModeloResolvidoTubo m)
        {
            // A model without conditions accepts every pipe and never triggers reading the
            // context.
            if (m.SemCondicao) return true;

            // contexto do tubo lido uma vez so', na primeira pergunta
            if (g.Contexto == null && !g.ContextoLido)
            {
                // The flag is set before building, so a null context is not rebuilt on every later
                // call; those calls match against null.
                g.ContextoLido = true;
                g.Contexto = MontarContextoDoTubo(pipe);
            }
            return CasaModeloTubo(m.Condicoes, g.Contexto);
        }

        // planejador de uma flecha de tubo: escolhe o tipo pelo sentido, mede a caixa e
        // procura vaga em passos ao longo do tubo; causa diz por que nao achou
        private Plano PlanejarFlechaTuboNucleo(Element pipe, GeoFlechaTubo g, List<SymClass> flechas, string posicao, out string causa, out bool peloIndice)
        {
            peloIndice = false;
            causa = "ok";
            // The step comes from a millimetre constant converted by MmP; the negated comparison
            // also rejects NaN, so a broken scale ends with cause "escala".
            double passo = MmP(TUBO_PASSO_ALONG_MM_F1);
            if (g == null || !(passo > 1e-9)) { causa = "escala"; return null; }
            string baseN = NormalizarPosTubo(posicao);
            // Only the second item of the height tuple is used, as the sign passed to the type
            // choice together with the target direction.
            int signo = SinalDaAltura(baseN).Item2;
            SymClass sc = EscolherTipoFlechaTubo(flechas, g.SentidoAlvo, signo, out peloIndice);
            if (sc == null) { causa = "sem tipo no sentido"; return null; }
            // medida do tipo escolhido
            var dim = MedidaDaTagTubo(sc, pipe);
            // Each early return leaves a distinct cause text that PlanejarFlechasTubo counts by
            // exact string.
            if (dim == null) { causa = "sem medida"; return null; }
            double w = dim.Value.w, h = dim.Value.h;
            // caixa que nao cabe no comprimento do tubo: nao coube
            double fatorCabe = g.FatorCabe > 0 ? g.FatorCabe : _fatorCabeTubo;
            if (NaoCabePelaPoluicaoTubo(w, g.LenUv, 1.0, fatorCabe, out bool isolada))
            {
                // Only boxes flagged as isolated add to the pollution counter; all misfits still
                // report "nao coube".
                if (isolada) _flechaBarradaPelaPoluicao++;
                causa = "nao coube"; return null;
            }
            // centro da caixa afastado do tubo, com o offset do tipo
            double distCaixaCentro = Artemis.FrontEnd.Shared.PosicaoTagTubo.CentroDaCaixaComOffset(baseN, g.RaioTubo, h, dim.Value.pitchFt, g.Margem, OffsetFtTubo(sc));
            // bbox da caixa (corpo girado), no referencial (u,v) do tubo
            double aabbHU = w / 2.0 * Math.Abs(g.DuPipe) + h / 2.0 * Math.Abs(g.DuPerp);
            double aabbHV = w / 2.0 * Math.Abs(g.DvPipe) + h / 2.0 * Math.Abs(g.DvPerp);
            // caixa no plano do tubo, antes do deslocamento ao longo dele
            double uBase = g.UMid + g.DuPerp * distCaixaCentro, vBase = g.VMid + g.DvPerp * distCaixaCentro;
            // quanto a caixa pode andar ao longo do tubo sem passar das pontas
            double maxAlong = (g.LenUv * 1.0 - w) / 2.0; if (maxAlong < 0) maxAlong = 0;
            // The closure takes the set of ids to ignore and tries the offsets in the order
            // SequenciaAoLongoTubo gives. The first offset that stays inside the crop and has zero
            // conflicts becomes the plan. It returns null when none qualifies.
            Func<HashSet<long>, Plano> testar = (HashSet<long> ignF) =>
            {
                var steps = SequenciaAoLongoTubo(uBase, vBase, g.DuPipe, g.DvPipe, maxAlong, passo, ignF);
                for (int i = 0; i < steps.Count; i++)
                {
                    double d = steps[i];
                    double u = uBase + g.DuPipe * d, v = vBase + g.DvPipe * d;
                    // Candidates cut by the view crop are counted separately from those rejected
                    // for conflicts.
                    if (!CaixaNoRecorteTubo(u, v, g.DuPipe, g.DvPipe, w / 2.0, h / 2.0)) { _recorteCandFlecha++; continue; }
                    if (ContarConflitosFlechaTubo(u, v, g.DuPipe, g.DvPipe, w / 2.0, h / 2.0, aabbHU, aabbHV, ignF) != 0) continue;
                    var plano = MontarPlano(pipe, sc.Sym, u, v, g.UMid, g.VMid, g.Mid, w, h, g.DuPipe, g.DvPipe, dim.Value.rotMm, dim.Value.pitchFt, aabbHU, aabbHV);
                    // Arrows are planned without a leader, whatever MontarPlano set.
                    plano.ForcarLeader = false; // flecha sem leader
                    MarcarOffsetNoPlanoTubo(plano, sc); // offset do tipo no plano
                    return plano; // achou a aceitavel - para
                }
                return null;
            };
            // no meio: busca em dois tempos; nas outras posicoes testa direto
            Plano escolhido = baseN == "meio" ? BuscarMeioEmDoisTemposD343(g.Ignorar, g.UMid, g.VMid, g.DuPipe, g.DvPipe, g.LenUv, g.RaioTubo, w, testar, x => x != null) : testar(g.Ignorar);
            if (escolhido != null) return escolhido;
            causa = "sem vaga";
            return null;
        }
        /// <summary>
        /// Replaces the obstacle rectangles with the given text rectangles. The oriented-box list
        /// is emptied, so only these axis-aligned rectangles remain. A null list leaves both empty.
        /// </summary>
        private void ReservarTextoParaFlechaTubo(List<(double MinU, double MinV, double MaxU, double MaxV, long TuboId)> rets)
        {
            // o texto ja postado vira obstaculo para as flechas
            _tagsColocadas.Clear();
            if (rets != null) _tagsColocadas.AddRange(rets);
            _tagsColocadasObb.Clear();
        }

        // planejamento das flechas de todos os candidatos, com a contagem por causa e por modelo
        private void PlanejarFlechasTubo()
        {
            // Every list and counter is reset, so a second run reports only its own candidates.
            _planosFlechaTubo.Clear();
            _flechaPorModelo.Clear();
            _flechaPorGrupoModelo.Clear();
            _flechaCom = _flechaIndice = _flechaSemModelo = _flechaNaoCoube = _flechaSemVaga = _flechaSemTipo = _flechaSemMedida = _flechaEscala = 0;
            foreach (var cand in _candidatosFlechaTubo)
            {
                // Checked once per candidate, so a cancel request stops planning between pipes.
                Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                var p = PlanejarFlechaPelosModelosTubo(cand.Pipe, cand.Geo, out string causa, out bool peloIndice, out string nomeModelo);
                if (p != null) { _planosFlechaTubo.Add(p); _flechaCom++; if (peloIndice) _flechaIndice++;
                    ContarFlechaNoCurtoTubo(cand.Pipe);
                    string chaveMod = nomeModelo ?? "?";
                    // TryGetValue leaves k at 0 for a new model, so the first arrow stores 1.
                    _flechaPorModelo.TryGetValue(chaveMod, out int k); _flechaPorModelo[chaveMod] = k + 1; // quem ganhou (por modelo)
                    // tambem por grupo + modelo
                    string chaveGrupo = ChaveFlechaPorGrupoTubo(p, chaveMod);
                    _flechaPorGrupoModelo.TryGetValue(chaveGrupo, out int kg); _flechaPorGrupoModelo[chaveGrupo] = kg + 1;
                } else switch (causa)
                {
                    case "sem modelo": _flechaSemModelo++; break;
                    case "nao coube": _flechaNaoCoube++; break;
                    case "sem vaga": _flechaSemVaga++; break;
                    case "sem tipo no sentido": _flechaSemTipo++; break;
                    case "sem medida": _flechaSemMedida++; break;
                    // Any cause not listed above, including "escala", lands in the scale counter.
                    default: _flechaEscala++; break;
                }
            }
        }
        /// <summary>
        /// Skips sessions, and candidates count as not attempted when arrows are off. Otherwise it
        /// reserves text, plans and inserts. Errors other than cancellation are recorded instead of
        /// thrown, leaving the already inserted text in place, and the timing and summary are
        /// logged either way.
        /// </summary>
        private void LancarFlechasDeFluxoTubo(List<(Plano Plano, ElementId Id)> textoInserido)
        {
            if (_sessaoTubo != null) return; // sessao de tag individual nao lanca flechas aqui
            System.Diagnostics.Stopwatch fsw = System.Diagnostics.Stopwatch.StartNew();
            int inseridas = 0; _flechaNaoTentados = 0;
            int totalCand = _candidatosFlechaTubo.Count;
            if (_estadoFlechaTubo != ESTADO_FLECHA_LIGADA)
            {
                // With arrows switched off, every candidate is reported as not attempted rather
                // than under a failure cause.
                _flechaNaoTentados = totalCand; // desligado: nao tenta (nao e culpa de risco nem de vaga)
            }
            else if (totalCand > 0)
            {
            try {
                // reserva o texto ja inserido, para a flecha nao encostar nele
                var tubosComTextoTodos = new List<(double MinU, double MinV, double MaxU, double MaxV, long TuboId)>();
                if (textoInserido != null)
                    foreach ((Plano planoT, ElementId idT) in textoInserido)
                    {
                        // A text tag without a plan is reserved with pipe id 0.
                        long idTubo = (planoT != null) ? SafeId(planoT.Pipe) : 0L;
                        // retangulo real da tag inserida; sem ele, o retangulo do plano
                        if (RetanguloRealDaTag(idT, out double rMinU, out double rMinV, out double rMaxU, out double rMaxV))
                        { tubosComTextoTodos.Add((rMinU, rMinV, rMaxU, rMaxV, idTubo)); _flechaTextoReal++; }
                        else if (planoT != null)
                        { tubosComTextoTodos.Add((planoT.UTag - planoT.AabbHalfU, planoT.VTag - planoT.AabbHalfV, planoT.UTag + planoT.AabbHalfU, planoT.VTag + planoT.AabbHalfV, idTubo)); _flechaTextoPlano++; }
                    }
                // Reservation runs before planning so the text rectangles are already obstacles
                // when arrow spots are tested.
                ReservarTextoParaFlechaTubo(tubosComTextoTodos);
                PlanejarFlechasTubo();
                if (_planosFlechaTubo.Count > 0)
                {
                    // Ids of the arrows inserted here join the pass's id set; null ids are
                    // skipped.
                    var inseridasF = InserirTags(_planosFlechaTubo);
                    inseridas = inseridasF.Count;
                    // ids inseridos nesta passada
                    foreach ((Plano plano, ElementId id) in inseridasF)
                        if (id != null) _idsDaPassadaTubo.Add(id);
                }
            } catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) {
                // Batch cancellation is rethrown unchanged so the whole batch stops.
                throw; // cancelamento sobe inteiro
            } catch (Exception fex) {
                _flechaErro = fex.GetType().Name + ": " + fex.Message; // texto simples/leader/risco ja estavam postados
                // Candidates already planned before the failure are counted by their causes. With
                // 10 candidates and 6 counted, 4 become "nao tentados", clamped at 0.
                int plan = _flechaCom + _flechaSemModelo + _flechaNaoCoube + _flechaSemVaga + _flechaSemTipo + _flechaSemMedida + _flechaEscala;
                _flechaNaoTentados = Math.Max(0, totalCand - plan); // nao planejados por causa da excecao
            }}
            fsw.Stop(); _flechaMs = fsw.ElapsedMilliseconds;
            LogTubo(ResumoFlechaTubo(inseridas));
            string resumoObb = ResumoObbFlechaTubo();
            // The oriented-box summary is logged only when it exists, arrows are on and there were
            // candidates.
            if (resumoObb != null && _estadoFlechaTubo == ESTADO_FLECHA_LIGADA && totalCand > 0) LogTubo(resumoObb);
        }
        // chave do grupo de uma flecha: grupo do plano + nome do modelo, so' pra agrupar
        private string ChaveFlechaPorGrupoTubo(Plano p, string modelo)
        {
            // A missing plan, a missing entry or any lookup error leaves the group empty, giving a
            // key such as " || Modelo A".
            string g = null;
            try { if (p != null) _grupoDoPlanoTubo.TryGetValue(p, out g); } catch { }
            return (g ?? "") + " || " + (modelo ?? "?");
        }

        // resumo das flechas por grupo e modelo; o grupo so' aparece quando o mesmo modelo esta em mais de um
        private static List<string> TextoFlechaPorGrupoTubo(Dictionary<string, int> porGrupo)
        {
            var lista = new List<string>();
            if (porGrupo == null) return lista;
            int P = " || ".Length;
            Func<string, string> nome = k => { int i = k.IndexOf(" || ", StringComparison.Ordinal); return i >= 0 ? k.Substring(i + P) : k; };
            Func<string, string> grupo = k => { int i = k.IndexOf(" || ", StringComparison.Ordinal); return i >= 0 ? k.Substring(0, i) : ""; };
            var gruposPorNome = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (string k in porGrupo.Keys)
            {
                if (!gruposPorNome.TryGetValue(nome(k), out var s)) { s = new HashSet<string>(StringComparer.Ordinal); gruposPorNome[nome(k)] = s; }
                s.Add(grupo(k));
            }
            foreach (KeyValuePair<string, int> kv in porGrupo)
            {
                string n = nome(kv.Key), g = grupo(kv.Key);
                bool comG = gruposPorNome[n].Count > 1;
                lista.Add((comG ? (g.Length == 0 ? "(sem grupo) " : g + " ") : "") + "'" + n + "' " + kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            return lista;
        }
        // resumo do fluxo das flechas para o log
        private string ResumoFlechaTubo(int inseridas)
        {
            int total = _candidatosFlechaTubo.Count;
            int semL = 0;
            // Candidates flagged SemTextoDaLista fill format slot 28; the rest fill slot 27.
            foreach (var f in _candidatosFlechaTubo) if (f.Geo != null && f.Geo.SemTextoDaLista) semL++;
            List<string> porGrupo = TextoFlechaPorGrupoTubo(_flechaPorGrupoModelo);
            // Slot 11 is used twice, as arrows planned and as the denominator of inserted. Slot 21
            // is candidates minus inserted, clamped at 0.
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-FLECHA] {0} | modelos Flecha (D-138): com inclinacao {1} em uso de {2} ({3} inativo(s), {4} sem simbolo), sem inclinacao {5} em uso de {6} ({7} inativo(s), {8} sem simbolo) | tipos nao achados: {9} | candidatos (nenhum texto coube entre as pontas {27} + nenhum modelo de texto valeu {28}): {10} | com flecha: {11} (tipo pelo indice: {12}) | sem modelo Flecha que case: {13} | nao coube: {14} | sem vaga: {15} | sem tipo no sentido: {16} | sem medida: {17} | escala doente: {18} | nao tentados: {19} | inseridas {20} de {11} | sem tag nenhuma: {21} | por modelo: {22} | texto reservado: {23} pelo desenho + {24} pelo plano | {25} ms{26}",
                _estadoFlechaTubo, _flechaEmUsoC, _flechaNaListaC, _flechaInativasC, _flechaSemSimboloC,
                _flechaEmUsoS, _flechaNaListaS, _flechaInativasS, _flechaSemSimboloS,
                string.IsNullOrEmpty(_flechaTiposNaoAchados) ? "nenhum" : _flechaTiposNaoAchados, total,
                _flechaCom, _flechaIndice, _flechaSemModelo, _flechaNaoCoube, _flechaSemVaga, _flechaSemTipo, _flechaSemMedida, _flechaEscala, _flechaNaoTentados,
                inseridas, Math.Max(0, total - inseridas),
                porGrupo.Count == 0 ? "nenhuma" : string.Join(", ", porGrupo),
                _flechaTextoReal, _flechaTextoPlano, _flechaMs,
                _flechaErro == null ? "" : " | FALHOU (" + _flechaErro + ") - o texto ja estava no desenho",
                total - semL, semL);
        }

        // ---------- modelos de tag de tubo ----------
        // resolve os modelos dos dois grupos (com/sem inclinacao); a sessao de tag individual usa os modelos dela
        private bool ResolverModelosTubo(Dictionary<string, FamilySymbol> cache)
        {
            // State is rebuilt on every call, so models and per-pipe matches from an earlier run
            // are discarded.
            _modTubo = new EstadoModelosTubo();
            _casaModeloPorTubo = new Dictionary<long, CasamentoTubo>();
            if (_sessaoTubo != null) return ResolverModelosDaSessaoTubo(cache);
            var porFamilia = TiposDeTagPorFamiliaTubo(cache);
            Func<string, List<string>, List<SymClass>> legado = (fam, tipos) => ResolverLista(cache, fam, tipos);
            List<ModeloTagTubo> modelosComInc = null, modelosSemInc = null;
            // A load failure counts as an empty group: MontarModelosDoGrupoTubo returns an empty
            // list for null.
            try { modelosComInc = ModelosTagTubo.Carregar("cominc"); }
            catch { modelosComInc = null; }
            try { modelosSemInc = ModelosTagTubo.Carregar("seminc"); }
            catch { modelosSemInc = null; }
            _modelosComIncTubo = MontarModelosDoGrupoTubo(0, modelosComInc, porFamilia, legado);
            _modelosSemIncTubo = MontarModelosDoGrupoTubo(1, modelosSemInc, porFamilia, legado);
            // The larger group size is kept as the model count used by the penalty logic.
            _nModelosPenalTubo = Math.Max(_modelosComIncTubo.Count, _modelosSemIncTubo.Count);
            _modTubo.MaiorN = _nModelosPenalTubo;
            _posComInc = _modelosComIncTubo.Select(m => m.Posicao).ToArray();
            _posSemInc = _modelosSemIncTubo.Select(m => m.Posicao).ToArray();
            // caminho legado: o primeiro modelo de cada grupo ocupa a posicao maior
            _symsMaiorComInc = _modelosComIncTubo.Count > 0 ? _modelosComIncTubo[0].Syms : new List<SymClass>();
            _symsMedioComInc = new List<SymClass>();
            _symsMenorComInc = new List<SymClass>();
            _symsMaiorSemInc = _modelosSemIncTubo.Count > 0 ? _modelosSemIncTubo[0].Syms : new List<SymClass>();
            _symsMedioSemInc = new List<SymClass>();
            _symsMenorSemInc = new List<SymClass>();
            // Succeeds when at least one group has an active model with symbols.
            return _modelosComIncTubo.Count > 0 || _modelosSemIncTubo.Count > 0;
        }

        // sessao de tag individual: a lista dos modelos vem da sessao em vez do disco
        private bool ResolverModelosDaSessaoTubo(Dictionary<string, FamilySymbol> cache)
        {
            var porFamilia = TiposDeTagPorFamiliaTubo(cache);
            Func<string, List<string>, List<SymClass>> legado = (fam, tipos) => ResolverLista(cache, fam, tipos);
            bool ok = MontarModelosDaSessaoTubo(_sessaoTubo?.Modelos, porFamilia, legado);
            // sem modelo util e com tipo no sentido que nao foi achado: anota nas metricas
            try
            {
                // Recorded only when no model resolved and slot 0 holds a family with missing
                // direction types. The type names are joined with a control-character separator.
                // long.MinValue stands for no view.
                if (!ok && _modTubo != null && _modTubo.FamiliaSemTipo[0] != null && _modTubo.TiposSemTipo[0].Count > 0)
                    BatchMetrics.SomarSessaoSemTipo(_sessaoTubo?.Nome ?? "?", _modTubo.FamiliaSemTipo[0],
                        string.Join("\x01", _modTubo.TiposSemTipo[0]), _view != null ? ElementIdCompat.ValorId(_view.Id) : long.MinValue);
            }
            catch { }
            return ok;
        }

        /// <summary>
        /// Sessions use one slot, index 0, and assign the same list and positions to both groups.
        /// With or without inclination, a pipe then sees the same models.
        /// </summary>
        private bool MontarModelosDaSessaoTubo(IList<ModeloTagTubo> lista, IDictionary<string, List<TipoDaFamiliaTubo>> porFamilia, Func<string, List<string>, List<SymClass>> legado)
        {
            if (_modTubo == null) _modTubo = new EstadoModelosTubo();
            var modelos = MontarModelosDoGrupoTubo(0, lista, porFamilia, legado); // slot unico
            _modelosComIncTubo = modelos;
            _modelosSemIncTubo = modelos;
            _nModelosPenalTubo = modelos.Count;
            _modTubo.MaiorN = _nModelosPenalTubo;
            _posComInc = modelos.Select(m => m.Posicao).ToArray();
            _posSemInc = _posComInc;
            _symsMaiorComInc = modelos.Count > 0 ? modelos[0].Syms : new List<SymClass>();
            _symsMedioComInc = new List<SymClass>();
            _symsMenorComInc = new List<SymClass>();
            _symsMaiorSemInc = _symsMaiorComInc;
            _symsMedioSemInc = new List<SymClass>();
            _symsMenorSemInc = new List<SymClass>();
            return modelos.Count > 0;
        }

        // monta a lista de modelos de tag de tubo de um grupo (0 = com inclinacao, 1 = sem inclinacao),
        // contando e logando cada modelo; inativos e sem simbolo ficam fora da lista
        private List<ModeloResolvidoTubo> MontarModelosDoGrupoTubo(int g, IList<ModeloTagTubo> lista, IDictionary<string, List<TipoDaFamiliaTubo>> porFamilia, Func<string, List<string>, List<SymClass>> legado)
        {
            var ativos = new List<ModeloResolvidoTubo>();
            if (_modTubo == null) _modTubo = new EstadoModelosTubo();
            // Any group number other than 1 is treated as 0.
            int gi = g == 1 ? 1 : 0;
            // A null list yields an empty group, with no counters touched.
            if (lista == null) return ativos;
            string fonte = gi == 0 ? "com inclinacao" : "sem inclinacao";
            // In a session the log source names the session instead of the inclination group.
            if (_sessaoTubo != null) fonte = "sessao '" + _sessaoTubo.Nome + "' (" + _sessaoTubo.Id + ")";
            for (int i = 0; i < lista.Count; i++)
            {
                ModeloTagTubo it = lista[i];
                if (it == null) continue;
                // flag do modelo, so' informativo
                if (it.Flecha) _modTubo.Flechas[gi]++;
                // Unnamed models get a 1-based label, so the third entry becomes "modelo 3".
                _modTubo.NaLista[gi]++; string nome = string.IsNullOrWhiteSpace(it.Nome) ? "modelo " + (i + 1).ToString(CultureInfo.InvariantCulture) : it.Nome.Trim();
                // Inactive models are counted and logged, but never measured or added.
                if (!it.Ativo) { _modTubo.Inativos[gi]++; LogModeloTubo(fonte, i, nome, "INATIVO - pulado (nao ativa, nao mede)"); continue; }
                var m = new ModeloResolvidoTubo { Indice = i, Nome = nome, Posicao = NormalizarPosTubo(it.Posicao), Familia = (it.Familia ?? "").Trim(),
                    Condicoes = it.Condicoes, SemCondicao = ModelosTagTubo.SemCondicao(it.Condicoes),
                    OffsetPositivoMm = it.OffsetDoSentidoMm(1), OffsetNegativoMm = it.OffsetDoSentidoMm(-1) };
                string detalhe;
                // com tipo por sentido: so' os simbolos desses tipos na familia
                bool explicito = !string.IsNullOrWhiteSpace(it.TipoPositivo) || !string.IsNullOrWhiteSpace(it.TipoNegativo);
                if (explicito)
                {
                    m.Explicito = true;
                    int naoAchados;
                    // Symbols come only from the model's own family. Missing types are counted,
                    // not replaced from another family.
                    foreach (SimboloDoModeloTubo sd in PlanejarSimbolosDoModeloTubo(m.Familia, it.TipoPositivo, it.TipoNegativo, m.Posicao, porFamilia, out naoAchados))
                    {
                        m.Syms.Add(new SymClass { Sym = sd.Ref as FamilySymbol, Sentido = sd.Sentido, Pos = sd.Pos });
                        if (sd.Irmao) m.Irmaos++;
                    }
                    m.TiposNaoAchados = naoAchados;
                    // tipo no sentido que sumiu da familia vai para o relatorio
                    if (naoAchados > 0) AnotarTipoAusenteTubo(gi, m.Familia, it.TipoPositivo, it.TipoNegativo, porFamilia,
                        _sessaoTubo != null ? "tag “" + _sessaoTubo.Nome + "”" : (gi == 0 ? "com inclinação" : "sem inclinação"));
                    _modTubo.Explicitos[gi]++; _modTubo.Irmaos[gi] += m.Irmaos; _modTubo.TiposNaoAchados[gi] += naoAchados;
                    detalhe = string.Format(CultureInfo.InvariantCulture, "tipo por sentido: + '{0}' / - '{1}' ({2} irmao(s) do lado oposto{3})",
                        (it.TipoPositivo ?? "").Trim(), (it.TipoNegativo ?? "").Trim(), m.Irmaos,
                        naoAchados > 0 ? "; " + naoAchados.ToString() + " tipo(s) NAO achado(s) na familia - sem recuo para outra familia" : "");
                } // fonte legada (lista de tipos da familia)
                else if (it.TiposLegados != null && it.TiposLegados.Count > 0)
                {
                    // The legacy resolver result may be null; null entries are filtered out.
                    List<SymClass> s = legado != null ? legado(m.Familia, it.TiposLegados) : null;
                    if (s != null) m.Syms.AddRange(s.Where(x => x != null));
                    _modTubo.Legados[gi]++; detalhe = "tipos legados: " + m.Syms.Count.ToString(CultureInfo.InvariantCulture) + " de " + it.TiposLegados.Count.ToString(CultureInfo.InvariantCulture) + " achado(s) (ResolverLista de sempre)";
                } // sem tipo nenhum: fica sem simbolo
                else detalhe = "SEM tipo nenhum";
                // Conditional models are counted here, even ones dropped below for having no
                // symbol.
                if (!m.SemCondicao) _modTubo.ComCondicao[gi]++;
                foreach (SymClass sy in m.Syms) sy.Modelo = m.Nome;
                foreach (SymClass sy in m.Syms) RegistrarGrupoDoSymTubo(sy, fonte);
                // Each symbol takes the offset of its own direction from the model.
                foreach (SymClass sy in m.Syms) sy.OffsetMm = OffsetDoSentidoTubo(m, sy.Sentido);
                // A model with no symbol in the document is counted, logged and left out of the
                // active list.
                if (m.Syms.Count == 0) { _modTubo.SemSimbolo[gi]++; LogModeloTubo(fonte, i, nome, "familia '" + m.Familia + "': " + detalhe + " - SEM SIMBOLO no documento, fora da vista"); continue; }
                _modTubo.Resolvidos[gi]++;
                LogModeloTubo(fonte, i, nome, m.Posicao + " | familia '" + m.Familia + "' | "
                    + detalhe + " | " + (m.SemCondicao ? "sem condicao (todo tubo)" : "COM condicao")
                    + (m.OffsetPositivoMm != 0 || m.OffsetNegativoMm != 0 ? " | ajuste + "
                        + Artemis.FrontEnd.Shared.PosicaoTagTubo.TextoOffsetMm(m.OffsetPositivoMm) + " / - "
                        + Artemis.FrontEnd.Shared.PosicaoTagTubo.TextoOffsetMm(m.OffsetNegativoMm) + " de folha (D-236)" : ""));
                // The model keeps its original list index in Indice, even though skipped entries
                // leave gaps.
                ativos.Add(m);
            }
            return ativos;
        }
    }
}
