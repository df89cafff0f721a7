/*
 * Contract for lookups keyed by national code: recommendations, promotions, substitute items and
 * cross-sale items. It also covers client connection data, per-application startup settings,
 * reporting the running application instance, and resolving client or worker ids from a card
 * number; several lookups return nullable values.
 */
using Zalnomex.VentaSmart.Services.Zalnomex.Rest;
using Zalnomex.VentaSmart.Version;
using System.Collections.Generic;

namespace Zalnomex.VentaSmart.Services.Zalnomex;

public interface IZalnomexService
{
    CheckRecomendacion? CheckRecomendacionByCodigoNacioanal(string codigoNacional);
    PromocionMedicamento? CheckPromocionByCodigoNacioanal(string codigoNacional);
    ConexionClienteGeneric GetConexionCliente();
    ConexionClienteUnycopWin GetConexionClienteUnycopWin();
    List<dynamic> GetSustitutivasAsync(string codigoNacional);
    List<dynamic> GetVentasCruzadasAsync(string codigoNacional);
    void NotifiyCurrentApplication(ApplicationInstanceInfo appInfo);
    Dictionary<string, Dictionary<string, dynamic>>? GetInitSettings(string appName);
    long? GetCodigoClienteByNumeroTarjeta(string cardNumber);
    long? GetIdTrabajadorByNumeroTarjeta(string cardNumber);
}
