/*
 * Runs one HTTP listener per process, driven by static settings. Start resolves paths, registers
 * the OWIN entry delegate and hooks the runtime's error and assembly-loading events. It then
 * starts a background thread running RunServer and blocks until that thread reports that the
 * listener is bound. RunServer listens through IocpEngine on Windows, rejects Darwin, uses
 * IoHelpers elsewhere, prints a banner and then waits on stopEvent. Stop signals that event so the
 * thread can shut the IOCP engine down and end. Port, IpAddress and WebRoot are read during Start
 * and RunServer, so they must be set before Start.
 */
namespace TinyFox
{
    using global::Codes;
    using global::Connections;
    using global::NativePlatform;
    using global::Transport;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;


    public static class TinyFoxService
    {
        /// <summary>
        /// Set by the first Stop call and again when RunServer wakes; once true, Stop returns at
        /// once.
        /// </summary>
        private static bool stopping = false;
        private static int port = 8088;
        private static TyeIpAddress ipAddress = TyeIpAddress.Localhost;
        private static string webRoot = null;

        /// <summary>
        /// Created by RunServer just before it releases Start. Until then it is null, which is how
        /// Stop tells that the server is not running.
        /// </summary>
        private static AutoResetEvent stopEvent;

        public static bool OwinOnly
        {
            get { return ServerConfig.OwinOnly; }
            set { ServerConfig.OwinOnly = value; }
        }
        public static int Port
        {
            get { return port; }
            set { port = value; }
        }
        public static TyeIpAddress IpAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }
        public static string WebRoot
        {
            get { return webRoot; }
            set { webRoot = value; }
        }

        public static void Start(Func<IDictionary<string, object>, Task> owinMain)
        {
            if (owinMain == null)
            {
                throw new ArgumentException("在TinyFox的Start方法中，OwinMain参数不能为空");
            }

            // After this, WebRoot is replaced by the path ServerConfig reports, the same value
            // RunServer stores as .appPath and prints.
            ServerConfig.InitializePaths(GetBaseDirectory(), WebRoot);

            WebRoot = ServerConfig.GetWebRootPath();

            ServerConfig.RegisterRequestHandler(owinMain);

            // These handlers are attached before the server thread starts, so failures and
            // assembly loads during binding already go through them.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;

            TaskCompletionSource<bool> taskCompletionSource = new TaskCompletionSource<bool>();

            // IsBackground lets the process exit without waiting for this thread.
            new Thread(delegate(object state)
            {
                RunServer((TaskCompletionSource<bool>)state);

            })
            { IsBackground = true }.Start(taskCompletionSource);

            // Start returns only after RunServer calls SetResult, which happens after the listener
            // is bound and stopEvent exists.
            taskCompletionSource.Task.Wait();
        }
        /// <summary>
        /// Only the first call acts. It throws if Start has not been called, and a later call can
        /// still stop the server.
        /// </summary>
        public static void Stop()
        {
            if (stopping)
            {
                return;
            }

            if (stopEvent == null)
            {
                throw new Exception("TinyFox Not Running!");
            }

            stopping = true;

            stopEvent.Set();
        }

        private static void RunServer(TaskCompletionSource<bool> completion)
        {
            // IpAddress is cast to uint and turned into an IPv4 address string for the listen
            // call.
            string address = Ipv4Parser.ToAddressString((uint)IpAddress);

            // Accepted range is 1 to MaxPort (65535). Anything else, including 0 or negative values,
            // falls back to 8088.
            if ((Port < 1) || (Port > IPEndPoint.MaxPort))
            {
                Port = 8088;
            }

            // These values go into AppDomain data under the keys .appPath and .webServer, where
            // hosted code can read them with AppDomain.GetData.
            AppDomain.CurrentDomain.SetData(".appPath", ServerConfig.GetWebRootPath());
            AppDomain.CurrentDomain.SetData(".webServer", "TinyFox");

            if (PlatformInfo.IsWindows())
            {
                // Both listen paths pass each accepted connection to OwinAppBuilder.Accept. Port
                // was limited to 1 to 65535 above, so it fits the ushort cast.
                IocpEngine.Listen(address, (ushort)Port, OwinAppBuilder.Accept);
            }
            else if (PlatformInfo.IsDarwin())
            {
                throw new Exception("目前不支持Windows或Linux之外的操作系统");
            }
            else
            {
                IoHelpers.Listen(address, (ushort)Port, OwinAppBuilder.Accept);
            }

            Console.WriteLine("========================================================================");
            Console.WriteLine(" Server Startup  ... ... OK.");
            Console.WriteLine("------------------------------------------------------------------------");
            Console.WriteLine(" Core Engine Version: {0}, Start time: {1}", "4.0.1", DateTime.Now.ToString("yyy-MM-dd HH:mm:ss"));
            Console.WriteLine(" Address Bind: {0}:{1}", address, Port);
            Console.WriteLine(" Html Root: {0}", ServerConfig.GetWebRootPath());
            Console.WriteLine("========================================================================");
            Console.WriteLine();

            // Unloading the domain or the process exiting calls Stop, which returns early if a
            // stop is already under way.
            AppDomain.CurrentDomain.DomainUnload += delegate(object sender, EventArgs e)
            {
                TinyFoxService.Stop();
            };

            Process.GetCurrentProcess().Exited += delegate(object sender, EventArgs e)
            {
                TinyFoxService.Stop();
            };

            // Made before Start returns, so that a Stop right after Start finds it.
            stopEvent = new AutoResetEvent(false);

            // Releases the thread blocked in Start, so all setup above must come before this line.
            completion.SetResult(true);

            // The thread stays here until Stop sets the event.
            stopEvent.WaitOne();


            stopping = true;

            if (PlatformInfo.IsWindows())
            {
                // Only the Windows IOCP engine is shut down explicitly; on other platforms the
                // thread simply ends here.
                IocpEngine.Shutdown();
            }
        }
        private static string GetProcessDirectory()
        {
            return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        }
        /// <summary>
        /// Tries the AppDomain base directory, then the thread's domain base directory, then the
        /// main module's folder, keeping the first that is not empty.
        /// </summary>
        private static string GetBaseDirectory()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory;

            if (string.IsNullOrEmpty(path))
            {
                path = Thread.GetDomain().BaseDirectory;
            }

            if (string.IsNullOrEmpty(path))
            {
                path = GetProcessDirectory();
            }

            // Removes any single or double quotes from both ends, so "/srv/app/" in quotes becomes
            // /srv/app/ before the trailing separator is handled.
            path = path?.Trim(new char[] { '\'', '"' });

            if (string.IsNullOrEmpty(path))
            {
                throw new Exception("TinyFox directory path is null.");
            }

            // Drops one trailing separator unless the path is only that separator: /srv/app/
            // becomes /srv/app, but / stays /.
            if ((path[path.Length - 1] == Path.DirectorySeparatorChar) && (path.Length > 1))
            {
                path = path.Substring(0, path.Length - 1);
            }

            return path;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            string newLine = Environment.NewLine;
            Exception error = (Exception)args.ExceptionObject;
            StringBuilder message = new StringBuilder();

            message.AppendFormat("==================== TinyFox Error Message ========================={0}", newLine);
            // The runtime raises the event with a null sender.
            message.AppendFormat("Sender: {0}, Sender TypeName: {1}" + newLine, sender?.ToString(), sender?.GetType().Name);
            // TargetSite may be null, hence the null-conditional access.
            message.AppendFormat("Exception Source: {0}, TargetSite Name: {1}" + newLine, error.Source, error.TargetSite?.Name);
            message.AppendFormat("Message is:{1}{0}{1}", error.Message, newLine);
            message.AppendFormat("StackTrace is:{1}{0}{1}", error.StackTrace, newLine);
            message.AppendFormat("IsTerminating: {0}" + newLine, args.IsTerminating);
            message.AppendFormat(newLine);

            // The handler only logs; whether the process ends is up to the runtime, as shown by
            // IsTerminating.
            Console.WriteLine(message.ToString());
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
        {
            if (!args.Observed)
            {
                // Marking the exception observed stops it from being escalated by the runtime
                // under a throw-on-unobserved policy, so it is only logged.
                args.SetObserved();
            }

            Console.WriteLine("DEBUG: TinyFox.TinyFoxService: TaskScheduler UnobservedTaskException:{0}{1}", Environment.NewLine, args.Exception.ToString());
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            // Assemblies built at run time are skipped; every other assembly is passed to
            // AssemblyResolver.LoadEmbeddedAssemblies.
            if (args.LoadedAssembly.IsDynamic)
            {
                return;
            }

            AssemblyResolver.LoadEmbeddedAssemblies(args.LoadedAssembly);
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // ApplyPolicy returns the name after binding policy is applied. A changed name is
            // loaded directly, and an unchanged one goes to AssemblyResolver.
            string name = ((AppDomain)sender).ApplyPolicy(args.Name);
            Assembly assembly = null;

            try
            {
                if (name != args.Name)
                {
                    assembly = Assembly.Load(name);
                }
                else
                {
                    assembly = AssemblyResolver.ResolveAssembly(new AssemblyName(name));
                }
            }
            catch { assembly = null; }


            // Failures are logged unless the simple name, the text before the first comma,
            // contains ".resources". For example, a request for "App.resources, Culture=fr" that
            // fails is not printed.
            if ((assembly == null) && (name.Split(',')[0].LastIndexOf(".resources") < 0))
            {
                Console.WriteLine("*** Load Assembly Failed: {0}", args.Name);
            }

            return assembly;
        }
    }
}
