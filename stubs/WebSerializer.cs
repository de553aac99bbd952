// Stand-in for Infinias.EAC.WebSerializer, the Intelli-M Access host's serializer, through Newtonsoft.Json.
using Newtonsoft.Json;

namespace Infinias.EAC.WebSerializer
{
    public enum SerializeFormat
    {
        JSON
    }

    public class Serializer
    {
        public T Deserialize<T>(string text, SerializeFormat format)
        {
            return JsonConvert.DeserializeObject<T>(text);
        }

        public string Serialize<T>(T value, SerializeFormat format)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
