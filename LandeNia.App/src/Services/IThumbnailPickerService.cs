/*
 * Lets the user pick a thumbnail image asynchronously; the result may be null.
 */
using System.Threading.Tasks;

namespace LandeNia.App.Services;

public interface IThumbnailPickerService
{
    Task<string?> PickThumbnailAsync();
}
