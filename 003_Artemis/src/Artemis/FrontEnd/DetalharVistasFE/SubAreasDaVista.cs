/*
 * Holds one view's sub-area overrides, on/off and density for each pipe-area type, keyed without
 * regard to case, and turns them into the engine's string. Each value resolves in layers. The view
 * uses its own entry, else preferences. The sub-area uses its own entry, else the sub-area
 * defaults, which fall back to preferences when not given.
 */
using System;
using System.Collections.Generic;

namespace Artemis.FrontEnd.DetalharVistasFE
{
 // ligado + densidade por tipo de area de tubo nas sub-areas de UMA vista; o que nao esta aqui segue as preferencias
 public sealed class SubAreasDaVista
 {
  public Dictionary<string, bool> Ligado = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
  public Dictionary<string, int> Densidade = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

  public bool Vazio { get { return Ligado.Count == 0 && Densidade.Count == 0; } }

  /// <summary>
  /// New dictionaries with the same entries, so editing the copy leaves the original untouched.
  /// </summary>
  public SubAreasDaVista Copia()
  {
   SubAreasDaVista c = new SubAreasDaVista();
   foreach (KeyValuePair<string, bool> kv in Ligado) c.Ligado[kv.Key] = kv.Value;
   foreach (KeyValuePair<string, int> kv in Densidade) c.Densidade[kv.Key] = kv.Value;
   return c;
  }

  // so os tipos em que a sub-area difere da vista: "chave=ligado:densidade:ligadoNaVista", separados por virgula
  public static string SerializarParaMotor(TiposDaVista t, Func<string, bool> prefsLigado, Func<string, int> prefsDens, Func<string, bool> subLigado = null, Func<string, int> subDens = null)
  {
   // Without sub-area defaults, preferences serve both layers.
   if (subLigado == null) subLigado = prefsLigado;
   if (subDens == null) subDens = prefsDens;
   List<string> partes = new List<string>();
   if (t == null) return "";
   foreach (TipoDeTagDV tipo in TiposDeTagDV.Todos)
   {
    bool temDens = ChavesDoTipoDV.TemDensidade(tipo.Id);
    bool ligadoPrefs = prefsLigado(tipo.Id);
    // Types without density use a fixed 100, so density alone never makes them differ.
    int densPrefs = temDens ? prefsDens(tipo.Id) : 100;
    bool b;
    int n;
    bool ligadoVista = t.Ligado.TryGetValue(tipo.Id, out b) ? b : ligadoPrefs;
    int densVista = t.Densidade.TryGetValue(tipo.Id, out n) ? n : densPrefs;
    bool ligadoSub = t.SubAreas.Ligado.TryGetValue(tipo.Id, out b) ? b : subLigado(tipo.Id);
    int densSub = t.SubAreas.Densidade.TryGetValue(tipo.Id, out n) ? n : (temDens ? subDens(tipo.Id) : 100);
    // An entry is written only when on/off differs, or when both are on with different densities.
    // View on at 60 and sub-area on at 80 gives "id=1:80:1"; sub-area off and view on gives
    // "id=0::1". Density is clamped to 0..100, so 130 is written as 100.
    if (ligadoSub != ligadoVista || (temDens && ligadoSub && densSub != densVista))
     partes.Add(ChavesDoTipoDV.ChaveDoMotor(tipo.Id) + "=" + (ligadoSub ? "1" : "0") + ":" + (temDens && ligadoSub ? Math.Max(0, Math.Min(100, densSub)).ToString() : "") + ":" + (ligadoVista ? "1" : "0"));
   }
   return string.Join(",", partes.ToArray());
  }

  /// <summary>
  /// Returns the ids of types that are on in the sub-areas but off in the view, resolving both
  /// layers the same way as SerializarParaMotor.
  /// </summary>
  public static List<string> LigadosSoNasSubAreas(TiposDaVista t, Func<string, bool> prefsLigado, Func<string, bool> subLigado = null)
  {
   if (subLigado == null) subLigado = prefsLigado;
   List<string> ids = new List<string>();
   if (t == null) return ids;
   foreach (TipoDeTagDV tipo in TiposDeTagDV.Todos)
   {
    bool b;
    bool ligadoPrefs = prefsLigado(tipo.Id);
    bool ligadoVista = t.Ligado.TryGetValue(tipo.Id, out b) ? b : ligadoPrefs;
    bool ligadoSub = t.SubAreas.Ligado.TryGetValue(tipo.Id, out b) ? b : subLigado(tipo.Id);
    if (ligadoSub && !ligadoVista) ids.Add(tipo.Id);
   }
   return ids;
  }
 }
}
