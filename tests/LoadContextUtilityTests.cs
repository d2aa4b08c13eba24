/*
 * Checks the order in which LoadContextUtility.LoadAssembly picks a load context: the requesting
 * assembly's context first, then the given type's context, then the default context. A missing
 * file gives null.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace RevitAssemblyResolver.Tests
{
    public class LoadContextUtilityTests
    {
        static readonly string RevitNet = Path.Combine(ResolverTests.StandIn, "RevitNET.dll");
        static readonly string Library = typeof(Resolver).Assembly.Location;

        [Fact]
        public void LoadsIntoTheRequestingAssemblysContextBeforeTheContextTypes()
        {
            AssemblyLoadContext context = new AssemblyLoadContext(null);
            Assembly requesting = context.LoadFromAssemblyPath(Library);
            // typeof(object) lives in the default context, so finding the new context here shows
            // that the requester wins over the type.
            Assert.Same(context, AssemblyLoadContext.GetLoadContext(LoadContextUtility.LoadAssembly(RevitNet, requesting, typeof(object))));
        }

        [Fact]
        public void GivesNullForAMissingFileElseUsesTheContextTypesOrTheDefaultContext()
        {
            Assert.Null(LoadContextUtility.LoadAssembly(Path.Combine(ResolverTests.StandIn, "Missing.dll")));

            AssemblyLoadContext context = new AssemblyLoadContext(null);
            // The Resolver type taken from the copy in the new context belongs to that context,
            // not the default one.
            System.Type contextType = context.LoadFromAssemblyPath(Library).GetType(typeof(Resolver).FullName);
            Assert.Same(context, AssemblyLoadContext.GetLoadContext(LoadContextUtility.LoadAssembly(RevitNet, null, contextType)));

            // With neither a requester nor a type, the assembly goes to the default context.
            Assert.Same(AssemblyLoadContext.Default, AssemblyLoadContext.GetLoadContext(LoadContextUtility.LoadAssembly(Library)));
        }
    }
}
