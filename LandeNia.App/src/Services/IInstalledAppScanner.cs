/*
 * Synchronously finds installed programs for a file extension and returns them as a read-only
 * list.
 */
using System.Collections.Generic;
using LandeNia.Core.Models;

namespace LandeNia.App.Services;

public interface IInstalledAppScanner
{
    IReadOnlyList<ExternalApp> Discover(string extension);
}
