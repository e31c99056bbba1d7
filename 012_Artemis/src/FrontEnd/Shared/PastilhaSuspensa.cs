/*
 * Turns a WPF ComboBox into a rounded pill and builds the items it shows. Aplicar swaps in a
 * parsed control template and item style. Each PastilhaItem carries two visuals: Content is the
 * row in the open list, and Tag is the element the closed pill shows, because the template binds
 * the collapsed presenter to SelectedItem.Tag. Valor is the item's real data, which
 * ValorSelecionado and SelecionarPorValor read and match. Call Aplicar before or after adding
 * items; each call replaces the template wholesale.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Uma opção da Pastilha Suspensa: Tag é o que aparece com a pastilha fechada,
    /// Content é a linha da lista aberta.
    /// </summary>
    public sealed class PastilhaItem : ComboBoxItem
    {
        /// <summary>
        /// Opaque payload that callers store and get back; SelecionarPorValor matches it with
        /// object.Equals, so null matches an item whose Valor is also null.
        /// </summary>
        public object Valor { get; set; }     // o dado de verdade do item
        /// <summary>
        /// Plain copy of the row title, also used as the item's tooltip, kept separately because
        /// Content holds only a visual tree.
        /// </summary>
        public string Titulo { get; set; }
    }

    /// <summary>
    /// "Pastilha Suspensa" - o controle de escolha no rodapé do Artemis.
    ///
    /// COMO USAR:
    ///   PastilhaSuspensa.Aplicar(cmb);
    ///   cmb.Items.Add(PastilhaSuspensa.Item(curto, titulo, detalhe));
    /// </summary>
    public static class PastilhaSuspensa
    {
        private const string FUNDO = "#ECF3FC";
        private const string BORDA = "#CBDEF6";
        private const string BORDA_ON = "#164FB7";
        private const string TEXTO = "#0D2B57";
        private const string LISTA_FUNDO = "#FFFFFF";
        private const string LISTA_BORDA = "#E1E8F2";
        private const string ITEM_HOVER = "#ECF3FC";
        private const string ITEM_SEL = "#E3EDFC";

        // caminhos do SÍMBOLO - sem letra: só o traço e a seta
        public const string SETA_CIMA = "M 8,13 L 8,3.5 M 4,7.5 L 8,3.5 L 12,7.5";
        /// <summary>
        /// Path-markup strings in a 16 by 16 space, meant for Icone, which fixes the Path at 16 by
        /// 16 with Stretch None so these coordinates are drawn unscaled.
        /// </summary>
        public const string SETA_BAIXO = "M 8,3 L 8,12.5 M 4,8.5 L 8,12.5 L 12,8.5";
        public const string TRACO = "M 4,8 L 12,8";

        /// <summary>
        /// Hex -> Brush CONGELADO.
        /// </summary>
        private static SolidColorBrush Br(string hex)
        {
            // ConvertFromString throws on malformed hex. Freezing makes the brush immutable, so
            // WPF can share it and skip change tracking; every caller gets its own new instance.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Aplica a pastila no ComboBox. Idempotente: pode chamar várias vezes.
        /// </summary>
        public static void Aplicar(ComboBox cmb, bool compacta = false)
        {
            // A null combo is a no-op rather than an error, and any exception while parsing or
            // applying is swallowed, leaving the combo with whatever properties were already set.
            if (cmb == null) return;
            try
            {
                // The XAML is re-parsed on every call, so repeated calls just replace the template
                // and item style with fresh, equal copies, which is what makes the method safe to
                // repeat.
                cmb.Template = (ControlTemplate)XamlReader.Parse(_Template());
                cmb.ItemContainerStyle = (Style)XamlReader.Parse(_EstiloItem());
                cmb.Background = Brushes.Transparent;
                cmb.BorderThickness = new Thickness(0);
                // Compact mode narrows only the horizontal padding (7/7 instead of 10/9); the
                // template applies this value as the margin of the inner grid that holds the
                // collapsed content and the arrow.
                cmb.Padding = compacta ? new Thickness(7, 3, 7, 4) : new Thickness(10, 3, 9, 4);
                cmb.MinHeight = 26;
                cmb.Cursor = System.Windows.Input.Cursors.Hand;
                // The template's toggle button and popup are also non-focusable, so the pill opens
                // by mouse only and never takes keyboard focus from neighbouring controls.
                cmb.Focusable = false;
                cmb.MaxDropDownHeight = 320;
                cmb.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Item da pastila: o texto curto aparece com a pastila fechada; título,
        /// detalhe e selo na lista aberta.
        /// </summary>
        public static PastilhaItem Item(string curto, string titulo, string detalhe = null, string selo = null, object valor = null)
        {
            // The collapsed text falls back from curto to titulo to an empty string, so Item("",
            // "Mensal") shows an empty pill while Item(null, "Mensal") shows "Mensal".
            return Item(new TextBlock
            {
                Text = curto ?? titulo ?? "",
                FontSize = 11.5,
                FontWeight = FontWeights.Bold,
                Foreground = Br(TEXTO),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }, titulo, detalhe, selo, valor);
        }

        /// <summary>
        /// Item cujo recolhido não é texto: o chamador entrega o FrameworkElement pronto
        /// que aparece com a pastila fechada.
        /// </summary>
        public static PastilhaItem Item(FrameworkElement recolhido, string titulo, string detalhe = null, string selo = null, object valor = null)
        {
            // The open-list row is a horizontal strip: title, then optional detail in grey, then
            // an optional badge, each vertically centred.
            var caixa = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            caixa.Children.Add(new TextBlock
            {
                Text = titulo ?? "",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Br("#1F2A44"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            // Empty and null details are both skipped, so no stray 8 px margin appears.
            if (!string.IsNullOrEmpty(detalhe))
            {
                caixa.Children.Add(new TextBlock
                {
                    Text = detalhe,
                    FontSize = 10.5,
                    Foreground = Br("#6B748C"),
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            }
            // The badge uses the active-border blue as its fill with white bold text; it is added
            // only when selo is non-empty.
            if (!string.IsNullOrEmpty(selo))
            {
                caixa.Children.Add(new Border
                {
                    Background = Br(BORDA_ON),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 1, 6, 2),
                    Margin = new Thickness(9, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = selo,
                        FontSize = 8.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White
                    }
                });
            }
            // Tag receives the collapsed visual; the pill template shows SelectedItem.Tag, so with
            // no selection the closed pill is empty apart from the arrow.
            return new PastilhaItem
            {
                Content = caixa,
                Tag = recolhido,
                Titulo = titulo,
                Valor = valor,
                ToolTip = titulo
            };
        }

        /// <summary>
        /// Ícone de linha fina (traço #0D2B57 por padrão, 1.5 px, pontas redondas) pronto para a
        /// pastila.
        /// </summary>
        public static Path Icone(string data, string hex = TEXTO)
        {
            // Builds a 16 by 16 stroked outline from path markup; Geometry.Parse throws on invalid
            // markup, and the transparent fill keeps closed shapes hollow.
            return new Path
            {
                Data = System.Windows.Media.Geometry.Parse(data),
                Stroke = Br(hex),
                StrokeThickness = 1.5,
                Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = System.Windows.Media.Stretch.None,
                Width = 16,
                Height = 16,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
        }

        /// <summary>Valor do item selecionado (null se nenhum).</summary>
        public static object ValorSelecionado(ComboBox cmb)
        {
            // Returns null for a null combo, no selection, a selected item that is not a
            // PastilhaItem, or an item whose Valor is null.
            return (cmb?.SelectedItem as PastilhaItem)?.Valor;
        }

        /// <summary>Seleciona o item cujo Valor bate; retorna false se não achar.</summary>
        public static bool SelecionarPorValor(ComboBox cmb, object valor)
        {
            if (cmb == null) return false;
            for (int i = 0; i < cmb.Items.Count; i++)
            {
                // A linear scan where the first match wins; items of other types are skipped.
                // Static Equals compares boxed values by content, so a stored 3 matches a
                // requested 3.
                if (cmb.Items[i] is PastilhaItem pi && Equals(pi.Valor, valor))
                {
                    cmb.SelectedIndex = i;
                    return true;
                }
            }
            return false;
        }

        // ---- template da pastila ----
        private static string _Template()
        {
            // An invisible ToggleButton fills the whole pill and is two-way bound to
            // IsDropDownOpen. The visible content grid has IsHitTestVisible false so clicks fall
            // through to it, and ClickMode Press opens the list on mouse down. The popup is at
            // least as wide as the pill, and its 14 px right and bottom margin leaves room for the
            // drop shadow, which needs AllowsTransparency.
            return @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                          xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                          TargetType='ComboBox'>
  <Grid x:Name='raiz'>
    <Border x:Name='bd' Background='#ECF3FC' BorderBrush='#CBDEF6'
          BorderThickness='1' CornerRadius='6'/>
    <ToggleButton x:Name='PART_ToggleButton' Focusable='False' Background='Transparent'
                  BorderThickness='0' ClickMode='Press'
                  IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
      <ToggleButton.Template><ControlTemplate TargetType='ToggleButton'>
        <Border Background='Transparent'/>
      </ControlTemplate></ToggleButton.Template>
    </ToggleButton>
    <Grid Margin='{TemplateBinding Padding}' IsHitTestVisible='False'>
      <Grid.ColumnDefinitions>
        <ColumnDefinition Width='*'/>
        <ColumnDefinition Width='Auto'/>
      </Grid.ColumnDefinitions>
      <ContentPresenter x:Name='recolhido' VerticalAlignment='Center' HorizontalAlignment='Left'
                        Content='{Binding SelectedItem.Tag, RelativeSource={RelativeSource TemplatedParent}}'/>
      <Path Grid.Column='1' x:Name='seta' Data='M 1,1 L 4.5,4.5 L 8,1' Stroke='#0D2B57'
            StrokeThickness='1.5' StrokeStartLineCap='Round' StrokeEndLineCap='Round'
            StrokeLineJoin='Round' Fill='Transparent'
            VerticalAlignment='Center' Margin='7,1,0,0'/>
    </Grid>
    <Popup x:Name='PART_Popup' Placement='Bottom' Focusable='False' AllowsTransparency='True'
           IsOpen='{TemplateBinding IsDropDownOpen}' PopupAnimation='Fade'>
      <Border Background='#FFFFFF' BorderBrush='#E1E8F2' BorderThickness='1'
              CornerRadius='8' Margin='0,4,14,14' Padding='4'
              MinWidth='{TemplateBinding ActualWidth}'
              MaxHeight='{TemplateBinding MaxDropDownHeight}'>
        <Border.Effect>
          <DropShadowEffect Color='#0D1B3E' BlurRadius='14' ShadowDepth='2' Opacity='0.16'/>
        </Border.Effect>
        <ScrollViewer VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'>
          <ItemsPresenter/>
        </ScrollViewer>
      </Border>
    </Popup>
  </Grid>
  <ControlTemplate.Triggers>
    <Trigger Property='IsMouseOver' Value='True'>
      <Setter TargetName='bd' Property='BorderBrush' Value='#164FB7'/>
    </Trigger>
    <Trigger Property='IsDropDownOpen' Value='True'>
      <Setter TargetName='bd' Property='BorderBrush' Value='#164FB7'/>
    </Trigger>
    <Trigger Property='IsEnabled' Value='False'>
      <Setter TargetName='raiz' Property='Opacity' Value='0.55'/>
    </Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>";
        }

        // ---- estilo do ITEM (a lista aberta) ----
        private static string _EstiloItem()
        {
            // Both triggers set the same Background; the later IsSelected trigger wins when an
            // item is both highlighted and selected, so the selected colour stays visible under
            // the mouse.
            return @"<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
               xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
               TargetType='ComboBoxItem'>
  <Setter Property='Cursor' Value='Hand'/>
  <Setter Property='Template'><Setter.Value>
    <ControlTemplate TargetType='ComboBoxItem'>
      <Border x:Name='bd' Background='Transparent' CornerRadius='6'
              Padding='9,6,14,6' Margin='0,1,0,1'>
        <ContentPresenter VerticalAlignment='Center'/>
      </Border>
      <ControlTemplate.Triggers>
        <Trigger Property='IsHighlighted' Value='True'>
          <Setter TargetName='bd' Property='Background' Value='#ECF3FC'/>
        </Trigger>
        <Trigger Property='IsSelected' Value='True'>
          <Setter TargetName='bd' Property='Background' Value='#E3EDFC'/>
        </Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate>
  </Setter.Value></Setter>
</Style>";
        }
    }
}
