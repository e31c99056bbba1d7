/*
 * Keeps a queue of preview exports for the sheet window and runs one request at a time. Items
 * first look in the on-disk store (ArmazemDePrevias), and a PedidoPrevia is queued only when
 * nothing is stored or the stored mark is stale. _Enfileirar drops duplicate keys and can move a
 * request to the front. _ProximaPrevia schedules _RodarUmaPrevia at idle priority, and that method
 * removes one request, exports it in the Revit context or through a test hook, hands the result to
 * the matching handler, schedules a retry on failure and pumps the next request. The
 * _previaRodando flag keeps a single request in flight, and _filaParada, once set by the session
 * discard, stops every entry point.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;

// CRIAR PRANCHAS - a nova tela de gestão da janela
namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        /// <summary>
        /// Resolves an item's preview from the store before anything is queued. Only a stale stored
        /// mark that _RenovarAgora agrees to renew, or a missing entry, reaches the queue.
        /// </summary>
        private void _GarantirImagemDoItem(PlaceableItem it, bool naFrente, bool clique)
        {
            if (it == null || !_RenderPrevias)
                return;
            // Makes sure the queue, the dictionaries and the sets exist before any of them is
            // read.
            _GarantirEstadoPrevias();
            long viewIdx = _IdDe(it);
            var ehTab = it.Type == PlaceableType.Tabela || it.Type == PlaceableType.ListaMateriais;

            // Já há imagem no item: ela veio do disco ou de outra vista.
            if (!string.IsNullOrEmpty(it.PreviaCaminho))
            {
                // The key matches the one a queued request for this item would carry: the table
                // key for tables and lists, the view key for everything else.
                var ja = ehTab
                    ? ArmazemDePrevias.ChaveTabela(viewIdx)
                    : ArmazemDePrevias.ChaveVista(viewIdx);
                // A renovação adiada é pedida agora, na frente.
                if (naFrente && _adiadas != null && _adiadas.Remove(ja))
                    _EnfileirarOuRepetir(new PedidoPrevia
                        { Chave = ja, Item = it, Tabela = ehTab, Renovacao = true }, true, clique);
                return;
            }
            if (ehTab)
            {
                var chTab = ArmazemDePrevias.ChaveTabela(viewIdx);
                string mT;
                // A table's exported image is stored under the view key, not the table key (see
                // _PreviaChegou), so the image is looked up there first.
                var png = ArmazemDePrevias.Obter(_plano?.Id, ArmazemDePrevias.ChaveVista(viewIdx), out mT);
                if (png != null)
                {
                    it.PreviaCaminho = png;
                    it.PreviaMotivo = null;
                    _previasDoDisco++;
                    // A stored image that is still current ends the call. A stale one is shown at
                    // once while its renewal is queued, if _RenovarAgora allows it.
                    if (!_MarcaVencida(mT, _MarcaNoArmazem(it.MarcaVersao))
                        || !_RenovarAgora(chTab, naFrente))
                        return;
                }
                else if (!_tabelasTela.ContainsKey(viewIdx))
                {
                    string mT2;
                    var pathT = ArmazemDePrevias.Obter(_plano?.Id, chTab, out mT2);
                    if (pathT != null)
                    {
                        var txt = ArmazemDePrevias.LerTexto(pathT);
                        var t = TabelaPrevia.Ler(txt);
                        // When the text cannot be parsed, no table is set and a fresh export is
                        // queued below.
                        if (t != null)
                        {
                            _tabelasTela[viewIdx] = t;
                            _previasDoDisco++;
                            if (!_MarcaVencida(mT2, _MarcaNoArmazem(it.MarcaVersao))
                                || !_RenovarAgora(chTab, naFrente))
                                return;
                        }
                    }
                }
                // The table request uses the table key. Its export may still come back as an
                // image, which is then stored under the view key.
                _EnfileirarOuRepetir(new PedidoPrevia
                    { Chave = chTab, Item = it, Tabela = true }, naFrente, clique);
                return;
            }
            // Plain views use the same view key both for the store lookup and for the request.
            var chImg = ArmazemDePrevias.ChaveVista(viewIdx);
            string mI;
            var pathI = ArmazemDePrevias.Obter(_plano?.Id, chImg, out mI);
            if (pathI != null)
            {
                it.PreviaCaminho = pathI;
                it.PreviaMotivo = null;
                _previasDoDisco++;
                if (!_MarcaVencida(mI, _MarcaNoArmazem(it.MarcaVersao))
                    || !_RenovarAgora(chImg, naFrente))
                    return;
            }
            _EnfileirarOuRepetir(new PedidoPrevia { Chave = chImg, Item = it }, naFrente, clique);
        }

        /// <summary>
        /// <para>O clique pede de novo a imagem que falhou.</para>
        /// </summary>
        private void _EnfileirarOuRepetir(PedidoPrevia p, bool naFrente, bool clique)
        {
            // Only a click on a key that already has a failure count starts a retry. The count is
            // cleared, and forcar=true gets past the tried-keys set that would otherwise swallow
            // the request.
            if (clique && _tentativasPrevia.ContainsKey(p.Chave))
            {
                _tentativasPrevia.Remove(p.Chave);
                p.Repeticao = true;
                p.Forcado = true;
                _Enfileirar(p, naFrente, true);
                return;
            }
            _Enfileirar(p, naFrente);
        }

        /// <summary>
        /// <para>Espera de novo e pede outra vez, sozinha.</para>
        /// </summary>
        private void _ProgramarNovaTentativa(PedidoPrevia p)
        {
            // TryGetValue leaves n at 0 for a new key, so the first failure records 1.
            _tentativasPrevia.TryGetValue(p.Chave, out var n);
            _tentativasPrevia[p.Chave] = ++n;
            // The fourth failure stops automatic retries. The count stays in the map, so a later
            // click can still force a retry through _EnfileirarOuRepetir.
            if (n >= 4)
                return;
            // The delay grows in a straight line with the failure count. With the default 6 s it
            // is 6, 12 and 18 s for failures 1 to 3.
            var segundos = (_intervaloRepeticaoS > 0 ? _intervaloRepeticaoS : 6.0) * n;
            var esperar = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(segundos),
            };
            esperar.Tick += (s, e) =>
            {
                // The timer is stopped on its first tick, so each retry fires once.
                esperar.Stop();
                // After the session is discarded, a pending retry does nothing.
                if (_filaParada)
                    return;
                p.Repeticao = true;
                p.Prioritario = false;
                // A retry goes to the back as a background request and is forced past the
                // tried-keys check.
                _Enfileirar(p, false, true);
            };
            esperar.Start();
        }

        /// <summary>
        /// <para>Dois marcadores da vista só são diferentes por diferença de verdade.</para>
        /// </summary>
        private static bool _MarcaVencida(string doDisco, string atual)
        {
            // Returns true only when both marks are non-empty and differ by ordinal,
            // case-sensitive comparison. "a" against "b" is stale, while "" against "b" or "a"
            // against "a" is not.
            return !string.IsNullOrEmpty(atual)
                && !string.IsNullOrEmpty(doDisco)
                && !string.Equals(doDisco, atual, StringComparison.Ordinal);
        }

        // A fila leve — só o Revit exporta, um pedido por vez.
        private void _Enfileirar(PedidoPrevia p, bool naFrente, bool forcar = false)
        {
            _GarantirEstadoPrevias();
            // Once the session is discarded, nothing more is queued.
            if (_filaParada) return;
            // _chavesTentadas is filled only when a request is actually dispatched (see
            // _RodarUmaPrevia). Forced requests bypass it.
            if (!forcar && _chavesTentadas.Contains(p.Chave))
                return;                                  // esta imagem já foi tentada nesta sessão
            // A chave já estando na fila, não se inclui de novo; um pedido da frente a adianta.
            var jaHa = _filaPrevias.FirstOrDefault(x => x.Chave == p.Chave);
            if (jaHa != null)
            {
                // The forced flag only ever gets set on the queued copy, never cleared.
                if (p.Forcado)
                    jaHa.Forcado = true;
                // A front request that is not a renewal turns the queued renewal into a normal
                // request.
                if (naFrente && !p.Renovacao)
                    jaHa.Renovacao = false;
                if (naFrente)
                {
                    // A front request moves the existing entry to index 0 instead of adding a
                    // second copy.
                    _filaPrevias.Remove(jaHa);
                    _filaPrevias.Insert(0, jaHa);
                    jaHa.Prioritario = true;
                }
                // The pump is kicked even for a duplicate. It returns at once if a request is
                // already running.
                _ProximaPrevia();
                return;
            }
            // Prioritario decides whether a finished request counts toward the background progress
            // (see the "depois" action and _EncherFilaDeFundo).
            p.Prioritario = naFrente;
            // Em pedido da frente o item passa na frente de toda a fila.
            if (naFrente)
                _filaPrevias.Insert(0, p);
            else
                _filaPrevias.Add(p);
            _ProximaPrevia();
        }

        private void _ProximaPrevia()
        {
            _GarantirEstadoPrevias();
            // The _previaRodando flag is set before BeginInvoke, so repeated calls while a run is
            // scheduled or in flight do not schedule a second one.
            if (_filaParada || _previaRodando || _filaPrevias.Count == 0) return;
            var disp = _Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _previaRodando = true;
            // ApplicationIdle lets input and rendering run before each export.
            disp.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new Action(_RodarUmaPrevia));
        }

        // A fila leve: roda um pedido por vez no contexto do Revit.
        private void _RodarUmaPrevia()
        {
            // The running flag is cleared when there is nothing to do, so the next _Enfileirar can
            // start the pump again.
            if (_filaParada || _filaPrevias.Count == 0) { _previaRodando = false; return; }
            // O gesto na folha tem a vez; o lote não passa na frente.
            var i = _GestoNaFolhaEmCurso ? -1 : _IndiceDoProximo();
            if (i < 0)
            {
                // Espera, não gasta a tentativa.
                _previaRodando = false;
                // Polls every 150 ms. The request stays queued and is not marked as tried.
                var d = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(150)
                };
                d.Tick += (s, e) => { d.Stop(); _ProximaPrevia(); };
                d.Start();
                return;
            }
            var p = _filaPrevias[i];
            _filaPrevias.RemoveAt(i);
            // Pedido de larguras que já não são as da tabela: descarta.
            var ehLarg = p.Larguras != null;
            // A widths request whose columns no longer match the table is dropped, counted in
            // _colunasDescartadas, and the pump moves on.
            if (ehLarg && !_ColunasSaoAsAtuais(p))
            {
                _previaRodando = false;
                _colunasDescartadas++;
                _ProximaPrevia();
                return;
            }
            // Pedido de uma escala que já era outra.
            if (p.EscalaVistaId >= 0 && !_EscalaSaoAsAtuais(p))
            {
                _previaRodando = false;
                _ProximaPrevia();
                return;
            }
            // The key is marked as tried only here, just before the job starts. Later non-forced
            // requests for it are then ignored for the rest of the session.
            _chavesTentadas.Add(p.Chave);
            _IniciarJob(p);
            // Paper, sheet-read and slot requests are passed to their own runners. This method
            // returns without running the shared "depois" below.
            if (p.PapelItem != null)
            {
                _RodarPapel(p);
                return;
            }
            if (p.LerFolhaId >= 0)
            {
                _RodarLerFolha(p);
                return;
            }
            if (p.EncaixesDaFolhaId >= 0)
            {
                _RodarEncaixes(p);
                return;
            }
            _itemNaExportacao = p.Item;
            // The mark is taken before the export, so the stored mark reflects the version at the
            // time of the request.
            var marca = p.Marca ?? p.Item?.MarcaVersao;
            string path = null;
            string motivo = null;
            TabelaPrevia tab = null;
            double wTab = 0, hTab = 0;
            ElementosDaFolha elementos = null;
            // The stopwatch is created only when the timing list exists.
            var relogioPedido = _rigTemposPrevia != null
                ? System.Diagnostics.Stopwatch.StartNew() : null;
            // Roda no contexto do Revit.
            Action atual = () =>
            {
                _pedidosAoRevit++;
                if (p.EscalaVistaId >= 0)
                {
                    if (_doc != null)
                        path = PreviaDeDetalhe.Exportar(_doc, p.EscalaVistaId,
                            p.EscalaFator, p.EscalaTextos, PreviaDeVista.PastaRaiz, out motivo,
                            p.EscalaMinimo ? 1d : 0d);
                    else if (_rigExportarDetalhe != null)
                        path = _rigExportarDetalhe(p.EscalaVistaId, p.EscalaFator, p.EscalaTextos);
                }
                else if (p.Larguras != null)
                {
                    if (_doc != null)
                        path = PreviaDeTabela.ExportarImagem(
                            _doc, ElementIdDe.De(p.TabelaColunasId), PreviaDeVista.PastaRaiz,
                            out wTab, out hTab, out motivo, p.Larguras);
                    else if (_rigExportarColunas != null)
                    {
                        var r = _rigExportarColunas(p.TabelaColunasId, p.Larguras);
                        if (r != null)
                        {
                            path = r.Item1; wTab = r.Item2; hTab = r.Item3;
                        }
                    }
                }
                else if (p.ElementosDaChave != null)
                {
                    if (_doc != null)
                        elementos = LeitorDeElementos.Ler(_doc, p.ElementosDaFolhaId, p.ElementosDaChave);
                    else if (_rigLerElementos != null)
                        elementos = _rigLerElementos(p.ElementosDaChave);
                }
                else if (p.TipoTituloId >= 0)
                {
                    if (_doc != null)
                        path = PreviaDeTituloDoTipo.Exportar(_doc, p.ViewportDoTipoId, p.TipoTituloId,
                            PreviaDeVista.PastaRaiz, out motivo);
                    else if (_rigExportarTituloDoTipo != null)
                        path = _rigExportarTituloDoTipo(p.TipoTituloId);
                }
                else if (p.CarimboFolhaId >= 0)
                {
                    if (_doc != null)
                    {
                        path = PreviaDeCarimbo.ExportarDaFolha(
                            _doc, ElementIdDe.De(p.CarimboFolhaId), PreviaDeVista.PastaRaiz,
                            out motivo);
                        _FluidezLinha("fases " + p.Chave + " " + PreviaDeCarimbo.UltimasFases);
                    }
                    else if (_rigExportarCarimboFolha != null)
                        path = _rigExportarCarimboFolha(p.CarimboFolhaId);
                }
                else if (p.FolhaImagemId >= 0)
                {
                    if (_doc != null)
                    {
                        // O refazer esquece a falha anterior.
                        if (p.Repeticao)
                            PreviaDeVista.EsquecerFalhas(p.FolhaImagemId);
                        path = PreviaDeVista.Obter(_doc, ElementIdDe.De(p.FolhaImagemId), out motivo);
                    }
                    else if (_rigExportarFolha != null)
                        path = _rigExportarFolha(p.FolhaImagemId);
                }
                else if (p.CarimboId >= 0)
                {
                    if (_doc != null)
                        path = PreviaDeCarimbo.Exportar(_doc, ElementIdDe.De(p.CarimboId),
                            PreviaDeVista.PastaRaiz, out motivo);
                    else if (_rigExportarCarimbo != null)
                        path = _rigExportarCarimbo(p.CarimboId);
                }
                else if (p.Tabela)
                {
                    // The table is first exported as an image. Only if no path comes back are its
                    // contents read into a TabelaPrevia.
                    if (_doc != null)
                    {
                        path = PreviaDeTabela.ExportarImagem(
                            _doc, p.Item.Id, PreviaDeVista.PastaRaiz,
                            out wTab, out hTab, out motivo);
                        _FluidezLinha("fases " + p.Chave + " " + PreviaDeTabela.UltimasFases);
                        // Sem imagem exportada: lê o conteúdo da tabela.
                        if (string.IsNullOrEmpty(path))
                            tab = PreviaDeTabela.Ler(_doc, p.Item.Id, out motivo);
                    }
                    else
                    {
                        if (_rigExportarVista != null)
                            path = _rigExportarVista(_IdDe(p.Item));
                        if (string.IsNullOrEmpty(path) && _rigLerTabela != null)
                            tab = _rigLerTabela(_IdDe(p.Item));
                    }
                }
                else
                {
                    if (_doc != null)
                    {
                        // O pedido refeito tira a vista da casa das falhas.
                        if (p.Repeticao)
                            PreviaDeVista.EsquecerFalhas(_IdDe(p.Item));
                        path = PreviaDeVista.Obter(_doc, p.Item.Id, out motivo);
                    }
                    else if (_rigExportarVista != null)
                        path = _rigExportarVista(_IdDe(p.Item));
                }
            };
            // Depois: entrega o resultado na tela e segue para o próximo pedido.
            Action depois = () =>
            {
                _DescansarDepoisDeJob();
                _previaRodando = false;
                _itemNaExportacao = null;
                // Each timing record is "elapsed ms|tick count|item name or key".
                if (relogioPedido != null)
                    _rigTemposPrevia?.Add(relogioPedido.ElapsedMilliseconds + "|"
                        + Environment.TickCount + "|" + (p.Item?.Name ?? p.Chave));
                // A result that arrives after the session is discarded is dropped, and the pump is
                // not restarted.
                if (_filaParada) return;
                // A tabela exportada diz o tamanho do papel.
                if (wTab > 0.5 && hTab > 0.5 && p.Item != null)
                {
                    var pe = p.Item.Papel;
                    pe.LarguraMm = wTab;
                    pe.AlturaMm = hTab;
                    pe.Estimado = false;
                    pe.Fonte = "tabela na folha";
                    p.Item.Papel = pe;
                }
                // These conditions mirror the first three export branches. Every other kind goes
                // to _PreviaChegou.
                if (p.EscalaVistaId >= 0)
                    _DetalheChegou(p, path);
                else if (p.Larguras != null)
                    _ColunasChegaram(p, path, wTab, hTab, motivo);
                else if (p.ElementosDaChave != null)
                    _ElementosChegaram(p.ElementosDaChave, elementos);
                else
                    _PreviaChegou(p, marca, path, tab, motivo);
                // Sem imagem nem tabela: programa nova tentativa.
                if (string.IsNullOrEmpty(path)
                    && tab == null && elementos == null)
                    _ProgramarNovaTentativa(p);
                else
                    _tentativasPrevia.Remove(p.Chave);
                // Only background requests advance the progress counter shown in the footer.
                if (!p.Prioritario) _fundoFeitos++;
                _AtualizarRodapeTelaNova();
                _ProximaPrevia();
            };
            // In test mode the export runs inline. An exception becomes the motive, and "depois"
            // still runs so the queue keeps moving.
            if (_SemRevitNemPonte)         // ensaio: direto, sem timers de tarefa de tela
            {
                try { atual(); } catch (Exception ex) { motivo = ex.Message; }
                depois();
                return;
            }
            // Otherwise the export is run through _NoContextoRevit, with the request's label, and
            // "depois" as the continuation.
            _NoContextoRevit(atual, depois, _RotuloDe(p));
        }

        /// <summary>
        /// <para>Entrega na tela a prévia exportada e a guarda no armazém.</para>
        /// </summary>
        private void _PreviaChegou(PedidoPrevia p, string marca,
            string caminho, TabelaPrevia tab, string motivo)
        {
            string msg = null;
            // The plan id is the store's partition. When it is null, Guardar may return null, and
            // the raw export path is used instead.
            var chave = _plano?.Id;
            // O bloco do título do tipo.
            if (p.TipoTituloId >= 0)
            {
                if (_imagensTipoTitulo == null) _imagensTipoTitulo = new Dictionary<long, string>();
                // A failed type-title export leaves any earlier image in place.
                if (!string.IsNullOrEmpty(caminho)) _imagensTipoTitulo[p.TipoTituloId] = caminho;
                _RefreshListaFamilias();
                return;
            }
            // O carimbo ou a imagem da folha.
            if (p.CarimboFolhaId >= 0 || p.FolhaImagemId >= 0)
            {
                var ehCarimbo = p.CarimboFolhaId >= 0;
                long fid = ehCarimbo ? p.CarimboFolhaId : p.FolhaImagemId;
                if (!string.IsNullOrEmpty(caminho))
                {
                    // A previous file is kept only for keys that _GuardarItensNoPreset marked.
                    var guardado = ArmazemDePrevias.Guardar(chave, p.Chave, _MarcaNoArmazem(marca), caminho,
                        out msg, guardarAnterior: _chavesDePreset.Contains(p.Chave)) ?? caminho;
                    // The cached image for that path is dropped, so the new file is loaded again.
                    _EsquecerImagem(guardado);
                    if (ehCarimbo)
                        _carimbosFolha[fid] = guardado;
                    else
                    {
                        _imagensFolha[fid] = guardado;
                        // Thumbnails cached under "titulo|<sheet id>|" are discarded so they pick
                        // up the new sheet image.
                        _cacheImagens?.TirarPrefixo("titulo|" + fid + "|");
                        _RefreshListaFamilias();       // a miniatura do item traz a imagem nova
                    }
                }
                else if (ehCarimbo)
                {
                    // Não veio o carimbo da folha pelo Revit: pula para o desenho do tipo.
                    var f = _retrato?.Folhas.FirstOrDefault(x => x.Id == fid);
                    if (f != null) _GarantirCarimbo(f.CarimboTipoId);
                }
                if (!string.IsNullOrEmpty(msg)) _avisoPrevias = msg;
                // The background is redrawn only when the result belongs to the selected sheet, or
                // to a stamp that sheet borrows.
                if (_IdDaFolha(_edicao?.Prancha(_chaveSel)) == fid
                    || (ehCarimbo && _CarimboEmprestadoNaAberta(fid)))
                    _RenderFolhaDeFundo();
                if (_balaoChave != null
                    && _IdDaFolha(_edicao?.Prancha(_balaoChave)) == fid)
                    _RefreshBalaoPrancha();           // o balão também mostra a imagem/carimbo da folha
                return;
            }
            // O desenho do carimbo do tipo.
            if (p.CarimboId >= 0)
            {
                if (!string.IsNullOrEmpty(caminho))
                {
                    // Type stamps are stored without a mark and always keep the previous file.
                    var guardado = ArmazemDePrevias.Guardar(chave, p.Chave, null, caminho,
                        out msg, guardarAnterior: true);
                    _carimbosCaminho[p.CarimboId] = guardado ?? caminho;
                }
                else
                    _carimbosCaminho[p.CarimboId] = null;
                if (!string.IsNullOrEmpty(msg)) _avisoPrevias = msg;
                if (_secaoAtual == "Familias") _RefreshFolhaFamilias();
                else _RenderFolhaDeFundo();
                return;
            }
            // A tabela (lista de materiais)
            if (p.Tabela)
            {
                if (!string.IsNullOrEmpty(caminho))
                {
                    // The table's image goes under the view key, and the preset check covers both
                    // the table key and the view key.
                    var chImg = ArmazemDePrevias.ChaveVista(_IdDe(p.Item));
                    var guardado = _GuardarImagemDoItem(
                        chave, chImg, marca, caminho,
                        _chavesDePreset.Contains(p.Chave) || _chavesDePreset.Contains(chImg), ref msg);
                    p.Item.PreviaCaminho = guardado ?? caminho;
                    p.Item.PreviaMotivo = null;
                    _EsquecerImagem(p.Item.PreviaCaminho);
                }
                else if (tab != null)
                {
                    _tabelasTela[_IdDe(p.Item)] = tab;
                    // Text is stored only when there is a plan id. Without one the table lives in
                    // memory only.
                    if (!string.IsNullOrEmpty(chave))
                        ArmazemDePrevias.GuardarTexto(
                            chave, p.Chave, _MarcaNoArmazem(marca), tab.Serializar(), out msg,
                            guardarAnterior: _chavesDePreset.Contains(p.Chave));
                }
                else
                    // tabela sem conteúdo na tela: o motivo aparece na área de prévia
                    p.Item.PreviaMotivo = motivo ?? "tabela sem conteúdo";
                if (_edicao?.Prancha(_chaveSel)?.Vista(_IdDe(p.Item)) != null)
                    _RenderFolhaDeFundo();
            }
            else
            {
                // On failure an existing image is kept, and a motive is set only when the item has
                // no image at all.
                if (!string.IsNullOrEmpty(caminho))
                {
                    var guardado = _GuardarImagemDoItem(
                        chave, p.Chave, marca, caminho,
                        _chavesDePreset.Contains(p.Chave), ref msg);
                    p.Item.PreviaCaminho = guardado ?? caminho;
                    p.Item.PreviaMotivo = null;
                    _EsquecerImagem(p.Item.PreviaCaminho);
                }
                else if (string.IsNullOrEmpty(p.Item.PreviaCaminho))
                    p.Item.PreviaMotivo = motivo ?? "sem prévia";
                if (_edicao?.Prancha(_chaveSel)?.Vista(_IdDe(p.Item)) != null)
                    _RenderFolhaDeFundo();
            }
            if (!string.IsNullOrEmpty(msg))
            {
                _avisoPrevias = msg;
                _avisoTela = msg;
                _AtualizarRodapeTelaNova();
            }
            // The item's preview area, its list thumbnail and, if open, the balloon of a sheet
            // showing the item are refreshed in all table and view cases.
            _DesenharConteudoPrevia(p.Item);
            _AtualizarMiniaturaDaLista(p.Item);
            if (_balaoChave != null
                && _edicao?.Prancha(_balaoChave)?.Vista(_IdDe(p.Item)) != null)
                _RefreshBalaoPrancha();
        }

        /// <summary>Aquece todas as miniaturas em tempo livre (baixa prioridade) para o hover da lista abrir instantâneo.</summary>
        private void _EncherFilaDeFundo()
        {
            // Each preference read is wrapped in try/catch. A failed read leaves the current value
            // in place.
            _FluidezIniciar();
            try { _renovarTudoNoFundo = Artemis.FrontEnd.Shared.PreferenciasUI.Ler("cp_renovar_vencidas_no_fundo", false); } catch { }
            try
            {
                // The light table host is on when the preference is set or when the environment
                // variable is "1".
                var hosp = Artemis.FrontEnd.Shared.PreferenciasUI.Ler("cp_tabela_hospedeira_leve", true)
                    || Environment.GetEnvironmentVariable("ARTEMIS_CP_HOSPEDEIRA_LEVE") == "1";
                PreviaDeTabela.HospedeiraLeve = hosp;
            }
            catch { }
            // Folhas primeiro, depois o papel e, por fim, as prévias de cartão.
            _EncherFilaDeFolhas();
            _EncherFilaDePapel();
            bool semFila = _semFilaDeFundo;
            try
            {
                // With the background preference turned off, sheets and paper are still queued,
                // but card previews are not.
                if (!Artemis.FrontEnd.Shared.PreferenciasUI.Ler("cp_previas_fundo", true))
                    semFila = true;
            }
            catch { }
            if (semFila || !_RenderPrevias)
                return;
            _GarantirEstadoPrevias();
            // Items that are parents of dependents get no card preview of their own.
            var itens = (_allItems ?? new List<PlaceableItem>())
                .Where(i => i != null && !i.EhMaeDeDependentes).ToList();
            _ = _filaPrevias.Count;
            // Every item is queued as a background request. Stored current previews never reach
            // the queue.
            foreach (var it in itens)
                _GarantirPrevia(it, false, false);
            foreach (var pf in _retrato?.Folhas ?? new List<CriarPranchasEngine.FolhaDoProjeto>())
            {
                _GarantirCarimboDaFolha(pf, false);
                _GarantirImagemDaFolha(pf, false);
            }
            // The total is counted after the queue is filled. It leaves out priority, paper and
            // sheet-read requests and includes the sheet stamps and images queued above.
            _fundoTotal = _filaPrevias.Count(p => !p.Prioritario && p.PapelItem == null
                && p.LerFolhaId < 0);
            _fundoFeitos = 0;
        }

        /// <summary>
        /// <para>O texto do rodapé do fundo: as folhas primeiro, depois o papel e, ao fim,
        /// as prévias de cartão, cada uma com o seu contador.
        /// </para>
        /// </summary>
        private string _TextoProgressoPrevias()
        {
            var txt = _TextoProgressoFolhas() + _TextoProgressoPapel();
            // The counter appears only while the queue is non-empty. Min clamps it, so 12 done of
            // 10 shows "10 de 10".
            if (_filaPrevias != null && _fundoTotal > 0 && _filaPrevias.Count > 0)
                txt += "Prévias "
                    + Math.Min(_fundoFeitos, _fundoTotal).ToString()
                    + " de " + _fundoTotal + " · ";
            return txt;
        }

        /// <summary>
        /// <para>Guarda no preset os itens desta vista: o que a sessão já tem entra no disco;
        /// o resto vai para a fila de prévias.</para>
        /// </summary>
        private int _GuardarItensNoPreset(IEnumerable<PlaceableItem> itens)
        {
            // Returns the number of items whose preview was written to, or already sat in, the
            // store. Items with nothing in hand are queued as background requests instead.
            _GarantirEstadoPrevias();
            int feitos = 0;
            foreach (var it in itens ?? new PlaceableItem[0])
            {
                if (it == null) continue;
                var viewIdx = _IdDe(it);
                string msg = null;
                if (it.Type == PlaceableType.Tabela || it.Type == PlaceableType.ListaMateriais)
                {
                    var chTab = ArmazemDePrevias.ChaveTabela(viewIdx);
                    var chImg = ArmazemDePrevias.ChaveVista(viewIdx);
                    // Marking the keys makes later exports for them keep the previous stored file
                    // too.
                    _chavesDePreset.Add(chTab);
                    _chavesDePreset.Add(chImg);
                    if (!string.IsNullOrEmpty(it.PreviaCaminho))
                    {
                        string m;
                        var jaN = ArmazemDePrevias.Obter(_plano?.Id, chImg, out m);
                        // Paths are compared case-insensitively. When the store already returns
                        // the item's own file, it is not written again.
                        var g = string.Equals(jaN, it.PreviaCaminho, StringComparison.OrdinalIgnoreCase)
                            ? jaN : ArmazemDePrevias.Guardar(_plano?.Id, chImg,
                                _MarcaNoArmazem(it.MarcaVersao), it.PreviaCaminho, out msg, guardarAnterior: true);
                        if (g != null) feitos++;
                    }
                    else if (_tabelasTela.TryGetValue(viewIdx, out var t)
                             && ArmazemDePrevias.GuardarTexto(_plano?.Id, chTab,
                                    _MarcaNoArmazem(it.MarcaVersao), t.Serializar(), out msg, guardarAnterior: true) != null)
                        feitos++;
                    else if (!_tabelasTela.ContainsKey(viewIdx))
                        _GarantirPrevia(it, false, false);
                }
                else
                {
                    var chImg = ArmazemDePrevias.ChaveVista(viewIdx);
                    _chavesDePreset.Add(chImg);
                    if (!string.IsNullOrEmpty(it.PreviaCaminho))
                    {
                        string m;
                        var jaN = ArmazemDePrevias.Obter(_plano?.Id, chImg, out m);
                        var g = string.Equals(jaN, it.PreviaCaminho, StringComparison.OrdinalIgnoreCase)
                            ? jaN : ArmazemDePrevias.Guardar(_plano?.Id, chImg,
                                _MarcaNoArmazem(it.MarcaVersao), it.PreviaCaminho, out msg, guardarAnterior: true);
                        if (g != null) feitos++;
                    }
                    else
                        _GarantirPrevia(it, false, false);
                }
                if (!string.IsNullOrEmpty(msg)) { _avisoPrevias = msg; _avisoTela = msg; }
            }
            return feitos;
        }

        /// <summary>
        /// <para>Ao fechar a janela, a sessão apaga a área de trabalho da memória.</para>
        /// </summary>
        private void _LigarDescarteDaSessao()
        {
            try
            {
                // In a standalone window, the discard is hooked to that window's Closed event.
                if (!_embedded && _window != null)
                {
                    _window.Closed += (s, e) => _DescartarMemoriaDaSessao();
                    return;
                }
                // Embutido: o descarte liga-se ao fechar da janela que hospeda a tela.
                if (_embeddedContent is FrameworkElement fe)
                {
                    fe.Loaded += (s, e) =>
                    {
                        var janela = Window.GetWindow(fe);
                        // Loaded can fire more than once, so the flag makes sure only one Closed
                        // handler is attached to the hosting window.
                        if (janela != null && !_limpezaPreviasLigada)
                        {
                            _limpezaPreviasLigada = true;
                            janela.Closed += (s2, e2) => _DescartarMemoriaDaSessao();
                        }
                    };
                }
            }
            catch { }
        }

        /// <summary>
        /// <para>Solta a sessão: a fila, os pincéis e os caminhos em memória. O que o disco já guardou
        /// continua lá.</para>
        /// </summary>
        private void _DescartarMemoriaDaSessao()
        {
            // The saved paper sizes are written first, and a failure there does not stop the rest
            // of the cleanup.
            try { _SalvarPapelGuardado(); } catch { }
            _vigiaFluidez?.Stop();
            _vigiaFluidez = null;
            _adiadas = null;
            _papelVencido = null;
            // With this flag set, _Enfileirar, _ProximaPrevia, _RodarUmaPrevia, the retry timers
            // and the "depois" handler all return early.
            _filaParada = true;
            _filaPrevias?.Clear();
            _tabelasTela?.Clear();
            _carimbosCaminho?.Clear();
            _bitmapsPrevia?.Clear();
            _cacheImagens?.Limpar();
            _larguraDoArquivo?.Clear();
            _carimbosFolha?.Clear();
            _imagensFolha?.Clear();
            _imagensTipoTitulo?.Clear();
            _elementosPorFolha?.Clear();
            // Only in-memory paths are cleared. Files already in the store stay on disk.
            foreach (var it in _allItems ?? new List<PlaceableItem>())
                it.PreviaCaminho = null;
            _LimparPreviasDaSessao();
        }

        /// <summary>Caminho do desenho de carimbo do tipo, só o que está no disco.</summary>
        private string _CaminhoCarimbo(long tipoId)
        {
            _GarantirEstadoPrevias();
            // Returns null for a negative id, for a type not yet resolved, and for a type whose
            // export failed.
            return tipoId >= 0 && _carimbosCaminho.TryGetValue(tipoId, out var c) ? c : null;
        }

        // Há exportador do carimbo real da folha ou da imagem da folha: o Revit ou o do ensaio.
        private bool _TemCarimboDaFolha => _TemRevit || _rigExportarCarimboFolha != null;
        private bool _TemImagemDaFolha => _TemRevit || _rigExportarFolha != null;

        /// <summary>Id da folha da prancha (-1 = folha nova ou sem folha no projeto).</summary>
        private long _IdDaFolha(PranchaTela p)
            => p != null && !p.Nova ? _retrato?.Folha(p.Chave)?.Id ?? -1L : -1L;

        /// <summary>
        /// O carimbo da prancha: o real da folha, o de outra folha do mesmo tipo, ou o desenho do tipo.
        /// </summary>
        private void _GarantirCarimboNaFolha(PranchaTela p)
        {
            // Tries three sources in order: the sheet's own stamp, the stamp of another sheet with
            // the same stamp type (for new sheets), then the type's drawing. The sheet sources are
            // used only when an exporter exists.
            if (p == null) return;
            var folha = p.Nova ? null : _retrato?.Folha(p.Chave);
            if (folha != null && _TemCarimboDaFolha) { _GarantirCarimboDaFolha(folha, true); return; }
            if (p.Nova && _TemCarimboDaFolha)
            {
                // The first sheet whose stamp type matches lends its stamp.
                var outra = _retrato?.Folhas.FirstOrDefault(x => x.CarimboTipoId == p.CarimboTipoId);
                if (outra != null) { _GarantirCarimboDaFolha(outra, true); return; }
            }
            _GarantirCarimbo(p.CarimboTipoId);
        }
    }
}
