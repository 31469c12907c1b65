using System;
using Pelvedor.Melvolio;
using Xunit;

namespace Melvolio.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// A hoo counts as new here once per place, but as new to the session only the first time
        /// it is ever met.
        /// </summary>
        [Fact]
        public void AddHooCountsNewAtThisPlaceApartFromNewThisSession()
        {
            const string first = "00AB00000101";
            const string second = "00AB00000102";
            Program.ResetLocation();
            int session = Program.HooCount;

            Assert.True(Program.AddHoo(first));
            Assert.False(Program.AddHoo(first));
            Assert.Equal(1, Program.HooCountAtCurrentLocation);
            Assert.Equal(1, Program.NewHooCountAtCurrentLocation);
            Assert.Equal(session + 1, Program.HooCount);

            Program.ResetLocation();
            Assert.Equal(0, Program.HooCountAtCurrentLocation);
            Assert.Equal(0, Program.NewHooCountAtCurrentLocation);

            // Met earlier this session: new at this place, not new to the session.
            Assert.True(Program.AddHoo(first));
            Assert.True(Program.AddHoo(second));
            Assert.Equal(2, Program.HooCountAtCurrentLocation);
            Assert.Equal(1, Program.NewHooCountAtCurrentLocation);
            Assert.Equal(session + 2, Program.HooCount);
        }

        /// <summary>
        /// The "ago" ladder for a span back from now: calendar days for yesterday and weekdays,
        /// rounded units otherwise, nothing for the future.
        /// </summary>
        [Fact]
        public void TimeSpanStringOfASpanPicksTheRightUnit()
        {
            DateTime yesterdayNoon = DateTime.Now.Date.AddDays(-1).AddHours(12);
            DateTime threeDaysBack = DateTime.Now.Date.AddDays(-3).AddHours(12);

            Assert.Equal("long time", Program.TimeSpanString(TimeSpan.FromDays(101)));
            Assert.Equal("100 days ago", Program.TimeSpanString(TimeSpan.FromDays(100)));
            Assert.Equal("yesterday", Program.TimeSpanString(DateTime.Now - yesterdayNoon));
            Assert.Equal(threeDaysBack.ToString("dddd"), Program.TimeSpanString(DateTime.Now - threeDaysBack));
            Assert.Equal("2 hours ago", Program.TimeSpanString(TimeSpan.FromMinutes(90)));
            Assert.Equal("1 hour ago", Program.TimeSpanString(TimeSpan.FromMinutes(59.6)));
            Assert.Equal("2 mins ago", Program.TimeSpanString(TimeSpan.FromSeconds(90)));
            Assert.Equal("1 min ago", Program.TimeSpanString(TimeSpan.FromSeconds(59.6)));
            Assert.Equal("59 secs ago", Program.TimeSpanString(TimeSpan.FromSeconds(59.4)));
            Assert.Equal("1 sec ago", Program.TimeSpanString(TimeSpan.FromSeconds(1)));
            Assert.Equal("0 secs ago", Program.TimeSpanString(TimeSpan.FromSeconds(-0.4)));
            Assert.Equal("", Program.TimeSpanString(TimeSpan.FromSeconds(-1)));
        }

        /// <summary>
        /// Between two times the days are rounded: just over 12 hours is already "Yesterday", 36
        /// hours a weekday, from 6.5 days the date, and past 500 days "long time".
        /// </summary>
        [Fact]
        public void TimeSpanStringBetweenTwoTimesRoundsDays()
        {
            DateTime now = new DateTime(2024, 5, 15, 12, 0, 0);

            Assert.Equal("long time", Program.TimeSpanString(now, now.AddDays(-501)));
            Assert.Equal(now.AddDays(-500).ToShortDateString(), Program.TimeSpanString(now, now.AddDays(-500)));
            Assert.Equal(now.AddDays(-6.6).ToShortDateString(), Program.TimeSpanString(now, now.AddDays(-6.6)));
            Assert.Equal("Friday", Program.TimeSpanString(now, now.AddDays(-5.4)));
            Assert.Equal("Tuesday", Program.TimeSpanString(now, now.AddHours(-36)));
            Assert.Equal("Yesterday", Program.TimeSpanString(now, now.AddHours(-35.9)));
            Assert.Equal("Yesterday", Program.TimeSpanString(now, now.AddHours(-12.1)));
            Assert.Equal("12 hours ago", Program.TimeSpanString(now, now.AddHours(-12)));
            Assert.Equal("1 hour ago", Program.TimeSpanString(now, now.AddMinutes(-59.6)));
            Assert.Equal("2 mins ago", Program.TimeSpanString(now, now.AddSeconds(-90)));
            Assert.Equal("59 secs ago", Program.TimeSpanString(now, now.AddSeconds(-59.4)));
            Assert.Equal("", Program.TimeSpanString(now, now.AddSeconds(1)));
        }

        /// <summary>
        /// The compact ladder: d, hr, m, s, each rounded on its own.
        /// </summary>
        [Fact]
        public void ShortTimeSpanStringPicksTheRightUnit()
        {
            Assert.Equal("long time", Program.ShortTimeSpanString(TimeSpan.FromDays(101)));
            Assert.Equal("100d", Program.ShortTimeSpanString(TimeSpan.FromDays(100)));
            Assert.Equal("1d", Program.ShortTimeSpanString(TimeSpan.FromHours(23.6)));
            Assert.Equal("2hr", Program.ShortTimeSpanString(TimeSpan.FromMinutes(90)));
            Assert.Equal("1hr", Program.ShortTimeSpanString(TimeSpan.FromMinutes(59.6)));
            Assert.Equal("1m", Program.ShortTimeSpanString(TimeSpan.FromSeconds(59.6)));
            Assert.Equal("59s", Program.ShortTimeSpanString(TimeSpan.FromSeconds(59.4)));
            Assert.Equal("", Program.ShortTimeSpanString(TimeSpan.FromSeconds(-1)));
        }
    }
}
