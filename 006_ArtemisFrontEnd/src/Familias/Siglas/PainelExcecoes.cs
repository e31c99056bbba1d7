/*
 * Builds a WPF panel for a list of FiltroIgnorar exceptions: a title, a phrase, a scrollable list,
 * and a footer with Add and "Restaurar padrão" buttons. The panel edits the caller's list
 * directly: Definir keeps the reference it gets. Each check toggle, removal, addition or condition
 * change alters that list in place, then _Redesenhar rebuilds every row. Conditions are edited
 * through the ConstrutorExcecao given to the constructor, or otherwise through
 * TagConexaoPage.AbrirConstrutorExcecao, using the document, window, category and subject.
 * LinhasParaSalvar turns the list into cfg lines under the prefix.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Familias.TagConexao;
using ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Familias.Siglas
{
    /// <summary>Abre o construtor sobre a condição atual; true com a condição editada em <paramref name="resultado"/>.</summary>
    public delegate bool ConstrutorExcecao(No atual, string rotulo, out No resultado);

    /// <summary>Os textos do painel; os padrões são os das exceções de tag.</summary>
    public sealed class TextosPainelExcecoes
    {
        /// <summary>
        /// Titulo, Frase, Adicionar and DicaAdicionar are read only in the panel's constructor, so
        /// changing them later has no effect. Vazio, VazioDica, PrefixoResumo and Remover are read
        /// again on each redraw.
        /// </summary>
        public string Titulo = "Exceções";
        public string Frase = "Quem casar com uma exceção não recebe tag.";
        public string Adicionar = "+  Adicionar exceção";
        public string DicaAdicionar = "Abre a janela de condições: o que casar não recebe tag";
        public string Vazio = "Nenhuma exceção.";
        public string VazioDica = "Todos recebem tag.";
        public string PrefixoResumo = "ignora se ";
        public string Remover = "Remover a exceção";
        /// <summary>A árvore com que uma condição nova abre; nulo = grupo E vazio.</summary>
        public Func<No> ArvoreInicial;
    }

    /// <summary>
    /// A lista de exceções (FiltroIgnorar) de um assunto: liga/desliga, edita no construtor de
    /// condições, remove e acrescenta; grava sob o prefixo do cfg (filtro_ignorar_&lt;assunto&gt;_).
    /// </summary>
    public sealed class PainelExcecoes
    {
        /// <summary>
        /// Used only by LinhasParaSalvar.
        /// </summary>
        private readonly string _prefixo;
        /// <summary>
        /// The category, document, window getter and subject reach only the default builder in
        /// _Construir.
        /// </summary>
        private readonly BuiltInCategory _categoria;
        private readonly Document _doc;
        private readonly Func<Window> _janela;
        private readonly string _sujeito;
        private readonly TextosPainelExcecoes _textos;
        private readonly ConstrutorExcecao _construtor;
        private readonly StackPanel _raiz = new StackPanel();
        private readonly StackPanel _lista = new StackPanel();
        /// <summary>
        /// Empty until Definir is called, so the first redraw shows the empty-list text.
        /// </summary>
        private List<FiltroIgnorar> _filtros = new List<FiltroIgnorar>();
        /// <summary>
        /// While this is null, the "Restaurar padrão" button does nothing.
        /// </summary>
        private List<FiltroIgnorar> _fabrica;
        private string _textoVazio;

        public PainelExcecoes(string prefixoCfg, BuiltInCategory categoria, Document doc, Func<Window> janela, string sujeito,
            TextosPainelExcecoes textos = null, ConstrutorExcecao construtor = null)
        {
            _prefixo = prefixoCfg;
            _categoria = categoria;
            _doc = doc;
            _janela = janela;
            _sujeito = sujeito;
            _textos = textos ?? new TextosPainelExcecoes();
            _construtor = construtor;
            _raiz.Children.Add(new TextBlock { Text = _textos.Titulo, FontSize = 14, FontWeight = FontWeights.SemiBold });
            _raiz.Children.Add(new TextBlock { Text = _textos.Frase, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 8) });
            _raiz.Children.Add(new ScrollViewer { Content = _lista, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var rodape = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var adicionar = new Button { Content = _textos.Adicionar, ToolTip = _textos.DicaAdicionar, Padding = new Thickness(10, 4, 10, 4) };
            adicionar.Click += (s, e) => _Adicionar();
            rodape.Children.Add(adicionar);
            var fabrica = new Button { Content = "Restaurar padrão", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(8, 0, 0, 0) };
            // The current list is replaced, through Definir, by the list that
            // InversaoFluxoTubo.Clonar returns for the factory list.
            fabrica.Click += (s, e) => { if (_fabrica != null) Definir(InversaoFluxoTubo.Clonar(_fabrica)); };
            rodape.Children.Add(fabrica);
            _raiz.Children.Add(rodape);
            _Redesenhar();
        }

        public UIElement Raiz { get { return _raiz; } }

        /// <summary>A lista que o painel edita (a mesma que Definir recebeu).</summary>
        public List<FiltroIgnorar> Filtros { get { return _filtros; } }

        public void Definir(List<FiltroIgnorar> filtros)
        {
            // Null becomes a new empty list, which Filtros then returns in place of the caller's
            // null.
            _filtros = filtros ?? new List<FiltroIgnorar>();
            _Redesenhar();
        }

        /// <summary>A lista de fábrica que o "Restaurar padrão" do painel repõe.</summary>
        public void DefinirFabrica(List<FiltroIgnorar> fabrica) { _fabrica = fabrica; }

        /// <summary>Texto da lista vazia no lugar do padrão (nulo = o padrão).</summary>
        public void DefinirTextoVazio(string texto)
        {
            _textoVazio = texto;
            _Redesenhar();
        }

        /// <summary>
        /// The whole current list is passed with the prefix, in its current order, to
        /// FiltrosIgnorar.LinhasParaSalvar.
        /// </summary>
        public List<string> LinhasParaSalvar() { return FiltrosIgnorar.LinhasParaSalvar(_prefixo, _filtros); }

        private bool _Construir(No atual, string rotulo, out No resultado)
        {
            // A builder given to the constructor takes precedence over the default one.
            if (_construtor != null) return _construtor(atual, rotulo, out resultado);
            // The window getter is called on each edit, so the window current at that moment
            // becomes the owner.
            return TagConexaoPage.AbrirConstrutorExcecao(_doc, _janela != null ? _janela() : null, _categoria, atual, rotulo, _sujeito, out resultado);
        }

        private void _Adicionar()
        {
            // Without ArvoreInicial, a new condition starts as an empty "E" group.
            No inicial = _textos.ArvoreInicial != null ? _textos.ArvoreInicial() : RegraEnumeracao.NovoGrupo(TipoComposicao.E);
            No nova;
            // A cancelled builder (false) or a null tree adds nothing. A new condition opens with
            // an empty label.
            if (!_Construir(inicial, "", out nova) || nova == null) return;
            // The label is derived from the new tree, and EntrouAgora is set on the new entry.
            _filtros.Add(new FiltroIgnorar { Raiz = nova, Rotulo = FiltrosIgnorar.RotuloDe(nova), EntrouAgora = true });
            _Redesenhar();
        }

        private void _Redesenhar()
        {
            // Rows are never reused: each redraw builds new controls and new handlers over the
            // same filter objects.
            _lista.Children.Clear();
            if (_filtros.Count == 0)
            {
                _lista.Children.Add(new TextBlock { Text = _textoVazio ?? _textos.Vazio, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
                if (_textoVazio == null) _lista.Children.Add(new TextBlock { Text = _textos.VazioDica, Foreground = Brushes.Gray });
                return;
            }
            foreach (FiltroIgnorar f in _filtros) _lista.Children.Add(_Linha(f));
        }

        private UIElement _Linha(FiltroIgnorar f)
        {
            var linha = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var ativa = new CheckBox { IsChecked = f.Ativa, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // Writes straight to the filter with no redraw, since the checkbox already shows the
            // new state.
            ativa.Click += (s, e) => f.Ativa = ativa.IsChecked == true;
            DockPanel.SetDock(ativa, Dock.Left);
            linha.Children.Add(ativa);
            var remover = new Button { Content = "×", ToolTip = _textos.Remover, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(8, 0, 0, 0) };
            // Removes this filter object from the list, then rebuilds every row.
            remover.Click += (s, e) => { _filtros.Remove(f); _Redesenhar(); };
            DockPanel.SetDock(remover, Dock.Right);
            linha.Children.Add(remover);
            // The check box and the × are docked before the text, so the text, added last, fills
            // the space between them. With the label "Válvulas", the row reads "Válvulas — ignora
            // se …"; with no label, it reads "ignora se …".
            var texto = new TextBlock
            {
                Text = (string.IsNullOrEmpty(f.Rotulo) ? "" : f.Rotulo + " — ") + _textos.PrefixoResumo + FiltrosIgnorar.Resumir(f.Raiz),
                TextTrimming = TextTrimming.CharacterEllipsis, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Clique para editar"
            };
            // Reopens the builder on the current tree and label. A cancel or a null tree keeps the
            // old condition. A new tree replaces Raiz, but the label is left as it was.
            texto.MouseLeftButtonUp += (s, e) =>
            {
                No editada;
                if (!_Construir(f.Raiz, f.Rotulo, out editada) || editada == null) return;
                f.Raiz = editada;
                _Redesenhar();
            };
            linha.Children.Add(texto);
            return linha;
        }
    }
}
