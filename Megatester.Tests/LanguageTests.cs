using System.IO;
using System.Linq;
using PrileVel;
using Xunit;

namespace Megatester.Tests
{
    /// <summary>The settings window's UA/RU/EN, the Lang.Export argument and the Megatester.lng import; the command line.</summary>
    [Collection("Lang")]
    public class LanguageTests
    {
        [Fact]
        public void EachLanguageAnswersItsOwnPhrase()
        {
            Lang lang = Lang.Get();
            Assert.Equal(new[] { "UA", "RU", "EN" }, lang.Languages);
            Assert.Equal(new[] { "Зачинити", "Закрыть", "Close" }, lang.Languages.Select(l => { lang.Current = l; return lang["Close"]; }).ToArray());
        }

        [Fact]
        public void ExportedPhrasesEditedAndImportedComeBack()
        {
            Lang lang = Lang.Get();
            lang.Current = "EN";
            string file = Path.GetTempFileName();
            lang.Export(file);
            string[] lines = File.ReadAllLines(file);
            Assert.Contains("*0006 Close", lines);
            File.WriteAllLines(file, lines.Select(l => l == "*0006 Close" ? "*0006 Shut\ndown" : l));

            lang.Import(file);
            Assert.Equal("Shut\ndown", lang["Close"]);
            Assert.Equal("Settings", lang["Settings"]);
            lang.Current = "EN";
        }

        [Fact]
        public void CommandLineKeepsNamesAndSkipsWhatIsNotOne()
        {
            var line = new CommandLine(new[] { "Log.Level=Debug", "Engineer", "-x" });
            Assert.Equal(2, line.Arguments.Count);
            Assert.Equal("Debug", line.Arguments["Log.Level"]);
            Assert.Equal("", line.Arguments["Engineer"]);
        }
    }
}
