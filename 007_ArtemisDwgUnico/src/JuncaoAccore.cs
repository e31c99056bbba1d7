/*
 * Merges several DWG sheets into one drawing by running accoreconsole once per sheet and then once
 * more as the master. For each sheet, Juntar writes a script that loads the embedded prep LISP and
 * calls t14:prep with the sheet name, output path, X/Y base and states file. It then parses the
 * tagged T14| lines: PREPOK gives size, final extents and INSUNITS, L gives layer properties, S
 * gives states and FOLHA gives layout names. Each sheet is placed to the right of the previous
 * one, and layer properties that differ from a layer's first occurrence become overrides. States
 * pile up across sheets through anteriores.txt. The master script opens the first prepared file,
 * adds the others with their layouts and overrides, and saves unico.dwg, which counts as success
 * only with a salvo=SIM end tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;

namespace Artemis.DwgUnico
{
    /// <summary>Junta varias folhas DWG num DWG so, com cada folha virando um leiaute, pelo accoreconsole:
    /// primeiro cada prancha e preparada por um script LISP; depois o mestre monta e grava o DWG unico,
    /// aplicando por prancha as diferencas de cor, tipo de linha e espessura das camadas.</summary>
    public sealed class JuncaoAccore
    {
        /// <summary>
        /// Timeout in seconds for each prep run; the master run gets this value times the sheet
        /// count.
        /// </summary>
        public int TimeoutPorArquivoSeg = 300;
        /// <summary>
        /// Gap between sheets, as a fraction of the larger of the sheet's width and height.
        /// </summary>
        public double Folga = 0.25;
        /// <summary>
        /// Collects the T14|RENOMEADO lines from every prep run, each prefixed with its sheet
        /// number.
        /// </summary>
        public List<string> Renomeados = new List<string>();

        private readonly AutoCadInstalado _acad;
        private readonly OpcoesJuncao _op;
        private readonly string _versaoSaveAs;
        private readonly string _trabalho;

        public JuncaoAccore(AutoCadInstalado acad, OpcoesJuncao op, string versaoSaveAs, string trabalho)
        { _acad = acad; _op = op; _versaoSaveAs = versaoSaveAs; _trabalho = trabalho; }

        /// <summary>Versao do SAVEAS correspondente a versao do DWG (2018 quando nao reconhecida).</summary>
        public static string VersaoSaveAs(ACadVersion v)
        {
            // AC1032 is the newest format listed; any other code, older or newer, also gets
            // "2018".
            switch (v)
            {
                case ACadVersion.AC1032: return "2018";
                case ACadVersion.AC1027: return "2013";
                case ACadVersion.AC1024: return "2010";
                case ACadVersion.AC1021: return "2007";
                case ACadVersion.AC1018: return "2004";
                default: return "2018";
            }
        }

        // --- LISP: carrega o recurso embutido e remove os comentarios ---

        /// <summary>Remove comentarios ';' fora de string, apara as linhas e descarta as vazias.</summary>
        public static List<string> LispMinificado(string recurso)
        {
            string fonte;
            // Reads the named manifest resource of this assembly; a missing resource is raised as
            // an internal error.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(recurso))
            {
                if (s == null) throw new FalhaJuncao(CodigoSaida.Interno, "Recurso LISP ausente no exe: " + recurso);
                using (var r = new StreamReader(s, Encoding.UTF8)) fonte = r.ReadToEnd();
            }
            var linhas = new List<string>();
            foreach (var braw in fonte.Replace("\r\n", "\n").Split('\n'))
            {
                // remove comentario ';' fora de string
                var sb = new StringBuilder();
                bool emStr = false;
                // Flips the in-string flag on each quote that is not preceded by a backslash, and
                // cuts the line at the first semicolon outside a string. For example, (princ
                // "a;b") ; note keeps only (princ "a;b").
                for (int i = 0; i < braw.Length; i++)
                {
                    char c = braw[i];
                    if (c == '"') { if (i == 0 || braw[i - 1] != '\\') emStr = !emStr; }
                    if (c == ';' && !emStr) break;
                    sb.Append(c);
                }
                var t = sb.ToString().Trim();
                // Blank lines are dropped, so each remaining line becomes one script line.
                if (t.Length > 0) linhas.Add(t);
            }
            return linhas;
        }

        /// <summary>
        /// Wraps a value as a LISP string literal. Backslashes are doubled before quotes are
        /// escaped so that the two escapes do not interfere; for example, C:\a"b becomes
        /// "C:\\a\"b".
        /// </summary>
        static string Lsp(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
        /// <summary>Escapa curingas do wcmatch do AutoCAD (* ? ~ [ ] @ . ` #); sem barra inversa como escape.</summary>
        static string Curinga(string s) { return Regex.Replace(s, @"([#@.*?~\[\]`])", "`$1"); }
        static string Barra(string p) { return p.Replace('\\', '/'); }   // AutoCAD aceita / no Windows.

        static void GravarScr(string caminho, IEnumerable<string> linhas)
        {
            // Lines are joined with CRLF plus a trailing CRLF, so the last command is terminated
            // as well.
            File.WriteAllText(caminho, string.Join("\r\n", linhas) + "\r\n", new UTF8Encoding(true));  // BOM: AutoCAD fica em ANSI sem ele
        }

        /// <summary>Prepara cada folha e monta o DWG unico. <paramref name="nomes"/> sao os nomes de
        /// <paramref name="folhas"/> na mesma ordem; <paramref name="folhasFinais"/>
        /// recebe os nomes dos leiautes gravados no DWG unico. Devolve o caminho do DWG unico.</summary>
        public string Juntar(IList<FolhaEntrada> folhas, IList<string> nomes, List<string> folhasFinais)
        {
            Directory.CreateDirectory(_trabalho);
            // Both LISP sources are loaded before any run, so a missing resource fails before
            // AutoCAD is started.
            var prepLsp = LispMinificado("t14prep.lsp");
            var masterLsp = LispMinificado("t14master.lsp");

            int n = folhas.Count;
            var prep = new List<Prep>();
            // X and Y base for placing the next sheet. Both start at 0, and each PREPOK line sets
            // X, while Y comes only from the first sheet.
            double base_ = 0;
            double baseY = 0;
            // INSUNITS of the first sheet; every later sheet must match it.
            string insBase = null;
            // First-seen layer properties, keyed by upper-case layer name: color index, true
            // color, linetype and lineweight.
            var tabBase = new Dictionary<string, string[]>(StringComparer.Ordinal);
            // States in first-seen order, deduplicated through stateVistos. They are written to a
            // file before each prep run so that later sheets see the earlier ones.
            var juncaoStates = new List<KeyValuePair<string, string>>();
            var stateVistos = new HashSet<string>(StringComparer.Ordinal);

            // ----------------------- por prancha -----------------------
            for (int i = 0; i < n; i++)
            {
                // Progress counts n+1 steps, and the last step is the master.
                _op.Progresso(i + 1, n + 1, "AutoCAD: preparando a prancha " + (i + 1) + " de " + n);
                var arq = Path.Combine(_trabalho, "p" + (i + 1).ToString("000", CI) + ".dwg");
                // A leftover output file is removed first, so the existence check after the run
                // shows that this run produced it.
                Publicacao.TentarApagar(arq);
                // estados ja vistos nas pranchas anteriores, um por linha (chave|valor)
                var pares = Path.Combine(_trabalho, "anteriores.txt");
                File.WriteAllLines(pares, juncaoStates.Select(
                    kv => kv.Key + "|" + kv.Value).ToArray(), new UTF8Encoding(false));
                // The arguments are the sheet name, the output path, nil for the first sheet and T
                // otherwise, the X and Y base in round-trip format, the states file, and a suffix
                // such as -F02 for sheet 2.
                var cmd = "(t14:prep " + Lsp(nomes[i]) + " " + Lsp(Barra(arq)) + " " + (i == 0 ? "nil" : "T") + " " +
                          base_.ToString("R", CI) + " " + baseY.ToString("R", CI) + " " + Lsp(Barra(pares)) + " " + Lsp("-F" + (i + 1).ToString("00", CI)) + ")";
                var scrCorpo = new List<string>
                {
                    "FILEDIA", "0",
                };
                scrCorpo.AddRange(prepLsp);
                scrCorpo.Add("(setq *t14ver* " + Lsp(_versaoSaveAs) + ")");
                scrCorpo.Add("(setq *t14forca* nil)");
                // Every sheet except the last sets *t14dump* to T.
                scrCorpo.Add(i < n - 1 ? "(setq *t14dump* T)" : "(setq *t14dump* nil)");
                scrCorpo.Add("(setq *t14camadas* \"renomear\")");
                scrCorpo.Add(cmd);
                scrCorpo.Add("_.QUIT");
                scrCorpo.Add("_Y");
                var scr = Path.Combine(_trabalho, "p" + (i + 1).ToString("000", CI) + ".scr");
                GravarScr(scr, scrCorpo);

                // The run stops 15 s after FIM prep is seen or at once on an ERRO tag; no callback
                // is passed.
                var res = AccoreConsole.Rodar(_acad, folhas[i].Caminho, scr, Path.ChangeExtension(scr, ".log"),
                    TimeSpan.FromSeconds(TimeoutPorArquivoSeg),
                    new Regex(@"^T14\|FIM prep"), new Regex(@"^T14\|ERRO"), null);
                var txt = res.Texto ?? "";
                var posicao = Regex.Match(txt, @"(?m)^T14\|PREPOK .*$").Value.TrimEnd();
                var erro = Regex.Match(txt, @"(?m)^T14\|ERRO.*$").Value.TrimEnd();
                foreach (Match a in Regex.Matches(txt, @"(?m)^T14\|AVISO.*$"))
                    _op.Aviso("AutoCAD prancha " + (i + 1) + ": " + a.Value.Trim());
                // A run fails if it printed an error, lacks PREPOK or left no output file. The
                // message shows the error tag if there is one, otherwise the stop reason and exit
                // code.
                if (erro.Length > 0 || posicao.Length == 0 || !File.Exists(arq))
                    throw new FalhaJuncao(CodigoSaida.Falha, "AutoCAD falhou ao preparar a prancha " + (i + 1) + ": " + (erro.Length > 0 ? erro : ("sem PREPOK (" + res.Motivo + ", exit=" + res.ExitCode + ")")));

                // Reads KEY=number from the PREPOK line, so "W=420" yields 420; a missing key
                // makes double.Parse throw.
                Func<string, double> pc = k => double.Parse(Regex.Match(posicao, k + "=([-0-9.eE]+)").Groups[1].Value, CI);
                var w = pc("W"); var h = pc("H");
                double xmaxOk = pc("XMAXFINAL"), yminOk = pc("YMINFINAL");
                var insunits = Regex.Match(posicao, @"INSUNITS=(\d+)").Groups[1].Value;
                // The first sheet fixes the units and the Y base for all the others.
                if (i == 0) { insBase = insunits; baseY = yminOk; }
                else if (insunits != insBase) throw new FalhaJuncao(CodigoSaida.Falha, "A prancha " + (i + 1) + " tem unidade INSUNITS=" + insunits + ", diferente da 1a (" + insBase + ").");
                // For example, XMAXFINAL 500, W 420, H 297 and Folga 0.25 put the next X base at
                // 500 + 105 = 605.
                base_ = xmaxOk + Folga * Math.Max(w, h);   // a proxima prancha nasce a direita desta, com folga

                // Diferencas de cor, tipo de linha e espessura das camadas em relacao a 1a ocorrencia
                var overrides = new List<string[]>();     // [chave, tipo, valor] tipo=T|C|L|LW
                // Each L line holds a name, a color index, an optional true color, a linetype and
                // a lineweight. The first sheet that has a layer sets its baseline, and later
                // sheets add overrides only where they differ.
                foreach (Match m in Regex.Matches(txt, @"(?m)^T14\|L\|([^|\r\n]*)\|(\d+)\|(\d*)\|([^|\r\n]*)\|(-?\d+)\s*$"))
                {
                    var layer = m.Groups[1].Value;
                    var ikey = layer.ToUpperInvariant();
                    var atual = new[] { m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value };
                    string[] baseline;
                    if (!tabBase.TryGetValue(ikey, out baseline)) { tabBase[ikey] = atual; continue; }
                    // Override keys escape wildcard characters so that the layer name matches
                    // literally.
                    var chave = Curinga(layer);
                    // A color change yields the true color as R,G,B when one is present, otherwise
                    // the color index.
                    if (atual[1] != baseline[1] || atual[0] != baseline[0])
                    {
                        if (atual[1].Length > 0)
                        {
                            var c = int.Parse(atual[1], CI);
                            // For example, 16711680 splits into 255,0,0.
                            overrides.Add(new[] { chave, "T", ((c >> 16) & 255) + "," + ((c >> 8) & 255) + "," + (c & 255) });
                        }
                        else overrides.Add(new[] { chave, "C", atual[0] });
                    }
                    // Linetypes are compared without regard to case.
                    if (!atual[2].Equals(baseline[2], StringComparison.OrdinalIgnoreCase))
                        overrides.Add(new[] { chave, "L", atual[2] });
                    int l1 = int.Parse(atual[3], CI), l0 = int.Parse(baseline[3], CI);
                    if (l1 != l0)
                    {
                        if (l1 >= 0)
                        {
                            // The value is divided by 100 and written with two decimals, so 35
                            // becomes "0.35".
                            overrides.Add(new[] { chave, "LW", (l1 / 100.0).ToString("0.00", CI) });
                        }
                        else
                            _op.Aviso("AutoCAD prancha " + (i + 1) + ": camada " + layer + " com espessura " + l1 + " (ByLayer/Default) diferente da 1a (" + l0 + ") - sem override");
                    }
                }
                // For S lines, the upper-cased type and name form the key and the first value is
                // kept; repeats from later sheets are ignored.
                foreach (Match st in Regex.Matches(txt, @"(?m)^T14\|S\|([A-Z]+)\|([^|\r\n]*)\|([^\r\n]*?)\s*$"))
                {
                    var sk = st.Groups[1].Value.ToUpperInvariant() + "|" + st.Groups[2].Value.ToUpperInvariant();
                    if (stateVistos.Add(sk)) juncaoStates.Add(new KeyValuePair<string, string>(sk, st.Groups[3].Value));
                }
                foreach (Match m in Regex.Matches(txt, @"(?m)^T14\|RENOMEADO .*$")) Renomeados.Add("folha " + (i + 1) + ": " + m.Value.Trim());
                // FOLHA lines list the layouts this sheet produced, in output order, and they are
                // also appended to folhasFinais.
                var layouts2 =
                    (from Match m in Regex.Matches(txt, @"(?m)^T14\|FOLHA\|([^\r\n]*?)\s*$") select m.Groups[1].Value
                    ).ToList();

                prep.Add(new Prep { Folha = i + 1, Nome = nomes[i], Folhas = layouts2, Arquivo = arq, Overrides = overrides });
                folhasFinais.AddRange(layouts2);
            }

            // ----------------------- mestre -----------------------
            _op.Progresso(n + 1, n + 1, "AutoCAD: montando o DWG unico");
            var unico = Path.Combine(_trabalho, "unico.dwg");
            Publicacao.TentarApagar(unico);
            var scrM = new List<string>
            {
                "FILEDIA", "0",
            };
            scrM.AddRange(masterLsp);
            scrM.Add("(setq *t14audit* nil)");
            var verW = _versaoSaveAs;
            scrM.Add("(setq *t14ver* " + Lsp(verW) + ")");
            // The master starts with sheet 1's first layout name, or with the sheet name if no
            // layout was reported.
            scrM.Add("(t14:inicio " + Lsp(prep[0].Folhas.Count > 0 ? prep[0].Folhas[0] : nomes[0]) + ")");
            // Sheet 1 is the drawing the master opens, so the adds start at the second sheet.
            for (int i = 1; i < n; i++)
            {
                // Each override becomes (list key type value), for example (list "A" "LW" "0.35").
                var ovs = string.Join(" ", prep[i].Overrides.ConvertAll(
                    o => "(list " + Lsp(o[0]) + " " + Lsp(o[1]) + " " + Lsp(o[2]) + ")"));
                var fl = string.Join(" ", prep[i].Folhas.ConvertAll(Lsp));
                scrM.Add("(t14:add " + Lsp(Barra(prep[i].Arquivo)) + " (list " + fl + ") (list " + ovs + "))");
            }
            scrM.Add("(t14:fim " + Lsp(Barra(unico)) + ")");
            scrM.Add("_.QUIT"); scrM.Add("_Y");
            var scrUnico = Path.Combine(_trabalho, "unico.scr");
            GravarScr(scrUnico, scrM);

            // Opens the first prepared drawing, with a timeout scaled by the sheet count (at least
            // one).
            var r4 = AccoreConsole.Rodar(_acad, prep[0].Arquivo, scrUnico, Path.Combine(_trabalho, "unico.log"),
                TimeSpan.FromSeconds(TimeoutPorArquivoSeg * Math.Max(1, n)),
                new Regex(@"^T14\|FIM layouts"), new Regex(@"^T14\|ERRO"), null);
            var txt4 = r4.Texto ?? "";
            // All tagged lines, with trailing whitespace trimmed and duplicates removed.
            var tagsAll = Regex.Matches(txt4, @"(?m)^T14\|[^\r\n]*")
                .Cast<Match>().Select(m => m.Value.TrimEnd()).Distinct().ToList();
            var linhasAviso4 = tagsAll.Where(m => m.StartsWith("T14|AVISO", StringComparison.Ordinal)).ToList();
            var errosAVISO = tagsAll.Where(m => m.StartsWith("T14|ERRO", StringComparison.Ordinal)).ToList();
            foreach (var a in linhasAviso4) _op.Aviso("AutoCAD mestre: " + a);
            // Success needs the output file, no ERRO tag, and an end tag that reports salvo=SIM.
            bool salvo = File.Exists(unico) && errosAVISO.Count == 0
                && Regex.IsMatch(string.Join("\n", tagsAll), @"FIM layouts.*salvo=SIM");
            if (!salvo)
                throw new FalhaJuncao(CodigoSaida.Falha, "AutoCAD falhou ao montar o DWG unico: " +
                    (errosAVISO.Count > 0 ? errosAVISO[0] : ("sem 'salvo=SIM' (" + r4.Motivo + ", exit=" + r4.ExitCode + ")")));
            return unico;
        }

        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// Result of one sheet's prep run, used later when building the master script.
        /// </summary>
        private sealed class Prep
        {
            public int Folha; public string Nome; public List<string> Folhas; public string Arquivo; public List<string[]> Overrides;
        }
    }
}
