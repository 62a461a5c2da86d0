/*
 * Registers the preview side with the dependency-injection container, beside
 * AddLandeNiaInfrastructure: every reader, the companion resolver, every preview provider, the
 * metadata providers (the first whose CanHandle is true is used, so their order counts) and the
 * preview engine. All singletons; the engine needs the thumbnail cache Infrastructure registers.
 */
using LandeNia.Core.Interfaces;
using LandeNia.Preview.Archive;
using LandeNia.Preview.Dxf;
using LandeNia.Preview.Embroidery;
using LandeNia.Preview.Gcode;
using LandeNia.Preview.Heic;
using LandeNia.Preview.Lightburn;
using LandeNia.Preview.Mesh;
using LandeNia.Preview.Providers;
using LandeNia.Preview.Psd;
using LandeNia.Preview.Raw;
using LandeNia.Preview.Step;
using LandeNia.Preview.Stl;
using LandeNia.Preview.Xcs;
using Microsoft.Extensions.DependencyInjection;

namespace LandeNia.Preview;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Each reader and provider is created once and shared across concurrent preview requests, so
    /// none may keep per-call state in its fields.
    /// </summary>
    public static IServiceCollection AddLandeNiaPreview(this IServiceCollection services)
    {
        // These readers are resolved into the providers' constructors by type, so the order of
        // these lines does not matter.
        services.AddSingleton<IDxfReader, IxMiliaDxfReader>();
        services.AddSingleton<IGcodeReader, GcodeReader>();
        services.AddSingleton<ILightburnReader, LightburnReader>();
        services.AddSingleton<IStlReader, StlReader>();
        services.AddSingleton<IObjReader, ObjReader>();
        services.AddSingleton<IThreeMfReader, ThreeMfReader>();
        services.AddSingleton<IStepReader, StepReader>();
        services.AddSingleton<IPsdReader, PsdReader>();
        services.AddSingleton<IPsdCompositeReader, PsdCompositeReader>();
        services.AddSingleton<IEmbroideryReader, EmbroideryReader>();
        services.AddSingleton<IRawReader, RawReader>();
        services.AddSingleton<IHeicReader, HeicReader>();
        services.AddSingleton<IArchiveReader, ArchiveReader>();
        services.AddSingleton<IXcsReader, XcsReader>();

        // One resolver instance serves every provider that falls back to companion files, such as
        // the RAW and embroidery providers.
        services.AddSingleton<CompanionPreviewResolver>();

        // PreviewEngine receives these as an IEnumerable in registration order and uses the first
        // whose CanHandle accepts the path. When two providers claim the same extension, the
        // earlier line wins, so moving a line can change which renderer draws a file.
        services.AddSingleton<IPreviewProvider, BitmapPreviewProvider>();
        services.AddSingleton<IPreviewProvider, SvgPreviewProvider>();
        services.AddSingleton<IPreviewProvider, PdfPreviewProvider>();
        services.AddSingleton<IPreviewProvider, AiPreviewProvider>();
        services.AddSingleton<IPreviewProvider, EpsPreviewProvider>();
        services.AddSingleton<IPreviewProvider, CdrPreviewProvider>();
        services.AddSingleton<IPreviewProvider, EzdPreviewProvider>();
        services.AddSingleton<IPreviewProvider, DxfPreviewProvider>();
        services.AddSingleton<IPreviewProvider, LightburnPreviewProvider>();
        services.AddSingleton<IPreviewProvider, XcsPreviewProvider>();
        services.AddSingleton<IPreviewProvider, GcodePreviewProvider>();
        services.AddSingleton<IPreviewProvider, StlPreviewProvider>();
        services.AddSingleton<IPreviewProvider, ObjPreviewProvider>();
        services.AddSingleton<IPreviewProvider, ThreeMfPreviewProvider>();
        services.AddSingleton<IPreviewProvider, StepPreviewProvider>();
        services.AddSingleton<IPreviewProvider, PsdPreviewProvider>();
        services.AddSingleton<IPreviewProvider, HeicPreviewProvider>();
        services.AddSingleton<IPreviewProvider, RawPreviewProvider>();
        services.AddSingleton<IPreviewProvider, EmbroideryPreviewProvider>();
        services.AddSingleton<IPreviewProvider, FontPreviewProvider>();
        services.AddSingleton<IPreviewProvider, ArchivePreviewProvider>();

        services.AddSingleton<IMetadataProvider, DxfMetadataProvider>();
        services.AddSingleton<IMetadataProvider, StepMetadataProvider>();
        services.AddSingleton<IMetadataProvider, XcsMetadataProvider>();
        services.AddSingleton<IMetadataProvider, HeicMetadataProvider>();
        services.AddSingleton<IMetadataProvider, ArchiveMetadataProvider>();

        // The engine copies the provider sequence into a list in its constructor, so as a
        // singleton it sees only the providers registered here when it is first resolved.
        services.AddSingleton<IPreviewEngine, PreviewEngine>();
        // Returns the same collection so registration calls can be chained.
        return services;
    }
}
