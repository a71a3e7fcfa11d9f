/*
 * Wraps the "ComReference" property-page rule for one project, file or item and exposes six of its
 * properties as evaluated values. The constructors either bind the rule from a catalog picked by
 * context name or take a rule that is already bound. Each property getter reads from that rule
 * first. When no rule was bound, or the rule gives no value for a name, the getter turns to a
 * fallback rule. InitializeFallbackRule builds that rule lazily from an embedded XAML definition
 * and binds it to the same file, item type and item name. The parsed definition is cached in a
 * static field, while the bound fallback rule is kept per instance.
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
    internal class ComReference
    {
        /// <summary>
        /// Rule name used twice: by GetRule to bind from the project catalog, and by
        /// InitializeFallbackRule to pick the matching rule out of the embedded XAML, where case is
        /// ignored.
        /// </summary>
        internal const string SchemaName = @"ComReference";
        internal const string PrimaryDataSourceItemType = @"COMReference";
        internal const string PrimaryDataSourceLabel = @"";
        /// <summary>
        /// Property names passed to IRule.GetProperty by the matching getters below; each getter
        /// uses the same name for both the primary and the fallback lookup.
        /// </summary>
        internal const string GuidProperty = @"Guid";
        internal const string LcidProperty = @"Lcid";
        internal const string VersionMajorProperty = @"VersionMajor";
        internal const string VersionMinorProperty = @"VersionMinor";
        internal const string IsolatedProperty = @"Isolated";
        internal const string WrapperToolProperty = @"WrapperTool";

        /// <summary>
        /// Definition parsed from the embedded resource and shared by all instances, so later
        /// instances skip reading the XAML once one load has found the rule; each instance still
        /// registers and binds it on its own.
        /// </summary>
        private static Rule deserializedFallbackRule;
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Generated from XAML")]
        private readonly object locker = new object();

        /// <summary>
        /// Primary rule; it is null when the chosen catalog was missing, and then every getter
        /// reads only from the fallback.
        /// </summary>
        private readonly IRule rule;
        [SuppressMessage("Microsoft.Maintainability", "CA1805:DoNotInitializeUnnecessarily", Justification = "Generated from XAML")]
        private readonly string file = null;
        [SuppressMessage("Microsoft.Maintainability", "CA1805:DoNotInitializeUnnecessarily", Justification = "Generated from XAML")]
        private readonly string itemType = null;
        [SuppressMessage("Microsoft.Maintainability", "CA1805:DoNotInitializeUnnecessarily", Justification = "Generated from XAML")]
        private readonly string itemName = null;
        /// <summary>
        /// Null only through the rule-only constructor, and a null project switches the fallback
        /// off.
        /// </summary>
        private readonly ConfiguredProject configuredProject;
        private readonly IImmutableDictionary<string, IPropertyPagesCatalog> catalogs;

        [SuppressMessage("Microsoft.Maintainability", "CA1805:DoNotInitializeUnnecessarily", Justification = "Generated from XAML")]
        private IRule fallbackRule = null;

        /// <summary>
        /// Rule-only form: with no project, GeneratedFallbackRule returns null, so a null rule
        /// makes every getter return null.
        /// </summary>
        internal ComReference(IRule rule)
        {
            this.rule = rule;
        }

        /// <summary>
        /// Picks the catalog by context name. An unknown context gives a null catalog, GetRule
        /// returns null, and the instance then relies on the fallback. Binding runs in the chained
        /// call before the project check, so a null project throws only after the binding.
        /// </summary>
        internal ComReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, string file, string itemType, string itemName)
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
        /// Adopts a rule that is already bound and copies its File, ItemType and ItemName, so the
        /// fallback binds to the same target.
        /// </summary>
        internal ComReference(IRule rule, ConfiguredProject configuredProject)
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
        /// Gets the file from a properties context; for a project-file context GetContextFile
        /// passes null.
        /// </summary>
        internal ComReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs, string context, IProjectPropertiesContext propertyContext)
            : this(configuredProject, catalogs, context, GetContextFile(propertyContext), propertyContext.ItemType, propertyContext.ItemName)
        {
        }

        /// <summary>
        /// Binds through the "Project" catalog with no file, item type or item name.
        /// </summary>
        internal ComReference(ConfiguredProject configuredProject, IImmutableDictionary<string, IPropertyPagesCatalog> catalogs)
            : this(configuredProject, catalogs, @"Project", null, null, null)
        {
        }

        public IRule Rule
        {
            get { return this.rule; }
        }

        /// <summary>
        /// Tries the primary rule, then the fallback when the primary returns null for Guid.
        /// Example: the bound rule returns null for Guid, so the fallback is created and its Guid
        /// is returned; with no project, that null is returned as it is.
        /// </summary>
        internal IEvaluatedProperty Guid
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                // The explicit cast throws InvalidCastException if the rule returns a property
                // that is not an IEvaluatedProperty; a null passes through unchanged.
                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(GuidProperty);
                if (value == null)
                {
                    // When this.rule was null, rule is already the fallback, so this repeats the
                    // same lookup on it.
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(GuidProperty);
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Same primary-then-fallback lookup as Guid, keyed by LcidProperty; the other getters
        /// below differ only in the name they pass.
        /// </summary>
        internal IEvaluatedProperty Lcid
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(LcidProperty);
                if (value == null)
                {
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(LcidProperty);
                    }
                }

                return value;
            }
        }

        internal IEvaluatedProperty VersionMajor
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(VersionMajorProperty);
                if (value == null)
                {
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(VersionMajorProperty);
                    }
                }

                return value;
            }
        }

        internal IEvaluatedProperty VersionMinor
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(VersionMinorProperty);
                if (value == null)
                {
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(VersionMinorProperty);
                    }
                }

                return value;
            }
        }

        internal IEvaluatedProperty Isolated
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(IsolatedProperty);
                if (value == null)
                {
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(IsolatedProperty);
                    }
                }

                return value;
            }
        }

        internal IEvaluatedProperty WrapperTool
        {
            get
            {
                IRule rule = this.rule ?? this.GeneratedFallbackRule;
                if (rule == null)
                {
                    return null;
                }

                IEvaluatedProperty value = (IEvaluatedProperty)rule.GetProperty(WrapperToolProperty);
                if (value == null)
                {
                    if (this.GeneratedFallbackRule != null)
                    {
                        rule = this.GeneratedFallbackRule;
                        value = (IEvaluatedProperty)rule.GetProperty(WrapperToolProperty);
                    }
                }

                return value;
            }
        }

        /// <summary>
        /// Double-checked creation: the test outside the lock skips locking once the rule is set,
        /// and the test inside the lock stops two threads from both running InitializeFallbackRule
        /// on one instance.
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
        /// Returns null for a missing catalog instead of throwing, which is how an unknown context
        /// reaches the fallback path.
        /// </summary>
        private static IRule GetRule(IPropertyPagesCatalog catalog, string file, string itemType, string itemName)
        {
            if (catalog == null)
            {
                return null;
            }

            return catalog.BindToContext(ComReference.SchemaName, file, itemType, itemName);
        }

        /// <summary>
        /// Returns null for the project file itself, the same value the project-level constructor
        /// passes, and the context's file path otherwise.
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
        /// Registers the definition under the "FallbackRuleCodeGenerationContext" context and then
        /// binds it from that context's memory-only catalog; registering first is what lets that
        /// catalog find the rule.
        /// </summary>
        private void InitializeFallbackRule()
        {
            if (this.configuredProject == null)
            {
                return;
            }

            // Reads the shared definition; the embedded resource is loaded only when this cache is
            // null.
            Rule deserialized = ComReference.deserializedFallbackRule;
            if (deserialized == null)
            {
                Stream stream = null;
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                try
                {
                    stream = assembly.GetManifestResourceStream("XamlRuleToCode:comreference.xaml");
                    // The XAML root is cast to IProjectSchemaNode and searched for Rule objects;
                    // the first one whose name equals SchemaName, ignoring case, is taken.
                    foreach (object schemaObject in ((IProjectSchemaNode)XamlServices.Load(stream)).GetSchemaObjects(typeof(Rule)))
                    {
                        Rule rule = (Rule)schemaObject;
                        if (StringComparer.OrdinalIgnoreCase.Equals(rule.Name, ComReference.SchemaName))
                        {
                            deserialized = rule;
                            // Gives the parsed rule a fixed name, and that name is the one used to
                            // bind it from the fallback catalog below.
                            deserialized.Name = "bd98632867258bf4ba89c2b80dd51cc31cc81b5a822c7f161f347e6fee3f599f";
                            ComReference.deserializedFallbackRule = deserialized;
                            break;
                        }
                    }
                }
                finally
                {
                    if (stream != null)
                    {
                        // Releases the stream whether the XAML parses or throws.
                        stream.Dispose();
                    }
                }
            }

            this.configuredProject.Services.AdditionalRuleDefinitions.AddRuleDefinition(deserialized, "FallbackRuleCodeGenerationContext");
            IPropertyPagesCatalog fallbackCatalog = this.configuredProject.Services.PropertyPagesCatalog.GetMemoryOnlyCatalog("FallbackRuleCodeGenerationContext");
            // Binds by the new name to the file, item type and item name this instance was built
            // for.
            this.fallbackRule = fallbackCatalog.BindToContext(deserialized.Name, this.file, this.itemType, this.itemName);
        }
    }
}
