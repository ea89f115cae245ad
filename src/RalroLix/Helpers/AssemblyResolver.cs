/*
 * Makes the add-in's managed and native libraries loadable from the folder that holds this
 * assembly. Initialize runs once per process: it hooks AssemblyResolve, adds the folder to the
 * native search path, preloads two native libraries and registers a DllImport resolver for this
 * assembly. Managed and native lookups both try three places in order: the folder itself, one
 * subfolder, then a three-level nested path. GetExecutingDirectory supplies that folder to all of
 * them. Each step swallows its own errors, so a failed step leaves resolution to the runtime's
 * default rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RalroLix.Helpers
{
    public static class AssemblyResolver
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// This flag is set even when setup throws part way through, so a failed setup is never
        /// retried.
        /// </summary>
        private static bool _initialized = false;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern System.IntPtr LoadLibrary(string lpFileName);
        /// <summary>
        /// The unlocked test keeps repeat calls cheap, and the locked test stops two threads from
        /// both registering handlers.
        /// </summary>
        public static void Initialize()
        {
            // Cheap fast path
            if (_initialized)
                return;

            lock (_lock)
            {
                if (_initialized)
                    return;

                try
                {
                    // Removing before adding keeps exactly one subscription even if the handler
                    // was already attached, because removing an absent handler does nothing.
                    AppDomain.CurrentDomain.AssemblyResolve -= OnResolveAssembly;
                    AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

                    // Preload native libraries from addin folder
                    string baseDir = GetExecutingDirectory();
                    // With no usable folder, only the managed handler is installed, and native
                    // preloading and the resolver are skipped.
                    if (!string.IsNullOrEmpty(baseDir) && Directory.Exists(baseDir))
                    {
                        // Add the addin folder to the native DLL search path
                        try { SetDllDirectory(baseDir); } catch { }

                        // Each preload tries the three candidate paths and stops at the first file
                        // that exists; a missing file is silently skipped.
                        TryPreload(baseDir, Resources2.Messages.jby());
                        TryPreload(baseDir, Resources2.Messages.fif());

                        try
                        {
                            // The resolver runs for DllImport calls made from this assembly. It
                            // handles only two library names and returns IntPtr.Zero for all
                            // others, which lets the runtime search as usual.
                            NativeLibrary.SetDllImportResolver(typeof(AssemblyResolver).Assembly,
                                (name, asm, path) =>
                                {
                                    if (string.Equals(name, Resources2.Messages.fif(), StringComparison.OrdinalIgnoreCase) ||
                                        string.Equals(name, Resources2.Messages.knf(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        string dir = GetExecutingDirectory();
                                        string[] candidates = new[]
                                        {
                                            Path.Combine(dir, Resources2.Messages.fif()),
                                            Path.Combine(dir, Resources2.Messages.jbz(), Resources2.Messages.fif()),
                                            Path.Combine(dir, Resources2.Messages.jca(), Resources2.Messages.jcb(), Resources2.Messages.jcc(), Resources2.Messages.fif())
                                        };
                                        foreach (string cand in candidates)
                                        {
                                            // A candidate that exists but fails to load is passed
                                            // over and the next one is tried; if none loads,
                                            // execution falls through to IntPtr.Zero.
                                            if (File.Exists(cand) && NativeLibrary.TryLoad(cand, out IntPtr handle))
                                                return handle;
                                        }
                                    }

                                    // Let default rules handle it
                                    return IntPtr.Zero;
                                });
                        }
                        catch { }
                    }
                }
                catch { }

                _initialized = true;
            }
        }

        /// <summary>
        /// Calls LoadLibrary on the first existing candidate and discards the handle; the library
        /// stays loaded in the process.
        /// </summary>
        private static void TryPreload(string baseDir, string fileName)
        {
            try
            {
                string[] candidates = new[]
                {
                    System.IO.Path.Combine(baseDir, fileName),
                    System.IO.Path.Combine(baseDir, Resources2.Messages.jbz(), fileName),
                    System.IO.Path.Combine(baseDir, Resources2.Messages.jca(), Resources2.Messages.jcb(), Resources2.Messages.jcc(), fileName)
                };

                foreach (string cand in candidates)
                {
                    if (System.IO.File.Exists(cand))
                    {
                        LoadLibrary(cand);
                        break;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Falls back in order: the assembly's Location, then its CodeBase URI turned into a local
        /// path, then the app domain's base directory. Location is empty for an assembly loaded
        /// from bytes, which is when the later fallbacks apply.
        /// </summary>
        public static string GetExecutingDirectory()
        {
            try
            {
                string loc = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(loc))
                    return Path.GetDirectoryName(loc);
            }
            catch { }

            try
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                if (!string.IsNullOrEmpty(codeBase))
                {
                    var uri = new Uri(codeBase);
                    return Path.GetDirectoryName(uri.LocalPath);
                }
            }
            catch { }

            return AppDomain.CurrentDomain.BaseDirectory;
        }
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                // Returning null from AssemblyResolve means this handler has no answer, so every
                // miss here ends in the runtime's normal load failure.
                if (string.IsNullOrEmpty(args.Name)) return null;

                // Reduces a full display name such as "Foo, Version=..., Culture=neutral" to
                // "Foo", so version and culture never affect which file is picked.
                string shortName = new AssemblyName(args.Name).Name;
                if (shortName.EndsWith(Resources2.Messages.jcd(), StringComparison.OrdinalIgnoreCase))
                    return null; // avoid recursion on resources

                // If some other component already loaded it, reuse that.
                if (string.Equals(shortName, Resources2.Messages.jce(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(shortName, Resources2.Messages.jcf(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(shortName, Resources2.Messages.jcg(), StringComparison.OrdinalIgnoreCase))
                {
                    // Only these three names are matched against already-loaded assemblies. Any
                    // other name goes straight to file probing, even if a copy is already loaded.
                    var already = AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => string.Equals(a.GetName().Name, shortName, StringComparison.OrdinalIgnoreCase));
                    if (already != null) return already;
                }

                string baseDir = AssemblyResolver.GetExecutingDirectory();
                if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir))
                    return null;

                // Probing mirrors the native candidates (folder, then subfolder, then nested
                // path), and the first existing file is loaded with LoadFrom.
                string candidate = Path.Combine(baseDir, shortName + Resources2.Messages.jch());
                if (File.Exists(candidate))
                    return Assembly.LoadFrom(candidate);

                string bundled = Path.Combine(baseDir, Resources2.Messages.jbz(), shortName + Resources2.Messages.jch());
                if (File.Exists(bundled))
                    return Assembly.LoadFrom(bundled);

                string nested = Path.Combine(baseDir, Resources2.Messages.jca(), Resources2.Messages.jcb(), Resources2.Messages.jci(), shortName + Resources2.Messages.jch());
                if (File.Exists(nested))
                    return Assembly.LoadFrom(nested);
            }
            catch { } // swallow; never crash resolution

            return null;
        }
    }
}
