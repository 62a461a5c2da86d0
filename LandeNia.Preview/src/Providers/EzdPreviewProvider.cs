/*
 * Offers .ezd previews only through a companion export found by CompanionPreviewResolver; the .ezd
 * file itself is never opened, and when no companion exists the result is a failure with code
 * "unsupported".
 */
using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;

namespace LandeNia.Preview.Providers;

public sealed class EzdPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".ezd"];
    private readonly CompanionPreviewResolver _companions;

    public EzdPreviewProvider(CompanionPreviewResolver companions)
    {
        _companions = companions;
    }

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Path.GetExtension(filePath).Equals(".ezd", StringComparison.OrdinalIgnoreCase);

    public async Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct)
    {
        // Cancellation and exceptions from the resolver are not caught here and reach the caller.
        var fromCompanion = await _companions.TryRenderCompanionAsync(filePath, request, ct);
        return fromCompanion ?? PreviewResult.Failed("unsupported", "EZD is indexed only — no companion export found");
    }
}
