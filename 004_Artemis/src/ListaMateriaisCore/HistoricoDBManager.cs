using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ComprasDoMeuJeito;

namespace ListaMateriaisCore
{
    /// <summary>Os nomes da lista em memória: chave da peça → nome, a cor de cada chave e o nome como veio do banco.</summary>
    public class NomesDicionario
    {
        public Dictionary<string, string> Descricao { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Cor { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> DescricaoOriginal { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Banco de dados dos nomes: o dicionário do usuário (NomenclaturaManager) e, ao lado, a cor
    /// de cada chave em %AppData%\Artemis\Artemis_HistoricoCores.cfg (chave=#RRGGBB).
    /// </summary>
    public static class HistoricoDBManager
    {
        private static string _CaminhoCores()
        {
            return Path.Combine(Path.GetDirectoryName(NomenclaturaManager.GetConfigPath()), "Artemis_HistoricoCores.cfg");
        }

        public static Dictionary<string, string> Carregar()
        {
            return NomenclaturaManager.CarregarDicionario();
        }

        public static string ObterCor(string chave)
        {
            return _Cores().TryGetValue(chave ?? "", out string cor) ? cor : null;
        }

        /// <summary>Grava os nomes mudados desde que vieram do banco e as cores preenchidas.</summary>
        public static void SalvarElemento(NomesDicionario nd)
        {
            if (nd == null) return;
            var mudados = nd.Descricao.Where(kv => !nd.DescricaoOriginal.TryGetValue(kv.Key, out string o) || o != kv.Value)
                                      .ToDictionary(kv => kv.Key, kv => kv.Value);
            if (mudados.Count > 0) NomenclaturaManager.SalvarDicionario(mudados);
            var cores = _Cores();
            foreach (var kv in nd.Cor) if (!string.IsNullOrWhiteSpace(kv.Value)) cores[kv.Key] = kv.Value;
            File.WriteAllLines(_CaminhoCores(), cores.Select(kv => kv.Key + "=" + kv.Value), Encoding.UTF8);
        }

        private static Dictionary<string, string> _Cores()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(_CaminhoCores()))
                    foreach (string l in File.ReadAllLines(_CaminhoCores(), Encoding.UTF8))
                    {
                        int i = l.LastIndexOf('=');
                        if (i > 0) d[l.Substring(0, i)] = l.Substring(i + 1);
                    }
            }
            catch { }
            return d;
        }
    }
}
