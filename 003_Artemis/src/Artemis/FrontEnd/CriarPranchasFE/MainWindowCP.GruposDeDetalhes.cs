using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Artemis.Core;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        // -------------------------- Avisos dentro da folha --------------------------

        // Aviso de vista FORA da folha: bolinha laranja "!" alinhada com a vista; clique dá as
        // opções "Mandar para outra prancha" (as pranchas que cabem) e "Prancha nova"
        private void _DesenharAvisoDeFora(PranchaTela p, VistaNaFolha v, PlaceableItem it, Rect rc)
        {
            StackPanel corpo = new StackPanel { Orientation = Orientation.Horizontal };
            corpo.Children.Add(new TextBlock { Text = "!", FontSize = 11, FontWeight = FontWeights.Bold, FontFamily = M_FONTE, Foreground = ArtemisTheme.AvisoTextoBrush, VerticalAlignment = VerticalAlignment.Center });
            // The text appears only when the view box is at least 150 wide; narrower boxes get
            // just the "!".
            if (rc.Width >= 150)
            {
                corpo.Children.Add(new TextBlock { Text = "Mandar para outra prancha", FontSize = 10, FontFamily = M_FONTE, Foreground = ArtemisTheme.AvisoTextoBrush, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Tag = "fora-texto" });
            }

            Border pill = new Border { Tag = "fora-aviso", Child = corpo, Cursor = Cursors.Hand, ToolTip = "Fora da folha, sem espaço livre. Mandar para outra prancha", Background = ArtemisTheme.AvisoFundoBrush, BorderBrush = ArtemisTheme.AvisoTextoBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 2, 6, 2) };
            pill.MouseLeftButtonDown += delegate(object sAv, MouseButtonEventArgs eAv)
            {
                // Handled keeps the click from also reaching the sheet under the pill.
                eAv.Handled = true;
                _MenuMandarParaOutra(p, v, it, pill);
            };
            Canvas.SetLeft(pill, rc.X + 3);
            Canvas.SetTop(pill, rc.Y + 3);
            Panel.SetZIndex(pill, 30);
            _canvasFolha.Children.Add(pill);
        }

        // As pranchas que esta vista cabe, na ordem em que o menu as lista: primeiro as já lidas com espaço;
        // o valor do par é o resultado da conta, ou null enquanto a prancha ainda está sendo lida
        private List<KeyValuePair<PranchaTela, bool?>> _PranchasParaMandar(PranchaTela origem, PlaceableItem it)
        {
            List<KeyValuePair<PranchaTela, bool?>> cabem = new List<KeyValuePair<PranchaTela, bool?>>(), semEspaco = new List<KeyValuePair<PranchaTela, bool?>>(), aIndo = new List<KeyValuePair<PranchaTela, bool?>>();
            long idIt = _IdDe(it);
            foreach (string g in _GruposNaOrdem())
            {
                foreach (PranchaTela q in _edicao.DoGrupo(g))
                {
                    // Skips deleted sheets, the origin itself and any sheet that already holds
                    // this view, so the menu never offers a move that would duplicate it.
                    if (q == null || q.Apagada || q.Chave == origem.Chave || q.Vista(idIt) != null) continue;

                    // A folha de destino ainda não foi lida: a prancha entra no menu sem a conta feita,
                    // logo depois das que cabem
                    if (_FolhaPendente(q)) { aIndo.Add(new KeyValuePair<PranchaTela, bool?>(q, null)); continue; }

                    List<long> avisos;
                    // The search starts from the centre of the destination sheet; only whether any
                    // spot came back matters here, the spots and the warnings are discarded.
                    List<LugarDaVista> onde = _ProcurarLugares(q, new PlaceableItem[] { it }, null, q.FolhaWMm / 2.0, q.FolhaHMm / 2.0, out avisos);
                    (onde.Count > 0 ? cabem : semEspaco).Add(new KeyValuePair<PranchaTela, bool?>(q, onde.Count > 0));
                }
            }
            // Order of the menu: sheets where a spot was found, then sheets whose sheet is still
            // being read (value null), then sheets with no room (value false); order within each
            // bucket follows the groups and their sheets.
            return cabem.Concat(aIndo).Concat(semEspaco).ToList();
        }

        // O menu da bolinha de fora: as pranchas que a vista cabe e, por último, "Prancha nova"
        private void _MenuMandarParaOutra(PranchaTela p, VistaNaFolha v, PlaceableItem it, FrameworkElement ancora)
        {
            if (it == null) return;
            long id = v.VistaId;
            const int TETO = MENU_PRANCHAS_TETO;

            List<KeyValuePair<string, Action>> itens = new List<KeyValuePair<string, Action>>();
            foreach (KeyValuePair<PranchaTela, bool?> oq in _PranchasParaMandar(p, it).Take(TETO))
            {
                PranchaTela q = oq.Key;
                string aviso = oq.Value == true ? "" : (oq.Value == null ? "  (ainda sendo lida)" : "  (sem espaço: fica fora da folha)");
                itens.Add(new KeyValuePair<string, Action>(q.Numero + "  " + q.Nome + aviso, delegate { _MandarVistaPara(p.Chave, id, q.Chave); }));
            }
            itens.Add(new KeyValuePair<string, Action>("Prancha nova", delegate { _MandarVistaParaNova(p.Chave, id); }));
            _AbrirMenu(ancora.TranslatePoint(new Point(0, ancora.ActualHeight + 2), _pageTelaNova), itens);
        }

        // Tira a vista da prancha de origem e a coloca na de destino (onde couber, ou dando o aviso de que não coube)
        private bool _MandarVistaPara(string origem, long id, string destino)
        {
            PlaceableItem it = _ItemDaVista(id);
            PranchaTela pd = _edicao.Prancha(destino);
            if (it == null || pd == null) return false;
            // If the destination sheet still has to be read, this same move is queued to run again
            // once reading ends, and true is returned now; the origin is not touched until then.
            if (_DepoisDeLerFolha(pd, delegate { _MandarVistaPara(origem, id, destino); }, false)) return true;
            // The view leaves the origin before the search, so a failure to remove it stops here
            // with both sheets unchanged.
            if (!_edicao.TirarVista(origem, id)) return false;

            List<long> avisos;
            List<LugarDaVista> pos = _ProcurarLugares(pd, new PlaceableItem[] { it }, null, pd.FolhaWMm / 2.0, pd.FolhaHMm / 2.0, out avisos);
            // With no free spot the view is still placed, at a position off the sheet; pos[0] is
            // read below on the assumption that this fallback always returns at least one spot.
            if (pos.Count == 0) pos = _LugaresForaDaFolha(pd, new PlaceableItem[] { it });

            double w, h;
            // Width and height come from the view as a member, so a view from a shrunken group
            // keeps that size on the destination instead of its full size.
            _TamanhoDoMembro(it, id, out w, out h);   // o membro no tamanho que a vista estava na origem (grupo encolhido)
            string sel0 = _chaveSel;
            // The screen pattern is read through _chaveSel, so it is pointed at the destination
            // while the view is placed and restored in finally even if placing throws.
            _chaveSel = destino;   // o padrão de tela da prancha de destino vale aqui
            try
            {
                VistaNaFolha nv = _edicao.ColocarVista(destino, id, it.Name, pos[0].XMm, pos[0].YMm, w, h, _EhTabela(it));
                if (nv != null) _AplicarPadraoNaVista(nv, it);
            }
            finally { _chaveSel = sel0; }
            _DepoisDeEditar();

            // The off-sheet wording is chosen by comparing X with the sheet width: a spot to the
            // right of the sheet means the view landed outside.
            _avisoTela = it.Name + " foi para a prancha " + pd.Numero + (pos[0].XMm > pd.FolhaWMm ? ", fora da folha: ela não tem espaço" : "");
            _AtualizarRodapeTelaNova();
            return true;
        }

        // Leva a vista para uma prancha nova no mesmo grupo da origem (carimbo da fonte atual)
        private void _MandarVistaParaNova(string origem, long id)
        {
            PranchaTela pdOrigem = _edicao.Prancha(origem);
            if (pdOrigem == null) return;
            long sheetTypeId; string sheetNum; double wMm, hMm;
            _CarimboDaNova(out sheetTypeId, out sheetNum, out wMm, out hMm);
            // The new sheet takes the next free number in the origin's group and the title block
            // of the current source, then the ordinary move runs against it, which may wait for
            // that sheet to be read.
            PranchaTela nova = _edicao.NovaPrancha(_ProximoNumeroLivre(pdOrigem.Grupo), "Nova prancha", pdOrigem.Grupo, sheetTypeId, sheetNum, wMm, hMm);
            if (nova != null) _MandarVistaPara(origem, id, nova.Chave);
        }

        // --------------------------- Grupos de detalhes ---------------------------

        // Os grupos do plano, lidos do armário só na primeira vez
        private List<GrupoDeDetalhes> _Grupos()
        {
            // Read once per window and cached; every later change edits this same list and is
            // written back through _SalvarGrupos.
            if (_gruposDetalhes == null) _gruposDetalhes = ArmazemDeGrupos.Ler(_plano?.Id);
            return _gruposDetalhes;
        }

        // Guarda os grupos no armário; se não der, avisa no rodapé
        private void _SalvarGrupos()
        {
            string dano = ArmazemDeGrupos.Salvar(_plano?.Id, _Grupos());
            if (dano != null)
            {
                _avisoTela = "Não deu para guardar os grupos: " + dano;
                _AtualizarRodapeTelaNova();
            }
        }

        // A vista pelo Id antigo; se ele foi perdido é curado pelo nome, e o grupo passa a guardar o Id novo
        private PlaceableItem _ItemDoMembro(GrupoDeDetalhes g, MembroDeGrupo m)
        {
            PlaceableItem ok = _ItemDaVista(m.Id);
            if (ok != null) return ok;

            List<PlaceableItem> achados = (_allItems ?? new List<PlaceableItem>()).Where(delegate(PlaceableItem x) { return string.Equals(x.Name, m.Nome, StringComparison.Ordinal); }).ToList();
            // Healing by name needs exactly one view with that exact name (case-sensitive); none
            // or several leaves the member unresolved and the group untouched.
            if (achados.Count != 1) return null;   // nenhuma ou ambígua: melhor não inventar

            // The group now keeps the new Id and is saved at once, so the next lookup hits by Id
            // and no longer needs the name.
            g.TrocarId(m.Id, _IdDe(achados[0]));
            _SalvarGrupos();
            return achados[0];
        }

        // ---------------- Grupos: Ctrl+clique na lista só marca, e vira um botão ----------------

        // Ctrl+clique num cartão da lista da direita: marca ou desmarca, sem colocar nem tirar da folha;
        // Shift+clique marca o intervalo. Retorna false se não era nenhum dos dois.
        private bool _CtrlNoCartao(long id, Border b)
        {
            // Neither Ctrl nor Shift held: false hands the click back so the card does its normal
            // place or remove.
            if ((_Teclas & (ModifierKeys.Control | ModifierKeys.Shift)) == 0) return false;

            if (_gruposSel == null) _gruposSel = new List<long>();
            // Shift wins over Ctrl when both are held; the range handler marks the cards and
            // _listaUltimo is left as the range anchor.
            if ((_Teclas & ModifierKeys.Shift) != 0) { _ListaIntervalo(id); return true; }
            _listaUltimo = id;
            // Remove returns false when the id was not marked, so one line toggles it; the list
            // keeps click order, which becomes member order.
            if (!_gruposSel.Remove(id)) _gruposSel.Add(id);

            // O destaque: só a borda e o fundo mudam
            b.Background = _gruposSel.Contains(id) ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.FundoCardBrush;
            b.BorderBrush = _gruposSel.Contains(id) ? ArtemisTheme.MarcaAssociadaBrush : ArtemisTheme.BordaSutilBrush;
            _RefreshBarraGrupo();
            return true;
        }

        // Limpa a marcação da lista
        private void _LimparSelecaoDeGrupo()
        {
            if (_gruposSel == null || _gruposSel.Count == 0) return;
            _gruposSel.Clear();
            _RefreshBarraGrupo();
            _RefreshListaDireita();
        }

        // A barra do topo da lista quando tem vistas marcadas: o contador, "Criar grupo" e "Limpar"
        private Border _MontarBarraGrupo()
        {
            _barraGrupo = new Border { Visibility = Visibility.Collapsed, Background = ArtemisTheme.NavAtivoFundoBrush, CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4, 4, 4), Margin = new Thickness(0, 0, 0, 8), Tag = "grupo-barra" };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _barraGrupoTexto = new TextBlock { FontSize = 11, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center };
            g.Children.Add(_barraGrupoTexto);

            Button criar = _BotaoPill("Criar grupo", true, null, 11);
            criar.Padding = new Thickness(10, 1, 10, 1);
            criar.Margin = new Thickness(4, 0, 4, 0);
            criar.Tag = "grupo-criar";
            criar.Click += delegate { _CriarGrupoDaLista(); };
            Grid.SetColumn(criar, 1);
            g.Children.Add(criar);

            Button limpa = _BotaoPill("Limpar", false, null, 11);
            limpa.Padding = new Thickness(8, 1, 8, 1);
            limpa.Tag = "grupo-limpar";
            limpa.Click += delegate { _LimparSelecaoDeGrupo(); };
            Grid.SetColumn(limpa, 2);
            g.Children.Add(limpa);

            _barraGrupo.Child = g;
            return _barraGrupo;
        }

        // Mostra a barra e atualiza o contador: aparece com uma vista marcada e some sem nenhuma
        private void _RefreshBarraGrupo()
        {
            if (_barraGrupo == null) return;
            int n = _gruposSel?.Count ?? 0;
            _barraGrupo.Visibility = n >= 1 ? Visibility.Visible : Visibility.Collapsed;
            if (_barraGrupoTexto != null) _barraGrupoTexto.Text = n + (n == 1 ? " selecionado" : " selecionados");
            Grid g = _barraGrupo.Child as Grid;
            Button criar = g == null ? null : g.Children.OfType<Button>().FirstOrDefault(delegate(Button b) { return Equals(b.Tag, "grupo-criar"); });
            // A group needs at least two views: the bar shows from one mark, but "Criar grupo"
            // stays disabled until two.
            if (criar != null) { criar.IsEnabled = n >= 2; criar.ToolTip = n >= 2 ? "Junta na ordem em que você selecionou" : "Selecione 2 ou mais"; }
        }

        // Cria o grupo: nome sugerido, membros na ordem dada, e já fica na espera para renomear
        private GrupoDeDetalhes _NovoGrupo(IList<long> ordem, IEnumerable<EloDeFolha> elos)
        {
            GrupoDeDetalhes g = new GrupoDeDetalhes();
            // Starts at count + 1 and steps past any name already taken; for example with "Grupo
            // 1" and "Grupo 3" existing the first try is "Grupo 3", which is taken, so the result
            // is "Grupo 4".
            int n = _Grupos().Count + 1;
            while (_Grupos().Any(delegate(GrupoDeDetalhes x) { return x.Nome == "Grupo " + n; })) n++;
            g.Nome = "Grupo " + n;
            // The name is stored alongside the Id so the member can later be healed by name if the
            // Id is lost; an unknown view stores an empty name.
            foreach (long id in ordem) g.Membros.Add(new MembroDeGrupo { Id = id, Nome = _ItemDaVista(id)?.Name ?? "" });
            g.Elos = GrupoDeDetalhes.ComCorrente(ordem, elos);
            _Grupos().Add(g);
            _SalvarGrupos();
            _grupoRenomeando = g.Id;   // a lista se redesenha e o nome entra em modo de edição
            return g;
        }

        private void _CriarGrupoDaLista()
        {
            if (_gruposSel == null || _gruposSel.Count < 2) return;
            // A copy of the marks is passed because the marks are cleared right after.
            _NovoGrupo(_gruposSel.ToList(), null);
            _gruposSel.Clear();
            _RefreshBarraGrupo();
            _RefreshListaDireita();
        }

        private void _CriarGrupoDaFolha()
        {
            PranchaTela p = _edicao.Prancha(_chaveSel);
            if (p == null || _eloSelecao == null) return;

            List<long> ids = new List<long>();
            // Only keys with the "v:" prefix are views; other kinds of selected items on the sheet
            // are ignored, and the rest of the key is an invariant-culture Id.
            foreach (string k in _eloSelecao)
                if (k.StartsWith("v:", StringComparison.Ordinal)) ids.Add(long.Parse(k.Substring(2), System.Globalization.CultureInfo.InvariantCulture));
            if (ids.Count < 2) return;

            // Groups from the sheet also keep the sheet's links, filtered through ComCorrente by
            // member order; groups from the list pass none.
            _NovoGrupo(ids, p.Elos);

            // Os selecionados viram o grupo, então saem da seleção e o painel direito volta para a lista
            _eloSelecao.Clear();
            if (_abaParametros) _DefinirAbaParametros(false);

            // O grupo manda o filtro para a categoria do primeiro selecionado (o grupo aparece inteiro)
            PlaceableItem it0 = _ItemDaVista(ids[0]);
            // Changing category redraws the list itself, so the explicit refresh is only needed
            // when the category stays the same.
            if (it0 != null && FiltroDeVistas.Categoria(it0) != _filtroCategoria) _DefinirCategoria(FiltroDeVistas.Categoria(it0));
            else _RefreshListaDireita();

            _avisoTela = "Grupo criado: está na lista da direita";
            _RenderFolha();
            _AtualizarRodapeTelaNova();
        }

        // 2+ selecionadas na folha: um botão "Criar grupo (N)" junto do canto superior esquerdo da caixa da primeira
        private void _DesenharBotaoGrupoNaFolha(Dictionary<string, CaixaDeElo> cx)
        {
            if (_eloSelecao == null) return;
            // Only selected views that have a box drawn on this sheet count; a selected key
            // without a box is left out of both the count and the anchor.
            List<string> sel = _eloSelecao.Where(delegate(string k) { return k.StartsWith("v:", StringComparison.Ordinal) && cx.ContainsKey(k); }).ToList();
            if (sel.Count < 2) return;

            CaixaDeElo c = cx[sel[0]];
            Point q = _PxDe(c.X0, c.Y1);   // canto superior esquerdo da caixa na tela
            Button b = _BotaoPill("Criar grupo (" + sel.Count + ")", true, null, 10.5);
            b.Padding = new Thickness(9, 1, 9, 1);
            b.Tag = "grupo-criar-folha";
            b.Click += delegate { _CriarGrupoDaFolha(); };
            // Clamped to the sheet origin so a box near the top or left edge does not push the
            // button off the drawn sheet; 26 lifts it above the box corner.
            Canvas.SetLeft(b, Math.Max(_geoFolha.OX, q.X));
            Canvas.SetTop(b, Math.Max(_geoFolha.OY, q.Y - 26));
            Panel.SetZIndex(b, 44);
            _canvasFolha.Children.Add(b);
        }

        // ---------------- Grupos na lista da direita ----------------
        private List<GrupoDeDetalhes> _GruposDaAba()
        {
            string busca = _BuscaDireita;
            return _Grupos().Where(delegate(GrupoDeDetalhes g)
            {
                // A group shows in a tab when at least one resolvable member belongs to that
                // category; members whose view is gone do not count.
                bool categoria = g.Membros.Any(delegate(MembroDeGrupo m) { PlaceableItem it = _ItemDaVista(m.Id); return it != null && FiltroDeVistas.Categoria(it) == _filtroCategoria; });
                // An empty search matches everything; otherwise the group name or any member name
                // matching, ignoring case, is enough.
                bool achou = string.IsNullOrEmpty(busca)
                    || g.Nome.IndexOf(busca, StringComparison.OrdinalIgnoreCase) >= 0
                    || g.Membros.Any(delegate(MembroDeGrupo m) { return (m.Nome ?? "").IndexOf(busca, StringComparison.OrdinalIgnoreCase) >= 0; });
                return categoria && achou;
            }).ToList();
        }

        private void _AdicionarGruposNaLista()
        {
            List<GrupoDeDetalhes> grupos = _GruposDaAba();
            bool abaEspecial = _filtroCategoria == "Tabelas/Quantidades" || _filtroCategoria == "Legendas";
            if (grupos.Count == 0)
            {
                // The hint is shown only in the schedules and legends tabs and only when nothing
                // is being searched, so an empty search result shows nothing.
                if (abaEspecial && string.IsNullOrEmpty(_BuscaDireita))
                    _linhasDireita.Add(delegate { return new TextBlock { Text = "Ctrl+clique em 2 ou mais para criar um grupo", FontSize = 10.5, FontStyle = FontStyles.Italic, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(4, 0, 0, 8), Tag = "grupo-dica" }; });
                return;
            }

            // Seção "Grupos", os cartões e, dentro do grupo aberto, os membros
            _linhasDireita.Add(delegate { return new TextBlock { Text = "Grupos", FontSize = 11, FontWeight = FontWeights.SemiBold, FontFamily = M_FONTE, Foreground = ArtemisTheme.TextoTituloBrush, Margin = new Thickness(2, 0, 0, 4), Tag = "grupo-secao" }; });
            foreach (GrupoDeDetalhes g in grupos)
            {
                // Rows are built later from these delegates, so the group is held in its own
                // variable for each card.
                GrupoDeDetalhes gCap = g;
                _linhasDireita.Add(delegate { return _CartaoGrupo(gCap); });
                if (_grupoAberto == g.Id)
                    for (int i = 0; i < g.Membros.Count; i++)
                    {
                        int ic = i; // captura por iteração (o delegate vive até a lista ser montada)
                        _linhasDireita.Add(delegate { return _LinhaMembro(gCap, ic); });
                    }
            }
        }

        // Mini-preview empilhado dos membros (até 3) na lateral do cartão
        private FrameworkElement _MiniaturaDoGrupo(GrupoDeDetalhes g)
        {
            StackPanel pilha = new StackPanel();
            // At most three members are drawn; a member without a view or a preview gets a grey
            // bar so the stack keeps its shape.
            foreach (MembroDeGrupo m in g.Membros.Take(3))
            {
                PlaceableItem it = _ItemDaVista(m.Id);
                BitmapSource img = it == null ? null : _BitmapMini(it.PreviaCaminho);
                if (img != null)
                    pilha.Children.Add(new Image { Source = img, Stretch = System.Windows.Media.Stretch.Uniform, Height = 11, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 1) });
                else
                    pilha.Children.Add(new Border { Height = 10, Background = ArtemisTheme.BordaSutilBrush, Margin = new Thickness(0, 0, 0, 1) });
            }
            return new Border { Width = 36, Height = 36, Background = System.Windows.Media.Brushes.White, Padding = new Thickness(2), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true, Child = pilha, Tag = "grupo-mini" };
        }

        // Botão de ícone da linha de membro (expandir/colapsar miniatura, fechar)
        private Border _BotaoDeIcone(string icone, string dica, string tag, Action acao)
        {
            Border b = new Border { Width = 20, Height = 20, CornerRadius = new CornerRadius(4), Background = System.Windows.Media.Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = dica, Tag = tag };
            Path p = _IconePath(icone, ArtemisTheme.BotaoPrimarioBrush, M_RAIO_CHIP, ZOOM_PASSO);
            p.HorizontalAlignment = HorizontalAlignment.Center;
            p.VerticalAlignment = VerticalAlignment.Center;
            b.Child = p;
            b.MouseEnter += delegate { b.Background = ArtemisTheme.FundoSecaoSutilBrush; };
            b.MouseLeave += delegate { b.Background = System.Windows.Media.Brushes.Transparent; };
            // Handled stops the click from reaching the member row under the icon.
            b.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; acao(); };
            return b;
        }
    }
}
