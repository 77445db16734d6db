/*
 * Round-trip checks for the CSV and StringJson status formats, including null values.
 */
using IxnoMex.ELog.DataModels;
using IxnoMex.ELog.StatusOutputTypes;
using Xunit;

namespace IxnoMex.ELog.Tests;

public class StatusOutputTests
{
    [Fact]
    public void CsvWritesEntriesAndReadsThemBack()
    {
        var csv = new StatusOutputCsv();
        var entries = new List<StatusEntry>
        {
            new() { ts = "2026-12-13T10:00:00Z", gps = new GpsEntry { lat = 59.1234, lon = 24.5 }, sig = 3, speed = 12.25, course = null },
            new() { ts = "2026-12-13T09:59:00Z", gps = new GpsEntry { lat = -1.5, lon = null }, sig = 0, speed = 0, course = 180 }
        };

        var text = csv.ToString(entries);
        // The replace removes the Environment.NewLine difference between platforms. The null
        // course leaves a trailing comma.
        Assert.StartsWith("2026-12-13T10:00:00Z,59.1234,24.5,3,12.25,\n", text.Replace("\r\n", "\n"));

        // The extra newlines make blank lines that ToModels must skip.
        var back = csv.ToModels("\n" + text + "\n");
        Assert.Equal(2, back.Count);
        Assert.Equal(59.1234, back[0].gps.lat);
        Assert.Null(back[0].course);
        Assert.Null(back[1].gps.lon);
        Assert.Equal(180, back[1].course);
        // Writing the parsed entry again must give the same line, with its null lon and zero
        // speed.
        Assert.Equal(csv.ToString(entries[1]), csv.ToString(back[1]));
    }

    [Fact]
    public void StringJsonReadsBackOneEntryItWrote()
    {
        var stringJson = new StringJson();
        var entry = new StatusEntry { ts = "2026-12-13T10:00:00Z", gps = new GpsEntry { lat = 59.1234, lon = null }, sig = 3, speed = 12.25, course = 270 };

        // ToModel, for one entry, is not part of IStatusOutput.
        var back = stringJson.ToModel(stringJson.ToString(entry));

        Assert.Equal(59.1234, back.gps.lat);
        Assert.Null(back.gps.lon);
        Assert.Equal(3, back.sig);
        Assert.Equal(12.25, back.speed);
        Assert.Equal(270, back.course);
    }
}
