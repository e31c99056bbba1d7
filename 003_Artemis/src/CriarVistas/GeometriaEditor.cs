using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace CriarVistas
{

    public static class GeometriaEditor
    {

        /// <summary>
        /// Feet-to-metre factor; every displayed or typed metre value goes through it, so 1 ft
        /// shows as 0,30 m.
        /// </summary>
        public const double M_POR_PE  = 0.3048;
        /// <summary>
        /// One centimetre in feet (1/30.48 ft = 0.01 m), used as the minimum gap between opposite
        /// limits and as the smallest depth.
        /// </summary>
        public const double MIN_PES   = 1.0 / 30.48;
        public const double ARRASTE_MIN_DIP = 3.0;
        /// <summary>
        /// A limit that has moved past 80% of the room left to its context window asks for a new
        /// snapshot.
        /// </summary>
        public const double FRACAO_REFOTO   = 0.8;
        public const string CHIP_SCOPE_BOX  = "Recorte controlado por scope box";
        public const string SEM_LIMITE      = "—";
        private static readonly CultureInfo PT = CultureInfo.GetCultureInfo("pt-BR");
        private const double TOL_EIXO   = 1e-6;
        private const string MENOS = "−";

        /// <summary>
        /// Builds the section limits. Top and base read as absolute heights, while left and right
        /// read as deltas from their entry value. Each pair is tied by Piso/Teto so the two sides
        /// stay at least 1 cm apart.
        /// </summary>
        public static List<LimiteEditavel> LimitesCorte(double topo, double baseZ, double esq, double dir, double? prof)
        {
            var t = new List<LimiteEditavel>
            {
                new LimiteEditavel { Chave = "corte:topo", Rotulo = "Topo", Lado = LadoLimite.Topo,
                    Valor = topo, SinalParaFora = 1, DvPorPe = 1, Piso = "corte:base",
                    FolgaPiso = MIN_PES, Exibe = Exibicao.Absoluto },
                new LimiteEditavel { Chave = "corte:base", Rotulo = "Base", Lado = LadoLimite.Base,
                    Valor = baseZ, SinalParaFora = -1, DvPorPe = 1, Teto = "corte:topo",
                    FolgaTeto = MIN_PES, Exibe = Exibicao.Absoluto },
                new LimiteEditavel { Chave = "corte:esq", Rotulo = "Esquerda", Lado = LadoLimite.Esquerda,
                    Valor = esq, SinalParaFora = -1, DuPorPe = 1, Teto = "corte:dir",
                    FolgaTeto = MIN_PES, Exibe = Exibicao.DeltaParaFora },
                new LimiteEditavel { Chave = "corte:dir", Rotulo = "Direita", Lado = LadoLimite.Direita,
                    Valor = dir, SinalParaFora = 1, DuPorPe = 1, Piso = "corte:esq",
                    FolgaPiso = MIN_PES, Exibe = Exibicao.DeltaParaFora }
            };
            // Depth is only added when the view has a far offset; a null depth leaves the list
            // with just the four sides.
            if (prof != null)
                t.Add(new LimiteEditavel { Chave = "corte:prof", Rotulo = "Profundidade", Lado = LadoLimite.Nenhum,
                    Valor = prof.Value, SoCampo = true, RefotoAoMudar = true, Minimo = MIN_PES,
                    Exibe = Exibicao.Absoluto });   // a profundidade não tem alça: só campo
            // Entry and snapshot values start equal to the current value, so every delta reads
            // zero and nothing asks for a new snapshot yet.
            foreach (var l in t) { l.ValorEntrada = l.Valor; l.ValorFoto = l.Valor; }
            return t;
        }

        /// <summary>
        /// Plan crop limits: all four sides show as signed deltas from where they started, with the
        /// same 1 cm pairing as the section.
        /// </summary>
        public static List<LimiteEditavel> LimitesPlanta(double esq, double dir, double inf, double sup)
        {
            var t = new List<LimiteEditavel>
            {
                new LimiteEditavel { Chave = "rec:Superior", Rotulo = "Superior", Lado = LadoLimite.Topo,
                    Valor = sup, SinalParaFora = 1, DvPorPe = 1, Piso = "rec:Inferior",
                    FolgaPiso = MIN_PES, Exibe = Exibicao.DeltaParaFora },
                new LimiteEditavel { Chave = "rec:Inferior", Rotulo = "Inferior", Lado = LadoLimite.Base,
                    Valor = inf, SinalParaFora = -1, DvPorPe = 1, Teto = "rec:Superior",
                    FolgaTeto = MIN_PES, Exibe = Exibicao.DeltaParaFora },
                new LimiteEditavel { Chave = "rec:Esquerda", Rotulo = "Esquerda", Lado = LadoLimite.Esquerda,
                    Valor = esq, SinalParaFora = -1, DuPorPe = 1, Teto = "rec:Direita",
                    FolgaTeto = MIN_PES, Exibe = Exibicao.DeltaParaFora },
                new LimiteEditavel { Chave = "rec:Direita", Rotulo = "Direita", Lado = LadoLimite.Direita,
                    Valor = dir, SinalParaFora = 1, DuPorPe = 1, Piso = "rec:Esquerda",
                    FolgaPiso = MIN_PES, Exibe = Exibicao.DeltaParaFora }
            };
            foreach (var l in t) { l.ValorEntrada = l.Valor; l.ValorFoto = l.Valor; }
            return t;
        }

        /// <summary>Contexto da foto/editor num recorte: o retângulo com uma borda ao redor (o
        /// editor mostra o modelo em volta dos limites).</summary>
        public static RetanguloModelo ContextoCorte(RetanguloModelo lim)
        {
            // The vertical border is 30% of the height, but never less than 1 m (3.2808 ft). A 2 m
            // tall crop still gets a 1 m border on top and bottom.
            double altura = Math.Max(3.280839895013123, 0.30 * lim.Altura);    // 1 m
            // The horizontal border is 15% of the width, with a floor of 0.4 m (1.3123 ft).
            double largura = Math.Max(1.3123359580052494, 0.15 * lim.Largura);   // 0,4 m
            return new RetanguloModelo(lim.UEsq - largura, lim.UDir + largura,
                lim.VBase - altura, lim.VTopo + altura);
        }

        /// <summary>Contexto da PLANTA: a mesma borda em todos os lados, pela maior dimensão.</summary>
        public static RetanguloModelo ContextoPlanta(RetanguloModelo lim)
        {
            // The border is 15% of the larger side, with a floor of 0.4 m. A 10 m by 4 m crop gets
            // 1.5 m on every side.
            double lat = Math.Max(1.3123359580052494,
                0.15 * Math.Max(lim.Largura, lim.Altura));   // 0,4 m
            return new RetanguloModelo(lim.UEsq - lat, lim.UDir + lat, lim.VBase - lat, lim.VTopo + lat);
        }

        /// <summary>Grava a janela de cada limite (MinContexto/MaxContexto) a partir do contexto;
        /// `Minimo`/`Maximo` continuam as margens duras de cada um.</summary>
        public static void MarcarContexto(IList<LimiteEditavel> todos, RetanguloModelo ctx)
        {
            if (todos == null) return;
            foreach (var l in todos)
            {
                // Resets the snapshot value, so refresh checks measure movement from this snapshot
                // onward.
                l.ValorFoto = l.Valor;
                if (l.Lado == LadoLimite.Topo || l.Lado == LadoLimite.Base)
                {
                    l.MinContexto = ctx.VBase;
                    l.MaxContexto = ctx.VTopo;
                }
                else if (l.Lado == LadoLimite.Esquerda || l.Lado == LadoLimite.Direita)
                {
                    l.MinContexto = ctx.UEsq;
                    l.MaxContexto = ctx.UDir;
                }
            }
        }

        // ================ limites, pisos, arredondamento, exibição ================
        //
        // `LimiteEditavel` não é um número solto: `Piso`/`Teto` apontam pra o limite
        // que ele não pode cruzar (base !> topo, esquerda !> direita).

        public static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) v = lo;
            if (v > hi) v = hi;
            return v;
        }

        public static LimiteEditavel Achar(IList<LimiteEditavel> todos, string chave)
        {
            if (todos == null || string.IsNullOrEmpty(chave)) return null;
            foreach (var l in todos) if (l != null && l.Chave == chave) return l;
            return null;
        }

        /// <summary>O valor de `l` encaixado entre as margens duras, a janela do contexto
        /// (se `respeitarContexto`) e os pisos/tetos dos limites em que se apoia.</summary>
        public static double ClampDoLimite(LimiteEditavel l, IList<LimiteEditavel> todos,
                                      double valor, bool respeitarContexto)
        {
            if (l == null) return valor;
            if (double.IsNaN(valor)) return valor;
            double v = valor;
            // The context window is applied first, then the hard margins, then the opposing limit.
            // The opposing limit has the last word, so the 1 cm gap holds even against the window.
            if (respeitarContexto) v = Clamp(v, l.MinContexto, l.MaxContexto);
            v = Clamp(v, l.Minimo, l.Maximo);
            var piso = Achar(todos, l.Piso);
            // ReferenceEquals guards a limit whose Piso or Teto key points back at itself, which
            // would otherwise clamp it against its own value.
            if (piso != null && !ReferenceEquals(piso, l)) v = Math.Max(v, piso.Valor + l.FolgaPiso);
            var teto = Achar(todos, l.Teto);
            if (teto != null && !ReferenceEquals(teto, l)) v = Math.Min(v, teto.Valor - l.FolgaTeto);
            return v;
        }

        /// <summary>Arredonda ao centímetro INTEIRO mais próximo, half-up -- NÃO o `Math.Round`
        /// padrão, que arredonda pra PAR e traria viés sistemático no eixo.</summary>
        public static double ArredondarCm(double metros)
        {
            // Adds a 1e-6 cm nudge away from zero before rounding. A value like 12.345 m stored as
            // 12.3449999 then still rounds up to 12.35 instead of down.
            return Math.Round(metros * 100.0 + Math.Sign(metros * 100.0) * TOL_EIXO,
                              MidpointRounding.AwayFromZero) / 100.0;
        }

        public static double Arredondar(LimiteEditavel l, double valorPes)
        {
            if (l == null) return valorPes;
            if (double.IsNaN(valorPes)) return valorPes;
            // Delta limits round the offset from the entry value, not the absolute value, so the
            // typed or dragged delta lands on a whole centimetre.
            if (l.Exibe == Exibicao.DeltaParaFora)
                return l.ValorEntrada + ArredondarCm((valorPes - l.ValorEntrada) * M_POR_PE) / M_POR_PE;
            return ArredondarCm(valorPes * M_POR_PE) / M_POR_PE;     // absoluto
        }

        public static string Metros(double pes, bool sinalSempre)   // ao metro/campo -- ARREDONDADO A CM
        {
            return _Numero(pes * M_POR_PE, sinalSempre) + " m";
        }

        private static string _Numero(double metros, bool sinalSempre)   // ARREDONDADO A CM
        {
            double r = ArredondarCm(metros);
            // Anything under half a centimetre is forced to exact zero, so −0,00 never shows.
            if (Math.Abs(r) < 0.005) r = 0;                              // não exibe −0,00 nem −0 m
            string mod = Math.Abs(r).ToString("0.00", PT);
            return (r < 0 ? MENOS : (sinalSempre && r > 0 ? "+" : "")) + mod;
        }

        public static string Exibir(LimiteEditavel l, double valorPes)
        {
            if (l == null) return "";
            // Positive or negative infinity shows the no-limit dash instead of a number.
            if (double.IsInfinity(valorPes)) return SEM_LIMITE;
            if (l.Exibe == Exibicao.DeltaParaFora)
                return _Numero(l.SinalParaFora * (valorPes - l.ValorEntrada) * M_POR_PE, true);
            return _Numero(valorPes * M_POR_PE, false);   // absoluto (altura de base etc.)
        }

        public static string Rotulo(LimiteEditavel l, double valorPes)
        {
            if (l == null) return "";
            string txt = Exibir(l, valorPes);
            // No " m" unit is added after the no-limit dash.
            return l.Rotulo + " " + txt + (txt == SEM_LIMITE ? "" : " m");
        }

        // Lê o que o usuário digitou -- em METROS (no esquema da exibição do limite).
        public static bool LerCampo(string texto, LimiteEditavel l, out double valorPes)
        {
            valorPes = double.NaN;
            if (l == null) return false;
            if (texto == null) return false;
            string s = texto.Trim();
            // Strips a trailing "m" or "M" and the typographic minus, accepts a comma as the
            // decimal point, and removes normal and non-breaking spaces, so "−1,25 m" parses as
            // -1.25.
            if (s.EndsWith("m", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - 1);
            s = s.Replace(MENOS, "-").Replace(',', '.').Replace(" ", "").Replace("\u00A0", "");
            if (s.Length == 0) return false;
            double v;
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out v) || double.IsNaN(v) ||
                double.IsInfinity(v) || Math.Abs(v) > 100000.0) return false;
            // The inverse of Exibir: for delta limits, the typed metres are an outward offset, so
            // the direction sign is applied again before converting back to absolute feet.
            valorPes = (l.Exibe == Exibicao.DeltaParaFora)
                ? l.ValorEntrada + l.SinalParaFora * v / M_POR_PE
                : v / M_POR_PE;
            return true;
        }

        // ================ geometria do editor (arraste, mapa, refoto) ================
        //
        // Tudo aqui é PURO -- sem Document, sem vista.

        /// <summary>Quanto (em pés de modelo) deveria mudar o valor da alça `l` se o mouse tivesse
        /// andado (`dxDip`, `dyDip`) em DIP.</summary>
        public static double ValorDoArraste(LimiteEditavel l, MapaFoto m, double pxPorDip,
            double dxDip, double dyDip, double valorInicio)
        {
            if (l == null || m == null || m.Escala <= 0 || pxPorDip <= 0) return valorInicio;
            double dupm = l.DuPorPe, dvpm = l.DvPorPe;
            double norma2 = dupm * dupm + dvpm * dvpm;
            if (norma2 < 1e-12) return valorInicio;             // direção do limite indefinida
            // px da foto andados neste arraste (eixo vertical virado: px cresce pra baixo).
            double dxf = dxDip * pxPorDip, dye = dyDip * pxPorDip;
            // Projects the mouse motion onto the limit's direction in model space. Screen y grows
            // downward, so dy is subtracted. With Escala 10 px/ft and a 20 px drag right on a
            // (1,0) limit, the limit moves 2 ft.
            double dPes = ((dxf * dupm) - (dye * dvpm)) / (m.Escala * norma2);
            return valorInicio + dPes;
        }

        /// <summary>O retângulo mostrado no mapa = os quatro limites dos lados.</summary>
        public static bool Retangulo(IList<LimiteEditavel> todos, out RetanguloModelo r)
        {
            // Needs all four sides present; otherwise it returns false and leaves r as the default
            // rectangle.
            r = default(RetanguloModelo);
            LimiteEditavel topo = null, sup = null, esq = null, dir = null;
            if (todos != null)
                foreach (var l in todos)
                {
                    if (l == null) continue;
                    if (l.Lado == LadoLimite.Topo) topo = l;
                    else if (l.Lado == LadoLimite.Base) sup = l;
                    else if (l.Lado == LadoLimite.Esquerda) esq = l;
                    else if (l.Lado == LadoLimite.Direita) dir = l;
                }
            if (topo == null || sup == null || esq == null || dir == null) return false;
            r = new RetanguloModelo(esq.Valor, dir.Valor, sup.Valor, topo.Valor);
            return true;
        }

        /// <summary>Onde o limite `l` está no mapa, em pixel (ponto médio do segmento).</summary>
        public static bool AlcaEmPx(LimiteEditavel l, MapaFoto m, IList<LimiteEditavel> todos, out Point p)
        {
            p = new Point(double.NaN, double.NaN);
            RetanguloModelo r;
            if (l == null || m == null || l.SoCampo || !Retangulo(todos, out r)) return false;
            // The handle sits at the midpoint of its own side.
            double cu = (r.UEsq + r.UDir) / 2.0, cv = (r.VBase + r.VTopo) / 2.0;
            switch (l.Lado)
            {
                case LadoLimite.Topo:     p = new Point(m.Px(cu), m.Py(r.VTopo)); return true;
                case LadoLimite.Base:     p = new Point(m.Px(cu), m.Py(r.VBase)); return true;
                case LadoLimite.Esquerda: p = new Point(m.Px(r.UEsq), m.Py(cv)); return true;
                case LadoLimite.Direita:  p = new Point(m.Px(r.UDir), m.Py(cv)); return true;
                default: return false;      // nª tem alça (Nenhum)
            }
        }

        /// <summary>Precisa refotografar? Ao confirmar: (a) algum limite com
        /// `RefotoAoMudar` (profundidade) mudou o valor; (b) algum limite andou mais de
        /// 80% da margem que sobrou para a janela do contexto.
        /// `motivo` diz por que.</summary>
        public static bool PrecisaRefoto(IList<LimiteEditavel> todos, out string motivo)
        {
            motivo = null;
            if (todos == null) return false;
            foreach (var l in todos)
            {
                if (l == null) continue;
                // Depth changes what the snapshot shows, so any change at all needs a new
                // snapshot, whatever the margin.
                if (l.RefotoAoMudar && Mudou(l.Valor, l.ValorFoto))
                {
                    motivo = l.Chave + " muda o conteudo da foto";
                    return true;
                }
                if (l.SoCampo || l.Lado == LadoLimite.Nenhum) continue;
                // Margin is measured toward the outward side only. Moving inward never asks for a
                // new snapshot.
                double limite = (l.SinalParaFora > 0) ? l.MaxContexto : l.MinContexto;
                // An infinite window edge means there is no margin to exhaust.
                if (double.IsInfinity(limite)) continue;
                double margem = Math.Abs(limite - l.ValorFoto);
                double andou = l.SinalParaFora * (l.Valor - l.ValorFoto);
                if (andou > FRACAO_REFOTO * margem + 1e-9)
                {
                    motivo = string.Format(CultureInfo.InvariantCulture, "{0} andou {1:0.00} m de {2:0.00} m de margem",
                        l.Chave, andou * M_POR_PE, margem * M_POR_PE);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Diferença que conta -- acima da tolerância numérica, em pés.</summary>
        public static bool Mudou(double a, double b)
        {
            // When either value is infinite, the difference is meaningless, so only exact equality
            // counts as "unchanged".
            if (double.IsInfinity(a) || double.IsInfinity(b)) return !a.Equals(b);
            return Math.Abs(a - b) > 1e-9;
        }

        /// <summary>O valor é SEM LIMITE (infinito positivo)?</summary>
        public static bool SemLimite(double valorPes)
        {
            return double.IsPositiveInfinity(valorPes);
        }

        /// <summary>A profundidade lida: o offset, a não ser que o recorte distante esteja
        /// sabidamente desligado -- aí SEM LIMITE.</summary>
        public static double ProfundidadeLida(double offsetPes, bool? recorteDistanteAtivo)
        {
            // A null (unknown) far-clip state still trusts the offset; only a known false means no
            // limit.
            return (recorteDistanteAtivo != false) ? offsetPes : double.PositiveInfinity;
        }

        // Decide, só pelos fatos lidos da vista (sem `Document`), se o editor atende a vista
        // e em que modo; quando não atende, `motivo` diz por quê.
        public static bool SuportaPelosFatos(FatosVista f, out ModoEditor modo, out string motivo)
        {
            // Corte is only a placeholder; callers must ignore modo when this returns false.
            modo = ModoEditor.Corte;   // sentinela; só vale se o retorno for true
            motivo = null;

            if (f == null || !f.Existe) { motivo = "sem vista"; return false; }
            if (f.Modelo) { motivo = "modelo de vista"; return false; }
            if (f.Tipo == TipoVistaEditor.Outro) { motivo = "tipo de vista sem editor (" + (f.NomeTipo ?? "?") + ")"; return false; }
            // 3D views are checked before the crop tests below, because their limits come from the
            // section box, not the crop.
            if (f.Tipo == TipoVistaEditor.Vista3D)
            {
                if (!f.CaixaAtiva) { motivo = "caixa de corte desligada"; return false; }
                if (!f.RecorteLegivel) { motivo = "caixa de corte ilegivel"; return false; }
                if (f.EixoVertical < 0.999999) { motivo = string.Format(CultureInfo.InvariantCulture, "caixa de corte inclinada (BasisZ.Z={0:0.######})", f.EixoVertical); return false; }
                modo = ModoEditor.Caixa3D;
                return true;
            }
            if (!f.RecorteAtivo) { motivo = "recorte desligado"; return false; }
            // A view cropped by a scope box is refused with the same text as the card chip, so the
            // UI can show it as a chip.
            if (f.ScopeBox) { motivo = CHIP_SCOPE_BOX; return false; }
            if (!f.RecorteLegivel) { motivo = "vista sem recorte legivel"; return false; }
            if (f.RecorteNaoRetangular) { motivo = "recorte nao retangular"; return false; }
            if (f.Tipo == TipoVistaEditor.Corte)
            {
                if (f.EixoVertical < 0.999999) { motivo = string.Format(CultureInfo.InvariantCulture, "corte inclinado (BasisY.Z={0:0.######})", f.EixoVertical); return false; }
                modo = ModoEditor.Corte;
                return true;
            }
            if (f.EixoVertical < 0.999999) { motivo = string.Format(CultureInfo.InvariantCulture, "planta com eixo vertical {0:0.######}", f.EixoVertical); return false; }
            modo = ModoEditor.PlantaRecorte;
            return true;
        }

        /// <summary>
        /// The same answer as SuportaPelosFatos: true exactly when the editor supports the view.
        /// </summary>
        public static bool AlcasNoCard(FatosVista f)
        {
            ModoEditor m; string s;
            return SuportaPelosFatos(f, out m, out s);
        }
    }
}
