using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace Arch.Revit
{
  // Runs work on Revit's API thread through one external event.
  //
  // The rules:
  //   1. Every queued piece of work carries a Fail handler, so the awaiting task always gets an
  //      answer when a request cannot be delivered.
  //   2. After Execute runs, the queue is raised again if anything is still waiting. Anything
  //      that was enqueued while Execute was running, or that survived a raise Revit did not run,
  //      is therefore never abandoned; if that raise throws or is refused, it fails instead.
  //   3. A mark is taken at the start of Execute, so an item enqueued during the drain is carried
  //      over to the next raise instead of keeping this one busy.
  public sealed class RevitQueue : IExternalEventHandler
  {
    /// <summary>
    /// One queued call. Dropped marks an item whose task already failed because the raise threw or
    /// was refused; Execute skips it, so it never runs after its caller has seen an error.
    /// </summary>
    private sealed class Work
    {
      public Action<UIApplication> Run;
      public Action<Exception> Fail;
      public volatile bool Dropped;
    }

    private readonly Action<string> log;
    private readonly ConcurrentQueue<Work> work = new ConcurrentQueue<Work>();
    private ExternalEvent external;

    public RevitQueue(Action<string> log)
    {
      this.log = log ?? delegate { };
    }

    public void Attach()
    {
      if (external == null) external = ExternalEvent.Create(this);
    }

    public bool Attached { get { return external != null; } }

    public Task<T> Run<T>(Func<UIApplication, T> call)
    {
      // Continuations run asynchronously, so awaiting code does not resume inline on Revit's API
      // thread inside Execute.
      var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
      if (external == null) { done.SetException(new InvalidOperationException("Revit events are not available")); return done.Task; }

      var item = new Work
      {
        Run = app => { try { done.TrySetResult(call(app)); } catch (Exception e) { done.TrySetException(e); } },
        Fail = e => done.TrySetException(e)
      };
      work.Enqueue(item);

      ExternalEventRequest request;
      try { request = external.Raise(); }
      catch (Exception e)
      {
        // Raise can throw when Revit is closing; the item must not stay unanswered.
        item.Dropped = true;
        done.TrySetException(e);
        return done.Task;
      }
      // Denied / TimedOut: Revit will not run the callback. Fail now instead of at some later raise.
      if (request == ExternalEventRequest.Denied || request == ExternalEventRequest.TimedOut)
      {
        item.Dropped = true;
        done.TrySetException(new InvalidOperationException("Revit refused the request (" + request + ")"));
      }
      return done.Task;
    }

    public string GetName() { return "Arch"; }

    public void Execute(UIApplication app)
    {
      // Dropped items still count toward the mark, so one pass removes at most mark items,
      // runnable or not.
      int mark = work.Count;
      for (int done = 0; done < mark && work.TryDequeue(out Work item); done++)
      {
        if (item.Dropped) continue;
        try { item.Run(app); }
        catch (Exception e)
        {
          log("Arch: queued work failed (" + e.GetType().Name + ")");
          item.Fail(e);
        }
      }
      // Raise again only when work remains; otherwise an empty queue would keep Revit calling
      // Execute for nothing.
      if (work.IsEmpty) return;
      Exception refused = null;
      try
      {
        var request = external.Raise();
        if (request == ExternalEventRequest.Denied || request == ExternalEventRequest.TimedOut)
          refused = new InvalidOperationException("Revit refused the request (" + request + ")");
      }
      catch (Exception e) { log("Arch: raise failed (" + e.GetType().Name + ")"); refused = e; }
      // Revit will not run the callback again for a raise that threw or was refused, so what is
      // left fails now instead of waiting forever.
      while (refused != null && work.TryDequeue(out Work left))
        if (!left.Dropped) left.Fail(refused);
    }
  }
}
