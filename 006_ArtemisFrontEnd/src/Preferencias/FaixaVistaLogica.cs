using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Artemis.FrontEnd.Preferencias
{
    /// <summary>
    /// Matemática pura do seletor de valor do editor da faixa de vista.
    ///
    /// Nada aqui fala com a tela: estas funções só respondem perguntas de número.
    ///
    /// O sinal do arrasto entra por fora; esta classe recebe direções (+1 aumenta / −1 diminui),
    /// de qualquer eixo.
    /// </summary>
    internal static class FaixaVistaLogica
    {
        public const double PASSO = 0.05;
        public const double PASSO_FINO = 0.01;

        public const double LIM_MIN = -1.0;
        public const double LIM_MAX = 1.0;
        public const double CORTE_MIN = 0.0;
        public const double CORTE_MAX = 3.0;

        /// <summary>Pé-direito de trabalho: o referencial "acima/abaixo" soma em cima disto.</summary>
        public const double PE_DIREITO = 3.0;

        /// <summary>Limite, para cima e para baixo, das cotas do desenho.</summary>
        public const double Z_DESENHO = 4.0;

        public const double PRESET_HIDRAULICO = 0.0;
        public const double PRESET_SANITARIO = -1.0;

        public static double Minimo(string qual) => qual == "corte" ? CORTE_MIN : LIM_MIN;
        public static double Maximo(string qual) => qual == "corte" ? CORTE_MAX : LIM_MAX;

        public static double Arredondar(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
        public static double Prender(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
        /// <summary>
        /// Compares after rounding to 2 decimals, with a 1e-9 margin so a value sitting on a bound
        /// does not count as outside.
        /// </summary>
        public static bool Fora(string qual, double v) => Arredondar(v) < Minimo(qual) - 1e-9 || Arredondar(v) > Maximo(qual) + 1e-9;

        public static double Passo(string qual, double atual, int direcao, bool fino)
        {
            double passo = fino ? PASSO_FINO : PASSO;
            double lo = Minimo(qual), hi = Maximo(qual);
            double atualR = Arredondar(atual);
            int sinal = Math.Sign(direcao);
            // Outside the range, a step back toward it lands on the nearest bound. A step further
            // out, or a zero direction, leaves the value as it is.
            if (atualR < lo - 1e-9) return sinal > 0 ? lo : atualR;   // abaixo do mínimo e pede para baixo: fica
            if (atualR > hi + 1e-9) return sinal < 0 ? hi : atualR;
            // The value is rounded before stepping, so 0.123 with a fine step up gives 0.13.
            return Arredondar(Prender(atualR + sinal * passo, lo, hi));
        }

        public static double ValorDaFracao(string qual, double fracao, bool fino)
        {
            double lo = Minimo(qual), hi = Maximo(qual);
            fracao = Prender(fracao, 0.0, 1.0);
            double v = lo + fracao * (hi - lo);
            double passo = fino ? PASSO_FINO : PASSO;
            // The fraction is snapped to the step grid before clamping. Example for the cut: 0.5
            // gives 1.5; 0.51 gives 1.53, which snaps to 1.55.
            return Arredondar(Prender(Math.Round(v / passo, MidpointRounding.AwayFromZero) * passo, lo, hi));
        }

        public static double FracaoDoValor(string qual, double v)
        {
            double lo = Minimo(qual), hi = Maximo(qual);
            // Values outside the range map to 0 or 1. Both ranges have a nonzero width, so there
            // is no division by zero.
            return (Prender(v, lo, hi) - lo) / (hi - lo);
        }

        /// <summary>
        /// Lê o que foi digitado: aceita vírgula ou ponto, o sinal de menos tipográfico, espaços
        /// e um "m" no fim.
        /// </summary>
        public static bool TentarLer(string txt, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(txt)) return false;
            string s = txt.Trim()
                .Replace('−', '-')
                .Replace(',', '.')
                .Replace(" ", "");
            // Only a lower-case trailing "m" is removed, after spaces are already stripped.
            if (s.EndsWith("m")) s = s.Substring(0, s.Length - 1);
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double r)) return false;
            // Overflowing inputs parse to infinity and are rejected here.
            if (double.IsNaN(r) || double.IsInfinity(r)) return false;
            v = r;
            return true;
        }

        public static string Formatar(double v)
        {
            v = Arredondar(v);
            // Rounding small negatives can give -0; forcing 0.0 keeps the sign off the text.
            if (Math.Abs(v) < 0.0005) v = 0.0;   // evita "-0,00"
            return v.ToString("0.00", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Confirma o valor digitado e o cola no limite: devolve o corrigido e diz se colou,
        /// para a janela avisar.
        /// </summary>
        public static double Confirmar(string qual, string digitado, double ultimoValido, out bool colado)
        {
            colado = false;
            if (!TentarLer(digitado, out double v)) return ultimoValido;   // lixo: o texto volta ao válido
            v = Arredondar(v);
            double c = Prender(v, Minimo(qual), Maximo(qual));
            // Reports clamping only after rounding, so 3.004 for the cut rounds to 3.00 and is not
            // flagged.
            if (Math.Abs(c - v) > 1e-9) colado = true;
            return Arredondar(c);
        }

        /// <summary>
        /// Converte o referencial ("acima", "abaixo" ou outro) no deslocamento em Z.
        /// </summary>
        public static double ZDoReferencial(string referencial, double peDireito = PE_DIREITO)
        {
            switch ((referencial ?? "").Trim().ToLowerInvariant())
            {
                case "acima": return peDireito;
                case "abaixo": return -peDireito;
                default: return 0.0;
            }
        }

        /// <summary>
        /// Both sides are rounded to 2 decimals first, so differences below 0.005 do not count as a
        /// change.
        /// </summary>
        public static bool Mudou(double gravado, double editado) => Math.Abs(Arredondar(gravado) - Arredondar(editado)) >= 1e-9;
        /// <summary>
        /// When nothing changed, the stored value passes through unrounded.
        /// </summary>
        public static double ValorQueOMotorLe(double gravado, double editado) => Mudou(gravado, editado) ? editado : gravado;

        /// <summary>
        /// Avisa quando, numa planta, o topo pedido fica abaixo do plano de corte.
        /// </summary>
        public static bool AvisoTopoCerto(string tipo, double topo, string topoRef, double corte)
        {
            if (tipo != "planta" && tipo != "depend") return false;
            string r = (topoRef ?? "").Trim().ToLowerInvariant();
            // Measured from the view, a top exactly at the cut is allowed. Measured from below, a
            // top at the cut also warns.
            if (r == "vista") return topo < corte;
            return r == "abaixo" && topo <= corte;
        }

        public static Esquema Calcular(string tipo, double topo, string topoRef, double corte, double bas, string baseRef, double peDireito = PE_DIREITO)
        {
            var r = new Esquema();
            bool planoBase = (tipo == "planta" || tipo == "depend");
            bool avisoTopo = AvisoTopoCerto(tipo, topo, topoRef, corte);
            double zTopoPedido = ZDoReferencial(topoRef, peDireito) + topo;

            if (planoBase)
            {
                r.ZCorte = corte;
                if (avisoTopo)
                {
                    // Topo abaixo do corte: desenha o topo no próprio plano de corte.
                    r.ZTopo = corte;
                    r.AvisoTopo = true;
                }
                else
                {
                    r.ZTopo = zTopoPedido;
                
                }
                string rb = (baseRef ?? "").Trim().ToLowerInvariant();
                if (rb == "acima" || rb == "abaixo")
                {
                    double zBase = ZDoReferencial(rb, peDireito) + bas;
                    // A base given from above or below counts only while it falls under the cut.
                    // Otherwise the raw value is drawn instead of the shifted one.
                    r.ZBase = zBase < corte ? zBase : bas;
                }
                else r.ZBase = bas;
            }
            else
            {
            // No cut plane outside plans; NaN marks it and skips the clamp below.
            r.ZCorte = double.NaN;
              r.ZBase = ZDoReferencial(baseRef, peDireito) + bas;
              // Outside plans the top must stay above the base; a requested top at or under the
              // base is drawn 0.5 above it.
              r.ZTopo = zTopoPedido <= r.ZBase ? r.ZBase + 0.5 : zTopoPedido;
            }

            // Clamped after all the rules above so every drawn height stays within plus or minus
            // Z_DESENHO.
            r.ZTopo = Prender(r.ZTopo, -Z_DESENHO, Z_DESENHO);
            r.ZBase = Prender(r.ZBase, -Z_DESENHO, Z_DESENHO);
            if (planoBase) r.ZCorte = Prender(r.ZCorte, -Z_DESENHO, Z_DESENHO);
            return r;
        }

        /// <summary>
        /// Faixa de captura em Z: o topo conta a partir do pé-direito, a base a partir do piso.
        /// </summary>
        public struct Captura
        {
            public double ZTopo;
            public double ZBase;
            /// <summary>Faixa de altura zero ou negativa.</summary>
            public bool Vazia;
        }

        public struct Esquema
        {
            public double ZTopo;
            public double ZCorte;
            public double ZBase;
            public bool AvisoTopo;
        }

        public static Captura CalcularCaptura(double peDireito, double topo, double bas)
        {
            // The top counts from the ceiling height and the base from the floor. Example: ceiling
            // height 3.0, top -0.5 and base 2.6 give a top of 2.5, which lies under the base, so
            // the range is empty.
            var c = new Captura { ZBase = bas, ZTopo = peDireito + topo };
            c.Vazia = c.ZTopo <= c.ZBase;
            return c;
        }

        public static double ConfirmarLivre(string digitado, double ultimoValido)
        {
            if (!TentarLer(digitado, out double v)) return ultimoValido;
            return Arredondar(v);
        }

        /// <summary>
        /// Alinha a base desta faixa ao fundo da faixa de cima.
        /// </summary>
        public static double SnapBaseDoDeCima(double zMaxEuM, double topoEu, double zMinCimaM)
            => Arredondar(zMaxEuM + topoEu - zMinCimaM);

        public static double SnapTopoDoDeBaixo(double zMinEuM, double baseEu, double zMaxBaixoM)
            => Arredondar(zMinEuM + baseEu - zMaxBaixoM);

        /// <summary>
        /// Centro e escala da janela de captura na área do desenho: a janela cobre a faixa com
        /// folga de 0,45 m nas pontas e usa no máximo 42 px por metro.
        /// </summary>
        public static void JanelaCaptura(double peDireito, double topo, double bas, double alturaUtilPx,
                                         out double zTopoDesenho, out double pxPorM)
        {
            double ztop = peDireito + topo, zbot = bas;
            // The window always covers at least -1 to ceiling height + 1, plus a 0.45 margin at
            // each end. With ceiling height 3, top 0 and base 0 it spans -1.45 to 4.45.
            double jy1 = Math.Min(-1.0, Math.Min(zbot, ztop)) - 0.45,
                   jy2 = Math.Max(peDireito + 1.0, Math.Max(ztop, zbot)) + 0.45;
            // The 0.5 floor only protects the division; the margins alone already make the span
            // larger than that.
            double L = Math.Max(jy2 - jy1, 0.5);
            pxPorM = Math.Min(42.0, alturaUtilPx / L);
            // The drawing's top edge sits at the window's centre plus half the usable height in
            // metres. When the 42 px/m cap applies, the band stays centred with spare room above
            // and below.
            zTopoDesenho = (jy1 + jy2) / 2.0 + alturaUtilPx / (2.0 * pxPorM);
        }

        /// <summary>
        /// Faixas efetivas da faixa i num rascunho multi-vista: as janelas marcadas anteriores
        /// (índice 0 é a de cima) podam a janela i. Com resgate, a faixa marcada mais baixa ganha
        /// tudo abaixo dela e a mais alta ganha o que sobra acima, fora das janelas marcadas.
        /// </summary>
        public static List<KeyValuePair<double, double>> FaixasEfetivas(
            IList<KeyValuePair<double, double>> janelas, IList<bool> marcado, int i, bool resgate)
        {
            var r = new List<KeyValuePair<double, double>>();
            // Null windows or an index out of range give an empty list, not an exception.
            if (janelas == null || i < 0 || i >= janelas.Count) return r;
            // A null mark list counts every window as checked. An index past the end of the list
            // counts as unchecked.
            Func<int, bool> m = k => marcado == null || (k < marcado.Count && marcado[k]);
            KeyValuePair<double, double> me = janelas[i];
            // A window whose lower bound is not below its upper one starts empty, although the
            // rescue ranges can still be added for it.
            if (me.Key < me.Value) r.Add(me);
            // Each earlier checked window removes its overlap from this range, so a range higher
            // in the list keeps the heights it shares with a lower one. An unchecked earlier
            // window removes nothing.
            for (int k = 0; k < i; k++) if (m(k)) r = Menos(r, janelas[k]);
            if (resgate && m(i))
            {
                // Checked indices sorted by their lower bound: the first is the lowest band, the
                // last the highest, whatever their place in the list.
                var marc = Enumerable.Range(0, janelas.Count).Where(m).OrderBy(k => janelas[k].Key).ToList();
                int bi = marc.First(), ci = marc.Last();
                // The lowest checked band also takes everything from minus infinity up to its own
                // base.
                if (i == bi) r.Add(new KeyValuePair<double, double>(double.NegativeInfinity, me.Key));
                if (i == ci)
                {
                    // The upward rescue starts at this window's top, but never below the lowest
                    // checked window's base. Subtracting every checked window then leaves only the
                    // gaps no checked window covers.
                    double inicio = Math.Max(me.Value, janelas[bi].Key);
                    var caixa = new List<KeyValuePair<double, double>> { new KeyValuePair<double, double>(inicio, double.PositiveInfinity) };
                    foreach (int k in marc) caixa = Menos(caixa, janelas[k]);
                    r.AddRange(caixa);
                }
            }
            // Subtraction and the rescue can leave touching or overlapping pieces, so they are
            // merged into sorted, disjoint ranges.
            return Unir(r);
        }

        static List<KeyValuePair<double, double>> Menos(List<KeyValuePair<double, double>> a, KeyValuePair<double, double> b)
        {
            if (b.Key >= b.Value) return a;   // fatia degenerada
            var o = new List<KeyValuePair<double, double>>();
            foreach (var s in a)
            {
                // No overlap keeps the piece whole. Otherwise up to two remainders survive, one
                // below and one above the removed slice. Example: [0, 3] minus [1, 2] gives [0, 1]
                // and [2, 3].
                if (b.Value <= s.Key || b.Key >= s.Value) o.Add(s);
                else
                {
                    if (b.Key > s.Key) o.Add(new KeyValuePair<double, double>(s.Key, b.Key));
                    if (b.Value < s.Value) o.Add(new KeyValuePair<double, double>(b.Value, s.Value));
                }
            }
            return o;
        }

        static List<KeyValuePair<double, double>> Unir(List<KeyValuePair<double, double>> a)
        {
            var s = new List<KeyValuePair<double, double>>();
            foreach (var x in a.Where(x => x.Key < x.Value).OrderBy(x => x.Key))
            {
                // Ranges that touch or overlap within 1e-9 merge, so [0, 1] and [1, 2] become [0,
                // 2].
                if (s.Count > 0 && x.Key <= s[s.Count - 1].Value + 1e-9)
                { var l = s[s.Count - 1]; s[s.Count - 1] = new KeyValuePair<double, double>(l.Key, Math.Max(l.Value, x.Value)); }
                else s.Add(x);
            }
            return s;
        }

        /// <summary>
        /// 'hid' = todas as faixas com topo e base no preset hidráulico; 'san' = todas no preset
        /// sanitário; "" = outro.
        /// </summary>
        public static string EstadoDaPilula(IEnumerable<KeyValuePair<double, double>> topoBase)
        {
            bool inteiraHid = true, inteiraSan = true;
            bool alguma = false;
            if (topoBase != null)
                foreach (var tb in topoBase)
                {
                    alguma = true;
                    double t = Arredondar(tb.Key), b = Arredondar(tb.Value);
                    if (Math.Abs(t - PRESET_HIDRAULICO) > 1e-9 || Math.Abs(b - PRESET_HIDRAULICO) > 1e-9) inteiraHid = false;
                    if (Math.Abs(t - PRESET_SANITARIO) > 1e-9 || Math.Abs(b - PRESET_SANITARIO) > 1e-9) inteiraSan = false;
                }
            // An empty or null list counts as neither preset. A list matching both presets is not
            // possible, since the two presets differ.
            if (!alguma) return "";
            if (inteiraHid) return "hid";
            if (inteiraSan) return "san";
            return "";
        }
    }
}
