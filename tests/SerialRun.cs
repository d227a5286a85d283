using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Solvomex.ECR.Terminal.Tests
{
    /// <summary>
    /// Runs a blocking serial call on its own task, so that a call that hangs fails the test after
    /// a few seconds instead of blocking the run.
    /// </summary>
    internal static class SerialRun
    {
        private const int TimeoutMs = 10000;

        public static T Within<T>(Func<T> call)
        {
            Task<T> task = Task.Run(call);
            Assert.True(task.Wait(TimeoutMs), "The terminal call did not finish in time.");
            return task.Result;
        }

        /// <summary>
        /// The exception the call ends with, or null when it returns.
        /// </summary>
        public static Exception Failure(Action call)
        {
            Task task = Task.Run(call);
            try
            {
                Assert.True(task.Wait(TimeoutMs), "The terminal call did not finish in time.");
                return null;
            }
            catch (AggregateException e)
            {
                return e.InnerException;
            }
        }

        /// <summary>
        /// The stand-in reads the last bytes of a session after the library call has returned.
        /// </summary>
        public static void Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Open handles of this process on the given /dev/pts path.
        /// </summary>
        public static int Handles(string path)
        {
            int count = 0;
            foreach (string fd in Directory.GetFiles("/proc/self/fd"))
            {
                try
                {
                    if (new FileInfo(fd).LinkTarget == path)
                    {
                        count++;
                    }
                }
                catch (IOException)
                {
                }
            }
            return count;
        }
    }
}
