/*
 * Hosts the OWIN Web API on HTTP port 12190 and HTTPS port 12199 on a dedicated long-running
 * thread, which blocks until Stop clears the host handle. A continuation runs when that thread
 * ends and clears the state. If startup threw, the continuation calls Start again after 30
 * seconds.
 */
using Microsoft.Owin.Hosting;
using GateKeeper.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace GateKeeper.Core.HTTPServer
{
  public class HTTPServer
  {
    private const int HTTP_PORT = 12190;
    private const int HTTPS_PORT = 12199;
    private const int ResetServerMillisecondsDelay = 30 * 1000;

    private IDisposable serverDisposable;
    private Task serverTask;

    public HTTPServer()
    {
    }

    public void Start()
    {
      if (serverTask != null)
        return;

      Log.Information("Starting UI server...");

      // Use LongRunning thread to ensure starting Server is hosted there instead of the ThreadPool.
      serverTask = Task.Factory.StartNew(StartServer, TaskCreationOptions.LongRunning)
        .ContinueWith(ServerEnded);
    }

    private void ServerEnded(Task task)
    {
      // serverTask holds this continuation, so the ids match only when the server ended by itself;
      // after an explicit Stop the field is already null and Stop does not run a second time.
      if (serverTask != null && serverTask.Id == Task.CurrentId)
        Stop();

      Log.Information("UI server stopped");

      // wait several seconds and try to start server again
      if (task.Status == TaskStatus.Faulted)
        Task.Run(() => {
          // Start returns early while serverTask is set, so this retry relies on the Stop call
          // above having cleared it.
          Task.Delay(ResetServerMillisecondsDelay).ContinueWith(result => Start());
        });
    }

    private void StartServer()
    {
      if (serverDisposable != null)
        return;

      var options = new StartOptions();
      options.Urls.Add(string.Format("http://+:{0}", HTTP_PORT));
      options.Urls.Add(string.Format("https://+:{0}", HTTPS_PORT));

      try
      {
        serverDisposable = WebApp.Start<HTTPServerStartup>(options);
      }
      catch (System.Reflection.TargetInvocationException exp)
      {
        // Failures inside the startup class arrive wrapped, so the inner exception is logged;
        // rethrowing faults the task, which makes ServerEnded schedule a retry.
        Log.Error(exp.InnerException.ToString());
        throw;
      }
      catch (Exception exp)
      {
        Log.Error(exp, "Error starting UI server");
        throw;
      }

      // Wait for serverDisposable not to be Disposed
      while (serverDisposable != null)
        Thread.Sleep(100);
    }

    public void Stop()
    {
      try
      {
        serverDisposable?.Dispose();
        if (serverTask != null)
        {
          for (int i = 0; i < 10; i++)
          {
            if (serverTask.IsCanceled || serverTask.IsFaulted || serverTask.IsCompleted )
            {
              serverTask?.Dispose();
              return;
            }
          }
        }
      }
      finally
      {
        // Clearing the handle lets the polling loop in StartServer exit, and clearing the task
        // lets a later Start run again.
        serverDisposable = null;
        serverTask = null;
      }
    }

    public void Dispose()
    {
      Stop();
    }
  }
}
