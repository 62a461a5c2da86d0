using LandeNia.Core.Interfaces;
using LandeNia.Core.Models;

namespace LandeNia.Preview.Providers;

/// <summary>
/// STEP is exact geometry with no offline parser: the natural preview is the 2D export
/// the source CAD usually produces. Indexed without a thumbnail when no export is found.
/// </summary>
public sealed class StepPreviewProvider : IPreviewProvider
{
    private static readonly string[] Extensions = [".step", ".stp"];
    private readonly CompanionPreviewResolver _companions;

    public StepPreviewProvider(CompanionPreviewResolver companions) => _companions = companions;

    public IReadOnlyCollection<string> SupportedExtensions => Extensions;

    public bool CanHandle(string filePath) =>
        Extensions.Contains(Path.GetExtension(filePath), StringComparer.OrdinalIgnoreCase);

    public async Task<PreviewResult> GeneratePreviewAsync(string filePath, PreviewRequest request, CancellationToken ct) =>
        await _companions.TryRenderCompanionAsync(filePath, request, ct)
            ?? PreviewResult.Failed("unsupported", "STEP is indexed only — no companion export found");
}
