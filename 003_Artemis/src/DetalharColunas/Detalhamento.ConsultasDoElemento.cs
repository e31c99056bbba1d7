/*
 * Holds the element queries behind column detailing. They pick the tag FamilySymbol for a pipe
 * through a chain of fallbacks, and read category, family, type, system, phase and diameter data
 * from Revit elements. They also walk connectors, test verticality and whether a point lies inside
 * the view's section box or plan Z range, and decide a pipe's up/down direction by letting plans
 * that already tag it elsewhere vote. State is shared through class fields: the symbol cache
 * _cacheSyms, the lazily read view phase, and the riser and off-view tag maps that
 * TagueadaEmOutraVista fills before SentidoDaTagEmOutraVista can use them. Most queries swallow
 * Revit exceptions and return a neutral value such as "", -1, 0.0, null, false or true.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Attributes;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Walks a fixed fallback chain and returns at the first hit: the column-condition symbol,
        /// then the single configured type, then the external mapping table, then the effective
        /// type name for the discipline, then a keyword scan of cached names, then the base name
        /// with " - Sobe" or " - Desce", and finally the first cached symbol. It returns null only
        /// when the cache is empty. When _symSemEfeito is set, debug and adoption logging are
        /// skipped.
        /// </summary>
        private FamilySymbol GetSymParaTubo(TuboEntry entrada)
        {
            FamilySymbol porCondicao = SimboloPorCondicaoColuna(entrada);
            if (porCondicao != null)
                return porCondicao;
            if (_tipoUnico != null)
                return _tipoUnico;

            string disciplina = entrada.disciplina;
            // "SOBE" becomes "Sobe" and "PASSA" is resolved per discipline; any other value,
            // including empty, is treated as "Desce".
            string sentido = entrada.sentido == "SOBE" ? "Sobe"
                : entrada.sentido == "PASSA" ? MapeamentoColunaLegado.SentidoDoPassaSemTipo(entrada.disciplina)
                : "Desce";
            string tipoMapeado = null;

            if (_famExterna != null && _tiposExternos != null)
            {
                // Case-insensitive, so "Familia" or "FAMILIA" also switch the mapping lookup to
                // organise by family.
                bool porFamilia = string.Equals(_modoOrganizacao, "familia", StringComparison.OrdinalIgnoreCase);
                string itemRef;
                string tipo = MapeamentoColunaLegado.TipoDoMapeamento(_tiposExternos, porFamilia, entrada.sistema, entrada.familiaTubo, disciplina, entrada.classif, sentido, out itemRef);
                if (!string.IsNullOrEmpty(tipo))
                {
                    tipoMapeado = tipo;
                    string famItem;
                    if (!string.IsNullOrEmpty(itemRef) && _familiaPorItem.TryGetValue(itemRef, out famItem) && !string.IsNullOrEmpty(famItem))
                    {
                        // Debug logging is isolated in its own try so a failed file write cannot
                        // change which symbol is returned.
                        try
                        {
                            string debugPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt");
                            if (!_symSemEfeito)
                            {
                                DiarioDepuracao.Anexar(debugPath, string.Format(
                                    "  GetSym tubo {0} sist='{1}' fam='{2}' itemRef='{3}' famItem='{4}' tipo='{5}'\n",
                                    ElementIdCompat.ValorId(entrada.el.Id), entrada.sistema, entrada.familiaTubo, itemRef, famItem, tipo));
                            }
                        }
                        catch { }

                        FamilySymbol symItem;
                        // The family-specific entry is looked up under the composite key family +
                        // "||" + type, for example "FamA||TagX", before the plain type name is
                        // tried.
                        if (_cacheSyms.TryGetValue(famItem + "||" + tipo, out symItem))
                            return symItem;
                    }

                    FamilySymbol symTipo;
                    if (_cacheSyms.TryGetValue(tipo, out symTipo))
                        return symTipo;
                    // Once the mapping names a type, a missing symbol interrupts here instead of
                    // dropping into the heuristic fallbacks below.
                    return _InterromperPorTipoAusente(entrada, sentido, tipoMapeado);
                }
            }

            // Uses the discipline's configured name, else the default discipline's, else "", with
            // {sentido} substituted; "Tag - {sentido}" with sentido "Sobe" gives "Tag - Sobe".
            string nomeTipo = (_tiposEfetivos.ContainsKey(disciplina) ? _tiposEfetivos[disciplina]
                : _tiposEfetivos.ContainsKey(DISCIPLINA_PADRAO) ? _tiposEfetivos[DISCIPLINA_PADRAO]
                : "").Replace("{sentido}", sentido);
            FamilySymbol exato;
            if (_cacheSyms.TryGetValue(nomeTipo, out exato))
                return exato;

            var palavraDisciplina = new Dictionary<string, string>
            {
                { "Ventilacao", "ventila" },
                { "Pluvial", "pluvial" },
                { DISCIPLINA_PADRAO, "esgoto" },
                { "Agua Quente", "quente" },
                { "Agua Fria", "fria" }
            };
            // Known disciplines map to a lowercase fragment, for example "Agua Fria" to "fria";
            // any other discipline is matched by its own lowercased name.
            string chaveDisc = palavraDisciplina.ContainsKey(disciplina) ? palavraDisciplina[disciplina] : disciplina.ToLower();
            string chaveSentido = sentido.ToLower();
            // The first cache key containing both fragments wins, so with "fria" and "desce" a key
            // like "tag fria - desce" matches; the order follows the dictionary's enumeration.
            foreach (KeyValuePair<string, FamilySymbol> kv in _cacheSyms)
            {
                string nome = kv.Key.ToLower();
                if (nome.Contains(chaveDisc) && nome.Contains(chaveSentido))
                    return kv.Value;
            }

            // Cuts at the last " - ", so "Tag AF - Sobe" gives "Tag AF"; a name without the
            // separator is used whole.
            string baseNome = nomeTipo.Contains(" - ") ? nomeTipo.Substring(0, nomeTipo.LastIndexOf(" - ")) : nomeTipo;
            FamilySymbol symSobe, symDesce;
            if (_cacheSyms.TryGetValue(baseNome + " - Sobe", out symSobe))
                return symSobe;
            if (_cacheSyms.TryGetValue(baseNome + " - Desce", out symDesce))
                return symDesce;

            if (_cacheSyms.Count > 0)
            {
                // Adopting an arbitrary cached symbol is allowed only when EscolhaConfigurada
                // accepts it; otherwise the run is interrupted for the missing type.
                if (!EscolhaConfigurada.SubstituicaoEhLegitima(tipoMapeado))
                    return _InterromperPorTipoAusente(entrada, sentido, tipoMapeado);

                try
                {
                    string debugPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt");
                    if (!_symSemEfeito)
                    {
                        DiarioDepuracao.Anexar(debugPath, string.Format(
                            "  FALLBACK tubo {0} sist='{1}' fam='{2}' disc='{3}' {4} — usando primeiro tipo disponivel\n",
                            ElementIdCompat.ValorId(entrada.el.Id), entrada.sistema, entrada.familiaTubo, entrada.disciplina, sentido));
                    }
                }
                catch { }

                // The loop returns on its first pass, so only the first enumerated symbol is
                // adopted; _escolhaJaLogada.Add returns false for a repeat key, so each adoption
                // is logged once.
                foreach (KeyValuePair<string, FamilySymbol> kv in _cacheSyms)
                {
                    if (!_symSemEfeito && _escolhaJaLogada.Add("adotado|" + kv.Key))
                        EscolhaConfigurada.LogarAdocaoSemConfiguracao("tipo de tag de coluna para o sistema", kv.Key);
                    return kv.Value;
                }
            }

            try
            {
                string debugPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "debug_detalhar.txt");
                if (!_symSemEfeito)
                {
                    DiarioDepuracao.Anexar(debugPath, string.Format(
                        "  NULL tubo {0} sist='{1}' fam='{2}' disc='{3}' {4} — cacheSyms vazio e _tipoUnico null\n",
                        ElementIdCompat.ValorId(entrada.el.Id), entrada.sistema, entrada.familiaTubo, entrada.disciplina, sentido));
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the element's status in the view's phase as "Novo", "Existente", "Demolido" or
        /// "Temporario", and "" when there is no phase, no element, an unlisted status or an error.
        /// </summary>
        private string FaseStatusDe(Element el)
        {
            try
            {
                if (!_faseVistaLida)
                {
                    // The flag is set before reading, so a view without a valid phase is read only
                    // once and never retried.
                    _faseVistaLida = true;
                    try
                    {
                        Parameter pFase = _view != null ? _view.get_Parameter(BuiltInParameter.VIEW_PHASE) : null;
                        ElementId faseId = pFase != null ? pFase.AsElementId() : null;
                        _faseVistaId = faseId != null && faseId != ElementId.InvalidElementId ? faseId : null;
                    }
                    catch
                    {
                        _faseVistaId = null;
                    }
                }
                if (_faseVistaId == null || el == null)
                    return "";

                switch (el.GetPhaseStatus(_faseVistaId))
                {
                    case ElementOnPhaseStatus.New:
                        return "Novo";
                    case ElementOnPhaseStatus.Existing:
                        return "Existente";
                    case ElementOnPhaseStatus.Demolished:
                        return "Demolido";
                    case ElementOnPhaseStatus.Temporary:
                        return "Temporario";
                    default:
                        return "";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns -1 when the element has no category or the lookup throws, which matches no real
        /// category constant.
        /// </summary>
        private int CatId(Element el)
        {
            try { return (int)ElementIdCompat.ValorId(el.Category.Id); }
            catch { return -1; }
        }

        /// <summary>
        /// Yields "" when the type is not an ElementType, so callers can call string methods
        /// without null checks.
        /// </summary>
        private string FamName(Element el)
        {
            try { return (_doc.GetElement(el.GetTypeId()) as ElementType)?.FamilyName ?? ""; }
            catch { return ""; }
        }

        private string PipeTypeName(Element el)
        {
            try { return (_doc.GetElement(el.GetTypeId()) as ElementType)?.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Needs both conditions: the category must be in _catAcessorio and the lowercased family
        /// name must contain KEYWORD_ACESSORIO.
        /// </summary>
        private bool EhAcessorioGaveta(Element el)
        {
            return _catAcessorio.Contains(CatId(el)) && FamName(el).ToLower().Contains(KEYWORD_ACESSORIO);
        }

        private bool EhPecaSanitaria(Element el)
        {
            return CatId(el) == CAT_FIXTURE;
        }

        /// <summary>
        /// Fails open: it returns true when there is no piece, the config flag is off, geometry or
        /// connectors are missing, or anything throws. It returns false only when the piece's
        /// highest connector is below the tube top minus the DIST_RUIM_MM tolerance.
        /// </summary>
        private bool PecaEstaEmCimaDoTubo(Element tubo, Element peca)
        {
            if (peca == null || !CfgLeitura.LerBoolCfg("coluna_peca_em_cima_confere_cota", true))
                return true;
            try
            {
                Curve curva = (tubo.Location as LocationCurve)?.Curve;
                ConnectorManager cm = GetConnMgr(peca);
                if (curva == null || cm == null)
                    return true;

                // Takes the higher end of the pipe curve, so the check holds whichever way the
                // pipe was drawn.
                double topoTubo = Math.Max(curva.GetEndPoint(0).Z, curva.GetEndPoint(1).Z);
                double topoPeca = double.MinValue;
                foreach (Connector con in cm.Connectors)
                    topoPeca = Math.Max(topoPeca, con.Origin.Z);

                // A piece with no connectors leaves topoPeca at MinValue and is accepted, as is
                // one within the tolerance below the tube top.
                if (topoPeca == double.MinValue || topoPeca >= topoTubo - M2Ft(DIST_RUIM_MM))
                    return true;

                BatchLog.Log(string.Format(
                    "  [D-468] coluna {0} fica: a peca {1} achada no caminho para cima esta abaixo do topo do tubo ({2:F0} x {3:F0} mm)",
                    ElementIdCompat.ValorId(tubo.Id), ElementIdCompat.ValorId(peca.Id), Ft2Mm(topoPeca), Ft2Mm(topoTubo)));
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Pipes and other MEPCurves expose their manager directly, while family instances go
        /// through MEPModel; anything else, or a failure, gives null.
        /// </summary>
        private ConnectorManager GetConnMgr(Element el)
        {
            try
            {
                MEPCurve mep = el as MEPCurve;
                if (mep != null)
                    return mep.ConnectorManager;
                FamilyInstance fi = el as FamilyInstance;
                if (fi != null)
                    return fi.MEPModel?.ConnectorManager;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Collects the owner of every connector reference, skipping the element itself and the
        /// element with id vindoDeId. An owner reached through several references appears more than
        /// once, and an exception returns whatever was gathered so far.
        /// </summary>
        private List<Element> GetConectados(Element el, long vindoDeId)
        {
            List<Element> conectados = new List<Element>();
            try
            {
                ConnectorManager cm = GetConnMgr(el);
                if (cm == null)
                    return conectados;
                foreach (Connector con in cm.Connectors)
                {
                    foreach (Connector refCon in con.AllRefs)
                    {
                        Element dono = refCon.Owner;
                        if (!(dono.Id == el.Id) && ElementIdCompat.ValorId(dono.Id) != vindoDeId)
                            conectados.Add(dono);
                    }
                }
            }
            catch { }
            return conectados;
        }

        /// <summary>
        /// A pipe counts as vertical only when its Z span exceeds twice its larger horizontal span;
        /// dz=3 with dx=1 passes, dz=2 with dx=1 does not.
        /// </summary>
        private bool TuboEhVertical(Element el)
        {
            try
            {
                Curve curva = (el.Location as LocationCurve)?.Curve;
                if (curva == null)
                    return false;
                XYZ p0 = curva.GetEndPoint(0);
                XYZ p1 = curva.GetEndPoint(1);
                double dz = Math.Abs(p1.Z - p0.Z);
                double dx = Math.Abs(p1.X - p0.X);
                double dy = Math.Abs(p1.Y - p0.Y);
                // A flat or degenerate curve is rejected early, before the ratio test.
                if (dz <= 1e-06)
                    return false;
                return dz > Math.Max(dx, dy) * 2.0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns (classification, system). The system comes from the piping system type name,
        /// falling back to the built-in system type parameter; the classification comes from the
        /// first parameter whose name contains both "Classifica" and "sistema", matched
        /// case-sensitively.
        /// </summary>
        private (string, string) ExtrairParams(Element el)
        {
            string classif = "";
            string sistema = "";
            try
            {
                Pipe pipe = el as Pipe;
                if (pipe != null)
                {
                    PipingSystem ps = pipe.MEPSystem as PipingSystem;
                    PipingSystemType pst = ps != null ? _doc.GetElement(ps.GetTypeId()) as PipingSystemType : null;
                    if (pst != null)
                        sistema = pst.Name ?? "";
                }
            }
            catch { }

            // The parameter fallback runs only when the system type name was empty or could not be
            // read.
            if (string.IsNullOrEmpty(sistema))
            {
                try
                {
                    Parameter pSis = el.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                    if (pSis != null)
                        sistema = pSis.AsValueString() ?? pSis.AsString() ?? "";
                }
                catch { }
            }

            foreach (Parameter p in el.Parameters)
            {
                try
                {
                    string nome = p.Definition?.Name ?? "";
                    if (nome.Contains("Classifica") && nome.Contains("sistema"))
                    {
                        classif = p.AsString() ?? p.AsValueString() ?? "";
                        break;
                    }
                }
                catch { }
            }
            return (classif, sistema);
        }

        /// <summary>
        /// Prefers the outer diameter and falls back to the nominal one, halving the result after
        /// converting to millimetres; it returns 0.0 when neither is set.
        /// </summary>
        private double GetRaioMm(Element el)
        {
            foreach (BuiltInParameter bip in new[] { BuiltInParameter.RBS_PIPE_OUTER_DIAMETER, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM })
            {
                try
                {
                    Parameter p = el.get_Parameter(bip);
                    if (p != null && p.HasValue)
                        return Ft2Mm(p.AsDouble()) / 2.0;
                }
                catch { }
            }
            return 0.0;
        }

        /// <summary>
        /// Uses the opposite order from GetRaioMm, nominal first and then outer, and does not
        /// halve.
        /// </summary>
        private double GetDiamNominalMm(Element el)
        {
            foreach (BuiltInParameter bip in new[] { BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_PIPE_OUTER_DIAMETER })
            {
                try
                {
                    Parameter p = el.get_Parameter(bip);
                    if (p != null && p.HasValue)
                        return Ft2Mm(p.AsDouble());
                }
                catch { }
            }
            return 0.0;
        }

        /// <summary>
        /// With a section box, the point is moved into box-local coordinates and tested against
        /// inclusive bounds on all three axes. Otherwise only Z is tested against the plan range.
        /// When neither range is set, every point passes.
        /// </summary>
        private bool NaSb(XYZ p)
        {
            if (_sectionBox != null && _sbTransform != null)
            {
                XYZ local = _sbTransform.Inverse.OfPoint(p);
                return local.X >= _sectionBox.Min.X && local.X <= _sectionBox.Max.X
                    && local.Y >= _sectionBox.Min.Y && local.Y <= _sectionBox.Max.Y
                    && local.Z >= _sectionBox.Min.Z && local.Z <= _sectionBox.Max.Z;
            }
            return !_planZMin.HasValue || !_planZMax.HasValue || (p.Z >= _planZMin.Value && p.Z <= _planZMax.Value);
        }

        /// <summary>
        /// Reports whether NaSb actually filters anything, using the same conditions it checks.
        /// </summary>
        private bool TemFaixaZ()
        {
            return (_sectionBox != null && _sbTransform != null) || (_planZMin.HasValue && _planZMax.HasValue);
        }

        /// <summary>
        /// Decides a pipe's direction from its tags in other views and returns null when there are
        /// no tags or no decision. motivo receives a readable summary when a direction is chosen.
        /// </summary>
        private string SentidoDaTagEmOutraVista(Element el, out string motivo)
        {
            motivo = null;
            if (el == null)
                return null;
            // The off-view tag map is filled as a side effect of TagueadaEmOutraVista, so it is
            // triggered here if nothing has built it yet.
            if (_tagsForaPorTubo == null)
            {
                try { TagueadaEmOutraVista(el); }
                catch { }
            }
            if (_tagsForaPorTubo == null)
                return null;

            Dictionary<long, string> sentidoPorSimbolo = new Dictionary<long, string>();
            TuboEntry entrada = _EntradaDoProjeto(el);
            if (entrada != null)
            {
                // Resolves the symbol each direction would use and maps its id back to that
                // direction; when two directions share a symbol, the earlier one in SOBE, DESCE,
                // PASSA order keeps it.
                foreach (string sentido in new[] { "SOBE", "DESCE", "PASSA" })
                {
                    // This overwrites sentido on the entry returned by _EntradaDoProjeto, leaving
                    // the last value, "PASSA", on it.
                    entrada.sentido = sentido;
                    FamilySymbol sym = _SimboloSemEfeito(entrada);
                    long symId = -1L;
                    try
                    {
                        if (sym != null)
                            symId = ElementIdCompat.ValorId(sym.Id);
                    }
                    catch { }
                    if (symId >= 0L && !sentidoPorSimbolo.ContainsKey(symId))
                        sentidoPorSimbolo[symId] = sentido;
                }
            }

            long tuboId = ElementIdCompat.ValorId(el.Id);
            List<long> tubos = new List<long> { tuboId };
            int prumada;
            List<long> daPrumada;
            // Tags on other pipes of the same riser also count, so a riser tagged on a single
            // segment still yields a direction for the rest.
            if (_prumadaDoTubo != null && _prumadaDoTubo.TryGetValue(tuboId, out prumada)
                && _tubosForaPorPrumada != null && _tubosForaPorPrumada.TryGetValue(prumada, out daPrumada))
            {
                foreach (long outro in daPrumada)
                {
                    if (!tubos.Contains(outro))
                        tubos.Add(outro);
                }
            }

            Dictionary<long, string> sentidoPorPlanta = new Dictionary<long, string>();
            Dictionary<long, double> cotaPorPlanta = new Dictionary<long, double>();
            List<string> sentidosEmPlanta = new List<string>();
            List<string> sentidosForaDePlanta = new List<string>();
            List<string> exemplos = new List<string>();

            foreach (long id in tubos)
            {
                List<ElementId> tagIds;
                if (!_tagsForaPorTubo.TryGetValue(id, out tagIds))
                    continue;
                foreach (ElementId tagId in tagIds)
                {
                    try
                    {
                        IndependentTag tag = _doc.GetElement(tagId) as IndependentTag;
                        if (tag == null)
                            continue;
                        FamilySymbol tipoTag = _doc.GetElement(tag.GetTypeId()) as FamilySymbol;
                        if (tipoTag == null)
                            continue;

                        string sentidoTag;
                        // A tag whose symbol is not among those resolved above falls back to
                        // reading the direction from its type name; if that also fails, the tag is
                        // ignored.
                        if (!sentidoPorSimbolo.TryGetValue(ElementIdCompat.ValorId(tipoTag.Id), out sentidoTag))
                            sentidoTag = ColunaJaNomeada.SentidoPeloNomeDoTipo(tipoTag.Name);
                        if (sentidoTag == null)
                            continue;

                        View vista = _doc.GetElement(tag.OwnerViewId) as View;
                        if (vista is ViewPlan)
                            sentidosEmPlanta.Add(sentidoTag);
                        else
                            sentidosForaDePlanta.Add(sentidoTag);

                        ViewPlan planta = vista as ViewPlan;
                        if (planta != null)
                        {
                            long plantaId = ElementIdCompat.ValorId(planta.Id);
                            string anterior;
                            // The first tag in a plan sets its vote, and a conflicting later tag
                            // sets it to null. For example, SOBE followed by DESCE in one plan
                            // leaves null.
                            if (!sentidoPorPlanta.TryGetValue(plantaId, out anterior))
                                sentidoPorPlanta[plantaId] = sentidoTag;
                            else if (anterior != null && anterior != sentidoTag)
                                sentidoPorPlanta[plantaId] = null;

                            // Plans without a generating level get negative infinity, so they rank
                            // below any real level when discordance is settled by height.
                            double cota = double.NegativeInfinity;
                            try
                            {
                                if (planta.GenLevel != null)
                                    cota = planta.GenLevel.Elevation;
                            }
                            catch { }
                            cotaPorPlanta[plantaId] = cota;
                        }

                        // Only the first four tags are kept as examples for the motivo text.
                        if (exemplos.Count < 4)
                            exemplos.Add(string.Format("'{0}' na vista {1}", tipoTag.Name, ElementIdCompat.ValorId(tag.OwnerViewId)));
                    }
                    catch { }
                }
            }

            List<VotoDaPlantaDoLote.Voto> votosMemoria = _VotosDeMemoriaD369(tuboId, sentidoPorSimbolo);
            string decidido = VotoDaPlantaDoLote.Decidir(sentidoPorPlanta, cotaPorPlanta, votosMemoria);
            // Records the pipes whose decision had memory votes available, so later steps can tell
            // them apart.
            if (decidido != null && votosMemoria.Count > 0)
                _sentidoD369PelaMemoria.Add(tuboId);
            if (decidido != null)
            {
                motivo = string.Format(
                    "{0} planta(s) votando (o nivel mais alto vence a discordancia; {1} tag(s) de 3D/corte nao votam; {3} voto(s) da planta do lote em memoria): {2}",
                    sentidoPorPlanta.Count, sentidosForaDePlanta.Count, string.Join("; ", exemplos), votosMemoria.Count);
            }
            return decidido;
        }

        /// <summary>
        /// Wraps the core check so its elapsed time always accumulates into _msEt04D369, even when
        /// the core throws.
        /// </summary>
        private bool EntraCondicionalD369(Element el, string onde)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                return EntraCondicionalD369Nucleo(el, onde);
            }
            finally
            {
                _msEt04D369 += sw.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Positive results are cached in _condicionaisD369, but rejections are not, so a rejected
        /// element is evaluated again on each call.
        /// </summary>
        private bool EntraCondicionalD369Nucleo(Element el, string onde)
        {
            if (el == null)
                return false;
            long id = ElementIdCompat.ValorId(el.Id);
            if (_condicionaisD369.ContainsKey(id))
                return true;

            bool tagueada = false;
            try { tagueada = TagueadaEmOutraVista(el); }
            catch { tagueada = false; }
            // Without a tag elsewhere, the element can continue only when
            // CONDICIONAL_SO_PARAMETRO_COLUNA is set.
            if (!tagueada && !CONDICIONAL_SO_PARAMETRO_COLUNA)
                return false;

            string nomeColuna = null;
            try { nomeColuna = JaTemNomeDeColuna(el); }
            catch { nomeColuna = null; }
            if (!ColunaJaNomeada.EntraCondicional(tagueada || CONDICIONAL_SO_PARAMETRO_COLUNA, nomeColuna))
                return false;

            if (CONDICIONAL_GEOMETRIA_D477)
            {
                string motivoReprova;
                bool passou = PassaNoTesteDeColunaD477(el, out motivoReprova);
                // The geometric result can be overridden by D477ComIA, which may also rewrite the
                // rejection reason through ref before it is stored.
                if (!D477ComIA(el, passou, ref motivoReprova))
                {
                    _reprovadasD477[id] = motivoReprova;
                    return false;
                }
            }

            // The cache value records the caller's location and the column name, joined by " | ".
            _condicionaisD369[id] = onde + " | " + nomeColuna;
            return true;
        }

        /// <summary>
        /// Pipes and fittings never count. Pipe accessories count only when their family names a
        /// drain or siphon box, and any family mentioning "calha" is excluded. Every other
        /// FamilyInstance counts.
        /// </summary>
        private bool EhAparelhoEmCimaD477(Element e)
        {
            int cat = CatId(e);
            if (cat == CAT_TUBO || cat == CAT_FITTING)
                return false;
            if (cat == (int)BuiltInCategory.OST_PipeAccessory)
            {
                string fam = FamName(e).ToLowerInvariant();
                return fam.Contains("ralo") || fam.Contains("caixa sif") || fam.Contains("sifonad");
            }
            if (FamName(e).ToLowerInvariant().Contains("calha"))
                return false;
            return e is FamilyInstance;
        }
    }
}
