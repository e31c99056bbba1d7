/*
 * Builds the home tab once, in the constructor, into the StackPanel that GetContent returns.
 * Shortcut buttons pass fixed section keys to the window's _AbrirSecao. Up to three unfinished
 * tutorials from the index appear as cards wired to AbrirTutorial. Completion is read from
 * ProgressoUsuario only at build time, so the cards stay the same until a new HomePage is made.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Componentes;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;

namespace Artemis.FrontEnd.Suporte.Secoes;

/// <summary>
/// Aba "Inicio": boas-vindas, atalhos para as outras seções e os primeiros tutoriais ainda não
/// concluídos.
/// </summary>
public class HomePage
{
    private readonly IndiceConteudo _indice;
    private readonly CentralSuporteWindow _janela;
    private readonly StackPanel _root = new StackPanel();

    public HomePage(IndiceConteudo indice, CentralSuporteWindow janela)
    {
        _indice = indice;
        _janela = janela;
        _Build();
    }

    public UIElement GetContent() => _root;

    private void _Build()
    {
        _root.Children.Add(new TextBlock
        {
            Text = "Por onde voce quer comecar?", FontSize = 17, FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 12)
        });
        var atalhos = new WrapPanel { Margin = new Thickness(0, 0, 0, 22) };
        // Each tuple pairs the key passed unchanged to _AbrirSecao with the button label.
        foreach (var (secao, rotulo) in new[] { ("biblioteca", "Biblioteca"), ("tour", "Tour Guiado"),
                                                ("faq", "Duvidas Frequentes"), ("contato", "Falar com a Equipe") })
        {
            var b = new Button { Content = rotulo, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 8, 8) };
            // The deconstructed loop variables are fresh in each iteration, so each button opens
            // its own section.
            b.Click += (_, _) => _janela._AbrirSecao(secao);
            atalhos.Children.Add(b);
        }
        _root.Children.Add(atalhos);

        // Os próximos tutoriais: os que ainda não foram concluídos, na ordem do índice.
        var proximos = _indice.Tutoriais.Where(t => !ProgressoUsuario.TutorialConcluido(t.Id)).Take(3).ToList();
        // When every tutorial is done or the index has none, the heading and cards are left out
        // and the page ends after the shortcuts.
        if (proximos.Count == 0) return;
        _root.Children.Add(new TextBlock
        {
            Text = "CONTINUE APRENDENDO", FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 0, 0, 8)
        });
        var cards = new WrapPanel();
        foreach (var t in proximos)
        {
            // FirstOrDefault gives null when the tutorial's Categoria matches no category Id, and
            // that null is what the card receives.
            var card = new CartaoTutorialControl(t, _indice.Categorias.FirstOrDefault(c => c.Id == t.Categoria));
            // The card's Clicado event is wired straight to the window's AbrirTutorial method.
            card.Clicado += _janela.AbrirTutorial;
            cards.Children.Add(card);
        }
        _root.Children.Add(cards);
    }
}
