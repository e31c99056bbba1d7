/*
 * Decides which way a vertical pipe column (prumada) leaves the current view, and whether a pipe
 * belongs to the view's crop, for plan views, views with a section box and section views. Pipe
 * endpoints are collected and the view's Z or V range is read. In plans that range is re-read at
 * the lowest endpoint through FaixaZEfetivaEmComOrigem. The decision itself is handed to static
 * helpers in SentidoColunaPorLimite, together with per-endpoint probe results from _sondaDaVista
 * and _sondaTolDaVista. In plans, _ContinuaNaVertical is passed as a callback that walks pipe
 * connections to see whether the same column continues up or down. Several methods catch
 * exceptions and fall back to null, false or true.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using Artemis.Core;
using ElementId = Autodesk.Revit.DB.ElementId;
using Parameter = Autodesk.Revit.DB.Parameter;
using SysRegex = System.Text.RegularExpressions.Regex;
using SysMatch = System.Text.RegularExpressions.Match;
using SysRegexOptions = System.Text.RegularExpressions.RegexOptions;
using WpfPoint = System.Windows.Point;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Verifica se a continuacao do tubo sai da vista pelo topo ou pela base,
        /// a partir dos conectores mais alto e mais baixo.
        /// </summary>
        private bool ContinuacaoSaiDaVista(Autodesk.Revit.DB.Element el, double zTopVista, double zBotVista, out string motivo)
        { try
          {   motivo = "";
              // Only MEP curves with a connector manager are judged; anything else gives false
              // with an empty motivo.
              Autodesk.Revit.DB.MEPCurve me = el as Autodesk.Revit.DB.MEPCurve;
              if (me == null || me.ConnectorManager == null) return false;
              // tubo curto: sai da conta.
              try { Curve cC = (el.Location as LocationCurve)?.Curve; if(cC!=null){ double cm=UnitUtils.ConvertFromInternalUnits(cC.Length, UnitTypeId.Meters); if(cm<CONTINUACAO_COMP_MIN_M){ motivo=$"curto ({cm:F2}m < {CONTINUACAO_COMP_MIN_M:F2}m)"; return false;}}} catch {}
              // conector no topo e conector na base.
              Autodesk.Revit.DB.Connector cT=null, cB=null;
              // Scans every connector and keeps the highest and the lowest by origin Z; on ties
              // the first connector seen is kept.
              foreach (Autodesk.Revit.DB.Connector n in me.ConnectorManager.Connectors)
              {   if (cT==null || n.Origin.Z>cT.Origin.Z) cT=n;
                  if (cB==null || n.Origin.Z<cB.Origin.Z) cB=n;
              }
              // With one connector, or two at the same Z (a level run), both picks are the same
              // connector, so the pipe is not treated as leaving the view.
              if (cT==null || cB==null || cT==cB) return false;
              string estT=EstadoDaContinuacao(el,cT,true,zTopVista,zBotVista);
              string estB=EstadoDaContinuacao(el,cB,false,zTopVista,zBotVista);
              motivo="topo="+estT+" base="+estB;
              // Either end reported as "SAI" is enough; motivo records both states so the log
              // shows which end decided.
              return estT=="SAI" || estB=="SAI";
          }
          catch(Exception ex) { motivo=$"erro: {ex.Message}"; return false; }
        }
        
        /// <summary>
        /// Sentido da coluna pelo limite da vista, a partir de um unico tubo.
        /// </summary>
        private string SentidoPeloLimiteDaVista(Autodesk.Revit.DB.Element el, out string motivo)
        {   motivo=null;
            Autodesk.Revit.DB.Curve curva=(el.Location as Autodesk.Revit.DB.LocationCurve)?.Curve;
            // An element without a location curve returns null before the segment logic, with
            // motivo left null.
            if (curva==null) return null;
            return SentidoPeloLimiteDosSegmentos(new List<Autodesk.Revit.DB.Element>{el}, out motivo);
        }
        
        /// <summary>
        /// Returns the measured range for a plan region id, or null when the id is negative (the -1
        /// used when no origin was found), the map is missing or it has no entry.
        /// </summary>
        private Artemis.BackEnd.Detalhamento.SentidoColunaPorLimite.FaixaMedidaPR FaixaMedidaDaPR(long prId)
        { Artemis.BackEnd.Detalhamento.SentidoColunaPorLimite.FaixaMedidaPR f;
            return prId>=0 && _faixaMedidaDaVista!=null && _faixaMedidaDaVista.TryGetValue(prId, out f)
                ? f : null;
        }

        private bool? SondaDaPonta(Autodesk.Revit.DB.Element el, int ponta)
        { Tuple<bool?, bool?, string> s;
            // An entry whose third item holds text counts as a failed probe and gives null, just
            // like a missing entry.
            if (el==null || _sondaDaVista==null || !_sondaDaVista.TryGetValue(Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id), out s) || s.Item3!=null)
                return null;
            // Endpoint 0 reads the first item; any other value reads the second.
            return ponta!=0 ? s.Item2 : s.Item1;
        }

        private bool? SondaTolDaPonta(Autodesk.Revit.DB.Element el, int ponta)
        { Tuple<bool?, bool?> s;
            if (el==null || _sondaTolDaVista==null || !_sondaTolDaVista.TryGetValue(Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id), out s) || s==null)
                return null;
            // Same mapping as SondaDaPonta: endpoint 0 reads the first item, any other value the
            // second.
            return ponta!=0 ? s.Item2 : s.Item1;
        }

        private string SentidoPeloLimiteDosSegmentos(IList<Autodesk.Revit.DB.Element> segs, out string motivo)
    { motivo=null;
        List<Autodesk.Revit.DB.XYZ> pontas=new List<Autodesk.Revit.DB.XYZ>();
        List<Autodesk.Revit.DB.Element> elsS=new List<Autodesk.Revit.DB.Element>();
        List<int> endsS=new List<int>();
        foreach (Autodesk.Revit.DB.Element el in segs)
        { try
            { Autodesk.Revit.DB.Curve c=(el?.Location as Autodesk.Revit.DB.LocationCurve)?.Curve;
                if (c==null) continue;
                // Both endpoints of each curve-based segment are kept; elements without a location
                // curve, or that throw, are skipped silently.
                for (int end=0; end<2; end++) { pontas.Add(c.GetEndPoint(end)); elsS.Add(el); endsS.Add(end);}
            }
            catch {}
        }
        if (pontas.Count==0) return null;
        // Only plan views without a usable section box go on to the probe-based decision below;
        // every other case sends the endpoints to SentidoPeloLimite.
        if (!(_ehPlanta && (_sectionBox==null || _sbTransform==null))) return SentidoPeloLimite(pontas, out motivo);
        bool zValidos=!_planZMax.HasValue && !_planZMin.HasValue;
        List<Artemis.BackEnd.Detalhamento.SentidoColunaPorLimite.SegmentoSondado> segmentosP=new List<Artemis.BackEnd.Detalhamento.SentidoColunaPorLimite.SegmentoSondado>();
        List<Autodesk.Revit.DB.Element> elsP=new List<Autodesk.Revit.DB.Element>();
        Autodesk.Revit.DB.XYZ topP=null;
        foreach (Autodesk.Revit.DB.Element el in segs)
        { try
            { Autodesk.Revit.DB.Curve c=(el?.Location as Autodesk.Revit.DB.LocationCurve)?.Curve;
                if (c==null) continue;
                Autodesk.Revit.DB.XYZ p0=c.GetEndPoint(0);
                Autodesk.Revit.DB.XYZ p1=c.GetEndPoint(1);
                // Each segment carries both end Zs, the probe results for each end and whether its
                // id is in the visible-column set.
                segmentosP.Add(new Artemis.BackEnd.Detalhamento.SentidoColunaPorLimite.SegmentoSondado{ Id=Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id), Z0=p0.Z, Z1=p1.Z, Sonda0=SondaDaPonta(el,0), Sonda1=SondaDaPonta(el,1), Tol0=SondaTolDaPonta(el,0), Tol1=SondaTolDaPonta(el,1), Visivel=_colunaVisivelDaVista!=null && _colunaVisivelDaVista.Contains(Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id)) });
                // elsP grows in step with segmentosP, so the index s passed back by the callback
                // at the end maps to the same element.
                elsP.Add(el);
                // Although named topP, this keeps the endpoint with the lowest Z across all
                // segments.
                foreach (Autodesk.Revit.DB.XYZ pp in new[]{p0,p1}) { if (topP==null || pp.Z<topP.Z) topP=pp;}
            }
            catch {}
        }
        if (segmentosP.Count==0) return null;
        // Missing plan limits become infinite bounds.
        double zTopVista=_planZMax ?? double.PositiveInfinity;
        double zBotVista=_planZMin ?? double.NegativeInfinity;
        // faixa Z efetiva na ponta mais baixa, com o PR de origem
        long prIdFotada=-1;
        // If reading the effective range fails, the plan limits stay in place and prIdFotada stays
        // -1, so FaixaMedidaDaPR gives null.
        try
        { var f2=FaixaZEfetivaEmComOrigem(topP); zTopVista=f2.Item1; zBotVista=f2.Item2; prIdFotada=f2.Item3;}
        catch {}
        // The callback lets the decision ask, for segment s and endpoint p, whether the column
        // continues vertically up or down.
        return Artemis.BackEnd.Detalhamento.SentidoColunaPorLimite.DecidirSegmentosNaPlanta(
            segmentosP, zValidos, zBotVista, zTopVista,
            FaixaDaPlanRegionLida(prIdFotada), FaixaMedidaDaPR(prIdFotada),
            M2Ft(PLANTA_TOL_CRUZA_MM),
            (s, p, cima) => _ContinuaNaVertical(elsP[s], p, cima),
            out motivo);
    }
        
        private string SentidoPeloLimite(IList<Autodesk.Revit.DB.XYZ> pontas, out string motivo)
    { motivo=null;
        if (pontas==null || pontas.Count==0) return null;
        // Helper: as 3 coordenadas de um ponto num array.
        Func<Autodesk.Revit.DB.XYZ,double[]> t3=q=>new[]{q.X,q.Y,q.Z};
        // The section box is checked first, so any view with both box and transform is judged in
        // box-local terms with an M2Ft(1.0) tolerance.
        if (_sectionBox!=null && _sbTransform!=null)
        { // 3D: a prumada dentro de uma caixa de corte.
            return Artemis.BackEnd.Detalhamento.SentidoColunaPorLimite.DecidirPrumadaNaCaixa(
                pontas.Select(t3).ToList(),
                t3(_sbTransform.Origin),
                t3(_sbTransform.BasisZ),
                _sectionBox.Min.Z, _sectionBox.Max.Z,
                M2Ft(1.0),
                out motivo);
        }
        if (_ehPlanta)
        { // Planta: faixa de z útil da vista (a do recorte).
            // A plan missing either limit gives no direction.
            if (!_planZMax.HasValue || !_planZMin.HasValue)
                return null;

            double zTopVista = _planZMax.Value;
            double zBotVista = _planZMin.Value;

            // Re-leitura da faixa pela ponta mais baixa.
            Autodesk.Revit.DB.XYZ pontaBaixa = pontas.OrderBy(q => q.Z).First();
            // If the re-read fails, the plan's own limits are kept.
            try
            { var fE = FaixaZEfetivaEmComOrigem(pontaBaixa);
                zTopVista = fE.Item1;
                zBotVista = fE.Item2;
            }
            catch {}

            // In plans only the endpoint Zs matter, with PLANTA_TOL_CRUZA_MM converted by M2Ft as
            // the tolerance.
            return Artemis.BackEnd.Detalhamento.SentidoColunaPorLimite.DecidirPrumada(
                pontas.Select(q => q.Z).ToList(), zBotVista, zTopVista, M2Ft(PLANTA_TOL_CRUZA_MM), out motivo);
        }
        if (_view is Autodesk.Revit.DB.ViewSection)
        {   Nullable<(double cMin, double vMin, double cMax, double vMax)> crop = CalcularCropFiltroUv(false);
            if (crop==null) return null;
            return Artemis.BackEnd.Detalhamento.SentidoColunaPorLimite.DecidirPrumada(
                pontas.Select(q => UvDePt(q).Item2).ToList(),
                crop.Value.vMin, crop.Value.vMax, M2Ft(1.0), out motivo);
        }
        // Any other view type gives no direction.
        return null;
    }
        
        private string SentidoDaPrumadaNaVista(List<Detalhamento.TuboEntry> corrente, out string motivo)
    {   motivo=null;
        // Entries without an element are dropped, but the count written to motivo is of the full
        // list, null entries included.
        List<Autodesk.Revit.DB.Element> els=corrente.Where(t => t!=null && t.el!=null)
                                         .Select(t => t.el).ToList();
        if (els.Count==0) return null;
        string motivoSeg;
        string r=SentidoPeloLimiteDosSegmentos(els, out motivoSeg);
        // motivo is filled only when a direction was found; otherwise it stays null.
        if (r!=null) motivo=motivoSeg+" (a prumada: "+corrente.Count+" segmentos)";
        return r;
    }
        
        private bool ColunaPassaNoRecorte(Autodesk.Revit.DB.Element el, Autodesk.Revit.DB.XYZ ptBase, Autodesk.Revit.DB.XYZ ptTopo)
     { // Detecta se o tubo atravessa o recorte da vista atual (porção Z visível),
      // mesmo que nenhum dos pontos (base/topo) esteja DENTRO do recorte.
        try {
                if (_ehPlanta)
                {   // Sem faixa = nao tem como julgar, responda true (incluir).
                    if (!_planZMin.HasValue || !_planZMax.HasValue) return true;
                    double? zMin = _planZMin;
                    double? zMax = _planZMax;
                    try
                    { var fE = FaixaZEfetivaEmComOrigem(ptBase);
                        zMax = fE.Item1;
                        zMin = fE.Item2;
                    }
                    catch {}
                    if (zMin.HasValue && zMax.HasValue)
                    {   double zLo=Math.Min(ptBase.Z, ptTopo.Z);
                        double zHi=Math.Max(ptBase.Z, ptTopo.Z);
                        double tol=M2Ft(PLANTA_TOL_CRUZA_MM);
                        // Crossing the bottom needs the low end to be below zMin by more than tol.
                        // With zMin=0 and tol=0.1, a pipe from -0.05 to 3 does not cross, but one
                        // from -0.2 to 3 does. The top test is the mirror case. A pipe wholly
                        // inside the range crosses neither edge and gives false.
                        bool cruzaBase = zLo < zMin.Value - tol && zHi > zMin.Value;
                        bool cruzaTopo = zHi > zMax.Value + tol && zLo < zMax.Value;
                        return cruzaBase || cruzaTopo;
                    }
                    return true;
                }
            if(_sectionBox != null && _sbTransform != null)
                { // 3D: transforma pra coordenadas locais e testa cruzamento da caixa
                    // Both endpoints are mapped into the box's local coordinates so they can be
                    // compared directly with Min and Max.
                    var inv = _sbTransform.Inverse;
                    var lb = inv.OfPoint(ptBase);
                    var lt = inv.OfPoint(ptTopo);
                    bool inRangeBase = lb.X >= _sectionBox.Min.X && lb.X <= _sectionBox.Max.X && lb.Y >= _sectionBox.Min.Y && lb.Y <= _sectionBox.Max.Y && lb.Z >= _sectionBox.Min.Z && lb.Z <= _sectionBox.Max.Z;
                    bool inRangeTop  = lt.X >= _sectionBox.Min.X && lt.X <= _sectionBox.Max.X && lt.Y >= _sectionBox.Min.Y && lt.Y <= _sectionBox.Max.Y && lt.Z >= _sectionBox.Min.Z && lt.Z <= _sectionBox.Max.Z;
                    if (inRangeBase != inRangeTop) return true;     // uma ponta dentro da caixa
                    // Both ends outside still counts when the segment passes through the box.
                    if (!inRangeBase && !inRangeTop && SegmentoCruzaBoxLocal(lb, lt)) return true;
                    // A pipe wholly inside the box is included only if EntraCondicionalD369
                    // accepts it.
                    if (inRangeBase && inRangeTop) return EntraCondicionalD369(el,"3D inteira na caixa");
                    return false;
                }
            if (_view is Autodesk.Revit.DB.ViewSection) {
                Nullable<(double cMin, double vMin, double cMax, double vMax)> crop = CalcularCropFiltroUv(false);
                if (crop != null)
                {   double vBase = UvDePt(ptBase).Item2;
                    double vTopo = UvDePt(ptTopo).Item2;
                    double vLo = Math.Min(vBase, vTopo);
                    double vHi = Math.Max(vBase, vTopo);
                    // The comparisons are strict, so an endpoint lying exactly on vMin or vMax
                    // does not count as crossing that edge.
                    bool cruzaMin = vLo < crop.Value.vMin && vHi > crop.Value.vMin;
                    bool cruzaMax = vLo < crop.Value.vMax && vHi > crop.Value.vMax;
                    // When neither edge is crossed, the pipe is included only if InteiroNoRecorte
                    // places it wholly inside and EntraCondicionalD369 accepts it.
                    if (!cruzaMin && !cruzaMax)
                        return Artemis.BackEnd.Detalhamento.ColunaJaNomeada.InteiroNoRecorte(vBase, vTopo, crop.Value.vMin, crop.Value.vMax)
                            && EntraCondicionalD369(el, "corte inteira no recorte");
                    if (cruzaMin && cruzaMax) return true;
                    // When exactly one edge is crossed, pipes with a diameter above
                    // CORTE_DIAM_MIN_MM are included; smaller ones are included only if already
                    // named in the plan.
                    if (GetDiamNominalMm(el) > CORTE_DIAM_MIN_MM) return true;
                    return JaNomeadoNaPlanta(el);
                }
            }
            return true; // sem seção → vale tudo, comportamento de sempre
        }
        catch { return true; }
    }
        
        private List<Detalhamento.TuboEntry> _MembrosDaPrumada(long reprId) {
            List<Detalhamento.TuboEntry> dictLookup;
            // Returns the stored list itself, so changes made by the caller change the dictionary
            // entry; a missing or null entry gives a fresh empty list.
            if (!_membrosPorRepr.TryGetValue(reprId, out dictLookup) || dictLookup == null)
                return new List<Detalhamento.TuboEntry>();
            return dictLookup;
        }
        
        private List<Detalhamento.TuboEntry> PontesDaVista(List<Autodesk.Revit.DB.Element> candidatos, HashSet<long> coletados) {
            var novos = new List<Detalhamento.TuboEntry>();
            if (candidatos == null) return novos;
            foreach (var old in candidatos)
            { try {
                    if (old == null) continue;
                    // Elements already in coletados are skipped, and a null set skips none;
                    // candidates that throw or yield no entry are dropped.
                    if (coletados != null && coletados.Contains(Autodesk.Revit.DB.ElementIdCompat.ValorId(old.Id))) continue;
                    Detalhamento.TuboEntry novo = _EntradaDoProjeto(old);
                    if (novo != null) novos.Add(novo);
                } catch {}
            }
            return novos;
        }
        
        /// <summary>
        /// Delegates with null as the second argument.
        /// </summary>
        private void DedupPorPrumada(List<Detalhamento.TuboEntry> tubos)
        { DedupPorPrumada(tubos, null);}
        
        /// <summary>
        /// A missing element gives Id 0 and a missing base or top point gives a NaN Z, so partial
        /// entries still produce an item.
        /// </summary>
        private static Artemis.BackEnd.Detalhamento.ItemColunaProjeto ItemDePrumada(Detalhamento.TuboEntry t) =>
            new Artemis.BackEnd.Detalhamento.ItemColunaProjeto
        { Id=t.el!=null ? Autodesk.Revit.DB.ElementIdCompat.ValorId(t.el.Id) : 0,
                X=t.cx, Y=t.cy,
                ZBase=t.ptBase!=null ? t.ptBase.Z : double.NaN,
                ZTopo=t.ptTopo!=null ? t.ptTopo.Z : double.NaN,
                RaioFt=t.raioFt,
                Sistema=t.sistema,
                FamiliaTubo=t.familiaTubo,
                Fase=t.faseStatus
        };
        
        private Artemis.BackEnd.Detalhamento.ItemColunaProjeto _ItemPrumadaDoTubo(Autodesk.Revit.DB.Element e)
        { try
            { Autodesk.Revit.DB.Curve c=(e?.Location as Autodesk.Revit.DB.LocationCurve)?.Curve;
                if (c==null) return null;
                Autodesk.Revit.DB.XYZ p0=c.GetEndPoint(0), p1=c.GetEndPoint(1);
                // X and Y are the segment midpoint, and ZBase/ZTopo are the min and max Z whatever
                // the curve direction; Fase is empty unless DIFERENCIAR_FASE is set.
                return new Artemis.BackEnd.Detalhamento.ItemColunaProjeto
                { Id=Autodesk.Revit.DB.ElementIdCompat.ValorId(e.Id),
                    X=(p0.X+p1.X)/2, Y=(p0.Y+p1.Y)/2,
                    ZBase=Math.Min(p0.Z,p1.Z), ZTopo=Math.Max(p0.Z,p1.Z),
                    RaioFt=M2Ft(GetRaioMm(e)),
                    Sistema=ExtrairParams(e).Item2,
                    FamiliaTubo=PipeTypeName(e),
                    Fase=DIFERENCIAR_FASE ? FaseStatusDe(e) : ""};
            }
            catch { return null; }
        }
        
        private bool _ContinuaNaVertical(Autodesk.Revit.DB.Element el, int ponta, bool paraCima)
        { try
            { Autodesk.Revit.DB.Curve c=(el.Location as Autodesk.Revit.DB.LocationCurve)?.Curve;
                Autodesk.Revit.DB.ConnectorManager cm=GetConnMgr(el);
                if (c==null || cm==null) return false;
                Autodesk.Revit.DB.XYZ p=c.GetEndPoint(ponta);
                // The connector nearest the chosen endpoint stands for that end of the pipe.
                Autodesk.Revit.DB.Connector peer=null;
                double best=double.MaxValue;
                foreach (Autodesk.Revit.DB.Connector cd in cm.Connectors)
                { double dd=cd.Origin.DistanceTo(p); if (dd<best){best=dd;peer=cd;}}
                if (peer==null) return false;
                // Breadth-first walk where each queue item holds the element, the id it was
                // reached from and its depth; vis starts with el, so the walk never comes back to
                // it.
                var fila=new Queue<(Autodesk.Revit.DB.Element,long,int)>();
                var vis=new HashSet<long>{Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id)};
                // Seeds the walk with the owners of everything linked to that connector, skipping
                // system elements.
                foreach(Autodesk.Revit.DB.Connector c2 in peer.AllRefs) { Autodesk.Revit.DB.Element o=c2.Owner; if(o!=null && !(o is Autodesk.Revit.DB.MEPSystem) && vis.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(o.Id))) fila.Enqueue((o,Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id),1));}
                // h is the margin a neighbouring pipe must reach past the endpoint.
                double h=M2Ft(1.0);
                Artemis.BackEnd.Detalhamento.ItemColunaProjeto meuItem=null;
                while(fila.Count>0)
                { var(r,pipeVinha,prof)=fila.Dequeue();
                    int cat=CatId(r);
                    if(cat==CAT_TUBO)
                    {   if(!TuboEhVertical(r))continue;
                        Autodesk.Revit.DB.Curve rc=(r.Location as Autodesk.Revit.DB.LocationCurve)?.Curve;
                        if(rc==null)continue;
                        double r0=rc.GetEndPoint(0).Z,r1=rc.GetEndPoint(1).Z;
                        // The item for el is built once, on the first pipe reached.
                        if(meuItem==null) meuItem=_ItemPrumadaDoTubo(el);
                        var oIt=_ItemPrumadaDoTubo(r);
                        if(meuItem==null || oIt==null) continue;
                        // Critério: mesma prumada (sistema, fase, família e posição).
                        if(!Artemis.BackEnd.Detalhamento.PrumadaColuna.MesmaPrumada(meuItem,oIt,DIFERENCIAR_FASE,
                            M2Ft(DIST_RUIM_MM), M2Ft(LIMITE_FAM_MM)) ) continue;
                        // With paraCima, a pipe only counts if its top is more than h above the
                        // endpoint. For an endpoint at Z=10, a neighbour reaching 10+h/2 does not
                        // count, while one reaching past 10+h does.
                        bool acima=paraCima ? Math.Max(r0,r1)>p.Z+h : Math.Min(r0,r1)<p.Z-h;
                        if(acima) return true;
                        continue;}
                    // Only elements in _catAcessorio categories are passed through, and only below
                    // depth 3, leaving out the element they came from. So a matching pipe is found
                    // at most behind two such elements.
                    if(_catAcessorio.Contains(cat) && prof<3)
                        foreach(Autodesk.Revit.DB.Element n2 in GetConectados(r,pipeVinha))
                            if(n2!=null && !(n2 is Autodesk.Revit.DB.MEPSystem) && vis.Add(Autodesk.Revit.DB.ElementIdCompat.ValorId(n2.Id)))
                                fila.Enqueue((n2,Autodesk.Revit.DB.ElementIdCompat.ValorId(r.Id),prof+1));}
            }
            catch {}
            // Any exception, or a walk that finds no matching pipe, gives false.
            return false;
        }
}
}
