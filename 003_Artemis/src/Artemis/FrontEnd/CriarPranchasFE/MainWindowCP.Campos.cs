/*
 * Builds the properties panel for the element selected on a sheet preview and commits each edit
 * made in it. _RefreshCamposElemento clears the panel, decides whether an editor applies, and then
 * adds a lock button, sheet number and name fields, viewport fields and one row per parameter.
 * Every editor writes through _edicao, then calls _DepoisDeEditar and refreshes either the element
 * tree or the whole parameter panel. The viewport combos share the _sincCamposViewport flag, which
 * is raised while code picks their items so their handlers ignore those changes.
 * _FolhasAfetadasPorParametros compares the edited sheets with the _retrato snapshot and collects
 * the keys of sheets whose fields, number, name or viewports differ.
 */
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using UserControl = System.Windows.Controls.UserControl;

namespace Artemis.FrontEnd.CriarPranchasFE;

#pragma warning disable CA1416
public partial class MainWindowCP
{
    /// <summary>
    /// Rebuilds the panel from scratch for sheet p. Without a sheet or a selected element it shows
    /// the hint instead of the card and stops. Otherwise the sections come in this order: lock,
    /// sheet fields, viewport fields, group note, editable parameters, read-only parameters, then
    /// the empty-state message.
    /// </summary>
    private void _RefreshCamposElemento(PranchaTela? p)
    {
        // Clearing both the field stack and the lock host first keeps controls from the previous
        // selection from lingering when the new one has no editor or no lock.
        _camposElemento.Children.Clear();
        _hostCadeadoElemento!.Child = null;
        var todos = _ElementosNaTela(p);
        var e = _ElementoSelecionado(p, todos);
        _tituloElemento!.Text = e?.Nome ?? "";
        _tituloElemento.ToolTip = e?.Nome;
        // The card and the hint get opposite visibilities, so exactly one of them is shown.
        bool temEditor = p != null && e != null;
        _cartaoPropriedades!.Visibility = temEditor
            ? Visibility.Visible : Visibility.Collapsed;
        _dicaPropriedades!.Visibility = temEditor
            ? Visibility.Collapsed : Visibility.Visible;
        if(!temEditor) return;
        // cadeado de trava: só em elementos do Revit, fora a prancha
        if(e.Categoria != "Prancha" && e.Id >= 0) {
            bool fixo = _ElementoEstaTravado(p, e);
            // The lambda captures this p and e, so the button toggles the element that was shown
            // when the panel was built. The label reflects the lock state at build time.
            var btn = _BotaoCadeado(fixo ? "Travado" : "Solto", fixo,
                                    () => _AlternarTravaDoElemento(p, e),
                                    "cadeado-elemento");
            _hostCadeadoElemento.Child = btn;
        }
        // Both the sheet itself and its title blocks get the sheet number and name fields.
        if(e.Categoria == "Prancha" || e.Categoria == "Carimbos") {
            _CamposDaFolha(p!);
        }
        if(e.Categoria == "Vistas") {
            // sem viewport correspondente na prancha, sem campos de propriedades
            var vista = p?.Vista(e.VistaId);
            if(vista != null) {
                _CamposDoViewport(p!, vista);
            }
        }
        if(!string.IsNullOrEmpty(e.NomeGrupo)) {
            _camposElemento.Children.Add(new TextBlock {
                Text = $"Dentro do grupo {e.NomeGrupo}: só edita o que varia por instância do grupo.",
                FontSize = 10.5,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            });
        }
        // editáveis primeiro; somente leitura ao pé
        var editaveis = e.Parametros.Where(x => !x.SomenteLeitura)
            .OrderBy(x => x.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Both lists are sorted by name with a culture-aware, case-insensitive comparison, so the
        // row order does not depend on the order of e.Parametros.
        var fixos = e.Parametros.Where(x => x.SomenteLeitura)
            .OrderBy(x => x.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
        foreach(var pr in editaveis) {
            _camposElemento.Children.Add(_LinhaCampo(pr.Nome,
                _EditorDoParametro(p!, e, pr), null));
        }
        if(fixos.Count > 0) {
            _camposElemento.Children.Add(new TextBlock {
                Text = "Somente leitura", FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 8, 0, 4),
            });
            foreach(var pr in fixos) {
                // Read-only rows get a tooltip that adds the reason when one exists. For example,
                // a Motivo of "fórmula" turns the tip for "Área" into "Área: fórmula"; with no
                // Motivo the tip is just the name.
                string? dica = string.IsNullOrEmpty(pr.Motivo) ? pr.Nome
                    : $"{pr.Nome}: {pr.Motivo}";
                _camposElemento.Children.Add(_LinhaCampo(pr.Nome,
                    _EditorDoParametro(p!, e, pr), dica));
            }
        }
        // The sheet is excluded because its number and name fields already fill the panel. A
        // negative Id shows the after-saving message; any other Id shows the
        // no-instance-parameters message.
        if(e.Parametros.Count == 0 && e.Categoria != "Prancha") {
            string msg = e.Id < 0 ? "Os parâmetros aparecem depois de gravar."
                : "Sem parâmetros de instância.";
            _camposElemento.Children.Add(new TextBlock {
                Text = msg,
                FontSize = 10.5, FontFamily = M_FONTE,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            });
        }
    }

    /// <summary>
    /// Número e nome da folha, editáveis.
    /// </summary>
    private void _CamposDaFolha(PranchaTela p)
    {
        // A single error line is shared by the number and name boxes and is placed under both.
        // Each successful commit clears it.
        var erro = new TextBlock { FontSize = 10.5, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.StatusErroTextoBrush,
            TextWrapping = TextWrapping.Wrap };

        var numero = _CaixaCampo(p.Numero, "numero-folha");
        // Runs on focus loss and on Enter. When the trimmed text equals p.Numero, it returns
        // early, so leaving the box without editing never calls the engine.
        void IrNumero() {
            string novo = (numero.Text ?? "").Trim();
            if(string.Equals(novo, p.Numero, StringComparison.Ordinal)) return;
            // If the engine refuses, its message goes into the error line and the box shows
            // p.Numero again.
            if(!_edicao!.RenumerarPrancha(p.Chave, numero.Text, out string avisoN)) {
                erro.Text = avisoN;
                numero.Text = p.Numero;  // volta pro que o cadastro tem de verdade
                return;
            }
            erro.Text = "";
            // After a successful rename, the tree is refreshed for p so the new number shows there
            // as well.
            _DepoisDeEditar();
            _RefreshArvoreElementos(p);
        }
        numero.LostFocus += (s, e) => IrNumero();
        // Marking Enter as handled commits the value without the key travelling further, while the
        // box keeps focus.
        numero.KeyDown += (s, e) => { if(e.Key == Key.Return) { e.Handled = true; IrNumero(); } };
        _camposElemento.Children.Add(_LinhaCampo("Número da folha", numero, null));

        var nome = _CaixaCampo(p.Nome, "nome-folha");
        // Follows the same compare, commit, or revert flow as the number, but uses RenomearPrancha
        // and p.Nome.
        void IrNome() {
            if(string.Equals((nome.Text ?? "").Trim(), p.Nome, StringComparison.Ordinal)) return;
            if(!_edicao!.RenomearPrancha(p.Chave, nome.Text, out string avisoR)) {
                erro.Text = avisoR;
                nome.Text = p.Nome;  // volta pro que o cadastro tem de verdade
                return;
            }
            erro.Text = "";
            _DepoisDeEditar();
            _RefreshArvoreElementos(p);
        }
        nome.LostFocus += (s, e) => IrNome();
        nome.KeyDown += (s, e) => { if(e.Key == Key.Return) { e.Handled = true; IrNome(); } };
        _camposElemento.Children.Add(_LinhaCampo("Nome da folha", nome, null));
        _camposElemento.Children.Add(erro);
    }

    /// <summary>
    /// Editor de valor para um parâmetro: caixa de marcar para Sim/Não, lista
    /// para opções e caixa de texto para o resto. Somente leitura fica apagado.
    /// </summary>
    private FrameworkElement _EditorDoParametro(PranchaTela p, ElementoNaFolha e,
        ParametroDeElemento pr)
    {
        // The value arrives as a string and is read according to the parameter type: "1" for a
        // checked yes/no, an option Id for lists, and raw text otherwise. The "param:" tag marks
        // every editor built here.
        string marca = "param:" + pr.Chave;
        string valor = _edicao!.ValorDoParametro(e.Id, pr);
        switch(pr.Tipo) {
        case TipoDeParametro.SimNao: {
            // Only the exact string "1" checks the box; any other value, including an empty one,
            // leaves it unchecked.
            var c = new CheckBox { IsChecked = valor == "1",
                IsEnabled = !pr.SomenteLeitura,
                VerticalAlignment = VerticalAlignment.Center, Tag = marca };
            // The window's CheckBox style is looked up by type. If there is no window or no such
            // style, the default look stays.
            var estilo = _window?.TryFindResource(
                typeof(System.Windows.Controls.CheckBox)) as Style;
            if(estilo != null) c.Style = estilo;
            if(!pr.SomenteLeitura) {
                // One handler serves both Checked and Unchecked and writes "1" or "0" with no
                // display text.
                RoutedEventHandler aoMarcar = (s, ev) => _GravarParametro(p, e, pr,
                    c.IsChecked == true ? "1" : "0", null);
                c.Checked += aoMarcar; c.Unchecked += aoMarcar;
            }
            return c;
        }
        case TipoDeParametro.Lista: {
            var c = new ComboBox { Height = M_S6, FontSize = 11,
                FontFamily = M_FONTE, IsEnabled = !pr.SomenteLeitura, Tag = marca };
            _AplicarEstiloCombo(c);
            c.Padding = new Thickness(6, 2, TITULO_RESERVADO_MM, 2);
            foreach(var o in pr.Opcoes) {
                c.Items.Add(new ComboBoxItem {
                    Content = o.Nome, Tag = o.Id.ToString(CultureInfo.InvariantCulture)
                });
            }
            // If no option matches the stored value, the first option is shown. The
            // SelectionChanged handler is attached only later, so this fallback is not written
            // back.
            if(!_Selecionar(c, valor) && c.Items.Count > 0) c.SelectedIndex = 0;
            if(pr.SomenteLeitura) {
                // Read-only lists are dimmed in addition to being disabled.
                c.Opacity = PROPRIEDADES_TETO;
            }
            else {
                c.SelectionChanged += (s, ev) => {
                    // Writes the selected option's Id together with its name as the displayed
                    // text. An empty string is written when nothing is selected.
                    string sel = (c.SelectedItem is ComboBoxItem ci && ci.Tag is string t)
                        ? t : "";
                    _GravarParametro(p, e, pr, sel,
                        c.SelectedItem is ComboBoxItem ci2 ? ci2.Content as string : null);
                };
            }
            return c;
        }
        default: {
            // A read-only text box returns before any handler is attached, so it never writes.
            var t = _CaixaCampo(valor, marca);
            t.IsEnabled = !pr.SomenteLeitura;
            if(pr.SomenteLeitura) {
                t.Opacity = PROPRIEDADES_TETO;
                return t;
            }
            // Writes on focus loss and on Enter. Unlike the sheet fields, there is no
            // unchanged-value check here, so every focus loss sends the current text.
            void Gravar() => _GravarParametro(p, e, pr, t.Text ?? "", null);
            t.LostFocus += (s, ev) => Gravar();
            t.KeyDown += (s, ev) => {
                if(ev.Key == Key.Return) { ev.Handled = true; Gravar(); }
            };
            return t;
        }
        }
    }

    /// <summary>Grava um parâmetro e refresca a árvore de elementos.</summary>
    private void _GravarParametro(PranchaTela p, ElementoNaFolha e, ParametroDeElemento pr,
        string valor, string? exibido)
    {
        // The element and parameter are passed together with the sheet key. Only the tree is
        // refreshed afterwards; the panel is not rebuilt.
        _edicao!.EditarParametro(p.Chave, e, pr, valor, exibido);
        _DepoisDeEditar();
        _RefreshArvoreElementos(p);
    }

    /// <summary>
    /// Campos da vista: número de detalhe, tipo de viewport (existentes + o que
    /// está na fila), família de título e o liga/desliga do título. Trocar
    /// tipo ou combinação passa pelo engine.
    /// </summary>
    private void _CamposDoViewport(PranchaTela p, VistaNaFolha v)
    {
        // Without a snapshot the list is empty, which disables the type combo.
        var tipos = _retrato?.TiposViewport ?? new List<TipoDeViewport>();
        var atual = tipos.FirstOrDefault(t => t.Id == v.TipoViewportId);
        // A pending new type takes precedence over the current type. When neither exists, the
        // family is -1, which matches no item and leaves the family combo blank; Mostrar defaults
        // to 1.
        long famiAtual = v.NovoTipo?.FamiliaTituloId ?? atual?.FamiliaTituloId ?? -1;
        int mostrarAtual = v.NovoTipo?.MostrarTitulo ?? atual?.MostrarTitulo ?? 1;

        // sigla da vista: o engine recusa com uma mensagem
        var tsig = _CaixaCampo(v.NumeroDetalhe, "sigla-vp");
        var errSig = new TextBlock { FontSize = 10.5, FontFamily = M_FONTE,
            Foreground = ArtemisTheme.StatusErroTextoBrush, TextWrapping = TextWrapping.Wrap };
        void IrSig() {
            // Both sides are trimmed and null counts as empty, so an unchanged sigla never reaches
            // the engine.
            if(string.Equals((tsig.Text ?? "").Trim(), (v.NumeroDetalhe ?? "").Trim(),
                StringComparison.Ordinal)) return;
            // Returns null on success or a message on refusal. On refusal the box reverts to
            // v.NumeroDetalhe; on success only _DepoisDeEditar runs, with no tree refresh.
            string er = _edicao!.DefinirNumeroDetalhe(p.Chave, v.VistaId, tsig.Text);
            errSig.Text = er ?? "";
            if(er != null) { tsig.Text = v.NumeroDetalhe; return; }
            _DepoisDeEditar();
        }
        tsig.LostFocus += (s, e) => IrSig();
        tsig.KeyDown += (s, e) => { if(e.Key == Key.Return) { e.Handled = true; IrSig(); } };
        _camposElemento.Children.Add(_LinhaCampo("Sigla (detalhe)", tsig, null));
        _camposElemento.Children.Add(errSig);

        var cTipo = new ComboBox { Height = M_S6, FontSize = 11,
            FontFamily = M_FONTE, Tag = "vp-tipo",
            IsEnabled = tipos.Count > 0 };
        _AplicarEstiloCombo(cTipo);
        cTipo.Padding = new Thickness(6, 2, TITULO_RESERVADO_MM, 2);
        // The pending type is listed first with the tag "novo" so that it appears selected. That
        // tag does not parse as a number, so re-choosing it triggers no change.
        if(v.NovoTipo != null) {
            cTipo.Items.Add(new ComboBoxItem {
                Content = $"{v.NovoTipo.Nome} (novo)", Tag = "novo" });
        }
        foreach(var t in tipos) {
            cTipo.Items.Add(new ComboBoxItem {
                Content = t.Nome, Tag = t.Id.ToString(CultureInfo.InvariantCulture),
                ToolTip = t.FamiliaTituloNome,
            });
        }
        // The flag is set while the starting item is chosen so that the handlers skip this
        // programmatic selection.
        _sincCamposViewport = true;
        if(!_Selecionar(cTipo, v.NovoTipo != null ? "novo"
            : v.TipoViewportId.ToString(CultureInfo.InvariantCulture))) {
            // tipo fora da lista: deixa em branco, não troca sem querer
            cTipo.SelectedIndex = -1;
        }
        _sincCamposViewport = false;
        cTipo.SelectionChanged += (s, e) => {
            if(_sincCamposViewport) return;
            // An empty selection or the "novo" item fails to parse, and the handler does nothing.
            if(!long.TryParse((cTipo.SelectedItem as ComboBoxItem)?.Tag as string,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) return;
            var t = tipos.FirstOrDefault(x => x.Id == id);
            if(t == null) return;
            // After the type is swapped, the whole panel is rebuilt so the family and Mostrar
            // combos show the new type's values.
            _edicao!.TrocarTipoViewport(p.Chave, v.VistaId, t);
            _DepoisDeEditar();
            _RefreshPainelParametros();
        };
        _camposElemento.Children.Add(_LinhaCampo("Tipo de viewport", cTipo, null));

        var usarTipo = _BotaoGhost("Usar como padrão", null, () => _UsarComoPadrao(v), false);
        usarTipo.HorizontalAlignment = HorizontalAlignment.Right;
        usarTipo.Tag = "usar-padrao-vp";
        usarTipo.ToolTip = "Guarda este tipo para as vistas deste tipo que entrarem";
        _camposElemento.Children.Add(usarTipo);

        var familias = _retrato?.FamiliasTitulo ?? new List<FamiliaDeTitulo>();
        var cFam = new ComboBox { Height = M_S6, FontSize = 11,
            FontFamily = M_FONTE, Tag = "vp-familia",
            IsEnabled = familias.Count > 0 };
        _AplicarEstiloCombo(cFam);
        cFam.Padding = new Thickness(6, 2, TITULO_RESERVADO_MM, 2);
        foreach(var f in familias) {
            cFam.Items.Add(new ComboBoxItem { Content = f.Nome,
                Tag = f.Id.ToString(CultureInfo.InvariantCulture), ToolTip = f.Nome });
        }
        _sincCamposViewport = true;
        // A family of -1, or one missing from the list, leaves the combo with no selection.
        if(!_Selecionar(cFam, famiAtual.ToString(CultureInfo.InvariantCulture)))
            cFam.SelectedIndex = -1;
        _sincCamposViewport = false;
        _camposElemento.Children.Add(_LinhaCampo("Família de título", cFam, null));

        var cMos = new ComboBox { Height = M_S6, FontSize = 11,
            FontFamily = M_FONTE, Tag = "vp-mostrar" };
        _AplicarEstiloCombo(cMos);
        cMos.Padding = new Thickness(6, 2, TITULO_RESERVADO_MM, 2);
        // Items are added in the order 1, 0, 2; their labels come from
        // CombinacaoDeViewport.NomeDoMostrar.
        foreach(int m in new[] { 1, 0, 2 }) {
            cMos.Items.Add(new ComboBoxItem {
                Content = CombinacaoDeViewport.NomeDoMostrar(m),
                Tag = m.ToString(CultureInfo.InvariantCulture) });
        }
        _sincCamposViewport = true;
        // The result is ignored, so a value outside these three leaves the combo unselected.
        _Selecionar(cMos, mostrarAtual.ToString(CultureInfo.InvariantCulture));
        _sincCamposViewport = false;
        _camposElemento.Children.Add(_LinhaCampo("Mostrar título", cMos, null));

        // avisa o efeito da troca antes do clique, que o tipo mexe num bloco
        // compartilhado pelas vistas que o usam
        string? aviso = null;
        // The text chooses singular or plural from the usage count. For example, 1 gives "vista
        // que o usa" and 3 gives "vistas que o usam"; 0 also takes the plural form.
        if(v.NovoTipo != null) {
            var baseT = tipos.FirstOrDefault(t => t.Id == v.NovoTipo.BaseId);
            int usos = _edicao!.UsosDoTipo(v.NovoTipo.BaseId);
            aviso = "Nenhum tipo tem esta combinação. Ao gravar, cria o tipo "
                    + v.NovoTipo.Nome + " copiando " + (baseT?.Nome ?? "o atual")
                    + "; " + (baseT?.Nome ?? "ele")
                    + " continua igual nas " + usos + (usos == 1 ? " vista que o usa." : " vistas que o usam.");
        } else if(atual != null) {
            int usos = _edicao!.UsosDoTipo(atual.Id);
            aviso = "Família e Mostrar são do tipo, usado por " + usos
                    + (usos == 1 ? " vista" : " vistas")
                    + ". Mudar aqui troca só esta vista de tipo, ou cria um tipo novo.";
        }
        if(aviso != null) {
            _camposElemento.Children.Add(new TextBlock {
                Text = aviso, FontSize = 10.5, FontFamily = M_FONTE,
                Foreground = v.NovoTipo != null
                    ? ArtemisTheme.MarcaAssociadaBrush
                    : ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 8), Tag = "vp-aviso",
            });
        }

        // One handler serves both the family and Mostrar combos, and each change sends the current
        // pair of values to CombinarViewport.
        SelectionChangedEventHandler aplicar = (s, e) => {
            if(_sincCamposViewport) return;
            // sem família escolhida, Mostrar volta ao que era e a tela avisa
            var itemFam = cFam.SelectedItem as ComboBoxItem;
            // If Mostrar changes while no family is selected, Mostrar is set back under the flag
            // so the reset does not re-enter this handler, and the footer explains why.
            if(itemFam == null && s == cMos) {
                _sincCamposViewport = true;
                _Selecionar(cMos, mostrarAtual.ToString(CultureInfo.InvariantCulture));
                _sincCamposViewport = false;
                _avisoTela = "Este tipo não tem família de título: escolha uma antes de mudar Mostrar título";
                _AtualizarRodapeTelaNova();
                return;
            }
            // A family change that leaves no family selected, or a tag that cannot be read, ends
            // here without any edit.
            if(itemFam == null || !long.TryParse(itemFam.Tag as string,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out long fam)) return;
            if(!int.TryParse((cMos.SelectedItem as ComboBoxItem)?.Tag as string,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int mostrar)) return;
            // Sends both the family Id and its name together with the Mostrar value, then rebuilds
            // the panel so the type warning is updated.
            _edicao!.CombinarViewport(p.Chave, v.VistaId, fam,
                itemFam.Content as string, mostrar);
            _DepoisDeEditar();
            _RefreshPainelParametros();
        };
        cFam.SelectionChanged += aplicar;
        cMos.SelectionChanged += aplicar;
    }

    /// <summary>
    /// Folhas afetadas pelas edições: as dos campos de elemento e as que, frente
    /// ao retrato, mudaram de número, nome ou de viewport (tipo, sigla ou
    /// posição do título).
    /// </summary>
    private HashSet<string> _FolhasAfetadasPorParametros()
    {
        // Starts with the sheets touched by element field edits; because this is a set, repeated
        // keys collapse into one.
        var afetadas = new HashSet<string>(_edicao!.CamposDeElemento.Select(c => c.ChaveFolha));
        foreach(var prancha in _edicao.Pranchas) {
            // New and deleted sheets, and sheets missing from the snapshot, can only enter the set
            // through field edits.
            if(prancha.Nova || prancha.Apagada) continue;
            var folhaDoRetrato = _retrato?.Folha(prancha.Chave);
            if(folhaDoRetrato == null) continue;  // fora do retrato
            // A changed number or name is enough to mark the sheet, so the viewport checks are
            // skipped for it.
            if(folhaDoRetrato.Numero != prancha.Numero
                || folhaDoRetrato.Nome != prancha.Nome) {
                afetadas.Add(prancha.Chave);
                continue;
            }
            foreach(var vista in prancha.Vistas) {
                var daFolha = folhaDoRetrato.Vistas.FirstOrDefault(v => v.VistaId == vista.VistaId);
                // Viewports that are not in the snapshot for this sheet do not count as changes.
                if(daFolha == null) continue;  // vista nova desta folha
                // A pending new type always counts as a change. Title positions allow a tolerance
                // of 0.05: for example, 10.00 against 10.04 counts as the same, while 10.00
                // against 10.06 counts as changed.
                bool mesmoEsquema = vista.NovoTipo == null
                    && vista.TipoViewportId == daFolha.TipoViewportId
                    && (vista.NumeroDetalhe ?? "") == (daFolha.NumeroDetalhe ?? "")
                    && Math.Abs(vista.TituloRelXMm - daFolha.TituloRelXMm) <= 0.05
                    && Math.Abs(vista.TituloRelYMm - daFolha.TituloRelYMm) <= 0.05;
                // The loop stops at the first differing viewport because the sheet is already
                // marked.
                if(!mesmoEsquema) { afetadas.Add(prancha.Chave); break; }
            }
        }
        return afetadas;
    }
}
#pragma warning restore CA1416
