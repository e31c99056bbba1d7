/*
 * Loads and saves the estimator's learned memory as a JSON file: one global scale, an average
 * shape per view type, and an observed shape per view keyed by project and id. Carregar reads the
 * file and hands back the type map, the views of the requested project and a validated scale.
 * Salvar learns from one run's observed costs and predicted shapes and blends them into the stored
 * values with exponential weights. It then trims old views and writes through a temporary file.
 * Any read failure or version mismatch yields an empty memory, and any save failure is swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Artemis.FrontEnd.TelaCarregamento
{
    /// <summary>
    /// Memoria persistente do estimador, em JSON.
    /// Uma escala unica liga a forma prevista a milissegundos; cada tipo de
    /// vista guarda a sua media; cada vista ja vista, a forma observada.
    /// Gravacao por arquivo temporario.
    /// </summary>
    public static class EstimativaMemoria
    {
        /// <summary>
        /// Exponential blend weights: new value = (1 − α)·old + α·observation.
        /// </summary>
        public const double ALFA_VISTA = 0.5;
        public const double ALFA_TIPO = 0.3;
        public const int MAX_VISTAS = 20000;
        public const int MIN_VISTAS_PARA_APRENDER = 5;
        public const int MIN_VISTAS_TIPO = 3;
        public const int VERSAO = 3;
        public const double ALFA_ESCALA = 0.5;
        public const double MIN_FRACAO_CONCLUIDA = 0.8;

        /// <summary>
        /// Overrides the storage path when set; otherwise the file lives under the user's
        /// application data folder.
        /// </summary>
        public static string CaminhoArquivo;

        public static void Carregar(string chaveProjeto, IList<string> ids,
            out Dictionary<string, double> memTipo, out Dictionary<string, double> memVista,
            out double escala)
        {
            var dados = Ler();
            // A non-finite or non-positive stored scale falls back to 1.
            escala = dados.Escala > 0 && !double.IsNaN(dados.Escala) && !double.IsInfinity(dados.Escala)
                ? dados.Escala : 1.0;
            memTipo = new Dictionary<string, double>(dados.Tipos, StringComparer.Ordinal);
            memVista = new Dictionary<string, double>(StringComparer.Ordinal);
            // Without a project key, only type memory and scale are returned, since view keys are
            // "project:id".
            if (string.IsNullOrEmpty(chaveProjeto)) return;
            foreach (string id in ids)
                if (dados.Vistas.TryGetValue(chaveProjeto + ":" + id, out var ent))
                    memVista[id] = ent.F;
        }

        public static void Salvar(string chaveProjeto, IList<string> ids, IList<string> tipos,
            double[] custos, double[] formasPrevistas)
        {
            try
            {
                int n = custos.Length;
                // Custos e formas previstas devem ter o mesmo comprimento;
                // conta quantas vistas foram observadas.
                int obs = custos.Count(c => c >= 0);
                // Mismatched lengths abort learning. Mismatched types only disable the per-type
                // update.
                if (ids.Count != n || formasPrevistas.Length != n) return;
                if (tipos != null && tipos.Count != n) tipos = null;
                // Learning needs at least five observed views and at least 80% of all views
                // observed. Example: 10 views with 7 observed is rejected.
                if (obs < MIN_VISTAS_PARA_APRENDER || obs < MIN_FRACAO_CONCLUIDA * n) return;
                double gasto = 0, prevista = 0;
                for (int i = 0; i < n; i++)
                    if (custos[i] >= 0)
                    {
                        gasto += custos[i];
                        prevista += formasPrevistas[i];
                    }
                if (!(gasto > 0) || !(prevista > 0)) return;
                // Ratio of real milliseconds to predicted shape for this run. Example: 12000 ms
                // observed over a predicted 6000 gives 2, so a view costing 3000 ms has shape
                // 1500.
                double observacao = gasto / prevista;

                // Formas observadas por tipo, na escala desta execucao.
                var dados = Ler();
                long agoraTicks = DateTime.UtcNow.Ticks;
                bool podeVistas = !string.IsNullOrEmpty(chaveProjeto);
                var porTipo = new Dictionary<string, List<double>>(StringComparer.Ordinal);
                for (int i = 0; i < n; i++)
                {
                    if (custos[i] < 0) continue;
                    string tipo = tipos != null ? tipos[i] : null;
                    if (tipo == null) continue;
                    if (!porTipo.TryGetValue(tipo, out var lista)) porTipo[tipo] = lista = new List<double>();
                    lista.Add(custos[i] / observacao);   // forma observada
                }
                var maduros = porTipo.Where(kv => kv.Value.Count >= MIN_VISTAS_TIPO).ToList();
                // History means stored type averages exist, or a view of this project was already
                // remembered.
                bool haHistoria = dados.Tipos.Count > 0 || (podeVistas && ids.Any(id => dados.Vistas.ContainsKey(chaveProjeto + ":" + id)));
                if (!haHistoria && maduros.Count < 2) return;    // primeira aprendizagem exige ao menos dois tipos maduros
                // With history the scale moves halfway toward this run. Example: 1.8 stored and 2
                // observed gives 1.9. A first run sets it directly.
                dados.Escala = haHistoria
                    ? (1 - ALFA_ESCALA) * dados.Escala + ALFA_ESCALA * observacao
                    : observacao;
                if (podeVistas)
                    for (int i = 0; i < n; i++)
                    {
                        if (custos[i] < 0) continue;
                        double forma = custos[i] / observacao;
                        string chave = chaveProjeto + ":" + ids[i];
                        if (dados.Vistas.TryGetValue(chave, out var ent))
                        {
                            // Each remembered view is blended with its new shape and its timestamp
                            // refreshed, which protects it from pruning.
                            ent.F = (1 - ALFA_VISTA) * ent.F + ALFA_VISTA * forma;
                            ent.Ticks = agoraTicks;
                        }
                        else dados.Vistas[chave] = new Entrada { F = forma, Ticks = agoraTicks };
                    }
                // Type averages need at least MIN_VISTAS_TIPO views per type. Types are written
                // only when two or more are mature or some type memory already exists.
                if (maduros.Count >= 2 || dados.Tipos.Count > 0)
                    foreach (var kv in maduros)
                    {
                        double med = kv.Value.Average();
                        dados.Tipos[kv.Key] = dados.Tipos.TryGetValue(kv.Key, out double ant)
                            ? (1 - ALFA_TIPO) * ant + ALFA_TIPO * med : med;
                    }

                // Beyond MAX_VISTAS entries, the views with the oldest timestamps are removed
                // first.
                if (dados.Vistas.Count > MAX_VISTAS)
                    foreach (string velho in dados.Vistas.OrderBy(x => x.Value.Ticks)
                        .Take(dados.Vistas.Count - MAX_VISTAS).Select(x => x.Key).ToList())
                        dados.Vistas.Remove(velho);

                dados.Versao = VERSAO;
                string caminho = Caminho();
                Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                string tmp = caminho + ".tmp";
                // The full file is written to a temporary path first, then replaces the existing
                // file.
                using (var fs = File.Create(tmp)) Serializador().WriteObject(fs, dados);
                if (File.Exists(caminho)) File.Delete(caminho);
                File.Move(tmp, caminho);
            }
            catch { /* memoria e insumo opcional: nunca deve abortar a verificacao */ }
        }

        static DataContractJsonSerializer Serializador()
        {
            var ws = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };
            return new DataContractJsonSerializer(typeof(Dados), ws);
        }

        static string Caminho() => CaminhoArquivo ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "estimativa_tempo.json");

        static Dados Ler()
        {
            try
            {
                string caminho = Caminho();
                if (File.Exists(caminho))
                {
                    Dados dados;
                    using (var fs = File.OpenRead(caminho)) dados = Serializador().ReadObject(fs) as Dados;
                    // Files with another version are ignored and replaced on the next save.
                    if (dados != null && dados.Versao == VERSAO)
                    {
                        if (dados.Tipos == null) dados.Tipos = new Dictionary<string, double>();
                        if (dados.Vistas == null) dados.Vistas = new Dictionary<string, Entrada>();
                        // Null view entries are dropped so later reads of their F never meet null.
                        foreach (string nulo in dados.Vistas.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList())
                            dados.Vistas.Remove(nulo);
                        return dados;
                    }
                }
            }
            catch { }
            // Missing, unreadable or outdated files all start from an empty memory with scale 1.
            return new Dados();
        }

        [DataContract]
        public sealed class Entrada
        {
            [DataMember]
            public double F { get; set; }

            [DataMember]
            public long Ticks { get; set; }
        }

        [DataContract]
        public sealed class Dados
        {
            [DataMember]
            public int Versao { get; set; } = VERSAO;

            [DataMember]
            public double Escala { get; set; } = 1d;

            [DataMember]
            public Dictionary<string, double> Tipos { get; set; } = new Dictionary<string, double>();

            [DataMember]
            public Dictionary<string, Entrada> Vistas { get; set; } = new Dictionary<string, Entrada>();
        }
    }
}
