/*
 * A plain record naming an application by its path and display name.
 */
namespace GalraVio.App.Models;

public sealed record class SplitApp
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
}
