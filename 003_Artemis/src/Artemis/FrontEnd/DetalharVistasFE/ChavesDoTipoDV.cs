using System;
using System.Collections.Generic;
using Artemis.FrontEnd.Detalhamento;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
 // ChavesDoTipoDV: toda a pergunta "que chaves este tipo de area de tubo liga, com qual densidade" passa por aqui. A conta vive em SubAreasCfg.
 public static class ChavesDoTipoDV
 {
  public static readonly string[] Abas = { "pb", "corte", "3d", "elev" };

  public static string IdSessao(string nome)
  {
   try
   {
    // Names from the stored sessions and the argument are both normalized before comparing,
    // ignoring case.
    string alvo = SessoesTagTubo.NormalizarNome(nome);
    foreach (SessaoTagTubo s in SessoesTagTubo.Carregar())
    {
     if (s != null && string.Equals(SessoesTagTubo.NormalizarNome(s.Nome), alvo, StringComparison.OrdinalIgnoreCase))
      return s.Id;
    }
   }
   catch { }
   return null;
  }

  public static bool EhPassadaDeTubo(string tipoId) { return SubAreasCfg.EhPassadaDeTubo(tipoId); }

  public static bool TemDensidade(string tipoId) { return SubAreasCfg.TemDensidade(tipoId); }

  public static List<string> ChavesLigado(string tipoId, string aba) { return SubAreasCfg.ChavesLigado(tipoId, aba); }

  /// <summary>
  /// The engine key is the type id itself.
  /// </summary>
  public static string ChaveDoMotor(string tipoId) { return tipoId; }

  public static List<string> ChavesDensidade(string tipoId) { return SubAreasCfg.ChavesDensidade(tipoId); }

  public static bool LigadoNasPrefs(string tipoId, string aba) { return SubAreasCfg.LigadoNasPrefs(tipoId, aba); }

  public static bool Travado(string tipoId, string aba) { return SubAreasCfg.Travado(tipoId, aba); }

  public static int DensidadeNasPrefs(string tipoId) { return SubAreasCfg.DensidadeNasPrefs(tipoId); }
 }
}
