// Replacement for Nuclex.Input (not served as a package): the members the game calls, handed on
// to MonoGame's GamePad.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Nuclex.Input.Devices;

namespace Nuclex.Input
{
    public enum ExtendedPlayerIndex
    {
        One, Two, Three, Four, Five, Six, Seven, Eight
    }

    public class InputManager : GameComponent
    {
        public InputManager(GameServiceContainer services, IntPtr windowHandle) : base(null)
        {
        }

        /// <summary>
        /// A new device is made on every call, where Nuclex hands back one kept device per index.
        /// </summary>
        public GamePadDevice GetGamePad(ExtendedPlayerIndex index)
        {
            return new GamePadDevice((int)index);
        }
    }
}

namespace Nuclex.Input.Devices
{
    public class GamePadDevice
    {
        readonly int index;

        public GamePadDevice(int index)
        {
            this.index = index;
        }

        public bool IsAttached
        {
            get { return GamePad.GetState(index).IsConnected; }
        }

        public GamePadState GetState()
        {
            return GamePad.GetState(index);
        }
    }
}
