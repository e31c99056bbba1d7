using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Detalhamento;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.TelaCarregamento;
using Artemis.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// O conjunto de AJUSTES POR VISTA do Detalhar Vistas: vista com layout proprio e vista com
    /// nivel proprio de detalhe.
    ///
    /// SO o conjunto, sem UI. Sem layout e sem tipos marcados, <see cref="PrecisaCfgDoLote"/> e false.
    /// </summary>
    public sealed class AjustesPorVistaDV : IAjustesPorVista
    {
        private readonly PlanoPorVista _plano;
        private readonly ConfigTemporaria _ct;
        private Document _doc;
        private readonly Dictionary<string, CamadaLayout> _camadaPorLayout =
            new Dictionary<string, CamadaLayout>(StringComparer.OrdinalIgnoreCase);
        /// <summary>vista -> o MOTIVO de pular. Ela fica fora do plano das vistas normais.</summary>
        private readonly Dictionary<long, string> _motivoPular = new Dictionary<long, string>();
        private readonly List<string> _avisos = new List<string>();
        private readonly List<string> _linhasLog = new List<string>();
        private readonly List<string> _tmpDirs = new List<string>();

        public AjustesPorVistaDV(PlanoPorVista plano, ConfigTemporaria ct)
        {
            _plano = plano ?? new PlanoPorVista();
            _ct = ct;
        }

        /// <summary>O plano tem layout proprio ou tipos marcados em alguma vista?</summary>
        public static bool PrecisaCfgDoLote(PlanoPorVista plano)
        {
            if (plano == null) return false;
            if (plano.LayoutsDistintos().Count > 0) return true;
            foreach (long id in plano.Ids())
            {
                TiposDaVista t = plano.De(id).Tipos;
                if (t != null && !t.Vazio) return true;
            }
            return false;
        }

        public PlanoPorVista Plano { get { return _plano; } }
        /// <summary>Quantas camadas VALIDAS ficaram prontas.</summary>
        public int Camadas { get { return _camadaPorLayout.Count; } }
        public IList<string> LinhasLogPreparo { get { return _linhasLog; } }
        public IList<string> AvisosPreparo { get { return _avisos; } }

        /// <summary>A camada do layout, nulo se ele ficou invalido.</summary>
        public CamadaLayout CamadaDe(string idLayout)
        {
            CamadaLayout c;
            return _camadaPorLayout.TryGetValue(idLayout ?? "", out c) ? c : null;
        }

        /// <summary>
        /// Le e valida o cfg de cada layout escolhido nas vistas. Um layout invalido nao derruba o
        /// lote: as vistas dele sao puladas, com o motivo.
        /// </summary>
        public void PrepararCamadas()
        {
            List<string> cfgLote = _ct != null ? _ct.LinhasDoLote : null;
            foreach (LayoutDaVista l in _plano.LayoutsDistintos())
            {
                try
                {
                    CamadaLayout camada = MesclaLayout.MontarCamada(
                        PacoteDoLayout.LerLinhasCfg(l.Arquivo), l.ChavesMarcadas, cfgLote);
                    // A package with no add-in keys would merge to exactly the batch cfg, so it
                    // counts as invalid and its views are skipped with this reason.
                    if (camada.ChavesNoArquivo == 0)
                        throw new InvalidDataException("o arquivo nao tem configuracoes do RaltaTix");
                    // The check comes after reading the file so a broken package still reports its
                    // own read error first; either failure sends every view of that layout to
                    // _motivoPular.
                    if (_ct == null || cfgLote == null)
                        throw new InvalidOperationException("sem cfg do lote para mesclar");
                    // Only layouts that passed both checks get a layer, so Camadas counts valid
                    // layers and CamadaDe returns null for failed ones.
                    _camadaPorLayout[l.IdDaCamada] = camada;
                    _linhasLog.Add("  [CFG] layout '" + l.Nome + "' (" + l.DescricaoChaves()
                        + ", " + _plano.VistasDoLayout(l.IdDaCamada).Count + " vista(s)): " + camada.Resumo());
                }
                catch (Exception ex)
                {
                    string motivo = "layout '" + l.Nome + "' nao pode ser lido: " + ex.Message;
                    foreach (long id in _plano.VistasDoLayout(l.IdDaCamada)) _motivoPular[id] = motivo;
                    _linhasLog.Add("  [CFG] " + motivo + " -> " + _plano.VistasDoLayout(l.IdDaCamada).Count + " vista(s) pulada(s)");
                }
            }
        }

        /// <summary>
        /// Planeja as familias dos layouts por vista que faltam no projeto:
        ///   - a do pacote carrega-se DO PACOTE;
        ///   - a da pasta de familias em %APPDATA%, DIRETO DELA.
        /// </summary>
        public List<FamiliaAPreparar> PlanejarFamilias(
            ICollection<string> familiasNoDoc, string pastaFamiliasAppData,
            Func<long, string> nomeDaVista)
        {
            return PlanejarFamilias(familiasNoDoc, fam =>
            {
                if (string.IsNullOrEmpty(pastaFamiliasAppData)) return null;
                string r = Path.Combine(pastaFamiliasAppData, fam + ".rfa");
                return File.Exists(r) ? r : null;
            }, nomeDaVista);
        }

        /// <summary>
        /// Igual, mas a familia fora do pacote acha-se pela funcao <paramref name="acharRfa"/>.
        /// </summary>
        public List<FamiliaAPreparar> PlanejarFamilias(
            ICollection<string> familiasNoDoc, Func<string, string> acharRfa,
            Func<long, string> nomeDaVista)
        {
            return PlanejarFamiliasComAno(familiasNoDoc, acharRfa, null, 0, nomeDaVista);
        }

        /// <summary>
        /// PlanejarFamilias que distingue familia AUSENTE de familia guardada so num Revit
        /// POSTERIOR: o aviso diz o ano de onde ela veio.
        /// </summary>
        public List<FamiliaAPreparar> PlanejarFamiliasComAno(
            ICollection<string> familiasNoDoc, Func<string, string> acharRfa,
            Func<string, string> soPosteriorDe, int anoHost, Func<long, string> nomeDaVista)
        {
            List<FamiliaAPreparar> pedidos = new List<FamiliaAPreparar>();
            HashSet<string> jaPlanejado = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> noDoc = new HashSet<string>(familiasNoDoc ?? new string[0],
                StringComparer.OrdinalIgnoreCase);
            foreach (LayoutDaVista l in _plano.LayoutsDistintos())
            {
                CamadaLayout camada;
                // Layouts that failed validation are skipped here, so their families are never
                // planned or loaded.
                if (!_camadaPorLayout.TryGetValue(l.IdDaCamada, out camada)) continue;
                Dictionary<string, string> pacote = PacoteDoLayout.RfasNoPacote(l.Arquivo);
                // As USADAS NA CAMADA: as citadas mais as RFAs do pacote que algum valor cita.
                List<string> usadas = new List<string>(camada.FamiliasCitadas);
                List<string> valores = new List<string>();
                foreach (KeyValuePair<string, string> kv in camada.Valores)
                    if (!FamiliasProprias.EhChaveSemLeitor(kv.Key)) valores.Add(kv.Value);
                foreach (string ml in camada.LinhasMulti)
                {
                    // Multi-value lines are "key=value"; a line with no '=' or with '=' in first
                    // position is ignored.
                    int i = ml.IndexOf('=');
                    if (i > 0 && !FamiliasProprias.EhChaveSemLeitor(ml.Substring(0, i)))
                        valores.Add(ml.Substring(i + 1));
                }
                foreach (string rfa in pacote.Keys)
                    if (!usadas.Exists(c => string.Equals(c, rfa, StringComparison.OrdinalIgnoreCase)))
                        foreach (string v in valores)
                        {
                            string nv = (v ?? "").Trim();
                            if (string.Equals(nv, rfa, StringComparison.OrdinalIgnoreCase)
                                || nv.StartsWith(rfa + ":", StringComparison.OrdinalIgnoreCase))
                            { usadas.Add(rfa); break; }
                        }
                foreach (string fam in usadas)
                {
                    // Family names are compared ignoring case; the first layout that needs a
                    // family plans it, and later layouts neither load it again nor repeat its
                    // warning.
                    if (noDoc.Contains(fam) || jaPlanejado.Contains(fam)) continue;
                    string chaveFam;
                    if (!camada.ChaveDaFamilia.TryGetValue(fam, out chaveFam)) chaveFam = null;
                    string entrada;
                    // The package wins over the library: a family found in both is extracted from
                    // the package.
                    if (pacote.TryGetValue(fam, out entrada))
                    {
                        jaPlanejado.Add(fam);
                        pedidos.Add(new FamiliaAPreparar { Nome = fam, Origem = "pacote",
                            Pacote = l.Arquivo, Entrada = entrada, Layout = l.Nome, Chave = chaveFam });
                        continue;
                    }
                    string dest = null;
                    // A failing lookup is treated as not found, so one bad path does not stop the
                    // plan.
                    try { dest = acharRfa != null ? acharRfa(fam) : null; }
                    catch { dest = null; }
                    if (dest != null && File.Exists(dest))
                    {
                        jaPlanejado.Add(fam);
                        pedidos.Add(new FamiliaAPreparar { Nome = fam, Origem = "biblioteca",
                            Caminho = dest, Layout = l.Nome, Chave = chaveFam });
                        continue;
                    }
                    // A missing family is also marked as planned, so it is warned about only once
                    // even when several layouts use it.
                    jaPlanejado.Add(fam);
                    string posterior = null;
                    try { posterior = soPosteriorDe != null ? soPosteriorDe(fam) : null; }
                    catch { posterior = null; }
                    string aviso;
                    // When the family exists only for a later Revit, the warning names that
                    // version and, if known, the host year.
                    if (!string.IsNullOrEmpty(posterior))
                        aviso = _Vistas(l, nomeDaVista) + ": a família '" + fam + "' do layout '" + l.Nome
                            + "' não está no projeto nem no pacote e está guardada só no Revit "
                            + posterior + (anoHost > 0 ? " (este é o " + anoHost + ")" : "")
                            + " - " + MesclaLayout.ConsequenciaAusente(chaveFam) + ".";
                    else
                        aviso = _Vistas(l, nomeDaVista) + ": a família '" + fam + "' do layout '" + l.Nome
                            + "' não está no projeto nem no pacote - "
                            + MesclaLayout.ConsequenciaAusente(chaveFam) + ".";
                    _avisos.Add(aviso);
                }
            }
            return pedidos;
        }

        private string _Vistas(LayoutDaVista lay, Func<long, string> nomeDaVista)
        {
            List<string> nomes = new List<string>();
            foreach (long id in _plano.VistasDoLayout(lay.IdDaCamada))
            {
                string n = null;
                try { if (nomeDaVista != null) n = nomeDaVista(id); } catch { }
                nomes.Add(string.IsNullOrEmpty(n) ? "id " + id : "'" + n + "'");
            }
            return (nomes.Count == 1 ? "Vista " : "Vistas ") + string.Join(", ", nomes.ToArray());
        }

        /// <summary>
        /// Monta numa pasta temporaria as RFAs dos <paramref name="pedidos"/> para a carga. Tudo que
        /// falhar vira aviso e o resto segue - o lote nunca para por causa de uma familia.
        /// </summary>
        public string MontarPastaDeCarga(IList<FamiliaAPreparar> pedidos)
        {
            // Each call gets its own folder under a new GUID, so concurrent or repeated batches do
            // not overwrite each other's RFAs; LimparTmp deletes all of them.
            string tmp = Path.Combine(Path.GetTempPath(),
                "Artemis_dvfamilias_" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(tmp, "familias");
            Directory.CreateDirectory(dir);
            _tmpDirs.Add(tmp);
            foreach (FamiliaAPreparar p in pedidos)
            {
                // The file is named after the family, because the loader reports loaded families
                // by name and Preparar matches on that name.
                string destino = Path.Combine(dir, p.Nome + ".rfa");
                try
                {
                    if (p.Origem == "pacote")
                        PacoteDoLayout.ExtrairEntrada(p.Pacote, p.Entrada, destino);
                    else
                        File.Copy(p.Caminho, destino, true);
                }
                catch (Exception ex)
                {
                    _avisos.Add("A família '" + p.Nome + "' do layout '" + p.Layout
                        + "' não pôde ser preparada: " + ex.Message);
                }
            }
            return tmp;
        }

        /// <summary>
        /// A preparacao pesada, de UMA vez, escolhido o DV: le e valida os cfg dos layouts e carrega
        /// as familias dos layouts por vista que faltam no projeto - o plano e o mesmo de
        /// <see cref="PlanejarFamilias"/>. Tudo que falhar vira aviso e o lote segue.
        /// </summary>
        public static AjustesPorVistaDV Preparar(Document doc, PlanoPorVista plano,
            ConfigTemporaria ct, TelaCarregamentoPage tela)
        {
            AjustesPorVistaDV r = new AjustesPorVistaDV(plano, ct);
            r._doc = doc;
            r.PrepararCamadas();
            // With no valid layer, or no document, there is nothing to load; the views of failed
            // layouts already have their skip reason.
            if (r.Camadas == 0 || doc == null) return r;

            // As familias que faltam no projeto carregam-se de uma vez, antes da primeira vista.
            Stopwatch cf = Stopwatch.StartNew();
            HashSet<string> noDoc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Names of the project's families; any failure leaves the set partial rather than
                // stopping the batch.
                foreach (Family f in new FilteredElementCollector(doc).OfClass(typeof(Family)))
                    try { noDoc.Add(f.Name); } catch { }
            }
            catch { }
            int anoHost = VersaoArquivoRevit.VersaoHost(doc);
            Func<string, string> acharAtual = fam =>
            {
                int ano; string aviso;
                return PreparoFamilias.AcharRfaDoUsuario(fam, anoHost, out ano, out aviso);
            };
            // O aviso de ano so vale quando a familia nao foi achada para este host.
            Func<string, string> soPosterior = fam =>
            {
                int ano; string aviso;
                // A family found for this host gets no version warning; the warning text is used
                // only when the lookup failed.
                return PreparoFamilias.AcharRfaDoUsuario(fam, anoHost, out ano, out aviso) != null
                    ? null : aviso;
            };
            List<FamiliaAPreparar> pedidos = r.PlanejarFamiliasComAno(noDoc, acharAtual,
                soPosterior, anoHost, id =>
                {
                    try { Element e = doc.GetElement(ElementIdCompat.DeId(id));
                        return e is View ? ((View)e).Name : null; }
                    catch { return null; }
                });
            if (pedidos.Count == 0)
            {
                r._linhasLog.Add("  [CFG] familias dos layouts: nenhuma faltando no projeto ("
                    + noDoc.Count + " familia(s) no projeto, " + cf.ElapsedMilliseconds + " ms)");
                return r;
            }

            string pasta = r.MontarPastaDeCarga(pedidos);
            string[] recebidas = new string[0]; string motivo = null;
            // The end of the load priority is in finally, so the loading screen returns to normal
            // even when the import throws.
            if (tela != null) tela.IniciarPrioridadeCarga();
            try
            {
                ImportarFamiliasPacoteAction.Execute(doc, pasta, false);
                // On an exception the received list stays empty, so every request below is
                // reported as not loaded.
                recebidas = ImportarFamiliasPacoteAction.UltimasCarregadas ?? new string[0];
                motivo = ImportarFamiliasPacoteAction.UltimoMotivoIncompativel;
            }
            catch (Exception ex)
            {
                r._avisos.Add("As famílias dos layouts por vista não puderam ser carregadas: " + ex.Message);
            }
            finally { if (tela != null) tela.EncerrarPrioridadeCarga(); }

            HashSet<string> carregadas =
                new HashSet<string>(recebidas, StringComparer.OrdinalIgnoreCase);
            int doPacote = 0, doAppData = 0;
            foreach (FamiliaAPreparar f in pedidos)
                if (carregadas.Contains(f.Nome)) { if (f.Origem == "pacote") doPacote++; else doAppData++; }
                else r._avisos.Add("A família '" + f.Nome + "' do layout '" + f.Layout
                    + "' não carregou - " + MesclaLayout.ConsequenciaAusente(f.Chave) + ".");
            if (!string.IsNullOrEmpty(motivo)) r._avisos.Add(motivo);

            r._linhasLog.Add("  [CFG] familias dos layouts: " + pedidos.Count + " faltando, "
                + doPacote + " carregada(s) do pacote, " + doAppData
                + " de %APPDATA%\\Artemis\\Familias (sem gravar la), "
                + (pedidos.Count - doPacote - doAppData) + " nao carregada(s), " + cf.ElapsedMilliseconds + " ms");
            return r;
        }

        /// <summary>
        /// Nada preparado: as vistas com layout proprio nao detalham, com o
        /// <paramref name="motivo"/>, e as outras seguem.
        /// </summary>
        public static AjustesPorVistaDV SoNivel(PlanoPorVista plano, ConfigTemporaria ct, string motivo)
        {
            AjustesPorVistaDV r = new AjustesPorVistaDV(plano, ct);
            // Every view with its own layout gets the reason; views that only set level or types
            // still run.
            foreach (LayoutDaVista l in r._plano.LayoutsDistintos())
                foreach (long id in r._plano.VistasDoLayout(l.IdDaCamada))
                    r._motivoPular[id] = motivo;
            r._avisos.Add("Vistas com layout próprio não foram detalhadas: " + motivo);
            return r;
        }

        public void LimparTmp()
        {
            foreach (string dir in _tmpDirs)
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            _tmpDirs.Clear();
        }

        public bool NivelProprio(long viewId, out int nivel)
        {
            AjusteDaVista a = _plano.De(viewId);
            // Without its own level the view reports 100 and returns false, so callers use the
            // batch value.
            nivel = a.Nivel.HasValue ? a.Nivel.Value : 100;
            return a.Nivel.HasValue;
        }

        public bool LayoutProprio(long viewId, out string nome)
        {
            AjusteDaVista a = _plano.De(viewId);
            nome = a.Layout != null ? a.Layout.Nome : null;
            return a.Layout != null;
        }

        /// <summary>
        /// Aplica, sobre o cfg da corrida, a camada da vista: o arquivo do layout por cima do lote,
        /// os tipos da vista por cima disso. Nada marcado nas duas pontas = o cfg do lote de volta -
        /// uma vista anterior com ajuste nao pode deixar o do layout dela na vista seguinte.
        /// </summary>
        public string EntrarCfg(long viewId)
        {
            // Both the file layer and the view's own types are merged below only when the view has
            // marked types and the batch cfg is present; otherwise the layout layer, if any, is
            // applied by itself.
            AjusteDaVista a = _plano.De(viewId);
            CamadaLayout camada = null;
            if (a.Layout != null) _camadaPorLayout.TryGetValue(a.Layout.IdDaCamada, out camada);
            bool comCall = _TemCallouts(viewId);
            // The file layer goes in first and the view's type keys overwrite it, so a key set
            // both in the layout and in the view's types takes the view's value.
            if (a.Tipos != null && !a.Tipos.Vazio && _ct != null && _ct.LinhasDoLote != null)
            {
                // Mescla completa: lote -> mapa do arquivo -> multivalor -> mapa dos tipos.
                Dictionary<string, string> mescla = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                List<string> lin = new List<string>();
                if (camada != null)
                {
                    foreach (KeyValuePair<string, string> kv in camada.Valores) mescla[kv.Key] = kv.Value;
                    lin.AddRange(camada.LinhasMulti);
                }
                // Sub-area keys are produced only for a plan view with callouts.
                Dictionary<string, string> ch = ChavesDosTipos(a.Tipos, _ct.LinhasDoLote, comCall);
                foreach (KeyValuePair<string, string> kv in ch) mescla[kv.Key] = kv.Value;
                Stopwatch swT = Stopwatch.StartNew();
                _ct.AplicarCamada(mescla, lin);
                List<string> partes = new List<string>();
                foreach (KeyValuePair<string, string> kv in ch) partes.Add(kv.Key + "=" + kv.Value);
                return (camada != null ? "layout '" + a.Layout.Nome + "': " + camada.Resumo() + " + " : "")
                    + "ajustes da vista: " + string.Join(" ", partes.ToArray()) + " | troca " + swT.ElapsedMilliseconds + " ms";
            }
            // Neither a valid layer nor marked types reached this point: this includes a layout
            // that failed in PrepararCamadas, so that view runs on the batch cfg.
            if (camada == null)
            {
                // Sem ajuste nenhum: se a vista ANTERIOR tinha o cfg dela, a daqui volta o do lote.
                if (_ct != null && _ct.CamadaAtiva) { _ct.VoltarAoLote(); return "cfg do lote regravado (a volta da vista anterior tinha falhado)"; }
                return null;
            }
            // Reaching this line requires a layer, and a layer only exists when _ct and its batch
            // lines were present in PrepararCamadas.
            Stopwatch sw = Stopwatch.StartNew();
            _ct.AplicarCamada(camada);
            return "layout '" + a.Layout.Nome + "' (" + a.Layout.DescricaoChaves() + "): " + camada.Resumo()
                + " | troca " + sw.ElapsedMilliseconds + " ms";
        }

        /// <summary>
        /// A vista e uma planta com callout (<see cref="FiltroPlantaBaixaLocal.RetangulosDosCallouts"/>)?
        /// Sem documento ou em falha, nao.
        /// </summary>
        private bool _TemCallouts(long viewId)
        {
            if (_doc == null) return false;
            try
            {
                Element e = _doc.GetElement(ElementIdCompat.DeId(viewId));
                return e is ViewPlan && FiltroPlantaBaixaLocal.RetangulosDosCallouts(_doc, (ViewPlan)e).Count > 0;
            }
            catch { return false; }
        }

        public void SairCfg()
        {
            if (_ct != null && _ct.CamadaAtiva) _ct.VoltarAoLote();
        }

        public string MotivoPular(long viewId)
        {
            string m;
            return _motivoPular.TryGetValue(viewId, out m) ? m : null;
        }

        /// <summary>
        /// As chaves cfg dos tipos escolhidos para a vista: ligado, densidade, sub-areas e cotas.
        /// </summary>
        public static Dictionary<string, string> ChavesDosTipos(TiposDaVista t, IList<string> linhasDoLote,
            bool temSubAreas = true)
        {
            Dictionary<string, string> ch = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (t == null) return ch;
            foreach (KeyValuePair<string, bool> kv in t.Ligado)
            {
                foreach (string aba in ChavesDoTipoDV.Abas)
                {
                    // Each "on" type is written to every tab; a tube penetration switched on also
                    // switches on that tab's tubes key.
                    foreach (string k in ChavesDoTipoDV.ChavesLigado(kv.Key, aba)) ch[k] = kv.Value ? "1" : "0";
                    // Passada de tubo ligada liga tambem det_{aba}_tubos.
                    if (kv.Value && ChavesDoTipoDV.EhPassadaDeTubo(kv.Key)) ch["det_" + aba + "_tubos"] = "1";
                }
            }
            Func<string, bool> ligNorm = id => ChavesDoTipoDV.LigadoNasPrefs(id, "pb");
            Func<string, int> denNorm = ChavesDoTipoDV.DensidadeNasPrefs;
            Func<string, bool> ligUsu = id => SubAreasCfg.Ligado(id);
            Func<string, int> denUsu = id => SubAreasCfg.Densidade(id);
            foreach (KeyValuePair<string, int> kv in t.Densidade)
            {
                // Density is clamped to 0..100, for example 130 is written as "100" and -5 as "0".
                int v = Math.Max(0, Math.Min(100, kv.Value)); string s = v.ToString();
                foreach (string k in ChavesDoTipoDV.ChavesDensidade(kv.Key)) ch[k] = s;
            }
            // An empty result means no sub-area keys, so the pbl overrides below apply only when
            // sub-areas were serialized.
            string subs = temSubAreas ? SubAreasDaVista.SerializarParaMotor(t, ligNorm, denNorm, ligUsu, denUsu) : "";
            if (subs.Length > 0)
            {
                ch["dv_subareas"] = subs;
                foreach (KeyValuePair<string, bool> kv in t.SubAreas.Ligado)
                {
                    foreach (string k in ChavesDoTipoDV.ChavesLigado(kv.Key, "pbl")) ch[k] = kv.Value ? "1" : "0";
                    // Passada de tubo ligada na sub-area liga tambem det_pbl_tubos.
                    if (kv.Value && ChavesDoTipoDV.EhPassadaDeTubo(kv.Key)) ch["det_pbl_tubos"] = "1";
                }
                // Subitem que so as sub-areas ligam vai ligado em todas as abas.
                foreach (string sp in SubAreasDaVista.LigadosSoNasSubAreas(t, ligNorm, ligUsu))
                {
                    foreach (string aba in ChavesDoTipoDV.Abas)
                    {
                        foreach (string k in ChavesDoTipoDV.ChavesLigado(sp, aba)) ch[k] = "1";
                        if (ChavesDoTipoDV.EhPassadaDeTubo(sp)) ch["det_" + aba + "_tubos"] = "1";
                    }
                }
            }
            // Sinaliza "esta vista TEM ajustes por vista".
            if (ch.Count > 0) ch["dv_ajustes_vista"] = "1";
            // As cotas da vista vao como estao.
            if (t.Cotas != null && !t.Cotas.Vazio)
                foreach (KeyValuePair<string, string> kv in t.Cotas.Chaves()) ch[kv.Key] = kv.Value;
            return ch;
        }
    }
}
