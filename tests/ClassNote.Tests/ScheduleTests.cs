/*
 * Reads the SchoolPeriods table copied to the output folder and checks Resolve and Axis. Resolve
 * turns a date, room and period span into times or a note, and Axis gives the merged weekday rows.
 * Weekday times vary by the room's zone, while weekends use their own table. Spans that cut a
 * block, unlisted periods and unmatched zones give text without times.
 */
using ClassNote.Desktop;

namespace ClassNote.Tests;

public class ScheduleTests
{
    static readonly SchoolPeriods School = SchoolPeriods.Read(Path.Combine(AppContext.BaseDirectory, SchoolPeriods.Resource))!;
    static readonly DateOnly Tuesday = new(2026, 9, 1), Saturday = new(2026, 9, 5);

    [Fact]
    public void ShippedTableResolvesPeriodsThreeAndFourByZoneOnWeekdays()
    {
        Assert.Equal("齐齐哈尔工程学院", School.SchoolName);
        Assert.Equal(new DateOnly(2026, 8, 31), School.EffectiveFrom);
        Assert.Equal("09:55–11:30", School.Resolve(Tuesday, "A3-201", 3, 4).Display);
        Assert.Equal("10:15–11:50", School.Resolve(Tuesday, "Ｂ２-105", 3, 4).Display);
        Assert.Equal("08:00–11:50", School.Resolve(Tuesday, "西区实训楼", 1, 4).Range);
    }

    [Fact]
    public void WeekendsHaveTheirOwnTable()
    {
        Assert.Equal("10:20–11:55", School.Resolve(Saturday, "A3-201", 3, 4).Range);
        Assert.Equal("10:20–11:55", School.Resolve(Saturday, "图书馆", 3, 4).Range);
        Assert.Equal("该节次未列入学校作息表", School.Resolve(Saturday, "A3-201", 9, 10).Display);
    }

    [Fact]
    public void PartsOfBlocksUnlistedPeriodsAndUnclearZonesGiveNoTimes()
    {
        // Period 3 alone cuts the 3–4 block, so Start is null and Range empty, while Display names
        // the merged block.
        var part = School.Resolve(Tuesday, "A3-201", 3, 3);
        Assert.Null(part.Start);
        Assert.Equal("校方合并时段 09:55–11:30", part.Display);
        Assert.Equal("", part.Range);
        Assert.Equal("该节次未列入学校作息表", School.Resolve(Tuesday, "A3-201", 11, 13).Display);
        Assert.Equal("教学区待核对", School.Resolve(Tuesday, "A1 实训楼", 3, 4).Display);
        Assert.Equal("08:00–09:35", School.Resolve(Tuesday, "A1 实训楼", 1, 2).Display);
    }

    [Fact]
    public void AxisMergesWeekdayBlocks()
    {
        // Axis returns a row's period span and its label. Periods 1–2 share one time, 3–4 differ
        // by zone, and period 2 inside a block gets an empty label.
        Assert.Equal((2, "08:00–09:35"), School.Axis(1));
        Assert.Equal((4, "按教学区"), School.Axis(3));
        Assert.Equal((2, ""), School.Axis(2));
    }

    [Fact]
    public void AnInvalidZonePatternReadsAsNull()
    {
        var path = Path.GetTempFileName();
        try
        {
            // Swapping the zone pattern for an unbalanced regex must make Read return null instead
            // of throwing.
            File.WriteAllText(path, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, SchoolPeriods.Resource)).Replace("^(A\\\\d|东区)", "(A"));
            Assert.Null(SchoolPeriods.Read(path));
        }
        finally { File.Delete(path); }
    }
}
