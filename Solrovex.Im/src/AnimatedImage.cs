using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Solrovex.Im
{
	/// <summary>
	/// The preview of an attached image file in a letter: it plays the preview's frames on its Source, and its Tag
	/// holds the name of the file, which a double click opens (LettersUserControl).
	/// </summary>
	public class AnimatedImage : Image
	{
		public static readonly DependencyProperty AnimationProperty = DependencyProperty.Register(nameof(Animation), typeof(ObjectAnimationUsingKeyFrames),
			typeof(AnimatedImage), new PropertyMetadata(null, (image, e) => ((AnimatedImage)image).BeginAnimation(SourceProperty, (ObjectAnimationUsingKeyFrames)e.NewValue)));

		/// <summary>
		/// The frames of the image, as ImagePreview holds them.
		/// </summary>
		public ObjectAnimationUsingKeyFrames Animation
		{
			get { return (ObjectAnimationUsingKeyFrames)GetValue(AnimationProperty); }
			set { SetValue(AnimationProperty, value); }
		}
	}
}
