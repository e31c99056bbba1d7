using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarVistas.Configuracao
{
    public partial class ConfiguracaoPage
    {
        /// <summary>Monta a página: faixa do pavimento (nível de topo e aviso de minutagem) e as
        /// colunas Áreas, Ambientes, Detalhes e a prévia do que será criado.</summary>
        private UIElement _Build()
        {
            var raiz = new Grid { Margin = new Thickness(VAO_ETAPA) };
            raiz.RowDefinitions.Add(new() { Height = GridLength.Auto });
            raiz.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });

            // Faixa do pavimento: o aviso de minutagem entra logo depois de _lblNivel.
            var faixa = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, VAO_ETAPA) };
            faixa.Children.Add(new TextBlock { Text = "Pavimento: ", FontSize = VAO_ETAPA, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center });
            _lblNivel = new TextBlock
            {
                Text = _nivel != null ? _nivel.Name : "Abra uma Planta Baixa antes de usar esta ferramenta.",
                FontSize = VAO_ETAPA, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center
            };
            faixa.Children.Add(_lblNivel);
            faixa.Children.Add(new TextBlock { Text = "Topo:", FontSize = VAO_ETAPA, Margin = new Thickness(24, 0, 6, 0), Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center });
            _cmbNivelTopo = new ComboBox { MinWidth = 220, VerticalAlignment = VerticalAlignment.Center };
            _cmbNivelTopo.SelectionChanged += _OnNivelTopoChanged;
            faixa.Children.Add(_cmbNivelTopo);
            raiz.Children.Add(faixa);
            _MontarAvisoMinutagem();
            // This runs after the SelectionChanged handler is attached, so any selection change
            // made while repopulating reaches _OnNivelTopoChanged.
            _RepopularNivelTopo();

            var colunas = new Grid();
            // A fixed VAO_ETAPA gap column goes before every star column except the first, so the
            // content columns sit at even indices 0, 2, 4 and 6. The preview column, weighted 1.2,
            // is 20% wider than each of the other three.
            foreach (double peso in new[] { 1.0, 1.0, 1.0, 1.2 })
            {
                if (colunas.ColumnDefinitions.Count > 0) colunas.ColumnDefinitions.Add(new() { Width = new(VAO_ETAPA) });
                colunas.ColumnDefinitions.Add(new() { Width = new(peso, GridUnitType.Star) });
            }
            // The order of this array must match the weights above. Column i goes into grid column
            // i*2, skipping the gap columns.
            UIElement[] partes = { _BuildColAreas(), _BuildColSubs(), _BuildColDetalhes(), _BuildColPrevia() };
            for (int i = 0; i < partes.Length; i++)
            {
                Grid.SetColumn(partes[i], i * 2);
                colunas.Children.Add(partes[i]);
            }
            Grid.SetRow(colunas, 1);
            raiz.Children.Add(colunas);
            // The refresh runs last because it fills lists and the preview that only exist once
            // every column is built.
            _RefreshTudo();
            return raiz;
        }

        private UIElement _BuildColAreas()
        {
            _lstAreas = _NovaLista();
            // _NovaLista creates lists collapsed. Only the area list is made visible here; the
            // sub-area list stays collapsed, and _lblSubVazio shows behind it.
            _lstAreas.Visibility = Visibility.Visible;
            _lstAreas.SelectionChanged += _OnAreaSelected;
            _btnAddArea = _MakeButtonOutline("Área Principal", 20, 100, 190, IconeMais);
            _btnAddArea.Click += _OnAddArea;
            _btnDelArea = _MakeButtonOutline("Remover", 200, 60, 60, IconeLixeira);
            _btnDelArea.Click += _OnDelArea;
            _btnRenArea = _MakeButtonOutline("Renomear", 107, 79, 160, IconeLapis);
            _btnRenArea.Click += _OnRenArea;
            return _Coluna(_MakeHeader("Áreas", "▦", 20, 100, 190), _lstAreas, null, _FooterBg(true, false, false), _btnAddArea, _btnDelArea, _btnRenArea);
        }

        private UIElement _BuildColSubs()
        {
            TextBlock titulo;
            var cabecalho = _MakeHeader("Ambientes", "▣", 40, 160, 80, out titulo);
            _lblHeaderSub = titulo;
            _lstSubs = _NovaLista();
            _lstSubs.SelectionChanged += _OnSubSelected;
            _lblSubVazio = new TextBlock
            {
                Text = "Selecione uma área\npara criar ambientes.", FontSize = VAO_ETAPA, TextAlignment = TextAlignment.Center,
                Foreground = ArtemisTheme.TextoDicaBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            _btnAddSub = _MakeButtonOutline("Ambiente", 40, 160, 80, IconeMais);
            // All three sub-area buttons start disabled. _OnSubSelected enables remove and rename
            // only when a sub-area is selected.
            _btnAddSub.IsEnabled = false;
            _btnAddSub.Click += _OnAddSub;
            _btnDelSub = _MakeButtonOutline("Remover", 200, 60, 60, IconeLixeira);
            _btnDelSub.IsEnabled = false;
            _btnDelSub.Click += _OnDelSub;
            _btnRenSub = _MakeButtonOutline("Renomear", 107, 79, 160, IconeLapis);
            _btnRenSub.IsEnabled = false;
            _btnRenSub.Click += _OnRenSub;
            return _Coluna(cabecalho, _lstSubs, _lblSubVazio, _FooterBg(false, true, false), _btnAddSub, _btnDelSub, _btnRenSub);
        }

        private UIElement _BuildColPrevia()
        {
            var cartao = _MakeCard();
            var grade = new Grid();
            grade.RowDefinitions.Add(new() { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            grade.Children.Add(_MakeHeader("O que será criado", "☰", 90, 100, 120));
            _previaTree = new StackPanel { Margin = new Thickness(VAO_ETAPA) };
            var rolagem = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _previaTree };
            Grid.SetRow(rolagem, 1);
            grade.Children.Add(rolagem);
            cartao.Child = grade;
            return cartao;
        }

        private static ListBox _NovaLista()
        {
            var lista = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, Visibility = Visibility.Collapsed };
            lista.ItemContainerStyle = EstiloCartaoLista();
            // Keyed by type, this becomes the implicit style for every ScrollBar inside the list.
            lista.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar), EstiloBarraRolagem());
            return lista;
        }

        // Cartão de coluna: cabeçalho, lista (com o aviso de vazia atrás) e rodapé com o botão de
        // criar numa linha e os de remover/renomear na outra.
        private static Border _Coluna(Border cabecalho, ListBox lista, TextBlock vazio, Brush fundoRodape, Button criar, Button remover, Button renomear)
        {
            var cartao = _MakeCard();
            var grade = new Grid();
            grade.RowDefinitions.Add(new() { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            grade.RowDefinitions.Add(new() { Height = GridLength.Auto });
            grade.Children.Add(cabecalho);
            var corpo = new Grid();
            // The empty-state text is added first, so it sits behind the list in the same cell,
            // and the list's transparent background lets it show through.
            if (vazio != null) corpo.Children.Add(vazio);
            corpo.Children.Add(lista);
            Grid.SetRow(corpo, 1);
            grade.Children.Add(corpo);
            var pilha = new StackPanel();
            // This overwrites any margin the create button already had, to leave 8px above the
            // remove/rename row.
            criar.Margin = new Thickness(0, 0, 0, 8);
            pilha.Children.Add(criar);
            var linhaEditar = new Grid();
            linhaEditar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            linhaEditar.ColumnDefinitions.Add(new() { Width = new(8) });
            linhaEditar.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            // Remover stays in the default column 0, column 1 is the 8px gap, and renomear goes in
            // column 2.
            Grid.SetColumn(renomear, 2);
            linhaEditar.Children.Add(remover);
            linhaEditar.Children.Add(renomear);
            pilha.Children.Add(linhaEditar);
            var rodape = new Border
            {
                Background = fundoRodape, BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(0, 1, 0, 0),
                CornerRadius = new CornerRadius(0, 0, 10, 10), Padding = new Thickness(VAO_ETAPA), Child = pilha
            };
            Grid.SetRow(rodape, 2);
            grade.Children.Add(rodape);
            cartao.Child = grade;
            return cartao;
        }
    }
}
