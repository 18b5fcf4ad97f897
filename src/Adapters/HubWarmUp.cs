/*
 * Compiles the crafting code ahead of its first use. Start hands the work to a pool thread, which
 * runs the core's own warm-up and then forces compilation of every concrete method in the core
 * namespace and in the listed adapters and their nested types. Prepare and PrepareNested share the
 * Declared flags, so each type compiles only the methods it declares itself.
 */
using CraftingHub.Core;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace CraftingHub.Adapters
{
    // Pays the first workbench open's compile cost once at game start, on a pool thread: it runs the core's
    // warm-up, then compiles every declared method of the core's types and of the adapters listed below.
    internal static class HubWarmUp
    {
        // The adapters whose methods are compiled ahead, their nested types included.
        private static readonly Type[] Adapters = new[]
        {
            typeof(HubSession),
            typeof(Workbench),
            typeof(WorkbenchPage),
            typeof(HomeStock),
            typeof(StoragePool),
            typeof(RecipeRefresh),
            typeof(PageMessages),
            typeof(KeepStore),
            typeof(CraftTicker)
        };

        /// <summary>
        /// DeclaredOnly keeps inherited methods out. Static and instance, public and non-public are
        /// all included, so private patch handlers are compiled too.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance
                                              | BindingFlags.Static | BindingFlags.Public
                                              | BindingFlags.NonPublic;
        /// <summary>
        /// Namespaces are matched by exact equality, so types in a namespace nested below this one
        /// are not prepared by the core loop.
        /// </summary>
        private const string CoreNamespace = "CraftingHub.Core";

        // Any failure is logged and ends the warm-up there; the game goes on without it.
        public static void Start(Action<string> logFileOnly)
        {
            // Start returns at once, and the warm-up overlaps the rest of loading.
            Task.Run(() =>
            {
                try
                {
                    CraftWarmUp.Run();
                    Type[] core = typeof(CraftWarmUp).Assembly.GetTypes();
                    foreach (Type type in core)
                        if (type.Namespace == CoreNamespace) Prepare(type);
                    // Adapters come after the core, so an exception in the core loop leaves them
                    // unprepared.
                    foreach (Type type in Adapters) { Prepare(type); PrepareNested(type); }
                }
                catch (Exception ex) { logFileOnly($"warm-up failed, the first workbench open may take a moment longer: {ex.Message}"); }
            });
        }

        private static void Prepare(Type type)
        {
            // An open generic type has nothing concrete to compile.
            if (type.ContainsGenericParameters) return;

            // Abstract methods have no body and generic methods need type arguments, so both are
            // skipped. PrepareMethod compiles the rest.
            foreach (MethodInfo method in type.GetMethods(Declared))
                if (!method.IsAbstract && !method.ContainsGenericParameters) RuntimeHelpers.PrepareMethod(method.MethodHandle);
        }

        private static void PrepareNested(Type type)
        {
            // Recurses to nested types at any depth, preparing each one before its own nested
            // types.
            foreach (Type nested in type.GetNestedTypes(Declared))
            {
                Prepare(nested);
                PrepareNested(nested);
            }
        }
    }
}
