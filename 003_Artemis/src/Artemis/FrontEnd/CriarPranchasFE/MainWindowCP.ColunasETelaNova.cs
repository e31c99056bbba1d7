using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Controls;
using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        // ---------------- tabela: o espelho ----------------
        /// <summary>
        /// O que a tabela PEDE: o contorno pontilhado mostra o tamanho em que a tabela fica, e só a
        /// tabela escolhida ganha as divisórias que mudam a largura das colunas.
        /// </summary>
        private void _DesenharColunasDaTabela(PranchaTela p, VistaNaFolha v,
                                              FrameworkElement el, Rect rc, bool sel)
        {
            if (!v.EhTabela) return;
            ColunasDeTabela desejo = _edicao.Colunas(v.VistaId);
            if (desejo != null)
            {
                /* Quebra de linha e altura são do Revit — só a imagem confirma. Enquanto
                   ela está a caminho, o pontilhado mostra o tamanho em que a tabela fica. */
                Rectangle pre = new Rectangle
                {
                    Width = rc.Width, Height = rc.Height,
                    Stroke = ArtemisTheme.BotaoPrimarioBrush, StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    IsHitTestVisible = false, Tag = "tabela-aproximada"
                };
                Canvas.SetLeft(pre, rc.X); Canvas.SetTop(pre, rc.Y); Panel.SetZIndex(pre, 21);
                _canvasFolha.Children.Add(pre);
                string chave = _ChaveDasColunas(v.VistaId, desejo.Novas);
                string motivo = null;
                // A Revit image already rendered for exactly these widths is looked up by a key
                // built from the view and the new widths. Any other width set falls back to the
                // dashed preview.
                bool recortado = _colunasImagem != null && _colunasImagem.ContainsKey(chave);
                if (_colunasMotivo != null) _colunasMotivo.TryGetValue(chave, out motivo);
                // The notice order matters: a returned image wins, then the case where no
                // re-export is possible, then a known failure, and only then "updating".
                string avisoTabela = recortado
                    ? "Imagem do Revit com as larguras novas · grava em Aplicar"
                    : !_PodeReexportarColunas
                        ? "Prévia: quebra de linha e altura real só o Revit dá"
                        : motivo != null
                            ? "Prévia: o Revit não devolveu a imagem"
                            : "Atualizando a tabela…";
                if (sel) _AvisoNaLinha(avisoTabela, "aviso-tabela-aproximada");
            }
            if (!sel) return;                                           // só a tabela escolhida tem as divisórias
            double[] largs = _LargurasDe(v);
            if (largs == null || largs.Length == 0)
            {
                _AvisoNaLinha("Larguras das colunas: só com a tabela lida do Revit", "aviso-sem-larguras");
                return;
            }
            if (v.VistaTravada) return;                                 // travada: nada de largura mudar
            double largTotal = largs.Sum();
            if (largTotal <= 0) return;
            // Screen pixels per millimetre of the column widths, taken from the rectangle the
            // table occupies. The check above keeps a zero total from reaching this division.
            double escalaMm = rc.Width / largTotal;
            double a = 0;
            for (int i = 0; i < largs.Length; i++)
            {
                a += largs[i];
                // The handlers run later, so they must capture a copy of the index and not the
                // loop variable.
                int idx = i;
                Border div = new Border { Width = 7, Height = rc.Height, Background = Brushes.Transparent,
                    Cursor = Cursors.SizeWE, Tag = "coluna-div:" + i.ToString(), ToolTip = "Arraste para mudar a largura da coluna" };
                div.Child = new Rectangle { Width = 1, Fill = ArtemisTheme.BotaoPrimarioBrush,
                    HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false };
                // The divider list is rebuilt on the first column of each redraw, so it only holds
                // the dividers of the table drawn last. The drag code reads their positions from
                // it.
                if (i == 0) _colDivisoes = new List<FrameworkElement>();
                _colDivisoes.Add(div);
                // Each divider is 7 px wide and sits centred on the column edge, so it is shifted
                // 3.5 px left. Example: with rc.X = 100, columns 20 and 30 mm and escalaMm = 2,
                // the first divider lands at 100 + 20·2 − 3.5 = 136.5.
                Canvas.SetLeft(div, rc.X + a * escalaMm - 3.5); Canvas.SetTop(div, rc.Y); Panel.SetZIndex(div, 31);
                div.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    div.CaptureMouse();
                    _IniciarColuna(v, idx, div, escalaMm, _PosMouse(e, _canvasFolha).X);
                };
                div.MouseMove += (s, e) => { if (_colAtiva && div.IsMouseCaptured) _MoverColuna(_PosMouse(e, _canvasFolha).X); };
                div.MouseLeftButtonUp += (s, e) => { if (!_colAtiva) return; e.Handled = true; _SoltarColuna(); div.ReleaseMouseCapture(); };
                div.LostMouseCapture += (s, e) => { if (_colAtiva) _CancelarColuna(); };    // capturar o mouse não pode prender a tela
                _canvasFolha.Children.Add(div);
            }
        }

        // ---------------- tela nova: larguras das colunas (no canvas) ----------------
        /// <summary>
        /// Começa o arraste de UMA coluna da tabela: guarda as larguras de partida, a imagem da
        /// tabela na tela e onde estão as divisórias.
        /// </summary>
        private void _IniciarColuna(VistaNaFolha v, int i, FrameworkElement divisao, double k, double x)
        {
            _colAtiva = true; _colAndou = false; _colVista = v.VistaId; _colIndice = i; _colX0 = x; _colDx = 0;
            _colK = k; _colDivisao = divisao;
            // The starting widths are cloned so that previews written through DefinirColunas
            // during the drag can't change the base that every move measures from.
            _colBase = (double[])_LargurasDe(v).Clone();                // o valor de partida, que as andadas não apagam
            // The originals come from the earlier edit when one exists, so a second drag keeps
            // comparing against the widths Revit first gave and not against the last edit.
            _colOriginais = _edicao.Colunas(v.VistaId)?.Originais ?? v.LargurasColunaMm;
            _colRotulo = null;  // o rótulo DESTE toque
            _colMarca = null;   // o traço é deste toque: nasce e morre com ele
            _colEl = _vistasFolhaPx != null && _vistasFolhaPx.TryGetValue(v.VistaId, out var visEl) ? visEl as Border : null;  // a imagem da tabela na tela
            _colEsqPx = _colEl != null ? Canvas.GetLeft(_colEl) : 0;
            _colW0 = _colEl != null ? _colEl.Width : 0;
            _colBasePx = _colBase.Select(a => a * k).ToArray();
            // The divider positions are taken once at the start. Each move places them at start +
            // delta, so the offset never adds up across moves.
            _colDivX0 = (_colDivisoes ?? new List<FrameworkElement>()).Select(Canvas.GetLeft).ToArray();
        }

        private void _MoverColuna(double x)
        {
            if (!_colAtiva) return;
            double escala = _geoFolha.Escala;                   // a tela anda maior ou menor que o papel
            // The delta always comes from the press point _colX0 and not from the last move, so a
            // missed mouse event never causes drift.
            double delta = (x - _colX0) / escala;               // o que o mouse andou, em milímetros do papel
            // A column never shrinks below 5 mm. When the clamp applies, the delta is recomputed
            // from the clamped width so the table, dividers and label stop together. Example: base
            // 8 mm with a drag of −10 gives a width of 5 and a delta of −3.
            double nova = System.Math.Max(5, _colBase[_colIndice] + delta);
            delta = nova - _colBase[_colIndice];                // o que de fato coube em milimetros
            _colDx = delta;
            // _colAndou only ever switches on during one press. A drag that goes past 2 px and
            // then returns to the start still counts as a gesture.
            _colAndou = _colAndou || System.Math.Abs(x - _colX0) >= 2;          // um leve encosto não é um gesto
            _AtualizarColunasNaTela(nova);
            if (_colRotulo == null)
            {
                _colRotulo = new TextBlock { FontSize = 10, FontFamily = M_FONTE, Foreground = ArtemisTheme.BotaoPrimarioBrush, Background = ArtemisTheme.FundoCardBrush, Padding = new Thickness(3, 0, 3, 0), IsHitTestVisible = false, Tag = "coluna-rotulo" };
                Canvas.SetTop(_colRotulo, Canvas.GetTop(_colDivisao) - 17); Panel.SetZIndex(_colRotulo, 32);
                _canvasFolha.Children.Add(_colRotulo);
            }
            // The label always uses a comma decimal, whatever the machine culture is. Example:
            // 12.35 shows as "12,4 mm".
            _colRotulo.Text = nova.ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " mm";
            Canvas.SetLeft(_colRotulo, Canvas.GetLeft(_colDivisao) + 6);
        }

        /// <summary>
        /// Anda o que o toque mexe JÁ, na tela — traço, divisórias e a própria prévia da tabela,
        /// que acompanha a borda colada no mouse.
        /// </summary>
        private void _AtualizarColunasNaTela(double nova)
        {
            PranchaTela dono = _edicao.Prancha(_chaveSel);
            VistaNaFolha v = dono?.Vista(_colVista);
            if (v == null || _colEl == null) return;
            // Each move writes a fresh copy built from the base with only the dragged column
            // changed, so the other columns always keep their starting widths.
            double[] provisorias = (double[])_colBase.Clone();
            provisorias[_colIndice] = nova;
            _edicao.DefinirColunas(_chaveSel, _colVista, _ItemDaVista(_colVista)?.Name ?? v.Nome, _colOriginais, provisorias);
            // This turns the millimetre delta back into screen pixels. It uses the same
            // _geoFolha.Escala as _MoverColuna, so the table edge stays under the pointer.
            double reescala = _colDx * _geoFolha.Escala;                // mesmo delta, na escala da tela
            double tablw = _colW0 + reescala;
            _colEl.Width = tablw;                                   // a própria tabela acompanha o ponteiro
            Grid div = (_colEl.Child as Grid);
            // The image is sliced into a grid only once per gesture, at the starting widths. After
            // that only the column widths change. A column count that no longer matches forces a
            // new slice.
            if (!object.Equals(div?.Tag, "tabela-fatiada") || div.ColumnDefinitions.Count != provisorias.Length)
            {
                // A imagem ainda inteira: fatia por coluna a partir das larguras de partida.
                if ((_colEl.Child as Image)?.Source is BitmapSource passado)
                    _FatiarImagemDaTabela(_colEl, passado, _colBase, _colW0);
                div = (_colEl.Child as Grid);
            }
            if (div != null && object.Equals(div.Tag, "tabela-fatiada") && div.ColumnDefinitions.Count == provisorias.Length)
            {
                for (int i = 0; i < provisorias.Length; i++)
                    div.ColumnDefinitions[i].Width = new GridLength(System.Math.Max(1, _colBasePx[i] + (i == _colIndice ? reescala : 0)));
            }
            // Only the dragged divider and those to its right move. The ones to its left keep
            // their start positions.
            for (int i = _colIndice; i < _colDivX0.Length && _colDivisoes != null && i < _colDivisoes.Count; i++)
                Canvas.SetLeft(_colDivisoes[i], _colDivX0[i] + reescala);   // a divisória que veio antes não se mexe
            if (_colMarca == null)
            {
                _colMarca = new Rectangle { Stroke = ArtemisTheme.BotaoPrimarioBrush, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false,
                                            Height = _colEl.Height, Tag = "tabela-aproximada" };
                Canvas.SetLeft(_colMarca, _colEsqPx); Canvas.SetTop(_colMarca, Canvas.GetTop(_colEl)); Panel.SetZIndex(_colMarca, 21);
                _canvasFolha.Children.Add(_colMarca);
            }
            // The dashed outline keeps its left edge and height and grows only in width, like the
            // table.
            _colMarca.Width = tablw;                                // só a LARGURA dele anda
            // Os elos puxam os vizinhos junto com o tanto que a tabela cresceu.
            _PreverElosNaTela();
        }

        /// <summary>
        /// Prévia dos elos: calcula o deslocamento dos vizinhos e o aplica só na tela, como
        /// transformação. Nada da folha muda de verdade.
        /// </summary>
        private void _PreverElosNaTela()
        {
            PranchaTela p = _edicao.Prancha(_chaveSel);
            if (p == null || p.Elos.Count == 0) return;
            // Os encaixes da folha só são lidos quando algum elo aponta para uma linha.
            bool temLinha = p.Elos.Any(x => x.AlvoTipo == "l");
            EncaixesDaFolha forma = temLinha ? _EncaixesDe(p) : null;
            ResultadoDeElos res = MotorDeElos.Calcular(p.Elos, _CaixasDaFolha(p), forma,
                forma != null ? forma.TipoCarimboId : -1L, p.FolhaWMm, p.FolhaHMm);
            double escala = _geoFolha.Escala;
            void Aplicar(string chave, FrameworkElement fe)
            {
                double[] d;
                // The link engine works in paper millimetres with y pointing up. The screen has y
                // pointing down, so the vertical offset changes sign. Items with no offset have
                // their transform cleared, which removes any earlier preview.
                fe.RenderTransform = res.Deslocar.TryGetValue(chave, out d)
                    ? new TranslateTransform(d[0] * escala, -d[1] * escala) : null;
            }
            foreach (var kv in _vistasFolhaPx)
            {
                // The table being dragged is skipped because its own width change is already
                // drawn, and it must not also be moved as a neighbour.
                if (kv.Key == _colVista) continue;
                Aplicar(_ChaveDaVista(kv.Key), kv.Value);
            }
            if (_titulosFolhaPx != null)
                foreach (var kv in _titulosFolhaPx) Aplicar(_ChaveDaVista(kv.Key), kv.Value);
            if (_imagensFolhaPx != null)
                foreach (var kv in _imagensFolhaPx) Aplicar(_ChaveDaImagem(kv.Key), kv.Value);
        }

        private void _CancelarColuna()
        {
            // The flag is cleared first. The redraw below can release capture again, which would
            // re-enter this method through LostMouseCapture.
            _colAtiva = false;
            PranchaTela p = _edicao.Prancha(_chaveSel);
            VistaNaFolha v = p?.Vista(_colVista);
            if (v != null)
                _edicao.DefinirColunas(_chaveSel, _colVista, _ItemDaVista(_colVista)?.Name ?? v.Nome, _colOriginais, (double[])_colBase.Clone());
            // The redraw removes all transient elements of the drag (label, outline,
            // RenderTransforms on neighbours) and returns the table to its starting size.
            _RenderFolha();                                         // a tabela volta ao tamanho de antes
        }

        private void _SoltarColuna()
        {
            if (!_colAtiva) return;
            // The flag is cleared before the caller releases capture. Otherwise LostMouseCapture
            // would run _CancelarColuna and undo the width that was just saved.
            _colAtiva = false;
            // A press that never moved past 2 px saves nothing. It puts back the starting widths
            // and redraws to clear the preview that any small movement may have drawn.
            if (!_colAndou) { if (_colRotulo != null) _CancelarColuna(); else _RenderFolha(); return; }   // toque parado: nada muda
            PranchaTela p = _edicao.Prancha(_chaveSel);
            VistaNaFolha v = p?.Vista(_colVista);
            if (v == null) return;
            double[] largs = (double[])_colBase.Clone();
            // The final width is base + _colDx, and _colDx is already clamped, so the saved width
            // is never below 5 mm.
            largs[_colIndice] = _colBase[_colIndice] + _colDx;
            _edicao.DefinirColunas(_chaveSel, _colVista, _ItemDaVista(_colVista)?.Name ?? v.Nome, _colOriginais, largs);
            _DepoisDeEditar(false, true);                               // refaz a tabela e a folha inteira nas larguras novas
            int pranchas = _FolhasDaVista(_colVista);
            // A schedule can sit on several sheets, and its widths belong to the schedule, so the
            // user is told how many sheets change.
            if (pranchas > 1)                                           // uma tabela conta em VÁRIAS folhas: larguras, altura, tudo é de todas
            {
                _avisoTela = "A largura é da tabela: muda nas " + pranchas.ToString() + " folhas onde ela está";
                _AtualizarRodapeTelaNova();
            }
        }

        // ---------------- tela nova: folha em evidência + 3 miniaturas + carimbos ----------------
        /// <summary>A tela nova só fica desligada quando a preferência diz isso; erro de leitura não a desliga.</summary>
        private static bool _DesligadaNoCfg()
        {
            // A failure while reading preferences leaves the new screen on. Only an explicit false
            // turns it off.
            try { return !PreferenciasUI.Ler(UI_TELA_NOVA, true); }
            catch { return false; }
        }

        /// <summary>Monta a tela inteira do usuário (conteúdo em 3 colunas + barra de rodapé). Só roda uma vez.</summary>
        private void _BuildTelaNova()
        {
            if (_DesligadaNoCfg()) return;
            _telaNova = true;
            _LigarErrosDaTela();
            if (_retrato == null)       // o projeto pode já ter sido lido
            {
                // If reading the project fails, or there is no document, the screen starts from an
                // empty snapshot instead of failing to open.
                try { _retrato = _doc != null ? CriarPranchasEngine.LeitorDePranchas.LerRapido(_doc) : new CriarPranchasEngine.RetratoDoProjeto(); }
                catch { _retrato = new CriarPranchasEngine.RetratoDoProjeto(); }
            }
            _MarcaAbertura("leitura das pranchas (" + CriarPranchasEngine.LeitorDePranchas.TemposDaLeitura + ")");
            _edicao = new CriarPranchasEngine.EdicaoPranchas(_retrato);
            _CarregarPapelGuardado();                // o formato de papel gravado
            _MarcaAbertura("medidas guardadas");
            _grafoVistas = CriarPranchasEngine.GrafoDeVistas.MontarComFolhas(_allItems, _retrato?.Folhas);
            _MarcaAbertura("grafo de vistas");
            _LerCarimbosDoProjeto();                // as famílias-título de bloco do projeto
            _MarcaAbertura("carimbos");
            // The draft is restored before the undo stack is reset, so the restored state becomes
            // the base that can't be undone and doesn't become an undo step.
            _RestaurarDoRascunho();                  // o que o usuário já tinha montado volta
            _CarregarOrganizacaoDaLista();
            _MarcaAbertura("rascunho");
            _PilhaZerar(false);                      // o estado lido agora não entra na pilha

            // ============ CONTEÚDO: três colunas ============
            Grid col = new Grid { Margin = new Thickness(16, 12, 16, 12) };
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });               // coluna das pranchas
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });  // área de desenho
            col.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });               // painel das vistas
            Border colPranchas = _MontarColunaPranchas();
            Grid.SetColumn(colPranchas, 0); col.Children.Add(colPranchas);
            _MontarBarraDeDesenho();                 // as ferramentas de desenho
            Border colFolha = _MontarColunaFolha();
            colFolha.Margin = new Thickness(12, 0, 12, 0);
            Grid.SetColumn(colFolha, 1); col.Children.Add(colFolha);
            Border colDir = _MontarColunaDireita();
            Grid.SetColumn(colDir, 2); col.Children.Add(colDir);
            _MontarDivisas(col, colPranchas, colDir);   // regras que separam o bloco de pranchas, a área de desenho e o painel de vistas
            _filaDePrevias = _MontarFilaDePrevias();
            // The preview strip spans only the first two columns and sits above the sheet (Z 40).
            // It stays below the zoom view (45), the overlay (50) and the dialog layer (60).
            Grid.SetColumn(_filaDePrevias, 0); Grid.SetColumnSpan(_filaDePrevias, 2); Panel.SetZIndex(_filaDePrevias, 40);
            col.Children.Add(_filaDePrevias);
            // The overlay never takes input, so it can draw over everything without blocking
            // clicks.
            _overlayTela = new Canvas { Background = null, IsHitTestVisible = false };   // por cima de tudo da TELA
            Grid.SetColumnSpan(_overlayTela, 3); Panel.SetZIndex(_overlayTela, 50);
            col.Children.Add(_overlayTela);

            // ---- popup de título de vista ----
            _MontarCamadaPopupTitulo(col);

            // ---- teclas que valem na tela INTEIRA ----
            _LigarTeclasForaDaPagina(col);
            _LigarTabNaFolha(col);
            _LigarEloNaFolha(col);
            _LigarDesfazer(col);                   // um ponto de desfazer por gesto que mexe nas posições
            _LigarZoom(col);

            // ---- camada do diálogo ----
            _camadaDialogo = new Grid { Visibility = Visibility.Collapsed, Background = new SolidColorBrush(Color.FromArgb(70, 20, VIGIA_PASSO_MS, 50)) };
            Grid.SetColumnSpan(_camadaDialogo, 3); Panel.SetZIndex(_camadaDialogo, 60);
            col.Children.Add(_camadaDialogo);

            _pageTelaNova = col;
            // Esc sai do modo elo antes de qualquer outra coisa.
            col.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && _eloModo) { e.Handled = true; _SairEloModoPorEsc(); }
                else if (_TeclaDesenho(e.Key)) e.Handled = true;
            };
            col.PreviewKeyUp += (s, e) => { if (e.Key == Key.LeftShift || e.Key == Key.RightShift) _OrtoReaplicar(); };  // soltar o shift volta a valer o ângulo livre

            // ---- ampliação: uma folha de cada vez, por cima do resto da tela ----
            _ampliacao = _MontarAmpliacao();
            Grid.SetColumn(_ampliacao, 0); Grid.SetColumnSpan(_ampliacao, 3);
            Panel.SetZIndex(_ampliacao, 45);
            col.Children.Add(_ampliacao);

            col.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && _ampliadaFixa) { e.Handled = true; _FecharAmpliacao(); }
            };

            // Cabeçalho da janela: as abas das telas. Monta uma vez, depois das colunas.
            _MontarAbasDoCabecalho();
            if (_barraDesenho != null && _embedded && _cabecaFolha != null)
                // No embutido, as ferramentas ficam no cabeçalho da folha.
                _cabecaFolha.Children.Insert(0, _barraDesenho);
            _ArrumarRodapeTelaNova();
            _LigarSalvarAoFechar();
            col.SizeChanged += (s, e) => { if (_previasAbertas != null) foreach (var pv in _previasAbertas) _AjustarBaloes(pv); };   // as telas abertas andam quando a janela é esticada ou encolhida

            // ---- o que o usuário mexer conta como gesto ----
            col.PreviewMouseMove += (s, e) => _ultimoGesto = System.DateTime.UtcNow;
            col.PreviewMouseDown += (s, e) => _ultimoGesto = System.DateTime.UtcNow;
            col.PreviewKeyDown += (s, e) => _ultimoGesto = System.DateTime.UtcNow;
            col.PreviewMouseWheel += (s, e) => _ultimoGesto = System.DateTime.UtcNow;
            _LigarDescarteDaSessao();
            // The first sheet follows the group order of the column, so it is null when no group
            // has any sheet.
            _chaveSel = _PrimeiraPrancha()?.Chave;
            _MarcaAbertura("montar as colunas");
            _RefreshTudoTela();
            _MarcaAbertura("desenhar a primeira folha");
            _EncherFilaDeFundo();
            _MarcaAbertura("encher a fila");
        }

        /// <summary>
        /// A prancha que a tela abre primeiro: a primeira montada, na mesma ordem da coluna de
        /// pranchas (grupos com nome na frente).
        /// </summary>
        private PranchaTela _PrimeiraPrancha()
        {
            foreach (string gn in _GruposNaOrdem())
            {
                var ps = _edicao.DoGrupo(gn);
                if (ps.Count > 0) return ps[0];
            }
            return null;
        }

        private List<string> _GruposNaOrdem()
        {
            // Com nome na frente e o sem-nome por último — a mesma ordem que a coluna mostra.
            var ordem = _edicao.Grupos.Select(g => g.Nome).ToList();
            // The unnamed group is added last with the name "", so sheets without a group are
            // still searched.
            ordem.Add("");
            return ordem;
        }

        /// <summary>
        /// Troca a seção da tela no lugar, sem fechar a janela: a seção que sai devolve a camada do
        /// diálogo e fecha o popup de título.
        /// </summary>
        private bool _TrocarSecaoTelaNova(string secao)
        {
            _FecharPopupTitulo();          // o popup de título pode estar aberto: não sobrevive à troca de aba
            // A barra de desenho só aparece na aba Agrupar:
            if (_barraDesenho != null) _barraDesenho.Visibility = secao == "Agrupar" ? Visibility.Visible : Visibility.Collapsed;
            if (_btnDescartarTela != null) _btnDescartarTela.Visibility = secao == "Agrupar" || secao == "Familias" || secao == SECAO_PREFERENCIAS ? Visibility.Visible : Visibility.Collapsed;  // Descartar não sobra nas outras abas
            // Only these three tabs are handled here. Any other section returns false and is left
            // to the caller.
            if (secao == "Agrupar" || secao == "Familias" || secao == SECAO_PREFERENCIAS)
            {
                if (_padAberta) _FecharPadroes();              // os padrões NÃO seguem pras outras abas
                _secaoAtual = secao;                            // o trilho marca a aba atual
                // The footer always uses the "Agrupar" layout for all three tabs.
                _AtualizarVisibilidadeRodape("Agrupar");
                _FecharDialogo();                               // o overlay do classificador é da aba Agrupar
                _DevolverCamadaDialogo();                       // volta a camada do diálogo pro seu lugar
                if (secao == SECAO_PREFERENCIAS)
                {
                    // The preferences and families pages are built again on every switch. The
                    // sheets page is kept built and is only put back in place.
                    _conteudoPrincipal.Children.Add(_PaginaPreferencias());
                    _SetSubtitulo("Padrões ao colocar vistas e criar pranchas.");
                }
                else if (secao == "Agrupar")            // volta pra tela de pranchas ainda montada
                {
                    _conteudoPrincipal.Children.Add(_pageTelaNova);
                    _SetSubtitulo("Pranchas do projeto: clique para ver e ajustar, ou crie novas.");
                    _RefreshTudoTela();
                }
                else
                {
                    _conteudoPrincipal.Children.Add(_PaginaFamilias());
                    _SetSubtitulo("Configure as famílias que as pranchas usam.");
                }
                _PintarAbasDoCabecalho();
                _AtualizarRodapeTelaNova();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Põe "Descartar" no rodapé, logo antes do Gerar, no lugar do Cancelar antigo, seguido dos
        /// botões de desfazer. Se o rodapé não tem os botões esperados, nada aparece.
        /// </summary>
        private void _ArrumarRodapeTelaNova()
        {
            try
            {
                Button cancelarOld = _window?.FindName("btnCancelar") as Button;
                if (_btnGerarFooter == null) return;
                var rowP = _btnGerarFooter.Parent as Panel;
                if (rowP == null) return;
                if (cancelarOld != null) cancelarOld.Visibility = Visibility.Collapsed;
                _btnDescartarTela = new Button {
                    Content = "Descartar",
                    FontSize = 12.5, Padding = new Thickness(16, 8, 16, 8),
                    Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand };
                var valo = _window?.TryFindResource("BtnPillOutline") as Style;
                if (valo != null) _btnDescartarTela.Style = valo;
                _btnDescartarTela.Click += (s, e) => _PedirDescartar();
                // Descartar e os botões de desfazer logo antes do Gerar.
                rowP.Children.Insert(System.Math.Max(0, rowP.Children.IndexOf(_btnGerarFooter)), _btnDescartarTela);
                // The undo buttons are placed from the index Descartar actually ended up at, so
                // they follow it and stay before Gerar.
                _MontarBotoesDesfazer(rowP, rowP.Children.IndexOf(_btnDescartarTela));
                _btnGerarFooter.Margin = new Thickness(0);
            }
            catch { /* rodapé sem os botões esperados: só não aparece */ }
        }
    }
}
