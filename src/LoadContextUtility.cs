/*
 * Loads an assembly file into the load context that owns a given assembly or type, so a dependency
 * sits beside the code that requested it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace RevitAssemblyResolver;

public static class LoadContextUtility
{
    public static Assembly LoadAssembly(
        string assemblyPath,
        Assembly requestingAssembly = null,
        Type contextType = null)
    {
        if (!File.Exists(assemblyPath))
        {
            // A missing file gives null instead of an exception, so callers must check the result.
            return null;
        }

        AssemblyLoadContext context = null;
        // When both arguments are given, requestingAssembly decides the context and contextType is
        // ignored.
        if (requestingAssembly != null)
        {
            context = AssemblyLoadContext.GetLoadContext(requestingAssembly);
        }
        else if (contextType != null)
        {
            context = AssemblyLoadContext.GetLoadContext(contextType.Assembly);
        }

        // With neither argument, or when the owner is in the default context, loading goes through
        // Assembly.LoadFrom.
        if (context == null || context == AssemblyLoadContext.Default)
        {
            return Assembly.LoadFrom(assemblyPath);
        }

        return context.LoadFromAssemblyPath(assemblyPath);
    }
}
