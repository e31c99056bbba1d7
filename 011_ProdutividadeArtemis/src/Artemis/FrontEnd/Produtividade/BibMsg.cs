using System;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>
    /// Mensagens da Biblioteca no padrão RaltaTix (DialogoAviso): erro vira modal com
    /// detalhes para enviar ao suporte; as demais mensagens viram modal informativo.
    /// </summary>
    internal static class BibMsg
    {
        /// <param name="mensagem">Texto da mensagem.</param>
        /// <param name="titulo">Título quando info/aviso; ignorado em erro.</param>
        public static void Show(string mensagem, string titulo = "RaltaTix — Biblioteca")
        {
            // Loading overlays are closed first so the modal is not hidden behind them; failures
            // here and in the dialog are swallowed, so Show never throws.
            try { global::CriarVistas.OverlayCarregando.FecharTodos(); } catch { }
            try
            {
                string detalhe;
                string tituloErro = _TituloDeErro(mensagem ?? "", out detalhe);
                if (tituloErro != null)
                {
                    DialogoAviso.Erro(
                        null,
                        "Tente de novo. Se o erro continuar, copie os detalhes abaixo e envie ao suporte do RaltaTix.",
                        tituloErro,
                        new OpcoesAviso { Detalhes = string.IsNullOrWhiteSpace(detalhe) ? null : detalhe });
                }
                else
                {
                    DialogoAviso.Info(null, mensagem ?? "", titulo ?? "RaltaTix — Biblioteca");
                }
            }
            catch { }
        }

        /// <summary>Mapeia "Erro ao X: detalhe" em título
        /// PT-BR + detalhe; null se não for erro.</summary>
        internal static string _TituloDeErro(string mensagem, out string detalhe)
        {
            detalhe = null;
            // Only text starting with "Erro" (any case) counts as an error; anything else returns
            // null and is shown as information.
            if (mensagem == null || !mensagem.StartsWith("Erro", StringComparison.OrdinalIgnoreCase)) return null;
            int sep = mensagem.IndexOf(':');
            string cabecalho = sep >= 0 ? mensagem.Substring(0, sep).Trim() : "";
            // With no colon the header is empty and the whole text becomes the detail.
            detalhe = sep >= 0 ? mensagem.Substring(sep + 1).Trim() : mensagem;
            // "Erro ao salvar: x" gives the title "Não foi possível salvar" and the detail "x".
            if (cabecalho.StartsWith("Erro ao ", StringComparison.OrdinalIgnoreCase) && cabecalho.Length > "Erro ao ".Length)
                return "Não foi possível " + cabecalho.Substring("Erro ao ".Length);
            // Cabeçalho depois do prefixo não e' o nome da ação ("tentou" reaproveitado, etc):
            // mensagem crua e' o melhor detalhe possivel.
            if (sep >= 0 && !cabecalho.Equals("Erro", StringComparison.OrdinalIgnoreCase)) detalhe = mensagem;
            return "Algo deu errado na Biblioteca";
        }
    }
}
