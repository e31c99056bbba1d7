using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Liga a extração de padrões de etiquetas e a memória de padrões às vistas do Revit.
    /// Modo de operação (chave persistente "padroes_modo"): "desligado" · "sombra" · "aprender" · "usar".
    ///   DESLIGADO: nada lido, nada gravado.
    ///   SOMBRA: lê as etiquetas, extrai os padrões e consulta a memória só para o relato.
    ///   APRENDER / USAR: além disso registram os padrões na memória e a gravam ao final de cada vista.
    /// </summary>
    public static class MemoriaDePadroesRevit
    {
        /// <summary>Chave de configuração do modo: desligado · sombra · aprender · usar.</summary>
        public const string CHAVE_MODO = "padroes_modo";
        /// <summary>
        /// Feet to millimetres. Revit internal lengths are in feet, so 1 ft = 304.8 mm; dividing by
        /// the view scale gives paper millimetres.
        /// </summary>
        private const double FT_MM = 304.8;

        /// <summary>Override do modo (teste). null=lę do CFG.</summary>
        public static string ModoForcado;
        /// <summary>Override do caminho do arquivo (teste). null=padrăo do usuario.</summary>
        public static string CaminhoForcado;
        /// <summary>Override da memória de fábrica (teste). null=padrăo; "-" desliga a camada.</summary>
        public static string CaminhoFabricaForcado;

        /// <summary>
        /// Guards _bibUso and _bibUsoChave together, so the cached library and its key always
        /// change as a pair.
        /// </summary>
        private static readonly object _travaUso = new object();
        private static BibliotecaDePadroes _bibUso;
        /// <summary>
        /// When set and a library is already cached, BibliotecaParaUso returns it without checking
        /// file dates. It is volatile because it is read outside the lock.
        /// </summary>
        public static volatile bool Congelada;
        private static string _bibUsoChave;

        /// <summary>Caminho efetivo da memória do usuário.</summary>
        public static string Caminho
        {
            get
            {
                // A non-empty override wins. An empty string counts as no override and falls back
                // to the per-user path.
                if (!string.IsNullOrEmpty(CaminhoForcado)) return CaminhoForcado;
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Artemis", "Memoria", "padroes_usuario.txt");
            }
        }

        /// <summary>
        /// Memória de fábrica em camada: padroes_fabrica.txt na pasta Memoria ao lado do assembly,
        /// lida em USO como fundo da memória do usuário.
        /// </summary>
        public static string CaminhoFabrica
        {
            get
            {
                // "-" switches the factory layer off by returning an empty path, which
                // BibliotecaParaUso treats as no factory file.
                if (!string.IsNullOrEmpty(CaminhoFabricaForcado))
                    return CaminhoFabricaForcado == "-" ? "" : CaminhoFabricaForcado;
                // Assembly.Location can throw or be empty; either case yields an empty path, which
                // means no factory layer.
                try
                {
                    return System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(typeof(MemoriaDePadroesRevit).Assembly.Location) ?? "",
                        "Memoria", "padroes_fabrica.txt");
                }
                catch { return ""; }
            }
        }

        /// <summary>Modo efetivo: desligado · sombra · aprender · usar.</summary>
        public static string Modo
        {
            get
            {
                string m = ModoForcado;
                if (string.IsNullOrEmpty(m))
                {
                    // If there is no forced mode, the default is "usar", including when reading
                    // the configuration throws.
                    try { m = CfgLeitura.LerStrCfg(CHAVE_MODO, "usar"); }
                    catch { m = "usar"; }
                }
                m = (m ?? "").Trim().ToLowerInvariant();
                // Any unknown, null or empty value maps to "desligado", so a typo in the
                // configuration switches the feature off.
                return (m == "sombra" || m == "aprender" || m == "usar") ? m : "desligado";
            }
        }

        /// <summary>Usar está ligado.</summary>
        public static bool ModoUsar => Modo == "usar";

        /// <summary>
        /// Biblioteca para uso, com cache por processo: é relida quando muda o caminho ou a data de
        /// gravação da memória do usuário ou da de fábrica.
        /// </summary>
        public static BibliotecaDePadroes BibliotecaParaUso()
        {
            try
            {
                string cam = Caminho;
                string fab = CaminhoFabrica;
                // The cache key uses the last-write time in UTC ticks, or "-" when the file is
                // missing. Creating, deleting or saving either file changes the key and forces a
                // reload.
                Func<string, string> tag = p =>
                    (!string.IsNullOrEmpty(p) && System.IO.File.Exists(p))
                        ? System.IO.File.GetLastWriteTimeUtc(p).Ticks.ToString(CultureInfo.InvariantCulture) : "-";
                string chave = cam + "|" + tag(cam) + "|" + fab + "|" + tag(fab);
                lock (_travaUso)
                {
                    // Congelada: devolve o cache sem reler os arquivos.
                    if (Congelada && _bibUso != null) return _bibUso;
                    // Relê quando a data de gravaçăo de um dos arquivos mudou.
                    if (_bibUso == null || _bibUsoChave != chave)
                    {
                        // The user file is loaded first. CompletarCom then only adds to it from
                        // the factory layer.
                        _bibUso = BibliotecaDePadroes.Carregar(cam);
                        // Camada de fábrica: completa a memória do usuário.
                        if (!string.IsNullOrEmpty(fab) && System.IO.File.Exists(fab))
                            _bibUso.CompletarCom(BibliotecaDePadroes.Carregar(fab));
                        _bibUsoChave = chave;
                    }
                    return _bibUso;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Chamado depois de renderizar uma vista: lê as etiquetas, detecta os motivos, extrai os
        /// padrões, consulta a memória e, em aprender/usar, registra e grava.
        /// </summary>
        public static void DepoisDaVista(View vista)
        {
            string modo = Modo;
            // In off mode, or with no view, nothing is read and nothing is written.
            if (modo == "desligado" || vista == null) return;
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                Document doc = vista.Document;
                List<EtiquetaObs> etiquetas = LerEtiquetas(doc, vista);
                List<Motivo> motivos = ExtratorDePadroes.DetectarMotivos(etiquetas);
                // This loads directly from disk and does not use the BibliotecaParaUso cache.
                // Registrar changes this instance, which is then written back with Salvar.
                BibliotecaDePadroes bib = BibliotecaDePadroes.Carregar(Caminho);
                // The source key for Registrar is the document path (or the title when unsaved)
                // plus the view id, so it is unique per view across documents.
                string vistaDwg = (doc.PathName ?? doc.Title) + "|" + vista.Id.ValorId().ToString(CultureInfo.InvariantCulture);

                var inv = CultureInfo.InvariantCulture;
                int names = 0, semTag = 0, reconhecidos = 0, cands = 0, gravados = 0;
                foreach (var m in motivos)
                {
                    Descritor d = ExtratorDePadroes.Descrever(m);
                    PadraoTag atual = ExtratorDePadroes.Extrair(m, d, out string motivoAb);
                    // Para o relato: com quem o motivo mais se parece na memória, com a distância.
                    var topo = bib.Consultar(m.Tipo, d, 3);
                    // A pattern counts as recognised only when its exact key is among the
                    // candidates. Closeness alone is not enough.
                    bool vistoAqui = atual != null && topo.Exists(c => c.Key.Chave == atual.Chave);
                    if (vistoAqui) reconhecidos++;
                    if (topo.Count > 0) cands++;
                    string consulta = topo.Count == 0 ? "nenhum" : string.Join(" ; ", topo.ConvertAll(
                        c => string.Format(inv, "{0} {1} {2} ({3}, nval {4}, dist {5:0.00})",
                            c.Key.Id, c.Key.Familia, c.Key.Particao, c.Key.Estado, c.Key.NVal, c.Value)));

                    string acao = "-";
                    if (atual == null)
                    {
                        semTag++;
                    }
                    else
                    {
                        names++;
                        // Shadow mode never calls Registrar, so the library on disk stays
                        // unchanged.
                        if ((modo == "aprender" || modo == "usar"))
                        {
                            acao = bib.Registrar(atual, vistaDwg);
                            // Only results of "novo", "melhorou…" or anything containing
                            // "promoveu" are counted as saved. Other Registrar results do not
                            // count.
                            if (acao == "novo" || acao.StartsWith("melhorou", StringComparison.Ordinal) || acao.Contains("promoveu"))
                                gravados++;
                        }
                    }
                    BatchLog.Log(string.Format(inv,
                        "  [PADRAO-MOTIVO] vista '{0}': tipo={1} k={2} sat={3} eixo={4} rho_min={5:0.00} " +
                        "rho_med={6:0.00} cv={7:0.00} viz_max={8:0.00} nsub={9} h={10:0.0}mm | {11} | " +
                        "reconhecido={12} | memoria: {13} | acao={14}",
                        vista.Name, m.Tipo, d.K, d.S, d.Eixo, d.RhoMin, d.RhoMed, d.Cv, d.VizMax, d.NSub, d.HMed,
                        atual != null
                            ? string.Format(inv, "padrao {0}: familia={1} particao={2} ordem={3} leader={4} " +
                                "afast0={5:0.00}h passo={6:0.00}w dy={7:0.00}h+-{8:0.00} raio={9:0.00}h q={10:0.00}",
                                atual.Id, atual.Familia, atual.Particao, atual.Ordem, atual.Leader,
                                atual.Afast0H, atual.PassoNW, atual.DyMedH, atual.DyTolH, atual.RaioH, atual.QRef)
                            : "abstencao (" + motivoAb + ")",
                        vistoAqui ? "sim" : "nao", consulta, acao));
                }

                // A memória é gravada no fim da vista em aprender e também em usar.
                if ((modo == "aprender" || modo == "usar") && names > 0) bib.Salvar(Caminho);
                // This runs even when names is 0.
                if ((modo == "aprender" || modo == "usar")) DesfechoDeCluster.Salvar();

                string porTipo = string.Join(", ",
                    motivos.GroupBy(m => m.Tipo).OrderBy(g => g.Key, StringComparer.Ordinal)
                        .Select(g => g.Key + " " + g.Count()));
                BatchLog.Log(string.Format(inv,
                    "  [PADRAO] vista '{0}': modo={1} | {2} etiqueta(s) lida(s) | {3} motivo(s) [{4}] | " +
                    "{5} padrao(oes) extraido(s), {6} abstencao(oes) | reconhecidos pela memoria {7} de {5} | com candidato no balde {8} de {3} | gravados {9} | memoria: {10} firme(s), {11} em prova | " +
                    "{12} ms | {13}",
                    vista.Name, modo, etiquetas.Count, motivos.Count, porTipo,
                    names, semTag, reconhecidos, cands, gravados, bib.Firmes, bib.EmProva,
                    sw.ElapsedMilliseconds, Caminho));
            }
            catch (Exception ex)
            {
                // A camada de padrões é medição de apoio: nunca derrubar o mago do detalhamento por causa dela.
                try { BatchLog.LogErro("MemoriaDePadroes.DepoisDaVista", ex); } catch { }
            }
        }

        /// <summary>
        /// Lę as etiquetas da vista direto da API: posiçăo da ancora e da cabeça no sistema da VISTA
        /// (mm de papel), largura e altura da etiqueta, e se ela tem leader e cotovelo.
        /// </summary>
        private static List<EtiquetaObs> LerEtiquetas(Document doc, View vista)
        {
            var lista = new List<EtiquetaObs>();
            // A non-positive scale is treated as 1:1 so the conversion never divides by zero.
            double esc = vista.Scale > 0 ? vista.Scale : 1.0;
            XYZ o = vista.Origin, r = vista.RightDirection, u = vista.UpDirection;
            // Projects onto the view's right and up axes from its origin. This turns model feet
            // into view-plane millimetres on paper.
            Func<XYZ, double> X = p => (p - o).DotProduct(r) * FT_MM / esc;
            Func<XYZ, double> Y = p => (p - o).DotProduct(u) * FT_MM / esc;

            var etiquetas = new FilteredElementCollector(doc, vista.Id)
                .OfClass(typeof(IndependentTag)).Cast<IndependentTag>();
            foreach (IndependentTag t in etiquetas)
            {
                try
                {
                    // Only the first tagged reference is used. Tags with no reference, or whose
                    // element is missing, are skipped.
                    Reference r0 = null; foreach (Reference rr in t.GetTaggedReferences()) { r0 = rr; break; }
                    if (r0 == null) continue;
                    Element el = doc.GetElement(r0.ElementId);
                    if (el == null) continue;

                    XYZ au = null;
                    // The leader end is used as the anchor only when it is free. Otherwise the
                    // anchor falls back to the element's location point, then the curve midpoint,
                    // then the centre of its box in the view.
                    if (t.HasLeader && t.LeaderEndCondition == LeaderEndCondition.Free)
                    {
                        try { au = t.GetLeaderEnd(r0); } catch { au = null; }
                    }
                    if (au == null)
                    {
                        Autodesk.Revit.DB.Location loc = el.Location;
                        if (loc is LocationPoint lp) au = lp.Point; else
                        if (loc is LocationCurve lc) au = lc.Curve.Evaluate(0.5, true); else
                        { BoundingBoxXYZ bb0 = el.get_BoundingBox(vista); if (bb0 != null) au = (bb0.Min + bb0.Max) * 0.5; }
                    }
                    if (au == null) continue;

                    XYZ heada = t.TagHeadPosition;
                    XYZ hu = heada; double W = 0.0, H = 0.0;
                    BoundingBoxXYZ bb = t.get_BoundingBox(vista);
                    if (bb != null)
                    {
                        double mnx = double.MaxValue, mxx = double.MinValue, mny = double.MaxValue, mxy = double.MinValue;
                        // All 8 corners of the box are transformed and projected, because the box
                        // can be rotated relative to the view axes.
                        foreach (double xx in new[] { bb.Min.X, bb.Max.X })
                        foreach (double yy in new[] { bb.Min.Y, bb.Max.Y })
                        foreach (double zz in new[] { bb.Min.Z, bb.Max.Z })
                        {
                            XYZ s2 = bb.Transform.OfPoint(new XYZ(xx, yy, zz));
                            double a = X(s2), b = Y(s2);
                            mnx = Math.Min(mnx, a); mxx = Math.Max(mxx, a); mny = Math.Min(mny, b); mxy = Math.Max(mxy, b);
                        }
                        W = mxx - mnx; H = mxy - mny;
                        if (t.HasLeader)
                        {
                            // Com leader, a caixa inclui a linha: mede a etiqueta em torno da cabeça.
                            double w1 = 2.0 * Math.Min(mxx - X(hu), X(hu) - mnx);
                            double h1 = 2.0 * Math.Min(mxy - Y(hu), Y(hu) - mny);
                            // The head-centred size is accepted only if it is above 0.5 mm and
                            // smaller than the full box. This rejects degenerate cases where the
                            // head sits on an edge.
                            if (w1 > 0.5 && w1 < W) W = w1;
                            if (h1 > 0.5 && h1 < H) H = h1;
                        }
                    }

                    bool temLeader = false;
                    // The TemCotovelo field needs both a leader and an elbow on the first
                    // reference. If the query throws, it is false.
                    try { temLeader = t.HasLeader && t.HasLeaderElbow(r0); } catch { temLeader = false; }

                    lista.Add(new EtiquetaObs
                    {
                        Id = t.Id.ValorId(), Tipo = TipoDe(doc, t, el),
                        Au = X(au), Av = Y(au), Hu = X(heada), Hv = Y(heada), W = W, H = H,
                        TemLeader = t.HasLeader, TemCotovelo = temLeader
                    });
                }
                catch { }
            }
            return lista;
        }

        /// <summary>
        /// The tag family name takes priority: any family containing "coluna" gives "coluna",
        /// whatever the element's category.
        /// </summary>
        private static string TipoDe(Document doc, IndependentTag t, Element el)
        {
            try
            {
                var fs = doc.GetElement(t.GetTypeId()) as FamilySymbol;
                if ((fs?.FamilyName ?? "").IndexOf("coluna", StringComparison.OrdinalIgnoreCase) >= 0) return "coluna";
            }
            catch { }
            Category cat = el.Category;
            if (cat == null) return "outro";
            long cid = cat.Id.ValorId();
            if (cid == (long)BuiltInCategory.OST_PipeCurves) return "tubo";
            if (cid == (long)BuiltInCategory.OST_PipeFitting) return "conexao";
            if (cid == (long)BuiltInCategory.OST_PlumbingFixtures) return "peca";
            if (cid == (long)BuiltInCategory.OST_PipeAccessory) return "acessorio";
            return "outro";
        }
    }
}
