using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using GlyphTypeface = System.Windows.Media.GlyphTypeface;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// ENCOLHER A CAIXA DO TEXTO PARA O TEXTO CABER.
    ///
    /// A nota do Revit e um RETANGULO FIXO (Width + Height) e alinha o texto dentro
    /// dele. Uma nota com pouco texto numa caixa larga ocupa a caixa inteira como
    /// obstaculo.
    ///
    /// Aqui a caixa vira a do texto, mais uma borda padrao em volta. As arestas que
    /// nao se mexem SAO AS MESMAS (nao centraliza, para nao criar folga nova).
    /// </summary>
    public static class TintaDoTexto
    {
        /// <summary>
        /// Configuration key, default off; read outside this class.
        /// </summary>
        public const string CHAVE = "dv_folga_texto";
        public const bool PADRAO = false;

        // Um milimetro em pes.
        private const double MM = 0.0032808398950131233;
        // Folga somada a largura medida do texto.
        private const double FOLGA_TINTA_MM = 0.5;
        // Borda maxima aceita entre a caixa e o texto.
        private const double BORDA_MAX_MM = 6d;
        // Margem sobre a largura medida por linha.
        private const double FATOR_SEGURANCA = 1.06;

        public sealed class Telemetria
        {
            public int notas, encolhidas, quebradas;
            public double areaAntes, areaDepois;
            public Dictionary<string, int> motivos = new Dictionary<string, int>();
        }

        // Cache de GRAFIAS + tanto por nome da fonte como por par (negrito, italico), e
        // nao por estilo arbitrario. Antes era um unico GlyphTypeface, o que daria
        // avanco de negrito para itens que nao sao negrito. 
        [ThreadStatic] private static Dictionary<string, GlyphTypeface> _fontes;

        /// <summary>
        /// Null telemetry is allowed; reasons are counted by name for Resumo.
        /// </summary>
        private static void Motivo(Telemetria t, string m)
        {
            if (t == null) return;
            t.motivos.TryGetValue(m, out int n);
            t.motivos[m] = n + 1;
        }

        /// <summary>
        /// Encolhe a caixa (<paramref name="uMin"/>/<paramref name="vMax"/>, em pes
        /// do plano 2D horizontal da vista) ao tamanho do texto. Devolve true se
        /// alterou; em qualquer duvida, false e a caixa fica como esta.
        /// <paramref name="right"/> e <paramref name="up"/>: a base da nota no plano,
        /// por ela se decide que ponta o texto segue quando a vista o inverte.
        /// </summary>
        public static bool Encolher(TextNote tn, View vista, XYZ right, XYZ up,
            ref double uMin, ref double vMin, ref double uMax, ref double vMax,
            Telemetria tel = null)
        {
            if (tel != null)
            {
                tel.notas++;
                // Area before is added before any change; when nothing changes, the area after
                // equals it, so the percentage only reflects notes that shrank.
                tel.areaAntes += (uMax - uMin) * (vMax - vMin);
            }
            bool r = false;
            try { r = EncolherNucleo(tn, vista, right, up, ref uMin, ref vMin, ref uMax, ref vMax, tel); }
            catch { Motivo(tel, "excecao"); r = false; }
            if (tel != null)
            {
                if (r) tel.encolhidas++;
                tel.areaDepois += (uMax - uMin) * (vMax - vMin);
            }
            return r;
        }

        private static bool EncolherNucleo(TextNote tn, View vista, XYZ right, XYZ up,
            ref double uMin, ref double vMin, ref double uMax, ref double vMax,
            Telemetria tel)
        {
            // A null note or view is also counted as "vista3d".
            if (tn == null || vista == null || vista is View3D) { Motivo(tel, "vista3d"); return false; }
            double escala = vista.Scale;
            if (escala <= 0) return false;
            // Notes with a leader are left alone.
            if (tn.LeaderCount > 0) { Motivo(tel, "leader"); return false; }

            // Direcao do texto em relacao a base DA VISTA. Igual: texto seguindo a
            // base (a propria, ou uma qualquer paralela a ela) ou o inverso. Qualquer
            // outro angulo significa que o texto nao esta alinhado com a vista como um
            // todo, e ai nao tem como calcular.
            XYZ bd = tn.BaseDirection, up2 = tn.UpDirection;
            // Only exactly parallel (cos > 0.9999) or exactly opposite bases are accepted.
            // Opposite means the view flips the text, which swaps Left and Right alignment below.
            double a = bd.DotProduct(right);
            double b = up2.DotProduct(up);
            bool mesmaPonta;
            if (a > 0.9999 && b > 0.9999) mesmaPonta = true;
            else if (a < -0.9999 && b < -0.9999) mesmaPonta = false;
            else { Motivo(tel, "girada"); return false; }

            var tipo = tn.Document.GetElement(tn.GetTypeId()) as TextNoteType;
            if (tipo == null) { Motivo(tel, "sem-tipo"); return false; }

            double tam = Param(tipo, BuiltInParameter.TEXT_SIZE);
            double largF = Param(tipo, BuiltInParameter.TEXT_WIDTH_SCALE);
            // A missing or zero width factor is treated as 1 so widths are not multiplied by zero.
            if (largF <= 0) largF = 1;

            string fonte = tipo.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString();
            bool negrito = (tipo.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.AsInteger() ?? 0) == 1;
            bool italico = (tipo.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC)?.AsInteger() ?? 0) == 1;
            bool maiusc = false;

            if (tam <= 0 || string.IsNullOrEmpty(fonte)) { Motivo(tel, "sem-fonte"); return false; }

            // Formatado na propria nota, que pode divergir do tipo.
            try
            {
                var ft = tn.GetFormattedText();
                if (ft.GetBoldStatus() != FormatStatus.None) negrito = true;
                if (ft.GetItalicStatus() != FormatStatus.None) italico = true;
                if (ft.GetAllCapsStatus() != FormatStatus.None) maiusc = true;
                // Sobreescrito, subescrito e lista tambem mudam o que se ve.
                if (ft.GetSuperscriptStatus() != FormatStatus.None
                    || ft.GetSubscriptStatus() != FormatStatus.None
                    || ft.GetListType(ft.AsTextRange()) != ListType.None)
                { Motivo(tel, "formato"); return false; }
            }
            catch { }

            var gl = Glifos(fonte, negrito, italico);
            if (gl == null || gl.CapsHeight <= 0) { Motivo(tel, "fonte-ausente"); return false; }

            // Converts font design units to feet on paper: the type's text size is taken as the
            // cap height. Example: size 0.0082 ft and cap height 0.7 give 0.0117 ft per unit.
            double escalaFonte = tam / gl.CapsHeight;

            // Largura da caixa da nota (no papel).
            double cheia = ((TextElement)tn).Width;
            if (cheia <= 0) { Motivo(tel, "sem-largura"); return false; }

            // A folga (borda) e a que ja havia em volta do texto.
            double margemPes = (uMax - uMin) / escala - cheia; // folga (largura) original
            double folga = margemPes / 2.0;                     // distribuida igualmente nas duas bordas
            // The lower limit allows about -0.05 mm of rounding; anything beyond that, or over 6
            // mm a side, is not a plain text box, so nothing is changed. A small negative border
            // is then treated as zero.
            if (folga < -0.00016404199475065617 || folga > BORDA_MAX_MM * MM)
            { Motivo(tel, "borda-estranha"); return false; }    // folga estranha: nao mexe
            // The horizontal border is also used for top and bottom; the height is not measured
            // from the text.
            if (folga < 0) folga = 0;

            // Quebra de linha LEVADA EM CONTA: conta a maior linha, nao a soma
            // das linhas.
            string texto = ((TextElement)tn).Text ?? "";
            // Caps formatting changes glyph widths, so the upper-case text is what gets measured.
            if (maiusc) texto = texto.ToUpperInvariant();
            double maiorLinha = 0; bool quebrou = false;
            // Each line break is measured on its own, so "\r\n" yields an empty extra line of
            // width 0; trailing spaces are ignored.
            foreach (var l in texto.Split('\r', '\n', '\v'))
            {
                double pl = Avanco(gl, l.TrimEnd()) * escalaFonte * largF;
                // Uma linha que NAO cabe mesmo na largura cheia: deixa cheia, que e onde
                // o Word Wrap deve quebrar.
                if (pl * FATOR_SEGURANCA > cheia) { quebrou = true; break; }
                if (pl > maiorLinha) maiorLinha = pl;
            }
            // Widest line plus 6% plus 0.5 mm, never wider than the original width. Example: line
            // 0.010 ft gives 0.0106 + 0.00164 = 0.01224 ft.
            double largPara = quebrou ? cheia : Math.Min(cheia, maiorLinha * FATOR_SEGURANCA + FOLGA_TINTA_MM * MM);
            if (quebrou && tel != null) tel.quebradas++;
            // Text that is empty or only whitespace gives 0 and leaves the box as it is.
            if (largPara <= 0) { Motivo(tel, "vazio"); return false; }

            // Tira a borda dos quatro lados.
            double dx = folga * escala, dy = folga * escala;
            double xi = uMin + dx, xa = uMax - dx;
            double yb = vMin + dy, yc = vMax - dy;
            // If removing the border leaves no width or height, the box is left untouched.
            if (xa <= xi || yc <= yb) { Motivo(tel, "caixa-pequena"); return false; }
            double larg = largPara * escala;

            // A orientacao de leitura e a nota, nao a vista: ao longo do seu proprio eixo a direita lida e +base. A vista so inverte o eixo perpendicular. Logo o extremo que segue o texto e onde a leitura comeca e o oposto onde termina.
            var h = tn.HorizontalAlignment;
            // On a flipped view the reading start is on the opposite side of the plane, so the
            // edge that stays fixed swaps.
            if (!mesmaPonta)
            {
                h = h == HorizontalTextAlignment.Right ? HorizontalTextAlignment.Left
                    : h == HorizontalTextAlignment.Left ? HorizontalTextAlignment.Right : h;
            }
            double nxi, nxa;
            // The fixed edge is never moved and the new width never goes past the border-trimmed
            // box, so the box can only shrink.
            if (h == HorizontalTextAlignment.Left) { nxi = xi; nxa = Math.Min(xa, xi + larg); }
            else if (h == HorizontalTextAlignment.Right) { nxa = xa; nxi = Math.Max(xi, xa - larg); }
            else
            {
                double mid = (xi + xa) / 2;
                nxi = Math.Max(xi, mid - larg / 2);
                nxa = Math.Min(xa, mid + larg / 2);
            }

            // Quebrado: a caixa VOLTA a cheia. Encolher a horizontal cruzaria a linha (a caixa ficaria mais estreita que a linha e cada palavra viraria uma linha: a nota cresce no vertical, os itens de baixo descem e as manchas esbarram). A caixa cheia e a margem em volta a mesma: o Revit quebra as linhas certas e a geometria do encolhimento nao e usada.
            if (quebrou) { nxi = uMin; nxa = uMax; }

            uMin = nxi; uMax = nxa; vMin = yb; vMax = yc;
            return true;
        }

        private static double Param(Element e, BuiltInParameter bip)
        {
            var p = e.get_Parameter(bip);
            // Returns 0 for a missing parameter or one that is not stored as a double; callers
            // treat 0 as unknown.
            return p == null || p.StorageType != StorageType.Double ? 0 : p.AsDouble();
        }

        /// <summary>Largura na fonte: a soma dos avancos de casa caractere. Os caracteres de um charset sem o glifo (fonte simbolo, p.ex.) contam como o `M`.</summary>
        public static double Avanco(GlyphTypeface g, string s)
        {
            double u = 0;
            ushort id;
            // A missing character is counted as the width of "M"; if the font has no "M" either, 1
            // design unit is used.
            double mm = g.CharacterToGlyphMap.TryGetValue((int)'M', out id) ? g.AdvanceWidths[id] : 1;
            foreach (char c in s)
                u += g.CharacterToGlyphMap.TryGetValue((int)c, out id) ? g.AdvanceWidths[id] : mm;
            return u;
        }

        /// <summary>
        /// Grafia da fonte, por (fonte, negrito, italico). O Revit le TEXT_FONT e a
        /// nota tambem pode ter o estilo proprio, que pode contradizer o do tipo.
        /// </summary>
        public static GlyphTypeface Glifos(string fonte, bool negrito, bool italico)
        {
            if (_fontes == null) _fontes = new Dictionary<string, GlyphTypeface>();
            // The key holds the name and both flags, so bold and regular are cached separately.
            string chave = fonte + "|" + negrito + "|" + italico;
            GlyphTypeface g;
            if (_fontes.TryGetValue(chave, out g)) return g;
            g = null;
            try
            {
                var fam = new System.Windows.Media.FontFamily(fonte);
                // Exato: sem ele a familia cai noutra e a largura muda.
                bool existe = false;
                // Only an exact name match (case ignored) is accepted, so WPF's fallback family is
                // never measured.
                foreach (string n in fam.FamilyNames.Values)
                    if (string.Equals(n, fonte, StringComparison.OrdinalIgnoreCase)) { existe = true; break; }
                if (existe)
                {
                    var tf = new System.Windows.Media.Typeface(fam,
                        italico ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
                        negrito ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                        System.Windows.FontStretches.Normal);
                    if (!tf.TryGetGlyphTypeface(out g)) g = null;
                }
            }
            catch { g = null; }
            _fontes[chave] = g;
            return g;
        }

        public static string Resumo(Telemetria t)
        {
            // With no notes, this returns early instead of dividing by zero.
            if (t == null || t.notas == 0) return "0 notas";
            var partes = new List<string>();
            foreach (var kv in t.motivos) partes.Add(kv.Key + " " + kv.Value);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} de {1} notas encolhidas ({2} com linha quebrada = largura cheia) | area {3:0}% da de hoje | nao mexeu: {4}",
                t.encolhidas, t.notas, t.quebradas,
                t.areaAntes > 0 ? 100.0 * t.areaDepois / t.areaAntes : 100.0,
                partes.Count > 0 ? string.Join(", ", partes) : "-");
        }
    }

    /// <summary>
    /// LOTE SEM ABRIR E SEM ATIVAR DE VISTA.
    ///
    /// O bug era simples demais para ser visto: `RefreshActiveView` repinta a vista
    /// ATIVA do PROGRAMA, nao a que o pipeline mexeu. Abrir uma vista e so chamar o
    /// `Refresh` nela pinta TODAS as outras. No lote isso fazia o mesmo `UIView.View`
    /// virar ativo por todas as vistas (e a largura da caixa deixava de ser dela).
    ///
    /// Solucao: com a chave ligada, nao chama `OpenAndActivateView`, e o
    /// `RefreshActiveView` nao repinta nada porque a vista aberta nao esta na tela.
    /// </summary>
    public static class VistaDoLote
    {
        /// <summary>
        /// Configuration key, default off; read through ChaveLigada.
        /// </summary>
        public const string CHAVE = "dv_sem_abrir_vista";
        public const bool PADRAO = false;

        private static readonly object _lk = new object();
        private static readonly HashSet<string> _logados = new HashSet<string>();
        // A vista DONA do lote em curso (null = fora de todo lote). Por
        // ARQUIVO: o orquestrador 'Detalhe' (selecao inteira) processa varios
        // arquivos no MESMO processo, e o sem-abrir do lote anterior nao pode ir
        // junto. E e o que decide se o lote desenha na vista aberta ou na ativa.
        private static volatile Autodesk.Revit.DB.View _atual;
        // Nome da vista do lote, para o log.
        private static string _nomeVista = "?";
        private static int _refreshPulados;

        /// <summary>A chave esta ligada na CFG? (lida com CfgLeitura.LerBoolCfg.)</summary>
        public static bool ChaveLigada()
        {
            return CfgLeitura.LerBoolCfg(CHAVE, PADRAO);
        }

        /// <summary>
        /// A vista do lote em curso, ou null se nao houver ou se ela nao for mais
        /// valida. O pipeline desenha nela em vez de numa vista efemera ou na
        /// ativa do programa.
        /// </summary>
        public static Autodesk.Revit.DB.View Atual
        {
            get
            {
                var v = _atual;
                // An element that is no longer valid reads as null, which sends Resolver back to
                // the active view; SemAbrir still reports true until Limpar.
                try { return v != null && v.IsValidObject ? v : null; } catch { return null; }
            }
        }

        /// <summary>Ha uma vista do lote em curso? (E a resposta que decide NAO
        /// repintar a tela por causa dela.)</summary>
        public static bool SemAbrir => _atual != null;

        /// <summary>A vista do lote em curso E esta? Para o pipeline identificar a
        /// vista em que mexeu.</summary>
        public static bool SemAbrirPara(Autodesk.Revit.DB.View v)
        {
            var a = _atual;
            if (a == null || v == null) return false;
            try
            {
                // Views are compared by id value, not by reference, so two wrappers of the same
                // view match.
                return Autodesk.Revit.DB.ElementIdCompat.ValorId(a.Id)
                    == Autodesk.Revit.DB.ElementIdCompat.ValorId(v.Id);
            }
            catch { return false; }
        }

        /// <summary>Liga o lote dessa vista. Chamado pelo orquestrador, que e quem
        /// abre a vista (ou num projeto so): as saidas da parede e da viga saem
        /// daqui, sem leitura de chave nenhuma no meio do processamento.</summary>
        public static void Definir(Autodesk.Revit.DB.View vista)
        {
            lock (_lk)
            {
                // Starts a new batch: one-time log entries and the skipped-refresh count are
                // reset, so the previous file's batch does not carry over.
                _logados.Clear();
                _refreshPulados = 0;
                try { _nomeVista = vista != null ? vista.Name : "?"; }
                catch { _nomeVista = "?"; }
            }
            // Set after the lock, so a reader may briefly see the new name with the old view.
            _atual = vista;
        }

        /// <summary>Fim do lote: resumo do que deixou de repintar (Logs e metricas) e volta ao normal.</summary>
        public static void Limpar()
        {
            var r = _atual;
            // With no batch active nothing happens, so calling it twice is harmless.
            if (r == null) return;
            int pulados;
            string nome;
            lock (_lk) { pulados = _refreshPulados; nome = _nomeVista; _refreshPulados = 0; _logados.Clear(); }
            _atual = null;
            if (pulados > 0)
            {
                try { BatchLog.Log("  [SEM-ABRIR] vista '" + nome
                    + "': " + pulados + " RefreshActiveView pulado(s) (a vista nao esta na tela)"); }
                catch { }
            }
        }

        /// <summary>
        /// A vista em que o pipeline mexe. Com o lote sem abrir, e O'ela (a do
        /// lote), porque a do programa pode ser outra: desenhar na ativa seria o bug. Fora do lote, a ativa, como antes.
        /// </summary>
        public static Autodesk.Revit.DB.View Resolver(Autodesk.Revit.UI.UIDocument uidoc)
        {
            var a = Atual;
            if (a != null) return a;
            // Sem lote, a ativa do programa.
            return uidoc.ActiveView;
        }

        /// <summary>Idem, a partir do Document (as manchas so resolvem o document).</summary>
        public static Autodesk.Revit.DB.View Resolver(Autodesk.Revit.DB.Document doc)
        {
            var a = Atual;
            return a != null ? a : doc.ActiveView;
        }

        /// <summary>O Refresh que o lote SEM ABRIR deixa passar: com a vista do lote
        /// aberta, repintar a ATIVA repinta o vizinho, e esse foi o bug. No lote so
        /// conta o pulo; fora dele, repinta a ativa.</summary>
        public static void Refresh(Autodesk.Revit.UI.UIDocument uidoc)
        {
            if (_atual != null)
            {
                // Only counted; the active view, which is not the one that was changed, is not
                // repainted.
                lock (_lk) _refreshPulados++;
                return;
            }
            uidoc.RefreshActiveView();
        }

        /// <summary>Registra uma excluida do orcamento de repintura, sem repetir no log
        /// (uma por vista): o que o guarda perdeu aparece no Logs, nao em silencio.</summary>
        public static void LogUmaVez(string chave, string texto)
        {
            try
            {
                string nome;
                lock (_lk)
                {
                    // Returns if the key was already logged in this batch; a null key is treated
                    // as "", so all null keys share one entry.
                    if (!_logados.Add(chave ?? "")) return;
                    nome = _nomeVista;
                }
                BatchLog.Log("  [SEM-ABRIR] vista '" + nome + "': " + texto);
            }
            catch { }
        }
    }
}
