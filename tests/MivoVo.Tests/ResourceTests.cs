/*
 * Tests settings storage, file lookup, localized strings and render-settings output paths. AppData
 * writes to a per-application folder under local application data, so each run uses a fresh random
 * name and deletes that folder afterwards. The locator and string tests likewise create their
 * files in the temp folder or beside the assembly and remove them in finally blocks.
 */
using System;
using System.Drawing;
using System.IO;
using MivoVo;
using Xunit;

namespace MivoVo.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void AppDataSavesAndReadsSettings()
        {
            // A unique application name guarantees no settings exist yet, which the false
            // BeginLoad and the -1 from ReadInt depend on.
            string app = "tests" + Guid.NewGuid().ToString("N");
            AppData data = AppData.Create(app, "1.0");
            Assert.False(data.BeginLoad());
            Assert.Equal(-1, data.ReadInt("Count"));
            try
            {
                // Writes are bracketed by BeginSave and EndSave, and each value is read back below
                // with the reader matching its type.
                Assert.True(data.BeginSave());
                data.Save("Position", new Point(10, 20));
                data.Save("Size", new Size(640, 480));
                data.Save("Count", 7);
                data.Save("Maximized", true);
                data.Save("Title", "Room");
                data.Save("Zoom", 1.25);
                data.Save("Gamma", 2.2f);
                Assert.True(data.EndSave());

                // A second instance with the same name and version reads the values back, so they
                // were persisted to storage, not held in the first object.
                AppData read = AppData.Create(app, "1.0");
                Assert.True(read.BeginLoad());
                Assert.Equal(new Point(10, 20), read.ReadPoint("Position"));
                Assert.Equal(new Size(640, 480), read.ReadSize("Size"));
                Assert.Equal(7, read.ReadInt("Count"));
                Assert.True(read.ReadBool("Maximized"));
                Assert.Equal("Room", read.ReadString("Title"));
                Assert.Equal(1.25, read.ReadDouble("Zoom"));
                Assert.Equal(2.2f, read.ReadSingle("Gamma"));
                Assert.True(read.EndLoad());

                // Absent keys give defaults: -1 for numbers and for each coordinate of a point,
                // false for bools, and null for strings.
                Assert.Equal(new Point(-1, -1), read.ReadPoint("Missing"));
                Assert.Equal(-1, read.ReadInt("Missing"));
                Assert.False(read.ReadBool("Missing"));
                Assert.Null(read.ReadString("Missing"));
                // Reading a string-valued key as a double also gives -1 instead of throwing.
                Assert.Equal(-1, read.ReadDouble("Title"));
                // A different version string finds nothing, so the version is part of where
                // settings are looked up.
                Assert.False(AppData.Create(app, "2.0").BeginLoad());
            }
            finally
            {
                // This removes the folder where the settings for this application name were
                // stored.
                Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivoVo", app), true);
            }
        }

        [Fact]
        public void ResourcesAreFoundBesideTheSceneAndStringsAreLocalized()
        {
            string sceneFolder = Path.Combine(Path.GetTempPath(), "scene" + Guid.NewGuid().ToString("N"));
            string texture = Path.Combine(sceneFolder, "maps", "wood.png");
            Directory.CreateDirectory(Path.GetDirectoryName(texture));
            File.WriteAllText(texture, "");
            try
            {
                ResourceLocator locator = new ResourceLocator();
                // A path that exists is returned unchanged.
                Assert.Equal(texture, locator.FindFile(texture));
                // A missing path is found by its file name under the scene folder, here in the
                // maps subfolder.
                Assert.Equal(texture, locator.FindFile(@"/elsewhere/wood.png", sceneFolder));
                // A name that exists nowhere gives null, with or without a scene folder.
                Assert.Null(locator.FindFile("/elsewhere/oak.png", sceneFolder));
                Assert.Null(locator.FindFile("/elsewhere/oak.png"));
            }
            finally
            {
                Directory.Delete(sceneFolder, true);
            }

            // The strings file is read from a Languages folder beside the assembly that defines
            // Scene, named for the en-US culture.
            string languages = Path.Combine(Path.GetDirectoryName(typeof(Scene).Assembly.Location), "Languages");
            string strings = Path.Combine(languages, "ArStudioStrings.en-US.xml");
            Directory.CreateDirectory(languages);
            // There are four entries: one with both texts, one with only English, one with only a
            // key, and one with no key.
            File.WriteAllText(strings, "<Strings><Menu><S key=\"Open\" localized=\"Ouvrir\" english=\"Open\"/>" +
                "<S key=\"Save\" english=\"Save scene\"/><S key=\"Close\"/><S localized=\"no key\"/></Menu></Strings>");
            try
            {
                var menu = Utils.LoadLocalizedStrings("Menu");
                // The entry with no key is dropped, leaving 3.
                Assert.Equal(3, menu.Count);
                // Lookup prefers the localized text, then the English text, then the key itself;
                // an unknown key comes back unchanged.
                Assert.Equal("Ouvrir", Utils.GetLocalizedString("Open", menu));
                Assert.Equal("Save scene", Utils.GetLocalizedString("Save", menu));
                Assert.Equal("Close", Utils.GetLocalizedString("Close", menu));
                Assert.Equal("Quit", Utils.GetLocalizedString("Quit", menu));
                // A section absent from the file gives an empty collection.
                Assert.Empty(Utils.LoadLocalizedStrings("Toolbar"));
                Assert.Equal("Quit", Utils.GetLocalizedString("Quit", null));
            }
            finally
            {
                Directory.Delete(languages, true);
            }
            // Once the Languages folder is gone, loading gives null instead of an empty
            // collection.
            Assert.Null(Utils.LoadLocalizedStrings("Menu"));
        }

        [Fact]
        public void RenderSettingsFillTheOutputPathAndRoundTrip()
        {
            Scene scene = new Scene();
            RenderSettings rs = scene.renderSettings;
            string sceneFile = Path.Combine(Path.GetTempPath(), "scenes", "room.ArScene");
            // With no name or folder set, the output path is the scene file's path without its
            // extension.
            rs.SetOutputFile(sceneFile);
            Assert.Equal(Path.Combine(Path.GetTempPath(), "scenes", "room"), rs.OutputFile);
            rs.OutputName = "final";
            rs.OutputFolder = "/renders";
            // Once OutputName and OutputFolder are set, they replace the scene file's name and
            // folder.
            rs.SetOutputFile(sceneFile);
            Assert.Equal("/renders" + Path.DirectorySeparatorChar + "final", rs.OutputFile);

            rs.Width = 1920;
            rs.Constraint = ConstraintType.Iterations;
            rs.OutputFormat = OutputType.PngWithAlpha;
            // The settings are round-tripped through their string form into a copy owned by a new
            // scene.
            RenderSettings copy = RenderSettings.CreateFromString(rs.WriteToString(), new Scene());
            Assert.Equal(1920, copy.Width);
            Assert.Equal(ConstraintType.Iterations, copy.Constraint);
            Assert.Equal(OutputType.PngWithAlpha, copy.OutputFormat);
            Assert.Equal("final", copy.OutputName);
        }
    }
}
