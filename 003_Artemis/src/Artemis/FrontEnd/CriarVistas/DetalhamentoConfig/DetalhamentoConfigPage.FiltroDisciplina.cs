/*
 * Builds the discipline filter control for the detail configuration page and holds small helpers
 * and data carriers used elsewhere in the page. The filter is a toggle button with a funnel icon
 * that is linked to a popup. The popup lists one checkbox per discipline code plus a final "Sem
 * disciplina" entry. Each checkbox is stored in _filtrosDisciplina under its label, and every
 * check or uncheck calls _FiltrarVistas, so filtering reads its state from that shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig;

public partial class DetalhamentoConfigPage
{
    private FrameworkElement _BotaoFiltroDisciplina()
    {
        // The left margin of 8 separates the filter from whatever sits before it. The grid holds
        // both the button and the popup, so the popup is part of the page's tree without taking up
        // layout space.
        Grid raiz = new() { Margin = new System.Windows.Thickness(8, 0, 0, 0) };
        ToggleButton botao = new()
        {
            Width = 38, Height = 34, Background = System.Windows.Media.Brushes.White,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Filtrar por disciplina",
            Content = new Path
            {
                Data = Geometry.Parse(IconeFunil),
                Stroke = new SolidColorBrush(Color.FromRgb(0x0D, 0x2B, 0x57)), StrokeThickness = 1.5,
                Fill = System.Windows.Media.Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.None, Width = 16, Height = 16,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        // In WPF, a later trigger wins when both trigger conditions hold. A checked button under
        // the mouse therefore shows the checked colours (#ECF3FC and #1464BE) rather than the
        // hover colours.
        botao.Template = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'>" +
            "<Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='10' " +
            "BorderThickness='1' BorderBrush='#DDE3EE'>" +
            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
            "</Border><ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'>" +
            "<Setter TargetName='bd' Property='Background' Value='#F2F6FC'/>" +
            "<Setter TargetName='bd' Property='BorderBrush' Value='#9CC2E8'/></Trigger>" +
            "<Trigger Property='IsChecked' Value='True'>" +
            "<Setter TargetName='bd' Property='Background' Value='#ECF3FC'/>" +
            "<Setter TargetName='bd' Property='BorderBrush' Value='#1464BE'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate>");

        StackPanel painel = new() { Margin = new System.Windows.Thickness(4) };
        painel.Children.Add(new TextBlock
        {
            Text = "Disciplina", FontSize = 10.5, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x74, 0x8C)),
            Margin = new System.Windows.Thickness(8, 4, 8, 6)
        });
        // The spread copies the codes in the order returned and appends "Sem disciplina" last, so
        // that entry always sits at the bottom of the list.
        List<string> opcoes = [.. DisciplinasVista.Siglas(), "Sem disciplina"];
        foreach (string sigla in opcoes)
        {
            // The checkbox starts checked, so at first every discipline passes the filter.
            CheckBox cb = _MakeCheckBox(true);
            cb.Content = sigla;
            cb.FontSize = 11.5;
            cb.Margin = new System.Windows.Thickness(8, 4, 12, 5);
            cb.Foreground = ArtemisTheme.TextoCorpoBrush;
            cb.Cursor = Cursors.Hand;
            cb.Checked   += (s2, e2) => _FiltrarVistas();
            cb.Unchecked += (s2, e2) => _FiltrarVistas();
            // The dictionary indexer overwrites an existing key. If a label repeats, only the last
            // checkbox is kept for lookup, although both are still added to the panel.
            _filtrosDisciplina[sigla] = cb;
            painel.Children.Add(cb);
        }
        Border borda = new()
        {
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xDE, 0xF6)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Child = painel,
            Effect = new DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black, BlurRadius = 14,
                ShadowDepth = 2, Opacity = 0.18
            }
        };
        // StaysOpen = false lets a click outside close the popup. AllowsTransparency lets the
        // rounded corners and the drop shadow of the border show. HorizontalOffset of -80 moves
        // the panel left of the button's left edge.
        Popup popup = new()
        {
            PlacementTarget = botao, Placement = PlacementMode.Bottom,
            VerticalOffset = 4, HorizontalOffset = -80,
            StaysOpen = false, AllowsTransparency = true, Child = borda
        };
        global::CriarVistas.ListaSuspensa.Ligar(botao, popup);
        raiz.Children.Add(botao);
        raiz.Children.Add(popup);
        return raiz;
    }

    /// <summary>
    /// Creates a flat, rounded button filled with the given RGB colour and white text. The template
    /// binds Padding through to the border, so the padding of 14 by 7 set here takes effect.
    /// </summary>
    private static Button _MakeActionButton(string label,
                                             byte r, byte g, byte b)
    {
        Button btn = new()
        {
            Content = label, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(14, 7, 14, 7),
            Background = new SolidColorBrush(Color.FromRgb(r, g, b)),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
        };
        // The pressed trigger comes after the hover trigger. While the button is pressed, opacity
        // is therefore 0.75 rather than 0.88.
        btn.Template = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
            "<Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='6' " +
            "Padding='{TemplateBinding Padding}'>" +
            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
            "</Border><ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.88'/></Trigger>" +
            "<Trigger Property='IsPressed'   Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.75'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate>");
        return btn;
    }

    /// <summary>
    /// Passes the title and current value straight to DialogHelper.Renomear with null as the third
    /// argument, and returns its result unchanged.
    /// </summary>
    private string? _InputDialog(string titulo, string valorAtual)
    {
        return DialogHelper.Renomear(titulo, valorAtual, null);
    }

    /// <summary>
    /// Escalas disponíveis, em ordem crescente.
    /// </summary>
    private static readonly Int32[] EscalasDisponiveis = [20, 25, 50, 75, 100, 200, 500];

    /// <summary>
    /// Mutable accumulator. The two counters start at zero, and PorVista maps a view id (long) to
    /// its plan.
    /// </summary>
    private sealed class PlanoCorrecaoEscala
    {
        public Int32 Recriar;
        public Int32 RecriarEmPrancha;
        public readonly Dictionary<long, global::CriarVistas.PlanoEscalaMaeCV> PorVista = [];
    }

    /// <summary>
    /// Chave is declared null!, so it must be assigned before it is read.
    /// </summary>
    private sealed class MarcaGrupo
    {
        public Int32 Nivel;
        public Boolean Recolhido;
        public String Chave = null!;
    }

    /// <summary>Controles de uma linha da tela.</summary>
    internal sealed class PartesLinha
    {
        /// <summary>
        /// Every reference field marked null! must be filled in after construction, before the row
        /// is used. Only CorNome may stay null.
        /// </summary>
        public long       Id;
        public CheckBox   Status = null!;
        public TextBlock  Nome   = null!;
        public Brush?     CorNome;
        public FrameworkElement SeloTipo = null!;
        public FrameworkElement SeloDisc = null!;
        public System.Windows.Controls.ComboBox   Escala = null!;
    }

    /// <summary>Resultado da troca de escala de uma mãe.</summary>
    internal sealed class ResultadoTrocaEscala
    {
        /// <summary>
        /// The -1 defaults mark ids that have not been set. Erro and Nome stay null unless
        /// assigned.
        /// </summary>
        public long     IdVelho = -1;
        public long     IdNovo  = -1;
        public Autodesk.Revit.DB.View? Criada;
        public Boolean  EraDependente;
        public long     IdMaeNova = -1;
        public String?  Erro;
        public String?  Nome;
    }

    public class ImportResolved
    {
        /// <summary>
        /// All three members are nullable and start as null.
        /// </summary>
        public Dictionary<string, string>? Valores;
        public string? RvtSidecar;
        public string? TmpDirCleanup;
    }

    private sealed class ResultadoApagar
    {
        /// <summary>
        /// Falhas starts as an empty list, so failures can be added without a null check, while the
        /// counters start at zero.
        /// </summary>
        public Int32 Pedidas;
        public Int32 Apagadas;
        public Boolean Confirmada;
        public List<String> Falhas = [];
    }

    /// <summary>
    /// Explicit values fix each mode's number: 0 for filled, 1 for outline, 2 for danger.
    /// </summary>
    internal enum ModoBarra
    {
        Preenchido = 0,
        Contorno = 1,
        Perigo = 2,
    }
}
