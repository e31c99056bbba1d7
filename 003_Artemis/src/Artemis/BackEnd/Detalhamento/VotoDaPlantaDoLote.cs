using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    // Sentido das colunas guardado pelas plantas de um lote, para os cortes e 3D do mesmo lote
    // (memoria D-369): cada planta vota no sentido de cada tubo; na discordancia vence a planta
    // do nivel mais alto.
    public static class VotoDaPlantaDoLote
    {
        public sealed class Voto
        {
            public long Planta;
            public double Nivel;
            public long Tipo = -1;
            public string Sentido;
        }

        private static readonly object _lk = new object();
        private static int _lote = int.MinValue;
        private static readonly Dictionary<long, List<Voto>> _porTubo = new Dictionary<long, List<Voto>>();

        // Um voto por (tubo, planta): o ultimo registrado fica. Um lote novo apaga os anteriores.
        public static void Registrar(int lote, long tubo, long planta, double nivel, long tipo, string sentido)
        {
            lock (_lk)
            {
                if (lote != _lote) { _porTubo.Clear(); _lote = lote; }
                if (!_porTubo.TryGetValue(tubo, out var votos)) _porTubo[tubo] = votos = new List<Voto>();
                votos.RemoveAll(v => v.Planta == planta);
                votos.Add(new Voto { Planta = planta, Nivel = nivel, Tipo = tipo, Sentido = sentido });
            }
        }

        public static List<long> Tubos(int lote)
        {
            lock (_lk) return lote == _lote ? _porTubo.Keys.ToList() : new List<long>();
        }

        public static List<Voto> Votos(int lote, long tubo)
        {
            lock (_lk)
                return lote == _lote && _porTubo.TryGetValue(tubo, out var votos) ? votos.ToList() : new List<Voto>();
        }

        // Os votos das plantas com tag (null = a planta discorda de si mesma e nao vota) e os da
        // memoria do lote, de plantas que nao votaram por tag. Todos concordam: esse sentido; senao
        // vence o da planta mais alta. Sem voto: null.
        public static string Decidir(Dictionary<long, string> sentidoPorPlanta, Dictionary<long, double> cotaPorPlanta, List<Voto> memoria)
        {
            var votos = new List<(double nivel, string sentido)>();
            foreach (var kv in sentidoPorPlanta ?? new Dictionary<long, string>())
            {
                if (string.IsNullOrEmpty(kv.Value)) continue;
                double cota;
                if (cotaPorPlanta == null || !cotaPorPlanta.TryGetValue(kv.Key, out cota)) cota = double.NegativeInfinity;
                votos.Add((cota, kv.Value));
            }
            foreach (var v in memoria ?? new List<Voto>())
                if (!string.IsNullOrEmpty(v.Sentido) && (sentidoPorPlanta == null || !sentidoPorPlanta.ContainsKey(v.Planta)))
                    votos.Add((v.Nivel, v.Sentido));
            if (votos.Count == 0) return null;
            if (votos.All(v => v.sentido == votos[0].sentido)) return votos[0].sentido;
            return votos.OrderByDescending(v => v.nivel).First().sentido;
        }
    }
}
