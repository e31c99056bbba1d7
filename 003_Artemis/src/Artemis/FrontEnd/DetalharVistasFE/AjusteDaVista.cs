namespace Artemis.FrontEnd.DetalharVistasFE
{
 // O que o usuario decidiu para UMA vista: layout, nivel e tipos; nulo = sem mudanca
 public sealed class AjusteDaVista
 {
  public LayoutDaVista Layout;
  public int? Nivel;
  public TiposDaVista Tipos;

  /// <summary>
  /// Nivel counts as a change even when it is zero, because only HasValue is tested.
  /// </summary>
  public bool Alterada { get { return Layout != null || Nivel.HasValue || (Tipos != null && !Tipos.Vazio); } }

  internal AjusteDaVista Copia()
  {
   return new AjusteDaVista { Layout = Layout, Nivel = Nivel, Tipos = Tipos == null ? null : Tipos.Copia() };
  }
 }
}
