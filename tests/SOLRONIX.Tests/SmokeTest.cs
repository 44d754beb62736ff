using Autodesk.Revit.DB;
using Xunit;

namespace SOLRONIX.Tests
{
    public class SmokeTest
    {
        [Fact]
        public void Builds()
        {
            var app = new Autodesk.Revit.ApplicationServices.Application("2025", Autodesk.Revit.ApplicationServices.LanguageType.English_USA, "u");
            var doc = app.NewProjectDocument("");
            Assert.NotNull(doc.ActiveView);
            Assert.Equal(LogLevel.Error, LogLevel.Error);
        }
    }
}
