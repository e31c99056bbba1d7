using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.TagConexao;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Shared;
using ListaMateriaisCore.CondicoesAvancadas;

namespace Artemis.FrontEnd.Familias.Siglas
{
    /// <summary>Uma família de tag que os combos do painel oferecem.</summary>
    public sealed class FamiliaDeTagOpcao
    {
        public string Nome = "";
        public List<string> Tipos = new List<string>();
        public string PrimeiroTipo = "";
    }

    // Linhas, movimentos, construtor e restauração do painel de siglas.
    public sealed partial class PainelSiglas : IParteRestauravel
    {
        // O restaurar vem do botão do cabeçalho da janela (IParteRestauravel); a página não repete o botão.
        private const bool RESTAURAR_NA_PAGINA = false;

        /// <summary>Resumo de uma condição de outra aba, que vale antes das regras daqui.</summary>
        public sealed class CondicaoAnteriorResumo
        {
            public string Nome = "";
            public string TagFamilia = "";
            public List<string[]> Clausulas;
        }

        /// <summary>O que um sentido da coluna em branco herda: família, tipo e a dica que explica.</summary>
        private sealed class HerdadoColuna
        {
            public string Familia = "";
            public string Tipo = "";
            public string Dica = "";
        }

        /// <summary>Os tipos a gravar numa linha (Indice -1 = a exceção); null = o sentido fica como está.</summary>
        public sealed class AplicacaoSentidos
        {
            public int Indice;
            public string Sobe;
            public string Passa;
            public string Desce;

            public string DoSentido(string sentido)
            {
                // Any other value gives null, which AplicacaoSentidos treats as "leave this sense
                // as it is".
                return sentido == "Sobe" ? Sobe : sentido == "Desce" ? Desce : sentido == "Passa" ? Passa : null;
            }
        }

        private BuiltInCategory _CategoriaRevit
        {
            get
            {
                // Any category other than Acessorio and Coluna maps to plumbing fixtures.
                return _cat == CategoriaSigla.Acessorio ? BuiltInCategory.OST_PipeAccessory
                    : _cat == CategoriaSigla.Coluna ? BuiltInCategory.OST_PipeCurves : BuiltInCategory.OST_PlumbingFixtures;
            }
        }

        private Border _BotaoRodape(string texto, string hxFundo, string hxBorda, string hxFundoHover, string hxBordaHover,
            System.Windows.Media.Brush corTexto, bool comMais)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            if (comMais)
            {
                sp.Children.Add(new Path
                {
                    Data = System.Windows.Media.Geometry.Parse("M 0,5 L 10,5 M 5,0 L 5,10"), Stroke = corTexto, StrokeThickness = 1.8,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
                });
            }
            sp.Children.Add(new TextBlock { Text = texto, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = corTexto, VerticalAlignment = VerticalAlignment.Center });
            var b = new Border
            {
                Child = sp, Cursor = Cursors.Hand, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                Background = _Br(hxFundo), BorderBrush = _Br(hxBorda), Padding = new Thickness(12, 6, 13, 6)
            };
            b.MouseEnter += (s, e) => { b.Background = _Br(hxFundoHover); b.BorderBrush = _Br(hxBordaHover); };
            // Leaving restores the rest colours the button was created with.
            b.MouseLeave += (s, e) => { b.Background = _Br(hxFundo); b.BorderBrush = _Br(hxBorda); };
            return b;
        }

        private void _PerguntarRestaurar()
        {
            RestaurarCabecalho.PerguntarEAplicar(this, AoRestaurarTudo, RestaurarSecaoTambem, _dono);
        }

        // A alça de arrastar a linha: leva o índice da regra no pacote do arraste.
        private Border _Alca(Border card, int idx)
        {
            var alca = new Border
            {
                Width = 14, Cursor = Cursors.SizeAll, Background = System.Windows.Media.Brushes.Transparent, Margin = new Thickness(0, 0, 6, 0),
                ToolTip = "Arraste para mudar a ordem", VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "⋮⋮", Foreground = BR_PONTO, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center }
            };
            // Handled stops the card underneath from also reacting to the press on the handle.
            alca.PreviewMouseLeftButtonDown += (s, e) => { _arrastePartida = e.GetPosition(_lista); e.Handled = true; };
            alca.PreviewMouseMove += (s, e) =>
            {
                if (e.LeftButton != MouseButtonState.Pressed) return;
                Vector d = e.GetPosition(_lista) - _arrastePartida;
                // A drag starts only after vertical movement past the system threshold. Horizontal
                // movement alone never starts one.
                if (Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                _arrastandoDe = idx;
                card.Opacity = 0.4;
                // DoDragDrop blocks until the drop ends. The finally restores opacity and clears
                // _arrastandoDe even if it throws.
                try { DragDrop.DoDragDrop(alca, new DataObject(FORMATO_ARRASTE, idx), DragDropEffects.Move); }
                finally { card.Opacity = 1.0; _arrastandoDe = -1; }
            };
            return alca;
        }

        /// <summary>O vão (0..n) da lista em que cai a posição vertical; acima do meio de um cartão é o vão antes dele.</summary>
        internal int _IndiceAlvo(double y)
        {
            double topo = 0;
            int n = Tabela.Regras.Count;
            // Only the first n children count. Anything after the rule cards in _lista is ignored,
            // and a y below all cards gives n.
            for (int i = 0; i < _lista.Children.Count && i < n; i++)
            {
                if (!(_lista.Children[i] is FrameworkElement f)) continue;
                // ActualHeight is 0 before the first layout pass, so the desired height is used
                // instead.
                double h = f.ActualHeight > 0 ? f.ActualHeight : f.DesiredSize.Height;
                // Worked example with card heights 40 and 60: y=10 gives 0, y=30 gives 1, and y=80
                // gives 2.
                if (y < topo + h / 2.0) return i;
                topo += h;
            }
            return n;
        }

        /// <summary>Leva a regra de <paramref name="de"/> ao vão <paramref name="para"/>; false quando nada muda.</summary>
        internal bool _MoverRegra(int de, int para)
        {
            List<RegraSigla> regras = Tabela.Regras;
            if (de < 0 || de >= regras.Count || para < 0 || para > regras.Count) return false;
            // Dropping into the gap just before or just after the rule itself leaves the order
            // unchanged.
            if (para == de || para == de + 1) return false;
            RegraSigla item = regras[de];
            regras.RemoveAt(de);
            // Removing the rule shifts later indices down by one. With 4 rules, moving from 0 to
            // gap 3 inserts at 2, which is just before the old rule 3.
            if (para > de) para--;
            regras.Insert(para, item);
            // The expanded index may now point at a different rule, so all rules are collapsed.
            _expandida = -1;
            return true;
        }

        private bool _Trocar(int a, int b)
        {
            List<RegraSigla> regras = Tabela.Regras;
            if (a < 0 || b < 0 || a >= regras.Count || b >= regras.Count) return false;
            RegraSigla t = regras[a];
            regras[a] = regras[b];
            regras[b] = t;
            // The expanded index follows the rule it belonged to.
            if (_expandida == a) _expandida = b; else if (_expandida == b) _expandida = a;
            return true;
        }

        private void _Remover(int idx)
        {
            if (idx < 0 || idx >= Tabela.Regras.Count) return;
            Tabela.Regras.RemoveAt(idx);
            _expandida = -1;
        }

        /// <summary>Nova linha no fim, aberta no construtor; sem condição confirmada não entra.</summary>
        private void _NovaRegra()
        {
            No raiz;
            // A cancelled builder adds no line.
            if (!_AbrirConstrutor(RegraEnumeracao.NovoGrupo(TipoComposicao.E), "", out raiz)) return;
            var r = new RegraSigla { Raiz = raiz, Rotulo = FiltrosIgnorar.RotuloDe(raiz) };
            Tabela.Regras.Add(r);
            // The new line opens expanded.
            _expandida = Tabela.Regras.Count - 1;
            _Render();
        }

        private bool _AbrirConstrutor(No raiz, string rotulo, out No resultado)
        {
            return TagConexaoPage.AbrirConstrutorCondicoes(_doc, _dono, _CategoriaRevit, raiz, rotulo,
                "Monte a condição: " + _NomeItens + " que casarem recebem a sigla e a tag desta linha.", out resultado);
        }

        /// <summary>Quantos itens do projeto casam com a linha; -1 sem projeto ou sem itens.</summary>
        private int _ContarCasadas(RegraSigla r)
        {
            try
            {
                // The item list is read once and reused for every later count, so model changes
                // made after the first count are not seen.
                if (!_contextosLidos)
                {
                    _contextosLidos = true;
                    _contextos = new List<ContextoConexao>();
                    if (_doc != null)
                    {
                        foreach (Element e in new FilteredElementCollector(_doc).OfCategory(_CategoriaRevit).WhereElementIsNotElementType())
                        {
                            FamilySymbol s = e is FamilyInstance fi ? fi.Symbol : null;
                            Parameter sis = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
                            _contextos.Add(new ContextoConexao
                            {
                                Familia = s != null && s.Family != null ? s.Family.Name : "",
                                Tipo = s != null ? s.Name : e.Name ?? "",
                                Sistema = sis != null ? sis.AsString() ?? "" : "",
                                Categoria = e.Category != null ? e.Category.Name : "",
                            });
                        }
                    }
                }
                // -1 covers no document, no items of the category, a null rule and, through the
                // catch, any exception.
                if (_contextos.Count == 0 || r == null) return -1;
                return _contextos.Count(c => RegrasEnumeracao.Avaliar(r.Raiz, c, 0));
            }
            catch { return -1; }
        }

        /// <summary>Linhas Sobe/Passa/Desce da regra da coluna, com a nota da família do item abaixo delas.</summary>
        private StackPanel _LinhaSentidosColuna(RegraSigla r)
        {
            StackPanel pilha = new StackPanel();
            foreach (string sentido in new[] { "Sobe", "Passa", "Desce" })
            {
                string capS = sentido;
                // Passa reads the plain TagFamilia and TagTipo fields.
                Func<string> famGravada = () => capS == "Sobe" ? r.TagFamiliaSobe : (capS == "Desce" ? r.TagFamiliaDesce : r.TagFamilia);
                Func<string> tipoFix = () => capS == "Sobe" ? r.TagTipoSobe : (capS == "Desce" ? r.TagTipoDesce : r.TagTipo);
                Action<string, string> aoMudar = (f, t) => _GravarSentidoRegra(r, capS, f, t);
                Func<string> herdadoFamilia = () => _HerdadoColuna(r, capS).Familia;
                Func<string> herdadoTipo = () => _HerdadoColuna(r, capS).Tipo;
                Func<string> herdadoDica = () => _HerdadoColuna(r, capS).Dica;
                // Only the Passa row can be blocked. Sobe and Desce never are.
                Func<string> bloqueio = () => capS == "Passa"
                    ? _PassaBloqueado(s => s == "Sobe" ? r.TagFamiliaSobe : (s == "Desce" ? r.TagFamiliaDesce : r.TagFamilia), s => _MapaCondicao(r, s), null)
                    : null;
                Func<bool> familiaAutomatica = () => _FamiliaAutomatica(r, capS, famGravada());
                // A blank stored family means the row inherits.
                Func<bool> herdando = () => string.IsNullOrWhiteSpace(famGravada());
                pilha.Children.Add(_LinhaTagRotulada(capS, famGravada(), tipoFix(), herdadoFamilia(), aoMudar, false, herdadoFamilia, herdadoTipo, herdadoDica, true, famGravada, tipoFix, bloqueio, familiaAutomatica, herdando));
            }
            var nota = new TextBlock { FontSize = 11d, Foreground = BR_SUAVE, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0d, 6d, 0d, 0d), Tag = "nota-lista" };
            Action atualizaNota = () =>
            {
                string texto = _NotaFamiliaDoItem(r);
                nota.Text = texto;
                // An empty note is collapsed so it takes no space.
                nota.Visibility = texto.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            };
            atualizaNota();
            // Kept in _herdados so the note can be re-run later, not only when the row is built.
            _herdados.Add(atualizaNota);
            pilha.Children.Add(nota);
            return pilha;
        }

        /// <summary>Texto do restaurar desta seção (as linhas e a exceção voltam à fábrica).</summary>
        public string TextoRestaurarSecao()
        {
            // Example: with RestaurarSecaoTambem set to "X", the text ends "... _ComArtigo e X".
            return "Restaurar as condições " + _ComArtigo + (string.IsNullOrEmpty(RestaurarSecaoTambem) ? "" : " e " + RestaurarSecaoTambem);
        }

        /// <summary>As linhas e a exceção voltam à fábrica da categoria; o consumidor restaura o que mais lhe cabe.</summary>
        public void RestaurarSecao()
        {
            // The whole table is replaced, not merged. The consumer's callback runs before
            // _Render, so both restores show in the same redraw.
            Tabela = RegrasSigla.Padrao(_cat);
            _expandida = -1;
            if (AoRestaurarSecao != null) AoRestaurarSecao();
            _Render();
        }

        public string NomeParteRestaurar { get { return _NomeCategoria; } }
        public bool PodeRestaurarParte { get { return true; } }
        public string TextoRestaurarParte { get { return TextoRestaurarSecao(); } }
        public void RestaurarParte() { RestaurarSecao(); }
    }
}
