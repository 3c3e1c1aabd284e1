/*
 * Resolves assemblies the runtime cannot find by looking for a DLL named after the requested
 * assembly in three folders in turn. The folders are the AppDomain's relative search path, the
 * folder of the executing assembly's code base, and the current directory. The first file that
 * exists and loads is returned. Any failure yields null, so the runtime reports its normal load
 * error.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
namespace Evvinor.Unidanfe
{
    public static class AssemblyResolver
    {
        static Assembly AssemblyResolve(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                return (fi.Exists) ? Assembly.LoadFile(fi.FullName) : null;
            }
            catch { }
            return null;
        }

        static string GetCodeBaseDirectory()
        {
            string codeBase = Assembly.GetExecutingAssembly().CodeBase;

            if (string.IsNullOrWhiteSpace(codeBase))
                return "";

            // UriBuilder turns the file URI in CodeBase into a path, and unescaping restores
            // characters that were encoded in it, such as %20 for a space.
            string localPath = new UriBuilder(codeBase).Path;

            localPath = Uri.UnescapeDataString(localPath);
            localPath = Path.GetDirectoryName(localPath);

            return localPath;
        }

        public static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string[] parts = args?.Name?.Split(',');
                if ((parts?.Length ?? 0) > 0)
                {
                    var assemblyname = parts.FirstOrDefault();
                    Assembly result = AssemblyResolve(Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath ?? "", assemblyname + ".dll"));
                    if (result is not null)
                        return result;
                    result = AssemblyResolve(Path.Combine(GetCodeBaseDirectory(), assemblyname + ".dll"));
                    if (result is not null)
                        return result;
                    result = AssemblyResolve(Path.Combine(Directory.GetCurrentDirectory(), assemblyname + ".dll"));
                    if (result is not null)
                        return result;
                }
            }
            catch { }
            return null;
        }
    }
}
