/*
 * Builds and runs a WPF dialog, loaded from inline XAML, in which the user assembles a three-level
 * tree of main areas, sub-areas and details for a Revit document before any view is created. Each
 * area or sub-area is defined by dragging a box in the Revit view, which ViewCreator.BboxDePickBox
 * turns into a bounding box, plus a name typed into a small input dialog. The fields _area, _sub
 * and _det hold the current selection at each level. Every event handler changes the tree and then
 * rebuilds the affected lists and the text preview. Callers construct the object, call ShowDialog,
 * then read Criar and Areas to decide whether anything is built and from what.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Artemis.FrontEnd.Shared;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace CriarVistas
{
    /// <summary>
    /// Wraps a Window loaded at runtime rather than deriving from Window, so every control is
    /// reached through a field filled by FindName in Initialize.
    /// </summary>
    public class MainWindow
    {
        /// <summary>
        /// Assigned once in Initialize; the pick handlers hide and re-show this same instance, so
        /// it has to outlive each Revit selection step.
        /// </summary>
        private Window _window;
        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Supplies the header text and the elevation passed to every BboxDePickBox call, so all
        /// boxes are built on this level's base height.
        /// </summary>
        private readonly Level _nivel;
        /// <summary>
        /// Used only as the view whose content ContarPorLado examines when suggesting a section
        /// direction; the boxes themselves are built against _uidoc.ActiveView.
        /// </summary>
        private readonly View _viewAtiva;

        /// <summary>
        /// Order matters: combo item i is built from Escalas[i], and GetEscala maps SelectedIndex
        /// straight back into this array, so the two stay aligned only while both use this same
        /// sequence.
        /// </summary>
        private static readonly int[] Escalas = { 20, 25, 50, 75, 100, 200, 500 };

        /// <summary>
        /// The tree being edited; Areas hands out this same list, so the caller sees exactly what
        /// the handlers built.
        /// </summary>
        private List<AreaPrincipal> _areas = new();
        /// <summary>
        /// Selection chain: _sub is taken from _area.Subs and _det from _sub.Detalhes. The
        /// selection and deletion handlers reset the lower levels to null whenever a higher level
        /// changes.
        /// </summary>
        private AreaPrincipal _area;
        private SubArea       _sub;
        private DetalheItem   _det;

        /// <summary>
        /// Returns the live list, not a copy, so it reflects every edit made while the window was
        /// open.
        /// </summary>
        public  List<AreaPrincipal> Areas  { get { return _areas; } }
        /// <summary>
        /// Set to true only in on_criar, after at least one area exists; closing through Fechar or
        /// the title bar leaves it false.
        /// </summary>
        public  bool                Criar  { get; private set; }
        /// <summary>
        /// Set around programmatic SetEscala calls so the SelectionChanged handlers can tell those
        /// changes from user choices and skip writing the value back into the model.
        /// </summary>
        private bool _atualizando;

        // Controles
        private TextBlock   lblNivel, lblHeaderSub, lblSubVazio, lblDetVazio, lblPrevia;
        private ListBox     lstAreas, lstSubs, lstDets;
        private ComboBox    cmbEscalaArea, cmbEscalaSub, cmbEscalaDet;
        private Button      btnAddArea, btnDelArea, btnAddSub, btnDelSub, btnAddCorte, btnAdd3D, btnDelDet, btnCriar;

        /// <summary>
        /// Stores the Revit context and builds the whole window at once, including the initial
        /// refresh; nothing appears until ShowDialog is called.
        /// </summary>
        public MainWindow(Document doc, UIDocument uidoc, Level nivel, View viewAtiva)
        {
            _doc       = doc;
            _uidoc     = uidoc;
            _nivel     = nivel;
            _viewAtiva = viewAtiva;
            Initialize();
        }

        private void Initialize()
        {
            // Parsed at runtime by XamlReader, so this markup has no code-behind: the Name
            // attributes are what FindName looks up below. Most buttons and combos start disabled
            // and are enabled by the refresh methods once a selection exists.
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Criar Vistas por área'
        Width='1000' Height='680'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize'
        Background='#F0F2F8'>

    <Window.Resources>
        <Style x:Key='Btn' TargetType='Button'>
            <Setter Property='FontFamily'      Value='Segoe UI'/>
            <Setter Property='FontSize'        Value='12'/>
            <Setter Property='FontWeight'      Value='SemiBold'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Padding'         Value='10,5'/>
            <Setter Property='Foreground'      Value='White'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bd' Background='{TemplateBinding Background}'
                                CornerRadius='4' Padding='{TemplateBinding Padding}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bd' Property='Opacity' Value='0.85'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='bd' Property='Background' Value='#BBBBBB'/>
                                <Setter Property='Foreground' Value='#888'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
        <Style x:Key='BtnAzul'     TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#1E78C8'/></Style>
        <Style x:Key='BtnVerde'    TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#28A050'/></Style>
        <Style x:Key='BtnLaranja'  TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#D4700A'/></Style>
        <Style x:Key='BtnRoxo'     TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#7B3FC4'/></Style>
        <Style x:Key='BtnVermelho' TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#C83C3C'/></Style>
        <Style x:Key='BtnCinza'    TargetType='Button' BasedOn='{StaticResource Btn}'><Setter Property='Background' Value='#888888'/></Style>

        <Style TargetType='ListBox'>
            <Setter Property='BorderBrush'     Value='#C0C8DC'/>
            <Setter Property='BorderThickness' Value='1'/>
            <Setter Property='Background'      Value='White'/>
            <Setter Property='FontFamily'      Value='Segoe UI'/>
            <Setter Property='FontSize'        Value='12'/>
        </Style>
        <Style TargetType='ListBoxItem'>
            <Setter Property='Padding' Value='8,5'/>
            <Style.Triggers>
                <Trigger Property='IsSelected' Value='True'>
                    <Setter Property='Background' Value='#CCE4FF'/>
                    <Setter Property='Foreground' Value='#1E3A6A'/>
                </Trigger>
            </Style.Triggers>
        </Style>
        <Style TargetType='ComboBox'>
            <Setter Property='FontFamily' Value='Segoe UI'/>
            <Setter Property='FontSize'   Value='11'/>
            <Setter Property='Height'     Value='24'/>
            <Setter Property='Padding'    Value='4,1'/>
        </Style>
        <Style TargetType='TextBlock'>
            <Setter Property='FontFamily' Value='Segoe UI'/>
        </Style>
    </Window.Resources>

    <Grid>
        <Grid.RowDefinitions>
            <RowDefinition Height='54'/>
            <RowDefinition Height='*'/>
            <RowDefinition Height='70'/>
            <RowDefinition Height='50'/>
        </Grid.RowDefinitions>

        <!-- CABEÇALHO -->
        <Border Grid.Row='0' Background='#1E50A0'>
            <StackPanel Margin='16,6'>
                <TextBlock Text='  Criar Vistas por área' FontSize='16'
                           FontWeight='Bold' Foreground='White'/>
                <TextBlock Name='lblNivel' FontSize='10'
                           Foreground='#B0CCFF' Margin='2,1,0,0'/>
            </StackPanel>
        </Border>

        <!-- 3 COLUNAS -->
        <Grid Grid.Row='1' Margin='10,8,10,0'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='*'/>
                <ColumnDefinition Width='8'/>
                <ColumnDefinition Width='*'/>
                <ColumnDefinition Width='8'/>
                <ColumnDefinition Width='*'/>
            </Grid.ColumnDefinitions>

            <!-- COLUNA 1: ÁREAS PRINCIPAIS -->
            <Border Grid.Column='0' Background='White'
                    BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='4'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='36'/>
                        <RowDefinition Height='*'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>

                    <Border Grid.Row='0' Background='#1E50A0' CornerRadius='3,3,0,0' Padding='10,0'>
                        <TextBlock Text='áreas Principais' Foreground='White'
                                   FontWeight='SemiBold' FontSize='12' VerticalAlignment='Center'/>
                    </Border>

                    <ListBox Name='lstAreas' Grid.Row='1' BorderThickness='0'/>

                    <Border Grid.Row='2' Background='#EEF2FF'
                            BorderBrush='#C0C8DC' BorderThickness='0,1,0,0' Padding='8,8'>
                        <StackPanel>
                            <StackPanel Orientation='Horizontal' Margin='0,0,0,6'>
                                <TextBlock Text='Escala:' VerticalAlignment='Center'
                                           FontSize='11' Foreground='#555' Margin='0,0,6,0'/>
                                <ComboBox Name='cmbEscalaArea' Width='90' IsEnabled='False'/>
                            </StackPanel>
                            <Button Name='btnAddArea' Content='＋  Nova área Principal'
                                    Style='{StaticResource BtnAzul}'
                                    HorizontalAlignment='Stretch' Margin='0,0,0,6'/>
                            <Button Name='btnDelArea' Content='🗑  Remover área'
                                    Style='{StaticResource BtnVermelho}'
                                    IsEnabled='False' HorizontalAlignment='Stretch'/>
                        </StackPanel>
                    </Border>
                </Grid>
            </Border>

            <!-- COLUNA 2: SUBÁREAS -->
            <Border Grid.Column='2' Background='White'
                    BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='4'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='36'/>
                        <RowDefinition Height='*'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>

                    <Border Grid.Row='0' Background='#2A6090' CornerRadius='3,3,0,0' Padding='10,0'>
                        <TextBlock Name='lblHeaderSub' Text='Selecione uma área'
                                   Foreground='White' FontWeight='SemiBold'
                                   FontSize='12' VerticalAlignment='Center'/>
                    </Border>

                    <TextBlock Name='lblSubVazio' Grid.Row='1'
                               Text='Selecione uma área à esquerda.'
                               FontSize='12' Foreground='#AAA'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>

                    <ListBox Name='lstSubs' Grid.Row='1' BorderThickness='0'
                             Visibility='Collapsed'/>

                    <Border Grid.Row='2' Background='#EEF8FF'
                            BorderBrush='#C0C8DC' BorderThickness='0,1,0,0' Padding='8,8'>
                        <StackPanel>
                            <StackPanel Orientation='Horizontal' Margin='0,0,0,6'>
                                <TextBlock Text='Escala ambientes:' VerticalAlignment='Center'
                                           FontSize='11' Foreground='#555' Margin='0,0,6,0'/>
                                <ComboBox Name='cmbEscalaSub' Width='90' IsEnabled='False'/>
                            </StackPanel>
                            <StackPanel Orientation='Horizontal'>
                                <Button Name='btnAddSub' Content='🏠  Planta'
                                        Style='{StaticResource BtnAzul}'
                                        IsEnabled='False' Margin='0,0,6,0'/>
                                <Button Name='btnDelSub' Content='🗑  Remover'
                                        Style='{StaticResource BtnVermelho}'
                                        IsEnabled='False'/>
                            </StackPanel>
                        </StackPanel>
                    </Border>
                </Grid>
            </Border>

            <!-- COLUNA 3: DETALHES -->
            <Border Grid.Column='4' Background='White'
                    BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='4'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='36'/>
                        <RowDefinition Height='*'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>

                    <Border Grid.Row='0' Background='#3A5A80' CornerRadius='3,3,0,0' Padding='10,0'>
                        <TextBlock Text='Criar Detalhes' Foreground='White'
                                   FontWeight='SemiBold' FontSize='12' VerticalAlignment='Center'/>
                    </Border>

                    <TextBlock Name='lblDetVazio' Grid.Row='1'
                               Text='Selecione um ambiente.'
                               FontSize='12' Foreground='#AAA'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>

                    <ListBox Name='lstDets' Grid.Row='1' BorderThickness='0'
                             Visibility='Collapsed'/>

                    <Border Grid.Row='2' Background='#F0EEF8'
                            BorderBrush='#C0C8DC' BorderThickness='0,1,0,0' Padding='8,8'>
                        <StackPanel>
                            <StackPanel Orientation='Horizontal' Margin='0,0,0,6'>
                                <TextBlock Text='Escala:' VerticalAlignment='Center'
                                           FontSize='11' Foreground='#555' Margin='0,0,6,0'/>
                                <ComboBox Name='cmbEscalaDet' Width='90' IsEnabled='False'/>
                            </StackPanel>
                            <StackPanel Orientation='Horizontal'>
                                <Button Name='btnAddCorte' Content='✂  Corte'
                                        Style='{StaticResource BtnLaranja}'
                                        IsEnabled='False' Margin='0,0,6,0'/>
                                <Button Name='btnAdd3D' Content='📦  Vista 3D'
                                        Style='{StaticResource BtnRoxo}'
                                        IsEnabled='False' Margin='0,0,6,0'/>
                                <Button Name='btnDelDet' Content='🗑  Remover'
                                        Style='{StaticResource BtnVermelho}'
                                        IsEnabled='False'/>
                            </StackPanel>
                        </StackPanel>
                    </Border>
                </Grid>
            </Border>
        </Grid>

        <!-- PRÉVIA -->
        <Border Grid.Row='2' Margin='10,6,10,0' Background='White'
                BorderBrush='#C8D0E0' BorderThickness='1' CornerRadius='4' Padding='10,6'>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>
                <TextBlock Text='Prévia das vistas que serão criadas'
                           FontSize='11' FontWeight='SemiBold' Foreground='#1E3A6A' Margin='0,0,0,2'/>
                <ScrollViewer Grid.Row='1' VerticalScrollBarVisibility='Auto'>
                    <TextBlock Name='lblPrevia' FontSize='11' Foreground='#444'
                               TextWrapping='Wrap' Text='Nenhuma área definida ainda.'/>
                </ScrollViewer>
            </Grid>
        </Border>

        <!-- RODAPÉ -->
        <Border Grid.Row='3' Background='#E8EAF0'
                BorderBrush='#C8D0E0' BorderThickness='0,1,0,0'>
            <StackPanel Orientation='Horizontal' HorizontalAlignment='Right'
                        VerticalAlignment='Center' Margin='0,0,14,0'>
                <Button Name='btnCriar' Content='✔  Criar Vistas'
                        Style='{StaticResource BtnAzul}'
                        FontSize='13' Padding='20,7' Margin='0,0,10,0'/>
                <Button Name='btnFechar' Content='Fechar' Style='{StaticResource BtnCinza}'
                        Padding='14,7'/>
            </StackPanel>
        </Border>
    </Grid>
</Window>";

            // Wrapping the string in an XmlReader lets XamlReader.Load build the object tree and
            // register each named element in the window's name scope.
            _window = (Window)XamlReader.Load(System.Xml.XmlReader.Create(new System.IO.StringReader(xaml)));

            // Each string must match a Name in the markup; the as casts yield null on a mismatch,
            // and the event wiring below would then throw.
            lblNivel      = _window.FindName("lblNivel")      as TextBlock;
            lblHeaderSub  = _window.FindName("lblHeaderSub")  as TextBlock;
            lblSubVazio   = _window.FindName("lblSubVazio")   as TextBlock;
            lblDetVazio   = _window.FindName("lblDetVazio")   as TextBlock;
            lblPrevia     = _window.FindName("lblPrevia")     as TextBlock;
            lstAreas      = _window.FindName("lstAreas")      as ListBox;
            lstSubs       = _window.FindName("lstSubs")       as ListBox;
            lstDets       = _window.FindName("lstDets")       as ListBox;
            cmbEscalaArea = _window.FindName("cmbEscalaArea") as ComboBox;
            cmbEscalaSub  = _window.FindName("cmbEscalaSub")  as ComboBox;
            cmbEscalaDet  = _window.FindName("cmbEscalaDet")  as ComboBox;
            btnAddArea    = _window.FindName("btnAddArea")    as Button;
            btnDelArea    = _window.FindName("btnDelArea")    as Button;
            btnAddSub     = _window.FindName("btnAddSub")     as Button;
            btnDelSub     = _window.FindName("btnDelSub")     as Button;
            btnAddCorte   = _window.FindName("btnAddCorte")   as Button;
            btnAdd3D      = _window.FindName("btnAdd3D")      as Button;
            btnDelDet     = _window.FindName("btnDelDet")     as Button;
            btnCriar      = _window.FindName("btnCriar")      as Button;
            var btnFechar = _window.FindName("btnFechar")     as Button;

            // Assina eventos
            lstAreas.SelectionChanged      += on_area_selected;
            // Every handler follows the same pattern: update the tree or the selection fields,
            // then call the _Refresh methods for the panels that depend on what changed.
            lstSubs.SelectionChanged       += on_sub_selected;
            lstDets.SelectionChanged       += on_det_selected;
            cmbEscalaArea.SelectionChanged += _on_esc_area;
            cmbEscalaSub.SelectionChanged  += _on_esc_sub;
            cmbEscalaDet.SelectionChanged  += _on_esc_det;
            btnAddArea.Click  += on_add_area;
            btnDelArea.Click  += on_del_area;
            btnAddSub.Click   += on_add_sub;
            btnDelSub.Click   += on_del_sub;
            btnAddCorte.Click += on_add_corte;
            btnAdd3D.Click    += on_add_3d;
            btnDelDet.Click   += on_del_det;
            btnCriar.Click    += on_criar;
            // Only closes the window, leaving Criar false so the caller builds nothing.
            btnFechar.Click   += (s, e) => _window.Close();

            // Preenche combos de escala
            lblNivel.Text = $"  Nível ativo: {_nivel.Name}";
            // Items are added in Escalas order, so each item's index equals its array index; item
            // 2, for example, reads "1 : 50".
            foreach (var cmb in new[] { cmbEscalaArea, cmbEscalaSub, cmbEscalaDet })
                foreach (int e in Escalas)
                    cmb.Items.Add($"1 : {e}");

            // These defaults match the scales given to new areas, sub-areas and details. Setting
            // them fires the combo handlers, which return early because no area or detail is
            // selected yet.
            SetEscala(cmbEscalaArea, 100);
            SetEscala(cmbEscalaSub,  50);
            SetEscala(cmbEscalaDet,  25);

            // Puts every panel into its empty state: no selection, lists hidden behind their
            // placeholder text, and the preview showing its no-area message.
            _RefreshTudo();
        }

        // ------------------------------------------------------------------ //
        //  ShowDialog — com o Revit como janela dona
        // ------------------------------------------------------------------ //
        public void ShowDialog()
        {
            // Sets the Win32 owner to the host process's main window handle so the dialog stays
            // above it. Any failure here is ignored, and the dialog then opens without an owner.
            try
            {
                var helper = new WindowInteropHelper(_window);
                if (_window.Owner == null && helper.Owner == IntPtr.Zero)
                    helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            _window.ShowDialog();
        }

        // ------------------------------------------------------------------ //
        //  HELPERS DE ESCALA
        // ------------------------------------------------------------------ //
        private int GetEscala(ComboBox cmb)
            => cmb.SelectedIndex >= 0 && cmb.SelectedIndex < Escalas.Length
               ? Escalas[cmb.SelectedIndex] : 100;

        /// <summary>
        /// Selects the combo index of val; a value missing from Escalas, such as 30, falls back to
        /// the index of 100, which is 4. GetEscala is the inverse and also yields 100 when nothing
        /// is selected (index -1).
        /// </summary>
        private void SetEscala(ComboBox cmb, int val)
        {
            int idx = Array.IndexOf(Escalas, val);
            cmb.SelectedIndex = idx >= 0 ? idx : Array.IndexOf(Escalas, 100);
        }

        // ------------------------------------------------------------------ //
        //  REFRESH HELPERS
        // ------------------------------------------------------------------ //
        private void _RefreshTudo()
        {
            // Runs in the order of the selection chain: areas first, then the sub-area and detail
            // panels that read _area and _sub, then the preview built from the whole tree.
            _RefreshAreas();
            _RefreshSubs();
            _RefreshDets();
            _RefreshPrevia();
        }

        private void _RefreshAreas()
        {
            // The index is saved because Items.Clear drops the selection. It is restored only
            // while still in range, and restoring it raises on_area_selected, which derives _area
            // again from that index.
            int sel = lstAreas.SelectedIndex;
            lstAreas.Items.Clear();
            foreach (var a in _areas)
                lstAreas.Items.Add(a.Label);
            if (sel >= 0 && sel < _areas.Count)
                lstAreas.SelectedIndex = sel;
        }

        private void _RefreshSubs()
        {
            lstSubs.Items.Clear();
            // All sub-area controls depend on whether an area is selected; the list and the
            // placeholder text swap visibility so only one of them shows.
            bool temArea = _area != null;
            lblHeaderSub.Text       = temArea ? $"Ambientes de: {_area.Nome}" : "Selecione uma área";
            lstSubs.Visibility      = temArea ? Visibility.Visible : Visibility.Collapsed;
            lblSubVazio.Visibility  = temArea ? Visibility.Collapsed : Visibility.Visible;
            btnAddSub.IsEnabled     = temArea;
            btnDelArea.IsEnabled    = temArea;
            cmbEscalaArea.IsEnabled = temArea;
            cmbEscalaSub.IsEnabled  = temArea;
            if (temArea)
            {
                // Guarded so that moving the area combo to this area's own scale does not re-enter
                // _on_esc_area and rebuild the area list in the middle of this refresh.
                _atualizando = true;
                SetEscala(cmbEscalaArea, _area.Escala);
                _atualizando = false;
                foreach (var s in _area.Subs)
                    lstSubs.Items.Add(s.Label);
            }
            // The rebuilt list has no selection, so removal stays disabled until on_sub_selected
            // enables it.
            btnDelSub.IsEnabled = false;
        }

        private void _RefreshDets()
        {
            lstDets.Items.Clear();
            // Same pattern as the sub-area panel: every detail control depends on whether a
            // sub-area is selected.
            bool temSub = _sub != null;
            lstDets.Visibility     = temSub ? Visibility.Visible : Visibility.Collapsed;
            lblDetVazio.Visibility = temSub ? Visibility.Collapsed : Visibility.Visible;
            btnAddCorte.IsEnabled  = temSub;
            btnAdd3D.IsEnabled     = temSub;
            cmbEscalaDet.IsEnabled = temSub;
            if (temSub)
                foreach (var d in _sub.Detalhes)
                    lstDets.Items.Add(d.Label);
            // As with sub-areas, removal waits for on_det_selected to pick a row in the freshly
            // rebuilt list.
            btnDelDet.IsEnabled = false;
        }

        private void _RefreshPrevia()
        {
            // An empty tree shows the same text the markup starts with.
            if (!_areas.Any())
            {
                lblPrevia.Text = "Nenhuma área definida ainda.";
                return;
            }

            var linhas = new List<string>();
            foreach (var area in _areas)
            {
                // Each area contributes one line naming both plans at the area's scale. A line for
                // the two detail plans follows only when the area has at least one sub-area.
                linhas.Add($"🗺 {area.Nome} Sanitário (1:{area.Escala})  |  🗺 {area.Nome} Hidráulico (1:{area.Escala})");
                if (area.Subs.Any())
                {
                    linhas.Add($"   🗺 {area.Nome} Sanitário - Detalhes  |  🗺 {area.Nome} Hidráulico - Detalhes");
                    foreach (var sub in area.Subs)
                    {
                        // One line per sub-area at its own scale, followed by one line per detail.
                        linhas.Add($"     📐 {area.Nome} - {sub.Nome} Sanitário (1:{sub.Escala})  |  📐 {sub.Nome} Hidráulico");
                        foreach (var det in sub.Detalhes)
                        {
                            // Corte maps to scissors, Elevacao to a rectangle, and every other
                            // type, Tridimensional included, to the box icon.
                            string ico = det.Tipo == TipoDetalhe.Corte ? "✂"
                                       : det.Tipo == TipoDetalhe.Elevacao ? "▭" : "📦";
                            linhas.Add($"       {ico} {area.Nome} - {sub.Nome} - {det.Nome} ESG (1:{det.Escala})  |  HID (1:{det.Escala})");
                        }
                    }
                }
            }
            // Take(10).ToList makes a copy, so the summary line is appended to the copy only. One
            // area with two sub-areas of four details each gives 1 + 1 + 2 + 8 = 12 lines, so the
            // first 10 are shown followed by "… e mais 2"; 10 or fewer lines are shown unchanged.
            var show = linhas.Count > 10 ? linhas.Take(10).ToList() : linhas;
            if (linhas.Count > 10) show.Add($"   … e mais {linhas.Count - 10}");
            lblPrevia.Text = string.Join("\n", show);
        }

        // ------------------------------------------------------------------ //
        //  SELEÇÃO
        // ------------------------------------------------------------------ //
        private void on_area_selected(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Ignored during programmatic updates. Any change of area, including index -1 after
            // the list is cleared, drops the sub-area and detail selection before those panels are
            // rebuilt.
            if (_atualizando) return;
            int idx = lstAreas.SelectedIndex;
            _area = idx >= 0 && idx < _areas.Count ? _areas[idx] : null;
            _sub  = null;
            _det  = null;
            _RefreshSubs();
            _RefreshDets();
            _RefreshPrevia();
        }

        private void on_sub_selected(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Also requires _area, because the index is resolved against _area.Subs. Picking a
            // sub-area clears the detail selection and enables its removal button.
            if (_atualizando || _area == null) return;
            int idx = lstSubs.SelectedIndex;
            _sub = idx >= 0 && idx < _area.Subs.Count ? _area.Subs[idx] : null;
            _det = null;
            btnDelSub.IsEnabled = _sub != null;
            _RefreshDets();
            _RefreshPrevia();
        }

        private void on_det_selected(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Loads the chosen detail's scale into the detail combo, guarding that write so
            // _on_esc_det does not treat it as a user choice.
            if (_sub == null) return;
            int idx = lstDets.SelectedIndex;
            _det = idx >= 0 && idx < _sub.Detalhes.Count ? _sub.Detalhes[idx] : null;
            btnDelDet.IsEnabled = _det != null;
            if (_det != null)
            {
                _atualizando = true;
                SetEscala(cmbEscalaDet, _det.Escala);
                _atualizando = false;
            }
        }

        private void _on_esc_area(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Changes only the selected area's scale, then regenerates the area list so that row's
            // label text is rebuilt.
            if (_atualizando || _area == null) return;
            _area.Escala = GetEscala(cmbEscalaArea);
            _RefreshAreas();
            _RefreshPrevia();
        }

        private void _on_esc_sub(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_atualizando || _area == null) return;
            // Applies the chosen value to every sub-area of the current area, not just the
            // selected one: with three sub-areas, choosing 1 : 75 sets all three to 75.
            int val = GetEscala(cmbEscalaSub);
            foreach (var sub in _area.Subs)
                sub.Escala = val;
            _RefreshSubs();
            _RefreshPrevia();
        }

        private void _on_esc_det(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only the selected detail changes; the other details keep their own scales.
            if (_atualizando || _det == null) return;
            _det.Escala = GetEscala(cmbEscalaDet);
            _RefreshDets();
            _RefreshPrevia();
        }

        // ------------------------------------------------------------------ //
        //  AÇÕES: áreas
        // ------------------------------------------------------------------ //
        private void on_add_area(object s, System.Windows.RoutedEventArgs e)
        {
            // The window is hidden so the user can drag a box in the Revit view, and it is shown
            // modally again afterward in every case. A cancelled pick, an empty name or any
            // exception inside the try leaves the tree unchanged, because the catch swallows it
            // before anything is added.
            _window.Hide();
            try
            {
                // The picked box, the level elevation, an expansion of 0.5 and a top value of 4.0
                // are combined by BboxDePickBox into the area's bounding box, in whatever units
                // that method works in.
                PickedBox pb = _uidoc.Selection.PickBox(PickBoxStyle.Directional,
                    "Defina a Área Principal");
                if (pb != null)
                {
                    string nome = _InputDialog("Nome da Área Principal", "Ex: 0. Pavimento Térreo");
                    if (!string.IsNullOrWhiteSpace(nome))
                    {
                        var area = new AreaPrincipal
                        {
                            Nome = nome.Trim(),
                            Escala = 100,
                            BB = ViewCreator.BboxDePickBox(pb, _nivel.Elevation, expand: 0.5, vTop: 4.0,
                                                           _uidoc.ActiveView)
                        };
                        _areas.Add(area);
                        // The new area becomes current, so the sub-area panel opens on it after
                        // the refresh.
                        _area = area;
                    }
                }
            }
            catch { }
            // Runs even after a cancellation so the panels match the model before the window
            // reappears.
            _RefreshTudo();
            // Reabre sempre via ShowDialog
            try
            {
                var helper = new WindowInteropHelper(_window);
                if (_window.Owner == null && helper.Owner == IntPtr.Zero)
                    helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            // Shown modally again, using the same owner lookup as ShowDialog.
            _window.ShowDialog();
        }

        private void on_del_area(object s, System.Windows.RoutedEventArgs e)
        {
            // Removing an area discards its whole subtree of sub-areas and details and clears the
            // entire selection chain.
            if (_area == null) return;
            _areas.Remove(_area);
            _area = null;
            _sub  = null;
            _det  = null;
            _RefreshTudo();
        }

        // ------------------------------------------------------------------ //
        //  AÇÕES: subáreas
        // ------------------------------------------------------------------ //
        private void on_add_sub(object s, System.Windows.RoutedEventArgs e)
        {
            // Same hide, pick, name and re-show cycle as on_add_area, but the new item goes into
            // the current area's Subs with a default scale of 50.
            if (_area == null) return;
            _window.Hide();
            try
            {
                PickedBox pb = _uidoc.Selection.PickBox(PickBoxStyle.Directional,
                    $"Defina o Ambiente em: {_area.Nome}");
                if (pb != null)
                {
                    string nome = _InputDialog("Nome do Ambiente", "Ex: BWC Masculino");
                    if (!string.IsNullOrWhiteSpace(nome))
                    {
                        var sub = new SubArea
                        {
                            Nome = nome.Trim(),
                            Escala = 50,
                            BB = ViewCreator.BboxDePickBox(pb, _nivel.Elevation, expand: 0.5, vTop: 4.0,
                                                           _uidoc.ActiveView)
                        };
                        _area.Subs.Add(sub);
                        // The new sub-area becomes current, so the detail panel is enabled for it
                        // after the refresh.
                        _sub = sub;
                    }
                }
            }
            catch { }
            _RefreshTudo();
            try
            {
                var helper = new WindowInteropHelper(_window);
                if (_window.Owner == null && helper.Owner == IntPtr.Zero)
                    helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            _window.ShowDialog();
        }

        private void on_del_sub(object s, System.Windows.RoutedEventArgs e)
        {
            // Only the selected sub-area and its details are removed. The area list is not rebuilt
            // because no area data changed.
            if (_area == null || _sub == null) return;
            _area.Subs.Remove(_sub);
            _sub = null;
            _det = null;
            _RefreshSubs();
            _RefreshDets();
            _RefreshPrevia();
        }

        // ------------------------------------------------------------------ //
        //  AÇÕES: detalhes
        // ------------------------------------------------------------------ //
        private void on_add_corte(object s, System.Windows.RoutedEventArgs e)
        {
            // Nothing is added unless both the pick and the direction dialog succeed; the picked
            // box becomes the new section's own bounds.
            if (_sub == null) return;
            _window.Hide();
            try
            {
                PickedBox pb = _uidoc.Selection.PickBox(PickBoxStyle.Directional,
                    $"Defina a área do Corte em: {_sub.Nome}");
                if (pb != null)
                {
                    var bbox = ViewCreator.BboxDePickBox(pb, _nivel.Elevation, expand: 0.5, vTop: 4.0,
                                                         _uidoc.ActiveView);
                    // ContarPorLado returns pairs of a side key and a count for this box in the
                    // active view. The key with the highest count becomes the suggested direction.
                    // First throws on an empty result, and the catch below then ends the step with
                    // nothing added.
                    var cnt  = ViewCreator.ContarPorLado(_doc, _viewAtiva, bbox);
                    string sugerida = cnt.OrderByDescending(kv => kv.Value).First().Key;

                    // The dialog receives the suggested key; a null Resultado means no direction
                    // was confirmed.
                    var dw = new DirecaoWindow(sugerida);
                    dw.ShowDialog();
                    if (dw.Resultado != null)
                    {
                        // Numbering counts only existing sections and pads to two digits: with two
                        // already present, the new one is "Corte 03".
                        int n = _sub.Detalhes.Count(d => d.Tipo == TipoDetalhe.Corte) + 1;
                        _sub.Detalhes.Add(new DetalheItem
                        {
                            Tipo    = TipoDetalhe.Corte,
                            Nome    = $"Corte {n:00}",
                            Escala  = 25,
                            Direcao = dw.Resultado,
                            BB      = bbox
                        });
                    }
                }
            }
            catch { }
            // Only the detail panel and the preview are rebuilt, because areas and sub-areas are
            // unchanged.
            _RefreshDets();
            _RefreshPrevia();
            try
            {
                var helper = new WindowInteropHelper(_window);
                if (_window.Owner == null && helper.Owner == IntPtr.Zero)
                    helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            _window.ShowDialog();
        }

        private void on_add_3d(object s, System.Windows.RoutedEventArgs e)
        {
            if (_sub == null) return;
            // No pick is needed: the 3D detail reuses the sub-area's box. Its number counts only
            // existing 3D details, so the first one is "3D - Detalhe 01".
            int n = _sub.Detalhes.Count(d => d.Tipo == TipoDetalhe.Tridimensional) + 1;
            _sub.Detalhes.Add(new DetalheItem
            {
                Tipo   = TipoDetalhe.Tridimensional,
                Nome   = $"3D - Detalhe {n:00}",
                Escala = 25,
                BB     = _sub.BB
            });
            _RefreshDets();
            _RefreshPrevia();
        }

        private void on_del_det(object s, System.Windows.RoutedEventArgs e)
        {
            // Removes only the selected detail and leaves the sub-area selected, so the panel
            // stays open for further edits.
            if (_sub == null || _det == null) return;
            _sub.Detalhes.Remove(_det);
            _det = null;
            _RefreshDets();
            _RefreshPrevia();
        }

        // ------------------------------------------------------------------ //
        //  CRIAR
        // ------------------------------------------------------------------ //
        private void on_criar(object s, System.Windows.RoutedEventArgs e)
        {
            // Views are not created here: this only checks that an area exists, sets Criar and
            // closes, which makes the caller's ShowDialog return.
            if (!_areas.Any())
            {
                DialogoAviso.Alerta(_window, "Adicione pelo menos uma área antes de criar as vistas.", "Nenhuma área adicionada");
                return;
            }
            Criar = true;
            _window.Close();
        }

        // ------------------------------------------------------------------ //
        //  DIÁLOGO DE TEXTO SIMPLES
        // ------------------------------------------------------------------ //
        private static string _InputDialog(string titulo, string placeholder)
        {
            // Built in code rather than XAML. It returns the raw text when OK is clicked (an empty
            // string if nothing was typed) and null when the window is closed any other way;
            // callers treat null and whitespace alike as a cancellation.
            var dlg = new Window
            {
                Title                 = titulo,
                Width                 = 380, Height = 140,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode            = ResizeMode.NoResize,
                Background            = Brushes.WhiteSmoke
            };

            var sp = new StackPanel { Margin = new Thickness(16) };

            var tb = new TextBox
            {
                Text       = "",
                Margin     = new Thickness(0, 0, 0, 10),
                FontSize   = 13,
                Padding    = new Thickness(4)
            };
            tb.Focus();
            tb.SelectAll();

            var btn = new Button
            {
                Content     = "OK",
                Width       = 80,
                HorizontalAlignment = HorizontalAlignment.Right,
                Background  = Brushes.SteelBlue,
                Foreground  = Brushes.White,
                Padding     = new Thickness(8, 4, 8, 4)
            };

            // The null-forgiving mark only silences the nullable warning; the value stays null
            // unless the OK handler runs.
            string resultado = null!;
            btn.Click += (_, __) => { resultado = tb.Text; dlg.Close(); };

            // The placeholder appears as a grey hint line above the text box, not inside it.
            sp.Children.Add(new TextBlock
            {
                Text       = placeholder,
                Foreground = Brushes.Gray,
                FontSize   = 11,
                Margin     = new Thickness(0, 0, 0, 4)
            });
            sp.Children.Add(tb);
            sp.Children.Add(btn);
            dlg.Content = sp;

            // Abre com o Revit como janela dona
            try
            {
                // Same owner lookup as the main window, so the prompt opens over the host
                // application while the main window is hidden.
                var helper = new System.Windows.Interop.WindowInteropHelper(dlg);
                if (dlg.Owner == null && helper.Owner == IntPtr.Zero)
                    helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }

            dlg.ShowDialog();
            // Reached once the dialog has closed by any route; the text is returned untrimmed, and
            // callers trim it.
            return resultado;
        }
    }
}
