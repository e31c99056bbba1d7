/*
 * Manages color presets, reads color maps, builds a splash overlay and two button styles, and
 * inserts links into the project. Each preset command (save, update, rename, delete, export)
 * returns at once while `_exportando` is set. Otherwise it reads the on-screen colors through
 * `_MapaCoresAtual`, works through `PresetsCores`, refreshes the source list with
 * `_PopularFontesCores`, and reports the outcome in `_lblStatus`. Color text from a preset or zip
 * package goes through `_DetectarEParsearMapaCores`, which picks the cfg or the JSON parser; both
 * return a case-insensitive map of lower-case names to Revit `Color`, which `_TryMatchCor` then
 * searches by item name. `_MontarSplash` wraps the window content in a Grid so the overlay can
 * cover it, and `_EsconderSplash` only collapses it. `_AbrirGerenciadorVinculos` links .rvt files
 * in its own transaction and, for other formats, stores a native Revit command and closes the
 * windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Artemis.FrontEnd.Shared;
using Color = Autodesk.Revit.DB.Color;


namespace Artemis.FrontEnd.Exportar
{
    public abstract partial class ExportColoridoWindowBase : System.Windows.Window
    {
        // Salva as cores que estao na tela como um preset novo, com o nome
        // que o usuario der. Nao troca o que esta na tela - serve para
        // guardar uma variacao (ex.: "Obra") sem perder os originais.
        private void _SalvarPresetCores()
        {
            // While an export is running this command does nothing and shows no message.
            if (_exportando)
            {
                return;
            }
            try
            {
                System.Collections.Generic.Dictionary<string, Color> atuais = _MapaCoresAtual();
                // An empty on-screen list stops here with a status message, so no empty preset is
                // written.
                if (atuais.Count == 0)
                {
                    _lblStatus.Text = "Não há cores para salvar — a lista está vazia.";
                    return;
                }

                // The prompt starts empty; a blank or whitespace answer is taken as a cancel and
                // returns with no message.
                string nomeBruto = DialogHelper.PedirTexto("Salvar preset de cores", "Como você quer chamar este preset? Ele vai aparecer na lista “Template de cores”.", "", this);
                if (string.IsNullOrWhiteSpace(nomeBruto))
                {
                    return; // usuario desistiu
                }

                // From here on the sanitized name, not the typed text, is used for the existence
                // check, the file written, the list selection and the status text.
                string limpo = PresetsCores.Sanitizar(nomeBruto);
                if (string.IsNullOrEmpty(limpo))
                {
                    _lblStatus.Text = "Esse nome não vale como nome de arquivo.";
                    return;
                }

                // ja existe um preset com esse nome? pergunta antes de sobrescrever
                if (PresetsCores.Existe(limpo))
                {
                    // Declining returns without a status message and leaves the existing preset as
                    // it was.
                    bool sobrescrever = DialogHelper.Confirmar("Salvar preset", "Já existe um preset chamado “" + limpo + "”.\n\nSubstituir pelas cores que estão na tela agora?", "Substituir", "Cancelar", false, this);
                    if (!sobrescrever)
                    {
                        return;
                    }
                }

                // The preset is written before the list is re-populated, so `_PopularFontesCores`
                // can find and select it by the same sanitized name.
                PresetsCores.Salvar(limpo, atuais);
                _PopularFontesCores(limpo, null, false); // re-popula a lista e seleciona o preset recem-criado
                _lblStatus.Text = "Preset \"" + limpo + "\" salvo com " + atuais.Count + " cores.";
            }
            catch (Exception ex)
            {
                // A failure in the dialogs, the name cleanup or the write lands here; the list is
                // not refreshed and the window stays open.
                _lblStatus.Text = "Erro ao salvar o preset: " + ex.Message;
            }
        }


        // Atualiza o preset atual em disco com as cores que estao na tela.
        // So esta disponivel quando o preset escolhido veio de um arquivo.
        private void _AtualizarPresetAtual()
        {
            if (_exportando)
            {
                return;
            }
            // Only a source with a `CaminhoPreset` can be updated; built-in sources and a missing
            // selection return silently.
            FonteCoresItem fonte = _FonteAtual();
            if (fonte == null || string.IsNullOrEmpty(fonte.CaminhoPreset))
            {
                return; // sem arquivo associado - nada a atualizar
            }

            try
            {
                System.Collections.Generic.Dictionary<string, Color> atuais = _MapaCoresAtual();
                if (atuais.Count == 0)
                {
                    _lblStatus.Text = "Não há cores para gravar.";
                    return;
                }
                // The write goes through `NomePreset`, not `CaminhoPreset`. The list is not
                // re-populated here, so the current selection stays as it is.
                PresetsCores.Salvar(fonte.NomePreset, atuais);
                _lblStatus.Text = "Preset \"" + fonte.NomePreset + "\" atualizado com " + atuais.Count + " cores.";
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Erro ao atualizar o preset: " + ex.Message;
            }
        }


        // Renomeia o preset atual (troca o nome do arquivo no disco).
        private void _RenomearPresetAtual()
        {
            if (_exportando)
            {
                return;
            }
            // Same guard as the update: a source without a preset file has nothing to rename.
            FonteCoresItem fonte = _FonteAtual();
            if (fonte == null || string.IsNullOrEmpty(fonte.CaminhoPreset))
            {
                return;
            }

            try
            {
                // A blank answer cancels. A name equal to the current one after trimming and
                // ignoring case also returns without touching the disk.
                string novoBruto = DialogHelper.Renomear("Renomear preset de cores", fonte.NomePreset, this);
                if (string.IsNullOrWhiteSpace(novoBruto))
                {
                    return;
                }
                if (string.Equals(novoBruto.Trim(), fonte.NomePreset, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // `Renomear` receives the raw text, while the list is re-populated and selected
                // using `PresetsCores.Sanitizar`'s form of that same text.
                PresetsCores.Renomear(fonte.CaminhoPreset, novoBruto);
                string limpo = PresetsCores.Sanitizar(novoBruto);
                _PopularFontesCores(limpo, null, false);
                _lblStatus.Text = "Preset renomeado para \"" + limpo + "\".";
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Não deu para renomear: " + ex.Message;
            }
        }


        // Exclui o preset atual do disco (depois de confirmar) e volta para a Padrão.
        private void _ExcluirPresetAtual()
        {
            if (_exportando)
            {
                return;
            }
            FonteCoresItem fonte = _FonteAtual();
            if (fonte == null || string.IsNullOrEmpty(fonte.CaminhoPreset))
            {
                return;
            }

            // The confirmation is asked before the try block; cancelling returns with no status
            // change and nothing deleted.
            bool confirmar = DialogHelper.Confirmar("Excluir preset", "Excluir o preset “" + fonte.NomePreset + "”?\n\nAs cores que estão na tela NÃO mudam — some só o preset salvo. Esta ação não tem desfazer.", "Excluir", "Cancelar", true, this);
            if (!confirmar)
            {
                return;
            }

            try
            {
                // The name is copied before the file is deleted so the status message can still
                // show it afterwards.
                string nome = fonte.NomePreset;
                PresetsCores.Excluir(fonte.CaminhoPreset);
                // Passing null as the name to select leaves the choice of selection to
                // `_PopularFontesCores`.
                _PopularFontesCores(null, null, false); // ja cai na Padrão RaltaTix
                _lblStatus.Text = "Preset \"" + nome + "\" excluido. Voltei para Padrão RaltaTix.";
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Não deu para excluir: " + ex.Message;
            }
        }


        // Exporta as cores que estao na tela como um arquivo de preset
        // (.json) em qualquer lugar, para o usuario compartilhar / guardar / importar mais tarde.
        private void _ExportarPresetCores()
        {
            if (_exportando)
            {
                return;
            }
            try
            {
                System.Collections.Generic.Dictionary<string, Color> atuais = _MapaCoresAtual();
                if (atuais.Count == 0)
                {
                    _lblStatus.Text = "Não há cores para exportar — a lista está vazia.";
                    return;
                }

                // Fallback file name, used when neither a selected source name nor a document
                // title is available.
                string nomeSugerido = "Cores RaltaTix";
                // Building the suggested name must never block the export, so any failure keeps
                // the default "Cores RaltaTix".
                try
                {
                    FonteCoresItem fonte = _FonteAtual();
                    // Order of preference: the selected source's `NomePreset`, then "Cores - "
                    // plus the sanitized document title, then the fixed default above.
                    if (fonte != null && !string.IsNullOrEmpty(fonte.NomePreset))
                    {
                        nomeSugerido = fonte.NomePreset; // preset atual (ex.: Padrão RaltaTix, Obra)
                    }
                    else if (_doc != null && !string.IsNullOrEmpty(_doc.Title))
                    {
                        nomeSugerido = "Cores - " + PresetsCores.Sanitizar(_doc.Title);
                    }
                }
                catch
                {
                }


                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Title = "Exportar preset de cores";
                dlg.Filter = "Preset de cores RaltaTix (*.json)|*.json|Todos (*.*)|*.*";
                dlg.FileName = nomeSugerido + ".json";
                dlg.DefaultExt = ".json";
                // `ShowDialog` returns false or null on cancel; only a true result goes on to
                // write the file.
                if (dlg.ShowDialog(this) != true)
                {
                    return;
                }

                // The name stored inside the JSON comes from the file name the user chose, so
                // saving as "Obra.json" embeds "Obra" whatever name was suggested.
                string nomePreset = Path.GetFileNameWithoutExtension(dlg.FileName);
                string json = PresetsCores.Serializar(nomePreset, atuais);
                // `UTF8Encoding(false)` writes UTF-8 without a byte-order mark.
                File.WriteAllText(dlg.FileName, json, new UTF8Encoding(false));
                _lblStatus.Text = "Preset exportado (" + atuais.Count + " cores): " + Path.GetFileName(dlg.FileName);
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Erro ao exportar o preset: " + ex.Message;
            }
        }


        /// <summary>
        /// Finds a color for an item name in two steps: first an exact key lookup, then a scan for
        /// the first key where either string contains the other. For example, item "esgoto
        /// primario" matches key "esgoto", and item "agua" matches key "agua fria". The result
        /// depends on the map's enumeration order when several keys qualify. Returns false with a
        /// null color for a null or empty map or a blank name. The substring test is ordinal and
        /// case-sensitive, so it depends on the keys being lower-case, as both parsers store them.
        /// </summary>
        private static bool _TryMatchCor(System.Collections.Generic.Dictionary<string, Color> mapa, string nomeItem, out Color cor)
        {
            cor = null;
            if (mapa == null || mapa.Count == 0 || string.IsNullOrWhiteSpace(nomeItem))
            {
                return false;
            }
            // Lower-casing matters mainly for the substring step, because `Contains` does not
            // ignore case the way a dictionary built with `OrdinalIgnoreCase` does.
            string key = nomeItem.ToLowerInvariant();

            // 1) match exato (case-insensitive)
            if (mapa.TryGetValue(key, out cor))
            {
                return true;
            }

            // 2) match parcial (substring) - cobre casos onde o item
            //    tem sufixos a mais ou a menos que a chave do mapa.
            foreach (System.Collections.Generic.KeyValuePair<string, Color> kv in mapa)
            {
                if (string.IsNullOrWhiteSpace(kv.Key))
                {
                    continue;
                }
                if (key.Contains(kv.Key) || kv.Key.Contains(key))
                {
                    cor = kv.Value;
                    return true;
                }
            }
            return false;
        }


        // Detecta se o texto vindo do preset/pacote e JSON ou cfg e parseia
        // de acordo.
        private static System.Collections.Generic.Dictionary<string, Color> _DetectarEParsearMapaCores(string texto)
        {
            // Blank text yields an empty case-insensitive map rather than null, so callers can
            // simply check `Count`.
            if (string.IsNullOrWhiteSpace(texto))
            {
                return new System.Collections.Generic.Dictionary<string, Color>(System.StringComparer.OrdinalIgnoreCase);
            }
            // Any of the three cfg prefixes, in any case and anywhere in the text, selects the cfg
            // parser. All other text, including malformed text, goes to the JSON regex parser,
            // which then simply finds no matches.
            if (texto.IndexOf("cor_sis_", StringComparison.OrdinalIgnoreCase) >= 0 || texto.IndexOf("cor_mat_", StringComparison.OrdinalIgnoreCase) >= 0 || texto.IndexOf("cor_sigla_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return _ParsearCfgMapaCores(texto);
            }
            return _ParsearJsonMapaCores(texto);
        }


        // Parseia o JSON simples ({ "nome": "#RRGGBB", ... }) em
        // nome (lower-case) -> Color do Revit. Nao e um parser
        // generico de JSON.
        private static System.Collections.Generic.Dictionary<string, Color> _ParsearJsonMapaCores(string texto)
        {
            System.Collections.Generic.Dictionary<string, Color> mapa = new System.Collections.Generic.Dictionary<string, Color>(System.StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(texto))
            {
                return mapa;
            }
            // The pattern only accepts a quoted name followed by a quoted six-digit hex value with
            // an optional '#'. Numbers, three-digit colors and eight-digit values are skipped
            // silently. For example, "Esgoto": "#1A2B3C" becomes key "esgoto" with `Color(26, 43,
            // 60)`.
            Regex regex = new Regex("\"([^\"]+)\"\\s*:\\s*\"#?([0-9A-Fa-f]{6})\"");
            foreach (Match m in regex.Matches(texto))
            {
                // Names are trimmed and lower-cased; a later duplicate overwrites an earlier one
                // instead of throwing.
                string nome = m.Groups[1].Value.Trim().ToLowerInvariant();
                string hex = m.Groups[2].Value;
                // These conversions cannot fail, because the regex already limited the group to
                // six hex digits.
                byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                mapa[nome] = new Color(r, g, b);
            }
            return mapa;
        }


        // Parseia o formato cfg: uma linha por item no formato
        // "<chave>=#RRGGBB". Aceita o prefixo cor_sis_ ou cor_mat_ (sistemas/
        // materiais) e tambem cor_sigla_ <sigla>: a sigla e convertida
        // para o nome BR do sistema e guardada sob esse nome.
        private static System.Collections.Generic.Dictionary<string, Color> _ParsearCfgMapaCores(string texto)
        {
            System.Collections.Generic.Dictionary<string, Color> mapa = new System.Collections.Generic.Dictionary<string, Color>(System.StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(texto))
            {
                return mapa;
            }
            // Splitting on both CR and LF with `RemoveEmptyEntries` handles Windows and Unix line
            // endings and drops blank lines.
            string[] linhas = texto.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (string linha in linhas)
            {
                string l = linha.Trim();
                // A line that starts with '#' is a comment; a '#' is only accepted as part of the
                // value after the '='.
                if (string.IsNullOrEmpty(l) || l.StartsWith("#"))
                {
                    continue;
                }
                int idx = l.IndexOf('=');
                // `idx < 1` skips lines with no '=' and lines that start with '=', which would
                // have an empty key.
                if (idx < 1)
                {
                    continue;
                }
                string chave = l.Substring(0, idx).Trim();
                string valor = l.Substring(idx + 1).Trim();
                if (string.IsNullOrEmpty(valor))
                {
                    continue;
                }
                // The '#' is optional, but exactly six characters must remain after it, so "#FFF"
                // or "FF00FF80" are skipped.
                if (valor.StartsWith("#"))
                {
                    valor = valor.Substring(1);
                }
                if (valor.Length != 6)
                {
                    continue;
                }
                byte r;
                byte g;
                byte b;
                // Unlike the JSON path, the characters were not checked beforehand, so a value
                // such as "#GG0000" throws in `Convert.ToByte` and only that line is skipped.
                try
                {
                    r = Convert.ToByte(valor.Substring(0, 2), 16);
                    g = Convert.ToByte(valor.Substring(2, 2), 16);
                    b = Convert.ToByte(valor.Substring(4, 2), 16);
                }
                catch
                {
                    continue;
                }
                Color cor = new Color(r, g, b);

                // Descobre o nome conforme a chave:
                //   cor_sigla_<XXX>       -> sigla -> nome BR via mapa
                //   cor_sis_<nome BR>     -> nome direto
                //   cor_mat_<nome>        -> nome do material
                string nome = null;
                // Prefixes are matched ignoring case. A key with none of the three prefixes leaves
                // `nome` null, and the line is dropped below.
                if (chave.StartsWith("cor_sigla_", StringComparison.OrdinalIgnoreCase))
                {
                    string sigla = chave.Substring("cor_sigla_".Length);
                    string nomeSis;
                    // For example, cor_sigla_XYZ stores the color under the name found for "XYZ"
                    // in `SIGLA_TO_NOME_SIS`, or under "xyz" when that table has no entry for it.
                    if (SIGLA_TO_NOME_SIS.TryGetValue(sigla, out nomeSis))
                    {
                        nome = nomeSis;
                    }
                    else
                    {
                        nome = sigla; // sigla desconhecida? usa o que veio.
                    }
                }
                else if (chave.StartsWith("cor_sis_", StringComparison.OrdinalIgnoreCase))
                {
                    nome = chave.Substring("cor_sis_".Length);
                }
                else if (chave.StartsWith("cor_mat_", StringComparison.OrdinalIgnoreCase))
                {
                    nome = chave.Substring("cor_mat_".Length);
                }
                if (!string.IsNullOrWhiteSpace(nome))
                {
                    // Keys are trimmed and lower-cased as in the JSON parser, so maps from both
                    // formats are searched the same way by `_TryMatchCor`; a later line for the
                    // same name wins.
                    mapa[nome.Trim().ToLowerInvariant()] = cor;
                }
            }
            return mapa;
        }


        // Procura o primeiro .cfg dentro de um pacote zip e
        // parseia. Retorna mapa vazio se nao houver cfg no pacote.
        private static System.Collections.Generic.Dictionary<string, Color> _ParsearPacoteArtemisCores(string caminhoZip)
        {
            System.Collections.Generic.Dictionary<string, Color> mapa = new System.Collections.Generic.Dictionary<string, Color>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                // Only the first entry, in archive order, whose path ends in .cfg is read; every
                // other entry is ignored.
                using (System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(caminhoZip))
                {
                    foreach (System.IO.Compression.ZipArchiveEntry e in zip.Entries)
                    {
                        if (e.FullName.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
                        {
                            using (Stream s = e.Open())
                            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                            {
                                // Returning from inside the using blocks still disposes the
                                // reader, the entry stream and the archive.
                                return _ParsearCfgMapaCores(sr.ReadToEnd());
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Reached when the package has no .cfg entry, and also after any exception, which the
            // empty catch swallows; in both cases the caller gets an empty map.
            return mapa;
        }


        // Splash overlay: overlay full-window com logo + spinner
        // indeterminado para o usuario saber que esta processando.
        private void _MontarSplash()
        {
            // The overlay is a Border stretched over the whole cell; because it is added after the
            // original content in the wrapper Grid, it draws on top and takes the mouse input.
            _splashOverlay = new System.Windows.Controls.Border();
            // The background is picked from `ArtemisTheme.IsEscuro` once, when the overlay is
            // built; the brush is not tied to later theme changes.
            _splashOverlay.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)235, ArtemisTheme.IsEscuro ? (byte)14 : (byte)240, ArtemisTheme.IsEscuro ? (byte)18 : (byte)242, ArtemisTheme.IsEscuro ? (byte)32 : (byte)248)); // overlay translucido legivel nos dois
            _splashOverlay.HorizontalAlignment = HorizontalAlignment.Stretch;
            _splashOverlay.VerticalAlignment = VerticalAlignment.Stretch;
            _splashOverlay.CornerRadius = new CornerRadius(14);

            System.Windows.Controls.StackPanel stack = new System.Windows.Controls.StackPanel();
            stack.HorizontalAlignment = HorizontalAlignment.Center;
            stack.VerticalAlignment = VerticalAlignment.Center;

            System.Windows.Controls.TextBlock lblLogo = new System.Windows.Controls.TextBlock();
            lblLogo.Text = "RALTATIX";
            lblLogo.Foreground = ArtemisTheme.TextoTituloBrush;
            lblLogo.FontSize = 28;
            lblLogo.FontWeight = FontWeights.Bold;
            lblLogo.HorizontalAlignment = HorizontalAlignment.Center;
            lblLogo.Margin = new Thickness(0, 0, 0, 6);
            stack.Children.Add(lblLogo);

            System.Windows.Controls.TextBlock lblTituloJanela = new System.Windows.Controls.TextBlock();
            // `TituloJanela` is read once here, so changing it later does not change the text on
            // the splash.
            lblTituloJanela.Text = TituloJanela;
            lblTituloJanela.Foreground = ArtemisTheme.TextoDicaBrush;
            lblTituloJanela.FontSize = 13;
            lblTituloJanela.HorizontalAlignment = HorizontalAlignment.Center;
            lblTituloJanela.Margin = new Thickness(0, 0, 0, 24);
            stack.Children.Add(lblTituloJanela);

            System.Windows.Controls.ProgressBar pb = new System.Windows.Controls.ProgressBar();
            pb.IsIndeterminate = true;
            pb.Width = 280;
            pb.Height = 6;
            pb.Foreground = ArtemisTheme.AccentSecundarioBrush;
            pb.Background = ArtemisTheme.BordaBrush;
            pb.BorderThickness = new Thickness(0);
            stack.Children.Add(pb);

            System.Windows.Controls.TextBlock lblPopMsg = new System.Windows.Controls.TextBlock();
            // This message is fixed; nothing in this method updates it while loading runs.
            lblPopMsg.Text = "Coletando sistemas do modelo...";
            lblPopMsg.Foreground = ArtemisTheme.TextoCorpoBrush;
            lblPopMsg.FontSize = 11;
            lblPopMsg.HorizontalAlignment = HorizontalAlignment.Center;
            lblPopMsg.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(lblPopMsg);

            _splashOverlay.Child = stack;

            // O conteudo da janela e um Border direto, sem Grid.
            // Envolvemos: Grid > [borda original, splashOverlay Stretch].
            System.Windows.Controls.Border cardsBorder = this.Content as System.Windows.Controls.Border;
            if (cardsBorder != null)
            {
                System.Windows.Controls.Grid wrapper = new System.Windows.Controls.Grid();
                // The Grid has to replace the Content first, because that releases the Border from
                // the window; adding the Border to the Grid while it still had a parent would
                // throw.
                this.Content = wrapper;
                wrapper.Children.Add(cardsBorder);
                wrapper.Children.Add(_splashOverlay);
            }
        }


        private void _EsconderSplash()
        {
            if (_splashOverlay != null)
            {
                // Collapsing, rather than removing, the overlay frees both space and input; the
                // null check makes a call before `_MontarSplash` harmless.
                _splashOverlay.Visibility = Visibility.Collapsed;
            }
        }


        private System.Windows.Controls.Button _CriarBotaoTitleBar(string glyph, bool hoverVermelho)
        {
            // O glyph e ignorado: sempre desenha o icone vetorial de fechar.
            return _CriarBotaoTitleBarVetor(_GeomFechar(), hoverVermelho);
        }


        // Botao de title bar (46x32, sem fundo, hover vermelho no caso do fechar)
        // com icone vetorial 10x10 de traco 1.2.
        private System.Windows.Controls.Button _CriarBotaoTitleBarVetor(System.Windows.Media.Geometry icone, bool hoverVermelho = false)
        {
            // `Stretch` None draws the geometry at its own coordinates inside the 10x10 box
            // instead of scaling it, so geometries must be designed at that size.
            System.Windows.Shapes.Path icon = new System.Windows.Shapes.Path();
            icon.Data = icone;
            icon.Stroke = new SolidColorBrush(_Hex("#374151")); // secondaryText
            icon.StrokeThickness = 1.2;
            icon.Fill = System.Windows.Media.Brushes.Transparent;
            icon.Width = 10;
            icon.Height = 10;
            icon.Stretch = System.Windows.Media.Stretch.None;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.SnapsToDevicePixels = true;
            icon.StrokeStartLineCap = System.Windows.Media.PenLineCap.Round;
            icon.StrokeEndLineCap = System.Windows.Media.PenLineCap.Round;

            System.Windows.Controls.Button btn = new System.Windows.Controls.Button();
            btn.Content = icon;
            btn.Width = 46;
            btn.Height = 32;
            btn.Background = System.Windows.Media.Brushes.Transparent;
            btn.BorderThickness = new Thickness(0);
            btn.Cursor = System.Windows.Input.Cursors.Hand;
            btn.Padding = new Thickness(0);
            btn.FocusVisualStyle = null;

            // The template replaces the default button look. The outer 46x32 area stays
            // transparent, and only the centered 32x24 rounded Border shows `Background`, so the
            // hover paints a rounded shape smaller than the button. The `TemplateBinding` is what
            // lets the handlers below recolor it by setting `btn.Background`.
            string xaml = @"
<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
                 TargetType='Button'>
    <Grid Background='Transparent'>
        <Border x:Name='Bg'
                Background='{TemplateBinding Background}'
                CornerRadius='6'
                Width='32' Height='24'
                HorizontalAlignment='Center'
                VerticalAlignment='Center'/>
        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
    </Grid>
</ControlTemplate>";
            // The string is parsed on its own, so the xmlns declarations inside it are required
            // for `XamlReader.Parse` to resolve the elements.
            btn.Template = (ControlTemplate)XamlReader.Parse(xaml);

            // The brushes are created once per button and captured by the handlers. For non-close
            // buttons only the background changes on hover, and the icon stroke stays the same.
            Brush hoverBrush = hoverVermelho ? new SolidColorBrush(_Hex("#E81123")) : new SolidColorBrush(_Hex("#E5E7EB"));
            Brush normalBrush = System.Windows.Media.Brushes.Transparent;
            SolidColorBrush strokeNormal = new SolidColorBrush(_Hex("#374151"));
            SolidColorBrush strokeHoverClose = new SolidColorBrush(_Hex("#FFFFFF"));

            // Hover is handled by these events, not by template triggers, so on mouse leave any
            // background set from outside is replaced with Transparent.
            btn.MouseEnter += delegate(object s, System.Windows.Input.MouseEventArgs e) {
                btn.Background = hoverBrush;
                if (hoverVermelho)
                {
                    icon.Stroke = strokeHoverClose;
                }
            };
            btn.MouseLeave += delegate(object s, System.Windows.Input.MouseEventArgs e) {
                btn.Background = normalBrush;
                if (hoverVermelho)
                {
                    icon.Stroke = strokeNormal;
                }
            };

            return btn;
        }


        // Abre dialog de arquivo e insere o vinculo:
        //   .rvt  -> Transaction inline + RevitLinkType.Create.
        //   .ifc / .dwg / .dxf / .skp ->
        //          fecha a janela e deixa o Revit abrir o dialog nativo
        //          de vinculo via PostableCommand.
        //   .nwd / .nwc e outros -> sem comando de vinculo. Alerta dedicado.
        private void _AbrirGerenciadorVinculos()
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = "Incluir vinculo no projeto";
                dlg.Filter = "Todos os formatos suportados (*.rvt;*.ifc;*.dwg;*.dxf;*.nwd;*.nwc;*.skp)|*.rvt;*.ifc;*.dwg;*.dxf;*.nwd;*.nwc;*.skp|Modelo Revit (*.rvt)|*.rvt|Arquivo IFC (*.ifc)|*.ifc|AutoCAD (*.dwg;*.dxf)|*.dwg;*.dxf|Navisworks (*.nwd;*.nwc)|*.nwd;*.nwc|SketchUp (*.skp)|*.skp|Todos (*.*)|*.*";
                dlg.Multiselect = false;
                System.Nullable<bool> escolheu = dlg.ShowDialog();
                if (escolheu != true)
                {
                    return;
                }

                string caminho = dlg.FileName;
                // The lower-casing makes ".RVT" and ".rvt" take the same path; the `?? ""` turns a
                // null extension into an empty string, which falls through to the alert.
                string ext = (Path.GetExtension(caminho) ?? "").ToLowerInvariant();

                if (ext == ".rvt")
                {
                    // Link Revit: Transaction inline no doc do host + Create.
                    using (Transaction t = new Transaction(_doc, "RaltaTix - Incluir vinculo"))
                    {
                        t.Start();
                        try
                        {
                            ModelPath mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(caminho);
                            // `RevitLinkOptions(false)` asks for a link stored with an absolute
                            // path rather than a relative one.
                            RevitLinkOptions opt = new RevitLinkOptions(false);
                            LinkLoadResult loadRes = RevitLinkType.Create(_doc, mp, opt);
                            // An instance is placed only when `Create` returns a valid type id;
                            // otherwise the transaction still commits without placing an instance.
                            if (loadRes != null && loadRes.ElementId != ElementId.InvalidElementId)
                            {
                                RevitLinkInstance.Create(_doc, loadRes.ElementId);
                            }
                            t.Commit();
                        }
                        catch (Exception ex)
                        {
                            // It rolls back only if the transaction is still open. The method then
                            // returns, so the link list is not refreshed after a failure.
                            if (t.HasStarted() && !t.HasEnded())
                            {
                                t.RollBack();
                            }
                            DialogoAviso.Erro(this, "O projeto não foi alterado. Confira se o arquivo abre nesta versão do Revit e tente de novo.", "Não foi possível incluir o vínculo", new OpcoesAviso
                            {
                                Detalhes = ex.Message
                            });
                            return;
                        }
                    }
                    // The link list is refreshed only after the commit and outside the
                    // transaction, so it sees the new link.
                    _PopularListaVinculos();
                    return;
                }

                // For anything other than .rvt, a null command means Revit has no link command for
                // that format here, and the user gets the alert.
                PostableCommand? cmdLink = _ResolverCmdLinkPorExt(ext);
                if (cmdLink == null)
                {
                    DialogoAviso.Alerta(this, "Aqui é possível vincular arquivos .rvt, .ifc, .dwg, .dxf e .skp. Para outro formato, use o comando de vínculo do próprio Revit.", "Arquivos " + (string.IsNullOrEmpty(ext) ? "sem extensão" : ext) + " não podem ser vinculados por aqui");
                    return;
                }

                // The dialog shows the chosen path because the native dialog opens without it and
                // the user has to pick the file again.
                DialogoAviso.Info(this, "Ao fechar este aviso, esta janela se fecha e o Revit abre a janela dele para vincular arquivos " + ext + ". Lá, selecione de novo o arquivo:", "Este arquivo será vinculado pelo Revit", new OpcoesAviso
                {
                    Itens = new System.Collections.Generic.List<string>
                    {
                        caminho
                    }
                });
                // The command is not posted here; it is stored in
                // `SketchfabSession.AbrirComandoAposClose` before the windows close.
                SketchfabSession.AbrirComandoAposClose = cmdLink.Value;
                try
                {
                    // The owner window is closed first, with any error ignored and a null `Owner`
                    // skipped, and then this window.
                    Owner?.Close();
                }
                catch
                {
                }
                Close();
            }
            catch (Exception ex)
            {
                // Catches failures in the file dialog and in the non-.rvt path; a failed .rvt link
                // was already reported and returned above.
                DialogoAviso.Erro(this, "Tente de novo. Se o erro continuar, copie os detalhes e envie ao suporte do RaltaTix.", "Não foi possível incluir o vínculo", new OpcoesAviso
                {
                    Detalhes = ex.Message
                });
            }
        }


        // Mapeia extensao -> PostableCommand que abre o dialog nativo do
        // Revit para vincular esse formato. Retorna null quando o formato
        // nao tem comando de link por aqui (ex.: Navisworks).
        private static PostableCommand? _ResolverCmdLinkPorExt(string ext)
        {
            // Cases match exactly, so the extension must be lower-case and include the dot, as the
            // caller passes it. .nwd and .nwc return null just like the default.
            switch (ext)
            {
                case ".ifc":
                    return PostableCommand.LinkIFC;
                case ".dwg":
                case ".dxf":
                    return PostableCommand.LinkCAD;
                case ".nwd":
                case ".nwc":
                    return null;
                case ".skp":
                    // SketchUp usa o mesmo comando de vinculo CAD.
                    return PostableCommand.LinkCAD;
                default:
                    return null;
            }
        }


        // Botao outline roxo (borda + icone + texto na cor accent, fundo
        // de card com hover sutil).
        private System.Windows.Controls.Button _BuildBotaoOutlineRoxoComIcone(string texto, System.Windows.Media.Geometry icone)
        {
            // One brush is shared by the icon stroke, the text and the border, so all three always
            // show the same accent color.
            SolidColorBrush tinta = new SolidColorBrush(_Hex("#7355C8"));
            System.Windows.Controls.StackPanel stack = new System.Windows.Controls.StackPanel();
            stack.Orientation = System.Windows.Controls.Orientation.Horizontal;
            stack.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            System.Windows.Shapes.Path iconPath = new System.Windows.Shapes.Path();
            iconPath.Data = icone;
            iconPath.Stroke = tinta;
            iconPath.StrokeThickness = 1.6;
            iconPath.StrokeStartLineCap = System.Windows.Media.PenLineCap.Round;
            iconPath.StrokeEndLineCap = System.Windows.Media.PenLineCap.Round;
            iconPath.StrokeLineJoin = System.Windows.Media.PenLineJoin.Round;
            iconPath.Fill = System.Windows.Media.Brushes.Transparent;
            // `Stretch` Uniform scales any geometry to fit 14x14 and keeps its proportions, unlike
            // the title-bar icon, which is drawn at its native size.
            iconPath.Stretch = System.Windows.Media.Stretch.Uniform;
            iconPath.Width = 14;
            iconPath.Height = 14;
            iconPath.Margin = new System.Windows.Thickness(0, 0, 8, 0);
            iconPath.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            iconPath.SnapsToDevicePixels = true;
            stack.Children.Add(iconPath);
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = texto,
                Foreground = tinta,
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            // Theme brushes are read when the button is built; later theme changes do not reach
            // this button.
            Brush bgNormal = ArtemisTheme.FundoCardBrush;
            Brush bgHover = ArtemisTheme.BotaoOutlineFundoSutilBrush;
            Brush borderNormal = tinta;

            System.Windows.Controls.Button btn = new System.Windows.Controls.Button();
            btn.Content = stack;
            btn.Padding = new Thickness(14, 10, 14, 10);
            btn.Background = bgNormal;
            btn.BorderBrush = borderNormal;
            btn.BorderThickness = new Thickness(1);
            btn.Cursor = System.Windows.Input.Cursors.Hand;
            btn.FocusVisualStyle = null;
            btn.Template = _BotaoRoundedTemplate(12d);

            // Hover only swaps the background between the card brush and the subtle brush; the
            // border and text keep the accent color in both states.
            btn.MouseEnter += delegate(object s, System.Windows.Input.MouseEventArgs e) {
                btn.Background = bgHover;
            };
            btn.MouseLeave += delegate(object s, System.Windows.Input.MouseEventArgs e) {
                btn.Background = bgNormal;
            };
            return btn;
        }
    }
}
