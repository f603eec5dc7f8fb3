/*
 * Checks the phrase tables that Lang.Get() returns and how CommandLine parses arguments. The
 * shared "Lang" collection keeps this class and StrokeMeasurementTests from running in parallel,
 * since both depend on the singleton's current language.
 */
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
            // The replacement holds a real line break, so the file gets "*0006 Shut" and "down" on
            // two lines; the import must read them back as one phrase.
            File.WriteAllLines(file, lines.Select(l => l == "*0006 Close" ? "*0006 Shut\ndown" : l));

            Assert.PropertyChanged(lang, "Item[]", () => lang.Import(file));
            Assert.Equal("Shut\ndown", lang["Close"]);
            Assert.Equal("Settings", lang["Settings"]);
            lang.Current = "UA";
            lang.Current = "EN";
            Assert.Equal("Shut\ndown", lang["Close"]);

            // Writing back the exported lines restores the original phrase for the other tests
            // that share the singleton.
            File.WriteAllLines(file, lines);
            lang.Import(file);
        }

        [Fact]
        public void CommandLineKeepsNamesAndSkipsWhatIsNotOne()
        {
            // "-x" is no name and is skipped; "Engineer" has no value and maps to ""; the repeated
            // Log.Level keeps its later value, leaving two entries.
            var line = new CommandLine(new[] { "Log.Level=Info", "Engineer", "-x", "Log.Level=ScopeTrace" });
            Assert.Equal(2, line.Arguments.Count);
            Assert.Equal("ScopeTrace", line.Arguments["Log.Level"]);
            Assert.Equal("", line.Arguments["Engineer"]);

            Logger.Level = Logger.LogLevel.ScopeTrace;
            Logger.Write("APP", Logger.LogLevel.ScopeTrace, "Arg {0}", "Log.Level");
            Logger.Level = Logger.LogLevel.Info;
        }
    }
}
