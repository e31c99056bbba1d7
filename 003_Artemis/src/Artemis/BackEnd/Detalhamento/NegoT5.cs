using System;
using System.Collections.Generic;
using System.Globalization;

namespace Artemis.BackEnd.Detalhamento
{
    // Teste tardio 5 do nego: a SECAO PARALELA para k ELEVADO.
    // Interruptor partido pelo valor da chave: 0 = desligado, 7 (padrao) = ligado a partir de k >= 7,
    // qualquer outro inteiro positivo define o corte. O valor e limitado a [0, 100000].
    /// <summary>
    /// Leitura do interruptor da secao paralela e o teste SECO dela, de faca.
    /// </summary>
    internal static class NegoT5
    {
        private static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;

        public const string CHAVE_K_UNICO = "nego_paralelo_k_unico";
        public const int PADRAO_K_UNICO = 7;

        public static int LerKUnico()
        {
            // Padrao da Fabrica; se ilegivel, o padrao fixo.
            int fallback = PADRAO_K_UNICO;
            try
            {
                // A factory default that cannot be read falls back to the fixed 7, so the stored
                // key is always read against some fallback.
                fallback = Artemis.FrontEnd.Shared.PadraoFabrica.ValorInt(CHAVE_K_UNICO, PADRAO_K_UNICO);
            }
            catch
            {
                fallback = PADRAO_K_UNICO;
            }
            // The clamp also covers a negative stored value: it becomes 0, which turns the section
            // off. A value above 100000 stays at 100000.
            return Math.Clamp(CfgLeitura.LerIntCfg(CHAVE_K_UNICO, fallback), 0, 100000);
        }

        /// <summary>Avaliacao da memoria, de faca.
        /// CabeSemSoltura = cabe pela metade do teto.
        /// CabeComSoltura = passa da metade, mas o de dentro nao passa.
        /// NaoCabe = o de dentro passa da metade do teto, fica serial.</summary>
        public enum Memo { CabeSemSoltura, CabeComSoltura, NaoCabe }

        public static Memo AvaliarMemo(long celulas, long dentro, long celulasMax)
        {
            // The split is at half the ceiling with integer division. For example, with celulasMax
            // 1001 the half is 500, so 500 cells fit and 501 do not.
            if (celulas <= celulasMax / 2) return Memo.CabeSemSoltura;
            // Only the inner part is compared from here on. The total is already above half, so
            // the early release is what lets it fit.
            return dentro > celulasMax / 2 ? Memo.NaoCabe : Memo.CabeComSoltura;
        }

        /// <summary>A decisao da secao paralela, de faca, sem tocar em chave nem tela.</summary>
        public static bool Passaria(int k, int kUnico, bool efeito, int sozinhasAntes, Memo memo, string portao = null)
            => kUnico > 0 && k >= kUnico && efeito && sozinhasAntes == 0 && memo != Memo.NaoCabe && portao == null;

        /// <summary>Os portoes proprios da rodada, de faca: com a vista ligada (mais de 0 ms) a secao
        /// paralela nao roda, e com menos de 2 threads segue serial. null = nenhum.</summary>
        public static string Portao(int msVista, int threads)
        {
            // The view ceiling is checked before the thread count, so with both blocked only the
            // view reason is reported.
            if (msVista > 0) return "teto de VISTA do Nivel de processamento (a secao paralela nao roda)";
            return threads >= 2 ? null : "threads < 2 (a secao paralela nao roda)";
        }

        /// <summary>A linha seca de uma rodada com um so cluster: o que a T5 faria, de faca, sem estado.</summary>
        public static string LinhaSeco(string motor, int k, int kUnico, bool efeito,
            int sozinhasAntes, long celulas, long dentro, long celulasMax, string portao = null)
        {
            var memo = AvaliarMemo(celulas, dentro, celulasMax);
            string memoTxt = memo == Memo.CabeComSoltura ? "cabe com a soltura antecipada (a do serial)"
                : memo == Memo.CabeSemSoltura ? "cabe (sem soltura)"
                : "NAO cabe (o de dentro passa da metade: fica serial)";
            var bloqueios = new List<string>();
            // The kUnico 0 case and the k below the cut are exclusive, so at most one of these two
            // reasons appears.
            if (kUnico <= 0) bloqueios.Add("chave 0");
            else if (k < kUnico) bloqueios.Add("k < " + kUnico.ToString(CI));
            if (sozinhasAntes > 0)
                bloqueios.Add("sozinha em choque antes dele (congelada nova faria refazer)");
            if (memo == Memo.NaoCabe) bloqueios.Add("memo");
            if (portao != null) bloqueios.Add(portao);
            return string.Format(CI,
                "  [T5-SECO] ({0}) rodada com 1 cluster k={1}: memo {2} celula(s) na vista, {3} fora do cluster, "
                + "{4} dentro, metade do teto {5} -> {6} | sozinha(s) em choque antes dele: {7} | {8}={9} -> T5 {10}",
                motor, k, celulas, Math.Max(0L, celulas - dentro), dentro, celulasMax / 2, memoTxt,
                sozinhasAntes, CHAVE_K_UNICO, kUnico,
                bloqueios.Count == 0 ? "PASSARIA (com o efeito concorrente aberto)"
                    : "NAO passaria (" + string.Join(", ", bloqueios) + ")");
        }

        /// <summary>
        /// Sufixo do Nivel de processamento com o total de pares no memo e quantos estao vazios.
        /// </summary>
        public static string SufixoPares(Dictionary<long, Dictionary<long, byte>> memo)
        {
            // A null memo yields an empty suffix, so the log line simply carries no pairs part.
            if (memo == null) return "";
            int vaziones = 0;
            foreach (var par in memo)
                if (par.Value == null || par.Value.Count == 0) vaziones++;
            return string.Format(CI, " | pares no memo: {0} ({1} vazio(s))", memo.Count, vaziones);
        }

        /// <summary>O sufixo da T5 no msg do Nivel de processamento, de faca e fora da tela.</summary>
        public static string SufixoParalelo(int kUnico, int rodadas, int comSoltura,
            int serialMemo, int serialSozinha, int serialSemEfeito)
            => string.Format(CI,
                " | T5 (1 cluster, {0}={1}): {2} rodada(s) concorrente(s) ({3} com a soltura antecipada do memo); "
                + "ficaram no serial: memo {4}, sozinha antes {5}, sem efeito concorrente {6}",
                CHAVE_K_UNICO, kUnico, rodadas, comSoltura, serialMemo, serialSozinha, serialSemEfeito);
    }
}
