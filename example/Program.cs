/*
 * Takes one install folder and, while a Resolver on it is alive, prints where RevitAPI.dll was
 * loaded from, then loads RevitNET.dll through LoadContextUtility into a new load context. It
 * exits with 2 on a wrong argument count, 1 on an ArgumentException and 0 otherwise.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using RevitAssemblyResolver;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: Example <install folder holding RevitAPI.dll and RevitNET.dll>");
    return 2;
}
string folder = Path.GetFullPath(args[0]);
try
{
    using (new Resolver(folder))
    {
        Console.WriteLine("RevitAPI.dll loaded from " + RevitApiLocation());

        AssemblyLoadContext context = new AssemblyLoadContext("example");
        // The library's own assembly, loaded into the new context, acts as the requester, so
        // LoadAssembly puts RevitNET.dll into that context rather than the default one.
        Assembly requester = context.LoadFromAssemblyPath(typeof(Resolver).Assembly.Location);
        Assembly revitNet = LoadContextUtility.LoadAssembly(Path.Combine(folder, "RevitNET.dll"), requester);
        Console.WriteLine("RevitNET.dll loaded into context " + AssemblyLoadContext.GetLoadContext(revitNet).Name);
    }
    return 0;
}
catch (ArgumentException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}

// Uses the host's type only here, so that RevitAPI.dll is loaded after the resolver is set up.
[MethodImpl(MethodImplOptions.NoInlining)]
static string RevitApiLocation() => typeof(RevitAPI.Application).Assembly.Location;
