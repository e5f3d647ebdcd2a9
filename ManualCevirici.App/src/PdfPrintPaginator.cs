/*
 * Turns a list of PDF files into one continuous printable document. The constructor records each
 * file's page count and its starting offset. Each page request maps the overall page number back
 * to one file, renders that page as an image and centers it within the usable area on a white
 * sheet. Cancellation is checked before every page and also passed into rendering. Progress is
 * reported after each page is drawn.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ManualCevirici.Core;

namespace ManualCevirici.App;
public sealed class PdfPrintPaginator:DocumentPaginator{
 readonly List<(string File,int Start,int Count)> parts=new();readonly CancellationToken token;readonly Action<int,int>? progress;Size pageSize;Rect printableArea;
 /// <summary>
 /// Empty input, or a paper size or usable area that is zero or negative, is rejected before any
 /// file is read.
 /// </summary>
 public PdfPrintPaginator(IReadOnlyList<string> files,Size size,Rect area,CancellationToken cancellation=default,Action<int,int>? onPage=null){if(files.Count==0||size.Width<=0|| size.Height<=0||area.IsEmpty||area.Width<=0||area.Height<=0)throw new ArgumentException("Yazdırılacak belge veya kâğıt alanı geçersiz.");
  // The usable area is clipped to the sheet. Offsets run on from file to file, so files of 3 and 5
  // pages start at 0 and 3 and give a PageCount of 8.
  pageSize=size;printableArea=Rect.Intersect(new Rect(size),area);if(printableArea.IsEmpty||printableArea.Width<=0||printableArea.Height<=0)throw new ArgumentException("Yazıcının kullanılabilir sayfa alanı bulunamadı.");token=cancellation;progress=onPage;int start=0;foreach(string p in files){int count=ProjectStore.Inspect(p).Pages;parts.Add((p,start,count));start+=count;}PageCount=start;}
 public override bool IsPageCountValid=>true;public override int PageCount{get;}
 public override Size PageSize{get=>pageSize;set{if(value.IsEmpty||!double.IsFinite(value.Width)||!double.IsFinite(value.Height)||value.Width<=0||value.Height<=0)throw new ArgumentException("Kâğıt boyutu geçersiz.");
   // The new sheet is intersected with the current usable area, so that area can only shrink.
   Rect area=Rect.Intersect(new Rect(value),printableArea);if(area.IsEmpty||area.Width<=0||area.Height<=0)throw new ArgumentException("Kâğıt yazdırma alanının dışında.");pageSize=value;printableArea=area;}}
 public override IDocumentPaginatorSource? Source=>null;
 public override DocumentPage GetPage(int pageNumber){token.ThrowIfCancellationRequested();if(pageNumber<0||pageNumber>=PageCount)return DocumentPage.Missing;
  // The longer side sets the resolution: 1056 units gives ceiling(1056/96*300)=3300, which lies
  // inside the 1000–4500 clamp. The page number within the file is passed one-based.
  var part=parts.First(p=>pageNumber>=p.Start&&pageNumber<p.Start+p.Count);int dpi=Math.Clamp((int)Math.Ceiling(Math.Max(pageSize.Width,pageSize.Height)/96*300),1000,4500);PdfRaster r=PdfRenderer.RenderPage(part.File,pageNumber-part.Start+1,dpi,token);var image=BitmapSource.Create(r.Width,r.Height,96,96,PixelFormats.Bgra32,null,r.Bgra,r.Width*4);image.Freeze();
  Rect target=Fit(new Size(r.Width,r.Height),printableArea);var visual=new DrawingVisual();using(DrawingContext c=visual.RenderOpen()){c.DrawRectangle(Brushes.White,null,new Rect(pageSize));c.DrawImage(image,target);}
  progress?.Invoke(pageNumber+1,PageCount);return new DocumentPage(visual,pageSize,new Rect(pageSize),target);}
 /// <summary>
 /// Takes the smaller ratio so the aspect ratio is kept: 2000×1000 placed in a 700×1000 area scales
 /// by 0.35 to 700×350 and sits 325 units lower.
 /// </summary>
 public static Rect Fit(Size image,Rect area){double scale=Math.Min(area.Width/image.Width,area.Height/image.Height);double w=image.Width*scale,h=image.Height*scale;return new Rect(area.X+(area.Width-w)/2,area.Y+(area.Height-h)/2,w,h);}
}
