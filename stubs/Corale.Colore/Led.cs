// Stands for Corale.Colore.Razer.Mouse.Led: the LEDs of a mouse that a colour can be given to.
namespace Corale.Colore.Razer.Mouse
{
    public enum Led
    {
        All,
    }
}
