using System.Windows.Controls;

namespace Solrovex.Im
{
	/// <summary>
	/// The preview of an attached image file in a letter; its Tag holds the name of the file, which a double
	/// click opens (LettersUserControl).
	/// </summary>
	public class AnimatedImage : Image
	{
	}
}
