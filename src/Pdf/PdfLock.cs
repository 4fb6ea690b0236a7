using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
namespace PdfTool.Pdf;
/// <summary>
/// Добавляет шифрование AES-256 с ограничениями на основе PDFsharp.
/// </summary>
public static class PdfLock
{
public static byte[] Apply(byte[] pdf, string password, LockOptions options)
{
using var doc =
password is null
? PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify)
: PdfReader.Open(new MemoryStream(pdf), password, PdfDocumentOpenMode.Modify);
if (options.Flatten)
for (var i = 0; i < doc.PageCount; i++)
Flatten(doc, doc.Pages[i]);
var sec = doc.SecuritySettings;
if (options.BlockEditing || options.OpenPassword is not null)
{
// Владелец — случайный, чтобы права реально действовали.
sec.OwnerPassword = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
// An empty user password lets the file open without a prompt while the permission flags still
// apply.
sec.UserPassword = options.OpenPassword ?? "";
sec.PermitPrint = true;
sec.PermitFullQualityPrint = true;
// Despite its name, true here means editing is allowed; every edit-related permission follows this
// single flag.
bool strict = !options.BlockEditing;
sec.PermitModifyDocument = strict;
sec.PermitExtractContent = strict;
sec.PermitAnnotations = strict;
sec.PermitFormsFill = true;
sec.PermitAssembleDocument = strict;
// V5 = AES-256.
doc.SecurityHandler.SetEncryptionToV5(encryptMetadata: true);
}
else
{
// Ничего не задано — сбросить возможное старое шифрование.
doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
}
using var stream = new MemoryStream();
doc.Save(stream, closeStream: false);
return stream.ToArray();
}
/// <summary>
/// Вшивает каждую аннотацию в содержимое страницы: внешний вид
/// рисуется поверх страницы, самой аннотации больше не остаётся. Ссылки
/// и поля формы объектами страницы остаются — по ним можно кликнуть и
/// ввести данные.
/// </summary>
static void Flatten(PdfDocument doc, PdfPage page)
{
var annots = Resolve(page.Elements["/Annots"]) as PdfArray;
if (annots is null || annots.Elements.Count == 0)
return;
var keep = new List<PdfItem>();
var keepSet = new HashSet<PdfDictionary>();
var pending = new List<(PdfItem item, PdfDictionary dict)>();
var content = new System.Text.StringBuilder();
PdfDictionary? xobjects = null;
PdfDictionary? states = null;
int number = 0;
foreach (PdfItem item in annots.Elements)
{
if (Resolve(item) is not PdfDictionary annot)
continue;
string subtype = annot.Elements.GetName("/Subtype");
if (subtype is "/Link" or "/Widget")
{
// Ссылки и поля формы остаются объектами страницы.
keep.Add(item);
keepSet.Add(annot);
continue;
}
if (subtype == "/Popup")
{
// Всплывающее окно имеет смысл только рядом со своей родительской аннотацией.
pending.Add((item, annot));
continue;
}
int flags = annot.Elements.GetInteger("/F");
// Bit 2 of /F is the Hidden flag; such annotations were never shown, so they are dropped rather
// than drawn or kept.
if ((flags & 0x02) != 0)
continue; // Hidden — на экране не было
if (Resolve(annot.Elements["/AP"]) is not PdfDictionary ap ||
Resolve(ap.Elements["/N"]) is not PdfDictionary normal ||
normal.Stream is null)
{
// Без внешнего вида рисовать нечего — аннотация остаётся.
keep.Add(item);
keepSet.Add(annot);
continue;
}
var rect = Normalise(annot.Elements.GetRectangle("/Rect"));
var box = Normalise(normal.Elements.GetRectangle("/BBox"));
// Матрица внешнего вида часто сдвигает фигуру относительно своего
// /BBox. Преобразуем четыре угла и берём их охват — иначе фигура
// оказывается рядом, но не там, где должна быть.
double[] m = Matrix(normal);
var sx = new double[4]; var sy = new double[4];
var corners = new[]
{
(box.X1, box.Y1), (box.X2, box.Y1), (box.X1, box.Y2), (box.X2, box.Y2)
};
for (int i = 0; i < 4; i++)
{
// Applies the form matrix [a b c d e f] as x' = a·x + c·y + e, y' = b·x + d·y + f; with matrix [2
// 0 0 2 10 0] the corner (5, 5) lands at (20, 10).
sx[i] = m[0] * corners[i].Item1 + m[2] * corners[i].Item2 + m[4];
sy[i] = m[1] * corners[i].Item1 + m[3] * corners[i].Item2 + m[5];
}
double minX = sx.Min(), minY = sy.Min();
double w = sx.Max() - minX, h = sy.Max() - minY;
// A zero-area appearance or /Rect would divide by zero in the scale factors below, so the
// annotation is dropped entirely.
if (w <= 0 || h <= 0 || rect.X2 <= rect.X1 || rect.Y2 <= rect.Y1)
continue;
// Внешний вид растягивается до всей области /Rect.
double fx = (rect.X2 - rect.X1) / w, fy = (rect.Y2 - rect.Y1) / h;
// The XObject entry needs an indirect reference, so an inline appearance stream is first
// registered as a document object.
if (normal.Reference is null)
doc.Internals.AddObject(normal);
if (xobjects is null)
{
var res = page.Resources;
xobjects = res.Elements.GetDictionary("/XObject");
if (xobjects is null)
{
xobjects = new PdfDictionary(doc);
res.Elements["/XObject"] = xobjects;
}
states = res.Elements.GetDictionary("/ExtGState");
if (states is null)
{
states = new PdfDictionary(doc);
res.Elements["/ExtGState"] = states;
}
}
// Pages may share one resources dictionary, so a name another page has taken is skipped.
string name;
do name = "/FlatAnnot" + number++; while (xobjects.Elements.ContainsKey(name));
xobjects.Elements[name] = normal.Reference!;
// /CA is missing on most annotations, so opacity defaults to fully opaque and no graphics state is
// added.
double alpha = annot.Elements.ContainsKey("/CA") ? annot.Elements.GetReal("/CA") : 1.0;
string gs = "";
if (alpha < 1)
{
var gstate = new PdfDictionary(doc);
gstate.Elements.SetName("/Type", "/ExtGState");
gstate.Elements["/CA"] = new PdfReal(alpha);
gstate.Elements["/ca"] = new PdfReal(alpha);
states!.Elements[name + "GS"] = gstate;
gs = name + "GS gs ";
}
// q/Q отделяет каждую аннотацию от остального содержимого страницы.
content.Append($"q {gs}{F(fx)} 0 0 {F(fy)} {F(rect.X1 - minX * fx)} {F(rect.Y1 - minY * fy)} cm {name} Do Q\n");
}
// Всплывающее окно стоит оставить, только если его хозяйка осталась.
foreach (var (item, dict) in pending)
{
// A popup whose parent was flattened or dropped would point at an annotation that no longer
// exists, so it is removed too.
var parent = Resolve(dict.Elements["/Parent"]) as PdfDictionary;
if (parent is not null && keepSet.Contains(parent))
keep.Add(item);
}
if (number > 0)
{
// Wrapping the existing content in q … Q restores the original graphics state, so a transform left
// open by the page cannot displace the drawn appearances.
var before = page.Contents.PrependContent();
before.CreateStream("q\n"u8.ToArray());
var after = page.Contents.AppendContent();
after.CreateStream(System.Text.Encoding.ASCII.GetBytes("Q\n" + content));
}
if (keep.Count == 0)
page.Elements.Remove("/Annots");
else
{
var array = new PdfArray(doc);
foreach (var a in keep)
array.Elements.Add(a);
page.Elements["/Annots"] = array;
}
}
/// <summary>
/// Матрица формы; при отсутствии записи или неверной длине — единичная.
/// </summary>
static double[] Matrix(PdfDictionary form)
{
return Resolve(form.Elements["/Matrix"]) is PdfArray { Elements: { Count: 6 } } m
? [.. Enumerable.Range(0, 6).Select(i => Resolve(m.Elements[i]) switch
{
PdfReal r => r.Value,
PdfInteger i2 => i2.Value,
_ => i == 0 || i == 3 ? 1.0 : 0.0
})]
: [1, 0, 0, 1, 0, 0];
}
static PdfRectangle Normalise(PdfRectangle r)
=> new(
new PdfSharp.Drawing.XPoint(Math.Min(r.X1, r.X2), Math.Min(r.Y1, r.Y2)),
new PdfSharp.Drawing.XPoint(Math.Max(r.X1, r.X2), Math.Max(r.Y1, r.Y2)));
static PdfItem? Resolve(PdfItem? item)
=> item is PdfReference r ? r.Value : item;
/// <summary>
/// Invariant culture keeps the decimal point a dot, since a comma would corrupt the content stream;
/// at most five decimals are written.
/// </summary>
static string F(double v) => v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
}
