using System;
using System.Diagnostics;

namespace Artemis.FrontEnd.Familias
{
    // Diagnose da carga da aba — "onde esta travando?".
    internal static class DiagAba
    {
        internal static int EditFamilyChamadas = 0;

        // Acrescenta UMA linha de diagnose ao diario.
        internal static void Linha(string msg) { FamiliasPage.EscreverDiario(msg); }

        // O ultimo passo iniciado ou terminado.
        internal static volatile string UltimoPasso = "";

        // Inicio de etapa: loga o inicio e, ao Dispose(), o FIM COM O TEMPO GASTO.
        // Uso:  using (DiagAba.Passo("Tags", "livro")) { ...codigo da etapa... }
        internal static Etapa Passo(string aba, string etapa) { return new Etapa(aba, etapa); }

        internal sealed class Etapa : IDisposable
        {
            private readonly string _nome;
            private readonly Stopwatch _rel; // tempo da ETAPA (relogio independente por etapa).
            private bool _fechada;
            internal Etapa(string aba, string etapa)
            {
                // An empty tab name gives just the step name, with no "aba: " prefix.
                _nome = (string.IsNullOrEmpty(aba) ? "" : aba + ": ") + etapa;
                _rel = Stopwatch.StartNew();
                UltimoPasso = "-> " + _nome;
                DiagAba.Linha("   -> " + _nome);
            }
            internal long Ms => _rel.ElapsedMilliseconds;
            public void Dispose()
            {
                // A second Dispose writes nothing, so each step logs its end exactly once.
                if (_fechada) return;
                _fechada = true;
                UltimoPasso = "<- " + _nome;
                // The time reported is that step's own stopwatch, measured from its construction.
                DiagAba.Linha("   <- " + _nome + " " + _rel.ElapsedMilliseconds + " ms");
            }
        }
    }
}
