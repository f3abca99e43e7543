namespace PdfGraphicLayers.Services
{
    /// <summary>
    /// What LayersInjector.Inject did with one document.
    /// </summary>
    public enum InjectResult
    {
        Injected,
        NoPdf,
        Signed,
        NothingToInject
    }
}
