/*
 * Stand-in for the JKang.IpcServiceFramework IPC library, which is not served: only the members that
 * the display library calls. A call travels over a System.IO.Pipes named pipe as one JSON line
 * {"Method","Args"} and is answered by one JSON line {"Result"} or {"Error"}, one call a connection.
 * This file holds the JSON settings both ends share.
 */
using System;
using Newtonsoft.Json;

namespace JKang.IpcServiceFramework
{
    internal static class IpcJson
    {
        public static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new IntPtrConverter() }
        });

        private class IntPtrConverter : JsonConverter<IntPtr>
        {
            public override void WriteJson(JsonWriter writer, IntPtr value, JsonSerializer serializer)
            {
                writer.WriteValue(value.ToInt64());
            }

            public override IntPtr ReadJson(JsonReader reader, Type objectType, IntPtr existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                return new IntPtr(Convert.ToInt64(reader.Value));
            }
        }
    }
}
