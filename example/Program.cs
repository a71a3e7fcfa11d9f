/*
 * Runs the accessors end to end against the one project file named on the command line. It first
 * creates the package in a separate AppDomain and prints the package GUID. It then opens the
 * project, lets MEF compose ProjectProperties for it and prints the three project-level accessors.
 * Finally it builds a ProjectProperties for each item by hand and prints the accessors that match
 * that item's type. It returns 1 on bad arguments and 0 once everything is printed.
 */
namespace BelraTor.Example
{
    using System;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;

    /// <summary>
    /// Plays the hosts' part. As Visual Studio it creates the package; as CPS it opens the project
    /// named on the command line, composes ProjectProperties for it and prints what the accessors
    /// read, for the project and for each of its items.
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            // Exactly one argument is accepted, and it must name an existing file. The extension
            // test uses the ordinal string comparison, so a file whose extension differs from the
            // package's only in letter case is rejected.
            if (args.Length != 1 || !File.Exists(args[0]) || Path.GetExtension(args[0]) != "." + VsPackage.ProjectExtension)
            {
                Console.Error.WriteLine("Usage: BelraTor.Example <an existing *." + VsPackage.ProjectExtension + " file>");
                return 1;
            }

            // The package loads Visual Studio's shell, after which XAML no longer loads in that
            // AppDomain, so it gets one of its own.
            AppDomain visualStudio = AppDomain.CreateDomain("Visual Studio", null, AppDomain.CurrentDomain.SetupInformation);
            visualStudio.DoCallBack(CreatePackage);
            // Unloading drops the domain that holds the shell before this domain reads the project
            // and its rule files.
            AppDomain.Unload(visualStudio);

            // Building the project parses only its XML. The rule files named by its
            // PropertyPageSchema items are loaded on the first catalog request and then reused by
            // every accessor below.
            var project = new ConfiguredProject(args[0]);
            // The catalog offers only ProjectProperties, whose importing constructor needs a
            // ConfiguredProject. The project must therefore be added as an exported value before
            // the part is requested, or composition fails.
            using (var container = new CompositionContainer(new TypeCatalog(typeof(ProjectProperties))))
            {
                container.ComposeExportedValue(project);
                ProjectProperties properties = container.GetExportedValue<ProjectProperties>();
                await PrintAsync(await properties.GetConfigurationGeneralPropertiesAsync());
                await PrintAsync(await properties.GetDebuggerGeneralPropertiesPropertiesAsync());
                await PrintAsync(await properties.GetSourceControlPropertiesAsync());
            }

            // Each item is bound through the two-argument constructor, which MEF never uses, so
            // its accessors read that item's metadata rather than the project's properties.
            foreach (IProjectPropertiesContext item in project.Items)
            {
                var properties = new ProjectProperties(project, item);
                // Item types with no case, such as the PropertyPageSchema items that list rule
                // files, print nothing.
                switch (item.ItemType)
                {
                    case AssemblyReference.PrimaryDataSourceItemType:
                        await PrintAsync(await properties.GetAssemblyReferencePropertiesAsync());
                        break;
                    case ComReference.PrimaryDataSourceItemType:
                        await PrintAsync(await properties.GetComReferencePropertiesAsync());
                        break;
                    // A project or SDK reference prints two accessors, both bound to the same
                    // item.
                    case ProjectReference.PrimaryDataSourceItemType:
                        await PrintAsync(await properties.GetProjectReferencePropertiesAsync());
                        await PrintAsync(await properties.GetResolvedProjectReferencePropertiesAsync());
                        break;
                    case SdkReference.PrimaryDataSourceItemType:
                        await PrintAsync(await properties.GetSdkReferencePropertiesAsync());
                        await PrintAsync(await properties.GetResolvedSdkReferencePropertiesAsync());
                        break;
                    case None.PrimaryDataSourceItemType:
                        await PrintAsync(await properties.GetNonePropertiesAsync());
                        break;
                }
            }

            return 0;
        }

        private static void CreatePackage()
        {
            var package = new VsPackage();
            // Type.GUID reports the GuidAttribute on the package type, so this prints the
            // registered GUID without calling into the package.
            Console.WriteLine("VsPackage.Guid = " + package.GetType().GUID);
        }

        /// <summary>
        /// One line for each typed property of the accessor: Schema.Property = value.
        /// </summary>
        private static async Task PrintAsync(object accessor)
        {
            Type type = accessor.GetType();
            // GetValue(null) reads the field because it is static, and the lookup needs NonPublic
            // to find it.
            object schemaName = type.GetField("SchemaName", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // Public members such as the accessor's Rule fall outside the NonPublic search, and
            // among non-public ones only properties typed exactly IEvaluatedProperty are kept.
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(IEvaluatedProperty)))
            {
                var value = (IEvaluatedProperty)property.GetValue(accessor);
                // Values are awaited one at a time, so lines appear in the order reflection
                // returns the properties.
                Console.WriteLine(schemaName + "." + property.Name + " = " + await value.GetEvaluatedValueAtEndAsync());
            }
        }
    }
}
