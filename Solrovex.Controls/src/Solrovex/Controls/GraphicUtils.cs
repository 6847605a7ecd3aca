using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Solrovex.Kernel;

namespace Solrovex.Controls
 {
  /// <summary>
  /// Graphic utilities.
  /// </summary>
  public static class GraphicUtils
   {
    // 'safe' image metadata containing:
    //   date taken.
    // more information at:
    //   http://msdn.microsoft.com/en-us/library/ms746596.aspx

    // GIF image metadata queries...
    private  const string ImageWidthMetadataQuery   = "/logscrdesc/Width";
    private  const string ImageHeightMetadataQuery  = "/logscrdesc/Height";
    private  const string FrameLeftMetadataQuery    = "/imgdesc/Left";
    private  const string FrameTopMetadataQuery     = "/imgdesc/Top";
    private  const string FrameWidthMetadataQuery   = "/imgdesc/Width";
    private  const string FrameHeightMetadataQuery  = "/imgdesc/Height";
    private  const string FrameDelayMetadataQuery   = "/grctlext/Delay";
    private  const int    FrameDelayDef             = 10;
    private  const string FrameDisposalMetadataQuery= "/grctlext/Disposal";

    /// <summary>
    /// Gets "safe" image metadata.
    /// </summary>
    /// <param name="source">source of metadata</param>
    /// <param name="metadataContainerFormat">metadata container format
    /// ("jpg" or "png")</param>
    private static BitmapMetadata GetSafeMetadata(
     BitmapFrame source, string metadataContainerFormat)
      {
      // check whether appropriate
      ValidationUtils.ObjectHasContent( // should exist
       source, "source", null, null);
      ValidationUtils.ObjectHasContent(
       metadataContainerFormat, "metadataContainerFormat", null, null);
      // Metadata that is not BitmapMetadata yields no safe metadata, so the caller writes the
      // frame without any.
      var metadata = source.Metadata as BitmapMetadata;
      if ( metadata == null ) return null;
      BitmapMetadata safeMetadata =
       new BitmapMetadata(metadataContainerFormat);
      // Only the date taken is carried over. Every other entry of the source is left behind.
      if ( TextUtils.HasContent(metadata.DateTaken) )
       // date taken entry
       safeMetadata.DateTaken = metadata.DateTaken;
      // Frozen so the metadata can be attached to frames that are themselves frozen and shared.
      safeMetadata.Freeze();
      return safeMetadata;
      }

    /// <summary>
    /// Gets metadata image size.
    /// </summary>
    /// <param name="image">image</param>
    /// <param name="width">image width in pixels</param>
    /// <param name="height">image height in pixels</param>
    private static void GetMetadataImageSize(BitmapDecoder image,
     out int width, out int height)
      {
      // check whether appropriate
      ValidationUtils.ObjectHasContent(// should exist
       image, "image", null, null);
      var metadata = image.Metadata;
      // With no container metadata, the first frame's pixel size is used as the image size. With
      // no frames at all, the size is 0 x 0.
      if ( metadata==null || image.Frames.Count<=0 )
        {
        if ( image.Frames.Count <= 0 )
          {
          width = 0;
          height = 0;
          }
        else
          {
          width = image.Frames[0].PixelWidth;
          height = image.Frames[0].PixelHeight;
          }
        return;
        }
      var widthMetadata = metadata.GetQuery(ImageWidthMetadataQuery);
      var heightMetadata = metadata.GetQuery(ImageHeightMetadataQuery);
      // The logical screen size comes back as a boxed UInt16. When a query is absent, the first
      // frame's pixel size is used instead.
      width = widthMetadata!=null ? (UInt16) widthMetadata
       : image.Frames[0].PixelWidth;
      height = heightMetadata!=null ? (UInt16) heightMetadata
       : image.Frames[0].PixelHeight;
      }

    /// <summary>
    /// Gets metadata frame size.
    /// </summary>
    /// <param name="metadata">frame metadata</param>
    /// <param name="left">frame left in pixels</param>
    /// <param name="top">frame top in pixels</param>
    /// <param name="width">frame width in pixels</param>
    /// <param name="height">frame height in pixels</param>
    private static
    void GetMetadataFrameSize(BitmapMetadata metadata, out int left,
     out int top, out int width, out int height)
      {
      if ( metadata == null )
        {
        left = 0;
        top = 0;
        width = 0;
        height = 0;
        return;
        }
      var leftMetadata = metadata.GetQuery(FrameLeftMetadataQuery);
      var topMetadata = metadata.GetQuery(FrameTopMetadataQuery);
      var widthMetadata = metadata.GetQuery(FrameWidthMetadataQuery);
      var heightMetadata = metadata.GetQuery(FrameHeightMetadataQuery);
      // Absent frame entries become 0. A zero width or height later sends the frame down the "no
      // frame to blit" path.
      left = leftMetadata!=null ? (UInt16) leftMetadata : 0;
      top = topMetadata!=null ? (UInt16) topMetadata : 0;
      width = widthMetadata!=null ? (UInt16) widthMetadata : 0;
      height = heightMetadata!=null ? (UInt16) heightMetadata : 0;
      }

    /// <summary>
    /// Gets frame delay.
    /// </summary>
    /// <param name="metadata">frame metadata</param>
    /// <returns>frame delay</returns>
    private static int GetMetadataFrameDelay(BitmapMetadata metadata)
      {
      if ( metadata == null ||
       !metadata.ContainsQuery(FrameDelayMetadataQuery) )
        return FrameDelayDef;
      var delayMetadata = metadata.GetQuery(FrameDelayMetadataQuery);
      if ( delayMetadata == null ) return FrameDelayDef;
      // GetQuery returns a boxed UInt16, so the unbox must name UInt16 exactly before it widens to
      // int. Casting straight to int would throw.
      int delay = (UInt16) delayMetadata;
      // Delays of 0 or 1 are replaced by FrameDelayDef, so such frames still last 100 ms rather
      // than flashing past.
      if ( delay <= 1 ) return FrameDelayDef;
      return delay;
      }

    /// <summary>
    /// Gets frame disposal.
    /// </summary>
    /// <param name="metadata">frame metadata</param>
    /// <returns>frame disposal</returns>
    private static int
    GetMetadataFrameDisposal(BitmapMetadata metadata)
      {
      if ( metadata == null ||
       !metadata.ContainsQuery(FrameDisposalMetadataQuery) )
        return 0;
      var disposalMetadata =
       metadata.GetQuery(FrameDisposalMetadataQuery);
      if ( disposalMetadata == null ) return 0;
      // The disposal value comes back as a boxed Byte, so it is unboxed as Byte before it widens.
      int disposal = (Byte) disposalMetadata;
      if ( disposal <= 0 ) return 0;
      return disposal;
      }

    /// <summary>
    /// Draws over bottom frame.
    /// </summary>
    /// <param name="imageWidth">image width in pixels</param>
    /// <param name="imageHeight">image height in pixels</param>
    /// <param name="bottomFrame">bottom frame</param>
    /// <param name="topFrame">top frame</param>
    /// <param name="topFrameLeft">top frame left in pixels</param>
    /// <param name="topFrameTop">top frame top in pixels</param>
    /// <param name="topFrameWidth">top frame width in pixels</param>
    /// <param name="topFrameHeight">top frame height in pixels</param>
    /// <returns>image frame</returns>
    private static BitmapFrame
    DrawOver(int imageWidth, int imageHeight,
     BitmapSource bottomFrame, BitmapSource topFrame, int topFrameLeft,
     int topFrameTop, int topFrameWidth, int topFrameHeight)
      {
      // check whether appropriate
      ValidationUtils.Integer(imageWidth, 1, Int32.MaxValue,
       "imageWidth", null, null);
      ValidationUtils.Integer(imageHeight, 1, Int32.MaxValue,
       "imageHeight", null, null);
      ValidationUtils.ObjectHasContent(// should exist
       topFrame, "topFrame", null, null);
      ValidationUtils.Integer(topFrameWidth, 1, Int32.MaxValue,
       "topFrameWidth", null, null);
      ValidationUtils.Integer(topFrameHeight, 1, Int32.MaxValue,
       "topFrameHeight", null, null);

      // The bottom frame is drawn at its own pixel size from the origin. The top frame is drawn at
      // its offset within the image.
      DrawingVisual drawingVisual = new DrawingVisual();
      using (DrawingContext dc = drawingVisual.RenderOpen())
        {
        if ( bottomFrame != null )
          dc.DrawImage(bottomFrame, new Rect(
           0, 0, bottomFrame.PixelWidth, bottomFrame.PixelHeight));
        dc.DrawImage(topFrame, new Rect(
         topFrameLeft, topFrameTop, topFrameWidth, topFrameHeight));
        }
      // render to target of image size
      var imageTarget = new RenderTargetBitmap(
       imageWidth, imageHeight, 96, 96, PixelFormats.Pbgra32);
      // Anything outside imageWidth x imageHeight is clipped by the render target.
      imageTarget.Render(drawingVisual);
      imageTarget.Freeze();
      BitmapFrame bitmapFrame = BitmapFrame.Create(imageTarget);
      bitmapFrame.Freeze();
      return bitmapFrame;
      }

    /// <summary>
    /// Draws over background.
    /// </summary>
    /// <param name="imageWidth">image width in pixels</param>
    /// <param name="imageHeight">image height in pixels</param>
    /// <param name="topFrame">top frame</param>
    /// <param name="topFrameLeft">top frame left in pixels</param>
    /// <param name="topFrameTop">top frame top in pixels</param>
    /// <param name="topFrameWidth">top frame width in pixels</param>
    /// <param name="topFrameHeight">top frame height in pixels</param>
    /// <returns>image frame</returns>
    private static BitmapFrame DrawOverBackground(
     int imageWidth, int imageHeight, BitmapSource topFrame,
     int topFrameLeft,  int topFrameTop, int topFrameWidth,
     int topFrameHeight)
      {
      // check whether appropriate
      ValidationUtils.Integer(imageWidth, 1, Int32.MaxValue,
       "imageWidth", null, null);
      ValidationUtils.Integer(imageHeight, 1, Int32.MaxValue,
       "imageHeight", null, null);
      ValidationUtils.ObjectHasContent(// should exist
       topFrame, "topFrame", null, null);
      ValidationUtils.Integer(topFrameWidth, 1, Int32.MaxValue,
       "topFrameWidth", null, null);
      ValidationUtils.Integer(topFrameHeight, 1, Int32.MaxValue,
       "topFrameHeight", null, null);

      var drawingVisual = new DrawingVisual();
      using (DrawingContext drawingContext = drawingVisual.RenderOpen())
        {
        // The whole composite is drawn through a clip that excludes the frame's rectangle. The
        // frame area becomes transparent while the rest is kept.
        Rect imageArea =
         new Rect(0, 0, imageWidth, imageHeight);
        var imageGeometry = new RectangleGeometry(imageArea);
        imageGeometry.Freeze();
        var topFrameGeometry = new RectangleGeometry(new Rect(
         topFrameLeft, topFrameTop, topFrameWidth, topFrameHeight));
        topFrameGeometry.Freeze();
        // Exclude keeps the image area minus the frame rectangle. A frame covering the whole image
        // leaves an empty clip.
        var clippedImageArea = Geometry.Combine(imageGeometry,
         topFrameGeometry, GeometryCombineMode.Exclude, null);
        clippedImageArea.Freeze();
        drawingContext.PushClip(clippedImageArea);
        drawingContext.DrawImage(topFrame, imageArea);
        }

      // render
      var imageTarget = new RenderTargetBitmap(
       imageWidth, imageHeight, 96, 96, PixelFormats.Pbgra32);
      imageTarget.Render(drawingVisual);
      imageTarget.Freeze();
      BitmapFrame bitmapFrame = BitmapFrame.Create(imageTarget);
      bitmapFrame.Freeze();
      return bitmapFrame;
      }

    /// <summary>
    /// Draws text on image.
    /// </summary>
    /// <param name="textToWriteOnImage">text to write on image</param>
    /// <param name="textOnImageConfiguration">text on image
    /// configuration</param>
    /// <param name="workArea">work area</param>
    /// <param name="drawingContext">drawing context</param>
    /// <param name="destinationWidth">destination width in pixels</param>
    /// <param name="destinationHeight">destination height in pixels</param>
    /// <param name="targetWidth">target image width in pixels</param>
    private static
    void DrawTextOnImage(String textToWriteOnImage,
     TextOnImageConfiguration textOnImageConfiguration,
     Rect workArea, DrawingContext drawingContext, int destinationWidth,
     int destinationHeight, int targetWidth)
      {
      // check whether appropriate
      ValidationUtils.ObjectHasContent( // should exist
       textOnImageConfiguration, "textOnImageConfiguration", null, null);
      ValidationUtils.ObjectHasContent( // should exist
       drawingContext, "drawingContext", null, null);
      ValidationUtils.Integer(
       destinationWidth, 1, Int32.MaxValue, "destinationWidth",null,null);
      ValidationUtils.Integer(
       destinationHeight,1,Int32.MaxValue,"destinationHeight",null,null);
      ValidationUtils.Integer(
       targetWidth,1,Int32.MaxValue,"targetWidth", null,null);
      // trim source text on image
      textToWriteOnImage = textToWriteOnImage==null?null:
       textToWriteOnImage.Trim();
      // Text that is empty after trimming, or shorter than WriteTextIfSizeMin, is not drawn at
      // all.
      if ( TextUtils.NoContent(textToWriteOnImage) ||
       textToWriteOnImage.Length<textOnImageConfiguration.
       WriteTextIfSizeMin ) return;

      // get text on image render source culture info
      CultureInfo ci = CultureInfo.CurrentUICulture;
      // Right-to-left UI cultures lay the text out right to left.
      bool isRightToLeft = CultureInfo.CurrentUICulture.TextInfo.
       IsRightToLeft;
      FlowDirection flowDirection = isRightToLeft ?
       FlowDirection.RightToLeft : FlowDirection.LeftToRight;

      // compute render parameters
      var toiCfg = textOnImageConfiguration;
      // (1) normalization size to determine fontsize, margins, etc.
      int normalizationSize = Math.Min(destinationWidth,
       destinationHeight);
      // (2) compute ratio to write text: 0 at minimum size... 1... 2...
      double diff = (double) textOnImageConfiguration.
       WriteTextIfSizeMin / textToWriteOnImage.Length;
      double ratio = 1 + Math.Pow(diff,0.5);
      // (3) normalize some parameters
      int horizontalMargin = checked((int)(
       toiCfg.HorizontalMarginFraction*normalizationSize));
      int verticalMargin = checked((int)(
       toiCfg.VerticalMarginFraction*normalizationSize));
      // The text box width is capped by the destination width, even though its fraction is taken
      // of targetWidth.
      int frameWidth = Math.Min(destinationWidth, checked((int)(
       toiCfg.FrameWidthFractionMax*targetWidth)));
      // The font size is kept at 1 or more, so tiny destinations still give a valid FormattedText.
      int fontSize = Math.Max(1, checked((int)(
       toiCfg.FontSizeFraction*normalizationSize*ratio)));
      // (3) create objects to render: brush for text, outline for
      //  text, formatted text, geometry
      double outlineThickness = Math.Max(1,
       toiCfg.OutlineThicknessFraction*fontSize);
      var fontBrush = new SolidColorBrush(toiCfg.FontColor);
      fontBrush.Freeze();
      var outlineBrush = new SolidColorBrush(toiCfg.OutlineColor);
      outlineBrush.Freeze();
      Pen outlinePen = new Pen(outlineBrush, outlineThickness);
      outlinePen.Freeze();
      Typeface typeFace = new Typeface(
       new FontFamily(toiCfg.FontFamilyName),
       toiCfg.IsItalic ? FontStyles.Italic : FontStyles.Normal,
       toiCfg.IsBold ? FontWeights.Bold : FontWeights.Normal,
       FontStretches.Normal);
      var formattedText = new FormattedText(
       textToWriteOnImage, ci, flowDirection, typeFace,
       fontSize, fontBrush);
      // With no trimming and a MaxTextWidth, long text wraps onto more lines instead of being cut.
      formattedText.Trimming = TextTrimming.None;
      formattedText.MaxTextWidth = frameWidth;
      // (4) position text on image (use right or center alignment)
      formattedText.TextAlignment = toiCfg.FrameAlignment ==
       TextOnImageAlignments.BottomCenter ? TextAlignment.Center : TextAlignment.Right;
      // The work area is clamped to the destination, so the text stays inside the rendered bitmap.
      int destinationRight = Math.Min(checked((int)workArea.Right),
       destinationWidth);
      int destinationBottom = Math.Min(checked((int)workArea.Bottom),
       destinationHeight);
      // BottomCenter places the box centred in the space left of the clamped right edge. Otherwise
      // it is right-aligned, inset by the horizontal margin.
      int left = toiCfg.FrameAlignment==TextOnImageAlignments.BottomCenter ?
       checked(destinationRight-frameWidth)/2 :
       checked(destinationRight-horizontalMargin-frameWidth);
      // The top is chosen so the last line ends verticalMargin above the bottom. Multi-line text
      // therefore grows upward.
      var point = new Point(left, checked(destinationBottom-
       verticalMargin-(int)formattedText.Height));
      // (5) get highlighted text geometry
      var geometry = formattedText.BuildGeometry(point);
      geometry.Freeze();

      // draw text on image
      drawingContext.DrawGeometry(fontBrush, outlinePen, geometry);
      }

    /// <summary>
    /// Normalizes (resizes aspect ratio) image size.
    /// </summary>
    /// <param name="originalWidth">original width in pixels</param>
    /// <param name="originalHeight">original height in pixels</param>
    /// <param name="normalizeToWidth">width normalized to in pixels</param>
    /// <param name="normalizeToHeight">height normalized to in pixels</param>
    /// <param name="stretch">stretch</param>
    /// <param name="stretchSkewMax">stretch skew maximum</param>
    /// <param name="resizeSmaller">resize smaller</param>
    /// <param name="sizeToResizeMin">size to resize minimum (if nonzero;
    /// logically AND-ed with 'stretch' and 'resizeSmaller')</param>
    /// <param name="newWidth">new width in pixels</param>
    /// <param name="newHeight">new height in pixels</param>
    /// <param name="skew">skew (1 = none)</param>
    /// <returns>image is stretched</returns>
    /// <remarks>New width/height will never exceed normalized width/height,
    /// and will not exceed 'originalWidth'/'originalHeight'
    /// if 'resizeSmaller' is <c>false</c>.</remarks>
    public static
    bool NormalizeImageSize(int originalWidth,int originalHeight,
     int normalizeToWidth,int normalizeToHeight,bool stretch,
     double stretchSkewMax,bool resizeSmaller,int sizeToResizeMin,
     out int newWidth,out int newHeight,out double skew)
      {
      // check whether appropriate
      ValidationUtils.Integer(originalWidth, 1, Int32.MaxValue,
       "originalWidth", null, null);
      ValidationUtils.Integer(originalHeight, 1, Int32.MaxValue,
       "originalHeight", null, null);
      ValidationUtils.Integer(normalizeToWidth, 1, Int32.MaxValue,
       "normalizeToWidth", null, null);
      ValidationUtils.Integer(normalizeToHeight, 1, Int32.MaxValue,
       "normalizeToHeight", null, null);
      newWidth = 0;
      newHeight = 0;
      skew = 1;
      if ( originalWidth <= 0 || originalHeight <= 0 ) return false;

      // override?
      if ( sizeToResizeMin > 0 )
        {
        // Images with either side below sizeToResizeMin are neither stretched nor enlarged.
        bool applyToSize = // see NOTE
         originalWidth >= sizeToResizeMin &&
         originalHeight >= sizeToResizeMin;
        stretch &= applyToSize;
        resizeSmaller &= applyToSize;
        }

      // (1) get aspect ratio and skew angle
      double orgAspectRatio = (double)originalWidth/(double)originalHeight;
      // The skew compares the two aspect ratios. For example, 1920x1080 (1.778) into 1280x1024
      // (1.25) gives 1.42. It is always 1 or more after inversion.
      double newAspectRatio = (double)normalizeToWidth/
       (double)normalizeToHeight;
      double angle = orgAspectRatio/newAspectRatio;
      // get angle (0...infinity) to 1...infinity
      if ( angle < 1 ) angle = 1/angle;
      skew = angle; // output

      // stretch image?
      if ( stretch )
        {
        // A stretchSkewMax of 0 or less means any skew may be stretched.
        if ( angle<=stretchSkewMax || stretchSkewMax<=0 )
          {
          // stretch to normalized size
          newWidth = normalizeToWidth;
          newHeight = normalizeToHeight;
          return true;
          }
        }

      // (2) compute height-adjust width then resize (if necessary) adjusting
      //  height
      newWidth = resizeSmaller ? normalizeToWidth :
       Math.Min(normalizeToWidth, originalWidth);
      // When the width is unchanged, the original height is kept exactly and no rounding is
      // applied.
      newHeight = newWidth!=originalWidth ?
       checked((int)((double)originalHeight*newWidth/originalWidth)) :
       originalHeight;
      if ( newHeight > normalizeToHeight )
        {
        newHeight = resizeSmaller ? normalizeToHeight :
         Math.Min(normalizeToHeight, originalHeight);
        newWidth = newHeight!=originalHeight ?
         checked((int)((double)originalWidth*newHeight/originalHeight)) :
         originalWidth;
        }
      return false;

      // NOTE: STRETCH and SIZETORESIZEMIN:
      // (1) if smallest dimension of image is equal to or larger than
      //  size to resize, stretch content (fill workarea) if:
      //  (a) skew = original aspect ratio / normalized aspect ratio
      //   (or its inverse) <= stretch threshold (<=maximum)
      //  OR (b) stretch threshold is unspecified (<=0) as it means that
      //   stretch threshold is not used
      // (2) if smallest dimension of image is smaller than size to resize,
      //  neither stretch nor resize smaller
      }

    /// <summary>
    /// Gets occupied space ratio after normalizing image size to screen.
    /// </summary>
    /// <param name="originalWidth">original width</param>
    /// <param name="originalHeight">original height</param>
    /// <returns>occupied space ratio after normalizing image size 
    /// to screen</returns>
    public
    static double GetOccupiedSpaceRatioAfterNormalizeImageSizeToScreen(
     int originalWidth, int originalHeight)
      {
      // check whether appropriate
      ValidationUtils.Integer(originalWidth, 1, Int32.MaxValue,
       "originalWidth", null, null);
      ValidationUtils.Integer(originalHeight, 1, Int32.MaxValue,
       "originalHeight", null, null);
      // The primary screen size is in device-independent units and is truncated to whole units.
      int screenWidth = checked((int) SystemParameters.PrimaryScreenWidth);
      int screenHeight = checked((int) SystemParameters.PrimaryScreenHeight);
      NormalizeImageSize(originalWidth, originalHeight,
       screenWidth, screenHeight, false, 0, true, 0,
       out int width, out int height, out double _);
      // The result is the fraction of the primary screen the fitted image covers. For example, a
      // 4:3 image on a 1920x1080 screen becomes 1440x1080, which covers 0.75.
      return checked((double) (width*height) / (screenWidth*screenHeight));
      }

    /// <summary>
    /// Loads image.
    /// </summary>
    /// <param name="fileName">file name</param>
    /// <param name="widthMax">width maximum</param>
    /// <param name="heightMax">height maximum</param>
    /// <returns>bitmap frame</returns>
    /// <exception cref="System.ArgumentException">invalid image size</exception>
    public static BitmapFrame LoadImage(String fileName,
     int widthMax = 20000, int heightMax = 20000)
      {
      // check whether appropriate
      ValidationUtils.TextHasContent(fileName, "fileName", null, null);
      ValidationUtils.Integer(widthMax, 1, Int32.MaxValue,
       "widthMax", null, null);
      ValidationUtils.Integer(heightMax, 1, Int32.MaxValue,
       "heightMax", null, null);

      // read the image file (if a BitmapFrame is directly read from a
      //  source file, then the source image file will not be closed).
      BitmapFrame bf;
      // new Uri needs an absolute path or URI. A relative file name throws here.
      if ( new Uri(fileName).IsFile )
        {
        using ( Stream fs = new FileStream(fileName, FileMode.Open,
         FileAccess.Read, FileShare.ReadWrite) )
          {
          // The whole file is copied to memory so the file handle is closed on return.
          // FileShare.ReadWrite lets files that are open elsewhere still be read.
          Byte[] byteArray = new Byte[fs.Length];
          fs.Read(byteArray, 0, checked((int)fs.Length));
          // With BitmapCacheOption.None the decoder keeps reading from the MemoryStream, which
          // stays referenced by the frame.
          bf = BitmapFrame.Create(new MemoryStream(byteArray),
           BitmapCreateOptions.PreservePixelFormat,
           BitmapCacheOption.None);
          }
        }
      else
        {
        bf = BitmapFrame.Create(new Uri(fileName),
         BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None);
        }
      // The size checks run after decoding, so an oversized image is fully loaded before it is
      // rejected.
      bf.Freeze(); // allow sharing between threads
      // validate image dimensions
      ValidationUtils.Integer(bf.PixelWidth, 1, widthMax,
       "bf.PixelWidth", null, null);
      ValidationUtils.Integer(bf.PixelHeight, 1, heightMax,
       "bf.PixelHeight", null, null);
      return bf;
      }

    /// <summary>
    /// Loads image.
    /// </summary>
    /// <param name="imageStream">image stream</param>
    /// <param name="widthMax">width maximum</param>
    /// <param name="heightMax">height maximum</param>
    /// <returns>bitmap frame</returns>
    /// <exception cref="System.ArgumentException">invalid image size</exception>
    public static BitmapFrame LoadImage(Stream imageStream,
     int widthMax = 20000, int heightMax = 20000)
      {
      // check whether appropriate
      ValidationUtils.ObjectHasContent( // should exist
       imageStream, "imageStream", null, null);
      ValidationUtils.Integer(widthMax,1,Int32.MaxValue,"widthMax",null,
       null);
      ValidationUtils.Integer(heightMax,1,Int32.MaxValue,"heightMax",
       null, null);

      // get frame
      var bitmapFrame = BitmapFrame.Create(imageStream,
       BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
      bitmapFrame.Freeze(); // allow sharing between threads
      // validate image dimensions
      ValidationUtils.Integer(bitmapFrame.PixelWidth, 1, widthMax,
       "bitmapFrame.PixelWidth", null, null);
      ValidationUtils.Integer(bitmapFrame.PixelHeight, 1, heightMax,
       "bitmapFrame.PixelHeight", null, null);
      return bitmapFrame;
      }

    /// <summary>
    /// Loads multi-frame image.
    /// </summary>
    /// <param name="fileName">file name</param>
    /// <param name="widthMax">width maximum</param>
    /// <param name="heightMax">height maximum</param>
    /// <returns>bitmap decoder</returns>
    public static BitmapDecoder LoadMultiFrameImage(String fileName,
     int widthMax = 20000, int heightMax = 20000)
      {
      // check whether appropriate
      ValidationUtils.TextHasContent(fileName,"fileName",null,null);
      ValidationUtils.Integer(widthMax,1,Int32.MaxValue,"widthMax",
       null, null);
      ValidationUtils.Integer(heightMax,1,Int32.MaxValue,"heightMax",
       null, null);

      // read the image file (if a BitmapDecoder is directly read from a
      //  source file, then the source image file will not be closed).
      BitmapDecoder bmd;
      if ( new Uri(fileName).IsFile )
        {
        using ( var fs = new FileStream(fileName, FileMode.Open,
         FileAccess.Read, FileShare.ReadWrite) )
          {
          var byteArray = new Byte[fs.Length];
          fs.Read(byteArray, 0, checked((int)fs.Length));
          bmd = BitmapDecoder.Create(new MemoryStream(byteArray),
           BitmapCreateOptions.PreservePixelFormat,
           BitmapCacheOption.None);
          }
        }
      else
        {
        bmd = BitmapDecoder.Create(
         new Uri(fileName), BitmapCreateOptions.PreservePixelFormat,
         BitmapCacheOption.None);
        }
      // Every frame must satisfy the size limits, not just the first.
      foreach ( var bf in bmd.Frames )
        {
        // validate image dimensions
        ValidationUtils.Integer(bf.PixelWidth, 1, widthMax,
         "frame.PixelWidth", null, null);
        ValidationUtils.Integer(bf.PixelHeight, 1, heightMax,
         "frame.PixelHeight", null, null);
        // Frames are frozen so the decoder's frames can be used from other threads.
        bf.Freeze();
        }
      return bmd;
      }

    /// <summary>
    /// Get image size.
    /// </summary>
    /// <param name="fileName">file name</param>
    /// <param name="width">width in pixels</param>
    /// <param name="height">height in pixels</param>
    public static void GetImageSize(String fileName,out int width,
     out int height)
      {
      // check whether appropriate
      ValidationUtils.TextHasContent(fileName, "fileName", null, null);
      var frame = LoadImage(fileName,20000,20000);
      width = frame.PixelWidth;
      height = frame.PixelHeight;
      }
      
    /// <summary>
    /// Resizes image.
    /// </summary>
    /// <param name="image">image</param>
    /// <param name="targetWidth">target width in pixels</param>
    /// <param name="targetHeight">target height in pixels</param>
    /// <param name="copySafeMetadata">copy "safe" metadata</param>
    /// <returns>bitmap frame</returns>
    public static BitmapFrame ResizeImage(BitmapFrame image,
     int targetWidth, int targetHeight, bool copySafeMetadata)
      {
      // check whether appropriate
      ValidationUtils.ObjectHasContent( // should exist
       image, "image", null, null);
      ValidationUtils.Integer(
       targetWidth, 1, Int32.MaxValue, "targetWidth", null, null);
      ValidationUtils.Integer(
       targetHeight, 1, Int32.MaxValue, "targetHeight", null, null);

      // remember metadata (note that conversion changes metadata)
      var metadata = !copySafeMetadata ? null :
       GetSafeMetadata(image, "jpg");
      // get size
      NormalizeImageSize(image.PixelWidth, image.PixelHeight,
       targetWidth, targetHeight, false, 0, false, 0,
       out int newWidth, out int newHeight, out double _);
      // Images already at the fitted size are returned as the same instance, and safe metadata is
      // not applied to them.
      if ( image.PixelWidth==newWidth &&
       image.PixelHeight==newHeight ) return image; // done

      // resize
      var st = new ScaleTransform(
       (double)newWidth/(double)image.PixelWidth,
       (double)newHeight/(double)image.PixelHeight);
      st.Freeze();
      var tb = new TransformedBitmap(image, st);
      tb.Freeze();
      BitmapFrame bf = BitmapFrame.Create(
       tb, null, metadata, null);
      bf.Freeze();
      return bf;
      }

    /// <summary>
    /// Loads and resizes image.
    /// </summary>
    /// <param name="fileName">file name</param>
    /// <param name="targetWidth">target width in pixels</param>
    /// <param name="targetHeight">target height in pixels</param>
    /// <param name="copySafeMetadata">copy "safe" metadata</param>
    /// <returns>bitmap frame</returns>
    /// <exception cref="System.ArgumentException">invalid image size</exception>
    public static BitmapFrame LoadResizeImage(String fileName,
     int targetWidth, int targetHeight, bool copySafeMetadata)
      {
      // check whether appropriate
      ValidationUtils.TextHasContent(fileName, "fileName", null, null);
      ValidationUtils.Integer(
       targetWidth, 1, Int32.MaxValue, "targetWidth", null, null);
      ValidationUtils.Integer(
       targetHeight, 1, Int32.MaxValue, "targetHeight", null, null);

      return ResizeImage(LoadImage(fileName, 20000, 20000),
       targetWidth, targetHeight, copySafeMetadata);
      }

    /// <summary>
    /// Loads and resizes image.
    /// </summary>
    /// <param name="fileName">file name</param>
    /// <param name="targetWidth">target width in pixels</param>
    /// <param name="targetHeight">target height in pixels</param>
    /// <param name="copySafeMetadata">copy "safe" metadata</param>
    /// <param name="quality">quality (1...100)</param>
    /// <returns>byte buffer with resized image</returns>
    /// <exception cref="System.ArgumentException">invalid image size</exception>
    public static Byte[] LoadResizeImageBuffer(String fileName,
     int targetWidth, int targetHeight, bool copySafeMetadata,
     int quality)
      {
      // check whether appropriate
      ValidationUtils.Integer(quality, 1, 100, "quality", null, null);

      // resize
      var resizedBf = LoadResizeImage(fileName, targetWidth, targetHeight,
       copySafeMetadata);
      // save
      using ( MemoryStream ms = new MemoryStream() )
        {
        var encoder = new JpegBitmapEncoder();
        encoder.Frames.Add(resizedBf);
        encoder.QualityLevel = quality;
        encoder.Save(ms);
        return ms.ToArray();
        }
      }

    /// <summary>
    /// Loads and resizes multi-frame image.
    /// </summary>
    /// <param name="fileName">file name</param>
    /// <param name="targetWidth">target width in pixels</param>
    /// <param name="targetHeight">target height in pixels</param>
    /// <param name="copySafeMetadata">copy "safe" metadata</param>
    /// <returns>resized image</returns>
    /// <exception cref="System.ArgumentException">invalid image size</exception>
    public static ObjectAnimationUsingKeyFrames LoadAndResizeMultiFrameImage(
     String fileName, int targetWidth, int targetHeight,
     bool copySafeMetadata)
      {
      // check whether appropriate
      ValidationUtils.TextHasContent(fileName, "fileName",null,null);
      ValidationUtils.Integer(
       targetWidth, 1, Int32.MaxValue, "targetWidth", null, null);
      ValidationUtils.Integer(
       targetHeight, 1, Int32.MaxValue, "targetHeight", null, null);

      // get metadata
      var bmd = LoadMultiFrameImage(fileName, 20000, 20000);
      // The logical screen size is the canvas every frame is composed on. It may be larger than
      // any single frame.
      GetMetadataImageSize(bmd, out int imageWidth, out int imageHeight);
      // inspect frames
      var bottomFrame = (BitmapSource)null;
      var oaukf = new ObjectAnimationUsingKeyFrames();
      var beginTime = TimeSpan.Zero;
      var duration = TimeSpan.Zero;
      foreach ( var frame in bmd.Frames )
        {
        var bmf = frame.Metadata as BitmapMetadata;
        int fLeft, fTop, fWidth, fHeight;
        // A single-frame image ignores per-frame metadata and uses its own pixel size at the
        // origin.
        if ( bmd.Frames.Count > 1 )
          GetMetadataFrameSize(bmf, out fLeft, out fTop, out fWidth,
           out fHeight);
        else
          {
          fLeft = fTop = 0;
          fWidth = frame.PixelWidth;
          fHeight = frame.PixelHeight;
          }
        // A frame is "full" when it starts at 0,0 and matches the logical image size. The first
        // such frame with nothing beneath it is used as is, which saves a render.
        bool bottomIsFullFrame = fLeft==0 && fTop==0 &&
         imageWidth==fWidth && imageHeight==fHeight;
        // Only frames with a positive size are composed. Anything else reuses the previous
        // composite.
        if ( fLeft >= 0 && fTop >= 0 &&
         fWidth > 0 && fHeight > 0 )
          {
          // compose frame over bottom frame (if any), then resize it
          BitmapFrame composedFrame =
           bottomIsFullFrame && bottomFrame==null ? frame :
           DrawOver(imageWidth, imageHeight, bottomFrame,
           frame, fLeft, fTop, fWidth, fHeight);
          // The unresized composite is kept as the bottom frame, so each later frame is composed
          // at full image size and only the output is scaled.
          BitmapFrame resizedFrame = ResizeImage(composedFrame,
           targetWidth, targetHeight, copySafeMetadata);
          int disposalMethod = GetMetadataFrameDisposal(bmf);
          switch ( disposalMethod )
            {
            // The next frame is drawn over this composite, so its content persists.
            case 0 : case 1 : // 0: unspecified; 1: do not dispose
              // keep
              bottomFrame = composedFrame;
              break;
            case 2 : // restore background
              // Restore background: after a full frame the next frame starts from nothing.
              // Otherwise the next frame starts from this composite with the frame's rectangle cut
              // out to transparent.
              bottomFrame = bottomIsFullFrame ? null :
               DrawOverBackground(imageWidth, imageHeight, composedFrame,
               fLeft, fTop, fWidth, fHeight);
              break;
            // Restore previous: bottomFrame is left unchanged, so the next frame is drawn over
            // whatever lay beneath this one.
            case 3 : // restore previous
              break;
            }
          // Each key frame starts where the previous frame's delay ended. For example, delays of
          // 10, 5 and 10 give starts of 0, 100 and 150 ms.
          var discreteOkf = new DiscreteObjectKeyFrame(
           resizedFrame, beginTime);
          discreteOkf.Freeze();
          oaukf.KeyFrames.Add(discreteOkf);
          }
        else // no frame to blit: use previous frame (don't clear)
          {
          // While no composite exists yet, such frames are skipped entirely. The continue also
          // skips their delay, so no time is added for them.
          if ( bottomFrame == null ) continue;
          var discreteOkf = new DiscreteObjectKeyFrame(
           bottomFrame, beginTime);
          discreteOkf.Freeze();
          oaukf.KeyFrames.Add(discreteOkf);
          }

        // increment frame display time (delay is in 1/100 seconds)
        int frameDelay = GetMetadataFrameDelay(bmf);
        // The delay is stored in hundredths of a second, and FrameDelayDef (10) doubles as the
        // factor that converts it to milliseconds. For example, a delay of 7 gives 70 ms, and the
        // default delay of 10 gives 100 ms.
        var timeOut = TimeSpan.FromMilliseconds(checked(
         FrameDelayDef*frameDelay));
        beginTime += timeOut;
        duration += timeOut;
        }

      // configure animation
      if ( oaukf.KeyFrames.Count > 1 )
        {
        // repeat animation indefinitely
        oaukf.Duration = new Duration(duration);
        oaukf.RepeatBehavior = RepeatBehavior.Forever;
        }
      // Freezing both the key frames and the animation lets the result be shared across threads.
      oaukf.KeyFrames.Freeze();
      oaukf.Freeze();

      // done
      return oaukf;
      }
      
    /// <summary>
    /// Saves resized image.
    /// </summary>
    /// <param name="fileName">file name</param>
    /// <param name="targetWidth">target width in pixels</param>
    /// <param name="targetHeight">target height in pixels</param>
    /// <param name="fillScalingModeCoverageMin">minimum covered ratio
    /// (0...1) from which on the image is scaled to fill the target</param>
    /// <param name="quality">quality (1...100 to apply)</param>
    /// <param name="textToWriteOnImage">text to write on image</param>
    /// <param name="textOnImageConfiguration">text on image
    /// configuration</param>
    /// <param name="workArea">work area</param>
    /// <param name="saveFileName">save file name</param>
    /// <exception cref="System.ArgumentException">invalid image size</exception>
    public static void SaveResizedImage(String fileName,
     int targetWidth, int targetHeight, double fillScalingModeCoverageMin,
     int quality, String textToWriteOnImage,
     TextOnImageConfiguration textOnImageConfiguration,	Rect workArea,
     String saveFileName)
      {
      // check whether appropriate
      ValidationUtils.TextHasContent(fileName, "fileName", null, null);
      ValidationUtils.Integer(
       targetWidth, 1, Int32.MaxValue, "targetWidth", null, null);
      ValidationUtils.Integer(
       targetHeight, 1, Int32.MaxValue, "targetHeight", null, null);
      ValidationUtils.Real(
       fillScalingModeCoverageMin, 0, 1, "fillScalingModeCoverageMin",
       null, null);
      ValidationUtils.Integer(quality, 1, 100, "quality", null, null);
      ValidationUtils.TextHasContent(saveFileName, "saveFileName",
       null, null);

      // load frame
      BitmapFrame bf = LoadImage(fileName, 20000, 20000);
      // get size
      NormalizeImageSize(bf.PixelWidth, bf.PixelHeight,
       targetWidth, targetHeight, false, 0, true, 0,
       out int newWidth, out int newHeight, out double _);
      // get ratio of target area covered by normalized image
      double coverage = checked((double) (newWidth*newHeight) /
       (targetWidth*targetHeight));
      // Below the threshold the output is just the fitted image, with no border added.
      int offsetX = 0, offsetY = 0; // coverages area's left/top in pixels
      int areaToRenderWidth = newWidth, areaToRenderHeight = newHeight;
      // When coverage reaches the threshold, the image is scaled up to fill the target with its
      // aspect ratio kept, and the overflow is cropped evenly on both sides.
      if ( coverage >= fillScalingModeCoverageMin )
        {
        // adjust offset and such to fill region but don't alter image aspect
        //  to horizontal or vertical full extent
        if ( newWidth == targetWidth )
          {
          // In the example above, the width becomes 1920*1080/960 = 2160 and offsetX is -120. This
          // centres the image, with 120 pixels cut from each side.
          int extentNew = checked(targetWidth*targetHeight)/newHeight;
          newWidth = extentNew;
          newHeight = targetHeight;
          offsetX = checked(targetWidth - extentNew)/2;
          }
        else
          {
          // Here the height grows by the same rule, and the negative offsetY crops the top and
          // bottom equally.
          int extentNew = checked(targetHeight*targetWidth)/newWidth;
          newWidth = targetWidth;
          newHeight = extentNew;
          offsetY = checked(targetHeight - extentNew)/2;
          }
          // Once filling, the output is always exactly the target size.
          areaToRenderWidth = targetWidth;
          areaToRenderHeight = targetHeight;
        }
      Rect areaToRender = // where to display images
       new Rect(offsetX, offsetY, newWidth, newHeight);

      // create image drawing object
      ImageDrawing imageDrawing = new ImageDrawing(bf, areaToRender);
      imageDrawing.Freeze();
      DrawingGroup drawingGroup = new DrawingGroup();
      // High-quality scaling is set on the group because the drawing is scaled while it is
      // rendered.
      RenderOptions.SetBitmapScalingMode(drawingGroup,
       BitmapScalingMode.HighQuality);
      drawingGroup.Children.Add(imageDrawing);
      drawingGroup.Freeze();
      // place image drawing object on drawing visual
      var drawingVisual = new DrawingVisual();
      using ( DrawingContext dc = drawingVisual.RenderOpen() )
        {
        dc.DrawDrawing(drawingGroup);
        // The text is drawn after the image so it lies on top. It is sized against the output
        // size, not the source.
        DrawTextOnImage(textToWriteOnImage, textOnImageConfiguration,
         workArea, dc, areaToRenderWidth, areaToRenderHeight,
         targetWidth);
        }
      // The render target has the output size, so the parts of areaToRender outside it are
      // clipped.
      var imageTarget = new RenderTargetBitmap(areaToRenderWidth,
       areaToRenderHeight, 96, 96, PixelFormats.Pbgra32);
      imageTarget.Render(drawingVisual);
      imageTarget.Freeze();
      var bitmapFrame = BitmapFrame.Create(imageTarget);
      bitmapFrame.Freeze();

      // save resized image
      using ( FileStream fs = new FileStream(saveFileName, FileMode.Create) )
        {
        var encoder = new JpegBitmapEncoder();
        encoder.Frames.Add(bitmapFrame);
        encoder.QualityLevel = quality;
        encoder.Save(fs);
        }
      }
      
    /// <summary>
    /// Saves image.
    /// </summary>
    /// <param name="image">image</param>
    /// <param name="fileName">file name</param>
    /// <param name="quality">quality (positive value to save as JPEG,
    /// otherwise saved as PNG)</param>
    public static void SaveImage(BitmapSource image, String fileName,
     int quality)
      {
      // check whether appropriate
      ValidationUtils.ObjectHasContent(
       image, "image", null, null);
      ValidationUtils.TextHasContent(fileName, "fileName", null, null);

      // create image drawing object
      var bitmapFrame = BitmapFrame.Create(image);
      bitmapFrame.Freeze();

      // save image
      if ( quality > 0 )
        {
        // The quality range is checked only on the JPEG path. Zero or less always writes a PNG.
        ValidationUtils.Integer(quality, 1, 100, "quality", null, null);
        using ( FileStream fs = new FileStream(
         fileName, FileMode.Create, FileAccess.Write, FileShare.None) )
          {
          var encoder = new JpegBitmapEncoder();
          encoder.Frames.Add(bitmapFrame);
          encoder.QualityLevel = quality;
          encoder.Save(fs);
          }
        }
      else
        {
        using ( FileStream fs = new FileStream(
         fileName, FileMode.Create,FileAccess.Write,FileShare.None) )
          {
          var encoder = new PngBitmapEncoder();
          // PNG output is never interlaced.
          encoder.Interlace = PngInterlaceOption.Off;
          encoder.Frames.Add(bitmapFrame);
          encoder.Save(fs);
          }
        }
      }

    /// <summary>
    /// Gets clipboard image.
    /// </summary>
    /// <param name="quality">quality (zero or negative value to convert
    /// transparent pixel formats to an opaque one)</param>
    /// <returns>clipboard image</returns>
    public static BitmapSource GetClipboardImage(int quality = 0)
      {
      var bsImageSource = Clipboard.GetImage();
      // A positive quality or an empty clipboard returns the clipboard image unchanged.
      if ( bsImageSource==null || quality>0 ) return bsImageSource;
      var pixelFormat = bsImageSource.Format;
      // check for transparent pixel formats
      if ( pixelFormat == PixelFormats.Bgra32 ||
         pixelFormat == PixelFormats.Pbgra32 ||
         pixelFormat == PixelFormats.Prgba64 ||
         pixelFormat == PixelFormats.Rgba128Float ||
         pixelFormat == PixelFormats.Prgba128Float )
        {
        // Conversion to Rgb24 drops the alpha channel, giving an opaque image.
        var fci = new FormatConvertedBitmap(bsImageSource,
         PixelFormats.Rgb24, null, 0);
        fci.Freeze();
        return fci;
        }
      return bsImageSource;
      }
   }
 }
