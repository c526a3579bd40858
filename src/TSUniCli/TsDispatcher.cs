/*
 * Runs delegates on the thread that created a TsDispatcher, keeping one instance per thread in a
 * static dictionary. MakeDispatcher returns the cached instance or builds one, and the constructor
 * picks a target object by reflection: the WPF Dispatcher for the current thread, or else a hidden
 * Windows Forms form. Invoke calls the delegate directly on the owning thread, and from any other
 * thread calls the target's Invoke(Delegate, object[]) through reflection. Exceptions are logged
 * and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace TSUniCli
{
    public class TsDispatcher
    {


        private object dispatcher;
        private MethodInfo method;

        /// <summary>
        /// Field initializers run inside the constructor, so this records the thread that called
        /// MakeDispatcher, which is the thread the cache key refers to.
        /// </summary>
        Thread myThread = Thread.CurrentThread;

        private TsDispatcher() {
            object disp = MakeSystemDispatcher();
            if (disp == null)
                disp = MakeForm();


            // Falls back to the form when the dispatcher type has no public Invoke overload taking
            // exactly (Delegate, object[]).
            MethodInfo method = GetInvokeMethod(disp.GetType());
            if (method == null)
            {
                disp = MakeForm();
                method = GetInvokeMethod(disp.GetType());
            }

            this.dispatcher = disp;
            this.method = method;
        }

        private static object MakeSystemDispatcher()
        {
            TWLogging.ZalvaTra.Instance.Debug("Making dispatcher", TWLogging.LogLevel.INFO, true);
            object ret = null;

            // Returns null when WindowsBase cannot be found, which sends the constructor to the
            // form fallback.
            Assembly windows = Assembly.LoadWithPartialName("WindowsBase");

            if (windows == null)
                return null;

            Type disp = windows.GetType("System.Windows.Threading.Dispatcher", false);
            
            // CurrentDispatcher returns the dispatcher tied to the calling thread, so the result
            // belongs to the thread that built this instance.
            if (disp != null)
                ret = disp
                    .GetProperty("CurrentDispatcher")
                    .GetValue(null, null);
            TWLogging.ZalvaTra.Instance.Debug("result " + ret, TWLogging.LogLevel.INFO, true);
            return ret;
        }

        private static object MakeForm()
        {
            TWLogging.ZalvaTra.Instance.Debug("Making form", TWLogging.LogLevel.INFO, true);
            var form = new System.Windows.Forms.Form
            {
                Width = 1,
                Height = 1,
                StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                Location = new System.Drawing.Point(-100, -100),
                ShowInTaskbar = false
            };
            // Showing and then hiding the form creates its window handle on this thread, which
            // Control.Invoke needs before it can marshal calls; the 1x1 size and off-screen
            // location keep the brief show from being seen.
            form.Show();
            form.Hide();
            return form;
        }

        private static MethodInfo GetInvokeMethod(Type dispatcherType)
        {
            TWLogging.ZalvaTra.Instance.Debug("Getting Invoke for " + dispatcherType, TWLogging.LogLevel.INFO, true);
            return dispatcherType
                .GetMethod("Invoke",
                           new Type[] { 
                    typeof(Delegate),
                    typeof(object[]) });
        }

        /// <summary>
        /// Execute a method on the dispatcher
        /// </summary>
        /// <param name="deleg">The method to execute</param>
        /// <param name="args">The arguments to pass</param>
        public void Invoke(Delegate deleg, params object[] args)
        {
            
            TWLogging.ZalvaTra.Instance.Debug("TsDispatcher Invoke", TWLogging.LogLevel.INFO, true);
            try
            {
                // On the owning thread the delegate runs synchronously without going through the
                // dispatcher.
                if (Thread.CurrentThread.Equals(myThread))
                {
                    deleg.DynamicInvoke(args);
                    
                }
                else
                {
                    if (this.method == null)
                    {
                        TWLogging.ZalvaTra.Instance.Debug("TsDispatcher Invoke, method == null", TWLogging.LogLevel.INFO, true);
                    }

                    if (this.dispatcher == null)
                    {
                        TWLogging.ZalvaTra.Instance.Debug("TsDispatcher Invoke, dispatcher == null", TWLogging.LogLevel.INFO, true);
                    }

                    if (deleg == null)
                    {
                        TWLogging.ZalvaTra.Instance.Debug("TsDispatcher Invoke, deleg == null", TWLogging.LogLevel.INFO, true);
                    }

                    // The arguments are wrapped as one element so they bind to the object[]
                    // parameter instead of being spread across the reflected call's parameters.
                    method.Invoke(dispatcher,
                                  new object[] {
                            deleg,
                            args
                        });
                }
            }
            catch (Exception ex)
            {
                // Reflection and DynamicInvoke wrap exceptions thrown by the delegate in
                // TargetInvocationException, so the logged message usually belongs to that
                // wrapper.
                TWLogging.ZalvaTra.Instance.Debug("TsDispatcher Invoke, ex: " + ex.Message + ", Trace: " + ex.StackTrace, TWLogging.LogLevel.INFO, true);
                throw;
            }
        }

        static Dictionary<Thread, TsDispatcher> cache = new Dictionary<Thread,TsDispatcher>();

        public static TsDispatcher MakeDispatcher()
        {
            TsDispatcher dispatcher = null;
            // The lock keeps lookups and inserts from concurrent threads from corrupting the
            // shared dictionary; construction also happens inside it.
            lock (cache)
            {
                if (cache.TryGetValue(Thread.CurrentThread, out dispatcher))
                    return dispatcher;

                dispatcher = new TsDispatcher();

                cache[Thread.CurrentThread] = dispatcher;
            }

            return dispatcher;

        }
    }
}
