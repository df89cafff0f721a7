using System.Diagnostics.CodeAnalysis;

namespace Zalnomex.LectorBarras.LectorBarras.Flags;

/// <summary>
/// Every flag is required, so a new instance must set all four; Default turns all of them on.
/// </summary>
public record Features
{
	public static Features Default => new Features()
	{
		ShiftF1 = true,
		ShiftF3 = true,
		ShiftF4 = true,
		ShiftF7 = true
	};

	public required bool ShiftF1 { get; init; }
	public required bool ShiftF3 { get; init; }
	public required bool ShiftF4 { get; init; }
	public required bool ShiftF7 { get; init; }
}
