/*
 * Adapts a floor's capture band to a shared FaixaVistaDialog.Sessao, which supplies the visible
 * Corpo and the edited values. Each Pavimento is converted to a "captura" Entrada, first by the
 * constructor and then by Mostrar through Rebind. The session's value-change events are relayed
 * through ValorMudou. Topo and Base are read back from the session by key. The static members only
 * forward to FaixaVistaLogica or to the session type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Artemis.FrontEnd.Preferencias
{
    public sealed class FaixaCapturaPainel
    {
        private readonly FaixaVistaDialog.Sessao _s;

        public const double PresetHidraulico = 0;
        public const double PresetSanitario = -1;

        public sealed class Pavimento
        {
            public string Nome;
            public double Topo, Base;
            public bool SemNivelAcima;
            /// <summary>
            /// Entrada clamps this to zero or more, so a value of -2 reaches the dialog as 0.
            /// </summary>
            public double PeDireito = 3.0;
            public List<KeyValuePair<double, string>> Niveis = new List<KeyValuePair<double, string>>();
            /// <summary>
            /// May stay null; _Faixas passes null on rather than making an empty list.
            /// </summary>
            public List<KeyValuePair<double, double>> Faixas;
        }

        public FrameworkElement Corpo { get { return _s.Corpo; } }

        public event Action<string, double> ValorMudou;

        public FaixaCapturaPainel(Pavimento p)
        {
            _s = new FaixaVistaDialog.Sessao(Entrada(p), true);
            // The lambda reads ValorMudou on each call, so handlers added after construction still
            // get changes; with no handlers the change is dropped.
            _s.ValorMudou += (q, v) => { if (ValorMudou != null) ValorMudou(q, v); };
        }

        public void Mostrar(Pavimento p) { _s.Rebind(Entrada(p)); }

        public void MostrarFaixas(List<KeyValuePair<double, double>> faixas) { _s.DefinirFaixas(_Faixas(faixas)); }

        public void ConfirmarCampos() { _s.ConfirmarCampos(); }

        /// <summary>
        /// The "topo" and "base" keys must match the keys the session stores its values under.
        /// </summary>
        public double Topo { get { return _s.ValorDe("topo"); } }
        public double Base { get { return _s.ValorDe("base"); } }

        internal FaixaVistaDialog.Sessao Sessao { get { return _s; } }

        private static FaixaVistaDialog.Entrada Entrada(Pavimento p)
        {
            // A null floor becomes a default one: Topo and Base 0 and PeDireito 3.0.
            p = p ?? new Pavimento();
            var e = new FaixaVistaDialog.Entrada
            {
                Tipo = "captura", Rotulo = p.Nome, Topo = p.Topo, Base = p.Base,
                PadraoTopo = 0, PadraoBase = 0, PeDireito = Math.Max(0, p.PeDireito),
                Faixas = _Faixas(p.Faixas),
                TextoRefTopo = p.SemNivelAcima ? "de +3,00 m do pavimento" : "do nível de cima",
                TextoRefBase = "do nível do pavimento",
                Niveis = new List<Tuple<double, string>>(),
            };
            // Null Niveis leaves the list empty; pairs are copied in order as tuples.
            if (p.Niveis != null)
                foreach (var n in p.Niveis) e.Niveis.Add(Tuple.Create(n.Key, n.Value));
            return e;
        }

        private static List<Tuple<double, double>> _Faixas(List<KeyValuePair<double, double>> f)
        {
            // Keeps null as null so callers can tell "no bands" from an empty list.
            return f == null ? null : f.Select(kv => Tuple.Create(kv.Key, kv.Value)).ToList();
        }

        public static double SnapBaseDoDeCima(double zMaxEuM, double topoEu, double zMinCimaM)
        { return FaixaVistaLogica.SnapBaseDoDeCima(zMaxEuM, topoEu, zMinCimaM); }

        public static double SnapTopoDoDeBaixo(double zMinEuM, double baseEu, double zMaxBaixoM)
        { return FaixaVistaLogica.SnapTopoDoDeBaixo(zMinEuM, baseEu, zMaxBaixoM); }

        public static bool Mudou(double gravado, double editado) { return FaixaVistaLogica.Mudou(gravado, editado); }

        public static string Formatar(double v) { return FaixaVistaLogica.Formatar(v); }

        public static double Arredondar(double v) { return FaixaVistaLogica.Arredondar(v); }

        /// <summary>
        /// Always checks against the "topo" bar, whatever the value stands for.
        /// </summary>
        public static bool ForaDaBarra(double v) { return FaixaVistaLogica.Fora("topo", v); }

        public static string EstadoDaPilula(IEnumerable<KeyValuePair<double, double>> topoBase) { return FaixaVistaLogica.EstadoDaPilula(topoBase); }

        public static List<KeyValuePair<double, double>> FaixasEfetivas(IList<KeyValuePair<double, double>> janelas, IList<bool> marcado, int i, bool resgate)
        { return FaixaVistaLogica.FaixasEfetivas(janelas, marcado, i, resgate); }

        public static double AlturaUtilDip(Window referencia) { return FaixaVistaDialog.Sessao._AlturaUtilDip(referencia); }
    }
}
