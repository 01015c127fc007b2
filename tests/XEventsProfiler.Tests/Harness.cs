using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XEventsProfiler.Tests
{
    /// <summary>
    /// One window thread for all tests, as the program has one; forms are made and driven on it.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Never shown; Invoke on it is how the helpers below run delegates on the window thread,
        /// so it must exist before any Run.
        /// </summary>
        static Form _host;

        [DllImport("libX11")]
        static extern IntPtr XOpenDisplay(IntPtr name);

        static Ui()
        {
            // Now and then the X server of xvfb-run refused WinForms' first connection, which then
            // failed for the whole run; a connection opened here first, and kept open, avoids it.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // A null name makes Xlib use the display named in the DISPLAY variable; it retries
            // every 100 ms for up to 60 s before failing the test.
            while (XOpenDisplay(IntPtr.Zero) == IntPtr.Zero)
            {
                Assert.True(DateTime.UtcNow < deadline, "No X display");
                Thread.Sleep(100);
            }
            var ready = new ManualResetEventSlim();
            Form host = null;
            var thread = new Thread(() =>
            {
                host = new Form();
                // Reading Handle forces the window handle to be created on this thread; without
                // it, Invoke from another thread would fail because the control has no handle to
                // post to.
                host.Handle.ToString();
                ready.Set();
                // A message loop with no main form runs until the process ends; the thread is a
                // background one, so it does not keep the test process alive.
                Application.Run();
            });
            thread.IsBackground = true;
            // WinForms needs a single-threaded apartment for its controls and dialogs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks until the handle exists, so _host is usable when the constructor returns.
            ready.Wait();
            _host = host;
        }

        public static T Run<T>(Func<T> func)
        {
            // Invoke blocks until func has run on the window thread and hands back its boxed
            // result, cast here to T.
            return (T)_host.Invoke(func);
        }

        public static void Run(Action action)
        {
            _host.Invoke(action);
        }

        /// <summary>Polls on the window thread until the condition holds; fails after a deadline.</summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            // The condition is evaluated on the window thread, so it reads form state without
            // racing it, while the 50 ms sleep happens on the caller's thread and leaves the loop
            // free to process updates.
            while (!Run(condition))
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        public static T Get<T>(object owner, string field)
        {
            // Searches only the owner's runtime type for a non-public instance field, so a private
            // field declared in a base class is not found; a missing name gives null, and GetValue
            // then throws.
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void Call(object owner, string method, params object[] args)
        {
            // Runs on the caller's thread; callers that touch controls wrap it in Ui.Run.
            owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }

        public static DataTable Table(UltraGrid grid)
        {
            // Expects the grid to be bound to a DataSet whose first table holds the rows.
            return ((DataSet)grid.DataSource).Tables[0];
        }

        public static List<string> Column(UltraGrid grid, string column)
        {
            // Takes a snapshot of one column as strings on the window thread; ToString turns a
            // DBNull cell into an empty string.
            return Run(() => Table(grid).Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToList());
        }
    }

    /// <summary>The SQL Server stand-in, started on 127.0.0.1 with a free port.</summary>
    sealed class Server : IDisposable
    {
        public const string Login = "sa";
        public const string Password = "secret";
        public readonly int Port;
        public readonly List<string> Statements = new List<string>();
        private readonly Process _process;

        public Server(string version = "12.0.2000", string permissions = "ALTER ANY EVENT SESSION,VIEW SERVER STATE")
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe");
            var info = new ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} --login {2} --password {3} --version {4} --permissions \"{5}\"",
                exe, Port, Login, Password, version, permissions))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            _process = Process.Start(info);
            // Subscribed before BeginOutputReadLine, so no early line is lost.
            _process.OutputDataReceived += (sender, e) => { lock (Statements) { Statements.Add(e.Data); } };
            _process.BeginOutputReadLine();
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", Port)) { }
                    break;
                }
                catch (SocketException)
                {
                    Assert.True(DateTime.UtcNow < deadline && !_process.HasExited, "The server stand-in did not start");
                    Thread.Sleep(100);
                }
            }
        }

        public string ConnectionString(string password = Password)
        {
            return DataAccess.GetConnectionString(SessionInfo.SQL_AUTHENTICATION, Login, password, "127.0.0.1," + Port, "master", 15);
        }

        public void Dispose()
        {
            // Dispose may run twice, as in LostServerGivesErrorRow followed by TraceTests.Dispose;
            // Kill throws on a process that has exited, while WaitForExit returns at once.
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            _process.WaitForExit();
        }
    }
}
