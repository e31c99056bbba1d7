using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>Como a pasta já organiza as pranchas no Navegador.</summary>
    public sealed class OrganizacaoPranchas
    {
        public bool Lida;                          // false = não deu pra ler: não mexe em nada
        public bool Agrupa;                        // o Navegador separa as pranchas em grupos
        public bool PorReferencia;                 // agrupa por parâmetro de OUTRO elemento — o grupo não é gravado na prancha
        public long ParamId = -1;               // o parâmetro de agrupamento (valor do ElementId)
        public string ParamNome = "";           // como o usuário chama
        public List<string> Valores = new List<string>(); // os grupos que o Revit já usa, nesta ordem
        public Dictionary<long, string> ValorDaPrancha = new Dictionary<long, string>(); // prancha -> grupo dela hoje
    }

    public static class GrupoDoNavegador
    {
        /// <summary>Lê a organização ATUAL do Navegador de pranchas do documento (BrowserOrganization).</summary>
        public static OrganizacaoPranchas Ler(Document doc)
        {
            var o = new OrganizacaoPranchas();
            if (doc == null) return o;
            BrowserOrganization org = null;
            try { org = BrowserOrganization.GetCurrentBrowserOrganizationForSheets(doc); } catch { org = null; }
            o.Lida = org != null;
            if (org == null) return o;

            try
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
                {
                    var s = e as ViewSheet;
                    if (s == null) continue;

                    try
                    {
                        if (s.IsPlaceholder) continue;
                        long pid; string nome; bool porRef;
                        if (!_PrimeiroNivel(org, s, out pid, out nome, out porRef)) continue;
                        o.Agrupa = true;
                        // The first sheet that yields a parameter fixes ParamId and PorReferencia;
                        // later sheets only add their group values.
                        if (o.ParamId < 0) { o.ParamId = pid; o.PorReferencia = porRef; }
                        // Every grouped sheet gets an entry, an empty string when its folder has
                        // no name.
                        o.ValorDaPrancha[ElementIdCompat.ValorId(s.Id)] = nome ?? "";
                        if (!string.IsNullOrEmpty(nome) && !o.Valores.Contains(nome)) o.Valores.Add(nome);
                    }
                    catch { }
                }
            }
            catch { }

            if (o.ParamId != -1) o.ParamNome = NomeDoParametro(doc, o.ParamId);
            return o;
        }

        private static bool _PrimeiroNivel(BrowserOrganization org, ViewSheet s, out long pid, out string nome, out bool porRef)
        {
            pid = -1; nome = null; porRef = false;
            bool filtros = true;
            // If the filter check throws, the sheet is treated as passing; only an explicit false
            // excludes it.
            try { filtros = org.AreFiltersSatisfied(s.Id); } catch { }
            if (!filtros) return false;
            var itens = org.GetFolderItems(s.Id);
            if (itens == null || itens.Count == 0) return false;
            var item = itens[0];
            if (item == null) return false;
            nome = item.Name ?? "";
            var caminho = item.GetGroupingParameterIdPath();
            if (caminho != null && caminho.Count > 0)
            {
                // With a path longer than one, the grouping reaches through another element, so
                // the value is not stored on the sheet itself.
                pid = ElementIdCompat.ValorId(caminho[caminho.Count - 1]); // o último da sequência é o que o grupo lê agora
                porRef = caminho.Count > 1;
            }
            else return false;
            // Returns false when the sheet has no folder or no grouping path, so Ler skips it and
            // Gravar falls back to the known id.
            return pid != -1;
        }

        /// <summary>Nome amigável de um parâmetro de agrupamento (embutido ou compartilhado/de projeto).</summary>
        public static string NomeDoParametro(Document doc, long pid)
        {
            try
            {
                // Negative ids are built-in parameters and take the label from the enum;
                // non-negative ones are looked up as ParameterElement. Any failure yields an empty
                // name.
                if (pid < 0)
                    return LabelUtils.GetLabelFor((BuiltInParameter)(int)pid);
                var pe = doc?.GetElement(ElementIdCompat.DeId((long)pid)) as ParameterElement;
                if (pe != null && pe.GetDefinition() != null) return pe.GetDefinition().Name ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>O valor que uma disciplina deve ter no agrupamento: o grupo que JÁ usa o nome da sigla ou do nome da disciplina.
        /// Se nenhum grupo existente serve, devolve o nome da disciplina ou, sem ele, a sigla.</summary>
        public static string ValorPadrao(string sigla, string nomeDisciplina, IList<string> existentes)
        {
            // Without an abbreviation there is no value, even when a discipline name is given.
            if (string.IsNullOrEmpty(sigla)) return null;
            string ns = MotorPlano.NormNome(sigla), nn = MotorPlano.NormNome(nomeDisciplina);
            foreach (var v in existentes ?? new List<string>())
            {
                string nv = MotorPlano.NormNome(v);
                if (nv.Length == 0) continue;
                // Existing groups are compared by normalised name against the abbreviation or
                // discipline name, or when they contain the abbreviation as a word; the first
                // match in list order wins, so Revit's group order decides ties.
                if (nv == ns || (nn.Length > 0 && nv == nn) || MotorPlano.ContemPalavra(v, sigla)) return v;
            }
            if (!string.IsNullOrEmpty(nomeDisciplina)) return nomeDisciplina;
            return sigla;
        }

        /// <summary>Grava o valor na prancha, direto no parâmetro que a pasta usa de agrupamento.
        /// NÃO mexe em nenhum outro parâmetro. ``null`` = gravado ou nada a fazer; senão, o motivo de não ter gravado
        /// (parâmetro de outro elemento, ou de leitura só, ou de outro tipo).</summary>
        public static string Gravar(Document doc, ViewSheet sheet, string valor, long paramIdConhecido)
        {
            return Gravar(doc, sheet, valor, paramIdConhecido, false);
        }

        /// <summary>``limpar=true`` grava VAZIO mesmo — continua respeitando o parâmetro de OUTRO elemento e o read-only.</summary>
        public static string Gravar(Document doc, ViewSheet sheet, string valor, long paramIdConhecido, bool limpar)
        {
            if (doc == null || sheet == null) return null;
            // Blank values are skipped unless limpar is set; then null becomes an empty string and
            // is written.
            if (!limpar && string.IsNullOrWhiteSpace(valor)) return null;
            valor = valor ?? "";

            long pid = -1; bool outroElemento = false;
            try
            {
                BrowserOrganization org = BrowserOrganization.GetCurrentBrowserOrganizationForSheets(doc);
                if (org != null)
                {
                    string _nome;
                    _PrimeiroNivel(org, sheet, out pid, out _nome, out outroElemento);
                }
            }
            catch { pid = -1; }
            // The live organisation is preferred; paramIdConhecido is used only when it yields
            // nothing, and is then assumed to live on the sheet itself.
            if (pid == -1) { pid = paramIdConhecido; outroElemento = false; }       // pasta sem agrupamento (ou organização ilegível): manda o que foi detectado
            if (pid == -1) return null;
            string nomeAmigavel = NomeDoParametro(doc, pid);
            // A group read from another element cannot be set on the sheet, so nothing is written
            // and the reason is returned.
            if (outroElemento) return "o Navegador agrupa por um parâmetro de outro elemento (" + nomeAmigavel + "): o grupo '" + valor + "' não foi gravado";
            Parameter p = null;
            foreach (Parameter x in sheet.Parameters)
                if (x != null && x.Id != null && ElementIdCompat.ValorId(x.Id) == pid) { p = x; break; }
            if (p == null) return "a prancha não tem o parâmetro '" + nomeAmigavel + "' do Navegador: o grupo '" + valor + "' não foi gravado";
            if (p.IsReadOnly) return "o parâmetro '" + nomeAmigavel + "' do Navegador é somente leitura: o grupo '" + valor + "' não foi gravado";
            if (p.StorageType != StorageType.String) return "o parâmetro '" + nomeAmigavel + "' do Navegador não é texto: o grupo '" + valor + "' não foi gravado";
            // Set returning false and Set throwing both become a returned message instead of an
            // exception.
            try { if (!p.Set(valor)) return "o Revit recusou gravar '" + valor + "' em '" + nomeAmigavel + "'"; }
            catch (Exception ex) { return "o Revit recusou gravar '" + valor + "' em '" + nomeAmigavel + "' (" + ex.Message + ")"; }
            return null;
        }
    }
}
