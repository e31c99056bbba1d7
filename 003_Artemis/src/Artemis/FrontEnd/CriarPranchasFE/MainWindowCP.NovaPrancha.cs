/*
 * Handles the sheet-editing dialogs of the main window. Users can delete a group, create sheets
 * one at a time, from pasted lines, or one per level, and see the pending changes. It also builds
 * the header tabs and reads the project's title blocks. Each dialog gathers input and calls
 * `_edicao` to change the edit state, then calls `_DepoisDeEditar` to refresh the screen.
 * `_chaveSel`, the selected sheet key, is shared state: creation and deletion move it so it always
 * names a sheet that exists. The title block and sheet size for new sheets come from
 * `_CarimboDaNova`, which every creation path calls before adding sheets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElementId = Autodesk.Revit.DB.ElementId;
using ElementIdCompat = Autodesk.Revit.DB.ElementIdCompat;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;
namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        /// <summary>
        /// An empty group is removed at once with no dialog. Otherwise the dialog lets the user
        /// keep the group's sheets outside the group, delete them, or cancel.
        /// </summary>
        void _PedirEliminarGrupo(string nome)
        {
            var doGrupo = _edicao.DoGrupo(nome);

            if (doGrupo.Count == 0)
            {
                // There are no sheets to keep or delete, so the group is removed and the screen
                // refreshed directly.
                _edicao.EliminarGrupoManter(nome);
                _DepoisDeEditar();
                return;
            }

            var st = new StackPanel();
            st.Children.Add(_TituloDialogo("Eliminar o grupo " + nome + "?"));
            st.Children.Add(_CorpoDialogo("O grupo tem " + doGrupo.Count + (doGrupo.Count == 1 ? " prancha." : " pranchas.")));
            var keep = _BotaoPill("Manter fora do grupo", true, null, 12.5);
            keep.HorizontalAlignment = HorizontalAlignment.Stretch;
            keep.Margin = new Thickness(0, 8, 0, 6);
            // The dialog is closed first, then the group is removed while its sheets stay in the
            // edit state without a group.
            keep.Click += (s, e) => { _FecharDialogo(); _EliminarGrupoManter(nome); };
            st.Children.Add(keep);
            var del = _BotaoPill("Apagar as pranchas", false, null, 12.5);
            del.HorizontalAlignment = HorizontalAlignment.Stretch;
            // This button does not delete anything: it opens a second confirmation dialog listing
            // the sheets.
            del.Click += (s, e) => _PedirApagarPranchasDoGrupo(nome);
            st.Children.Add(del);
            st.Children.Add(_RodapeDialogo(null, null, "Cancelar", null));
            _AbrirDialogo(st, 400);
        }

        void _EliminarGrupoManter(string nome)
        {
            _edicao.EliminarGrupoManter(nome);
            _DepoisDeEditar();
        }

        /// <summary>
        /// The confirmation lists at most `LOTE_PAPEL_MAX` sheet numbers and sums up the rest. For
        /// example, with a limit of 5 and 8 sheets, it shows five numbers followed by " e mais 3".
        /// </summary>
        void _PedirApagarPranchasDoGrupo(string nome)
        {
            var doGrupo = _edicao.DoGrupo(nome);
            var st = new StackPanel();
            st.Children.Add(_TituloDialogo("Apagar " + doGrupo.Count + (doGrupo.Count == 1 ? " prancha?" : " pranchas?")));
            st.Children.Add(_CorpoDialogo(string.Join(", ", doGrupo.Take(LOTE_PAPEL_MAX).Select(p => p.Numero))
                + (doGrupo.Count > LOTE_PAPEL_MAX ? " e mais " + (doGrupo.Count - LOTE_PAPEL_MAX) : "")));
            st.Children.Add(_CorpoDialogo("As vistas ficam livres. Só apaga de verdade ao aplicar no Revit."));
            st.Children.Add(_RodapeDialogo("Apagar " + doGrupo.Count, () => { _FecharDialogo(); _ApagarPranchasDoGrupo(nome); }, "Cancelar", null));
            _AbrirDialogo(st, 400);
        }

        /// <summary>
        /// Deletion can leave `_chaveSel` pointing at a sheet that no longer exists or is only
        /// flagged `Apagada`. In either case the selection moves to the first sheet, or to null if
        /// there is none.
        /// </summary>
        void _ApagarPranchasDoGrupo(string nome)
        {
            _edicao.EliminarGrupoApagar(nome);
            if (_chaveSel != null && (_edicao.Prancha(_chaveSel) == null || _edicao.Prancha(_chaveSel).Apagada))
                _chaveSel = _PrimeiraPrancha()?.Chave;
            _DepoisDeEditar();
        }

        /// <summary>
        /// The label counts every pending change, but the list is capped. It shows at most 6
        /// entries from `_restauro.Sumiram` in the error colour, then at most 60 changes in the
        /// hint colour.
        /// </summary>
        void _RefreshPendencias()
        {
            // Returns quietly if the list or the edit state has not been built yet.
            if (_listaPendencias == null || _edicao == null) return;
            var alter = _edicao.AlteracoesParaLista();
            _lblPendencias.Text = "Alterações pendentes (" + alter.Count + ")";
            _listaPendencias.Children.Clear();
            if (_restauro != null)
                foreach (var s in _restauro.Sumiram.Take(6))
                    _listaPendencias.Children.Add(_LinhaPendencia(s, ArtemisTheme.StatusErroTextoBrush));
            foreach (var a in alter.Take(60))
                _listaPendencias.Children.Add(_LinhaPendencia(a.Texto, ArtemisTheme.TextoDicaBrush));
        }

        /// <summary>
        /// Long entries are cut with an ellipsis, and the full text stays readable in the tooltip.
        /// </summary>
        TextBlock _LinhaPendencia(string t, Brush cor)
        {
            return new TextBlock { Text = t, FontSize = 11, FontFamily = M_FONTE,
                Foreground = cor, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 1), ToolTip = t };
        }

        /// <summary>
        /// Builds the New sheet dialog for one mode. Clicking a mode chip calls this method again,
        /// so the whole dialog is rebuilt and typed values are not carried over. Each mode sets
        /// `ok`, which the Create button runs. Any error text goes into `erro`, and the dialog
        /// stays open until creation succeeds.
        /// </summary>
        void _AbrirNovaPrancha(string modo)
        {
            var st = new StackPanel();
            st.Children.Add(_TituloDialogo("Nova prancha"));
            var seg = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            // The modes are "uma", "colar" and "pavimento". Any other value falls through to the
            // per-level branch.
            foreach (var m in new[] { new[] { "uma", "Uma prancha" }, new[] { "colar", "Colar do Excel" }, new[] { "pavimento", "Uma por pavimento" } })
            {
                var chip = _Chip(m[1], modo == m[0], () => _AbrirNovaPrancha(m[0]));
                chip.Margin = new Thickness(0, 0, 6, 0);
                seg.Children.Add(chip);
            }
            st.Children.Add(seg);
            var cmbGrupo = new ComboBox { Height = CARIMBO_MIN_PX, FontSize = 12, FontFamily = M_FONTE, Margin = new Thickness(0, 0, 0, 8) };
            _AplicarEstiloCombo(cmbGrupo);
            // The empty tag means no group, and `grupo()` also returns "" when nothing is
            // selected.
            cmbGrupo.Items.Add(new ComboBoxItem { Content = "Sem grupo", Tag = "" });
            foreach (var g in _edicao.Grupos) cmbGrupo.Items.Add(new ComboBoxItem { Content = g.Nome, Tag = g.Nome });
            // The default group is the selected sheet's group. If no sheet is found, the default
            // is no group.
            var grupoPadrao = _edicao.Prancha(_chaveSel)?.Grupo ?? "";
            cmbGrupo.SelectedIndex = 0;
            // Selects the item whose tag equals the default group. If none matches, "Sem grupo" at
            // index 0 stays selected.
            for (int i = 0; i < cmbGrupo.Items.Count; i++)
                if ((cmbGrupo.Items[i] as ComboBoxItem)?.Tag as string == grupoPadrao) cmbGrupo.SelectedIndex = i;
            Func<string> grupo = () => (cmbGrupo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            var erro = new TextBlock { FontSize = 11, FontFamily = M_FONTE, Foreground = ArtemisTheme.StatusErroTextoBrush,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            Action ok = null;
            if (modo == "uma")
            {
                st.Children.Add(_RotuloCampoPlano("Número"));
                // The suggested number is computed once from the default group and is not updated
                // if the group combo changes.
                var tn = _CaixaDialogo(_ProximoNumeroLivre(grupoPadrao)); tn.Margin = new Thickness(0, 2, 0, 8);
                st.Children.Add(tn);
                st.Children.Add(_RotuloCampoPlano("Nome"));
                var tt = _CaixaDialogo(""); tt.Margin = new Thickness(0, 2, 0, 8);
                st.Children.Add(tt);
                st.Children.Add(_RotuloCampoPlano("Grupo"));
                st.Children.Add(cmbGrupo);
                // `_CriarUmaPrancha` returns null on success. Any other return value is an error
                // message shown under the fields.
                ok = () => { var e = _CriarUmaPrancha(tn.Text, tt.Text, grupo()); if (e != null) erro.Text = e; else _FecharDialogo(); };
            }
            else if (modo == "colar")
            {
                st.Children.Add(_RotuloCampoPlano("Uma linha por prancha: número e nome (faixa: HID-01..HID-10)"));
                var tx = _CaixaDialogo("", PROPRIEDADES_ROLAGEM_MIN, true); tx.Height = TITULO_MIN_PX; tx.Margin = new Thickness(0, 2, 0, 8);
                st.Children.Add(tx);
                st.Children.Add(_RotuloCampoPlano("Grupo"));
                st.Children.Add(cmbGrupo);
                // A count of 0 means nothing was created. If no specific error came back, a
                // generic message is used.
                ok = () => { string e; var n = _CriarDaColagem(tx.Text, grupo(), out e); if (n == 0) erro.Text = e ?? "Nenhuma linha para criar."; else _FecharDialogo(); };
            }
            else
            {
                st.Children.Add(_RotuloCampoPlano("Sistema"));
                var cmbSig = new ComboBox { Height = CARIMBO_MIN_PX, FontSize = 12, FontFamily = M_FONTE, Margin = new Thickness(0, 2, 0, 8) };
                _AplicarEstiloCombo(cmbSig);
                foreach (var s in _SiglasComPlanta()) cmbSig.Items.Add(new ComboBoxItem { Content = s, Tag = s });
                // With no system codes the combo stays empty, so `sigla` is null and
                // `_CriarUmaPorPavimento` reports the missing system as its error.
                if (cmbSig.Items.Count > 0) cmbSig.SelectedIndex = 0;
                st.Children.Add(cmbSig);
                st.Children.Add(_RotuloCampoPlano("Número e nome ({disc} = sistema, {n} = sequência, {pav} = pavimento)"));
                var tm = _CaixaDialogo(_plano?.MascaraNumero ?? "{disc}-{n}"); tm.Margin = new Thickness(0, 2, 0, 4);
                st.Children.Add(tm);
                var tnm = _CaixaDialogo(_plano?.MascaraNome ?? "PLANTA {disc} - {pav}"); tnm.Margin = new Thickness(0, 0, 0, 8);
                st.Children.Add(tnm);
                st.Children.Add(_RotuloCampoPlano("Grupo"));
                st.Children.Add(cmbGrupo);
                ok = () =>
                {
                    var sigla = (cmbSig.SelectedItem as ComboBoxItem)?.Tag as string;
                    // The masks are written to `_plano` before creating, so they are kept even
                    // when nothing is created. When `_plano` is null, the edited texts are not
                    // stored anywhere, and creation uses the default masks.
                    if (_plano != null) { _plano.MascaraNumero = tm.Text; _plano.MascaraNome = tnm.Text; }
                    string e;
                    var n = _CriarUmaPorPavimento(sigla, grupo(), out e);
                    if (n == 0) erro.Text = e ?? "Nenhum pavimento com planta livre.";
                    else _FecharDialogo();
                };
            }
            st.Children.Add(erro);
            st.Children.Add(_RodapeDialogo("Criar", ok, "Cancelar", null));
            _AbrirDialogo(st, 470);
        }

        /// <summary>
        /// Suggests the next number after the group's last sheet. It splits off the trailing
        /// digits, increments them, keeps the zero padding, and skips numbers another sheet owns,
        /// trying up to 499 values. Example: "HID-09" splits into "HID-" and "09" and yields
        /// "HID-10", or "HID-11" if "HID-10" is taken. It returns "" when the group is empty, when
        /// the number has no trailing digits, or when the digits do not parse as an int.
        /// </summary>
        string _ProximoNumeroLivre(string grupo)
        {
            var ultimo = _edicao.DoGrupo(grupo).LastOrDefault()?.Numero;
            if (string.IsNullOrEmpty(ultimo)) return "";
            int k = ultimo.Length;
            while (k > 0 && char.IsDigit(ultimo[k - 1])) k--;
            if (k == ultimo.Length) return "";
            string prefixo = ultimo.Substring(0, k), digitos = ultimo.Substring(k);
            if (!int.TryParse(digitos, out int n)) return "";
            for (int i = n + 1; i < n + 500; i++)
            {
                // The zero format keeps the original width only as a minimum, so "99" becomes
                // "100".
                string candidato = prefixo + i.ToString(new string('0', digitos.Length));
                if (_edicao.DonoDoNumero(candidato) == null) return candidato;
            }
            return "";
        }

        void _CarimboDaNova(out long id, out string nome, out double w, out double h)
        {
            id = _CarimboEscolhidoId();
            nome = _NomeCarimboDoId(id);
            w = 841; h = 594;
            _FolhaDoCarimbo(id, out w, out h);
        }

        /// <summary>Cria uma prancha do zero (sem vista). Devolve o erro, ou null.</summary>
        string _CriarUmaPrancha(string numero, string nome, string grupo)
        {
            // A null or blank number becomes empty after Trim and is rejected.
            numero = (numero ?? "").Trim();
            if (numero.Length == 0) return "Digite o número da prancha.";
            var dono = _edicao.DonoDoNumero(numero);
            // A number already used by any sheet is refused, and the message names the sheet that
            // owns it.
            if (dono != null) return "O número " + numero + " já é da prancha " + dono + ".";
            _CarimboDaNova(out long id, out string cn, out double w, out double h);
            var p = _edicao.NovaPrancha(numero, nome, grupo, id, cn, w, h);
            // The new sheet becomes the selection, and the multi-selection is cleared before the
            // refresh.
            _chaveSel = p.Chave;
            _selecaoPranchas?.Clear();
            _DepoisDeEditar();
            return null;
        }

        /// <summary>
        /// Creates one sheet per line parsed by `MotorPlano.LerColagem`, all with the same title
        /// block chosen once up front. Lines without a number get one from the number mask, with
        /// the group passed as its second argument. Lines whose number is taken are skipped and
        /// counted. The result is the number of sheets created, or 0 with `erro` set.
        /// </summary>
        int _CriarDaColagem(string texto, string grupo, out string erro)
        {
            erro = null;
            var linhas = MotorPlano.LerColagem(texto);
            if (linhas.Count == 0) { erro = "Nenhuma linha para criar."; return 0; }
            _CarimboDaNova(out long cid, out string cn, out double cw, out double ch);
            int criadas = 0, puladas = 0, auto = 1; PranchaTela ultima = null;
            foreach (var l in linhas)
            {
                string numero = l.Numero;
                if (string.IsNullOrEmpty(numero))  // sem número: sequência
                    do { numero = MotorPlano.Expandir(_plano?.MascaraNumero ?? "{disc}-{n}", grupo, auto++, ""); }
                    while (_edicao.DonoDoNumero(numero) != null && auto < IMG_2000);
                // This also catches repeats inside the paste itself, because earlier lines are
                // already created by the time later ones are checked.
                if (_edicao.DonoDoNumero(numero) != null) { puladas++; continue; }   // não sobrescreve
                ultima = _edicao.NovaPrancha(numero, l.Nome ?? "", grupo, cid, cn, cw, ch);
                criadas++;
            }
            // Every line was skipped, so nothing changed and no refresh is made.
            if (criadas == 0) { erro = "Todos os números colados já existem."; return 0; }
            if (puladas > 0)
                _avisoTela = puladas + (puladas == 1 ? " linha colada tinha número repetido e ficou de fora" : " linhas coladas tinham número repetido e ficaram de fora");
            // When no line was skipped, the value saved and restored is whatever warning was
            // already showing.
            string aviso = _avisoTela;
            _chaveSel = ultima?.Chave ?? _chaveSel;
            _DepoisDeEditar();
            _avisoTela = aviso;   // sobrevive ao refresh e ao rodapé da tela nova
            _AtualizarRodapeTelaNova();
            return criadas;
        }

        /// <summary>
        /// Returns the distinct system codes of items that sit on a level (`NivelId` &gt;= 0), in
        /// sorted order. `Distinct` is case-sensitive here, while `_CriarUmaPorPavimento` matches
        /// codes ignoring case.
        /// </summary>
        List<string> _SiglasComPlanta()
        {
            return (_allItems ?? new List<PlaceableItem>()).Where(i => i.NivelId >= 0 && !string.IsNullOrEmpty(i.Sigla))
                .Select(i => i.Sigla).Distinct().OrderBy(s => s).ToList();
        }

        /// <summary>Uma prancha por pavimento (nível) que tenha planta livre do sistema: a planta
        /// vai no centro da folha, o número e o nome seguem as máscaras. Devolve quantas criou.</summary>
        int _CriarUmaPorPavimento(string sigla, string grupo, out string erro)
        {
            erro = null;
            if (string.IsNullOrEmpty(sigla)) { erro = "O projeto não tem planta com sistema."; return 0; }
            _CarimboDaNova(out long cid, out string cn, out double cw, out double ch);
            string mascaraN = _plano?.MascaraNumero ?? "{disc}-{n}";
            string mascaraC = _plano?.MascaraNome ?? "PLANTA {disc} - {pav}";
            // Collects every item of the chosen system that sits on a level, matching the code
            // without regard to case.
            var plantas = (_allItems ?? new List<PlaceableItem>()).Where(i => i.NivelId >= 0
                && string.Equals(i.Sigla, sigla, StringComparison.OrdinalIgnoreCase)).ToList();
            int criadas = 0, auto = 1;
            PranchaTela ultima = null;
            // Levels are visited in order of the elevation (`NivelCota`) of their first item.
            foreach (var kv in plantas.GroupBy(i => i.NivelId).OrderBy(gr => gr.First().NivelCota))
            {
                var doNivel = kv.ToList();
                // The chosen view is the first one on the level that has no dependents under it,
                // has no environment according to `ArvoreDeVistas.AmbienteDe`, and is not yet
                // placed on any sheet.
                var escolhida = doNivel.Where(i => !i.EhMaeDeDependentes && string.IsNullOrEmpty(ArvoreDeVistas.AmbienteDe(i, doNivel)))
                    .FirstOrDefault(i => _edicao.OndeEsta(_IdDe(i)) == null);
                // A level with no free view is skipped before `auto` advances, so it uses up no
                // sequence number.
                if (escolhida == null) continue;
                string numero; do { numero = MotorPlano.Expandir(mascaraN, sigla, auto++, kv.First().NivelNome); }
                while (_edicao.DonoDoNumero(numero) != null && auto < IMG_2000);
                if (_edicao.DonoDoNumero(numero) != null) continue;
                // The name uses the same sequence value as the number just accepted, which is
                // `auto - 1`.
                var nome = MotorPlano.Expandir(mascaraC, sigla, auto - 1, kv.First().NivelNome);
                var novaPr = _edicao.NovaPrancha(numero, nome, grupo, cid, cn, cw, ch);
                string keep = _chaveSel; _chaveSel = novaPr.Chave;   // só para a vista nova cair na prancha certa
                // The view is placed at the centre of the sheet with its own paper size, then the
                // default settings are applied to it.
                _AplicarPadraoNaVista(_edicao.ColocarVista(novaPr.Chave, _IdDe(escolhida), escolhida.Name, cw / 2, ch / 2,
                    escolhida.Papel.LarguraMm, escolhida.Papel.AlturaMm, _EhTabela(escolhida)), escolhida);
                _chaveSel = keep;
                ultima = novaPr; criadas++;
            }
            if (criadas == 0) { erro = "Nenhum pavimento com planta livre de " + sigla + "."; return 0; }
            // The last created sheet becomes the selection, and a single refresh covers all new
            // sheets.
            _chaveSel = ultima?.Chave ?? _chaveSel;
            _DepoisDeEditar();
            return criadas;
        }

        /// <summary>Põe, à direita da barra de título da janela, o painel que recebe os botões
        /// do cabeçalho.</summary>
        void _MontarAbasDoCabecalho()
        {
            // Any failure, or a header without a `Grid` child, leaves `_hostAbasCabecalho` null.
            // `_PintarAbasDoCabecalho` then draws nothing.
            try
            {
                var headerBorder = _window?.FindName("headerBar") as Border;
                if (!(headerBorder?.Child is Grid headerGrid)) return;
                _hostAbasCabecalho = new StackPanel { Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, M_S6, 0) };
                Grid.SetColumn(_hostAbasCabecalho, 0);
                headerGrid.Children.Add(_hostAbasCabecalho);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the two header buttons on every call. While the user is in Preferences or
        /// Families, that section's button reads "Pranchas" and returns to "Agrupar"; otherwise it
        /// opens its section.
        /// </summary>
        void _PintarAbasDoCabecalho()
        {
            if (_hostAbasCabecalho == null) return;
            _hostAbasCabecalho.Children.Clear();
            var noFamilias = _secaoAtual == "Familias";
            var emPref = _secaoAtual == SECAO_PREFERENCIAS;
            var bPref = _BotaoPill(emPref ? "Pranchas" : "Preferências", false, null, 12);
            bPref.Padding = new Thickness(20, 6, 20, 6);
            bPref.Margin = new Thickness(0, 0, 6, 0);
            bPref.Tag = "cab-preferencias";
            // Clicks are ignored while `_TelaCoberta` is true.
            bPref.Click += (s, e) => { if (!_TelaCoberta) _TrocarSecao(emPref ? "Agrupar" : SECAO_PREFERENCIAS); };
            _hostAbasCabecalho.Children.Add(bPref);
            var bf = _BotaoPill(noFamilias ? "Pranchas" : "Famílias", false, null, 12);
            bf.Padding = new Thickness(26, 6, 26, 6);
            bf.Tag = "cab-familias";
            bf.Click += (s, e) => { if (!_TelaCoberta) _TrocarSecao(_secaoAtual == "Familias" ? "Agrupar" : "Familias"); };
            _hostAbasCabecalho.Children.Add(bf);
            _AjustarBarraDeDesenho();
        }

        void _LerCarimbosDoProjeto()
        {
            // Lista os carimbos do projeto e mede a folha de cada um. Falha ao listar vira lista
            // vazia; com dados de abertura, as medidas vêm deles.
            try
            {
                // The title block list is loaded only once. The size dictionary, by contrast, is
                // rebuilt on every call.
                if (_carimbosMontar == null)
                    _carimbosMontar = _doc != null ? SheetGenerator.GetTitleBlockSymbols(_doc) : new List<(ElementId, string, string)>();
            }
            catch { _carimbosMontar = new List<(ElementId, string, string)>(); }
            _folhaPorCarimbo = new Dictionary<long, double[]>();
            // With opening data present, its dictionary is used as is and nothing is measured. If
            // that dictionary is null, no sheet sizes are stored.
            if (_abertura != null) { if (_abertura.FolhaPorCarimbo != null) _folhaPorCarimbo = _abertura.FolhaPorCarimbo; return; }
            if (_doc == null) return;
            foreach (var c in _carimbosMontar)
                try
                {
                    var f = MedidorDeFolha.Medir(_doc, c.Item1);
                    // Sizes are keyed by the numeric element id as width and height in mm. A title
                    // block whose measurement fails or returns null is simply left out.
                    if (f != null) _folhaPorCarimbo[ElementIdCompat.ValorId(c.Item1)] = new[] { f.LarguraMm, f.AlturaMm };
                }
                catch { }
        }
        /// <summary>Família : tipo, ou o tipo sozinho quando a família veio em branco.</summary>
        static string _RotuloCarimbo(string familia, string tipo)
        {
            // Example: an empty family with type "A1" gives "A1".
            return string.IsNullOrEmpty(familia) ? tipo : familia + " : " + tipo;
        }
    }
}
