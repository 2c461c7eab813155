/*
 * Tests the settings store, directory moving and service path matching on their own, outside the
 * wizard pages.
 */
using System.Collections.Generic;
using System.IO;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Xunit;

namespace Oblatix.ManicTime.ServerWizard.Tests
{
    public class InfrastructureTests
    {
        [Fact]
        public void SettingsKeysAreDottedPathsAndNullsAreDroppedOnSave()
        {
            var errors = new List<string>();
            // Dotted keys create nested objects, so database.name adds a database object whose
            // name is null.
            var settings = new DynamicSettings("{\"web\":{\"host\":{\"protocol\":\"http\"}}}", errors.Add)
                .Update("web.host.portNumber", "8080")
                .Update("database.name", null);

            Assert.Equal("http", settings.GetValue("web.host.protocol"));
            Assert.Equal("8080", settings.GetValue("web.host.portNumber"));
            Assert.Null(settings.GetValue("web.host.missing.key"));
            // Plain Serialize keeps the null entry; only RemoveNullValues drops it.
            Assert.Contains("\"database\"", settings.Serialize());
            Assert.DoesNotContain("name", settings.RemoveNullValues().Serialize());
            Assert.Empty(errors);

            // Unparsable JSON reports one error through the callback and leaves an empty object
            // rather than throwing.
            var broken = new DynamicSettings("{ not json", errors.Add);
            Assert.Single(errors);
            Assert.Equal("{}", broken.Serialize());
        }

        [Fact]
        public void MoveDirectoryMergesIntoAnExistingTarget()
        {
            var root = Directory.CreateTempSubdirectory("move").FullName;
            var source = Path.Combine(root, "source");
            var target = Path.Combine(root, "target");
            Directory.CreateDirectory(Path.Combine(source, "Logs"));
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(source, "Logs", "a.log"), "new");
            // The target already holds a file, so the move has to merge into it and keep that
            // file.
            File.WriteAllText(Path.Combine(target, "b.db"), "kept");

            DirectoryHelper.MoveDirectory(source, target);

            Assert.False(Directory.Exists(source));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "Logs", "a.log")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "b.db")));
            // A trailing separator doesn't make two paths unequal.
            Assert.True(DirectoryHelper.PathEquals(target + Path.DirectorySeparatorChar, target));
            Directory.Delete(root, true);
        }

        [Fact]
        public void AServiceProgramMatchesItsOwnFolderAndNoOther()
        {
            var folder = CommonSetupHelper.TargetManicTimeServerDirectory;
            var service = new WindowsServiceInfo("ManicTimeServer", Path.Combine(folder, "ManicTimeServer.exe"), "", null);

            // A service matches the folder its program lives in, and not another folder.
            Assert.True(service.PathEquals(folder));
            Assert.False(service.PathEquals(CommonSetupHelper.TargetSetupDirectory));
        }
    }
}
