/*
 * Builds and keeps the column-mode tag settings (Sobe/Passa/Desce) of the siglas panel, for both
 * the table's rules and its exception. The row builders connect each tag row to closures that read
 * the owner's fields at call time. Every edit goes through _GravarSentidoRegra or
 * _GravarSentidoExcecao into _GravarSentidoColuna, which applies the inheritance, freezing and
 * auto-fill rules before writing. A per-owner dictionary from _autoColuna records the families the
 * panel filled in itself ("fam:" keys) and the Sobe/Desce values it froze ("cong:" keys), so later
 * edits can undo them. The remaining helpers work out what a blank direction falls back to (the
 * Passa values or the column mapping) and build the hint texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.Siglas
{
    public sealed partial class PainelSiglas : IParteRestauravel
    {
        /// <summary>Linhas Sobe/Passa/Desce da exceção da coluna, com a nota da família do item
        /// abaixo delas.</summary>
        private StackPanel _LinhaSentidosExcecaoColuna(ExcecaoSigla exc)
        {
            StackPanel pilha = new StackPanel();
            // Rows are added in this fixed order, so the panel always shows Sobe, then Passa, then
            // Desce.
            string[] ordem = { "Sobe", "Passa", "Desce" };
            foreach (string sentido in ordem)
            {
                // Every closure below keys on this copy of the direction, so each row reads and
                // writes only its own fields.
                string capS = sentido;
                // Sobe/Desce gravam nos campos do próprio sentido; o Passa nos campos da exceção.
                Func<string> famFix = () => capS == "Sobe" ? exc.ColunaTagFamiliaSobe : (capS == "Desce" ? exc.ColunaTagFamiliaDesce : exc.ColunaTagFamilia);
                // The field getters are evaluated when they are called, not here, so a row
                // reflects later writes to the exception and not only the values it was built
                // with.
                Func<string> tipoFix = () => capS == "Sobe" ? exc.ColunaTagTipoSobe : (capS == "Desce" ? exc.ColunaTagTipoDesce : exc.ColunaTagTipo);
                // Snapshot of the current values, used only for the row's initial selection.
                string famAtual = famFix();
                string tipoAtual = tipoFix();
                // Every change in the row goes through the shared write logic, so auto-fill and
                // freezing also apply to edits made by hand.
                Action<string, string> aoMudar = (f, t) => _GravarSentidoExcecao(exc, capS, f, t);
                Func<string> famGravada = () => capS == "Sobe" ? exc.ColunaTagFamiliaSobe : (capS == "Desce" ? exc.ColunaTagFamiliaDesce : exc.ColunaTagFamilia);
                // Each call recomputes the inherited values from scratch, so the row follows later
                // changes to the Passa fields or to the mapping.
                Func<string> herdadoFamilia = () => _HerdadoExcecaoColuna(exc, capS).Familia;
                Func<string> herdadoTipo = () => _HerdadoExcecaoColuna(exc, capS).Tipo;
                Func<string> herdadoDica = () => _HerdadoExcecaoColuna(exc, capS).Dica;
                // Only the Passa row can be locked. A null list is passed for fixar because only
                // the message is needed here, and nothing is collected.
                Func<string> bloqueio = () => capS == "Passa"
                    ? _PassaBloqueado(s => s == "Sobe" ? exc.ColunaTagFamiliaSobe : (s == "Desce" ? exc.ColunaTagFamiliaDesce : exc.ColunaTagFamilia), _MapaExcecao, null)
                    : null;
                // True when the stored family is one the panel filled in itself, which the row can
                // treat differently from a family chosen by the user.
                Func<bool> familiaAutomatica = () => _FamiliaAutomatica(exc, capS, famGravada());
                // A direction inherits exactly when its own stored family is blank, whatever its
                // type holds.
                Func<bool> herdando = () => string.IsNullOrWhiteSpace(famGravada());
                ((StackPanel)pilha).Children.Add((UIElement)_LinhaTagRotulada(capS, famAtual, tipoAtual, herdadoFamilia(), aoMudar, false, herdadoFamilia, herdadoTipo, herdadoDica, true, famGravada, tipoFix, bloqueio, familiaAutomatica, herdando));
            }
            // The note sits under the three rows and is tagged "nota-lista", so other code can
            // identify it.
            TextBlock nota = new TextBlock { FontSize = 11d, Foreground = BR_SUAVE, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0d, 6d, 0d, 0d), Tag = "nota-lista" };
            Action atualizaNota = () =>
            {
                // An empty text means no note applies. The note is then collapsed so it leaves no
                // empty gap.
                string texto = _NotaFamiliaDoItemExcecao(exc);
                nota.Text = texto;
                nota.Visibility = texto.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            };
            // Called once here to set the initial text, then registered in _herdados so the same
            // action can refresh the note later.
            atualizaNota();
            _herdados.Add(atualizaNota);
            ((Panel)pilha).Children.Add((UIElement)nota);
            return pilha;
        }

        /// <summary>Sigla em selo: texto em destaque; vazia mostra um travessão esmaecido.</summary>
        internal static Border SeloDaSigla(string sigla)
        {
            // Blank or whitespace-only sigla shows the em dash in the empty-selo brush; any other
            // value is trimmed and shown in BR_ACC.
            bool temQuali = !string.IsNullOrWhiteSpace(sigla);
            string partes = temQuali ? sigla.Trim() : "—";
            return new Border
            {
                // Fundo e borda no tom do grupo; o texto no BR_ACC.
                Background = BR_GRUPO,
                BorderBrush = BR_GRUPO,
                BorderThickness = new Thickness(1d),
                CornerRadius = new CornerRadius(3d),
                Padding = new Thickness(7d, 2d, 7d, 3d),
                MinWidth = 44d,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Tag = "selo",
                Child = new TextBlock
                {
                    Text = partes,
                    FontSize = 11.5d,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = temQuali ? BR_ACC : BR_SELO_VAZIO,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                },
            };
        }

        // ---------------- Escrita das tags no sentido das colunas (Sobe/Passa/Desce) ---------------

        /// <summary>Grava um sentido das colunas da regra (família e tipo).</summary>
        private void _GravarSentidoRegra(RegraSigla r, string sentido, string f, string t)
        {
            // The three lambdas map a direction name to the rule's own fields: "Sobe" and "Desce"
            // to their suffixed fields, and any other name (Passa) to the plain
            // TagFamilia/TagTipo.
            _GravarSentidoColuna(r, sentido, f, t,
                s => s == "Sobe" ? r.TagFamiliaSobe : (s == "Desce" ? r.TagFamiliaDesce : r.TagFamilia),
                s => s == "Sobe" ? r.TagTipoSobe : (s == "Desce" ? r.TagTipoDesce : r.TagTipo),
                (s, f2, t2) => { if (s == "Sobe") { r.TagFamiliaSobe = f2; r.TagTipoSobe = t2; } else if (s == "Desce") { r.TagFamiliaDesce = f2; r.TagTipoDesce = t2; } else { r.TagFamilia = f2; r.TagTipo = t2; } },
                s => this._HerdadoColuna(r, s),
                s => this._MapaCondicao(r, s));
        }

        /// <summary>Igual o de regra, para o sentido das colunas da exceção.</summary>
        private void _GravarSentidoExcecao(ExcecaoSigla exc, string sentido, string f, string t)
        {
            // Same mapping as for rules, but on the exception's Coluna* fields, with inheritance
            // and mapping resolved through the exception variants.
            _GravarSentidoColuna(exc, sentido, f, t,
                s => s == "Sobe" ? exc.ColunaTagFamiliaSobe : (s == "Desce" ? exc.ColunaTagFamiliaDesce : exc.ColunaTagFamilia),
                s => s == "Sobe" ? exc.ColunaTagTipoSobe : (s == "Desce" ? exc.ColunaTagTipoDesce : exc.ColunaTagTipo),
                (s, f2, t2) => { if (s == "Sobe") { exc.ColunaTagFamiliaSobe = f2; exc.ColunaTagTipoSobe = t2; } else if (s == "Desce") { exc.ColunaTagFamiliaDesce = f2; exc.ColunaTagTipoDesce = t2; } else { exc.ColunaTagFamilia = f2; exc.ColunaTagTipo = t2; } },
                s => this._HerdadoExcecaoColuna(exc, s),
                s => this._MapaExcecao(s));
        }

        /// <summary>Grava a família nos sentidos marcados das linhas (Indice -1 é a exceção da
        /// coluna). Só no modo Coluna. Devolve o resumo; gravados conta só os sentidos que ficaram
        /// com a família e o tipo pedidos.</summary>
        public string AplicarFamiliaNasRegras(string familia, IList<AplicacaoSentidos> alvos,
            out int gravados, out int recusados)
        {
            // Both counters are zeroed before any early return, so callers always get defined
            // values.
            gravados = 0;
            recusados = 0;
            // The family is trimmed once here and then compared against every stored value, so
            // stray spaces around the input do not cause refusals.
            string fam = (familia ?? "").Trim();
            if (this._cat != CategoriaSigla.Coluna || fam.Length == 0 || alvos == null)
            {
                // Nothing is written unless the panel is in Coluna mode, a non-blank family is
                // given and the target list is not null.
                return "nada aplicado";
            }
            // Counts every direction that was actually marked (DoSentido returned non-null); it is
            // the total in the summary "gravados X de apurado".
            int apurado = 0;
            List<string> refusRotulos = new List<string>();
            foreach (AplicacaoSentidos par in alvos)
            {
                if (par == null)
                {
                    continue;
                }
                RegraSigla r = null;
                ExcecaoSigla exc = null;
                // Any negative Indice means the table's exception; an index at or beyond
                // Regras.Count leaves both null and the target is skipped.
                if (par.Indice < 0)
                {
                    exc = this.Tabela.Excecao;
                }
                else if (par.Indice < this.Tabela.Regras.Count)
                {
                    r = this.Tabela.Regras[par.Indice];
                }
                if (r == null && exc == null)
                {
                    continue;
                }
                foreach (string sentido in new[] { "Sobe", "Passa", "Desce" })
                {
                    // A null type means this direction is not marked for this target. An empty
                    // string is still a marked direction and is counted.
                    string t = par.DoSentido(sentido);
                    if (t == null)
                    {
                        continue;
                    }
                    t = t.Trim();
                    apurado++;
                    if (r != null)
                    {
                        // The write goes through the normal path, so the auto-fill and freeze
                        // rules can change or refuse the requested type.
                        this._GravarSentidoRegra(r, sentido, fam, t);
                    }
                    else
                    {
                        this._GravarSentidoExcecao(exc, sentido, fam, t);
                    }
                    // The values are read back after the write, so the counts reflect what was
                    // really stored and not what was asked for.
                    string grf = r != null ? r.FamiliaDoSentido(sentido) : exc.ColunaFamiliaDoSentido(sentido);
                    string ttipo = r != null ? r.TipoDoSentido(sentido) : exc.ColunaTipoDoSentido(sentido);
                    if (grf == null)
                    {
                        grf = "";
                    }
                    // Só conta o que realmente ficou gravado com a família e o tipo pedidos.
                    bool fatiu = string.Equals(grf.Trim(), fam, StringComparison.OrdinalIgnoreCase);
                    // Both comparisons ignore case. For example, asking for type "dn 50" when the
                    // family stores "DN 50" still counts as written.
                    bool bateu = string.Equals((ttipo ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase);
                    if (fatiu && bateu)
                    {
                        gravados++;
                    }
                    else
                    {
                        recusados++;
                        // The refusal label uses the rule's trimmed Rotulo, or "linha N" with a
                        // 1-based index when the label is blank, or "exceção", followed by the
                        // direction. An example is "linha 3 Passa".
                        refusRotulos.Add((r != null
                            ? (string.IsNullOrWhiteSpace(r.Rotulo) ? "linha " + (par.Indice + 1) : r.Rotulo.Trim())
                            : "exceção") + " " + sentido);
                    }
                }
            }
            // Refreshes warnings, inherited values and the display once after all writes. Any
            // exception from these is swallowed, so the writes and the summary are kept even when
            // the refresh fails.
            try
            {
                this._AtualizarAvisos();
                this._AtualizarHerdados();
                this._Render();
            }
            catch
            {
                /* a aba pode não estar aberta */
            }
            // Example: 3 marked directions with one refused gives "gravados 2 de 3, recusados 1
            // (exceção Desce)".
            string resumo = "gravados " + gravados + " de " + apurado;
            if (recusados > 0)
            {
                resumo += ", recusados " + recusados + " (" + string.Join(", ", refusRotulos.ToArray()) + ")";
            }
            return resumo;
        }

        /// <summary>Grava um sentido das colunas. Tipo sem família herda a família do que está
        /// herdado; no Passa, os Sobe/Desce em branco ficam congelados no que o mapeamento lhes dá,
        /// ou o tipo é recusado se não houver um só. Voltar ao 1º item do tipo numa família que o
        /// painel gravou sozinho volta a herdar.</summary>
        private void _GravarSentidoColuna(object dono, string sentido, string f, string t,
            Func<string, string> famDe, Func<string, string> tipoDe, Action<string, string, string> grava,
            Func<string, HerdadoColuna> herdado, Func<string, SentidoColunaResolvido> mapa)
        {
            // Null is treated as empty, and both values are trimmed before any comparison or
            // write.
            f = (f ?? "").Trim();
            t = (t ?? "").Trim();
            // The owner's memory of automatic changes is created on first use and persists across
            // calls for the same owner object.
            Dictionary<string, string> auto = _autoColuna.GetValue(dono, _ => new Dictionary<string, string>());
            // The Passa family is captured before any write, so the end of the method can tell
            // whether this call changed it.
            string famPassaAntes = (famDe("Passa") ?? "").Trim();
            string famAntes = (famDe(sentido) ?? "").Trim();
            // Picking the empty type while the family is still the one the panel filled in
            // automatically clears the family too, so the direction goes back to inheriting.
            // Example: marker fam:Sobe = "X", stored "X", edit (f "X", t "") writes ("", "").
            if (t.Length == 0 && f.Length > 0 && _FamiliaAutomatica(dono, sentido, famAntes)
                && string.Equals(f, famAntes, StringComparison.OrdinalIgnoreCase))
            {
                f = "";
            }
            else if (f.Length == 0 && t.Length > 0)
            {
                // A Sobe/Desce type with no family is written as it is when Passa has a family,
                // because the direction then inherits Passa's family. Inheritance is resolved only
                // for Passa, or when Passa itself is blank.
                if (sentido == "Passa" || famPassaAntes.Length == 0)
                {
                    HerdadoColuna herd = null;
                    try
                    {
                        herd = herdado(sentido);
                    }
                    catch
                    {
                    }
                    // "—" is the placeholder for "nothing inherited" and is treated the same as an
                    // empty family. A failing resolver also ends up here as null.
                    string famHerdada = herd == null || herd.Familia == "—" ? "" : (herd.Familia ?? "").Trim();
                    if (famHerdada.Length == 0)
                    {
                        // With no family to inherit, the type cannot be kept, so it is cleared
                        // rather than stored without a family.
                        t = "";
                    }
                    else if (sentido == "Passa")
                    {
                        List<string[]> fixar = new List<string[]>();
                        // Before Passa can get a type, each blank Sobe/Desce must have a single
                        // mapping pair. If any does not, the Passa type is dropped; otherwise the
                        // pairs are collected in fixar.
                        if (_PassaBloqueado(famDe, mapa, fixar) != null)
                        {
                            t = "";
                        }
                        else
                        {
                            foreach (string[] fx in fixar)
                            {
                                // Each blank Sobe/Desce is written with its single mapped family
                                // and type. The pair is recorded under "cong:" so that clearing
                                // Passa later can undo it.
                                grava(fx[0], fx[1], fx[2]);
                                auto["cong:" + fx[0]] = fx[1] + "\n" + fx[2];
                            }
                            f = famHerdada;
                            // The inherited family is written as Passa's own family and marked as
                            // automatic, so the empty-type rule at the top can revert it later.
                            auto["fam:Passa"] = famHerdada;
                        }
                    }
                    else
                    {
                        f = famHerdada;
                        auto["fam:" + sentido] = famHerdada;
                    }
                }
            }
            // The main write for the direction being edited. Every adjustment above only changes f
            // and t before this point.
            grava(sentido, f, t);
            string famAuto;
            // If the family now stored differs from the one the panel filled in, the user has
            // overridden it, so the automatic marker is dropped.
            if (auto.TryGetValue("fam:" + sentido, out famAuto) && !string.Equals(famAuto, f, StringComparison.OrdinalIgnoreCase))
            {
                auto.Remove("fam:" + sentido);
            }
            // Clearing the Passa family undoes the freezes. Each "cong:" marker is removed, but
            // the direction is blanked only if its family and type still equal the frozen pair, so
            // later manual edits survive.
            if (sentido == "Passa" && f.Length == 0)
            {
                foreach (string s in new[] { "Sobe", "Desce" })
                {
                    string congelado;
                    if (auto.TryGetValue("cong:" + s, out congelado))
                    {
                        auto.Remove("cong:" + s);
                        if (string.Equals((famDe(s) ?? "").Trim() + "\n" + (tipoDe(s) ?? "").Trim(), congelado, StringComparison.OrdinalIgnoreCase))
                        {
                            grava(s, "", "");
                        }
                    }
                }
            }
            // When the Passa family changes, each Sobe/Desce that inherits the family but keeps
            // its own type has that type looked up in the new family. It becomes "" when the new
            // family lacks it.
            if (sentido == "Passa" && !string.Equals(famPassaAntes, f, StringComparison.OrdinalIgnoreCase))
            {
                foreach (string s in new[] { "Sobe", "Desce" })
                {
                    if (string.IsNullOrWhiteSpace(famDe(s)))
                    {
                        string tipoProprio = (tipoDe(s) ?? "").Trim();
                        if (tipoProprio.Length != 0)
                        {
                            grava(s, "", _TipoDaFamilia(f, tipoProprio));
                        }
                    }
                }
            }
        }

        /// <summary>Mensagem de por que o Passa não pode ganhar tipo agora (null se pode). Os
        /// Sobe/Desce em branco com um só par família/tipo no mapeamento vão para fixar.</summary>
        private static string _PassaBloqueado(Func<string, string> famDe, Func<string, SentidoColunaResolvido> mapa, List<string[]> fixar)
        {
            // Only blank Sobe/Desce are checked, because a direction with its own family does not
            // depend on Passa.
            List<string> bloqueados = new List<string>();
            foreach (string s in new[] { "Sobe", "Desce" })
            {
                if (!string.IsNullOrWhiteSpace(famDe(s)))
                {
                    continue;
                }
                SentidoColunaResolvido res = null;
                try
                {
                    // A failing mapping counts as no result, so that direction is reported as
                    // blocked.
                    res = mapa(s);
                }
                catch
                {
                }
                // A direction can be frozen only when the mapping gives one non-varying pair whose
                // type exists in the family, with at least one match (Casados > 0) and a non-blank
                // family and type.
                bool fixo = res != null && !res.Varia && !res.TipoAusente && res.Casados > 0
                    && !string.IsNullOrWhiteSpace(res.Familia) && !string.IsNullOrWhiteSpace(res.Tipo);
                if (!fixo)
                {
                    bloqueados.Add(s);
                }
                else if (fixar != null)
                {
                    fixar.Add(new[] { s, res.Familia.Trim(), res.Tipo.Trim() });
                }
            }
            // Null means Passa may take a type. Any other result is a user-facing message naming
            // the blocked directions.
            if (bloqueados.Count == 0)
            {
                return null;
            }
            // The text switches between singular and plural with the count. Example: only Desce
            // blocked gives "...escolha antes a família do Desce. Em branco ele herda...".
            return "Para escolher o tipo do Passa, escolha antes a família do " + string.Join(" e do ", bloqueados) + ". "
                + (bloqueados.Count == 1 ? "Em branco ele herda" : "Em branco eles herdam")
                + " o Passa assim que o Passa tiver tipo, e hoje não há um tipo só para manter (varia por sistema, ou o tipo não está na família).";
        }

        /// <summary>
        /// True only when the owner has a "fam:" marker for this direction that equals the trimmed
        /// stored family, ignoring case. It is false for a null owner, a blank family or an owner
        /// with no markers.
        /// </summary>
        private bool _FamiliaAutomatica(object dono, string sentido, string famGravada)
        {
            if (dono == null || string.IsNullOrWhiteSpace(famGravada))
            {
                return false;
            }
            Dictionary<string, string> auto;
            if (!_autoColuna.TryGetValue(dono, out auto))
            {
                return false;
            }
            string fam;
            return auto.TryGetValue("fam:" + sentido, out fam)
                && string.Equals(fam, famGravada.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves what the mapping gives this rule in one direction. A missing or failing state
        /// provider leaves the state null and still attempts the resolution; any failure there
        /// returns null.
        /// </summary>
        private SentidoColunaResolvido _MapaCondicao(RegraSigla r, string sentido)
        {
            EstadoMapeamentoColuna estado = null;
            try
            {
                if (MapeamentoColuna != null)
                {
                    estado = MapeamentoColuna();
                }
            }
            catch
            {
            }
            try
            {
                return MapeamentoColunaLegado.ParaCondicao(r, estado, sentido);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same as _MapaCondicao, but resolved for the whole table's exception rather than for a
        /// single rule.
        /// </summary>
        private SentidoColunaResolvido _MapaExcecao(string sentido)
        {
            EstadoMapeamentoColuna estado = null;
            try
            {
                if (MapeamentoColuna != null)
                {
                    estado = MapeamentoColuna();
                }
            }
            catch
            {
            }
            try
            {
                return MapeamentoColunaLegado.ParaExcecao(Tabela, estado, sentido);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>O tipo como está na família, ou vazio se a família não o tem.</summary>
        private string _TipoDaFamilia(string familia, string tipo)
        {
            // Returns the type spelled as the matching family stores it. Family names and types
            // are compared trimmed and ignoring case, so " dn 50" in family "pvc" can return "DN
            // 50" from "PVC".
            if (string.IsNullOrWhiteSpace(familia) || string.IsNullOrWhiteSpace(tipo))
            {
                return "";
            }
            IList<FamiliaDeTagOpcao> familias = _Familias();
            if (familias == null)
            {
                return "";
            }
            foreach (FamiliaDeTagOpcao op in familias)
            {
                if (op == null || !string.Equals((op.Nome ?? "").Trim(), familia.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                foreach (string tp in op.Tipos)
                {
                    if (string.Equals((tp ?? "").Trim(), tipo.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        return tp.Trim();
                    }
                }
                // The search stops at the first family whose name matches. A later entry with the
                // same name is never checked.
                return "";
            }
            return "";
        }

        /// <summary>
        /// Sobe/Desce whose Passa has a family inherit from Passa. Everything else (Passa itself,
        /// or any direction while Passa is blank) falls back to the column mapping for the
        /// exception.
        /// </summary>
        private HerdadoColuna _HerdadoExcecaoColuna(ExcecaoSigla exc, string sentido)
        {
            bool passaVazio = string.IsNullOrWhiteSpace(exc.ColunaTagFamilia);
            if (sentido != "Passa" && !passaVazio)
            {
                HerdadoColuna doPassa = _HerdadoDoPassa(exc.ColunaTagFamilia, exc.ColunaTagTipo);
                // The Passa type goes in as the inherited type. When this direction has its own
                // type, the hint is replaced to say so.
                _DicaTipoProprio(doPassa, sentido == "Sobe" ? exc.ColunaTagTipoSobe : exc.ColunaTagTipoDesce);
                return doPassa;
            }
            EstadoMapeamentoColuna estado = null;
            try
            {
                if (MapeamentoColuna != null)
                {
                    estado = MapeamentoColuna();
                }
            }
            catch
            {
            }
            SentidoColunaResolvido res = null;
            try
            {
                res = MapeamentoColunaLegado.ParaExcecao(Tabela, estado, sentido);
            }
            catch
            {
            }
            HerdadoColuna herd = _HerdadoDoMapeamento(res, sentido, "Em branco = a família geral, como antes (mapeamento por sistema), nas colunas que não casam nenhuma regra:\n", true);
            // When Passa is blank but Sobe or Desce has a family, the crossing column uses those
            // instead of the mapping, so this is stated before the mapping text.
            if (sentido == "Passa" && passaVazio
                && (!string.IsNullOrWhiteSpace(exc.ColunaTagFamiliaSobe) || !string.IsNullOrWhiteSpace(exc.ColunaTagFamiliaDesce)))
            {
                herd.Dica = "Passa em branco = a coluna que corta o topo e a base usa a tag do Desce (esgoto, pluvial, ventilação) ou a do Sobe (as outras) da exceção, não a do mapeamento abaixo.\n\n" + herd.Dica;
            }
            // The warning about a type also writing the family is added only when a real family is
            // inherited, not when the "—" placeholder is shown.
            if (herd.Familia != "—")
            {
                herd.Dica += _AvisoTipoGravaFamilia(true, false);
            }
            return herd;
        }

        /// <summary>
        /// excecao selects the exception wording. abaixo applies only to the rule wording, where it
        /// adds that a lower rule with a tag stops applying.
        /// </summary>
        private static string _AvisoTipoGravaFamilia(bool excecao, bool abaixo)
        {
            if (excecao)
            {
                return "\n\nEscolher um tipo aqui grava também esta família: as colunas sem regra passam a usar esta tag fixa neste sentido (a lista à esquerda e o mapeamento deixam de mudá-lo). Para desfazer: o 1º item do tipo ou da família.";
            }
            return "\n\nEscolher um tipo aqui grava também esta família: a condição passa a escolher a tag neste sentido (a lista à esquerda e o mapeamento deixam de mudá-lo)"
                + (abaixo ? ", e a regra abaixo com tag deixa de valer nas colunas que esta condição pega, também nos sentidos em branco." : ".")
                + " Para desfazer: o 1º item do tipo ou da família.";
        }

        private static void _DicaTipoProprio(HerdadoColuna herd, string tipoProprio)
        {
            // A blank own type leaves the Passa hint unchanged.
            string tipo = (tipoProprio ?? "").Trim();
            if (tipo.Length == 0)
            {
                return;
            }
            herd.Dica = "Em branco = a família do Passa:\n" + herd.Familia + "\n\nO tipo é o escolhido nesta linha: " + tipo + "\n(o 1º item do tipo volta ao do Passa: " + herd.Tipo + ")";
        }

        private string _NotaFamiliaDoItemExcecao(ExcecaoSigla exc)
        {
            // When the exception's Passa has a family, the mapping is not consulted, so no note is
            // shown.
            if (!string.IsNullOrWhiteSpace(exc.ColunaTagFamilia))
            {
                return "";
            }
            EstadoMapeamentoColuna estado = null;
            try
            {
                if (MapeamentoColuna != null)
                {
                    estado = MapeamentoColuna();
                }
            }
            catch
            {
            }
            SentidoColunaResolvido maior = null;
            // Only the Sobe/Desce directions that inherit are checked. The one with the most
            // systems having their own family wins, and on a tie Sobe is kept because it comes
            // first.
            foreach (string s in new[] { "Sobe", "Desce" })
            {
                if (!string.IsNullOrWhiteSpace(s == "Sobe" ? exc.ColunaTagFamiliaSobe : exc.ColunaTagFamiliaDesce))
                {
                    continue;
                }
                SentidoColunaResolvido res = null;
                try
                {
                    res = MapeamentoColunaLegado.ParaExcecao(Tabela, estado, s);
                }
                catch
                {
                }
                if (res != null && res.ComFamiliaDoItem > 0 && (maior == null || res.ComFamiliaDoItem > maior.ComFamiliaDoItem))
                {
                    maior = res;
                }
            }
            // Empty string when no inheriting direction has any system with its own family. The
            // caller collapses the note in that case.
            return maior != null ? _TextoFamiliaDoItem(maior, true) : "";
        }

        /// <summary>
        /// Rule counterpart of _HerdadoExcecaoColuna: inherit from Passa when Passa has a family,
        /// otherwise resolve through the mapping for this rule.
        /// </summary>
        private HerdadoColuna _HerdadoColuna(RegraSigla r, string sentido)
        {
            bool passaVazio = string.IsNullOrWhiteSpace(r.TagFamilia);
            if (sentido != "Passa" && !passaVazio)
            {
                HerdadoColuna doPassa = _HerdadoDoPassa(r.TagFamilia, r.TagTipo);
                _DicaTipoProprio(doPassa, sentido == "Sobe" ? r.TagTipoSobe : r.TagTipoDesce);
                return doPassa;
            }
            EstadoMapeamentoColuna estado = null;
            try
            {
                if (MapeamentoColuna != null)
                {
                    estado = MapeamentoColuna();
                }
            }
            catch
            {
            }
            SentidoColunaResolvido res = null;
            try
            {
                res = MapeamentoColunaLegado.ParaCondicao(r, estado, sentido);
            }
            catch
            {
            }
            HerdadoColuna herd = _HerdadoDoMapeamento(res, sentido, "Em branco = o que o detalhamento usa sem regra de tag (mapeamento por sistema):\n", false);
            if (sentido == "Passa" && passaVazio
                && (!string.IsNullOrWhiteSpace(r.TagFamiliaSobe) || !string.IsNullOrWhiteSpace(r.TagFamiliaDesce)))
            {
                herd.Dica = "Passa em branco = a coluna que corta o topo e a base usa a tag do Desce (esgoto, pluvial, ventilação) ou a do Sobe (as outras) desta condição, não a do mapeamento abaixo.\n\n" + herd.Dica;
            }
            // The lower-rule note is added only when the mapping resolved, this rule has no tag of
            // its own, and some rule below it does.
            bool abaixo = res != null && !r.TemTag && _AlgumaAbaixoComTag(r);
            if (abaixo)
            {
                herd.Dica += "\n\nSe uma regra abaixo com tag também casar, vale a dela.";
            }
            if (herd.Familia != "—")
            {
                herd.Dica += _AvisoTipoGravaFamilia(false, abaixo);
            }
            return herd;
        }

        private HerdadoColuna _HerdadoDoPassa(string familiaPassa, string tipoDoSentido)
        {
            HerdadoColuna herd = new HerdadoColuna();
            // Callers pass only a Passa family that is not blank.
            herd.Familia = familiaPassa.Trim();
            string tipo = (tipoDoSentido ?? "").Trim();
            string primeiro = tipo.Length > 0 ? "" : _PrimeiroTipoDe(herd.Familia);
            // The type falls back in order: the type given, then the first type of that family in
            // the project, then ITEM_TIPO_PADRAO. The first-type lookup runs only when no type was
            // given.
            herd.Tipo = tipo.Length > 0 ? tipo : (primeiro.Length > 0 ? primeiro : ITEM_TIPO_PADRAO);
            herd.Dica = "Em branco = a família e o tipo do Passa:\n" + herd.Familia + "\n" + herd.Tipo;
            if (tipo.Length == 0)
            {
                // The two texts tell apart a blank Passa type whose first type is known from one
                // where the family list gave nothing.
                herd.Dica += primeiro.Length > 0
                    ? "\n\nO tipo do Passa está em branco: vale o 1º tipo da família no projeto."
                    : "\n\nO tipo do Passa está em branco: vale o 1º tipo da família no projeto (sem o projeto aberto não dá para dizer qual).";
            }
            return herd;
        }

        private HerdadoColuna _HerdadoDoMapeamento(SentidoColunaResolvido res, string sentido, string cabecalho, bool excecao = false)
        {
            HerdadoColuna herd = new HerdadoColuna();
            // Without a mapping result the direction shows the "—" family with a varying type and
            // a one-line hint.
            if (res == null)
            {
                herd.Familia = "—";
                herd.Tipo = ITEM_TIPO_VARIA;
                herd.Dica = "Em branco.";
                return herd;
            }
            herd.Familia = string.IsNullOrWhiteSpace(res.Familia) ? "—" : res.Familia;
            // A type missing from the family is shown with the ITEM_TIPO_AUSENTE label, while the
            // hint line below still shows the actual type name from the mapping.
            herd.Tipo = res.TipoAusente ? ITEM_TIPO_AUSENTE : (res.Tipo ?? ITEM_TIPO_VARIA);
            StringBuilder sb = new StringBuilder();
            sb.Append(cabecalho);
            sb.Append(herd.Familia).Append('\n').Append(res.Tipo ?? ITEM_TIPO_VARIA);
            if (sentido == "Passa")
            {
                sb.Append("\n\nA coluna que corta o topo e a base da vista (Passa) usa, no mapeamento, o tipo do Desce (esgoto, pluvial, ventilação) ou o do Sobe (as outras): este Passa do mapeamento só vale quando falta o tipo do sentido.");
            }
            if (res.ModoA)
            {
                sb.Append("\n\nSem mapeamento salvo: a família padrão, com o tipo pela disciplina do tubo (a lista à esquerda não entra).");
            }
            if (res.TipoAusente)
            {
                sb.Append("\n\nO tipo \"").Append(res.Tipo).Append("\" não está na família: essas colunas ficam sem tag.");
            }
            if (res.ComFamiliaDoItem > 0)
            {
                sb.Append("\n\n").Append(_TextoFamiliaDoItem(res, excecao));
            }
            if (res.Varia)
            {
                if (res.ModoA)
                {
                    // With Casados at 0 the text explains why nothing matched by name. Otherwise
                    // it introduces the per-discipline list that follows.
                    sb.Append(res.Casados == 0
                        ? (excecao
                            ? "\n\nToda disciplina casa com alguma regra pelo nome: o tipo sai da disciplina de cada tubo."
                            : "\n\nNenhuma disciplina casa com esta condição pelo nome: o tipo sai da disciplina de cada tubo.")
                        : "\n\nVaria pela disciplina do tubo:");
                }
                else
                {
                    sb.Append(res.Casados == 0
                        ? (excecao
                            ? "\n\nTodo sistema do mapeamento casa com alguma regra pelo nome: o tipo sai do sistema de cada tubo."
                            : "\n\nNenhum sistema do mapeamento casa com esta condição pelo nome: o tipo sai do sistema de cada tubo.")
                        : "\n\nVaria por sistema (mostrado o mais comum; primeiro os que diferem):");
                }
            }
            // At most 6 detail lines are listed. With 9, six are shown followed by "(e mais 3)".
            if (res.Varia && res.Detalhe.Count > 0)
            {
                foreach (string linha in res.Detalhe.Take(6))
                {
                    sb.Append("\n· ").Append(linha);
                }
                if (res.Detalhe.Count > 6)
                {
                    sb.Append("\n(e mais ").Append(res.Detalhe.Count - 6).Append(')');
                }
            }
            // Names the fields this condition also checks that exist only in the detailing, and
            // notes that here it is tested by system and pipe type names only.
            if (res.CamposForaDaTela.Count > 0)
            {
                sb.Append(excecao ? "\n\nAlguma regra também olha o " : "\n\nEsta condição também olha o ")
                    .Append(string.Join(" e o ", res.CamposForaDaTela))
                    .Append(excecao
                        ? " do tubo, que só existe no detalhamento: aqui as regras são testadas só pelo nome do sistema e do tipo de tubo."
                        : " do tubo, que só existe no detalhamento: aqui ela é testada só pelo nome do sistema e do tipo de tubo.");
            }
            herd.Dica = sb.ToString();
            return herd;
        }

        private static string _TextoFamiliaDoItem(SentidoColunaResolvido res, bool excecao = false)
        {
            // Example: ComFamiliaDoItem 2 and Casados 5 give "... em 2 de 5 sistema(s) ...".
            return string.Format("A lista à esquerda não muda estas linhas em {0} de {1} sistema(s) "
                + (excecao ? "sem regra" : "desta condição")
                + ": eles têm família própria no mapeamento antigo.", res.ComFamiliaDoItem, res.Casados);
        }

        private string _PrimeiroTipoDe(string familia)
        {
            IList<FamiliaDeTagOpcao> familias = _Familias();
            if (familias == null || string.IsNullOrWhiteSpace(familia))
            {
                return "";
            }
            foreach (FamiliaDeTagOpcao op in familias)
            {
                // Unlike _TipoDaFamilia, this match is exact and case-sensitive, with no trimming
                // of either name.
                if (op != null && string.Equals(op.Nome, familia, StringComparison.Ordinal))
                {
                    return (op.PrimeiroTipo ?? "").Trim();
                }
            }
            return "";
        }

        private string _NotaFamiliaDoItem(RegraSigla r)
        {
            // Rule counterpart of _NotaFamiliaDoItemExcecao: no note when the rule's Passa has a
            // family, otherwise the inheriting Sobe/Desce with the most systems having their own
            // family.
            if (!string.IsNullOrWhiteSpace(r.TagFamilia))
            {
                return "";
            }
            EstadoMapeamentoColuna estado = null;
            try
            {
                if (MapeamentoColuna != null)
                {
                    estado = MapeamentoColuna();
                }
            }
            catch
            {
            }
            SentidoColunaResolvido maior = null;
            foreach (string s in new[] { "Sobe", "Desce" })
            {
                if (!string.IsNullOrWhiteSpace(s == "Sobe" ? r.TagFamiliaSobe : r.TagFamiliaDesce))
                {
                    continue;
                }
                SentidoColunaResolvido res = null;
                try
                {
                    res = MapeamentoColunaLegado.ParaCondicao(r, estado, s);
                }
                catch
                {
                }
                if (res != null && res.ComFamiliaDoItem > 0 && (maior == null || res.ComFamiliaDoItem > maior.ComFamiliaDoItem))
                {
                    maior = res;
                }
            }
            return maior != null ? _TextoFamiliaDoItem(maior, false) : "";
        }

        private Grid _LinhaTag(string famAtual, string tipoAtual, string itemVazio, Action<string, string> aoMudar, bool ocultarTipo = false)
        {
            // A plain row labeled "Tag" with no inheritance, lock or auto-family delegates, and
            // not in the per-direction variant.
            return _LinhaTagRotulada("Tag", famAtual, tipoAtual, itemVazio, aoMudar, ocultarTipo, null, null, null, false, null, null, null, null, null);
        }
    }
}
