using System;
using System.Windows;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Controls
{
    /// <summary>
    /// Serializable window layout description
    /// </summary>
    public class WindowLayoutConfiguration : IDocument, IPortableType
    {
        private Window TargetWindow;

        /// <summary>
        /// Creates a new instance
        /// </summary>
        protected WindowLayoutConfiguration()
        {
        }

        /// <summary>
        /// Creates a new instance
        /// </summary>
        public WindowLayoutConfiguration(Window window)
        {
            ValidationUtils.ObjectHasContent(window, "window");
            TargetWindow = window;
            // Captures the window's current layout at once, so a new instance already holds real
            // values.
            SetLayout();
        }

        private bool _IsMaximized;
        /// <summary>
        /// Gets a value indicating if the supplied window is in Maximized layout
        /// </summary>
        [Serialize]
        public bool IsMaximized
        {
            get { return _IsMaximized; }
            protected set { _IsMaximized = value; }
        }

        private double _WindowLeft;
        /// <summary>
        /// Gets a value indicating the left coordinate of the window
        /// </summary>
        [Serialize]
        public double WindowLeft
        {
            get { return _WindowLeft; }
            protected set { _WindowLeft = value; }
        }

        private double _WindowTop;
        /// <summary>
        /// Gets a value indicating the top coordinate of the window
        /// </summary>
        [Serialize]
        public double WindowTop
        {
            get { return _WindowTop; }
            protected set { _WindowTop = value; }
        }

        private double _WindowWidth;
        /// <summary>
        /// Gets a value indicating the width of the window
        /// </summary>
        [Serialize]
        public double WindowWidth
        {
            get { return _WindowWidth; }
            protected set { _WindowWidth = value; }
        }

        private double _WindowHeight;
        /// <summary>
        /// Gets a value indicating the height of the window
        /// </summary>
        [Serialize]
        public double WindowHeight
        {
            get { return _WindowHeight; }
            protected set { _WindowHeight = value; }
        }

        private bool IsSizable()
        {
            return TargetWindow.ResizeMode == ResizeMode.CanResize || TargetWindow.ResizeMode == ResizeMode.CanResizeWithGrip;
        }

        private void SetLayout()
        {
            IsMaximized = (TargetWindow.WindowState == WindowState.Maximized);
            // An unpositioned window reports NaN for Left and Top; 0 is stored instead so the
            // value can be serialized and restored.
            WindowLeft = Double.IsNaN(TargetWindow.Left) ? 0 : TargetWindow.Left;
            WindowTop = Double.IsNaN(TargetWindow.Top) ? 0 : TargetWindow.Top;
            // Width and Height are taken as they stand and may be NaN when the window sizes to
            // content.
            WindowWidth = TargetWindow.Width;
            WindowHeight = TargetWindow.Height;
        }

        private void Shapeup()
        {
            Rect workArea = SystemParameters.WorkArea;
            // checked makes a work area too large for int throw instead of wrapping.
            int waLeft = checked((int)workArea.Left);
            int waTop = checked((int)workArea.Top);
            int waWidth = checked((int)workArea.Width);
            int waHeight = checked((int)workArea.Height);

            if (WindowLeft < waLeft)
            {
                WindowLeft = waLeft;
            }
            if (WindowTop < waTop)
            {
                WindowTop = waTop;
            }
            // Size is clamped before position so the position correction uses the final size.
            if (WindowWidth > waWidth)
                WindowWidth = waWidth;
            if (WindowHeight > waHeight)
                WindowHeight = waHeight;
            // Compares the right edge against the width alone, not left plus width; e.g. work area
            // at left 0, width 1920, window at 1500 wide 600 moves to left 1320.
            if (WindowLeft + WindowWidth > waWidth)
                WindowLeft = Math.Max(waLeft, waWidth - WindowWidth);
            if (WindowTop + WindowHeight > waHeight)
                WindowTop = Math.Max(waTop, waHeight - WindowHeight);
        }

        #region Methods
        /// <summary>
        /// Loads layout to the supplied LayoutConfiguration or creates a new instance for the supplied window
        /// </summary>
        /// <param name="window"></param>
        /// <param name="layout"></param>
        public static WindowLayoutConfiguration LoadUi(Window window, WindowLayoutConfiguration layout)
        {
            if (layout == null)
                layout = new WindowLayoutConfiguration(window);
            else layout.LoadUi(window);
            return layout;
        }

        /// <summary>
        /// Loads the window layout
        /// </summary>
        /// <param name="window"></param>
        public void LoadUi(Window window)
        {
            ValidationUtils.ObjectHasContent(window, "window");

            // Clamping runs against the current screen before anything is applied, so a layout
            // saved on a larger display opens visible.
            Shapeup();

            TargetWindow = window;
            // Manual sizing is required, otherwise SizeToContent overrides the restored Width and
            // Height.
            TargetWindow.SizeToContent = SizeToContent.Manual;
            TargetWindow.Left = WindowLeft;
            TargetWindow.Top = WindowTop;
            TargetWindow.Width = WindowWidth;
            TargetWindow.Height = WindowHeight;
            // Maximized state is applied last so the restored bounds become the size the window
            // returns to when restored.
            if (IsMaximized)
                TargetWindow.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Refreshes the property values from the window
        /// </summary>
        public void SaveUi()
        {
            // An instance that never had a window attached, such as one built for deserialization,
            // keeps its stored values.
            if (TargetWindow == null)
                return;
            SetLayout();
        }
        #endregion Methods
    }
}
