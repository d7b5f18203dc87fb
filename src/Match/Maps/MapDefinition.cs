namespace ButlersMansion.Match.Maps;

/// <summary>
/// Каталожная запись снабдена value-семантикой equality для идентификаторов и адресов ресурсов.
/// </summary>
public sealed record MapDefinition(
    string Id,
    string DisplayName,
    string WorldScenePath,
    string ThumbnailPath = "");
