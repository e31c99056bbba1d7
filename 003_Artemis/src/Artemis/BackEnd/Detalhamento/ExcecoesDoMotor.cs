using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Itens poupados de tags pelo usuario (excecao por ITEM). Cada motor de tag de
    /// detalhamento carrega as suas com Carregar(cfg) e, dentro do foreach, pula quando
    /// Qual(doc,elemento)!=null.
    ///
    /// Origem das excecoes, em ordem de preferencia: as regras do catalogo (FiltrosIgnorar.Carregar
    /// com o prefixo do motor); senao a lista curada de fabrica do Cfg; senao o legado
    /// ArtemisConfig (ou as palavras de fabrica) convertido por PALAVRAS, com as novas de fabrica.
    /// O casamento usa o contexto da conexao de Contexto(doc,el), o MESMO gravador da PECA
    /// (GravacaoTagPecaAcessorio.ContextoDaPeca), acrescido da descricao do tipo quando falta.
    /// Sem excecao do usuario, Qual devolve sempre null. O resultado e cacheado por id do
    /// elemento; ZerarCache e o gancho pra quem precisar.
    /// </summary>
    public sealed class ExcecoesDoMotor
    {
        public List<FiltroIgnorar> Excecoes { get; private set; }
        public string Origem { get; private set; }
        /// <summary>true se alguma excecao ATIVA da lista carregada e do usuario (tem Raiz e nao
        /// tem Fabrica); as de fabrica NAO contam.</summary>
        public bool HaExcecaoDoUsuario { get; private set; }

        private readonly Cfg _cfg;
        private Dictionary<long, FiltroIgnorar> _cache;

        public sealed class Cfg
        {
            /// <summary>Prefixo das regras no catalogo.</summary>
            public string Prefixo;
            /// <summary>Chave legada no ArtemisConfig.</summary>
            public string ChaveLegado;
            /// <summary>Palavras de fabrica do motor (convertidas se nao ha excecao).</summary>
            public string PalavrasFabrica;
            /// <summary>true: as palavras sao convertidas so para a familia; false: conversao completa.</summary>
            public bool LegadoSoFamilia;
            /// <summary>So para log.</summary>
            public string Rotulo;
            /// <summary>Opcional: lista curada de fabrica, usada quando o catalogo nao traz
            /// excecoes. Nula: legado ou PalavrasFabrica convertida.</summary>
            public List<FiltroIgnorar> Fabrica;
        }

        private ExcecoesDoMotor(Cfg cfg)
        {
            _cfg = cfg;
            Excecoes = new List<FiltroIgnorar>();
        }

        /// <summary>Carrega as excecoes do motor no jeito descrito na classe.</summary>
        public static ExcecoesDoMotor Carregar(Cfg cfg)
        {
            ExcecoesDoMotor e = new ExcecoesDoMotor(cfg);
            List<FiltroIgnorar> preferida = null;
            // Excecoes do catalogo (pelo prefixo) tem preferencia SOBRE o legado.
            try { preferida = FiltrosIgnorar.Carregar(cfg.Prefixo); } catch { preferida = null; }
            // An empty but non-null catalogue list still wins, so an empty user list suppresses
            // the factory and legacy rules.
            if (preferida != null)
            {
                e.Excecoes = preferida;
                e.Origem = cfg.Prefixo + "*";
            }
            else if (cfg.Fabrica != null)
            {
                // Fabrica curada (sem excecoes no catalogo): vale a lista do motor, nao a
                // conversao crua dos textos.
                e.Excecoes = cfg.Fabrica;
                e.Origem = "fabrica (cfg sem excecoes)";
            }
            else
            {
                string legado = null;
                try { legado = ArtemisConfig.GetRaw(cfg.ChaveLegado, null); } catch { legado = null; }
                // An empty legacy value is kept as is; only a missing key (null) falls back to the
                // factory words.
                string txt = legado != null ? legado : (cfg.PalavrasFabrica ?? "");
                e.Excecoes = cfg.LegadoSoFamilia
                    ? FiltrosIgnorar.DePalavrasSoFamilia(txt)
                    : FiltrosIgnorar.DePalavras(txt);
                // New factory rules are merged only on the legacy path; catalogue and curated
                // lists are used as loaded.
                e.Excecoes = FiltrosIgnorar.ComNovasDeFabrica(cfg.Prefixo, e.Excecoes);
                // Origin shows the legacy key only when it was actually read; falling back to
                // PalavrasFabrica reports as factory.
                e.Origem = legado == null ? "fabrica (cfg sem excecoes)" : cfg.ChaveLegado + " convertida";
            }
            // Regras que acabaram de entrar sao anotadas na origem.
            List<string> recem = e.Excecoes.Where(f => f != null && f.EntrouAgora).Select(f => f.Rotulo).ToList();
            if (recem.Count > 0)
                e.Origem += "; +" + recem.Count + " nova(s) de fabrica: " + string.Join(", ", recem);
            List<FiltroIgnorar> ativas = e.Excecoes.Where(f => f != null && f.Ativa).ToList();
            // Only active rules with a Raiz and no Fabrica mark count; inactive user rules do not
            // enable Qual.
            e.HaExcecaoDoUsuario = ativas.Any(f => f.Raiz != null && string.IsNullOrEmpty(f.Fabrica));
            Log("[EXCECAO] " + cfg.Rotulo + ": " + ativas.Count + " excecao(oes) (" + e.Origem + "): "
                + (ativas.Count == 0 ? "nenhuma" : string.Join(" | ", ativas.Select(f => f.Rotulo + " = " + FiltrosIgnorar.ResumoDe(f)))));
            return e;
        }

        public void ZerarCache() { _cache = null; }

        /// <summary>A excecao que poupa o elemento da tag, casando tambem o contexto da
        /// conexao; null se nao. Resultado (inclusive nulo) cacheado por id do elemento.</summary>
        public FiltroIgnorar Qual(Document doc, Element el) { return Qual(doc, el, null); }

        public FiltroIgnorar Qual(Document doc, Element el, Action<Element, ContextoConexao> enriquecer)
        {
            // When no active user exception exists the answer is null without touching the cache,
            // so factory-only rules never spare an element here even if they would match.
            if (el == null || Excecoes == null || !HaExcecaoDoUsuario) return null;
            if (_cache == null) _cache = new Dictionary<long, FiltroIgnorar>();
            long key = ElementIdCompat.ValorId(el.Id);
            FiltroIgnorar cached;
            // A cached null is a hit too: TryGetValue returns true with a null value, so an
            // element that matched nothing is not rechecked until ZerarCache.
            if (_cache.TryGetValue(key, out cached)) return cached;
            FiltroIgnorar r = null;
            try
            {
                ContextoConexao ctx = Contexto(doc, el);
                // The enriched context is used only for the first call per element; later calls
                // return the cached result even with a different enriquecer.
                if (enriquecer != null) enriquecer(el, ctx);
                r = FiltrosIgnorar.Qual(Excecoes, ctx);
            }
            catch { r = null; }
            // A failure while building the context or matching is cached as null, so that element
            // gets its tag for the life of this cache.
            _cache[key] = r;
            return r;
        }

        /// <summary>Contexto da conexao para o casamento de excecoes: delega ao gravador da
        /// PECA (GravacaoTagPecaAcessorio.ContextoDaPeca); a descricao do TIPO so entra
        /// quando a conexao nao trouxe descricao.</summary>
        public static ContextoConexao Contexto(Document doc, Element el)
        {
            ContextoConexao ctx = GravacaoTagPecaAcessorio.ContextoDaPeca(doc, el);
            // The type description is a fallback: a description already present on the connection
            // context is never replaced.
            if (string.IsNullOrEmpty(ctx.Descricao) && doc != null)
            {
                try
                {
                    ElementType et = doc.GetElement(el.GetTypeId()) as ElementType;
                    Parameter p = et != null ? et.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION) : null;
                    string d = p != null ? p.AsString() : null;
                    if (!string.IsNullOrEmpty(d)) ctx.Descricao = d;
                }
                catch { }
            }
            return ctx;
        }

        /// <summary>Listagem da vista: por regra com excecao. null-safe; agrega por rotulo.</summary>
        public void LogarVista(Document doc, IEnumerable<Element> alvosVista)
        {
            // This checks only that the list is non-empty; with no active user exception Qual
            // returns null and the log reports zero.
            if (alvosVista == null || Excecoes == null || Excecoes.Count == 0) return;
            Dictionary<string, int> cont = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int total = 0;
            foreach (Element al in alvosVista)
            {
                FiltroIgnorar f = Qual(doc, al);
                if (f == null) continue;
                // Rules without a label are counted together under the empty key; keys are
                // compared ignoring case, so "Flange" and "flange" merge.
                string k = f.Rotulo ?? "";
                // A missing key leaves atual at 0, so the first hit stores 1; e.g. three hits give
                // "Rotulo x3".
                int atual; cont.TryGetValue(k, out atual); cont[k] = atual + 1; total++;
            }
            Log("[EXCECAO] " + _cfg.Rotulo + ", vista: " + total + " elemento(s) sem tag por excecao"
                + (total == 0 ? "" : ": " + string.Join(" | ", cont.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + " x" + kv.Value))));
        }

        /// <summary>
        /// Logging failures are swallowed so that writing the log can never abort loading or
        /// tagging.
        /// </summary>
        private static void Log(string s) { try { BatchLog.Log("  " + s); } catch { } }
    }
}
