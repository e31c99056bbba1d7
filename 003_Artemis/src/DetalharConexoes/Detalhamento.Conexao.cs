/*
 * Picks a tag symbol for each connection from configured tag conditions, and uses those symbols to
 * size the shared tag envelope and to place tags. It also builds the items that lengthen arrow
 * tips without a dot and records or replays placement "attempt effects" from the phase-1 result.
 * When the global negotiation is switched on, it exports one node per placed connection. The
 * lookups _symPorCondicaoConexao and _familiasDasCondicoesConexao are filled by
 * ResolverSimbolosDasCondicoesConexao, so that method must run before activation, per-element
 * selection and envelope sizing. The per-view counters are cleared only by
 * LogCondicoesTagConexaoDaVista. GuardarEfeitoTentativasConexao must run before
 * MostrarEfeitoTentativasConexao can show anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd;
using DetalharPecasHidrossanitarias;
using RevitView = Autodesk.Revit.DB.View;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        // ---------------------------------------------------------------
        //  Tag de familia com condicao (conexao_condicao)
        // ---------------------------------------------------------------

        /// <summary>
        /// Para cada condicao de tag (familia + tipo da tag), resolve UMA vez o
        /// FamilySymbol correspondente. Se o tipo escolhido existir no projeto usa
        /// ele, senao a primeira variante da familia; familia fora do projeto fica
        /// registrada sem simbolo (a conexao segue a familia padrao)
        /// </summary>
        private void ResolverSimbolosDasCondicoesConexao(Dictionary<string, List<FamilySymbol>> porFamilia)
        {
            // Both lookups are rebuilt on every call, so nothing from an earlier run survives, and
            // both compare names case-insensitively.
            _symPorCondicaoConexao = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);
            _familiasDasCondicoesConexao = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Cleared here so the flag never outlives the families it was computed from;
            // MarcarCondicoesConexaoSemX sets it again from the set built below.
            _condicaoConexaoSemX = false;
            // With no conditions the lookups stay empty but non-null, so later lookups simply
            // miss.
            if (_condicoesTagConexao == null || _condicoesTagConexao.Count == 0)
                return;

            // resolvidos counts conditions that got a symbol, and semSimbolo gathers readable
            // reasons for the log line.
            int resolvidos = 0;
            var semSimbolo = new List<string>();
            foreach (var cond in _condicoesTagConexao)
            {
                // Null names become empty strings, so neither the key nor the dictionary lookup
                // ever receives null.
                string fam = (cond.TagFamiliaNome ?? "").Trim();
                string tipo = (cond.TagTipoNome ?? "").Trim();
                // Conditions that produce the same key are resolved only once, and the first one
                // met in the list decides the symbol.
                string chave = ChaveSimboloCondicao(fam, tipo);
                if (_symPorCondicaoConexao.ContainsKey(chave))
                    continue; // duas condicoes com a mesma familia, um simbolo soh
                // porFamilia maps a family name to its symbols. A missing, null or empty list is
                // treated as the family not being in the project.
                if (porFamilia == null || !porFamilia.TryGetValue(fam, out var porTipo) || porTipo == null || porTipo.Count == 0)
                {
                    // Storing null keeps the key present, so repeated keys still skip through
                    // ContainsKey. The family is not added to the condition-family set.
                    _symPorCondicaoConexao[chave] = null; // marcador condicao sem simbolo disponivel
                    semSimbolo.Add("'" + cond.Nome + "' -> familia '" + fam + "' fora do projeto");
                    continue;
                }
                // Se o projeto tem o tipo escolhido usa ele, senao a primeira variante vale
                FamilySymbol sim = null;
                // An empty type name skips matching and falls through to the first variant.
                if (tipo.Length > 0)
                {
                    sim = porTipo.FirstOrDefault(s => string.Equals(s.Name, tipo, StringComparison.OrdinalIgnoreCase));
                }
                if (sim == null)
                {
                    // Example: the condition asks for type "B" and the family list holds "A" then
                    // "C". No name matches, so "A", at index 0, is chosen.
                    sim = porTipo[0];
                }
                _symPorCondicaoConexao[chave] = sim;
                // Only families that received a symbol join this set, so
                // EhFamiliaDeCondicaoConexao and MarcarCondicoesConexaoSemX never see families
                // missing from the project.
                _familiasDasCondicoesConexao.Add(fam);
                resolvidos++;
            }
            // A logging failure is swallowed; the lookups are already complete at this point.
            try
            {
                // The condition count can exceed the resolved count, because conditions with a
                // repeated key are skipped without being counted.
                BatchLog.Log(string.Format(
                    "  [COND-TAG] {0} condicao(oes) de tag (conexao_condicao): {1} simbolo(s) resolvido(s), {2} familia(s) de condicao{3}",
                    _condicoesTagConexao.Count, resolvidos, _familiasDasCondicoesConexao.Count,
                    semSimbolo.Count > 0 ? " | SEM familia (a conexao cai na padrao): " + string.Join("; ", semSimbolo) : ""));
            }
            catch { }
        }

        /// <summary>as familias das condicoes de tag da rodada</summary>
        private IEnumerable<string> FamiliasDasCondicoesConexao()
            => _familiasDasCondicoesConexao ?? Enumerable.Empty<string>();

        /// <summary>
        /// A familia e de uma condicao de tag?
        /// </summary>
        private bool EhFamiliaDeCondicaoConexao(string nomeFamilia)
            => _familiasDasCondicoesConexao != null &&
               !string.IsNullOrEmpty(nomeFamilia) &&
               _familiasDasCondicoesConexao.Contains(nomeFamilia);

        /// <summary>
        /// Registra se alguma familia de condicao NAO tem o parametro da peca (X)
        /// e avisa no log quais sao
        /// </summary>
        private void MarcarCondicoesConexaoSemX(HashSet<string> famComX)
        {
            // famComX is read as the families known to carry the piece parameter X. The flag is
            // reset before the early return.
            _condicaoConexaoSemX = false;
            if (_familiasDasCondicoesConexao == null || _familiasDasCondicoesConexao.Count == 0)
                return;

            // A null famComX lists every condition family. Example: condition families {A, B} with
            // famComX {A} gives semX [B], and the flag becomes true.
            var semX = _familiasDasCondicoesConexao.Where(f => famComX == null || !famComX.Contains(f)).ToList();
            _condicaoConexaoSemX = semX.Count > 0;
            if (semX.Count > 0)
            {
                try
                {
                    BatchLog.Log("  [COND-TAG] familia(s) de condicao SEM o parametro da peca (X): " + string.Join(", ", semX) +
                                 " - o espelho do numero roda para elas mostrarem o numero; a ponta de seta delas nao e alterada (05.4.30 so trata a escolhida)");
                }
                catch { }
            }
        }

        /// <summary>
        /// Ativa os FamilySymbols resolvidos para as condicoes de conexao
        /// </summary>
        private void AtivarSimbolosDasCondicoesConexao()
        {
            // Null only before ResolverSimbolosDasCondicoesConexao has run.
            if (_symPorCondicaoConexao == null)
                return;
            // The values include null markers for missing families, and the same symbol can sit
            // under several keys. Once a symbol is active, IsActive stops it from being activated
            // again. Activate changes the document, so a Revit transaction must be open.
            foreach (var sym in _symPorCondicaoConexao.Values)
            {
                try
                {
                    // Each symbol is tried on its own, so a failure on one does not stop the rest.
                    if (sym != null && sym.IsValidObject && !sym.IsActive)
                        sym.Activate();
                }
                catch { }
            }
        }

        /// <summary>
        /// O simbolo escolhido pela condicao de tag da conexao do entry.
        /// null = sem condicao que case ou familia faltando (o caminho comum usa o
        /// simbolo padrao). Os contadores _condTagCasou/_condTagNenhuma/_condTagSemSimbolo
        /// sao a telemetria da vista (LogCondicoesTagConexaoDaVista os zera)
        /// </summary>
        private FamilySymbol SimboloPorCondicaoConexao(ElementEntry entry)
        {
            // Returns before touching the counters, so views without conditions log nothing.
            if (_condicoesTagConexao == null || _condicoesTagConexao.Count == 0)
                return null;
            if (entry == null || entry.El == null)
                return null;

            // The evaluator gets the connected system through this lambda. The lambda ignores its
            // element argument and always returns this entry's value, with null turned into an
            // empty string.
            string sistemaConectado = entry.SistemaConectado ?? "";
            Artemis.FrontEnd.Familias.TagPeca.CondicaoPeca cond = null;
            try
            {
                // An exception from the evaluator counts as no match, so it falls into the "none"
                // counter rather than aborting the tag.
                cond = AvaliadorCondicoesPeca.PrimeiraQueCasa(
                    entry.El, _condicoesTagConexao, el => sistemaConectado);
            }
            catch { cond = null; }

            // Each call bumps exactly one counter: no matching condition, a match without a usable
            // symbol, or a match with a symbol.
            if (cond == null) { _condTagNenhuma++; return null; }
            FamilySymbol sym = null;
            // The key is built the same way as during resolution; a missing key leaves sym null.
            if (_symPorCondicaoConexao != null)
                _symPorCondicaoConexao.TryGetValue(ChaveSimboloCondicao(cond.TagFamiliaNome, cond.TagTipoNome), out sym);
            // This covers both a family that was outside the project (stored null) and a symbol
            // that is no longer valid in the document.
            if (sym == null || !sym.IsValidObject)
            { _condTagSemSimbolo++; return null; }
            _condTagCasou++;
            return sym;
        }

        /// <summary>
        /// Resumo da vista: quantas conexoes casaram condicao de tag, quantas
        /// nenhuma, quantas casaram mas a familia nao esta no projeto. Zera os
        /// contadores para a proxima vista
        /// </summary>
        private void LogCondicoesTagConexaoDaVista()
        {
            // With no conditions the counters were never touched, so there is nothing to log or
            // reset.
            if (_condicoesTagConexao == null || _condicoesTagConexao.Count == 0)
                return;
            try
            {
                BatchLog.Log(string.Format(
                    "  [COND-TAG] vista: {0} tag(s) pela condicao, {1} sem condicao que casasse (caminho de sempre), {2} condicao casou mas a familia nao esta no projeto (padrao)",
                    _condTagCasou, _condTagNenhuma, _condTagSemSimbolo));
            }
            catch { }
            // Cleared after logging so the next view counts only its own tags. Call this once per
            // view, after that view's SimboloPorCondicaoConexao calls.
            _condTagCasou = 0;
            _condTagNenhuma = 0;
            _condTagSemSimbolo = 0;
        }

        // ---------------------------------------------------------------
        //  Envelope das tags de condicao de conexao (conexao_condicao) no motor
        // ---------------------------------------------------------------

        /// <summary>
        /// O envelope das condicoes de tag: o MAIOR entre o envelope do padrao e
        /// o das familias escolhidas pelas condicoes, dimensao por dimensao. Sem
        /// condicoes: o padrao. Uma familia de condicao sem medida ou degenerada
        /// e avisada e ignorada
        /// </summary>
        private (double larg, double alt) MaiorTamanhoComCondicoesConexao(Family padrao, double larg, double alt)
        {
            // If no condition resolved anything, the default envelope is returned unchanged.
            if (_symPorCondicaoConexao == null || _symPorCondicaoConexao.Count == 0)
                return (larg, alt);

            string nomePadrao = null;
            // A null or failing default family leaves nomePadrao null, and then no condition
            // family is skipped as the default.
            try { nomePadrao = padrao?.Name; } catch { }

            double L = larg, A = alt;
            var partes = new List<string>();
            // vistas deduplicates by family name, because several types of one family share one
            // family box and would otherwise be measured repeatedly.
            var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Uma vez por familia (simbolos distintos do mesmo rotulo)
            foreach (FamilySymbol sym in _symPorCondicaoConexao.Values)
            {
                Family fam = null;
                // Null markers and invalid symbols yield no family and are skipped.
                try { fam = sym != null && sym.IsValidObject ? sym.Family : null; } catch { }
                if (fam == null)
                    continue;
                string rot = null;
                try { rot = fam.Name; } catch { }
                if (string.IsNullOrEmpty(rot) || !vistas.Add(rot))
                    continue;
                // The default family is already measured in larg/alt by the caller.
                if (string.Equals(rot, nomePadrao, StringComparison.OrdinalIgnoreCase))
                    continue; // ja veio no envelope do padrao

                // The box is read as (min u, min v, max u, max v): width is Item3 - Item1 and
                // height is Item4 - Item2. Example: (0, 0, 12, 5) gives 12 x 5.
                var cond = GetBbFamilia(fam);
                if (cond == null)
                {
                    partes.Add("'" + rot + "' sem medida");
                    continue;
                }
                double cL = cond.Value.Item3 - cond.Value.Item1;
                double cA = cond.Value.Item4 - cond.Value.Item2;
                // A side at or below RETA_TOL_MM marks the family as degenerate; it is logged and
                // does not affect the envelope.
                if (cL <= RETA_TOL_MM || cA <= RETA_TOL_MM)
                {
                    partes.Add("'" + rot + "' degenerada");
                    continue;
                }
                partes.Add(string.Format("'{0}' {1:F1} x {2:F1}", rot, cL, cA));
                // Each dimension takes its maximum independently. Example: default 10 x 4 and a
                // condition family 8 x 6 give 10 x 6, a box that neither family has alone.
                L = Math.Max(L, cL);
                A = Math.Max(A, cA);
            }

            // A log line is written only when some family other than the default was examined.
            if (partes.Count > 0)
            {
                try
                {
                    BatchLog.Log(string.Format(
                        "  [TAG] condicoes de tag: {0} | padrao {1:F1} x {2:F1} -> o motor usa {3:F1} x {4:F1} mm (o MAIOR, para todas)",
                        string.Join("; ", partes), larg, alt, L, A));
                }
                catch { }
            }
            return (L, A);
        }

        // ---------------------------------------------------------------
        //  Ponta da flecha SEM bolinha (D210) nas tags de conexao
        // ---------------------------------------------------------------

        /// <summary>
        /// Monta um item D210 por tag medida: a silhueta do alvo (mascara de
        /// pixels ocupados ou, na falta dela, a envoltoria) com a caixa de corpo,
        /// e a caixa de texto da tag; depois prolonga as pontas pelo
        /// ProlongadorPontaD210
        /// </summary>
        private void ProlongarPontasSemBolinhaConexao(List<(IndependentTag tag, Reference refTag, ElementEntry entry, CaixaTexto caixa)> medir)
        {
            // Telemetry and cache are cleared per call, so the suffix and summary built later
            // describe only this batch.
            _d210Tel.Reset();
            _d210Cache.Limpar();
            // A non-positive scale falls back to 1, so the divisions below never divide by zero or
            // flip sign.
            double escalaVista = _escala > 0 ? _escala : 1;
            var itensD210 = new List<ItemPontaD210>(medir.Count);
            foreach (var m in medir)
            {
                long idAlvo = 0L;
                // If the id cannot be read, it stays 0 and the item is still built.
                try { idAlvo = Autodesk.Revit.DB.ElementIdCompat.ValorId(m.entry.El.Id); } catch { }
                var item = new ItemPontaD210 { Tag = m.tag, Ref = m.refTag, IdAlvo = idAlvo };

                // Silhueta do alvo: mascara de pixels ocupados; sem ela, a
                // envoltoria. Uma falha nao recusa a tag
                SilhuetaAlvo sil = null;
                try { sil = SilhuetaDoAlvo(m.entry); } catch { }
                // The mask is preferred only when it has at least one filled cell; otherwise the
                // envelope bins are tried.
                if (sil != null && sil.Ok && sil.Mascara != null && sil.Mascara.Cheias > 0)
                {
                    var mascara = sil.Mascara;
                    item.Dentro = mascara.Contem;
                    // The cell size goes through Ft2Mm and is divided by the view scale, so the
                    // same cell yields a finer value at a larger scale.
                    item.ResolucaoMm = Ft2Mm(mascara.Cel) / escalaVista;
                    item.Regua = "mascara";
                    item.TemCaixaCorpo = true;
                    item.CorpoU0 = mascara.U0; item.CorpoV0 = mascara.V0;
                    // The body box spans NU cells along u and NV cells along v from the origin.
                    // Example: U0 = 2, NU = 10, Cel = 0.5 gives U1 = 7.
                    item.CorpoU1 = mascara.U0 + mascara.NU * mascara.Cel; item.CorpoV1 = mascara.V0 + mascara.NV * mascara.Cel;
                }
                else if (sil != null && sil.Ok && sil.FxUMin != null && sil.FxVMin != null && sil.BinTam > 0)
                {
                    var sAlvo = sil;
                    // sAlvo is a per-iteration local, so each lambda tests against its own
                    // target's silhouette.
                    item.Dentro = (u, v) => PontaDentroDaEnvoltoria(sAlvo, u, v);
                    item.Regua = "envoltoria";
                    item.ResolucaoMm = Ft2Mm(sAlvo.BinTam) / escalaVista;
                    item.TemCaixaCorpo = true;
                    item.CorpoU0 = sAlvo.UMin; item.CorpoV0 = sAlvo.VMin;
                    // The u extent is the FxVMin bin count times BinTam, and the v extent is the
                    // FxUMin bin count times BinTam.
                    item.CorpoU1 = sAlvo.UMin + sAlvo.FxVMin.Length * sAlvo.BinTam;
                    item.CorpoV1 = sAlvo.VMin + sAlvo.FxUMin.Length * sAlvo.BinTam;
                }

                // Caixa de texto
                if (m.caixa.Ok)
                {
                    item.TemCaixaTexto = true; item.TxOffU = m.caixa.OffU; item.TxOffV = m.caixa.OffV;
                    item.TxMeiaU = m.caixa.MeiaU; item.TxMeiaV = m.caixa.MeiaV;
                }

                // The item is added even when no silhouette or text box was available; those
                // fields then keep their defaults.
                itensD210.Add(item);
            }
            // Receives the view's right and up axes, one millimetre in model units from MmP, and
            // the cache and telemetry that SufixoD210Conexao and ResumoD210Conexao read
            // afterwards.
            ProlongadorPontaD210.Prolongar(_doc, itensD210, _d210Cache, _right, _up, MmP(1.0), _d210Tel);
        }

        /// <summary>sufixo de log da passagem D210 da coleta de conexoes</summary>
        private string SufixoD210Conexao(List<(long tagId, double lenDelta)> censo, string regua, bool ehAReguaDoD210)
        {
            // Converts the (tagId, lenDelta) census into the pair list that SufixoPorClasse takes;
            // an empty census gives an empty list.
            var lista = new List<KeyValuePair<long, double>>(censo.Count);
            foreach (var c in censo) lista.Add(new KeyValuePair<long, double>(c.tagId, c.lenDelta));
            return PontaSemBolinhaD210.SufixoPorClasse(lista, _d210Tel.AlvosComBolinha, _d210Tel.AlvosSemBolinha, null, regua, ehAReguaDoD210);
        }

        /// <summary>resumo D210 da coleta de conexoes</summary>
        private string ResumoD210Conexao()
            => _d210Tel.Resumo("CONEXAO", _d210Cache);

        // --- Efeito de tentativas ----------------------------------------

        private void GuardarEfeitoTentativasConexao(ResultadoFase1 resultado)
        {
            // Cleared first, so a disabled effect, a missing result or a failure leaves no data
            // from an earlier view.
            _efeitoConexao = null;
            try
            {
                if (!EfeitoTentativas.Ligado || resultado == null || resultado.posicionadas == null)
                    return;

                int maxRanks = EfeitoTentativas.PassoRank;
                int quadros = EfeitoTentativas.QuadrosNoTeto;
                var mapa = new Dictionary<ElementEntry, EfeitoConexaoGuardado>();
                foreach (var cp in resultado.posicionadas)
                {
                    // Only the first placed record of each entry is kept.
                    if (cp == null || cp.entry == null || mapa.ContainsKey(cp.entry))
                        continue;
                    // Leque completo da conexao; idx final = a cabeca escolhida
                    var uni = Universo(cp);
                    // Tamanho is the size of the full candidate fan. IdxFinal keeps its default
                    // when no candidate matches the chosen head.
                    var g = new EfeitoConexaoGuardado { Tamanho = uni != null ? uni.Count : 0 };
                    if (uni != null)
                    {
                        // A cabeca ESCOLHIDA e a de u/v exatos do registro
                        // (cp.uTag/cp.vTag)
                        for (int i = 0; i < uni.Count; i++)
                        {
                            var p = uni[i];
                            // The match uses exact equality of both coordinates against the
                            // recorded head, and the first match wins.
                            if (p != null && p.u == cp.uTag && p.v == cp.vTag) { g.IdxFinal = i; break; }
                        }
                        // Only positions for the ranks returned by the plan are stored as [u, v]
                        // pairs keyed by rank. ColocacaoEfeitoConexao looks them up by k.
                        foreach (int r in PlanoTentativas.RanksUsados(g.Tamanho, g.IdxFinal, maxRanks, quadros))
                        {
                            var p = uni[r];
                            if (p != null) g.Pos[r] = new double[] { p.u, p.v };
                        }
                    }
                    mapa[cp.entry] = g;
                }
                // The map is published only after the whole loop; any exception leaves
                // _efeitoConexao null.
                _efeitoConexao = mapa;
            }
            catch { _efeitoConexao = null; }
        }

        private void MostrarEfeitoTentativasConexao(UIDocument uidoc, List<ElementEntry> entries)
        {
            try
            {
                // Fecha o concorrente e o pulso; se algum deles ja mostrou, nada mais
                bool concClaramente = EfeitoTentativas.FecharConcorrente(_efeitoConcConexao, _vista);
                // Both are closed before the early return, and the fields are cleared, so neither
                // stays open into the next view.
                int exibiu = EfeitoTentativas.FecharPulso(_pulsoConexao, _vista);
                _pulsoConexao = null;
                _efeitoConcConexao = null;
                _efeitoSymConexao = null;
                // If the concurrent effect or the pulse already showed something, the replay is
                // not shown as well.
                if (concClaramente || exibiu > 0) return;

                string motivoSkip;
                if (!EfeitoTentativas.PodeMostrar(uidoc, _vista, out motivoSkip))
                { EfeitoTentativas.LogPulado("conexao", _vista, motivoSkip); return; }
                // Empty when GuardarEfeitoTentativasConexao was off, had no placed connections, or
                // failed.
                if (_efeitoConexao == null || _efeitoConexao.Count == 0)
                {
                    EfeitoTentativas.LogPulado("conexao", _vista,
                        "sem ranking: o motor novo nao guardou o leque nesta vista (conexao_motor_novo=false ou nenhuma conexao posicionada pelo motor)");
                    return;
                }
                EfeitoTentativas.Mostrar(uidoc, _vista, "conexao", MontarItensEfeitoConexao(entries));
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote)
            {
                // Batch cancellation is rethrown so it still stops the run; every other exception
                // is only logged.
                throw;
            }
            catch (Exception ex)
            {
                // O efeito NUNCA derruba o detalhamento
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [EFEITO] conexao: FALHOU ao montar o efeito (" + ex.GetType().Name + ": " + ex.Message + ") - nada lancado; o detalhamento segue"); } catch { }
            }
        }

        // --- Efeito pulsante --------------------------------------------
        private void AbrirPulsoConexao(ResultadoFase1 resultado)
        {
            // The pulse reads the result lazily through FontePulsoConexao, so the result is stored
            // before the pulse opens.
            _pulsoConexao = null;
            _pulsoResultadoConexao = resultado;
            // An existing symbol cache is kept, so symbols resolved by the concurrent path are
            // reused here.
            if (_efeitoSymConexao == null) _efeitoSymConexao = new Dictionary<ElementEntry, FamilySymbol>();
            try
            {
                if (_doc == null || _vista == null) return;
                Func<System.Collections.Generic.IList<ItemTentativa>> fonte = FontePulsoConexao;
                // A delegate is passed instead of a list, so items are built only when the pulse
                // asks for them.
                _pulsoConexao = EfeitoTentativas.AbrirPulso(new UIDocument(_doc), _vista, "conexao", fonte);
            }
            catch { _pulsoConexao = null; }
        }

        private System.Collections.Generic.IList<ItemTentativa> FontePulsoConexao()
        {
            var itens = new List<ItemTentativa>();
            var resultado = _pulsoResultadoConexao;
            // No result or no placed list gives an empty item list rather than null.
            if (resultado == null || resultado.posicionadas == null)
                return itens;
            foreach (var cp in resultado.posicionadas)
            {
                if (cp == null || cp.entry == null)
                    continue;
                var uni = Universo(cp);
                if (uni == null || uni.Count == 0)
                    continue;
                // Per-iteration copies, so each Colocar closure keeps its own connection and fan.
                var cp2 = cp;
                var uni2 = uni;
                // IdxFinal -1 marks no chosen head. Colocar turns a candidate index k into a
                // placement.
                itens.Add(new ItemTentativa
                {
                    Tamanho = uni.Count,
                    IdxFinal = -1,
                    Tipo = "conexao",
                    Colocar = k => ColocacaoConcorrenteConexao(cp2, uni2, k)
                });
            }
            return itens;
        }

        // --- Efeito concorrente -----------------------------------------
        private void AbrirEfeitoConcorrenteConexao()
        {
            // Both are cleared first. The symbol cache is created only when a concurrent effect
            // actually opens, so a failure or a null effect leaves both null.
            _efeitoConcConexao = null;
            _efeitoSymConexao = null;
            try
            {
                if (_doc == null || _vista == null) return;
                EfeitoConcorrente abrir = EfeitoTentativas.AbrirConcorrente(new UIDocument(_doc), _vista, "conexao");
                if (abrir == null) return;
                _efeitoSymConexao = new Dictionary<ElementEntry, FamilySymbol>();
                _efeitoConcConexao = abrir;
            }
            catch { _efeitoConcConexao = null; }
        }

        /// <summary>
        /// Os itens do efeito concorrente para as conexoes indicadas em alvo
        /// (indices em cols): o leque completo de cada uma
        /// </summary>
        private List<ItemTentativa> ItensConcorrentesConexao(List<ConexaoPosicionada> cols, List<KeyValuePair<int, List<int>>> alvo)
        {
            var itens = new List<ItemTentativa>();
            if (cols == null || alvo == null)
                return itens;
            foreach (var kv in alvo)
            {
                foreach (int alvoIdx in kv.Value)
                {
                    // Indices outside cols are skipped. A repeated index in alvo yields a repeated
                    // item.
                    if (alvoIdx < 0 || alvoIdx >= cols.Count) continue;
                    var cp = cols[alvoIdx];
                    if (cp == null || cp.entry == null) continue;
                    // The fan may be null here, which gives Tamanho 0; ColocacaoConcorrenteConexao
                    // then uses the recorded head.
                    var uni = Universo(cp);
                    var cp2 = cp;
                    var uni2 = uni;
                    itens.Add(new ItemTentativa
                    {
                        Tamanho = uni != null ? uni.Count : 0,
                        IdxFinal = -1,
                        Tipo = "conexao",
                        Colocar = k => ColocacaoConcorrenteConexao(cp2, uni2, k)
                    });
                }
            }
            return itens;
        }

        private ColocacaoTentativa ColocacaoConcorrenteConexao(ConexaoPosicionada cp, List<PossibilidadeTag> uni, int k)
        {
            var en = cp.entry;
            if (en == null || en.El == null || en.Center == null)
                return null;
            double u, v;
            // Example: with 5 candidates, k = 3 uses candidate 3, while k = 7 or k = -1 falls back
            // to cp.uTag/cp.vTag.
            if (uni != null && k >= 0 && k < uni.Count && uni[k] != null)
            { u = uni[k].u; v = uni[k].v; }
            else
            { u = cp.uTag; v = cp.vTag; }
            if (_efeitoSymConexao == null)
                _efeitoSymConexao = new Dictionary<ElementEntry, FamilySymbol>();
            FamilySymbol sym;
            if (!_efeitoSymConexao.TryGetValue(en, out sym))
            {
                sym = SimboloDoEfeitoConexao(en);
                // A null symbol is cached too, so an entry without a symbol is not resolved again
                // on every frame.
                _efeitoSymConexao[en] = sym; // null tambem e resolvido so uma vez
            }
            // Without a symbol no placement is produced for this k.
            if (sym == null)
                return null;
            return new ColocacaoTentativa
            {
                Hospedeiro = en.El,
                Simbolo = sym.Id,
                Cabeca = PtDeUv(u, v, en.Center),
                ComLeader = true,
                Orientacao = TagOrientation.Horizontal,
                LeaderNoCreate = false
            };
        }

        /// <summary>
        /// The list has one item per entry, in entry order, including entries with no stored
        /// effect.
        /// </summary>
        private List<ItemTentativa> MontarItensEfeitoConexao(List<ElementEntry> entries)
        {
            var itens = new List<ItemTentativa>(entries != null ? entries.Count : 0);
            if (entries == null) return itens;
            foreach (var en in entries)
            {
                EfeitoConexaoGuardado g = null;
                if (en != null && _efeitoConexao != null)
                    _efeitoConexao.TryGetValue(en, out g);
                var alvo = en;
                var get = g;
                // The symbol is resolved lazily, on the first Colocar call for this entry, and
                // then reused for every later k.
                FamilySymbol sym = null;
                bool symFeito = false;
                Func<FamilySymbol> simbolo = () =>
                {
                    if (!symFeito)
                    {
                        symFeito = true;
                        sym = SimboloDoEfeitoConexao(alvo);
                    }
                    return sym;
                };
                itens.Add(new ItemTentativa
                {
                    Tamanho = get != null ? get.Tamanho : 0,
                    IdxFinal = get != null ? get.IdxFinal : -1,
                    Colocar = k => ColocacaoEfeitoConexao(alvo, get, k, simbolo)
                });
            }
            return itens;
        }

        /// <summary>simbolo da conexao para o efeito; os contadores de condicao
        /// sao restaurados ao sair (o efeito nao suja a telemetria da vista)</summary>
        private FamilySymbol SimboloDoEfeitoConexao(ElementEntry en)
        {
            if (en == null) return null;
            // Counters are saved and restored in finally, even on an exception, so placements made
            // for the effect never show up in the per-view telemetry.
            int cCasou = _condTagCasou, cSem = _condTagSemSimbolo, cNen = _condTagNenhuma;
            try
            {
                // When no specific symbol is returned, the default tag symbol is used; an
                // exception gives null.
                return GetSymParaElemento(en) ?? _tagSymbolPadrao;
            }
            catch { return null; }
            finally { _condTagCasou = cCasou; _condTagSemSimbolo = cSem; _condTagNenhuma = cNen; }
        }

        private ColocacaoTentativa ColocacaoEfeitoConexao(ElementEntry en, EfeitoConexaoGuardado g, int k, Func<FamilySymbol> simbolo)
        {
            if (en == null || en.El == null || en.Center == null) return null;
            double u, v;
            double[] m;
            // Example: with stored ranks {0, 4}, k = 4 uses Pos[4], while k = 2 or k = -1 uses the
            // entry's current UTag/VTag.
            if (k != -1 && g != null && g.Pos.TryGetValue(k, out m))
            { u = m[0]; v = m[1]; }
            else
            { u = en.UTag; v = en.VTag; }
            FamilySymbol sym = simbolo();
            if (sym == null)
                return null;
            return new ColocacaoTentativa
            {
                Hospedeiro = en.El,
                Simbolo = sym.Id,
                Cabeca = PtDeUv(u, v, en.Center),
                ComLeader = true,
                Orientacao = TagOrientation.Horizontal,
                LeaderNoCreate = false
            };
        }

        // ---------------------------------------------------------------
        //  Exportador da Negociacao Global (desligada: nada roda)
        // ---------------------------------------------------------------

        /// <summary>
        /// Registra na Negociacao Global um no por conexao posicionada (uma vez
        /// por entry) e anexa a sonda J0 de cada um
        /// </summary>
        private void ExportarParaNegGlobalConexao(ResultadoFase1 resultado)
        {
            // When the negotiation is off, the method returns before ExportadorEntrou, so no entry
            // is recorded.
            if (!NegociacaoGlobal.Ligada)
                return;
            NegociacaoGlobal.ExportadorEntrou();
            try
            {
                // Cleared before any early return inside the try.
                _noNegGlobalDe = null;
                if (resultado == null || resultado.posicionadas == null || _right == null || _up == null)
                    return;

                var cfg = NegociacaoGlobal.Cfg ?? new CfgNegGlobal();
                // One millimetre in model units is sent along with the view axes under the
                // "conexao" label.
                double mm = MmP(1.0);
                NegociacaoGlobal.InformarEixos("conexao",
                    new double[] { _right.X, _right.Y, _right.Z },
                    new double[] { _up.X, _up.Y, _up.Z }, mm);

                var vistos = new HashSet<ElementEntry>();
                // The round's tag ids and the vector cache are shared by every probe built in this
                // call.
                HashSet<long> tagsDaRodada = NegociacaoGlobal.TagsDaRodadaJ0(_doc, _vista);
                var vetCache = new Dictionary<long, VetorJ0>();

                // Todas as entries da rodada: posicionadas e sem posicao
                var todasEntries = new List<ElementEntry>();
                // Both placed and unplaced entries are gathered, so each probe is given every
                // entry of the round.
                foreach (var cp in resultado.posicionadas)
                {
                    if (cp != null && cp.entry != null)
                        todasEntries.Add(cp.entry);
                }
                if (resultado.semPosicao != null)
                {
                    foreach (var en in resultado.semPosicao)
                    {
                        if (en != null)
                            todasEntries.Add(en);
                    }
                }

                foreach (var cp in resultado.posicionadas)
                {
                    // vistos keeps one node per entry even if an entry has several placed records.
                    if (cp == null || cp.entry == null || !vistos.Add(cp.entry))
                        continue;
                    NoGlobal no = NoDaConexaoParaNegGlobal(cp, cp.Id, cfg);
                    if (no != null)
                        NegociacaoGlobal.Registrar(no);
                    // A probe is attached only to a node that was actually built.
                    if (no != null)
                        NegociacaoGlobal.AnexarSondaJ0(no, SondarJ0Conexao(cp, tagsDaRodada, vetCache, todasEntries));
                }
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote)
            {
                throw;
            }
            catch (Exception ex)
            {
                NegociacaoGlobal.FalhaExportador("conexao", ex);
            }
            finally
            {
                // Runs on every exit after ExportadorEntrou, including early returns and
                // exceptions.
                _j0DegradadasConexao = null;
            }
        }
    }
}
