/*
 * Names the gamepad inputs, with None first so its implicit value is zero.
 */
namespace AmazingPrincessSarah
{
    public enum JoystickButtons
    {
        None, DPadLeft, DPadRight, DPadUp, DPadDown, A, B, X, Y, LS, RS, LT, RT, Start
    }
}
