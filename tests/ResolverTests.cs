/*
 * Tests Resolver on a built install folder. While alive, it puts the folder first in Path, loads
 * RevitAPI and RevitNET from it into the requesting assembly's context, and probes SDA\bin.
 * Disposing restores Path. The constructor refuses a missing folder, a folder lacking either DLL,
 * and a RevitAPI.dll beside the program.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using Xunit;

// The resolver changes process-wide state (Path, AppDomain.AssemblyResolve, assemblies loaded for good).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitAssemblyResolver.Tests
{
    // RevitAPI is only ever loaded into load contexts made by a test, never into the default one,
    // so that every test finds it unloaded wherever it asks for it.
    public class ResolverTests
    {
        // The stand-in install folder that the stub projects build; the tests reference them without copying.
        internal static readonly string StandIn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/out"));

        /// <summary>
        /// NoInlining keeps the RevitAPI reference inside this method, so it is resolved only when
        /// the method runs, in the context of whichever copy of the assembly runs it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Assembly UseRevitApi()
        {
            return typeof(RevitAPI.Application).Assembly;
        }

        // Calls UseRevitApi in a second copy of this assembly, loaded into a new load context.
        static Assembly UseRevitApiInNewContext(out AssemblyLoadContext context)
        {
            context = new AssemblyLoadContext(null);
            Assembly copy = context.LoadFromAssemblyPath(typeof(ResolverTests).Assembly.Location);
            // Invoking the copy's method by reflection makes the RevitAPI reference resolve from
            // the new context, which keeps it out of the default one.
            return (Assembly)copy.GetType(typeof(ResolverTests).FullName).GetMethod(nameof(UseRevitApi)).Invoke(null, null);
        }

        [Fact]
        public void LoadsFromTheFolderPutFirstInPathUntilDisposed()
        {
            // A known Path value lets the test check the exact prepending and its restoration.
            Environment.SetEnvironmentVariable("Path", "before");
            using (new Resolver(StandIn))
            {
                // For example, with a Windows separator, StandIn C:\x\stubs\out becomes Path
                // C:\x\stubs\out;before.
                Assert.Equal(StandIn + Path.PathSeparator + "before", Environment.GetEnvironmentVariable("Path"));
                Assert.Equal(Path.Combine(StandIn, "RevitNET.dll"), Assembly.Load("RevitNET").Location);
            }
            Assert.Equal("before", Environment.GetEnvironmentVariable("Path"));
            // Once disposed, nothing supplies RevitAPI any longer, so loading it by name fails.
            Assert.Throws<FileNotFoundException>(() => Assembly.Load("RevitAPI"));
        }

        [Fact]
        public void LoadsIntoTheLoadContextOfTheRequestingAssembly()
        {
            using (new Resolver(StandIn))
            {
                Assembly revitApi = UseRevitApiInNewContext(out AssemblyLoadContext context);
                Assert.Same(context, AssemblyLoadContext.GetLoadContext(revitApi));
            }
        }

        [Fact]
        public void RefusesAMissingFolderAnIncompleteOneAndACopyBesideTheProgram()
        {
            Assert.Throws<ArgumentException>(() => new Resolver(Path.Combine(StandIn, "missing")));

            string folder = Directory.CreateTempSubdirectory().FullName;
            // An empty RevitAPI.dll passes the check for that file, so the error can only be about
            // RevitNET.dll.
            File.WriteAllText(Path.Combine(folder, "RevitAPI.dll"), "");
            Assert.Contains("RevitNET.dll", Assert.Throws<ArgumentException>(() => new Resolver(folder)).Message);

            string copy = Path.Combine(AppContext.BaseDirectory, "RevitAPI.dll");
            File.WriteAllText(copy, "");
            try
            {
                // A RevitAPI.dll beside the program gives InvalidOperationException rather than
                // ArgumentException.
                Assert.Throws<InvalidOperationException>(() => new Resolver(StandIn));
            }
            finally
            {
                // The copy must go, or every later Resolver in this process would be refused.
                File.Delete(copy);
            }
        }

        [Fact]
        public void LeavesPathAloneForAFolderInsideTheExecutingOne()
        {
            // The host folder sits inside AppContext.BaseDirectory, the case in which Path is left
            // unchanged.
            string folder = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "host")).FullName;
            File.WriteAllText(Path.Combine(folder, "RevitAPI.dll"), "");
            File.WriteAllText(Path.Combine(folder, "RevitNET.dll"), "");
            Environment.SetEnvironmentVariable("Path", "before");
            using (new Resolver(folder))
            {
                Assert.Equal("before", Environment.GetEnvironmentVariable("Path"));
            }
        }

        [Fact]
        public void ProbesTheSdaBinSubfolderThenGivesUp()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string sdaBin = Directory.CreateDirectory(Path.Combine(folder, @"SDA\bin")).FullName;
            File.Copy(Path.Combine(StandIn, "RevitAPI.dll"), Path.Combine(sdaBin, "RevitAPI.dll"));
            // Empty top-level files satisfy the constructor, while the only loadable RevitAPI.dll
            // is the one in SDA\bin.
            File.WriteAllText(Path.Combine(folder, "RevitAPI.dll"), "");
            File.WriteAllText(Path.Combine(folder, "RevitNET.dll"), "");
            using (new Resolver(folder))
            {
                // Only the constructor looks for RevitAPI.dll in the folder itself.
                File.Delete(Path.Combine(folder, "RevitAPI.dll"));
                Assert.Equal(Path.Combine(sdaBin, "RevitAPI.dll"), UseRevitApiInNewContext(out _).Location);
                // A name found in neither the folder nor SDA\bin still ends in
                // FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => Assembly.Load("Absent"));
            }
        }
    }
}
