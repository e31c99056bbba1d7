using System;
using System.Globalization;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Os parametros dos motores pelo nivel: abaixo de 100 a busca so fica mais grossa ou mais
    /// barata (passos maiores, menos posicoes, rodadas e tempo, menos log), nunca mais fina.
    /// </summary>
    public static partial class NivelProcessamento
    {
        public static string Descrever(int nivel)
        {
            return string.Format(CultureInfo.InvariantCulture, "nivel {0} (t={1:0.00})", Clamp(nivel), T(nivel));
        }

        /// <summary>Passo da varredura de posicoes: 1 mm na qualidade cheia ate 4 mm no mais rapido.</summary>
        public static double PassoVarreduraMm(int nivel) { return Math.Pow(4.0, T(nivel)); }

        /// <summary>Passo do cardapio de posicoes: dobra no mais rapido.</summary>
        public static double CardapioPassoMm(double passo, int nivel) { return passo * Math.Pow(2.0, T(nivel)); }

        /// <summary>Teto de posicoes que ramificam: 200 ate 20.</summary>
        public static int PosRamificamMax(int nivel) { return EscalarGeo(200, 20, T(nivel)); }

        /// <summary>Percentil de corte das posicoes: 1 (todas) ate 0,5.</summary>
        public static double PercentilCorte(int nivel) { return Math.Pow(0.5, T(nivel)); }

        /// <summary>Passos apos a primeira solucao livre: ate um quarto (minimo 1).</summary>
        public static int PassoPosLivre(int passo, int nivel) { return EscalarGeo(passo, Math.Max(1, passo / 4), T(nivel)); }

        /// <summary>Rodadas de negociacao: 8 ate 2.</summary>
        public static int Rodadas(int nivel) { return EscalarGeo(8, 2, T(nivel)); }

        /// <summary>Teto de tempo da negociacao na vista: sem teto (0) na qualidade cheia; 60 s ate 5 s abaixo dela.</summary>
        public static int MsVistaNegociacao(int nivel) { return T(nivel) <= 0 ? 0 : EscalarGeo(60000, 5000, T(nivel)); }

        public static bool LogsReduzidos(int nivel) { return Clamp(nivel) < 50; }

        public static bool LogsMinimos(int nivel) { return Clamp(nivel) < 20; }

        /// <summary>Fim do lote: o nivel volta a qualidade cheia.</summary>
        public static void Limpar() { Atual = 100; }

        /// <summary>O nivel em poucas palavras (a zona que ele controla: qualidade de 50 a 100, velocidade abaixo).</summary>
        public static string Pilula(int nivel)
        {
            return Clamp(nivel).ToString(CultureInfo.InvariantCulture) + "% · " + (Clamp(nivel) >= 50 ? "qualidade" : "velocidade");
        }

        /// <summary>O que o nivel muda nos motores.</summary>
        public static string Resumo(int nivel)
        {
            if (T(nivel) <= 0) return Pilula(nivel) + ": busca completa, sem teto de tempo na negociacao.";
            return string.Format(CultureInfo.InvariantCulture,
                "{0}: varredura a cada {1:0.#} mm, ate {2} posicoes, {3} rodadas de negociacao, teto de {4:0.#} s por vista{5}.",
                Pilula(nivel), PassoVarreduraMm(nivel), PosRamificamMax(nivel), Rodadas(nivel), MsVistaNegociacao(nivel) / 1000.0,
                LogsMinimos(nivel) ? ", log minimo" : LogsReduzidos(nivel) ? ", log reduzido" : "");
        }
    }
}
