/*
 * Checks which feature the wizard picks from the configuration it finds on disk, and which page
 * the first Next leads to, using the helpers of WizardTest. Found settings are read back from
 * CommonSetupHelper.ServerConfiguration to show what was carried into the new setup.
 */
using System.IO;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.ServerWizard.DatabaseStructureCreation;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection;
using Oblatix.ManicTime.ServerWizard.ServerWizard.Initial;
using Oblatix.ManicTime.ServerWizard.ServerWizard.ServerShutdownNotification;
using Xunit;

namespace Oblatix.ManicTime.ServerWizard.Tests
{
    public class FeatureSelectionTests : WizardTest
    {
        [Fact]
        public void NothingFoundCreatesNew()
        {
            StartWizard();

            Assert.Equal(FeatureEnum.CreateNew, CommonSetupHelper.SelectedFeature);
            // With nothing on disk the page still selects CreateNew, but reports that no feature
            // was found.
            Assert.False(PageOf<FeatureSelectionViewModel>().IsFeatureFound);
            Next();
            Assert.IsType<InitialViewModel>(Page);
        }

        [Fact]
        public void OldConfigurationFileIsUpgradedWithItsValuesAndTheDefaults()
        {
            WriteOldConfiguration(Target, "9090");
            StartWizard();

            Assert.Equal(FeatureEnum.Upgrade, PageOf<FeatureSelectionViewModel>().FoundFeature);
            Next();

            Assert.IsType<ServerShutdownNotificationViewModel>(Page);
            Assert.Equal(FeatureEnum.Upgrade, CommonSetupHelper.SelectedFeature);
            // Besides the port written into the old file, the upgraded configuration must hold the
            // three values below.
            Assert.Equal("9090", CommonSetupHelper.ServerConfiguration.GetValue("web.host.portNumber"));
            Assert.Equal("http", CommonSetupHelper.ServerConfiguration.GetValue("web.host.protocol"));
            Assert.Equal("ManicTime Server", CommonSetupHelper.ServerConfiguration.GetValue("service.name"));
            Assert.Equal("Windows", CommonSetupHelper.ServerConfiguration.GetValue("web.authentication.type"));
        }

        [Fact]
        public void SettingsFileInTheTargetFolderIsUsed()
        {
            WriteSettings(Target, "{\"web\":{\"host\":{\"portNumber\":\"8181\"}}}");
            StartWizard();

            Assert.Equal(FeatureEnum.UseExisting, CommonSetupHelper.SelectedFeature);
            Next();

            Assert.IsType<DatabaseStructureCreationViewModel>(Page);
            Assert.Equal("8181", CommonSetupHelper.ServerConfiguration.GetValue("web.host.portNumber"));
        }

        [Fact]
        public void SettingsFileInAnotherSourceFolderIsAServiceUpgrade()
        {
            // The settings go to WorkDir, not Target, so they belong to another installation
            // folder.
            WriteSettings(WorkDir, "{\"web\":{\"host\":{\"portNumber\":\"8282\"}}}");
            // StartWizard is replaced by these steps so that the source folder can be set before
            // the wizard and its first page are attached to views.
            BuildShell();
            CommonSetupHelper.SourceManicTimeServerDirectory = WorkDir;
            Wizard.ViewAttached(new object());
            Page.ViewAttached(View);

            Assert.Equal(FeatureEnum.ServiceUpgrade, CommonSetupHelper.SelectedFeature);
            Next();
            Assert.IsType<ServerShutdownNotificationViewModel>(Page);
            Assert.Equal("8282", CommonSetupHelper.ServerConfiguration.GetValue("web.host.portNumber"));
        }

        [Fact]
        public void CreateNewCanBeChosenOverAFoundFeature()
        {
            WriteSettings(Target, "{\"web\":{\"host\":{\"portNumber\":\"8181\"}}}");
            StartWizard();

            // Choosing CreateNew overrides the found UseExisting feature, and the port assert
            // below shows the found settings are then dropped.
            PageOf<FeatureSelectionViewModel>().CreateNew = true;
            Next();

            Assert.IsType<InitialViewModel>(Page);
            Assert.Equal(FeatureEnum.CreateNew, CommonSetupHelper.SelectedFeature);
            Assert.Null(CommonSetupHelper.ServerConfiguration.GetValue("web.host.portNumber"));
        }
    }
}
