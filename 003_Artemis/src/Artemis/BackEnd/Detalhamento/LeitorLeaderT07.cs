using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// LEITOR do leader das tags do T07: le cabeca, cotovelo e fim de cada tag inserida,
    /// no referencial (right, up) da vista, pelas POSICOES FINAIS lidas do modelo. Mede o
    /// angulo e o recuo (<see cref="MedirAngulos"/>) e, na rede de caixas
    /// (<see cref="AplicarRede"/>), reposiciona o cotovelo pelo <see cref="MedidorCaixaTexto.Pt"/>
    /// quando a telemetria pede a correcao.
    /// </summary>
    internal static class LeitorLeaderT07
    {
        /// <summary>
        /// Walks every inserted tag and, when the telemetry's net evaluation returns 1, moves the
        /// leader elbow to the point it proposes. Each tag is counted once: skipped without a box,
        /// unread, left alone, failed on set, or corrected.
        /// </summary>
        internal static void AplicarRede(List<TagInseridaT07> tags, TelemetriaSaidaReal tel,
            XYZ right, XYZ up)
        {
            foreach (TagInseridaT07 ti in tags)
            {
                // Sem caixa medida nao ha envelope contra o qual redirecionar: na duvida, nao mexeu.
                if (!ti.Cx.Ok) { tel.RedeSemCaixa++; continue; }

                double hu, hv, cu, cv, ru, rv;
                // All three reads share one try, so one failing read drops the whole tag rather
                // than keeping partial coordinates.
                try
                {
                    MedidorCaixaTexto.Uv(ti.Tag.TagHeadPosition, right, up, out hu, out hv);
                    MedidorCaixaTexto.Uv(ti.Tag.GetLeaderElbow(ti.Ref), right, up, out cu, out cv);
                    MedidorCaixaTexto.Uv(ti.Tag.GetLeaderEnd(ti.Ref), right, up, out ru, out rv);
                }
                catch (Exception)
                {
                    tel.RedeNaoLidas++;
                    continue;
                }

                double nu, nv;
                // Any return other than 1 means no change is wanted; the tag is left untouched and
                // nothing is counted here.
                if (tel.AvaliarRede(ti.Id, ti.Cx, hu, hv, cu, cv, ru, rv, out nu, out nv) != 1)
                    continue;

                try
                {
                    // SetLeaderElbow SO quando a rede pede a troca; SEMPRE pelo Pt.
                    ti.Tag.SetLeaderElbow(ti.Ref, MedidorCaixaTexto.Pt(nu, nv, ti.RefPt, right, up));
                }
                catch (Exception)
                {
                    tel.RedeErro++;
                    continue;
                }
                // Logged only after SetLeaderElbow succeeded, using the new elbow (nu, nv) with
                // the head and end read before the move.
                tel.RegistrarCorrecao(ti.Cx, hu, hv, nu, nv, ru, rv);
            }
        }

        /// <summary>
        /// Mede angulo e recuo das tags pelas POSICOES FINAIS lidas do modelo (nao pelo que
        /// se pediu). Tag nao lida e contada, nunca fabricada.
        /// </summary>
        internal static void MedirAngulos(List<TagInseridaT07> tags, TelemetriaSaidaReal tel,
            XYZ right, XYZ up)
        {
            // Same read pattern as AplicarRede but never writes to the model; a tag whose
            // positions cannot be read is counted in AngNaoLidas and gets no angle.
            foreach (TagInseridaT07 ti in tags)
            {
                double hu, hv, cu, cv, ru, rv;
                try
                {
                    MedidorCaixaTexto.Uv(ti.Tag.TagHeadPosition, right, up, out hu, out hv);
                    MedidorCaixaTexto.Uv(ti.Tag.GetLeaderElbow(ti.Ref), right, up, out cu, out cv);
                    MedidorCaixaTexto.Uv(ti.Tag.GetLeaderEnd(ti.Ref), right, up, out ru, out rv);
                }
                catch (Exception)
                {
                    tel.AngNaoLidas++;
                    continue;
                }
                tel.MedirAngulo(ti.Id, ti.Cx, hu, hv, cu, cv, ru, rv);
            }
        }
    }
}
