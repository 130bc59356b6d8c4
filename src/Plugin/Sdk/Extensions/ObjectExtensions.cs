/*
 * Loose conversion helpers used across the plugin: JSON and XML serialization, AES decryption of a
 * Base64 string, array index checks, tolerant parsing of numbers, GUIDs and dates, and percent
 * arithmetic. The numeric parsers share _numberStyles and the private StringFormat, which
 * normalizes separators for the given culture before parsing. Any parse failure or exception in
 * them yields 0 instead of throwing. ToDateTime raises early dates to a 1990-01-01 floor through
 * GetDate, and AddPercent and RemovePercent build on GetPercent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Plugin.Sdk.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Accepts spaces around the number, a sign before or after the digits, a decimal point,
        /// group separators and a currency symbol. Exponents and parentheses are not accepted, so
        /// 1e3 makes the To methods return 0.
        /// </summary>
        private static readonly NumberStyles _numberStyles =
            NumberStyles.AllowLeadingWhite |
            NumberStyles.AllowTrailingWhite |
            NumberStyles.AllowLeadingSign |
            NumberStyles.AllowTrailingSign |
            NumberStyles.AllowDecimalPoint |
            NumberStyles.AllowThousands |
            NumberStyles.AllowCurrencySymbol;

        public static string ToJson(this object source, Formatting formatting = Formatting.Indented)
        {
            // Reference loops are skipped instead of throwing, and null members are written out; a
            // null source returns an empty string rather than the text null.
            var serializerSettings = new JsonSerializerSettings()
            {
                Formatting = formatting,
                NullValueHandling = NullValueHandling.Include,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                PreserveReferencesHandling = PreserveReferencesHandling.None,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };

            if (source != null)
            {
                return JsonConvert.SerializeObject(source, serializerSettings);
            }

            return string.Empty;
        }

        public static string ToXml<T>(this T source) where T : class
        {
            // The serializer is built for the compile-time type T, not for the runtime type of
            // source.
            var xmlSerializer = new XmlSerializer(typeof(T));

            using var textWriter = new StringWriter();

            xmlSerializer.Serialize(textWriter, source);

            return textWriter.ToString();
        }
        
        public static string Decrypt(this string cipherText, Guid keyGuid)
        {
            // The Base64 payload holds a 16-byte IV followed by the ciphertext, so it must be at
            // least 16 bytes long.
            var fullCipher = Convert.FromBase64String(cipherText);

            var iv = new byte[16];
            var cipher = new byte[fullCipher.Length - iv.Length];

            Buffer.BlockCopy(fullCipher, 0, iv, 0, iv.Length);
            Buffer.BlockCopy(fullCipher, iv.Length, cipher, 0, cipher.Length);

            // The key is the GUID's 32 hex digits without dashes, in upper case, whose UTF-8 bytes
            // give a 32-byte AES-256 key. Aes.Create defaults to CBC with PKCS7 padding, and
            // exceptions from decryption are not caught here.
            var signKey = Encoding.UTF8.GetBytes(keyGuid.ToString().Replace("-", string.Empty).ToUpper());

            using var aes = Aes.Create();

            using var decryptor = aes.CreateDecryptor(signKey, iv);

            using (var msDecrypt = new MemoryStream(cipher))
            using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
            using (var srDecrypt = new StreamReader(csDecrypt))
            {
                return srDecrypt.ReadToEnd();
            }
        }

        public static bool IndexValid(this object value, int index)
        {
            if (value == null)
            {
                return false;
            }

            // Only values whose runtime type derives directly from Array, that is arrays, pass;
            // lists and strings return false. Length counts all elements, so a 2x3 array accepts
            // any index from 0 to 5.
            if (value.GetType().BaseType != typeof(Array))
            {
                return false;
            }

            return index >= 0 && ((Array)value).Length > index;
        }

        public static long ToLong(this object value, CultureInfo culture)
        {
            try
            {
                // Integral parsing with AllowDecimalPoint accepts only zero fractions. Under
                // ru-RU, 12,00 gives 12, while 12.5 becomes 12,5, fails and returns 0.
                if (value != null && long.TryParse(value.StringFormat(culture), _numberStyles, culture, out var result))
                {
                    return result;
                }

                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Compares without regard to case by upper-casing both sides in the current culture. Null
        /// on either side counts as empty, and an empty substring always matches.
        /// </summary>
        public static bool ToContains(this string source, string substring)
        {
            return (source ?? string.Empty)
                .ToUpper(CultureInfo.CurrentCulture)
                .Contains((substring ?? string.Empty).ToUpper(CultureInfo.CurrentCulture));
        }

        public static decimal ToDecimal(this object? value, CultureInfo culture)
        {
            try
            {
                // Example with ru-RU, whose decimal separator is a comma: 1 234.5 becomes 1234,5
                // and parses to 1234.5.
                if (value != null && decimal.TryParse(value.StringFormat(culture), _numberStyles, culture, out var result))
                {
                    return result;
                }

                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static double ToDouble(this object value, CultureInfo culture)
        {
            try
            {
                if (value != null && double.TryParse(value.StringFormat(culture), _numberStyles, culture, out var result))
                {
                    return result;
                }

                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static Guid ToGuid(this object value)
        {
            try
            {
                // Only the text form is used, so the method works for a Guid or for a string in
                // any format Guid.TryParse accepts; anything else gives Guid.Empty.
                if (value != null && Guid.TryParse(value.ToString()!, out var result))
                {
                    return result;
                }

                return Guid.Empty;
            }
            catch (Exception)
            {
                return Guid.Empty;
            }
        }

        public static int ToInt(this object value, CultureInfo culture)
        {
            try
            {
                if (value != null && int.TryParse(value.StringFormat(culture), _numberStyles, culture, out var result))
                {
                    return result;
                }

                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static DateTime ToDateTime(this object value)
        {
            // 1990-01-01 is both the fallback for null, empty or unparsable input and the floor
            // for parsed dates.
            var minDate = DateTime.Parse("1990-01-01T00:00:00");
            var cultureInfoRu = CultureInfo.CreateSpecificCulture("ru-RU");
            // Two-digit years map into the century that ends with 2099, so 01.02.30 reads as 1
            // February 2030.
            cultureInfoRu.Calendar.TwoDigitYearMax = 2099;

            if (value == null)
            {
                return minDate;
            }

            var dateTimeString = value.ToString()!;
            if (string.IsNullOrEmpty(dateTimeString))
            {
                return minDate;
            }

            var delimiters = new[] { ';', ':', ',', '.', ' ' };
            // Trailing separators are trimmed, so 01.02.2023. parses as 01.02.2023, with the day
            // first as ru-RU expects.
            var stringDateTime = dateTimeString.Trim().TrimEnd(delimiters);

            if (DateTime.TryParse(stringDateTime, cultureInfoRu, DateTimeStyles.None, out var result))
            {
                // Dates at or before 1990-01-01 are raised to it.
                return result.GetDate(minDate);
            }

            return minDate;
        }

        public static decimal AddPercent(this object value, object? percentValue)
        {
            // Unlike the culture-aware parsers, these methods parse with the current culture and
            // default styles. A null value throws on ToString, while a null or unparsable percent
            // returns 0.
            var firstParseResult = decimal.TryParse(value.ToString()!, out var firstParseValue);
            if (!firstParseResult)
            {
                return 0;
            }

            var secondParseResult = decimal.TryParse(percentValue?.ToString(), out var percentParseValue);
            if (!secondParseResult)
            {
                return 0;
            }

            // Example: AddPercent(200, 15) gives 200 + 200 * 15 / 100 = 230, and RemovePercent
            // with the same inputs gives 170.
            return firstParseValue + firstParseValue.GetPercent(percentParseValue);
        }

        public static decimal RemovePercent(this object value, object? percentValue)
        {
            var firstParseResult = decimal.TryParse(value.ToString()!, out var firstParseValue);
            if (!firstParseResult)
            {
                return 0;
            }

            var secondParseResult = decimal.TryParse(percentValue?.ToString(), out var percentParseValue);
            if (!secondParseResult)
            {
                return 0;
            }

            return firstParseValue - firstParseValue.GetPercent(percentParseValue);
        }

        public static decimal GetPercent(this object value, object percentValue)
        {
            var firstParseResult = decimal.TryParse(value.ToString()!, out var firstParseValue);
            if (!firstParseResult)
            {
                return 0;
            }

            var secondParseResult = decimal.TryParse(percentValue?.ToString(), out var percentParseValue);
            if (!secondParseResult)
            {
                return 0;
            }

            return firstParseValue * percentParseValue / 100;
        }

        private static DateTime GetDate(this DateTime dateTime, DateTime minDate)
        {
            return dateTime > minDate ? dateTime : minDate;
        }

        private static string StringFormat(this object value, CultureInfo cultureInfo)
        {
            // Spaces are removed, and both dot and comma become the culture's decimal separator,
            // so either mark is read as a decimal point.
            return value.ToString()!
                .Trim()
                .Replace(" ", string.Empty)
                .Replace(".", cultureInfo.NumberFormat.NumberDecimalSeparator)
                .Replace(",", cultureInfo.NumberFormat.NumberDecimalSeparator);
        }
    }
}
