/*
 * Holds the API address and access token, both required when the record is created.
 */
using System.Diagnostics.CodeAnalysis;

namespace Zalnomex.VentaSmart.Configuration;

public record ApiConnection
{
    public required string ApiUrl { get; init; } = string.Empty;

    public required string Token { get; init; } = string.Empty;
}
