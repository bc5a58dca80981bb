using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Valridor.Windows.Shared.Helpers;
using Valridor.Windows.Shared.Models;
using Xunit;

namespace Prinetor.Tests
{
    /// <summary>
    /// One case changes the machine's time zone, so the class runs alone.
    /// </summary>
    [Collection("path")]
    public class ConverterTests
    {
        [Fact]
        public void A_token_expiry_is_written_as_seconds_since_the_epoch_and_read_back()
        {
            var json = JsonConvert.SerializeObject(new JwtPayload { Expires = new DateTime(2030, 1, 1, 0, 0, 10, DateTimeKind.Utc) });
            // 2030-01-01 00:00:00 UTC is 1893456000 seconds after the epoch, so ten seconds later
            // gives 1893456010.
            Assert.Contains("\"exp\":1893456010", json);
            Assert.Equal(new DateTime(2030, 1, 1, 0, 0, 10, DateTimeKind.Utc), JsonConvert.DeserializeObject<JwtPayload>(json).Expires);
            Assert.Null(JsonConvert.DeserializeObject<JwtPayload>("{\"exp\":null}").Expires);

            // Fractional seconds read back as they were written.
            var withMilliseconds = JsonConvert.SerializeObject(new JwtPayload { Expires = new DateTime(2030, 1, 1, 0, 0, 10, 500, DateTimeKind.Utc) });
            // 500 ms is written as the fraction .5 and is not rounded away.
            Assert.Contains("\"exp\":1893456010.5", withMilliseconds);
            Assert.Equal(new DateTime(2030, 1, 1, 0, 0, 10, 500, DateTimeKind.Utc), JsonConvert.DeserializeObject<JwtPayload>(withMilliseconds).Expires);

            // A local time is written as the same instant in UTC, on a machine nine hours ahead.
            var tz = Environment.GetEnvironmentVariable("TZ");
            // Tokyo is UTC+9 with no daylight saving, so 09:00:10 local on 2030-01-01 is 00:00:10
            // UTC, the same exp as above.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // TimeZoneInfo caches the local zone, so without this call the new TZ would not be
            // seen.
            TimeZoneInfo.ClearCachedData();
            try
            {
                Assert.Contains("\"exp\":1893456010", JsonConvert.SerializeObject(new JwtPayload { Expires = new DateTime(2030, 1, 1, 9, 0, 10, DateTimeKind.Local) }));
            }
            finally
            {
                // This runs even when the assert fails, so later tests see the machine's own zone;
                // a null tz removes the variable again.
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void Secure_copies_every_character()
        {
            // A space, a quote and a non-ASCII letter check that every character is copied.
            var pointer = Marshal.SecureStringToGlobalAllocUnicode("pa ss\"wörd".Secure());
            try
            {
                Assert.Equal("pa ss\"wörd", Marshal.PtrToStringUni(pointer));
            }
            finally
            {
                // The unmanaged copy is zeroed before it is freed.
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
