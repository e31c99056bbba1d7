/*
 * Holds the app's Light/Dark mode ("Claro"/"Escuro") in static state and derives every palette
 * colour from it. The mode is read lazily from preferencias.cfg under the roaming ApplicationData
 * folder on the first access to Tema, and SetTema can override it at any time. Each colour
 * property re-evaluates IsEscuro on every read, and each Brush property builds a fresh
 * SolidColorBrush from its hex string on every call. Callers therefore get colours for whatever
 * mode is current at the moment of the read, and must re-read the properties after TemaChanged
 * fires to pick up a switch.
 */
using System;
using System.Windows.Media;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>Fonte unica de paleta e modo (Claro/Escuro) do Artemis.</summary>
    public static class ArtemisTheme
    {
        /// <summary>Roxo de marca do app — fixo nos dois modos.</summary>
        public const string RoxoMarcaHex = "#7355C8";

        /// <summary>
        /// Defaults to "Claro", so a missing file, a missing "tema=" line, an unreadable file or
        /// any value other than "Escuro" all leave the app in Light mode.
        /// </summary>
        private static string _tema = "Claro";
        /// <summary>
        /// Marks the mode as settled, either by the disk read or by SetTema; once true, the
        /// preferences file is never consulted again.
        /// </summary>
        private static bool _lido = false;

        /// <summary>
        /// Raised only by SetTema, synchronously on the caller's thread. The lazy disk read in
        /// _LerDoDisco does not raise it.
        /// </summary>
        public static event Action TemaChanged;

        /// <summary>"Claro" ou "Escuro". Le do preferencias.cfg na primeira chamada.</summary>
        public static string Tema
        {
            // The first read triggers the disk load, so even IsEscuro or any colour property can
            // cause file I/O the first time it is used.
            get
            {
                if (!_lido) _LerDoDisco();
                return _tema;
            }
        }

        /// <summary>true se o modo Escuro estiver ativo.</summary>
        public static bool IsEscuro { get { return Tema == "Escuro"; } }

        /// <summary>
        /// Switches the mode in memory only and notifies subscribers; nothing here writes the
        /// choice back to preferencias.cfg.
        /// </summary>
        public static void SetTema(string tema)
        {
            // Values are matched case-sensitively, so "escuro" or null are silently ignored and
            // neither change state nor raise the event.
            if (tema != "Claro" && tema != "Escuro") return;
            _tema = tema;
            // Setting the flag here stops a later first read of Tema from loading the file and
            // overwriting the mode chosen in code.
            _lido = true;
            // The event is raised even when the new mode equals the current one, so handlers may
            // run without any visible change.
            if (TemaChanged != null) TemaChanged();
        }

        // ---------- Conjunto de classe: fundos ----------
        public static string FundoJanelaHex { get { return IsEscuro ? "#0F0F12" : "#F0F2F8"; } }
        /// <summary>
        /// Every Brush property in this class pairs with the Hex property just above it and goes
        /// through _Brush, so two reads return two distinct brush objects.
        /// </summary>
        public static Brush FundoJanelaBrush { get { return _Brush(FundoJanelaHex); } }
        public static string FundoConteudoHex { get { return IsEscuro ? "#16161A" : "#FCFDFF"; } }
        public static Brush FundoConteudoBrush { get { return _Brush(FundoConteudoHex); } }
        public static string FundoCardHex { get { return IsEscuro ? "#1A1A1F" : "#FFFFFF"; } }
        public static Brush FundoCardBrush { get { return _Brush(FundoCardHex); } }
        public static string FundoRodapeHex { get { return IsEscuro ? "#121215" : "#E8EAF0"; } }
        public static Brush FundoRodapeBrush { get { return _Brush(FundoRodapeHex); } }

        // ---------- Conjunto de classe: bordas ----------
        public static string BordaHex { get { return IsEscuro ? "#2A2A30" : "#EAEDF4"; } }
        public static Brush BordaBrush { get { return _Brush(BordaHex); } }
        public static string BordaRodapeHex { get { return IsEscuro ? "#202024" : "#C8D0E0"; } }
        public static Brush BordaRodapeBrush { get { return _Brush(BordaRodapeHex); } }

        // ---------- Conjunto de classe: textos ----------
        public static string TextoTituloHex { get { return IsEscuro ? "#F0F2F8" : "#1E3A6A"; } }
        public static Brush TextoTituloBrush { get { return _Brush(TextoTituloHex); } }
        public static string TextoCorpoHex { get { return IsEscuro ? "#D4D7E0" : "#333333"; } }
        public static Brush TextoCorpoBrush { get { return _Brush(TextoCorpoHex); } }
        public static string TextoDicaHex { get { return IsEscuro ? "#8A90A5" : "#888888"; } }
        public static Brush TextoDicaBrush { get { return _Brush(TextoDicaHex); } }
        /// <summary>
        /// Sidebar text and TextoSobreAcentoHex ignore the mode and return the same value in Light
        /// and Dark.
        /// </summary>
        public static string TextoSidebarHex { get { return "#C8BADC"; } }
        public static Brush TextoSidebarBrush { get { return _Brush(TextoSidebarHex); } }

        // ---------- Conjunto de classe: navegacao ----------
        public static string NavAtivoFundoHex { get { return IsEscuro ? "#1B2144" : "#EDF1FE"; } }
        public static Brush NavAtivoFundoBrush { get { return _Brush(NavAtivoFundoHex); } }
        public static string NavFundoHex { get { return IsEscuro ? "#0A0E1A" : "#FCFDFF"; } }
        public static Brush NavFundoBrush { get { return _Brush(NavFundoHex); } }
        public static string NavTextoHex { get { return IsEscuro ? "#9AA0B5" : "#6B7888"; } }
        public static Brush NavTextoBrush { get { return _Brush(NavTextoHex); } }

        // ---------- Conjunto de classe: inputs ----------
        public static string InputFundoHex { get { return IsEscuro ? "#151A2E" : "#FFFFFF"; } }
        public static Brush InputFundoBrush { get { return _Brush(InputFundoHex); } }
        public static string InputBordaHex { get { return IsEscuro ? "#2E3556" : "#C0C8DC"; } }
        public static Brush InputBordaBrush { get { return _Brush(InputBordaHex); } }
        public static string InputTextoHex { get { return IsEscuro ? "#E8EAF2" : "#222222"; } }
        public static Brush InputTextoBrush { get { return _Brush(InputTextoHex); } }

        // ---------- Conjunto de classe: tabbar ----------
        public static string TabBarFundoHex { get { return IsEscuro ? "#0E1220" : "#F8F9FB"; } }
        public static Brush TabBarFundoBrush { get { return _Brush(TabBarFundoHex); } }
        public static string TabAtivoFundoHex { get { return IsEscuro ? "#1B213C" : "#FFFFFF"; } }
        public static Brush TabAtivoFundoBrush { get { return _Brush(TabAtivoFundoHex); } }

        // ---------- Conjunto de classe: cabecalho / sidebar ----------
        public static string CabecalhoHex { get { return IsEscuro ? "#1A1A1F" : "#FFFFFF"; } }
        public static Brush CabecalhoBrush { get { return _Brush(CabecalhoHex); } }
        public static string TextoCabecalhoHex { get { return IsEscuro ? "#FFFFFF" : "#0F1B3D"; } }
        public static Brush TextoCabecalhoBrush { get { return _Brush(TextoCabecalhoHex); } }
        public static string TextoCabecalhoSubHex { get { return IsEscuro ? "#A0A0A8" : "#6B7280"; } }
        public static Brush TextoCabecalhoSubBrush { get { return _Brush(TextoCabecalhoSubHex); } }
        public static string SidebarHex { get { return IsEscuro ? "#16161A" : "#0F1B3D"; } }
        public static Brush SidebarBrush { get { return _Brush(SidebarHex); } }

        // ---------- Conjunto de classe: acentos ----------
        public static string AccentHex { get { return IsEscuro ? "#50A0E6" : "#00D9FF"; } }
        public static Brush AccentBrush { get { return _Brush(AccentHex); } }
        /// <summary>
        /// In Dark mode the secondary accent and the primary button both reuse the fixed brand
        /// purple, while Light mode gives each its own value.
        /// </summary>
        public static string AccentSecundarioHex { get { return IsEscuro ? RoxoMarcaHex : "#6B4FA0"; } }
        public static Brush AccentSecundarioBrush { get { return _Brush(AccentSecundarioHex); } }
        public static string BotaoPrimarioHex { get { return IsEscuro ? RoxoMarcaHex : "#1E50A0"; } }
        public static Brush BotaoPrimarioBrush { get { return _Brush(BotaoPrimarioHex); } }
        public static string TextoSobreAcentoHex { get { return "#FFFFFF"; } }
        public static Brush TextoSobreAcentoBrush { get { return _Brush(TextoSobreAcentoHex); } }

        // ---------- Conjunto de classe: glows ----------
        public static Color AccentGlowColor { get { return IsEscuro ? (Color)ColorConverter.ConvertFromString(RoxoMarcaHex) : (Color)ColorConverter.ConvertFromString("#6B4FA0"); } }
        /// <summary>
        /// The glow properties return a Color rather than a Brush, parsed through ColorConverter on
        /// every read, and use the same values as AccentSecundarioHex and AccentHex in each mode.
        /// </summary>
        public static Color AccentCyanGlowColor { get { return IsEscuro ? (Color)ColorConverter.ConvertFromString("#50A0E6") : (Color)ColorConverter.ConvertFromString("#00D9FF"); } }

        // ---------- Conjunto de classe: secoes / botoes ----------
        public static string FundoSecaoSutilHex { get { return IsEscuro ? "#16161A" : "#F8F9FB"; } }
        public static Brush FundoSecaoSutilBrush { get { return _Brush(FundoSecaoSutilHex); } }
        public static string BordaSutilHex { get { return IsEscuro ? "#26262C" : "#E5E7EB"; } }
        public static Brush BordaSutilBrush { get { return _Brush(BordaSutilHex); } }
        public static string BotaoOutlineFundoSutilHex { get { return IsEscuro ? "#241B33" : "#F5F3FA"; } }
        public static Brush BotaoOutlineFundoSutilBrush { get { return _Brush(BotaoOutlineFundoSutilHex); } }

        // ---------- Conjunto de classe: status ok/erro ----------
        public static string StatusOkFundoHex { get { return IsEscuro ? "#0E2A20" : "#ECFDF5"; } }
        public static Brush StatusOkFundoBrush { get { return _Brush(StatusOkFundoHex); } }
        public static string StatusOkTextoHex { get { return IsEscuro ? "#34D399" : "#047857"; } }
        public static Brush StatusOkTextoBrush { get { return _Brush(StatusOkTextoHex); } }
        public static string StatusErroFundoHex { get { return IsEscuro ? "#3A1A1F" : "#FEF2F2"; } }
        public static Brush StatusErroFundoBrush { get { return _Brush(StatusErroFundoHex); } }
        public static string StatusErroTextoHex { get { return IsEscuro ? "#F87171" : "#B91C1C"; } }
        public static Brush StatusErroTextoBrush { get { return _Brush(StatusErroTextoHex); } }

        // ---------- Conjunto de marca: identidade do app (fixo nos 2 modos) ----------
        public static Brush RoxoMarcaBrush { get { return _Brush(RoxoMarcaHex); } }

        // ---------- Conjunto de classe: faixa ----------
        public static string FaixaTopoHex { get { return IsEscuro ? "#34D399" : "#16A34A"; } }
        public static Brush FaixaTopoBrush { get { return _Brush(FaixaTopoHex); } }
        public static string FaixaCorteHex { get { return IsEscuro ? "#F87171" : "#DC2626"; } }
        public static Brush FaixaCorteBrush { get { return _Brush(FaixaCorteHex); } }
        public static string FaixaBaseHex { get { return IsEscuro ? "#60A5FA" : "#2563EB"; } }
        public static Brush FaixaBaseBrush { get { return _Brush(FaixaBaseHex); } }
        public static string FaixaPinturaHex { get { return IsEscuro ? "#9B82E6" : RoxoMarcaHex; } }
        public static Brush FaixaPinturaBrush { get { return _Brush(FaixaPinturaHex); } }
        /// <summary>
        /// A mode-dependent opacity number paired with FaixaPinturaHex; this class only returns it
        /// and applies it to nothing itself.
        /// </summary>
        public static double FaixaPinturaAlfa { get { return IsEscuro ? 0.16 : 0.11; } }
        public static string FaixaNivelHex { get { return IsEscuro ? "#7F88AA" : "#7C86A0"; } }
        public static Brush FaixaNivelBrush { get { return _Brush(FaixaNivelHex); } }
        public static string FaixaTintaHex { get { return IsEscuro ? "#A4ABC4" : "#59647A"; } }
        public static Brush FaixaTintaBrush { get { return _Brush(FaixaTintaHex); } }
        public static string FaixaTrilhoHex { get { return IsEscuro ? "#3A3A44" : "#D3D8E2"; } }
        public static Brush FaixaTrilhoBrush { get { return _Brush(FaixaTrilhoHex); } }

        // ---------- Conjunto de marca: marca associada ----------
        public static string MarcaAssociadaHex { get { return IsEscuro ? "#B794F4" : "#7B2FBE"; } }
        public static Brush MarcaAssociadaBrush { get { return _Brush(MarcaAssociadaHex); } }
        public static string MarcaAssociadaFundoHex { get { return IsEscuro ? "#3A2A5C" : "#F1E8FB"; } }
        public static Brush MarcaAssociadaFundoBrush { get { return _Brush(MarcaAssociadaFundoHex); } }

        // ---------- Conjunto de classe: avisos ----------
        public static string AvisoTextoHex { get { return IsEscuro ? "#FBBF24" : "#B45309"; } }
        public static Brush AvisoTextoBrush { get { return _Brush(AvisoTextoHex); } }
        public static string AvisoFundoHex { get { return IsEscuro ? "#3A2E0F" : "#FEF3C7"; } }
        public static Brush AvisoFundoBrush { get { return _Brush(AvisoFundoHex); } }

        // ---------- Conjunto de classe: cor de acao/link ----------
        public static string AcaoLinkHex { get { return IsEscuro ? "#9B82E6" : "#1E50A0"; } }
        public static Brush AcaoLinkBrush { get { return _Brush(AcaoLinkHex); } }

        /// <summary>
        /// ColorConverter accepts "#RRGGBB" strings; an unparsable string would throw here, since
        /// there is no catch around the conversion.
        /// </summary>
        private static SolidColorBrush _Brush(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Lazily loads the saved mode. Every failure, from path lookup through reading lines, is
        /// swallowed, and the mode stays at its current value.
        /// </summary>
        private static void _LerDoDisco()
        {
            // Set before the try, so a read that throws or finds no file is not retried on later
            // accesses.
            _lido = true;
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Resolves to <ApplicationData>\Artemis\preferencias.cfg for the current user.
                string prefs = System.IO.Path.Combine(appData, "Artemis", "preferencias.cfg");
                if (!System.IO.File.Exists(prefs)) return;
                foreach (string raw in CfgTexto.LerLinhas(prefs))
                {
                    // The prefix match is case-sensitive and requires the line to start exactly
                    // with "tema=", with no leading spaces.
                    if (raw.StartsWith("tema="))
                    {
                        // Drops the five characters of "tema=" and trims the rest, so "tema=
                        // Escuro " yields "Escuro".
                        string v = raw.Substring(5).Trim();
                        if (v == "Escuro") _tema = "Escuro";
                        // Only the first "tema=" line counts; a line such as "tema=Claro" also
                        // stops the scan, but leaves _tema unchanged.
                        break;
                    }
                }
            }
            catch { }
        }
    }
}
