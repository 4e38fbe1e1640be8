using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VeldaNor
{
    public static class MessageLoopWorker
    {
        /// <summary>
        /// Runs worker on a new STA thread with its own Windows Forms message loop, so awaits
        /// inside worker resume on that thread. The thread is joined before this returns or
        /// rethrows.
        /// </summary>
        public static async Task<object> Run(Func<object[], Task<object>> worker, params object[] args)
        {
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                EventHandler idleHandler = null;
                idleHandler = async (s, e) =>
                {
                    // handle Application.Idle just once
                    Application.Idle -= idleHandler;

                    // return to the message loop
                    await Task.Yield();

                    // and continue asynchronously
                    // propogate the result or exception
                    try
                    {
                        var result = await worker(args);
                        // The result is set before ExitThread, so the caller is released even as
                        // the loop shuts down.
                        tcs.SetResult(result);
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }

                    // signal to exit the message loop
                    // Application.Run will exit at this point
                    Application.ExitThread();
                };

                // handle Application.Idle just once
                // to make sure we're inside the message loop
                // and SynchronizationContext has been correctly installed
                Application.Idle += idleHandler;
                // Blocks this thread until the idle handler calls ExitThread.
                Application.Run();
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            try { return await tcs.Task; }
            finally { thread.Join(); }
        }

    }
}
