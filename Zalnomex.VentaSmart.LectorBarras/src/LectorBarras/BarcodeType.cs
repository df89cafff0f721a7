/*
 * Barcode kinds the reader distinguishes; NotDefined is the zero default.
 */
namespace Zalnomex.VentaSmart.LectorBarras
{
    enum BarcodeType
    {
        NotDefined,
        Ean13,
        Code39Portugal,
        QR,
        PersonCard
    }
}
