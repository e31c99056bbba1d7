/*
 * Seeds a user's name dictionary from a factory base embedded in the assembly as JSON, offering
 * each key at most once across sessions, and also defines a Revit command that finds a
 * purchase-list routine by reflection and runs it. Garantir runs at most once per process and
 * calls Aplicar, which loads the embedded base (CarregarDeFabrica) and the per-user sidecar
 * (LerSidecar). Aplicar then writes, updates or skips each entry, saves the dictionary when
 * something changed, and rewrites the sidecar through GravarSidecar. The static diagnostic
 * properties and the session flag are the only shared state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Windows;                      // WPF
using System.Windows.Controls;             // Button, TextBox, Expander, StackPanel, etc.
using System.Windows.Interop;              // WindowInteropHelper (dono da janela)
using System.Windows.Media;                // Brushes, colors
using Autodesk.Revit.DB;                   // Document, Element, Category, ViewSheet, Parameter…
using Autodesk.Revit.UI;                   // TaskDialog, OpenAndActivateDocument…
using Autodesk.Revit.Attributes;
using Artemis.Acesso;

namespace ComprasDoMeuJeito
{
    // --- dados da base de fabrica ---
    [System.Runtime.Serialization.DataContract]
    public class SementeEntrada
    {
        /// <summary>
        /// Chave is the dictionary key and Nome the name to write; Projetos and Ocorrencias are
        /// deserialized but not read by the code here.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name="chave")]       public string Chave { get; set; }
        [System.Runtime.Serialization.DataMember(Name="nome")]        public string Nome { get; set; }
        [System.Runtime.Serialization.DataMember(Name="projetos")]    public int Projetos { get; set; }
        [System.Runtime.Serialization.DataMember(Name="ocorrencias")] public int Ocorrencias { get; set; }
    }
    [System.Runtime.Serialization.DataContract]
    public class SementeArquivo
    {
        /// <summary>
        /// Versao is compared against the sidecar's VersaoAplicada, and VersaoAlgoritmoChave must
        /// equal VERSAO_ALGORITMO_CHAVE or nothing is applied.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name="versao_semente")]          public int Versao { get; set; }
        [System.Runtime.Serialization.DataMember(Name="versao_algoritmo_chave")]  public int VersaoAlgoritmoChave { get; set; }
        [System.Runtime.Serialization.DataMember(Name="gerado_em")]               public string GeradoEm { get; set; }
        [System.Runtime.Serialization.DataMember(Name="total")]                   public int Total { get; set; }
        /// <summary>
        /// A null or empty list makes CarregarDeFabrica return null, the same as a missing
        /// resource.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name="entradas")]                public List<SementeEntrada> Entradas { get; set; }
    }

    // --- registro do que o seed JA OFERECEU (uma vez por SEMENTE, no maximo) ---
    // Sobrevive entre sessoes. Diferencia tres coisas que, sem isso, voltavam zumbis:
    //   - o cliente REMOVEU a linha          -> nao volta sozinha (respeita a curadoria)
    //   - o cliente EDITOU o nome            -> NomeEscrito deixa de bater -> mantemos o dele
    //   - a chave ja estava no dic           -> nao e oferta nenhuma
    [System.Runtime.Serialization.DataContract]
    public class SementeOferecida
    {
        /// <summary>
        /// When loaded into Aplicar's lookup map, keys are matched case-insensitively.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name="chave")]      public string Chave { get; set; }
        /// <summary>
        /// The name the base last wrote for this key; if the dictionary still holds exactly this
        /// name, the user has not edited it and a newer base name may replace it.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name="nomeEscrito")] public string NomeEscrito { get; set; }
    }
    [System.Runtime.Serialization.DataContract]
    public class SementeSidecar
    {
        /// <summary>
        /// Once this is at least the base's Versao and the entry list is non-empty, Aplicar returns
        /// without changes.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name="versaoAplicada")]            public int VersaoAplicada { get; set; }
        [System.Runtime.Serialization.DataMember(Name="versaoAlgoritmoChave")]      public int VersaoAlgoritmoChave { get; set; }
        [System.Runtime.Serialization.DataMember(Name="aplicadaEm")]                public string AplicadaEm { get; set; }
        /// <summary>
        /// Holds the assembly path and its last write time; only informational.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name="assemblyQueAplicou")]         public string AssemblyQueAplicou { get; set; }
        [System.Runtime.Serialization.DataMember(Name="entradas")]                  public List<SementeOferecida> Entradas { get; set; }
    }

    /// <summary>
    /// All state is static, so results persist for the whole process and are overwritten by each
    /// Aplicar run.
    /// </summary>
    public static class SementeDicionario
    {
        // ---- o que esta execução fez com a semente (vai pro diagnóstico) ----
        public static string UltimaLinhaDiagnostico { get; private set; }
        /// <summary>
        /// Both counters are reset at the start of each Aplicar; UltimasPuladas counts every skip
        /// reason, including removed, edited and already-present keys.
        /// </summary>
        public static int UltimasAplicadas { get; private set; }
        public static int UltimasPuladas { get; private set; }

        /// <summary>
        /// Keys from a base built with another key algorithm would not match dictionary keys, so
        /// such a base is refused entirely.
        /// </summary>
        public const int VERSAO_ALGORITMO_CHAVE = 2;

        /// <summary>
        /// Set before Aplicar runs, so even a run that throws is not retried in the same process.
        /// </summary>
        static bool _jaTentouNestaSessao;

        // sidecar na AppData pessoal (“quem já ganhou”)
        public static string CaminhoSidecar()
        {
            // CreateDirectory does nothing if the folder exists, so every call guarantees the
            // folder before the path is used.
            string pasta = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
            System.IO.Directory.CreateDirectory(pasta);
            return System.IO.Path.Combine(pasta, "Artemis_Nomenclatura.semente.json");
        }

        // --- carga da base (recurso embutido; se não houver, nada) ---
        public static SementeArquivo CarregarDeFabrica()
        {
            // Any failure yields null, which the caller treats as "no factory base".
            try
            {
                System.Reflection.Assembly asm = typeof(SementeDicionario).Assembly;
                string recurso = null;
                foreach (string r in asm.GetManifestResourceNames())
                {
                    // Manifest names carry a namespace prefix, so the first name ending with the
                    // file name, ignoring case, is taken.
                    if (r.EndsWith("SeedDicionarioNomes.json", StringComparison.OrdinalIgnoreCase)) { recurso = r; break; }
                }
                if (recurso == null) return null;
                using (Stream s = asm.GetManifestResourceStream(recurso))
                {
                    if (s == null) return null;
                    var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(SementeArquivo),
                        new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    var arq = ser.ReadObject(s) as SementeArquivo;
                    if (arq == null || arq.Entradas == null || arq.Entradas.Count == 0) return null;
                    return arq;
                }
            }
            catch { return null; }
        }

        // --- sidecar (oferecidas + versão já aplicada) ---
        static SementeSidecar LerSidecar()
        {
            // A missing, unreadable or corrupt sidecar yields null, and Aplicar then starts a
            // fresh one at version 0, so every entry counts as never offered.
            try
            {
                string p = CaminhoSidecar();
                if (!File.Exists(p)) return null;
                using (FileStream fs = File.OpenRead(p))
                {
                    var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(SementeSidecar),
                        new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    return ser.ReadObject(fs) as SementeSidecar;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Serializes to a .tmp file first, so a failure during writing leaves the previous sidecar
        /// untouched; the old file is deleted because File.Move throws when the destination exists.
        /// </summary>
        static void GravarSidecar(SementeSidecar s)
        {
            try
            {
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(SementeSidecar),
                    new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                string tmp = CaminhoSidecar() + ".tmp";
                using (FileStream fs = File.Create(tmp)) ser.WriteObject(fs, s);
                if (File.Exists(CaminhoSidecar()))
                    File.Delete(CaminhoSidecar());
                File.Move(tmp, CaminhoSidecar());
            }
            catch (Exception ex)
            {
                // não derrubar o plugin por causa do sidecar
                UltimaLinhaDiagnostico = "sidecar nao gravado: " + ex.Message;
            }
        }

        // Peca “bruta”: parte com medida nominal (mm, cm, m, ", ”, pol) e algum digito;
        // nunca “inexistente”.
        static readonly System.Text.RegularExpressions.Regex _RX_UNIDADE = new System.Text.RegularExpressions.Regex(@"(?i)(mm|cm|\bm\b|""|”|pol)", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Example: "25 mm" is true, "mm" alone is false because it has no digit, "DN 50" is false
        /// because it has no unit, and any part starting with "[INEXISTENTE" is false.
        /// </summary>
        internal static bool ParteEhDiametro(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return false;
            if (p.TrimStart().StartsWith("[INEXISTENTE", StringComparison.OrdinalIgnoreCase)) return false;
            return _RX_UNIDADE.IsMatch(p) && System.Text.RegularExpressions.Regex.IsMatch(p, @"\d");
        }

        // chave sem a ultima parte — SO quando essa parte e “diametro”
        internal static string IrmaSemDiametro(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return null;
            // Parts are trimmed after splitting on "||", so "Tubo||PVC|| 25 mm" and "Tubo || PVC
            // || 25 mm" yield the same parts.
            var partes = chave.Split(new[] { "||" }, StringSplitOptions.None).Select(x => x.Trim()).ToList();
            // Needs at least three parts, so removing the last one still leaves two; with two
            // parts the result is null.
            if (partes.Count < 3) return null;
            if (!ParteEhDiametro(partes[partes.Count - 1])) return null;
            partes.RemoveAt(partes.Count - 1);
            // Example: "Tubo || PVC || 25 mm" becomes "Tubo || PVC"; the result uses " || " as
            // separator, so it only finds dictionary keys written in that form.
            return string.Join(" || ", partes).TrimEnd('|', ' ');
        }

        // --- aplicação: oferta única, respeita escolha do usuário ---
        // Retorna quantas entradas NOVAS foram escritas (0 em qualquer falha).
        // naoAplicadas: cada item diz O QUE e POR QUÊ.
        public static int Aplicar(Dictionary<string, EntradaNomenclatura> dic, out List<string> naoAplicadas)
        {
            // The out list is created first so callers get a non-null list even on early return.
            naoAplicadas = new List<string>();
            UltimasAplicadas = 0; UltimasPuladas = 0;
            if (dic == null) { UltimaLinhaDiagnostico = "dicionario nulo"; return 0; }

            var semente = CarregarDeFabrica();
            if (semente == null) { UltimaLinhaDiagnostico = "sem base de fabrica embutida (SeedDicionarioNomes.json)"; return 0; }
            if (semente.VersaoAlgoritmoChave != VERSAO_ALGORITMO_CHAVE)
            {
                UltimaLinhaDiagnostico = $"base de fabrica v{semente.Versao} foi colhida com o algoritmo de chave {semente.VersaoAlgoritmoChave} e este plugin usa o {VERSAO_ALGORITMO_CHAVE} — nada aplicado";
                return 0;
            }

            // A fresh sidecar has version 0, so any base with Versao of 1 or more is applied.
            SementeSidecar sd = LerSidecar() ?? new SementeSidecar { VersaoAplicada = 0, VersaoAlgoritmoChave = VERSAO_ALGORITMO_CHAVE, Entradas = new List<SementeOferecida>() };
            if (sd.Entradas == null) sd.Entradas = new List<SementeOferecida>();

            // Both conditions are required, so a sidecar with zero entries reruns the base even at
            // the same version.
            if (sd.VersaoAplicada >= semente.Versao && sd.Entradas.Count > 0)
            {
                UltimaLinhaDiagnostico = $"base de fabrica v{semente.Versao} ja aplicada ({sd.Entradas.Count} entradas oferecidas)";
                return 0;
            }

            // Rebuilt from the sidecar each run; a duplicate key keeps the later record.
            Dictionary<string, SementeOferecida> oferecidasPorChave = new Dictionary<string, SementeOferecida>(StringComparer.OrdinalIgnoreCase);
            foreach (SementeOferecida o in sd.Entradas)
                if (o != null && !string.IsNullOrEmpty(o.Chave)) oferecidasPorChave[o.Chave] = o;

            int aplicadas = 0, curadas = 0;
            foreach (SementeEntrada e in semente.Entradas)      // uma única oferta por chave (sidecar)
            {
                // Entries without key or name are skipped silently and not counted as skipped.
                if (e == null || string.IsNullOrWhiteSpace(e.Chave) || string.IsNullOrWhiteSpace(e.Nome)) continue;
                string chave = e.Chave;

                SementeOferecida ja;
                // A key offered in an earlier run is never added again; it can only be updated or
                // reported.
                if (oferecidasPorChave.TryGetValue(chave, out ja))        // JÁ OFERECIDA uma vez
                {
                    EntradaNomenclatura ent;
                    // Example: an earlier base wrote "Te 25", the user left it, and the new base
                    // says "Te 25mm", so the name and NomeEscrito both become "Te 25mm" and
                    // curadas becomes 1. The name comparison is ordinal and case-sensitive.
                    if (dic.TryGetValue(chave, out ent) && ent != null
                        && string.Equals(ent.Nome, ja.NomeEscrito, StringComparison.Ordinal)
                        && !string.Equals(ent.Nome, e.Nome, StringComparison.Ordinal))
                    {            // nome NÃO editado pelo usuário → atualiza junto
                        ent.Nome = e.Nome;
                        ja.NomeEscrito = e.Nome;
                        curadas++;
                        continue;
                    }
                    // Reached when the key is still present but the update test failed: either the
                    // user changed the name or the base name equals the current one.
                    if (dic.ContainsKey(chave)) { naoAplicadas.Add(chave + "  (voce editou este nome — mantido)"); UltimasPuladas++; continue; }
                    // The key was offered before and is now absent, so the user removed it and it
                    // is not re-added.
                    naoAplicadas.Add(chave + "  (voce removeu esta linha — nao volta sozinha)"); UltimasPuladas++;
                    continue;
                }

                if (dic.ContainsKey(chave))                               // usuário já escolheu — nada a oferecer
                {
                    naoAplicadas.Add(chave + "  (voce ja tem esta peca no dicionario)"); UltimasPuladas++;
                    // The user's current name is recorded as NomeEscrito, so a later base version
                    // with a different name for this key replaces it unless the user changes it
                    // first.
                    oferecidasPorChave[chave] = new SementeOferecida { Chave = chave, NomeEscrito = dic[chave].Nome };
                    continue;
                }
                // família já curada sem a bitola — não redescobre a mesma peça; pula.
                string irma = IrmaSemDiametro(chave);
                // A key skipped for its sibling without diameter is not recorded as offered, so it
                // is checked again on every later run.
                if (irma != null && dic.ContainsKey(irma)) { naoAplicadas.Add(chave + "  (voce curou a mesma peca sem bitola: \"" + irma + "\")"); UltimasPuladas++; continue; }

                // New entries are always created with Incluir set to true.
                dic[chave] = new EntradaNomenclatura {
                    Nome = e.Nome,
                    Incluir = true };
                oferecidasPorChave[chave] = new SementeOferecida { Chave = chave, NomeEscrito = e.Nome };
                aplicadas++;
            }

            // The dictionary is saved only when something was written or updated; runs with only
            // skips still rewrite the sidecar.
            if (aplicadas > 0 || curadas > 0)
            {
                // backup do dicionário *antes* de mexer na primeira vez
                try
                {
                    string cfg = NomenclaturaManager.GetConfigPath();
                    string backup = cfg + ".antes-da-semente-v" + semente.Versao;
                    // The backup name carries the base version and is created only if absent, so
                    // it keeps the dictionary as it was before that version first changed it.
                    if (File.Exists(cfg) && !File.Exists(backup)) File.Copy(cfg, backup);
                }
                catch { /* backup é melhoria, não condição */ }
                NomenclaturaManager.SalvarComStatus(dic);
            }
            // The version is recorded even when nothing was applied, so the next run stops at the
            // check above unless the offered list stayed empty.
            sd.VersaoAplicada = semente.Versao;
            sd.VersaoAlgoritmoChave = VERSAO_ALGORITMO_CHAVE;
            sd.AplicadaEm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            try
            {
                System.Reflection.Assembly self = typeof(SementeDicionario).Assembly;
                // The path is followed by the file's last write time, or "?" when the file is
                // missing.
                sd.AssemblyQueAplicou = self.Location + " | " + (File.Exists(self.Location) ? File.GetLastWriteTime(self.Location).ToString("dd/MM HH:mm") : "?");
            }
            catch { /* informativo, não condição */ }
            // The sidecar list is replaced by the whole map, so earlier offers and this run's
            // offers are both kept.
            sd.Entradas = oferecidasPorChave.Values.ToList();
            GravarSidecar(sd);

            UltimasAplicadas = aplicadas;
            UltimaLinhaDiagnostico = $"base de pecas v{semente.Versao}: {aplicadas} entrada(s) escrita(s), {curadas} atualizada(s), {UltimasPuladas} pulada(s) de {semente.Entradas.Count}";
            // Only new entries count in the return value; updated names appear only in the
            // diagnostic line.
            return aplicadas;
        }

        // --- ponto de entrada único ---
        // Uma tentativa por processo basta. Resultado de cada execução fica em UltimaLinhaDiagnostico.
        public static int Garantir(Dictionary<string, EntradaNomenclatura> dic)
        {
            if (_jaTentouNestaSessao) return 0;                 // não repete no mesmo processo
            _jaTentouNestaSessao = true;
            // The list of skipped keys is discarded here; only the count and the diagnostic line
            // remain.
            try { List<string> n; return Aplicar(dic, out n); }
            catch (Exception ex) { UltimaLinhaDiagnostico = "falha ao aplicar a base: " + ex.Message; return 0; }
        }
    }

    // ============================ botão “Compras do Meu Jeito” ============================
    // Chama ListaMateriaisCore.ComprasUmClique.Executar, que vem no próprio add-in.
    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    public class OrcarPorPavimento : IExternalCommand
    {
        /// <summary>
        /// The using block disposes the telemetry object when the command ends, on both success and
        /// failure.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (Artemis.Acesso.Telemetria.Uso("botao_compras"))
            {
                try
                {
                    // ComprasUmClique vem no próprio add-in (RaltaTix.dll), não numa Artemis.Exportar.dll à parte.
                    Assembly devAsm = Assembly.GetExecutingAssembly();
                    // Type.GetType returns null when the type is absent, and that case falls into
                    // the incompatible-version dialog below.
                    Type tipo = devAsm.GetType("ListaMateriaisCore.ComprasUmClique");
                    MethodInfo metodo = tipo == null ? null : tipo.GetMethod("Executar", new Type[] { typeof(UIApplication) });
                    if (metodo == null)
                    {
                        TaskDialog.Show("RaltaTix", "Versao da Artemis.Exportar.dll incompativel com este botao.\n\nReinstale o RaltaTix pelo instalador.");
                        return Result.Failed;
                    }

                    // Invoked with a null target, so the found Executar method must be static.
                    metodo.Invoke(null, new object[] { commandData.Application });
                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // Reflection wraps exceptions thrown inside the invoked method in
                    // TargetInvocationException, so the inner one is shown to give the real cause.
                    Exception interna = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    TaskDialog.Show("RaltaTix - Compras do Meu Jeito", "Nao consegui gerar a lista de compra.\n\n" + interna.GetType().Name + ": " + interna.Message);
                    return Result.Failed;
                }
            }
        }
    }

    /// <summary>
    /// Nenhuma is the first member, so it is the default value of the enum.
    /// </summary>
    public enum AcaoCarrinho { Nenhuma, GerarRelatorios, Isolar3D }
}
