using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.BackEnd.Detalhamento {
  // Ajuste automatico: a vista que acaba de ser aberta pelo lote e conferida contra o
  // que a tela mostra. Se o conteudo esta distante ou fora da tela, a vista e
  // enquadrada nele, e o log mostra o antes e o depois ("quadro na tela X%").
  //
  // O conteudo considerado e o MEP da vista dentro do recorte; sem MEP, o recorte;
  // sem recorte, o Outline da vista.
  //
  // A tela vem do que o Revit devolve (GetZoomCorners), em pes de verdade.
  public static class EnquadrarAssistindo {
    public const string CHAVE = "dv_enquadrar_assistindo";
    public const bool PADRAO = true;

    // Quantas vezes o quadro tem que caber na largura da tela antes de ser considerado
    // longe. O numero fica no cfg.
    public const string CHAVE_FATOR = "dv_enquadrar_fator_distante";
    public const double FATOR_PADRAO = 2.0;

    // Margem em volta do quadro ao enquadrar: 10% do lado maior.
    public const double FOLGA_FRACAO = 0.10;

    // Margem minima em volta do desenho: 2 cm em papel, em pes, convertida pela escala.
    public const double FOLGA_PAPEL_PES = 0.06561679790026247;

    // Categorias MEP que definem o quadro.
    static readonly BuiltInCategory[] CATS_MEP = {
      BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves,
      BuiltInCategory.OST_FabricationHangers,
      BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves,
      BuiltInCategory.OST_FabricationDuctwork,
      BuiltInCategory.OST_ElectricalCircuit, BuiltInCategory.OST_ElectricalFixtures,
      BuiltInCategory.OST_ElectricalEquipment,
      BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting,
      BuiltInCategory.OST_ConduitTags, BuiltInCategory.OST_ConduitRun,
    };

    // Vista acompanhada agora e o estado da conferencia dela.
    static UIDocument _uidoc;
    static View _vista;
    static bool _conferida;
    static int _tentativas;
    static Type _tipoTela;
    static PropertyInfo _pAssistindo;

    // Lido da tela do lote; qualquer falha conta como nao assistindo.
    public static bool Assistindo {
      get {
        try { return _Assistindo(DetalharVistas.Detalhamento.TelaDoLote); } catch { return false; }
      }
    }

    // Por reflexao, nunca por tipo nomeado. Caso a propriedade nao exista, nao assiste.
    static bool _Assistindo(object tela) {
      if (tela == null) return false;
      try {
        // Acha a propriedade uma vez por tipo de tela.
        Type t = tela.GetType();
        // The PropertyInfo is cached per screen type and looked up again only when the type
        // changes; a missing property is cached as null.
        if (t != _tipoTela) { _pAssistindo = t.GetProperty("Assistindo"); _tipoTela = t; }
        PropertyInfo p = _pAssistindo;
        if (p == null) return false;
        object v = p.GetValue(tela, null);
        return v is bool && (bool) v;
      } catch { return false; }
    }

    // Chamado quando o lote ABRIU a vista: encerra a anterior e confere a nova.
    public static void AoAtivar(UIDocument uidoc, View vista) {
      try {
        FimDaVista();
        // The previous view is closed before the null checks, so its report is written even when
        // the new view is not followed.
        if (uidoc == null || vista == null || VistaDoLote.SemAbrirPara(vista)) return;
        _uidoc = uidoc; _vista = vista;
        _Conferir(Assistindo ? "ao abrir" : "ao abrir, sem assistir");
      } catch { /* ajuste automatico nunca bloqueia o detalhamento */ }
    }

    // Chamado no inicio de cada etapa: se a vista ainda nao foi conferida e o Assistir
    // esta ligado, tenta de novo. O custo no caminho normal e uma propriedade lida.
    public static void AntesDaEtapa(string etapa) {
      try {
        if (_conferida || _vista == null || _uidoc == null) return;
        if (!Assistindo) return;
        _Conferir("antes de " + etapa);
      } catch { /* ajuste automatico nunca bloqueia o detalhamento */ }
    }

    // Chamado quando a vista termina ou o lote aborta. Se encerra SEM ter conferido
    // depois de alguma tentativa, acusa na hora.
    public static void FimDaVista() {
      try {
        if (_vista != null && !_conferida && _tentativas > 0) {
          string nome = "?";
          try { nome = _vista.Name; } catch { }
          BatchLog.Log("  [ENQUADRAR] " + nome + ": nao conferida - a vista nao ficou na tela com zoom (" + _tentativas + " tentativa(s))");
        }
      } catch { }
      // Runs outside the try so the state is always cleared, even if the log call throws.
      _uidoc = null; _vista = null; _conferida = false; _tentativas = 0;
    }

    static void _Conferir(string quando) {
      // When the option is off the view is marked as checked, so later steps do not keep retrying
      // it.
      if (!CfgLeitura.LerBoolCfg(CHAVE, true)) { _conferida = true; return; }
      // Marca TODO o caminho do metodo.
      Stopwatch cron = Stopwatch.StartNew();
      View v = _vista;
      string nomeV = "?";
      try { nomeV = v.Name; } catch { }
      string acao;
      try { acao = _ConferirVista(v); }
      catch (Exception e) { _conferida = true; acao = "erro: " + e.Message; }
      // A null result means the view is not ready yet, so the time is left unrecorded and the
      // attempt counter grows; FimDaVista reports the view if it is never checked.
      if (acao == null) { _tentativas++; return; }  // cedo demais: tenta de novo na proxima etapa
      cron.Stop();
      try { TempoPorEtapa.Somar("dentro:enquadrar", cron.ElapsedMilliseconds); } catch { }
      try { BatchLog.Log("  [ENQUADRAR] " + nomeV + " (" + quando + "): " + acao + " | total " + cron.ElapsedMilliseconds + " ms"); } catch { }
    }

    // Devolve null para tentar de novo: vista ainda fora da tela ou tela sem tamanho util.
    static string _ConferirVista(View v) {
      UIDocument uidoc = _uidoc;
      View ativa = uidoc.ActiveView;
      // The view the batch opened may not be the active one yet; the next step retries instead of
      // reading zoom from another view.
      if (ativa == null || ativa.Id != v.Id) return null;

      View3D v3 = v as View3D;
      if (v3 != null && v3.IsPerspective) { _conferida = true; return "perspectiva: nada"; }

      // Deixa a tela chegar antes de ler o zoom.
      try { System.Windows.Forms.Application.DoEvents(); } catch { }

      UIView uv = null;
      foreach (UIView x in uidoc.GetOpenUIViews())
        if (x.ViewId == v.Id) { uv = x; break; }
      if (uv == null) return null;

      BoundingBoxXYZ caixa = v.CropBox;
      if (caixa == null) { _conferida = true; return "sem CropBox: nada"; }
      Transform t = caixa.Transform;
      Eixos e = new Eixos { O = t.Origin, R = v.RightDirection, U = v.UpDirection };

      // Tela ANTES: vem do Revit, nao da caixa do recorte.
      double zx0, zy0, zx1, zy1;
      if (!_Tela(uv, e, out zx0, out zy0, out zx1, out zy1)) return null;

      // A scale of zero or less is replaced by 1 so the paper margin and the annotation offsets
      // are never multiplied down to nothing.
      double escala = v.Scale > 0 ? v.Scale : 1.0;
      bool recorte = v.CropBoxActive;

      // O desenho da vista cabe dentro do recorte.
      double rx0 = 0, ry0 = 0, rx1 = 0, ry1 = 0;
      string desenho = null;
      if (recorte) {
        double rcx0 = caixa.Min.X, rcy0 = caixa.Min.Y, rcx1 = caixa.Max.X, rcy1 = caixa.Max.Y;
        desenho = "recorte";
        try {
          // Recorte de anotacao ligado: os offsets dele alargam o recorte.
          Parameter pAnot = v.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
          if (pAnot != null && pAnot.AsInteger() == 1) {
            ViewCropRegionShapeManager csm = v.GetCropRegionShapeManager();
            // The annotation offsets are paper distances, so they are multiplied by the scale to
            // become model feet before they widen the crop box.
            rcx0 -= csm.LeftAnnotationCropOffset * escala;
            rcx1 += csm.RightAnnotationCropOffset * escala;
            rcy0 -= csm.BottomAnnotationCropOffset * escala;
            rcy1 += csm.TopAnnotationCropOffset * escala;
            desenho = "recorte+anotacao";
          }
        } catch { }  // sem os offsets: fica o recorte puro
        _CaixaNaTela(t, e, rcx0, rcy0, rcx1, rcy1, out rx0, out ry0, out rx1, out ry1);
      }

      Stopwatch crMep = Stopwatch.StartNew();
      double x0, y0, x1, y1;
      int n = _CaixaMep(v, e, out x0, out y0, out x1, out y1);
      long msMep = crMep.ElapsedMilliseconds;
      string origem;
      if (n > 0) {
        // The larger of 10% of the longer side and 2 cm of paper is used. Example: a 30 ft frame
        // at scale 50 gets max(3.0, 3.28) = 3.28 ft on each side.
        double folga = Math.Max(FOLGA_FRACAO * Math.Max(x1 - x0, y1 - y0), FOLGA_PAPEL_PES * escala);
        x0 -= folga; y0 -= folga; x1 += folga; y1 += folga;
        origem = "MEP(" + n + ", " + msMep + " ms, folga " + F(folga) + ")";
        if (recorte) {
          // Interseccao: o detalhe so mostra o que esta dentro do recorte, entao MEP de
          // fora nao conta. Se a interseccao der vazia, cai para o recorte puro.
          double ix0 = Math.Max(x0, rx0), iy0 = Math.Max(y0, ry0);
          double ix1 = Math.Min(x1, rx1), iy1 = Math.Min(y1, ry1);
          // Boxes that only touch at an edge also count as empty, so the frame is never a sliver
          // with no area.
          if (ix1 - ix0 > 1e-6 && iy1 - iy0 > 1e-6) {
            x0 = ix0; y0 = iy0; x1 = ix1; y1 = iy1;
            origem += " no " + desenho;
          } else {
            x0 = rx0; y0 = ry0; x1 = rx1; y1 = ry1;
            origem = desenho + " (MEP fora dele)";
          }
        }
      } else if (recorte) {
        x0 = rx0; y0 = ry0; x1 = rx1; y1 = ry1; origem = desenho + " (sem MEP)";
      } else {
        // Sem recorte e sem MEP: usa o Outline da vista.
        BoundingBoxUV o = v.Outline;
        if (o == null || o.Min == null || o.Max == null) {
          _conferida = true;
          return "sem MEP, sem recorte e sem Outline: nada";
        }
        _CaixaNaTela(t, e, o.Min.U * escala, o.Min.V * escala, o.Max.U * escala, o.Max.V * escala, out x0, out y0, out x1, out y1);
        origem = "outline (sem MEP)";
      }

      double limite = CfgLeitura.LerDoubleCfg(CHAVE_FATOR, FATOR_PADRAO);
      // Written as a negation so NaN and values of 1 or less from the config also fall back to the
      // default; with a limit at or below 1 every view would count as distant.
      if (!(limite > 1.0)) limite = FATOR_PADRAO;

      Avaliacao av = Avaliar(zx0, zy0, zx1, zy1, x0, y0, x1, y1, limite);

      // Set before the decision, so a view that was already fine is not checked again at later
      // steps.
      _conferida = true;
      string antes = "fator " + F(av.Fator) + " (limite " + F(limite) + "), quadro na tela " + Pct(av.Visivel) +
                     ", tela com quadro " + Pct(av.Ocupacao) +
                     ", quadro=" + origem + " " + F(x1 - x0) + "x" + F(y1 - y0) + " pes, tela " + F(zx1 - zx0) + "x" + F(zy1 - zy0) + " pes";
      if (av.Motivo != null) return antes + " -> nada (" + av.Motivo + ")";
      if (!av.Enquadrar) return antes + " -> nada (ja visivel)";

      Stopwatch crZoom = Stopwatch.StartNew();
      uv.ZoomAndCenterRectangle(e.Ponto(x0, y0), e.Ponto(x1, y1));
      string zrec = "ZoomAndCenterRectangle";
      long msZoom = crZoom.ElapsedMilliseconds;
      crZoom.Restart();
      try { System.Windows.Forms.Application.DoEvents(); } catch { }
      long msDes = crZoom.ElapsedMilliseconds;

      // Confere o resultado do PROPRIO comando, lendo a tela de novo.
      string check = "";
      double qx0, qy0, qx1, qy1;
      if (_Tela(uv, e, out qx0, out qy0, out qx1, out qy1)) {
        Avaliacao dp = Avaliar(qx0, qy0, qx1, qy1, x0, y0, x1, y1, limite);
        check = ", depois fator " + F(dp.Fator) + " e quadro na tela " + Pct(dp.Visivel);
        // The alarm is raised only when the evaluation is valid, so "tela sem area" after the zoom
        // is not read as a frame off screen.
        if (dp.Motivo == null && dp.Visivel < 0.50)
          check += " ALARME: quadro fora da tela enquadrada (eixos?)";
      }

      return antes + " -> " + (av.Distante ? "DISTANTE" : "FORA") + ": " + zrec + " " + msZoom + " ms + desenho " + msDes + " ms" + check;
    }

    // Cantos do recorte passados pela transformada do recorte, como o Revit faz.
    static void _CaixaNaTela(Transform t, Eixos e, double cx0, double cy0, double cx1, double cy1,
                             out double x0, out double y0, out double x1, out double y1) {
      // Starting at the extremes makes the first corner replace both bounds.
      x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
      XYZ[] cs = {
        new XYZ(cx0, cy0, 0), new XYZ(cx1, cy0, 0),
        new XYZ(cx0, cy1, 0), new XYZ(cx1, cy1, 0)
      };
      foreach (XYZ c in cs) {
        XYZ p = t.OfPoint(c);
        double a = e.X(p), b = e.Y(p);
        // These are two separate ifs on one line; the second always runs whether or not the first
        // did.
        if (a < x0) x0 = a; if (a > x1) x1 = a;
        if (b < y0) y0 = b; if (b > y1) y1 = b;
      }
    }

    // Caixa na vista de cada elemento MEP: os oito cantos passados para os eixos da tela.
    static int _CaixaMep(View v, Eixos e, out double x0, out double y0, out double x1, out double y1) {
      x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
      // The category array is copied into a new list on every call, so the filter never holds the
      // shared static array.
      List<BuiltInCategory> lista = new List<BuiltInCategory>(CATS_MEP);
      int n = 0;
      FilteredElementCollector col = new FilteredElementCollector(v.Document, v.Id)
        .WherePasses(new ElementMulticategoryFilter(lista)).WhereElementIsNotElementType();
      foreach (Element el in col) {
        BoundingBoxXYZ b = null;
        try { b = el.get_BoundingBox(v); } catch { }
        if (b == null) continue;
        Transform tb = b.Transform;
        XYZ mn = b.Min, mx = b.Max;
        for (int k = 0; k < 8; k++) {
          // Bits 0, 1 and 2 of k choose Min or Max on X, Y and Z, so k = 0..7 covers every corner
          // of the box.
          XYZ p = tb.OfPoint(new XYZ((k & 1) == 0 ? mn.X : mx.X, (k & 2) == 0 ? mn.Y : mx.Y, (k & 4) == 0 ? mn.Z : mx.Z));
          double a = e.X(p), c = e.Y(p);
          if (a < x0) x0 = a; if (a > x1) x1 = a;
          if (c < y0) y0 = c; if (c > y1) y1 = c;
        }
        n++;
      }
      return n;
    }

    // Tela nos eixos da vista, a partir dos cantos do zoom que o Revit devolve.
    static bool _Tela(UIView uv, Eixos e, out double x0, out double y0, out double x1, out double y1) {
      x0 = y0 = x1 = y1 = 0;
      IList<XYZ> cantos = uv.GetZoomCorners();
      // Fewer than two corners means there is nothing to read, and false makes the caller try
      // again later.
      if (cantos == null || cantos.Count < 2) return false;
      double ax = e.X(cantos[0]), ay = e.Y(cantos[0]);
      double bx = e.X(cantos[1]), by = e.Y(cantos[1]);
      x0 = Math.Min(ax, bx); x1 = Math.Max(ax, bx);
      y0 = Math.Min(ay, by); y1 = Math.Max(ay, by);
      return x1 - x0 > 1e-6 && y1 - y0 > 1e-6;
    }

    // Fator: quantas vezes o quadro (ajustado a proporcao da tela) cabe na largura da
    // tela. Visivel: fracao do quadro dentro da tela (quadro com ao menos 1% do tamanho
    // ajustado). Ocupacao: fracao da tela coberta pelo quadro.
    internal static Avaliacao Avaliar(double zx0, double zy0, double zx1, double zy1,
                                      double qx0, double qy0, double qx1, double qy1, double fatorLimite) {
      Avaliacao r = new Avaliacao();
      double tw = zx1 - zx0, th = zy1 - zy0;
      double qw = qx1 - qx0, qh = qy1 - qy0;
      // Checked before the size tests because every comparison with NaN is false, so a NaN width
      // would otherwise slip past them as if it were a normal value.
      if (double.IsNaN(tw) || double.IsNaN(th) || double.IsNaN(qw) || double.IsNaN(qh)) { r.Motivo = "conta invalida"; return r; }
      if (!(tw > 1e-9) || !(th > 1e-9)) { r.Motivo = "tela sem area"; return r; }
      // Only a box that is empty in both directions is rejected; a single element seen edge-on,
      // such as a straight pipe, has zero height but still gets a frame.
      if (!(qw > 1e-9) && !(qh > 1e-9)) { r.Motivo = "quadro vazio"; return r; }
      if (qw < 0) qw = 0;
      if (qh < 0) qh = 0;
      double aspecto = tw / th;
      // The frame is widened to the screen's proportions before it is compared. Example: a 16x9 ft
      // screen has aspect 1.78, so a 4x4 ft frame counts as 7.11 ft wide and gives a factor of
      // 2.25.
      double ajustado = Math.Max(qw, qh * aspecto);
      r.Fator = tw / ajustado;
      // Each side is kept at 1% or more of the adjusted size so a degenerate frame never divides
      // by zero when the visible fraction is computed.
      double lw = Math.Max(qw, ajustado * 0.01);
      double lh = Math.Max(qh, ajustado / aspecto * 0.01);
      double cx = (qx0 + qx1) / 2, cy = (qy0 + qy1) / 2;
      double ix = Math.Max(0.0, Math.Min(zx1, cx + lw / 2) - Math.Max(zx0, cx - lw / 2));
      double iy = Math.Max(0.0, Math.Min(zy1, cy + lh / 2) - Math.Max(zy0, cy - lh / 2));
      double area = ix * iy;
      r.Visivel = area / (lw * lh);
      r.Ocupacao = area / (tw * th);
      r.Distante = r.Fator > fatorLimite;
      // Both fractions must be under half; a frame larger than the screen that still fills most of
      // it is not treated as off screen.
      r.Fora = r.Visivel < 0.5 && r.Ocupacao < 0.5;
      r.Enquadrar = r.Distante || r.Fora;
      return r;
    }

    static string F(double x) {
      return x.ToString("0.00", CultureInfo.InvariantCulture);
    }

    static string Pct(double x) {
      return (x * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    // Eixos da tela: origem do recorte e as direcoes direita/cima da vista.
    struct Eixos {
      public XYZ O;
      public XYZ R;
      public XYZ U;
      /// <summary>
      /// Coordinates are relative to the crop origin along the view's right and up directions;
      /// Ponto is the inverse for points in the view plane.
      /// </summary>
      public double X(XYZ p) { return (p - O).DotProduct(R); }
      public double Y(XYZ p) { return (p - O).DotProduct(U); }
      public XYZ Ponto(double x, double y) { return O + R * x + U * y; }
    }

    internal sealed class Avaliacao {
      public double Fator;
      public double Visivel;
      public double Ocupacao;
      public bool Distante;
      public bool Fora;
      public bool Enquadrar;
      public string Motivo;
    }
  }
}
