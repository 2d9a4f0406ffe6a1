// Stand-ins of System.Json (parsing handed on to System.Text.Json) and of Plugin.CurrentActivity.
using System.IO;
using System.Text.Json;

namespace System.Json
{
    public class JsonValue
    {
        private readonly JsonElement _element;
        protected JsonValue(JsonElement element) { _element = element; }

        public static JsonValue Load(Stream stream) => new JsonObject(JsonDocument.Parse(stream).RootElement);

        /// <summary>Throws for a missing key, as System.Json does.</summary>
        public JsonValue this[string key] => new JsonValue(_element.GetProperty(key));

        /// <summary>Casts throw when the value is of another type.</summary>
        public static explicit operator string(JsonValue v) => v._element.GetString();
        public static explicit operator double(JsonValue v) => v._element.GetDouble();
    }

    public class JsonObject : JsonValue
    {
        internal JsonObject(JsonElement element) : base(element) { }
    }
}

namespace Plugin.CurrentActivity
{
    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();
        public Android.App.Activity Activity { get; set; }
    }
}
