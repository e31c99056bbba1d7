using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Color = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;
using DataGrid = System.Windows.Controls.DataGrid;
using TextBox = System.Windows.Controls.TextBox;
using Application = System.Windows.Application;
using UITextBox = System.Windows.Controls.TextBox;
using UIKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WPFFileDialog = Microsoft.Win32.OpenFileDialog;
using WinFormsSaveDialog = System.Windows.Forms.SaveFileDialog;
using WinFormsFolderDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsListBox = System.Windows.Forms.ListBox;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using Artemis.FrontEnd.CriarPranchasFE;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        // Arrastar o círculo: a vista acompanha pelo mesmo caminho do carimbo
        // (ponto na borda mais perto, reposicionamento do retângulo da folha).
        private void _MoverEscala(Point pos)
        {
            if (!_escAtiva || _escEl == null) return;
            if (!_escAndou)
            {
                // Moves under 3 px do not count as a drag, so a plain click on the handle leaves
                // the view unchanged and release only redraws.
                if ((pos - _escPega).Length < 3) return;
                _escAndou = true;
            }
            var p = _edicao.Prancha(_chaveSel);
            var v = p?.Vista(_escVista);
            if (v == null) return;
            // Projeção na diagonal da borda: da pra encolher pela rota que for.
            double axB = _escCanto[0] == 'L' ? _escRc0.Right : _escRc0.Left;
            double ayB = _escCanto[1] == 'T' ? _escRc0.Bottom : _escRc0.Top;
            double axO = _escCanto[0] == 'L' ? _escRc0.Left : _escRc0.Right;
            double ayO = _escCanto[1] == 'T' ? _escRc0.Top : _escRc0.Bottom;
            // The handle starts at the dragged corner and the anchor is the opposite corner, so a0
            // is the box diagonal; under 1 px squared the projection divides by almost zero and
            // the move is ignored.
            double a0x = axO - axB, a0y = ayO - ayB;
            double d2 = a0x * a0x + a0y * a0y;
            if (d2 < 1) return;
            double dx = pos.X - _escPega.X + axO - axB;
            double dy = pos.Y - _escPega.Y + ayO - ayB;
            // s is the drag projected onto that diagonal, divided by its length squared, so 1
            // keeps the start size and 0.5 halves it whichever way the pointer leaves the
            // diagonal. Example: a 100x60 box dragged 50 px along x and 30 px along y, toward the
            // anchor, gives s = 0.5.
            double s = (dx * a0x + dy * a0y) / d2;
            double f = Math.Max(ESCALA_MIN, Math.Min(ESCALA_MAX, _escF0 * s));
            if (_escModelo && _escOrigEscala > 0)
            {
                // Encaixa no inteiro usual, para crescer e para encolher.
                int den = Math.Max(1, (int)Math.Round(_escOrigEscala / f));
                f = _escOrigEscala / den;
            }
            _escF = f;
            // s is recomputed from the clamped, snapped factor so the drawn box matches the scale
            // that is stored, not the raw pointer position.
            s = f / _escF0;
            double w = _escRc0.Width * s, h = _escRc0.Height * s;
            // The box grows away from the fixed corner: for a left-hand handle the anchor is the
            // right edge, so the left edge is the anchor minus the new width.
            double l = _escCanto[0] == 'L' ? axB - w : axB;
            double tp = _escCanto[1] == 'T' ? ayB - h : ayB;
            _escEl.Width = w; _escEl.Height = h;
            Canvas.SetLeft(_escEl, l); Canvas.SetTop(_escEl, tp);
            if (_escTitulo != null)
            {
                // O título acompanha a caixa pelo deslocamento real dela.
                Canvas.SetLeft(_escTitulo, _escTitulo0.X + l - _escRc0.Left);
                // The title follows the left edge and the bottom edge of the box, which keeps it
                // in the same place relative to the box's lower left corner.
                Canvas.SetTop(_escTitulo, _escTitulo0.Y + (tp + h) - _escRc0.Bottom);
            }
            _DefinirEscalaDaVista(p, v, f, l, tp, w, h);
            _PreverElosNaTela();
            if (_escRotulo == null)
            {
                _escRotulo = new TextBlock { FontSize = 10, FontFamily = M_FONTE, Foreground = ArtemisTheme.BotaoPrimarioBrush, Background = ArtemisTheme.FundoCardBrush, Padding = new Thickness(3, 0, 3, 0) };
                _escRotulo.IsHitTestVisible = false;
                _escRotulo.Tag = "escala-rotulo";
                Panel.SetZIndex(_escRotulo, 36);
                _canvasFolha.Children.Add(_escRotulo);
            }
            double mmPorPx = _geoFolha.Escala;
            // Medida em mm dentro do gesto: "pt-BR" é fixo, nunca a cultura do usuario.
            var cv1 = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            string txt = (w / mmPorPx).ToString("0", cv1) + " x " + (h / mmPorPx).ToString("0", cv1) + " mm · " + (f * 100).ToString("0", cv1) + "%";
            if (_escModelo && _escOrigEscala > 0)
            {
                // Mesmo denominador das fichas: no modelo a trava é inteira.
                string nome = "1:" + ((int)Math.Round(_escOrigEscala / f)).ToString();
                txt += " · " + nome;
                if (!_EscalaDaLista(nome)) txt += " (fora da lista)";
            }
            int qFolhas = _FolhasDaVista(_escVista);
            if (qFolhas > 1) txt += " · aparece em " + qFolhas.ToString() + " pranchas";
            // Mostra o menor texto do projeto na medida que sai, e avisa
            // quando ele fica abaixo do mínimo.
            bool abaixoMin = false;
            if (!_escModelo)
            {
                var cDet = _ConteudoDe(_escVista, false);
                if (cDet != null && cDet.ImagemETexto && cDet.MenorTextoMm > 0)
                {
                    double txtMm = cDet.MenorTextoMm * f;
                    abaixoMin = _AbaixoDoMinimo(cDet, f);
                    txt += " · menor texto " + txtMm.ToString(abaixoMin ? "0.0#" : "0.0", cv1) + " mm";
                }
            }
            _escRotulo.Text = txt;
            _escRotulo.Foreground = abaixoMin ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.BotaoPrimarioBrush;
            _escRotulo.FontWeight = abaixoMin ? FontWeights.SemiBold : FontWeights.Normal;
            // Keeps the label roughly 240 px clear of the right edge of the canvas so it does not
            // get cut off near the border.
            Canvas.SetLeft(_escRotulo, Math.Min(pos.X + 10, _canvasFolha.ActualWidth - 240));
            Canvas.SetTop(_escRotulo, Math.Max(0, pos.Y - 20));
        }

        /// <summary>É uma escala da lista usual dos titulos.</summary>
        private static bool _EscalaDaLista(string e) => Array.Exists(ESCALAS_USUAIS, u => u == e);

        /// <summary>Grava o fator da vista e o centro novo, medido em mm de prancha.</summary>
        private void _DefinirEscalaDaVista(PranchaTela p, VistaNaFolha v, double f, double left, double top, double w, double h)
        {
            // Each move writes the new factor straight away, so Escape has to restore _escF0 and
            // the starting centre through _CancelarEscala.
            _edicao.DefinirEscala(v.VistaId, _ItemDaVista(v.VistaId)?.Name ?? v.Nome, f, _escModelo);
            // Os textos e a mínima do gesto vão juntos na mesma chamada.
            _ReporTextosDoGesto(v.VistaId);
            // O gesto medido em mm de prancha vira a nova posição do centro.
            double mmPorPx = _geoFolha.Escala;
            double cx = (left + w / 2 - _geoFolha.OX) / mmPorPx;
            // The sheet's Y axis points up and the screen's points down, so Y is measured from the
            // bottom edge of the sheet (OY + FolhaH) and converted from px to mm.
            double cy = (_geoFolha.OY + _geoFolha.FolhaH - (top + h / 2)) / mmPorPx;
            _edicao.MoverVista(p.Chave, v.VistaId, cx, cy);
        }

        /// <summary>Repõe nos textos e na mínima da escala da vista o que
        /// valia no começo do gesto.</summary>
        private void _ReporTextosDoGesto(long vistaId)
        {
            var e = _edicao.Escala(vistaId);
            if (e == null) return;
            e.TextosJuntos = _escTextos0;
            e.TextoMinimo = _escMinimo0;
        }

        /// <summary>Escape no meio do arrasto da escala: a vista volta ao que
        /// era no começo do gesto, tamanho e lugar, e ninguém paga nada.</summary>
        private void _CancelarEscala()
        {
            _escAtiva = false;
            var p = _edicao.Prancha(_chaveSel);
            var v = p?.Vista(_escVista);
            if (v != null)
            {
                _edicao.DefinirEscala(v.VistaId, v.Nome, _escF0, _escModelo);
                _ReporTextosDoGesto(v.VistaId);
                _edicao.MoverVista(p.Chave, v.VistaId, _escXv0, _escYv0);
            }
            _RenderFolha();
        }

        private void _SoltarEscala()
        {
            if (!_escAtiva) return;
            _escAtiva = false;
            // A click that never went past the threshold saves nothing; it only redraws so the
            // handle goes away.
            if (!_escAndou) { _RenderFolha(); return; }
            var v = _edicao.Prancha(_chaveSel)?.Vista(_escVista);
            if (v == null) return;
            string aviso = null;
            if (_escModelo && _escOrigEscala > 0)
            {
                // No modelo a escala inteira vira o campo "escala" da vista.
                string combo = "1:" + ((int)Math.Round(_escOrigEscala / _escF)).ToString();
                var itGesto = _ItemDaVista(v.VistaId);
                _edicao.EditarCampoDaVista(v.VistaId, "escala", combo, _ValorDaVistaNoProjeto(v.VistaId, "escala"), itGesto?.Name ?? v.Nome);
                if (!_EscalaDaLista(combo)) aviso = "Escala " + combo + ": fora da lista usual, mas é inteira e o Revit aceita";
            }
            else
            {
                // Texto de anotação não escala com a vista.
                bool podeReexportar = _ponte != null && _TemRevit;
                var cGesto = _ConteudoDe(v.VistaId, !podeReexportar);
                // With no content read yet and Revit available, the content is requested through
                // the queue, and the view stays pending in _textosSemDecisao until it arrives.
                if (cGesto == null && podeReexportar) _PedirConteudoPelaFila(v.VistaId);
                if (cGesto != null && cGesto.Imagens == 0 && cGesto.Textos > 0)
                    aviso = "Os textos mantêm o tamanho: texto de anotação não escala com a vista";
                var escGesto = _edicao.Escala(v.VistaId);
                if (escGesto != null && cGesto == null && podeReexportar)
                {
                    (_textosSemDecisao ??= new HashSet<long>()).Add(v.VistaId);
                }
                else _textosSemDecisao?.Remove(v.VistaId);
                // Abaixo do mínimo os textos deixam de acompanhar a vista, a
                // não ser que a mínima já esteja ligada; acima dele a mínima
                // é desligada.
                if (escGesto != null && (cGesto != null || !podeReexportar) && _AbaixoDoMinimo(cGesto, escGesto.Fator))
                {
                    if (!escGesto.TextoMinimo) _edicao.DefinirTextos(v.VistaId, false, false);
                }
                else if (escGesto != null && (cGesto != null || !podeReexportar) && escGesto.TextoMinimo) _edicao.DefinirTextos(v.VistaId, escGesto.TextosJuntos, false);
            }
            int qFolhas = _FolhasDaVista(v.VistaId);
            // The note about several sheets is added after any earlier warning, joined with ". ",
            // so both appear together in the footer.
            if (qFolhas > 1) aviso = (aviso == null ? "" : aviso + ". ") + "Aparece em " + qFolhas.ToString() + " pranchas: muda em todas";
            _DepoisDeEditar(false, true);
            if (aviso != null) { _avisoTela = aviso; _AtualizarRodapeTelaNova(); }
        }

        /// <summary>O menor texto do detalhe, reduzido pelo fator, fica abaixo
        /// de 1 mm.</summary>
        private static bool _AbaixoDoMinimo(CriarPranchasEngine.ConteudoDoDetalhe c, double f)
            => c != null && c.ImagemETexto && c.MenorTextoMm > 0 && f < 1 && c.MenorTextoMm * f < 0.9995;

        /// <summary>Muda o fator da vista; o centro se desloca para o lado do
        /// último canto arrastado.</summary>
        private void _MudarFatorDaVista(PranchaTela p, VistaNaFolha v, double novoF, bool soCaixa)
        {
            double atual = _FatorDaVista(v);
            _TamanhoBaseNaFolha(v, _ItemDaVista(v.VistaId), out double wB, out double hB);
            // The change in size is measured from the base size on the sheet times the difference
            // in factor; the centre moves by half of it toward the side of the last dragged
            // corner, so the opposite corner stays put.
            double dW = wB * (novoF - atual);
            double dH = hB * (novoF - atual);
            // A vista cresce pra onde o carimbo foi afastado: o centro
            // compensa metade do que muda de cada lado.
            string lado = null;
            _escUltimoCanto?.TryGetValue(v.VistaId, out lado);
            double cx = v.XMm, cy = v.YMm;
            if (lado != null)
            {
                cx += lado[0] == 'L' ? -dW / 2 : dW / 2;
                // Sheet Y points up: a top corner ('T') moves the centre upward, +dH/2.
                cy += lado[1] == 'T' ? dH / 2 : -dH / 2;
            }
            _edicao.DefinirEscala(v.VistaId, _ItemDaVista(v.VistaId)?.Name ?? v.Nome, novoF, soCaixa);
            _edicao.MoverVista(p.Chave, v.VistaId, cx, cy);
        }

        /// <summary>Volta a vista até o fator em que o menor texto fica com
        /// 1 mm (no máximo 100%), com os textos juntos.</summary>
        private void _VoltarAteMinimo(VistaNaFolha v, CriarPranchasEngine.ConteudoDoDetalhe c)
        {
            var p = _edicao.Prancha(_chaveSel);
            if (p == null || c == null || c.MenorTextoMm <= 0) return;
            // The factor at which the smallest text comes out at exactly 1 mm. Example: 2.5 mm
            // text gives 0.4. If the text is already 1 mm or less this would go above 1, so it
            // stops at 100% and shows a message instead.
            double novoF = 1.0 / c.MenorTextoMm;
            string promessa = null;
            var cv1 = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            if (novoF >= 1)
            {
                novoF = 1.0;
                promessa = "O menor texto já tem " + c.MenorTextoMm.ToString("0.0#", cv1) + " mm no projeto: voltou a 100%";
            }
            _MudarFatorDaVista(p, v, novoF, soCaixa: false);
            _edicao.DefinirTextos(v.VistaId, true, false);
            _DepoisDeEditar(false, true);
            if (promessa != null) { _avisoTela = promessa; _AtualizarRodapeTelaNova(); }
        }

        /// <summary>A faixa dos textos aparece para um detalhe com escala nova
        /// (não só caixa), quando o conteúdo tem imagem e texto ou ainda não
        /// foi lido.</summary>
        private bool _PerguntaTextos(VistaNaFolha v, PlaceableItem it)
        {
            if (!_EhDetalhe(it)) return false;
            var e = _edicao.Escala(v.VistaId);
            if (e == null || e.SoCaixa) return false;
            // Sem imagem e texto no conteúdo o código não pergunta,
            // o texto fica onde está.
            var c = _ConteudoDe(v.VistaId, false);
            return c == null || c.ImagemETexto;
        }

        private void _DesenharFaixaDosTextos(VistaNaFolha v, PlaceableItem it, Rect rc, bool sel)
        {
            if (!sel || !_PerguntaTextos(v, it)) return;
            var e = _edicao.Escala(v.VistaId);
            var faixa = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var cF = _ConteudoDe(v.VistaId, false);
            bool baixo = _AbaixoDoMinimo(cF, e.Fator);
            var cv = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            string men = 1.0.ToString("0.#", cv) + " mm";
            string ex = _rigExemploDetalhe ? "EXEMPLO, dados inventados · " : "";
            string txtF = baixo ? ex + "Textos ficariam com " + (cF.MenorTextoMm * e.Fator).ToString("0.0#", cv)
                    + " mm (mínimo " + men + ")"
                : ex + (e.Fator < 1 ? "Reduzir também os textos?" : "Ampliar também os textos?");
            faixa.Children.Add(new TextBlock { Text = txtF, FontSize = 10.5,
                FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            Action<string, bool, string, Action> mk = (t, ativo, tag, acao) =>
            {
                var ch = _Chip(t, ativo, acao, null);
                ch.Padding = new Thickness(7, 0, 7, 0);
                ch.Margin = new Thickness(0, 0, 3, 0);
                ch.Tag = tag;
                faixa.Children.Add(ch);
            };
            if (baixo)
            {
                mk("Voltar até " + men, false, "faixa-voltar", () => _VoltarAteMinimo(v, cF));
                mk("Texto em " + men + ", reduzir o resto", e.TextoMinimo, "faixa-texto-minimo", () => { _edicao.DefinirTextos(v.VistaId, true, true); _DepoisDeEditar(false, true); });
                mk("Manter o texto, reduzir o resto", !e.TextosJuntos, "faixa-manter-texto", () => { _edicao.DefinirTextos(v.VistaId, false, false); _DepoisDeEditar(false, true); });
            }
            else
            {
                mk("Textos juntos", e.TextosJuntos, "faixa-textos-juntos", () => { _edicao.DefinirTextos(v.VistaId, true, false); _DepoisDeEditar(false, true); });
                mk("Só a imagem", !e.TextosJuntos, "faixa-so-imagem", () => { _edicao.DefinirTextos(v.VistaId, false, false); _DepoisDeEditar(false, true); });
            }
            var box = new Border { Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.MarcaAssociadaBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(7, 2, 4, 2), Child = faixa, Tag = "faixa-textos",
                ToolTip = baixo ? "Manter o texto é o padrão: não cria tipo novo" : "Só a imagem é o padrão: não altera tipos do projeto" };
            // Stops the click on the strip from reaching the canvas, which would start a drag or
            // change the selection.
            box.MouseLeftButtonDown += (s2, ev) => ev.Handled = true;
            box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double tY = rc.Bottom + 15 + box.DesiredSize.Height;
            // The strip goes below the box when it fits on the canvas, otherwise it goes above it.
            double fy = tY <= _canvasFolha.ActualHeight ? rc.Bottom + 15 : rc.Top - box.DesiredSize.Height - 15;
            Canvas.SetLeft(box, Math.Max(2, Math.Min(rc.Left, _canvasFolha.ActualWidth - box.DesiredSize.Width - 2)));
            Canvas.SetTop(box, Math.Max(2, fy));
            Panel.SetZIndex(box, 37);
            _canvasFolha.Children.Add(box);
        }

        /// <summary>Chave da imagem do detalhe em escala: vista, fator e grupo dos textos.</summary>
        private static string _ChaveDaEscala(long id, double f, bool textos, bool minimo = false)
            => "escala:" + id.ToString() + ":" + f.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
            + ":" + (textos ? (minimo ? "m" : "t") : "i");

        /// <summary>Dá pra reexportar o detalhe no fator e grupo escolhidos:
        /// com prévias ligadas e com o Revit ou um exportador próprio.</summary>
        private bool _PodeReexportarDetalhe => _RenderPrevias && (_TemRevit || _rigExportarDetalhe != null);

        /// <summary>A miniatura real do detalhe no fator e grupo dos textos da escala</summary>
        private BitmapSource _ImagemRealDoDetalhe(VistaNaFolha v, PlaceableItem it, double larguraPx, bool naTela)
        {
            var e = _edicao?.Escala(v.VistaId);
            if (e == null || e.SoCaixa || !_RenderPrevias) return null;
            // Mínima é chave: quem está nela usa a imagem de texto reduzido.
            string k = _ChaveDaEscala(v.VistaId, e.Fator, e.TextosJuntos, e.TextoMinimo);
            if (_escalaImagem != null && _escalaImagem.TryGetValue(k, out var png))
                return _BitmapSemBranco(png, _DegrauDaFolha(png, larguraPx, v.VistaId, false, naTela));
            // No re-export while dragging, since every move would queue an image that the next
            // move makes useless.
            if (_PodeReexportarDetalhe && !_escAtiva)
            {
                _GarantirEstadoPrevias();
                // O que arrastou no meio da fila não vale mais nada: sai.
                _filaPrevias.RemoveAll(x => x.EscalaVistaId == v.VistaId && x.Chave != k);
                _Enfileirar(new PedidoPrevia { Chave = k, EscalaVistaId = v.VistaId, EscalaFator = e.Fator, EscalaTextos = e.TextosJuntos, EscalaMinimo = e.TextoMinimo }, true, false);
            }
            return null;
        }

        /// <summary>O pedido é da escala que a vista tem agora.</summary>
        private bool _EscalaSaoAsAtuais(PedidoPrevia p)
        {
            var e = _edicao?.Escala(p.EscalaVistaId);
            return e != null && _ChaveDaEscala(p.EscalaVistaId, e.Fator, e.TextosJuntos, e.TextoMinimo) == p.Chave;
        }

        /// <summary>A reexportação do gesto acabou: a miniatura entra por cima da
        /// do padrão sem tirar a vista da folha.</summary>
        private void _DetalheChegou(PedidoPrevia p, string caminho)
        {
            if (string.IsNullOrEmpty(caminho)) return;
            (_escalaImagem ??= new Dictionary<string, string>())[p.Chave] = caminho;
            // The path may have had an image cached earlier; forgetting it makes the next read
            // load the new file.
            _EsquecerImagem(caminho);
            // Redraws only if the finished image is still the view's current scale and no zoom is
            // running; otherwise the image stays in the cache for later.
            if (_EscalaSaoAsAtuais(p) && !_ZoomOcupado()) _RenderFolhaDeFundo();
        }

        /// <summary>Esquece as imagens, os conteúdos e as decisões pendentes
        /// dos detalhes em escala.</summary>
        private void _EsquecerImagensDosDetalhes()
        {
            // Only the "escala:" keys are removed from the tried set, so other preview attempts
            // are still not repeated.
            if (_chavesTentadas != null) _chavesTentadas.RemoveWhere(k => k.StartsWith("escala:", System.StringComparison.Ordinal));
            _escalaImagem?.Clear();
            _conteudosDetalhe?.Clear();
            _conteudosChegando = null;
            _textosSemDecisao?.Clear();
        }

        private void _DesenharAvisoDoDetalhe(VistaNaFolha v, PlaceableItem it, Rect rc)
        {
            var e = _edicao.Escala(v.VistaId);
            if (e == null) return;
            var c = _ConteudoDe(v.VistaId, false);
            string txt;
            if (e.SoCaixa) txt = "Escala nova: tamanho aproximado até gravar";
            else if (!_PodeReexportarDetalhe) txt = !e.TextosJuntos && (c == null || c.Textos > 0)
                    ? "Prévia: aqui tudo escala junto; os textos ficam do tamanho atual ao gravar, e a imagem certa só vem do Revit"
                    : "Prévia: o tamanho real dos textos só o Revit dá";
            else if (_escalaImagem != null && _escalaImagem.ContainsKey(_ChaveDaEscala(v.VistaId, e.Fator, e.TextosJuntos, e.TextoMinimo))) txt = "Imagem do Revit com o tamanho novo · grava em Aplicar";
            else txt = "Atualizando…";
            // Na linha de baixo da faixa, fora do miolo da vista: em cima da
            // imagem o texto não se lê e o gesto de arrastar ficaria
            // travado nele.
            if (_vistaSelFolha == v.VistaId) _AvisoNaLinha(txt, "aviso-escala");
        }
    }
}
