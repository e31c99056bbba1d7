using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ComprasDoMeuJeito
{
    // --- uma linha do dicionário de nomes: o nome de compra e se a peça entra na lista ---
    public class EntradaNomenclatura
    {
        public string Nome { get; set; }
        public bool Incluir { get; set; }
    }

    /// <summary>
    /// Dicionário de nomes do usuário (chave da peça → nome de compra), em
    /// %AppData%\Artemis\Artemis_Nomenclatura.json, ao lado do sidecar da semente.
    /// </summary>
    public static class NomenclaturaManager
    {
        public static string GetConfigPath()
        {
            string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, "Artemis_Nomenclatura.json");
        }

        public static Dictionary<string, EntradaNomenclatura> CarregarComStatus()
        {
            var dic = new Dictionary<string, EntradaNomenclatura>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string p = GetConfigPath();
                if (!File.Exists(p)) return dic;
                using (FileStream fs = File.OpenRead(p))
                {
                    var lido = _Serializador().ReadObject(fs) as Dictionary<string, EntradaNomenclatura>;
                    if (lido != null) foreach (var kv in lido) if (kv.Value != null) dic[kv.Key] = kv.Value;
                }
            }
            catch { /* arquivo ilegível: começa vazio */ }
            return dic;
        }

        public static void SalvarComStatus(Dictionary<string, EntradaNomenclatura> dic)
        {
            string p = GetConfigPath();
            using (FileStream fs = File.Create(p)) _Serializador().WriteObject(fs, new Dictionary<string, EntradaNomenclatura>(dic));
        }

        /// <summary>Só os nomes (chave → nome), para quem não trata o "não listar".</summary>
        public static Dictionary<string, string> CarregarDicionario()
        {
            return CarregarComStatus().ToDictionary(kv => kv.Key, kv => kv.Value.Nome, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Grava os nomes mantendo o "incluir" que cada chave já tinha.</summary>
        public static void SalvarDicionario(Dictionary<string, string> nomes)
        {
            var dic = CarregarComStatus();
            foreach (var kv in nomes)
            {
                EntradaNomenclatura e;
                if (dic.TryGetValue(kv.Key, out e)) e.Nome = kv.Value;
                else dic[kv.Key] = new EntradaNomenclatura { Nome = kv.Value, Incluir = true };
            }
            SalvarComStatus(dic);
        }

        private static System.Runtime.Serialization.Json.DataContractJsonSerializer _Serializador()
        {
            return new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Dictionary<string, EntradaNomenclatura>),
                new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }
    }
}
