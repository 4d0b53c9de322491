/*
 * Registers the plugin with the T-FLEX host: the host reads ID and Name from this PluginFactory
 * and calls CreateInstance to get a MidaNexPlugin bound to it. A static constructor hooks
 * AppDomain.AssemblyResolve once per domain. When the runtime fails to bind one of a fixed list of
 * libraries, the handler loads it from the folder that holds this add-in's assembly. Names outside
 * the list are left to the runtime and other resolvers.
 */
using System;
using System.IO;
using System.Reflection;
using TFlex;

namespace MidaNex.TFlex.Addin
{
    /// <summary>
    /// Entry point the host instantiates. ID must stay equal to the id passed to CreateMainBarPanel
    /// in MidaNexPlugin.
    /// </summary>
    public sealed class Factory : PluginFactory
    {
        static Factory()
        {
            // The static constructor runs before the type is first used, so the hook is in place
            // before CreateInstance creates the plugin that needs these libraries.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        public override Guid ID
        {
            // Shares the constant from PluginIds with MidaNexPlugin so the two uses cannot drift
            // apart.
            get { return PluginIds.Id; }
        }

        public override string Name
        {
            get { return "MidaNex Exporter"; }
        }

        public override Plugin CreateInstance()
        {
            return new MidaNexPlugin(this);
        }

        /// <summary>
        /// Returning null tells the runtime this handler could not help, so binding fails normally
        /// or another handler tries. Any exception, such as a malformed name, also yields null.
        /// </summary>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Only the simple name is used, without version, culture or key token. It serves
                // both for the whitelist check and for the file name.
                var name = new AssemblyName(args.Name);
                if (string.IsNullOrEmpty(name.Name)) return null;
                if (!IsPrivateDependency(name.Name)) return null;
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dir)) return null;
                var path = Path.Combine(dir, name.Name + ".dll");
                if (!File.Exists(path)) return null;
                // LoadFrom loads whatever file is at that path; its version is not compared with
                // the one requested.
                return Assembly.LoadFrom(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive list; only these names are searched for next to the add-in.
        /// </summary>
        private static bool IsPrivateDependency(string name)
        {
            return name.Equals("System.Text.Json", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Text.Encodings.Web", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Memory", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Buffers", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Runtime.CompilerServices.Unsafe", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Threading.Tasks.Extensions", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.Numerics.Vectors", StringComparison.OrdinalIgnoreCase)
                || name.Equals("System.ValueTuple", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Microsoft.Bcl.AsyncInterfaces", StringComparison.OrdinalIgnoreCase)
                || name.Equals("MidaNex.Core", StringComparison.OrdinalIgnoreCase);
        }
    }
}
