using SkiaSharp;
namespace PdfTool.Pdf;

/// <summary>The metrics and program of one built in font, read from the TrueType file itself.</summary>
public sealed class FontInfo
{
	/// <summary>Which built in font this is.</summary>
	public required MarkupFont Font { get; init; }

	/// <summary>The name shown for the font.</summary>
	public required string Label { get; init; }

	/// <summary>The file it is read from, among the app's Fonts resources.</summary>
	public required string File { get; init; }

	/// <summary>The font's family name.</summary>
	public required string Family { get; init; }

	/// <summary>The name the font has in the page resources.</summary>
	public required string Resource { get; init; }

	/// <summary>The font's PostScript name.</summary>
	public required string PostScriptName { get; init; }

	/// <summary>The font program itself, embedded in the PDF.</summary>
	public byte[] Data { get => MarkupFonts.Read(File); }

	/// <summary>False for the standard font, which a PDF viewer has built in.</summary>
	public bool Embedded => Font != MarkupFont.Standard;

	/// <summary>How far the characters go above the baseline, as a fraction of the font size.</summary>
	public double Ascent { get; init; }

	/// <summary>How much space one line needs, as a fraction of the font size.</summary>
	public double LineHeight { get; init; }

	/// <summary>How far the characters go below the baseline, as a fraction of the font size.</summary>
	public double Descent { get; init; }

	/// <summary>The height of a capital letter, as a fraction of the font size.</summary>
	public double CapHeight { get; init; }

	/// <summary>The font's bounding box, in 1000ths of an em.</summary>
	public double[] BoundingBox { get; init; } = { 0, -200, 1000, 900 };

	/// <summary>The width of each character code from 32 to 255, in 1000ths of an em.</summary>
	public int[] Widths { get; init; } = Array.Empty<int>();
}

/// <summary>The built in fonts, with their widths and metrics read from the font files at run time.</summary>
public static class MarkupFonts
{
	/// <summary>The first character code, a space.</summary>
	public const int FirstCode = 32;

	/// <summary>The last character code, y umlaut.</summary>
	public const int LastCode = 255;

	/// <summary>The metrics of one font.</summary>
	public static FontInfo Get(MarkupFont font) => All.Value[(int)font];

	/// <summary>A font file's bytes, from the app's resources.</summary>
	internal static byte[] Read(string file)
	{
		using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream($"Fonts.{file}")
			?? throw new InvalidOperationException($"The font {file} is missing from the app.");
		using var copy = new MemoryStream();
		stream.CopyTo(copy);
		// The bytes are read again on each call, so each use of FontInfo.Data reads the resource
		// afresh.
		return copy.ToArray();
	}

	/// <summary>A font, with its widths and metrics measured from the font file.</summary>
	private static FontInfo Load(MarkupFont font, string label, string file, string family, string resource, string postScript)
	{
		// The bytes are copied into SKData so the typeface doesn't hold on to the array Read
		// returns.
		using var data = SKData.CreateCopy(Read(file));
		using var face = SKTypeface.FromData(data) ?? throw new InvalidOperationException($"The font {file} couldn't be read.");
		// At size 1000, measured advances come out directly in 1000ths of an em, the unit the
		// Widths array uses.
		using var sk = new SKFont(face, 1000, 1, 0);
		var metrics = sk.Metrics;

		var widths = new int[LastCode - FirstCode + 1];
		for (var code = FirstCode; code <= LastCode; ++code)
		{
			var character = CharFor((byte)code);
			// Codes WinAnsiEncoding leaves undefined get a width of 0, so they add nothing to a
			// line's width.
			widths[code - FirstCode] = character is null ? 0 : (int)Math.Round(sk.MeasureText(character.Value.ToString()));
		}

		// The standard font uses Helvetica's widths and metrics.
		if (font == MarkupFont.Standard)
		{
			// Only codes 32 to 126 are overwritten; codes 127 to 255 keep the widths measured from
			// the Liberation Sans file.
			for (var code = 0; code < HelveticaWidths.Length; ++code) widths[code] = HelveticaWidths[code];
			return new FontInfo { Font = font, Label = label, File = file, Family = family, Resource = resource, PostScriptName = postScript, Ascent = 0.905, LineHeight = 1.15, Descent = 0.212, CapHeight = 0.718, Widths = widths };
		}
		// SkiaSharp gives the ascent as a negative value above the baseline, so it is negated to
		// get a positive fraction of the font size.
		double ascent = -metrics.Ascent / 1000, descent = metrics.Descent / 1000;
		// The line height is the ascent plus the descent with 5% added, rounded to three places,
		// e.g. 0.9 and 0.2 give 1.155.
		return new FontInfo { Font = font, Label = label, File = file, Family = family, Resource = resource, PostScriptName = postScript, Ascent = ascent, Descent = descent, LineHeight = Math.Round((ascent + descent) * 1.05, 3), CapHeight = metrics.CapHeight > 0 ? metrics.CapHeight / 1000 : ascent * 0.7, BoundingBox = new double[] { metrics.XMin, -metrics.Bottom, metrics.XMax, -metrics.Top }, Widths = widths };
	}

	/// <summary>The character a WinAnsiEncoding code stands for, or null for the codes it leaves undefined.</summary>
	private static char? CharFor(byte code)
	{
		// Outside 128 to 159 the code is its own character; code 127 is returned as is, and its
		// width is whatever is measured for it.
		if (code is < 128 or > 159) return (char)code;
		var high = High[code - 128];
		return high == 0 ? null : high;
	}

	/// <summary>The WinAnsiEncoding byte of a character, a question mark where it has none.</summary>
	public static byte ToWinAnsi(char c)
	{
		// Printable ASCII and Latin-1 from 160 to 255 map one to one onto their code, so no lookup
		// is needed.
		if (c is >= (char)32 and <= (char)126 or >= (char)160 and <= (char)LastCode) return (byte)c;
		var high = Array.IndexOf(High, c);
		// Code 0 is checked because the zeros that fill the undefined slots of High would
		// otherwise match a NUL character.
		return high < 0 || c == 0 ? (byte)'?' : (byte)(128 + high);
	}

	/// <summary>A line's width, in points, for a font size of 1.</summary>
	public static double LineWidth(string line, MarkupFont font)
	{
		var widths = Get(font).Widths;
		var width = 0.0;
		// ToWinAnsi never returns a byte below 32, so the index always stays within 0 to 223, the
		// range of Widths.
		foreach (var c in line) width += widths[ToWinAnsi(c) - FirstCode];
		return width;
	}

	/// <summary>The fonts, loaded the first time one is needed.</summary>
	private static readonly Lazy<FontInfo[]> All = new(() => new[]
	{
		Load(MarkupFont.Standard, "Standard", "LiberationSans-Regular.ttf", "Liberation Sans", "Helv", "Helvetica"),
		Load(MarkupFont.Handwriting, "Handwriting", "ArchitectsDaughter-Regular.ttf", "Architects Daughter", "Hand", "ArchitectsDaughter-Regular"),
		Load(MarkupFont.Impact, "Impact", "Anton-Regular.ttf", "Anton", "Impc", "Anton-Regular")
	});

	/// <summary>The Windows-1252 characters of codes 128 to 159, zero where the code is undefined.</summary>
	private static readonly char[] High =
	{
		'€', '\0', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', '\0', 'Ž', '\0',
		'\0', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', '\0', 'ž', 'Ÿ'
	};

	/// <summary>Helvetica's widths for the codes 32 to 126, used for the standard font.</summary>
	private static readonly int[] HelveticaWidths =
	{
		278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
		556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
		1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
		667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
		333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
		556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584
	};
}
