/*
 * Builds the typed property accessors for one configured project, optionally narrowed to one of
 * its items. Every getter first fetches the project's named rule catalogs and then picks a
 * constructor. With no item, the accessor gets only the project and the catalogs. With an item, it
 * also gets the context name "Project" and that item. MEF creates instances through the
 * one-argument constructor, so composed instances give project-level accessors. The item-bound
 * form comes only from calling the two-argument constructor directly.
 */
namespace BelraTor
{
    using System.Collections.Immutable;
    using System.ComponentModel.Composition;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;

    /// <summary>
    /// Hands the typed accessors to the project: CPS composes one for each configured project.
    /// Built for one item, it gives accessors bound to that item; otherwise to the project.
    /// </summary>
    [Export]
    internal class ProjectProperties
    {
        /// <summary>
        /// The project whose catalog provider every getter asks for the rule catalogs, and which
        /// each accessor receives.
        /// </summary>
        private readonly ConfiguredProject configuredProject;

        /// <summary>
        /// Null when built by MEF. When set, every getter binds its accessor to this item instead
        /// of the project.
        /// </summary>
        private readonly IProjectPropertiesContext propertiesContext;

        /// <summary>
        /// MEF calls this constructor, so the container must already hold a ConfiguredProject
        /// export when ProjectProperties is requested.
        /// </summary>
        [ImportingConstructor]
        internal ProjectProperties(ConfiguredProject configuredProject)
        {
            this.configuredProject = configuredProject;
        }

        /// <summary>
        /// Chaining to the importing constructor keeps the project assignment in one place; the
        /// item is stored as given.
        /// </summary>
        internal ProjectProperties(ConfiguredProject configuredProject, IProjectPropertiesContext propertiesContext)
            : this(configuredProject)
        {
            this.propertiesContext = propertiesContext;
        }

        /// <summary>
        /// The null test on the item picks the overload at each call, so one instance gives the
        /// same kind of binding to every accessor it returns.
        /// </summary>
        internal async Task<ConfigurationGeneral> GetConfigurationGeneralPropertiesAsync()
        {
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = await this.GetNamedCatalogsAsync();
            // "Project" is the key under which the catalog provider files rules from
            // PropertyPageSchema items that have no Context metadata. Item-bound accessors
            // therefore look up their rules in that catalog.
            return this.propertiesContext == null ? new ConfigurationGeneral(this.configuredProject, catalogs) : new ConfigurationGeneral(this.configuredProject, catalogs, "Project", this.propertiesContext);
        }

        internal async Task<DebuggerGeneralProperties> GetDebuggerGeneralPropertiesPropertiesAsync()
        {
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = await this.GetNamedCatalogsAsync();
            // Both branches still pass the catalogs. When an accessor's rule is missing from them,
            // the accessor tests expect it to read through its fallback instead.
            return this.propertiesContext == null ? new DebuggerGeneralProperties(this.configuredProject, catalogs) : new DebuggerGeneralProperties(this.configuredProject, catalogs, "Project", this.propertiesContext);
        }

        internal async Task<SourceControl> GetSourceControlPropertiesAsync()
        {
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = await this.GetNamedCatalogsAsync();
            return this.propertiesContext == null ? new SourceControl(this.configuredProject, catalogs) : new SourceControl(this.configuredProject, catalogs, "Project", this.propertiesContext);
        }

        internal async Task<AssemblyReference> GetAssemblyReferencePropertiesAsync()
        {
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = await this.GetNamedCatalogsAsync();
            // Built for an AssemblyReference item, this takes the second branch: new
            // AssemblyReference(project, catalogs, "Project", item). This is the form the tests
            // expect to read the item's HintPath metadata.
            return this.propertiesContext == null ? new AssemblyReference(this.configuredProject, catalogs) : new AssemblyReference(this.configuredProject, catalogs, "Project", this.propertiesContext);
        }

        internal async Task<ComReference> GetComReferencePropertiesAsync()
        {
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = await this.GetNamedCatalogsAsync();
            return this.propertiesContext == null ? new ComReference(this.configuredProject, catalogs) : new ComReference(this.configuredProject, catalogs, "Project", this.propertiesContext);
        }

        internal async Task<ProjectReference> GetProjectReferencePropertiesAsync()
        {
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = await this.GetNamedCatalogsAsync();
            return this.propertiesContext == null ? new ProjectReference(this.configuredProject, catalogs) : new ProjectReference(this.configuredProject, catalogs, "Project", this.propertiesContext);
        }

        internal async Task<ResolvedProjectReference> GetResolvedProjectReferencePropertiesAsync()
        {
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = await this.GetNamedCatalogsAsync();
            // Resolved and unresolved project reference accessors get the same catalogs and the
            // same binding and differ only in type.
            return this.propertiesContext == null ? new ResolvedProjectReference(this.configuredProject, catalogs) : new ResolvedProjectReference(this.configuredProject, catalogs, "Project", this.propertiesContext);
        }

        internal async Task<SdkReference> GetSdkReferencePropertiesAsync()
        {
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = await this.GetNamedCatalogsAsync();
            return this.propertiesContext == null ? new SdkReference(this.configuredProject, catalogs) : new SdkReference(this.configuredProject, catalogs, "Project", this.propertiesContext);
        }

        internal async Task<ResolvedSdkReference> GetResolvedSdkReferencePropertiesAsync()
        {
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = await this.GetNamedCatalogsAsync();
            return this.propertiesContext == null ? new ResolvedSdkReference(this.configuredProject, catalogs) : new ResolvedSdkReference(this.configuredProject, catalogs, "Project", this.propertiesContext);
        }

        internal async Task<None> GetNonePropertiesAsync()
        {
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = await this.GetNamedCatalogsAsync();
            return this.propertiesContext == null ? new None(this.configuredProject, catalogs) : new None(this.configuredProject, catalogs, "Project", this.propertiesContext);
        }

        private Task<IImmutableDictionary<string, IPropertyPagesCatalog>> GetNamedCatalogsAsync()
        {
            // The provider reads the rule files on its first call and returns the same task
            // afterwards, so calling this from every getter does not read them again. The
            // immutable dictionary keeps accessors from changing the shared catalogs.
            return this.configuredProject.Services.PropertyPagesCatalog.GetCatalogsAsync();
        }
    }
}
