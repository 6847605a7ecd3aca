namespace Solrovex.Controls
{
    /// <summary>
    /// Qualities passed to GraphicUtils.SaveImage: from 1 to 100 the image is saved as a JPEG of that
    /// quality, 0 or less saves a PNG.
    /// </summary>
    public static class ImageQualities
    {
        public const int Average = 75;
    }
}
