using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Marca que o Criar Pranchas grava na prancha que criou (ViewSheet), no
    /// Extensible Storage da própria prancha.
    ///
    /// Campos (schema "RaltaTixMarcaPrancha"):
    /// Versao, Dono, PlanoId, LinhaId, Disciplina, Pavimento, CriadoEm, VersaoPlugin, Extra.
    ///
    /// Dono é o UniqueId da própria prancha; uma marca cujo Dono não bate com a prancha
    /// não é reconhecida.
    /// </summary>
    public sealed class MarcaPrancha
    {
        public int Versao;
        public string Dono;
        public string PlanoId;
        public string LinhaId;
        public string Disciplina;
        public string Pavimento;
        public string CriadoEm;
        public string VersaoPlugin;
        public string Extra;
    }

    /// <summary>
    /// Trava de título de vista, guardada no <c>Extra</c> da <see cref="MarcaPrancha"/> como
    /// a chave <c>tt=</c> seguida dos ids separados por vírgula. Não cria schema nem entidade nova.
    /// </summary>
    public static class TravasDeTitulo
    {
        public static HashSet<long> Ler(string extra)
        {
            var s = new HashSet<long>();
            if (string.IsNullOrEmpty(extra)) return s;
            // Entries are separated by ";", and only the one that begins with "tt=" is parsed.
            foreach (var p in extra.Split(';'))
            {
                if (!p.StartsWith("tt=", StringComparison.Ordinal)) continue;
                foreach (var x in p.Substring(3).Split(','))
                {
                    long v;
                    // Ids that fail to parse are skipped silently, so "tt=5,x,7" yields {5, 7}.
                    if (long.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) s.Add(v);
                }
            }
            return s;
        }

        /// <summary>Preserva as outras chaves do <c>Extra</c> e troca só a chave <c>tt=</c>.</summary>
        public static string Escrever(string extra, IEnumerable<long> ids)
        {
            var partes = new List<string>();
            foreach (var p in (extra ?? "").Split(';'))
                if (p.Length > 0 && !p.StartsWith("tt=", StringComparison.Ordinal)) partes.Add(p);
            var lista = new List<string>();
            // Ids are sorted so the same set always produces the same text, for example {9,3}
            // gives "tt=3,9".
            foreach (var v in System.Linq.Enumerable.OrderBy(ids, x => x)) lista.Add(v.ToString(CultureInfo.InvariantCulture));
            // An empty id set removes the key entirely instead of writing "tt=".
            if (lista.Count > 0) partes.Add("tt=" + string.Join(",", lista));
            return string.Join(";", partes);
        }
    }

    /// <summary>Uma prancha já presente no projeto, com sua marca se ela existir.</summary>
    public sealed class PranchaExistente
    {
        public long Id;
        public string UniqueId;
        public string Numero;
        public string Nome;

        /// <summary>Null quando a prancha não tem marca válida ou quando o Dono da marca não é
        /// a própria prancha.</summary>
        public MarcaPrancha Marca;

        /// <summary>Id das vistas colocadas na prancha, incluindo as tabelas. Null quando não
        /// deu para ler.</summary>
        public HashSet<long> Vistas;
    }

    public static class MarcaPranchaRaltaTix
    {
        /// <summary>
        /// This guid identifies the schema in every document; changing it orphans marks that were
        /// already written.
        /// </summary>
        public static readonly Guid SCHEMA =
            new Guid("0b50cfb5-a5de-4a03-8955-4181d66c7cc3");

        public const string NOME_SCHEMA = "RaltaTixMarcaPrancha";

        /// <summary>Versão do conteúdo (campo Versao).</summary>
        public const int VERSAO_CONTEUDO = 1;

        private const string F_VERSAO = "Versao";
        private const string F_DONO = "Dono";
        private const string F_PLANO = "PlanoId";
        private const string F_LINHA = "LinhaId";
        private const string F_DISCIPLINA = "Disciplina";
        private const string F_PAVIMENTO = "Pavimento";
        private const string F_CRIADO = "CriadoEm";
        private const string F_VPLUGIN = "VersaoPlugin";
        private const string F_EXTRA = "Extra";

        /// <summary>
        /// Grava a marca na prancha, dentro de uma transação aberta.
        /// O Dono é sempre o UniqueId da própria prancha.
        /// </summary>
        public static void Marcar(ViewSheet sheet, MarcaPrancha dados)
        {
            if (sheet == null) throw new ArgumentNullException("sheet");
            Document doc = sheet.Document;
            if (doc == null || !doc.IsModifiable)
                throw new InvalidOperationException("MarcaPranchaRaltaTix.Marcar exige transacao aberta.");

            // A null dados still writes a mark, carrying only the owner, the creation time and the
            // plugin version.
            var d = dados ?? new MarcaPrancha();

            Schema schema = _Schema(true);
            var ent = new Entity(schema);
            ent.Set<int>(F_VERSAO, VERSAO_CONTEUDO);
            // The owner comes from the sheet itself, never from dados.Dono, so a mark always names
            // the sheet it sits on.
            ent.Set<string>(F_DONO, _T(sheet.UniqueId));
            ent.Set<string>(F_PLANO, _T(d.PlanoId));
            ent.Set<string>(F_LINHA, _T(d.LinhaId));
            ent.Set<string>(F_DISCIPLINA, _T(d.Disciplina));
            ent.Set<string>(F_PAVIMENTO, _T(d.Pavimento));
            ent.Set<string>(F_CRIADO, string.IsNullOrEmpty(d.CriadoEm)
                ? DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) : d.CriadoEm);

            // Sem versão informada, grava a versão atual do plugin.
            string vp = d.VersaoPlugin;
            if (string.IsNullOrEmpty(vp))
            {
                // Falha ao obter a versão não impede a marca.
                try { vp = Artemis.Shared.MarcadorVistaRaltaTix.VersaoPlugin(); }
                catch { vp = ""; }
            }
            ent.Set<string>(F_VPLUGIN, _T(vp));
            ent.Set<string>(F_EXTRA, _T(d.Extra));

            // SetEntity replaces any mark this schema already had on the sheet.
            sheet.SetEntity(ent);
        }

        /// <summary>
        /// Lê a marca de uma prancha. Retorna null se não houver schema, se a entidade
        /// for inválida, se o Dono não for a própria prancha, ou em qualquer erro.
        /// </summary>
        public static MarcaPrancha Ler(ViewSheet sheet)
        {
            if (sheet == null) return null;
            try
            {
                if (!sheet.IsValidObject) return null;
                Schema schema = _Schema(false);
                // A document where the schema was never created holds no marks at all.
                if (schema == null) return null;
                MarcaPrancha m = _DaEntidade(sheet.GetEntity(schema));
                if (m == null) return null;
                // Marca copiada de outra prancha (Dono diferente) não conta.
                return string.Equals(m.Dono, sheet.UniqueId, StringComparison.Ordinal) ? m : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Lê todas as pranchas do projeto numa varredura, com a marca quando existe
        /// e é da própria prancha.
        /// </summary>
        public static List<PranchaExistente> LerPranchas(Document doc)
        {
            var lista = new List<PranchaExistente>();
            if (doc == null) return lista;

            Schema schema = null;
            // When the schema is missing or the lookup fails, sheets are still listed but without
            // marks.
            try { schema = _Schema(false); } catch { schema = null; }

            // Tabelas colocadas em prancha, num mapa por folha, lidas uma vez só. As tabelas de
            // revisão do carimbo ficam de fora.
            var vistasPorFolha = new Dictionary<long, HashSet<long>>();
            try
            {
                foreach (Element e in
                    new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)))
                {
                    ScheduleSheetInstance s = e as ScheduleSheetInstance;
                    // Revision schedules in the title block are skipped so they do not count as
                    // placed views.
                    if (s == null || s.IsTitleblockRevisionSchedule) continue;
                    long folha = s.OwnerViewId.ValorId();
                    HashSet<long> set;
                    if (!vistasPorFolha.TryGetValue(folha, out set))
                        vistasPorFolha[folha] = set = new HashSet<long>();
                    set.Add(s.ScheduleId.ValorId());
                }
            }
            catch { }

            foreach (Element el in
                new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
            {
                ViewSheet vs = el as ViewSheet;
                if (vs == null) continue;
                try
                {
                    // Placeholder sheets are not real sheets in the project and are left out.
                    if (vs.IsPlaceholder) continue;
                    var pe = new PranchaExistente
                    {
                        Id = vs.Id.ValorId(),
                        UniqueId = vs.UniqueId,
                        Numero = vs.SheetNumber ?? "",
                        Nome = vs.Name ?? "",
                    };
                    if (schema != null)
                    {
                        MarcaPrancha m = _DaEntidade(vs.GetEntity(schema));
                        // Só aceita a marca cujo Dono é a própria prancha.
                        if (m != null && string.Equals(m.Dono, vs.UniqueId, StringComparison.Ordinal))
                            pe.Marca = m;
                    }

                    // Vistas colocadas mais as tabelas da mesma folha.
                    try
                    {
                        pe.Vistas = new HashSet<long>();
                        foreach (ElementId vp in vs.GetAllPlacedViews()) pe.Vistas.Add(vp.ValorId());
                        HashSet<long> agend;
                        if (vistasPorFolha.TryGetValue(pe.Id, out agend))
                            foreach (long t in agend) pe.Vistas.Add(t);
                    }
                    catch { pe.Vistas = null; }

                    lista.Add(pe);
                }
                catch { }
            }
            return lista;
        }

        /// <summary>
        /// Procura o schema pelo GUID. Com criar=true, constrói o schema quando ele ainda não existe.
        /// </summary>
        private static Schema _Schema(bool criar)
        {
            Schema existente = Schema.Lookup(SCHEMA);
            // With criar=false the result is null when the schema does not exist; callers must
            // check it.
            if (existente != null || !criar) return existente;

            SchemaBuilder b = new SchemaBuilder(SCHEMA);
            b.SetSchemaName(NOME_SCHEMA);
            b.SetDocumentation("RaltaTix: prancha criada pelo Criar Pranchas (plano + linha). "
                + "Dono = UniqueId da propria prancha.");

            // Leitura e escrita abertas.
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);

            // Field names and types must stay as they are: changing them under the same guid
            // clashes with schemas already stored in documents.
            b.AddSimpleField(F_VERSAO, typeof(int));
            b.AddSimpleField(F_DONO, typeof(string));
            b.AddSimpleField(F_PLANO, typeof(string));
            b.AddSimpleField(F_LINHA, typeof(string));
            b.AddSimpleField(F_DISCIPLINA, typeof(string));
            b.AddSimpleField(F_PAVIMENTO, typeof(string));
            b.AddSimpleField(F_CRIADO, typeof(string));
            b.AddSimpleField(F_VPLUGIN, typeof(string));
            b.AddSimpleField(F_EXTRA, typeof(string));

            return b.Finish();
        }

        private static MarcaPrancha _DaEntidade(Entity ent)
        {
            // An invalid entity means this sheet has no mark under the schema.
            if (ent == null || !ent.IsValid()) return null;
            try
            {
                return new MarcaPrancha
                {
                    Versao = ent.Get<int>(F_VERSAO),
                    Dono = ent.Get<string>(F_DONO),
                    PlanoId = ent.Get<string>(F_PLANO),
                    LinhaId = ent.Get<string>(F_LINHA),
                    Disciplina = ent.Get<string>(F_DISCIPLINA),
                    Pavimento = ent.Get<string>(F_PAVIMENTO),
                    CriadoEm = ent.Get<string>(F_CRIADO),
                    VersaoPlugin = ent.Get<string>(F_VPLUGIN),
                    Extra = ent.Get<string>(F_EXTRA),
                };
            }
            catch { return null; }
        }

        private static string _T(string s) { return s ?? ""; }
    }
}
