using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        private FrameworkElement _PadLinhaRenomear(ResultadoDeRegra x)
        {
            var id = x.Vista.VistaId;
            var g = _PadLinhaGrade();
            g.Tag = "pad-linha:" + id;
            g.MinHeight = 22;
            var sel = new CheckBox
            {
                IsChecked = _padMarcados.Contains(id),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "pad-marca:" + id
            };
            // The shared CheckBox style is applied only when the window resource exists, otherwise
            // the default look stays.
            var selEstilo = _window?.TryFindResource(typeof(CheckBox)) as Style;
            if (selEstilo != null) sel.Style = selEstilo;
            sel.Checked += (s, e) => { _padMarcados.Add(id); _PadAtualizarContaRenomear(); };
            sel.Unchecked += (s, e) => { _padMarcados.Remove(id); _PadAtualizarContaRenomear(); };
            g.Children.Add(sel);

            void Celula(string t, int c, Brush cor)
            {
                var tb = new TextBlock
                {
                    Text = t, FontSize = 10.5, FontFamily = M_FONTE, Foreground = cor,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0),
                    ToolTip = t
                };
                Grid.SetColumn(tb, c);
                g.Children.Add(tb);
            }
            Celula(string.IsNullOrEmpty(x.Vista.NumeroPrancha) ? "—" : x.Vista.NumeroPrancha, 1,
                ArtemisTheme.TextoDicaBrush);
            Celula(x.Vista.Nome, 2, ArtemisTheme.TextoCorpoBrush);
            // Antes ora sem título: a mesma régua do título da vista, diferenciando o facultativo com cor e realce.
            Celula(string.IsNullOrWhiteSpace(x.Antes) ? "sem título" : x.Antes, 3,
                string.IsNullOrWhiteSpace(x.Antes) ? ArtemisTheme.TextoDicaBrush : ArtemisTheme.TextoCorpoBrush);
            var fica = new TextBlock
            {
                Text = x.Depois, FontSize = 10.5, FontFamily = M_FONTE,
                FontWeight = x.Muda ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = x.Muda ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.IBeam,
                ToolTip = "Clique para escrever à mão", Background = Brushes.Transparent,
                Tag = "pad-fica:" + id
            };
            fica.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the click handled keeps the row from treating it as its own click.
                e.Handled = true;
                var caixa = _CaixaDialogo(x.Depois, 22, false);
                caixa.FontSize = 10.5;
                caixa.Tag = "pad-fica-caixa:" + id;
                caixa.Padding = new Thickness(4, 0, 4, 0);
                Grid.SetColumn(caixa, 4);
                // The text block is swapped out for the edit box in the same column 4, and the
                // redraw in fim brings back a fresh row.
                g.Children.Remove(fica);
                g.Children.Add(caixa);
                Action fim = () =>
                {
                    // Both Escape and the LostFocus that follows the redraw call fim, so clearing
                    // Tag makes the second call do nothing. Without it, the manual title would be
                    // stored and the list redrawn twice.
                    if (caixa.Tag == null) return;       // já saiu uma vez
                    caixa.Tag = null;
                    _padManual[id] = caixa.Text ?? "";
                    _PadDesenharRenomear();
                };
                caixa.LostFocus += (a, b) => fim();
                caixa.KeyDown += (a, b) => { if (b.Key == System.Windows.Input.Key.Escape) { b.Handled = true; fim(); } };
                caixa.Focus(); caixa.SelectAll();
            };
            Grid.SetColumn(fica, 4);
            g.Children.Add(fica);
            // O botão só aparece no que diverge de verdade.
            if (x.Muda)
            {
                var r = _BotaoPill("Renomear", false, null, ESCALA_MAX);
                r.Padding = new Thickness(6, 0, 6, 0);
                r.Tag = "pad-um:" + id;
                r.Height = 20;
                // Only this row is renamed, through the same path as a batch rename.
                r.Click += (s, e) => _PadRenomearVistas(new[] { x });
                Grid.SetColumn(r, 5);
                g.Children.Add(r);
            }
            return g;
        }

        private void _PadAtualizarContaRenomear()
        {
            if (_padContaRenomear == null) return;
            var linhas = _PadLinhasRenomear();
            // The counts are all views, the filtered ones, the checked ones, and the rows whose
            // proposed title differs.
            _padContaRenomear.Text = (_padFiltrados?.Count ?? 0) + " de " + linhas.Count + " vistas · " + _padMarcados.Count + " selecionadas · " + linhas.Count(x => x.Muda) + " mudariam";
        }

        private void _PadSubstituir()
        {
            var de = _padBuscar?.Text ?? "";
            // An empty search text is refused, since it would match everywhere.
            if (de.Length == 0) { _padAviso.Text = "Digite o texto a buscar."; return; }
            if (_padMarcados.Count == 0) { _padAviso.Text = "Selecione as vistas."; return; }
            var para = _padSubstituir?.Text ?? "";
            int trocadas = 0;
            foreach (var x in _PadLinhasRenomear().Where(y => _padMarcados.Contains(y.Vista.VistaId)))
            {
                var txt = x.Depois ?? "";
                // The match ignores case, but the replacement is inserted exactly as typed.
                int i = txt.IndexOf(de, StringComparison.OrdinalIgnoreCase);
                // Rows without a match are skipped, so they keep their current title and are not
                // counted in trocadas.
                if (i < 0) continue;
                // The next search starts after the inserted text, so a replacement that contains
                // the search text cannot loop forever. For example, de "a" and para "aa" on "ab"
                // gives "aab", and the search resumes at index 2.
                while (i >= 0) { txt = txt.Substring(0, i) + para + txt.Substring(i + de.Length); i = txt.IndexOf(de, i + para.Length, StringComparison.OrdinalIgnoreCase); }
                // The result is stored as a manual title, so it outranks the rule-proposed title
                // until the user edits it again.
                _padManual[x.Vista.VistaId] = txt; trocadas++;
            }
            _padAviso.Text = trocadas + (trocadas == 1 ? " título trocado" : " títulos trocados") + " na lista. Falta Renomear.";
            _PadDesenharRenomear();
        }

        /// <summary>
        /// Registra como edição pendente o título de cada vista que muda, um por um, pelo mesmo caminho de uma mudança de título na mão.
        /// Devolve quantas vistas foram registradas.
        /// </summary>
        private int _PadRenomearVistas(IEnumerable<ResultadoDeRegra> linhas)
        {
            int n = 0;
            // A snapshot is taken first because _padVistas is reassigned and recalculated below,
            // and linhas may be built from it.
            foreach (var x in linhas.Where(y => y.Muda).ToList())
            {
                // A view with no item on the screen is skipped and does not count in n.
                var item = _ItemDaVista(x.Vista.VistaId); if (item == null) continue;
                // The current project value is passed along, so the edit goes through the same
                // path as typing a title by hand.
                _edicao.EditarCampoDaVista(x.Vista.VistaId, "titulo", (x.Depois ?? "").Trim(), _ValorDaVistaNoProjeto(x.Vista.VistaId, "titulo"), item.Name);
                n++;
            }
            // The views are reloaded before recalculating, so the rows reflect the pending titles
            // just registered.
            _padVistas = _VistasParaTitulo();
            _PadRecalcular(); _DepoisDeEditar(false, true); _RemontarPopupTitulo();
            if (_padAviso != null) _padAviso.Text = n + (n == 1 ? " título pendente" : " títulos pendentes") + " até Aplicar no Revit.";
            return n;
        }

        // Salvar grava as regras de sigla e de título de uma vez. Fora do modo só do projeto, tira do plano as cópias do projeto.
        private void _PadSalvar()
        {
            var lote = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { { CHAVE_REGRAS_SIGLA, RegraDePadrao.SerializarLista(_padSiglas) }, { CHAVE_REGRAS_TITULO, RegraDePadrao.SerializarLista(_padTitulos) } };

            try
            {
                // If this throws, the project copies are left in the plan and the message shows
                // the failure.
                _GravarPadroes(lote, _padSoProjeto);
                if (!_padSoProjeto && _plano?.PadroesDoProjeto != null)
                {
                    bool mudou = false;
                    // |= is used instead of ||, so every key is removed even after the first one
                    // returns true.
                    foreach (var c in lote.Keys) mudou |= _plano.PadroesDoProjeto.Remove(c);
                    // The draft is saved only if a project copy was actually removed.
                    if (mudou) _SalvarRascunhoAgora();
                }
                _padAviso.Text = "Regras salvas em " + _ultimoLocalGravado;
            }
            catch (Exception ex) { _padAviso.Text = "Não foi possível salvar: " + ex.Message; }
        }

        private void _PadExportar()
        {
            // When _rigArquivoPadroes is set, no dialog is shown and the file is written straight
            // to that path.
            var dest = _rigArquivoPadroes;
            if (dest == null)
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Exportar padrões",
                    Filter = "Padrões do Criar Pranchas (*.artxpadroes)|*.artxpadroes",
                    FileName = "Padrões de prancha.artxpadroes"
                };
                if (dlg.ShowDialog(_window) != true) return;
                dest = dlg.FileName;
            }
            // The file is written as UTF-8 without a byte order mark.
            try { System.IO.File.WriteAllText(dest, CriarPranchasEngine.MotorDeRegras.Exportar(_padSiglas, _padTitulos), new System.Text.UTF8Encoding(false)); _padAviso.Text = "Exportado: " + _padSiglas.Count + " regras de sigla e " + _padTitulos.Count + " de título em " + System.IO.Path.GetFileName(dest); }
            catch (Exception ex) { _padAviso.Text = "Não foi possível exportar: " + ex.Message; }
        }

        private void _PadImportar()
        {
            var src = _rigArquivoPadroes;
            if (src == null)
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Importar padrões",
                    Filter = "Padrões do Criar Pranchas (*.artxpadroes)|*.artxpadroes|Todos os arquivos|*.*"
                };
                if (dlg.ShowDialog(_window) != true) return;
                src = dlg.FileName;
            }
            try
            {
                List<RegraDePadrao>? s, t;
                // Importar returns false for a file that is not a patterns file. s or t comes back
                // null when the file lacks that kind of rule.
                if (!CriarPranchasEngine.MotorDeRegras.Importar(System.IO.File.ReadAllText(src), out s, out t))           // false num arquivo que não é de padrões
                {
                    _padAviso.Text = "Este arquivo não é de padrões do Criar Pranchas."; return;
                }
                if (s != null) _padSiglas = s;        // um arquivo de só um recurso atualiza só o seu
                if (t != null) _padTitulos = t;
                // The selection is reset to the first rule because the imported lists may be
                // shorter than the old index.
                _padSel = 0; _PadMontar();
                // Importing only changes the lists in memory, so nothing persists until Salvar.
                _padAviso.Text = "Importado: " + _padSiglas.Count + " regras de sigla e " + _padTitulos.Count + " de título. Falta Salvar regras.";
            }
            catch (Exception ex) { _padAviso.Text = "Não foi possível importar: " + ex.Message; }
        }

        /// <summary>
        /// Caixa de texto com a engrenagem que abre os padrões. O clique na engrenagem usa MouseLeftButtonDown com Handled = true,
        /// para não passar à caixa.
        /// </summary>
        private FrameworkElement _CaixaComPadroes(TextBox t, bool titulo, long vistaId, string chave, Action gravar)
        {
            var g = new Grid();
            var pad = t.Padding;
            // The right padding leaves room for the gear, so the text does not run under it.
            t.Padding = new Thickness(pad.Left, 1, 12, 1);                    // deixa espaço do lado da engrenagem
            g.Children.Add(t);

            var bt = new Border
            {
                Width = 22, Margin = new Thickness(0, 2, 2, 2),
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = Brushes.Transparent, CornerRadius = new CornerRadius(3),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Padrões", Tag = titulo ? "pad-abrir-titulo" : "pad-abrir-sigla"
            };
            var eng = _IconePath(ICONE_ENGRENAGEM, ArtemisTheme.BotaoPrimarioBrush, 16, 1.1);
            eng.HorizontalAlignment = HorizontalAlignment.Center;
            eng.VerticalAlignment = VerticalAlignment.Center;
            bt.Child = eng;
            bt.MouseEnter += (s, e) => bt.Background = ArtemisTheme.NavAtivoFundoBrush;
            bt.MouseLeave += (s, e) => bt.Background = Brushes.Transparent;
            bt.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the click handled stops it reaching the text box, which would otherwise
                // take focus and the click.
                e.Handled = true;
                _AbrirPadroes(titulo, v => t.Text = v, vistaId, chave);
                // gravar is stored for when the patterns panel confirms a choice for this box.
                _padConfirmarCaixa = gravar;
            };
            g.Children.Add(bt);
            return g;
        }

        /// <summary>Há algo que mede o papel: o Revit, ou o rig fora dele.</summary>
        private bool _TemMedidorDePapel => _TemRevit || _rigMedirPapel != null;

        /// <summary>
        /// Há algo na folha que alguém está mexendo agora:
        /// uma folha, um título, uma vista, uma prancha ou um grupo em arrasto, uma forma em curso ou o zoom ocupado.
        /// </summary>
        private bool _GestoNaFolhaEmCurso =>
            _arrFolhaEl != null || _arrTitEl != null || _arrVistaItem != null || _arrPranchaChave != null ||
            _TemFormaEmCurso() || _ZoomOcupado() || _arrGrupo != null;

        /// <summary>Faz 400 ms sem gesto nenhum.</summary>
        private bool _UsuarioQuieto => _QuietoHa(IMG_MEDIA);

        /// <summary>Faz isso em milissegundos sem gesto nenhum.</summary>
        private bool _QuietoHa(int ms) => (DateTime.UtcNow - _ultimoGesto).TotalMilliseconds >= ms;

        /// <summary>
        /// Põe na fila de papel a vista de papel ainda provisório, quando há quem meça.
        /// Uma vista de papel vencido, fora da frente e com a renovação adiada, fica de fora.
        /// </summary>
        private void _GarantirPapel(CriarPranchasEngine.PlaceableItem? it, bool naFrente)
        {
            if (it == null || !it.Papel.Provisorio || !_TemMedidorDePapel) return;
            _GarantirEstadoPrevias();
            // An expired measure is only retried in the front, or when the background renewal is
            // not postponed.
            bool vencido = _papelVencido != null && _papelVencido.Contains(_IdDe(it));
            if (vencido && !naFrente && _PapelAdiado) return;
            // The view is taken off the expired set before queueing, so the same request is not
            // blocked again. The request is marked as a renewal.
            if (vencido) _papelVencido.Remove(_IdDe(it));                                        // tenta de novo a medida vencida
            // The key depends only on the view id, so repeated calls refer to the same request.
            _Enfileirar(new PedidoPrevia { Chave = "papel:" + _IdDe(it), PapelItem = it, Renovacao = vencido }, naFrente, false);
        }

        /// <summary>
        /// A renovação do papel vencido fica para depois, salvo quando tudo renova no fundo
        /// ou quando a variável de ambiente vale "0".
        /// </summary>
        private bool _PapelAdiado => !_renovarTudoNoFundo && Environment.GetEnvironmentVariable("ARTEMIS_CP_PAPEL_ADIADO") != "0";

        /// <summary>
        /// Põe na fila o papel de toda vista ainda provisória e guarda o total para o progresso.
        /// </summary>
        private void _EncherFilaDePapel()
        {
            if (!_TemMedidorDePapel) return;
            // A null list counts as empty, so the total becomes 0 and nothing is queued.
            var projeto = (_allItems ?? new List<PlaceableItem>()).Where(i => i != null && i.Papel.Provisorio).ToList();
            // The total is stored before queueing, so the progress counts down from it.
            _papelTotal = projeto.Count;
            foreach (var it in projeto) _GarantirPapel(it, false);
        }

        private string _TextoProgressoPapel()
        {
            int aguardando = _filaPrevias?.Count(p => p.PapelItem != null) ?? 0;
            // Max(0, …) keeps the count from going negative when the queue holds more paper
            // requests than _papelTotal, for example views queued after the total was taken. The
            // text is empty when nothing is waiting.
            return aguardando > 0 && _papelTotal > 0 ? "Medindo vistas " + Math.Max(0, _papelTotal - aguardando) + " de " + _papelTotal + " · " : "";
        }

        /// <summary>
        /// Mede uma vista agora. Com o Revit ao lado, é o que o motor de produção mede.
        /// Sem, a pergunta passa ao rig, que conhece o projeto pelo id da vista.
        /// </summary>
        private CriarPranchasEngine.TamanhoEmPapel _MedirPapelAgora(CriarPranchasEngine.PlaceableItem it)
        {
            if (_doc != null)
            {
                var va = _doc.GetElement(it.Id) as Autodesk.Revit.DB.View;
                if (va == null) return CriarPranchasEngine.TamanhoEmPapel.Desconhecido("sem vista");
                long i0 = System.Diagnostics.Stopwatch.GetTimestamp();
                var medida = CriarPranchasEngine.MedidorDePapel.Medir(va);
                long i1 = System.Diagnostics.Stopwatch.GetTimestamp();
                CriarPranchasEngine.MedidorDePapel.CompletarContorno(va, it.Geo);
                long i2 = System.Diagnostics.Stopwatch.GetTimestamp();
                // A failure reading the marks is swallowed, so the measure already taken is still
                // returned. _marcasParaRegrafar is set only on success.
                try { _viewCollector?.LerMarcasDaPlanta(it); _marcasParaRegrafar = true; } catch { }
                long i3 = System.Diagnostics.Stopwatch.GetTimestamp();
                // The timings of the three phases are logged per view, in milliseconds.
                _FluidezLinha("fases-papel " + _IdDe(it) + " medir=" + (long)_MsDe(i1 - i0) + " contorno=" + (long)_MsDe(i2 - i1)
                    + " marcas=" + (long)_MsDe(i3 - i2) + " tipo=" + it.Type);
                return medida;
            }
            // Without a Revit document, the rig answers by view id. r[0] is width and r[1] is
            // height in millimetres. The crop comes from the current paper of the item.
            var r = _rigMedirPapel!(_IdDe(it));
            return r != null
                ? new CriarPranchasEngine.TamanhoEmPapel { LarguraMm = r[0], AlturaMm = r[1], Fonte = "rig", CropLarguraMm = it.Papel.CropLarguraMm, CropAlturaMm = it.Papel.CropAlturaMm }
                : CriarPranchasEngine.TamanhoEmPapel.Desconhecido("sem outline");
        }

        /// <summary>
        /// A vista não estava nesta folha no retrato do projeto, ou a folha é nova.
        /// </summary>
        private bool _VistaNovaNaFolha(CriarPranchasEngine.PranchaTela p, CriarPranchasEngine.VistaNaFolha v)
        {
            // A new sheet has no snapshot, so every view on it counts as new.
            var lida = p.Nova ? null : _retrato?.Folha(p.Chave);
            return lida == null || !lida.Vistas.Any(x => x.VistaId == v.VistaId);
        }

        /// <summary>Ela está indo ao papel: na fila de prévias ou no lote de papel em curso.</summary>
        private bool _PapelAindaVem(CriarPranchasEngine.PlaceableItem it)
        {
            if (!it.Papel.Provisorio) return false;
            if (_filaPrevias != null && _filaPrevias.Any(x => x.PapelItem == it)) return true;
            return _loteDePapelRodando != null && _loteDePapelRodando.Any(x => x.PapelItem == it);
        }

        /// <summary>
        /// A vista está carregando: sem imagem e ainda na fila ou na exportação, ou nova na folha com o papel a caminho.
        /// </summary>
        private bool _VistaCarregando(CriarPranchasEngine.PranchaTela p, CriarPranchasEngine.VistaNaFolha v,
                                      CriarPranchasEngine.PlaceableItem? it, bool temImagem)
        {
            if (it == null) return false;
            // Missing image alone is not enough, because the view must still be queued or
            // currently exporting.
            if (!temImagem && (_NaFilaDePrevias(it) || ReferenceEquals(_itemNaExportacao, it))) return true;
            return _VistaNovaNaFolha(p, v) && _PapelAindaVem(it);
        }

        /// <summary>
        /// O hexágono do estado de carregando, centrado na moldura da vista,
        /// com o fundo claro que permite reconhecê-lo.
        /// </summary>
        private void _DesenharHexagonoDaVista(Rect rc)
        {
            // The hexagon size is a quarter of the smaller side of the frame, capped at 22 and
            // never below ESCALA_MAX. For example, a 40×100 frame gives 10, which is then raised
            // to ESCALA_MAX if that is larger.
            var h = global::CriarVistas.OverlayCarregando.CriarHexagono(Math.Max(ESCALA_MAX, Math.Min(22, Math.Min(rc.Width, rc.Height) / 4)), true);
            // Both the hexagon and its backing ignore hit tests, so clicks and drags still reach
            // the view beneath.
            h.IsHitTestVisible = false;
            var canto = h.Width + 4;
            var sel = new Border
            {
                Width = canto, Height = canto, CornerRadius = new CornerRadius(canto / 2),
                Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
                IsHitTestVisible = false, Tag = "hexagono-vista", Child = h
            };
            Canvas.SetLeft(sel, rc.X + (rc.Width - canto) / 2);
            Canvas.SetTop(sel, rc.Y + (rc.Height - canto) / 2);
            // Z index 25 keeps the backing above the view drawing.
            Panel.SetZIndex(sel, 25);
            _canvasFolha!.Children.Add(sel);
        }
    }
}
