using System;
using System.Collections.Generic;
using System.Linq;

namespace CriarPranchasEngine
{
    /// <summary>O que o cálculo dos elos dá: os avisos e quanto cada peça anda (mm, x e y).</summary>
    public sealed class ResultadoDeElos
    {
        public List<string> Avisos = new List<string>();
        public Dictionary<string, double[]> Deslocar = new Dictionary<string, double[]>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Os elos de uma folha na marca da prancha: a chave <c>el=</c> do <c>Extra</c>, com a lista
    /// serializada de <see cref="EloDeFolha"/>. As outras chaves ficam como estão.
    /// </summary>
    public static class ElosDaMarca
    {
        const string CHAVE = "el=";

        public static List<EloDeFolha> Ler(string extra)
        {
            foreach (var p in (extra ?? "").Split(';'))
                if (p.StartsWith(CHAVE, StringComparison.Ordinal)) return EloDeFolha.LerLista(p.Substring(CHAVE.Length));
            return new List<EloDeFolha>();
        }

        public static string Escrever(string extra, List<EloDeFolha> elos)
        {
            var partes = (extra ?? "").Split(';').Where(p => p.Length > 0 && !p.StartsWith(CHAVE, StringComparison.Ordinal)).ToList();
            // Sem elos, a chave sai do Extra.
            if (elos != null && elos.Count > 0) partes.Add(CHAVE + EloDeFolha.SerializarLista(elos));
            return string.Join(";", partes);
        }
    }

    /// <summary>
    /// Resolve os elos: cada filho anda até o ponto dele encostar no ponto do alvo (com o espaço),
    /// só nos eixos do elo. Filhos de filhos andam junto, porque as passadas se repetem até parar.
    /// Medidas em mm de papel, y para cima.
    /// </summary>
    public static class MotorDeElos
    {
        const double TOL = 1e-6;

        public static ResultadoDeElos Calcular(List<EloDeFolha> elos, Dictionary<string, CaixaDeElo> caixas,
            EncaixesDaFolha encaixes, long tipoCarimbo, double wMm, double hMm)
        {
            var r = new ResultadoDeElos();
            var cx = new Dictionary<string, CaixaDeElo>(StringComparer.Ordinal);
            foreach (var kv in caixas ?? new Dictionary<string, CaixaDeElo>()) cx[kv.Key] = kv.Value.Copia();
            if (!cx.ContainsKey("p:")) cx["p:"] = new CaixaDeElo(0, 0, wMm, hMm, "Folha");
            var lista = (elos ?? new List<EloDeFolha>()).ToList();
            foreach (var e in lista)
            {
                if (!cx.ContainsKey(e.Filho)) r.Avisos.Add("O elemento " + e.Filho + " não está na folha: o elo ficou parado");
                else if (e.AlvoTipo != EloDeFolha.T_LINHA && !cx.ContainsKey(e.Alvo)) r.Avisos.Add((cx[e.Filho].Nome ?? e.Filho) + ": o alvo não está na folha");
            }
            // Um ciclo nunca para; o teto de passadas garante o fim.
            for (int passada = 0; passada <= lista.Count; passada++)
            {
                bool mexeu = false;
                foreach (var e in lista)
                {
                    if (!cx.TryGetValue(e.Filho, out var f)) continue;
                    double ax, ay;
                    if (!_PontoDoAlvo(e, cx, encaixes, out ax, out ay)) continue;
                    double px = f.PX(e.PontoFilho), py = f.PY(e.PontoFilho);
                    // O espaço afasta o filho do alvo, para o lado em que o filho está.
                    double cxF = (f.X0 + f.X1) / 2, cyF = (f.Y0 + f.Y1) / 2;
                    double dx = e.TemX ? ax + (cxF < ax ? -e.EspacoX : e.EspacoX) - px : 0;
                    double dy = e.TemY ? ay + (cyF < ay ? -e.EspacoY : e.EspacoY) - py : 0;
                    if (Math.Abs(dx) < TOL && Math.Abs(dy) < TOL) continue;
                    _Mover(cx, e.Filho, dx, dy);
                    // O título da vista anda com ela.
                    if (e.Filho.StartsWith("v:", StringComparison.Ordinal)) _Mover(cx, "t:" + e.Filho.Substring(2), dx, dy);
                    double[] d;
                    if (!r.Deslocar.TryGetValue(e.Filho, out d)) r.Deslocar[e.Filho] = d = new double[2];
                    d[0] += dx; d[1] += dy;
                    mexeu = true;
                }
                if (!mexeu) break;
                if (passada == lista.Count) r.Avisos.Add("As associações não se acertaram: há um ciclo entre elas");
            }
            foreach (var k in r.Deslocar.Where(kv => Math.Abs(kv.Value[0]) < TOL && Math.Abs(kv.Value[1]) < TOL).Select(kv => kv.Key).ToList())
                r.Deslocar.Remove(k);
            return r;
        }

        // O ponto do alvo: na caixa, ou na linha de encaixe (sem a linha, a posição de reserva).
        static bool _PontoDoAlvo(EloDeFolha e, Dictionary<string, CaixaDeElo> cx, EncaixesDaFolha enc, out double x, out double y)
        {
            x = y = 0;
            if (e.AlvoTipo == EloDeFolha.T_LINHA)
            {
                x = e.ReservaX; y = e.ReservaY;
                string[] pi = (e.AlvoId ?? "").Split(':');
                int idx;
                var ln = enc != null && pi.Length == 2 && int.TryParse(pi[1], out idx) ? enc.Linhas.FirstOrDefault(q => q.Indice == idx) : null;
                if (ln != null) { x = ln.PX(e.PontoAlvo); y = ln.PY(e.PontoAlvo); }
                return true;
            }
            CaixaDeElo c;
            if (!cx.TryGetValue(e.Alvo, out c)) return false;
            x = c.PX(e.PontoAlvo); y = c.PY(e.PontoAlvo);
            return true;
        }

        static void _Mover(Dictionary<string, CaixaDeElo> cx, string chave, double dx, double dy)
        {
            CaixaDeElo c;
            if (!cx.TryGetValue(chave, out c)) return;
            c.X0 += dx; c.X1 += dx; c.Y0 += dy; c.Y1 += dy;
        }

        static bool _Cruzam(string a, string b) => (a ?? EloDeFolha.XY) == EloDeFolha.XY || (b ?? EloDeFolha.XY) == EloDeFolha.XY || a == b;

        /// <summary>O alvo de um elo que já prende o filho num destes eixos, ou nulo.</summary>
        public static string Conflito(List<EloDeFolha> elos, string filho, string eixos)
            => elos?.FirstOrDefault(e => e.Filho == filho && _Cruzam(e.Eixos, eixos))?.Alvo;

        /// <summary>Ligar o filho ao alvo nestes eixos fecharia um ciclo (o alvo já segue o filho)?</summary>
        public static bool CriariaCiclo(List<EloDeFolha> elos, string filho, string alvo, string eixos)
        {
            if (alvo == filho) return true;
            var vistos = new HashSet<string>(StringComparer.Ordinal);
            var pilha = new Stack<string>();
            pilha.Push(alvo);
            while (pilha.Count > 0)
            {
                var atual = pilha.Pop();
                if (!vistos.Add(atual)) continue;
                foreach (var e in (elos ?? new List<EloDeFolha>()).Where(x => x.Filho == atual && _Cruzam(x.Eixos, eixos)))
                {
                    if (e.Alvo == filho) return true;
                    pilha.Push(e.Alvo);
                }
            }
            return false;
        }

        /// <summary>Tira o eixo (X, Y ou XY) dos elos do filho; o elo que fica sem eixo sai.</summary>
        public static void TirarEixo(List<EloDeFolha> elos, string filho, string eixo)
        {
            foreach (var e in elos.Where(x => x.Filho == filho).ToList())
            {
                if (!_Cruzam(e.Eixos, eixo)) continue;
                if (eixo == EloDeFolha.XY || e.Eixos == eixo) elos.Remove(e);
                else e.Eixos = eixo == EloDeFolha.X ? EloDeFolha.Y : EloDeFolha.X;
            }
        }

        /// <summary>
        /// Um feixe de elos: cada peça no mesmo ponto do alvo. Em linha, cada uma encosta na anterior
        /// com o espaço; senão todas vão no alvo, uma ao lado da outra pelo espaço.
        /// </summary>
        public static List<EloDeFolha> Paralelo(List<string> filhos, string tipo, string id, int ponto, double espaco,
            bool emLinha, double x, double y)
        {
            var l = new List<EloDeFolha>();
            for (int i = 0; i < filhos.Count; i++)
            {
                bool naAnterior = emLinha && i > 0;
                string[] ant = naAnterior ? filhos[i - 1].Split(new[] { ':' }, 2) : null;
                l.Add(new EloDeFolha
                {
                    Filho = filhos[i], PontoFilho = ponto, Eixos = EloDeFolha.XY,
                    AlvoTipo = naAnterior ? ant[0] : tipo, AlvoId = naAnterior ? (ant.Length > 1 ? ant[1] : "") : id,
                    PontoAlvo = ponto, EspacoX = naAnterior ? espaco : espaco * i, ReservaX = x, ReservaY = y,
                });
            }
            return l;
        }
    }
}
