/*
 * Runs library requests on the Revit API thread when its external event fires. The window fills
 * the request fields (Op, the items, the target, DocEsperado, ColocarUltima and the silent flag)
 * and raises the event. Execute reads and clears Op and the silent flag, rejects a missing or
 * family document, and then runs one branch for the operation. Each branch either works through
 * BibliotecaAction and CarimbosAx or hands the work to a window Fluxo method, and results go back
 * through Janela callbacks. Janela.OcupadoComApi is true for the whole run, and a close the window
 * asked for meanwhile happens only at the end.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ProdutividadeArtemis.Biblioteca;
using VeuCargaBiblioteca = Artemis.FrontEnd.Produtividade.BibliotecaModerna.VeuCargaBiblioteca;

namespace Artemis.FrontEnd.Produtividade
{
    // Handler executado NO THREAD DA REVIT API (via ExternalEvent). A janela WPF
    // nunca chama a API direto: prepara os itens e dispara este handler.
    public class BibliotecaApiHandler : IExternalEventHandler
    {
        /// <summary>
        /// Each value selects one branch of Execute; Nenhuma means no pending request, and Execute
        /// returns without doing anything.
        /// </summary>
        public enum TipoOp
        {
            Nenhuma,
            Carregar,
            FluxoAdicionar,
            PickAdicionar,
            PickSubstituir,
            AbrirParaEditar,
            SalvarModelo,
            InserirModelo,
            InserirImagem,
            SalvarSistema,
            InserirSistema,
            SalvarVistas,
            InserirVistas,
            AtualizarPreview,
            AtualizarTodasVersao,
            VerificarAtualizacoes
        }

        /// <summary>
        /// Execute resets this to Nenhuma as soon as it starts, so raising the event again without
        /// setting a new value does nothing.
        /// </summary>
        public TipoOp Op = TipoOp.Nenhuma;
        // Só para Op = VerificarAtualizacoes: a checagem automática (no fundo, ao
        // abrir a janela) não avisa quando não há projeto ativo.
        public bool VerificacaoSilenciosa = false;
        

        /// <summary>
        /// Input for Carregar and AtualizarTodasVersao; Carregar treats null as an empty list, and
        /// only AtualizarTodasVersao clears it afterwards.
        /// </summary>
        public List<ItemBiblioteca> ItensParaCarregar = null;
        /// <summary>
        /// Read only by PickSubstituir, which clears it after the flow returns.
        /// </summary>
        public ItemBiblioteca ItemAlvoSubstituir = null;
        /// <summary>
        /// Target for AbrirParaEditar, AtualizarPreview and the Inserir flows; each of these clears
        /// it when done.
        /// </summary>
        public ItemBiblioteca ItemAlvo = null;
        // Download sem projeto (Revit aberto só na Biblioteca): o doc esperado
        // para carregar quando o usuário abrir um projeto; insere ao ativar.
        public bool ColocarUltima = false;
        /// <summary>
        /// Execute takes this and clears it once an active project is confirmed, so it affects at
        /// most one Carregar.
        /// </summary>
        public Document DocEsperado = null;

        // Referência à janela para devolver resultados
        public BibliotecaModerna Janela = null;
        
        /// <summary>
        /// Op and VerificacaoSilenciosa are copied to locals and reset before any work, so a
        /// request is used once even if a branch throws.
        /// </summary>
        public void Execute(UIApplication app)
        {
            TipoOp op = Op;
            Op = TipoOp.Nenhuma;
            bool silencioso = VerificacaoSilenciosa;
            VerificacaoSilenciosa = false;
            // Set before the try so the finally always clears it, including after the early
            // returns below.
            if (Janela != null) Janela.OcupadoComApi = true;
            
            try
            {
                if (Janela == null) return;
                if (op == TipoOp.Nenhuma) return;
                
                UIDocument uidoc = app.ActiveUIDocument;
                // With no document or a family document open, the user is warned, except during a
                // silent automatic update check, where nothing is shown.
                if (uidoc == null || uidoc.Document == null || uidoc.Document.IsFamilyDocument)
                {
                    if (op != TipoOp.VerificarAtualizacoes || !silencioso) Janela.AvisarSemProjeto();
                    return;
                }
                Document doc = uidoc.Document;
                Document esperado = DocEsperado;
                DocEsperado = null;

                // When the load was meant for another document that is still valid and isn't the
                // active one, nothing is loaded. ColocarUltima is reset and the footer names the
                // first pending item, or "item" when the list is empty.
                if (op == TipoOp.Carregar && esperado != null
                    && esperado.IsValidObject && !doc.Equals(esperado))
                {
                    var pend = ItensParaCarregar ?? new List<ItemBiblioteca>();
                    ColocarUltima = false;
                    Janela.AvisarRodape("☁ \"" + (pend.Count > 0 ? pend[0].Nome : "item")
                                        + "\" baixado — o projeto ativo mudou; arraste de novo para inserir.");
                }
                else if (op == TipoOp.Carregar)
                {
                    int falhas;
                    Family ultima;
                    var itens = ItensParaCarregar ?? new List<ItemBiblioteca>();
                    System.Diagnostics.Stopwatch swCarga = System.Diagnostics.Stopwatch.StartNew();
                    VeuCargaBiblioteca.Diario("-> handler Carregar: " + itens.Count + " item(ns)");
                    // Returns the number of families loaded and also gives the failure count and
                    // the last Family loaded, which is placed at the end if ColocarUltima is set.
                    int n = BibliotecaAction.CarregarVarias(doc, itens, out falhas, out ultima);
                    VeuCargaBiblioteca.Diario("   LoadFamily do lote: " + n + " ok, " + falhas + " falha(s) em " + swCarga.ElapsedMilliseconds + " ms");
                    Janela.AoCarregarConcluido(n, falhas);
                    // Versão do objeto da Biblioteca: itens antigos (gerados pela
                    // versão original do Artemis) são carregados já convertidos.
                    int convertidos = 0;
                    // Conversion pass over local family items whose VersaoRevit is known and below
                    // 2027 (2024 is checked, 2027 or no version is skipped). It finds a loaded
                    // family whose name equals the canonical name, ignoring case, and registers
                    // it. Errors are swallowed so the load still finishes.
                    try
                    {
                        foreach (var it in itens)
                        {
                            if (it == null || it.Tipo != TipoItem.Familia || it.EhRemoto) continue;
                            if (!it.VersaoRevit.HasValue || it.VersaoRevit.Value >= 2027) continue;
                            string canon = BibliotecaAction.NomeCanonicoVersao(it.Nome);
                            var converted = new FilteredElementCollector(doc).OfClass(typeof(Family))
                                .Cast<Family>().FirstOrDefault(f => f.Name.Equals(canon, StringComparison.OrdinalIgnoreCase));
                            if (converted != null)
                            {
                                BibliotecaAction.AdicionarDoProjeto(doc, converted, it.Categoria, canon);
                                convertidos++;
                            }
                        }
                    }
                    catch { }
                    if (convertidos > 0) Janela.AoAtualizarVersaoBiblioteca(convertidos);
                    // Rastreia cargas de objetos remotos (Artemis-AX) para a
                    // verificação de atualizações.
                    try
                    {
                        // Remote family items get stamped only when at least one family loaded (n
                        // > 0). The stamping runs in its own transaction, and
                        // VerificarAtualizacoes reads these stamps back later.
                        var remotosAx = System.Linq.Enumerable.ToList(
                            System.Linq.Enumerable.Where(itens, x => x != null && x.EhRemoto
                                && x.Tipo == TipoItem.Familia));
                        if (n > 0 && remotosAx.Count > 0)
                        using (var tw = new Transaction(doc, "Artemis — Carimbo Biblioteca"))
                        {
                            tw.Start();
                            CarimbosAx.Registrar(doc, remotosAx);
                            tw.Commit();
                        }
                    }
                    catch { }
                    // The overlay closes before the optional placement below; the finally closes
                    // it again.
                    Janela.FecharVeuCarga("carga concluida: " + n + " ok, " + falhas + " falha(s), " + swCarga.ElapsedMilliseconds + " ms no handler");
                    VeuCargaBiblioteca.Diario("<- handler Carregar em " + swCarga.ElapsedMilliseconds + " ms");
                    if (ColocarUltima && ultima != null)
                        BibliotecaModerna.ColocarFamilia(uidoc, ultima);
                    ColocarUltima = false;
                }
                else if (op == TipoOp.AbrirParaEditar)
                {
                    if (ItemAlvo != null)
                    {
                        app.OpenAndActivateDocument(ItemAlvo.CaminhoArquivo);
                    }
                    ItemAlvo = null;
                }
                else if (op == TipoOp.AtualizarTodasVersao)
                {
                    int falhas;
                    // The callback reports each name as it is processed; the return value is the
                    // count updated and falhas the count that failed.
                    int rran = BibliotecaAction.AtualizarFamiliasParaVersaoAtual(doc, ItensParaCarregar, 2027, (nome) => Janela.ProgressoAtualizacao(nome), out falhas);
                    Janela.AoTerminarAtualizarTodas(rran, falhas);
                    ItensParaCarregar = null;
                }
                else if (op == TipoOp.VerificarAtualizacoes)
                {
                    // 1) Objetos remotos (Artemis-AX) efetivamente carregados
                    //    neste projeto: lê nossos próprios marcadores
                    var carimbos = CarimbosAx.Ler(doc);
                    // 2) Catálogo-espelho atual
                    List<ItemBiblioteca> espelho;
                    // If the catalog can't be read, the empty list means no updates are found, but
                    // the stamp count is still reported.
                    try { espelho = BibliotecaRemota.Itens; }
                    catch { espelho = new List<ItemBiblioteca>(); }
                    // 3) Cruza por identidade estável; hash diferente = desatualizado
                    var carregados = new HashSet<string>(System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Cast<Family>(new FilteredElementCollector(doc).OfClass(typeof(Family))),
                        (Family f) => f.Name),
                        System.StringComparer.OrdinalIgnoreCase);
                    // A stamp counts only if its family is still loaded. It is matched to a
                    // catalog item by IdRemoto, and a different hash marks that catalog item as
                    // outdated. For example, a stamp with hash "a1" against a catalog hash "b2" is
                    // added; a stamp whose Id isn't in the catalog is skipped.
                    var achados = new List<ItemBiblioteca>();
                    foreach (var cg in carimbos)
                    {
                        if (string.IsNullOrEmpty(cg.Familia) || !carregados.Contains(cg.Familia)) continue;
                        var atual = System.Linq.Enumerable.FirstOrDefault(espelho,
                            (ItemBiblioteca r) => cg.Id.Equals(r.IdRemoto, StringComparison.OrdinalIgnoreCase));
                        if (atual != null && !string.Equals(atual.HashRemoto, cg.Hash, StringComparison.OrdinalIgnoreCase))
                            achados.Add(atual);
                    }
                    // The silent flag goes along so the window can decide whether to report "no
                    // updates".
                    Janela.AoVerificarAtualizacoes(achados, carimbos.Count, silencioso);
                }
                else if (op == TipoOp.AtualizarPreview)
                {
                    if (ItemAlvo != null && ItemAlvo.Tipo == TipoItem.Familia)
                    {
                        // The preview sits beside the family file with the same name, so Porta.rfa
                        // becomes Porta.png.
                        string pngPath = Path.ChangeExtension(ItemAlvo.CaminhoArquivo, ".png");
                        bool ok = BibliotecaAction._PreviewRealistaDoRfa(uidoc.Document.Application, ItemAlvo.CaminhoArquivo, pngPath);
                        Janela.AoTerminarAtualizarPreview(ItemAlvo, ok);
                    }
                    ItemAlvo = null;
                }
                else if (op == TipoOp.SalvarModelo)
                {
                    // The save and insert flows run in the window's own code, which runs here in
                    // this API context because it receives uidoc and app.
                    Janela.FluxoSalvarModelo(uidoc, app);
                }
                else if (op == TipoOp.InserirModelo)
                {
                    Janela.FluxoInserirModelo(uidoc, app, ItemAlvo);
                    ItemAlvo = null;
                }
                else if (op == TipoOp.InserirImagem)
                {
                    Janela.FluxoInserirImagem(uidoc, app, ItemAlvo);
                    ItemAlvo = null;
                }
                else if (op == TipoOp.SalvarSistema)
                {
                    Janela.FluxoSalvarSistema(uidoc, app);
                }
                else if (op == TipoOp.InserirSistema)
                {
                    Janela.FluxoInserirSistema(uidoc, app, ItemAlvo);
                    ItemAlvo = null;
                }
                else if (op == TipoOp.SalvarVistas)
                {
                    Janela.FluxoSalvarVistas(uidoc, app);
                }
                else if (op == TipoOp.InserirVistas)
                {
                    Janela.FluxoInserirVistas(uidoc, app, ItemAlvo);
                    ItemAlvo = null;
                }
                else if (op == TipoOp.FluxoAdicionar)
                {
                    Janela.FluxoAdicionarDoProjeto(doc, app);
                }
                else if (op == TipoOp.PickAdicionar)
                {
                    Janela.FluxoPickAdicionar(uidoc, app);
                }
                else if (op == TipoOp.PickSubstituir)
                {
                    Janela.FluxoPickSubstituir(uidoc, app, ItemAlvoSubstituir);
                    ItemAlvoSubstituir = null;
                }
            }
            catch (Exception ex)
            {
                // Each report step is wrapped on its own so a failure while reporting the error
                // can't escape Execute.
                try { if (Janela != null) Janela.FecharVeuCarga("erro no handler (" + op + "): " + ex.Message); } catch { }
                try { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); } catch { }
            }
            finally
            {
                if (Janela != null)
                {
                    // O véu de carga nunca deve ficar aberto após o handler Carregar.
                    if (op == TipoOp.Carregar)
                    {
                        // Closes the overlay after Carregar on every path, including the
                        // changed-document branch and the exception path.
                        try { Janela.FecharVeuCarga("fim do handler Carregar"); } catch { }
                    }

                    // The busy flag clears first; a close requested while the API was busy happens
                    // now, once.
                    Janela.OcupadoComApi = false;
                    if (Janela.FecharAoTerminar)
                    {
                        Janela.FecharAoTerminar = false;
                        try { Janela.Close(); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Name Revit shows for this external event handler.
        /// </summary>
        public string GetName()
        {
            return "RaltaTix — Biblioteca de Familias";
        }
    }
}
