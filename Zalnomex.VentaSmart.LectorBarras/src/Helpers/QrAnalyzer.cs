using System.Text.RegularExpressions;

namespace Zalnomex.VentaSmart.Helpers;

/// <summary>
/// Holds the raw QR together with the barcode and national code taken from it; ToString returns the
/// raw text.
/// </summary>
public class MedicamentoQRCode
{
    public MedicamentoQRCode(string qrRaw, string barcode, string codeNacional)
    {
        Barcode = barcode;
        CodeNacional = codeNacional;
        QRRaw = qrRaw;
    }

    public string Barcode { get; private set; }

    public string CodeNacional { get; }

    public string QRRaw { get; }

    public override string ToString()
    {
        return QRRaw;
    }
}

public class QrAnalyzerSpain : IQrAnalyzer
{
    private static readonly int _qrPrefixLength = 3;
    private static readonly int _qrInternalBarcodeLenght = 13;

    public bool TryParse(string qrcodeInput, out MedicamentoQRCode medicamentoQRcode)
    {
        return TryParseSpain(qrcodeInput, out medicamentoQRcode);
    }

    public static bool TryParseSpain(string qrcodeInput, out MedicamentoQRCode medicamentoQRcode)
    {
        medicamentoQRcode = null;

        if (!IsValid(qrcodeInput))
        {
            return false;
        }

        try
        {
            // Skips the 3-digit prefix and takes the next 13 digits as the barcode.
            var barcode = qrcodeInput.Substring(_qrPrefixLength, _qrInternalBarcodeLenght);

            var es847Barcode = barcode[..6] == "847000";
            // For 847000 barcodes the national code is the 6 digits before the check digit, e.g.
            // 8470001234567 gives 123456; otherwise it is the 6 characters before the last one of
            // the whole input.
            var codeNacional = es847Barcode ? barcode[^7..^1] : qrcodeInput[^7..^1];

            medicamentoQRcode = new MedicamentoQRCode(qrcodeInput, barcode, codeNacional);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsValid(string qr)
    {
        // Needs 16 leading digits and then at least one more character; '|' in the class is a
        // literal, so it is also accepted.
        Regex regexObj = new Regex(@"^\d{" + _qrPrefixLength.ToString() + @"}\d{" + _qrInternalBarcodeLenght.ToString() + @"}[0-9|A-Z|a-z]+$");

        return regexObj.IsMatch(qr);
    }
}
