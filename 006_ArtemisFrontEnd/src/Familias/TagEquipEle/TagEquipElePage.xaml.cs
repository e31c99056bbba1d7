
/*
 * Builds the electrical equipment tag page at runtime from an inline XAML string and then wires it
 * up. The layout has three columns: a family list with its actions and a tag density slider, a tag
 * preview with a conditions list, and four detailing method tabs. _Build parses the markup with
 * the shared styles and stores the named controls in fields. It then hooks the buttons to the
 * family action classes, all of which get the Revit electrical equipment tag category, and hooks
 * list selection to refresh the preview and publish the chosen family. Order matters here: every
 * field is assigned before a handler reads it, the selection handler is attached before the saved
 * family is applied, and applying the saved disciplines is queued on the dispatcher.
 */
namespace Artemis.FrontEnd.Familias.TagEquipEle;

public partial class TagEquipElePage : ITagPage
{
    /// <summary>
    /// Creates the whole visual tree and stores the named controls in the page's fields. It then
    /// subscribes every event handler, so it should run once per page instance; a second call would
    /// build a new tree and add more handlers for the same actions.
    /// </summary>
    private void _Build()
    {
        // Interpolated verbatim string, so every literal brace in the markup is doubled:
        // '{{StaticResource BtnPillPrimary}}' reaches the parser as '{StaticResource
        // BtnPillPrimary}'. Those keys resolve only because ArtemisStyles.ResourcesXaml is spliced
        // into Grid.Resources here. The column widths 300, 8, *, 8, * give the family column a
        // fixed width and split the rest equally between the two star columns. The slider runs 0
        // to 100 and snaps to steps of 5. Its custom template must keep the element named
        // PART_Track, because WPF's Slider moves its thumb through that named part. Every Name
        // attribute below is looked up by string further down, so renaming one means renaming its
        // lookup too.
        var xaml = $@"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='10,8,10,6'>

    <Grid.Resources>
{Artemis.FrontEnd.Shared.ArtemisStyles.ResourcesXaml}
    </Grid.Resources>

    <Grid.ColumnDefinitions>
        <ColumnDefinition Width='300'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 0 — FAMILIAS DE ANOTACAO
    ═══════════════════════════════════════════════════ -->
    <Border Grid.Column='0' Background='White'
            BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='4'>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='36'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>

            <Border Grid.Row='0' Background='White'
                    CornerRadius='3,3,0,0' Padding='10,0'>
                <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE1CB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Famílias de Anotação'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
            </Border>

            <ListBox Name='lstFamilias' Grid.Row='1' BorderThickness='0'
                     ScrollViewer.VerticalScrollBarVisibility='Auto'
                     ScrollViewer.HorizontalScrollBarVisibility='Disabled'/>

            <Border Grid.Row='2' Background='#F8F9FB'
                    BorderBrush='#C0C8DC' BorderThickness='0,1,0,0' Padding='6,6'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='4'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>
                    <Button Grid.Row='0' Name='btnImportarFamilia'
                            Style='{{StaticResource BtnPillPrimary}}'
                            FontSize='12' Padding='10,10' HorizontalAlignment='Stretch'>
                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                            <TextBlock Text='&#x2B06;' FontSize='12' Margin='0,0,6,0' VerticalAlignment='Center'/>
                            <TextBlock Text='Importar Família' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Button>
                    <Grid Grid.Row='2'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='6'/>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='6'/>
                            <ColumnDefinition Width='*'/>
                        </Grid.ColumnDefinitions>
                        <Button Grid.Column='0' Name='btnCopiarFamilia'
                                Style='{{StaticResource BtnPillOutline}}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2398;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Copiar' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='2' Name='btnRenomearFamilia'
                                Style='{{StaticResource BtnPillOutline}}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x270E;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Renomear' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='4' Name='btnExcluirFamilia'
                                Style='{{StaticResource BtnPillOutline}}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F5D1;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Excluir' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                    </Grid>
                </Grid>
            </Border>

            <!-- NIVEL DE POLUICAO VISUAL -->
            <Border Grid.Row='3' BorderBrush='#C0C8DC' BorderThickness='0,1,0,0'>
                <Border Padding='12,14'>
                    <Border.Background>
                        <LinearGradientBrush StartPoint='0,0' EndPoint='1,1'>
                            <GradientStop Color='#F7F3FF' Offset='0'/>
                            <GradientStop Color='#EDE8FA' Offset='1'/>
                        </LinearGradientBrush>
                    </Border.Background>
                    <StackPanel>
                        <!-- Header -->
                        <Grid Margin='0,0,0,10'>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='Auto'/>
                            </Grid.ColumnDefinitions>
                            <TextBlock Grid.Column='0'
                                       Text='Densidade de Tags'
                                       FontSize='11.5' FontWeight='SemiBold'
                                       Foreground='#3D2E6B'/>
                            <Border Grid.Column='1'
                                    Background='#5B3FA0' CornerRadius='10'
                                    Padding='8,2'>
                                <TextBlock Name='lblPoluicaoValor'
                                           Text='50%' FontSize='10.5'
                                           FontWeight='Bold' Foreground='White'
                                           HorizontalAlignment='Center'/>
                            </Border>
                        </Grid>

                        <!-- Slider com track customizado -->
                        <Slider Name='sliderPoluicao'
                                Minimum='0' Maximum='100'
                                Value='50' IsSnapToTickEnabled='True'
                                TickFrequency='5' SmallChange='5' LargeChange='10'
                                Height='22'>
                            <Slider.Resources>
                                <Style TargetType='Thumb'>
                                    <Setter Property='Width' Value='18'/>
                                    <Setter Property='Height' Value='18'/>
                                    <Setter Property='Template'>
                                        <Setter.Value>
                                            <ControlTemplate TargetType='Thumb'>
                                                <Grid>
                                                    <!-- Sombra -->
                                                    <Ellipse Width='18' Height='18'
                                                             Fill='#20000000' Margin='0,1,0,-1'/>
                                                    <!-- Circulo externo -->
                                                    <Ellipse Width='18' Height='18'
                                                             Fill='White'
                                                             Stroke='#5B3FA0'
                                                             StrokeThickness='2.5'/>
                                                    <!-- Ponto central -->
                                                    <Ellipse Width='6' Height='6'
                                                             Fill='#5B3FA0'
                                                             HorizontalAlignment='Center'
                                                             VerticalAlignment='Center'/>
                                                </Grid>
                                            </ControlTemplate>
                                        </Setter.Value>
                                    </Setter>
                                </Style>
                            </Slider.Resources>
                            <Slider.Template>
                                <ControlTemplate TargetType='Slider'>
                                    <Grid VerticalAlignment='Center'>
                                        <!-- Track background (gradiente) -->
                                        <Border Height='6' CornerRadius='3'
                                                VerticalAlignment='Center'>
                                            <Border.Background>
                                                <LinearGradientBrush StartPoint='0,0.5' EndPoint='1,0.5'>
                                                    <GradientStop Color='#4CAF50' Offset='0'/>
                                                    <GradientStop Color='#8BC34A' Offset='0.25'/>
                                                    <GradientStop Color='#FFC107' Offset='0.5'/>
                                                    <GradientStop Color='#FF9800' Offset='0.75'/>
                                                    <GradientStop Color='#E53935' Offset='1'/>
                                                </LinearGradientBrush>
                                            </Border.Background>
                                            <Border CornerRadius='3'
                                                    Background='#30FFFFFF'/>
                                        </Border>
                                        <!-- Track real (invisivel, para o slider funcionar) -->
                                        <Track x:Name='PART_Track'>
                                            <Track.Thumb>
                                                <Thumb/>
                                            </Track.Thumb>
                                        </Track>
                                    </Grid>
                                </ControlTemplate>
                            </Slider.Template>
                        </Slider>

                        <!-- Labels inferiores -->
                        <Grid Margin='2,6,2,0'>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='*'/>
                            </Grid.ColumnDefinitions>
                            <StackPanel Grid.Column='0' Orientation='Horizontal'
                                        HorizontalAlignment='Left'>
                                <Ellipse Width='6' Height='6' Fill='#4CAF50'
                                         VerticalAlignment='Center' Margin='0,0,4,0'/>
                                <TextBlock Text='Limpo' FontSize='9.5'
                                           Foreground='#558B2F'/>
                            </StackPanel>
                            <StackPanel Grid.Column='1' Orientation='Horizontal'
                                        HorizontalAlignment='Center'>
                                <Ellipse Width='6' Height='6' Fill='#FFC107'
                                         VerticalAlignment='Center' Margin='0,0,4,0'/>
                                <TextBlock Text='Equilibrado' FontSize='9.5'
                                           Foreground='#F57F17'/>
                            </StackPanel>
                            <StackPanel Grid.Column='2' Orientation='Horizontal'
                                        HorizontalAlignment='Right'>
                                <Ellipse Width='6' Height='6' Fill='#E53935'
                                         VerticalAlignment='Center' Margin='0,0,4,0'/>
                                <TextBlock Text='Detalhado' FontSize='9.5'
                                           Foreground='#C62828'/>
                            </StackPanel>
                        </Grid>
                    </StackPanel>
                </Border>
            </Border>

            <Border Grid.Row='4' Background='#EEF2FF'
                    BorderBrush='#C0C8DC' BorderThickness='0,1,0,0' Padding='8,8'>
                <TextBlock Name='lblInfo' Text='Nenhuma família selecionada.'
                           FontSize='11' Foreground='#666' TextWrapping='Wrap'/>
            </Border>
        </Grid>
    </Border>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 1 — PREVIEW + MAPEAMENTO
    ═══════════════════════════════════════════════════ -->
    <Grid Grid.Column='2'>
        <Grid.RowDefinitions>
            <RowDefinition Height='200'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- PREVIEW DA TAG -->
        <Border Grid.Row='0' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid Margin='14,14,14,14'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='10'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE890;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Preview da Tag Selecionada'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>

                <Grid Grid.Row='2'>
                    <TextBlock Name='lblPreviewVazio'
                               Text='Selecione uma família para visualizar a tag.'
                               FontFamily='Segoe UI' FontSize='12' Foreground='#9CA3AF'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <Border Name='panelPreviewTag' Visibility='Collapsed'
                            Background='Transparent'>
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='140'/>
                            </Grid.ColumnDefinitions>
                            <StackPanel Grid.Column='0' VerticalAlignment='Center' Margin='4,0,12,0'>
                                <TextBlock Name='lblTagNome' Text='Nome da Família'
                                           FontSize='13' FontWeight='Bold' Foreground='#1E3A6A'
                                           TextWrapping='Wrap' Margin='0,0,0,4'/>
                                <TextBlock Name='lblTagTipo' Text='Tipos disponiveis: --'
                                           FontSize='10' Foreground='#888' Margin='0,0,0,12'/>
                                <TextBlock Text='Visualizar tipo:' FontSize='10'
                                           Foreground='#666' Margin='0,0,0,4'/>
                                <ComboBox Name='cmbPreviewTipo' FontSize='11'
                                          Height='26' Margin='0,0,0,8'/>
                                <Button Name='btnEditarFamilia' Content='Editar Família'
                                        Style='{{StaticResource BtnAzul}}' FontSize='10'
                                        Padding='8,4' HorizontalAlignment='Left'/>
                            </StackPanel>
                            <Image Name='imgPreview' Grid.Column='1' Stretch='Uniform'
                                   HorizontalAlignment='Center' VerticalAlignment='Center'
                                   RenderOptions.BitmapScalingMode='HighQuality' Margin='4'/>
                        </Grid>
                    </Border>
                </Grid>
            </Grid>
        </Border>

        <!-- CONDICOES DE TAG -->
        <Border Grid.Row='2' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <Grid Grid.Row='0' Margin='12,12,12,8'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>
                    <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                        <TextBlock Text='&#xE115;' FontFamily='Segoe MDL2 Assets' FontSize='14'
                                   Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                        <TextBlock Text='Condicoes de Tag' FontSize='13' FontWeight='SemiBold'
                                   Foreground='#0F1B3D' VerticalAlignment='Center'/>
                    </StackPanel>
                    <Button Name='btnAdicionarCondicao' Grid.Column='1'
                            Style='{{StaticResource BtnPillOutline}}' FontSize='10' Padding='8,4'>
                        <StackPanel Orientation='Horizontal'>
                            <TextBlock Text='&#xECC8;' FontFamily='Segoe MDL2 Assets' FontSize='10' Margin='0,0,4,0'/>
                            <TextBlock Text='Adicionar'/>
                        </StackPanel>
                    </Button>
                </Grid>

                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto'>
                    <StackPanel Name='stackCondicoes' Margin='8,6'/>
                </ScrollViewer>
            </Grid>
        </Border>
    </Grid>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 2 — METODO DE DETALHAMENTO
    ═══════════════════════════════════════════════════ -->
    <Border Grid.Column='4' Background='White'
            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
        <Border.Effect>
            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
        </Border.Effect>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='36'/>
                <RowDefinition Height='*'/>
            </Grid.RowDefinitions>

            <Border Grid.Row='0' Background='White'
                    CornerRadius='3,3,0,0' Padding='10,0'>
                <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE179;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Método de Detalhamento'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
            </Border>

            <Grid Grid.Row='1'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <!-- Botoes de vista -->
                <Grid Grid.Row='0' Margin='8,6,8,4'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>

                    <Border Grid.Column='0' Name='btnPlantaBaixa' Cursor='Hand'
                            Background='White' BorderBrush='#4A3880' BorderThickness='0,0,0,3'
                            Padding='0,6' Margin='0,0,4,0'>
                        <TextBlock Text='Planta Baixa' FontSize='11' FontWeight='SemiBold'
                                   Foreground='#1E3A6A' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='1' Name='btnCorte' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,3'
                            Padding='0,6' Margin='0,0,4,0'>
                        <TextBlock Text='Corte' FontSize='11' FontWeight='SemiBold'
                                   Foreground='#6B7888' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='2' Name='btnElevacao' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,3'
                            Padding='0,6' Margin='0,0,4,0'>
                        <TextBlock Text='Elevacao' FontSize='11' FontWeight='SemiBold'
                                   Foreground='#6B7888' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='3' Name='btnVista3D' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,3'
                            Padding='0,6'>
                        <TextBlock Text='Vista 3D' FontSize='11' FontWeight='SemiBold'
                                   Foreground='#6B7888' HorizontalAlignment='Center'/>
                    </Border>
                </Grid>

                <!-- Conteudo dos metodos -->
                <ScrollViewer Grid.Row='1' VerticalScrollBarVisibility='Auto' Padding='12,8'>
                    <Grid>
                        <StackPanel Name='stackPlantaBaixa' Visibility='Visible'/>
                        <StackPanel Name='stackCorte' Visibility='Collapsed'/>
                        <StackPanel Name='stackElevacao' Visibility='Collapsed'/>
                        <StackPanel Name='stackVista3D' Visibility='Collapsed'/>
                    </Grid>
                </ScrollViewer>
            </Grid>
        </Grid>
    </Border>
</Grid>";

        // AplicarTema is applied to the whole markup string before parsing, so any theme
        // substitution has to produce text that is still valid XAML. The XmlReader over a
        // StringReader is how XamlReader.Load accepts markup held in memory.
        var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(Artemis.FrontEnd.Shared.ArtemisStyles.AplicarTema(xaml)));
        // XamlReader.Load returns object. The cast to UIElement holds because the markup's root
        // element is a Grid.
        _root = (System.Windows.UIElement)System.Windows.Markup.XamlReader.Load(reader);
        // Casts the same object to Grid so the name lookups below can search from the root. A cast
        // failure here would throw an InvalidCastException, which is why the markup's outer
        // element must stay a Grid.
        var root = (System.Windows.Controls.Grid)_root!;

        // Coluna 0
        _lstFamilias     = _FindName<System.Windows.Controls.ListBox>(root, "lstFamilias");
        _lblInfo         = _FindName<System.Windows.Controls.TextBlock>(root, "lblInfo");

        // Coluna 1 — Preview
        _lblPreviewVazio = _FindName<System.Windows.Controls.TextBlock>(root, "lblPreviewVazio");
        // The preview shows either lblPreviewVazio or panelPreviewTag. The panel starts collapsed
        // in the markup, so the empty-state text is what appears until a family is selected.
        _panelPreviewTag = _FindName<System.Windows.Controls.Border>(root, "panelPreviewTag");
        _imgPreview      = _FindName<System.Windows.Controls.Image>(root, "imgPreview");
        _lblTagNome      = _FindName<System.Windows.Controls.TextBlock>(root, "lblTagNome");
        _lblTagTipo      = _FindName<System.Windows.Controls.TextBlock>(root, "lblTagTipo");
        // cmbPreviewTipo lists the types of the selected family. Its SelectionChanged handler is
        // attached further down, after the edit button, so the preview handlers are in place
        // before any family can be selected.
        _cmbPreviewTipo  = _FindName<System.Windows.Controls.ComboBox>(root, "cmbPreviewTipo");

        // Compat for old fields (not used in new UI)
        _lblMapeamentoVazio  = null;
        _lblMapeamentoHeader = null;
        _panelMapeamento     = null;
        _btnOrgSistema       = null;
        _btnOrgFamilia       = null;

        // Poluicao visual
        _sliderPoluicao  = _FindName<System.Windows.Controls.Slider>(root, "sliderPoluicao");
        _lblPoluicaoValor = _FindName<System.Windows.Controls.TextBlock>(root, "lblPoluicaoValor");
        // The badge is taken as the parent of the percentage label instead of by name, because in
        // the markup the label sits directly inside an unnamed rounded Border. The 'as' cast
        // yields null if that nesting changes, and the null-conditional keeps a missing label from
        // throwing.
        _badgePoluicao   = _lblPoluicaoValor?.Parent as System.Windows.Controls.Border;
        // Must run before the next lines, because the slider's starting value is read from
        // _poluicaoVisual right after this call.
        _CarregarPoluicao();
        if (_sliderPoluicao != null)
        {
            // The value is set before the ValueChanged handler is attached, so loading it does not
            // pass through that handler. The badge is therefore refreshed explicitly on the next
            // line. RangeBase clamps the assigned value into 0..100, so a stored 130 would show
            // the thumb at 100.
            _sliderPoluicao.Value = _poluicaoVisual;
            _AtualizarBadgePoluicao();
            // From here on every slider move updates both the field and the badge, keeping
            // _poluicaoVisual the single value the rest of the page reads.
            _sliderPoluicao.ValueChanged += (s, e) =>
            {
                // Slider.Value is a double, so it is rounded to an int. With snapping at steps of
                // 5, a drag to about 47.3 snaps to 45.0, which gives 45.
                _poluicaoVisual = (int)System.Math.Round(_sliderPoluicao.Value);
                _AtualizarBadgePoluicao();
            };
        }

        // Organizacao
        if (_btnOrgSistema != null) _btnOrgSistema.CornerRadius = new System.Windows.CornerRadius(8, 0, 0, 8);
        if (_btnOrgFamilia != null) _btnOrgFamilia.CornerRadius = new System.Windows.CornerRadius(0, 8, 8, 0);
        if (_btnOrgSistema != null) _btnOrgSistema.MouseLeftButtonDown += (s, e) => { _SetOrganizacao(true);  };
        if (_btnOrgFamilia != null) _btnOrgFamilia.MouseLeftButtonDown += (s, e) => { _SetOrganizacao(false); };

        // Coluna 2 — Metodo
        _btnPlantaBaixa = _FindName<System.Windows.Controls.Border>(root, "btnPlantaBaixa");
        _btnCorte       = _FindName<System.Windows.Controls.Border>(root, "btnCorte");
        _btnElevacao    = _FindName<System.Windows.Controls.Border>(root, "btnElevacao");
        _btnVista3D     = _FindName<System.Windows.Controls.Border>(root, "btnVista3D");
        // The four content panels overlap in one Grid cell, and only stackPlantaBaixa starts
        // visible. Switching tabs depends on _TrocarMetodo changing which of these is visible.
        _stackPlantaBaixa = _FindName<System.Windows.Controls.StackPanel>(root, "stackPlantaBaixa");
        _stackCorte       = _FindName<System.Windows.Controls.StackPanel>(root, "stackCorte");
        _stackElevacao    = _FindName<System.Windows.Controls.StackPanel>(root, "stackElevacao");
        _stackVista3D     = _FindName<System.Windows.Controls.StackPanel>(root, "stackVista3D");

        // Preenche cards
        _PreencherCardsMetodo(_stackPlantaBaixa, "Planta");
        _PreencherCardsMetodo(_stackCorte,       "Corte");
        _PreencherCardsMetodo(_stackElevacao,    "Elevacao");
        _PreencherCardsMetodo(_stackVista3D,     "Vista3D");

        // Listeners das abas
        if (_btnPlantaBaixa != null) _btnPlantaBaixa.MouseLeftButtonDown += (s, e) => _TrocarMetodo("PlantaBaixa");
        if (_btnCorte       != null) _btnCorte.MouseLeftButtonDown       += (s, e) => _TrocarMetodo("Corte");
        if (_btnElevacao    != null) _btnElevacao.MouseLeftButtonDown    += (s, e) => _TrocarMetodo("Elevacao");
        if (_btnVista3D     != null) _btnVista3D.MouseLeftButtonDown     += (s, e) => _TrocarMetodo("Vista3D");

        // Botoes de familias
        var btnImportar  = _FindName<System.Windows.Controls.Button>(root, "btnImportarFamilia");
        var btnCopiar    = _FindName<System.Windows.Controls.Button>(root, "btnCopiarFamilia");
        var btnRenomear  = _FindName<System.Windows.Controls.Button>(root, "btnRenomearFamilia");
        var btnExcluir   = _FindName<System.Windows.Controls.Button>(root, "btnExcluirFamilia");
        var btnEditar    = _FindName<System.Windows.Controls.Button>(root, "btnEditarFamilia");

        // The Import, Copy, Rename and Delete handlers all pass _familias by ref, so the action
        // can replace the list object itself and not only its contents. They also pass the list
        // box so it can be repopulated, and they fix the Revit category to
        // OST_ElectricalEquipmentTags so that only electrical equipment tag families are affected.
        if (btnImportar != null)
            btnImportar.Click += (s, e) =>
            {
                // Import does not receive _famSelecionada, since it adds a family instead of
                // acting on the selected one.
                Artemis.FrontEnd.Familias.Actions.ImportarFamiliaAction.Execute(
                    _doc, _window, ref _familias, _lstFamilias,
                    Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipmentTags);
            };

        // Copy passes _famSelecionada as it stands when clicked, which may be null if nothing is
        // selected. How null is handled is left to CopiarFamiliaAction.
        if (btnCopiar != null)
            btnCopiar.Click += (s, e) =>
            {
                Artemis.FrontEnd.Familias.Actions.CopiarFamiliaAction.Execute(
                    _doc, _window, _famSelecionada, ref _familias, _lstFamilias,
                    Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipmentTags);
            };

        // Rename, like Copy, works on the family held in _famSelecionada at the moment of the
        // click.
        if (btnRenomear != null)
            btnRenomear.Click += (s, e) =>
            {
                Artemis.FrontEnd.Familias.Actions.RenomearFamiliaAction.Execute(
                    _doc, _window, _famSelecionada, ref _familias, _lstFamilias,
                    Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipmentTags);
            };

        // Delete is the only family action that is not given the window.
        if (btnExcluir != null)
            btnExcluir.Click += (s, e) =>
            {
                Artemis.FrontEnd.Familias.Actions.ExcluirFamiliaAction.Execute(
                    _doc, _famSelecionada, ref _familias, _lstFamilias,
                    Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipmentTags);
                // After a delete the page drops its own reference to the selected family and
                // redraws the mapping and the preview. Without this, the preview could keep
                // showing the family that was just removed.
                _famSelecionada = null;
                // _RefreshMapeamento runs before _RefreshPrevia here, the same order used in the
                // selection handler below.
                _RefreshMapeamento();
                _RefreshPrevia();
            };

        // The edit handler passes the opened family document and preview view by ref. The action
        // can keep them in the page's fields, and the selection handler later closes them through
        // FecharFamiliaAberta.
        if (btnEditar != null)
            btnEditar.Click += (s, e) =>
            {
                // Saves the current preview image before editing. If the edit and the refresh
                // leave the image empty, the old picture can be put back.
                var imgFallback = _imgPreview?.Source;
                // Two callbacks are handed over. The first reloads the type combo and the type
                // label for the selected family, and the second redraws the preview.
                // _famSelecionada is read inside the lambdas, so they see the field's value at the
                // time they run, not at the time of the click.
                Artemis.FrontEnd.Familias.Actions.EditarFamiliaAction.Execute(
                    _doc, _window, _famSelecionada,
                    ref _familyDocAberto, ref _viewPreviewAberta,
                    () => Artemis.FrontEnd.Familias.Actions.AtualizarDadosFamiliaAction.Execute(
                        _doc, _famSelecionada, _cmbPreviewTipo, _lblTagTipo),
                    () => _RefreshPrevia());

                // Restores the saved image only when one existed before the edit and the preview
                // now has none. A new image produced by the refresh is never overwritten.
                if (_imgPreview != null && _imgPreview.Source == null && imgFallback != null)
                    _imgPreview.Source = imgFallback;
            };

        // Changing the type shown in the combo box goes through _OnPreviewTipoChanged.
        if (_cmbPreviewTipo != null)
            _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;

        // Coluna 1 — Condicoes de tag
        _stackMapeamento  = null; // nao usada nesta tab
        // The conditions panel is drawn once right away, so any conditions already in _condicoes
        // show before the user adds one.
        _stackCondicoes   = _FindName<System.Windows.Controls.StackPanel>(root, "stackCondicoes");
        _RefreshCondicoes();

        // The Add button is looked up locally, like the family buttons, since it is only needed to
        // attach its handler.
        var btnAdicionarCondicao = _FindName<System.Windows.Controls.Button>(root, "btnAdicionarCondicao");
        if (btnAdicionarCondicao != null)
            btnAdicionarCondicao.Click += (s, e) =>
            {
                // Passing null opens the dialog for a new condition. Only a non-null result is
                // kept, so a dialog that returns null adds nothing and leaves the panel as it is.
                var result = _AbrirDialogCondicao(null);
                if (result != null)
                {
                    // The new condition is appended to the end of _condicoes, and the panel is
                    // rebuilt from that list so the screen matches the data.
                    _condicoes.Add(result);
                    _RefreshCondicoes();
                }
            };

        // Eventos
        _PreencherListaFamilias();
        // This handler is the central path when the selection changes. It closes any open family
        // document, resolves the new selection, resets the saved type when the family changes,
        // redraws the page, and publishes the result.
        _lstFamilias.SelectionChanged += (s, e) =>
        {
            // Closes any family document and preview view that Editar Família left open before
            // another family is shown, so an open document never belongs to a family other than
            // the selected one.
            Artemis.FrontEnd.Familias.Actions.EditarFamiliaAction.FecharFamiliaAberta(
                ref _familyDocAberto, ref _viewPreviewAberta);

            // A SelectedIndex of -1 means nothing is selected, and that leads to null. Otherwise
            // the item's ToString text is taken as the family name.
            var nomeSel = _lstFamilias.SelectedIndex >= 0
                ? _lstFamilias.SelectedItem?.ToString() : null;
            // The previous name is read before _famSelecionada is overwritten, because the check
            // below compares old against new.
            var familiaAnterior = _famSelecionada?.Nome;
            // The family is matched by Nome against _familias. With duplicate names the first
            // match wins, and a name with no match gives null.
            _famSelecionada = !string.IsNullOrEmpty(nomeSel)
                ? System.Linq.Enumerable.FirstOrDefault(_familias, f => f.Nome == nomeSel) : null;

            // The saved default type is cleared only when moving from one family to a different
            // one. For example, going from A to B clears it, the first selection (no previous
            // family) keeps it, and deselecting keeps it too, so a type restored at startup is not
            // wiped by the first selection.
            if (_famSelecionada != null && familiaAnterior != null
                && familiaAnterior != _famSelecionada.Nome)
            {
                // The in-memory value and the persisted value are both cleared, so they cannot
                // disagree.
                _tipoSalvoCfg = "";
                _SalvarTipoPadrao("");
            }

            // The page is redrawn after _famSelecionada is updated, so both refreshes read the new
            // family or null.
            _RefreshMapeamento();
            _RefreshPrevia();

            // Publishes the selection through the page's properties. TiposPorDisciplina is
            // collected only while a family is selected and is reset to null otherwise.
            this.FamiliaSelecionada = _famSelecionada?.Nome;
            this.TiposPorDisciplina = _famSelecionada != null
                ? Artemis.FrontEnd.Familias.Actions.ColetarMapeamentoAction.Execute(
                      DISCIPLINAS, _cmbDisc)
                : null;
        };
        // Runs after the selection handler is attached, so any selection it makes on the list goes
        // through the handler above and updates the preview and the published properties.
        _AplicarFamiliaSalva();

        // Agenda aplicacao das disciplinas apos controles prontos
        _lstFamilias.Dispatcher.BeginInvoke(
            new System.Action(() => _AplicarDisciplinasSalvas()));
    }
}
