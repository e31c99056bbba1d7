using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        internal bool _TituloDaArea(CriarPranchasEngine.PranchaTela p, CriarPranchasEngine.VistaNaFolha v)
        {
            if (p == null || v == null || v.EhTabela
                || string.IsNullOrEmpty(p.LayoutId)) return false;
            CriarPranchasEngine.PacoteDeLayout pac = _PacoteDoLayout(p.LayoutId);
            if (pac == null) return false;
            // A área em que o bloco cai: a menor das áreas que contêm o centro
            // dele, em mm.
            CriarPranchasEngine.ItemDoLayout area = null;
            // Areas with zero or negative size are skipped, so they can never claim a block.
            foreach (var a in pac.Itens.Where(x => x.Tipo == CriarPranchasEngine.TipoDeItemDoLayout.Area
                && x.WMm > 0 && x.HMm > 0))
            {
                // An area holds the block when the block's centre lies within half the area's
                // width and height of the area's centre. When areas overlap, the smallest by area
                // wins, so a nested area beats the one around it.
                if (Math.Abs(v.XMm - a.XMm) <= a.WMm / 2 && Math.Abs(v.YMm - a.YMm) <= a.HMm / 2
                    && (area == null || a.WMm * a.HMm < area.WMm * area.HMm)) area = a;
            }
            if (area == null) return false;   // solto o bloco de título é o do tipo escolhido
            // Se a área mostra o título, o título da vista vai para onde o da
            // área estava, e fica travado.
            if (area.MostrarTitulo != 0)
            {
                // The title offset is stored relative to the view, so the area's absolute title
                // position is turned back into an offset. With area X=100, title offset 5 and view
                // X=98, the result is 7.
                v.TituloRelXMm = area.XMm + area.TituloRelXMm - v.XMm;
                v.TituloRelYMm = area.YMm + area.TituloRelYMm - v.YMm;
                v.TituloTravado = true;
            }
            // O tipo do bloco, por esta ordem: o tipo de viewport com o nome que a
            // área guardou, quem mostra o título como ela mostra, e por último um
            // tipo novo feito a partir do primeiro tipo deste projeto.
            var tipos = _retrato?.TiposViewport
                ?? new System.Collections.Generic.List<CriarPranchasEngine.TipoDeViewport>();
            // Names are matched case-sensitively, so a type that differs only in case is not
            // picked by name.
            var porNome = tipos.FirstOrDefault(x => string.Equals(x.Nome, area.TipoDeTitulo, StringComparison.Ordinal));
            if (porNome != null) { _edicao.TrocarTipoViewport(p.Chave, v.VistaId, porNome); return true; }
            var igual = tipos.FirstOrDefault(x => x.MostrarTitulo == area.MostrarTitulo);
            if (igual != null) { _edicao.TrocarTipoViewport(p.Chave, v.VistaId, igual); return true; }
            var qualquer = tipos.FirstOrDefault();
            // With no viewport types at all, nothing is changed or created, but the method still
            // reports that it matched an area.
            if (qualquer != null)
            {
                // The new type is only recorded on the view here; it is built elsewhere.
                v.NovoTipo = new CriarPranchasEngine.NovoTipoDeViewport
                {
                    BaseId = qualquer.Id,
                    FamiliaTituloId = qualquer.FamiliaTituloId,
                    FamiliaTituloNome = qualquer.FamiliaTituloNome,
                    MostrarTitulo = area.MostrarTitulo,
                    Nome = string.IsNullOrEmpty(area.TipoDeTitulo) ? "Layout " + pac.Nome : area.TipoDeTitulo
                };
            }
            return true;
        }

        // Os avisos que pedem confirmação antes de exportar o layout, só dos itens
        // que vão junto: sem os que o usuário mandou deixar de fora e sem as áreas.
        internal static List<string> _AlertasAoExportar(CriarPranchasEngine.PacoteDeLayout pac)
        {
            // A blank source project gives an empty list of roots instead of one blank root.
            var raizes = string.IsNullOrWhiteSpace(pac.ProjetoDeOrigem) ? new string[0] : new[] { pac.ProjetoDeOrigem };
            var recados = new List<string>();
            foreach (var a in CriarPranchasEngine.ConferenciaDoLayout.Conferir(pac, raizes)
                                                  .Where(x => x.Gravidade == CriarPranchasEngine.GravidadeDoAviso.Confirmar))
            {
                var item = pac.Itens.FirstOrDefault(x => x.Chave == a.Item);
                // Warnings for items that are not found, not taken, or are areas never reach the
                // receiver, so they are dropped.
                if (item == null || item.Destino == CriarPranchasEngine.DestinoDoItem.NaoLevar
                    || item.Tipo == CriarPranchasEngine.TipoDeItemDoLayout.Area) continue;
                // O parâmetro que o usuário mandou não levar não vira recado.
                if (!string.IsNullOrEmpty(a.Parametro)
                    && item.Parametros.Any(q => q.Nome == a.Parametro && !q.Levar)) continue;
                // Sem parâmetro, o item que vai com "REVISAR" avisa isso.
                if (string.IsNullOrEmpty(a.Parametro) && item.Destino == CriarPranchasEngine.DestinoDoItem.LevarComRevisar)
                    recados.Add("Com REVISAR: " + a.Texto);
                else recados.Add(a.Texto);
            }
            return recados;
        }

        // Exporta o pacote do layout para o arquivo de destino: devolve o erro, ou
        // vazio se deu certo.
        internal string _ExportarLayoutPara(string id, string destino)
        {
            var r = CriarPranchasEngine.ArquivoDeLayout.Exportar(PastaDoPacote(id), destino);
            if (!r.Ok)
                return !string.IsNullOrEmpty(r.Erro) ? r.Erro : "Não foi possível exportar.";
            return "";
        }

        // Traz um pacote de outra máquina para o armazém do usuário e o guarda como
        // um LayoutTemplate comum — a partir daí corre no mesmo lugar de um layout
        // salvo daqui. O nome escolhido é conferido contra os que já existem, que o
        // cadastro é por nome e dois deles não convivem com o mesmo nome.
        internal CriarPranchasEngine.LayoutTemplate _ImportarLayoutDe(string arquivo, out string erro)
        {
            erro = "";
            var r = CriarPranchasEngine.ArquivoDeLayout.Importar(
                arquivo, Path.Combine(CriarPranchasEngine.ArmazemDeLayouts.Pasta, "pacotes"));
            if (!r.Ok || r.Pacote == null)
            {
                erro = !string.IsNullOrEmpty(r.Erro) ? r.Erro : "Não foi possível importar.";
                return null;
            }
            var t = _LayoutDoPacote(r.Pacote);
            // The imported template keeps the package Id, so the package folder and the template
            // stay linked.
            t.Id = r.Pacote.Id;
            var nome = r.Pacote.Nome ?? "Layout";
            var usados = new HashSet<string>(
                (_layoutManager?.Templates ?? new List<CriarPranchasEngine.LayoutTemplate>())
                    .Select(x => x.Name ?? ""), StringComparer.OrdinalIgnoreCase);
            var n = 1;
            // Duplicate names are compared case-insensitively. The first retry is "Name
            // (importado)", then "Name (importado 2)", and so on until a name is free.
            while (usados.Contains(nome))
            {
                nome = (r.Pacote.Nome ?? "Layout")
                     + " (importado" + (n > 1 ? " " + n.ToString(CultureInfo.InvariantCulture) : "") + ")"; n++;
            }
            t.Name = nome;
            // A null from Salvar counts as an error only when it leaves a message; otherwise the
            // template is returned anyway.
            if (_layoutManager.Salvar(t) == null && !string.IsNullOrEmpty(_layoutManager.UltimoErro))
            {
                erro = _layoutManager.UltimoErro;
                return null;
            }
            return t;
        }

        // Exportar o layout escolhido na tela nova: os avisos do que quem receber
        // vai ver saem antes, e o nome do arquivo sai do nome do layout.
        private void _ExportarLayoutEscolhido()
        {
            var t = _LayoutSelecionadoTelaNova();
            var pac = t == null ? null : _PacoteDoLayout(t.Id);
            if (pac == null)
            {
                DialogoAviso.Info(_window, "Escolha um layout salvo pelo botão Salvar.",
                                  "Nada para exportar");
                return;
            }
            var avisos = _AlertasAoExportar(pac);
            // With no warnings, export goes straight to the save dialog; otherwise cancelling the
            // list stops the export.
            if (avisos.Count > 0 && !DialogoAviso.Confirmar(_window,
                    "Quem receber este layout vai ver:", "Exportar " + t.Name,
                    TipoAviso.Aviso, new OpcoesAviso { Itens = avisos, RotuloOk = "Exportar" }))
                return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title    = "Exportar layout",
                Filter   = "Layout do RaltaTix (*.artemislayout)|*.artemislayout",
                FileName = string.Join("_", (t.Name ?? "layout").Split(Path.GetInvalidFileNameChars()))
                         + ".artemislayout"
            };
            if (dlg.ShowDialog(_window) != true) return;
            var erro = _ExportarLayoutPara(t.Id, dlg.FileName);
            if (!string.IsNullOrEmpty(erro))
                DialogoAviso.Erro(_window, erro, "Não foi possível exportar");
        }

        private void _ImportarLayoutEscolhido()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Importar layout",
                Filter = "Layout do RaltaTix (*.artemislayout)|*.artemislayout"
            };
            if (dlg.ShowDialog(_window) != true) return;
            string erro;
            if (_ImportarLayoutDe(dlg.FileName, out erro) == null)
            {
                DialogoAviso.Erro(_window, erro, "Não foi possível importar");
                return;
            }
            _SincronizarComboLayoutTela(_edicao?.Prancha(_chaveSel));
        }

        // O pacote do layout, lido da pasta dele e guardado depois da primeira
        // leitura.
        internal CriarPranchasEngine.PacoteDeLayout _PacoteDoLayout(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (_pacotesLidos == null)
                _pacotesLidos = new Dictionary<string, CriarPranchasEngine.PacoteDeLayout>(StringComparer.Ordinal);
            CriarPranchasEngine.PacoteDeLayout pac;
            if (_pacotesLidos.TryGetValue(id, out pac)) return pac;
            // A failed read is cached too, so a missing package is not read again until the cache
            // is cleared.
            return _pacotesLidos[id] = CriarPranchasEngine.PacoteDeLayout.LerDaPasta(PastaDoPacote(id));
        }

        // Os itens do layout que esta prancha vai receber: nenhum na folha de
        // origem do layout; nos outros casos, sem o que não vai, sem as áreas e o
        // carimbo, e sem o que a prancha já tem como vista.
        internal List<CriarPranchasEngine.ItemDoLayout> _ItensParaLancar(CriarPranchasEngine.PranchaTela p, string id)
        {
            var itens = new List<CriarPranchasEngine.ItemDoLayout>();
            var pac = p == null ? null : _PacoteDoLayout(id);
            // On the layout's own source sheet, the items are already there, so nothing is placed.
            if (pac == null || string.Equals(pac.FolhaDeOrigem, p.Chave, StringComparison.Ordinal)) return itens;
            // As vistas da prancha mandam: o que já tem uma vista lá (tabela,
            // legenda ou vista de desenho do mesmo nome) fica de fora.
            var jaNaPrancha = new HashSet<string>(p.Vistas.Select(
                v => _ItemDaVista(v.VistaId)?.Name ?? v.Nome ?? ""), StringComparer.OrdinalIgnoreCase);
            foreach (var i in pac.Itens)
            {
                if (i.Destino == CriarPranchasEngine.DestinoDoItem.NaoLevar) continue;
                if (i.Tipo == CriarPranchasEngine.TipoDeItemDoLayout.Carimbo
                    || i.Tipo == CriarPranchasEngine.TipoDeItemDoLayout.Area) continue;
                if ((i.Tipo == CriarPranchasEngine.TipoDeItemDoLayout.Legenda
                    || i.Tipo == CriarPranchasEngine.TipoDeItemDoLayout.VistaDeDesenho
                    || i.Tipo == CriarPranchasEngine.TipoDeItemDoLayout.Tabela)
                    && jaNaPrancha.Contains(i.Nome)) continue;
                itens.Add(i);
            }
            return itens;
        }

        private bool _TemConteudoParaLancar(CriarPranchasEngine.PranchaTela p, string id)
        {
            return !string.IsNullOrEmpty(id) && _ItensParaLancar(p, id).Count > 0;
        }

        // A imagem do carimbo que o pacote do layout traz, se houver e o arquivo
        // existir.
        private string _CarimboDoLayout(CriarPranchasEngine.PranchaTela p)
        {
            if (string.IsNullOrEmpty(p?.LayoutALancar)) return null;
            var pac = _PacoteDoLayout(p.LayoutALancar);
            var i = pac?.Itens.FirstOrDefault(x => x.Tipo == CriarPranchasEngine.TipoDeItemDoLayout.Carimbo
                && !string.IsNullOrEmpty(x.Imagem));
            if (i == null) return null;
            // Package paths use "/", which is turned into the local separator before the file is
            // checked.
            var arq = Path.Combine(PastaDoPacote(p.LayoutALancar), i.Imagem.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(arq) ? arq : null;
        }

        // Desenha, sobre a folha, os itens que o layout dela traz, cada um com a
        // pega para arrastar, e marca com "REVISAR" o que pede retoque.
        private void _DesenharConteudoDoLayout(CriarPranchasEngine.PranchaTela p)
        {
            if (string.IsNullOrEmpty(p?.LayoutALancar)) return;
            var pac = _PacoteDoLayout(p.LayoutALancar);
            if (pac == null) return;
            var pasta = PastaDoPacote(p.LayoutALancar);
            double e = _geoFolha.Escala;
            foreach (var i in _ItensParaLancar(p, p.LayoutALancar))
            {
                // Posição que vale para o que o usuário já mexeu, ou a do layout
                // se nunca mudou.
                double[] pos;
                // A saved position holds [X, Y] in mm. When none exists, pos stays null and the
                // next line falls back to the layout's Y as well.
                double x = p.LayoutPosicoes.TryGetValue(i.Chave, out pos) ? pos[0] : i.XMm;
                double y = pos != null ? pos[1] : i.YMm;
                var rc = MiniaturaDeLayout.RetanguloPorPosicao(new CriarPranchasEngine.PosicaoNaFolha
                {
                    XMm = x, YMm = y,
                    FolhaWMm = p.FolhaWMm, FolhaHMm = p.FolhaHMm
                }, Math.Max(1, i.WMm * e), Math.Max(1, i.HMm * e), _geoFolha);
                FrameworkElement el = null;
                if (i.Tipo == CriarPranchasEngine.TipoDeItemDoLayout.Texto)
                    el = new TextBlock
                    {
                        Text = i.Texto ?? "",
                        FontSize = Math.Max(6, 2.5 * e * 1.4),
                        Foreground = ArtemisTheme.TextoCorpoBrush
                    };
                else if (i.Tipo == CriarPranchasEngine.TipoDeItemDoLayout.Forma)
                    el = _DesenhoDaForma(i, rc, e);
                else
                {
                    var arq = string.IsNullOrEmpty(i.Imagem) ? null
                        : Path.Combine(pasta, i.Imagem.Replace('/', Path.DirectorySeparatorChar));
                    // A missing or unreadable image leaves fonte null, and a named placeholder is
                    // drawn instead.
                    var fonte = arq != null && File.Exists(arq) ? _Imagem(arq, _DegrauDaFolha(arq, rc.Width, -1L, false, true)) : null;
                    if (fonte != null)
                        el = new Image { Source = fonte, Stretch = Stretch.Uniform };
                    else
                    {
                        // A imagem que não se lê (sumiu do pacote) anuncia o nome,
                        // para não parecer um buraco do canvas.
                        var b = new Border { Background = ArtemisTheme.FundoSecaoSutilBrush };
                        b.Child = new TextBlock { Text = i.Nome ?? "", FontSize = 9,
                            Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(3),
                            TextTrimming = TextTrimming.CharacterEllipsis };
                        el = b;
                    }
                }
                if (el == null) continue;
                // The drawing ignores the mouse so clicks reach the handle placed over it.
                el.IsHitTestVisible = false;
                el.Tag = "do-layout";       // o canvas some com o que é do layout
                el.Width = rc.Width; el.Height = rc.Height;
                Canvas.SetLeft(el, rc.X); Canvas.SetTop(el, rc.Y);
                _canvasFolha.Children.Add(el);

                // Em cima vem a pega do arrastar, para o item (texto e imagem
                // contam como item) poder se movimentar — a posição dele é
                // folha+mm, e quem guarda é esta prancha.
                var pega = new Border
                {
                    Width = rc.Width, Height = rc.Height,
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.SizeAll,
                    Tag = "do-layout:" + i.Chave,
                    ToolTip = i.Nome + "\nDo layout: entra ao Aplicar"
                };
                Canvas.SetLeft(pega, rc.X); Canvas.SetTop(pega, rc.Y);
                // Handles sit above the drawings, and the REVISAR marks, at 24, sit above the
                // handles.
                Panel.SetZIndex(pega, 8);
                // These are copied into locals so each handler keeps its own item and drawing.
                var chaveItem = i.Chave;
                var emCima = el;
                pega.MouseLeftButtonDown += (s, ev) =>
                {
                    ev.Handled = true;
                    pega.CaptureMouse();
                    // The mouse is captured so moves and the release still arrive when the pointer
                    // leaves the handle.
                    _IniciarArrasteLayout(pega, emCima, chaveItem, _PosMouse(ev, _canvasFolha));
                };
                pega.MouseMove += (s, ev) =>
                {
                    // Only the handle that started the drag reacts; other handles ignore the
                    // moves.
                    if (ReferenceEquals(_arrLayEl, pega) && pega.IsMouseCaptured)
                        _MoverArrasteLayout(_PosMouse(ev, _canvasFolha));
                };
                pega.MouseLeftButtonUp += (s, ev) =>
                {
                    if (!ReferenceEquals(_arrLayEl, pega)) return;
                    ev.Handled = true;
                    _SoltarArrasteLayout();
                    pega.ReleaseMouseCapture();
                };
                pega.LostMouseCapture += (s, ev) =>
                {
                    if (!ReferenceEquals(_arrLayEl, pega)) return;
                    // On lost capture the drag is dropped without saving and the sheet is redrawn,
                    // putting the item back at its stored position.
                    _arrLayEl = null;
                    _RenderFolha();
                };
                _canvasFolha.Children.Add(pega);

                // O item que vai com "REVISAR" ganha a mesma marca diagonal na tela.
                if (i.Destino == CriarPranchasEngine.DestinoDoItem.LevarComRevisar)
                    _DesenharRevisarNaFolha(rc);
            }
            // As áreas do pacote sem item ligado também pedem revisão.
            foreach (var s in pac.Areas.Where(x => string.IsNullOrEmpty(x.Item)))
            {
                var r = MiniaturaDeLayout.RetanguloPorPosicao(
                    new CriarPranchasEngine.PosicaoNaFolha
                    {
                        XMm = s.XMm, YMm = s.YMm,
                        FolhaWMm = p.FolhaWMm, FolhaHMm = p.FolhaHMm
                    }, Math.Max(1, s.WMm * e), Math.Max(1, s.HMm * e), _geoFolha);
                _DesenharRevisarNaFolha(r);
            }
        }

        // Começa um arrasto de um item do layout (clique, desde que mova).
        private void _IniciarArrasteLayout(FrameworkElement pega, FrameworkElement desenho, string item, Point p)
        {
            _arrLayEl = pega; _arrLayDesenho = desenho; _arrLayItem = item;
            _arrLayPega = p; _arrLayAtivo = false;
            _arrLayPos0 = new Point(Canvas.GetLeft(pega), Canvas.GetTop(pega));
        }

        // Move o item e o desenho dele juntos enquanto o botão estiver preso.
        private void _MoverArrasteLayout(Point p)
        {
            // Movement under 4 px from the press point is ignored until the drag becomes active,
            // so a plain click does not shift the item. Once active, every move counts, even back
            // inside the 4 px.
            if (_arrLayEl == null || ((p - _arrLayPega).Length < 4 && !_arrLayAtivo)) return;
            _arrLayAtivo = true;
            double nx = _arrLayPos0.X + p.X - _arrLayPega.X;
            double ny = _arrLayPos0.Y + p.Y - _arrLayPega.Y;
            Canvas.SetLeft(_arrLayEl, nx); Canvas.SetTop(_arrLayEl, ny);
            if (_arrLayDesenho != null) { Canvas.SetLeft(_arrLayDesenho, nx); Canvas.SetTop(_arrLayDesenho, ny); }
        }

        // O item solto entra na prancha (texto e imagem contam como item): a
        // posição nova é do layout desta prancha e nada mais.
        private void _SoltarArrasteLayout()
        {
            // The drag state is copied and cleared before any early return, so a failed drop never
            // leaves a stale drag behind.
            var el = _arrLayEl; bool ativo = _arrLayAtivo;
            _arrLayEl = null; _arrLayAtivo = false;
            var p = _edicao?.Prancha(_chaveSel);
            // A click without movement (inactive drag) or a scale of zero or less saves nothing;
            // the zero check also keeps the division below from running on zero.
            if (el == null || !ativo || p == null || _geoFolha.Escala <= 0) return;
            var pac = _PacoteDoLayout(p.LayoutALancar);
            var i = pac?.Itens.FirstOrDefault(x => x.Chave == _arrLayItem);
            if (i == null) return;
            double[] atual;
            // The drag starts from the position this sheet already saved for the item, falling
            // back to the layout's own position. Starting from the layout position would throw
            // away earlier moves.
            double baseX = p.LayoutPosicoes.TryGetValue(i.Chave, out atual) ? atual[0] : i.XMm;
            double baseY = atual != null ? atual[1] : i.YMm;
            double ex = _geoFolha.Escala;
            double novoX = baseX + (Canvas.GetLeft(el) - _arrLayPos0.X) / ex;
            // Canvas Y grows downward while sheet millimetres grow upward, so the vertical drag is
            // subtracted. Dividing by the scale turns pixels back into mm: at 2 px/mm, a drag of
            // 40 px down lowers the item by 20 mm.
            double novoY = baseY - (Canvas.GetTop(el) - _arrLayPos0.Y) / ex;
            _edicao.MoverItemDoLayout(p.Chave, i.Chave, novoX, novoY);
            _DepoisDeEditar(false, true);
        }

        // O "REVISAR" em diagonal dentro da caixa tracejada do item que pede
        // retoque (fora do ar).
        private void _DesenharRevisarNaFolha(Rect r)
        {
            var caixa = new System.Windows.Shapes.Rectangle { Width = r.Width, Height = r.Height,
                Stroke = ArtemisTheme.StatusErroTextoBrush, StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection(new[] { 4.0, 3.0 }),
                IsHitTestVisible = false, Tag = "do-layout-revisar" };
            Canvas.SetLeft(caixa, r.X); Canvas.SetTop(caixa, r.Y);
            Panel.SetZIndex(caixa, 24);
            _canvasFolha.Children.Add(caixa);
            var rot = new TextBlock
            {
                Text = "REVISAR",
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.StatusErroTextoBrush,
                FontSize = Math.Max(9, Math.Min(64, Math.Min(r.Width, r.Height) * 0.28)),
                IsHitTestVisible = false,
                Tag = "do-layout-revisar",
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(-35)
            };
            // The label is measured at its natural size so it can be centred in the box. The
            // rotation is a render transform, so it does not change this size.
            rot.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(rot, r.X + (r.Width - rot.DesiredSize.Width) / 2);
            Canvas.SetTop(rot, r.Y + (r.Height - rot.DesiredSize.Height) / 2);
            Panel.SetZIndex(rot, 24);
            _canvasFolha.Children.Add(rot);
        }

        // A forma do layout na tela: os pontos vêm do texto do item, em mm do
        // papel, e são postos em relação à caixa dele.
        private static FrameworkElement _DesenhoDaForma(CriarPranchasEngine.ItemDoLayout i, Rect rc, double e)
        {
            var pts = (i.Texto ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split(',')).Where(s => s.Length == 2)
                .Select(s => new Point(
                    (double.Parse(s[0], CultureInfo.InvariantCulture) - (i.XMm - i.WMm / 2)) * e,
                    (i.YMm + i.HMm / 2 - double.Parse(s[1], CultureInfo.InvariantCulture)) * e)).ToList();
            // A shape needs at least two points; with fewer, no element is drawn and the caller
            // skips the item.
            if (pts.Count < 2) return null;
            Geometry g;
            if (i.TipoFamilia == "Circulo")
            {
                // For a circle the second point only sets the radius, as its distance from the
                // centre at the first point.
                var d = (pts[1] - pts[0]).Length;
                g = new EllipseGeometry(pts[0], d, d);
            }
            else if (i.TipoFamilia == "Retangulo") g = new RectangleGeometry(new Rect(pts[0], pts[1]));
            else
            {
                // Only polygons and hatches close back to the first point; other kinds stay open
                // lines.
                var fig = new PathFigure { StartPoint = pts[0], IsClosed = i.TipoFamilia == "Poligono" || i.TipoFamilia == "Hachura" };
                foreach (var p in pts.Skip(1)) fig.Segments.Add(new LineSegment(p, true));
                var pg = new PathGeometry(); pg.Figures.Add(fig); g = pg;
            }
            return new System.Windows.Shapes.Path { Data = g, Stroke = ArtemisTheme.TextoCorpoBrush, StrokeThickness = 1 };
        }
    }
}
