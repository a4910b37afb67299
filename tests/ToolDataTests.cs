/*
 * Checks how ToolData takes a display name and version from a .tsep file name or an installed
 * package record, how tools sort, and how it reads and deletes package files, using a Sandbox
 * where files or settings are touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.TeklaExtensionPackage.Objects;
using Xunit;
using ZendaTix.InstallerData;

namespace ZendaTix.Tests
{
    public class ToolDataTests
    {
        /// <summary>
        /// Expected rules: underscores become spaces, the dashed or dotted last segment is the
        /// version, a _net segment and parentheses are dropped, and a trailing V2 is wrapped in
        /// parentheses.
        /// </summary>
        [Theory]
        [InlineData("Tool_Name_1-2-3.tsep", "Tool Name", "1.2.3")]
        [InlineData("Beam_Tool_2.0.tsep", "Beam Tool", "2.0")]
        [InlineData("Stair_net_Tool_1-0.tsep", "Stair Tool", "1.0")]
        [InlineData("Rebar_(Pro)_1-0.tsep", "Rebar Pro", "1.0")]
        [InlineData("Grid_Tool_V2_1-0.tsep", "Grid Tool (V2)", "1.0")]
        public void NameAndVersionComeFromTheFileName(string file, string name, string version)
        {
            // No file exists at this path; only its name is used.
            var tool = new ToolData(Path.Combine(Path.GetTempPath(), file));
            Assert.Equal(name, tool.Name);
            Assert.Equal(new Version(version), tool.Version);
        }

        [Fact]
        public void InstalledRecordGivesTheSameNameAsTheFileName()
        {
            using (var sandbox = new Sandbox()) {
                sandbox.InstallElsewhere("Grid_net_Tool_V2_1-0.tsep", "Grid_net_Tool_V2", "1.0");
                // Single fails unless exactly one installed record exists, the one
                // InstallElsewhere just wrote.
                var tool = new ToolData(new TepInstalledPackagesTracker().PackageRecords.Single());
                Assert.Equal(new ToolData("Grid_net_Tool_V2_1-0.tsep").Name, tool.Name);
                Assert.Equal(new Version(1, 0), tool.Version);
            }
        }

        [Fact]
        public void SortingPutsEnvironmentsFirstAndTheNewestVersionOfANameFirst()
        {
            var tools = new[] {"Beam_Tool_1-0", "Beam_Tool_1-1", "Anchor_Tool_1-0", "SysaRa_Environment_1-0"}
                .Select(name => new ToolData(name + ".tsep")).ToList();
            // Expected order: Environment names first, then names alphabetically, and within one
            // name the higher version first, e.g. Beam 1.1 before 1.0.
            tools.Sort();
            Assert.Equal(new[] {"[SysaRa Environment] [1.0]", "[Anchor Tool] [1.0]", "[Beam Tool] [1.1]", "[Beam Tool] [1.0]"},
                tools.Select(tool => tool.ToString()));
        }

        [Fact]
        public void GetPackageReadsTheProductAndDeleteTSEPRemovesTheFile()
        {
            using (var sandbox = new Sandbox()) {
                var valid = sandbox.MakePackage("Beam_Tool_1-0.tsep", "Beam_Tool", "1.0");
                Assert.Equal("Beam_Tool", ToolData.GetPackage(valid).Name);
                // An empty manifest version makes GetPackage return null.
                Assert.Null(ToolData.GetPackage(sandbox.MakePackage("Bad_Tool_1-0.tsep", "Bad_Tool", "")));

                var tool = new ToolData(valid);
                tool.DeleteTSEP();
                Assert.False(File.Exists(valid));
                // Deleting again after the file is gone must not throw.
                tool.DeleteTSEP();
            }
        }
    }
}
