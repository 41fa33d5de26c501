/*
 * Tests ProblemDetector's two jobs. Check gives one alert per call once a rule has held for ten
 * seconds, then stays quiet for that rule until its repeat time passes. Reason names the first
 * bottleneck it finds in a fixed order. Hot builds a ready snapshot that breaks both the CPU
 * temperature rule and the RAM rule.
 */
using AcMonitor.Monitoring;

namespace AcMonitor.Tests;

public class ProblemDetectorTests
{
    private static HwSnapshot Hot() => new() { Ready = true, CpuTemp = 97, RamLoad = 95 };

    [Fact]
    public void AlertsAfterHoldTimeOncePerCheckAndNotAgainWithinRepeat()
    {
        L.Set("ru");
        var d = new ProblemDetector();
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0);

        Assert.Null(d.Check(Hot(), t0));                      // both rules start their hold time
        Assert.Null(d.Check(Hot(), t0.AddSeconds(9)));
        var first = d.Check(Hot(), t0.AddSeconds(10));
        Assert.NotNull(first);
        Assert.Equal("⚠ ЦП 97 °C", first!.Short);             // one alert per check: the CPU rule comes first
        var second = d.Check(Hot(), t0.AddSeconds(11));
        Assert.Equal("⚠ ОЗУ 95%", second!.Short);             // the RAM rule's turn on the next check
        Assert.Null(d.Check(Hot(), t0.AddMinutes(5)));        // both within their repeat time
        // At 10 min 10 s the repeat time has run out and an alert comes again.
        Assert.NotNull(d.Check(Hot(), t0.AddMinutes(10).AddSeconds(10)));

        // Both a snapshot without Ready and a null snapshot are ignored, however high the reading.
        Assert.Null(d.Check(new HwSnapshot { CpuTemp = 120 }, t0.AddHours(1)));   // not ready
        Assert.Null(d.Check(null, t0.AddHours(1)));
    }

    [Fact]
    public void ReasonPicksTheFirstBottleneckInItsOrder()
    {
        L.Set("ru");
        Assert.Equal("ОЗУ 95%", ProblemDetector.Reason(Hot()));
        // High RAM ranks above CPU overheating, and overheating ranks above a GPU at 99%.
        Assert.Equal("перегрев ЦП 97 °C", ProblemDetector.Reason(new HwSnapshot { Ready = true, CpuTemp = 97, GpuLoad = 99 }));
        Assert.Equal("упор в видеокарту", ProblemDetector.Reason(new HwSnapshot { Ready = true, GpuLoad = 99 }));
        // One core at 98% counts as a CPU limit while the GPU is at 50%.
        Assert.Equal("упор в процессор", ProblemDetector.Reason(new HwSnapshot { Ready = true, GpuLoad = 50, CoreLoads = [20, 98] }));
        // With no limit found, or a snapshot that is not ready, the result is an empty string.
        Assert.Equal("", ProblemDetector.Reason(new HwSnapshot { Ready = true, GpuLoad = 50 }));
        Assert.Equal("", ProblemDetector.Reason(new HwSnapshot { CpuTemp = 120 }));
    }
}
