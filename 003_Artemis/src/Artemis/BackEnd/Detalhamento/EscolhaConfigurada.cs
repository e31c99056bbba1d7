using System;

namespace Artemis.BackEnd.Detalhamento {
  public static class EscolhaConfigurada {
    /// <summary>
    /// Se a substituicao automatica PODE acontecer.
    ///
    /// So quando NADA foi configurado.
    /// </summary>
    public static bool SubstituicaoEhLegitima(string configurado) {
      // Whitespace alone counts as nothing configured, so a blank setting may be substituted.
      return string.IsNullOrWhiteSpace(configurado);
    }

    /// <summary>A mensagem do travamento.</summary>
    public static string MensagemAusente(string configurado, string rotuloDoAjuste, string ondeProcurou) {
      // The configured name is trimmed and null is shown as empty, so stray spaces in the settings
      // do not show up in the message.
      return "A " + rotuloDoAjuste + " escolhida em Preferências, " +
             "\"" + (configurado ?? "").Trim() + "\", não existe " + ondeProcurou + ".\n\n" +
             "O detalhamento foi interrompido de propósito: usar outra família no lugar " +
             "dela produziria um desenho errado com aparência de sucesso.\n\n" +
             "Carregue essa família no projeto, ou escolha em Preferências uma que exista aqui.";
    }

    /// <summary>
    /// Registra no log que nada foi configurado e qual escolha foi adotada.
    /// </summary>
    public static void LogarAdocaoSemConfiguracao(string rotuloDoAjuste, string adotado) {
      try { BatchLog.Log("  [escolha] sem " + rotuloDoAjuste + " configurada em Preferências — adotada \"" + (adotado ?? "?") + "\"."); } catch { }
    }

    /// <summary>
    /// Registra no log o travamento: a escolha configurada nao existe e nada foi substituido.
    /// </summary>
    public static void LogarAusencia(string configurado, string rotuloDoAjuste, string ondeProcurou) {
      // Wrapped in try so a logging failure can never replace or hide the interruption the caller
      // is reporting.
      try { BatchLog.Log("  [escolha] INTERROMPIDO: " + rotuloDoAjuste + " \"" + (configurado ?? "").Trim() + "\" " +
                         "não existe " + ondeProcurou + " — nada foi substituído em silêncio."); } catch { }
    }
  }
}
