using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Artemis.Shared;

/// <summary>
/// A gravacao de parametro em COPIA de grupo do Revit, centralizada.
///
/// Um parametro sem <c>VariesAcrossGroups</c> nao aceita gravacao em copia de
/// grupo. Aqui se tenta liberar a variacao; se nao der, a gravacao e pulada e
/// contada por nome.
///
/// <para>
/// A rede: handler em <c>app.FailuresProcessing</c> que, diante da falha de
/// grupo, desfaz a transacao e limpa a falha, sem dialogo.
/// </para>
/// </summary>
public static class GrupoDoRevit
{
    /// <summary>Parametros liberados para variar entre grupos nesta sessao.</summary>
    public static int Liberados;

    /// <summary>Gravacoes puladas nesta sessao.</summary>
    public static int Pulados;

    /// <summary>Falhas que a rede resolveu.</summary>
    public static int RedeAcionada;

    private static Application _appRede;

    /// <summary>
    ///     Nome do parametro pulado nesta sessao, pra a soma dizer O QUE falta.
    /// </summary>
    public static readonly Dictionary<string, int> PuladosPorNome = new();

    /// <summary>GUID da falha de gravacao em copia de grupo.</summary>
    private static readonly Guid FALHA_GRUPO = new("5e68266d-05c6-4f54-aa65-5f0bac99b04e");

    /// <summary>
    ///     Vale gravar? Fora de grupo, sempre. Em COPIA de grupo: so se o tipo do
    ///     grupo foi escolhido no lote (quando ha escolhas) e se o parametro varia,
    ///     ou passa a variar, entre grupos.
    /// </summary>
    public static bool PodeGravar(Parameter p)
    {
        try
        {
            var el = p?.Element;
            // An element without a group, or with InvalidElementId, is not a group copy and is
            // always written.
            if (el is not { GroupId: not null } || el.GroupId == ElementId.InvalidElementId)
                return true;

            // ESCOLHA do lote: copia de grupo cujo tipo nao foi escolhido para enumerar fica de fora.
            if (EscolhasDoLote.Ativas)
            {
                // If the group cannot be resolved the lot filter is skipped and the check goes on
                // to the parameter test.
                var grupo = el.Document.GetElement(el.GroupId) as Group;
                if (grupo != null && !EscolhasDoLote.GruposEnumerar.Contains(ElementIdCompat.ValorId(grupo.GroupType.Id)))
                {
                    Pulados++;
                    return false;
                }
            }

            // O parametro interno -1010106 fora de FamilyInstance grava direto.
            if (p.Definition is InternalDefinition id && (long)id.BuiltInParameter is -1010106
                && el is not FamilyInstance)
                return true;

            if (p.Definition is InternalDefinition def)
            {
                if (def.VariesAcrossGroups) return true;

                // This changes the parameter definition in the document, so it needs an open
                // transaction; the result is checked again because the call may have no effect.
                def.SetAllowVaryBetweenGroups(el.Document, true);
                if (def.VariesAcrossGroups)
                {
                    Liberados++;
                    return true;
                }
            }
        }
        catch
        {
            // Na duvida, conta como pulado.
        }

        // Reached both after a failure and after an exception, so every refusal is counted in
        // Pulados, including those where the name could not be read.
        Pulados++;
        try
        {
            var nome = p.Definition.Name;
            PuladosPorNome.TryGetValue(nome, out var n);
            PuladosPorNome[nome] = n + 1;
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Liga o handler de falha de grupo, zerando os contadores da sessao.
    /// </summary>
    public static void LigarRede(Application app)
    {
        // Removing the previous handler first stops a repeated call from subscribing twice and
        // counting each failure twice.
        DesligarRede();

        int n;
        // Resets every session counter in one statement.
        n = RedeAcionada = Pulados = Liberados = 0;

        PuladosPorNome.Clear();

        // Sem app, a rede fica fora.
        if (app == null) return;

        app.FailuresProcessing += _NaFalha;
        _appRede = app;
    }

    public static void DesligarRede()
    {
        try
        {
            if (_appRede != null) _appRede.FailuresProcessing -= _NaFalha;
        }
        catch
        {
        }

        _appRede = null;
    }

    /// <summary>
    /// Falha de grupo (<see cref="FALHA_GRUPO"/>) que nao e aviso: desfaz a
    /// transacao e limpa a falha, sem dialogo.
    /// </summary>
    private static void _NaFalha(object sender, FailuresProcessingEventArgs e)
    {
        try
        {
            var ac = e.GetFailuresAccessor();

            foreach (var msg in ac.GetFailureMessages())
            {
                // Warnings are ignored; only an error with the group GUID triggers a rollback.
                if (msg.GetSeverity() == FailureSeverity.Warning) continue;

                var guid = msg.GetFailureDefinitionId().Guid;
                if (guid != FALHA_GRUPO) continue;

                RedeAcionada++;
                var opcoes = ac.GetFailureHandlingOptions();
                opcoes.SetClearAfterRollback(true);
                ac.SetFailureHandlingOptions(opcoes);
                // Rollback with ClearAfterRollback undoes the entire transaction without showing a
                // dialog, including any writes made earlier in it.
                e.SetProcessingResult(FailureProcessingResult.ProceedWithRollBack);
                return;
            }
        }
        catch
        {
            // Rede sem socorro: o Revit trata a falha do jeito nativo.
        }
    }
}
