namespace BelraTor.Tests
{
    using System;
    using Microsoft.VisualStudio.Shell;
    using Xunit;

    public class VsPackageTests
    {
        /// <summary>
        /// The package loads Visual Studio's shell, after which XAML no longer loads in that
        /// AppDomain, so it is created in one of its own.
        /// </summary>
        [Fact]
        public void ThePackageIsRegisteredUnderItsGuid()
        {
            AppDomain visualStudio = AppDomain.CreateDomain("Visual Studio", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                visualStudio.DoCallBack(CreatePackage);
                Assert.Equal(new Guid(VsPackage.PackageGuid), visualStudio.GetData("PackageGuid"));
            }
            finally
            {
                AppDomain.Unload(visualStudio);
            }
        }

        private static void CreatePackage()
        {
            object package = new VsPackage();
            AppDomain.CurrentDomain.SetData("PackageGuid", package is Package ? package.GetType().GUID : Guid.Empty);
        }
    }
}
