using System.Globalization;
using System.Linq;
using System.Text;
using Solvomex.Core.Job;

namespace Solvomex.Core.Office;

/// <summary>One sheet of a spreadsheet as the converter laid it out: Index is the sheet's number in the workbook,
/// Pages how many pages it prints on, Grid whether its grid lines print.</summary>
public sealed record OfficeSheet(int Index, string Name, int Pages, bool Grid);

/// <summary>What is on the pages the converter made: Kind writer or calc, Pages the page count, and for a
/// spreadsheet each shown sheet with its page count in sheet order (empty when the kind is writer).</summary>
public sealed record OfficeLayoutInfo(OfficeKind Kind, int Pages, IReadOnlyList<OfficeSheet>? Sheets)
{
    /// <summary>What each page of the pages the converter made was taken from, in order: for a spreadsheet the
    /// sheet each page is of (a sheet printed on more than one page repeats); for a document none (null).
    /// Null too where the sheets' pages add up to something the pages are not.</summary>
    public OfficeSheet[]? PageSheets(IReadOnlyList<int>? chosen, int pdfPages)
    {
        if (Kind != OfficeKind.Calc) return null;
        var pages = new List<OfficeSheet>();
        foreach (var sheet in Sheets!)
            if (chosen == null || chosen.Contains(sheet.Index))
                for (var i = 0; i < sheet.Pages; i++) pages.Add(sheet);
        return pages.Count == pdfPages ? pages.ToArray() : null;
    }
}

/// <summary>The LibreOffice macro that lays a text document or a workbook out with the options the person
/// chose and makes the PDF.</summary>
public static class OfficeLayout
{
    /// <summary>The macro's address, as the converter's command line names it.</summary>
    public const string MacroUrl = "macro:///Standard.Module1.LantebexRun()";

    /// <summary>The converter's arguments against its own profile folder: no window, no dialog boxes.</summary>
    public static string Args(string profileUrl) =>
        OfficeDoc.Flags
        + $" \"-env:UserInstallation={profileUrl}\" \"{MacroUrl}\"";

    /// <summary>The macro's work files, next to the basic folder.</summary>
    public static string MailDir(string profileDir) => Path.Combine(profileDir, "user", "lantebex");
    public static string BasicDir(string profileDir) => Path.Combine(profileDir, "user", "basic");

    public static string Url(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;

    /// <summary>The order file handed to the macro: key=value lines, paths as file:// links.</summary>
    public static string JobText(string id, string input, string pdf, string result, OfficeOptions o) =>
        $"id={id}\nin={Url(input)}\nout={Url(pdf)}\nresult={Url(result)}\n"
        + $"turn={(o.Turn == PageTurn.Portrait ? "portrait" : o.Turn == PageTurn.Landscape ? "landscape" : "auto")}\n"
        + $"sheets={(o.Sheets == null ? "all" : string.Join(",", o.Sheets.Select(i => i.ToString(CultureInfo.InvariantCulture))))}\n"
        + $"fit={(o.Fit == SheetFit.Width ? "width" : o.Fit == SheetFit.Page ? "page" : "file")}\n"
        + $"grid={(o.Grid == true ? "on" : o.Grid == false ? "off" : "file")}\n";

    /// <summary>The macro's report: "id=..", then on success ok/kind/pages/sheet/sheet.., otherwise error=..
    /// Null when it is not this job's report (yet) or cannot be read.</summary>
    public static OfficeLayoutInfo? ParseResult(string text, string id, out string? error)
    {
        error = null;
        var lines = text.Replace("\r", "").Split('\n');
        if (!lines.Any(l => l == "id=" + id)) return null;
        if (lines.FirstOrDefault(l => l.StartsWith("error=", StringComparison.Ordinal)) is { } err)
        {
            error = err[6..]; return null;
        }
        if (!lines.Contains("ok")) return null;
        var kind = lines.FirstOrDefault(l => l.StartsWith("kind=", StringComparison.Ordinal))?[5..] ?? "";
        if (kind is not "writer" and not "calc") { error = "not a text document or a spreadsheet: " + kind; return null; }
        if (!int.TryParse(lines.FirstOrDefault(l => l.StartsWith("pages=", StringComparison.Ordinal))?[6..] ?? "",
                NumberStyles.None, CultureInfo.InvariantCulture, out var pages)) return null;
        var sheets = new List<OfficeSheet>();
        foreach (var l in lines.Where(l => l.StartsWith("sheet=", StringComparison.Ordinal)))
        {
            var f = l[6..].Split('|', 5);
            if (f.Length < 5 || !int.TryParse(f[0], NumberStyles.None, CultureInfo.InvariantCulture, out var i)
                || !int.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out var n)) return null;
            if (f[1] == "1") sheets.Add(new OfficeSheet(i, f[4], n, f[3] == "1"));
        }
        return new OfficeLayoutInfo(kind == "calc" ? OfficeKind.Calc : OfficeKind.Writer, pages, sheets);
    }

    /// <summary>The macro's source - what goes inside user/basic/Standard/Module1.xba, in the converter's
    /// own XML module format, so LibreOffice finds it without being asked.</summary>
    public static string ModuleXba()
    {
        var src = Macro.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<!DOCTYPE script:module PUBLIC \"-//OpenOffice.org//DTD OfficeDocument 1.0//EN\" \"module.dtd\">\n"
            + "<script:module xmlns:script=\"http://openoffice.org/2000/script\" script:name=\"Module1\" script:language=\"StarBasic\">"
            + src + "</script:module>";
    }

    /// <summary>Writes the library index files into the profile if they are not there, and the macro whenever
    /// it is missing or differs from this one.</summary>
    public static void Install(string profileDir)
    {
        void Ensure(string path, string text) { if (!File.Exists(path)) File.WriteAllText(path, text, new UTF8Encoding(false)); }
        var b = BasicDir(profileDir);
        var std = Path.Combine(b, "Standard");
        Directory.CreateDirectory(std);
        Ensure(Path.Combine(b, "script.xlc"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE library:libraries PUBLIC \"-//OpenOffice.org//DTD OfficeDocument 1.0//EN\" \"libraries.dtd\">\n<library:libraries xmlns:library=\"http://openoffice.org/2000/library\" xmlns:xlink=\"http://www.w3.org/1999/xlink\">\n <library:library library:name=\"Standard\" library:link=\"false\"/>\n</library:libraries>\n");
        Ensure(Path.Combine(b, "dialog.xlc"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE library:libraries PUBLIC \"-//OpenOffice.org//DTD OfficeDocument 1.0//EN\" \"libraries.dtd\">\n<library:libraries xmlns:library=\"http://openoffice.org/2000/library\" xmlns:xlink=\"http://www.w3.org/1999/xlink\">\n <library:library library:name=\"Standard\" library:link=\"false\"/>\n</library:libraries>\n");
        Ensure(Path.Combine(std, "script.xlb"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE library:library PUBLIC \"-//OpenOffice.org//DTD OfficeDocument 1.0//EN\" \"library.dtd\">\n<library:library xmlns:library=\"http://openoffice.org/2000/library\" library:name=\"Standard\" library:readonly=\"false\" library:passwordprotected=\"false\">\n <library:element library:name=\"Module1\"/>\n</library:library>\n");
        Ensure(Path.Combine(std, "dialog.xlb"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE library:library PUBLIC \"-//OpenOffice.org//DTD OfficeDocument 1.0//EN\" \"library.dtd\">\n<library:library xmlns:library=\"http://openoffice.org/2000/library\" library:name=\"Standard\" library:readonly=\"false\" library:passwordprotected=\"false\"/>\n");
        var module = Path.Combine(std, "Module1.xba");
        var want = ModuleXba();
        if (!File.Exists(module) || File.ReadAllText(module, Encoding.UTF8) != want)
            File.WriteAllText(module, want, new UTF8Encoding(false));
    }

    /// <summary>The macro, Basic. LantebexRun reads its order, lays the document out the way the person chose,
    /// makes the PDF, writes its report and terminates the converter.</summary>
    public const string Macro = "REM LANTEBEX SOLVOMEX driver - \"Print a file\": lay a Word or Excel document out with the options the\n"
+ "REM person chose and make the PDF. Written here by the driver (OfficeLayout.cs), run hidden.\n"
+ "REM The orders are in user/lantebex/job.txt next to this settings folder's basic folder.\n"
+ "Option Explicit\n"
+ "\n"
+ "Sub LantebexRun()\n"
+ "  Dim sJob As String, sId As String, sRes As String, sOut As String, sKind As String\n"
+ "  Dim oDoc As Object, oSheets As Object, oSh As Object, oSt As Object, oStyles As Object\n"
+ "  Dim i As Long, n As Long, nTotal As Long, nChosen As Long, w As Long, h As Long, iFirst As Long\n"
+ "  Dim sFit As String, sGrid As String, sSheets As String, sTurn As String, sFilter As String\n"
+ "  Dim bShown As Boolean, bChosen As Boolean\n"
+ "  On Error GoTo Fail\n"
+ "  sJob = ReadText(CreateUnoService(\"com.sun.star.util.PathSubstitution\").substituteVariables(\"$(user)/lantebex/job.txt\", True))\n"
+ "  sId = JobValue(sJob, \"id\")\n"
+ "  sRes = JobValue(sJob, \"result\")\n"
+ "  Dim a(2) As New com.sun.star.beans.PropertyValue\n"
+ "  a(0).Name = \"Hidden\"\n"
+ "  a(0).Value = True\n"
+ "  a(1).Name = \"MacroExecutionMode\"\n"
+ "  a(1).Value = 0\n"
+ "  a(2).Name = \"UpdateDocMode\"\n"
+ "  a(2).Value = 0\n"
+ "  oDoc = StarDesktop.loadComponentFromURL(JobValue(sJob, \"in\"), \"_blank\", 0, a())\n"
+ "  Dim o(0) As New com.sun.star.beans.PropertyValue\n"
+ "  If oDoc.supportsService(\"com.sun.star.sheet.SpreadsheetDocument\") Then\n"
+ "    sKind = \"calc\"\n"
+ "    sFilter = \"calc_pdf_Export\"\n"
+ "    sFit = JobValue(sJob, \"fit\")\n"
+ "    sGrid = JobValue(sJob, \"grid\")\n"
+ "    sSheets = \",\" & JobValue(sJob, \"sheets\") & \",\"\n"
+ "    oSheets = oDoc.Sheets\n"
+ "    oStyles = oDoc.StyleFamilies.getByName(\"PageStyles\")\n"
+ "    For i = 0 To oSheets.Count - 1\n"
+ "      oSh = oSheets.getByIndex(i)\n"
+ "      oSt = oStyles.getByName(oSh.PageStyle)\n"
+ "      If sFit = \"width\" Then\n"
+ "        oSt.ScaleToPagesX = 1\n"
+ "        oSt.ScaleToPagesY = 0\n"
+ "      ElseIf sFit = \"page\" Then\n"
+ "        oSt.ScaleToPagesX = 1\n"
+ "        oSt.ScaleToPagesY = 1\n"
+ "      End If\n"
+ "      If sGrid = \"on\" Then\n"
+ "        oSt.PrintGrid = True\n"
+ "      ElseIf sGrid = \"off\" Then\n"
+ "        oSt.PrintGrid = False\n"
+ "      End If\n"
+ "    Next\n"
+ "    iFirst = -1\n"
+ "    nChosen = 0\n"
+ "    For i = 0 To oSheets.Count - 1\n"
+ "      oSh = oSheets.getByIndex(i)\n"
+ "      oSt = oStyles.getByName(oSh.PageStyle)\n"
+ "      bShown = oSh.IsVisible\n"
+ "      n = 0\n"
+ "      REM a sheet with no cell content and no drawing prints nothing among the others - but alone\n"
+ "      REM it would come out as one blank page: it counts 0, and alone it is nothing to print\n"
+ "      If bShown Then\n"
+ "        If oSh.queryContentCells(31).Count > 0 Or oSh.DrawPage.Count > 0 Then n = oDoc.getRendererCount(oSh, o())\n"
+ "      End If\n"
+ "      sOut = sOut & \"sheet=\" & i & \"|\" & IIf(bShown, \"1\", \"0\") & \"|\" & n & \"|\" & IIf(oSt.PrintGrid, \"1\", \"0\") & \"|\" & oSh.Name & Chr(10)\n"
+ "      bChosen = (sSheets = \",all,\") Or (InStr(sSheets, \",\" & i & \",\") > 0)\n"
+ "      If bShown And bChosen Then\n"
+ "        If iFirst < 0 Then iFirst = i\n"
+ "        nChosen = nChosen + n\n"
+ "      End If\n"
+ "    Next\n"
+ "    If nChosen > 0 Then\n"
+ "      If sSheets <> \",all,\" Then\n"
+ "        oDoc.CurrentController.setActiveSheet(oSheets.getByIndex(iFirst))\n"
+ "        For i = 0 To oSheets.Count - 1\n"
+ "          oSh = oSheets.getByIndex(i)\n"
+ "          If oSh.IsVisible And InStr(sSheets, \",\" & i & \",\") = 0 Then oSh.IsVisible = False\n"
+ "        Next\n"
+ "      End If\n"
+ "      nTotal = oDoc.getRendererCount(oDoc, o())\n"
+ "    End If\n"
+ "  ElseIf oDoc.supportsService(\"com.sun.star.text.TextDocument\") Then\n"
+ "    sKind = \"writer\"\n"
+ "    sFilter = \"writer_pdf_Export\"\n"
+ "    sTurn = JobValue(sJob, \"turn\")\n"
+ "    If sTurn = \"portrait\" Or sTurn = \"landscape\" Then\n"
+ "      oStyles = oDoc.StyleFamilies.getByName(\"PageStyles\")\n"
+ "      For i = 0 To oStyles.Count - 1\n"
+ "        oSt = oStyles.getByIndex(i)\n"
+ "        If oSt.isInUse() Then\n"
+ "          w = oSt.Width\n"
+ "          h = oSt.Height\n"
+ "          If (sTurn = \"landscape\" And w < h) Or (sTurn = \"portrait\" And w > h) Then\n"
+ "            REM the swap below is what turns the PDF page; the flag only keeps the style honest\n"
+ "            oSt.IsLandscape = (sTurn = \"landscape\")\n"
+ "            oSt.Width = h\n"
+ "            oSt.Height = w\n"
+ "          End If\n"
+ "        End If\n"
+ "      Next\n"
+ "    End If\n"
+ "    nTotal = oDoc.getRendererCount(oDoc, o())\n"
+ "  Else\n"
+ "    sKind = \"other\"\n"
+ "  End If\n"
+ "  If sKind <> \"other\" And nTotal > 0 Then\n"
+ "    Dim f(0) As New com.sun.star.beans.PropertyValue\n"
+ "    f(0).Name = \"FilterName\"\n"
+ "    f(0).Value = sFilter\n"
+ "    oDoc.storeToURL(JobValue(sJob, \"out\"), f())\n"
+ "  End If\n"
+ "  oDoc.close(True)\n"
+ "  WriteText(sRes, \"id=\" & sId & Chr(10) & \"ok\" & Chr(10) & \"kind=\" & sKind & Chr(10) & \"pages=\" & nTotal & Chr(10) & sOut)\n"
+ "  StarDesktop.terminate()\n"
+ "  Exit Sub\n"
+ "Fail:\n"
+ "  On Error Resume Next\n"
+ "  WriteText(sRes, \"id=\" & sId & Chr(10) & \"error=\" & Err & \" \" & Error$ & \" (line \" & Erl & \")\" & Chr(10))\n"
+ "  If Not IsNull(oDoc) Then oDoc.close(True)\n"
+ "  StarDesktop.terminate()\n"
+ "End Sub\n"
+ "\n"
+ "Function JobValue(sJob As String, sKey As String) As String\n"
+ "  Dim aLines() As String, i As Long\n"
+ "  JobValue = \"\"\n"
+ "  aLines = Split(sJob, Chr(10))\n"
+ "  For i = LBound(aLines) To UBound(aLines)\n"
+ "    If Left(aLines(i), Len(sKey) + 1) = sKey & \"=\" Then\n"
+ "      JobValue = Mid(aLines(i), Len(sKey) + 2)\n"
+ "      Exit Function\n"
+ "    End If\n"
+ "  Next\n"
+ "End Function\n"
+ "\n"
+ "Function ReadText(sUrl As String) As String\n"
+ "  Dim oSfa As Object, oIn As Object, s As String\n"
+ "  oSfa = CreateUnoService(\"com.sun.star.ucb.SimpleFileAccess\")\n"
+ "  oIn = CreateUnoService(\"com.sun.star.io.TextInputStream\")\n"
+ "  oIn.setInputStream(oSfa.openFileRead(sUrl))\n"
+ "  oIn.setEncoding(\"UTF-8\")\n"
+ "  Do While Not oIn.isEOF()\n"
+ "    s = s & oIn.readLine() & Chr(10)\n"
+ "  Loop\n"
+ "  oIn.closeInput()\n"
+ "  ReadText = s\n"
+ "End Function\n"
+ "\n"
+ "Sub WriteText(sUrl As String, s As String)\n"
+ "  Dim oSfa As Object, oOut As Object\n"
+ "  oSfa = CreateUnoService(\"com.sun.star.ucb.SimpleFileAccess\")\n"
+ "  If oSfa.exists(sUrl) Then oSfa.kill(sUrl)\n"
+ "  oOut = CreateUnoService(\"com.sun.star.io.TextOutputStream\")\n"
+ "  oOut.setOutputStream(oSfa.openFileWrite(sUrl))\n"
+ "  oOut.setEncoding(\"UTF-8\")\n"
+ "  oOut.writeString(s)\n"
+ "  oOut.closeOutput()\n"
+ "End Sub";
}
