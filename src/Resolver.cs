/*
 * Lets a process load Revit assemblies from an installation directory other than its own. The
 * constructor checks that the directory holds both listed assemblies. It returns early when the
 * executing assembly sits in that directory or its parent, and it throws when the executing
 * directory has its own copy of either one. Otherwise it puts the directory at the front of the
 * Path variable and hooks AssemblyResolve, so that failed loads are looked up there and in its
 * SDA\bin subfolder. Dispose unhooks the handler and puts back the saved Path.
 */
namespace RevitAssemblyResolver
{
    using System;
    using System.IO;
    using System.Reflection;

    public class Resolver : IDisposable
    {
        /// <summary>
        /// Holds the Path value from before the change. It stays null after an early return, which
        /// tells Dispose there is nothing to put back.
        /// </summary>
        private string m_oldPath;
        private string m_RevitDir;
        /// <summary>
        /// Every name here must exist in the Revit directory, and a match for any one of them in
        /// the executing directory is rejected.
        /// </summary>
        static private readonly string[] RevitAssemblies = new string[]
        {
            "RevitAPI.dll",
            "RevitNET.dll"
        };

        public Resolver(string revitDir)
        {
            if(!Directory.Exists(revitDir))
            {
                throw new ArgumentException(String.Format("The specified directory {0} doesn't exist.", revitDir));
            }

            string missedRevitAssemblyName;

            if(!isAllRevitAssembliesInSpecifiedDir(revitDir, out missedRevitAssemblyName))
            {
                throw new ArgumentException(String.Format("Revit assembly {0} was not found in the specified directory {1}.",
                                            missedRevitAssemblyName, revitDir));
            }

            string executingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Matches either revitDir itself or its parent, such as an executing directory C:\R
            // with revitDir C:\R\Sub. The early return leaves both fields null and attaches no
            // handler.
            if ( 0 == String.Compare(executingDir, revitDir, /*ignoreCase*/true) || // Case of standalone application (i.e. RevitLookup).
                 0 == String.Compare(executingDir, Path.GetDirectoryName(revitDir), /*ignoreCase*/true)) // Case of .NET application (add-ins).
            {
                return;
            }

            string revitAssemblyName;
            if(isExecutingDirContainsAnyRevitAssembly(executingDir, out revitAssemblyName))
            {
                throw new InvalidOperationException(String.Format(
                    "The executing directory {0} already contains Revit assembly {1}, which is not allowed. Please make sure you uncheck 'Copy local' for all Revit assemblies your application references.",
                    executingDir, revitAssemblyName));
            }
            m_RevitDir = revitDir;
            // Saved before the overwrite so that both the catch block and Dispose can put it back.
            m_oldPath = Environment.GetEnvironmentVariable("Path");

            // set the path to the Revit assemblies.
            Environment.SetEnvironmentVariable("Path", string.IsNullOrEmpty(m_oldPath) ? revitDir : revitDir + System.IO.Path.PathSeparator + m_oldPath);

            try
            {
                AppDomain currentDomain = AppDomain.CurrentDomain;
                currentDomain.AssemblyResolve += currentDomain_AssemblyResolve;
            }
            catch(Exception e)
            {
                // restore the path.
                Environment.SetEnvironmentVariable("Path", m_oldPath);
                throw e;
            }
        }

        public void Dispose()
        {
            // Removing a handler that was never added does nothing, so this is also correct after
            // an early return.
            AppDomain.CurrentDomain.AssemblyResolve -= currentDomain_AssemblyResolve;
            if(m_oldPath != null)
            {
                // restore the path.
                Environment.SetEnvironmentVariable("Path", m_oldPath);
            }
        }

        Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string name = args.Name;
            // A full display name such as "RevitAPI, Version=..." is cut at the first comma to
            // give "RevitAPI.dll". A bare name just gets ".dll" appended.
            if(name.Contains(","))
            {
                name = name.Substring(0, args.Name.IndexOf(",")) + ".dll";
            }
            else
            {
                name = name + ".dll";
            }
            string fullPath = Path.Combine(m_RevitDir, name);
            if(!File.Exists(fullPath))
            {
                // The fallback location is the SDA\bin subfolder of the Revit directory.
                fullPath = Path.Combine(m_RevitDir, @"SDA\bin", name);
                if(!File.Exists(fullPath))
                {
                    // Returning null reports that this handler cannot resolve the name.
                    return null;
                }
            }
            Assembly ret = LoadContextUtility.LoadAssembly(fullPath, args.RequestingAssembly);
            // A file that exists but fails to load raises an error naming it, whereas a missing
            // file only returns null.
            if(ret == null)
            {
                throw new System.IO.FileLoadException(string.Format("Failed to load {0} from {1}.", name, m_RevitDir));
            }              
            return ret;
        }

        /// <summary>
        /// Stops at the first match in array order and reports that name.
        /// </summary>
        private bool isExecutingDirContainsAnyRevitAssembly(string executingDirectory, out string assemblyName)
        {
            foreach (string name in RevitAssemblies)
            {
                if (File.Exists(Path.Combine(executingDirectory, name)))
                {
                    assemblyName = name;
                    return true;
                }
            }

            assemblyName = null;
            return false;
        }        

        /// <summary>
        /// Reports the first name in array order that is missing from revitDir.
        /// </summary>
        private bool isAllRevitAssembliesInSpecifiedDir(string revitDir, out string assemblyName)
        {
            foreach (string name in RevitAssemblies)
            {
                if (!File.Exists(Path.Combine(revitDir, name)))
                {
                    assemblyName = name;
                    return false;
                }
            }

            assemblyName = null;
            return true;
        }
    }
}
