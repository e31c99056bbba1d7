using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>
    /// IA das cotas em sombra: um modelo linear, lido de um arquivo de texto ("nome peso" por
    /// linha, '#' comenta), preve pela cena lida do Revit quantas cotas ficam na vista. Roda ao
    /// lado do motor sem mudar nada; so mede o acerto no log. Cada peso multiplica o numero de
    /// itens da lista de mesmo nome na arvore da cena ("tubos", "elementos", "paredes", ...);
    /// "intercepto" entra sozinho.
    /// </summary>
    public class IACotasSombra
    {
        public readonly Dictionary<string, double> Pesos = new Dictionary<string, double>(StringComparer.Ordinal);
        public string Origem;

        public class Previsao
        {
            public double Cotas;
            public string Modelo;
        }

        public static IACotasSombra Carregar(string arq)
        {
            var m = new IACotasSombra { Origem = arq };
            foreach (string linha in File.ReadAllLines(arq))
            {
                string l = linha.Trim();
                if (l.Length == 0 || l.StartsWith("#")) continue;
                string[] p = l.Split(new[] { ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
                m.Pesos[p[0]] = double.Parse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return m;
        }

        public Previsao Prever(Dictionary<string, object> arvore)
        {
            double s = 0;
            foreach (var kv in Pesos)
                s += kv.Value * (kv.Key == "intercepto" ? 1
                    : arvore != null && arvore.TryGetValue(kv.Key, out object o) && o is ICollection col ? col.Count : 0);
            return new Previsao { Cotas = Math.Max(0, s), Modelo = Origem };
        }
    }

    /// <summary>
    /// A sombra no lote: Antes preve com o modelo de %AppData%\Artemis\IA\modelo_cotas_sombra_v1.txt
    /// (relido quando o arquivo muda); sem o arquivo, desligada (cota_ia_sombra) ou com erro de
    /// leitura, nao ha previsao e Depois nao faz nada.
    /// </summary>
    public static class IACotasSombraNoLote
    {
        private static IACotasSombra _ia;
        private static DateTime _iaData;

        public static IACotasSombra.Previsao Antes(Dictionary<string, object> arvore)
        {
            try
            {
                if (!CfgLeitura.LerBoolCfg("cota_ia_sombra", true)) return null;
                string arq = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "IA", "modelo_cotas_sombra_v1.txt");
                if (!File.Exists(arq)) return null;
                DateTime data = File.GetLastWriteTimeUtc(arq);
                if (_ia == null || _iaData != data || _ia.Origem != arq) { _ia = IACotasSombra.Carregar(arq); _iaData = data; }
                return _ia.Prever(arvore);
            }
            catch (Exception e)
            {
                _ia = null;
                try { BatchLog.Log("[COTAS-IA-SOMBRA] modelo NAO carregado: " + e.Message); } catch { }
                return null;
            }
        }

        /// <summary>Compara a previsao com as cotas que ficam (as do motor menos as cortadas pela densidade).</summary>
        public static void Depois(IACotasSombra.Previsao prev, ResultadoCotas res)
        {
            if (prev == null || res == null) return;
            var fora = new HashSet<string>(res.Eliminadas.Select(e => e.Quem), StringComparer.Ordinal);
            int ficam = res.Cotas.Count(c => !fora.Contains(c.Id));
            try
            {
                BatchLog.Log(string.Format(CultureInfo.InvariantCulture, "[COTAS-IA-SOMBRA] previstas {0:0.0}, lancadas {1} (erro {2:0.0}) | {3}",
                    prev.Cotas, ficam, prev.Cotas - ficam, prev.Modelo));
            }
            catch { }
        }
    }
}
