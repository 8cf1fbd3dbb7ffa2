// Stands for Corale.Colore.Razer.Keyboard.Key: the keyboard keys. Each value is the key's cell in the
// 6 × 22 grid of a Custom (row * 22 + column); the digit keys run D1 … D9, D0 in consecutive cells.
namespace Corale.Colore.Razer.Keyboard
{
    public enum Key
    {
        Escape = 1,
        D1 = 24, D2, D3, D4, D5, D6, D7, D8, D9, D0,
        Q = 46, W, E, R, I = 53, O,
        A = 68, S, G = 72, H, J, Enter = 80,
        LeftShift = 89, C = 92, B = 94, M = 96, RightShift = 102,
        LeftControl = 111, LeftAlt = 113, RightAlt = 121, RightControl = 124, Left, Right = 127, Num0 = 129,
    }
}
