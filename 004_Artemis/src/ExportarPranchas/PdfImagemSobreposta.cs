using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using System.Windows.Media.Imaging;

namespace ExportarPranchas
{
    /// <summary>
    /// Corrige páginas de PDF em que uma imagem ficou tapada por algo desenhado depois dela:
    /// um retângulo opaco que a cobre quase inteira, ou outra imagem cuja área sobre ela é um
    /// painel liso. A imagem tapada é redesenhada por cima do que a cobre, com a mesma matriz,
    /// sem mudar posição nem tamanho. A página corrigida recebe uma marca e não é tocada de novo.
    /// </summary>
    public static class PdfImagemSobreposta
    {
        // fração da área da imagem que precisa estar coberta para ela contar como tapada
        private const double CoberturaMinima = 0.90;
        // imagem maior que esta fração da página não é tratada
        private const double AreaMaximaDaPagina = 0.25;

        private const string MarcaJaCorrigida = "/RaltaTixImgFix";

        // estados graficos transparentes da pagina em varredura, lidos por _Varrer
        [ThreadStatic]
        private static HashSet<String> _gsVarredura;

        /// <summary> Quanto um pixel do painel pode divergir da cor dominante dele e ainda contar
        /// como painel liso. </summary>
        private const int ToleranciaLiso = 10;
        private const double FracaoLisaMinima = 0.995;

        /// <summary> Pixel que conta como opaco na leitura da mascara de transparencia. </summary>
        private const int AlfaOpacoMinimo = 250;

        /// <summary> Fracao de pixels da mascara que precisa ser opaca para a cobertura contar
        /// como opaca. </summary>
        private const double FracaoOpacaMinima = 0.995;

        // teto de pixels amostrados por imagem, para PDF enorme nao pesar
        private const int AmostrasMaximas = 1000000;

        public static int Corrigir(string caminhoPdf, string diario = null)
        {
            // diario: caminho do diario de imagem-coberta; quando nulo, segue o caminho padrao
            if (string.IsNullOrWhiteSpace(caminhoPdf))
                return 0;
            if (!File.Exists(caminhoPdf))
                return 0;

            // nao toca no PDF original em disco: grava num temporario e so ao final troca o original
            String temporario = null;
            var est = new _Estat();
            Boolean gravado = false;
            try
            {
                Int32 total = 0;
                using (var doc = PdfReader.Open(caminhoPdf, PdfDocumentOpenMode.Modify))
                {
                    est.Paginas = doc.PageCount;
                    for (var i = 0; i < doc.PageCount; i++)
                        total += _CorrigirPagina(doc.Pages[i], est);

                    // Nothing is written when no page changed, so an unchanged PDF is never
                    // rewritten.
                    if (total > 0)
                        temporario = PdfGravacaoSegura.SalvarTemporario(doc, caminhoPdf);
                }
                if (temporario != null)
                {
                    PdfGravacaoSegura.Trocar(temporario, caminhoPdf);
                    temporario = null;
                    gravado = true;
                    est.Redesenhadas = total;
                }
                return total;
            }
            catch (Exception ex)
            {
                // um erro na correcao nao derruba a exportacao
                est.Erro = ex.GetType().Name + ": " + ex.Message + PdfGravacaoSegura.Situacao(ex);
                return 0;
            }
            finally
            {
                // ApagarTemporario receives null once the swap has succeeded; it is still called
                // after a failure so a leftover temporary file is removed.
                PdfGravacaoSegura.ApagarTemporario(temporario);
                _Diario(diario ?? PdfNegritoBahnschrift.CaminhoDiario, caminhoPdf, est, gravado);
            }
        }

        private static Int32 _CorrigirPagina(PdfPage page, _Estat est)
        {
            // página já corrigida antes: não é tocada de novo
            try
            {
                // The mark makes repeated runs idempotent; an error while reading it is treated as
                // if the mark were absent.
                if (page.Elements.ContainsKey(MarcaJaCorrigida))
                {
                    est.PaginasJaCorrigidas++;
                    return 0;
                }
            }
            catch { /* sem a marca, segue */ }

            var imagens = new List<_Img>();
            var fills = new List<_Fill>();
            // imagens declaradas em /Resources/XObject da página
            var dics = _DicionariosDeImagem(page);
            var nomesImagem = new Dictionary<string, Boolean>(StringComparer.Ordinal);
            foreach (var n in dics.Keys)
                nomesImagem[n] = true;
            // A page with no image XObjects cannot have anything to repair, so the content stream
            // is never parsed for it.
            if (nomesImagem.Count == 0)
                return 0;

            CSequence seq;
            try
            {
                seq = ContentReader.ReadContent(page);
            }
            catch
            {
                return 0;
            }

            var ctm = new double[] { 1, 0, 0, 1, 0, 0 };
            var pilha = new Stack<double[]>();
            var caminho = new List<double[]>();
            var ordem = 0;

            _gsVarredura = _GsTransparentes(page);
            _Varrer(seq, nomesImagem, imagens, fills, ref ctm, pilha, caminho, ref ordem);
            est.Imagens += imagens.Count;

            if (imagens.Count == 0)
                return 0;

            // 1o passe: imagem coberta por um preenchimento opaco desenhado depois dela
            double areaPagina = Math.Abs(page.Width.Point * page.Height.Point);

            var cobertas = new List<_Img>();
            foreach (var img in imagens)
            {
                var ai = img.Caixa.Area;
                if (ai <= 0)
                    continue;
                // imagem grande demais em relação à página: não é tratada
                if (areaPagina > 0 && ai / areaPagina > AreaMaximaDaPagina)
                    continue;
                // ladrilho: imagem dentro de uma marca /image, fica de fora
                if (img.Ladrilho)
                {
                    est.LadrilhosIgnorados++;
                    continue;
                }
                // retângulo opaco desenhado depois, cobrindo quase toda a imagem
                foreach (var fill in fills)
                {
                    // Ordem increases by one for every operator, so only fills painted after the
                    // image can hide it.
                    if (fill.Ordem <= img.Ordem)
                        continue;
                    // Fills inside a graphics state with reduced opacity are treated as
                    // see-through. Opacidade drops below 1 once a gs selects a transparent
                    // graphics state, and q/Q save and restore it.
                    if (fill.Opacidade < 0.99)
                        continue;
                    // Example: a 100x100 image with a fill overlapping 95x100 gives 0.95, which
                    // meets the 0.90 threshold.
                    if (img.Caixa.Intersecao(fill.Caixa) / ai >= CoberturaMinima)
                    {
                        cobertas.Add(img);
                        est.CobertasPorFill++;
                        break;
                    }
                }
            }

            // 2o passe: a cobertura é outra imagem, de painel liso
            byte[] original;
            var insercoes = _CoberturasPorImagem(page, dics, cobertas, areaPagina, est, out original);

            if (cobertas.Count == 0 && insercoes.Count == 0)
                return 0;

            // redesenha cada imagem coberta no fim do conteúdo, por cima do que a tapa, com a
            // mesma matriz: o posicionamento e o tamanho dela não mudam
            var texto = new StringBuilder();
            // The leading newline keeps the appended operators from fusing with the last token of
            // the existing content.
            texto.Append('\n');
            // fecha os estados de gráfico que a página deixou abertos, para que o cm novo não se
            // acumule em cima da matriz atual
            for (var i = 0; i < pilha.Count; i++)
                texto.Append("Q\n");
            foreach (var img in cobertas)
            {
                // o desenho do Do é a imagem fonte (0..1) pela matriz atual: basta a ctm da imagem
                texto.Append("q\n");
                texto.Append(_N(img.Ctm[0])).Append(' ').Append(_N(img.Ctm[1])).Append(' ')
                     .Append(_N(img.Ctm[2])).Append(' ').Append(_N(img.Ctm[3])).Append(' ')
                     .Append(_N(img.Ctm[4])).Append(' ').Append(_N(img.Ctm[5])).Append(" cm\n");
                texto.Append('/').Append(img.Nome).Append(" Do\n");
                // restaura o estado
                texto.Append("Q\n");
            }
            var extra = Encoding.ASCII.GetBytes(texto.ToString());

            var coberturasAceitas = 0;
            foreach (var ins in insercoes)
                coberturasAceitas += ins.Imagens.Count;

            // insercoes: as imagens entram logo depois da cobertura, no conteudo original; as do
            // 1o passe vao ao final do mesmo conteudo
            if (insercoes.Count > 0 && original != null)
            {
                var novo = _Inserir(original, insercoes, cobertas.Count > 0 ? extra : null);
                if (_GravarConteudo(page, novo))
                {
                    // marca a página como corrigida
                    try { page.Elements.SetBoolean(MarcaJaCorrigida, true); }
                    catch { }
                    return cobertas.Count + coberturasAceitas;
                }
                // a escrita da restauracao falhou: as coberturas ficam de fora desta pagina
                est.CobertasPorImagem -= coberturasAceitas;
                est.FalhasGravacao += coberturasAceitas;
                if (cobertas.Count == 0)
                    return 0;
            }

            // This merges the content into a single Flate stream. If the content cannot be read,
            // the redraw goes into a new content stream appended to the page.
            if (!_SubstituirConteudo(page, extra))
            {
                page.Contents.AppendContent().CreateStream(extra);
            }
            try { page.Elements.SetBoolean(MarcaJaCorrigida, true); }
            catch { }
            return cobertas.Count;
        }

        // junta o conteudo da pagina com o acrescimo e grava tudo num so conteudo
        private static Boolean _SubstituirConteudo(PdfPage page, Byte[] extra)
        {
            try
            {
                var dados = _LerConteudo(page);
                if (dados == null)
                    return false;
                var novo = new Byte[dados.Length + extra.Length];
                Buffer.BlockCopy(dados, 0, novo, 0, dados.Length);
                Buffer.BlockCopy(extra, 0, novo, dados.Length, extra.Length);
                return _GravarConteudo(page, novo);
            }
            catch
            {
                return false;
            }
        }

        // conteudo da pagina decodificado, com os fluxos em sequencia; nulo se algum filtro nao for Flate
        private static Byte[] _LerConteudo(PdfPage page)
        {
            try
            {
                var conteudos = page.Contents;
                var ms = new MemoryStream();
                for (var i = 0; i < conteudos.Elements.Count; i++)
                {
                    var item = conteudos.Elements[i];
                    var rf = item as PdfReference;
                    // Content entries may be references or inline dictionaries; any entry without
                    // a stream makes the whole read fail instead of dropping part of the page.
                    var dic = (rf != null ? rf.Value : item) as PdfDictionary;
                    if (dic == null || dic.Stream == null)
                        return null;
                    var filtro = PdfNegritoBahnschrift._FiltroDe(dic);
                    if (filtro != null && filtro != "/FlateDecode")
                        return null;
                    var bytes = dic.Stream.UnfilteredValue;
                    if (bytes == null)
                        return null;
                    ms.Write(bytes, 0, bytes.Length);
                    // A newline between streams stops the last token of one stream from joining
                    // the first token of the next.
                    ms.WriteByte((byte)'\n');
                }
                return ms.ToArray();
            }
            catch
            {
                return null;
            }
        }

        // troca o conteudo da pagina por um unico fluxo comprimido
        private static Boolean _GravarConteudo(PdfPage page, Byte[] novo)
        {
            try
            {
                var comprimido = PdfNegritoBahnschrift._Zlib(novo);
                if (comprimido == null)
                    return false;
                var conteudos = page.Contents;
                // All previous content streams are dropped, so novo must already hold the complete
                // page content.
                conteudos.Elements.Clear();
                var conteudo = conteudos.AppendContent();
                conteudo.CreateStream(comprimido);
                conteudo.Elements.SetName("/Filter", "/FlateDecode");
                return true;
            }
            catch
            {
                return false;
            }
        }

        // percorre o conteudo da pagina acumulando as imagens desenhadas e os preenchimentos
        private static void _Varrer(CSequence seq, Dictionary<string, Boolean> nomesImagem, List<_Img> imagens,
            List<_Fill> fills, ref double[] ctm, Stack<double[]> pilha, List<double[]> caminho, ref Int32 ordem)
        {
            var opacidade = 1d;
            var opacPilha = new Stack<double>();
            var tags = new List<string>();

            foreach (CObject obj in seq)
            {
                var op = obj as COperator;
                if (op == null)
                    continue;
                var nome = op.OpCode != null ? op.OpCode.Name : null;
                if (String.IsNullOrEmpty(nome))
                    continue;
                // Ordem counts only operators with a name, giving fills and images a shared
                // sequence to compare paint order.
                ordem++;
                switch (nome)
                {
                case "q":
                    // The matrix is cloned because cm replaces ctm with a new array, so the saved
                    // copy must not be shared.
                    pilha.Push((double[])ctm.Clone());
                    opacPilha.Push(opacidade);
                    break;
                case "Q":
                    // An unbalanced Q is ignored instead of emptying the stack.
                    if (pilha.Count > 0) ctm = pilha.Pop();
                    if (opacPilha.Count > 0) opacidade = opacPilha.Pop();
                    break;
                case "cm":
                {
                    var n = _Nums(op, 6);
                    if (n != null) ctm = _Mul(n, ctm);
                    break;
                }
                case "gs":
                {
                    var gs = _PrimeiroNome(op);
                    if (gs != null && _gsVarredura != null && _gsVarredura.Contains(gs))
                        opacidade = 0d;
                    break;
                }
                case "m":
                case "l":
                {
                    var n = _Nums(op, 2);
                    if (n != null) caminho.Add(_Ponto(ctm, n[0], n[1]));
                    break;
                }
                case "c":
                case "v":
                case "y":
                {
                    var todos = _Todos(op);
                    for (var k = 0; k + 1 < todos.Count; k += 2)
                        caminho.Add(_Ponto(ctm, todos[k], todos[k + 1]));
                    break;
                }
                case "re":
                {
                    var n = _Nums(op, 4);
                    if (n == null) break;
                    double x = n[0], y = n[1], w = n[2], h = n[3];
                    caminho.Add(_Ponto(ctm, x, y));
                    caminho.Add(_Ponto(ctm, x + w, y));
                    caminho.Add(_Ponto(ctm, x + w, y + h));
                    caminho.Add(_Ponto(ctm, x, y + h));
                    break;
                }
                case "f":
                case "F":
                case "B":
                case "b":
                case "f*":
                case "B*":
                case "b*":
                    // A fill closes the current path into one bounding box, whatever its shape.
                    // Stroke-only and no-op painting operators discard the path.
                    if (caminho.Count > 0)
                        fills.Add(new _Fill { Ordem = ordem, Caixa = _Caixa(caminho), Opacidade = opacidade });
                    caminho.Clear();
                    break;
                case "S":
                case "s":
                case "n":
                    caminho.Clear();
                    break;
                case "BMC":
                case "BDC":
                    tags.Add(_PrimeiroNome(op));
                    break;
                case "EMC":
                    if (tags.Count > 0) tags.RemoveAt(tags.Count - 1);
                    break;
                case "Do":
                {
                    var img = _PrimeiroNome(op);
                    if (img == null || !nomesImagem.ContainsKey(img)) break;
                    imagens.Add(new _Img {
                        Ordem = ordem, Nome = img,
                        Ladrilho = tags.Count > 0 && tags[tags.Count - 1] == "image",
                        Ctm = (double[])ctm.Clone(),
                        Caixa = _Caixa(new List<double[]> {
                            _Ponto(ctm, 0, 0), _Ponto(ctm, 1, 0), _Ponto(ctm, 1, 1), _Ponto(ctm, 0, 1) }),
                    });
                    break;
                }
                }
            }
        }

        // dicionarios das imagens em /Resources/XObject, pelo nome sem a barra
        private static Dictionary<string, PdfDictionary> _DicionariosDeImagem(PdfPage page)
        {
            var r = new Dictionary<string, PdfDictionary>(StringComparer.Ordinal);
            try
            {
                var res = page.Elements.GetDictionary("/Resources");
                if (res == null) return r;
                var xobj = res.Elements.GetDictionary("/XObject");
                if (xobj == null) return r;
                foreach (var nome in xobj.Elements.Keys)
                {
                    try
                    {
                        var d = xobj.Elements.GetDictionary(nome);
                        if (d == null) continue;
                        if (d.Elements.GetName("/Subtype") == "/Image")
                            r[nome.TrimStart('/')] = d;
                    }
                    catch { }
                }
            }
            catch { }
            return r;
        }

        // =====================================================================================
        // 2o passe: imagem coberta por outra imagem do mesmo elemento etiquetado, cuja area
        // sobre ela e um painel liso e opaco. A imagem coberta e redesenhada logo depois da
        // cobertura, com a matriz dela.
        // =====================================================================================

        // pixels decodificados de uma imagem, lidos em _PainelLisoSobre
        private sealed class _Pixels
        {
            public Int32 W, H, Canais;
            public Byte[] Cor;          // decodificados: W x H x Canais, por linha
            public Int32 AW, AH;        // /SMask em grade propria
            public Byte[] Alfa;         // uma amostra por pixel da mascara; 255 = opaco
        }

        private sealed class _Insercao
        {
            public Int32 Posicao;
            public List<_ImgT> Imagens = new List<_ImgT>();
            public Double[] Ctm;        // matriz com que o conteudo da pagina esta no ponto de insercao
        }

        // uma imagem desenhada pela pagina, com a posicao dela no conteudo
        private sealed class _ImgT
        {
            public Int32 Idx;
            public String Nome;
            public Double[] Ctm;
            public _Rect Caixa;
            public String Elemento;      // identificador da tag de conteudo em que esta aninhada
            public Boolean Transparente;
            public Int32 FimInsercao;    // ponto do conteudo em que a redesenhada pode entrar, e
            public Double[] CtmInsercao; // a matriz em vigor nesse ponto
        }

        // percorre os operadores da pagina e devolve, para cada imagem, a matriz, o elemento
        // etiquetado em que esta e o ponto do conteudo logo depois dela
        private static List<_ImgT> _ImagensComPosicao(List<PdfNegritoBahnschrift.Tokenizador.Op> ops,
            Dictionary<string, PdfDictionary> dics, HashSet<string> gsTransparentes)
        {
            var r = new List<_ImgT>();
            var m = new double[] { 1, 0, 0, 1, 0, 0 };
            var pilha = new Stack<double[]>();
            var transparente = false;
            var transpPilha = new Stack<bool>();
            var tags = new List<string>();            // BMC/BDC aninhados

            for (var i = 0; i < ops.Count; i++)
            {
                var op = ops[i];
                switch (op.Nome)
                {
                case "q":
                    pilha.Push((double[])m.Clone());
                    transpPilha.Push(transparente);
                    break;
                case "Q":
                    if (pilha.Count > 0) m = pilha.Pop();
                    if (transpPilha.Count > 0) transparente = transpPilha.Pop();
                    break;
                case "cm":
                {
                    var n = _NumsT(op, 6);
                    if (n != null) m = _Mul(n, m);
                    break;
                }
                case "gs":
                {
                    var nome = op.Operandos.Count > 0 ? op.Operandos[op.Operandos.Count - 1].Texto : null;
                    if (!String.IsNullOrEmpty(nome) && nome[0] == '/' && gsTransparentes.Contains(nome.Substring(1)))
                        transparente = true;
                    break;
                }
                case "BMC":
                case "BDC":
                    tags.Add(op.Operandos.Count > 0 ? op.Operandos[0].Texto : "");
                    break;
                case "EMC":
                    if (tags.Count > 0) tags.RemoveAt(tags.Count - 1);
                    break;
                case "Do":
                {
                    if (op.Operandos.Count == 0) break;
                    var nome = op.Operandos[op.Operandos.Count - 1].Texto;
                    if (String.IsNullOrEmpty(nome) || nome[0] != '/') break;
                    nome = nome.Substring(1);
                    if (!dics.ContainsKey(nome)) break;
                    var it = new _ImgT {
                        Idx = i, Nome = nome, Ctm = (double[])m.Clone(),
                        Elemento = _ElementoAtual(tags), Transparente = transparente,
                        FimInsercao = op.Fim, CtmInsercao = (double[])m.Clone(),
                        Caixa = _Caixa(new List<double[]> {
                            _Ponto(m, 0, 0), _Ponto(m, 1, 0), _Ponto(m, 1, 1), _Ponto(m, 0, 1) }),
                    };
                    // imagem seguida de Q: a insercao vai depois desse Q, com a matriz restaurada
                    if (i + 1 < ops.Count && ops[i + 1].Nome == "Q" && pilha.Count > 0)
                    {
                        it.FimInsercao = ops[i + 1].Fim;
                        it.CtmInsercao = (double[])pilha.Peek().Clone();
                    }
                    r.Add(it);
                    break;
                }
                }
            }
            return r;
        }

        // conjunto de estados graficos que nao pintam opaco sempre: /ca abaixo de 1, /BM diferente
        // de Normal ou /SMask diferente de /None; estado ilegivel conta como transparente
        private static HashSet<String> _GsTransparentes(PdfPage page)
        {
            var r = new HashSet<String>(StringComparer.Ordinal);
            try
            {
                var res = page.Elements.GetDictionary("/Resources");
                var extg = res == null ? null : res.Elements.GetDictionary("/ExtGState");
                if (extg == null) return r;
                foreach (var nome in extg.Elements.Keys)
                {
                    try
                    {
                        var g = extg.Elements.GetDictionary(nome);
                        if (g == null) continue;
                        var transp = false;
                        // A /ca at or below 0.99 counts as transparent, and so does any blend mode
                        // other than Normal or Compatible. An ExtGState that throws while being
                        // read is added as transparent.
                        if (g.Elements.ContainsKey("/ca") && g.Elements.GetReal("/ca") < 0.99)
                            transp = true;
                        if (g.Elements.ContainsKey("/BM"))
                        {
                            var bm = g.Elements.GetName("/BM");
                            if (!String.IsNullOrEmpty(bm) && bm != "/Normal" && bm != "/Compatible")
                                transp = true;
                        }
                        if (g.Elements.ContainsKey("/SMask"))
                        {
                            var sm = g.Elements["/SMask"] as PdfName;
                            // A /SMask given as a dictionary or reference, and not the name /None,
                            // counts as transparent.
                            if (sm == null || sm.Value != "/None")
                                transp = true;
                        }
                        if (transp) r.Add(nome.TrimStart('/'));
                    }
                    catch { r.Add(nome.TrimStart('/')); }
                }
            }
            catch { }
            return r;
        }

        // para cada imagem, procura as imagens desenhadas depois dela que a cobrem quase inteira,
        // no mesmo elemento etiquetado, e cuja area sobre ela e painel liso e opaco. A imagem
        // coberta, se nao for transparente nem mascara, e redesenhada logo depois da cobertura
        private static List<_Insercao> _CoberturasPorImagem(PdfPage page, Dictionary<string, PdfDictionary> dics,
            List<_Img> jaCobertas, double areaPagina, _Estat est, out Byte[] dados)
        {
            dados = null;
            var ins = new List<_Insercao>();
            try
            {
                if (dics.Count < 2)
                    return ins;
                var dadosPagina = _LerConteudo(page);
                if (dadosPagina == null)
                {
                    est.PaginasSemLeitura++;
                    return ins;
                }
                var ops = PdfNegritoBahnschrift.Tokenizador.Operadores(dadosPagina);
                if (ops == null)
                {
                    est.PaginasSemLeitura++;
                    return ins;
                }
                var imgs = _ImagensComPosicao(ops, dics, _GsTransparentes(page));
                if (imgs.Count < 2)
                    return ins;
                var opaca = new HashSet<String>(StringComparer.Ordinal);
                foreach (var img in jaCobertas)
                    opaca.Add(_Chave(img.Nome, img.Ctm));

                // decodificacao das imagens, feita uma vez por imagem
                var pixels = new Dictionary<String, _Pixels>(StringComparer.Ordinal);
                // imagens que servem de painel liso
                var painelLiso = new HashSet<Int32>();
                var decididas = new List<KeyValuePair<_ImgT, _ImgT>>();   // alvo, cobertura
                foreach (var alvo in imgs)
                {
                    var ai = alvo.Caixa.Area;
                    if (ai <= 0 || alvo.Elemento == null)
                        continue;
                    if (areaPagina > 0 && ai / areaPagina > AreaMaximaDaPagina)
                        continue;
                    // ja coberta no 1o passe: nao e redesenhada de novo aqui
                    var jaCoberto = opaca.Contains(_Chave(alvo.Nome, alvo.Ctm));
                    _ImgT cov = null;
                    foreach (var img in imgs)
                    {
                        // Only images painted later, and with a different name, can cover the
                        // target; repeated draws of the same image never count as covering it.
                        if (img.Idx <= alvo.Idx || img.Nome == alvo.Nome)
                            continue;
                        if (alvo.Caixa.Intersecao(img.Caixa) / ai < CoberturaMinima)
                            continue;
                        // outro elemento etiquetado: nao conta como cobertura
                        if (!String.Equals(img.Elemento, alvo.Elemento, StringComparison.Ordinal))
                        {
                            if (!jaCoberto) est.ParesOutroElemento++;
                            continue;
                        }
                        // cobertura transparente nao conta; opaca conta so se for painel liso
                        var liso = img.Transparente ? 0 : _Inversa(img.CtmInsercao) == null
                            ? -1
                            : _PainelLisoSobre(img, alvo.Caixa, dics, pixels);
                        // The loop does not stop at the first match, so cov ends up as the last
                        // qualifying cover in paint order, and every cover that qualifies is
                        // recorded as a flat panel.
                        if (liso == 1)
                        {
                            cov = img;
                            painelLiso.Add(img.Idx);
                        }
                        else if (!jaCoberto)
                        {
                            // opaca e com conteudo: cobertura real de desenho
                            if (liso == 0) est.ParesComConteudo++;
                            else est.ParesNaoLidos++;
                        }
                    }
                    // Targets already handled by the first pass are still scanned, so their covers
                    // are registered as panels, but they are not queued a second time.
                    if (cov == null || jaCoberto)
                        continue;
                    // a imagem a restaurar nao pode ser transparente nem mascara de imagem
                    var mascara = dics.TryGetValue(alvo.Nome, out var dm) && dm.Elements.ContainsKey("/ImageMask")
                        && dm.Elements.GetBoolean("/ImageMask");
                    if (alvo.Transparente || mascara)
                    {
                        est.AlvosPulados++;
                        continue;
                    }
                    decididas.Add(new KeyValuePair<_ImgT, _ImgT>(alvo, cov));
                }

                // agrupa as imagens a redesenhar pela cobertura depois da qual entram
                var fundosAntes = new Dictionary<int, _Insercao>();
                var redesenhadas = 0;
                foreach (var pv in decididas)
                {
                    // An image that is itself a flat panel over another image is never redrawn, or
                    // it would hide the image just restored beneath it.
                    if (painelLiso.Contains(pv.Key.Idx))
                    {
                        // a propria imagem e um painel liso de outra: nao e redesenhada
                        est.PaineisNaoRedesenhados++;
                        continue;
                    }
                    _Insercao ins0;
                    // Images hidden by the same cover share one insertion placed at that cover's
                    // end position.
                    if (!fundosAntes.TryGetValue(pv.Value.Idx, out ins0))
                    {
                        ins0 = new _Insercao { Posicao = pv.Value.FimInsercao, Ctm = pv.Value.CtmInsercao };
                        fundosAntes[pv.Value.Idx] = ins0;
                    }
                    ins0.Imagens.Add(pv.Key);
                    redesenhadas++;
                }

                // painel liso coberto no 1o passe tambem nao e redesenhado
                if (painelLiso.Count > 0)
                {
                    var chavesPaineis = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var t in imgs)
                        if (painelLiso.Contains(t.Idx))
                            chavesPaineis.Add(_Chave(t.Nome, t.Ctm));
                    var antes = jaCobertas.Count;
                    // The key rounds matrix entries to three decimals, so images from the two
                    // scans match even when numbers are parsed slightly differently.
                    jaCobertas.RemoveAll(j => chavesPaineis.Contains(_Chave(j.Nome, j.Ctm)));
                    est.CobertasPorFill -= antes - jaCobertas.Count;
                    est.PaineisNaoRedesenhados += antes - jaCobertas.Count;
                }

                foreach (var pv in fundosAntes.Values)
                    ins.Add(pv);
                if (ins.Count > 0)
                    dados = dadosPagina;
                est.CobertasPorImagem += redesenhadas;
            }
            catch
            {
                ins.Clear();
                dados = null;
            }
            return ins;
        }

        // -1: nao foi possivel ler; 0: a area da cobertura sobre o alvo nao e opaca ou tem
        // conteudo; 1: a area e opaca e painel liso
        private static Int32 _PainelLisoSobre(_ImgT cov, _Rect alvo, Dictionary<string, PdfDictionary> dics,
            Dictionary<string, _Pixels> cache)
        {
            try
            {
                var a = cov.Ctm[0];
                var b = cov.Ctm[1];
                var c = cov.Ctm[2];
                var d = cov.Ctm[3];
                var e = cov.Ctm[4];
                var f = cov.Ctm[5];
                // Only axis-aligned matrices let the target box map back to a pixel rectangle by
                // dividing each axis separately.
                var escala = Math.Max(Math.Abs(a), Math.Abs(d));
                // so matriz sem rotacao nem cisalhamento
                if (Math.Abs(a) <= 1e-9 || Math.Abs(d) <= 1e-9)
                    return -1;
                if (Math.Abs(b) > 1e-6 * escala || Math.Abs(c) > 1e-6 * escala)
                    return -1;

                _Pixels px;
                if (!cache.TryGetValue(cov.Nome, out px))
                {
                    PdfDictionary dic;
                    px = dics.TryGetValue(cov.Nome, out dic) ? _Decodificar(dic) : null;
                    cache[cov.Nome] = px;
                }
                if (px == null)
                    return -1;

                // area do alvo nas coordenadas da imagem (0..1)
                var u0 = (alvo.X0 - e) / a;
                var u1 = (alvo.X1 - e) / a;
                var v0 = (alvo.Y0 - f) / d;
                var v1 = (alvo.Y1 - f) / d;
                var uMin = Math.Max(0d, Math.Min(u0, u1));
                var uMax = Math.Min(1d, Math.Max(u0, u1));
                var vMin = Math.Max(0d, Math.Min(v0, v1));
                var vMax = Math.Min(1d, Math.Max(v0, v1));
                if (uMax <= uMin || vMax <= vMin)
                    return -1;

                // em pixels; a imagem tem a linha 0 em cima
                var x0 = Math.Max(0, (int)Math.Floor(uMin * px.W));
                var x1 = Math.Min(px.W, (int)Math.Ceiling(uMax * px.W));
                var y0 = Math.Max(0, (int)Math.Floor((1d - vMax) * px.H));
                var y1 = Math.Min(px.H, (int)Math.Ceiling((1d - vMin) * px.H));
                var total = (long)(x1 - x0) * (y1 - y0);
                if (total <= 0)
                    return -1;
                // The step grows with the square root so that about AmostrasMaximas pixels are
                // sampled at most. Example: 4,000,000 pixels give a step of 2, sampling about
                // 1,000,000.
                var passo = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(total / (double)AmostrasMaximas)));

                // a mascara de transparencia precisa ser opaca na area
                if (px.Alfa != null)
                {
                    var amostras = 0;
                    var opacos = 0;
                    for (var y = y0; y < y1; y += passo)
                    {
                        // The soft mask can have its own size, so each colour pixel is scaled to
                        // the nearest mask pixel.
                        var ay = Math.Min(px.AH - 1, (int)((long)y * px.AH / px.H));
                        for (var x = x0; x < x1; x += passo)
                        {
                            var ax = Math.Min(px.AW - 1, (int)((long)x * px.AW / px.W));
                            amostras++;
                            if (px.Alfa[ay * px.AW + ax] >= AlfaOpacoMinimo)
                                opacos++;
                        }
                    }
                    if (amostras == 0 || (double)opacos / amostras < FracaoOpacaMinima)
                        return 0;
                }

                // cor dominante: mediana de cada canal
                var canais = px.Canais;
                var histograma = new int[canais * 256];
                var contados = 0;
                for (var y = y0; y < y1; y += passo)
                {
                    for (var x = x0; x < x1; x += passo)
                    {
                        var p = (y * px.W + x) * canais;
                        for (var k = 0; k < canais; k++)
                            histograma[k * 256 + px.Cor[p + k]]++;
                        contados++;
                    }
                }
                if (contados == 0)
                    return -1;

                var mediana = new int[canais];
                // Example: 5 samples give a half of 3, so the median is the first value at which
                // the running count reaches 3.
                var metade = (contados + 1) / 2;
                for (var k = 0; k < canais; k++)
                {
                    var acumulado = 0;
                    for (var valor = 0; valor < 256; valor++)
                    {
                        acumulado += histograma[k * 256 + valor];
                        if (acumulado >= metade)
                        {
                            mediana[k] = valor;
                            break;
                        }
                    }
                }

                // fracao dos pixels proximos da cor dominante
                var lisos = 0;
                for (var y = y0; y < y1; y += passo)
                {
                    for (var x = x0; x < x1; x += passo)
                    {
                        var p = (y * px.W + x) * canais;
                        var perto = true;
                        for (var k = 0; k < canais && perto; k++)
                            perto = Math.Abs(px.Cor[p + k] - mediana[k]) <= ToleranciaLiso;
                        if (perto)
                            lisos++;
                    }
                }
                return (double)lisos / contados >= FracaoLisaMinima ? 1 : 0;
            }
            catch
            {
                return -1;
            }
        }

        // decodifica a imagem e, se houver, a /SMask; nulo quando a imagem nao se le com seguranca
        private static _Pixels _Decodificar(PdfDictionary d)
        {
            try
            {
                // Images with colour-key masks, Decode arrays, or stencil masks are rejected,
                // because their stored samples would not match the painted colours.
                if (d.Elements.ContainsKey("/Mask") || d.Elements.ContainsKey("/Decode"))
                    return null;
                if (d.Elements.ContainsKey("/ImageMask") && d.Elements.GetBoolean("/ImageMask"))
                    return null;
                Int32 w, h, canais;
                var cor = _LerCanais(d, out w, out h, out canais);
                if (cor == null)
                    return null;
                var px = new _Pixels { W = w, H = h, Canais = canais, Cor = cor };
                var smask = d.Elements.GetDictionary("/SMask");
                if (smask != null)
                {
                    Int32 aw, ah, ac;
                    var alfa = _LerCanais(smask, out aw, out ah, out ac);
                    // The soft mask must be single-channel, which matches the one-byte-per-pixel
                    // indexing of Alfa.
                    if (alfa == null || ac != 1)
                        return null;
                    px.AW = aw;
                    px.AH = ah;
                    px.Alfa = alfa;
                }
                return px;
            }
            catch
            {
                return null;
            }
        }

        // amostras de 8 bits da imagem, por linha; so Flate sem parametros ou JPEG, cinza ou RGB
        private static Byte[] _LerCanais(PdfDictionary d, out Int32 w, out Int32 h, out Int32 canais)
        {
            w = d.Elements.GetInteger("/Width");
            h = d.Elements.GetInteger("/Height");
            canais = _CanaisDoEspaco(d);
            // The 40 million pixel cap keeps the decode buffers bounded; the product is computed
            // as long to avoid int overflow.
            if (w <= 0 || h <= 0 || (long)w * h > 40000000L)
                return null;
            if (canais != 1 && canais != 3)
                return null;
            if (d.Stream == null)
                return null;
            var filtro = PdfNegritoBahnschrift._FiltroDe(d);
            if (filtro == "/DCTDecode")
                return _Jpeg(d.Stream.Value, w, h, canais);
            if (filtro != null && filtro != "/FlateDecode")
                return null;
            if (d.Elements.GetInteger("/BitsPerComponent") != 8)
                return null;
            if (d.Elements.ContainsKey("/DecodeParms"))
                return null;
            var bytes = d.Stream.UnfilteredValue;
            // The Flate data must hold at least w*h*canais bytes; since BitsPerComponent is 8 and
            // there are no DecodeParms, each row has no padding or predictor.
            if (bytes == null || bytes.Length < (long)w * h * canais)
                return null;
            return bytes;
        }

        // 1 para cinza, 3 para RGB (direto ou ICCBased), 0 para os demais
        private static Int32 _CanaisDoEspaco(PdfDictionary d)
        {
            var item = d.Elements["/ColorSpace"];
            var rf = item as PdfReference;
            if (rf != null)
                item = rf.Value;
            var nome = item as PdfName;
            if (nome != null)
            {
                if (nome.Value == "/DeviceGray")
                    return 1;
                if (nome.Value == "/DeviceRGB")
                    return 3;
                return 0;
            }
            var arr = item as PdfArray;
            if (arr != null && arr.Elements.Count >= 2)
            {
                var tipo = arr.Elements[0] as PdfName;
                if (tipo != null && tipo.Value == "/ICCBased")
                {
                    var perfil = arr.Elements[1];
                    var rfPerfil = perfil as PdfReference;
                    var dicPerfil = (rfPerfil != null ? rfPerfil.Value : perfil) as PdfDictionary;
                    if (dicPerfil != null)
                    {
                        var n = dicPerfil.Elements.GetInteger("/N");
                        if (n == 1 || n == 3)
                            return n;
                    }
                }
            }
            return 0;
        }

        private static Byte[] _Jpeg(Byte[] cru, Int32 w, Int32 h, Int32 canais)
        {
            if (cru == null || cru.Length < 4)
                return null;
            using (var ms = new MemoryStream(cru))
            {
                var decoder = BitmapDecoder.Create(ms,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad);
                if (decoder.Frames.Count == 0)
                    return null;
                BitmapSource fonte = decoder.Frames[0];
                // JPEG dimensions must equal /Width and /Height, because the pixel indexing relies
                // on them.
                if (fonte.PixelWidth != w || fonte.PixelHeight != h)
                    return null;
                var formato = canais == 1 ? System.Windows.Media.PixelFormats.Gray8 : System.Windows.Media.PixelFormats.Rgb24;
                // Converting to Gray8 or Rgb24 gives exactly canais bytes per pixel, matching the
                // Flate layout.
                if (fonte.Format != formato)
                    fonte = new FormatConvertedBitmap(fonte, formato, null, 0d);
                var stride = w * canais;
                var bytes = new Byte[stride * h];
                fonte.CopyPixels(bytes, stride, 0);
                return bytes;
            }
        }

        // copia o conteudo original e acrescenta o redesenho em cada ponto de insercao
        private static Byte[] _Inserir(Byte[] dados, List<_Insercao> insercoes, Byte[] extraFim)
        {
            // Insertion points must be written in ascending order, because the copy advances a
            // single cursor through the original bytes. Clamping each position to at least the
            // previous one and at most the data length keeps every write length non-negative.
            insercoes.Sort((x, y) => x.Posicao.CompareTo(y.Posicao));
            var ms = new MemoryStream();
            var ultimo = 0;
            foreach (var ins in insercoes)
            {
                // Several insertions may share a byte position; each one copies nothing and only
                // appends its redraw text.
                var pos = Math.Max(ultimo, Math.Min(ins.Posicao, dados.Length));
                ms.Write(dados, ultimo, pos - ultimo);
                var texto = Encoding.ASCII.GetBytes(_TextoRedesenho(ins));
                ms.Write(texto, 0, texto.Length);
                ultimo = pos;
            }
            ms.Write(dados, ultimo, dados.Length - ultimo);
            if (extraFim != null)
                ms.Write(extraFim, 0, extraFim.Length);
            return ms.ToArray();
        }

        // operadores que redesenham as imagens da insercao, levando a matriz delas a matriz em
        // vigor no ponto de insercao
        private static String _TextoRedesenho(_Insercao ins)
        {
            // The redraw runs where the page's matrix is ins.Ctm, so the image matrix is first
            // multiplied by the inverse of that matrix to land in the same place. If ins.Ctm is
            // singular, the image matrix is emitted unchanged.
            var inversa = _Inversa(ins.Ctm);
            var texto = new StringBuilder();
            texto.Append('\n');
            // Images are redrawn in their original paint order, so one redrawn image covers
            // another just as it did before.
            ins.Imagens.Sort((x, y) => x.Idx.CompareTo(y.Idx));
            foreach (var img in ins.Imagens)
            {
                // Example: image matrix 200 0 0 100 50 60 with insertion matrix 2 0 0 2 0 0 gives
                // 100 0 0 50 25 30, which the surrounding matrix scales back to the original box.
                var m = inversa != null ? _Mul(img.Ctm, inversa) : img.Ctm;
                texto.Append("q\n");
                texto.Append(_N10(m[0])).Append(' ').Append(_N10(m[1])).Append(' ')
                     .Append(_N10(m[2])).Append(' ').Append(_N10(m[3])).Append(' ')
                     .Append(_N10(m[4])).Append(' ').Append(_N10(m[5])).Append(" cm\n");
                texto.Append('/').Append(img.Nome).Append(" Do\n");
                texto.Append("Q\n");
            }
            return texto.ToString();
        }

        private static String _N10(double v)
        {
            return v.ToString("0.##########", CultureInfo.InvariantCulture);
        }

        private static double[] _Inversa(double[] m)
        {
            if (m == null)
                return null;
            // A determinant below 1e-12 is treated as singular and yields null.
            var det = m[0] * m[3] - m[1] * m[2];
            if (Math.Abs(det) < 1e-12)
                return null;
            return new double[] {
                m[3] / det, -m[1] / det, -m[2] / det, m[0] / det,
                (m[2] * m[5] - m[3] * m[4]) / det, (m[1] * m[4] - m[0] * m[5]) / det };
        }

        // os ultimos n operandos numericos do operador
        private static double[] _NumsT(PdfNegritoBahnschrift.Tokenizador.Op op, Int32 n)
        {
            var nums = new List<double>();
            foreach (var v in op.Operandos)
            {
                if (v.Tipo == PdfNegritoBahnschrift.Tokenizador.Tipo.Numero)
                    nums.Add(v.Numero);
            }
            if (nums.Count < n)
                return null;
            var r = new double[n];
            for (var i = 0; i < n; i++)
                r[i] = nums[nums.Count - n + i];
            return r;
        }

        // a tag /Element... mais interna aberta, ou nulo
        private static String _ElementoAtual(List<string> tags)
        {
            for (var i = tags.Count - 1; i >= 0; i--)
            {
                // Only the innermost open tag whose name starts with /Element identifies the
                // element; images outside any such tag have a null element and are skipped as
                // targets.
                if (tags[i] != null && tags[i].StartsWith("/Element", StringComparison.Ordinal))
                    return tags[i];
            }
            return null;
        }

        private static String _Chave(string nome, double[] m)
        {
            var sb = new StringBuilder(nome);
            foreach (var v in m)
                sb.Append('|').Append(v.ToString("0.###", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static void _Diario(string caminho, string arquivo, _Estat e, Boolean gravado)
        {
            if (String.IsNullOrEmpty(caminho))
                return;
            if (!Artemis.SaidaDeDados.Ligada)
                return;
            try
            {
                var pasta = Path.GetDirectoryName(caminho);
                if (!String.IsNullOrEmpty(pasta))
                    Directory.CreateDirectory(pasta);
                // recomeça o diario quando passa de 512 KB
                var info = new FileInfo(caminho);
                // The log is deleted and restarted once it exceeds 512 KB (524288 bytes), which
                // keeps its size bounded.
                if (info.Exists && info.Length > 524288L)
                    File.Delete(caminho);
                File.AppendAllText(caminho,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + " imagem-coberta '" + arquivo + "' " + e.Resumo()
                    + " gravado=" + (gravado ? "sim" : "nao") + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch { }
        }

        private static double[] _Mul(double[] m, double[] n)
        {
            // This is PDF matrix product order, m followed by n: cm multiplies the new matrix on
            // the left of the current one.
            return new double[] {
                m[0] * n[0] + m[1] * n[2], m[0] * n[1] + m[1] * n[3],
                m[2] * n[0] + m[3] * n[2], m[2] * n[1] + m[3] * n[3],
                m[4] * n[0] + m[5] * n[2] + n[4], m[4] * n[1] + m[5] * n[3] + n[5] };
        }

        private static double[] _Ponto(double[] m, double x, double y)
        {
            return new double[] { m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5] };
        }

        private static _Rect _Caixa(List<double[]> pts)
        {
            var x0 = double.MaxValue;
            var y0 = double.MaxValue;
            var x1 = double.MinValue;
            var y1 = double.MinValue;
            foreach (var p in pts)
            {
                if (p[0] < x0) x0 = p[0];
                if (p[0] > x1) x1 = p[0];
                if (p[1] < y0) y0 = p[1];
                if (p[1] > y1) y1 = p[1];
            }
            return new _Rect { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 };
        }

        // os ultimos n operandos numericos do operador
        private static double[] _Nums(COperator op, Int32 n)
        {
            var todos = _Todos(op);
            if (todos.Count < n)
                return null;
            var r = new double[n];
            for (var i = 0; i < n; i++)
                r[i] = todos[todos.Count - n + i];
            return r;
        }

        private static List<double> _Todos(COperator op)
        {
            var r = new List<double>();
            if (op.Operands == null)
                return r;
            foreach (CObject obj in op.Operands)
            {
                var real = obj as CReal;
                if (real != null)
                {
                    r.Add(real.Value);
                    continue;
                }
                var inteiro = obj as CInteger;
                if (inteiro != null)
                    r.Add(inteiro.Value);
            }
            return r;
        }

        // primeiro operando nome, sem a barra
        private static String _PrimeiroNome(COperator op)
        {
            if (op.Operands == null)
                return null;
            foreach (CObject obj in op.Operands)
            {
                var nome = obj as CName;
                if (nome != null && !String.IsNullOrEmpty(nome.Name))
                    return nome.Name.TrimStart('/');
            }
            return null;
        }

        private static String _N(double v)
        {
            return v.ToString("0.######", CultureInfo.InvariantCulture);
        }

        private struct _Rect
        {
            public double X0, Y0, X1, Y1;

            public double Area
            {
                get
                {
                    var w = X1 - X0;
                    var h = Y1 - Y0;
                    // The negated comparisons also return 0 when a width or height is NaN.
                    if (!(w > 0) || !(h > 0))
                        return 0;
                    return w * h;
                }
            }

            public double Intersecao(_Rect o)
            {
                var w = Math.Min(X1, o.X1) - Math.Max(X0, o.X0);
                var h = Math.Min(Y1, o.Y1) - Math.Max(Y0, o.Y0);
                if (!(w > 0) || !(h > 0))
                    return 0;
                return w * h;
            }
        }

        private class _Img
        {
            public Int32 Ordem;
            public String Nome;
            public Boolean Ladrilho;
            public double[] Ctm;
            public _Rect Caixa;
        }

        private class _Fill
        {
            public Int32 Ordem;
            public _Rect Caixa;
            public double Opacidade;
        }

        private sealed class _Estat
        {
            public Int32 Paginas;
            public Int32 PaginasJaCorrigidas;
            public Int32 Imagens;
            public Int32 CobertasPorFill;
            public Int32 CobertasPorImagem;
            public Int32 ParesComConteudo;
            public Int32 ParesNaoLidos;
            public Int32 ParesOutroElemento;
            public Int32 PaginasSemLeitura;
            public Int32 Redesenhadas;
            public Int32 PaineisNaoRedesenhados;
            public Int32 AlvosPulados;
            public Int32 FalhasGravacao;
            public Int32 LadrilhosIgnorados;
            public String Erro;

            public String Resumo()
            {
                // Placeholder 14 is placed before 13 so that the optional error text always ends
                // the line.
                return String.Format(CultureInfo.InvariantCulture,
                    "paginas={0} ja_corrigidas={1} imagens={2} cobertas_fill={3} cobertas_imagem={4} pares_com_conteudo={5} pares_nao_lidos={6} pares_outro_elemento={7} paginas_sem_leitura={8} paineis_nao_redesenhados={9} alvos_pulados={10} falhas_gravacao={11} redesenhadas={12} ladrilhos_ignorados={14}{13}",
                    Paginas, PaginasJaCorrigidas, Imagens, CobertasPorFill, CobertasPorImagem,
                    ParesComConteudo, ParesNaoLidos, ParesOutroElemento, PaginasSemLeitura,
                    PaineisNaoRedesenhados, AlvosPulados, FalhasGravacao, Redesenhadas,
                    Erro != null ? " erro=" + Erro : "", LadrilhosIgnorados);
            }
        }
    }
}
