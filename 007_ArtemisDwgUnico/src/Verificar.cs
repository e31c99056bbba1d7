/*
 * Rereads the merged DWG and every source DWG, then compares counts of entity type, color kind and
 * base layer name. Each source's non-empty sheets, taken in the order of the sources and then by
 * tab order, are paired by position with the merged file's sheets sorted by tab order. The model
 * spaces of all sources are summed and compared with the merged model space. A line per sheet and
 * a summary go to stdout, and the result is true only when every comparison matches and the sheet
 * counts agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Objects;

namespace Artemis.DwgUnico {
    /// <summary>Relê o unico e confere folha a folha tipos, cores e camadas contra os desenhos de origem.</summary>
    public static class Verificar {
        /// <summary>
        /// Strips one trailing "$NN", "-FNN" or "-FNN-N" suffix so that renamed copies of a layer
        /// count as the same layer. For example, "PAREDE$01" and "COTA-F02-3" become "PAREDE" and
        /// "COTA". A null name becomes "".
        /// </summary>
        private static string Base(string n) { return Regex.Replace(n ?? "", @"(\$\d\d|-F\d\d(-\d+)?)$", ""); }

        private static SortedDictionary<string, int> Conta(IEnumerable<Entity> ents, Func<Entity, string> chave) {
            SortedDictionary<string, int> d = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (Entity e in ents) {
                string k = chave(e);
                int v; d.TryGetValue(k, out v); d[k] = v + 1;
            }
            return d;
        }

        /// <summary>
        /// Only the kind of color is compared, not its value. ByLayer is tested first, then
        /// ByBlock, then true color, and anything else counts as ACI.
        /// </summary>
        private static string Cor(Entity e) {
            Color c = e.Color;
            if (c.IsByLayer) return "BL";
            if (c.IsByBlock) return "BB";
            if (c.IsTrueColor) return "TC";
            return "ACI";
        }

        /// <summary>Diferencas entre duas contagens, ou "=" se forem iguais.</summary>
        private static string Dif(SortedDictionary<string, int> a, SortedDictionary<string, int> b) {
            // A key that is missing on one side counts as 0 on that side, so a type that appears
            // only in the merged file still shows up as a difference.
            List<string> d = a.Keys.Union(b.Keys)
                .Where(k => (a.ContainsKey(k) ? a[k] : 0) != (b.ContainsKey(k) ? b[k] : 0))
                .Select(k => k + ":" + (a.ContainsKey(k) ? a[k] : 0) + "->" + (b.ContainsKey(k) ? b[k] : 0)).ToList();
            // Callers test for exactly "=". The text lists at most six differences and adds " ..."
            // when there are more.
            return d.Count == 0 ? "=" : string.Join(" ", d.Take(6)) + (d.Count > 6 ? " ..." : "");
        }

        /// <summary>Soma contagens fonte por fonte: o esperado p/ o espaco modelo do unico.</summary>
        private static void Somar(SortedDictionary<string, int> alvo, SortedDictionary<string, int> parte) {
            foreach (KeyValuePair<string, int> kv in parte) {
                int v; alvo.TryGetValue(kv.Key, out v); alvo[kv.Key] = v + kv.Value;
            }
        }

        /// <summary>Roda a checagem: true se a junção está integra, false se divergiu. Escreve o relatorio em stdout.</summary>
        public static bool Rodar(string unico, IList<string> fontes) {
            CadDocument unico2 = JuncaoDwg.Ler(unico);
            // The pairing depends on this order. A sheet that is out of place in the merged file
            // shows up as differences on several sheets.
            List<Layout> folhasU = unico2.Layouts.Where(l => l.Name != "Model").OrderBy(l => l.TabOrder).ToList();
            Console.WriteLine("RELEITURA ACadSharp: versao=" + unico2.Header.Version + " layouts=" + folhasU.Count
                              + " model=" + unico2.ModelSpace.Entities.Count());

            int k = 0, folhasOk = 0, totalFolhas = 0;
            SortedDictionary<string, int> esperadoTipo = new SortedDictionary<string, int>(StringComparer.Ordinal);
            SortedDictionary<string, int> esperadoCor = new SortedDictionary<string, int>(StringComparer.Ordinal);
            SortedDictionary<string, int> esperadoCam = new SortedDictionary<string, int>(StringComparer.Ordinal);

            foreach (string f in fontes) {
                CadDocument fonte = JuncaoDwg.Ler(f);
                // Counting starts here, before the sheet loop, so that the model spaces of all
                // sources add up to the expected counts for the merged model space.
                Somar(esperadoTipo, Conta(fonte.ModelSpace.Entities, e => e.ObjectName));
                Somar(esperadoCor, Conta(fonte.ModelSpace.Entities, Cor));
                Somar(esperadoCam, Conta(fonte.ModelSpace.Entities, e => Base(e.Layer.Name)));

                // Sheets with no entities are skipped, so they neither take a slot in the merged
                // file nor count toward totalFolhas.
                List<Layout> folhasF = fonte.Layouts
                    .Where(l => l.Name != "Model" && l.AssociatedBlock != null && l.AssociatedBlock.Entities.Any())
                    .OrderBy(l => l.TabOrder).ToList();
                foreach (Layout lf in folhasF) {
                    totalFolhas++;
                    // When the merged file runs out of sheets, the source sheet still counts in
                    // totalFolhas but can never count in folhasOk, so the check fails.
                    if (k >= folhasU.Count) { Console.WriteLine("  FALTA folha p/ " + Path.GetFileName(f) + "/" + lf.Name); continue; }
                    Layout lu = folhasU[k++];
                    List<Entity> ef = lf.AssociatedBlock.Entities.ToList();
                    List<Entity> eu = lu.AssociatedBlock.Entities.ToList();
                    string pT = Dif(Conta(ef, e => e.ObjectName), Conta(eu, e => e.ObjectName));
                    string pC = Dif(Conta(ef, Cor), Conta(eu, Cor));
                    string pA = Dif(Conta(ef, e => Base(e.Layer.Name)), Conta(eu, e => Base(e.Layer.Name)));
                    if (pT == "=" && pC == "=" && pA == "=") folhasOk++;
                    Console.WriteLine("  L" + lu.TabOrder.ToString("00") + " '" + lu.Name + "' <- " + Path.GetFileName(f) + "/" + lf.Name
                                      + ": entidades " + ef.Count + "->" + eu.Count + " tipos " + pT + " cores " + pC + " camadas " + pA);
                }
            }

            string tipoRes = Dif(esperadoTipo, Conta(unico2.ModelSpace.Entities, e => e.ObjectName));
            string corRes = Dif(esperadoCor, Conta(unico2.ModelSpace.Entities, Cor));
            string camRes = Dif(esperadoCam, Conta(unico2.ModelSpace.Entities, e => Base(e.Layer.Name)));
            // The equality totalFolhas == folhasU.Count also fails when the merged file has more
            // sheets than the sources supplied.
            bool ok = folhasOk == totalFolhas && totalFolhas == folhasU.Count && tipoRes == "=" && corRes == "=" && camRes == "=";
            Console.WriteLine("RESUMO ACadSharp: folhas iguais " + folhasOk + " de " + totalFolhas + " (unico tem " + folhasU.Count
                              + "); model soma das pranchas x unico: tipos " + tipoRes + " | cores " + corRes + " | camadas(sem $NN) " + camRes
                              + " => " + (ok ? "OK" : "DIVERGE"));
            return ok;
        }
    }
}
