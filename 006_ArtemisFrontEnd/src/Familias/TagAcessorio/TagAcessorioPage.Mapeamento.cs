/*
 * Builds and drives parts of the pipe-accessory tag page: the detailing-method card, the tag
 * family list and its filter, the per-system or per-pipe-type mapping combos, the method selection
 * cards, and the type preview. The method card is parsed from XAML, and its named tabs and stacks
 * are kept in fields that _TrocarMetodo later restyles and shows or hides. Method choices live in
 * _metodosSelecionados, keyed by view prefix, and every click rebuilds the cards from that state.
 * _ColetarSistemasEFamilias must fill the name lists before _ConstruirCombosMapeamento reads them,
 * and _SetOrganizacao rebuilds the combos whenever the organization mode flips. A change of
 * preview type stores the chosen type, then either cancels the Revit preview or asks Revit for an
 * image of the matching symbol.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Xml;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;   // ArtemisTheme, ArtemisStyles, LayoutHelper
using Artemis.FrontEnd.Preferencias;
using WinBrushes  = System.Windows.Media.Brushes;
using WinMedia    = System.Windows.Media;
using Grid        = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Familias.TagAcessorio
{
    public partial class TagAcessorioPage : Artemis.FrontEnd.Familias.ITagPage, IPaginaReaproveitavel, IParteRestauravel
    {
        // ══════════════════════════════════════════════════════════
        //  CARD: MÉTODO DE DETALHAMENTO (tabs + cards coloridos)
        // ══════════════════════════════════════════════════════════
        private UIElement _MontarCartaoMetodoDormente()
        {
            // One tab strip of four equal star columns sits over four stacks that share a single
            // grid cell, so only the stack left Visible is seen. The first tab's colors and the
            // first stack's visibility are set here in markup and stay until the first tab click
            // restyles them.
            const string xaml = @"
<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
Background='White'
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

        <Border Grid.Row='0' Background='White'
                CornerRadius='10,10,0,0' Padding='18,14'>
            <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                <TextBlock Text='&#xE179;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                           Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                <TextBlock Text='Método de Detalhamento'
                           Foreground='#0F1B3D' FontWeight='SemiBold'
                           FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
            </StackPanel>
        </Border>

        <Border Grid.Row='1' Background='White' BorderBrush='#E5E8F0'
                BorderThickness='0,0,0,1' Padding='14,0'>
            <Grid>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='*'/>
                    <ColumnDefinition Width='*'/>
                    <ColumnDefinition Width='*'/>
                    <ColumnDefinition Width='*'/>
                </Grid.ColumnDefinitions>

                <Border Grid.Column='0' Name='btnPlantaBaixa' Cursor='Hand'
                        Background='Transparent' BorderBrush='#1E50A0' BorderThickness='0,0,0,2'
                        Padding='0,14'>
                    <TextBlock Text='Planta Baixa' FontFamily='Segoe UI' FontSize='12.5'
                               FontWeight='SemiBold' Foreground='#1E50A0' HorizontalAlignment='Center'/>
                </Border>

                <Border Grid.Column='1' Name='btnCorte' Cursor='Hand'
                        Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                        Padding='0,14'>
                    <TextBlock Text='Corte' FontFamily='Segoe UI' FontSize='12.5'
                               FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                </Border>

                <Border Grid.Column='2' Name='btnElevacao' Cursor='Hand'
                        Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                        Padding='0,14'>
                    <TextBlock Text='Elevação' FontFamily='Segoe UI' FontSize='12.5'
                               FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                </Border>

                <Border Grid.Column='3' Name='btnVista3D' Cursor='Hand'
                        Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                        Padding='0,14'>
                    <TextBlock Text='Vista 3D' FontFamily='Segoe UI' FontSize='12.5'
                               FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                </Border>
            </Grid>
        </Border>

        <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto' Padding='14,12'>
            <Grid>
                <StackPanel Name='stackPlantaBaixa' Visibility='Visible'/>
                <StackPanel Name='stackCorte' Visibility='Collapsed'/>
                <StackPanel Name='stackElevacao' Visibility='Collapsed'/>
                <StackPanel Name='stackVista3D' Visibility='Collapsed'/>
            </Grid>
        </ScrollViewer>
    </Grid>
</Border>";
            // The theme is applied to the markup text before parsing, so the parsed card already
            // carries theme values.
            var card = (FrameworkElement)XamlReader.Load(
                XmlReader.Create(new StringReader(ArtemisStyles.AplicarTema(xaml))));

            // Each named element is looked up in the parsed card and kept in a field;
            // _TrocarMetodo restyles and shows or hides these fields later.
            _btnPlantaBaixa = _FindName<Border>(card, "btnPlantaBaixa");
            _btnCorte = _FindName<Border>(card, "btnCorte");
            _btnElevacao = _FindName<Border>(card, "btnElevacao");
            _btnVista3D = _FindName<Border>(card, "btnVista3D");
            _stackPlantaBaixa = _FindName<StackPanel>(card, "stackPlantaBaixa");
            _stackCorte = _FindName<StackPanel>(card, "stackCorte");
            _stackElevacao = _FindName<StackPanel>(card, "stackElevacao");
            _stackVista3D = _FindName<StackPanel>(card, "stackVista3D");

            // These prefixes ("Planta", "Corte", "Elevacao", "Vista3D") are the keys of
            // _metodosSelecionados and the values that GetMetodosSelecionados expects; they differ
            // from the tab keys given to _TrocarMetodo below.
            _PreencherCardsMetodo(_stackPlantaBaixa, "Planta");
            _PreencherCardsMetodo(_stackCorte, "Corte");
            _PreencherCardsMetodo(_stackElevacao, "Elevacao");
            _PreencherCardsMetodo(_stackVista3D, "Vista3D");

            // Handlers are attached only to tabs that were found, so a missing name leaves that
            // tab unclickable instead of throwing.
            if (_btnPlantaBaixa != null) _btnPlantaBaixa.MouseLeftButtonDown += (s, e) => _TrocarMetodo("PlantaBaixa");
            if (_btnCorte != null) _btnCorte.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Corte");
            if (_btnElevacao != null) _btnElevacao.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Elevacao");
            if (_btnVista3D != null) _btnVista3D.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Vista3D");

            return card;
        }

        // ══════════════════════════════════════════════════════════
        //  LISTA DE FAMÍLIAS
        // ══════════════════════════════════════════════════════════
        private void _PreencherListaFamilias()
        {
            // Items are added to whatever the list already holds; nothing is cleared here, unlike
            // in _FiltrarLista.
            if (_lstFamilias == null) return;
            foreach (var fam in _familias)
            {
                // Families with no first symbol id are skipped, because the category test needs
                // the symbol element.
                if (fam.PrimeiroSimboloId == null) continue;
                var famAlvo = _doc.GetElement(fam.PrimeiroSimboloId) as FamilySymbol;
                // Only families whose first symbol passes ServeNaAba for pipe-accessory tags
                // appear; the same test is repeated in _FiltrarLista so filtering never shows
                // families this list would hide.
                if (!TagMulticategoriaRevit.ServeNaAba(famAlvo, BuiltInCategory.OST_PipeAccessoryTags)) continue;
                _lstFamilias.Items.Add(fam.Nome);
            }
        }

        /// <summary>
        /// Rebuilds the family list from _familias with a case-insensitive substring match on the
        /// name, then tries to select the item that was selected before.
        /// </summary>
        private void _FiltrarLista(string filtro)
        {
            if (_lstFamilias == null || _familias == null) return;
            // The selection is captured as text before the clear, because clearing the items drops
            // the selection.
            var selecionado = _lstFamilias.SelectedItem?.ToString();
            _lstFamilias.Items.Clear();

            // The filter is trimmed and lowercased once; for example " Reg " becomes "reg" and
            // matches a family named "TAG-Registro". A null or blank filter shows every family
            // that passes the category test.
            string f = (filtro ?? "").Trim().ToLowerInvariant();
            foreach (var fam in _familias)
            {
                if (fam.PrimeiroSimboloId == null) continue;
                FamilySymbol famAlvo2 = null;
                // A failed element lookup leaves the symbol null and lets ServeNaAba decide on the
                // null value instead of stopping the whole rebuild.
                try { famAlvo2 = _doc.GetElement(fam.PrimeiroSimboloId) as FamilySymbol; } catch { }
                if (!TagMulticategoriaRevit.ServeNaAba(famAlvo2, BuiltInCategory.OST_PipeAccessoryTags)) continue;

                if (!string.IsNullOrEmpty(f))
                    if (!(fam.Nome ?? "").ToLowerInvariant().Contains(f)) continue;

                _lstFamilias.Items.Add(fam.Nome);
            }

            // The old selection is restored by exact text match on the first equal item; if the
            // filter hid it, the list ends with no selection.
            if (!string.IsNullOrEmpty(selecionado))
            {
                for (int i = 0; i < _lstFamilias.Items.Count; i++)
                {
                    if (_lstFamilias.Items[i]?.ToString() == selecionado)
                    {
                        _lstFamilias.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        // ══════════════════════════════════════════════════════════
        //  ORGANIZAÇÃO (Por Sistema / Por Família)
        // ══════════════════════════════════════════════════════════
        private void _ColetarSistemasEFamilias()
        {
            // Sistemas de tubulação
            try
            {
                // Piping system type names are sorted with the default string comparer; any
                // exception leaves an empty list, so the mapping shows its "none found" message
                // instead of failing.
                _sistemasProjeto = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType))
                    .Cast<Autodesk.Revit.DB.Plumbing.PipingSystemType>()
                    .Select(s => s.Name)
                    .OrderBy(n => n)
                    .ToList();
            }
            catch { _sistemasProjeto = new List<string>(); }

            // Tipos de tubo
            try
            {
                // Pipe type names are collected the same way for the "Por Família" mode; both
                // lists must be filled before _ConstruirCombosMapeamento runs, since it reads
                // Count from one of them.
                _familiasTuboProjeto = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipeType))
                    .Cast<Autodesk.Revit.DB.Plumbing.PipeType>()
                    .Select(t => t.Name)
                    .OrderBy(n => n)
                    .ToList();
            }
            catch { _familiasTuboProjeto = new List<string>(); }
        }

        /// <summary>
        /// Rebuilds the mapping panel from scratch: a title, then for each system or pipe type name
        /// a header, a separator and one combo row per entry in SENTIDOS.
        /// </summary>
        private void _ConstruirCombosMapeamento()
        {
            if (_stackMapeamento == null) return;
            _stackMapeamento.Children.Clear();
            // _cmbDisc is cleared with the panel so it only holds combos that are on screen.
            _cmbDisc.Clear();

            // _orgModoSistema chooses the source list and all texts; _SetOrganizacao sets the flag
            // before calling here.
            var lista = _orgModoSistema ? _sistemasProjeto : _familiasTuboProjeto;
            var titulo = _orgModoSistema ? "Mapeamento: Sistema -> Tipo da Família" : "Mapeamento: Família de Tubo -> Tipo da Família";

            _stackMapeamento.Children.Add(Artemis.FrontEnd.Shared.LayoutHelper.MakeSectionLabel(titulo));

            if (lista.Count == 0)
            {
                _stackMapeamento.Children.Add(new TextBlock
                {
                    Text = _orgModoSistema ? "Nenhum sistema de tubulação encontrado no projeto." : "Nenhuma família de tubulação encontrada no projeto.",
                    FontSize = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    FontStyle = FontStyles.Italic,
                    Margin = new Thickness(0, 8, 0, 0)
                });
                // With no names, only the title and the message are shown, and _cmbDisc stays
                // empty.
                return;
            }

            foreach (var disc in lista)
            {
                _stackMapeamento.Children.Add(new TextBlock
                {
                    Text = disc,
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    Margin = new Thickness(0, 10, 0, 2)
                });
                _stackMapeamento.Children.Add(new Border
                {
                    Height = 1, Background = ArtemisTheme.BordaBrush,
                    Margin = new Thickness(0, 0, 0, 4)
                });

                foreach (var sentido in SENTIDOS)
                {
                    // The key joins name and direction with a pipe; a system "AF" with a direction
                    // "Sobe" gives "AF|Sobe". If two names in the list are equal, both rows appear
                    // but the dictionary keeps only the later combo under that key.
                    var chave = disc + "|" + sentido;
                    var linha = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(16, 3, 0, 0)
                    };

                    linha.Children.Add(new TextBlock
                    {
                        Text = sentido, Width = 60, FontSize = 11,
                        Foreground = ArtemisTheme.TextoDicaBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0)
                    });

                    // Combos start empty and disabled; nothing here fills them, and
                    // _SetOrganizacao calls _RefreshMapeamento right after building them.
                    var cmb = new ComboBox { Width = 250, IsEnabled = false, FontSize = 11 };
                    _cmbDisc[chave] = cmb;
                    // Every mapping change triggers a preview refresh.
                    cmb.SelectionChanged += (s, e) => _RefreshPrevia();

                    linha.Children.Add(cmb);
                    _stackMapeamento.Children.Add(linha);
                }
            }

            _stackMapeamento.Children.Add(Artemis.FrontEnd.Shared.LayoutHelper.MakeDica(
                "Selecione 'Nenhum' para ignorar um sentido.\nCada sistema/família pode ter tipos diferentes para Sobe, Passa e Desce."));
        }

        // ══════════════════════════════════════════════════════════
        //  CARDS DO MÉTODO (multi)
        // ══════════════════════════════════════════════════════════
        private void _PreencherCardsMetodo(StackPanel stack, string prefixo)
        {
            // The selection set for a prefix is created on first use, so each prefix holds its own
            // choices from zero to all five methods.
            if (stack == null) return;
            if (!_metodosSelecionados.ContainsKey(prefixo))
                _metodosSelecionados[prefixo] = new HashSet<string>();

            // The five methods, with the icon, description and accent color each card shows; the
            // name is what the selection set stores.
            var metodos = new[]
            {
                new { Nome="Coluna",  Icone="⇓",  Desc="Tags uma abaixo da outra em ordem vertical.", CorAcento="#3A6FCC" },
                new { Nome="Linha",   Icone="⇒",  Desc="Tags uma ao lado da outra, alinhadas acima.",  CorAcento="#2A8A50" },
                new { Nome="Split",   Icone="⇌",  Desc="Duas colunas, uma em cada lado do grupo.",     CorAcento="#C07010" },
                new { Nome="Cascata", Icone="⇣⇣", Desc="Compacta, alternando altura e distância.",     CorAcento="#8040A0" },
                new { Nome="Escalonado", Icone="↗", Desc="Escada diagonal compacta.", CorAcento="#5A8A50" }
            };

            // Every call clears and redraws all five cards from the set, so the visuals always
            // match _metodosSelecionados instead of being patched card by card.
            stack.Children.Clear();
            foreach (var m in metodos)
            {
                // ativo drives every color choice below: an active card gets its accent border at
                // thickness 2, a filled icon and a visible check mark, while an inactive one gets
                // theme borders at thickness 1.
                bool ativo = _metodosSelecionados[prefixo].Contains(m.Nome);

                var card = new Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(12, 10, 12, 10),
                    Background = ativo
                        ? (ArtemisTheme.IsEscuro ? ArtemisTheme.NavAtivoFundoBrush : new SolidColorBrush((WinMedia.Color)WinMedia.ColorConverter.ConvertFromString("#EEF3FF")))
                        : ArtemisTheme.FundoCardBrush,
                    BorderBrush = ativo
                        ? new SolidColorBrush((WinMedia.Color)WinMedia.ColorConverter.ConvertFromString(m.CorAcento))
                        : ArtemisTheme.BordaBrush,
                    BorderThickness = ativo ? new Thickness(2) : new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                var grid = new Grid();
                // Three columns: fixed 52 for the icon, star width for name and description, fixed
                // 28 for the check box.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

                var iconBorder = new Border
                {
                    Width = 40, Height = 40, CornerRadius = new CornerRadius(8),
                    Background = ativo
                        ? new SolidColorBrush((WinMedia.Color)WinMedia.ColorConverter.ConvertFromString(m.CorAcento))
                        : (ArtemisTheme.IsEscuro ? ArtemisTheme.BordaBrush : new SolidColorBrush((WinMedia.Color)WinMedia.ColorConverter.ConvertFromString("#E8EAF4"))),
                    VerticalAlignment = VerticalAlignment.Center
                };
                iconBorder.Child = new TextBlock
                {
                    Text = m.Icone, FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = ativo ? WinBrushes.White : ArtemisTheme.TextoCorpoBrush
                };
                Grid.SetColumn(iconBorder, 0);
                grid.Children.Add(iconBorder);

                var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) };
                textPanel.Children.Add(new TextBlock
                {
                    Text = m.Nome, FontWeight = FontWeights.SemiBold, FontSize = 12,
                    Foreground = ativo
                        ? new SolidColorBrush((WinMedia.Color)WinMedia.ColorConverter.ConvertFromString(m.CorAcento))
                        : ArtemisTheme.TextoTituloBrush
                });
                textPanel.Children.Add(new TextBlock
                {
                    Text = m.Desc, FontSize = 10,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
                });
                Grid.SetColumn(textPanel, 1);
                grid.Children.Add(textPanel);

                var checkBorder = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(4),
                    Background = ativo
                        ? new SolidColorBrush((WinMedia.Color)WinMedia.ColorConverter.ConvertFromString(m.CorAcento))
                        : WinBrushes.Transparent,
                    BorderBrush = ativo
                        ? new SolidColorBrush((WinMedia.Color)WinMedia.ColorConverter.ConvertFromString(m.CorAcento))
                        : ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(2),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "✓", FontSize = 13, FontWeight = FontWeights.Bold,
                        Foreground = WinBrushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Visibility = ativo ? Visibility.Visible : Visibility.Collapsed
                    }
                };
                Grid.SetColumn(checkBorder, 2);
                grid.Children.Add(checkBorder);

                card.Child = grid;

                // Name, prefix and stack are copied into locals so each handler toggles its own
                // card's entry.
                var captNome = m.Nome;
                var captPrefixo = prefixo;
                var captStack = stack;
                // A click toggles the method in the prefix's set (adds if missing, removes if
                // present) and then redraws the whole stack, which replaces this card and its
                // handler.
                card.MouseLeftButtonDown += (ss, ee) =>
                {
                    var hs = _metodosSelecionados[captPrefixo];
                    if (hs.Contains(captNome)) hs.Remove(captNome); else hs.Add(captNome);
                    _PreencherCardsMetodo(captStack, captPrefixo);
                };

                stack.Children.Add(card);
            }
        }

        /// <summary>
        /// Returns the set that _metodosSelecionados holds, so changes by the caller affect the
        /// cards' state; an unknown prefix gets a new empty set that is not stored.
        /// </summary>
        public HashSet<string> GetMetodosSelecionados(string prefixo)
        {
            return _metodosSelecionados.ContainsKey(prefixo)
                ? _metodosSelecionados[prefixo]
                : new HashSet<string>();
        }

        /// <summary>
        /// Switches between organizing by piping system (true) and by pipe type (false): it
        /// recolors both toggle buttons, then rebuilds the combos and refreshes the mapping.
        /// </summary>
        private void _SetOrganizacao(bool porSistema)
        {
            // If either button is missing, the method returns before the mode flag changes, so the
            // flag and the combos stay in step.
            if (_btnOrgSistema == null || _btnOrgFamilia == null) return;
            _orgModoSistema = porSistema;

            if (porSistema)
            {
                // The casts assume each toggle button's child is a TextBlock; the chosen button
                // gets the secondary accent and the other the border brush.
                _btnOrgSistema.Background = ArtemisTheme.AccentSecundarioBrush;
                ((TextBlock)_btnOrgSistema.Child).Foreground = ArtemisTheme.TextoSobreAcentoBrush;
                _btnOrgFamilia.Background = ArtemisTheme.BordaBrush;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = ArtemisTheme.TextoCorpoBrush;
            }
            else
            {
                _btnOrgFamilia.Background = ArtemisTheme.AccentSecundarioBrush;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = ArtemisTheme.TextoSobreAcentoBrush;
                _btnOrgSistema.Background = ArtemisTheme.BordaBrush;
                ((TextBlock)_btnOrgSistema.Child).Foreground = ArtemisTheme.TextoCorpoBrush;
            }

            // The combos must be rebuilt before the mapping refresh, since the rebuild replaces
            // every entry in _cmbDisc.
            _ConstruirCombosMapeamento();
            _RefreshMapeamento();
        }

        // ══════════════════════════════════════════════════════════
        //  TROCAR TABS DO MÉTODO
        // ══════════════════════════════════════════════════════════
        private void _TrocarMetodo(string metodo)
        {
            // First every tab is reset to transparent with nav text color and every stack
            // collapsed, then only the requested pair is styled and shown.
            foreach (var btn in new[] { _btnPlantaBaixa, _btnCorte, _btnElevacao, _btnVista3D })
            {
                if (btn == null) continue;
                btn.Background = WinBrushes.Transparent;
                btn.BorderBrush = WinBrushes.Transparent;
                if (btn.Child is TextBlock tb) tb.Foreground = ArtemisTheme.NavTextoBrush;
            }
            if (_stackPlantaBaixa != null) _stackPlantaBaixa.Visibility = Visibility.Collapsed;
            if (_stackCorte != null) _stackCorte.Visibility = Visibility.Collapsed;
            if (_stackElevacao != null) _stackElevacao.Visibility = Visibility.Collapsed;
            if (_stackVista3D != null) _stackVista3D.Visibility = Visibility.Collapsed;

            Border ativoBtn = null;
            StackPanel ativoStack = null;
            // Keys are "PlantaBaixa", "Corte", "Elevacao" and "Vista3D"; any other value leaves
            // all tabs unstyled and all stacks collapsed.
            switch (metodo)
            {
                case "PlantaBaixa": ativoBtn = _btnPlantaBaixa; ativoStack = _stackPlantaBaixa; break;
                case "Corte": ativoBtn = _btnCorte; ativoStack = _stackCorte; break;
                case "Elevacao": ativoBtn = _btnElevacao; ativoStack = _stackElevacao; break;
                case "Vista3D": ativoBtn = _btnVista3D; ativoStack = _stackVista3D; break;
            }

            if (ativoBtn != null)
            {
                // The active tab gets the tab-active background and a secondary-accent bottom
                // border, the 2-pixel bottom edge set in the XAML.
                ativoBtn.Background = ArtemisTheme.TabAtivoFundoBrush;
                ativoBtn.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                if (ativoBtn.Child is TextBlock tb) tb.Foreground = ArtemisTheme.TextoTituloBrush;
            }
            if (ativoStack != null) ativoStack.Visibility = Visibility.Visible;
        }

        // ══════════════════════════════════════════════════════════
        //  PREVIEW (dropdown de tipo)
        // ══════════════════════════════════════════════════════════
        private void _OnPreviewTipoChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs only with a family chosen and a type selected in the preview combo.
            if (_famSelecionada == null || _cmbPreviewTipo?.SelectedItem == null) return;
            string tipoSelecionado = _cmbPreviewTipo.SelectedItem.ToString();

            // When _suppressTipoPersist is set, the selection is shown without being saved;
            // otherwise "-- Nenhum --" is saved as an empty string and any other type name as is.
            if (!_suppressTipoPersist)
            {
                string tipoParaSalvar = tipoSelecionado == "-- Nenhum --" ? "" : tipoSelecionado;
                _tipoSalvoCfg = tipoParaSalvar;
                _SalvarTipoPadrao(tipoParaSalvar);
            }

            // Saving above happens even when there is no preview image; only the preview steps
            // need _imgPreview.
            if (_imgPreview == null) return;

            // When the embedded preview is in use, any pending Revit preview for this image is
            // cancelled and no Revit image is requested.
            if (_MostrarPreviaEmbutida()) { PreviaMotor.CancelarNaJanela(_imgPreview, "TagAcessorio: previa vetorial"); return; }

            // "-- Nenhum --" previews the family's first symbol instead of a named type.
            if (tipoSelecionado == "-- Nenhum --")
            {
                _PedirPreviaDoRevit(_famSelecionada.PrimeiroSimboloId);
                return;
            }

            try
            {
                var fam = _doc.GetElement(_famSelecionada.PrimeiroSimboloId) as FamilySymbol;
                if (fam?.Family == null) return;

                // The family's symbols are scanned for the first whose type name equals the
                // selected text, and that symbol's preview is requested.
                foreach (var sid in fam.Family.GetFamilySymbolIds())
                {
                    var sym = _doc.GetElement(sid) as FamilySymbol;
                    if (sym == null) continue;
                    if (sym.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME)?.AsString() != tipoSelecionado) continue;
                    _PedirPreviaDoRevit(sid);
                    return;
                }
            }
            catch { }

            // Reached when no symbol matched or a lookup failed; the pending preview is cancelled
            // with a reason text.
            PreviaMotor.CancelarNaJanela(_imgPreview, "TagAcessorio: tipo nao encontrado");
        }

        /// <summary>
        /// Asks Revit for a symbol preview and puts the returned image into _imgPreview.
        /// </summary>
        private void _PedirPreviaDoRevit(Autodesk.Revit.DB.ElementId simboloId)
        {
            // While the Edit action runs, its family document stays open, so the request is
            // skipped and a line is logged.
            if (EditarFamiliaAction.EmCurso)
            {
                DiagAba.Linha("   previa TagAcessorio: pedido PULADO - dentro do botao Editar (o documento dele fica aberto)");
                return;
            }
            // Fecha a família que o botão Editar deixara aberta antes de pedir a prévia.
            EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
            // The callback checks _imgPreview again because the image can be gone by the time the
            // preview arrives.
            PreviaMotor.PedirDoRevit("TagAcessorio", _imgPreview, _doc, simboloId, false,
                img => {
                    if (_imgPreview == null) return;
                    // StretchDirection Both lets the image scale up as well as down to fill the
                    // control.
                    _imgPreview.StretchDirection = System.Windows.Controls.StretchDirection.Both;
                    _imgPreview.Source = img;
                });
        }
    }
}
