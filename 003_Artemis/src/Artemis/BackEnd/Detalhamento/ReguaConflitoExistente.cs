using System.Collections.Generic;
using System.Text;

namespace Artemis.BackEnd.Detalhamento
{
    // RÉGUA [CONFLITO-EXIST]: mede as tags NOVAS contra o mapa do que já está
    // desenhado (ColetorMapaExistente). Não corrige nada, só mede: cabeça caindo
    // sobre uma forma existente e linha de chamada cruzando uma forma existente,
    // contados por classe da forma atingida.
    internal sealed class ReguaConflitoExistente
    {
        // Uma posição por classe gravada no mapa.
        public readonly int[] CabecaPorClasse = new int[8];  // onde a cabeça CAI, por quem já está lá
        /// <summary>
        /// Classes from 0 to 7 are indexed directly, so a shape class of 8 or more would throw
        /// here.
        /// </summary>
        public readonly int[] LeaderPorClasse = new int[8];  // o que ATRAVESSA a linha de chamada

        public int Medidas, SemCaixa, NaoLidas;
        public int CabecaSobre,
                LeaderCruza;
        public readonly List<string> Ids = new List<string>();

        public void Avaliar( long idNova,
                             double cu, double cv, double hu, double hv,
                             double su, double sv, double eu, double ev, double tu, double tv,
                             IList<FormaExistente> formas)
        {
            Medidas++;
            int bCabeca = -1, bLeader = -1;
            long bCabId = 0, bLeadId = 0;
            for ( int i = 0; i < formas.Count; i++ )
            {
                FormaExistente f = formas[i];
                // Only the first shape hit is recorded for each kind of conflict.
                if ( bCabeca < 0 && MapaExistenteComum.CaixaTocaForma( cu, cv, hu, hv, f))
                { bCabeca = f.Classe; bCabId = f.Id; }
                // A forma que contém a ponta da leader é o alvo dela, não um cruzamento.
                if ( bLeader < 0 && !MapaExistenteComum.FormaContemPonto( f, tu, tv)
                     && ( MapaExistenteComum.SegmentoCruzaForma( su, sv, eu, ev, f)
                          || MapaExistenteComum.SegmentoCruzaForma( eu, ev, tu, tv, f)))
                { bLeader = f.Classe; bLeadId = f.Id; }
                if ( bCabeca >= 0 && bLeader >= 0) break;   // o primeiro conflito de cada tipo basta
            }
            if ( bCabeca >= 0)
            { CabecaSobre++; CabecaPorClasse[ bCabeca]++;
              // At most 10 examples are kept in total, head and leader together, so that the
              // summary stays short.
              if ( Ids.Count < 10) Ids.Add( idNova + "x" + bCabId + "(cabeca/" + MapaExistenteComum.NomeClasse( bCabeca) + ")"); }
            if ( bLeader >= 0)
            { LeaderCruza++; LeaderPorClasse[ bLeader]++;
              if ( Ids.Count < 10) Ids.Add( idNova + "x" + bLeadId + "(leader/" + MapaExistenteComum.NomeClasse( bLeader) + ")"); }
        }

        static string PorClasse( int[] v )
        {
            StringBuilder sb = new StringBuilder();
            for ( int c = 0; c < v.Length; c++ )
                if ( v[ c] != 0)
                {
                    if ( sb.Length > 0) sb.Append( ", ");
                    sb.Append( MapaExistenteComum.NomeClasse( c)).Append( ' ').Append( v[ c]);
                }
            return sb.Length > 0 ? sb.ToString() : "nenhuma";
        }

        public string Resumo( string motor, int formasNoMapa)
        {
            return string.Format( "  [CONFLITO-EXIST] {0} | {1} tag(s) nova(s) medida(s) como DESENHADAS: {2} cabeca(s) sobre anotacao EXISTENTE ({3}), {4} linha(s) de chamada cruzando anotacao EXISTENTE ({5}) - esperado 0; > 0 na cabeca = alvo sem alternativa ao veto D-059 ([OBST-TAG-*] sem_alternativa), guloso, nivel/moldura (so pesam) ou o mapa nao viu; > 0 no leader = o menor mal (o leader ELIMINA por peso, nao por veto) | nova x existente: {6} | {7} sem caixa, {8} nao lida(s) | retrato do mapa: {9} forma(s)",
                motor,
                Medidas,
                CabecaSobre,
                PorClasse( CabecaPorClasse),
                LeaderCruza,
                PorClasse( LeaderPorClasse),
                Ids.Count > 0 ? string.Join(", ", Ids.ToArray()) : "nenhuma",
                SemCaixa,
                NaoLidas,
                formasNoMapa);
        }

        // Mede as tags inseridas lendo cabeça, côvado e ponta do próprio documento.
        internal void MedirDoDocumento(
            List<TagInseridaT07> tags,
            IList<FormaExistente> formas,
            global::Autodesk.Revit.DB.XYZ right,
            global::Autodesk.Revit.DB.XYZ up )
        {
            foreach ( TagInseridaT07 rastro in tags)
            {
                if ( !rastro.Cx.Ok) { SemCaixa++; continue; }
                double hu, hv, elbowU, elbowV, tipU, tipV;
                try
                {
                    // All three points must be readable; a tag without an elbow or a free end
                    // throws here and counts as unread.
                    MedidorCaixaTexto.Uv( rastro.Tag.TagHeadPosition, right, up, out hu, out hv);
                    MedidorCaixaTexto.Uv( rastro.Tag.GetLeaderElbow( rastro.Ref),
                                          right, up, out elbowU, out elbowV);
                    MedidorCaixaTexto.Uv( rastro.Tag.GetLeaderEnd( rastro.Ref),
                                          right, up, out tipU, out tipV);
                }
                catch { NaoLidas++; continue; }
                // The centre of the head box is the head position shifted by the measured offset
                // of the box.
                double cu = hu + rastro.Cx.OffU, cv = hv + rastro.Cx.OffV;
                double su, sv;
                SaidaRealComum.SaidaRealDaCaixa( cu, cv, rastro.Cx.MeiaU, rastro.Cx.MeiaV,
                                                 elbowU, elbowV, out su, out sv);
                Avaliar( rastro.Id, cu, cv, rastro.Cx.MeiaU, rastro.Cx.MeiaV,
                         su, sv, elbowU, elbowV, tipU, tipV, formas);
            }
        }
    }
}
