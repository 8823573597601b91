/*
 * Keeps a stack of event handlers for the whole process and runs them all when the app domain
 * unloads or the process exits. A static constructor creates the lock and the single instance.
 * That instance's private constructor hooks both shutdown events to SingletonDomainUnload.
 * AddHandler pushes handlers under the lock, and the shutdown pass holds the same lock while it
 * walks the stack, so adding a handler and running them never interleave. Handlers added last run
 * first, because Stack enumerates from the top.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime;

namespace CrtImplementationDetails
{
  internal class ModuleUninitializer : System.Collections.Stack
  {
    /// <summary>
    /// The only instance. The static constructor creates it, so it exists before any member of the
    /// class is first used.
    /// </summary>
    internal static ModuleUninitializer _ModuleUninitializer;
    private static object @lock;

    [System.Security.SecuritySafeCritical]
    internal void AddHandler(System.EventHandler handler)
    {
      bool flag = false;
      // Marks the following try as a constrained region. Monitor.Enter with the ref flag sets flag
      // only once the lock is taken, so the finally releases the lock only when it is held.
      System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
      try
      {
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        System.Threading.Monitor.Enter(@lock, ref flag);
        // Prepares the handler ahead of time so it can run from the constrained shutdown path.
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(handler);
        this.Push(handler);
      }
      finally
      {
        if (flag)
        {
          System.Threading.Monitor.Exit(@lock);
        }
      }
    }

    [System.Security.SecurityCritical]
    static ModuleUninitializer()
    {
      @lock = new object();
      _ModuleUninitializer = new ModuleUninitializer();
    }

    [System.Security.SecuritySafeCritical]
    private ModuleUninitializer()
    {
      System.EventHandler handler = new System.EventHandler(this.SingletonDomainUnload);
      System.AppDomain.CurrentDomain.DomainUnload += handler;
      System.AppDomain.CurrentDomain.ProcessExit += handler;
    }

    [PrePrepareMethod, System.Security.SecurityCritical]
    private void SingletonDomainUnload(object source, System.EventArgs arguments)
    {
      bool flag = false;
      System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
      try
      {
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        System.Threading.Monitor.Enter(@lock, ref flag);
        System.Collections.IEnumerator enumerator = this.GetEnumerator();
        try
        {
          while (enumerator.MoveNext())
          {
            ((System.EventHandler)enumerator.Current)(source, arguments);
          }
        }
        finally
        {
          System.IDisposable disposable = enumerator as System.IDisposable;
          if (disposable != null)
          {
            disposable.Dispose();
          }
        }
      }
      finally
      {
        if (flag)
        {
          System.Threading.Monitor.Exit(@lock);
        }
      }
    }
  }

  [Serializable]
  class OpenMPWithMultipleAppdomainsException : Exception
  {
    protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
#pragma warning disable 1591
    public OpenMPWithMultipleAppdomainsException() { }
#pragma warning restore 1591
  }
}
