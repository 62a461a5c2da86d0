/*
 * Lets the user pick a folder asynchronously; the returned path may be null.
 */
using System.Threading.Tasks;

namespace LandeNia.App.Services;

public interface IFolderPickerService
{
    Task<string?> PickFolderAsync();
}
