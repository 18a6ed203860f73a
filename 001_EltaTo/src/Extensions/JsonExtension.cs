using Newtonsoft.Json.Linq;

namespace EltaTo.Extensions
{
    /// <summary>
    /// Reads and writes JSON values by a dotted path, as the configuration's mappings name them:
    /// "user.details.isProfessional" is the isProfessional of the details of the user.
    /// </summary>
    public static class JsonExtension
    {
        /// <summary>
        /// The token at the path, or null when any part of it is missing.
        /// </summary>
        public static JToken GetProperty(this JToken token, string path)
        {
            if (path.IsEmpty()) return null;
            foreach (var name in path.Split('.'))
            {
                token = (token as JObject)?[name];
                if (token == null) return null;
            }
            return token;
        }

        /// <summary>
        /// Sets the value at the path, making the objects on the way that are missing.
        /// </summary>
        public static void SetProperty(this JObject obj, string path, object value)
        {
            var names = path.Split('.');
            for (var i = 0; i < names.Length - 1; i++)
            {
                if (!(obj[names[i]] is JObject child))
                    obj[names[i]] = child = new JObject();
                obj = child;
            }
            obj[names[names.Length - 1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }
    }
}
