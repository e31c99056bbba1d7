/*
 * Hides the tags that each detailing step adds to the active view, using the view's temporary
 * hide/isolate mode, and reveals them all at once when the view ends or a new view starts.
 * IniciarVista clears the previous view's state, checks config and preconditions, and opens a
 * transaction group for the view. RodarEtapa wraps each step: Antes records the tag ids before the
 * step, and Depois hides the new ones after saving their box, hidden flag and signature. Sondar
 * then checks that readers still see the same tags, order and boxes; if not, it reveals everything
 * and turns hiding off. All state is static; one probe failure can block hiding for the rest of
 * the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.BackEnd.Detalhamento
{
    public static class OcultacaoAteOFim
    {
        /// <summary>
        /// Ativo needs the general effect on, this key set to true (default false), and FinaisNoFim
        /// off, so the two ways of deferring final tags never run together.
        /// </summary>
        public const string CHAVE = "efeito_tentativas_esconder_ate_o_fim";

        public const bool PADRAO_ESCONDER = false;
        /// <summary>
        /// Labels that AplicarNaVista returns as the path it used; they only appear in log lines.
        /// </summary>
        public const string CAMINHO_TRANSACAO = "transacao propria";
        public const string CAMINHO_DE_QUEM_CHAMOU = "dentro da transacao de quem chamou";

        public static bool Ativo
        {
            get
            {
                return EfeitoTentativas.Ativo
                    && CfgLeitura.LerBoolCfg(CHAVE, PADRAO_ESCONDER)
                    && !FinaisNoFim.Ativo;
            }
        }

        /// <summary>
        /// Session-wide record of a probe failure. IniciarVistaEsconder never resets these fields,
        /// so later views skip hiding until Retentar is turned on.
        /// </summary>
        private static bool _sondaReprovouNaSessao;
        private static string _motivoSondaNaSessao = "";
        private static string _vistaSondaNaSessao = "";
        private static string _docSondaNaSessao = "";

        /// <summary>
        /// Per-view state, reset by IniciarVistaEsconder. _vistaId is compared with the active
        /// view's id in VistaCerta and with tag owner views in EscondidasDaVista.
        /// </summary>
        private static UIDocument _uidoc;
        private static Document _doc;
        private static View _vista;
        private static long _vistaId;
        private static string _vistaNome = "";
        /// <summary>
        /// Ids of the tags in the view before the current step; null makes Depois do nothing.
        /// </summary>
        private static HashSet<long> _antes;
        private static bool _ligada;
        /// <summary>
        /// Set by the first probe of a view, so the "approved" log line is written once per view.
        /// </summary>
        private static bool _sondado;
        private static int _etapasQueEsconderam;
        private static int _remedidas;
        private static int _remedidasFalharam;
        private static TransactionGroup _grupo;
        /// <summary>
        /// True once anything changed the view; FecharGrupoDaVista then tries Assimilate so the
        /// whole view is one Undo entry.
        /// </summary>
        private static bool _mexeuNaVista;
        private static UIDocument _uidocEfeito;
        /// <summary>
        /// Nesting depth of RodarEtapa; EsconderNovasAgora only acts while it is above zero.
        /// </summary>
        private static int _profEtapa;
        /// <summary>
        /// When non-null, RevelarTudo calls this instead of opening its own transaction, and logs
        /// the path as "rig".
        /// </summary>
        private static Func<string> _revelarDoRig;
        /// <summary>
        /// Ids of tags hidden in the current view; emptied by every RevelarTudo, together with
        /// _guardadas.
        /// </summary>
        private static readonly HashSet<long> _escondidos = new HashSet<long>();

        public const string CHAVE_RETENTAR = "efeito_tentativas_esconder_retentar";

        public const bool PADRAO_RETENTAR = false;

        public static bool Retentar => CfgLeitura.LerBoolCfg(CHAVE_RETENTAR, PADRAO_RETENTAR);

        /// <summary>
        /// Hiding is refused only when the probe already failed this session and retry is off:
        /// (true, false) gives false; (false, any) and (true, true) give true.
        /// </summary>
        public static bool TentarEsconder(bool sondaJaReprovou, bool retentar)
        {
            return !sondaJaReprovou || retentar;
        }

        private static void RegistrarSondaReprovada(string motivo, string vista, string documento)
        {
            _sondaReprovouNaSessao = true;
            _motivoSondaNaSessao = motivo ?? "";
            _vistaSondaNaSessao = vista ?? "?";
            _docSondaNaSessao = documento ?? "?";
        }

        /// <summary>
        /// Label for logs: the file name when the document has a path, else the title plus "(sem
        /// arquivo)", and "?" for null, an empty title or any exception.
        /// </summary>
        private static string RotuloDoDocumento(Document doc)
        {
            try
            {
                if (doc == null) return "?";
                string caminho = doc.PathName;
                if (!string.IsNullOrEmpty(caminho)) return Path.GetFileName(caminho);
                return string.IsNullOrEmpty(doc.Title) ? "?" : doc.Title + " (sem arquivo)";
            }
            catch { return "?"; }
        }

        public static string LinhaJaReprovou(string vista, string documento, string motivo)
        {
            return "a sonda ja reprovou nesta sessao do Revit em '" + (vista ?? "?") + "' ("
                + (documento ?? "?") + "): " + motivo
                + " - so pisca, sem esconder (reprovacao de sessao; religar: "
                + CHAVE_RETENTAR + "=true)";
        }

        /// <summary>
        /// Decides whether a probe failure counts for the whole session. Failures that start with
        /// these prefixes are the reader-list, box and vanished-tag messages from Sondar, and they
        /// count for one view only. Anything else counts session-wide, such as Revit not hiding, a
        /// changed signature or a probe exception. Null or empty counts as no failure.
        /// </summary>
        public static bool ReprovacaoDeSessao(string falha)
        {
            if (string.IsNullOrEmpty(falha)) return false;
            string[] caixa =
            {
                "o leitor dos motores",
                "a caixa",
                "uma tag escondida sumiu"
            };
            foreach (string c in caixa)
                if (falha.StartsWith(c, StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Two nulls do not match. Head coordinates match within 1e-9, and the text is compared
        /// ordinally.
        /// </summary>
        public static bool MesmaAssinatura(AssinaturaTag a, AssinaturaTag b)
        {
            if (a == null || b == null) return false;
            return a.Tipo == b.Tipo
                && a.Leader == b.Leader
                && a.Orientacao == b.Orientacao
                && Math.Abs(a.X - b.X) < 1e-9
                && Math.Abs(a.Y - b.Y) < 1e-9
                && Math.Abs(a.Z - b.Z) < 1e-9
                && string.Equals(a.Texto, b.Texto, StringComparison.Ordinal);
        }

        /// <summary>
        /// The first visibility check in Sondar looks at no more than this many of the tags just
        /// hidden.
        /// </summary>
        public const int SONDA_CAIXAS = 10;

        public static string LinhaPadraoDesligado()
        {
            return CHAVE + " ausente ou false (padrao DESLIGADO desde 18/10: o revelar inflava o coletor de tubos da vista no Revit 2025); as tags finais aparecem etapa por etapa; "
                + "religar: " + CHAVE + "=true";
        }

        public static int Escondidas => _escondidos.Count;

        /// <summary>
        /// The finally block prepares FinaisNoFim, NegociacaoGlobal, the preview and the pulse for
        /// the new view even if hiding setup throws, so those parts never keep the previous view.
        /// </summary>
        public static void IniciarVista(UIDocument uidoc)
        {
            try { IniciarVistaEsconder(uidoc); }
            finally
            {
                FinaisNoFim.IniciarVista(uidoc);
                NegociacaoGlobal.IniciarVista(uidoc);
                _uidocEfeito = uidoc;
                PreviaDoEfeito.Preparar(uidoc);
                EfeitoTentativas.AbrirPulsoDaVista(uidoc);
            }
        }

        internal static UIDocument UidocDoEfeito => _uidocEfeito;

        /// <summary>
        /// The order matters. RevelarTudo still needs the previous _vista and _doc, and the group
        /// must close before a new one can start. Only then are the fields nulled. _vistaId is left
        /// as is, but with _vista null VistaCerta fails, so nothing acts on the old id.
        /// </summary>
        private static void IniciarVistaEsconder(UIDocument uidoc)
        {
            try
            {
                RevelarTudo("vista nova antes de revelar a anterior");
                FecharGrupoDaVista();
                _uidoc = null;
                _doc = null;
                _vista = null;
                _ligada = false;
                _sondado = false;
                _etapasQueEsconderam = 0;
                _remedidas = 0;
                _remedidasFalharam = 0;
                _mexeuNaVista = false;
                if (uidoc == null) return;
                if (!Ativo)
                {
                    // The skip is logged only when this key is what turned hiding off. When
                    // FinaisNoFim is active, hiding stays off without a log line.
                    if (EfeitoTentativas.Ativo && !CfgLeitura.LerBoolCfg(CHAVE, PADRAO_ESCONDER))
                        LogPula(VistaDoLote.Resolver(uidoc), LinhaPadraoDesligado());
                    return;
                }
                View vista = VistaDoLote.Resolver(uidoc);
                string motivoSkip;
                if (!EfeitoTentativas.PodeMostrar(uidoc, vista, out motivoSkip))
                {
                    LogPula(vista, motivoSkip);
                    return;
                }
                // Revealing at the end disables the whole temporary mode, which would also drop
                // the user's own temporary hide or isolate.
                if (vista.IsTemporaryHideIsolateActive())
                {
                    LogPula(vista, "a vista ja tem ocultar/isolar TEMPORARIO do usuario (revelar no fim apagaria o dele)");
                    return;
                }
                if (!TentarEsconder(_sondaReprovouNaSessao, Retentar))
                {
                    LogPula(vista, LinhaJaReprovou(_vistaSondaNaSessao, _docSondaNaSessao, _motivoSondaNaSessao));
                    return;
                }
                // Fields are filled only after every check passes, so a skipped view leaves hiding
                // off with _doc null.
                _uidoc = uidoc;
                _doc = uidoc.Document;
                _vista = vista;
                _vistaId = ElementIdCompat.ValorId(vista.Id);
                try
                {
                    _vistaNome = vista.Name;
                }
                catch
                {
                    _vistaNome = "?";
                }
                _ligada = true;
                AbrirGrupoDaVista();
            }
            catch
            {
                _ligada = false;
            }
        }

        /// <summary>
        /// A group is started only when none is held and no transaction is open on the document. If
        /// Start does not report Started, the group is disposed and _grupo stays null.
        /// </summary>
        private static void AbrirGrupoDaVista()
        {
            try
            {
                if (_doc == null || _grupo != null || _doc.IsModifiable) return;
                var grupo = new TransactionGroup(_doc,
                    "RaltaTix - Detalhar vista '" + _vistaNome + "'");
                if (grupo.Start() == TransactionStatus.Started) _grupo = grupo;
                else { try { grupo.Dispose(); } catch { } }
            }
            catch { _grupo = null; }
        }

        /// <summary>
        /// Same as AbrirGrupoDaVista, for the FinaisNoFim path. The caller supplies the document
        /// and the view name, because the hiding fields may not be set there.
        /// </summary>
        internal static void AbrirGrupoParaFinais(Document doc, string nomeVista)
        {
            try
            {
                if (doc == null || _grupo != null || doc.IsModifiable) return;
                _vistaNome = nomeVista ?? "?";
                var grupo = new TransactionGroup(doc,
                    "RaltaTix - Detalhar vista '" + _vistaNome + "'");
                if (grupo.Start() == TransactionStatus.Started) _grupo = grupo;
                else { try { grupo.Dispose(); } catch { } }
            }
            catch { _grupo = null; }
        }

        internal static void MarcarMexeuNaVista()
        {
            _mexeuNaVista = true;
        }

        /// <summary>
        /// The field is cleared before anything else, so an exception or a second call cannot reuse
        /// the group. A changed view first tries Assimilate, which merges the group into one Undo
        /// entry. If that is refused or throws, Commit keeps the separate entries. An unchanged
        /// view is simply committed and not logged.
        /// </summary>
        public static void FecharGrupoDaVista()
        {
            TransactionGroup grupo = _grupo;
            _grupo = null;
            if (grupo == null) return;
            string modo = "?";
            try
            {
                if (!grupo.HasStarted() || grupo.HasEnded()) return;
                if (_mexeuNaVista)
                {
                    try
                    {
                        modo = grupo.Assimilate() == TransactionStatus.Committed
                            ? "Assimilate: 1 linha no Desfazer"
                            : "Assimilate recusou";
                    }
                    catch (Exception e)
                    {
                        modo = "Assimilate falhou (" + e.GetType().Name + ")";
                    }
                }
                // After a successful Assimilate the group has ended, so Commit is skipped.
                if (!grupo.HasEnded())
                {
                    try
                    {
                        grupo.Commit();
                        modo = (_mexeuNaVista ? modo + " -> " : "") + "Commit: as linhas de sempre no Desfazer";
                    }
                    catch (Exception e)
                    {
                        modo = modo + "; Commit falhou (" + e.GetType().Name + ")";
                    }
                }
                if (_mexeuNaVista)
                    Log("  [EFEITO] vista '" + _vistaNome
                        + "': Desfazer - " + modo
                        + " ('RaltaTix - Detalhar vista')");
            }
            catch { }
            finally
            {
                // Dispose runs only on a group that has ended; _mexeuNaVista resets even when the
                // group had already ended.
                try { if (grupo.HasEnded()) grupo.Dispose(); } catch { }
                _mexeuNaVista = false;
            }
        }

        /// <summary>
        /// The hooks run in this order: step mark, frames, FinaisNoFim before, pulse, then the
        /// Antes snapshot. The action's Result is returned as is. Depois and
        /// FinaisNoFim.DepoisDaEtapa run even when the action throws. The depth counter is always
        /// restored.
        /// </summary>
        public static Result RodarEtapa(Func<Result> acao, string etapa)
        {
            _profEtapa++;
            try
            {
                EfeitoTentativas.MarcarEtapa(etapa);
                EfeitoTentativas.QuadrosEntreEtapas(_uidocEfeito, etapa);
                FinaisNoFim.AntesDaEtapa(etapa);
                EfeitoTentativas.Pulso();
                Antes();
                try
                {
                    try { return acao(); }
                    finally { Depois(etapa); }
                }
                finally { FinaisNoFim.DepoisDaEtapa(etapa); }
            }
            finally
            {
                // A etapa gravou tags: a proxima relê a vista em vez de usar a foto desta.
                FotoDaVista.Limpar();
                _profEtapa--;
                EfeitoTentativas.EtapaTerminou(etapa);
            }
        }

        /// <summary>
        /// Inside a step, hides the tags created so far and takes a fresh snapshot, so that the
        /// step's closing Depois only handles tags created after this call.
        /// </summary>
        public static void EsconderNovasAgora(string passada)
        {
            try
            {
                if (_profEtapa <= 0) return;
                Depois(passada);
                Antes();
            }
            catch { }
        }

        /// <summary>
        /// True only for a non-empty sequence in which each id is hidden or belongs to the
        /// FinaisNoFim round. Null, empty or an exception gives false.
        /// </summary>
        public static bool TodasEscondidas(IEnumerable<long> ids)
        {
            try
            {
                if (ids == null) return false;
                int n = 0;
                foreach (long id in ids)
                {
                    if (!_escondidos.Contains(id) && !FinaisNoFim.EDaRodada(id)) return false;
                    n++;
                }
                return n > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null for null arguments or failure. An empty list means the view has no visible
        /// tags that are neither hidden nor part of the round.
        /// </summary>
        public static List<long> TagsVisiveisDaVista(Document doc, View vista)
        {
            try
            {
                if (doc == null || vista == null) return null;
                var ids = new List<long>();
                foreach (Element e in new FilteredElementCollector(doc, vista.Id)
                             .OfClass(typeof(IndependentTag)))
                {
                    long id = ElementIdCompat.ValorId(e.Id);
                    if (FinaisNoFim.EDaRodada(id) || _escondidos.Contains(id)) continue;
                    ids.Add(id);
                }
                return ids;
            }
            catch { return null; }
        }

        /// <summary>
        /// long.MinValue stands for "no tag" and for failure alike.
        /// </summary>
        public static long MaiorIdDeTag(Document doc, View vista)
        {
            try
            {
                long maior = long.MinValue;
                if (doc == null || vista == null) return maior;
                foreach (Element e in new FilteredElementCollector(doc, vista.Id)
                             .OfClass(typeof(IndependentTag)))
                {
                    long id = ElementIdCompat.ValorId(e.Id);
                    if (id > maior) maior = id;
                }
                return maior;
            }
            catch { return long.MinValue; }
        }

        /// <summary>
        /// The snapshot is taken only while hiding is on and the active view is still the hidden
        /// one; otherwise _antes stays null and the next Depois skips.
        /// </summary>
        private static void Antes()
        {
            _antes = null;
            try { if (_ligada && VistaCerta()) _antes = TagsDaVista(); }
            catch { _antes = null; }
        }

        /// <summary>
        /// New tags are those in the view now that were neither in the snapshot nor already hidden.
        /// </summary>
        private static void Depois(string etapa)
        {
            try
            {
                if (!_ligada || _antes == null || !VistaCerta()) return;
                var novas = new List<ElementId>();
                foreach (long id in TagsDaVista())
                    if (!_antes.Contains(id) && !_escondidos.Contains(id))
                        novas.Add(ElementIdCompat.DeId(id));
                if (novas.Count == 0) return;
                // A transaction still open at the end of the step means the tags are not hidden,
                // and they stay visible.
                if (_doc.IsModifiable)
                {
                    LogPula(_vista, "transacao aberta no fim da etapa " + etapa);
                    return;
                }
                // The reader's ordered list before hiding, which Sondar compares with the list
                // read after hiding.
                List<long> listaAntes = IdsDaVistaComEscondidas();
                var guardadas = new List<KeyValuePair<long, Guardada>>();
                // Box, hidden flag and signature are saved before hiding, because CaixaNaVista
                // returns the saved box once Revit reports none for a hidden tag.
                foreach (ElementId id in novas)
                {
                    var g = new Guardada();
                    Element e = null;
                    try { e = _doc.GetElement(id); } catch { }
                    try { g.Caixa = e != null ? e.get_BoundingBox(_vista) : null; }
                    catch { g.Caixa = null; }
                    try { g.OcultaAntes = e != null && e.IsHidden(_vista); } catch { }
                    g.Assinatura = Assinar(e as IndependentTag);
                    guardadas.Add(new KeyValuePair<long, Guardada>(ElementIdCompat.ValorId(id), g));
                }
                string falha = NaTransacaoCurta(
                    "RaltaTix - esconder as tags finais ate o fim da vista",
                    () => _vista.HideElementsTemporary(novas), out string caminhoUsado);
                // On refusal hiding turns off for the view and the failure counts for the whole
                // session. Tags hidden by earlier steps stay hidden until RevelarTudo.
                if (falha != null)
                {
                    _ligada = false;
                    LogPula(_vista, "HideElementsTemporary recusou (" + falha + "; " + caminhoUsado + ") - a vista segue mostrando as tags na hora");
                    RegistrarSondaReprovada("o HideElementsTemporary recusou (" + falha + ")",
                        _vistaNome, RotuloDoDocumento(_doc));
                    return;
                }
                // The ids are recorded only after the hide succeeded, so later reads merge them
                // back and RevelarTudo knows what to reveal.
                _mexeuNaVista = true;
                foreach (var kv in guardadas)
                {
                    _escondidos.Add(kv.Key);
                    _guardadas[kv.Key] = kv.Value;
                }
                _etapasQueEsconderam++;
                bool primeira = !_sondado;
                _sondado = true;
                // The probe runs after every step that hid tags, not only the first; doColetor
                // feeds the first-success log line.
                string revertida = Sondar(novas, listaAntes, guardadas, out int doColetor);
                // Any probe failure reveals every hidden tag and turns hiding off for the view. It
                // is recorded for the session only when ReprovacaoDeSessao says so.
                if (revertida != null)
                {
                    if (ReprovacaoDeSessao(revertida))
                        RegistrarSondaReprovada(revertida, _vistaNome, RotuloDoDocumento(_doc));
                    RevelarTudo("a SONDA reprovou: " + revertida);
                    _ligada = false;
                    return;
                }
                if (primeira)
                    Log(string.Format(CultureInfo.InvariantCulture,
                        "  [EFEITO] vista '{0}': esconder ate o fim LIGADO - a sonda aprovou ({1} tag(s) escondidas pela etapa {2} ({3}): o Revit as escondeu; o coletor da vista sozinho ve {4} de {1}, e o leitor dos motores (coletor + escondidas) ve as mesmas {5} tag(s) da vista na mesma ordem, com a caixa de antes de esconder)",
                        _vistaNome, novas.Count, etapa, caminhoUsado, doColetor, listaAntes.Count));
            }
            catch { }
        }

        /// <summary>
        /// Checks in order and returns the first failure message, or null when all pass. First, up
        /// to SONDA_CAIXAS tags must be invisible in temporary mode. Next, the reader list with
        /// hidden tags merged back must equal listaAntes. Last, each saved tag must still exist
        /// with the same signature, box and IsHidden. Any exception becomes "a sonda falhou".
        /// </summary>
        private static string Sondar(List<ElementId> escondidas, List<long> listaAntes,
            List<KeyValuePair<long, Guardada>> guardadas, out int doColetor)
        {
            doColetor = -1;
            try
            {
                int visiveis = 0;
                int checadas = 0;
                // i and checadas advance together, so the loop stops at the list end or after ten
                // tags.
                for (int i = 0; i < escondidas.Count && checadas < SONDA_CAIXAS; i++, checadas++)
                    if (_vista.IsElementVisibleInTemporaryViewMode(
                            TemporaryViewMode.TemporaryHideIsolate, escondidas[i])) visiveis++;
                if (visiveis > 0)
                    return string.Format(CultureInfo.InvariantCulture,
                        "o Revit NAO escondeu: {0} de {1} tag(s) conferidas continuam visiveis no modo temporario", visiveis, checadas);
                // Counts how many of the just-hidden ids the plain view collector still returns;
                // it only goes into the log.
                doColetor = new FilteredElementCollector(_doc, _vista.Id)
                    .WherePasses(new ElementIdSetFilter(escondidas)).GetElementCount();
                List<long> lista = IdsDaVistaComEscondidas();
                // For example, listaAntes [5,8,9] against a list [5,8] gives 2, meaning a hidden
                // tag was not merged back.
                int diferenca = PrimeiraDiferenca(listaAntes, lista);
                if (diferenca >= 0)
                    return string.Format(CultureInfo.InvariantCulture,
                        "o leitor dos motores (coletor + escondidas) ve {0} tag(s) e antes de esconder via {1} (1a diferenca na posicao {2})",
                        lista.Count, listaAntes.Count, diferenca);
                foreach (var kv in guardadas)
                {
                    Element e = _doc.GetElement(ElementIdCompat.DeId(kv.Key));
                    if (e == null) return "uma tag escondida sumiu do documento";
                    Guardada g = kv.Value;
                    if (!MesmaAssinatura(Assinar(e as IndependentTag), g.Assinatura))
                        return "a assinatura (tipo, cabeca, leader, orientacao, texto) de uma tag mudou ao esconder";
                    // CaixaNaVista is used here, not get_BoundingBox, so the probe checks the box
                    // readers actually receive, which may be the saved one.
                    BoundingBoxXYZ nova = CaixaNaVista(e, _vista);
                    if ((nova == null) != (g.Caixa == null))
                        return "a caixa que os motores leem de uma tag escondida " + (nova == null ? "virou nula" : "apareceu") + " (o calculo mudaria)";
                    if (nova != null)
                        if (!Igual(nova.Min, g.Caixa.Min) || !Igual(nova.Max, g.Caixa.Max))
                            return "a caixa na vista de uma tag escondida mudou (o calculo mudaria)";
                    bool oculta = false;
                    try { oculta = e.IsHidden(_vista); } catch { }
                    if (oculta != g.OcultaAntes) return "o IsHidden(vista) de uma tag escondida mudou (os motores a pulariam)";
                }
                return null;
            }
            catch (Exception e) { return "a sonda falhou (" + e.GetType().Name + ")"; }
        }

        /// <summary>
        /// A null on either side counts as different.
        /// </summary>
        private static bool Igual(XYZ a, XYZ b)
        {
            return a != null && b != null
                && Math.Abs(a.X - b.X) < 1e-9
                && Math.Abs(a.Y - b.Y) < 1e-9
                && Math.Abs(a.Z - b.Z) < 1e-9;
        }

        /// <summary>
        /// Results are cached by FotoDaVista; the cache is cleared after each step in RodarEtapa.
        /// </summary>
        public static List<IndependentTag> TagsDaVistaComEscondidas(Document doc, View vista)
        {
            return FotoDaVista.Tags(doc, vista, () => TagsDaVistaComEscondidasDoRevit(doc, vista));
        }

        /// <summary>
        /// Starts from the collector's tags and adds this view's hidden tags that the collector
        /// left out, placing them with OrdemComEscondidas. With nothing hidden, the collector list
        /// is returned unchanged.
        /// </summary>
        private static List<IndependentTag> TagsDaVistaComEscondidasDoRevit(Document doc, View vista)
        {
            var todas = new List<IndependentTag>();
            foreach (Element e in new FilteredElementCollector(doc, vista.Id)
                         .OfClass(typeof(IndependentTag)))
            {
                var t = e as IndependentTag;
                if (t != null) todas.Add(t);
            }
            Dictionary<long, IndependentTag> escondidas = EscondidasDaVista(doc, vista);
            if (escondidas.Count == 0) return todas;
            var porId = new Dictionary<long, IndependentTag>();
            var listaDoColetor = new List<long>(todas.Count);
            foreach (IndependentTag t in todas)
            {
                long id = ElementIdCompat.ValorId(t.Id);
                listaDoColetor.Add(id);
                porId[id] = t;
            }
            foreach (KeyValuePair<long, IndependentTag> kv in escondidas)
                if (!porId.ContainsKey(kv.Key)) porId[kv.Key] = kv.Value;
            var resultado = new List<IndependentTag>(porId.Count);
            foreach (long id in OrdemComEscondidas(listaDoColetor, escondidas.Keys))
            {
                IndependentTag t;
                if (porId.TryGetValue(id, out t)) resultado.Add(t);
            }
            return resultado;
        }

        /// <summary>
        /// Adds hidden ids missing from the collector list, skipping duplicates. If the collector
        /// list is ascending, the sorted missing ids are merged in by value: [3,7,12] with hidden
        /// [9,7] gives [3,7,9,12]. Otherwise they are appended sorted: [7,3] with [9] gives
        /// [7,3,9]. A null collector list is treated as empty.
        /// </summary>
        public static List<long> OrdemComEscondidas(IList<long> doColetor, IEnumerable<long> escondidas)
        {
            var lista = doColetor != null ? new List<long>(doColetor) : new List<long>();
            if (escondidas == null) return lista;
            var presentes = new HashSet<long>(lista);
            var faltando = new List<long>();
            foreach (long id in escondidas)
                if (presentes.Add(id)) faltando.Add(id);
            if (faltando.Count == 0) return lista;
            faltando.Sort();
            bool ordenada = true;
            for (int i = 1; i < lista.Count && ordenada; i++)
                if (lista[i] < lista[i - 1]) ordenada = false;
            if (!ordenada)
            {
                lista.AddRange(faltando);
                return lista;
            }
            var ordem = new List<long>(lista.Count + faltando.Count);
            int a = 0, b = 0;
            while (a < lista.Count || b < faltando.Count)
                if (b >= faltando.Count || (a < lista.Count && lista[a] < faltando[b]))
                    ordem.Add(lista[a++]);
                else
                    ordem.Add(faltando[b++]);
            return ordem;
        }

        /// <summary>
        /// Data saved for each hidden tag id when it was hidden; its keys follow _escondidos.
        /// </summary>
        private static readonly Dictionary<long, Guardada> _guardadas = new Dictionary<long, Guardada>();

        private sealed class Guardada
        {
            public BoundingBoxXYZ Caixa;
            public AssinaturaTag Assinatura;
            public bool OcultaAntes;
        }

        /// <summary>
        /// The tag properties compared before and after hiding; X, Y, Z are the tag head position.
        /// </summary>
        public sealed class AssinaturaTag
        {
            public long Tipo;
            public double X, Y, Z;
            public bool Leader;
            public int Orientacao;
            public string Texto;
        }

        /// <summary>
        /// Returns Revit's box when there is one. For a tag hidden in the tracked view with a saved
        /// box, it returns a copy of the saved box. If the tag's signature changed since hiding,
        /// the box is measured again with the view briefly revealed, and both box and signature are
        /// updated. When that measurement fails, the older saved box is returned and the failure is
        /// counted.
        /// </summary>
        public static BoundingBoxXYZ CaixaNaVista(Element e, View vista)
        {
            if (e == null || vista == null) return null;
            BoundingBoxXYZ caixa = e.get_BoundingBox(vista);
            if (caixa != null || _escondidos.Count == 0) return caixa;
            long id = ElementIdCompat.ValorId(e.Id);
            Guardada g;
            if (!_escondidos.Contains(id) || !_guardadas.TryGetValue(id, out g) || g.Caixa == null)
                return null;
            if (!MesmaVista(e.Document, vista)) return null;
            var agora = Assinar(e as IndependentTag);
            if (!MesmaAssinatura(agora, g.Assinatura))
            {
                BoundingBoxXYZ medida = MedirComAVistaRevelada(e, vista);
                if (medida != null) { g.Caixa = medida; g.Assinatura = agora; _remedidas++; }
                else _remedidasFalharam++;
            }
            return Copia(g.Caixa);
        }

        /// <summary>
        /// Disables the temporary mode inside a transaction the caller already has open. It does
        /// nothing and returns false when nothing is hidden, no transaction is open or the view is
        /// not the tracked one. The hidden set is not cleared.
        /// </summary>
        public static bool RevelarNaTransacaoDesfeita(Document doc, View vista)
        {
            try
            {
                if (_escondidos.Count == 0 || doc == null || vista == null
                    || !doc.IsModifiable || !MesmaVista(doc, vista)) return false;
                RevelarNaTransacaoAberta(vista);
                return true;
            }
            catch { return false; }
        }

        private static void RevelarNaTransacaoAberta(View vista)
        {
            vista.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
        }

        /// <summary>
        /// Reveals the view, regenerates so the box reflects the revealed state, and copies the
        /// box. It then rolls back, so the tag stays hidden. A SubTransaction is used when a
        /// transaction is already open; otherwise it opens a transaction that swallows effect
        /// warnings. Returns null on any failure.
        /// </summary>
        private static BoundingBoxXYZ MedirComAVistaRevelada(Element e, View vista)
        {
            BoundingBoxXYZ caixa = null;
            Document doc = e.Document;
            try
            {
                if (doc.IsModifiable)
                {
                    using (var sub = new SubTransaction(doc))
                    {
                        if (sub.Start() != TransactionStatus.Started) return null;
                        try
                        {
                            RevelarNaTransacaoAberta(vista);
                            doc.Regenerate();
                            caixa = Copia(e.get_BoundingBox(vista));
                        }
                        finally { try { sub.RollBack(); } catch { } }
                    }
                    return caixa;
                }
                using (var t = new Transaction(doc, "RaltaTix - medir tag escondida (revertida)"))
                {
                    FailureHandlingOptions opc = t.GetFailureHandlingOptions();
                    opc.SetFailuresPreprocessor(new EfeitoTentativas.EngolirAvisosDoEfeito());
                    opc.SetClearAfterRollback(true);
                    t.SetFailureHandlingOptions(opc);
                    if (t.Start() != TransactionStatus.Started) return null;
                    try
                    {
                        RevelarNaTransacaoAberta(vista);
                        doc.Regenerate();
                        caixa = Copia(e.get_BoundingBox(vista));
                    }
                    finally { try { t.RollBack(); } catch { } }
                }
            }
            catch { return null; }
            return caixa;
        }

        /// <summary>
        /// Only tags that still exist, are valid and are owned by the tracked view are returned;
        /// deleted or foreign ids are skipped.
        /// </summary>
        private static Dictionary<long, IndependentTag> EscondidasDaVista(Document doc, View vista)
        {
            var achadas = new Dictionary<long, IndependentTag>();
            if (_escondidos.Count == 0 || doc == null || vista == null || !MesmaVista(doc, vista))
                return achadas;
            foreach (long id in _escondidos)
            {
                IndependentTag t = null;
                try { t = doc.GetElement(ElementIdCompat.DeId(id)) as IndependentTag; }
                catch { }
                if (t == null) continue;
                try
                {
                    if (!t.IsValidObject || ElementIdCompat.ValorId(t.OwnerViewId) != _vistaId) continue;
                }
                catch { continue; }
                achadas[id] = t;
            }
            return achadas;
        }

        /// <summary>
        /// The view id must match the tracked one. The document must be the same object or Equals
        /// it, or share a non-empty path compared without case.
        /// </summary>
        private static bool MesmaVista(Document doc, View vista)
        {
            try
            {
                if (_doc == null || doc == null || vista == null
                    || ElementIdCompat.ValorId(vista.Id) != _vistaId) return false;
                if (ReferenceEquals(doc, _doc) || doc.Equals(_doc)) return true;
                string caminho = doc.PathName;
                return !string.IsNullOrEmpty(caminho) && string.Equals(caminho, _doc.PathName,
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Each property is read in its own try, so one failing read leaves its default (0, false
        /// or null) instead of losing the whole signature.
        /// </summary>
        private static AssinaturaTag Assinar(IndependentTag t)
        {
            if (t == null) return null;
            var a = new AssinaturaTag();
            try { a.Tipo = ElementIdCompat.ValorId(t.GetTypeId()); } catch { }
            try
            {
                XYZ h = t.TagHeadPosition;
                if (h != null) { a.X = h.X; a.Y = h.Y; a.Z = h.Z; }
            }
            catch { }
            try { a.Leader = t.HasLeader; } catch { }
            try { a.Orientacao = (int)t.TagOrientation; } catch { }
            try { a.Texto = t.TagText; } catch { a.Texto = null; }
            return a;
        }

        /// <summary>
        /// Builds a new box from the transform and corners; on exception the original object is
        /// returned.
        /// </summary>
        private static BoundingBoxXYZ Copia(BoundingBoxXYZ b)
        {
            if (b == null) return null;
            try
            {
                return new BoundingBoxXYZ { Transform = b.Transform, Min = b.Min, Max = b.Max };
            }
            catch { return b; }
        }

        /// <summary>
        /// Index of the first differing element, or the shorter length when one list extends the
        /// other, or -1 when equal. Examples: [1,2,3] against [1,4,3] gives 1; [1,2] against
        /// [1,2,5] gives 2. A null list counts as empty.
        /// </summary>
        public static int PrimeiraDiferenca(IList<long> a, IList<long> b)
        {
            int na = a == null ? 0 : a.Count;
            int nb = b == null ? 0 : b.Count;
            for (int i = 0; i < Math.Min(na, nb); i++)
                if (a[i] != b[i]) return i;
            return na != nb ? Math.Min(na, nb) : -1;
        }

        private static List<long> IdsDaVistaComEscondidas()
        {
            var ids = new List<long>();
            foreach (IndependentTag t in TagsDaVistaComEscondidas(_doc, _vista))
                ids.Add(ElementIdCompat.ValorId(t.Id));
            return ids;
        }

        /// <summary>
        /// Always asks FinaisNoFim to recreate its tags first, even when nothing is hidden here.
        /// The reveal goes through the rig delegate or a short transaction, and the view is
        /// refreshed either way. The finally block empties the hidden sets even after a failed
        /// reveal. The failure log then tells the user to reset temporary hide/isolate in the view
        /// by hand.
        /// </summary>
        public static void RevelarTudo(string porque)
        {
            FinaisNoFim.RecriarTudo(porque);
            try
            {
                if ((_vista == null && _revelarDoRig == null) || _escondidos.Count == 0) return;
                int n = _escondidos.Count;
                string falha;
                string caminho = "rig";
                try
                {
                    falha = _revelarDoRig != null
                        ? _revelarDoRig()
                        : NaTransacaoCurta("RaltaTix - revelar as tags finais da vista",
                            () => _vista.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate),
                            out caminho);
                }
                catch (Exception e) { falha = e.GetType().Name + ": " + e.Message; }
                try { if (_uidoc != null) VistaDoLote.Refresh(_uidoc); } catch { }
                if (falha != null)
                    Log("  [EFEITO] vista '" + _vistaNome
                        + "': REVELAR falhou (" + falha + "; " + caminho + ") - use 'Redefinir ocultar/isolar temporario' na vista");
                else
                    Log(string.Format(CultureInfo.InvariantCulture,
                        "  [EFEITO] vista '{0}': {1} tag(s) final(is) REVELADAS de uma vez ({2}; escondidas por {3} etapa(s); {5}) | {4}",
                        _vistaNome, n, porque, _etapasQueEsconderam, EfeitoTentativas.LinhaDaVista(),
                        caminho + (_remedidas + _remedidasFalharam > 0
                            ? string.Format(CultureInfo.InvariantCulture,
                                "; {0} caixa(s) remedida(s), {1} remedida(s) falharam", _remedidas, _remedidasFalharam) : "")));
            }
            catch { }
            finally
            {
                _escondidos.Clear();
                _guardadas.Clear();
                _etapasQueEsconderam = 0;
            }
        }

        /// <summary>
        /// Runs acao inside the caller's transaction when the document is already modifiable.
        /// Otherwise it opens a transaction that swallows effect warnings, commits it, and rolls it
        /// back if it is left open. It returns null on success or a failure message, and reports
        /// the path used in caminho.
        /// </summary>
        private static string NaTransacaoCurta(string nome, Action acao, out string caminho)
        {
            Transaction t = null;
            try
            {
                Document doc = _doc;
                return AplicarNaVista(doc != null && doc.IsModifiable, () =>
                {
                    t = new Transaction(doc, nome);
                    FailureHandlingOptions opc = t.GetFailureHandlingOptions();
                    opc.SetFailuresPreprocessor(new EfeitoTentativas.EngolirAvisosDoEfeito());
                    opc.SetClearAfterRollback(true);
                    t.SetFailureHandlingOptions(opc);
                    return t.Start() == TransactionStatus.Started;
                }, () => t.Commit() == TransactionStatus.Committed,
                   () => { if (t != null && t.HasStarted() && !t.HasEnded()) t.RollBack(); },
                   acao, out caminho);
            }
            catch (Exception e) { caminho = "?"; return e.GetType().Name + ": " + e.Message; }
            finally { try { if (t != null) t.Dispose(); } catch { } }
        }

        /// <summary>
        /// Returns null on success or a message. abriu is cleared as soon as commit is attempted,
        /// so desfazer runs only when the transaction opened and acao threw before the commit step.
        /// </summary>
        public static string AplicarNaVista(bool jaModificavel,
            Func<bool> iniciar, Func<bool> confirmar, Action desfazer, Action acao, out string caminho)
        {
            if (jaModificavel)
            {
                caminho = CAMINHO_DE_QUEM_CHAMOU;
                try { acao(); return null; }
                catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
            }
            caminho = CAMINHO_TRANSACAO;
            bool abriu = false;
            try
            {
                abriu = iniciar != null && iniciar();
                if (!abriu) return "a transacao nao abriu";
                acao();
                if (confirmar == null || !confirmar()) { abriu = false; return "o commit nao confirmou"; }
                abriu = false;
                return null;
            }
            catch (Exception e) { return e.GetType().Name + ": " + e.Message; }
            finally { if (abriu) { try { if (desfazer != null) desfazer(); } catch { } } }
        }


        /// <summary>
        /// Hiding acts only while the active view is the one it started in; a view switch by the
        /// user makes Antes and Depois skip.
        /// </summary>
        private static bool VistaCerta()
        {
            try
            {
                View v = _uidoc != null ? _uidoc.ActiveView : null;
                return v != null && _vista != null && ElementIdCompat.ValorId(v.Id) == _vistaId;
            }
            catch { return false; }
        }

        /// <summary>
        /// Plain collector ids as a set, for the before-and-after difference in Antes and Depois.
        /// </summary>
        private static HashSet<long> TagsDaVista()
        {
            var ids = new HashSet<long>();
            foreach (Element e in new FilteredElementCollector(_doc, _vista.Id)
                         .OfClass(typeof(IndependentTag)))
                ids.Add(ElementIdCompat.ValorId(e.Id));
            return ids;
        }

        private static void LogPula(View v, string motivo)
        {
            string nome = "?";
            try { nome = v != null ? v.Name : "?"; } catch { }
            Log("  [EFEITO] vista '" + nome + "': esconder ate o fim DESLIGADO - " + motivo);
        }

        /// <summary>
        /// Logging errors are swallowed so a log failure can never break a step.
        /// </summary>
        private static void Log(string s) { try { BatchLog.Log(s); } catch { } }
    }
}
