/*
 * Contract for parsing scanned QR text into a MedicamentoQRCode and reporting success.
 */
namespace Zalnomex.VentaSmart.Helpers
{
    public interface IQrAnalyzer
    {
        bool TryParse(string qrcodeInput, out MedicamentoQRCode qrcode);
    }
}
