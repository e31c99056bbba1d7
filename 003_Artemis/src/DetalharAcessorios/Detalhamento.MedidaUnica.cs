/*
 * Builds the accessory-tag measurement requests of one view, so an earlier stage can measure them
 * together with its own. A temporary Detalhamento is bound to the view, loads preferences and tag
 * families, and collects the targets that are not yet tagged. Each target gets a symbol, tag texts
 * and a key. One request is kept per key that the batch has not measured yet. The static no-log
 * flag is restored in finally, and any exception returns the requests gathered so far.
 */
using System.Collections.Generic;

using Artemis.BackEnd.Detalhamento;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharAcessorios
{
    public partial class Detalhamento
    {
        /// <summary>
        /// Pedidos de medida das tags de acessório desta vista, para uma etapa anterior medi-los
        /// junto com as suas (MedidaUnicaDaVista): um por chave (tipo x símbolo x textos) ainda sem
        /// medida no lote, no primeiro ponto de medição do alvo. Sem log: é só a preparação.
        /// </summary>
        public static List<MedidaUnicaDaVista.Pedido> PedidosParaMedidaUnica(UIDocument uidoc, View view)
        {
            var pedidos = new List<MedidaUnicaDaVista.Pedido>();
            if (uidoc == null || view == null) return pedidos;
            // The previous flag value is kept so that a nested call gets it back instead of false.
            bool antes = _semLogMedidaUnica;
            _semLogMedidaUnica = true;
            try
            {
                var d = new Detalhamento { _uidoc = uidoc, _doc = uidoc.Document, _view = view, _escala = view.Scale,
                    _right = view.RightDirection, _up = view.UpDirection };
                d.CarregarPreferencias();
                if (!d.CarregarFamiliasTag()) return pedidos;
                var (alvos, _) = d.FiltrarJaTagueados(d.ColetarAlvos());
                // These three lists run parallel to alvos, so any index i that IndicesParaMedir
                // returns addresses all four.
                var chaves = new List<string>(alvos.Count);
                var textos = new List<string[]>(alvos.Count);
                var simbolos = new List<FamilySymbol>(alvos.Count);
                foreach (var el in alvos)
                {
                    FamilySymbol sym = null;
                    long tipoId = -1L;
                    // If reading the type or symbol fails, tipoId stays -1 and sym stays null. The
                    // entry is still added to keep the indices aligned, and it is skipped later.
                    try { tipoId = ElementIdCompat.ValorId(el.GetTypeId()); sym = d.GetSymForEl(el); } catch { }
                    simbolos.Add(sym);
                    textos.Add(GravacaoTagPecaAcessorio.TextosDaTag(el, Artemis.Shared.CategoriaTagRaltaTix.Acessorio));
                    chaves.Add(MedidasDoLote.Chave(MedidaUnicaDaVista.ACESSORIO, sym != null ? ElementIdCompat.ValorId(sym.Id) : -1L, tipoId, textos[textos.Count - 1], view));
                }
                var pedidas = new HashSet<string>();
                foreach (int i in GravacaoTagPecaAcessorio.IndicesParaMedir(chaves, textos))
                {
                    // pedidas.Add is false for a key already requested in this call, and Existe
                    // skips keys the batch already holds.
                    if (simbolos[i] == null || chaves[i] == null || !pedidas.Add(chaves[i]) || MedidasDoLote.Existe(chaves[i])) continue;
                    var pontos = d.PontosDeMedicaoAcessorio(alvos[i]);
                    if (pontos.Count == 0) continue;
                    // The lambda captures d, so the request keeps this temporary instance alive
                    // for the later measurement.
                    pedidos.Add(new MedidaUnicaDaVista.Pedido
                    {
                        Motor = MedidaUnicaDaVista.ACESSORIO, Chave = chaves[i], Simbolo = simbolos[i].Id,
                        El = alvos[i], Ponto = pontos[0], BbParaUv = bb => d.BbParaUv(bb)
                    });
                }
            }
            catch { }
            finally { _semLogMedidaUnica = antes; }
            return pedidos;
        }
    }
}
