namespace ButlersMansion.Core.Input;

/// <summary>Discriminates binding implementations without scattered runtime type checks.</summary>
public enum InputBindingKind
{
    /// <summary>
    /// None is zero, so a default value means no binding.
    /// </summary>
    None = 0,
    Key,
    MouseButton,
}
