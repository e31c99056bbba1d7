using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Artemis.FrontEnd.Shared;
using ProdutividadeArtemis.Biblioteca;

namespace Artemis.FrontEnd.Produtividade;

public partial class BibliotecaModerna : Window
{
    /// <summary>Handlers da linha de item: seleção, ações, menu de contexto e arrastar para a vista.</summary>
    private sealed partial class LinhaItem
    {
        // ponto do botão pressionado (null = sem arraste armado)
        private Point? _inicioArraste;

        internal void AoMarcar(object s, RoutedEventArgs e) => _Marcar(true);
        internal void AoDesmarcar(object s, RoutedEventArgs e) => _Marcar(false);

        private void _Marcar(bool marcado)
        {
            if (marcado) Janela._selecao.Add(It.CaminhoArquivo); else Janela._selecao.Remove(It.CaminhoArquivo);
            Borda.Background = marcado ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.FundoCardBrush;
            Borda.BorderBrush = marcado ? CorDestaque : ArtemisTheme.BordaBrush;
            Borda.BorderThickness = new Thickness(marcado ? 1.5 : 1);
            Janela._AtualizarRodape();
        }

        internal void AoCarregar(object s, RoutedEventArgs e)
            => Janela._PedirCarregar(new List<ItemBiblioteca> { It }, true);

        internal void AoClicarFavorito(object s, MouseButtonEventArgs e)
        {
            e.Handled = true;
            bool fav = BibliotecaFavoritos.Alternar(It);
            EstrelaFav.Text = fav ? "★" : "☆";
            EstrelaFav.Foreground = fav ? BibUI.Br("#FFB800") : ArtemisTheme.TextoDicaBrush;
            EstrelaFav.ToolTip = fav ? "Remover dos favoritos" : "Adicionar aos favoritos";
            // The sidebar and the chip count favourites; with the favourites filter on, an
            // unstarred item leaves the list.
            Janela._MontarSidebarCategorias();
            Janela._MontarChipsEtiquetas();
            if (Janela._soFavoritos) Janela._AplicarFiltro();
        }

        internal void AoMover(object s, RoutedEventArgs e) => Janela._MoverCategoria(It);
        internal void AoRemover(object s, RoutedEventArgs e) => Janela._Remover(It);

        internal void AoOcultar(object s, RoutedEventArgs e)
        {
            BibliotecaAxOcultas.OcultarItem(It.IdRemoto);
            Janela._RecarregarTudo();
            Janela._lblResumoRodape.Text = "\"" + It.Nome + "\" ocultada da visão RaltaTix — o reset restaura.";
        }

        internal void AoClicar(object s, MouseButtonEventArgs e)
        {
            _inicioArraste = null;
            Janela._AbrirDetalhes(It);
        }

        internal void AoClicarDireito(object s, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var j = Janela;
            var it = It;
            var menu = new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>("Carregar no projeto", () => j._PedirCarregar(new List<ItemBiblioteca> { it }, true)),
                new KeyValuePair<string, Action>("Detalhes…", () => j._AbrirDetalhes(it)),
            };
            if (it.Tipo != TipoItem.Imagem)
                menu.Add(new KeyValuePair<string, Action>(it.EhRemoto ? "Editar (cópia pessoal)…" : "Abrir para editar", () => j._PedirAbrirParaEditar(it)));
            menu.Add(new KeyValuePair<string, Action>("Renomear…", () => j._RenomearItemUi(it)));
            if (it.EhRemoto)
            {
                menu.Add(new KeyValuePair<string, Action>("Copiar para minha biblioteca…", () => j._CopiarRemotaParaMinha(it)));
            }
            else
            {
                if (it.Tipo == TipoItem.Familia)
                {
                    menu.Add(new KeyValuePair<string, Action>("Atualizar miniatura", () => j._PedirAtualizarPreview(it)));
                    if (it.VersaoRevit.HasValue && it.VersaoRevit.Value < VERSAO_HOST)
                        menu.Add(new KeyValuePair<string, Action>("⬆ Atualizar para o Revit " + VERSAO_HOST, () => j._PedirAtualizarUma(it)));
                    menu.Add(new KeyValuePair<string, Action>("Substituir por elemento do modelo…", () => j._PedirPickSubstituir(it)));
                }
                menu.Add(new KeyValuePair<string, Action>("Substituir por arquivo do disco…", () => j._SubstituirPorArquivoDisco(it)));
                if (!it.PessoalAx)
                    menu.Add(new KeyValuePair<string, Action>("Mover para a Biblioteca RaltaTix…", () => j._MoverParaAx(it)));
            }
            if (j._CopiaDesatualizada(it))
            {
                menu.Add(new KeyValuePair<string, Action>("---", null));
                menu.Add(new KeyValuePair<string, Action>("Manter minha edição (não avisar de novo)", () =>
                {
                    // The stamp moves to the current official hash, so the warning goes away.
                    var info = MetaBiblioteca.Ler(it.CaminhoArquivo);
                    info.SubstituiHash = j._porIdRemoto[it.SubstituiIdRemoto].HashRemoto;
                    MetaBiblioteca.Gravar(it.CaminhoArquivo, info);
                    j._RecarregarTudo();
                }));
                menu.Add(new KeyValuePair<string, Action>("Descartar edição e usar a oficial atualizada", () =>
                {
                    if (!DialogHelper.Confirmar("Descartar edição", "Apagar sua cópia editada de \"" + it.Nome + "\"? A família oficial volta a aparecer.", "Descartar", "Cancelar", true, j)) return;
                    _ApagarConjuntoDoItem(it);
                    j._RecarregarTudo();
                }));
            }
            j._AbrirPopupNavy(menu);
        }

        internal void AoPressionar(object s, MouseButtonEventArgs e) => _inicioArraste = e.GetPosition(Borda);

        internal void AoArrastar(object s, MouseEventArgs e)
        {
            if (_inicioArraste == null || e.LeftButton != MouseButtonState.Pressed) return;
            Vector d = e.GetPosition(Borda) - _inicioArraste.Value;
            if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            _inicioArraste = null;
            Janela._IniciarDrag(It);
        }

        internal void AoEntrar(object s, MouseEventArgs e)
        {
            if (!Janela._selecao.Contains(It.CaminhoArquivo)) Borda.BorderBrush = CorDestaque;
        }

        internal void AoSair(object s, MouseEventArgs e)
        {
            _inicioArraste = null;
            if (!Janela._selecao.Contains(It.CaminhoArquivo)) Borda.BorderBrush = ArtemisTheme.BordaBrush;
        }

        /// <summary>O índice de tipo vindo da busca existe na lista de tipos do item.</summary>
        internal bool TipoCasa(int indice) => indice >= 0 && indice < It.Tipos.Count;

        internal string NomeTipo(int indice) => It.Tipos[indice];
    }
}
