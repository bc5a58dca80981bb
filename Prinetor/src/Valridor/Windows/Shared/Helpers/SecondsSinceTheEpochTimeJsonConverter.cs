namespace Valridor.Windows.Shared.Helpers
{

    // .NET Framework
    using System;
    using System.Globalization;

    // Newtonsoft
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    /// <summary>
    /// This Json converter converts the default behavior of DateTime to seconds since epoch format.
    /// </summary>
    public class SecondsSinceTheEpochTimeJsonConverter : DateTimeConverterBase
    {
        #region Private members

        /// <summary>
        /// Unix epoch in UTC; a value is turned to UTC before the epoch is subtracted.
        /// </summary>
        private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        #endregion Private members

        #region Public methods

        /// <summary>
        /// Overriden function to write the corect seconds since epoch format for DateTime object
        /// </summary>
        /// <param name="writer">JsonWrite</param>
        /// <param name="value">DateTime object value</param>
        /// <param name="serializer">JsonSeralizer</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Fractional seconds are kept, for example 1.5 seconds after the epoch writes 1.5; the
            // invariant culture keeps a dot as the separator.
            writer.WriteRawValue((((DateTime)value).ToUniversalTime() - _epoch).TotalSeconds.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Overriden function to convert and read json data to DateTime object
        /// </summary>
        /// <param name="reader">JsonReader</param>
        /// <param name="objectType">type of the object that is sent from frontend</param>
        /// <param name="existingValue">the hash of the values that is being read</param>
        /// <param name="serializer">JsonSerializer</param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null)
            {
                // A JSON null gives null, which only a nullable DateTime target can accept.
                return null;
            }

            // Whole and fractional seconds are both read, so a written value reads back.
            return _epoch.AddSeconds(Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture));
        }

        #endregion Public methods
    }
}
