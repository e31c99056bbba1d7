/*
 * Hosts a borderless WPF window, built from an inline XAML string, that collects MEP runs and
 * structure for hole placement in Revit, groups clashing holes, audits holes against structural
 * rules and dimensions them in 2D. Buttons that touch the model capture UI state, store a lambda
 * in _handler.ActionToExecute and raise _exEvent, and results reach the controls through
 * Dispatcher.Invoke. Both extraction paths refill the shared Config lists, taking structure only
 * from the target chosen in the link combo box, then pass Config to HoleProcessor. Clash analysis
 * and the audit find holes by name, and their list rows drive isolate, zoom, delete, shaft and
 * reinforcement actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.Exceptions;
using DimensionamentoHidraulico;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows;
using Transform = Autodesk.Revit.DB.Transform;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using Grid = System.Windows.Controls.Grid;

namespace FuracaoPlugin
{
    public partial class FuracaoWindow : Window
    {
        /// <summary>
        /// Host document. Every local collector and transaction here uses it, while linked models
        /// are reached through RevitLinkInstance.GetLinkDocument and their own total transforms.
        /// </summary>
        private Document _doc;
        private UIDocument _uidoc;
        /// <summary>
        /// _handler and _exEvent are the only bridge from a click to model work. A click assigns
        /// _handler.ActionToExecute and then calls _exEvent.Raise, and the same pair is also handed
        /// to HoleProcessor.
        /// </summary>
        private ArtemisRequestHandler _handler;
        private ExternalEvent _exEvent;
        /// <summary>
        /// Shared settings object. ConfigFurosWindow receives this instance itself, both extraction
        /// methods replace its Pipes, Structures and Fittings lists and refill them before
        /// HoleProcessor gets it, and GetSolidAuditoria reads IgnoreExistingVoids from it.
        /// </summary>
        public HoleConfiguration Config { get; set; } = new HoleConfiguration();
        private List<HoleClashGroup> _currentClashes = new List<HoleClashGroup>();

        private ListBox _lstNiveis;
        private ListBox _lstClashVigas;
        private ListBox _lstClashLajes;
        private ListBox _lstAnaliseEstrutural;
        /// <summary>
        /// Each item is a ComboBoxItem whose Tag is either the ElementId of a RevitLinkInstance or
        /// ElementId.InvalidElementId for the local model. Every reader of this box depends on that
        /// Tag shape.
        /// </summary>
        internal ComboBox _cmbLinks;
        private ComboBox _cmbDisciplina;
        private RadioButton _rbRect, _rbCirc;
        private ProgressBar _pbProcesso;
        private TextBlock _lblStatus;
        private TextBox _txtTolClash, _txtTolBaseViga;
        /// <summary>
        /// The XAML style collapses its TabItem headers, so the sidebar is the only way to switch
        /// pages. It does so by SelectedIndex 0 to 3, in TabItem order.
        /// </summary>
        private TabControl _mainTabControl;
        private TabControl _tabClashResults;

        /// <summary>
        /// Initialize looks up every Name in this markup with FindName and casts it, so renaming or
        /// removing one breaks that lookup. The clash templates bind GroupName, Holes, Name and Id,
        /// and the audit template binds Title, Description, HoleId and RequiresReinforcement. The
        /// two audit row buttons are later told apart only by their Content containing "3D" or
        /// "Refor".
        /// </summary>
        private const string LayoutXaml = @"
            <Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Title='RaltaTix Studio BIM' Width='850' Height='500' WindowStartupLocation='CenterScreen' ResizeMode='NoResize' Background='Transparent' WindowStyle='None' AllowsTransparency='True'>
                <Window.Resources><BooleanToVisibilityConverter x:Key='BoolToVis'/></Window.Resources>
                <Border CornerRadius='16' Background='#0D1B3E' ClipToBounds='True'>
                    <Grid>
                        <Grid.ColumnDefinitions><ColumnDefinition Width='80'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
                        <Border Grid.Column='0' Background='#494949' SnapsToDevicePixels='True' CornerRadius='16,0,0,16'>
                            <StackPanel>
                                <Border Name='navLogo' Padding='0,12,0,14' Cursor='Hand' ClipToBounds='False'>
                                    <Grid Name='sidebarLogoGrid' HorizontalAlignment='Center'>
                                        <Image Source='pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png' Width='50' Height='50' Opacity='1.0'/>
                                        <Image Name='sidebarLogoGlow' Source='pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png' Width='50' Height='50'>
                                            <Image.Effect><DropShadowEffect Color='#00D9FF' ShadowDepth='0' BlurRadius='15' Opacity='1'/></Image.Effect>
                                        </Image>
                                    </Grid>
                                </Border>
                                <Border Height='2' Background='#00D9FF' Margin='8,0,8,16' Opacity='0.9' CornerRadius='0.5'/>
                                <Border Name='navFuracao' Cursor='Hand' Background='#00D9FF' Padding='0,9' Margin='0,0,0,2' ToolTip='Lancamento de Furos'>
                                    <StackPanel HorizontalAlignment='Center'>
                                        <Grid Name='iconFuracao' Width='26' Height='20' HorizontalAlignment='Center' Margin='0,0,0,2'><Ellipse Stroke='White' StrokeThickness='2.5' Width='24' Height='12' VerticalAlignment='Top' HorizontalAlignment='Center'/><Ellipse Stroke='White' StrokeThickness='1.5' Width='16' Height='8' VerticalAlignment='Bottom' HorizontalAlignment='Center' Opacity='0.4' Margin='0,0,0,1'/></Grid>
                                        <TextBlock Name='lblNavFuracao' Text='Furos' FontSize='9' FontWeight='SemiBold' Foreground='White' HorizontalAlignment='Center'/>
                                    </StackPanel>
                                </Border>
                                <Border Name='navClash' Cursor='Hand' Background='Transparent' Padding='0,9' Margin='0,0,0,2' ToolTip='Conflitos entre Furos'>
                                    <StackPanel HorizontalAlignment='Center'>
                                        <TextBlock Text='&#x1F4A5;' FontSize='22' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,2'/>
                                        <TextBlock Name='lblNavClash' Text='Conflitos' FontSize='9' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center'/>
                                    </StackPanel>
                                </Border>
                                <Border Name='navAnalise' Cursor='Hand' Background='Transparent' Padding='0,9' Margin='0,0,0,2' ToolTip='Verificacoes Estruturais (NBR 6118)'>
                                    <StackPanel HorizontalAlignment='Center'>
                                        <TextBlock Text='&#x1F4D0;' FontSize='22' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,2'/>
                                        <TextBlock Name='lblNavAnalise' Text='NBR' FontSize='9' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center'/>
                                    </StackPanel>
                                </Border>
                                <Border Name='navDetalhe' Cursor='Hand' Background='Transparent' Padding='0,9' Margin='0,0,0,2' ToolTip='Detalhamento Automatico (2D)'>
                                    <StackPanel HorizontalAlignment='Center'>
                                        <TextBlock Text='&#x1F4CF;' FontSize='22' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,2'/>
                                        <TextBlock Name='lblNavDetalhe' Text='Cotar' FontSize='9' FontWeight='SemiBold' Foreground='#C8BADC' HorizontalAlignment='Center'/>
                                    </StackPanel>
                                </Border>
                            </StackPanel>
                        </Border>
                        <Grid Grid.Column='1' Background='#F0F2F8'>
                            <Grid.RowDefinitions><RowDefinition Height='54'/><RowDefinition Height='*'/><RowDefinition Height='35'/></Grid.RowDefinitions>
                            <Border Grid.Row='0' Background='#1E50A0' CornerRadius='0,16,0,0'>
                                <Grid><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions><StackPanel Grid.Column='0' Margin='16,6' VerticalAlignment='Center'><TextBlock Name='lblTituloHeader' Text='Lancamento Automatico de Furacoes' FontSize='15' FontWeight='Bold' Foreground='White' FontFamily='Segoe UI'/><TextBlock Text='Configure e execute furacoes automaticas' FontSize='10' Foreground='#B0CCFF' Margin='0,1,0,0' FontFamily='Segoe UI'/></StackPanel><StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,12,0'><Button Name='btnMinimizar' Content='&#x2500;' Width='32' Height='32' FontSize='14' FontWeight='Bold' Background='Transparent' Foreground='White' BorderThickness='0' Cursor='Hand' Margin='0,0,4,0'/><Button Name='btnFechar' Content='X' Width='32' Height='32' FontSize='14' FontWeight='Bold' Background='Transparent' Foreground='White' BorderThickness='0' Cursor='Hand'/></StackPanel></Grid>
                            </Border>
                            <TabControl Name='mainTabControl' Grid.Row='1' BorderThickness='0' Background='Transparent' Margin='0,-25,0,0'>
                                <TabControl.Resources><Style TargetType='TabItem'><Setter Property='Visibility' Value='Collapsed'/></Style></TabControl.Resources>
                                <TabItem Name='tabFuracao'>
                                    <Grid Margin='20,30,20,0'>
                                        <Grid.ColumnDefinitions><ColumnDefinition Width='240'/><ColumnDefinition Width='180'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
                                        <StackPanel Grid.Column='0' Margin='0,0,15,0'>
                                            <TextBlock Text='1. Lista de Pavimentos:' FontWeight='SemiBold' Foreground='#1E3A6A' Margin='0,0,0,4'/>
                                            <StackPanel Orientation='Horizontal' Margin='0,0,0,6'>
                                                <Border Background='#1E78C8' CornerRadius='4' Margin='0,0,5,0'><Button Name='btnMarcarTodos' Content='Todos' Background='Transparent' Foreground='White' Padding='10,4' FontSize='10' FontWeight='SemiBold' BorderThickness='0' Cursor='Hand'/></Border>
                                                <Border Background='#888888' CornerRadius='4'><Button Name='btnDesmarcarTodos' Content='Nenhum' Background='Transparent' Foreground='White' Padding='10,4' FontSize='10' FontWeight='SemiBold' BorderThickness='0' Cursor='Hand'/></Border>
                                            </StackPanel>
                                            <Border Background='#00839E' CornerRadius='4' Margin='0,0,0,6' HorizontalAlignment='Stretch'>
                                                <Button Name='btnGerar3D' Content='&#x1F441; Isolar Pavimentos' Background='Transparent' Foreground='White' Padding='10,5' BorderThickness='0' FontSize='11' FontWeight='SemiBold' Cursor='Hand'/>
                                            </Border>
                                            <Border BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='4' Background='White' Height='235'> <ListBox Name='lstNiveis' BorderThickness='0' Margin='4' SelectionMode='Multiple'/>
                                            </Border>
                                        </StackPanel>
                                        
                                        <StackPanel Grid.Column='1' Margin='0,0,15,0'>
                                            <TextBlock Text='2. Configurações:' FontWeight='SemiBold' Foreground='#1E3A6A' Margin='0,0,0,8'/>
                                            <TextBlock Text='Vínculo Alvo (Estrutura):' FontSize='11' Foreground='#666' Margin='0,0,0,4'/>
                                            <ComboBox Name='cmbLinks' Height='25' Margin='0,0,0,10' Padding='5' FontSize='11'></ComboBox>
                                            
                                            <TextBlock Text='Geometria da Furação:' FontSize='11' Foreground='#666' Margin='0,0,0,4'/>
                                            <StackPanel Orientation='Horizontal' Margin='0,0,0,10'>
                                                <RadioButton Name='rbRect' Content='Retangular' IsChecked='True' Margin='0,0,10,0' Foreground='#333'/>
                                                <RadioButton Name='rbCirc' Content='Circular' Foreground='#333'/>
                                            </StackPanel>
                                            
                                            <TextBlock Text='Disciplina (Cor):' FontSize='11' Foreground='#666' Margin='0,0,0,4'/>
                                            <ComboBox Name='cmbDisciplina' Height='25' Margin='0,0,0,10' Padding='5' FontSize='11'>
                                                <ComboBoxItem Content='HID (Azul)' Tag='HID' IsSelected='True'/>
                                                <ComboBoxItem Content='SAN (Verde)' Tag='SAN'/>
                                                <ComboBoxItem Content='PCI (Vermelho)' Tag='PCI'/>
                                            </ComboBox>
                                            
                                            <Border Background='#6B4FA0' CornerRadius='4' HorizontalAlignment='Left'>
                                                <Button Name='btnConfig' Content='⚙&#xFE0F; Regras e Limites' Background='Transparent' Foreground='White' FontWeight='SemiBold' Padding='10,4' BorderThickness='0' Cursor='Hand' FontSize='11'/>
                                            </Border>
                                        </StackPanel>

                                        <StackPanel Grid.Column='2' Margin='5,0,0,0'><TextBlock Text='3. Execução:' FontWeight='SemiBold' Foreground='#1E3A6A' Margin='0,0,0,8'/><TextBlock Text='A) Seleção Manual Híbrida:' FontSize='10' Foreground='#666' Margin='0,0,0,4'/><Border Background='#1E50A0' CornerRadius='6' Margin='0,0,0,6'><Button Name='btnVigas' Content='SELECIONAR VIGAS' Height='35' Background='Transparent' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand' FontSize='11'/></Border><Border Background='#1B6B3A' CornerRadius='6' Margin='0,0,0,20'><Button Name='btnLajes' Content='SELECIONAR LAJES' Height='35' Background='Transparent' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand' FontSize='11'/></Border><TextBlock Text='B) Automático (Varredura de Andar):' FontSize='10' Foreground='#666' Margin='0,0,0,4'/><Border Background='#E67E22' CornerRadius='6' BorderBrush='#C0392B' BorderThickness='2'><Button Name='btnPavimento' Content='🏢 FURAR PAVIMENTOS' Height='45' Background='Transparent' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand' FontSize='12'/></Border><ProgressBar Name='pbProcesso' Height='8' Background='#C0C8DC' Foreground='#E67E22' Margin='0,8,0,0' Visibility='Hidden' BorderThickness='0'/><TextBlock Name='lblStatus' Text='' Foreground='#E67E22' FontWeight='Bold' FontSize='11' HorizontalAlignment='Center' Margin='0,2,0,0'/></StackPanel>
                                    </Grid>
                                </TabItem>
                                <TabItem Name='tabConflitos'><Grid Margin='20,30,20,0'><Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='*'/></Grid.RowDefinitions><Grid Grid.Row='0' Margin='0,0,0,10'><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions><TextBlock Grid.Column='0' Text='Compatibilização Interna de Furos' FontWeight='Bold' Foreground='#1E3A6A' VerticalAlignment='Center'/><StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,15,0'><TextBlock Text='Tolerância de Choque (mm):' FontSize='11' Foreground='#666' VerticalAlignment='Center' Margin='0,0,5,0'/><TextBox Name='txtTolClash' Text='10' Width='40' Height='25' TextAlignment='Center' Padding='2'/></StackPanel><Border Grid.Column='2' Background='#C83C3C' CornerRadius='4'><Button Name='btnAnalisarClash' Content='🔍 Buscar' Foreground='White' FontWeight='Bold' Padding='15,5' Background='Transparent' BorderThickness='0' Cursor='Hand'/></Border></Grid><Grid Grid.Row='1'><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='160'/></Grid.ColumnDefinitions><TabControl Name='tabClashResults' Grid.Column='0' Margin='0,0,15,0'><TabItem Header='Conflitos VIGAS'><ListBox Name='lstClashVigas' BorderBrush='#C0C8DC' Margin='5' ScrollViewer.VerticalScrollBarVisibility='Auto'><ListBox.ItemTemplate><DataTemplate><StackPanel Margin='0,5'><TextBlock Text='{Binding GroupName}' FontWeight='Bold' Foreground='#1E3A6A'/><ItemsControl ItemsSource='{Binding Holes}'><ItemsControl.ItemTemplate><DataTemplate><CheckBox Content='{Binding Name}' Tag='{Binding Id}' Margin='15,2,0,0' IsChecked='True'/></DataTemplate></ItemsControl.ItemTemplate></ItemsControl></StackPanel></DataTemplate></ListBox.ItemTemplate></ListBox></TabItem><TabItem Header='Conflitos LAJES'><ListBox Name='lstClashLajes' BorderBrush='#C0C8DC' Margin='5' ScrollViewer.VerticalScrollBarVisibility='Auto'><ListBox.ItemTemplate><DataTemplate><StackPanel Margin='0,5'><TextBlock Text='{Binding GroupName}' FontWeight='Bold' Foreground='#1E3A6A'/><ItemsControl ItemsSource='{Binding Holes}'><ItemsControl.ItemTemplate><DataTemplate><CheckBox Content='{Binding Name}' Tag='{Binding Id}' Margin='15,2,0,0' IsChecked='True'/></DataTemplate></ItemsControl.ItemTemplate></ItemsControl></StackPanel></DataTemplate></ListBox.ItemTemplate></ListBox></TabItem></TabControl><StackPanel Grid.Column='1'><TextBlock Text='Ações:' FontSize='11' FontWeight='Bold' Foreground='#666' Margin='0,0,0,5'/><Border Background='#1E50A0' CornerRadius='4' Margin='0,0,0,15'><Button Name='btnVer3D' Content='👁&#xFE0F; Isolar Grupo 3D' Background='Transparent' Foreground='White' FontWeight='SemiBold' Padding='10,8' BorderThickness='0' Cursor='Hand'/></Border><Border Background='#C83C3C' CornerRadius='4' Margin='0,0,0,8'><Button Name='btnApagarFuros' Content='🗑&#xFE0F; Apagar Marcados' Background='Transparent' Foreground='White' FontWeight='SemiBold' Padding='10,8' BorderThickness='0' Cursor='Hand'/></Border><Border Background='#2C3E50' CornerRadius='4'><Button Name='btnUnirShaft' Content='⬛ Criar Shaft' Background='Transparent' Foreground='White' FontWeight='SemiBold' Padding='10,8' BorderThickness='0' Cursor='Hand'/></Border></StackPanel></Grid></Grid></TabItem>
                                <TabItem Name='tabEstrutural'><Grid Margin='20,30,20,0'><Grid.RowDefinitions><RowDefinition Height='Auto'/><RowDefinition Height='*'/></Grid.RowDefinitions><Grid Grid.Row='0' Margin='0,0,0,10'><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions><StackPanel Grid.Column='0' VerticalAlignment='Center'><TextBlock Text='Verificação de Regras Estruturais (NBR 6118)' FontWeight='Bold' Foreground='#1E3A6A'/><TextBlock Text='Detecta furos muito próximos à zona de tração ou interferindo em lajes.' FontSize='10' Foreground='#666'/></StackPanel><StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center' Margin='0,0,15,0'><TextBlock Text='Dist. Base Viga (cm):' FontSize='11' Foreground='#666' VerticalAlignment='Center' Margin='0,0,5,0'/><TextBox Name='txtTolBaseViga' Text='10' Width='35' Height='25' TextAlignment='Center' Padding='2'/></StackPanel><Border Grid.Column='2' Background='#1B6B3A' CornerRadius='4'><Button Name='btnAnalisarNBR' Content='📐 Auditar Modelo' Foreground='White' FontWeight='Bold' Padding='15,5' Background='Transparent' BorderThickness='0' Cursor='Hand'/></Border></Grid><Border Grid.Row='1' Background='White' BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='6' Margin='0,5,0,5'><ListBox Name='lstAnaliseEstrutural' BorderThickness='0' Margin='5' ScrollViewer.VerticalScrollBarVisibility='Auto'><ListBox.ItemTemplate><DataTemplate><Border BorderBrush='#E0E5F0' BorderThickness='0,0,0,1' Padding='0,5,0,10' Margin='0,0,0,5'><Grid><Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions><StackPanel Grid.Column='0'><TextBlock Text='{Binding Title}' FontWeight='Bold' Foreground='#C83C3C'/><TextBlock Text='{Binding Description}' FontSize='11' Foreground='#666' TextWrapping='Wrap' Margin='0,2,10,0'/></StackPanel><StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center'><Button Content='👁&#xFE0F; 3D' Tag='{Binding HoleId}' Background='#E67E22' Foreground='White' Padding='6,2' BorderThickness='0' Cursor='Hand' Margin='0,0,5,0'/><Button Content='🎨 Marcar Reforço' Tag='{Binding HoleId}' Background='#6B4FA0' Foreground='White' Padding='6,2' BorderThickness='0' Cursor='Hand' Visibility='{Binding RequiresReinforcement, Converter={StaticResource BoolToVis}}'/></StackPanel></Grid></Border></DataTemplate></ListBox.ItemTemplate></ListBox></Border></Grid></TabItem>
                                <TabItem Name='tabDetalhamento'>
                                    <Grid Margin='20,30,20,0'>
                                        <Grid.ColumnDefinitions><ColumnDefinition Width='240'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
                                        <StackPanel Grid.Column='0' Margin='0,0,15,0'>
                                            <TextBlock Text='1. Configurações:' FontWeight='SemiBold' Foreground='#1E3A6A' Margin='0,0,0,8'/>
                                            <CheckBox Name='chkCotar' Content='Inserir Cotas Automáticas' IsChecked='True' Margin='0,0,0,6' Foreground='#333' FontWeight='SemiBold'/>
                                            <CheckBox Name='chkTags' Content='Inserir Tags (Auto)' IsChecked='False' Margin='0,0,0,15' Foreground='#333' FontWeight='SemiBold'/>
                                            <TextBlock Text='Afastamento Escalonado (cm):' FontSize='11' Foreground='#666' Margin='0,0,0,4'/>
                                            <TextBox Name='txtOffsetCotas' Text='35' Height='25' Width='50' HorizontalAlignment='Left' Padding='2'/>
                                        </StackPanel>
                                        <StackPanel Grid.Column='1'>
                                            <TextBlock Text='2. Execução (Vista 2D Ativa):' FontWeight='SemiBold' Foreground='#1E3A6A' Margin='0,0,0,8'/>
                                            <TextBlock Text='Processa e cota furos visíveis na planta baixa atual.' FontSize='10' Foreground='#666' Margin='0,0,0,10'/>
                                            <Grid Margin='0,0,0,10'>
                                                <Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='10'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
                                                <Border Grid.Column='0' Background='#1E50A0' CornerRadius='6'><Button Name='btnDetalharVigas' Content='COTAR VIGAS' Height='40' Background='Transparent' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand'/></Border>
                                                <Border Grid.Column='2' Background='#1B6B3A' CornerRadius='6'><Button Name='btnDetalharLajes' Content='COTAR LAJES' Height='40' Background='Transparent' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand'/></Border>
                                            </Grid>
                                            <Border Background='#E67E22' CornerRadius='6'><Button Name='btnDetalharAmbos' Content='COTAR TUDO (Lajes e Vigas)' Height='45' Background='Transparent' Foreground='White' FontWeight='Bold' BorderThickness='0' Cursor='Hand'/></Border>
                                        </StackPanel>
                                    </Grid>
                                </TabItem>
                            </TabControl>
                            <Border Grid.Row='2' Background='#E8EAF0' BorderBrush='#C8D0E0' BorderThickness='0,1,0,0' CornerRadius='0,0,16,0'><TextBlock Text='Artemis' FontSize='10' Foreground='#9BA8C0' HorizontalAlignment='Center' VerticalAlignment='Center' FontStyle='Italic'/></Border>
                        </Grid>
                    </Grid>
                </Border>
            </Window>";

        /// <summary>
        /// The fields are set before Initialize runs, because Initialize at once queries _doc for
        /// levels and link instances and wires handlers that capture _handler and _exEvent.
        /// </summary>
        public FuracaoWindow(Document doc, UIDocument uidoc)
        {
            _doc = doc;
            _uidoc = uidoc;
            _handler = new ArtemisRequestHandler();
            _exEvent = ExternalEvent.Create(_handler);
            Initialize();
        }

        private void Initialize()
        {
            // The markup is parsed into a throwaway Window. Only its Content is moved across, so
            // its window-level settings (style, transparency, size, placement) are copied one by
            // one; without the copy this window would keep its defaults.
            var source = (Window)XamlReader.Load(XmlReader.Create(new StringReader(LayoutXaml)));
            this.WindowStyle = source.WindowStyle;
            this.AllowsTransparency = source.AllowsTransparency;
            this.Background = source.Background;
            this.ResizeMode = source.ResizeMode;
            this.Width = source.Width;
            this.Height = source.Height;
            this.WindowStartupLocation = source.WindowStartupLocation;
            this.Content = source.Content;

            // FindName is called on source, not on this window. The named elements stay registered
            // in the name scope of the parsed window even after its Content is moved here.
            _lstNiveis = (ListBox)source.FindName("lstNiveis");
            _cmbLinks = (ComboBox)source.FindName("cmbLinks");
            _rbRect = (RadioButton)source.FindName("rbRect");
            _rbCirc = (RadioButton)source.FindName("rbCirc");
            _cmbDisciplina = (ComboBox)source.FindName("cmbDisciplina");
            _pbProcesso = (ProgressBar)source.FindName("pbProcesso");
            _lblStatus = (TextBlock)source.FindName("lblStatus");
            _txtTolClash = (TextBox)source.FindName("txtTolClash");
            _lstClashVigas = (ListBox)source.FindName("lstClashVigas");
            _lstClashLajes = (ListBox)source.FindName("lstClashLajes");
            _tabClashResults = (TabControl)source.FindName("tabClashResults");
            _txtTolBaseViga = (TextBox)source.FindName("txtTolBaseViga");
            _lstAnaliseEstrutural = (ListBox)source.FindName("lstAnaliseEstrutural");

            var navFuracao = (Border)source.FindName("navFuracao");
            var navClash = (Border)source.FindName("navClash");
            var navAnalise = (Border)source.FindName("navAnalise");
            var navDetalhe = (Border)source.FindName("navDetalhe");
            var lblNavFuracao = (TextBlock)source.FindName("lblNavFuracao");
            var lblNavClash = (TextBlock)source.FindName("lblNavClash");
            var lblNavAnalise = (TextBlock)source.FindName("lblNavAnalise");
            var lblNavDetalhe = (TextBlock)source.FindName("lblNavDetalhe");
            _mainTabControl = (TabControl)source.FindName("mainTabControl");
            var lblTitulo = (TextBlock)source.FindName("lblTituloHeader");
            var iconFuracao = source.FindName("iconFuracao") as Grid;

            // navActive and navIconCyan are the same cyan as the XAML highlight, and navLblOff
            // matches the inactive label colour. switchTab can therefore restore exactly the look
            // the XAML starts with.
            var navActive = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 217, 255));
            var navLblOff = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 186, 220));
            var navIconCyan = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 217, 255));
            navFuracao.Background = navActive;

            // Recolours only the Ellipse children of the drill icon grid. A null grid, which
            // occurs when the named element is not a Grid, is ignored.
            Action<Grid, Brush> setIconStroke = (grid, brush) =>
            {
                if (grid != null)
                {
                    foreach (var child in grid.Children)
                    {
                        if (child is System.Windows.Shapes.Ellipse ellipse) ellipse.Stroke = brush;
                    }
                }
            };

            // Resets all four sidebar entries to the inactive look before highlighting nav, so
            // exactly one entry stays highlighted. The drill icon is drawn with ellipses rather
            // than text, so it needs its own stroke swap: white while its page is shown, cyan
            // otherwise.
            Action<Border, TextBlock, int, string> switchTab = (nav, lbl, idx, title) =>
            {
                _mainTabControl.SelectedIndex = idx;
                navFuracao.Background = Brushes.Transparent;
                lblNavFuracao.Foreground = navLblOff;
                setIconStroke(iconFuracao, navIconCyan);
                navClash.Background = Brushes.Transparent;
                lblNavClash.Foreground = navLblOff;
                navAnalise.Background = Brushes.Transparent;
                lblNavAnalise.Foreground = navLblOff;
                navDetalhe.Background = Brushes.Transparent;
                lblNavDetalhe.Foreground = navLblOff;
                nav.Background = navActive;
                lbl.Foreground = Brushes.White;
                if (nav == navFuracao) setIconStroke(iconFuracao, Brushes.White);
                lblTitulo.Text = title;
            };

            // The index passed here must match the TabItem order in the XAML: 0 drilling, 1
            // conflicts, 2 audit, 3 detailing.
            navFuracao.MouseLeftButtonDown += (s, e) => switchTab(navFuracao, lblNavFuracao, 0, "Lancamento Automatico de Furacoes");
            navClash.MouseLeftButtonDown += (s, e) => switchTab(navClash, lblNavClash, 1, "Compatibilizacao Interna (Conflitos)");
            navAnalise.MouseLeftButtonDown += (s, e) => switchTab(navAnalise, lblNavAnalise, 2, "Auditoria Estrutural Avancada (NBR)");
            navDetalhe.MouseLeftButtonDown += (s, e) => switchTab(navDetalhe, lblNavDetalhe, 3, "Detalhamento e Documentacao 2D");

            var chkCotar = (CheckBox)source.FindName("chkCotar");
            var chkTags = (CheckBox)source.FindName("chkTags");
            var txtOffsetCotas = (TextBox)source.FindName("txtOffsetCotas");

            // Reads the target link when the queued action runs, not when the button is clicked.
            // It goes through Dispatcher.Invoke so the combo box is read on its own thread, and
            // yields InvalidElementId when the local model is chosen or no tagged item is
            // selected.
            Func<ElementId> obterLinkAlvo = () =>
            {
                ElementId linkAlvo = ElementId.InvalidElementId;
                this.Dispatcher.Invoke(() =>
                {
                    if (_cmbLinks.SelectedItem is ComboBoxItem item && item.Tag is ElementId tagId)
                        linkAlvo = tagId;
                });
                return linkAlvo;
            };

            ((Button)source.FindName("btnDetalharVigas")).Click += (s, e) =>
            {
                // The offset box is parsed with the current culture, unlike the tolerance boxes
                // further down. When parsing fails, nothing is queued and no message appears.
                if (double.TryParse(txtOffsetCotas.Text, out double off))
                {
                    // The three detailing buttons differ only in the first two flags: this one
                    // passes true,false, the slab button false,true and the combined button
                    // true,true. The active view and both checkbox states are read when the action
                    // runs, not at the click.
                    _handler.ActionToExecute = app => new MotorDetalhamento(_doc, _uidoc.ActiveView, off, obterLinkAlvo()).Processar(true, false, chkCotar.IsChecked == true, chkTags.IsChecked == true);
                    _exEvent.Raise();
                }
            };
            ((Button)source.FindName("btnDetalharLajes")).Click += (s, e) =>
            {
                if (double.TryParse(txtOffsetCotas.Text, out double off))
                {
                    _handler.ActionToExecute = app => new MotorDetalhamento(_doc, _uidoc.ActiveView, off, obterLinkAlvo()).Processar(false, true, chkCotar.IsChecked == true, chkTags.IsChecked == true);
                    _exEvent.Raise();
                }
            };
            ((Button)source.FindName("btnDetalharAmbos")).Click += (s, e) =>
            {
                if (double.TryParse(txtOffsetCotas.Text, out double off))
                {
                    _handler.ActionToExecute = app => new MotorDetalhamento(_doc, _uidoc.ActiveView, off, obterLinkAlvo()).Processar(true, true, chkCotar.IsChecked == true, chkTags.IsChecked == true);
                    _exEvent.Raise();
                }
            };

            ((Button)source.FindName("btnFechar")).Click += (s, e) => this.Close();
            ((Button)source.FindName("btnMinimizar")).Click += (s, e) => this.WindowState = WindowState.Minimized;
            // DragMove throws when the left button is no longer pressed by the time it runs. The
            // empty catch keeps a quick click on the window body from raising an error.
            this.MouseLeftButtonDown += (s, e) =>
            {
                try { this.DragMove(); } catch { }
            };

            var glowImg = source.FindName("sidebarLogoGlow") as System.Windows.Controls.Image;
            var logoGrid = source.FindName("sidebarLogoGrid") as Grid;
            // The animations start on Loaded, once the named logo elements are in the live visual
            // tree. Each animation is skipped when its element was not found.
            this.Loaded += (s, e) =>
            {
                if (glowImg?.Effect is DropShadowEffect glow)
                {
                    // Pulses the glow blur between 15 and 30 over 3 seconds each way, forever. The
                    // start value of 15 equals the BlurRadius in the XAML, so there is no jump at
                    // the start.
                    var glowAnim = new DoubleAnimation(15, 30, TimeSpan.FromSeconds(3))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase()
                    };
                    glow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, glowAnim);
                }

                if (logoGrid != null)
                {
                    // Scale and rotation both pivot on (25,25), the centre of the 50 by 50 logo
                    // images, so the logo moves in place instead of drifting off its corner.
                    var transforms = new TransformGroup();
                    transforms.Children.Add(new ScaleTransform(1, 1, 25, 25));
                    transforms.Children.Add(new RotateTransform(0, 25, 25));
                    logoGrid.RenderTransform = transforms;

                    // X and Y scale use different periods (3.5 s and 2.5 s) and different lower
                    // limits (0.88 and 0.92). The two axes therefore shrink out of step rather
                    // than as one uniform pulse.
                    var scaleXAnim = new DoubleAnimation(1, 0.88, TimeSpan.FromSeconds(3.5))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase()
                    };
                    var scaleYAnim = new DoubleAnimation(1, 0.92, TimeSpan.FromSeconds(2.5))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase()
                    };
                    ((ScaleTransform)transforms.Children[0]).BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
                    ((ScaleTransform)transforms.Children[0]).BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnim);

                    // Rocks the logo between -1.5 and +1.5 degrees on a 5.5 second half-cycle,
                    // which is also out of step with both scale animations.
                    var rotateAnim = new DoubleAnimation(-1.5, 1.5, TimeSpan.FromSeconds(5.5))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new SineEase()
                    };
                    ((RotateTransform)transforms.Children[1]).BeginAnimation(RotateTransform.AngleProperty, rotateAnim);
                }
            };

            // Lists every level in the host document, highest elevation first, all checked by
            // default. RunAutomaticExtraction later reads only the checked rows.
            foreach (var level in new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderByDescending(lv => lv.Elevation).ToList())
            {
                // The Tag carries a NivelNode copy of name, elevation and id. The automatic sweep
                // takes the elevation from this node, not from the Level element.
                _lstNiveis.Items.Add(new CheckBox
                {
                    Content = level.Name,
                    Tag = new NivelNode { Name = level.Name, Elevation = level.Elevation, Id = level.Id },
                    IsChecked = true,
                    Margin = new Thickness(0, 2, 0, 2),
                    Foreground = Brushes.DarkSlateGray
                });
            }

            ((Button)source.FindName("btnMarcarTodos")).Click += (s, e) =>
            {
                // Only CheckBox items are changed; the level list holds nothing else.
                foreach (var item in _lstNiveis.Items)
                    if (item is CheckBox cb) cb.IsChecked = true;
            };
            ((Button)source.FindName("btnDesmarcarTodos")).Click += (s, e) =>
            {
                foreach (var item in _lstNiveis.Items)
                    if (item is CheckBox cb) cb.IsChecked = false;
            };
            ((Button)source.FindName("btnConfig")).Click += (s, e) =>
            {
                // Modal and owned by this window. It is handed the Config instance itself, so
                // whatever it changes on that object is what the next extraction and audit read.
                new ConfigFurosWindow(Config) { Owner = this }.ShowDialog();
            };
            ((Button)source.FindName("btnVigas")).Click += (s, e) =>
            {
                // The window is hidden before the event is raised so the user can drag the
                // selection box in the Revit view. RunManualExtraction shows it again on cancel,
                // on an empty result, on failure and when processing completes.
                this.Dispatcher.Invoke(() => this.Hide());
                _handler.ActionToExecute = app => RunManualExtraction(TargetCategory.Vigas);
                _exEvent.Raise();
            };
            ((Button)source.FindName("btnLajes")).Click += (s, e) =>
            {
                this.Dispatcher.Invoke(() => this.Hide());
                _handler.ActionToExecute = app => RunManualExtraction(TargetCategory.Lajes);
                _exEvent.Raise();
            };
            ((Button)source.FindName("btnGerar3D")).Click += (s, e) =>
            {
                // The bar is shown on the click and hidden in the finally block of the queued
                // action, so it disappears even if isolation throws.
                _pbProcesso.Visibility = Visibility.Visible;
                _pbProcesso.IsIndeterminate = true;
                _lblStatus.Text = "Isolando Níveis...";
                _handler.ActionToExecute = app =>
                {
                    try
                    {
                        IsolarNiveisNo3D();
                    }
                    finally
                    {
                        this.Dispatcher.Invoke(() => _pbProcesso.Visibility = Visibility.Collapsed);
                    }
                };
                _exEvent.Raise();
            };
            ((Button)source.FindName("btnPavimento")).Click += (s, e) =>
            {
                // Modal category prompt. Its SelectedCategory is read inside the queued action
                // through the captured winSel, after the dialog has closed.
                var winSel = new CategorySelectionWindow { Owner = this };
                if (winSel.ShowDialog() == true)
                {
                    _pbProcesso.Visibility = Visibility.Visible;
                    _pbProcesso.IsIndeterminate = true;
                    _lblStatus.Text = "Processando Geometria...";
                    _handler.ActionToExecute = app =>
                    {
                        try
                        {
                            RunAutomaticExtraction(winSel.SelectedCategory);
                        }
                        finally
                        {
                            this.Dispatcher.Invoke(() => _pbProcesso.Visibility = Visibility.Collapsed);
                        }
                    };
                    _exEvent.Raise();
                }
            };
            ((Button)source.FindName("btnAnalisarClash")).Click += (s, e) =>
            {
                // Commas are replaced by dots and the text is parsed with the invariant culture,
                // so "10,5" and "10.5" both give 10.5 mm. Text that still fails to parse queues
                // nothing.
                if (double.TryParse(_txtTolClash.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double tol))
                {
                    _handler.ActionToExecute = app => ExecutarAnaliseConflitos(tol);
                    _exEvent.Raise();
                }
            };
            ((Button)source.FindName("btnVer3D")).Click += (s, e) =>
            {
                // The group comes from the list on the visible tab (index 1 is the slab tab).
                var selectedGroup = (_tabClashResults?.SelectedIndex == 1 ? _lstClashLajes.SelectedItem : _lstClashVigas.SelectedItem) as HoleClashGroup;
                // Only a HoleClashGroup selection goes on. The captured group keeps the bounding
                // boxes stored at analysis time, and the isolation uses those boxes rather than
                // current ones.
                if (selectedGroup != null)
                {
                    _handler.ActionToExecute = app => IsolarGrupoNo3D(selectedGroup);
                    _exEvent.Raise();
                }
            };
            ((Button)source.FindName("btnApagarFuros")).Click += (s, e) =>
            {
                var selectedGroup = (_tabClashResults?.SelectedIndex == 1 ? _lstClashLajes.SelectedItem : _lstClashVigas.SelectedItem) as HoleClashGroup;
                if (selectedGroup != null)
                {
                    // The ids come from the checked boxes inside the group's row, so a hole
                    // unticked in the list is kept out of the deletion.
                    var ids = GetIdsFromCheckboxes(selectedGroup);
                    if (ids.Count > 0)
                    {
                        _handler.ActionToExecute = app =>
                        {
                            // After deletion the analysis reruns with zero tolerance, not the
                            // value in txtTolClash. The refreshed lists can therefore differ from
                            // a run at the typed tolerance.
                            ApagarFuros(ids);
                            ExecutarAnaliseConflitos(0);
                        };
                        _exEvent.Raise();
                    }
                }
            };
            ((Button)source.FindName("btnUnirShaft")).Click += (s, e) =>
            {
                var selectedGroup = (_tabClashResults?.SelectedIndex == 1 ? _lstClashLajes.SelectedItem : _lstClashVigas.SelectedItem) as HoleClashGroup;
                if (selectedGroup != null)
                {
                    var ids = GetIdsFromCheckboxes(selectedGroup);
                    // A shaft needs at least two checked holes; with fewer, nothing is queued.
                    if (ids.Count > 1)
                    {
                        _handler.ActionToExecute = app =>
                        {
                            // CriarShaft deletes the checked holes once the shaft duct exists. The
                            // analysis then reruns at zero tolerance to rebuild both lists.
                            CriarShaft(selectedGroup, ids);
                            ExecutarAnaliseConflitos(0);
                        };
                        _exEvent.Raise();
                    }
                }
            };
            ((Button)source.FindName("btnAnalisarNBR")).Click += (s, e) =>
            {
                // Parsed the same comma-tolerant way as the clash tolerance. The value is in
                // centimetres, and ExecutarAnaliseEstrutural converts it to feet.
                if (double.TryParse(_txtTolBaseViga.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double tolB))
                {
                    _pbProcesso.Visibility = Visibility.Visible;
                    _pbProcesso.IsIndeterminate = true;
                    _lblStatus.Text = "Varrendo Vínculo...";
                    _handler.ActionToExecute = app =>
                    {
                        try
                        {
                            ExecutarAnaliseEstrutural(tolB);
                        }
                        finally
                        {
                            this.Dispatcher.Invoke(() => _pbProcesso.Visibility = Visibility.Collapsed);
                        }
                    };
                    _exEvent.Raise();
                }
            };

            // Fills the link combo box after all handlers are wired, and also sets its initial
            // selection.
            CarregarLinksUI();

            // One routed handler on the list catches clicks from the per-row buttons built by the
            // DataTemplate, which have no names to hook one by one. The row's HoleId arrives
            // through the button Tag.
            _lstAnaliseEstrutural.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler((s, e) =>
            {
                if (e.OriginalSource is Button btn && btn.Tag is ElementId holeId)
                {
                    // The two template buttons are told apart only by their Content text. Editing
                    // either label in the XAML would leave its click doing nothing.
                    if (btn.Content.ToString().Contains("3D"))
                    {
                        _handler.ActionToExecute = app => IsolarElemento3DAuditoria(holeId);
                        _exEvent.Raise();
                        return;
                    }
                    if (btn.Content.ToString().Contains("Refor"))
                    {
                        _handler.ActionToExecute = app => MarcarFuroReforco(holeId);
                        _exEvent.Raise();
                    }
                }
            }));

            _lstClashVigas.MouseDoubleClick += (s, e) =>
            {
                // A double-click zooms to the first hole of the selected group; a group with no
                // holes does nothing.
                if (_lstClashVigas.SelectedItem is HoleClashGroup grp && grp.Holes.Count > 0)
                {
                    var idDoFuro = grp.Holes.First().Id;
                    _handler.ActionToExecute = app => ZoomCameraRevit(idDoFuro);
                    _exEvent.Raise();
                }
            };
            _lstClashLajes.MouseDoubleClick += (s, e) =>
            {
                if (_lstClashLajes.SelectedItem is HoleClashGroup grp && grp.Holes.Count > 0)
                {
                    var idDoFuro = grp.Holes.First().Id;
                    _handler.ActionToExecute = app => ZoomCameraRevit(idDoFuro);
                    _exEvent.Raise();
                }
            };
            _lstAnaliseEstrutural.MouseDoubleClick += (s, e) =>
            {
                // A double-click on an audit row zooms to the hole that the warning refers to.
                if (_lstAnaliseEstrutural.SelectedItem is StructuralWarning warning)
                {
                    var idDoFuro = warning.HoleId;
                    _handler.ActionToExecute = app => ZoomCameraRevit(idDoFuro);
                    _exEvent.Raise();
                }
            };
        }

        /// <summary>
        /// Rebuilds the list from scratch, with the local model first. The local item is selected
        /// unless some link name contains "EST" in upper case; when several do, the last one found
        /// wins, because the loop keeps overwriting selected.
        /// </summary>
        private void CarregarLinksUI()
        {
            _cmbLinks.Items.Clear();
            var localItem = new ComboBoxItem { Content = "Modelo Local", Tag = ElementId.InvalidElementId };
            _cmbLinks.Items.Add(localItem);

            var links = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            var selected = localItem;
            foreach (var link in links)
            {
                var item = new ComboBoxItem { Content = link.Name, Tag = link.Id };
                _cmbLinks.Items.Add(item);
                if (link.Name.ToUpper().Contains("EST")) selected = item;
            }
            _cmbLinks.SelectedItem = selected;
        }

        /// <summary>
        /// Selects the element and asks Revit to show it. When the active view is open as a UIView,
        /// it then fits the zoom to the element's box. Invalid ids return at once, and any API
        /// failure is swallowed so a double-click never raises.
        /// </summary>
        public void ZoomCameraRevit(ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId) return;
            try
            {
                _uidoc.Selection.SetElementIds(new List<ElementId> { id });
                _uidoc.ShowElements(id);

                // ZoomAndCenterRectangle exists only on UIView, so the open UIView whose ViewId
                // matches the active view must be found first.
                var view = _uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == _uidoc.ActiveView.Id);
                if (view != null)
                {
                    var elem = _doc.GetElement(id);
                    if (elem != null)
                    {
                        // The box for this view is preferred; the model box is the fallback when
                        // the element gives none in this view.
                        var bb = elem.get_BoundingBox(_uidoc.ActiveView) ?? elem.get_BoundingBox(null);
                        if (bb != null)
                        {
                            // Pads the box by 2 internal units (feet) on every axis so the element
                            // does not sit flush with the window edges. For a 1 ft cube at the
                            // origin, the zoom rectangle runs from (-2,-2,-2) to (3,3,3).
                            var min = bb.Min - new XYZ(2.0, 2.0, 2.0);
                            var max = bb.Max + new XYZ(2.0, 2.0, 2.0);
                            view.ZoomAndCenterRectangle(min, max);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Manual path. The user drags a crossing box in the active view, and elements inside it,
        /// within the view's Z band, are sorted into Config and handed to HoleProcessor. The window
        /// is expected to be hidden on entry.
        /// </summary>
        private void RunManualExtraction(TargetCategory mode)
        {
            try
            {
                ElementId selectedLinkId = ElementId.InvalidElementId;
                // All UI reads happen in one Dispatcher.Invoke: shape, discipline ("HID" when
                // nothing tagged is selected) and the target link id. The three element lists are
                // replaced with empty ones so nothing from an earlier run survives.
                this.Dispatcher.Invoke(() =>
                {
                    Config.CategoryMode = mode;
                    Config.Shape = _rbRect?.IsChecked == true ? HoleShape.Rectangular : HoleShape.Circular;
                    var selectedCb = _cmbDisciplina?.SelectedItem as ComboBoxItem;
                    if (selectedCb != null && selectedCb.Tag != null) Config.Discipline = selectedCb.Tag.ToString();
                    else Config.Discipline = "HID";

                    Config.Pipes = new List<LinkedElementData>();
                    Config.Structures = new List<LinkedElementData>();
                    Config.Fittings = new List<LinkedElementData>();

                    if (_cmbLinks?.SelectedItem is ComboBoxItem cb && cb.Tag is ElementId id)
                        selectedLinkId = id;
                });

                // isModelo is true when the target is the local model. Local structures then
                // count, and every link is treated as a source of MEP only.
                bool isModelo = (selectedLinkId == ElementId.InvalidElementId);
                ElementId linkId = selectedLinkId;

                Autodesk.Revit.UI.Selection.PickedBox box2D;
                try
                {
                    // PickBox returns only the corners of a rectangle; the Z range comes
                    // separately from the view. Pressing Escape throws OperationCanceledException,
                    // which here just brings the window back.
                    box2D = _uidoc.Selection.PickBox(PickBoxStyle.Crossing, "RaltaTix: Desenhe uma CAIXA para selecionar Tubos e Estruturas.");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    this.Dispatcher.Invoke(() => this.Show());
                    return;
                }

                if (box2D == null) return;

                // Ids of all host elements visible in the active view, link instances included.
                // The set is the visibility test for local elements and decides whether a link is
                // searched at all. If the collector fails, the set stays empty and every candidate
                // is skipped.
                var activeViewIds = new HashSet<ElementId>();
                try { activeViewIds.UnionWith(new FilteredElementCollector(_doc, _uidoc.ActiveView.Id).WhereElementIsNotElementType().ToElementIds()); } catch { }

                double activeLevel = 0;
                // The elevation of the view's associated level is the base for the Z band. Views
                // without one, such as 3D views, and any failure use the picked box's minimum Z
                // instead.
                try { activeLevel = _uidoc.ActiveView?.GenLevel != null ? _uidoc.ActiveView.GenLevel.Elevation : box2D.Min.Z; } catch { activeLevel = box2D.Min.Z; }

                double minZ, maxZ;
                // Without a plan view range the band is fallbackZ - 3.28 to fallbackZ + 8.2; see
                // ObterLimitesDaFaixaDeVista.
                ObterLimitesDaFaixaDeVista(_uidoc.ActiveView, out minZ, out maxZ, activeLevel);

                // z1 to z4 hold X and Y bounds, not elevations. They are the picked rectangle,
                // sorted so min is below max whichever way it was dragged, and grown by 0.5 on
                // each side. A drag from (10,8) to (4,2) gives X 3.5 to 10.5 and Y 1.5 to 8.5.
                double z1 = System.Math.Min(box2D.Min.X, box2D.Max.X) - 0.5;
                double z2 = System.Math.Max(box2D.Min.X, box2D.Max.X) + 0.5;
                double z3 = System.Math.Min(box2D.Min.Y, box2D.Max.Y) - 0.5;
                double z4 = System.Math.Max(box2D.Min.Y, box2D.Max.Y) + 0.5;

                // The search box combines the padded plan rectangle with the view's Z band.
                var linkFilterOutline = new Outline(new XYZ(z1, z3, minZ), new XYZ(z2, z4, maxZ));

                // Columns are always targets. Framing is added for beam or combined mode, and
                // floors for slab or combined mode.
                var targetCats = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_StructuralColumns
                };
                if (this.Config.CategoryMode == TargetCategory.Vigas || this.Config.CategoryMode == TargetCategory.Ambos)
                    targetCats.Add(BuiltInCategory.OST_StructuralFraming);
                if (this.Config.CategoryMode == TargetCategory.Lajes || this.Config.CategoryMode == TargetCategory.Ambos)
                    targetCats.Add(BuiltInCategory.OST_Floors);

                var allPipeCats = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_PipeCurves,
                    BuiltInCategory.OST_DuctCurves
                };

                var allFittingCats = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_PipeFitting,
                    BuiltInCategory.OST_DuctFitting,
                    BuiltInCategory.OST_PlumbingFixtures,
                    BuiltInCategory.OST_PipeAccessory
                };

                // One category filter covers MEP curves, fittings and structure, so each document
                // is scanned only once.
                var allStructCats = new List<BuiltInCategory>();
                allStructCats.AddRange(allPipeCats);
                allStructCats.AddRange(allFittingCats);
                allStructCats.AddRange(targetCats.Where(c => c != BuiltInCategory.OST_GenericModel));

                var allTargetCatsFilter = new ElementMulticategoryFilter(allStructCats);
                var boxFilter2 = new BoundingBoxIntersectsFilter(linkFilterOutline);

                // Host scan. A candidate must pass the category and box filters. It is then
                // dropped if its name marks it as a hole already placed by the plugin, or if it is
                // not visible in the active view.
                foreach (var e in new FilteredElementCollector(_doc).WherePasses(allTargetCatsFilter).WherePasses(boxFilter2).WhereElementIsNotElementType())
                {
                    try
                    {
                        if (e == null || e.Category == null) continue;
                        if ((e.Name ?? "").Contains("Artemis_Furo")) continue;
                        if (!activeViewIds.Contains(e.Id)) continue;

                        // The category id is turned into a BuiltInCategory through
                        // ElementIdCompat.ValorId, and that value picks the list below.
                        var currentCat = (BuiltInCategory)(long)(int)ElementIdCompat.ValorId(e.Category.Id);
                        var ld = new LinkedElementData { Element = e, Transform = Transform.Identity, Category = currentCat };

                        // MEP curves and fittings from the host are always taken; host structures
                        // are taken only when the host itself is the target. Local elements keep
                        // the identity transform.
                        if (allPipeCats.Contains(currentCat)) Config.Pipes.Add(ld);
                        else if (allFittingCats.Contains(currentCat)) Config.Fittings.Add(ld);
                        else if (targetCats.Contains(currentCat))
                        {
                            if (isModelo)
                            {
                                Config.Structures.Add(ld);
                            }
                        }
                    }
                    catch { }
                }

                // Link scan. Each link instance visible in the active view is searched in its own
                // coordinates. Each element found carries the link's total transform, so later
                // geometry can be brought into host coordinates.
                var links = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
                foreach (var l in links)
                {
                    try
                    {
                        // A link that is not loaded returns a null document and is skipped.
                        if (l == null || !activeViewIds.Contains(l.Id)) continue;
                        var linkDoc = l.GetLinkDocument();
                        if (linkDoc == null) continue;

                        Transform t = l.GetTotalTransform();
                        Transform tInv = t.Inverse;

                        // Only the link chosen in the combo box supplies structure, and every
                        // other link supplies only pipes, ducts and fittings. When the local model
                        // is the target no link id matches, so no linked structure is taken.
                        bool isStructureLink = (l.Id == linkId);
                        bool isInstanceCoordinationLink = (!isStructureLink);
                        // The eight corners of the host search box are mapped into link
                        // coordinates. For a link rotated about Z, the mapped min and max corners
                        // alone would not bound the box, so the outline below takes min and max
                        // over all eight.
                        XYZ p1 = tInv.OfPoint(new XYZ(z1, z3, minZ));
                        XYZ p2 = tInv.OfPoint(new XYZ(z2, z3, minZ));
                        XYZ p3 = tInv.OfPoint(new XYZ(z1, z4, minZ));
                        XYZ p4 = tInv.OfPoint(new XYZ(z2, z4, minZ));
                        XYZ p5 = tInv.OfPoint(new XYZ(z1, z3, maxZ));
                        XYZ p6 = tInv.OfPoint(new XYZ(z2, z3, maxZ));
                        XYZ p7 = tInv.OfPoint(new XYZ(z1, z4, maxZ));
                        XYZ p8 = tInv.OfPoint(new XYZ(z2, z4, maxZ));

                        var linkOutline = new Outline(
                            new XYZ(new[] { p1.X, p2.X, p3.X, p4.X, p5.X, p6.X, p7.X, p8.X }.Min(),
                                    new[] { p1.Y, p2.Y, p3.Y, p4.Y, p5.Y, p6.Y, p7.Y, p8.Y }.Min(),
                                    new[] { p1.Z, p2.Z, p3.Z, p4.Z, p5.Z, p6.Z, p7.Z, p8.Z }.Min()),
                            new XYZ(new[] { p1.X, p2.X, p3.X, p4.X, p5.X, p6.X, p7.X, p8.X }.Max(),
                                    new[] { p1.Y, p2.Y, p3.Y, p4.Y, p5.Y, p6.Y, p7.Y, p8.Y }.Max(),
                                    new[] { p1.Z, p2.Z, p3.Z, p4.Z, p5.Z, p6.Z, p7.Z, p8.Z }.Max())
                        );

                        var boxFilterLink = new BoundingBoxIntersectsFilter(linkOutline);
                        var linkTargets = new FilteredElementCollector(linkDoc).WherePasses(allTargetCatsFilter).WherePasses(boxFilterLink).WhereElementIsNotElementType();

                        foreach (var e in linkTargets)
                        {
                            try
                            {
                                if (e == null || e.Category == null) continue;
                                if ((e.Name ?? "").Contains("Artemis_Furo")) continue;
                                // activeViewIds holds only host ids, so it cannot test linked
                                // elements. Their visibility is judged by
                                // IsLinkedElementHiddenInActiveView instead.
                                if (IsLinkedElementHiddenInActiveView(e, l)) continue;

                                var currentCat = (BuiltInCategory)(long)(int)ElementIdCompat.ValorId(e.Category.Id);
                                var ld = new LinkedElementData { Element = e, Transform = t, Category = currentCat };

                                if (allPipeCats.Contains(currentCat) && isInstanceCoordinationLink) Config.Pipes.Add(ld);
                                else if (allFittingCats.Contains(currentCat) && isInstanceCoordinationLink) Config.Fittings.Add(ld);
                                else if (targetCats.Contains(currentCat) && isStructureLink) Config.Structures.Add(ld);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // With no pipe or duct, or no structure, there is nothing to cross. The user is
                // told and the window comes back without processing; fittings alone do not count.
                if (Config.Pipes.Count == 0 || Config.Structures.Count == 0)
                {
                    TaskDialog.Show("RaltaTix", "Seleção vazia. A caixa não conteve tubos e estruturas cruzando na área do vínculo selecionado.");
                    this.Dispatcher.Invoke(() => this.Show());
                    return;
                }

                // The window is shown with an indeterminate bar before processing, and onComplete
                // resets the same controls.
                this.Dispatcher.Invoke(() =>
                {
                    this.Show();
                    _pbProcesso.Visibility = Visibility.Visible;
                    _pbProcesso.IsIndeterminate = true;
                    _lblStatus.Text = "Processando colisões...";
                });

                // Passed to HoleProcessor along with the same _handler and _exEvent. The bar and
                // status text are cleared when this callback runs.
                Action onComplete = () =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        _pbProcesso.Visibility = Visibility.Hidden;
                        _lblStatus.Text = "";
                        this.Show();
                    });
                };

                // UpdateProgress is passed as the progress callback, which gives HoleProcessor a
                // way to post status text through the dispatcher.
                var proc = new HoleProcessor(_doc, this.Config, UpdateProgress, _handler, _exEvent, onComplete);
                proc.Process();
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends here. The message includes the stack
                // trace, and the window is shown again.
                TaskDialog.Show("Erro RaltaTix", "Falha na Extração Manual!\n\nLinha: " + ex.StackTrace + "\n\nDetalhe: " + ex.Message);
                this.Dispatcher.Invoke(() => this.Show());
            }
        }

        /// <summary>
        /// Automatic path. Instead of a picked box, it sweeps whole documents and keeps elements
        /// whose vertical extent touches a band around any checked level. Category mode,
        /// discipline, shape and target link are read the same way as in the manual path.
        /// </summary>
        private void RunAutomaticExtraction(TargetCategory selectedCategory)
        {
            try
            {
                ElementId selectedLinkId = ElementId.InvalidElementId;
                this.Dispatcher.Invoke(() =>
                {
                    Config.CategoryMode = selectedCategory;
                    Config.Shape = _rbRect?.IsChecked == true ? HoleShape.Rectangular : HoleShape.Circular;
                    var selectedCb = _cmbDisciplina?.SelectedItem as ComboBoxItem;
                    if (selectedCb != null && selectedCb.Tag != null) Config.Discipline = selectedCb.Tag.ToString();
                    else Config.Discipline = "HID";

                    Config.Pipes = new List<LinkedElementData>();
                    Config.Structures = new List<LinkedElementData>();
                    Config.Fittings = new List<LinkedElementData>();

                    if (_cmbLinks?.SelectedItem is ComboBoxItem cb && cb.Tag is ElementId id)
                        selectedLinkId = id;
                });

                bool isModelo = (selectedLinkId == ElementId.InvalidElementId);
                ElementId linkId = selectedLinkId;

                // Collects the NivelNode tags of checked rows only; unchecked levels play no part
                // in the Z test.
                var activeNodes = new List<NivelNode>();
                this.Dispatcher.Invoke(() =>
                {
                    if (_lstNiveis != null)
                    {
                        foreach (var item in _lstNiveis.Items)
                        {
                            if (item is CheckBox cb && cb.IsChecked == true)
                            {
                                if (cb.Tag is NivelNode n)
                                    activeNodes.Add(n);
                            }
                        }
                    }
                });

                // With no level checked, the run stops with a message and the window is shown
                // again.
                if (activeNodes.Count == 0)
                {
                    this.Dispatcher.Invoke(() => 
                    {
                        TaskDialog.Show("RaltaTix", "Selecione ao menos um pavimento.");
                        this.Show();
                    });
                    return;
                }

                // Switches the status line before the host scan.
                UpdateProgress("Escaneando Pavimentos...", true);

                // Host visibility set, built as in the manual path. An empty set means no host
                // element passes.
                var activeViewIds = new HashSet<ElementId>();
                try { activeViewIds.UnionWith(new FilteredElementCollector(_doc, _uidoc.ActiveView.Id).WhereElementIsNotElementType().ToElementIds()); } catch { }

            var modelCats = new List<BuiltInCategory> { 
                BuiltInCategory.OST_PipeCurves, 
                BuiltInCategory.OST_DuctCurves 
            };
            var fittingCats = new List<BuiltInCategory> { 
                BuiltInCategory.OST_PipeFitting, 
                BuiltInCategory.OST_DuctFitting, 
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_PipeAccessory
            };
            // Same category rule as the manual path: columns always, framing and floors by mode.
            var structCats = new List<BuiltInCategory> { 
                BuiltInCategory.OST_StructuralColumns
            };
            
            if (selectedCategory == TargetCategory.Vigas || selectedCategory == TargetCategory.Ambos)
                structCats.Add(BuiltInCategory.OST_StructuralFraming);
            if (selectedCategory == TargetCategory.Lajes || selectedCategory == TargetCategory.Ambos)
                structCats.Add(BuiltInCategory.OST_Floors);

            var allTargetCats = new List<BuiltInCategory>();
            allTargetCats.AddRange(modelCats);
            allTargetCats.AddRange(fittingCats);
            allTargetCats.AddRange(structCats);
            
            var allTargetCatsFilter = new ElementMulticategoryFilter(allTargetCats);

            // LevelOffsetDown and LevelOffsetUp are divided by 0.3048, turning metres into Revit's
            // internal feet; an offset of 0.5 becomes 1.64 ft.
            double minZoneOffD = Config.LevelOffsetDown / 0.3048;
            double minZoneOffU = Config.LevelOffsetUp / 0.3048;

            // There is no box filter here. Every host element of the chosen categories is tested
            // against the level bands, so the scan grows with the model, not with a selection.
            foreach (var m in new FilteredElementCollector(_doc).WherePasses(allTargetCatsFilter).WhereElementIsNotElementType())
            {
                try
                {
                    if (m == null || m.Category == null) continue;
                    if ((m.Name ?? "").Contains("Artemis_Furo")) continue;
                    if (!activeViewIds.Contains(m.Id)) continue;

                    var bb = m.get_BoundingBox(null);
                    if (bb == null) continue;

                    // An element is in range when its box overlaps any band from elevation minus
                    // the down offset to elevation plus the up offset. With a level at 10 ft, down
                    // 1.64 and up 9.84, the band is 8.36 to 19.84. A beam spanning 18 to 20
                    // passes; one spanning 20 to 21 does not.
                    bool inRange = false;
                    foreach (var n in activeNodes)
                    {
                        double minZ = n.Elevation - minZoneOffD;
                        double maxZ = n.Elevation + minZoneOffU;
                        if (bb.Max.Z >= minZ && bb.Min.Z <= maxZ)
                        {
                            inRange = true;
                            break;
                        }
                    }

                    if (!inRange) continue;

                    var catId = (BuiltInCategory)(long)(int)ElementIdCompat.ValorId(m.Category.Id);
                    var ld = new LinkedElementData { Element = m, Transform = Transform.Identity, Category = catId };

                    // MEP elements from the host are always kept; the next branch adds host
                    // structure only when the host is the target.
                    if (modelCats.Contains(catId)) Config.Pipes.Add(ld);
                    else if (fittingCats.Contains(catId)) Config.Fittings.Add(ld);
                    else if (structCats.Contains(catId))
                    {
                        // Local structures count only when the local model is the selected structural target.
                        if (isModelo)
                        {
                            Config.Structures.Add(ld);
                        }
                    }
                }
                catch { }
            }

            // Link pass of the sweep. As in the manual path, only the target link supplies
            // structure and all other links supply MEP.
            var links = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            foreach (var l in links)
            {
                try
                {
                    if (l == null || !activeViewIds.Contains(l.Id)) continue;
                    var linkDoc = l.GetLinkDocument();
                    if (linkDoc == null) continue;
                    
                    Transform linkTransform = l.GetTotalTransform();
                    
                    var collector = new FilteredElementCollector(linkDoc)
                        .WherePasses(allTargetCatsFilter)
                        .WhereElementIsNotElementType();

                    // No link id matches InvalidElementId, so with the local model as target every
                    // link counts as a coordination link.
                    bool isStructureLink = (l.Id == linkId);
                    bool isInstanceCoordinationLink = (!isStructureLink);

                    foreach (var m in collector)
                    {
                        try
                        {
                            if (m == null || m.Category == null) continue;
                            if ((m.Name ?? "").Contains("Artemis_Furo")) continue;

                            // Ignore elements hidden in the active view.
                            if (IsLinkedElementHiddenInActiveView(m, l)) continue;
                            
                            // This box is in link coordinates and is not cut by any search box;
                            // the level bands alone decide.
                            var bb = m.get_BoundingBox(null);
                            if (bb == null) continue;
                            
                            // Only the two box corners are mapped, and only their Z is compared.
                            // The Z values are re-sorted because a transform can swap which corner
                            // is lower.
                            XYZ p1 = linkTransform.OfPoint(bb.Min);
                            XYZ p2 = linkTransform.OfPoint(bb.Max);
                            double mnZ = Math.Min(p1.Z, p2.Z);
                            double mxZ = Math.Max(p1.Z, p2.Z);

                            bool inRange = false;
                            foreach (var n in activeNodes)
                            {
                                double minZ = n.Elevation - minZoneOffD;
                                double maxZ = n.Elevation + minZoneOffU;
                                if (mxZ >= minZ && mnZ <= maxZ)
                                {
                                    inRange = true;
                                    break;
                                }
                            }

                            if (!inRange) continue;

                            var catId = (BuiltInCategory)(long)(int)ElementIdCompat.ValorId(m.Category.Id);
                            var ld = new LinkedElementData { Element = m, Transform = linkTransform, Category = catId };

                            // MEP elements come from the other links; structures only from the selected structural link.
                            if (modelCats.Contains(catId) && isInstanceCoordinationLink) Config.Pipes.Add(ld);
                            else if (fittingCats.Contains(catId) && isInstanceCoordinationLink) Config.Fittings.Add(ld);
                            else if (structCats.Contains(catId) && isStructureLink) Config.Structures.Add(ld);
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // The empty-result message and the UI reset run in one Dispatcher.Invoke.
            if (Config.Pipes.Count == 0 || Config.Structures.Count == 0)
            {
                this.Dispatcher.Invoke(() => 
                {
                    TaskDialog.Show("RaltaTix", "Nenhum cruzamento encontrado. Verifique a seleção.");
                    UpdateProgress("", false);
                    _pbProcesso.Visibility = Visibility.Hidden;
                    this.Show();
                });
                return;
            }

            UpdateProgress("Processando colisões globais...", true);

            // Completion callback handed to HoleProcessor: clears the status, hides the bar and
            // shows the window.
            Action onComplete = () => this.Dispatcher.Invoke(() =>
            {
                UpdateProgress("", false);
                _pbProcesso.Visibility = Visibility.Hidden;
                this.Show();
            });

            // Same hand-off as the manual path, with the Config lists filled by the level sweep.
            var processor = new HoleProcessor(_doc, this.Config, UpdateProgress, _handler, _exEvent, onComplete);
            processor.Process();
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Erro RaltaTix", "Falha na Extração Automática!\n\nLinha: " + ex.StackTrace + "\n\nDetalhe: " + ex.Message);
                this.Dispatcher.Invoke(() => this.Show());
            }
        }

        /// <summary>
        /// Adds every element of d that passes filter and belongs to one of the three category
        /// lists to the matching Config list, all with transform t. The plugin-hole name check
        /// applies only when isLocal is true, and no visibility check is made.
        /// </summary>
        private void ProcessarElementos(Document d, Transform t, BoundingBoxIntersectsFilter filter, List<BuiltInCategory> pipes, List<BuiltInCategory> fits, List<BuiltInCategory> structs, bool isLocal)
        {
            var collector = new FilteredElementCollector(d).WherePasses(filter).WhereElementIsNotElementType();
            var cats = new ElementMulticategoryFilter(new List<BuiltInCategory>(pipes.Concat(fits).Concat(structs)));
            foreach (var e in collector.WherePasses(cats))
            {
                if (isLocal && e.Name.Contains("Artemis_Furo")) continue;
                if (e.Category == null) continue;
                var catId = (BuiltInCategory)(long)(int)ElementIdCompat.ValorId(e.Category.Id);
                var ld = new LinkedElementData { Element = e, Transform = t, Category = catId };

                if (pipes.Contains(catId)) Config.Pipes.Add(ld);
                else if (fits.Contains(catId)) Config.Fittings.Add(ld);
                else if (structs.Contains(catId)) Config.Structures.Add(ld);
            }
        }

        /// <summary>
        /// Invokes at Background priority, so the update runs behind pending input and render work.
        /// Value changes only for determinate progress; calls with isIndeterminate true keep the
        /// last value.
        /// </summary>
        private void UpdateProgress(string msg, bool isIndeterminate, double val = 0)
        {
            this.Dispatcher.Invoke(() =>
            {
                _lblStatus.Text = msg;
                _pbProcesso.IsIndeterminate = isIndeterminate;
                if (!isIndeterminate) _pbProcesso.Value = val;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns true when an element is hidden in the active view by temporary hide/isolate.
        /// Conservative by design: if we cannot determine visibility, treat it as not hidden.
        /// </summary>
        private bool IsHiddenInActiveView(Element elem)
        {
            try
            {
                if (elem == null) return true;
                var view = _uidoc?.ActiveView;
                if (view == null) return false;
                // Only temporary hide/isolate counts. When no temporary mode is active, the method
                // returns false even for an element that IsHidden reports as hidden.
                if (view.IsTemporaryHideIsolateActive() && elem.IsHidden(view)) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        private bool IsLinkedElementHiddenInActiveView(Element linkedElem, RevitLinkInstance link)
        {
            try
            {
                // A missing element or link counts as hidden, so callers skip it; a missing active
                // view counts as visible.
                if (linkedElem == null || link == null) return true;
                var view = _uidoc?.ActiveView;
                if (view == null) return false;

                // Model-space visibility checks can fail for linked elements because some Revit APIs
                // (e.g. Element.IsHidden) are designed primarily for elements in the current model.
                // To be conservative, we only respect clearly-detectable hidden signals here.
                try
                {
                    // Each check has its own try, so a failing IsHidden call does not stop the
                    // category check.
                    if (linkedElem.IsHidden(view))
                        return true;
                }
                catch { }

                try
                {
                    // Hiding the element's whole category in the active view also hides it. This
                    // reads the host view's category setting only.
                    if (linkedElem.Category != null && view.GetCategoryHidden(linkedElem.Category.Id))
                        return true;
                }
                catch { }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tests whether an element's vertical extent, shifted by linkZOffset, overlaps any of the
        /// ranges, ends included. A box 9 to 11 with offset 2 becomes 11 to 13 and matches a range
        /// 12 to 15. An element with no box never matches.
        /// </summary>
        private bool IsElementInAnyRange(Element e, double linkZOffset, List<ZRange> ranges)
        {
            var bb = e.get_BoundingBox(null);
            if (bb == null) return false;
            double z1 = bb.Min.Z + linkZOffset, z2 = bb.Max.Z + linkZOffset;
            foreach (var r in ranges) if (z2 >= r.Min && z1 <= r.Max) return true;
            return false;
        }

        // =====================================================================
        // LÓGICA DE DETECÇÃO DE CONFLITOS DE FUROS (REVIT API)
        // =====================================================================

        private void ExecutarAnaliseConflitos(double toleranceMM)
        {
            // Both lists are detached before any model work, so old groups are no longer shown or
            // selectable while the analysis runs.
            this.Dispatcher.Invoke(() => { _lstClashVigas.ItemsSource = null; _lstClashLajes.ItemsSource = null; });
            _currentClashes.Clear();

            // Holes are Duct and Pipe elements whose name carries the plugin's hole marker. Clash
            // analysis sees only holes that keep that name.
            var mechHoles = new FilteredElementCollector(_doc).OfClass(typeof(Duct)).Cast<Element>().Where(d => d.Name.Contains("Artemis_Furo")).ToList();
            var plumbHoles = new FilteredElementCollector(_doc).OfClass(typeof(Pipe)).Cast<Element>().Where(p => p.Name.Contains("Artemis_Furo")).ToList();

            var allHoles = new List<ExistingHole>();
            Action<Element> gather = (e) =>
            {
                // Only holes with a straight axis are used. Elements without a line location or
                // without a model box are left out.
                var c = (e.Location as LocationCurve)?.Curve as Line;
                if (c == null) return;
                // A hole whose unit axis has a Z component over 0.5 (more than 30 degrees from
                // horizontal) is a slab hole; the rest are beam holes.
                bool isSlab = Math.Abs(c.Direction.Z) > 0.5;
                
                var bb = e.get_BoundingBox(null);
                if (bb == null) return;

                allHoles.Add(new ExistingHole { 
                    Id = e.Id, 
                    Name = $"{e.Name} ({e.Id})", 
                    Center = (c.GetEndPoint(0) + c.GetEndPoint(1)) / 2.0, 
                    IsSlab = isSlab, 
                    Element = e,
                    BBox = bb
                });
            };
            foreach (var d in mechHoles) gather(d);
            foreach (var p in plumbHoles) gather(p);

            // Millimetres to feet: 10 mm becomes 0.0328 ft.
            double tol = toleranceMM / 304.8;
            // Each set is one connected group. The loop below is an incremental union: each hole
            // joins every existing group it touches, and those groups are merged.
            var graph = new List<HashSet<ExistingHole>>();
            
            // 1. Coleta interseções
            foreach (var h in allHoles)
            {
                // Groups touched by h. Each group is added at most once, because the scan of a
                // group stops at its first real contact.
                var overlaps = new List<HashSet<ExistingHole>>();
                foreach (var g in graph)
                {
                    foreach (var o in g)
                    {
                        // Only holes of the same kind are compared, so every group holds only slab
                        // holes or only beam holes. That is why the first member can later decide
                        // the group's kind.
                        if (o.IsSlab == h.IsSlab)
                        {
                            bool overlapX = h.BBox.Min.X - tol <= o.BBox.Max.X && h.BBox.Max.X + tol >= o.BBox.Min.X;
                            bool overlapY = h.BBox.Min.Y - tol <= o.BBox.Max.Y && h.BBox.Max.Y + tol >= o.BBox.Min.Y;
                            bool overlapZ = h.BBox.Min.Z - tol <= o.BBox.Max.Z && h.BBox.Max.Z + tol >= o.BBox.Min.Z;

                            bool isReal = false;
                            // Slab holes clash when their boxes, grown by tol, overlap in plan; Z
                            // is not compared for them.
                            if (h.IsSlab) 
                            {
                                if (overlapX && overlapY) 
                                    isReal = true;
                            }
                            else 
                            {
                                // Beam holes must first overlap on all three axes with tol, and
                                // only then are their axes compared.
                                if (!overlapX || !overlapY || !overlapZ) continue;

                                // Furos horizontais: verifica afastamento lateral e vertical entre os eixos
                                var l1 = (h.Element.Location as LocationCurve).Curve as Line;
                                // p1 is the plan normal of h's axis: the direction turned 90
                                // degrees in XY with Z dropped. A dot product with it gives the
                                // sideways offset between the two centres.
                                var p1 = new XYZ(-l1.Direction.Y, l1.Direction.X, 0).Normalize();
                                // Ducts are sized by Width and pipes by Diameter. Every hole here
                                // was collected as a Duct or a Pipe, so the cast holds.
                                double d1 = (h.Element is Duct dt1) ? dt1.Width : ((Pipe)h.Element).Diameter;
                                double d2 = (o.Element is Duct dt2) ? dt2.Width : ((Pipe)o.Element).Diameter;
                                // Two holes clash when both the sideways and the vertical offset
                                // of their centres are within the sum of their half sizes plus
                                // tol. Two 0.328 ft holes at 10 mm tolerance give 0.164 + 0.164 +
                                // 0.0328 = 0.361 ft. Level centres 0.3 ft apart sideways clash;
                                // 0.4 ft apart they do not.
                                if (Math.Abs((o.Center - h.Center).DotProduct(p1)) <= (d1 / 2.0 + d2 / 2.0 + tol) && 
                                    Math.Abs(o.Center.Z - h.Center.Z) <= (d1 / 2.0 + d2 / 2.0 + tol)) 
                                    isReal = true;
                            }

                            if (isReal)
                            {
                                // One contact is enough to record the group; break leaves the
                                // member scan.
                                overlaps.Add(g);
                                break;
                            }
                        }
                    }
                }

                // A hole touching nothing starts its own group. Otherwise it joins the first group
                // it touched, and the others are folded into it and removed, which is possible
                // because removal happens after the scan of graph has finished. Holes A and C in
                // separate groups, then B touching both, end as one group holding all three.
                if (overlaps.Count == 0) graph.Add(new HashSet<ExistingHole> { h });
                else
                {
                    var merged = overlaps[0];
                    merged.Add(h);
                    for (int i = 1; i < overlaps.Count; i++)
                    {
                        foreach (var item in overlaps[i]) merged.Add(item);
                        graph.Remove(overlaps[i]);
                    }
                }
            }

            // 2. Agrupa e NUMERA
            int grupoVigaCounter = 1;
            int grupoLajeCounter = 1;
            var listaVigas = new List<HoleClashGroup>();
            var listaLajes = new List<HoleClashGroup>();

            foreach (var g in graph)
            {
                // A single hole is not a conflict.
                if (g.Count <= 1) continue;
                // The group kind comes from its first member, which is valid because groups never
                // mix kinds. Slab and beam groups are each numbered from 1 in graph order, so a
                // slab group and a beam group can share a number.
                bool isLajeGroup = g.First().IsSlab;
                var grp = new HoleClashGroup { IsSlabGroup = isLajeGroup, Holes = g.ToList() };
                
                if (isLajeGroup)
                {
                    grp.GroupName = $"Laje {grupoLajeCounter++} ({g.Count} Furos)";
                    listaLajes.Add(grp);
                }
                else
                {
                    grp.GroupName = $"Viga {grupoVigaCounter++} ({g.Count} Furos)";
                    listaVigas.Add(grp);
                }
            }

            // Assigns the new lists. The results tab moves to slabs when only slab conflicts exist
            // and to beams otherwise; with no conflicts at all, a message box appears and the tab
            // is left as it was.
            this.Dispatcher.Invoke(() => 
            { 
                _lstClashVigas.ItemsSource = listaVigas;
                _lstClashLajes.ItemsSource = listaLajes;
                
                if (listaVigas.Count == 0 && listaLajes.Count == 0)
                {
                    MessageBox.Show("Nenhum conflito.");
                }
                else if (listaVigas.Count == 0 && listaLajes.Count > 0 && _tabClashResults != null)
                {
                    _tabClashResults.SelectedIndex = 1; // Seleciona a aba de Lajes
                }
                else if (_tabClashResults != null)
                {
                    _tabClashResults.SelectedIndex = 0; // Seleciona a aba de Vigas
                }
            });
        }

        /// <summary>
        /// Isolates a clash group in a 3D view with a section box around it, using the hole
        /// bounding boxes captured at analysis time. Min and Max need at least one hole; groups
        /// built by the analysis always hold two or more.
        /// </summary>
        private void IsolarGrupoNo3D(HoleClashGroup group)
        {
            var ids = group.Holes.Select(h => h.Id).ToList();
            double minX = group.Holes.Min(h => h.BBox.Min.X);
            double minY = group.Holes.Min(h => h.BBox.Min.Y);
            double minZ = group.Holes.Min(h => h.BBox.Min.Z);
            double maxX = group.Holes.Max(h => h.BBox.Max.X);
            double maxY = group.Holes.Max(h => h.BBox.Max.Y);
            double maxZ = group.Holes.Max(h => h.BBox.Max.Z);

            // The union of the hole boxes is grown by 5 ft on every axis. This outline is both the
            // search region and the section box.
            XYZ padding = new XYZ(5.0, 5.0, 5.0); // Aumenta a folga global dos eixos
            Outline outline = new Outline(new XYZ(minX, minY, minZ) - padding, new XYZ(maxX, maxY, maxZ) + padding);
            BoundingBoxIntersectsFilter filter = new BoundingBoxIntersectsFilter(outline);

            // Host elements in the padded region and every link instance are isolated together
            // with the holes, so linked structure stays visible. The section box then trims
            // everything to the region.
            var localIds = new FilteredElementCollector(_doc).WherePasses(filter).WhereElementIsNotElementType().ToElementIds();
            var finalIds = new HashSet<ElementId>(ids);
            foreach (var lid in localIds) finalIds.Add(lid);
            
            var links = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance)).ToElementIds();
            foreach (var lid in links) finalIds.Add(lid);

            // Uses the active view when it is 3D, otherwise a non-template 3D view with the fixed
            // name set below, compared case-insensitively; a view is created only when neither
            // exists.
            var view3D = _uidoc.ActiveView as View3D ?? new FilteredElementCollector(_doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => v.Name.Equals("3D Artemis", StringComparison.OrdinalIgnoreCase) && !v.IsTemplate);
            if (view3D == null)
            {
                using (Transaction t = new Transaction(_doc, "Criar 3D"))
                {
                    t.Start();
                    // The view is created in its own transaction from the first 3D view family
                    // type found. A failed rename is ignored and the view keeps its default name.
                    var type = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    view3D = View3D.CreateIsometric(_doc, type.Id);
                    try { view3D.Name = "3D Artemis"; } catch { }
                    t.Commit();
                }
            }

            // The active view is switched between the two transactions, because Revit does not
            // allow changing the active view while a transaction is open.
            if (_uidoc.ActiveView.Id != view3D.Id)
                _uidoc.ActiveView = view3D;

            using (Transaction t = new Transaction(_doc, "Isolar"))
            {
                t.Start();
                try
                {
                    // Clearing the view template first lets detail level and display style be set.
                    // If any of these fail, the view keeps its current settings and isolation
                    // still goes ahead.
                    view3D.ViewTemplateId = ElementId.InvalidElementId;
                    view3D.DetailLevel = ViewDetailLevel.Fine;
                    view3D.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }
                catch { } // Ignore if override fails in specific RVT configurations

                // An existing temporary hide/isolate is turned off so the new isolation starts
                // from the full view.
                if (view3D.IsTemporaryHideIsolateActive()) view3D.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                view3D.IsolateElementsTemporary(finalIds.ToList());
                // The section box uses the same padded outline; then the holes are selected and
                // shown.
                view3D.SetSectionBox(new BoundingBoxXYZ { Min = outline.MinimumPoint, Max = outline.MaximumPoint });
                _uidoc.Selection.SetElementIds(ids);
                _uidoc.ShowElements(ids);
                t.Commit();
            }
        }

        /// <summary>
        /// Deletes every id in one transaction. If a deletion throws, the transaction is disposed
        /// without Commit and none of the deletions are kept.
        /// </summary>
        private void ApagarFuros(List<ElementId> ids)
        {
            using (Transaction t = new Transaction(_doc, "Apagar Furos")) { t.Start(); foreach (var id in ids) _doc.Delete(id); t.Commit(); }
        }

        /// <summary>
        /// Replaces the checked holes of a group with one rectangular duct, the shaft, that
        /// encloses them. Material, system type and duct type are found by name or created on first
        /// use, all inside this one transaction. The holes are deleted only when both types are
        /// available.
        /// </summary>
        private void CriarShaft(HoleClashGroup group, List<ElementId> ids)
        {
            using (Transaction t = new Transaction(_doc, "Criar Shaft Artemis"))
            {
                t.Start();
                // Found by exact name. When missing, it is created with a dark grey colour and 30%
                // transparency, and later runs reuse it.
                var shaftMat = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Material)).Cast<Autodesk.Revit.DB.Material>().FirstOrDefault(m => m.Name == "Artemis_Mat_Shaft");
                if (shaftMat == null) { var matId = Autodesk.Revit.DB.Material.Create(_doc, "Artemis_Mat_Shaft"); shaftMat = _doc.GetElement(matId) as Autodesk.Revit.DB.Material; shaftMat.Color = new Autodesk.Revit.DB.Color(30, 30, 30); shaftMat.Transparency = 30; }

                // Duplicated, when missing, from the first mechanical system type in the document,
                // with its material parameter pointed at the shaft material if writable. With no
                // mechanical system types at all, it stays null and no shaft is made.
                var shaftSysType = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)).Cast<Autodesk.Revit.DB.Mechanical.MechanicalSystemType>().FirstOrDefault(s => s.Name == "Artemis_Sys_Shaft");
                if (shaftSysType == null)
                {
                    var baseSys = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)).Cast<Autodesk.Revit.DB.Mechanical.MechanicalSystemType>().FirstOrDefault();
                    if (baseSys != null)
                    {
                        shaftSysType = baseSys.Duplicate("Artemis_Sys_Shaft") as Autodesk.Revit.DB.Mechanical.MechanicalSystemType;
                        var matParam = shaftSysType.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_MATERIAL_PARAM) ?? shaftSysType.LookupParameter("Material");
                        if (matParam != null && !matParam.IsReadOnly) matParam.Set(shaftMat.Id);
                    }
                }

                // Slab shafts and beam shafts use separate rectangular duct types. A missing one
                // is duplicated from the first rectangular duct type.
                string typeName = group.IsSlabGroup ? "Shaft Laje" : "Shaft Viga";
                var shaftDuctType = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.DuctType)).Cast<Autodesk.Revit.DB.Mechanical.DuctType>().FirstOrDefault(x => x.Name == typeName && x.Shape == ConnectorProfileType.Rectangular);

                if (shaftDuctType == null) { var baseType = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.DuctType)).Cast<Autodesk.Revit.DB.Mechanical.DuctType>().FirstOrDefault(x => x.Shape == ConnectorProfileType.Rectangular); if (baseType != null) shaftDuctType = baseType.Duplicate(typeName) as Autodesk.Revit.DB.Mechanical.DuctType; }

                // Level for Duct.Create: the active view's associated level, else the first level
                // found.
                Level level = _doc.ActiveView.GenLevel ?? new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();

                if (shaftDuctType != null && shaftSysType != null)
                {
                    if (group.IsSlabGroup)
                    {
                        // Slab shaft. The union box of the checked holes gives a vertical duct
                        // through its plan centre, from lowest to highest Z, sized by the box's
                        // plan extents. Holes at X 0 to 1 and 2 to 3, Y 0 to 1, Z 10 to 11 give a
                        // duct at (1.5,0.5) from Z 10 to 11, 3 wide and 1 high.
                        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
                        foreach (var id in ids)
                        {
                            var bb = _doc.GetElement(id).get_BoundingBox(null);
                            if (bb != null)
                            {
                                minX = Math.Min(minX, bb.Min.X); maxX = Math.Max(maxX, bb.Max.X);
                                minY = Math.Min(minY, bb.Min.Y); maxY = Math.Max(maxY, bb.Max.Y);
                                minZ = Math.Min(minZ, bb.Min.Z); maxZ = Math.Max(maxZ, bb.Max.Z);
                            }
                        }
                        XYZ p1 = new XYZ((minX + maxX) / 2.0, (minY + maxY) / 2.0, minZ);
                        XYZ p2 = new XYZ((minX + maxX) / 2.0, (minY + maxY) / 2.0, maxZ);
                        double width = maxX - minX;
                        double height = maxY - minY;
                        Duct shaftDuct = Duct.Create(_doc, shaftSysType.Id, shaftDuctType.Id, level.Id, p1, p2);
                        // Sizes are kept at 0.05 ft or more. If setting them fails, the duct keeps
                        // the type's default size.
                        try { shaftDuct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(Math.Max(width, 0.05)); shaftDuct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(Math.Max(height, 0.05)); } catch { }
                    }
                    else
                    {
                        // Beam shaft. The axis is the direction of the first checked hole that has
                        // a line location; a near-vertical axis (|Z| over 0.9), or no line at all,
                        // falls back to X.
                        XYZ avgDir = XYZ.BasisX;
                        foreach (var id in ids)
                        {
                            if (_doc.GetElement(id).Location is LocationCurve lc && lc.Curve is Line l) { avgDir = l.Direction.Normalize(); break; }
                        }
                        if (Math.Abs(avgDir.Z) > 0.9) avgDir = XYZ.BasisX;
                        // planDir is the horizontal normal of the axis and heightDir is Z.
                        // Positions below are measured along avgDir, planDir and heightDir.
                        XYZ planDir = new XYZ(-avgDir.Y, avgDir.X, 0).Normalize();
                        XYZ heightDir = XYZ.BasisZ;

                        // Here minZ and maxZ hold positions along avgDir, not elevations. The A
                        // range is sideways along planDir and the B range is vertical.
                        double minA = double.MaxValue, maxA = double.MinValue, minB = double.MaxValue, maxB = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
                        foreach (var id in ids)
                        {
                            Element e = _doc.GetElement(id);
                            if (!(e.Location is LocationCurve lc) || !(lc.Curve is Line l)) continue;
                            XYZ pStart = l.GetEndPoint(0);
                            XYZ pEnd = l.GetEndPoint(1);
                            double eW = 0, eH = 0;
                            // Ducts contribute width and height, and pipes their diameter for
                            // both. Any other element adds zero size but still widens the axial
                            // range.
                            if (e is Duct d) { eW = d.Width; eH = d.Height; }
                            else if (e is Pipe p) { eW = p.Diameter; eH = p.Diameter; }

                            double prStart = pStart.DotProduct(avgDir);
                            double prEnd = pEnd.DotProduct(avgDir);
                            minZ = Math.Min(minZ, Math.Min(prStart, prEnd));
                            maxZ = Math.Max(maxZ, Math.Max(prStart, prEnd));

                            XYZ center = (pStart + pEnd) / 2.0;
                            double centA = center.DotProduct(planDir);
                            double centB = center.DotProduct(heightDir);
                            minA = Math.Min(minA, centA - eW / 2.0);
                            maxA = Math.Max(maxA, centA + eW / 2.0);
                            minB = Math.Min(minB, centB - eH / 2.0);
                            maxB = Math.Max(maxB, centB + eH / 2.0);
                        }

                        // The endpoints are rebuilt from the axial range and the centres of the A
                        // and B ranges. Holes from (0,0,10) to (1,0,10) and from (0,0.6,10) to
                        // (1.2,0.6,10), both 0.5 square, give A -0.25 to 0.85 and B 9.75 to 10.25.
                        // The shaft then runs from (0,0.3,10) to (1.2,0.3,10), 1.1 wide and 0.5
                        // high.
                        XYZ s1 = (avgDir * minZ) + (planDir * ((minA + maxA) / 2.0)) + (heightDir * ((minB + maxB) / 2.0));
                        XYZ s2 = (avgDir * maxZ) + (planDir * ((minA + maxA) / 2.0)) + (heightDir * ((minB + maxB) / 2.0));
                        double w = maxA - minA;
                        double h = maxB - minB;

                        Duct shaftDuct = Duct.Create(_doc, shaftSysType.Id, shaftDuctType.Id, level.Id, s1, s2);
                        try { shaftDuct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(Math.Max(w, 0.05)); shaftDuct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(Math.Max(h, 0.05)); } catch { }
                    }
                    // The checked holes are deleted in the same transaction that created the
                    // shaft.
                    foreach (var id in ids) _doc.Delete(id);
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Reads the tick state from the generated row of the group, in the list that matches its
        /// kind. A row with no generated container, for example when virtualised away, yields an
        /// empty list.
        /// </summary>
        private List<ElementId> GetIdsFromCheckboxes(HoleClashGroup group)
        {
            var ids = new List<ElementId>();
            this.Dispatcher.Invoke(() =>
            {
                var container = (group.IsSlabGroup ? _lstClashLajes : _lstClashVigas).ItemContainerGenerator.ContainerFromItem(group) as ListBoxItem;
                if (container != null)
                {
                    FindCheckedBoxes(container, ids);
                }
            });
            return ids;
        }
        /// <summary>
        /// Depth-first walk of the visual tree that collects checked CheckBoxes whose Tag is an
        /// ElementId. A matching box is not searched further; unticked boxes, and boxes without an
        /// id, are still searched below.
        /// </summary>
        private void FindCheckedBoxes(DependencyObject parent, List<ElementId> ids)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is CheckBox cb && cb.IsChecked == true)
                {
                    var id = cb.Tag as ElementId;
                    if (id != null) { ids.Add(id); continue; }
                }
                FindCheckedBoxes(child, ids);
            }
        }

        /// <summary>
        /// Two-stage test of whether a hole axis meets a structure solid. First the curve is
        /// clipped against the solid; if that finds nothing, points along the axis are checked for
        /// lying within the hole radius of a face. A null or face-less solid never touches.
        /// </summary>
        private bool FuroTocaSolido(Curve eixoFuro, double raioFuro, Solid solidoEstrutura)
        {
            if (solidoEstrutura == null || solidoEstrutura.Faces.Size == 0) return false;
            
            try
            {
                // Any clipped segment longer than 0.00328 counts. Shorter pieces alone fall
                // through to the second stage.
                var interCurve = solidoEstrutura.IntersectWithCurve(eixoFuro, new SolidCurveIntersectionOptions());
                if (interCurve != null && interCurve.SegmentCount > 0)
                {
                    double maxIntersect = 0;
                    for (int i = 0; i < interCurve.SegmentCount; i++)
                    {
                        if (interCurve.GetCurveSegment(i).Length > maxIntersect) maxIntersect = interCurve.GetCurveSegment(i).Length;
                    }
                    if (maxIntersect > 0.00328) return true;
                }
            }
            catch { }

            try
            {
                // Eleven points, at normalised parameters 0, 0.1 up to 1, are projected onto every
                // face. A point closer than radius minus 0.00328 to a face, whose projection lies
                // inside that face, counts as contact. A radius of 0.00328 or less makes tol zero
                // or negative, so this stage can never report contact.
                double tol = raioFuro - 0.00328;
                for (int i = 0; i <= 10; i++)
                {
                    XYZ pt = eixoFuro.Evaluate((double)i / 10.0, true);
                    foreach (Face f in solidoEstrutura.Faces)
                    {
                        IntersectionResult ir = f.Project(pt);
                        if (ir != null && ir.Distance < tol && f.IsInside(ir.UVPoint))
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Volume test between a hole solid in host coordinates and a structure solid in link
        /// coordinates. The axis test of FuroTocaSolido is used instead when there is no hole solid
        /// or the boolean operation throws.
        /// </summary>
        private bool VerificaColisaoAvancada(Solid solidoFuroWorld, Curve furoLineWorld, double maxDimFuro, Solid solidoEstruturaLocal, Transform linkTransform)
        {
            if (solidoEstruturaLocal == null || solidoEstruturaLocal.Faces.Size == 0) return false;

            Solid solidoEstruturaWorld = null;
            try 
            { 
                // If the transform cannot be applied, the untransformed solid is used as is.
                solidoEstruturaWorld = SolidUtils.CreateTransformed(solidoEstruturaLocal, linkTransform); 
            } 
            catch 
            { 
                solidoEstruturaWorld = solidoEstruturaLocal;
            }

            if (solidoFuroWorld != null && solidoEstruturaWorld != null)
            {
                try
                {
                    // A successful intersection decides by itself. More than 0.00001 cubic feet of
                    // shared volume is a hit, and anything less returns false without trying the
                    // axis test.
                    Solid interSolid = BooleanOperationsUtils.ExecuteBooleanOperation(solidoFuroWorld, solidoEstruturaWorld, BooleanOperationsType.Intersect);
                    if (interSolid != null && interSolid.Volume > 0.00001) return true;
                    return false;
                }
                catch { }
            }

            // The radius passed on is half the hole's larger dimension.
            return FuroTocaSolido(furoLineWorld, maxDimFuro / 2.0, solidoEstruturaWorld);
        }

        /// <summary>
        /// Vertical band used to select elements for a view. By default it runs from fallbackZ -
        /// 3.28 to fallbackZ + 8.2; for a plan view it runs from the view depth plane minus 3.28 to
        /// the cut plane plus 3.28. Any failure keeps the defaults.
        /// </summary>
        private void ObterLimitesDaFaixaDeVista(View view, out double minZ, out double maxZ, double fallbackZ)
        {
            minZ = fallbackZ - 3.28;
            maxZ = fallbackZ + 8.2;

            ViewPlan plan = view as ViewPlan;
            if (plan != null)
            {
                try
                {
                    PlanViewRange range = plan.GetViewRange();
                    Document doc = view.Document;

                    // Bottom comes from the view depth plane: its level elevation plus offset,
                    // using the view's own level when the plane has none. With the level at 0, a
                    // depth offset of -1 and a cut offset of 4, the band is -4.28 to 7.28.
                    ElementId botLvId = range.GetLevelId(PlanViewPlane.ViewDepthPlane);
                    double botOff = range.GetOffset(PlanViewPlane.ViewDepthPlane);
                    var botLv = botLvId != ElementId.InvalidElementId ? doc.GetElement(botLvId) as Level : plan.GenLevel;
                    if (botLv != null) minZ = botLv.Elevation + botOff - 3.28;

                    ElementId topLvId = range.GetLevelId(PlanViewPlane.CutPlane);
                    double topOff = range.GetOffset(PlanViewPlane.CutPlane);
                    var topLv = topLvId != ElementId.InvalidElementId ? doc.GetElement(topLvId) as Level : plan.GenLevel;
                    if (topLv != null) maxZ = topLv.Elevation + topOff + 3.28;
                }
                catch { }
            }
        }

        /// <summary>
        /// Audits each hole against structure in every loaded link and fills the warnings list;
        /// structure in the host model is not searched here. The base tolerance arrives in
        /// centimetres.
        /// </summary>
        private void ExecutarAnaliseEstrutural(double tolBaseCm)
        {
            this.Dispatcher.Invoke(() => 
            { 
                _lstAnaliseEstrutural.ItemsSource = null; 
                _pbProcesso.Visibility = Visibility.Visible;
                _pbProcesso.IsIndeterminate = true;
                _lblStatus.Text = "Iniciando Auditoria NBR 6118...";
            });
            var warnings = new List<StructuralWarning>();
            // Ducts whose name carries the hole marker or "Shaft", plus pipes with the marker, are
            // audited. A model with none of these gets a message, and the audit stops.
            var holeElements = new FilteredElementCollector(_doc)
                .OfClass(typeof(Duct)).Cast<Element>()
                .Where(x => x.Name.Contains("Artemis_Furo") || x.Name.Contains("Shaft")).ToList();
            holeElements.AddRange(new FilteredElementCollector(_doc)
                .OfClass(typeof(Pipe)).Cast<Element>()
                .Where(x => x.Name.Contains("Artemis_Furo")));

            if (holeElements.Count == 0)
            {
                this.Dispatcher.Invoke(() => 
                {
                    MessageBox.Show("Não há furos RaltaTix no projeto para auditar.");
                    _pbProcesso.Visibility = Visibility.Hidden;
                    _lblStatus.Text = "";
                });
                return;
            }

            // Each loaded link keeps its document, total transform and inverse. The inverse maps
            // host search boxes into link coordinates.
            var linkDocs = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .Select(l => new { Doc = l.GetLinkDocument(), Transform = l.GetTotalTransform(), Inverse = l.GetTotalTransform().Inverse })
                .Where(l => l.Doc != null).ToList();

            int current = 0;
            int total = holeElements.Count;

            var geoOpts = new Options { DetailLevel = ViewDetailLevel.Fine };

            foreach (var holeElem in holeElements)
            {
                // Progress switches to determinate; hole 3 of 12 shows 25.
                current++; this.Dispatcher.Invoke(() => { _lblStatus.Text = $"Auditando Furo {current}/{total}..."; _pbProcesso.IsIndeterminate = false; _pbProcesso.Value = (current / (double)total) * 100; });

                var holeLine = (holeElem.Location as LocationCurve)?.Curve as Line;
                if (holeLine == null) continue;

                string holeName = holeElem.Name ?? "";
                // The name decides the system. "Laje", or "Shaft" without "Viga", means slab, and
                // "Viga" means beam. Only unnamed holes fall back to orientation, and both flags
                // can be true together.
                bool sysIsLaje = (holeName.IndexOf("Laje", StringComparison.OrdinalIgnoreCase) >= 0 || (holeName.IndexOf("Shaft", StringComparison.OrdinalIgnoreCase) >= 0 && holeName.IndexOf("Viga", StringComparison.OrdinalIgnoreCase) < 0));
                bool sysIsViga = (holeName.IndexOf("Viga", StringComparison.OrdinalIgnoreCase) >= 0);
                // Uses the same 0.5 threshold as the clash analysis. Apart from the unnamed-hole
                // fallback, it chooses between the horizontal and vertical rule sets for each beam
                // hit, whatever the name decided.
                bool isVertDir = Math.Abs(holeLine.Direction.Z) > 0.5;

                // Se não tem prefixo do sistema, deduz pela orientação geométrica
                if (!sysIsLaje && !sysIsViga)
                {
                    if (isVertDir) sysIsLaje = true;
                    else sysIsViga = true;
                }

                BoundingBoxXYZ holeBB = holeElem.get_BoundingBox(null);
                if (holeBB == null) continue;
                XYZ holeMid = (holeBB.Min + holeBB.Max) / 2.0;
                // Ducts give width and height, and pipes their diameter for both. holeDim is the
                // larger of the two.
                double holeWidth = (holeElem is Duct dW) ? dW.Width : ((Pipe)holeElem).Diameter;
                double holeHeight = (holeElem is Duct dH) ? dH.Height : ((Pipe)holeElem).Diameter;
                double holeDim = Math.Max(holeWidth, holeHeight);
                // The search box grows 2 ft in plan and 0.5 ft in Z. Supports, used for the 2h
                // distance rule, are searched in plan within the larger of 2 ft and 2h of the
                // deepest beam found.
                Outline holeOutline = new Outline(holeBB.Min - new XYZ(2.0, 2.0, 0.5), holeBB.Max + new XYZ(2.0, 2.0, 0.5));
                // The axis is lengthened by 0.16 at each end, so the axis test also covers that
                // much beyond the hole's ends.
                Line holeLineExtended = Line.CreateBound(holeLine.GetEndPoint(0) - (holeLine.Direction * 0.16), holeLine.GetEndPoint(1) + (holeLine.Direction * 0.16));
                
                // Hole solid in host coordinates. With IgnoreExistingVoids set, it is the hole's
                // bounding box extruded. It can be null, and then only the axis test runs.
                Solid holeSolidWorld = GetSolidAuditoria(holeElem, geoOpts);

                bool hitViga = false;
                bool hitLaje = false;
                bool hitCriticaEstrutura = false;
                string hitNomeEstrutura = "";

                foreach (var l in linkDocs)
                {
                    // The host box around the hole is mapped into link coordinates through the
                    // inverse transform before filtering.
                    Outline lOutline = TransformBoxOutline(holeOutline, l.Inverse);
                    var lFilt = new BoundingBoxIntersectsFilter(lOutline);

                    var vigas = new FilteredElementCollector(l.Doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WherePasses(lFilt).WhereElementIsNotElementType().ToElements();
                    var lajes = new FilteredElementCollector(l.Doc).OfCategory(BuiltInCategory.OST_Floors).WherePasses(lFilt).WhereElementIsNotElementType().ToElements();
                    // Support search radius: the larger of 2 ft and twice the height of the
                    // deepest beam found near the hole. Beams 1.5 and 2.5 ft deep give 5 ft; no
                    // beams give 2 ft.
                    double raioApoio = Math.Max(2.0, 2.0 * vigas.Select(v => v.get_BoundingBox(null)).Where(b => b != null).Select(b => b.Max.Z - b.Min.Z).DefaultIfEmpty(0.0).Max());
                    var apoios = new FilteredElementCollector(l.Doc).WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_StructuralColumns,
                        BuiltInCategory.OST_Columns,
                        BuiltInCategory.OST_StructuralFoundation
                    })).WherePasses(new BoundingBoxIntersectsFilter(TransformBoxOutline(new Outline(holeBB.Min - new XYZ(raioApoio, raioApoio, 0.5), holeBB.Max + new XYZ(raioApoio, raioApoio, 0.5)), l.Inverse))).WhereElementIsNotElementType().ToElements();

                    // A hit on a column or foundation marks the hole as critical and records the
                    // category name. One hit per link is enough.
                    foreach (var e in apoios)
                    {
                        Solid sE = GetSolidAuditoria(e, geoOpts);
                        if (VerificaColisaoAvancada(holeSolidWorld, holeLineExtended, holeDim, sE, l.Transform))
                        {
                            hitCriticaEstrutura = true;
                            hitNomeEstrutura = e.Category?.Name ?? "Elemento Estrutural Vertical/Fundação";
                            break;
                        }
                    }

                    // A slab hit matters only for beam holes. For other holes the loop still stops
                    // at the first slab hit but records nothing.
                    foreach (var p in lajes)
                    {
                        Solid sP = GetSolidAuditoria(p, geoOpts);
                        if (VerificaColisaoAvancada(holeSolidWorld, holeLineExtended, holeDim, sP, l.Transform))
                        {
                            if (sysIsViga) hitLaje = true;
                            break;
                        }
                    }

                    // Each colliding beam is checked against the rules; a beam without a solid, or
                    // one that does not collide, is skipped.
                    foreach (var viga in vigas)
                    {
                        Solid sViga = GetSolidAuditoria(viga, geoOpts);
                        if (sViga == null || !VerificaColisaoAvancada(holeSolidWorld, holeLineExtended, holeDim, sViga, l.Transform)) continue;

                        // A slab hole that meets a beam is flagged, and no beam rules are applied
                        // to it.
                        if (sysIsLaje)
                        {
                            hitViga = true;
                            continue;
                        }

                        BoundingBoxXYZ vigaBB = viga.get_BoundingBox(null);
                        if (vigaBB == null) continue;

                        // Beam base and top are brought into host Z by transforming points at the
                        // box's Z values. Only the resulting Z is used.
                        double vigaBase = l.Transform.OfPoint(new XYZ(0, 0, vigaBB.Min.Z)).Z;
                        double vigaTopo = l.Transform.OfPoint(new XYZ(0, 0, vigaBB.Max.Z)).Z;
                        double vigaAltura = vigaTopo - vigaBase;
                        // Width comes from a width parameter or the beam box; see
                        // GetWidthParamLocal.
                        double vigaLargura = GetWidthParamLocal(viga);

                        if (!isVertDir)
                        {
                            // Clearances from the hole's edges to the beam's bottom and top, in
                            // host Z. With a beam from 10 to 12 and a hole centred at 10.5 with
                            // height 0.5, distBase is 0.25 and distTopo is 1.25. distFace is then
                            // 0.25, under the 0.36 limit, so a warning reading 7.6 cm against 11.0
                            // cm is added.
                            double distBase = holeMid.Z - holeHeight / 2.0 - vigaBase;
                            double distTopo = vigaTopo - (holeMid.Z + holeHeight / 2.0);
                            double distFace = Math.Min(distBase, distTopo);
                            double distFaceMin = 0.36;
                            if (distFace < distFaceMin)
                            {
                                warnings.Add(new StructuralWarning { Title = "NBR 6118 §13.2.5.1 — Dist. Mínima à Face", Description = $"Distância à face da viga = {distFace * 30.48:F1} cm. Exigido ≥ {distFaceMin * 30.48:F1} cm.", HoleId = holeElem.Id, RequiresReinforcement = true });
                            }

                            // Allowed height is a third of the beam height, capped at 0.394
                            // (printed as 12.0 cm). A 2 ft beam allows min(0.667, 0.394) = 0.394,
                            // so a 0.5 high hole warns.
                            double alturaMax = Math.Min(vigaAltura / 3.0, 0.394);
                            if (holeHeight > alturaMax)
                            {
                                warnings.Add(new StructuralWarning { Title = "NBR 6118 §13.2.5.1 — Altura do Furo Excede h/3", Description = $"Altura = {holeHeight * 30.48:F1} cm. Limite = {alturaMax * 30.48:F1} cm.", HoleId = holeElem.Id, RequiresReinforcement = true });
                            }

                            // Plan distance from the hole centre to the nearest support box
                            // centre. With no supports it stays at MaxValue and never warns; under
                            // a 2 ft beam, any support closer than 4 ft warns.
                            double distApoio = double.MaxValue;
                            foreach (var apoio in apoios)
                            {
                                var apoioBB = apoio.get_BoundingBox(null);
                                if (apoioBB == null) continue;
                                XYZ aMin = l.Transform.OfPoint(apoioBB.Min);
                                XYZ aMax = l.Transform.OfPoint(apoioBB.Max);
                                double dist = Math.Sqrt(Math.Pow(holeMid.X - (aMin.X + aMax.X) / 2.0, 2.0) + Math.Pow(holeMid.Y - (aMin.Y + aMax.Y) / 2.0, 2.0));
                                if (dist < distApoio) distApoio = dist;
                            }
                            if (distApoio < 2.0 * vigaAltura)
                            {
                                warnings.Add(new StructuralWarning { Title = "NBR 6118 §13.2.5.1 — Zona de Cortante", Description = $"Furo a {distApoio * 30.48:F0} cm do apoio. Exigido ≥ {2.0 * vigaAltura * 30.48:F0} cm (2h).", HoleId = holeElem.Id, RequiresReinforcement = true });
                            }

                            // Centimetres to feet: 10 cm is 0.328 ft, so the 0.25 base clearance
                            // of the example above also triggers this warning.
                            double distTracaoMin = tolBaseCm / 100.0 / 0.3048;
                            if (distBase < distTracaoMin)
                            {
                                warnings.Add(new StructuralWarning { Title = "NBR 6118 §13.2.5.1 — Furo na Zona de Tração", Description = $"Furo a {distBase * 30.48:F1} cm da base da viga.", HoleId = holeElem.Id, RequiresReinforcement = true });
                            }

                            // Another hole counts as a neighbour when its box bottom lies within
                            // 1.5 beam heights of this hole's and its axis is mostly horizontal.
                            // Only the first close neighbour adds a warning.
                            foreach (var outro in holeElements)
                            {
                                if (outro.Id == holeElem.Id) continue;
                                var outroBB = outro.get_BoundingBox(null);
                                if (outroBB == null || Math.Abs(outroBB.Min.Z - holeBB.Min.Z) > vigaAltura * 1.5) continue;
                                var outroLine = (outro.Location as LocationCurve)?.Curve as Line;
                                if (outroLine == null || Math.Abs(outroLine.Direction.Z) >= 0.5) continue;

                                // Face gap is estimated as the centre distance minus half this
                                // hole's larger dimension and minus half the neighbour's larger
                                // plan extent. Gaps of zero or less, as with touching or
                                // overlapping holes, are not reported here.
                                double distFaces = holeMid.DistanceTo((outroBB.Min + outroBB.Max) / 2.0) - holeDim / 2.0 - Math.Max(outroBB.Max.X - outroBB.Min.X, outroBB.Max.Y - outroBB.Min.Y) / 2.0;
                                if (distFaces > 0 && distFaces < 2.0 * vigaAltura)
                                {
                                    warnings.Add(new StructuralWarning { Title = "NBR 6118 §13.2.5.1 — Furos Muito Próximos", Description = $"Distância entre faces = {distFaces * 30.48:F0} cm. Exigido ≥ {2.0 * vigaAltura * 30.48:F0} cm (2h).", HoleId = holeElem.Id, RequiresReinforcement = true });
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Vertical holes through a beam first warn when wider than a third of
                            // the beam width, then when the side margin is under 0.164. A 0.66
                            // wide beam with a 0.33 hole gives a limit of 0.22, so it warns, and a
                            // margin of 0.165, so no margin warning.
                            if (holeDim > vigaLargura / 3.0)
                            {
                                warnings.Add(new StructuralWarning { Title = "NBR 6118 §21.3.3 — Furo Vertical > b/3 da Viga", Description = $"Dimensão = {holeDim * 30.48:F1} cm. Limite = {vigaLargura / 3.0 * 30.48:F1} cm.", HoleId = holeElem.Id, RequiresReinforcement = true });
                            }
                            double margem = (vigaLargura - holeDim) / 2.0;
                            if (margem < 0.164)
                            {
                                warnings.Add(new StructuralWarning { Title = "NBR 6118 §21.3.3 — Dist. à Face < 5 cm", Description = $"Margem = {margem * 30.48:F1} cm. Exigido ≥ 5 cm.", HoleId = holeElem.Id, RequiresReinforcement = true });
                            }
                        }
                    }
                }

                // A support hit outranks the cross-system checks: when set, the slab-in-beam and
                // beam-in-slab warnings are not added for this hole. All three flags are reset for
                // each hole but gathered over all links.
                if (hitCriticaEstrutura)
                {
                    warnings.Add(new StructuralWarning { Title = "Atenção Crítica: Furo cortando " + hitNomeEstrutura, Description = "O volume deste furo invadiu a geometria de um(a) " + hitNomeEstrutura.ToLower() + ". Isso compromete a estabilidade primária e é estritamente proibido sem análise estrutural profunda.", HoleId = holeElem.Id, RequiresReinforcement = true });
                }
                else
                {
                    if (sysIsLaje && hitViga)
                    {
                        warnings.Add(new StructuralWarning { Title = "Atenção Crítica: Furo de Laje cortando Viga", Description = "Este furo foi projetado para a laje, mas está rasgando a lateral ou o corpo de uma viga adjacente. Verifique o posicionamento para evitar danos aos estribos.", HoleId = holeElem.Id, RequiresReinforcement = true });
                    }
                    if (sysIsViga && hitLaje)
                    {
                        warnings.Add(new StructuralWarning { Title = "Atenção Crítica: Furo de Viga cortando Laje", Description = "Este furo horizontal está alto ou largo demais e está comendo um pedaço da laje superior (zona do banzo comprimido).", HoleId = holeElem.Id, RequiresReinforcement = true });
                    }
                }
            }

            this.Dispatcher.Invoke(() => 
            { 
                // Repeats of the same title for the same hole, for example from two beams or two
                // links, collapse to the first. The success message tests the raw count, which is
                // zero only when the collapsed list is empty too.
                _lstAnaliseEstrutural.ItemsSource = warnings.GroupBy(w => w.Title + w.HoleId)
                                                            .Select(g => g.First())
                                                            .ToList();
                if (warnings.Count == 0) 
                {
                    MessageBox.Show("✅ Nenhuma violação NBR 6118 detectada nos furos RaltaTix.");
                }
                _pbProcesso.Visibility = Visibility.Hidden;
                _lblStatus.Text = "";
            });
        }

        /// <summary>
        /// Beam width comes from the first of the parameters "b", "Largura" and "Width" that
        /// exists. If that parameter has no value, the box is used instead of trying the next name;
        /// the box gives its smaller plan extent, and no box gives 0.5.
        /// </summary>
        private double GetWidthParamLocal(Element e)
        {
            var p = e.LookupParameter("b") ?? e.LookupParameter("Largura") ?? e.LookupParameter("Width");
            if (p != null && p.HasValue) return p.AsDouble();
            var bb = e.get_BoundingBox(null);
            if (bb == null) return 0.5;
            return Math.Min(Math.Abs(bb.Max.X - bb.Min.X), Math.Abs(bb.Max.Y - bb.Min.Y));
        }

        /// <summary>
        /// Smaller plan extent of a slab box after mapping its two corners through t. A result of
        /// 0.5 or less, or any failure, gives 3.28.
        /// </summary>
        private double EstimarMenorVaoLaje(Element laje, BoundingBoxXYZ bb, Transform t)
        {
            try {
                XYZ min = t.OfPoint(bb.Min);
                XYZ max = t.OfPoint(bb.Max);
                double dx = Math.Abs(max.X - min.X);
                double dy = Math.Abs(max.Y - min.Y);
                double vao = Math.Min(dx, dy);
                return vao > 0.5 ? vao : 3.28;
            } catch { return 3.28; }
        }

        /// <summary>
        /// Returns one solid per element for the audit. With IgnoreExistingVoids set, it is the
        /// element's axis-aligned box as an extrusion; otherwise it is the largest solid in its
        /// geometry, looking one level into geometry instances. Returns null when nothing usable is
        /// found or anything throws.
        /// </summary>
        private Solid GetSolidAuditoria(Element e, Options opt)
        {
            try 
            {
                if (e == null) return null;
                
                // If "Ignore Existing Voids" is checked, we just build the solid from the BoundingBox
                // so that the structure doesn't see its own host voids as obstacles!
                if (Config.IgnoreExistingVoids)
                {
                    var bb = e.get_BoundingBox(null);
                    if (bb != null)
                    {
                        try
                        {
                            // Base rectangle at the box bottom, extruded upward by the box height,
                            // in the element's own document coordinates. VerificaColisaoAvancada
                            // applies the link transform afterwards.
                            XYZ p1 = bb.Min;
                            XYZ p2 = new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z);
                            XYZ p3 = new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z);
                            XYZ p4 = new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z);
                            CurveLoop loop = CurveLoop.Create(new List<Curve>
                            {
                                Line.CreateBound(p1, p2), Line.CreateBound(p2, p3),
                                Line.CreateBound(p3, p4), Line.CreateBound(p4, p1)
                            });
                            double h = bb.Max.Z - bb.Min.Z;
                            Solid sPhysical = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, h);

                            // If the box solid cannot be built, the real geometry below is used
                            // instead.
                            if (sPhysical != null) return sPhysical;
                        }
                        catch { }
                    }
                }

                var geoEl = e.get_Geometry(opt);
                if (geoEl == null) return null;
                Solid big = null; double maxV = 0;
                foreach (var obj in geoEl)
                {
                    // maxV starts at 0, so only solids with positive volume can be chosen; empty
                    // solids are ignored.
                    if (obj is Solid s && s.Volume > maxV) { maxV = s.Volume; big = s; }
                    else if (obj is GeometryInstance gi)
                    {
                        var instGeo = gi.GetInstanceGeometry();
                        if (instGeo != null)
                        {
                            // Instance geometry is already placed by the instance transform, so
                            // its solids compare directly with top-level ones.
                            foreach (var obj2 in instGeo) if (obj2 is Solid s2 && s2.Volume > maxV) { maxV = s2.Volume; big = s2; }
                        }
                    }
                }
                return big;
            } catch { return null; }
        }

        /// <summary>
        /// Axis-aligned outline that encloses box after transform t. All eight corners are mapped
        /// because a rotation moves the extremes. A box X 0 to 1, Y 0 to 2 turned 90 degrees about
        /// Z becomes X -2 to 0, Y 0 to 1, whereas mapping only its min and max corners would give a
        /// min X of 0 above a max X of -2.
        /// </summary>
        private Outline TransformBoxOutline(Outline box, Transform t)
        {
            XYZ[] pts = new[] {
                t.OfPoint(new XYZ(box.MinimumPoint.X, box.MinimumPoint.Y, box.MinimumPoint.Z)), t.OfPoint(new XYZ(box.MaximumPoint.X, box.MinimumPoint.Y, box.MinimumPoint.Z)),
                t.OfPoint(new XYZ(box.MinimumPoint.X, box.MaximumPoint.Y, box.MinimumPoint.Z)), t.OfPoint(new XYZ(box.MaximumPoint.X, box.MaximumPoint.Y, box.MinimumPoint.Z)),
                t.OfPoint(new XYZ(box.MinimumPoint.X, box.MinimumPoint.Y, box.MaximumPoint.Z)), t.OfPoint(new XYZ(box.MaximumPoint.X, box.MinimumPoint.Y, box.MaximumPoint.Z)),
                t.OfPoint(new XYZ(box.MinimumPoint.X, box.MaximumPoint.Y, box.MaximumPoint.Z)), t.OfPoint(new XYZ(box.MaximumPoint.X, box.MaximumPoint.Y, box.MaximumPoint.Z))
            };
            return new Outline(new XYZ(pts.Min(x => x.X), pts.Min(x => x.Y), pts.Min(x => x.Z)), new XYZ(pts.Max(x => x.X), pts.Max(x => x.Y), pts.Max(x => x.Z)));
        }

        /// <summary>
        /// Same eight-corner mapping as TransformBoxOutline, with the corners taken from a
        /// BoundingBoxXYZ's Min and Max.
        /// </summary>
        private Outline TransformBoxBBox(BoundingBoxXYZ bb, Transform t)
        {
            XYZ[] pts = new[] {
                t.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z)), t.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z)),
                t.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z)), t.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z)),
                t.OfPoint(new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z)), t.OfPoint(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z)),
                t.OfPoint(new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z)), t.OfPoint(new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z))
            };
            return new Outline(new XYZ(pts.Min(x => x.X), pts.Min(x => x.Y), pts.Min(x => x.Z)), new XYZ(pts.Max(x => x.X), pts.Max(x => x.Y), pts.Max(x => x.Z)));
        }

        /// <summary>
        /// Shows one audited hole in a 3D view. It uses the same view choice and setup as
        /// IsolarGrupoNo3D, a section box padded 2 ft around the hole, and isolation of the hole
        /// together with all link instances.
        /// </summary>
        private void IsolarElemento3DAuditoria(ElementId id)
        {
            var view3D = _uidoc.ActiveView as View3D ?? new FilteredElementCollector(_doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => v.Name.Equals("3D Artemis", StringComparison.OrdinalIgnoreCase) && !v.IsTemplate);
            if (view3D == null)
            {
                using (Transaction t = new Transaction(_doc, "Criar 3D")) 
                { 
                    t.Start(); 
                    var type = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional); 
                    view3D = View3D.CreateIsometric(_doc, type.Id); 
                    try { view3D.Name = "3D Artemis"; } catch { }
                    t.Commit(); 
                }
            }
            if (_uidoc.ActiveView.Id != view3D.Id) _uidoc.ActiveView = view3D;
            using (Transaction t = new Transaction(_doc, "Isolar"))
            {
                t.Start();
                try
                {
                    view3D.ViewTemplateId = ElementId.InvalidElementId;
                    view3D.DetailLevel = ViewDetailLevel.Fine;
                    view3D.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }
                catch { } // Ignore if override fails

                if (view3D.IsTemporaryHideIsolateActive()) view3D.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                var elem = _doc.GetElement(id);
                if (elem == null) return;
                var bb = elem.get_BoundingBox(null);
                if (bb != null)
                {
                    XYZ padding = new XYZ(2.0, 2.0, 2.0);
                    view3D.SetSectionBox(new BoundingBoxXYZ { Min = bb.Min - padding, Max = bb.Max + padding });
                }
                // The isolation list is every link instance plus the hole, so linked structure
                // shows around the hole while other host elements are hidden.
                var idsToShow = new List<ElementId>(new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).ToElementIds()) { id };
                view3D.IsolateElementsTemporary(idsToShow);
                _uidoc.Selection.SetElementIds(new List<ElementId> { id });
                _uidoc.ShowElements(id);
                t.Commit();
            }
        }

        /// <summary>
        /// Checks whether an element is hidden or filtered (via visibility filters/rules)
        /// in the active view, before processing it.
        /// Conservative: returns false when visibility cannot be determined.
        /// </summary>
        private bool IsHiddenByViewFilter(Element elem)
        {
            try
            {
                if (elem == null) return false;
                View view = _uidoc?.ActiveView;
                if (view == null) return false;

                // Not a filter-hidden case if no filters are active
                ICollection<ElementId> activeFilters = null;
                // A view without filters, or one whose filters cannot be read, hides nothing by
                // filter.
                try { activeFilters = view.GetFilters(); } catch { return false; }
                if (activeFilters == null || activeFilters.Count == 0) return false;

                foreach (ElementId filterId in activeFilters)
                {
                    try
                    {
                        // Filter must be enabled
                        bool isEnabled = true;
                        // If the enabled query throws, the filter counts as enabled. If the
                        // visibility query throws, it counts as visible, and the filter is
                        // skipped.
                        try { isEnabled = view.GetIsFilterEnabled(filterId); } catch { }
                        if (!isEnabled) continue;

                        // Filter visibility must be off
                        bool filterVisible = true;
                        try { filterVisible = view.GetFilterVisibility(filterId); } catch { }
                        if (filterVisible) continue;

                        var filterElem = _doc.GetElement(filterId) as ParameterFilterElement;
                        if (filterElem == null) continue;

                        // Quick category pre-check
                        var filterCats = filterElem.GetCategories();
                        if (filterCats == null || elem.Category == null) continue;
                        // The cheap category check runs before the filter's rules are evaluated.
                        if (!filterCats.Contains(elem.Category.Id)) continue;

                        ElementFilter ef = null;
                        try { ef = filterElem.GetElementFilter(); } catch { }
                        if (ef == null) continue;

                        // PassesFilter evaluates the filter's rules on the element. The first
                        // enabled, hiding filter that matches returns true.
                        if (ef.PassesFilter(elem))
                            return true;
                    }
                    catch { }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True for the six MEP categories that the extraction sorts into pipes and fittings. The
        /// set is rebuilt on every call.
        /// </summary>
        private bool IsCategoryDrillable(BuiltInCategory cat)
        {
            var c = new HashSet<BuiltInCategory> {
                BuiltInCategory.OST_PipeCurves,
                BuiltInCategory.OST_DuctCurves,
                BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_PipeAccessory
            };
            return c.Contains(cat);
        }

        /// <summary>
        /// Marks a hole for reinforcement by switching a duct hole to a dedicated system type,
        /// whose material parameter points at an orange material when writable. Material and type
        /// are created on first use; pipe holes get no change beyond that creation.
        /// </summary>
        private void MarcarFuroReforco(ElementId id)
        {
            using (Transaction tx = new Transaction(_doc, "Marcar Reforço"))
            {
                tx.Start();
                var elem = _doc.GetElement(id);
                if (elem == null) return;

                // Find or create the "Artemis_Reforco" material
                var matName = "Artemis_Reforco";
                var reforcoMat = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Material)).Cast<Autodesk.Revit.DB.Material>().FirstOrDefault(m => m.Name == matName);
                if (reforcoMat == null)
                {
                    var matId = Autodesk.Revit.DB.Material.Create(_doc, matName);
                    reforcoMat = _doc.GetElement(matId) as Autodesk.Revit.DB.Material;
                    reforcoMat.Color = new Autodesk.Revit.DB.Color(255, 128, 0); // Orange
                    reforcoMat.Transparency = 10;
                }

                // Find or create the system type
                var sysName = "Artemis_Sys_Reforco";
                var reforcoSysType = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)).Cast<Autodesk.Revit.DB.Mechanical.MechanicalSystemType>().FirstOrDefault(s => s.Name == sysName);
                if (reforcoSysType == null)
                {
                    var baseSys = new FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Mechanical.MechanicalSystemType)).Cast<Autodesk.Revit.DB.Mechanical.MechanicalSystemType>().FirstOrDefault();
                    if (baseSys != null)
                    {
                        // Duplicated from the first mechanical system type in the document. With
                        // none present, the type stays null and the hole is left unchanged.
                        reforcoSysType = baseSys.Duplicate(sysName) as Autodesk.Revit.DB.Mechanical.MechanicalSystemType;
                        var matParam = reforcoSysType.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_MATERIAL_PARAM) ?? reforcoSysType.LookupParameter("Material");
                        if (matParam != null && !matParam.IsReadOnly) matParam.Set(reforcoMat.Id);
                    }
                }

                var duct = elem as Duct;
                if (duct != null && reforcoSysType != null)
                {
                    // A failure to set the system type parameter is ignored; the material and type
                    // created above still commit.
                    try { duct.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM).Set(reforcoSysType.Id); } catch { }
                }

                tx.Commit();
            }
        }
    }
}
