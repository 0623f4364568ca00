/*
 * Icon choices for a button, where 0 means no icon.
 */
namespace MathFunctionPlotter.Ui
{
    public enum ButtonIcon
    {
        None = 0,
        List = 1,
        ArrowRight = 2
    }
}
