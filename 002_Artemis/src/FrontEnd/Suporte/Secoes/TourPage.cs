/*
 * Lists the fixed tours in TOURS, each as a card with a title, a description and an Iniciar
 * button. Clicking the button hides the Central, looks up the tour by id in TourCatalogo, and
 * starts it in a new TourOverlay. MostrarNovamente is passed as both of the overlay's callbacks.
 * The page content is built once in the constructor and returned by GetContent.
 */
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Tour;

namespace Artemis.FrontEnd.Suporte.Secoes;

/// <summary>
/// Aba "Tour Guiado": os tours do TourCatalogo. Iniciar esconde a Central, roda o tour sobre a
/// faixa do Revit e traz a Central de volta ao concluir ou cancelar.
/// </summary>
public class TourPage
{
    /// <summary>
    /// The Id values are the keys given to TourCatalogo.Buscar. The array order is the display
    /// order.
    /// </summary>
    private static readonly (string Id, string Titulo, string Descricao)[] TOURS =
    {
        ("primeiro-contato", "Primeiro contato", "Os botoes principais do plugin."),
        ("primeiro-projeto", "Primeiro projeto", "Do modelo as pranchas, passo a passo."),
        ("dimensionar", "Dimensionamento", "O dimensionamento hidraulico na pratica."),
        ("ifc-apresentacao", "IFC para apresentacao", "Exportar o IFC colorido para o cliente."),
    };

    private readonly CentralSuporteWindow _janela;
    private readonly StackPanel _root = new StackPanel();

    public TourPage(IndiceConteudo indice, CentralSuporteWindow janela)
    {
        _janela = janela;
        // One card is built for each entry, in array order, when the page is created.
        foreach (var t in TOURS) _root.Children.Add(_Linha(t.Id, t.Titulo, t.Descricao));
    }

    public UIElement GetContent() => _root;

    private UIElement _Linha(string id, string titulo, string descricao)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // The star column gives the texts the remaining width, and the auto column fits the
        // button.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var textos = new StackPanel();
        textos.Children.Add(new TextBlock { Text = titulo, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush });
        textos.Children.Add(new TextBlock { Text = descricao, FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush });
        grid.Children.Add(textos);
        var btn = new Button { Content = "Iniciar", Padding = new Thickness(14, 6, 14, 6), VerticalAlignment = VerticalAlignment.Center };
        btn.Click += (_, _) =>
        {
            // The Central is hidden before the overlay starts, so it does not cover the Revit
            // ribbon the tour points at.
            _janela.EsconderTemporariamente();
            // The tour is looked up by id at click time. Each click creates a new TourOverlay, and
            // the same MostrarNovamente method handles both the finish and the cancel outcome.
            new TourOverlay().Iniciar(TourCatalogo.Buscar(id), _janela.MostrarNovamente, _janela.MostrarNovamente);
        };
        Grid.SetColumn(btn, 1);
        grid.Children.Add(btn);
        // The row is wrapped in a rounded Border with the card background and border brushes, so
        // every tour shows as a separate card.
        return new Border
        {
            Child = grid, Padding = new Thickness(16), CornerRadius = new CornerRadius(10),
            Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BordaSutilBrush, BorderThickness = new Thickness(1)
        };
    }
}
