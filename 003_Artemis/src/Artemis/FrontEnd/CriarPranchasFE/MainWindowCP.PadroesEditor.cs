/*
 * Builds and rebuilds the editor panel for the selected pattern rule. It has fields for the
 * "Quando" conditions, a row of chips for the result blocks with add buttons, and, outside the
 * title tab, the numbering options. Each control writes its edit straight into the selected
 * RegraDePadrao and calls _PadRecalcular. Adding, removing or moving a block also calls
 * _PadDesenharEditor, which rebuilds every control, because chip tags and the indexes captured by
 * handlers depend on block position. Reordering is a mouse drag on a chip's grip that shares state
 * in _padBlocoDe, _padBlocoX0 and _padBlocoAtivo: press records the start, move slides the chip,
 * release computes the new index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE {
	public partial class MainWindowCP  {
		// Editor da regra selecionada: condições, blocos do resultado e contagem.
		private void _PadDesenharEditor() {
			// Nothing is drawn until the editor panel exists.
			if(_padEditor is null) return;
			// Every call discards all previous controls and their handlers before drawing again.
			_padEditor.Children.Clear();
			var regras = _PadRegras;
			if(regras.Count == 0) {
				_padEditor.Children.Add(new TextBlock {
					Text = "Nenhuma regra. Crie uma em Nova regra.",
					FontSize = 11.5, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush
				});
				return;
			}
			// Assumes _padSel is a valid index whenever the list is non-empty.
			var r = regras[_padSel];
			// Condições
			_padEditor.Children.Add(_PadTituloSecao("Quando"));
			var quando = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
			// With no views loaded, the option lists hold only "Qualquer" plus the rule's current
			// value.
			var vistas = _padVistas ?? new List<VistaDaRegra>();
			// The empty key means any type and is shown as "Qualquer"; the others get their label
			// from RegraDePadrao.RotuloDoTipo.
			string[] tipos = { "", "planta", "corte", "elevacao", "3d", "desenho", "legenda" };
			quando.Children.Add(_PadCampoCombo("Tipo", "pad-c-tipo",
				tipos.Select(t => new KeyValuePair<string,string>(
					t, t.Length == 0 ? "Qualquer" : RegraDePadrao.RotuloDoTipo(t))), r.Tipo,
				v => { r.Tipo = v; _PadRecalcular(); }));
			quando.Children.Add(_PadCampoCombo("Sistema", "pad-c-sistema",
				_PadOpcoes(vistas.Select(v => v.Sistema), r.Sistema), r.Sistema,
				v => { r.Sistema = v; _PadRecalcular(); }));
			var nome = _PadCaixa(r.NomeContem);
			nome.FontSize = 11.5;
			nome.Tag = "pad-c-nome";
			nome.TextChanged += (s,e) => { r.NomeContem = nome.Text; _PadRecalcular(); };
			quando.Children.Add(_PadCampo("Nome contém", nome));
			quando.Children.Add(_PadCampoCombo("Nível", "pad-c-nivel",
				_PadOpcoes(vistas.Select(v => v.Nivel), r.Nivel), r.Nivel,
				v => { r.Nivel = v; _PadRecalcular(); }));
			// "*com" and "*sem" are special keys that mean any environment or none, not literal
			// environment names.
			var ambOpts = new List<KeyValuePair<string,string>> {
				new KeyValuePair<string,string>("", "Qualquer"),
				new KeyValuePair<string,string>("*com", "Com ambiente"),
				new KeyValuePair<string,string>("*sem", "Sem ambiente")
			};
			// A special current value is passed as empty, so it is not inserted as a literal
			// option. Skip(1) drops the second "Qualquer" entry that _PadOpcoes always puts first.
			ambOpts.AddRange(_PadOpcoes(vistas.Select(v => v.Ambiente),
				(r.Ambiente == "*com" || r.Ambiente == "*sem") ? "" : r.Ambiente).Skip(1));
			quando.Children.Add(_PadCampoCombo("Ambiente", "pad-c-ambiente",
				ambOpts, r.Ambiente,
				v => { r.Ambiente = v; _PadRecalcular(); }));
			_padEditor.Children.Add(quando);
			// Blocos que compõem o resultado
			var resH = _PadTituloSecao("Resultado");
			resH.Margin = new Thickness(0, 8, 0, 4);
			_padEditor.Children.Add(resH);
			// Kept in a field because the drag handlers measure mouse and chip positions relative
			// to this panel.
			_padBlocos = new WrapPanel { Tag = "pad-blocos" };
			for(int i = 0; i < r.Blocos.Count; i++)
				_padBlocos.Children.Add(_PadChipBloco(r, i));
			_padEditor.Children.Add(_padBlocos);
			// Botões de adicionar
			var addPanel = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
			// On the title tab there is one button per title field plus a text block that defaults
			// to the " - " separator. Elsewhere, text defaults to "A", and the number button
			// appears only while the rule has no number block.
			if(_padAbaTitulo) {
				foreach(var ficha in FICHAS_DE_TITULO) {
					string fc = ficha;
					addPanel.Children.Add(_PadBotaoAdd(ficha, "pad-add:" + ficha,
						() => _PadAdicionarBloco(r, new BlocoDePadrao { Texto = fc })));
				}
				addPanel.Children.Add(_PadBotaoAdd("Texto", "pad-add-texto",
					() => _PadAdicionarBloco(r,
						new BlocoDePadrao { Texto = " - " })));
			}
			else {
				addPanel.Children.Add(_PadBotaoAdd("Texto", "pad-add-texto",
					() => _PadAdicionarBloco(r, new BlocoDePadrao { Texto = "A" })));
				if(!r.Blocos.Any(b => b.Numero))
					addPanel.Children.Add(_PadBotaoAdd("Número", "pad-add-numero",
						() => _PadAdicionarBloco(r, new BlocoDePadrao { Numero = true })));
			}
			_padEditor.Children.Add(addPanel);
			if(!_padAbaTitulo) {
				// Contagem: zeros, início e grupo
				var regH = _PadTituloSecao("Contagem");
				regH.Margin = new Thickness(0, 8, 0, 4);
				_padEditor.Children.Add(regH);
				var reg = new WrapPanel();
				var zeros = _PadCampoCombo("Número", "pad-zeros", new[] {
					new KeyValuePair<string,string>("0", "1, 2, 3"),
					new KeyValuePair<string,string>("2", "01, 02, 03"),
					new KeyValuePair<string,string>("3", "001, 002") }, r.Zeros.ToString(CultureInfo.InvariantCulture),
					v => { int z; int.TryParse(v, out z); r.Zeros = z; _PadRecalcular(); });
				zeros.Width = PROPRIEDADES_ROLAGEM_MIN;
				reg.Children.Add(zeros);
				var esc = _PadCampoCombo("Contar", "pad-contagem", new[] {
					new KeyValuePair<string,string>("0", "Reinicia em cada prancha"),
					new KeyValuePair<string,string>("1", "Continua nas próximas pranchas") },
					r.Continua ? "1" : "0", v => { r.Continua = v == "1"; _PadRecalcular(); });
				esc.Width = PREVIA_ARVORE_H;
				reg.Children.Add(esc);
				var ini = _PadCaixa(r.Inicio.ToString(CultureInfo.InvariantCulture));
				ini.FontSize = 11.5;
				ini.Tag = "pad-inicio";
				// Inicio changes only when the text parses as a non-negative invariant-culture
				// integer. Input such as "-3" or "abc" stays in the box, but the rule keeps its
				// last valid start.
				ini.TextChanged += (s,e) => {
					int v;
					if(int.TryParse(ini.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 0) {
						r.Inicio = v; _PadRecalcular();
					}
				};
				var iniCampo = _PadCampo("Começa em", ini);
				iniCampo.Width = 72;
				reg.Children.Add(iniCampo);
				var gr = _PadCaixa(r.Grupo);
				gr.FontSize = 11.5;
				gr.Tag = "pad-grupo";
				gr.ToolTip = "Regras com o mesmo grupo contam juntas. Vazio: esta regra conta sozinha";
				gr.TextChanged += (s,e) => { r.Grupo = gr.Text; _PadRecalcular(); };
				var grCampo = _PadCampo("Grupo", gr);
				grCampo.Width = 72;
				reg.Children.Add(grCampo);
				_padEditor.Children.Add(reg);
			}
		}
		// Opcoes de combo a partir dos valores que aparecem nas vistas,
		// com o valor atual garantido na lista
		private List<KeyValuePair<string, string>> _PadOpcoes(IEnumerable<string> valores, string atual) {
			// Result is "Qualquer" with key "" first, then distinct non-blank values sorted
			// case-insensitively. For example, values {"b","A","a",""} with current "X" give
			// Qualquer, X, A, b. The missing current value is inserted ahead of the sorted ones.
			var opt = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("", "Qualquer") };
			var vals = valores.Where(v => !string.IsNullOrWhiteSpace(v))
				.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();
			if(!string.IsNullOrEmpty(atual) && !vals.Contains(atual, StringComparer.OrdinalIgnoreCase))
				vals.Insert(0, atual);
			opt.AddRange(vals.Select(v => new KeyValuePair<string, string>(v, v)));
			return opt;
		}
		private TextBox _PadCaixa(string texto, double altura = 28) {
			// Delegates to _CaixaDialogo and then forces padding and height so every editor box
			// lines up at the same size.
			var t = _CaixaDialogo(texto, altura);
			// padding menor pra nao esmagar a altura
			t.Padding = new Thickness(8, 1, 8, 1);
			// altura fixa, igual em toda caixa do editor
			t.Height = altura;
			return t;
		}
		private FrameworkElement _PadCampo(string rotulo, UIElement campo) {
			var s = new StackPanel { Width = 150, Margin = new Thickness(0, 0, 8, 6) };
			s.Children.Add(new TextBlock { Text = rotulo, FontSize = 10.5, FontFamily = M_FONTE,
					Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 0, 0, 2) });
			s.Children.Add(campo);
			return s;
		}
		private FrameworkElement _PadCampoCombo(string rotulo, string tag, IEnumerable<KeyValuePair<string, string>> opcoes,
				string atual, Action<string> mudou) {
			var c = _ComboPref(tag);
			foreach(var o in opcoes) {
				c.Items.Add(new ComboBoxItem { Content = o.Value, Tag = o.Key });
			}
			// A null current value is treated as "Qualquer".
			_Selecionar(c, atual ?? "");
			// Reports the chosen item's key from its Tag, or "" when nothing is selected.
			c.SelectionChanged += (s,e) => mudou((c.SelectedItem as ComboBoxItem)?.Tag as string ?? "");
			return _PadCampo(rotulo, c);
		}
		private Button _PadBotaoAdd(string texto, string tag, Action acao) {
			var b = _BotaoPill("+ " + texto, false, null, 10.5);
			b.Padding = new Thickness(9, 2, 9, 2);
			b.Margin = new Thickness(0, 0, 4, 4);
			b.Tag = tag;
			b.Click += (s,e) => acao();
			return b;
		}
		/// <summary>
		/// On the title tab, adding a "{...}" field right after another inserts " - " first. For
		/// example, [{A}] plus {B} becomes [{A}, " - ", {B}].
		/// </summary>
		private void _PadAdicionarBloco(RegraDePadrao r, BlocoDePadrao novo) {
			// Dois campos "{...}" seguidos ganham um separador entre os dois
			if(_padAbaTitulo && novo.Texto.StartsWith("{", StringComparison.Ordinal)
					&& r.Blocos.Count > 0 && r.Blocos[r.Blocos.Count - 1].Texto.StartsWith("{", StringComparison.Ordinal))
				r.Blocos.Add(new BlocoDePadrao { Texto = " - " });
			r.Blocos.Add(novo);
			_PadRecalcular();
			// Redrawn so the new chip and, outside the title tab, the number button's visibility
			// reflect the list.
			_PadDesenharEditor();
		}
		// Chip de um bloco: grip à esquerda, o texto e o X para tirar.
		// Borda destacada quando é o número ou uma ficha do título.
		private FrameworkElement _PadChipBloco(RegraDePadrao r, int i) {
			var bl = r.Blocos[i];
			// Number blocks and title-field blocks are highlighted and shown as fixed labels
			// instead of editable text.
			bool numero = bl.Numero || FICHAS_DE_TITULO.Contains(bl.Texto);
			Brush cor = numero ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush;
			var chip = new Border {
				Height = CARIMBO_MIN_PX,
				Margin = new Thickness(0, 0, 4, 4),
				CornerRadius = new CornerRadius(M_RAIO_CHIP),
				BorderThickness = new Thickness(1),
				BorderBrush = cor,
				Background = ArtemisTheme.FundoCardBrush,
				Tag = "pad-bloco:" + i
			};
			var linha = new StackPanel { Orientation = Orientation.Horizontal };
			// Grip sempre lado esquerdo
			var grip = new Border {
				Width = 16,
				Background = Brushes.Transparent,
				Cursor = Cursors.SizeWE,
				ToolTip = "Arraste para mudar a ordem",
				Tag = "pad-bloco-grip:" + i
			};
			var pontinhos = _IconePath(ICONE_GRIP,
				ArtemisTheme.TextoDicaBrush, 16, 1.6);
			pontinhos.HorizontalAlignment = HorizontalAlignment.Center;
			pontinhos.VerticalAlignment = VerticalAlignment.Center;
			grip.Child = pontinhos;
			// Copy of i so each chip's handlers keep their own index.
			int ic = i;
			grip.MouseLeftButtonDown += (s,e) => {
				e.Handled = true;
				// Capturing the mouse lets move and release events reach the grip even when the
				// cursor leaves it.
				grip.CaptureMouse();
				_PadIniciarArrasteBloco(ic, _PosMouse(e, _padBlocos).X);
			};
			grip.MouseMove += (s,e) => {
				if(grip.IsMouseCaptured) _PadMoverArrasteBloco(_PosMouse(e, _padBlocos).X);
			};
			grip.MouseLeftButtonUp += (s,e) => {
				// A release without a drag started on this grip is ignored.
				if(!grip.IsMouseCaptured) return;
				e.Handled = true;
				// The position is read before capture is released, in panel coordinates.
				var p = _PosMouse(e, _padBlocos);
				grip.ReleaseMouseCapture();
				_PadSoltarArrasteBloco(p.X);
			};
			linha.Children.Add(grip);
			if(numero) {
				// O número é automático: não se escreve "1234" à mão, só se move
				linha.Children.Add(new TextBlock {
					Text = bl.Numero ? "Número" : bl.Texto,
					FontSize = 11.5, FontFamily = M_FONTE,
					FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.BotaoPrimarioBrush,
					VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 4, 0)
				});
			}
			else {
				var txt = new TextBox { Text = bl.Texto, MinWidth = 26, FontSize = 11.5, FontFamily = M_FONTE,
					BorderThickness = new Thickness(0), Background = Brushes.Transparent,
					Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center,
					Tag = "pad-bloco-texto:" + i };
				// Text edits update the block without a redraw, so the box keeps focus while
				// typing.
				txt.TextChanged += (s,e) => { bl.Texto = txt.Text; _PadRecalcular(); };
				linha.Children.Add(txt);
			}
			// Tirar, sempre o X
			var tirar = new Border { Width = 16, Background = Brushes.Transparent, Cursor = Cursors.Hand,
				ToolTip = "Tirar", Tag = "pad-bloco-tirar:" + i };
			var xis = _IconePath("M2 2 L8 8 M8 2 L2 8", ArtemisTheme.TextoDicaBrush,
				10, 1.2);
			xis.HorizontalAlignment = HorizontalAlignment.Center;
			xis.VerticalAlignment = VerticalAlignment.Center;
			tirar.Child = xis;
			tirar.MouseLeftButtonDown += (s,e) => {
				e.Handled = true;
				// Removes by the captured index, then redraws so tags and indexes renumber.
				r.Blocos.RemoveAt(ic);
				_PadRecalcular();
				_PadDesenharEditor();
			};
			linha.Children.Add(tirar);
			chip.Child = linha;
			return chip;
		}
		// Arrastar e soltar pelo mouse: o chip acompanha o cursor e, ao soltar,
		// a nova posição é a quantidade de chips com o centro à esquerda do cursor.
		private void _PadIniciarArrasteBloco(int i, double x) {
			_padBlocoDe = i;
			_padBlocoX0 = x;
			// A drag starts inactive until the cursor moves far enough.
			_padBlocoAtivo = false;
		}
		private void _PadMoverArrasteBloco(double x) {
			// Movement under 4 px from the press point is ignored. Once active, the drag stays
			// active even if the cursor comes back.
			if(!_padBlocoAtivo && Math.Abs(x - _padBlocoX0) < 4) return;
			_padBlocoAtivo = true;
			// The chip slides with the cursor through a render transform, which does not change
			// the layout of the other chips.
			if(_padBlocoDe < _padBlocos.Children.Count)
				((FrameworkElement)_padBlocos.Children[_padBlocoDe]).RenderTransform =
					new TranslateTransform(x - _padBlocoX0, 0);
		}
		private void _PadSoltarArrasteBloco(double x) {
			// The flag is cleared first so the next press starts fresh. A press without a real
			// drag only redraws, which also drops any transform.
			bool ativo = _padBlocoAtivo;
			_padBlocoAtivo = false;
			var regras = _PadRegras;
			if(!ativo || _padSel >= regras.Count) {
				_PadDesenharEditor();
				return;
			}
			var r = regras[_padSel];
			// Posição entre os chips: conta quantos têm o centro à esquerda do cursor.
			int para = 0;
			for(int i = 0; i < _padBlocos.Children.Count; i++) {
				if(i == _padBlocoDe) continue;
				var el = (FrameworkElement)_padBlocos.Children[i];
				// Center is the chip's left edge in panel coordinates plus half its width.
				double cx = el.TranslatePoint(new Point(0, 0), _padBlocos).X + el.ActualWidth / 2;
				if(x > cx) para++;
			}
			_PadMoverBloco(r, _padBlocoDe, para);
		}
		private void _PadMoverBloco(RegraDePadrao r, int de, int para) {
			// An out-of-range source index is ignored.
			if(de < 0 || de >= r.Blocos.Count) return;
			var bl = r.Blocos[de];
			r.Blocos.RemoveAt(de);
			// The target is clamped to 0..Count after removal. For example, [A,B,C,D] with de 0
			// and para 2 becomes [B,C,A,D].
			r.Blocos.Insert(Math.Max(0, Math.Min(r.Blocos.Count, para)), bl);
			_PadRecalcular();
			_PadDesenharEditor();
		}
	}

}
