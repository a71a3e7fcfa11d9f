/*
 * Reads the "ProjectReference" property-page rule for a project or item and exposes seven of its
 * properties, such as Private and ReferenceOutputAssembly, as evaluated values. A constructor
 * either binds the rule through a catalog chosen by context name or adopts a rule bound elsewhere.
 * Every getter asks that rule first and, if it is absent or yields null for the name, asks a
 * fallback rule instead. The fallback comes from XAML embedded in the executing assembly. It is
 * parsed once into a static field, then registered and bound per instance on first use, under a
 * lock, against the same file, item type and item name.
 */
using Microsoft.Build.Framework.XamlTypes;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xaml;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace BelraTor
{
    internal class ProjectReference
    {
        /// <summary>
        /// Matched against the catalog in GetRule and, ignoring case, against rule names in the
        /// embedded XAML in InitializeFallbackRule.
        /// </summary>
        internal const string SchemaName = @"ProjectReference";
        internal const string PrimaryDataSourceItemType = @"ProjectReference";
        internal const string PrimaryDataSourceLabel = @"";
        /// <summary>
        /// Each of these names is the key one getter passes to GetProperty on both the primary and
        /// the fallback rule.
        /// </summary>
        internal const string ReferenceOutputAssemblyProperty = @"ReferenceOutputAssembly";
        internal const string PrivateProperty = @"Private";
        internal const string CopyLocalSatelliteAssembliesProperty = @"CopyLocalSatelliteAssemblies";
        internal const string LinkLibraryDependenciesProperty = @"LinkLibraryDependencies";
        internal const string UseLibraryDependencyInputsProperty = @"UseLibraryDependencyInputs";
        internal const string ProjectProperty = @"Project";
        internal const string ReferencedProjectIdentifierProperty = @"ReferencedProjectIdentifier";

        /// <summary>
        /// Process-wide cache of the parsed definition; once set, no instance reads the resource
        /// again.
        /// </summary>
        private static Rule deserializedFallbackRule;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Generated from XAML")]
        private readonly object locker = new object();

        /// <summary>
        /// Bound primary rule, or null when the catalog for the requested context was absent.
        /// </summary>
        private readonly IRule rule;
        [SuppressMessage("Microsoft.Maintainability", "CA1805:DoNotInitializeUnnecessarily", Justification = "Generated from XAML")]
        private readonly string file = null;
        [SuppressMessage("Microsoft.Maintainability", "CA1805:DoNotInitializeUnnecessarily", Justification = "Generated from XAML")]
        private readonly string itemType = null;
        [SuppressMessage("Microsoft.Maintainability", "CA1805:DoNotInitializeUnnecessarily", Justification = "Generated from XAML")]
        private readonly string itemName = null;
        /// <summary>
        /// Left null only by the rule-only constructor; without it no fallback rule is ever built.
        /// </summary>
        private readonly ConfiguredProject configuredProject;
        private readonly IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;

        [SuppressMessage("Microsoft.Maintainability", "CA1805:DoNotInitializeUnnecessarily", Justification = "Generated from XAML")]
        private IRule fallbackRule = null;

        /// <summary>
        /// Without a project, a null rule here leaves every getter returning null, because the
        /// fallback cannot be built.
        /// </summary>
        internal ProjectReference(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// catalogs.GetValueOrDefault yields null for a context that is not present. GetRule then
        /// returns null, so this instance relies wholly on the fallback. The project is checked
        /// only after that binding has run.
        /// </summary>
        internal ProjectReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
            : this(GetRule(catalogs.GetValueOrDefault(context), file, itemType, itemName))
        {
            if (configuredProject == null)
            {
                throw new ArgumentNullException(@"configuredProject");
            }

            this.configuredProject = configuredProject;
            this.catalogs = catalogs;
            this.file = file;
            this.itemType = itemType;
            this.itemName = itemName;
        }

        /// <summary>
        /// Wraps a rule that is already bound and takes its File, ItemType and ItemName, so a
        /// fallback created later targets the same item.
        /// </summary>
        internal ProjectReference(IRule rule, ConfiguredProject configuredProject)
            : this(rule)
        {
            if (rule == null)
            {
                throw new ArgumentNullException(@"rule");
            }

            if (configuredProject == null)
            {
                throw new ArgumentNullException(@"configuredProject");
            }

            this.configuredProject = configuredProject;
            this.rule = rule;
            this.file = this.rule.File;
            this.itemType = this.rule.ItemType;
            this.itemName = this.rule.ItemName;
        }

        /// <summary>
        /// Translates a properties context into a file, item type and item name; a project-file
        /// context contributes a null file.
        /// </summary>
        internal ProjectReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Project-level form: uses the "Project" catalog with no file or item.
        /// </summary>
        internal ProjectReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
            : this(configuredProject, catalogs, @"Project", null, null, null)
        {
        }

        public IRule Rule
        {
            get { return this.rule; }
        }

        /// <summary>
        /// Primary rule first, fallback second. Example: the context was missing, so this.rule is
        /// null and rule is the fallback; its ReferenceOutputAssembly is returned, and if that is
        /// null the second lookup repeats on the same rule.
        /// </summary>
        internal IEvaluatedProperty ReferenceOutputAssembly
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                // A property object that is not an IEvaluatedProperty makes this cast throw; null
                // stays null.
                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(ReferenceOutputAssemblyProperty);
                if (value == null)
                {
                    // Reading GeneratedFallbackRule here may trigger its creation, so the fallback
                    // is built only when some value is actually missing or no primary rule exists.
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(ReferenceOutputAssemblyProperty);
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Same two-step lookup keyed by PrivateProperty; the remaining getters follow the same
        /// pattern with their own names.
        /// </summary>
        internal IEvaluatedProperty Private
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(PrivateProperty);
                if (value == null)
                {
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(PrivateProperty);
                    }
                }

                return value;
            }
        }

        internal IEvaluatedProperty CopyLocalSatelliteAssemblies
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(CopyLocalSatelliteAssembliesProperty);
                if (value == null)
                {
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(CopyLocalSatelliteAssembliesProperty);
                    }
                }

                return value;
            }
        }

        internal IEvaluatedProperty LinkLibraryDependencies
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(LinkLibraryDependenciesProperty);
                if (value == null)
                {
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(LinkLibraryDependenciesProperty);
                    }
                }

                return value;
            }
        }

        internal IEvaluatedProperty UseLibraryDependencyInputs
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(UseLibraryDependencyInputsProperty);
                if (value == null)
                {
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(UseLibraryDependencyInputsProperty);
                    }
                }

                return value;
            }
        }

        internal IEvaluatedProperty Project
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(ProjectProperty);
                if (value == null)
                {
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(ProjectProperty);
                    }
                }

                return value;
            }
        }

        internal IEvaluatedProperty ReferencedProjectIdentifier
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(ReferencedProjectIdentifierProperty);
                if (value == null)
                {
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(ReferencedProjectIdentifierProperty);
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// The outer null test avoids the lock once the rule exists, and the inner test makes sure
        /// only one thread per instance runs InitializeFallbackRule. While no project is set it
        /// returns null without locking.
        /// </summary>
        private IRule GeneratedFallbackRule
        {
            get
            {
                if (this.fallbackRule == null && this.configuredProject != null)
                {
                    lock (locker)
                    {
                        if (this.fallbackRule == null)
                        {
                            this.InitializeFallbackRule();
                        }
                    }
                }

                return this.fallbackRule;
            }
        }

        /// <summary>
        /// A null catalog gives a null rule rather than an exception, which leaves the property
        /// lookups to the fallback.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            if (catalog == null)
            {
                return null;
            }

            return catalog.BindToContext(ProjectReference.SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// A project-file context gives a null file, matching what the project-level constructor
        /// passes; any other context gives its File.
        /// </summary>
        private static string GetContextFile(IProjectPropertiesContext propertiesContext)
        {
            if (propertiesContext.IsProjectFile)
            {
                return null;
            }

            return propertiesContext.File;
        }

        /// <summary>
        /// Ordering matters: AddRuleDefinition has to put the definition into the
        /// "FallbackRuleCodeGenerationContext" context before GetMemoryOnlyCatalog for that context
        /// is asked to bind it.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if (this.configuredProject == null)
            {
                return;
            }

            // Uses the cached definition when present; only a null cache leads to reading the
            // manifest resource.
            Rule deserialized = ProjectReference.deserializedFallbackRule;
            if (deserialized == null)
            {
                Stream stream = null;
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                try
                {
                    stream = assembly.GetManifestResourceStream("XamlRuleToCode:projectreference.xaml");
                    // Loads the XAML, treats its root as an IProjectSchemaNode and walks its Rule
                    // objects until one is named SchemaName, ignoring case.
                    foreach (object schemaObject in ((IProjectSchemaNode)XamlServices.Load(stream)).GetSchemaObjects(typeof(Rule)))
                    {
                        Rule rule = (Rule)schemaObject;
                        if (StringComparer.OrdinalIgnoreCase.Equals(rule.Name, ProjectReference.SchemaName))
                        {
                            deserialized = rule;
                            // Assigns a fixed name, which is later passed to BindToContext on the
                            // fallback catalog.
                            deserialized.Name = "2769487ecfb1a7ed35d73fa912bfca8cbda29e92ccf8890f947181d45830f615";
                            // Stores the renamed rule for all later instances, and the loop stops
                            // at this first match.
                            ProjectReference.deserializedFallbackRule = deserialized;
                            break;
                        }
                    }
                }
                finally
                {
                    if (stream != null)
                    {
                        // Disposed in finally so the resource stream is closed even when parsing
                        // throws.
                        stream.Dispose();
                    }
                }
            }

            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(deserialized, "FallbackRuleCodeGenerationContext");
            IPropertyPagesCatalog fallbackCatalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds the registered rule by its new name to this instance's file, item type and
            // item name.
            this.fallbackRule = fallbackCatalog.BindToContext(deserialized.Name, this.file, this.itemType, this.itemName);
        }
    }
}
