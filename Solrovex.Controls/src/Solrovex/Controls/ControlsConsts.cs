using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using Solrovex.Kernel;

namespace Solrovex.Controls
{
    public static class ControlsConsts
    {
        /// <summary>
        /// Times are in milliseconds, so this is one second.
        /// </summary>
        public const int TooltipInitialShowDelay = 1000; //One second delay before showing
        public const int TooltipBetweenShowDelay = 0; //Next time just show, don't wait like first time  
        /// <summary>
        /// int.MaxValue keeps a tooltip open for as long as the pointer stays on it.
        /// </summary>
        public const int TooltipShowDuration = int.MaxValue;
        public const PlacementMode TooltipPlacement = PlacementMode.Mouse;

        /// <summary>
        /// {0} is filled with the image name, without the .png extension, from the
        /// Solrovex.Resources assembly.
        /// </summary>
        public const string ModeImageFileNameTemplate = @"pack://application:,,,/Solrovex.Resources;component/Images/ThumbSized/{0}.png";
        public const string FullSizedNoPreviewFileName = @"pack://application:,,,/Solrovex.Resources;component/Images/FullSized/NoPreview.png";
        public const string ThumbSizedNoPreviewFileName = @"pack://application:,,,/Solrovex.Resources;component/Images/ThumbSized/NoPreview.png";

        //Storehouse file name shown by PasswordWindow

        /// <summary>
        /// -2 lets the name be null or empty (PasswordWindow's callers pass none); a name given is
        /// then at least 1 character long.
        /// </summary>
        public const int StorehouseFileMinimumNameLength = -2;
        public const int StorehouseFileMaximumNameLength = 259;
        public const TextValidations StorehouseFileNameValidations = TextValidations.FileName;

        //Alignment

        public const double TinyLabelColumnWidth = 110;
        public const double NarrowLabelColumnWidth = 195;
        public const double MediumLabelColumnWidth = 240;
        public const double WideLabelColumnWidth = 350;

        public const double TinyValueColumnWidth = 135;
        public const double NarrowValueColumnWidth = 200;
        public const double MediumValueColumnWidth = 385;
        public const double WideValueColumnWidth = 500;
        public const double JumboValueColumnWidth = 800;

        /// <summary>
        /// The result is 195 + 385 = 580.
        /// </summary>
        public const double NarrowLabel_MediumValue_ColumnWidth =
            NarrowLabelColumnWidth + MediumValueColumnWidth;
    }
}
