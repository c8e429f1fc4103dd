/*
 * Checks key-down messages before dispatch and passes a fresh N press, made with Ctrl and Alt up,
 * to the supplied callback.
 */
using System;

namespace ValvoTix
{
    internal sealed class NewConnectionKeyFilter : System.Windows.Forms.IMessageFilter
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int VK_N = 0x4E;

        private readonly Func<bool> _tryOpen;
        internal NewConnectionKeyFilter(Func<bool> tryOpen) { _tryOpen = tryOpen; }

        public bool PreFilterMessage(ref System.Windows.Forms.Message m)
        {
            if (m.Msg != WM_KEYDOWN || (int)m.WParam != VK_N) return false;
            // Bit 30 of lParam holds the previous key state and is set when the key was already
            // down.
            if (((long)m.LParam & 0x40000000L) != 0L) return false; // autorepeat
            var mods = System.Windows.Forms.Control.ModifierKeys;
            if ((mods & (System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Alt)) != 0) return false;
            // Returning true swallows the key, while false lets it reach the focused control.
            return _tryOpen.Invoke();
        }
    }
}
