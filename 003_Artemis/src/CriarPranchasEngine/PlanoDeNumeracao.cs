using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CriarPranchasEngine
{
    /// <summary>Uma folha que sera renumerada: o Id do Revit, o número de hoje e o de amanhã.</summary>
    public sealed class FolhaARenumerar
    {
        public long Id;
        public string Atual = "";
        public string Final = "";
    }
    /// <summary>Um passo da execução: o número a gravar numa prancha (temporário ou final).</summary>
    public sealed class PassoDeNumero
    {
        public long Id;
        public string Valor = "";
        public bool Temporario;
    }

    /// <summary>Ordena as renumerações para nunca colidirem na criação durante a execução.</summary>
    public static class PlanoDeNumeracao
    {
        /// <returns>Primeiro os passos temporários (liberam os números), depois os finais.</returns>
        /// <param name="prefixoTemporario">Não bate com o "^[A-Z]+-\d" da DETECÇÃO (já é do outro lado do padrão).</param>
        public static List<PassoDeNumero> Montar(IEnumerable<FolhaARenumerar> mudam,
            IEnumerable<string> fixos, out List<string> erros, string prefixoTemporario = "~ARTX-")
        {
            erros = new List<string>();
            List<FolhaARenumerar> ms = (mudam ?? new FolhaARenumerar[0])
                .Where(m => m != null && !string.Equals(m.Atual, m.Final, StringComparison.Ordinal)).ToList();
            HashSet<string> fix = new HashSet<string>((fixos ?? new string[0]).Select(EdicaoPranchas.ChaveNum));

            // A rejected sheet keeps its current number, which becomes fixed and can invalidate a
            // sheet accepted earlier. So the scan repeats until a full pass rejects nothing.
            bool trocou = true;
            while (trocou)
            {
                trocou = false;
                // Duplicates are counted afresh on each pass, over the sheets still in the list.
                HashSet<string> vistos = new HashSet<string>();
                foreach (FolhaARenumerar m in ms.ToList())
                {
                    string chF = EdicaoPranchas.ChaveNum(m.Final);
                    string erro = chF.Length == 0 ? "número vazio"
                        : fix.Contains(chF) ? "o número já é de outra prancha"
                        : !vistos.Add(chF) ? "número repetido" : null;
                    if (erro == null) continue;
                    erros.Add("Numerar " + m.Atual + " para " + m.Final + ": " + erro);
                    ms.Remove(m);
                    fix.Add(EdicaoPranchas.ChaveNum(m.Atual));
                    trocou = true;
                }
            }

            HashSet<string> finais = new HashSet<string>(ms.Select(m => EdicaoPranchas.ChaveNum(m.Final)));
            List<PassoDeNumero> passos = new List<PassoDeNumero>();
            int cont = 1;
            foreach (FolhaARenumerar m in ms)
            {
                string chAtual = EdicaoPranchas.ChaveNum(m.Atual);
                // Only a sheet whose current number is another sheet's target needs a temporary
                // number first. A-1→ →A-1 become ~ARTX-001 and ~ARTX-002, then A-2 and
                //
                if (!finais.Contains(chAtual) || chAtual == EdicaoPranchas.ChaveNum(m.Final)) continue;
                passos.Add(new PassoDeNumero { Id = m.Id, Valor = prefixoTemporario + cont++.ToString("000", CultureInfo.InvariantCulture), Temporario = true });
            }
            // Final numbers are written only after every temporary step, when all targets are
            // free.
            foreach (FolhaARenumerar m in ms) passos.Add(new PassoDeNumero { Id = m.Id, Valor = m.Final });
            return passos;
        }
    }
}
