/*
 * Builds a one-page PDF test sheet by hand. BuildPdf draws a frame, a ruler, alignment crosses, a
 * square and grey strips in millimetres, then hands the content stream to Build, which wraps it in
 * catalog, pages, page and stream objects and adds a cross-reference table.
 */
using System.Globalization;
using System.Text;

namespace Solvomex.Core.Render;

/// <summary>The test sheet, A4 portrait (mm).</summary>
public static class TestSheet
{
    // A4 portrait in points.
    public const double WidthPt = 595.276;
    public const double HeightPt = 841.89;

    /// <summary>
    /// 72 points per inch over 25.4 mm per inch, so the 100 mm ruler becomes about 283.465 pt.
    /// </summary>
    private const double Pt = 2.834645669291339; // mm → pt

    public static byte[] BuildPdf()
    {
        var c = new StringBuilder(2048);

        // Coordinates are millimetres from the bottom-left corner, scaled by Pt, but the width w
        // is in points and is not scaled.
        void Line(double x1, double y1, double x2, double y2, double w)
        {
            c.Append(FormattableString.Invariant($"{w:0.###} w {x1 * Pt:0.###} {y1 * Pt:0.###} m {x2 * Pt:0.###} {y2 * Pt:0.###} l S\n"));
        }

        void Rect(double x, double y, double w, double h)
        {
            c.Append(FormattableString.Invariant($"{x * Pt:0.###} {y * Pt:0.###} {w * Pt:0.###} {h * Pt:0.###} re f\n"));
        }

        // The fill colour is also black, so Rect fills black until a g operator changes it.
        c.Append("0 G 0 g 0 J\n"); // stroking black, butt caps

        // Outer frame.
        Line(20, 20, 190, 20, 1.417); Line(190, 20, 190, 277, 1.417);
        Line(190, 277, 20, 277, 1.417); Line(20, 277, 20, 20, 1.417);

        // Ruler 100 mm with marks every 10, and crosses for alignment.
        Rect(55, 150, 100, 4);
        for (int i = 0; i <= 10; i++) Line(55 + i * 10, 146, 55 + i * 10, 150, 0.85);
        foreach (var (cx, cy) in new[] { (10.0, 10.0), (200.0, 10.0), (10.0, 287.0), (200.0, 287.0) })
        {
            Line(cx - 5, cy, cx + 5, cy, 0.85);
            Line(cx, cy - 5, cx, cy + 5, 0.85);
        }

        // Centre cross, and a 20 mm filled square.
        Line(100, 148.5, 110, 148.5, 0.85); Line(105, 143.5, 105, 153.5, 0.85);
        Rect(30, 230, 20, 20);

        // Strips at increasing grey levels.
        for (int i = 0; i < 8; i++)
        {
            // Levels run from 0 to 0.875 in steps of 0.125, so the last strip, at i = 7, is light
            // grey and not white.
            double g = i / 8.0;              // 0 = black
            c.Append(FormattableString.Invariant($"{g:0.###} g\n"));
            Rect(60 + i * 15, 230, 15, 20);
        }
        // Restores black fill so that later drawing does not use the last grey.
        c.Append("0 g\n");

        return Build(WidthPt, HeightPt, c.ToString());
    }

    /// <summary>A minimal one-page PDF. Widths in points, origin bottom left.</summary>
    public static byte[] Build(double wpt, double hpt, string content, bool withHelvetica = false)
    {
        var sb = new StringBuilder();
        var offsets = new List<int>();
        // Offsets are string lengths, which match byte offsets because the ASCII encoding writes
        // one byte per character. Objects must be added in number order, since the xref lists
        // offsets in that order.
        void Obj(int n, string body) { offsets.Add(sb.Length); sb.Append($"{n} 0 obj\n{body}\nendobj\n"); }

        sb.Append("%PDF-1.4\n");
        Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
        Obj(2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        string res = withHelvetica ? " /Resources << /Font << /F1 5 0 R >> >>" : "";
        Obj(3, FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {wpt:0.###} {hpt:0.###}] /Contents 4 0 R{res} >>"));
        // The content must end in a newline, because endstream follows it directly.
        Obj(4, $"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}endstream");
        if (withHelvetica) Obj(5, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");

        // The count includes free object 0, so four objects give /Size 5.
        int xref = offsets.Count + 1, start = sb.Length;
        sb.Append($"xref\n0 {xref}\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        sb.Append($"trailer\n<< /Size {xref} /Root 1 0 R >>\nstartxref\n{start}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
