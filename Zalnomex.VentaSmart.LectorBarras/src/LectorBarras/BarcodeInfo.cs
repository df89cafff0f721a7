/*
 * Pairs a barcode's text with its type as one immutable value.
 */
namespace Zalnomex.VentaSmart.LectorBarras;

internal record BarcodeInfo(BarcodeType Type, string Barcode);
