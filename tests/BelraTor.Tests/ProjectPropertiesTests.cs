/*
 * Checks both ways of getting ProjectProperties: composed by MEF from a project export alone, and
 * built directly for one item.
 */
namespace BelraTor.Tests
{
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.ProjectSystem;
    using Microsoft.VisualStudio.ProjectSystem.Properties;
    using Xunit;

    public class ProjectPropertiesTests
    {
        [Fact]
        public async Task ComposedForAProjectItsAccessorsReadThatProject()
        {
            ConfiguredProject project = AccessorTests.Open("Own.c1proj");
            // Only ProjectProperties is in the catalog, so the project must be composed in before
            // the export is requested.
            using (var container = new CompositionContainer(new TypeCatalog(typeof(ProjectProperties))))
            {
                container.ComposeExportedValue(project);
                ConfigurationGeneral general = await container.GetExportedValue<ProjectProperties>().GetConfigurationGeneralPropertiesAsync();

                Assert.NotNull(general.Rule);
                Assert.Equal("Own", await general.AssemblyName.GetEvaluatedValueAtEndAsync());
            }
        }

        [Fact]
        public async Task BuiltForAnItemItsAccessorsReadThatItemsMetadata()
        {
            ConfiguredProject project = AccessorTests.Open("Own.c1proj");
            // Single requires Own.c1proj to hold exactly one assembly reference item. The expected
            // HintPath is that item's metadata, not a project property.
            IProjectPropertiesContext reference = project.Items.Single(item => item.ItemType == AssemblyReference.PrimaryDataSourceItemType);
            AssemblyReference assembly = await new ProjectProperties(project, reference).GetAssemblyReferencePropertiesAsync();

            Assert.Equal(@"lib\System.Xml.dll", await assembly.HintPath.GetEvaluatedValueAtEndAsync());
        }
    }
}
