using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento;

// Guarda a medida (em papel) de cada fambulo de tag ja medido no lote; o motor reaproveita em vez de regenerar
// a vista fechada so pra medir. So vale quando `MedidasDoLote.Ligado`.
public static class MedidasDoLote
{
    private static readonly object _lk = new object();
    private static readonly System.Collections.Generic.Dictionary<string, double[]> _medidas = new();
    // Objetos ja medidos (chave -> valor cru do motor, ex.: (caixaOsso, texto)). Reaproveita so com a mesma chave (a chave inclui a orientacao).
    private static readonly System.Collections.Generic.Dictionary<string, object> _objetos = new();
    // Cache em DISCO do arquivo do lote: chave estavel (com UniqueId+VersionGuid da familia) -> double[2] ou object[2] {(caixa), texto}.
    private static readonly System.Collections.Generic.Dictionary<string, object> _disco = new();
    // VersionGuid por simbolo, cache proprio deste arquivo do lote.
    private static readonly System.Collections.Generic.Dictionary<long, string> _versaoPorSym = new();
    private static int _acertos, _medidasNovas;
    // Telemetria da medida na vista aberta x fechada.
    private static int _abertaOk, _abertaTent, _fechadas;
    private static long _msAberta, _msFechada;
    // Telemetria do modo em lote (varias medidas em uma regeneracao).
    private static int _emLote, _lotes; private static long _msLote;
    // Telemetria do DISCO (lidas / reaproveitadas / novas) + documento e arquivo do lote + se o arquivo e legado (sem cofre).
    private static int _discoNovas, _discoAcertos, _discoLidas;
    private static bool _discoLegado;
    private static Document _docLote;
    private static string _arquivoDisco;

    // Ligado so com as etapas em voo e em modo continuo.
    public static bool Ligado => EtapasEmVoo.Ligado && EtapasEmVoo.Continuo;

    // Esvazia tudo entre rodadas: memoria, disco carregado, documento/arquivo do lote, versoes por simbolo e contadores.
    public static void Limpar()
    {
        // Errors from clearing the light view are swallowed so the rest of the state is always
        // reset.
        try { VistaLeveDeMedida.Limpar(); } catch { }
        lock (_lk) { _disco.Clear(); _discoNovas = 0; _discoAcertos = 0; _discoLidas = 0; _docLote = null; _arquivoDisco = null; _discoLegado = false; _versaoPorSym.Clear(); _medidas.Clear(); _objetos.Clear(); _acertos = _medidasNovas = _abertaOk = _abertaTent = _fechadas = _emLote = _lotes = 0; _msAberta = _msFechada = _msLote = 0L; }
        MedidaUnicaDaVista.Limpar();
    }
    // Escala numerica da vista (1/N); invalida ou falhou: 1.
    public static double Escala(View v) { try { var s = v.Scale; return s > 0 ? s : 1; } catch { return 1; } }

    // Orientacao da vista como string estavel (direita;cima): parte da chave do cache. Falhou: null (nenhum chute).
    private static string Orientacao(View v)
    { try { var r = v.RightDirection; var u = v.UpDirection; return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0000},{1:0.0000},{2:0.0000};{3:0.0000},{4:0.0000},{5:0.0000}", r.X, r.Y, r.Z, u.X, u.Y, u.Z); } catch { return null; } }

    // Chave de acerto: motor + simbolo + tipo + textos + orientacao da vista. Falhou na orientacao: null.
    public static string Chave(string motor, long sym, long tipo, string[] textos, View v)
    { var ori = Orientacao(v); if (ori is null) return null; return motor + "|" + sym + "|" + tipo + "|" + (textos is null ? "" : string.Join("\u001F", textos)) + "|" + ori; }

    public static bool Existe(string chave)
    {
        if (!Ligado || chave is null) return false;
        lock (_lk)
        {
            if (_medidas.ContainsKey(chave)) return true;
            // The disk key is resolved against _docLote, not the view's document, so it finds
            // nothing until CarregarDoDisco has fixed a batch file.
            var kd = ChaveEstavel(chave, _docLote); return kd is not null && _disco.ContainsKey(kd);
        }
    }

    // Acerto: medida guardada em papel, convertida pela escala da vista. false obriga a medir de verdade.
    // Sem medida na memoria, procura no disco (chave com UniqueId+versao do simbolo).
    public static bool Tentar(string chave, View v, out double w, out double h)
    {
        w = h = 0; if (!Ligado || chave is null) return false;
        // Reading v.Scale calls into the Revit API, so it stays outside the lock to keep the
        // critical section short.
        var e = Escala(v); // fora do lock
        lock (_lk)
        {
            if (!_medidas.TryGetValue(chave, out var m))
            {
                // nao tinha na memoria; ve no disco
                var kd = ChaveEstavel(chave, (v as Element)?.Document);
                // The disk stores paper units (model size divided by scale), so the same entry
                // serves any scale. A value that is not a double[] of at least two numbers counts
                // as a miss and is left out of memory.
                if (kd is not null && _disco.TryGetValue(kd, out var o) && o is double[] mm && mm.Length >= 2)
                { m = new[] { mm[0], mm[1] }; _medidas[chave] = m; _discoAcertos++; }   // traz pra memoria
                else return false;
            }
            // The paper size is multiplied back by the current view's scale, e.g. 0.02 paper at
            // 1:50 gives a w of 1.0.
            w = m[0] * e; h = m[1] * e; _acertos++; return true;
        }
    }

    // Guarda a medida em papel (dividida pela escala da vista) na memoria e, com chave estavel, no disco.
    public static void Guardar(string chave, View v, double w, double h)
    { if (!Ligado || chave is null) return; var e = Escala(v); lock (_lk) { _medidas[chave] = new[] { w / e, h / e }; _medidasNovas++;
        // The disk gets its own array so that later writes to _medidas do not share storage with
        // it. The value is stored in paper units, like the memory entry.
        var kd = ChaveEstavel(chave, (v as Element)?.Document); if (kd is not null) { _disco[kd] = new[] { w / e, h / e }; _discoNovas++; } } }

    // Telemetria do modo em lote: uma regeneracao mediu N fambulos em ms.
    public static void ContarLote(int medidas, long ms) { lock (_lk) { _lotes++; _emLote += medidas; _msLote += ms; } }

    // Conta uma medicao na vista fechada com o tempo gasto, pra comparar com a aberta.
    public static void ContarFechada(long ms) { lock (_lk) { _fechadas++; _msFechada += ms; } }

    // Mede na vista ABERTA (a ativa) quando ela nao e a fechada e tem a mesma orientacao; converte pela razao de escalas.
    public static bool MedirNaAberta(Document doc, View fechada, FamilySymbol sym, Element el, out double w, out double h)
    {
        w = h = 0; if (!Ligado || doc is null || fechada is null || sym is null || el is null) return false;
        View a = null; try { a = doc.ActiveView; } catch { a = null; }
        // The open view is only worth using when it differs from the closed one. Measuring the
        // closed view is the slower path that this avoids.
        if (a is null || a.Id == fechada.Id) return false; // sem aberta utilizavel ou e a propria fechada
        // So planta, corte ou 3D travada.
        if (a is not ViewPlan && a is not ViewSection) { var v3 = a as View3D; if (v3 is null || !v3.IsLocked) return false; }
        { var ori = Orientacao(a); if (ori is null || ori != Orientacao(fechada)) return false; } // orientacao diferente: nao mede
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // An attempt is counted even if it fails later, so the summary reports the success rate.
        lock (_lk) _abertaTent++; // tentou na aberta
        try
        {
            // Ponto de referencia = centro da caixa do elemento na aberta.
            BoundingBoxXYZ bbr = null; try { bbr = el.get_BoundingBox(a); } catch { bbr = null; }
            // Without a box in the open view there is no anchor point to measure from.
            if (bbr is null) { return false; }
            var pt = new XYZ((bbr.Min.X + bbr.Max.X) / 2.0, (bbr.Min.Y + bbr.Max.Y) / 2.0, (bbr.Min.Z + bbr.Max.Z) / 2.0);
            var rX = a.RightDirection; var uY = a.UpDirection;                         // projeta no plano da aberta
            (double, double, double, double)? Nz(BoundingBoxXYZ b) { if (b is null) return null; double l = double.MaxValue, bo = double.MaxValue, r = double.MinValue, t = double.MinValue; for (int i = 0; i < 8; i++) { var q = new XYZ((i & 1) == 0 ? b.Min.X : b.Max.X, (i & 2) == 0 ? b.Min.Y : b.Max.Y, (i & 4) == 0 ? b.Min.Z : b.Max.Z); double u = q.DotProduct(rX), v = q.DotProduct(uY); if (u < l) l = u; if (u > r) r = u; if (v < bo) bo = v; if (v > t) t = v; } return (l, bo, r, t); }
            if (MedicaoTagNaVista.Medir(doc, a, sym.Id, el, new List<XYZ> { pt }, Nz, out var pw, out var ph, out _, out _))
            {
                // Paper size scales with the view ratio: a tag measured at 1:50 in the open view
                // and reused at 1:100 in the closed one doubles, since cc = 100 / 50 = 2.
                var cc = Escala(fechada) / Escala(a); // escala da fechada sobre a aberta
                w = pw * cc; h = ph * cc;
                lock (_lk) { _abertaOk++; _msAberta += sw.ElapsedMilliseconds; }
                return true;
            }
        }
        catch { }
        return false;
    }

    // Cache de objetos inteiros por chave (ex.: caixas+texto crus); com chave estavel tambem procura no disco.
    public static bool TentarObj(string chave, out object valor)
    {
        valor = null; if (!Ligado || chave is null) return false;
        lock (_lk) { if (_objetos.TryGetValue(chave, out valor)) { _acertos++; return true; }
            // na memoria nao tinha; ve no disco
            var kd = ChaveEstavel(chave, _docLote);
            if (kd is not null && _disco.TryGetValue(kd, out var ov)) { valor = ov; _objetos[chave] = ov; _discoAcertos++; return true; }
            return false; }
    }

    /// <summary>
    /// Unlike Existe, this checks memory only and never looks at the disk.
    /// </summary>
    public static bool ExisteObj(string chave) { if (!Ligado || chave is null) return false; lock (_lk) return _objetos.ContainsKey(chave); }

    public static void GuardarObj(string chave, object valor)
    { if (!Ligado || chave is null || valor is null) return; lock (_lk) { _objetos[chave] = valor; _medidasNovas++;
        // Tambem grava no disco se o formato for gravavel.
        if (Gravavel(valor)) { var kd = ChaveEstavel(chave, _docLote); if (kd is not null) { _disco[kd] = valor; _discoNovas++; } } } }

    // Cache em disco ligado por padrao; desligavel pela config `medidas_tags_disco`.
    private static bool DiscoLigado => CfgLeitura.LerBoolCfg("medidas_tags_disco", true);

    // Formatos suportados em disco: double[] ou object[2] {(4 doubles), texto}.
    private static bool Gravavel(object v) => v is double[] || (v is object[] oo && oo.Length == 2 && oo[0] is ValueTuple<double, double, double, double> && oo[1] is string);

    // Chave ESTAVEL pro disco: "conexao-familia|" vale como esta; "peca|", "acessorio|" e "tubo|" ganham UniqueId+VersionGuid
    // da familia do simbolo; sem arquivo do lote, sem doc, outro motor ou simbolo nao encontrado -> null (remede).
    private static string ChaveEstavel(string chave, Document doc)
    {
        try
        {
            if (chave is null || _arquivoDisco is null) return null;
            // Keys from this engine carry no symbol id to version, so they go to disk unchanged.
            // Every other prefix needs a live document.
            if (chave.StartsWith("conexao-familia|", StringComparison.Ordinal)) return chave;
            if (doc is null) return null;
            if (!chave.StartsWith("peca|", StringComparison.Ordinal) && !chave.StartsWith("acessorio|", StringComparison.Ordinal) && !chave.StartsWith("tubo|", StringComparison.Ordinal)) return null;
            var p = chave.Split('|'); if (p.Length < 3 || !long.TryParse(p[1], out var id)) return null;
            if (!_versaoPorSym.TryGetValue(id, out var ver))
            { ver = null; try { var fs = doc.GetElement(Autodesk.Revit.DB.ElementIdCompat.DeId(id)) as FamilySymbol; if (fs?.Family is not null) ver = fs.Family.UniqueId + "@" + fs.Family.VersionGuid.ToString("N"); } catch { ver = null; } _versaoPorSym[id] = ver; }
            // VersionGuid changes when the family is reloaded, so the key suffix changes with it.
            // Old disk entries stay in the file but can no longer be reached, which forces a new
            // measurement instead of reusing a stale size.
            return ver is null ? null : chave + "|v=" + ver;                              // familia recarregada: muda o sufixo, cache velho inalcancavel
        }
        catch { return null; }
    }

    // Fixa o documento/arquivo do lote e preenche _disco a partir do arquivo (se existir).
    public static void CarregarDoDisco(Document doc)
    {
        try
        {
            if (!Ligado || doc is null || !DiscoLigado) return;
            var pathDoc = doc.PathName ?? "";
            // Unsaved documents have no path to key the file on, so _arquivoDisco stays null and
            // every disk lookup returns null.
            if (pathDoc.Length == 0) return;                                              // sem arquivo nomeado, sem cache em disco
            string h;
            // A hash of the lower-cased full path keeps two projects with the same file name in
            // different folders from sharing one cache file. Only the first 16 hex characters are
            // used.
            using (var md5 = MD5.Create()) h = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(pathDoc.ToLowerInvariant()))).Replace("-", "").Substring(0, 16);
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "medidas_tags");
            lock (_lk)
            {
                _docLote = doc; _versaoPorSym.Clear(); _discoLidas = 0; _arquivoDisco = Path.Combine(dir, Path.GetFileNameWithoutExtension(pathDoc) + "_" + h + ".tsv");
                _discoLegado = false; if (!File.Exists(_arquivoDisco)) return;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // A file without the vault header is marked as legacy, so SalvarNoDisco rewrites
                // it through the vault even when there are no new measurements.
                _discoLegado = !ComecaComMagicoDoCofre(_arquivoDisco);
                foreach (var ln in Artemis.Core.Seguranca.CofreDpapi.LerLinhas(_arquivoDisco, Encoding.UTF8) ?? Array.Empty<string>())
                { try { var p = ln.Split('\t'); if (p.Length < 4) continue;
                    // Lines must have at least 4 fields, and "T" lines at least 7. A line that
                    // fails to parse is skipped without counting toward _discoLidas.
                    if (p[0] == "D") _disco[p[1]] = new[] { double.Parse(p[2], inv), double.Parse(p[3], inv) };
                    else if (p[0] == "T" && p.Length >= 7) _disco[p[1]] = new object[] { (double.Parse(p[2], inv), double.Parse(p[3], inv), double.Parse(p[4], inv), double.Parse(p[5], inv)), p[6] };
                    else continue; _discoLidas++; } catch { } } }
        }
        catch { }
    }

    // Salva o cache do disco (so se houve medida nova ou o arquivo e legado): TSV com linhas "D" e "T", gravado pelo cofre.
    public static void SalvarNoDisco()
    {
        try
        {
            string arq; List<string> nl;
            lock (_lk)
            {
                // Nothing is written when no new measurement was added and the file is already in
                // vault format.
                if (_arquivoDisco is null || (_discoNovas == 0 && !_discoLegado)) return;
                arq = _arquivoDisco;
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                nl = new List<string> { "# RaltaTix - medidas de tag (papel, pes/escala) D-457. Pode apagar: o motor mede de novo." };
                foreach (var kv in _disco)
                {
                    // Tabs and newlines would break the TSV layout, so entries whose keys or text
                    // contain them are left out of the file.
                    if (kv.Key.IndexOf('\t') >= 0 || kv.Key.IndexOf('\n') >= 0) continue;
                    if (kv.Value is double[] db && db.Length >= 2)
                        nl.Add("D\t" + kv.Key + "\t" + db[0].ToString("R", inv) + "\t" + db[1].ToString("R", inv));
                    else if (kv.Value is object[] ot && ot.Length == 2 && ot[0] is (double a, double b, double c, double d) && ot[1] is string tx)
                        { if (tx.IndexOf('\t') >= 0 || tx.IndexOf('\n') >= 0) continue;
                          nl.Add("T\t" + kv.Key + "\t" + a.ToString("R", inv) + "\t" + b.ToString("R", inv) + "\t" + c.ToString("R", inv) + "\t" + d.ToString("R", inv) + "\t" + tx); }
                }
            }
            // The write happens outside the lock, using the snapshot built above, so a slow disk
            // does not block the other cache calls.
            Artemis.Core.Seguranca.CofreDpapi.GravarLinhasAtomico(arq, (IEnumerable<string>)nl, (Encoding)new UTF8Encoding(false));
            // The legacy flag is only cleared if the batch file was not switched to another one
            // during the write.
            lock (_lk) { if (arq == _arquivoDisco) _discoLegado = false; } try { File.Delete(arq + ".cofrebak"); } catch { }
        }
        catch { }
    }

    // Le os 5 primeiros bytes e verifica o magico do cofre (Artemis.Core.Seguranca.CofreDpapi).
    private static bool ComecaComMagicoDoCofre(string arq)
    { try { var inicio = new byte[5]; int n; using (var fs = new System.IO.FileStream(arq, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete)) n = fs.Read(inicio, 0, 5); return n == 5 && Artemis.Core.Seguranca.CofreDpapi.ComecaComMagico(inicio); } catch { return false; } }

    // Chave de orientacao da vista (opaca, so igualdade).
    public static string ChaveDaVista(View v) => Orientacao(v);

    public static string Resumo()
    { lock (_lk) return "medidas de tag do lote (papel): " + _medidasNovas + " medida(s) feita(s), " + _acertos + " reaproveitada(s) | "
    + "na vista ABERTA " + _abertaOk + " de " + _abertaTent + " tentativa(s) em " + (_msAberta / 1000.0).ToString("0.0") + " s | "
    + "na vista FECHADA " + _fechadas + " em " + (_msFechada / 1000.0).ToString("0.0") + " s | "
    + "EM LOTE (1 regeneracao por vista) " + _emLote + " medida(s) em " + _lotes + " lote(s), " + (_msLote / 1000.0).ToString("0.0") + " s | "
    + "DISCO (D-457): " + _discoLidas + " lida(s), " + _discoAcertos + " usada(s), " + _discoNovas + " nova(s) [MEDIDA-LOTE]"; }
}
