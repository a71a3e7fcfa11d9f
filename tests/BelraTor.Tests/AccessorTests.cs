/*
 * Checks each of the ten accessor types by reflection and ConfigurationGeneral by direct calls.
 * Test projects are read from a Data folder beside the test assembly. Catalogs come from each
 * project's own catalog provider, so accessors see only the rules that project lists. Typed
 * properties are found the way the example prints them, as non-public instance properties of type
 * IEvaluatedProperty, and non-public constructors are reached through Activator.
 */
namespace BelraTor.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;
    using Xunit;

    public class AccessorTests
    {
        /// <summary>
        /// Each accessor type becomes one theory case, wrapped in a one-element array as MemberData
        /// expects.
        /// </summary>
        public static IEnumerable<object[]> Accessors => new[]
        {
            typeof(ConfigurationGeneral), typeof(DebuggerGeneralProperties), typeof(SourceControl),
            typeof(AssemblyReference), typeof(ComReference), typeof(ProjectReference), typeof(ResolvedProjectReference),
            typeof(SdkReference), typeof(ResolvedSdkReference), typeof(None),
        }.Select(type => new object[] { type });

        internal static ConfiguredProject Open(string name)
        {
            // Paths start from the base directory rather than the working directory, so the Data
            // files must be copied to the test output.
            return new ConfiguredProject(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name));
        }

        [Theory]
        [MemberData(nameof(Accessors))]
        public async Task EveryTypedPropertyComesThroughTheEmbeddedRule(Type accessor)
        {
            ConfiguredProject project = Open("Plain.c1proj");
            // Uses the project-level constructor, as ProjectProperties does when no item is given.
            object properties = Create(accessor, project, await project.Services.PropertyPagesCatalog.GetCatalogsAsync());

            // With Plain.c1proj the accessor is expected to find no rule, yet each typed property
            // must come back non-null and named by its constant. For example,
            // ConfigurationGeneral.AssemblyName must carry the name held in the static field
            // AssemblyNameProperty.
            Assert.Null(accessor.GetProperty("Rule").GetValue(properties));
            Assert.All(TypedProperties(accessor), property =>
            {
                var value = (IEvaluatedProperty)property.GetValue(properties);
                Assert.NotNull(value);
                Assert.Equal(accessor.GetField(property.Name + "Property", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null), value.Name);
            });
        }

        [Theory]
        [MemberData(nameof(Accessors))]
        public async Task WithoutAProjectThereIsNoFallbackAndNullArgumentsThrow(Type accessor)
        {
            // The cast keeps the null as one argument; an uncast null would be taken as the params
            // array itself.
            object bare = Create(accessor, (IRule)null);
            Assert.All(TypedProperties(accessor), property => Assert.Null(property.GetValue(bare)));

            ConfiguredProject project = Open("Plain.c1proj");
            IImmutableDictionary<string, IPropertyPagesCatalog> catalogs = await project.Services.PropertyPagesCatalog.GetCatalogsAsync();
            // The second argument's type selects the overload. With catalogs the null is the
            // project, and with a ConfiguredProject the null is the rule.
            Assert.Equal("configuredProject", ConstructorFault(accessor, null, catalogs).ParamName);
            Assert.Equal("rule", ConstructorFault(accessor, null, project).ParamName);
        }

        [Fact]
        public async Task TheProjectsOwnRuleIsReadFirstAndTheFallbackFillsWhatItLacks()
        {
            ConfiguredProject project = Open("Own.c1proj");
            var general = new ConfigurationGeneral(project, await project.Services.PropertyPagesCatalog.GetCatalogsAsync());

            // Rule must be non-null here, unlike with Plain.c1proj, and each value must still
            // resolve whether it comes from the project's rule or from the fallback.
            Assert.NotNull(general.Rule);
            Assert.Equal("Own", await general.AssemblyName.GetEvaluatedValueAtEndAsync());
            Assert.Equal("exe", await general.OutputType.GetEvaluatedValueAtEndAsync());
            Assert.Equal("C1.Own", await general.RootNamespace.GetEvaluatedValueAtEndAsync());
        }

        [Fact]
        public async Task AContextMissingFromTheCatalogsGivesNoRuleAndReadsThroughTheFallback()
        {
            ConfiguredProject project = Open("Own.c1proj");
            // The six-argument form names a context with no file, item type or item name. The test
            // expects no catalog under "File", because catalog keys come only from Context
            // metadata or "Project".
            var general = new ConfigurationGeneral(project, await project.Services.PropertyPagesCatalog.GetCatalogsAsync(), "File", null, null, null);

            Assert.Null(general.Rule);
            Assert.Equal("Own", await general.AssemblyName.GetEvaluatedValueAtEndAsync());
            // AssemblyName still reads "Own" through the fallback, while OutputType, which was
            // "exe" in the previous test, comes back empty here.
            Assert.Equal(string.Empty, await general.OutputType.GetEvaluatedValueAtEndAsync());
        }

        private static IEnumerable<PropertyInfo> TypedProperties(Type accessor)
        {
            return accessor.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic).Where(property => property.PropertyType == typeof(IEvaluatedProperty));
        }

        private static object Create(Type accessor, params object[] arguments)
        {
            // Non-public constructors need the explicit BindingFlags, and the null binder leaves
            // reflection to match a constructor to the argument types.
            return Activator.CreateInstance(accessor, BindingFlags.Instance | BindingFlags.NonPublic, null, arguments, null);
        }

        private static ArgumentNullException ConstructorFault(Type accessor, params object[] arguments)
        {
            // Reflection wraps a constructor's exception in TargetInvocationException, so the
            // inner exception is checked. Assert.IsType demands exactly ArgumentNullException, not
            // a subclass.
            return Assert.IsType<ArgumentNullException>(Assert.Throws<TargetInvocationException>(() => Create(accessor, arguments)).InnerException);
        }
    }
}
