/*
 * Wraps a raw window handle so it can be passed wherever an IWin32Window is expected.
 */
using System;
using System.Windows.Forms;

namespace swanbrowser
{
    class DummyWindow : IWin32Window { 
        public IntPtr Handle { get; set; } 
    }
}
