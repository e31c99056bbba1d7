using System;
using System.Collections.Generic;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>O plano dos quadros do efeito Tentativas: que motor cada etapa usa e que posicoes
    /// (ranks do leque) cada tag mostra.</summary>
    public static class PlanoTentativas
    {
        /// <summary>O motor de tag da etapa pelo nome ("ET.01 Tubos" e "Tubos" dao "tubo"); null
        /// para as etapas sem motor de tag (cotas, comprimento de tubo, organizar...).</summary>
        public static string MotorDaEtapa(string etapa)
        {
            string e = (etapa ?? "").ToLowerInvariant();
            if (e.Contains("tubos")) return "tubo";
            if (e.Contains("colunas")) return "coluna";
            if (e.Contains("pecas") || e.Contains("peças")) return "peca";
            if (e.Contains("acessorios") || e.Contains("acessórios")) return "acessorio";
            if (e.Contains("conexoes") || e.Contains("conexões")) return "conexao";
            return null;
        }

        /// <summary>Os ranks mostrados, em ordem: os primeiros do leque (ate maxRanks, sem passar
        /// de quadros) e, por ultimo, a posicao final, que fica na tela. Sem final (-1), so os primeiros.</summary>
        public static List<int> RanksUsados(int tamanho, int idxFinal, int maxRanks, int quadros)
        {
            var r = new List<int>();
            int n = Math.Min(tamanho, Math.Min(maxRanks, quadros));
            bool comFinal = idxFinal >= 0 && idxFinal < tamanho;
            for (int i = 0; i < tamanho && r.Count < n - (comFinal ? 1 : 0); i++)
                if (i != idxFinal) r.Add(i);
            if (comFinal && n > 0) r.Add(idxFinal);
            return r;
        }
    }
}
