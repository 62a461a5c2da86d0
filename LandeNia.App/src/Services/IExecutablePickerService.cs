/*
 * Lets the user pick a program file asynchronously; the result may be null.
 */
using System.Threading.Tasks;

namespace LandeNia.App.Services;

public interface IExecutablePickerService
{
    Task<string?> PickExecutableAsync();
}
