using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using SysaBex.Models;

namespace SysaBex.Helpers;

/// <summary>
/// Renders and prints pre-printed QSL cards. The whole layout is in millimetres,
/// drawn on a borderless page whose origin is the sheet's top-left corner.
/// </summary>
public static class QslCardPrinter
{
  /// <summary>
  /// GenericTypographic adds no padding, so measured widths line up with the drawn text for centre
  /// and right alignment. MeasureTrailingSpaces keeps trailing blanks in that width, and NoWrap
  /// keeps each field on one line. Every measure and draw call here shares this format.
  /// </summary>
  internal static readonly StringFormat Sf = new(StringFormat.GenericTypographic)
  { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap };

  // cap-height as a fraction of the em, per typeface and style, measured once
  // from the outline of an "H".
  private static readonly Dictionary<string, float> CapRatios = new();

  // ------------------------------------------------------------------
  // rotation math — a card's position is stored as a DESIGN coordinate and the
  // label is rotated on paper.
  // ------------------------------------------------------------------

  public static int Norm(int deg) => ((deg % 360) + 360) % 360;

  /// The rotation that actually reaches the card's content: the fixed base
  /// (how the printer is loaded) together with the text rotation.
  public static int TotalRotation(QslCardTemplate t) => Norm(t.Rotation + t.TextRotation);

  /// Rotate a design-space vector into the card's printed frame.
  public static (float X, float Y) RotateVector(float a, float b, int rot) =>
    Norm(rot) switch
    {
      90 => (-b, a),
      180 => (-a, -b),
      270 => (b, -a),
      _ => (a, b)
    };

  /// The template's calibration offsets turned into the same frame as the
  /// rotated artwork. The two agree when the turn is zero.
  public static (float X, float Y) PageOffset(QslCardTemplate t)
    => RotateVector(t.CalXmm, t.CalYmm, TotalRotation(t));

  /// One-time move of a template's stored offsets from the old "design space"
  /// convention to "card space". A template with no turn is unchanged.
  public static void MigrateCalAxes(QslCardTemplate t)
  {
    // The marker makes the move run at most once; a second run would turn the offsets again.
    if (t.CalAxes == "card") return;
    // Turning by 360 minus the total rotation undoes the turn PageOffset applies, so PageOffset
    // returns the same offset as before the move. With a total of 90, stored (3, 5) becomes (5,
    // -3), and PageOffset turns that back into (3, 5).
    var (cardX, cardY) = RotateVector(t.CalXmm, t.CalYmm, 360 - TotalRotation(t));
    t.CalXmm = (float)System.Math.Round(cardX, 3);
    t.CalYmm = (float)System.Math.Round(cardY, 3);
    t.CalAxes = "card";
  }

  /// Design canvas size — before any rotation, before centring.
  public static SizeF DesignSize(QslCardTemplate t) =>
    Norm(t.TextRotation) is 90 or 270
      ? new SizeF(t.HeightMm, t.WidthMm)   // tall editor for a landscape card
      : new SizeF(t.WidthMm, t.HeightMm);

  // the card's width measured across the feed, at its printed orientation.
  private static float FootprintWidth(QslCardTemplate t)
  {
    // For a 140 × 90 card with Rotation 90 and no text turn, the design is 140 × 90 and the total
    // turn is 90, giving a footprint of 90 mm.
    var d = DesignSize(t);
    return TotalRotation(t) switch
    {
      90 or 270 => d.Height,
      _ => d.Width
    };
  }

  // ------------------------------------------------------------------
  // drawing
  // ------------------------------------------------------------------

  /// The whole card at design scale (page units = mm, origin top-left).
  public static void RenderCard(Graphics g, QslCardTemplate t, IReadOnlyList<QsoRecord> qsos, AppSettings s)
  {
    void DrawField(CardField field, QsoRecord qso, float rowDy)
    {
      var text = QslLabelPrinter.Fill(field.Text ?? "", qso, s, field.DateFormat);
      if (string.IsNullOrEmpty(text)) return;
      var style = (field.Bold ? FontStyle.Bold : FontStyle.Regular)
                | (field.Italic ? FontStyle.Italic : FontStyle.Regular)
                | (field.Underline ? FontStyle.Underline : FontStyle.Regular);
      // A size of 0 or less falls back to the template's base size.
      using var font = MakeFont(t.FontFamily, field.Size > 0 ? field.Size : t.BaseSize, style);
      float fx = field.Xmm;
      if (field.Align != CardHAlign.Left)
      {
        var fw = TextWidth(text, font);
        fx = field.Align == CardHAlign.Center ? field.Xmm - fw / 2f : field.Xmm - fw;
      }
      DrawText(g, text, font, fx, field.Ymm + rowDy + VOffset(g, font, field.VAlign));
    }

    g.PageUnit = GraphicsUnit.Millimeter;
    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
    var head = qsos.Count > 0 ? qsos[0] : new QsoRecord();
    // The number of rows is QsosPerCard (at least 1) but never more than the QSOs given. With no
    // QSOs, one row is still drawn from an empty record.
    var per = Math.Max(1, Math.Min(qsos.Count, Math.Max(1, t.QsosPerCard)));
    for (int i = 0; i < per; i++)
    {
      // Falls back to the first record only when the list is empty, because per never exceeds
      // qsos.Count otherwise.
      var q = i < qsos.Count ? qsos[i] : head;
      // With RowDistanceMm at 6, the third row sits 12 mm below the first.
      float dy = i * t.RowDistanceMm;
      foreach (var f in t.Fields)
      {
        // the callsign and the QSL manager are printed once, on the first row.
        var text = f.Text ?? "";
        // "{QSL_VIA" has no closing brace, so every placeholder that starts this way is skipped.
        if (i > 0 && (text.Contains("{CALL}") || text.Contains("{QSL_VIA"))) continue;
        DrawField(f, q, dy);
      }
    }

    // custom texts: printed once, never repeated.
    if (t.CustomTexts is { Count: > 0 })
      foreach (var m in t.CustomTexts) DrawField(m, head, 0);

    // Marks test the first QSO, so a card with none gets no marks; the custom texts above are
    // still drawn.
    if (qsos.Count > 0)
      DrawMaskMarks(g, t.MaskMarks, qsos[0], s, t.FontFamily, t.BaseSize);
  }

  /// Draws the template's extra marks (text, shapes, crosses, blocks), each
  /// shown only when its condition holds for the card's first QSO.
  public static void DrawMaskMarks(Graphics g, IEnumerable<MaskMarkItem>? items, QsoRecord head,
                                   AppSettings s, string? fontFamily, float baseSize)
  {
    if (items is null) return;
    // Only the exact values "Yes" and "Y" count as received; the comparison is case-sensitive.
    var qsl = head.QslReceived is "Yes" or "Y";
    foreach (var m in items)
    {
      // A local function, so the field is filled only for the conditions that read it.
      string FieldValue()
        => string.IsNullOrWhiteSpace(m.Field) ? "" : QslLabelPrinter.Fill(m.Field!, head, s).Trim();
      if (!m.Enabled) continue;
      var show = m.When switch
      {
        MaskMarkWhen.QslReceived => qsl,
        MaskMarkWhen.QslNotReceived => !qsl,
        MaskMarkWhen.FieldFilled => FieldValue().Length > 0,
        MaskMarkWhen.FieldEmpty => FieldValue().Length == 0,
        MaskMarkWhen.FieldIs => (m.Value ?? "").Trim() is { Length: > 0 } v && FieldValue().Equals(v, StringComparison.OrdinalIgnoreCase),
        MaskMarkWhen.FieldContains => (m.Value ?? "").Trim() is { Length: > 0 } v && FieldValue().Contains(v, StringComparison.OrdinalIgnoreCase),
        _ => true
      };
      if (!show) continue;

      if (m.Kind == MaskMarkKind.Text)
      {
        // A text mark under FieldFilled with no text of its own prints the field it tests.
        var src = string.IsNullOrWhiteSpace(m.Text) && m.When == MaskMarkWhen.FieldFilled
                    ? m.Field : m.Text;
        var txt = QslLabelPrinter.Fill(src ?? "", head, s);
        if (string.IsNullOrWhiteSpace(txt)) continue;
        float tsz = m.Size > 0 ? m.Size : baseSize;
        using var tf = MakeFont(fontFamily, tsz, m.Bold ? FontStyle.Bold : FontStyle.Regular);
        float tx = m.Xmm;
        if (m.Align != CardHAlign.Left)
        {
          var tw = TextWidth(txt, tf);
          tx = m.Align == CardHAlign.Center ? m.Xmm - tw / 2f : m.Xmm - tw;
        }
        DrawText(g, txt, tf, tx, m.Ymm + VOffset(g, tf, m.VAlign));
        continue;
      }

      // A cross needs only a width; every other mark needs a width and a height.
      bool cross = m.Kind == MaskMarkKind.Cross;
      // Sizes of 0.1 mm or less are skipped.
      if (cross ? m.Wmm <= 0.1f : m.Wmm <= 0.1f || m.DrawHmm <= 0.1f) continue;
      if (m.IsShape)
      {
        float w = m.Wmm, h = m.DrawHmm;
        // Align anchors the box left / centre / right on its x, exactly as a
        // text field does.
        float x = m.Align switch
        {
          CardHAlign.Center => m.Xmm - w / 2f,
          CardHAlign.Right => m.Xmm - w,
          _ => m.Xmm
        };
        // Top puts Ymm on the top edge and Middle on the centre; every other alignment, Baseline
        // included, puts it on the bottom edge.
        float y = m.VAlign switch
        {
          CardVAlign.Top => m.Ymm,
          CardVAlign.Middle => m.Ymm - h / 2f,
          _ => m.Ymm - h
        };
        bool ell = m.Kind == MaskMarkKind.Ellipse;
        if (m.Filled)
        {
          if (ell) g.FillEllipse(Brushes.Black, x, y, w, h);
          else g.FillRectangle(Brushes.Black, x, y, w, h);
        }
        else
        {
          // GDI+ strokes centred on the path: inset by half the width so the
          // ink lands inside the box.
          float pen = Math.Min(m.LineMm > 0 ? m.LineMm : MaskMarkItem.DefaultLineMm,
                               Math.Min(w, h) / 2f);
          // The pen is capped at half the shorter side, so the inset box stays positive. A 4 × 1
          // mm box with the 0.6 mm default gets a 0.5 mm pen and a 3.5 × 0.5 mm path.
          using var pe = new Pen(Color.Black, pen) { LineJoin = System.Drawing.Drawing2D.LineJoin.Miter };
          var b = new RectangleF(x + pen / 2, y + pen / 2,
            Math.Max(0.01f, w - pen), Math.Max(0.01f, h - pen));
          if (ell) g.DrawEllipse(pe, b); else g.DrawRectangle(pe, b.X, b.Y, b.Width, b.Height);
        }
        continue;
      }
      if (cross)
      {
        // Two diagonal strokes with round caps crossing at the point.
        float arm = m.Wmm / 2f;
        // The stroke is 18% of the width, but at least 0.4 mm, so a 4 mm cross gets 0.72 mm. The
        // arms reach Wmm/2 along both axes, filling a Wmm square centred on the point; Align and
        // VAlign are ignored.
        float pw = Math.Max(0.4f, m.Wmm * 0.18f);
        using var cp = new Pen(Color.Black, pw) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        g.DrawLine(cp, m.Xmm - arm, m.Ymm - arm, m.Xmm + arm, m.Ymm + arm);
        g.DrawLine(cp, m.Xmm + arm, m.Ymm - arm, m.Xmm - arm, m.Ymm + arm);
        continue;
      }
      // A block anchors like a shape but takes its height from Hmm.
      float bx = m.Align switch
      {
        CardHAlign.Center => m.Xmm - m.Wmm / 2f,
        CardHAlign.Right => m.Xmm - m.Wmm,
        _ => m.Xmm
      };
      float by = m.VAlign switch
      {
        CardVAlign.Top => m.Ymm,
        CardVAlign.Middle => m.Ymm - m.Hmm / 2f,
        _ => m.Ymm - m.Hmm
      };
      g.FillRectangle(Brushes.Black, bx, by, m.Wmm, m.Hmm);
    }
  }

  private static float CapRatio(FontFamily fam, FontStyle style)
  {
    // Keyed by family name and style flags, so bold and regular faces are cached apart.
    var key = fam.Name + "|" + (int)style;
    // The cache is static and shared, so lookup and fill happen under one lock.
    lock (CapRatios)
    {
      if (CapRatios.TryGetValue(key, out var cached)) return cached;
      float r = 0.72f;
      try
      {
        // An "H" drawn at 100 units: its outline height over 100 is the cap-height ratio.
        const float em = 100f;
        using var gp = new System.Drawing.Drawing2D.GraphicsPath();
        gp.AddString("H", fam, (int)style, em, new PointF(0, 0), Sf);
        var b = gp.GetBounds();
        // A bound of 1 unit or less, or one over two ems, counts as a failed measure and keeps
        // 0.72.
        if (b.Height > 1 && b.Height < 2 * em) r = b.Height / em;
      }
      catch { /* rare gdiplus miss: keep the ratio for an average face */ }
      // The default is cached as well, so a face that failed is not measured again.
      CapRatios[key] = r;
      return r;
    }
  }

  // Where the glyphs sit relative to the anchor, as an offset (mm) that moves
  // the text DOWN: Top anchors the top of the line box, Baseline the baseline,
  // Bottom the bottom of the line box, and Middle centres the capitals on it.
  private static float VOffset(Graphics g, Font font, CardVAlign v)
  {
    if (v == CardVAlign.Top) return 0;
    var fam = font.FontFamily;
    var style = font.Style;
    float em = fam.GetEmHeight(style);
    // A zero em height would divide by zero, so such a font is placed as Top.
    if (em <= 0) return 0;
    // Points to millimetres: 12 pt is 12 / 72 × 25.4 = 4.23 mm.
    float emMm = font.SizeInPoints / 72f * 25.4f;
    float asc = fam.GetCellAscent(style) / em * emMm;
    float desc = fam.GetCellDescent(style) / em * emMm;
    // Middle puts the baseline half a cap-height below the anchor. With 12 pt, an ascent of 0.9 em
    // and a cap ratio of 0.72, that is 0.72 × 4.23 / 2 - 0.9 × 4.23 = 1.52 - 3.81 = -2.29 mm.
    return v switch
    {
      CardVAlign.Baseline => -asc,
      CardVAlign.Bottom => -asc - desc,
      _ => CapRatio(fam, style) * emMm / 2f - asc
    };
  }

  internal static Font MakeFont(string family, float sizePt, FontStyle style)
  {
    // If the style can't be made, the second try drops it. The last fallback keeps the style on
    // the generic sans serif, and a constructor with no unit means points.
    try { return new Font(family, sizePt, style, GraphicsUnit.Point); }
    catch
    {
      try { return new Font(family, sizePt, FontStyle.Regular, GraphicsUnit.Point); }
      catch { return new Font(FontFamily.GenericSansSerif, sizePt, style); }
    }
  }

  /// <summary>
  /// Text as a filled outline in millimetres, with its line box's top-left at (x, y) as DrawString
  /// with Sf puts it. libgdiplus (Mono) sizes and places DrawString in pixels whatever the page
  /// unit, and spaces small outlines badly, so the outline is built at 100 units and scaled: it
  /// comes out the same under GDI+ and libgdiplus. Given a format, (x, y) is placed by it as
  /// DrawString places its point, or the text is laid out in a box of that size from (x, y).
  /// </summary>
  internal static void DrawText(Graphics g, string text, Font font, float x, float y,
                                Brush? brush = null, StringFormat? format = null, SizeF box = default)
  {
    using var gp = TextPath(text, font, x, y, format, box);
    if (g.PageUnit != GraphicsUnit.Millimeter) { g.FillPath(brush ?? Brushes.Black, gp); return; }
    // On paper libgdiplus edges a fill with a line one page unit wide, a whole millimetre here, so
    // the outline is filled in device pixels through the same transform.
    var st = g.Save();
    using var m = g.Transform;
    using var toPixels = new System.Drawing.Drawing2D.Matrix(g.DpiX / 25.4f * g.PageScale, 0, 0, g.DpiY / 25.4f * g.PageScale, 0, 0);
    m.Multiply(toPixels, System.Drawing.Drawing2D.MatrixOrder.Append);
    g.PageUnit = GraphicsUnit.Pixel;
    g.PageScale = 1f;
    g.Transform = m;
    g.FillPath(brush ?? Brushes.Black, gp);
    g.Restore(st);
  }

  /// The reach of the text's outline from its start, in millimetres.
  internal static float TextWidth(string text, Font font)
  {
    using var gp = TextPath(text, font, 0, 0);
    var b = gp.GetBounds();
    return b.Width > 0 ? b.Right : 0;
  }

  private static System.Drawing.Drawing2D.GraphicsPath TextPath(string text, Font font, float x, float y,
                                                               StringFormat? format = null, SizeF box = default)
  {
    const float em = 100f;
    // Points to millimetres: 12 pt is 4.23 mm.
    float k = font.SizeInPoints / 72f * 25.4f / em;
    var gp = new System.Drawing.Drawing2D.GraphicsPath();
    if (box.IsEmpty) gp.AddString(text, font.FontFamily, (int)font.Style, em, new PointF(0, 0), format ?? Sf);
    else gp.AddString(text, font.FontFamily, (int)font.Style, em, new RectangleF(0, 0, box.Width / k, box.Height / k), format);
    using var m = new System.Drawing.Drawing2D.Matrix(k, 0, 0, k, x, y);
    gp.Transform(m);
    return gp;
  }

  /// Millimetre grid for the live preview and the calibration sheet.
  private static void DrawGrid(Graphics g, float wmm, float hmm, bool rulers = false)
  {
    // 5mm minor / 10mm major lines; numbers along the edges unless rulers are drawn.
    using var thin = new Pen(Color.FromArgb(230, 230, 230), 0f) { Width = 0.1f };
    using var major = new Pen(Color.FromArgb(200, 210, 235), 0f) { Width = 0.15f };
    // The 0.01 mm slack keeps the line at exactly the edge despite float steps; each 10 mm line is
    // major.
    for (float x = 0; x <= wmm + 0.01f; x += 5)
      g.DrawLine(Math.Round(x) % 10 == 0 ? major : thin, x, 0, x, hmm);
    for (float y = 0; y <= hmm + 0.01f; y += 5)
      g.DrawLine(Math.Round(y) % 10 == 0 ? major : thin, 0, y, wmm, y);

    if (rulers)
    {
      DrawRulers(g, wmm, hmm);
    }
    else
    {
      using var gf = new Font("Arial", 2.4f, FontStyle.Regular, GraphicsUnit.Point);
      using var gb = new SolidBrush(Color.FromArgb(150, 150, 170));
      // Numbers stop 5 mm short of the right edge and 3 mm short of the bottom so they stay on the
      // sheet.
      for (float x = 10; x <= wmm - 5; x += 10)
        DrawText(g, $"{x:0}", gf, x + 0.3f, 0.2f, gb);
      for (float y = 10; y <= hmm - 3; y += 10)
        DrawText(g, $"{y:0}", gf, 0.3f, y + 0.2f, gb);
    }

    using var border = new Pen(Color.FromArgb(120, 120, 120), 0.2f);
    g.DrawRectangle(border, 0, 0, wmm, hmm);
  }

  // Millimetre rulers on the top and left edges of the live editor, so a field
  // can be placed against a number.
  private static void DrawRulers(Graphics g, float wmm, float hmm)
  {
    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
    // the rule grows with the sheet, clamped at both ends.
    float band = Math.Clamp(0.045f * Math.Min(wmm, hmm), 2.6f, 4.6f);
    float tMajor = band;              // every 10mm
    float tMid = band * 0.62f;        // every 5mm
    float tMinor = band * 0.34f;      // every 1mm
    float numMm = Math.Clamp(band * 0.7f, 2.0f, 3.2f);
    const float mmPerPoint = 0.3528f;       // mm per PostScript point

    using var minor = new Pen(Color.FromArgb(160, 160, 175), 0f) { Width = 0.1f };
    using var mid = new Pen(Color.FromArgb(110, 110, 130), 0f) { Width = 0.16f };
    using var maj = new Pen(Color.FromArgb(60, 60, 80), 0f) { Width = 0.3f };
    // numMm is in millimetres; dividing by 0.3528 gives points. For a 140 × 90 mm card: band 4.05,
    // numMm 2.84 mm, font about 8 pt.
    using var num = new Font("Arial", numMm / mmPerPoint, FontStyle.Regular, GraphicsUnit.Point);
    using var nb = new SolidBrush(Color.FromArgb(120, 120, 140));

    static (Pen Pen, float Tick) TickStyle(int mm, Pen p1, Pen p5, Pen p10, float t1, float t5, float t10) =>
      mm % 10 == 0 ? (p10, t10) : mm % 5 == 0 ? (p5, t5) : (p1, t1);

    // Ticks start at 1 mm because the border already marks 0.
    for (int mm = 1; mm <= (int)wmm; mm++)
    {
      var (pen, tick) = TickStyle(mm, minor, mid, maj, tMinor, tMid, tMajor);
      g.DrawLine(pen, mm, 0, mm, tick);
      if (mm % 10 == 0 && mm <= wmm - numMm * 1.6f)
        DrawText(g, $"{mm}", num, mm + 0.4f, band + 0.1f, nb);
    }
    for (int mm = 1; mm <= (int)hmm; mm++)
    {
      var (pen, tick) = TickStyle(mm, minor, mid, maj, tMinor, tMid, tMajor);
      g.DrawLine(pen, 0, mm, tick, mm);
      if (mm % 10 == 0 && mm <= hmm - numMm * 1.2f)
        DrawText(g, $"{mm}", num, band + 0.4f, mm + 0.2f, nb);
    }
  }

  /// The calibration sheet: the card's grid at its printed position and
  /// rotation, a sample text, the feed direction, a measuring cross through
  /// the card's middle and the printer's printable area.
  private static void DrawCalibration(Graphics g, QslCardTemplate t, float pageWmm, float pageHmm, PrinterEdges edges = default)
  {
    int rot = TotalRotation(t);
    var design = DesignSize(t);               // the editor's un-rotated working canvas
    var (ox, oy) = PageOffset(t);             // printer calibration offsets, in CARD space
    // The footprint check is in PRINTED space.
    if (t.CenterOnPage) ox += Math.Max(0f, (pageWmm - FootprintWidth(t)) / 2f);

    var st = g.Save();
    // Offset before rotation, matching the print path.
    if (ox != 0 || oy != 0) g.TranslateTransform(ox, oy);
    ApplyRotation(g, rot, design.Width, design.Height);
    DrawGrid(g, design.Width, design.Height);
    DrawSampleText(g, t, design);
    DrawFeedArrow(g, design.Width / 2f, 0.73f * design.Height, 0.4f * design.Height, rot, forPrint: true);
    // the card's middle, carried through the same transform the card was drawn with.
    var mid = new[] { new System.Drawing.PointF(design.Width / 2f, design.Height / 2f) };
    // The centre is read through the world transform while it still holds the offset and rotation,
    // giving page millimetres.
    g.Transform.TransformPoints(mid);
    // Restored before the cross and frame, which are drawn in plain page space.
    g.Restore(st);
    // The turned unit vectors tell the cross which way +X and +Y point on paper.
    DrawCalibrationCross(g, mid[0], new SizeF(pageWmm, pageHmm), RotateVector(1, 0, rot), RotateVector(0, 1, rot));
    DrawPrintableBounds(g, edges, pageWmm, pageHmm);
  }

  /// The strips of the card (left, top, right, bottom, in design space) that
  /// fall outside this printer's printable area.
  public static (float, float, float, float) UnprintableInDesign(
    QslCardTemplate t, PrinterEdges e, float pageWmm, float pageHmm)
  {
    // With no probed margins or no known sheet size, nothing is marked. The strips are found on
    // the page and then mapped back to the design's sides: after a 90° turn the design's left edge
    // runs along the top of the sheet, so the top strip becomes the left one.
    if (e is not { Any: true } || pageWmm <= 0 || pageHmm <= 0) return (0, 0, 0, 0);
    var d = DesignSize(t);
    int rot = TotalRotation(t);
    // The card's height along the feed at its printed turn, the partner of the footprint width.
    float dh = rot is 90 or 270 ? d.Width : d.Height;
    var fw = FootprintWidth(t);
    var (ox, oy) = PageOffset(t);
    if (t.CenterOnPage) ox += Math.Max(0f, (pageWmm - fw) / 2f);
    float pw = pageWmm - e.Left - e.Right, ph = pageHmm - e.Top - e.Bottom;
    float l = Math.Max(0, -ox), top = Math.Max(0, -oy);
    float r = Math.Max(0, ox + fw - pw), bot = Math.Max(0, oy + dh - ph);
    // turn the page's margins back into the design's own sides.
    return rot switch
    {
      90 => (top, r, bot, l),
      180 => (r, bot, l, top),
      270 => (bot, l, top, r),
      _ => (l, top, r, bot)
    };
  }

  /// The printer's minimum margins as a dashed frame, with a note and the
  /// figure for each edge, so nobody has to measure the sheet to find them.
  private static void DrawPrintableBounds(Graphics g, PrinterEdges e, float pageWmm, float pageHmm)
  {
    if (e is not { Any: true } || pageWmm <= 0 || pageHmm <= 0) return;
    // A 0.3 mm inset (0.6 across both sides) keeps the 0.25 mm dashed pen inside the printable
    // area.
    float left = e.Left + 0.3f, top = e.Top + 0.3f;
    float w = pageWmm - e.Left - e.Right - 0.6f;
    float h = pageHmm - e.Top - e.Bottom - 0.6f;
    if (w <= 20 || h <= 20) return;   // something already quite wrong — leave it clear
    using var pen = new Pen(Color.Black, 0.25f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
    g.DrawRectangle(pen, left, top, w, h);
    using var f = new Font("Arial", 2.6f, FontStyle.Regular, GraphicsUnit.Millimeter);
    using var br = new SolidBrush(Color.Black);
    using var mid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

    // The banner size follows the frame width, clamped to 4–6 mm: a 190 mm frame gives 3.06, so 4
    // mm.
    using var probe = new Font("Arial", System.Math.Clamp(w / 62f, 4f, 6f), FontStyle.Bold, GraphicsUnit.Millimeter);
    // The note quotes the widest of the four margins.
    float mx = System.Math.Max(System.Math.Max(e.Left, e.Right), System.Math.Max(e.Top, e.Bottom));
    float banner = w * 0.6f;
    float by = top + h * 0.6f;
    DrawText(g, "NOTE — THE DASHED FRAME IS NOT THE PAPER EDGE", probe, left, by, br, mid, new SizeF(banner, probe.Size * 3.4f));
    DrawText(g, $"this printer cannot print the outer {mx:0.#} mm of the sheet", f, left, by + probe.Size * 3.6f, br, mid, new SizeF(banner, 6));
    DrawText(g, $"dashed line = start of the printable area  ·  measure from the PAPER EDGE to it:  " +
      $"left {e.Left:0.#}  top {e.Top:0.#}  right {e.Right:0.#}  bottom {e.Bottom:0.#} mm", f,
      left, top + h - 7, br, mid, new SizeF(w, 5));
    // a short line in from each edge of the frame, with that edge's margin.
    void Side(float px, float py, float dx, float dy, float mm)
    {
      g.DrawLine(pen, px, py, px + dx * 5, py + dy * 5);
      DrawText(g, $"{mm:0.#} mm", f, px + dx * 5 - 9, py + dy * 5 - 3, br, mid, new SizeF(18, 6));
    }
    Side(left, top + h / 3f, 1, 0, e.Left);
    Side(left + w, top + h / 3f, -1, 0, e.Right);
    Side(left + w / 3f, top, 0, 1, e.Top);
    Side(left + w / 3f, top + h, 0, -1, e.Bottom);
  }

  // A cross through the card's middle, running across the whole sheet, with a
  // millimetre scale, the direction each offset moves, and a legend.
  private static void DrawCalibrationCross(Graphics g, PointF c, SizeF page,
                                           (float X, float Y) ex, (float X, float Y) ey)
  {
    // a tick every millimetre either side of the cross, longer at 5, 10 and
    // 50mm, and every 50mm carrying its number.
    static float TickLen(int i) => i % 50 == 0 ? 5.0f : i % 10 == 0 ? 3.6f : i % 5 == 0 ? 2.2f : 1.1f;
    // The scale vectors are quarter-turn units, so one component is zero and the arrow follows the
    // other. At 90°, +X is (0, 1) and shows ↓.
    static string Arrow(float fx, float fy) => Math.Abs(fx) > Math.Abs(fy) ? (fx > 0 ? "→" : "←") : (fy > 0 ? "↓" : "↑");
    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
    using (var pen = new Pen(Color.Black, 0f) { Width = 0.3f })
    {
      g.DrawLine(pen, 0, c.Y, page.Width, c.Y);
      g.DrawLine(pen, c.X, 0, c.X, page.Height);
    }
    using var minor = new Pen(Color.Black, 0f) { Width = 0.12f };
    using var major = new Pen(Color.Black, 0f) { Width = 0.2f };
    using var num = new Font("Arial", 5f, FontStyle.Bold, GraphicsUnit.Point);
    using var nb = new SolidBrush(Color.Black);
    // Ticks that don't fit the sheet are left out.
    for (int i = 1; ; i++)
    {
      bool any = false;
      float tick = TickLen(i);
      var pen = i % 5 == 0 ? major : minor;
      foreach (int s in new[] { -1, 1 })
      {
        float x = c.X + s * i;
        if (x < 0 || x > page.Width) continue;
        any = true;
        g.DrawLine(pen, x, c.Y - tick, x, c.Y + tick);
        if (i % 50 == 0) DrawText(g, $"{i}", num, x - 5f, c.Y + 5.5f, nb);
      }
      foreach (int s in new[] { -1, 1 })
      {
        float y = c.Y + s * i;
        if (y < 0 || y > page.Height) continue;
        any = true;
        g.DrawLine(pen, c.X - tick, y, c.X + tick, y);
        if (i % 50 == 0) DrawText(g, $"{i}", num, c.X + 6f, y - 3f, nb);
      }
      // The loop stops at the first distance where no tick fits on either axis; a centre off the
      // sheet ends it at once.
      if (!any) break;
    }
    // which way each offset moves the card, by name and arrow.
    using var ll = new Font("Arial", 11f, FontStyle.Bold, GraphicsUnit.Point);
    using var lb = new SolidBrush(Color.Black);
    using var mid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
    void Label(string what, float vx, float vy)
    {
      // Labels sit 34 mm out along each direction. Horizontal ones are lifted 7 mm and vertical
      // ones shifted 9 mm so they clear the ticks.
      float dx = c.X + vx * 34 + (Math.Abs(vx) > Math.Abs(vy) ? 0 : 9);
      float dy = c.Y + vy * 34 + (Math.Abs(vx) > Math.Abs(vy) ? -7 : 0);
      DrawText(g, $"{what} {Arrow(vx, vy)}", ll, dx - 15, dy - 4, lb, mid, new SizeF(30, 8));
    }
    Label("+X", ex.X, ex.Y);
    Label("-X", -ex.X, -ex.Y);
    Label("+Y", ey.X, ey.Y);
    Label("-Y", -ey.X, -ey.Y);
    const string legend = "OFFSET X / Y follow the rulers on the card:   + = towards higher numbers";
    using var legf = new Font("Arial", 10f, FontStyle.Bold, GraphicsUnit.Point);
    using var legbr = new SolidBrush(Color.Black);
    using var legmid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
    // the legend runs vertically, on the side of the sheet away from the cross.
    {
      // Each coordinate picks the half of the sheet away from the cross; the -90° turn makes the
      // text read bottom to top.
      float ly = c.Y < page.Height * 0.5f ? page.Height * 0.72f : page.Height * 0.28f;
      float lx = c.X > page.Width * 0.5f ? page.Width * 0.30f : page.Width * 0.70f;
      var st = g.Save();
      g.TranslateTransform(lx, ly);
      g.RotateTransform(-90);
      DrawText(g, legend, legf, 0, 0, legbr, legmid);
      g.Restore(st);
    }
  }

  /// Render the calibration sheet to a bitmap at real size.
  public static Bitmap RenderCalibrationPreview(QslCardTemplate t, float pageWmm = 210f, float pageHmm = 297f, int dpi = 150, PrinterEdges edges = default)
  {
    // A4 at 150 dpi gives 210 / 25.4 × 150 = 1240 px by 1754 px; SetResolution makes millimetre
    // units come out at true size.
    int pw = Math.Max(1, (int)Math.Round(pageWmm / 25.4 * dpi));
    int ph = Math.Max(1, (int)Math.Round(pageHmm / 25.4 * dpi));
    var bmp = new Bitmap(pw, ph);
    bmp.SetResolution(dpi, dpi);
    using (var g = Graphics.FromImage(bmp))
    {
      g.Clear(Color.White);
      g.PageUnit = GraphicsUnit.Millimeter;
      DrawCalibration(g, t, pageWmm, pageHmm, edges);
    }
    return bmp;
  }

  // ------------------------------------------------------------------
  // preview bitmap at true mm scale
  // ------------------------------------------------------------------

  /// Render the whole card design to a bitmap, optionally with grid, rulers,
  /// feed arrow, anchor marks and the strips this printer cannot reach.
  public static Bitmap RenderPreview(QslCardTemplate t, IReadOnlyList<QsoRecord> qsos,
    AppSettings s, int dpi = 200, bool grid = true, bool feedArrow = true,
    PrinterEdges edges = default, float pageWmm = 0, float pageHmm = 0)
  {
    // The preview stays in design space, with no offset, rotation or centring. The grid and arrow
    // go under the card, and anchors and unreachable strips go over it.
    var d = DesignSize(t);
    float wmm = Math.Max(1f, d.Width), hmm = Math.Max(1f, d.Height);
    int pw = Math.Max(1, (int)Math.Round(wmm / 25.4 * dpi));
    int ph = Math.Max(1, (int)Math.Round(hmm / 25.4 * dpi));
    var bmp = new Bitmap(pw, ph);
    bmp.SetResolution(dpi, dpi);
    using var g = Graphics.FromImage(bmp);
    g.Clear(Color.White);
    g.PageUnit = GraphicsUnit.Millimeter;

    if (grid) DrawGrid(g, wmm, hmm, rulers: true);
    if (feedArrow) DrawFeedArrow(g, wmm / 2f, hmm / 2f, 0.62f * Math.Min(wmm, hmm), TotalRotation(t));
    RenderCard(g, t, qsos, s);
    if (grid) DrawAnchors(g, t, wmm, hmm);
    DrawDeadStrips(g, t, edges, pageWmm, pageHmm, wmm, hmm);
    return bmp;
  }

  // Shade the strips of the card that this printer cannot reach, drawn over
  // the artwork so whatever sits there is visibly marked.
  private static void DrawDeadStrips(Graphics g, QslCardTemplate t, PrinterEdges e,
    float pageWmm, float pageHmm, float wmm, float hmm)
  {
    var (l, top, r, bot) = UnprintableInDesign(t, e, pageWmm, pageHmm);
    DrawDeadStrips(g, l, top, r, bot, wmm, hmm);
  }

  // The strips themselves, in the picture's own sides; the label preview shares them.
  internal static void DrawDeadStrips(Graphics g, float l, float top, float r, float bot, float wmm, float hmm)
  {
    // Strips of 0.05 mm or less count as none, which covers default edges where all four are zero.
    if (l <= 0.05f && top <= 0.05f && r <= 0.05f && bot <= 0.05f) return;
    using var wash = new SolidBrush(Color.FromArgb(30, 210, 0, 0));
    using var edge = new Pen(Color.FromArgb(190, 200, 0, 0), 0f) { Width = 0.25f, DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
    void Band(float x, float y, float w, float hh, float lineX1, float lineY1, float lineX2, float lineY2)
    {
      if (w <= 0.05f || hh <= 0.05f) return;
      // Clamped to the card, so an oversized strip shades only the card.
      g.FillRectangle(wash, x, y, Math.Min(w, wmm), Math.Min(hh, hmm));
      g.DrawLine(edge, lineX1, lineY1, lineX2, lineY2);
    }
    Band(0, 0, l, hmm, l, 0, l, hmm);                       // left
    Band(wmm - r, 0, r, hmm, wmm - r, 0, wmm - r, hmm);     // right
    Band(0, 0, wmm, top, 0, top, wmm, top);                 // top
    Band(0, hmm - bot, wmm, bot, 0, hmm - bot, wmm, hmm - bot);  // bottom
  }

  // Small red crosses at each field's and mark's anchor point, editor only.
  private static void DrawAnchors(Graphics g, QslCardTemplate t, float wmm, float hmm)
  {
    // the arm scales with the card, clamped at both ends.
    float arm = Math.Clamp(0.018f * Math.Min(wmm, hmm), 1.4f, 2.6f);
    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    using var pen = new Pen(Color.FromArgb(210, 200, 0, 0), 0f) { Width = 0.16f };
    void Mark(float x, float y) { g.DrawLine(pen, x - arm, y, x + arm, y); g.DrawLine(pen, x, y - arm, x, y + arm); }
    foreach (var f in t.Fields ?? new()) Mark(f.Xmm, f.Ymm);
    foreach (var m in t.CustomTexts ?? new()) Mark(m.Xmm, m.Ymm);
    foreach (var m in t.MaskMarks ?? new()) if (m.Enabled) Mark(m.Xmm, m.Ymm);
  }

  /// <summary>
  /// The arrow is built pointing towards -y. The -totalRot turn cancels ApplyRotation on the
  /// calibration sheet, so there it points to the sheet's top. In the unturned preview it shows
  /// which design edge ends up at the top.
  /// </summary>
  private static void DrawFeedArrow(Graphics g, float cx, float cy, float L, int totalRot, bool forPrint = false)
  {
    // FEED arrow, turned with the card: outlined on paper, tinted on screen.
    float w = 0.16f * L;      // shaft width
    float head = 0.42f * L;   // head width
    float hl = 0.30f * L;     // head length
    var st = g.Save();
    g.TranslateTransform(cx, cy);
    g.RotateTransform(-totalRot);
    float top = -L / 2, neck = top + hl, bot = L / 2;
    var pts = new[] { new PointF(0, top), new PointF(-head / 2, neck),
                      new PointF(-w / 2, neck), new PointF(-w / 2, bot),
                      new PointF(w / 2, bot), new PointF(w / 2, neck),
                      new PointF(head / 2, neck) };
    if (forPrint)
    {
      using var p = new Pen(Color.Black, 0f) { Width = 0.35f };
      g.DrawPolygon(p, pts);
    }
    else
    {
      using var fill = new SolidBrush(Color.FromArgb(46, 30, 110, 200));
      using var pen = new Pen(Color.FromArgb(110, 30, 110, 200), 0f) { Width = 0.4f };
      g.FillPolygon(fill, pts);
      g.DrawPolygon(pen, pts);
    }
    using var fs = new Font("Arial", 7, FontStyle.Bold, GraphicsUnit.Point);
    using var fb = new SolidBrush(forPrint ? Color.Black : Color.FromArgb(150, 30, 110, 200));
    using var mid = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
    DrawText(g, "FEED", fs, 0, bot - hl / 2, fb, mid);
    g.Restore(st);
  }

  private static void DrawSampleText(Graphics g, QslCardTemplate t, SizeF design)
  {
    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
    using var basef = MakeFont(t.FontFamily, 20, FontStyle.Bold);
    using var sample = TextPath("SAMPLE", basef, 0, 0);
    var ext = sample.GetBounds().Size;
    // Guards the divisions below.
    if (ext.Width <= 0 || ext.Height <= 0) return;
    // Measured once at 20 pt, then scaled so the word fills at most 60% of the width and 22% of
    // the height, never below 4 pt.
    float size = 20f * Math.Min((design.Width * 0.6f) / ext.Width, (design.Height * 0.22f) / ext.Height);
    using var f = MakeFont(t.FontFamily, Math.Max(4, size), FontStyle.Bold);
    using var c = new StringFormat(Sf) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
    DrawText(g, "SAMPLE", f, design.Width / 2f, 0.3f * design.Height, Brushes.Black, c);
  }

  // ------------------------------------------------------------------
  // printing
  // ------------------------------------------------------------------

  /// Split QSOs into cards: grouped by callsign and QSL manager, at most
  /// perCard QSOs on each card.
  public static List<List<QsoRecord>> BuildCards(IEnumerable<QsoRecord> records, int perCard)
  {
    // Callsign and QSL manager are trimmed and upper-cased, with null as empty, so " dl1abc" and
    // "DL1ABC" share cards while a different manager starts new ones.
    static string Key(QsoRecord r) => (r.Callsign?.Trim().ToUpperInvariant() ?? "") + "|" + (r.QslVia?.Trim().ToUpperInvariant() ?? "");
    int per = Math.Max(1, perCard);
    var cards = new List<List<QsoRecord>>();
    // GroupBy keeps the order in which keys first appear and the order of records inside each
    // group.
    foreach (var grp in records.GroupBy(Key))
    {
      var cur = new List<QsoRecord>();
      foreach (var r in grp)
      {
        cur.Add(r);
        // With perCard 3, seven QSOs for one call give cards of 3, 3 and 1; perCard 0 or less
        // means one per card.
        if (cur.Count >= per) { cards.Add(cur); cur = new List<QsoRecord>(); }
      }
      if (cur.Count > 0) cards.Add(cur);
    }
    return cards;
  }

  /// Renders straight to the printer: one page per card, in one job.
  public static int Print(QslCardTemplate t, IReadOnlyList<QsoRecord> qsos, AppSettings s, string printerName)
  {
    var cards = BuildCards(qsos, t.QsosPerCard);
    return RunPrint(t, cards, s, printerName, calibration: false);
  }

  /// Prints ONE card as its own job.
  public static void PrintCard(QslCardTemplate t, IReadOnlyList<QsoRecord> card, AppSettings s,
                               string printerName)
    => RunPrint(t, new List<List<QsoRecord>> { card.ToList() }, s, printerName, calibration: false);

  /// Prints ONE card as its own job, under the given document name.
  public static void PrintCard(QslCardTemplate t, IReadOnlyList<QsoRecord> card, AppSettings s,
                               string printerName, string documentName)
    => RunPrint(t, new List<List<QsoRecord>> { card.ToList() }, s, printerName, calibration: false, documentName);

  /// Already-built cards in ONE job. pageDone reports each finished page and
  /// stopAfterPage can end the job after any page.
  public static int PrintBatch(QslCardTemplate t, IReadOnlyList<List<QsoRecord>> cards,
                               AppSettings s, string printerName,
                               Action<int>? pageDone, Func<bool>? stopAfterPage,
                               string? documentName = null)
    => RunPrint(t, cards, s, printerName, calibration: false, documentName, pageDone, stopAfterPage);

  /// <summary>
  /// A single empty card makes RunPrint produce exactly one page; its records are never read.
  /// </summary>
  public static void PrintCalibration(QslCardTemplate t, AppSettings s, string printerName)
    => RunPrint(t, new List<List<QsoRecord>> { new() }, s, printerName, calibration: true);

  private static int RunPrint(QslCardTemplate t, IReadOnlyList<List<QsoRecord>> cards, AppSettings s,
                              string printerName, bool calibration,
                              string? documentName = null,
                              Action<int>? pageDone = null, Func<bool>? stopAfterPage = null)
  {
    // An empty card list starts no job and returns 0.
    if (cards.Count == 0) return 0;
    // The saved driver settings go in first, then source and media on top; the page is always
    // portrait with no margins and no progress dialog - every turn comes from ApplyRotation.
    using var doc = QslLabelPrinter.NewDocument(printerName,
      documentName ?? ("QSLPrint" + (calibration ? " pre-printed QSL card calibration" : " pre-printed QSL cards")),
      "", t.PaperSource, t.MediaTypeName, t.DevModeBase64, t.DevModePrinter);
    // The card paper size is picked only when no driver settings were saved, so saved settings
    // keep their own paper.
    if (string.IsNullOrEmpty(t.DevModeBase64)) TrySetCardPaper(doc, t);
    int rot = TotalRotation(t);
    var design = DesignSize(t);
    var footW = FootprintWidth(t);
    // The probed margins of THIS printer, so the calibration page draws the real
    // printable area.
    var calEdges = calibration ? PrinterEdge.Read(printerName, "") : PrinterEdges.None;
    int idx = 0;
    doc.PrintPage += (_, e) =>
    {
      var g = e.Graphics!;
      // Mono hands every page the same Graphics, still holding the last page's turn.
      g.ResetTransform();
      g.PageUnit = GraphicsUnit.Millimeter;
      // The sheet's size as this printer reports it (hundredths of an inch → mm).
      float pageWmm = e.PageSettings!.Bounds.Width * 0.254f;
      float pageHmm = e.PageSettings.Bounds.Height * 0.254f;
      if (calibration)
      {
        DrawCalibration(g, t, pageWmm, pageHmm, calEdges);
      }
      else
      {
        var (ox, oy) = PageOffset(t);                 // printer calibration offsets, in CARD space
        // Centring uses the printed footprint width. The Max with 0 keeps a card wider than the
        // sheet at the left instead of shifting it past the edge.
        if (t.CenterOnPage) ox += Math.Max(0f, (pageWmm - footW) / 2f);   // centre across the sheet
        // Offset first, then rotation, in the same order as the calibration sheet. This makes the
        // offset move the card in page millimetres, so the sheet measures exactly what the cards
        // get.
        if (ox != 0 || oy != 0) g.TranslateTransform(ox, oy);
        ApplyRotation(g, rot, design.Width, design.Height);
        RenderCard(g, t, cards[idx], s);
      }
      idx++;
      // pageDone gets the count of finished pages, 1 for the first. It runs before stopAfterPage
      // is asked, so the page that ends the job is still reported.
      if (!calibration) pageDone?.Invoke(idx);
      // the caller may end the job after the current page.
      e.HasMorePages = !calibration && idx < cards.Count && !(stopAfterPage?.Invoke() ?? false);
    };
    doc.Print();
    // The result is pages rendered, which is fewer than cards.Count when stopAfterPage ended the
    // job early.
    return calibration ? 1 : idx;
  }

  // Turns the card's design space into its printed orientation, keeping the
  // card's top-left corner at the origin.
  internal static void ApplyRotation(Graphics g, int rot, float w, float h)
  {
    switch (rot)
    {
      // A design point (x, y) lands at (h - y, x), so the turned card spans 0..h across and 0..w
      // down, with its box still at the origin.
      case 90: g.TranslateTransform(h, 0); g.RotateTransform(90); break;
      // (x, y) lands at (w - x, h - y).
      case 180: g.TranslateTransform(w, h); g.RotateTransform(180); break;
      // (x, y) lands at (y, w - x).
      case 270: g.TranslateTransform(0, w); g.RotateTransform(270); break;
    }
  }

  // Restores the driver settings saved with the template, if they were saved
  // for this printer.
  internal static void ApplyDevMode(PrintDocument doc, string devModeBase64, string devModePrinter, string printerName)
  {
    // Saved settings apply only to the printer they were saved for, matched ignoring case.
    if (string.IsNullOrEmpty(devModeBase64) || !string.Equals(devModePrinter, printerName, StringComparison.OrdinalIgnoreCase)) return;
    try
    {
      var bytes = Convert.FromBase64String(devModeBase64);
      // The buffer is freed in finally, even when the settings are rejected.
      IntPtr h = Marshal.AllocHGlobal(bytes.Length);
      try
      {
        Marshal.Copy(bytes, 0, h, bytes.Length);
        doc.PrinterSettings.SetHdevmode(h);
        doc.DefaultPageSettings.SetHdevmode(h);
      }
      finally { Marshal.FreeHGlobal(h); }
    }
    catch { /* a stale DevMode just means printer defaults for this job */ }
  }

  /// Selects the template's paper source by name, if the printer offers it.
  internal static void ApplyPaperSource(PrintDocument doc, string? sourceName)
  {
    if (string.IsNullOrWhiteSpace(sourceName)) return;
    try
    {
      // The first match ignoring case wins; no match keeps the default source.
      foreach (PaperSource ps in doc.PrinterSettings.PaperSources)
        if (string.Equals(ps.SourceName, sourceName, StringComparison.OrdinalIgnoreCase))
        { doc.DefaultPageSettings.PaperSource = ps; return; }
    }
    catch { /* a driver that exposes no source list answers with its default — no worse than before */ }
  }

  /// The source names a printer actually offers, for the Paper tab's dropdown.
  public static List<string> PaperSources(string printerName)
  {
    var names = new List<string>();
    try
    {
      var ps = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
      if (ps.IsValid)
        foreach (PaperSource s in ps.PaperSources)
          if (!string.IsNullOrWhiteSpace(s.SourceName)) names.Add(s.SourceName);
    }
    catch { /* no source list offered — the control simply stays empty */ }
    return names;
  }

  // Picks the printer's paper size matching the card (portrait, within
  // 0.05 inch), if there is one.
  private static void TrySetCardPaper(PrintDocument doc, QslCardTemplate t)
  {
    try
    {
      // Hundredths of an inch, with the narrower side as width to suit the portrait page: 140 × 90
      // mm gives 354 × 551.
      int w = (int)Math.Round(Math.Min(t.WidthMm, t.HeightMm) / 25.4 * 100);
      int h = (int)Math.Round(Math.Max(t.WidthMm, t.HeightMm) / 25.4 * 100);
      // RawKind 0 (custom sizes) is skipped; ±5 is 0.05 inch, about 1.3 mm, and the first match
      // wins.
      foreach (PaperSize ps in doc.PrinterSettings.PaperSizes)
        if (ps.RawKind != 0 && Math.Abs(ps.Width - w) <= 5 && Math.Abs(ps.Height - h) <= 5)
        { doc.DefaultPageSettings.PaperSize = ps; break; }
    }
    catch { }
  }
}
