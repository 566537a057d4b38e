/*
 * Holds the bridge's pairing settings and thin helpers over JavaScriptSerializer. Decoded objects
 * arrive as Dictionary<string, object>, arrays as object[], and whole numbers as int, long or
 * decimal. The lookup helpers treat a null dictionary, a missing key and a JSON null alike.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace RemoteWorkspaceBridge
{
    public sealed class BridgeConfig
    {
        public string ServerUrl;
        public string DeviceId;
        public string Token;
        public string MachineId;
    }

    public static class Json
    {
        public static string Serialize(object value) { var serializer=new JavaScriptSerializer{MaxJsonLength=16*1024*1024,RecursionLimit=100}; return serializer.Serialize(value); }
        public static object Decode(string text) { var serializer=new JavaScriptSerializer{MaxJsonLength=16*1024*1024,RecursionLimit=100}; return serializer.DeserializeObject(text); }
        public static Dictionary<string, object> Parse(string text) { var result = Decode(text) as Dictionary<string, object>; if (result == null) throw new InvalidDataException("Expected a JSON object."); return result; }
        public static object Get(IDictionary<string, object> value, string name) { object item; return value != null && value.TryGetValue(name, out item) ? item : null; }
        /// <summary>
        /// Values are stringified with the invariant culture, so the number 42 and the string "42"
        /// both read as "42" and Int accepts either. A JSON true reads as "True".
        /// </summary>
        public static string String(IDictionary<string, object> value, string name, string fallback) { var item = Get(value, name); return item == null ? fallback : Convert.ToString(item, CultureInfo.InvariantCulture); }
        public static int Int(IDictionary<string, object> value, string name, int fallback) { int result; return int.TryParse(String(value, name, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : fallback; }
    }
}
