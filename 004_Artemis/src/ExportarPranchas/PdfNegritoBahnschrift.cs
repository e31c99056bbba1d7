using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace ExportarPranchas
{
    /// <summary>
    /// Pós-processamento do PDF exportado pelo Revit, direto no fluxo de conteúdo das páginas:
    /// engrossa o texto em Bahnschrift negrito (que o Revit imprime fino), põe em maiúsculas as letras
    /// acentuadas que o "Todas maiúsculas" deixou minúsculas e ajusta a largura do texto dos DWG
    /// importados. O original só é trocado no fim, pela gravação segura.
    /// </summary>
    public static class PdfNegritoBahnschrift
    {
        /// <summary>Diário dos ajustes de PDF (%AppData%\Artemis\exportar_pranchas_pdf.log).</summary>
        public static string CaminhoDiario =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "exportar_pranchas_pdf.log");

        /// <summary>Espessura do contorno que engrossa o negrito, em fração do corpo da fonte.</summary>
        private const double TRACO_NEGRITO_EM = 0.03;

        private static readonly CultureInfo _PtBr = new CultureInfo("pt-BR");

        // ----------------------------------------------------------------
        // Negrito Bahnschrift + maiúsculas acentuadas
        // ----------------------------------------------------------------

        public static ResultadoNegritoPdf Corrigir(string caminhoPdf, string diario, bool negrito, bool acentos)
        {
            var r = new ResultadoNegritoPdf { Arquivo = caminhoPdf, AcentosLigado = acentos };
            string temporario = null;
            try
            {
                if (string.IsNullOrEmpty(caminhoPdf) || !File.Exists(caminhoPdf)) { r.Erro = "PDF inexistente"; return r; }
                using (var doc = PdfReader.Open(caminhoPdf, PdfDocumentOpenMode.Modify))
                {
                    r.Paginas = doc.PageCount;
                    for (int i = 0; i < doc.PageCount; i++)
                    {
                        var page = doc.Pages[i];
                        var fontes = _FontesDaPagina(page);
                        if (!fontes.Values.Any(f => f.Bahnschrift)) continue;
                        byte[] dados = _LerConteudo(page);
                        if (dados == null) { r.PaginasPuladas++; r.Motivos.Add("pagina " + (i + 1) + ": conteudo ilegivel"); continue; }
                        byte[] novo = _ReescreverTexto(dados, fontes, (op, f, estado) => _NegritoEAcentos(op, f, estado, negrito, acentos, r));
                        if (novo != null && _GravarConteudo(page, novo)) r.PaginasAlteradas++;
                    }
                    if (r.PaginasAlteradas > 0) temporario = PdfGravacaoSegura.SalvarTemporario(doc, caminhoPdf);
                }
                if (temporario != null) { PdfGravacaoSegura.Trocar(temporario, caminhoPdf); temporario = null; r.Gravado = true; }
            }
            catch (Exception ex) { r.Erro = ex.GetType().Name + ": " + ex.Message; }
            finally { if (temporario != null) PdfGravacaoSegura.ApagarTemporario(temporario); }
            _Diario(diario ?? CaminhoDiario, "negrito-bahnschrift '" + caminhoPdf + "' " + r.Resumo());
            return r;
        }

        // Devolve o trecho de conteúdo que substitui o operador de texto, ou null para deixá-lo.
        private static string _NegritoEAcentos(Tokenizador.Op op, _Fonte f, _Estado estado, bool negrito, bool acentos, ResultadoNegritoPdf r)
        {
            if (f == null || !f.Bahnschrift) return null;
            string corpo = null;
            if (acentos)
            {
                if (f.Composta) { r.Motivos.Add("fonte composta " + f.Nome + ": acentos pulados"); }
                else
                {
                    bool mudou = false;
                    var partes = op.Operandos.Select(v => v.Tipo == Tokenizador.Tipo.Texto || v.Tipo == Tokenizador.Tipo.TextoHex || v.Tipo == Tokenizador.Tipo.Lista
                        ? _AcentosNoOperando(v, f, r, ref mudou) : v.Texto).ToList();
                    if (mudou) corpo = string.Join(" ", partes) + " " + op.Nome;
                }
            }
            if (negrito && f.Negrito)
            {
                string cor = estado.CorPreenchimento ?? "0 g";
                string corTraco = _CorDeTraco(cor);
                double w = estado.Corpo * TRACO_NEGRITO_EM;
                r.TrechosEngrossados++;
                return "q " + corTraco + " " + _N(w) + " w 2 Tr " + (corpo ?? op.Texto) + " 0 Tr Q";
            }
            return corpo;
        }

        // Maiúsculas: numa palavra já em maiúsculas, as letras acentuadas que ficaram minúsculas sobem.
        private static string _AcentosNoOperando(Tokenizador.Valor v, _Fonte f, ResultadoNegritoPdf r, ref bool mudou)
        {
            if (v.Tipo == Tokenizador.Tipo.Lista)
            {
                var itens = Tokenizador.Valores(Encoding.Latin1.GetBytes(v.Texto.Substring(1, v.Texto.Length - 2)));
                bool algum = false;
                var novos = itens.Select(x => x.Tipo == Tokenizador.Tipo.Texto || x.Tipo == Tokenizador.Tipo.TextoHex ? _AcentosNoOperando(x, f, r, ref algum) : x.Texto).ToList();
                if (!algum) return v.Texto;
                mudou = true;
                return "[" + string.Join(" ", novos) + "]";
            }
            string s = Tokenizador.DecodificarTexto(v);
            var c = s.ToCharArray();
            bool trocou = false;
            int i = 0;
            while (i < c.Length)
            {
                if (!char.IsLetter(c[i])) { i++; continue; }
                int e = i;
                while (e < c.Length && char.IsLetter(c[e])) e++;
                bool temMaiuscula = false, soAcentuadasMinusculas = true;
                for (int k = i; k < e; k++)
                {
                    if (char.IsUpper(c[k])) temMaiuscula = true;
                    else if (c[k] < 128) soAcentuadasMinusculas = false;
                }
                if (temMaiuscula && soAcentuadasMinusculas)
                {
                    bool naPalavra = false;
                    for (int k = i; k < e; k++)
                    {
                        if (!char.IsLower(c[k])) continue;
                        char m = char.ToUpper(c[k], _PtBr);
                        if (m > 255 || !f.TemGlifo(m)) { r.AcentosSemGlifo++; continue; }
                        string chave = c[k] + "→" + m;
                        r.AcentosDistintas[chave] = r.AcentosDistintas.TryGetValue(chave, out int n) ? n + 1 : 1;
                        c[k] = m; r.AcentosLetras++; naPalavra = true; trocou = true;
                    }
                    if (naPalavra) r.AcentosPalavras++;
                }
                i = e;
            }
            if (!trocou) return v.Texto;
            mudou = true;
            return Tokenizador.CodificarTexto(new string(c));
        }

        private static string _CorDeTraco(string corPreenchimento)
        {
            var p = corPreenchimento.Split(' ');
            string op = p[p.Length - 1];
            string nums = string.Join(" ", p.Take(p.Length - 1));
            switch (op)
            {
                case "g": return nums + " G";
                case "rg": return nums + " RG";
                case "k": return nums + " K";
                default: return "0 G";
            }
        }

        // ----------------------------------------------------------------
        // Largura do texto dos DWG importados
        // ----------------------------------------------------------------

        /// <summary>
        /// Fator de largura do texto de DWG importado que o Revit aplica na impressão, por versão.
        /// Nenhuma medida está registrada aqui: o fator é 1 (largura mantida) até ser medido.
        /// </summary>
        public static double FatorLarguraTelaDwg(int versao) => 1.0;

        /// <summary>
        /// Sonda completa: o texto de cada página do PDF de sonda (só os DWG importados à mostra) é o
        /// texto de DWG; o mesmo texto no PDF final recebe o fator de largura. Com <paramref name="pendentes"/>,
        /// só as páginas que a sonda de folha deixou pendentes.
        /// </summary>
        public static void CorrigirTextoDwg(string caminhoPdf, string pdfCom, ResultadoTextoDwgPdf r, double fator, HashSet<int> pendentes)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var sonda = _TextosPorPagina(pdfCom);
                var porPagina = new Dictionary<int, List<string>>();
                for (int i = 0; i < sonda.Count; i++)
                    if (pendentes == null || pendentes.Contains(i)) porPagina[i] = sonda[i];
                _AplicarLargura(caminhoPdf, porPagina, r, fator);
            }
            catch (Exception ex) { r.Erro = ex.GetType().Name + ": " + ex.Message; }
            r.CorrecaoMs += sw.ElapsedMilliseconds;
        }

        /// <summary>
        /// Sonda de folha: para cada folha sondada, o texto que aparece no PDF "com" e falta no "sem" é
        /// texto de DWG. Devolve as páginas que a sonda não resolveu (a sonda completa cuida delas);
        /// em <paramref name="semTextoDwg"/> ficam as páginas sem texto de DWG.
        /// </summary>
        public static HashSet<int> CorrigirTextoDwgPorFolha(string caminhoPdf, string pdfComFolha, string pdfSemFolha,
            List<int> indicesFolhas, List<long> idsFolhas, List<HashSet<long>> candidatos, List<HashSet<long>> vistasPorFolha,
            ResultadoTextoDwgPdf r, double fator, HashSet<int> semTextoDwg)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var pendentes = new HashSet<int>();
            try
            {
                var com = _TextosPorPagina(pdfComFolha);
                var sem = _TextosPorPagina(pdfSemFolha);
                var porPagina = new Dictionary<int, List<string>>();
                for (int j = 0; j < indicesFolhas.Count; j++)
                {
                    int idx = indicesFolhas[j];
                    if (idx < 0) continue;
                    if (j >= com.Count || j >= sem.Count) { pendentes.Add(idx); continue; }
                    var resto = new List<string>(sem[j]);
                    var dwg = new List<string>();
                    foreach (string t in com[j]) if (!resto.Remove(t)) dwg.Add(t);
                    if (dwg.Count == 0) { semTextoDwg?.Add(idx); r.PaginasSemTextoDwg++; }
                    else porPagina[idx] = dwg;
                }
                _AplicarLargura(caminhoPdf, porPagina, r, fator);
            }
            catch (Exception ex) { r.Erro = ex.GetType().Name + ": " + ex.Message; return null; }
            r.CorrecaoMs += sw.ElapsedMilliseconds;
            return pendentes;
        }

        public static void DiarioTextoDwg(string diario, ResultadoTextoDwgPdf r)
        {
            if (r != null) _Diario(diario, "texto-dwg '" + r.Arquivo + "' " + r.Resumo());
        }

        // Chave de um trecho de texto: fonte + operandos, que é o que a sonda e o final têm em comum.
        private static string _Chave(Tokenizador.Op op, _Estado e) => e.Fonte + "|" + string.Join(" ", op.Operandos.Select(v => v.Texto));

        private static List<List<string>> _TextosPorPagina(string caminho)
        {
            var l = new List<List<string>>();
            using (var doc = PdfReader.Open(caminho, PdfDocumentOpenMode.Import))
                for (int i = 0; i < doc.PageCount; i++)
                {
                    var textos = new List<string>();
                    byte[] dados = _LerConteudo(doc.Pages[i]);
                    if (dados != null) _ReescreverTexto(dados, _FontesDaPagina(doc.Pages[i]), (op, f, e) => { textos.Add(_Chave(op, e)); return null; });
                    l.Add(textos);
                }
            return l;
        }

        private static void _AplicarLargura(string caminhoPdf, Dictionary<int, List<string>> dwgPorPagina, ResultadoTextoDwgPdf r, double fator)
        {
            r.FatorLargura = fator;
            if (double.IsNaN(r.FatorMin) || fator < r.FatorMin) r.FatorMin = fator;
            if (double.IsNaN(r.FatorMax) || fator > r.FatorMax) r.FatorMax = fator;
            string temporario = null;
            try
            {
                using (var doc = PdfReader.Open(caminhoPdf, PdfDocumentOpenMode.Modify))
                {
                    r.Paginas = doc.PageCount;
                    foreach (var kv in dwgPorPagina)
                    {
                        if (kv.Key >= doc.PageCount) { r.PaginasPuladas++; continue; }
                        var page = doc.Pages[kv.Key];
                        byte[] dados = _LerConteudo(page);
                        if (dados == null) { r.PaginasPuladas++; continue; }
                        var resto = new List<string>(kv.Value);
                        r.TrechosDwg += resto.Count;
                        int antes = r.TrechosCorrigidos;
                        byte[] novo = _ReescreverTexto(dados, _FontesDaPagina(page), (op, f, e) =>
                        {
                            if (!resto.Remove(_Chave(op, e))) { r.TrechosNativos++; return null; }
                            if (Math.Abs(fator - 1.0) < 1e-9) return null;
                            r.TrechosCorrigidos++;
                            return _N(e.Escala * fator) + " Tz " + op.Texto + " " + _N(e.Escala) + " Tz";
                        });
                        r.TrechosPulados += resto.Count;
                        if (r.TrechosCorrigidos > antes && novo != null && _GravarConteudo(page, novo)) r.PaginasAlteradas++;
                    }
                    if (r.PaginasAlteradas > 0) temporario = PdfGravacaoSegura.SalvarTemporario(doc, caminhoPdf);
                }
                if (temporario != null) { PdfGravacaoSegura.Trocar(temporario, caminhoPdf); temporario = null; r.Gravado = true; }
            }
            finally { if (temporario != null) PdfGravacaoSegura.ApagarTemporario(temporario); }
        }

        // ----------------------------------------------------------------
        // Conteúdo da página
        // ----------------------------------------------------------------

        private sealed class _Fonte
        {
            public string Nome;
            public bool Bahnschrift, Negrito, Composta;
            public int Primeiro = 0, Ultimo = 255;
            public double[] Larguras;
            public bool TemGlifo(char c) => c >= Primeiro && c <= Ultimo && (Larguras == null || Larguras[c - Primeiro] > 0);
        }

        private sealed class _Estado
        {
            public string Fonte;
            public double Corpo = 12, Escala = 100;
            public string CorPreenchimento;
        }

        private static Dictionary<string, _Fonte> _FontesDaPagina(PdfPage page)
        {
            var l = new Dictionary<string, _Fonte>();
            var fontes = page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/Font");
            if (fontes == null) return l;
            foreach (string chave in fontes.Elements.Keys)
            {
                var d = fontes.Elements.GetDictionary(chave);
                if (d == null) continue;
                string nome = d.Elements.GetName("/BaseFont") ?? "";
                var desc = d.Elements.GetDictionary("/FontDescriptor");
                var f = new _Fonte
                {
                    Nome = nome,
                    Bahnschrift = nome.IndexOf("Bahnschrift", StringComparison.OrdinalIgnoreCase) >= 0,
                    Negrito = nome.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0 || (desc != null && desc.Elements.GetInteger("/FontWeight") >= 600),
                    Composta = d.Elements.GetName("/Subtype") == "/Type0",
                };
                var larg = d.Elements.GetArray("/Widths");
                if (larg != null && d.Elements.ContainsKey("/FirstChar"))
                {
                    f.Primeiro = d.Elements.GetInteger("/FirstChar");
                    f.Ultimo = f.Primeiro + larg.Elements.Count - 1;
                    f.Larguras = Enumerable.Range(0, larg.Elements.Count).Select(k => larg.Elements.GetReal(k)).ToArray();
                }
                l[chave.TrimStart('/')] = f;
            }
            return l;
        }

        /// <summary>
        /// Percorre o conteúdo acompanhando fonte, corpo, escala horizontal e cor de preenchimento;
        /// cada operador de texto (Tj, TJ, ', ") passa por <paramref name="trocar"/>. Devolve o
        /// conteúdo novo, ou null quando nada mudou.
        /// </summary>
        private static byte[] _ReescreverTexto(byte[] dados, Dictionary<string, _Fonte> fontes, Func<Tokenizador.Op, _Fonte, _Estado, string> trocar)
        {
            var ops = Tokenizador.Operadores(dados);
            var e = new _Estado();
            var pilha = new Stack<string>();
            var saida = new MemoryStream();
            int ultimo = 0;
            bool mudou = false;
            foreach (var op in ops)
            {
                var n = op.Operandos.Where(v => v.Tipo == Tokenizador.Tipo.Numero).Select(v => v.Numero).ToList();
                switch (op.Nome)
                {
                    case "Tf":
                        if (op.Operandos.Count >= 2) { e.Fonte = op.Operandos[0].Texto.TrimStart('/'); e.Corpo = op.Operandos[1].Numero; }
                        break;
                    case "Tz": if (n.Count > 0) e.Escala = n[0]; break;
                    case "g": case "rg": case "k": e.CorPreenchimento = op.Texto; break;
                    case "q": pilha.Push(e.CorPreenchimento); break;
                    case "Q": if (pilha.Count > 0) e.CorPreenchimento = pilha.Pop(); break;
                    case "Tj": case "TJ": case "'": case "\"":
                    {
                        fontes.TryGetValue(e.Fonte ?? "", out _Fonte f);
                        string novo = trocar(op, f, e);
                        if (novo == null) break;
                        saida.Write(dados, ultimo, op.Inicio - ultimo);
                        byte[] b = Encoding.Latin1.GetBytes(novo);
                        saida.Write(b, 0, b.Length);
                        ultimo = op.Fim;
                        mudou = true;
                        break;
                    }
                }
            }
            if (!mudou) return null;
            saida.Write(dados, ultimo, dados.Length - ultimo);
            return saida.ToArray();
        }

        private static byte[] _LerConteudo(PdfPage page)
        {
            try
            {
                var ms = new MemoryStream();
                foreach (var item in page.Contents.Elements)
                {
                    var dic = ((item as PdfReference)?.Value ?? item) as PdfDictionary;
                    if (dic?.Stream == null) return null;
                    string filtro = _FiltroDe(dic);
                    if (filtro != null && filtro != "/FlateDecode") return null;
                    byte[] b = dic.Stream.UnfilteredValue;
                    if (b == null) return null;
                    ms.Write(b, 0, b.Length);
                    ms.WriteByte((byte)'\n');
                }
                return ms.ToArray();
            }
            catch { return null; }
        }

        private static bool _GravarConteudo(PdfPage page, byte[] novo)
        {
            byte[] comprimido = _Zlib(novo);
            if (comprimido == null) return false;
            page.Contents.Elements.Clear();
            var conteudo = page.Contents.AppendContent();
            conteudo.CreateStream(comprimido);
            conteudo.Elements.SetName("/Filter", "/FlateDecode");
            return true;
        }

        /// <summary>O filtro do fluxo ("/FlateDecode", "/DCTDecode", ...), o primeiro de uma lista, ou null.</summary>
        public static string _FiltroDe(PdfDictionary d)
        {
            var f = d?.Elements["/Filter"];
            if (f is PdfReference rf) f = rf.Value;
            if (f is PdfName n) return n.Value;
            if (f is PdfArray a && a.Elements.Count > 0) return (a.Elements[0] as PdfName)?.Value;
            return null;
        }

        /// <summary>Comprime no formato zlib do /FlateDecode; null se falhar.</summary>
        public static byte[] _Zlib(byte[] dados)
        {
            try
            {
                var ms = new MemoryStream();
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(dados, 0, dados.Length);
                return ms.ToArray();
            }
            catch { return null; }
        }

        private static string _N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        private static void _Diario(string caminho, string linha)
        {
            if (string.IsNullOrEmpty(caminho) || !Artemis.SaidaDeDados.Ligada) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                var info = new FileInfo(caminho);
                if (info.Exists && info.Length > 524288L) File.Delete(caminho);
                File.AppendAllText(caminho, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + linha + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        // ----------------------------------------------------------------
        // Tokenizador do fluxo de conteúdo
        // ----------------------------------------------------------------

        public static class Tokenizador
        {
            public enum Tipo { Numero, Nome, Texto, TextoHex, Lista, Dicionario, Palavra }

            public sealed class Valor
            {
                public string Texto;
                public Tipo Tipo;
                public double Numero;
            }

            /// <summary>Um operador com seus operandos; Inicio/Fim são os bytes do primeiro operando ao fim do operador.</summary>
            public sealed class Op
            {
                public string Nome;
                public List<Valor> Operandos = new List<Valor>();
                public int Inicio, Fim;
                public string Texto;
            }

            public static List<Op> Operadores(byte[] dados)
            {
                var ops = new List<Op>();
                var pend = new List<Valor>();
                int inicio = -1, i = 0;
                while (true)
                {
                    int ini;
                    var v = _Proximo(dados, ref i, out ini);
                    if (v == null) break;
                    if (inicio < 0) inicio = ini;
                    if (v.Tipo != Tipo.Palavra) { pend.Add(v); continue; }
                    if (v.Texto == "BI") { _PularImagem(dados, ref i); pend.Clear(); inicio = -1; continue; }
                    var op = new Op { Nome = v.Texto, Operandos = pend, Inicio = inicio, Fim = i };
                    op.Texto = Encoding.Latin1.GetString(dados, inicio, i - inicio);
                    ops.Add(op);
                    pend = new List<Valor>();
                    inicio = -1;
                }
                return ops;
            }

            /// <summary>Os valores soltos de um trecho (o conteúdo de uma lista TJ).</summary>
            public static List<Valor> Valores(byte[] dados)
            {
                var l = new List<Valor>();
                int i = 0, ini;
                Valor v;
                while ((v = _Proximo(dados, ref i, out ini)) != null) l.Add(v);
                return l;
            }

            public static string DecodificarTexto(Valor v)
            {
                string t = v.Texto;
                if (v.Tipo == Tipo.TextoHex)
                {
                    string h = new string(t.Substring(1, t.Length - 2).Where(Uri.IsHexDigit).ToArray());
                    if (h.Length % 2 == 1) h += "0";
                    return Encoding.Latin1.GetString(Enumerable.Range(0, h.Length / 2).Select(k => Convert.ToByte(h.Substring(k * 2, 2), 16)).ToArray());
                }
                var sb = new StringBuilder();
                for (int k = 1; k < t.Length - 1; k++)
                {
                    char c = t[k];
                    if (c != '\\') { sb.Append(c); continue; }
                    char d = t[++k];
                    switch (d)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case '\r': if (k + 1 < t.Length - 1 && t[k + 1] == '\n') k++; break;
                        case '\n': break;
                        default:
                            if (d >= '0' && d <= '7')
                            {
                                int o = 0, q = 0;
                                while (q < 3 && k < t.Length - 1 && t[k] >= '0' && t[k] <= '7') { o = o * 8 + (t[k] - '0'); k++; q++; }
                                k--;
                                sb.Append((char)(o & 0xFF));
                            }
                            else sb.Append(d);
                            break;
                    }
                }
                return sb.ToString();
            }

            public static string CodificarTexto(string s)
            {
                var sb = new StringBuilder("(");
                foreach (char c in s)
                {
                    if (c == '(' || c == ')' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < 32 || c > 126) sb.Append('\\').Append(Convert.ToString(c & 0xFF, 8).PadLeft(3, '0'));
                    else sb.Append(c);
                }
                return sb.Append(')').ToString();
            }

            private static bool _Espaco(byte b) => b == 0 || b == 9 || b == 10 || b == 12 || b == 13 || b == 32;
            private static bool _Delim(byte b) => b == '(' || b == ')' || b == '<' || b == '>' || b == '[' || b == ']' || b == '{' || b == '}' || b == '/' || b == '%';

            private static Valor _Proximo(byte[] d, ref int i, out int inicio)
            {
                while (i < d.Length)
                {
                    if (_Espaco(d[i])) { i++; continue; }
                    if (d[i] == '%') { while (i < d.Length && d[i] != '\n' && d[i] != '\r') i++; continue; }
                    break;
                }
                inicio = i;
                if (i >= d.Length) return null;
                byte c = d[i];
                Tipo tipo;
                if (c == '(')
                {
                    int nivel = 0;
                    for (; i < d.Length; i++)
                    {
                        if (d[i] == '\\') { i++; continue; }
                        if (d[i] == '(') nivel++;
                        else if (d[i] == ')' && --nivel == 0) { i++; break; }
                    }
                    tipo = Tipo.Texto;
                }
                else if (c == '<' && i + 1 < d.Length && d[i + 1] == '<') { _Fechar(d, ref i, "<<", ">>"); tipo = Tipo.Dicionario; }
                else if (c == '<') { while (i < d.Length && d[i] != '>') i++; i++; tipo = Tipo.TextoHex; }
                else if (c == '[')
                {
                    int nivel = 0;
                    while (i < d.Length)
                    {
                        if (d[i] == '(') { int x; _Proximo(d, ref i, out x); continue; }
                        if (d[i] == '[') nivel++;
                        else if (d[i] == ']' && --nivel == 0) { i++; break; }
                        i++;
                    }
                    tipo = Tipo.Lista;
                }
                else if (c == '/') { i++; while (i < d.Length && !_Espaco(d[i]) && !_Delim(d[i])) i++; tipo = Tipo.Nome; }
                else
                {
                    i++;
                    while (i < d.Length && !_Espaco(d[i]) && !_Delim(d[i])) i++;
                    tipo = Tipo.Palavra;
                }
                var v = new Valor { Texto = Encoding.Latin1.GetString(d, inicio, Math.Min(i, d.Length) - inicio), Tipo = tipo };
                if (tipo == Tipo.Palavra && double.TryParse(v.Texto, NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
                { v.Tipo = Tipo.Numero; v.Numero = num; }
                return v;
            }

            private static void _Fechar(byte[] d, ref int i, string abre, string fecha)
            {
                int nivel = 0;
                while (i < d.Length - 1)
                {
                    if (d[i] == abre[0] && d[i + 1] == abre[1]) { nivel++; i += 2; continue; }
                    if (d[i] == fecha[0] && d[i + 1] == fecha[1]) { i += 2; if (--nivel == 0) return; continue; }
                    i++;
                }
                i = d.Length;
            }

            // Imagem embutida: BI ... ID <dados> EI
            private static void _PularImagem(byte[] d, ref int i)
            {
                for (; i < d.Length - 2; i++)
                    if (d[i] == 'E' && d[i + 1] == 'I' && (i + 2 >= d.Length || _Espaco(d[i + 2])) && i > 0 && _Espaco(d[i - 1])) { i += 2; return; }
                i = d.Length;
            }
        }
    }
}
