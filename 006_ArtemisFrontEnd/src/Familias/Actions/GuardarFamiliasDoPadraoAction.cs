/*
 * Saves the standard families that the project loads as user copies of the .rfa files, one folder
 * per Revit year. Execute first decides whether the document can be touched at all. It then
 * classifies each family cited in the configuration through a dictionary of the project's families
 * and drops those whose copy the project already carries. The rest are exported into a temporary
 * folder, and each one is copied into the year folder. AgendarNoOcioso defers Execute to the next
 * suitable Revit Idling event through three static fields. Formatar and AvisoCurto turn the
 * resulting ResultadoGuarda into a log line and a short warning for the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>Guarda na pasta do usuário as famílias do padrão que o projeto carrega, exportando-as do documento.</summary>
    public static class GuardarFamiliasDoPadraoAction
    {
        /// <summary>Guarda as famílias do padrão citadas na configuração; a falha de uma não aborta as outras.</summary>
        /// <param name="linhasCfg">Linhas da configuração; null = lê do arquivo de configuração.</param>
        /// <param name="pastaFamilias">Raiz das famílias; null = PastaFamilias (produção).</param>
        public static ResultadoGuarda Execute(Document doc, IList<string> linhasCfg = null, string pastaFamilias = null)
        {
            // The result is filled step by step and returned on every path; the outer finally
            // stamps Ms and Linha, so even early returns carry a formatted line.
            ResultadoGuarda r = new ResultadoGuarda();
            Stopwatch cronometro = Stopwatch.StartNew();
            try
            {
                // Pasta is set before any check so that reports always show the root folder.
                r.Pasta = pastaFamilias ?? PreparoFamilias.PastaFamilias;
                // The reason is computed first but applied only after the configuration is read,
                // so even a refused run fills Plano.Citadas and Formatar can report "0 de N".
                string motivo = _MotivoParaNaoGuardar(doc);
                IList<string> linhas = linhasCfg;
                if (linhas == null)
                {
                    try
                    {
                        string cfgCaminho = ArtemisConfig.CaminhoArquivo;
                        // A missing or unreadable configuration gives an empty list, so no family
                        // is cited and nothing is saved.
                        linhas = System.IO.File.Exists(cfgCaminho) ? CfgTexto.LerLinhas(cfgCaminho) : new string[0];
                    }
                    catch
                    {
                        linhas = new string[0];
                    }
                }
                List<string> familiasDoPadrao = FamiliasProprias.CitadasNasLinhas(linhas);
                if (motivo != null)
                {
                    r.NaoGuardou = motivo;
                    r.Plano.Citadas.AddRange(familiasDoPadrao);
                    return r;
                }
                // Copies go under the year of the Revit in use; a year of zero or less stops the
                // run.
                r.Ano = VersaoArquivoRevit.VersaoHost(doc); // o ano é o do Revit em uso
                if (r.Ano <= 0)
                {
                    r.NaoGuardou = "ano do Revit desconhecido";
                    r.Plano.Citadas.AddRange(familiasDoPadrao);
                    return r;
                }
                // Names are compared case-insensitively, and the first family found with a name
                // wins; later duplicates are ignored.
                Dictionary<string, Family> porNome = new Dictionary<string, Family>(StringComparer.OrdinalIgnoreCase);
                foreach (object obj in new FilteredElementCollector(doc).OfClass(typeof(Family)))
                {
                    try
                    {
                        Family fam = obj as Family;
                        if (fam != null && !string.IsNullOrEmpty(fam.Name) && !porNome.ContainsKey(fam.Name))
                        {
                            porNome[fam.Name] = fam;
                        }
                    }
                    catch
                    {
                        // elemento sem nome: irrelevante para o cruzamento
                    }
                }
                // The classifier checks absence first and in-place before editability, so an
                // editable in-place family is classified NoLocal.
                r.Plano = FamiliasProprias.PlanejarGuarda(familiasDoPadrao,
                    delegate(string nome)
                    {
                        Family achada;
                        return !porNome.TryGetValue(nome, out achada)
                            ? EstadoFamiliaNoProjeto.Ausente
                            : achada.IsInPlace
                                ? EstadoFamiliaNoProjeto.NoLocal
                                : (achada.IsEditable ? EstadoFamiliaNoProjeto.Editavel : EstadoFamiliaNoProjeto.NaoEditavel);
                    });
                // fora do projeto, mas com cópia guardada do usuário no ano: fica como mantida.
                int numeroAchado = 0;
                string detalheAchado = null;
                foreach (string fora in r.Plano.ForaDoProjeto)
                {
                    // A family outside the project counts as kept when a user .rfa for this year
                    // exists; otherwise Formatar and AvisoCurto list it as having no stored copy.
                    if (PreparoFamiliasRegra.AcharRfaDoUsuario(r.Pasta, PreparoFamiliasRegra.NomeDeArquivo(fora) + ".rfa", r.Ano, out numeroAchado, out detalheAchado) != null)
                    {
                        r.MantidasForaDoProjeto.Add(fora);
                    }
                }
                // Só na produção: o projeto que já carrega a cópia guardada não precisa de guarda nova («sem mudança»).
                if (pastaFamilias == null)
                {
                    // The loop iterates over a copy because Remove changes Guardar; enumerating
                    // the list itself would throw InvalidOperationException.
                    foreach (string nome in new List<string>(r.Plano.Guardar))
                    {
                        if (PreparoFamilias.ProjetoJaTemCopia(doc, nome, FamiliasProprias.CaminhoGuardado(r.Pasta, r.Ano, nome)))
                        {
                            r.Plano.Guardar.Remove(nome);
                            r.SemMudanca.Add(nome);
                        }
                    }
                }
                // If every family was skipped, unchanged or outside the project, nothing is
                // exported and no temporary folder is created.
                if (r.Plano.Guardar.Count == 0)
                {
                    return r;
                }
                string pastaComAno = PreparoFamiliasRegra.PastaDoUsuario(r.Pasta, r.Ano);
                // A GUID in "N" format (32 hex digits) makes the temporary folder unique per run,
                // so parallel or leftover runs don't collide.
                string pastaTemp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Artemis_guardar_" + Guid.NewGuid().ToString("N"));
                try
                {
                    System.IO.Directory.CreateDirectory(pastaComAno);
                    Dictionary<string, string> exportados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    Dictionary<string, string> erros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // All planned families are exported in one call; exportados maps each name to
                    // its .rfa, and erros holds the reason for each failure.
                    ExportarFamiliasAction.Execute(doc, r.Plano.Guardar, pastaTemp, exportados, erros);
                    foreach (string nome in r.Plano.Guardar)
                    {
                        string saida;
                        // A name with no export entry, or whose file is missing, is recorded as a
                        // failure with the error text if there is one. The loop continues, so one
                        // failure does not stop the others.
                        if (!exportados.TryGetValue(nome, out saida) || !System.IO.File.Exists(saida))
                        {
                            string why;
                            r.Falhas.Add(nome + " (EditFamily/SaveAs nao gerou o .rfa" + (erros.TryGetValue(nome, out why) ? ": " + why : "") + ")");
                            continue;
                        }
                        try
                        {
                            string caminhoGuardado = FamiliasProprias.CaminhoGuardado(r.Pasta, r.Ano, nome);
                            // A result starting with "substituida" marks a replaced copy, which
                            // Formatar reports as a separate group.
                            string resultado = PreparoFamiliasRegra.GravarCopiaGuardada(saida, caminhoGuardado, DateTime.Now);
                            r.Guardadas.Add(nome);
                            if (pastaFamilias == null)
                            {
                                // The copy is registered in the project only in production,
                                // mirroring the ProjetoJaTemCopia check above.
                                PreparoFamilias.RegistrarCopiaNoProjeto(doc, nome, caminhoGuardado);
                            }
                            if (resultado.StartsWith("substituida", StringComparison.Ordinal))
                            {
                                r.Substituidas.Add(nome);
                            }
                        }
                        catch (Exception ex)
                        {
                            r.Falhas.Add(nome + " (copia: " + ex.Message + ")");
                        }
                    }
                }
                finally
                {
                    // The temporary folder is removed even when the export throws, and errors
                    // during deletion are swallowed.
                    try { if (System.IO.Directory.Exists(pastaTemp)) System.IO.Directory.Delete(pastaTemp, true); } catch { }
                    // The change is announced only when at least one copy was written.
                    if (r.Guardadas.Count > 0)
                        PreparoFamilias.CopiasGuardadasMudaram();
                }
                return r;
            }
            catch (Exception ex)
            {
                // Any unexpected exception becomes the refusal reason, so Formatar takes its short
                // "nada guardado" form.
                r.NaoGuardou = "excecao: " + ex.GetType().Name + ": " + ex.Message;
                return r;
            }
            finally
            {
                cronometro.Stop();
                r.Ms = cronometro.ElapsedMilliseconds;
                r.Linha = Formatar(r);
            }
        }

        /// <summary>
        /// Only one deferred request exists at a time; a later AgendarNoOcioso overwrites the
        /// document and the log.
        /// </summary>
        private static Document _docAdiado;
        private static Action<string> _logAdiado;
        private static Autodesk.Revit.UI.UIApplication _uiAdiado;

        /// <summary>
        /// Agenda a guarda para o próximo Idling do Revit em que o documento não esteja com transação aberta;
        /// o handler se desliga depois de rodar uma vez.
        /// </summary>
        public static bool AgendarNoOcioso(Document doc, Action<string> log)
        {
            if (doc == null) return false;
            try
            {
                _docAdiado = doc;
                _logAdiado = log;
                // When a handler is already attached, only the document and log are replaced, and
                // that single handler runs for the latest document.
                if (_uiAdiado != null) return true; // já há um Idling armado, ele pega este documento
                Autodesk.Revit.UI.UIApplication ui = new Autodesk.Revit.UI.UIApplication(doc.Application);
                ui.Idling += _AoFicarOcioso;
                _uiAdiado = ui;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void _AoFicarOcioso(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            try
            {
                Document doc = _docAdiado;
                // While the document has an open transaction, the handler stays attached and
                // retries on the next Idling; a null or invalid document falls through to the
                // message below.
                if (doc != null && doc.IsValidObject && doc.IsModifiable) return; // transação aberta: espera o próximo Idling
                try
                {
                    // The handler detaches before Execute runs, which makes it run once; the
                    // static fields are cleared so a new request can attach again.
                    if (_uiAdiado != null) _uiAdiado.Idling -= _AoFicarOcioso;
                }
                catch
                {
                }
                _uiAdiado = null;
                _docAdiado = null;
                Action<string> log = _logAdiado;
                _logAdiado = null;
                // If the document was closed first, only a message is logged and nothing is saved.
                string linha = (doc != null && doc.IsValidObject)
                    ? Execute(doc).Linha
                    : "[FAMILIAS] guarda adiada: documento fechado antes do Revit ficar ocioso (o proximo Salvar guarda)";
                if (log != null) log(linha);
            }
            catch
            {
                // aviso nunca derruba o app
            }
        }

        /// <summary>
        /// For example, 2 saved of 5 cited in 340 ms in Revit 2024 gives "[FAMILIAS] guardadas 2 de
        /// 5 em 340 ms | Revit 2024 -&gt; Usuario\2024 [A; B]", followed by the counts of each
        /// group.
        /// </summary>
        public static string Formatar(ResultadoGuarda r)
        {
            if (r == null) return "[FAMILIAS] guardar: sem resultado";
            int citadas = r.Plano.Citadas.Count;
            // A refused run has no year or groups, so the line gives only the cited count, the
            // time and the reason.
            if (r.NaoGuardou != null)
                return "[FAMILIAS] guardadas 0 de " + citadas + " em " + r.Ms + " ms - nada guardado: " + r.NaoGuardou;
            string s = "[FAMILIAS] guardadas " + r.Guardadas.Count + " de " + citadas + " em " + r.Ms + " ms"
                + " | Revit " + r.Ano + " -> Usuario\\" + r.Ano;
            if (r.Guardadas.Count > 0) s += " [" + string.Join("; ", r.Guardadas.ToArray()) + "]";
            if (r.Substituidas.Count > 0)
                s += " | substituidas (anterior em Usuario\\" + r.Ano + "\\_anterior): " + r.Substituidas.Count + " [" + string.Join("; ", r.Substituidas.ToArray()) + "]";
            s += " | sem mudanca: " + r.SemMudanca.Count;
            s += " | fora do projeto: " + r.Plano.ForaDoProjeto.Count + " (copia guardada mantida: " + r.MantidasForaDoProjeto.Count + ")";
            if (r.Plano.ForaDoProjeto.Count > 0) s += " [" + string.Join("; ", r.Plano.ForaDoProjeto.ToArray()) + "]";
            // fora do projeto e sem cópia guardada: listadas à parte.
            List<string> semCopia = new List<string>();
            // The families with no copy are those outside the project minus the kept ones; for
            // example, {X, Y} minus {X} gives [Y].
            foreach (string f in r.Plano.ForaDoProjeto) if (!r.MantidasForaDoProjeto.Contains(f)) semCopia.Add(f);
            s += " | sem copia guardada: " + semCopia.Count;
            if (semCopia.Count > 0) s += " [" + string.Join("; ", semCopia.ToArray()) + "]";
            s += " | puladas: " + r.Plano.Puladas.Count;
            if (r.Plano.Puladas.Count > 0) s += " [" + string.Join("; ", r.Plano.Puladas.ToArray()) + "]";
            s += " | falhas: " + r.Falhas.Count;
            if (r.Falhas.Count > 0) s += " [" + string.Join("; ", r.Falhas.ToArray()) + "]";
            return s;
        }

        /// <summary>
        /// Aviso curto do salvar quando famílias do padrão ficaram sem cópia guardada (não guardadas, puladas ou fora do projeto sem cópia);
        /// null se não há nenhuma ou se a guarda nem rodou.
        /// </summary>
        public static string AvisoCurto(ResultadoGuarda r)
        {
            // The warning is null when the run was refused, so the save shows no warning in that
            // case.
            if (r == null || r.NaoGuardou != null) return null;
            List<string> ruins = new List<string>();
            // Names still in Guardar but not in Guardadas are the failures; unchanged names were
            // already removed from Guardar and are not counted.
            foreach (string n in r.Plano.Guardar) if (!r.Guardadas.Contains(n)) ruins.Add(n);
            // Skipped entries carry a suffix that is stripped so that only the family name
            // appears.
            foreach (string n in r.Plano.Puladas) ruins.Add(_SoNome(n));
            foreach (string n in r.Plano.ForaDoProjeto) if (!r.MantidasForaDoProjeto.Contains(n)) ruins.Add(n);
            if (ruins.Count == 0) return null;
            // Up to three names are listed; with five, the text becomes "A, B, C e mais 2".
            string nomes = ruins.Count <= 3 ? string.Join(", ", ruins.ToArray()) : string.Join(", ", ruins.GetRange(0, 3).ToArray()) + " e mais " + (ruins.Count - 3);
            return "Modelo salvo. " + (ruins.Count == 1
                ? "1 família do padrão ficou"
                : ruins.Count + " famílias do padrão ficaram")
                + " sem cópia guardada (" + nomes + "): outro projeto sem ela não vai recebê-la ao detalhar.";
        }

        /// <summary>Tira o sufixo " (familia no local)" ou " (nao editavel)" do nome.</summary>
        private static string _SoNome(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Only the first suffix that matches is removed; "Viga (nao editavel)" becomes "Viga",
            // and any other string is returned unchanged.
            foreach (string cola in new string[] { " (familia no local)", " (nao editavel)" })
                if (s.EndsWith(cola, StringComparison.Ordinal)) return s.Substring(0, s.Length - cola.Length);
            return s;
        }

        /// <summary>Por que a guarda não pode mexer neste documento; null se pode.</summary>
        private static string _MotivoParaNaoGuardar(Document doc)
        {
            // The checks run in order: no document, family document, linked document, then open
            // transaction.
            if (doc == null) return "sem documento aberto";
            try
            {
                if (doc.IsFamilyDocument) return "documento de familia";
                if (doc.IsLinked) return "documento vinculado";
                // transação aberta: EditFamily recusa.
                if (doc.IsModifiable) return "transacao aberta (EditFamily recusa)";
            }
            catch (Exception ex)
            {
                // A document that throws on these properties is reported with the exception
                // message rather than raising an error.
                return "documento inacessivel: " + ex.Message;
            }
            return null;
        }
    }
}
