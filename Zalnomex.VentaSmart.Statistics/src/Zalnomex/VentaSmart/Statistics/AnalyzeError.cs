namespace Zalnomex.VentaSmart.Statistics;

/// <summary>
/// Outcome labels of the custom ERP analysis of a popup operation.
/// </summary>
enum AnalyzeError
{
    MISSING,
    CONFLICT_POPUP_CN_ANALYSIS,
    MISSING_SUSTITUTIVA_RESPONSE,
    SHOW_EMPTY_POPUP,
    POPUP_CLOSED_MANUALY,
    ORIGIN_CN_REMOVED_MANUALY,
    SUSTITUTIVA_REGISTERED_IN_SALE,
    SUSTITUTIVA_FAIL_NOT_REGISTERED_IN_SALE,
    CRUZADA_REGISTERED_IN_SALE,
    CRUZADA_FAIL_NOT_REGISTERED_IN_SALE
}
