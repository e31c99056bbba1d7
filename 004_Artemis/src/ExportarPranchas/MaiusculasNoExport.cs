/*
 * Temporarily rewrites text notes that carry the all-caps format so an export sees the rewritten
 * text, using plans computed by MaiusculasCore. PlanejarPranchas only reads: it scans the sheets
 * and their placed views, counts the replacements each note needs, and records group membership or
 * worksharing state. It then lets MaiusculasCore.DecidirNotas choose which notes become pending.
 * ExportarComMaiusculas passes MaiusculasCore.ExportarComCorrecao callbacks that start a
 * transaction group, apply the plan in one transaction, run the caller's export, roll the group
 * back and check that it was undone. _TextoRevit adapts FormattedText to the ITextoFormatado
 * interface the core works with. _PreprocessadorMaiusculas deletes warnings and keeps the first
 * error so a refused commit can be reported per sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ExportarPranchas
{
    public static class MaiusculasNoExport
    {
        public const string TRANSACAO = "RaltaTix - Todas maiusculas no export (temporario)";

        public static void ExportarComMaiusculas(Document doc, IList<ViewSheet> sheets, string formato,
            List<string> avisos, Action exportar)
        {
            if (exportar == null) return;

            // Planning happens before any transaction starts and changes nothing in the document.
            PlanoMaiusculas plano = PlanejarPranchas(doc, sheets, formato);
            // This list collects the attempt's warnings, and they are kept only when the outcome
            // is ComCorrecao. It already includes the plan's warnings, because
            // MaterializarEmTransacao copies them in first.
            List<string> avisosTentativa = new List<string>();

            // The lambdas capture this variable, and it is assigned only inside the start
            // callback. If the group was never created, DesfazerGrupo does nothing and
            // GrupoDesfeito reports true.
            TransactionGroup tg = null;
            Exception falhaTentativa;
            DesfechoDoExport desfecho = MaiusculasCore.ExportarComCorrecao(
                plano.HaPendentes,
                formato,
                () =>
                {
                    tg = new TransactionGroup(doc, "RaltaTix — " + formato + " export (temp)");
                    tg.Start();
                },
                () => MaterializarEmTransacao(doc, plano, formato, avisosTentativa),
                exportar,
                () => DesfazerGrupo(tg),
                () => GrupoDesfeito(tg),
                out falhaTentativa);

            // A null warning list skips only the reporting; by this point the export callback has
            // already been handed over.
            if (avisos == null) return;
            if (desfecho == DesfechoDoExport.ComCorrecao)
            {
                avisos.AddRange(avisosTentativa);
            }
            else
            {
                avisos.AddRange(plano.Avisos);
                // When the corrected attempt failed and the export was redone without correction,
                // each sheet with pending notes gets a notice carrying the exception message, or
                // "?" when there was none.
                if (desfecho == DesfechoDoExport.RefeitoSemCorrecao)
                {
                    foreach (ViewSheet sh in plano.PranchasComPendentes())
                    {
                        avisos.Add(MaiusculasCore.AvisoPrancha(_Numero(sh), formato,
                            "o export com a correção falhou e foi refeito sem ela (" +
                            (falhaTentativa != null ? falhaTentativa.Message : "?") + ")"));
                    }
                }
            }
        }

        /// <summary>
        /// Rolls the group back, trying up to twice. It stops as soon as the group is null or no
        /// longer Started, and exceptions are swallowed so a failed first rollback still gets a
        /// second attempt.
        /// </summary>
        public static void DesfazerGrupo(TransactionGroup tg)
        {
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    if (tg == null || tg.GetStatus() != TransactionStatus.Started) break;
                    tg.RollBack();
                }
                catch { }
            }
        }

        /// <summary>
        /// A null group counts as undone, since nothing was started. An Uninitialized status also
        /// counts, while a failure to read the status reports false.
        /// </summary>
        public static bool GrupoDesfeito(TransactionGroup tg)
        {
            try
            {
                if (tg == null) return true;
                TransactionStatus st = tg.GetStatus();
                return st == TransactionStatus.RolledBack || st == TransactionStatus.Uninitialized;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the plan: the warnings from DecidirNotas plus the notes it marked to be
        /// corrected, each paired with the sheet where it was first found. An empty or null input
        /// returns an empty plan.
        /// </summary>
        public static PlanoMaiusculas PlanejarPranchas(Document doc, IList<ViewSheet> sheets, string formato)
        {
            PlanoMaiusculas plano = new PlanoMaiusculas();
            if (doc == null || sheets == null || sheets.Count == 0) return plano;
            try
            {
                List<NotaCandidata> candidatas = new List<NotaCandidata>();
                List<KeyValuePair<TextNote, ViewSheet>> dasNotasParaCandidatas = new List<KeyValuePair<TextNote, ViewSheet>>();
                // Note ids are tracked across all sheets, so a note visible in several views or on
                // several sheets is planned once, under the first sheet that reaches it.
                HashSet<ElementId> vistos = new HashSet<ElementId>();
                foreach (ViewSheet sh in sheets)
                {
                    if (sh == null || !sh.IsValidObject) continue;
                    List<ElementId> vistasDaPrancha = new List<ElementId>();
                    try { vistasDaPrancha.AddRange(sh.GetAllPlacedViews()); } catch { }

                    vistasDaPrancha.Add(sh.Id);
                    foreach (ElementId vid in vistasDaPrancha.Distinct())
                    {
                        List<TextNote> notas;
                        try
                        {
                            notas = new FilteredElementCollector(doc, vid)
                                .OfClass(typeof(TextNote))
                                .WhereElementIsNotElementType()
                                .Cast<TextNote>()
                                .ToList();
                        }
                        catch { continue; }

                        foreach (TextNote tn in notas)
                        {
                            if (tn == null || !tn.IsValidObject) continue;

                            if (!vistos.Add(tn.Id)) continue;

                            try
                            {
                                int troquem = _TrocasNecessarias(tn);
                                // Notes with no all-caps formatting, or no planned replacements,
                                // are not candidates at all.
                                if (troquem <= 0) continue;

                                NotaCandidata c = new NotaCandidata
                                {
                                    Id = _Id(tn),
                                    Prancha = _Numero(sh),
                                    Trocas = troquem
                                };

                                // A note inside a group gets only the group reason; the
                                // worksharing state is read only for notes outside groups.
                                string motivoGrupo = MotivoDeGrupo(doc, tn);
                                if (motivoGrupo != null) c.MotivoGrupo = motivoGrupo;
                                else c.Central = LerSituacaoNoCentral(doc, tn);
                                candidatas.Add(c);
                                // Candidates and this list are always appended together, so index
                                // i in one matches index i in the other. The selection below
                                // relies on candidatas still being in that order.
                                dasNotasParaCandidatas.Add(new KeyValuePair<TextNote, ViewSheet>(tn, sh));
                            }
                            catch (Exception ex)
                            {
                                // A note that can't be read still becomes a candidate, carrying
                                // the error text, so DecidirNotas can account for it.
                                candidatas.Add(new NotaCandidata
                                {
                                    Id = _Id(tn),
                                    Prancha = _Numero(sh),
                                    ErroDeLeitura = ex.Message ?? ex.GetType().Name
                                });
                                dasNotasParaCandidatas.Add(new KeyValuePair<TextNote, ViewSheet>(tn, sh));
                            }
                        }
                    }
                }

                plano.Avisos.AddRange(MaiusculasCore.DecidirNotas(candidatas));
                for (int i = 0; i < candidatas.Count; i++)
                    if (candidatas[i].Corrigir) plano.Pendentes.Add(dasNotasParaCandidatas[i]);
            }
            catch (Exception ex)
            {
                // Any unexpected failure discards the partial plan, leaving no pending notes and
                // one warning per sheet with the exception message.
                plano.Pendentes.Clear();
                plano.Avisos.Clear();
                foreach (ViewSheet sh in sheets)
                {
                    plano.Avisos.Add(MaiusculasCore.AvisoPrancha(_Numero(sh), formato,
                        "não foi possível planejar a correção (" + ex.Message + ")"));
                }
            }
            return plano;
        }

        /// <summary>
        /// Applies every pending note in one transaction. It returns true when there is nothing to
        /// do or the commit succeeds, and false when Revit refuses the commit or an exception
        /// escapes. A failure on one note does not stop the others; it only becomes a warning.
        /// </summary>
        public static bool MaterializarEmTransacao(Document doc, PlanoMaiusculas plano,
            string formato, List<string> avisos)
        {
            // With a null list the warnings are written to a local list and lost.
            if (avisos == null) avisos = new List<string>();
            if (plano == null) return true;
            avisos.AddRange(plano.Avisos);
            if (doc == null || !plano.HaPendentes) return true;

            // Per-note warnings are held back and added only after a successful commit. A refused
            // commit reports per sheet instead.
            List<string> textoRejeitado = new List<string>();

            _PreprocessadorMaiusculas preproc = new _PreprocessadorMaiusculas();

            using (Transaction t = new Transaction(doc, TRANSACAO))
            {
                try
                {
                    t.Start();
                    try
                    {
                        // The preprocessor decides what to do with failures raised at commit, and
                        // SetClearAfterRollback clears them after a rollback. If setting these
                        // options throws, the commit goes ahead with default failure handling.
                        FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                        fho.SetFailuresPreprocessor(preproc);
                        fho.SetClearAfterRollback(true);
                        t.SetFailureHandlingOptions(fho);
                    }
                    catch { }

                    foreach (KeyValuePair<TextNote, ViewSheet> kv in plano.Pendentes)
                    {
                        try
                        {
                            ResultadoDaNota r = _MaterializarNota(kv.Key);
                            if (r.NotaPulada)
                            {
                                textoRejeitado.Add(MaiusculasCore.AvisoTexto(_Id(kv.Key), _Numero(kv.Value), r.Motivo));
                            }
                            else if (r.ParagrafosPulados.Count > 0)
                            {
                                // Paragraph indices are shown 1-based, so skipped paragraphs 0 and
                                // 2 appear as "1, 3".
                                textoRejeitado.Add(MaiusculasCore.AvisoTexto(_Id(kv.Key), _Numero(kv.Value),
                                    "parágrafo(s) " + string.Join(", ", r.ParagrafosPulados.Select(p => (p + 1).ToString()))
                                    + " não corrigido(s): " + r.Motivo));
                            }
                        }
                        catch (Exception ex)
                        {
                            textoRejeitado.Add(MaiusculasCore.AvisoTexto(_Id(kv.Key), _Numero(kv.Value),
                                "não foi possível gravar o texto temporário (" + ex.Message + ")"));
                        }
                    }

                    TransactionStatus st = t.Commit();
                    if (st != TransactionStatus.Committed)
                    {
                        // The preprocessor's first error text is used when it has one; otherwise
                        // the status name is used, such as "status RolledBack".
                        foreach (ViewSheet sh in plano.PranchasComPendentes())
                            avisos.Add(MaiusculasCore.AvisoPrancha(_Numero(sh), formato,
                                "o Revit recusou a troca temporária (" +
                                (preproc.PrimeiroErro ?? "status " + st.ToString()) + ")"));
                        return false;
                    }
                    avisos.AddRange(textoRejeitado);
                    return true;
                }
                catch (Exception ex)
                {
                    // An exception can leave the transaction started, so it is rolled back before
                    // the using block disposes it.
                    try { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); }
                    catch { }
                    foreach (ViewSheet sh in plano.PranchasComPendentes())
                        avisos.Add(MaiusculasCore.AvisoPrancha(_Numero(sh), formato, ex.Message));
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns a reason string when the element belongs to a group, and null when it does not
        /// or when the group id can't be read. Non-members have InvalidElementId as their group id.
        /// </summary>
        public static string MotivoDeGrupo(Document doc, Element el)
        {
            if (doc == null || el == null) return null;
            try
            {
                ElementId gid = el.GroupId;
                if (gid != null && gid != ElementId.InvalidElementId)
                {
                    string nomeGrupo = null;
                    try { nomeGrupo = doc.GetElement(gid)?.Name; } catch { }
                    return "está dentro do grupo \"" + (nomeGrupo ?? "?") + "\" " +
                           "(o Revit só deixa editar membro de grupo no modo de edição do grupo)";
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Posse starts as Desconhecida and stays that way if the checkout status can't be read.
        /// Each later read has its own try, so one failure keeps the fields already filled.
        /// </summary>
        public static SituacaoNoCentral LerSituacaoNoCentral(Document doc, Element el)
        {
            SituacaoNoCentral s = new SituacaoNoCentral { Posse = PosseNoCentral.Desconhecida };
            if (doc == null || el == null) return s;
            try { s.Compartilhado = doc.IsWorkshared; }
            catch { s.Compartilhado = true; }

            if (!s.Compartilhado) return s;

            try { s.UsuarioAtual = doc.Application.Username; } catch { }
            try
            {
                string owner;
                CheckoutStatus cs = WorksharingUtils.GetCheckoutStatus(doc, el.Id, out owner);
                s.DonoDaNota = owner;
                if (cs == CheckoutStatus.OwnedByCurrentUser) s.Posse = PosseNoCentral.UsuarioAtual;
                else if (cs == CheckoutStatus.OwnedByOtherUser) s.Posse = PosseNoCentral.OutroUsuario;
                else if (cs == CheckoutStatus.NotOwned) s.Posse = PosseNoCentral.Ninguem;
            }
            catch { }
            try
            {
                ModelUpdatesStatus up = WorksharingUtils.GetModelUpdatesStatus(doc, el.Id);
                // The note counts as out of date when the central copy holds a newer or deleted
                // version of it.
                s.Desatualizada = up == ModelUpdatesStatus.UpdatedInCentral ||
                                  up == ModelUpdatesStatus.DeletedInCentral;
            }
            catch { }
            try
            {
                Workset ws = doc.GetWorksetTable().GetWorkset(el.WorksetId);
                if (ws != null)
                {
                    s.SubprojetoNome = ws.Name;
                    s.SubprojetoDono = ws.Owner;
                    s.SubprojetoEditavel = ws.IsEditable;
                }
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Returns 0 for empty text, and also when no character has the all-caps format; otherwise
        /// it returns the number of replacements MaiusculasCore plans. The using block disposes the
        /// FormattedText afterward.
        /// </summary>
        private static int _TrocasNecessarias(TextNote nota)
        {
            using (FormattedText ft = nota.GetFormattedText())
            {
                string textoPlano = ft.GetPlainText();
                if (string.IsNullOrEmpty(textoPlano)) return 0;

                if (ft.GetAllCapsStatus(new TextRange(0, textoPlano.Length)) == FormatStatus.None) return 0;

                PlanoDaNota p = MaiusculasCore.Planejar(new _TextoRevit(ft));
                return p.Trocas.Count;
            }
        }

        /// <summary>
        /// Executar may open the note's text again through abrir. Every FormattedText opened is
        /// tracked and disposed in finally, even when Executar throws.
        /// </summary>
        private static ResultadoDaNota _MaterializarNota(TextNote nota)
        {
            List<FormattedText> abertos = new List<FormattedText>();
            try
            {
                Func<ITextoFormatado> abrir = () =>
                {
                    FormattedText ft = nota.GetFormattedText();
                    abertos.Add(ft);
                    return new _TextoRevit(ft);
                };
                ITextoFormatado primeiro = abrir();
                return MaiusculasCore.Executar(MaiusculasCore.Planejar(primeiro), primeiro, abrir,
                    pronto => nota.SetFormattedText(((_TextoRevit)pronto).Ft));
            }
            finally
            {
                foreach (FormattedText f in abertos)
                {
                    try { f.Dispose(); } catch { }
                }
            }
        }

        private static string _Id(Element e)
        {
            // Gives the numeric id as text, or "?" if anything throws.
            try { long v = ElementIdCompat.ValorId(e.Id); return v.ToString(); }
            catch { return "?"; }
        }

        private static string _Numero(ViewSheet s)
        {
            // A null sheet or a null sheet number gives "?".
            try { return s?.SheetNumber ?? "?"; }
            catch { return "?"; }
        }

        /// <summary>
        /// Wraps one FormattedText and maps character ranges to Revit TextRange calls. The caller
        /// owns the wrapped object and disposes it.
        /// </summary>
        private sealed class _TextoRevit : ITextoFormatado
        {
            public readonly FormattedText Ft;
            public _TextoRevit(FormattedText ft) { Ft = ft; }
            public string TextoPlano() => Ft.GetPlainText();
            public AtributosTrecho Atributos(int inicio, int tamanho)
            {
                TextRange r = new TextRange(inicio, tamanho);
                return new AtributosTrecho
                {
                    AllCaps = _Conv(Ft.GetAllCapsStatus(r)),
                    Negrito = _Conv(Ft.GetBoldStatus(r)),
                    Italico = _Conv(Ft.GetItalicStatus(r)),
                    Sublinhado = _Conv(Ft.GetUnderlineStatus(r)),
                    Sobrescrito = _Conv(Ft.GetSuperscriptStatus(r)),
                    Subscrito = _Conv(Ft.GetSubscriptStatus(r))
                };
            }
            public FormatoParagrafo Paragrafo(int inicio, int tamanho)
            {
                TextRange r = new TextRange(inicio, tamanho);
                // int.MinValue marks a property that couldn't be read, so callers can tell an
                // unread value from a real one.
                FormatoParagrafo f = new FormatoParagrafo { Lista = int.MinValue, Recuo = int.MinValue,
                    NumeroInicial = int.MinValue };
                try { f.Lista = (int)Ft.GetListType(r); } catch { }
                try { f.Recuo = Ft.GetIndentLevel(r); } catch { }
                try { f.NumeroInicial = Ft.GetListStartNumber(r); } catch { }
                return f;
            }
            public void TrocarTexto(int inicio, int tamanho, string novo)
            {
                Ft.SetPlainText(new TextRange(inicio, tamanho), novo);
            }
            public void AplicarAtributos(int inicio, int tamanho, TrocaTrecho t)
            {
                TextRange r = new TextRange(inicio, tamanho);
                // All-caps is always set on the range, whatever TrocaTrecho holds; the other five
                // flags are copied from it.
                Ft.SetAllCapsStatus(r, true);
                Ft.SetBoldStatus(r, t.Negrito);
                Ft.SetItalicStatus(r, t.Italico);
                Ft.SetUnderlineStatus(r, t.Sublinhado);
                Ft.SetSuperscriptStatus(r, t.Sobrescrito);
                Ft.SetSubscriptStatus(r, t.Subscrito);
            }
            /// <summary>
            /// Changes only the properties whose target is meaningful and differs from the current
            /// value. A list type of None or an unread one is skipped, as is a negative indent or a
            /// start number of zero or less. The current state is read again after each set, so
            /// later comparisons use fresh values instead of ones taken before the change.
            /// </summary>
            public void AplicarParagrafo(int inicio, int tamanho, FormatoParagrafo alvo)
            {
                TextRange r = new TextRange(inicio, tamanho);
                FormatoParagrafo atual = Paragrafo(inicio, tamanho);
                if (alvo.Lista != int.MinValue && alvo.Lista != (int)ListType.None &&
                    atual.Lista != alvo.Lista)
                {
                    Ft.SetListType(r, (ListType)alvo.Lista);
                    atual = Paragrafo(inicio, tamanho);
                }
                if (alvo.Recuo >= 0 && atual.Recuo != alvo.Recuo)
                {
                    Ft.SetIndentLevel(r, alvo.Recuo);
                    atual = Paragrafo(inicio, tamanho);
                }
                if (alvo.NumeroInicial > 0 && atual.NumeroInicial != alvo.NumeroInicial)
                {
                    Ft.SetListStartNumber(r, alvo.NumeroInicial);
                }
            }
            private static StatusTrecho _Conv(FormatStatus s)
            {
                switch (s)
                {
                    case FormatStatus.All: return StatusTrecho.Todos;
                    case FormatStatus.Mixed: return StatusTrecho.Misto;
                    default: return StatusTrecho.Nenhum;
                }
            }
        }

        /// <summary>
        /// Runs at commit. It deletes each warning so none stops the transaction, and it turns any
        /// error or corruption into ProceedWithRollBack, which makes the commit fail. PrimeiroErro
        /// keeps the first error description it sees, or "?" if that description can't be read.
        /// </summary>
        private sealed class _PreprocessadorMaiusculas : IFailuresPreprocessor
        {
            public string PrimeiroErro;
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                bool temErro = false;
                try
                {
                    foreach (FailureMessageAccessor f in fa.GetFailureMessages())
                    {
                        FailureSeverity sev = FailureSeverity.None;
                        try { sev = f.GetSeverity(); } catch { }
                        if (sev == FailureSeverity.Warning)
                        {
                            try { fa.DeleteWarning(f); } catch { }
                        }
                        else if (sev == FailureSeverity.Error || sev == FailureSeverity.DocumentCorruption)
                        {
                            temErro = true;
                            if (PrimeiroErro == null)
                            {
                                try { PrimeiroErro = f.GetDescriptionText(); }
                                catch { PrimeiroErro = "?"; }
                            }
                        }
                    }
                }
                catch { }
                return temErro
                    ? FailureProcessingResult.ProceedWithRollBack
                    : FailureProcessingResult.Continue;
            }
        }
    }
}
