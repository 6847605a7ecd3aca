/*
 * Reports whether the user pressed or released a key or mouse button within the last half second
 * in one window. Preview key and mouse handlers attached to the window stamp the UTC time of each
 * such event, and HasRecentUserInput also polls the keyboard state so that a key or button still
 * held down counts as current input. One process-wide instance is set through Instance at startup
 * and read elsewhere; Dispose detaches the handlers.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Runtime.InteropServices;
using Solrovex.Kernel;

namespace Solrovex.Controls
{
    public class RecentUserInputGlobalManager : IDisposable
    {
        private readonly static object InstanceLock = new object();
        private const double RecentUserInputTimespan = 0.5; // seconds.

        private static RecentUserInputGlobalManager _Instance;

        private bool WasDisposed;
        private Window Window;
        /// <summary>
        /// Stays at DateTime.MinValue until the first event, so the elapsed time is huge and no
        /// input counts as recent.
        /// </summary>
        private DateTime UserInputLastTime; // A value corresponding to the minimum value should mean no recent input.

        public RecentUserInputGlobalManager (Window window)
        {
            ValidationUtils.ObjectHasContent (window, nameof (window));

            this.Window = window;
            Keyboard.AddPreviewKeyDownHandler (this.Window, this.PreviewKeyDownHandler);
            Keyboard.AddPreviewKeyUpHandler (this.Window, this.PreviewKeyUpHandler);
            Mouse.AddPreviewMouseDownHandler (this.Window, this.PreviewMouseDownHandler);
            Mouse.AddPreviewMouseUpHandler (this.Window, this.PreviewMouseUpHandler);
        }

        /// <summary>
        /// Passes false, so only WasDisposed is set; the handlers are removed only by an explicit
        /// Dispose call.
        /// </summary>
        ~RecentUserInputGlobalManager ()
        {
            this.Dispose (false);
        }

        /// <summary>
        /// Reading before a value is set throws ValidationException; setting null throws, and a
        /// replaced instance is not disposed here.
        /// </summary>
        public static RecentUserInputGlobalManager Instance
        {
            get
            {
                lock (RecentUserInputGlobalManager.InstanceLock)
                {
                    if (_Instance == null)
                    {
                        throw new ValidationException ("The global instance for the global manager for recent user input should be set when the application is started, before this property is read.");
                    }
                    return _Instance;
                }
            }
            set
            {
                ValidationUtils.ObjectHasContent (value, nameof (Instance));
                lock (RecentUserInputGlobalManager.InstanceLock)
                {
                    _Instance = value;
                }
            }
        }

        private void PreviewKeyDownHandler (object sender, KeyEventArgs e)
        {
            this.UserInputLastTime = DateTime.UtcNow;
        }

        private void PreviewKeyUpHandler (object sender, KeyEventArgs e)
        {
            this.UserInputLastTime = DateTime.UtcNow;
        }

        private void PreviewMouseDownHandler (object sender, MouseButtonEventArgs e)
        {
            this.UserInputLastTime = DateTime.UtcNow;
        }

        private void PreviewMouseUpHandler (object sender, MouseButtonEventArgs e)
        {
            this.UserInputLastTime = DateTime.UtcNow;
        }

        public void Dispose (bool calledFromDisposeNotFinalize)
        {
            if (this.WasDisposed)
            {
                return;
            }

            if (calledFromDisposeNotFinalize)
            {
                Keyboard.RemovePreviewKeyDownHandler (this.Window, this.PreviewKeyDownHandler);
                Keyboard.RemovePreviewKeyUpHandler (this.Window, this.PreviewKeyUpHandler);
                Mouse.RemovePreviewMouseDownHandler (this.Window, this.PreviewMouseDownHandler);
                Mouse.RemovePreviewMouseUpHandler (this.Window, this.PreviewMouseUpHandler);
            }
            this.WasDisposed = true;
        }

        public void Dispose ()
        {
            this.Dispose (true);
            GC.SuppressFinalize (this);
        }

        /// <summary>
        /// Example: a last event 0.3 s ago gives true and one 0.6 s ago gives false, unless
        /// something is held down. A held key or button also refreshes the timestamp, so the half
        /// second then runs from this poll, not from the press.
        /// </summary>
        public bool HasRecentUserInput ()
        {
            bool MouseIsDown = false;
            if (NativeApi.IsAnyKeyPressed ())
            {
                MouseIsDown = true;
            }

            DateTime Now = DateTime.UtcNow;
            if (MouseIsDown)
            {
                this.UserInputLastTime = Now;
            }

            return MouseIsDown || (Now - this.UserInputLastTime).TotalSeconds <= RecentUserInputTimespan;
        }

        private class NativeApi
        {
            [DllImport ("user32.dll", CharSet = CharSet.Unicode)]
            private static extern bool GetKeyboardState ([Out] byte[] keyStates);

            public static bool IsAnyKeyPressed ()
            {
                // GetKeyboardState fills one byte per virtual-key code, 256 in all and mouse
                // buttons included, with the high bit 0x80 set while that key is down, as seen by
                // the calling thread's input state.
                byte[] keyboardState = new byte[256];
                if (!GetKeyboardState (keyboardState))
                {
                    // A failed call is treated as nothing pressed.
                    return false;
                }

                foreach (byte eachKeySate in keyboardState)
                {
                    if ((eachKeySate & 0x80) != 0)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }
}
