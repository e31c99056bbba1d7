/*
 * Loads the tutorial content from tutoriais.json in the first candidate folder that holds it, and
 * turns the parsed tree into typed objects: tutorials, ribbon panels, screens, chapters, steps
 * with their overlays, and the search vocabulary. Carregar keeps one shared instance, including a
 * failed one with Erro set, while CarregarDe builds a fresh one from a given folder. Montar reads
 * the JSON sections in a fixed order because later sections look up what earlier ones filled in.
 * The small readers at the end turn missing keys or wrong types into null, zero, false or empty
 * lists instead of throwing. TutoriaisProgresso stores per-tutorial done and hidden flags through
 * Shared.PreferenciasUI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Artemis.FrontEnd.Suporte.Tutoriais {

    /// <summary>Um item da faixa de opções, na posição em que fica lá.</summary>
    public class ItemFaixa {
        /// <summary>
        /// ItemDe fills these from array positions 0, 1 and 2, and a position that is missing or
        /// not text stays null.
        /// </summary>
        public string Id, Rotulo, Icone;
        /// <summary>
        /// Only a lone item in a panel can be large; items inside a nested column always keep
        /// false.
        /// </summary>
        public bool Grande;
    }

    /// <summary>Um painel da faixa: os itens em colunas, como aparecem lá.</summary>
    public class PainelFaixa {
        public string Nome;
        /// <summary>
        /// Each inner list is one column: either a single large item or several stacked items.
        /// </summary>
        public List<List<ItemFaixa>> Colunas = new List<List<ItemFaixa>>();
    }

    /// <summary>
    /// One entry of the end screen's proximos list, read from its short keys t, s, tut and central.
    /// </summary>
    public class ProximoTutorial { public string Titulo, Sub, TutId; public string Central; }

    public class Tutorial {
        public string Id, Nome, Desc, Chaves;
        public string Painel;       // painel da faixa a abrir; null = nenhum
        /// <summary>
        /// Icon name without folder or .png, taken from botao.icone first and otherwise from the
        /// botoes section.
        /// </summary>
        public string IconeBotao;
        public string BoasVindasTitulo, BoasVindasTexto;
        public string FimTitulo, FimTexto;
        public List<ProximoTutorial> Proximos = new List<ProximoTutorial>();
    }

    public class Capitulo {
        /// <summary>
        /// Receita and Extra are true only when the JSON holds the literal true; either one keeps
        /// the chapter out of the default lesson in PassosDoFluxo.
        /// </summary>
        public string Id, TutId, Titulo, Desc, Chaves, Grupo;
        public bool Receita, Extra;
    }

    public class Tela {
        public string Id, Img;
        public double W, H;
        public string Html;
    }

    /// <summary>Recorte de outra tela, já posicionado.</summary>
    public class Sobreposicao {
        public string Tipo;             // "img" ou "clone"
        public string Src;              // imagem (img) ou tela à qual se reanexa (clone)
        public double X, Y, W, H;
        public double[] De, Para;       // caixa na tela de origem / posição no destaque
        public double SrcW, SrcH;       // clone: para saber de que medida partir a razão
        public string Contador;
    }

    public class Passo {
        /// <summary>
        /// Read from i as a double and truncated to int, so 2.9 becomes 2.
        /// </summary>
        public int Indice;
        public string TutId, CapId;
        public string TelaId;
        /// <summary>
        /// Four numbers when given; stays null when alvo is text or a list of any other length.
        /// </summary>
        public double[] Alvo;           // destaque na tela
        public bool AlvoFaixa;          // o item está na faixa: o painel sai e ele é destacado lá
        public string AlvoNome;         // nome da janela do Artemis onde está o botão: o painel
                                        // sai dali e o destaque é o desenho daquele botão por inteiro
        public bool Clique, Longe;
        public string Tit, Txt, Nota;
        public List<Sobreposicao> Sobreposicoes = new List<Sobreposicao>();
    }

    /// <summary>Uma intenção para a busca: quem a escreve e nas receitas de que é ela.</summary>
    public class Intencao {
        public string N;
        /// <summary>
        /// Expressoes and Receitas come from comma-separated text split by ListaInt.
        /// </summary>
        public List<string> Expressoes = new List<string>();
        public List<string> Receitas = new List<string>();
    }

    /// <summary>Os dados dos tutoriais, lidos do JSON gerado a partir das imagens e dos cortes.</summary>
    public class TutoriaisDados {

        public List<PainelFaixa> Faixa = new List<PainelFaixa>();
        /// <summary>
        /// Tutorial ids as listed under ordem; entries that are not text are added as null.
        /// </summary>
        public List<string> Ordem = new List<string>();
        public Dictionary<string, Tutorial> Tutoriais = new Dictionary<string, Tutorial>();
        public Dictionary<string, Tela> Telas = new Dictionary<string, Tela>();
        public Dictionary<string, Capitulo> Capitulos = new Dictionary<string, Capitulo>();
        /// <summary>
        /// Capitulos keeps one chapter per id, the last one read, while CapitulosEmOrdem keeps
        /// every chapter in file order, duplicates included.
        /// </summary>
        public List<Capitulo> CapitulosEmOrdem = new List<Capitulo>();
        public List<Passo> Passos = new List<Passo>();
        /// <summary>
        /// Holds only the ids under receitas that match a chapter already read; the others are
        /// dropped.
        /// </summary>
        public List<Capitulo> Receitas = new List<Capitulo>();
        public HashSet<string> Vazias = new HashSet<string>();
        public Dictionary<string, string> Sinonimos = new Dictionary<string, string>();
        public Dictionary<string, string> Abreviacoes = new Dictionary<string, string>();
        public List<Intencao> Intencoes = new List<Intencao>();

        public string Pasta;
        /// <summary>
        /// Shared by every Carregar call for the life of the process unless forcar asks for a
        /// rebuild; CarregarDe never touches it.
        /// </summary>
        private static TutoriaisDados _cache;

        /// <summary>Por que os dados não carregaram, se não carregaram.</summary>
        public string Erro;

        /// <summary>
        /// A failure does not throw. The instance comes back with Erro set and is cached like a
        /// good one, so later calls return the same error until forcar is true.
        /// </summary>
        public static TutoriaisDados Carregar(bool forcar = false) {
            if (_cache != null && !forcar) return _cache;
            TutoriaisDados d = new TutoriaisDados();
            try {
                d.Pasta = PastaTutoriais();
                // When no folder is found, it returns at once without trying to read any file.
                if (d.Pasta == null) { d.Erro = "pasta Tutoriais não encontrada"; return _cache = d; }
                string txt = File.ReadAllText(Path.Combine(d.Pasta, "tutoriais.json"), Encoding.UTF8);
                var raiz = JsonMini.Ler(txt) as Dictionary<string, object>;
                // A root that is not an object arrives as null, and Montar then reads every
                // section as empty because the readers accept a null dictionary.
                d.Montar(raiz);
            } catch (Exception e) {
                // O motivo real precisa aparecer, senão um JSON fora do
                // formato vira "não foi possível abrir" e leva um tempo até se achar a causa.
                d.Erro = e.GetType().Name + ": " + e.Message;
            }
            return _cache = d;
        }

        /// <summary>Lê de uma pasta específica — para ver os tutoriais atualizados sem reiniciar o Revit.</summary>
        public static TutoriaisDados CarregarDe(string pasta) {
            // Unlike Carregar, nothing is caught here: a missing file or bad JSON reaches the
            // caller as the exception itself.
            TutoriaisDados d = new TutoriaisDados();
            d.Pasta = pasta;
            string txt = File.ReadAllText(Path.Combine(pasta, "tutoriais.json"), Encoding.UTF8);
            d.Montar(JsonMini.Ler(txt) as Dictionary<string, object>);
            return d;
        }

        /// <summary>Onde estão os arquivos.</summary>
        public static string PastaTutoriais() {
            // Candidates are tried in this order: beside this assembly, then
            // ApplicationData\Artemis\Tutoriais, then beside each loaded assembly whose name
            // starts with Artemis or Hidr. Each source sits in its own try, so one failing source
            // does not stop the rest.
            List<string> cand = new List<string>();
            try { cand.Add(Path.Combine(Path.GetDirectoryName(typeof(TutoriaisDados).Assembly.Location) ?? "", "Tutoriais")); } catch { }
            try { cand.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "Tutoriais")); } catch { }
            try {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) {
                    string n = asm.GetName().Name ?? "";
                    if (n.StartsWith("Artemis", StringComparison.OrdinalIgnoreCase) || n.StartsWith("Hidr", StringComparison.OrdinalIgnoreCase)) {
                        string loc = null;
                        try { loc = asm.Location; } catch { }
                        if (!string.IsNullOrEmpty(loc)) cand.Add(Path.Combine(Path.GetDirectoryName(loc), "Tutoriais"));
                    }
                }
            } catch { }
            // The first candidate that holds tutoriais.json wins; null when none does.
            foreach (string c in cand) {
                try { if (File.Exists(Path.Combine(c, "tutoriais.json"))) return c; } catch { }
            }
            return null;
        }

        public string Caminho(string relativo) {
            // JSON paths use '/', which is swapped for the platform separator. The path is
            // returned only if the file exists; otherwise the result is null.
            if (string.IsNullOrEmpty(relativo) || Pasta == null) return null;
            string p = Path.Combine(Pasta, relativo.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(p) ? p : null;
        }

        /// <summary>Caminho do ícone de um botão da faixa.</summary>
        public static Uri IconeFaixa(string nome) {
            if (string.IsNullOrEmpty(nome)) return null;
            string asm = typeof(TutoriaisDados).Assembly.GetName().Name;
            return new Uri("pack://application:,,,/" + asm + ";component/Imagens/" + nome + ".png", UriKind.Absolute);
        }

        /// <summary>Os passos de um fluxo, na ordem. Sem capítulo, os da lição (sem receita nem extra).</summary>
        public List<Passo> PassosDoFluxo(string tutId, string capId = null) {
            // With capId, it returns only that chapter's steps. Without it, it returns steps of
            // the tutorial whose chapter is known and is neither recipe nor extra, so steps with
            // no chapter or an unknown one are left out. Steps keep their order in Passos, which
            // is file order.
            return Passos.Where(p => p.TutId == tutId &&
                (capId != null
                    ? p.CapId == capId
                    : (p.CapId != null && Capitulos.TryGetValue(p.CapId, out Capitulo c) && !c.Receita && !c.Extra)))
                .ToList();
        }

        // ---------- leitura ----------

        private void Montar(Dictionary<string, object> r) {
            // The order of sections matters: tutorials are read before painelDe and botoes, which
            // look them up, and chapters are read before receitas.
            foreach (object o in Lista(r, "ordem")) Ordem.Add(o as string);

            foreach (object o in Lista(r, "tutoriais")) {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                Tutorial t = new Tutorial {
                    Id = Txt(d, "id"), Nome = Txt(d, "nome"), Desc = Txt(d, "desc"), Chaves = Txt(d, "chaves")
                };
                var bt = Obj(d, "botao");
                if (bt != null) t.IconeBotao = NomeIcone(Txt(bt, "icone"));
                var bv = Obj(d, "boasVindas");
                if (bv != null) { t.BoasVindasTitulo = Txt(bv, "titulo"); t.BoasVindasTexto = Txt(bv, "texto"); }
                var fim = Obj(d, "fim");
                if (fim != null) {
                    t.FimTitulo = Txt(fim, "titulo"); t.FimTexto = Txt(fim, "texto");
                    foreach (object po in Lista(fim, "proximos")) {
                        var pd = po as Dictionary<string, object>;
                        if (pd != null) t.Proximos.Add(new ProximoTutorial { Titulo = Txt(pd, "t"), Sub = Txt(pd, "s"), TutId = Txt(pd, "tut"), Central = Txt(pd, "central") });
                    }
                }
                // A tutorial without an id gives a null key, which the dictionary rejects with an
                // exception. A repeated id replaces the earlier tutorial.
                Tutoriais[t.Id] = t;
            }

            // O que abrir de cada botão: o próprio JSON dos cortes.
            var pd2 = Obj(r, "painelDe");
            // Entries for ids with no tutorial are ignored, and a value that is not text sets
            // Painel to null.
            if (pd2 != null) {
                foreach (KeyValuePair<string, object> kv in pd2)
                    if (Tutoriais.TryGetValue(kv.Key, out Tutorial t2)) t2.Painel = kv.Value as string;
            }
            var bts = Obj(r, "botoes");
            if (bts != null) {
                foreach (KeyValuePair<string, object> kv in bts) {
                    var d = kv.Value as Dictionary<string, object>;
                    // Fills the icon from ic only when botao.icone gave none.
                    if (d != null && Tutoriais.TryGetValue(kv.Key, out Tutorial t3) && string.IsNullOrEmpty(t3.IconeBotao))
                        t3.IconeBotao = NomeIcone(Txt(d, "ic"));
                }
            }

            foreach (object o in Lista(r, "faixa")) {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                PainelFaixa p = new PainelFaixa { Nome = Txt(d, "painel") };
                foreach (object co in Lista(d, "itens")) {
                    var col = co as List<object>;
                    // An empty entry or one that is not a list adds no column.
                    if (col == null || col.Count == 0) continue;
                    List<ItemFaixa> itens = new List<ItemFaixa>();
                    // The shape decides the kind. For example, ['id','Label','icon',1] is one
                    // item, large because position 3 is non-zero, while [['a','A'],['b','B']] is a
                    // column of two small items.
                    if (col[0] is List<object>) {
                        // uma coluna inteira (o painel): vários itens em vez de um só
                        foreach (object io in col) {
                            var l = io as List<object>;
                            if (l != null) itens.Add(ItemDe(l, false));
                        }
                    } else {
                        itens.Add(ItemDe(col, true));
                    }
                    p.Colunas.Add(itens);
                }
                Faixa.Add(p);
            }

            var telas = Obj(r, "telas");
            if (telas != null) {
                foreach (KeyValuePair<string, object> kv in telas) {
                    var d = kv.Value as Dictionary<string, object>;
                    if (d == null) continue;
                    // A missing w or h reads as 0.
                    Telas[kv.Key] = new Tela { Id = kv.Key, Img = Txt(d, "img"), W = Num(d, "w"), H = Num(d, "h"), Html = Txt(d, "html") };
                }
            }

            foreach (object o in Lista(r, "capitulos")) {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                Capitulo c = new Capitulo {
                    Id = Txt(d, "id"), TutId = Txt(d, "tut"), Titulo = Txt(d, "titulo"), Desc = Txt(d, "desc"),
                    Chaves = Txt(d, "chaves"), Grupo = Txt(d, "grupo"), Receita = Bool(d, "receita"), Extra = Bool(d, "extra")
                };
                // Same rule as tutorials: a missing id throws, and a repeated one replaces the map
                // entry while still being added to CapitulosEmOrdem.
                Capitulos[c.Id] = c;
                CapitulosEmOrdem.Add(c);
            }
            foreach (object o in Lista(r, "receitas")) {
                string id = o as string;
                if (id != null && Capitulos.TryGetValue(id, out Capitulo c)) Receitas.Add(c);
            }

            foreach (object o in Lista(r, "passos")) {
                var d = o as Dictionary<string, object>;
                // Steps marked quebrado: true are skipped, so they never reach Passos or
                // PassosDoFluxo.
                if (d == null || Bool(d, "quebrado")) continue;
                Passo p = new Passo {
                    Indice = (int)Num(d, "i"),
                    TutId = Txt(d, "tut"), CapId = Txt(d, "cap"), TelaId = Txt(d, "tela"),
                    Clique = Txt(d, "acao") == "clique", Longe = Txt(d, "lado") == "longe",
                    Tit = Txt(d, "tit"), Txt = Txt(d, "txt"), Nota = Txt(d, "nota")
                };
                if (d.TryGetValue("alvo", out object alvo)) {
                    string se = alvo as string;
                    if (se != null) {
                        // The text ribbon means the target is on the ribbon; any other text is
                        // kept as the window name in AlvoNome.
                        if (se == "ribbon") p.AlvoFaixa = true; else p.AlvoNome = se;
                    } else {
                        var l = alvo as List<object>;
                        // Elements that are not numbers turn into 0 through ParaNum.
                        if (l != null && l.Count == 4) p.Alvo = l.Select(ParaNum).ToArray();
                    }
                }
                foreach (object so in Lista(d, "ov")) {
                    var s = so as Dictionary<string, object>;
                    if (s == null) continue;
                    Sobreposicao ov = new Sobreposicao {
                        Tipo = Txt(s, "tipo"), Src = Txt(s, "src"),
                        X = Num(s, "x"), Y = Num(s, "y"), W = Num(s, "w"), H = Num(s, "h"),
                        Contador = Txt(s, "contador")
                    };
                    if (ov.Tipo == "clone") {
                        // A clone also keeps w and h as SrcW and SrcH; a missing de or para gives
                        // an empty array.
                        ov.SrcW = Num(s, "w"); ov.SrcH = Num(s, "h");
                        ov.De = Lista(s, "de").Select(ParaNum).ToArray();
                        ov.Para = Lista(s, "para").Select(ParaNum).ToArray();
                    }
                    p.Sobreposicoes.Add(ov);
                }
                Passos.Add(p);
            }

            // A busca: as palavras vazias, os sinônimos, as abreviações e as intenções que o JSON traz.
            var busca = Obj(r, "busca");
            if (busca != null) {
                // Entries that are not text are skipped. Synonym or abbreviation values that are
                // not text become empty strings, and a repeated key keeps the last value.
                foreach (object o in Lista(busca, "vazias")) if (o is string s) Vazias.Add(s);
                var sin = Obj(busca, "sinonimos");
                if (sin != null) foreach (KeyValuePair<string, object> kv in sin) Sinonimos[kv.Key] = kv.Value as string ?? "";
                var abr = Obj(busca, "abreviacoes");
                if (abr != null) foreach (KeyValuePair<string, object> kv in abr) Abreviacoes[kv.Key] = kv.Value as string ?? "";
                foreach (object o in Lista(busca, "intencoes")) {
                    var d = o as Dictionary<string, object>;
                    // N defaults to empty text when n is missing.
                    if (d != null) Intencoes.Add(new Intencao {
                        N = Txt(d, "n") ?? "",
                        Expressoes = ListaInt(Txt(d, "e")),
                        Receitas = ListaInt(Txt(d, "r"))
                    });
                }
            }
        }

        // Uma lista de ids separados por vírgula ("2b, 3, 9"); vazio ou ausente dá nada.
        private static List<string> ListaInt(string s) {
            var l = new List<string>();
            if (s == null) return l;
            // Only pieces whose JsTrim result is non-empty are kept.
            foreach (string p in s.Split(',')) {
                string t = BuscaTutoriais.JsTrim(p);
                if (t.Length > 0) l.Add(t);
            }
            return l;
        }

        private static ItemFaixa ItemDe(List<object> a, bool grandePadrao) {
            // Missing positions stay null. A false grandePadrao forces Grande to false whatever
            // position 3 holds.
            return new ItemFaixa {
                Id = a.Count > 0 ? a[0] as string : null,
                Rotulo = a.Count > 1 ? a[1] as string : null,
                Icone = a.Count > 2 ? a[2] as string : null,
                Grande = grandePadrao && a.Count > 3 && ParaNum(a[3]) != 0
            };
        }

        /// <summary>"Imagens/icon_EF_extract_dut.png" -> "icon_EF_extract_dut".</summary>
        private static string NomeIcone(string caminho) {
            if (string.IsNullOrEmpty(caminho)) return null;
            // Backslashes are normalized first, so Imagens\x.PNG also gives x, since the .png
            // check ignores case.
            string n = caminho.Replace('\\', '/');
            int b = n.LastIndexOf('/');
            if (b >= 0) n = n.Substring(b + 1);
            return n.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? n.Substring(0, n.Length - 4) : n;
        }

        private static List<object> Lista(Dictionary<string, object> d, string k) {
            object v;
            // These readers never throw on shape. A missing key, a null dictionary or a value of
            // another type gives an empty list here, null in Obj and Txt, 0 in Num and false in
            // Bool.
            return d != null && d.TryGetValue(k, out v) && v is List<object> l ? l : new List<object>();
        }
        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string k) {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v as Dictionary<string, object> : null;
        }
        private static string Txt(Dictionary<string, object> d, string k) {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v as string : null;
        }
        private static double Num(Dictionary<string, object> d, string k) {
            object v;
            return d != null && d.TryGetValue(k, out v) ? ParaNum(v) : 0;
        }
        private static bool Bool(Dictionary<string, object> d, string k) {
            object v;
            return d != null && d.TryGetValue(k, out v) && (v is bool && (bool)v);
        }
        private static double ParaNum(object v) {
            // Only doubles and bools count as numbers: true is 1 and false is 0, while text such
            // as "3" or null gives 0.
            if (v is double) return (double)v;
            if (v is bool) return (bool)v ? 1 : 0;
            return 0;
        }
    }

    /// <summary>O que já foi visto e o que foi ocultado no suporte.</summary>
    public static class TutoriaisProgresso {
        /// <summary>
        /// Preference keys per tutorial id: id x gives suporte_tutorial_x_feito here and
        /// suporte_tutorial_x_oculto below.
        /// </summary>
        private static string Chave(string id) { return "suporte_tutorial_" + id + "_feito"; }
        private static string ChaveOculto(string id) { return "suporte_tutorial_" + id + "_oculto"; }

        public static bool Feito(string id) {
            // Any exception while reading counts as not done, and a failed write in MarcarFeito is
            // ignored.
            try { return Shared.PreferenciasUI.Ler(Chave(id), false); } catch { return false; }
        }
        public static void MarcarFeito(string id) {
            try { Shared.PreferenciasUI.Gravar(Chave(id), true); } catch { }
        }

        /// <summary>Some do suporte mesmo na fase onde o tutorial se aplica. Não apaga o que se viu.</summary>
        public static bool Oculto(string id) {
            try { return Shared.PreferenciasUI.Ler(ChaveOculto(id), false); } catch { return false; }
        }
        public static void Ocultar(string id, bool oculto) {
            // Passing false clears the hidden flag. The done flag lives under a separate key and
            // is left as it was.
            try { Shared.PreferenciasUI.Gravar(ChaveOculto(id), oculto); } catch { }
        }
    }
}
