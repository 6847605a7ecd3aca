/*
 * Holds the settings for writing text over an image: a minimum size value, margins, maximum frame
 * width, font size and outline thickness as fractions, plus font family, style, alignment and
 * colors. Every property setter is protected, so outside code supplies values through the
 * constructor, which runs each setter's range check. The colors are kept as text and turned into
 * WPF Color values only when FontColor or OutlineColor is read.
 */
using System;
using System.Windows.Media;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.Controls
{
    public class TextOnImageConfiguration : IDocument
    {
        /// <summary>
        /// Also the lower bound that WriteTextIfSizeMin's setter accepts, so the default is the
        /// smallest allowed value.
        /// </summary>
        public const int WriteTextIfSizeMinDef = 1;
        public const double MarginFractionDef = 0.03;
        /// <summary>
        /// Lower bound for FrameWidthFractionMax; the default 0.6 lies between it and 1.
        /// </summary>
        public const double FrameWidthFractionMaxMin = 0.1;
        public const double FrameWidthFractionMaxDef = 0.6;
        public const TextOnImageAlignments FrameAlignmentDef = TextOnImageAlignments.BottomCenter;
        /// <summary>
        /// Lower bound for FontSizeFraction, so 0.004 is rejected while the default 0.04 passes.
        /// </summary>
        public const double FontSizeFractionMin = 0.005;
        public const double FontSizeFractionDef = 0.04;
        public static Color FontColorDef => Colors.White;
        /// <summary>
        /// Lower bound for OutlineThicknessFraction; the default 0.05 is five times it.
        /// </summary>
        public const double OutlineThicknessFractionMin = 0.01;
        public static Color OutlineColorDef => Colors.Black;
        public const double OutlineThicknessFractionDef = 0.05;
        public const string FontFamilyNameDef = "Arial";
        public const bool IsBoldDef = true;
        public const bool IsItalicDef = true;

        /// <summary>
        /// Has no initializer, so it starts at the enum's zero value; neither constructor sets it
        /// and FrameAlignmentDef is not applied here.
        /// </summary>
        private TextOnImageAlignments _FrameAlignment;
        /// <summary>
        /// The colors are kept in the text form in which the text properties below save and load
        /// them (FontColorDef and OutlineColorDef), so that the configuration loads where WPF is
        /// missing.
        /// </summary>
        private string _FontColor = "#FFFFFFFF";
        private string _OutlineColor = "#FF000000";

        private int _WriteTextIfSizeMin = WriteTextIfSizeMinDef;
        private double _HorizontalMarginFraction = MarginFractionDef;
        private double _VerticalMarginFraction = MarginFractionDef;
        private double _FrameWidthFractionMax = FrameWidthFractionMaxDef;
        private double _FontSizeFraction = FontSizeFractionDef;
        private double _OutlineThicknessFraction = OutlineThicknessFractionDef;
        private string _FontFamilyName = FontFamilyNameDef;
        private bool _IsBold = IsBoldDef;
        private bool _IsItalic = IsItalicDef;

        /// <summary>
        /// Leaves every field at its initializer; no setter runs, so nothing is validated.
        /// </summary>
        public TextOnImageConfiguration () { }

        /// <summary>
        /// Each value goes through its setter's range check, so one value out of range makes the
        /// constructor throw. The colors come in their text form, as no constructor may take WPF
        /// types: a type whose constructor does can't be serialized where WPF is missing.
        /// </summary>
        public TextOnImageConfiguration (
            int writeTextIfSizeMin,
            double horizontalMarginFraction, double verticalMarginFraction,
            double textWidthMaxFraction, double fontSizeFraction,
            double outlineThicknessFraction,
            string fontFamilyName, bool isBold, bool isItalic,
            string fontColorText, string outlineColorText)
        {
            this.WriteTextIfSizeMin = writeTextIfSizeMin;
            this.HorizontalMarginFraction = horizontalMarginFraction;
            this.VerticalMarginFraction = verticalMarginFraction;
            // textWidthMaxFraction feeds FrameWidthFractionMax, checked against 0.1 to 1.
            this.FrameWidthFractionMax = textWidthMaxFraction;
            this.FontSizeFraction = fontSizeFraction;
            this.OutlineThicknessFraction = outlineThicknessFraction;
            this.FontFamilyName = fontFamilyName;
            this.IsBold = isBold;
            this.IsItalic = isItalic;
            // The color texts are only checked for content here; a non-empty text is not parsed as
            // a color until FontColor or OutlineColor is read.
            this.FontColorText = fontColorText;
            this.OutlineColorText = outlineColorText;
        }

        /// <summary>
        /// Parses the stored text on each read with ControlsUtils.GetColorFromText. The setter
        /// stores the Color as #AARRGGBB text, e.g. "#FFFFFFFF" for white. This property carries no
        /// [Serialize]; FontColorText holds the value for storage.
        /// </summary>
        public Color FontColor
        {
            get
            {
                return ControlsUtils.GetColorFromText (this._FontColor);
            }
            protected set
            {
                this._FontColor = Convert.ToString (value);
            }
        }

        public Color OutlineColor
        {
            get
            {
                return ControlsUtils.GetColorFromText (this._OutlineColor);
            }
            // Same text form as FontColor: Colors.Black is stored as "#FF000000".
            protected set
            {
                this._OutlineColor = Convert.ToString (value);
            }
        }

        [Serialize ()]
        public int WriteTextIfSizeMin
        {
            get
            {
                return this._WriteTextIfSizeMin;
            }
            protected set
            {
                // Accepts 1 to Int32.MaxValue, so zero or a negative value throws.
                ValidationUtils.Integer (value, WriteTextIfSizeMinDef, Int32.MaxValue, nameof (this.WriteTextIfSizeMin));
                this._WriteTextIfSizeMin = value;
            }
        }

        [Serialize (MustBeDeserialized = false)]
        public double HorizontalMarginFraction
        {
            get
            {
                return this._HorizontalMarginFraction;
            }
            protected set
            {
                // Bounds are 0 and 1; VerticalMarginFraction below uses the same bounds.
                ValidationUtils.Real (value, 0, 1, nameof (this.HorizontalMarginFraction));
                this._HorizontalMarginFraction = value;
            }
        }

        [Serialize (MustBeDeserialized = false)]
        public double VerticalMarginFraction
        {
            get
            {
                return this._VerticalMarginFraction;
            }
            protected set
            {
                ValidationUtils.Real (value, 0, 1, nameof (this.VerticalMarginFraction));
                this._VerticalMarginFraction = value;
            }
        }

        [Serialize ()]
        public double FrameWidthFractionMax
        {
            get
            {
                return this._FrameWidthFractionMax;
            }
            protected set
            {
                // Bounds are FrameWidthFractionMaxMin and 1, so 0.05 throws while 0.6 passes.
                ValidationUtils.Real (value, FrameWidthFractionMaxMin, 1, nameof (this.FrameWidthFractionMax));
                this._FrameWidthFractionMax = value;
            }
        }

        [Serialize ()]
        public TextOnImageAlignments FrameAlignment
        {
            get
            {
                return this._FrameAlignment;
            }
            // No check, so any value of the enum type, defined or not, is stored.
            protected set
            {
                this._FrameAlignment = value;
            }
        }

        [Serialize ()]
        public double FontSizeFraction
        {
            get
            {
                return this._FontSizeFraction;
            }
            protected set
            {
                ValidationUtils.Real (value, FontSizeFractionMin, 1, nameof (this.FontSizeFraction));
                this._FontSizeFraction = value;
            }
        }

        [Serialize ()]
        public double OutlineThicknessFraction
        {
            get
            {
                return this._OutlineThicknessFraction;
            }
            protected set
            {
                ValidationUtils.Real (value, OutlineThicknessFractionMin, 1, nameof (this.OutlineThicknessFraction));
                this._OutlineThicknessFraction = value;
            }
        }

        [Serialize ()]
        public string FontFamilyName
        {
            get
            {
                return this._FontFamilyName;
            }
            protected set
            {
                // Only checks that the name has content; whether such a font exists is not checked
                // here.
                ValidationUtils.TextHasContent (value, nameof (this.FontFamilyName));
                this._FontFamilyName = value;
            }
        }

        [Serialize ()]
        public bool IsBold
        {
            get
            {
                return this._IsBold;
            }
            protected set
            {
                this._IsBold = value;
            }
        }

        [Serialize ()]
        public bool IsItalic
        {
            get
            {
                return this._IsItalic;
            }
            protected set
            {
                this._IsItalic = value;
            }
        }

        /// <summary>
        /// Text form of FontColor for serialization. The setter writes the field directly and does
        /// not go through the FontColor property, so the text is read as a color when it is used.
        /// </summary>
        [Serialize ()]
        public String FontColorText
        {
            get
            {
                return this._FontColor;
            }
            protected set
            {
                ValidationUtils.TextHasContent (value, nameof (this.FontColorText));
                this._FontColor = value;
            }
        }

        [Serialize ()]
        public String OutlineColorText
        {
            get
            {
                return this._OutlineColor;
            }
            protected set
            {
                // Same rule as FontColorText: only non-empty text is required, and parsing waits
                // until OutlineColor is read.
                ValidationUtils.TextHasContent (value, nameof (this.OutlineColorText));
                this._OutlineColor = value;
            }
        }
    }
}
