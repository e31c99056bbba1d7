/*
 * Keeps a paused detailing batch alive in the add-in's memory after the command returns, so Revit
 * is free while the loading screen offers resume or close. GuardarSePausou stores the remaining
 * views, the counts and the set of created elements in one static Sessao, and wires the screen's
 * buttons to queue work on an ExternalEvent. Fila.Execute later runs that work inside Revit's API
 * context. _Retomar rebuilds the batch context, tracks new elements through DocumentChanged and
 * runs the detailing again, which may pause once more. _Fechar either drops the session or deletes
 * the view annotations the batch recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.TelaCarregamento;
using Artemis.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
 public static class PausaDoLoteDV
 {
 /// <summary>
 /// The single pending session, or null when none exists. Resume and discard clear it before they
 /// act, so a second click finds nothing.
 /// </summary>
 static volatile Sessao _s;
 /// <summary>
 /// The queue and its event are created once, on the first pause, and reused by every later pause.
 /// </summary>
 static Fila _fila;
 static ExternalEvent _evento;
 /// <summary>
 /// Tracking state is set together by ComecarRastreio and cleared together by PararRastreio.
 /// </summary>
 static Document _docRastreio;
 static HashSet<long> _criadosRastreio;
 static Application _appRastreio;
 public static bool Ligada { get; private set; }

 public static void LerChave()
 {
  // Any failure reading the setting leaves pause enabled.
  try { Ligada = CfgLeitura.LerBoolCfg("dv_pausa", true); }
  catch { Ligada = true; }
 }

 // botões na classe chamadora: nunca JIT da TelaCarregamentoPage num metodo que tambem pode ficar no motor
 [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
 public static bool PedidaNaTela(TelaCarregamentoPage tela)
 {
  return tela != null && tela.PausaPedida;
 }

 [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
 public static void HabilitarNaTela(TelaCarregamentoPage tela)
 {
  if (tela != null) tela.HabilitarPausa();
 }

 public static bool HaLotePausado { get { return _s != null; } }

 static void Log(string s)
 {
  try { BatchLog.Log("  [PAUSA] " + s); BatchLog.Flush(); } catch { }
 }

 // grava tudo que o lote criar no projeto: o que entra no documento vai para o conjunto, o que sai e retirado dele
 public static void ComecarRastreio(Document doc, HashSet<long> destino)
 {
  // Detaches any earlier subscription first, so the handler is never attached twice.
  PararRastreio();
  if (doc == null || destino == null) return;
  try
  {
   _docRastreio = doc;
   _criadosRastreio = destino;
   _appRastreio = doc.Application;
   _appRastreio.DocumentChanged += _AoMudar;
  }
  catch { _appRastreio = null; }
 }

 public static void PararRastreio()
 {
  try
  {
   if (_appRastreio != null) _appRastreio.DocumentChanged -= _AoMudar;
  }
  catch { }
  _appRastreio = null;
  _docRastreio = null;
  _criadosRastreio = null;
 }

 static void _AoMudar(object s, DocumentChangedEventArgs a)
 {
  try
  {
   // Reads the field once, so the checks and loops keep using the same set even if PararRastreio
   // clears the field meanwhile.
   HashSet<long> c = _criadosRastreio;
   // Only changes in the tracked project count; events from other open documents are ignored.
   if (c == null || _docRastreio == null || !a.GetDocument().Equals(_docRastreio)) return;
   foreach (ElementId el in a.GetAddedElementIds())
    c.Add(ElementIdCompat.ValorId(el));
   // An element the batch created and then deleted leaves the set. Removing an element that
   // existed before the batch does nothing, because it was never added.
   foreach (ElementId el in a.GetDeletedElementIds())
    c.Remove(ElementIdCompat.ValorId(el));
  }
  catch { }
 }

 // o conjunto do lote e criado UMA vez e passado por todas as retomadas
 public static HashSet<long> NovoConjunto()
 {
  return new HashSet<long>();
 }

 // True quando a sessao virou lote pausado e o chamador deve TERMINAR, deixando o Revit livre
 public static bool GuardarSePausou(DetalharVistas.Detalhamento det, Document doc, TelaCarregamentoPage tela, int totalLote, int feitasAntes, HashSet<long> criados, int partes)
 {
  // Returns false, so the caller finishes normally, unless the run stopped at a view, a screen can
  // show the pause and views remain.
  if (det == null || !det.PausouNaVista || tela == null || det.VistasQueFaltam == null || det.VistasQueFaltam.Count == 0) return false;
  Sessao s;
  try {
   if (_fila == null) { _fila = new Fila(); _evento = ExternalEvent.Create(_fila); }
  } catch (Exception ex) { Log("ExternalEvent nao nasceu: " + ex.Message + " - o lote termina como esta"); return false; }
  s = new Sessao();
  s.Doc = doc;
  s.Ctx = SessaoRevisaoDV.ContextoDoLote;
  s.Faltam = new List<ElementId>(det.VistasQueFaltam);
  s.Total = totalLote;
  s.Feitas = feitasAntes + det.VistasGravadasAntesDaPausa;
  s.Tela = tela;
  // A null set becomes an empty one, so Criados.Count and the later deletion still work.
  s.Criados = criados ?? new HashSet<long>();
  s.Partes = partes;
  try { s.NomeDoc = doc.Title; } catch { s.NomeDoc = ""; }
  // The done count comes from what remains. With Total 40 and 12 views left, Feitas is 28, and it
  // is never below 0.
  s.Feitas = Math.Max(0, s.Total - s.Faltam.Count);
  // The session is published before the buttons become live. If the screen cannot enter pause, it
  // is withdrawn again at 262.
  _s = s;
  Log("lote pausado (parte " + partes + "): " + s.Feitas + " de " + s.Total + " vistas prontas, " + s.Faltam.Count + " para retomar, " + s.Criados.Count + " elemento(s) criados pelo lote ate aqui. O comando termina: Revit livre.");
  try
  {
   // Neither callback touches the model. Each only queues work that Fila.Execute runs later in a
   // valid API context, and the close callback carries the choice of whether to delete.
   tela.EntrarEmPausa(
    s.Feitas, s.Total,
    delegate { _Enfileirar(delegate(UIApplication app) { _Retomar(app); }); },
    delegate (bool apagar) { _Enfileirar(delegate(UIApplication app) { _Fechar(app, apagar); }); });
  } catch (Exception ex) {
   Log("a tela nao entrou em pausa: " + ex.Message);
   _s = null; return false;
  }
  return true;
 }

 static void _Enfileirar(Action<UIApplication> a)
 {
  Fila f = _fila; ExternalEvent ev = _evento;
  // With no queue or event, the click is dropped.
  if (f == null || ev == null) return;
  f.Acoes.Enqueue(a);
  try { ev.Raise(); }
  catch (Exception ex) { Log("Raise falhou: " + ex.Message); }
 }

 public static void DescartarSeHouver(string motivo)
 {
  Sessao s = _s;
  if (s == null) return;
  _s = null;
  Log("lote pausado descartado (" + motivo + "): " + s.Feitas + " de " + s.Total + " vistas ficam detalhadas, " + s.Faltam.Count + " sem detalhar");
  try { if (s.Tela != null) s.Tela.Encerrar(); } catch { }
 }

 static void _Retomar(UIApplication app)
 {
  Sessao s = _s;
  if (s == null) return;
  TelaCarregamentoPage velha = s.Tela;
  // A closed project ends the session, because there is nothing left to resume.
  if (s.Doc == null || !s.Doc.IsValidObject) { _Sumir(s, "o projeto do lote foi fechado"); return; }
  Document doc = null;
  try { if (app != null && app.ActiveUIDocument != null) doc = app.ActiveUIDocument.Document; } catch { }
  // Resume runs only in the batch's own project. Otherwise the session stays and the screen
  // returns to pause, so the user can switch projects and click again.
  if (doc == null || !doc.Equals(s.Doc))
  {
   Log("retomar recusado: o projeto ativo nao e o do lote");
   try { velha.VoltarAPausa("Para retomar, volte ao projeto \"" + s.NomeDoc + "\" no Revit."); } catch { }
   return;
  }
  if (s.Ctx == null || s.Ctx.CommandData == null) { try { velha.VoltarAPausa("Não foi possível retomar. Abra o Detalhar Vistas de novo."); } catch { } return; }
  List<ElementId> restantes = new List<ElementId>();
  // Views deleted during the pause are skipped. With 10 left and 2 deleted, 8 resume and the log
  // reports 2.
  foreach (ElementId id in s.Faltam)
  {
   try { if (s.Doc.GetElement(id) is View) restantes.Add(id); }
   catch { }
  }
  if (restantes.Count == 0) { _Sumir(s, "as vistas que faltavam nao existem mais"); return; }
  // If another detailing holds the guard, the session stays paused.
  if (!GuardaDetalhamento.Entrar("Detalhar Vistas (DV) — retomar")) { try { velha.VoltarAPausa("Outro detalhamento está em andamento. Retome quando ele terminar."); } catch { } return; }
  bool compacta = false;
  try { compacta = velha.EstavaNaCompacta; } catch { }
  // Partes counts runs: the first run is part 1, and each resume adds one.
  int partes = s.Partes + 1;
  Log("retomando (parte " + partes + "): " + restantes.Count + " vista(s), " + (s.Faltam.Count - restantes.Count) + " apagada(s) na pausa");
  // Cleared before the run, so a new pause inside it can install a fresh session.
  _s = null;
  // The new screen takes over the old screen's list, elapsed time, progress and compact mode, then
  // the old screen closes.
  TelaCarregamentoPage nova = DetalharVistas.Detalhamento.PreAbrirTela(s.Total);
  try
  {
   if (nova != null)
   {
    HabilitarNaTela(nova);
    _Continuar(nova, velha, s.Total);
    if (compacta) nova.IrParaCompacta();
   }
  } catch { }
  try { velha.Encerrar(); } catch { }

  ConfigTemporaria cfg = s.Ctx.Config;
  bool aplicouConfig = false;
  AjustesPorVistaDV ajustes = null;
  DetalharVistas.Detalhamento det = new DetalharVistas.Detalhamento();
  bool pausa = false;
  try
  {
   PlanoPorVista plano = s.Ctx.Plano;
   // When there is no batch config but the plan needs one, an empty case-insensitive config is
   // created for the per-view adjustments.
   if (cfg == null && plano != null && AjustesPorVistaDV.PrecisaCfgDoLote(plano))
    cfg = new ConfigTemporaria(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), null);
   if (cfg != null) { cfg.AplicarTemporariamente(); aplicouConfig = true; }
   if (plano != null && plano.Ids().Count > 0) ajustes = AjustesPorVistaDV.Preparar(s.Doc, plano, cfg, nova);
   try { NivelProcessamento.Aplicar(s.Ctx.NivelGlobal); } catch { }
   det.VistasParaDetalhar = restantes;
   det.TelaPreAberta = nova;
   if (ajustes != null) det.AjustesPorVista = ajustes;
   // Tracking runs only around ExecutarCom. Elements added by this part join the same set carried
   // over from earlier parts.
   ComecarRastreio(s.Doc, s.Criados);
   GuardaDetalhamento.PermitirAninhada();
   det.ExecutarCom(app, new ElementSet(), s.Ctx.CommandData);
   PararRastreio();
   // a retomada tambem pode virar lote pausado
   pausa = PausaDoLoteDV.GuardarSePausou(det, s.Doc, nova, s.Total, s.Total - restantes.Count, s.Criados, partes);
   if (!pausa) Log("lote retomado terminou (parte " + partes + ")");
  }
  catch (Exception ex)
  {
   Log("retomada falhou: " + ex);
   try { DialogoAviso.Erro(null, "As vistas já detalhadas continuam no modelo. Abra o Detalhar Vistas de novo para detalhar as que faltam.", "Não foi possível retomar o detalhamento", new OpcoesAviso { Detalhes = ex.Message }); } catch { }
  }
  finally
  {
    // Cleanup runs in reverse of setup. The new screen closes only if this part did not pause
    // again, because a new session keeps it as its screen. The guard taken at 307 is released
    // last.
    PararRastreio();
    try { if (ajustes != null) ajustes.SairCfg(); } catch { }
    if (aplicouConfig) { try { cfg.Restaurar(); } catch { } }
    try { if (ajustes != null) ajustes.LimparTmp(); } catch { }
    try { PoliticaEscrita.EmLote = false; } catch { }
    try { NivelProcessamento.Limpar(); } catch { }
    if (!pausa) { try { if (nova != null) nova.Encerrar(); } catch { } }
    GuardaDetalhamento.Sair("Detalhar Vistas (DV) — retomar");
  }
 }

 // a tela nova chega com o decorrido zerado e a lista vazia: lista, decorrido e progresso vem da velha
 [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
 static void _Continuar(TelaCarregamentoPage nova, TelaCarregamentoPage velha, int total)
 {
  string[] feitas; double[] dur; bool[] ok;
  velha.ConcluidasDoLote(out feitas, out dur, out ok);
  double dec = velha.DecorridoNaPausaSeg;
  double progresso = 0;
  try { progresso = velha.ProgressoExibido; } catch { }
  nova.ContinuarLote(feitas, dur, ok, total, dec < 0 ? 0 : dec, progresso);
  Log("tela da retomada continua o lote: " + feitas.Length + " de " + total + " prontas na lista, decorrido " + Math.Round(dec < 0 ? 0 : dec) + " s");
 }

 /// <summary>
 /// Clears _s only if it still holds this session, so ending an old session cannot wipe a newer
 /// one.
 /// </summary>
 static void _Sumir(Sessao s, string motivo)
 {
  if (_s == s) _s = null;
  Log("lote pausado encerrado: " + motivo);
  try { if (s.Tela != null) s.Tela.Encerrar(); } catch { }
 }

 static void _Fechar(UIApplication app, bool apagar)
 {
  Sessao s = _s;
  if (s == null) return;
  // Without deletion, the model is left as it is.
  if (!apagar)
  {
   _Sumir(s, "fechado pelo usuario, mantendo o que foi detalhado (" + s.Feitas + " de " + s.Total + " vistas)");
   return;
  }
  if (s.Doc == null || !s.Doc.IsValidObject)
  {
   _Sumir(s, "o projeto do lote foi fechado (nada apagado)");
   return;
  }
  int apagados = 0, ignorados = 0; string erro = null;
  // A failed deletion is logged and shown to the user, and the session ends either way.
  try { apagados = _ApagarOQueOLoteFez(s.Doc, s.Criados, out ignorados); }
  catch (Exception ex) { erro = ex.Message; Log("apagar falhou: " + ex); }
  _Sumir(s, erro == null ? "fechado pelo usuario apagando o que o lote fez: " + apagados + " anotacao(oes) apagadas, " + ignorados + " elemento(s) criados que nao sao anotacao ficaram" : "fechado pelo usuario; apagar falhou: " + erro);
  if (erro != null)
  {
   try { DialogoAviso.Erro(null, "O que já foi detalhado continua no modelo. Use \"Apagar detalhes\" do Detalhar Vistas se precisar.", "Não foi possível apagar o que o lote fez", new OpcoesAviso { Detalhes = erro }); } catch { }
  }
 }

 public static int ApagarOQueOLoteFez(Document doc, IEnumerable<long> criados, out int ignorados)
 {
  return _ApagarOQueOLoteFez(doc, criados, out ignorados);
 }

 // apaga so as anotacoes de vista criadas pelo lote; o que nao e anotacao fica e e contado em ignorados. Transacao propria.
 static int _ApagarOQueOLoteFez(Document doc, IEnumerable<long> criados, out int ignorados)
 {
  ignorados = 0;
  List<ElementId> apagar = new List<ElementId>();
  foreach (long v in criados ?? System.Linq.Enumerable.Empty<long>())
  {
   Element e = null;
   try { e = doc.GetElement(ElementIdCompat.DeId(v)); } catch { }
   // Ids that no longer resolve are skipped and not counted.
   if (e == null) continue; // ja foi
   // deletar a cota de outra vista apagaria a cota do usuario (por isso e a lista de criados, nunca todos os daquela vista)
   bool e_anotacao_da_vista = false;
   // An element counts as a view annotation when it is not a type and not a view and has a valid
   // owner view. Everything else is counted in ignorados and kept.
   try { e_anotacao_da_vista = !(e is ElementType) && e.OwnerViewId != null && e.OwnerViewId != ElementId.InvalidElementId && !(e is View); } catch { }
   if (e_anotacao_da_vista) apagar.Add(e.Id);
   else ignorados++;
  }
  // With nothing to delete, no transaction is opened.
  if (apagar.Count == 0) return 0;
  using (Transaction t = new Transaction(doc, "RaltaTix — Apagar o que o lote fez"))
  {
   t.Start();
   // Tries one bulk delete first. If that throws, it deletes one by one and counts only successes,
   // skipping ids already gone, for example removed along with an earlier element. Both paths
   // commit.
   try { doc.Delete(apagar); }
   catch
   {
    int n = 0;
    foreach (ElementId id in apagar)
    {
     try { if (doc.GetElement(id) != null) { doc.Delete(id); n++; } }
     catch { }
    }
    t.Commit();
    return n;
   }
   t.Commit();
   return apagar.Count;
  }
 }

 // a fila do ExternalEvent: cada acao roda isolada, e a falha de uma vai para o log sem parar as outras
 sealed class Fila : IExternalEventHandler
 {
  public readonly ConcurrentQueue<Action<UIApplication>> Acoes = new ConcurrentQueue<Action<UIApplication>>();
  public void Execute(UIApplication app)
  {
   Action<UIApplication> a;
   // Drains every queued action in one call, in the order the actions were queued.
   while (Acoes.TryDequeue(out a))
   {
    try { a(app); }
    catch (Exception ex) { Log("acao falhou: " + ex); }
   }
  }
  public string GetName() { return "RaltaTix Detalhar Vistas — pausa"; }
 }

 // estado que vive na memoria do AddIn: sobrevive ao comando terminar, nao sobrevive a um reinicio do Revit, e nao vai para arquivo nenhum
 sealed class Sessao
 {
  public Document Doc;
  public string NomeDoc;
  public ContextoLoteRevisao Ctx;
  public List<ElementId> Faltam = new List<ElementId>();
  public int Total;
  public int Feitas;
  public TelaCarregamentoPage Tela;
  public HashSet<long> Criados = new HashSet<long>();
  /// <summary>
  /// A new session starts as part 1.
  /// </summary>
  public int Partes = 1;
 }
 }
}
