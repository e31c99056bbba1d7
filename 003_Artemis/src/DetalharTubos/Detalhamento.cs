/*
 * Places pipe tags in a Revit view as an external command. Execute hands control to
 * OrquestrarPassadasTubo unless a pass is already being orchestrated. Inside a pass it caches the
 * document, the view, the view scale and the view directions in fields, then resolves tag symbols
 * from a name-keyed cache. Next it collects the view's pipes, removes those already tagged or
 * excluded by the pass, activates symbols and maps obstacles, and plans one Plano per pipe.
 * Writing the plans then happens either immediately or later, through delegate fields that other
 * code must invoke. Separate helpers take snapshots of tag head positions and log how far existing
 * and new tags moved between stages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Controls;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Revit's internal length unit is the foot, so distances are multiplied by this to get
        /// millimetres: 0.002 ft gives about 0.61 mm.
        /// </summary>
        private const double MmPorPe = 304.8;

        #region Diagnostico de movidas

        // retrato das cabecas das tags da vista, so quando o log de planejadas esta ligado
        private Dictionary<long, Tuple<XYZ, bool>> SnapCabecasMv()
        {
            // Returning null here acts as the off signal, because LogMovidasMv stops when its
            // first snapshot is null.
            if (!CfgLeitura.LerBoolCfg("dv_log_planejadas", false)) return null;

            var snap = new Dictionary<long, Tuple<XYZ, bool>>();
            try
            {
                // The collector is scoped to the current view, so only tags in _view are captured,
                // keyed by id so that later snapshots can be matched.
                foreach (IndependentTag tag in new FilteredElementCollector(_doc, _view.Id)
                             .OfClass(typeof(IndependentTag)))
                {
                    try
                    {
                        // If the type or family lookup throws, the tag is still recorded, with an
                        // empty family name, and is simply not flagged as a length tag.
                        string familia = "";
                        try
                        {
                            familia = (_doc.GetElement(tag.GetTypeId()) as FamilySymbol)?.Family?.Name ?? "";
                        }
                        catch
                        {
                        }
                        XYZ cabeca = tag.TagHeadPosition;
                        // A tag counts as a length tag when its family name contains
                        // "Comprimento", in any letter case.
                        bool ehComprimento = familia.IndexOf("Comprimento", StringComparison.OrdinalIgnoreCase) >= 0;
                        snap[tag.Id.ValorId()] = Tuple.Create(cabeca, ehComprimento);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // An exception from the collector is swallowed, so the result can be partial or empty,
            // but it is never null once the flag is on.
            return snap;
        }

        // compara retratos sucessivos: quantas tags ja lancadas mexeram em cada etapa
        // e quanto andaram as novas da passada nas etapas finais
        private void LogMovidasMv(params Dictionary<long, Tuple<XYZ, bool>>[] snaps)
        {
            // At least two snapshots are needed to form one transition, and the first one defines
            // which tags existed before the pass.
            if (snaps == null || snaps.Length < 2 || snaps[0] == null) return;

            // Each label names one transition: snaps[0]→snaps[1] is "d386", snaps[1]→snaps[2] is
            // "inserir", and so on. Because of the loop bound, at most four transitions are
            // reported.
            string[] etapas = { "d386", "inserir", "choque", "borda" };
            var inicial = snaps[0];

            var movidas = new List<string>();
            for (int i = 1; i < snaps.Length && i <= etapas.Length; i++)
            {
                int qtd = 0;
                int qtdComprimento = 0;
                var antes = snaps[i - 1];
                var depois = snaps[i];
                if (depois != null && antes != null)
                {
                    foreach (var kv in antes)
                    {
                        // This first loop only counts tags that were already in the initial
                        // snapshot, meaning tags placed before this pass.
                        if (!inicial.ContainsKey(kv.Key)) continue;
                        Tuple<XYZ, bool> agora;
                        // Tags missing from the later snapshot, such as deleted tags, are skipped
                        // rather than counted as moved.
                        if (!depois.TryGetValue(kv.Key, out agora)) continue;
                        // The move threshold is 0.5 mm. For example, a head that shifted 0.0015 ft
                        // (about 0.46 mm) is ignored, while one that shifted 0.002 ft is counted.
                        if (agora.Item1.DistanceTo(kv.Value.Item1) * MmPorPe > 0.5)
                        {
                            qtd++;
                            // The length flag is read from the earlier snapshot of the pair.
                            if (kv.Value.Item2) qtdComprimento++;
                        }
                    }
                }
                // A null snapshot still produces an entry for its stage, with zero counts.
                movidas.Add(etapas[i - 1] + " " + qtd + " (comprimento " + qtdComprimento + ")");
            }

            var novas = new List<string>();
            // This loop covers tags created during the pass, from the snaps[2]→snaps[3] transition
            // onward. The first of these is labelled "choque" and every later one "borda".
            for (int i = 3; i < snaps.Length; i++)
            {
                int qtd = 0;
                int qtdComprimento = 0;
                double somaMm = 0d;
                var antes = snaps[i - 1];
                var depois = snaps[i];
                if (depois != null && antes != null)
                {
                    foreach (var kv in antes)
                    {
                        if (inicial.ContainsKey(kv.Key)) continue;
                        Tuple<XYZ, bool> agora;
                        if (!depois.TryGetValue(kv.Key, out agora)) continue;
                        double mm = agora.Item1.DistanceTo(kv.Value.Item1) * MmPorPe;
                        if (mm > 0.5)
                        {
                            qtd++;
                            // Unlike the first loop, this one also totals the distance moved, so
                            // the log shows how far the new tags were pushed.
                            somaMm += mm;
                            if (kv.Value.Item2) qtdComprimento++;
                        }
                    }
                }
                novas.Add((i == 3 ? "choque " : "borda ") + qtd + " (comprimento " + qtdComprimento
                          + ", " + somaMm.ToString("0") + " mm)");
            }

            // The number of new tags is taken from snaps[2], the state after the "inserir" stage,
            // as the ids that are not in the initial snapshot.
            int qtdNovas = 0;
            if (snaps.Length > 2 && snaps[2] != null)
            {
                foreach (long id in snaps[2].Keys)
                    if (!inicial.ContainsKey(id)) qtdNovas++;
            }

            // Everything is written as a single log line so that one view's stages can be read
            // together.
            LogTubo("  [MOVE-TUBO] (OTIM-4) vista " + _view.Id.ValorId()
                    + ": ja lancadas antes da passada " + inicial.Count
                    + " | movidas: " + string.Join(" ; ", movidas)
                    + " || novas da passada " + qtdNovas + ": " + string.Join(" ; ", novas));
        }

        #endregion

        #region Execute

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // When no pass is being orchestrated, the whole call is delegated to the orchestrator
            // and none of the setup below runs.
            if (!_orquestrandoTubo)
                return OrquestrarPassadasTubo(commandData, ref message, elements);

            // _uidoc and _doc are the shared fields that the helpers below rely on, so they are
            // set first.
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;
            // voltas collects the elapsed-time marks ("L_…", "G_…", "M_…", "C_…") that are passed
            // to the planning and writing steps.
            var voltas = new TempoPorEtapa.Voltas("tubo");
            InicioTuboComecar();
            // A failed configuration reload is ignored, and the command carries on with whatever
            // configuration is already loaded.
            try
            {
                Artemis.FrontEnd.Shared.ArtemisConfig.Recarregar();
            }
            catch
            {
            }
            InicioTuboPasso("cfg recarregar");
            CarregarFlagsDoMotorTubos();

            // Templates and unresolved views are rejected with an alert and Result.Failed, before
            // any view field is assigned.
            View vista = VistaDoLote.Resolver(_uidoc);
            InicioTuboPasso("vista do lote");
            if (vista == null || vista.IsTemplate)
            {
                AlertaTubo("Abra uma planta, corte, elevação ou vista 3D do projeto e tente de novo.",
                    "Esta vista não pode ser detalhada");
                return Result.Failed;
            }

            _view = vista;
            try
            {
                // If the id cannot be read, 0 is stored instead of aborting the command.
                _vidTubo = vista.Id.ValorId();
            }
            catch
            {
                _vidTubo = 0L;
            }
            // The scale and the right and up directions of the view are cached for later layout
            // work.
            _escala = vista.Scale;
            _right = vista.RightDirection;
            _up = vista.UpDirection;

            PrepararRecorteTubo();
            InicioTuboPasso("recorte");
            CarregarFiltroTelaTubo();
            InicioTuboPasso("filtro da tela");
            // The factory tag family is only ensured outside a session.
            if (_sessaoTubo == null)
                GarantirFamiliaDeFabricaTuboD284();
            InicioTuboPasso("familia de fabrica");
            // When no session exists and PrepararPassadasTubo returns false, the command ends as
            // Succeeded, not Failed, before any symbol is resolved.
            if (_sessaoTubo == null && !PrepararPassadasTubo())
                return Result.Succeeded;
            InicioTuboPasso("passadas e sessoes");

            var cache = ConstruirCacheTagSymbols();
            InicioTuboPasso("cache dos simbolos");
            bool temModelo = ResolverModelosTubo(cache);
            InicioTuboPasso("modelos");
            ResolverFlechaTubo(cache);
            InicioTuboPasso("flecha");
            // A view where only the arrow symbol is usable still counts as having a model, so it
            // is not rejected below.
            if (!temModelo && SoAFlechaServeNaVistaTubo())
                temModelo = true;

            if (!temModelo)
            {
                // In a pass context, a missing tag model is handled by
                // PassadaSemTagConfiguradaTubo instead of a user alert.
                if (_ctxPassadasTubo != null)
                    return PassadaSemTagConfiguradaTubo();
                // A non-null message means the factory family is the problem. Otherwise the user
                // is told to choose tag families in Preferences.
                string aviso = TextoAvisoFamiliaFabricaTuboD284();
                if (aviso != null)
                    AlertaTubo(aviso, "Família da Tag de Tubo ausente");
                else
                    AlertaTubo("Escolha em Preferências as famílias de Tag de Tubo em Planta (com e sem inclinação) e tente de novo.",
                        "Nenhuma tag de tubo configurada");
                return Result.Failed;
            }
            voltas.Marca("L_prefs_recorte_familia");
            InicioTuboFechar();

            // Both connection scans run before the empty check. With its switch off, the first
            // scan clears _pontasTubo even when no pipe was found.
            var tubos = ColetarTubos();
            tubos = UniversoDaVistaTubo(tubos);
            ColetarConexoesDasPontasTubo(tubos);
            ColetarConexoesApertoPontaTubo(tubos);
            if (tubos.Count == 0) return Result.Succeeded;

            var paraTagear = FiltrarJaTagueados(tubos);
            if (paraTagear.Count == 0) return Result.Succeeded;

            // When the pass filter leaves nothing, a summary of vertical pipes without slope may
            // still be logged before returning.
            paraTagear = FiltrarPassadaTubo(paraTagear);
            if (paraTagear.Count == 0)
            {
                string resumoVertical = ResumoVerticalSemInclinacaoD282(null);
                if (resumoVertical != null) LogTubo(resumoVertical);
                return Result.Succeeded;
            }
            voltas.Marca("L_coletar_filtrar");

            paraTagear = PularTubosQueAPblTiraria(paraTagear);
            if (paraTagear.Count == 0) return Result.Succeeded;
            voltas.Marca("L_pbl");

            // Symbols are activated before tag sizes are measured.
            AtivarSymbols();
            MedirTagSizes(paraTagear);
            voltas.Marca("G_ativar_medir_tags");
            MapearObstaculos();
            DesenharObstaculosDebug();
            voltas.Marca("L_obstaculos");
            ConferirSetasD0711(paraTagear);
            IniciarMotorTubos();

            var entries = new List<Plano>();
            int nHorizontais = 0;
            string resumoReaplica;
            // A non-null result means earlier plans were reapplied. These become the entries, and
            // the planning below is skipped entirely.
            var reaplicadas = ReaplicarTuboTudo(paraTagear, out resumoReaplica);
            LogTubo("  [REAPLICA] (tubo) " + resumoReaplica);
            if (reaplicadas != null)
            {
                entries.AddRange(reaplicadas);
                nHorizontais = reaplicadas.Count;
            }
            else
            {
                voltas.Marca("M_reaplica");
                // The greedy pulse is only opened when negotiation is off for this view.
                if (!NegociacaoTuboLigadaNaVista())
                    AbrirPulsoGulosoTubo();
                // Planning is flagged as in flight only when negotiation is on, there is no
                // session or the session only plans, and EtapasEmVoo allows deferring "tubo".
                _vooTuboAgora = NegociacaoTuboLigadaNaVista()
                                && (_sessaoTubo == null || _soPlanejarSessaoTubo)
                                && EtapasEmVoo.PodeAdiarAgora("tubo");
                if (NegociacaoTuboLigadaNaVista())
                {
                    // On the negotiation path, entries are filled by PlanejarENegociarTubos, which
                    // returns the pipe count.
                    nHorizontais = PlanejarENegociarTubos(paraTagear, entries);
                }
                else
                {
                    foreach (var tubo in paraTagear)
                    {
                        // A pipe that enters the view counts toward nHorizontais even when
                        // PlanejarTag finds no position for it.
                        if (!TuboEntraNaVistaD245(tubo)) continue;
                        nHorizontais++;
                        Plano plano = PlanejarTag(tubo);
                        if (plano != null) entries.Add(plano);
                        // The tested positions are stored even when plano is null, and the null
                        // case is then diagnosed instead of checked.
                        GuardarTestadosGulosoTubo(plano);
                        EfeitoTentativas.Pulso();
                        if (plano != null)
                            ConferirNotaEscolhida(plano);
                        else
                            DiagnosticarTuboSemPosicao(tubo);
                    }
                }
            }

            // A planning-only session never writes here. Writing is wrapped in _gravarSessaoTubo
            // for later.
            if (_soPlanejarSessaoTubo)
            {
                if (_vooTarefaTubo != null)
                {
                    // The task and its continuation are moved into locals and their fields
                    // cleared, so a later call will not pick them up again.
                    Task tarefa = _vooTarefaTubo;
                    Action resto = _vooRestoTubo;
                    _vooTarefaTubo = null;
                    _vooRestoTubo = null;
                    // In the slot case, the command returns without waiting. The task,
                    // continuation and entries are parked in the pending fields for later code.
                    if (_sessaoNaVagaTubo)
                    {
                        _tarefaSessaoPendente = tarefa;
                        _restoSessaoPendente = resto;
                        _entriesSessaoPendente = entries;
                        if (EtapasEmVoo.LerUmaVezTubo && !_lequeNaVagaLancado)
                            RegistrarStartTubo(entries);
                        _gravarSessaoTubo = () => GravarSessaoNaVagaTubo(voltas, paraTagear, entries, nHorizontais);
                        return Result.Succeeded;
                    }
                    // Outside the slot, the command blocks until the task finishes and then runs
                    // its continuation before registering the plans.
                    tarefa.GetAwaiter().GetResult();
                    resto?.Invoke();
                }
                RegistrarPlanejadasTubo(entries);
                _gravarSessaoTubo = () => GravarSessaoTubo(voltas, paraTagear, entries, nHorizontais);
                return Result.Succeeded;
            }

            // When a planning task is in flight, planning and writing are stored as separate
            // delegates. _vooConcluirTubo runs both in order and returns the write result.
            if (_vooTarefaTubo != null)
            {
                voltas.Marca("C_motor_pre_voo");
                Task tarefa = _vooTarefaTubo;
                Action resto = _vooRestoTubo;
                Action planejarT = () => PlanejarTubosEmVoo(tarefa, resto, voltas, paraTagear, entries, nHorizontais);
                Func<Result> gravarT = () => GravarTubosEmVoo(voltas, paraTagear, entries, nHorizontais);
                _vooPlanejarTubo = planejarT;
                _vooGravarTubo = gravarT;
                _vooConcluirTubo = () =>
                {
                    planejarT();
                    return gravarT();
                };
                // The start is registered only when EtapasEmVoo.LerUmaVezTubo is set and the fan
                // has not been launched yet.
                if (EtapasEmVoo.LerUmaVezTubo && !_lequeNaVagaLancado)
                    RegistrarStartTubo(entries);
                return Result.Succeeded;
            }

            // Continuous mode defers work only outside a session, when deferring is allowed and no
            // write is running for this view.
            if (_sessaoTubo == null && EtapasEmVoo.Continuo && _view != null
                && EtapasEmVoo.PodeAdiarAgora("tubo")
                && !EtapasEmVoo.GravandoAgora(_view.Id.ValorId()))
            {
                Action planejarS = () => PlanejarTubosContinuo(voltas, paraTagear, entries, nHorizontais);
                Func<Result> gravarS = () => GravarTubosContinuo(voltas, paraTagear, entries, nHorizontais);
                _vooPlanejarTubo = planejarS;
                _vooGravarTubo = gravarS;
                _vooConcluirTubo = () =>
                {
                    planejarS();
                    return gravarS();
                };
                return Result.Succeeded;
            }

            // In every remaining case, planning and writing happen now, in this call.
            return PlanejarEGravarTubos(voltas, paraTagear, entries, nHorizontais);
        }

        #endregion

        #region Menu 2

        //--------------------------------------------------------------------
        private Dictionary<string, FamilySymbol> ConstruirCacheTagSymbols()
        {
            // Keys ignore letter case. Each symbol is stored under its family name, its type name,
            // "family:type" and "family : type", and when keys collide the first symbol keeps the
            // key. For example, family F with type T gives "F", "T", "F:T" and "F : T".
            var cache = new Dictionary<string, FamilySymbol>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (var fs in new FilteredElementCollector(_doc)
                         .OfClass(typeof(FamilySymbol))
                         .OfCategory(BuiltInCategory.OST_PipeTags)
                         .Cast<FamilySymbol>())
            {
                // A symbol that throws while being read is skipped, and the rest are still cached.
                try
                {
                    string fam = fs.Family?.Name;
                    string tp = fs.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
                    if (!string.IsNullOrEmpty(fam) && !cache.ContainsKey(fam)) cache[fam] = fs;
                    if (!string.IsNullOrEmpty(tp) && !cache.ContainsKey(tp)) cache[tp] = fs;
                    if (!string.IsNullOrEmpty(fam) && !string.IsNullOrEmpty(tp))
                    {
                        string k1 = fam + ":" + tp;
                        string k2 = fam + " : " + tp;
                        if (!cache.ContainsKey(k1)) cache[k1] = fs;
                        if (!cache.ContainsKey(k2)) cache[k2] = fs;
                    }
                }
                catch
                {
                }
            }
            return cache;
        }

        /// <summary>
        /// Builds the symbol list for one family from its configured type names, in the order
        /// given. A blank family or a null list returns an empty list.
        /// </summary>
        private List<SymClass> ResolverLista(Dictionary<string, FamilySymbol> cache,
            string familia, List<string> tipos)
        {
            var lista = new List<SymClass>();
            if (string.IsNullOrWhiteSpace(familia) || tipos == null) return lista;
            foreach (string tp in tipos)
            {
                if (string.IsNullOrWhiteSpace(tp)) continue;
                FamilySymbol fs = null;
                string kCombo = familia + ":" + tp;
                string kColon = familia + " : " + tp;
                // Lookup order is "family:type", then "family : type", then the bare type name.
                // The last fallback can match a type of that name in another family.
                if (!cache.TryGetValue(kCombo, out fs))
                    if (!cache.TryGetValue(kColon, out fs))
                        cache.TryGetValue(tp, out fs);
                if (fs == null) continue;
                // The same symbol reached through two type names is only added once, compared by
                // element id.
                if (lista.Any(x => x.Sym.Id.ValorId() == fs.Id.ValorId())) continue;
                var (sentidoFs, posFs) = ClassificarSym(fs);
                lista.Add(new SymClass { Sym = fs, Sentido = sentidoFs, Pos = posFs });
            }
            return lista;
        }

        // le o sentido da seta (1 = →↑, -1 = ←↓) e a posicao da tag (1 = abaixo,
        // -1 = acima). prefere os parametros do simbolo; quando eles nao decidem,
        // cai para os sinais no nome do tipo
        private static (int sentido, int pos) ClassificarSym(FamilySymbol sym)
        {
            if (sym == null) return (0, 0);

            int sentido = 0;
            int pos = 0;

            // Each flag is null when the parameter is absent, has no value or is not stored as an
            // integer.
            bool? ladYesUp = LerParamBool(sym, "→↑");
            bool? ladNopeDown = LerParamBool(sym, "←↓");
            bool? ladBelow = LerParamBool(sym, "Inf. Abaixo");
            bool? ladAbove = LerParamBool(sym, "Inf. Acima");

            // 'true' + 'false' decide pelo par cheio; os dois ligados, ou os dois desligados,
            // significam que o parametro nao diz e cai para o nome
            if (ladYesUp == true && ladNopeDown != true)
                sentido = 1;
            else if (ladNopeDown == true && ladYesUp != true)
                sentido = -1;

            // Position follows the same rule as direction: one flag on while the other is not on
            // decides the value.
            if (ladBelow == true && ladAbove != true)
                pos = 1;
            else if (ladAbove == true && ladBelow != true)
                pos = -1;

            // The type name only fills whichever axis is still 0, so a value decided by parameters
            // is never overridden.
            if (sentido == 0 || pos == 0)
            {
                string nm = null;
                try { nm = sym.Name; } catch { }
                if (string.IsNullOrEmpty(nm))
                {
                    // SYMBOL_NAME_PARAM is only read when sym.Name is empty or throws.
                    try { nm = sym.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString(); }
                    catch { }
                }
                if (!string.IsNullOrEmpty(nm))
                {
                    if (sentido == 0)
                    {
                        // A name with "→" and no "←" or "↓" gives 1. A name containing arrows of
                        // both kinds gives 0.
                        bool isUp = nm.IndexOf('→') >= 0 || nm.IndexOf('↑') >= 0;
                        bool isDown = nm.IndexOf('←') >= 0 || nm.IndexOf('↓') >= 0;
                        sentido = isUp && !isDown ? 1 : isDown && !isUp ? -1 : 0;
                    }
                    if (pos == 0)
                    {
                        // "Abaixo" and "Acima" are matched in any letter case. A name containing
                        // both gives 0.
                        bool isBelow = nm.IndexOf("Abaixo", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool isAbove = nm.IndexOf("Acima", StringComparison.OrdinalIgnoreCase) >= 0;
                        pos = isBelow && !isAbove ? 1 : isAbove && !isBelow ? -1 : 0;
                    }
                }
            }
            return (sentido, pos);
        }

        private static bool? LerParamBool(FamilySymbol sym, string nomeParam)
        {
            try
            {
                var p = sym.LookupParameter(nomeParam);
                // Any non-zero integer reads as true. Missing, empty, non-integer and throwing
                // parameters all give null, meaning the parameter does not decide.
                if (p == null || !p.HasValue) return null;
                if (p.StorageType != StorageType.Integer) return null;
                return p.AsInteger() != 0;
            }
            catch
            {
                return null;
            }
        }

        //--------------------------------------------------------------------
        private void AtivarSymbols()
        {
            // The stopwatch time is only added on the early return, when nothing needed
            // activating.
            var swAt = Stopwatch.StartNew();

            // primeiro confere se precisa mesmo ativar alguma coisa; no caso comum
            // todos ja estao ativos e a transacao nem e aberta
            bool precisaAtivar = false;
            foreach (var sc in TodosOsSimbolosDosModelosTubo())
            {
                try
                {
                    if (sc?.Sym != null && !sc.Sym.IsActive) { precisaAtivar = true; break; }
                }
                catch { }
            }
            // Arrow symbols are only scanned when no model symbol already needs activation.
            if (!precisaAtivar)
            {
                foreach (var sc in _symsFlechaTubo)
                {
                    try
                    {
                        if (sc?.Sym != null && !sc.Sym.IsActive) { precisaAtivar = true; break; }
                    }
                    catch { }
                }
            }
            if (!precisaAtivar)
            {
                try { TempoPorEtapa.Somar("dentro:tubo:M_ativar", swAt.ElapsedMilliseconds); }
                catch { }
                return;
            }

            // Every inactive symbol, from both lists, is activated inside one transaction. A
            // symbol that fails is skipped, and the transaction is still committed.
            using (var t = new Transaction(_doc, "RaltaTix - ativar tag symbols"))
            {
                t.Start();
                foreach (var sc in TodosOsSimbolosDosModelosTubo())
                {
                    try
                    {
                        if (sc?.Sym != null && !sc.Sym.IsActive)
                            sc.Sym.Activate();
                    }
                    catch
                    {
                    }
                }
                foreach (var sc in _symsFlechaTubo)
                {
                    try
                    {
                        if (sc?.Sym != null && !sc.Sym.IsActive)
                            sc.Sym.Activate();
                    }
                    catch
                    {
                    }
                }
                t.Commit();
            }
        }

        #endregion

        #region Coleta de tubos na vista

        // com a chave ligada e numa sessao, guarda para cada tubo as conexoes encostadas
        // nas pontas (e, opcionalmente, os tubos vizinhos dessas conexoes); com a chave
        // desligada o mapa e esvaziado
        private void ColetarConexoesDasPontasTubo(List<Autodesk.Revit.DB.Element> tubos)
        {
            // With this switch off, the map is emptied on every call, even outside a session.
            if (!CfgLeitura.LerBoolCfg("tubo_sessao_ignora_conexoes_pontas", false))
            {
                _pontasTubo.Clear();
                return;
            }
            // With the switch on but no session, _pontasTubo is left as it is.
            if (_sessaoTubo == null) return;

            int totalConexoes = 0;
            bool incluirVizinhos = CfgLeitura.LerBoolCfg("tubo_sessao_ignora_vizinhos_pontas", false);
            foreach (var elem in tubos)
            {
                var tubo = elem as Pipe;
                if (tubo == null) continue;
                try
                {
                    var ids = new HashSet<long>();
                    foreach (Connector con in tubo.ConnectorManager.Connectors)
                    {
                        // Only connectors that are actually connected are followed, and only to
                        // the owners of their references.
                        if (!con.IsConnected) continue;
                        foreach (Connector refCon in con.AllRefs)
                        {
                            var conexao = refCon.Owner;
                            // The pipe itself and MEP systems are excluded, and so is anything
                            // that is not in the pipe fitting category.
                            if (conexao == null || conexao.Id == tubo.Id || conexao is MEPSystem) continue;
                            if (conexao.Category == null
                                || conexao.Category.Id.ValorId() != (long)BuiltInCategory.OST_PipeFitting)
                                continue;

                            ids.Add(conexao.Id.ValorId());
                            // Neighbouring pipes are only added when the second switch is on.
                            if (!incluirVizinhos) continue;

                            try
                            {
                                var fi = conexao as FamilyInstance;
                                var cm = fi != null && fi.MEPModel != null ? fi.MEPModel.ConnectorManager : null;
                                if (cm == null) continue;
                                foreach (Connector conFi in cm.Connectors)
                                {
                                    if (!conFi.IsConnected) continue;
                                    foreach (Connector refFi in conFi.AllRefs)
                                    {
                                        var vizinho = refFi.Owner;
                                        // A neighbour must be a Pipe other than this pipe, reached
                                        // through one of the fitting's connected connectors.
                                        if (vizinho != null && vizinho.Id != tubo.Id && vizinho.Id != conexao.Id
                                            && !(vizinho is MEPSystem) && vizinho is Pipe)
                                            ids.Add(vizinho.Id.ValorId());
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    long idTubo = tubo.Id.ValorId();
                    // A pipe with nothing found is removed from the map, so an entry from an
                    // earlier call does not survive.
                    if (ids.Count > 0)
                    {
                        _pontasTubo[idTubo] = ids;
                        totalConexoes += ids.Count;
                    }
                    else
                    {
                        HashSet<long> removido;
                        _pontasTubo.TryRemove(idTubo, out removido);
                    }
                }
                catch
                {
                }
            }
            // The total counts every id stored, so neighbouring pipes are included when that
            // switch is on.
            LogTubo("  [PONTAS-TUBO] (sessao) " + _pontasTubo.Count + " tubo(s) com conexao nas pontas, "
                    + totalConexoes + " conexao(oes) ignorada(s) pela cabeca colada da tag de sessao");
        }

        // --------------------------------------------------------------------
        private List<Autodesk.Revit.DB.Element> ColetarTubos()
        {
            // Only pipe instances in the view with a curve location are kept, since later steps
            // read their end points.
            var tubos = new FilteredElementCollector(_doc, _view.Id)
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType()
                .Cast<Autodesk.Revit.DB.Element>()
                .Where(t => t.Location is LocationCurve)
                .ToList();

            // The reference filter runs first, and the depth filter is applied to its result.
            return FiltrarProfundidadeTubo(
                AssentarVista.FiltrarPelaReferencia(tubos, _view));
        }

        // tira os tubos que ja tem tag de tubo na vista (inclusive escondidas); tags que
        // nao contam como detalhe marcam o tubo como isento so para o relatorio
        private List<Autodesk.Revit.DB.Element> FiltrarJaTagueados(List<Autodesk.Revit.DB.Element> tubos)
        {
            var ja = new HashSet<long>();
            var isentos = new HashSet<long>();

            foreach (var tag in Artemis.BackEnd.Detalhamento.OcultacaoAteOFim
                                         .TagsDaVistaComEscondidas(_doc, _view))
            {
                try
                {
                    // Tags whose type is not a pipe tag are ignored, so other tags never exclude a
                    // pipe.
                    var tsym = _doc.GetElement(tag.GetTypeId()) as FamilySymbol;
                    if (tsym == null) continue;
                    var cat = tsym.Category;
                    if (cat == null || cat.Id.ValorId() != (long)BuiltInCategory.OST_PipeTags)
                        continue;

                    if (!TagContaComoJaTagueadoTubo(tsym))
                    {
                        // conta so no relatorio, nunca toca na tag
                        foreach (var id in tag.GetTaggedLocalElementIds()) isentos.Add(id.ValorId());
                        continue;
                    }

                    foreach (var id in tag.GetTaggedLocalElementIds())
                        ja.Add(id.ValorId());
                }
                catch
                {
                }
            }

            // Pipes counted as exempt are not in the set ja, so they stay in the list to be
            // tagged.
            var filtrada = tubos.Where(t => !ja.Contains(t.Id.ValorId())).ToList();

            // The report receives the total count, the remaining count and how many remaining
            // pipes carry a non-counting tag.
            RegistrarJaTagueadosTubo(tubos.Count, filtrada.Count,
                filtrada.Count(t => isentos.Contains(t.Id.ValorId())));
            return filtrada;
        }

        #endregion

        // horizontal quando o desnivel entre as pontas nao passa do maior deslocamento em planta
        private bool TuboEhHorizontal(Autodesk.Revit.DB.Element t)
        {
            // A pipe without a curve location is treated as not horizontal.
            var lc = t.Location as LocationCurve;
            if (lc == null) return false;
            var p0 = lc.Curve.GetEndPoint(0);
            var p1 = lc.Curve.GetEndPoint(1);
            double dz = Math.Abs(p1.Z - p0.Z);
            double dx = Math.Abs(p1.X - p0.X);
            double dy = Math.Abs(p1.Y - p0.Y);
            // The rise is compared with the larger of the X and Y offsets, not the plan length.
            // For ends (0,0,0) and (3,1,2), dz = 2 ≤ 3, so the pipe is horizontal, and an exact
            // 45° slope also counts.
            return dz <= Math.Max(dx, dy);
        }

        private View VistaDaTagMedidaTubo(IndependentTag tg)
        {
            // The field is copied to a local once. When it is null, the tag's view is simply
            // _view.
            var leve = _leveMedidaTubo;
            return (leve == null) ? _view : leve.VistaDaTag(tg);
        }
    }
}
