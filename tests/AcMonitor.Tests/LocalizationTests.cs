/*
 * Checks that L.T returns English for known Russian text when English is set and returns unknown
 * text unchanged; the finally block resets the language to Russian.
 */
namespace AcMonitor.Tests;

public class LocalizationTests
{
    [Fact]
    public void EnglishTranslatesKnownStringsAndPassesUnknownOnes()
    {
        try
        {
            L.Set("en");
            Assert.Equal("Benchmark stopped", L.T("Бенчмарк остановлен"));
            Assert.Equal("Строка, которой нет", L.T("Строка, которой нет"));
            L.Set("ru");
            Assert.Equal("Бенчмарк остановлен", L.T("Бенчмарк остановлен"));
        }
        finally { L.Set("ru"); }
    }
}
