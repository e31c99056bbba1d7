using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    // IA de posicoes de um motor de tags: com o modelo carregado, calcula a ORDEM em que o
    // negociador percorre as candidatas de cada elemento (IAPosicao.OrdemIA); com Gravar, guarda as
    // candidatas e a escolha final para treino; com Sombra, mede se a primeira da IA bateu com a
    // escolha final.
    public sealed class IAPosicoesMotor
    {
        public string Motor;
        public IASentido.Modelo Modelo;
        public bool Gravar, Sombra, Partida, Ordenar;
        public string Arquivo;
        public Action<string> Log;

        private readonly Dictionary<long, int> _primeiraDaIa = new Dictionary<long, int>();
        private readonly Dictionary<long, int> _finais = new Dictionary<long, int>();

        public IAPosicoesMotor() { }

        // Motor que so ordena (sem vista): as chaves ia_posicoes_<motor>_* pelo leitor do motor; o modelo
        // %AppData%\Artemis\IA\modelo_posicoes_v1.txt so e lido com a ordem ligada.
        public IAPosicoesMotor(string motor, string rotulo, Func<string, bool, bool> lerBool, Func<string, double, double> lerDouble, Action<string> log)
        {
            Motor = motor; Log = log;
            Ordenar = lerBool("ia_posicoes_" + motor + "_aplica", false);
            Partida = lerBool("ia_posicoes_" + motor + "_partida", true);
            if (!Ordenar) return;
            try { Modelo = IASentido.Carregar(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "IA", "modelo_posicoes_v1.txt")); }
            catch (Exception e) { log?.Invoke("  [IA-POSICOES] (" + rotulo + ") modelo NAO carregado (segue a ordem de hoje): " + e.Message); }
        }

        public static IAPosicao.Cand NovaCand(int i, int ger, bool start, double u, double v, double hu, double hv, double[] f)
        {
            return new IAPosicao.Cand { I = i, Ger = ger, Start = start, U = u, V = v, HU = hu, HV = hv, F = f };
        }

        // Reordena a lista no lugar: a posicao k recebe o item que estava em ordem[k].
        public static void Aplicar<T>(List<T> lista, int[] ordem)
        {
            var copia = new List<T>(lista);
            for (int k = 0; k < ordem.Length && k < lista.Count; k++) lista[k] = copia[ordem[k]];
        }

        // Onde o item que estava em 'antiga' foi parar depois de Aplicar.
        public static int NovaPosicao(int[] ordem, int antiga)
        {
            return Array.IndexOf(ordem, antiga);
        }

        public bool OrdemPronta() { return Modelo != null; }

        // A ordem da IA por elemento e, em nHoje, o indice da candidata de partida de hoje.
        public Dictionary<long, int[]> CalcularOrdem(Dictionary<long, List<IAPosicao.Cand>> porElemento, double escala, out Dictionary<long, int> nHoje)
        {
            nHoje = new Dictionary<long, int>();
            var r = new Dictionary<long, int[]>();
            var pistas = IAPosicao.Pistas(porElemento, escala);
            foreach (var kv in porElemento)
            {
                if (kv.Value.Count == 0 || !pistas.TryGetValue(kv.Key, out var ps)) continue;
                int start = kv.Value.FindIndex(c => c.Start);
                nHoje[kv.Key] = start < 0 ? 0 : start;
                int[] ordem = IAPosicao.OrdemIA(Modelo, kv.Value, ps).ToArray();
                r[kv.Key] = ordem;
                if (Sombra) _primeiraDaIa[kv.Key] = ordem[0];
            }
            return r;
        }

        // Uma linha por candidata: motor;id;rotulo;i;ger;start;n;w;h;u;v;pistas.
        public void GravarTag(long id, List<IAPosicao.Cand> cands, string rotulo, int fase, int n, double w, double h)
        {
            if (!Gravar || Arquivo == null) return;
            var inv = CultureInfo.InvariantCulture;
            var linhas = cands.Select(c => string.Join(";", new[] { Motor, id.ToString(inv), rotulo ?? "", fase.ToString(inv), c.I.ToString(inv), c.Ger.ToString(inv),
                c.Start ? "1" : "0", n.ToString(inv), w.ToString("R", inv), h.ToString("R", inv), c.U.ToString("R", inv), c.V.ToString("R", inv) }
                .Concat(c.F.Select(x => x.ToString("R", inv)))));
            File.AppendAllLines(Arquivo, linhas);
        }

        public void GuardarSombra(long id, List<IAPosicao.Cand> cands)
        {
            if (Sombra) _primeiraDaIa.Remove(id);
        }

        // A escolha final do negociador (indice na lista gravada).
        public void GravarFinal(long id, int escolhida, int fase)
        {
            _finais[id] = escolhida;
            if (Gravar && Arquivo != null)
                File.AppendAllText(Arquivo, string.Format(CultureInfo.InvariantCulture, "{0};{1};FINAL;{2};{3}\n", Motor, id, fase, escolhida));
        }

        public void LogOrdem(int n, int reordenadas, int partidas, long ms)
        {
            Log?.Invoke(string.Format("  [IA-POSICOES] ({0}) ordem calculada para {1} elemento(s): {2} reordenado(s), {3} partida(s) trocada(s), {4} ms",
                Motor, n, reordenadas, partidas, ms));
        }

        // Fecha a sombra da vista: quantas escolhas finais foram a primeira da IA.
        public void SombraFim(double escala)
        {
            if (Sombra && _finais.Count > 0)
            {
                int bate = _finais.Count(kv => _primeiraDaIa.TryGetValue(kv.Key, out int p) && p == kv.Value);
                Log?.Invoke(string.Format("  [IA-POSICOES] ({0}) sombra 1:{1:0}: a primeira da IA bateu com a escolha final em {2} de {3}",
                    Motor, escala, bate, _finais.Count));
            }
            _primeiraDaIa.Clear();
            _finais.Clear();
        }
    }
}
