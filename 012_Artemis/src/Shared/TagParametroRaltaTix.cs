/*
 * Provides a fixed lookup table that ties each tag category (Conexao, Peca, Acessorio) and each
 * field (Tag, Diametro, Altura) to a shared-parameter name, a fixed GUID, a description and the
 * Revit categories to bind. All per-field lookups route the Tag field through the single-argument
 * category methods, while Diametro and Altura exist only for Peca and Acessorio; any pair outside
 * the table throws ArgumentOutOfRangeException. TentarIdentificar runs the same table in reverse,
 * from a GUID found in a project back to its (categoria, campo). The sealed classes below are
 * plain records that carry what was read from a document, the action decided for each field or
 * shared parameter, and the totals of one "Garantir" run.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.Shared
{
    /// <summary>
    /// The GUIDs, not the names, identify each parameter, so a GUID must never change once a
    /// project holds it; names and descriptions are only the text shown.
    /// </summary>
    public static class TagParametroRaltaTix
    {
        public const string NOME_CONEXAO = "RaltaTix - Conexão - Tag";
        public const string NOME_PECA = "RaltaTix - Peça - Tag";
        public const string NOME_ACESSORIO = "RaltaTix - Acessório - Tag";

        public const string NOME_PECA_DIAMETRO = "RaltaTix - Peça - Diâmetro";
        public const string NOME_PECA_ALTURA = "RaltaTix - Peça - Altura";
        public const string NOME_ACESSORIO_DIAMETRO = "RaltaTix - Acessório - Diâmetro";
        public const string NOME_ACESSORIO_ALTURA = "RaltaTix - Acessório - Altura";

        /// <summary>
        /// These three GUIDs serve both as the category's identity and as the GUID of its Tag
        /// field, through Guid(categoria, campo).
        /// </summary>
        public static readonly Guid GUID_CONEXAO = new Guid("b0f4d669-2434-4aea-b783-9f4f1e5925b7");
        public static readonly Guid GUID_PECA = new Guid("cccf68af-0975-419e-ae63-e6c20ecb48e3");
        public static readonly Guid GUID_ACESSORIO = new Guid("68628b6b-967b-46a2-9bf1-b9d77e12c8ac");

        public static readonly Guid GUID_PECA_DIAMETRO = new Guid("60a5441c-5dc2-4138-9c20-b03e3091ab11");
        public static readonly Guid GUID_PECA_ALTURA = new Guid("1375cc4c-db55-4783-bb40-72199165532b");
        public static readonly Guid GUID_ACESSORIO_DIAMETRO = new Guid("fc52c214-5375-4b4f-9fc6-73c05079b9e3");
        public static readonly Guid GUID_ACESSORIO_ALTURA = new Guid("7fd619ac-bff5-4cd2-9328-1eb5e282c0dc");

        public const string DESCRICAO_CONEXAO =
            "Numero da conexao gravado pelo RaltaTix. A mesma peca (familia, tipo, diametros e angulo) tem o mesmo numero no projeto inteiro.";
        public const string DESCRICAO_PECA = "Sigla da peca hidrossanitaria gravada pelo RaltaTix.";
        public const string DESCRICAO_ACESSORIO = "Sigla do acessorio de tubo gravada pelo RaltaTix.";
        public const string DESCRICAO_PECA_DIAMETRO = "Diametro da peca hidrossanitaria gravado pelo RaltaTix (texto completo do rotulo).";
        public const string DESCRICAO_PECA_ALTURA = "Altura da peca hidrossanitaria gravada pelo RaltaTix (texto completo do rotulo).";
        public const string DESCRICAO_ACESSORIO_DIAMETRO = "Diametro do acessorio de tubo gravado pelo RaltaTix (texto completo do rotulo).";
        public const string DESCRICAO_ACESSORIO_ALTURA = "Altura do acessorio de tubo gravada pelo RaltaTix (texto completo do rotulo).";

        /// <summary>
        /// The column tag is kept apart from the category switches below, so Guid, Nome and the
        /// other lookups never return these values.
        /// </summary>
        public const string NOME_COLUNA = "RaltaTix - Coluna - Tag";
        public static readonly Guid GUID_COLUNA = new Guid("5bbe688c-97ef-4990-950c-5533d408117b");
        public const string DESCRICAO_COLUNA = "Nome da coluna gravado pelo RaltaTix (ex.: AF01).";

        public const string NOME_COLUNA_LEGADA = "Coluna";
        public static readonly Guid GUID_COLUNA_LEGADA = new Guid("41d949b1-0943-4010-a8b6-f217b52580f2");

        /// <summary>
        /// Returns the Tag-field GUID of a category; any enum value outside the three cases, such
        /// as an integer cast to the enum, falls past the switch and throws with its number in the
        /// message.
        /// </summary>
        public static Guid Guid(CategoriaTagRaltaTix categoria)
        {
            switch (categoria)
            {
                case CategoriaTagRaltaTix.Conexao: return GUID_CONEXAO;
                case CategoriaTagRaltaTix.Peca: return GUID_PECA;
                case CategoriaTagRaltaTix.Acessorio: return GUID_ACESSORIO;
            }
            throw new ArgumentOutOfRangeException(
                "categoria", "categoria de tag desconhecida: " + ((int)categoria).ToString());
        }

        public static string Nome(CategoriaTagRaltaTix categoria)
        {
            switch (categoria)
            {
                case CategoriaTagRaltaTix.Conexao: return NOME_CONEXAO;
                case CategoriaTagRaltaTix.Peca: return NOME_PECA;
                case CategoriaTagRaltaTix.Acessorio: return NOME_ACESSORIO;
            }
            throw new ArgumentOutOfRangeException(
                "categoria", "categoria de tag desconhecida: " + ((int)categoria).ToString());
        }

        /// <summary>
        /// Gives the Revit category of the element that carries the tag, e.g. Peca -&gt;
        /// OST_PlumbingFixtures; CategoriasDoBinding builds on it.
        /// </summary>
        public static BuiltInCategory CategoriaDaPeca(CategoriaTagRaltaTix categoria)
        {
            switch (categoria)
            {
                case CategoriaTagRaltaTix.Conexao: return BuiltInCategory.OST_PipeFitting;
                case CategoriaTagRaltaTix.Peca: return BuiltInCategory.OST_PlumbingFixtures;
                case CategoriaTagRaltaTix.Acessorio: return BuiltInCategory.OST_PipeAccessory;
            }
            throw new ArgumentOutOfRangeException(
                "categoria", "categoria de tag desconhecida: " + ((int)categoria).ToString());
        }

        /// <summary>
        /// Defines which fields each category has: Conexao has only Tag, while Peca and Acessorio
        /// have Tag, Diametro and Altura. Campos is derived from this, so a new field has to be
        /// added here and in the GUID, name and description lookups together.
        /// </summary>
        public static bool TemCampo(CategoriaTagRaltaTix categoria, CampoTagRaltaTix campo)
        {
            switch (categoria)
            {
                case CategoriaTagRaltaTix.Conexao:
                    return campo == CampoTagRaltaTix.Tag;
                case CategoriaTagRaltaTix.Peca:
                case CategoriaTagRaltaTix.Acessorio:
                    return campo == CampoTagRaltaTix.Tag
                        || campo == CampoTagRaltaTix.Diametro
                        || campo == CampoTagRaltaTix.Altura;
            }
            throw new ArgumentOutOfRangeException(
                "categoria", "categoria de tag desconhecida: " + ((int)categoria).ToString());
        }

        /// <summary>
        /// Builds the field list in a fixed order, Tag, Diametro, Altura, e.g. Conexao -&gt; [Tag]
        /// and Peca -&gt; [Tag, Diametro, Altura]; an unknown category throws from the first
        /// TemCampo call.
        /// </summary>
        public static System.Collections.Generic.IList<CampoTagRaltaTix> Campos(CategoriaTagRaltaTix categoria)
        {
            var lista = new System.Collections.Generic.List<CampoTagRaltaTix>();
            if (TemCampo(categoria, CampoTagRaltaTix.Tag)) lista.Add(CampoTagRaltaTix.Tag);
            if (TemCampo(categoria, CampoTagRaltaTix.Diametro)) lista.Add(CampoTagRaltaTix.Diametro);
            if (TemCampo(categoria, CampoTagRaltaTix.Altura)) lista.Add(CampoTagRaltaTix.Altura);
            return lista;
        }

        /// <summary>
        /// GUID FIXO do campo. O campo Tag usa o GUID da categoria; Diametro e Altura
        /// (Peca e Acessorio) tem GUID reservado proprio.
        /// </summary>
        public static Guid Guid(CategoriaTagRaltaTix categoria, CampoTagRaltaTix campo)
        {
            // Tag is checked first, so Conexao+Tag returns GUID_CONEXAO, while Conexao+Diametro
            // matches no branch and throws _ForaDaTabela. An unknown category with Tag throws from
            // Guid(categoria) on "categoria", but with any other field it throws on "campo".
            if (campo == CampoTagRaltaTix.Tag) return Guid(categoria);
            if (categoria == CategoriaTagRaltaTix.Peca)
            {
                if (campo == CampoTagRaltaTix.Diametro) return GUID_PECA_DIAMETRO;
                if (campo == CampoTagRaltaTix.Altura) return GUID_PECA_ALTURA;
            }
            else if (categoria == CategoriaTagRaltaTix.Acessorio)
            {
                if (campo == CampoTagRaltaTix.Diametro) return GUID_ACESSORIO_DIAMETRO;
                if (campo == CampoTagRaltaTix.Altura) return GUID_ACESSORIO_ALTURA;
            }
            throw _ForaDaTabela(categoria, campo);
        }

        /// <summary>
        /// Mirrors the two-argument Guid branch for branch, so a name and a GUID for the same pair
        /// always come from matching constants; change both together.
        /// </summary>
        public static string Nome(CategoriaTagRaltaTix categoria, CampoTagRaltaTix campo)
        {
            if (campo == CampoTagRaltaTix.Tag) return Nome(categoria);
            if (categoria == CategoriaTagRaltaTix.Peca)
            {
                if (campo == CampoTagRaltaTix.Diametro) return NOME_PECA_DIAMETRO;
                if (campo == CampoTagRaltaTix.Altura) return NOME_PECA_ALTURA;
            }
            else if (categoria == CategoriaTagRaltaTix.Acessorio)
            {
                if (campo == CampoTagRaltaTix.Diametro) return NOME_ACESSORIO_DIAMETRO;
                if (campo == CampoTagRaltaTix.Altura) return NOME_ACESSORIO_ALTURA;
            }
            throw _ForaDaTabela(categoria, campo);
        }

        /// <summary>
        /// Unlike Guid and Nome, an unknown category throws on "categoria" here whatever the field,
        /// because the switch default is reached before any field test.
        /// </summary>
        public static string Descricao(CategoriaTagRaltaTix categoria, CampoTagRaltaTix campo)
        {
            switch (categoria)
            {
                case CategoriaTagRaltaTix.Conexao:
                    if (campo == CampoTagRaltaTix.Tag) return DESCRICAO_CONEXAO;
                    break;
                case CategoriaTagRaltaTix.Peca:
                    if (campo == CampoTagRaltaTix.Tag) return DESCRICAO_PECA;
                    if (campo == CampoTagRaltaTix.Diametro) return DESCRICAO_PECA_DIAMETRO;
                    if (campo == CampoTagRaltaTix.Altura) return DESCRICAO_PECA_ALTURA;
                    break;
                case CategoriaTagRaltaTix.Acessorio:
                    if (campo == CampoTagRaltaTix.Tag) return DESCRICAO_ACESSORIO;
                    if (campo == CampoTagRaltaTix.Diametro) return DESCRICAO_ACESSORIO_DIAMETRO;
                    if (campo == CampoTagRaltaTix.Altura) return DESCRICAO_ACESSORIO_ALTURA;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        "categoria", "categoria de tag desconhecida: " + ((int)categoria).ToString());
            }
            throw _ForaDaTabela(categoria, campo);
        }

        /// <summary>
        /// Traduz um GUID do projeto no (categoria, campo) que ele reserva. O GUID e' o vinculo da
        /// coluna com o parametro; devolver isto na leitura e' o que deixa o chamador editar o NOME
        /// sem perder o vinculo.
        /// </summary>
        public static bool TentarIdentificar(Guid guid, out CategoriaTagRaltaTix categoria, out CampoTagRaltaTix campo)
        {
            // Searches every category yielded by TagConexaoPadrao.Categorias() and, for each, only
            // the fields Campos allows; the first pair whose GUID equals the input wins, and a
            // category that list does not yield is never matched.
            foreach (var c in TagConexaoPadrao.Categorias())
            {
                foreach (var f in Campos(c))
                {
                    if (Guid(c, f) != guid) continue;
                    categoria = c;
                    campo = f;
                    return true;
                }
            }
            // C# requires out parameters to be assigned, so a miss still sets Conexao/Tag; these
            // values mean nothing unless the method returned true.
            categoria = CategoriaTagRaltaTix.Conexao;
            campo = CampoTagRaltaTix.Tag;
            return false;
        }

        /// <summary>
        /// Lists the categories a binding must cover, with the element's own category first:
        /// Conexao -&gt; [OST_PipeFitting, OST_PipeAccessory], Peca -&gt; [OST_PlumbingFixtures],
        /// Acessorio -&gt; [OST_PipeAccessory].
        /// </summary>
        public static System.Collections.Generic.IList<BuiltInCategory> CategoriasDoBinding(CategoriaTagRaltaTix categoria)
        {
            var lista = new System.Collections.Generic.List<BuiltInCategory>();
            lista.Add(CategoriaDaPeca(categoria));
            if (categoria == CategoriaTagRaltaTix.Conexao) lista.Add(BuiltInCategory.OST_PipeAccessory);
            return lista;
        }

        /// <summary>
        /// Returns the exception instead of throwing it, so callers write "throw
        /// _ForaDaTabela(...)" and the compiler sees that the method ends there. The message names
        /// the category and the field and adds the field's integer value.
        /// </summary>
        private static ArgumentOutOfRangeException _ForaDaTabela(CategoriaTagRaltaTix categoria, CampoTagRaltaTix campo)
        {
            return new ArgumentOutOfRangeException(
                "campo", "a tag de " + categoria.ToString() + " nao tem o campo " + campo.ToString() + " (" + ((int)campo).ToString() + ")");
        }
    }

    /// <summary>
    /// Uma ligacao de parametro com as categorias alvo, lida do documento como dado.
    /// </summary>
    public sealed class BindingLidoTag
    {
        /// <summary>
        /// Because Guid is a struct and cannot be null, TemGuid tells whether the Guid field holds
        /// a value that was read or only its default.
        /// </summary>
        public string Nome;
        public bool TemGuid;
        public Guid Guid;
        public bool DeTipo;
        /// <summary>
        /// Each flag tells whether the binding covers the target of matching index in the snapshot
        /// (NomeAlvo0, NomeAlvo1).
        /// </summary>
        public bool CobreAlvo0;
        public bool CobreAlvo1;
        public string Descricao;
    }

    /// <summary>Um shared pertencente a documento neste .rvt.</summary>
    public sealed class SharedDoDocumentoTag
    {
        public string Nome;
        public Guid Guid;
    }

    /// <summary>
    /// Um campo reservado da tag, com o que foi lido, a acao decidida e o estado final.
    /// </summary>
    public sealed class CampoLidoTag
    {
        /// <summary>
        /// One entry per reserved field of the tag, filled in stages: first what was read (Guid,
        /// Nome, Pedido, target flags), then the chosen Acao, then Executado, Estado and Motivo.
        /// </summary>
        public CampoTagRaltaTix Campo;
        public Guid Guid;
        public string Nome;
        public bool Pedido;
        public bool LidoPelaTag;
        public bool Alvo0;
        public bool Alvo1;
        /// <summary>
        /// Starts as NaoConferido so an entry that was never checked cannot look like one that
        /// needs no action.
        /// </summary>
        public AcaoParametroProprio Acao = AcaoParametroProprio.NaoConferido;
        public string Homonimos = "";

        // ---- ACAO ----
        public bool Executado;
        /// <summary>
        /// Defaults to Falhou, so a field that never reaches the action stage reports as failed and
        /// never as ok.
        /// </summary>
        public EstadoParametroTag Estado = EstadoParametroTag.Falhou;
        public string Motivo;
    }

    /// <summary>
    /// Um shared pedido pela tag, com a acao no vinculo do documento.
    /// </summary>
    public sealed class SharedDaTagLido
    {
        // ---- que SHARED e' ----
        public Guid Guid;
        /// <summary>
        /// Nome and SpecTypeId describe the shared parameter found in the tag family; Familia names
        /// the family it came from.
        /// </summary>
        public string Nome;
        public string SpecTypeId;
        public string Familia;

        // ---- O shared ESTA na familia da tag ----
        public bool EhParametroDaFamiliaDeTag;

        // ---- Contagens por alvo ----
        public int Colocados0;
        /// <summary>
        /// Counts come in pairs per target: suffix 0 for the first target category and 1 for the
        /// second, with Exemplo holding one sample for the report.
        /// </summary>
        public int ComGuid0;
        public int SemInstanciaComGuid0;
        public string Exemplo0;
        public int Colocados1;
        public int ComGuid1;
        public int SemInstanciaComGuid1;
        public string Exemplo1;

        // ---- ACAO: o vinculo do DOCUMENTO ----
        public bool Entra;
        /// <summary>
        /// Entra and Acao record whether this shared parameter goes into the document binding and
        /// how; Alvo0/Alvo1 record which targets the action aims at.
        /// </summary>
        public AcaoVinculoShared Acao;

        // ---- Mira por alvo ----
        public bool Alvo0;
        public bool Alvo1;

        // ---- ACAO ----
        public bool Executado;
        /// <summary>
        /// Relido is set apart from Executado, so a run can tell an action that was carried out
        /// from one whose result was read back afterwards.
        /// </summary>
        public bool Relido;
        public string Motivo;
    }

    /// <summary>
    /// Holds a read-only snapshot of a document for one tag category: its bindings, the shared
    /// parameters it owns, the state of each reserved field and of each shared parameter in the tag
    /// families, plus any read error.
    /// </summary>
    public sealed class RetratoParametrosTag
    {
        public CategoriaTagRaltaTix Categoria;
        /// <summary>
        /// Starts at one target; when a second target exists, the *Alvo1 fields here and in the
        /// entry classes apply as well.
        /// </summary>
        public int NAlvos = 1;

        /// <summary>
        /// Target names start empty rather than null, so they can be joined into text without a
        /// null check.
        /// </summary>
        public string NomeAlvo0 = "";
        public string NomeAlvo1 = "";

        public List<BindingLidoTag> Bindings = new List<BindingLidoTag>();
        public List<SharedDoDocumentoTag> SharedDoDocumento = new List<SharedDoDocumentoTag>();
        public List<CampoLidoTag> Campos = new List<CampoLidoTag>();
        public List<SharedDaTagLido> SharedDaTag = new List<SharedDaTagLido>();

        public bool DocTemAlvo0;
        public bool DocTemAlvo1;
        /// <summary>
        /// FamiliasNaoLidas counts tag families that could not be read, so the totals can show an
        /// incomplete read.
        /// </summary>
        public int FamiliasDeTag;
        public int FamiliasNaoLidas;
        public string ErroLeitura;
        public List<string> Detalhes = new List<string>();
    }

    /// <summary>
    /// O que UM "Garantir" leu e fez nos parametros da tag.
    /// </summary>
    public sealed class ResultadoGarantirParametrosTag
    {
        /// <summary>
        /// Totals of one Garantir run, grouped as read counts and then action counts, with Ms
        /// holding the elapsed milliseconds.
        /// </summary>
        public CategoriaTagRaltaTix Categoria;
        public string Erro;
        public int FamiliasDeTag;
        public int FamiliasNaoLidas;

        // ---- O que foi LIDO ----
        public int SharedLidos;
        public int SharedJaVinculados;
        public int SharedParaCompletar;
        public int SharedParaCriar;
        public int SharedNaFamiliaDaPeca;
        public int SharedParcial;
        public int SharedPorCima;
        public int SharedConflitoTipo;
        public int SharedConflitoTipoSemCategoria;
        public int SharedSemCategoriaAlvo;
        public int SharedProprios;
        public int SharedIgnorados;
        public int SharedHomonimos;

        // ---- ACAO ----
        public int SharedCompletados;
        public int SharedCriados;
        public int SharedFalhas;
        public int SharedFeitos;
        public int SharedRelidos;
        /// <summary>
        /// TransacoesDesfeitas is kept next to Transacoes, so the number actually kept is the
        /// difference between them.
        /// </summary>
        public int Transacoes;
        public int TransacoesDesfeitas;
        public long Ms;
        public List<CampoLidoTag> Campos = new List<CampoLidoTag>();
        public List<SharedDaTagLido> SharedDaTag = new List<SharedDaTagLido>();
        /// <summary>
        /// Keys compare case-insensitively, so "Tubo" and "TUBO" land in the same list of GUIDs.
        /// </summary>
        public Dictionary<string, List<Guid>> GuidsPorFamilia =
            new Dictionary<string, List<Guid>>(StringComparer.OrdinalIgnoreCase);
        public List<string> Detalhes = new List<string>();

        /// <summary>Resumo em uma linha.</summary>
        public string Resumo = "";

        /// <summary>Estado de UM campo reservado (Falhou se nao foi lido).</summary>
        public EstadoParametroTag Estado(CampoTagRaltaTix campo)
        {
            // Takes the state of the first entry for the field; a field with no entry reads as
            // Falhou, never as ok.
            foreach (var l in Campos) if (l.Campo == campo) return l.Estado;
            return EstadoParametroTag.Falhou;
        }

        /// <summary>Verdadeiro se o estado do campo esta ok.</summary>
        public bool CampoOk(CampoTagRaltaTix campo)
        {
            // Leaves the choice of which states count as ok to GarantirParametrosTagRegra.EstaOk,
            // so missing fields also count as not ok through Estado.
            return GarantirParametrosTagRegra.EstaOk(Estado(campo));
        }

        /// <summary>Quantas acoes de criar ou completar categorias ha nos campos e nos shared.</summary>
        public int AcoesExecutaveis
        {
            // Counts only Criar and CompletarCategorias across both lists. For example, two fields
            // marked Criar and one shared parameter marked CompletarCategorias give 3; every other
            // action adds nothing.
            get
            {
                int n = 0;
                foreach (var l in Campos)
                    if (l.Acao == AcaoParametroProprio.CompletarCategorias
                        || l.Acao == AcaoParametroProprio.Criar) n++;
                foreach (var l in SharedDaTag)
                    if (l.Acao == AcaoVinculoShared.CompletarCategorias
                        || l.Acao == AcaoVinculoShared.Criar) n++;
                return n;
            }
        }
    }
}
