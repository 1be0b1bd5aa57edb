namespace EvriLio.Core;

/// <summary>
/// A card's form of PreloadItem.ItemType.
/// </summary>
public enum PreloadCardKind
{
    App,
    Folder,
    Website,
    StoreApp
}
