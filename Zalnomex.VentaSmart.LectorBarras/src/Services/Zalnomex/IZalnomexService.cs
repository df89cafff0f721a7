/*
 * Fetches initial settings per application name as nested dictionaries, and resolves a card number
 * to a customer code or worker id.
 */
using System.Collections.Generic;

namespace Zalnomex.VentaSmart.Services.Zalnomex
{
    public interface IZalnomexService
    {
        Dictionary<string, Dictionary<string, object>>? GetInitSettings(string appName);


        long? GetCodigoClienteByNumeroTarjeta(string cardNumber);

        long? GetIdTrabajadorByNumeroTarjeta(string cardNumber);
    }
}
