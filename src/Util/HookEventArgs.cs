/*
 * Event arguments holding a hook code and two pointer-sized parameters as public fields.
 */
using System;

namespace obleTor.Util
{
    public class HookEventArgs : EventArgs
    {
        public int HookCode;
        public IntPtr wParam;
        public IntPtr lParam;
    }
}
