using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        // A imagem do arquivo, reduzida à largura pedida e guardada no cache
        private BitmapSource? _Imagem(string? caminho, int largura)
        {
            if (string.IsNullOrEmpty(caminho)) return null;
            // Same file at another width is a separate cache entry.
            var chave = caminho + "|" + largura;
            var pronta = _Cache.Obter(chave);
            if (pronta != null) return pronta;
            try
            {
                if (!File.Exists(caminho)) return null;
                var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                var grande = _LarguraDoArquivo(caminho);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(caminho);
                // Only shrinks: an image narrower than the requested width, or width 0 or less,
                // decodes at full size.
                if (largura > 0 && grande > largura)
                {
                    bmp.DecodePixelWidth = largura;
                }
                // OnLoad reads the whole file now, so the file is not left open; IgnoreImageCache
                // stops WPF returning an older decode after the file changes on disk.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                // Frozen so the bitmap can be shared and used from other threads.
                bmp.Freeze();

                _Cache.Por(chave, bmp);
                _decodeMs += _MsDe(System.Diagnostics.Stopwatch.GetTimestamp() - t0);
                _decodes++;
                return bmp;
            }
            catch
            {
                // Any load failure returns null without caching, so the next call tries again.
                return null;
            }
        }

        private void _EsquecerImagem(string? caminho)
        {
            if (string.IsNullOrEmpty(caminho)) return;
            // Removes every cached form of this file so the next request reads it from disk again.
            _cacheImagens?.TirarDoArquivo(caminho);
            _larguraDoArquivo?.Remove(caminho);
            _bitmapsPrevia?.Remove(caminho);
        }

        private bool _ArvoreSelecionada(long id) => _assocSel != null && _assocSel.Contains(id);

        // A linha da vista na árvore: clique abre, Shift pinta o intervalo e Ctrl
        // monta a seleção de vista. Segurar e soltar a linha coloca ela (ou a
        // seleção inteira) na folha.
        private void _LigarLinhaDaArvore(PreviaAberta p, long id, PlaceableItem it, Border b)
        {
            // Segurando: puxa junto tudo o que estiver selecionado
            b.MouseLeftButtonDown += delegate (object? s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                var tecy = _Teclas;
                if ((tecy & ModifierKeys.Shift) != 0) { _ArvoreIntervalo(p, id); return; }
                if ((tecy & ModifierKeys.Control) != 0)
                {
                    // Monta a seleção: clique marca e desmarca
                    _assocSel ??= new System.Collections.Generic.List<long>();
                    if (!_assocSel.Remove(id)) _assocSel.Add(id);
                    _assocUltimo = id;
                    _assocBalao = p;
                    _RepintarArvores();
                    return;
                }
                // The whole selection is dragged only when the pressed row is in it and more than
                // one row is selected; otherwise only this row.
                var lote = (!_ArvoreSelecionada(id) || _assocSel!.Count <= 1)
                    ? new System.Collections.Generic.List<PlaceableItem> { it }
                    : System.Linq.Enumerable.Select(_assocSel, _ItemDaVista)
                        .Where(x => x != null).ToList();
                // Mouse capture keeps move and release events coming to this row while the pointer
                // is over the sheet.
                b.CaptureMouse();
                _IniciarArrasteVista(it, _PosMouse(e, _pageTelaNova));
                _arrVistaLote = lote;
                // Runs if the press ends without becoming a drag: clears the tree selection and
                // opens the view.
                _arrVistaClique = () => { _LimparSelecaoDaArvore(); _AbrirAssociada(p, it); };
            };
            b.MouseMove += delegate (object? s, MouseEventArgs e)
            {
                if (_arrVistaItem == it && b.IsMouseCaptured)
                    _MoverArrasteVista(_PosMouse(e, _pageTelaNova));
            };
            b.MouseLeftButtonUp += delegate (object? s, MouseButtonEventArgs e)
            {
                if (_arrVistaItem != it) return;
                e.Handled = true;
                _SoltarArrasteVista(_PosMouse(e, _pageTelaNova));
                b.ReleaseMouseCapture();
            };
            // Se a captura escapar (janela perde o foco no meio), o arrasto morre junto
            b.LostMouseCapture += delegate (object? s, MouseEventArgs e)
            {
                // Only when this row owns the drag; losing capture mid-drag cancels it and removes
                // the ghost.
                if (_arrVistaItem == it) _CancelarArrasteVista();
            };
        }

        // Shift+clique na árvore: pinta do último selecionado até este
        // (nas duas direções)
        private void _ArvoreIntervalo(PreviaAberta p, long id)
        {
            var vistos = System.Linq.Enumerable.OfType<Border>(p.Arvore.Children)
                .Where(x => x.Tag is long).Select(x => (long)x.Tag).ToList();
            // An anchor from another preview's tree is ignored; with no usable anchor the range is
            // just the clicked row.
            int de = _assocBalao == p ? vistos.IndexOf(_assocUltimo) : -1;
            int ate = vistos.IndexOf(id);
            if (de < 0) de = ate;
            // Skip/Take covers both directions: anchor row 5 and clicked row 2 give rows 2 to 5.
            _assocSel = vistos.Skip(Math.Min(de, ate)).Take(Math.Abs(de - ate) + 1).ToList();
            // The anchor stays where it was when it lies in this tree, so repeated Shift-clicks
            // stretch from one fixed row; otherwise the clicked row becomes the anchor.
            if (vistos.IndexOf(_assocUltimo) < 0 || _assocBalao != p) { _assocUltimo = id; _assocBalao = p; }
            _RepintarArvores();
        }

        // Repinta as linhas de todas as prévias abertas (seleção mudou)
        private void _RepintarArvores()
        {
            if (_previasAbertas == null) return;
            foreach (var p in _previasAbertas.ToList()) _DesenharArvore(p);
        }

        // Tira a seleção de vistas da árvore dos balões
        private bool _LimparSelecaoDaArvore()
        {
            if (_assocSel == null || _assocSel.Count == 0) return false;
            _assocSel.Clear();
            _RepintarArvores();
            return true;
        }

        // Shift+clique na lista do revisor: intervalo entre a âncora e este grupo,
        // na ordem visual da lista
        private void _ListaIntervalo(long id)
        {
            var ids = _idsVisiveisDireita ?? new List<long>();
            int de = ids.IndexOf(_listaUltimo);
            int ate = ids.IndexOf(id);
            // A group not in the visible list leaves the selection as it was.
            if (ate < 0) return;
            if (de < 0) { de = ate; _listaUltimo = id; }
            // Substitui (não acrescenta): é um gesto único, sem deixar o intervalo colado
            _gruposSel = ids.Skip(Math.Min(de, ate)).Take(Math.Abs(de - ate) + 1).ToList();
            _PintarSelecaoDaLista();
            _RefreshBarraGrupo();
        }

        // Repinta as fichas da lista pelo Tag (id do grupo)
        private void _PintarSelecaoDaLista()
        {
            if (_listaDireita == null) return;
            var fila = new Queue<DependencyObject>();
            fila.Enqueue(_listaDireita);
            while (fila.Count > 0)
            {
                var no = fila.Dequeue();
                if (no is Border b && b.Tag is long g)
                {
                    bool sel = _gruposSel != null && _gruposSel.Contains(g);
                    b.Background = sel || g == _previaAbertaId
                        ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.FundoCardBrush;
                    b.BorderBrush = sel ? ArtemisTheme.MarcaAssociadaBrush : ArtemisTheme.BordaSutilBrush;
                }
                if (no is Visual)
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(no); i++)
                        fila.Enqueue(VisualTreeHelper.GetChild(no, i));
            }
        }

        private void _CancelarArrasteVista()
        {
            _arrVistaItem = null;
            _arrVistaAtivo = false;
            _arrVistaLote = null;
            _arrVistaClique = null;
            if (_arrVistaGhost != null)
            {
                _overlayTela.Children.Remove(_arrVistaGhost);
                _arrVistaGhost = null;
            }
        }

        // Coloca vários itens da árvore na prancha que está aberta, em volta do ponto,
        // sem sobrepor nada. O que a folha não comporta fica fora dela
        private bool _LancarVarias(List<PlaceableItem> lote, Point noCanvas)
        {
            var aberta = _edicao!.Prancha(_chaveSel);
            if (aberta == null || aberta.Apagada) return false;
            if (!_geoFolha.Valida || !_geoFolha.FolhaPx.Contains(noCanvas)) return false;
            // If the sheet is still unread, this same call is queued with the same items and point
            // and runs again once the sheet arrives; true here only means it was deferred.
            if (_DepoisDeLerFolha(aberta, () => _LancarVarias(lote, noCanvas))) return true;
            var aLancar = new List<PlaceableItem>();
            var foraDaPrancha = new List<string>();   // o que já estava nesta ou em outra prancha
            foreach (var it in lote)
            {
                long id = _IdDe(it);
                // Already on this sheet is always skipped; another sheet only blocks items that
                // cannot be placed more than once.
                if (aberta.Vista(id) != null) { foraDaPrancha.Add(it.Name + " (já nesta prancha)"); continue; }
                if (!it.CanBePlacedMultiple)
                {
                    var outra = _edicao!.OndeEsta(id, aberta.Chave);
                    if (outra != null) { foraDaPrancha.Add(it.Name + " (já na prancha " + outra.Numero + ")"); continue; }
                }
                aLancar.Add(it);
            }
            // Sem nada para pôr na folha: avisa e fica onde está
            if (aLancar.Count == 0)
            {
                _avisoTela = "Nada a lançar: " + string.Join("; ", foraDaPrancha);
                _AtualizarRodapeTelaNova();
                return false;
            }
            // O ponto do arrasto vira o centro dos lugares (folha → projeto)
            double escala = _geoFolha.Escala;
            double xProj = (noCanvas.X - _geoFolha.OX) / escala;
            // Screen Y grows downward and project Y upward, so Y is measured from the sheet's
            // bottom edge; both are divided by the pixel scale.
            double yProj = (_geoFolha.OY + _geoFolha.FolhaH - noCanvas.Y) / escala;
            // Kept in aviso so a notice raised while placing survives when nothing was left out.
            _avisoTela = null;   // o aviso da última operação não sobrevive a esta
            var porId = aLancar.ToDictionary(_IdDe);
            var lugares = _ProcurarLugares(aberta, aLancar, null, xProj, yProj, out var foraDaArea);
            var usados = new List<long>();
            // O que não coube na folha ganha um lugar fora dela
            var porFora = foraDaArea.Select(x => porId[x]).ToList();
            lugares.AddRange(_LugaresForaDaFolha(aberta, porFora));
            var pendentes = new System.Collections.Generic.Dictionary<long, double[]>();
            foreach (var it in aLancar)
            {
                long id = _IdDe(it);
                var l = lugares.FirstOrDefault(x => x.Id == id);
                if (l == null) continue;
                _TamanhoDoMembro(it, id, out double lw, out double lh);
                // Tables and material lists are placed with the sobre flag set.
                bool sobre = it.Type == PlaceableType.Tabela || it.Type == PlaceableType.ListaMateriais;
                var vf = _edicao.ColocarVista(aberta.Chave, id, it.Name, l.XMm, l.YMm, lw, lh, sobre);
                if (vf != null)
                {
                    _AplicarPadraoNaVista(vf, it);   // o padrão com que a vista nasce
                    _TituloDaArea(aberta, vf);
                    usados.Add(id);
                    pendentes[id] = new[] { l.XMm, l.YMm };
                }
            }
            // Only a placement of two or more is recorded as a single group step.
            if (usados.Count >= 2) _edicao.RegistrarLancamento(aberta.Chave, "seleção", usados);
            // Kept only when some placed item has a provisional size, with each item's position,
            // so it can be reconciled later.
            _loteEmMedida = usados.Any(x => porId[x].Papel.Provisorio)
                ? new LoteEmMedida { Chave = aberta.Chave, XMm = xProj, YMm = yProj, Posicoes = pendentes } : null;
            var aviso = _avisoTela;
            _vistaSelFolha = usados.Count > 0 ? usados[0] : -1;
            _assocSel?.Clear();
            _gruposSel?.Clear();
            _RefreshBarraGrupo();
            _DepoisDeEditar(true, true);
            _RepintarArvores();   // a seleção saiu ⇒ pinta cada item de volta
            // O que ficou de fora entra no aviso do rodapé
            var mais = new List<string>();
            if (foraDaPrancha.Count > 0) mais.Add("Ficaram de fora: " + string.Join("; ", foraDaPrancha));
            if (porFora.Count > 0)
            {
                mais.Add(porFora.Count + (porFora.Count == 1
                    ? " ficou fora da folha, sem espaço livre" : " ficaram fora da folha, sem espaço livre"));
                _ZoomVerFora(aberta);
            }
            if (mais.Count > 0)
                _avisoTela = (usados.Count > 0
                    ? usados.Count + (usados.Count == 1 ? " lançada. " : " lançadas. ") : "")
                    + string.Join(". ", mais);
            else _avisoTela = aviso;
            if (_avisoTela != null) _AtualizarRodapeTelaNova();
            return usados.Count > 0;
        }

        // Gestos esperando alguma folha ser lida
        private int _GestosEsperandoFolha()
            => _esperandoFolha == null ? 0 : _esperandoFolha.Values.Sum(l => l.Count);

        // A folha da prancha do retrato (null se for nova ou não a temos no retrato ainda)
        private FolhaDoProjeto? _FolhaDaPrancha(PranchaTela? p)
            => p == null || p.Nova ? null : _retrato?.Folha(p.Chave);

        // A folha existe no projeto mas ainda não lemos o que há dentro dela
        private bool _FolhaPendente(PranchaTela? p) => _FolhaDaPrancha(p)?.DentroPendente ?? false;

        // Lê o que falta numa folha e espera pela vez. Fura a fila (na frente das
        // miniaturas) quando pedido
        private void _GarantirFolhaLida(FolhaDoProjeto? f, bool naFrente)
        {
            if (f == null || !f.DentroPendente) return;
            _GarantirEstadoPrevias();
            _Enfileirar(new PedidoPrevia { Chave = "ler-folha:" + f.Id, LerFolhaId = f.Id },
                        naFrente, true);
        }

        // O que ainda falta ler em folhas
        private void _EncherFilaDeFolhas()
        {
            var faltam = _retrato?.Folhas.Where(f => f.DentroPendente).ToList() ?? new List<FolhaDoProjeto>();
            // Total resets on each fill, so the footer counts from this batch.
            _folhasTotal = faltam.Count;   // o total, para o rodapé contar
            foreach (var f in faltam) _GarantirFolhaLida(f, false);
        }

        // "Lendo pranchas 3 de 12" enquanto as folhas ainda estão vindo.
        // Vazio quando não há o que contar
        private string _TextoProgressoFolhas()
        {
            // Reads still queued; the done count is total minus that, clamped at 0.
            int faltam = _filaPrevias?.Count(p => p.LerFolhaId >= 0) ?? 0;
            return faltam > 0 && _folhasTotal > 0
                ? "Lendo pranchas " + Math.Max(0, _folhasTotal - faltam) + " de " + _folhasTotal + " · "
                : "";
        }

        // Onde a leitura da folha acontece. Sem documento do Revit, o teste
        // coloca _rigLerDentroDaFolha no lugar
        private void _LerDentroDaFolhaAgora(FolhaDoProjeto f)
        {
            if (_doc != null)
            {
                LeitorDePranchas.LerDentroDaFolha(_doc, f);
                _FluidezLinha("fases-ler " + LeitorDePranchas.UltimasFasesLer);
            }
            else _rigLerDentroDaFolha?.Invoke(f);
        }

        // A vez de ler uma folha da fila
        private void _RodarLerFolha(PedidoPrevia p)
        {
            var f = _retrato?.Folhas.FirstOrDefault(x => x.Id == p.LerFolhaId);
            if (f == null || !f.DentroPendente)
            {
                _previaRodando = false;
                _ProximaPrevia();
                return;
            }
            // Copies of the views already on the sheet, taken before reading, so CompletarFolha
            // can tell them apart from what the read brings.
            var porFora = f.Vistas.Select(vf => vf.Copia()).ToList();   // o que já estava na folha antes da leitura
            System.Diagnostics.Stopwatch? relogio = _rigTemposPrevia != null ? System.Diagnostics.Stopwatch.StartNew() : null;
            // Com a ponte a leitura roda numa cópia, que é devolvida à folha no fim
            var lida = _ponte != null ? f.CopiaParaLer() : f;
            System.Action rodarLeitura = () => _LerDentroDaFolhaAgora(lida);
            void depois()
            {
                _DescansarDepoisDeJob();
                _previaRodando = false;
                if (relogio != null) _rigTemposPrevia?.Add(relogio.ElapsedMilliseconds + "|" + Environment.TickCount + "|ler a folha " + f.Numero);
                // After the queue is stopped the reply is dropped: the read result is not applied
                // and the queue does not advance.
                if (_filaParada) return;          // a fila foi parada no meio da leitura
                // A folha pode ter sumido do retrato enquanto lia
                if (_retrato == null || !_retrato.Folhas.Any(x => x == f))
                {
                    if (_esperandoFolha != null && _esperandoFolha.Remove(f.Id))
                    {
                        _avisoTela = _AvisoDeGestoSolto(new[] { f.Numero });
                        _AtualizarRodapeTelaNova();
                        _PilhaAtualizarBotoes();
                    }
                    _ProximaPrevia();
                    return;
                }
                // With the bridge the read ran on a copy, so its result is handed back to the real
                // sheet before DentroPendente is checked; without the bridge lida is f and nothing
                // is copied.
                if (!ReferenceEquals(lida, f)) f.ReceberLeitura(lida);
                // Read but still pending: the key is dropped from the tried set so the retry is
                // not skipped as already done.
                if (f.DentroPendente)
                {
                    // Lida e ainda assim inconclusa: tenta de novo mais adiante
                    _chavesTentadas.Remove(p.Chave);
                    _ProgramarNovaTentativa(p);
                    _ProximaPrevia();
                    return;
                }
                _FolhaChegou(f, porFora);
                _AtualizarRodapeTelaNova();   // o progresso "Lendo pranchas N de M" desce um
                _ProximaPrevia();
            }
            // With no Revit context and no bridge the read runs inline; a failing read still
            // reaches depois so the queue moves on.
            if (_SemRevitNemPonte) { try { rodarLeitura(); } catch { /* sem folha legível aqui */ } depois(); return; }
            _NoContextoRevit(rodarLeitura, depois, "ler-folha", true);
        }

        // A folha foi lida: completa a edição e solta os gestos que esperavam por ela
        private void _FolhaChegou(FolhaDoProjeto f, System.Collections.Generic.IList<VistaNaFolha>? jaDaFolha = null)
        {
            _edicao?.CompletarFolha(f, jaDaFolha);
            if (_pilhaDesfazer != null && _edicao != null)
            {
                // Completar com o que estava na folha anda o estado do rascunho:
                // a pilha acompanha, o desfazer continua voltando até aqui
                _pilhaAtual = _edicao.LinhasDoRascunho();
                _pilhaAssinatura = _edicao.AssinaturaDaEdicao();
            }
            if (_esperandoFolha != null && _esperandoFolha.TryGetValue(f.Id, out var l))
            {
                // The entry is removed before the actions run, so an action that waits on this
                // sheet again starts a new list instead of joining the one being walked.
                _esperandoFolha.Remove(f.Id);
                foreach (var acao in l) acao();
            }
            if (f.UniqueId == _chaveSel) _RefreshFolha();
            if (_balaoChave == f.UniqueId) _RefreshBalaoPrancha();
            _PilhaAtualizarBotoes();
        }

        // Lê o que falta numa folha na hora, numa cópia, e diz se ela ficou lida
        private bool _LerFolhaNumaCopia(FolhaDoProjeto? f)
        {
            if (f == null) return false;
            // Already read counts as success without reading.
            if (!f.DentroPendente) return true;
            try
            {
                // Numa cópia: lê a cópia e devolve à folha o que veio
                var copia = f.CopiaParaLer();
                _LerDentroDaFolhaAgora(copia);
                f.ReceberLeitura(copia);
            }
            catch { /* sem ela o gesto responde só do que já havia na folha */ }
            // Confere pelo que veio de volta
            return !f.DentroPendente;
        }

        private static string _AvisoDeGestoSolto(IEnumerable<string> numeros, string motivo = "gravar")
        {
            // Empty and repeated numbers are dropped; with none left the wording stays generic.
            var lista = (numeros ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            if (motivo == "desfazer" || motivo == "descartar")
            {
                var onde = lista.Count == 0 ? "numa prancha"
                    : lista.Count == 1 ? "na prancha " + lista[0]
                    : "nas pranchas " + string.Join(", ", lista.Take(lista.Count - 1)) + " e " + lista[lista.Count - 1];
                return (motivo == "desfazer" ? "Desfeito o que você tinha pedido " : "Descartado também o que você tinha pedido ")
                    + onde + (lista.Count > 1 ? ", que ainda estavam sendo lidas" : ", que ainda estava sendo lida");
            }
            if (lista.Count == 0) return "Uma prancha ainda estava sendo lida quando você gravou: faça de novo o que você tinha pedido nela";
            if (lista.Count == 1) return "A prancha " + lista[0] + " ainda estava sendo lida quando você gravou: faça de novo o que você tinha pedido nela";
            return "As pranchas " + string.Join(", ", lista.Take(lista.Count - 1))
                + " e " + lista[lista.Count - 1] + " ainda estavam sendo lidas quando você gravou: faça de novo o que você tinha pedido nelas";
        }

        private string? _SoltarGestosQueEsperavamFolha(string motivo = "gravar")
        {
            if (_esperandoFolha == null || _esperandoFolha.Count == 0) return null;
            // Sheets no longer in the snapshot give a null number, which the notice skips.
            var numeros = _esperandoFolha.Keys.Select(id => _retrato?.Folhas.FirstOrDefault(x => x.Id == id)?.Numero).ToList();
            _esperandoFolha.Clear();
            _PilhaAtualizarBotoes();
            return _AvisoDeGestoSolto(numeros, motivo);
        }

        // O desfazer voltou antes do instante em que cada gesto esperava a folha; os que
        // ficaram depois foram desfeitos junto e não têm mais o que aplicar
        private string? _SoltarGestosDepoisDoUltimoPasso()
        {
            if (_esperandoFolha == null || _esperandoFolha.Count == 0) return null;
            int tamanhoDaPilha = _pilhaDesfazer?.Count ?? 0;
            var yaSoltar = new System.Collections.Generic.List<long>();
            foreach (long id in _esperandoFolha.Keys)
            {
                // A step index at or past the current undo-stack size means the gesture was queued
                // after the state undo returned to, so it is released; a missing entry is released
                // too.
                if (_pilhaNaEspera == null || !_pilhaNaEspera.TryGetValue(id, out int n) || n >= tamanhoDaPilha)
                    yaSoltar.Add(id);
            }
            if (yaSoltar.Count == 0) return null;
            var numeros = yaSoltar.Select(id => _retrato?.Folhas.FirstOrDefault(x => x.Id == id)?.Numero).ToList();
            foreach (long id in yaSoltar) _esperandoFolha!.Remove(id);
            _PilhaAtualizarBotoes();
            return _AvisoDeGestoSolto(numeros, "desfazer");
        }

        // Empurra uma ou mais leituras de folha para antes das demais leituras de
        // folha na fila, sem furar o que é prioritário
        private void _PorAntesDasLeiturasDeFolha(System.Collections.Generic.ICollection<string> chaves)
        {
            if (_filaPrevias == null || chaves == null || chaves.Count == 0) return;
            // Insertion point is the first non-priority sheet read; later matching reads move
            // there keeping their relative order, and priority requests never move.
            int i = _filaPrevias.FindIndex(p => p.LerFolhaId >= 0 && !p.Prioritario);
            if (i < 0) return;
            var lados = new System.Collections.Generic.List<PedidoPrevia>();
            for (int k = i + 1; k < _filaPrevias.Count; k++)
            {
                var p = _filaPrevias[k];
                if (!p.Prioritario && chaves.Contains(p.Chave)) lados.Add(p);
            }
            if (lados.Count == 0) return;
            foreach (var p in lados) _filaPrevias.Remove(p);
            _filaPrevias.InsertRange(i, lados);
        }

        // O gesto depende do que está dentro da folha: se ela ainda não foi lida,
        // o gesto espera por ela e a leitura fura a fila
        private bool _DepoisDeLerFolha(PranchaTela? p, System.Action acao, bool daAberta = true)
        {
            var f = _FolhaDaPrancha(p);
            if (f == null || !f.DentroPendente) return false;   // com o que tem, vale
            _esperandoFolha ??= new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<System.Action>>();
            if (!_esperandoFolha.TryGetValue(f.Id, out var l)) _esperandoFolha[f.Id] = l = new System.Collections.Generic.List<System.Action>();
            System.Action aplicar = acao;
            if (daAberta)
            {
                // Enquanto esperava a folha o usuário pode ter mudado de prancha:
                // o gesto não se aplica e a tela avisa o que ficou por fazer
                string chave = p!.Chave;
                string numero = f.Numero;
                // The wrapped action checks the open sheet key when it runs, not when it is
                // queued, so a gesture never lands on a sheet other than the one it was made on.
                aplicar = () =>
                {
                    if (_chaveSel == chave) acao();
                    else
                    {
                        _avisoTela = "A prancha " + numero + " chegou, mas você já estava em outra: faça de novo o que tinha pedido nela";
                        _AtualizarRodapeTelaNova();
                    }
                };
            }
            l.Add(aplicar);
            _pilhaNaEspera ??= new System.Collections.Generic.Dictionary<long, int>();
            // Records the undo-stack size when the gesture started waiting;
            // _SoltarGestosDepoisDoUltimoPasso compares against it to drop gestures that an undo
            // has overtaken.
            _pilhaNaEspera[f.Id] = _pilhaDesfazer?.Count ?? 0;   // o que há para desfazer nesta hora
            _GarantirFolhaLida(f, true);
            _avisoTela = "Lendo a prancha " + f.Numero + ": faz isso assim que chegar";
            _AtualizarRodapeTelaNova();
            _PilhaAtualizarBotoes();
            return true;
        }
    }
}
