/*
 * Checks that the static Loc, keyed by the Russian source text, gives English strings and plurals
 * after Set("en") and passes unknown keys through unchanged. The finally sets the language back to
 * Russian for other tests.
 */
using PrineTo.Core;
using Xunit;

namespace PrineTo.Tests
{
    public class LocTests
    {
        [Fact]
        public void EnglishTranslatesEveryTableAndPluralsAndKeepsUnknownKeys()
        {
            try
            {
                Loc.Set("en");
                Assert.Equal("RETRY", Loc.T("ПОВТОРИТЬ"));                       // LocEn
                Assert.Equal("No project selected", Loc.T("Проект не выбран"));  // LocTerraUi
                Assert.Equal("5 GB free on drive C:", Loc.F("на диске {0} свободно {1}", "C:", "5 GB")); // LocTerraFlow
                Assert.Equal("file", Loc.Plural(1, "файл", "файла", "файлов"));
                Assert.Equal("files", Loc.Plural(2, "файл", "файла", "файлов"));
                Assert.Equal("Нет такого ключа", Loc.T("Нет такого ключа"));

                Loc.Set("ru");
                Assert.Equal("ПОВТОРИТЬ", Loc.T("ПОВТОРИТЬ"));
                Assert.Equal("файла", Loc.Plural(2, "файл", "файла", "файлов"));
                // Russian has three plural forms: 2 takes the second and 5 the third, while
                // English uses only singular for 1 and plural for 2.
                Assert.Equal("файлов", Loc.Plural(5, "файл", "файла", "файлов"));
            }
            finally { Loc.Set("ru"); }
        }
    }
}
