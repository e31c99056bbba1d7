/*
 * Holds three concerns of the connection-tag page. Preview images are read from embedded resources
 * by step number and cached. Shared dialog styles are built from an inline XAML string, which is
 * recolored by text substitution for the dark theme before parsing. The numbering-rules section
 * shares the fields _regras, _resto and _stackRegras: _MontarRegras must run first to find the
 * controls and load the lists, and then _RenderRegras rebuilds the rule cards plus the rest card
 * from those lists whenever they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Artemis.FrontEnd.Familias.TagConexao
{
    public partial class TagConexaoPage : ITagPage, IPaginaReaproveitavel, Artemis.FrontEnd.Preferencias.IParteRestauravel
    {
        /// <summary>
        /// Returns the preview for a step, loading it at most once per step. The resource name pads
        /// the step to three digits, so step 7 reads "densidade_007.jpg" and step 42 reads
        /// "densidade_042.jpg". Values above 999 keep all their digits.
        /// </summary>
        internal static BitmapImage CarregarPrevia(int degrau)
        {
            BitmapImage img;
            // A cached null also counts as a hit, because TryGetValue succeeds on a stored null,
            // so a missing resource returns null here without another lookup.
            if (_cachePrevia.TryGetValue(degrau, out img)) return img;
            BitmapImage novo = null;
            try
            {
                // "000" is a zero-padding format: 5 becomes "005" and -5 becomes "-005". The
                // prefix and extension must match the embedded file names exactly, or the lookup
                // finds nothing.
                string recurso = "Artemis.Previews.densidade_" + degrau.ToString("000") + ".jpg";
                // GetManifestResourceStream yields null when no resource has that name; novo then
                // stays null and is cached as such.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(recurso))
                {
                    if (s != null)
                    {
                        // The bitmap reads from this copy, because the manifest stream is disposed
                        // when the using block ends.
                        MemoryStream ms = new MemoryStream();
                        // CopyTo leaves the copy positioned at its end; without the rewind the
                        // decoder would start past the data and fail.
                        s.CopyTo(ms); ms.Position = 0;
                        novo = new BitmapImage();
                        novo.BeginInit();
                        // OnLoad makes EndInit decode all pixels at once, so the image does not
                        // keep reading from the stream later.
                        novo.CacheOption = BitmapCacheOption.OnLoad;
                        novo.StreamSource = ms;
                        novo.EndInit();
                        // A frozen bitmap is immutable and can be shared by every Image that shows
                        // this step and used from any thread.
                        novo.Freeze();
                    }
                }
            }
            catch (Exception) { novo = null; }
            // Guarda inclusive o null: recurso ausente nao vira I/O a cada frame
            _cachePrevia[degrau] = novo;
            return novo;
        }

        /// <summary>
        /// Shows the preview for the current _poluicaoVisual, which DegrauDaPrevia maps to a step.
        /// When no image exists, the image is collapsed and the warning is shown instead, so at
        /// most one of them is visible.
        /// </summary>
        private void _AtualizarPreviewVista()
        {
            // Does nothing until the page has located its image control.
            if (_imgPreviewVista == null) return;
            try
            {
                BitmapImage img = CarregarPrevia(DegrauDaPrevia(_poluicaoVisual));
                _imgPreviewVista.Source = img;
                // Collapsing on null keeps an empty frame from taking up layout space.
                _imgPreviewVista.Visibility =
                    img != null ? Visibility.Visible : Visibility.Collapsed;
                if (_avisoPreviewVista != null)
                    _avisoPreviewVista.Visibility =
                        img == null ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Parses a hex color string into a frozen SolidColorBrush. Freezing lets one brush
        /// instance be reused across controls without change tracking.
        /// </summary>
        private static Brush _Br(string hex)
        {
            // The cast holds because a hex color string converts to a SolidColorBrush.
            System.Windows.Media.SolidColorBrush b =
                (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        // Dialogos compartilham estilos: caixa de texto, caixa de marcar, barra de
        // rolagem e lista suspensa SEM borda, arredondados e no accent da casa. A
        // barra de rolagem padrao do Windows parece de Windows XP e era usada DENTRO
        // de um cartao de canto 10 - a maior inconsistencia da tela.
        internal static ResourceDictionary _EstilosDialogo() => _EstilosDialogo(false);

        /// <summary>
        /// Builds a fresh dictionary of implicit styles on each call. When seguirTema is set and
        /// the app theme is dark, the colors are swapped by text before parsing. The parameterless
        /// overload passes false, so its styles always keep the light palette.
        /// </summary>
        internal static ResourceDictionary _EstilosDialogo(bool seguirTema)
        {
            // Only 'seta' has a key, because the ScrollBar template pulls it in through
            // StaticResource and so it must be declared above that template. Every other style is
            // implicit and restyles all controls of its type inside the scope that merges this
            // dictionary. _EstilosNoEscuro matches the color attributes below as exact text, so
            // changing the quoting or spacing of one of them quietly stops its dark substitution.
            string xaml = @"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                    xmlns:sys='clr-namespace:System;assembly=mscorlib'>

  <!-- ═══ CAIXA DE TEXTO ═══ -->
  <!-- I-beam, nao Hand: em caixa de texto o cursor de mao mente sobre
       o que o controle faz. O Hand fica nas LISTAS, que sao botao. -->
  <Style TargetType='TextBox'>
    <!-- O FocusVisual padrao do WPF e um retangulo PONTILHADO desenhado
         FORA do controle; qualquer pai que clipe corta, e parece defeito.
         Aqui o foco e sinalizado pela borda virando accent. -->
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Cursor' Value='IBeam'/>
    <Setter Property='FontFamily' Value='Segoe UI Variable Text, Segoe UI, Arial'/>
    <Setter Property='FontSize' Value='12.5'/>
    <Setter Property='Foreground' Value='#242B3A'/>
    <Setter Property='CaretBrush' Value='#1464BE'/>
    <Setter Property='SelectionBrush' Value='#1464BE'/>
    <Setter Property='VerticalContentAlignment' Value='Center'/>
    <Setter Property='Padding' Value='9,6,9,6'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='TextBox'>
          <Border Name='bd' CornerRadius='6' Background='#FFFFFF'
                  BorderBrush='#DEE3EF' BorderThickness='1' SnapsToDevicePixels='True'>
            <ScrollViewer Name='PART_ContentHost' Margin='{TemplateBinding Padding}'
                          VerticalAlignment='{TemplateBinding VerticalContentAlignment}' Focusable='False'
                          HorizontalScrollBarVisibility='Hidden'
                          VerticalScrollBarVisibility='Hidden'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'>
              <Setter TargetName='bd' Property='BorderBrush' Value='#B9C6DE'/>
            </Trigger>
            <Trigger Property='IsKeyboardFocused' Value='True'>
              <Setter TargetName='bd' Property='BorderBrush' Value='#1464BE'/>
              <Setter TargetName='bd' Property='Background' Value='#FBFCFE'/>
            </Trigger>
            <Trigger Property='IsEnabled' Value='False'>
              <Setter TargetName='bd' Property='Background' Value='#F2F4F8'/>
              <Setter Property='Foreground' Value='#9AA3B5'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <!-- ═══ CAIXA DE MARCAR ═══ -->
  <!-- A padrao do Windows e um quadrado cinza de 13 px com o visual do
       XP; dentro de um cartao de canto 10 ela denuncia o controle cru.
       O tique e um Path DESENHADO: glifo dependeria da fonte da maquina. -->
  <Style TargetType='CheckBox'>
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='CheckBox'>
          <Border Name='cx' Width='18' Height='18' CornerRadius='5'
                  Background='#FFFFFF' BorderBrush='#C3CDDF' BorderThickness='1.2'
                  SnapsToDevicePixels='True'>
            <Path Name='tique' Data='M 3.5,8 L 7,11.5 L 13,4.5'
                  Stroke='#FFFFFF' StrokeThickness='2' Opacity='0'
                  StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                  StrokeLineJoin='Round'/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsChecked' Value='True'>
              <Setter TargetName='cx' Property='Background' Value='#1464BE'/>
              <Setter TargetName='cx' Property='BorderBrush' Value='#1464BE'/>
              <Setter TargetName='tique' Property='Opacity' Value='1'/>
            </Trigger>
            <Trigger Property='IsMouseOver' Value='True'>
              <Setter TargetName='cx' Property='BorderBrush' Value='#1464BE'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <!-- ═══ BARRA DE ROLAGEM ═══ -->
  <Style x:Key='seta' TargetType='RepeatButton'>
    <Setter Property='Focusable' Value='False'/>
    <Setter Property='Height' Value='0'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='ScrollBar'>
    <Setter Property='Background' Value='Transparent'/>
    <Setter Property='Width' Value='10'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ScrollBar'>
          <Grid Background='Transparent'>
            <Track Name='PART_Track' IsDirectionReversed='True'>
              <Track.DecreaseRepeatButton>
                <RepeatButton Style='{StaticResource seta}' Command='ScrollBar.PageUpCommand'/>
              </Track.DecreaseRepeatButton>
              <Track.IncreaseRepeatButton>
                <RepeatButton Style='{StaticResource seta}' Command='ScrollBar.PageDownCommand'/>
              </Track.IncreaseRepeatButton>
              <Track.Thumb>
                <Thumb>
                  <Thumb.Template>
                    <ControlTemplate TargetType='Thumb'>
                      <Border Name='t' CornerRadius='5' Background='#C7D0E0' Margin='2,0,2,0'/>
                      <ControlTemplate.Triggers>
                        <Trigger Property='IsMouseOver' Value='True'>
                          <Setter TargetName='t' Property='Background' Value='#9AA9C4'/>
                        </Trigger>
                        <Trigger Property='IsDragging' Value='True'>
                          <Setter TargetName='t' Property='Background' Value='#1464BE'/>
                        </Trigger>
                      </ControlTemplate.Triggers>
                    </ControlTemplate>
                  </Thumb.Template>
                </Thumb>
              </Track.Thumb>
            </Track>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property='Orientation' Value='Horizontal'>
              <Setter Property='Height' Value='10'/>
              <Setter Property='Width' Value='Auto'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <!-- ═══ LISTA SUSPENSA ═══ -->
  <Style TargetType='ComboBoxItem'>
    <!-- O FocusVisual padrao do WPF e um retangulo PONTILHADO desenhado
         FORA do controle; qualquer pai que clipe corta, e parece defeito.
         Aqui o foco e sinalizado pela borda virando accent. -->
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='FontFamily' Value='Segoe UI Variable Text, Segoe UI, Arial'/>
    <Setter Property='FontSize' Value='12.5'/>
    <Setter Property='Padding' Value='11,8,11,8'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBoxItem'>
          <Border Name='bd' CornerRadius='5' Background='Transparent' Padding='{TemplateBinding Padding}'>
            <ContentPresenter/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property='IsMouseOver' Value='True'>
              <Setter TargetName='bd' Property='Background' Value='#EEF3FB'/>
            </Trigger>
            <Trigger Property='IsSelected' Value='True'>
              <Setter TargetName='bd' Property='Background' Value='#1464BE'/>
              <Setter Property='Foreground' Value='White'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
  <Style TargetType='ComboBox'>
    <!-- O FocusVisual padrao do WPF e um retangulo PONTILHADO desenhado
         FORA do controle; qualquer pai que clipe corta, e parece defeito.
         Aqui o foco e sinalizado pela borda virando accent. -->
    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='FontFamily' Value='Segoe UI Variable Text, Segoe UI, Arial'/>
    <Setter Property='FontSize' Value='12.5'/>
    <Setter Property='Foreground' Value='#242B3A'/>
    <!-- MinHeight, nao Height: com altura exata a borda de 1 px disputa
         o ultimo pixel com o arredondamento de layout e sai cortada. -->
    <Setter Property='MinHeight' Value='32'/>
    <Setter Property='SnapsToDevicePixels' Value='True'/>
    <Setter Property='Template'>
      <Setter.Value>
        <ControlTemplate TargetType='ComboBox'>
          <Grid>
            <ToggleButton Name='bt' Focusable='False' ClickMode='Press'
                          IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>
              <ToggleButton.Template>
                <ControlTemplate TargetType='ToggleButton'>
                  <Border Name='bd' CornerRadius='6' Background='#FFFFFF'
                          BorderBrush='#DEE3EF' BorderThickness='1' SnapsToDevicePixels='True'>
                    <Path Name='ar' HorizontalAlignment='Right' VerticalAlignment='Center'
                          Margin='0,0,11,0' Data='M 0,0 L 5,5 L 10,0'
                          Stroke='#6B748C' StrokeThickness='1.6'
                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                          StrokeLineJoin='Round'/>
                  </Border>
                  <ControlTemplate.Triggers>
                    <Trigger Property='IsMouseOver' Value='True'>
                      <Setter TargetName='bd' Property='BorderBrush' Value='#B9C6DE'/>
                    </Trigger>
                    <Trigger Property='IsChecked' Value='True'>
                      <Setter TargetName='bd' Property='BorderBrush' Value='#1464BE'/>
                      <Setter TargetName='ar' Property='Stroke' Value='#1464BE'/>
                    </Trigger>
                  </ControlTemplate.Triggers>
                </ControlTemplate>
              </ToggleButton.Template>
            </ToggleButton>
            <ContentPresenter Name='cp' Margin='11,0,30,0' VerticalAlignment='Center'
                              IsHitTestVisible='False'
                              Content='{TemplateBinding SelectionBoxItem}'/>

            <!-- 🔴 O WPF EXIGE uma parte chamada PART_EditableTextBox para
                 IsEditable funcionar. Sem ela a lista editavel vira uma
                 caixa que nao digita e nao abre. Style='{x:Null}' de
                 proposito: senao esta TextBox adotaria o estilo implicito
                 de TextBox desta janela (com borda e template proprios) e
                 apareceria uma caixa DENTRO da outra. -->
            <TextBox Name='PART_EditableTextBox' Style='{x:Null}'
                     Visibility='Collapsed' Margin='10,0,30,0'
                     VerticalAlignment='Center' VerticalContentAlignment='Center'
                     Background='Transparent' BorderThickness='0'
                     FocusVisualStyle='{x:Null}'
                     Foreground='#242B3A' CaretBrush='#1464BE'
                     FontFamily='Segoe UI Variable Text, Segoe UI, Arial'
                     FontSize='12.5' Cursor='IBeam'
                     IsReadOnly='{TemplateBinding IsReadOnly}'/>
            <Popup Name='PART_Popup' AllowsTransparency='True' Placement='Bottom'
                   IsOpen='{TemplateBinding IsDropDownOpen}' Focusable='False'
                   PopupAnimation='Fade'>
              <!-- SEM sombra e SEM margem inferior: o Popup dimensiona-se
                   pelo filho e NAO reserva a Margin de baixo, entao o
                   ultimo item e a borda saiam cortados (medido na foto do
                   rig em 07/09; conferi somando a Margin na captura e o
                   tamanho nao mudou, logo o corte e real). A sombra era
                   justamente o que exigia aquela margem. -->
              <Border CornerRadius='8' Background='#FFFFFF' BorderBrush='#C9D4E8'
                      BorderThickness='1' Margin='0,4,0,0' Padding='6,7,6,7'
                      MinWidth='{TemplateBinding ActualWidth}'
                      MaxHeight='{TemplateBinding MaxDropDownHeight}'>
                <ScrollViewer VerticalScrollBarVisibility='Auto'>
                  <ItemsPresenter/>
                </ScrollViewer>
              </Border>
            </Popup>
          </Grid>
          <ControlTemplate.Triggers>
            <Trigger Property='IsEditable' Value='True'>
              <Setter TargetName='PART_EditableTextBox' Property='Visibility' Value='Visible'/>
              <Setter TargetName='cp' Property='Visibility' Value='Collapsed'/>
            </Trigger>
            <Trigger Property='IsEnabled' Value='False'>
              <Setter Property='Foreground' Value='#9AA3B5'/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>";
            // The theme is read once here, so the parsed dictionary keeps the colors of the moment
            // it was built; a later theme change needs a new call.
            if (seguirTema && Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro)
                xaml = _EstilosNoEscuro(xaml);
            try
            {
                // Parses the markup into live objects; the sys prefix is declared so the markup
                // can use System types.
                return (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(xaml);
            }
            catch (Exception)
            {
                // A parse failure yields an empty dictionary, so the dialogs fall back to the
                // default WPF look instead of failing to open.
                return new ResourceDictionary();
            }
        }

        // Troca o pincel claro -> escuro no XAML dos dialogos de materiais,
        // antes de parsear. Sao esses que ficavam brancos no Revit escuro.
        internal static string _EstilosNoEscuro(string xaml)
        {
            // Each pair is an exact search text and its dark replacement, applied in this order by
            // ordinal Replace on every occurrence. Patterns like "Value='#B9C6DE'" catch the hover
            // border in both the TextBox and ComboBox triggers, and "Value='#9AA3B5'" catches both
            // disabled foregrounds. Accent values are replaced only in the CaretBrush attributes
            // listed, so the other accent uses (selection, focus border, checked box) stay as
            // written. The white checkbox tick uses Stroke, not Background, so it is not touched.
            var pares = new[]
            {
                new[] { "Property='Foreground' Value='#242B3A'", "Property='Foreground' Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoHex + "'" },
                new[] { "Foreground='#242B3A'", "Foreground='" + Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoHex + "'" },
                new[] { "Property='CaretBrush' Value='#1464BE'", "Property='CaretBrush' Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.AccentHex + "'" },
                new[] { "CaretBrush='#1464BE'", "CaretBrush='" + Artemis.FrontEnd.Shared.ArtemisTheme.AccentHex + "'" },
                new[] { "Background='#FFFFFF'", "Background='" + Artemis.FrontEnd.Shared.ArtemisTheme.InputFundoHex + "'" },
                new[] { "BorderBrush='#DEE3EF'", "BorderBrush='" + Artemis.FrontEnd.Shared.ArtemisTheme.InputBordaHex + "'" },
                new[] { "Value='#B9C6DE'", "Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaHex + "'" },
                new[] { "Value='#FBFCFE'", "Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.InputFundoHex + "'" },
                new[] { "Value='#F2F4F8'", "Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.FundoSecaoSutilHex + "'" },
                new[] { "Value='#9AA3B5'", "Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaHex + "'" },
                new[] { "BorderBrush='#C3CDDF'", "BorderBrush='" + Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaHex + "'" },
                new[] { "Background='#C7D0E0'", "Background='" + Artemis.FrontEnd.Shared.ArtemisTheme.InputBordaHex + "'" },
                new[] { "Value='#9AA9C4'", "Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaHex + "'" },
                new[] { "Value='#EEF3FB'", "Value='" + Artemis.FrontEnd.Shared.ArtemisTheme.NavAtivoFundoHex + "'" },
                new[] { "Stroke='#6B748C'", "Stroke='" + Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaHex + "'" },
                new[] { "BorderBrush='#C9D4E8'", "BorderBrush='" + Artemis.FrontEnd.Shared.ArtemisTheme.InputBordaHex + "'" }
            };
            // String.Replace returns a new string, so the result must be reassigned each time for
            // substitutions to accumulate.
            foreach (var par in pares)
                xaml = xaml.Replace(par[0], par[1]);
            // Returns the markup unparsed; the caller still parses it.
            return xaml;
        }

        // =============================================================
        //  Enumeracao por regras + resto
        // =============================================================
        private void _MontarRegras(Grid rootGrid)
        {
            // Any exception in this setup is swallowed, which leaves whatever steps came after the
            // failing one undone.
            try
            {
                // The controls are looked up by name inside the given root grid; a name that is
                // not found leaves its field null, and each later use checks for that.
                _stackRegras = _FindName<StackPanel>(rootGrid, "stackRegras");
                _btnNovaRegra = _FindName<Border>(rootGrid, "btnNovaRegra");
                _btnRestaurarRegras = _FindName<Border>(rootGrid, "btnRestaurarRegras");
                _Hover(_btnNovaRegra, "#EEF3FB", "#C9D8EE", "#DCE7F7", "#1464BE");
                _Hover(_btnRestaurarRegras, "#FFFFFF", "#DEE3EF", "#F4F6FA", "#B9C6DE");

                // O texto da regra do resto nao e preenchido por esta pagina.
                _lblRegraResto = null;

                // Loads the saved rule list that the cards and counters work on.
                _regras = Artemis.FrontEnd.Shared.RegrasEnumeracao.Carregar();
                _restoEditavel = true;
                // With _restoEditavel set just above, the rest configuration comes from the saved
                // settings rather than the defaults.
                _resto = _restoEditavel
                    ? Artemis.FrontEnd.Shared.RegrasEnumeracao.CarregarResto()
                    : Artemis.FrontEnd.Shared.RestoEnumeracao.Padrao();

                if (_btnNovaRegra != null)
                {
                    // The new rule is added only if the tree dialog reports confirmation; a
                    // cancelled dialog discards it, so _regras never holds an unconfirmed rule.
                    _btnNovaRegra.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                    {
                        // Marking the click handled stops it from bubbling to the parents of the
                        // button.
                        e.Handled = true;
                        // The new rule starts with an empty prefix, one digit and an AND root
                        // group for the conditions edited in the dialog.
                        var nova = new Artemis.FrontEnd.Shared.RegraEnumeracao
                        {
                            Rotulo = "Nova regra",
                            Prefixo = "",
                            Digitos = 1,
                            Raiz = Artemis.FrontEnd.Shared.RegraEnumeracao.NovoGrupo(
                                ListaMateriaisCore.CondicoesAvancadas.TipoComposicao.E)
                        };
                        if (_AbrirDialogArvore(nova))
                        {
                            _regras.Add(nova);
                            // Re-renders so the appended rule appears as the last card, before the
                            // rest card.
                            _RenderRegras();
                        }
                    };
                }
                // The restore button is shown, and its handler attached, only when
                // RESTAURAR_NA_PAGINA is set.
                if (_btnRestaurarRegras != null)
                    _btnRestaurarRegras.Visibility = RESTAURAR_NA_PAGINA
                        ? Visibility.Visible : Visibility.Collapsed;
                if (_btnRestaurarRegras != null && RESTAURAR_NA_PAGINA)
                    _btnRestaurarRegras.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
                    {
                        e.Handled = true;
                        // The "everything" option is offered only when AoRestaurarTudo is set, so
                        // without it the dialog can only restore this section or cancel.
                        var esc = Artemis.FrontEnd.Preferencias.RestaurarPadroesDialog.Perguntar(
                            "Tag de Conexões",
                            TextoRestaurarSecao(),
                            Artemis.FrontEnd.Preferencias.RestaurarPadroesCfg.TextoTudo(null),
                            true,
                            AoRestaurarTudo != null,
                            _window);
                        // Restoring everything is handed to AoRestaurarTudo, and the method
                        // returns so the section is not also restored here.
                        if (esc == Artemis.FrontEnd.Preferencias.EscolhaRestaurar.Tudo
                            && AoRestaurarTudo != null)
                        { AoRestaurarTudo(); return; }
                        // Any other answer, such as a cancel, leaves the lists untouched.
                        if (esc != Artemis.FrontEnd.Preferencias.EscolhaRestaurar.SoEstaSecao) return;
                        RestaurarSecaoNaMemoria();
                    };

                // The first render happens only after the lists are loaded and the handlers
                // attached.
                _RenderRegras();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Resets every part of the page to factory values: rules, rest, a density of 50, the
        /// default family and the factory exceptions. The render comes last so the cards show the
        /// new lists.
        /// </summary>
        public void AposRestaurarTudo()
        {
            _regras = Artemis.FrontEnd.Shared.RegrasEnumeracao.Padrao();
            _resto = Artemis.FrontEnd.Shared.RestoEnumeracao.Padrao();
            _AplicarPoluicao(50);
            _RestaurarFamiliaPadrao();
            _RestaurarExcecoesFabrica();
            _RenderRegras();
        }

        /// <summary>
        /// Clamps to 0..100, so 130 becomes 100 and -4 becomes 0, then syncs the slider and the
        /// badge.
        /// </summary>
        internal void _AplicarPoluicao(int valor)
        {
            _poluicaoVisual = Math.Max(0, Math.Min(100, valor));
            if (_sliderPoluicao != null)
            {
                // The slider coerces Value into its own Minimum..Maximum range.
                _sliderPoluicao.Value = _poluicaoVisual;
                // Reading the value back keeps the field equal to what the slider actually holds
                // after coercion, rounded to an integer.
                _poluicaoVisual = (int)Math.Round(_sliderPoluicao.Value);
            }
            // Errors from the badge update are ignored so that they cannot undo the value already
            // applied.
            try { _AtualizarBadgePoluicao(); } catch { }
        }

        /// <summary>
        /// Rebuilds the whole rule list from _regras; controls are recreated on each render, so any
        /// lasting state must live in the rule objects, not in the cards.
        /// </summary>
        private void _RenderRegras()
        {
            // Does nothing before _MontarRegras has found the panel.
            if (_stackRegras == null) return;
            // Cada regra e um item de lista arrastavel; o pai recebe o drop e reordena.
            if (!_stackRegras.AllowDrop)
            {
                // AllowDrop doubles as a flag that the drag handlers are attached; without this
                // guard, every render would add another DragOver and Drop pair.
                _stackRegras.AllowDrop = true;
                _stackRegras.DragOver += _RegrasDragOver;
                _stackRegras.Drop += _RegrasDrop;
            }
            // Clearing first keeps the cards matched one to one with the current list.
            _stackRegras.Children.Clear();
            // With no rules, a notice takes the place of the cards, but the rest card and its
            // footer are still built.
            if (_regras == null || _regras.Count == 0)
            {
                _stackRegras.Children.Add(new TextBlock
                {
                    Text = "Nenhuma regra. As conexões recebem tag, mas não são numeradas.",
                    FontSize = 11.5,
                    Foreground = BR_SUAVE,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 10)
                });
                _stackRegras.Children.Add(_CardResto());
                _AtualizarRodapeResto();
                return;
            }
            // Each card receives its index in _regras, so card order follows list order.
            for (int i = 0; i < _regras.Count; i++)
                _stackRegras.Children.Add(_CardRegra(_regras[i], i));
            // The rest card always comes after all rule cards.
            _stackRegras.Children.Add(_CardResto());
            _AtualizarRodapeResto();
        }

        // Atualiza o aviso de conflito de prefixo e a linha que diz que sequencia
        // o resto recebe.
        private void _AtualizarRodapeResto()
        {
            // Falls back to the default rest when none is loaded, so the checks below always have
            // a prefix to compare.
            Artemis.FrontEnd.Shared.RestoEnumeracao resto =
                _resto ?? Artemis.FrontEnd.Shared.RestoEnumeracao.Padrao();
            // Conflito: mesmo prefixo que uma regra ativa = as duas numerariam na
            // MESMA sequencia. So a DUPLICATA exata e avisada: prefixos que apenas
            // se prefixam um do outro (011-/0110-) passam.
            if (_lblRestoConflito != null)
            {
                // Example: a rule prefix " 011- " trims to "011-" and conflicts with a rest prefix
                // of "011-", while "0110-" against "011-" does not.
                string regraDoMesmoPrefixo = _RegraAtivaComPrefixo(resto.PrefixoEfetivo);
                // Without a conflict the text is cleared as well as collapsed, so stale text
                // cannot reappear.
                _lblRestoConflito.Text = regraDoMesmoPrefixo == null
                    ? ""
                    : "Mesmo prefixo da regra “" + regraDoMesmoPrefixo + "”: as duas " +
                      "numerariam na mesma sequência. Use outro prefixo.";
                _lblRestoConflito.Visibility = regraDoMesmoPrefixo == null
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
            // _MontarRegras sets this label to null, so while it stays null the method stops here
            // after the conflict check.
            if (_lblRegraResto == null) return;
            // Sem nenhuma regra ATIVA, avisa que as conexoes nao sao numeradas.
            if (!_HaRegraAtiva())
            {
                // This message is shown in red when no rule is active.
                _lblRegraResto.Text =
                    "Nenhuma regra ativa — as conexões recebem tag, mas não são numeradas.";
                _lblRegraResto.Foreground = BR_VERM;
                return;
            }
            // The normal color is restored here because an earlier call may have left the label
            // red.
            _lblRegraResto.Foreground = BR_SUAVE;
            // A negative count means the number is not known, and the count in parentheses is then
            // left out of the text.
            int semRegra = _ContarSemRegra();
            // The rest's first two formatted numbers show the sequence, for example the rest
            // prefix followed by 1 and then 2.
            _lblRegraResto.Text = "Peça sem nenhuma instância numa regra ativa é " +
                "enumerada como " + resto.Formatar(1) + ", " + resto.Formatar(2) + "..." +
                (semRegra >= 0 ? "   (" + semRegra + " sistema(s) deste projeto sem regra)" : "");
        }

        // Rotulo (ou prefixo) da regra ATIVA que hoje detem o prefixo dado; null se nenhuma.
        private string _RegraAtivaComPrefixo(string prefixo)
        {
            // A blank prefix never counts as a conflict, so a rest without a prefix is never
            // flagged.
            if (_regras == null || string.IsNullOrWhiteSpace(prefixo)) return null;
            foreach (var r in _regras)
            {
                // Inactive rules are skipped, since only active rules take part in numbering.
                if (r == null || !r.Ativa) continue;
                // The comparison trims both sides but is ordinal, so it is case-sensitive. The
                // rule's label is returned if it has one, otherwise its trimmed prefix.
                if (!string.IsNullOrWhiteSpace(r.Prefixo)
                    && string.Equals(r.Prefixo.Trim(), prefixo.Trim(), StringComparison.Ordinal))
                    return string.IsNullOrWhiteSpace(r.Rotulo) ? r.Prefixo.Trim() : r.Rotulo.Trim();
            }
            // Reached when no active rule holds the same prefix.
            return null;
        }
    }
}
