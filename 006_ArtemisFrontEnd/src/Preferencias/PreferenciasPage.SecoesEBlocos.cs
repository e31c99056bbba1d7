/*
 * Builds the content of the preferences page's sections and the layout pieces they are made from.
 * Section builders write into the current target panel, which _AbrirBloco and _FecharBloco move up
 * and down a stack of panels. _AddSubtitulo opens and closes cards on its own, and a row grid lets
 * two cards sit side by side. The keys of each section are found by loading it, off screen when
 * needed, and _EsquecerChaves drops keys and rebuilds the active section. The Exportar section
 * keeps its DWG choice in a pending nullable until it is saved or restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;

using Artemis.Core;

using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Preferencias
{
    public partial class PreferenciasPage : IParteRestauravel
    {
        /// <summary>
        /// Forgets each given key in the saved values, the text, toggle and combo field maps, the
        /// extra keys and the keys marked for removal. A null collection does nothing, and null or
        /// empty keys are skipped. The active section is then rebuilt so its fields show the values
        /// that remain.
        /// </summary>
        private void _EsquecerChaves(ICollection<string> chaves)
        {
            if (chaves == null) return;
            bool esqueceuTema = false;
            foreach (string chave in chaves)
            {
                if (string.IsNullOrEmpty(chave)) continue;
                // The theme key is matched case-insensitively, so "Tema" or "TEMA" also resets the
                // theme below.
                if (string.Equals(chave, "tema", StringComparison.OrdinalIgnoreCase)) esqueceuTema = true;
                _valoresSalvos.Remove(chave);
                _textFields.Remove(chave);
                _toggleFields.Remove(chave);
                _comboFields.Remove(chave);
                _chavesExtras.Remove(chave);
                _chavesARemover.Remove(chave);
            }
            if (esqueceuTema)
                TemaAtivo = "Claro";
            // The cached disc page and selection are cleared before the rebuild, so the section
            // does not reuse them.
            _discsPagina = null;
            _discSel = null;
            _TrocarSecao(_secaoAtiva);
        }

        /// <summary>
        /// Takes the union of the keys of every section listed in SECOES and adds "tema", which
        /// belongs to no section. Sections that were never opened are built off screen by
        /// ChavesDaSecao, so the first call can build each of them once.
        /// </summary>
        public HashSet<string> ChavesDeTodasAsSecoes()
        {
            var todas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] def in SECOES)
                foreach (string chave in ChavesDaSecao(def[0]))
                    todas.Add(chave);
            todas.Add("tema");
            return todas;
        }

        public HashSet<string> ChavesDaSecao(string secao)
        {
            HashSet<string> chaves;
            // _CarregarConteudo registra as chaves assim que a seção abre; se ainda não abriu,
            // a seção é montada à parte só para registrá-las.
            if (!_chavesPorSecao.TryGetValue(secao ?? "", out chaves) || chaves.Count == 0)
            {
                // A section that has no keys yet is built off screen. The lookup is then repeated,
                // because building it is what fills _chavesPorSecao.
                _MontarSecaoFora(secao);
                _chavesPorSecao.TryGetValue(secao ?? "", out chaves);
            }
            // The caller always gets a new case-insensitive set, empty if nothing was registered,
            // so changing it never alters the registered keys.
            return chaves == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(chaves, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Monta a seção num painel à parte para registrar as chaves dela e descarta os campos
        /// criados, restaurando o estado anterior. Usado por ChavesDaSecao para conhecer as chaves
        /// de uma seção que ainda não foi aberta.
        /// </summary>
        private void _MontarSecaoFora(string secao)
        {
            // A null or empty id has nothing to build, so the page state is left as it is.
            if (string.IsNullOrEmpty(secao)) return;

            // Everything _CarregarConteudo can change is saved here: the content panel, the
            // section id, the target panel, the pending restore button, the auto-block flag, the
            // stack depth and the keys already present in each field map.
            StackPanel conteudoAntes = _conteudoArea;
            string secaoAntes = _secaoAtiva;
            Panel alvoAntes = _alvoAtual;
            Button botaoAntes = _btnRestaurarPendente;
            bool blocoAntes = _blocoAutoAberto;
            int pilhaAntes = _pilhaBlocos.Count;
            var antesTxt = new HashSet<string>(_textFields.Keys, StringComparer.OrdinalIgnoreCase);
            var antesChk = new HashSet<string>(_toggleFields.Keys, StringComparer.OrdinalIgnoreCase);
            var antesCmb = new HashSet<string>(_comboFields.Keys, StringComparer.OrdinalIgnoreCase);
            var antesExt = new HashSet<string>(_chavesExtras, StringComparer.OrdinalIgnoreCase);
            try
            {
                // A new panel that is never shown receives the built controls, so the visible page
                // does not change. With the target cleared, _Alvo writes into this panel.
                _conteudoArea = new StackPanel();
                _alvoAtual = null;
                _blocoAutoAberto = false;
                _secaoAtiva = secao;
                _CarregarConteudo(secao);
            }
            catch (Exception) { }
            finally
            {
                while (_pilhaBlocos.Count > pilhaAntes) _pilhaBlocos.Pop();
                _conteudoArea = conteudoAntes;
                _secaoAtiva = secaoAntes;
                _alvoAtual = alvoAntes;
                _btnRestaurarPendente = botaoAntes;
                _blocoAutoAberto = blocoAntes;
                // Only keys absent before the build are removed. Fields of the visible section
                // stay bound, while the throwaway section leaves no controls behind.
                foreach (string chave in _textFields.Keys.Where(k => !antesTxt.Contains(k)).ToList())
                    _textFields.Remove(chave);
                foreach (string chave in _toggleFields.Keys.Where(k => !antesChk.Contains(k)).ToList())
                    _toggleFields.Remove(chave);
                foreach (string chave in _comboFields.Keys.Where(k => !antesCmb.Contains(k)).ToList())
                    _comboFields.Remove(chave);
                foreach (string chave in _chavesExtras.Where(k => !antesExt.Contains(k)).ToList())
                    _chavesExtras.Remove(chave);
            }
        }

        /// <summary>
        /// Looks up the section id case-insensitively and returns its display title. If the title
        /// holds a double space, only the text after the first one is kept. For example, "X
        /// Vistas" gives "Vistas", and a title without a double space is just trimmed. An unknown
        /// id is returned as given, and null becomes "".
        /// </summary>
        private static string _NomeDaSecao(string id)
        {
            foreach (string[] def in SECOES)
            {
                if (!string.Equals(def[0], id, StringComparison.OrdinalIgnoreCase)) continue;
                // A definition with a null title falls back to the id itself.
                string titulo = def[1] ?? id;
                int sep = titulo.IndexOf("  ", StringComparison.Ordinal);
                return sep < 0 ? titulo.Trim() : titulo.Substring(sep + 2).Trim();
            }
            return id ?? "";
        }

        /// <summary>
        /// Builds the Exportar section as one card holding the "DWG em arquivo único" toggle, with
        /// the restore and save actions.
        /// </summary>
        private void _BuildSecaoExportar()
        {
            _AddBarraAcoes(RestaurarPadroes, Salvar);
            _AddTitulo(SECAO_EXPORTAR, "Padrões com que as janelas de exportação abrem.");

            _AddSubtitulo("Exportar Pranchas");

            // A pending unsaved choice wins over the stored default, so rebuilding the section,
            // for example after a theme change, keeps what the user ticked.
            bool dwgUnico = _dwgUnicoPendente ?? PadraoExportar.LerPadrao();
            // The CheckBox is created collapsed and holds the state for the card. Its events only
            // record the pending value, and nothing is written until _SalvarExportar runs.
            var chk = new CheckBox { IsChecked = dwgUnico, Visibility = Visibility.Collapsed };
            chk.Checked += delegate { _dwgUnicoPendente = true; };
            chk.Unchecked += delegate { _dwgUnicoPendente = false; };
            _AddCardToggle(
                "DWG em arquivo único",
                "Com DWG marcado, o Exportar Pranchas já abre com \"Gerar DWG único\" ligado: "
                    + "um arquivo só, com uma folha por prancha. Vale a partir da próxima abertura da janela; "
                    + "a escolha feita lá continua valendo até você mudar este padrão.", chk);
        }

        /// <summary>
        /// Writes the pending DWG choice to the Exportar configuration.
        /// </summary>
        private void _SalvarExportar()
        {
            // Só grava se o valor mudou.
            if (SomenteLeitura || _dwgUnicoPendente == null) return;
            // A null pending value means nothing was touched since the last save or restore.
            try
            {
                bool dwg = _dwgUnicoPendente.Value;
                var cfg = PadraoExportar.Cfg();
                // The value is compared with the current stored default, so ticking and then
                // unticking the box writes nothing.
                if (dwg != cfg.PadraoDwgUnico())
                    cfg.DefinirPadraoDwgUnico(dwg, true);
                // The pending value is cleared only after a successful write. On failure it stays,
                // so saving again retries the same choice.
                _dwgUnicoPendente = null;
            }
            catch (Exception ex)
            {
                Window jan = null;
                // If the owner window cannot be found, the alert opens with a null owner instead
                // of failing inside the error handler.
                try { jan = Window.GetWindow(_root); } catch { jan = null; }
                DialogoAviso.Alerta(jan,
                    "Tente salvar de novo. Se o erro se repetir, copie os detalhes abaixo para relatar o problema.",
                    "Não foi possível salvar o padrão do Exportar Pranchas",
                    new OpcoesAviso { Detalhes = ex.Message });
            }
        }

        /// <summary>
        /// Resets the Exportar default to its factory value. It returns false and leaves the
        /// section untouched if that fails.
        /// </summary>
        private bool _RestaurarSecaoExportar()
        {
            try
            {
                PadraoExportar.Cfg().RestaurarFabricaDwgUnico();
            }
            catch (Exception ex)
            {
                DialogHelper.Aviso("Restaurar padrões",
                    "Não foi possível gravar o padrão do Exportar Pranchas:\n" + ex.Message, true);
                return false;
            }
            // The pending value is cleared before the rebuild. The rebuilt checkbox then reads the
            // restored default through LerPadrao instead of the old choice.
            _dwgUnicoPendente = null;
            _TrocarSecao(_secaoAtiva);
            return true;
        }

        private void _BuildSecaoFamilias()
        {
            _AddBarraAcoes(RestaurarPadroes, Salvar);
            _AddTitulo("Famílias", "Nomes das famílias e símbolos usados pelo plugin.");
            _AddDica("Devem corresponder exatamente ao nome da família carregada no projeto Revit.");
            // At this point no card is open, so the separator is drawn. Inside a card it would be
            // skipped.
            _AddSeparador();

            _AddSubtitulo("Categorias de Tubulação");
            _AddDica("Categorias Revit (OST_*) usadas para filtrar elementos.");
            // Each row holds the key, the label and the OST category name, passed in that order to
            // _AddCampoTexto.
            string[][] catf =
            {
                new[] { "cat_tubos",       "Tubos",        "OST_PipeCurves" },
                new[] { "cat_conexoes",    "Conexões",     "OST_PipeFitting" },
                new[] { "cat_acessorios",  "Acessórios",   "OST_PipeAccessory" },
                new[] { "cat_pecas",       "Peças Hid.",   "OST_PlumbingFixtures" },
            };
            foreach (var cat in catf)
                _AddCampoTexto(cat[0], cat[1], cat[2]);
        }

        /// <summary>
        /// Returns the path geometry of a section's header icon. Ids are matched case-sensitively,
        /// and an unknown or null id gives null, so _AddTitulo draws the header without an icon.
        /// </summary>
        private static string _IconeDaSecao(string secao)
        {
            switch (secao ?? "")
            {
                case "Vistas":   return "M 3,4 L 19,4 L 19,18 L 3,18 Z M 3,8.5 L 19,8.5 M 8.5,8.5 L 8.5,18";
                case "Sistemas": return "M 13.5,3.5 A 4.5,4.5 0 0 0 8.2,9.2 L 3.5,14 L 6.5,17 L 11.3,12.3 A 4.5,4.5 0 0 0 17,7 L 14.2,9.8 L 11.7,7.3 Z";
                case "Familias": return ICONE_ETIQUETA;
                case "Organiz":  return "M 12,3 L 5,12.5 L 10.5,12.5 L 9.5,19 L 17,9.5 L 11.5,9.5 Z";
                case SECAO_EXPORTAR: return "M 4,12.5 L 4,19 L 18,19 L 18,12.5 M 11,15 L 11,3.5 M 7,7.5 L 11,3.5 L 15,7.5";
                case "Aparencia":
                    return "M 11,3 A 8,8 0 1 0 11,19 C 13,19 13,16.5 12,15.5 C 11,14.5 12,13 14,13 L 16,13 A 3,3 0 0 0 19,10 A 8,8 0 0 0 11,3 Z M 7,9 m -1.2,0 a 1.2,1.2 0 1,0 2.4,0 a 1.2,1.2 0 1,0 -2.4,0 M 11,6.5 m -1.2,0 a 1.2,1.2 0 1,0 2.4,0 a 1.2,1.2 0 1,0 -2.4,0 M 15,9 m -1.2,0 a 1.2,1.2 0 1,0 2.4,0 a 1.2,1.2 0 1,0 -2.4,0";
                default:         return null;
            }
        }

        /// <summary>Pincel do ícone de seção no cabeçalho: azul do tema, condicionado ao contraste.</summary>
        private static Brush _PincelIconeSecao()
        {
            // The color is chosen from the theme at call time, lighter when the theme is dark. The
            // brush is frozen, so it can no longer change and WPF can share it across threads.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                ArtemisTheme.IsEscuro ? "#50A0E6" : "#1E78C8"));
            b.Freeze();
            return b;
        }

        /// <summary>Cabeçalho da seção: ícone, título, descrição e o botão de restaurar pendente.</summary>
        private void _AddTitulo(string titulo, string descricao)
        {
            // The header has three columns: icon (auto), title and description (taking the rest)
            // and the restore button (auto).
            var cabec = new Grid();
            cabec.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            cabec.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cabec.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The icon is chosen by the active section id, not by the title text. The title
            // "Famílias" still finds the "Familias" icon this way.
            string icone = _IconeDaSecao(_secaoAtiva);
            if (!string.IsNullOrEmpty(icone))
            {
                var iconeBorda = new Border
                {
                    Width = 46, Height = 46, CornerRadius = new CornerRadius(11),
                    Background = ArtemisTheme.NavAtivoFundoBrush,
                    Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top,
                    Child = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse(icone),
                        Stroke = _PincelIconeSecao(), StrokeThickness = 1.6,
                        Fill = Brushes.Transparent,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                        Stretch = Stretch.None, Width = 22, Height = 22,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                Grid.SetColumn(iconeBorda, 0);
                cabec.Children.Add(iconeBorda);
            }

            var textos = new StackPanel();
            textos.Children.Add(new TextBlock
            {
                Text = titulo, FontSize = 20, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin = new Thickness(0, 0, 0, 5),
            });
            textos.Children.Add(new TextBlock
            {
                Text = descricao, FontSize = 12, LineHeight = 18,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 0, 0, 20),
                TextWrapping = TextWrapping.Wrap,
            });
            Grid.SetColumn(textos, 1);
            cabec.Children.Add(textos);

            // The pending restore button is used once and then cleared, so a later header does not
            // try to add it again. A WPF element can have only one parent.
            if (_btnRestaurarPendente != null)
            {
                Button bt = _btnRestaurarPendente;
                _btnRestaurarPendente = null;
                bt.VerticalAlignment = VerticalAlignment.Top;
                bt.Margin = new Thickness(16, 0, 0, 0);
                Grid.SetColumn(bt, 2);
                cabec.Children.Add(bt);
            }

            _Alvo.Children.Add(cabec);
        }

        /// <summary>
        /// Opens a card titled with the text and marks it as auto-opened. Any card opened earlier
        /// by a subtitle is closed first, so consecutive subtitles make sibling cards instead of
        /// nested ones.
        /// </summary>
        private void _AddSubtitulo(string texto)
        {
            _FecharBlocoAuto();
            _AbrirBloco(texto);
            _blocoAutoAberto = true;
        }

        /// <summary>Fecha o bloco aberto por _AddSubtitulo, se houver.</summary>
        private void _FecharBlocoAuto()
        {
            // Blocks opened explicitly with _AbrirBloco are not closed here; only the one from
            // _AddSubtitulo is.
            if (!_blocoAutoAberto) return;
            _blocoAutoAberto = false;
            _FecharBloco();
        }

        /// <summary>
        /// Adds small wrapped hint text to whatever panel is the current target, inside a card or
        /// at page level.
        /// </summary>
        private void _AddDica(string texto)
        {
            _Alvo.Children.Add(new TextBlock
            {
                Text = texto, FontSize = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
            });
        }

        private void _AddSeparador()
        {
            // The separator line is drawn only at page level. It is skipped inside any open block
            // or subtitle card.
            if (_blocoAutoAberto || _pilhaBlocos.Count > 0) return;
            _Alvo.Children.Add(new Border
            {
                Height      = 1,
                Background  = ArtemisTheme.BordaBrush,
                Margin      = new Thickness(0, 12, 0, 12),
            });
        }

        private void _AbrirBloco(string titulo = null, string dica = null)
        {
            // Opens a card with an optional plain title and hint, and no icon or subtitle.
            _AbrirBloco(titulo, dica, null, null, null);
        }

        /// <summary>
        /// Card de bloco. Com ícone e título, o título ganha um selo com o ícone na cor dada
        /// e, se houver, o subtítulo logo abaixo.
        /// </summary>
        private void _AbrirBloco(string titulo, string dica, string icone, Brush corIcone, string subtitulo)
        {
            var wrapper = new StackPanel();
            var bloco = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20, 16, 20, 18),
                Margin = new Thickness(0, 0, 0, 14),
                Child = wrapper
            };
            // While a row of blocks is open, cards fill column 0 and then column 2, with column 1
            // as the 14-pixel gap. With _colBloco stepping 0 → 2 → 4, a third card no longer fits
            // and goes to the current target instead.
            if (_linhaBlocos != null && _colBloco <= 2)
            {
                // Margin is removed and height stretched so the two cards in a row line up at the
                // row's height.
                bloco.Margin = new Thickness(0);
                bloco.VerticalAlignment = VerticalAlignment.Stretch;
                Grid.SetColumn(bloco, _colBloco);
                _linhaBlocos.Children.Add(bloco);
                _colBloco += 2;
            }
            else
            {
                _Alvo.Children.Add(bloco);
            }
            // The previous target is pushed and the new card's inner panel becomes the target.
            // Every open needs a matching _FecharBloco, or later content lands inside this card.
            _pilhaBlocos.Push(_alvoAtual);
            _alvoAtual = wrapper;

            // The icon header is used only when both an icon and a title are given. A title
            // without an icon falls back to the plain bold line below.
            if (!string.IsNullOrEmpty(icone) && !string.IsNullOrEmpty(titulo))
            {
                var topo = new Grid { Margin = new Thickness(0, 0, 0, 12) };
                topo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                topo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Brush cor = corIcone ?? ArtemisTheme.AccentBrush;
                var selo = new Border
                {
                    Width = 46, Height = 46, CornerRadius = new CornerRadius(11),
                    Background = ArtemisTheme.NavAtivoFundoBrush,
                    Margin = new Thickness(0, 0, 14, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse(icone),
                        Stroke = cor, StrokeThickness = 1.6,
                        Fill = Brushes.Transparent,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                        Stretch = Stretch.None, Width = 22, Height = 22,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                Grid.SetColumn(selo, 0);
                topo.Children.Add(selo);

                var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textos.Children.Add(new TextBlock
                {
                    Text = titulo, FontSize = 16, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                });
                if (!string.IsNullOrEmpty(subtitulo))
                {
                    textos.Children.Add(new TextBlock
                    {
                        Text = subtitulo, FontSize = 11.5,
                        Foreground = ArtemisTheme.TextoDicaBrush,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 3, 0, 0),
                    });
                }
                Grid.SetColumn(textos, 1);
                topo.Children.Add(textos);
                wrapper.Children.Add(topo);
            }
            else if (!string.IsNullOrEmpty(titulo))
            {
                wrapper.Children.Add(new TextBlock
                {
                    Text = titulo, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    Margin = new Thickness(0, 0, 0, dica == null ? 14 : 4),
                });
            }
            if (!string.IsNullOrEmpty(dica))
            {
                // Braced tokens in the hint are shown in bold through _TextoComTokens.
                var tb = _TextoComTokens(dica);
                tb.FontSize = 11.5;
                tb.LineHeight = 17;
                tb.Foreground = ArtemisTheme.TextoDicaBrush;
                tb.TextWrapping = TextWrapping.Wrap;
                tb.Margin = new Thickness(0, 0, 0, 15);
                wrapper.Children.Add(tb);
            }
        }

        /// <summary>Texto entre `{` e `}` (com as chaves) sai em negrito, na cor do corpo.</summary>
        private static TextBlock _TextoComTokens(string texto)
        {
            // Splits the text into runs, for example "Use {x} aqui" becomes "Use ", a bold "{x}"
            // and " aqui". A '{' with no '}' after it ends the scan, and the rest is added as
            // plain text. Null gives a TextBlock with no runs.
            var tb = new TextBlock();
            texto = texto ?? "";
            int i = 0;
            while (i < texto.Length)
            {
                int a = texto.IndexOf('{', i);
                // The search for '}' starts at the '{' itself, so a '}' that comes earlier stays
                // in the plain text.
                int b = a >= 0 ? texto.IndexOf('}', a) : -1;
                if (a < 0 || b < 0)
                {
                    tb.Inlines.Add(new Run(texto.Substring(i)));
                    break;
                }
                if (a > i)
                    tb.Inlines.Add(new Run(texto.Substring(i, a - i)));
                tb.Inlines.Add(new Run(texto.Substring(a, b - a + 1))
                {
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoCorpoBrush
                });
                // Scanning resumes after the closing brace. Text like "{a}{b}" therefore yields
                // two bold runs with no plain run between them.
                i = b + 1;
            }
            return tb;
        }

        private void _FecharBloco()
        {
            // With an empty stack this does nothing, so an extra close cannot throw or lose the
            // page-level target.
            if (_pilhaBlocos.Count > 0)
                _alvoAtual = _pilhaBlocos.Pop();
        }

        private void _AbrirLinhaDeBlocos()
        {
            // Two equal columns with a fixed 14-pixel gap column between them. The row is added to
            // the current target immediately, and cards are placed into it by _AbrirBloco.
            _linhaBlocos = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            _linhaBlocos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _linhaBlocos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            _linhaBlocos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The column counter restarts at 0, so the next two cards fill the row's two columns.
            _colBloco = 0;
            _Alvo.Children.Add(_linhaBlocos);
        }

        private void _FecharLinhaDeBlocos()
        {
            // Only ends the placement of cards into the row. The grid stays on the page with the
            // cards already in it.
            _linhaBlocos = null;
        }

        /// <summary>Template do combo editável do Artemis (borda/cards/texto do tema e setinha).</summary>
        internal static void _EstilizarCombo(ComboBox cmb)
        {
            // The "estilizado" tag stops a combo from being styled twice. It overwrites any other
            // Tag value, and once set it stops any later call, even after a failed parse.
            if (cmb == null || cmb.Tag as string == "estilizado") return;
            cmb.Tag = "estilizado";
            // Theme colors are read now and written into the template text. A combo styled under
            // one theme keeps those colors until it is rebuilt.
            string borda = ArtemisTheme.BordaHex;
            string borda2 = ArtemisTheme.IsEscuro ? "#3B66E0" : "#164FB7";
            string fundo = ArtemisTheme.InputFundoHex;
            string texto = ArtemisTheme.InputTextoHex;
            string seta = ArtemisTheme.IsEscuro ? "#9AA0B5" : "#6B7888";
            // The PART_ToggleButton, PART_EditableTextBox and PART_Popup names are the parts
            // ComboBox looks up in its template. The toggle is bound two-way to IsDropDownOpen so
            // clicking anywhere on the combo opens it. The IsEditable trigger swaps the read-only
            // content view for the text box.
            string xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ComboBox'>" +
                "<Grid>" +
                "  <Border x:Name='bd' Background='" + fundo + "' BorderBrush='" + borda + "' " +
                "          BorderThickness='1' CornerRadius='8'/>" +
                "  <ToggleButton x:Name='PART_ToggleButton' Focusable='False' Background='Transparent' " +
                "                BorderThickness='0' ClickMode='Press' " +
                "                IsChecked='{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}'>" +
                "    <ToggleButton.Template><ControlTemplate TargetType='ToggleButton'>" +
                "      <Border Background='Transparent'/>" +
                "    </ControlTemplate></ToggleButton.Template>" +
                "  </ToggleButton>" +
                "  <ContentPresenter x:Name='ContentSite'  IsHitTestVisible='False' " +
                "        Content='{TemplateBinding SelectionBoxItem}' " +
                "        ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}' " +
                "        Margin='11,0,30,0' VerticalAlignment='Center' HorizontalAlignment='Left'/>" +
                "  <TextBox x:Name='PART_EditableTextBox' Background='Transparent' BorderThickness='0' " +
                "        Foreground='" + texto + "' Margin='10,0,30,0' VerticalAlignment='Center' " +
                "        Visibility='Hidden' IsReadOnly='{TemplateBinding IsReadOnly}'/>" +
                "  <Path x:Name='seta' Data='M 1,1 L 5,5 L 9,1' Stroke='" + seta + "' StrokeThickness='1.5' " +
                "        StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' " +
                "        Fill='Transparent' HorizontalAlignment='Right' VerticalAlignment='Center' " +
                "        Margin='0,0,12,0' IsHitTestVisible='False'/>" +
                "  <Popup x:Name='PART_Popup' Placement='Bottom' Focusable='False' AllowsTransparency='True' " +
                "         IsOpen='{TemplateBinding IsDropDownOpen}' PopupAnimation='Fade'>" +
                "    <Border Background='" + fundo + "' BorderBrush='" + borda + "' BorderThickness='1' " +
                "            CornerRadius='8' Margin='0,4,0,0' " +
                "            MinWidth='{TemplateBinding ActualWidth}' " +
                "            MaxHeight='{TemplateBinding MaxDropDownHeight}'>" +
                "      <ScrollViewer><ItemsPresenter/></ScrollViewer>" +
                "    </Border>" +
                "  </Popup>" +
                "</Grid>" +
                "<ControlTemplate.Triggers>" +
                "  <Trigger Property='IsMouseOver' Value='True'>" +
                "    <Setter TargetName='bd' Property='BorderBrush' Value='" + borda2 + "'/></Trigger>" +
                "  <Trigger Property='IsKeyboardFocusWithin' Value='True'>" +
                "    <Setter TargetName='bd' Property='BorderBrush' Value='" + borda2 + "'/></Trigger>" +
                "  <Trigger Property='IsEditable' Value='True'>" +
                "    <Setter TargetName='PART_EditableTextBox' Property='Visibility' Value='Visible'/>" +
                "    <Setter TargetName='ContentSite' Property='Visibility' Value='Hidden'/></Trigger>" +
                "</ControlTemplate.Triggers>" +
                "</ControlTemplate>";
            try
            {
                // If parsing throws, the size, font and colors below are also not set, and the
                // combo keeps its default look.
                cmb.Template = (ControlTemplate)XamlReader.Parse(xaml);
                cmb.Height = 34;
                cmb.FontSize = 11.5;
                cmb.Foreground = ArtemisTheme.InputTextoBrush;
                cmb.BorderThickness = new Thickness(0);
                cmb.Background = Brushes.Transparent;
                cmb.Cursor = System.Windows.Input.Cursors.Hand;
            }
            catch { /* combo sem template: segue o estilo padrão */ }
        }

    }
}
