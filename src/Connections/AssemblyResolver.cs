/*
 * Finds and loads assemblies for the server from directories built from the paths in ServerConfig,
 * and keeps each loaded assembly in a cache keyed by name. The static constructor builds the
 * search list once, so ServerConfig.InitializePaths has to run before AssemblyResolver is first
 * touched. ResolveAssembly checks the cache first, then searches the list under a lock for that
 * name. LoadEmbeddedAssemblies fills the same cache from resources inside a given assembly, so
 * ResolveAssembly returns those names without searching the disk. ServerConfig also holds the
 * request handler registered for the server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using NativePlatform;

namespace Connections {
        /// <summary>
        /// 全局应用程序集加载
        /// </summary>
        internal static class AssemblyResolver {
            /// <summary>
            /// One lock object for each assembly name being resolved right now; the entry is
            /// removed once that resolution finishes, so the dictionary only holds names still in
            /// progress.
            /// </summary>
            private static readonly
                ConcurrentDictionary<string, object>
                locks = new
                    ConcurrentDictionary<string, object>((IEqualityComparer<string>)StringComparer.Ordinal);
            /// <summary>
            /// Cache of resolved assemblies keyed by simple name, compared ordinally so case
            /// matters. Only successful loads are stored, so a name that was not found is searched
            /// again on its next request.
            /// </summary>
            private static readonly
                ConcurrentDictionary<string, Assembly> loaded =
                    new
                        ConcurrentDictionary<string, Assembly>((IEqualityComparer<string>)StringComparer.Ordinal);
            /// <summary>
            /// Directories searched in order for '&lt;name&gt;.dll', where the first match wins.
            /// Only the static constructor writes it.
            /// </summary>
            private static string[] searchPaths;

            /// <summary>
            /// Builds the search order: the web root's bin folder, then root/lib, then the
            /// immediate subfolders of each, and the root last. 'Bin' is tried only when 'bin' is
            /// absent, which matters on case-sensitive file systems. For example, with webroot/bin,
            /// root/lib and root/lib/x present, the list is [webroot/bin, root/lib, root/lib/x,
            /// root].
            /// </summary>
            static AssemblyResolver() {
                List<string> stringList = new List<string>();
                string str1 = Path.Combine(ServerConfig.GetWebRootPath(), "bin");
                if (!Directory.Exists(str1)) {
                    string str2 = Path.Combine(ServerConfig.GetWebRootPath(), "Bin");
                    if (Directory.Exists(str2))
                        stringList.Add(str2);
                } else
                    stringList.Add(str1);

                string rootPath = ServerConfig.GetRootPath();
                if (!string.IsNullOrEmpty(rootPath)) {
                    string path = Path.Combine(rootPath, "lib");
                    if (Directory.Exists(path))
                        stringList.Add(path);
                }

                if (stringList.Count > 0) {
                    // Iterates a snapshot so subfolders can be appended during the loop; the new
                    // entries are not revisited, so only one level is added. A folder that cannot
                    // be listed is skipped.
                    foreach (string path in stringList.ToArray()) {
                        try {
                            string[] directories = Directory.GetDirectories(path);
                            if (directories != null && directories.Length != 0)
                                stringList.AddRange((IEnumerable<string>)directories);
                        } catch {
                        }
                    }
                }

                // Added without a check, after every bin and lib entry, so the root is the last
                // place searched.
                stringList.Add(ServerConfig.GetRootPath());
                AssemblyResolver.searchPaths = stringList.ToArray();
            }

            /// <summary>
            /// Double-checked lookup. The cache hit without a lock covers the common case, and the
            /// second check inside the per-name lock stops two threads that missed together from
            /// loading the same file twice. Returns null when no search path holds the file.
            /// </summary>
            public static Assembly ResolveAssembly(AssemblyName assemblyName) {
                string name = assemblyName.Name;
                Assembly assembly;
                if (AssemblyResolver.loaded.TryGetValue(name, out assembly))
                    return assembly;
                object orAdd = AssemblyResolver.locks.GetOrAdd(name, new object());
                try {
                    lock (orAdd) {
                        if (AssemblyResolver.loaded.TryGetValue(name, out assembly))
                            return assembly;
                        assembly = AssemblyResolver.ResolveByName(name);
                        if (assembly != (Assembly)null)
                            AssemblyResolver.loaded[name] = assembly;
                    }
                } finally {
                    // Drops the lock entry whether the load succeeded, returned null or threw.
                    AssemblyResolver.locks.TryRemove(name, out orAdd);
                }

                return assembly;
            }

            /// <summary>
            /// Probes each search path for name + '.dll' in order and loads the first file that
            /// exists. Returns null if the list was never built or nothing matches. Neither reads
            /// nor updates the cache.
            /// </summary>
            public static Assembly ResolveByName(string name) {
                if (AssemblyResolver.searchPaths == null)
                    return (Assembly)null;
                foreach (string path1 in AssemblyResolver.searchPaths) {
                    string path = Path.Combine(path1, name + ".dll");
                    if (File.Exists(path))
                        return AssemblyResolver.LoadFromFile(path);
                }

                return (Assembly)null;
            }

            public static Assembly LoadFromFile(string path) {
                // Loads the file itself; loading by name would raise AssemblyResolve again.
                return Assembly.LoadFrom(path);
            }

            /// <summary>
            /// Loads only resources whose names start with 'AssemblyNeutral/' and end with '.dll'.
            /// The cache key is the file name without extension, so 'AssemblyNeutral/Foo.Bar.dll'
            /// is stored as 'Foo.Bar'. Names already cached are skipped, so an assembly resolved
            /// earlier keeps its entry.
            /// </summary>
            public static void LoadEmbeddedAssemblies(Assembly assembly) {
                foreach (string manifestResourceName in assembly.GetManifestResourceNames()) {
                    if (!string.IsNullOrEmpty(manifestResourceName) &&
                        manifestResourceName.StartsWith("AssemblyNeutral/") &&
                        manifestResourceName.EndsWith(".dll")) {
                        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(manifestResourceName);
                        if (!string.IsNullOrEmpty(fileNameWithoutExtension) &&
                            !AssemblyResolver.loaded.ContainsKey(fileNameWithoutExtension)) {
                            Assembly fromStream;
                            using (Stream resourceStream = assembly.GetManifestResourceStream(manifestResourceName))
                                fromStream = AssemblyResolver.LoadFromStreams(resourceStream, (Stream)null);
                            AssemblyResolver.loaded[fileNameWithoutExtension] = fromStream;
                        }
                    }
                }
            }

            /// <summary>
            /// Loads from in-memory bytes into the current AppDomain; symbolStream is optional, and
            /// its bytes are passed along only when it is given.
            /// </summary>
            public static Assembly LoadFromStreams(Stream assemblyStream, Stream symbolStream) {
                byte[] assemblyData = AssemblyResolver.ReadAllBytes(assemblyStream);
                byte[] assemblySymbols = (byte[])null;
                if (symbolStream != null)
                    assemblySymbols = AssemblyResolver.ReadAllBytes(symbolStream);
                return AppDomain.CurrentDomain.Load(assemblyData, assemblySymbols);
            }

            /// <summary>
            /// A MemoryStream returns its whole contents regardless of position; any other stream
            /// is copied from its current position to the end.
            /// </summary>
            private static byte[] ReadAllBytes(Stream stream) {
                if (stream is MemoryStream memoryStream)
                    return memoryStream.ToArray();
                using (MemoryStream destination = new MemoryStream()) {
                    stream.CopyTo((Stream)destination);
                    return destination.ToArray();
                }
            }
        }

        /// <summary>
        /// static Funcs
        /// </summary>
        internal static class ServerConfig {
            /// <summary>
            /// Root and web root are set only through InitializePaths and are null until then.
            /// </summary>
            private static string rootPath;
            private static string webRootPath;
            /// <summary>
            /// Null until RegisterRequestHandler is called; GetRequestHandler returns whatever was
            /// registered last.
            /// </summary>
            private static Func<IDictionary<string, object>, Task> requestHandler;
            public const string ServerIdentity = "Quarino/6.4.0";
            public const string ModuleVersion = "4.0.1";
            public static bool OwinOnly;

            public static string GetRootPath() {
                return ServerConfig.rootPath;
            }

            private static void SetRootPath(string path) {
                ServerConfig.rootPath = path;
            }

            public static string GetWebRootPath() {
                return ServerConfig.webRootPath;
            }

            private static void SetWebRootPath(string path) {
                ServerConfig.webRootPath = path;
            }

            public static Func<IDictionary<string, object>, Task> GetRequestHandler() {
                return ServerConfig.requestHandler;
            }

            private static void SetRequestHandler(
                Func<IDictionary<string, object>, Task> handler) {
                ServerConfig.requestHandler = handler;
            }

            internal static void RegisterRequestHandler(Func<IDictionary<string, object>, Task> handler) {
                ServerConfig.SetRequestHandler(handler);
            }

            /// <summary>
            /// Stores the root, then picks the web root. With no webRoot it prefers
            /// root/site/wwwroot and falls back to root/wwwroot when that folder is missing; the
            /// fallback itself is not checked for existence.
            /// </summary>
            public static void InitializePaths(string root, string webRoot) {
                ServerConfig.SetRootPath(root);
                bool isWindows = PlatformInfo.IsWindows();
                if (string.IsNullOrEmpty(webRoot)) {
                    ServerConfig.SetWebRootPath(Path.Combine(root, "site", "wwwroot"));
                    if (!Directory.Exists(ServerConfig.GetWebRootPath())) {
                        ServerConfig.SetWebRootPath(Path.Combine(root, "wwwroot"));
                        return;
                    }
                } else {
                    // Treats webRoot as relative unless it starts with '/' on non-Windows, or has
                    // a drive colon as its second character on Windows. A relative path is joined
                    // to the root and normalized, so 'public' under root '/srv/app' becomes
                    // '/srv/app/public'. webRoot is non-empty here, so index 0 is safe, and index
                    // 1 is read only when the length exceeds 1.
                    if (!isWindows && webRoot[0] != '/' || isWindows && (webRoot.Length == 1 || webRoot[1] != ':')) {
                        ServerConfig.SetWebRootPath(Path.GetFullPath(Path.Combine(ServerConfig.GetRootPath(), webRoot)));
                        return;
                    }

                    try {
                        // An absolute path is checked only by resolving its parent directory. A
                        // failure there becomes an IOException carrying the path; otherwise the
                        // path is stored unchanged.
                        string fullName = new DirectoryInfo(webRoot).Parent.FullName;
                    } catch {
                        throw new IOException(string.Format("Error. Path: {0}", (object)webRoot));
                    }

                    ServerConfig.SetWebRootPath(webRoot);
                }
            }
        }
}
