/*
 * Width classes that form controls can be sized by.
 */
namespace ButlersMansion.UI.Forms;

public enum UiControlWidth
{
    Short,
    Standard,
    Wide,
    Navigation,
    Action,
    Slider,
}
