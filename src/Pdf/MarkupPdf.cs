/*
 * Moves the program's markup in and out of PDF files. Strip opens a file and takes every
 * annotation carrying the program's JSON key off its page, parsing each back into a Markup; it
 * also turns other apps' fillable widgets into field markups. Write turns markups into annotations
 * or form fields on a page, each with a hand-drawn appearance stream. All drawing happens in a
 * view space with y pointing down: ViewToUser builds the matrix to the page's unrotated PDF space,
 * and content streams negate y so that a form /Matrix derived from that matrix puts them back in
 * place. Per-document caches, weakly keyed by the PdfDocument, hold embedded fonts, radio group
 * fields and the standard field fonts, so each is written once per document and dropped with it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace PdfTool.Pdf;

/// <summary>Stores markups as ordinary annotations so they survive in any PDF app.</summary>
/// <remarks>
/// Each annotation carries <c>/PdfTool</c> with a JSON copy of the markup, which is the copy the
/// program reads back. The standard fields (<c>/Rect</c>, <c>/Vertices</c>, …) keep the
/// annotation usable everywhere else, and <c>/AP</c> is drawn by hand so other viewers show it
/// the way the program does.
/// </remarks>
public static class MarkupPdf
{
    /// <summary>The compressed font programs already written to each open document, so they go once.</summary>
    static readonly ConditionalWeakTable<PdfDocument, Dictionary<MarkupFont, PdfDictionary>> Embedded = new();

    /// <summary>
    /// Name of the entry holding each annotation's JSON copy. Strip, DetachLinkTargets,
    /// RemoveOwnFields and FillForeignFields all use its presence to tell the program's annotations
    /// from others.
    /// </summary>
    const string Key = "/PdfTool";

    /// <summary>
    /// Entry on a stamp annotation that refers to a stream holding the stamp's encoded image bytes,
    /// which Strip reads back unfiltered and hands to Parse.
    /// </summary>
    const string ImageKey = "/PdfToolImage";

    /// <summary>The group fields the program has already written to each open document.</summary>
    static readonly ConditionalWeakTable<PdfDocument, Dictionary<string, PdfDictionary>> RadioGroups = new();

    /// <summary>
    /// Value stored under Key on a radio group field, which has no markup of its own; a non-empty
    /// Key is enough for RemoveOwnFields to take the group out of /Fields.
    /// </summary>
    const string GroupMarker = "option-group";

    /// <summary>
    /// Field flag bits in /Ff, numbered as in the PDF standard with bit 1 being 1 &lt;&lt; 0:
    /// required is bit 2, multiline bit 13, no-toggle-to-off bit 15, radio bit 16 and combo bit 18.
    /// </summary>
    const int FlagRequired = 1 << 1;

    const int FlagMultiline = 1 << 12;

    const int FlagNoToggleToOff = 1 << 14;

    const int FlagRadio = 1 << 15;

    const int FlagCombo = 1 << 17;

    /// <summary>
    /// Read-only is bit 1, push button bit 17 and file select bit 21; ForeignField uses these three
    /// to skip widgets that are not offered for filling.
    /// </summary>
    const int FlagReadOnly = 1;

    const int FlagPushButton = 1 << 16;

    const int FlagFileSelect = 1 << 20;

    /// <summary>The fonts the program has already written to each open document.</summary>
    static readonly ConditionalWeakTable<PdfDocument, PdfDictionary> FieldFonts = new();

    /// <summary>
    /// Where a choice field's /DV waits while the field is loaded, so FillForeignFields can put it
    /// back under /DV when the page is written again.
    /// </summary>
    const string DefaultKey = "/PdfToolDV";

    /// <summary>Where a field's value waits while it is loaded, for the field's other widgets.</summary>
    const string ValueKey = "/PdfToolV";

    /// <summary>
    /// The JSON shape of a markup stored under Key; Serialize writes it, and Parse and StoredFrom
    /// read it. Points and Bends are flat x,y lists, and the nullable strings hold enum names, with
    /// null standing for the default.
    /// </summary>
    sealed record Stored(string Kind, double Ax, double Ay, double Bx, double By, string Color, double Width,
        string Text, double FontSize, double[]? Points = null, string? Fill = null, double HatchSpacing = 8,
        string? Font = null, int? LinkPage = null, string? Status = null, string? End = null,
        double Landing = 0, float[]? Pressures = null, FormField? Field = null, bool BothEnds = false,
        double[]? Bends = null, string? LineType = null);

    /// <summary>Whether the bytes can contain any markup — most files can't, and looking is far cheaper than opening.</summary>
    public static bool MightContain(byte[] bytes) => bytes.AsSpan().IndexOf("/PdfTool"u8) >= 0;

    /// <summary>Removes the program's annotations and returns the markup it found, by page.</summary>
    public static (byte[] Bytes, Dictionary<int, List<Markup>> Markup) Strip(byte[] bytes, string? password)
    {
        // Modify mode lets annotations be removed and the document be saved; a null password opens
        // the file without one.
        using var doc = password == null
            ? PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify)
            : PdfReader.Open(new MemoryStream(bytes), password, PdfDocumentOpenMode.Modify);
        // Markups are keyed by zero-based page index. Ids count up from 1 across the whole
        // document and are shared by stored markups and other apps' fields.
        var map = new Dictionary<int, List<Markup>>();
        var nextId = 1;
        for (var n = 0; n < doc.PageCount; n++)
        {
            var annots = ((PdfDictionary)doc.Pages[n]).Elements.GetArray("/Annots");
            if (annots == null) continue;
            // Walks backwards so RemoveAt leaves the unvisited indices in place; Insert(0, …)
            // below then restores the annotations' original order in each page's list.
            for (var i = annots.Elements.Count - 1; i >= 0; i--)
            {
                var item = annots.Elements[i];
                // An entry may be a reference or a direct dictionary; anything else becomes null
                // and is treated as carrying no stored copy.
                var ann = ((item as PdfReference)?.Value ?? item) as PdfDictionary;
                var json = ann?.Elements.GetString(Key);
                if (string.IsNullOrEmpty(json))
                {
                    // Fields another app wrote carry no stored copy, so they are read from their
                    // standard entries and stay in the file.
                    if (ann != null && ForeignField(doc.Pages[n], ann, nextId) is { } generic)
                    {
                        nextId++;
                        if (!map.TryGetValue(n, out var loose)) map[n] = loose = [];
                        loose.Insert(0, generic);
                    }
                    continue;
                }
                // The annotation comes off the page before parsing, so a stored copy that fails to
                // parse is dropped from the file rather than kept.
                annots.Elements.RemoveAt(i);
                // A stamp's image stream may be referenced or direct; markups without the entry
                // get null.
                var image = ((ann!.Elements[ImageKey] is PdfReference imageRef ? imageRef.Value : ann.Elements[ImageKey]) as PdfDictionary)?.Stream?.UnfilteredValue;
                if (Parse(json, nextId++, image) is not { } m) continue;
                // A field may have been filled in since it was written, so the widget's value
                // wins over the stored one.
                if (m.Kind is MarkupKind.Field) m = WithFilledValue(m, ann!);
                if (!map.TryGetValue(n, out var list)) map[n] = list = [];
                list.Insert(0, m);
            }
        }
        // When nothing is found, the input bytes are returned untouched and no save happens.
        // ForeignField changes the document only in the cases where it returns a markup, so no
        // change is skipped here.
        if (map.Count == 0) return (bytes, map);
        // Runs after all pages, because removing widgets from /Annots leaves their entries in the
        // field tree.
        RemoveOwnFields(doc);
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return (ms.ToArray(), map);
    }

    /// <summary>Writes the markup as annotations on a page.</summary>
    /// <remarks><paramref name="pageRotate"/> is the page's current rotation — the coordinates are
    /// already in the rotated view, so it has to be swapped back for the PDF's space.</remarks>
    public static void Write(PdfDocument doc, PdfPage page, int pageRotate, IEnumerable<Markup> markups,
        double? mmPerPoint = null, DistanceUnit unit = DistanceUnit.Millimetres,
        IReadOnlyDictionary<int, (PdfPage Page, int Offset)>? linkTargets = null)
    {
        // The crop box is what a viewer shows, so view coordinates are taken relative to it; a
        // missing crop box reads as zero and falls back to the media box.
        var box = ((PdfDictionary)page).Elements.GetRectangle("/CropBox");
        if (box.IsZero) box = page.MediaBox;
        var toUser = ViewToUser(box, pageRotate);
        var annots = ((PdfDictionary)page).Elements.GetArray("/Annots");
        // A page without annotations gets a new array attached before anything is added.
        if (annots == null) ((PdfDictionary)page).Elements["/Annots"] = annots = new PdfArray(doc);
        var list = markups.ToList();
        // Running numbers for Count markups, keyed by markup id; an id missing from the map labels
        // as 0.
        var numbers = Markup.CountNumbers(list);
        // Other apps' fields are not rebuilt: their values are written into the existing widgets,
        // and the loop below skips them.
        FillForeignFields(doc, page, list.Where(m => m.Field is { Foreign: true }).ToList(), toUser);
        foreach (var m in list)
        {
            if (m.Field is { Foreign: true }) continue;
            // Text and callouts with no visible text produce no annotation at all, and neither do
            // redactions.
            if (m.Kind is MarkupKind.Text or MarkupKind.Callout && string.IsNullOrWhiteSpace(m.Text)) continue;
            if (m.Kind is MarkupKind.Redact) continue;
            if (m.Kind is MarkupKind.Field)
            {
                // Fields become widgets in the form's field tree rather than plain markup
                // annotations; BuildField also adds them to /Fields.
                annots.Elements.Add(BuildField(doc, page, pageRotate, m, toUser).Reference!);
                continue;
            }
            var link = m;
            PdfPage? target = null;
            // linkTargets maps the stored page number to a page object and the number to store
            // instead. For example, LinkPage 3 mapped to (page, 7) gives a /Dest to that page and
            // a stored LinkPage of 7. A page that isn't mapped leaves no destination and stores
            // null.
            if (m is { Kind: MarkupKind.Link, LinkPage: { } p })
            {
                (PdfPage Page, int Offset) hit = default;
                var found = linkTargets != null && linkTargets.TryGetValue(p, out hit);
                target = found ? hit.Page : null;
                link = m with { LinkPage = found ? hit.Offset : null };
            }
            // Counts show their running number; every other kind gets its measurement text, which
            // Measurement.Label may leave null.
            var label = m.Kind == MarkupKind.Count
                ? numbers.GetValueOrDefault(m.Id).ToString(CultureInfo.InvariantCulture)
                : Measurement.Label(m, mmPerPoint, unit);
            // link carries the rewritten page number into the stored JSON, while target supplies
            // the page for /Dest.
            var dict = BuildAnnotation(doc, link, toUser, label, target);
            annots.Elements.Add(dict.Reference!);
        }
    }

    /// <summary>Takes the program's page links off their targets and remembers what they pointed
    /// at, so the pages can be copied and the jumps handed back once the copies are pages again.</summary>
    public static List<(int Page, int Index, int Target)> DetachLinkTargets(PdfDocument source)
    {
        // Each entry holds the page index, the annotation's index in that page's /Annots and the
        // stored target page, which are exactly what ReattachLinkTargets looks up in the copies.
        var links = new List<(int Page, int Index, int Target)>();
        for (var n = 0; n < source.PageCount; n++)
        {
            var annots = ((PdfDictionary)source.Pages[n]).Elements.GetArray("/Annots");
            if (annots == null) continue;
            // Walks forward and removes nothing from the array, so the recorded indices stay valid
            // for the copies.
            for (var i = 0; i < annots.Elements.Count; i++)
            {
                var item = annots.Elements[i];
                if (((item as PdfReference)?.Value ?? item) is not PdfDictionary ann) continue;
                var json = ann.Elements.GetString(Key);
                if (json is not { Length: > 0 }) continue;
                var s = StoredFrom(json);
                // Only the program's Link markups with a stored page count; URI links and other
                // annotations keep their entries.
                if (s is not { Kind: "Link" } || s.LinkPage is not { } target) continue;
                // With /Dest gone, the annotation holds no reference into the source document's
                // pages.
                ann.Elements.Remove("/Dest");
                links.Add((n, i, target));
            }
        }
        return links;
    }

    /// <summary>Hands the remembered jumps back once the copies are pages of the document again.</summary>
    public static void ReattachLinkTargets(PdfDocument doc, IReadOnlyList<(int Page, int Index, int Target)> links, IReadOnlyList<PdfPage> copies, int offset)
    {
        foreach (var (p, i, t) in links)
        {
            // p and t index copies, so copies must list the copied pages in the source's page
            // order. An index past the array's end is skipped, and so is an annotation whose
            // stored copy no longer parses.
            var annots = ((PdfDictionary)copies[p]).Elements.GetArray("/Annots");
            if (annots == null || i >= annots.Elements.Count) continue;
            var item = annots.Elements[i];
            var ann = ((item as PdfReference)?.Value ?? item) as PdfDictionary;
            if (ann == null || StoredFrom(ann.Elements.GetString(Key)) is not { } s) continue;
            // t is a zero-based index into copies. For example, offset 10 and t 2 link to
            // copies[2] and store LinkPage 12. A t outside the copies gets no /Dest and stores
            // null.
            var inRange = t >= 0 && t < copies.Count;
            if (inRange)
            {
                var dest = new PdfArray(doc);
                dest.Elements.Add(copies[t].Reference!);
                dest.Elements.Add(new PdfName("/Fit"));
                ann.Elements["/Dest"] = dest;
            }
            // The stored copy is rewritten too, with the offset added, so a later Strip reads the
            // new page number.
            ann.Elements[Key] = new PdfString(
                JsonSerializer.Serialize(s with { LinkPage = inRange ? offset + t : null }), PdfStringEncoding.Unicode);
        }
    }

    /// <summary>
    /// Returns null for empty or unparsable JSON, so callers skip a bad stored copy instead of
    /// failing.
    /// </summary>
    static Stored? StoredFrom(string? json)
    {
        try { return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<Stored>(json); }
        catch { return null; }
    }

    /// <param name="label">The measurement text drawn with the shape, or null.</param>
    static PdfDictionary BuildAnnotation(PdfDocument doc, Markup m, Matrix toUser, string? label, PdfPage? destination = null)
    {
        // Registered as an indirect object so that it has the Reference that Write adds to
        // /Annots.
        var ann = new PdfDictionary(doc);
        doc.Internals.AddObject(ann);
        var e = ann.Elements;
        e.SetName("/Type", "/Annot");
        e.SetInteger("/F", 4); // Print — a markup that doesn't land on the printed page is worthless.
        // Each write gets a fresh GUID-based name, so a markup written again does not reuse an
        // earlier /NM.
        e["/NM"] = new PdfString($"pdftool-{Guid.NewGuid():N}");
        e["/C"] = ColorArray(doc, m.Color);
        // The JSON copy is stored as a Unicode string so any text in the markup survives; Strip
        // reads it back from here.
        e[Key] = new PdfString(Serialize(m), PdfStringEncoding.Unicode);

        // The rectangle covers the label too, because the annotation's appearance stream is clipped
        // to it and would cut the text off.
        var box = m.Bounds;
        // A Count's label is drawn inside its circle, so only other kinds widen the box. The label
        // box is grown by 1 on each side before the union.
        if (label != null && m.Kind != MarkupKind.Count)
        {
            var lb = Measurement.LabelBox(m, label!);
            box = box.Union(lb.Inflate(1));
        }
        // The view box is mapped corner by corner, so the rectangle stays correct on rotated
        // pages.
        e["/Rect"] = UserRect(box, toUser);
        if (label != null) e["/Contents"] = new PdfString(label!, PdfStringEncoding.Unicode);

        // Sets the standard subtype and entries for each kind so other viewers know what the
        // annotation is; in every case the drawn look comes from /AP after the switch.
        switch (m.Kind)
        {
            case MarkupKind.Crop:
                e.SetName("/Subtype", "/Square");
                e.SetInteger("/F", 2); // Hidden.
                break;
            case MarkupKind.Highlight:
                e.SetName("/Subtype", "/Highlight");
                // Four corners per rectangle, each mapped to PDF space, in the view's order:
                // top-left, top-right, bottom-left, bottom-right.
                var quads = new List<double>();
                foreach (var r in m.HighlightRects)
                    foreach (var c in new[] { r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight })
                    {
                        var p = toUser.Transform(c);
                        quads.AddRange([p.X, p.Y]);
                    }
                e["/QuadPoints"] = Numbers(doc, [.. quads]);
                if (m.Text.Length > 0) e["/Contents"] = new PdfString(m.Text, PdfStringEncoding.Unicode);
                break;
            case MarkupKind.Ink:
                e.SetName("/Subtype", "/Ink");
                var inkPath = new PdfArray(doc);
                // The whole stroke is one path in /InkList, with coordinates rounded to three
                // places.
                foreach (var v in m.Vertices.Select(toUser.Transform))
                {
                    inkPath.Elements.Add(new PdfReal(Math.Round(v.X, 3)));
                    inkPath.Elements.Add(new PdfReal(Math.Round(v.Y, 3)));
                }
                var lists = new PdfArray(doc);
                lists.Elements.Add(inkPath);
                e["/InkList"] = lists;
                e["/BS"] = BorderStyle(doc, m.Width, m.LineType);
                break;
            // Counts are written as filled circles with a zero-width border. /Contents pairs the
            // markup's text (or Count when it is blank) with the number, so text Door and number 4
            // give "Door 4".
            case MarkupKind.Count:
                e.SetName("/Subtype", "/Circle");
                e["/BS"] = BorderStyle(doc, 0, LineType.Solid);
                var text = string.IsNullOrWhiteSpace(m.Text) ? "Count" : m.Text.Trim();
                e["/IC"] = ColorArray(doc, m.Color);
                e["/Contents"] = new PdfString($"{text} {label}", PdfStringEncoding.Unicode);
                break;
            case MarkupKind.Line:
            case MarkupKind.Arrow:
            case MarkupKind.Distance:
                // Lines with bends become polylines. Only arrows get line ends and an interior
                // colour for their heads, and distances are tagged as dimensions.
                if (m.IsPolyline)
                {
                    e.SetName("/Subtype", "/PolyLine");
                    if (m.Kind == MarkupKind.Distance) e.SetName("/IT", "/PolyLineDimension");
                    e["/Vertices"] = Numbers(doc, [.. m.Path.Select(toUser.Transform).SelectMany(p => new[] { p.X, p.Y })]);
                    e["/BS"] = BorderStyle(doc, m.Width, m.LineType);
                    if (m.Kind == MarkupKind.Arrow) { e["/LE"] = Ends(doc, m.End, m.BothEnds); e["/IC"] = ColorArray(doc, m.Color); }
                    break;
                }
                // A straight line stores its two ends in /L.
                e.SetName("/Subtype", "/Line");
                var a = toUser.Transform(m.A);
                var b = toUser.Transform(m.B);
                e["/L"] = Numbers(doc, a.X, a.Y, b.X, b.Y);
                e["/BS"] = BorderStyle(doc, m.Width, m.LineType);
                if (m.Kind == MarkupKind.Arrow) { e["/LE"] = Ends(doc, m.End, m.BothEnds); e["/IC"] = ColorArray(doc, m.Color); }
                else if (m.Kind == MarkupKind.Distance) e["/IT"] = new PdfName("/LineDimension");
                break;
            case MarkupKind.Rectangle:
            case MarkupKind.Ellipse:
            case MarkupKind.Polygon:
            case MarkupKind.Area:
                // Rectangles and ellipses are described by /Rect alone; polygons and areas also
                // list their vertices.
                e.SetName("/Subtype", m.Kind is MarkupKind.Rectangle ? "/Square" : m.Kind is MarkupKind.Ellipse ? "/Circle" : "/Polygon");
                if (m.Kind is MarkupKind.Polygon or MarkupKind.Area)
                    e["/Vertices"] = Numbers(doc, [.. m.Vertices.Select(toUser.Transform).SelectMany(p => new[] { p.X, p.Y })]);
                e["/BS"] = BorderStyle(doc, m.Width, m.LineType);
                // /IC is written only for a solid fill, except that areas always get it, together
                // with full opacity.
                if (m.Fill == FillStyle.Solid) e["/IC"] = ColorArray(doc, m.Color);
                if (m.Kind == MarkupKind.Area)
                {
                    e.SetName("/IT", "/PolygonDimension");
                    e["/IC"] = ColorArray(doc, m.Color);
                    e["/CA"] = new PdfReal(1);
                }
                break;
            case MarkupKind.Text:
                e.SetName("/Subtype", "/FreeText");
                e["/Contents"] = new PdfString(m.Text, PdfStringEncoding.Unicode);
                // /DA names Helvetica at the markup's size and colour, as the annotation's default
                // appearance string.
                e["/DA"] = new PdfString($"/Helv {F(m.FontSize)} Tf {Rgb(m.Color)} rg");
                break;
            case MarkupKind.Callout:
                e.SetName("/Subtype", "/FreeText");
                e.SetName("/IT", "/FreeTextCallout");
                e["/Contents"] = new PdfString(m.Text, PdfStringEncoding.Unicode);
                e["/DA"] = new PdfString($"/Helv {F(m.FontSize)} Tf {Rgb(m.Color)} rg");
                // /CL lists the leader's tip, then its knee, then the landing line's start when
                // there is one, all in PDF space.
                if (m.Leader is { } leader)
                {
                    var tip = toUser.Transform(leader.Item2);
                    var knee = toUser.Transform(leader.Item1);
                    e["/CL"] = m.LandingLine is { } landing && toUser.Transform(landing.Item1) is var landed
                        ? Numbers(doc, tip.X, tip.Y, knee.X, knee.Y, landed.X, landed.Y)
                        : Numbers(doc, tip.X, tip.Y, knee.X, knee.Y);
                    e.SetName("/LE", "/" + EndName(m.End));
                }
                break;
            case MarkupKind.Link:
                e.SetName("/Subtype", "/Link");
                // Highlight mode /I inverts the link area when clicked; the third number of
                // /Border is the border width, and 0 draws none.
                e.SetName("/H", "/I");
                e["/Border"] = Numbers(doc, 0, 0, m.Width);
                // A page destination takes precedence; only when there is none does non-empty text
                // become a URI action.
                if (destination != null)
                {
                    var dest = new PdfArray(doc);
                    dest.Elements.Add(destination.Reference!);
                    dest.Elements.Add(new PdfName("/Fit"));
                    e["/Dest"] = dest;
                }
                else if (m.Text.Length > 0)
                {
                    var action = new PdfDictionary(doc);
                    action.Elements.SetName("/S", "/URI");
                    action.Elements["/URI"] = new PdfString(m.Text);
                    e["/A"] = action;
                }
                break;
            case MarkupKind.Cloud:
                e.SetName("/Subtype", "/Polygon");
                // Tagged as a cloud polygon with a cloudy border effect of intensity 1.
                e.SetName("/IT", "/PolygonCloud");
                e["/Vertices"] = Numbers(doc, [.. m.Vertices.Select(toUser.Transform).SelectMany(p => new[] { p.X, p.Y })]);
                e["/BS"] = BorderStyle(doc, m.Width, m.LineType);
                var effect = new PdfDictionary(doc);
                effect.Elements.SetName("/S", "/C");
                effect.Elements["/I"] = new PdfReal(1);
                e["/BE"] = effect;
                if (m.HasComment) e["/Contents"] = new PdfString(m.Text, PdfStringEncoding.Unicode);
                break;
            case MarkupKind.Stamp:
                // The encoded image bytes are stored as they are, so Strip can hand the same bytes
                // back to Parse.
                if (m.Image is { } image)
                {
                    e.SetName("/Subtype", "/Stamp");
                    var form = new PdfDictionary(doc);
                    doc.Internals.AddObject(form);
                    form.CreateStream(image);
                    e[ImageKey] = form.Reference!;
                }
                break;
        }

        // box includes the label, so the appearance's bounding box matches /Rect.
        e["/AP"] = Appearance(doc, m, box, toUser, label);
        return ann;
    }

    /// <summary>The annotation's look, drawn the way the program draws the markup, so other viewers show the same.</summary>
    static PdfDictionary Appearance(PdfDocument doc, Markup m, Rect bounds, Matrix toUser, string? label)
    {
        // Every drawing is wrapped in q … Q. All coordinates go through P and F, which negate y
        // and print culture-independent numbers.
        var ops = new StringBuilder("q\n");
        var rgb = Rgb(m.Color);
        switch (m.Kind)
        {
            case MarkupKind.Line:
                // Round caps and joins (1 J 1 j); the dash prefix is empty unless the line type is
                // dashed.
                ops.Append($"{F(m.Width)} w 1 J 1 j {Dash(m)}{rgb} RG {PathOps(m.Path)} S\n");
                break;
            case MarkupKind.Arrow:
                // The shaft's last point, and with BothEnds its first, is replaced by
                // Markup.ShaftEnd before stroking. The dash is reset with [] 0 d before the heads,
                // so they draw solid.
                var shaft = m.Path.ToList();
                shaft[shaft.Count - 1] = Markup.ShaftEnd(m.LastFrom, m.B, m.Width, m.End);
                if (m.BothEnds) shaft[0] = Markup.ShaftEnd(m.FirstTo, m.A, m.Width, m.End);
                ops.Append($"{F(m.Width)} w 1 J 1 j {Dash(m)}{rgb} RG {PathOps(shaft)} S [] 0 d\n");
                AppendHead(ops, m.LastFrom, m.B, m.Width, rgb, m.End);
                if (m.BothEnds) AppendHead(ops, m.FirstTo, m.A, m.Width, rgb, m.End);
                break;
            case MarkupKind.Link:
                if (m.Width > 0)
                {
                    // The link box is outlined only for a positive width; -Bottom is the
                    // rectangle's lower edge in the y-negated stream space.
                    var linkBox = new Rect(m.A, m.B).Normalize();
                    ops.Append($"{F(m.Width)} w {rgb} RG {F(linkBox.X)} {F(-linkBox.Bottom)} {F(linkBox.Width)} {F(linkBox.Height)} re S\n");
                }
                break;
            case MarkupKind.Callout:
                AppendLeader(ops, m, rgb);
                // The landing line is a single stroke from its first point to its second, drawn
                // between the leader and the comment box.
                if (m.LandingLine is { } calloutLanding)
                    ops.Append($"{F(m.Width)} w 1 J {rgb} RG {P(calloutLanding.Item1)} m {P(calloutLanding.Item2)} l S\n");
                AppendComment(ops, m, rgb);
                break;
            case MarkupKind.Cloud:
                // The cloud outline is a start point followed by cubic segments, closed with h; an
                // empty outline leaves only the leader and comment.
                var outline = m.CloudOutline();
                if (outline.Count > 0)
                {
                    ops.Append($"{F(m.Width)} w 1 J 1 j {rgb} RG {P(outline[0].Item1)} m\n");
                    foreach (var (_, c1, c2, c3) in outline)
                        ops.Append($"{P(c1)} {P(c2)} {P(c3)} c\n");
                    ops.Append("h S\n");
                }
                AppendLeader(ops, m, rgb);
                if (m.LandingLine is { } cloudLanding)
                    ops.Append($"{F(m.Width)} w 1 J {rgb} RG {P(cloudLanding.Item1)} m {P(cloudLanding.Item2)} l S\n");
                if (m.HasComment) AppendComment(ops, m, rgb);
                break;
            case MarkupKind.Rectangle:
            case MarkupKind.Area:
            case MarkupKind.Ellipse:
            case MarkupKind.Polygon:
                // ShapePath is null for a polygon or area with fewer than three vertices, which
                // then draws nothing but any label. The fill is drawn first so the outline sits on
                // top.
                var shape = ShapePath(m);
                if (shape != null)
                {
                    AppendFill(ops, m, shape, rgb);
                    ops.Append($"{F(m.Width)} w 1 j {Dash(m)}{rgb} RG {shape} S\n");
                }
                break;
            case MarkupKind.Text:
                AppendText(ops, m.Text, m.A, m.FontSize, m.Font, rgb);
                break;
            case MarkupKind.Stamp:
                var frame = new Rect(m.A, m.B).Normalize();
                // An image XObject fills the unit square, so cm scales it to the frame's size and
                // moves it to the frame's lower-left corner in stream space.
                ops.Append($"{F(frame.Width)} 0 0 {F(frame.Height)} {F(frame.X)} {F(-frame.Bottom)} cm /Im0 Do\n");
                break;
            case MarkupKind.Distance:
                ops.Append($"{F(m.Width)} w 1 J 1 j {rgb} RG {PathOps(m.Path)} S\n");
                // A distance is its path plus the tick marks from Measurement.Ticks, all stroked
                // with the same width and colour.
                foreach (var (tickStart, tickEnd) in Measurement.Ticks(m))
                    ops.Append($"{P(tickStart)} m {P(tickEnd)} l S\n");
                break;
            case MarkupKind.Highlight:
                // /GSH is defined with Multiply blending in the resources added further down; all
                // the rectangles are filled together by one f.
                ops.Append($"/GSH gs {rgb} rg\n");
                foreach (var hr in m.HighlightRects)
                    ops.Append($"{F(hr.X)} {F(-hr.Bottom)} {F(hr.Width)} {F(hr.Height)} re\n");
                ops.Append("f\n");
                break;
            case MarkupKind.Ink:
                // Fewer than two points draw nothing. Without pressures, the smoothed curve is one
                // path of constant width.
                if (m.Vertices.Count < 2) break;
                if (m.Pressures == null)
                {
                    var (inkStart, curves) = m.SmoothInk();
                    ops.Append($"{F(m.Width)} w 1 J 1 j {rgb} RG {P(inkStart)} m\n");
                    foreach (var (c1, c2, c3) in curves)
                        ops.Append($"{P(c1)} {P(c2)} {P(c3)} c\n");
                    ops.Append("S\n");
                }
                else
                {
                    // Each segment takes the mean of the widths at its two ends.
                    ops.Append($"1 J 1 j {rgb} RG\n");
                    for (var i = 1; i < m.Vertices.Count; i++)
                        ops.Append($"{F((m.InkWidth(i - 1) + m.InkWidth(i)) / 2)} w {P(m.Vertices[i - 1])} m {P(m.Vertices[i])} l S\n");
                }
                break;
            case MarkupKind.Count:
                // Filled in the markup's colour with a white outline 12% of the radius wide but at
                // least 0.75: radius 10 gives 1.2, radius 4 gives 0.75. The number is written in
                // white inside.
                var radius = m.CountRadius;
                ops.Append($"{rgb} rg 1 1 1 RG {F(Math.Max(0.75, radius * 0.12))} w {Circle(m.A, radius)} B\n");
                if (label != null)
                {
                    var (countOrigin, countSize) = m.CountText(label);
                    AppendText(ops, label, countOrigin, countSize, MarkupFont.Standard, "1 1 1");
                }
                break;
        }
        // Measurement labels sit in a white box outlined in the markup's colour at half the line
        // width, at least 0.5. The text starts 0.3 of the font size in and 0.15 down, which is 3
        // and 1.5 at size 10.
        if (label != null && m.Kind != MarkupKind.Count)
        {
            var labelBox = Measurement.LabelBox(m, label);
            ops.Append($"1 1 1 rg {rgb} RG {F(Math.Max(0.5, m.Width / 2))} w {F(labelBox.X)} {F(-labelBox.Bottom)} {F(labelBox.Width)} {F(labelBox.Height)} re B\n");
            AppendText(ops, label, new Point(labelBox.X + m.FontSize * 0.3, labelBox.Y + m.FontSize * 0.15), m.FontSize, MarkupFont.Standard, rgb);
        }
        ops.Append("Q\n");

        var form = new PdfDictionary(doc);
        doc.Internals.AddObject(form);
        form.Elements.SetName("/Type", "/XObject");
        form.Elements.SetName("/Subtype", "/Form");
        // /BBox is the view box in stream space; with y negated, bottom and top swap, so view y
        // from 100 to 150 gives -150 to -100.
        form.Elements["/BBox"] = Numbers(doc, bounds.X, -bounds.Bottom, bounds.Right, -bounds.Y);
        // The stream draws at (x, -y), so negating the matrix's second row gives back exactly
        // toUser. For example, on an unrotated page with top 792, toUser is [1 0 0 -1 0 792] and
        // the form gets [1 0 0 1 0 792]; view (10, 20) is drawn at (10, -20) and lands at (10,
        // 772).
        form.Elements["/Matrix"] = Numbers(doc, toUser.M11, toUser.M12, -toUser.M21, -toUser.M22, toUser.M31, toUser.M32);
        // Fonts are added for text, comments and labels, and fills with opacity need the /GS0
        // state; with neither, no /Resources is written.
        var opacity = FillOpacity(m);
        var fonts = new HashSet<MarkupFont>();
        if (m.Kind == MarkupKind.Text || m.HasComment) fonts.Add(m.Font);
        if (label != null) fonts.Add(MarkupFont.Standard);
        if (fonts.Count > 0 || opacity.HasValue) form.Elements["/Resources"] = Resources(doc, fonts, opacity);
        // A stamp's resources here, and a highlight's below, are each set as the form's whole
        // /Resources entry.
        if (m is { Kind: MarkupKind.Stamp, Image: { } stamp }) form.Elements["/Resources"] = ImageResources(doc, stamp);
        if (m.Kind == MarkupKind.Highlight)
        {
            // Multiply, so the text under a highlight stays readable.
            var state = new PdfDictionary(doc);
            state.Elements.SetName("/Type", "/ExtGState");
            state.Elements.SetName("/BM", "/Multiply");
            var states = new PdfDictionary(doc);
            states.Elements["/GSH"] = state;
            var resources = new PdfDictionary(doc);
            resources.Elements["/ExtGState"] = states;
            form.Elements["/Resources"] = resources;
        }
        // Latin1 turns each char into the byte of the same value, which the WinAnsi codes from
        // Escape depend on.
        form.CreateStream(Encoding.Latin1.GetBytes(ops.ToString()));
        var ap = new PdfDictionary(doc);
        ap.Elements["/N"] = form.Reference!;
        return ap;
    }

    /// <summary>
    /// Moves to the first point, then adds a line to each further one; an empty list throws.
    /// </summary>
    static string PathOps(IReadOnlyList<Point> points)
        => P(points[0]) + " m " + string.Join(" ", points.Skip(1).Select(p => P(p) + " l"));

    /// <summary>
    /// Without a leader, nothing is drawn. With three or more points, all but the last segment are
    /// stroked plainly, and the last segment is drawn as an arrow toward the path's end.
    /// </summary>
    static void AppendLeader(StringBuilder ops, Markup m, string rgb)
    {
        var path = m.LeaderPath;
        if (path == null) return;
        if (path.Count > 2)
            ops.Append($"{F(m.Width)} w 1 J 1 j {rgb} RG {PathOps(path.Take(path.Count - 1).ToList())} S\n");
        AppendArrow(ops, path[path.Count - 2], path[path.Count - 1], m.Width, rgb, m.End);
    }

    /// <summary>
    /// Strokes from a to the shortened shaft end, then draws the head at b.
    /// </summary>
    static void AppendArrow(StringBuilder ops, Point a, Point b, double width, string rgb, LineEnd end)
    {
        ops.Append($"{F(width)} w 1 J 1 j {rgb} RG {P(a)} m {P(Markup.ShaftEnd(a, b, width, end))} l S\n");
        AppendHead(ops, a, b, width, rgb, end);
    }

    /// <summary>The line end at <paramref name="b"/>, for a line coming from <paramref name="a"/>.</summary>
    static void AppendHead(StringBuilder ops, Point a, Point b, double width, string rgb, LineEnd end)
    {
        // Sets width, caps and colour for the head; ends other than the four cases below draw
        // nothing more.
        ops.Append($"{F(width)} w 1 J 1 j {rgb} RG\n");
        switch (end)
        {
            // Closed arrows fill the three points from Markup.ArrowHead; open arrows stroke
            // through them from the second, via the first, to the third.
            case LineEnd.ClosedArrow:
                var closed = Markup.ArrowHead(a, b, width);
                ops.Append($"{rgb} rg {P(closed[0])} m {P(closed[1])} l {P(closed[2])} l h f\n");
                break;
            case LineEnd.OpenArrow:
                var open = Markup.ArrowHead(a, b, width);
                ops.Append($"{P(open[1])} m {P(open[0])} l {P(open[2])} l S\n");
                break;
            case LineEnd.Dot:
                ops.Append($"{rgb} rg {Circle(b, Markup.DotRadius(width))} f\n");
                break;
            case LineEnd.Tick:
                var (tickStart, tickEnd) = Markup.TickLine(a, b, width);
                // A tick is stroked at 1.5 times the line width but at least 1: width 0.5 gives 1,
                // width 2 gives 3.
                ops.Append($"{F(Math.Max(width * 1.5, 1))} w {P(tickStart)} m {P(tickEnd)} l S\n");
                break;
        }
    }

    /// <summary>The PDF name of a line end.</summary>
    static string EndName(LineEnd end) => end switch
    {
        LineEnd.ClosedArrow => "ClosedArrow",
        LineEnd.OpenArrow => "OpenArrow",
        LineEnd.Dot => "Circle",
        LineEnd.Tick => "Slash",
        _ => "None"
    };

    /// <summary>
    /// Entries are start, then end; the start is None unless BothEnds gives it the same style as
    /// the end.
    /// </summary>
    static PdfArray Ends(PdfDocument doc, LineEnd end, bool bothEnds = false)
    {
        var ends = new PdfArray(doc);
        ends.Elements.Add(new PdfName("/" + (bothEnds ? EndName(end) : "None")));
        ends.Elements.Add(new PdfName("/" + EndName(end)));
        return ends;
    }

    /// <summary>
    /// A white box outlined in the markup's colour with mitre joins, then the text at TextOrigin.
    /// </summary>
    static void AppendComment(StringBuilder ops, Markup m, string rgb)
    {
        var box = m.CommentBox;
        ops.Append($"1 1 1 rg {rgb} RG {F(Markup.CommentBorder(m.Width))} w 0 j {F(box.X)} {F(-box.Bottom)} {F(box.Width)} {F(box.Height)} re B\n");
        AppendText(ops, m.Text, m.TextOrigin, m.FontSize, m.Font, rgb);
    }

    /// <summary>
    /// Each line gets its own text matrix. The baseline is the origin's y plus the font's ascent
    /// plus one line height per earlier line, all times the size: with ascent 0.9, line height 1.2
    /// and size 10, lines from y 100 sit at 109, 121 and 133.
    /// </summary>
    static void AppendText(StringBuilder ops, string text, Point origin, double size, MarkupFont font, string rgb)
    {
        var info = MarkupFonts.Get(font);
        // The font resource name must match a key that Resources adds for this form.
        ops.Append($"BT /{info.Resource} {F(size)} Tf {rgb} rg\n");
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var baseline = origin.Y + (info.Ascent + i * info.LineHeight) * size;
            ops.Append($"1 0 0 1 {F(origin.X)} {F(-baseline)} Tm ({Escape(lines[i])}) Tj\n");
        }
        ops.Append("ET\n");
    }

    /// <summary>Maps the rotated view, y down, to the page's unrotated PDF space.</summary>
    static Matrix ViewToUser(PdfRectangle box, int rotate)
    {
        // Works from the box's edges whatever order its corners are stored in.
        var left = Math.Min(box.X1, box.X2);
        var right = Math.Max(box.X1, box.X2);
        var bottom = Math.Min(box.Y1, box.Y2);
        var top = Math.Max(box.Y1, box.Y2);
        // The rotation is first brought into 0 to 359, so -90 counts as 270, and any value other
        // than 90, 180 or 270 is treated as unrotated. Unrotated, view (x, y) maps to (left + x,
        // top - y); at 90 it maps to (left + y, bottom + x).
        return ((rotate % 360 + 360) % 360) switch
        {
            90 => new Matrix(0, 1, 1, 0, left, bottom),
            180 => new Matrix(-1, 0, 0, 1, right, bottom),
            270 => new Matrix(0, -1, -1, 0, right, top),
            _ => new Matrix(1, 0, 0, -1, left, top)
        };
    }

    /// <summary>
    /// Maps all four corners and takes the extremes, since a rotation changes which corner ends up
    /// lowest.
    /// </summary>
    static PdfRectangle UserRect(Rect view, Matrix toUser)
    {
        var corners = new[] { view.TopLeft, view.TopRight, view.BottomLeft, view.BottomRight }.Select(toUser.Transform).ToArray();
        return new PdfRectangle(new XPoint(corners.Min(p => p.X), corners.Min(p => p.Y)),
            new XPoint(corners.Max(p => p.X), corners.Max(p => p.Y)));
    }

    /// <summary>
    /// Builds one font entry per used font, embedding the program where MarkupFonts marks it
    /// embedded and naming plain Helvetica in WinAnsi otherwise. A fill opacity adds a /GS0
    /// graphics state with that non-stroking alpha.
    /// </summary>
    static PdfDictionary Resources(PdfDocument doc, IReadOnlyCollection<MarkupFont> used, double? fillOpacity)
    {
        var resources = new PdfDictionary(doc);
        if (used.Count > 0)
        {
            var fonts = new PdfDictionary(doc);
            foreach (var font in used)
            {
                var info = MarkupFonts.Get(font);
                if (info.Embedded)
                {
                    fonts.Elements["/" + info.Resource] = EmbeddedFont(doc, info).Reference!;
                    continue;
                }
                var standard = new PdfDictionary(doc);
                standard.Elements.SetName("/Type", "/Font");
                standard.Elements.SetName("/Subtype", "/Type1");
                standard.Elements.SetName("/BaseFont", "/Helvetica");
                standard.Elements.SetName("/Encoding", "/WinAnsiEncoding");
                fonts.Elements["/" + info.Resource] = standard;
            }
            resources.Elements["/Font"] = fonts;
        }
        if (fillOpacity is { } alpha)
        {
            var state = new PdfDictionary(doc);
            state.Elements.SetName("/Type", "/ExtGState");
            state.Elements["/ca"] = new PdfReal(alpha);
            var states = new PdfDictionary(doc);
            states.Elements["/GS0"] = state;
            resources.Elements["/ExtGState"] = states;
        }
        return resources;
    }

    /// <summary>A TrueType font written into the document, once per document and font.</summary>
    static PdfDictionary EmbeddedFont(PdfDocument doc, FontInfo info)
    {
        // The cache is keyed by the document object, so each document gets its own copy of a font.
        var written = Embedded.GetOrCreateValue(doc);
        if (written.TryGetValue(info.Font, out var existing)) return existing;
        var data = info.Data;
        using var packed = new MemoryStream();
        // The ZLibStream is told to leave packed open, so packed can still be read after the using
        // block flushes and closes the compressor.
        using (var zlib = new ZLibStream(packed, System.IO.Compression.CompressionLevel.Optimal, true)) zlib.Write(data);

        var file = new PdfDictionary(doc);
        doc.Internals.AddObject(file);
        // /Length1 is the font program's uncompressed length, as the standard asks for embedded
        // TrueType.
        file.Elements["/Length1"] = new PdfInteger(data.Length);
        file.Elements.SetName("/Filter", "/FlateDecode");
        file.CreateStream(packed.ToArray());

        var descriptor = new PdfDictionary(doc);
        doc.Internals.AddObject(descriptor);
        var d = descriptor.Elements;
        d.SetName("/Type", "/FontDescriptor");
        d.SetName("/FontName", "/" + info.PostScriptName);
        // Flags 32 marks the font as nonsymbolic. The metrics are scaled from em units to
        // thousandths, with the sign of the descent flipped.
        d.SetInteger("/Flags", 32);
        d["/FontBBox"] = Numbers(doc, info.BoundingBox);
        d.SetInteger("/ItalicAngle", 0);
        d["/Ascent"] = new PdfReal(Math.Round(info.Ascent * 1000));
        d["/Descent"] = new PdfReal(Math.Round(-info.Descent * 1000));
        d["/CapHeight"] = new PdfReal(Math.Round(info.CapHeight * 1000));
        d.SetInteger("/StemV", 80);
        d["/FontFile2"] = file.Reference!;

        var font = new PdfDictionary(doc);
        doc.Internals.AddObject(font);
        var f = font.Elements;
        f.SetName("/Type", "/Font");
        f.SetName("/Subtype", "/TrueType");
        f.SetName("/BaseFont", "/" + info.PostScriptName);
        // Widths are written as given for character codes 32 to 255, a range the standard expects
        // to cover with 224 entries.
        f.SetInteger("/FirstChar", 32);
        f.SetInteger("/LastChar", 255);
        var widths = new PdfArray(doc);
        foreach (var w in info.Widths) widths.Elements.Add(new PdfInteger(w));
        f["/Widths"] = widths;
        f.SetName("/Encoding", "/WinAnsiEncoding");
        f["/FontDescriptor"] = descriptor.Reference!;
        written[info.Font] = font;
        return font;
    }

    /// <summary>The opacity the face is filled at, or null where there is no translucent fill.</summary>
    static double? FillOpacity(Markup m) => m switch
    {
        { Fill: FillStyle.Solid } when Hatch.CanFill(m.Kind) => 0.25,
        { Fill: FillStyle.Solid } => null,
        { Kind: MarkupKind.Area, Fill: FillStyle.None } => 0.15,
        _ => null
    };

    /// <summary>The markup's outline as path operators, closed, so both the fill and the outline draw one shape.</summary>
    static string? ShapePath(Markup m)
    {
        // A local shorthand for building the points of the ellipse path below.
        static Point Pt(double x, double y) => new(x, y);

        switch (m.Kind)
        {
            case MarkupKind.Rectangle:
                var r = new Rect(m.A, m.B).Normalize();
                return $"{F(r.X)} {F(-r.Bottom)} {F(r.Width)} {F(r.Height)} re";
            case MarkupKind.Ellipse:
                var e = new Rect(m.A, m.B).Normalize();
                var (cx, cy) = (e.Center.X, e.Center.Y);
                // Four cubic arcs, one per quadrant, with control points 0.5523 of the half-axis
                // out from each end: the common Bézier approximation of a quarter ellipse.
                double hw = e.Width / 2, hh = e.Height / 2, k = 0.5523;
                return $"{P(Pt(cx + hw, cy))} m {P(Pt(cx + hw, cy + hh * k))} {P(Pt(cx + hw * k, cy + hh))} {P(Pt(cx, cy + hh))} c " +
                       $"{P(Pt(cx - hw * k, cy + hh))} {P(Pt(cx - hw, cy + hh * k))} {P(Pt(cx - hw, cy))} c " +
                       $"{P(Pt(cx - hw, cy - hh * k))} {P(Pt(cx - hw * k, cy - hh))} {P(Pt(cx, cy - hh))} c " +
                       $"{P(Pt(cx + hw * k, cy - hh))} {P(Pt(cx + hw, cy - hh * k))} {P(Pt(cx + hw, cy))} c h";
            // Polygons and areas need at least three vertices; with fewer, and for every other
            // kind, the result is null.
            case MarkupKind.Area or MarkupKind.Polygon when m.Vertices.Count >= 3:
                var sb = new StringBuilder(P(m.Vertices[0]) + " m");
                foreach (var v in m.Vertices.Skip(1)) sb.Append($" {P(v)} l");
                return sb.Append(" h").ToString();
            default:
                return null;
        }
    }

    /// <summary>Fills the shape, translucent or hatched, under its outline.</summary>
    static void AppendFill(StringBuilder ops, Markup m, string shape, string rgb)
    {
        // A translucent fill is drawn inside its own q … Q, so /GS0's opacity does not reach the
        // outline stroked after it.
        if (FillOpacity(m) is not null)
        {
            ops.Append($"q /GS0 gs {rgb} rg {shape} f Q\n");
            return;
        }
        // A fill style with no hatch angles draws nothing.
        if (Hatch.Angles(m.Fill).Length == 0) return;
        var box = m.Kind is MarkupKind.Area or MarkupKind.Polygon ? m.Bounds : new Rect(m.A, m.B).Normalize();
        // The shape is set as the clipping path (W n) without being painted, so hatch lines laid
        // across the whole bounding box show only inside it.
        ops.Append($"q {shape} W n {F(Hatch.LineWidth(m.Width))} w 0 J {rgb} RG\n");
        foreach (var (p, q) in Hatch.Lines(box, m.Fill, m.HatchSpacing))
            ops.Append($"{P(p)} m {P(q)} l\n");
        ops.Append("S Q\n");
    }

    /// <summary>The stamp's picture as an RGB image with its alpha as a soft mask where it has any.</summary>
    static PdfDictionary ImageResources(PdfDocument doc, byte[] encoded)
    {
        // Any format SkiaSharp can decode is accepted. Copying to RGBA8888 gives one known channel
        // layout for the loop below, and either step failing throws.
        using var decoded = SKBitmap.Decode(encoded) ?? throw new InvalidOperationException("The stamp image couldn't be read.");
        using var bitmap = decoded.Copy(SKColorType.Rgba8888) ?? throw new InvalidOperationException("Unsupported stamp image.");
        var width = bitmap.Width;
        var height = bitmap.Height;
        // Colour samples are packed three bytes per pixel, row by row from the top; alpha is one
        // byte per pixel in the same order.
        var colour = new byte[width * height * 3];
        var alpha = new byte[width * height];
        var translucent = false;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var pixel = bitmap.GetPixel(x, y);
                var i = y * width + x;
                colour[i * 3] = pixel.Red;
                colour[i * 3 + 1] = pixel.Green;
                colour[i * 3 + 2] = pixel.Blue;
                alpha[i] = pixel.Alpha;
                translucent |= pixel.Alpha < 255;
            }
        var image = ImageObject(doc, width, height, "/DeviceRGB", colour);
        // The soft mask is written only when some pixel is not fully opaque, so opaque images
        // carry no mask.
        if (translucent) image.Elements["/SMask"] = ImageObject(doc, width, height, "/DeviceGray", alpha).Reference!;
        var objects = new PdfDictionary(doc);
        objects.Elements["/Im0"] = image.Reference!;
        var resources = new PdfDictionary(doc);
        resources.Elements["/XObject"] = objects;
        return resources;
    }

    /// <summary>
    /// Samples are compressed with zlib and marked /FlateDecode. Width and height must match the
    /// sample count: 3 bytes per pixel for /DeviceRGB, 1 for /DeviceGray.
    /// </summary>
    static PdfDictionary ImageObject(PdfDocument doc, int width, int height, string colorSpace, byte[] samples)
    {
        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, System.IO.Compression.CompressionLevel.Optimal, true)) zlib.Write(samples);
        var image = new PdfDictionary(doc);
        doc.Internals.AddObject(image);
        image.Elements.SetName("/Type", "/XObject");
        image.Elements.SetName("/Subtype", "/Image");
        image.Elements.SetInteger("/Width", width);
        image.Elements.SetInteger("/Height", height);
        image.Elements.SetName("/ColorSpace", colorSpace);
        image.Elements.SetInteger("/BitsPerComponent", 8);
        image.Elements.SetName("/Filter", "/FlateDecode");
        image.CreateStream(packed.ToArray());
        return image;
    }

    // --- Basic objects ---------------------------------------------------

    static PdfDictionary BorderStyle(PdfDocument doc, double width, LineType type = LineType.Solid)
    {
        var bs = new PdfDictionary(doc);
        bs.Elements["/W"] = new PdfReal(width);
        // With a dash pattern, every dash and gap is raised to at least the line width: width 3
        // and pattern 2 4 give 3 4.
        var dash = Markup.DashPattern(type, width);
        if (dash != null)
        {
            bs.Elements.SetName("/S", "/D");
            bs.Elements["/D"] = Numbers(doc, dash.Select(d => Math.Max(d, width)).ToArray());
        }
        else bs.Elements.SetName("/S", "/S");
        return bs;
    }

    /// <summary>
    /// The content-stream dash prefix, with round caps, for kinds that take a line type and have a
    /// dashed one. Otherwise it is an empty string, so it can be spliced into any stroke command.
    /// </summary>
    static string Dash(Markup m)
    {
        if (!Markup.TakesLineType(m.Kind) || Markup.DashPattern(m.LineType, m.Width) is not { } dash) return "";
        return "1 J [" + string.Join(' ', dash.Select(F)) + "] 0 d ";
    }

    /// <summary>
    /// Each byte channel becomes a fraction from 0 to 1; alpha is not written.
    /// </summary>
    static PdfArray ColorArray(PdfDocument doc, Color c) => Numbers(doc, c.R / 255d, c.G / 255d, c.B / 255d);

    static PdfArray Numbers(PdfDocument doc, params double[] values)
    {
        var array = new PdfArray(doc);
        // Every value is rounded to four decimal places.
        foreach (var v in values) array.Elements.Add(new PdfReal(Math.Round(v, 4)));
        return array;
    }

    /// <summary>
    /// The colour as three operands for rg or RG: 255, 128, 0 gives "1 0.502 0".
    /// </summary>
    static string Rgb(Color c) => $"{F(c.R / 255d)} {F(c.G / 255d)} {F(c.B / 255d)}";

    /// <summary>
    /// A view point as stream operands, with y negated to match the form's /Matrix.
    /// </summary>
    static string P(Point p) => F(p.X) + " " + F(-p.Y);

    /// <summary>
    /// At most three decimals, trailing zeros dropped, and always a dot whatever the machine's
    /// culture: 2 gives "2", 1.23456 gives "1.235".
    /// </summary>
    static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>The text in WinAnsi, with the characters a PDF string treats specially escaped.</summary>
    static string Escape(string text)
    {
        var sb = new StringBuilder();
        foreach (var ch in text)
        {
            // Each character is first mapped to its WinAnsi code; parentheses and backslashes then
            // get a backslash so they don't end or break the literal string.
            var c = (char)MarkupFonts.ToWinAnsi(ch);
            if (c is '(' or ')' or '\\') sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Defaults are stored as null: no fill, the standard font, no status, the kind's default end
    /// and a solid line. Points and bends are flattened to x,y pairs rounded to three places, and
    /// pressures to two.
    /// </summary>
    static string Serialize(Markup m) => JsonSerializer.Serialize(new Stored(
        m.Kind.ToString(), m.A.X, m.A.Y, m.B.X, m.B.Y, m.Color.ToString(), m.Width, m.Text, m.FontSize,
        m.Points?.SelectMany(p => new[] { Math.Round(p.X, 3), Math.Round(p.Y, 3) }).ToArray(),
        m.Fill == FillStyle.None ? null : m.Fill.ToString(),
        m.HatchSpacing,
        m.Font == MarkupFont.Standard ? null : m.Font.ToString(),
        m.LinkPage,
        m.Status == MarkupStatus.None ? null : m.Status.ToString(),
        m.End == Markup.DefaultEnd(m.Kind) ? null : m.End.ToString(),
        m.Landing,
        m.Pressures?.Select(p => MathF.Round(p, 2)).ToArray(),
        m.Field,
        m.BothEnds,
        m.Bends is { Length: > 0 } bends ? bends.SelectMany(p => new[] { Math.Round(p.X, 3), Math.Round(p.Y, 3) }).ToArray() : null,
        m.LineType == LineType.Solid ? null : m.LineType.ToString()));

    /// <summary>
    /// Returns null for broken JSON or an unknown kind, and the caller then drops the markup.
    /// </summary>
    static Markup? Parse(string json, int id, byte[]? image)
    {
        try
        {
            var s = JsonSerializer.Deserialize<Stored>(json);
            if (s == null || !Enum.TryParse(s.Kind, out MarkupKind kind)) return null;
            // Points are kept when there are at least three pairs, or two for ink and highlights,
            // so a 4-value list on a polygon is ignored; an odd count loses its last value.
            // Unknown enum names fall back to their defaults, and a non-positive hatch spacing
            // falls back to 8.
            return new Markup(id, kind, new Point(s.Ax, s.Ay), new Point(s.Bx, s.By),
                Color.Parse(s.Color), s.Width, s.Text ?? "", s.FontSize, image,
                s.Points is { Length: >= 6 } || s.Points is { Length: >= 4 } && kind is MarkupKind.Ink or MarkupKind.Highlight
                    ? Enumerable.Range(0, s.Points.Length / 2).Select(i => new Point(s.Points![i * 2], s.Points[i * 2 + 1])).ToArray() : null,
                Enum.TryParse(s.Fill, out FillStyle fill) ? fill : FillStyle.None,
                s.HatchSpacing > 0 ? s.HatchSpacing : 8,
                Enum.TryParse(s.Font, out MarkupFont font) ? font : MarkupFont.Standard,
                s.LinkPage,
                Enum.TryParse(s.Status, out MarkupStatus status) ? status : MarkupStatus.None,
                Enum.TryParse(s.End, out LineEnd end) ? end : Markup.DefaultEnd(kind),
                s.Landing,
                s.Pressures,
                s.Field,
                s.BothEnds,
                s.Bends is { Length: >= 2 } ? Enumerable.Range(0, s.Bends.Length / 2).Select(i => new Point(s.Bends[i * 2], s.Bends[i * 2 + 1])).ToArray() : null,
                Enum.TryParse(s.LineType, out LineType line) ? line : LineType.Solid);
        }
        catch { return null; }
    }

    // --- Form fields -----------------------------------------------------

    /// <summary>Writes a field markup as a real form field, with its widget drawn the way the program draws it.</summary>
    static PdfDictionary BuildField(PdfDocument doc, PdfPage page, int pageRotate, Markup m, Matrix toUser)
    {
        // A field markup without field details is written as a plain text field named after its
        // id, such as Field 12.
        var f = m.Field ?? new FormField(FieldType.Text, $"Field {m.Id}", [], false, "", "", false);
        var box = new Rect(m.A, m.B).Normalize();
        // A font size of zero or less becomes 10.
        var size = m.FontSize > 0 ? m.FontSize : 10;
        var widget = new PdfDictionary(doc);
        doc.Internals.AddObject(widget);
        var e = widget.Elements;
        e.SetName("/Type", "/Annot");
        e.SetName("/Subtype", "/Widget");
        e.SetInteger("/F", 4);
        // /P ties the widget to its page.
        e["/P"] = page.Reference!;
        e["/Rect"] = UserRect(box, toUser);
        e["/NM"] = new PdfString($"pdftool-{Guid.NewGuid():N}");
        e[Key] = new PdfString(Serialize(m), PdfStringEncoding.Unicode);
        if (f.Tooltip.Length > 0) e["/TU"] = new PdfString(f.Tooltip, PdfStringEncoding.Unicode);

        var mk = new PdfDictionary(doc);
        // The widget characteristics carry a grey border colour and, as /R, the page's rotation
        // brought into 0 to 359. Checkboxes and radios also get a caption character for
        // ZapfDingbats.
        mk.Elements["/BC"] = Numbers(doc, 0.6, 0.6, 0.6);
        mk.Elements.SetInteger("/R", (pageRotate % 360 + 360) % 360);
        if (f.Type == FieldType.Checkbox) mk.Elements["/CA"] = new PdfString("4");
        if (f.Type == FieldType.Radio) mk.Elements["/CA"] = new PdfString("l");
        e["/MK"] = mk;

        // Only the required bit is set up front, and each type adds its own. A field counts as on
        // when its text is exactly Yes.
        var flags = f.Required ? FlagRequired : 0;
        var fields = AcroForm(doc).Elements.GetArray("/Fields")!;
        var on = m.Text == "Yes";
        switch (f.Type)
        {
            case FieldType.Text:
            case FieldType.MultilineText:
            case FieldType.Date:
                e.SetName("/FT", "/Tx");
                // Text-like fields draw in black Helvetica at the field's size; /V holds the value
                // as written.
                e["/DA"] = new PdfString("/Helv " + F(size) + " Tf 0 g");
                e["/V"] = new PdfString(m.Text, PdfStringEncoding.Unicode);
                if (f.Type == FieldType.MultilineText) flags |= FlagMultiline;
                if (f.Type == FieldType.Date)
                {
                    var actions = new PdfDictionary(doc);
                    // Date fields carry format and keystroke scripts with the dd/mm/yyyy pattern,
                    // for viewers that run form JavaScript.
                    actions.Elements["/F"] = JavaScript(doc, "AFDate_FormatEx(\"dd/mm/yyyy\");");
                    actions.Elements["/K"] = JavaScript(doc, "AFDate_KeystrokeEx(\"dd/mm/yyyy\");");
                    e["/AA"] = actions;
                }
                e["/AP"] = Appearances(doc, (FieldAppearance(doc, m, f, box, toUser, on), null));
                break;
            case FieldType.Dropdown:
                e.SetName("/FT", "/Ch");
                e["/DA"] = new PdfString("/Helv " + F(size) + " Tf 0 g");
                flags |= FlagCombo;
                var options = new PdfArray(doc);
                foreach (var option in f.Options) options.Elements.Add(new PdfString(option, PdfStringEncoding.Unicode));
                e["/Opt"] = options;
                e["/V"] = new PdfString(m.Text, PdfStringEncoding.Unicode);
                e["/AP"] = Appearances(doc, (FieldAppearance(doc, m, f, box, toUser, on), null));
                break;
            case FieldType.Checkbox:
                e.SetName("/FT", "/Btn");
                e["/DA"] = new PdfString("/ZaDb 0 Tf 0 g");
                // A checkbox's value and appearance state both follow on, and its /AP has a Yes
                // face and an Off face.
                e.SetName("/V", on ? "/Yes" : "/Off");
                e.SetName("/AS", on ? "/Yes" : "/Off");
                e["/AP"] = Appearances(doc,
                    (FieldAppearance(doc, m, f, box, toUser, true), "/Yes"),
                    (FieldAppearance(doc, m, f, box, toUser, false), "/Off"));
                break;
            case FieldType.Radio:
                // The on state is named after the export value made safe as a PDF name, or Option
                // plus the id when no export value is set.
                var export = "/" + ExportName(f.Export.Length > 0 ? f.Export : $"Option{m.Id}");
                e.SetName("/AS", on ? export : "/Off");
                e["/DA"] = new PdfString("/ZaDb 0 Tf 0 g");
                e["/AP"] = Appearances(doc,
                    (FieldAppearance(doc, m, f, box, toUser, true), export),
                    (FieldAppearance(doc, m, f, box, toUser, false), "/Off"));
                // The group field holds the name and value; the widget is one of its kids.
                var group = RadioGroup(doc, f, fields);
                e["/Parent"] = group.Reference!;
                group.Elements.GetArray("/Kids")!.Elements.Add(widget.Reference!);
                if (on) group.Elements.SetName("/V", export);
                // A required radio sets the required bit on the group while keeping the group's
                // other flags.
                if (f.Required) group.Elements.SetInteger("/Ff", group.Elements.GetInteger("/Ff") | FlagRequired);
                // Radios return here because /T and /Ff belong to the group, and the group, not
                // the widget, is what sits in /Fields.
                return widget;
            case FieldType.Signature:
                e.SetName("/FT", "/Sig");
                e["/AP"] = Appearances(doc, (FieldAppearance(doc, m, f, box, toUser, on), null));
                break;
        }
        // For every other type the widget is itself the field, so its name, flags and /Fields
        // entry go on it.
        e["/T"] = new PdfString(f.Name, PdfStringEncoding.Unicode);
        if (flags != 0) e.SetInteger("/Ff", flags);
        fields.Elements.Add(widget.Reference!);
        return widget;
    }

    /// <summary>The document's group field for a set of options, made the first time it is asked for.</summary>
    static PdfDictionary RadioGroup(PdfDocument doc, FormField f, PdfArray fields)
    {
        // Groups are looked up by field name within the document, so radios with the same name
        // share one group field whichever page they are on.
        var groups = RadioGroups.GetOrCreateValue(doc);
        if (groups.TryGetValue(f.Name, out var group)) return group;
        group = new PdfDictionary(doc);
        doc.Internals.AddObject(group);
        group.Elements.SetName("/FT", "/Btn");
        group.Elements["/T"] = new PdfString(f.Name, PdfStringEncoding.Unicode);
        // The group is a radio field whose chosen button can't be turned off by clicking it, and
        // it starts with nothing chosen.
        group.Elements.SetInteger("/Ff", FlagNoToggleToOff | FlagRadio);
        group.Elements.SetName("/V", "/Off");
        group.Elements["/Kids"] = new PdfArray(doc);
        // Radio groups carry the marker instead of a JSON copy, which is enough for
        // RemoveOwnFields to take them out again.
        group.Elements[Key] = new PdfString(GroupMarker);
        fields.Elements.Add(group.Reference!);
        groups[f.Name] = group;
        return group;
    }

    /// <summary>The document's field tree, making the catalog entry if the file had none.</summary>
    static PdfDictionary AcroForm(PdfDocument doc)
    {
        // Always returns a form that has /Fields, a default appearance, and /Helv and /ZaDb in its
        // resources, adding only what is missing and leaving existing entries alone.
        var catalog = (PdfDictionary)doc.Internals.Catalog;
        var form = catalog.Elements.GetDictionary("/AcroForm");
        if (form == null)
        {
            form = new PdfDictionary(doc);
            doc.Internals.AddObject(form);
            catalog.Elements["/AcroForm"] = form.Reference!;
        }
        if (form.Elements.GetArray("/Fields") == null) form.Elements["/Fields"] = new PdfArray(doc);
        // The form-wide default appearance is black Helvetica at auto size 0, set only when there
        // is none.
        if (!form.Elements.ContainsKey("/DA")) form.Elements["/DA"] = new PdfString("/Helv 0 Tf 0 g");
        var resources = form.Elements.GetDictionary("/DR");
        if (resources == null)
        {
            resources = new PdfDictionary(doc);
            form.Elements["/DR"] = resources;
        }
        var fonts = resources.Elements.GetDictionary("/Font");
        if (fonts == null)
        {
            fonts = new PdfDictionary(doc);
            resources.Elements["/Font"] = fonts;
        }
        var standard = FormFonts(doc);
        // Fonts already under these names are kept; only missing ones point at this document's
        // shared pair.
        foreach (var name in new[] { "/Helv", "/ZaDb" })
            if (!fonts.Elements.ContainsKey(name)) fonts.Elements[name] = standard.Elements[name]!;
        return form;
    }

    /// <summary>Helvetica and ZapfDingbats, written once per document for the field appearances.</summary>
    static PdfDictionary FormFonts(PdfDocument doc)
    {
        // The same dictionary of indirect font objects goes to every field appearance and to /DR,
        // so each font is written once per document.
        if (FieldFonts.TryGetValue(doc, out var fonts)) return fonts;
        fonts = new PdfDictionary(doc);
        foreach (var (name, baseFont, encoding) in new[] { ("/Helv", "/Helvetica", (string?)"/WinAnsiEncoding"), ("/ZaDb", "/ZapfDingbats", (string?)null) })
        {
            var font = new PdfDictionary(doc);
            doc.Internals.AddObject(font);
            font.Elements.SetName("/Type", "/Font");
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", baseFont);
            if (encoding != null) font.Elements.SetName("/Encoding", encoding);
            fonts.Elements[name] = font.Reference!;
        }
        FieldFonts.AddOrUpdate(doc, fonts);
        return fonts;
    }

    /// <summary>A JavaScript action running the script.</summary>
    static PdfDictionary JavaScript(PdfDocument doc, string script)
    {
        // The script is stored as a plain PdfString.
        var a = new PdfDictionary(doc);
        a.Elements.SetName("/S", "/JavaScript");
        a.Elements["/JS"] = new PdfString(script);
        return a;
    }

    /// <summary>A PDF name from anything, since only a document authored in another tool would say anything awkward.</summary>
    static string ExportName(string value)
    {
        // Anything other than ASCII letters, digits, hyphen and underscore becomes an underscore,
        // then underscores are trimmed from both ends. "Yes please!" gives Yes_please, and "!!!"
        // trims to nothing and gives Option.
        var name = new string(value.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray()).Trim('_');
        return name.Length > 0 ? name : "Option";
    }

    static PdfDictionary Appearances(PdfDocument doc, params (PdfDictionary Stream, string? State)[] states)
    {
        var dict = new PdfDictionary(doc);
        // A single face with no state becomes /N directly; several faces go under their state
        // names in a /N dictionary, as checkboxes and radios need.
        if (states.Length == 1 && states[0].State == null) { dict.Elements["/N"] = states[0].Stream.Reference!; return dict; }
        var normal = new PdfDictionary(doc);
        foreach (var (stream, state) in states) normal.Elements[state!] = stream.Reference!;
        dict.Elements["/N"] = normal;
        return dict;
    }

    /// <summary>The field's appearance for one check state, drawn the way the program draws it.</summary>
    static PdfDictionary FieldAppearance(PdfDocument doc, Markup m, FormField f, Rect box,
        Matrix toUser, bool on)
    {
        // Draws in the same y-negated view space as Appearance, with the same /Matrix derivation,
        // so only the box needs placing.
        var ops = new StringBuilder("q\n");
        var size = m.FontSize > 0 ? m.FontSize : 10;
        if (f.Type == FieldType.Radio)
        {
            // The ring's radius is half the shorter side less 0.5, and the dot's is 0.45 of that:
            // a 12-point box gives 5.5 and about 2.48.
            var r = Math.Min(box.Width, box.Height) / 2 - 0.5;
            ops.Append($"0.6 0.6 0.6 RG 0.75 w {Circle(box.Center, r)} S\n");
            if (on) ops.Append($"0 g {Circle(box.Center, r * 0.45)} f\n");
        }
        else
        {
            // The 0.75 border is inset by half its width so the whole stroke lies inside the box;
            // everything after it is clipped 1 point in from the edge.
            ops.Append($"0.6 0.6 0.6 RG 0.75 w {F(box.X + 0.375)} {F(-box.Bottom + 0.375)} {F(box.Width - 0.75)} {F(box.Height - 0.75)} re S\n");
            ops.Append($"{F(box.X + 1)} {F(-box.Bottom + 1)} {F(box.Width - 2)} {F(box.Height - 2)} re W n\n");
            switch (f.Type)
            {
                case FieldType.Checkbox when on:
                    // The check glyph is 0.8 of the shorter side, placed by offsets from the box
                    // centre that are fractions of that size.
                    var s = Math.Min(box.Width, box.Height) * 0.8;
                    ops.Append($"BT /ZaDb {F(s)} Tf 0 g 1 0 0 1 {F(box.Center.X - 0.378 * s)} {F(-(box.Center.Y + 0.35 * s))} Tm (4) Tj ET\n");
                    break;
                case FieldType.Signature:
                    // The placeholder is grey, at most 8 points and at most 0.4 of the box height,
                    // placed 3 points in from the left and 3 up from the bottom.
                    var sg = Math.Min(8, box.Height * 0.4);
                    ops.Append($"BT /Helv {F(sg)} Tf 0.6 g 1 0 0 1 {F(box.X + 3)} {F(-(box.Bottom - 3))} Tm (Sign here) Tj ET\n");
                    break;
                case FieldType.Text or FieldType.MultilineText or FieldType.Dropdown or FieldType.Date when m.Text.Length > 0:
                    var lines = f.Type == FieldType.MultilineText
                        ? Wrap(m.Text, size, box.Width - 4)
                        : [m.Text.Replace('\n', ' ')];
                    // Lines are 1.15 times the size apart. For a box 20 high at y 100 and size 10,
                    // a single line sits at 113.5, while multiline text starts at 111.05 and
                    // continues at 122.55.
                    var lh = size * 1.15;
                    // A single line is centred; several start at the top.
                    var first = lines.Count == 1 && f.Type != FieldType.MultilineText
                        ? box.Center.Y + 0.35 * size : box.Y + 2 + 0.905 * size;
                    ops.Append($"BT /Helv {F(size)} Tf 0 g\n");
                    for (var i = 0; i < lines.Count; i++)
                        ops.Append($"1 0 0 1 {F(box.X + 2)} {F(-(first + i * lh))} Tm ({Escape(lines[i])}) Tj\n");
                    ops.Append("ET\n");
                    break;
            }
        }
        ops.Append("Q\n");

        var annot = new PdfDictionary(doc);
        doc.Internals.AddObject(annot);
        annot.Elements.SetName("/Type", "/XObject");
        annot.Elements.SetName("/Subtype", "/Form");
        // The same bounding box and matrix scheme as Appearance, so the face lines up with /Rect.
        annot.Elements["/BBox"] = Numbers(doc, box.X, -box.Bottom, box.Right, -box.Y);
        annot.Elements["/Matrix"] = Numbers(doc, toUser.M11, toUser.M12, -toUser.M21, -toUser.M22, toUser.M31, toUser.M32);
        var fields = new PdfDictionary(doc);
        // Uses the document's shared /Helv and /ZaDb, the names the streams above select.
        fields.Elements["/Font"] = FormFonts(doc);
        annot.Elements["/Resources"] = fields;
        annot.CreateStream(Encoding.Latin1.GetBytes(ops.ToString()));
        return annot;
    }

    /// <summary>A circle's path around <paramref name="c"/>, closed.</summary>
    static string Circle(Point c, double r)
    {
        Point C(double dx, double dy) => new(c.X + dx, c.Y + dy);
        return $"{P(C(r, 0))} m {P(C(r, r * 0.5523))} {P(C(r * 0.5523, r))} {P(C(0, r))} c " +
               $"{P(C(-r * 0.5523, r))} {P(C(-r, r * 0.5523))} {P(C(-r, 0))} c " +
               $"{P(C(-r, -r * 0.5523))} {P(C(-r * 0.5523, -r))} {P(C(0, -r))} c " +
               $"{P(C(r * 0.5523, -r))} {P(C(r, -r * 0.5523))} {P(C(r, 0))} c h";
    }

    /// <summary>The text broken into lines at spaces, so each fits the width in Helvetica at the size.</summary>
    public static List<string> Wrap(string text, double size, double width)
    {
        // Greedy: each word joins the line while the line stays within the width, measured in
        // thousandths of an em times the size. A word too long for any line still gets a line of
        // its own, and each newline starts a new paragraph, an empty paragraph giving an empty
        // line.
        var lines = new List<string>();
        foreach (var paragraph in text.Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var longer = line.Length == 0 ? word : line + " " + word;
                // With size 10 and width 100, a line breaks once its measured width passes 10000.
                if (line.Length > 0 && MarkupFonts.LineWidth(longer, MarkupFont.Standard) * size / 1000 > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else line = longer;
            }
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>The field markup with the value its widget holds now.</summary>
    static Markup WithFilledValue(Markup m, PdfDictionary widget)
    {
        // Markups without field details come back unchanged.
        if (m.Field is not { } f) return m;
        if (f.Type is FieldType.Checkbox or FieldType.Radio)
        {
            var state = widget.Elements.GetName("/AS");
            // Any state other than /Off counts as checked and is stored as Yes, the text
            // BuildField treats as on.
            return m with { Text = string.IsNullOrEmpty(state) || state == "/Off" ? "" : "Yes" };
        }
        // A signature keeps its stored text, and so does a widget without /V; otherwise the
        // widget's /V replaces the text.
        if (f.Type == FieldType.Signature || !widget.Elements.ContainsKey("/V")) return m;
        return m with { Text = widget.Elements.GetString("/V") ?? "" };
    }

    /// <summary>Takes the program's own fields out of the field tree, and the tree itself if nothing is left.</summary>
    static void RemoveOwnFields(PdfDocument doc)
    {
        var catalog = (PdfDictionary)doc.Internals.Catalog;
        if (catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields") is not { } fields) return;
        // Only top-level entries are checked, walking backwards so removals don't shift unvisited
        // ones. Anything carrying Key, whether a widget's JSON or a group's marker, is removed.
        for (var i = fields.Elements.Count - 1; i >= 0; i--)
            if (Resolve(fields.Elements[i]) is PdfDictionary field && !string.IsNullOrEmpty(field.Elements.GetString(Key)))
                fields.Elements.RemoveAt(i);
        // The whole form, with any other entries it had, is dropped once no fields remain.
        if (fields.Elements.Count == 0) catalog.Elements.Remove("/AcroForm");
    }

    /// <summary>A field another app wrote, as a field markup the user can fill in.</summary>
    static Markup? ForeignField(PdfPage page, PdfDictionary widget, int id)
    {
        // Returns null for anything that isn't a widget, is read-only, has no name or is of an
        // unhandled type; only the handled cases change the document.
        if (widget.Elements.GetName("/Subtype") != "/Widget") return null;
        // Type and flags come from the widget or from the nearest parent that sets them.
        var type = Inherited(widget, "/FT") is PdfName n ? n.Value : "";
        var flags = Inherited(widget, "/Ff") is PdfInteger i ? i.Value : 0;
        // Read-only fields can't be filled in, so they stay as they are.
        if ((flags & FlagReadOnly) != 0) return null;
        // The dictionary that holds the field's value: the parent when the widget has no name of
        // its own.
        var target = FieldOf(widget);
        var name = QualifiedName(widget);
        if (name.Length == 0) return null;
        string value;
        // The standard value wins. The parked value serves a later widget of a field whose /V an
        // earlier widget already moved.
        var item = Inherited(widget, "/V") ?? Inherited(widget, ValueKey);
        // A string value is used as is, a name loses its slash, and an array gives its first
        // string; anything else reads as empty.
        if (item is PdfString s) value = s.Value;
        else if (item is PdfName vn) value = vn.Value.TrimStart('/');
        else if (item is PdfArray va && va.Elements.Count > 0 && Resolve(va.Elements[0]) is PdfString first) value = first.Value;
        else value = "";

        FormField ff;
        switch (type)
        {
            // File-select text fields fall through to default and are left untouched.
            case "/Tx" when (flags & FlagFileSelect) == 0:
                var multiline = (flags & FlagMultiline) != 0;
                ff = new FormField(multiline ? FieldType.MultilineText : FieldType.Text, name, [], false, "", "", true);
                // Value and appearance are removed while the field is loaded, so the value isn't
                // shown twice; FillForeignFields writes both back. The value waits under the
                // program's key for the field's other widgets.
                if (target.Elements["/V"] is { } kept) target.Elements[ValueKey] = kept;
                target.Elements.Remove("/V");
                widget.Elements.Remove("/AP");
                break;
            // Options may be strings or [export, display] pairs; the first string of each is used
            // and empty ones are dropped.
            case "/Ch":
                string[] options = Inherited(widget, "/Opt") is PdfArray opt
                    ? opt.Elements.Select(Resolve).Select(o => o is PdfString os ? os.Value
                            : o is PdfArray oa && oa.Elements.Count > 0 && Resolve(oa.Elements[0]) is PdfString ns ? ns.Value : "")
                        .Where(o => o.Length > 0).ToArray()
                    : [];
                ff = new FormField(FieldType.Dropdown, name, options, false, "", "", true);
                if (target.Elements["/V"] is { } chosen) target.Elements[ValueKey] = chosen;
                target.Elements.Remove("/V");
                // The selected indexes go together with the value, and the default is parked under
                // DefaultKey; FillForeignFields writes /I and /DV again.
                target.Elements.Remove("/I");
                if (target.Elements[DefaultKey] == null && target.Elements["/DV"] is { } dv)
                {
                    target.Elements[DefaultKey] = dv;
                    target.Elements.Remove("/DV");
                }
                widget.Elements.Remove("/AP");
                break;
            // Push buttons, and buttons with no on state in /AP /N, are not loaded. The export
            // value is that on state without its slash.
            case "/Btn" when (flags & FlagPushButton) == 0 && OnState(widget) is { } on:
                ff = new FormField((flags & FlagRadio) != 0 ? FieldType.Radio : FieldType.Checkbox, name, [], false, on.TrimStart('/'), "", true);
                value = widget.Elements.GetName("/AS") == on ? "Yes" : "";
                // The widget and its field are switched off in the file; FillForeignFields sets
                // /AS and /V again from the markup's Yes or empty text.
                widget.Elements.SetName("/AS", "/Off");
                target.Elements.SetName("/V", "/Off");
                break;
            default: return null;
        }

        // The widget's /Rect goes back through the inverse of the page's view matrix, so the field
        // lands where it shows in the rotated view.
        var annots = ((PdfDictionary)page).Elements.GetRectangle("/CropBox");
        if (annots.IsZero) annots = page.MediaBox;
        var inverse = ViewToUser(annots, page.Rotate).Invert();
        var brect = widget.Elements.GetRectangle("/Rect");
        var b = new Rect(new Point(brect.X1, brect.Y1).Transform(inverse),
            new Point(brect.X2, brect.Y2).Transform(inverse)).Normalize();
        var fs = FontSize(widget);
        // A size from /DA wins. Otherwise multiline fields get 10, and single-line ones 0.6 of the
        // box height kept between 6 and 12: height 30 gives 12, 15 gives 9 and 8 gives 6.
        double fontSize = fs > 0 ? fs : ff.Type == FieldType.MultilineText ? 10 : Math.Clamp(b.Height * 0.6, 6, 12);
        // Foreign fields become black field markups 0.75 wide, with no fill, the standard font and
        // a solid line.
        return new Markup(id, MarkupKind.Field, b.TopLeft, b.BottomRight, Colors.Black, 0.75, value, fontSize, null, null,
            FillStyle.None, 8, MarkupFont.Standard, null, MarkupStatus.None, LineEnd.ClosedArrow, 0, null, ff, false, null, LineType.Solid);
    }

    /// <summary>Writes the values filled into another app's fields back into them.</summary>
    static void FillForeignFields(PdfDocument doc, PdfPage page, List<Markup> filled, Matrix toUser)
    {
        // Nothing happens when there are no filled markups or the page has no annotations.
        if (filled.Count == 0 || ((PdfDictionary)page).Elements.GetArray("/Annots") is not { } annots) return;
        // AcroForm makes sure /Helv and /ZaDb exist for the faces written below.
        var acro = AcroForm(doc);
        // An XFA form would be shown in place of the fields filled here.
        acro.Elements.Remove("/XFA");
        // /NeedAppearances asks viewers to rebuild field faces from the values.
        acro.Elements["/NeedAppearances"] = new PdfBoolean(true);
        foreach (var item in annots.Elements)
        {
            if (Resolve(item) is not PdfDictionary widget || widget.Elements.GetName("/Subtype") != "/Widget") continue;
            // Widgets carrying Key are the program's own and were written by BuildField.
            if (widget.Elements.GetString(Key)?.Length > 0) continue;
            var name = QualifiedName(widget);
            var r = widget.Elements.GetRectangle("/Rect");
            var centre = new Point((r.X1 + r.X2) / 2, (r.Y1 + r.Y2) / 2);
            // Several widgets can share a name, so each widget takes the same-named markup whose
            // centre, mapped to PDF space, is nearest its own by horizontal plus vertical
            // distance. A widget with no same-named markup is left alone.
            if (filled.Where(f => f.Field!.Name == name)
                .MinBy(f => { var c = new Rect(f.A, f.B).Normalize().Center.Transform(toUser); return Math.Abs(c.X - centre.X) + Math.Abs(c.Y - centre.Y); }) is not { } m) continue;
            var target = FieldOf(widget);
            if (m.Field!.Type is FieldType.Radio or FieldType.Checkbox)
            {
                // The on state is the export name stored by ForeignField. Turning a button on sets
                // the field's value; turning it off clears /V only when the value was this
                // button's, so another button of the group keeps its choice.
                var on = "/" + m.Field.Export;
                var spends = m.Text == "Yes";
                widget.Elements.SetName("/AS", spends ? on : "/Off");
                if (spends) target.Elements.SetName("/V", on);
                else if (target.Elements.GetName("/V") == on) target.Elements.SetName("/V", "/Off");
            }
            else
            {
                // Text is stored in PDFDocEncoding unless some character lies above 0xFF, in which
                // case Unicode is used. The parked value is dropped because /V is set again.
                target.Elements["/V"] = new PdfString(m.Text, m.Text.Any(c => c > 0xFF) ? PdfStringEncoding.Unicode : PdfStringEncoding.PDFDocEncoding);
                target.Elements.Remove(ValueKey);
                // A dropdown whose value is one of its options gets /I with that index; otherwise
                // /I is removed. The default parked by ForeignField moves back to /DV.
                var index = m.Field.Type == FieldType.Dropdown ? Array.IndexOf(m.Field.Options, m.Text) : -1;
                if (index >= 0) { var iArray = new PdfArray(doc); iArray.Elements.Add(new PdfInteger(index)); target.Elements["/I"] = iArray; }
                else target.Elements.Remove("/I");
                if (target.Elements[DefaultKey] is { } dv)
                {
                    target.Elements["/DV"] = dv;
                    target.Elements.Remove(DefaultKey);
                }
                // A face of our own for viewers that don't build one from /NeedAppearances.
                if (ForeignAppearance(doc, widget, m) is { } ap)
                    widget.Elements["/AP"] = new PdfDictionary(doc) { Elements = { ["/N"] = ap.Reference! } };
            }
        }
    }

    /// <summary>An appearance stream for a filled-in text or choice field of another app.</summary>
    static PdfDictionary? ForeignAppearance(PdfDocument doc, PdfDictionary widget, Markup m)
    {
        // A rotated widget is left to the viewer to draw.
        if (widget.Elements.GetDictionary("/MK")?.Elements.GetInteger("/R") is { } r && r != 0)
            return null;
        // The face is drawn in the widget's own space, with origin at its lower-left and y up,
        // since the form gets no /Matrix.
        var rect = widget.Elements.GetRectangle("/Rect");
        var w = Math.Abs(rect.X2 - rect.X1);
        var h = Math.Abs(rect.Y2 - rect.Y1);
        // A size of zero or less becomes 10, as in BuildField.
        var size = m.FontSize > 0 ? m.FontSize : 10;
        // The text goes inside /Tx marked content and is clipped 1 point in from each edge.
        var ops = new StringBuilder($"/Tx BMC q 1 1 {F(w - 2)} {F(h - 2)} re W n\n");
        if (m.Text.Length > 0)
        {
            var multiline = m.Field!.Type == FieldType.MultilineText;
            var lines = multiline ? Wrap(m.Text, size, w - 4) : [m.Text.Replace('\n', ' ')];
            var top = multiline ? h - 2 - 0.905 * size : h / 2 - 0.35 * size;
            ops.Append($"BT /Helv {F(size)} Tf 0 g\n");
            for (var i = 0; i < lines.Count; i++)
                ops.Append($"1 0 0 1 2 {F(top - i * size * 1.15)} Tm ({Escape(lines[i])}) Tj\n");
            ops.Append("ET\n");
        }
        ops.Append("Q EMC\n");
        var annot = new PdfDictionary(doc);
        doc.Internals.AddObject(annot);
        annot.Elements.SetName("/Type", "/XObject");
        annot.Elements.SetName("/Subtype", "/Form");
        annot.Elements["/BBox"] = Numbers(doc, 0, 0, w, h);
        var fields = new PdfDictionary(doc);
        fields.Elements["/Font"] = FormFonts(doc);
        annot.Elements["/Resources"] = fields;
        annot.CreateStream(Encoding.Latin1.GetBytes(ops.ToString()));
        return annot;
    }

    /// <summary>Takes the program's key off every widget, so its fields stay in the file as plain form fields.</summary>
    /// <param name="doc">The document to modify.</param>
    public static void DisownFields(PdfDocument doc)
    {
        // Visits every widget on every page, whether or not it carries the key.
        for (var n = 0; n < doc.PageCount; n++)
        {
            var annots = ((PdfDictionary)doc.Pages[n]).Elements.GetArray("/Annots");
            if (annots == null) continue;
            foreach (var item in annots.Elements)
            {
                if (Resolve(item) is not PdfDictionary widget || widget.Elements.GetName("/Subtype") != "/Widget") continue;
                // With the key gone, from the widget and from a radio button's group field, a later
                // Strip reads these as other apps' fields and leaves them in the file.
                widget.Elements.Remove(Key);
                widget.Elements.GetDictionary("/Parent")?.Elements.Remove(Key);
            }
        }
    }

    /// <summary>
    /// Follows one reference to its object; direct items come back as they are.
    /// </summary>
    static PdfItem Resolve(PdfItem item) => (item as PdfReference)?.Value ?? item;

    /// <summary>The entry as the widget or the nearest of its parent fields sets it.</summary>
    static PdfItem? Inherited(PdfDictionary widget, string key)
    {
        // A widget leaves out what its field and the field's parents already set.
        var depth = 0;
        // Stops at the first dictionary that has the key, and gives up after 32 levels so a loop
        // in /Parent can't hang.
        for (var d = widget; d != null && depth < 32; d = d.Elements.GetDictionary("/Parent"), depth++)
            if (d.Elements.ContainsKey(key)) return Resolve(d.Elements[key]!);
        return null;
    }

    static PdfDictionary FieldOf(PdfDictionary widget)
    {
        // A widget without /T but with a parent is a kid of that field; otherwise widget and field
        // are one dictionary.
        if (!widget.Elements.ContainsKey("/T") && widget.Elements.GetDictionary("/Parent") is { } parent)
            return parent;
        return widget;
    }

    static string QualifiedName(PdfDictionary widget)
    {
        var parts = new List<string>();
        var depth = 0;
        // Joins the /T parts from the top field down with dots, so a parent named address over a
        // child named city gives address.city. Levels without a name are skipped, and at most 32
        // levels are read.
        for (var d = widget; d != null && depth < 32; d = d.Elements.GetDictionary("/Parent"), depth++)
        {
            var part = d.Elements.GetString("/T");
            if (part is { Length: > 0 }) parts.Insert(0, part);
        }
        return string.Join('.', parts);
    }

    static string? OnState(PdfDictionary widget)
    {
        var ap = widget.Elements.GetDictionary("/AP");
        if (ap?.Elements.GetDictionary("/N") is not { } n) return null;
        // The first normal appearance name other than /Off, or null when the widget has no /AP /N
        // dictionary or has only an /Off face.
        return n.Elements.Keys.FirstOrDefault(k => k != "/Off");
    }

    static double FontSize(PdfDictionary widget)
    {
        var da = Inherited(widget, "/DA") is PdfString ds ? ds.Value : "";
        // Takes the number before the first Tf in the inherited /DA, so "/Helv 9 Tf 0 g" gives 9.
        // A missing /DA, no match or an auto size of 0 all give 0, which callers treat as no size.
        var m = Regex.Match(da, @"([\d.]+)\s+Tf");
        return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size : 0;
    }

    // --- AcroForm plumbing -----------------------------------------------

    /// <summary>Lists the top field of every widget in the document's field tree.</summary>
    public static void RebuildAcroForm(PdfDocument doc)
    {
        // Walks every page's widgets up their parent chains and appends each distinct top field to
        // /Fields once per call.
        var top = new List<PdfDictionary>();
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        for (var n = 0; n < doc.PageCount; n++)
        {
            if (((PdfDictionary)doc.Pages[n]).Elements.GetArray("/Annots") is not { } annots) continue;
            foreach (var item in annots.Elements)
            {
                if (((item as PdfReference)?.Value ?? item) is not PdfDictionary widget || widget.Elements.GetName("/Subtype") != "/Widget") continue;
                // The top of the widget's field chain is what belongs in /Fields.
                var root = widget;
                // Climbs at most 16 parents, so a loop in /Parent can't hang.
                for (var d = 0; d < 16 && root.Elements.GetDictionary("/Parent") is { } ancestor; d++, root = ancestor) { }
                // The set compares by reference, so widgets sharing a top field add it once.
                if (seen.Add(root)) top.Add(root);
            }
        }
        // With no widgets, the form is neither touched nor created.
        if (top.Count == 0) return;
        var fields = AcroForm(doc).Elements.GetArray("/Fields")!;
        foreach (var f in top)
        {
            // A top field held directly in an annotation array is first made indirect, so /Fields
            // can refer to it.
            if (f.Reference == null) doc.Internals.AddObject(f);
            fields.Elements.Add(f.Reference!);
        }
    }
}
