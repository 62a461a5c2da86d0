/*
 * Fixed absolute web addresses for the product's help, tutorial, blog, trial, purchase and support
 * pages. Because they are compile-time constants, any view or command can open them without
 * configuration.
 */
namespace LandeNia.App;

public static class AppLinks
{
    public const string Website = "https://www.product.example";
    public const string UserGuide = "https://www.product.example/guide";
    public const string Tutorials = "https://www.product.example/tutorials";
    public const string Blog = "https://www.product.example/blog";
    /// <summary>
    /// Faq points to an anchor within a product page rather than to a page of its own.
    /// </summary>
    public const string Faq = "https://www.product.example/produits/product#faq";
    /// <summary>
    /// The French and English videos are separate entries, so callers choose one by language.
    /// </summary>
    public const string VideoFr = "https://www.youtube.com/watch?v=VIDEO_ID_FR";
    public const string VideoEn = "https://www.youtube.com/watch?v=VIDEO_ID_EN";
    public const string Trial = "https://www.product.example/telecharger";
    public const string Buy = "https://www.product.example/acheter?product=PRODUCT";
    public const string Support = "https://www.product.example/contact";
}
