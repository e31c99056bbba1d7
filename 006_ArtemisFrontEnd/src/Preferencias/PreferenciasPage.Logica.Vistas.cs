using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Preferencias
{
    public partial class PreferenciasPage
    {
        // ---------------------------------------------------------------------
        // Faixa — estado, aplicação e confirmação
        // ---------------------------------------------------------------------

        /// <summary>Estado das duas caixas de uma faixa.</summary>
        internal FaixaVistaDialog.Entrada _EntradaFaixa(DisciplinaVistaDef d, string tipo, string rotulo)
        {
            // Only these two row types have a hidden cut box. Other types show the default cut
            // value as a fixed reference.
            bool temCorte = tipo == "planta" || tipo == "depend";
            TextBox txtCorte = temCorte
                ? _OcultoFaixa(d, tipo, "corte") : null;
            return new FaixaVistaDialog.Entrada
            {
                Tipo = tipo,
                Rotulo = rotulo,
                Topo = _LerOculto(_OcultoFaixa(d, tipo, "topo"),
                                  d.FaixaPadrao("topo")),
                Base = _LerOculto(_OcultoFaixa(d, tipo, "base"),
                                  d.FaixaPadrao("base")),
                Corte = temCorte
                    ? _LerOculto(txtCorte, d.FaixaPadrao("corte"))
                    : d.FaixaPadrao("corte"),

                TopoRef = DisciplinasVista.NormalizarTopoRef(
                    _OcultoFaixa(d, tipo, "topo_ref")?.Text),
                BaseRef = DisciplinasVista.NormalizarBaseRef(
                    _OcultoFaixa(d, tipo, "base_ref")?.Text),

                PadraoTopo = d.FaixaPadrao("topo"),
                PadraoBase = d.FaixaPadrao("base"),
                PadraoCorte = d.FaixaPadrao("corte")
            };
        }

        /// <summary>
        /// Grava no estado oculto as caixas que o usuário mudou no diálogo.
        /// Só grava o que de fato mudou.
        /// </summary>
        internal void _AplicarResultadoFaixa(DisciplinaVistaDef d, string tipo,
            FaixaVistaDialog.Entrada antes, FaixaVistaDialog.Resultado r)
        {
            // A null result or a null entry changes nothing.
            if (antes == null || r == null) return;

            Action<string, double, double> numero = (qual, v0, v1) =>
            {
                // Unchanged numbers are not written. This keeps a field that was only showing the
                // default from becoming its own stored value.
                if (!FaixaVistaLogica.Mudou(v0, v1)) return;
                TextBox txt = _OcultoFaixa(d, tipo, qual);
                if (txt != null) txt.Text = FaixaVistaLogica.Formatar(v1);
            };
            Action<string, string, string> referencia = (qual, r0, r1) =>
            {
                // A reference is written only if it differs ignoring case and is not empty. An
                // empty result keeps the current reference.
                if (string.Equals(r0, r1, StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrEmpty(r1)) return;
                TextBox txt = _OcultoFaixa(d, tipo, qual);
                if (txt != null) txt.Text = r1;
            };

            numero("topo", antes.Topo, r.Topo);
            numero("base", antes.Base, r.Base);
            // Only rows that have a cut plane ("planta" and "depend") store a cut value. For other
            // rows the dialog's cut value is ignored.
            if (antes.TemCorte)
                numero("corte", antes.Corte, r.Corte);

            referencia("topo_ref", antes.TopoRef, r.TopoRef);
            referencia("base_ref", antes.BaseRef, r.BaseRef);
        }

        /// <summary>Abre o diálogo da faixa e aplica o que foi mudado.</summary>
        private void _AbrirFaixaVista(DisciplinaVistaDef d, string tipo, string rotulo)
        {
            FaixaVistaDialog.Entrada antes = _EntradaFaixa(d, tipo, rotulo);
            FaixaVistaDialog.Resultado r = FaixaVistaDialog.Editar(Window.GetWindow(_conteudoArea), antes);
            _AplicarResultadoFaixa(d, tipo, antes, r);
        }

        /// <summary>O valor salvo, ou o padrão se nada foi salvo para a chave.</summary>
        private string _SalvoOu(string chave, string padrao)
        {
            string salvo;
            // The saved value wins even when it is an empty string.
            return _valoresSalvos.TryGetValue(chave, out salvo) ? salvo : padrao;
        }

        /// <summary>
        /// Registra o par controle→valor de uma chave herdada, se ela ainda
        /// estiver sem valor próprio. Chave com valor salvo sai do registro.
        /// </summary>
        private void _RegistrarHerdadaElevacao(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return;
            // Once a key has a saved value it leaves the registry, so its source no longer
            // overwrites it.
            if (_valoresSalvos.ContainsKey(chave)) { _herdadasElevacao.Remove(chave); return; }

            object ctrl = null;
            string esperado = null;
            TextBox txt;
            ComboBox cmb;
            if (_textFields.TryGetValue(chave, out txt) && txt != null)
            {
                ctrl = txt;
                esperado = txt.Text ?? "";
            }
            else if (_comboFields.TryGetValue(chave, out cmb) && cmb != null)
            {
                ctrl = cmb;
                esperado = _ValorComboAtual(cmb) ?? "";
            }
            // Keys with no text or combo control are not registered and so can never be mirrored.
            if (ctrl == null) return;

            KeyValuePair<object, string> antes;
            // If the same control is already registered, the value recorded first is kept.
            // Re-registering it would adopt a user edit as the inherited value.
            if (_herdadasElevacao.TryGetValue(chave, out antes) && antes.Key == ctrl) return;
            _herdadasElevacao[chave] = new KeyValuePair<object, string>(ctrl, esperado);
        }

        /// <summary>
        /// Acompanha a caixa de origem e leva o valor à caixa de elevação
        /// correspondente, transformado no caminho, enquanto a elevação
        /// ainda estiver herdada.
        /// </summary>
        private void _EspelharCorteNaElevacao(string chaveCorte, string chaveElev,
            Func<string, string> transformar = null)
        {
            object ctrlC = null;
            TextBox txtC; ComboBox cmbC;
            if (_textFields.TryGetValue(chaveCorte, out txtC) && txtC != null) ctrlC = txtC;
            else if (_comboFields.TryGetValue(chaveCorte, out cmbC) && cmbC != null) ctrlC = cmbC;
            // Without a source control, nothing is subscribed for this pair.
            if (ctrlC == null) return;

            // Uma ligação por caixa de origem: evita assinar o evento de novo
            // quando a tela é montada outra vez.
            if (!_espelhosElevacao.Add(ctrlC)) return;

            Action seguir = () =>
            {
                try
                {
                    // The check runs on every source change. After the user edits the elevation
                    // box, mirroring stops for good for that control.
                    if (!_ElevacaoAindaHerdada().Contains(chaveElev)) return;

                    string bruto = ctrlC is TextBox ? (((TextBox)ctrlC).Text ?? "")
                                                    : (_ValorComboAtual((ComboBox)ctrlC) ?? "");
                    // A transform that returns null is treated as an empty string.
                    string valor = transformar != null ? (transformar(bruto) ?? "") : bruto;

                    object ctrlE = null;
                    TextBox txtE; ComboBox cmbE;
                    if (_textFields.TryGetValue(chaveElev, out txtE) && txtE != null)
                    {
                        ctrlE = txtE;
                        if (txtE.Text != valor) txtE.Text = valor;
                    }
                    else if (_comboFields.TryGetValue(chaveElev, out cmbE) && cmbE != null)
                    {
                        ctrlE = cmbE;
                        if (cmbE.Text != valor) cmbE.Text = valor;
                    }
                    // The newly written text becomes the expected value. Without this, the next
                    // source change would see a mismatch and treat the field as edited by the
                    // user.
                    if (ctrlE != null)
                        _herdadasElevacao[chaveElev] = new KeyValuePair<object, string>(ctrlE, valor);

                    // Caixa com chips: remonta os chips e registra o texto
                    // resultante como o valor herdado.
                    NomeChipsCtrl chips;
                    if (txtE != null && _chipFields.TryGetValue(chaveElev, out chips)
                        && chips.HiddenTb == txtE)
                    {
                        chips.Tokens = NomeChipsCtrl.ParsearPadrao(valor, chips.TiposDisponiveis);
                        chips.Renderizar();
                        // Rendering the chips can rewrite the hidden text, so the resulting text
                        // is recorded instead of the raw value. Otherwise the field would stop
                        // counting as inherited.
                        _herdadasElevacao[chaveElev] =
                            new KeyValuePair<object, string>(ctrlE, txtE.Text);
                    }
                }
                catch {}
            };

            var txtOrigem = ctrlC as TextBox;
            if (txtOrigem != null)
                txtOrigem.TextChanged += (s, e) => seguir();
            else
                ((ComboBox)ctrlC).AddHandler(TextBoxBase.TextChangedEvent,
                    new TextChangedEventHandler((s, e) => seguir()));
        }

        /// <summary>
        /// As chaves de elevação que ainda acompanham a origem: sem valor salvo
        /// e com o controle mostrando exatamente o valor registrado.
        /// </summary>
        internal HashSet<string> _ElevacaoAindaHerdada()
        {
            // Key lookup ignores case, while the value comparison below does not.
            var lista = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, KeyValuePair<object, string>> par in _herdadasElevacao)
            {
                // A key that already has a saved value of its own never counts as inherited, even
                // if its control still shows the recorded text.
                if (_valoresSalvos.ContainsKey(par.Key)) continue; // já tem valor próprio

                string esperado = null;
                TextBox txt;
                ComboBox cmb;
                // The control must be the same instance that was recorded. After the screen is
                // rebuilt, a new control does not match until it is registered again.
                if (_textFields.TryGetValue(par.Key, out txt) && ReferenceEquals(txt, par.Value.Key))
                    esperado = txt.Text ?? "";
                else if (_comboFields.TryGetValue(par.Key, out cmb) && ReferenceEquals(cmb, par.Value.Key))
                    esperado = _ValorComboAtual(cmb) ?? "";
                // The comparison is ordinal, so any edit to the elevation control, even a change
                // of letter case, ends the inheritance. The key is then no longer copied from its
                // source.
                if (esperado != null && string.Equals(esperado, par.Value.Value, StringComparison.Ordinal))
                    lista.Add(par.Key);
            }
            return lista;
        }

        /// <summary>
        /// O tipo de modelo equivalente a uma linha: a linha "planta" usa o
        /// modelo da "prancha"; as demais usam o próprio tipo.
        /// </summary>
        private static string _TipoModeloDaLinha(string tipo)
        {
            return tipo == "planta" ? "prancha" : tipo;
        }

        /// <summary>Estado de uma aba de vínculos, para o diálogo.</summary>
        internal VinculosVistaDialog.Entrada _EntradaVinculos(DisciplinaVistaDef d, string tipo, string rotulo,
            List<ItemVinculo> noModelo = null, bool? controla = null)
        {
            string chave = d.ChaveVinculos(tipo);
            RegrasVinculos fabrica;
            RegrasVinculos regras = _RegrasPendentes(chave, tipo, out fabrica);

            bool cv = false, cad = false;
            // When the caller already knows whether the template controls links, the document is
            // not queried and the CAD flag stays false.
            if (controla.HasValue)
            {
                cv = controla.Value;
            }
            else
            {
                string simbolo;
                // The template currently chosen in the combo takes priority over the stored one,
                // so the answer follows unsaved edits. A "planta" row looks at the "prancha"
                // template.
                if (!_comboFields.TryGetValue(d.ChaveTemplate(_TipoModeloDaLinha(tipo)), out ComboBox tmpl))
                    simbolo = d.Template(_TipoModeloDaLinha(tipo));
                else
                    simbolo = _ValorComboAtual(tmpl);
                VinculosVistaDialog.ModeloControlaVinculos(_doc, simbolo, out cv, out cad);
            }

            return new VinculosVistaDialog.Entrada
            {
                Tipo = tipo,
                Rotulo = rotulo,
                Regras = regras,
                Padrao = RegrasVinculosVista.FabricaPura(d.Sigla, tipo),
                NoModelo = noModelo ?? VinculosVistaDialog.ItensDoModelo(_doc),
                ModeloControla = cv,
                ModeloControlaCad = cad
            };
        }

        /// <summary>
        /// As regras válidas para uma chave: o que está na caixa oculta e, na
        /// falta, o que está salvo. Tipos com fallback herdam as regras do tipo
        /// base quando não têm valor próprio.
        /// </summary>
        private RegrasVinculos _RegrasPendentes(string chave, string tipo, out RegrasVinculos fabrica)
        {
            string fabricaH = null, fabricaO = null;
            // If reading the config fails, both factory overrides stay null and FabricaDe gets
            // nulls instead.
            try
            {
                fabricaH = ArtemisConfig.GetRaw("cv_3d_vinculo_transparencia", null);
                fabricaO = ArtemisConfig.GetRaw("cv_3d_ocultar_importacoes", null);
            }
            catch {}

            string sigla = RegrasVinculosVista.SiglaDaChave(chave, tipo);
            fabrica = RegrasVinculosVista.FabricaDe(sigla, tipo, fabricaH, fabricaO);

            // An existing hidden box wins even when its text is empty. The saved value is used
            // only when no box was created for the key.
            string salvo = _textFields.TryGetValue(chave, out TextBox txt) && txt != null
                ? txt.Text
                : (_valoresSalvos.ContainsKey(chave) ? _valoresSalvos[chave] : null);

            // Tipo com fallback: a base de comparação passa a ser o tipo base,
            // e sem valor próprio vale o que o tipo base tem.
            string fallback = DisciplinaVistaDef.TipoFallback(tipo);
            if (fallback != null)
            {
                // The key is assumed to end with the type name. That suffix is cut off and the
                // fallback type is appended, so a key formed as prefix + tipo becomes prefix +
                // fallback. The call then recurses on the fallback type, which only ends if the
                // fallback chain ends.
                string chaveFallback = chave.Substring(0, chave.Length - tipo.Length) + fallback;
                RegrasVinculos fabricaF;
                RegrasVinculos regrasF = _RegrasPendentes(chaveFallback, fallback, out fabricaF);
                // From here on, the baseline for comparison is the fallback type's resolved rules,
                // not the factory rules. ValorParaGravar therefore records differences from the
                // base type.
                fabrica = regrasF;
                // A blank own value means the type has no rules of its own, so it inherits the
                // base type's rules unchanged.
                if (string.IsNullOrWhiteSpace(salvo))
                    return regrasF;
            }

            RegrasVinculos regras = RegrasVinculosVista.Resolver(
                salvo, sigla, tipo, fabricaH, fabricaO, out _);
            return regras;
        }

        /// <summary>Volta o que o diálogo montou para a chave oculta, se mudou.</summary>
        internal void _AplicarResultadoVinculos(DisciplinaVistaDef d, string tipo, RegrasVinculos r)
        {
            if (r == null) return;

            string chave = d.ChaveVinculos(tipo);
            RegrasVinculos fabrica;
            RegrasVinculos regras = _RegrasPendentes(chave, tipo, out fabrica);
            // Rules equal to the pending ones are not written, so opening and confirming the
            // dialog leaves the key untouched.
            if (RegrasVinculosVista.Iguais(regras, r, tipo)) return;

            string valor = RegrasVinculosVista.ValorParaGravar(r, fabrica, tipo);
            // The key is registered before the text is set.
            _RegistrarChave(chave);
            // With no visible box for the key, a collapsed box is created to hold the value. That
            // way it is stored like any other text field.
            if (!_textFields.TryGetValue(chave, out TextBox alvo) || alvo == null)
            {
                alvo = new TextBox { Visibility = Visibility.Collapsed };
                _textFields[chave] = alvo;
            }
            alvo.Text = valor;
        }

        /// <summary>Abre a caixa de vínculos da linha e aplica o que o usuário montou.</summary>
        private void _AbrirVinculosVista(DisciplinaVistaDef d, string tipo, string rotulo)
        {
            VinculosVistaDialog.Entrada antes = _EntradaVinculos(d, tipo, rotulo);
            RegrasVinculos r = VinculosVistaDialog.Editar(Window.GetWindow(_conteudoArea), antes);
            _AplicarResultadoVinculos(d, tipo, r);
        }

        // ---------------------------------------------------------------------
        // Editor de vistas — visual (parte 2): botão de linha, estado do
        // dependente, ícone de menu e disciplinas.
        // ---------------------------------------------------------------------

        /// <summary>
        /// Botão de linha da tabela: glifo na cor de link do tema seguido do texto,
        /// com véu escuro ao passar o mouse.
        /// </summary>
        private static Button _BotaoLinhaTabela(string glifo, string texto)
        {
            var linha = new StackPanel { Orientation = Orientation.Horizontal };
            linha.Children.Add(new Path
            {
                Data = Geometry.Parse(glifo),
                Stroke = ArtemisTheme.AcaoLinkBrush,
                StrokeThickness = 1.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Stretch = Stretch.None,
                Width = 12, Height = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            linha.Children.Add(new TextBlock
            {
                Text = texto,
                VerticalAlignment = VerticalAlignment.Center
            });

            var botao = new Button
            {
                Content = linha,
                Height = 20,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(6, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = ArtemisTheme.FundoCardBrush,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Focusable = true
            };
            // If the XAML fails to parse, the button keeps the default WPF template with the same
            // colours.
            try
            {
                botao.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                    "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                    "<Grid><Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='6' Padding='{TemplateBinding Padding}' TextElement.Foreground='{TemplateBinding Foreground}'>" +
                    "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
                    "<Border x:Name='veu' CornerRadius='6' Background='#14000000' Opacity='0' IsHitTestVisible='False'/>" +
                    "</Grid>" +
                    "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='veu' Property='Opacity' Value='1'/></Trigger></ControlTemplate.Triggers>" +
                    "</ControlTemplate>");
            }
            catch {}
            return botao;
        }

        /// <summary>
        /// Desabilita o botão de vínculos do dependente enquanto ele segue a
        /// planta baixa.
        /// </summary>
        private void _AplicarEstadoDependente()
        {
            Button botao = _btnVincDepend;
            if (botao == null) return;

            CheckBox chk;
            // A missing checkbox or an indeterminate state counts as not following, so the button
            // stays enabled.
            bool segue = _toggleFields.TryGetValue(CHAVE_SUB_DEPENDENTE, out chk) && chk != null
                && chk.IsChecked.GetValueOrDefault();
            botao.IsEnabled = !segue;
            botao.Opacity = segue ? 0.42 : 1.0;
            botao.ToolTip = segue ? "Segue a Planta Baixa" : null;
            // The tooltip explaining why the button is disabled only appears because showing on
            // disabled elements is turned on.
            ToolTipService.SetShowOnDisabled(botao, true);
        }

        /// <summary>Reaplica o estado do dependente quando a caixa muda.</summary>
        private void _AoTrocarDependente(object sender, RoutedEventArgs e)
        {
            _AplicarEstadoDependente();
        }

        /// <summary>Ícone de menu do cabeçalho, desenhado com três pontos.</summary>
        private static Path _IconeMenu(Brush cor)
        {
            // pontos em Y nas alturas (6,2.2)(6,6)(6,9.8)
            return new Path
            {
                Data = Geometry.Parse("M 6,2.2 m -1.1,0 a 1.1,1.1 0 1,0 2.2,0 a 1.1,1.1 0 1,0 -2.2,0 M 6,6 m -1.1,0 a 1.1,1.1 0 1,0 2.2,0 a 1.1,1.1 0 1,0 -2.2,0 M 6,9.8 m -1.1,0 a 1.1,1.1 0 1,0 2.2,0 a 1.1,1.1 0 1,0 -2.2,0"),
                Fill = cor, Stroke = null, Stretch = Stretch.None,
                Width = 12, Height = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>Cria uma disciplina nova no estado oculto.</summary>
        private void _CriarDisciplina()
        {
            DisciplinaVistaDef nova = DisciplinaDialog.Criar(Window.GetWindow(_conteudoArea), _Discs());
            if (nova == null) return;
            // Add the new discipline to the list before saving the order, so its code is included
            // in "disc_ordem".
            _Discs().Add(nova);
            _GravarMetaDisciplina(nova);
            _GravarOrdem();
            _discSel = nova.Sigla;
            // Switching the section rebuilds the screen. The selection set above makes the new
            // discipline the open one.
            _TrocarSecao("Vistas"); // a tela redesenha com a disciplina nova
        }

        /// <summary>Edita uma disciplina no estado oculto.</summary>
        private void _EditarDisciplina(DisciplinaVistaDef d)
        {
            if (!DisciplinaDialog.Editar(Window.GetWindow(_conteudoArea), d, _Discs())) return;
            // A successful edit rewrites name, colour and description but not the order.
            _GravarMetaDisciplina(d);
            _discSel = d.Sigla;
            _TrocarSecao("Vistas");
        }

        /// <summary>Remove uma disciplina no estado oculto — as vistas dela no projeto ficam como estão.</summary>
        private void _RemoverDisciplina(DisciplinaVistaDef d)
        {
            // Protected disciplines cannot be removed, and no confirmation is shown for them.
            if (d.Protegida) return;
            var res = DialogHelper.Confirmar("Remover disciplina",
                "Remover a disciplina \"" + d.Nome + "\" (" + d.Sigla + ")?\n\nOs modelos de vista, a nomenclatura e as faixas dela serão apagados das preferências ao salvar. As vistas já criadas no projeto não são afetadas.",
                "Confirmar", "Cancelar", false, Window.GetWindow(_conteudoArea));
            if (!res) return;
            // Every entry with the same code is removed, not just this instance.
            _Discs().RemoveAll(x => x.Sigla == d.Sigla);
            // Its keys are only marked here. Stored preferences are deleted when the user saves.
            _MarcarParaRemover(d.TodasAsChaves());
            _GravarOrdem();
            // The selection is cleared only if it pointed at the removed discipline.
            if (_discSel == d.Sigla) _discSel = null;
            _TrocarSecao("Vistas");
        }

        /// <summary>Grava nome, cor e descrição da disciplina no estado oculto.</summary>
        private void _GravarMetaDisciplina(DisciplinaVistaDef d)
        {
            _RegistrarExtra(d.ChaveMeta("nome"), d.Nome);
            _RegistrarExtra(d.ChaveMeta("cor"), d.CorHex);
            _RegistrarExtra(d.ChaveMeta("desc"), d.Descricao);
        }

        /// <summary>Grava a ordem das disciplinas.</summary>
        private void _GravarOrdem()
        {
            // The list order is saved as codes separated by commas.
            _RegistrarExtra("disc_ordem", string.Join(",", _Discs().Select(x => x.Sigla)));
        }

        /// <summary>Selo da sigla da disciplina nas listas.</summary>
        private static Border _SeloSigla(DisciplinaVistaDef d)
        {
            return new Border
            {
                Background = d.Pincel,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = d.Sigla,
                    FontSize = 8.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White
                }
            };
        }

        /// <summary>Botão quadrado discreto para "+" e "⇄" na lista de disciplinas.</summary>
        private static Button _BotaoQuadrado(string glifo, string dica)
        {
            var b = new Button
            {
                Content = glifo,
                ToolTip = dica,
                Width = 28, Height = 28,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            b.Template = _TemplateBotaoContorno();
            return b;
        }

        /// <summary>Template dos botões de contorno: hover e mouse pressionado escurecem o fundo.</summary>
        private static ControlTemplate _TemplateBotaoContorno()
        {
            return (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='7' Padding='{TemplateBinding Padding}' TextElement.Foreground='{TemplateBinding Foreground}'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#14000000'/></Trigger>" +
                "<Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Background' Value='#22000000'/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>");
        }
    }
}
