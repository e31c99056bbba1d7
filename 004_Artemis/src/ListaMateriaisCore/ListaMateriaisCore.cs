using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Artemis.FrontEnd.Shared;

namespace ListaMateriaisCore
{
    /// <summary>
    /// One collected element plus the document that owns it and the transform that carries its
    /// coordinates into the host; host elements use the identity transform and an empty origin.
    /// </summary>
    public class ElementoColetado
    {
        public Element Elemento;
        public Document Doc;
        /// <summary>
        /// Link instance total transform; CaixaNoHost applies it to the raw box, and a null or
        /// identity value returns the box as read.
        /// </summary>
        public Autodesk.Revit.DB.Transform Transformacao;
        public string Origem;
        public bool DeVinculo;
    }

// === [AgregadorVinculosNovo] Coletor que ABSORVE vinculos do modelo ===
    public class VinculoInfo
    {
        public string Nome;     // ex: "RVT – ESTR – E22 – [...].rvt"
        public string Caminho;
        public bool Carregado;
        public int Elementos;   // qtd de elementos selecionados vindos desse vinculo
        public bool EhIfc;      // vinculo .ifc (carrega como Revit)
    }

    public static class ColetorComVinculos
    {
        /// <summary>
        /// Lists every link instance, loaded or not; any failure yields the partial list gathered
        /// so far, and a null document yields an empty list.
        /// </summary>
        public static List<VinculoInfo> ListarVinculos(Document doc)
        {
            List<VinculoInfo> lst = new List<VinculoInfo>();
            if (doc == null) return lst;
            try
            {
                FilteredElementCollector c = new FilteredElementCollector(doc);
                IList<Element> insts = c.OfClass(typeof(RevitLinkInstance)).ToElements();
                foreach (Element e in insts)
                {
                    RevitLinkInstance rli = e as RevitLinkInstance;
                    if (rli == null) continue;
                    VinculoInfo vi = new VinculoInfo();
                    try { vi.Nome = e.Name; } catch { }
                    Document ld = null;
                    try { ld = rli.GetLinkDocument(); } catch { }
                    vi.Carregado = (ld != null);
                    try { vi.Caminho = (ld != null) ? ld.PathName : ""; } catch { }
                    // Vínculo NÃO carregado não tem PathName: usa o
                    // ExternalFileReference do RevitLinkType como fallback.
                    if (string.IsNullOrEmpty(vi.Caminho))
                    {
                        try
                        {
                            RevitLinkType lt = doc.GetElement(e.GetTypeId()) as RevitLinkType;
                            if (lt != null)
                            {
                                ExternalFileReference efr = lt.GetExternalFileReference();
                                if (efr != null) vi.Caminho = ModelPathUtils.ConvertModelPathToUserVisiblePath(efr.GetPath());
                            }
                        } catch { }
                    }
                    // Detection goes by ".ifc" anywhere in the instance name, not by the file
                    // path.
                    vi.EhIfc = !string.IsNullOrEmpty(vi.Nome) && vi.Nome.IndexOf(".ifc", StringComparison.OrdinalIgnoreCase) >= 0;
                    lst.Add(vi);
                }
            }
            catch { }
            return lst;
        }
        // CAD/IFC IMPORTADO (ImportInstance, não-linkado): importar NÃO cria família/tipo no
        // projeto hospedeiro (vira geometria sem identidade) e o coletor não o pega.
        // Conta pra gente poder avisar.
        public static int ContarIfcImportado(Document doc)
        {
            if (doc == null) return 0;
            try
            {
                int n = 0;
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).ToElements())
                {
                    ImportInstance ii = e as ImportInstance;
                    if (ii == null) continue;
                    bool linkado = false; try { linkado = ii.IsLinked; } catch { }
                    if (!linkado) n++;
                }
                return n;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Gathers non-type elements of the given categories from the host and, when asked, from
        /// every loaded link in scope; read failures are swallowed so the result may be partial
        /// rather than throwing.
        /// </summary>
        public static List<ElementoColetado> Coletar(Document doc,
            IEnumerable<BuiltInCategory> cats, bool incluirVinculos,
            ICollection<string> nomesVinculos = null, List<string> avisos = null)
        {
            List<ElementoColetado> saida = new List<ElementoColetado>();
            if (doc == null) return saida;
            // The category list is copied once and the same filter is reused for the host and
            // every linked document.
            ElementMulticategoryFilter emf = new ElementMulticategoryFilter(new List<BuiltInCategory>(cats));
            // Contagem por arquivo no ATO da coleta: mesmo RVT vinculado 2x soma 2x
            // no material (comportamento intencional — pavimento tipo). Avisa o caso
            // pra não virar surpresa depois.
            Dictionary<string, int> cont = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Cache por doc-vinculado: um RVT vinculado 2x NÃO recoleta o
            // FilteredElementCollector do mesmo doc. Varre 1× por arquivo DISTINTO.
            Dictionary<string, IList<Element>> cacheColeta = new Dictionary<string, IList<Element>>(StringComparer.OrdinalIgnoreCase);

            // 1) Elementos do próprio PROJETO (host). Transformação identidade (já estão no host).
            try
            {
                IList<Element> own = new FilteredElementCollector(doc).WherePasses(emf).WhereElementIsNotElementType().ToElements();
                foreach (Element e in own)
                    saida.Add(new ElementoColetado { Elemento = e, Doc = doc, Transformacao = Autodesk.Revit.DB.Transform.Identity, Origem = "", DeVinculo = false });
            }
            catch { }

            if (!incluirVinculos) return saida;
            // The raw box memo is cleared only here, so boxes from a previous run never serve this
            // one; a call with incluirVinculos false leaves it as it was.
            _CaixaBrutaMemo.Clear();

            // 2) Vínculos carregados: percorre cada link e ABSORVE os elementos colhendo
            //    na coordenada hospedeira via GetTotalTransform.
            try
            {
                FilteredElementCollector fl = new FilteredElementCollector(doc);
                IList<Element> links = fl.OfClass(typeof(RevitLinkInstance)).ToElements();
                foreach (Element le in links)
                {
                    RevitLinkInstance rli = le as RevitLinkInstance;
                    if (rli == null) continue;
                    string nomeVin = ""; try { nomeVin = le.Name ?? ""; } catch { }
                    // Só usa o vínculo se ele está no escopo.
                    // Escopo nulo ou vazio = todos os vínculos entram.
                    if (nomesVinculos != null && nomesVinculos.Count > 0 && !nomesVinculos.Contains(nomeVin)) continue;
                    Document ld = null;
                    try { ld = rli.GetLinkDocument(); } catch { }
                    if (ld == null) { if (avisos != null) avisos.Add("Vínculo não carregado (descarregado ou faltando): " + nomeVin); continue; }
                    // Counting key for repeated links: the link path, or the instance name when
                    // the path is null or cannot be read.
                    string chave = ""; try { chave = ld.PathName ?? nomeVin; } catch { chave = nomeVin; }
                    if (!cont.ContainsKey(chave)) cont[chave] = 0;
                    cont[chave]++;
                    Autodesk.Revit.DB.Transform tot = Autodesk.Revit.DB.Transform.Identity;
                    try { tot = rli.GetTotalTransform(); } catch { }
                    int qtdVinDaqui = 0;
                    try
                    {
                        // Chave do ARQUIVO (path|título); se não houver, cai pra
                        // mesma chave de cont[chave].
                        string chaveDoc = _ChaveDoc(ld) ?? chave;
                        IList<Element> porDoc;
                        if (!cacheColeta.TryGetValue(chaveDoc, out porDoc))
                        {
                            porDoc = new FilteredElementCollector(ld).WherePasses(emf).WhereElementIsNotElementType().ToElements();
                            cacheColeta[chaveDoc] = porDoc;
                        }
                        foreach (Element e in porDoc)
                        {
                            saida.Add(new ElementoColetado { Elemento = e, Doc = ld, Transformacao = tot, Origem = nomeVin, DeVinculo = true });
                            qtdVinDaqui++;
                        }
                    }
                    catch { }
                    // Reported even when the scan failed, in which case the count is zero.
                    if (avisos != null) avisos.Add(string.Format("Vínculo incluído: {0} — {1} elemento(s)", nomeVin, qtdVinDaqui));
                }
                if (avisos != null)
                {
                    foreach (var kv in cont)
                        if (kv.Value > 1) avisos.Add(string.Format("⚠ mesmo arquivo vinculado {0}x — material contado {0}x (pavimento tipo?): {1}", kv.Value, Path.GetFileName(kv.Key)));
                }
            }
            catch { }

            // 3) CAD/IFC IMPORTADO não entra (sem família/tipo): só avisa.
            int ifcNaoLink = ContarIfcImportado(doc);
            if (ifcNaoLink > 0 && avisos != null)
                avisos.Add(ifcNaoLink + " CAD/IFC IMPORTADO(s) ignorado(s): importado vira geometria sem família/tipo. Para entrar na lista, vincule o IFC em vez de importar.");
            return saida;
        }
        // Chave do arquivo-fonte: PathName + "|" + Title. Doc que nunca foi salvo tem
        // PathName vazio → o Title distingue. Falha na leitura (ex.: doc nulo) → null.
        private static string _ChaveDoc(Document d)
        {
            // Title keeps apart unsaved documents whose PathName is empty, e.g. "|Projeto1" and
            // "|Projeto2".
            try { return (d.PathName ?? "") + "|" + (d.Title ?? ""); } catch { return null; }
        }
        // Caixa do elemento JÁ levada pro hospedeiro: get_BoundingBox(null) devolve no doc DONO;
        // elemento de vínculo precisa cruzar a transformação.
        // Caixa bruta MEMOIZADA (só pra vínculo) por doc+Id+translação do vínculo: o mesmo
        // elemento em vínculos repetidos não pede o bbox de novo.
        public static BoundingBoxXYZ CaixaNoHost(ElementoColetado ec)
        {
            if (ec == null || ec.Elemento == null) return null;
            BoundingBoxXYZ raw = null;
            string chave = null;
            // Só pro vínculo: o Id é único por DOCUMENTO.
            if (ec.DeVinculo)
            {
                try
                {
                    // Element ids repeat across documents, so the document key must prefix the id.
                    string kd = _ChaveDoc(ec.Doc ?? ec.Elemento.Document);
                    if (kd != null)
                    {
                        // Translação do vínculo (em centésimos de pé) entra na chave.
                        try
                        {
                            XYZ o = ec.Transformacao.Origin;
                            // Origin truncated to hundredths of a foot, so (10.004, 2.5, 0) gives
                            // "1000,250,0"; instances differing only by rotation share one key,
                            // which is fine because the stored box is the untransformed one.
                            chave = kd + "|" + ec.Elemento.Id.ToString()
                                + "|" + ((int)(o.X * 100)).ToString() + "," + ((int)(o.Y * 100)).ToString() + "," + ((int)(o.Z * 100)).ToString();
                        }
                        catch { chave = kd + "|" + ec.Elemento.Id.ToString(); }
                    }
                }
                catch { chave = null; }
            }
            if (chave == null || !_CaixaBrutaMemo.TryGetValue(chave, out raw))
            {
                try { raw = ec.Elemento.get_BoundingBox(null); } catch { }
                // A null box is memoised too, so an element without a box is not asked again.
                if (chave != null) _CaixaBrutaMemo[chave] = raw;
            }
            if (raw == null) return null;
            if (ec.Transformacao == null || ec.Transformacao.IsIdentity) return raw;
            try
            {
                // All eight corners are transformed because a rotated link moves the extreme
                // points; transforming only Min and Max would give a wrong or inverted box.
                List<XYZ> cs = new List<XYZ>
                {
                    new XYZ(raw.Min.X,raw.Min.Y,raw.Min.Z), new XYZ(raw.Max.X,raw.Min.Y,raw.Min.Z),
                    new XYZ(raw.Min.X,raw.Max.Y,raw.Min.Z), new XYZ(raw.Max.X,raw.Max.Y,raw.Min.Z),
                    new XYZ(raw.Min.X,raw.Min.Y,raw.Max.Z), new XYZ(raw.Max.X,raw.Min.Y,raw.Max.Z),
                    new XYZ(raw.Min.X,raw.Max.Y,raw.Max.Z), new XYZ(raw.Max.X,raw.Max.Y,raw.Max.Z)
                };
                double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                foreach (XYZ p in cs)
                {
                    XYZ q = ec.Transformacao.OfPoint(p);
                    if (q.X < minX) minX = q.X; if (q.X > maxX) maxX = q.X;
                    if (q.Y < minY) minY = q.Y; if (q.Y > maxY) maxY = q.Y;
                    if (q.Z < minZ) minZ = q.Z; if (q.Z > maxZ) maxZ = q.Z;
                }
                return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
            }
            catch { return raw; }
        }
        // Cache limpo a cada coleta com vínculos.
        private static readonly Dictionary<string, BoundingBoxXYZ> _CaixaBrutaMemo =
            new Dictionary<string, BoundingBoxXYZ>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Marcador de INTENÇÃO no nome do tipo: "Z_Não utilizar" / "Não listar" / "Desconsiderar fluxo a montante".
    /// Palavras-chave configuráveis em peca_marcador_nome_palavras (separadas por ;);
    /// as de FIXOS_LISTA entram sempre.
    /// </summary>
    public static class MarcadorNome
    {
        /// <summary>
        /// Used only when the config key is empty or blank; a configured list replaces these
        /// entries entirely.
        /// </summary>
        const string PADRAO_BIBLIOTECA = "naoutilizar;nao utilizar;znaousar;znao usar";
        // Essas 3 intenções NÃO dependem da biblioteca configurável.
        const string FIXOS_LISTA = "naolistar;nao listar;desconsiderar";
        static string[] _palavras;      // chaves normalizadas
        static string[] _extrasCfg;     // entradas fora da base conhecida
        const string _B0 = @"(?<![\p{L}\p{N}])";
        const string _B1 = @"(?![\p{L}\p{N}])";
        static readonly object _trava = new object();
        // base conhecida — o que está fora vai pros extras
        static readonly Regex _CONHECIDAS = new Regex(
            @"^(z?naoutilizar|znaousar|z?naolistar|naoquantificar|desconsiderar(fluxo(amontante)?)?)$",
            RegexOptions.Compiled);

        // marcadores removidos do nome, só como palavra inteira
        static readonly Regex _TIRAR = new Regex(
            @"[,;]?\s*z\s*_?n[aã]o\s*_?usar\s*" +                                  // ZNAOUSAR / Z NAO USAR / Z_NAO USAR
            @"|[,;]?\s*(?<![\p{L}\p{N}])n[aã]o\s*_?(?:utilizar|listar|quantificar)(?![\p{L}\p{N}])\s*" +  // NAO … como PALAVRA só
            @"|[,;]?\s*(?<![\p{L}\p{N}])desconsiderar(?:\s*_?fluxo(?:\s*_?a\s*_?montante)?)?(?![\p{L}\p{N}])\s*",  // DESCONSIDERAR: só PALAVRA (nunca "ardesconsideraria")
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Lowercases, splits accents off with FormD and drops them, and removes spaces,
        /// underscores, hyphens and tabs, so "Z_Não Utilizar" becomes "znaoutilizar".
        /// </summary>
        public static string Normalizar(string s)
        {
            var nf = (s ?? "").Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(nf.Length);
            foreach (char c in nf)
            {
                var uc = CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc != UnicodeCategory.NonSpacingMark
                    && c != ' ' && c != '_' && c != '-' && c != '\t')
                    sb.Append(c);
            }
            return sb.ToString();
        }

        static void _Carregar()
        {
            // Loaded once per process with double-checked locking; config changes after the first
            // call are not seen.
            if (_palavras != null) return;
            lock (_trava)
            {
                if (_palavras != null) return;
                string s = PADRAO_BIBLIOTECA;
                try { string v = ArtemisConfig.GetRaw("peca_marcador_nome_palavras", ""); if (!string.IsNullOrWhiteSpace(v)) s = v; } catch { }
                List<string> lista = new List<string>();
                List<string> extras = new List<string>();
                // config (ou a base padrão) primeiro, depois os fixos
                foreach (string raw in (s + ";" + FIXOS_LISTA).Split(';'))
                {
                    string n = Normalizar(raw);
                    // Empty entries from ";;" or a trailing ";" and duplicates after normalisation
                    // are skipped.
                    if (n.Length == 0 || lista.Contains(n)) continue;
                    lista.Add(n);
                    // fora da base conhecida → removido do nome como bloco inteiro em Tirar
                    if (!_CONHECIDAS.IsMatch(n)) extras.Add(raw.Trim());
                }
                _extrasCfg = extras.ToArray();
                _palavras = lista.ToArray();
            }
        }

        /// <summary>Tem intenção "não utilizar"? Casa por contém nas partes já normalizadas.</summary>
        public static bool Tem(params string[] partes)
        {
            _Carregar();
            if (partes == null) return false;
            foreach (string p in partes)
            {
                string n = Normalizar(p);
                if (n.Length == 0) continue;
                foreach (string k in _palavras)
                    if (k.Length > 0 && n.Contains(k)) return true;
            }
            return false;
        }

        /// <summary>INTENÇÃO FORTE de desconsiderar fluxo a montante — só o marcador do TIPO.</summary>
        public static bool Forte(params string[] partes)
        {
            // Does not depend on the configured words; any normalised part containing
            // "desconsiderarfluxo" counts.
            if (partes == null) return false;
            foreach (string p in partes)
                if (Normalizar(p).Contains("desconsiderarfluxo")) return true; // DESCONSIDERAR (+FLUXO/DE/A/MONTANTE) — leva as variações
            return false;
        }

        /// <summary>Remove os marcadores do nome, preservando os termos técnicos e a sigla do tipo.</summary>
        public static string Tirar(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return nome;
            _Carregar();
            // Each removed marker becomes a space, so the words around it do not join together.
            string n = _TIRAR.Replace(nome, " ");
            // palavras extras do usuário: tira a palavra e o "," ou ";" adjacente
            foreach (string raw in _extrasCfg)
                if (!string.IsNullOrWhiteSpace(raw))
                    try { n = Regex.Replace(n, @"(?i)[,;]?\s*(?<![\p{L}\p{N}])" + Regex.Escape(raw) + @"(?![\p{L}\p{N}])\s*", " "); } catch { }
            n = Regex.Replace(n, @"\s{2,}", " ").Trim(' ', ',', ';', '-', '–', '_');
            // If under 3 characters remain after removal, the trimmed original name is returned so
            // a type is never left nameless.
            return n.Length >= 3 ? n : nome.Trim(); // nunca esvaziar o nome do tipo
        }
    }
}
