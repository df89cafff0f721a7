/*
 * Newtonsoft.Json attributes set which members a payload must carry: Cliente and Trabajador
 * require a non-null identifier, and their other nullable strings are optional.
 */
using Newtonsoft.Json;

namespace Zalnomex.VentaSmart.Services.Zalnomex.Rest
{
    internal class ZalnomexGenericResponse<T>
    {
        /// <summary>
        /// The data key must appear in the JSON or Newtonsoft.Json throws, but data: null is
        /// accepted.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public T data { get; set; }
    }

    internal class Cliente
    {
        /// <summary>
        /// Campo requerido por la API
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string cod { get; set; }

        public string? nombre { get; set; }

        public string? apellidos { get; set; }

        public string? tarjeta { get; set; }
    }

    internal class Trabajador
    {
        /// <summary>
        /// Campo requerido por la API
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string id { get; set; }

        public string? nombre { get; set; }

        public string? apellidos { get; set; }

        public string? tarjeta { get; set; }
    }
}
