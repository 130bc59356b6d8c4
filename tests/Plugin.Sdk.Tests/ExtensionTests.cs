/*
 * Pins the behaviour of the SDK's extension methods: the Serilog sink that writes to the terminal
 * log, the message helpers, the number, date, percent and GUID conversions, the XML and JSON round
 * trips and AES decryption. Tests read HostTest's captured Output or compare returned values.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Plugin.Sdk.Extensions;
using Serilog;
using Xunit;

namespace Plugin.Sdk.Tests
{
    public class ExtensionTests : HostTest
    {
        /// <summary>
        /// Russian culture takes a comma as its decimal separator, so the inputs with a dot check
        /// that either separator is accepted.
        /// </summary>
        private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("ru-RU");

        [Fact]
        public void IikoSink_MapsEachLevelToTheTerminalLog()
        {
            using var logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.IikoSink(Host).CreateLogger();
            var exception = new InvalidOperationException("broken");

            logger.Verbose("v");
            logger.Debug("d");
            logger.Information("i {Number}", 1);
            logger.Warning("w");
            logger.Error("e");
            logger.Error(exception, "x");
            logger.Warning(exception, "y");
            logger.Fatal(exception, "f");

            // ILog has no Verbose, Debug or Fatal, so these go out as Info or Error with the level
            // as a prefix. Error and Fatal print the exception on the next line, while Warning
            // drops it because Warn takes no exception. The final empty item matches the newline
            // after the last line.
            var expected = string.Join(Environment.NewLine, "[INFO] [VERBOSE] v", "[INFO] [DEBUG] d", "[INFO] i 1",
                "[WARN] w", "[ERROR] e", "[ERROR] x", exception.ToString(), "[WARN] y", "[ERROR] [FATAL] f", exception.ToString(), "");
            Assert.Equal(expected, Output);
        }

        [Fact]
        public void OperationServiceExtensions_ShowMessagesUnderPlugin_ForFiveSecondsUnlessGiven()
        {
            Host.AddNotificationMessage("n");
            Host.AddErrorMessage("e", TimeSpan.FromSeconds(10));
            Host.AddWarningMessage("w");

            Assert.Contains("[NOTIFICATION] Plugin: n (5 s)", Output);
            Assert.Contains("[ERROR MESSAGE] Plugin: e (10 s)", Output);
            Assert.Contains("[WARNING MESSAGE] Plugin: w (5 s)", Output);
        }

        [Fact]
        public void Numbers_ParseWithEitherSeparatorSpacesAndSign_ElseZero()
        {
            Assert.Equal(-1234.5m, " -1 234,5 ".ToDecimal(Culture));
            // A trailing minus also makes the number negative: this parses to -1234.5, and times
            // -1 gives 1234.5.
            Assert.Equal(1234.5m, "1234.5-".ToDecimal(Culture) * -1);
            Assert.Equal(12.5, "12,5".ToDouble(CultureInfo.InvariantCulture));
            Assert.Equal(1234567890123L, "1 234 567 890 123".ToLong(Culture));
            Assert.Equal(42, "42".ToInt(Culture));
            // A dot as the group separator with a comma as the decimal separator does not parse
            // and gives zero, as do text and null.
            Assert.Equal(0, "1.234,5".ToDecimal(Culture));
            Assert.Equal(0, "abc".ToInt(Culture));
            Assert.Equal(0, ((object?)null).ToDecimal(Culture));
        }

        [Fact]
        public void ToDateTime_ParsesRussianDates_AndGivesTheMinimumForEarlyOrBadInput()
        {
            var minDate = new DateTime(1990, 1, 1);

            Assert.Equal(new DateTime(2021, 3, 12), "12.03.2021.".ToDateTime());
            // A two-digit year 35 reads as 2035, and "12.03.2021." shows that a dot after the year
            // is accepted.
            Assert.Equal(new DateTime(2035, 2, 1), "01.02.35".ToDateTime());
            // Any date before 1 January 1990, and any input that fails to parse, comes back as
            // that date.
            Assert.Equal(minDate, "01.01.1980".ToDateTime());
            Assert.Equal(minDate, "not a date".ToDateTime());
            Assert.Equal(minDate, ((object?)null)!.ToDateTime());
        }

        [Fact]
        public void Percents_AreAddedRemovedAndTaken_ElseZero()
        {
            // 15 percent of 200 is 30, so adding it gives 230 and removing it gives 170.
            Assert.Equal(230m, 200.AddPercent(15));
            Assert.Equal(170m, 200.RemovePercent(15));
            Assert.Equal(30m, 200.GetPercent(15));
            Assert.Equal(0m, "abc".AddPercent(15));
            Assert.Equal(0m, 200.GetPercent("abc"));
        }

        [Fact]
        public void OtherConversions_FollowTheirRules()
        {
            var guid = Guid.NewGuid();
            Assert.Equal(guid, guid.ToString().ToGuid());
            Assert.Equal(Guid.Empty, "abc".ToGuid());
            Assert.True("Касса Один".ToContains("один"));
            Assert.True("abc".ToContains(null!));
            Assert.True(new[] { 1, 2 }.IndexValid(1));
            Assert.False(new[] { 1, 2 }.IndexValid(2));
            // A string counts as invalid even at index 0, though "ab" has two characters.
            Assert.False("ab".IndexValid(0));
            Assert.Equal(string.Empty, ((object?)null)!.ToJson());
        }

        [Fact]
        public void XmlAndJson_RoundTrip()
        {
            var settings = new TestSettings { Name = "Касса" };

            Assert.Equal("Касса", settings.ToXml().GetObjectFromXml<TestSettings>()!.Name);
            Assert.Equal("Касса", settings.ToJson().GetObjectFromJson<TestSettings>()!.Name);
        }

        [Fact]
        public void Decrypt_GivesThePlainTextOfIvAndAesCipherText()
        {
            var keyGuid = Guid.NewGuid();
            using var aes = Aes.Create();
            // The key is the GUID's 32 hex digits in upper case as UTF-8, which makes 32 bytes and
            // so AES-256. The Base64 text is the 16-byte IV followed by the CBC cipher text, and
            // Decrypt takes it apart in that order.
            aes.Key = Encoding.UTF8.GetBytes(keyGuid.ToString("N").ToUpper());
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes("Секрет"), aes.IV);
            var cipherText = Convert.ToBase64String([.. aes.IV, .. cipher]);

            Assert.Equal("Секрет", cipherText.Decrypt(keyGuid));
        }
    }
}
