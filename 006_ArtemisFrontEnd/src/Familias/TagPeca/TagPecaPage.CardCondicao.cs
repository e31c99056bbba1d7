/*
 * Builds the condition cards and the filtered family list for the part-tag page, where each
 * condition is a named set of rules that points at a tag family. _condicoes is the ordered source
 * of truth: every add, edit or delete changes it, clears _avisoCondicoes and then calls
 * _RefreshCondicoes. That refresh rebuilds every card from scratch and pushes a live summary to
 * the side panel. Card warnings depend on a condition's position in the list and on the families
 * loaded in _familias, so they are recomputed on each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Familias.Siglas;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Familias.TagPeca
{
    // Condição: conjunto de REGRAS (param + operador + valor + E/OU).

    public partial class TagPecaPage : Artemis.FrontEnd.Familias.ITagPage,
                               IPaginaReaproveitavel,
                               Artemis.FrontEnd.Preferencias.IParteRestauravel
    {
        // categoria da aba de tags de peça
        const BuiltInCategory CATEGORIA_TAG_PECA = BuiltInCategory.OST_PlumbingFixtureTags;

        // ----------------------------------------------------------------
        //  Cores dos avisos dos cartões — par fixo: âmbar ESCURO no tema escuro e
        //  âmbar CLARO no claro.
        // ----------------------------------------------------------------
        static SolidColorBrush _BrAvisoCartao => Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? _BrAmbarEscuro : _BrAmbarClaro;
        /// <summary>
        /// A frozen brush can no longer be changed, which lets WPF share it between elements and
        /// threads without change tracking.
        /// </summary>
        static SolidColorBrush _CongelarBr(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

        // Lê _familias filtrado pela aba de tags de peça e preenche _lstFamilias.
        void _PreencherListaFamilias()
        {
            // Items are appended without clearing, so the list is expected to be empty when this
            // runs.
            if (_lstFamilias == null) return;
            foreach (var f in _familias)
            {
                // A family with no first symbol cannot be checked against the tab category and is
                // left out.
                if (f.PrimeiroSimboloId == null) continue;
                if (!TagMulticategoriaRevit.ServeNaAba(
                        _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol, CATEGORIA_TAG_PECA))
                    continue;
                _lstFamilias.Items.Add(f.Nome);
            }
        }

        // Filtra _lstFamilias pela busca (case-insensitive contains).
        void _FiltrarListaFamilias(string busca)
        {
            if (_lstFamilias == null) return;
            // The list is emptied first, so every call shows only the matches for the current
            // search.
            _lstFamilias.Items.Clear();
            // Whitespace-only text counts as empty, so a search of "  " lists every family that
            // passes the tab filter.
            bool vazio = string.IsNullOrWhiteSpace(busca);
            foreach (var f in _familias)
            {
                // mesma regra de _PreencherListaFamilias
                if (f.PrimeiroSimboloId == null) continue;
                if (!TagMulticategoriaRevit.ServeNaAba(
                        _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol, CATEGORIA_TAG_PECA))
                    continue;
                // Case-insensitive substring match: "tag" matches a name such as "TAG Peça".
                if (vazio || f.Nome.IndexOf(busca, StringComparison.OrdinalIgnoreCase) >= 0)
                    _lstFamilias.Items.Add(f.Nome);
            }
        }

        // ============================================================
        //  condições de aplicação — regras contra parâmetros de instância
        // ============================================================

        // Reconstrói os cartões de condição a partir de _condicoes.
        void _RefreshCondicoes()
        {
            if (_stackCondicoes == null) return;
            // Old cards and their click handlers are discarded, so a card's warning text, which
            // depends on list position, is always recomputed.
            _stackCondicoes.Children.Clear();

            var copia = _condicoes.ToList(); // pro closure de excluir
            foreach (var cond in copia)
                _stackCondicoes.Children.Add(_CriarCardCondicao(cond));

            // Runs after the cards are added and passes the current count of conditions.
            if (_painelSiglas != null)
                _painelSiglas.MostrarCondicoesAnteriores(_stackCondicoes, _condicoes.Count);

            // Fornece o resumo das condições ao vivo pro painel lateral.
            if (_painelSiglas != null)
            {
                var lista = new List<PainelSiglas.CondicaoAnteriorResumo>();
                foreach (var c in _condicoes)
                {
                    // Null entries are skipped here, and null names or tags become empty strings
                    // so the panel never receives null text.
                    if (c == null) continue;
                    lista.Add(new PainelSiglas.CondicaoAnteriorResumo
                    {
                        Nome = c.Nome ?? "", TagFamilia = c.TagFamiliaNome ?? "",
                        Clausulas = CondicoesPecaFabrica.Clausulas(c)
                    });
                }
                _painelSiglas.CondicoesAnteriores = lista;
                // The pending warning is handed over together with the summary, so a mutation that
                // cleared it also clears it in the panel.
                _painelSiglas.AvisoCondicoes = _avisoCondicoes;
            }
        }

        // Card de uma condição: Nome, "Tag: ...", resumo das regras e, se houver, o aviso.
        // Editar/Excluir à direita.
        UIElement _CriarCardCondicao(CondicaoPeca cond)
        {
            bool escuro = ArtemisTheme.IsEscuro;
            // The accent brush depends on the theme at build time; a theme change only shows after
            // the cards are rebuilt.
            var brAccent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(escuro ? "#6FB3FF" : "#1E50A0"));
            // fundo da pílula em REPOUSO casa com o cartão
            var pillBgRest = ArtemisTheme.InputFundoBrush;

            var border = new Border
            {
                Margin          = new Thickness(0, 3, 0, 3),
                Padding         = new Thickness(10, 8, 10, 8),
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
            };
            var grid = new Grid();
            // Col 0: texto do cartão; Col 1: botões Editar/Excluir (grudados à direita).
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The Auto column sizes to the buttons, and the Star column takes the remaining width
            // for the text.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var texts = new StackPanel();
            texts.Children.Add(new TextBlock
            {
                Text = cond.Nome, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
            });
            texts.Children.Add(new TextBlock
            {
                Text = "Tag: " + cond.TagFamiliaNome,
                FontSize = 10, Foreground = brAccent, Margin = new Thickness(0, 2, 0, 0),
            });

            // Resumo das regras.
            string resumo = _ResumoRegras(cond);
            // The Tag value on this TextBlock, like the one on the warning block, lets it be told
            // apart from the other blocks in the same panel.
            texts.Children.Add(new TextBlock
            {
                Text       = resumo,
                FontSize   = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin     = new Thickness(0, 2, 0, 0),
                Tag        = "condicao-resumo",
            });

            // Aviso do CARTÃO: condição encoberta por outra acima, ou tag que não está instalada.
            // Não troca nada aqui; só avisa.
            string avisoCartao = _AvisoDoCartao(cond);
            // The warning block is added only when there is something to report, so a clean card
            // has three lines of text.
            if (avisoCartao != null)
                texts.Children.Add(new TextBlock
                {
                    Text         = avisoCartao,
                    FontSize     = 10,
                    TextWrapping = TextWrapping.Wrap,
                    Margin       = new Thickness(0, 4, 0, 0),
                    Foreground   = _BrAvisoCartao,
                    Tag          = "condicao-aviso",
                });

            Grid.SetColumn(texts, 0);
            grid.Children.Add(texts);

            // Botões à direita, alinhados ao centro vertical.
            var actions = new StackPanel
            {
                Orientation       = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(8, 0, 0, 0),
            };

            // Helper: gera (Button + Border-pill) com hover feito à mão.
            Func<string, string, SolidColorBrush, SolidColorBrush, SolidColorBrush, SolidColorBrush, (Button, Border)> makePill =
                (glyph, label, border, fg, hoverBg, hoverBd) =>
            {
                var btn = new Button
                {
                    Padding         = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background      = Brushes.Transparent,
                    Cursor          = System.Windows.Input.Cursors.Hand,
                    Margin          = new Thickness(0, 0, 6, 0),
                };
                // The visible pill sits inside a transparent, borderless button, so only the
                // pill's brushes show the state.
                var pill = new Border
                {
                    CornerRadius    = new CornerRadius(6),
                    BorderBrush     = border,
                    BorderThickness = new Thickness(1),
                    Background      = pillBgRest,
                    Padding         = new Thickness(10, 5, 10, 5),
                };
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                var icon = new TextBlock
                {
                    Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11, Foreground = fg,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 5, 0),
                };
                var lbl = new TextBlock
                {
                    Text = label, FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = fg,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                content.Children.Add(icon);
                content.Children.Add(lbl);
                pill.Child = content;
                btn.Content = pill;
                // Hover is handled by hand: entering swaps in the hover background and border, and
                // leaving restores the resting background and the border brush passed in.
                btn.MouseEnter += (s, e) => { pill.Background = hoverBg; pill.BorderBrush = hoverBd; };
                btn.MouseLeave += (s, e) => { pill.Background = pillBgRest; pill.BorderBrush = border; };
                return (btn, pill);
            };

            var brEdit       = escuro ? new SolidColorBrush(Color.FromRgb(0x2E, 0x55, 0x8E)) : new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB));
            var brEditFg     = escuro ? (SolidColorBrush)ArtemisTheme.AccentBrush : new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE));
            var brEditHBg    = escuro ? new SolidColorBrush(Color.FromRgb(0x1E, 0x2E, 0x55)) : new SolidColorBrush(Color.FromRgb(0xEE, 0xF4, 0xFF));
            var brEditHBd    = new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE));

            var brDel        = escuro ? new SolidColorBrush(Color.FromRgb(0x6E, 0x2A, 0x2A)) : new SolidColorBrush(Color.FromRgb(0xFC, 0xA5, 0xA5));
            var brDelFg      = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
            var brDelHBg     = escuro ? new SolidColorBrush(Color.FromRgb(0x4A, 0x1F, 0x1F)) : new SolidColorBrush(Color.FromRgb(0xFE, 0xE2, 0xE2));
            var brDelHBd     = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));

            var btnEditar  = makePill("\uE70F", "Editar",  brEdit, brEditFg, brEditHBg, brEditHBd).Item1;
            var btnExcluir = makePill("\uE74D", "Excluir", brDel,  brDelFg,  brDelHBg,  brDelHBd).Item1;
            // Each pill gets a right margin of 6 to space it from the next; the last one drops it
            // so the pair ends flush with the card edge.
            btnExcluir.Margin = new Thickness(0); // último — sem margem à direita

            actions.Children.Add(btnEditar);
            actions.Children.Add(btnExcluir);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);

            border.Child = grid;

            btnEditar.Click += (s, e) =>
            {
                // A null result means the dialog was cancelled, and the list is left untouched.
                var edit = _AbrirDialogCondicao(cond);
                if (edit == null) return;
                // The edited condition replaces the old one in the same slot, keeping its
                // priority; if the old one is no longer in the list, the result is dropped but the
                // cards are still rebuilt.
                int idx = _condicoes.IndexOf(cond);
                if (idx >= 0) _condicoes[idx] = edit;
                _avisoCondicoes = null;
                _RefreshCondicoes();
            };
            // The card keeps the condition it was built for, so deletion targets that object and
            // not a position that may have shifted.
            btnExcluir.Click += (s, e) => { _ExcluirCondicao(cond); };

            return border;
        }

        // Exclui uma condição da lista e atualiza a visualização.
        internal void _ExcluirCondicao(CondicaoPeca cond)
        {
            if (_condicoes == null) return;
            // Only the first matching entry is removed; the warning is cleared because it may no
            // longer apply to the changed list.
            _condicoes.Remove(cond);
            _avisoCondicoes = null;
            _RefreshCondicoes();
        }

        // Abre o editor para uma condição NOVA; adiciona ao fim se confirmado.
        internal bool _NovaCondicao()
        {
            var edit = _AbrirDialogCondicao(null);
            // Returns false on cancel so the caller can tell whether anything changed.
            if (edit == null) return false;
            if (_condicoes == null) _condicoes = new List<CondicaoPeca>();
            // New conditions go to the end, so they come after every existing one when coverage by
            // earlier conditions is checked.
            _condicoes.Add(edit);
            _avisoCondicoes = null;
            _RefreshCondicoes();
            return true;
        }

        // "N regras — E / OU / E e OU" sobre o conjunto de regras da condição.
        // Sem regras → "Sem regras".
        internal static string _ResumoRegras(CondicaoPeca cond)
        {
            int n = (cond == null || cond.Regras == null) ? 0 : cond.Regras.Count;
            if (n == 0) return "Sem regras";
            if (n == 1) return "1 regra";
            bool e = false, ou = false;
            // Starts at index 1 because a rule's connector joins it to the previous rule, so the
            // first rule's connector is never read.
            for (int i = 1; i < n; i++)
            {
                var r = cond.Regras[i];
                // Only a trimmed, case-insensitive "OU" counts as OR; a null rule, a null
                // connector or any other text counts as AND.
                if (r != null && string.Equals((r.Conector ?? "").Trim(), "OU", StringComparison.OrdinalIgnoreCase)) ou = true;
                else e = true;
            }
            // Example: three rules whose connectors at indexes 1 and 2 are "ou" and "E" set both
            // flags, giving "3 regras — E e OU".
            return n + " regras — " + (e && ou ? "E e OU" : ou ? "OU" : "E");
        }

        // Aviso do cartão: a condição é encoberta por outra acima dela, OU a tag dela não está
        // instalada no projeto. Devolve o texto pronto para o cartão ou null se não há pendência.
        internal string _AvisoDoCartao(CondicaoPeca cond)
        {
            if (cond == null || _condicoes == null) return null;

            var avisos = new List<string>();

            // 1) Encoberta por uma condição anterior.
            int idx = _condicoes.IndexOf(cond);
            // idx is the condition's own position, so only conditions before it can cover it; a
            // non-negative result is the index of the covering one.
            int emQue = CondicoesPecaFabrica.EncobertaPor(_condicoes, idx);
            if (emQue >= 0)
            {
                // An unnamed covering condition is named by its 1-based position: index 0 becomes
                // "condição 1".
                var nomeBaixo = string.IsNullOrWhiteSpace(_condicoes[emQue].Nome)
                    ? ("condição " + (emQue + 1)) : _condicoes[emQue].Nome.Trim();
                avisos.Add("Pode não valer: “" + nomeBaixo + "”, acima, também pega estas peças e vem antes.");
            }

            // 2) Tag de fábrica ausente no projeto: avisa só no primeiro cartão que a usa.
            string fam = (cond.TagFamiliaNome ?? "").Trim();
            // The missing-tag warning needs four things: the family list is loaded, the name is a
            // factory extra family, no loaded family has that name, and this card is the first
            // condition using it, so the warning shows on one card only.
            if (_familias != null
                && Artemis.Shared.TagConexaoPadrao.EhFamiliaExtraDeFabrica(fam)
                && !_familias.Any(f => f != null && _MesmoNomeNfc(f.Nome, fam))
                && _condicoes.FindIndex(x => x != null && _MesmoNomeNfc(x.TagFamiliaNome, fam)) == idx)
            {
                avisos.Add("A tag “" + fam + "” não está neste projeto (reinstale o RaltaTix): "
                    + "os cartões com ela não valem e as peças seguem pelas regras de Siglas.");
            }

            // When both warnings apply they are joined with a newline and shown in the single
            // wrapped warning block.
            return avisos.Count > 0 ? string.Join("\n", avisos.ToArray()) : null;
        }

        // Igualdade de nomes normalizada FormC. OrdinalIgnoreCase puro não junta NFC/NFD.
        static bool _MesmoNomeNfc(string a, string b)
        {
            // Null is treated as empty and surrounding spaces are ignored, so null and "  "
            // compare equal to "".
            var x = (a ?? "").Trim();
            var y = (b ?? "").Trim();
            // FormC merges composed and decomposed forms, so an "é" typed as "e" plus a combining
            // accent matches the precomposed "é".
            try { x = x.Normalize(System.Text.NormalizationForm.FormC);
                  y = y.Normalize(System.Text.NormalizationForm.FormC); }
            catch { /* comparação simples */ }
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
