using Solvomex.Core.Discovery;
using Solvomex.Core.Usb;
using Xunit;

namespace Solvomex.Core.Tests;

public class UsbTests
{
    [Fact]
    public void BoardReadingsGiveTheConditionTheUsbStatusShows()
    {
        // A status as the board sends it (STATUS over the cable, or /api/info), plus the fields under test.
        const string me = "\"sn\":\"0a1b2c3d4e5f\",\"fw\":\"2.4.1\",\"proto\":5";
        var cases = new (string Json, PrinterCondition Want, string Key)[]
        {
            ("\"mf\":0,\"jst\":0", PrinterCondition.Ready, "state.ready"),
            ("\"ota\":3,\"otap\":40,\"mf\":6", PrinterCondition.Updating, "state.ota.usb"),  // the update comes first
            ("\"ota\":-1,\"mf\":6,\"jst\":2", PrinterCondition.PaperOut, "state.paper"),    // a fault before the job
            ("\"mf\":2", PrinterCondition.ServiceError, "state.service"),
            ("\"mf\":4", PrinterCondition.CoverOpen, "state.door"),
            ("\"mf\":7", PrinterCondition.PaperReloaded, "state.resuming"),
            ("\"mf\":9", PrinterCondition.Unsupported, "state.nomodel"),
            ("\"mf\":11", PrinterCondition.Ready, "state.ready"),                          // asleep: wakes for a job
            ("\"jst\":4", PrinterCondition.Printing, "state.printing"),
            ("\"jst\":5", PrinterCondition.Warming, "state.warmup"),
            ("\"uhold\":1,\"jst\":0", PrinterCondition.Printing, "state.printing"),          // the cable's own hold
            ("\"uhold\":1,\"ust\":0,\"jst\":0", PrinterCondition.Ready, "state.ready"),
            ("\"jst\":0,\"est\":\"4541\"", PrinterCondition.Printing, "state.printing"),     // the last sheet going out
        };
        foreach (var (json, want, key) in cases)
        {
            var board = BoardInfo.Parse("{" + me + "," + json + "}");
            Assert.True(board.LooksLikeSolvomex);
            var got = PrinterConditions.Of(board);
            Assert.True(got == want, $"{json}: {got}, not {want}");
            var usb = new UsbState(true, 1, board.Serial, got, false, false);
            Assert.Equal(key, usb.Key);
            Assert.Equal(want == PrinterCondition.Ready, usb.Ready);
        }
    }
}
