using System;
using System.Collections.Generic;
using Artemis.FrontEnd.Detalhamento;

namespace Artemis.FrontEnd.DetalharVistasFE
{
 // a lista de tipos de area de tubo vive em SubAreasCfg; aqui so a entrada (TipoDeTagDV) e a busca por id
 public sealed class TipoDeTagDV
 {
  public string Id;
  public string Nome;
  public string ChaveDensidade;
  public bool DaTagDeTubos;
 }

 public static class TiposDeTagDV
 {
  public static readonly string[] PrefixosVista = { "det_pb_", "det_corte_", "det_3d_", "det_elev_" };

  /// <summary>
  /// A fresh list is built from SubAreasCfg on every read, so De repeats that work on each call.
  /// </summary>
  public static List<TipoDeTagDV> Todos
  {
   get
   {
    List<TipoDeTagDV> lista = new List<TipoDeTagDV>();
    foreach (SubAreasCfg.Tipo t in SubAreasCfg.Tipos())
     lista.Add(new TipoDeTagDV { Id = t.Id, Nome = t.Nome, ChaveDensidade = t.ChaveDensidade, DaTagDeTubos = t.DaTagDeTubos });
    return lista;
   }
  }

  public static TipoDeTagDV De(string id)
  {
   foreach (TipoDeTagDV t in Todos)
   {
    // Ids match ignoring case. With duplicate ids, the first one wins.
    if (string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) return t;
   }
   return null;
  }
 }
}
