using System;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Gravador da tag de PECA e ACESSORIO. Aqui, o contexto da peca com que as regras (siglas,
    /// excecoes) casam: sistema, familia, tipo, categoria, descricao e a leitura dos parametros.
    /// </summary>
    public static partial class GravacaoTagPecaAcessorio
    {
        public static ContextoConexao ContextoDaPeca(Document doc, Element el)
        {
            ContextoConexao ctx = new ContextoConexao();
            if (el == null) return ctx;
            doc = doc ?? el.Document;
            FamilySymbol sym = (el as FamilyInstance)?.Symbol;
            ElementType tipo = sym ?? (doc != null ? doc.GetElement(el.GetTypeId()) as ElementType : null);
            try { ctx.Familia = (sym != null ? EscolhasDoLote.FamiliaDe(sym) : null) ?? tipo?.FamilyName ?? ""; } catch { }
            try { ctx.Tipo = EscolhasDoLote.NomeIfc(tipo?.Name ?? "") ?? ""; } catch { }
            try { ctx.Categoria = el.Category?.Name ?? ""; } catch { }
            try { ctx.Sistema = el.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString() ?? ""; } catch { }
            // Instancia primeiro; o tipo so quando a instancia nao tem o nome.
            Func<string, Parameter> achar = nome => el.LookupParameter(nome) ?? tipo?.LookupParameter(nome);
            ctx.ExisteParametro = nome => { try { return achar(nome) != null; } catch { return false; } };
            ctx.LookupParametro = nome =>
            {
                try
                {
                    Parameter p = achar(nome);
                    if (p == null) return "";
                    return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
                }
                catch { return ""; }
            };
            ctx.Descricao = ctx.LookupParametro("Descrição");
            return ctx;
        }
    }
}
