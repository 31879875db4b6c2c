using System.IO;
using MivoVo;
using Xunit;

namespace MivoVo.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void RenderSettingsFillTheOutputPathAndRoundTrip()
        {
            Scene scene = new Scene();
            RenderSettings rs = scene.renderSettings;
            string sceneFile = Path.Combine(Path.GetTempPath(), "scenes", "room.ArScene");
            rs.SetOutputFile(sceneFile);
            Assert.Equal(Path.Combine(Path.GetTempPath(), "scenes", "room"), rs.OutputFile);
            rs.OutputName = "final";
            rs.OutputFolder = "/renders";
            rs.SetOutputFile(sceneFile);
            Assert.Equal("/renders" + Path.DirectorySeparatorChar + "final", rs.OutputFile);

            rs.Width = 1920;
            rs.Constraint = ConstraintType.Iterations;
            rs.OutputFormat = OutputType.PngWithAlpha;
            RenderSettings copy = RenderSettings.CreateFromString(rs.WriteToString(), new Scene());
            Assert.Equal(1920, copy.Width);
            Assert.Equal(ConstraintType.Iterations, copy.Constraint);
            Assert.Equal(OutputType.PngWithAlpha, copy.OutputFormat);
            Assert.Equal("final", copy.OutputName);
        }
    }
}
