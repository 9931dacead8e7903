/*
 * Publish and subscribe hub that maps each message string to one multicast delegate in a
 * Hashtable. There are four overload families, for no argument, one argument, two arguments and an
 * argument array. Each family looks up the stored delegate cast to its own delegate type, combines
 * or removes handlers, and invokes the delegate on Emit. Handlers run synchronously on the
 * emitting thread, in the order they subscribed.
 */
using System;
using System.Collections;

namespace BattleTestUtility.Service
{
  internal class EventService : BaseService
  {
    public delegate void EmptyHandler();
    public delegate void Handler(params object[] args);
    public delegate void Handler<in T>(T arg);
    public delegate void Handler<in T1, in T2>(T1 arg1, T2 arg2);

    /// <summary>
    /// The table holds at most one delegate per message, so each message works with one handler
    /// signature at a time. A lookup with another delegate type finds nothing, and On then replaces
    /// the stored delegate.
    /// </summary>
    Hashtable _listeners = new Hashtable();

    public void On<T1, T2>(string message, Handler<T1, T2> action)
    {
      var listener = _listeners[message] as Handler<T1, T2>;
      if (listener != null)
      {
        // Delegate + returns a new combined delegate, so the table entry has to be reassigned.
        _listeners[message] = listener + action;
      }
      else
      {
        _listeners[message] = action;
      }
    }
    public void Remove<T1, T2>(string message, Handler<T1, T2> action)
    {
      var listener = _listeners[message] as Handler<T1, T2>;
      if (listener != null)
      {
        // Removing the last handler leaves null in the table, which later lookups treat as having
        // no listener.
        _listeners[message] = listener - action;
      }
    }
    public void Emit<T1, T2>(string message, T1 arg1, T2 arg2)
    {
      var listener = _listeners[message] as Handler<T1, T2>;
      if (listener != null)
      {
        listener(arg1, arg2);
      }
    }

    public void On<T>(string message, Handler<T> action)
    {
      var listener = _listeners[message] as Handler<T>;
      if (listener != null)
      {
        _listeners[message] = listener + action;
      }
      else
      {
        _listeners[message] = action;
      }
    }
    public void Remove<T>(string message, Handler<T> action)
    {
      var listener = _listeners[message] as Handler<T>;
      if (listener != null)
      {
        _listeners[message] = listener - action;
      }
    }
    public void Emit<T>(string message, T arg)
    {
      var listener = _listeners[message] as Handler<T>;
      if (listener != null)
      {
        // Only this one-argument Emit catches handler exceptions and writes them to the console.
        // An exception skips any handlers after it in the chain but does not reach the caller.
        try
        {
          listener(arg);
        }
        catch (Exception e)
        {
          Console.WriteLine(e.ToString());
        }
      }
    }

    public void On(string message, Handler action)
    {
      var listener = _listeners[message] as Handler;
      if (listener != null)
      {
        _listeners[message] = listener + action;
      }
      else
      {
        _listeners[message] = action;
      }
    }
    public void Remove(string message, Handler action)
    {
      var listener = _listeners[message] as Handler;
      if (listener != null)
      {
        _listeners[message] = listener - action;
      }
    }
    public void Emit(string message, params object[] args)
    {
      var listener = _listeners[message] as Handler;
      listener?.Invoke(args);
    }

    public void On(string message, EmptyHandler action)
    {
      var listener = _listeners[message] as EmptyHandler;
      if (listener != null)
      {
        _listeners[message] = listener + action;
      }
      else
      {
        _listeners[message] = action;
      }
    }
    public void Emit(string message)
    {
      var listener = _listeners[message] as EmptyHandler;
      listener?.Invoke();
    }
    public void Remove(string message, EmptyHandler action)
    {
      var listener = _listeners[message] as EmptyHandler;
      if (listener != null)
      {
        _listeners[message] = listener - action;
      }
    }

    public void Clear()
    {
      // The table is replaced rather than emptied, which drops every subscription at once.
      _listeners = new Hashtable();
    }
  }
}
