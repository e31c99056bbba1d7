using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    public sealed class GrafoDeVistas
    {
        public const string F_MARCADOR = "marcador";
        public const string F_API      = "api";
        public const string F_NOME     = "nome";
        public const string F_MARCA    = "marca";
        public const string F_PAVIMENTO = "pavimento";
        public const string F_GEOMETRIA = "geometria";
        public const string F_GERAL     = "geometria-geral";
        public const string F_MESMA_FOLHA   = "mesma-folha";
        public const string F_NOME_AMBIENTE = "nome-ambiente";
        public const int    MAX_FOLHAS_APOIO   = 3;
        public const int    MAX_VISTAS_POR_NOME = 15;

        public List<long> Gerais = new List<long>();
        public Dictionary<long, long> Pai = new Dictionary<long, long>();
        public Dictionary<long, string> Fonte = new Dictionary<long, string>();
        public Dictionary<long, List<long>> Filhos = new Dictionary<long, List<long>>();
        public Dictionary<long, List<long>> Pais = new Dictionary<long, List<long>>();
        public Dictionary<string, string> FonteLigacao = new Dictionary<string, string>();
        public List<long> CiclosCortados = new List<long>();

        /// <summary>
        /// Returns a fresh empty list for a view with no children, so adding to that result does
        /// not change the graph.
        /// </summary>
        public List<long> FilhosDe(long id) { List<long> l; return Filhos.TryGetValue(id, out l) ? l : new List<long>(); }
        public bool TemPai(long id) { return Pai.ContainsKey(id); }
        public bool SemVinculo(long id) { return !Pai.ContainsKey(id) && !Filhos.ContainsKey(id); }

        public int Profundidade(long id)
        {
            return _Prof(id, new HashSet<long>());
        }
        private int _Prof(long id, HashSet<long> vistos)
        {
            // A node reached again counts as depth 0, so Profundidade always ends even if Filhos
            // contains a repeated or cyclic path.
            if (!vistos.Add(id)) return 0;       // proteção extra contra ciclo
            int m = 0;
            foreach (var f in FilhosDe(id))
                m = Math.Max(m, 1 + _Prof(f, vistos));
            return m;
        }

        public int Contar(string fonte)
        {
            return FonteLigacao.Values.Count(v => v == fonte);
        }
        public string FonteDe(long pai, long filho)
        {
            string f;
            return FonteLigacao.TryGetValue(pai + ">" + filho, out f) ? f : null;
        }

        /// <summary>Anexa filho em pai — REAL ou nada. Nunca cria objeto falso.</summary>
        private bool _Liga(long filho, long pai, string fonte)
        {
            // Refuses links from a view that already has a parent, so earlier, higher-confidence
            // sources in Montar take precedence over later ones.
            if (filho == pai) return false;
            if (Pai.ContainsKey(filho)) return false;   // já tem mãe: não refaz
            return _Anexa(filho, pai, fonte);
        }

        /// <summary>Anexa filho em pai mesmo que o filho já tenha mãe (ligações múltiplas),
        /// mas NUNCA entra num ciclo: se fecharia ciclo, a ligação é recusada.</summary>
        private bool _Anexa(long filho, long pai, string fonte)
        {
            if (filho == pai) return false;
            // The "pai>filho" key makes a repeated link a no-op, so Filhos and Pais never get the
            // same pair twice.
            if (FonteLigacao.ContainsKey(pai + ">" + filho)) return false;
            // detecta ciclo: o pai já é descendente do filho?
            var v = new HashSet<long>();
            var pilha = new Stack<long>();
            pilha.Push(pai);
            while (pilha.Count > 0)
            {
                long no = pilha.Pop();
                // A refused child is added to CiclosCortados each time, so the same id can appear
                // there more than once.
                if (no == filho) { CiclosCortados.Add(filho); return false; }
                if (v.Add(no))
                {
                    List<long> ps;
                    if (Pais.TryGetValue(no, out ps)) foreach (var p in ps) pilha.Push(p);
                }
            }
            // Only the first accepted link sets Pai and Fonte; later links add to Filhos and Pais
            // without changing the primary parent or its source.
            if (!Pai.ContainsKey(filho)) { Pai[filho] = pai; Fonte[filho] = fonte; }
            List<long> l;
            if (!Filhos.TryGetValue(pai, out l)) Filhos[pai] = l = new List<long>();
            l.Add(filho);
            if (!Pais.TryGetValue(filho, out l)) Pais[filho] = l = new List<long>();
            l.Add(pai);
            FonteLigacao[pai + ">" + filho] = fonte;
            return true;
        }

        /// <summary>Reforça uma ligação que já aconteceu por outra fonte.
        /// A geometria confirma; acumula sem reclassificar a primeira intenção.</summary>
        private void _Reforca(long filho, long pai)
        {
            string chave = pai + ">" + filho;
            string atual;
            if (FonteLigacao.TryGetValue(chave, out atual) && !atual.Contains("+"))
                FonteLigacao[chave] = atual + "+geometria";
        }

        /// <summary>Retângulo (minX,minY,maxX,maxY) da caixa no plano.</summary>
        private static double[] _Ret(GeoVista g)
        {
            // Returns null when the view has no plan corners; callers treat a null rectangle as
            // having area 0 or skip the view.
            if (g == null || g.Cantos == null || g.Cantos.Count == 0) return null;
            return new[] { g.Cantos.Min(c => c[0]), g.Cantos.Min(c => c[1]),
                           g.Cantos.Max(c => c[0]), g.Cantos.Max(c => c[1]) };
        }
        private static double _Area(double[] r)
        { return r == null ? 0 : Math.Max(0, r[2] - r[0]) * Math.Max(0, r[3] - r[1]); }
        private static double _Inter(double[] a, double[] b)
        {
            return Math.Max(0, Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]))
                 * Math.Max(0, Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]));
        }

        /// <summary>Fração (0..1) do SEGMENTO A–B que está DENTRO do retângulo r.
        /// Clipping paramétrico (Liang-Barsky): o crítico pra corte/elevação é passar "por dentro"
        /// do ambiente, então o que importa é o comprimento do segmento que cai na sala — não a
        /// fração da sala que o segmento cobre (uma visada longa que atravessa a sala inteira tem
        /// interseção de retângulo baixa mas totalmente dentro do segmento).</summary>
        private static double _FracaoNoRet(double[] a, double[] b, double[] r)
        {
            // With no rectangle there is nothing to clip against, so the whole segment counts as
            // inside.
            if (r == null) return 1;
            double t0 = 0, t1 = 1;
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { a[0] - r[0], r[2] - a[0], a[1] - r[1], r[3] - a[1] };
            for (int i = 0; i < 4; i++)
            {
                // For a segment parallel to this edge, p is 0; a negative q means the segment lies
                // entirely outside, and dividing by p is avoided.
                if (Math.Abs(p[i]) < 1e-12)
                {
                    if (q[i] < 0) return 0;   // segmento paralelo a uma borda E fora dela
                    continue;
                }
                double t = q[i] / p[i];
                if (p[i] < 0) { if (t > t0) t0 = t; }
                else          { if (t < t1) t1 = t; }
            }
            // An empty or degenerate interval means the segment misses the rectangle.
            if (t1 <= t0) return 0;
            return t1 - t0;
        }

        /// <summary>Pai geométrico via retângulos da planta: vista do mesmo nível cujo retângulo
        /// contém o da planta (≥90% da área da planta dentro) e é bem maior que ela. Pega a menor.
        /// Depois liga cortes/elevações/detalhes/3D nas plantas dos níveis que atravessam.</summary>
        private void _PorGeometria(List<PlaceableItem> lista)
        {
            // Only plan views with a level and an origin take part, and parent views of dependents
            // are left out. The ascending list of level elevations built below bounds each level's
            // height band.
            var plantas = lista.Where(i => _EhPlanta(i) && i.NivelId >= 0 && i.Geo != null && i.Geo.Origem != null && !i.EhMaeDeDependentes).ToList();
            if (plantas.Count == 0) return;
            var cotas = plantas.Select(i => i.NivelCota).Distinct().OrderBy(c => c).ToList();
            // cota do nível acima
            Func<double, double> cotaAcima = c =>
            {
                int ix = cotas.IndexOf(c);
                // The topmost level has no level above, so its band extends to infinity.
                return ix + 1 < cotas.Count ? cotas[ix + 1] : double.PositiveInfinity;
            };
            var ambientes = new HashSet<long>();

            foreach (var p in plantas)
            {
                var rp = _Ret(p.Geo);
                if (rp == null || _Area(rp) <= 0) continue;
                var cont = plantas
                    // só vistas do mesmo agrupamento (só listamos com agrupamento ativo)
                    .Where(q => q != p && q.NivelId == p.NivelId && FiltroDeVistas.Sistema(q) == FiltroDeVistas.Sistema(p))
                    .Select(q => new { q, r = _Ret(q.Geo) })
                    // exclui vistas do MESMO tamanho (forro é tipicamente igual à área, não contém ela)
                    .Where(x => x.r != null && _Area(rp) <= 0.6 * _Area(x.r) && _Inter(rp, x.r) >= 0.9 * _Area(rp))
                    .OrderBy(x => _Area(x.r))
                    .FirstOrDefault();
                if (cont == null) continue;
                ambientes.Add(_Id(p));   // as plantas deste par são ambientes
                var fp = _Id(p); var fq = _Id(cont.q);
                // If the plan already has a parent from an earlier source, geometry only
                // reinforces an existing link with that container; otherwise it links with
                // F_GEOMETRIA.
                if (Pai.ContainsKey(fp)) _Reforca(fp, fq); else _Liga(fp, fq, F_GEOMETRIA);
            }

            // marca como ambiente TODA planta associada a ambiente (tenha ou não pai geométrico)
            foreach (var it in plantas)
                if (!string.IsNullOrEmpty(it.Ambiente)) ambientes.Add(_Id(it));
            // CONSTRUÇÕES: corte/elevação/3D ligam:
            //  - se a construção inteira está no PISO do ambiente → PAI (visão geral), mesmo
            //    sobrando alguma altura acima do forro;
            //  - senão, o ambiente atravessado (AZ como coluna, 50%).
            var pool = plantas.Where(p => !ambientes.Contains(_Id(p))).ToList();
            foreach (var it in lista.Where(i => i.Geo != null && (i.Type == PlaceableType.Corte || i.Type == PlaceableType.Elevacao || i.Type == PlaceableType.Detalhe || i.Type == PlaceableType.Vista3D)))
            {
                long fid = _Id(it);
                var g = it.Geo;
                string sis = FiltroDeVistas.Sistema(it);
                Func<PlaceableItem, bool> casa = p => sis == "Sem sistema" || FiltroDeVistas.Sistema(p) == sis;
                bool semCota = double.IsNaN(g.ZMin) || double.IsNaN(g.ZMax);
                var rc = _Ret(g);
                bool ehPerspectiva = it.Type == PlaceableType.Vista3D;
                bool temLinha = g.LinhaA != null && g.LinhaB != null;
                if (ehPerspectiva || temLinha)
                {
                    // perspectivas quase sempre cobrem o conjunto inteiro;
                    // cortes e elevações seguem a faixa de cota de cada nível
                    bool geral = ehPerspectiva && rc == null;
                    if (ehPerspectiva && rc != null)
                    {
                        // PERSPECTIVAS: comparam com a COBERTURA das plantas (do pai), não com
                        // o retângulo do modelo inteiro (muito maior → nunca era "quase tudo").
                        var cab = pool.Where(casa).Select(p => _Ret(p.Geo)).Where(r => r != null).ToList();
                        if (cab.Count > 0)
                        {
                            double[] cob = { cab.Min(r => r[0]), cab.Min(r => r[1]), cab.Max(r => r[2]), cab.Max(r => r[3]) };
                            // A perspective counts as a general view when it covers at least 80%
                            // of the pool's bounding box and its height runs from the lowest
                            // level, with 0.5 of slack, up to at least the highest level.
                            if (_Inter(rc, cob) >= 0.8 * _Area(cob) && !semCota
                                && g.ZMin <= cotas[0] + 0.5 && g.ZMax >= cotas[cotas.Count - 1]) geral = true;
                        }
                    }
                    var ligou = new List<KeyValuePair<long, string>>();
                    foreach (double cota in cotas)
                    {
                        // A view with no elevation range is tested on every level; otherwise its
                        // range must overlap the band from this level up to the next one.
                        if (!(semCota || (g.ZMin < cotaAcima(cota) && g.ZMax > cota))) continue;
                        var plantasNoNivel = plantas.Where(p => p.NivelCota == cota && casa(p)).ToList();
                        if (geral)
                        {
                            // visão GERAL: liga em TODAS as plantas do nível (não só no maior).
                            foreach (var p0 in plantasNoNivel.Where(p => !ambientes.Contains(_Id(p))))
                                ligou.Add(new KeyValuePair<long, string>(_Id(p0), F_GERAL));
                            continue;
                        }
                    // AMBIENTES: quando a construção cobre o ambiente de forma dominante
                    // (≥50% da área do ambiente) ela É visão geral daquele ambiente — liga
                    // nele, não no pendurado de menor footprint (que só ficaria como dependente).
                    PlaceableItem cobreAmb = null;
                    // Ambientes are tried smallest first, so the tightest one covering at least
                    // 50% wins.
                    foreach (var p2 in plantasNoNivel.Where(p => ambientes.Contains(_Id(p))).OrderBy(p => _Area(_Ret(p.Geo))))
                    {
                        var ra = _Ret(p2.Geo); if (ra == null) continue;
                        // Perspectives use the share of their own footprint that falls in the
                        // ambiente; sections and elevations use the share of their cut line that
                        // lies inside it.
                        double fcav = ehPerspectiva ? (_Area(rc) > 0 ? _Inter(rc, ra) / _Area(rc) : 0) : _FracaoNoRet(g.LinhaA, g.LinhaB, ra);
                        if (fcav >= 0.50) { cobreAmb = p2; break; }
                    }
                    if (cobreAmb != null) { ligou.Add(new KeyValuePair<long, string>(_Id(cobreAmb), F_GEOMETRIA)); }
                    else
                    {
                        foreach (var p in plantasNoNivel.Where(p => !ambientes.Contains(_Id(p))))
                        {
                            var ra = _Ret(p.Geo);
                            // PERSPECTIVA: 3D cobre o ConJUNTO (visão geral) — acima dos ambientes
                            // E dos pendurados, ou fica órfão. Corte/elevação segue ligando no
                            // pendurado certo (área, cota, ou mancha acima — escada).
                            if (ra == null ? true : (ehPerspectiva ? _Inter(rc, ra) > 0 : _FracaoNoRet(g.LinhaA, g.LinhaB, ra) > 0))
                                ligou.Add(new KeyValuePair<long, string>(_Id(p), F_GEOMETRIA));
                        }
                    }
                }
                    // LINHA (corte/elevação/3D): a geometria vira candidata; a marca confirma.
                    if (Pai.ContainsKey(fid))
                    {
                        foreach (var lg in ligou)
                            if (FonteLigacao.ContainsKey(lg.Key + ">" + fid)) _Reforca(fid, lg.Key);
                    }
                    else
                    {
                        foreach (var lg in ligou) _Anexa(fid, lg.Key, lg.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Any failure reading the id maps to -1, and callers skip negative ids when indexing.
        /// </summary>
        private static long _Id(PlaceableItem it)
        { try { return ElementIdCompat.ValorId(it.Id); } catch { return -1; } }

        private static bool _Liga_Tipo(PlaceableItem it)
        {
            return it != null && it.Type != PlaceableType.Legenda
                && it.Type != PlaceableType.Tabela && it.Type != PlaceableType.ListaMateriais
                && it.Type != PlaceableType.Imagem;
        }

        /// <summary>Planta de qualquer especialidade (forro, área, engenharia) — é o forro de referência
        /// para cortes/elevações/detalhes.</summary>
        private static bool _EhPlanta(PlaceableItem i)
        {
            return i.Type == PlaceableType.Planta
                || i.Type == PlaceableType.PlantaForro
                || i.Type == PlaceableType.PlantaArea
                || i.Type == PlaceableType.PlantaEngenharia;
        }

        private static bool _EhApoio(PlaceableItem i)
        {
            return i != null && (i.Type == PlaceableType.Legenda || i.Type == PlaceableType.Tabela || i.Type == PlaceableType.ListaMateriais);
        }

        /// <summary>Normaliza o texto em palavras separadas por um espaço, com espaço nas pontas,
        /// para casar termos como PALAVRAS INTEIRAS.</summary>
        private static string _Palavras(string s)
        {
            // The leading and trailing spaces let whole-word matching test for " term " at the
            // ends of the text as well.
            var sb = new StringBuilder(" ");
            string n = MotorPlano.NormNome(s ?? "");
            foreach (char ch in n) sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            sb.Append(' ');
            return Regex.Replace(sb.ToString(), " +", " ");
        }

        /// <summary>Pega os termos SIGNIFICATIVOS de uma vista: nome do ambiente, marcação
        /// da área, marcação da subdependente, nome do nível. Tira parênteses e complementos
        /// ("BANHEIRO 2 - PLANTA") e descarta genéricos ("DETALHE", "PLANTA", "HIDRAULICO"...).</summary>
        private static IEnumerable<string> _TermosDe(PlaceableItem v)
        {
            var crus = new[] { v.Ambiente, v.MarcaSub, v.MarcaArea, v.NivelNome };
            foreach (var raw in crus)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // tira (parênteses) e o resto depois de " - " (complemento)
                var limpo = Regex.Replace(raw, @"\([^)]*\)", " ");
                foreach (var parte in limpo.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = _Palavras(parte).Trim();
                    // tira sufixos de disciplina ("BANHEIRO HIDRAULICO" → "BANHEIRO")
                    foreach (var suf in new[] { " HIDRAULICO", " SANITARIO", " ESGOTO", " PLUVIAL" })
                        if (t.EndsWith(suf, StringComparison.Ordinal)) t = t.Substring(0, t.Length - suf.Length).Trim();
                    // Terms shorter than 4 characters are dropped after suffix removal.
                    if (t.Length < 4) continue;                 // curto demais ("B1", siglas soltas)
                    if (_TERMOS_GENERICOS.Contains(t)) continue;
                    if (t.Any(char.IsLetter)) yield return t;   // descarta numerais soltos
                }
            }
        }
        private static readonly HashSet<string> _TERMOS_GENERICOS = new HashSet<string>
        {
            "DETALHE", "DETALHES", "PLANTA", "PLANTAS", "GERAL", "CORTE", "CORTES", "TIPO", "PAVIMENTO", "AREA",
            "HIDRAULICO", "SANITARIO", "ESGOTO", "PLUVIAL", "AGUA FRIA", "AGUA QUENTE", "COMUM"
        };

        /// <summary>Liga apoios (legenda/tabela/lista) lendo as folhas do projeto. Quando a folha
        /// os cita junto de uma vista, o grafo respeita essa atribuição humana. Se o apoio aparece
        /// em muitas folhas, é geral.</summary>
        public static GrafoDeVistas MontarComFolhas(IEnumerable<PlaceableItem> itens,
                                                    IEnumerable<FolhaDoProjeto> folhas)
        {
            // Este motor recebe POCOs e não pode abortar o fluxo todo por um item nulo.
            var lista = (itens ?? new List<PlaceableItem>()).Where(i => i != null).ToList();
            var g = Montar(lista);
            var porId = new Dictionary<long, PlaceableItem>();
            foreach (var i in lista)
            {
                long id = _Id(i);
                if (id >= 0 && !porId.ContainsKey(id)) porId[id] = i;
            }
            var vistas = lista.Where(i => _Liga_Tipo(i) && !i.EhMaeDeDependentes).ToList();
            var aliasPorId = new Dictionary<long, List<FolhaDoProjeto>>();
            foreach (var folha in folhas ?? new FolhaDoProjeto[0])
                foreach (var vf in folha.Vistas)
                {
                    List<FolhaDoProjeto> ls;
                    if (!aliasPorId.TryGetValue(vf.VistaId, out ls)) aliasPorId[vf.VistaId] = ls = new List<FolhaDoProjeto>();
                    if (!ls.Contains(folha)) ls.Add(folha);
                }
            // ÍNDICE de termos por vista — calculado UMA vez, não a cada apoio×vista.
            var indice = vistas.Select(v => new { Id = _Id(v), T = _TermosDe(v).Distinct().ToList() })
                .Where(x => x.T.Count > 0).ToList();
            foreach (var apoio in lista.Where(_EhApoio))
            {
                long aid = _Id(apoio);
                List<FolhaDoProjeto> lf;
                if (!aliasPorId.TryGetValue(aid, out lf)) lf = new List<FolhaDoProjeto>();
                // A support item placed on more than MAX_FOLHAS_APOIO sheets is treated as general
                // and is not linked to any view.
                if (lf.Count > MAX_FOLHAS_APOIO) { g.Gerais.Add(aid); continue; }

                bool ligou = false;
                // 1) vistas da mesma folha
                foreach (var f in lf)
                    foreach (var v in f.Vistas)
                    {
                        if (v.VistaId == aid) continue;
                        PlaceableItem alvo;
                        // Links are made only to non-support views found in the item index, and
                        // _Anexa lets one legend have several parents.
                        if (porId.TryGetValue(v.VistaId, out alvo) && !_EhApoio(alvo) && g._Anexa(aid, v.VistaId, F_MESMA_FOLHA))
                            ligou = true;
                    }
                // 2) nome do apoio CITA o nome da vista (ex.: "Legenda — Quiosques" e a vista
                //    "Quiosques"), com os termos casando como PALAVRAS INTEIRAS — senão
                //    "BANHEIRO 1" casaria "BANHEIRO 10".
                var nome = _Palavras(apoio.Name);
                var citadas = indice.Where(x => x.T.Any(t => nome.Contains(" " + t + " "))).ToList();
                // A name that matches more than MAX_VISTAS_POR_NOME views is too generic, so none
                // of those matches are linked.
                if (citadas.Count <= MAX_VISTAS_POR_NOME)
                    foreach (var x in citadas) if (g._Anexa(aid, x.Id, F_NOME_AMBIENTE)) ligou = true;

                // Se a folha não diz onde ele se encaixa, não finja certeza: Geral.
                if (!ligou && !g.Pais.ContainsKey(aid)) g.Gerais.Add(aid);
            }
            // Mantém a ordem visual alfanumérica também nos galhos montados com apoio.
            foreach (var filhos in g.Filhos)
                filhos.Value.Sort((x, y) =>
                {
                    // porId[x] throws if an id in Filhos has no item. Support items sort after
                    // views.
                    bool ax = _EhApoio(porId[x]), ay = _EhApoio(porId[y]);
                    if (ax != ay) return ax ? 1 : -1;
                    return ComparadorDeNumero.Instancia.Compare(porId[x].Name, porId[y].Name);
                });
            // Also relies on porId holding every id placed in Gerais.
            g.Gerais.Sort((x, y) => ComparadorDeNumero.Instancia.Compare(porId[x].Name, porId[y].Name));
            return g;
        }

        public static GrafoDeVistas Montar(IEnumerable<PlaceableItem> itens)
        {
            var g = new GrafoDeVistas();
            // Legends, schedules, material lists and images are dropped here, so Montar links only
            // drawing views; supports are added later by MontarComFolhas.
            var lista = (itens ?? new List<PlaceableItem>()).Where(_Liga_Tipo).ToList();
            var porId = new Dictionary<long, PlaceableItem>();
            foreach (var i in lista) { long id = _Id(i); if (id >= 0 && !porId.ContainsKey(id)) porId[id] = i; }

            // 1) vínculo EXPLÍCITO entre vistas (MARCADOR) — maior confiança.
            //    Subdependente liga na vista de área; senão na vista mãe.
            //    Corte/3D liga na subdependente marcada; senão na área; senão na mãe.
            //    Empareia na mesma área, no mesmo nível e na mesma sigla.
            Func<PlaceableItem, string, string, PlaceableItem> achar = (it, papel, sub) =>
                lista.FirstOrDefault(o => o != it && o.MarcaPapel == papel &&
                    string.Equals(o.MarcaArea ?? "", it.MarcaArea ?? "", StringComparison.Ordinal) &&
                    (sub == null || string.Equals(o.MarcaSub ?? "", sub, StringComparison.Ordinal)) &&
                    string.Equals(o.MarcaNivelUid ?? "", it.MarcaNivelUid ?? "", StringComparison.Ordinal) &&
                    string.Equals(o.Sigla ?? "", it.Sigla ?? "", StringComparison.OrdinalIgnoreCase));
            foreach (var it in lista)
            {
                // Only items carrying both a role and an area marker take part; matching also
                // requires the same level uid and the same sigla, compared case-insensitively.
                if (string.IsNullOrEmpty(it.MarcaPapel) || string.IsNullOrEmpty(it.MarcaArea)) continue;
                PlaceableItem alvo = null;
                if (it.MarcaPapel == "sub")
                    alvo = achar(it, "area", null) /* arq: há MARCA na vista de área */
                        ?? achar(it, "mae", null);  /* eng: a implantação é a vista mãe */
                else if (it.MarcaPapel == "corte" || it.MarcaPapel == "3d")
                {
                    if (!string.IsNullOrEmpty(it.MarcaSub)) alvo = achar(it, "sub", it.MarcaSub);
                    if (alvo == null) alvo = achar(it, "area", null) ?? achar(it, "mae", null);
                }
                if (alvo != null) g._Liga(_Id(it), _Id(alvo), F_MARCADOR);
            }

            // 2) API → a vista pai deste filho no modelo
            foreach (var it in lista)
                if (it.PaiApiId >= 0 && porId.ContainsKey(it.PaiApiId))
                    g._Liga(_Id(it), it.PaiApiId, F_API);

            // 3) NOMES: "X - Y" liga em "X"; sufixo " - DETALHES" é o mesmo conceito.
            //    Mais específico vence: tenta do mais longo pro curto.
            var porNomeN = new Dictionary<string, PlaceableItem>();
            foreach (var it in lista)
            {
                string n = MotorPlano.NormNome(it.Name);
                const string sufixoDetalhe = " - DETALHES";
                // "X - DETALHES" registers under "X" only when no view named "X" has been seen
                // yet. A later plain "X" overwrites it, so the exact name wins.
                if (n.EndsWith(sufixoDetalhe, StringComparison.Ordinal))
                {
                    string raiz = n.Substring(0, n.Length - sufixoDetalhe.Length);
                    if (!porNomeN.ContainsKey(raiz)) porNomeN[raiz] = it;
                }
                else porNomeN[n] = it;
            }
            foreach (var it in lista)
            {
                long fid = _Id(it);
                if (g.Pai.ContainsKey(fid)) continue;
                string n = MotorPlano.NormNome(it.Name);
                int i = n.LastIndexOf(" - ", StringComparison.Ordinal);
                // Working from the last " - " back toward the start tries the longest prefix
                // first. "A - B - C" tries "A - B" and then "A". The loop stops when i reaches 0
                // because a name starting with " - " has no prefix.
                while (i > 0)
                {
                    string raiz = n.Substring(0, i);
                    PlaceableItem pai;
                    if (porNomeN.TryGetValue(raiz, out pai) && pai != it
                        && FiltroDeVistas.Sistema(pai) == FiltroDeVistas.Sistema(it)
                        && g._Liga(fid, _Id(pai), F_NOME)) break;
                    i = n.LastIndexOf(" - ", i - 1, StringComparison.Ordinal);
                }
            }

            // 4) GEOMETRIA: plantas contidas em outras e construções (corte/elevação/3D)
            //    ligam nas plantas que atravessam.
            try { g._PorGeometria(lista); } catch { }

            // 5) MARCAÇÃO: vista marcada em exatamente uma outra vista do mesmo sistema.
            foreach (var it in lista)
            {
                long fid = _Id(it); if (g.Pai.ContainsKey(fid)) continue;
                if (it.MarcadoEm != null)
                {
                    var alvos = it.MarcadoEm.Where(porId.ContainsKey).Select(x => porId[x]).Where(o => FiltroDeVistas.Sistema(o) == FiltroDeVistas.Sistema(it)).ToList();
                    // An ambiguous mark, with zero or several targets in the same system, makes no
                    // link.
                    if (alvos.Count == 1) g._Liga(fid, _Id(alvos[0]), F_MARCA);
                }
            }

            // 6) ÓRFÃO DE AMBIENTE: vista solta associada a um ambiente é ligada à planta
            //    sem ambiente do mesmo nível — é filha dela.
            foreach (var it in lista)
            {
                long fid = _Id(it);
                if (g.Pai.ContainsKey(fid) || string.IsNullOrEmpty(it.Ambiente) || it.NivelId < 0) continue;
                var planta = lista.Where(o => o != it && o.NivelId == it.NivelId
                    && string.IsNullOrEmpty(o.Ambiente) && !o.EhMaeDeDependentes
                    && _EhPlanta(o)
                    && FiltroDeVistas.Sistema(o) == FiltroDeVistas.Sistema(it)).OrderBy(o => o.Name, ComparadorDeNumero.Instancia).FirstOrDefault();
                if (planta != null) g._Liga(fid, _Id(planta), F_PAVIMENTO);
            }

            // porId[a] throws if a child id is missing from porId.
            foreach (var f in g.Filhos) f.Value.Sort((a, b) => ComparadorDeNumero.Instancia.Compare(porId[a].Name, porId[b].Name));
            return g;
        }
    }
}
