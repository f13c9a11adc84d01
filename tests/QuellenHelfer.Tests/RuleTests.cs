/*
 * Pins down the behaviour of the clipboard, source-note, window-target, settings and UI helper
 * classes with xUnit facts and theories. Most tests build a CapturedContent or WindowCandidate
 * through the shared helpers of the abstract base class and compare a helper's output with an
 * exact expected string, value or object. The clipboard tests check CF_HTML byte offsets, HTML
 * entity and RTF escaping, and how a source note looks for web, local and missing sources. Session
 * tests call TryAdd, UpdateValidatedTarget and Clear in sequence on one instance and check the
 * binding after each call. The settings tests read and write the real settings file under
 * LocalApplicationData.
 */
using System.Text;
using System.Text.RegularExpressions;
using QuellenHelfer;
using Xunit;

namespace QuellenHelfer.Tests;

// Shared sample data of the rule tests.
public abstract class Rules
{
    /// <summary>
    /// Holds an ampersand so that the HTML outputs must show it as &amp;amp; while the RTF and
    /// plain text keep it raw.
    /// </summary>
    protected const string Web = "https://www.example.de/artikel?id=7&s=2";
    protected const string Pdf = "/home/nutzer/Bericht.pdf";
    /// <summary>
    /// File URI form of Pdf, which the HTML and RTF outputs use as the link target for a local
    /// source.
    /// </summary>
    protected const string PdfUri = "file:///home/nutzer/Bericht.pdf";
    /// <summary>
    /// Text that every output shows in place of a link when a capture has neither a URL nor a file
    /// path.
    /// </summary>
    protected const string NoSource = "Quelle konnte nicht automatisch ermittelt werden";

    /// <summary>
    /// The null-forgiving url lets a capture have no URL at all; the timestamp is never asserted.
    /// </summary>
    protected static CapturedContent Capture(string? url, string? file = null, string text = "Text") =>
        new(text, url!, DateTimeOffset.Now, file);

    /// <summary>
    /// "local" has both a web URL and a PDF path, and the expected outputs show only the file, so a
    /// file path wins over the URL; any other kind, such as "none", has no source.
    /// </summary>
    protected static CapturedContent Of(string kind) => kind switch
    {
        "web" => Capture(Web),
        "local" => Capture(Web, Pdf),
        _ => Capture(null)
    };

    /// <summary>
    /// By default a candidate belongs to process 100 and is visible and not cloaked, so each test
    /// only sets what it varies.
    /// </summary>
    protected static WindowCandidate W(int handle, string name, string title, int pid = 100,
        bool visible = true, bool cloaked = false) => new((IntPtr)handle, pid, name, title, visible, cloaked);
}

public class ClipboardFormatsRuleTests : Rules
{
    /// <summary>
    /// The web URL as it must appear inside an HTML href, with the ampersand escaped.
    /// </summary>
    const string WebHtml = "https://www.example.de/artikel?id=7&amp;s=2";
    /// <summary>
    /// The ö is written as the decimal entity &amp;#246;, matching the entity escaping of the text
    /// fragment.
    /// </summary>
    const string ButtonHtml = "<a href=\"" + WebHtml + "\" style=\"display:inline-block;padding:4pt 8pt;border:1px solid #0563c1;background:#0563c1;color:#ffffff;text-decoration:none;font-weight:bold;\">Quelle &#246;ffnen</a>";
    const string LocalHtml = "<a href=\"" + PdfUri + "\">" + Pdf + "</a>";
    const string ButtonRtf = "{\\field{\\*\\fldinst HYPERLINK \"" + Web + "\"}{\\fldrslt\\ulnone\\cf5\\highlight2\\b Quelle \\u246?ffnen\\b0\\highlight0}}";
    const string LocalRtf = "{\\field{\\*\\fldinst HYPERLINK \"" + PdfUri + "\"}{\\fldrslt\\ul\\cf2 " + Pdf + "}}";

    /// <summary>
    /// Multiline mode lets ^ and $ match each header line, and \r before $ excludes the CR of CRLF
    /// from the value; an absent header gives an empty string.
    /// </summary>
    static string Header(string cf, string name) => Regex.Match(cf, "^" + name + @":(.*)\r$", RegexOptions.Multiline).Groups[1].Value;

    [Fact]
    public void CfHtmlOffsetsAreUtf8BytePositionsOfTheMarkers()
    {
        // The raw SourceURL header has umlauts; in the text they become entities, but U+0096 stays raw.
        string cf = ClipboardFormats.CreateHtmlClipboard(Capture("https://de.example/Größe", text: "Größe ändern\u0096\r\nZeile <2>"));
        // A missing header makes int.Parse throw, so every offset header must be present.
        int Offset(string name) => int.Parse(Header(cf, name));
        // Offsets count UTF-8 bytes, so the characters before a marker are converted to their byte
        // count.
        int BytesBefore(string marker) => Encoding.UTF8.GetByteCount(cf.Substring(0, cf.IndexOf(marker, StringComparison.Ordinal)));

        Assert.Equal(BytesBefore("<html>"), Offset("StartHTML"));
        // StartFragment points just past the marker, and "<!--StartFragment-->" is 20 characters
        // long.
        Assert.Equal(BytesBefore("<!--StartFragment-->") + 20, Offset("StartFragment"));
        Assert.Equal(BytesBefore("<!--EndFragment-->"), Offset("EndFragment"));
        // EndHTML equals the byte length of the whole string, so nothing may follow the closing
        // tag.
        Assert.Equal(Encoding.UTF8.GetByteCount(cf), Offset("EndHTML"));
        // Only the raw ö and ß in the SourceURL header take two UTF-8 bytes each, so the byte
        // offset of <html> is its character index plus 2.
        Assert.Equal(cf.IndexOf("<html>", StringComparison.Ordinal) + 2, Offset("StartHTML"));
        // Slicing the UTF-8 bytes with the two offsets must yield exactly the fragment content.
        string fragment = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(cf), Offset("StartFragment"), Offset("EndFragment") - Offset("StartFragment"));
        // Umlauts and ß become decimal entities, U+0096 stays raw, CRLF becomes <br> and angle
        // brackets are escaped.
        Assert.StartsWith("<div>Gr&#246;&#223;e &#228;ndern\u0096<br>Zeile &lt;2&gt;</div><div style=", fragment);
    }

    [Fact]
    public void SourceUrlHeaderIsFirstTargetOrAboutBlank()
    {
        // The header names the first link target of the output, a web URL or file URI, and
        // about:blank when there is none.
        string Url(string cf) => Header(cf, "SourceURL");
        Assert.Equal(Web, Url(ClipboardFormats.CreateHtmlClipboard(Of("web"))));
        Assert.Equal("about:blank", Url(ClipboardFormats.CreateHtmlClipboard(Of("none"))));
        Assert.Equal(PdfUri, Url(ClipboardFormats.CreateTextOnlyHtmlClipboard(Of("local"))));
        // With several sources the header takes the first item, here the local file, not the later
        // web URL.
        Assert.Equal(PdfUri, Url(ClipboardFormats.CreateCollectedSourcesHtmlClipboard([Of("local"), Of("web")], SourceDisplayMode.FullUrl)));
        Assert.Equal("about:blank", Url(ClipboardFormats.CreateCollectedSourcesHtmlClipboard([], SourceDisplayMode.FullUrl)));
    }

    /// <summary>
    /// The header name is matched regardless of case, surrounding spaces and trailing NUL
    /// characters are dropped, and the host comes back in lower case while the path keeps its case;
    /// file URIs, plain text, a missing header and null all give null.
    /// </summary>
    [Theory]
    [InlineData("Version:1.0\r\nSourceURL: http://example.de/seite  \r\n<html>", "http://example.de/seite")]
    [InlineData("sourceurl:https://Example.DE/Pfad\0\0", "https://example.de/Pfad")]
    [InlineData("SourceURL:file:///tmp/Bericht.pdf", null)]
    [InlineData("SourceURL:kein Link", null)]
    [InlineData("Version:1.0\r\n", null)]
    [InlineData(null, null)]
    public void ExtractSourceUrlAcceptsOnlyHttpAndHttps(string? clipboardHtml, string? expected) =>
        Assert.Equal(expected, ClipboardFormats.ExtractSourceUrl(clipboardHtml));

    /// <summary>
    /// Text around the address is trimmed and the host is lowered; a file URI is not accepted as a
    /// guessed source.
    /// </summary>
    [Theory]
    [InlineData(" https://Example.org/a \r\n", "https://example.org/a")]
    [InlineData("file:///tmp/Bericht.pdf", null)]
    [InlineData(null, null)]
    public void GuessedSourceIsOnlyAWebAddress(string? text, string? expected) =>
        Assert.Equal(expected, ClipboardFormats.GuessSourceFromText(text));

    /// <summary>
    /// Only a web source with OpenButton gets the styled button; a local or missing source falls
    /// back to the bold "Quelle:" label even in that mode. In RTF the space after \b0 only ends the
    /// control word, hence two spaces.
    /// </summary>
    [Theory]
    [InlineData("web", SourceDisplayMode.OpenButton, ButtonHtml, ButtonRtf)]
    [InlineData("web", SourceDisplayMode.FullUrl, "<b>Quelle:</b> <a href=\"" + WebHtml + "\">" + WebHtml + "</a>",
        "\\b Quelle:\\b0  {\\field{\\*\\fldinst HYPERLINK \"" + Web + "\"}{\\fldrslt\\ul\\cf2 " + Web + "}}")]
    [InlineData("local", SourceDisplayMode.OpenButton, "<b>Quelle:</b> " + LocalHtml, "\\b Quelle:\\b0  " + LocalRtf)]
    [InlineData("none", SourceDisplayMode.OpenButton, "<b>Quelle:</b> " + NoSource, "\\b Quelle:\\b0  " + NoSource)]
    public void SourceNoteUsesTheButtonOnlyForWebSources(string kind, SourceDisplayMode mode, string html, string rtf)
    {
        // The source note is the last div of the fragment, right before the end marker.
        Assert.EndsWith("8pt;\">" + html + "</div><!--EndFragment--></body></html>", ClipboardFormats.CreateHtmlClipboard(Of(kind), mode));
        // \fs16 sets the note to 8 pt, since RTF font sizes count half points.
        Assert.EndsWith("\\fs16 " + rtf + "\\par}", ClipboardFormats.CreateRtf(Of(kind), mode));
    }

    [Fact]
    public void RtfEscapesControlCharactersAndNonAscii()
    {
        // Above 0x7FFF the \u value is the signed 16-bit number RTF expects.
        Assert.Equal("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Arial;}}\\f0\\fs22 C:\\\\Pfad \\{x\\}\\line \\u196?\\u8364?\\u-1279?\\par\\par}",
            ClipboardFormats.CreateTextOnlyRtf(Capture(null, text: "C:\\Pfad {x}\r\nÄ€\uFB01")));
        // Inside the HYPERLINK field quotes and backslashes in the URL are escaped with a
        // backslash.
        Assert.Contains("HYPERLINK \"https://example.de/a\\\"b\\\\c\"}", ClipboardFormats.CreateRtf(Capture("https://example.de/a\"b\\c")));
    }

    [Fact]
    public void CollectedSourcesAreNumberedInListOrder()
    {
        // One web, one local and one sourceless item check that numbering follows list order and
        // that each kind keeps its own rendering.
        CapturedContent[] list = [Of("web"), Of("local"), Of("none")];
        const SourceDisplayMode mode = SourceDisplayMode.OpenButton;
        string nl = Environment.NewLine;
        // The heading is followed by one line per item, where "Quelle n:" takes the place of the
        // "Quelle:" label, so a web item reads "Quelle 1: Quelle öffnen: URL".
        Assert.Equal("Quellen" + nl + "Quelle 1: Quelle öffnen: " + Web + nl + "Quelle 2: " + Pdf + nl + "Quelle 3: " + NoSource,
            ClipboardFormats.CreateCollectedSourcesPlainText(list, mode));

        // In HTML every item gets its own boxed div that starts with the bold number.
        const string div = "<div style=\"margin-top:5pt;padding:5pt 8pt;border:1px solid #b7c9dd;background:#f3f7fb;color:#334155;font-family:Arial,sans-serif;font-size:8pt;\"><b>Quelle ";
        Assert.EndsWith("<b>Quellen</b></div>" + div + "1:</b> " + ButtonHtml + "</div>" + div + "2:</b> " + LocalHtml + "</div>"
            + div + "3:</b> " + NoSource + "</div><!--EndFragment--></body></html>",
            ClipboardFormats.CreateCollectedSourcesHtmlClipboard(list, mode));

        // In RTF every item is a boxed paragraph in 8 pt that begins with the bold number and ends
        // with \par.
        const string box = "\\box\\brdrs\\brdrw10\\brdrcf4\\cb3\\cf1\\fs16\\b Quelle ";
        Assert.EndsWith("\\par\\b Quellen\\b0\\par" + box + "1:\\b0  " + ButtonRtf + "\\par" + box + "2:\\b0  " + LocalRtf + "\\par"
            + box + "3:\\b0  " + NoSource + "\\par}",
            ClipboardFormats.CreateCollectedSourcesRtf(list, mode));
    }
}

public class SourcePresentationRuleTests : Rules
{
    /// <summary>
    /// FullUrl shows the raw URL, HostOnly the host including www, and OpenButton the button
    /// caption; a local file shows its file name under HostOnly and its full path under OpenButton;
    /// a missing source shows NoSource.
    /// </summary>
    [Theory]
    [InlineData("web", SourceDisplayMode.FullUrl, Web)]
    [InlineData("web", SourceDisplayMode.HostOnly, "www.example.de")]
    [InlineData("web", SourceDisplayMode.OpenButton, "Quelle öffnen")]
    [InlineData("local", SourceDisplayMode.HostOnly, "Bericht.pdf")]
    [InlineData("local", SourceDisplayMode.OpenButton, Pdf)]
    [InlineData("none", SourceDisplayMode.HostOnly, NoSource)]
    public void LinkTextFollowsModeAndSourceKind(string kind, SourceDisplayMode mode, string expected) =>
        Assert.Equal(expected, SourcePresentation.GetLinkText(Of(kind), mode));

    /// <summary>
    /// Only a web source with OpenButton names the button in plain text; all other kinds use
    /// "Quelle:".
    /// </summary>
    [Theory]
    [InlineData("web", "Quelle öffnen: " + Web)]
    [InlineData("local", "Quelle: " + Pdf)]
    [InlineData("none", "Quelle: " + NoSource)]
    public void PlainTextNamesTheButtonOnlyForWebSources(string kind, string expected) =>
        Assert.Equal(expected, SourcePresentation.GetPlainText(Of(kind), SourceDisplayMode.OpenButton));
}

public class WindowTargetLogicRuleTests : Rules
{
    [Fact]
    public void FilterDropsUnsuitableAndSortsByFriendlyName()
    {
        // The lower-case "winword" shows that sorting does not rely on the raw process name's
        // case.
        WindowCandidate alpha = W(5, "WINWORD", "alpha"), beta = W(6, "winword", "Beta"),
            excel = W(7, "EXCEL", "Mappe1"), edge = W(8, "msedge", "Start");
        // Zero handle, own pid 42, hidden, cloaked, blank name, blank title, a name that is DWM
        // after trimming, and a second entry with handle 5 are all dropped; the first entry for a
        // handle is the one kept.
        WindowCandidate[] input =
        [
            alpha, W(5, "WINWORD", "Zweiter Eintrag"), beta, excel, edge,
            W(0, "notepad", "Kein Handle"), W(9, "notepad", "Eigenes", pid: 42),
            W(10, "notepad", "Versteckt", visible: false), W(11, "notepad", "Verhüllt", cloaked: true),
            W(12, " ", "Ohne Namen"), W(13, "notepad", " "), W(14, " DWM ", "Desktop")
        ];

        // Edge before Excel only by friendly name (raw: EXCEL before msedge); titles ignore case.
        Assert.Equal([edge, excel, alpha, beta], WindowTargetLogic.FilterAndSort(input, 42));
    }

    [Fact]
    public void SavedTargetMatchesOnlyWhenUnique()
    {
        var report = W(1, "WINWORD", "Bericht.docx - Word");
        // Two identical chrome windows make that identity ambiguous.
        WindowCandidate[] open =
        [
            report, W(2, "chrome", "Seite"), W(3, "chrome", "Seite"),
            W(4, "notepad", "*Notiz"), W(5, "excel", " ")
        ];
        // A null name stands for a missing saved identity, which must give null rather than throw.
        WindowCandidate? Match(string? name, string title) =>
            WindowTargetLogic.MatchSavedTarget(name is null ? null! : new WindowTargetIdentity(name, title), open);

        // Process name and title are trimmed and compared regardless of case.
        Assert.Same(report, Match(" winword ", "bericht.docx - word "));
        Assert.Null(Match("chrome", "Seite"));
        // A change marker is not ignored when reconnecting a saved target.
        Assert.Null(Match("notepad", "Notiz"));
        // A blank saved title never matches, even when a window has the same blank title.
        Assert.Null(Match("excel", " "));
        Assert.Null(Match(null, ""));
    }

    /// <summary>
    /// Leading bullets, asterisks and spaces are stripped before a case-insensitive compare, but a
    /// trailing asterisk is part of the title.
    /// </summary>
    [Theory]
    [InlineData("•• Bericht", "bericht", true)]
    [InlineData(" * Bericht ", "• BERICHT", true)]
    [InlineData("Bericht *", "Bericht", false)]
    public void RuntimeTitlesIgnoreLeadingChangeMarkers(string selected, string current, bool expected) =>
        Assert.Equal(expected, WindowTargetLogic.AreEquivalentRuntimeTitles(selected, current));
}

public class CollectedSourceSessionRuleTests : Rules
{
    [Fact]
    public void FirstAddBindsOtherWindowsAreRefused()
    {
        // The session binds to the target of its first successful add and accepts later adds only
        // from that same runtime window.
        var session = new CollectedSourceSession();
        WindowCandidate word = W(5, "WINWORD", "Bericht.docx - Word"), edited = W(5, "winword", "* Bericht.docx - Word"),
            other = W(6, "WINWORD", "Bericht.docx - Word");
        CapturedContent first = Of("web"), second = Of("local");

        Assert.True(session.TryAdd(first, word, out string? error) && error is null);
        // The same handle with a marker-prefixed, lower-case title still counts as the same
        // window, and the binding moves to this newest candidate.
        Assert.True(session.TryAdd(second, edited, out _));
        Assert.Same(edited, session.BoundTarget);
        // A refused add changes neither the items nor the binding.
        Assert.False(session.TryAdd(Of("none"), other, out error));
        Assert.Equal("Die Sammlung ist bereits an ein anderes Zielfenster gebunden.", error);
        Assert.Equal([first, second], session.Items);
        // A candidate from another window is ignored, while the bound window under another title
        // form replaces the binding.
        session.UpdateValidatedTarget(other);
        Assert.Same(edited, session.BoundTarget);
        session.UpdateValidatedTarget(word);
        Assert.Same(word, session.BoundTarget);

        // Clear empties the items and drops the binding, so the next add may bind to any window.
        session.Clear();
        Assert.Equal((0, null), (session.Count, session.BoundTarget));
        Assert.True(session.TryAdd(first, other, out _));
    }

    /// <summary>
    /// A change in handle, pid, process name or title text makes the two candidates different
    /// targets.
    /// </summary>
    [Theory]
    [InlineData(6, 100, "WINWORD", "Bericht")]
    [InlineData(5, 101, "WINWORD", "Bericht")]
    [InlineData(5, 100, "POWERPNT", "Bericht")]
    [InlineData(5, 100, "WINWORD", "Bericht 2")]
    public void RuntimeTargetDiffersInAnyField(int handle, int pid, string name, string title) =>
        Assert.False(CollectedSourceSession.IsSameRuntimeTarget(W(5, "WINWORD", "Bericht"), W(handle, name, title, pid)));
}

public class TargetSelectionLogicRuleTests : Rules
{
    /// <summary>
    /// A null selection means manual mode, in which no target window is fixed.
    /// </summary>
    [Fact]
    public void ManualModeIsNullCancelKeepsCurrent()
    {
        var word = W(5, "WINWORD", "Bericht");
        Assert.True(TargetSelectionLogic.IsSameSelection(null, null));
        Assert.False(TargetSelectionLogic.IsSameSelection(word, null));
        Assert.True(TargetSelectionLogic.IsSameSelection(word, W(5, "winword", "* Bericht")));

        // A confirmed commit takes the new choice even when it is null; an unconfirmed one keeps
        // the current target.
        Assert.Null(TargetSelectionLogic.ResolveCommit(word, null, confirmed: true));
        Assert.Same(word, TargetSelectionLogic.ResolveCommit(word, null, confirmed: false));
    }
}

public class LocalDocumentSourceRuleTests : Rules
{
    const string One = "Bitte wählen Sie im Explorer genau eine Datei aus.", Acrobat = "Bericht.pdf - Adobe Acrobat";

    /// <summary>
    /// Blank entries are skipped and ".." segments resolved; two files or only blanks give the
    /// "exactly one file" message, a missing file and a path with NUL give their own messages.
    /// </summary>
    [Theory]
    [InlineData("|  |/daten/alt/../Bericht.docx", "/daten/Bericht.docx", null)]
    [InlineData("/daten/Bericht.docx|/daten/Zweite.docx", null, One)]
    [InlineData(" ", null, One)]
    [InlineData("/daten/Fehlt.docx", null, "Die ausgewählte Datei ist nicht mehr verfügbar.")]
    [InlineData("/daten/\0.docx", null, "Der ausgewählte Dateipfad ist ungültig.")]
    public void DropAcceptsExactlyOneExistingFile(string paths, string? path, string? error) =>
        Assert.Equal(new FileDropSourceResult(true, path, error), LocalDocumentSource.ResolveSingleFile(paths.Split('|'), p => p == "/daten/Bericht.docx"));

    /// <summary>
    /// The path must be rooted, free of invalid characters, end in .pdf in any case and exist; it
    /// is returned in normalized form, otherwise null.
    /// </summary>
    [Theory]
    [InlineData("/daten/alt/../Scan.PDF", true, "/daten/Scan.PDF")]
    [InlineData("/daten/Bericht.pdf", false, null)]
    [InlineData("Bericht.pdf", true, null)]
    [InlineData("/daten/Bericht.docx", true, null)]
    [InlineData("/daten/\0.pdf", true, null)]
    public void PdfPathMustBeRootedPdfAndExist(string fullName, bool exists, string? expected) =>
        Assert.Equal(expected, LocalDocumentSource.ValidateExistingPdfPath(fullName, _ => exists));

    /// <summary>
    /// The file name, or the trimmed document title when one is given, must appear in the window
    /// title regardless of case; a blank title and a path with no file name both fail to match
    /// here.
    /// </summary>
    [Theory]
    [InlineData("/daten/bericht.pdf", null, "BERICHT.PDF - Adobe Acrobat Reader", true)]
    [InlineData("/daten/scan_0815.pdf", "  Jahresbericht 2024 ", "Jahresbericht 2024 - Adobe Acrobat", true)]
    [InlineData("/daten/scan.pdf", "Anderes", Acrobat, false)]
    [InlineData("/daten/scan.pdf", " ", Acrobat, false)]
    [InlineData("/daten/", null, Acrobat, false)]
    public void AdobeDocumentMustAppearInWindowTitle(string path, string? adobeTitle, string windowTitle, bool expected) =>
        Assert.Equal(expected, LocalDocumentSource.AdobeDocumentMatchesForeground(path, adobeTitle, windowTitle));

    [Fact]
    public void BrowserPdfComesFromFileSourceUrl()
    {
        // The spaces in the name make the file URI in the header percent-encoded, so the path must
        // be decoded back.
        string pdf = Path.Combine(Path.GetTempPath(), "qh Bericht " + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        try
        {
            string cfHtml = "Version:1.0\r\nSourceURL:" + new Uri(pdf).AbsoluteUri + "\r\n<html></html>";
            var chrome = W(1, "chrome", "Bericht.pdf");
            // Only the browser window with a file URI to an existing PDF yields the local path; a
            // non-browser process, a null window or an https URL with the same path give null.
            Assert.Equal(pdf, LocalDocumentSource.TryResolveBrowserPdf(cfHtml, chrome));
            Assert.Null(LocalDocumentSource.TryResolveBrowserPdf(cfHtml, W(1, "WINWORD", "Bericht.pdf")));
            Assert.Null(LocalDocumentSource.TryResolveBrowserPdf(cfHtml, null));
            Assert.Null(LocalDocumentSource.TryResolveBrowserPdf("SourceURL:https://example.de" + new Uri(pdf).AbsolutePath, chrome));
            // After the file is gone, even a browser window gives null; deleting again in finally
            // does not throw, as File.Delete ignores a missing file.
            File.Delete(pdf);
            Assert.Null(LocalDocumentSource.TryResolveBrowserPdf(cfHtml, W(1, "firefox", "Bericht.pdf")));
        }
        finally
        {
            File.Delete(pdf);
        }
    }
}

public class AppSettingsRuleTests
{
    /// <summary>
    /// This is the real per-user settings file, so these tests overwrite and delete whatever is
    /// stored there.
    /// </summary>
    static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuellenHelfer", "settings.json");

    // Runs with this file content; null means no file and no folder, so Save has to create it.
    static void WithFile(string? content, Action action)
    {
        // The folder is first created so that deleting the file and then the folder succeeds
        // whether or not they existed.
        string dir = Path.GetDirectoryName(SettingsFile)!;
        Directory.CreateDirectory(dir);
        File.Delete(SettingsFile);
        if (content is null) Directory.Delete(dir);
        else File.WriteAllText(SettingsFile, content);
        try { action(); }
        finally { if (File.Exists(SettingsFile)) File.Delete(SettingsFile); }
    }

    [Fact]
    public void SavedSettingsLoadBack() => WithFile(null, () =>
    {
        var target = new WindowTargetIdentity("WINWORD", "Bericht.docx - Word");
        // Save runs with the folder absent, so it must create the folder itself.
        new AppSettings { SourceDisplayMode = SourceDisplayMode.OpenButton, InsertionOrder = InsertionOrder.SourcesCollectedAtEnd, TargetWindow = target }.Save();
        AppSettings loaded = AppSettings.Load();
        Assert.Equal((SourceDisplayMode.OpenButton, InsertionOrder.SourcesCollectedAtEnd, target), (loaded.SourceDisplayMode, loaded.InsertionOrder, loaded.TargetWindow));
    });

    /// <summary>
    /// Missing file, broken JSON, a JSON null, an enum value out of range and an out-of-range
    /// insertion order each yield all defaults, so one bad field also drops the valid TargetWindow.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"SourceDisplayMode\": 1,")]
    [InlineData("null")]
    [InlineData("{\"SourceDisplayMode\":99,\"InsertionOrder\":1,\"TargetWindow\":{\"processName\":\"WINWORD\",\"windowTitle\":\"B\"}}")]
    [InlineData("{\"SourceDisplayMode\":1,\"InsertionOrder\":7}")]
    public void BadOrMissingFileGivesDefaults(string? content) => WithFile(content, () =>
    {
        AppSettings loaded = AppSettings.Load();
        Assert.Equal((SourceDisplayMode.FullUrl, InsertionOrder.SourceBelowEachText, (WindowTargetIdentity?)null),
            (loaded.SourceDisplayMode, loaded.InsertionOrder, loaded.TargetWindow));
    });
}

public class UiSelectionLogicRuleTests
{
    /// <summary>
    /// At 96 dpi the window is 1240×700, centred: 100 + (1920 − 1240) / 2 = 440 and 50 + (1040 −
    /// 700) / 2 = 220; 72 dpi does not shrink it; 144 dpi scales it by 1.5 to 1860×1050; when that
    /// does not fit, the window takes the whole area.
    /// </summary>
    [Theory]
    [InlineData(100, 50, 1920, 1040, 96, 440, 220, 1240, 700)]
    [InlineData(0, 0, 1920, 1040, 72, 340, 170, 1240, 700)]
    [InlineData(0, 0, 2560, 1400, 144, 350, 175, 1860, 1050)]
    [InlineData(10, 20, 1280, 984, 144, 10, 20, 1280, 984)]
    public void MainBoundsAreScaledCentredAndClamped(int ax, int ay, int aw, int ah, int dpi, int x, int y, int w, int h) =>
        Assert.Equal(new Rectangle(x, y, w, h), UiSelectionLogic.CalculateResponsiveMainBounds(new Rectangle(ax, ay, aw, ah), dpi));

    /// <summary>
    /// 760 × 1.5 gives the width 1140, while the scaled height is cut to the 720 of the area.
    /// </summary>
    [Fact]
    public void MinimumSizeIsScaledAndClamped() =>
        Assert.Equal(new Size(1140, 720), UiSelectionLogic.CalculateMainMinimumSize(new Rectangle(0, 0, 1280, 720), 144));

    /// <summary>
    /// Each theory converts in both directions, so index and enum must map one to one.
    /// </summary>
    [Theory]
    [InlineData(SourceDisplayMode.FullUrl, 0)]
    [InlineData(SourceDisplayMode.HostOnly, 1)]
    [InlineData(SourceDisplayMode.OpenButton, 2)]
    public void SourceModeIndexRoundTrips(SourceDisplayMode mode, int index)
    {
        Assert.Equal(index, UiSelectionLogic.IndexFromSourceMode(mode));
        Assert.Equal(mode, UiSelectionLogic.SourceModeFromIndex(index));
    }

    [Theory]
    [InlineData(InsertionOrder.SourceBelowEachText, 0)]
    [InlineData(InsertionOrder.SourcesCollectedAtEnd, 1)]
    public void InsertionOrderIndexRoundTrips(InsertionOrder order, int index)
    {
        Assert.Equal(index, UiSelectionLogic.IndexFromInsertionOrder(order));
        Assert.Equal(order, UiSelectionLogic.InsertionOrderFromIndex(index));
    }

    [Fact]
    public void TwoColumnsAtDefaultWidthOnly()
    {
        // Client widths of the default 1240 and the minimum 760 pixel window at 96 dpi.
        Assert.True(UiSelectionLogic.UseTwoColumnMainLayout(1224));
        Assert.False(UiSelectionLogic.UseTwoColumnMainLayout(744));
    }

    [Fact]
    public void StatusTextIsCollapsedAndCut()
    {
        Assert.Equal("Zeile eins Zeile zwei", UiSelectionLogic.CompactStatusText("  Zeile eins\r\n\tZeile   zwei \n"));
        // 190 characters that collapse to 159 are not cut.
        Assert.Equal(159, UiSelectionLogic.CompactStatusText(string.Join("  ", Enumerable.Repeat("Wort", 32))).Length);
        // Longer text is cut to 159 characters and gets an ellipsis.
        Assert.Equal(new string('x', 159) + "…", UiSelectionLogic.CompactStatusText(new string('x', 200)));
    }
}

public class ThemeColorLogicRuleTests
{
    /// <summary>
    /// Alpha is ignored, so transparent white still gives 1.0; the channels are linearized and
    /// weighted 0.2126, 0.7152 and 0.0722, giving 0.2126 + 0.1544 + 0.0002 for the second row.
    /// </summary>
    [Theory]
    [InlineData(0, 255, 255, 255, 1.0)]
    [InlineData(255, 255, 128, 10, 0.367202576)]
    public void LuminanceLinearizesAndIgnoresAlpha(int a, int r, int g, int b, double expected) =>
        Assert.Equal(expected, ThemeColorLogic.RelativeLuminance(Color.FromArgb(a, r, g, b)), 8);

    [Fact]
    public void ContrastRatioIsSymmetric()
    {
        // Blue has luminance 0.0722, and (1 + 0.05) / (0.0722 + 0.05) gives 8.5925, with the
        // lighter colour on top in either order.
        Assert.Equal(8.592471358, ThemeColorLogic.ContrastRatio(Color.Blue, Color.White), 8);
        Assert.Equal(8.592471358, ThemeColorLogic.ContrastRatio(Color.White, Color.Blue), 8);
    }

    [Fact]
    public void OpaqueBackgroundIsSearchedUpTheParentChain()
    {
        // The inner half-transparent colour and the transparent middle are both skipped until an
        // opaque parent is found.
        using var root = new Panel { BackColor = Color.FromArgb(200, 10, 20) };
        var middle = new Label { BackColor = Color.Transparent, Parent = root };
        var inner = new Label { BackColor = Color.FromArgb(128, 0, 0, 255), Parent = middle };
        Assert.Equal(Color.FromArgb(200, 10, 20), ThemeColorLogic.FindOpaqueBackground(inner));
        root.BackColor = Color.Transparent;
        // With no opaque colour up the chain, the theme surface colour is the fallback.
        Assert.Equal(AppTheme.Surface, ThemeColorLogic.FindOpaqueBackground(inner));
    }
}

public class RadioOptionGroupRuleTests
{
    [Fact]
    public void OneEventPerChangeOutOfRangeIgnored()
    {
        // One event per real change: setting the same index again or an index outside 0 to 2
        // changes nothing and raises nothing.
        using var group = new RadioOptionGroup("Volle URL", "Nur Hauptseite", "Quellen-Button");
        int events = 0;
        group.SelectedIndexChanged += (_, _) => events++;

        group.SelectedIndex = 2;
        Assert.Equal(1, events);
        Assert.Equal([false, false, true], group.Buttons.Select(button => button.Checked));
        group.SelectedIndex = 2;
        group.SelectedIndex = -1;
        group.SelectedIndex = 3;
        Assert.Equal((1, 2), (events, group.SelectedIndex));

        // A click on a button also raises the event and updates SelectedIndex.
        group.Buttons[0].PerformClick();
        Assert.Equal((2, 0), (events, group.SelectedIndex));
    }
}

public class InfoGlyphProviderRuleTests
{
    /// <summary>
    /// Fluent Icons wins even when listed after MDL2, names compare regardless of case, and with
    /// neither font the result is null.
    /// </summary>
    [Theory]
    [InlineData("Arial|Segoe MDL2 Assets|Segoe Fluent Icons", InfoGlyphProvider.FluentFontFamily)]
    [InlineData("Arial|segoe mdl2 assets", InfoGlyphProvider.Mdl2FontFamily)]
    [InlineData("Arial|DejaVu Sans", null)]
    public void FluentBeforeMdl2ElseNull(string families, string? expected) =>
        Assert.Equal(expected, InfoGlyphProvider.SelectFontFamily(families.Split('|')));
}
