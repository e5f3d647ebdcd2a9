/*
 * Connects WPF printing to async code. GetLayout reads the sheet size and printable area that a
 * queue reports for a ticket. WriteAsync wraps the writer's event-based asynchronous write in a
 * task that a cancellation token can stop.
 */
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;

namespace ManualCevirici.App;
public static class PdfPrinting{
 public static (Size Page,Rect Area) GetLayout(PrintQueue queue,PrintTicket? ticket){PrintCapabilities capabilities=queue.GetPrintCapabilities(ticket);PageImageableArea? imageable=capabilities.PageImageableArea;
  // Each dimension falls back from the printer's oriented size, to the ticket's media size, to a
  // fixed default.
  double width=capabilities.OrientedPageMediaWidth??ticket?.PageMediaSize?.Width??793.7,height=capabilities.OrientedPageMediaHeight??ticket?.PageMediaSize?.Height??1122.5;
  // If the printer reports no printable area, a 24-unit margin is assumed on each side, with width
  // and height never below 1.
  Size page=new(width,height);Rect area=imageable is null?new Rect(24,24,Math.Max(1,width-48),Math.Max(1,height-48)):new Rect(imageable.OriginWidth,imageable.OriginHeight,imageable.ExtentWidth,imageable.ExtentHeight);
  return (page,area);}
 /// <summary>
 /// The handler maps cancelled, failed and successful writes to the task's three outcomes. It also
 /// sets finished, so a cancellation that arrives later is skipped.
 /// </summary>
 public static async Task WriteAsync(XpsDocumentWriter writer,DocumentPaginator paginator,PrintTicket? ticket,CancellationToken token){token.ThrowIfCancellationRequested();var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);var dispatcher=System.Windows.Threading.Dispatcher.CurrentDispatcher;bool finished=false;WritingCompletedEventHandler handler=(_,e)=>{finished=true;if(e.Cancelled)completion.TrySetCanceled();else if(e.Error is not null)completion.TrySetException(e.Error);else completion.TrySetResult();};writer.WritingCompleted+=handler;
  // Cancellation is sent to the dispatcher captured on entry, and any exception from a late cancel
  // is ignored. The handler is detached whether the write succeeds or not.
  CancellationTokenRegistration registration=default;try{if(ticket is null)writer.WriteAsync(paginator);else writer.WriteAsync(paginator,ticket);registration=token.Register(()=>dispatcher.BeginInvoke(()=>{if(!finished)try{writer.CancelAsync();}catch(XpsSerializationException){}}));await completion.Task;}finally{registration.Dispose();writer.WritingCompleted-=handler;}} 
}
